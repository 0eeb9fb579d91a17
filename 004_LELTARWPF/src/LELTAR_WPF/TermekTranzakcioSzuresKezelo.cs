/*
 * Derives transaction-based product filters from transaction tables already in memory: the
 * earliest timestamp, the ids active in a date range, and every id that has any transaction. All
 * three read rows through TranzakcioSorok. That iterator skips null tables, deleted rows and rows
 * carrying the imported-opening-stock marker. It checks each table's required columns before
 * reading its rows. Because it is lazy, its exceptions surface inside the callers' loops. The "no
 * table" error comes only after every table has been walked.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LELTAR_WPF
{
    /// <summary>
    /// A termékek tranzakciós szűrőit a már felolvasott
    /// tranzakciós táblákból számítja.
    /// </summary>
    internal static class TermekTranzakcioSzuresKezelo
    {
        internal static DateTime? LegkorabbiTranzakcioIdopont(
            IEnumerable<DataTable> tranzakcioTablak)
        {
            DateTime? legkorabbi = null;
            foreach (DataRow sor in TranzakcioSorok(tranzakcioTablak))
            {
                // Rows without a time are ignored, and the result stays null when no row has one.
                if (sor.IsNull("idopont"))
                    continue;

                var idopont = System.Convert.ToDateTime(sor["idopont"]);
                if (!legkorabbi.HasValue || idopont < legkorabbi.Value)
                    legkorabbi = idopont;
            }
            return legkorabbi;
        }

        internal static HashSet<int> IdoszakbanSzereploTermekAzonositok(
            IEnumerable<DataTable> tranzakcioTablak,
            DateTime kezdet,
            DateTime veg)
        {
            // Both bounds are inclusive. If kezdet equals veg, only rows at exactly that instant
            // count, and a veg set to midnight leaves out later times that day.
            if (veg < kezdet)
                throw new System.ArgumentException(
                    "Az időszak vége nem lehet korábbi a kezdeténél.",
                    nameof(veg));

            var azonositok = new HashSet<int>();
            foreach (DataRow sor in TranzakcioSorok(tranzakcioTablak))
            {
                if (sor.IsNull("idopont") || sor.IsNull("termek_id"))
                    continue;

                var idopont = System.Convert.ToDateTime(sor["idopont"]);
                if (idopont < kezdet || idopont > veg)
                    continue;

                // The HashSet removes duplicates when one product has several transactions.
                azonositok.Add(System.Convert.ToInt32(sor["termek_id"]));
            }
            return azonositok;
        }

        internal static HashSet<int> OsszesTranzakciobanSzereploTermekAzonositok(
            IEnumerable<DataTable> tranzakcioTablak)
        {
            var azonositok = new HashSet<int>();
            foreach (DataRow sor in TranzakcioSorok(tranzakcioTablak))
            {
                if (!sor.IsNull("termek_id"))
                    azonositok.Add(System.Convert.ToInt32(sor["termek_id"]));
            }
            return azonositok;
        }

        private static IEnumerable<DataRow> TranzakcioSorok(IEnumerable<DataTable> tranzakcioTablak)
        {
            // Because this is an iterator, the check runs when enumeration starts, not when the
            // method is called.
            if (tranzakcioTablak == null)
                throw new System.InvalidOperationException("Hiányoznak a tranzakciós táblák.");

            var vanTranzakcioTabla = false;
            foreach (DataTable tranzakciok in tranzakcioTablak)
            {
                if (tranzakciok == null)
                    continue;

                EllenorizTranzakcioTablat(tranzakciok);
                vanTranzakcioTabla = true;
                foreach (DataRow sor in tranzakciok.Rows)
                {
                    if (sor.RowState != DataRowState.Deleted &&
                        !ImportaltNyitokeszletSor(sor))
                        yield return sor;
                }
            }

            // Also thrown for an empty sequence or one that holds only null tables.
            if (!vanTranzakcioTabla)
                throw new System.InvalidOperationException(
                    "Hiányzik a tranzakciók tábla.");
        }

        private static bool ImportaltNyitokeszletSor(DataRow sor)
        {
            // Needs an exact ordinal match on the marker text. Tables without a megjegyzes column
            // never match.
            return sor.Table.Columns.Contains("megjegyzes") &&
                   !sor.IsNull("megjegyzes") &&
                   string.Equals(
                       System.Convert.ToString(sor["megjegyzes"]),
                       "LELTAR:IMPORTÁLT_NYITÓKÉSZLET",
                       System.StringComparison.Ordinal);
        }

        private static void EllenorizTranzakcioTablat(DataTable tranzakciok)
        {
            if (tranzakciok == null)
                throw new System.InvalidOperationException("Hiányzik a tranzakciók tábla.");
            // Missing columns are reported with a clear message before any row indexer is used.
            if (!tranzakciok.Columns.Contains("idopont"))
                throw new System.InvalidOperationException("A tranzakciók táblából hiányzik az időpont.");
            if (!tranzakciok.Columns.Contains("termek_id"))
                throw new System.InvalidOperationException("A tranzakciók táblából hiányzik a termékazonosító.");
        }
    }
}
