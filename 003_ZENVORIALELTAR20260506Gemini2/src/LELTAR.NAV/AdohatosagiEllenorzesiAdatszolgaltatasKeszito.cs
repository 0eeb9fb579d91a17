/*
 * Builds tax-audit XML exports with one entry per invoice, using the invoices that LELTAR itself
 * issued in the DataSet's "szamlak" table. It also reports the date and document-number limits of
 * those invoices. Each public method starts from LeltarAltalKiallitottSzamlak, which drops deleted
 * rows, imported rows and rows with a blank bizonylatszam. The range methods then order the rows
 * and pass them to Keszit. Keszit validates issuer data only when an invoice lacks a recorded
 * snapshot header. It then builds the InvoiceData documents lazily and hands them to
 * NavEllenorzesiExportXmlKeszito.Osszefuz to be joined.
 */
using System.Data;
using System.Globalization;
using LELTAR.Shared;

namespace LELTAR.NAV
{
    /// <summary>
    /// A LELTÁR által kiállított számlákból készít adóhatósági ellenőrzésre alkalmas,
    /// számlánkénti XML-csomagokat.
    /// </summary>
    public static class AdohatosagiEllenorzesiAdatszolgaltatasKeszito
    {
        /// <summary>
        /// Visszaadja a LELTÁR adatbázisában megtalálható számla dátumhatárait.
        /// A vizsgálat kizárólag a ténylegesen kiállított LELTÁR-számlákra terjed ki.
        /// </summary>
        public static (DateTime? Elso, DateTime? Utolso) LeltarSzamlaDatumHatarok(DataSet adatbazis)
        {
            // A row with a missing or null datum reads as DateTime.MinValue, so it would become
            // Elso. When no invoice qualifies, both limits are null.
            List<DataRow> szamlak = LeltarAltalKiallitottSzamlak(adatbazis);

            if (szamlak.Count == 0)
                return (null, null);

            return (
                szamlak.Min(sor => Datum(sor, "datum").Date),
                szamlak.Max(sor => Datum(sor, "datum").Date)
            );
        }

        /// <summary>
        /// Visszaadja a LELTÁR által kiállított számlák első és utolsó bizonylatszámát
        /// sorszám szerint rendezve.
        /// </summary>
        public static (string Elso, string Utolso) LeltarSzamlaBizonylatszamHatarok(DataSet adatbazis)
        {
            // Rows are ordered by szamla_id, not by the text of the number. For example, ids 5, 2
            // and 9 carrying A5, A2 and A9 give ("A2", "A9").
            List<DataRow> szamlak = LeltarAltalKiallitottSzamlak(adatbazis)
                .OrderBy(sor => Egesz(sor, "szamla_id"))
                .ToList();

            if (szamlak.Count == 0)
                return ("", "");

            return (
                Szoveg(szamlak[0], "bizonylatszam"),
                Szoveg(szamlak[^1], "bizonylatszam")
            );
        }

        /// <summary>
        /// Dátumtartomány szerint készíti el az ellenőrzési exportot.
        /// A kezdő és záró dátum napként értendő.
        /// </summary>
        public static AdohatosagiEllenorzesiAdatszolgaltatasEredmeny KeszitDatumTartomanyra(
            DataSet adatbazis,
            DateTime kezdoDatum,
            DateTime zaroDatum,
            AdohatosagiEllenorzesiKibocsatoAdatok kibocsato)
        {
            // Only the day parts are compared, so a start in the evening and an end in the morning
            // of the same day still form a valid one-day range.
            if (kezdoDatum.Date > zaroDatum.Date)
                throw new InvalidOperationException("A kezdő dátum nem lehet későbbi a záró dátumnál.");

            // Both day bounds are inclusive. Rows are sorted by the full timestamp, and invoices
            // with the same timestamp fall back to szamla_id order.
            List<DataRow> szamlak = LeltarAltalKiallitottSzamlak(adatbazis)
                .Where(sor =>
                {
                    DateTime datum = Datum(sor, "datum").Date;
                    return datum >= kezdoDatum.Date;
                })
                .Where(sor => Datum(sor, "datum").Date <= zaroDatum.Date)
                .OrderBy(sor => Datum(sor, "datum"))
                .ThenBy(sor => Egesz(sor, "szamla_id"))
                .ToList();

            // An empty selection is rejected inside Keszit, not here.
            return Keszit(adatbazis, szamlak, kibocsato);
        }

