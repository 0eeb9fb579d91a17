/*
 * Validates and saves a goods-receipt document in an in-memory DataSet. A preparation pass checks
 * the tables, supplier, invoice number and item rows and collects error messages; the save pass
 * adds header and invoice checks, writes the header row, changes stock quantities in the leltar
 * table and appends stock transactions. Correcting an already closed document first reverses its
 * earlier stock effect with negative transactions, then applies the new items. Touched product
 * rows are snapshotted and new transaction rows are listed, so a failed save can be rolled back.
 * Results reach the user only through the callbacks, and a quick mode relaxes several rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// The class has no fields, so each call works only on the DataSet, worksheet data and
    /// callbacks passed in.
    /// </summary>
    internal sealed class BevetelezesMentesKezelo
    {
        /// <summary>
        /// Runs the preparation in normal mode, so a blank invoice number, an unknown supplier and
        /// a failed sale price check each count as errors.
        /// </summary>
        internal BevetelezesRogzitesElokeszitesEredmeny RogzitesElokeszitese(
            DataSet adatbazis,
            int beszallitoId,
            string szamlaSzam,
            DataTable tetelTabla)
        {
            return RogzitesElokesziteseMag(adatbazis, beszallitoId, szamlaSzam, tetelTabla, gyors: false);
        }

        /// <summary>
        /// Works in two stages. Structural problems set a single flag and return at once: a missing
        /// table, a blank invoice number, an unknown supplier, or a missing item column. Row-level
        /// problems are only added to Hibak while the loop goes on, so the user sees them all
        /// together. The rows to save are the caller's own DataRow objects, not copies, and the
        /// save pass reads its values from them again.
        /// </summary>
        private BevetelezesRogzitesElokeszitesEredmeny RogzitesElokesziteseMag(
            DataSet adatbazis,
            int beszallitoId,
            string szamlaSzam,
            DataTable tetelTabla,
            bool gyors)
        {
            BevetelezesRogzitesElokeszitesEredmeny eredmeny = new BevetelezesRogzitesElokeszitesEredmeny();

            DataTable bevetelezesTabla = adatbazis?.Tables["bevetelezesek"];
            DataTable tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
            DataTable leltarTabla = adatbazis?.Tables["leltar"];
            DataTable beszallitoTabla = adatbazis?.Tables["beszallitok"];
            DataTable idSzamlalokTabla = adatbazis?.Tables["id_szamlalok"];

            // The bevetelezes_tetelek table is not checked here. The save pass checks it
            // separately, after this result has been handled.
            if (bevetelezesTabla == null ||
                tranzakciokTabla == null ||
                leltarTabla == null ||
                beszallitoTabla == null ||
                idSzamlalokTabla == null)
            {
                eredmeny.HianyzoAdatbazisTabla = true;
                return eredmeny;
            }

            // A null invoice number becomes an empty string, so later code never has to handle
            // null. Surrounding spaces are removed before the blank check and before saving.
            eredmeny.TisztitottSzamlaszam = szamlaSzam == null ? "" : szamlaSzam.Trim();

            // In quick mode a blank number is accepted, and the save pass then stores DBNull
            // instead.
            if (!gyors && string.IsNullOrWhiteSpace(eredmeny.TisztitottSzamlaszam))
            {
                eredmeny.SzamlaszamHianyos = true;
                return eredmeny;
            }

            // Rows marked Deleted are skipped because reading their fields would throw.
            bool beszallitoLetezik = beszallitoTabla.Rows
                .Cast<DataRow>()
                .Any(sor =>
                    sor.RowState != DataRowState.Deleted &&
                    !sor.IsNull("beszallito_id") &&
                    Convert.ToInt32(sor["beszallito_id"]) == beszallitoId);

            // Quick mode without a supplier arrives here with id 0, since the save pass turns a
            // null BeszallitoId into 0. Only that case is allowed to name no existing supplier.
            if (!beszallitoLetezik && !(gyors && beszallitoId == 0))
            {
                eredmeny.BeszallitoHianyzik = true;
                return eredmeny;
            }

            // All six columns are read by name in the loop below and again in the save pass. If
            // one is missing, the whole table is rejected instead of failing row by row.
            if (tetelTabla == null ||
                !tetelTabla.Columns.Contains("termek_id") ||
                !tetelTabla.Columns.Contains("Termék") ||
                !tetelTabla.Columns.Contains("Mennyiség") ||
                !tetelTabla.Columns.Contains("Nettó beszerzési ár") ||
                !tetelTabla.Columns.Contains("FAD") ||
                !tetelTabla.Columns.Contains("Áfa"))
            {
                eredmeny.TetelTablaHianyos = true;
                return eredmeny;
            }

            // Deleted rows are left out here, so every later step, including the save loop, sees
            // only live rows.
            eredmeny.MentendoSorok.AddRange(
                tetelTabla.Rows
                    .Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted));

            // The empty case is recorded as an error, but the method does not return. The loop
            // below then does nothing and the method returns with this single message.
            if (eredmeny.MentendoSorok.Count == 0)
                eredmeny.Hibak.Add("Nincs rögzíthető tétel.");

            // Ugyanarra a termékre nem mehet vegyesen terhelt és mentes tétel
            // ugyanazon a bevételezésen.
            Dictionary<int, bool> termekLegutolsoFad =
                new Dictionary<int, bool>();

            // Every failed rule adds its own message, so one row can produce several. Any
            // conversion failure or missing key in the block jumps to the catch below, and the
            // rest of that row's checks are skipped.
            foreach (DataRow tetelSor in eredmeny.MentendoSorok)
            {
                string termekNev = tetelSor.IsNull("Termék")
                    ? "Ismeretlen termék"
                    : tetelSor["Termék"].ToString();

                try
                {
                    int termekId = Convert.ToInt32(tetelSor["termek_id"]);
                    decimal mennyiseg = Convert.ToDecimal(
                        tetelSor["Mennyiség"]);
                    decimal nettoBeszerzesiEgysegar = Convert.ToDecimal(
                        tetelSor["Nettó beszerzési ár"]);
                    decimal afa = Convert.ToDecimal(
                        tetelSor["Áfa"]);
                    bool fad = Convert.ToBoolean(tetelSor["FAD"]);

                    // The dictionary keeps the first FAD flag seen for each product, because a
                    // conflicting row does not overwrite it. Example: three rows for product 7
                    // flagged FAD, normal, normal produce two errors, because each later row is
                    // compared with the stored FAD value.
                    if (termekLegutolsoFad.TryGetValue(
                            termekId,
                            out bool korabbiFad)
                        && korabbiFad != fad)
                    {
                        eredmeny.Hibak.Add(
                            $"{termekNev}: ugyanaz a termék ugyanazon "
                            + "bevételezésen belül nem lehet egyszerre "
                            + "FAD és normál besorolású.");
                    }
                    else
                    {
                        termekLegutolsoFad[termekId] = fad;
                    }

                    // Looks up the product by the primary key of the leltar table. A null result
                    // is passed on both to the FAD check and to the existence check below.
                    DataRow leltarSor = leltarTabla.Rows.Find(termekId);
                    string fadHiba = BevetelezesFadEllenorzo.TetelHiba(
                        leltarSor,
                        fad);
                    if (fadHiba != null)
                        eredmeny.Hibak.Add(
                            fadHiba + " A termék besorolását a jogszabály "
                            + "határozza meg. A bejövő számla ellenőrizendő "
                            + "bizonylat, nem besorolási tekintély. Ne tekintsd "
                            + "automatikusan helyesnek a beszállító "
                            + "FAD-besorolását, és ne igazítsd hozzá ellenőrzés "
                            + "nélkül a terméktörzset. Ha a beszállító "
                            + "hibásan számlázott, kérj tőle módosítást. "
                            + "A véglegesítéshez a tétel és a terméktörzs "
                            + "FAD-jelölésének egyeznie kell.");

                    // A missing product is only recorded here. The save pass relies on this error,
                    // since it dereferences the Find result without a null check.
                    if (leltarSor == null)
                    {
                        eredmeny.Hibak.Add(
                            termekNev + ": a termék már nem található " +
                            "a leltárban.");
                    }
                    else if (!TermekKeszletkezelesKezelo.Keszletkezelt(
                        leltarSor))
                    {
                        eredmeny.Hibak.Add(
                            termekNev + ": nem készletkezelt tétel nem " +
                            "vételezhető be.");
                    }

                    // Zero is always rejected. A negative quantity is allowed only when
                    // BevetelezesNavForras.Ervenyes returns a value for the row. Example: -3 with
                    // a null result is an error, while -3 with a non-null result passes.
                    if (mennyiseg == 0m ||
                        (mennyiseg < 0m &&
                         BevetelezesNavForras.Ervenyes(tetelSor) == null))
                    {
                        eredmeny.Hibak.Add(
                            termekNev + ": a mennyiség legyen pozitív.");
                    }

                    if (nettoBeszerzesiEgysegar < 0m)
                    {
                        eredmeny.Hibak.Add(
                            termekNev + ": a nettó beszerzési ár nem lehet negatív.");
                    }

                    // Quick mode skips the sale price check entirely.
                    string eladasiArHiba = gyors
                        ? null
                        : BevetelezesEladasiArEllenorzo.TetelHiba(
                            tetelSor,
                            leltarSor);
                    if (eladasiArHiba != null)
                    {
                        eredmeny.Hibak.Add(eladasiArHiba);
                    }

                    if (afa < 0m)
                    {
                        eredmeny.Hibak.Add(
                            termekNev + ": az áfa nem lehet negatív.");
                    }
                }
                catch
                {
                    // Conversion failures land here, such as a DBNull quantity or text that cannot
                    // be read as a number.
                    eredmeny.Hibak.Add(
                        termekNev + ": hiányos vagy hibás tételadat.");
                }
            }

            return eredmeny;
        }

        /// <summary>
        /// Full save with every check turned on. It returns true only if the DataSet was changed,
        /// the database save callback ran, and the snapshot scope was finalised.
        /// </summary>
        internal bool BevetelezesRogzitese(
            DataSet adatbazis,
            BevetelezesiMunkalapAdatok adatok,
            BevetelezesMentesCallbackok callbackok)
        {
            return BevetelezesRogziteseMag(adatbazis, adatok, callbackok, gyors: false);
        }

        /// <summary>
        /// The order matters. All checks that can refuse the save run before any row is changed,
        /// and ids are read from the counters before the try block. Only inside the try are rows
        /// written, and any exception there is undone through BevetelezesMentesAllapot. On success
        /// the saved document's id, number and timestamps are written back into adatok.
        /// </summary>
        private bool BevetelezesRogziteseMag(
            DataSet adatbazis,
            BevetelezesiMunkalapAdatok adatok,
            BevetelezesMentesCallbackok callbackok,
            bool gyors)
        {
            if (adatbazis == null || adatok == null)
            {
                callbackok?.UzenetMegjelenitese?.Invoke(
                    "A bevételezés rögzítéséhez hiányoznak az adatok.",
                    "Bevételezés rögzítése",
                    BevetelezesMentesUzenetTipus.Hiba);
                return false;
            }

            // Runs before any table below is looked up, so those lookups see the normalised
            // schema.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            string jarulekosKoltsegHiba = MunkalapUzletiLogika
                .BevetelezesJarulekosKoltsegHiba(adatok);
            if (!string.IsNullOrEmpty(jarulekosKoltsegHiba))
            {
                callbackok?.UzenetMegjelenitese?.Invoke(
                    jarulekosKoltsegHiba,
                    "Bevételezés rögzítése",
                    BevetelezesMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            // Quick mode does not run the header check. It builds a result whose Allapot is
            // Ervenyes instead.
            BevetelezesFejlecEllenorzesEredmeny fejlecEllenorzes = gyors
                ? new BevetelezesFejlecEllenorzesEredmeny
                {
                    Allapot = BevetelezesFejlecAllapot.Ervenyes
                }
                : BevetelezesFejlecEllenorzesKezelo.Ellenoriz(
                    adatbazis,
                    adatok);
            if (!fejlecEllenorzes.TetelFelviheto)
            {
                callbackok?.UzenetMegjelenitese?.Invoke(
                    fejlecEllenorzes.Uzenet,
                    "Bevételezés rögzítése",
                    fejlecEllenorzes.Hiba
                        ? BevetelezesMentesUzenetTipus.Hiba
                        : BevetelezesMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            // Missing values become 0 and DateTime.MinValue here, so the preparation and the row
            // writes work with non-nullable types.
            int beszallitoId = adatok.BeszallitoId ?? 0;
            DateTime befizetesDatuma = adatok.AruBeerkezese ?? DateTime.MinValue;
            DateTime szamlaKelte = adatok.SzamlaKelte ?? DateTime.MinValue;
            string szamlaszam = adatok.Szamlaszam;
            DataTable tetelTabla = adatok.TetelTabla;

            DataTable bevetelezesTabla = adatbazis.Tables["bevetelezesek"];
            DataTable bevetelezesTetelekTabla = adatbazis.Tables["bevetelezes_tetelek"];
            DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
            DataTable leltarTabla = adatbazis.Tables["leltar"];
            DataTable beszallitoTabla = adatbazis.Tables["beszallitok"];
            DataTable idSzamlalokTabla = adatbazis.Tables["id_szamlalok"];

            BevetelezesRogzitesElokeszitesEredmeny elokeszites =
                RogzitesElokesziteseMag(
                    adatbazis,
                    beszallitoId,
                    szamlaszam,
                    tetelTabla,
                    gyors);

            // The preparation returns as soon as it sets one of these flags, so at most one of
            // them is set. If none is set, the only remaining reason is the collected Hibak list,
            // which is shown joined line by line.
            if (!elokeszites.Sikeres)
            {
                if (elokeszites.HianyzoAdatbazisTabla)
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "Hiányzik a bevételezés mentéséhez szükséges adatbázistábla.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Hiba);
                    return false;
                }

                if (elokeszites.SzamlaszamHianyos)
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "A számlaszám megadása kötelező.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Figyelmeztetes);
                    return false;
                }

                if (elokeszites.BeszallitoHianyzik)
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "A kiválasztott beszállító már nem található.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Figyelmeztetes);
                    return false;
                }

                if (elokeszites.TetelTablaHianyos)
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "A bevételezési munkalap tételtáblája hiányos.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Hiba);
                    return false;
                }

                callbackok.UzenetMegjelenitese.Invoke(
                    "A bevételezés mentése nem történt meg:\r\n\r\n" +
                    string.Join("\r\n", elokeszites.Hibak),
                    "Bevételezés rögzítése",
                    BevetelezesMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            if (bevetelezesTetelekTabla == null)
            {
                callbackok.UzenetMegjelenitese.Invoke(
                    "Hiányzik a bevételezés tételeinek adatbázistáblája.",
                    "Bevételezés rögzítése",
                    BevetelezesMentesUzenetTipus.Hiba);
                return false;
            }

            // Quick mode skips the invoice total check and uses an approved result instead.
            BevetelezesSzamlaEllenorzes szamlaEllenorzes = gyors
                ? new BevetelezesSzamlaEllenorzes(true, "", null)
                : BevetelezesSzamlaEllenorzo.Ellenoriz(
                    adatok,
                    leltarTabla);
            if (!szamlaEllenorzes.Engedelyezett)
            {
                callbackok?.UzenetMegjelenitese?.Invoke(
                    szamlaEllenorzes.Uzenet,
                    "Bevételezés végösszeg-ellenőrzése",
                    BevetelezesMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            string tisztitottSzamlaszam = elokeszites.TisztitottSzamlaszam;
            List<DataRow> tetelek = elokeszites.MentendoSorok;
            // Whether BevetelezesId is present decides between creating a new header and editing
            // an existing one.
            bool ujBevetelezes = !adatok.BevetelezesId.HasValue;
            bool javitas = false;
            DateTime? korabbiLezarva = null;
            DateTime? korabbiKeszlethatasIdopont = null;
            List<BevetelezesTranzakcioTetel> lezartTetelek =
                new List<BevetelezesTranzakcioTetel>();
            DataRow? bevetelezesSor = null;
            // One timestamp is used for creation, modification, closing, the document number and
            // the save state, so all of them match.
            DateTime mentesIdopont = DateTime.Now;
            int bevetelezesId;

            if (!ujBevetelezes)
            {
                bevetelezesId = adatok.BevetelezesId!.Value;
                bevetelezesSor = bevetelezesTabla.Rows.Find(bevetelezesId);
                if (bevetelezesSor == null)
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "A bevételezés már nem található.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Figyelmeztetes);
                    return false;
                }

                // A correction means editing a document whose lezart flag is already true. Its
                // earlier stock effect must then be reversed before the new one is applied.
                javitas = !bevetelezesSor.IsNull("lezart") &&
                          Convert.ToBoolean(bevetelezesSor["lezart"]);
                korabbiLezarva = bevetelezesSor.IsNull("lezarva")
                    ? (DateTime?)null
                    : Convert.ToDateTime(bevetelezesSor["lezarva"]);
                // ErvenyesDatum treats DateTime.MinValue as missing. The reversal is dated with
                // only the date part of the original arrival.
                DateTime? korabbiAruBeerkezese = ErvenyesDatum(
                    bevetelezesSor,
                    "aru_beerkezese");
                korabbiKeszlethatasIdopont = korabbiAruBeerkezese?.Date;

                // Érvénytelenített bizonylat egyáltalán nem szerkeszthető.
                if (bevetelezesSor.Table.Columns.Contains("ervenytelenitve") &&
                    !bevetelezesSor.IsNull("ervenytelenitve") &&
                    Convert.ToBoolean(bevetelezesSor["ervenytelenitve"]))
                {
                    callbackok.UzenetMegjelenitese.Invoke(
                        "Érvénytelenített bevételezés nem javítható.",
                        "Bevételezés rögzítése",
                        BevetelezesMentesUzenetTipus.Figyelmeztetes);
                    return false;
                }

                if (javitas)
                {
                    // Without an arrival date, the fallbacks are tried in order: the idopont of
                    // the newest linked transaction, then the header's letrehozva value, then the
                    // current save time. The user is warned, but the save goes on.
                    if (!korabbiKeszlethatasIdopont.HasValue)
                    {
                        DateTime tranzakciosIdopont = KeresKorabbiKeszlethatasIdopontot(
                            tranzakciokTabla,
                            bevetelezesId)
                            ?? ErvenyesDatum(bevetelezesSor, "letrehozva")
                            ?? mentesIdopont;
                        korabbiKeszlethatasIdopont = tranzakciosIdopont;
                        callbackok.UzenetMegjelenitese.Invoke(
                            "A lezárt bevételezés eredeti áru-beérkezési dátuma " +
                            "hiányzott. A korábbi készlethatás visszavonásához a " +
                            "rendelkezésre álló történeti időpontot használjuk; " +
                            "a javítás folytatható.",
                            "Bevételezés javítása",
                            BevetelezesMentesUzenetTipus.Figyelmeztetes);
                    }

                    // The earlier stock effect is rebuilt from the transaction history. Each
                    // returned item is later reversed with the opposite of its Mennyiseg.
                    lezartTetelek = BevetelezesTranzakcioKezelo
                        .KeszitAktualisTeteleket(
                            tranzakciokTabla,
                            bevetelezesId);

                    // An empty list, or an item with zero quantity, means the earlier effect
                    // cannot be rebuilt, so the correction is refused before anything changes.
                    if (lezartTetelek.Count == 0 ||
                        lezartTetelek.Any(tetel => tetel.Mennyiseg == 0m))
                    {
                        callbackok.UzenetMegjelenitese.Invoke(
                            "A lezárt bevételezés korábbi készletmozgása nem állítható elő biztonságosan, " +
                            "ezért a javítás nem menthető.",
                            "Bevételezés javítása",
                            BevetelezesMentesUzenetTipus.Hiba);
                        return false;
                    }

                    // Checked in advance because the reversal loop dereferences the Find result
                    // with the null-forgiving operator.
                    BevetelezesTranzakcioTetel? hianyzoTermekTetel = lezartTetelek
                        .FirstOrDefault(tetel => leltarTabla.Rows.Find(tetel.TermekId) == null);
                    if (hianyzoTermekTetel != null)
                    {
                        callbackok.UzenetMegjelenitese.Invoke(
                            "A korábbi bevételezés egyik terméke már nem található a leltárban: " +
                            hianyzoTermekTetel.TermekNev,
                            "Bevételezés javítása",
                            BevetelezesMentesUzenetTipus.Hiba);
                        return false;
                    }
                }
            }
            else
            {
                // Only reads the next header id here. The counter is advanced inside the try
                // block, where a failure can still be undone.
                bevetelezesId = IdSzamlaloKezelo
                    .KovetkezoId(
                        idSzamlalokTabla,
                        "bevetelezes_id",
                        bevetelezesTabla,
                        "bevetelezes_id");
            }

            // The first transaction id is taken for both new and existing documents. The loops
            // below use consecutive ids from this value.
            int tranzakcioId = IdSzamlaloKezelo
                .KovetkezoId(
                    idSzamlalokTabla,
                    "tranzakcio_id",
                    tranzakciokTabla,
                    "tranzakcio_id");

            // Built before the try block so the catch can pass it to the rollback. It receives the
            // counter, header and item tables, the document id, the save time and the active
            // inventory campaign row found by KeszletKorrekcioKezelo.
            BevetelezesMentesAllapot mentesAllapot =
                new BevetelezesMentesAllapot(
                    idSzamlalokTabla,
                    bevetelezesTabla,
                    bevetelezesTetelekTabla,
                    bevetelezesId,
                    mentesIdopont,
                    KeszletKorrekcioKezelo.AktivLeltarkampanySorKeresese(adatbazis));

            try
            {
                using BizonylatPillanatkepScope db = new BizonylatPillanatkepScope(adatbazis);

                // Only a new document advances the header counter, takes a BEV document number and
                // sets letrehozva. An existing header keeps its values.
                if (ujBevetelezes)
                {
                    IdSzamlaloKezelo
                        .BeallitKovetkezoId(
                            idSzamlalokTabla,
                            "bevetelezes_id",
                            bevetelezesId + 1);

                    bevetelezesSor = bevetelezesTabla.NewRow();
                    bevetelezesSor["bevetelezes_id"] = bevetelezesId;
                    RogzitoSzemelyKezelo.Rair(bevetelezesSor);
                    bevetelezesSor["bizonylatszam"] =
                        BizonylatSorszamKezelo.FoglalKovetkezo(
                            idSzamlalokTabla,
                            bevetelezesTabla,
                            "bevetelezes_sorszam",
                            "BEV",
                            mentesIdopont,
                            "bizonylatszam");
                    bevetelezesSor["letrehozva"] = mentesIdopont;
                    bevetelezesTabla.Rows.Add(bevetelezesSor);
                }

                // bevetelezesSor is not null here: a new header was just created, and an existing
                // one was confirmed above. Quick mode with no supplier stores DBNull rather than
                // 0.
                bevetelezesSor!["beszallito_id"] = gyors && !adatok.BeszallitoId.HasValue
                    ? DBNull.Value
                    : beszallitoId;
                bevetelezesSor["szamla_szam"] = gyors
                    ? DBNull.Value
                    : tisztitottSzamlaszam;
                // Only the date part is stored. A missing arrival date has already become
                // DateTime.MinValue.
                bevetelezesSor["aru_beerkezese"] =
                    befizetesDatuma.Date;
                bevetelezesSor["szamla_kelte"] =
                    szamlaKelte.Date;
                BevetelezesJarulekosKoltsegKezelo.Ir(
                    bevetelezesSor!,
                    adatok.JarulekosKoltsegek);
                adatok.SzamlaVegosszegek.Ir(bevetelezesSor);
                bevetelezesSor["megjegyzes"] = "";
                bevetelezesSor["modositva"] = mentesIdopont;
                // Every save leaves the document closed. A correction keeps the original lezarva
                // time when there is one, so only modositva changes.
                bevetelezesSor["lezart"] = true;
                bevetelezesSor["lezarva"] = javitas && korabbiLezarva.HasValue
                    ? korabbiLezarva.Value
                    : mentesIdopont;

                // ToList collects the matching rows first, because calling Delete while
                // enumerating the Rows collection can change that collection. Rows already marked
                // Deleted are skipped.
                foreach (DataRow soroltTetel in bevetelezesTetelekTabla.Rows
                    .Cast<DataRow>()
                    .Where(sor =>
                        sor.RowState != DataRowState.Deleted &&
                        !sor.IsNull("bevetelezes_id") &&
                        Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
                    .ToList())
                    soroltTetel.Delete();

                int kovetkezoTranzakcioId = tranzakcioId;

                // The reversal subtracts each earlier quantity from stock and adds a negative
                // transaction dated at the earlier stock-effect time. Example: an earlier item of
                // 5 units with stock 20 gives 15 and a -5 transaction. A new item of 6 for the
                // same product then gives 21 and a +6 transaction.
                if (javitas && korabbiKeszlethatasIdopont.HasValue)
                {
                    foreach (BevetelezesTranzakcioTetel korabbiTetel in lezartTetelek)
                    {
                        DataRow leltarSor = leltarTabla.Rows.Find(korabbiTetel.TermekId)!;
                        // The snapshot is taken before the first change to this row, so rollback
                        // can restore the pre-save quantity.
                        RogzitTermekAllapototHaSzukseges(mentesAllapot, leltarSor);
                        leltarSor["mennyi"] = Convert.ToDecimal(leltarSor["mennyi"]) - korabbiTetel.Mennyiseg;

                        HozzaadBevetelezesiTranzakciot(
                            tranzakciokTabla,
                            mentesAllapot,
                            kovetkezoTranzakcioId,
                            bevetelezesId,
                            korabbiKeszlethatasIdopont.Value,
                            korabbiTetel.TermekId,
                            korabbiTetel.TermekNev,
                            -korabbiTetel.Mennyiseg,
                            korabbiTetel.Me,
                            korabbiTetel.Afa,
                            korabbiTetel.AfaJelleg,
                            korabbiTetel.NettoBeszerzesiEgysegar,
                            "Lezárt bevételezés javítása – korábbi tétel visszavonása",
                            korabbiTetel.Csomag is null
                                ? null
                                : korabbiTetel.Csomag with
                                  { Mennyiseg = -korabbiTetel.Csomag.Mennyiseg });

                        kovetkezoTranzakcioId++;
                    }
                }

                // Values are read again from the same rows that were validated, so the
                // preparation's checks still apply. The Find result cannot be null here, because a
                // missing product would have stopped the save during preparation.
                foreach (DataRow tetelSor in tetelek)
                {
                    int termekId = Convert.ToInt32(
                        tetelSor["termek_id"]);
                    decimal mennyiseg = Convert.ToDecimal(
                        tetelSor["Mennyiség"]);
                    decimal nettoBeszerzesiEgysegar = Convert.ToDecimal(
                        tetelSor["Nettó beszerzési ár"]);
                    decimal afa = Convert.ToDecimal(
                        tetelSor["Áfa"]);
                    bool fad = Convert.ToBoolean(tetelSor["FAD"]);

                    DataRow leltarSor = leltarTabla.Rows.Find(termekId)!;

                    RogzitTermekAllapototHaSzukseges(
                        mentesAllapot,
                        leltarSor);

                    leltarSor["mennyi"] =
                        Convert.ToDecimal(leltarSor["mennyi"]) +
                        mennyiseg;

                    // The column is optional. The product's sale price is updated only when the
                    // column exists and has a value.
                    if (tetelSor.Table.Columns.Contains("Új bruttó eladási ár")
                        && !tetelSor.IsNull("Új bruttó eladási ár"))
                    {
                        leltarSor["ar"] = Convert.ToDecimal(
                            tetelSor["Új bruttó eladási ár"]);
                    }

                    // New items are dated with the arrival date. On a correction they are also
                    // marked in megjegyzes, so they can be told apart from the reversal rows.
                    HozzaadBevetelezesiTranzakciot(
                        tranzakciokTabla,
                        mentesAllapot,
                        kovetkezoTranzakcioId,
                        bevetelezesId,
                        befizetesDatuma.Date,
                        termekId,
                        tetelSor["Termék"] == null
                            ? ""
                            : tetelSor["Termék"].ToString(),
                        mennyiseg,
                        leltarSor.IsNull("me")
                            ? ""
                            : leltarSor["me"].ToString(),
                        afa,
                        fad ? "FAD" : "",
                        nettoBeszerzesiEgysegar,
                        javitas ? "Lezárt bevételezés javítása" : "",
                        BevetelezesCsomagAdatok.Olvas(tetelSor));

                    kovetkezoTranzakcioId++;
                }

                // Stores the first unused id. Example: starting at 100 with two reversals and
                // three new items uses 100 to 104, so the counter becomes 105.
                IdSzamlaloKezelo
                    .BeallitKovetkezoId(
                        idSzamlalokTabla,
                        "tranzakcio_id",
                        kovetkezoTranzakcioId);

                // Snapshots exist only for products whose stock was changed. Distinct makes each
                // purchase price cache refresh run once per product, even when a product was both
                // reversed and booked again.
                foreach (int leltarId in mentesAllapot.EredetiTermekAllapotok
                    .Select(allapot =>
                        Convert.ToInt32(allapot.Sor["azonosito"]))
                    .Distinct())
                {
                    BeszerzesiArCacheKezelo.Frissit(
                        adatbazis,
                        leltarId);
                }

                decimal? bruttoOsszesen =
                    MunkalapUzletiLogika.OsszesitBevetelezest(adatok).BruttoOsszesen;
                // The query is deferred, so it runs when RogzitBizonylatot enumerates it, over the
                // live item rows of the worksheet.
                IEnumerable<BevetelezesNavForras> navForrasok = adatok.TetelTabla.AsEnumerable()
                    .Where(sor => sor.RowState != DataRowState.Deleted)
                    .Select(BevetelezesNavForras.Ervenyes)
                    .Where(f => f != null);

                db.RogzitBizonylatot(
                    bevetelezesSor,
                    "bevetelezes",
                    bevetelezesId,
                    null,
                    null,
                    bruttoOsszesen,
                    navForrasok,
                    adatok.JarulekosKoltsegek);
                // The database save callback runs before Veglegesit. If it throws, the catch still
                // undoes the in-memory changes.
                callbackok.AdatbazisMentese.Invoke();
                db.Veglegesit();
            }
            catch (Exception hiba)
            {
                // The rollback runs first, so the refresh callback and the message both see the
                // DataSet as it was before the save.
                VisszagorgetSikertelenBevetelezesMentest(mentesAllapot);
                callbackok.SikertelenMentesUtanFrissites.Invoke();
                callbackok.UzenetMegjelenitese.Invoke(
                    "A bevételezés mentése nem történt meg:\r\n\r\n" +
                    hiba.Message,
                    "Mentési hiba",
                    BevetelezesMentesUzenetTipus.Hiba);
                return false;
            }

            // Writing back the id makes a later save of the same worksheet edit this document
            // instead of creating a new one.
            adatok.BevetelezesId = bevetelezesId;
            adatok.Bizonylatszam = bevetelezesSor["bizonylatszam"]?.ToString() ?? "";
            adatok.Letrehozva = bevetelezesSor.IsNull("letrehozva") ? null : Convert.ToDateTime(bevetelezesSor["letrehozva"]);
            adatok.Modositva = mentesIdopont;
            adatok.Lezart = true;
            adatok.Lezarva = bevetelezesSor.IsNull("lezarva") ? null : Convert.ToDateTime(bevetelezesSor["lezarva"]);

            callbackok.SikeresMentesUtanFrissites.Invoke();

            return true;
        }

        /// <summary>
        /// Snapshots a product row only the first time it is touched, compared by reference. A row
        /// changed twice, by the reversal and then a new item, therefore keeps its original
        /// pre-save state.
        /// </summary>
        private static void RogzitTermekAllapototHaSzukseges(
            BevetelezesMentesAllapot? mentesAllapot,
            DataRow leltarSor)
        {
            if (mentesAllapot == null || leltarSor == null || mentesAllapot.EredetiTermekAllapotok
                .Any(eredetiAllapot => ReferenceEquals(eredetiAllapot.Sor, leltarSor)))
            {
                return;
            }

            mentesAllapot.EredetiTermekAllapotok.Add(
                DataRowAllapotKezelo.Rogzit(leltarSor));
        }

        /// <summary>
        /// Builds one stock transaction linked to the document. The sale-side price columns are
        /// left DBNull, and afa_jelleg is written only when that column exists. Every row added is
        /// recorded in UjTranzakcioSorok, so a failed save can remove it.
        /// </summary>
        private static void HozzaadBevetelezesiTranzakciot(
            DataTable tranzakciokTabla,
            BevetelezesMentesAllapot mentesAllapot,
            int tranzakcioId,
            int bevetelezesId,
            DateTime idopont,
            int termekId,
            string termekNev,
            decimal keszletvaltozas,
            string me,
            decimal afa,
            string afaJelleg,
            decimal nettoBeszerzesiEgysegar,
            string megjegyzes,
            BevetelezesCsomagAdatok? csomag)
        {
            DataRow tranzakciokSor = tranzakciokTabla.NewRow();
            tranzakciokSor["tranzakcio_id"] = tranzakcioId;
            tranzakciokSor["kapcsolt_tipus"] = "bevetelezes";
            tranzakciokSor["kapcsolt_id"] = bevetelezesId;
            tranzakciokSor["idopont"] = idopont;
            tranzakciokSor["termek_id"] = termekId;
            tranzakciokSor["termek_nev"] = termekNev ?? "";
            tranzakciokSor["keszletvaltozas"] = keszletvaltozas;
            tranzakciokSor["me"] = me ?? "";
            tranzakciokSor["afa"] = afa;
            if (tranzakciokTabla.Columns.Contains("afa_jelleg"))
                tranzakciokSor["afa_jelleg"] = AfaJellegKezelo.Normalizal(afaJelleg);
            tranzakciokSor["netto_egysegar"] = DBNull.Value;
            tranzakciokSor["netto_beszerzesi_egysegar"] =
                nettoBeszerzesiEgysegar;
            tranzakciokSor["brutto_egysegar"] = DBNull.Value;
            tranzakciokSor["megjegyzes"] = megjegyzes ?? "";
            tranzakciokSor["elviteli_rendezes"] = "";
            BevetelezesCsomagAdatok.Ir(tranzakciokSor, csomag);

            tranzakciokTabla.Rows.Add(tranzakciokSor);
            mentesAllapot.UjTranzakcioSorok.Add(tranzakciokSor);
        }

        /// <summary>
        /// Returns null when the row, its table or the column is missing, when the value is DBNull,
        /// and when it equals DateTime.MinValue, so that value is never used as a real date.
        /// </summary>
        private static DateTime? ErvenyesDatum(DataRow sor, string oszlopNev)
        {
            if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
            {
                return null;
            }

            DateTime datum = Convert.ToDateTime(sor[oszlopNev]);
            return datum == DateTime.MinValue ? null : datum;
        }

        /// <summary>
        /// Among the linked transactions with a usable time, the one with the highest tranzakcio_id
        /// wins. The type match ignores case, and a row without an id sorts as int.MinValue, so it
        /// is chosen only when it is the only candidate.
        /// </summary>
        private static DateTime? KeresKorabbiKeszlethatasIdopontot(DataTable? tranzakciokTabla, int bevetelezesId)
        {
            if (tranzakciokTabla == null)
            {
                return null;
            }

            DataRow? eredetiTranzakcio = tranzakciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted &&
                              !sor.IsNull("kapcsolt_tipus") &&
                              string.Equals(Convert.ToString(sor["kapcsolt_tipus"]), "bevetelezes", StringComparison.OrdinalIgnoreCase) &&
                              !sor.IsNull("kapcsolt_id") &&
                              Convert.ToInt32(sor["kapcsolt_id"]) == bevetelezesId &&
                              !sor.IsNull("idopont") &&
                              Convert.ToDateTime(sor["idopont"]) != DateTime.MinValue)
                .OrderByDescending(sor => sor.IsNull("tranzakcio_id")
                    ? int.MinValue
                    : Convert.ToInt32(sor["tranzakcio_id"]))
                .FirstOrDefault();

            return eredetiTranzakcio == null
                ? (DateTime?)null
                : Convert.ToDateTime(eredetiTranzakcio["idopont"]);
        }

        /// <summary>
        /// Undoes a failed save in a fixed order. It removes the new transactions, restores the
        /// set-aside item rows and the header, then the product rows, and finally the inventory
        /// campaign row and the three counter states. It works only from what the state object
        /// holds.
        /// </summary>
        internal void VisszagorgetSikertelenBevetelezesMentest(BevetelezesMentesAllapot allapot)
        {
            foreach (DataRow ujTranzakcioSor in allapot.UjTranzakcioSorok)
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(ujTranzakcioSor);
            }

            foreach (DataRowAllapotPillanatkep korabbiTetelAllapot
                in allapot.FelretettTetelAllapotok)
            {
                DataRowAllapotKezelo.Visszaallit(korabbiTetelAllapot);
            }

            DataRowAllapotKezelo.Visszaallit(allapot.FejlecAllapot);

            foreach (DataRowAllapotPillanatkep eredetiTermekAllapot
                in allapot.EredetiTermekAllapotok)
            {
                DataRowAllapotKezelo.Visszaallit(
                    eredetiTermekAllapot);
            }

            DataRowAllapotKezelo.Visszaallit(
                allapot.AktivLeltarkampanyAllapot);
            DataRowAllapotKezelo.Visszaallit(
                allapot.BevetelezesIdAllapot);
            DataRowAllapotKezelo.Visszaallit(
                allapot.TranzakcioIdAllapot);
            DataRowAllapotKezelo.Visszaallit(
                allapot.BevetelezesSorszamAllapot);
        }

        /// <summary>
        /// Takes the quick path only for a new document: no Excel import, exactly one row in the
        /// item table, both dates equal to DateTime.Today (midnight of the current day), and either
        /// no supplier or one listed by GyorsBevetelezesKezelo.Beszallitok. Any other input throws
        /// instead of returning false.
        /// </summary>
        internal bool GyorsBevetelezesRogzitese(
            DataSet adatbazis,
            BevetelezesiMunkalapAdatok adatok,
            BevetelezesMentesCallbackok callbackok)
        {
            if (adatok is not null
                && !adatok.BevetelezesId.HasValue
                && adatok.ExcelImportAllapot is null
                && adatok.TetelTabla?.Rows.Count == 1
                && adatok.AruBeerkezese == DateTime.Today
                && adatok.SzamlaKelte == DateTime.Today
                && (!adatok.BeszallitoId.HasValue
                    || GyorsBevetelezesKezelo.Beszallitok(adatbazis).Any(
                        s => s.Id == adatok.BeszallitoId)))
            {
                return BevetelezesRogziteseMag(
                    adatbazis,
                    adatok,
                    callbackok,
                    gyors: true);
            }

            throw new InvalidOperationException(
                "A gyors bevételezés csak új, egytételes bevitel lehet mai dátummal.");
        }
    }
}
