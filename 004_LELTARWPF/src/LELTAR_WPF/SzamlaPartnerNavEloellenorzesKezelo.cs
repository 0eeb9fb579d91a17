/*
 * Checks an invoice partner's tax number with a NAV lookup and, on a valid matching answer, lets
 * PartnerNavFrissitesKezelo update the stored partner. EllenorizEsFrissitAsync rejects a missing
 * row, a private person or a number whose Hungarian core is not eight characters, all before any
 * lookup. It then gathers the sorszam values of every live row belonging to the same taxpayer. The
 * caller supplies the lookup, the save action and, optionally, the open worksheets, which are only
 * passed through. Every outcome is a SzamlaPartnerNavEloellenorzesEredmeny; failures keep the
 * original id and name with an empty id list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    // Nem magánszemély partner magyar adószámát lekérdezi a NAV-nál. Érvényes, egyező válasz esetén a meglévő partnert frissíti,
    // és visszaadja az azonos adózóhoz tartozó partnerek azonosítóit; minden más esetben sikertelen eredményt ad.
    internal sealed class SzamlaPartnerNavEloellenorzesEredmeny
    {
        /// <summary>
        /// A null name becomes an empty string and a null list an empty array, so readers never get
        /// null.
        /// </summary>
        internal SzamlaPartnerNavEloellenorzesEredmeny(
            bool sikeres,
            int partnerId,
            string partnerNev,
            IReadOnlyList<int> erintettPartnerIdk = null)
        {
            Sikeres = sikeres;
            PartnerId = partnerId;
            PartnerNev = partnerNev ?? "";
            ErintettPartnerIdk = erintettPartnerIdk ?? Array.Empty<int>();
        }

        internal bool Sikeres { get; }
        internal int PartnerId { get; }
        internal string PartnerNev { get; }
        internal IReadOnlyList<int> ErintettPartnerIdk { get; }
    }

    internal static class SzamlaPartnerNavEloellenorzesKezelo
    {
        internal static async Task<SzamlaPartnerNavEloellenorzesEredmeny> EllenorizEsFrissitAsync(
            DataSet adatbazis,
            int partnerId,
            Func<string, CancellationToken, Task<NavAdozoAdatok>> navLekerdezo,
            Action adatbazisMentese,
            CancellationToken cancellationToken = default,
            Func<IReadOnlyList<MunkalapAllapot>> nyitottMunkalapok = null)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));
            if (navLekerdezo == null)
                throw new ArgumentNullException(nameof(navLekerdezo));
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));

            var partnerek = adatbazis.Tables["partnerek"];
            // Rows.Find needs a primary key on the table and sits outside the try, so its
            // exceptions reach the caller. A missing table yields an unsuccessful result with an
            // empty name.
            var forras = partnerek?.Rows.Find(partnerId);
            if (forras == null)
                return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, "");

            var eredetiNev = Szoveg(forras, "nev");
            if (Logikai(forras, "maganszemely"))
                return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);

            var adoszam = Szoveg(forras, "adoszam");
            if (PartnerAdoszamKezelo.MagyarTorzsszam(adoszam).Length != 8)
                return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);

            // Collected eagerly before the lookup, so it reflects the table before any update.
            // Deleted and detached rows are skipped because their values cannot be read, rows
            // without a sorszam are dropped, and Distinct removes duplicates.
            var egyezoPartnerIdk = partnerek.Rows
                .Cast<DataRow>()
                .Where(sor =>
                    sor.RowState != DataRowState.Deleted &&
                    sor.RowState != DataRowState.Detached &&
                    !sor.IsNull("adoszam") &&
                    PartnerAdoszamKezelo.UgyanazAMagyarAdozo(adoszam, Convert.ToString(sor["adoszam"])))
                .Where(sor => !sor.IsNull("sorszam"))
                .Select(sor => Convert.ToInt32(sor["sorszam"]))
                .Distinct()
                .ToArray();

            try
            {
                var friss = await navLekerdezo(adoszam, cancellationToken);
                // A null answer, an invalid one, or one whose tax number belongs to another
                // taxpayer fails without touching the database.
                if (friss == null || !friss.Ervenyes || !PartnerAdoszamKezelo.UgyanazAMagyarAdozo(adoszam, friss.Adoszam))
                    return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);

                var meglevoPartnerId = PartnerNavFrissitesKezelo.FrissitMeglevoPartnertHaVan(
                    adatbazis,
                    friss,
                    adatbazisMentese,
                    nyitottMunkalapok);
                // No existing partner was updated, so the result reports nothing as changed.
                if (!meglevoPartnerId.HasValue)
                    return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);

                // The reported id and name come from the updated row, which need not be the row
                // that was checked; if Find cannot locate that row, the name is empty.
                var meglevoPartner = partnerek.Rows.Find(meglevoPartnerId.Value);
                return new SzamlaPartnerNavEloellenorzesEredmeny(
                    true,
                    meglevoPartnerId.Value,
                    Szoveg(meglevoPartner, "nev"),
                    egyezoPartnerIdk);
            }
            catch (OperationCanceledException)
            {
                return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);
            }
            catch
            {
                return new SzamlaPartnerNavEloellenorzesEredmeny(false, partnerId, eredetiNev);
            }
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or a database null; otherwise
        /// returns the trimmed text.
        /// </summary>
        private static string Szoveg(DataRow sor, string oszlop)
        {
            return sor?.Table != null && sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop)
                ? (Convert.ToString(sor[oszlop]) ?? "").Trim()
                : "";
        }

        /// <summary>
        /// False unless the column exists and holds a non-null value that converts to true.
        /// </summary>
        private static bool Logikai(DataRow sor, string oszlop)
        {
            return sor?.Table != null && sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop) && Convert.ToBoolean(sor[oszlop]);
        }
    }
}
