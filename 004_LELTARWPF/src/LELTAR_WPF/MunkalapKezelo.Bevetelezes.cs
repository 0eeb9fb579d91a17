/*
 * Declares a small mutable holder that pairs a receiving item with a modified flag and a refresh
 * callback taking a list element and an item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ExcelDataReader;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Win32;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class BevetelezesArSorKezelo
    {
        public BevetelezesTetelElem Tetel;
        public bool Modositott;
        public Action<BevetelezesListaElem, BevetelezesTetelElem> Frissit;
    }
}
}
