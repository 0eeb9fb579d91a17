/*
 * Holds one direction's NAV sync progress as an immutable record and turns it into a two-part
 * status text. Betoltott seeds it from a stored NavBejovoTaroltAllapot, and Uzenettel combines a
 * caller message with the dates and counters.
 */
using LELTAR.Szamlazas;
using System;
using System.Globalization;
using System.Text.Json;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed record NavSzamlaSzinkronAllapot(string Irany, DateTime? FrissitesIgUtc, DateTime TortenetKovetkezoUtc, DateTime? UtolsoTeljesEllenorzesUtc, int HasznalhatoReszletek, int HianyosReszletek, int IsmeretlenReszletek, int LegutobbNemTalaltKivonatok, NavSzamlaSzinkronEredmeny Eredmeny)
{
    /// <summary>
    /// Nothing has been checked yet after loading, so both detail counts start at 0. Every stored
    /// Kivonatok entry counts as unknown, a null NemElerhetoSzamlak gives 0, and the result is
    /// Folyamatban.
    /// </summary>
    internal static NavSzamlaSzinkronAllapot Betoltott(string irany, NavBejovoTaroltAllapot tarolt) => new(irany, tarolt.FrissitesIgUtc, tarolt.TortenetKovetkezoUtc, tarolt.UtolsoTeljesEllenorzesUtc, 0, 0, tarolt.Kivonatok.Count, tarolt.NemElerhetoSzamlak?.Count ?? 0, NavSzamlaSzinkronEredmeny.Folyamatban);

    internal string Uzenettel(string uzenet, NavSzamlaSzinkronEredmeny? futasiEredmeny = default)
    {
        // A passed futasiEredmeny overrides the stored Eredmeny; any value not listed, Folyamatban
        // included, prints "folyamatban".
        string eredmeny = (futasiEredmeny ?? Eredmeny) switch
        {
            NavSzamlaSzinkronEredmeny.Sikeres => "sikeres",
            NavSzamlaSzinkronEredmeny.Reszleges => "részleges",
            NavSzamlaSzinkronEredmeny.Megszakadt => "megszakadt",
            NavSzamlaSzinkronEredmeny.Sikertelen => "sikertelen",
            _ => "folyamatban",
        };
        // A history range is shown only once TortenetKovetkezoUtc has moved past KezdetUtc.
        string tortenet = TortenetKovetkezoUtc > NavBejovoTaroltAllapot.KezdetUtc
            ? Datum(NavBejovoTaroltAllapot.KezdetUtc) + " – " + Datum(TortenetKovetkezoUtc)
            : "még nincs bejárt időszak";
        return $"{Irany} NAV-szinkron: {eredmeny}. {uzenet}\n"
            + $"Friss kivonatok határa: {Datum(FrissitesIgUtc)}. Történeti bejárás: {tortenet}. "
            + $"Utolsó teljes listaellenőrzés időszakának vége: {Datum(UtolsoTeljesEllenorzesUtc)} (UTC).\n"
            + $"Részletek: {HasznalhatoReszletek} használható, {HianyosReszletek} hiányos, {IsmeretlenReszletek} még nem ellenőrzött. "
            + $"A legutóbbi keresésben nem talált kivonatok: {LegutobbNemTalaltKivonatok}.";
    }

    /// <summary>
    /// Uses invariant culture so the format does not depend on the machine's locale, and null
    /// prints "még nincs".
    /// </summary>
    private static string Datum(DateTime? ido) => ido?.ToString("yyyy.MM.dd. HH:mm:ss", CultureInfo.InvariantCulture) ?? "még nincs";
}
