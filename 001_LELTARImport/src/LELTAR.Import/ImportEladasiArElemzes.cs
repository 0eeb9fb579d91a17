/*
 * Scans a product table for gross sale prices with unusual decimals and sorts them into three
 * groups. Each item keeps its live DataRow, its 1-based row position, its name, article number,
 * original price and rounded price. TryCsoport picks the group from the digits after the decimal
 * point, KerekitBoltiArra computes a rounded shop price, and AlkalmazKerekitest writes the rounded
 * values back into the rows' "Eladási ár BRUTTO" column. Because the items reference the rows
 * directly, applying rounding changes the analysed table in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace LELTAR.Import
{
    internal sealed class ImportEladasiArElem
    {
        internal DataRow? SourceRow { get; set; }
        internal decimal EredetiArErtek { get; set; }
        internal decimal KerekitettArErtek { get; set; }
        internal ImportEladasiArCsoport Csoport { get; set; }

        /// <summary>1 alapú forrássor a felhasználó visszakereséséhez.</summary>
        public int ForrasSor { get; set; }

        public string? TermekNev { get; set; }
        public string? Cikkszam { get; set; }
        /// <summary>
        /// The format shows up to 28 fraction digits, so every stray decimal of the original price
        /// is visible.
        /// </summary>
        public string? EredetiAr => EredetiArErtek.ToString("0.############################", CultureInfo.CurrentCulture);
        public string? KerekitettAr => KerekitettArErtek.ToString("0.#", CultureInfo.CurrentCulture);
    }

    internal sealed class ImportEladasiArElemzesEredmeny
    {
        internal List<ImportEladasiArElem> HarmadikNemNulla00Vagy99 { get; } = new List<ImportEladasiArElem>();
        internal List<ImportEladasiArElem> HarmadikNemNullaMas { get; } = new List<ImportEladasiArElem>();
        internal List<ImportEladasiArElem> KetTizedesNem00 { get; } = new List<ImportEladasiArElem>();
        /// <summary>
        /// Total number of flagged prices over the three groups.
        /// </summary>
        internal int OsszesDarab => HarmadikNemNulla00Vagy99.Count + HarmadikNemNullaMas.Count + KetTizedesNem00.Count;
    }

    internal static class ImportEladasiArElemzes
    {
        internal static ImportEladasiArElemzesEredmeny Elemez(DataTable? productTable)
        {
            ImportEladasiArElemzesEredmeny eredmeny = new ImportEladasiArElemzesEredmeny();
            if (productTable == null)
            {
                return eredmeny;
            }

            // Uses an index loop so that ForrasSor counts every row position, deleted rows
            // included.
            for (int index = 0; index < productTable.Rows.Count; index++)
            {
                DataRow row = productTable.Rows[index];
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                decimal? brutto = ImportProblemasTetelKezeles.Evaluate(row, false).SalesBrutto;
                // Rows with no price, a zero or negative price, or a price that fits no group,
                // such as 12.00, are left out.
                if (!brutto.HasValue || brutto.Value <= 0 || !TryCsoport(brutto.Value, out ImportEladasiArCsoport csoport))
                {
                    continue;
                }

                ImportEladasiArElem elem = new ImportEladasiArElem
                {
                    SourceRow = row,
                    ForrasSor = index + 1,
                    TermekNev = ImportProblemasTetelKezeles.GetString(row, "Megnevezés") ?? "—",
                    Cikkszam = ImportProblemasTetelKezeles.GetString(row, "Cikkszám") ?? "—",
                    EredetiArErtek = brutto.Value,
                    KerekitettArErtek = KerekitBoltiArra(brutto.Value),
                    Csoport = csoport
                };

                CsoportLista(eredmeny, csoport).Add(elem);
            }

            return eredmeny;
        }

        /// <summary>
        /// Tries steps 10, 5, 1 and 0.1 in that order and returns the first multiple whose
        /// deviation is at most 1.25% of the value. Midpoints round away from zero. Example:
        /// 1999.99 gives 2000 at step 10. For 12.34, steps 10, 5 and 1 miss (12 is 2.8% off), and
        /// step 0.1 gives 12.3.
        /// </summary>
        internal static decimal KerekitBoltiArra(decimal ertek)
        {
            if (ertek == 0)
            {
                return 0;
            }

            decimal[] lepesek = { 10, 5, 1, 0.1m };
            foreach (decimal lepes in lepesek)
            {
                decimal candidate = decimal.Round(ertek / lepes, 0, MidpointRounding.AwayFromZero) * lepes;
                if (Math.Abs(candidate - ertek) / Math.Abs(ertek) <= 0.0125m)
                {
                    return candidate;
                }
            }

            // Reached only for small values where even the 0.1 step misses. For example, 0.04
            // becomes 0.
            return decimal.Round(ertek * 10, 0, MidpointRounding.AwayFromZero) / 10;
        }

        internal static void AlkalmazKerekitest(IEnumerable<ImportEladasiArElem> elemek)
        {
            if (elemek == null)
            {
                return;
            }

            foreach (ImportEladasiArElem elem in elemek)
            {
                // Null items, and rows whose table has no such column, are skipped. A string
                // column gets invariant one-decimal text; any other column gets the decimal value.
                if (elem?.SourceRow?.Table != null && elem.SourceRow.Table.Columns.Contains("Eladási ár BRUTTO"))
                {
                    DataColumn column = elem.SourceRow.Table.Columns["Eladási ár BRUTTO"]!;
                    elem.SourceRow[column] = column.DataType == typeof(string)
                        ? elem.KerekitettArErtek.ToString("0.#", CultureInfo.InvariantCulture)
                        : elem.KerekitettArErtek;
                }
            }
        }

        /// <summary>
        /// Takes the first two decimal digits and checks whether anything follows them. 12.50 has
        /// no third digit and non-zero 50, so it goes to the two-decimal group. 12.00 returns
        /// false. 12.999 (99) and 12.001 (00) go to the 00/99 group, and 12.345 (34) goes to the
        /// other group.
        /// </summary>
        internal static bool TryCsoport(decimal ertek, out ImportEladasiArCsoport csoport)
        {
            decimal tized3 = Math.Abs(ertek) * 100m;
            decimal truncated = decimal.Truncate(tized3);
            // truncated % 100 extracts the first two decimal digits. For 12.345: 1234.5 is
            // truncated to 1234, and 1234 % 100 gives 34.
            int elso2 = (int)(truncated % 100);
            bool van3dikTized = tized3 != truncated;

            if (!van3dikTized && elso2 != 0)
            {
                csoport = ImportEladasiArCsoport.HarmadikTizedestolNullaElsoKettoNem00;
                return true;
            }

            if (!van3dikTized)
            {
                csoport = default;
                return false;
            }

            csoport = elso2 == 0 || elso2 == 99
                ? ImportEladasiArCsoport.HarmadikTizedestolNemNullaElsoKetto00Vagy99
                : ImportEladasiArCsoport.HarmadikTizedestolNemNullaElsoKettoMas;
            return true;
        }

        private static List<ImportEladasiArElem> CsoportLista(ImportEladasiArElemzesEredmeny eredmeny, ImportEladasiArCsoport csoport)
        {
            switch (csoport)
            {
                case ImportEladasiArCsoport.HarmadikTizedestolNemNullaElsoKetto00Vagy99:
                    return eredmeny.HarmadikNemNulla00Vagy99;
                case ImportEladasiArCsoport.HarmadikTizedestolNemNullaElsoKettoMas:
                    return eredmeny.HarmadikNemNullaMas;
                // The default branch covers the group with no digits after the second decimal.
                default:
                    return eredmeny.KetTizedesNem00;
            }
        }
    }
}
