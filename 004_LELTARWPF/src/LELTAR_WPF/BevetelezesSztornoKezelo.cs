/*
 * Voids a closed goods receipt in the in-memory DataSet and persists the change through a
 * caller-supplied save action. Sztornoz validates the inputs and the receipt state, loads the
 * current non-zero item quantities, and snapshots the header and the ID counter. For each item it
 * lowers the stock and appends a negative transaction with negated package data. It then advances
 * the counter, marks the header as voided and refreshes the price cache for each product. If any
 * step or the save throws, the added rows are removed, the snapshots are restored, and the
 * exception message becomes the result.
 */
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Lezárt bevételezés érvénytelenítését végző tranzakcionális szolgáltatás.
/// </summary>
internal static class BevetelezesSztornoKezelo
{
    /// <summary>
    /// A bevételezést érvényteleníti: a tranzakcióból visszavett mennyiséget
    /// visszafordító, mínusz előjelű, me-s sorokat és csomagadatokat vesz fel,
    /// csökkenti a készletet, érvényteleníti a fejsort és frissíti a cache-t.
    /// Minden módosítás visszagörgethető, ha akár a végleges DB-mentés elbukik.
    /// </summary>
    /// <param name="adatbazis">A módosítandó adatbázis (igazítva az egységes sémára).</param>
    /// <param name="bevetelezesId">Az érvénytelenítendő bevételezés id-ja.</param>
    /// <param name="indoklas">
    /// Érvénytelenítési indoklás; null érték esetén üresre normalizálódik.
    /// </param>
    /// <param name="adatbazisMentese">Változás utáni mentési művelet; kivétel esetén a memóriaállapot visszaállítódik.</param>
    internal static BevetelezesSztornoEredmeny Sztornoz(
        DataSet adatbazis,
        int bevetelezesId,
        string indoklas,
        Action adatbazisMentese)
    {
        if (adatbazis == null)
        {
            return Hibas("A bevételezés érvénytelenítéséhez hiányzik az adatbázis.", hiba: true);
        }

        if (adatbazisMentese == null)
        {
            return Hibas("A bevételezés érvénytelenítéséhez hiányzik az adatbázismentési művelet.", hiba: true);
        }

        // The schema is normalized before any table or column is read.
        AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

        DataTable bevetelezesekTabla = adatbazis.Tables["bevetelezesek"];
        DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
        DataTable leltarTabla = adatbazis.Tables["leltar"];
        DataTable idSzamlalokTabla = adatbazis.Tables["id_szamlalok"];
        if (bevetelezesekTabla == null || tranzakciokTabla == null || leltarTabla == null || idSzamlalokTabla == null)
        {
            return Hibas("Hiányzik a bevételezés érvénytelenítéséhez szükséges adatbázistábla.", hiba: true);
        }

        DataRow bevetelezes = bevetelezesekTabla.Rows.Find(bevetelezesId);
        if (bevetelezes == null)
        {
            // A missing, open or already voided receipt is a state refusal, so it sets hiba to
            // false. Setup and data problems set it to true.
            return Hibas("A bevételezés már nem található.", hiba: false);
        }

        // A null "lezart" value counts as not closed.
        bool lezart = !bevetelezes.IsNull("lezart") && Convert.ToBoolean(bevetelezes["lezart"]);
        if (!lezart)
        {
            return Hibas("Csak lezárt bevételezés érvényteleníthető.", hiba: false);
        }

        // If the column is absent, the receipt counts as not voided.
        bool marTorolt = bevetelezesekTabla.Columns.Contains("ervenytelenitve")
            && !bevetelezes.IsNull("ervenytelenitve")
            && Convert.ToBoolean(bevetelezes["ervenytelenitve"]);
        if (marTorolt)
        {
            return Hibas("A bevételezés már érvénytelenítve van.", hiba: false);
        }

        // Only non-zero current quantities are reversed, so items with zero quantity produce no
        // rows.
        List<BevetelezesTranzakcioTetel> aktualisTetelek = BevetelezesTranzakcioKezelo
            .KeszitAktualisTeteleket(tranzakciokTabla, bevetelezesId)
            .Where(tetel => tetel.Mennyiseg != 0)
            .ToList();

        // Every product is checked before any change, so a missing product aborts with nothing
        // modified.
        BevetelezesTranzakcioTetel hianyzoTermek = aktualisTetelek
            .FirstOrDefault(tetel => leltarTabla.Rows.Find(tetel.TermekId) == null);
        if (hianyzoTermek != null)
        {
            return Hibas($"A bevételezés egyik terméke már nem található a leltárban: {hianyzoTermek.TermekNev}", hiba: true);
        }

        // One timestamp is shared by all new rows and by the header fields.
        DateTime ido = DateTime.Now;
        // These snapshots are taken before the try, so the catch can always restore them.
        KulcsosDataRowAllapotPillanatkep bevetelezesAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(bevetelezesekTabla, bevetelezesId);
        KulcsosDataRowAllapotPillanatkep idSzamlalokAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(idSzamlalokTabla, "tranzakcio_id");
        List<DataRowAllapotPillanatkep> leltarAllapotok = [];
        List<DataRow> ujTranzakciok = [];

        try
        {
            // New rows get consecutive IDs: with a next ID of 50 and three items, the rows get 50,
            // 51 and 52, and the counter is set to 53.
            int kovetkezoId = IdSzamlaloKezelo.KovetkezoId(
                idSzamlalokTabla,
                "tranzakcio_id",
                tranzakciokTabla,
                "tranzakcio_id");
            foreach (BevetelezesTranzakcioTetel tetel in aktualisTetelek)
            {
                DataRow leltarSor = leltarTabla.Rows.Find(tetel.TermekId);
                // Each stock row is snapshotted only once, even when several items share a
                // product, so a restore returns the original quantity rather than an intermediate
                // one.
                if (leltarAllapotok.All(allapot => !ReferenceEquals(allapot.Sor, leltarSor)))
                {
                    leltarAllapotok.Add(DataRowAllapotKezelo.Rogzit(leltarSor));
                }

                // Stock drops by the received quantity: a stock of 12 minus an item of 5 leaves 7.
                leltarSor["mennyi"] = Convert.ToDecimal(leltarSor["mennyi"]) - tetel.Mennyiseg;

                DataRow sor = tranzakciokTabla.NewRow();
                sor["tranzakcio_id"] = kovetkezoId;
                sor["kapcsolt_tipus"] = "bevetelezes";
                sor["kapcsolt_id"] = bevetelezesId;
                sor["idopont"] = ido;
                sor["termek_id"] = tetel.TermekId;
                sor["termek_nev"] = tetel.TermekNev;
                sor["keszletvaltozas"] = -tetel.Mennyiseg;
                sor["me"] = tetel.Me;
                sor["afa"] = tetel.Afa;
                if (tranzakciokTabla.Columns.Contains("afa_jelleg"))
                {
                    sor["afa_jelleg"] = AfaJellegKezelo.Normalizal(tetel.AfaJelleg);
                }

                sor["netto_egysegar"] = DBNull.Value;
                sor["netto_beszerzesi_egysegar"] = tetel.NettoBeszerzesiEgysegar;
                sor["brutto_egysegar"] = DBNull.Value;
                sor["megjegyzes"] = "Bevételezés érvénytelenítése (sztornó)";
                sor["elviteli_rendezes"] = "";
                // The package copy keeps every field except Mennyiseg, which is negated to match
                // the negative stock change.
                BevetelezesCsomagAdatok.Ir(sor, tetel.Csomag is null ? null : tetel.Csomag with { Mennyiseg = -tetel.Csomag.Mennyiseg });
                tranzakciokTabla.Rows.Add(sor);
                ujTranzakciok.Add(sor);
                kovetkezoId++;
            }

            IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "tranzakcio_id", kovetkezoId);
            bevetelezes["ervenytelenitve"] = true;
            bevetelezes["ervenytelenitve_ideje"] = ido;
            bevetelezes["ervenytelenitve_oka"] = indoklas ?? "";
            bevetelezes["modositva"] = ido;

            // The cache is refreshed once per distinct product, after stock and transactions are
            // already changed.
            foreach (int termekId in aktualisTetelek.Select(tetel => tetel.TermekId).Distinct())
            {
                BeszerzesiArCacheKezelo.Frissit(adatbazis, termekId);
            }

            // Saving comes last, so a failed save still triggers the in-memory rollback below.
            adatbazisMentese();
        }
        catch (Exception ex)
        {
            // Rollback removes the new transaction rows first, then restores the stock rows, the
            // header and the counter.
            foreach (DataRow ujSor in ujTranzakciok)
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
            }

            foreach (DataRowAllapotPillanatkep leltarAllapot in leltarAllapotok)
            {
                DataRowAllapotKezelo.Visszaallit(leltarAllapot);
            }

            DataRowAllapotKezelo.Visszaallit(bevetelezesAllapot);
            DataRowAllapotKezelo.Visszaallit(idSzamlalokAllapot);
            return Hibas($"A bevételezés érvénytelenítése nem sikerült:{Environment.NewLine}{Environment.NewLine}{ex.Message}", hiba: true);
        }

        return new BevetelezesSztornoEredmeny { Sikeres = true, Uzenet = "A bevételezés érvénytelenítve lett." };
    }

    private static BevetelezesSztornoEredmeny Hibas(string uzenet, bool hiba)
    {
        return new BevetelezesSztornoEredmeny { Sikeres = false, Uzenet = uzenet ?? "", Hiba = hiba };
    }
}
