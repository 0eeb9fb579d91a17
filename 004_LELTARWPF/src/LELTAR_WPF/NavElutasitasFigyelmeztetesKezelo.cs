/*
 * Builds the warning text for a NAV transaction that has just become rejected, or returns an empty
 * string when no warning is due.
 */
using System;
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Eldönti, hogy egy zárt NAV-feldolgozás elutasítása a felhasználót is figyelmeztesse-e.
    /// </summary>
    internal static class NavElutasitasFigyelmeztetesKezelo
    {
        internal static string UjElutasitasUzenete(DataRow navTranzakcio, string eredetiAllapot)
        {
            var allapot = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "allapot");
            var muvelet = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "muvelet").ToUpperInvariant();
            // Warns only on the move into a rejected state, and only for CREATE, MODIFY or STORNO
            // after upper-casing.
            if (!Elutasitott(allapot) || Elutasitott(eredetiAllapot) || muvelet is not ("CREATE" or "MODIFY" or "STORNO"))
                return "";

            // Finds the invoice by primary key in the szamlak table of the same DataSet; a missing
            // DataSet or table leaves it null.
            var szamla = navTranzakcio.Table.DataSet?.Tables["szamlak"]?.Rows.Find(
                NavTranzakcioKezelo.EgeszErtek(navTranzakcio, "szamla_id"));
            var szamlaszam = NavTranzakcioKezelo.SzovegErtek(szamla, "bizonylatszam");
            var validacio = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "validacios_uzenetek");
            var technikai = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "technikai_hiba");
            // Trim drops the separator when one part is empty; when both are empty, the fallback
            // sentence is used.
            var reszletek = string.Join("\r\n", new[] { validacio, technikai }).Trim();
            return "A NAV elutasította a számla adatszolgáltatását.\r\n\r\n" +
                "Számla: " + szamlaszam + "\r\nNAV-környezet: " +
                NavTranzakcioKezelo.Kornyezet(navTranzakcio) + "\r\n\r\n" +
                (reszletek.Length > 0 ? reszletek : "A NAV feldolgozása hibával zárult.") +
                "\r\n\r\nA részletek a számla NAV-történetében is megtekinthetők.";
        }

        /// <summary>
        /// Either spelling counts, ignoring case and surrounding spaces; null counts as not
        /// rejected.
        /// </summary>
        private static bool Elutasitott(string allapot) => string.Equals(allapot?.Trim(), "aborted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(allapot?.Trim(), "elutasitva", StringComparison.OrdinalIgnoreCase);
    }
}
