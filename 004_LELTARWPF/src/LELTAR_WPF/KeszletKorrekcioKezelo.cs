/*
 * Starts, closes, aborts and reopens inventory campaigns and records stock corrections, all inside
 * an in-memory DataSet, and leaves persistence to callbacks supplied by the caller. The writing
 * operations share one pattern. They validate and build plans first. They then snapshot every row
 * and counter they will touch, change rows and counters, and invoke the save callback. On any
 * exception they restore those snapshots before reporting the error. MentiKeszletkorrekciot is the
 * shared save path for manual corrections (through RogzitKeszletkorrekciot) and for zeroing the
 * remaining products when a campaign closes. VisszavonAutomatikusNullazast posts the inverse of
 * such a zeroing and reopens its campaign. The open campaign is the newest leltarkampanyok row
 * with an empty lezarva, and the leltarozando flag on leltar rows marks the campaign products
 * still waiting to be counted.
 */
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>
/// Készletkorrekciók és leltárkampányok
/// Ez a fájl a készletkorrekciók, kampánynyitás, kampányzárás, kampánymegszakítás és az automatikus nullázás
/// visszavonásának adatkezelő logikáját gyűjti össze.
///
/// Szerepe: ennél a funkciónál nem egyszerűen táblát kell frissíteni, hanem több
/// kapcsolódó táblát kell érintő műveletsorokat biztonságosan előkészíteni, validálni
/// és elmenteni.
///
/// Miért fontos a visszaállíthatóság: a készletkorrekció több különböző rekordot érint
/// egyszerre: készletkorrekció fejléc, készletkorrekció tétel, tranzakció, leltárkampány,
/// leltársor, azonosító- és bizonylatsorszám-számláló. Ezek közül nem szabad inkonzisztens állapotot
/// hagyni,
/// ezért a hibás vagy megszakított mentések után visszaállítjuk az eredeti DataSet
/// állapotot.
///
/// Hol van validáció: itt van előkészítve a kampánynyitás, kampányzárás, mentendő
/// készletkorrekciók, automatikus nullázás visszavonás, készletkorrekciós tranzakciók.
///
/// Hol van SQLite-kapcsolat: itt nincs direkt SQLite művelet; a metódusok a létrehozott
/// DataSet memóriabeli adatain dolgoznak. A fájlba mentés a hívó által átadott
/// mentési callbacken keresztül történik.
/// </summary>

namespace LELTAR_WPF
{
    // Az osztály csak a memóriabeli DataSet sorait módosítja; a mentést, az üzeneteket
    // és a felület frissítését a hívó által átadott callbackok végzik.
    public sealed class KeszletKorrekcioKezelo
    {
        /// <summary>
        /// Snapshot of one column value together with the row's RowState. Campaign start uses it to
        /// undo the leltarozando flags it overwrites, and VisszaallitMezoAllapot uses the stored
        /// state to choose between RejectChanges and writing the value back.
        /// </summary>
        private sealed class MezoAllapot
        {
            internal DataRow Sor { get; set; }
            internal string OszlopNev { get; set; }
            internal object Ertek { get; set; }
            /// <summary>
            /// RowState captured before the change. Unchanged means the row had no pending edits of
            /// its own, so rejecting changes restores it exactly.
            /// </summary>
            internal DataRowState SorAllapot { get; set; }
        }