        /// <summary>
        /// Bizonylatszám-tartomány szerint készíti el az ellenőrzési exportot.
        /// A határokat a számlák nyilvántartási sorrendje szerint kell érteni.
        /// </summary>
        public static AdohatosagiEllenorzesiAdatszolgaltatasEredmeny KeszitBizonylatszamTartomanyra(
            DataSet adatbazis,
            string kezdoBizonylatszam,
            string zaroBizonylatszam,
            AdohatosagiEllenorzesiKibocsatoAdatok kibocsato)
        {
            // A null argument is treated as empty and is rejected by the check below.
            string kezdo = (kezdoBizonylatszam ?? "").Trim();
            string zaro = (zaroBizonylatszam ?? "").Trim();

            if (kezdo.Length == 0 || zaro.Length == 0)
                throw new InvalidOperationException("A kezdő és a záró számlasorszám megadása kötelező.");

            // Positions are taken in szamla_id order and matched case-insensitively. FindIndex
            // returns the first match, so a duplicated number resolves to the row with the lower
            // id.
            List<DataRow> osszesSzamla = LeltarAltalKiallitottSzamlak(adatbazis)
                .OrderBy(sor => Egesz(sor, "szamla_id"))
                .ToList();

            int kezdoIndex = osszesSzamla.FindIndex(sor =>
                string.Equals(Szoveg(sor, "bizonylatszam"), kezdo, StringComparison.OrdinalIgnoreCase));
            int zaroIndex = osszesSzamla.FindIndex(sor =>
                string.Equals(Szoveg(sor, "bizonylatszam"), zaro, StringComparison.OrdinalIgnoreCase));

            if (kezdoIndex < 0)
                throw new InvalidOperationException("A kezdő számlasorszám nem található a LELTÁR által kiállított számlák között: " + kezdo);

            if (zaroIndex < 0)
                throw new InvalidOperationException("A záró számlasorszám nem található a LELTÁR által kiállított számlák között: " + zaro);

            if (kezdoIndex > zaroIndex)
            {
                throw new InvalidOperationException(
                    "A kezdő számlasorszám a kiállítási sorrendben a záró számlasorszám után következik.");
            }

            // Both ends are inclusive: kezdoIndex 3 and zaroIndex 5 give a count of 5 - 3 + 1 = 3,
            // which is rows 3, 4 and 5. Equal indexes give a single invoice.
            List<DataRow> szamlak = osszesSzamla
                .GetRange(kezdoIndex, zaroIndex - kezdoIndex + 1);

            return Keszit(adatbazis, szamlak, kibocsato);
        }

