/*
 * Loads an existing goods receipt from the in-memory DataSet into a new worksheet table so the WPF
 * window can continue editing it. Betolt checks that the required tables and the receipt row exist
 * and that the receipt is not voided. It then builds the item rows from one of two sources: for a
 * closed receipt, from its current transactions, with NAV-sourced rows split back out of them; for
 * an open receipt, from the saved item rows. Header fields, costs, invoice totals and the Excel
 * import state are then read into a BevetelezesiMunkalapAdatok. The current and the saved copy of
 * each header field start from the same values.
 */
using System.Data;

namespace LELTAR_WPF;

// Meglévő bevételezés megnyitásának kis üzleti műveletei. A WPF ablak ezeket használja.
internal static class BevetelezesFolytatasKezelo
{
    internal static BevetelezesFolytatasEredmeny Betolt(
        System.Data.DataSet? adatbazis,
        int bevetelezesId,
        bool ujEladasiArElotoltese = true)
    {
        DataTable? bevetelezekTabla = adatbazis?.Tables["bevetelezesek"];
        DataTable? tetelTabla = adatbazis?.Tables["bevetelezes_tetelek"];
        DataTable? tranzakciokTabla = adatbazis?.Tables["tranzakciok"];
        DataTable? torzsTabla = adatbazis?.Tables["leltar"];
        // Also catches a null DataSet, because every lookup above uses ?. and returns null. The
        // window then receives a failed result instead of an exception.
        if (bevetelezekTabla == null || tetelTabla == null || tranzakciokTabla == null || torzsTabla == null)
        {
            return Hibas("Hiányzik a bevételezés megnyitásához szükséges adatbázistábla.", true, false);
        }

        // Rows.Find searches by the table's primary key, so the receipt table must have its key
        // set on the id. A missing row is reported with both flags false.
        DataRow? bevetelezesSor = bevetelezekTabla.Rows.Find(bevetelezesId);
        if (bevetelezesSor == null)
        {
            return Hibas("A bevételezés már nem található.", false, false);
        }

        // A null lezart value counts as open.
        bool lezart = !bevetelezesSor.IsNull("lezart") && Convert.ToBoolean(bevetelezesSor["lezart"]);
        DataTable tetelek = MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat();
        // The voided check runs only when the column exists, so a table without it never blocks
        // opening.
        if (bevetelezekTabla.Columns.Contains("ervenytelenitve") &&
            !bevetelezesSor.IsNull("ervenytelenitve") &&
            Convert.ToBoolean(bevetelezesSor["ervenytelenitve"]))
        {
            return Hibas(
                "A bevételezés érvénytelenítve lett, ezért nem nyitható meg javításra.",
                true,
                false);
        }

        if (lezart)
        {
            // Lezárt bizonylat esetén a tranzakciók a hiteles kiindulópontok. A bontás miatt létrejött negatív
            // lezáró tranzakció(k) részleteit a tábla őrzi, és eltérő NAV részsorokhoz kapcsolja vissza.
            List<BevetelezesTranzakcioTetel> aktualisTetelek =
                BevetelezesTranzakcioKezelo.KeszitAktualisTeteleket(tranzakciokTabla, bevetelezesId);
            // Negative net quantities are rejected unless the frozen snapshot holds at least one
            // row with a NAV source. Those rows are what the split below uses to explain the
            // negative amounts.
            if (aktualisTetelek.Any(tetel => tetel.Mennyiseg < 0) &&
                !LELTAR.Shared.BizonylatPillanatkepIro
                    .BefagyasztottTetelek(adatbazis!, "bevetelezes", bevetelezesId)
                    .Any(p => !p.IsNull("nav_tetel_forras")))
            {
                return Hibas(
                    "A lezárt bevételezés tranzakciói hibás készletállapotot adnak, ezért nem nyitható meg javításra.",
                    true,
                    false);
            }

            // Products whose transactions net to zero get no worksheet row.
            foreach (BevetelezesTranzakcioTetel tranzakcio in aktualisTetelek.Where(elem => elem.Mennyiseg != 0m))
            {
                DataRow munkalapSor = tetelek.NewRow();
                munkalapSor["termek_id"] = tranzakcio.TermekId;
                munkalapSor["Termék"] = tranzakcio.TermekNev;
                LELTAR.Shared.BevetelezesCsomagAdatok.Ir(munkalapSor, tranzakcio.Csomag);
                munkalapSor["Mennyiség"] = tranzakcio.Mennyiseg;
                munkalapSor["Nettó beszerzési ár"] =
                    tranzakcio.NettoBeszerzesiEgysegar;
                munkalapSor["FAD"] = string.Equals(tranzakcio.AfaJelleg, "FAD", StringComparison.OrdinalIgnoreCase);
                munkalapSor["Áfa"] = tranzakcio.Afa;
                DataRow? torzsSor = torzsTabla.Rows.Find(tranzakcio.TermekId);
                MunkalapUzletiLogika.FrissitBevetelezesiTetelTorzsLeiroAdatokat(munkalapSor, torzsSor);
                // Only this closed-receipt call passes the receipt id to the price snapshot
                // helper. The open branch copies the stored snapshot columns afterwards instead.
                MunkalapUzletiLogika.KitoltBevetelezesiTetelArPillanatkepet(munkalapSor, torzsSor, bevetelezesId, ujEladasiArElotoltese);
                MunkalapUzletiLogika.FrissitBevetelezesiBruttoAr(munkalapSor);
                tetelek.Rows.Add(munkalapSor);
            }

            // Collects the snapshot rows that have a positive product id and a NAV source. Each of
            // them is carved out of the transaction-based rows built above.
            DataRow[] forrasosLezaroTetelek =
                LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottTetelek(adatbazis!, "bevetelezes", bevetelezesId)
                    .Where(p => p.Field<int>("termek_id") > 0 &&
                                p.Table.Columns.Contains("nav_tetel_forras") &&
                                !p.IsNull("nav_tetel_forras"))
                    .ToArray();
            foreach (DataRow forrasTetel in forrasosLezaroTetelek)
            {
                int termekId = forrasTetel.Field<int>("termek_id");
                decimal mennyiseg = forrasTetel.Field<decimal>("mennyiseg");
                decimal ar = forrasTetel.Field<decimal>("netto_egysegar");
                decimal afa = forrasTetel.Field<decimal>("afa");
                string? me = forrasTetel.Field<string>("me");
                bool fad = string.Equals(forrasTetel.Field<string>("afa_jelleg"), "FAD", StringComparison.OrdinalIgnoreCase);
                LELTAR.Shared.BevetelezesNavForras.Metaadat? meta =
                    LELTAR.Shared.BevetelezesNavForras.OlvasMetaadat(forrasTetel.Field<string>("nav_tetel_forras"));
                // Missing metadata, a blank key or a zero quantity makes the whole load fail. No
                // partial worksheet is returned.
                if (meta == null || string.IsNullOrWhiteSpace(meta.Kulcs) || mennyiseg == 0m)
                {
                    return Hibas("A NAV-forrássor metaadata hibás.", true, false);
                }

                // A candidate row must have no NAV source yet and must match on product, unit, net
                // price, VAT, FAD flag and the sign of its quantity. When the metadata has a
                // package, the row's package id, unit price and count must match too. Because the
                // sign must match, a negative source only takes from negative rows.
                List<DataRow> egyezoSorok = tetelek.AsEnumerable()
                    .Where(r =>
                        LELTAR.Shared.BevetelezesNavForras.Olvas(r) == null &&
                        r.Field<int>("termek_id") == termekId &&
                        r.Field<string>("Mértékegység") == me &&
                        r.Field<decimal>("Nettó beszerzési ár") == ar &&
                        r.Field<decimal>("Áfa") == afa &&
                        r.Field<bool>("FAD") == fad &&
                        Math.Sign(r.Field<decimal>("Mennyiség")) == Math.Sign(mennyiseg) &&
                        (meta.Csomag == null ||
                            LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(r) is { } munkalapCsomag &&
                            munkalapCsomag.Azonosito == meta.Csomag.Azonosito &&
                            munkalapCsomag.NettoEgysegar == meta.Csomag.NettoEgysegar &&
                            munkalapCsomag.Darabszam == meta.Csomag.Darabszam)).ToList();
                // Fails when the candidates together hold less quantity, or less package quantity,
                // than the source needs. An empty candidate list sums to zero and the source
                // quantity is non-zero, so this check also protects the egyezoSorok[0] read below.
                if (Math.Abs(egyezoSorok.Sum(r => r.Field<decimal>("Mennyiség"))) < Math.Abs(mennyiseg) ||
                    (meta.Csomag != null &&
                     egyezoSorok.Sum(r => LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(r)!.Mennyiseg) < meta.Csomag.Mennyiseg))
                {
                    return Hibas("A NAV-forrássor nem egyezik a bevételezés aktuális tranzakcióival.", true, false);
                }

                // The line totals come from the frozen snapshot, not from recomputed values. The
                // package and the NAV name come from the metadata.
                var forras = new LELTAR.Shared.BevetelezesNavForras(
                    meta.Kulcs,
                    termekId,
                    forrasTetel.Field<string>("termek_nev"),
                    me,
                    mennyiseg,
                    ar,
                    afa,
                    fad,
                    forrasTetel.Field<decimal>("netto_sorosszeg"),
                    forrasTetel.Field<decimal>("afa_osszeg"),
                    forrasTetel.Field<decimal>("brutto_sorosszeg"))
                { Csomag = meta.Csomag, NavNev = meta.NavNev };

                DataRow uj = tetelek.NewRow();
                // Starts the split-off row as a full copy of the first candidate. Only quantity,
                // package and NAV source are overwritten before the values are recalculated.
                uj.ItemArray = egyezoSorok[0].ItemArray;
                uj["Mennyiség"] = mennyiseg;
                LELTAR.Shared.BevetelezesCsomagAdatok.Ir(uj, meta.Csomag);
                LELTAR.Shared.BevetelezesNavForras.Ir(uj, forras);
                MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(uj);
                decimal maradekForras = mennyiseg;
                foreach (DataRow egyezoSor in egyezoSorok)
                {
                    decimal sorMennyiseg = egyezoSor.Field<decimal>("Mennyiség");
                    // Takes quantity from the candidates in order until the source is covered.
                    // Example: a source of 5 with candidates of 3 and 4. The first gives 3, so its
                    // remainder is 0 and it is removed; 2 is still needed. The second gives 2,
                    // keeps 2, and the loop breaks.
                    decimal elvesz = Math.Sign(maradekForras) * Math.Min(Math.Abs(sorMennyiseg), Math.Abs(maradekForras));
                    decimal sorMaradek = sorMennyiseg - elvesz;
                    LELTAR.Shared.BevetelezesCsomagAdatok? sorCsomag =
                        LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(egyezoSor);
                    if (sorMaradek == 0m)
                    {
                        tetelek.Rows.Remove(egyezoSor);
                    }
                    else
                    {
                        egyezoSor["Mennyiség"] = sorMaradek;
                        if (sorCsomag != null)
                        {
                            // Scales the package quantity down in proportion to the quantity left.
                            // Example: package quantity 8 on a row of 4 that keeps 2 becomes 8 × 2
                            // / 4 = 4.
                            LELTAR.Shared.BevetelezesCsomagAdatok.Ir(
                                egyezoSor,
                                sorCsomag with
                                {
                                    Mennyiseg = sorCsomag.Mennyiseg * sorMaradek / sorMennyiseg
                                });
                        }

                        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(egyezoSor);
                    }

                    maradekForras -= elvesz;
                    if (maradekForras == 0m)
                    {
                        break;
                    }
                }

                // The new row is added only after the candidates have been reduced. It carries the
                // NAV source that the filter above checks through Olvas.
                tetelek.Rows.Add(uj);
            }
        }
        else
        {
            // Open receipts use their saved item rows. Deleted rows and rows without a receipt id
            // are skipped, and the rows are ordered by item id so the worksheet keeps their saved
            // order.
            foreach (DataRow tetel in tetelTabla.Rows.Cast<DataRow>()
                         .Where(sor => sor.RowState != DataRowState.Deleted &&
                                       !sor.IsNull("bevetelezes_id") &&
                                       Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId)
                         .OrderBy(sor => Convert.ToInt32(sor["bevetelezes_tetel_id"])))
            {
                DataRow munkalapSor = tetelek.NewRow();
                munkalapSor["termek_id"] = tetel["termek_id"];
                munkalapSor["Termék"] = tetel["termek_nev"];
                LELTAR.Shared.BevetelezesCsomagAdatok.Ir(
                    munkalapSor, LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(tetel));
                munkalapSor["Mennyiség"] = tetel["mennyiseg"];
                munkalapSor["Nettó beszerzési ár"] =
                    tetel["netto_beszerzesi_egysegar"];
                munkalapSor["FAD"] = tetel.Table.Columns.Contains("afa_jelleg") &&
                                     string.Equals(Convert.ToString(tetel["afa_jelleg"]), "FAD", StringComparison.OrdinalIgnoreCase);
                munkalapSor["Áfa"] = tetel["afa"];
                int termekId = Convert.ToInt32(tetel["termek_id"]);
                DataRow? torzsSor = torzsTabla.Rows.Find(termekId);
                MunkalapUzletiLogika.FrissitBevetelezesiTetelTorzsLeiroAdatokat(
                    munkalapSor,
                    torzsSor);
                MunkalapUzletiLogika.KitoltBevetelezesiTetelArPillanatkepet(
                    munkalapSor,
                    torzsSor,
                    ujEladasiArElotoltese: ujEladasiArElotoltese);
                // Stored snapshots overwrite the values the helper just computed. With uresErtekIs
                // true, a stored null is copied too and clears the computed value.
                AtmasolArPillanatkepetHaVan(
                    tetel, "korabbi_netto_beszerzesi_egysegar", munkalapSor, "Korábbi nettó beszerzési ár", uresErtekIs: true);
                AtmasolArPillanatkepetHaVan(
                    tetel, "regi_brutto_eladasi_egysegar", munkalapSor, "Régi bruttó eladási ár", uresErtekIs: true);
                // A stored null new selling price is copied only when preloading is off. With
                // preloading on, the prefilled price survives an empty stored value.
                AtmasolArPillanatkepetHaVan(
                    tetel,
                    "uj_brutto_eladasi_egysegar",
                    munkalapSor,
                    "Új bruttó eladási ár",
                    uresErtekIs: !ujEladasiArElotoltese);
                LELTAR.Shared.BevetelezesNavForras.Ir(munkalapSor, LELTAR.Shared.BevetelezesNavForras.Olvas(tetel));
                MunkalapUzletiLogika.FrissitBevetelezesiBruttoAr(munkalapSor);
                tetelek.Rows.Add(munkalapSor);
            }
        }

        // Marks every built row Unchanged, so that row states afterwards reflect only the user's
        // edits.
        tetelek.AcceptChanges();
        // Each header value is read once and assigned to both the current and the saved field
        // below. The loaded worksheet therefore starts with no difference from the database.
        int? aktualisBeszallitoId = NullableInt(bevetelezesSor, "beszallito_id");
        DateTime? aktualisAruBeerkezese = NullableDatum(bevetelezesSor, "aru_beerkezese");
        DateTime? aktualisSzamlaKelte = NullableDatum(bevetelezesSor, "szamla_kelte");
        string aktualisSzamlaszam = Szoveg(bevetelezesSor, "szamla_szam");
        LELTAR.Shared.BevetelezesJarulekosKoltsegek aktualisJarulekosKoltsegek =
            LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Olvas(bevetelezesSor, true);
        ExcelBevetelezesImportAllapot? adatbazisbeliExcelAllapot = null;
        string? adatbazisbeliExcelAllapotJson = null;
        // The Excel import state is restored only for open receipts. Closed ones keep both Excel
        // fields null.
        if (!lezart)
        {
            string? excelAllapotJson = bevetelezekTabla.Columns.Contains("excel_import_allapot_json") &&
                                       !bevetelezesSor.IsNull("excel_import_allapot_json")
                ? Convert.ToString(bevetelezesSor["excel_import_allapot_json"])
                : null;
            if (!string.IsNullOrWhiteSpace(excelAllapotJson))
            {
                adatbazisbeliExcelAllapot = ExcelBevetelezesImportAllapotSzerializalo
                    .Deszerializal(excelAllapotJson, adatbazis!, aktualisBeszallitoId);
                if (adatbazisbeliExcelAllapot != null)
                {
                    // The state is serialized again after its automatic links are refreshed. The
                    // saved-JSON baseline then matches the refreshed state rather than the raw
                    // stored text.
                    adatbazisbeliExcelAllapot.FrissitAutomatikusKoteseketUjranyitaskor();
                    adatbazisbeliExcelAllapotJson =
                        ExcelBevetelezesImportAllapotSzerializalo.Szerializal(adatbazisbeliExcelAllapot);
                }
            }
        }

        var adatok = new BevetelezesiMunkalapAdatok(tetelek)
        {
            BevetelezesId = bevetelezesId,
            Bizonylatszam = Szoveg(bevetelezesSor, "bizonylatszam"),
            BeszallitoId = aktualisBeszallitoId,
            AruBeerkezese = aktualisAruBeerkezese,
            SzamlaKelte = aktualisSzamlaKelte,
            Szamlaszam = aktualisSzamlaszam,
            Letrehozva = NullableDatum(bevetelezesSor, "letrehozva"),
            Modositva = NullableDatum(bevetelezesSor, "modositva"),
            Lezart = lezart,
            Lezarva = NullableDatum(bevetelezesSor, "lezarva"),
            MentettBeszallitoId = aktualisBeszallitoId,
            MentettAruBeerkezese = aktualisAruBeerkezese,
            MentettSzamlaKelte = aktualisSzamlaKelte,
            MentettSzamlaszam = aktualisSzamlaszam,
            JarulekosKoltsegek = aktualisJarulekosKoltsegek,
            MentettJarulekosKoltsegek = aktualisJarulekosKoltsegek,
            SzamlaVegosszegek = LELTAR.Shared.BevetelezesSzamlaVegosszegek.Olvas(bevetelezesSor),
            MentettSzamlaVegosszegek = LELTAR.Shared.BevetelezesSzamlaVegosszegek.Olvas(bevetelezesSor),
            ExcelImportAllapot = adatbazisbeliExcelAllapot,
            MentettExcelImportAllapotJson = adatbazisbeliExcelAllapotJson
        };
        return new BevetelezesFolytatasEredmeny { Sikeres = true, Adatok = adatok };
    }

