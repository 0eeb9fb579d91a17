namespace LELTAR.NAV;

/// <summary>
/// NAV nyugta API munkamenet-azonosítója.
/// </summary>
public sealed record NavNyugtaToken(
    /// <summary>A token érték.</summary>
    string Ertek,
    /// <summary>A token érvényességi ideje.</summary>
    DateTimeOffset Ervenyesseg,
    /// <summary>A token környezete.</summary>
    NavNyugtaKornyezet Kornyezet,
    /// <summary>A nyugtázó eladó adóazonosító jele.</summary>
    string Adoszam)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would list every property, including the
    /// token value and the tax number. Logging, debugging or interpolating a token therefore shows
    /// only this fixed text. Equality, hashing and deconstruction still use all four properties, so
    /// two tokens that differ only in Ervenyesseg are not equal.
    /// </summary>
    public override string ToString() => "NAV nyugta token (rejtett)";
}

/// <summary>
/// Egy ÁFA kategóriához tartozó összesített fizetett bruttó összegek.
/// </summary>
public sealed record NavNyugtaAfaOsszeg(
    /// <summary>Az ÁFA kategória neve.</summary>
    string Kategoria,
    /// <summary>A kategóriára eső értékesítési nyugták fizetett bruttó összege.</summary>
    decimal ErtekesitesBrutto,
    /// <summary>A kategóriára eső módosító nyugták fizetett bruttó összege.</summary>
    decimal ModositasBrutto);

/// <summary>
/// A NAV nyugta API-nak szóló napi összesítő.
/// </summary>
public sealed record NavNyugtaOsszesites(
    /// <summary>A nyugtázó eladó adóazonosító jele.</summary>
    string Adoszam,
    /// <summary>A szoftver neve.</summary>
    string SzoftverNev,
    /// <summary>A nyugtázott nap.</summary>
    DateOnly Nap,
    /// <summary>A napi sorszámozás kezdőértéke.</summary>
    string KezdoSorszam,
    /// <summary>A nyugtázott napon használt pénznem.</summary>
    string Penznem,
    /// <summary>Árfolyam; hiányozhat.</summary>
    decimal? Arfolyam,
    /// <summary>ÁFA kategóriánkénti összesített fizetett bruttó összegek.</summary>
    IReadOnlyList<NavNyugtaAfaOsszeg> AfaOsszegek,
    /// <summary>A napi végösszeg.</summary>
    decimal Vegosszeg,
    /// <summary>Értékesítési nyugták száma a napon.</summary>
    int ErtekesitesDarab,
    /// <summary>Módosító nyugták száma a napon.</summary>
    int ModositasDarab);