        private static AdohatosagiEllenorzesiAdatszolgaltatasEredmeny Keszit(
            DataSet adatbazis,
            IReadOnlyList<DataRow> szamlak,
            AdohatosagiEllenorzesiKibocsatoAdatok? kibocsatoAdatok)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));

            if (szamlak == null || szamlak.Count == 0)
                throw new InvalidOperationException("A megadott tartományban nincs a LELTÁR által kiállított számla.");

            // These empty defaults are what gets passed on when every selected invoice already has
            // a recorded snapshot.
            SupplierSettings kibocsato = new SupplierSettings();
            TaxNumberParts adoszam = new TaxNumberParts("", "", "");

            // The issuer data is validated as soon as at least one selected invoice has no
            // snapshot. Incomplete issuer data then fails the whole export, even if the other
            // invoices carry their own snapshots.
            if (szamlak.Any(sor => !SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(sor)))
            {
                var kibocsatoEredmeny = KeszitKibocsatot(kibocsatoAdatok);
                kibocsato = kibocsatoEredmeny.Kibocsato;
                adoszam = kibocsatoEredmeny.Adoszam;
            }

            // ElemekKeszit is an iterator, so no invoice is built until the sequence is
            // enumerated. Errors from LeltarSzamlaNavAdatKeszito.Keszit therefore surface during
            // the Osszefuz call.
            return NavEllenorzesiExportXmlKeszito.Osszefuz(ElemekKeszit());

            IEnumerable<(string Bizonylatszam, System.Xml.Linq.XDocument InvoiceData)> ElemekKeszit()
            {
                foreach (DataRow szamla in szamlak)
                {
                    string bizonylatszam = Szoveg(szamla, "bizonylatszam");

                    // The invoice is looked up again by its number, with the audit-export flag
                    // set.
                    LeltarNavSzamla nav = LeltarSzamlaNavAdatKeszito.Keszit(
                        adatbazis,
                        bizonylatszam,
                        kibocsato,
                        adoszam,
                        adohatosagiEllenorzesiAdatszolgaltatas: true);

                    yield return (bizonylatszam, nav.InvoiceData);
                }
            }
        }

        private static List<DataRow> LeltarAltalKiallitottSzamlak(DataSet adatbazis)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));

            DataTable? szamlak = adatbazis.Tables["szamlak"];
            if (szamlak == null)
                throw new InvalidOperationException("Az adatbázisból hiányzik a szamlak tábla.");

            // Deleted rows are skipped because reading their columns would throw. Imported
            // invoices and rows without a number do not count as issued by LELTAR.
            return szamlak.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted)
                .Where(sor => !BizonylatForrasKezelo.ImportbolSzarmazik(sor))
                .Where(sor => Szoveg(sor, "bizonylatszam").Length > 0)
                .ToList();
        }

        private static (SupplierSettings Kibocsato, TaxNumberParts Adoszam) KeszitKibocsatot(
            AdohatosagiEllenorzesiKibocsatoAdatok? adatok)
        {
            // A null argument becomes an all-empty object, so every required field is reported as
            // missing. Orszag is not required.
            adatok ??= new AdohatosagiEllenorzesiKibocsatoAdatok();

            // All missing fields are collected first, so one message names every one of them.
            List<string> hianyzok = new List<string>();
            if (string.IsNullOrWhiteSpace(adatok.Nev)) hianyzok.Add("név");
            if (string.IsNullOrWhiteSpace(adatok.Iranyitoszam)) hianyzok.Add("irányítószám");
            if (string.IsNullOrWhiteSpace(adatok.Varos)) hianyzok.Add("város");
            if (string.IsNullOrWhiteSpace(adatok.Cim)) hianyzok.Add("cím");
            if (string.IsNullOrWhiteSpace(adatok.Adoszam)) hianyzok.Add("teljes adószám");

            if (hianyzok.Count > 0)
            {
                throw new InvalidOperationException(
                    "Az ellenőrzési adatexport nem készíthető el, mert a Számlakibocsátó adatai közül hiányzik: " +
                    string.Join(", ", hianyzok) + ".");
            }

            // The format is checked only after presence, so a blank tax number gets the "missing"
            // message rather than the "invalid" one.
            if (!TryParseTeljesAdoszam(adatok.Adoszam, out TaxNumberParts adoszam))
            {
                throw new InvalidOperationException(
                    "Az ellenőrzési adatexport nem készíthető el: a számlakibocsátó teljes adószáma hibás. " +
                    "A várt alak 12345678-1-12.");
            }

            // Orszag and Bankszamla are optional, and a null value becomes "". Adoszam keeps its
            // full trimmed text, while its parsed parts are returned separately.
            SupplierSettings kibocsato = new SupplierSettings
            {
                Nev = adatok.Nev.Trim(),
                Orszag = (adatok.Orszag ?? "").Trim(),
                Iranyitoszam = adatok.Iranyitoszam.Trim(),
                Varos = adatok.Varos.Trim(),
                Cim = adatok.Cim.Trim(),
                Adoszam = adatok.Adoszam.Trim(),
                Bankszamla = (adatok.Bankszamla ?? "").Trim()
            };

            return (kibocsato, adoszam);
        }

        /// <summary>
        /// The number must be exactly 13 characters: eight ASCII digits, a dash, a digit from 1 to
        /// 5, a dash, and two digits. For example, "12345678-2-41" gives ("12345678", "2", "41"),
        /// while "12345678-6-41" fails on the 6.
        /// </summary>
        private static bool TryParseTeljesAdoszam(string? value, out TaxNumberParts adoszam)
        {
            string text = (value ?? "").Trim();

            // Checking the length first guarantees that the indexes and substrings below are in
            // range.
            if (text.Length == 13
                && text[8] == '-'
                && text[10] == '-')
            {
                string torzs = text.Substring(0, 8);
                string afa = text.Substring(9, 1);
                string iranyitoszam = text.Substring(11, 2);

                if (torzs.All(AsciiSzamjegy)
                    && afa.Length == 1
                    && afa[0] >= '1'
                    && afa[0] <= '5'
                    && iranyitoszam.All(AsciiSzamjegy))
                {
                    adoszam = new TaxNumberParts(torzs, afa, iranyitoszam);
                    return true;
                }
            }

            // On failure the out value is set to empty parts, never left unassigned.
            adoszam = new TaxNumberParts("", "", "");
            return false;
        }

        /// <summary>
        /// Only '0' to '9' are accepted, unlike char.IsDigit, which also accepts other Unicode
        /// decimal digits.
        /// </summary>
        private static bool AsciiSzamjegy(char karakter)
            => karakter >= '0' && karakter <= '9';

        /// <summary>
        /// A row without a table, a missing column and DBNull all give "". Other values are
        /// converted with the invariant culture and then trimmed.
        /// </summary>
        private static string Szoveg(DataRow? sor, string oszlop)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
                return "";

            return Convert.ToString(sor[oszlop], CultureInfo.InvariantCulture)?.Trim() ?? "";
        }

        /// <summary>
        /// Missing values give 0. Text that is not numeric makes Convert.ToInt32 throw a
        /// FormatException.
        /// </summary>
        private static int Egesz(DataRow? sor, string oszlop)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
                return 0;

            return Convert.ToInt32(sor[oszlop], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing values give DateTime.MinValue, which sorts before every real date.
        /// </summary>
        private static DateTime Datum(DataRow? sor, string oszlop)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
                return DateTime.MinValue;

            return Convert.ToDateTime(sor[oszlop], CultureInfo.InvariantCulture);
        }
    }
}
