using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>A hiányzó terméktétel pótlásának segédei az egylistás NAV-munkalapon.</summary>
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>A kijelölt bevételezés listaeleme (a javítás alapja).</summary>
        BevetelezesListaElem KijeloltBevetelezesListaElem()
            => (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.Bizonylat
               ?? throw new InvalidOperationException("Válassz bevételezést.");

        /// <summary>A pótlás előtt a függő cellaszerkesztés rögzül, és a kijelölt munkalapsor NAV-tétele lesz a
        /// számlatétel-lista kijelölése. Hamis, ha ez nem sikerült.</summary>
        bool HianyzoTermektetelElokeszit()
        {
            // The short-circuit means the active cell is committed only when the selected row has
            // a NAV line. On false, the NAV list selection is not touched.
            if (bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem { NavSzamlatetel: { } navSor }
                || !RogzitAktivCellatMentesElott())
                return false;
            tetelLista.SelectedItem = navSor;
            // The assignment does not take when the item is absent from the list, for example when
            // it is filtered out. The reference check reports that case.
            return ReferenceEquals(tetelLista.SelectedItem, navSor);
        }

        /// <summary>A találati listából választott meglévő termék pótlása, hibakijelzéssel.</summary>
        void CsomagoltHianyzoTermektetelPotlas(DataRow termek)
        {
            try { HianyzoTermekteteltElokeszit(_ => termek, true); }
            catch (Exception ex) { MuveletHiba("Hiányzó terméktétel pótlása", ex); }
        }

        /// <summary>A munkalap újratöltése után a korábban kijelölt bevételezés visszaválasztása.</summary>
        void BevetelezesLetoltve(LELTAR.NAV.NavBejovoSzamla? szamlaAdat, int? bevetelezesId)
        {
            // Nothing happens when there is no data, or when that receipt is already selected, so
            // its selection handlers are not fired again.
            if (szamlaAdat is null || bevetelezesId is not { } id
                || (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.BevetelezesId == id)
                return;
            if (bevetelezesLista.Items.OfType<NavBevetelezesListaSor>().FirstOrDefault(s => s.BevetelezesId == id) is { } sor)
                bevetelezesLista.SelectedItem = sor;
        }

        /// <summary>A bevételezési tételrács görgetési helyzetének visszaállítása; a kijelölt sor a korábbi
        /// képernyőmagasságára kerül, ha látható.</summary>
        void VisszaallitBevetelezesiGorgetest(double x, double y, double sorHelye)
        {
            if (DataGridGorgetes.Gorgeto(bevetelezesTetelLista) is not { } gorgeto) return;
            gorgeto.ScrollToHorizontalOffset(x);
            gorgeto.ScrollToVerticalOffset(y);
            // The layout is forced so the row container reflects the new offsets before its
            // position is measured.
            bevetelezesTetelLista.UpdateLayout();
            if (bevetelezesTetelLista.SelectedItem is { } elem
                && bevetelezesTetelLista.ItemContainerGenerator.ContainerFromItem(elem) is DataGridRow sor
                && sor.ActualHeight > 0)
            {
                var elteres = sor.TranslatePoint(new Point(), bevetelezesTetelLista).Y - sorHelye;
                // The pixel drift is divided by the row height because the offset counts items.
                // Example: a row 60 px below its earlier spot with a height of 20 scrolls by 3.
                gorgeto.ScrollToVerticalOffset(gorgeto.VerticalOffset + elteres / sor.ActualHeight);
            }
        }
    }
}
