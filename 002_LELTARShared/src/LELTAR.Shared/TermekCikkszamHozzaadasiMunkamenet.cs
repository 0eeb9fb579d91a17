/*
 * Carries the state of one batch of product-code additions: the DataSet and table, existing rows
 * indexed per product id by code key, and the next id to hand out, the only settable member.
 */
using System.Collections.Generic;
using System.Data;

namespace LELTAR.Shared;

public sealed class TermekCikkszamHozzaadasiMunkamenet
{
    internal TermekCikkszamHozzaadasiMunkamenet(
        DataSet adatbazis,
        DataTable tabla,
        Dictionary<int, Dictionary<TermekCikkszamKulcs, DataRow>> sorokTermekenkent,
        int kovetkezoId)
    {
        Adatbazis = adatbazis;
        Tabla = tabla;
        SorokTermekenkent = sorokTermekenkent;
        KovetkezoId = kovetkezoId;
    }

    internal DataSet Adatbazis { get; }
    internal DataTable Tabla { get; }
    internal Dictionary<int, Dictionary<TermekCikkszamKulcs, DataRow>> SorokTermekenkent { get; }
    internal int KovetkezoId { get; set; }
}
