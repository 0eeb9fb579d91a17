/*
 * Builds a searchable index of sales documents and goods receipts from a DataSet, then filters it
 * by a search text and records why each hit matched. KeszitIndexet takes the header lists from the
 * two list builders and adds two product maps: sales are keyed by "type:id" strings and receipts
 * by receipt id. Keres walks both header lists and checks product, partner and document-number
 * fields as the mode allows. It joins the distinct reasons with "; " and sorts each result list
 * newest first. A built index can be reused across searches, while the DataSet overload of Keres
 * rebuilds it on every call.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A központi bizonylatkereső adatait állítja össze és szűri.
/// </summary>
internal static class BizonylatKeresesKezelo
{
    /// <summary>
    /// Returns an empty result for a null DataSet or a blank text before any index is built.
    /// </summary>
    internal static BizonylatKeresesiEredmeny Keres(
        DataSet adatbazis,
        string keresoszoveg,
        BizonylatKeresesiMod mod)
    {
        string keresett = (keresoszoveg ?? "").Trim();
        if (adatbazis == null || keresett.Length == 0)
        {
            return new BizonylatKeresesiEredmeny();
        }

        return Keres(KeszitIndexet(adatbazis), keresett, mod);
    }

    internal static BizonylatKeresesiIndex KeszitIndexet(DataSet adatbazis)
    {
        if (adatbazis == null)
        {
            // A null DataSet gives empty header lists paired with null product maps.
            return new BizonylatKeresesiIndex(
                Array.Empty<BizonylatListaElem>(),
                null,
                Array.Empty<BevetelezesListaElem>(),
                null);
        }

        List<BizonylatListaElem> eladasok = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis, null).ToList();
        List<BevetelezesListaElem> bevetelezesek = BevetelezesListaKezelo.KeszitListat(adatbazis).ToList();
        return new BizonylatKeresesiIndex(
            eladasok,
            KeszitEladasiTermekIndexet(adatbazis, eladasok),
            bevetelezesek,
            KeszitBevetelezesiTermekIndexet(adatbazis));
    }

    internal static BizonylatKeresesiEredmeny Keres(
        BizonylatKeresesiIndex index,
        string keresoszoveg,
        BizonylatKeresesiMod mod)
    {
        BizonylatKeresesiEredmeny eredmeny = new BizonylatKeresesiEredmeny();
        // The text is trimmed before matching, so " 123 " finds "123"; null or whitespace-only
        // text returns the empty result.
        string keresett = (keresoszoveg ?? "").Trim();
        if (index == null || keresett.Length == 0)
        {
            return eredmeny;
        }

        foreach (BizonylatListaElem fejlec in index.Eladasok)
        {
            List<string> okok = new List<string>();
            // Same "type:id" key that KeszitEladasiTermekIndexet stores the product sets under.
            string fejlecKulcs = EladasKulcs(fejlec);

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Termek)
            {
                if (index.EladasiTermekek.TryGetValue(fejlecKulcs, out HashSet<string> termekek))
                {
                    // Only the first matching product value in the set's enumeration order is
                    // reported, even when several match.
                    string termek = termekek.FirstOrDefault(nev => Tartalmaz(nev, keresett));
                    if (!string.IsNullOrEmpty(termek))
                    {
                        okok.Add("Termék: " + termek);
                    }
                }
            }

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Partner)
            {
                if (TablaKeresesKezelo.PartnerNevTartalmaz(fejlec.PartnerNev, keresett))
                {
                    okok.Add("Partner: " + fejlec.PartnerNev);
                }
            }

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Bizonylatszam)
            {
                if (Tartalmaz(fejlec.Bizonylatszam, keresett))
                {
                    okok.Add("Bizonylatszám: " + fejlec.Bizonylatszam);
                }
            }

            if (okok.Count > 0)
            {
                eredmeny.Eladasok.Add(new EladasiBizonylatKeresesiTalalat
                {
                    Bizonylat = fejlec,
                    TalalatOka = string.Join("; ", okok.Distinct())
                });
            }
        }

        foreach (BevetelezesListaElem fejlec in index.Bevetelezesek)
        {
            List<string> okok = new List<string>();

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Termek)
            {
                if (index.BevetelezesiTermekek.TryGetValue(fejlec.BevetelezesId, out HashSet<string> termekek))
                {
                    string termek = termekek.FirstOrDefault(nev => Tartalmaz(nev, keresett));
                    if (!string.IsNullOrEmpty(termek))
                    {
                        okok.Add("Termék: " + termek);
                    }
                }
            }

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Partner)
            {
                // Either the full or the short supplier name can match, but the reason always
                // shows the full name.
                if (TablaKeresesKezelo.PartnerNevTartalmaz(fejlec.BeszallitoNev, keresett)
                    || TablaKeresesKezelo.PartnerNevTartalmaz(fejlec.BeszallitoRovidNev, keresett))
                {
                    okok.Add("Beszállító: " + fejlec.BeszallitoNev);
                }
            }

            if (mod == BizonylatKeresesiMod.Minden || mod == BizonylatKeresesiMod.Bizonylatszam)
            {
                if (Tartalmaz(fejlec.Bizonylatszam, keresett))
                {
                    okok.Add("Bizonylatszám: " + fejlec.Bizonylatszam);
                }

                // In Bizonylatszam mode a receipt also matches on its supplier invoice number,
                // which adds a second reason.
                if (Tartalmaz(fejlec.Szamlaszam, keresett))
                {
                    okok.Add("Szállítói számlaszám: " + fejlec.Szamlaszam);
                }
            }

            if (okok.Count > 0)
            {
                eredmeny.Bevetelezesek.Add(new BevetelezesiBizonylatKeresesiTalalat
                {
                    Bevetelezes = fejlec,
                    TalalatOka = string.Join("; ", okok.Distinct())
                });
            }
        }

        // Sorts descending by date, then by id; for two hits on the same day with ids 7 and 12, 12
        // comes first.
        eredmeny.Eladasok.Sort((bal, jobb) =>
        {
            int datum = jobb.Datum.CompareTo(bal.Datum);
            return datum != 0 ? datum : jobb.Azonosito.CompareTo(bal.Azonosito);
        });
        eredmeny.Bevetelezesek.Sort((bal, jobb) =>
        {
            int datum = jobb.Datum.CompareTo(bal.Datum);
            return datum != 0 ? datum : jobb.Azonosito.CompareTo(bal.Azonosito);
        });
        return eredmeny;
    }

    /// <summary>
    /// Maps each sales header key to the product search values of the "tranzakciok" rows linked to
    /// it. A transaction links through kapcsolt_tipus:kapcsolt_id. A header with a delivery-note id
    /// links through "szallitolevel:&lt;id&gt;" instead of its own type:id, so every header sharing
    /// that note gets the note's products. Key lookups ignore case ordinally.
    /// </summary>
    private static Dictionary<string, HashSet<string>> KeszitEladasiTermekIndexet(
        DataSet adatbazis,
        IEnumerable<BizonylatListaElem> eladasok)
    {
        Dictionary<string, HashSet<string>> index = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];
        if (tranzakciok == null)
        {
            return index;
        }

        Dictionary<string, List<string>> fejlecKulcsok = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (BizonylatListaElem fejlec in eladasok ?? Array.Empty<BizonylatListaElem>())
        {
            // Example: a header with SzallitolevelId 5 gets the linking key "szallitolevel:5", and
            // a transaction with kapcsolt_tipus "szallitolevel" and kapcsolt_id 5 is attached to
            // it.
            string kapcsoltKulcs = fejlec.SzallitolevelId.HasValue
                ? "szallitolevel:" + fejlec.SzallitolevelId.Value
                : fejlec.TipusKulcs + ":" + fejlec.Azonosito;
            if (!fejlecKulcsok.TryGetValue(kapcsoltKulcs, out List<string> kulcsok))
            {
                kulcsok = new List<string>();
                fejlecKulcsok[kapcsoltKulcs] = kulcsok;
            }
            // A list is kept because several headers can share one linking key, and each of them
            // receives the products.
            kulcsok.Add(EladasKulcs(fejlec));
        }

        foreach (DataRow sor in tranzakciok.Rows)
        {
            // Deleted rows are skipped because reading their current values throws in ADO.NET.
            if (sor.RowState == DataRowState.Deleted)
            {
                continue;
            }

            string kapcsoltTipus = Szoveg(sor, "kapcsolt_tipus");
            int kapcsoltId = Egesz(sor, "kapcsolt_id");
            string kapcsoltKulcs = kapcsoltTipus + ":" + kapcsoltId;
            // Transactions whose linking key matches no listed header are ignored.
            if (!fejlecKulcsok.TryGetValue(kapcsoltKulcs, out List<string> fejlecek))
            {
                continue;
            }

            int termekId = Egesz(sor, "termek_id");
            string termekNev = Szoveg(sor, "termek_nev");
            string[] ertekek = TermekKeresesiErtekek(adatbazis, termekId, termekNev);
            // A row with no name and no positive product id has nothing to search by.
            if (ertekek.Length == 0)
            {
                continue;
            }

            foreach (string fejlecKulcs in fejlecek)
            {
                if (!index.TryGetValue(fejlecKulcs, out HashSet<string> termekek))
                {
                    // Culture-aware, case-insensitive sets store names that differ only in case
                    // once.
                    termekek = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    index[fejlecKulcs] = termekek;
                }

                foreach (string ertek in ertekek)
                {
                    termekek.Add(ertek);
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Merges two sources into one product set per receipt id. The first is receipt item rows,
    /// keyed by bevetelezes_id. The second is transactions whose kapcsolt_tipus equals
    /// "bevetelezes", ignoring case, keyed by kapcsolt_id.
    /// </summary>
    private static Dictionary<int, HashSet<string>> KeszitBevetelezesiTermekIndexet(DataSet adatbazis)
    {
        Dictionary<int, HashSet<string>> index = new Dictionary<int, HashSet<string>>();
        DataTable? tetelek = adatbazis?.Tables["bevetelezes_tetelek"];
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];

        if (tetelek != null)
        {
            foreach (DataRow sor in tetelek.Rows)
            {
                if (sor.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                HozzaadBevetelezesiTermeket(index, adatbazis, Egesz(sor, "bevetelezes_id"), Egesz(sor, "termek_id"), Szoveg(sor, "termek_nev"));
            }
        }

        if (tranzakciok != null)
        {
            foreach (DataRow sor in tranzakciok.Rows)
            {
                if (sor.RowState == DataRowState.Deleted
                    || !string.Equals(Szoveg(sor, "kapcsolt_tipus"), "bevetelezes", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                HozzaadBevetelezesiTermeket(index, adatbazis, Egesz(sor, "kapcsolt_id"), Egesz(sor, "termek_id"), Szoveg(sor, "termek_nev"));
            }
        }

        return index;
    }

    private static void HozzaadBevetelezesiTermeket(
        IDictionary<int, HashSet<string>> index,
        DataSet adatbazis,
        int bevetelezesId,
        int termekId,
        string termekNev)
    {
        // Ids of zero or less, including the 0 returned for a missing or null column, add nothing.
        if (bevetelezesId <= 0)
        {
            return;
        }

        string[] ertekek = TermekKeresesiErtekek(adatbazis, termekId, termekNev);
        if (ertekek.Length == 0)
        {
            return;
        }

        if (!index.TryGetValue(bevetelezesId, out HashSet<string> termekek))
        {
            termekek = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            index[bevetelezesId] = termekek;
        }

        foreach (string ertek in ertekek)
        {
            termekek.Add(ertek);
        }
    }

    /// <summary>
    /// Collects the values a product can be found by: its trimmed name, "#" plus its id (so "#42"
    /// finds product 42), and its original and displayed article numbers when the id is positive.
    /// The result is empty when there is no name and the id is not positive.
    /// </summary>
    private static string[] TermekKeresesiErtekek(DataSet adatbazis, int termekId, string termekNev)
    {
        HashSet<string> ertekek = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        if (!string.IsNullOrWhiteSpace(termekNev))
        {
            ertekek.Add(termekNev.Trim());
        }

        if (termekId > 0)
        {
            ertekek.Add("#" + termekId);
            foreach (string cikkszam in TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, termekId)
                         .Concat(TermekCikkszamKezelo.MegjelenitettCikkszamok(adatbazis, termekId)))
            {
                ertekek.Add(cikkszam);
            }
        }

        return ertekek.ToArray();
    }

    /// <summary>
    /// Shared key format for building the sales product map and for looking it up in Keres.
    /// </summary>
    private static string EladasKulcs(BizonylatListaElem fejlec)
    {
        return fejlec.TipusKulcs + ":" + fejlec.Azonosito;
    }

    /// <summary>
    /// A culture-aware, case-insensitive substring test; null or empty text never matches.
    /// </summary>
    private static bool Tartalmaz(string szoveg, string keresett)
    {
        return !string.IsNullOrEmpty(szoveg) && szoveg.IndexOf(keresett, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns 0 for a null row, a missing column or DBNull; other values go through
    /// Convert.ToInt32, which throws if a value is not numeric.
    /// </summary>
    private static int Egesz(DataRow sor, string oszlop)
    {
        return sor != null && sor.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToInt32(sor[oszlop])
            : 0;
    }

    /// <summary>
    /// Returns "" for a null row, a missing column or DBNull.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlop)
    {
        return sor != null && sor.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? sor[oszlop].ToString() ?? ""
            : "";
    }
}
