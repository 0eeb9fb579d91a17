/*
 * Builds and maintains frozen line-item snapshots of documents in the in-memory DataSet's
 * "bizonylat_tetelek" table, and writes the header totals derived from them. Snapshot rows come
 * from the linked rows in "tranzakciok", aggregated by BizonylatSorOsszevono, or from summing the
 * snapshots of a chain of documents with the sign reversed. NAV fee rows are tagged by a non-null
 * source key, so re-freezing can keep them and skip their sequence numbers. All lookups match the
 * document type case-insensitively and skip deleted rows. New ids come from a max-plus-one scan
 * that also reads the original values of deleted rows.
 */
using System.Data;
using System.Globalization;

namespace LELTAR.Shared;

/// <summary>
/// Befagyasztott bizonylattételek és fejlécösszegek írását végzi a memóriabeli DataSeten.
/// A modul nem kezel adatbázist és nem indít tranzakciót.
/// </summary>
public static class BizonylatPillanatkepIro
{
    /// <summary>
    /// Rule version used when a chain link has no snapshot and its lines are rebuilt from
    /// transaction rows.
    /// </summary>
    public const int LegacySzabalyVerzio = 1;
    /// <summary>
    /// Default rule version for new snapshots and for the header's rule-version column.
    /// </summary>
    public const int AktualisSzabalyVerzio = 2;
    /// <summary>
    /// Optional header column; RairSzabalyVerziot writes it only when the table has it.
    /// </summary>
    public const string SzabalyVerzioOszlop = "szamitasi_szabaly_verzio";
    /// <summary>
    /// Optional item column; a non-null value here is what makes a row count as a NAV fee row in
    /// NavDijsor.
    /// </summary>
    public const string NavForrasKulcsOszlop = "nav_forras_kulcs";

    /// <summary>
    /// A bizonylat befagyasztott tételsorait törlésre jelöli a DataSetben; kérésre a
    /// NAV-díjsorokat megtartja. A törölt sorokat adja vissza.
    /// </summary>
    public static IReadOnlyList<DataRow> TorolKorabbiTeteleket(
        DataSet adatbazis, string bizonylatTipus, int bizonylatId, bool navDijakatMegoriz = false)
    {
        // With the flag off, every live snapshot row of the document is selected; with it on, rows
        // carrying a NAV source key are left out and survive.
        List<DataRow> torolt = BefagyasztottTetelek(adatbazis, bizonylatTipus, bizonylatId)
            .Where(sor => !navDijakatMegoriz || !NavDijsor(sor))
            .ToList();
        foreach (DataRow sor in torolt)
        {
            // Delete only marks rows that were loaded or accepted, so their original values stay
            // readable and KovetkezoAzonosito still counts their ids; rows added since the last
            // AcceptChanges leave the table instead.
            sor.Delete();
        }
        return torolt;
    }

    /// <summary>
    /// Összevont bizonylattételeket ír. Bevételezésnél a járulékos költségek sorai is
    /// hozzákerülnek. A megtartott NAV-díjsorok sorszámait az új sorok kihagyják.
    /// </summary>
    public static IReadOnlyList<DataRow> BefagyasztTeteleket(
        DataSet adatbazis, string bizonylatTipus, int bizonylatId,
        int szabalyVerzio = AktualisSzabalyVerzio,
        IEnumerable<BevetelezesNavForras>? navForrasok = null,
        BevetelezesJarulekosKoltsegek? munkalapKoltsegek = null)
    {
        // A null DataSet or a missing item table yields an empty result instead of an exception.
        DataTable? tetelek = adatbazis?.Tables["bizonylat_tetelek"];
        if (tetelek is null)
        {
            return Array.Empty<DataRow>();
        }

        IReadOnlyList<DataRow> forrasSorok = BizonylatTranzakciosorai(adatbazis!, bizonylatTipus, bizonylatId);
        // The type is compared case-insensitively, so "Bevetelezes" also takes the receiving path
        // with NAV sources; every other type uses the sales aggregation.
        IReadOnlyList<BizonylatSorOsszevono.OsszevontSor> osszevontak =
            string.Equals(bizonylatTipus, "bevetelezes", StringComparison.OrdinalIgnoreCase)
            ? BizonylatSorOsszevono.BevetelezesiSorok(forrasSorok, szabalyVerzio, navForrasok)
            : BizonylatSorOsszevono.EladasiSorok(forrasSorok, szabalyVerzio);
        if (string.Equals(bizonylatTipus, "bevetelezes", StringComparison.OrdinalIgnoreCase))
        {
            // Find needs a primary key on "bevetelezesek"; a missing table gives a null header,
            // which is passed on to Olvas unchanged.
            DataRow? fej = adatbazis!.Tables["bevetelezesek"]?.Rows.Find(bizonylatId);
            // Costs passed in by the caller take precedence over those read from the receipt
            // header.
            var koltsegek = munkalapKoltsegek ?? BevetelezesJarulekosKoltsegKezelo.Olvas(fej, false);
            osszevontak = osszevontak
                .Concat(BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(koltsegek, szabalyVerzio))
                .ToList();
        }

        List<DataRow> letrehozottak = new();
        // Computed once and then incremented for each new row, so ids of rows added in this loop
        // never collide.
        int kovetkezo = KovetkezoAzonosito(tetelek);
        int utolsoSorszam = 0;
        // BefagyasztottTetelek skips deleted rows, so only NAV fee rows still alive reserve their
        // sequence numbers.
        HashSet<int> megtartottSorszamok = BefagyasztottTetelek(adatbazis!, bizonylatTipus, bizonylatId)
            .Where(NavDijsor)
            .Select(sor => Egesz(sor, "sorszam"))
            .ToHashSet();
        foreach (BizonylatSorOsszevono.OsszevontSor sor in osszevontak)
        {
            // Advances to the next free number. With kept fee rows at 2 and 3, three new rows get
            // 1, 4 and 5.
            do { utolsoSorszam++; } while (megtartottSorszamok.Contains(utolsoSorszam));
            // The row is only created here and is attached to the table by the next line.
            DataRow ujSor = LetrehozTetelsort(tetelek, bizonylatTipus, bizonylatId, kovetkezo++, utolsoSorszam, sor);
            tetelek.Rows.Add(ujSor);
            letrehozottak.Add(ujSor);
        }

        return letrehozottak;
    }

