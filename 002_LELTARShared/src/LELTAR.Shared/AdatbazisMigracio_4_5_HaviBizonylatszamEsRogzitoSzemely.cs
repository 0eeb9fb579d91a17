/*
 * Brings a version 4 SQLite schema to version 5 inside the caller's transaction. It first adds a
 * nullable rogzitette_szemely_id column to five document tables, then fills every blank
 * bizonylatszam in each of those tables. For each table, one pass reads all rows in date-then-id
 * order and records, per year and month, the next free sequence number after the existing numbers.
 * A second pass writes the missing numbers in that same order, continuing each month's counter. A
 * missing or unparsable date on a row that needs a number, or an update that does not hit exactly
 * one row, throws InvalidOperationException.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 4. → 5.: rögzítő személy és havi bizonylatszámok.
    /// A régi adatok a dokumentum rögzítési ideje alapján, havi újrakezdéssel számozódnak.
    /// </summary>
    public sealed class AdatbazisMigracio_4_5_HaviBizonylatszamEsRogzitoSzemely : IAdatbazisMigracio
    {
        /// <summary>
        /// Snapshot of one row taken while reading, so that every update runs after the reader is
        /// closed. Datum is parsed only for rows with a blank number; other rows keep default.
        /// </summary>
        private sealed class BizonylatSor
        {
            internal BizonylatSor(int id, DateTime datum, string bizonylatszam)
            {
                Id = id;
                Datum = datum;
                // Null becomes an empty string, so the later whitespace checks need no null case.
                Bizonylatszam = bizonylatszam ?? "";
            }

            internal int Id { get; }
            internal DateTime Datum { get; }
            internal string Bizonylatszam { get; }
        }

        public int ForrasVerzio => 4;
        public int CelVerzio => 5;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            // Each ALTER runs without an existence check, so this step expects the column to be
            // absent on every table.
            HozzaadRogzitoSzemelyOszlopot(kapcsolat, tranzakcio, "nyugtak");
            HozzaadRogzitoSzemelyOszlopot(kapcsolat, tranzakcio, "szamlak");
            HozzaadRogzitoSzemelyOszlopot(kapcsolat, tranzakcio, "szallitolevelek");
            HozzaadRogzitoSzemelyOszlopot(kapcsolat, tranzakcio, "bevetelezesek");
            HozzaadRogzitoSzemelyOszlopot(kapcsolat, tranzakcio, "keszletkorrekciok");

            // Each table is numbered on its own with its own prefix; nyugtak and szamlak take the
            // month from "datum", the other tables from "letrehozva".
            KitoltHianyzoBizonylatszamokat(kapcsolat, tranzakcio, "nyugtak", "nyugta_id", "datum", "NY");
            KitoltHianyzoBizonylatszamokat(kapcsolat, tranzakcio, "szamlak", "szamla_id", "datum", "SZ");
            KitoltHianyzoBizonylatszamokat(kapcsolat, tranzakcio, "szallitolevelek", "szallitolevel_id", "letrehozva", "SL");
            KitoltHianyzoBizonylatszamokat(kapcsolat, tranzakcio, "bevetelezesek", "bevetelezes_id", "letrehozva", "BEV");
            KitoltHianyzoBizonylatszamokat(kapcsolat, tranzakcio, "keszletkorrekciok", "keszletkorrekcio_id", "letrehozva", "KK");
        }

        private static void HozzaadRogzitoSzemelyOszlopot(SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"rogzitette_szemely_id\" INTEGER NULL;";
            parancs.ExecuteNonQuery();
        }

        private static void KitoltHianyzoBizonylatszamokat(SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string idOszlop,
            string datumOszlop,
            string prefix)
        {
            var sorok = new List<BizonylatSor>();
            // Maps a fixed-width year-month key to the next free sequence number for that month.
            var kovetkezo = new Dictionary<string, int>(StringComparer.Ordinal);

            using (var olvaso = kapcsolat.CreateCommand())
            {
                olvaso.Transaction = tranzakcio;
                // Ordering by date and then by id makes the fill order chronological, and fixed
                // for rows that share a date.
                olvaso.CommandText =
                    "SELECT \"" + idOszlop + "\", \"" + datumOszlop + "\", \"bizonylatszam\" " +
                    "FROM \"" + tablaNev + "\" ORDER BY \"" + datumOszlop + "\", \"" + idOszlop + "\";";

                using var reader = olvaso.ExecuteReader();
                while (reader.Read())
                {
                    var id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                    var bizonylatszam = reader.IsDBNull(2) ? "" : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture) ?? "";
                    // Only rows that need a number have their date read, so rows that already have
                    // a number never fail on a bad or missing date.
                    var datum = string.IsNullOrWhiteSpace(bizonylatszam)
                        ? OlvasDatumot(reader.IsDBNull(1) ? null : reader.GetValue(1), tablaNev, id)
                        : default;
                    sorok.Add(new BizonylatSor(id, datum, bizonylatszam));

                    // Existing numbers that do not parse for this prefix leave the counters
                    // unchanged.
                    if (BizonylatSorszamKezelo.TryParse(prefix, bizonylatszam, out var ev,
                        out var honap, out var folyamatosSorszam))
                    {
                        var kulcs = HonapKulcs(ev, honap);
                        // Keeping the larger value makes the counter the month's maximum plus one,
                        // whatever order the numbers arrive in. For example, 7 followed by 5
                        // leaves it at 8.
                        if (!kovetkezo.TryGetValue(kulcs, out var jelenlegi) ||
                            folyamatosSorszam >= jelenlegi)
                        {
                            kovetkezo[kulcs] = folyamatosSorszam + 1;
                        }
                    }
                }
            }

            // Writes start only after the reader's using block has ended.
            foreach (var sor in sorok)
            {
                if (!string.IsNullOrWhiteSpace(sor.Bizonylatszam))
                {
                    continue;
                }

                // Year and Month come from the parsed value as stored. RoundtripKind keeps its
                // kind, so no time-zone shift moves a row into another month.
                var kulcs = HonapKulcs(sor.Datum.Year, sor.Datum.Month);
                // A month with no existing numbers starts at 1.
                var kovetkezoSorszam = kovetkezo.TryGetValue(kulcs, out var aktualis) ? aktualis : 1;
                var bizonylatszam = BizonylatSorszamKezelo.Formaz(prefix, sor.Datum, kovetkezoSorszam);

                using var iro = kapcsolat.CreateCommand();
                iro.Transaction = tranzakcio;
                iro.CommandText =
                    "UPDATE \"" + tablaNev + "\" SET \"bizonylatszam\" = $szam WHERE \"" + idOszlop + "\" = $id;";
                iro.Parameters.AddWithValue("$szam", bizonylatszam);
                iro.Parameters.AddWithValue("$id", sor.Id);
                // An id that matches no row, or more than one row, aborts the migration with an
                // exception.
                if (iro.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "A hiányzó bizonylatszám nem tölthető ki: " + tablaNev + " #" + sor.Id + ".");
                }

                // Advances the month's counter. For example, with an existing maximum of 7, two
                // blank rows in that month get 8 and then 9.
                kovetkezo[kulcs] = kovetkezoSorszam + 1;
            }
        }

        /// <summary>
        /// Accepts only the round-trip "O" text format. Null, DBNull, any other format, and
        /// DateTime.MinValue all throw with the table name and id.
        /// </summary>
        private static DateTime OlvasDatumot(object ertek, string tablaNev, int id)
        {
            if (ertek == null || ertek == DBNull.Value)
            {
                throw new InvalidOperationException(
                    "A hiányzó bizonylatszámhoz nem tartozik dátum: " + tablaNev + " #" + id + ".");
            }

            if (!DateTime.TryParseExact(Convert.ToString(ertek, CultureInfo.InvariantCulture) ?? "", "O",
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var datum) ||
                datum == DateTime.MinValue)
            {
                throw new InvalidOperationException(
                    "A hiányzó bizonylatszámhoz érvénytelen dátum tartozik: " + tablaNev + " #" + id + ".");
            }

            return datum;
        }

        /// <summary>
        /// Zero-padding makes keys built from parsed numbers and from dates identical for the same
        /// month. For example, year 5 and month 3 give "000503".
        /// </summary>
        private static string HonapKulcs(int ev, int honap)
        {
            return ev.ToString("D4", CultureInfo.InvariantCulture) +
                   honap.ToString("D2", CultureInfo.InvariantCulture);
        }
    }
}
