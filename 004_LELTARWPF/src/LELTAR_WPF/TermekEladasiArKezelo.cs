/*
 * Sets a product's selling price in the leltar table and saves it through the caller's callback,
 * undoing the row change if anything fails. Ment finds the row by primary key and returns early
 * when the price is unchanged. It then validates with EllenorzesiHiba, writes 'ar' and calls the
 * callback. On failure it passes the state captured by DataRowAllapotKezelo.Rogzit back to
 * Visszaallit and rethrows.
 */
using System.Data;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>A termék eladási ára önálló mentési műveletként frissül.</summary>
internal static class TermekEladasiArKezelo
{
    internal static void Ment(DataTable termekek, int termekId, decimal ujAr, Action adatbazisMentese)
    {
        ArgumentNullException.ThrowIfNull(adatbazisMentese);
        DataRow? termek = termekek?.Rows.Find(termekId);
        if (termek is null || termek.RowState == DataRowState.Deleted) throw new InvalidOperationException("A termék már nem található.");
        // A price equal to the stored one returns before validation, so nothing is saved or
        // raised.
        if (!termek.IsNull("ar") && Convert.ToDecimal(termek["ar"]) == ujAr) return;
        string? hiba = EllenorzesiHiba(ujAr);
        if (hiba is not null) throw new InvalidOperationException(hiba);
        // The row state is captured only after validation succeeds, so a rejected price leaves
        // nothing to restore.
        DataRowAllapotPillanatkep eredeti = DataRowAllapotKezelo.Rogzit(termek);
        try
        {
            termek["ar"] = ujAr;
            adatbazisMentese();
        }
        catch { DataRowAllapotKezelo.Visszaallit(eredeti); throw; }
    }

    internal static string? EllenorzesiHiba(decimal ujAr)
    {
        if (ujAr <= 0m) return "Az eladási árnak pozitív számnak kell lennie.";
        // The decimal is formatted with the invariant culture so the separator is a dot. Decimal
        // keeps its scale, so 12.50m becomes "12.50" and the trailing zero counts toward the
        // allowed decimal places.
        if (!BeviteliPontossag.ErvenyesTizedesszam(ujAr.ToString(System.Globalization.CultureInfo.InvariantCulture), BeviteliMezoosztaly.EladasiAr))
            return BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.EladasiAr);
        return null;
    }
}
