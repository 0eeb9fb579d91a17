/*
 * Runs the NAV Online Számla workflows through caller-supplied delegates, so requests, signing and
 * parsing happen outside this class. Submission calls its steps in a fixed order: token,
 * pre-check, auth, send, then status tracking. Tracking polls with growing waits until a final
 * state or the query limit is reached. The other routines page through invoice digests, add a VAT
 * group's tax number to a taxpayer, and find the transaction of an uncertain submission.
 */
namespace LELTAR.NAV;

/// <summary>
/// A NAV Online Számla munkafolyamatai: beküldés és követés (queryTransactionStatus lekérdezési korláttal),
/// kivonatok lapozása, adózó lekérdezése csoporttaggal, bizonytalan beküldés tranzakciójának megkeresése.
/// </summary>
internal static class NavWorkflowKliens
{
    /// <summary>
    /// With the 1–5 s waits, 600 queries wait at least 1+2+3+4+596×5 = 2990 s (about 50 minutes)
    /// before tracking gives up.
    /// </summary>
    internal const int LegnagyobbStatuszLekerdezes = 600;
    /// <summary>
    /// This is the starting state for tracking after a send; the first polled state that differs
    /// from it raises a change notification.
    /// </summary>
    internal const string BekuldveAllapot = "BEKÜLDVE";

    internal static void EllenorizMaximumStatuszLekerdezest(int ertek)
    {
        // Both bounds are inclusive: 1 and 600 pass, while 0 and 601 throw.
        if (ertek is < 1 or > LegnagyobbStatuszLekerdezes)
            throw new ArgumentOutOfRangeException(nameof(ertek),
                $"A NAV-státuszlekérdezések száma 1 és {LegnagyobbStatuszLekerdezes} között lehet.");
    }

    /// <summary>Várakozás az n. (1-től számolt) státuszlekérdezés előtt: 1 mp-től 5 mp-ig növekvő.</summary>
    internal static TimeSpan StatuszLekerdezesVarakozasa(int lekerdezesSorszama)
        => TimeSpan.FromSeconds(Math.Clamp(lekerdezesSorszama, 1, 5));

    internal static async Task<IReadOnlyList<NavSzamlaKivonat>> LapozSzamlaKivonatAsync(
        Func<int, CancellationToken, Task<NavSzamlaKivonatOldal>> oldalLekerdezo,
        Func<Task> lapozasKoztiAtengedes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(oldalLekerdezo);
        ArgumentNullException.ThrowIfNull(lapozasKoztiAtengedes);
        var szamlak = new List<NavSzamlaKivonat>();
        // Paging stops once the page number reaches the ElerhetoOldal reported by that page. For
        // example, 3 available pages mean requests 1, 2 and 3 with two pauses. A value of 0 or 1
        // ends after page 1.
        for (int oldal = 1; ; oldal++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NavSzamlaKivonatOldal eredmeny = await oldalLekerdezo(oldal, cancellationToken).ConfigureAwait(false);
            szamlak.AddRange(eredmeny.Szamlak);
            if (oldal >= eredmeny.ElerhetoOldal) break;
            await lapozasKoztiAtengedes().ConfigureAwait(false);
        }
        return szamlak.AsReadOnly();
    }

    /// <summary>Az adózó adatai; ÁFA-csoporttag esetén a csoport adószámával kiegészítve.</summary>
    internal static async Task<NavAdozoAdatok> LekerdezAdozotCsoporttalAsync(
        string adoszam,
        Func<string, CancellationToken, Task<NavAdozoAdatok>> lekerdezo,
        CancellationToken cancellationToken)
    {
        NavAdozoAdatok adatok = await lekerdezo(adoszam, cancellationToken).ConfigureAwait(false);
        // No second query is made when the taxpayer is not a group member or its tax number
        // already starts with the group base number.
        if (!adatok.AfaCsoportTag || adatok.Adoszam.StartsWith(adatok.AfaCsoportTorzsszam, StringComparison.Ordinal))
            return adatok;
        NavAdozoAdatok csoport = await lekerdezo(adatok.AfaCsoportTorzsszam, cancellationToken).ConfigureAwait(false);
        return adatok.AfaCsoportAdoszammal(csoport.Adoszam);
    }