    /// <summary>Meglevő, befagyasztott bevételezéshez ír hozzá speciális v2 NAV-díjsort új pillanatképként.</summary>
    public static DataRow HozzafuzBevetelezesiNavDijat(
        DataSet adatbazis, int bizonylatId, string kulcs, string nev, decimal netto, decimal afa,
        decimal? forrasAfa = null, decimal? forrasBrutto = null)
    {
        DataTable tetelek = adatbazis.Tables["bizonylat_tetelek"]!;
        // Rows are sorted by sequence number; an empty list means the receipt has no snapshot to
        // append to.
        IReadOnlyList<DataRow> jelenlegiek = BefagyasztottTetelek(adatbazis, "bevetelezes", bizonylatId);
        // Rejects the call when there is no snapshot, when the key is blank, or when a fee row of
        // this receipt already has the same key, so each key appears at most once per receipt.
        if (jelenlegiek.Count == 0 || string.IsNullOrWhiteSpace(kulcs) || jelenlegiek.Any(sor =>
                NavDijsor(sor) && sor.Field<string>(NavForrasKulcsOszlop) == kulcs))
        {
            throw new InvalidOperationException("A NAV-díjhoz érvényes pillanatkép és egyedi forrássor szükséges.");
        }
        BizonylatSorOsszevono.OsszevontSor dij = BizonylatSorOsszevono.BeszerzesiSzolgaltatasSor(
            nev, netto, afa, AktualisSzabalyVerzio);
        // The fee goes after the highest existing number, e.g. rows 1 to 4 give 5; checked makes
        // an int overflow throw rather than wrap. Max is safe because the list is known to be
        // non-empty.
        DataRow sor = LetrehozTetelsort(
            tetelek, "bevetelezes", bizonylatId, KovetkezoAzonosito(tetelek),
            checked(jelenlegiek.Max(x => Egesz(x, "sorszam")) + 1), dij);
        // Source amounts override the computed VAT and gross only when both are given, and they
        // must add up exactly: net 1000 with VAT 270 requires gross 1270, otherwise it throws
        // before the row is added.
        if (forrasAfa is not null && forrasBrutto is not null)
        {
            if (netto + forrasAfa.Value != forrasBrutto.Value)
            {
                throw new InvalidOperationException("A NAV-díj összegei ellentmondanak egymásnak.");
            }
            sor["afa_osszeg"] = forrasAfa.Value;
            sor["brutto_sorosszeg"] = forrasBrutto.Value;
        }
        // Setting the key marks the row as a NAV fee row, so later re-freezing with the keep flag
        // leaves it in place.
        sor[NavForrasKulcsOszlop] = kulcs;
        tetelek.Rows.Add(sor);
        return sor;
    }

    internal static bool NavDijsor(DataRow sor)
    {
        // If the table has no key column, no row counts as a fee row. The row must be live,
        // because reading a deleted row's current value throws.
        return sor.Table.Columns.Contains(NavForrasKulcsOszlop) && !sor.IsNull(NavForrasKulcsOszlop);
    }

