using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A 10 -> 11 sémaváltozás: a bevételezési tételekhez bekerült az ÁFA-jelleg.
/// A meglévő sorok az üres értéket kapják, hogy a régi bevételezések ne vesszenek el.
/// </summary>
public sealed class AdatbazisMigracio_10_11_BevetelezesFad : IAdatbazisMigracio
{
    public int ForrasVerzio => 10;
    public int CelVerzio => 11;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // SQLite needs a non-null default to add a NOT NULL column. Existing rows receive the
        // empty string.
        parancs.CommandText =
            "ALTER TABLE \"bevetelezes_tetelek\" ADD COLUMN \"afa_jelleg\" " +
            "TEXT NOT NULL DEFAULT '';";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 11 -> 12 sémaváltozás: a NAV tranzakciónaplóhoz ezentúl éles vagy teszt
/// környezetet rendel. A régi naplók a teszt környezetet kapják.
/// </summary>
public sealed class AdatbazisMigracio_11_12_NavKornyezet : IAdatbazisMigracio
{
    public int ForrasVerzio => 11;
    public int CelVerzio => 12;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Existing log rows receive TESZT through the default.
        parancs.CommandText =
            "ALTER TABLE \"nav_tranzakciok\" ADD COLUMN \"kornyezet\" " +
            "TEXT NOT NULL DEFAULT 'TESZT';";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 12 -> 13 sémaváltozás: a bevételezés utólag érvényteleníthető, a nyilvántartás
/// pedig nem törlődik. Az új mezők a régi bevételezéseket nem érvénytelenítettként
/// kezelik.
/// </summary>
public sealed class AdatbazisMigracio_12_13_BevetelezesErvenytelenites : IAdatbazisMigracio
{
    public int ForrasVerzio => 12;
    public int CelVerzio => 13;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // The default 0 marks every existing receipt as not invalidated. The time and reason
        // columns stay NULL for them.
        parancs.CommandText =
            "ALTER TABLE \"bevetelezesek\" ADD COLUMN \"ervenytelenitve\" " +
            "INTEGER NOT NULL DEFAULT 0;";
        parancs.ExecuteNonQuery();

        // SQLite's ADD COLUMN adds one column per statement, so each column needs its own command.
        parancs.CommandText =
            "ALTER TABLE \"bevetelezesek\" ADD COLUMN \"ervenytelenitve_ideje\" TEXT NULL;";
        parancs.ExecuteNonQuery();

        parancs.CommandText =
            "ALTER TABLE \"bevetelezesek\" ADD COLUMN \"ervenytelenitve_oka\" TEXT NULL;";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 13 -> 14 sémaváltozás: minden partnerhez egy nullable kedvezmény-százalék.
/// Nem kényszerített DEFAULT: `NULL` = nincs alapértelmezett kedvezmény, `0` = explicit 0%.
/// Idempotensen ellenőrzi, hogy az oszlop még nem létezik-e (SQLite nem támogatja az
/// `ADD COLUMN IF NOT EXISTS`-et), mielőtt futtatná.
/// </summary>
public sealed class AdatbazisMigracio_13_14_PartnerKedvezmeny : IAdatbazisMigracio
{
    public int ForrasVerzio => 13;
    public int CelVerzio => 14;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Idempotencia-ellenőrzés: ha az oszlop már létezik, ne próbáljuk újra
        // felvenni — "duplicate column name" hiba helyett csendben kihagyjuk.
        parancs.CommandText =
            "SELECT 1 FROM pragma_table_info('partnerek') WHERE name = 'kedvezmeny_szazalek' LIMIT 1;";
        // ExecuteScalar returns null when the query yields no row, which means the column is still
        // missing.
        if (parancs.ExecuteScalar() != null)
        {
            return;
        }

        parancs.CommandText =
            "ALTER TABLE \"partnerek\" ADD COLUMN \"kedvezmeny_szazalek\" TEXT NULL;";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 14 -> 15 sémaváltozás: a nyugták és számlák explicit bizonylatforrást kapnak;
/// a korábban importként felismerhető bizonylatok az IMPORT forrást kapják.
/// </summary>
public sealed class AdatbazisMigracio_14_15_BizonylatForras : IAdatbazisMigracio
{
    public int ForrasVerzio => 14;
    public int CelVerzio => 15;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        HozzaadForrasOszlopot(kapcsolat, tranzakcio, "nyugtak");
        HozzaadForrasOszlopot(kapcsolat, tranzakcio, "szamlak");
    }

    private static void HozzaadForrasOszlopot(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string tablaNev)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Idempotens ellenőrzés (ld. a 13 -> 14-es migrációban leírt indokot is).
        parancs.CommandText =
            $"SELECT 1 FROM pragma_table_info('{tablaNev}') WHERE name = 'bizonylat_forras' LIMIT 1;";
        // When the column is added, existing rows receive LELTAR as their source.
        if (parancs.ExecuteScalar() == null)
        {
            parancs.CommandText =
                $"ALTER TABLE \"{tablaNev}\" ADD COLUMN \"bizonylat_forras\" TEXT NOT NULL DEFAULT 'LELTAR';";
            parancs.ExecuteNonQuery();
        }

        // A rögzítő személy nélküli, ismeretlen dokumentum- és nyomtatási állapotú
        // sorok importból származnak.
        parancs.CommandText =
            $"UPDATE \"{tablaNev}\" SET \"bizonylat_forras\" = 'IMPORT' " +
            "WHERE \"rogzitette_szemely_id\" IS NULL " +
            "AND lower(trim(coalesce(\"dokumentum_allapot\", ''))) = 'ismeretlen' " +
            "AND lower(trim(coalesce(\"nyomtatasi_allapot\", ''))) = 'ismeretlen';";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 15 -> 16 sémaváltozás: a bevételezésekhez bekerül az Excel-import állapotát
/// tároló JSON-oszlop; a régi sorokban üres marad.
/// </summary>
public sealed class AdatbazisMigracio_15_16_ExcelBevetelezesAllapot : IAdatbazisMigracio
{
    public int ForrasVerzio => 15;
    public int CelVerzio => 16;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            "ALTER TABLE \"bevetelezesek\" ADD COLUMN \"excel_import_allapot_json\" TEXT NULL;";
        parancs.ExecuteNonQuery();
    }
}

/// <summary>
/// A 16 -> 17 sémaváltozás: a bevételezés ideiglenes, nem végleges pihenőpontja. Az
/// SQL-oszlopok ugyanazok maradnak; új adat nem kerül be, csak a sémaverzió lép.
/// </summary>
public sealed class AdatbazisMigracio_16_17_BevetelezesPiszkozatTetel : IAdatbazisMigracio
{
    public int ForrasVerzio => 16;
    public int CelVerzio => 17;

    /// <summary>
    /// This step has no body but must stay registered, because KeszitTerv throws when any N -&gt;
    /// N+1 link is missing.
    /// </summary>
    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        // Szándékosan nincs DDL.
    }
}
