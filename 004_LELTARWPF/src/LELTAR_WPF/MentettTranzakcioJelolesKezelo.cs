/*
 * Before a save, stamps each given grid row's mentett_tranzakcio_id column with its paired value,
 * capturing the row's prior state first. If any row is null, deleted, detached or lacks the
 * column, the rows already stamped are restored and the exception is rethrown. Visszaallit undoes
 * a returned snapshot list, so callers can roll back after a failed commit.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>Kezeli az adattáblával együtt commitolt munkalap cseréjét.</summary>
internal static class MentettTranzakcioJelolesKezelo
{
    public static List<DataRowAllapotPillanatkep> JelolMentesElott(
        IEnumerable<KeyValuePair<DataRow, int>> mentettRacsSorok)
    {
        List<DataRowAllapotPillanatkep> eredetiAllapotok = new();
        try
        {
            foreach (KeyValuePair<DataRow, int> sorTranzakcio in mentettRacsSorok ?? Enumerable.Empty<KeyValuePair<DataRow, int>>())
            {
                DataRow? sor = sorTranzakcio.Key;
                if (sor == null || sor.RowState == DataRowState.Deleted
                    || sor.RowState == DataRowState.Detached)
                    throw new InvalidOperationException("A mentett munkalapsor már nem érhető el.");
                if (sor.Table == null
                    || !sor.Table.Columns.Contains("mentett_tranzakcio_id"))
                    throw new InvalidOperationException(
                        "A munkalapsorból hiányzik a mentési azonosító mező.");

                // The snapshot is taken before the write, so restoring it brings back both the old
                // value and the old row state.
                DataRowAllapotPillanatkep eredetiAllapot = DataRowAllapotKezelo.Rogzit(sor);
                sor["mentett_tranzakcio_id"] = sorTranzakcio.Value;
                eredetiAllapotok.Add(eredetiAllapot);
            }
            return eredetiAllapotok;
        }
        catch
        {
            Visszaallit(eredetiAllapotok);
            throw;
        }
    }

    public static void Visszaallit(
        IEnumerable<DataRowAllapotPillanatkep>? eredetiAllapotok)
    {
        if (eredetiAllapotok == null)
            return;

        // Restores in reverse capture order, so a row listed twice ends at its first snapshot, its
        // state before any stamp.
        foreach (DataRowAllapotPillanatkep eredetiAllapot in eredetiAllapotok.Reverse())
            DataRowAllapotKezelo.Visszaallit(eredetiAllapot);
    }
}
