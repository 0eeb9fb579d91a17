/*
 * Decides how an existing delivery note continues as a sales worksheet and builds that worksheet
 * from the DataSet tables. The checks run in a fixed order. An open worksheet with the same
 * delivery note id is reused, then the open-worksheet limit is checked, and only then is the note
 * loaded from szallitolevelek, partnerek, tranzakciok and leltar. The loaded data, including the
 * payment state, debt, item rows and general discount, is wrapped in an EladasiMunkalapAdatok with
 * a fresh Guid, and the discount is applied last. Item rows come from grouped transaction parts,
 * one row per group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Which fields are filled depends on Allapot. MeglevoEladasiAdatok is set for an existing
    /// worksheet, UjMunkalap for a new one, and the message fields for the refusal and Hiba states.
    /// </summary>
    internal sealed class SzallitolevelFolytatasInditasEredmeny
    {
        internal SzallitolevelFolytatasInditasAllapot Allapot { get; set; }
        internal EladasiMunkalapAdatok? MeglevoEladasiAdatok { get; set; }
        internal SzallitolevelFolytatasiMunkalapAllapot? UjMunkalap { get; set; }
        internal string? Uzenet { get; set; }
        internal string? Cim { get; set; }
        internal bool Hiba { get; set; }
        internal bool Tajekoztato { get; set; }
    }

    /// <summary>
    /// Tetelek stays null unless Sikeres is true, because only the success path of
    /// KeszitFolytatasiAdatokat assigns it.
    /// </summary>
    internal sealed class SzallitolevelFolytatasiEredmeny
    {
        internal bool Sikeres { get; set; }
        internal bool Hiba { get; set; }
        internal bool Tajekoztato { get; set; }
        internal string? Uzenet { get; set; }
        internal string? Cim { get; set; }
        internal int PartnerId { get; set; }
        internal string? PartnerNev { get; set; }
        internal string? Irsz { get; set; }
        internal string? Telepules { get; set; }
        internal string? CimAdat { get; set; }
        internal string? Adoszam { get; set; }
        internal string? Email { get; set; }
        internal string? Megjegyzes { get; set; }
        internal string? FizetesiAllapot { get; set; }
        internal bool FizetettsegIsmeretlen { get; set; }
        internal decimal UtolagosBefizetesOsszeg { get; set; }
        internal decimal AktualisTartozas { get; set; }
        internal decimal AltalanosKedvezmenySzazalek { get; set; }
        internal DataTable Tetelek { get; set; } = null!;
    }

    internal sealed class SzallitolevelFolytatasiMunkalapAllapot
    {
        internal EladasiMunkalapAdatok EladasiAdatok { get; set; } = null!;
    }

    /// <summary>
    /// A szállítólevél folytatásának döntése és munkalap-előkészítése.
    /// A hívó csak a rendelkezésre álló adatbázist és az állapotmezőket adja át.
    /// </summary>
    internal static class SzallitolevelFolytatasKezelo
    {
        internal static SzallitolevelFolytatasInditasEredmeny KeszitFolytatasInditasiEredmenyt(
            DataSet adatbazis,
            IEnumerable<EladasiMunkalapAdatok>? nyitottEladasiAdatok,
            int nyitottMunkalapokSzama,
            int maximalisNyitottMunkalapokSzama,
            int szallitolevelId)
        {
            // Null entries are skipped, a null list yields no match, and the first worksheet with
            // the same SzallitolevelId wins.
            EladasiMunkalapAdatok? meglevo = nyitottEladasiAdatok?.FirstOrDefault(eladasiAdatok =>
                eladasiAdatok != null
                && eladasiAdatok.SzallitolevelId == szallitolevelId);

            if (meglevo != null)
            {
                return new SzallitolevelFolytatasInditasEredmeny
                {
                    Allapot = SzallitolevelFolytatasInditasAllapot.MeglevoMunkalap,
                    MeglevoEladasiAdatok = meglevo
                };
            }

            // This check runs after the existing-worksheet lookup, so an already open note can
            // still be brought up at the limit. With a maximum of 5 and 5 open worksheets, a new
            // one is refused as informational (Tajekoztato true, Hiba false).
            if (nyitottMunkalapokSzama >= maximalisNyitottMunkalapokSzama)
            {
                return new SzallitolevelFolytatasInditasEredmeny
                {
                    Allapot = SzallitolevelFolytatasInditasAllapot.TulSokNyitottMunkalap,
                    Uzenet = "Egyszerre legfeljebb "
                        + maximalisNyitottMunkalapokSzama
                        + " nyitott munkalap lehet.",
                    Cim = "Munkalapok",
                    Tajekoztato = true
                };
            }

            // Failure flags and texts are passed on unchanged, so a closed note stays
            // informational while a missing table stays an error.
            SzallitolevelFolytatasiEredmeny eredmeny = KeszitFolytatasiAdatokat(
                adatbazis, szallitolevelId);
            if (!eredmeny.Sikeres)
            {
                return new SzallitolevelFolytatasInditasEredmeny
                {
                    Allapot = SzallitolevelFolytatasInditasAllapot.Hiba,
                    Uzenet = eredmeny.Uzenet,
                    Cim = eredmeny.Cim,
                    Hiba = eredmeny.Hiba,
                    Tajekoztato = eredmeny.Tajekoztato
                };
            }

            return new SzallitolevelFolytatasInditasEredmeny
            {
                Allapot = SzallitolevelFolytatasInditasAllapot.UjMunkalap,
                UjMunkalap = KeszitFolytatasiMunkalapot(eredmeny, szallitolevelId)
            };
        }

        internal static SzallitolevelFolytatasiMunkalapAllapot KeszitFolytatasiMunkalapot(
            SzallitolevelFolytatasiEredmeny eredmeny, int szallitolevelId)
        {
            // A null or failed result throws ArgumentException, because Tetelek and the partner
            // fields are only filled on success.
            if (eredmeny == null || !eredmeny.Sikeres)
                throw new ArgumentException(
                    "Sikertelen előkészítési eredményből nem készíthető munkalap.",
                    nameof(eredmeny));

            // Each call generates a new Guid string. The Mentett properties receive the same
            // values as the current ones, with a null note stored as "".
            EladasiMunkalapAdatok adat = new EladasiMunkalapAdatok(
                eredmeny.Tetelek,
                Guid.NewGuid().ToString(),
                szallitolevelId,
                eredmeny.PartnerId,
                eredmeny.PartnerNev)
            {
                SzallitolevelMegjegyzes = eredmeny.Megjegyzes,
                SzallitolevelFizetesiAllapot = eredmeny.FizetesiAllapot,
                SzallitolevelFizetettsegIsmeretlen = eredmeny.FizetettsegIsmeretlen,
                SzallitolevelUtolagosBefizetesOsszeg = eredmeny.UtolagosBefizetesOsszeg,
                SzallitolevelAktualisTartozas = eredmeny.AktualisTartozas,
                MentettPartnerId = eredmeny.PartnerId,
                MentettSzallitolevelMegjegyzes = eredmeny.Megjegyzes ?? "",
                AltalanosKedvezmenySzazalek = eredmeny.AltalanosKedvezmenySzazalek,
                MentettAltalanosKedvezmenySzazalek = eredmeny.AltalanosKedvezmenySzazalek
            };

            // The general discount is applied only after the object is fully initialised, using
            // the same percentage that was stored in it.
            MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(
                adat, eredmeny.AltalanosKedvezmenySzazalek);

            return new SzallitolevelFolytatasiMunkalapAllapot
            {
                EladasiAdatok = adat
            };
        }

        internal static SzallitolevelFolytatasiEredmeny KeszitFolytatasiAdatokat(
            DataSet adatbazis, int szallitolevelId)
        {
            // A null DataSet makes every table null and takes the missing-table error branch. The
            // partner and inventory tables are optional.
            DataTable? szallitolevelekTabla = adatbazis?.Tables["szallitolevelek"];
            DataTable? tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
            DataTable? partnerekTabla = adatbazis?.Tables["partnerek"];
            DataTable? leltarTabla = adatbazis?.Tables["leltar"];

            if (szallitolevelekTabla == null || tranzakciokTabla == null)
                return HibasEredmeny("Hiányzik a szállítólevél vagy a tranzakciók táblája.",
                    "Nyitott szállítólevél", true, false);

            // Rows.Find requires a primary key on the szallitolevelek table.
            DataRow? szallitolevelSor = szallitolevelekTabla.Rows.Find(szallitolevelId);
            if (szallitolevelSor == null)
                return HibasEredmeny("A szállítólevél már nem található.",
                    "Nyitott szállítólevél", false, false);

            // A note counts as closed only when the lezart column exists, is not null and converts
            // to true. A closed note is refused as informational, not as an error.
            if (szallitolevelekTabla.Columns.Contains("lezart")
                && !szallitolevelSor.IsNull("lezart")
                && Convert.ToBoolean(szallitolevelSor["lezart"]))
            {
                return HibasEredmeny(
                    "Ez a szállítólevél már lezárt.\r\n\r\n"
                    + "Lezárt szállítólevélhez nem lehet új tételt hozzáadni.",
                    "Lezárt szállítólevél", false, true);
            }

            int partnerId = Convert.ToInt32(szallitolevelSor["partner_id"]);
            string partnerNev = "";
            string irsz = "";
            string telepules = "";
            string cim = "";
            string adoszam = "";
            string email = "";

            // When the partner table or row is missing, every partner string stays empty. The
            // varos column feeds Telepules.
            DataRow? partnerSor = partnerekTabla?.Rows.Find(partnerId);
            if (partnerSor != null)
            {
                partnerNev = ErtekVagyUres(partnerSor, "nev");
                irsz = ErtekVagyUres(partnerSor, "irsz");
                telepules = ErtekVagyUres(partnerSor, "varos");
                cim = ErtekVagyUres(partnerSor, "cim");
                adoszam = ErtekVagyUres(partnerSor, "adoszam");
                email = ErtekVagyUres(partnerSor, "email");
            }

            string megjegyzes = szallitolevelSor.IsNull("megjegyzes")
                ? ""
                : szallitolevelSor["megjegyzes"].ToString()!;

            // Payment state, the unknown-payment flag and the current debt are all computed from
            // the same transaction table and delivery note id.
            string fizetesiAllapot = SzallitolevelBizonylatKezelo.FizetesiAllapot(
                tranzakciokTabla, szallitolevelId);
            bool fizetettsegIsmeretlen = SzallitolevelBizonylatKezelo.VanIsmeretlenFizetettseg(
                tranzakciokTabla, szallitolevelId);
            decimal aktualisTartozas = SzallitolevelBizonylatKezelo.AktualisTartozas(
                tranzakciokTabla, szallitolevelId);
            DataTable tetelek = KeszitFolytatasiTablat(
                tranzakciokTabla, leltarTabla, szallitolevelId);
            // The note's own saved discount takes precedence over the partner's.
            decimal altalanosKedvezmeny = MentettAltalanosKedvezmeny(
                szallitolevelSor, partnerSor);

            return new SzallitolevelFolytatasiEredmeny
            {
                AltalanosKedvezmenySzazalek = altalanosKedvezmeny,
                Sikeres = true,
                PartnerId = partnerId,
                PartnerNev = partnerNev,
                Irsz = irsz,
                Telepules = telepules,
                CimAdat = cim,
                Adoszam = adoszam,
                Email = email,
                Megjegyzes = megjegyzes,
                FizetesiAllapot = fizetesiAllapot,
                FizetettsegIsmeretlen = fizetettsegIsmeretlen,
                AktualisTartozas = aktualisTartozas,
                UtolagosBefizetesOsszeg =
                    LELTAR.Shared.SzallitolevelBefizetesTarolo.Osszeg(adatbazis, szallitolevelId),
                Tetelek = tetelek
            };
        }

        /// <summary>
        /// Example: a stored value of 10 that ErvenyesKedvezmenySzazalek accepts is returned as 10.
        /// A missing, null, unconvertible or rejected value falls back to the partner's percentage,
        /// even when partnerSor is null.
        /// </summary>
        internal static decimal MentettAltalanosKedvezmeny(
            DataRow? szallitolevelSor, DataRow? partnerSor)
        {
            if (TryDecimalisErtek(szallitolevelSor, "altalanos_kedvezmeny_szazalek",
                out decimal mentett)
                && MunkalapUzletiLogika.ErvenyesKedvezmenySzazalek(mentett))
                return mentett;

            return MunkalapUzletiLogika.PartnerKedvezmenySzazalek(partnerSor);
        }

        private static DataTable KeszitFolytatasiTablat(
            DataTable? tranzakciokTabla, DataTable? leltarTabla, int szallitolevelId)
        {
            // The table takes the schema of a new worksheet's item table, with the delivery note
            // display columns added on top.
            DataTable tetelTabla = MunkalapUzletiLogika
                .LetrehozUjEladasiMunkalapAdatokat().TetelTabla;
            MunkalapUzletiLogika.BiztositSzallitolevelMegjelenitesiOszlopokat(tetelTabla);

            // Each group becomes one row. The first part supplies the descriptive fields,
            // quantities are summed across parts, and the group key is written to
            // mentett_tranzakcio_id.
            foreach (var tetelReszek in SzallitolevelBizonylatKezelo.TetelCsoportok(
                tranzakciokTabla, szallitolevelId, false))
            {
                SzallitolevelTetelResz elso = tetelReszek.First();
                decimal mennyiseg = tetelReszek.Sum(resz => resz.Mennyiseg);
                DataRow ujSor = tetelTabla.NewRow();
                DataRow? termekSor = KeresTermekSort(leltarTabla, elso.TermekId);
                decimal? nettoBe = null;
                decimal? bruttoBe = null;

                // The purchase prices come from the inventory row. Example: netto 1000 with a 27%
                // VAT rate gives a gross of 1000 × 1.27 = 1270. The product's own VAT rate
                // overrides the first part's rate when AfaKezelo finds one. Without a product row
                // or a usable netto, both columns are DBNull.
                if (TryDecimalisErtek(termekSor, "netto", out decimal termekNetto))
                {
                    decimal afaSzazalek = elso.Afa;
                    if (AfaKezelo.TryAfaSzazalek(termekSor, out decimal termekAfa))
                        afaSzazalek = termekAfa;

                    nettoBe = termekNetto;
                    bruttoBe = termekNetto
                        * (1m + afaSzazalek / 100m);
                }

                ujSor["sorsz"] = elso.TermekId;
                ujSor["nev"] = elso.TermekNev;
                ujSor["netto_be"] = (object?)nettoBe ?? DBNull.Value;
                ujSor["brutto_be"] = (object?)bruttoBe ?? DBNull.Value;
                ujSor["me"] = elso.Me ?? "";
                // When no original unit price is stored, the current gross unit price is used
                // instead.
                ujSor["eredeti_brutto_egysegar"] =
                    elso.EredetiBruttoEgysegar ?? elso.BruttoEgysegar;
                ujSor["kedvezmeny_egyedi"] = elso.KedvezmenyEgyedi;
                ujSor["NETTO"] = elso.NettoEgysegar;
                ujSor["BRUTTO"] = elso.BruttoEgysegar;
                ujSor["mennyiség"] = mennyiseg;
                ujSor["afa_szazalek"] = elso.Afa;
                // True only when AfaJelleg equals "FAD", ignoring case. A null AfaJelleg gives
                // false.
                ujSor["forditott_afa"] = string.Equals(
                    elso.AfaJelleg, "FAD", StringComparison.OrdinalIgnoreCase);
                ujSor["mentett_tranzakcio_id"] = tetelReszek.Key;
                // When the first part has no timestamp, elvitel_datum is left unset.
                if (elso.Idopont.HasValue)
                    ujSor["elvitel_datum"] = elso.Idopont.Value;
                BeallitTetelFizetettseget(ujSor, tetelReszek);

                tetelTabla.Rows.Add(ujSor);
            }

            return tetelTabla;
        }

        /// <summary>
        /// Example: parts with quantities 3 and 2, where only the 3 is paid, give fizetett_osszeg
        /// as the paid part's amount and hitel_mennyiseg 5 − 3 = 2. With no paid parts, both
        /// columns are DBNull rather than 0. The label comes from the first part's
        /// ElviteliRendezes.
        /// </summary>
        internal static void BeallitTetelFizetettseget(
            DataRow sor, IGrouping<int, SzallitolevelTetelResz> reszek)
        {
            SzallitolevelTetelResz[] fizetettReszek = reszek
                .Where(SzallitolevelBizonylatKezelo.FizetettTetelResz)
                .ToArray();
            sor["fizetett_osszeg"] = fizetettReszek.Length == 0
                ? (object)DBNull.Value
                : fizetettReszek.Sum(SzallitolevelBizonylatKezelo.TetelReszFizetettOsszeg);
            sor["hitel_mennyiseg"] = fizetettReszek.Length == 0
                ? (object)DBNull.Value
                : reszek.Sum(resz => resz.Mennyiseg)
                    - fizetettReszek.Sum(resz => resz.Mennyiseg);
            sor["fizetettség"] = SzallitolevelBizonylatKezelo.TetelFizetettsegFelirat(
                reszek.First().ElviteliRendezes);
        }

        /// <summary>
        /// Uses Rows.Find when azonosito is among the primary key columns. Otherwise it scans the
        /// rows, skipping deleted rows and null ids. A missing table or column returns null.
        /// </summary>
        private static DataRow? KeresTermekSort(DataTable? leltarTabla, int termekId)
        {
            if (leltarTabla == null || !leltarTabla.Columns.Contains("azonosito"))
                return null;

            if (leltarTabla.PrimaryKey.Any(oszlop =>
                string.Equals(oszlop.ColumnName, "azonosito", StringComparison.Ordinal)))
                return leltarTabla.Rows.Find(termekId);

            return leltarTabla.Rows.Cast<DataRow>().FirstOrDefault(sor =>
                sor.RowState != DataRowState.Deleted
                && !sor.IsNull("azonosito")
                && Convert.ToInt32(sor["azonosito"]) == termekId);
        }

        /// <summary>
        /// Returns false with ertek 0 for a null row, a detached row, a missing column or a null
        /// value. It does the same for Format, InvalidCast and Overflow exceptions raised while
        /// converting.
        /// </summary>
        private static bool TryDecimalisErtek(DataRow? sor, string oszlopNev,
            out decimal ertek)
        {
            ertek = 0m;
            if (sor == null || sor.Table == null
                || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return false;

            try
            {
                ertek = Convert.ToDecimal(sor[oszlopNev]);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Missing or null values become "", so partner fields are never null.
        /// </summary>
        private static string ErtekVagyUres(DataRow sor, string oszlopNev)
        {
            if (sor == null || sor.Table == null
                || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return "";

            return sor[oszlopNev].ToString()!;
        }

        private static SzallitolevelFolytatasiEredmeny HibasEredmeny(string uzenet,
            string cim, bool hiba, bool tajekoztato) => new SzallitolevelFolytatasiEredmeny
            {
                Sikeres = false,
                Hiba = hiba,
                Tajekoztato = tajekoztato,
                Uzenet = uzenet,
                Cim = cim
            };
    }
}
