/*
 * Writes one column value, minimum_keszlet or nem_kivanatos, to a set of product rows in the
 * leltar table, then calls the caller's save action. Every selected row's state is recorded before
 * any write. If a write or the save throws, all of them are restored and the exception is
 * rethrown. The return value is the number of rows whose value actually changed; when none change,
 * nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>Központosítja a termékek minimumkészletének és nem kívánatos jelzőjének csoportos mentését.</summary>
    public static class KeszletFigyelesKezelo
    {
        /// <summary>
        /// A null minimum is stored as DBNull, which clears the limit. The precision check uses the
        /// invariant text form, so 2.5 is checked as "2.5".
        /// </summary>
        public static int BeallitMinimum(DataSet adatbazis, IEnumerable<int> termekAzonositok, decimal? minimum,
            Action adatbazisMentese)
        {
            // The lifted comparison is false for null, so a null minimum passes this check.
            if (minimum < 0) throw new ArgumentOutOfRangeException(nameof(minimum), "A minimumkészlet nem lehet negatív.");
            if (minimum.HasValue && !BeviteliPontossag.ErvenyesTizedesszam(minimum.Value.ToString(CultureInfo.InvariantCulture), BeviteliMezoosztaly.DarabMennyiseg))
                throw new ArgumentException(BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.DarabMennyiseg), nameof(minimum));
            return Beallit(adatbazis, termekAzonositok, "minimum_keszlet", (object?)minimum ?? System.DBNull.Value, adatbazisMentese);
        }

        public static int BeallitNemKivanatos(DataSet adatbazis, IEnumerable<int> termekAzonositok,
            bool nemKivanatos, Action adatbazisMentese)
            => Beallit(adatbazis, termekAzonositok, "nem_kivanatos", nemKivanatos, adatbazisMentese);

        /// <summary>
        /// Every id is resolved before anything is written, so a single missing or deleted product
        /// aborts with no change.
        /// </summary>
        private static int Beallit(DataSet adatbazis, IEnumerable<int> termekAzonositok, string oszlop,
            object ertek, Action adatbazisMentese)
        {
            ArgumentNullException.ThrowIfNull(adatbazis);
            ArgumentNullException.ThrowIfNull(termekAzonositok);
            ArgumentNullException.ThrowIfNull(adatbazisMentese);
            DataTable? termekTabla = adatbazis.Tables["leltar"];
            if (termekTabla == null || !termekTabla.Columns.Contains(oszlop))
                throw new InvalidOperationException("Hiányzik a készletfigyelés terméktörzse vagy mezője.");
            List<DataRow> kijeloltSorok = [];
            // Duplicate ids are handled once and counted once.
            foreach (int termekId in termekAzonositok.Distinct())
            {
                // Rows.Find looks the id up through the leltar table's primary key.
                DataRow? sor = termekTabla.Rows.Find(termekId);
                if (sor == null || sor.RowState == DataRowState.Deleted)
                    throw new InvalidOperationException("A kijelölt termék már nem található: #" + termekId.ToString() + ".");
                kijeloltSorok.Add(sor);
            }
            // Rows already holding the value are not written and are not counted; DBNull matches
            // DBNull.
            List<DataRow> tenylegesenValtozoSorok = kijeloltSorok.Where(sor => !Equals(sor[oszlop], ertek)).ToList();
            // When nothing changes, the save action is not called.
            if (tenylegesenValtozoSorok.Count == 0) return 0;
            // Snapshots cover all selected rows, not just the changing ones, and are taken before
            // the first write.
            List<DataRowAllapotPillanatkep> kijeloltPillanatkepek = kijeloltSorok.Select(DataRowAllapotKezelo.Rogzit).ToList();
            try
            {
                foreach (DataRow sor in tenylegesenValtozoSorok)
                    sor[oszlop] = ertek;
                // Saving inside the try means a failed save also rolls the rows back.
                adatbazisMentese();
            }
            catch
            {
                // Restores every snapshot, then rethrows the original exception to the caller.
                foreach (DataRowAllapotPillanatkep pillanatkep in kijeloltPillanatkepek)
                    DataRowAllapotKezelo.Visszaallit(pillanatkep);
                throw;
            }
            return tenylegesenValtozoSorok.Count;
        }
    }
}
