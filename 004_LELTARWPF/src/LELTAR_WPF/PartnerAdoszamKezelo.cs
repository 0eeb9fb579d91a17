/*
 * Reduces a Hungarian tax number to its first eight digits. It uses that core to decide whether
 * two tax numbers, or a tax number and a partner row, belong to the same taxpayer. Separators are
 * ignored. Input with any digit count other than 8 or 11 yields an empty core, and an empty core
 * never counts as a match.
 */
namespace LELTAR_WPF
{
    internal static class PartnerAdoszamKezelo
    {
        internal static string MagyarTorzsszam(string adoszam)
        {
            if (string.IsNullOrWhiteSpace(adoszam)) return "";
            // Only digits are kept, so "12345678-2-42" becomes "12345678242" (11 digits) and
            // returns "12345678". A bare "12345678" returns itself, while 9 or 10 digits give "".
            var szamjegyek = new string(adoszam.Where(char.IsDigit).ToArray());
            if (szamjegyek.Length != 8 && szamjegyek.Length != 11) return "";
            return szamjegyek.Substring(0, 8);
        }

        internal static bool UgyanazAMagyarAdozo(string balAdoszam, string jobbAdoszam)
        {
            var balTorzsszam = MagyarTorzsszam(balAdoszam);
            var jobbTorzsszam = MagyarTorzsszam(jobbAdoszam);
            // The length check stops two unusable numbers, both reduced to "", from comparing
            // equal.
            return balTorzsszam.Length == 8
                && string.Equals(balTorzsszam, jobbTorzsszam, StringComparison.Ordinal);
        }

        /// <summary>
        /// Scans partner rows for the first live one whose stored tax number has the same
        /// eight-digit core. kizarandoSor lets a caller skip a given row, such as the one being
        /// edited, so it does not find itself.
        /// </summary>
        internal static System.Data.DataRow? KeresMeglevoPartnert(
            System.Data.DataTable partnerek,
            string adoszam,
            System.Data.DataRow? kizarandoSor = null)
        {
            if (partnerek == null) throw new ArgumentNullException(nameof(partnerek));
            // A table without the adoszam column, or a search number with no valid core, yields no
            // match instead of throwing.
            if (!partnerek.Columns.Contains("adoszam")) return null;

            var keresettTorzsszam = MagyarTorzsszam(adoszam);
            if (keresettTorzsszam.Length != 8) return null;

            foreach (System.Data.DataRow sor in partnerek.Rows)
            {
                if (ReferenceEquals(sor, kizarandoSor)) continue;
                // Deleted and detached rows are skipped before any of their values are read.
                if (sor.RowState == System.Data.DataRowState.Deleted || sor.RowState == System.Data.DataRowState.Detached) continue;
                if (sor.IsNull("adoszam")) continue;

                var meglevoTorzsszam = MagyarTorzsszam(Convert.ToString(sor["adoszam"]));
                if (string.Equals(keresettTorzsszam, meglevoTorzsszam, StringComparison.Ordinal)) return sor;
            }

            return null;
        }
    }
}
