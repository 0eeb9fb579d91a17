/*
 * Stores the label settings of a product as a JSON list in its "cimkek_json" column. Betolt checks
 * the row, deserializes the list and validates it. Ment validates and serializes the list and
 * skips unchanged text. Otherwise it writes the column and saves, restoring the row if either step
 * fails. Both paths require a live "leltar" row inside a DataSet and a list whose entries have
 * non-empty, distinct template ids.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal sealed class TermekCimke
    {
        public Guid SablonAzonosito { get; set; } = Guid.Empty;

        /// <summary>
        /// A null name or price format is left out of the written JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? Nev { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public CimkeArFormatum? ArFormatum { get; set; }

        public Dictionary<Guid, string> KotetlenSzovegek { get; set; } = [];
    }

    internal static class TermekCimkeKezelo
    {
        internal const string OszlopNev = "cimkek_json";

        internal static List<TermekCimke> Betolt(DataRow termek)
        {
            EllenorizTermeket(termek);

            try
            {
                // A JSON null gives a null list, which Ellenoriz then rejects.
                var cimkek = JsonSerializer.Deserialize<List<TermekCimke>>((string)termek[OszlopNev]);
                Ellenoriz(cimkek);
                return cimkek!;
            }
            catch (JsonException hiba)
            {
                // Only JSON parse errors are wrapped here; validation failures already throw
                // InvalidDataException.
                throw new InvalidDataException("A termék címkebeállításai nem olvashatók.", hiba);
            }
        }

        internal static void Ment(DataRow termek, IReadOnlyList<TermekCimke> cimkek, Action mentes)
        {
            EllenorizTermeket(termek);
            ArgumentNullException.ThrowIfNull(mentes);
            Ellenoriz(cimkek);

            string szoveg = JsonSerializer.Serialize(cimkek);
            // An ordinal match with the stored text skips both the write and the save.
            if (string.Equals((string)termek[OszlopNev], szoveg, StringComparison.Ordinal))
                return;

            DataRowAllapotPillanatkep allapot = DataRowAllapotKezelo.Rogzit(termek);
            try
            {
                termek[OszlopNev] = szoveg;
                mentes();
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(allapot);
                throw;
            }
        }

        private static void EllenorizTermeket(DataRow? termek)
        {
            // A null row fails here too, since the null-conditional access makes the table name
            // compare unequal.
            if (termek?.Table.TableName != "leltar" || termek.Table.DataSet == null
                || termek.RowState is DataRowState.Detached or DataRowState.Deleted)
            {
                throw new InvalidOperationException("A címkéhez egy létező termék szükséges.");
            }
        }

        private static void Ellenoriz(IReadOnlyList<TermekCimke>? cimkek)
        {
            // An entry fails when it is null, has an empty template id, a null text map, an empty
            // Guid key or an undefined price format value; a list with two entries sharing a
            // SablonAzonosito fails as well.
            if (cimkek == null || cimkek.Any(static c => c == null || c.SablonAzonosito == Guid.Empty
                || c.KotetlenSzovegek == null || c.KotetlenSzovegek.ContainsKey(Guid.Empty)
                || c.ArFormatum is { } arFormatum && !Enum.IsDefined(arFormatum))
                || cimkek.Select(static c => c.SablonAzonosito).Distinct().Count() != cimkek.Count)
            {
                throw new InvalidDataException("Érvénytelen vagy ismétlődő termék–címkesablon hozzárendelés.");
            }
        }
    }
}
