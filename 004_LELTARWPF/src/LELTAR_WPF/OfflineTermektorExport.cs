/*
 * Reads the sellable product table from an existing SQLite file for an offline message. A read
 * handle stays open on the file while the scope stored for that file is checked. A read-only
 * connection then runs both queries inside one deferred transaction, first article numbers and
 * then active products. Rows with incomplete data are skipped and counted in hianyosDarab.
 */
namespace LELTAR_WPF;

using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

using LELTAR.Shared;

/// <summary>Létező SQLite adatbázisból offline üzenethez olvassa ki az eladható terméktörzset.</summary>
internal static class OfflineTermektorExport
{
    /// <summary>Nyitva tartja az aktív SQLite-adatbázis fájlját, megerősíti a hatókört, majd egy tranzakcióban olvassa a törzset.</summary>
    internal static OfflineTermektor Olvas(string adatbazisUt, string hatokor, string adotorzs
        , DateTimeOffset keszult, out int hianyosDarab, string? hatokorGyoker = null)
    {
        using SafeFileHandle zar = File.OpenHandle(adatbazisUt, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, FileOptions.None);
        // The scope is compared ordinally, and a mismatch stops the export before any connection
        // is opened.
        if (!string.Equals(hatokor, NavAdatbazisHatokor.Olvas(adatbazisUt, hatokorGyoker), StringComparison.Ordinal))
            throw new InvalidOperationException("Az aktív adatbázis megváltozott. Töltsd be újra a LELTÁRban.");
        using SqliteConnection kapcsolat = SqliteKornyezet.LetrehozKapcsolat(adatbazisUt, SqliteOpenMode.ReadOnly);
        kapcsolat.Open();
        using SqliteTransaction tranzakcio = kapcsolat.BeginTransaction(deferred: true);

        // Article numbers are read first, in the same transaction, and attached to products by id.
        Dictionary<int, string> cikkszamok = CikkszamokOlvasasa(kapcsolat, tranzakcio);
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // A NULL aktiv counts as active. Missing reverse VAT defaults to false and missing stock
        // handling to true.
        parancs.CommandText =
            """
            SELECT azonosito, nev, me, ar, afa, COALESCE(fad, 0), COALESCE(keszletkezelt, 1)
            FROM leltar WHERE aktiv = 1 OR aktiv IS NULL ORDER BY azonosito
            """;
        using SqliteDataReader eredmenyek = parancs.ExecuteReader();
        List<OfflineTermek> termekek = [];
        hianyosDarab = 0;
        while (eredmenyek.Read())
        {
            int termekId = eredmenyek.GetInt32(0);
            string megnevezes = eredmenyek.IsDBNull(1) ? "" : eredmenyek.GetString(1).Trim();
            string mertekegyseg = eredmenyek.IsDBNull(2) ? "" : eredmenyek.GetString(2).Trim();
            // A row is skipped if its id is not positive, its name or unit is blank, its price is
            // null or negative, or its VAT is null or cannot be parsed.
            if (termekId <= 0 || megnevezes.Length == 0 || mertekegyseg.Length == 0
                || eredmenyek.IsDBNull(3) || eredmenyek.GetDecimal(3) < 0
                || eredmenyek.IsDBNull(4) || !AfaKezelo.TryTermekAfaKulcs(eredmenyek.GetString(4), out decimal afa))
            {
                hianyosDarab++;
                continue;
            }
            termekek.Add(new OfflineTermek(termekId, megnevezes, mertekegyseg, eredmenyek.GetDecimal(3),
                afa, eredmenyek.GetBoolean(5), eredmenyek.GetBoolean(6),
                cikkszamok.TryGetValue(termekId, out string? cikkszam) ? cikkszam : null));
        }
        return new(hatokor, adotorzs, keszult, [.. termekek]);
    }

    /// <summary>
    /// Rows come newest first by id. Blank numbers are dropped, and the rest are grouped per
    /// product, de-duplicated case-insensitively and joined with "; ". For example, "AB1", "ab1"
    /// and "X2" give "AB1; X2".
    /// </summary>
    private static Dictionary<int, string> CikkszamokOlvasasa(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            """
            SELECT termek_id, eredeti_cikkszam
            FROM termek_cikkszamok
            ORDER BY termek_cikkszam_id DESC
            """;
        using SqliteDataReader eredmenyek = parancs.ExecuteReader();
        List<(int TermekId, string Cikkszam)> nyers = [];
        while (eredmenyek.Read())
        {
            string cikkszam = eredmenyek.GetString(1).Trim();
            if (cikkszam.Length > 0)
                nyers.Add((eredmenyek.GetInt32(0), cikkszam));
        }
        return nyers.GroupBy(x => x.TermekId)
            .ToDictionary(x => x.Key, x => string.Join("; ", x.Select(t => t.Cikkszam)
                .Distinct(StringComparer.OrdinalIgnoreCase)));
    }
}
