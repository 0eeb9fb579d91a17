/*
 * Groups everything an inline sale-row detail editor works with into one mutable object: the grid,
 * the row view and its DataRow, the sale data, the host control and its content, the input boxes,
 * the error text, and plain flags.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using LELTAR.Import;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class EladasSorReszletSzerkesztoAllapot
    {
        public DataGrid Racs;
        public DataRowView SorNezet;
        public DataRow Sor;
        public EladasiMunkalapAdatok EladasiAdatok;
        public ContentControl Hely;
        public FrameworkElement Tartalom;
        public TextBox Mennyiseg;
        public TextBox Brutto;
        /// <summary>
        /// The original gross is kept as its own text box, not as a string snapshot.
        /// </summary>
        public TextBox EredetiBrutto;
        public TextBox KedvezmenySzazalek;
        public TextBox KedvezmenyEgysegOsszeg;
        public TextBox BruttoErtek;
        public TextBlock Hiba;
        /// <summary>
        /// This field holds the name of the last modified column; it is null until assigned.
        /// </summary>
        public string UtolsoModositottOszlopNev;
        public bool SzazalekKezzelModositva;
        public bool PiszkozatVisszaallitas;
    }
}
}
