/*
 * Matches incoming NAV invoices to local procurement sources (rows of the "beszallitok" table) and
 * marks each invoice row with its source tax number, advance flag and recognised partner.
 * FrissitSzamlaJeloleseket compares a snapshot of the list sources, the store and the detail
 * revision to decide whether to re-mark every row or only the selected one. It calls
 * FrissitSzamlaJelleget for each row, then refreshes the cost markings or the source filter.
 * FrissitForrasFelismerest reports whether the invoice tax number identifies exactly one source.
 * ForrasKapcsolas_Click and UjForras_Click link an existing source or create a new one after
 * confirmation, re-checking a captured context after every modal or async step.
 * PotolBevetelezesiForrast writes the identified source into a receipt header and rolls the row
 * back if saving fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>
        /// Picks the detail record to read for the row. A stored detail is used when the store is
        /// new or the row's recorded revision differs from the store's. Failing that, the loaded
        /// invoice is used if it belongs to this selected row. Failing that, a stored detail that
        /// was never applied is used. For example, with a row revision of 3 and a store revision of
        /// 4, ujRészlet is true and the stored detail is read again. The recorded revision lets
        /// later calls skip rows that are already up to date.
        /// </summary>
        private void FrissitSzamlaJelleget(NavBejovoSzamlaListaSor row, bool ujTarolo)
        {
            try
            {
                NavBejovoSzamla? reszlet = null;
                // With no store, the revision counts as 0.
                var revizio = tarolo?.ReszletRevizioja(row.Kivonat) ?? 0;
                var ujRészlet = ujTarolo || row.ReszletJelolesRevizio != revizio;
                if (ujRészlet && tarolo?.VanReszlet(row.Kivonat) == true)
                {
                    reszlet = tarolo.Reszlet(row.Kivonat, false);
                }
                else if (szamla is not null &&
                         row.Kivonat.Bizonylatszam == szamla.Bizonylatszam &&
                         row.PartnerAdoszam == szamla.BeszallitoAdoszam &&
                         ReferenceEquals(szamlaLista.SelectedItem, row))
                {
                    // The in-memory invoice is used only when its document number and supplier tax
                    // number match the row and the row is the selected item. This keeps the
                    // invoice from a previous selection off a different row.
                    reszlet = szamla;
                }
                else if (!ujRészlet && !row.ReszletJelolesFrissitve && tarolo?.VanReszlet(row.Kivonat) == true)
                {
                    reszlet = tarolo.Reszlet(row.Kivonat, false);
                }
                // When the store is new and no detail was found, the old markings are cleared so
                // that values from the previous store do not survive. The revision is still
                // recorded.
                if (ujTarolo && reszlet is null)
                {
                    row.ForrasAdoszam = null;
                    row.ElolegJeloles = NavElolegJeloles.Nincs;
                    row.ReszletJelolesFrissitve = false;
                    row.ReszletJelolesRevizio = revizio;
                }
                if (reszlet is null)
                    return;
                row.ForrasAdoszam = reszlet.BeszallitoAzonositoAdoszam;
                // The advance marking is computed for the batch index of the row's summary.
                row.ElolegJeloles = NavElolegFelismero.Felismer(reszlet, row.Kivonat.KotegIndex);
                row.ReszletJelolesFrissitve = true;
                row.ReszletJelolesRevizio = revizio;
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A failed read leaves an empty string rather than null. NavSorAdoszama then
                // passes this empty value to Torzsszam instead of falling back to PartnerAdoszam.
                row.ForrasAdoszam = "";
            }
        }

        /// <summary>
        /// An invoice item is visible by default only when AktivFejlecDijTipusa returns null for
        /// it.
        /// </summary>
        private bool SzamlatetelAlapbolLathato(NavBejovoTetelSor sor) =>
            AktivFejlecDijTipusa(sor.Tetel) == null;

        /// <summary>
        /// A receipt item stays visible if it carries a NAV source document number, even when
        /// FejlecDij marks it.
        /// </summary>
        private static bool BevetelezesiTetelAlapbolLathato(BevetelezesTetelElem sor) =>
            sor.NavForrasBizonylatszam != null || !FejlecDij(sor);

        private void ElteroTetelszuro_Valtozott(object sender, RoutedEventArgs e)
        {
            // Does nothing while either list is null. The local items are reordered only when
            // FrissitElteroTetelszurot reports a change.
            if (tetelLista == null || bevetelezesTetelLista == null)
                return;

            var (navTetelek, helyiTetelek) = Tetelsorok();
            if (FrissitElteroTetelszurot(navTetelek, helyiTetelek))
                IgazitBevetelezesiTetelsorrendet(helyiTetelek);
        }
        /// <summary>
        /// This is the save callback for the DataSet. While it is null, ForrasParositasAkadaly does
        /// not offer to fill in a missing source, and PotolBevetelezesiForrast throws.
        /// </summary>
        internal Action<DataSet>? BevetelezesiForrasMentese { get; set; }

        private string NavForrasAdoszam => szamla?.BeszallitoAzonositoAdoszam ?? "";
        /// <summary>
        /// True only when all of the following hold: no NAV name lookup is running, the loaded
        /// invoice has a displayable supplier name, the tax number yields an 8-character core, no
        /// source has that tax number yet, and the loaded invoice matches the selected summary.
        /// </summary>
        private bool UjNavForrasLetrehozhato =>
            forrasAdozoKereses == null &&
            szamla is not null &&
            !string.IsNullOrWhiteSpace(NavBejovoTetelSor.NevetMegjelenit(szamla.BeszallitoNev)) &&
            BeszerzesiForrasAdoszamKezelo.Torzsszam(NavForrasAdoszam).Length == 8 &&
            BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam).Count == 0 &&
            szamlaLista.SelectedValue is LELTAR.NAV.NavSzamlaKivonat kivonat &&
            szamla.Bizonylatszam == kivonat.Bizonylatszam &&
            szamla.BeszallitoAdoszam == kivonat.PartnerAdoszam;

        private void FrissitSzamlaJeloleseket()
        {
            if (szamlaLista == null || beszallitoValaszto == null)
                return;

            // The snapshot tuple compares its members by value. A new ItemsSource object, another
            // store or a changed detail revision each make it differ from the stored snapshot.
            var bemenet = (szamlaLista.ItemsSource, beszallitoValaszto.ItemsSource,
                tarolo, tarolo?.ReszletRevizio ?? 0);
            var adatbemenetValtozott = szamlaJelolesBemenet != bemenet;
            var kivalasztott = szamlaLista.SelectedItem as NavBejovoSzamlaListaSor;
            // When only the selection or the loaded invoice changed, just the selected row is
            // re-marked below.
            var kivalasztottValtozott = kivalasztott != null && szamla != null &&
                (kivalasztottSzamlaJelolese.Sor != kivalasztott || kivalasztottSzamlaJelolese.Szamla != szamla);
            if (!adatbemenetValtozott && !kivalasztottValtozott)
                return;

            // On the first call the old snapshot is null, so any non-null store counts as new.
            var ujTarolo = szamlaJelolesBemenet?.Tarolo != tarolo;
            szamlaJelolesBemenet = bemenet;
            kivalasztottSzamlaJelolese = (kivalasztott, szamla);
            // Maps each 8-character core to a supplier, keeping a core only when every entry
            // sharing it has the same Id. For example, entries with core 12345678 and Ids 5 and 7
            // are dropped as ambiguous. Two entries that both have Id 5 are kept, and the first
            // entry is used.
            var forrasok = beszallitoValaszto.Items.OfType<BeszallitoAdat>().ToArray()
                .GroupBy(r => BeszerzesiForrasAdoszamKezelo.Torzsszam(r.Adoszam))
                .Where(g => g.Key.Length == 8 && g.Select(r => r.Id).Distinct().Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // The selected row is non-null here, because kivalasztottValtozott requires it.
            var jelolendoSorok = adatbemenetValtozott
                ? OsszesSzamlasor
                : new[] { kivalasztott! };

            bool besorolasValtozott = false, jelolesValtozott = false;
            foreach (var row in jelolendoSorok)
            {
                var korabbiKulcs = NavSorAdoszama(row);
                var korabbiForrasAdoszam = row.ForrasAdoszam;
                FrissitSzamlaJelleget(row, ujTarolo);
                var ujKulcs = NavSorAdoszama(row);
                // The grouping change is judged on the derived core, while the marking change is
                // judged on the raw ForrasAdoszam.
                besorolasValtozott |= korabbiKulcs != ujKulcs;
                jelolesValtozott |= korabbiForrasAdoszam != row.ForrasAdoszam;
                row.FelismertForras = forrasok.TryGetValue(ujKulcs, out var beszallito);
                row.PartnerRovidNev = beszallito?.RovidNev;
            }

            // The version number is increased so that code comparing it can see that rows moved
            // between partners.
            if (besorolasValtozott)
                szamlaBesorolasVerzio++;
            if (jelolesValtozott)
            {
                // When any marking changed, FrissitKoltsegJeloleseket takes over and the
                // source-filter refresh below is skipped.
                FrissitKoltsegJeloleseket(besorolasValtozott, true);
                return;
            }
            // The filter is reset with true only when the grouping changed while a partner filter
            // is active.
            if (adatbemenetValtozott || besorolasValtozott)
                FrissitForrasSzurot(besorolasValtozott && VanPartnerSzuro);
        }

        /// <summary>
        /// Returns the selected source id only if the NAV tax number finds exactly that one source.
        /// For example, a search result of [4] with selection 4 gives 4, while [4, 9] gives null.
        /// </summary>
        private int? AzonositottForras()
        {
            if (szamla == null || beszallitoValaszto?.SelectedValue is not int forrasId)
                return null;
            var talalatok = BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam);
            return talalatok.Count == 1 && talalatok[0] == forrasId ? forrasId : null;
        }

        /// <summary>
        /// Returns the first blocking message, or null when pairing can go ahead. The checks run in
        /// order: the loaded invoice must match the selected summary, a source must be identified,
        /// and the receipt must have a matching source. A non-voided receipt with no source yields
        /// null only when filling it in is allowed and a save callback exists. Even then, an open
        /// editor for that receipt blocks it.
        /// </summary>
        private string? ForrasParositasAkadaly(bool hianyzoForrasPotolhato = false)
        {
            if (szamla == null || szamlaLista.SelectedValue is not LELTAR.NAV.NavSzamlaKivonat kivonat ||
                szamla.Bizonylatszam != kivonat.Bizonylatszam || szamla.BeszallitoAdoszam != kivonat.PartnerAdoszam)
                return "A NAV-számla részletei szükségesek a beszállító azonosításához.";
            if (AzonositottForras() is not int forrasId)
                return "Először kapcsold a NAV-beszállító adószámát a helyi beszerzési forráshoz.";

            if (!bevetelezesTetelForras.HasValue)
            {
                if (hianyzoForrasPotolhato && BevetelezesiForrasMentese != null &&
                    bevetelezesLista.SelectedItem is NavBevetelezesListaSor receipt &&
                    receipt.Bizonylat is { Ervenytelenitve: false })
                    return (BevetelezesiSzerkesztesNyitva?.Invoke(receipt.BevetelezesId) ?? false)
                        ? "A forrás átvétele előtt zárd be a bevételezés szerkesztőjét."
                        : null;
                return "A bevételezésen meg kell adni a beszerzési forrást.";
            }
            return bevetelezesTetelForras != forrasId
                ? "A NAV-beszállítóhoz kapcsolt forrás eltér a bevételezés forrásától."
                : null;
        }

        private void PotolBevetelezesiForrast(BevetelezesListaElem receipt, int forrasId)
        {
            // Identification is checked again right before writing, so a selection or sources
            // table that changed since the earlier check is refused.
            if (AzonositottForras() != forrasId)
                throw new InvalidOperationException("A NAV-beszállító forrása közben megváltozott.");
            PotolBevetelezesiForrast(adatbazis, receipt, forrasId, BevetelezesiForrasMentese, BevetelezesiSzerkesztesNyitva);
        }

        private static void PotolBevetelezesiForrast(DataSet db, BevetelezesListaElem receipt, int forrasId,
            Action<DataSet>? mentes, Func<int, bool>? szerkesztesNyitva)
        {
            var receipts = db.Tables["bevetelezesek"]!;
            var row = receipts.Rows.Find(receipt.BevetelezesId);
            // Refuses when the receipt row is missing or deleted, or when the receipts table has
            // other pending changes that the save would also persist. It also refuses when
            // modositva differs from the listed value, where a null value compares as DateTime's
            // default.
            if (row is null || row.RowState is DataRowState.Detached or DataRowState.Deleted ||
                receipts.GetChanges() != null || row.Field<DateTime?>("modositva").GetValueOrDefault() != receipt.Modositva)
                throw new InvalidOperationException("A bevételezés közben megváltozott, vagy más mentetlen fejlécadat van.");
            // If the receipt already has a source, the same id makes the call a no-op and a
            // different id throws.
            if (!row.IsNull("beszallito_id"))
            {
                if (row.Field<int>("beszallito_id") != forrasId)
                    throw new InvalidOperationException("A bevételezésnek már másik beszerzési forrása van.");
                return;
            }
            if (receipt.Ervenytelenitve || mentes == null || szerkesztesNyitva?.Invoke(receipt.BevetelezesId) == true)
                throw new InvalidOperationException("A felismert forrás most nem vehető át a bevételezésre.");
            var szamlaszam = BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(receipt.Szamlaszam);
            // The duplicate invoice number check runs only when the cleaned number is not empty.
            if (szamlaszam.Length > 0)
            {
                var utkozes = BevetelezesFejlecEllenorzesKezelo.KeresUtkozest(receipts, forrasId, szamlaszam, receipt.BevetelezesId);
                if (utkozes != null)
                    throw new InvalidOperationException(utkozes.Uzenet);
            }
            // Sets the source and the timestamp, then saves. Since the table had no other pending
            // changes, RejectChanges on failure restores the row's state from before the call, and
            // the exception is rethrown.
            try
            {
                row["beszallito_id"] = forrasId;
                row["modositva"] = DateTime.Now;
                mentes(db);
            }
            catch
            {
                if (row.RowState == DataRowState.Modified)
                    row.RejectChanges();
                throw;
            }
        }

        /// <summary>
        /// Searches by tax number first and falls back to the name suggestion only when nothing
        /// matches. The selection is set only for a single result and cleared otherwise.
        /// </summary>
        private void ValasztForrasJavaslatot()
        {
            var talalatok = BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam);
            if (talalatok.Count == 0)
                talalatok = BeszerzesiForrasAdoszamKezelo.Javaslat(adatbazis, szamla?.BeszallitoNev);
            beszallitoValaszto.SelectedValue = talalatok.Count == 1 ? talalatok[0] : null;
            FrissitForrasFelismerest();
        }

        private void FrissitForrasFelismerest()
        {
            if (navBeszallitoAdat == null)
                return;
            navBeszallitoAdat.Text = szamla == null
                ? ""
                : $"NAV: {NavBejovoTetelSor.NevetMegjelenit(szamla.BeszallitoNev)} · {NavForrasAdoszam}";
            // Tax-number search needs an 8-character core. Without one, the status text stays
            // empty.
            var keresheto = szamla != null && BeszerzesiForrasAdoszamKezelo.Torzsszam(NavForrasAdoszam).Length == 8;
            IReadOnlyList<int> matches = keresheto
                ? BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam)
                : Array.Empty<int>();
            var matched = matches.Count == 1
                ? beszallitoValaszto.Items.OfType<BeszallitoAdat>()
                    .FirstOrDefault(r => r.Id == matches[0])?.Nev
                : null;
            // The NAV name and tax text is shown only when an invoice is loaded but no source
            // matched it.
            navBeszallitoAdat.Visibility = szamla != null && matched == null ? Visibility.Visible : Visibility.Collapsed;
            // The status text is chosen in this order: exact match, several tax matches, a single
            // name suggestion, then no match.
            forrasFelismeres.Text = !keresheto ? ""
                : matched != null ? $"Adószám alapján azonosítva."
                : matches.Count > 1 ? "Több adószámegyezés; válassz forrást."
                : BeszerzesiForrasAdoszamKezelo.Javaslat(adatbazis, szamla!.BeszallitoNev).Count == 1
                    ? "Név alapján javasolt; jóváhagyásra vár."
                    : "Nincs felismert forrás.";
            // A running NAV lookup overrides every other status text.
            if (forrasAdozoKereses != null)
                forrasFelismeres.Text = "Beszállító teljes nevének lekérése a NAV-tól…";
            // Linking is enabled when no lookup is running, the tax number is searchable, a source
            // is selected and that source is not already identified.
            forrasKapcsolasGomb.IsEnabled = forrasAdozoKereses == null && keresheto
                && beszallitoValaszto.SelectedValue is int && !AzonositottForras().HasValue;
            ujForrasGomb.IsEnabled = UjNavForrasLetrehozhato;
        }

        /// <summary>
        /// A JSON snapshot of the id, name and tax number of live source rows. Any edit or
        /// reordering of the table changes the string, and the click handlers use this to detect
        /// changes.
        /// </summary>
        private string ForrasAllapot()
            => JsonSerializer.Serialize(adatbazis.Tables["beszallitok"]!.Rows.Cast<DataRow>()
            .Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted))
            .Select(r => new[] { Convert.ToString(r["beszallito_id"]), Convert.ToString(r["beszallito_nev"]), Convert.ToString(r["adoszam"]) })
            .ToArray());

        /// <summary>
        /// Asks for confirmation only when the tax core already belongs to other sources or the
        /// selected source had a non-empty tax number with a different core. Otherwise it returns
        /// true without asking. No is the default answer.
        /// </summary>
        private bool JovahagyForrasCseret(int? selected, string newName, string tax)
        {
            var root = BeszerzesiForrasAdoszamKezelo.Torzsszam(tax);
            var tablak = adatbazis.Tables["beszallitok"]!.Rows.Cast<DataRow>()
                .Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted)).ToArray();
            var kezelt = tablak.Where(r => !(selected is { } id && Convert.ToInt32(r["beszallito_id"]) == id)
                && BeszerzesiForrasAdoszamKezelo.Torzsszam(Convert.ToString(r["adoszam"])) == root).ToArray();
            var elozo = selected is { } selectedId
                ? tablak.FirstOrDefault(r => Convert.ToInt32(r["beszallito_id"]) == selectedId) : null;
            var adoszamAtvalt = elozo is not null &&
                !string.IsNullOrWhiteSpace(Convert.ToString(elozo["adoszam"])) &&
                BeszerzesiForrasAdoszamKezelo.Torzsszam(Convert.ToString(elozo["adoszam"])) != root;
            if (kezelt.Length == 0 && !adoszamAtvalt)
                return true;
            var uzenet = (kezelt.Length == 0
                ? "" : $"Az adószám jelenlegi forrása: {string.Join(", ", kezelt.Select(r => Convert.ToString(r["beszallito_nev"])))}.\n")
                + (adoszamAtvalt ? $"A választott forrás korábbi adószáma: {Convert.ToString(elozo!["adoszam"])}.\n" : "")
                + $"Kapcsolod a(z) {tax} adószámot ehhez a forráshoz: {newName}?";
            // The dialog is owned by the hosting window when there is one.
            var result = Window.GetWindow(this) is { } owner
                ? HangtalanMessageBox.Show(owner, uzenet, "Beszerzési forrás kapcsolása",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                : HangtalanMessageBox.Show(uzenet, "Beszerzési forrás kapcsolása",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            return result == MessageBoxResult.Yes;
        }

        private async void ForrasKapcsolas_Click(object sender, RoutedEventArgs e)
        {
            // forrasAdozoKereses also serves as the busy flag, so only one lookup runs at a time.
            if (bezarva || forrasAdozoKereses != null)
                return;
            string? hiba = null;
            try
            {
                EllenorizAdatbazisCseret(false);
                if (szamla == null || beszallitoValaszto.SelectedItem is not BeszallitoAdat selected)
                    return;
                var db = adatbazis;
                var invoice = szamla;
                var environment = Kornyezet;
                var tax = NavForrasAdoszam;
                var state = ForrasAllapot();
                // Aktualis checks that the captured database, invoice, environment, selected item
                // and sources snapshot are all still current.
                bool Aktualis() => ReferenceEquals(db, forras()) && ReferenceEquals(invoice, szamla)
                    && environment == Kornyezet && Equals(selected, beszallitoValaszto.SelectedItem)
                    && state == ForrasAllapot();
                if (!JovahagyForrasCseret(selected.Id, selected.Nev, tax))
                    return;
                // A párbeszéd modális; a NAV-kérés és a mentés előtt a választott szám mellett
                // még az eredeti számlának, adatbázisnak, környezetnek és forráslistának is aktuálisnak kell maradnia.
                if (!Aktualis())
                    throw new InvalidOperationException("A számla vagy a beszerzési forrás közben megváltozott. Válaszd ki újra.");

                // The token source is stored in the field so the UI shows the busy state. It is
                // disposed when the try block ends, before finally clears the field.
                using var kérés = new CancellationTokenSource();
                forrasAdozoKereses = kérés;
                FrissitForrasFelismerest();
                var valasz = await ForrasAdozoLekerdezo(tax, environment, kérés.Token);
                // If anything changed during the await, the answer is discarded without a message.
                if (!Aktualis())
                    return;
                // The NAV answer must be valid, carry a full name and have the same core as the
                // requested tax number.
                if (valasz is not { Ervenyes: true } ||
                    string.IsNullOrWhiteSpace(valasz.TeljesNev) ||
                    BeszerzesiForrasAdoszamKezelo.Torzsszam(valasz.Adoszam) != BeszerzesiForrasAdoszamKezelo.Torzsszam(tax))
                    throw new InvalidOperationException("A NAV nem igazolta a megadott adószámhoz tartozó teljes nevet.");

                BeszerzesiForrasAdoszamKezelo.KapcsolEsMent(db, selected.Id, tax,
                    () => ujForrasMentese(db), valasz.TeljesNev);
                FrissitBeszallitokat();
            }
            catch (Exception ex) { hiba = "A kapcsolás nem sikerült: " + ex.Message; }
            finally
            {
                // Clears the busy state and refreshes the UI unless the view is closed. The error
                // text is written after the refresh so that FrissitForrasFelismerest does not
                // overwrite it.
                forrasAdozoKereses = null;
                if (!bezarva)
                {
                    FrissitForrasFelismerest();
                    FrissitKoteseket();
                    if (hiba != null)
                        forrasFelismeres.Text = hiba;
                }
            }
        }

        private void UjForras_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EllenorizAdatbazisCseret(false);
                if (!UjNavForrasLetrehozhato)
                    return;
                var db = adatbazis;
                var invoice = szamla!;
                var environment = Kornyezet;
                var selectedBeforeName = beszallitoValaszto.SelectedValue;
                var tax = NavForrasAdoszam;
                var state = ForrasAllapot();
                var name = NavBejovoTetelSor.NevetMegjelenit(invoice.BeszallitoNev);
                bool Aktualis() => ReferenceEquals(db, forras()) && ReferenceEquals(invoice, szamla)
                    && environment == Kornyezet && Equals(selectedBeforeName, beszallitoValaszto.SelectedValue)
                    && state == ForrasAllapot();
                // The context is checked both before and after the modal dialog. Here the
                // selection is compared by SelectedValue.
                if (!Aktualis())
                    throw new InvalidOperationException("A számla vagy az adatbázis közben megváltozott.");
                if (!JovahagyForrasCseret(null, name, tax))
                    return;
                if (!Aktualis())
                    throw new InvalidOperationException("A számla vagy a forrás közben megváltozott.");
                var ujId = BeszerzesiForrasAdoszamKezelo.UjForrasEsMent(db, name, tax,
                    () => ujForrasMentese(db));
                FrissitBeszallitokat();
                // The new source id is selected after the list is reloaded, so that it refers to a
                // loaded item.
                beszallitoValaszto.SelectedValue = ujId;
                FrissitForrasFelismerest();
                FrissitKoteseket();
            }
            catch (Exception ex)
            {
                // A failure shows its message in the status text and refreshes the bindings.
                forrasFelismeres.Text = "Az új forrás nem menthető: " + ex.Message;
                FrissitKoteseket();
            }
        }

        private bool VanPartnerSzuro => aktivForrasSzuro.Kulcs.Length != 0;
        private bool KoltsegSzuro { get; set; }
        /// <summary>
        /// Empty when ItemsSource is not a sequence of invoice rows.
        /// </summary>
        private IEnumerable<NavBejovoSzamlaListaSor> OsszesSzamlasor =>
            szamlaLista.ItemsSource as IEnumerable<NavBejovoSzamlaListaSor>
            ?? Array.Empty<NavBejovoSzamlaListaSor>();
        private IEnumerable<NavBevetelezesListaSor> OsszesBevetelezessor =>
            bevetelezesLista.ItemsSource as IEnumerable<NavBevetelezesListaSor>
            ?? Array.Empty<NavBevetelezesListaSor>();
        /// <summary>
        /// ForrasAdoszam takes precedence over PartnerAdoszam whenever it is not null.
        /// </summary>
        private static string NavSorAdoszama(NavBejovoSzamlaListaSor sor) =>
            BeszerzesiForrasAdoszamKezelo.Torzsszam(sor.ForrasAdoszam ?? sor.PartnerAdoszam);
        /// <summary>
        /// Returns the 8-character core from NavSorAdoszama, otherwise the core of PartnerAdoszam,
        /// otherwise a name key. For example, with neither core available and the name "Abc Kft",
        /// the key is "név:ABC KFT".
        /// </summary>
        private static string NavPartnerKulcs(NavBejovoSzamlaListaSor sor)
        {
            var adoszam = NavSorAdoszama(sor);
            if (adoszam.Length == 8)
                return adoszam;
            var torzsszam = BeszerzesiForrasAdoszamKezelo.Torzsszam(sor.PartnerAdoszam);
            return torzsszam.Length == 8 ? torzsszam : "név:" + sor.PartnerNev.ToUpperInvariant();
        }
        private bool KategoriaEgyezik(NavBejovoSzamlaListaSor sor) => KoltsegSzuro == sor.Koltsegszamla;
        private bool PartnerEgyezik(NavBejovoSzamlaListaSor sor) =>
            !VanPartnerSzuro || NavPartnerKulcs(sor) == aktivForrasSzuro.Kulcs;
        /// <summary>
        /// In work-sheet mode, only the invoice whose key equals munkalapNavKulcs passes. Otherwise
        /// the category, partner and pairing-level filters must all pass.
        /// </summary>
        private bool SzamlaEgyezik(object elem)
        {
            if (elem is not NavBejovoSzamlaListaSor sor)
                return false;
            return BevetelezesiMunkalapMod
                ? NavBejovoTarolo.SzamlaKulcs(sor.Kivonat) == munkalapNavKulcs
                : KategoriaEgyezik(sor) && PartnerEgyezik(sor) &&
                  ParositasEgyezik(sor.ElsoSzintenKapcsolt, sor.MasodikSzintenKapcsolt);
        }
    }
}
