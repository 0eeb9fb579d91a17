/*
 * Reactivates a chosen set of products in the "leltar" table as one unit. It checks the inputs and
 * resolves every id to a live row. It then picks the rows whose "aktiv" flag reads false, sets
 * them active, refreshes their inventory-pending state and calls the supplied save action. Each
 * changed row's state is captured before any edit, so if an edit or the save throws, every
 * snapshot is restored and the exception rethrown.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Kijelölt termékek közös, visszaállítható reaktiválását végzi.
    /// </summary>
    internal static class TermekAktivalasKezelo
    {
        /// <summary>
        /// Visszatérési érték: az újraaktivált, korábban inaktív termékek száma. Hiba esetén visszaállítja
        /// a módosított sorokat, és továbbdobja a kivételt.
        /// </summary>
        internal static int AktivalTermekeket(DataSet adatbazis, IEnumerable<int> termekAzonositok, Action adatbazisMentese)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));

            if (termekAzonositok == null)
                throw new ArgumentNullException(nameof(termekAzonositok));

            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));

            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            DataTable termekTabla = adatbazis.Tables["leltar"] ?? throw new InvalidOperationException("Hiányzik a terméktörzs.");
            // Duplicate ids are collapsed, so a product listed twice is checked and counted once;
            // for example, ids 5, 5, 7 give two lookups.
            List<int> egyediAzonositok = termekAzonositok.Distinct().ToList();
            List<DataRow> kijeloltSorok = [];

            // Every id is resolved before anything changes, so one missing or deleted row aborts
            // the call with no row edited.
            foreach (int azonosito in egyediAzonositok)
            {
                DataRow termekSor = termekTabla.Rows.Find(azonosito);
                if (termekSor == null || termekSor.RowState == DataRowState.Deleted)
                    throw new InvalidOperationException("A kijelölt termék már nem található: #" + azonosito);

                kijeloltSorok.Add(termekSor);
            }

            // Only rows that read as inactive are touched, with true passed as the third argument;
            // already active rows are left out of both the edit and the returned count.
            List<DataRow> inaktivSorok = kijeloltSorok
                .Where(static termekSor => !KeszletKorrekcioKezelo.TermekBoolErteke(termekSor, "aktiv", true))
                .ToList();

            // Nothing to change, so the save action is never called.
            if (inaktivSorok.Count == 0)
                return 0;

            // Snapshots are taken before the first edit so the rollback returns each changed row
            // to its state before this call.
            List<DataRowAllapotPillanatkep> allapotPillanatkepek = inaktivSorok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();

            try
            {
                foreach (DataRow termekSor in inaktivSorok)
                {
                    termekSor["aktiv"] = true;
                    KeszletKorrekcioKezelo.FrissitLeltarozandoAllapotot(adatbazis, termekSor);
                }

                adatbazisMentese();
            }
            catch
            {
                // Runs whether the failure came from an edit or from the save, then rethrows the
                // original exception.
                foreach (DataRowAllapotPillanatkep allapotPillanatkep in allapotPillanatkepek)
                    DataRowAllapotKezelo.Visszaallit(allapotPillanatkep);

                throw;
            }

            // Counts only rows actually switched; for example, 3 selected with 1 already active
            // returns 2.
            return inaktivSorok.Count;
        }
    }
}
