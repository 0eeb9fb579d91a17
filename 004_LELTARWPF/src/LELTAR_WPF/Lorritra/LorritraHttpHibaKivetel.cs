namespace LELTAR_WPF.Lorritra;

/// <summary>Tartós HTTP-hiba a LORRITRA-letöltésben (a 429/5xx válasz az újrapróbálkozások után is megmaradt).</summary>
internal sealed class LorritraHttpHibaKivetel : HttpRequestException
{
    /// <summary>
    /// Derives from HttpRequestException, so handlers for that type also catch it.
    /// </summary>
    internal LorritraHttpHibaKivetel(string uzenet) : base(uzenet)
    {
    }
}
