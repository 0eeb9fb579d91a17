namespace LELTAR.NAV;

/// <summary>
/// NAV nyugta API hitelesítési adatok.
/// </summary>
public sealed record NavNyugtaHitelesites(
    /// <summary>NAV nyugta API felhasználónév.</summary>
    string Login,
    /// <summary>NAV nyugta API jelszó.</summary>
    string Jelszo,
    /// <summary>Nyugta aláíró kulcs.</summary>
    string AlairoKulcs,
    /// <summary>A nyugtázó eladó adóazonosító jele.</summary>
    string Adoszam)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print the login, password and signing
    /// key.
    /// </summary>
    public override string ToString() => "NAV nyugta hitelesítési adatok (rejtett)";
}
