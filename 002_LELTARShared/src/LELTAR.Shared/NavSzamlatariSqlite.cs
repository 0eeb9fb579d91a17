/*
 * Keeps two SQLite record families, one per-scope state blob and any number of stored source
 * payloads, each saved beside the SHA-256 of its bytes. Reads recompute that hash and throw
 * InvalidDataException on mismatch rather than return damaged data. Letrehoz creates both tables
 * inside the caller's transaction and must run before the other methods. MentForrast returns the
 * hash that OlvasForrast later needs as part of the key.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Globalization;

namespace LELTAR.Shared;

/// <summary>Hiteles NAV-számlatár külön rekordcsaládja.</summary>
public static class NavSzamlatariSqlite
{
    /// <summary>
    /// Plain CREATE TABLE with no IF NOT EXISTS, so running it on a database that already holds
    /// either table throws.
    /// </summary>
    public static void Letrehoz(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = """
CREATE TABLE nav_szamlatari_allapot (
  hatokor TEXT PRIMARY KEY NOT NULL,
  adat BLOB NOT NULL,
  sha256 TEXT NOT NULL CHECK(length(sha256)=64)
);
CREATE TABLE nav_szamlatari_forras (
  hatokor TEXT NOT NULL,
  fajta TEXT NOT NULL,
  forraskulcs TEXT NOT NULL,
  sha256 TEXT NOT NULL CHECK(length(sha256)=64),
  adat BLOB NOT NULL,
  lekeres_utc TEXT,
  eredet TEXT NOT NULL,
  PRIMARY KEY (hatokor, fajta, forraskulcs, sha256)
) WITHOUT ROWID;
""";
        parancs.ExecuteNonQuery();
    }

    public static byte[]? OlvasAllapot(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string hatokor)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "SELECT adat, sha256 FROM nav_szamlatari_allapot WHERE hatokor=$hatokor";
        parancs.Parameters.AddWithValue("$hatokor", hatokor);
        using var olvasó = parancs.ExecuteReader();
        // No row for the scope yields null, so a caller can tell "never saved" apart from a saved
        // empty blob.
        if (!olvasó.Read()) return null;
        var adat = (byte[])olvasó[0];
        // The stored hash is compared with a fresh one, so a blob changed without its hash, or the
        // reverse, is rejected.
        if (Hash(adat) != olvasó.GetString(1)) throw new InvalidDataException("A NAV-számlatár tárolt állapotának ellenőrzőösszege hibás.");
        return adat;
    }

    public static void MentAllapot(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string hatokor, byte[] adat)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = """
INSERT INTO nav_szamlatari_allapot (hatokor, adat, sha256)
VALUES ($hatokor, $adat, $hash)
ON CONFLICT(hatokor) DO UPDATE SET adat=excluded.adat, sha256=excluded.sha256;
""";
        parancs.Parameters.AddWithValue("$hatokor", hatokor);
        parancs.Parameters.AddWithValue("$adat", adat);
        parancs.Parameters.AddWithValue("$hash", Hash(adat));
        parancs.ExecuteNonQuery();
    }

    public static string MentForrast(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string hatokor, string fajta, string kulcs, byte[] adat, DateTime? lekeresUtc, string eredet)
    {
        // Only a non-null value whose Kind is not Utc is refused; DateTime.Now (Local) throws,
        // while null passes and is stored as NULL.
        if (lekeresUtc is { Kind: not DateTimeKind.Utc }) throw new ArgumentException("A NAV-lekérés ideje UTC-ben tárolható.", nameof(lekeresUtc));
        var hash = Hash(adat);
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = """
INSERT INTO nav_szamlatari_forras (hatokor, fajta, forraskulcs, sha256, adat, lekeres_utc, eredet)
VALUES ($hatokor, $fajta, $kulcs, $hash, $adat, $utc, $eredet)
ON CONFLICT(hatokor, fajta, forraskulcs, sha256) DO NOTHING;
""";
        parancs.Parameters.AddWithValue("$hatokor", hatokor);
        parancs.Parameters.AddWithValue("$fajta", fajta);
        parancs.Parameters.AddWithValue("$kulcs", kulcs);
        parancs.Parameters.AddWithValue("$hash", hash);
        parancs.Parameters.AddWithValue("$adat", adat);
        // The "O" format of a Utc value ends in "Z", keeping the stored text round-trippable.
        parancs.Parameters.AddWithValue("$utc", lekeresUtc?.ToString("O", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        parancs.Parameters.AddWithValue("$eredet", eredet);
        parancs.ExecuteNonQuery();
        return hash;
    }

    public static byte[] OlvasForrast(SqliteConnection kapcsolat, string hatokor, string fajta, string kulcs, string hash)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.CommandText = "SELECT adat FROM nav_szamlatari_forras\nWHERE hatokor=$hatokor AND fajta=$fajta AND forraskulcs=$kulcs AND sha256=$hash;";
        parancs.Parameters.AddWithValue("$hatokor", hatokor);
        parancs.Parameters.AddWithValue("$fajta", fajta);
        parancs.Parameters.AddWithValue("$kulcs", kulcs);
        parancs.Parameters.AddWithValue("$hash", hash);
        // A missing row and a hash mismatch both end in the same exception.
        if (parancs.ExecuteScalar() is not byte[] adat || Hash(adat) != hash) throw new InvalidDataException("A NAV-számlatár tárolt forrásadata hiányos vagy sérült.");
        return adat;
    }

    /// <summary>
    /// Uppercase hex of 32 bytes gives 64 characters, matching the tables' CHECK.
    /// </summary>
    private static string Hash(byte[] adat) => Convert.ToHexString(SHA256.HashData(adat));
}
