namespace LELTAR_WPF;

/// <summary>A helyi számlatár iktatási lefedettsége (UTC): a történeti bejárás és a friss lekérdezés határa.</summary>
internal sealed record NavEafaLefedettseg(
    DateTime KezdetUtc,
    DateTime TortenetIgUtc,
    DateTime? FrissitesIgUtc,
    DateTime? UtolsoTeljesEllenorzesUtc)
{
    /// <summary>A megszakítás nélkül lefedett tartomány vége: a teljes ellenőrzés után a friss lekérdezés határa.</summary>
    internal DateTime FolytonosIgUtc => UtolsoTeljesEllenorzesUtc is not null && FrissitesIgUtc is { } friss && friss > TortenetIgUtc
        ? friss
        : TortenetIgUtc;

    /// <summary>
    /// Half-open range: KezdetUtc inclusive, FolytonosIgUtc exclusive; a null time is never
    /// covered.
    /// </summary>
    internal bool Tartalmazza(DateTime? iktatasUtc)
        => iktatasUtc is { } t && t >= KezdetUtc && t < FolytonosIgUtc;
}
