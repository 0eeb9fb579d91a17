/*
 * Closes a delivery note (szallitolevel) into a "Nyugta" or "Számla" document inside an in-memory
 * DataSet, and also derives payment labels and outstanding debt for delivery notes.
 * LezarBizonylatot first runs KeszitLezarasiElokeszitest, which validates the input and builds a
 * SzallitolevelBizonylatOsszegzes through TryKeszitOsszegzest. It then checks the payment mode,
 * reverse-charge items and issuer settings, and hands the same summary to MentiBizonylatot, which
 * writes the rows. MentiBizonylatot snapshots every row and counter it may touch, applies the
 * changes, and calls the caller's save action. On any exception it restores those snapshots and
 * returns a failure result. The read-only helpers group transaction rows linked to a note by
 * document-line id through TetelCsoportok. They classify each part by its elviteli_rendezes value:
 * "hitel", any other non-blank value (paid), or blank (unknown).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Holds no state of its own. Everything it reads or writes lives in the DataSet, the worksheet
    /// object (EladasiMunkalapAdatok) or the summary passed between the preparation and save steps.
    /// </summary>
    internal static class SzallitolevelBizonylatKezelo
    {
        /// <summary>
        /// The checks run in a fixed order: document group, then worksheet presence, then the full
        /// summary build. An unknown group is reported with type Hiba, while a missing worksheet is
        /// only a Figyelmeztetes. The same null-worksheet check is repeated inside
        /// TryKeszitOsszegzest, so that method can also be called directly.
        /// </summary>
        public static SzallitolevelBizonylatKeszitesiEredmeny KeszitLezarasiElokeszitest(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport)
        {
            // The group must match "Nyugta" or "Számla" exactly with ordinal comparison, so
            // "nyugta" or "Szamla" fails here before any table is read.
            if (!ErvenyesBizonylatCsoport(bizonylatCsoport))
                return Hiba("Ismeretlen bizonylattípus.", SzallitolevelBizonylatHibaTipus.Hiba);

            if (eladasiAdatok == null)
                return Hiba("A szállítólevél-munkalap már nem érhető el.", SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            return TryKeszitOsszegzest(adatbazis, eladasiAdatok);
        }

        /// <summary>
        /// Runs the full close. It prepares the summary, then rejects the request if the payment
        /// mode is invalid, if a non-selectable mode is not "keszpenz", if there is a
        /// reverse-charge conflict, or if the issuer settings are missing. Only after all of these
        /// pass does it call MentiBizonylatot. Every early return passes false as the last argument
        /// of Sikertelen and happens before any row has been changed.
        /// </summary>
        public static SzallitolevelBizonylatMentesEredmeny LezarBizonylatot(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport,
            string fizetesiMod,
            Action adatbazisMentes,
            SzamlakibocsatoBeallitasok? szamlakibocsato = null,
            DateTime? fizetesiHatarido = null)
        {
            var elokeszites = KeszitLezarasiElokeszitest(
                adatbazis,
                eladasiAdatok,
                bizonylatCsoport);

            // A failed preparation always carries a message, which is why HibaUzenet is asserted
            // non-null. Its title and type are forwarded unchanged.
            if (!elokeszites.Sikeres)
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    elokeszites.HibaUzenet!,
                    elokeszites.HibaCim,
                    elokeszites.HibaTipus,
                    false);

            // Only the three ordinal codes "keszpenz", "bankkartya" and "atutalas" are accepted.
            // An empty or null mode stops here with a prompt to choose a mode.
            if (!ErvenyesFizetesiMod(fizetesiMod))
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "Válassz fizetési módot.",
                    "Bizonylatrögzítés",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes,
                    false);

            // FizetesiModValaszthato is false when an existing note still holds parts that are not
            // on credit. Example: a note with one "keszpenz" part and one "hitel" part gives
            // false, so "bankkartya" is rejected here while "keszpenz" goes through.
            if (!elokeszites.Osszegzes.FizetesiModValaszthato
                && !string.Equals(fizetesiMod, "keszpenz", StringComparison.Ordinal))
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "Ennél a szállítólevélnél a lezárás készpénzes.",
                    "Bizonylatrögzítés",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes,
                    false);

            // Covers both sources of items: existing parts whose AfaJelleg is "FAD" and new
            // worksheet rows checked by AfaJellegKezelo.VanForditottAfa.
            var forditottAfaTartalmaz = VanForditottAfa(elokeszites.Osszegzes);
            // A reverse-charge item blocks a "Nyugta" outright, whatever the partner.
            if (forditottAfaTartalmaz
                && string.Equals(bizonylatCsoport, "Nyugta", StringComparison.Ordinal))
            {
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "Fordított adózású tételt tartalmazó szállítólevél nyugtával nem zárható le.",
                    "Fordított adózás",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes,
                    false);
            }
            // For a "Számla", the partner row must pass the domestic reverse-charge buyer check,
            // and its error text becomes the failure message. When PartnerId has no value, or the
            // DataSet or partner table is null, the check receives a null row.
            if (forditottAfaTartalmaz
                && string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal)
                && !AfaJellegKezelo.ErvenyesBelfoldiForditottAfaVevo(
                    eladasiAdatok.PartnerId.HasValue
                        ? adatbazis?.Tables["partnerek"]?.Rows.Find(eladasiAdatok.PartnerId.Value)
                        : null,
                    out var forditottHibaUzenet))
            {
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    forditottHibaUzenet,
                    "Fordított adózás",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes,
                    false);
            }

            // Issuer settings are loaded only when the caller passed none and either the group is
            // "Számla" or SzamlakibocsatoBeallitasTarolo.KozosKapcsolat is set. A successful load
            // overwrites the szamlakibocsato parameter. For a "Nyugta" with no shared connection
            // and no argument, the value stays null and is passed on as it is.
            if ((string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal)
                || SzamlakibocsatoBeallitasTarolo.KozosKapcsolat is not null)
                && szamlakibocsato is null
                && !SzamlakibocsatoBeallitasTarolo.TryBetolt(
                       out szamlakibocsato,
                       out var kibocsatoHiba))
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    kibocsatoHiba,
                    "Cégadatok",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes,
                    false);

            // The summary built above is reused as it is, so the totals and row lists the save
            // writes are the ones that were validated here.
            return MentiBizonylatot(
                adatbazis,
                eladasiAdatok,
                bizonylatCsoport,
                fizetesiMod,
                elokeszites.Osszegzes,
                adatbazisMentes,
                szamlakibocsato,
                fizetesiHatarido);
        }

        /// <summary>
        /// Settlement code for new items when a note is created and closed in one step. It compares
        /// without regard to case, so "atutalas" or "ATUTALAS" gives "hitel". Every other mode, for
        /// example "bankkartya", gives "keszpenz".
        /// </summary>
        private static string AzonnaliLezarasElviteliRendezese(string fizetesiMod)
        {
            return string.Equals(fizetesiMod, "atutalas", StringComparison.OrdinalIgnoreCase)
                ? "hitel"
                : "keszpenz";
        }

        /// <summary>
        /// Ordinal, case-sensitive match against the two supported document groups.
        /// </summary>
        private static bool ErvenyesBizonylatCsoport(string bizonylatCsoport)
        {
            return string.Equals(bizonylatCsoport, "Nyugta", StringComparison.Ordinal) ||
                   string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal, case-sensitive match, so the codes must arrive in lower case exactly as
        /// written.
        /// </summary>
        private static bool ErvenyesFizetesiMod(string fizetesiMod)
        {
            return string.Equals(fizetesiMod, "keszpenz", StringComparison.Ordinal) ||
                   string.Equals(fizetesiMod, "bankkartya", StringComparison.Ordinal) ||
                   string.Equals(fizetesiMod, "atutalas", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the closing summary in this order: table lookup, header state, partner,
        /// validation of new rows, preparation of deletions and modifications, existing parts, new
        /// rows, recorded payments, then the mode flag and the empty check. Each failure returns a
        /// Hiba result with its own message and type. On success the summary holds the rows and
        /// totals MentiBizonylatot needs.
        /// </summary>
        public static SzallitolevelBizonylatKeszitesiEredmeny TryKeszitOsszegzest(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            if (adatbazis == null)
                return Hiba("Hiányzik a bizonylatrögzítéshez szükséges adatbázis.", SzallitolevelBizonylatHibaTipus.Hiba);

            if (eladasiAdatok == null)
                return Hiba("A szállítólevél-munkalap már nem érhető el.", SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            // Tables are looked up by name. A missing table yields null from the
            // DataTableCollection indexer, and that is caught by the next check.
            var szallitolevelek = adatbazis.Tables["szallitolevelek"];
            var eladasTranzakciok = adatbazis.Tables["tranzakciok"];
            var termekek = adatbazis.Tables["leltar"];
            var partnerek = adatbazis.Tables["partnerek"];

            if (szallitolevelek == null || eladasTranzakciok == null || termekek == null || partnerek == null)
                return Hiba("Hiányzik a bizonylatrögzítéshez szükséges adatbázistábla.", SzallitolevelBizonylatHibaTipus.Hiba);

            // A worksheet without a SzallitolevelId means the note is created during save. There
            // is then no header to check and no existing parts to collect, and the summary's
            // SzallitolevelSor stays null.
            var letrehozas = !eladasiAdatok.SzallitolevelId.HasValue;
            DataRow? fejlec = null;

            if (!letrehozas)
            {
                // Rows.Find looks up the header by primary key, so the szallitolevelek table needs
                // one.
                fejlec = szallitolevelek.Rows.Find(eladasiAdatok.SzallitolevelId!.Value);
                if (fejlec == null)
                    return Hiba("A szállítólevél már nem található.", SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

                // A DBNull "lezart" value counts as open. A closed note is reported as Informacio
                // rather than as a warning.
                if (!fejlec.IsNull("lezart") && Convert.ToBoolean(fejlec["lezart"]))
                    return Hiba("Ez a szállítólevél már lezárt.", SzallitolevelBizonylatHibaTipus.Informacio);
            }

            // The partner id must be set and must also still resolve to a row in partnerek.
            if (!eladasiAdatok.PartnerId.HasValue || partnerek.Rows.Find(eladasiAdatok.PartnerId.Value) == null)
                return Hiba("A szállítólevél lezárásához érvényes partner szükséges.", SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            // New rows are validated as if they were being saved. Every validation message is
            // joined one per line under a common heading, so the user sees all problems at once.
            var ujSorok = SzallitolevelMentesKezelo.UjMentendoSorok(eladasiAdatok);
            if (ujSorok.Count > 0)
            {
                var ellenorzesiHibak = SzallitolevelMentesKezelo.EllenorizMentest(
                    SzallitolevelMentesKezelo.BizonylatUjSorokbol(
                        eladasiAdatok,
                        ujSorok),
                    termekek);

                if (ellenorzesiHibak.Count > 0)
                    return Hiba(
                        "Az új tételek nem zárhatók le:\r\n\r\n" + string.Join("\r\n", ellenorzesiHibak),
                        SzallitolevelBizonylatHibaTipus.Figyelmeztetes);
            }

            // Deletions are prepared before modifications. Either preparation can fail with its
            // own list of messages, and no summary is returned in that case.
            var torlesEloKeszites = SzallitolevelMentesKezelo.ElokeszitMentettTetelTorleseket(
                eladasTranzakciok,
                termekek,
                eladasiAdatok);
            if (!torlesEloKeszites.Sikeres)
                return Hiba(
                    "A kijelölt tételek törlése nem végezhető el:\r\n\r\n" + string.Join("\r\n", torlesEloKeszites.Hibak),
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            var modositasEloKeszites = SzallitolevelMentesKezelo.ElokeszitMentettTetelModositasokat(
                eladasTranzakciok,
                termekek,
                eladasiAdatok);
            if (!modositasEloKeszites.Sikeres)
                return Hiba(
                    "A módosított tételek nem zárhatók le:\r\n\r\n" + string.Join("\r\n", modositasEloKeszites.Hibak),
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            // Document-line ids queued for deletion are excluded from both the existing
            // transaction list and the existing parts, so deleted items add nothing to the totals.
            var torlendoTetelAzonositok = new HashSet<int>(eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok);
            // ToDictionary throws on a repeated key, so each prepared modification must target a
            // distinct BizonylatSorId.
            var modositasokPerBizonylatSor = modositasEloKeszites.Modositasok
                .ToDictionary(modositas => modositas.BizonylatSorId);

            // SzallitolevelSor is null for a new note. MentiBizonylatot fills it in when it
            // creates the header row.
            var osszegzes = new SzallitolevelBizonylatOsszegzes
            {
                SzallitolevelSor = fejlec
            };
            osszegzes.TorlendoMeglevoTranzakciok.AddRange(torlesEloKeszites.TranzakcioSorok);
            osszegzes.MeglevoTetelModositasok.AddRange(modositasEloKeszites.Modositasok);

            if (!letrehozas)
            {
                // Selects live rows linked by kapcsolt_tipus "szallitolevel" and this note's
                // kapcsolt_id, leaving out lines queued for deletion. Rows are ordered by
                // tranzakcio_id, with a null id sorted last through int.MaxValue. The save later
                // takes the first and last transaction id from this list.
                var meglevoTranzakciok = eladasTranzakciok.Rows
                    .Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted &&
                                  !sor.IsNull("kapcsolt_tipus") &&
                                  !sor.IsNull("kapcsolt_id") &&
                                  string.Equals(sor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                                  Convert.ToInt32(sor["kapcsolt_id"]) == eladasiAdatok.SzallitolevelId!.Value &&
                                  !torlendoTetelAzonositok.Contains(BizonylatSorAzonosito(sor)))
                    .OrderBy(sor => sor.IsNull("tranzakcio_id") ? int.MaxValue : Convert.ToInt32(sor["tranzakcio_id"]));

                foreach (var meglevoTranzakcio in meglevoTranzakciok)
                    osszegzes.MeglevoTranzakciok.Add(meglevoTranzakcio);

                // Groups whose document-line id is queued for deletion are dropped whole. The
                // remaining groups are flattened back into single parts.
                var meglevoTetelReszek = TetelCsoportok(
                        eladasTranzakciok,
                        eladasiAdatok.SzallitolevelId!.Value)
                    .Where(csoport => !torlendoTetelAzonositok.Contains(csoport.Key))
                    .SelectMany(csoport => csoport);

                foreach (var tetelResz in meglevoTetelReszek)
                {
                    // A modification is applied only when it targets this exact DataRow instance.
                    // A line spread across several transaction rows therefore changes only the
                    // matching part, and the others keep their values.
                    if (modositasokPerBizonylatSor.TryGetValue(
                        tetelResz.BizonylatSorId,
                        out var modositas) &&
                        ReferenceEquals(modositas.TranzakcioSor, tetelResz.TranzakcioSor))
                    {
                        modositas.AlkalmazTetelReszre(tetelResz);
                    }

                    // Gross is computed after any modification, so changed quantities or prices
                    // already count in BruttoOsszeg.
                    var brutto = BizonylatSorOsszevono.EladasiSorBrutto(
                        tetelResz.Mennyiseg,
                        tetelResz.BruttoEgysegar);
                    osszegzes.MeglevoTetelReszek.Add(tetelResz);
                    osszegzes.BruttoOsszeg += brutto;
                    // Only paid parts (non-blank and not "hitel") add to RendezettOsszeg. A stored
                    // fizetett_osszeg is used first. Otherwise the amount is
                    // HivatalosSorOsszeg(quantity, gross unit price), for example
                    // HivatalosSorOsszeg(2, 1500) for 2 units at 1500.
                    if (FizetettTetelResz(tetelResz))
                        osszegzes.RendezettOsszeg += TetelReszFizetettOsszeg(tetelResz);
                }

                // A régi verziókból hiányozhat az elvitel rendezése. A hitelre vitt és még
                // ismeretlen tételek keveréke nem ellenőrizett állapot: a felhasználó egyértelmű
                // fizetettségi döntéséig ne készüljön belőle nyugta vagy számla.
                if (osszegzes.MeglevoTetelReszek.Any(resz => string.IsNullOrWhiteSpace(resz.ElviteliRendezes)))
                    return Hiba(
                        "A szállítólevél néhány meglévő tételének fizetettsége ismeretlen.\r\n\r\n" +
                        "A bizonylat lezárása előtt add meg, hogy a vevő fizette-e ezeket a tételeket, vagy hitelre vitte el őket.",
                        SzallitolevelBizonylatHibaTipus.Figyelmeztetes);
            }

            // New worksheet rows are read from the "mennyiség" and "BRUTTO" columns. They raise
            // BruttoOsszeg but never RendezettOsszeg, so they count as unsettled at this point.
            foreach (var ujSor in ujSorok)
            {
                var brutto = BizonylatSorOsszevono.EladasiSorBrutto(
                    Convert.ToDecimal(ujSor["mennyiség"]),
                    Convert.ToDecimal(ujSor["BRUTTO"]));
                osszegzes.UjSorok.Add(ujSor);
                osszegzes.BruttoOsszeg += brutto;
            }

            // Payments recorded against the note are added on top of the paid parts. For a new
            // note, id 0 is passed.
            osszegzes.RendezettOsszeg += SzallitolevelBefizetesTarolo.Osszeg(
                adatbazis,
                eladasiAdatok.SzallitolevelId ?? 0);

            // The difference is split so that at most one of the two fields is non-zero. Example:
            // gross 10000 and settled 12000 give -2000, so RendezetlenOsszeg is 0 and
            // TulfizetesOsszeg is 2000. Gross 10000 and settled 4000 give 6000 unsettled and 0
            // overpaid.
            var maradek = osszegzes.BruttoOsszeg - osszegzes.RendezettOsszeg;
            osszegzes.RendezetlenOsszeg = maradek > 0 ? maradek : 0m;
            osszegzes.TulfizetesOsszeg = maradek < 0 ? -maradek : 0m;

            // Both flags trim the settlement value and compare it to "hitel" without regard to
            // case. Blank parts count toward neither flag.
            bool vanHitelesTetel = osszegzes.MeglevoTetelReszek.Any(r =>
                string.Equals((r.ElviteliRendezes ?? "").Trim(), "hitel", StringComparison.OrdinalIgnoreCase));
            bool vanNemHitelesTetel = osszegzes.MeglevoTetelReszek.Any(r =>
                !string.IsNullOrWhiteSpace(r.ElviteliRendezes) &&
                !string.Equals((r.ElviteliRendezes ?? "").Trim(), "hitel", StringComparison.OrdinalIgnoreCase));

            // The mode can be chosen freely for a new note, for an existing note with no remaining
            // parts, or when every remaining part is on credit. Blank parts were already rejected
            // above, so a mix of credit and paid parts gives false. That forces "keszpenz" in
            // LezarBizonylatot.
            osszegzes.FizetesiModValaszthato =
                letrehozas ||
                osszegzes.MeglevoTetelReszek.Count == 0 ||
                (vanHitelesTetel && !vanNemHitelesTetel);

            // The empty check comes last, after queued deletions have been removed. A note whose
            // items are all being deleted and which gets no new rows is therefore refused.
            if (osszegzes.MeglevoTetelReszek.Count == 0 && osszegzes.UjSorok.Count == 0)
                return Hiba(
                    "Üres szállítólevélből nem lehet bizonylatot készíteni.",
                    SzallitolevelBizonylatHibaTipus.Figyelmeztetes);

            return SzallitolevelBizonylatKeszitesiEredmeny.Siker(osszegzes);
        }

        /// <summary>
        /// Derives a status label from the note's parts and recorded payments. No parts, or any
        /// blank part, gives "Ismeretlen" or, when some parts are classified, "Részben ismeretlen".
        /// All parts paid gives "Fizetett". Credit parts with no payment give "Hitel", or "Vegyes"
        /// when paid parts also exist. Credit parts with payments give "Fizetett" or "Részben
        /// fizetett", depending on AktualisTartozas.
        /// </summary>
        public static string FizetesiAllapot(DataTable? tranzakciokTabla, int szallitolevelId)
        {
            var tetelReszek = TetelCsoportok(tranzakciokTabla, szallitolevelId)
                .SelectMany(csoport => csoport)
                .ToList();

            // An empty part list is treated as unknown, so a note with no linked transactions is
            // labelled "Ismeretlen".
            var vanIsmeretlen = tetelReszek.Count == 0
                || tetelReszek.Any(resz => string.IsNullOrWhiteSpace(resz.ElviteliRendezes));
            var vanHitelesTetel = tetelReszek.Any(
                resz => string.Equals((resz.ElviteliRendezes ?? "").Trim(), "hitel", StringComparison.OrdinalIgnoreCase));
            var vanNemHitelesTetel = tetelReszek.Any(
                resz => !string.IsNullOrWhiteSpace(resz.ElviteliRendezes)
                        && !string.Equals((resz.ElviteliRendezes ?? "").Trim(), "hitel", StringComparison.OrdinalIgnoreCase));

            if (vanIsmeretlen)
                return (vanHitelesTetel || vanNemHitelesTetel) ? "Részben ismeretlen" : "Ismeretlen";

            if (vanHitelesTetel)
            {
                var befizetett = SzallitolevelBefizetesTarolo.Osszeg(
                    tranzakciokTabla?.DataSet,
                    szallitolevelId);

                // A zero or negative payment total counts as no payment at all.
                if (befizetett <= 0m)
                    return vanNemHitelesTetel ? "Vegyes" : "Hitel";

                // AktualisTartozas counts only groups that contain a credit part and never goes
                // below zero. An exact or larger payment therefore yields "Fizetett".
                var hitelesTartozas = AktualisTartozas(
                    tranzakciokTabla,
                    szallitolevelId);

                return hitelesTartozas == 0m
                    ? "Fizetett"
                    : "Részben fizetett";
            }

            return "Fizetett";
        }

        /// <summary>
        /// Blank or null gives "Ismeretlen". A trimmed "hitel" in any case gives "Hitel". Any other
        /// text gives "Fizetve".
        /// </summary>
        public static string TetelFizetettsegFelirat(string? elviteliRendezes)
        {
            if (string.IsNullOrWhiteSpace(elviteliRendezes))
                return "Ismeretlen";

            return string.Equals(elviteliRendezes.Trim(), "hitel", StringComparison.OrdinalIgnoreCase)
                ? "Hitel"
                : "Fizetve";
        }

        /// <summary>
        /// Uses the same rule as FizetesiAllapot: no parts at all, or any part with a blank
        /// settlement, counts as unknown.
        /// </summary>
        public static bool VanIsmeretlenFizetettseg(DataTable? tranzakciokTabla, int szallitolevelId)
        {
            var tetelReszek = TetelCsoportok(tranzakciokTabla, szallitolevelId)
                .SelectMany(csoport => csoport)
                .ToList();
            return tetelReszek.Count == 0 || tetelReszek.Any(resz =>
                string.IsNullOrWhiteSpace(resz.ElviteliRendezes));
        }

        /// <summary>
        /// Ismeretlen szállítólevél-tétel elvitelkori fizetettségét (készpénz/hitel) előzetesen szükséges rögzíteni.
        /// </summary>
        internal static void MentIsmeretlenFizetettseget(
            IReadOnlyCollection<DataRow> tranzakciok,
            string rendezes,
            Action ment)
        {
            // The save delegate is checked before any row is written, so a null delegate leaves
            // the rows unchanged.
            ArgumentNullException.ThrowIfNull(ment);
            // Only the exact lower-case codes "keszpenz" and "hitel" can be written. Anything else
            // throws before any change.
            if (rendezes is not ("keszpenz" or "hitel"))
                throw new ArgumentOutOfRangeException(nameof(rendezes));

            // Each row's state is captured before writing, so a failed save can put it back.
            var allapotPillanatkepei = tranzakciok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToArray();
            // All rows are written first and the save delegate runs once for the whole batch.
            try
            {
                foreach (var sor in tranzakciok)
                    sor["elviteli_rendezes"] = rendezes;

                ment();
            }
            catch
            {
                // Snapshots are restored in reverse order of capture, and then the original
                // exception is rethrown with its stack trace intact.
                foreach (var sor in Enumerable.Reverse(allapotPillanatkepei))
                    DataRowAllapotKezelo.Visszaallit(sor);
                throw;
            }
        }

        /// <summary>
        /// Visszaadja azokat az aktív szállítólevél-tranzakciókat, amelyeknél még ismeretlen
        /// a fizetettség, vagyis az elviteli rendezés vagy egyáltalán nincs kitöltve, vagy csak szóköz.
        /// </summary>
        public static List<DataRow> IsmeretlenFizetettseguTranzakciok(DataTable? tranzakciokTabla, int szallitolevelId)
        {
            // If the table or any of the three columns is missing, an empty list is returned
            // instead of an exception.
            if (tranzakciokTabla == null ||
                !tranzakciokTabla.Columns.Contains("kapcsolt_tipus") ||
                !tranzakciokTabla.Columns.Contains("kapcsolt_id") ||
                !tranzakciokTabla.Columns.Contains("elviteli_rendezes"))
            {
                return new List<DataRow>();
            }

            // Unlike TetelCsoportok, this filter does not need a positive document-line id, so
            // rows without bizonylat_sor_id and tranzakcio_id are still returned. Both DBNull and
            // whitespace-only settlement values count as unknown.
            return tranzakciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted &&
                              !sor.IsNull("kapcsolt_tipus") &&
                              !sor.IsNull("kapcsolt_id") &&
                              string.Equals(sor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                              Convert.ToInt32(sor["kapcsolt_id"]) == szallitolevelId &&
                              (sor.IsNull("elviteli_rendezes") || string.IsNullOrWhiteSpace(sor["elviteli_rendezes"].ToString())))
                .ToList();
        }

        /// <summary>
        /// Debt of a closed note is the header's brutto_vegosszeg minus paid parts minus recorded
        /// payments. The difference is rounded with HivatalosErtek and floored at zero. Example:
        /// 10000 gross, 4000 paid parts and 2500 payments give 3500, while a 12000 total paid gives
        /// 0. A missing header, column or value counts as 0 gross.
        /// </summary>
        public static decimal LezartTartozas(DataRow? fejlecSor, DataTable? tranzakciokTabla, int szallitolevelId)
        {
            // A lezártkori tartozás a bizonylat fejlécén rögzített bruttó végösszeget alapul véve számítható.
            var grosszFejlec = fejlecSor != null &&
                               fejlecSor.Table != null &&
                               fejlecSor.Table.Columns.Contains("brutto_vegosszeg") &&
                               !fejlecSor.IsNull("brutto_vegosszeg")
                ? Convert.ToDecimal(fejlecSor["brutto_vegosszeg"])
                : 0m;

            var vegleges = 0m;
            foreach (var csoport in TetelCsoportok(tranzakciokTabla, szallitolevelId))
            {
                // Hitelre vitt részeket kihagyjuk az eddigi fizetés összegéből.
                foreach (var resz in csoport)
                {
                    if (FizetettTetelResz(resz))
                        vegleges += TetelReszFizetettOsszeg(resz);
                }
            }

            var megjelolesOsszeg = SzallitolevelBefizetesTarolo.Osszeg(tranzakciokTabla?.DataSet, szallitolevelId);

            // Rounding is applied once to the final difference, not to each part.
            var tartozas = PenzugyiErtekKezelo.HivatalosErtek(grosszFejlec - vegleges - megjelolesOsszeg);
            return tartozas > 0m ? tartozas : 0m;
        }

        /// <summary>
        /// Open credit debt is the total of every group that contains at least one "hitel" part,
        /// minus recorded payments, floored at zero. When such a group also holds paid parts, all
        /// of its parts are counted. Groups with no credit part add nothing.
        /// </summary>
        public static decimal AktualisTartozas(DataTable? tranzakciokTabla, int szallitolevelId)
        {
            var osszeg = 0m;

            // The header is reached through the transaction table's DataSet. A missing table,
            // DataSet or row leaves fejlecSor null, which selects the per-part summing below.
            var fejlecSor = tranzakciokTabla?
                .DataSet?
                .Tables["szallitolevelek"]?
                .Rows
                .Find(szallitolevelId);

            // The choice between whole-line and per-part summing depends only on what
            // SzamlazoBizonylatszam returns for the header's bizonylatszam.
            var helyiBizonylatosHitel = fejlecSor?.Table.Columns.Contains("bizonylatszam") is true &&
                OfflineSzallitolevelAtadas.SzamlazoBizonylatszam(
                    fejlecSor.Field<string>("bizonylatszam"));

            foreach (var csoport in TetelCsoportok(tranzakciokTabla, szallitolevelId))
            {
                if (!csoport.Any(resz =>
                    string.Equals((resz.ElviteliRendezes ?? "").Trim(), "hitel", StringComparison.OrdinalIgnoreCase)))
                    continue;

                if (helyiBizonylatosHitel)
                {
                    // A hitelrészek csak megjelenítési szeletek: pontos tartozáshoz az egy
                    // árfekvéshez tartozó teljes mennyiség és a bizonylatos bruttó kell.
                    osszeg += BizonylatSorOsszevono.EladasiSorBrutto(
                        csoport.Sum(resz => resz.Mennyiseg),
                        csoport.First().BruttoEgysegar);
                    continue;
                }

                // Otherwise each part is rounded with HivatalosSorOsszeg and the results are
                // summed. With parts of 1 and 2 units at 333.33, this can differ from a single
                // EladasiSorBrutto(3, 333.33) by rounding.
                foreach (var resz in csoport)
                    osszeg += PenzugyiErtekKezelo.HivatalosSorOsszeg(
                        resz.Mennyiseg, resz.BruttoEgysegar);
            }

            // Payments larger than the credit total give 0, never a negative debt.
            return Math.Max(
                0m,
                osszeg - SzallitolevelBefizetesTarolo.Osszeg(
                    tranzakciokTabla?.DataSet,
                    szallitolevelId));
        }

        /// <summary>
        /// Thin wrapper over the row-based grouping. A null table becomes a null sequence, which
        /// yields no groups.
        /// </summary>
        public static IEnumerable<IGrouping<int, SzallitolevelTetelResz>> TetelCsoportok(
            DataTable? tranzakciokTabla,
            int szallitolevelId,
            bool elojelesMennyiseg = false)
        {
            return TetelCsoportokSorokbol(
                tranzakciokTabla?.Rows.Cast<DataRow>(),
                szallitolevelId,
                elojelesMennyiseg);
        }

        /// <summary>
        /// Builds one SzallitolevelTetelResz per live row linked to the note and groups the parts
        /// by document-line id. Groups are ordered by their smallest Sorrend, that is, the lowest
        /// tranzakcio_id in the group. The part list is filled immediately, while the grouping and
        /// ordering run when the result is enumerated.
        /// </summary>
        internal static IEnumerable<IGrouping<int, SzallitolevelTetelResz>> TetelCsoportokSorokbol(
            IEnumerable<DataRow>? tranzakcioSorok,
            int szallitolevelId,
            bool elojelesMennyiseg = false)
        {
            var tetelReszek = new List<SzallitolevelTetelResz>();
            if (tranzakcioSorok != null)
            {
                foreach (var sor in tranzakcioSorok)
                {
                    // Deleted rows are skipped before any column is read, because reading a
                    // deleted DataRow throws.
                    if (sor.RowState != DataRowState.Deleted &&
                        !sor.IsNull("kapcsolt_tipus") &&
                        !sor.IsNull("kapcsolt_id") &&
                        string.Equals(sor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                        Convert.ToInt32(sor["kapcsolt_id"]) == szallitolevelId)
                    {
                        // The id comes from bizonylat_sor_id and falls back to tranzakcio_id.
                        // Example: a row with null bizonylat_sor_id and tranzakcio_id 57 forms its
                        // own group with key 57. Rows with neither value give 0 and are skipped.
                        var bizonylatSorId = BizonylatSorAzonosito(sor);
                        if (bizonylatSorId > 0)
                        {
                            // Only idopont, eredeti_brutto_egysegar, kedvezmeny_egyedi and
                            // fizetett_osszeg are checked for existence. Columns such as
                            // termek_id, afa, me and elviteli_rendezes are read directly, so
                            // DataRow.IsNull throws if the table lacks them. Sorrend is
                            // long.MaxValue when tranzakcio_id is null, which sorts such parts
                            // last.
                            tetelReszek.Add(new SzallitolevelTetelResz
                            {
                                BizonylatSorId = bizonylatSorId,
                                Sorrend = sor.IsNull("tranzakcio_id") ? long.MaxValue : Convert.ToInt32(sor["tranzakcio_id"]),
                                Idopont = sor.Table.Columns.Contains("idopont") && !sor.IsNull("idopont")
                                    ? Convert.ToDateTime(sor["idopont"])
                                    : null,
                                TermekId = sor.IsNull("termek_id") ? 0 : Convert.ToInt32(sor["termek_id"]),
                                TermekNev = sor.IsNull("termek_nev") ? "" : sor["termek_nev"].ToString() ?? "",
                                Mennyiseg = BizonylatiMennyiseg(sor, elojelesMennyiseg),
                                Me = sor.IsNull("me") ? "" : sor["me"].ToString() ?? "",
                                Afa = sor.IsNull("afa") ? 0m : Convert.ToDecimal(sor["afa"]),
                                AfaJelleg = AfaJellegKezelo.Jelleg(sor),
                                NettoEgysegar = sor.IsNull("netto_egysegar") ? 0m : Convert.ToDecimal(sor["netto_egysegar"]),
                                BruttoEgysegar = sor.IsNull("brutto_egysegar") ? 0m : Convert.ToDecimal(sor["brutto_egysegar"]),
                                ElviteliRendezes = sor.IsNull("elviteli_rendezes") ? "" : sor["elviteli_rendezes"].ToString() ?? "",
                                EredetiBruttoEgysegar = NullableDecimalis(
                                    sor,
                                    "eredeti_brutto_egysegar"),
                                KedvezmenyEgyedi = sor.Table.Columns.Contains("kedvezmeny_egyedi")
                                    && !sor.IsNull("kedvezmeny_egyedi")
                                    && Convert.ToBoolean(sor["kedvezmeny_egyedi"]),
                                FizetettOsszeg = NullableDecimalis(sor, "fizetett_osszeg"),
                                TranzakcioSor = sor
                            });
                        }
                    }
                }
            }

            // Groups follow the first transaction of each line. A line whose earliest row has id
            // 12 comes before one starting at 15, whatever the order of the rows in the table.
            return tetelReszek
                .Where(resz => resz.BizonylatSorId > 0)
                .GroupBy(resz => resz.BizonylatSorId)
                .OrderBy(csoport => csoport.Min(resz => resz.Sorrend));
        }

        /// <summary>
        /// Returns null when the row or its table is missing, when the column does not exist, or
        /// when the value is DBNull. Otherwise the value is converted to decimal.
        /// </summary>
        private static decimal? NullableDecimalis(DataRow? sor, string oszlopNev)
        {
            return sor?.Table is null
                || !sor.Table.Columns.Contains(oszlopNev)
                || sor.IsNull(oszlopNev)
                ? null
                : Convert.ToDecimal(sor[oszlopNev]);
        }

        /// <summary>
        /// Paid means a trimmed settlement that is non-blank and is not "hitel" in any case. A null
        /// part or a blank value is therefore not paid.
        /// </summary>
        public static bool FizetettTetelResz(SzallitolevelTetelResz? tetelResz)
        {
            var rendezes = tetelResz?.ElviteliRendezes?.Trim() ?? "";
            return !string.IsNullOrWhiteSpace(rendezes)
                && !string.Equals(rendezes, "hitel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A stored fizetett_osszeg wins over the computed amount. Without one, the amount is the
        /// official line sum of quantity times gross unit price. A null part gives 0.
        /// </summary>
        public static decimal TetelReszFizetettOsszeg(SzallitolevelTetelResz? tetelResz)
        {
            if (tetelResz == null)
                return 0m;

            return tetelResz.FizetettOsszeg
                ?? PenzugyiErtekKezelo.HivatalosSorOsszeg(
                    tetelResz.Mennyiseg,
                    tetelResz.BruttoEgysegar);
        }

        /// <summary>
        /// Quantity comes from the "mennyiseg" column when it exists and is set. Otherwise it is
        /// the negated "keszletvaltozas". Example: keszletvaltozas -3 gives 3 signed or unsigned,
        /// while +2 gives -2 signed and 2 unsigned. A row with neither value gives 0.
        /// </summary>
        private static decimal BizonylatiMennyiseg(DataRow? tranzakcioSor, bool elojelesMennyiseg)
        {
            if (tranzakcioSor?.Table != null &&
                tranzakcioSor.Table.Columns.Contains("mennyiseg") &&
                !tranzakcioSor.IsNull("mennyiseg"))
            {
                var mennyiseg = Convert.ToDecimal(tranzakcioSor["mennyiseg"]);
                return elojelesMennyiseg ? mennyiseg : Math.Abs(mennyiseg);
            }

            if (tranzakcioSor == null || tranzakcioSor.IsNull("keszletvaltozas"))
                return 0m;

            var keszletValtozasSzerintiMennyiseg = -Convert.ToDecimal(tranzakcioSor["keszletvaltozas"]);
            return elojelesMennyiseg ? keszletValtozasSzerintiMennyiseg : Math.Abs(keszletValtozasSzerintiMennyiseg);
        }

        /// <summary>
        /// bizonylat_sor_id is preferred and tranzakcio_id is the fallback. 0 means no usable id,
        /// and the grouping code drops such rows.
        /// </summary>
        internal static int BizonylatSorAzonosito(DataRow? tranzakcioSor)
        {
            if (tranzakcioSor == null || tranzakcioSor.Table == null)
                return 0;

            if (tranzakcioSor.Table.Columns.Contains("bizonylat_sor_id") &&
                !tranzakcioSor.IsNull("bizonylat_sor_id"))
            {
                return Convert.ToInt32(tranzakcioSor["bizonylat_sor_id"]);
            }

            if (tranzakcioSor.Table.Columns.Contains("tranzakcio_id") &&
                !tranzakcioSor.IsNull("tranzakcio_id"))
            {
                return Convert.ToInt32(tranzakcioSor["tranzakcio_id"]);
            }

            return 0;
        }

        /// <summary>
        /// True when any existing part has AfaJelleg "FAD" (compared without regard to case) or
        /// when any new worksheet row is reverse-charge.
        /// </summary>
        private static bool VanForditottAfa(
            SzallitolevelBizonylatOsszegzes? osszegzes)
        {
            if (osszegzes is null)
                return false;

            return osszegzes.MeglevoTetelReszek.Any(resz => string.Equals(
                       resz.AfaJelleg,
                       "FAD",
                       StringComparison.OrdinalIgnoreCase))
                   || AfaJellegKezelo.VanForditottAfa(osszegzes.UjSorok);
        }

        /// <summary>
        /// Shortcut so every preparation failure is built the same way, from a message and a
        /// severity.
        /// </summary>
        private static SzallitolevelBizonylatKeszitesiEredmeny Hiba(
            string uzenet,
            SzallitolevelBizonylatHibaTipus hibaTipus)
        {
            return SzallitolevelBizonylatKeszitesiEredmeny.Hiba(uzenet, hibaTipus);
        }

        /// <summary>
        /// Writes the closed document. It checks its inputs, normalizes the schema, plans the new
        /// items with a stock check, and reads the next ids from the counters. It then snapshots
        /// every affected row and counter and makes all changes inside a BizonylatPillanatkepScope
        /// before calling adatbazisMentes. Any exception inside the try rolls back through the
        /// snapshots, clears the new-note id, and returns a failure carrying the exception message.
        /// </summary>
        public static SzallitolevelBizonylatMentesEredmeny MentiBizonylatot(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport,
            string fizetesiMod,
            SzallitolevelBizonylatOsszegzes osszegzes,
            Action adatbazisMentes,
            SzamlakibocsatoBeallitasok? szamlakibocsato = null,
            DateTime? fizetesiHatarido = null)
        {
            if (adatbazis == null || eladasiAdatok == null || osszegzes == null)
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "Hiányzik a bizonylat mentéséhez szükséges adat.",
                    "Bizonylatrögzítés",
                    true,
                    false);

            // Normalization runs before any table is read, so the lookups below see the normalized
            // schema.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            var termekek = adatbazis.Tables["leltar"];
            var szallitolevelek = adatbazis.Tables["szallitolevelek"];
            var eladasTranzakciok = adatbazis.Tables["tranzakciok"];
            var idSzamlalok = adatbazis.Tables["id_szamlalok"];
            var partnerek = adatbazis.Tables["partnerek"];

            // This one flag picks the table, the id column, the serial column and the prefix ("NY"
            // for a "Nyugta", the current invoice prefix otherwise).
            var nyugtaE = string.Equals(bizonylatCsoport, "Nyugta", StringComparison.Ordinal);
            var bizonylatTabla = nyugtaE ? adatbazis.Tables["nyugtak"] : adatbazis.Tables["szamlak"];
            var bizonylatIdOszlop = nyugtaE ? "nyugta_id" : "szamla_id";
            // The same name serves as the counter key in id_szamlalok and as the id column of the
            // document table.
            var gepiBizonylatIdOszlop = bizonylatIdOszlop;

            if (termekek == null || szallitolevelek == null || eladasTranzakciok == null || idSzamlalok == null || bizonylatTabla == null || partnerek == null)
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "Hiányzik a bizonylat mentéséhez szükséges adatbázistábla.",
                    "Bizonylatrögzítés",
                    true,
                    false);

            if (!eladasiAdatok.PartnerId.HasValue)
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "A szállítólevél lezárásához partner szükséges.",
                    "Bizonylatrögzítés",
                    false,
                    false);

            var partnerSor = partnerek.Rows.Find(eladasiAdatok.PartnerId.Value);
            if (partnerSor == null)
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "A kiválasztott partner már nem található.",
                    "Bizonylatrögzítés",
                    false,
                    false);

            // One timestamp is used throughout. The per-date serial counter snapshotted below and
            // the one reserved inside the try therefore refer to the same key.
            var eladasIdopont = DateTime.Now;
            var ujSorok = new List<EladasiTetelTerv>();
            // A stock or product problem in the new rows stops the save here, before any id is
            // read or any row is touched. The out parameter replaces the empty plan list.
            if (osszegzes.UjSorok.Count > 0 &&
                !EladasiTetelTervKezelo.TryKeszitEladasiTerv(
                    termekek,
                    osszegzes.UjSorok,
                    out ujSorok,
                    out var keszletHiba))
            {
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "A bizonylat mentése nem történt meg:\r\n\r\n" + keszletHiba,
                    "Készletellenőrzés",
                    false,
                    false);
            }

            // New transaction ids are computed from the counters, but the counters are only moved
            // forward inside the try. The first id is passed on to the transaction package.
            var eladasMentesiAzonositok = EladasiTranzakcioMentesKezelo.ElokeszitMentesiAzonositokat(
                idSzamlalok,
                eladasTranzakciok,
                ujSorok);
            _ = eladasMentesiAzonositok.TranzakcioDarab;
            var elsotranzakcioId = eladasMentesiAzonositok.ElsoTranzakcioId;

            // The document id, and for a new note the note id, are read now. Each counter is set
            // to id + 1 inside the try. Example: note id 41 sets the counter to 42.
            var bizonylatId = IdSzamlaloKezelo.KovetkezoId(
                idSzamlalok,
                gepiBizonylatIdOszlop,
                bizonylatTabla,
                bizonylatIdOszlop);
            // For an existing note szallitolevelId stays 0 and is not used. The real id comes from
            // the worksheet.
            var letrehozasEsetent = !eladasiAdatok.SzallitolevelId.HasValue;
            var szallitolevelId = letrehozasEsetent
                ? IdSzamlaloKezelo.KovetkezoId(
                    idSzamlalok,
                    "szallitolevel_id",
                    szallitolevelek,
                    "szallitolevel_id")
                : 0;

            // Only an existing header is snapshotted. A new header row is instead handed to the
            // rollback as ujSzallitolevelSor.
            var szallitolevelFejlecPillanatkepe = letrehozasEsetent
                ? null
                : DataRowAllapotKezelo.Rogzit(osszegzes.SzallitolevelSor);

            var ujEladasTranzakciok = new List<System.Data.DataRow>();
            var ujBizonylatSorHozzarendelesek = new List<KeyValuePair<System.Data.DataRow, int>>();
            var sikeresenMentettJelolesek = new List<DataRowAllapotPillanatkep>();
            // Rows queued for deletion or modification are captured before either change is
            // applied, so the catch block can restore their original state.
            var torlendoPillanatkepek = osszegzes.TorlendoMeglevoTranzakciok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            var modositasPillanatkepek = osszegzes.MeglevoTetelModositasok
                .Select(modositas => DataRowAllapotKezelo.Rogzit(modositas.TranzakcioSor))
                .ToList();
            var erintettTermekPillanatkepek = new List<DataRowAllapotPillanatkep>();
            // Snapshots are taken of product rows for the distinct product ids of the existing
            // parts and the new plan. Ids with no product row are skipped. The next call adds
            // products affected by deletions.
            foreach (var termekId in osszegzes.MeglevoTetelReszek
                         .Select(tetel => tetel.TermekId)
                         .Concat(ujSorok.Where(tetel => tetel is not null)
                                        .Select(tetel => tetel.TermekId))
                         .Distinct())
            {
                var termekSor = termekek.Rows.Find(termekId);
                if (termekSor is not null)
                    erintettTermekPillanatkepek.Add(
                        DataRowAllapotKezelo.Rogzit(termekSor));
            }
            SzallitolevelMentesKezelo.RogzitErintettTermekAllapotokat(
                termekek,
                osszegzes.TorlendoMeglevoTranzakciok,
                erintettTermekPillanatkepek);
            // Snapshots are taken of every counter that may move: document id, tranzakcio_id,
            // szallitolevel_id and the per-date serial counters. The note serial counter is
            // captured only when a note is created.
            var bizonylatIdPillanatkep = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalok,
                gepiBizonylatIdOszlop);
            var tranzakcioIdPillanatkep = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalok,
                "tranzakcio_id");
            var szallitolevelIdPillanatkep = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalok,
                "szallitolevel_id");
            var bizonylatSorszamOszlop = nyugtaE ? "nyugta_sorszam" : "szamla_sorszam";
            var bizonylatPrefix = nyugtaE
                ? "NY"
                : LeltarProgramValtozatKezelo.AktualisSzamlaPrefix;
            var bizonylatSorszamPillanatkep = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalok,
                BizonylatSorszamKezelo.SzamlaloKulcs(bizonylatSorszamOszlop, eladasIdopont));
            var szallitolevelSorszamPillanatkep = letrehozasEsetent
                ? DataRowAllapotKezelo.RogzitKulcsosSort(
                    idSzamlalok,
                    BizonylatSorszamKezelo.SzamlaloKulcs("szallitolevel_sorszam", eladasIdopont))
                : null;

            // Declared outside the try so the catch block can pass them to the rollback. Null
            // means the row was never created.
            DataRow? ujSzallitolevelSor = null;
            DataRow? ujBizonylatSor = null;
            decimal netto = 0m;

            try
            {
                // Veglegesit is reached only after adatbazisMentes returns. Any earlier exception
                // leaves the scope through disposal and lands in the catch block.
                using (var bizonylatPillanatkep = new BizonylatPillanatkepScope(adatbazis))
                {
                    if (letrehozasEsetent)
                    {
                        IdSzamlaloKezelo.BeallitKovetkezoId(
                            idSzamlalok,
                            "szallitolevel_id",
                            szallitolevelId + 1);

                        ujSzallitolevelSor = szallitolevelek.NewRow();
                        ujSzallitolevelSor["szallitolevel_id"] = szallitolevelId;
                        RogzitoSzemelyKezelo.Rair(ujSzallitolevelSor);
                        // The note number is reserved from the "szallitolevel_sorszam" counter for
                        // the sale date with prefix "SL" and written to the bizonylatszam column.
                        ujSzallitolevelSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                            idSzamlalok,
                            szallitolevelek,
                            "szallitolevel_sorszam",
                            "SL",
                            eladasIdopont,
                            "bizonylatszam");
                        ujSzallitolevelSor["partner_id"] = eladasiAdatok.PartnerId!.Value;
                        ujSzallitolevelSor["letrehozva"] = eladasIdopont;
                        ujSzallitolevelSor["megjegyzes"] = eladasiAdatok.SzallitolevelMegjegyzes ?? "";
                        ujSzallitolevelSor["lezart"] = false;
                        ujSzallitolevelSor["lezarva"] = DBNull.Value;
                        ujSzallitolevelSor["nyugta_id"] = DBNull.Value;
                        ujSzallitolevelSor["szamla_id"] = DBNull.Value;
                        szallitolevelek.Rows.Add(ujSzallitolevelSor);
                        // The worksheet and summary now point at the new note. The catch block
                        // sets both back to null when creation fails.
                        eladasiAdatok.SzallitolevelId = szallitolevelId;
                        osszegzes.SzallitolevelSor = ujSzallitolevelSor;
                    }

                    // The worksheet's partner and remark are written to the header for both new
                    // and existing notes, replacing the stored values.
                    osszegzes.SzallitolevelSor["partner_id"] = eladasiAdatok.PartnerId!.Value;
                    osszegzes.SzallitolevelSor["megjegyzes"] = eladasiAdatok.SzallitolevelMegjegyzes ?? "";
                    SzallitolevelMentesKezelo.RairAltalanosKedvezmenyt(
                        osszegzes.SzallitolevelSor,
                        eladasiAdatok);

                    // Deletions are applied before modifications, matching the order they were
                    // prepared in during the summary build.
                    SzallitolevelMentesKezelo.AlkalmazMentettTetelTorleseket(
                        osszegzes.TorlendoMeglevoTranzakciok,
                        termekek);
                    SzallitolevelMentesKezelo.AlkalmazMentettTetelModositasokat(
                        osszegzes.MeglevoTetelModositasok,
                        termekek);

                    // Tracks the first and last transaction id across existing and new
                    // transactions, with 0 meaning none yet. Example: existing ids 12 and 15 plus
                    // new ids 20 and 21 give a range of 12 to 21.
                    int elsoTranzakcioId = 0;
                    int utolsoTranzakcioId = 0;

                    foreach (var meglevoTranzakcio in osszegzes.MeglevoTranzakciok)
                    {
                        var tranzakcioId = Convert.ToInt32(meglevoTranzakcio["tranzakcio_id"]);
                        if (elsoTranzakcioId == 0 || tranzakcioId < elsoTranzakcioId)
                            elsoTranzakcioId = tranzakcioId;
                        if (tranzakcioId > utolsoTranzakcioId)
                            utolsoTranzakcioId = tranzakcioId;
                    }

                    // Net total for existing parts uses each part's stored net unit price, rounded
                    // per line.
                    foreach (var tetelReszInfo in osszegzes.MeglevoTetelReszek)
                        netto += PenzugyiErtekKezelo.HivatalosSorOsszeg(
                            tetelReszInfo.Mennyiseg, tetelReszInfo.NettoEgysegar);

                    // Counters move only at this point, inside the try, so a failure can restore
                    // them from their snapshots.
                    EladasiTranzakcioMentesKezelo.BeallitKovetkezoMentesiAzonositokat(
                        idSzamlalok,
                        eladasMentesiAzonositok);
                    IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, gepiBizonylatIdOszlop, bizonylatId + 1);

                    foreach (var ujSor in osszegzes.UjSorok)
                    {
                        // In worksheet rows, "sorsz" holds the product id, "mennyiség" the
                        // quantity and "BRUTTO" the gross unit price.
                        var termekId = Convert.ToInt32(ujSor["sorsz"]);
                        var mennyiseg = Convert.ToDecimal(ujSor["mennyiség"]);
                        var brutto = Convert.ToDecimal(ujSor["BRUTTO"]);

                        var termekSor = termekek.Rows.Find(termekId);
                        // A product that has vanished, or one with an unusable VAT rate, throws
                        // here. That triggers the full rollback.
                        if (termekSor == null || !AfaKezelo.TryAfaSzazalek(termekSor, out var afa))
                            throw new InvalidOperationException(
                                "A mentés közben érvénytelen termék- vagy áfaadat került elő.");

                        // Stock is reduced only for stock-managed products. Example: stock 10 and
                        // quantity 3 leave 7.
                        if (TermekKeszletkezelesKezelo.Keszletkezelt(termekSor))
                            termekSor["mennyi"] = Convert.ToDecimal(termekSor["mennyi"]) - mennyiseg;

                        // For reverse-charge rows, the net unit price is derived with the "FAD"
                        // type. Other rows use an empty type.
                        var forditottAfaTetel = AfaJellegKezelo.MunkalapForditottAfa(ujSor);
                        var nettoEgysegar = AfaJellegKezelo
                            .NettoEgysegarFelszamitottArbol(
                                brutto,
                                afa,
                                forditottAfaTetel ? "FAD" : "");

                        netto += PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg, nettoEgysegar);
                    }

                    // New transactions get their settlement from the payment mode when the note is
                    // created in this same call. When items are added to an existing note they get
                    // "hitel". The returned grid-row-to-id pairs are kept so they can be marked
                    // before saving.
                    ujBizonylatSorHozzarendelesek.AddRange(BizonylatTranzakcioMentesKezelo.MentiEladasiTranzakcioCsomagot(
                        eladasTranzakciok,
                        termekek,
                        ujSorok,
                        "szallitolevel",
                        eladasiAdatok.SzallitolevelId!.Value,
                        eladasIdopont,
                        letrehozasEsetent
                            ? AzonnaliLezarasElviteliRendezese(fizetesiMod)
                            : "hitel",
                        elsotranzakcioId,
                        ujEladasTranzakciok)
                        .RacsSorok);

                    TermekHasznalatKezelo.JelolLezartEladasTermekeit(
                        termekek,
                        osszegzes.MeglevoTetelReszek
                            .Select(tetel => tetel.TermekId)
                            .Concat(ujSorok
                                .Where(tetel => tetel is not null)
                                .Select(tetel => tetel.TermekId)));
                    // New transaction ids widen the range computed from the existing transactions.
                    foreach (var ujTranzakcio in ujEladasTranzakciok)
                    {
                        var ujTranzakcioId = Convert.ToInt32(ujTranzakcio["tranzakcio_id"]);
                        if (elsoTranzakcioId == 0 || ujTranzakcioId < elsoTranzakcioId)
                            elsoTranzakcioId = ujTranzakcioId;
                        if (ujTranzakcioId > utolsoTranzakcioId)
                            utolsoTranzakcioId = ujTranzakcioId;
                    }

                    ujBizonylatSor = bizonylatTabla.NewRow();
                    ujBizonylatSor[gepiBizonylatIdOszlop] = bizonylatId;
                    RogzitoSzemelyKezelo.Rair(ujBizonylatSor);
                    ujBizonylatSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                        idSzamlalok,
                        bizonylatTabla,
                        bizonylatSorszamOszlop,
                        bizonylatPrefix,
                        eladasIdopont,
                        "bizonylatszam");
                    ujBizonylatSor["datum"] = eladasIdopont;
                    ujBizonylatSor["netto_vegosszeg"] = netto;
                    // Gross total comes straight from the summary and is not recomputed, while net
                    // is the sum built above.
                    ujBizonylatSor["brutto_vegosszeg"] = osszegzes.BruttoOsszeg;
                    ujBizonylatSor["fizetesi_mod"] = fizetesiMod;
                    // An invoice needs the szamla_kategoria column. If it is missing, the
                    // exception rolls everything back.
                    if (!nyugtaE)
                    {
                        if (!bizonylatTabla.Columns.Contains("szamla_kategoria"))
                            throw new InvalidOperationException(
                                "A számlák táblájából hiányzik a számlakategória.");
                        ujBizonylatSor["szamla_kategoria"] = "NORMAL";
                    }
                    if (!nyugtaE && bizonylatTabla.Columns.Contains("partner_id"))
                        ujBizonylatSor["partner_id"] = eladasiAdatok.PartnerId!.Value;
                    // A "Nyugta" snapshots only the issuer. A "Számla" also snapshots the partner,
                    // the sale date and the payment deadline.
                    if (nyugtaE)
                    {
                        BizonylatKibocsatoPillanatkep.Rogzit(
                            ujBizonylatSor,
                            szamlakibocsato);
                    }
                    else
                    {
                        SzamlaPillanatkepRogzito.Rogzit(
                            ujBizonylatSor,
                            partnerSor,
                            szamlakibocsato,
                            eladasIdopont,
                            fizetesiHatarido);
                    }
                    ujBizonylatSor["szallitolevel_id"] = eladasiAdatok.SzallitolevelId!.Value;
                    ujBizonylatSor["elso_tranzakcio_id"] = elsoTranzakcioId;
                    ujBizonylatSor["utolso_tranzakcio_id"] = utolsoTranzakcioId;
                    BizonylatKimenetiAllapotKezelo.BeallitUjBizonylatAllapotot(
                        ujBizonylatSor,
                        !nyugtaE);
                    bizonylatTabla.Rows.Add(ujBizonylatSor);

                    // The header is closed and linked to exactly one document id. The other link
                    // column is cleared.
                    osszegzes.SzallitolevelSor["lezart"] = true;
                    osszegzes.SzallitolevelSor["lezarva"] = eladasIdopont;
                    if (nyugtaE)
                    {
                        osszegzes.SzallitolevelSor["nyugta_id"] = bizonylatId;
                        osszegzes.SzallitolevelSor["szamla_id"] = DBNull.Value;
                    }
                    else
                    {
                        osszegzes.SzallitolevelSor["nyugta_id"] = DBNull.Value;
                        osszegzes.SzallitolevelSor["szamla_id"] = bizonylatId;
                    }

                    // A missing save delegate is detected only after the rows have been changed.
                    // Throwing here sends control to the rollback.
                    if (adatbazisMentes is null)
                        throw new InvalidOperationException(
                            "Az adatbázismentés nem érhető el.");

                    // Rows are marked as saved before the save, and the returned snapshots let the
                    // catch block undo the marks.
                    sikeresenMentettJelolesek =
                        MentettTranzakcioJelolesKezelo.JelolMentesElott(
                            ujBizonylatSorHozzarendelesek);
                    bizonylatPillanatkep.RogzitBizonylatot(
                        osszegzes.SzallitolevelSor,
                        "szallitolevel",
                        eladasiAdatok.SzallitolevelId!.Value,
                        fizetesiMod);
                    // When payments exist, the summary's settled amount (paid parts plus payments)
                    // is stored on the document.
                    if (SzallitolevelBefizetesTarolo.Osszeg(
                            adatbazis,
                            eladasiAdatok.SzallitolevelId!.Value) > 0m)
                    {
                        ujBizonylatSor["korabban_fizetett_osszeg"] =
                            osszegzes.RendezettOsszeg;
                    }

                    bizonylatPillanatkep.RairFejlecet(
                        ujBizonylatSor,
                        "szallitolevel",
                        eladasiAdatok.SzallitolevelId!.Value,
                        fizetesiMod);

                    // The save runs first and the scope is finalized only after it. An exception
                    // from the save reaches the catch block with the scope not finalized.
                    adatbazisMentes();
                    bizonylatPillanatkep.Veglegesit();
                }
            }
            catch (Exception mentesiHiba)
            {
                // Rollback first removes the new document, transaction and header rows, and
                // restores products, header and counters. It then restores the deleted and
                // modified transaction rows and the saved-marks.
                BizonylatTranzakcioMentesKezelo.VisszagorgetSzallitolevelBizonylatMentest(
                    ujBizonylatSor,
                    ujEladasTranzakciok,
                    erintettTermekPillanatkepek,
                    szallitolevelFejlecPillanatkepe,
                    ujSzallitolevelSor,
                    bizonylatIdPillanatkep,
                    tranzakcioIdPillanatkep,
                    szallitolevelIdPillanatkep,
                    bizonylatSorszamPillanatkep,
                    szallitolevelSorszamPillanatkep);
                SzallitolevelMentesKezelo.VisszaallitTranzakcioSorAllapotokat(
                    torlendoPillanatkepek);
                SzallitolevelMentesKezelo.VisszaallitTranzakcioSorAllapotokat(
                    modositasPillanatkepek);
                MentettTranzakcioJelolesKezelo.Visszaallit(sikeresenMentettJelolesek);
                if (letrehozasEsetent)
                {
                    // Only a note created in this call loses its id. An existing note keeps the id
                    // it had before.
                    eladasiAdatok.SzallitolevelId = null;
                    osszegzes.SzallitolevelSor = null;
                }

                // The exception message is appended to the user-facing text.
                return SzallitolevelBizonylatMentesEredmeny.Sikertelen(
                    "A bizonylat mentése nem történt meg:\r\n\r\n" + mentesiHiba.Message,
                    "Mentési hiba",
                    true,
                    true);
            }

            // After success, the worksheet's pending deletion and modification lists are emptied,
            // and the saved discount is synced with the current one.
            eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok.Clear();
            eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Clear();
            eladasiAdatok.MentettAltalanosKedvezmenySzazalek =
                eladasiAdatok.AltalanosKedvezmenySzazalek;

            // When korabban_fizetett_osszeg was set, the payable amount is read from the row's
            // fizetendo_osszeg column. Otherwise it is computed from the unsettled amount and the
            // payment mode.
            var fizetendoOsszeg = !ujBizonylatSor!.IsNull("korabban_fizetett_osszeg")
                ? Convert.ToDecimal(ujBizonylatSor["fizetendo_osszeg"])
                : FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(
                    osszegzes.RendezetlenOsszeg,
                    fizetesiMod);

            // The message lists gross, then prior settlement if non-zero, then overpayment if
            // positive.
            var eredmenySzoveg = "Bizonylat végösszege: " + PenzugyiErtekKezelo.FormazMegjelenitesre(osszegzes.BruttoOsszeg) + " Ft.\r\n";
            if (osszegzes.RendezettOsszeg != 0m)
                eredmenySzoveg += "Korábban rendezve: " + PenzugyiErtekKezelo.FormazMegjelenitesre(osszegzes.RendezettOsszeg) + " Ft.\r\n";

            if (osszegzes.TulfizetesOsszeg > 0m)
                eredmenySzoveg += "Visszajár: " + PenzugyiErtekKezelo.FormazMegjelenitesre(osszegzes.TulfizetesOsszeg) + " Ft.\r\n";

            // A negative payable is shown with the "Visszajáró" label as an absolute value.
            // Example: -500 is shown as 500.
            eredmenySzoveg += (fizetendoOsszeg < 0m ? "Visszajáró: " : "Fizetendő: ") +
                              FizetesiOsszegKezelo.FormazFizetendoOsszeget(Math.Abs(fizetendoOsszeg)) + " Ft.\r\n" +
                              "Fizetési mód: " + FizetesiOsszegKezelo.FizetesiModFelirat(fizetesiMod) + ".";

            // The result carries the new document id so the caller can find the created "Nyugta"
            // or "Számla" row.
            return SzallitolevelBizonylatMentesEredmeny.Siker(
                eredmenySzoveg,
                bizonylatId);
        }
    }
}
