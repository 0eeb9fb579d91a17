/*
 * Adds a waiting NAV submission row for each unsaved new invoice that has no NAV transaction yet,
 * and marks that invoice as waiting. Elokeszit records every change in a state object, and
 * Visszaallit uses that object to remove the added rows, rewrite the invoices' prior states and
 * restore the ID counter. Visszaallit runs when Elokeszit itself fails, and a caller can also run
 * it to abandon the changes. Nothing is saved here.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;

/// <summary>
/// Az új, még NAV-sor nélküli számlákhoz várakozó beküldési sort készít elő.
///
/// A művelet nem ment, ezért a változások csak a hívó mentésével
/// véglegesülnek. Sikertelen előkészítésben visszavonja saját változásait.
/// </summary>
internal static class NavAutomatikusSorKezelo
{
    internal static NavAutomatikusSorElokeszitesiAllapot Elokeszit(DataSet adatbazis)
    {
        if (adatbazis is null)
            throw new ArgumentNullException(nameof(adatbazis));

        var szamlak = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        var idSzamlalok = adatbazis.Tables["id_szamlalok"]
            ?? throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        if (adatbazis.Tables["nav_tranzakciok"] is null)
            throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");

        // The counter snapshot is taken before any transaction row is created, so Visszaallit can
        // return the counter to its value before this run.
        var allapot = new NavAutomatikusSorElokeszitesiAllapot
        {
            IdAllapot = IdSzamlaloKezelo.RogzitAllapot(
                idSzamlalok,
                "nav_tranzakcio_id")
        };
        try
        {
            var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kod(
                NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet());
            // Only Added rows count as new invoices, and they are handled in ascending szamla_id
            // order, so the transaction rows are created in that order too.
            var ujSzamlaSorok = szamlak.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState == DataRowState.Added)
                .OrderBy(sor => Convert.ToInt32(sor["szamla_id"]));

            foreach (var szamlaSor in ujSzamlaSorok)
            {
                int szamlaId = Convert.ToInt32(
                    szamlaSor["szamla_id"]);
                // An invoice for which a latest transaction is already found is skipped.
                if (NavTranzakcioKezelo.LegutobbiSzamlahoz(
                    adatbazis, szamlaId) is not null)
                    continue;

                string muvelet = Muvelet(szamlaSor);
                // The prior state is recorded before the row is added, so a failure inside the add
                // still restores this invoice; a missing column or a null value is recorded as "".
                allapot.EredetiSzamlaNavAllapotok[szamlaSor] =
                    szamlaSor.Table.Columns.Contains("nav_allapot") &&
                    !szamlaSor.IsNull("nav_allapot")
                        ? Convert.ToString(szamlaSor["nav_allapot"])
                              ?? ""
                        : "";
                var tranzakciosSor = NavTranzakcioKezelo
                    .HozzaadVarakozoBekuldest(
                        adatbazis,
                        szamlaId,
                        muvelet,
                        DateTime.Now,
                        kornyezet);
                allapot.UjNavSorok.Add(tranzakciosSor);
                // If the invoice table has no nav_allapot column, the invoice gets a transaction
                // row but no state change.
                if (szamlaSor.Table.Columns.Contains("nav_allapot"))
                    BizonylatKimenetiAllapotKezelo
                        .BeallitSzamlaNavAllapotot(szamlaSor, "varakozik");
            }
            return allapot;
        }
        catch
        {
            // Undoes whatever was recorded so far, then rethrows the original exception unchanged.
            Visszaallit(adatbazis, allapot);
            throw;
        }
    }

    /// <summary>
    /// A null database or state makes this a no-op; otherwise transaction rows are removed newest
    /// first, invoice states are rewritten, and the ID counter is restored last.
    /// </summary>
    internal static void Visszaallit(
        DataSet? adatbazis,
        NavAutomatikusSorElokeszitesiAllapot? allapot)
    {
        if (adatbazis is null || allapot is null) return;

        // A saját, még nem mentett NAV-sorok eltávolítása fordított sorrendben.
        foreach (var sor in allapot.UjNavSorok.AsEnumerable().Reverse())
            DataRowAllapotKezelo.EltavolitMuveletSor(sor);
        // A számlák eredeti NAV-állapotának visszaírása.
        foreach (var eredeti in allapot.EredetiSzamlaNavAllapotok)
        {
            var sor = eredeti.Key;
            // Invoice rows deleted or detached since preparation are left as they are.
            if (sor.RowState == DataRowState.Detached ||
                sor.RowState == DataRowState.Deleted)
                continue;
            if (sor.Table?.Columns.Contains("nav_allapot") == true)
                sor["nav_allapot"] = eredeti.Value;
        }

        var idTable = adatbazis.Tables["id_szamlalok"];
        if (idTable is not null && allapot.IdAllapot is not null)
            IdSzamlaloKezelo.VisszaallitAllapot(idTable, allapot.IdAllapot);
    }

    /// <summary>
    /// Maps korrekcio_tipus by exact, case-sensitive match: "modositas" gives MODIFY and
    /// "ervenytelenites" gives STORNO, while any other value, a null or a missing column gives
    /// CREATE.
    /// </summary>
    private static string Muvelet(DataRow szamla)
    {
        string tipus = szamla is not null && szamla.Table?.Columns.Contains(
                           "korrekcio_tipus") == true &&
                       !szamla.IsNull("korrekcio_tipus")
            ? Convert.ToString(
                  szamla["korrekcio_tipus"]) ?? ""
            : "";
        return tipus switch
        {
            "modositas" =>
                "MODIFY",
            "ervenytelenites" =>
                "STORNO",
            _ => "CREATE"
        };
    }
}
