using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>
    /// Egy kereső táblázat keresési oszlopa: a választott (vagy a rendezett) oszlopban keres a keresőmező,
    /// a címke mutatja, melyik oszlopban. Az oszlopfejlécre kattintás választja az oszlopot.
    /// </summary>
    internal sealed class TablaKeresoOszlopKezelo
    {
        private readonly DataGrid racs;
        private readonly TextBox kereso;
        private readonly TextBlock? cimke;
        private readonly string? alapFelirat;
        private readonly Func<DataGridColumn, bool> kereshetoOszlop;
        private DataGridRow? utolsoKattintottSor;

        internal TablaKeresoOszlopKezelo(DataGrid racs, TextBox kereso, TextBlock? cimke,
            string? alapFelirat = null, Func<DataGridColumn, bool>? kereshetoOszlop = null)
        {
            this.racs = racs ?? throw new ArgumentNullException(nameof(racs));
            this.kereso = kereso ?? throw new ArgumentNullException(nameof(kereso));
            this.cimke = cimke;
            this.alapFelirat = alapFelirat;
            this.kereshetoOszlop = kereshetoOszlop ?? (oszlop => !string.IsNullOrWhiteSpace(oszlop.SortMemberPath));
            racs.PreviewMouseLeftButtonDown += (_, e) =>
                utolsoKattintottSor = ItemsControl.ContainerFromElement(racs, e.OriginalSource as DependencyObject) as DataGridRow;
            FrissitFeliratot();
        }

        /// <summary>A legutóbb egérrel kattintott sor adatelem (dupla kattintás előtt a kijelölés még a régi lehet).</summary>
        internal object? KattintottSor => utolsoKattintottSor?.Item;

        /// <summary>A kézzel választott keresési oszlop.</summary>
        internal DataGridColumn? KivalasztottOszlop { get; private set; }

        /// <summary>Az oszlop, amelyben a kereső keres: a választott, különben a rendezett oszlop.</summary>
        internal DataGridColumn? AktivOszlop
        {
            get
            {
                if (KivalasztottOszlop != null && racs.Columns.Contains(KivalasztottOszlop))
                    return KivalasztottOszlop;
                DataGridColumn? rendezett = TablaKeresesKezelo.AktivRendezoOszlop(racs);
                return rendezett != null && kereshetoOszlop(rendezett) ? rendezett : null;
            }
        }

        internal void Valaszt(DataGridColumn? oszlop)
        {
            KivalasztottOszlop = oszlop != null && kereshetoOszlop(oszlop) ? oszlop : null;
            FrissitFeliratot();
        }

        internal void Alaphelyzet()
        {
            KivalasztottOszlop = null;
            utolsoKattintottSor = null;
            FrissitFeliratot();
        }

        internal void FrissitFeliratot()
        {
            if (cimke == null)
                return;
            DataGridColumn? oszlop = AktivOszlop;
            string? fejlec = oszlop?.Header as string ?? Convert.ToString(oszlop?.Header);
            cimke.Text = string.IsNullOrWhiteSpace(fejlec)
                ? alapFelirat ?? "Keresés:"
                : "Keresés (" + fejlec + "):";
        }

        /// <summary>A legutóbb kattintott sort jelöli ki (dupla kattintás előtt a kijelölés még a régi lehet).</summary>
        internal void KijelolElsoKattintottSort()
        {
            if (utolsoKattintottSor?.Item != null && racs.Items.Contains(utolsoKattintottSor.Item))
                racs.SelectedItem = utolsoKattintottSor.Item;
            utolsoKattintottSor = null;
        }
    }
}
