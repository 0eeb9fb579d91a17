/*
 * Enforces case-insensitive uniqueness of invoice document numbers with a partial unique SQLite
 * index, and checks that an existing index has exactly the expected shape. Creation first looks
 * for duplicates and refuses, naming one, then drops and recreates the index, all on the caller's
 * connection and optional transaction. The check passes only when three probes agree: the index is
 * listed as unique and partial on the table, its single key column is bizonylatszam ascending with
 * NOCASE, and its stored SQL ends with the expected WHERE clause.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

internal static class SzamlaBizonylatszamEgyedisegKezelo
{
    internal const string TablaNev = "szamlak";
    internal const string OszlopNev = "bizonylatszam";
    internal const string IndexNev = "ux_szamlak_bizonylatszam";

    internal static void BiztositEgyediIndexet(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio)
    {
        if (kapcsolat is null)
            throw new ArgumentNullException(nameof(kapcsolat));

        // Checked first because creating a unique index over duplicates fails in SQLite anyway;
        // this way the message names an offending number.
        if (VanDuplikaltBizonylatszam(kapcsolat, tranzakcio, out var duplikaltBizonylatszam))
        {
            throw new InvalidDataException(
                "A számlaszám-egyediségi védelem nem kapcsolható be, mert a saját adatbázisban már duplikált számlaszám található: "
                + duplikaltBizonylatszam + ".");
        }

        // Without the drop, CREATE would fail on an existing index of the same name, even when
        // that index has a different definition.
        using (var torles = kapcsolat.CreateCommand())
        {
            torles.Transaction = tranzakcio;
            torles.CommandText = "DROP INDEX IF EXISTS \"" + IndexNev + "\";";
            torles.ExecuteNonQuery();
        }

        using var letrehozas = kapcsolat.CreateCommand();
        letrehozas.Transaction = tranzakcio;
        // Empty or space-only numbers fall outside the WHERE clause, so many rows may lack a
        // number; 'ABC1' and 'abc1' collide under NOCASE.
        letrehozas.CommandText =
            "CREATE UNIQUE INDEX \"" + IndexNev + "\" " +
            "ON \"" + TablaNev + "\" (\"" + OszlopNev + "\" COLLATE NOCASE) " +
            "WHERE \"" + OszlopNev + "\" IS NOT NULL AND TRIM(\"" + OszlopNev + "\") <> '';";
        letrehozas.ExecuteNonQuery();
    }

    internal static bool LetezikEgyediIndex(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio = null)
    {
        if (kapcsolat is null)
            throw new ArgumentNullException(nameof(kapcsolat));

        if (!LetezikNevSzerintEgyediPartialIndex(kapcsolat, tranzakcio))
            return false;

        if (!MegfeleloIndexOszlopEsKollacio(kapcsolat, tranzakcio))
            return false;

        return MegfeleloPartialFeltetel(kapcsolat, tranzakcio);
    }

    private static bool LetezikNevSzerintEgyediPartialIndex(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio)
    {
        using var listaParancs = kapcsolat.CreateCommand();
        listaParancs.Transaction = tranzakcio;
        listaParancs.CommandText = "PRAGMA index_list(\"" + TablaNev + "\");";

        using var olvaso = listaParancs.ExecuteReader();
        while (olvaso.Read())
        {
            // index_list columns: 1 is the name, compared case-sensitively, 2 the unique flag, 4
            // the partial flag.
            var nev = olvaso.IsDBNull(1) ? "" : olvaso.GetString(1);
            var egyedi = !olvaso.IsDBNull(2) && olvaso.GetInt32(2) != 0;
            var reszleges = !olvaso.IsDBNull(4) && olvaso.GetInt32(4) != 0;
            if (string.Equals(nev, IndexNev, StringComparison.Ordinal) && egyedi && reszleges)
                return true;
        }

        return false;
    }

    private static bool MegfeleloIndexOszlopEsKollacio(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio)
    {
        using var xinfoParancs = kapcsolat.CreateCommand();
        xinfoParancs.Transaction = tranzakcio;
        xinfoParancs.CommandText = "PRAGMA index_xinfo(\"" + IndexNev + "\");";

        var kulcsOszlopok = 0;
        using var olvaso = xinfoParancs.ExecuteReader();
        while (olvaso.Read())
        {
            // index_xinfo column 5 marks key columns, so the trailing rowid entry is skipped;
            // columns 2, 3 and 4 are name, descending flag and collation.
            var kulcsbanVan = !olvaso.IsDBNull(5) && olvaso.GetInt32(5) != 0;
            if (!kulcsbanVan)
                continue;

            kulcsOszlopok++;
            var oszlopNev = olvaso.IsDBNull(2) ? "" : olvaso.GetString(2);
            var csokkeno = !olvaso.IsDBNull(3) && olvaso.GetInt32(3) != 0;
            var kollacio = olvaso.IsDBNull(4) ? "" : olvaso.GetString(4);
            if (!string.Equals(oszlopNev, OszlopNev, StringComparison.Ordinal) ||
                csokkeno ||
                !string.Equals(kollacio, "NOCASE", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Zero key columns, as for a missing index, or more than one, fails.
        return kulcsOszlopok == 1;
    }

    private static bool MegfeleloPartialFeltetel(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio)
    {
        using var sqlParancs = kapcsolat.CreateCommand();
        sqlParancs.Transaction = tranzakcio;
        sqlParancs.CommandText =
            "SELECT sql FROM sqlite_schema WHERE type = 'index' AND name = $nev AND tbl_name = $tabla;";
        sqlParancs.Parameters.AddWithValue("$nev", IndexNev);
        sqlParancs.Parameters.AddWithValue("$tabla", TablaNev);

        // A missing index gives null, hence an empty string that fails; WHERE "bizonylatszam" IS
        // NOT NULL AND TRIM("bizonylatszam") <> '' canonicalises to the expected suffix, compared
        // ignoring case.
        var sql = KanonizalIndexSql(Convert.ToString(sqlParancs.ExecuteScalar()) ?? "");
        return sql.EndsWith(
            "WHEREBIZONYLATSZAMISNOTNULLANDTRIM(BIZONYLATSZAM)<>''",
            StringComparison.OrdinalIgnoreCase);
    }

    private static string KanonizalIndexSql(string sql)
    {
        // Removes whitespace, identifier quotes and trailing semicolons, so equivalent definitions
        // that differ only in spacing or quoting compare equal.
        return new string((sql ?? "")
            .Where(karakter => !char.IsWhiteSpace(karakter)
                && karakter != '"'
                && karakter != '`'
                && karakter != '['
                && karakter != ']')
            .ToArray())
            .TrimEnd(';');
    }

    private static bool VanDuplikaltBizonylatszam(
        SqliteConnection kapcsolat,
        SqliteTransaction? tranzakcio,
        out string bizonylatszam)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Uses the same blank filter and NOCASE grouping as the index, so it finds the rows the
        // index would reject; LIMIT 1 keeps one example.
        parancs.CommandText =
            "SELECT \"" + OszlopNev + "\" FROM \"" + TablaNev + "\" " +
            "WHERE \"" + OszlopNev + "\" IS NOT NULL AND TRIM(\"" + OszlopNev + "\") <> '' " +
            "GROUP BY \"" + OszlopNev + "\" COLLATE NOCASE HAVING COUNT(*) > 1 LIMIT 1;";

        var eredmeny = parancs.ExecuteScalar();
        if (eredmeny is null or DBNull)
        {
            bizonylatszam = "";
            return false;
        }

        bizonylatszam = Convert.ToString(eredmeny) ?? "";
        return true;
    }
}
