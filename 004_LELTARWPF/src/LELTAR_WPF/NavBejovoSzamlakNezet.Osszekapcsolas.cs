/*
 * Links the selected receipt to the selected NAV invoice and removes such links. It recomputes
 * which invoice items pair with which receipt items and keeps the invoice and receipt grid
 * selections in step with saved links. It also saves pending item edits before the selection moves
 * away. Most methods share view state: the selected rows of the two lists, the loaded link set
 * (kapcsolatok), the pending-selection id (varoBevetelezesId) and the pending price save
 * (arraVaroMentes). After each link, unlink or identifier change, FrissitTetelEgyezeseket rebuilds
 * the item pairing and refreshes the dependent marks and buttons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Builds a read-only item from a receipt row. The "Nettó/ÁFA/Bruttó érték" totals are
        /// copied as frozen values instead of being recomputed. The FAD flag becomes the text "FAD"
        /// or an empty string. The source key is empty when the row has no valid NAV source.
        /// Field&lt;int&gt;/Field&lt;decimal&gt; throw on DBNull, so those columns must be filled.
        /// </summary>
        static BevetelezesTetelElem JavitasiElonezet(DataRow sor,
            int? potoltSorszam = null, int? javitottIndex = null) => new()
        {
            NavPotoltSorszam = potoltSorszam,
            NavJavitottIndex = javitottIndex,
            NavForrasKulcs = BevetelezesNavForras.Ervenyes(sor)?.Kulcs ?? "",
            TermekId = sor.Field<int>("termek_id"),
            TermekNev = sor.Field<string>("Termék"),
            Me = sor.Field<string>("Mértékegység"),
            ElozoNettoBeszerzesiAr = sor.Field<decimal?>("Korábbi nettó beszerzési ár"),
            KorabbiBruttoEladasiAr = sor.Field<decimal?>("Régi bruttó eladási ár"),
            Mennyiseg = sor.Field<decimal>(BevetelezesiMennyisegOszlop),
            NettoEgysegar = sor.Field<decimal>(BevetelezesiNettoArOszlop),
            UjBruttoEladasiAr = sor.Field<decimal?>(BevetelezesiUjArOszlop),
            Afa = sor.Field<decimal>("Áfa"),
            AfaJelleg = sor.Field<bool>("FAD") ? "FAD" : "",
            BefagyasztottNettoErtek = sor.Field<decimal>("Nettó érték"),
            BefagyasztottAfaErtek = sor.Field<decimal>("ÁFA érték"),
            BefagyasztottBruttoErtek = sor.Field<decimal>("Bruttó érték")
        };

        /// <summary>
        /// Returns the product's original article codes that apply to the given supplier. Codes
        /// with no supplier count for every supplier. Values are trimmed, blanks are dropped, and
        /// duplicates are removed case-insensitively, so " AB1" and "ab1" yield a single "AB1".
        /// </summary>
        private IReadOnlyList<string> BevetelezesiForrasCikkszamok(int termekId, int? forrasId)
        {
            // Without a source id no supplier can be matched, so no codes are returned.
            if (forrasId is not { } beszallitoId)
                return Array.Empty<string>();
            return TermekCikkszamKezelo.CikkszamSorok(adatbazis, termekId)
                .Where(c => c.IsNull("beszallito_id") || c.Field<int?>("beszallito_id") == beszallitoId)
                .Select(c => c.Field<string>("eredeti_cikkszam")?.Trim())
                .Where(c => !String.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Reloads the article codes and barcodes of one product and pushes them into every receipt
        /// row of that product that is visible in the base view. It then re-runs the item pairing
        /// so the marks reflect the new identifiers.
        /// </summary>
        private void FrissitBevetelezesiTermekAzonositokat(int termekId)
        {
            var forrasCikkszamok = BevetelezesiForrasCikkszamok(
                termekId, bevetelezesTetelForras);
            // The barcode lookup takes a set of product ids; here it holds only this one, and a
            // missing entry falls back to an empty list.
            var vonalkodok = NavBejovoVonalkodFelismero.TermekVonalkodok(
                adatbazis, new HashSet<int> { termekId });
            foreach (var t in Tetelsorok().Jobb.Where(t =>
                t.TermekId == termekId && BevetelezesiTetelAlapbolLathato(t)))
            {
                t.FrissitNavAzonositokat(forrasCikkszamok,
                    vonalkodok.GetValueOrDefault(termekId) ?? Array.Empty<string>(),
                    TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, termekId));
            }
            FrissitTetelEgyezeseket();
        }

        /// <summary>
        /// Recomputes the invoice-to-receipt item pairs and then refreshes every view that depends
        /// on them. It does nothing until both item grids exist.
        /// </summary>
        private void FrissitTetelEgyezeseket()
        {
            if (tetelLista == null || bevetelezesTetelLista == null)
                return;
            var (bal, jobb) = Tetelsorok();
            var forrasok = BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam);
            NavBevetelezesKapcsolat kapcsolat = AktivElsoSzint();
            // Skipped items come only from the active first-level link; with no link, nothing
            // counts as skipped.
            NavKihagyottTetel[] kihagyottak = kapcsolat?.KihagyottTetelek
                ?? Array.Empty<NavKihagyottTetel>();
            foreach (NavBejovoTetelSor sor in bal)
            {
                // Each invoice row is flagged when its skip key equals any skipped entry stored on
                // the link.
                sor.JelolKihagyast(kihagyottak.Any(k =>
                    k == NavMasodikSzintKezelo.Kihagyas(sor.Tetel)));
            }
            // The source counts as the same only when the invoice's tax number resolves to exactly
            // one purchase source and that source is the receipt's source.
            bool azonosForras = forrasok.Count == 1
                && forrasok[0] == bevetelezesTetelForras;
            // Prices are compared only for a single resolved source, a receipt with a source, and
            // an invoice in HUF whose category is NORMAL or AGGREGATE.
            bool arOsszevetheto = forrasok.Count == 1 && bevetelezesTetelForras is not null
                && szamla is { Penznem: "HUF" } &&
                szamla.Kategoria is "NORMAL" or "AGGREGATE";
            // Skipped indices are taken over only for a closed, non-voided receipt with a link and
            // both flags true; otherwise they are null. For historical HUF invoices the receipt
            // rows are passed as well.
            int[] kihagyottIndexek = azonosForras && arOsszevetheto
                && kapcsolat != null
                && bevetelezesLista.SelectedItem is NavBevetelezesListaSor aktualisBizonylatSor
                && aktualisBizonylatSor.Bizonylat is { Lezart: true, Ervenytelenitve: false }
                    ? NavMasodikSzintKezelo.KihagyottIndexek(bal, kihagyottak,
                        NavMasodikSzintKezelo.TortenetiHuf(szamla) ? jobb : null)
                : null;
            // In single-list mode with an open receipt selected, skipped invoice rows are left out
            // before pairing. Each pair's Bal index is then mapped back to the full list. Example:
            // 5 invoice rows with 1 and 3 skipped give marad = [0, 2, 4], so a pair with Bal = 1
            // becomes Bal = 2. Bal = -1, meaning no invoice row, is kept as is.
            if (EgylistasNavBevetelezes && NyitottBevetelezesKijelolve && kihagyottak.Length > 0
                && NavMasodikSzintKezelo.KihagyottIndexek(bal, kihagyottak) is { } kihagyottBalIndexek)
            {
                int[] marad = Enumerable.Range(0, bal.Length)
                    .Except(kihagyottBalIndexek).ToArray();
                tetelParok = NavTetelParosito.Parok(
                    marad.Select(i => bal[i]).ToArray(), jobb, azonosForras, arOsszevetheto, [])
                        .Select(p => p with { Bal = p.Bal == -1 ? p.Bal : marad[p.Bal] }).ToArray();
            }
            else tetelParok = kapcsolat?.TortenetiForrasId is { } tortenetiForrasId
                && kapcsolat.MasodikSzintMentve
                && AzonositottForras() == tortenetiForrasId
                    ? NavTetelParosito.IgazoltTortenetiBizonylatParok(szamla, bal, jobb)
                        ?? NavTetelParosito.Egyeztet(szamla, (szamlaLista.SelectedValue as NavSzamlaKivonat)?.KotegIndex,
                            bal, jobb, azonosForras, arOsszevetheto, kapcsolat, kihagyottIndexek!)
                    : NavTetelParosito.Egyeztet(szamla, (szamlaLista.SelectedValue as NavSzamlaKivonat)?.KotegIndex,
                        bal, jobb, azonosForras, arOsszevetheto, kapcsolat, kihagyottIndexek!);
            // Marking must come first, because the later refreshes read the marks and the pairs it
            // sets.
            NavTetelParosito.Jelol(bal, jobb, tetelParok);
            FrissitMasodikSzintGombot(bal, jobb);
            FrissitElteroTetelszurot(bal, jobb);
            IgazitBevetelezesiTetelsorrendet(jobb);
            FrissitMunkalapParositasNezetet(true);
            FrissitParositasGombokat();
        }

        /// <summary>
        /// Resumes a deferred jump to a saved invoice pair. It runs only when the receipt that
        /// asked for it is still selected and the invoice list has rows.
        /// </summary>
        private void FolytatVaroSzamlaparKijelolest()
        {
            if (varoBevetelezesId != null && bevetelezesLista.SelectedItem is NavBevetelezesListaSor receipt
                && receipt.BevetelezesId == varoBevetelezesId
                && szamlaLista.Items.Count > 0)
                KijelolMentettSzamlapart();
        }

        /// <summary>
        /// Selects and centres the invoice that the selected receipt is linked to. The link must
        /// match both the receipt id and the receipt's current key, so a receipt changed since
        /// linking finds no link. The cost filter disables the jump.
        /// </summary>
        private void KijelolMentettSzamlapart()
        {
            if (KoltsegSzuro)
                return;
            if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor receipt)
            {
                FrissitParositasGombokat();
                return;
            }
            var link = kapcsolatok?.Kapcsolatok.FirstOrDefault(k =>
                k.BevetelezesId == receipt.BevetelezesId
                && k.BevetelezesKulcs
                    == NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat));
            // With no link, any pending jump and any running scroll are cancelled.
            if (link == null)
            {
                varoBevetelezesId = null;
                datumGorgeto?.Megszakit();
                FrissitParositasGombokat();
                return;
            }
            var invoice = szamlaLista.Items.OfType<NavBejovoSzamlaListaSor>().ToArray()
                .FirstOrDefault(r => NavBejovoTarolo.SzamlaKulcs(r.Kivonat)
                    == link.NavSzamlaKulcs);
            // The invoice is not in the visible rows. If it exists among all rows, a filter is
            // hiding it and no retry is queued. If it exists nowhere, the receipt id is remembered
            // so FolytatVaroSzamlaparKijelolest can retry when rows arrive.
            if (invoice == null)
            {
                bool jelenlevoSzures = OsszesSzamlasor.Any(r =>
                    NavBejovoTarolo.SzamlaKulcs(r.Kivonat) == link.NavSzamlaKulcs);
                if (!jelenlevoSzures)
                    varoBevetelezesId = receipt.BevetelezesId;
                FrissitParositasGombokat();
                parositasAllapot.Text += jelenlevoSzures
                    ? " A kapcsolt számlát az aktuális szűrés elrejti."
                    : " A mentett számlapár még nincs a helyi listában; megérkezésekor oda ugrunk.";
                return;
            }
            // The flag is raised only while the code selects the row itself. The finally block
            // resets it even if scrolling throws.
            bizonylatKijelolesSzinkron = true;
            try
            {
                (datumGorgeto ?? (datumGorgeto = new DataGridSorKozepreGorgeto(szamlaLista, false)))
                    .KijelolEsKozepreGorget(invoice);
            }
            finally
            {
                bizonylatKijelolesSzinkron = false;
            }
            // When the view is hidden, the id stays pending so the jump can be repeated later.
            varoBevetelezesId = IsVisible ? null : receipt.BevetelezesId;
            FrissitParositasGombokat();
        }

        /// <summary>
        /// Links the selected receipt to the selected invoice through the pairing store. On any
        /// failure the pairing is reloaded from the store and the status shows the error.
        /// </summary>
        private void Osszekapcsolas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EllenorizAdatbazisCseret(true);
                if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor bevetelezes
                    || szamlaLista.SelectedValue is not NavSzamlaKivonat szamla
                    || parositasTarolo == null || kapcsolatok == null)
                    throw new InvalidOperationException(
                        "Válassz számlát és bevételezést, betöltött kapcsolati tárral.");
                string akadaly = ForrasParositasAkadaly(true);
                if (akadaly != null)
                    throw new InvalidOperationException(akadaly);
                var meta = BevetelezesListaKezelo.KeszitMetaadatot(
                    adatbazis, bevetelezes.BevetelezesId);
                // The receipt metadata is re-read from the database, and its key must still equal
                // the listed receipt's key. This refuses links against an outdated row.
                if (meta == null || NavBevetelezesParositasTarolo.BevetelezesKulcs(meta)
                    != NavBevetelezesParositasTarolo.BevetelezesKulcs(bevetelezes.Bizonylat))
                    throw new InvalidOperationException("A bevételezés közben megváltozott. Nyisd meg újra a nézetet.");
                // A receipt without a supplier is linked with a callback that fills in its source
                // from the identified source. Afterwards the receipt list is refreshed.
                bool tortenetiPotlas = !meta.BeszallitoId.HasValue;
                // Manual tracking applies only in the unlinked filter, outside cost filtering and
                // worksheet mode. The new pair is remembered as the tracked manual link.
                bool keziKovetes = !KoltsegSzuro && !BevetelezesiMunkalapMod
                    && aktivParositasSzuro == NavParositasSzuro.Kotetlen;
                kapcsolatok = parositasTarolo.Kot(kapcsolatok, meta, szamla,
                    tortenetiPotlas ? () => PotolBevetelezesiForrast(meta, AzonositottForras()!.Value) : null);
                if (keziKovetes)
                    kovetettKeziKapcsolat = (parositasTarolo, meta.BevetelezesId,
                        NavBejovoTarolo.SzamlaKulcs(szamla));
                if (tortenetiPotlas)
                {
                    FrissitBevetelezesListat();
                    mentestKovetoFrissites?.Invoke();
                }
                else if (KijeloltParhozVanPiszkozat)
                    FrissitBevetelezesTeteleket();
                string masodikSzintAllapot = null;
                // A failed second-level check only adds its message to the status; it does not
                // undo the link that was just made.
                if (keziKovetes && AktivElsoSzint() is { } kozvetlenKapcsolat)
                {
                    try
                    {
                        masodikSzintAllapot = ErintettParMasodikSzintjetEllenorzi(
                            kozvetlenKapcsolat);
                    }
                    catch (InvalidOperationException ex)
                    {
                        masodikSzintAllapot = ex.Message;
                    }
                }
                FrissitKapcsolatiJeloleseket();
                if (masodikSzintAllapot != null)
                    parositasAllapot.Text += " " + masodikSzintAllapot;
            }
            catch (Exception ex)
            {
                BetoltParositas(true);
                parositasAllapot.Text = "Az összekapcsolás nem sikerült: " + ex.Message;
            }
        }

        /// <summary>
        /// Removes the first-level link chosen for removal. It returns quietly when there is
        /// nothing to remove or no store is loaded.
        /// </summary>
        private void KapcsolatBontas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EllenorizAdatbazisCseret(false);
                var kapcsolat = BontandoKapcsolat();
                if (kapcsolat == null || parositasTarolo == null)
                    return;
                kapcsolatok = parositasTarolo.Bont(kapcsolatok, kapcsolat);
                // The revision of the returned link set is stored alongside the new set.
                tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
                // The receipt items are reloaded only when a correction pair was selected.
                if (ValasztJavitasiPar())
                    FrissitBevetelezesTeteleket();
                FrissitKapcsolatiJeloleseket();
                parositasAllapot.Text = "Az első szintű kapcsolat bontva.";
            }
            catch (Exception ex)
            {
                BetoltParositas(true);
                parositasAllapot.Text = "A kapcsolat bontása nem sikerült: " + ex.Message;
            }
        }

        /// <summary>
        /// Commits the pending cell, row and expanded-row edits before a save. It returns false
        /// when any of them cannot be committed. A re-entrant call returns true at once, so a
        /// commit that triggers another commit does not recurse.
        /// </summary>
        internal bool RogzitAktivCellatMentesElott()
        {
            if (szerkesztesRogzitese)
                return true;
            szerkesztesRogzitese = true;
            try
            {
                // The cell is committed before the row; if either commit is rejected, the save
                // must not go on.
                if (!bevetelezesTetelLista.CommitEdit(DataGridEditingUnit.Cell, true)
                    || !bevetelezesTetelLista.CommitEdit(DataGridEditingUnit.Row, true))
                    return false;
                // The expanded row editor counts only when it is loaded, visible and differs from
                // its original values. A precondition obstacle blocks the save, and so does an
                // error panel that is visible after the commit.
                if (nyitottSorSzerkeszto is { Betoltve: true, Panel.IsVisible: true } nyitottSor
                    && VanNavSorBeviteliValtozas(nyitottSor.Panel, nyitottSor.Eredeti))
                {
                    if (nyitottSor.ElofeltetelAkadaly != null)
                        return false;
                    MutatSorSzerkesztoHibat(nyitottSor.Panel, null);
                    RogzitKibontottBevetelezesiSort(nyitottSor.Panel);
                    if (nyitottSor.Panel.Hiba.Visibility == Visibility.Visible)
                        return false;
                }
                return true;
            }
            finally
            {
                szerkesztesRogzitese = false;
            }
        }

        /// <summary>
        /// Runs when a grid selection changes and saves pending edits of the row being left. It
        /// returns false to keep the user on that row when the save fails.
        /// </summary>
        private bool MentBizonylatValtasElott(DataGrid lista, SelectionChangedEventArgs e)
        {
            // Nothing is saved during selection restores or commits, for events raised by child
            // elements, or when the removed item is no longer in the list.
            if (reszletKijelolesVisszaallitas || szerkesztesRogzitese
                || e == null || e.OriginalSource != lista || e.RemovedItems.Count == 0
                || !lista.Items.Contains(e.RemovedItems[0]))
                return true;
            // The save is needed only if the item grid is mid-edit or the expanded row editor
            // holds changes.
            if (!(bevetelezesTetelLista.Items is System.ComponentModel.IEditableCollectionView { IsEditingItem: true }
                || nyitottSorSzerkeszto is { Betoltve: true, Panel.IsVisible: true }
                    && VanNavSorBeviteliValtozas(nyitottSorSzerkeszto.Panel,
                        nyitottSorSzerkeszto.Eredeti)))
                return true;
            object kovetkezo = lista.SelectedItem;
            // For the item grid, the next row is re-resolved by its position in the refreshed row
            // list instead of by reference.
            int kovetkezoIndex = lista == bevetelezesTetelLista
                ? Tetelsorok().Jobb.ToList().IndexOf(kovetkezo as BevetelezesTetelElem) : -1;
            bizonylatValtasMentese = true;
            try
            {
                // The previous row is reselected so the commit and save act on it.
                lista.SelectedItem = e.RemovedItems[0];
                // A failed commit gives an error message. With a read-only licence nothing is
                // saved. Otherwise the draft save's result is used, and any non-null value counts
                // as an error.
                string hiba = RogzitAktivCellatMentesElott() ? LicencCsakOlvashato ? null
                    : MentFuggoJavitasiPiszkozatot() : "Az éppen szerkesztett cella értéke nem menthető. Javítsd a jelzett bevitelt.";
                if (hiba != null)
                {
                    allapotSzoveg.Text = hiba;
                    MutatBevetelezesiArHibat(hiba);
                    return false;
                }
                // Only after a successful save does the selection move on to the row the user
                // chose.
                lista.SelectedItem = kovetkezoIndex >= 0
                    ? Tetelsorok().Jobb.ElementAtOrDefault(kovetkezoIndex)
                    : kovetkezo;
                return true;
            }
            finally
            {
                bizonylatValtasMentese = false;
            }
        }

        internal Action<DataRow, IReadOnlyList<TermekCimke>> TermekCimkekMentese { get; set; }
        internal MunkalapKezelo BevetelezesiTermekKezelo { get; set; }
        (DataRow Tetel, string Hiba) ElsoBevetelezesiArHiba()
        {
            // Checks prices only for a closed correction that belongs to the active pair. It
            // returns the first faulty item, or (null, null).
            if (!JavitasAktivParhozTartozik() || !termekJavitas.Adatok.Lezart)
                return default;
            return BevetelezesEladasiArEllenorzo.HibasTetelek(
                termekJavitas.Adatok, adatbazis?.Tables["leltar"]).FirstOrDefault();
        }

        void MutatBevetelezesiArHibat(string hiba)
        {
            bevetelezesiArHiba.Text = hiba ?? "";
            bevetelezesiArHiba.Visibility = hiba == null
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Moves the caret to the first row of the product whose new gross sale price is missing or
        /// not positive, and starts editing that cell. If a callback is given, the save is queued
        /// until the price has been entered.
        /// </summary>
        private void HibasEladasiArraUgrik(DataRow tetel, Func<string, bool> javitasJovahagyasa)
        {
            int termekId = tetel.Field<int>("termek_id");
            var elem = bevetelezesTetelLista.Items.OfType<BevetelezesTetelElem>()
                .FirstOrDefault(r => r.TermekId == termekId
                    && (BevetelezesEladasiArEllenorzo.Hianyzik(
                        r.UjBruttoEladasiAr, r.AktualisBruttoEladasiAr)
                    || r.UjBruttoEladasiAr <= 0));
            if (elem == null)
                return;
            bevetelezesTetelLista.SelectedItem = elem;
            bevetelezesTetelLista.ScrollIntoView(elem, bevetelezesiEladasiArOszlop);
            // The layout is updated so the scrolled-to row exists before it becomes the current
            // cell.
            bevetelezesTetelLista.UpdateLayout();
            bevetelezesTetelLista.CurrentCell = new DataGridCellInfo(
                elem, bevetelezesiEladasiArOszlop);
            bevetelezesTetelLista.Focus();
            // The pending save is queued only if editing actually started.
            if (bevetelezesTetelLista.BeginEdit() && javitasJovahagyasa != null)
                arraVaroMentes = new ArraVaroMentes(termekJavitas, elem, javitasJovahagyasa);
        }

        /// <summary>
        /// Runs the queued save once the awaited row's price has been edited. It is deferred to
        /// Background priority so the edit can finish first.
        /// </summary>
        private void FolytatArraVaroMentest(BevetelezesTetelElem sor)
        {
            var mentes = arraVaroMentes;
            if (mentes == null || mentes.Sor != sor)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // A newer queued save replaces this one, so only the latest one runs. Clearing the
                // field first makes it run at most once.
                if (!ReferenceEquals(arraVaroMentes, mentes))
                    return;
                arraVaroMentes = null;
                // The save runs only if the view is still open and still shows the same
                // correction, database and active pair as when it was queued. Errors are reported
                // instead of thrown.
                if (!bezarva && ReferenceEquals(mentes.Javitas, termekJavitas)
                    && ReferenceEquals(adatbazis, forras()) && JavitasAktivParhozTartozik())
                {
                    try { MentBevetelezesJavitast(mentes.Jovahagy); }
                    catch (Exception ex) { MuveletHiba("Bevételezés javítása", ex); }
                }
            }));
        }

        /// <summary>
        /// Only the sale price column can be edited, and only for rows with a positive product id
        /// while no correction obstacle exists.
        /// </summary>
        private void BevetelezesiAr_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            e.Cancel = e.Column != bevetelezesiEladasiArOszlop
                || e.Row.Item is not BevetelezesTetelElem tetel || tetel.TermekId <= 0
                || BevetelezesJavitasiAkadaly() != null;
        }

        /// <summary>
        /// Finds the price text box inside a templated cell. ApplyTemplate makes the template
        /// content exist before the lookup. It returns null when the element is not a presenter or
        /// the named element is not a text box.
        /// </summary>
        private static TextBox BevetelezesiArMezo(FrameworkElement elem)
        {
            if (elem is not ContentPresenter presenter)
                return null;
            presenter.ApplyTemplate();
            return presenter.ContentTemplate?.FindName(
                "bevetelezesiEladasiArCella", presenter) as TextBox;
        }

        private void BevetelezesiAr_PreparingCellForEdit(
            object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.Column != bevetelezesiEladasiArOszlop
                || e.Row.Item is not BevetelezesTetelElem tetel
                || BevetelezesiArMezo(e.EditingElement) is not TextBox mezo)
                return;
            // The box is filled from the row's gross sale price and limited to price input. All
            // text is selected, so typing replaces it.
            mezo.Text = BevetelezesiEladasiArSzovege(tetel.NavBruttoEladasiAr);
            BeviteliKorlatKezelo.Korlatoz(
                mezo, BeviteliMezoosztaly.AlapertelmezettAr);
            mezo.Focus();
            mezo.SelectAll();
        }
    }
}
