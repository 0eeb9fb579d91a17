/*
 * Builds the display model for a saved invoice from its list item, its item details and the issuer
 * settings. Whenever a recorded header snapshot exists it supplies the issuer, buyer, performance
 * date and deadline. Only invoices without one fall back to the current issuer settings and the
 * partner row. Amounts, labels and correction fields come from the list item in both cases, and a
 * combined warning text is derived at the end from what is still missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Elmentett számláról csak megjelenítési adatmodellt készít.
    /// Nem módosít számlát, nem tölt licencpéldányt és nem indít nyomtatást.
    ///
    /// Elsődleges forrás a számla belső pillanatképe. A partneri tábla aktuális
    /// adata csak régi, pillanatkép nélküli számlára esik vissza.
    /// </summary>
    internal static class SzamlaMegjelenitesiAdatKeszito
    {
        /// <summary>
        /// Inputs are validated in this order: database, item, invoice type, details. A null issuer
        /// is replaced by a default-constructed settings object, which is only read for invoices
        /// without a snapshot.
        /// </summary>
        internal static SzamlaMegjelenitesiAdatok Keszit(
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            BizonylatReszletek reszletek,
            SzamlakibocsatoBeallitasok kibocsato)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));

            if (fejlec == null)
                throw new ArgumentNullException(nameof(fejlec));

            if (!string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal))
                throw new InvalidOperationException("A számlakép csak számlából készíthető.");

            if (reszletek == null)
                throw new ArgumentNullException(nameof(reszletek));

            if (kibocsato == null)
                kibocsato = new SzamlakibocsatoBeallitasok();

            DataRow szamlaFejlec = adatbazis.Tables["szamlak"]?.Rows.Find(fejlec.Azonosito);
            bool vanRogzitettPillanatkep = SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(szamlaFejlec);
            SzamlaPillanatkepFejlecAdatok pillanatkep =
                vanRogzitettPillanatkep ? SzamlaPillanatkepFejlecOlvaso.Olvas(szamlaFejlec) : null;

            // Csak régi, pillanatkép nélküli számlánál nyúlunk a partnertáblához.
            DataRow partnerSor = !vanRogzitettPillanatkep && fejlec.PartnerId.HasValue
                ? adatbazis.Tables["partnerek"]?.Rows.Find(fejlec.PartnerId.Value)
                : null;

            string tenylegesAdoszam = vanRogzitettPillanatkep
                ? pillanatkep.VevoAdoszam
                : partnerSor == null ? "" : Szoveg(partnerSor, "adoszam");

            // When a VAT-group number exists, VevoAdoszam shows the group number and
            // VevoCsoporttagAdoszam shows the buyer's own number. For example, group G and own X
            // give G and X. Without a group number, VevoAdoszam is the own number and the member
            // field is empty, which is always the case for fallback invoices.
            string afaCsoportAdoszam = vanRogzitettPillanatkep
                ? pillanatkep.VevoAfaCsoportAdoszam
                : "";

            // Looked up only when the item references an original. The full document list is built
            // and searched for an invoice with that id; if none is found, the label becomes
            // "Számla #" plus the id.
            BizonylatListaElem eredetiFejlec =
                fejlec.EredetiBizonylatId.HasValue
                    ? BizonylatMegjelenitoKezelo
                        .KeszitBizonylatListat(adatbazis)
                        .FirstOrDefault(elem =>
                            elem.TipusKulcs == "szamla" &&
                            elem.Azonosito == fejlec.EredetiBizonylatId.Value)
                    : null;

            // Without a snapshot, the performance date falls back to the issue date. The deadline
            // is then the issue date for keszpenz or bankkartya (case-insensitive) and null for
            // other methods. The VAT total is derived as gross minus net, for example 12700 −
            // 10000 = 2700, and passed through HivatalosErtek.
            SzamlaMegjelenitesiAdatok adatok = new SzamlaMegjelenitesiAdatok
            {
                SzamlaId = fejlec.Azonosito,
                Bizonylatszam = fejlec.Bizonylatszam,
                SzamlaKategoria = SzamlaKategoriaKezelo.Normalizal(fejlec.SzamlaKategoria),
                KibocsatasDatum = fejlec.Datum.Date,
                TeljesitesDatum =
                    vanRogzitettPillanatkep
                        ? pillanatkep.TeljesitesDatum
                        : fejlec.Datum.Date,
                FizetesiHatarido =
                    vanRogzitettPillanatkep
                        ? pillanatkep.FizetesiHatarido
                        : AzonnaliFizetes(fejlec.FizetesiMod)
                            ? fejlec.Datum.Date
                            : (DateTime?)null,
                FizetesiMod = fejlec.FizetesiMod,
                FizetesiModFelirat = fejlec.FizetesiModFelirat,
                NavAllapotFelirat = fejlec.NavAllapotFelirat,
                KorrekcioTipus = fejlec.KorrekcioTipus,
                EredetiBizonylatFelirat = fejlec.EredetiBizonylatId == null
                    ? ""
                    : eredetiFejlec?.Cim
                      ?? ("Számla #" + fejlec.EredetiBizonylatId.Value),
                KorrekcioSorszam = fejlec.KorrekcioSorszam,
                KorrekcioOk = fejlec.KorrekcioOk,
                KibocsatoNev = vanRogzitettPillanatkep
                    ? pillanatkep.KibocsatoNev
                    : Tisztit(kibocsato.Nev),
                KibocsatoCim = vanRogzitettPillanatkep
                    ? KeszitCimet(
                        pillanatkep.KibocsatoOrszag,
                        pillanatkep.KibocsatoIranyitoszam,
                        pillanatkep.KibocsatoVaros,
                        pillanatkep.KibocsatoCim)
                    : KeszitCimet(kibocsato.Orszag, kibocsato.Iranyitoszam, kibocsato.Varos, kibocsato.Cim),
                KibocsatoAdoszam = vanRogzitettPillanatkep
                    ? pillanatkep.KibocsatoAdoszam
                    : Tisztit(kibocsato.Adoszam),
                KibocsatoBankszamla = vanRogzitettPillanatkep
                    ? pillanatkep.KibocsatoBankszamla
                    : Tisztit(kibocsato.Bankszamla),
                KibocsatoKapcsolat = vanRogzitettPillanatkep
                    ? KeszitKapcsolatot(
                        pillanatkep.KibocsatoTelefon,
                        pillanatkep.KibocsatoEmail)
                    : KeszitKapcsolatot(kibocsato.Telefon, kibocsato.Email),
                VevoNev = vanRogzitettPillanatkep
                    ? pillanatkep.VevoNev
                    : partnerSor == null ? Tisztit(fejlec.PartnerNev) : Szoveg(partnerSor, "nev"),
                VevoCim = vanRogzitettPillanatkep
                    ? KeszitCimet(
                        pillanatkep.VevoOrszag,
                        pillanatkep.VevoIranyitoszam,
                        pillanatkep.VevoVaros,
                        pillanatkep.VevoCim)
                    : partnerSor == null ? "" : KeszitCimet(
                        Szoveg(partnerSor, "orszag"),
                        Szoveg(partnerSor, "irsz"),
                        Szoveg(partnerSor, "varos"),
                        Szoveg(partnerSor, "cim")),
                VevoAdoszam = string.IsNullOrWhiteSpace(afaCsoportAdoszam) ? tenylegesAdoszam : afaCsoportAdoszam,
                VevoCsoporttagAdoszam = string.IsNullOrWhiteSpace(afaCsoportAdoszam) ? "" : tenylegesAdoszam,
                VevoEuAdoszam = vanRogzitettPillanatkep
                    ? pillanatkep.VevoEuAdoszam
                    : Szoveg(partnerSor, "eu_adoszam"),
                VevoEmail = vanRogzitettPillanatkep
                    ? pillanatkep.VevoEmail
                    : Szoveg(partnerSor, "email"),
                NettoVegosszeg = fejlec.NettoVegosszeg,
                AfaVegosszeg =
                    PenzugyiErtekKezelo.HivatalosErtek(fejlec.BruttoVegosszeg - fejlec.NettoVegosszeg),
                BruttoVegosszeg = fejlec.BruttoVegosszeg,
                KorrekcioTeljesBrutto = fejlec.KorrekcioTeljesBrutto,
                KorrekcioKorabbanFizetett = fejlec.KorrekcioKorabbanFizetett,
                KorabbanFizetettOsszeg = fejlec.KorabbanFizetettOsszeg,
                FizetendoOsszeg = fejlec.FizetendoOsszeg
            };

            adatok.Tetelek.AddRange(reszletek.Tetelek);
            adatok.AfaOsszesitesek.AddRange(reszletek.AfaOsszesitesek);
            // The warning is computed last because it reads the finished model, such as
            // KibocsatoCim and FizetesiHatarido.
            adatok.Figyelmeztetes = KeszitFigyelmeztetest(adatok, fejlec, reszletek, kibocsato, vanRogzitettPillanatkep);

            return adatok;
        }

        /// <summary>
        /// Collects independent checks in a fixed order and joins them with spaces. Distinct drops
        /// a repeated text, for example a details warning equal to a built-in message. No findings
        /// give an empty string.
        /// </summary>
        private static string KeszitFigyelmeztetest(
            SzamlaMegjelenitesiAdatok adatok,
            BizonylatListaElem fejlec,
            BizonylatReszletek reszletek,
            SzamlakibocsatoBeallitasok kibocsato,
            bool vanRogzitettPillanatkep)
        {
            List<string> figyelmeztetesek = new List<string>();

            // Issuer completeness is checked against the snapshot fields when a snapshot exists,
            // and otherwise against the KotelezoAdatokKitoltve flag of the settings.
            if (vanRogzitettPillanatkep)
            {
                if (string.IsNullOrWhiteSpace(adatok.KibocsatoNev) ||
                    string.IsNullOrWhiteSpace(adatok.KibocsatoCim) ||
                    string.IsNullOrWhiteSpace(adatok.KibocsatoAdoszam))
                    figyelmeztetesek.Add("A rögzített számlapillanatképből kibocsátói adat hiányzik.");
            }
            else if (!kibocsato.KotelezoAdatokKitoltve)
            {
                figyelmeztetesek.Add("A kibocsátó kötelező adatai nincsenek teljesen beállítva.");
            }

            if (string.IsNullOrWhiteSpace(adatok.VevoNev) ||
                string.IsNullOrWhiteSpace(adatok.VevoCim))
                figyelmeztetesek.Add("A vevő neve vagy címe hiányzik.");

            if (string.IsNullOrWhiteSpace(fejlec.Bizonylatszam))
                figyelmeztetesek.Add("Nincs végleges számlasorszám; a számla nem nyomtatható.");

            if (fejlec.KorrekciosBizonylat && fejlec.EredetiBizonylatId == null)
                figyelmeztetesek.Add("A korrekciós számlához hiányzik az eredeti számla hivatkozása.");

            // Every fallback invoice gets this note, because its performance date is the issue
            // date.
            if (!vanRogzitettPillanatkep)
                figyelmeztetesek.Add("A teljesítés dátuma nincs külön tárolva; a számlakép a belső rögzítés dátumát mutatja.");

            if (adatok.FizetesiHatarido == null)
                figyelmeztetesek.Add("A fizetési határidő nincs rögzítve.");

            if (!string.IsNullOrWhiteSpace(reszletek.EllenorzesiFigyelmeztetes))
                figyelmeztetesek.Add(reszletek.EllenorzesiFigyelmeztetes);

            // The comparison is ordinal, so only the exact lowercase value done avoids this
            // warning.
            if (!string.Equals(fejlec.NavAllapot, "done", StringComparison.Ordinal))
                figyelmeztetesek.Add("A NAV-feldolgozás nem DONE állapotú.");

            return string.Join(" ", figyelmeztetesek.Distinct());
        }

        private static bool AzonnaliFizetes(string fizetesiMod)
        {
            return string.Equals(fizetesiMod, "keszpenz", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fizetesiMod, "bankkartya", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds up to three lines: country, then postcode and city joined by a space, then
        /// street, dropping blank parts. For example, ("", "1234", "Town", "Street 1") gives "1234
        /// Town\nStreet 1". All-blank input gives an empty string.
        /// </summary>
        internal static string KeszitCimet(string orszag, string iranyitoszam, string varos, string cim)
        {
            List<string> sorok = new List<string>();
            string iranyitoszamosTelepules = string.Join(
                " ",
                new[] { Tisztit(iranyitoszam), Tisztit(varos) }.Where(ertek => !string.IsNullOrWhiteSpace(ertek)));

            string orszagSor = Tisztit(orszag);
            string utcaSor = Tisztit(cim);

            if (!string.IsNullOrWhiteSpace(orszagSor)) sorok.Add(orszagSor);
            if (!string.IsNullOrWhiteSpace(iranyitoszamosTelepules)) sorok.Add(iranyitoszamosTelepules);
            if (!string.IsNullOrWhiteSpace(utcaSor)) sorok.Add(utcaSor);

            return string.Join("\n", sorok);
        }

        /// <summary>
        /// Phone and email are joined by " · " with blanks skipped, so a single value is returned
        /// without a separator.
        /// </summary>
        private static string KeszitKapcsolatot(string telefon, string email)
        {
            return string.Join(
                " · ",
                new[] { Tisztit(telefon), Tisztit(email) }.Where(ertek => !string.IsNullOrWhiteSpace(ertek)));
        }

        /// <summary>
        /// A null row gives an empty string, which is why VevoEuAdoszam and VevoEmail read empty
        /// when no partner row was found.
        /// </summary>
        private static string Szoveg(DataRow sor, string oszlopNev)
        {
            if (sor == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return "";

            return Tisztit(sor[oszlopNev].ToString());
        }

        private static string Tisztit(string ertek)
        {
            return (ertek ?? "").Trim();
        }
    }
}
