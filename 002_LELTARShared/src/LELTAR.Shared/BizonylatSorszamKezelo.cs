/*
 * Assigns document numbers of the form PREFIX-yyyy/MM-NNN, counted separately for each counter
 * type and calendar month, using an in-memory document table and a counter table. FoglalKovetkezo
 * takes the larger of two values: one more than the highest number already in the table for the
 * same prefix and month, and the value stored in the counter. It then steps past any existing
 * equal value and writes the next value back to the counter under the key from SzamlaloKulcs.
 * KitoltHianyzoBizonylatszamokat sends every row with a blank number through the same path.
 * TryParse reverses Formaz, so numbers with a different prefix are ignored.
 */
using System;
using System.Data;
using System.Globalization;

namespace LELTAR.Shared
{
    /// <summary>
    /// A jövőbeli bizonylatsorszám-kiosztás belépési pontja a számlázás, nyugta, készletkorrekció
    /// és későbbi kiadási bizonylatok következő sorszámának kiválasztásához.
    /// </summary>
    public static class BizonylatSorszamKezelo
    {
        /// <summary>
        /// Counter type names; SzamlaloKulcs joins each one with the month to form the counter row
        /// key, for example "szamla_sorszam:202403".
        /// </summary>
        public const string SzamlaSzamlaloTipus = "szamla_sorszam";
        public const string NyugtaSzamlaloTipus = "nyugta_sorszam";
        public const string SzallitolevelSzamlaloTipus = "szallitolevel_sorszam";
        public const string BevetelezesSzamlaloTipus = "bevetelezes_sorszam";
        public const string KeszletkorrekcioSzamlaloTipus = "keszletkorrekcio_sorszam";

        /// <summary>
        /// Prefixes written before the date part; TryParse matches them case-insensitively together
        /// with the following hyphen.
        /// </summary>
        public const string SzamlaPrefix = "SZ";
        public const string NyugtaPrefix = "NY";
        public const string SzallitolevelPrefix = "SL";
        public const string BevetelezesPrefix = "BEV";
        public const string KeszletkorrekcioPrefix = "KK";

        /// <summary>
        /// Returns the next free number and advances the counter, but does not write it into
        /// bizonylatTabla; the caller must store it. idSzamlalokTabla needs a primary key, because
        /// Rows.Find depends on one.
        /// </summary>
        public static string FoglalKovetkezo(
            DataTable idSzamlalokTabla,
            DataTable bizonylatTabla,
            string szamlaloTipus,
            string prefix,
            DateTime bizonylatDatum,
            string bizonylatszamOszlop = "bizonylatszam")
        {
            if (idSzamlalokTabla == null) throw new ArgumentNullException(nameof(idSzamlalokTabla));
            if (bizonylatTabla == null) throw new ArgumentNullException(nameof(bizonylatTabla));
            if (string.IsNullOrWhiteSpace(szamlaloTipus))
                throw new ArgumentException("A bizonylatsorszám-számláló típusa kötelező.", nameof(szamlaloTipus));
            if (string.IsNullOrWhiteSpace(prefix))
                throw new ArgumentException("A bizonylatsorszám előtagja kötelező.", nameof(prefix));
            // DateTime.MinValue is the default of an unset DateTime, so it is rejected as a
            // document date.
            if (bizonylatDatum == DateTime.MinValue)
                throw new ArgumentOutOfRangeException(nameof(bizonylatDatum), "A bizonylatsorszámhoz érvényes bizonylati dátum szükséges.");
            if (!bizonylatTabla.Columns.Contains(bizonylatszamOszlop))
                throw new InvalidOperationException($"A(z) {bizonylatTabla.TableName} táblából hiányzik a {bizonylatszamOszlop} oszlop.");

            int sorszam = KovetkezoSorszam(idSzamlalokTabla, bizonylatTabla, szamlaloTipus, prefix, bizonylatDatum, bizonylatszamOszlop);
            var eredmeny = Formaz(prefix, bizonylatDatum, sorszam);

            // A kiosztott érték végső ütközésvizsgálata akkor is védi az új bizonylatot,
            // ha importált adatbázisban kézzel írt érték megelőzi a számlálót.
            while (BizonylatszamLetezik(bizonylatTabla, bizonylatszamOszlop, eredmeny))
            {
                // checked makes an int overflow throw OverflowException instead of wrapping to a
                // negative value.
                sorszam = checked(sorszam + 1);
                eredmeny = Formaz(prefix, bizonylatDatum, sorszam);
            }

            // Stores one past the assigned number. For example, if 7 was assigned, the counter
            // becomes 8 and the next call starts from at least 8.
            IdSzamlaloKezelo.BeallitKovetkezoId(
                idSzamlalokTabla,
                SzamlaloKulcs(szamlaloTipus, bizonylatDatum),
                checked(sorszam + 1));

            return eredmeny;
        }

