using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created lazily by the first sort of the "leltar" table that has to restore a selected
        /// row, then reused on later sorts.
        /// </summary>
        private DataGridSorKozepreGorgeto? termekTablaKozepreGorgeto;

        /// <summary>
        /// Returns every product filter control to its starting state: each combo to index 0, the
        /// to-be-inventoried box off, all three transaction category boxes on, and the start date
        /// set to the earliest known transaction or today. This method does not reapply the filter
        /// itself, so a caller that wants the table refreshed must call AlkalmazTermekTablaSzurest
        /// afterwards.
        /// </summary>
        private void AlaphelyzetbeAllitTermekSzuroket()
        {
            // While this flag is set, AlkalmazTermekTablaSzurestCore returns at once, so change
            // handlers fired by the assignments below do not refilter the table once per control.
            _termekSzuroVezerlokFrissulnek = true;
            try
            {
                if (termekTablaKeresesTextBox != null)
                {
                    termekTablaKeresesTextBox.Text = string.Empty;
                }

                if (termekAktivSzuroCombo != null)
                {
                    termekAktivSzuroCombo.SelectedIndex = 0;
                }

                if (termekTipusSzuroCombo != null)
                {
                    termekTipusSzuroCombo.SelectedIndex = 0;
                }

                if (termekKeszletSzuroCombo != null)
                {
                    termekKeszletSzuroCombo.SelectedIndex = 0;
                }

                if (termekKategoriaSzuroCombo != null)
                {
                    termekKategoriaSzuroCombo.SelectedIndex = 0;
                }

                if (termekLeltarozandoSzuroCheck != null)
                {
                    termekLeltarozandoSzuroCheck.IsChecked = false;
                }

                if (termekTranzakcioSohaSzuroCheck != null)
                {
                    termekTranzakcioSohaSzuroCheck.IsChecked = true;
                }

                if (termekTranzakcioIdoszakonKivulSzuroCheck != null)
                {
                    termekTranzakcioIdoszakonKivulSzuroCheck.IsChecked = true;
                }

                if (termekTranzakcioIdoszakbanSzuroCheck != null)
                {
                    termekTranzakcioIdoszakbanSzuroCheck.IsChecked = true;
                }

                if (termekTranzakcioIdoszakKezdeteDatePicker != null)
                {
                    termekTranzakcioIdoszakKezdeteDatePicker.SelectedDate = (_legkorabbiTranzakcioIdopont ?? DateTime.Today).Date;
                }
            }
            finally
            {
                // Cleared in finally so that an exception while resetting cannot leave filtering
                // switched off for good.
                _termekSzuroVezerlokFrissulnek = false;
            }
        }

        private void AlkalmazTermekTablaSzurest()
        {
            // The usual entry point, which also scrolls to the search hit once filtering is done.
            AlkalmazTermekTablaSzurestCore(gorget: true);
        }

        private void AlkalmazTermekTablaSzurestCore(bool gorget)
        {
            // Skipped while a reset is running, when no right-hand view exists, or when the
            // right-hand table is not the product table, because the filter state only makes sense
            // for that table.
            if (_termekSzuroVezerlokFrissulnek
                || _jobbTablaView == null
                || !string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
            {
                return;
            }

            var termekTabla = _jobbTablaView.Table;

            var allapot = AktualisTermekTablaSzures();
            // The result of Alkalmaz is shown as the first number of the counter below.
            var talalatok = TermekTablaSzuresKezelo.Alkalmaz(_jobbTablaView, termekTabla, allapot);
            // Rows marked Deleted are left out of the total, so the counter reads, for example,
            // "12 / 340 termék" with 340 live rows even if some rows have been deleted but not yet
            // accepted.
            var osszesTermek = termekTabla.AsEnumerable().Count(sor => sor.RowState != DataRowState.Deleted);

            if (termekSzuresEredmenyText != null)
            {
                termekSzuresEredmenyText.Text = $"{talalatok} / {osszesTermek} termék";
            }

            if (termekSzuresAllapotText != null)
            {
                termekSzuresAllapotText.Text = KeszitTermekSzuresVisszajelzest(allapot);
            }

            if (gorget)
            {
                GorgetJobbTablaKeresesiTalalatra();
            }
        }

        /// <summary>
        /// Builds the filter snapshot from the current control values; a control that is null falls
        /// back to its neutral value.
        /// </summary>
        private TermekTablaSzuresAllapot AktualisTermekTablaSzures()
        {
            var idoszakKezdete = termekTranzakcioIdoszakKezdeteDatePicker?.SelectedDate?.Date;
            var tranzakcioSoha = termekTranzakcioSohaSzuroCheck?.IsChecked == true;
            var tranzakcioIdoszakonKivul = termekTranzakcioIdoszakonKivulSzuroCheck?.IsChecked == true;
            var tranzakcioIdoszakban = termekTranzakcioIdoszakbanSzuroCheck?.IsChecked == true;
            IReadOnlyCollection<int>? osszesTranzakciobanSzereploTermekAzonositok = null;
            IReadOnlyCollection<int>? idoszakbanSzereploTermekAzonositok = null;

            // With all three category boxes checked, the transaction filter is treated as off, so
            // the transaction tables are not scanned and both id sets stay null. The same
            // condition decides whether the summary text mentions transactions.
            if (idoszakKezdete.HasValue && !(tranzakcioSoha && tranzakcioIdoszakonKivul && tranzakcioIdoszakban))
            {
                var tranzakcioTablak = KeresTranzakcioTablakat();
                osszesTranzakciobanSzereploTermekAzonositok =
                    TermekTranzakcioSzuresKezelo.OsszesTranzakciobanSzereploTermekAzonositok(tranzakcioTablak);
                idoszakbanSzereploTermekAzonositok = TermekTranzakcioSzuresKezelo.IdoszakbanSzereploTermekAzonositok(
                    tranzakcioTablak,
                    idoszakKezdete.Value,
                    DateTime.Now);
            }

            // KeresettSzoveg is always empty here, so the search part of the summary never appears
            // for a snapshot built by this method.
            return new TermekTablaSzuresAllapot
            {
                KeresettSzoveg = "",
                Aktiv = (TermekAktivSzures)Math.Max(0, termekAktivSzuroCombo?.SelectedIndex ?? 0),
                Tipus = (TermekTipusSzures)Math.Max(0, termekTipusSzuroCombo?.SelectedIndex ?? 0),
                Keszlet = (TermekKeszletSzures)Math.Max(0, termekKeszletSzuroCombo?.SelectedIndex ?? 0),
                Kategoria = termekKategoriaSzuroCombo?.SelectedIndex > 0
                    ? termekKategoriaSzuroCombo.SelectedItem as string
                    : "",
                CsakLeltarozando = termekLeltarozandoSzuroCheck?.IsChecked == true,
                TranzakcioIdoszakKezdete = idoszakKezdete,
                TranzakcioSoha = tranzakcioSoha,
                TranzakcioIdoszakonKivul = tranzakcioIdoszakonKivul,
                TranzakcioIdoszakban = tranzakcioIdoszakban,
                OsszesTranzakciobanSzereploTermekAzonositok = osszesTranzakciobanSzereploTermekAzonositok,
                IdoszakbanSzereploTermekAzonositok = idoszakbanSzereploTermekAzonositok
            };
        }

        /// <summary>
        /// The element type is nullable, so either entry may be null when KeresTabla returns no
        /// table for that name.
        /// </summary>
        private DataTable?[] KeresTranzakcioTablakat()
        {
            return
            [
                KeresTabla("importalt_tranzakciok"),
                KeresTabla("tranzakciok")
            ];
        }

        /// <summary>
        /// Joins one phrase per active filter with " · ". For example, active status with a
        /// negative-stock filter and category "Italok" gives "Szűrés: aktív · negatív készlet ·
        /// kategória: Italok", and no active filter gives "Nincs aktív szűrés".
        /// </summary>
        private static string KeszitTermekSzuresVisszajelzest(TermekTablaSzuresAllapot allapot)
        {
            var darabok = new List<string>();

            var kereses = allapot.KeresettSzoveg?.Trim() ?? "";
            if (kereses.Length > 0)
            {
                darabok.Add("keresés: „" + kereses + "”");
            }

            if (allapot.Aktiv == TermekAktivSzures.Aktiv)
            {
                darabok.Add("aktív");
            }
            else if (allapot.Aktiv == TermekAktivSzures.Inaktiv)
            {
                darabok.Add("inaktív");
            }

            if (allapot.Tipus == TermekTipusSzures.Keszletkezelt)
            {
                darabok.Add("készletkezelt");
            }
            else if (allapot.Tipus == TermekTipusSzures.NemKeszletkezelt)
            {
                darabok.Add("nem készletkezelt");
            }

            if (allapot.Keszlet == TermekKeszletSzures.Negativ)
            {
                darabok.Add("negatív készlet");
            }
            else if (allapot.Keszlet == TermekKeszletSzures.Nulla)
            {
                darabok.Add("nulla készlet");
            }
            else if (allapot.Keszlet == TermekKeszletSzures.Pozitiv)
            {
                darabok.Add("pozitív készlet");
            }

            if (!string.IsNullOrWhiteSpace(allapot.Kategoria))
            {
                darabok.Add("kategória: " + allapot.Kategoria);
            }

            if (allapot.CsakLeltarozando)
            {
                darabok.Add("csak leltározandó");
            }

            // Shown only when a start date exists and the three category boxes are not all
            // checked, the same rule as in AktualisTermekTablaSzures.
            if (allapot.TranzakcioIdoszakKezdete.HasValue
                && !(allapot.TranzakcioSoha && allapot.TranzakcioIdoszakonKivul && allapot.TranzakcioIdoszakban))
            {
                var kategoriak = new List<string>();
                if (allapot.TranzakcioSoha) kategoriak.Add("soha");
                if (allapot.TranzakcioIdoszakonKivul) kategoriak.Add("csak az időszakon kívül");
                if (allapot.TranzakcioIdoszakban) kategoriak.Add("az időszakban");

                // With every box unchecked the text says that no category is chosen. Otherwise the
                // chosen categories are joined with " + ", for example "soha + az időszakban".
                var kategoriakSzovege = kategoriak.Count == 0 ? "egyik kategória sem" : string.Join(" + ", kategoriak);
                // The custom format puts literal colons between year, month and day, so the date
                // reads in a colon-separated form whatever the current culture.
                darabok.Add("tranzakció: " + kategoriakSzovege + " (" + allapot.TranzakcioIdoszakKezdete.Value.ToString("yyyy':'MM':'dd") + "–most)");
            }

            return darabok.Count == 0
                ? "Nincs aktív szűrés"
                : "Szűrés: " + string.Join(" · ", darabok);
        }

        /// <summary>
        /// Takes over header-click sorting for the right-hand grid when its table is searchable. It
        /// builds a DataView sort string, updates the search column, scrolls, and for the product
        /// table restores the selected row afterwards.
        /// </summary>
        private void JobbTablaGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (!ReferenceEquals(sender, jobbTablaGrid)
                || e.Column == null
                || _jobbTablaView == null
                || !JobbTablaKeresheto(_jobbTablaNev))
            {
                return;
            }

            var propertyName = e.Column.SortMemberPath;
            // The new direction is worked out from the column's current state, so repeated clicks
            // on the same header toggle it.
            var iranyResult = TablaKeresesKezelo.KovetkezoRendezesIrany(e.Column);
            string sort;
            // The partner tax-number column is a template column whose SortMemberPath is not a
            // real table column, so it is sorted by the private-person flag first and then by tax
            // number, both in the same direction.
            if (string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal)
                && string.Equals(propertyName, "adoszam_maganszemely", StringComparison.Ordinal))
            {
                var irany = iranyResult == ListSortDirection.Descending ? "DESC" : "ASC";
                sort = "maganszemely " + irany + ", adoszam " + irany;
            }
            else
            {
                // When the sort path is blank or not a table column, the method returns before
                // setting Handled, so the DataGrid's own sorting still runs.
                if (string.IsNullOrWhiteSpace(propertyName) || _jobbTablaView.Table?.Columns.Contains(propertyName) != true)
                {
                    return;
                }

                sort = TablaKeresesKezelo.EgyszeruSortKifejezes(propertyName, iranyResult);
            }
            // Marking the event handled stops the DataGrid from applying its own sort on top of
            // the sort string set below.
            e.Handled = true;

            // The selection is captured before sorting because reordering the view can move it or
            // clear it. This is done only for the product table.
            var kijeloltSor = _jobbTablaNev == "leltar" ? jobbTablaGrid?.SelectedItem : null;
            TablaKeresesKezelo.BeallitEgyOszloposRendezest(_jobbTablaView, jobbTablaGrid, e.Column, sort, iranyResult);
            if (_jobbTablaNev == "leltar")
            {
                // For products and partners, the sorted column also becomes the column the search
                // box looks in.
                BeallitTermekTablaKeresesiOszlopot(e.Column, torol: true);
            }
            else if (_jobbTablaNev == "partnerek")
            {
                BeallitPartnerTablaKeresesiOszlopot(e.Column);
            }
            GorgetJobbTablaKeresesiTalalatra();
            FokuszJobbTablaKeresore(teljesKijeloles: true);

            // The row is reselected only if it is still among the grid items; a row that the
            // current filter hides is not brought back.
            if (kijeloltSor != null
                && jobbTablaGrid?.Items.Contains(kijeloltSor) == true)
            {
                termekTablaKozepreGorgeto ??= new DataGridSorKozepreGorgeto(jobbTablaGrid!, true);
                termekTablaKozepreGorgeto.KijelolEsKozepreGorget(kijeloltSor);
            }
        }

        /// <summary>
        /// Marks as selected only the button whose Tag equals the current left table name. Any
        /// button with a non-string Tag, or no matching Tag, ends up unselected.
        /// </summary>
        private void FrissitBalTablaGombKiemelest()
        {
            if (balTablaGombokPanel == null)
            {
                return;
            }

            foreach (var button in balTablaGombokPanel.Children.OfType<Button>())
            {
                var aktiv = string.Equals(button.Tag as string, _balTablaNev, StringComparison.Ordinal);
                UiMegjelenesiAllapot.SetKijelolt(button, aktiv);
            }
        }

        /// <summary>
        /// Applies the shared header template once columns have been generated. A grid that
        /// produced no columns is left alone.
        /// </summary>
        private void BalTablaGrid_AutoGeneratedColumns(object? sender, EventArgs e)
        {
            if (sender is not DataGrid grid || grid.Columns.Count == 0)
            {
                return;
            }

            BeallitTablaFejlecSablont(grid);
        }

        /// <summary>
        /// Decimal, double and float are the types that get the grouped, trailing-zero-free number
        /// format in DataGrid_AutoGeneratingColumn.
        /// </summary>
        private static bool DecimalisMegjelenitesiTipus(Type? tipus)
        {
            return tipus == typeof(decimal) || tipus == typeof(double) || tipus == typeof(float);
        }

        private void DataGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var grid = sender as DataGrid;
            // Any sender that is not the right-hand grid is treated as the left-hand grid.
            var tablaNev = ReferenceEquals(sender, jobbTablaGrid)
                ? _jobbTablaNev
                : _balTablaNev;

            if (tablaNev == "tranzakciok"
                && TranzakcioOszlopFejlecek.TryGetValue(e.PropertyName, out var tranzakcioFejlec))
            {
                e.Column.Header = tranzakcioFejlec;
            }

            e.Column.IsReadOnly = true;

            if (tablaNev == "beszallitok" && e.PropertyName == "Név")
            {
                e.Column.Header = "Hivatalos név";
            }

            if (tablaNev == "beforr"
                && e.PropertyName == "beforr"
                && e.Column is DataGridTextColumn beszerzesiForrasOszlop)
            {
                    // Builds a map from trimmed name to a single second value, ignoring case. A
                    // name whose rows carry more than one distinct value, or only a blank one, is
                    // dropped, so two rows named "Alfa" with different second values leave "Alfa"
                    // out of the map.
                    var beszallitokNevek = BevetelezesListaKezelo.KeszitBeszallitoNevIndexet(_adatbazis?.Tables["beszallitok"]);
                    var beszallitoNevek = beszallitokNevek.Values
                        .Where(nev => !string.IsNullOrWhiteSpace(nev.Item1))
                        .GroupBy(nev => nev.Item1.Trim(), StringComparer.CurrentCultureIgnoreCase)
                        .Select(csoport => (Key: csoport.Key, Values: csoport.Select(nev => nev.Item2).Distinct().ToArray()))
                        .Where(nev => nev.Values.Length == 1 && !string.IsNullOrWhiteSpace(nev.Values[0]))
                        .ToDictionary(
                            nev => nev.Key,
                            nev => nev.Values[0],
                            StringComparer.CurrentCultureIgnoreCase);

                    beszerzesiForrasOszlop.Binding = new Binding("[beforr]")
                    {
                        Mode = BindingMode.OneWay,
                        Converter = new BeszerzesiForrasNevKonverter(beszallitoNevek)
                    };
                    // Sorting still uses the raw column, so the order follows the stored values,
                    // not the converted text.
                    beszerzesiForrasOszlop.SortMemberPath = e.PropertyName;
                return;
            }

            // These helper columns are hidden in every table, and the partner_id column is also
            // hidden in every table for which PartnerTipusTablaKezelo reports a type.
            if (e.PropertyName == "partner_nev_rendezesi_ertek"
                || e.PropertyName == "partner_megjelenitett_nev"
                || e.PropertyName == "rovid_nev"
                || (PartnerTipusTablaKezelo.Tipus(tablaNev) != null && e.PropertyName == "partner_id"))
            {
                e.Cancel = true;
                return;
            }

            if (tablaNev == "leltar" && e.PropertyName == "cimkek_json")
            {
                e.Cancel = true;
                return;
            }

            DataGridCheckBoxStilusKezelo.Alkalmaz(e.Column);

            if (string.Equals(e.PropertyName, "regi_id", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            if (string.Equals(tablaNev, "partnerek", StringComparison.Ordinal))
            {
                // The partner name cell shows the display name column but sorts by the stored nev
                // column, so the Sorting handler finds a real column.
                if (e.PropertyName == "nev"
                    && e.Column is DataGridTextColumn partnerNevOszlop
                    && grid!.ItemsSource is DataView { Table: { } table }
                    && table.Columns.Contains("partner_megjelenitett_nev"))
                {
                    partnerNevOszlop.Binding = new Binding("[partner_megjelenitett_nev]");
                    partnerNevOszlop.SortMemberPath = "nev";
                    return;
                }

                // The private-person flag gets no column of its own because it is shown as a
                // checkbox inside the combined tax-number column.
                if (string.Equals(e.PropertyName, "maganszemely", StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    return;
                }

                if (string.Equals(e.PropertyName, "adoszam", StringComparison.Ordinal))
                {
                    // The replacement sorts by a composite path that only JobbTablaGrid_Sorting
                    // understands; see the partner branch there.
                    e.Column = LetrehozAdoszamMaganszemelyOszlopot(e.Column.Width);
                    return;
                }

                if (string.Equals(e.PropertyName, "kedvezmeny_szazalek", StringComparison.Ordinal))
                {
                    e.Column.Header = "Kedvezmény (%)";
                }

                if (string.Equals(e.PropertyName, "afa_csoport_adoszam", StringComparison.Ordinal))
                {
                    e.Column.Header = "Áfacsoport adószáma";
                }
            }

            // Product headers and columns are changed only on the right-hand grid, even if the
            // left grid shows a table with the same name.
            var leltarTablaOszlop = ReferenceEquals(sender, jobbTablaGrid)
                && string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal);
            if (leltarTablaOszlop
                && TermekOszlopFejlecek.TryGetValue(e.PropertyName, out var termekFejlec))
            {
                e.Column.Header = termekFejlec;
            }

            if (leltarTablaOszlop && string.Equals(e.PropertyName, "cikkszamok", StringComparison.Ordinal))
            {
                e.Column = LetrehozTermekCikkszamOszlopot(e.Column.Width);
                return;
            }

            if (leltarTablaOszlop && string.Equals(e.PropertyName, "afa", StringComparison.Ordinal))
            {
                // The VAT column gets a converted display, while its SortMemberPath keeps sorting
                // on the raw value.
                e.Column = new DataGridTextColumn()
                {
                    Header = e.Column.Header,
                    SortMemberPath = "afa",
                    Binding = new Binding("[afa]")
                    {
                        Mode = BindingMode.OneWay,
                        Converter = new AfaSzazalekKonverter()
                    },
                    Width = e.Column.Width,
                    IsReadOnly = true
                };
                return;
            }

            // Nullable types are unwrapped, so a DateTime? column gets the same date format as a
            // DateTime column.
            var propertyType = e.PropertyType == null
                ? null
                : Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType;

            if (PenzErtekOszlopNevek.Contains(e.PropertyName))
            {
                // The "ar" column is built by LetrehozEgyszeru, which takes no width, while every
                // other money column keeps the generated width.
                e.Column = string.Equals(e.PropertyName, "ar", StringComparison.Ordinal)
                    ? PenzErtekOszlopKezelo.LetrehozEgyszeru(
                        e.Column.Header,
                        "[" + e.PropertyName + "]",
                        e.PropertyName,
                        "Ft")
                    : PenzErtekOszlopKezelo.Letrehoz(
                        e.Column.Header,
                        "[" + e.PropertyName + "]",
                        e.Column.Width,
                        e.PropertyName,
                        "Ft");
                return;
            }

            // Text columns are rebound through the row indexer, read-only, so the format below
            // takes effect and SortMemberPath matches the table column checked in the Sorting
            // handler.
            if (e.Column is DataGridTextColumn textColumn)
            {
                var binding = new Binding("[" + e.PropertyName + "]")
                {
                    Mode = BindingMode.OneWay,
                };

                if (propertyType == typeof(DateTime))
                {
                    // Colons are quoted literals here as well, so dates and times keep the same
                    // separators in every culture.
                    binding.StringFormat = "{0:yyyy':'MM':'dd HH':'mm}";
                }
                else if (DecimalisMegjelenitesiTipus(propertyType))
                {
                    // The format groups thousands and shows up to 28 decimals without trailing
                    // zeros, so a value of 1234.50 shows as 1234.5 with a group separator after
                    // the 1, using the separators of the display culture.
                    binding.StringFormat = "{0:#,0.############################}";
                    binding.ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura;
                }

                textColumn.Binding = binding;
                textColumn.SortMemberPath = e.PropertyName;
                textColumn.IsReadOnly = true;
            }
        }

        /// <summary>
        /// The width comes from the generated column it replaces. Its SortMemberPath is not a table
        /// column, so its sorting depends on the partner branch of JobbTablaGrid_Sorting.
        /// </summary>
        private static DataGridTemplateColumn LetrehozAdoszamMaganszemelyOszlopot(DataGridLength szelesseg)
        {
            return new DataGridTemplateColumn
            {
                Header = "Adószám",
                SortMemberPath = "adoszam_maganszemely",
                CellTemplate = LetrehozAdoszamMaganszemelyMegjelenitoSablont(),
                Width = szelesseg,
                IsReadOnly = true
            };
        }

        /// <summary>
        /// Builds a DockPanel with a checkbox docked on the right and a TextBlock that fills the
        /// rest, because LastChildFill is set and the text is added last. The text is bound to the
        /// whole row, and the converter produces the shown value from it.
        /// </summary>
        private static DataTemplate LetrehozAdoszamMaganszemelyMegjelenitoSablont()
        {
            var gyokerPanel = new FrameworkElementFactory(typeof(DockPanel));
            gyokerPanel.SetValue(DockPanel.LastChildFillProperty, true);

            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetValue(FrameworkElement.StyleProperty, UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus"));
            checkBox.SetValue(FrameworkElement.NameProperty, "maganszemelyJelolo");
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("[maganszemely]")
            {
                Mode = BindingMode.OneWay
            });
            checkBox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            checkBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            checkBox.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            checkBox.SetValue(DockPanel.DockProperty, Dock.Right);
            // The checkbox is not hit-testable, so a click on it cannot toggle it; it only shows
            // the bound flag.
            checkBox.SetValue(IsHitTestVisibleProperty, false);
            gyokerPanel.AppendChild(checkBox);

            var szoveg = new FrameworkElementFactory(typeof(TextBlock));
            szoveg.SetBinding(TextBlock.TextProperty, new Binding(".")
            {
                Converter = new AdoszamVagyMaganszemelyKonverter()
            });
            szoveg.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 2, 0));
            szoveg.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            gyokerPanel.AppendChild(szoveg);

            return new DataTemplate
            {
                VisualTree = gyokerPanel
            };
        }

        /// <summary>
        /// Keeps the generated width and the header from TermekOszlopFejlecek, and sorts by the raw
        /// cikkszamok column.
        /// </summary>
        private DataGridTemplateColumn LetrehozTermekCikkszamOszlopot(DataGridLength szelesseg)
        {
            return new DataGridTemplateColumn
            {
                Header = TermekOszlopFejlecek["cikkszamok"],
                SortMemberPath = "cikkszamok",
                CellTemplate = LetrehozTermekCikkszamCellaSablont(),
                Width = szelesseg,
                IsReadOnly = true
            };
        }

        /// <summary>
        /// The TextBlock and the button share one Grid cell. Two visibility bindings with different
        /// converter parameters decide, per row, which of the two is shown. Both elements are bound
        /// to the whole row, so the click handler receives the row through the button's
        /// DataContext.
        /// </summary>
        private DataTemplate LetrehozTermekCikkszamCellaSablont()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));

            var szoveg = new FrameworkElementFactory(typeof(TextBlock));
            // The tooltip uses the same converter as the text, with the "reszletek" parameter, so
            // it can show more than the cell text.
            szoveg.SetBinding(ToolTipProperty, new Binding(".")
            {
                Mode = BindingMode.OneWay,
                Converter = new TermekTablaCikkszamSzovegKonverter(),
                ConverterParameter = "reszletek"
            });
            szoveg.SetBinding(TextBlock.TextProperty, new Binding(".")
            {
                Mode = BindingMode.OneWay,
                Converter = new TermekTablaCikkszamSzovegKonverter()
            });
            szoveg.SetBinding(VisibilityProperty, new Binding(".")
            {
                Mode = BindingMode.OneWay,
                Converter = new TermekTablaCikkszamLathatosagKonverter(),
                ConverterParameter = "egy-vagy-nulla"
            });
            szoveg.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            szoveg.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 2, 0));
            grid.AppendChild(szoveg);

            var gomb = new FrameworkElementFactory(typeof(Button));
            gomb.SetValue(ContentProperty, "cikkszámok");
            gomb.SetBinding(VisibilityProperty, new Binding(".")
            {
                Mode = BindingMode.OneWay,
                Converter = new TermekTablaCikkszamLathatosagKonverter(),
                ConverterParameter = "tobb"
            });
            gomb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            gomb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            gomb.SetValue(PaddingProperty, new Thickness(5, 0, 5, 0));
            gomb.SetValue(CursorProperty, Cursors.Hand);
            gomb.SetValue(ToolTipProperty, "Cikkszámok és beszállítók megjelenítése");
            // Each generated button sends its click to TermekCikkszamokGomb_Click.
            gomb.AddHandler(Button.ClickEvent, new RoutedEventHandler(TermekCikkszamokGomb_Click));
            grid.AppendChild(gomb);

            return new DataTemplate
            {
                VisualTree = grid
            };
        }
    }
}
