using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A bevételezés csomag-adatai oszlopok formájában is megjelennek a táblákban.
public sealed class AdatbazisMigracio_35_36_BevetelezesCsomag : IAdatbazisMigracio
{
    public int ForrasVerzio => 35;
    public int CelVerzio => 36;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        foreach (string tabla in new[] { "bevetelezes_tetelek", "tranzakciok" })
        {
            foreach (string oszlop in new[]
            {
                "csomag_mennyiseg",
                "csomag_netto_egysegar",
                "csomag_darabszam",
                "csomag_azonosito"
            })
            {
                using (SqliteCommand parancs = kapcsolat.CreateCommand())
                {
                    parancs.Transaction = tranzakcio;
                    parancs.CommandText =
@"SELECT 1
FROM pragma_table_info($tabla)
WHERE name = $oszlop;";
                    _ = parancs.Parameters.AddWithValue("$tabla", tabla);
                    _ = parancs.Parameters.AddWithValue("$oszlop", oszlop);
                    if (parancs.ExecuteScalar() is not null)
                    {
                        // continue moves on to the next column, and the using block disposes the
                        // lookup command first.
                        continue;
                    }
                }

                using SqliteCommand hozzaadas = kapcsolat.CreateCommand();
                hozzaadas.Transaction = tranzakcio;
                hozzaadas.CommandText =
                    "ALTER TABLE \"" + tabla + "\" ADD COLUMN \"" + oszlop + "\" " +
                    (oszlop == "csomag_darabszam" ? "INTEGER" : "TEXT") + " NULL;";
                _ = hozzaadas.ExecuteNonQuery();
            }
        }
    }
}
