namespace LELTAR.Shared;

// A NAV-beküldési kérés archiválásához szükséges oszlopok felvétele.
public sealed class AdatbazisMigracio_29_30_NavBekuldesKeresArchivum : IAdatbazisMigracio
{
    public int ForrasVerzio => 29;
    public int CelVerzio => 30;

    public void Vegrehajt(
        Microsoft.Data.Sqlite.SqliteConnection kapcsolat,
        Microsoft.Data.Sqlite.SqliteTransaction tranzakcio)
    {
        HozzaadOszlopot(kapcsolat, tranzakcio, "bekuldes_keres_utf8", "BLOB NULL");
        HozzaadOszlopot(kapcsolat, tranzakcio, "bekuldes_keres_sha256", "TEXT NULL");
        HozzaadOszlopot(kapcsolat, tranzakcio, "bekuldes_keres_rogzitve", "TEXT NULL");
    }

    // Az oszlopot csak akkor veszi fel, ha a pragma_table_info alapján még nem létezik.
    private static void HozzaadOszlopot(
        Microsoft.Data.Sqlite.SqliteConnection kapcsolat,
        Microsoft.Data.Sqlite.SqliteTransaction tranzakcio,
        string oszlopNev,
        string tipusDefinicio)
    {
        using (Microsoft.Data.Sqlite.SqliteCommand keresParancs = kapcsolat.CreateCommand())
        {
            keresParancs.Transaction = tranzakcio;
            keresParancs.CommandText =
                "SELECT 1 FROM pragma_table_info($tabla_nev) WHERE name = $oszlop_nev LIMIT 1;";
            keresParancs.Parameters.AddWithValue("$tabla_nev", "nav_tranzakciok");
            keresParancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
            // ExecuteScalar returns null when the SELECT yields no row, so a non-null result means
            // the column already exists and nothing is altered.
            if (keresParancs.ExecuteScalar() is not null)
            {
                return;
            }
        }

        using Microsoft.Data.Sqlite.SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Identifiers cannot be bound as parameters, so the name and type are concatenated into
        // the SQL text.
        parancs.CommandText =
            "ALTER TABLE \"nav_tranzakciok\" ADD COLUMN \"" + oszlopNev + "\" " + tipusDefinicio + ";";
        _ = parancs.ExecuteNonQuery();
    }
}
