/*
 * Saves and restores the scroll position of the closed-receipt item grid, refreshes that view's
 * header texts, and defines the plain objects that WPF lists and grids bind to.
 * MentGorgetesiAllapot records the raw offsets and, in pixel scrolling, the topmost visible row
 * with its on-screen Y. VisszaallitGorgetest replays that state over several idle dispatcher
 * passes and aligns the same row back to the same Y. Any user scroll, click or key press raises a
 * shared generation counter, which cancels a pending restore. BevetelezesTetelElem raises
 * PropertyChanged for its computed properties whenever the data behind them changes, so bound
 * cells update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        // aak: a lezárt bevételezés nézetének környezete (LezartBevetelezesNezet, UGYVITEL/MunkalapKezelo.cs)
        private sealed partial class LezartBevetelezesNezet
        {
            /// <summary>
            /// Looks up the grid's scroll viewer once and caches it. It always stores both offsets.
            /// A row anchor is captured only when the content does not scroll by items or the
            /// scroll unit is Pixel; otherwise the offsets count items rather than pixels, so only
            /// the offsets are kept.
            /// </summary>
            internal void MentGorgetesiAllapotot()
            {
                // If no scroll viewer is found, the method returns before vanGorgetesiAllapot is
                // set, so the previously saved state, if any, stays in place.
                if (gorgeto == null)
                    gorgeto = KeresReszletGorgetot(tetelRacs);
                if (gorgeto == null) return;

                fuggoleges = gorgeto.VerticalOffset;
                vizszintes = gorgeto.HorizontalOffset;
                // Clears the old anchor first, so a row from an earlier save cannot be restored
                // when no row is visible now.
                felsoTetel = null;
                var viewport = KeresGyermek<ScrollContentPresenter>(gorgeto);
                var sorok = KeresGyermek<DataGridRowsPresenter>(tetelRacs);
                if (viewport != null && sorok != null
                    && (!gorgeto.CanContentScroll || VirtualizingPanel.GetScrollUnit(tetelRacs) == ScrollUnit.Pixel))
                {
                    // A row counts as visible when its bottom edge is below the viewport top and
                    // its top edge is above the viewport bottom. For example, a 24-pixel row whose
                    // top is at -12 has its bottom at 12, so it qualifies and becomes the anchor
                    // with felsoSorY = -12.
                    var elsoLathato = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(sorok))
                        .Select(i => VisualTreeHelper.GetChild(sorok, i))
                        .OfType<DataGridRow>()
                        .Where(s => s.IsVisible
                            && s.TranslatePoint(new Point(0, s.ActualHeight), viewport).Y > 0
                            && s.TranslatePoint(new Point(), viewport).Y < viewport.ActualHeight)
                        .OrderBy(s => s.TranslatePoint(new Point(), viewport).Y)
                        .FirstOrDefault();
                    if (elsoLathato != null)
                    {
                        felsoTetel = elsoLathato.Item;
                        felsoSorY = elsoLathato.TranslatePoint(new Point(), viewport).Y;
                    }
                }
                // The flag is set even without an anchor, so the restore can still fall back to
                // the saved offsets.
                vanGorgetesiAllapot = true;
            }

            /// <summary>
            /// Each of these input handlers raises the generation, so a pending restore pass sees
            /// the mismatch at its first check and stops instead of fighting the user.
            /// </summary>
            internal void GorgetosavHasznalva(object sender, RoutedEventArgs e) => gorgetesGeneracio++;

            internal void GorgoMozdult(object sender, MouseWheelEventArgs e) => gorgetesGeneracio++;

            internal void EgerGombLenyomva(object sender, MouseButtonEventArgs e) => gorgetesGeneracio++;

            internal void BillentyuLenyomva(object sender, KeyEventArgs e) => gorgetesGeneracio++;

            /// <summary>
            /// Takes a new generation and schedules the lambda at ContextIdle, after layout and
            /// rendering. The first pass restores the horizontal offset. It then either restores
            /// the raw vertical offset, when there is no anchor or the item is gone, or scrolls the
            /// anchor into view. Later passes correct the anchor's drift. Work stops on a
            /// generation change, a hidden root, two stable passes in a row, a missing row
            /// container, or after eight passes.
            /// </summary>
            internal void VisszaallitGorgetest(object sender, RoutedEventArgs e)
            {
                var generacio = ++gorgetesGeneracio;
                var ellenorzesek = 0;
                var elozoUresjaratbanStabil = false;
                // The variable must exist before the lambda is assigned, so the lambda can
                // reschedule itself.
                Action visszaallit = null!;
                visszaallit = () =>
                {
                    // A newer restore call or any user input changes gorgetesGeneracio, and that
                    // abandons this chain.
                    if (generacio != gorgetesGeneracio || !gyoker.IsVisible) return;
                    gorgeto = KeresReszletGorgetot(tetelRacs);
                    if (!vanGorgetesiAllapot || gorgeto == null) return;

                    if (ellenorzesek == 0)
                    {
                        gorgeto.ScrollToHorizontalOffset(vizszintes);
                        // After a refresh the anchored item may no longer be in the grid. In that
                        // case only the pixel offset is restored and no later passes run.
                        if (felsoTetel == null || !tetelRacs.Items.Contains(felsoTetel))
                        {
                            gorgeto.ScrollToVerticalOffset(fuggoleges);
                            return;
                        }
                        // ScrollIntoView realizes the row container, so that after UpdateLayout
                        // ContainerFromItem can return the row for measuring.
                        tetelRacs.ScrollIntoView(felsoTetel);
                    }

                    tetelRacs.UpdateLayout();
                    var viewport = KeresGyermek<ScrollContentPresenter>(gorgeto);
                    // If the row is still not generated, the pass ends without rescheduling, and
                    // no further correction happens.
                    if (viewport == null
                        || tetelRacs.ItemContainerGenerator.ContainerFromItem(felsoTetel) is not DataGridRow sor)
                        return;

                    // For example, if the saved Y was 30 and the row now sits at 110, the drift is
                    // 80. Adding 80 to the vertical offset moves the row back up to 30.
                    var elteres = sor.TranslatePoint(new Point(), viewport).Y - felsoSorY;
                    var stabil = Math.Abs(elteres) < 0.1;
                    // One stable reading is not enough, since layout can still move rows
                    // afterwards. Only two stable passes in a row end the chain early.
                    if (stabil && elozoUresjaratbanStabil) return;
                    elozoUresjaratbanStabil = stabil;
                    if (!stabil)
                        gorgeto.ScrollToVerticalOffset(gorgeto.VerticalOffset + elteres);
                    // The counter starts at 0, so at most eight passes run in total, counting the
                    // first.
                    if (++ellenorzesek < 8)
                        gyoker.Dispatcher.BeginInvoke(visszaallit, DispatcherPriority.ContextIdle);
                };
                gyoker.Dispatcher.BeginInvoke(visszaallit, DispatcherPriority.ContextIdle);
            }

            /// <summary>
            /// Builds the title from Bizonylatszam, falling back to the id, plus LEZÁRT or
            /// ÉRVÉNYTELENÍTETT. For example, with a blank number and id 42 the tab title becomes
            /// "Bevételezés #42 · LEZÁRT". The munkalap title is changed only for the
            /// LezartBevetelezes type, but the header texts are always rebuilt.
            /// </summary>
            internal void FrissitLezartBevetelezest()
            {
                var lezart = munkalap.LezartBevetelezes;
                var allapot = lezart.Ervenytelenitve ? "ÉRVÉNYTELENÍTETT" : "LEZÁRT";
                if (munkalap.Tipus == MunkalapTipus.LezartBevetelezes)
                    munkalap.Cim = (string.IsNullOrWhiteSpace(lezart.Bizonylatszam)
                        ? "Bevételezés #" + lezart.BevetelezesId
                        : lezart.Bizonylatszam) + " · " + allapot;

                vissza.Content = munkalap.VisszateresiCel.GombFelirat;
                cim.Text = allapot + " BEVÉTELEZÉS " + (string.IsNullOrWhiteSpace(lezart.Bizonylatszam)
                    ? "#" + lezart.BevetelezesId
                    : lezart.Bizonylatszam);
                fejlecAdat.Text = "Beszállító: " + UresHelyettVonal(lezart.BeszallitoNev)
                    + "\r\nSzállítói számlaszám: " + UresHelyettVonal(lezart.Szamlaszam)
                    + "\r\nÁru beérkezése: " + DatumFelirat(lezart.AruBeerkezese)
                    + "    Számla kelte: " + DatumFelirat(lezart.SzamlaKelte)
                    + "    Lezárva: " + DatumIdoFelirat(lezart.Lezarva)
                    + "\r\nTételek: " + lezart.Tetelszam
                    + "    Bruttó végösszeg: " + PenzugyiErtekKezelo.FormazMegjelenitesre(lezart.BruttoOsszeg) + " Ft";

                // The button is found by its content text, so the Javítás button hides only while
                // the label stays exactly "Javítás". It is collapsed for an invalidated receipt.
                foreach (var gomb in muveletek.Children.OfType<Button>())
                {
                    if (Equals(gomb.Content, "Javítás"))
                        gomb.Visibility = lezart.Ervenytelenitve ? Visibility.Collapsed : Visibility.Visible;
                }

                // Items.Refresh can drop the selection, so the selected item is saved before the
                // refresh and set again after it.
                if (kezelo.FrissitBevetelezesEladasiArakat(lezart))
                {
                    var kijelolt = tetelRacs.SelectedItem;
                    tetelRacs.Items.Refresh();
                    tetelRacs.SelectedItem = kijelolt;
                }

                frissitTeteleket(lezart);
                frissitKoltsegFejlecet(lezart.Tetelek);
                FrissitSzamlaVegosszegeket(lezart);
                bevetelezes = lezart;
                FrissitOsszesitoErtekeket(lezart);
            }
        }
    }

    /// <summary>
    /// Pairs an Excel import target field with its label. A null label is stored as an empty
    /// string.
    /// </summary>
    internal sealed class ExcelBevetelezesCelValasztekElem
    {
        internal ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo mezo, string felirat)
        {
            Mezo = mezo;
            Felirat = felirat ?? "";
        }

        internal ExcelBevetelezesMezo Mezo { get; }
        public string Felirat { get; }
    }

    internal sealed class ExcelBevetelezesEloNezetSor
    {
        private readonly IList<string> _ertekek;

        internal ExcelBevetelezesEloNezetSor(IList<string> ertekek)
        {
            _ertekek = ertekek ?? Array.Empty<string>();
        }

        public string this[int index]
        {
            // Out-of-range indexes, negative ones included, and null cells all yield "". So a
            // column bound to index 5 of a three-value row shows an empty cell instead of
            // throwing.
            get => index >= 0 && index < _ertekek.Count ? _ertekek[index] ?? "" : "";
        }
    }

    public sealed class BeveteliForrasValasztekElem
    {
        public int Id { get; set; }
        public string Nev { get; set; } = "";
        public string? RovidNev { get; set; }
        /// <summary>
        /// The shown name comes from BeszallitoNevKezelo using the full and short names. ToString
        /// returns the same text, so controls that show the object as text display it too.
        /// </summary>
        public string MegjelenitettNev => BeszallitoNevKezelo.MegjelenitettNev(Nev, RovidNev);
        public string KeresesiNev => TablaKeresesKezelo.PartnerNevKeresesiErteke(MegjelenitettNev);
        public override string ToString() => MegjelenitettNev;
    }

    public sealed class BevetelezesListaElem
    {
        internal bool CsakMetaadat { get; set; }
        public int BevetelezesId { get; set; }
        public bool Lezart { get; set; }
        public bool Ervenytelenitve { get; set; }
        public string Bizonylatszam { get; set; } = "";
        public string BeszallitoNev { get; set; } = "";
        internal int? BeszallitoId { get; set; }
        public string? BeszallitoRovidNev { get; set; }
        public string BeszallitoMegjelenitettNev => BeszallitoNevKezelo.MegjelenitettNev(BeszallitoNev, BeszallitoRovidNev);
        public string Szamlaszam { get; set; } = "";
        public DateTime AruBeerkezese { get; set; }
        public DateTime SzamlaKelte { get; set; }
        public DateTime Letrehozva { get; set; }
        public DateTime Modositva { get; set; }
        public DateTime Lezarva { get; set; }
        public int Tetelszam { get; set; }
        public decimal BruttoOsszeg { get; set; }
        public BevetelezesSzamlaVegosszegek SzamlaVegosszegek { get; set; } = new BevetelezesSzamlaVegosszegek(null, null);
        /// <summary>
        /// Ervenytelenitve takes precedence over Lezart, so an invalidated receipt shows
        /// "Érvénytelenítve" whatever Lezart holds.
        /// </summary>
        public string Allapot => Ervenytelenitve ? "Érvénytelenítve" : Lezart ? "Lezárt" : "Nyitott";
        public List<BevetelezesTetelElem> Tetelek { get; } = new();
    }

    public sealed class BevetelezesTetelElem : INotifyPropertyChanged
    {
        public string? NavForrasBizonylatszam { get; internal set; }
        internal int? NavForrasBevetelezesId { get; set; }
        internal IReadOnlyList<string>? MegjelenitettCikkszamok { get; set; }
        private string? navCikkszamElonezet;
        /// <summary>
        /// Precedence is the preview string, then MegjelenitettCikkszamok, then NavCikkszamok, the
        /// lists joined with "; ".
        /// </summary>
        public string Cikkszam => navCikkszamElonezet
            ?? string.Join("; ", MegjelenitettCikkszamok ?? NavCikkszamok);
        /// <summary>
        /// Raises nothing when the value is unchanged. Passing null removes the preview and falls
        /// back to the lists.
        /// </summary>
        internal void MutatNavCikkszamElonezetet(string? elonezet)
        {
            if (navCikkszamElonezet == elonezet) return;
            navCikkszamElonezet = elonezet;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cikkszam)));
        }
        /// <summary>
        /// Replaces all three lists together and notifies both Cikkszam and Vonalkod, since both
        /// are derived from them.
        /// </summary>
        internal void FrissitNavAzonositokat(
            IReadOnlyList<string> cikkszamok,
            IReadOnlyList<string> vonalkodok,
            IReadOnlyList<string>? megjelenitettCikkszamok = null)
        {
            NavCikkszamok = cikkszamok;
            NavVonalkodok = vonalkodok;
            MegjelenitettCikkszamok = megjelenitettCikkszamok;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cikkszam)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Vonalkod)));
        }
        /// <summary>
        /// Leaves out codes equal to BelsoVonalkod. For example, ["A","B"] with BelsoVonalkod "B"
        /// shows "A".
        /// </summary>
        public string Vonalkod => string.Join("; ", NavVonalkodok.Where(k => k != BelsoVonalkod));
        internal NavBejovoTetelSor? NavSzamlatetel { get; set; }
        public string NavSzamlatetelCikkszam => NavSzamlatetel?.Cikkszam ?? "";
        public string NavSzamlatetelNev => NavSzamlatetel?.Tetel.Nev ?? "";
        public bool NavHianyzoTermek { get; internal set; }
        public bool NavKihagyva { get; private set; }
        /// <summary>
        /// Also notifies NavTermekFelirat, because that text switches to "Kihagyva" while the flag
        /// is set.
        /// </summary>
        internal void JelolNavKihagyast(bool kihagyva)
        {
            if (NavKihagyva == kihagyva) return;
            NavKihagyva = kihagyva;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavKihagyva)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavTermekFelirat)));
        }
        internal bool NavSorhozLetrehozottTermek { get; init; }
        internal int? NavPotoltSorszam { get; init; }
        internal int? NavJavitottIndex { get; set; }
        internal bool NavDijPiszkozat { get; init; }
        /// <summary>
        /// True when any of the three markers is present: a filled-in line number, a corrected
        /// index, or a fee draft.
        /// </summary>
        internal bool NavMentetlen =>
            NavPotoltSorszam != null || NavJavitottIndex != null || NavDijPiszkozat;
        public string NavTermekFelirat => NavKihagyva ? "Kihagyva" : TermekNev;
        public bool NavParNelkul => Egyezes == NavTetelEgyezes.Nincs;
        public int NavParSorrend { get; internal set; }
        public bool NavUresHely { get; internal set; }
        public NavTetelEgyezes Egyezes
        {
            get => egyezes;
            // The setter also notifies NavParNelkul, which is true exactly when the value is
            // Nincs.
            internal set
            {
                if (egyezes == value) return;
                egyezes = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Egyezes)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavParNelkul)));
            }
        }
        private NavTetelEgyezes egyezes;
        internal IReadOnlyList<string> NavCikkszamok { get; set; } = Array.Empty<string>();
        internal IReadOnlyList<string> NavVonalkodok { get; set; } = Array.Empty<string>();
        internal string BelsoVonalkod { get; set; } = "";
        public string NavForrasKulcs { get; internal set; } = "";
        public event PropertyChangedEventHandler? PropertyChanged;
        public string TermekNev { get; set; } = "";
        internal string? PiszkozatEladasiArBevitel { get; set; }
        internal decimal? PiszkozatEladasiArEredeti { get; set; }
        public decimal? ElozoNettoBeszerzesiAr { get; set; }
        public decimal? AktualisBruttoEladasiAr { get; set; }
        internal decimal? UjBruttoEladasiAr { get; set; }
        public decimal? NavBruttoEladasiAr => UjBruttoEladasiAr;
        public decimal? KorabbiBruttoEladasiAr { get; set; }
        /// <summary>
        /// A null name keeps the current TermekNev. The price and the own code are always
        /// overwritten, null included. All four notifications fire even when nothing changed.
        /// </summary>
        internal void FrissitNavTorzsadatokat(string? aktualisNev, decimal? ar, string? sajatKod)
        {
            if (aktualisNev != null) TermekNev = aktualisNev;
            AktualisBruttoEladasiAr = ar;
            BelsoVonalkod = sajatKod!;
            foreach (var nev in new[] { nameof(TermekNev), nameof(NavTermekFelirat),
                nameof(AktualisBruttoEladasiAr), nameof(BelsoVonalkod) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nev));
        }
        /// <summary>
        /// A negative index leaves NavJavitottIndex as it was. The price is always replaced, and
        /// NavBruttoEladasiAr, which reads UjBruttoEladasiAr, is notified.
        /// </summary>
        internal void MutatNavJavitottEladasiArat(decimal? ar, int index)
        {
            if (index >= 0) NavJavitottIndex = index;
            UjBruttoEladasiAr = ar;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavBruttoEladasiAr)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavTermekFelirat)));
        }
        public int TermekId { get; set; }
        public decimal Mennyiseg { get; set; }
        public string Me { get; set; } = "";
        /// <summary>
        /// Appends the unit trimmed and after one space, or nothing when it is blank. For example,
        /// a Me of " db " gives the formatted quantity followed by " db".
        /// </summary>
        public string MennyisegEgyseggel =>
            PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(Mennyiseg)
            + (string.IsNullOrWhiteSpace(Me) ? "" : " " + Me.Trim());
        public string AfaJelleg { get; set; } = "";
        public decimal Afa { get; set; }
        public string AfaFelirat => AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);
        public decimal NettoEgysegar { get; set; }
        public decimal? BefagyasztottNettoErtek { get; set; }
        internal decimal? BefagyasztottAfaErtek { get; set; }
        public decimal? BefagyasztottBruttoEgysegar { get; set; }
        public decimal? BefagyasztottBruttoErtek { get; set; }
        /// <summary>
        /// A stored BefagyasztottNettoErtek overrides the computation from quantity and unit price.
        /// </summary>
        public decimal NettoErtek => BefagyasztottNettoErtek ?? PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, NettoEgysegar);
        public decimal BruttoEgysegar
        {
            get
            {
                if (BefagyasztottBruttoEgysegar != null)
                    return BefagyasztottBruttoEgysegar.Value;

                // The normalized VAT kind is compared with "FAD" case-insensitively, and the
                // result is passed as the forditottAdozas flag to the calculation.
                var forditottAdozas = string.Equals(
                    AfaJellegKezelo.Normalizal(AfaJelleg),
                    "FAD",
                    StringComparison.OrdinalIgnoreCase);
                return LELTAR.Szamlazas.SzamitasiLanc.BruttoEgysegar(
                    NettoEgysegar,
                    Afa,
                    forditottAdozas);
            }
        }
        /// <summary>
        /// Builds on BruttoEgysegar, so when only the unit price is stored, that stored price still
        /// feeds the line total.
        /// </summary>
        public decimal BruttoErtek => BefagyasztottBruttoErtek ?? PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, BruttoEgysegar);
    }

    public sealed class SzallitolevelListaElem
    {
        public int SzallitolevelId { get; set; }
        public bool Lezart { get; set; }
        public string Bizonylatszam { get; set; } = "";
        public int PartnerId { get; set; }
        public string PartnerNev { get; set; } = "";
        public DateTime Letrehozva { get; set; }
        public string KorrekcioFelirat { get; set; } = "";
        public bool VanOsszevonasiElozmeny { get; set; }
        public int Tetelszam { get; set; }
        public decimal BruttoOsszeg { get; set; }
        public string Allapot
        {
            get
            {
                // A non-blank KorrekcioFelirat replaces the status text. Otherwise the status is
                // "Lezárt" or "Félretett".
                if (!string.IsNullOrWhiteSpace(KorrekcioFelirat)) return KorrekcioFelirat;
                return Lezart ? "Lezárt" : "Félretett";
            }
        }
        public List<SzallitolevelTetelElem> Tetelek { get; } = new();
    }

    public sealed class SzallitolevelTetelElem
    {
        public int TermekId { get; set; }
        public string TermekNev { get; set; } = "";
        public string Me { get; set; } = "";
        public decimal Mennyiseg { get; set; }
        public decimal Afa { get; set; }
        public string AfaFelirat => AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);
        public decimal NettoEgysegar { get; set; }
        public decimal BruttoEgysegar { get; set; }
        public decimal BruttoErtek { get; set; }
        public DateTime? ElsoIdopont { get; set; }
        public DateTime? UtolsoIdopont { get; set; }
        public string DatumFelirat
        {
            get
            {
                // Returns "Nincs dátum" without a first time. A range is shown only when the last
                // time falls on a different calendar day, so two times on the same day give a
                // single date.
                if (ElsoIdopont is not DateTime elso)
                    return "Nincs dátum";

                var kezdet = KijelzesiFormatumKezelo.FormazDatumot(elso);
                var vege = UtolsoIdopont is DateTime utolso && utolso.Date != elso.Date
                    ? " – " + KijelzesiFormatumKezelo.FormazDatumot(utolso)
                    : "";
                return kezdet + vege;
            }
        }
        public string AfaJelleg { get; set; } = "";
        public List<int> TranzakcioAzonositok { get; } = new();
    }

    public sealed class KeszletKorrekcioListaElem
    {
        internal bool CsakMetaadat { get; set; }
        public int KeszletkorrekcioId { get; set; }
        public string Bizonylatszam { get; set; } = "";
        public DateTime Letrehozva { get; set; }
        public bool AutomatikusNullazas { get; set; }
        public string Megjegyzes { get; set; } = "";
        public int? VisszavonjaKeszletkorrekcioId { get; set; }
        public int? VisszavonasKeszletkorrekcioId { get; set; }
        public bool VanVisszavonhatoMozgas { get; set; }
        /// <summary>
        /// Requires all three conditions: an automatic zeroing, no reversal yet, and movements that
        /// can still be undone.
        /// </summary>
        public bool VisszavonhatoAutomatikusNullazas =>
            AutomatikusNullazas && VisszavonasKeszletkorrekcioId is null && VanVisszavonhatoMozgas;
        /// <summary>
        /// Counted from Tetelek, so it is 0 until items are added.
        /// </summary>
        public int Tetelszam => Tetelek.Count;

        /// <summary>
        /// Az <c>AutomatikusNullazas</c> jelző nem ad egyértelmű műveletleírást leltárkampány lezárása,
        /// megszakítása vagy visszavonása után – ezért a megjegyzésből alakítunk ki áttekinthető címkét.
        /// </summary>
        public string Muvelet
        {
            // Checks run in a fixed order. A reversal id wins first. Next come the start and abort
            // phrases, found case-insensitively anywhere in Megjegyzes. Then the automatic zeroing
            // texts follow, plus a reversal suffix when one exists. For example, a note containing
            // both "Leltárkampány indítása" and "Leltárkampány lezárása" yields "Leltárkampány
            // indítása".
            get
            {
                if (VisszavonjaKeszletkorrekcioId is int visszavont)
                    return "Automatikus nullázás visszavonása (#" + visszavont + ")";

                var kampanyIndulas = Megjegyzes.IndexOf("Leltárkampány indítása", StringComparison.OrdinalIgnoreCase) >= 0;
                var kampanyLezaras = Megjegyzes.IndexOf("Leltárkampány lezárása", StringComparison.OrdinalIgnoreCase) >= 0;
                var kampanyMegszakitas = Megjegyzes.IndexOf("Leltárkampány megszakítása", StringComparison.OrdinalIgnoreCase) >= 0;
                if (kampanyIndulas) return "Leltárkampány indítása";
                if (kampanyMegszakitas) return "Leltárkampány megszakítása";

                if (AutomatikusNullazas)
                {
                    var alap = kampanyLezaras
                        ? "Leltárkampány lezárása – automatikus 0 db-ra állítás"
                        : "Automatikus 0 db-ra állítás";
                    if (VisszavonasKeszletkorrekcioId is int visszavonas)
                        return alap + " – visszavonva (#" + visszavonas + ")";
                    return alap;
                }

                if (kampanyLezaras) return "Leltárkampány lezárása";
                return "Készletkorrekció";
            }
        }

        public List<KeszletKorrekcioTetelElem> Tetelek { get; } = new();
    }

    public sealed class KeszletKorrekcioTetelElem
    {
        public int TermekId { get; set; }
        public string TermekNev { get; set; } = "";
        public string Me { get; set; } = "";
        public decimal NyilvantartottMennyiseg { get; set; }
        public decimal SzamoltMennyiseg { get; set; }
        /// <summary>
        /// Stored as given, not derived from the recorded and counted quantities.
        /// </summary>
        public decimal Keszletvaltozas { get; set; }
    }

    /// <summary>
    /// Az aktív leltárkampány azonosítója és az aktuális termékmegoszlás.
    /// </summary>
    public sealed class LeltarKampanyAllapot
    {
        public int LeltarkampanyId { get; set; }
        public int EllenorizveTermekSzam { get; set; }
        public int HatralevoTermekSzam { get; set; }
        public DateTime Kezdete { get; set; }
    }
}