    /// <summary>
    /// Creates a detached row from one aggregated line; the caller adds it to the table, which lets
    /// a caller change fields first.
    /// </summary>
    private static DataRow LetrehozTetelsort(
        DataTable tabla, string bizonylatTipus, int bizonylatId,
        int azonosito, int sorszam, BizonylatSorOsszevono.OsszevontSor sor)
    {
        DataRow ujSor = tabla.NewRow();
        ujSor["bizonylat_tetel_id"] = azonosito;
        // The type is stored in lower case; a null type becomes an empty string.
        ujSor["bizonylat_tipus"] = (bizonylatTipus ?? "").ToLowerInvariant();
        ujSor["bizonylat_id"] = bizonylatId;
        ujSor["sorszam"] = sorszam;
        ujSor["termek_id"] = sor.TermekId;
        ujSor["termek_nev"] = sor.TermekNev;
        ujSor["me"] = sor.Me;
        ujSor["mennyiseg"] = sor.Mennyiseg;
        // A missing original unit price is stored as DBNull, the DataTable's marker for an empty
        // cell.
        ujSor["eredeti_brutto_egysegar"] = sor.EredetiBruttoEgysegar is null
            ? (object)DBNull.Value : sor.EredetiBruttoEgysegar.Value;
        ujSor["netto_egysegar"] = sor.NettoEgysegar;
        ujSor["brutto_egysegar"] = sor.BruttoEgysegar;
        ujSor["afa"] = sor.Afa;
        ujSor["afa_jelleg"] = sor.AfaJelleg;
        // This column is optional and is filled only when both the column and a value exist.
        if (tabla.Columns.Contains("nav_tetel_forras") && sor.NavTetelForras is not null)
        {
            ujSor["nav_tetel_forras"] = sor.NavTetelForras;
        }
        ujSor["netto_sorosszeg"] = sor.NettoSorosszeg;
        ujSor["afa_osszeg"] = sor.AfaOsszeg;
        ujSor["brutto_sorosszeg"] = sor.BruttoSorosszeg;
        ujSor["arkulonbozet"] = sor.Arkulonbozet;
        ujSor["kedvezmeny_egyedi"] = sor.KedvezmenyEgyedi;
        ujSor["tetel_jelleg"] = sor.TetelJelleg;
        return ujSor;
    }

    /// <summary>
    /// A láncban szereplő bizonylatok összegzett sorait ellentett előjellel befagyasztja
    /// a célbizonylathoz.
    /// </summary>
    public static IReadOnlyList<DataRow> BefagyasztEllentettTeteleket(
        DataSet adatbazis, IReadOnlyList<BizonylatPillanatkepKulcs> lancForrasok,
        string celTipus, int celAzonosito)
    {
        // A null DataSet, a missing item table or a null chain list gives an empty result.
        DataTable? tetelek = adatbazis?.Tables["bizonylat_tetelek"];
        if (tetelek is null || lancForrasok is null)
        {
            return Array.Empty<DataRow>();
        }

        // Groups keep the order in which their key first appears across the chain.
        IReadOnlyList<LancSor> osszegzettLancSorok = OsszegzettLancSorok(adatbazis!, lancForrasok);
        List<DataRow> letrehozottak = new();
        int kovetkezo = KovetkezoAzonosito(tetelek);
        int sorszam = 0;
        foreach (LancSor lancSor in osszegzettLancSorok)
        {
            DataRow ujSor = tetelek.NewRow();
            LancSorLeiras osszevont = lancSor.Leiras;
            ujSor["bizonylat_tetel_id"] = kovetkezo++;
            ujSor["bizonylat_tipus"] = (celTipus ?? "").ToLowerInvariant();
            ujSor["bizonylat_id"] = celAzonosito;
            // Numbering restarts at 1 for the target document and does not skip any numbers.
            ujSor["sorszam"] = ++sorszam;
            // Descriptive fields and unit prices are copied as they are. Only quantity and the
            // three line totals are negated below.
            ujSor["termek_id"] = osszevont.TermekId;
            ujSor["termek_nev"] = osszevont.TermekNev;
            ujSor["me"] = osszevont.Me;
            ujSor["afa"] = osszevont.Afa;
            ujSor["afa_jelleg"] = osszevont.AfaJelleg;
            ujSor["netto_egysegar"] = osszevont.NettoEgysegar;
            ujSor["brutto_egysegar"] = osszevont.BruttoEgysegar;
            ujSor["eredeti_brutto_egysegar"] = osszevont.EredetiBruttoEgysegar is null
                ? (object)DBNull.Value : osszevont.EredetiBruttoEgysegar.Value;
            ujSor["arkulonbozet"] = osszevont.Arkulonbozet;
            ujSor["kedvezmeny_egyedi"] = osszevont.KedvezmenyEgyedi;
            ujSor["tetel_jelleg"] = osszevont.TetelJelleg;
            // A chain that sums to 3 units with net 3000 produces a row with -3 units and net
            // -3000, which cancels the chain's totals.
            ujSor["mennyiseg"] = -lancSor.Mennyiseg;
            ujSor["netto_sorosszeg"] = -lancSor.Netto;
            ujSor["afa_osszeg"] = -lancSor.Afa;
            ujSor["brutto_sorosszeg"] = -lancSor.Brutto;
            tetelek.Rows.Add(ujSor);
            letrehozottak.Add(ujSor);
        }
        return letrehozottak;
    }

