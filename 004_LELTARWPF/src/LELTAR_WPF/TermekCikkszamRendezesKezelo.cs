/*
 * Finds and removes redundant article number rows in "termek_cikkszamok". IsmetlodoSorok groups
 * live rows by product id and by trimmed, upper-cased original number, and picks the extra rows in
 * each group. RendezEsMent deletes the rows that IsmetlodoSorok returns and saves. It refuses to
 * run while the table has pending changes and restores the deleted rows if the save fails.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class TermekCikkszamRendezesKezelo
    {
        internal static IReadOnlyList<DataRow> IsmetlodoSorok(DataSet? adatbazis)
        {
            if (adatbazis?.Tables["termek_cikkszamok"] is not { } tabla)
                return [];

            List<DataRow> visszavonandok = [];
            // Rows are sorted by descending id before grouping, and grouping keeps that order, so
            // the newest row in a group is met first and kept; for example, ids 9 and 4 with the
            // same supplier keep 9 and flag 4.
            var csoportok = tabla.Rows.Cast<DataRow>()
                .Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted))
                .OrderByDescending(r => Convert.ToInt32(r["termek_cikkszam_id"]))
                .GroupBy(r => (Termek: Convert.ToInt32(r["termek_id"]), Eredeti: Convert.ToString(r["eredeti_cikkszam"]).Trim().ToUpperInvariant()));

            foreach (var csoport in csoportok)
            {
                bool vanBeszallito = csoport.Any(r => !r.IsNull("beszallito_id"));
                HashSet<int?> korabbiak = [];
                foreach (DataRow sor in csoport)
                {
                    int? beszallito = sor.IsNull("beszallito_id") ? null : Convert.ToInt32(sor["beszallito_id"]);
                    // A row without a supplier is redundant when its group has any row with one;
                    // otherwise a repeated supplier value, null included, flags the older row. For
                    // example, the group {null, 2, 2} returns the null row and the older 2.
                    if ((beszallito == null && vanBeszallito) || !korabbiak.Add(beszallito))
                        visszavonandok.Add(sor);
                }
            }

            return visszavonandok;
        }

        internal static int RendezEsMent(DataSet? adatbazis, Action mentes)
        {
            IReadOnlyList<DataRow> ismetlodok = IsmetlodoSorok(adatbazis);
            if (ismetlodok.Count == 0)
                return 0;

            ArgumentNullException.ThrowIfNull(mentes);
            if (adatbazis!.Tables["termek_cikkszamok"] is not { } tabla)
                return 0;
            // Existing unsaved changes make the cleanup refuse, so the save carries only the
            // deletions below.
            if (tabla.GetChanges() != null)
                throw new InvalidOperationException("A cikkszámok rendezése előtt a mentetlen cikkszámmódosításokat rendezni kell.");

            DataRowAllapotPillanatkep[] allapot = ismetlodok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToArray();

            try
            {
                foreach (DataRow sor in ismetlodok)
                    sor.Delete();

                mentes();
            }
            catch
            {
                // Sikertelen mentésnél csak azt az állapotot állítjuk vissza, amit a javítás módosított.
                if (tabla.GetChanges() != null)
                {
                    foreach (DataRowAllapotPillanatkep rogzitettAllapot in allapot)
                        DataRowAllapotKezelo.Visszaallit(rogzitettAllapot);
                }

                throw;
            }

            // Returns the number of rows deleted.
            return ismetlodok.Count;
        }
    }
}
