/*
 * Turns a product filter state into one DataView RowFilter expression and returns how many rows
 * stay visible. Alkalmaz runs a fixed chain of helpers. Each helper appends a condition only when
 * its column exists in the table and its option is set. The conditions are then joined with AND,
 * so an empty list gives an empty RowFilter, which clears the filter. Free-text search ORs LIKE
 * matches with an id list returned by TermekCikkszamKezelo. The transaction-period filter reads id
 * sets already stored on the state. KategoriaValasztek and SzukitKategoriara reuse the same
 * category condition to fill a category choice and narrow a view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>Termektorzs DataView-inak kozos szurest alkalmazza.</summary>
    internal static class TermekTablaSzuresKezelo
    {
        internal static int Alkalmaz(DataView nezet, DataTable termekTabla, TermekTablaSzuresAllapot allapot)
        {
            if (nezet == null) throw new ArgumentNullException(nameof(nezet));
            if (termekTabla == null) throw new ArgumentNullException(nameof(termekTabla));
            // A null state is replaced by a fresh instance, so each option takes that type's
            // default value.
            allapot ??= new TermekTablaSzuresAllapot();

            var feltetelek = new List<string>();
            HozzaadSzovegesKeresest(feltetelek, termekTabla, allapot);
            HozzaadAktivSzurest(feltetelek, termekTabla, allapot.Aktiv);
            HozzaadTipusSzurest(feltetelek, termekTabla, allapot.Tipus);
            HozzaadKeszletSzurest(feltetelek, termekTabla, allapot.Keszlet);
            HozzaadKategoriaSzurest(feltetelek, termekTabla, allapot.Kategoria);
            HozzaadTranzakcioIdoszakSzurest(feltetelek, termekTabla, allapot);

            // For example, with Aktiv, Pozitiv stock and this flag set, the result is "([aktiv] =
            // true OR [aktiv] IS NULL) AND [mennyi] > 0 AND [leltarozando] = true".
            if (allapot.CsakLeltarozando && termekTabla.Columns.Contains("leltarozando"))
                feltetelek.Add("[leltarozando] = true");

            nezet.RowFilter = string.Join(" AND ", feltetelek);
            // Count reflects the new filter right away, so callers can show the number of matches.
            return nezet.Count;
        }

        private static void HozzaadSzovegesKeresest(
            List<string> feltetelek,
            DataTable termekTabla,
            TermekTablaSzuresAllapot allapot)
        {
            // Whitespace-only input counts as empty and adds no condition.
            var szoveg = allapot.KeresettSzoveg?.Trim() ?? "";
            if (szoveg.Length == 0)
                return;

            var minta = MunkalapUzletiLogika.KeszitRowFilterMintat(szoveg);
            // An all-digit text such as "123" is also matched against azonosito, while "abc1" only
            // searches nev and logikai_termek. Convert to string lets LIKE work on columns that
            // are not strings.
            var oszlopok = szoveg.All(char.IsDigit)
                ? new[] { "nev", "azonosito", "logikai_termek" }
                : new[] { "nev", "logikai_termek" };
            var szovegkereses = new List<string>();
            foreach (var oszlop in oszlopok)
            {
                if (termekTabla.Columns.Contains(oszlop))
                    szovegkereses.Add($"Convert([{oszlop}], 'System.String') LIKE '%{minta}%'");
            }

            var cikkszamKeresesalapu = TermekCikkszamKezelo.KeresTermekAzonositokat(
                termekTabla.DataSet,
                szoveg);
            // Ids are sorted, so the same result set always produces the same filter text.
            if (cikkszamKeresesalapu.Count > 0 && termekTabla.Columns.Contains("azonosito"))
            {
                szovegkereses.Add(
                    "[azonosito] IN (" +
                    string.Join(", ", cikkszamKeresesalapu.OrderBy(id => id)) +
                    ")");
            }

            // The OR group is wrapped in parentheses so it stays one term when the later
            // conditions are joined with AND.
            if (szovegkereses.Count > 0)
                feltetelek.Add("(" + string.Join(" OR ", szovegkereses) + ")");
        }

        private static void HozzaadAktivSzurest(List<string> feltetelek, DataTable termekTabla, TermekAktivSzures szures)
        {
            if (!termekTabla.Columns.Contains("aktiv"))
                return;

            // Aktiv also keeps rows with NULL in the column, while Inaktiv needs an explicit
            // false. Any other value adds no condition.
            if (szures == TermekAktivSzures.Aktiv)
                feltetelek.Add("([aktiv] = true OR [aktiv] IS NULL)");
            else if (szures == TermekAktivSzures.Inaktiv)
                feltetelek.Add("[aktiv] = false");
        }

        private static void HozzaadTipusSzurest(List<string> feltetelek, DataTable termekTabla, TermekTipusSzures szures)
        {
            if (!termekTabla.Columns.Contains("keszletkezelt"))
                return;

            // As with the active filter, a NULL value counts as stock-managed, and any other
            // option adds nothing.
            if (szures == TermekTipusSzures.Keszletkezelt)
                feltetelek.Add("([keszletkezelt] = true OR [keszletkezelt] IS NULL)");
            else if (szures == TermekTipusSzures.NemKeszletkezelt)
                feltetelek.Add("[keszletkezelt] = false");
        }

        private static void HozzaadKeszletSzurest(List<string> feltetelek, DataTable termekTabla, TermekKeszletSzures szures)
        {
            if (!termekTabla.Columns.Contains("mennyi"))
                return;

            // Each option compares the stock column with zero, and only one of the three branches
            // can apply.
            if (szures == TermekKeszletSzures.Negativ)
                feltetelek.Add("[mennyi] < 0");
            else if (szures == TermekKeszletSzures.Nulla)
                feltetelek.Add("[mennyi] = 0");
            else if (szures == TermekKeszletSzures.Pozitiv)
                feltetelek.Add("[mennyi] > 0");
        }

        /// <summary>
        /// Builds the category choice list. A fixed "Minden kategória" entry comes first, followed
        /// by the trimmed, non-empty kat_str values, deduplicated and sorted case-insensitively in
        /// the current culture. Deleted rows are skipped because their values cannot be read. A
        /// null table or a missing column leaves only the first entry. For example, "Ital", " ital
        /// " and "Étel" give "Minden kategória", "Étel", "Ital".
        /// </summary>
        internal static List<string> KategoriaValasztek(DataTable termekTabla)
        {
            var ertekek = new List<string> { "Minden kategória" };
            if (termekTabla?.Columns.Contains("kat_str") == true)
            {
                ertekek.AddRange(termekTabla.AsEnumerable()
                    .Where(sor => sor.RowState != DataRowState.Deleted && !sor.IsNull("kat_str"))
                    .Select(sor => sor["kat_str"].ToString().Trim())
                    .Where(ertek => ertek.Length > 0)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(ertek => ertek, StringComparer.CurrentCultureIgnoreCase));
            }
            return ertekek;
        }

        internal static void SzukitKategoriara(DataView nezet, string kategoria, string alapSzures = null)
        {
            if (nezet == null) throw new ArgumentNullException(nameof(nezet));
            // When no base is given, the view's current filter becomes the base, so each call
            // narrows on top of what is already applied.
            alapSzures ??= nezet.RowFilter;

            var feltetelek = new List<string>();
            HozzaadKategoriaSzurest(feltetelek, nezet.Table, kategoria);
            // An empty category leaves the base unchanged. An empty base gives the category
            // condition alone, and otherwise both are parenthesised and ANDed.
            nezet.RowFilter = feltetelek.Count == 0
                ? alapSzures
                : string.IsNullOrEmpty(alapSzures)
                    ? feltetelek[0]
                    : $"({alapSzures}) AND ({feltetelek[0]})";
        }

        private static void HozzaadKategoriaSzurest(List<string> feltetelek, DataTable termekTabla, string kategoria)
        {
            var ertek = kategoria?.Trim() ?? "";
            if (ertek.Length == 0 || !termekTabla.Columns.Contains("kat_str"))
                return;

            // Both sides are trimmed, so a stored " Ital " matches "Ital". Doubling quotes turns
            // O'Neil into 'O''Neil' inside the literal. Letter case is handled according to the
            // table's CaseSensitive setting.
            feltetelek.Add("Trim(Convert([kat_str], 'System.String')) = '" + ertek.Replace("'", "''") + "'");
        }

        private static void HozzaadTranzakcioIdoszakSzurest(
            List<string> feltetelek,
            DataTable termekTabla,
            TermekTablaSzuresAllapot allapot)
        {
            // No condition is added when no period start is set, when no azonosito column exists,
            // or when all three options are checked, because then the filter would not narrow the
            // rows.
            if (!allapot.TranzakcioIdoszakKezdete.HasValue ||
                (allapot.TranzakcioSoha &&
                 allapot.TranzakcioIdoszakonKivul &&
                 allapot.TranzakcioIdoszakban) ||
                !termekTabla.Columns.Contains("azonosito"))
                return;

            var reszFeltetelek = new List<string>();
            if (allapot.TranzakcioSoha)
                reszFeltetelek.Add(KeszitNincsBenneFeltetelt(allapot.OsszesTranzakciobanSzereploTermekAzonositok));

            if (allapot.TranzakcioIdoszakonKivul)
                reszFeltetelek.Add(
                    "(" +
                    KeszitBenneFeltetelt(allapot.OsszesTranzakciobanSzereploTermekAzonositok) +
                    " AND " +
                    KeszitNincsBenneFeltetelt(allapot.IdoszakbanSzereploTermekAzonositok) +
                    ")");

            if (allapot.TranzakcioIdoszakban)
                reszFeltetelek.Add(KeszitBenneFeltetelt(allapot.IdoszakbanSzereploTermekAzonositok));

            // When no option is checked, "1 = 0" hides every row. For example, with all={1,2,3},
            // period={2} and Soha plus Idoszakban checked, the result is "(NOT ([azonosito] IN (1,
            // 2, 3)) OR [azonosito] IN (2))".
            feltetelek.Add(
                reszFeltetelek.Count == 0
                    ? "1 = 0"
                    : "(" + string.Join(" OR ", reszFeltetelek) + ")");
        }

        /// <summary>
        /// With a null or empty set nothing can match, so a constant false is returned instead of
        /// an empty IN list.
        /// </summary>
        private static string KeszitBenneFeltetelt(IReadOnlyCollection<int> azonositok)
        {
            if (azonositok == null || azonositok.Count == 0)
                return "1 = 0";

            return "[azonosito] IN (" + KeszitAzonositoListat(azonositok) + ")";
        }

        /// <summary>
        /// Every row lies outside an empty set, so this returns a constant true.
        /// </summary>
        private static string KeszitNincsBenneFeltetelt(IReadOnlyCollection<int> azonositok)
        {
            if (azonositok == null || azonositok.Count == 0)
                return "1 = 1";

            return "NOT ([azonosito] IN (" + KeszitAzonositoListat(azonositok) + "))";
        }

        /// <summary>
        /// Ids are sorted and formatted with the invariant culture; for example, {30, 4, 12} gives
        /// "4, 12, 30".
        /// </summary>
        private static string KeszitAzonositoListat(IReadOnlyCollection<int> azonositok)
        {
            return string.Join(
                ", ",
                azonositok
                    .OrderBy(azonosito => azonosito)
                    .Select(azonosito =>
                        azonosito.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
