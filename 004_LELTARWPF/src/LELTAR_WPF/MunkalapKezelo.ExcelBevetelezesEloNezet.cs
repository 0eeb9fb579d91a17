/*
 * Builds the WPF views for importing rows from an Excel sheet: a preview of the raw source rows
 * with a bar of comboboxes above it, one per shown column, for choosing the target field of each
 * Excel column, and the editable working grid of import rows. In the preview, each combo's host is
 * width-bound to its grid column and the bar's horizontal offset follows the grid's scroll, so
 * combos stay over their columns. Choosing a target writes the mapping to the import state, then
 * resynchronizes every combo, background and column style from that state. The working grid gets
 * fixed text columns, a binding column driven by a routed activation event, row-click and
 * double-click handling, and deferred checks after cell edits.
 */
using LELTAR_WPF;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Returns a two-row Grid, with the mapping bar in an auto-height top row and the preview
        /// grid filling the rest; the grid itself is also handed back through the out parameter.
        /// Each source row is wrapped in a preview row object, and grid columns are added only for
        /// source columns that are not filtered out.
        /// </summary>
        private FrameworkElement LetrehozExcelBevetelezesEloNezetet(ExcelBevetelezesImportAllapot allapot, out DataGrid racs)
        {
            List<ExcelBevetelezesEloNezetSor> eloNezetSorok = allapot.ForrasSorok.Select(sor => new ExcelBevetelezesEloNezetSor(sor)).ToList();
            racs = LetrehozAlapAdatRacs(eloNezetSorok, true, "munkalap:excel-bevetelezes:forras");
            racs.CellStyle = UiStilusEroforrasKezelo.Kotelezo("ExcelImportCellaStilus");
            DataGridAutomatikusOszlopSzelesseg.SetAktiv(racs, false);
            racs.CanUserReorderColumns = false;
            racs.CanUserSortColumns = false;
            racs.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            racs.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            racs.HorizontalAlignment = HorizontalAlignment.Stretch;
            racs.VerticalAlignment = VerticalAlignment.Stretch;
            // NaN row height lets each row size to its content, and a zero minimum lets rows be
            // shorter than the default.
            racs.RowHeight = double.NaN;
            racs.MinRowHeight = 0d;
            // A local copy is needed because C# does not allow an out parameter to be captured by
            // the Loaded lambda below.
            DataGrid eloNezetRacs = racs;

            Grid gyoker = new Grid();
            gyoker.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            gyoker.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });

            StackPanel valasztoSav = new StackPanel { Orientation = Orientation.Horizontal };
            // The bar's scrollbar is hidden because its offset is set only in code, to follow the
            // grid. The right margin equals the system vertical scrollbar width, matching the
            // grid's content width when its vertical scrollbar is showing.
            ScrollViewer mappingGorgeto = new ScrollViewer
            {
                Content = valasztoSav,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                CanContentScroll = false,
                Margin = new Thickness(0d, 0d, SystemParameters.VerticalScrollBarWidth, 0d)
            };
            Grid.SetRow(mappingGorgeto, 0);
            gyoker.Children.Add(mappingGorgeto);

            List<ExcelBevetelezesCelValasztekElem> celok = KeszitExcelCelValasztekokat();
            // These three maps are filled only for source columns that have a mapping, so unmapped
            // columns are never touched by the refresh below.
            Dictionary<ExcelBevetelezesOszlopMapping, ComboBox> valasztok = new Dictionary<ExcelBevetelezesOszlopMapping, ComboBox>();
            Dictionary<ExcelBevetelezesOszlopMapping, Grid> valasztoHelyek = new Dictionary<ExcelBevetelezesOszlopMapping, Grid>();
            Dictionary<ExcelBevetelezesOszlopMapping, DataGridTextColumn> eloNezetOszlopok = new Dictionary<ExcelBevetelezesOszlopMapping, DataGridTextColumn>();
            // Set while the combos are being resynchronized, so their SelectionChanged handlers do
            // not write back to the state.
            bool valasztokFrissitese = false;

            // Resynchronizes all mapped combos, not just the changed one, so each shows the target
            // field the state now holds. It then recolours the combo host and restyles the grid
            // column to match.
            Action frissitValasztokat = () =>
            {
                valasztokFrissitese = true;
                try
                {
                    foreach (KeyValuePair<ExcelBevetelezesOszlopMapping, ComboBox> par in valasztok)
                    {
                        par.Value.SelectedItem = celok.FirstOrDefault(cel => cel.Mezo == par.Key.CelMezo);

                        string hatterKulcs = ExcelEloNezetMappingHatterEroforrasKulcs(par.Key.CelMezo);
                        if (valasztoHelyek.TryGetValue(par.Key, out Grid valasztoHely))
                        {
                            if (string.IsNullOrWhiteSpace(hatterKulcs))
                            {
                                // Clearing first drops any resource reference left from an earlier
                                // "none" or "not needed" state. The Transparent brush, unlike no
                                // brush, keeps the host hit-testable.
                                valasztoHely.ClearValue(Panel.BackgroundProperty);
                                valasztoHely.Background = Brushes.Transparent;
                            }
                            else
                            {
                                // A resource reference makes the background follow the resource if
                                // it is replaced later.
                                valasztoHely.SetResourceReference(Panel.BackgroundProperty, hatterKulcs);
                            }
                        }

                        if (eloNezetOszlopok.TryGetValue(par.Key, out DataGridTextColumn oszlop))
                        {
                            // Both style helpers return null for ordinary fields, which removes a
                            // special style left from an earlier choice.
                            oszlop.CellStyle = KeresExcelEloNezetCellaStilust(par.Key.CelMezo);
                            oszlop.HeaderStyle = KeresExcelEloNezetFejlecStilust(par.Key.CelMezo);
                            // Quantity columns get their own text element style; any other field
                            // clears it, so the style never lingers after the mapping changes.
                            if (par.Key.CelMezo == ExcelBevetelezesMezo.Mennyiseg)
                            {
                                oszlop.ElementStyle = UiStilusEroforrasKezelo.Kotelezo("ExcelEloNezetMennyisegSzovegStilus");
                            }
                            else
                            {
                                oszlop.ClearValue(DataGridBoundColumn.ElementStyleProperty);
                            }
                        }
                    }
                }
                finally
                {
                    // The flag is reset in finally so an exception cannot leave every later
                    // selection change ignored.
                    valasztokFrissitese = false;
                }
            };

            // Counts how many times each header name has appeared, so duplicate Excel headers
            // still get distinct column keys: two columns both named "Ár" become "1:Ár" and
            // "2:Ár".
            Dictionary<string, int> oszlopNevDarabok = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < allapot.ForrasOszlopNevek.Count; index++)
            {
                int forrasIndex = index;
                // Null when the state holds no mapping for this source index; such a column still
                // gets a combo and a grid column, but the combo is disabled and never registered.
                ExcelBevetelezesOszlopMapping mapping = allapot.Mappingek.FirstOrDefault(egyMapping => egyMapping.ForrasIndex == forrasIndex);

                string forrasNev = allapot.ForrasOszlopNevek[index] ?? "";
                if (string.IsNullOrWhiteSpace(forrasNev))
                {
                    // Blank headers are named by their 1-based position, so the column at index 2
                    // is shown as "Excel #3".
                    forrasNev = "Excel #" + (index + 1).ToString();
                }

                // A skipped column gets neither a combo nor a grid column, so the bar and the grid
                // stay in step.
                if (ExcelBevetelezesImportKezelo.EloNezetbenKihagyandoForrasOszlop(forrasNev))
                {
                    continue;
                }

                double szelesseg = BecsultExcelEloNezetOszlopSzelesseg(allapot, index, forrasNev);

                // The host is clipped and later width-bound to its grid column, so a wide combo
                // cannot spill over its neighbours.
                Grid valasztoHely = new Grid
                {
                    ClipToBounds = true,
                    MinHeight = 40d
                };

                ComboBox celValaszto = new ComboBox
                {
                    MinHeight = 28d,
                    Margin = new Thickness(4d, 5d, 4d, 5d),
                    ItemsSource = celok,
                    DisplayMemberPath = "Felirat",
                    ToolTip = "Mit jelent ez az Excel-oszlop?",
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    IsEnabled = mapping != null
                };
                valasztoHely.Children.Add(celValaszto);
                valasztoSav.Children.Add(valasztoHely);

                if (mapping != null)
                {
                    valasztok[mapping] = celValaszto;
                    valasztoHelyek[mapping] = valasztoHely;
                    // The initial selection is set before the handler is attached, so it does not
                    // write back to the state.
                    celValaszto.SelectedItem = celok.FirstOrDefault(cel => cel.Mezo == mapping.CelMezo);
                    celValaszto.SelectionChanged += (sender, e) =>
                    {
                        // Ignores changes made by the refresh pass and any selection that is not a
                        // choice element.
                        if (valasztokFrissitese || celValaszto.SelectedItem is not ExcelBevetelezesCelValasztekElem kivalasztott)
                        {
                            return;
                        }

                        allapot.BeallitMappingetEloNezetben(mapping, kivalasztott.Mezo);
                        frissitValasztokat();
                    };
                }

                DataGridTextColumn eloNezetOszlop = new DataGridTextColumn
                {
                    Header = forrasNev,
                    Binding = new Binding("[" + index.ToString() + "]"),
                    Width = new DataGridLength(szelesseg),
                    MinWidth = 105d,
                    IsReadOnly = true,
                    CanUserSort = false
                };

                int sorszam = oszlopNevDarabok.GetValueOrDefault(forrasNev) + 1;
                oszlopNevDarabok[forrasNev] = sorszam;
                // The key combines the occurrence count and the header name, formatted with the
                // invariant culture.
                DataGridOszlopSorrendKezelo.SetOszlopKulcs(eloNezetOszlop, FormattableString.Invariant($"{sorszam}:{forrasNev}"));
                racs.Columns.Add(eloNezetOszlop);

                // OneWay binding to the column's ActualWidth keeps the combo host the same width
                // as its column, including after the user resizes it.
                valasztoHely.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = eloNezetOszlop, Mode = BindingMode.OneWay });

                (string, double, FontFamily, FontStyle, FontWeight, FontStretch, double)? elozoMeresiAlap = null;
                celValaszto.LayoutUpdated += (_, _) =>
                {
                    // A hidden combo is not measured; the check runs again on a later layout pass.
                    if (!celValaszto.IsVisible)
                    {
                        return;
                    }

                    string felirat = (celValaszto.SelectedItem as ExcelBevetelezesCelValasztekElem)?.Felirat ?? "";
                    (string, double, FontFamily, FontStyle, FontWeight, FontStretch, double) meresiAlap = (
                        felirat,
                        celValaszto.FontSize,
                        celValaszto.FontFamily,
                        celValaszto.FontStyle,
                        celValaszto.FontWeight,
                        celValaszto.FontStretch,
                        VisualTreeHelper.GetDpi(celValaszto).PixelsPerDip);

                    if (elozoMeresiAlap == meresiAlap)
                    {
                        return;
                    }

                    elozoMeresiAlap = meresiAlap;
                    // Raises the column's minimum width so the selected caption fits in the combo,
                    // with 105 as the floor.
                    eloNezetOszlop.MinWidth = KeskenyTablaValasztoMeretezes.Minimum(celValaszto, [felirat], 105d);
                };

                if (mapping != null)
                {
                    eloNezetOszlopok[mapping] = eloNezetOszlop;
                }
            }

            // The first pass applies the backgrounds and column styles for the starting mappings.
            frissitValasztokat();

            Grid.SetRow(racs, 1);
            gyoker.Children.Add(racs);

            // The grid's inner ScrollViewer exists only once its template is applied, so it is
            // looked up on Loaded; if none is found, the bar is never synchronized.
            eloNezetRacs.Loaded += (sender, e) =>
            {
                ScrollViewer racsGorgeto = KeresGyermek<ScrollViewer>(eloNezetRacs);
                if (racsGorgeto == null)
                {
                    return;
                }

                Action szinkronizal = () => mappingGorgeto.ScrollToHorizontalOffset(racsGorgeto.HorizontalOffset);
                racsGorgeto.ScrollChanged += (s, args) =>
                {
                    // Only horizontal scrolling or a change in viewport width moves the bar;
                    // vertical scrolling is ignored.
                    if (args.HorizontalChange != 0d || args.ViewportWidthChange != 0d)
                    {
                        szinkronizal();
                    }
                };
                // Aligns the bar once at load, before any scroll event has fired.
                szinkronizal();
            };

            return gyoker;
        }

        /// <summary>
        /// A new list is built on every call. Its first two entries, "none" and "not needed", are
        /// the only fields the style and background helpers below treat specially.
        /// </summary>
        private static List<ExcelBevetelezesCelValasztekElem> KeszitExcelCelValasztekokat()
        {
            return new List<ExcelBevetelezesCelValasztekElem>
            {
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Nincs, "— nincs kötve —"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.NemKell, "— nem kell —"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.TermekNev, "Megnevezés"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Cikkszam, "Cikkszám"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Vonalkod, "Vonalkód"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Mennyiseg, "Mennyiség"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.NettoBeszerzesiAr, "Nettó beszerzési egységár"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.BruttoBeszerzesiAr, "Bruttó beszerzési egységár"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.NettoSorErtek, "Nettó sorérték"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Afa, "ÁFA / FAD"),
                new ExcelBevetelezesCelValasztekElem(ExcelBevetelezesMezo.Mertekegyseg, "m.e.")
            };
        }

        /// <summary>
        /// Returns null for every other field; the caller then clears the host background and sets
        /// it to transparent.
        /// </summary>
        private static string ExcelEloNezetMappingHatterEroforrasKulcs(ExcelBevetelezesMezo mezo)
        {
            if (mezo == ExcelBevetelezesMezo.Nincs)
            {
                return "ExcelEloNezetNincsHatterEcset";
            }

            if (mezo == ExcelBevetelezesMezo.NemKell)
            {
                return "ExcelEloNezetNemKellHatterEcset";
            }

            return null;
        }

        /// <summary>
        /// Null means the column sets no cell style of its own, so the grid-level cell style
        /// applies.
        /// </summary>
        private static Style KeresExcelEloNezetCellaStilust(ExcelBevetelezesMezo mezo)
        {
            if (mezo == ExcelBevetelezesMezo.Nincs)
            {
                return UiStilusEroforrasKezelo.Kotelezo("ExcelEloNezetNincsCellaStilus");
            }

            if (mezo == ExcelBevetelezesMezo.NemKell)
            {
                return UiStilusEroforrasKezelo.Kotelezo("ExcelEloNezetNemKellCellaStilus");
            }

            return null;
        }

        /// <summary>
        /// Null leaves the header with no column-specific style, as for the cell style above.
        /// </summary>
        private static Style KeresExcelEloNezetFejlecStilust(ExcelBevetelezesMezo mezo)
        {
            if (mezo == ExcelBevetelezesMezo.Nincs)
            {
                return UiStilusEroforrasKezelo.Kotelezo("ExcelEloNezetNincsFejlecStilus");
            }

            if (mezo == ExcelBevetelezesMezo.NemKell)
            {
                return UiStilusEroforrasKezelo.Kotelezo("ExcelEloNezetNemKellFejlecStilus");
            }

            return null;
        }

        /// <summary>
        /// Estimates the width from the longest text, taken as the header length (at least 10) or
        /// the longest trimmed value in the first 30 rows, as 22 + 7 per character, clamped to
        /// 135–300. For example, 20 characters gives 162, 10 gives 92 and is raised to 135, and 50
        /// gives 372 and is capped at 300.
        /// </summary>
        private static double BecsultExcelEloNezetOszlopSzelesseg(ExcelBevetelezesImportAllapot allapot, int index, string forrasNev)
        {
            int leghosszabb = Math.Max((forrasNev ?? "").Length, 10);
            foreach (IList<string> sor in allapot.ForrasSorok.Take(30))
            {
                // Rows that are null or shorter than this index are skipped, so ragged rows cannot
                // cause an out-of-range read.
                if (sor != null && index >= 0 && index < sor.Count)
                {
                    leghosszabb = Math.Max(leghosszabb, (sor[index] ?? "").Trim().Length);
                }
            }

            return Math.Max(135, Math.Min(300, 22 + leghosszabb * 7));
        }

        /// <summary>
        /// Builds the working grid inside a timing scope, adding columns in a fixed order; the
        /// Excel name and master name columns use star widths with a 220 minimum and share the
        /// leftover space.
        /// </summary>
        private DataGrid LetrehozExcelBevetelezesRacsot(MunkalapAllapot munkalap, ExcelBevetelezesImportAllapot allapot)
        {
            using (FejlesztoiIdomeres.Mer("UI: Excel-munkarács létrehozása"))
            {
                DataGrid racs = LetrehozExcelBevetelezesAlapRacsot(allapot, ScrollBarVisibility.Auto, ScrollBarVisibility.Disabled);
                Style csoportKezdoStilus = UiStilusEroforrasKezelo.Kotelezo("ExcelCsoportKezdoCellaStilus");

                HozzaadExcelOszlopot(racs, "Excel\ntermék", "TermekNev", true, 300d);
                racs.Columns[racs.Columns.Count - 1].Width = new DataGridLength(1d, DataGridLengthUnitType.Star);
                racs.Columns[racs.Columns.Count - 1].MinWidth = 220d;
                HozzaadExcelOszlopot(racs, "Excel\ncikkszám", "Cikkszam", true, 130d);
                // The binding column sits between the Excel columns and the master columns.
                HozzaadExcelKotesOszlopot(racs, munkalap, allapot);
                // The group-start style marks the first column of each group: master data,
                // purchase price and selling price.
                HozzaadExcelOszlopot(racs, "Törzs\ntermék", "LeltarTermekNev", true, 300d, csoportKezdoStilus);
                racs.Columns[racs.Columns.Count - 1].Width = new DataGridLength(1d, DataGridLengthUnitType.Star);
                racs.Columns[racs.Columns.Count - 1].MinWidth = 220d;
                HozzaadExcelOszlopot(racs, "Törzs\ncikkszám", "LeltarCikkszam", true, 130d);
                HozzaadExcelOszlopot(racs, "ÁFA / FAD", "Afa", true, 86d);
                HozzaadExcelOszlopot(racs, "Mennyiség", "Mennyiseg", false, 92d);
                HozzaadExcelOszlopot(racs, "m.e.", "LeltarMertekegyseg", true, 58d);
                HozzaadExcelOszlopot(racs, "Korábbi\nbeszerár", "KorabbiNettoBeszerzesiAr", true, 100d, csoportKezdoStilus);
                HozzaadExcelOszlopot(racs, "Aktuális\nbeszerár", "NettoBeszerzesiAr", false, 100d);
                HozzaadExcelOszlopot(racs, "Régi eladási\nár", "JelenlegiBruttoEladasiAr", true, 100d, csoportKezdoStilus);
                HozzaadExcelOszlopot(racs, "Új eladási\nár", "UjBruttoEladasiAr", false, 100d, UiStilusEroforrasKezelo.Kotelezo("ExcelEladasiArCellaStilus"));

                BeallitExcelVonalkodSorKattintast(racs, allapot);
                DataGridCellaTartalomKijeloles.SetAktiv(racs, true);
                DataGridCellaTartalomKijeloles.SetAzonnaliSzerkesztes(racs, true);
                BeallitExcelBevetelezesHelyiMenut(munkalap, allapot, racs);

                // A double-click on an active binding cell is swallowed so it does not also reach
                // the shared row double-click handler.
                racs.MouseDoubleClick += (sender, e) =>
                {
                    DataGridCell cella = SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource);
                    if (cella != null && DataGridKotesCella.GetAktiv(cella))
                    {
                        e.Handled = true;
                        return;
                    }

                    BevetelezesTetelRacs_MouseDoubleClick(sender, e);
                };

                // CellEditEnding fires before the edited value reaches the row, so the checks are
                // queued at Background priority and run after the commit has finished.
                racs.CellEditEnding += (sender, e) =>
                {
                    if (e.Row?.Item is not ExcelBevetelezesSorModel sor)
                    {
                        return;
                    }

                    // SortMemberPath holds the bound property name set by the column helper, and
                    // is the only way the edited column is identified here.
                    string szerkesztettOszlop = e.Column?.SortMemberPath ?? "";
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        bool azonositoValtozott = string.Equals(szerkesztettOszlop, "TermekNev", StringComparison.Ordinal)
                            || string.Equals(szerkesztettOszlop, "Cikkszam", StringComparison.Ordinal)
                            || string.Equals(szerkesztettOszlop, "Vonalkod", StringComparison.Ordinal);

                        // Editing quantity or purchase price reruns the check, and editing a name,
                        // code or barcode makes the state re-identify the row.
                        if (szerkesztettOszlop == "Mennyiseg" || szerkesztettOszlop == "NettoBeszerzesiAr")
                        {
                            EllenorizExcelCsomagAlapokat(sor);
                        }

                        if (azonositoValtozott)
                        {
                            allapot.Ujraazonosit(sor);
                        }
                    }));
                };

                return racs;
            }
        }

        /// <summary>
        /// The handler is registered on the grid, so it catches the activation event from any cell.
        /// It selects the row and commits pending cell and row edits, so the row holds current
        /// values before the match list opens next to the row container. The column's empty
        /// template leaves its content to the cell style.
        /// </summary>
        private void HozzaadExcelKotesOszlopot(DataGrid racs, MunkalapAllapot munkalap, ExcelBevetelezesImportAllapot allapot)
        {
            racs.AddHandler(DataGridKotesCella.AktivalasEvent, new RoutedEventHandler((sender, e) =>
            {
                if (e.OriginalSource is not DataGridCell cella || cella.DataContext is not ExcelBevetelezesSorModel sor)
                {
                    return;
                }

                racs.SelectedItem = sor;
                racs.CommitEdit(DataGridEditingUnit.Cell, true);
                racs.CommitEdit(DataGridEditingUnit.Row, true);

                // Without a row container there is nothing to place the match list against, so
                // activation is left unhandled.
                DataGridRow sorElem = KeresSzulo<DataGridRow>(cella);
                if (sorElem == null)
                {
                    return;
                }

                MegnyitExcelValoszinuTalalatokat(munkalap, allapot, sor, sorElem, racs);
                e.Handled = true;
            }));

            Style kotesCellaStilus = UiStilusEroforrasKezelo.Kotelezo("ExcelKotesCellaStilus");
            racs.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                CellTemplate = new DataTemplate(),
                CellStyle = kotesCellaStilus,
                Width = new DataGridLength(44d),
                IsReadOnly = true,
                CanUserSort = false,
                CanUserResize = false
            });
        }

        /// <summary>
        /// Shared setup for the import grid. The caller chooses the scrollbar policy, and the
        /// working grid uses vertical Auto with horizontal Disabled.
        /// </summary>
        private DataGrid LetrehozExcelBevetelezesAlapRacsot(ExcelBevetelezesImportAllapot allapot, ScrollBarVisibility fuggolegesGorgeto, ScrollBarVisibility vizszintesGorgeto)
        {
            DataGrid racs = LetrehozAlapAdatRacs(allapot.Sorok, false, "munkalap:excel-bevetelezes");
            racs.CellStyle = UiStilusEroforrasKezelo.Kotelezo("ExcelImportCellaStilus");
            DataGridAutomatikusOszlopSzelesseg.SetAktiv(racs, false);
            racs.CanUserResizeColumns = true;
            racs.CanUserReorderColumns = false;
            racs.CanUserSortColumns = false;
            racs.HorizontalScrollBarVisibility = vizszintesGorgeto;
            racs.VerticalScrollBarVisibility = fuggolegesGorgeto;
            racs.HorizontalAlignment = HorizontalAlignment.Stretch;
            racs.VerticalAlignment = VerticalAlignment.Stretch;
            racs.RowHeight = double.NaN;
            racs.MinRowHeight = 0d;
            return racs;
        }

        private void BeallitExcelVonalkodSorKattintast(DataGrid racs, ExcelBevetelezesImportAllapot allapot)
        {
            // Preview is a tunnelling event, so this runs before the grid selects or edits the
            // clicked row; marking it handled stops that default handling when the barcode
            // assignment click is consumed.
            racs.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                if (e.OriginalSource is not DependencyObject forras)
                {
                    return;
                }

                if (KeresSzulo<DataGridRow>(forras)?.Item is not ExcelBevetelezesSorModel sor)
                {
                    return;
                }

                if (KezelExcelVonalkodHozzarendelesSorKattintast(allapot, sor, racs))
                {
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Read-only columns bind OneWay; editable ones bind TwoWay with a PropertyChanged trigger,
        /// so the row updates on every keystroke. SortMemberPath repeats the property name because
        /// the CellEditEnding handler reads it to identify the column.
        /// </summary>
        private static void HozzaadExcelOszlopot(DataGrid racs, string fejlec, string property, bool csakOlvashato, double szelesseg, Style cellaStilus = null)
        {
            DataGridTextColumn oszlop = new DataGridTextColumn
            {
                Header = fejlec,
                Binding = new Binding(property)
                {
                    Mode = csakOlvashato ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SortMemberPath = property,
                Width = new DataGridLength(szelesseg),
                IsReadOnly = csakOlvashato,
                EditingElementStyle = UiStilusEroforrasKezelo.Kotelezo("LeltarDataGridSzerkesztoTextBoxStilus")
            };

            // Without a passed style the column keeps the grid-level cell style.
            if (cellaStilus != null)
            {
                oszlop.CellStyle = cellaStilus;
            }

            racs.Columns.Add(oszlop);
        }
    }
}
