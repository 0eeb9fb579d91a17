/*
 * Handles two things: live editing of the worksheet style and the lifecycle of sales worksheets.
 * Each style control writes its value into the edited style copy and applies that one value to the
 * surface resource dictionary; when that succeeds, a validated copy is stored in the selected slot
 * of the style collection. The floating style and colour panels are sized and placed so that they
 * stay inside the screen work area. Sales worksheets are found by reference to their data object;
 * opening one subscribes to its item table and closing one unsubscribes and activates a neighbour.
 * Quick item entry adds a product row and then opens a quantity editor over it, and the stock
 * column beside the grid is realigned through a context object on every grid layout pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Collections.Generic; // Required for List<T>
using System.Linq;
using System.Data; // Required for DataRow, DataTable
using LELTAR;
using System.ComponentModel;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Works on a copy so that validation and normalisation never change the instance the
        /// editor panel is bound to. If the copy fails the check, nothing is stored. The stored
        /// style and the applied style are separate copies, so later edits to one cannot change the
        /// other.
        /// </summary>
        private void RogzitKivalasztottStilustAzonnal()
        {
            var stilus = szerkesztettMunkalapStilus?.Masolat();
            if (stilus == null || !stilus.TryEllenorizEsNormalizal(out _)) return;

            munkalapStilusGyujtemeny.Stilusok[munkalapStilusGyujtemeny.KivalasztottStilusIndex] = stilus;
            alkalmazottMunkalapStilus = stilus.Masolat();

            // Forces a layout pass so that the panel reflects any values the normalised copy
            // changed. The colour picker is only updated while its popup is open.
            stilusSzerkesztoPanel?.UpdateLayout();
            if (argbSzinValasztoPopup?.IsOpen == true) argbSzinValasztoPanel?.UpdateLayout();
        }

        /// <summary>
        /// Uses the application's resources when an Application exists, and this control's own
        /// resources otherwise. Every apply method below goes through this one dictionary.
        /// </summary>
        private ResourceDictionary FeluletiSzinEroforrasok()
        {
            return KontrasztosUiEroforrasok.NormalEroforrasok(Application.Current?.Resources ?? Resources);
        }

        private void AlkalmazLeltarDataGridStilust(LeltarDataGridStilusBeallitasok beallitasok)
        {
            LeltarDataGridStilusAlkalmazo.Alkalmaz(FeluletiSzinEroforrasok(), beallitasok);
        }

        private void AlkalmazMunkalapTablaSzintAzonnal(string tulajdonsagNev, string ertek)
        {
            LeltarDataGridStilusAlkalmazo.TryAlkalmazEgySzin(FeluletiSzinEroforrasok(), tulajdonsagNev, ertek, out _);
        }

        /// <summary>
        /// The property to change is read from the slider's own binding path, so any number of
        /// sliders can share this handler. Sliders not bound to a style settings object are
        /// ignored.
        /// </summary>
        private void UiKozpontiTipografiaMeretCsuszka_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!(sender is Slider csuszka) || !(csuszka.DataContext is LeltarDataGridStilusBeallitasok)) return;

            var kifejezes = csuszka.GetBindingExpression(RangeBase.ValueProperty);
            var tulajdonsagNev = kifejezes?.ParentBinding?.Path?.Path;
            if (string.IsNullOrWhiteSpace(tulajdonsagNev)) return;

            // The value is pushed to the source before the commit, because the commit copies the
            // edited style and would otherwise store the old value. The expression is non-null
            // here because an empty path returned above.
            kifejezes.UpdateSource();
            // The style is committed only if the typography resource was really applied. A false
            // result leaves the stored collection unchanged.
            if (UiKozpontiTipografiaAlkalmazo.TryAlkalmazEgyMeretet(FeluletiSzinEroforrasok(), tulajdonsagNev, csuszka.Value))
            {
                RogzitKivalasztottStilustAzonnal();
            }
        }

        private void UiCimBetuvastagsag_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox valaszto) || !(valaszto.DataContext is LeltarDataGridStilusBeallitasok)) return;
            // When nothing is selected the value is null, and the apply method decides what to do
            // with it.
            valaszto.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
            var ertek = valaszto.SelectedValue?.ToString();
            if (UiKozpontiTipografiaAlkalmazo.TryAlkalmazCimBetuvastagsagot(FeluletiSzinEroforrasok(), ertek))
            {
                RogzitKivalasztottStilustAzonnal();
            }
        }

        /// <summary>
        /// Works like the typography slider, except that the commit here runs whatever the resource
        /// apply returns, because the size apply result is discarded.
        /// </summary>
        private void MunkalapTablaMeretCsuszka_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!(sender is Slider csuszka) || !(csuszka.DataContext is LeltarDataGridStilusBeallitasok)) return;

            var kifejezes = csuszka.GetBindingExpression(RangeBase.ValueProperty);
            var tulajdonsagNev = kifejezes?.ParentBinding?.Path?.Path;
            if (string.IsNullOrWhiteSpace(tulajdonsagNev)) return;

            kifejezes.UpdateSource();
            AlkalmazMunkalapTablaMeretetAzonnal(tulajdonsagNev, csuszka.Value);
            RogzitKivalasztottStilustAzonnal();
        }

        private void AlkalmazMunkalapTablaMeretetAzonnal(string tulajdonsagNev, double ertek)
        {
            LeltarDataGridStilusAlkalmazo.TryAlkalmazEgyMeretet(FeluletiSzinEroforrasok(), tulajdonsagNev, ertek);
        }

        /// <summary>
        /// The order matters. The colour picker is closed and the old colour groups are
        /// unsubscribed before the edited style is replaced, and the new groups are subscribed
        /// last. The source is copied so that editing never touches it.
        /// </summary>
        private void UjSzerkesztettStilus(LeltarDataGridStilusBeallitasok forras)
        {
            BezarArgbSzinValasztot();
            LeiratkozikUiSzinValtozasokrol();
            szerkesztettMunkalapStilus = forras.Masolat();
            if (stilusSzerkesztoPanel != null)
            {
                stilusSzerkesztoPanel.DataContext = szerkesztettMunkalapStilus;
                // The colour groups are split by key: the group keyed "SorSzerkesztoMezo" goes
                // only to the cell editor list and every other group goes to the general list.
                // Both lists are filled only when the panel exists, but the subscription below
                // runs either way.
                if (uiSzinCsoportLista != null) uiSzinCsoportLista.ItemsSource = szerkesztettMunkalapStilus.UiSzinek.Csoportok.Where(csoport => csoport.Kulcs != "SorSzerkesztoMezo").ToArray();
                if (cellaSzerkesztoSzinCsoportLista != null) cellaSzerkesztoSzinCsoportLista.ItemsSource = szerkesztettMunkalapStilus.UiSzinek.Csoportok.Where(csoport => csoport.Kulcs == "SorSzerkesztoMezo").ToArray();
            }
            FeliratkozikUiSzinValtozasokra();
        }

        /// <summary>
        /// Each non-null group is recorded so that unsubscribing can detach exactly these groups,
        /// even after the edited style has been replaced.
        /// </summary>
        private void FeliratkozikUiSzinValtozasokra()
        {
            var csoportok = szerkesztettMunkalapStilus?.UiSzinek?.Csoportok;
            if (csoportok == null) return;
            foreach (var csoport in csoportok)
            {
                if (csoport == null) continue;
                csoport.PropertyChanged += UiSzinCsoport_PropertyChanged;
                feliratkozottUiSzinCsoportok.Add(csoport);
            }
        }

        private void LeiratkozikUiSzinValtozasokrol()
        {
            foreach (var csoport in feliratkozottUiSzinCsoportok) csoport.PropertyChanged -= UiSzinCsoport_PropertyChanged;
            feliratkozottUiSzinCsoportok.Clear();
        }

        /// <summary>
        /// A change applies only when it is one of the six colour properties and the resource for
        /// that group key and property was applied. For example, a change to AlapHatter passes
        /// csoport.AlapHatter under the group's key, and on success the style is committed.
        /// </summary>
        private void UiSzinCsoport_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is UiSzinCsoportBeallitas csoport) ||
                !TrySzinErtek(csoport, e.PropertyName, out var ertek) ||
                !UiSzinStilusAlkalmazo.TryAlkalmazEgySzin(FeluletiSzinEroforrasok(), csoport.Kulcs, e.PropertyName, ertek, out _))
            {
                return;
            }

            RogzitKivalasztottStilustAzonnal();
        }

        /// <summary>
        /// Returns false both for property names outside the six colour members and when the
        /// matching property currently holds null.
        /// </summary>
        private static bool TrySzinErtek(UiSzinCsoportBeallitas csoport, string tulajdonsagNev, out string ertek)
        {
            ertek = tulajdonsagNev == nameof(UiSzinCsoportBeallitas.AlapSzoveg) ? csoport.AlapSzoveg :
                    tulajdonsagNev == nameof(UiSzinCsoportBeallitas.AlapHatter) ? csoport.AlapHatter :
                    tulajdonsagNev == nameof(UiSzinCsoportBeallitas.AlapKeret) ? csoport.AlapKeret :
                    tulajdonsagNev == nameof(UiSzinCsoportBeallitas.ErosSzoveg) ? csoport.ErosSzoveg :
                    tulajdonsagNev == nameof(UiSzinCsoportBeallitas.ErosHatter) ? csoport.ErosHatter :
                    tulajdonsagNev == nameof(UiSzinCsoportBeallitas.ErosKeret) ? csoport.ErosKeret : null;
            return ertek != null;
        }

        /// <summary>
        /// The width is kept between 400 and 480. A 1920-wide work area gives min(480, 1904) = 480,
        /// and a 300-wide one gives max(400, 284) = 400. The maximum height is the work area height
        /// less 16, but never below MinHeight.
        /// </summary>
        private void FrissitStilusSzerkesztoMeretet()
        {
            if (stilusSzerkesztoPanel == null || stilusSzerkesztoPopup == null) return;

            var terulet = SystemParameters.WorkArea;
            stilusSzerkesztoPanel.Width = Math.Min(480d, Math.Max(400d, terulet.Width - 16d));
            var maxMagassag = Math.Max(stilusSzerkesztoPanel.MinHeight, terulet.Height - 16d);
            stilusSzerkesztoPanel.MaxHeight = maxMagassag;

            // Ha a felhasználó átméretezte a panelt, azt felülírnánk. Ezért csak
            // olyankor állítjuk a méretet, amikor ő nem adott meg kézi magasságot.
            stilusSzerkesztoPanel.Height = stilusPanelMagassagKezzelBeallitva
                ? Math.Min(stilusSzerkesztoPanel.Height, maxMagassag)
                : Math.Min(620d, maxMagassag);

            // The panel is repositioned after resizing so that its new size is clamped to the work
            // area. The colour panel follows only when its popup is open.
            HelyezStilusPaneltAlaphelyzetbe();
            if (argbSzinValasztoPopup.IsOpen) HelyezArgbPaneltAlaphelyzetbe();
        }

        /// <summary>
        /// On the first call the panel sits 8 to the left of the work area's right edge and 12
        /// below its top. After that the flag keeps the popup's current offsets, and they are only
        /// clamped again.
        /// </summary>
        private void HelyezStilusPaneltAlaphelyzetbe()
        {
            var terulet = SystemParameters.WorkArea;
            var bal = stilusPanelPozicioBeallitva
                ? BalPozicio(stilusSzerkesztoPopup)
                : terulet.Right - PanelSzelesseg(stilusSzerkesztoPanel) - 8d;
            var felso = stilusPanelPozicioBeallitva ? FelsoPozicio(stilusSzerkesztoPopup) : terulet.Top + 12d;
            BeallitLebegoPanelPoziciot(stilusSzerkesztoPopup, stilusSzerkesztoPanel, bal, felso);
            stilusPanelPozicioBeallitva = true;
        }

        /// <summary>
        /// Sets the maximum height to the work area height less 16, with a minimum of 1. The main
        /// panel is placed first because the colour panel's first position comes from its left
        /// edge: the colour panel's own width plus a 12 gap further left.
        /// </summary>
        private void HelyezArgbPaneltAlaphelyzetbe()
        {
            argbSzinValasztoPanel.MaxHeight = Math.Max(1d, SystemParameters.WorkArea.Height - 16d);
            HelyezStilusPaneltAlaphelyzetbe();

            var terulet = SystemParameters.WorkArea;
            // Első nyitáskor a főpanel bal oldalára kerül. Ezután a saját
            // helye marad, akkor is ha a felhasználó mozgatta.
            var bal = argbPanelPozicioBeallitva
                ? BalPozicio(argbSzinValasztoPopup)
                : BalPozicio(stilusSzerkesztoPopup) - PanelSzelesseg(argbSzinValasztoPanel) - 12d;
            var felso = argbPanelPozicioBeallitva ? FelsoPozicio(argbSzinValasztoPopup) : terulet.Top + 12d;
            BeallitLebegoPanelPoziciot(argbSzinValasztoPopup, argbSzinValasztoPanel, bal, felso);
            argbPanelPozicioBeallitva = true;
        }

        /// <summary>
        /// Clamps the requested offsets so that the whole panel stays on the work area. Example:
        /// for an area from 0 to 1920 and a width of 480, a left of 1500 becomes 1440. A panel
        /// wider than the area is pinned to the left edge because maxBal falls back to minBal.
        /// </summary>
        private static void BeallitLebegoPanelPoziciot(Popup popup, FrameworkElement panel, double bal, double fent)
        {
            if (popup == null || panel == null) return;
            var terulet = SystemParameters.WorkArea;
            var szelesseg = PanelSzelesseg(panel);
            // Before the first layout ActualHeight is 0, so the explicit Height is used instead.
            var magassag = panel.ActualHeight > 0 ? panel.ActualHeight : panel.Height;
            var minBal = terulet.Left;
            var minFel = terulet.Top;
            var maxBal = Math.Max(minBal, terulet.Right - szelesseg);
            var maxFel = Math.Max(minFel, terulet.Bottom - magassag);
            popup.HorizontalOffset = Math.Max(minBal, Math.Min(maxBal, bal));
            popup.VerticalOffset = Math.Max(minFel, Math.Min(maxFel, fent));
        }

        private static double PanelSzelesseg(FrameworkElement panel)
        {
            // Before the first layout ActualWidth is 0, so the explicit Width is used instead.
            return panel.ActualWidth > 0 ? panel.ActualWidth : panel.Width;
        }

        /// <summary>
        /// Walks the whole visual tree depth-first and pushes every TextBox's text to its bound
        /// source, whatever the binding's update trigger is.
        /// </summary>
        private static void FrissitSzerkesztoKoteseket(DependencyObject gyoker)
        {
            if (gyoker == null) return;
            if (gyoker is TextBox szovegMezo) szovegMezo.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            var gyerekekSzama = VisualTreeHelper.GetChildrenCount(gyoker);
            for (var index = 0; index < gyerekekSzama; index++)
                FrissitSzerkesztoKoteseket(VisualTreeHelper.GetChild(gyoker, index));
        }

        /// <summary>
        /// Depth-first search that stops at the first element reporting a validation error. It
        /// returns false for a null root.
        /// </summary>
        private static bool VanHibasKotes(DependencyObject gyoker)
        {
            if (gyoker == null) return false;
            if (Validation.GetHasError(gyoker)) return true;

            var gyerekekSzama = VisualTreeHelper.GetChildrenCount(gyoker);
            for (var index = 0; index < gyerekekSzama; index++)
                if (VanHibasKotes(VisualTreeHelper.GetChild(gyoker, index))) return true;
            return false;
        }


        /// <summary>
        /// Returns whether the worksheet ended up active. The method refuses to open when the
        /// active worksheet has a NavBevetelezes whose pending edit cannot be accepted.
        /// </summary>
        internal bool MegnyitEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok, AlnezetVisszateresiCel visszateresiCel = null)
        {
            if (eladasiAdatok == null) return false;
            if (aktivMunkalap?.NavBevetelezes != null && !ElfogadAktivMunkalapSzerkesztest()) return false;

            // Matching is by reference, so an equal but separate data object opens a new
            // worksheet.
            var letezo = munkalapok.FirstOrDefault(munkalap => ReferenceEquals(munkalap.EladasiAdatok, eladasiAdatok));
            if (letezo != null)
            {
                letezo.VisszateresiCel = visszateresiCel;
                // When the data carries a delivery note id, the existing worksheet's document type
                // is switched to the "Szállítólevél" label.
                if (eladasiAdatok.SzallitolevelId.HasValue) letezo.EladasiBizonylatTipus = "Szállítólevél";
                return AktivMunkalapKivalasztasa(letezo);
            }

            if (!UjMunkalapNyithato()) return false;

            // The number of sales worksheets already open is passed to the creator.
            var munkalapon = munkalapok.Count(egyMunkalap => egyMunkalap.Tipus == MunkalapTipus.Eladas);
            var ujMunkalap = MunkalapUzletiLogika.LetrehozEladasMunkalapot(eladasiAdatok, munkalapon);
            if (ujMunkalap == null) return false;
            ujMunkalap.VisszateresiCel = visszateresiCel;
            // These handlers are removed again in ZarEladasMunkalapot. A worksheet that is opened
            // and never closed keeps them attached.
            ujMunkalap.EladasiAdatok.TetelTabla.RowChanged += EladasTetelTablaMegvaltozott;
            ujMunkalap.EladasiAdatok.TetelTabla.RowDeleted += EladasTetelTablaMegvaltozott;
            munkalapok.Add(ujMunkalap);
            FrissitUjMunkalapGombokat();
            return AktivMunkalapKivalasztasa(ujMunkalap);
        }

        internal bool TartalmazEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok)
        {
            return eladasiAdatok != null && munkalapok.Any(munkalap => ReferenceEquals(munkalap.EladasiAdatok, eladasiAdatok));
        }

        /// <summary>
        /// Commits only when the active worksheet owns these data and the active grid is showing
        /// exactly this item table through a DataView.
        /// </summary>
        internal void LezarEladasRacsSzerkesztest(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null || aktivMunkalap == null ||
                !ReferenceEquals(aktivMunkalap.EladasiAdatok, eladasiAdatok) ||
                !(aktivEladasRacs?.ItemsSource is DataView nezet) || nezet.Table != eladasiAdatok.TetelTabla)
            {
                return;
            }

            // The cell is committed before the row so that a pending cell value is part of the row
            // commit.
            aktivEladasRacs.CommitEdit(DataGridEditingUnit.Cell, true);
            aktivEladasRacs.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Activates the worksheet first so that the partner finder opens on the visible worksheet.
        /// Data that belong to no open worksheet are ignored.
        /// </summary>
        internal void MutatPartnerKeresot(EladasiMunkalapAdatok eladasiAdatok)
        {
            var munkalap = munkalapok.FirstOrDefault(elem => ReferenceEquals(elem.EladasiAdatok, eladasiAdatok));
            if (munkalap == null) return;

            AktivMunkalapKivalasztasa(munkalap);
            MutatPartnerKeresot(munkalap);
        }
        /// <summary>
        /// Updates reverse VAT and the title of every sales worksheet, then calls the active header
        /// refresh once, after the loop.
        /// </summary>
        internal void FrissitNavPartnerMegjelenest()
        {
            foreach (var munkalap in munkalapok)
            {
                if (munkalap.EladasiAdatok == null) continue;
                FrissitAutomatikusForditottAfa(munkalap);
                MunkalapUzletiLogika.FrissitEladasMunkalapCimet(munkalap);
            }
            frissitAktivPartnerFejlec?.Invoke();
        }

        /// <summary>
        /// Does nothing unless these data belong to the active worksheet. Non-active worksheets are
        /// refreshed when they are next drawn.
        /// </summary>
        internal void FrissitEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null || aktivMunkalap == null || !ReferenceEquals(aktivMunkalap.EladasiAdatok, eladasiAdatok)) return;
            FrissitAutomatikusForditottAfa(aktivMunkalap);
            MunkalapUzletiLogika.FrissitEladasMunkalapCimet(aktivMunkalap);
            RajzolMunkalapGombokat();
            RajzolAktivMunkalapot();
        }

        /// <summary>
        /// Closing stops if the draft cannot be deleted, and the worksheet then stays open with its
        /// handlers still attached.
        /// </summary>
        internal void ZarEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null) return;
            var munkalap = munkalapok.FirstOrDefault(elem => ReferenceEquals(elem.EladasiAdatok, eladasiAdatok));
            if (munkalap == null) return;
            if (!TorolMunkalapPiszkozatot(munkalap)) return;

            munkalap.EladasiAdatok.TetelTabla.RowChanged -= EladasTetelTablaMegvaltozott;
            munkalap.EladasiAdatok.TetelTabla.RowDeleted -= EladasTetelTablaMegvaltozott;
            // The index is read before removal so that a neighbour can be chosen afterwards.
            var index = munkalapok.IndexOf(munkalap);
            var aktivVolt = ReferenceEquals(aktivMunkalap, munkalap);
            munkalapok.Remove(munkalap);
            FrissitUjMunkalapGombokat();
            if (!aktivVolt)
            {
                RajzolMunkalapGombokat();
                return;
            }

            if (munkalapok.Count == 0)
            {
                aktivEladasRacs = null;
                AktivMunkalapKivalasztasa(null);
                return;
            }

            // Chooses the worksheet now at the same position, or the last one. Example: with three
            // worksheets, closing the active one at index 2 leaves a count of 2, and min(2, 1) = 1
            // selects the new last worksheet.
            var ujIndex = Math.Min(index, munkalapok.Count - 1);
            AktivMunkalapKivalasztasa(munkalapok[ujIndex]);
        }


        private void UjEladas_Click(object sender, RoutedEventArgs e)
        {
            if (!UjMunkalapNyithato()) return;
            // If the active receiving quick entry cannot be kept, the method falls back to
            // accepting the active worksheet's edit. It stops only when both fail.
            if (!MegorizAktivBevetelezesGyorsFelvitelt() && !ElfogadAktivMunkalapSzerkesztest()) return;
            MegnyitEladasMunkalapot(MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat());
        }

        /// <summary>
        /// Works only on the active worksheet, and open item editors must be accepted first.
        /// Redrawing before the null check ensures aktivEladasRacs refers to the grid currently
        /// shown.
        /// </summary>
        internal void GyorsTetelFelvitelEladashoz(MunkalapAllapot munkalap, DataRow termek)
        {
            if (munkalap?.EladasiAdatok == null || termek == null || !ReferenceEquals(munkalap, aktivMunkalap)) return;
            if (!ElfogadAktivEladasTetelSzerkesztoket(munkalap.EladasiAdatok)) return;
            RajzolAktivMunkalapot();
            if (aktivEladasRacs == null)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "Az eladási tételrács nem érhető el.",
                    "Tétel felvétele",
                    MessageBoxImage.Warning);
                return;
            }

            // The business logic adds the row. Its error text is shown when present, and a default
            // text otherwise.
            var eredmeny = MunkalapUzletiLogika.HozzaadTermeketMunkalaphoz(munkalap.EladasiAdatok, termek);
            if (!eredmeny.Sikeres)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    string.IsNullOrWhiteSpace(eredmeny.HibaUzenet) ? "A termék nem adható hozzá." : eredmeny.HibaUzenet,
                    "Tétel felvétele",
                    MessageBoxImage.Warning);
                return;
            }

            var ujSor = eredmeny.UjSor;

            FolytatEladasGyorsFelvitelt(ujSor);
        }

        /// <summary>
        /// The first layout pass lets the new item appear in Items. Scrolling and a second pass
        /// then create the row container, which can be missing for rows outside the visible area.
        /// </summary>
        private void FolytatEladasGyorsFelvitelt(DataRow ujSor)
        {
            var racs = aktivEladasRacs;

            racs.UpdateLayout();
            var nezet = KeresSorNezetet(racs, ujSor);
            if (nezet != null) racs.ScrollIntoView(nezet);
            racs.UpdateLayout();

            var sor = nezet == null
                ? null
                : racs.ItemContainerGenerator.ContainerFromItem(nezet) as DataGridRow;
            // Without a row container no editor can be attached, so the new row is removed again
            // and the user is warned.
            if (sor == null)
            {
                ElvetUjGyorsFelviteliSort(ujSor, "Az új eladási sor szerkesztője nem nyitható meg.");
                return;
            }

            // There is a single quantity field. It starts at 1 and is bound to the "mennyiség"
            // column.
            var mezok = new List<SorSzerkesztoMezo>
            {
                new SorSzerkesztoMezo
                {
                    Cimke = "Mennyiség",
                    OszlopNev = "mennyiség",
                    Tipus = SorSzerkesztoMezoTipus.Decimalis,
                    Mezoosztaly = BeviteliMezoosztaly.Alapertelmezett,
                    KezdetiErtek = 1m
                }
            };

            _aktivTetelGyorsFelviteliAdorner = SorSzerkesztoAdorner.Mutat(
                racs,
                sor,
                mezok,
                ertekek => MentEladasGyorsFelvitelt(ujSor, ertekek),
                null,
                new[] { "mennyiség" },
                true);

            if (_aktivTetelGyorsFelviteliAdorner != null)
            {
                var adorner = _aktivTetelGyorsFelviteliAdorner;

                // The field is looked up by the same column name used in the definition above, so
                // the two names must stay the same.
                var mennyisegMezo = (TextBox)adorner.MezoVezerlok["mennyiség"];
                // Every keystroke recalculates the displayed total from the typed quantity and the
                // row's gross price.
                mennyisegMezo.TextChanged += (_, __) =>
                {
                    FrissitSzerkesztettEladasOsszeget(
                        ujSor,
                        mennyisegMezo.Text,
                        FormazEladasMezot((decimal)ujSor["BRUTTO"]));
                };

                // Clears the field only if it still holds this adorner, so that closing an older
                // editor cannot clear a newer one.
                adorner.Bezarult += () =>
                {
                    if (ReferenceEquals(_aktivTetelGyorsFelviteliAdorner, adorner))
                    {
                        _aktivTetelGyorsFelviteliAdorner = null;
                        TorolSzerkesztettEladasOsszeget();
                    }
                };
                return;
            }

            ElvetUjGyorsFelviteliSort(ujSor, "Az új eladási sor szerkesztője nem hozható létre.");
        }

        /// <summary>
        /// A non-null return is the error text that keeps the editor open. A missing, non-decimal
        /// or zero quantity is rejected, while a negative quantity is accepted.
        /// </summary>
        private static string MentEladasGyorsFelvitelt(
            DataRow sor,
            IReadOnlyDictionary<string, object> ertekek)
        {
            if (!ertekek.TryGetValue("mennyiség", out var ertek) || !(ertek is decimal uj) || uj == 0)
            {
                return "A mennyiség nem lehet 0.";
            }

            sor["mennyiség"] = uj;
            return null;
        }

        /// <summary>
        /// Linear search of the grid items for the view whose Row is this exact DataRow. Returns
        /// null when the row is not in the grid.
        /// </summary>
        private static DataRowView KeresSorNezetet(DataGrid racs, DataRow sor)
        {
            foreach (var item in racs.Items)
            {
                if (item is DataRowView nezet && ReferenceEquals(nezet.Row, sor))
                    return nezet;
            }

            return null;
        }

        /// <summary>
        /// Tries to accept the open quick entry editor. If that fails, the entry is cancelled and
        /// the adorner's own error is shown, or a default text when it has none. In both cases the
        /// field is cleared afterwards.
        /// </summary>
        private void ZarBeAktivTetelGyorsFelvitelt()
        {
            var adorner = _aktivTetelGyorsFelviteliAdorner;
            if (adorner == null) return;

            if (!adorner.KenyszeritettElfogadas())
            {
                var hiba = string.IsNullOrWhiteSpace(adorner.HibaUzenet)
                    ? "A megkezdett tétel adatai érvénytelenek."
                    : adorner.HibaUzenet;
                adorner.Megse();
                FelhasznaloiUzenetKerve?.Invoke(
                    "A megkezdett új tételt nem lehetett elfogadni, ezért elvetettük.\r\n\r\n" + hiba,
                    "Tétel felvétele",
                    MessageBoxImage.Warning);
            }

            _aktivTetelGyorsFelviteliAdorner = null;
        }

        private void ElvetUjGyorsFelviteliSort(DataRow sor, string hiba)
        {
            // Removes the row only while it is still attached and not deleted. The warning is
            // shown either way.
            if (sor != null && sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached)
                sor.Table.Rows.Remove(sor);

            FelhasznaloiUzenetKerve?.Invoke(
                hiba,
                "Tétel felvétele",
                MessageBoxImage.Warning);
        }

        // A készletoszlop sorvezérlőit a rács látható soraihoz igazítja (az igazítási környezet végzi).
        private void IgazitEladasKeszletSorokat(MunkalapAllapot munkalap, DataGrid racs, Grid terulet, Grid jobb,
            TextBlock keszletFejlec, Canvas sorokHelye, Dictionary<DataRow, EladasKeszletSorVezerlo> vezerlok,
            ref bool igazitasFolyamatban)
        {
            // The flag is copied into the context and then back out through ref, so its value
            // survives until the next layout pass.
            var kornyezet = UjEladasKeszletIgazitasKornyezet(munkalap, racs, terulet, jobb, keszletFejlec, sorokHelye, vezerlok, igazitasFolyamatban);
            kornyezet.IgazitKeszletOszlopot();
            igazitasFolyamatban = kornyezet.igazitasFolyamatban;
        }

        // Igazítás után minden sorvezérlő a tétel aktuális készletét mutatja.
        private void FrissitAktivEladasKeszletPanelt(MunkalapAllapot munkalap, DataGrid racs, Grid terulet, Grid jobb,
            TextBlock keszletFejlec, Canvas sorokHelye, Dictionary<DataRow, EladasKeszletSorVezerlo> vezerlok,
            ref bool igazitasFolyamatban)
        {
            // Uses the same context construction as the alignment step, but runs the full refresh.
            var kornyezet = UjEladasKeszletIgazitasKornyezet(munkalap, racs, terulet, jobb, keszletFejlec, sorokHelye, vezerlok, igazitasFolyamatban);
            kornyezet.FrissitMindent();
            igazitasFolyamatban = kornyezet.igazitasFolyamatban;
        }

        /// <summary>
        /// A new context is built on every call. Only the flag is read back by the callers.
        /// </summary>
        private EladasKeszletIgazitasKornyezet UjEladasKeszletIgazitasKornyezet(MunkalapAllapot munkalap, DataGrid racs,
            Grid terulet, Grid jobb, TextBlock keszletFejlec, Canvas sorokHelye,
            Dictionary<DataRow, EladasKeszletSorVezerlo> vezerlok, bool igazitasFolyamatban) => new()
        {
            kezelo = this,
            munkalap = munkalap,
            racs = racs,
            terulet = terulet,
            jobb = jobb,
            keszletFejlec = keszletFejlec,
            sorokHelye = sorokHelye,
            vezerlok = vezerlok,
            igazitasFolyamatban = igazitasFolyamatban
        };

        // Készletoszlopok a munkalap tételrácsa mellett, minden sorhoz külön vezérlővel.
        private FrameworkElement LetrehozEladasKeszletOszlopokat(MunkalapAllapot munkalap, DataGrid racs)
        {
            // Three columns: the grid uses the default column 0, the stock panel uses column 1,
            // and the star column takes the remaining width.
            var terulet = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            terulet.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            terulet.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            terulet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            terulet.Children.Add(racs);

            var jobb = new Grid
            {
                Margin = new Thickness(12, 0, 0, 0),
                Tag = "EladasKeszlet.Oszlopok"
            };
            // Row0 fejléc, Row1 a sorok helye Canvasként.
            jobb.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            jobb.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var keszletFejlec = new TextBlock
            {
                Text = "Marad",
                VerticalAlignment = VerticalAlignment.Center
            };
            jobb.Children.Add(keszletFejlec);

            // Clipping keeps row controls that are placed outside the visible rows from drawing
            // past the panel.
            var sorokHelye = new Canvas { ClipToBounds = true };
            Grid.SetRow(sorokHelye, 1);
            jobb.Children.Add(sorokHelye);
            Grid.SetColumn(jobb, 1);
            terulet.Children.Add(jobb);

            // One control per data row. The dictionary and the flag are captured by both lambdas
            // below, so they share one state for this grid.
            var vezerlok = new Dictionary<DataRow, EladasKeszletSorVezerlo>();
            var igazitasFolyamatban = false;
            // Realigns on every layout pass of the grid. The captured flag is what the context
            // reads and sets through igazitasFolyamatban.
            racs.LayoutUpdated += (_, __) => IgazitEladasKeszletSorokat(munkalap, racs, terulet, jobb, keszletFejlec, sorokHelye, vezerlok, ref igazitasFolyamatban);
            // The field is overwritten on every call, so it always refreshes the stock column
            // built most recently.
            frissitEladasKeszletPanelt = () => FrissitAktivEladasKeszletPanelt(munkalap, racs, terulet, jobb, keszletFejlec, sorokHelye, vezerlok, ref igazitasFolyamatban);

            return terulet;
        }

    }
}
