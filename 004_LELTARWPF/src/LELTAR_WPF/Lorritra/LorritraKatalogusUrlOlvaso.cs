namespace LELTAR_WPF.Lorritra;

/// <summary>
/// A LORRITRA-címek kezelése a HTTP-határon: mely címre mehetnek a munkamenet sütijei, és hová megy
/// ténylegesen a kérés. A program a katalógust a https://kanokft.hu/ címeken azonosítja; ha a
/// <see cref="AlapCimValtozo"/> környezeti változó meg van adva (pl. http://127.0.0.1:5090/), a kérések
/// ugyanazzal az úttal oda mennek (futtatáshoz és tesztekhez a helyi csere-webáruházra). Üresen a
/// kód saját címe marad.
/// </summary>
internal static class LorritraKatalogusUrlOlvaso
{
    internal const string AlapCimValtozo = "LELTAR_LORRITRA_URL";

    /// <summary>
    /// The host is compared case-insensitively. Any scheme, port or user info difference makes the
    /// address untrusted.
    /// </summary>
    internal static bool MegbizhatoLorritraUrl(Uri url) =>
        url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps &&
        string.Equals(url.Host, "kanokft.hu", StringComparison.OrdinalIgnoreCase) &&
        url.IsDefaultPort && url.UserInfo.Length == 0;

    internal static Uri KeresCim(Uri url)
    {
        var alap = Environment.GetEnvironmentVariable(AlapCimValtozo);
        if (string.IsNullOrWhiteSpace(alap) || !MegbizhatoLorritraUrl(url))
            return url;
        // A variable value that is not an absolute URI throws here.
        var cel = new Uri(alap, UriKind.Absolute);
        return new UriBuilder(url) { Scheme = cel.Scheme, Host = cel.Host, Port = cel.Port }.Uri;
    }
}
