/*
 * Defines the NAV tax-account query request, which yields a lookup key, and an immutable taxpayer
 * profile.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR.NAV;

public sealed record NavAdoszamlaKeres(
    NavAdozoMuvelet Muvelet,
    DateOnly? Zaronap = null,
    string? Adonem = null)
{
    /// <summary>
    /// Only the closing day's year enters the key, and null parts leave empty segments, so dates
    /// within one year share a key.
    /// </summary>
    internal string Kulcs => $"{Muvelet}-{Zaronap?.ToString("yyyy", CultureInfo.InvariantCulture)}-{Adonem}";
}

public sealed record NavAdozoProfil(
    Guid Azon,
    NavAdozoSzerep Szerep,
    string Adofelhasznalo,
    string KliensAzonosito,
    string Adoalany);
