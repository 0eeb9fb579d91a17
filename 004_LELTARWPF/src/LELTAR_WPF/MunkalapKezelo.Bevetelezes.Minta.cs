/*
 * Declares two private helper shapes: a record holding two string arrays named Netto and Afa, and
 * a holder for a grid and two callbacks.
 */
using System;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed record JarulekosKoltsegHibasBevitel(string[] Netto, string[] Afa);
    private sealed partial class LezartBevetelezesNezet
    {
        public System.Windows.Controls.Grid Gyoker;
        public Action MegorizGorgetest;
        public Action Frissit;
    }
}
}
