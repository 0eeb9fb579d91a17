/*
 * Builds display entries for the rows of the "szallitolevelek" table in a DataSet, either for the
 * full list or for a single id. Three entry points feed KeszitListat, which filters the rows and
 * asks BizonylatPillanatkepIro for frozen totals of closed rows. It then builds a transaction
 * index only for the ids that got no frozen total. Each entry takes its item count and gross total
 * from a frozen summary, from frozen item rows, or by grouping live transaction rows.
 * OsszevonhatoKijeloles separately decides whether a selection of entries can be merged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A szállítólevelek listáját építi a felület számára.
/// </summary>
internal static class SzallitolevelListaKezelo
{
    /// <summary>
    /// Returns one entry per usable row, newest first, without item details, so closed rows with a
    /// frozen total show only that total.
    /// </summary>
    public static List<SzallitolevelListaElem> KeszitUjNezetSzallitolevelListat(DataSet adatbazis)
    {
        return KeszitListat(adatbazis);
    }

    internal static SzallitolevelListaElem? KeszitMetaadatot(DataSet adatbazis, int id)
    {
        // SingleOrDefault returns null when the id is absent and throws InvalidOperationException
        // if two rows share the id.
        return KeszitListat(adatbazis, id).SingleOrDefault();
    }

    internal static SzallitolevelListaElem? KeszitReszletet(DataSet adatbazis, int id)
    {
        // Detail mode skips the frozen-summary shortcut, so Tetelek is filled from frozen items or
        // live transactions.
        return KeszitListat(adatbazis, id, reszletekkel: true).SingleOrDefault();
    }

    private static List<SzallitolevelListaElem> KeszitListat(
        DataSet adatbazis,
        int? id = null,
        bool reszletekkel = false)
    {
        List<SzallitolevelListaElem> elemek = new();
        // A null DataSet, or a missing "szallitolevelek" or "tranzakciok" table, yields an empty
        // list instead of an exception. A missing partner table is handled later by PartnerNev.
        if (adatbazis == null) return elemek;

        DataTable? szallitolevelek = adatbazis.Tables["szallitolevelek"];
        DataTable? tranzakciok = adatbazis.Tables["tranzakciok"];
        DataTable? partnerek = adatbazis.Tables["partnerek"];
        if (szallitolevelek == null || tranzakciok == null) return elemek;

        // Deleted rows are dropped first because reading their fields would throw
        // DeletedRowInaccessibleException. Rows without an id are dropped too.
        List<DataRow> listaSorok = szallitolevelek.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          !sor.IsNull("szallitolevel_id") &&
                          (!id.HasValue || Convert.ToInt32(sor["szallitolevel_id"]) == id.Value))
            .ToList();
        HashSet<int> lezartIds = listaSorok
            .Where(sor => LogikaiErtek(sor, "lezart"))
            .Select(sor => Convert.ToInt32(sor["szallitolevel_id"]))
            .ToHashSet();
        Dictionary<int, (int TetelSzam, decimal Osszeg)> befagyasztottOsszegek =
            BizonylatPillanatkepIro.BefagyasztottOsszegzesek(adatbazis, "szallitolevel", lezartIds);
        // Ids that received a frozen total are left out, so their transactions are never read from
        // the index below.
        HashSet<int> eloSajatTetelIds = listaSorok
            .Select(sor => Convert.ToInt32(sor["szallitolevel_id"]))
            .Where(azonosito => !befagyasztottOsszegek.ContainsKey(azonosito))
            .ToHashSet();
        Dictionary<int, List<DataRow>> tranzakcioIndex =
            BizonylatPillanatkepIro.BizonylatTranzakcioIndex(adatbazis, "szallitolevel", eloSajatTetelIds);

        foreach (DataRow sor in listaSorok)
        {
            if (sor.IsNull("szallitolevel_id")) continue;

            int szallitolevelId = Convert.ToInt32(sor["szallitolevel_id"]);
            // A missing partner becomes 0, which OsszevonhatoKijeloles rejects and which
            // PartnerNev resolves through Find.
            int partnerId = sor.IsNull("partner_id") ? 0 : Convert.ToInt32(sor["partner_id"]);
            bool lezart = szallitolevelek.Columns.Contains("lezart") &&
                          !sor.IsNull("lezart") &&
                          Convert.ToBoolean(sor["lezart"]);
            SzallitolevelKorrekcioKapcsolat korrekciosKapcsolat = SzallitolevelKorrekcioKapcsolatKezelo.Keres(adatbazis, sor);
            SzallitolevelListaElem elem = new()
            {
                SzallitolevelId = szallitolevelId,
                Bizonylatszam = sor.IsNull("bizonylatszam") ? "" : sor["bizonylatszam"]?.ToString() ?? "",
                Lezart = lezart,
                VanOsszevonasiElozmeny = szallitolevelek.Columns.Contains("osszevonas_elozmeny_json") &&
                                         !sor.IsNull("osszevonas_elozmeny_json"),
                PartnerId = partnerId,
                PartnerNev = PartnerNev(partnerek, partnerId),
                Letrehozva = sor.IsNull("letrehozva") ? System.DateTime.MinValue : Convert.ToDateTime(sor["letrehozva"]),
                KorrekcioFelirat = korrekciosKapcsolat.AllapotFelirat
            };

            // In list mode a frozen summary wins outright, and Tetelek stays empty.
            if (!reszletekkel && befagyasztottOsszegek.TryGetValue(szallitolevelId, out (int TetelSzam, decimal Osszeg) osszegzes))
            {
                // A lista csak a befagyasztott fejlécösszeget használja,
                // a lezárt tételeket nem tölti fel.
                elem.Tetelszam = osszegzes.TetelSzam;
                elem.BruttoOsszeg = osszegzes.Osszeg;
                elemek.Add(elem);
                continue;
            }

            // Frozen item rows are read only for closed rows in detail mode. Their stored
            // brutto_sorosszeg is added as is, not recomputed.
            IReadOnlyList<DataRow> pillanatkepTetelek =
                lezart && reszletekkel
                    ? BizonylatPillanatkepIro.BefagyasztottTetelek(adatbazis, "szallitolevel", szallitolevelId)
                    : Array.Empty<DataRow>();
            // With no frozen items, control falls through to the live transaction grouping.
            if (pillanatkepTetelek.Count > 0)
            {
                foreach (DataRow tetelSor in pillanatkepTetelek)
                {
                    SzallitolevelTetelElem tetel = new()
                    {
                        TermekId = EgeszErtek(tetelSor, "termek_id"),
                        TermekNev = SzovegErtek(tetelSor, "termek_nev"),
                        Mennyiseg = DecimalisErtek(tetelSor, "mennyiseg"),
                        Me = SzovegErtek(tetelSor, "me"),
                        Afa = DecimalisErtek(tetelSor, "afa"),
                        AfaJelleg = AfaJellegKezelo.Normalizal(SzovegErtek(tetelSor, "afa_jelleg")),
                        NettoEgysegar = DecimalisErtek(tetelSor, "netto_egysegar"),
                        BruttoEgysegar = DecimalisErtek(tetelSor, "brutto_egysegar"),
                        BruttoErtek = DecimalisErtek(tetelSor, "brutto_sorosszeg")
                    };
                    elem.Tetelek.Add(tetel);
                    elem.BruttoOsszeg += tetel.BruttoErtek;
                }
                elem.Tetelszam = elem.Tetelek.Count;
                elemek.Add(elem);
                continue;
            }

            // An id missing from the index gives an empty sequence, leaving Tetelszam and
            // BruttoOsszeg at zero.
            tranzakcioIndex.TryGetValue(szallitolevelId, out List<DataRow>? tetelek);
            foreach (var tetelCsoport in SzallitolevelBizonylatKezelo.TetelCsoportokSorokbol(
                         tetelek ?? Enumerable.Empty<DataRow>(),
                         szallitolevelId,
                         korrekciosKapcsolat.Korrekcios))
            {
                // Each group becomes one item. Descriptive fields and the unit price come from its
                // first part.
                SzallitolevelTetelResz elso = tetelCsoport.First();
                decimal mennyiseg = tetelCsoport.Sum(resz => resz.Mennyiseg);
                // Gross is computed on the summed quantity. For example, parts of 2 and 3 at a
                // unit price of 100 give HivatalosSorOsszeg(5, 100), not the sum of two separate
                // line amounts.
                decimal brutto = PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg, elso.BruttoEgysegar);
                elem.Tetelszam++;
                elem.BruttoOsszeg += brutto;
                if (reszletekkel)
                {
                    SzallitolevelTetelElem tetelElem = new()
                    {
                        TermekId = elso.TermekId,
                        TermekNev = elso.TermekNev,
                        Mennyiseg = mennyiseg,
                        Me = elso.Me,
                        Afa = elso.Afa,
                        AfaJelleg = elso.AfaJelleg,
                        NettoEgysegar = elso.NettoEgysegar,
                        BruttoEgysegar = elso.BruttoEgysegar,
                        BruttoErtek = brutto
                    };
                    // Every transaction row in the group needs a non-null tranzakcio_id, or
                    // Convert.ToInt32 throws.
                    tetelElem.TranzakcioAzonositok.AddRange(tetelCsoport.Select(resz => Convert.ToInt32(resz.TranzakcioSor["tranzakcio_id"])));
                    List<DateTime?> idopontok = tetelCsoport
                        .Select(resz => resz.TranzakcioSor.IsNull("idopont") ? (DateTime?)null : Convert.ToDateTime(resz.TranzakcioSor["idopont"]))
                        .ToList();
                    // Ha bármelyik tranzakcióidő hiányzik, a tételhez nem adunk időpontot.
                    if (idopontok.All(idopont => idopont.HasValue))
                    {
                        // Because of the All check above, Min and Max here run only over non-null
                        // times.
                        tetelElem.ElsoIdopont = idopontok.Min();
                        tetelElem.UtolsoIdopont = idopontok.Max();
                    }
                    elem.Tetelek.Add(tetelElem);
                }
            }

            elemek.Add(elem);
        }

        // Newest first. OrderByDescending is stable, so entries with equal times keep table order.
        return elemek.OrderByDescending(elem => elem.Letrehozva).ToList();
    }

    /// <summary>
    /// Null input counts as empty, and null elements are ignored. The result is true only for two
    /// or more entries, none closed, all with the same positive partner id. For example, partners
    /// {5, 5} give true, {5, 7} give false, and a single entry gives false.
    /// </summary>
    internal static bool OsszevonhatoKijeloles(IEnumerable<SzallitolevelListaElem> kijeloltElemek)
    {
        List<SzallitolevelListaElem> elemek = kijeloltElemek?.Where(elem => elem != null).ToList()
                                              ?? new List<SzallitolevelListaElem>();
        if (elemek.Count < 2 ||
            elemek.Any(elem => elem.Lezart || elem.PartnerId <= 0))
        {
            return false;
        }

        int partnerId = elemek[0].PartnerId;
        return elemek.All(elem => elem.PartnerId == partnerId);
    }

    private static int EgeszErtek(DataRow sor, string oszlopNev)
    {
        // Like the helpers below, this returns a neutral default (0, false, 0m, "") when the
        // column is missing or DBNull. Frozen item rows with fewer columns therefore do not throw.
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? Convert.ToInt32(sor[oszlopNev])
            : 0;
    }

    private static bool LogikaiErtek(DataRow sor, string oszlopNev)
    {
        return sor.Table.Columns.Contains(oszlopNev) &&
               !sor.IsNull(oszlopNev) &&
               Convert.ToBoolean(sor[oszlopNev]);
    }

    private static decimal DecimalisErtek(DataRow sor, string oszlopNev)
    {
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? Convert.ToDecimal(sor[oszlopNev])
            : 0m;
    }

    private static string SzovegErtek(DataRow sor, string oszlopNev)
    {
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? sor[oszlopNev].ToString() ?? ""
            : "";
    }

    private static string PartnerNev(DataTable? partnerekTabla, int partnerId)
    {
        if (partnerekTabla == null)
        {
            // The fallback label is also used when the row is not found or its name is null.
            return "Ismeretlen partner";
        }

        // Rows.Find searches by primary key. It throws MissingPrimaryKeyException if the partner
        // table has none.
        DataRow? sor = partnerekTabla.Rows.Find(partnerId);
        return sor != null && partnerekTabla.Columns.Contains("nev") && !sor.IsNull("nev")
            ? sor["nev"].ToString()!
            : "Ismeretlen partner";
    }
}
