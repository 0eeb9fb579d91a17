/*
 * Reconciles local invoices with NAV's record of outgoing invoices, one date window at a time.
 * Qualifying invoices are sorted and cut into windows of at most 35 days. For each window the code
 * fetches NAV's invoice digests, queries NAV directly for invoices the list could not pin down,
 * and optionally asks NAV whether each matched transaction is DONE. It then writes the result rows
 * into nav_tranzakciok and sets each invoice's NAV state. All state lives in the caller's DataSet,
 * which is saved per window and rolled back in memory if the save fails. Each await is followed by
 * a check of cancellation and of the applicability callback.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.Collections.Concurrent;

namespace LELTAR_WPF;

/// <summary>
/// Holds no state of its own. Every step reads and writes the DataSet it is given, so the same
/// DataSet must be passed through a whole run.
/// </summary>
internal static class NavTortenetiEgyezteto
{
    /// <summary>
    /// Runs the full candidate scan for the imported-invoice target, so it costs the same as
    /// building the windows.
    /// </summary>
    internal static bool VanTortenetiEgyeztetendoSzamla(DataSet adatbazis, NavKornyezet kornyezet)
    {
        return TortenetiEgyeztetendoSzamlak(adatbazis, kornyezet, NavTortenetiEgyeztetesCel.ImportaltSzamlak).Count > 0;
    }

    /// <summary>
    /// Builds windows for imported invoices in the given environment. It does not contact NAV.
    /// </summary>
    internal static IReadOnlyList<NavTortenetiIdoszak> KeszitIdoszakokat(DataSet adatbazis, NavKornyezet kornyezet)
    {
        return KeszitIdoszakokat(adatbazis, kornyezet, NavTortenetiEgyeztetesCel.ImportaltSzamlak);
    }

    /// <summary>
    /// The test-history target always works against the Teszt environment; callers cannot choose
    /// another one.
    /// </summary>
    internal static IReadOnlyList<NavTortenetiIdoszak> KeszitLeltarTesztElozmenyIdoszakokat(DataSet adatbazis)
    {
        return KeszitIdoszakokat(adatbazis, NavKornyezet.Teszt, NavTortenetiEgyeztetesCel.LeltarTesztElozmenyek);
    }

    /// <summary>
    /// Groups qualifying invoices into consecutive windows. Rows are ordered by date, then by
    /// szamla_id, so ties on the same day come out in a fixed order. With no qualifying rows, the
    /// result is an empty list.
    /// </summary>
    private static IReadOnlyList<NavTortenetiIdoszak> KeszitIdoszakokat(
        DataSet adatbazis,
        NavKornyezet kornyezet,
        NavTortenetiEgyeztetesCel cel)
    {
        List<DataRow> egyeztetendoSorok = TortenetiEgyeztetendoSzamlak(adatbazis, kornyezet, cel)
            .OrderBy(sor => Datum(sor, "datum"))
            .ThenBy(sor => Egesz(sor, "szamla_id"))
            .ToList();
        List<NavTortenetiIdoszak> idoszakok = [];
        int sorIndex = 0;

        while (sorIndex < egyeztetendoSorok.Count)
        {
            // .Date drops the time of day, so windows are compared by calendar day only.
            DateTime kezdet = Datum(egyeztetendoSorok[sorIndex], "datum").Date;
            // Adding 34 days makes the window span 35 calendar days inclusive. If the first
            // remaining invoice is on day D, invoices through day D+34 join it, and one on day
            // D+35 opens the next window starting on its own date.
            DateTime veg = kezdet.AddDays(34);
            List<int> szamlaIdk = [];
            DateTime legutobbiDatum = kezdet;

            while (sorIndex < egyeztetendoSorok.Count)
            {
                DateTime most = Datum(egyeztetendoSorok[sorIndex], "datum").Date;
                // The rows are sorted, so the first date past veg ends this window and every later
                // row belongs to a later window.
                if (most > veg)
                    break;

                szamlaIdk.Add(Egesz(egyeztetendoSorok[sorIndex], "szamla_id"));
                legutobbiDatum = most;
                sorIndex++;
            }

            // DatumIg is the latest invoice date actually included, not veg, so the NAV query
            // range is no wider than the invoices need. A window holding a single invoice has
            // equal start and end dates.
            idoszakok.Add(new NavTortenetiIdoszak(kezdet, legutobbiDatum, szamlaIdk.AsReadOnly()));
        }

        return idoszakok.AsReadOnly();
    }

    /// <summary>
    /// Entry point for reconciling imported invoices. It returns the summed found and to-check
    /// counts over all windows.
    /// </summary>
    internal static Task<NavTortenetiEgyeztetesEredmeny> EgyeztetAsync(
        DataSet adatbazis,
        NavKornyezet kornyezet,
        Func<bool>? alkalmazhato = null,
        Action<string>? haladas = null,
        CancellationToken cancellationToken = default)
    {
        return EgyeztetBelsobenAsync(
            adatbazis,
            kornyezet,
            NavTortenetiEgyeztetesCel.ImportaltSzamlak,
            alkalmazhato,
            haladas,
            cancellationToken);
    }

    /// <summary>
    /// Entry point for reconciling the Teszt history of invoices that were not imported.
    /// </summary>
    internal static Task<NavTortenetiEgyeztetesEredmeny> EgyeztetLeltarTesztElozmenyeketAsync(
        DataSet adatbazis,
        Func<bool>? alkalmazhato = null,
        Action<string>? haladas = null,
        CancellationToken cancellationToken = default)
    {
        return EgyeztetBelsobenAsync(
            adatbazis,
            NavKornyezet.Teszt,
            NavTortenetiEgyeztetesCel.LeltarTesztElozmenyek,
            alkalmazhato,
            haladas,
            cancellationToken);
    }

    /// <summary>
    /// Per window the order is: list query, then direct queries, then DONE checks, then an atomic
    /// apply. Each step consumes the previous step's results. If any step throws, the method
    /// throws; windows already applied keep their changes, because the rollback covers only the
    /// window being applied.
    /// </summary>
    private static async Task<NavTortenetiEgyeztetesEredmeny> EgyeztetBelsobenAsync(
        DataSet adatbazis,
        NavKornyezet kornyezet,
        NavTortenetiEgyeztetesCel cel,
        Func<bool>? alkalmazhato,
        Action<string>? haladas,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);

        NavTortenetiEgyeztetesEredmeny teljes = new();
        // Yields before the synchronous table scans so the UI can process pending work first.
        await Dispatcher.Yield(DispatcherPriority.Background);
        EllenorizAlkalmazhatosagot(alkalmazhato);
        // Runs before the windows are built, so the window list reflects the nav_tranzakciok rows
        // this step changes and saves.
        MellozMarIgazoltElesDoneTesztFolyamataitAtomikusan(adatbazis);
        IReadOnlyList<NavTortenetiIdoszak> idoszakok = KeszitIdoszakokat(adatbazis, kornyezet, cel);

        for (int idoszakIndex = 0; idoszakIndex < idoszakok.Count; idoszakIndex++)
        {
            NavTortenetiIdoszak idoszak = idoszakok[idoszakIndex];
            cancellationToken.ThrowIfCancellationRequested();
            EllenorizAlkalmazhatosagot(alkalmazhato);
            // Progress text shows a 1-based window number out of the total and the window's date
            // range.
            haladas?.Invoke($"{NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet)} NAV-lista lekérése: {idoszakIndex + 1}/{idoszakok.Count} ({idoszak.DatumTol:yyyy:MM:dd}–{idoszak.DatumIg:yyyy:MM:dd})");

            // AtengediAFeluletetAsync is passed as a callback that yields to the WPF dispatcher at
            // Background priority, letting pending UI work run during the query.
            IReadOnlyList<NavSzamlaKivonat> kivonatok = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatokatAsync(
                idoszak.DatumTol,
                idoszak.DatumIg,
                kornyezet,
                AtengediAFeluletetAsync,
                cancellationToken);
            await Dispatcher.Yield(DispatcherPriority.Background);
            EllenorizAlkalmazhatosagot(alkalmazhato);
            // The direct results are keyed by szamla_id. Invoices the list already matches
            // unambiguously get no entry.
            IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenEredmenyek = await KeszitKozvetlenLekerdezeseketAsync(
                adatbazis,
                idoszak,
                kivonatok,
                kornyezet,
                alkalmazhato,
                haladas,
                cancellationToken,
                cel);
            EllenorizAlkalmazhatosagot(alkalmazhato);
            IReadOnlyDictionary<int, NavTortenetiDoneIgazolas> doneIgazolasok = await KeszitDoneIgazolasokatAsync(
                adatbazis,
                idoszak,
                kivonatok,
                kozvetlenEredmenyek,
                kornyezet,
                alkalmazhato,
                haladas,
                cancellationToken,
                cel);
            EllenorizAlkalmazhatosagot(alkalmazhato);
            // The remote data is already downloaded at this point. Only this call changes the
            // DataSet for the window.
            NavTortenetiIdoszakAlkalmazas eredmeny = AlkalmazIdoszakEredmenytAtomikusan(
                adatbazis,
                idoszak,
                kivonatok,
                kozvetlenEredmenyek,
                doneIgazolasok,
                kornyezet,
                cel);
            // Only the counts are accumulated. The affected rows in eredmeny.ErintettNavSorok are
            // not returned to the caller.
            teljes.Megtalalt += eredmeny.Megtalalt;
            teljes.Ellenorizendo += eredmeny.Ellenorizendo;
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        return teljes;
    }

    /// <summary>
    /// Finds invoices that already have a non-blank transaction_id in a done ELES row and asks
    /// NavTranzakcioKezelo to suppress their test flows. The change is saved right away. If the
    /// save fails, the snapshotted row states are restored and the exception is rethrown.
    /// </summary>
    private static void MellozMarIgazoltElesDoneTesztFolyamataitAtomikusan(DataSet adatbazis)
    {
        DataTable? navTranzakciok = adatbazis.Tables["nav_tranzakciok"];
        if (navTranzakciok is null)
            return;

        // Uses the same filter as KeszitElesDoneSzamlaIdIndexet; ids of zero or less are dropped.
        int[] elesDoneSzamlaIdk = navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && string.Equals(NavTranzakcioKezelo.Kornyezet(sor), "ELES", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(NavTranzakcioKezelo.SzovegErtek(sor, "transaction_id"))
                && string.Equals(
                    BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(NavTranzakcioKezelo.SzovegErtek(sor, "allapot")),
                    "done",
                    StringComparison.Ordinal))
            .Select(sor => NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id"))
            .Where(szamlaId => szamlaId > 0)
            .Distinct()
            .ToArray();

        if (elesDoneSzamlaIdk.Length == 0)
            return;

        HashSet<int> szamlaIdk = elesDoneSzamlaIdk.ToHashSet();
        // Snapshots are taken before any change, covering every non-deleted row of the affected
        // invoices, so the catch block can put them back.
        List<DataRowAllapotPillanatkep> eredetiSorok = navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && szamlaIdk.Contains(NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id")))
            .Select(sor => DataRowAllapotKezelo.Rogzit(sor))
            .ToList();
        List<DataRow> modositottSorok = [];
        // One timestamp is shared by all suppressed rows in this pass.
        DateTime ido = DateTime.Now;

        foreach (int szamlaId in elesDoneSzamlaIdk)
            modositottSorok.AddRange(NavTranzakcioKezelo.MellozTesztFolyamatokatElesDoneMiatt(adatbazis, szamlaId, ido));

        // When nothing changed, no save is attempted.
        if (modositottSorok.Count == 0)
            return;

        try
        {
            SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
        }
        catch
        {
            foreach (DataRowAllapotPillanatkep pillanatkep in eredetiSorok)
                DataRowAllapotKezelo.Visszaallit(pillanatkep);

            throw;
        }
    }

    private static async Task AtengediAFeluletetAsync()
    {
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    /// <summary>
    /// A false result from alkalmazhato is turned into an OperationCanceledException. That way it
    /// travels through the same rethrowing catch blocks as user cancellation and is never recorded
    /// as an ordinary query error.
    /// </summary>
    private static void EllenorizAlkalmazhatosagot(Func<bool>? alkalmazhato)
    {
        if (alkalmazhato is not null && !alkalmazhato())
            throw new OperationCanceledException("A történeti NAV-egyeztetés közben másik adatbázis lett aktív.");
    }

    /// <summary>
    /// For each still-qualifying invoice in the window, the list digests with the same document
    /// number (case-insensitive) are checked first. Only when the matcher finds no unambiguous hit
    /// does it query NAV by document number. Failures other than cancellation are stored as a
    /// message with a null hit, so one failing invoice does not stop the window.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny>> KeszitKozvetlenLekerdezeseketAsync(
        DataSet adatbazis,
        NavTortenetiIdoszak idoszak,
        IReadOnlyList<NavSzamlaKivonat> kivonatok,
        NavKornyezet kornyezet,
        Func<bool>? alkalmazhato,
        Action<string>? haladas,
        CancellationToken cancellationToken,
        NavTortenetiEgyeztetesCel cel)
    {
        Dictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> eredmenyek = [];
        DataTable szamlak = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        IReadOnlyList<NavSzamlaKivonat> navKivonatok = kivonatok ?? [];
        IReadOnlyDictionary<int, DataRow> legutobbiNavSorok = KeszitLegutobbiNavSorIndexet(adatbazis, kornyezet);
        HashSet<int> elesDoneSzamlaIdk = KeszitElesDoneSzamlaIdIndexet(adatbazis);
        int szamlaPozicio = 0;

        foreach (int szamlaId in idoszak.SzamlaIdk)
        {
            // Incremented before the skip checks, so the progress text shows the invoice's
            // position in the whole window, including skipped ones.
            szamlaPozicio++;
            cancellationToken.ThrowIfCancellationRequested();
            EllenorizAlkalmazhatosagot(alkalmazhato);

            // Rows.Find looks up by primary key, so the szamlak table must have one set on
            // szamla_id.
            DataRow? szamla = szamlak.Rows.Find(szamlaId);
            // Qualification is checked again here because the rows may have changed since the
            // windows were built.
            if (szamla is null
                || szamla.RowState == DataRowState.Deleted
                || !TortenetiEgyeztetendo(szamla, legutobbiNavSorok, cel, elesDoneSzamlaIdk))
            {
                continue;
            }

            List<NavSzamlaKivonat> bizonylatEgyezesek = navKivonatok
                .Where(kivonat => string.Equals(kivonat.Bizonylatszam, Szoveg(szamla, "bizonylatszam"), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!KozvetlenLekerdezestIgenyel(szamla, bizonylatEgyezesek))
                continue;

            try
            {
                haladas?.Invoke(
                    $"{NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet)} közvetlen számlaellenőrzés: {szamlaPozicio}/{idoszak.SzamlaIdk.Count} · {Szoveg(szamla, "bizonylatszam")}");

                NavSzamlaKivonat? kozvetlenTalalat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(
                    Szoveg(szamla, "bizonylatszam"),
                    kornyezet,
                    cancellationToken);
                // Checked again after the await so a result is not recorded against a database
                // that is no longer active.
                EllenorizAlkalmazhatosagot(alkalmazhato);
                // An empty Hiba marks a successful query. Its Talalat may still be null if NAV
                // returned nothing.
                eredmenyek[szamlaId] = new NavTortenetiKozvetlenLekerdezesEredmeny(kozvetlenTalalat, "");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Keeps the error text; KeszitEgyeztetendoUzenetet later appends it to the
                // reconcile note.
                eredmenyek[szamlaId] = new NavTortenetiKozvetlenLekerdezesEredmeny(null, ex.Message);
            }

            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        return eredmenyek;
    }

    /// <summary>
    /// Looks up the NAV transaction status for each invoice that has an unambiguous hit, either
    /// from the list or from a direct query. Status results and errors are cached by transaction id
    /// for the window, so a transaction shared by several invoices is queried only once.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, NavTortenetiDoneIgazolas>> KeszitDoneIgazolasokatAsync(
        DataSet adatbazis,
        NavTortenetiIdoszak idoszak,
        IReadOnlyList<NavSzamlaKivonat> kivonatok,
        IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenEredmenyek,
        NavKornyezet kornyezet,
        Func<bool>? alkalmazhato,
        Action<string>? haladas,
        CancellationToken cancellationToken,
        NavTortenetiEgyeztetesCel cel)
    {
        Dictionary<int, NavTortenetiDoneIgazolas> eredmenyek = [];
        Dictionary<string, NavTranzakcioVizsgalatEredmeny> statuszok = new(StringComparer.Ordinal);
        Dictionary<string, string> statuszHibak = new(StringComparer.Ordinal);
        DataTable szamlak = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        IReadOnlyList<NavSzamlaKivonat> navKivonatok = kivonatok ?? [];
        IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenLekerdezesek =
            kozvetlenEredmenyek ?? new Dictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny>();
        IReadOnlyDictionary<int, DataRow> legutobbiNavSorok = KeszitLegutobbiNavSorIndexet(adatbazis, kornyezet);
        HashSet<int> elesDoneSzamlaIdk = KeszitElesDoneSzamlaIdIndexet(adatbazis);
        // Only the test-history target computes this set; for imported invoices it stays empty and
        // never excludes anything.
        HashSet<int> helyiDuplikaltAbortedSzamlaIdk = cel == NavTortenetiEgyeztetesCel.LeltarTesztElozmenyek
            ? KeszitDuplikaltAbortedSzamlaIdIndexet(adatbazis, kornyezet)
            : [];

        foreach (int szamlaId in idoszak.SzamlaIdk)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EllenorizAlkalmazhatosagot(alkalmazhato);

            DataRow? szamla = szamlak.Rows.Find(szamlaId);
            if (szamla is null
                || szamla.RowState == DataRowState.Deleted
                || !TortenetiEgyeztetendo(szamla, legutobbiNavSorok, cel, elesDoneSzamlaIdk)
                || helyiDuplikaltAbortedSzamlaIdk.Contains(szamlaId))
            {
                // Duplicate-aborted invoices get no DONE entry, because the apply step discards
                // their hit anyway.
                continue;
            }

            string bizonylatszam = Szoveg(szamla, "bizonylatszam");
            List<NavSzamlaKivonat> bizonylatEgyezesek = navKivonatok
                .Where(kivonat => string.Equals(kivonat.Bizonylatszam, bizonylatszam, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The direct hit is passed through the same matcher as a one-item list, so it is used
            // only if it carries a non-blank transaction id.
            NavSzamlaKivonat? talalat = KeresEgyertelmuKivonatTalalatot(szamla, bizonylatEgyezesek);
            if (talalat is null
                && kozvetlenLekerdezesek.TryGetValue(szamlaId, out NavTortenetiKozvetlenLekerdezesEredmeny? kozvetlenEredmeny)
                && kozvetlenEredmeny?.Talalat is not null)
            {
                talalat = KeresEgyertelmuKivonatTalalatot(szamla, [kozvetlenEredmeny.Talalat]);
            }

            // No entry is added here. Without a hit, AlkalmazIdoszakEredmenyt sends the invoice to
            // reconciliation before it looks for a proof.
            if (talalat is null || string.IsNullOrWhiteSpace(talalat.TransactionId))
                continue;

            // Trimmed so that ids differing only by surrounding whitespace share one cache entry
            // and one query.
            string transactionId = talalat.TransactionId.Trim();
            // A failed id is also cached, so it is not retried within the window.
            if (!statuszok.ContainsKey(transactionId) && !statuszHibak.ContainsKey(transactionId))
            {
                haladas?.Invoke($"{NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet)} NAV DONE ellenőrzés: {bizonylatszam}");
                try
                {
                    statuszok[transactionId] = await NavTesztBekuldo.LekerdezTranzakcioStatusztAsync(
                        transactionId,
                        kornyezet,
                        cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    statuszHibak[transactionId] = ex.Message;
                }
            }

            // Exactly one of the two caches holds the id at this point, so the statuszHibak lookup
            // in the else branch cannot miss.
            if (statuszok.TryGetValue(transactionId, out NavTranzakcioVizsgalatEredmeny? statusz))
                eredmenyek[szamlaId] = ErtekelDoneIgazolast(statusz, talalat.Index);
            else
                eredmenyek[szamlaId] = new NavTortenetiDoneIgazolas(
                    false,
                    $"A transactionId megtalálható, de a NAV státuszlekérdezése nem sikerült: {statuszHibak[transactionId]}",
                    "");

            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        return eredmenyek;
    }

    /// <summary>
    /// Picks the processing result whose Index equals the invoice's index. If there is no such
    /// result, the index is zero or less, and the response has exactly one result, that single
    /// result is used. For example, index 0 with one result of index 1 in DONE gives true; index 2
    /// with only index 1 present gives false with an unidentifiable-index message. The response XML
    /// is kept for storage, except when statusz is null.
    /// </summary>
    internal static NavTortenetiDoneIgazolas ErtekelDoneIgazolast(NavTranzakcioVizsgalatEredmeny? statusz, int index)
    {
        if (statusz is null)
            return new NavTortenetiDoneIgazolas(false, "A NAV transaction status válasza hiányzik.", "");

        NavTranzakcioFeldolgozasiEredmeny? eredmeny = statusz.FeldolgozasiEredmenyek
            .FirstOrDefault(elem => elem.Index == index);
        if (eredmeny is null && index <= 0 && statusz.FeldolgozasiEredmenyek.Count == 1)
            eredmeny = statusz.FeldolgozasiEredmenyek[0];
        if (eredmeny is null)
            return new NavTortenetiDoneIgazolas(false, "A NAV transaction status válaszában a számlához tartozó index nem azonosítható.", statusz.ValaszXml);

        // The DONE comparison ignores case. A blank status is reported as ISMERETLEN in the
        // message.
        bool done = string.Equals(eredmeny.InvoiceStatus, "DONE", StringComparison.OrdinalIgnoreCase);
        return new NavTortenetiDoneIgazolas(
            done,
            done
                ? "A NAV transaction status szerint a számla DONE."
                : $"A NAV transaction status szerint a számla állapota: {(string.IsNullOrWhiteSpace(eredmeny.InvoiceStatus) ? "ISMERETLEN" : eredmeny.InvoiceStatus)}.",
            statusz.ValaszXml);
    }

    /// <summary>
    /// A direct query is needed exactly when the list candidates do not yield one unambiguous hit
    /// with a transaction id.
    /// </summary>
    private static bool KozvetlenLekerdezestIgenyel(
        DataRow szamla,
        IReadOnlyList<NavSzamlaKivonat> talalatok)
    {
        return KeresEgyertelmuKivonatTalalatot(szamla, talalatok) is null;
    }

    /// <summary>
    /// Null candidates are dropped. A single candidate is accepted on its transaction id alone,
    /// without comparing operation, date or amounts. With several candidates, the list is narrowed
    /// by the local operation, then by the same issue day, then by amounts. The final result must
    /// be exactly one candidate with a non-blank transaction id.
    /// </summary>
    private static NavSzamlaKivonat? KeresEgyertelmuKivonatTalalatot(
        DataRow szamla,
        IReadOnlyList<NavSzamlaKivonat> talalatok)
    {
        List<NavSzamlaKivonat> jeloltek = (talalatok ?? []).Where(kivonat => kivonat is not null).ToList();
        if (jeloltek.Count == 0)
            return null;
        if (jeloltek.Count == 1)
            return EgyertelmuTalalat(jeloltek);

        string helyiMuvelet = HelyiMuvelet(szamla);
        jeloltek = jeloltek
            .Where(kivonat => string.Equals(kivonat.Muvelet, helyiMuvelet, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (jeloltek.Count == 0)
            return null;

        DateTime helyiDatum = Datum(szamla, "datum").Date;
        jeloltek = jeloltek
            .Where(kivonat => kivonat.KiallitasDatuma.Date == helyiDatum)
            .ToList();
        if (jeloltek.Count == 0)
            return null;

        // The amount filter applies only if at least one candidate carries both net and VAT, and
        // then candidates lacking them are dropped. If none carries amounts, the date-filtered
        // list is used as is.
        List<NavSzamlaKivonat> osszegesJeloltek = jeloltek
            .Where(kivonat => kivonat.NettoOsszeg.HasValue && kivonat.AfaOsszeg.HasValue)
            .ToList();
        if (osszegesJeloltek.Count > 0)
        {
            decimal helyiNetto = Decimalis(szamla, "netto_vegosszeg");
            // Local VAT is derived as gross minus net. For net 1000 and gross 1270 it is 270: a
            // candidate with net 1000.5 and VAT 269.4 passes the tolerance of 1, while net 1002
            // fails.
            decimal helyiAfa = Decimalis(szamla, "brutto_vegosszeg") - helyiNetto;
            jeloltek = osszegesJeloltek
                .Where(kivonat =>
                    Math.Abs(kivonat.NettoOsszeg!.Value - helyiNetto) <= 1m
                    && Math.Abs(kivonat.AfaOsszeg!.Value - helyiAfa) <= 1m)
                .ToList();
        }

        return EgyertelmuTalalat(jeloltek);
    }

    private static NavSzamlaKivonat? EgyertelmuTalalat(IReadOnlyList<NavSzamlaKivonat> jeloltek)
    {
        if (jeloltek.Count != 1 || string.IsNullOrWhiteSpace(jeloltek[0].TransactionId))
            return null;

        return jeloltek[0];
    }

    /// <summary>
    /// Applies one window's results to the DataSet in memory; saving is left to the caller. An
    /// invoice with no usable hit, or with DONE proofs supplied but not proving DONE, gets a
    /// reconcile row and state egyeztetendo. Otherwise it gets a reconciliation row with the
    /// transaction id and state done. A null doneIgazolasok skips the DONE requirement entirely.
    /// </summary>
    internal static NavTortenetiIdoszakAlkalmazas AlkalmazIdoszakEredmenyt(
        DataSet adatbazis,
        NavTortenetiIdoszak idoszak,
        IReadOnlyList<NavSzamlaKivonat> kivonatok,
        IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenEredmenyek,
        NavKornyezet kornyezet,
        NavTortenetiEgyeztetesCel cel = NavTortenetiEgyeztetesCel.ImportaltSzamlak,
        IReadOnlyDictionary<int, NavTortenetiDoneIgazolas>? doneIgazolasok = null)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        ArgumentNullException.ThrowIfNull(idoszak);

        DataTable szamlak = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        IReadOnlyList<NavSzamlaKivonat> navKivonatok = kivonatok ?? [];
        IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenLekerdezesek =
            kozvetlenEredmenyek ?? new Dictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny>();
        NavTortenetiIdoszakAlkalmazas eredmeny = new();
        IReadOnlyDictionary<int, DataRow> legutobbiNavSorok = KeszitLegutobbiNavSorIndexet(adatbazis, kornyezet);
        HashSet<int> elesDoneSzamlaIdk = KeszitElesDoneSzamlaIdIndexet(adatbazis);
        HashSet<int> helyiDuplikaltAbortedSzamlaIdk = cel == NavTortenetiEgyeztetesCel.LeltarTesztElozmenyek
            ? KeszitDuplikaltAbortedSzamlaIdIndexet(adatbazis, kornyezet)
            : [];
        HashSet<int> valodiBekuldesiKiserletSzamlaIdk = KeszitValodiBekuldesiKiserletIndexet(adatbazis, kornyezet);

        foreach (int szamlaId in idoszak.SzamlaIdk)
        {
            DataRow? szamla = szamlak.Rows.Find(szamlaId);
            if (szamla is null
                || szamla.RowState == DataRowState.Deleted
                || !TortenetiEgyeztetendo(szamla, legutobbiNavSorok, cel, elesDoneSzamlaIdk))
            {
                continue;
            }

            string bizonylatszam = Szoveg(szamla, "bizonylatszam");
            List<NavSzamlaKivonat> bizonylatEgyezesek = navKivonatok
                .Where(kivonat => string.Equals(kivonat.Bizonylatszam, bizonylatszam, StringComparison.OrdinalIgnoreCase))
                .ToList();
            NavSzamlaKivonat? talalat = KeresEgyertelmuKivonatTalalatot(szamla, bizonylatEgyezesek);
            bool kozvetlenTalalat = false;
            // The direct hit is consulted only when the list gave no unambiguous match.
            // kozvetlenEredmeny is still passed to the message builder even when it was not used.
            if (kozvetlenLekerdezesek.TryGetValue(szamlaId, out NavTortenetiKozvetlenLekerdezesEredmeny? kozvetlenEredmeny)
                && talalat is null
                && kozvetlenEredmeny?.Talalat is not null)
            {
                talalat = KeresEgyertelmuKivonatTalalatot(szamla, [kozvetlenEredmeny.Talalat]);
                kozvetlenTalalat = talalat is not null;
            }

            // Overrides any hit, whether from the list or a direct query, so such invoices always
            // end up in reconciliation.
            bool helyiDuplikaltAbortedKorabbiSor = helyiDuplikaltAbortedSzamlaIdk.Contains(szamlaId);
            if (helyiDuplikaltAbortedKorabbiSor)
            {
                // A távoli tranzakcióazonosító ilyenkor nem köthető a helyi számlasorhoz.
                talalat = null;
                kozvetlenTalalat = false;
            }

            if (talalat is null)
            {
                string megjegyzes = KeszitEgyeztetendoUzenetet(
                    idoszak,
                    kornyezet,
                    bizonylatEgyezesek,
                    kozvetlenEredmeny,
                    valodiBekuldesiKiserletSzamlaIdk.Contains(szamlaId),
                    helyiDuplikaltAbortedKorabbiSor);
                // The environment code is recorded on the row, so KeszitLegutobbiNavSorIndexet
                // finds it as the invoice's latest row in the next scan.
                DataRow ujSor = NavTranzakcioKezelo.HozzaadVagyFrissitTortenetiEgyeztetendoSort(
                    adatbazis,
                    szamlaId,
                    megjegyzes,
                    DateTime.Now,
                    NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet));
                eredmeny.ErintettNavSorok.Add(ujSor);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "egyeztetendo");
                eredmeny.Ellenorizendo++;
                continue;
            }

            // With proofs supplied, a missing entry counts the same as a failed proof.
            if (doneIgazolasok is not null
                && (!doneIgazolasok.TryGetValue(szamlaId, out NavTortenetiDoneIgazolas? doneIgazolas)
                || !doneIgazolas.Done))
            {
                // doneIgazolas is null when the entry is missing, which selects the generic
                // fallback text.
                string hiba = $"NAV transactionId: {talalat.TransactionId}. {doneIgazolas?.Uzenet ?? "A transactionId megtalálható, de a DONE állapot nem volt igazolható."}";
                DataRow ujSor = NavTranzakcioKezelo.HozzaadVagyFrissitTortenetiEgyeztetendoSort(
                    adatbazis,
                    szamlaId,
                    hiba + " Automatikus beküldés nem indul; a program kézi beküldést ajánlhat fel.",
                    DateTime.Now,
                    NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet));
                eredmeny.ErintettNavSorok.Add(ujSor);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "egyeztetendo");
                eredmeny.Ellenorizendo++;
                continue;
            }

            // List hits get discrepancy warnings, because a lone list candidate was accepted
            // without comparing date, operation or amounts. Direct hits get an informational note
            // instead. The list is new per invoice, so adding the DONE note does not leak into
            // other invoices.
            List<string> ervenyIgazolasok = kozvetlenTalalat
                ? ["NAV INFO KÖZVETLEN_BIZONYLATSZÁM_EGYEZTETÉS: a transactionId közvetlen NAV-számlalekérdezésből származik."]
                : KeszitElteresFigyelmezteteseket(szamla, talalat);
            if (doneIgazolasok is not null)
                ervenyIgazolasok.Add("NAV INFO DONE_IGAZOLT: a transactionId külön queryTransactionStatus lekérdezéssel DONE állapotú.");

            // A blank NAV operation falls back to the local one. When proofs are present, this
            // point is reached only with an entry, so the status response XML is stored instead of
            // the digest XML.
            DataRow navSor = NavTranzakcioKezelo.HozzaadTortenetiEgyeztetest(
                adatbazis,
                szamlaId,
                talalat.TransactionId!,
                talalat.Index,
                string.IsNullOrWhiteSpace(talalat.Muvelet) ? HelyiMuvelet(szamla) : talalat.Muvelet!,
                doneIgazolasok is not null && doneIgazolasok.TryGetValue(szamlaId, out NavTortenetiDoneIgazolas? igazolas)
                    ? igazolas.StatuszValaszXml
                    : talalat.NyersXml,
                ervenyIgazolasok,
                DateTime.Now,
                NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet));
            eredmeny.ErintettNavSorok.Add(navSor);
            // Only an ELES match suppresses test flows; a Teszt match leaves the other flows as
            // they are.
            if (kornyezet == NavKornyezet.Eles)
                eredmeny.ErintettNavSorok.AddRange(NavTranzakcioKezelo.MellozTesztFolyamatokatElesDoneMiatt(adatbazis, szamlaId, DateTime.Now));
            BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "done");
            eredmeny.Megtalalt++;
        }

        return eredmeny;
    }

    /// <summary>
    /// Takes snapshots first: the set of existing nav_tranzakciok rows, the nav_tranzakcio_id
    /// counter, the window's invoice rows, and those invoices' existing NAV rows. It then applies
    /// and saves in one step. If either part fails, added rows are removed and every snapshot is
    /// restored before rethrowing. All three tables must exist, or it throws before doing any work.
    /// </summary>
    private static NavTortenetiIdoszakAlkalmazas AlkalmazIdoszakEredmenytAtomikusan(
        DataSet adatbazis,
        NavTortenetiIdoszak idoszak,
        IReadOnlyList<NavSzamlaKivonat> kivonatok,
        IReadOnlyDictionary<int, NavTortenetiKozvetlenLekerdezesEredmeny> kozvetlenEredmenyek,
        IReadOnlyDictionary<int, NavTortenetiDoneIgazolas> doneIgazolasok,
        NavKornyezet kornyezet,
        NavTortenetiEgyeztetesCel cel)
    {
        DataTable szamlak = adatbazis.Tables["szamlak"] ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        DataTable szamlalok = adatbazis.Tables["id_szamlalok"] ?? throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        DataTable navTranzakciok = adatbazis.Tables["nav_tranzakciok"] ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        // Rows are compared by reference, so any row not in this set after the apply was added by
        // it.
        HashSet<DataRow> eredetiNavSorok = navTranzakciok.Rows.Cast<DataRow>().ToHashSet();
        IdSzamlaloAllapot szamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "nav_tranzakcio_id");
        List<DataRowAllapotPillanatkep> eredetiSzamlaSorok = idoszak.SzamlaIdk
            .Select(id => szamlak.Rows.Find(id))
            .Where(sor => sor is not null && sor.RowState != DataRowState.Deleted)
            .Select(sor => DataRowAllapotKezelo.Rogzit(sor!))
            .ToList();
        HashSet<int> szamlaIdk = idoszak.SzamlaIdk.ToHashSet();
        List<DataRowAllapotPillanatkep> eredetiNavSorokAllapotai = navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted && szamlaIdk.Contains(NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id")))
            .Select(sor => DataRowAllapotKezelo.Rogzit(sor))
            .ToList();

        try
        {
            NavTortenetiIdoszakAlkalmazas eredmeny = AlkalmazIdoszakEredmenyt(
                adatbazis,
                idoszak,
                kivonatok,
                kozvetlenEredmenyek,
                kornyezet,
                cel,
                doneIgazolasok);
            // A távoli NAV-adatok már letöltöttek, de addig nem szabad helyi inkonzisztenciát rögzíteni,
            // amíg az egymáshoz tartozó számlás és NAV-naplós sorok nem biztonságosan együtt mentek.
            SqliteAdatbazisService.MentUjNavTranzakciotAtomikusan(adatbazis);
            return eredmeny;
        }
        catch
        {
            // Added rows are removed newest first. ToArray materialises the list before any row is
            // removed from the collection being enumerated.
            foreach (DataRow sor in navTranzakciok.Rows.Cast<DataRow>()
                .Where(sor => !eredetiNavSorok.Contains(sor))
                .Reverse()
                .ToArray())
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(sor);
            }

            foreach (DataRowAllapotPillanatkep pillanatkep in eredetiNavSorokAllapotai)
                DataRowAllapotKezelo.Visszaallit(pillanatkep);
            foreach (DataRowAllapotPillanatkep pillanatkep in eredetiSzamlaSorok)
                DataRowAllapotKezelo.Visszaallit(pillanatkep);
            // Restoring the counter hands the same nav_tranzakcio_id values out again on the next
            // attempt.
            IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, szamlaloAllapot);
            throw;
        }
    }

    /// <summary>
    /// A null DataSet or a missing szamlak table gives an empty list. Deleted rows, non-qualifying
    /// rows, and rows with no datum (read as DateTime.MinValue) are excluded, so every returned row
    /// has a real date for windowing.
    /// </summary>
    private static List<DataRow> TortenetiEgyeztetendoSzamlak(
        DataSet adatbazis,
        NavKornyezet kornyezet,
        NavTortenetiEgyeztetesCel cel = NavTortenetiEgyeztetesCel.ImportaltSzamlak)
    {
        DataTable? szamlak = adatbazis?.Tables["szamlak"];
        if (szamlak is null)
            return [];

        IReadOnlyDictionary<int, DataRow> legutobbiNavSorok = KeszitLegutobbiNavSorIndexet(adatbazis!, kornyezet);
        HashSet<int> elesDoneSzamlaIdk = KeszitElesDoneSzamlaIdIndexet(adatbazis!);
        return szamlak.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && TortenetiEgyeztetendo(sor, legutobbiNavSorok, cel, elesDoneSzamlaIdk)
                && Datum(sor, "datum") != DateTime.MinValue)
            .ToList();
    }

    /// <summary>
    /// An invoice whose NAV state normalises to nem_alkalmazhato never qualifies. The test-history
    /// target takes only invoices that were not imported and have no done ELES row. The imported
    /// target takes only imported ones. Either target then requires that the invoice has no NAV row
    /// in the environment, or that its latest row is a resolvable duplicate or is pending
    /// reconciliation.
    /// </summary>
    private static bool TortenetiEgyeztetendo(
        DataRow szamla,
        IReadOnlyDictionary<int, DataRow> legutobbiNavSorok,
        NavTortenetiEgyeztetesCel cel,
        ISet<int> elesDoneSzamlaIdk)
    {
        if (string.Equals(
            BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(Szoveg(szamla, "nav_allapot")),
            "nem_alkalmazhato",
            StringComparison.Ordinal))
        {
            return false;
        }

        // Looks only at the latest row in the environment being reconciled; rows in other
        // environments do not count here.
        legutobbiNavSorok.TryGetValue(Egesz(szamla, "szamla_id"), out DataRow? legutobbiNavSor);
        if (cel == NavTortenetiEgyeztetesCel.LeltarTesztElozmenyek)
        {
            if (BizonylatForrasKezelo.ImportbolSzarmazik(szamla)
                || (elesDoneSzamlaIdk is not null && elesDoneSzamlaIdk.Contains(Egesz(szamla, "szamla_id"))))
                return false;

            return legutobbiNavSor is null
                || NavTranzakcioKezelo.TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(legutobbiNavSor)
                || NavTranzakcioKezelo.TortenetiEgyeztetendoSor(legutobbiNavSor);
        }

        if (!BizonylatForrasKezelo.ImportbolSzarmazik(szamla))
            return false;

        return legutobbiNavSor is null
            || NavTranzakcioKezelo.TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(legutobbiNavSor)
            || NavTranzakcioKezelo.TortenetiEgyeztetendoSor(legutobbiNavSor);
    }

    /// <summary>
    /// Always looks at ELES rows, whatever environment is being reconciled: a non-deleted row with
    /// a non-blank transaction_id whose normalised allapot is done. Returns an empty set when the
    /// table is missing.
    /// </summary>
    private static HashSet<int> KeszitElesDoneSzamlaIdIndexet(DataSet adatbazis)
    {
        DataTable? navTranzakciok = adatbazis?.Tables["nav_tranzakciok"];
        if (navTranzakciok is null)
            return [];

        return navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && string.Equals(NavTranzakcioKezelo.Kornyezet(sor), "ELES", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(NavTranzakcioKezelo.SzovegErtek(sor, "transaction_id"))
                && string.Equals(
                    BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(NavTranzakcioKezelo.SzovegErtek(sor, "allapot")),
                    "done",
                    StringComparison.Ordinal))
            .Select(sor => NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id"))
            .Where(szamlaId => szamlaId > 0)
            .ToHashSet();
    }

    /// <summary>
    /// Any non-deleted row in the environment that NavTranzakcioKezelo flags as a resolvable
    /// duplicate marks its invoice, not only the latest row.
    /// </summary>
    private static HashSet<int> KeszitDuplikaltAbortedSzamlaIdIndexet(DataSet adatbazis, NavKornyezet kornyezet)
    {
        DataTable? navTranzakciok = adatbazis?.Tables["nav_tranzakciok"];
        if (navTranzakciok is null)
            return [];

        string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        return navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && string.Equals(NavTranzakcioKezelo.Kornyezet(sor), kornyezetKod, StringComparison.Ordinal)
                && NavTranzakcioKezelo.TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(sor))
            .Select(sor => NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id"))
            .Where(szamlaId => szamlaId > 0)
            .ToHashSet();
    }

    /// <summary>
    /// Keeps, for each positive szamla_id, the row in the environment that NavSorKesobbi ranks as
    /// latest. For example, rows with nav_tranzakcio_id 3 and 5 for one invoice keep the row with
    /// 5, whichever order they appear in the table.
    /// </summary>
    private static Dictionary<int, DataRow> KeszitLegutobbiNavSorIndexet(DataSet adatbazis, NavKornyezet kornyezet)
    {
        DataTable? navTranzakciok = adatbazis?.Tables["nav_tranzakciok"];
        Dictionary<int, DataRow> index = [];
        if (navTranzakciok is null)
            return index;

        string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        foreach (DataRow sor in navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && string.Equals(NavTranzakcioKezelo.Kornyezet(sor), kornyezetKod, StringComparison.Ordinal)))
        {
            int szamlaId = NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id");
            if (szamlaId <= 0)
                continue;

            if (!index.TryGetValue(szamlaId, out DataRow? korabbi) || NavSorKesobbi(sor, korabbi))
                index[szamlaId] = sor;
        }

        return index;
    }

    /// <summary>
    /// A higher nav_tranzakcio_id wins. On equal ids, the later letrehozva wins. Rows that are
    /// fully equal keep the current one, so the first row seen stays.
    /// </summary>
    private static bool NavSorKesobbi(DataRow jelolt, DataRow jelenlegi)
    {
        int jeloltNavId = NavTranzakcioKezelo.EgeszErtek(jelolt, "nav_tranzakcio_id");
        int jelenlegiNavId = NavTranzakcioKezelo.EgeszErtek(jelenlegi, "nav_tranzakcio_id");
        return jeloltNavId > jelenlegiNavId
            || (jeloltNavId == jelenlegiNavId
                && NavTranzakcioKezelo.DatumErtek(jelolt, "letrehozva") > NavTranzakcioKezelo.DatumErtek(jelenlegi, "letrehozva"));
    }

    /// <summary>
    /// Any non-deleted row in the environment whose muvelet is not QUERY (case-insensitive) counts
    /// as a real submission attempt for its invoice.
    /// </summary>
    private static HashSet<int> KeszitValodiBekuldesiKiserletIndexet(DataSet adatbazis, NavKornyezet kornyezet)
    {
        DataTable? navTranzakciok = adatbazis?.Tables["nav_tranzakciok"];
        if (navTranzakciok is null)
            return [];

        string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        return navTranzakciok.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && string.Equals(NavTranzakcioKezelo.Kornyezet(sor), kornyezetKod, StringComparison.Ordinal)
                && !string.Equals(NavTranzakcioKezelo.SzovegErtek(sor, "muvelet"), "QUERY", StringComparison.OrdinalIgnoreCase))
            .Select(sor => NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id"))
            .Where(szamlaId => szamlaId > 0)
            .ToHashSet();
    }

    /// <summary>
    /// The checks run in a fixed order: the duplicate-aborted case first, then zero list matches,
    /// then more than one, and otherwise exactly one. The count is of document-number matches
    /// before the matcher's filters. Any non-blank direct-query error is appended in every case.
    /// </summary>
    private static string KeszitEgyeztetendoUzenetet(
        NavTortenetiIdoszak idoszak,
        NavKornyezet kornyezet,
        IReadOnlyList<NavSzamlaKivonat>? talalatok,
        NavTortenetiKozvetlenLekerdezesEredmeny? kozvetlenEredmeny,
        bool voltValodiBekuldesiKiserlet,
        bool helyiDuplikaltAborted)
    {
        string kornyezetNev = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        string elozmeny = "A történeti NAV-lekérdezés a(z) " + kornyezetNev + " környezetben, a "
            + idoszak.DatumTol.ToString("yyyy:MM:dd") + "–" + idoszak.DatumIg.ToString("yyyy:MM:dd") + " időszakban ";
        int egyezesDarab = talalatok?.Count ?? 0;
        string kozvetlenHiba = kozvetlenEredmeny?.Hiba ?? "";
        string kozvetlenReszlet = string.IsNullOrWhiteSpace(kozvetlenHiba)
            ? ""
            : " A közvetlen bizonylatszám-alapú NAV-lekérdezés sem azonosította biztonságosan a tranzakciót: " + kozvetlenHiba;

        if (helyiDuplikaltAborted)
            return elozmeny + "azonos bizonylatszámú NAV-számlát talált, de a helyi beküldés INVOICE_NUMBER_NOT_UNIQUE hibával ABORTED lett. A találat másik transactionId-hoz tartozik, ezért külön adatbázisok közötti téves összekötés elkerülésére a program nem jelöli automatikusan DONE-nak; kézi egyeztetés szükséges." + kozvetlenReszlet;

        // With zero matches, the text depends on whether the invoice has an earlier real
        // submission attempt, as recorded in KeszitValodiBekuldesiKiserletIndexet.
        if (egyezesDarab == 0)
            return elozmeny + (voltValodiBekuldesiKiserlet
                ? "nulla azonos bizonylatszámú számlát talált, de korábbi beküldési kísérlet miatt a számlát nem küldi újra automatikusan."
                : "nulla azonos bizonylatszámú számlát talált, és a közvetlen bizonylatszám-alapú NAV-lekérdezés sem azonosította; automatikus beküldés nem indul.") + kozvetlenReszlet;
        if (egyezesDarab > 1)
            return elozmeny + egyezesDarab.ToString() + " azonos bizonylatszámú számlát talált, és a művelet, dátum, valamint összegek alapján sem maradt egyetlen egyértelmű jelölt." + kozvetlenReszlet;

        return elozmeny + "egy azonos bizonylatszámú számlát talált, de a transactionId, művelet, dátum és összegek alapján nem azonosítható biztonságosan." + kozvetlenReszlet;
    }

    /// <summary>
    /// Compares the local invoice with an accepted hit and returns warning texts for date,
    /// operation, net and VAT differences. It uses the same tolerance of 1 as the matcher and skips
    /// an amount that NAV left empty.
    /// </summary>
    private static List<string> KeszitElteresFigyelmezteteseket(DataRow szamla, NavSzamlaKivonat talalat)
    {
        List<string> eredmeny = [];
        if (Datum(szamla, "datum").Date != talalat.KiallitasDatuma.Date)
            eredmeny.Add("NAV WARN TÖRTÉNETI_DÁTUM_ELTÉRÉS: a helyi és a NAV kiállítási dátum eltér.");
        if (!string.Equals(HelyiMuvelet(szamla), talalat.Muvelet, StringComparison.OrdinalIgnoreCase))
            eredmeny.Add("NAV WARN TÖRTÉNETI_MŰVELET_ELTÉRÉS: a helyi és a NAV számlaművelet eltér.");

        decimal helyiNetto = Decimalis(szamla, "netto_vegosszeg");
        decimal helyiAfa = Decimalis(szamla, "brutto_vegosszeg") - helyiNetto;
        if (talalat.NettoOsszeg.HasValue && Math.Abs(talalat.NettoOsszeg.Value - helyiNetto) > 1m)
            eredmeny.Add("NAV WARN TÖRTÉNETI_NETTÓ_ELTÉRÉS: a helyi és a NAV nettó végösszeg eltér.");
        if (talalat.AfaOsszeg.HasValue && Math.Abs(talalat.AfaOsszeg.Value - helyiAfa) > 1m)
            eredmeny.Add("NAV WARN TÖRTÉNETI_ÁFA_ELTÉRÉS: a helyi és a NAV áfaösszeg eltér.");

        return eredmeny;
    }

    /// <summary>
    /// Any korrekcio_tipus other than the two listed, including an empty value or a missing column,
    /// maps to CREATE.
    /// </summary>
    private static string HelyiMuvelet(DataRow szamla)
    {
        return Szoveg(szamla, "korrekcio_tipus") switch
        {
            "modositas" => "MODIFY",
            "ervenytelenites" => "STORNO",
            _ => "CREATE"
        };
    }

    /// <summary>
    /// Each reader returns a default value for a null row, a missing column or a DBNull value: an
    /// empty string, 0, 0m or DateTime.MinValue. Values present but not convertible make the
    /// Convert call throw.
    /// </summary>
    private static string Szoveg(DataRow? sor, string oszlop)
    {
        return sor?.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToString(sor[oszlop]) ?? ""
            : "";
    }

    private static int Egesz(DataRow? sor, string oszlop)
    {
        return sor?.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToInt32(sor[oszlop])
            : 0;
    }

    private static decimal Decimalis(DataRow? sor, string oszlop)
    {
        return sor?.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToDecimal(sor[oszlop])
            : 0m;
    }

    private static DateTime Datum(DataRow? sor, string oszlop)
    {
        return sor?.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToDateTime(sor[oszlop])
            : DateTime.MinValue;
    }
}
