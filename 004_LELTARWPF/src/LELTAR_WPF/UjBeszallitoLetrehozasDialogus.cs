/*
 * Plain holder for two string values, Nev and Adoszam.
 */
using System.Windows;

namespace LELTAR_WPF
{
    internal sealed class UjBeszallitoAdatok
    {
        internal string Nev { get; set; }
        internal string Adoszam { get; set; }
    }
}
