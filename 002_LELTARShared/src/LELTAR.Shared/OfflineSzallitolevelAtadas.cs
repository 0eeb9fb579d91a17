/*
 * Writes and reads delivery-note handoff files and their acceptance confirmations under
 * gyoker/Adotorzs/HATOKOR/szallitolevelek, each file named by the note's Guid. Every write and
 * read runs Ellenoriz first. A confirmation (.atvett) stores the note's identity, scope, SHA-256
 * fingerprint and a positive inventory id, so it matches only the exact content it was made for.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

public static class OfflineSzallitolevelAtadas
{
    public const string Keszpenz = "keszpenz";
    public const string Hitel = "hitel";
    /// <summary>
    /// Ellenoriz accepts only document numbers that start with this prefix, compared
    /// case-sensitively.
    /// </summary>
    public const string BizonylatszamElotag = "SZ-SL-";
    private const string AtadasKiterjesztes = ".szallitolevel";
    private const string AtvetelKiterjesztes = ".atvett";

    public static void Ir(OfflineSzallitolevel adat, string? gyoker = null)
    {
        Ellenoriz(adat);
        OfflineSzamlaAtadas.Ir(FajlUt(adat, gyoker, AtadasKiterjesztes), adat, false);
    }

    public static OfflineSzallitolevel Olvas(string ut)
    {
        var adat = OfflineSzamlaAtadas.Olvas<OfflineSzallitolevel>(ut);
        Ellenoriz(adat);
        // The name must be the Guid in "N" form (32 hex digits, no hyphens) plus the extension,
        // compared case-insensitively, so a file copied under another note's name is rejected.
        if (!string.Equals(Path.GetFileName(ut), adat.Azonosito.ToString("N") + AtadasKiterjesztes, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A szállítólevél átadófájljának neve nem egyezik az azonosítójával.");
        return adat;
    }

    public static IEnumerable<string> Fajlok(string hatokor, string adotorzs, string? gyoker = null)
    {
        OfflineSzamlaAtadas.EllenorizHatokort(hatokor, adotorzs);
        // A missing directory gives an empty list rather than an exception; only files directly in
        // the directory are returned.
        try { return Directory.GetFiles(Konyvtar(hatokor, adotorzs, gyoker), "*" + AtadasKiterjesztes); }
        catch (DirectoryNotFoundException) { return []; }
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the default JSON serialization, so changing any field of the
    /// note changes the fingerprint and makes an earlier confirmation fail the check in
    /// AtvetelOlvas.
    /// </summary>
    public static string Lenyomat(OfflineSzallitolevel adat) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(adat)));

    /// <summary>
    /// For null, the ?. yields null, and null == true is false.
    /// </summary>
    public static bool SzamlazoBizonylatszam(string? bizonylatszam) =>
        bizonylatszam?.StartsWith(BizonylatszamElotag, StringComparison.Ordinal) == true;

    public static void AtvetelIr(OfflineSzallitolevel adat, int leltarId, string? gyoker = null)
    {
        Ellenoriz(adat);
        if (leltarId <= 0) throw new ArgumentOutOfRangeException(nameof(leltarId));
        // Record equality compares all five values, which the early-return check below relies on.
        var allapot = new OfflineSzallitolevelAtvetelVisszaigazolas(adat.Azonosito, adat.Hatokor, adat.Adotorzs, Lenyomat(adat), leltarId);
        // Ha ugyanaz a visszaigazolás már megvan, a fájl változatlan marad.
        try { if (AtvetelOlvas(adat, gyoker) == allapot) return; }
        catch (InvalidDataException) { }
        // A confirmation that AtvetelOlvas rejected, for example one made for earlier content of
        // the note, is overwritten here.
        OfflineSzamlaAtadas.Ir(FajlUt(adat, gyoker, AtvetelKiterjesztes), allapot, true);
    }

    public static OfflineSzallitolevelAtvetelVisszaigazolas? AtvetelOlvas(OfflineSzallitolevel adat, string? gyoker = null)
    {
        Ellenoriz(adat);
        OfflineSzallitolevelAtvetelVisszaigazolas? allapot;
        // A missing file or directory means no confirmation yet and returns null.
        try { allapot = OfflineSzamlaAtadas.Olvas<OfflineSzallitolevelAtvetelVisszaigazolas>(FajlUt(adat, gyoker, AtvetelKiterjesztes)); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        if (allapot.Azonosito != adat.Azonosito || allapot.Hatokor != adat.Hatokor || allapot.Adotorzs != adat.Adotorzs || allapot.Sha256 != Lenyomat(adat) || allapot.LeltarSzallitolevelId <= 0)
            throw new InvalidDataException("A visszaigazolás nem az átadott szállítólevélhez tartozik.");
        return allapot;
    }

    public static void Ellenoriz(OfflineSzallitolevel adat)
    {
        ArgumentNullException.ThrowIfNull(adat);
        OfflineSzamlaAtadas.EllenorizHatokort(adat.Hatokor, adat.Adotorzs);
        // Kelt equal to its default value counts as missing.
        if (adat.Azonosito == Guid.Empty || adat.Kelt == default || adat.Partner is null || string.IsNullOrWhiteSpace(adat.Partner.Nev) || !SzamlazoBizonylatszam(adat.Bizonylatszam))
            throw new InvalidDataException("A szállítólevél átadásához hiányzik a bizonylatszám, a dátum vagy a partner.");
        // Quantities must be positive and prices non-negative, and both must already equal their
        // rounded form from SzamitasiPontossag, so an unrounded value is rejected rather than
        // rounded.
        if (adat.Tetelek is null || adat.Tetelek.Length == 0 || adat.Tetelek.Any(t => t is null || t.TermekId <= 0 || string.IsNullOrWhiteSpace(t.Megnevezes) || string.IsNullOrWhiteSpace(t.Mertekegyseg) || t.Mennyiseg <= 0 || t.Mennyiseg != SzamitasiPontossag.Mennyiseg(t.Mennyiseg) || t.BruttoEgysegar < 0 || t.BruttoEgysegar != SzamitasiPontossag.Egysegar(t.BruttoEgysegar) || t.AfaSzazalek < 0))
            throw new InvalidDataException("A szállítólevélnek nincs átadható tétele, vagy valamelyik tétel terméke, mennyisége vagy ára hibás.");
    }

    /// <summary>
    /// Hatokor is upper-cased, so "abc" and "ABC" share one directory, while Adotorzs is used as
    /// given.
    /// </summary>
    private static string Konyvtar(string hatokor, string adotorzs, string? gyoker) =>
        Path.Combine(OfflineSzamlaAtadas.Gyoker(gyoker), adotorzs, hatokor.ToUpperInvariant(), "szallitolevelek");

    private static string FajlUt(OfflineSzallitolevel adat, string? gyoker, string kiterjesztes) =>
        Path.Combine(Konyvtar(adat.Hatokor, adat.Adotorzs, gyoker), adat.Azonosito.ToString("N") + kiterjesztes);
}
