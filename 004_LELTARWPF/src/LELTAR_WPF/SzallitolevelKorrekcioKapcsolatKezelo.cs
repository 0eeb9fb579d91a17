/*
 * Finds whether the invoice or receipt linked to a delivery note is a correction document and, if
 * it is, which delivery note the corrected original belongs to. Keres looks at szamla_id first and
 * nyugta_id second, then reads the matching row from szamlak or nyugtak. Each missing step returns
 * the result gathered so far, which starts with Korrekcios false and empty strings.
 */
using System;
using System.Data;

namespace LELTAR_WPF
{
    internal sealed class SzallitolevelKorrekcioKapcsolat
    {
        public bool Korrekcios { get; set; }
        public string KorrekcioTipus { get; set; } = "";
        public int? EredetiSzallitolevelId { get; set; }
        public int? KapcsolodoBizonylatId { get; set; }
        public string KapcsolodoBizonylatTipus { get; set; } = "";
        /// <summary>
        /// The storno label needs an exact, case-sensitive "ervenytelenites". Any other non-blank
        /// type gets the modification label, and a non-correction gets "".
        /// </summary>
        public string AllapotFelirat => Korrekcios
            ? (KorrekcioTipus == "ervenytelenites"
                ? "KORREKCIÓS – ÉRVÉNYTELENÍTÉS (SZTORNÓ)"
                : "KORREKCIÓS – MÓDOSÍTÁS")
            : "";
    }

    internal static class SzallitolevelKorrekcioKapcsolatKezelo
    {
        internal static SzallitolevelKorrekcioKapcsolat Keres(
            DataSet? adatbazis, DataRow? szallitolevel)
        {
            var eredmeny = new SzallitolevelKorrekcioKapcsolat();
            if (adatbazis == null || szallitolevel == null)
                return eredmeny;

            string bizonylatTipus;
            string tabla;
            int bizonylatId;
            // szamla_id wins when both ids are present. Only positive ids count, so a szamla_id of
            // 0 falls through to nyugta_id.
            if (VanEgeszErtek(szallitolevel, "szamla_id", out bizonylatId))
            {
                bizonylatTipus = "szamla";
                tabla = "szamlak";
            }
            else if (VanEgeszErtek(szallitolevel, "nyugta_id", out bizonylatId))
            {
                bizonylatTipus = "nyugta";
                tabla = "nyugtak";
            }
            else
            {
                return eredmeny;
            }

            DataTable? bizonylatok = adatbazis.Tables[tabla];
            DataRow? bizonylat = bizonylatok?.Rows.Find(bizonylatId);
            // A missing table, row or column, or a null correction type, all mean the document is
            // not a correction.
            if (bizonylat == null || !bizonylat.Table.Columns.Contains("korrekcio_tipus")
                || bizonylat.IsNull("korrekcio_tipus"))
                return eredmeny;

            string tipus = bizonylat["korrekcio_tipus"].ToString()!;
            // A blank or whitespace-only type also means no correction.
            if (string.IsNullOrWhiteSpace(tipus))
                return eredmeny;

            eredmeny.Korrekcios = true;
            eredmeny.KorrekcioTipus = tipus;
            eredmeny.KapcsolodoBizonylatId = bizonylatId;
            eredmeny.KapcsolodoBizonylatTipus = bizonylatTipus;

            // From here on Korrekcios is already true, and the original delivery note id is
            // optional. The original document is looked up in the same table as the correction.
            if (!bizonylat.Table.Columns.Contains("eredeti_bizonylat_id")
                || bizonylat.IsNull("eredeti_bizonylat_id"))
                return eredmeny;

            int eredetiBizonylatId = Convert.ToInt32(bizonylat["eredeti_bizonylat_id"]);
            DataRow? eredetiBizonylat = bizonylatok!.Rows.Find(eredetiBizonylatId);
            if (eredetiBizonylat != null
                && eredetiBizonylat.Table.Columns.Contains("szallitolevel_id")
                && !eredetiBizonylat.IsNull("szallitolevel_id"))
            {
                eredmeny.EredetiSzallitolevelId = Convert.ToInt32(
                    eredetiBizonylat["szallitolevel_id"]);
            }

            return eredmeny;
        }

        /// <summary>
        /// Returns false for a missing column or a null value, and also for a value of zero or
        /// below. Example: a stored 0 returns false with ertek 0.
        /// </summary>
        private static bool VanEgeszErtek(DataRow sor, string oszlopNev, out int ertek)
        {
            ertek = 0;
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev)
                || sor.IsNull(oszlopNev))
                return false;

            ertek = Convert.ToInt32(sor[oszlopNev]);
            return ertek > 0;
        }
    }
}
