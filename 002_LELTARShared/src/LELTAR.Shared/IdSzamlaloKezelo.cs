/*
 * Maintains next-id counters stored in a DataTable keyed by id type, with the columns id_tipus and
 * kovetkezo_id. KovetkezoId combines the stored counter with the highest id already in a target
 * table, and BeallitKovetkezoId writes a value back. RogzitAllapot captures a counter row so that
 * VisszaallitAllapot can later undo changes to it, which means the capture must happen before
 * those changes. Rows.Find needs a primary key on the counter table.
 */
using System.Data;

namespace LELTAR.Shared
{
    /// <summary>Egy ID-számláló sorának elmentett állapota a későbbi visszaállításhoz.</summary>
    public sealed class IdSzamlaloAllapot
    {
        internal IdSzamlaloAllapot(string idTipus, bool letezett, DataRowState sorAllapot, object kovetkezoId)
        {
            IdTipus = idTipus;
            Letezett = letezett;
            SorAllapot = sorAllapot;
            KovetkezoId = kovetkezoId;
        }

        public string IdTipus { get; }

        public bool Letezett { get; }

        /// <summary>
        /// Detached marks a counter row that did not exist when the snapshot was taken.
        /// </summary>
        public DataRowState SorAllapot { get; }

        public object KovetkezoId { get; }
    }

    public static class IdSzamlaloKezelo
    {
        /// <summary>A céltábla legnagyobb azonosítója és a tárolt számláló közül a nagyobbat adja.</summary>
        public static int KovetkezoId(DataTable idSzamlalokTabla, string idTipus, DataTable celTabla, string celIdOszlop)
        {
            // Starts at 1, so an empty target table with no counter gives 1. Each row that is not
            // deleted and has an id raises the result to id+1; for example, ids 3 and 7 give 8.
            // Deleted rows are skipped because reading their current values throws.
            int kovetkezo = 1;
            foreach (DataRow sor in celTabla.Rows)
            {
                if (sor.RowState != DataRowState.Deleted && !sor.IsNull(celIdOszlop))
                    kovetkezo = System.Math.Max(kovetkezo, System.Convert.ToInt32(sor[celIdOszlop]) + 1);
            }

            DataRow? szamlaloSor = idSzamlalokTabla.Rows.Find(idTipus);
            if (szamlaloSor == null || szamlaloSor.IsNull("kovetkezo_id"))
                return kovetkezo;

            // The stored counter wins only when it is larger. With a highest id of 7, a stored 5
            // gives 8, while a stored 12 gives 12.
            return System.Math.Max(kovetkezo, System.Convert.ToInt32(szamlaloSor["kovetkezo_id"]));
        }

        public static void BeallitKovetkezoId(DataTable idSzamlalokTabla, string idTipus, int kovetkezoId)
        {
            DataRow? sor = idSzamlalokTabla.Rows.Find(idTipus);
            // A missing counter row is created with both its key and its value. An existing row
            // only has its value overwritten.
            if (sor == null)
            {
                sor = idSzamlalokTabla.NewRow();
                sor["id_tipus"] = idTipus;
                sor["kovetkezo_id"] = kovetkezoId;
                idSzamlalokTabla.Rows.Add(sor);
                return;
            }

            sor["kovetkezo_id"] = kovetkezoId;
        }

        public static IdSzamlaloAllapot RogzitAllapot(DataTable idSzamlalokTabla, string idTipus)
        {
            if (idSzamlalokTabla == null)
                throw new System.ArgumentNullException(nameof(idSzamlalokTabla));

            DataRow? sor = idSzamlalokTabla.Rows.Find(idTipus);
            // A missing row is recorded as not existing, with state Detached and value
            // DBNull.Value.
            return new IdSzamlaloAllapot(
                idTipus,
                sor != null,
                sor == null ? DataRowState.Detached : sor.RowState,
                sor == null || sor.IsNull("kovetkezo_id") ? System.DBNull.Value : sor["kovetkezo_id"]);
        }

        public static void VisszaallitAllapot(DataTable idSzamlalokTabla, IdSzamlaloAllapot eredetiAllapot)
        {
            if (idSzamlalokTabla == null)
                throw new System.ArgumentNullException(nameof(idSzamlalokTabla));
            if (eredetiAllapot == null)
                throw new System.ArgumentNullException(nameof(eredetiAllapot));

            DataRow? sor = idSzamlalokTabla.Rows.Find(eredetiAllapot.IdTipus);
            // A row that did not exist at capture time is removed now, for example one added since
            // by BeallitKovetkezoId. The found row, which may be null, is passed to
            // DataRowAllapotKezelo.EltavolitMuveletSor.
            if (!eredetiAllapot.Letezett)
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(sor);
                return;
            }

            if (sor == null)
                throw new System.InvalidOperationException("Az ID-számláló visszaállítása nem sikerült: " + eredetiAllapot.IdTipus + ".");

            // A row that was Unchanged is returned by RejectChanges to its last accepted values
            // and state. For any other captured state, only the saved value is assigned back.
            if (eredetiAllapot.SorAllapot == DataRowState.Unchanged)
            {
                sor.RejectChanges();
                return;
            }

            sor["kovetkezo_id"] = eredetiAllapot.KovetkezoId;
        }

        /// <summary>
        /// Resets the tranzakcio_id counter to the first id that was handed out, but only when the
        /// count is positive. A count of zero or less leaves the counter unchanged.
        /// </summary>
        public static void VisszaallitTranzakcioAzonositot(DataTable idSzamlalokTabla, int tranzakcioDarab, int elsoTranzakcioId)
        {
            if (tranzakcioDarab > 0)
                BeallitKovetkezoId(idSzamlalokTabla, "tranzakcio_id", elsoTranzakcioId);
        }
    }
}