        // Leltárkampány indítását előkészíti és elvégzi. Feltétele: nem létezik már aktív
        // leltárkampány, vannak készletkezelt termékek, létezik a szükséges
        // tábla és van adatbázismentési callback. Korai hiba esetén visszatérési értékként
        // jön a hiba, siker esetén elindítja a mentést, mentési hiba esetén visszaállítja a
        // sorállapotokat, ID-számlálókat és a bizonylatsorszám-számlálót. Érintett táblák:
        // leltar, leltarkampanyok, keszletkorrekciok, id_szamlalok.
        internal LeltarkampanyInditasEredmeny InditLeltarkampanyt(
            DataSet adatbazis,
            Func<int, bool> inditasMegerositese,
            Action adatbazisMentese)
        {
            LeltarkampanyInditasEredmeny eredmeny = new LeltarkampanyInditasEredmeny();
            // Runs before the active-campaign check and the table lookups, which read columns such
            // as lezarva and leltarozando that the checks below depend on.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            // Only one campaign may be open. An existing row with an empty lezarva ends the start
            // with an informational result, not an error, and nothing is changed.
            if (AktivLeltarkampanySor(adatbazis) != null)
            {
                eredmeny.Uzenet = "Már folyamatban van egy leltárkampány.";
                eredmeny.UzenetTipus = LeltarkampanyInditasUzenetTipus.Informacio;
                return eredmeny;
            }

            // All four tables are needed: flags go into leltar, the campaign row into
            // leltarkampanyok, the start record into keszletkorrekciok and the advanced counters
            // into id_szamlalok.
            DataTable leltarTabla = adatbazis?.Tables["leltar"];
            DataTable kampanyokTabla = adatbazis?.Tables["leltarkampanyok"];
            DataTable keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable idSzamlalokTabla = adatbazis?.Tables["id_szamlalok"];

            if (leltarTabla == null || kampanyokTabla == null || keszletkorrekciokTabla == null || idSzamlalokTabla == null)
            {
                eredmeny.Uzenet = "Hiányzik a leltárkampány indításához szükséges adatbázistábla.";
                eredmeny.UzenetTipus = LeltarkampanyInditasUzenetTipus.Hiba;
                return eredmeny;
            }

            // The candidates are the stock-managed products. Their count is what the confirmation
            // callback receives, so with 42 stock-managed products the callback is called as
            // inditasMegerositese(42).
            List<DataRow> leltarozandoSorok = leltarTabla.Rows
                .Cast<DataRow>()
                .Where(TermekResztVeszALeltarkampanyban)
                .ToList();

            // With no stock-managed product a campaign would have nothing to count, so the start
            // is refused before anything is written.
            if (leltarozandoSorok.Count == 0)
            {
                eredmeny.Uzenet = "Nincs készletkezelt termék, amelyet a kampányba lehetne venni.";
                eredmeny.UzenetTipus = LeltarkampanyInditasUzenetTipus.Informacio;
                return eredmeny;
            }

            // A missing or declining confirmation returns the result without setting Sikeres or a
            // message, which the caller sees as a silent cancel.
            if (inditasMegerositese == null || !inditasMegerositese(leltarozandoSorok.Count))
            {
                return eredmeny;
            }

            // One timestamp is shared by the campaign row, the start correction and the
            // document-number counter key. The counter snapshot must use the same key that
            // FoglalKovetkezo will use, so the time is read only once.
            DateTime letrehozasIdopontja = DateTime.Now;
            // IDs are read before the try block, but the counters are advanced only inside it,
            // after the snapshots below have been taken, so the rollback can always return to the
            // state before these reads.
            int leltarkampanyId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "leltarkampany_id", kampanyokTabla, "leltarkampany_id");
            int keszletkorrekcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", keszletkorrekciokTabla, "keszletkorrekcio_id");
            DataRow ujKampanySor = null;
            DataRow ujKeszletkorrekcioSor = null;
            List<KeszletKorrekcioKezelo.MezoAllapot> eredetiJelolesek = new List<KeszletKorrekcioKezelo.MezoAllapot>();
            // Three counter snapshots are taken before any change: the campaign ID, the correction
            // ID and the per-key document counter derived from letrehozasIdopontja. The catch
            // block puts all three back.
            IdSzamlaloAllapot eredetiKampanyIdSzamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, "leltarkampany_id");
            IdSzamlaloAllapot eredetiKeszletkorrekcioIdSzamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, "keszletkorrekcio_id");
            IdSzamlaloAllapot eredetiKeszletkorrekcioSorszamAllapot = IdSzamlaloKezelo.RogzitAllapot(
                idSzamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs("keszletkorrekcio_sorszam", letrehozasIdopontja));

            try
            {
                // Every non-deleted leltar row gets an explicit flag, true if it is stock-managed
                // and false otherwise, so stale flags from an earlier campaign are cleared. The
                // previous value is recorded first so a failed save can restore it.
                foreach (DataRow leltarSor in leltarTabla.Rows)
                {
                    if (leltarSor.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    eredetiJelolesek.Add(RogzitMezoAllapot(leltarSor, "leltarozando"));
                    leltarSor["leltarozando"] = TermekResztVeszALeltarkampanyban(leltarSor);
                }

                // The campaign row opens with a null lezarva, which is exactly the condition
                // AktivLeltarkampanySorKeresese uses to find the open campaign.
                ujKampanySor = kampanyokTabla.NewRow();
                ujKampanySor["leltarkampany_id"] = leltarkampanyId;
                ujKampanySor["letrehozva"] = letrehozasIdopontja;
                ujKampanySor["lezarva"] = DBNull.Value;
                kampanyokTabla.Rows.Add(ujKampanySor);
                // Counters are set to one past the allocated IDs. For example, campaign ID 8 makes
                // the next value 9, and correction ID 31 makes the next value 32.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "leltarkampany_id", leltarkampanyId + 1);
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", keszletkorrekcioId + 1);

                // An item-less correction records the start. Its letrehozva equals the campaign
                // start, so KampanybanLeltarozottTermekAzonositok counts it as part of the
                // campaign, but it adds no product IDs because it has no item rows.
                ujKeszletkorrekcioSor = keszletkorrekciokTabla.NewRow();
                ujKeszletkorrekcioSor["keszletkorrekcio_id"] = keszletkorrekcioId;
                RogzitoSzemelyKezelo.Rair(ujKeszletkorrekcioSor);
                // Reserves the next number under the KK prefix for this timestamp's counter key.
                // That counter row was snapshotted above, so a failed save releases the number
                // again.
                ujKeszletkorrekcioSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                    idSzamlalokTabla,
                    keszletkorrekciokTabla,
                    "keszletkorrekcio_sorszam",
                    "KK",
                    letrehozasIdopontja,
                    "bizonylatszam");
                ujKeszletkorrekcioSor["letrehozva"] = letrehozasIdopontja;
                ujKeszletkorrekcioSor["megjegyzes"] = "Leltárkampány indítása";
                ujKeszletkorrekcioSor["automatikus_nullazas"] = false;
                ujKeszletkorrekcioSor["visszavonja_keszletkorrekcio_id"] = DBNull.Value;
                keszletkorrekciokTabla.Rows.Add(ujKeszletkorrekcioSor);

                // A missing save callback is raised inside the try block, so the rows and counters
                // already changed are undone by the same rollback as a failed save.
                if (adatbazisMentese == null)
                {
                    throw new InvalidOperationException("Az adatbázismentési művelet nincs megadva.");
                }

                // The save callback is the only persistence step. Any exception it throws is
                // caught below, and the in-memory state is returned to what it was before the
                // start.
                adatbazisMentese();
            }
            catch (Exception ex)
            {
                // Removes the new correction and campaign rows, restores each recorded flag and
                // all three counters. The exception text is then appended to the user-facing
                // message.
                VisszaallitLeltarkampanyInditasSikertelenMentest(
                    idSzamlalokTabla,
                    ujKampanySor,
                    ujKeszletkorrekcioSor,
                    eredetiJelolesek,
                    eredetiKampanyIdSzamlaloAllapot,
                    eredetiKeszletkorrekcioIdSzamlaloAllapot,
                    eredetiKeszletkorrekcioSorszamAllapot);

                eredmeny.Uzenet = "A leltárkampány nem indult el:\r\n\r\n" + ex.Message;
                eredmeny.UzenetTipus = LeltarkampanyInditasUzenetTipus.Hiba;
                return eredmeny;
            }

            // FrissitesSzukseges is set only here. The failed start returns without asking for a
            // refresh, since the rollback has already returned the data to its earlier state.
            eredmeny.Sikeres = true;
            eredmeny.FrissitesSzukseges = true;
            return eredmeny;
        }

        // Lezárja a folyamatban lévő leltárkampányt. A még leltározandó készletkezelt termékeket
        // automatikus nullázó készletkorrekcióval 0-ra állítja; ha nincs ilyen, csak a kampány
        // lezárását rögzíti egy tétel nélküli készletkorrekcióval. Mentési hiba esetén a hívott
        // metódusok visszaállítják az eredeti állapotot.
        internal LeltarkampanyLezarasEredmeny LezarLeltarkampanyt(
            DataSet adatbazis,
            Func<int, bool> lezarasMegerositese,
            KeszletkorrekcioMentesCallbackok keszletkorrekcioCallbackok)
        {
            LeltarkampanyLezarasEredmeny eredmeny = new LeltarkampanyLezarasEredmeny();
            // Schema is normalized before the lookups, because the remaining-product query reads
            // leltarozando and the save path reads campaign columns.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            // Without an open campaign or a leltar table, the default result is returned with no
            // message, so closing when nothing is open does nothing.
            if (AktivLeltarkampanySor(adatbazis) is not DataRow kampanySor || adatbazis?.Tables["leltar"] is not DataTable leltarTabla)
            {
                return eredmeny;
            }

            // The remaining products are stock-managed rows still flagged leltarozando, and each
            // becomes a zero-count item. Saving posts minus the recorded quantity: recorded 5
            // gives a change of -5, while recorded 0 gives an item row but no transaction.
            eredmeny.MaradekTermekek.AddRange(
                leltarTabla.Rows
                    .Cast<DataRow>()
                    .Where(TermekResztVeszALeltarkampanyban)
                    .Where(TermekLeltarozando)
                    .Select(sor => new KeszletKorrekcioMentendoTetel
                    {
                        TermekId = Convert.ToInt32(sor["azonosito"]),
                        SzamoltMennyiseg = 0m
                    }));

            // Confirmation is mandatory. A null callback is reported as an error rather than
            // treated as consent.
            if (lezarasMegerositese == null)
            {
                eredmeny.Uzenet = "A leltárkampány lezárása nem történt meg:\r\n\r\nA lezárási megerősítés nincs megadva.";
                eredmeny.UzenetTipus = LeltarkampanyLezarasUzenetTipus.Hiba;
                return eredmeny;
            }

            // The callback gets the number of products that will be zeroed, for example 12. A
            // false answer cancels without a message.
            if (!lezarasMegerositese(eredmeny.MaradekTermekek.Count))
            {
                return eredmeny;
            }

            // The save callbacks are checked only after confirmation. The later paths call
            // AdatbazisMentese with the null-forgiving operator and rely on this check.
            if (keszletkorrekcioCallbackok == null || keszletkorrekcioCallbackok.AdatbazisMentese == null)
            {
                eredmeny.Uzenet = "A leltárkampány lezárása nem történt meg:\r\n\r\nA készletkorrekció mentési műveletei nincsenek megadva.";
                eredmeny.UzenetTipus = LeltarkampanyLezarasUzenetTipus.Hiba;
                return eredmeny;
            }

            bool sikeresLezaras;
            // With remaining products, closing runs through the regular correction save with
            // automatikusNullazas and leltarkampanyLezarasa both true. The zeroing header and the
            // campaign's lezarva therefore receive the same timestamp, and the undo check later
            // finds the campaign through that equality.
            if (eredmeny.MaradekTermekek.Count > 0)
            {
                sikeresLezaras = MentiKeszletkorrekciot(
                    adatbazis!,
                    eredmeny.MaradekTermekek,
                    "Leltárkampány lezárása – automatikus 0 db-ra állítás",
                    keszletkorrekcioCallbackok,
                    true,
                    true);
            }
            else
            {
                // Otherwise an item-less correction records the close and sets lezarva. The same
                // call also clears any leltarozando flags still set on other rows.
                sikeresLezaras = RogzitLeltarkampanyEsemenytEsLezar(
                    adatbazis!,
                    "Leltárkampány lezárása",
                    keszletkorrekcioCallbackok);
            }

            // A failed close still asks for a refresh, because rows were changed and then rolled
            // back in memory by the called method.
            if (!sikeresLezaras)
            {
                eredmeny.FrissitesSzukseges = true;
                return eredmeny;
            }

            eredmeny.Sikeres = true;
            eredmeny.FrissitesSzukseges = true;
            return eredmeny;
        }

        // Megszakítja a folyamatban lévő leltárkampányt: tétel nélküli készletkorrekciót rögzít,
        // törli a leltározandó jelöléseket és lezárja a kampányt. Aktív kampány nélkül nem ír semmit.
        // A mentés callbacken át történik.
        internal LeltarkampanyMegszakitasEredmeny MegszakitLeltarkampanyt(
            DataSet adatbazis,
            Func<bool> megszakitasMegerositese,
            KeszletkorrekcioMentesCallbackok keszletkorrekcioCallbackok)
        {
            LeltarkampanyMegszakitasEredmeny eredmeny = new LeltarkampanyMegszakitasEredmeny();
            // Normalized before the active-campaign lookup, which depends on the lezarva and
            // letrehozva columns.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            // With no open campaign there is nothing to abort, so the default result is returned
            // without a message.
            if (AktivLeltarkampanySor(adatbazis) == null)
            {
                return eredmeny;
            }

            if (megszakitasMegerositese == null)
            {
                eredmeny.Uzenet = "A leltárkampány megszakítása nem történt meg:\r\n\r\nA megszakítás megerősítése nincs megadva.";
                eredmeny.UzenetTipus = LeltarkampanyMegszakitasUzenetTipus.Hiba;
                return eredmeny;
            }

            // Declining leaves everything untouched and returns without a message.
            if (!megszakitasMegerositese())
            {
                return eredmeny;
            }

            if (keszletkorrekcioCallbackok == null || keszletkorrekcioCallbackok.AdatbazisMentese == null)
            {
                eredmeny.Uzenet = "A leltárkampány megszakítása nem történt meg:\r\n\r\nA készletkorrekció mentési műveletei nincsenek megadva.";
                eredmeny.UzenetTipus = LeltarkampanyMegszakitasUzenetTipus.Hiba;
                return eredmeny;
            }

            // Aborting uses the same item-less path as an empty close. Quantities stay as they are
            // and flags are cleared. lezarva is set, so the campaign is no longer active, and only
            // the note tells an abort apart from a close.
            if (!RogzitLeltarkampanyEsemenytEsLezar(
                    adatbazis!,
                    "Leltárkampány megszakítása",
                    keszletkorrekcioCallbackok))
            {
                // On failure the called method has already rolled back and shown the error, so
                // only an unsuccessful result is returned here.
                return eredmeny;
            }

            eredmeny.Sikeres = true;
            return eredmeny;
        }

        // Tétel nélküli készletkorrekciót rögzít a kampányeseményhez, törli a leltározandó
        // jelöléseket és lezárja az aktív kampányt. Mentési hiba esetén visszaállítja a
        // sorokat és a számlálókat. Érintett táblák: leltar, leltarkampanyok, keszletkorrekciok, id_szamlalok.
        private bool RogzitLeltarkampanyEsemenytEsLezar(
            DataSet adatbazis,
            string megjegyzes,
            KeszletkorrekcioMentesCallbackok callbackok)
        {
            DataTable leltarTabla = adatbazis?.Tables["leltar"];
            DataTable kampanyokTabla = adatbazis?.Tables["leltarkampanyok"];
            DataTable keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable idSzamlalokTabla = adatbazis?.Tables["id_szamlalok"];
            // The open campaign is looked up again here. The callers checked it before showing
            // their confirmation dialog, and this method needs the row itself for the snapshot and
            // for setting lezarva.
            DataRow kampanySor = AktivLeltarkampanySor(adatbazis);

            // Missing data is reported through the message callback, because the callers only
            // receive a bool and show nothing themselves on this path.
            if (leltarTabla == null || kampanyokTabla == null || keszletkorrekciokTabla == null || idSzamlalokTabla == null || kampanySor == null)
            {
                callbackok?.UzenetMegjelenitese?.Invoke(
                    "Hiányzik a leltárkampány műveletének mentéséhez szükséges adatbázisadat.",
                    "Leltárkampány",
                    KeszletkorrekcioMentesUzenetTipus.Hiba);
                return false;
            }

            DateTime letrehozasIdopontja = DateTime.Now;
            int keszletkorrekcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", keszletkorrekciokTabla, "keszletkorrekcio_id");
            // Snapshots cover exactly the rows the loop below will switch off, using the same
            // filter, so each changed row can be restored.
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = leltarTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && sor.Table.Columns.Contains("leltarozando")
                    && TermekLeltarozando(sor))
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            DataRowAllapotPillanatkep eredetiKampanyAllapot = DataRowAllapotKezelo.Rogzit(kampanySor);
            // Keyed snapshots cover the correction ID counter and the document counter for this
            // timestamp's key. The item and transaction counters stay untouched because this
            // correction has no items.
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "keszletkorrekcio_id");
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioSorszamAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs("keszletkorrekcio_sorszam", letrehozasIdopontja));
            DataRow ujKeszletkorrekcioSor = null;

            try
            {
                // The counter is advanced first. If anything later throws, the keyed snapshot
                // taken above restores it.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", keszletkorrekcioId + 1);
                ujKeszletkorrekcioSor = keszletkorrekciokTabla.NewRow();
                ujKeszletkorrekcioSor["keszletkorrekcio_id"] = keszletkorrekcioId;
                RogzitoSzemelyKezelo.Rair(ujKeszletkorrekcioSor);
                ujKeszletkorrekcioSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                    idSzamlalokTabla,
                    keszletkorrekciokTabla,
                    "keszletkorrekcio_sorszam",
                    "KK",
                    letrehozasIdopontja,
                    "bizonylatszam");
                ujKeszletkorrekcioSor["letrehozva"] = letrehozasIdopontja;
                // The note is trimmed, and a null note becomes an empty string.
                ujKeszletkorrekcioSor["megjegyzes"] = megjegyzes?.Trim() ?? "";
                ujKeszletkorrekcioSor["automatikus_nullazas"] = false;
                ujKeszletkorrekcioSor["visszavonja_keszletkorrekcio_id"] = DBNull.Value;
                keszletkorrekciokTabla.Rows.Add(ujKeszletkorrekcioSor);

                // Flags are cleared after the correction row is added. Products not counted during
                // the campaign keep their quantities and are simply no longer marked.
                foreach (DataRow leltarSor in leltarTabla.Rows)
                {
                    if (leltarSor.RowState != DataRowState.Deleted
                        && leltarSor.Table.Columns.Contains("leltarozando")
                        && TermekLeltarozando(leltarSor))
                    {
                        leltarSor["leltarozando"] = false;
                    }
                }

                // Setting lezarva closes the campaign, because AktivLeltarkampanySorKeresese only
                // selects rows whose lezarva is null.
                kampanySor["lezarva"] = letrehozasIdopontja;
                // The null-forgiving operator relies on both callers having checked
                // AdatbazisMentese before calling this method.
                callbackok.AdatbazisMentese!();
            }
            catch (Exception ex)
            {
                // The new correction row is removed first. Then the flagged rows, the campaign row
                // and both counters are restored from snapshots. The refresh and message callbacks
                // are invoked only if they are set.
                DataRowAllapotKezelo.EltavolitMuveletSor(ujKeszletkorrekcioSor);
                foreach (DataRowAllapotPillanatkep allapot in eredetiTermekAllapotok)
                {
                    DataRowAllapotKezelo.Visszaallit(allapot);
                }
                DataRowAllapotKezelo.Visszaallit(eredetiKampanyAllapot);
                DataRowAllapotKezelo.Visszaallit(eredetiKeszletkorrekcioIdAllapot);
                DataRowAllapotKezelo.Visszaallit(eredetiKeszletkorrekcioSorszamAllapot);
                callbackok.RollbackUtanFrissites?.Invoke();
                callbackok.UzenetMegjelenitese?.Invoke(
                    "A leltárkampány művelete nem történt meg:\r\n\r\n" + ex.Message,
                    "Leltárkampány",
                    KeszletkorrekcioMentesUzenetTipus.Hiba);
                return false;
            }

            // The success refresh runs only after the save callback returned without throwing.
            callbackok.SikeresMentesUtanFrissites?.Invoke();
            return true;
        }

        // Felületi belépési pont: a tételtáblából összegyűjti a mentendő tételeket, és a
        // közös mentési útvonalon (MentiKeszletkorrekciot) rögzíti őket. Hibás tételtábla
        // esetén üzenetet jelenít meg, és nem ment.
        internal bool RogzitKeszletkorrekciot(
            DataSet adatbazis,
            DataTable tetelTabla,
            string megjegyzes,
            KeszletkorrekcioMentesCallbackok callbackok)
        {
            // Preparation converts the grid rows. A table missing the termek_id or Számolt készlet
            // column is shown as an error. Row-level problems are shown as a warning that lists
            // every failing row, one per line.
            KeszletKorrekcioRogzitesElofeldolgozasEredmeny elokeszites = KeszletkorrekcioRogzitesElofeldolgozasa(tetelTabla);
            if (!elokeszites.Sikeres)
            {
                callbackok.UzenetMegjelenitese(
                    elokeszites.TetelTablaHianyos
                        ? "A készletkorrekció tételtáblája hiányos."
                        : "A készletkorrekció mentése nem történt meg:\r\n\r\n" + string.Join("\r\n", elokeszites.Hibak),
                    "Készletkorrekció",
                    elokeszites.TetelTablaHianyos ? KeszletkorrekcioMentesUzenetTipus.Hiba : KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            // Called without automatic zeroing or campaign closing, so a manual correction never
            // closes the campaign. It still marks its products as counted while a campaign is
            // open.
            return MentiKeszletkorrekciot(adatbazis, elokeszites.MentendoTetelek, megjegyzes, callbackok);
        }

        // Automatikus nullázás visszavonása: a nullázás készletmozgásait ellentétes irányban
        // új készletkorrekcióként rögzíti, az érintett termékeket újra leltározandóvá teszi, és
        // a lezárt kampányt újranyitja. Mentési hiba esetén visszaállítja az eredeti állapotot.
        internal bool VisszavonAutomatikusNullazast(int eredetiKeszletkorrekcioId, DataSet adatbazis, KeszletkorrekcioMentesCallbackok callbackok)
        {
            // Normalized before the check, which reads automatikus_nullazas,
            // visszavonja_keszletkorrekcio_id and lezarva.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
            // Besides the go/no-go decision, the check returns the looked-up tables, the campaign
            // row and the zeroing's transactions, so they are not searched again here.
            AutomatikusNullazasVisszavonasInditasEredmeny inditasAllapot = EllenorizAutomatikusNullazasVisszavonasInditast(eredetiKeszletkorrekcioId, adatbazis);
            if (!inditasAllapot.Folytathato)
            {
                // Maps the check's severity to the callback's message type. Any level other than
                // Hiba and Informacio is shown as a warning.
                KeszletkorrekcioMentesUzenetTipus uzenetTipus = inditasAllapot.UzenetSzint == AutomatikusNullazasVisszavonasUzenetSzint.Hiba
                    ? KeszletkorrekcioMentesUzenetTipus.Hiba
                    : inditasAllapot.UzenetSzint == AutomatikusNullazasVisszavonasUzenetSzint.Informacio
                        ? KeszletkorrekcioMentesUzenetTipus.Informacio
                        : KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes;

                callbackok.UzenetMegjelenitese(
                    inditasAllapot.Uzenet,
                    inditasAllapot.Cim,
                    uzenetTipus);

                return false;
            }

            // Folytathato is set only after all these tables were found non-null, so this only
            // narrows them to non-null locals for the code below.
            if (inditasAllapot.LeltarTabla is not DataTable leltarTabla
                || inditasAllapot.FejlecekTabla is not DataTable fejlecekTabla
                || inditasAllapot.TetelekTabla is not DataTable tetelekTabla
                || inditasAllapot.TranzakciokTabla is not DataTable tranzakciokTabla
                || inditasAllapot.IdSzamlalokTabla is not DataTable idSzamlalokTabla)
            {
                return false;
            }

            List<DataRow> eredetiTranzakciok = inditasAllapot.EredetiTranzakciok;

            // The confirmation defaults to No. Declining leaves every row and counter untouched.
            if (!callbackok.IgenNemFigyelmeztetesAlapertelmezettNem(
                    "Az automatikus nullázás készletmozgásai ellentétes irányban új készletkorrekcióként lesznek rögzítve, az érintett tételek újra leltározandóként jelölődnek, és a leltárkampány visszanyílik lezárt állapotból.\r\n\r\nA később keletkezett tranzakciók változatlanok maradnak.\r\n\r\nFolytatod?",
                    "Automatikus nullázás visszavonása"))
            {
                return false;
            }

            // Builds one plan per product holding the opposite of the sum of its zeroing
            // movements. A missing product, or a missing or negative net price for a positive
            // reversal, stops the whole undo with a warning.
            AutomatikusNullazasVisszavonasElokeszitesEredmeny elokeszites = AutomatikusNullazasVisszavonasElokeszitese(leltarTabla, eredetiTranzakciok);
            if (!elokeszites.Sikeres)
            {
                callbackok.UzenetMegjelenitese(
                    "A visszavonás nem történt meg:\r\n\r\n" + string.Join("\r\n", elokeszites.Hibak),
                    "Automatikus nullázás visszavonása",
                    KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            List<AutomatikusNullazasVisszavonasTetelTerv> visszavonasiTervek = elokeszites.Tervek;
            DateTime letrehozasIdopontja = DateTime.Now;
            // IDs for the header, items and transactions are read up front. Items get consecutive
            // IDs, while transactions take only as many IDs as there are non-zero plans.
            int ujKeszletkorrekcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", fejlecekTabla, "keszletkorrekcio_id");
            int elsoKeszletkorrekcioTetelId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_tetel_id", tetelekTabla, "keszletkorrekcio_tetel_id");
            int elsoTranzakcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "tranzakcio_id", tranzakciokTabla, "tranzakcio_id");
            // For example, a first item ID of 120 with 3 plans gives 120, 121 and 122, and the
            // item counter is later set to 123.
            for (int index = 0; index < visszavonasiTervek.Count; index++)
            {
                visszavonasiTervek[index].KeszletkorrekcioTetelId = elsoKeszletkorrekcioTetelId + index;
            }

            // The note names the reversed correction by ID, for example "#57". The same note is
            // also copied onto every transaction written below.
            string megjegyzes = "Automatikus nullázás visszavonása: #" + eredetiKeszletkorrekcioId;
            DataRow ujKeszletkorrekcioSor = null;
            List<DataRow> ujKeszletkorrekcioTetelek = new List<DataRow>();
            List<DataRow> ujTranzakcioSorok = new List<DataRow>();
            // Each distinct leltar row is snapshotted because its mennyi and leltarozando will be
            // overwritten. Distinct avoids taking duplicate snapshots of the same row.
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = visszavonasiTervek
                .Select(terv => terv.LeltarSor)
                .Distinct()
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            // KampanySor is always set when Folytathato is true, which is why the null-forgiving
            // operator is used.
            DataRowAllapotPillanatkep eredetiKampanyAllapot = DataRowAllapotKezelo.Rogzit(inditasAllapot.KampanySor!);
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "keszletkorrekcio_id");
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioTetelIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "keszletkorrekcio_tetel_id");
            KulcsosDataRowAllapotPillanatkep eredetiTranzakcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "tranzakcio_id");
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioSorszamAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs("keszletkorrekcio_sorszam", letrehozasIdopontja));
            int tranzakcioId = elsoTranzakcioId;

            try
            {
                // Header and item counters are advanced before any row is created. The snapshots
                // taken above restore them if a later step throws.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", ujKeszletkorrekcioId + 1);
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_tetel_id", elsoKeszletkorrekcioTetelId + visszavonasiTervek.Count);

                ujKeszletkorrekcioSor = fejlecekTabla.NewRow();
                ujKeszletkorrekcioSor["keszletkorrekcio_id"] = ujKeszletkorrekcioId;
                RogzitoSzemelyKezelo.Rair(ujKeszletkorrekcioSor);
                ujKeszletkorrekcioSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                    idSzamlalokTabla,
                    fejlecekTabla,
                    "keszletkorrekcio_sorszam",
                    "KK",
                    letrehozasIdopontja,
                    "bizonylatszam");
                ujKeszletkorrekcioSor["letrehozva"] = letrehozasIdopontja;
                ujKeszletkorrekcioSor["megjegyzes"] = megjegyzes;
                ujKeszletkorrekcioSor["automatikus_nullazas"] = false;
                // This link lets the check refuse a second undo once any non-deleted header
                // carries the ID, and lets the list show which correction reverted which.
                ujKeszletkorrekcioSor["visszavonja_keszletkorrekcio_id"] = eredetiKeszletkorrekcioId;
                fejlecekTabla.Rows.Add(ujKeszletkorrekcioSor);

                foreach (AutomatikusNullazasVisszavonasTetelTerv terv in visszavonasiTervek)
                {
                    DataRow ujTetelSor = tetelekTabla.NewRow();
                    ujTetelSor["keszletkorrekcio_tetel_id"] = terv.KeszletkorrekcioTetelId;
                    ujTetelSor["keszletkorrekcio_id"] = ujKeszletkorrekcioId;
                    ujTetelSor["termek_id"] = terv.TermekId;
                    ujTetelSor["termek_nev"] = terv.LeltarSor.IsNull("nev") ? "" : terv.LeltarSor["nev"].ToString();
                    ujTetelSor["me"] = terv.LeltarSor.IsNull("me") ? "" : terv.LeltarSor["me"].ToString();
                    // The item stores the current quantity as recorded and the quantity after
                    // reversal as counted. For example, current 2 with a reversal of +5 gives
                    // counted 7 and a change of +5.
                    ujTetelSor["nyilvantartott_mennyiseg"] = terv.NyilvantartottMennyiseg;
                    ujTetelSor["szamolt_mennyiseg"] = terv.NyilvantartottMennyiseg + terv.Keszletvaltozas;
                    ujTetelSor["keszletvaltozas"] = terv.Keszletvaltozas;
                    tetelekTabla.Rows.Add(ujTetelSor);
                    ujKeszletkorrekcioTetelek.Add(ujTetelSor);

                    // A zero plan only arises when a product's zeroing movements cancel out, for
                    // example -3 and +3. It keeps its item row but gets no transaction.
                    if (terv.Keszletvaltozas == 0m)
                    {
                        continue;
                    }

                    // Every real movement needs VAT. A missing value throws inside the try block,
                    // so the rollback removes the header, items and transactions already added and
                    // restores the counters.
                    if (!AfaKezelo.TryAfaSzazalek(terv.LeltarSor, out decimal afaSzazalek))
                    {
                        throw new InvalidOperationException("A visszavonási készletmozgáshoz hiányzik az áfaérték.");
                    }

                    // Only incoming movements carry a net purchase unit price, read from the
                    // product's netto. Outgoing movements store null in that column.
                    decimal nettoBeszerzesiEgysegar = 0m;
                    if (terv.Keszletvaltozas > 0m)
                    {
                        nettoBeszerzesiEgysegar = Convert.ToDecimal(terv.LeltarSor["netto"]);
                    }

                    // Transaction IDs advance only for written transactions. For example, a first
                    // ID of 300 with plans +5, 0 and -2 uses 300 and 301, and the counter ends at
                    // 302.
                    int aktualisTranzakcioId = tranzakcioId;
                    DataRow ujTranzakcioSor = tranzakciokTabla.NewRow();
                    ujTranzakcioSor["tranzakcio_id"] = aktualisTranzakcioId;
                    ujTranzakcioSor["kapcsolt_tipus"] = "keszletkorrekcio";
                    ujTranzakcioSor["kapcsolt_id"] = ujKeszletkorrekcioId;
                    ujTranzakcioSor["idopont"] = letrehozasIdopontja;
                    ujTranzakcioSor["termek_id"] = terv.TermekId;
                    ujTranzakcioSor["termek_nev"] = terv.LeltarSor.IsNull("nev") ? "" : terv.LeltarSor["nev"].ToString();
                    ujTranzakcioSor["keszletvaltozas"] = terv.Keszletvaltozas;
                    ujTranzakcioSor["me"] = terv.LeltarSor.IsNull("me") ? "" : terv.LeltarSor["me"].ToString();
                    ujTranzakcioSor["afa"] = afaSzazalek;
                    ujTranzakcioSor["netto_egysegar"] = DBNull.Value;
                    ujTranzakcioSor["netto_beszerzesi_egysegar"] = terv.Keszletvaltozas > 0m ? nettoBeszerzesiEgysegar : DBNull.Value;
                    ujTranzakcioSor["brutto_egysegar"] = DBNull.Value;
                    ujTranzakcioSor["megjegyzes"] = megjegyzes;
                    ujTranzakcioSor["elviteli_rendezes"] = "";
                    // bizonylat_sor_id ties each transaction to the correction item row it belongs
                    // to.
                    ujTranzakcioSor["bizonylat_sor_id"] = terv.KeszletkorrekcioTetelId;
                    tranzakciokTabla.Rows.Add(ujTranzakcioSor);
                    ujTranzakcioSorok.Add(ujTranzakcioSor);
                    tranzakcioId++;
                }

                // Leltar rows are changed only after every item and transaction has been created,
                // so a throw in the first loop leaves mennyi and the flags as they were.
                foreach (AutomatikusNullazasVisszavonasTetelTerv terv in visszavonasiTervek)
                {
                    // The new quantity is the current quantity plus the reversal, so movements
                    // made after the zeroing are kept. For example, stock zeroed from 5 to 0, then
                    // 2 purchased, then undone by +5 gives 7.
                    terv.LeltarSor["mennyi"] = terv.NyilvantartottMennyiseg + terv.Keszletvaltozas;
                    if (terv.LeltarSor.Table.Columns.Contains("leltarozando"))
                    {
                        // Products are flagged again so the reopened campaign lists them as still
                        // to be counted.
                        terv.LeltarSor["leltarozando"] = true;
                    }
                }

                // Clearing lezarva reopens the campaign. The check guaranteed that no other
                // campaign is open, so at most one campaign is active afterwards.
                inditasAllapot.KampanySor["lezarva"] = DBNull.Value;
                // The transaction counter is set to one past the last ID used. If no transaction
                // was written, it is set to the ID read at the start.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "tranzakcio_id", tranzakcioId);
                callbackok.AdatbazisMentese!();
            }
            catch (Exception ex)
            {
                // Removes the new transactions, items and header, then restores the product rows,
                // the campaign and the four counters from the snapshots.
                VisszaallitKeszletkorrekcioMentesAlapallapotat(
                    ujTranzakcioSorok,
                    ujKeszletkorrekcioTetelek,
                    ujKeszletkorrekcioSor,
                    eredetiTermekAllapotok,
                    eredetiKampanyAllapot,
                    eredetiKeszletkorrekcioIdAllapot,
                    eredetiKeszletkorrekcioTetelIdAllapot,
                    eredetiTranzakcioIdAllapot,
                    eredetiKeszletkorrekcioSorszamAllapot);
                // The undo path uses its own refresh callbacks for failure and success, separate
                // from the general ones used by the correction save.
                callbackok.AutomatikusNullazasVisszavonasRollbackUtanFrissites();
                callbackok.UzenetMegjelenitese(
                    "Az automatikus nullázás visszavonása nem történt meg:\r\n\r\n" + ex.Message,
                    "Automatikus nullázás visszavonása",
                    KeszletkorrekcioMentesUzenetTipus.Hiba);
                return false;
            }

            // The success message gives the new correction's ID so the user can find it in the
            // list.
            callbackok.AutomatikusNullazasVisszavonasSikeresMentesUtanFrissites();
            callbackok.UzenetMegjelenitese(
                "Az automatikus nullázás visszavonása elkészült, a leltárkampány újra aktív.\r\n\r\nÚj készletkorrekció: #" + ujKeszletkorrekcioId + ".",
                "Automatikus nullázás visszavonása",
                KeszletkorrekcioMentesUzenetTipus.Informacio);
            return true;
        }

        // A felületi tételtábla sorait mentendő tételekké alakítja. Hibának számít a hiányzó
        // oszlop, a hiányzó vagy ismétlődő termékazonosító és a hibás mennyiség.
        internal KeszletKorrekcioRogzitesElofeldolgozasEredmeny KeszletkorrekcioRogzitesElofeldolgozasa(DataTable tetelTabla)
        {
            KeszletKorrekcioRogzitesElofeldolgozasEredmeny eredmeny = new KeszletKorrekcioRogzitesElofeldolgozasEredmeny();
            // Only termek_id and Számolt készlet are required. A missing Termék column only means
            // the messages use the fallback name.
            if (tetelTabla == null || !tetelTabla.Columns.Contains("termek_id") || !tetelTabla.Columns.Contains("Számolt készlet"))
            {
                eredmeny.TetelTablaHianyos = true;
                eredmeny.Hibak.Add("A készletkorrekció tételtáblája hiányos.");
                return eredmeny;
            }

            HashSet<int> latottTermekAzonositok = new HashSet<int>();
            // Deleted grid rows are skipped because their current values cannot be read.
            foreach (DataRow tetelSor in tetelTabla.Rows.Cast<DataRow>().Where(sor => sor.RowState != DataRowState.Deleted))
            {
                string termekNev = tetelSor.Table.Columns.Contains("Termék") && !tetelSor.IsNull("Termék")
                    ? tetelSor["Termék"].ToString()
                    : "Ismeretlen termék";

                try
                {
                    // Both conversions are inside the try block. A null or non-numeric cell cannot
                    // be converted, so it is caught as a bad-data error for that row and the
                    // remaining rows are still processed.
                    int termekId = Convert.ToInt32(tetelSor["termek_id"]);
                    decimal szamoltMennyiseg = Convert.ToDecimal(tetelSor["Számolt készlet"]);
                    // A product ID of 0 or below is treated as missing.
                    if (termekId <= 0)
                    {
                        eredmeny.Hibak.Add(termekNev + ": hiányzik a termékazonosító.");
                        continue;
                    }

                    // HashSet.Add returns false from the second occurrence on. The first
                    // occurrence is kept and each later one is reported.
                    if (!latottTermekAzonositok.Add(termekId))
                    {
                        eredmeny.Hibak.Add(termekNev + ": a termék többször szerepel.");
                        continue;
                    }

                    eredmeny.MentendoTetelek.Add(new KeszletKorrekcioMentendoTetel
                    {
                        TermekId = termekId,
                        SzamoltMennyiseg = szamoltMennyiseg
                    });
                }
                catch
                {
                    eredmeny.Hibak.Add(termekNev + ": hiányos vagy hibás tételadat.");
                }
            }

            // An empty result gets its own error message, so an empty grid is reported instead of
            // being saved.
            if (eredmeny.MentendoTetelek.Count == 0)
            {
                eredmeny.Hibak.Add("Nincs rögzíthető tétel.");
            }

            return eredmeny;
        }

        // A mentendő tételeket a leltár alapján validálja (létező, készletkezelt termék, áfa,
        // pozitív korrekcióhoz nem negatív nettó beszerzési ár), és elkészíti a mentési terveket.
        internal KeszletKorrekcioMentesElokeszitesEredmeny KeszletkorrekcioMentesElokeszitese(DataSet adatbazis, IEnumerable<KeszletKorrekcioMentendoTetel> mentendoTetelek)
        {
            KeszletKorrekcioMentesElokeszitesEredmeny eredmeny = new KeszletKorrekcioMentesElokeszitesEredmeny();
            DataTable leltarTabla = adatbazis?.Tables["leltar"];
            DataTable keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable keszletkorrekcioTetelekTabla = adatbazis?.Tables["keszletkorrekcio_tetelek"];
            DataTable tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
            DataTable idSzamlalokTabla = adatbazis?.Tables["id_szamlalok"];

            // A missing table is flagged separately, so the caller can show it as an error rather
            // than a row-level warning.
            if (leltarTabla == null || keszletkorrekciokTabla == null || keszletkorrekcioTetelekTabla == null || tranzakciokTabla == null || idSzamlalokTabla == null)
            {
                eredmeny.HianyzoAdatbazisTabla = true;
                eredmeny.Hibak.Add("Hiányzik a készletkorrekció mentéséhez szükséges adatbázistábla.");
                return eredmeny;
            }

            // A null collection is treated as empty, and null items are dropped without an error.
            List<KeszletKorrekcioMentendoTetel> tetelek = (mentendoTetelek ?? Enumerable.Empty<KeszletKorrekcioMentendoTetel>())
                .Where(tetel => tetel != null)
                .ToList();
            HashSet<int> latottTermekAzonositok = new HashSet<int>();

            foreach (KeszletKorrekcioMentendoTetel tetel in tetelek)
            {
                if (tetel.TermekId <= 0)
                {
                    eredmeny.Hibak.Add("Hiányzik egy készletkorrekciós tétel termékazonosítója.");
                    continue;
                }

                if (!latottTermekAzonositok.Add(tetel.TermekId))
                {
                    eredmeny.Hibak.Add("A(z) " + tetel.TermekId + " azonosítójú termék többször szerepel.");
                    continue;
                }

                // Find looks up the leltar row by the table's primary key using the product ID. A
                // missing or deleted row rejects only this item.
                DataRow leltarSor = leltarTabla.Rows.Find(tetel.TermekId);
                if (leltarSor == null || leltarSor.RowState == DataRowState.Deleted)
                {
                    eredmeny.Hibak.Add("A(z) " + tetel.TermekId + " azonosítójú termék már nem található a leltárban.");
                    continue;
                }

                string termekNev = leltarSor.IsNull("nev") ? "Termék #" + tetel.TermekId : leltarSor["nev"].ToString();
                // Corrections are allowed only for stock-managed products. Other products are
                // rejected by name.
                if (!TermekKeszletkezelesKezelo.Keszletkezelt(leltarSor))
                {
                    eredmeny.Hibak.Add(termekNev + ": nem készletkezelt tételhez készletkorrekció nem rögzíthető.");
                    continue;
                }

                // A null recorded quantity counts as 0. The change is counted minus recorded, so
                // counted 7 with recorded 10 gives -3.
                decimal nyilvantartottMennyiseg = leltarSor.IsNull("mennyi") ? 0m : Convert.ToDecimal(leltarSor["mennyi"]);
                decimal keszletvaltozas = tetel.SzamoltMennyiseg - nyilvantartottMennyiseg;
                // VAT matters only when a transaction will be written. An item whose count equals
                // the recorded quantity passes without VAT.
                if (keszletvaltozas != 0m && !AfaKezelo.TryAfaSzazalek(leltarSor, out _))
                {
                    eredmeny.Hibak.Add(termekNev + ": hibás vagy hiányzó áfaérték.");
                    continue;
                }

                // A positive correction needs a non-negative net purchase price, because that
                // price is written into the transaction. Negative corrections need no price.
                if (keszletvaltozas > 0m)
                {
                    if (!leltarSor.Table.Columns.Contains("netto") || leltarSor.IsNull("netto"))
                    {
                        eredmeny.Hibak.Add(termekNev + ": pozitív korrekcióhoz hiányzik a termék nettó beszerzési ára.");
                        continue;
                    }

                    if (Convert.ToDecimal(leltarSor["netto"]) < 0m)
                    {
                        eredmeny.Hibak.Add(termekNev + ": a termék nettó beszerzési ára nem lehet negatív.");
                        continue;
                    }
                }

                eredmeny.Tervek.Add(new KeszletKorrekcioTetelTerv
                {
                    TermekId = tetel.TermekId,
                    LeltarSor = leltarSor,
                    NyilvantartottMennyiseg = nyilvantartottMennyiseg,
                    SzamoltMennyiseg = tetel.SzamoltMennyiseg,
                    Keszletvaltozas = keszletvaltozas
                });
            }

            // If every item was rejected, an extra summary error is added after the individual
            // ones.
            if (eredmeny.Tervek.Count == 0)
            {
                eredmeny.Hibak.Add("Nincs rögzíthető készletkorrekciós tétel.");
            }

            return eredmeny;
        }

        // Ellenőrzi, hogy az automatikus nullázás visszavonható-e: létező, még vissza nem vont
        // nullázás, a hozzá tartozó lezárt kampány megvan, nincs másik aktív kampány, és van
        // visszavonható készletmozgás.
        internal AutomatikusNullazasVisszavonasInditasEredmeny EllenorizAutomatikusNullazasVisszavonasInditast(int eredetiKeszletkorrekcioId, DataSet adatbazis)
        {
            // The tables are stored on the result so that the caller can reuse them after a
            // successful check.
            AutomatikusNullazasVisszavonasInditasEredmeny eredmeny = new AutomatikusNullazasVisszavonasInditasEredmeny
            {
                LeltarTabla = adatbazis?.Tables["leltar"],
                FejlecekTabla = adatbazis?.Tables["keszletkorrekciok"],
                TetelekTabla = adatbazis?.Tables["keszletkorrekcio_tetelek"],
                TranzakciokTabla = adatbazis?.Tables["tranzakciok"],
                IdSzamlalokTabla = adatbazis?.Tables["id_szamlalok"],
                KampanyokTabla = adatbazis?.Tables["leltarkampanyok"]
            };

            // A non-positive ID or any missing table is an error, because the undo writes to all
            // of these tables.
            if (eredetiKeszletkorrekcioId <= 0
                || eredmeny.LeltarTabla == null
                || eredmeny.FejlecekTabla == null
                || eredmeny.TetelekTabla == null
                || eredmeny.TranzakciokTabla == null
                || eredmeny.IdSzamlalokTabla == null
                || eredmeny.KampanyokTabla == null)
            {
                eredmeny.Uzenet = "Hiányzik az automatikus nullázás visszavonásához szükséges adat.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Hiba;
                return eredmeny;
            }

            // Found by primary key. The header must exist, must not be deleted and must have
            // automatikus_nullazas set to true.
            eredmeny.EredetiFejlecSor = eredmeny.FejlecekTabla.Rows.Find(eredetiKeszletkorrekcioId);
            if (eredmeny.EredetiFejlecSor == null
                || eredmeny.EredetiFejlecSor.RowState == DataRowState.Deleted
                || eredmeny.EredetiFejlecSor.IsNull("automatikus_nullazas")
                || !Convert.ToBoolean(eredmeny.EredetiFejlecSor["automatikus_nullazas"]))
            {
                eredmeny.Uzenet = "A kiválasztott korrekció nem automatikus nullázás.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Figyelmeztetes;
                return eredmeny;
            }

            // Any non-deleted header pointing back at this ID means the undo was already done, so
            // each zeroing can be undone only once.
            bool marVisszavontak = eredmeny.FejlecekTabla.Rows
                .Cast<DataRow>()
                .Any(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("visszavonja_keszletkorrekcio_id")
                    && Convert.ToInt32(sor["visszavonja_keszletkorrekcio_id"]) == eredetiKeszletkorrekcioId);
            if (marVisszavontak)
            {
                eredmeny.Uzenet = "Az automatikus nullázás visszavonása már elkészült.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Informacio;
                return eredmeny;
            }

            // The campaign is found by its lezarva being exactly equal to the zeroing header's
            // letrehozva. This holds because MentiKeszletkorrekciot writes one timestamp into both
            // when closing. A campaign whose time does not match exactly is not found, and the
            // undo is refused.
            DateTime nullazasIdopontja = Convert.ToDateTime(eredmeny.EredetiFejlecSor["letrehozva"]);
            eredmeny.KampanySor = eredmeny.KampanyokTabla.Rows
                .Cast<DataRow>()
                .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("lezarva")
                    && Convert.ToDateTime(sor["lezarva"]) == nullazasIdopontja);
            if (eredmeny.KampanySor == null)
            {
                eredmeny.Uzenet = "Az automatikus nullázáshoz tartozó leltárkampány nem található, ezért a visszavonás nem végezhető el biztonságosan.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Hiba;
                return eredmeny;
            }

            // Reopening must not create a second open campaign, so any open campaign blocks the
            // undo.
            if (AktivLeltarkampanySorKeresese(adatbazis) != null)
            {
                eredmeny.Uzenet = "A visszavonás nem végezhető el, mert időközben új leltárkampány indult, és egyszerre csak egy lehet aktív.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Figyelmeztetes;
                return eredmeny;
            }

            // Collects the zeroing's non-zero transactions, linked by kapcsolt_tipus and
            // kapcsolt_id, ordered by transaction ID with null IDs last.
            eredmeny.EredetiTranzakciok = eredmeny.TranzakciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("kapcsolt_tipus")
                    && !sor.IsNull("kapcsolt_id")
                    && !sor.IsNull("keszletvaltozas")
                    && string.Equals(sor["kapcsolt_tipus"].ToString(), "keszletkorrekcio", StringComparison.Ordinal)
                    && Convert.ToInt32(sor["kapcsolt_id"]) == eredetiKeszletkorrekcioId
                    && Convert.ToDecimal(sor["keszletvaltozas"]) != 0m)
                .OrderBy(sor => sor.IsNull("tranzakcio_id") ? int.MaxValue : Convert.ToInt32(sor["tranzakcio_id"]))
                .ToList();
            // A zeroing in which every product was already 0 has item rows but no transactions, so
            // there is nothing to reverse.
            if (eredmeny.EredetiTranzakciok.Count == 0)
            {
                eredmeny.Uzenet = "Az automatikus nullázás nem hozott létre visszavonható készletmozgást.";
                eredmeny.UzenetSzint = AutomatikusNullazasVisszavonasUzenetSzint.Informacio;
                return eredmeny;
            }

            eredmeny.Folytathato = true;
            return eredmeny;
        }

        // Sikertelen mentés után törli az új tranzakció-, tétel- és fejlécsorokat, majd
        // visszaállítja a termékek, a kampány és a számlálók eredeti állapotát.
        private static void VisszaallitKeszletkorrekcioMentesAlapallapotat(
            List<DataRow> ujTranzakcioSorok,
            List<DataRow> ujTetelSorok,
            DataRow ujFejlecSor,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            DataRowAllapotPillanatkep eredetiKampanyAllapot,
            KulcsosDataRowAllapotPillanatkep keszletkorrekcioIdAllapot,
            KulcsosDataRowAllapotPillanatkep keszletkorrekcioTetelIdAllapot,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot,
            KulcsosDataRowAllapotPillanatkep keszletkorrekcioSorszamAllapot = null)
        {
            // New rows are removed before snapshots are restored, in the order transactions,
            // items, then header.
            TorolUjSorokat(ujTranzakcioSorok);
            TorolUjSorokat(ujTetelSorok);
            // Delete on an Added header detaches it. A header that is still Detached was never
            // added and is skipped.
            if (ujFejlecSor != null && ujFejlecSor.RowState != DataRowState.Detached)
            {
                ujFejlecSor.Delete();
            }

            // A null snapshot list is treated as empty.
            foreach (DataRowAllapotPillanatkep allapot in eredetiTermekAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
            {
                DataRowAllapotKezelo.Visszaallit(allapot);
            }

            DataRowAllapotKezelo.Visszaallit(eredetiKampanyAllapot);
            DataRowAllapotKezelo.Visszaallit(keszletkorrekcioIdAllapot);
            DataRowAllapotKezelo.Visszaallit(keszletkorrekcioTetelIdAllapot);
            DataRowAllapotKezelo.Visszaallit(tranzakcioIdAllapot);
            // The document counter snapshot is an optional parameter. Both callers in this class
            // pass it.
            DataRowAllapotKezelo.Visszaallit(keszletkorrekcioSorszamAllapot);
        }

        // Törli a még táblához tartozó új sorokat.
        private static void TorolUjSorokat(List<DataRow> sorok)
        {
            // Rows created in this operation are in the Added state, and Delete on an Added row
            // removes it from the table entirely. Rows that are already Detached are skipped.
            foreach (DataRow sor in sorok)
            {
                if (sor.RowState != DataRowState.Detached)
                {
                    sor.Delete();
                }
            }
        }

        // A nullázás tranzakcióiból termékenként összesíti az ellentétes irányú készletváltozást,
        // és ellenőrzi, hogy a termékek megvannak-e, illetve pozitív mozgáshoz van-e érvényes nettó ár.
        internal AutomatikusNullazasVisszavonasElokeszitesEredmeny AutomatikusNullazasVisszavonasElokeszitese(DataTable leltarTabla, IEnumerable<DataRow> eredetiTranzakciok)
        {
            AutomatikusNullazasVisszavonasElokeszitesEredmeny eredmeny = new AutomatikusNullazasVisszavonasElokeszitesEredmeny();
            Dictionary<int, decimal> termekenkentiValtozas = new Dictionary<int, decimal>();

            // A null collection is treated as empty, which yields no plans and no errors.
            foreach (DataRow tranzakcioSor in eredetiTranzakciok ?? Enumerable.Empty<DataRow>())
            {
                // Invalid transactions are recorded as errors but the loop continues, so every
                // problem is reported in one message.
                if (tranzakcioSor == null
                    || tranzakcioSor.RowState == DataRowState.Deleted
                    || tranzakcioSor.IsNull("termek_id")
                    || tranzakcioSor.IsNull("keszletvaltozas"))
                {
                    eredmeny.Hibak.Add("Az automatikus nullázás egyik tranzakciójából hiányzik a termék- vagy készletváltozás-adat.");
                    continue;
                }

                int termekId = Convert.ToInt32(tranzakcioSor["termek_id"]);
                decimal keszletvaltozas = Convert.ToDecimal(tranzakcioSor["keszletvaltozas"]);
                if (termekId <= 0 || keszletvaltozas == 0m)
                {
                    eredmeny.Hibak.Add("Az automatikus nullázás egyik tranzakciója érvénytelen.");
                    continue;
                }

                // The reversal is the negated sum per product. For example, movements of -3 and -2
                // for product 14 give +5.
                decimal eddigiValtozas = termekenkentiValtozas.TryGetValue(termekId, out decimal meglevo) ? meglevo : 0m;
                termekenkentiValtozas[termekId] = eddigiValtozas - keszletvaltozas;
            }

            // Sorted by product ID, so the plans and the item IDs later assigned to them follow
            // product ID order.
            foreach (KeyValuePair<int, decimal> valtozas in termekenkentiValtozas.OrderBy(elem => elem.Key))
            {
                // A null leltar table makes every product count as not found.
                DataRow leltarSor = leltarTabla?.Rows.Find(valtozas.Key);
                if (leltarSor == null || leltarSor.RowState == DataRowState.Deleted)
                {
                    eredmeny.Hibak.Add("A(z) " + valtozas.Key + " azonosítójú termék már nem található a leltárban.");
                    continue;
                }

                // Only positive reversals need a price, mirroring the validation used for normal
                // corrections.
                if (valtozas.Value > 0m)
                {
                    if (!leltarSor.Table.Columns.Contains("netto") || leltarSor.IsNull("netto"))
                    {
                        eredmeny.Hibak.Add("A(z) " + valtozas.Key + " azonosítójú termék pozitív visszavonási mozgásához hiányzik a nettó beszerzési egységár.");
                        continue;
                    }

                    if (Convert.ToDecimal(leltarSor["netto"]) < 0m)
                    {
                        eredmeny.Hibak.Add("A(z) " + valtozas.Key + " azonosítójú termék nettó beszerzési egységára nem lehet negatív.");
                        continue;
                    }
                }

                // The recorded quantity is the current one, not the one at zeroing time, so
                // movements since the zeroing are preserved.
                decimal nyilvantartottMennyiseg = leltarSor.IsNull("mennyi") ? 0m : Convert.ToDecimal(leltarSor["mennyi"]);
                eredmeny.Tervek.Add(new AutomatikusNullazasVisszavonasTetelTerv
                {
                    TermekId = valtozas.Key,
                    LeltarSor = leltarSor,
                    NyilvantartottMennyiseg = nyilvantartottMennyiseg,
                    Keszletvaltozas = valtozas.Value
                });
            }

            return eredmeny;
        }

        // Az aktív kampány összesítése: az ellenőrzött és a hátralévő készletkezelt termékek
        // száma. Aktív kampány nélkül null.
        public LeltarKampanyAllapot KeszitLeltarKampanyAllapot(DataSet adatbazis)
        {
            // Returns null when no campaign is open or the leltar table is missing, so the caller
            // can hide the campaign status.
            DataRow kampanySor = AktivLeltarkampanySor(adatbazis);
            DataTable leltarTabla = adatbazis?.Tables["leltar"];
            if (kampanySor == null || leltarTabla == null)
            {
                return null;
            }

            // Campaign products are the stock-managed ones, and checked means total minus still
            // flagged. For example, 40 products with 12 flagged give 28 checked and 12 remaining.
            List<DataRow> kampanyTermekek = leltarTabla.Rows
                .Cast<DataRow>()
                .Where(TermekResztVeszALeltarkampanyban)
                .ToList();
            int hatralevoTermekSzam = kampanyTermekek.Count(TermekLeltarozando);

            return new LeltarKampanyAllapot
            {
                LeltarkampanyId = Convert.ToInt32(kampanySor["leltarkampany_id"]),
                Kezdete = Convert.ToDateTime(kampanySor["letrehozva"]),
                EllenorizveTermekSzam = kampanyTermekek.Count - hatralevoTermekSzam,
                HatralevoTermekSzam = hatralevoTermekSzam
            };
        }

        // A készletkorrekciók listája azonosító szerint rendezve, tételekkel, a visszavonási
        // kapcsolatokkal és annak jelzésével, hogy van-e visszavonható készletmozgás.
        public List<KeszletKorrekcioListaElem> KeszitKeszletkorrekcioListat(DataSet adatbazis)
        {
            List<KeszletKorrekcioListaElem> lista = new List<KeszletKorrekcioListaElem>();
            DataTable keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable tetelekTabla = adatbazis?.Tables["keszletkorrekcio_tetelek"];
            DataTable tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
            // Missing header or item tables give an empty list. The transactions table is optional
            // and only affects the undo-availability flag.
            if (keszletkorrekciokTabla == null || tetelekTabla == null)
            {
                return lista;
            }

            // Maps each reverted correction ID to the one that reverted it. If several revert the
            // same ID, the highest reverting ID is kept, so with 12 and 15 both reverting 7, ID 7
            // maps to 15.
            Dictionary<int, int> visszavonasok = new Dictionary<int, int>();
            if (keszletkorrekciokTabla.Columns.Contains("visszavonja_keszletkorrekcio_id"))
            {
                foreach (DataRow visszavonoSor in keszletkorrekciokTabla.Rows
                    .Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted
                        && !sor.IsNull("keszletkorrekcio_id")
                        && !sor.IsNull("visszavonja_keszletkorrekcio_id")))
                {
                    int visszavontId = Convert.ToInt32(visszavonoSor["visszavonja_keszletkorrekcio_id"]);
                    int visszavonoId = Convert.ToInt32(visszavonoSor["keszletkorrekcio_id"]);
                    if (!visszavonasok.TryGetValue(visszavontId, out int eddigiVisszavonoId) || visszavonoId > eddigiVisszavonoId)
                    {
                        visszavonasok[visszavontId] = visszavonoId;
                    }
                }
            }

            // Headers are ordered by ID, with null IDs sorted last and then skipped in the loop.
            foreach (DataRow fejlecSor in keszletkorrekciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted)
                .OrderBy(sor => sor.IsNull("keszletkorrekcio_id") ? int.MaxValue : Convert.ToInt32(sor["keszletkorrekcio_id"])))
            {
                if (fejlecSor.IsNull("keszletkorrekcio_id"))
                {
                    continue;
                }

                int korrekcioId = Convert.ToInt32(fejlecSor["keszletkorrekcio_id"]);
                bool automatikusNullazas = fejlecSor.Table.Columns.Contains("automatikus_nullazas")
                    && !fejlecSor.IsNull("automatikus_nullazas")
                    && Convert.ToBoolean(fejlecSor["automatikus_nullazas"]);
                int? visszavonjaId = !fejlecSor.Table.Columns.Contains("visszavonja_keszletkorrekcio_id") || fejlecSor.IsNull("visszavonja_keszletkorrekcio_id")
                    ? (int?)null
                    : Convert.ToInt32(fejlecSor["visszavonja_keszletkorrekcio_id"]);
                int? visszavonasId = visszavonasok.TryGetValue(korrekcioId, out int visszavonoKorrekcioId)
                    ? visszavonoKorrekcioId
                    : (int?)null;
                // Undo is offered only for an automatic zeroing that is not yet reverted and has
                // at least one non-zero linked transaction. These are the same conditions as the
                // undo check, except the campaign checks.
                bool vanVisszavonhatoMozgas = automatikusNullazas
                    && !visszavonasId.HasValue
                    && tranzakciokTabla != null
                    && tranzakciokTabla.Rows
                        .Cast<DataRow>()
                        .Any(sor => sor.RowState != DataRowState.Deleted
                            && !sor.IsNull("kapcsolt_tipus")
                            && !sor.IsNull("kapcsolt_id")
                            && !sor.IsNull("keszletvaltozas")
                            && string.Equals(sor["kapcsolt_tipus"].ToString(), "keszletkorrekcio", StringComparison.Ordinal)
                            && Convert.ToInt32(sor["kapcsolt_id"]) == korrekcioId
                            && Convert.ToDecimal(sor["keszletvaltozas"]) != 0m);

                // Missing columns or null values become empty strings, and a null letrehozva
                // becomes DateTime.MinValue.
                KeszletKorrekcioListaElem listaElem = new KeszletKorrekcioListaElem
                {
                    KeszletkorrekcioId = korrekcioId,
                    Bizonylatszam = (!fejlecSor.Table.Columns.Contains("bizonylatszam") || fejlecSor.IsNull("bizonylatszam"))
                        ? ""
                        : (fejlecSor["bizonylatszam"]?.ToString() ?? ""),
                    Letrehozva = fejlecSor.IsNull("letrehozva") ? DateTime.MinValue : Convert.ToDateTime(fejlecSor["letrehozva"]),
                    Megjegyzes = fejlecSor.IsNull("megjegyzes") ? "" : (fejlecSor["megjegyzes"]?.ToString()?.Trim() ?? ""),
                    AutomatikusNullazas = automatikusNullazas,
                    VisszavonjaKeszletkorrekcioId = visszavonjaId,
                    VisszavonasKeszletkorrekcioId = visszavonasId,
                    VanVisszavonhatoMozgas = vanVisszavonhatoMozgas
                };

                // Items of this header are ordered by item ID, with null IDs last. The item table
                // is scanned again for each header.
                foreach (DataRow tetelSor in tetelekTabla.Rows
                    .Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted
                        && !sor.IsNull("keszletkorrekcio_id")
                        && Convert.ToInt32(sor["keszletkorrekcio_id"]) == korrekcioId)
                    .OrderBy(sor => sor.IsNull("keszletkorrekcio_tetel_id") ? int.MaxValue : Convert.ToInt32(sor["keszletkorrekcio_tetel_id"])))
                {
                    listaElem.Tetelek.Add(new KeszletKorrekcioTetelElem
                    {
                        TermekId = tetelSor.IsNull("termek_id") ? 0 : Convert.ToInt32(tetelSor["termek_id"]),
                        TermekNev = tetelSor.IsNull("termek_nev") ? "" : (tetelSor["termek_nev"]?.ToString() ?? ""),
                        NyilvantartottMennyiseg = tetelSor.IsNull("nyilvantartott_mennyiseg") ? 0m : Convert.ToDecimal(tetelSor["nyilvantartott_mennyiseg"]),
                        SzamoltMennyiseg = tetelSor.IsNull("szamolt_mennyiseg") ? 0m : Convert.ToDecimal(tetelSor["szamolt_mennyiseg"]),
                        Keszletvaltozas = tetelSor.IsNull("keszletvaltozas") ? 0m : Convert.ToDecimal(tetelSor["keszletvaltozas"]),
                        Me = tetelSor.IsNull("me") ? "" : (tetelSor["me"]?.ToString() ?? "")
                    });
                }

                lista.Add(listaElem);
            }

            return lista;
        }

        // Sikertelen kampányindítás után eltávolítja az új kampány- és korrekciósort,
        // visszaállítja a leltározandó jelöléseket és a számlálókat.
        private static void VisszaallitLeltarkampanyInditasSikertelenMentest(
            DataTable idSzamlalokTabla,
            DataRow ujKampanySor,
            DataRow ujKeszletkorrekcioSor,
            IEnumerable<KeszletKorrekcioKezelo.MezoAllapot> eredetiJelolesek,
            IdSzamlaloAllapot eredetiKampanyIdSzamlaloAllapot,
            IdSzamlaloAllapot eredetiKeszletkorrekcioIdSzamlaloAllapot,
            IdSzamlaloAllapot eredetiKeszletkorrekcioSorszamAllapot)
        {
            // The new correction row is removed before the campaign row. Then each recorded flag
            // is restored and all three counters are put back.
            DataRowAllapotKezelo.EltavolitMuveletSor(ujKeszletkorrekcioSor);
            DataRowAllapotKezelo.EltavolitMuveletSor(ujKampanySor);

            foreach (KeszletKorrekcioKezelo.MezoAllapot allapot in eredetiJelolesek)
            {
                VisszaallitMezoAllapot(allapot);
            }

            IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, eredetiKampanyIdSzamlaloAllapot);
            IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, eredetiKeszletkorrekcioIdSzamlaloAllapot);
            IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, eredetiKeszletkorrekcioSorszamAllapot);
        }

        // Visszaállítja a kampány lezárási mezőjét és a leltározandó jelöléseket.
        private static void VisszaallitLeltarkampanyLezarasSikertelenMentest(
            KeszletKorrekcioKezelo.MezoAllapot eredetiKampanyLezarva,
            IEnumerable<KeszletKorrekcioKezelo.MezoAllapot> eredetiJelolesek)
        {
            // Restores the campaign's lezarva snapshot first, then every recorded flag, each
            // through the same RowState-aware restore.
            VisszaallitMezoAllapot(eredetiKampanyLezarva);
            foreach (KeszletKorrekcioKezelo.MezoAllapot allapot in eredetiJelolesek)
            {
                VisszaallitMezoAllapot(allapot);
            }
        }

        // Rögzíti egy mező értékét és a sor állapotát.
        private static KeszletKorrekcioKezelo.MezoAllapot RogzitMezoAllapot(DataRow sor, string oszlopNev)
        {
            // A null value is stored as DBNull.Value, so writing it back restores an empty cell.
            return new KeszletKorrekcioKezelo.MezoAllapot
            {
                Sor = sor,
                OszlopNev = oszlopNev,
                Ertek = sor.IsNull(oszlopNev) ? DBNull.Value : sor[oszlopNev],
                SorAllapot = sor.RowState
            };
        }

        // Visszaállítja a mentett mező állapotát.
        private static void VisszaallitMezoAllapot(KeszletKorrekcioKezelo.MezoAllapot allapot)
        {
            // Nothing to restore for a null snapshot or a row that is no longer in its table.
            if (allapot?.Sor == null || allapot.Sor.RowState == DataRowState.Detached)
            {
                return;
            }

            // A row that was Unchanged before has only this operation's edits pending, so
            // RejectChanges returns every column to its original value. Otherwise only the
            // recorded column is written back, so that earlier pending edits survive.
            if (allapot.SorAllapot == DataRowState.Unchanged)
            {
                allapot.Sor.RejectChanges();
                return;
            }

            allapot.Sor[allapot.OszlopNev] = allapot.Ertek;
        }

        // A legutóbb indított, le nem zárt leltárkampány sora; ha nincs ilyen, null.
        internal static DataRow AktivLeltarkampanySorKeresese(DataSet adatbazis)
        {
            DataTable kampanyokTabla = adatbazis?.Tables["leltarkampanyok"];
            if (kampanyokTabla == null)
            {
                return null;
            }

            // If several campaigns are open, the latest letrehozva wins and ties go to the higher
            // ID. A null letrehozva sorts as the oldest.
            return kampanyokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("leltarkampany_id")
                    && sor.IsNull("lezarva"))
                .OrderByDescending(sor => sor.IsNull("letrehozva") ? DateTime.MinValue : Convert.ToDateTime(sor["letrehozva"]))
                .ThenByDescending(sor => Convert.ToInt32(sor["leltarkampany_id"]))
                .FirstOrDefault();
        }

        // Az aktív leltárkampány sora; ha nincs, null.
        public DataRow AktivLeltarkampanySor(DataSet adatbazis)
        {
            return AktivLeltarkampanySorKeresese(adatbazis);
        }

        // Egy termék akkor leltározandó, ha van aktív kampány, a termék aktív és készletkezelt,
        // és a kampány kezdete óta még nem szerepelt készletkorrekcióban.
        internal static bool KivantLeltarozandoAllapot(DataSet adatbazis, DataRow termekSor, bool? keszletkezelt = null)
        {
            DataRow kampanySor = AktivLeltarkampanySorKeresese(adatbazis);
            // A missing aktiv value counts as active. Passing keszletkezelt skips the
            // stock-management lookup and uses the given value instead.
            if (kampanySor == null || termekSor == null || termekSor.RowState == DataRowState.Deleted || !TermekBoolErteke(termekSor, "aktiv", true) || !(keszletkezelt ?? TermekKeszletkezelesKezelo.Keszletkezelt(termekSor)))
            {
                return false;
            }

            // A product already counted in this campaign is not to be counted again, that is, one
            // appearing in a correction item created at or after the campaign start.
            return !TermeketLeltaroztakAKampanyban(adatbazis, kampanySor, termekSor);
        }

        // A termék leltározandó jelölését a kívánt állapotra állítja, ha eltér tőle.
        internal static void FrissitLeltarozandoAllapotot(DataSet adatbazis, DataRow termekSor)
        {
            // Rows whose table has no leltarozando column are left alone.
            if (termekSor?.Table == null || !termekSor.Table.Columns.Contains("leltarozando"))
            {
                return;
            }

            bool kivantAllapot = KivantLeltarozandoAllapot(adatbazis, termekSor);
            // Writes only when the stored flag differs from the computed one.
            if (TermekLeltarozando(termekSor) != kivantAllapot)
            {
                termekSor["leltarozando"] = kivantAllapot;
            }
        }

        // Igaz, ha a termék a kampány kezdete óta szerepelt készletkorrekciós tételben.
        private static bool TermeketLeltaroztakAKampanyban(DataSet adatbazis, DataRow kampanySor, DataRow termekSor)
        {
            // Builds the full set of counted IDs on each call. A null azonosito counts as not
            // counted.
            return termekSor != null && termekSor.IsNull("azonosito") == false &&
                KampanybanLeltarozottTermekAzonositok(adatbazis, kampanySor).Contains(Convert.ToInt32(termekSor["azonosito"]));
        }

        // A kampány kezdete óta létrehozott készletkorrekciók tételeiben szereplő termékazonosítók.
        internal static HashSet<int> KampanybanLeltarozottTermekAzonositok(DataSet adatbazis, DataRow kampanySor)
        {
            DataTable keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable tetelekTabla = adatbazis?.Tables["keszletkorrekcio_tetelek"];
            // Missing tables, a missing campaign or a campaign without a start time give an empty
            // set, meaning nothing counts as counted.
            if (keszletkorrekciokTabla == null || tetelekTabla == null || kampanySor == null || kampanySor.IsNull("letrehozva"))
            {
                return new HashSet<int>();
            }

            // Corrections with letrehozva at or after the campaign start belong to the campaign,
            // and their items' product IDs form the result. The campaign's own start correction
            // matches too but has no items.
            DateTime kampanyKezdete = Convert.ToDateTime(kampanySor["letrehozva"]);
            HashSet<int> kampanyKorrekcioAzonositok = keszletkorrekciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("keszletkorrekcio_id")
                    && !sor.IsNull("letrehozva")
                    && Convert.ToDateTime(sor["letrehozva"]) >= kampanyKezdete)
                .Select(sor => Convert.ToInt32(sor["keszletkorrekcio_id"]))
                .ToHashSet();

            return tetelekTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("keszletkorrekcio_id")
                    && !sor.IsNull("termek_id")
                    && kampanyKorrekcioAzonositok.Contains(Convert.ToInt32(sor["keszletkorrekcio_id"])))
                .Select(sor => Convert.ToInt32(sor["termek_id"]))
                .ToHashSet();
        }

        // A leltárkampányban a készletkezelt termékek vesznek részt.
        public static bool TermekResztVeszALeltarkampanyban(DataRow termekSor)
        {
            // Campaign membership is exactly stock-management. Deleted and non-stock rows take no
            // part.
            return TermekKeszletkezelesKezelo.Keszletkezelt(termekSor);
        }

        // Logikai oszlopérték olvasása; hiányzó sor, oszlop vagy érték esetén az alapértéket adja.
        public static bool TermekBoolErteke(DataRow termekSor, string oszlopNev, bool hianyzoErtek)
        {
            // A deleted row's current values cannot be read, so it returns the default just like a
            // missing column or a null value.
            if (termekSor == null || termekSor.RowState == DataRowState.Deleted || termekSor.Table == null
                || !termekSor.Table.Columns.Contains(oszlopNev) || termekSor.IsNull(oszlopNev))
            {
                return hianyzoErtek;
            }

            return Convert.ToBoolean(termekSor[oszlopNev]);
        }

        // A termék leltározandó jelölése; hiányzó érték esetén hamis.
        public static bool TermekLeltarozando(DataRow termekSor)
        {
            // A missing column or null counts as not to be counted.
            return TermekBoolErteke(termekSor, "leltarozando", false);
        }

        // Központi készletkorrekció-mentés: validálás után rögzíti a fejlécet, a tételeket és a
        // készletmozgás-tranzakciókat, frissíti a leltár mennyiségeit és jelöléseit, igény szerint
        // lezárja a kampányt. Mentési hiba esetén visszaállítja az eredeti állapotot.
        internal bool MentiKeszletkorrekciot(
            DataSet adatbazis,
            IEnumerable<KeszletKorrekcioMentendoTetel> mentendoTetelek,
            string megjegyzes,
            KeszletkorrekcioMentesCallbackok callbackok,
            bool automatikusNullazas = false,
            bool leltarkampanyLezarasa = false)
        {
            // Normalized before validation, because the checks read nev, mennyi, netto and the VAT
            // columns of leltar rows.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
            DataTable? leltarTabla = adatbazis?.Tables["leltar"];
            DataTable? keszletkorrekciokTabla = adatbazis?.Tables["keszletkorrekciok"];
            DataTable? keszletkorrekcioTetelekTabla = adatbazis?.Tables["keszletkorrekcio_tetelek"];
            DataTable? tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
            DataTable? idSzamlalokTabla = adatbazis?.Tables["id_szamlalok"];

            // Validation runs before anything changes. Missing tables are shown as an error, and
            // item problems as a warning listing every message.
            KeszletKorrekcioMentesElokeszitesEredmeny elokeszites = KeszletkorrekcioMentesElokeszitese(adatbazis, mentendoTetelek);
            if (!elokeszites.Sikeres)
            {
                callbackok.UzenetMegjelenitese(
                    elokeszites.HianyzoAdatbazisTabla
                        ? "Hiányzik a készletkorrekció mentéséhez szükséges adatbázistábla."
                        : "A készletkorrekció mentése nem történt meg:\r\n\r\n" + string.Join("\r\n", elokeszites.Hibak),
                    "Készletkorrekció",
                    elokeszites.HianyzoAdatbazisTabla ? KeszletkorrekcioMentesUzenetTipus.Hiba : KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes);
                return false;
            }

            List<KeszletKorrekcioTetelTerv> mentesiTervek = elokeszites.Tervek;
            DateTime letrehozasIdopontja = DateTime.Now;
            // Correction, first item and first transaction IDs are read together, before the
            // counters are advanced inside the try block.
            int ujKeszletkorrekcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", keszletkorrekciokTabla, "keszletkorrekcio_id");
            int elsoKeszletkorrekcioTetelId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "keszletkorrekcio_tetel_id", keszletkorrekcioTetelekTabla, "keszletkorrekcio_tetel_id");
            int elsoTranzakcioId = IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "tranzakcio_id", tranzakciokTabla, "tranzakcio_id");

            // Consecutive item IDs. For example, a first ID of 50 with 3 plans gives 50, 51 and
            // 52, and the counter is set to 53.
            for (int index = 0; index < mentesiTervek.Count; index++)
            {
                mentesiTervek[index].KeszletkorrekcioTetelId = elsoKeszletkorrekcioTetelId + index;
            }

            // The open campaign decides three things: the note prefix, whether products are marked
            // counted, and whether this save may close it.
            DataRow aktivKampanySor = AktivLeltarkampanySor(adatbazis);
            DateTime aktivKampanyKezdete = aktivKampanySor == null
                ? DateTime.MinValue
                : Convert.ToDateTime(aktivKampanySor["letrehozva"]);
            // True when a campaign is open but no correction was created at or after its start.
            // The header note then gets the start in yyyy:MM:dd HH:mm form, joined to any user
            // note with " | ".
            bool kampanyonKivuliMentes = aktivKampanySor != null && !keszletkorrekciokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("letrehozva"))
                .Any(sor => Convert.ToDateTime(sor["letrehozva"]) >= aktivKampanyKezdete);
            string megjegyzesErtek = megjegyzes?.Trim() ?? "";
            if (kampanyonKivuliMentes)
            {
                string kampanyIdopont = "Leltárkampány kezdete: " + aktivKampanyKezdete.ToString("yyyy':'MM':'dd HH':'mm");
                megjegyzesErtek = string.IsNullOrWhiteSpace(megjegyzesErtek)
                    ? kampanyIdopont
                    : kampanyIdopont + " | " + megjegyzesErtek;
            }

            DataRow? ujKeszletkorrekcioSor = null;
            List<DataRow> ujKeszletkorrekcioTetelek = new List<DataRow>();
            List<DataRow> ujTranzakcioSorok = new List<DataRow>();
            // Each distinct leltar row is snapshotted, because mennyi and possibly leltarozando
            // are overwritten below.
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = mentesiTervek
                .Select(terv => terv.LeltarSor)
                .Distinct()
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            // Captured whether or not a campaign is open. aktivKampanySor may be null here.
            DataRowAllapotPillanatkep? eredetiKampanyAllapot = DataRowAllapotKezelo.Rogzit(aktivKampanySor);
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "keszletkorrekcio_id");
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioTetelIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "keszletkorrekcio_tetel_id");
            KulcsosDataRowAllapotPillanatkep eredetiTranzakcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "tranzakcio_id");
            KulcsosDataRowAllapotPillanatkep eredetiKeszletkorrekcioSorszamAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(
                idSzamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs("keszletkorrekcio_sorszam", letrehozasIdopontja));
            int tranzakcioId = elsoTranzakcioId;

            try
            {
                // Header and item counters are advanced first. The keyed snapshots restore them if
                // a later step throws.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_id", ujKeszletkorrekcioId + 1);
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "keszletkorrekcio_tetel_id", elsoKeszletkorrekcioTetelId + mentesiTervek.Count);

                ujKeszletkorrekcioSor = keszletkorrekciokTabla.NewRow();
                ujKeszletkorrekcioSor["keszletkorrekcio_id"] = ujKeszletkorrekcioId;
                RogzitoSzemelyKezelo.Rair(ujKeszletkorrekcioSor);
                ujKeszletkorrekcioSor["bizonylatszam"] = BizonylatSorszamKezelo.FoglalKovetkezo(
                    idSzamlalokTabla,
                    keszletkorrekciokTabla,
                    "keszletkorrekcio_sorszam",
                    "KK",
                    letrehozasIdopontja,
                    "bizonylatszam");
                ujKeszletkorrekcioSor["letrehozva"] = letrehozasIdopontja;
                ujKeszletkorrekcioSor["megjegyzes"] = megjegyzesErtek;
                // Only headers with this flag set to true are accepted by the undo check.
                ujKeszletkorrekcioSor["automatikus_nullazas"] = automatikusNullazas;
                ujKeszletkorrekcioSor["visszavonja_keszletkorrekcio_id"] = DBNull.Value;
                keszletkorrekciokTabla.Rows.Add(ujKeszletkorrekcioSor);

                foreach (KeszletKorrekcioTetelTerv terv in mentesiTervek)
                {
                    DataRow ujTetelSor = keszletkorrekcioTetelekTabla.NewRow();
                    ujTetelSor["keszletkorrekcio_tetel_id"] = terv.KeszletkorrekcioTetelId;
                    ujTetelSor["keszletkorrekcio_id"] = ujKeszletkorrekcioId;
                    ujTetelSor["termek_id"] = terv.TermekId;
                    ujTetelSor["termek_nev"] = terv.LeltarSor.IsNull("nev") ? "" : terv.LeltarSor["nev"].ToString();
                    ujTetelSor["me"] = terv.LeltarSor.IsNull("me") ? "" : terv.LeltarSor["me"].ToString();
                    ujTetelSor["nyilvantartott_mennyiseg"] = terv.NyilvantartottMennyiseg;
                    ujTetelSor["szamolt_mennyiseg"] = terv.SzamoltMennyiseg;
                    ujTetelSor["keszletvaltozas"] = terv.Keszletvaltozas;
                    keszletkorrekcioTetelekTabla.Rows.Add(ujTetelSor);
                    ujKeszletkorrekcioTetelek.Add(ujTetelSor);

                    // An unchanged product still gets an item row as a record of the count, but no
                    // transaction.
                    if (terv.Keszletvaltozas == 0m)
                    {
                        continue;
                    }

                    // A missing VAT value throws inside the try block, so the rollback removes all
                    // rows added so far.
                    if (!AfaKezelo.TryAfaSzazalek(terv.LeltarSor, out decimal afaSzazalek))
                    {
                        throw new InvalidOperationException("A készletkorrekciós tranzakcióhoz hiányzik az áfaérték.");
                    }

                    decimal nettoBeszerzesiEgysegar = 0m;
                    if (terv.Keszletvaltozas > 0m)
                    {
                        nettoBeszerzesiEgysegar = Convert.ToDecimal(terv.LeltarSor["netto"]);
                    }

                    // Transaction IDs advance only for written transactions. For example, a first
                    // ID of 200 with changes -3, 0 and +1 uses 200 and 201, and the counter ends
                    // at 202.
                    int aktualisTranzakcioId = tranzakcioId;
                    DataRow ujTranzakcioSor = tranzakciokTabla.NewRow();
                    ujTranzakcioSor["tranzakcio_id"] = aktualisTranzakcioId;
                    ujTranzakcioSor["kapcsolt_tipus"] = "keszletkorrekcio";
                    ujTranzakcioSor["kapcsolt_id"] = ujKeszletkorrekcioId;
                    ujTranzakcioSor["idopont"] = letrehozasIdopontja;
                    ujTranzakcioSor["termek_id"] = terv.TermekId;
                    ujTranzakcioSor["termek_nev"] = terv.LeltarSor.IsNull("nev") ? "" : terv.LeltarSor["nev"].ToString();
                    ujTranzakcioSor["keszletvaltozas"] = terv.Keszletvaltozas;
                    ujTranzakcioSor["me"] = terv.LeltarSor.IsNull("me") ? "" : terv.LeltarSor["me"].ToString();
                    ujTranzakcioSor["afa"] = afaSzazalek;
                    ujTranzakcioSor["netto_egysegar"] = DBNull.Value;
                    ujTranzakcioSor["netto_beszerzesi_egysegar"] = terv.Keszletvaltozas > 0m ? nettoBeszerzesiEgysegar : DBNull.Value;
                    ujTranzakcioSor["brutto_egysegar"] = DBNull.Value;
                    // The transaction note is the trimmed caller note, without the campaign-start
                    // prefix added to the header.
                    ujTranzakcioSor["megjegyzes"] = megjegyzes?.Trim() ?? "";
                    ujTranzakcioSor["elviteli_rendezes"] = "";
                    ujTranzakcioSor["bizonylat_sor_id"] = terv.KeszletkorrekcioTetelId;
                    tranzakciokTabla.Rows.Add(ujTranzakcioSor);
                    ujTranzakcioSorok.Add(ujTranzakcioSor);
                    tranzakcioId++;
                }

                // Leltar quantities change only after every row was created. The quantity becomes
                // the counted value, and campaign products are marked as counted only while a
                // campaign is open.
                foreach (KeszletKorrekcioTetelTerv terv in mentesiTervek)
                {
                    terv.LeltarSor["mennyi"] = terv.SzamoltMennyiseg;
                    if (aktivKampanySor != null && TermekResztVeszALeltarkampanyban(terv.LeltarSor))
                    {
                        terv.LeltarSor["leltarozando"] = false;
                    }
                }

                // Closing happens in the same save as the items and uses the header's timestamp.
                // The undo check depends on that equality.
                if (leltarkampanyLezarasa && aktivKampanySor != null)
                {
                    aktivKampanySor["lezarva"] = letrehozasIdopontja;
                }

                // The transaction counter is set last, to one past the last ID used, or to the
                // starting ID if no transaction was written.
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "tranzakcio_id", tranzakcioId);
                callbackok.AdatbazisMentese!();
            }
            catch (Exception ex)
            {
                // Removes the new transactions, items and header, then restores the product rows,
                // the campaign and the four counters from the snapshots.
                VisszaallitKeszletkorrekcioMentesAlapallapotat(
                    ujTranzakcioSorok,
                    ujKeszletkorrekcioTetelek,
                    ujKeszletkorrekcioSor,
                    eredetiTermekAllapotok,
                    eredetiKampanyAllapot,
                    eredetiKeszletkorrekcioIdAllapot,
                    eredetiKeszletkorrekcioTetelIdAllapot,
                    eredetiTranzakcioIdAllapot,
                    eredetiKeszletkorrekcioSorszamAllapot);

                // The refresh runs after the rollback and before the error message is shown.
                callbackok.RollbackUtanFrissites();
                callbackok.UzenetMegjelenitese(
                    "A készletkorrekció mentése nem történt meg:\r\n\r\n" + ex.Message,
                    "Készletkorrekció",
                    KeszletkorrekcioMentesUzenetTipus.Hiba);
                return false;
            }

            // The success refresh is reached only when the save callback returned without
            // throwing.
            callbackok.SikeresMentesUtanFrissites();
            return true;
        }
    }
}