    /// <summary>
    /// Returns null for a missing column or DBNull, otherwise converts the value.
    /// </summary>
    private static int? NullableInt(DataRow sor, string oszlopNev)
    {
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
        {
            return null;
        }

        return Convert.ToInt32(sor[oszlopNev]);
    }

    /// <summary>
    /// Returns silently when either row has no table, or when either column is missing. When
    /// uresErtekIs is false, a null source value leaves the target unchanged.
    /// </summary>
    private static void AtmasolArPillanatkepetHaVan(
        DataRow forras,
        string forrasOszlop,
            DataRow cel,
            string celOszlop,
            bool uresErtekIs = false)
    {
        if (forras?.Table == null ||
            cel?.Table == null ||
            !forras.Table.Columns.Contains(forrasOszlop) ||
            (!uresErtekIs && forras.IsNull(forrasOszlop)) ||
            !cel.Table.Columns.Contains(celOszlop))
        {
            return;
        }

        cel[celOszlop] = forras[forrasOszlop];
    }

    /// <summary>
    /// DateTime.MinValue is treated as "no date" and returns null, just like a missing column or
    /// DBNull.
    /// </summary>
    private static DateTime? NullableDatum(DataRow sor, string oszlopNev)
    {
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
        {
            return null;
        }

        DateTime ertek = Convert.ToDateTime(sor[oszlopNev]);
        return ertek != DateTime.MinValue ? ertek : null;
    }

    /// <summary>
    /// Returns an empty string for a missing column or DBNull, and never returns null.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlopNev)
    {
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? sor[oszlopNev].ToString() ?? ""
            : "";
    }

    /// <summary>
    /// Builds a failed result, with a null message replaced by an empty string. Callers in this
    /// class pass hiba true for every failure except a receipt that was not found.
    /// </summary>
    private static BevetelezesFolytatasEredmeny Hibas(string uzenet, bool hiba, bool tajekoztato)
    {
        return new BevetelezesFolytatasEredmeny
        {
            Sikeres = false,
            Uzenet = uzenet ?? "",
            Hiba = hiba,
            Tajekoztato = tajekoztato
        };
    }
}
