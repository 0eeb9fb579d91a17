/*
 * Covers viewing stored intake receipts, quick entry of new items on an intake worksheet, and the
 * additional-cost editor. Quick entry runs as a loop. GyorsTetelFelvitelBevetelezeshez adds a row
 * and marks it pending on the worksheet, then FolytatBevetelezesGyorsFelvitelt opens a
 * SorSzerkesztoAdorner over that grid row. On Escape, the typed texts go into
 * FelkeszBevetelezesiMezok. When the adorner closes, UtemezFelkeszBevetelezesFolytatasat reopens
 * it once the grid is visible again. The cost editor registers an accept callback and a view
 * refresher per data object, and ElfogadBevetelezesJarulekosKoltsegBevitelt consults those
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo
    {
        #region Meglévő bevételezések megtekintése, módosítása, sztornózása

        /// <summary>
        /// Updates each item's current gross sale price and previous net purchase price, and
        /// returns true if any of these values differed from what the item held. Products missing
        /// from termekTabla, or with a null "ar", get a null price.
        /// </summary>
        private bool FrissitBevetelezesEladasiArakat(BevetelezesListaElem bevetelezes)
        {
            bool valtozott = false;
            // Stays null until the first item, so a receipt with no items never triggers the
            // lookup.
            IReadOnlyDictionary<int, decimal> elozoBeszerzesiArak = null;

            foreach (BevetelezesTetelElem tetel in bevetelezes.Tetelek)
            {
                DataRow termek = termekTabla?.Rows.Find(tetel.TermekId);
                decimal? aktualisAr = termek != null && !termek.IsNull("ar")
                    ? Convert.ToDecimal(termek["ar"])
                    : null;
                // Using |= keeps the result true once any item has changed. Two nulls compare
                // equal, but null against a value counts as a change.
                valtozott |= tetel.AktualisBruttoEladasiAr != aktualisAr;
                tetel.AktualisBruttoEladasiAr = aktualisAr;

                // The price map is fetched once per call, on the first item, and reused for every
                // later item. When termekTabla is null, a null DataSet is passed.
                if (elozoBeszerzesiArak == null)
                    elozoBeszerzesiArak = BeszerzesiArCacheKezelo.KeresBevetelezesElottiNettoEgysegarakat(
                        termekTabla?.DataSet,
                        bevetelezes.BevetelezesId);

                // A product with no entry in the map gets a null previous price.
                decimal? elozoAr = elozoBeszerzesiArak.TryGetValue(tetel.TermekId, out decimal ar)
                    ? ar
                    : null;
                // Same change tracking as for the sale price, applied to the previous purchase
                // price.
                valtozott |= tetel.ElozoNettoBeszerzesiAr != elozoAr;
                tetel.ElozoNettoBeszerzesiAr = elozoAr;
            }

            return valtozott;
        }

        /// <summary>
        /// Returns false if either item is null, even when both are. A null AfaJelleg is compared
        /// as an empty string, so null and "" count as equal.
        /// </summary>
        private static bool AzonosLezartBevetelezesiTetel(BevetelezesTetelElem a, BevetelezesTetelElem b)
        {
            return a != null && b != null &&
                   a.TermekId == b.TermekId &&
                   a.Mennyiseg == b.Mennyiseg &&
                   a.NettoEgysegar == b.NettoEgysegar &&
                   a.Afa == b.Afa &&
                   (a.AfaJelleg ?? "") == (b.AfaJelleg ?? "") &&
                   a.TermekNev == b.TermekNev &&
                   a.Me == b.Me;
        }

        /// <summary>
        /// Replaces the content of kulonSzerkeszto with a fresh StackPanel and adds one handler row
        /// per item. It returns the list's Frissit method, which callers use to push later changes.
        /// </summary>
        private Action<BevetelezesListaElem> BeallitBevetelezesEladasiArSzerkesztest(BevetelezesListaElem bevetelezes, DataGrid racs, Action<bool> valtozasJelzese, ContentControl kulonSzerkeszto)
        {
            List<BevetelezesArSorKezelo> kezelok = new List<BevetelezesArSorKezelo>();
            var kulonPanel = new StackPanel();
            kulonSzerkeszto.Content = kulonPanel;
            var lista = new BevetelezesArSorLista { kezelok = kezelok, kulonPanel = kulonPanel, tulajdonos = this, racs = racs, valtozasJelzese = valtozasJelzese };
            foreach (var tetel in bevetelezes.Tetelek)
                lista.HozzaadSort(bevetelezes, tetel);
            return lista.Frissit;
        }

        /// <summary>
        /// Row details start collapsed. Each details area is a stretched ContentControl tagged with
        /// BevetelezesSorReszletHelyTag. The editor's handlers are attached to the grid, and the
        /// returned Frissit is the refresh callback.
        /// </summary>
        private Action<BevetelezesListaElem, BevetelezesTetelElem> BeallitEgyBevetelezesEladasiArSzerkesztest(BevetelezesListaElem bevetelezes, DataGrid racs, Action<bool> valtozasJelzese, ContentControl kulonSzerkeszto, BevetelezesArSorKezelo sorKezelo)
        {
            racs.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            var reszletTemplate = new FrameworkElementFactory(typeof(ContentControl));
            reszletTemplate.SetValue(FrameworkElement.TagProperty, BevetelezesSorReszletHelyTag);
            reszletTemplate.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            racs.RowDetailsTemplate = new DataTemplate { VisualTree = reszletTemplate };
            var szerkeszto = new BevetelezesArSzerkeszto { tulajdonos = this, bevetelezes = bevetelezes, racs = racs, kulonSzerkeszto = kulonSzerkeszto, valtozasJelzese = valtozasJelzese, sorKezelo = sorKezelo };
            racs.Loaded += szerkeszto.Racs_Loaded;
            racs.LoadingRowDetails += szerkeszto.Racs_LoadingRowDetails;
            racs.UnloadingRowDetails += szerkeszto.Racs_UnloadingRowDetails;
            racs.PreviewMouseDown += szerkeszto.Racs_PreviewMouseDown;
            // An item that already holds draft price input has its editor opened at once.
            if (sorKezelo.Tetel.PiszkozatEladasiArBevitel != null)
                szerkeszto.Megnyit(sorKezelo.Tetel, true);
            return szerkeszto.Frissit;
        }

        /// <summary>
        /// GyorsTetelFelvitelBevetelezeshez reads this flag to skip redrawing a visible grid. The
        /// finally block clears the flag even if showing the entry throws.
        /// </summary>
        internal void MutatBeolvasottTermekTetelAdatbevitelt(DataRow termek)
        {
            vonalkodosBevetelezesiFelvitel = true;
            try
            {
                MutatTermekTetelAdatbevitelt(aktivMunkalap, false, termek, null);
            }
            finally
            {
                vonalkodosBevetelezesiFelvitel = false;
            }
        }

        /// <summary>A beolvasott termék a nyitott eladási munkalap tétele lesz (a termékválasztás útján); hamis, ha nincs ilyen munkalap.</summary>
        internal bool KivalasztEladasiTermeket(DataRow termek)
        {
            // Returns false unless the worksheet panel is visible, the active worksheet has sale
            // data, no external view is shown, and the active view key is "munkalap".
            if (munkalapPanel?.Visibility != Visibility.Visible || aktivMunkalap?.EladasiAdatok == null
                || kulsoNezetLatszik || AktivNezetKulcs != "munkalap")
                return false;
            // Returns true even when TermekKivalasztva has no subscriber.
            TermekKivalasztva?.Invoke(termek);
            return true;
        }

        /// <summary>
        /// Saves the quick-entry fields' current text on the active worksheet and suspends the
        /// adorner. Returns false, changing nothing, unless the active worksheet is an intake
        /// worksheet with an open quick-entry adorner.
        /// </summary>
        private bool MegorizAktivBevetelezesGyorsFelvitelt()
        {
            if (aktivMunkalap?.Tipus != MunkalapTipus.Bevetelezes ||
                _aktivTetelGyorsFelviteliAdorner == null)
            {
                return false;
            }

            var mezok = new Dictionary<string, string>();
            // Only TextBox fields are saved. Other controls in MezoVezerlok are skipped.
            foreach (KeyValuePair<string, Control> mezo in _aktivTetelGyorsFelviteliAdorner.MezoVezerlok)
            {
                if (mezo.Value is TextBox szoveg)
                    mezok[mezo.Key] = szoveg.Text;
            }

            // Replaces any texts stored earlier. FolytatBevetelezesGyorsFelvitelt restores them
            // into the reopened fields.
            aktivMunkalap.FelkeszBevetelezesiMezok = mezok;
            _aktivTetelGyorsFelviteliAdorner.Felfuggeszt();
            return true;
        }

        internal void GyorsTetelFelvitelBevetelezeshez(MunkalapAllapot munkalap, DataRow termek)
        {
            // Only acts on the active worksheet, and only when it has intake data and a product
            // was given.
            if (munkalap?.BevetelezesiAdatok == null || termek == null ||
                !ReferenceEquals(munkalap, aktivMunkalap))
            {
                return;
            }

            // The grid is rebuilt unless this is barcode entry and the grid is already visible. In
            // that case the existing grid is reused.
            if (!vonalkodosBevetelezesiFelvitel || aktivBevetelezesRacs?.IsVisible != true)
                RajzolAktivMunkalapot();
            // The grid may still be missing after a redraw, so it is checked again.
            if (aktivBevetelezesRacs == null)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A bevételezési tételrács nem érhető el.",
                    "Tétel felvétele",
                    MessageBoxImage.Warning);
                return;
            }

            DataRow ujSor = MunkalapUzletiLogika.HozzaadBevetelezesiTetelt(
                munkalap.BevetelezesiAdatok.TetelTabla,
                termek);
            if (ujSor == null)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A bevételezési tétel nem hozható létre.",
                    "Tétel felvétele",
                    MessageBoxImage.Warning);
                return;
            }

            // Recorded as pending so that the editor for this row can be reopened after an Escape
            // or a redraw.
            munkalap.FelkeszBevetelezesiSor = ujSor;
            FolytatBevetelezesGyorsFelvitelt(munkalap, ujSor);
        }

        /// <summary>
        /// Resumes editing the pending row only when the grid, the pending row and saved field
        /// texts all exist. If the grid is hidden, resuming waits for it to become visible.
        /// </summary>
        private void UtemezFelkeszBevetelezesFolytatasat(MunkalapAllapot munkalap, DataGrid racs)
        {
            DataRow sor = munkalap.FelkeszBevetelezesiSor;
            if (racs == null || sor == null || munkalap.FelkeszBevetelezesiMezok == null)
                return;

            if (racs.IsVisible)
            {
                FolytatBevetelezesGyorsFelvitelt(munkalap, sor, true);
                return;
            }

            racs.IsVisibleChanged += MegjelenesKezelo;

            // Fires on each visibility change. It ignores transitions to hidden, and rows that are
            // no longer the pending one.
            void MegjelenesKezelo(object _, DependencyPropertyChangedEventArgs e)
            {
                if (!(bool)e.NewValue || munkalap.FelkeszBevetelezesiSor != sor)
                    return;
                // Unsubscribes before resuming, so one show event leads to at most one resume.
                racs.IsVisibleChanged -= MegjelenesKezelo;
                FolytatBevetelezesGyorsFelvitelt(munkalap, sor, true);
            }
        }

        /// <summary>
        /// Selects and scrolls to the new row, then opens the quantity and price editor over its
        /// row container. When piszkozatbol is true, a failure keeps the row; otherwise the row is
        /// discarded with a message.
        /// </summary>
        private void FolytatBevetelezesGyorsFelvitelt(MunkalapAllapot munkalap, DataRow ujSor, bool piszkozatbol = false)
        {
            DataGrid racs = aktivBevetelezesRacs;
            // A row that was removed or deleted in the meantime gets no editor.
            if (racs == null || ujSor == null ||
                ujSor.RowState == DataRowState.Detached ||
                ujSor.RowState == DataRowState.Deleted)
            {
                return;
            }

            // Layout is refreshed before the lookup and again after ScrollIntoView. With
            // virtualization, ContainerFromItem returns null until the row has actually been laid
            // out in view.
            racs.UpdateLayout();
            DataRowView ujSorNezet = KeresSorNezetet(racs, ujSor);
            if (ujSorNezet != null)
            {
                racs.SelectedItem = ujSorNezet;
                racs.ScrollIntoView(ujSorNezet);
            }
            racs.UpdateLayout();
            DataGridRow ujSorContainer = ujSorNezet == null
                ? null
                : racs.ItemContainerGenerator.ContainerFromItem(ujSorNezet) as DataGridRow;

            if (ujSorContainer == null)
            {
                if (!piszkozatbol)
                    ElvetUjGyorsFelviteliSort(ujSor, "Az új bevételezési sor szerkesztője nem nyitható meg.");
                return;
            }

            const string mennyisegOszlop = "Mennyiség";
            const string nettoArOszlop = "Nettó beszerzési ár";
            // Two decimal fields. Quantity starts at 1 and the net price starts empty. Their
            // labels double as column names and as keys into MezoVezerlok.
            var mezok = new List<SorSzerkesztoMezo>
            {
                new SorSzerkesztoMezo
                {
                    Cimke = mennyisegOszlop,
                    OszlopNev = mennyisegOszlop,
                    Tipus = SorSzerkesztoMezoTipus.Decimalis,
                    Mezoosztaly = BeviteliMezoosztaly.Mennyiseg,
                    KezdetiErtek = 1m
                },
                new SorSzerkesztoMezo
                {
                    Cimke = nettoArOszlop,
                    OszlopNev = nettoArOszlop,
                    Tipus = SorSzerkesztoMezoTipus.Decimalis
                }
            };

            // Saving the adorner writes the entered values to ujSor through
            // MentBevetelezesTetelSzerkesztest.
            _aktivTetelGyorsFelviteliAdorner = SorSzerkesztoAdorner.Mutat(
                racs,
                ujSorContainer,
                mezok,
                ertek => MentBevetelezesTetelSzerkesztest(ujSor, ertek),
                null,
                new[] { mennyisegOszlop, nettoArOszlop },
                true,
                false,
                null,
                false);

            if (_aktivTetelGyorsFelviteliAdorner != null)
            {
                SorSzerkesztoAdorner adorner = _aktivTetelGyorsFelviteliAdorner;
                // Escape saves the typed texts, clears the selection and redraws the worksheet.
                // The saved texts then bring the editor back through the Bezarult path.
                adorner.EscapeKezelo = () =>
                {
                    MegorizAktivBevetelezesGyorsFelvitelt();
                    racs.UnselectAll();
                    RajzolAktivMunkalapot();
                };
                // Tab cycles inside the adorner, from quantity to price and back.
                KeyboardNavigation.SetTabNavigation(
                    adorner,
                    KeyboardNavigationMode.Cycle);
                KeyboardNavigation.SetTabIndex(
                    adorner.MezoVezerlok[mennyisegOszlop],
                    0);
                KeyboardNavigation.SetTabIndex(
                    adorner.MezoVezerlok[nettoArOszlop],
                    1);
                // Saved texts go into matching TextBox fields, and unknown keys are ignored. The
                // dictionary is then cleared, so the texts are applied only once.
                if (munkalap.FelkeszBevetelezesiMezok != null)
                {
                    foreach (KeyValuePair<string, string> mezo in munkalap.FelkeszBevetelezesiMezok)
                    {
                        if (adorner.MezoVezerlok
                            .TryGetValue(mezo.Key, out Control vezerlo) && vezerlo is TextBox szoveg)
                        {
                            szoveg.Text = mezo.Value;
                        }
                    }
                    // Traced example: Escape stores {Mennyiség:"5"}, the adorner closes and
                    // UtemezFelkeszBevetelezesFolytatasat sees the texts, so the editor reopens
                    // with "5" and this line clears them. A close after saving finds null and does
                    // not reopen.
                    munkalap.FelkeszBevetelezesiMezok = null;
                }
                // Runs at ApplicationIdle so that any redraw has finished first. It reads
                // aktivBevetelezesRacs at that moment rather than the captured grid, because a
                // redraw may have replaced the grid.
                adorner.Bezarult += () =>
                    Dispatcher.BeginInvoke(() =>
                        UtemezFelkeszBevetelezesFolytatasat(munkalap, aktivBevetelezesRacs),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            else if (!piszkozatbol)
            {
                ElvetUjGyorsFelviteliSort(ujSor, "Az új bevételezési sor szerkesztője nem hozható létre.");
            }
        }

        /// <summary>
        /// Null data is accepted. An open editor decides through its own accept callback. Otherwise
        /// the data is valid only when it has no stored input error and Ellenoriz returns null or
        /// empty.
        /// </summary>
        internal bool ElfogadBevetelezesJarulekosKoltsegBevitelt(BevetelezesiMunkalapAdatok adatok)
        {
            if (adatok == null)
                return true;

            if (jarulekosKoltsegSzerkesztok.TryGetValue(adatok, out Func<bool> elfogad))
                return elfogad();

            return string.IsNullOrEmpty(adatok.JarulekosKoltsegBeviteliHiba) &&
                   string.IsNullOrEmpty(BevetelezesJarulekosKoltsegKezelo.Ellenoriz(adatok.JarulekosKoltsegek));
        }

        /// <summary>
        /// Builds three cost groups with net amount and VAT fields, a read-only header that shows
        /// only entered costs, and an error line. It registers the refresher and the accept
        /// callback under adatok, so other code can re-sync or validate the fields by that key.
        /// </summary>
        private FrameworkElement LetrehozBevetelezesJarulekosKoltsegMezoket(
            BevetelezesiMunkalapAdatok adatok,
            Action valtozas)
        {
            var kozos = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var mezok = new WrapPanel();
            kozos.Children.Add(mezok);
            // The header receives no items and csakMegadott set to true, so it shows only costs
            // entered on adatok.
            var elolegMezok = LetrehozBevetelezesJarulekosKoltsegFejlecet(
                Array.Empty<BevetelezesTetelElem>(),
                out Action<IEnumerable<BevetelezesTetelElem>> frissitElolegeket,
                csakMegadott: true);
            kozos.Children.Add(elolegMezok);
            FrissitElolegMezoket();
            TextBlock hibaMezo = new TextBlock
            {
                Tag = "BevetelezesJarulekosKoltseg.Hiba",
                TextWrapping = TextWrapping.Wrap,
                Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus"),
                Text = adatok.JarulekosKoltsegBeviteliHiba,
                Visibility = string.IsNullOrEmpty(adatok.JarulekosKoltsegBeviteliHiba)
                    ? Visibility.Collapsed
                    : Visibility.Visible
            };
            kozos.Children.Add(hibaMezo);
            // Keeps the error text in sync with adatok whenever its costs change. The handler is
            // also handed to kornyezet.
            EventHandler hibaValtozas = (_, __) => hibaMezo.Text = adatok.JarulekosKoltsegBeviteliHiba;
            adatok.JarulekosKoltsegekValtoztak += hibaValtozas;

            string[] nevek = JarulekosKoltsegNevek;
            string[] azonositok = JarulekosKoltsegAzonositok;
            // Index i ties together the name, identifier, value holder and field arrays, in the
            // order Szallitas, Csomagolas, Egyeb.
            BevetelezesJarulekosKoltseg[] erteketHordozok =
            {
                adatok.JarulekosKoltsegek.Szallitas,
                adatok.JarulekosKoltsegek.Csomagolas,
                adatok.JarulekosKoltsegek.Egyeb
            };
            // If earlier input for this data was rejected, it is found here and takes precedence,
            // so the rejected text reappears when the panel is rebuilt.
            hibasJarulekosKoltsegBevitelek.TryGetValue(
                adatok,
                out JarulekosKoltsegHibasBevitel hibasBevitel);
            TextBox[] nettoMezok = new TextBox[3];
            ComboBox[] afaMezok = new ComboBox[3];
            for (int i = 0; i < nevek.Length; i++)
            {
                var sor = new StackPanel();
                sor.Children.Add(new TextBlock
                {
                    Text = nevek[i],
                    Margin = new Thickness(0, 0, 0, 4)
                });
                var beviteliSor = new StackPanel { Orientation = Orientation.Horizontal };
                beviteliSor.Children.Add(LetrehozUrlapFelirat("Nettó:"));
                TextBox nettoMezo = new TextBox
                {
                    MinWidth = 130,
                    MinHeight = 30,
                    Margin = new Thickness(8, 0, 4, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = "BevetelezesJarulekosKoltseg." + azonositok[i] + ".Netto",
                    Text = hibasBevitel?.Netto[i] ??
                           (erteketHordozok[i].NettoOsszeg == null
                               ? ""
                               : PenzugyiErtekKezelo.FormazMegjelenitesre(erteketHordozok[i].NettoOsszeg.Value))
                };
                // Restricts the field to money input.
                BeviteliKorlatKezelo.Korlatoz(nettoMezo, BeviteliMezoosztaly.Penz);
                beviteliSor.Children.Add(nettoMezo);
                beviteliSor.Children.Add(LetrehozUrlapFelirat("Ft"));
                beviteliSor.Children.Add(new TextBlock
                {
                    Text = "ÁFA:",
                    Margin = new Thickness(12, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The VAT selection follows the same rule: the rejected text first, otherwise the
                // stored percentage formatted and normalized to match a choice entry.
                string aktualisAfa = hibasBevitel != null
                    ? hibasBevitel.Afa[i]
                    : AfaValasztekKezelo.Normalizal(
                        PenzugyiErtekKezelo.FormazMegjelenitesre(erteketHordozok[i].AfaSzazalek));
                // The list of choices is built around the current value and shown in reverse
                // order.
                string[] afaValasztek = AfaValasztekKezelo
                    .Valasztek(aktualisAfa, false)
                    .Reverse()
                    .ToArray();
                ComboBox afaMezo = new ComboBox
                {
                    MinWidth = 80,
                    MinHeight = 30,
                    IsEditable = false,
                    Tag = "BevetelezesJarulekosKoltseg." + azonositok[i] + ".Afa",
                    ItemsSource = afaValasztek,
                    SelectedItem = aktualisAfa
                };
                beviteliSor.Children.Add(afaMezo);
                sor.Children.Add(beviteliSor);
                mezok.Children.Add(new Border
                {
                    Style = UiStilusEroforrasKezelo.Kotelezo("JarulekosKoltsegCsoportKeretStilus"),
                    Child = sor
                });
                nettoMezok[i] = nettoMezo;
                afaMezok[i] = afaMezo;
            }
            // kornyezet holds the fields and callbacks that its event handlers and Elfogad work
            // on.
            var kornyezet = new JarulekosKoltsegSzerkesztoKornyezet { kezelo = this, adatok = adatok, nettoMezok = nettoMezok, afaMezok = afaMezok, nevek = nevek, hiba = hibaMezo, valtozas = valtozas, hibaValtozas = hibaValtozas };
            foreach (TextBox nettoMezo in nettoMezok)
            {
                nettoMezo.TextChanged += kornyezet.NettoMezoValtozott;
            }
            foreach (ComboBox afaMezo in afaMezok)
            {
                afaMezo.SelectionChanged += kornyezet.AfaMezoValtozott;
            }
            // Rewrites every field from rejected input if any exists, otherwise from stored
            // values, then updates the error line and the header. The kulsoFrissites flag is on
            // for the duration of these writes and is cleared in finally, even if a write throws.
            Action nezetFrissit = () =>
            {
                kornyezet.kulsoFrissites = true;
                try
                {
                    if (hibasJarulekosKoltsegBevitelek.TryGetValue(adatok, out JarulekosKoltsegHibasBevitel hibas))
                    {
                        for (int i = 0; i < nevek.Length; i++)
                        {
                            nettoMezok[i].Text = hibas.Netto[i];
                            afaMezok[i].SelectedItem = hibas.Afa[i];
                        }
                    }
                    else
                    {
                        BevetelezesJarulekosKoltseg[] ertekek =
                        {
                            adatok.JarulekosKoltsegek.Szallitas,
                            adatok.JarulekosKoltsegek.Csomagolas,
                            adatok.JarulekosKoltsegek.Egyeb
                        };
                        for (int i = 0; i < nevek.Length; i++)
                        {
                            nettoMezok[i].Text = ertekek[i].NettoOsszeg == null
                                ? ""
                                : PenzugyiErtekKezelo.FormazMegjelenitesre(ertekek[i].NettoOsszeg.Value);
                            afaMezok[i].SelectedItem = AfaValasztekKezelo.Normalizal(
                                PenzugyiErtekKezelo.FormazMegjelenitesre(ertekek[i].AfaSzazalek));
                        }
                    }

                    // A null error becomes an empty string, which hides the error line.
                    string hiba = adatok.JarulekosKoltsegBeviteliHiba ?? "";
                    hibaMezo.Text = hiba;
                    hibaMezo.Visibility = string.IsNullOrEmpty(hiba)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
                finally
                {
                    kornyezet.kulsoFrissites = false;
                }
                // The header refresh runs after the flag has been cleared.
                frissitElolegeket(Array.Empty<BevetelezesTetelElem>());
            };
            // Keyed by adatok, so building the panel again replaces the earlier refresher and
            // accept callback.
            jarulekosKoltsegNezetFrissitok[adatok] = kornyezet.nezetFrissit = nezetFrissit;
            Func<bool> elfogad = kornyezet.Elfogad;
            jarulekosKoltsegSzerkesztok[adatok] = kornyezet.elfogad = elfogad;
            // When the panel unloads, kornyezet.Eltavolitva handles its own teardown.
            kozos.Unloaded += kornyezet.Eltavolitva;
            return kozos;

            void FrissitElolegMezoket()
            {
                frissitElolegeket(Array.Empty<BevetelezesTetelElem>());
            }
        }

        /// <summary>
        /// Builds one header column per cost name, each with a title, a money display, a dash text
        /// and a VAT text, and fills them at once from tetelek. The same fill routine is returned
        /// through frissit for later updates. tomor shrinks the top margin from 12 to 4 and the
        /// bottom margin from 8 to 4.
        /// </summary>
        internal static FrameworkElement LetrehozBevetelezesJarulekosKoltsegFejlecet(
            IEnumerable<BevetelezesTetelElem> tetelek,
            out Action<IEnumerable<BevetelezesTetelElem>> frissit,
            bool csakMegadott = false,
            bool tomor = false)
        {
            var fejlec = new WrapPanel
            {
                Margin = new Thickness(0, tomor ? 4 : 12, 0, 0),
                Tag = "BevetelezesJarulekosKoltsegFejlec"
            };
            var netto = new PenzErtekMegjelenito[JarulekosKoltsegNevek.Length];
            var hiany = new TextBlock[netto.Length];
            var afa = new TextBlock[netto.Length];
            var cimek = new TextBlock[netto.Length];
            for (int i = 0; i < netto.Length; i++)
            {
                string alap = "BevetelezesJarulekosKoltsegFejlec." + JarulekosKoltsegAzonositok[i];
                var oszlop = new StackPanel { Margin = new Thickness(0, 0, 24, 8) };
                cimek[i] = new TextBlock
                {
                    Margin = new Thickness(0, 0, 0, 4)
                };
                oszlop.Children.Add(cimek[i]);
                var sor = new StackPanel { Orientation = Orientation.Horizontal };
                sor.Children.Add(LetrehozUrlapFelirat("Nettó:"));
                netto[i] = new PenzErtekMegjelenito
                {
                    Tag = alap + ".Netto",
                    Margin = new Thickness(8, 0, 0, 0)
                };
                hiany[i] = LetrehozUrlapFelirat("—");
                hiany[i].Margin = new Thickness(8, 0, 0, 0);
                sor.Children.Add(netto[i]);
                sor.Children.Add(hiany[i]);
                TextBlock afaFelirat = LetrehozUrlapFelirat("ÁFA:");
                afaFelirat.Margin = new Thickness(16, 0, 6, 0);
                sor.Children.Add(afaFelirat);
                afa[i] = LetrehozUrlapFelirat("");
                afa[i].Tag = alap + ".Afa";
                sor.Children.Add(afa[i]);
                oszlop.Children.Add(sor);
                // The column's own margin is zeroed because the wrapping Border supplies the
                // spacing.
                oszlop.Margin = new Thickness(0);
                fejlec.Children.Add(LetrehozJarulekosKoltsegOszlopot(oszlop));
            }
            // A lezárt bevételezés járulékos költségsorai (és a NAV-ból átvett egyéb díjsorok) a fejlécben.
            frissit = new JarulekosKoltsegFejlecAllapot
            {
                fejlec = fejlec, netto = netto, tomor = tomor, hiany = hiany, afa = afa, cimek = cimek, csakMegadott = csakMegadott
            }.Frissit;
            // The first fill happens before the panel is returned, so it never appears empty.
            frissit(tetelek);
            return fejlec;

            UIElement LetrehozJarulekosKoltsegOszlopot(StackPanel oszlop)
            {
                return new Border
                {
                    Margin = new Thickness(0, 0, 24, tomor ? 4 : 8),
                    Child = oszlop
                };
            }
        }

        internal string BevetelezesTermekSzuresFelirat { get; set; }
        internal int? BevetelezesTermekSzuresAzonosito { get; set; }
        internal event Action BevetelezesTermekSzuresTorleseKerve;

        /// <summary>
        /// Searching falls back to the supplier display-name column with empty text, and any
        /// product filter is cleared.
        /// </summary>
        internal void AlaphelyzetbeAllitBevetelezesKeresest()
        {
            bevetelezesKeresoOszlop = "BeszallitoMegjelenitettNev";
            bevetelezesKeresoSzoveg = "";
            BevetelezesTermekSzuresAzonosito = null;
            BevetelezesTermekSzuresFelirat = null;
        }

        /// <summary>
        /// Resets the search first, so the product filter is the only active condition, then shows
        /// the list.
        /// </summary>
        internal void MutatTermekBevetelezeseket(int termekId, string termekNev)
        {
            AlaphelyzetbeAllitBevetelezesKeresest();
            BevetelezesTermekSzuresAzonosito = termekId;
            BevetelezesTermekSzuresFelirat = termekNev;
            MutatBevetelezesekListat();
        }

        internal void MutatBevetelezesekListat()
        {
            MutatBevetelezesekListat(false);
        }

        internal void MutatFelretettBevetelezesekListat()
        {
            MutatBevetelezesekListat(true);
        }

        /// <summary>
        /// Saves the current receipt list's scroll position before switching. It then sets the list
        /// mode, clears the return target, raises BevetelezesekKerve and shows only the receipt
        /// list. The page content is built last, after these flags are set.
        /// </summary>
        private void MutatBevetelezesekListat(bool felretett)
        {
            MegorizLezartBevetelezesGorgetest();
            bevetelezesFelretettListaAktiv = felretett;
            aktivOnalloAlnezetVisszateresiCel = null;
            BevetelezesekKerve?.Invoke();
            szallitolevelListaLatszik = false;
            keszletkorrekcioListaLatszik = false;
            keszletkorrekcioSzerkesztesLatszik = false;
            bevetelezesListaLatszik = true;
            munkalapPanel.Visibility = Visibility.Visible;
            RajzolMunkalapGombokat();
            aktivMunkalapHost.Content = LetrehozBevetelezesekListaOldalt();
        }

        #endregion
    }
}