    /// <summary>Token, aláírt kérés, beküldés, majd a tranzakció követése.</summary>
    internal static async Task<NavWorkflowKovetesiEredmeny> BekuldEsKovetAsync(
        string muvelet,
        bool technikaiErvenytelenites,
        Func<CancellationToken, Task<string>> exchangeTokenKero,
        Func<RequestAuth> hitelesitesKeszito,
        Action bekuldesElottiEllenorzes,
        Action<RequestAuth> bekuldesElokeszitve,
        Func<string, RequestAuth, CancellationToken, Task<NavWorkflowBekuldesValasz>> bekuldo,
        Action<NavWorkflowBekuldesValasz, RequestAuth> bekuldve,
        Func<string, string, bool, string, Action<NavWorkflowStatuszValtozas>?, int, CancellationToken,
            Task<NavWorkflowKovetesiEredmeny>> koveto,
        Action<NavWorkflowStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes,
        CancellationToken cancellationToken)
    {
        EllenorizMaximumStatuszLekerdezest(maximumStatuszLekerdezes);
        cancellationToken.ThrowIfCancellationRequested();
        // The exchange token is obtained before the pre-submit check and signing.
        // bekuldesElokeszitve gets the auth before the send, and bekuldve runs only after a
        // response, so a failed send leaves only the first called.
        string exchangeToken = await exchangeTokenKero(cancellationToken).ConfigureAwait(false);
        bekuldesElottiEllenorzes();
        RequestAuth auth = hitelesitesKeszito();
        bekuldesElokeszitve(auth);
        NavWorkflowBekuldesValasz bekuldes = await bekuldo(exchangeToken, auth, cancellationToken).ConfigureAwait(false);
        bekuldve(bekuldes, auth);
        return await koveto(bekuldes.TransactionId, muvelet, technikaiErvenytelenites, BekuldveAllapot,
            statuszValtozott, maximumStatuszLekerdezes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// queryTransactionStatus-lekérdezés legfeljebb <paramref name="maximumStatuszLekerdezes"/> alkalommal, amíg a
    /// tranzakció végleges (számla: DONE/ABORTED; ANNUL: VERIFICATION_DONE/VERIFICATION_REJECTED/ABORTED) nem lesz.
    /// </summary>
    internal static async Task<NavWorkflowKovetesiEredmeny> KovetAsync(
        string transactionId,
        string muvelet,
        bool technikaiErvenytelenites,
        string kezdoAllapot,
        Action<NavWorkflowStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes,
        Func<string, CancellationToken, Task<NavWorkflowStatuszValasz>> statuszLekerdezo,
        CancellationToken cancellationToken = default)
    {
        // A blank transaction id throws before any wait.
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new ArgumentException("A követéshez transactionId szükséges.", nameof(transactionId));
        EllenorizMaximumStatuszLekerdezest(maximumStatuszLekerdezes);
        string allapot = kezdoAllapot ?? "";
        IReadOnlyList<string> uzenetek = Array.Empty<string>();
        string valaszXml = "";
        for (int sorszam = 1; sorszam <= maximumStatuszLekerdezes; sorszam++)
        {
            // Every query, the first included, follows its wait of 1, 2, 3, 4, then 5 s.
            // Cancellation during a wait throws from Task.Delay.
            await Task.Delay(StatuszLekerdezesVarakozasa(sorszam), cancellationToken).ConfigureAwait(false);
            NavWorkflowStatuszValasz statusz = await statuszLekerdezo(transactionId, cancellationToken)
                .ConfigureAwait(false);
            string uj = Allapot(statusz, technikaiErvenytelenites);
            // Messages and XML always come from the latest response, but the callback fires only
            // when the state changes.
            uzenetek = statusz.ValidaciosUzenetek;
            valaszXml = statusz.ValaszXml;
            if (uj != allapot)
            {
                allapot = uj;
                statuszValtozott?.Invoke(new NavWorkflowStatuszValtozas(
                    transactionId, muvelet, allapot, uzenetek, valaszXml));
            }
            if (Vegleges(allapot, technikaiErvenytelenites))
                return new NavWorkflowKovetesiEredmeny(transactionId, muvelet, allapot, true, uzenetek, valaszXml);
        }
        // Running out of queries is not an error: the result carries false and the last state
        // seen.
        return new NavWorkflowKovetesiEredmeny(transactionId, muvelet, allapot, false, uzenetek, valaszXml);
    }

    private static string Allapot(NavWorkflowStatuszValasz statusz, bool technikai)
    {
        // For a technical annulment, the verification status wins unless the invoice is ABORTED or
        // that status is empty. Otherwise invoiceStatus is used, or requestStatus when
        // invoiceStatus is empty.
        if (technikai && statusz.InvoiceStatus != "ABORTED" && statusz.AnnulmentVerificationStatus.Length > 0)
            return statusz.AnnulmentVerificationStatus;
        return statusz.InvoiceStatus.Length > 0 ? statusz.InvoiceStatus : statusz.RequestStatus;
    }

    private static bool Vegleges(string allapot, bool technikai)
        => allapot == "ABORTED" || (technikai
            ? allapot is "VERIFICATION_DONE" or "VERIFICATION_REJECTED"
            : allapot == "DONE");

    /// <summary>
    /// Egy bizonytalan kimenetű beküldés NAV-tranzakciója. Számlánál a queryInvoiceData auditData-ja adja;
    /// technikai érvénytelenítésnél a requestId idejétől (−5 perc … +1 óra) iktatott tranzakciók közül az,
    /// amelynek eredeti kérése a számlára hivatkozik.
    /// </summary>
    internal static async Task<NavWorkflowHelyreallitasEredmeny> KeresSzamlaTranzakciotAsync(
        string bizonylatszam,
        string requestId,
        string? vartTechnicalUser,
        bool tranzakciokKozottKeres,
        Func<string, string, CancellationToken, Task<NavSzamlaKivonat>> szamlaLekerdezo,
        Func<int, DateTime, DateTime, CancellationToken, Task<NavWorkflowTranzakcioListaOldal>> tranzakcioListaLekerdezo,
        Func<string, string, CancellationToken, Task<(bool Tartalmazza, string ValaszXml)>> tranzakcioVizsgalo,
        Func<string, DateTime> requestIdIdopont,
        CancellationToken cancellationToken)
    {
        string szam = (bizonylatszam ?? "").Trim();
        if (szam.Length == 0)
            throw new ArgumentException("A helyreállításhoz számlaszám szükséges.", nameof(bizonylatszam));
        if (!tranzakciokKozottKeres)
        {
            // The invoice query supplies the id, with a null expected user passed as "". A result
            // without a transactionId throws.
            NavSzamlaKivonat kivonat = await szamlaLekerdezo(szam, vartTechnicalUser ?? "", cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(kivonat.TransactionId))
                throw new InvalidOperationException("A NAV-számlaadat nem tartalmaz transactionId-t: " + szam);
            return new NavWorkflowHelyreallitasEredmeny(kivonat.TransactionId, kivonat.NyersXml);
        }

        DateTime kuldes = requestIdIdopont(requestId);
        // The window runs from 5 minutes before to 1 hour after the requestId time, so 10:00 gives
        // 09:55 to 11:00.
        DateTime tol = kuldes.AddMinutes(-5), ig = kuldes.AddHours(1);
        for (int oldal = 1; ; oldal++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NavWorkflowTranzakcioListaOldal lista = await tranzakcioListaLekerdezo(oldal, tol, ig, cancellationToken)
                .ConfigureAwait(false);
            // Transactions are checked in listed order, and the first one that refers to the
            // invoice is returned.
            foreach (var (transactionId, _) in lista.Tranzakciok)
            {
                var (tartalmazza, valaszXml) = await tranzakcioVizsgalo(transactionId, szam, cancellationToken)
                    .ConfigureAwait(false);
                if (tartalmazza) return new NavWorkflowHelyreallitasEredmeny(transactionId, valaszXml);
            }
            // A null ElerhetoOldal, or reaching it, ends the search, and the method then throws.
            if (lista.ElerhetoOldal is not { } elerheto || oldal >= elerheto) break;
        }
        throw new InvalidOperationException(
            "A NAV-ban nem található a(z) " + szam + " számlára hivatkozó tranzakció a beküldés idején.");
    }
}
