/*
 * Moves product item numbers out of the "cikk" column of the "leltar" table into a new
 * "termek_cikkszamok" table, then drops the old column, all on the caller's connection and
 * transaction. Vegrehajt first checks which model is present. If both or neither are present it
 * throws; if only the new table exists it returns without changes. Otherwise it reads the old
 * values and a product-to-supplier map, creates the table, inserts one row per value and drops the
 * column last, so every read finishes while the source column still exists. Repeated item numbers
 * get a bracketed suffix built from the supplier name, which is also stored on its own in
 * "leltar_toldalek".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;


namespace LELTAR.Shared;

/// <summary>
/// A 17 -> 18 sémaváltozás: a termékcikkszámok a leltár régi cikk oszlopából külön
/// táblába kerülnek, nem egyedi cikkszám esetén beszállítóból képzett toldalékkal
/// megkülönböztetett megjelenített értékkel.
/// </summary>
public sealed class AdatbazisMigracio_17_18_TermekAzonositok : IAdatbazisMigracio
{
    private const string SorrendOszlop = "__leltar_sorrend";
    private const string MegjelenitettOszlop = "megjelenitett_cikkszam";
    private const string LeltarToldalekOszlop = "leltar_toldalek";

    /// <summary>
    /// The planner accepts this step only because the target is exactly the source plus one.
    /// </summary>
    public int ForrasVerzio => 17;
    public int CelVerzio => 18;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        // Both checks run inside the given transaction, so they see the same state that the later
        // steps change.
        bool regiOszlopVan = OszlopLetezik(kapcsolat, tranzakcio, "leltar", "cikk");
        bool azonositoTablaVan = TablaLetezik(kapcsolat, tranzakcio, "termek_cikkszamok");

        // Finding both markers means a mixed schema. Throwing here stops the step before any table
        // is created or any column is dropped.
        if (regiOszlopVan && azonositoTablaVan)
        {
            throw new InvalidDataException(
                "A 17 -> 18 adatbázis-migráció nem indítható el, mert a régi és az új cikkszámmodell egyszerre van jelen.");
        }

        if (!regiOszlopVan && !azonositoTablaVan)
        {
            throw new InvalidDataException(
                "A 17 -> 18 adatbázis-migráció nem találta sem a régi cikk oszlopot, sem az új termékcikkszám-táblát.");
        }

        // Only the new table exists, so the step counts as already applied and the database can
        // still advance to version 18.
        if (!regiOszlopVan)
        {
            // Az új modell már megvan, nincs teendő.
            return;
        }

        // Both reads must happen before the column is dropped, because they are the only copy of
        // the old values.
        var regiCikkszamok = OlvasRegiCikkszamokat(kapcsolat, tranzakcio);
        var beszallitok = OlvasBeszallitoKapcsolatokat(kapcsolat, tranzakcio);

        // The CREATE has no IF NOT EXISTS. The checks above guarantee the table is absent at this
        // point.
        LetrehozCikkszamTablat(kapcsolat, tranzakcio);
        AtviszCikkszamokat(kapcsolat, tranzakcio, regiCikkszamok, beszallitok);
        EltavolitRegiCikkszamOszlopot(kapcsolat, tranzakcio);
    }

    /// <summary>
    /// Counts rows in sqlite_master of type 'table' with the given name, passed as a bound
    /// parameter. Any count above zero means the table exists.
    /// </summary>
    private static bool TablaLetezik(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string tablaNev)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $tabla_nev;";
        parancs.Parameters.AddWithValue("$tabla_nev", tablaNev);
        return Convert.ToInt32(parancs.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private static bool OszlopLetezik(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string tablaNev,
        string oszlopNev)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = $"PRAGMA table_info(\"{tablaNev.Replace("\"", "\"\"")}\");";
        using var olvaso = parancs.ExecuteReader();
        while (olvaso.Read())
        {
            // The match ignores case, in line with how SQLite treats identifiers.
            if (string.Equals(olvaso.GetString(1), oszlopNev, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rows whose "cikk" is null or blank after trimming are skipped and get no row in the new
    /// table. Ordering by "__leltar_sorrend" fixes which of several equal numbers is met first and
    /// keeps the plain value.
    /// </summary>
    private static List<RegiCikkszam> OlvasRegiCikkszamokat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        var eredmeny = new List<RegiCikkszam>();
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            "SELECT \"azonosito\", \"cikk\" FROM \"leltar\" WHERE trim(coalesce(\"cikk\", '')) <> '' ORDER BY \"__leltar_sorrend\";";
        using var olvaso = parancs.ExecuteReader();
        while (olvaso.Read())
        {
            eredmeny.Add(new RegiCikkszam
            {
                TermekId = olvaso.GetInt32(0),
                Cikkszam = olvaso.GetString(1).Trim()
            });
        }

        return eredmeny;
    }

    /// <summary>
    /// Builds, for each product, its single supplier in three passes. The first pass maps product
    /// id ("sorsz") to the set of trimmed names from "beforr", so "Alfa Kft" and "ALFA KFT" count
    /// once under current-culture case folding. The second pass maps supplier name to every id in
    /// "beszallitok". The third pass keeps only products with exactly one name.
    /// </summary>
    private static Dictionary<int, BeszallitoKapcsolat> OlvasBeszallitoKapcsolatokat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        var termekIdkHozzaBeszallitoNevek = new Dictionary<int, HashSet<string>>();
        using (var parancs = kapcsolat.CreateCommand())
        {
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT \"sorsz\", trim(\"beforr\") FROM \"beforr\" WHERE \"sorsz\" IS NOT NULL AND trim(coalesce(\"beforr\", '')) <> '';";
            using var olvaso = parancs.ExecuteReader();
            while (olvaso.Read())
            {
                var termekId = olvaso.GetInt32(0);
                if (!termekIdkHozzaBeszallitoNevek.TryGetValue(termekId, out var nevek))
                {
                    nevek = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    termekIdkHozzaBeszallitoNevek.Add(termekId, nevek);
                }

                nevek.Add(olvaso.GetString(1));
            }
        }

        var idPerBeszallitoNev = new Dictionary<string, List<int>>(StringComparer.CurrentCultureIgnoreCase);
        using (var parancs = kapcsolat.CreateCommand())
        {
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT \"beszallito_id\", trim(\"beszallito_nev\") FROM \"beszallitok\" WHERE \"beszallito_id\" IS NOT NULL AND trim(coalesce(\"beszallito_nev\", '')) <> '';";
            using var olvaso = parancs.ExecuteReader();
            while (olvaso.Read())
            {
                var beszallitoNev = olvaso.GetString(1);
                if (!idPerBeszallitoNev.TryGetValue(beszallitoNev, out var ids))
                {
                    ids = new List<int>();
                    idPerBeszallitoNev.Add(beszallitoNev, ids);
                }

                ids.Add(olvaso.GetInt32(0));
            }
        }

        var eredmeny = new Dictionary<int, BeszallitoKapcsolat>();
        foreach (var termekKapcsol in termekIdkHozzaBeszallitoNevek)
        {
            // Products linked to two or more different names get no entry. Their repeated numbers
            // later get the ISMERETLEN token and a null supplier id.
            if (termekKapcsol.Value.Count != 1)
            {
                continue;
            }

            var beszallitoNev = termekKapcsol.Value.Single();
            // If "Alfa" has ids [3, 3], there is one distinct id and the result is 3. Ids [3, 5]
            // give null. A name missing from "beszallitok" also gives null, but the name is still
            // kept for the token.
            int? beszallitoId = idPerBeszallitoNev.TryGetValue(beszallitoNev, out var ids) &&
                ids.Distinct().Count() == 1
                ? ids[0]
                : null;
            eredmeny.Add(termekKapcsol.Key, new BeszallitoKapcsolat
            {
                BeszallitoId = beszallitoId,
                BeszallitoNev = beszallitoNev
            });
        }

        return eredmeny;
    }

    /// <summary>
    /// "__leltar_sorrend" is the primary key and keeps insertion order. "megjelenitett_cikkszam" is
    /// unique under NOCASE, so the database itself rejects a displayed value that repeats apart
    /// from ASCII case.
    /// </summary>
    private static void LetrehozCikkszamTablat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            """
            CREATE TABLE "termek_cikkszamok" (
                "__leltar_sorrend" INTEGER NOT NULL PRIMARY KEY,
                "termek_cikkszam_id" INTEGER NOT NULL UNIQUE,
                "termek_id" INTEGER NOT NULL,
                "eredeti_cikkszam" TEXT NOT NULL,
                "megjelenitett_cikkszam" TEXT COLLATE NOCASE NOT NULL UNIQUE,
                "beszallito_id" INTEGER NULL,
                "leltar_toldalek" TEXT NULL
            );
            """;
        parancs.ExecuteNonQuery();
    }

    private static void AtviszCikkszamokat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        IEnumerable<RegiCikkszam> regiCikkszamok,
        IReadOnlyDictionary<int, BeszallitoKapcsolat> beszallitok)
    {
        // Holds the displayed values inserted so far, compared without case, so collisions are
        // resolved before the unique column would reject a row.
        var foglaltMegjelenitettErtekek =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both counters advance once per inserted row. Post-increment gives the first row order 0
        // and id 1, so equal input always yields equal ids.
        var kovetkezoId = 1;
        // A sorrend a beolvasás sorrendje, így azonos bemenetből azonos,
        // determinisztikus cikkszám-azonosító-készlet jön létre.
        var sorrend = 0;

        // One command with typed parameters is built once; only the values change per row.
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            """
            INSERT INTO "termek_cikkszamok"
                ("__leltar_sorrend", "termek_cikkszam_id", "termek_id", "eredeti_cikkszam",
                 "megjelenitett_cikkszam", "beszallito_id", "leltar_toldalek")
            VALUES
                ($sorrend, $id, $termek_id, $eredeti, $megjelenitett, $beszallito_id, $toldalek);
            """;
        parancs.Parameters.Add("$sorrend", SqliteType.Integer);
        parancs.Parameters.Add("$id", SqliteType.Integer);
        parancs.Parameters.Add("$termek_id", SqliteType.Integer);
        parancs.Parameters.Add("$eredeti", SqliteType.Text);
        parancs.Parameters.Add("$megjelenitett", SqliteType.Text);
        parancs.Parameters.Add("$beszallito_id", SqliteType.Integer);
        parancs.Parameters.Add("$toldalek", SqliteType.Text);

        foreach (var regi in regiCikkszamok)
        {
            // A product missing from the map leaves beszallito null, so a null name and a null
            // supplier id flow on.
            beszallitok.TryGetValue(regi.TermekId, out BeszallitoKapcsolat? beszallito);
            var megjelenitett = KeszitRegiMegjelenitettCikkszamot(
                regi.Cikkszam,
                beszallito?.BeszallitoNev,
                regi.TermekId,
                foglaltMegjelenitettErtekek,
                out var leltarToldalek);

            parancs.Parameters["$sorrend"].Value = sorrend++;
            parancs.Parameters["$id"].Value = kovetkezoId++;
            parancs.Parameters["$termek_id"].Value = regi.TermekId;
            parancs.Parameters["$eredeti"].Value = regi.Cikkszam;
            parancs.Parameters["$megjelenitett"].Value = megjelenitett;
            // A missing supplier id and an empty suffix are stored as SQL NULL, not as 0 or an
            // empty string.
            parancs.Parameters["$beszallito_id"].Value =
                beszallito?.BeszallitoId is { } azonosito ? azonosito : DBNull.Value;
            parancs.Parameters["$toldalek"].Value =
                leltarToldalek.Length > 0 ? leltarToldalek : DBNull.Value;
            parancs.ExecuteNonQuery();
            // The value is marked taken only after a successful insert, so later rows with the
            // same number get a suffix.
            foglaltMegjelenitettErtekek.Add(megjelenitett);
        }
    }

    /// <summary>
    /// If the trimmed number is free, it is returned and the suffix is empty. Otherwise it tries
    /// "A1 [LELTAR-ALFA-KFT]", then "A1 [LELTAR-ALFA-KFT-42]" for product 42, then "-42-2", "-42-3"
    /// and so on until one is free. The out parameter receives the bracket contents that were used.
    /// </summary>
    private static string KeszitRegiMegjelenitettCikkszamot(
        string eredetiCikkszam,
        string? beszallitoNev,
        int termekId,
        ISet<string> foglaltMegjelenitettErtekek,
        out string leltarToldalek)
    {
        var alap = (eredetiCikkszam ?? "").Trim();
        // A null set behaves as an empty one, so the plain value is returned.
        var foglaltok = foglaltMegjelenitettErtekek ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!foglaltok.Contains(alap))
        {
            leltarToldalek = "";
            return alap;
        }

        var token = "LELTAR-" + KeszitRegiBeszallitoTokent(beszallitoNev);
        var toldalek = token;
        var megjelenitett = $"{alap} [{toldalek}]";
        if (foglaltok.Contains(megjelenitett))
        {
            toldalek = $"{token}-{termekId.ToString(CultureInfo.InvariantCulture)}";
            megjelenitett = $"{alap} [{toldalek}]";
        }

        // The loop first tests the id form built just above. It only adds counters from 2 upward
        // while that candidate is still taken.
        for (var sorszam = 2; foglaltok.Contains(megjelenitett); sorszam++)
        {
            toldalek = $"{token}-{termekId.ToString(CultureInfo.InvariantCulture)}-{sorszam.ToString(CultureInfo.InvariantCulture)}";
            megjelenitett = $"{alap} [{toldalek}]";
        }

        leltarToldalek = toldalek;
        return megjelenitett;
    }

    /// <summary>
    /// Turns a supplier name into an uppercase ASCII-like token. For example, "Árvíztűrő Kft."
    /// gives "ARVIZTURO-KFT". The letter Á decomposes to A plus a combining mark, which is dropped.
    /// The space becomes one hyphen, and the trailing period's hyphen is trimmed.
    /// </summary>
    private static string KeszitRegiBeszallitoTokent(string? beszallitoNev)
    {
        var normalizalt = string.IsNullOrWhiteSpace(beszallitoNev)
            ? "ISMERETLEN"
            : beszallitoNev.Trim().Normalize(NormalizationForm.FormD);
        var kimenet = new StringBuilder();
        bool elozoKotojel = false;

        foreach (var karakter in normalizalt)
        {
            // These marks come from the FormD decomposition; skipping them keeps the base letter.
            if (char.GetUnicodeCategory(karakter) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(karakter))
            {
                kimenet.Append(char.ToUpperInvariant(karakter));
                elozoKotojel = false;
            }
            else if (!elozoKotojel && kimenet.Length > 0)
            {
                kimenet.Append('-');
                elozoKotojel = true;
            }
        }

        var token = kimenet.ToString().Trim('-');
        // A name with no letters or digits, such as "---", falls back to ISMERETLEN.
        if (token.Length == 0)
        {
            token = "ISMERETLEN";
        }

        // The token is capped at 32 characters. TrimEnd removes a hyphen left exposed at the cut.
        return token.Length > 32
            ? token[..32].TrimEnd('-')
            : token;
    }

    /// <summary>
    /// Runs last, after all rows are copied. A failure here throws within the caller's transaction
    /// like any earlier step.
    /// </summary>
    private static void EltavolitRegiCikkszamOszlopot(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "ALTER TABLE \"leltar\" DROP COLUMN \"cikk\";";
        parancs.ExecuteNonQuery();
    }

    /// <summary>
    /// One non-blank old value, already trimmed, with the id of the product it belongs to.
    /// </summary>
    private sealed class RegiCikkszam
    {
        internal int TermekId { get; set; }
        internal string Cikkszam { get; set; } = "";
    }

    /// <summary>
    /// The name is always set. The id is null when the name did not resolve to exactly one supplier
    /// id.
    /// </summary>
    private sealed class BeszallitoKapcsolat
    {
        internal int? BeszallitoId { get; set; }
        internal string BeszallitoNev { get; set; } = "";
    }
}
