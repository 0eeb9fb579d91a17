/*
 * Assembles the display data for a receipt image from a receipt list entry, its details and the
 * application's DataSet. The issuer data comes from a snapshot stored on the receipt's own row
 * rather than current settings. For corrections, the original receipt's title is looked up in the
 * document list. After the items are copied, a combined warning text is built from the issuer data
 * completeness, the item count and the details' own check message.
 */
using System;
using System.Data;
using System.Linq;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    internal static class NyugtaMegjelenitesiAdatKeszito
    {
        internal static NyugtaMegjelenitesiAdatok Keszit(
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            BizonylatReszletek reszletek)
        {
            if (adatbazis == null) throw new ArgumentNullException("adatbazis");
            if (fejlec == null) throw new ArgumentNullException("fejlec");

            // An ordinal comparison, so only the exact lowercase key "nyugta" passes; other
            // document types are rejected before the details are checked.
            if (!string.Equals(
                fejlec.TipusKulcs,
                "nyugta",
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "A 80 mm-es nyugtakép csak nyugtából készíthető.");
            }

            if (reszletek == null) throw new ArgumentNullException("reszletek");

            // Rows.Find searches by the table's primary key. A missing "nyugtak" table gives a
            // null row, which is passed on to the snapshot reader.
            DataRow nyugtaRow =
                adatbazis.Tables["nyugtak"]?.Rows.Find(
                    fejlec.Azonosito);

            SzamlakibocsatoBeallitasok kibocsato =
                BizonylatKibocsatoPillanatkep.Olvas(nyugtaRow);

            // The whole document list is built and searched for a receipt with the original's id.
            // When none matches, the label falls back to "Nyugta #" plus the id, and it is empty
            // when there is no original.
            BizonylatListaElem eredetiBizonylat = fejlec.EredetiBizonylatId.HasValue
                ? BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis, null)
                    .FirstOrDefault(elem =>
                        elem.TipusKulcs == "nyugta" &&
                        elem.Azonosito == fejlec.EredetiBizonylatId.Value)
                : null;

            NyugtaMegjelenitesiAdatok adatok = new NyugtaMegjelenitesiAdatok
            {
                NyugtaId = fejlec.Azonosito,
                Bizonylatszam = fejlec.Bizonylatszam,
                Datum = fejlec.Datum,
                FizetesiModFelirat = fejlec.FizetesiModFelirat,
                FizetesiMod = fejlec.FizetesiMod,
                KorrekcioTeljesBrutto = fejlec.KorrekcioTeljesBrutto,
                KorrekcioKorabbanFizetett = fejlec.KorrekcioKorabbanFizetett,
                KorabbanFizetettOsszeg = fejlec.KorabbanFizetettOsszeg,
                KorrekcioTipus = fejlec.KorrekcioTipus,
                EredetiBizonylatFelirat = fejlec.EredetiBizonylatId.HasValue
                    ? eredetiBizonylat?.Cim ??
                      "Nyugta #" + fejlec.EredetiBizonylatId.Value.ToString()
                    : "",
                KorrekcioSorszam = fejlec.KorrekcioSorszam,
                KorrekcioOk = fejlec.KorrekcioOk,
                KibocsatoNev = kibocsato.Nev,
                KibocsatoCim = SzamlaMegjelenitesiAdatKeszito.KeszitCimet(
                    kibocsato.Orszag, kibocsato.Iranyitoszam,
                    kibocsato.Varos, kibocsato.Cim),
                KibocsatoAdoszam = kibocsato.Adoszam,
                KibocsatoKapcsolat = KeszitKapcsolatot(
                    kibocsato.Telefon, kibocsato.Email),
                BruttoVegosszeg = fejlec.BruttoVegosszeg,
                FizetendoOsszeg = fejlec.FizetendoOsszeg
            };

            // Items must be copied before the warning is built, because KeszitFigyelmeztetest
            // checks the item count on adatok.
            adatok.Tetelek.AddRange(reszletek.Tetelek);
            adatok.Figyelmeztetes = KeszitFigyelmeztetest(
                adatok, reszletek, kibocsato);

            return adatok;
        }

        private static string KeszitFigyelmeztetest(
            NyugtaMegjelenitesiAdatok adatok,
            BizonylatReszletek reszletek,
            SzamlakibocsatoBeallitasok kibocsato)
        {
            System.Collections.Generic.List<string> figyelmeztetesek =
                new System.Collections.Generic.List<string>();

            if (!kibocsato.KotelezoAdatokKitoltve)
            {
                figyelmeztetesek.Add(
                    "A nyugta kiállításkori kibocsátóadatai hiányosak vagy " +
                    "nem állnak rendelkezésre.");
            }

            if (adatok.Tetelek.Count == 0)
            {
                figyelmeztetesek.Add(
                    "A bizonylat nem tartalmaz megjeleníthető tételt.");
            }

            if (!string.IsNullOrWhiteSpace(reszletek.EllenorzesiFigyelmeztetes))
                figyelmeztetesek.Add(reszletek.EllenorzesiFigyelmeztetes);

            // Duplicate messages are removed and the rest joined with spaces. With no warnings the
            // result is "", which the document builder skips.
            return string.Join(
                " ", figyelmeztetesek.Distinct());
        }

        private static string KeszitKapcsolatot(
            string telefon,
            string email)
        {
            // The trimmed phone and e-mail are joined with a middle dot, and blank ones are
            // dropped. If both are blank the result is "", and that issuer line is omitted.
            return string.Join(
                " · ", new[] { Tisztit(telefon), Tisztit(email) }
                .Where(ertek => !string.IsNullOrWhiteSpace(ertek)));
        }

        private static string Tisztit(string ertek)
        {
            return (ertek ?? "").Trim();
        }
    }
}
