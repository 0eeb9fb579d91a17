/*
 * Captures the state of every data row a receipt save may touch, before the save begins. The
 * constructor records the receipt header, that receipt's item rows, three counter rows and the
 * optional active inventory campaign row. The two lists start empty and are filled by callers as
 * new transaction rows and product states appear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed class BevetelezesMentesAllapot
{
    /// <summary>
    /// Empty after construction; only callers add to it.
    /// </summary>
    internal List<DataRow> UjTranzakcioSorok { get; } = new();
    internal List<DataRowAllapotPillanatkep> EredetiTermekAllapotok { get; } = new();

    internal BevetelezesMentesAllapot(DataTable idSzamlalokTabla, DataTable bevetelezesekTabla, DataTable bevetelezesTetelekTabla, int bevetelezesId, DateTime sorszamDatum, DataRow? aktivLeltarkampanySor)
    {
        FejlecAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(bevetelezesekTabla, bevetelezesId);
        // Deleted rows are filtered first because reading their fields throws, and null ids are
        // skipped before Convert.ToInt32, which fails on DBNull.
        FelretettTetelAllapotok = bevetelezesTetelekTabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted && !sor.IsNull("bevetelezes_id") && Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
            .Select(DataRowAllapotKezelo.Rogzit)
            .ToList();
        BevetelezesIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "bevetelezes_id");
        TranzakcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "tranzakcio_id");
        // The counter key depends on sorszamDatum, so each date snapshots a different counter row.
        BevetelezesSorszamAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, BizonylatSorszamKezelo.SzamlaloKulcs("bevetelezes_sorszam", sorszamDatum));
        // A null campaign row gives a null snapshot.
        AktivLeltarkampanyAllapot = DataRowAllapotKezelo.Rogzit(aktivLeltarkampanySor);
    }

    internal KulcsosDataRowAllapotPillanatkep FejlecAllapot { get; }
    internal List<DataRowAllapotPillanatkep> FelretettTetelAllapotok { get; }
    internal DataRowAllapotPillanatkep? AktivLeltarkampanyAllapot { get; }
    internal KulcsosDataRowAllapotPillanatkep BevetelezesIdAllapot { get; }
    internal KulcsosDataRowAllapotPillanatkep TranzakcioIdAllapot { get; }
    internal KulcsosDataRowAllapotPillanatkep BevetelezesSorszamAllapot { get; }
}
