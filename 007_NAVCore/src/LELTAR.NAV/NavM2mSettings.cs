using System.Security.Cryptography;
using LELTAR.NAV;

namespace LELTAR.NAV;

/// <summary>M2M-fiók adatai.</summary>
public sealed class NavM2mFiok( string clientId, string clientSecret, string username, string password, string alairoKulcs ) {

    /// <summary>OAuth2-ügyfél azonosítója.</summary>
    public string ClientId { get; } = clientId;

    /// <summary>OAuth2-ügyfél titka.</summary>
    public string ClientSecret { get; } = clientSecret;

    /// <summary>Online Számla felhasználónév.</summary>
    public string Username { get; } = username;

    /// <summary>Online Számla web service jelszava.</summary>
    public string Password { get; } = password;

    /// <summary>Aláírókulcs.</summary>
    public string AlairoKulcs { get; } = alairoKulcs;

}