        /// <summary>
        /// Meglévő hiányos mentésnél ugyanazt a foglaló szabályt használja, mint új bizonylatnál.
        /// A hiányzó bizonylatszámú sorokat dátum, majd azonosító szerint rendezve tölti ki.
        /// </summary>
        public static int KitoltHianyzoBizonylatszamokat(
            DataTable idSzamlalokTabla,
            DataTable bizonylatTabla,
            string idOszlop,
            string datumOszlop,
            string szamlaloTipus,
            string prefix,
            string bizonylatszamOszlop = "bizonylatszam")
        {
            if (idSzamlalokTabla == null) throw new ArgumentNullException(nameof(idSzamlalokTabla));
            if (bizonylatTabla == null) throw new ArgumentNullException(nameof(bizonylatTabla));
            EllenorizOszlopot(bizonylatTabla, idOszlop);
            EllenorizOszlopot(bizonylatTabla, datumOszlop);
            EllenorizOszlopot(bizonylatTabla, bizonylatszamOszlop);

            // The tuple holder keeps each row together with its id and date that were read once,
            // so sorting does not read the row again.
            var hianyzok = new System.Collections.Generic.List<HianyzoBizonylatszamSor>();
            foreach (DataRow sor in bizonylatTabla.Rows)
            {
                // Values of deleted rows cannot be read, so these rows are neither counted nor
                // filled.
                if (sor.RowState == DataRowState.Deleted) continue;
                // A row counts as missing its number when the value is DBNull or text that is
                // empty or only whitespace.
                if (!sor.IsNull(bizonylatszamOszlop) && !string.IsNullOrWhiteSpace(Convert.ToString(sor[bizonylatszamOszlop]))) continue;

                // A null id becomes 0, which puts such rows first among rows with the same date.
                var id = sor.IsNull(idOszlop) ? 0 : Convert.ToInt32(sor[idOszlop], CultureInfo.InvariantCulture);
                var datum = OlvasBizonylatDatumot(sor, datumOszlop, bizonylatTabla.TableName, id);
                hianyzok.Add(new HianyzoBizonylatszamSor(sor, id, datum));
            }

            // Earlier documents get lower numbers. For example, rows (id 5, day 3), (id 2, day 3)
            // and (id 9, day 1) are numbered in the order 9, 2, 5. The comparison includes the
            // time of day.
            hianyzok.Sort((bal, jobb) =>
            {
                var datumSzerint = bal.Datum.CompareTo(jobb.Datum);
                return datumSzerint != 0 ? datumSzerint : bal.Id.CompareTo(jobb.Id);
            });

            foreach (var hianyzo in hianyzok)
            {
                // Each number is written into the table before the next call, so the next scan and
                // collision check already see it.
                hianyzo.Sor[bizonylatszamOszlop] = FoglalKovetkezo(
                    idSzamlalokTabla,
                    bizonylatTabla,
                    szamlaloTipus,
                    prefix,
                    hianyzo.Datum,
                    bizonylatszamOszlop);
            }
            // The count of rows filled, which is 0 when no row was blank.
            return hianyzok.Count;
        }

