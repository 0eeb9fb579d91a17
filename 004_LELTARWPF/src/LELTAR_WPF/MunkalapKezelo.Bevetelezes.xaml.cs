/*
 * Nested helper classes of MunkalapKezelo keep per-view state in public fields and expose methods
 * used as WPF event handlers, predicates and refresh actions. One turns three net-amount boxes and
 * VAT combo boxes into a new cost set, stores it or records the raw input with the error on the
 * owning control, and updates an error label. Others run a context menu over Excel import rows,
 * rebuild a header panel of cost items, and filter and search a record list through a
 * ListCollectionView. The rest match records by id and keep a worksheet's header controls, buttons
 * and tooltips in step with a header check requested through an optional delegate on the owning
 * control. The methods use their fields without null checks, so the fields must be filled before
 * any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    private sealed partial class JarulekosKoltsegSzerkesztoKornyezet
    {
        /// <summary>
        /// Validates the rows in index order and stops at the first bad one. On success the new
        /// costs replace adatok.JarulekosKoltsegek. In every case the error is stored on adatok,
        /// the owning control's map of bad inputs is updated, the label is shown or hidden and
        /// valtozas is raised. With fokuszal, the faulty box also gets focus with its text
        /// selected. Returns true only when no error is left.
        /// </summary>
        internal bool Ellenoriz(bool fokuszal)
        {
            // MezokFrissitese sets this flag while it writes the boxes, so the change events it
            // fires return here without validating rows that are only partly written.
            if (kulsoFrissites)
            {
                return true;
            }
            string hibaUzenet = "";
            int hibasIndex = -1;
            // One slot per cost kind, matching the index mapping of the switch below.
            BevetelezesJarulekosKoltseg[] koltsegek = new BevetelezesJarulekosKoltseg[3];
            for (int i = 0; i < nettoMezok.Length; i++)
            {
                // An empty or whitespace box gives a null amount, meaning no amount. A VAT rate is
                // still required for that row.
                decimal? netto = null;
                if (!string.IsNullOrWhiteSpace(nettoMezok[i].Text))
                {
                    // The out argument overwrites hibaUzenet, so a failure here keeps the message
                    // produced by that check.
                    if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(nettoMezok[i], out hibaUzenet))
                    {
                        hibasIndex = i;
                        break;
                    }
                    // Both the format check for money amounts and an actual parse must succeed
                    // before the value is accepted.
                    if (!BeviteliPontossag.ErvenyesReszlegesBevitel(nettoMezok[i].Text, BeviteliMezoosztaly.Penzosszeg) || !TryParseDecimalBevitel(nettoMezok[i].Text, out decimal ertek))
                    {
                        hibaUzenet = nevek[i] + ": számot kell megadni, vagy a mezőt üresen hagyni.";
                        hibasIndex = i;
                        break;
                    }
                    netto = ertek;
                }
                // Convert.ToString turns a missing selection into an empty string, which the VAT
                // parser then judges.
                if (!AfaKezelo.TryTermekAfaKulcs(Convert.ToString(afaMezok[i].SelectedItem), out decimal afaKulcs))
                {
                    hibaUzenet = nevek[i] + ": válasszon ÁFA-kulcsot.";
                    hibasIndex = i;
                    break;
                }
                // Index 0 maps to Szallitas, 1 to Csomagolas and any other index to Egyeb.
                BevetelezesJarulekosKoltseg regi = i switch
                {
                    0 => adatok.JarulekosKoltsegek.Szallitas,
                    1 => adatok.JarulekosKoltsegek.Csomagolas,
                    _ => adatok.JarulekosKoltsegek.Egyeb,
                };
                // The stored object is kept when both values are equal. Decimal equality ignores
                // scale, so typing "1000.00" against a stored 1000 with the same rate keeps regi.
                koltsegek[i] = regi.NettoOsszeg == netto && regi.AfaSzazalek == afaKulcs ? regi : new BevetelezesJarulekosKoltseg(netto, afaKulcs);
            }
            BevetelezesJarulekosKoltsegek? ujKoltsegek = null;
            if (string.IsNullOrEmpty(hibaUzenet))
            {
                // The with expression copies the current set and replaces only the three cost
                // entries, leaving its other properties as they were.
                ujKoltsegek = adatok.JarulekosKoltsegek with { Szallitas = koltsegek[0], Csomagolas = koltsegek[1], Egyeb = koltsegek[2] };
                // A second check runs on the whole set after every single row has passed.
                hibaUzenet = BevetelezesJarulekosKoltsegKezelo.Ellenoriz(ujKoltsegek);
                if (string.IsNullOrEmpty(hibaUzenet))
                {
                    try
                    {
                        // Called only to catch an overflow while totalling. Its result is
                        // discarded.
                        BevetelezesJarulekosKoltsegKezelo.Osszesit(ujKoltsegek);
                    }
                    catch (OverflowException)
                    {
                        hibaUzenet = "A járulékos költségek összege túl nagy.";
                    }
                }
            }
            if (string.IsNullOrEmpty(hibaUzenet))
            {
                // ujKoltsegek is non-null here, because an empty message means the block that
                // assigns it ran.
                adatok.JarulekosKoltsegek = ujKoltsegek!;
            }
            adatok.JarulekosKoltsegBeviteliHiba = hibaUzenet;
            // The value read back from the property, not the local, decides everything that
            // follows.
            hibaUzenet = adatok.JarulekosKoltsegBeviteliHiba;
            // Removing first means each call leaves either no entry or only the latest bad input
            // for adatok.
            kezelo.hibasJarulekosKoltsegBevitelek.Remove(adatok);
            if (!string.IsNullOrEmpty(hibaUzenet))
            {
                // The raw box texts and VAT selections are kept as strings, not as parsed values.
                kezelo.hibasJarulekosKoltsegBevitelek.Add(adatok, new JarulekosKoltsegHibasBevitel(
                    new[] { nettoMezok[0].Text, nettoMezok[1].Text, nettoMezok[2].Text },
                    afaMezok.Select(mezo => Convert.ToString(mezo.SelectedItem)).ToArray()));
            }
            hiba.Text = hibaUzenet;
            hiba.Visibility = string.IsNullOrEmpty(hibaUzenet) ? Visibility.Collapsed : Visibility.Visible;
            // Raised on both success and failure, so listeners also see a new error state.
            valtozas?.Invoke();
            if (fokuszal && !string.IsNullOrEmpty(hibaUzenet))
            {
                // hibasIndex stays -1 when the error came from the whole-set check or the
                // overflow, so focus then goes to the first box.
                TextBox mezo = nettoMezok[Math.Max(0, hibasIndex)];
                mezo.Focus();
                mezo.SelectAll();
            }
            return string.IsNullOrEmpty(hibaUzenet);
        }

        /// <summary>
        /// Each keystroke revalidates without moving focus.
        /// </summary>
        internal void NettoMezoValtozott(object sender, TextChangedEventArgs e)
        {
            Ellenoriz(false);
        }

        internal void AfaMezoValtozott(object sender, SelectionChangedEventArgs e)
        {
            Ellenoriz(false);
        }

        /// <summary>
        /// Writes the stored costs back into the boxes. The finally block clears the guard flag
        /// even if formatting throws, so later edits are validated again.
        /// </summary>
        internal void MezokFrissitese()
        {
            kulsoFrissites = true;
            try
            {
                BevetelezesJarulekosKoltseg[] koltsegek = { adatok.JarulekosKoltsegek.Szallitas, adatok.JarulekosKoltsegek.Csomagolas, adatok.JarulekosKoltsegek.Egyeb };
                for (int i = 0; i < koltsegek.Length; i++)
                {
                    nettoMezok[i].Text = koltsegek[i].NettoOsszeg.HasValue ? PenzugyiErtekKezelo.FormazMegjelenitesre(koltsegek[i].NettoOsszeg.Value) : "";
                    // The rate is formatted like display values and passed through Normalizal
                    // before it is set as the selected item.
                    afaMezok[i].SelectedItem = AfaValasztekKezelo.Normalizal(PenzugyiErtekKezelo.FormazMegjelenitesre(koltsegek[i].AfaSzazalek));
                }
            }
            finally
            {
                kulsoFrissites = false;
            }
        }

        /// <summary>
        /// Same validation as typing, but a failure moves focus to the offending box.
        /// </summary>
        internal bool Elfogad()
        {
            return Ellenoriz(true);
        }

        /// <summary>
        /// Registry entries are removed only if they still hold this instance's delegates, so a
        /// newer editor registered for the same adatok is left in place.
        /// </summary>
        internal void Eltavolitva(object sender, RoutedEventArgs e)
        {
            adatok.JarulekosKoltsegekValtoztak -= hibaValtozas;
            if (kezelo.jarulekosKoltsegNezetFrissitok.TryGetValue(adatok, out Action? frissito) && ReferenceEquals(frissito, nezetFrissit))
            {
                kezelo.jarulekosKoltsegNezetFrissitok.Remove(adatok);
            }
            if (kezelo.jarulekosKoltsegSzerkesztok.TryGetValue(adatok, out Func<bool>? szerkeszto) && ReferenceEquals(szerkeszto, elfogad))
            {
                kezelo.jarulekosKoltsegSzerkesztok.Remove(adatok);
            }
        }
    }

    /// <summary>
    /// State behind the context menu of the Excel import grid. The menu items act on the grid's
    /// selected row.
    /// </summary>
    private sealed class ExcelSorMenuAllapot
    {
        public DataGrid racs;
        public MunkalapKezelo kezelo;
        public MunkalapAllapot munkalap;
        public ExcelBevetelezesImportAllapot allapot;
        public MenuItem modositas;
        public MenuItem ujTetel;
        public MenuItem termekKereso;
        public MenuItem termekKotesBontasa;
        public MenuItem vonalkodUtkozes;
        public MenuItem[] koltsegMenuk;

        /// <summary>
        /// Walks up from the clicked element to its DataGridRow and selects that row, so menu
        /// actions use the row under the pointer. Rows holding other item types are ignored.
        /// </summary>
        internal void SorKijelolese(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject forras)
            {
                return;
            }
            DataGridRow? sor = KeresSzulo<DataGridRow>(forras);
            if (sor?.Item is ExcelBevetelezesSorModel)
            {
                racs.SelectedItem = sor.Item;
                racs.CurrentItem = sor.Item;
            }
        }

        internal void ModositasKattintas(object sender, RoutedEventArgs e)
        {
            if (racs.SelectedItem is ExcelBevetelezesSorModel sor)
            {
                kezelo.MutatExcelTermekModositoKartyat(munkalap, allapot, sor, racs, null, false);
            }
        }

        internal void TermekKeresoKattintas(object sender, RoutedEventArgs e)
        {
            if (racs.SelectedItem is ExcelBevetelezesSorModel sor)
            {
                kezelo.MutatExcelTermekKeresot(munkalap, allapot, sor, racs, null);
            }
        }

        /// <summary>
        /// Pending cell and row edits are committed before the product link is broken, and any
        /// barcode assignment in progress is cancelled. The view is redrawn only when breaking
        /// succeeded and this worksheet is still the active one.
        /// </summary>
        internal void TermekKotesBontasaKattintas(object sender, RoutedEventArgs e)
        {
            if (racs.SelectedItem is not ExcelBevetelezesSorModel sor)
            {
                return;
            }
            racs.CommitEdit(DataGridEditingUnit.Cell, true);
            racs.CommitEdit(DataGridEditingUnit.Row, true);
            kezelo.MegszakitExcelVonalkodHozzarendelest();
            if (!allapot.BontTermekKapcsolatot(sor))
            {
                return;
            }
            if (kezelo.aktivMunkalap == munkalap)
            {
                kezelo.FrissitExcelSorKotesNezetet(munkalap, sor, racs);
            }
        }

        /// <summary>
        /// Opens the product search, then looks up the linked product with Rows.Find on the
        /// "leltar" table, which needs a primary key there. A set id with no matching row stops
        /// after the search opens.
        /// </summary>
        internal void UjTermekKattintas(object sender, RoutedEventArgs e)
        {
            if (racs.SelectedItem is not ExcelBevetelezesSorModel sor)
            {
                return;
            }
            kezelo.MutatExcelTermekKeresot(munkalap, allapot, sor, racs, null);
            DataRow? termekSor = sor.TermekId.HasValue ? allapot.Adatbazis.Tables["leltar"]?.Rows.Find(sor.TermekId.Value) : null;
            if (sor.TermekId.HasValue && termekSor == null)
            {
                return;
            }
            // With a found row the card starts from that product. With no link, the barcode box
            // gets every barcode joined, so codes A and B become "A; B".
            kezelo.MutatExcelUjTermekKartyat(termekSor, true);
            if (termekSor == null)
            {
                kezelo.excelUjTermekVonalkod.Text = string.Join("; ", sor.MindenVonalkod);
            }
        }

        internal void VonalkodUtkozesKattintas(object sender, RoutedEventArgs e)
        {
            if (racs.SelectedItem is ExcelBevetelezesSorModel sor)
            {
                kezelo.JelezExcelVonalkodUtkozest(munkalap, allapot, sor, racs);
            }
        }

        /// <summary>
        /// Modify and unlink need a linked product. The barcode conflict item needs at least one
        /// barcode.
        /// </summary>
        internal void MenuMegnyitva(object sender, RoutedEventArgs e)
        {
            ExcelBevetelezesSorModel? sor = racs.SelectedItem as ExcelBevetelezesSorModel;
            modositas.IsEnabled = sor != null && sor.TermekId.HasValue;
            ujTetel.IsEnabled = sor != null;
            termekKereso.IsEnabled = racs.SelectedItem is ExcelBevetelezesSorModel;
            termekKotesBontasa.IsEnabled = sor != null && sor.TermekId.HasValue;
            // With no selected row the lifted comparison null > 0 is false, so the item is
            // disabled.
            vonalkodUtkozes.IsEnabled = sor?.MindenVonalkod.Count > 0;
            foreach (MenuItem menu in koltsegMenuk)
            {
                // Lezart == false is false for a null BevetelezesiAdatok, so cost menus also stay
                // disabled when there is no intake data.
                menu.IsEnabled = sor != null
                    && munkalap.BevetelezesiAdatok?.Lezart == false
                    && !allapot.MappingNyitva
                    && !allapot.AzonositasFolyamatban;
            }
        }
    }

    private sealed class JarulekosKoltsegFejlecAllapot
    {
        public WrapPanel fejlec;
        public PenzErtekMegjelenito[] netto;
        public bool tomor;
        public TextBlock[] hiany;
        public TextBlock[] afa;
        public TextBlock[] cimek;
        public bool csakMegadott;

        /// <summary>
        /// The first netto.Length children of fejlec are the fixed boxes for the named costs.
        /// Anything after them is removed and rebuilt on each call.
        /// </summary>
        internal void Frissit(IEnumerable<BevetelezesTetelElem> ujTetelek)
        {
            BevetelezesTetelElem[] tetelek = ujTetelek.ToArray();
            while (fejlec.Children.Count > netto.Length)
            {
                fejlec.Children.RemoveAt(fejlec.Children.Count - 1);
            }
            // Items with product id 0 that are not NAV placeholders or missing products, and whose
            // name is not one of the named costs, get an extra box appended.
            foreach (BevetelezesTetelElem tetel in tetelek.Where(t => t.TermekId == 0 && !t.NavUresHely && !t.NavHianyzoTermek && !JarulekosKoltsegNevek.Contains(t.TermekNev)))
            {
                StackPanel doboz = new StackPanel();
                TextBlock felirat = LetrehozUrlapFelirat(tetel.NavTermekFelirat);
                if (tomor)
                {
                    felirat.TextTrimming = TextTrimming.CharacterEllipsis;
                    felirat.ToolTip = tetel.NavTermekFelirat;
                    felirat.MaxWidth = 220;
                    felirat.HorizontalAlignment = HorizontalAlignment.Left;
                }
                doboz.Children.Add(felirat);
                StackPanel ertekSor = new StackPanel { Orientation = Orientation.Horizontal };
                ertekSor.Children.Add(LetrehozUrlapFelirat("Nettó:"));
                PenzErtekMegjelenito nettoErtek = new PenzErtekMegjelenito { Ertek = tetel.BefagyasztottNettoErtek, Margin = new Thickness(8, 0, 12, 0) };
                if (tomor)
                {
                    // In compact mode the alignment uses the value's own number of decimal places.
                    nettoErtek.SetValue(PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty, PenzErtekMegjelenito.TizedesjegyekSzama(nettoErtek.Ertek));
                }
                ertekSor.Children.Add(nettoErtek);
                ertekSor.Children.Add(LetrehozUrlapFelirat("ÁFA: " + tetel.AfaFelirat));
                doboz.Children.Add(ertekSor);
                fejlec.Children.Add(KeretbeFoglal(doboz));
            }
            for (int i = 0; i < netto.Length; i++)
            {
                // Each fixed slot shows the first id-0 item whose name matches the slot name
                // exactly (ordinal) and that has a frozen net value.
                BevetelezesTetelElem? koltseg = ujTetelek.FirstOrDefault(t => t.TermekId == 0 && string.Equals(t.TermekNev, JarulekosKoltsegNevek[i], StringComparison.Ordinal) && t.BefagyasztottNettoErtek.HasValue);
                netto[i].Ertek = koltseg?.BefagyasztottNettoErtek;
                if (tomor)
                {
                    netto[i].SetValue(PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty, PenzErtekMegjelenito.TizedesjegyekSzama(netto[i].Ertek));
                }
                // A missing cost shows the placeholder text and "—" for VAT. With csakMegadott its
                // whole box is hidden.
                netto[i].Visibility = koltseg == null ? Visibility.Collapsed : Visibility.Visible;
                hiany[i].Visibility = koltseg == null ? Visibility.Visible : Visibility.Collapsed;
                afa[i].Text = koltseg?.AfaFelirat ?? "—";
                cimek[i].Text = koltseg?.NavTermekFelirat ?? JarulekosKoltsegNevek[i];
                // This relies on the fixed boxes staying at the start of fejlec, which the
                // trimming loop above keeps.
                fejlec.Children[i].Visibility = csakMegadott && koltseg == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        internal Border KeretbeFoglal(FrameworkElement tartalom)
        {
            // Kotelezo resolves the style by key. Compact mode then narrows the padding and
            // margin.
            Border keret = new Border { Style = UiStilusEroforrasKezelo.Kotelezo("JarulekosKoltsegCsoportKeretStilus"), Child = tartalom };
            if (tomor)
            {
                keret.Padding = new Thickness(4);
                keret.Margin = new Thickness(0, 0, 6, 4);
            }
            return keret;
        }
    }

    /// <summary>
    /// List view in two modes: open records (felretett) or closed and voided ones. It also holds a
    /// search column, search text and product filter, and copies them back to the owning control
    /// when it is removed.
    /// </summary>
    private sealed class BevetelezesListaAllapot
    {
        public DataGrid listaRacs;
        public MenuItem torles;
        public MunkalapKezelo kezelo;
        public bool felretett;
        public string keresettMezo;
        public string keresettSzoveg;
        public int? termekSzures;
        public string termekFelirat;
        public TextBox kereso;
        public ListCollectionView nezet;
        public ComboBox oszlop;

        internal void SorKijelolese(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? forras = e.OriginalSource as DependencyObject;
            // ContainerFromElement finds the row that holds the clicked element. A click outside
            // any row clears the selection.
            DataGridRow? sor = forras != null ? ItemsControl.ContainerFromElement(listaRacs, forras) as DataGridRow : null;
            listaRacs.SelectedItem = sor?.Item;
        }

        /// <summary>
        /// Only records that are neither closed nor voided qualify, which gates both the delete
        /// item and its action.
        /// </summary>
        internal BevetelezesListaElem? KijeloltFelretett()
        {
            if (listaRacs.SelectedItem is not BevetelezesListaElem elem || elem.Lezart || elem.Ervenytelenitve)
            {
                return null;
            }
            return elem;
        }

        internal void MenuMegnyitva(object sender, RoutedEventArgs e)
        {
            torles.IsEnabled = KijeloltFelretett() != null;
        }

        internal void TorlesKattintas(object sender, RoutedEventArgs e)
        {
            BevetelezesListaElem? elem = KijeloltFelretett();
            if (elem != null)
            {
                kezelo.FelretettBevetelezesTorleseKerve?.Invoke(elem.BevetelezesId);
            }
        }

        internal void Eltavolitva(object sender, RoutedEventArgs e)
        {
            kezelo.bevetelezesFelretettListaAktiv = felretett;
            kezelo.bevetelezesKeresoOszlop = keresettMezo;
            kezelo.bevetelezesKeresoSzoveg = keresettSzoveg;
            kezelo.BevetelezesTermekSzuresAzonosito = termekSzures;
            kezelo.BevetelezesTermekSzuresFelirat = termekFelirat;
        }

        internal bool KeresettOszlop(DataGridColumn c)
        {
            return c.SortMemberPath == keresettMezo;
        }

        /// <summary>
        /// The two mode conditions are exact complements, so each record appears in exactly one
        /// mode and then must also match the search.
        /// </summary>
        internal bool Szuro(object o)
        {
            if (o is BevetelezesListaElem elem && (felretett ? !elem.Lezart && !elem.Ervenytelenitve : elem.Lezart || elem.Ervenytelenitve))
            {
                return BevetelezesKeresesMegfelel(elem, keresettMezo, keresettSzoveg);
            }
            return false;
        }

        internal void KeresoValtozott(object sender, TextChangedEventArgs e)
        {
            // The text is saved both locally and on the owning control, then Refresh re-runs Szuro
            // over every item.
            keresettSzoveg = kezelo.bevetelezesKeresoSzoveg = kereso.Text;
            nezet.Refresh();
        }

        internal void OszlopValtozott(object sender, SelectionChangedEventArgs e)
        {
            // When no column is selected, the search falls back to the supplier display name path.
            keresettMezo = kezelo.bevetelezesKeresoOszlop = (oszlop.SelectedItem as DataGridColumn)?.SortMemberPath ?? "BeszallitoMegjelenitettNev";
            nezet.Refresh();
        }

        /// <summary>
        /// Sorting by a column also makes it the selected search column.
        /// </summary>
        internal void Rendezes(object sender, DataGridSortingEventArgs e)
        {
            oszlop.SelectedItem = e.Column;
        }

        internal void TermekSzuresTorlese(object sender, RoutedEventArgs e)
        {
            kezelo.BevetelezesTermekSzuresTorleseKerve?.Invoke();
        }

        internal void ListaValtas(object sender, RoutedEventArgs e)
        {
            // Switching rebuilds the list in the other mode through the owning control.
            kezelo.MutatBevetelezesekListat(!felretett);
        }
    }

    /// <summary>
    /// Captures an id for use as a predicate over list entries or worksheets.
    /// </summary>
    private sealed class BevetelezesAzonositoEgyezes
    {
        public int id;

        internal bool ListaElemEgyezik(BevetelezesListaElem elem)
        {
            return elem.BevetelezesId == id;
        }

        /// <summary>
        /// Worksheets without a closed record never match.
        /// </summary>
        internal bool MunkalapEgyezik(MunkalapAllapot elem)
        {
            BevetelezesListaElem? lezart = elem.LezartBevetelezes;
            if (lezart == null)
            {
                return false;
            }
            return lezart.BevetelezesId == id;
        }
    }

    // A bevételezési munkalap (LetrehozBevetelezesMunkalapot) környezete.
    private sealed partial class BevetelezesMunkalapNezet
    {
        public MunkalapKezelo kezelo;
        public BevetelezesiMunkalapAdatok bevetelezesiAdatok;
        public Action frissitFejlecAllapot;
        public Button excelImportGomb;
        public bool lezartJavitas;
        public ExcelBevetelezesImportAllapot excelImportAllapot;
        public bool fejlecErvenyes;
        public string fejlecTiltasUzenet;
        public Grid gyoker;
        public Grid forrasSor;
        public TextBlock forrasFelirat;
        public ComboBox forrasValaszto;
        public MunkalapAllapot munkalap;
        public DatePicker beerkezesValaszto;
        public DatePicker kelteValaszto;
        public TextBox szamMezo;
        public Action frissitVegosszegAllapot;
        public Action frissitJavitasGomb;
        public Button felretesz;
        public Button folytatasGomb;
        public Button tetelHozzaadasa;
        public Action frissitExcelImportGombAllapot;
        public TextBlock fejlecAllapot;
        public DataGrid tetelRacs;
        public Button kijeloltTetelTorlese;
        public Button kijeloltTetelModositasa;
        public AlnezetVisszateresiCel visszateresiCel;
        public DataTable tetelTabla;
        public Button bezar;
        public TextBlock fadAllapot;
        public Action frissitSzamlaEllenorzest;
        public Button valtozasokElvetese;
        public Action frissitMuveletGombAllapot;
        public HashSet<ExcelBevetelezesSorModel> fadFigyeltSorok;
        public PropertyChangedEventHandler excelFadValtozas;
        public Action szinkronizalFadFigyelest;
        public DataRowChangeEventHandler tetelValtozas;
        public EventHandler vegosszegValtozas;
        public EventHandler koltsegValtozas;
        public DataTable fadTorzs;
        public DataRowChangeEventHandler torzsValtozas;
        public NotifyCollectionChangedEventHandler excelSorokValtozas;

        /// <summary>
        /// When the header check reports a conflict with an open record of known id, the owner is
        /// asked to continue that one. A refusal or a missing handler does nothing. Otherwise this
        /// worksheet is closed and the worksheet active before the close is selected again.
        /// </summary>
        internal void FolytatasKattintas(object sender, RoutedEventArgs e)
        {
            BevetelezesFejlecEllenorzesEredmeny? eredmeny = kezelo.BevetelezesFejlecEllenorzeseKerve?.Invoke(bevetelezesiAdatok);
            if (eredmeny?.Allapot == BevetelezesFejlecAllapot.FelretettUtkozes && eredmeny.UtkozoBevetelezesId.HasValue)
            {
                if (!(kezelo.UtkozoBevetelezesFolytatasaKerve?.Invoke(eredmeny.UtkozoBevetelezesId.Value) ?? false))
                {
                    return;
                }
                MunkalapAllapot aktiv = kezelo.aktivMunkalap;
                kezelo.ZarBevetelezesMunkalapot(bevetelezesiAdatok);
                kezelo.AktivMunkalapKivalasztasa(aktiv, false, false);
                return;
            }
            frissitFejlecAllapot?.Invoke();
        }

        /// <summary>
        /// The button shows only outside closed correction, with no import running and no undeleted
        /// items. The tooltip gives the header message first, then the empty-list rule.
        /// </summary>
        internal void ExcelImportGombFrissitese()
        {
            bool vanTetel = MunkalapUzletiLogika.VanNemToroltTetel(bevetelezesiAdatok.TetelTabla);
            excelImportGomb.Visibility = !lezartJavitas && excelImportAllapot == null && !vanTetel ? Visibility.Visible : Visibility.Collapsed;
            excelImportGomb.IsEnabled = fejlecErvenyes && !vanTetel;
            excelImportGomb.ToolTip = !fejlecErvenyes ? fejlecTiltasUzenet : vanTetel ? "Az Excel-import csak üres tétellistánál indítható." : null;
        }

        /// <summary>
        /// Max width is root width minus label width minus 100, at least 100. For example 600 and
        /// 150 give 350, while 300 and 150 give 100. Nothing changes before layout, while
        /// ActualWidth is 0.
        /// </summary>
        internal void ForrasSorIgazitasa()
        {
            if (gyoker.ActualWidth > 0)
            {
                forrasSor.MaxWidth = Math.Max(100, gyoker.ActualWidth - forrasFelirat.ActualWidth - 100);
            }
        }

        internal void GyokerMeretValtozott(object sender, SizeChangedEventArgs e)
        {
            ForrasSorIgazitasa();
        }

        internal void FeliratMeretValtozott(object sender, SizeChangedEventArgs e)
        {
            ForrasSorIgazitasa();
        }

        /// <summary>
        /// After the source changes, the Excel import gets the resulting supplier id and the
        /// worksheet tab buttons are redrawn.
        /// </summary>
        internal void ForrasValtozott(object sender, SelectionChangedEventArgs e)
        {
            BeveteliForrasValasztekElem? forras = forrasValaszto.SelectedItem as BeveteliForrasValasztekElem;
            MunkalapUzletiLogika.BeallitBeveteliForrast(munkalap, forras);
            bevetelezesiAdatok.ExcelImportAllapot?.BeallitBeszallitoKontextust(bevetelezesiAdatok.BeszallitoId);
            kezelo.RajzolMunkalapGombokat();
            frissitFejlecAllapot?.Invoke();
        }

        /// <summary>
        /// In closed correction an open row-detail editor must accept first. A null id, meaning
        /// cancel or no handler, leaves everything as it was.
        /// </summary>
        internal void UjBeszallitoKattintas(object sender, RoutedEventArgs e)
        {
            if (lezartJavitas && !kezelo.ElfogadAktivBevetelezesSorReszletSzerkesztot())
            {
                return;
            }
            int? ujBeszallitoId = kezelo.UjBeszallitoLetrehozasaKerve?.Invoke();
            if (!ujBeszallitoId.HasValue)
            {
                return;
            }
            MunkalapUzletiLogika.BeallitBeveteliForrast(munkalap, kezelo.KeresBeveteliForrast(ujBeszallitoId));
            bevetelezesiAdatok.ExcelImportAllapot?.BeallitBeszallitoKontextust(bevetelezesiAdatok.BeszallitoId);
            kezelo.RajzolAktivMunkalapot();
        }

        internal void BeerkezesValtozott(object sender, SelectionChangedEventArgs e)
        {
            bevetelezesiAdatok.AruBeerkezese = beerkezesValaszto.SelectedDate;
            frissitFejlecAllapot?.Invoke();
        }

        internal void KelteValtozott(object sender, SelectionChangedEventArgs e)
        {
            bevetelezesiAdatok.SzamlaKelte = kelteValaszto.SelectedDate;
            frissitFejlecAllapot?.Invoke();
        }

        internal void SzamlaszamValtozott(object sender, TextChangedEventArgs e)
        {
            // A null text is stored as an empty number.
            bevetelezesiAdatok.Szamlaszam = szamMezo.Text ?? "";
            frissitFejlecAllapot?.Invoke();
        }

        internal void FejlecValtozasKezelese()
        {
            frissitFejlecAllapot?.Invoke();
        }

        internal void VegosszegValtozasKezelese()
        {
            frissitVegosszegAllapot?.Invoke();
        }

        /// <summary>
        /// The total and the correction button are refreshed first, then the header check decides
        /// the rest. Without a check handler, items cannot be added and no message shows.
        /// </summary>
        internal void FejlecAllapotFrissitese()
        {
            frissitVegosszegAllapot?.Invoke();
            frissitJavitasGomb?.Invoke();
            BevetelezesFejlecEllenorzesEredmeny? eredmeny = kezelo.BevetelezesFejlecEllenorzeseKerve?.Invoke(bevetelezesiAdatok);
            bool tetelFelviheto = eredmeny?.TetelFelviheto ?? false;
            // With a null result, null != true holds, so set-aside stays enabled. When it is
            // disabled, Utkozes was true, so eredmeny is non-null for the tooltip.
            felretesz.IsEnabled = bevetelezesiAdatok.BevetelezesId.HasValue || eredmeny?.Utkozes != true;
            felretesz.ToolTip = felretesz.IsEnabled ? null : eredmeny!.Uzenet;
            // Continue is shown only for a conflict with an open record whose id is known.
            folytatasGomb.Visibility = eredmeny?.Allapot != BevetelezesFejlecAllapot.FelretettUtkozes || !eredmeny.UtkozoBevetelezesId.HasValue
                ? Visibility.Collapsed
                : Visibility.Visible;
            tetelHozzaadasa.IsEnabled = tetelFelviheto;
            tetelHozzaadasa.ToolTip = tetelFelviheto ? null : eredmeny?.Uzenet;
            // ExcelImportGombFrissitese reads these two fields, so they are set before the import
            // button refresh runs.
            fejlecErvenyes = tetelFelviheto;
            fejlecTiltasUzenet = eredmeny?.Uzenet ?? "";
            frissitExcelImportGombAllapot.Invoke();
            string uzenet = eredmeny?.Uzenet ?? "";
            fejlecAllapot.Text = uzenet;
            fejlecAllapot.Visibility = string.IsNullOrWhiteSpace(uzenet) ? Visibility.Collapsed : Visibility.Visible;
            bool hibas = eredmeny?.Utkozes == true || (eredmeny?.Hiba ?? false);
            // The error style is used for a conflict or an error. Otherwise the TextBlock type is
            // used as the key, which is the default implicit style key.
            object stilusKulcs = hibas ? "UiHibaStilus" : typeof(TextBlock);
            fejlecAllapot.Style = UiStilusEroforrasKezelo.Kotelezo(stilusKulcs);
        }
    }
}
