/*
 * Builds the editable item grid and the net/gross summary panel for a receipt worksheet, and
 * manages the read-only detail views of closed receipts. The grid binds to the DefaultView of the
 * worksheet's item DataTable. Each summary panel subscribes to the table, the Excel-import rows or
 * the additional-cost event, recomputes its totals through MunkalapUzletiLogika on every change,
 * and detaches on Unloaded. Summary value elements are identified by Tag strings, which
 * BekotBevetelezesSzamitottVegosszegeket relies on to bind the form's computed fields.
 * Closed-receipt views are cached per worksheet in lezartBevetelezesNezetek, refreshed on each
 * display and dropped when the worksheet closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Text.Json;
using System.Data;
using System.Collections;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.Windows.Data;
using System.Windows.Markup;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Passes the control's beveteliForrasok list to the shared lookup, so a null or unknown id
        /// is handled there.
        /// </summary>
        private BeveteliForrasValasztekElem KeresBeveteliForrast(int? forrasId)
        {
            return MunkalapUzletiLogika.KeresBeveteliForrast(beveteliForrasok, forrasId);
        }


        /// <summary>
        /// Only the quantity column and the two "current" price columns are editable. Every other
        /// column is read-only and user sorting is turned off, so rows keep the table's order.
        /// </summary>
        private System.Windows.Controls.DataGrid LetrehozBevetelezesTetelRacs(MunkalapAllapot munkalap)
        {
            System.Windows.Controls.DataGrid racs = LetrehozAlapAdatRacs(munkalap.BevetelezesiAdatok.TetelTabla.DefaultView, true, "munkalap:bevetelezes:szerkesztes");
            // A NaN RowHeight lets each row size to its content, and MinRowHeight 0 removes the
            // lower limit. Multi-line cells are therefore not clipped.
            racs.RowHeight = double.NaN;
            racs.MinRowHeight = 0d;
            racs.CanUserResizeColumns = true;
            racs.CanUserReorderColumns = false;
            racs.CanUserSortColumns = false;
            // Automatic column sizing is switched off so the fixed widths and MinWidth given below
            // stay in effect.
            DataGridAutomatikusOszlopSzelesseg.SetAktiv(racs, false);
            // This style is applied to the first column of each visual group: product, previous
            // purchase price and old sale price.
            System.Windows.Style csoportKezdoStilus = UiStilusEroforrasKezelo.Kotelezo("ExcelCsoportKezdoCellaStilus");

            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "Törzs\ntermék",
                Binding = new Binding("[Termék]"),
                SortMemberPath = "Termék",
                Width = new DataGridLength(1d, DataGridLengthUnitType.Star),
                MinWidth = 220d,
                CellStyle = csoportKezdoStilus,
                IsReadOnly = true
            });
            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "Törzs\ncikkszám",
                Binding = new Binding("[Cikkszám]"),
                SortMemberPath = "Cikkszám",
                Width = new DataGridLength(130d),
                IsReadOnly = true
            });

            // The cell text is produced by the converter from both the Áfa and FAD fields, while
            // sorting uses Áfa alone.
            var afaKotes = new MultiBinding { Converter = new BevetelezesAfaFeliratKonverter() };
            afaKotes.Bindings.Add(new Binding("[Áfa]"));
            afaKotes.Bindings.Add(new Binding("[FAD]"));
            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "ÁFA / FAD",
                Binding = afaKotes,
                SortMemberPath = "Áfa",
                Width = new DataGridLength(112d),
                IsReadOnly = true
            });

            // TwoWay with the PropertyChanged trigger writes each keystroke back into the DataRow.
            // This raises the table's ColumnChanged event, so the summary panel recomputes while
            // the user types. The format adds group separators and up to 28 decimals without
            // trailing zeros, for example 1234.5000 is shown as 1234.5 grouped per
            // KijelzesiKultura.
            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "Mennyiség",
                Binding = new Binding("[Mennyiség]")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    StringFormat = "{0:#,0.############################}",
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                SortMemberPath = "Mennyiség",
                Width = new DataGridLength(108d),
                EditingElementStyle = UiStilusEroforrasKezelo.Kotelezo("LeltarDataGridSzerkesztoTextBoxStilus")
            });
            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "m.e.",
                Binding = new Binding("[Mértékegység]"),
                SortMemberPath = "Mértékegység",
                Width = new DataGridLength(58d),
                IsReadOnly = true
            });

            // The field names "Nettó érték" and "Bruttó érték" used in the last two columns are
            // the same strings BeallitBevetelezesOsszesitoIgazitast passes to KeresOszlopot.
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Előző nettó\nbeszerár", "Korábbi nettó beszerzési ár", false, csoportKezdoStilus, 100d));
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Aktuális\nbeszerár", "Nettó beszerzési ár", true, null, 126d));
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Régi eladási\nár", "Régi bruttó eladási ár", false, csoportKezdoStilus, 100d));
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Új eladási\nár", "Új bruttó eladási ár", true, UiStilusEroforrasKezelo.Kotelezo("BevetelezesEladasiArCellaStilus"), 126d));
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Nettó összesen", "Nettó érték", false, null, 150d));
            racs.Columns.Add(LetrehozBevetelezesArOszlopot("Bruttó összesen", "Bruttó érték", false, null, 150d));

            // Every size change of the grid calls RajzolKapcsolatot again.
            racs.SizeChanged += (_, _) => RajzolKapcsolatot();
            racs.MouseDoubleClick += BevetelezesTetelRacs_MouseDoubleClick;
            if (termekTabla != null)
            {
                // The view is sorted by azonosito so that product rows can be found by id with
                // DataView.Find. When termekTabla is null the resource key is never added.
                racs.Resources["BevetelezesArTermekIndex"] = new DataView(termekTabla) { Sort = "azonosito" };
            }

            return racs;
        }


        /// <summary>
        /// A null panel or button is silently ignored. The right margin uses the same gap constant
        /// as the sale action buttons.
        /// </summary>
        private static void HozzaadJavitasiAlsoGombot(System.Windows.Controls.WrapPanel javitasiMuveletek, System.Windows.Controls.Button gomb)
        {
            if (javitasiMuveletek is null || gomb is null) { return; }
            gomb.Margin = new Thickness(0d, 4d, EladasMuveletGombKoz, 4d);
            javitasiMuveletek.Children.Add(gomb);
        }


        /// <summary>
        /// Chooses the editable or read-only money-column factory. Both get the same "[field]" path
        /// for the binding and for the later path argument.
        /// </summary>
        private static System.Windows.Controls.DataGridColumn LetrehozBevetelezesArOszlopot(
            string fejlec, string mezo, bool szerkesztheto, System.Windows.Style cellaStilus = null,
            double szelesseg = 100)
        {
            System.Windows.Controls.DataGridColumn oszlop = szerkesztheto
                ? PenzErtekOszlopKezelo.LetrehozSzerkesztheto(fejlec, "[" + mezo + "]",
                                                             new System.Windows.Controls.DataGridLength(szelesseg),
                                                             UiStilusEroforrasKezelo.Kotelezo("LeltarDataGridSzerkesztoTextBoxStilus"),
                                                             "[" + mezo + "]", "")
                : PenzErtekOszlopKezelo.Letrehoz(fejlec, "[" + mezo + "]",
                                                 new System.Windows.Controls.DataGridLength(szelesseg),
                                                 "[" + mezo + "]", "");
            // The width is assigned again after creation so the requested width holds whatever the
            // factory set. With a null cellaStilus, the factory's cell style is kept.
            oszlop.Width = new System.Windows.Controls.DataGridLength(szelesseg);
            if (cellaStilus != null)
            {
                oszlop.CellStyle = cellaStilus;
            }

            return oszlop;
        }


        /// <summary>
        /// The handlers are stored in locals so that the exact same delegate instances can be
        /// removed on Unloaded. Every row change, deletion, column change or additional-cost change
        /// triggers a full recomputation of the table. A single cell edit can fire both
        /// ColumnChanged and RowChanged, which recomputes twice with the same result.
        /// </summary>
        private System.Windows.FrameworkElement LetrehozBevetelezesOsszesitest(BevetelezesiMunkalapAdatok adatok)
        {
            System.Data.DataTable tetelTabla = adatok.TetelTabla;
            PenzErtekMegjelenito[] nettoErtekek;
            PenzErtekMegjelenito[] bruttoErtekek;
            System.Windows.Controls.Border keret = LetrehozBevetelezesOsszesitoKeretet(out nettoErtekek, out bruttoErtekek);
            System.Action frissites = () =>
            {
                BevetelezesOsszegzes termekek = MunkalapUzletiLogika.OsszesitBevetelezesiTeteleket(tetelTabla);
                FrissitBevetelezesOsszesitoErtekeket(adatok, termekek, nettoErtekek, bruttoErtekek);
            };
            System.EventHandler koltsegValtozas = (_, _) => frissites();
            adatok.JarulekosKoltsegekValtoztak += koltsegValtozas;
            System.Data.DataRowChangeEventHandler valtozas = (_, _) => frissites();
            System.Data.DataColumnChangeEventHandler oszlopValtozas = (_, _) => frissites();
            tetelTabla.RowChanged += valtozas;
            tetelTabla.RowDeleted += valtozas;
            tetelTabla.ColumnChanged += oszlopValtozas;

            // Unsubscribing here stops the table and adatok from keeping this panel alive and
            // updating it after it leaves the UI.
            keret.Unloaded += (_, _) =>
            {
                tetelTabla.RowChanged -= valtozas;
                tetelTabla.RowDeleted -= valtozas;
                tetelTabla.ColumnChanged -= oszlopValtozas;
                adatok.JarulekosKoltsegekValtoztak -= koltsegValtozas;
            };
            // The first fill runs before the panel is returned, so totals appear before any edit
            // happens.
            frissites();
            return keret;
        }


        /// <summary>
        /// Excel variant. Totals come from the import row models instead of a DataTable, so each
        /// row's PropertyChanged must be tracked. figyeltSorok records which rows already have the
        /// handler attached.
        /// </summary>
        private System.Windows.FrameworkElement LetrehozExcelBevetelezesOsszesitest(BevetelezesiMunkalapAdatok adatok)
        {
            ExcelBevetelezesImportAllapot allapot = adatok.ExcelImportAllapot;
            PenzErtekMegjelenito[] nettoErtekek;
            PenzErtekMegjelenito[] bruttoErtekek;
            System.Windows.Controls.Border keret = LetrehozBevetelezesOsszesitoKeretet(out nettoErtekek, out bruttoErtekek);
            var figyeltSorok = new HashSet<ExcelBevetelezesSorModel>();

            System.Action frissites = () =>
            {
                // Az azonosítás közbeni értékek nem igazi végösszegek.
                if (allapot.AzonositasFolyamatban) { return; }
                BevetelezesOsszegzes termekek = MunkalapUzletiLogika.OsszesitExcelBevetelezesiTeteleket(allapot.Sorok);
                FrissitBevetelezesOsszesitoErtekeket(adatok, termekek, nettoErtekek, bruttoErtekek);
            };
            System.EventHandler koltsegValtozas = (_, _) => frissites();
            adatok.JarulekosKoltsegekValtoztak += koltsegValtozas;
            // The same handler is reused for the end of identification. This gives one final
            // recomputation after all the updates skipped while identification was running.
            allapot.AzonositasBefejezodott += koltsegValtozas;
            System.ComponentModel.PropertyChangedEventHandler sorValtozas = (_, _) => frissites();
            // Runs in two passes. The first pass unsubscribes and forgets rows that are no longer
            // in allapot.Sorok. The second pass subscribes new rows, where HashSet.Add returns
            // false for rows already tracked, so none gets a second handler. Null rows are
            // skipped.
            System.Action szinkronizalFigyeltSorokat = () =>
            {
                // Iterates over a copy because rows are removed from figyeltSorok inside the loop,
                // and modifying a HashSet during its own enumeration throws.
                foreach (ExcelBevetelezesSorModel sor in new List<ExcelBevetelezesSorModel>(figyeltSorok))
                {
                    if (!allapot.Sorok.Contains(sor))
                    {
                        sor.PropertyChanged -= sorValtozas;
                        figyeltSorok.Remove(sor);
                    }
                }

                foreach (ExcelBevetelezesSorModel sor in allapot.Sorok)
                {
                    if (sor is null) { continue; }
                    if (figyeltSorok.Add(sor))
                    {
                        sor.PropertyChanged += sorValtozas;
                    }
                }
            };
            System.Collections.Specialized.NotifyCollectionChangedEventHandler gyujtemenyValtozas = (_, _) =>
            {
                szinkronizalFigyeltSorokat();
                frissites();
            };
            allapot.Sorok.CollectionChanged += gyujtemenyValtozas;
            // The rows already present get their handlers before the first computation and before
            // any collection change arrives.
            szinkronizalFigyeltSorokat();
            keret.Unloaded += (_, _) =>
            {
                allapot.Sorok.CollectionChanged -= gyujtemenyValtozas;
                adatok.JarulekosKoltsegekValtoztak -= koltsegValtozas;
                allapot.AzonositasBefejezodott -= koltsegValtozas;
                // Detaches every tracked row, not only the current ones, so removed rows that were
                // somehow still tracked are released too.
                foreach (ExcelBevetelezesSorModel sor in figyeltSorok) { sor.PropertyChanged -= sorValtozas; }
                figyeltSorok.Clear();
            };
            frissites();
            return keret;
        }


        /// <summary>
        /// Uses a four-column grid: labels in column 0, net values in column 1 and gross values in
        /// column 3, with column 2 left empty. Row 0 holds the headers and rows 1–3 hold products,
        /// additional costs and the grand total. Array index 0, 1 and 2 follow that order, and
        /// FrissitBevetelezesOsszesitoErtekeket depends on it.
        /// </summary>
        private static System.Windows.Controls.Border LetrehozBevetelezesOsszesitoKeretet(
            out PenzErtekMegjelenito[] nettoErtekek,
            out PenzErtekMegjelenito[] bruttoErtekek)
        {
            var tartalom = new Grid();
            var keret = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(EladasMuveletGombKoz, EladasMuveletGombKoz, 0, EladasMuveletGombKoz),
                Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelBorderStilus"),
                Tag = "BevetelezesOsszesito",
                Child = tartalom
            };

            for (int oszlop = 0; oszlop < 4; oszlop++)
            {
                tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach ((string fejlec, int oszlop) in new[] { ("Nettó", 1), ("Bruttó", 3) })
            {
                TextBlock felirat = LetrehozOsszesitoFeliratot(fejlec, new Thickness(5, 0, 5, 4));
                felirat.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(felirat, oszlop);
                tartalom.Children.Add(felirat);
            }

            nettoErtekek = new PenzErtekMegjelenito[3];
            bruttoErtekek = new PenzErtekMegjelenito[3];
            string[] sorFeliratok = { "Termékek összesen", "Járulékos költségek összesen", "Teljes végösszeg" };
            // The grand total row has an empty part, so its tags are "BevetelezesOsszesito.Netto"
            // and "BevetelezesOsszesito.Brutto". These are exactly the tags looked up by
            // BekotBevetelezesSzamitottVegosszegeket.
            string[] tagReszek = { ".Termekek", ".JarulekosKoltsegek", "" };
            for (int sor = 0; sor < sorFeliratok.Length; sor++)
            {
                tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock felirat = LetrehozOsszesitoFeliratot(sorFeliratok[sor], new Thickness(0, 2, 20, 2));
                Grid.SetRow(felirat, sor + 1);
                tartalom.Children.Add(felirat);

                nettoErtekek[sor] = LetrehozOsszesitoErteket("BevetelezesOsszesito" + tagReszek[sor] + ".Netto");
                Grid.SetColumn(nettoErtekek[sor], 1);
                Grid.SetRow(nettoErtekek[sor], sor + 1);
                tartalom.Children.Add(nettoErtekek[sor]);

                bruttoErtekek[sor] = LetrehozOsszesitoErteket("BevetelezesOsszesito" + tagReszek[sor] + ".Brutto");
                Grid.SetColumn(bruttoErtekek[sor], 3);
                Grid.SetRow(bruttoErtekek[sor], sor + 1);
                tartalom.Children.Add(bruttoErtekek[sor]);
            }

            return keret;
        }


        /// <summary>
        /// The product totals in index 0 are always shown. The cost and grand total rows are
        /// cleared to null when there is a cost input error or a validation message, so a partial
        /// grand total is never displayed. Otherwise Item1 (net) and Item3 (gross) of the cost
        /// tuple are added to the product totals. For example, products net 1000 plus costs net 200
        /// gives a grand net of 1200.
        /// </summary>
        private static void FrissitBevetelezesOsszesitoErtekeket(
            BevetelezesiMunkalapAdatok adatok,
            BevetelezesOsszegzes termekek,
            PenzErtekMegjelenito[] netto,
            PenzErtekMegjelenito[] brutto)
        {
            netto[0].Ertek = termekek.NettoOsszesen;
            brutto[0].Ertek = termekek.BruttoOsszesen;

            if (!string.IsNullOrEmpty(adatok.JarulekosKoltsegBeviteliHiba) ||
                !string.IsNullOrEmpty(BevetelezesJarulekosKoltsegKezelo.Ellenoriz(adatok.JarulekosKoltsegek)))
            {
                netto[1].Ertek = netto[2].Ertek = brutto[1].Ertek = brutto[2].Ertek = null;
            }
            else
            {
                // The decimal additions also sit inside the try, so an overflow in the grand total
                // takes the same error path as an overflow in Osszesit.
                try
                {
                    var koltsegek = BevetelezesJarulekosKoltsegKezelo.Osszesit(adatok.JarulekosKoltsegek);
                    decimal terkoltsegek = termekek.NettoOsszesen + koltsegek.Item1;
                    decimal terBrutto = termekek.BruttoOsszesen + koltsegek.Item3;
                    netto[1].Ertek = koltsegek.Item1;
                    brutto[1].Ertek = koltsegek.Item3;
                    netto[2].Ertek = terkoltsegek;
                    brutto[2].Ertek = terBrutto;
                }
                catch (OverflowException)
                {
                    // Biztonsági ág: egy normál memóriaadatból nem várt összegzési túlcsordulásnál sem
                    // szabad azt elnyomni, hogy rögzíthetetlen a bevételezés.
                    adatok.JarulekosKoltsegBeviteliHiba = "A bevételezés végösszege túl nagy.";
                    netto[1].Ertek = brutto[1].Ertek = netto[2].Ertek = brutto[2].Ertek = null;
                }
            }

            // Alignment runs for each column of three values after every update, including when
            // some of them are null.
            PenzErtekMegjelenito.IgazitCsoportot(netto);
            PenzErtekMegjelenito.IgazitCsoportot(brutto);
        }


        private static TextBlock LetrehozOsszesitoFeliratot(string felirat, Thickness margo) =>
            new TextBlock { Text = felirat, VerticalAlignment = VerticalAlignment.Center, Margin = margo };


        /// <summary>
        /// The Tag identifies the value element for later lookups, and every value is shown with
        /// the "Ft" suffix.
        /// </summary>
        private static PenzErtekMegjelenito LetrehozOsszesitoErteket(string tag) =>
            new PenzErtekMegjelenito
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 2, 5, 2),
                MinWidth = 120,
                Tag = tag,
                Utotag = "Ft"
            };


        /// <summary>
        /// Binds the form's computed net and gross fields to the grand-total displays, so they
        /// follow every recomputation. Single throws unless exactly one element carries each tag,
        /// both in the form's logical tree and among the summary grid's direct children. osszesito
        /// must be a Border whose Child is a Grid, as built by LetrehozBevetelezesOsszesitoKeretet.
        /// </summary>
        private static void BekotBevetelezesSzamitottVegosszegeket(
            System.Windows.FrameworkElement mezok,
            System.Windows.Controls.Border osszesito)
        {
            (string celTag, string forrasTag)[] parositasok =
            {
                ("Bevetelezes.SzamitottNetto", "BevetelezesOsszesito.Netto"),
                ("Bevetelezes.SzamitottBrutto", "BevetelezesOsszesito.Brutto"),
            };

            foreach ((string celTag, string forrasTag) in parositasok)
            {
                PenzErtekMegjelenito cel = OsszesitoLogikaiLeszarmazottak(mezok)
                    .OfType<PenzErtekMegjelenito>()
                    .Single(e => Equals(e.Tag, celTag));
                PenzErtekMegjelenito forras = ((Grid)osszesito.Child).Children.OfType<PenzErtekMegjelenito>()
                    .Single(e => Equals(e.Tag, forrasTag));
                // The binding reads Ertek from the summary element, so the target changes whenever
                // that panel's value is replaced.
                cel.SetBinding(PenzErtekMegjelenito.ErtekProperty, new Binding(nameof(PenzErtekMegjelenito.Ertek)) { Source = forras });
            }
        }


        /// <summary>
        /// A lazy, depth-first, pre-order walk of the logical tree. Children that are not
        /// DependencyObjects, such as plain strings, are skipped along with anything beneath them.
        /// </summary>
        private static IEnumerable<DependencyObject> OsszesitoLogikaiLeszarmazottak(DependencyObject elem)
        {
            foreach (object gyerek in LogicalTreeHelper.GetChildren(elem))
            {
                if (gyerek is not DependencyObject utod) { continue; }
                yield return utod;
                foreach (DependencyObject mas in OsszesitoLogikaiLeszarmazottak(utod)) { yield return mas; }
            }
        }


        /// <summary>
        /// Locates the net and gross value columns in the grid. If either is missing, nothing is
        /// attached. Otherwise IgazitOszlopokhoz runs on every layout pass of the summary border.
        /// </summary>
        private static void BeallitBevetelezesOsszesitoIgazitast(System.Windows.Controls.DataGrid racs, System.Windows.Controls.Border osszesito)
        {
            var igazitas = new OsszesitoIgazitas();
            igazitas.racs = racs;
            igazitas.osszesito = osszesito;
            igazitas.netto = igazitas.KeresOszlopot("Nettó érték", "NettoErtek");
            igazitas.brutto = igazitas.KeresOszlopot("Bruttó érték", "BruttoErtek");
            if (igazitas.netto is null || igazitas.brutto is null) { return; }
            igazitas.tartalom = (Grid)igazitas.osszesito.Child;
            igazitas.osszesito.LayoutUpdated += igazitas.IgazitOszlopokhoz;
        }


        /// <summary>
        /// A lazy, depth-first, pre-order walk of the visual tree. Unlike the logical walk, it sees
        /// template-generated elements.
        /// </summary>
        private static IEnumerable<DependencyObject> OsszesitoLeszarmazottak(DependencyObject elem)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elem); i++)
            {
                DependencyObject gyermek = VisualTreeHelper.GetChild(elem, i);
                yield return gyermek;
                foreach (DependencyObject utod in OsszesitoLeszarmazottak(gyermek)) { yield return utod; }
            }
        }


        /// <summary>
        /// Saves the scroll position only when the active worksheet has a cached closed view and
        /// that view is what the host is showing right now.
        /// </summary>
        private void MegorizLezartBevetelezesGorgetest()
        {
            if (aktivMunkalap != null &&
                lezartBevetelezesNezetek.TryGetValue(aktivMunkalap, out LezartBevetelezesNezet nezet) &&
                ReferenceEquals(aktivMunkalapHost.Content, nezet.Gyoker))
            {
                nezet.MegorizGorgetest();
            }
        }


        /// <summary>
        /// Sets a default return target to the receipt list when none is set. The view is built
        /// once per worksheet and reused, but Frissit runs on every display.
        /// </summary>
        private System.Windows.Controls.Grid LezartBevetelezesMunkalapNezete(MunkalapAllapot munkalap)
        {
            if (munkalap.VisszateresiCel == null)
            {
                munkalap.VisszateresiCel = KeszitBevetelezesListaVisszateresiCelt(null);
            }

            if (!lezartBevetelezesNezetek.TryGetValue(munkalap, out LezartBevetelezesNezet nezet))
            {
                nezet = LetrehozLezartBevetelezesReszletOldalt(munkalap);
                lezartBevetelezesNezetek.Add(munkalap, nezet);
            }

            nezet.Frissit();
            return nezet.Gyoker;
        }


        /// <summary>
        /// Confirmation is asked only when a sale price is unsaved. If no prompt delegate is set,
        /// the null result is not true, so the worksheet stays open. Closing also stops when the
        /// draft deletion fails. ZarMunkalapot picks the next worksheet, which is activated after
        /// the cached view is dropped.
        /// </summary>
        private void BezarLezartBevetelezesMunkalapot(MunkalapAllapot munkalap)
        {
            if (munkalap.MentetlenEladasiAr &&
                FelhasznaloiIgenNemKerdesKerve?.Invoke(
                    "Az eladási ár módosítása még nincs mentve. Eldobod és bezárod a munkalapot?",
                    "Munkalap bezárása",
                    MessageBoxImage.Question) != true)
            {
                return;
            }

            if (!TorolMunkalapPiszkozatot(munkalap)) { return; }

            MunkalapUzletiLogika.ZarMunkalapot(munkalapok, munkalap, out MunkalapAllapot kovetkezo);
            lezartBevetelezesNezetek.Remove(munkalap);
            FrissitUjMunkalapGombokat();
            AktivMunkalapKivalasztasa(kovetkezo, false, false);
        }


        /// <summary>
        /// Returns false when the worksheet panel is hidden, an external view is shown, the host
        /// does not contain a Grid, or no details grid with the expected view key exists. It
        /// returns true once that grid is found, even when the row is deleted or detached, lacks
        /// azonosito, or matches no item.
        /// </summary>
        private bool KijelolLezartBevetelezesReszletTetelt(System.Data.DataRow termek)
        {
            if (munkalapPanel is null || munkalapPanel.Visibility != Visibility.Visible || kulsoNezetLatszik ||
                aktivMunkalapHost.Content is not Grid gyoker)
            {
                return false;
            }

            System.Windows.Controls.DataGrid reszletRacs = gyoker.Children
                .OfType<System.Windows.Controls.DataGrid>()
                .FirstOrDefault(elem => DataGridOszlopSorrendKezelo.GetNezetKulcs(elem) == "munkalap:bevetelezes:reszletek");
            if (reszletRacs is null) { return false; }

            if (termek.RowState != DataRowState.Deleted &&
                termek.RowState != DataRowState.Detached &&
                termek.Table.Columns.Contains("azonosito"))
            {
                int termekId = Convert.ToInt32(termek["azonosito"]);
                BevetelezesTetelElem tetel = reszletRacs.Items
                    .OfType<BevetelezesTetelElem>()
                    .FirstOrDefault(sor => sor.TermekId == termekId);
                if (tetel != null)
                {
                    reszletRacs.SelectedItem = tetel;
                    reszletRacs.ScrollIntoView(tetel);
                    reszletRacs.Focus();
                }
            }

            return true;
        }


        /// <summary>
        /// Rejects a null receipt or a refused pending edit, and routes NAV receipts to their own
        /// worksheet. Otherwise it reuses any worksheet, closed or open, with the same receipt id.
        /// New worksheet titles use the document number or "Bevételezés #id" plus a status suffix,
        /// for example "Bevételezés #42 · ÉRVÉNYTELENÍTETT" for a voided receipt without a number.
        /// </summary>
        internal bool MutatLezartBevetelezesReszleteket(BevetelezesListaElem bevetelezes, AlnezetVisszateresiCel visszateresiCel = null)
        {
            if (bevetelezes == null || !ElfogadAktivMunkalapSzerkesztest()) { return false; }

            if (VanNavBevetelezesMunkalap(bevetelezes.BevetelezesId))
            {
                return MutatNavBevetelezesMunkalapot(bevetelezes.BevetelezesId);
            }

            MunkalapAllapot munkalap = munkalapok.FirstOrDefault(elem =>
                elem.LezartBevetelezes?.BevetelezesId == bevetelezes.BevetelezesId ||
                elem.BevetelezesiAdatok?.BevetelezesId == bevetelezes.BevetelezesId);

            if (bevetelezes.CsakMetaadat)
            {
                // The capacity check comes before loading details, so nothing is fetched when no
                // new worksheet could be opened. When the found worksheet holds an open receipt,
                // LezartBevetelezes is null and the full details are fetched anyway.
                if (munkalap == null && !UjMunkalapNyithato()) { return false; }
                bevetelezes = munkalap?.LezartBevetelezes ?? BevetelezesReszleteiKerve?.Invoke(bevetelezes.BevetelezesId);
                if (bevetelezes == null) { return false; }
            }

            if (munkalap == null)
            {
                if (!UjMunkalapNyithato()) { return false; }
                munkalap = new MunkalapAllapot
                {
                    Tipus = MunkalapTipus.LezartBevetelezes,
                    LezartBevetelezes = bevetelezes,
                    Cim = (string.IsNullOrWhiteSpace(bevetelezes.Bizonylatszam)
                              ? "Bevételezés #" + bevetelezes.BevetelezesId.ToString()
                              : bevetelezes.Bizonylatszam)
                          + (bevetelezes.Ervenytelenitve ? " · ÉRVÉNYTELENÍTETT" : " · LEZÁRT")
                };
                munkalapok.Add(munkalap);
                FrissitUjMunkalapGombokat();
            }
            else if (munkalap.LezartBevetelezes == null || !AzonosLezartBevetelezesTartalom(munkalap.LezartBevetelezes, bevetelezes))
            {
                // The stored closed receipt is replaced only when its content differs, so an
                // identical one keeps the existing instance.
                munkalap.LezartBevetelezes = bevetelezes;
            }

            // The caller's return target wins. Otherwise the worksheet returns to the receipt
            // list.
            munkalap.VisszateresiCel = visszateresiCel ?? KeszitBevetelezesListaVisszateresiCelt(null);
            AktivMunkalapKivalasztasa(munkalap, false, false);
            return true;
        }
    }
}
