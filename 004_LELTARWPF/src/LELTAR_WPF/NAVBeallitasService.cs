/*
 * Saves a goods-receipt worksheet as an open receipt in a DataSet, discards such an open receipt,
 * and copies new gross sale prices from receipt items onto product rows. Felretesz first validates
 * its inputs and snapshots the id counters, the header row and the existing item rows. It then
 * rewrites the header, replaces every item row and calls the caller's save delegate. An exception
 * from those writes or from the save restores each snapshot and comes back as a failed result
 * instead of propagating. Felretesz and the static PotolHianyzoNavEladasiArakat share the
 * price-adoption step; PotolHianyzoNavEladasiArakat fills only products that have no price yet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF
{
    /// <summary>
    /// Holds no fields, so all state comes from the method parameters and one instance can serve
    /// repeated calls.
    /// </summary>
    internal sealed class BevetelezesFelretetelKezelo
    {
        /// <summary>
        /// Every checked problem returns a failure result instead of throwing. On success the saved
        /// id, document number and timestamps go back into adatok, together with copies of the
        /// header values, so they become the new saved baseline. eladasiArakAtvetele also pushes
        /// the items' new gross sale prices onto the "leltar" table.
        /// </summary>
        internal BevetelezesFelretetelEredmeny Felretesz(
            DataSet adatbazis,
            BevetelezesiMunkalapAdatok adatok,
            Action adatbazisMentese,
            bool eladasiArakAtvetele = false)
        {
            // Missing inputs set Hiba to true, which marks a technical problem rather than a
            // business-rule rejection like the ones below.
            if (adatbazis == null || adatok == null)
            {
                return Hibas("A bevételezés félretételéhez hiányoznak az adatok.", true);
            }

            if (adatbazisMentese == null)
            {
                return Hibas("A bevételezés félretételéhez hiányzik az adatbázismentési művelet.", true);
            }

            // Business checks run before any table is touched, so a rejection here leaves the
            // DataSet as it was.
            string jarulekosHiba = MunkalapUzletiLogika.BevetelezesJarulekosKoltsegHiba(adatok);
            if (!string.IsNullOrEmpty(jarulekosHiba))
            {
                return Hibas(jarulekosHiba);
            }
            if (!string.IsNullOrEmpty(adatok.SzamlaVegosszegBeviteliHiba))
            {
                return Hibas(adatok.SzamlaVegosszegBeviteliHiba);
            }

            // The schema is normalized before the four tables are looked up by name, so the
            // lookups and column names below resolve against the normalized layout.
            LELTAR.Shared.AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
            DataTable bevetelezesekTabla = adatbazis.Tables["bevetelezesek"];
            DataTable bevetelezesTetelTabla = adatbazis.Tables["bevetelezes_tetelek"];
            DataTable beszallitokTabla = adatbazis.Tables["beszallitok"];
            DataTable idSzamlalok = adatbazis.Tables["id_szamlalok"];

            if (bevetelezesekTabla == null || bevetelezesTetelTabla == null || beszallitokTabla == null || idSzamlalok == null)
            {
                return Hibas("Hiányzik a félretett bevételezés mentéséhez szükséges adatbázistábla.", true);
            }

            // The header collision check runs only for a receipt that has never been saved;
            // re-saving an existing one skips it.
            if (!adatok.BevetelezesId.HasValue)
            {
                BevetelezesFejlecEllenorzesEredmeny fejlecEllenorzes =
                    BevetelezesFejlecEllenorzesKezelo.Ellenoriz(adatbazis, adatok);
                if (fejlecEllenorzes.Utkozes)
                {
                    return Hibas(fejlecEllenorzes.Uzenet);
                }
            }

            // Rows the user deleted in the worksheet are left out, and a null worksheet table
            // saves the receipt with no items.
            List<DataRow> mentendoTetelek = adatok.TetelTabla == null
                ? new List<DataRow>()
                : adatok.TetelTabla.Rows.Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted)
                    .ToList();
            // One timestamp feeds the document-number counter key, the creation time and the
            // modification time, so all of them agree.
            DateTime mentesIdeje = DateTime.Now;
            // The counter rows are snapshotted by key before any write, so the catch block can put
            // the id and document-number counters back as they were.
            LELTAR.Shared.KulcsosDataRowAllapotPillanatkep idSzamlaloAllapot =
                LELTAR.Shared.DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalok, "bevetelezes_id");
            LELTAR.Shared.KulcsosDataRowAllapotPillanatkep bevetelezesTetelIdSzamlaloAllapot =
                LELTAR.Shared.DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalok, "bevetelezes_tetel_id");
            LELTAR.Shared.KulcsosDataRowAllapotPillanatkep sorszamSzamlaloAllapot =
                LELTAR.Shared.DataRowAllapotKezelo.RogzitKulcsosSort(
                    idSzamlalok,
                    LELTAR.Shared.BizonylatSorszamKezelo.SzamlaloKulcs("bevetelezes_sorszam", mentesIdeje));

            bool ujBevetelezes = !adatok.BevetelezesId.HasValue;
            int bevetelezesId;
            DataRow bevetelezesSor;
            // A new receipt only reserves its id here; its row is created inside the try, so a
            // failure before that point adds no row.
            if (ujBevetelezes)
            {
                bevetelezesId = LELTAR.Shared.IdSzamlaloKezelo.KovetkezoId(
                    idSzamlalok,
                    "bevetelezes_id",
                    bevetelezesekTabla,
                    "bevetelezes_id");
                bevetelezesSor = null;
            }
            else
            {
                bevetelezesId = adatok.BevetelezesId.Value;
                // Find uses the table's primary key. A receipt that no longer exists, or one
                // already closed, is rejected before anything changes.
                bevetelezesSor = bevetelezesekTabla.Rows.Find(bevetelezesId);
                if (bevetelezesSor == null)
                {
                    return Hibas("A félretett bevételezés már nem található.");
                }
                if (!bevetelezesSor.IsNull("lezart") && Convert.ToBoolean(bevetelezesSor["lezart"]))
                {
                    return Hibas("Ez a bevételezés már lezárt, ezért nem módosítható.");
                }
            }

            // The header is snapshotted by key, and each live item row of this receipt is
            // snapshotted too, so the rollback can restore them.
            LELTAR.Shared.KulcsosDataRowAllapotPillanatkep bevetelezesSorAllapot =
                LELTAR.Shared.DataRowAllapotKezelo.RogzitKulcsosSort(bevetelezesekTabla, bevetelezesId);
            List<LELTAR.Shared.DataRowAllapotPillanatkep> eredetiTetelAllapotok =
                BevetelezesTetelAllapotokRogzitese(bevetelezesTetelTabla, bevetelezesId);
            // szavatosagiUjSorok collects every item row added below; the rollback removes exactly
            // these rows, and price adoption reads them.
            List<DataRow> szavatosagiUjSorok = new List<DataRow>();
            List<LELTAR.Shared.DataRowAllapotPillanatkep> erintettTermekAllapotok =
                new List<LELTAR.Shared.DataRowAllapotPillanatkep>();
            string excelImportJson = null;

            try
            {
                if (ujBevetelezes)
                {
                    bevetelezesSor = bevetelezesekTabla.NewRow();
                    bevetelezesSor["bevetelezes_id"] = bevetelezesId;
                    RogzitoSzemelyKezelo.Rair(bevetelezesSor);
                    bevetelezesSor["bizonylatszam"] = LELTAR.Shared.BizonylatSorszamKezelo.FoglalKovetkezo(
                        idSzamlalok,
                        bevetelezesekTabla,
                        "bevetelezes_sorszam",
                        "BEV",
                        mentesIdeje,
                        "bizonylatszam");
                    bevetelezesSor["letrehozva"] = mentesIdeje;
                    bevetelezesekTabla.Rows.Add(bevetelezesSor);

                    // The id counter advances right after the row is added, for example id 41
                    // leaves the counter at 42.
                    LELTAR.Shared.IdSzamlaloKezelo.BeallitKovetkezoId(
                        idSzamlalok,
                        "bevetelezes_id",
                        bevetelezesId + 1);
                }
                // These header fields are overwritten for both new and existing receipts.
                bevetelezesSor["beszallito_id"] =
                    adatok.BeszallitoId.HasValue ? adatok.BeszallitoId.Value : (object)DBNull.Value;
                // A missing date is stored as DateTime.MinValue rather than DBNull, and a present
                // value keeps only its date part.
                bevetelezesSor["aru_beerkezese"] =
                    adatok.AruBeerkezese.HasValue ? adatok.AruBeerkezese.Value.Date : DateTime.MinValue;
                bevetelezesSor["szamla_kelte"] =
                    adatok.SzamlaKelte.HasValue ? adatok.SzamlaKelte.Value.Date : DateTime.MinValue;
                bevetelezesSor["szamla_szam"] = adatok.Szamlaszam?.Trim() ?? "";
                LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Ir(
                    bevetelezesSor,
                    adatok.JarulekosKoltsegek);
                adatok.SzamlaVegosszegek.Ir(bevetelezesSor);
                // Every re-save clears the note and marks the receipt open with no close time.
                bevetelezesSor["megjegyzes"] = "";
                bevetelezesSor["modositva"] = mentesIdeje;
                bevetelezesSor["lezart"] = false;
                bevetelezesSor["lezarva"] = DBNull.Value;
                // The serialized import state is kept in a local so it can be copied into adatok
                // after a successful save.
                excelImportJson = adatok.ExcelImportAllapot != null
                    ? ExcelBevetelezesImportAllapotSzerializalo.Szerializal(adatok.ExcelImportAllapot)
                    : null;
                bevetelezesSor["excel_import_allapot_json"] =
                    excelImportJson != null ? (object)excelImportJson : DBNull.Value;

                // Existing items are replaced wholesale: all live rows of this receipt are
                // collected and deleted, then the worksheet rows are inserted again with fresh
                // ids.
                DataRow[] regiTetelek = bevetelezesTetelTabla.Rows.Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted
                        && !sor.IsNull("bevetelezes_id")
                        && Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
                    .ToArray();
                // The old items' proposed prices are read before Delete, because the current
                // values of a deleted DataRow can no longer be read. ToLookup materializes them
                // immediately.
                ILookup<int, decimal> regiEladasiArak = eladasiArakAtvetele
                    ? EladasiArakTermekenkent(regiTetelek)
                    : null;
                foreach (DataRow regiTetel in regiTetelek)
                {
                    regiTetel.Delete();
                }

                // Item ids run consecutively from the counter's next value. With next id 50 and
                // three worksheet rows the items get 50, 51 and 52 and the counter becomes 53;
                // with no rows it is written back as 50.
                int bevetelezesTetelId = LELTAR.Shared.IdSzamlaloKezelo.KovetkezoId(
                    idSzamlalok,
                    "bevetelezes_tetel_id",
                    bevetelezesTetelTabla,
                    "bevetelezes_tetel_id");
                foreach (DataRow tetel in mentendoTetelek)
                {
                    DataRow ujTetel = bevetelezesTetelTabla.NewRow();
                    ujTetel["bevetelezes_tetel_id"] = bevetelezesTetelId;
                    ujTetel["bevetelezes_id"] = bevetelezesId;
                    // Any conversion failure in this loop lands in the catch block and rolls back
                    // the whole save.
                    ujTetel["termek_id"] = Convert.ToInt32(tetel["termek_id"]);
                    ujTetel["termek_nev"] = tetel.IsNull("Termék") ? "" : tetel["Termék"].ToString();
                    // Optional columns go through ErtekVagyDbNull, so a worksheet table lacking
                    // one of them stores DBNull instead of throwing.
                    ujTetel["mennyiseg"] = ErtekVagyDbNull(tetel, "Mennyiség");
                    ujTetel["netto_beszerzesi_egysegar"] = ErtekVagyDbNull(tetel, "Nettó beszerzési ár");
                    ujTetel["afa"] = ErtekVagyDbNull(tetel, "Áfa");
                    // afa_jelleg holds "FAD" when the worksheet flag is true and an empty string
                    // otherwise.
                    ujTetel["afa_jelleg"] = Convert.ToBoolean(tetel["FAD"]) ? "FAD" : "";
                    ujTetel["korabbi_netto_beszerzesi_egysegar"] = ErtekVagyDbNull(tetel, "Korábbi nettó beszerzési ár");
                    ujTetel["regi_brutto_eladasi_egysegar"] = ErtekVagyDbNull(tetel, "Régi bruttó eladási ár");
                    ujTetel["uj_brutto_eladasi_egysegar"] = ErtekVagyDbNull(tetel, "Új bruttó eladási ár");
                    LELTAR.Shared.BevetelezesCsomagAdatok.Ir(
                        ujTetel,
                        LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(tetel));
                    LELTAR.Shared.BevetelezesNavForras.Ir(
                        ujTetel,
                        LELTAR.Shared.BevetelezesNavForras.Ervenyes(tetel));
                    bevetelezesTetelTabla.Rows.Add(ujTetel);
                    szavatosagiUjSorok.Add(ujTetel);
                    bevetelezesTetelId++;
                }

                LELTAR.Shared.IdSzamlaloKezelo.BeallitKovetkezoId(
                    idSzamlalok,
                    "bevetelezes_tetel_id",
                    bevetelezesTetelId);

                // Prices are adopted only on request and only if the products table exists.
                // regiEladasiArak lets AtveszElfogadottEladasiArakat tell a newly proposed price
                // from one these items had already proposed.
                if (eladasiArakAtvetele)
                {
                    DataTable termekekTabla = adatbazis.Tables["leltar"];
                    if (termekekTabla != null)
                    {
                        AtveszElfogadottEladasiArakat(
                            termekekTabla,
                            szavatosagiUjSorok,
                            erintettTermekAllapotok,
                            regiEladasiArak);
                    }
                }

                // Saving comes last, so every in-memory change above is covered by the rollback if
                // the save throws.
                adatbazisMentese();
            }
            catch (Exception ex)
            {
                // Rollback undoes the writes in reverse: product prices first, then the newly
                // added item rows are removed before the deleted originals are restored, and
                // finally the header and the three counters.
                foreach (LELTAR.Shared.DataRowAllapotPillanatkep termekAllapot in erintettTermekAllapotok)
                {
                    LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(termekAllapot);
                }
                foreach (DataRow ujTetel in szavatosagiUjSorok)
                {
                    LELTAR.Shared.DataRowAllapotKezelo.EltavolitMuveletSor(ujTetel);
                }
                foreach (LELTAR.Shared.DataRowAllapotPillanatkep tetelAllapot in eredetiTetelAllapotok)
                {
                    LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(tetelAllapot);
                }
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(bevetelezesSorAllapot);
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(idSzamlaloAllapot);
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(bevetelezesTetelIdSzamlaloAllapot);
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(sorszamSzamlaloAllapot);
                // The exception text is appended to the message and Hiba is set, so callers see a
                // technical failure.
                return Hibas("A bevételezés félretétele nem sikerült:\r\n\r\n" + ex.Message, true);
            }

            // Reached only after a successful save. The Mentett values mirror the current ones,
            // and AcceptChanges settles the worksheet row states so that deleted rows disappear
            // before the next save.
            adatok.BevetelezesId = bevetelezesId;
            adatok.Bizonylatszam = bevetelezesSor.IsNull("bizonylatszam")
                ? ""
                : bevetelezesSor["bizonylatszam"]?.ToString() ?? "";
            // For an existing receipt this reads the stored creation time, so re-saving keeps it
            // unchanged.
            adatok.Letrehozva = Convert.ToDateTime(bevetelezesSor["letrehozva"]);
            adatok.Modositva = mentesIdeje;
            adatok.Lezart = false;
            adatok.Lezarva = null;
            adatok.MentettBeszallitoId = adatok.BeszallitoId;
            adatok.MentettAruBeerkezese = adatok.AruBeerkezese;
            adatok.MentettSzamlaKelte = adatok.SzamlaKelte;
            adatok.MentettSzamlaszam = adatok.Szamlaszam;
            adatok.MentettJarulekosKoltsegek = adatok.JarulekosKoltsegek;
            adatok.MentettSzamlaVegosszegek = adatok.SzamlaVegosszegek;
            adatok.MentettExcelImportAllapotJson = excelImportJson;
            adatok.TetelTabla?.AcceptChanges();
            return new BevetelezesFelretetelEredmeny
            {
                Sikeres = true,
                EladasiArValtozott = erintettTermekAllapotok.Count > 0
            };
        }

        /// <summary>
        /// Static repair pass over open receipts. It copies a new gross sale price onto products
        /// whose price is still null, but only from items whose BevetelezesNavForras has a
        /// non-empty Kulcs for the same product. It does not check its arguments, and it rethrows
        /// failures after restoring the product rows.
        /// </summary>
        internal static void PotolHianyzoNavEladasiArakat(
            DataSet adatbazis,
            Action adatbazisMentese)
        {
            DataTable termekek = adatbazis.Tables["leltar"];
            // A receipt counts as open only when lezart is explicitly false, so a null lezart
            // excludes it; any ervenytelenitve value other than true keeps it.
            HashSet<int> nyitottBevetelezesek = adatbazis.Tables["bevetelezesek"]
                .AsEnumerable()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && sor.Field<bool?>("lezart") == false
                    && sor.Field<bool?>("ervenytelenitve") != true)
                .Select(sor => sor.Field<int>("bevetelezes_id"))
                .ToHashSet();
            // The query is deferred and runs inside the try when AtveszElfogadottEladasiArakat
            // builds its lookup, so a cast failure here also takes the restore path.
            var hianyzoArasorok = adatbazis.Tables["bevetelezes_tetelek"]
                .AsEnumerable()
                .Where(sor =>
                {
                    if (sor.RowState == DataRowState.Deleted
                        || !sor.Field<int?>("bevetelezes_id").HasValue
                        || !nyitottBevetelezesek.Contains(sor.Field<int?>("bevetelezes_id").Value)
                        || !sor.Field<decimal?>("uj_brutto_eladasi_egysegar").HasValue
                        || !sor.Field<int?>("termek_id").HasValue)
                    {
                        return false;
                    }

                    int termekId = sor.Field<int?>("termek_id").Value;
                    // Only existing products with no price at all qualify; a product with any
                    // price, zero included, is left alone.
                    DataRow termek = termekek.Rows.Find(termekId);
                    if (termek == null
                        || termek.RowState == DataRowState.Deleted
                        || !termek.IsNull("ar"))
                    {
                        return false;
                    }

                    LELTAR.Shared.BevetelezesNavForras forras =
                        LELTAR.Shared.BevetelezesNavForras.Olvas(sor);
                    // The source read from the item must carry a non-empty key and point at the
                    // same product as the item; otherwise the row is ignored.
                    return forras?.Kulcs is { Length: > 0 } && forras.TermekId == termekId;
                });

            List<LELTAR.Shared.DataRowAllapotPillanatkep> erintettTermekAllapotok =
                new List<LELTAR.Shared.DataRowAllapotPillanatkep>();
            try
            {
                // No old-price lookup is passed, but every selected product has a null price, so
                // the existing-price rule never applies here.
                AtveszElfogadottEladasiArakat(
                    termekek,
                    hianyzoArasorok,
                    erintettTermekAllapotok);

                // The save delegate is called only when at least one price was written.
                if (erintettTermekAllapotok.Count > 0)
                {
                    adatbazisMentese();
                }
            }
            catch
            {
                foreach (LELTAR.Shared.DataRowAllapotPillanatkep allapot in erintettTermekAllapotok)
                {
                    // Product rows are restored, and the original exception is rethrown unchanged.
                    LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(allapot);
                }
                throw;
            }
        }

        /// <summary>
        /// Groups new gross sale prices by product id, skipping rows where either value is null. A
        /// product with several items keeps all their prices, duplicates included.
        /// </summary>
        private static ILookup<int, decimal> EladasiArakTermekenkent(IEnumerable<DataRow> tetelek)
        {
            return tetelek
                .Where(tetel => !tetel.IsNull("termek_id") && !tetel.IsNull("uj_brutto_eladasi_egysegar"))
                .ToLookup(
                    tetel => tetel.Field<int>("termek_id"),
                    tetel => tetel.Field<decimal>("uj_brutto_eladasi_egysegar"));
        }

        /// <summary>
        /// For each product a price is written only when its items agree on one valid value that
        /// differs from the current price. Each changed row is snapshotted into
        /// erintettTermekAllapotok before the write, so callers can restore it and count the
        /// changes.
        /// </summary>
        private static void AtveszElfogadottEladasiArakat(
            DataTable termekek,
            IEnumerable<DataRow> tetelek,
            List<LELTAR.Shared.DataRowAllapotPillanatkep> erintettTermekAllapotok,
            ILookup<int, decimal> regiEladasiArak = null)
        {
            foreach (var termekArak in EladasiArakTermekenkent(tetelek))
            {
                // Take(2) is enough to tell agreement from conflict. Items proposing 1200 and 1200
                // yield one price; 1200 and 1250 yield two, and the product is skipped.
                decimal[] ujArak = termekArak.Distinct().Take(2).ToArray();
                if (ujArak.Length != 1)
                {
                    continue;
                }

                decimal ujAr = ujArak[0];
                // A price rejected by TermekEladasiArKezelo.EllenorzesiHiba is skipped without any
                // message.
                if (TermekEladasiArKezelo.EllenorzesiHiba(ujAr) != null)
                {
                    continue;
                }

                DataRow termekSor = termekek.Rows.Find(termekArak.Key);
                if (termekSor == null
                    || termekSor.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                // A null current price compares unequal to any value, so it never takes this skip.
                decimal? regiAr = termekSor.Field<decimal?>("ar");
                if (regiAr == ujAr)
                {
                    continue;
                }
                // An existing price is replaced only when the old proposals are known and either
                // the price is zero or less, or the old items did not already propose this value.
                // Example: with a price of 1000 and an old proposal of 1100, a new 1100 is skipped
                // but 1150 is written. A product missing from the lookup yields an empty sequence
                // and so counts as a new proposal.
                if (regiAr.HasValue)
                {
                    if (regiEladasiArak == null
                        || (regiAr.Value > 0
                            && regiEladasiArak[termekArak.Key].Contains(ujAr)))
                    {
                        continue;
                    }
                }

                erintettTermekAllapotok.Add(LELTAR.Shared.DataRowAllapotKezelo.Rogzit(termekSor));
                termekSor["ar"] = ujAr;
            }
        }

        /// <summary>
        /// Discards an open receipt by deleting its item rows and then its header, then saving.
        /// Closed or missing receipts are refused, and the id counters are left untouched.
        /// </summary>
        internal BevetelezesFelretetelEredmeny TorolFelretettet(
            DataSet adatbazis,
            int bevetelezesId,
            Action adatbazisMentese)
        {
            if (adatbazis == null)
            {
                return Hibas("A félretett bevételezés törléséhez hiányzik az adatbázis.", true);
            }

            if (adatbazisMentese == null)
            {
                return Hibas("A félretett bevételezés törléséhez hiányzik az adatbázismentési művelet.", true);
            }

            LELTAR.Shared.AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
            DataTable bevetelezesekTabla = adatbazis.Tables["bevetelezesek"];
            DataTable bevetelezesTetelTabla = adatbazis.Tables["bevetelezes_tetelek"];
            if (bevetelezesekTabla == null || bevetelezesTetelTabla == null)
            {
                return Hibas("Hiányzik a félretett bevételezés törléséhez szükséges adatbázistábla.", true);
            }

            DataRow bevetelezesSor = bevetelezesekTabla.Rows.Find(bevetelezesId);
            if (bevetelezesSor == null)
            {
                return Hibas("A félretett bevételezés már nem található.");
            }
            if (!bevetelezesSor.IsNull("lezart") && Convert.ToBoolean(bevetelezesSor["lezart"]))
            {
                return Hibas("Lezárt bevételezés nem vethető el.");
            }

            // The header is snapshotted directly rather than by key, because the row is known to
            // exist at this point.
            LELTAR.Shared.DataRowAllapotPillanatkep bevetelezesAllapot =
                LELTAR.Shared.DataRowAllapotKezelo.Rogzit(bevetelezesSor);
            List<LELTAR.Shared.DataRowAllapotPillanatkep> tetelAllapotok =
                BevetelezesTetelAllapotokRogzitese(bevetelezesTetelTabla, bevetelezesId);

            try
            {
                List<DataRow> tetelek = bevetelezesTetelTabla.Rows.Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted
                        && !sor.IsNull("bevetelezes_id")
                        && Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
                    .ToList();
                foreach (DataRow tetel in tetelek)
                {
                    tetel.Delete();
                }
                bevetelezesSor.Delete();
                adatbazisMentese();
            }
            catch (Exception ex)
            {
                // A failed delete or save restores the header and every item snapshot before
                // reporting a technical failure.
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(bevetelezesAllapot);
                foreach (LELTAR.Shared.DataRowAllapotPillanatkep tetelAllapot in tetelAllapotok)
                {
                    LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(tetelAllapot);
                }
                return Hibas(
                    "A félretett bevételezés törlése nem sikerült:\r\n\r\n" + ex.Message,
                    true);
            }

            // The success result carries its own title for the discard action.
            return new BevetelezesFelretetelEredmeny { Sikeres = true, Cim = "Bevételezés elvetése" };
        }

        /// <summary>
        /// Returns the cell value, or DBNull when the row, its table or the column is missing or
        /// the cell is null, so optional worksheet columns need no checks at the call site.
        /// </summary>
        private static object ErtekVagyDbNull(
            DataRow sor,
            string oszlopNev)
        {
            if (sor == null
                || sor.Table == null
                || !sor.Table.Columns.Contains(oszlopNev)
                || sor.IsNull(oszlopNev))
            {
                return DBNull.Value;
            }

            return sor[oszlopNev];
        }

        /// <summary>
        /// Snapshots every live item row whose bevetelezes_id equals the given id; rows already
        /// marked Deleted are skipped.
        /// </summary>
        private static List<LELTAR.Shared.DataRowAllapotPillanatkep> BevetelezesTetelAllapotokRogzitese(
            DataTable tetelTabla,
            int bevetelezesId)
        {
            return tetelTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("bevetelezes_id")
                    && Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
                .Select(LELTAR.Shared.DataRowAllapotKezelo.Rogzit)
                .ToList();
        }

        /// <summary>
        /// Builds a failed result in which a null message becomes an empty string; hiba defaults to
        /// false for business-rule rejections.
        /// </summary>
        private static BevetelezesFelretetelEredmeny Hibas(string uzenet, bool hiba = false)
        {
            return new BevetelezesFelretetelEredmeny
            {
                Sikeres = false,
                Uzenet = uzenet ?? "",
                Hiba = hiba
            };
        }
    }

    /// <summary>
    /// Result holder for opening a receipt. It defaults Uzenet to an empty string and Cim to a
    /// fixed title, and it carries worksheet data in Adatok.
    /// </summary>
    internal sealed class BevetelezesFolytatasEredmeny
    {
        internal bool Sikeres { get; set; }

        internal string Uzenet { get; set; } = "";

        internal string Cim { get; set; } = "Bevételezés megnyitása";

        internal bool Hiba { get; set; }

        internal bool Tajekoztato { get; set; }

        internal BevetelezesiMunkalapAdatok Adatok { get; set; }
    }

}