        /// <summary>
        /// Egységes megjelenítési bizonylatszám-formátum (ELŐTAG-ÉÉÉÉ/HH-SSS). A sorszám
        /// bizonylattípusonként és hónaponként külön számlálóból kerül kiosztásra.
        /// </summary>
        public static string Formaz(string prefix, DateTime bizonylatDatum, int sorszam)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                throw new ArgumentException("A bizonylatsorszám előtagja kötelező.", nameof(prefix));
            if (bizonylatDatum == DateTime.MinValue)
                throw new ArgumentOutOfRangeException(nameof(bizonylatDatum), "A bizonylatsorszámhoz érvényes bizonylati dátum szükséges.");
            if (sorszam <= 0)
                throw new ArgumentOutOfRangeException(nameof(sorszam), "A bizonylatsorszámnak pozitívnak kell lennie.");

            // For example, prefix " SZ ", year 2024, month 3 and sequence 7 give "SZ-2024/03-007".
            // D3 pads to at least three digits, so 1234 stays "1234".
            return $"{prefix.Trim()}-{bizonylatDatum.ToString("yyyy/MM", CultureInfo.InvariantCulture)}-{sorszam.ToString("D3", CultureInfo.InvariantCulture)}";
        }

        public static string SzamlaloKulcs(string szamlaloTipus, DateTime bizonylatDatum)
        {
            if (string.IsNullOrWhiteSpace(szamlaloTipus))
                throw new ArgumentException("A bizonylatsorszám-számláló típusa kötelező.", nameof(szamlaloTipus));
            if (bizonylatDatum == DateTime.MinValue)
                throw new ArgumentOutOfRangeException(nameof(bizonylatDatum), "A bizonylatsorszámhoz érvényes bizonylati dátum szükséges.");

            // The day is left out, so every date in a month shares one counter, for example
            // "szamla_sorszam:202403".
            return $"{szamlaloTipus.Trim()}:{bizonylatDatum.ToString("yyyyMM", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Csak a megadott bizonylattípus prefixével illeszkedő, évfelismerhető értékeket fogadja el.
        /// Ezzel egy másik bizonylattípus hónap-utáni szövege nem duplázza tovább ennek a számlának a sorszámát.
        /// </summary>
        public static bool TryParse(
            string prefix,
            string bizonylatszam,
            out int ev,
            out int honap,
            out int sorszam)
        {
            ev = 0;
            honap = 0;
            sorszam = 0;
            if (string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(bizonylatszam)) return false;

            var eloTag = prefix.Trim() + "-";
            var teljes = bizonylatszam.Trim();
            // The hyphen belongs to the match, so prefix "SZ" does not accept "SZA-2024/03-001".
            if (!teljes.StartsWith(eloTag, StringComparison.OrdinalIgnoreCase)) return false;

            var ido = teljes.Substring(eloTag.Length);
            var evVege = ido.IndexOf('/');
            // If there is no '/', evVege is -1 and the search starts at index 0; the next check
            // rejects that case anyway.
            var sorszamKezdet = ido.IndexOf('-', evVege + 1);
            // Requires a non-empty year before '/' and at least one character between '/' and the
            // following hyphen.
            if (evVege <= 0 || sorszamKezdet <= evVege + 1) return false;

            var evSzoveg = ido.Substring(0, evVege);
            var honapSzoveg = ido.Substring(evVege + 1, sorszamKezdet - evVege - 1);
            var sorszamSzoveg = ido.Substring(sorszamKezdet + 1);
            // The sequence must have at least three characters, so an unpadded "7" is rejected
            // while "0007" or "1234" is accepted.
            if (evSzoveg.Length != 4 || honapSzoveg.Length != 2 || sorszamSzoveg.Length < 3) return false;

            // NumberStyles.None allows digits only, with no sign, spaces or separators.
            // "SZ-2024/03-007" gives 2024, 3 and 7.
            if (!int.TryParse(evSzoveg, NumberStyles.None, CultureInfo.InvariantCulture, out ev)
                || !int.TryParse(honapSzoveg, NumberStyles.None, CultureInfo.InvariantCulture, out honap)
                || !int.TryParse(sorszamSzoveg, NumberStyles.None, CultureInfo.InvariantCulture, out sorszam))
            {
                // Resets values that an earlier successful parse in the chain may have set, so a
                // false result always comes with zeros.
                ev = honap = sorszam = 0;
                return false;
            }

            if (ev < 1 || ev > 9999 || honap < 1 || honap > 12 || sorszam <= 0)
            {
                ev = honap = sorszam = 0;
                return false;
            }
            return true;
        }

        private static int KovetkezoSorszam(
            DataTable idSzamlalokTabla,
            DataTable bizonylatTabla,
            string szamlaloTipus,
            string prefix,
            DateTime bizonylatDatum,
            string bizonylatszamOszlop)
        {
            // Starting at 1 means a month with no matching numbers and no counter row yields 1.
            int kovetkezo = 1;
            foreach (DataRow sor in bizonylatTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.IsNull(bizonylatszamOszlop)) continue;
                var szoveg = sor[bizonylatszamOszlop].ToString() ?? string.Empty;
                if (!TryParse(prefix, szoveg, out var ev, out var honap, out var eddig)) continue;
                // Only numbers from the same year and month count. If SZ-2024/03-004 and
                // SZ-2024/03-009 exist, the result becomes 10.
                if (ev == bizonylatDatum.Year && honap == bizonylatDatum.Month)
                    kovetkezo = Math.Max(kovetkezo, checked(eddig + 1));
            }

            var kulcs = SzamlaloKulcs(szamlaloTipus, bizonylatDatum);
            var szamlaloSor = idSzamlalokTabla.Rows.Find(kulcs);
            // The stored counter wins when it is larger. For example, counter 12 against table
            // maximum 10 gives 12.
            if (szamlaloSor != null && !szamlaloSor.IsNull("kovetkezo_id"))
                kovetkezo = Math.Max(kovetkezo, Convert.ToInt32(szamlaloSor["kovetkezo_id"]));
            return kovetkezo;
        }

