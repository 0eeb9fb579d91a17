/*
 * Turns NAV tax-account queries into display rows. Keresek lists the requests for a span of years.
 * Betolt reads a saved extract through the querier's store. FrissitAsync fetches fresh data over a
 * connection, saves it and returns it. Kivetit flattens each operation's JSON into NavAdoszamlaSor
 * rows. The JSON helpers return empty text or a default element for missing or null fields, so a
 * sparse response gives fewer rows. Exceptions that Hibakezelheto accepts become a Hiba message on
 * the view data instead of propagating.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using LELTAR.NAV;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;
/// <summary>
/// One display row. Every column but the first two defaults to empty, so each projection sets only
/// the columns it has data for.
/// </summary>
internal sealed record NavAdoszamlaSor(string Adonem, string Tetel, string Datum = "",
    string Eloiras = "", string Penzforgalom = "", string Deviza = "", string Reszlet = "");
/// <summary>
/// Pairs a request with its answer, its projected rows and an optional error text. In Betolt, a
/// null Valasz with a null Hiba means no extract was saved, and the row list is then empty.
/// </summary>
internal sealed record NavAdoszamlaNezetAdat(
    NavAdoszamlaKeres Keres,
    NavAdozoValasz? Valasz,
    IReadOnlyList<NavAdoszamlaSor> Sorok,
    string? Hiba)
{
    /// <summary>
    /// The fallback arm labels HianyzoBevallasLista and any other operation value.
    /// </summary>
    public string Nev => Keres.Muvelet switch
    {
        NavAdozoMuvelet.TetelesAdoszamla => $"Tételes · {Keres.Zaronap:yyyy.MM.dd.}",
        NavAdozoMuvelet.OsszesitetAdoszamla => $"Összesített · {Keres.Zaronap:yyyy.MM.dd.}",
        NavAdozoMuvelet.KoztartozasEgyenleg => "Köztartozás-egyenleg",
        _ => "Hiányzó bevallások"
    };
}

internal static class NavAdoszamlaAdatok
{
    /// <summary>
    /// Because this is an iterator, the argument checks throw only when enumeration starts, not at
    /// the call. With elsoEv 2022, utolsoEv 2024 and ma 2024-05-10 it yields itemized and summary
    /// requests for 2024-05-10, 2023-12-31 and 2022-12-31, then the two year-independent requests:
    /// eight in all.
    /// </summary>
    internal static IEnumerable<NavAdoszamlaKeres> Keresek(
        int elsoEv, int utolsoEv, DateOnly ma, string? adonem)
    {
        if (elsoEv < 1 || utolsoEv < elsoEv || utolsoEv > ma.Year)
            throw new ArgumentException("Adj meg érvényes évintervallumot.");
        // A null adonem means no filter, and only the itemized request carries it.
        if (adonem is not null && (adonem.Length != 3 || !adonem.All(char.IsAsciiDigit)))
            throw new ArgumentException("Az adónemkód három számjegy.");

        for (var ev = utolsoEv; ev >= elsoEv; ev--)
        {
            var zaronap = ev == ma.Year ? ma : new DateOnly(ev, 12, 31);
            yield return new(NavAdozoMuvelet.TetelesAdoszamla, zaronap, adonem);
            yield return new(NavAdozoMuvelet.OsszesitetAdoszamla, zaronap);
        }
        yield return new(NavAdozoMuvelet.KoztartozasEgyenleg);
        yield return new(NavAdozoMuvelet.HianyzoBevallasLista);
    }

    /// <summary>
    /// Projection errors such as a year or tax-code mismatch are thrown inside this try too, so
    /// they also surface under the unreadable-extract prefix.
    /// </summary>
    internal static NavAdoszamlaNezetAdat Betolt(
        NavAdozoApiLekerdezo tar, NavAdozoProfil profil, NavAdoszamlaKeres keres)
    {
        try
        {
            var valasz = tar.BetoltAdat(profil, keres);
            return new(keres, valasz, valasz is null ? [] : Kivetit(keres, valasz.Adat), null);
        }
        catch (Exception ex) when (Hibakezelheto(ex))
        {
            return new(keres, null, [], "A mentett kivonat nem olvasható. " + Hiba(ex));
        }
    }

    /// <summary>
    /// The response is projected before anything is saved, so a response that fails the Kivetit
    /// checks is never stored. After the await, cancellation and aktualis are checked again, so a
    /// response for a company that is no longer active is dropped. On a handled failure the
    /// previous rows are kept and only Hiba is replaced.
    /// </summary>
    internal static async Task<NavAdoszamlaNezetAdat> FrissitAsync(
        NavAdozoApiLekerdezo tar, NavAdozoProfil profil,
        NavAdozoApiLekerdezo.Kapcsolat kapcsolat, NavAdoszamlaNezetAdat elozo,
        Func<bool> aktualis, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var valasz = await kapcsolat.LekerdezAsync(elozo.Keres, ct).ConfigureAwait(false);
            var sorok = Kivetit(elozo.Keres, valasz.Adat);
            ct.ThrowIfCancellationRequested();
            if (!aktualis())
                throw new OperationCanceledException("Az aktív cég megváltozott.", ct);
            tar.MentAdat(profil, elozo.Keres, valasz, ct);
            return new(elozo.Keres, valasz, sorok, null);
        }
        catch (Exception ex) when (Hibakezelheto(ex) || (ex is OperationCanceledException
                && !ct.IsCancellationRequested && aktualis()))
        {
            return elozo with { Hiba = Hiba(ex) };
        }
    }

    /// <summary>
    /// An unknown operation throws ArgumentOutOfRangeException, an ArgumentException, which
    /// Hibakezelheto accepts, so callers turn it into an error message.
    /// </summary>
    private static NavAdoszamlaSor[] Kivetit(NavAdoszamlaKeres keres, JsonElement adat) => keres.Muvelet switch
    {
        NavAdozoMuvelet.TetelesAdoszamla => Teteles(adat, keres.Adonem, keres.Zaronap).ToArray(),
        NavAdozoMuvelet.OsszesitetAdoszamla => ErtekSorok(adat,
            ("adozoiTartozas", "Adózói tartozás"), ("adozoiTulfizetes", "Adózói túlfizetés"),
            ("konyveletlenOsszesen", "Könyveletlen összesen"), ("ugyfelOsszesen", "Ügyfél összesen"))
            .Concat(Jelzes(adat, "vanEloremutatoTetel", "Előremutató tétel")).ToArray(),
        NavAdozoMuvelet.KoztartozasEgyenleg => Koztartozas(adat).ToArray(),
        NavAdozoMuvelet.HianyzoBevallasLista => Tomb(adat)
            .Select(x => new NavAdoszamlaSor(Szoveg(x, "bevallasTipus"),
                Szoveg(x, "bevallasMegnevezes"), Szoveg(x, "eredetiEsedekesseg"),
                Reszlet: Egyutt(Szoveg(x, "bevallasIdoszak"), Szoveg(x, "bevallasAzonosito")))).ToArray(),
        _ => throw new ArgumentOutOfRangeException(nameof(keres))
    };

    /// <summary>
    /// The body runs lazily during ToArray in Kivetit, so its InvalidDataException checks fire
    /// inside the callers' try blocks.
    /// </summary>
    private static IEnumerable<NavAdoszamlaSor> Teteles(
        JsonElement adat, string? szuro, DateOnly? zaronap)
    {
        var adozo = Mezo(adat, "adozo");
        var idoszak = Szoveg(adozo, "idoszak");
        if (idoszak.Length > 0)
        {
            // Every standalone four-digit number starting with 1 or 2 must equal the closing-day
            // year. With zaronap in 2023, "2023.01.01-2023.12.31" passes, but any 2022 in the text
            // rejects the whole response.
            if (zaronap is { } nap && Regex.Matches(idoszak, "(?<![0-9])[12][0-9]{3}(?![0-9])")
                .Any(x => x.Value != nap.Year.ToString(CultureInfo.InvariantCulture)))
                throw new InvalidDataException("A NAV válaszában eltérő év szerepel.");
            yield return new("", "NAV időszak", Reszlet: idoszak);
        }
        foreach (var sor in Jelzes(adozo, "lekerdezesIdopontja", "NAV szerinti lekérdezési időpont"))
            yield return sor;
        foreach (var sor in Jelzes(adat, "bhtlUzenet", "NAV tájékoztatás"))
            yield return sor;

        var osszesen = Mezo(adat, "mindOsszesen");
        foreach (var sor in ErtekSorok(osszesen, ("tartozas", "Tartozás összesen"), ("tulfizetes", "Túlfizetés összesen")))
            yield return sor;

        // With a filter set, one entry with another code rejects the response instead of being
        // skipped.
        foreach (var adonem in Tomb(Mezo(adat, "adonem")))
        {
            var kod = Szoveg(adonem, "kod");
            if (szuro is not null && kod != szuro)
                throw new InvalidDataException("A NAV válaszában eltérő adónem érkezett.");
            var nev = Egyutt(kod, Szoveg(adonem, "megnevezes"));
            var egyenleg = Mezo(adonem, "adonemEgyenleg");
            yield return new(nev, "Időszak végi egyenleg",
                Penzforgalom: Penz(egyenleg, "osszeg"), Reszlet: Egyutt(Szoveg(egyenleg, "minosites"), Szoveg(adonem, "szamlaszam")));
            // ErtekSorok leaves Adonem empty, so each total row is stamped with this tax type's
            // label.
            foreach (var sor in ErtekSorok(adonem,
                ("kotelezettsegOsszesen", "Kötelezettség összesen"),
                ("penzforgalomOsszesen", "Pénzforgalom összesen"),
                ("konyvelesreVaroOsszesen", "Könyvelésre vár összesen")))
                yield return sor with { Adonem = nev };

            foreach (var tetel in Tomb(Mezo(adonem, "tetel")))
            {
                var penzforgalom = Mezo(tetel, "penzforgalom");
                var deviza = Mezo(penzforgalom, "deviza");
                // The foreign-currency amount carries its currency code. A code of HUF is shown as
                // Ft.
                var forgalom = Penz(deviza, "osszeg", Szoveg(deviza, "devizanem"));
                var tipus = Egyutt(Szoveg(tetel, "tipusKodolatlan"), Szoveg(tetel, "tipus"));
                // Egyutt drops empty and repeated parts, so the alternative counter-account
                // spellings show only once when they hold the same value.
                yield return new(nev, Egyutt(Szoveg(tetel, "megnevezes"), tipus),
                    Egyutt(Felirat("Esedékes", Szoveg(tetel, "esedekessegiDatum")),
                        Felirat("Teljesítve", Szoveg(tetel, "teljesitesiDatum"))),
                    Penz(tetel, "kotelezettseg"), Penz(penzforgalom, "osszeg"), forgalom,
                    Egyutt(Felirat("Árfolyam", Szoveg(deviza, "arfolyam")),
                        Szoveg(tetel, "penzforgalomAtvezetveForras"), Szoveg(tetel, "penzforgalomAtvezetveForrasKod"),
                        Szoveg(tetel, "kotelezettsegAtvezetveForras"), Szoveg(tetel, "kotelezettsegAtvezetveForrasKod"),
                        Szoveg(tetel, "ellenSzamla"), Szoveg(tetel, "ellenszamla"), Szoveg(tetel, "ellenszamlaKod")));
            }
            foreach (var tetel in Tomb(Mezo(adonem, "konyvelesreVaroTetel")))
                yield return new(nev, Egyutt("Könyvelésre vár",
                    Szoveg(tetel, "teteltipusKodolatlan"), Szoveg(tetel, "teteltipus")),
                    Szoveg(tetel, "tranzakcioIdopont"), Penzforgalom: Penz(tetel, "osszeg"),
                    Reszlet: Egyutt(Szoveg(tetel, "bizonylatSzama"), Szoveg(tetel, "ellenszamla"),
                        Szoveg(tetel, "ellenszamlaKod"), Szoveg(tetel, "kozlemeny"),
                        Szoveg(tetel, "hatarozatszam"), Szoveg(tetel, "barkod")));
            // The message row appears only when the field exists and is not JSON null.
            var uzenet = Mezo(adonem, "konyvelesreUzenet");
            if (Van(uzenet))
                yield return new(nev, "Könyvelésre váró tételek",
                    Reszlet: Egyutt(Szoveg(uzenet, "kod"), Szoveg(uzenet, "szoveg")));
        }
    }

    /// <summary>
    /// Overall totals come first, then one group per legal title, each labelled by its code and
    /// name.
    /// </summary>
    private static IEnumerable<NavAdoszamlaSor> Koztartozas(JsonElement adat)
    {
        foreach (var sor in ErtekSorok(adat,
            ("osszesJogcimTeljesFennalloHatralek", "Fennálló hátralék"),
            ("osszesEloiras", "Előírás"), ("osszesBefizetes", "Befizetés"),
            ("osszesJovairas", "Jóváírás"), ("osszesVisszafizetes", "Visszafizetés")))
            yield return sor;
        foreach (var jogcim in Tomb(Mezo(adat, "jogcimBontas")))
        {
            var nev = Egyutt(Szoveg(jogcim, "kod"), Szoveg(jogcim, "elnevezes"));
            foreach (var sor in ErtekSorok(jogcim,
                ("fennalloHatralek", "Fennálló hátralék"), ("eloiras", "Előírás"),
                ("befizetes", "Befizetés"), ("jovairas", "Jóváírás"), ("visszafizetes", "Visszafizetés")))
                yield return sor with { Adonem = nev };
        }
    }

    /// <summary>
    /// A field that is absent or JSON null produces no row.
    /// </summary>
    private static IEnumerable<NavAdoszamlaSor> ErtekSorok(
        JsonElement adat, params (string Mezo, string Felirat)[] mezok)
    {
        foreach (var (mezo, felirat) in mezok)
        {
            var ertek = Penz(adat, mezo);
            if (ertek is { Length: > 0 })
                yield return new("", felirat, Penzforgalom: ertek);
        }
    }

    private static IEnumerable<NavAdoszamlaSor> Jelzes(JsonElement adat, string mezo, string felirat)
    {
        var ertek = Szoveg(adat, mezo);
        if (ertek is { Length: > 0 })
            yield return new("", felirat, Reszlet: ertek);
    }

    /// <summary>
    /// Blank parts are dropped and duplicates removed, compared ordinally. For ("", "A", "A", "B")
    /// the result is "A · B".
    /// </summary>
    private static string Egyutt(params string[] values) =>
        string.Join(" · ", values.Where(s => s.Length > 0).Distinct());
    /// <summary>
    /// An empty value yields an empty label, which Egyutt then drops.
    /// </summary>
    private static string Felirat(string nev, string ertek) => ertek.Length == 0 ? "" : nev + " " + ertek;
    /// <summary>
    /// Undefined is what a default JsonElement has, which Mezo returns for a missing property.
    /// </summary>
    private static bool Van(JsonElement x) => x.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;
    /// <summary>
    /// TryGetProperty throws InvalidOperationException when the element is not an object.
    /// Hibakezelheto accepts that exception.
    /// </summary>
    private static JsonElement Mezo(JsonElement obj, string nev) =>
        Van(obj) && obj.TryGetProperty(nev, out var value) ? value : default;
    /// <summary>
    /// EnumerateArray throws InvalidOperationException for a non-array. The result is materialized
    /// into an array.
    /// </summary>
    private static IEnumerable<JsonElement> Tomb(JsonElement x) =>
        Van(x) ? x.EnumerateArray().ToArray() : [];
    /// <summary>
    /// GetString throws for non-string kinds, but JSON null is already turned into empty text by
    /// Van.
    /// </summary>
    private static string Szoveg(JsonElement obj, string nev) =>
        Mezo(obj, nev) is var x && Van(x) ? x.GetString() ?? "" : "";
    /// <summary>
    /// GetDecimal throws for non-numbers. TrimEnd removes the trailing space when no currency is
    /// given. With "EUR" the text ends in " EUR", and with "HUF" it ends in " Ft".
    /// </summary>
    private static string Penz(JsonElement obj, string nev, string penznem = "") =>
        Mezo(obj, nev) is var x && Van(x)
            ? (PenzugyiSzabalyok.FormazMegjelenitesre(x.GetDecimal()) + " " + (penznem == "HUF" ? "Ft" : penznem)).TrimEnd()
            : "";

    /// <summary>
    /// OperationCanceledException is deliberately absent here. FrissitAsync admits it through its
    /// own filter.
    /// </summary>
    internal static bool Hibakezelheto(Exception ex) =>
        ex is NavAdozoHiba or IOException or InvalidDataException or InvalidOperationException or
        ArgumentException or FormatException or OverflowException or UnauthorizedAccessException or
        JsonException or System.ComponentModel.Win32Exception;

    /// <summary>
    /// Arm order matters: the specific NavAdozoHiba codes must come before the catch-all
    /// NavAdozoHiba arm. The cancellation arm is reached only for cancellations that FrissitAsync
    /// admits.
    /// </summary>
    internal static string Hiba(Exception ex) => ex switch
    {
        NavAdozoHiba { Kod: "NINCS_JOGOSULTSAG" or "HTTP_403" } x => "A NAV megtagadta a hozzáférést. " + x.Message,
        NavAdozoHiba { Kod: "NINCS_ADAT" or "ADAT_NEM_ERHETO_EL" } x => "A NAV adata nem érhető el. " + x.Message,
        NavAdozoHiba { Kod: "TOKEN_CREATION_FAILED" or "HTTP_401" } x => "A NAV M2M hitelesítés sikertelen. " + x.Message,
        NavAdozoHiba x => x.Message,
        ArgumentException or InvalidDataException => ex.Message,
        OperationCanceledException => "A NAV válaszideje túllépte a megengedett időt.",
        _ => "Az adószámla-művelet nem hajtható végre. Ellenőrizd a profilt és a helyi adattárat."
    };
}
