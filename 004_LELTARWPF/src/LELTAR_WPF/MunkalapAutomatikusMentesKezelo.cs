/*
 * Writes worksheet drafts into the munkalap_piszkozatok table and persists them through a
 * caller-supplied save action. It refuses to start while a previous call is still running or while
 * the table already holds uncommitted rows. It then validates the drafts and stages only those
 * whose tipus or allapot_json differ from the stored row. The save action runs only if something
 * was staged, and failures inside the try come back as an unsuccessful result after pending table
 * changes are rejected.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed class MunkalapAutomatikusMentesKezelo
{
    /// <summary>
    /// Blocks re-entry on the same instance, for example from a save action that starts another
    /// save. It is cleared in finally.
    /// </summary>
    private bool folyamatban;

    internal MunkalapAutomatikusMentesEredmeny Ment(
        DataSet adatbazis,
        IReadOnlyList<MunkalapPiszkozat> munkalapok,
        Action mentes)
    {
        // Checked before argument validation, so even a call with null arguments gets a result
        // here instead of an exception.
        if (folyamatban)
            return new MunkalapAutomatikusMentesEredmeny(
                false, false, "A piszkozatmentés már folyamatban van.");

        ArgumentNullException.ThrowIfNull(adatbazis);
        ArgumentNullException.ThrowIfNull(munkalapok);
        ArgumentNullException.ThrowIfNull(mentes);

        // Null arguments and a missing table throw from here, outside the try, instead of being
        // returned as a result.
        DataTable piszkozatTabla = adatbazis.Tables["munkalap_piszkozatok"]
            ?? throw new InvalidOperationException("Hiányzik a munkalap-piszkozatok táblája.");
        // Rows left pending from elsewhere would be committed or rejected along with this call's
        // rows, so the call backs off instead.
        if (piszkozatTabla.Rows.Cast<DataRow>()
            .Any(r => r.RowState != DataRowState.Unchanged))
            return new MunkalapAutomatikusMentesEredmeny(
                false, false, "Másik piszkozat mentése még nem fejeződött be.");

        folyamatban = true;
        try
        {
            // Keys must be unique. Three drafts keyed A, B, A give 2 distinct keys against a count
            // of 3, so the call fails.
            if (munkalapok.Any(p => p == null
                || string.IsNullOrWhiteSpace(p.Kulcs)
                || string.IsNullOrWhiteSpace(p.Tipus)
                || string.IsNullOrWhiteSpace(p.AllapotJson))
                || munkalapok.Select(p => p.Kulcs).Distinct(StringComparer.Ordinal).Count()
                    != munkalapok.Count)
                throw new InvalidOperationException(
                    "A munkalap-piszkozat azonosítója vagy tartalma hibás.");

            foreach (MunkalapPiszkozat munkalap in munkalapok)
            {
                DataRow? sor = MunkalapPiszkozatSorKezelo.Keres(
                    adatbazis, munkalap.Kulcs);
                if (sor == null
                    || (string)sor["tipus"] != munkalap.Tipus
                    || (string)sor["allapot_json"] != munkalap.AllapotJson)
                    MunkalapPiszkozatSorKezelo.Ment(
                        adatbazis, munkalap.Kulcs, munkalap.Tipus,
                        munkalap.AllapotJson, DateTime.UtcNow);
            }

            // Success with VoltValtozas false means every draft already matched its stored row.
            if (!piszkozatTabla.Rows.Cast<DataRow>()
                .Any(r => r.RowState != DataRowState.Unchanged))
                return new MunkalapAutomatikusMentesEredmeny(true, false);

            mentes();
            // The save action must accept the changes. Rows still pending afterwards are treated
            // as an unfinished save.
            if (piszkozatTabla.Rows.Cast<DataRow>()
                .Any(r => r.RowState != DataRowState.Unchanged))
                throw new InvalidOperationException(
                    "A piszkozatmentés nem fejeződött be.");

            return new MunkalapAutomatikusMentesEredmeny(true, true);
        }
        catch (Exception ex)
        {
            // The table held no pending rows at the start, so rejecting changes discards only the
            // rows this call staged.
            piszkozatTabla.RejectChanges();
            return new MunkalapAutomatikusMentesEredmeny(false, false, ex.Message);
        }
        finally
        {
            folyamatban = false;
        }
    }
}