        private static void EllenorizOszlopot(DataTable tabla, string oszlopNev)
        {
            if (string.IsNullOrWhiteSpace(oszlopNev) || !tabla.Columns.Contains(oszlopNev))
                throw new InvalidOperationException($"A(z) {tabla.TableName} táblából hiányzik a {oszlopNev} oszlop.");
        }
        private static DateTime OlvasBizonylatDatumot(DataRow sor, string datumOszlop, string tablaNev, int id)
        {
            if (sor.IsNull(datumOszlop))
                throw new InvalidOperationException($"A hiányzó bizonylatszámhoz nem tartozik dátum: {tablaNev} #{id}.");
            // Values that are not DateTime, such as strings, are converted using the invariant
            // culture.
            var datum = sor[datumOszlop] is DateTime kozvetlenDatum
                ? kozvetlenDatum
                : Convert.ToDateTime(sor[datumOszlop], CultureInfo.InvariantCulture);
            if (datum == DateTime.MinValue)
                throw new InvalidOperationException($"A hiányzó bizonylatszámhoz érvénytelen dátum tartozik: {tablaNev} #{id}.");
            return datum;
        }
        private static bool BizonylatszamLetezik(DataTable bizonylatTabla, string oszlopNev, string bizonylatszam)
        {
            foreach (DataRow sor in bizonylatTabla.Rows)
            {
                // The comparison ignores case, matching the case-insensitive prefix check in
                // TryParse.
                if (sor.RowState != DataRowState.Deleted && !sor.IsNull(oszlopNev)
                    && string.Equals(sor[oszlopNev].ToString(), bizonylatszam, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        private sealed class HianyzoBizonylatszamSor
        {
            internal HianyzoBizonylatszamSor(DataRow sor, int id, DateTime datum)
            {
                Sor = sor;
                Id = id;
                Datum = datum;
            }

            internal DataRow Sor { get; }
            internal int Id { get; }
            internal DateTime Datum { get; }
        }
    }
}
