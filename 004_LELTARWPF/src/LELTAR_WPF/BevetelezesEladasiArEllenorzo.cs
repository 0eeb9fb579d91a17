/*
 * Checks that every item of a goods-receipt worksheet ends up with a selling price: either a
 * positive new gross price on the item or an existing price on the product record. HibasTetelek
 * pairs each live item with its error text, and MunkalapHiba joins the distinct texts into one
 * message or returns null.
 */
#nullable disable

using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace LELTAR_WPF
{
    /// <summary>
    /// A bevételezés véglegesítéséhez szükséges eladási ár ellenőrzése.
    /// </summary>
    internal static class BevetelezesEladasiArEllenorzo
    {
        /// <summary>
        /// A price counts as missing only if both the new price and the stored price are empty.
        /// </summary>
        internal static bool Hianyzik(object ujAr, object torzsAr) =>
            Ures(ujAr) && Ures(torzsAr);

        private static bool Ures(object ertek) =>
            ertek == null || ertek == DBNull.Value || (ertek is string szoveg && string.IsNullOrWhiteSpace(szoveg));

        internal static string TetelHiba(DataRow tetel, DataRow termek)
        {
            if (tetel == null || termek == null) return null;
            const string ujArOszlop = "Új bruttó eladási ár";
            // A filled new price decides on its own: a positive value passes, and zero or a
            // negative value is an error even if the product already has a price.
            if (tetel.Table.Columns.Contains(ujArOszlop) && !tetel.IsNull(ujArOszlop))
            {
                return Convert.ToDecimal(tetel[ujArOszlop]) > 0
                    ? null
                    : Convert.ToString(tetel["Termék"]) + ": az új bruttó eladási ár legyen pozitív.";
            }
            // Without an "ar" column the stored price counts as empty, so the item needs a new
            // price.
            if (!Hianyzik(null, termek.Table.Columns.Contains("ar") ? termek["ar"] : null)) return null;
            return Convert.ToString(tetel["Termék"]) + ": hiányzik az eladási ár. A véglegesítéshez add meg az új bruttó eladási árat.";
        }

        internal static IEnumerable<(DataRow Tetel, string Uzenet)> HibasTetelek(BevetelezesiMunkalapAdatok adatok, DataTable termekek)
        {
            if (adatok?.TetelTabla == null || termekek == null) return Enumerable.Empty<(DataRow, string)>();
            return adatok.TetelTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted && !sor.IsNull("termek_id"))
                .Select(sor => (sor, TetelHiba(sor, termekek.Rows.Find(Convert.ToInt32(sor["termek_id"])))))
                .Where(tetel => !string.IsNullOrEmpty(tetel.Item2));
        }

        internal static string MunkalapHiba(BevetelezesiMunkalapAdatok adatok, DataTable termekek)
        {
            string hibak = string.Join("\n", HibasTetelek(adatok, termekek).Select(tetel => tetel.Uzenet).Distinct());
            return hibak.Length == 0 ? null : hibak;
        }
    }
}