    /// <summary>A lánc forrásainak sorait kulcs szerint összegzi; a csupa nulla csoportokat elhagyja.</summary>
    private static IReadOnlyList<LancSor> OsszegzettLancSorok(
        DataSet adatbazis, IReadOnlyList<BizonylatPillanatkepKulcs> lancForrasok)
    {
        // Ordinal comparison makes keys case-sensitive, so names that differ only in case form
        // separate groups.
        Dictionary<string, LancSor> csoportok = new(StringComparer.Ordinal);
        List<LancSor> rendezve = new();
        foreach (BizonylatPillanatkepKulcs forras in lancForrasok)
        {
            foreach (LancForrasSor sor in LancElemSorai(adatbazis, forras))
            {
                string kulcs = sor.Kulcs;
                if (!csoportok.TryGetValue(kulcs, out LancSor? csoport))
                {
                    // The description comes from the first row seen with this key. Fields outside
                    // the key, such as original unit price, discount flag and line kind, are taken
                    // from that row only.
                    csoport = new LancSor { Leiras = sor.Leiras };
                    csoportok.Add(kulcs, csoport);
                    rendezve.Add(csoport);
                }
                csoport.Mennyiseg += sor.Mennyiseg;
                csoport.Netto += sor.Netto;
                csoport.Afa += sor.Afa;
                csoport.Brutto += sor.Brutto;
            }
        }
        // Drops groups where all four sums are zero, e.g. +2 units on an invoice and -2 units on a
        // correction with matching totals.
        return rendezve.Where(sor => sor.Mennyiseg != 0 || sor.Netto != 0 || sor.Afa != 0 || sor.Brutto != 0).ToList();
    }

    private static IEnumerable<LancForrasSor> LancElemSorai(DataSet adatbazis, BizonylatPillanatkepKulcs forras)
    {
        IReadOnlyList<DataRow> befagyasztottok = BefagyasztottTetelek(
            adatbazis, forras.BizonylatTipus, forras.BizonylatId);
        // A link that has its own snapshot is read from it.
        if (befagyasztottok.Count > 0)
        {
            return befagyasztottok.Select(LancForrasSor.Befagyasztottbol).ToList();
        }
        // Without a snapshot, the link's lines are rebuilt from its transaction rows with the
        // sales aggregation and the legacy rule version, whatever the link's type.
        return BizonylatSorOsszevono.EladasiSorok(
                BizonylatTranzakciosorai(adatbazis, forras.BizonylatTipus, forras.BizonylatId), LegacySzabalyVerzio)
            .Select(LancForrasSor.Osszevontbol)
            .ToList();
    }

