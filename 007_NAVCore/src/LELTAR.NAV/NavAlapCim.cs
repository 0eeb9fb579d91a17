namespace LELTAR.NAV;

/// <summary>
/// A NAV-szolgáltatások (Online Számla, eÁFA, e-nyugta, M2M) címe. Ha a LELTAR_NAV_ALAP_URL környezeti
/// változó be van állítva (pl. http://127.0.0.1:5080), mind a négy szolgáltatás erre a sémára, gépre és portra
/// kerül, az útvonal (pl. /invoiceService/v3/) változatlan marad, a változó útvonala elé kerül. Ha nincs
/// beállítva, minden cím a környezet szerinti eredeti NAV-cím.
/// </summary>
public static class NavAlapCim
{
    public const string KornyezetiValtozo = "LELTAR_NAV_ALAP_URL";

    /// <summary>
    /// The string overload parses the address as an absolute URI, so a relative or malformed input
    /// throws instead of being passed through.
    /// </summary>
    public static string Cim(string eredeti) => Cim(new Uri(eredeti)).ToString();

    public static Uri Cim(Uri eredeti)
    {
        string? beallitas = Environment.GetEnvironmentVariable(KornyezetiValtozo);
        // An unset or whitespace-only variable leaves every address unchanged, but a set value
        // that is not an absolute http(s) URI throws rather than silently falling back.
        if (string.IsNullOrWhiteSpace(beallitas)) return eredeti;
        if (!Uri.TryCreate(beallitas.Trim(), UriKind.Absolute, out Uri? alap)
            || alap.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"A {KornyezetiValtozo} értéke nem abszolút http(s) cím: {beallitas}");
        var uj = new UriBuilder(alap)
        {
            Path = alap.AbsolutePath.TrimEnd('/') + eredeti.AbsolutePath,
            Query = eredeti.Query.TrimStart('?')
        };
        return uj.Uri;
    }
}
