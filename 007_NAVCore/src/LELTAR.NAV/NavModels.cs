namespace LELTAR.NAV;

/// <summary>Bejövő számlafejlécből és bizonylatból előállított egyetlen, NAV-ból lehozott számla.</summary>
public sealed record NavBejovoSzamla(
    string Bizonylatszam,
    DateTime? KiallitasDatuma,
    string? BeszallitoNev,
    string? BeszallitoAdoszam,
    string? Penznem,
    string Kategoria,
    string? EredetiSzamlaszam,
    decimal? NettoOsszeg,
    decimal? AfaOsszeg,
    decimal? BruttoOsszeg,
    IReadOnlyList<NavBejovoTetel> Tetelek,
    string NyersXml = "",
    string BeszallitoSajatAdoszam = "")
{
    /// <summary>A szamla olvasasakor hasznalt valasz-olvaso verzioja.</summary>
    public int OlvasoVerzio { get; init; }

    /// <summary>A NAV-valasz szamlara vonatkozo resze nyersen.</summary>
    public string NyersValaszXml { get; init; } = "";

    /// <summary>A vevo neve a szamlan.</summary>
    public string VevoNev { get; init; } = "";

    /// <summary>A vevo adoszama a szamlan.</summary>
    public string VevoAdoszam { get; init; } = "";

    /// <summary>A szamla fizetesi modja.</summary>
    public string FizetesiMod { get; init; } = "";

    /// <summary>A szamla teljesitesi datuma.</summary>
    public DateTime? TeljesitesDatuma { get; init; }

    /// <summary>A szamla fizetesi hatarideje.</summary>
    public DateTime? FizetesiHatarido { get; init; }

    /// <summary>A befogadaskor hasznalt adoszam-azonosito: a szamlawrapper sajat
    /// adoszama, ennek hianyaben a szamla NAV-kitoltese.
    /// </summary>
    public string? BeszallitoAzonositoAdoszam =>
        !string.IsNullOrWhiteSpace(BeszallitoSajatAdoszam)
            ? BeszallitoSajatAdoszam
            : BeszallitoAdoszam;
}

/// <summary>
/// One line item of an incoming invoice, as held in NavBejovoSzamla.Tetelek. The quantity, price
/// and amount fields are nullable, so a missing value stays distinct from zero. The init-only
/// properties default to an empty string, false or an empty list, never null. Record equality
/// compares the list members by reference, so two items with equal contents but separate lists are
/// not equal.
/// </summary>
public sealed record NavBejovoTetel(
    int Sorszam,
    string Nev,
    decimal? Mennyiseg,
    string? Mertekegyseg,
    decimal? Egysegar,
    decimal? NettoOsszeg,
    decimal? AfaOsszeg,
    decimal? BruttoOsszeg,
    string? AfaLeiras,
    IReadOnlyList<NavTermekKod> TermekKodok,
    IReadOnlyList<string> SajatKodok)
{
    /// <summary>A tetel jellege.</summary>
    public string Jelleg { get; init; } = "";

    /// <summary>Elolegtetel-e a tetel.</summary>
    public bool Eloleg { get; init; }

    /// <summary>Az elolegszamla szamlaszama.</summary>
    public string ElolegSzamlaszam { get; init; } = "";

    /// <summary>A tetel kiegeszito adatai.</summary>
    public IReadOnlyList<NavKiegeszitoAdat> KiegeszitoAdatok { get; init; } = Array.Empty<NavKiegeszitoAdat>();
}