    private static bool Logikai(DataRow sor, string oszlopNev)
    {
        // A missing column or a null cell reads as false.
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            && Convert.ToBoolean(sor[oszlopNev], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A példányhoz tartozó élő, befagyasztott tételsorokat adja sorszám szerint rendezve.
    /// </summary>
    public static IReadOnlyList<DataRow> BefagyasztottTetelek(DataSet adatbazis, string bizonylatTipus, int bizonylatId)
    {
        DataTable? tetelek = adatbazis?.Tables["bizonylat_tetelek"];
        if (tetelek is null)
        {
            return Array.Empty<DataRow>();
        }
        // Rows without a sequence number read as 0 and sort first.
        return tetelek.Rows.Cast<DataRow>()
            .Where(sor => AzonosPillanatkepTipus(sor, bizonylatTipus) && Egesz(sor, "bizonylat_id") == bizonylatId)
            .OrderBy(sor => Egesz(sor, "sorszam"))
            .ToList();
    }

    /// <summary>
    /// Lista/kockanézet jelzések: hány befagyasztott tétel van példányonként, és a
    /// tételösszegek (`SUM(brutto_sorosszeg)`).
    /// </summary>
    public static Dictionary<int, (int TetelDb, decimal KotottOsszeg)> BefagyasztottOsszegzesek(
        DataSet adatbazis, string bizonylatTipus, ISet<int> azonositok)
    {
        Dictionary<int, (int TetelDb, decimal KotottOsszeg)> eredmeny = new();
        DataTable? tetelek = adatbazis?.Tables["bizonylat_tetelek"];
        // Missing inputs or an empty id set return an empty dictionary; ids with no snapshot rows
        // are never added as keys.
        if (tetelek is null || azonositok is null || azonositok.Count == 0)
        {
            return eredmeny;
        }
        foreach (DataRow sor in tetelek.Rows)
        {
            if (!AzonosPillanatkepTipus(sor, bizonylatTipus))
            {
                continue;
            }
            int bizonylatId = Egesz(sor, "bizonylat_id");
            if (!azonositok.Contains(bizonylatId))
            {
                continue;
            }
            // A missing key leaves the default (0, 0), so the first row starts both the count and
            // the sum.
            eredmeny.TryGetValue(bizonylatId, out (int TetelDb, decimal KotottOsszeg) korabbi);
            // A row with a null gross still counts as a line but adds 0 to the sum.
            eredmeny[bizonylatId] = (
                korabbi.TetelDb + 1,
                korabbi.KotottOsszeg + (Decimalis(sor, "brutto_sorosszeg") ?? 0m));
        }
        return eredmeny;
    }

    /// <summary>
    /// A megadott példányok közül azokat adja, amelyek befagyasztott tételei között szerepel a termék.
    /// </summary>
    public static HashSet<int> BefagyasztottTermekBizonylatok(
        DataSet adatbazis, string bizonylatTipus, ISet<int> azonositok, int termekId)
    {
        HashSet<int> eredmeny = new();
        DataTable? tetelek = adatbazis?.Tables["bizonylat_tetelek"];
        if (tetelek is null || azonositok is null || azonositok.Count == 0)
        {
            return eredmeny;
        }
        foreach (DataRow sor in tetelek.Rows)
        {
            // A row without a product id reads as 0, so termekId 0 also matches rows that have
            // none.
            if (!AzonosPillanatkepTipus(sor, bizonylatTipus) || Egesz(sor, "termek_id") != termekId)
            {
                continue;
            }
            int bizonylatId = Egesz(sor, "bizonylat_id");
            if (azonositok.Contains(bizonylatId))
            {
                eredmeny.Add(bizonylatId);
            }
        }
        return eredmeny;
    }

    /// <summary>Élő tételsor, amelynek bizonylattípusa kis- és nagybetűtől függetlenül egyezik.</summary>
    private static bool AzonosPillanatkepTipus(DataRow sor, string bizonylatTipus)
    {
        // Deleted rows must be filtered before any read, since their current values cannot be
        // accessed; Detached is checked as well.
        if (sor.RowState is DataRowState.Deleted or DataRowState.Detached)
        {
            return false;
        }
        return string.Equals(Szoveg(sor, "bizonylat_tipus"), bizonylatTipus ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A befagyasztott tételsorok nettó, ÁFA és bruttó összegét a fejlécbe írja. Kérésre előbb
    /// ellenőrzi, hogy a jóváhagyott bruttó egyezik-e; a kifejezetten meg nem adott 0 nem számít
    /// eltérésnek. Ezután a fizetendő összeget és a számítási szabály verzióját is beírja.
    /// </summary>
    public static void RairFejlecOsszegeket(
        DataSet adatbazis, DataRow fejlecSor, string bizonylatTipus, int bizonylatId,
        string fizetesiMod, int szabalyVerzio = AktualisSzabalyVerzio,
        bool sorokbolSzamol = true, decimal? jovahagyottBrutto = null)
    {
        // A null header, a header not in a table, or a deleted header leaves the header unchanged.
        if (!IrhatoSor(fejlecSor))
        {
            return;
        }

        // With a null DataSet the list is empty and all three totals become 0.
        IReadOnlyList<DataRow> befagyasztottak = BefagyasztottTetelek(adatbazis!, bizonylatTipus, bizonylatId);
        decimal netto = befagyasztottak.Sum(sor => Decimalis(sor, "netto_sorosszeg") ?? 0m);
        decimal afa = befagyasztottak.Sum(sor => Decimalis(sor, "afa_osszeg") ?? 0m);
        decimal brutto = befagyasztottak.Sum(sor => Decimalis(sor, "brutto_sorosszeg") ?? 0m);
        // The check runs before anything is written, so a mismatch throws and leaves the header
        // unchanged.
        if (sorokbolSzamol)
        {
            EllenorizJovahagyottBruttot(
                jovahagyottBrutto ?? Decimalis(fejlecSor, "brutto_vegosszeg"),
                jovahagyottBrutto is not null,
                befagyasztottak.Count, brutto, bizonylatTipus, bizonylatId);
        }
        // Each total is written only if the header has that column.
        RairVegosszeget(fejlecSor, "netto_vegosszeg", netto);
        RairVegosszeget(fejlecSor, "afa_vegosszeg", afa);
        RairVegosszeget(fejlecSor, "brutto_vegosszeg", brutto);
        // The gross just written is read back. If the header has no gross column, the computed sum
        // is used instead.
        RairFizetendoOsszeget(fejlecSor, Decimalis(fejlecSor, "brutto_vegosszeg") ?? brutto, fizetesiMod);
        RairSzabalyVerziot(fejlecSor, szabalyVerzio);
    }

    /// <summary>A számítási szabály verzióját írja a fejlécbe, ha annak van ilyen oszlopa.</summary>
    public static void RairSzabalyVerziot(DataRow fejlecSor, int szabalyVerzio = AktualisSzabalyVerzio)
    {
        // Headers without the column, or headers that are not writable, are skipped.
        if (IrhatoSor(fejlecSor) && fejlecSor.Table.Columns.Contains(SzabalyVerzioOszlop))
        {
            fejlecSor[SzabalyVerzioOszlop] = szabalyVerzio;
        }
    }

    /// <summary>Egy bizonylathoz kapcsolt, még nem törölt tranzakciósorok (SELECT ... WHERE kapcsolt_tipus = ? AND kapcsolt_id = ?).</summary>
    public static IReadOnlyList<DataRow> BizonylatTranzakciosorai(DataSet adatbazis, string bizonylatTipus, int bizonylatId)
    {
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];
        if (tranzakciok is null)
        {
            return Array.Empty<DataRow>();
        }
        // Rows are returned in table order, not sorted; a row with no linked id reads as 0.
        return tranzakciok.Rows.Cast<DataRow>()
            .Where(sor => AzonosTranzakcioTipus(sor, bizonylatTipus)
                          && Egesz(sor, "kapcsolt_id") == bizonylatId)
            .ToList();
    }

    /// <summary>
    /// Lista/kockanézethez: a megadott példányok összes érvényes tranzakciósora,
    /// bizonylat-azonosító szerint csoportosítva — egyetlen DataSet-bejárás a példányonkénti lekérdezés helyett.
    /// </summary>
    public static Dictionary<int, List<DataRow>> BizonylatTranzakcioIndex(
        DataSet adatbazis, string bizonylatTipus, ISet<int> azonositok)
    {
        Dictionary<int, List<DataRow>> eredmeny = new();
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];
        // Missing inputs return an empty dictionary, and ids with no transaction rows get no
        // entry.
        if (tranzakciok is null || azonositok is null || azonositok.Count == 0)
        {
            return eredmeny;
        }
        foreach (DataRow sor in tranzakciok.Rows)
        {
            if (!AzonosTranzakcioTipus(sor, bizonylatTipus))
            {
                continue;
            }
            int bizonylatId = Egesz(sor, "kapcsolt_id");
            if (!azonositok.Contains(bizonylatId))
            {
                continue;
            }
            if (!eredmeny.TryGetValue(bizonylatId, out List<DataRow>? lista))
            {
                // Each list is created the first time its id is met, and rows keep their table
                // order.
                eredmeny[bizonylatId] = lista = new List<DataRow>();
            }
            lista.Add(sor);
        }
        return eredmeny;
    }

    /// <summary>Élő tranzakciósor, amelynek kapcsolt típusa kis- és nagybetűtől függetlenül egyezik.</summary>
    private static bool AzonosTranzakcioTipus(DataRow sor, string bizonylatTipus)
    {
        // Deleted rows are skipped before any value is read.
        if (sor.RowState is DataRowState.Deleted or DataRowState.Detached)
        {
            return false;
        }
        return string.Equals(Szoveg(sor, "kapcsolt_tipus"), bizonylatTipus ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private static int KovetkezoAzonosito(DataTable tabla)
    {
        int max = 0;
        foreach (DataRow sor in tabla.Rows)
        {
            // A deleted row's current values cannot be read, so its original id is used. This way
            // ids of rows marked for deletion are not handed out again before the changes are
            // accepted.
            max = Math.Max(max, sor.RowState == DataRowState.Deleted
                ? EredetiEgesz(sor, "bizonylat_tetel_id") : Egesz(sor, "bizonylat_tetel_id"));
        }
        // An empty table gives 1.
        return max + 1;
    }

    private static int EredetiEgesz(DataRow sor, string oszlopNev)
    {
        // Returns 0 when the column is missing, the original value is null, the value cannot be
        // converted, or there is no original version.
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(sor.Table.Columns[oszlopNev]!, DataRowVersion.Original))
        {
            return 0;
        }
        try
        {
            return Convert.ToInt32(sor[oszlopNev, DataRowVersion.Original], CultureInfo.InvariantCulture);
        }
        catch (InvalidCastException)
        {
            return 0;
        }
        catch (VersionNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Both correction columns must exist on the header, since the indexer setter throws for an
    /// unknown column. Once written, RairFizetendoOsszeget takes its correction branch with these
    /// two values.
    /// </summary>
    internal static void RairKorrekcioFizetest(
        DataRow fejlec, decimal teljesBrutto, decimal korabbanFizetett, string fizetesiMod)
    {
        fejlec["korrekcio_teljes_brutto"] = teljesBrutto;
        fejlec["korrekcio_korabban_fizetett"] = korabbanFizetett;
        RairFizetendoOsszeget(fejlec, teljesBrutto, fizetesiMod);
    }

    private static void RairFizetendoOsszeget(DataRow fejlec, decimal brutto, string fizetesiMod)
    {
        // A header without a payable column is left unchanged.
        if (!fejlec.Table.Columns.Contains("fizetendo_osszeg"))
        {
            return;
        }
        decimal? teljes = Decimalis(fejlec, "korrekcio_teljes_brutto");
        decimal? korabban = Decimalis(fejlec, "korrekcio_korabban_fizetett");
        // Chooses the first case that applies. If both correction columns hold values, they drive
        // the correction calculation and the brutto argument is ignored. Else, if a previously
        // paid amount is present, the correction calculation runs with brutto. Otherwise the plain
        // payable amount for brutto is used.
        fejlec["fizetendo_osszeg"] = teljes is not null && korabban is not null
            ? FizetesiOsszegKezelo.KiszamitKorrekcioFizetendoOsszeget(teljes.Value, korabban.Value, fizetesiMod)
            : Decimalis(fejlec, "korabban_fizetett_osszeg") is decimal korabbanFizetett
                ? FizetesiOsszegKezelo.KiszamitKorrekcioFizetendoOsszeget(brutto, korabbanFizetett, fizetesiMod)
                : FizetendoOsszeg(brutto, fizetesiMod);
    }

    /// <summary>
    /// Returns object so that a rejected payment method can be stored as DBNull.
    /// </summary>
    private static object FizetendoOsszeg(decimal bruttoVegosszeg, string fizetesiMod)
    {
        try
        {
            return FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(bruttoVegosszeg, fizetesiMod);
        }
        catch (ArgumentException)
        {
            return DBNull.Value;
        }
    }

    private static void EllenorizJovahagyottBruttot(
        decimal? jovahagyott, bool kifejezettJovahagyas, int tetelszam, decimal befagyasztottBrutto,
        string bizonylatTipus, int bizonylatId)
    {
        // Nincs tétel vagy jóváhagyott összeg, illetve a nem kifejezetten megadott 0 nem számít jóváhagyásnak.
        if (tetelszam == 0 || jovahagyott is null || (!kifejezettJovahagyas && jovahagyott.Value == 0m))
        {
            return;
        }
        // Compares exact decimals with no tolerance. Lines with gross 1270 and 635 total 1905, so
        // an approved 1900 throws.
        if (jovahagyott.Value == befagyasztottBrutto)
        {
            return;
        }

        // The message uses invariant culture, so amounts always use a period as the decimal
        // separator.
        throw new InvalidOperationException(
            $"A jóváhagyott bruttó végösszeg ({jovahagyott.Value.ToString(CultureInfo.InvariantCulture)}) " +
            $"eltér a befagyasztott tételsorok összegétől ({befagyasztottBrutto.ToString(CultureInfo.InvariantCulture)}). " +
            $"Bizonylat: {bizonylatTipus}#{bizonylatId.ToString(CultureInfo.InvariantCulture)}. " +
            "A bizonylat nem állítható ki, amíg a két érték eltér.");
    }

    private static void RairVegosszeget(DataRow fejlecSor, string oszlopNev, decimal ertek)
    {
        // A missing column is skipped silently, so headers with fewer total columns still accept
        // the rest.
        if (fejlecSor.Table.Columns.Contains(oszlopNev))
        {
            fejlecSor[oszlopNev] = ertek;
        }
    }

    private static bool IrhatoSor(DataRow sor)
    {
        // Writes go only to live rows that belong to a table.
        return sor is not null && sor.Table is not null && sor.RowState != DataRowState.Deleted;
    }

    private static decimal? Decimalis(DataRow sor, string oszlopNev)
    {
        // A missing column or a null cell gives null; callers decide the fallback, usually 0.
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
        {
            return null;
        }
        try
        {
            return Convert.ToDecimal(sor[oszlopNev], CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (InvalidCastException)
        {
            return null;
        }
    }

    private static int Egesz(DataRow sor, string oszlopNev)
    {
        // A missing column, a null cell or an unconvertible value all read as 0, so rows without
        // an id match an id of 0.
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
        {
            return 0;
        }
        try
        {
            return Convert.ToInt32(sor[oszlopNev], CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return 0;
        }
        catch (InvalidCastException)
        {
            return 0;
        }
    }

    private static string Szoveg(DataRow sor, string oszlopNev)
    {
        // A missing column or a null cell reads as an empty string.
        return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev) ? sor[oszlopNev].ToString()! : "";
    }

    /// <summary>
    /// One source line's contribution to a chain group: its grouping key, description and four
    /// signed amounts.
    /// </summary>
    private sealed class LancForrasSor
    {
        internal string Kulcs = "";
        internal LancSorLeiras Leiras = null!;
        internal decimal Mennyiseg;
        internal decimal Netto;
        internal decimal Afa;
        internal decimal Brutto;

        /// <summary>
        /// Reads a snapshot row and uses 0, false or an empty string for missing cells. The line
        /// kind is passed through BizonylatTetelJelleg.Normalizal before it enters the description.
        /// </summary>
        internal static LancForrasSor Befagyasztottbol(DataRow sor)
        {
            LancSorLeiras leiras = new()
            {
                TermekId = Egesz(sor, "termek_id"),
                TermekNev = Szoveg(sor, "termek_nev"),
                Me = Szoveg(sor, "me"),
                Afa = Decimalis(sor, "afa") ?? 0m,
                AfaJelleg = Szoveg(sor, "afa_jelleg"),
                NettoEgysegar = Decimalis(sor, "netto_egysegar") ?? 0m,
                BruttoEgysegar = Decimalis(sor, "brutto_egysegar") ?? 0m,
                EredetiBruttoEgysegar = Decimalis(sor, "eredeti_brutto_egysegar"),
                Arkulonbozet = BizonylatPillanatkepIro.Logikai(sor, "arkulonbozet"),
                KedvezmenyEgyedi = BizonylatPillanatkepIro.Logikai(sor, "kedvezmeny_egyedi"),
                TetelJelleg = BizonylatTetelJelleg.Normalizal(Szoveg(sor, "tetel_jelleg"))
            };
            return new LancForrasSor
            {
                Kulcs = leiras.Kulcs(),
                Leiras = leiras,
                Mennyiseg = Decimalis(sor, "mennyiseg") ?? 0m,
                Netto = Decimalis(sor, "netto_sorosszeg") ?? 0m,
                Afa = Decimalis(sor, "afa_osszeg") ?? 0m,
                Brutto = Decimalis(sor, "brutto_sorosszeg") ?? 0m
            };
        }

        /// <summary>
        /// Copies an aggregated line as is, so snapshot and rebuilt links produce keys built the
        /// same way.
        /// </summary>
        internal static LancForrasSor Osszevontbol(BizonylatSorOsszevono.OsszevontSor sor)
        {
            LancSorLeiras leiras = new()
            {
                TermekId = sor.TermekId,
                TermekNev = sor.TermekNev,
                Me = sor.Me,
                Afa = sor.Afa,
                AfaJelleg = sor.AfaJelleg,
                NettoEgysegar = sor.NettoEgysegar,
                BruttoEgysegar = sor.BruttoEgysegar,
                EredetiBruttoEgysegar = sor.EredetiBruttoEgysegar,
                Arkulonbozet = sor.Arkulonbozet,
                KedvezmenyEgyedi = sor.KedvezmenyEgyedi,
                TetelJelleg = sor.TetelJelleg
            };
            return new LancForrasSor
            {
                Kulcs = leiras.Kulcs(),
                Leiras = leiras,
                Mennyiseg = sor.Mennyiseg,
                Netto = sor.NettoSorosszeg,
                Afa = sor.AfaOsszeg,
                Brutto = sor.BruttoSorosszeg
            };
        }
    }

    /// <summary>
    /// Fields that identify a chain group. Only some of them take part in Kulcs.
    /// </summary>
    private sealed class LancSorLeiras
    {
        internal string TermekNev = "";
        internal string Me = "";
        internal string AfaJelleg = "";
        /// <summary>
        /// Default line kind for a description whose value is never set.
        /// </summary>
        internal string TetelJelleg = "EGYEB";
        internal int TermekId;
        internal decimal Afa;
        internal decimal NettoEgysegar;
        internal decimal BruttoEgysegar;
        internal decimal? EredetiBruttoEgysegar;
        internal bool Arkulonbozet;
        internal bool KedvezmenyEgyedi;

        /// <summary>
        /// Joins product id, name, unit, VAT rate, normalized VAT kind, both unit prices and the
        /// price-difference flag. Original unit price, discount flag and line kind are not part of
        /// the key.
        /// </summary>
        internal string Kulcs()
        {
            // The \x1f control character separates the fields.
            const string sep = "\x1f";
            return string.Join(sep,
                TermekId.ToString(CultureInfo.InvariantCulture),
                TermekNev ?? "",
                Me ?? "",
                Afa.ToString(CultureInfo.InvariantCulture),
                AfaJellegKezelo.Normalizal(AfaJelleg),
                NettoEgysegar.ToString(CultureInfo.InvariantCulture),
                BruttoEgysegar.ToString(CultureInfo.InvariantCulture),
                Arkulonbozet ? "AK" : "");
        }
    }

    /// <summary>
    /// Running totals for one chain group; the description comes from its first source line.
    /// </summary>
    private sealed class LancSor
    {
        internal LancSorLeiras Leiras = null!;
        internal decimal Mennyiseg;
        internal decimal Netto;
        internal decimal Afa;
        internal decimal Brutto;
    }
}
