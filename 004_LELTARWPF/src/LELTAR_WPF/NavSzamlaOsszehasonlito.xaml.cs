/*
 * Shows the local invoices of a loaded data set next to invoice extracts fetched from NAV for a
 * chosen date range, and separately looks up the status of a NAV transaction by its id. Betolt
 * fills the local list and a default period. The date pickers, the NAV list query and the
 * single-invoice full-data query all end in FrissitHelyiSzamlaListat, which filters the local
 * invoices by period, passes both lists to the comparison helper, rebinds both grids and
 * recomputes the summary. The NAV list and full-data queries share one cancellation source, so
 * starting either cancels the other; transaction lookups have their own source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class NavSzamlaOsszehasonlito : UserControl
    {
        /// <summary>
        /// Cancellation source of the running NAV list or full-data query, null when none runs; the
        /// selection handler treats a non-null value as a running query. Each query checks it by
        /// reference in its finally block, so a query that was superseded leaves the newer query's
        /// source and control state alone.
        /// </summary>
        private CancellationTokenSource? _navKiolvasasMegszakitas;
        /// <summary>
        /// Same pattern as the NAV source, but only for the transaction status lookup, so the two
        /// kinds of query never cancel each other.
        /// </summary>
        private CancellationTokenSource? _tranzakcioLekerdezesMegszakitas;
        /// <summary>
        /// Environment of the last successful NAV list query; the full-data query fetches from this
        /// same environment, and while it is null that query cannot start.
        /// </summary>
        private NavKornyezet? _utolsoNavListaKornyezet;
        /// <summary>
        /// True only after a NAV list query completed for the current period; it selects the
        /// detailed summary and is passed to the comparison helper.
        /// </summary>
        private bool _navListaLekerdezve;
        /// <summary>
        /// Every local invoice of the loaded data set, unfiltered; the period filter is applied
        /// anew on each refresh.
        /// </summary>
        private List<BizonylatListaElem> _helyiSzamlak = new List<BizonylatListaElem>();
        /// <summary>
        /// Replaced by a new list after each successful list query; the full-data query swaps
        /// single elements in place.
        /// </summary>
        private List<NavKiolvasasListaElem> _navSzamlak = new List<NavKiolvasasListaElem>();

        public NavSzamlaOsszehasonlito()
        {
            InitializeComponent();
            // In the user edition both test-environment query buttons are hidden.
            if (LeltarProgramValtozatKezelo.Felhasznaloi)
            {
                tranzakcioTesztLekerdezesGomb.Visibility = Visibility.Collapsed;
                navTesztLekerdezesGomb.Visibility = Visibility.Collapsed;
            }

            // Unloading asks any running query to stop through its cancellation token.
            Unloaded += (_, __) =>
            {
                MegszakitNavLekerdezest();
                MegszakitTranzakcioLekerdezest();
            };
        }

        public event EventHandler? BezarasKerve;

        /// <summary>
        /// The NAV results are reset because they belonged to the previous data. The default period
        /// is only filled in when a picker is still empty.
        /// </summary>
        public void Betolt(System.Data.DataSet adatbazis)
        {
            _helyiSzamlak = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis, "szamla");
            _navSzamlak.Clear();
            _navListaLekerdezve = false;
            _utolsoNavListaKornyezet = null;
            navKiolvasasKornyezetText.Text = "NINCS LEKÉRDEZVE";
            BeallitAlapIdoszakot();
            FrissitHelyiSzamlaListat();
        }

        public void MegszakitNavLekerdezest()
        {
            _navKiolvasasMegszakitas?.Cancel();
        }

        private void MegszakitTranzakcioLekerdezest()
        {
            _tranzakcioLekerdezesMegszakitas?.Cancel();
        }

        /// <summary>
        /// A period the user already set is kept; this only runs when either picker is empty.
        /// Otherwise the end is the latest local invoice date, or today when there are none, and
        /// the start is 34 days earlier but no earlier than the oldest local invoice. Example:
        /// latest invoice on day 100 and oldest on day 80 gives a start of day 66, clamped to day
        /// 80. Setting the pickers raises their change handler, which refreshes the lists.
        /// </summary>
        private void BeallitAlapIdoszakot()
        {
            if (navDatumTolPicker.SelectedDate.HasValue && navDatumIgPicker.SelectedDate.HasValue)
                return;

            DateTime zaroDatum = _helyiSzamlak.Count == 0
                ? DateTime.Today
                : _helyiSzamlak.Max(elem => elem.Datum).Date;

            DateTime kezdoDatum = zaroDatum.AddDays(-34);
            if (_helyiSzamlak.Count > 0)
            {
                DateTime legkorabbiHelyiDatum = _helyiSzamlak.Min(elem => elem.Datum).Date;
                if (kezdoDatum < legkorabbiHelyiDatum)
                    kezdoDatum = legkorabbiHelyiDatum;
            }

            navDatumTolPicker.SelectedDate = kezdoDatum;
            navDatumIgPicker.SelectedDate = zaroDatum;
        }

        /// <summary>
        /// The null guard covers calls made before the named grids exist. Any period change
        /// discards the NAV list, because it was fetched for the old range and would be compared
        /// against the wrong invoices.
        /// </summary>
        private void NavDatumTartomany_Valtozott(object? sender, SelectionChangedEventArgs e)
        {
            if (navKiolvasasGrid == null || navKiolvasasUresText == null)
                return;

            navKiolvasasGrid.ItemsSource = null;
            _navSzamlak.Clear();
            _navListaLekerdezve = false;
            _utolsoNavListaKornyezet = null;
            navKiolvasasKornyezetText.Text = "NINCS LEKÉRDEZVE";
            navKiolvasasUresText.Text = "Az időszak megváltozott. Indítsd el a NAV lekérését.";
            navKiolvasasUresText.Visibility = Visibility.Visible;
            navKiolvasasAllapotText.Text = "Csak olvasás: ez a nézet nem párosít és nem módosít számlaállapotot.";
            FrissitHelyiSzamlaListat();
        }

        /// <summary>
        /// Both bounds are inclusive and compared by date only; a picker without a value leaves
        /// that side open. The result is ordered newest first, with ties broken by document number
        /// descending.
        /// </summary>
        private void FrissitHelyiSzamlaListat()
        {
            if (helyiSzamlaGrid == null)
                return;

            DateTime? datumTol = navDatumTolPicker?.SelectedDate?.Date;
            DateTime? datumIg = navDatumIgPicker?.SelectedDate?.Date;

            List<BizonylatListaElem> helyiLista = _helyiSzamlak
                .Where(elem => !datumTol.HasValue || elem.Datum.Date >= datumTol.Value)
                .Where(elem => !datumIg.HasValue || elem.Datum.Date <= datumIg.Value)
                .OrderByDescending(elem => elem.Datum)
                .ThenByDescending(elem => elem.Bizonylatszam)
                .ToList();

            // The comparison helper gets both lists and the queried flag before either grid is
            // rebound.
            NavSzamlaOsszehasonlitasKezelo.Frissit(_navSzamlak, helyiLista, _navListaLekerdezve);

            // Clearing ItemsSource first makes the grid re-read the list, because assigning the
            // same list reference again would not change the property.
            navKiolvasasGrid.ItemsSource = null;
            navKiolvasasGrid.ItemsSource = _navSzamlak;
            helyiSzamlaGrid.ItemsSource = helyiLista;
            helyiSzamlaDarabText.Text = "(" + helyiLista.Count + " db)";
            helyiSzamlaUresText.Visibility = helyiLista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            FrissitOsszesitest(helyiLista);
        }

        /// <summary>
        /// Counts are taken from each element's status text, and both match texts count as matches.
        /// Multiple matches are summed over both sides, while the NAV-only count reads only the NAV
        /// list and the other counts read only the local list. The detailed line appears only after
        /// a NAV list query.
        /// </summary>
        private void FrissitOsszesitest(IReadOnlyCollection<BizonylatListaElem> helyiLista)
        {
            int egyezo = helyiLista.Count(elem => elem.EgyeztetesiAllapot == "EGYEZIK"
                || elem.EgyeztetesiAllapot == "EGYEZIK (KIVONAT)");
            int elteroMezo = helyiLista.Count(elem => elem.EgyeztetesiAllapot == "ELTÉRŐ ADAT");
            int csakHelyi = helyiLista.Count(elem => elem.EgyeztetesiAllapot == "CSAK HELYBEN");
            int csakNav = _navSzamlak.Count(elem => elem.EgyeztetesiAllapot == "CSAK A NAV-NÁL");
            int tobbszoros = helyiLista.Count(elem => elem.EgyeztetesiAllapot == "TÖBBSZÖRÖS TALÁLAT")
                + _navSzamlak.Count(elem => elem.EgyeztetesiAllapot == "TÖBBSZÖRÖS TALÁLAT");

            osszesitoText.Text = _navListaLekerdezve
                ? "(" + _navSzamlak.Count + " NAV / " + helyiLista.Count + " helyi)"
                : "(" + helyiLista.Count + " helyi)";

            egyeztetesOsszesitoText.Text = _navListaLekerdezve
                ? "Egyezik: " + egyezo + " · Eltérő adat: " + elteroMezo + " · Csak helyben: " + csakHelyi
                    + " · Csak a NAV-nál: " + csakNav + " · Többszörös találat: " + tobbszoros
                : "A NAV-lista még nincs lekérdezve.";
        }

        private async void NavTesztLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            await LekerdezNavSzamlaListatAsync(NavKornyezet.Teszt);
        }

        private async void NavElesLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            await LekerdezNavSzamlaListatAsync(NavKornyezet.Eles);
        }

        /// <summary>
        /// An end date before the start date stops the query with a message. Clearing the old NAV
        /// list and refreshing before the call keeps the local grid from showing a stale comparison
        /// while the query waits.
        /// </summary>
        private async Task LekerdezNavSzamlaListatAsync(NavKornyezet kornyezet)
        {
            if (!navDatumTolPicker.SelectedDate.HasValue || !navDatumIgPicker.SelectedDate.HasValue)
            {
                navKiolvasasAllapotText.Text = "A NAV lekéréséhez add meg a kezdő- és záródátumot.";
                return;
            }

            DateTime idoszakTol = navDatumTolPicker.SelectedDate.Value.Date;
            DateTime idoszakIg = navDatumIgPicker.SelectedDate.Value.Date;
            if (idoszakIg < idoszakTol)
            {
                navKiolvasasAllapotText.Text = "A záródátum nem lehet korábbi a kezdődátumnál.";
                return;
            }

            // Cancels any running NAV query before this one installs its own source.
            MegszakitNavLekerdezest();
            var megszakitas = new CancellationTokenSource();
            _navKiolvasasMegszakitas = megszakitas;
            BeallitLekerdezesiVezerloket(true);
            navKiolvasasGrid.ItemsSource = null;
            _navSzamlak.Clear();
            _navListaLekerdezve = false;
            _utolsoNavListaKornyezet = null;
            FrissitHelyiSzamlaListat();
            navKiolvasasUresText.Text = "NAV-adatok lekérése folyamatban…";
            navKiolvasasUresText.Visibility = Visibility.Visible;
            navKiolvasasKornyezetText.Text = KornyezetFelirat(kornyezet);

            try
            {
                // The progress callback writes the step number, step count and sub-period into the
                // status line. The yield delegate lets the query hand control back to the
                // dispatcher.
                IReadOnlyList<NavSzamlaKivonat> navSzamlak = await NavKiolvasasKezelo.LekerdezAsync(
                    idoszakTol,
                    idoszakIg,
                    kornyezet,
                    (sorszam, darab, idoszak) => navKiolvasasAllapotText.Text =
                        "NAV-időszak lekérése: " + sorszam + "/" + darab + " ("
                        + idoszak.DatumTol.ToString("yyyy:MM:dd") + "–" + idoszak.DatumIg.ToString("yyyy:MM:dd") + ")",
                    AtengediNavKiolvasasKozbenAFeluletetAsync,
                    megszakitas.Token);

                // The new list replaces the field, and the following refresh binds it to the grid.
                _navSzamlak = navSzamlak.Select(kivonat => new NavKiolvasasListaElem(kivonat)).ToList();
                _navListaLekerdezve = true;
                _utolsoNavListaKornyezet = kornyezet;
                navKiolvasasUresText.Text = "A NAV ebben az időszakban nem adott vissza kimenő számlát.";
                navKiolvasasUresText.Visibility = _navSzamlak.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                navKiolvasasAllapotText.Text = KornyezetFelirat(kornyezet) + " · " + _navSzamlak.Count + " NAV-számlakivonat beolvasva. Az egyeztetés csak kijelzés; adatmódosítás nem történt.";
                FrissitHelyiSzamlaListat();
            }
            catch (OperationCanceledException)
            {
                navKiolvasasUresText.Text = "A NAV lekérését megszakítottad.";
                navKiolvasasUresText.Visibility = Visibility.Visible;
                navKiolvasasAllapotText.Text = "Megszakítva; párosítás vagy adatmódosítás nem történt.";
            }
            catch (Exception ex)
            {
                navKiolvasasUresText.Text = "A NAV-adatok lekérése nem sikerült.";
                navKiolvasasUresText.Visibility = Visibility.Visible;
                navKiolvasasAllapotText.Text = ex.Message;
            }
            finally
            {
                // Only the query whose source is still current disposes it and unlocks the
                // controls; a newer query owns both otherwise.
                if (ReferenceEquals(_navKiolvasasMegszakitas, megszakitas))
                {
                    _navKiolvasasMegszakitas.Dispose();
                    _navKiolvasasMegszakitas = null;
                    BeallitLekerdezesiVezerloket(false);
                }
            }
        }

        /// <summary>
        /// While a query runs, only the cancel button is enabled. The full-data button also needs a
        /// previous list environment and a selected NAV row.
        /// </summary>
        private void BeallitLekerdezesiVezerloket(bool lekerdezesFut)
        {
            navTesztLekerdezesGomb.IsEnabled = !lekerdezesFut;
            navElesLekerdezesGomb.IsEnabled = !lekerdezesFut;
            navLekerdezesMegszakitGomb.IsEnabled = lekerdezesFut;
            navDatumTolPicker.IsEnabled = !lekerdezesFut;
            navDatumIgPicker.IsEnabled = !lekerdezesFut;
            navTeljesAdatLekerdezesGomb.IsEnabled = !lekerdezesFut
                && _utolsoNavListaKornyezet.HasValue
                && navKiolvasasGrid.SelectedItem is NavKiolvasasListaElem;
        }

        /// <summary>
        /// Applies the same rule as BeallitLekerdezesiVezerloket, treating a non-null NAV
        /// cancellation source as a running query.
        /// </summary>
        private void NavKiolvasasGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (navTeljesAdatLekerdezesGomb == null)
                return;

            navTeljesAdatLekerdezesGomb.IsEnabled = _navKiolvasasMegszakitas == null
                && _utolsoNavListaKornyezet.HasValue
                && navKiolvasasGrid.SelectedItem is NavKiolvasasListaElem;
        }

        /// <summary>
        /// Fetches one invoice's full NAV data by its document number from the environment of the
        /// last list query. It shares the NAV cancellation source, so it cannot run alongside a
        /// list query.
        /// </summary>
        private async void NavTeljesAdatLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            if (!(navKiolvasasGrid.SelectedItem is NavKiolvasasListaElem kijeloltElem) || !_utolsoNavListaKornyezet.HasValue)
            {
                navKiolvasasAllapotText.Text = "A teljes NAV-adat lekéréséhez jelölj ki egy NAV-számlát.";
                return;
            }

            NavKornyezet kornyezet = _utolsoNavListaKornyezet.Value;
            MegszakitNavLekerdezest();
            var megszakitas = new CancellationTokenSource();
            _navKiolvasasMegszakitas = megszakitas;
            BeallitLekerdezesiVezerloket(true);
            navKiolvasasAllapotText.Text = KornyezetFelirat(kornyezet) + " · " + kijeloltElem.Bizonylatszam + " teljes NAV-adatának lekérése folyamatban…";

            try
            {
                NavSzamlaKivonat kivonat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(
                    kijeloltElem.Bizonylatszam,
                    kornyezet,
                    megszakitas.Token);

                var ujElem = new NavKiolvasasListaElem(kivonat);
                // When the selected element is no longer in the list, the new element is not
                // inserted and the list stays as it was.
                int index = _navSzamlak.IndexOf(kijeloltElem);
                if (index >= 0)
                    _navSzamlak[index] = ujElem;

                FrissitHelyiSzamlaListat();
                // The refresh rebinds the grid, so the new element is selected and scrolled to
                // afterwards.
                navKiolvasasGrid.SelectedItem = ujElem;
                navKiolvasasGrid.ScrollIntoView(ujElem);
                navKiolvasasAllapotText.Text = KornyezetFelirat(kornyezet) + " · " + kijeloltElem.Bizonylatszam + " teljes NAV-adata beolvasva; helyi adat nem változott.";
            }
            catch (OperationCanceledException)
            {
                navKiolvasasAllapotText.Text = "A teljes NAV-adat lekérdezése megszakadt.";
            }
            catch (Exception ex)
            {
                navKiolvasasAllapotText.Text = ex.Message;
            }
            finally
            {
                if (ReferenceEquals(_navKiolvasasMegszakitas, megszakitas))
                {
                    _navKiolvasasMegszakitas.Dispose();
                    _navKiolvasasMegszakitas = null;
                    BeallitLekerdezesiVezerloket(false);
                }
            }
        }

        private async void TranzakcioTesztLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            await LekerdezTranzakciotAsync(NavKornyezet.Teszt);
        }

        private async void TranzakcioElesLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            await LekerdezTranzakciotAsync(NavKornyezet.Eles);
        }

        /// <summary>
        /// The id is trimmed, and an empty id stops before any running lookup is cancelled. The
        /// copy button is enabled after a result or an error so either text can be copied, and
        /// disabled after a cancellation.
        /// </summary>
        private async Task LekerdezTranzakciotAsync(NavKornyezet kornyezet)
        {
            string transactionId = (tranzakcioIdTextBox.Text ?? "").Trim();
            if (transactionId.Length == 0)
            {
                tranzakcioEredmenyTextBox.Text = "A lekérdezéshez add meg a transactionId értékét.";
                tranzakcioEredmenyMasolasGomb.IsEnabled = false;
                return;
            }

            MegszakitTranzakcioLekerdezest();
            var megszakitas = new CancellationTokenSource();
            _tranzakcioLekerdezesMegszakitas = megszakitas;
            BeallitTranzakcioVezerloket(true);

            tranzakcioEredmenyTextBox.Text = KornyezetFelirat(kornyezet) + " NAV-tranzakció lekérdezése folyamatban…";

            try
            {
                NavTranzakcioVizsgalatEredmeny eredmeny = await NavTesztBekuldo.LekerdezTranzakcioStatusztAsync(
                    transactionId,
                    kornyezet,
                    megszakitas.Token);

                tranzakcioEredmenyTextBox.Text = KeszitTranzakcioEredmenySzoveget(eredmeny);
                tranzakcioEredmenyMasolasGomb.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                tranzakcioEredmenyTextBox.Text = "A tranzakció lekérdezése megszakadt.";
                tranzakcioEredmenyMasolasGomb.IsEnabled = false;
            }
            catch (Exception ex)
            {
                tranzakcioEredmenyTextBox.Text = KornyezetFelirat(kornyezet) + " lekérdezési hiba:\r\n" + ex.Message;
                tranzakcioEredmenyMasolasGomb.IsEnabled = true;
            }
            finally
            {
                if (ReferenceEquals(_tranzakcioLekerdezesMegszakitas, megszakitas))
                {
                    _tranzakcioLekerdezesMegszakitas.Dispose();
                    _tranzakcioLekerdezesMegszakitas = null;
                    BeallitTranzakcioVezerloket(false);
                }
            }
        }

        /// <summary>
        /// The copy button is only disabled when a lookup starts; when it finishes, the outcome
        /// branch sets it.
        /// </summary>
        private void BeallitTranzakcioVezerloket(bool lekerdezesFut)
        {
            tranzakcioIdTextBox.IsEnabled = !lekerdezesFut;
            tranzakcioTesztLekerdezesGomb.IsEnabled = !lekerdezesFut;
            tranzakcioElesLekerdezesGomb.IsEnabled = !lekerdezesFut;
            if (lekerdezesFut)
                tranzakcioEredmenyMasolasGomb.IsEnabled = false;
        }

        /// <summary>
        /// Builds a header line with the environment and id, then one line per processing result
        /// with its index and status, each validation message indented by two spaces. Example: one
        /// result without messages and one with two messages gives 1 + 1 + 1 + 2 = 5 lines. An
        /// empty result list gives a header plus one notice line.
        /// </summary>
        internal static string KeszitTranzakcioEredmenySzoveget(NavTranzakcioVizsgalatEredmeny eredmeny)
        {
            if (eredmeny == null)
                throw new ArgumentNullException(nameof(eredmeny));

            var sorok = new List<string>();
            sorok.Add(KornyezetFelirat(eredmeny.Kornyezet) + " · transactionId: " + eredmeny.TransactionId);

            if (eredmeny.FeldolgozasiEredmenyek.Count == 0)
            {
                sorok.Add("A NAV nem adott vissza processingResult elemet.");
            }
            else
            {
                foreach (NavTranzakcioFeldolgozasiEredmeny feldolgozas in eredmeny.FeldolgozasiEredmenyek)
                {
                    string statusz = feldolgozas.InvoiceStatus.Length == 0 ? "nincs invoiceStatus" : feldolgozas.InvoiceStatus;
                    sorok.Add("index " + feldolgozas.Index + " · " + statusz);

                    foreach (string uzenet in feldolgozas.ValidaciosUzenetek)
                        sorok.Add("  " + uzenet);
                }
            }

            return string.Join(Environment.NewLine, sorok);
        }

        /// <summary>
        /// Every environment other than Eles is labelled as test.
        /// </summary>
        private static string KornyezetFelirat(NavKornyezet kornyezet)
        {
            return kornyezet == NavKornyezet.Eles ? "ÉLES – CSAK LEKÉRDEZÉS" : "TESZT";
        }

        /// <summary>
        /// A clipboard failure is appended to the result text instead of being thrown.
        /// </summary>
        private void TranzakcioEredmenyMasolas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(tranzakcioEredmenyTextBox.Text ?? "");
            }
            catch (Exception ex)
            {
                tranzakcioEredmenyTextBox.Text += Environment.NewLine + "A másolás nem sikerült: " + ex.Message;
            }
        }

        private void NavLekerdezesMegszakit_Click(object sender, RoutedEventArgs e)
        {
            MegszakitNavLekerdezest();
        }

        /// <summary>
        /// Builds a tab-separated table with a ten-column header, then the NAV rows, then the local
        /// rows. NAV rows carry "NAV" as their source and their transactionId; local rows leave the
        /// last column empty.
        /// </summary>
        private void EgyeztetesMasolasa_Click(object sender, RoutedEventArgs e)
        {
            var sorok = new List<string>();
            sorok.Add("Oldal\tEgyeztetés\tBizonylatszám\tDátum\tPartner\tAdószám\tNettó\tBruttó\tForrás\ttransactionId");

            sorok.AddRange(_navSzamlak.Select(elem => string.Join("\t", new[]
            {
                "NAV",
                elem.EgyeztetesiAllapot,
                elem.Bizonylatszam,
                elem.KiallitasDatuma.ToString("yyyy-MM-dd"),
                elem.PartnerNev,
                elem.PartnerAdoszam,
                elem.NettoOsszegFelirat,
                elem.BruttoOsszegFelirat,
                "NAV",
                elem.TransactionId
            })));

            // Reads the grid's bound list, so only the period-filtered local invoices are copied;
            // an unbound grid yields no local rows.
            var helyiLista = helyiSzamlaGrid.ItemsSource as IEnumerable<BizonylatListaElem> ?? Enumerable.Empty<BizonylatListaElem>();
            sorok.AddRange(helyiLista.Select(elem => string.Join("\t", new[]
            {
                "HELYI",
                elem.EgyeztetesiAllapot,
                elem.Bizonylatszam,
                elem.Datum.ToString("yyyy-MM-dd"),
                elem.PartnerNev,
                elem.PartnerAdoszam,
                elem.NettoVegosszegFelirat,
                elem.BruttoVegosszegFelirat,
                elem.AdatForrasFelirat,
                ""
            })));

            try
            {
                Clipboard.SetText(string.Join(Environment.NewLine, sorok));
                // Success adds a note to the summary and a failure replaces the summary; the next
                // refresh rewrites it in both cases.
                egyeztetesOsszesitoText.Text += " · Az egyeztetés a vágólapra került.";
            }
            catch (Exception ex)
            {
                egyeztetesOsszesitoText.Text = "A másolás nem sikerült: " + ex.Message;
            }
        }

        /// <summary>
        /// Awaited on the UI thread, Task.Yield posts the continuation back to the dispatcher, so
        /// pending input and rendering run before the query continues.
        /// </summary>
        private static async Task AtengediNavKiolvasasKozbenAFeluletetAsync()
        {
            await Task.Yield();
        }

        /// <summary>
        /// Both queries are cancelled before BezarasKerve is raised; the host decides what closing
        /// does.
        /// </summary>
        private void Bezaras_Click(object sender, RoutedEventArgs e)
        {
            MegszakitNavLekerdezest();
            MegszakitTranzakcioLekerdezest();
            BezarasKerve?.Invoke(this, EventArgs.Empty);
        }
    }
}
