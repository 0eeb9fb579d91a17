/*
 * Records stock movements for outgoing documents in a DataSet: one header row per source (journal
 * environment, issuer tax number, document number, batch index), plus one link row per document
 * item, each pointing to a transaction row that changes the product's quantity in "leltar". Betolt
 * checks the source and the whole stored link state, then returns the items already saved for that
 * source. Ment calls Betolt first, skips items already saved, writes the missing header,
 * transaction and link rows, adjusts stock, runs the stock invariant and then calls the caller's
 * save action. If anything fails before that save is accepted, Ment undoes its in-memory changes.
 * For correction headers, EllenorizInvarianst replays each correction chain against the original
 * document's stored movement.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

public static class NavKimenoKeszletKezelo
{
    /// <summary>
    /// KapcsoltTipus is written into each transaction's kapcsolt_tipus. The invariant check
    /// requires every transaction with that value to be referenced by exactly one link row.
    /// </summary>
    public const string FejlecTabla = "nav_kimeno_keszletek", TetelTabla = "nav_kimeno_tetelkotesek",
        FejlecId = "nav_kimeno_keszlet_id", TetelId = "nav_kimeno_tetelkotes_id", KapcsoltTipus = "nav_kimeno_keszlet";
    /// <summary>
    /// The tables that Ment changes: header, links, transactions, product stock ("leltar") and the
    /// id counters.
    /// </summary>
    public static IReadOnlyList<string> MentendoTablak { get; } =
        [FejlecTabla, TetelTabla, "tranzakciok", "leltar", "id_szamlalok"];
    /// <summary>
    /// Returns an empty list when no header exists for the source. Throws if the stored header's
    /// hash, XML or date differs from the source. Otherwise returns the linked items sorted by item
    /// number.
    /// </summary>
    public static IReadOnlyList<NavKimenoMentettTetel> Betolt(DataSet db, NavKimenoKeszletForras forras)
    {
        ArgumentNullException.ThrowIfNull(db);
        EllenorizForrast(forras);
        // Passing the source lets the check treat a correction that is not stored yet as pending,
        // so its whole chain is validated before anything is written.
        EllenorizInvarianst(db, forras);
        var f = KeresFejlecet(db, forras);
        if (f == null) return [];
        EllenorizAzonosForrast(f, forras);
        return [.. OlvasKoteseket(db, Convert.ToInt32(f[FejlecId])).OrderBy(t => t.Sorszam)];
    }
    /// <summary>
    /// Returns the number of newly written items, or 0 when nothing new was needed. most overrides
    /// the timestamp used for every row written in this call.
    /// </summary>
    public static int Ment(DataSet db, NavKimenoKeszletForras forras,
        IReadOnlyList<NavKimenoKeszletTetel> tetelek, Action mentes, DateTime? most = null)
    {
        ArgumentNullException.ThrowIfNull(db); ArgumentNullException.ThrowIfNull(tetelek); ArgumentNullException.ThrowIfNull(mentes);
        // Saved items are keyed by item number. The invariant keeps (header, item number) unique,
        // so ToDictionary cannot meet a duplicate key.
        var kesz = Betolt(db, forras).ToDictionary(t => t.Sorszam);
        var leltar = KovetelTablat(db, "leltar"); var tr = KovetelTablat(db, "tranzakciok");
        var fejlec = KovetelTablat(db, FejlecTabla); var tetelkotes = KovetelTablat(db, TetelTabla);
        var szamlalok = KovetelTablat(db, "id_szamlalok");
        // A correction source credits stock back instead of debiting it, and relaxes the unit and
        // stock-mode checks below.
        bool korrekcio = NavKimenoKeszletForras.KorrekcioTipus(forras.NaploKornyezet, out _) != null;
        var ujSorok = new List<(NavKimenoKeszletTetel, DataRow, decimal)>();
        var ujJelolok = new HashSet<int>();
        foreach (var k in tetelek)
        {
            // Item numbers must be positive and unique within this call.
            if (k == null || k.Sorszam <= 0 || !ujJelolok.Add(k.Sorszam)) throw Hiba("Hiányzó vagy ismételt tételsorszám.");
            if (!ErvenyesHash(k.ForrasTetelSha256)) throw Hiba("A tétel forráslenyomata hibás.");
            // An item that is already saved must match exactly and is then skipped. Repeating the
            // same list therefore writes nothing and returns 0.
            if (kesz.TryGetValue(k.Sorszam, out var korabbi))
            {
                if (korabbi.TermekId != k.TermekId || korabbi.Mennyiseg != k.Mennyiseg ||
                    !string.Equals(korabbi.Mertekegyseg, k.Mertekegyseg, StringComparison.Ordinal) ||
                    !string.Equals(korabbi.ForrasTetelSha256, k.ForrasTetelSha256, StringComparison.OrdinalIgnoreCase))
                    throw Hiba("A már mentett tétel hozzárendelése nem változtatható meg.");
                continue;
            }
            var r = leltar.Rows.Find(k.TermekId);
            if (k.TermekId <= 0 || r == null || r.RowState == DataRowState.Deleted) throw Hiba("A választott termék nem található a terméktörzsben.");
            // For ordinary documents, an expected stock-management flag from the caller must still
            // match the product's current state.
            if (!korrekcio && k.ElvartKeszletkezeles is { } el &&
                el != TermekKeszletkezelesKezelo.Keszletkezelt(r))
                throw Hiba($"A(z) {k.TermekId} azonosítójú termék készletkezelése megváltozott a bizonylat kiállítása óta.");
            // The format strips trailing zeros before the precision check, e.g. 2.500m becomes
            // "2.5".
            if (k.Mennyiseg <= 0 || !BeviteliPontossag.ErvenyesTizedesszam(
                    k.Mennyiseg.ToString("0.############################", CultureInfo.InvariantCulture), BeviteliMezoosztaly.Mennyiseg))
                throw Hiba("A helyi készletmennyiség pozitív, legfeljebb három tizedesjegyű szám lehet.");
            // The unit must be present. It must equal the product's "me" unless this is a
            // correction whose expected flag is not true.
            if (string.IsNullOrWhiteSpace(k.Mertekegyseg) || ((!korrekcio || k.ElvartKeszletkezeles == true) &&
                !string.Equals(Convert.ToString(r["me"]), k.Mertekegyseg, StringComparison.Ordinal)))
                throw Hiba("A mennyiségi egységnek a választott termék egységével kell egyeznie.");
            if (r.IsNull("mennyi")) throw Hiba("A választott termék készlete ismeretlen.");
            // Ordinary sale of 3 units of a stock-managed product gives -3, and a product without
            // stock management gives 0. A correction with expected flag true gives +3, otherwise
            // 0.
            var valtozas = !korrekcio
                ? (TermekKeszletkezelesKezelo.Keszletkezelt(r) ? -k.Mennyiseg : 0m)
                : (k.ElvartKeszletkezeles == true ? k.Mennyiseg : 0m);
            ujSorok.Add((k, r, valtozas));
        }
        // A storno correction past batch 1 with no header yet still gets a header, even when it
        // has no new items.
        bool korrigalobizt = korrekcio && forras.KotegIndex > 1 &&
            (forras.Tipus is OfflineBizonylatTipus.SzamlaSztorno or OfflineBizonylatTipus.NyugtaSztorno) &&
            KeresFejlecet(db, forras) == null;
        // Nothing new and no header required: return before touching counters or rows.
        if (ujSorok.Count == 0 && !korrigalobizt) return 0;
        var idopont = most ?? DateTime.Now;
        if (idopont == DateTime.MinValue) throw Hiba("A készletmozgás rögzítési időpontja hiányzik.");
        // Snapshots each touched product row once, plus the three id counters, so the catch block
        // can restore them.
        var sorAllapotok = ujSorok.Select(t => t.Item2).Distinct().Select(DataRowAllapotKezelo.Rogzit).ToArray();
        var szamlaloAllapotok = new[] { FejlecId, TetelId, "tranzakcio_id" }.Select(n => IdSzamlaloKezelo.RogzitAllapot(szamlalok, n)).ToArray();
        var ujSorokLista = new List<DataRow>();
        // Set just before the caller's save so the catch can tell a failure inside the save from
        // an earlier one.
        bool mentveBefogadva = false;
        try
        {
            var f = KeresFejlecet(db, forras);
            if (f == null)
            {
                f = fejlec.NewRow();
                f[FejlecId] = Kov(fejlec, FejlecId);
                f["kornyezet"] = forras.NaploKornyezet;
                f["kibocsato_adoszam"] = forras.KibocsatoAdoszam;
                f["szamlaszam"] = forras.Szamlaszam;
                f["koteg_index"] = forras.KotegIndex;
                // A missing transaction id is stored as an empty string.
                f["nav_tranzakcio_id"] = forras.NavTranzakcioId ?? "";
                // Hashes are stored uppercase; comparisons elsewhere ignore case.
                f["forras_sha256"] = forras.ForrasSha256.ToUpperInvariant();
                f["forras_xml"] = forras.ForrasXml;
                f["szamla_kelte"] = forras.SzamlaKelte;
                f["rogzitve"] = idopont;
                Hozzaad(f);
            }
            int id = Convert.ToInt32(f[FejlecId]);
            foreach (var (k, r, valtozas) in ujSorok)
            {
                DataRow t = tr.NewRow();
                t["tranzakcio_id"] = Kov(tr, "tranzakcio_id");
                t["kapcsolt_tipus"] = KapcsoltTipus;
                t["kapcsolt_id"] = id;
                t["idopont"] = idopont;
                t["termek_id"] = k.TermekId;
                t["termek_nev"] = r["nev"];
                t["mennyiseg"] = k.Mennyiseg;
                t["me"] = k.Mertekegyseg;
                t["keszletvaltozas"] = valtozas;
                Hozzaad(t);
                DataRow d = tetelkotes.NewRow();
                d[TetelId] = Kov(tetelkotes, TetelId);
                d[FejlecId] = id;
                d["nav_sorszam"] = k.Sorszam;
                d["forras_tetel_sha256"] = k.ForrasTetelSha256.ToUpperInvariant();
                // The link shares the transaction's id, which is how Betolt and the invariant find
                // a link's transaction.
                d["tranzakcio_id"] = t["tranzakcio_id"];
                d["rogzitve"] = idopont;
                Hozzaad(d);
                // Stock is adjusted in memory by the signed change computed above, before the
                // invariant check runs.
                r["mennyi"] = Convert.ToDecimal(r["mennyi"]) + valtozas;
            }
            // If the stock invariant fails here, the catch block rolls back every row added in
            // this call.
            KeszletInvariansKezelo.Ellenoriz(db);
            mentveBefogadva = true;
            mentes();
            return ujSorok.Count;
        }
        catch
        {
            // If the save was entered and any added row has left the Added state, the changes were
            // already accepted, so no in-memory undo is attempted.
            if (mentveBefogadva && ujSorokLista.Any(s => s.RowState != DataRowState.Added)) throw;
            // Rows are removed in reverse order of addition, so links go before their transactions
            // and the header goes last.
            for (int i = ujSorokLista.Count - 1; i >= 0; i--)
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSorokLista[i]);
            foreach (var a in sorAllapotok) DataRowAllapotKezelo.Visszaallit(a);
            foreach (var szamlaloAllapot in szamlaloAllapotok) IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, szamlaloAllapot);
            throw;
        }
        // Takes the next id from the counter and advances it by one. At int.MaxValue, checked
        // arithmetic throws, and the catch block rolls back.
        int Kov(DataTable tabla, string id)
        {
            int szam = IdSzamlaloKezelo.KovetkezoId(szamlalok, id, tabla, id);
            IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, id, checked(szam + 1));
            return szam;
        }
        void Hozzaad(DataRow sor)
        {
            sor.Table.Rows.Add(sor);
            ujSorokLista.Add(sor);
        }
    }
    public static void EllenorizInvarianst(DataSet db) => EllenorizInvarianst(db, null);
    /// <summary>
    /// If neither table exists, there is nothing to check. If only one exists, the schema is
    /// incomplete and the check throws.
    /// </summary>
    private static void EllenorizInvarianst(DataSet db, NavKimenoKeszletForras? kertForras)
    {
        ArgumentNullException.ThrowIfNull(db);
        var fejlec = db.Tables[FejlecTabla]; var sor = db.Tables[TetelTabla];
        if (fejlec == null && sor == null) return;
        if (fejlec == null || sor == null) throw Hiba("A NAV-kimenő készletkapcsolat sémája hiányos.");
        var tr = KovetelTablat(db, "tranzakciok");
        var leltar = KovetelTablat(db, "leltar");
        var fejlecId = new HashSet<int>();
        var fejlecKulcsok = new Dictionary<(string, string, string, int), DataRow>();
        var korrekciosFejlecek = new Dictionary<int, DataRow>();
        var bizonylatAzonositok = new HashSet<(string, string, string)>();
        // A plain invoice or receipt being requested joins the set of ordinary documents, so a
        // correction carrying its number is rejected later.
        if (kertForras?.Tipus is OfflineBizonylatTipus.Szamla or OfflineBizonylatTipus.Nyugta)
            bizonylatAzonositok.Add((kertForras.NaploKornyezet, kertForras.KibocsatoAdoszam, kertForras.Szamlaszam));
        foreach (var f in AktivSorok(fejlec))
        {
            int id = Convert.ToInt32(f[FejlecId]);
            string kornyezet = Convert.ToString(f["kornyezet"])!;
            // Header ids must be positive and unique, and so must the key (environment, tax
            // number, number, batch index). The key map is also used later to find originals.
            if (id <= 0 || !fejlecId.Add(id) ||
                !fejlecKulcsok.TryAdd((kornyezet, Convert.ToString(f["kibocsato_adoszam"])!, Convert.ToString(f["szamlaszam"])!, Convert.ToInt32(f["koteg_index"])), f))
                throw Hiba("Ismételt vagy hibás NAV-kimenő készletfejléc.");
            if (NavKimenoKeszletForras.KorrekcioTipus(kornyezet, out _) != null) korrekciosFejlecek.Add(id, f);
            else bizonylatAzonositok.Add((kornyezet, Convert.ToString(f["kibocsato_adoszam"])!, Convert.ToString(f["szamlaszam"])!));
        }
        var tetelId = new HashSet<int>(); var hivatkozottTranzakcio = new HashSet<int>();
        var fejlecenkentiSorok = new HashSet<(int, int)>();
        foreach (var r in AktivSorok(sor))
        {
            // Each link needs a unique positive id, an existing header, a unique positive item
            // number per header and a valid hash. It must also own its transaction alone, and that
            // transaction must be tagged for this header with positive quantity, an existing
            // product, a unit and the same timestamp. For ordinary headers, the change must be 0
            // or minus the quantity.
            int fid = Convert.ToInt32(r[FejlecId]), nav = Convert.ToInt32(r["nav_sorszam"]), tid = Convert.ToInt32(r["tranzakcio_id"]), id = Convert.ToInt32(r[TetelId]);
            var t = tr.Rows.Find(tid);
            if (id <= 0 || !tetelId.Add(id) || tid <= 0 || !fejlecId.Contains(fid) || nav <= 0 ||
                !fejlecenkentiSorok.Add((fid, nav)) ||
                !ErvenyesHash(Convert.ToString(r["forras_tetel_sha256"])!) || !hivatkozottTranzakcio.Add(tid) ||
                t == null || t.RowState == DataRowState.Deleted ||
                Convert.ToString(t["kapcsolt_tipus"]) != KapcsoltTipus || Convert.ToInt32(t["kapcsolt_id"]) != fid ||
                t.IsNull("mennyiseg") || Convert.ToDecimal(t["mennyiseg"]) <= 0 || t.IsNull("keszletvaltozas") ||
                (!korrekciosFejlecek.ContainsKey(fid) && Convert.ToDecimal(t["keszletvaltozas"]) != 0 &&
                 Convert.ToDecimal(t["keszletvaltozas"]) != -Convert.ToDecimal(t["mennyiseg"])) ||
                leltar.Rows.Find(t["termek_id"]) == null || string.IsNullOrWhiteSpace(Convert.ToString(t["me"])) ||
                Convert.ToDateTime(t["idopont"]) != Convert.ToDateTime(r["rogzitve"]))
                throw Hiba("A mentett NAV-kimenő tételkötés és készlettranzakció nem egyezik.");
        }
        // Catches tagged transactions that no link row references.
        foreach (var t in AktivSorok(tr))
            if (Convert.ToString(t["kapcsolt_tipus"]) == KapcsoltTipus &&
                !hivatkozottTranzakcio.Contains(Convert.ToInt32(t["tranzakcio_id"])))
                throw Hiba("NAV-kimenő készlettranzakcióhoz hiányzik a tartós tételkötés.");
        // Correction replay runs only when corrections are stored or the requested source is a
        // correction.
        bool validalniKell = korrekciosFejlecek.Count > 0 ||
            (kertForras != null && NavKimenoKeszletForras.KorrekcioTipus(kertForras.NaploKornyezet, out _) != null);
        if (!validalniKell) return;
        var sorokFejlecenkent = AktivSorok(sor).ToLookup(k => Convert.ToInt32(k[FejlecId]));
        var korrekciosMozgasok = new List<(string, OfflineSzamlaMozgas, int?)>();
        var visszaruazottSztornok = new HashSet<(bool, string, string, string)>();
        // Header-id order fixes the order of corrections inside each chain.
        foreach (var (fid, f) in korrekciosFejlecek.OrderBy(k => k.Key))
        {
            var tipus = NavKimenoKeszletForras.KorrekcioTipus(Convert.ToString(f["kornyezet"])!, out var kornyezet);
            var mozgas = OfflineSzamlaKeszletAtvetel.OlvasMozgast(f);
            bool sztorno = NavKimenoKeszletForras.Nyugtakorrekcio(tipus);
            // Each stored correction header must agree with the movement parsed from its own XML.
            // Its batch index must equal the correction sequence number (null counts as 0). The
            // tuple (storno kind, environment, tax number, document number) must not repeat.
            if ((kornyezet != "ELES" && kornyezet != "TESZT") || mozgas.Tipus != tipus ||
                mozgas.Adotorzs != Convert.ToString(f["kibocsato_adoszam"]) ||
                mozgas.EredetiBizonylatszam != Convert.ToString(f["szamlaszam"]) ||
                Convert.ToInt32(f["koteg_index"]) != mozgas.KorrekcioSorszam.GetValueOrDefault() ||
                !visszaruazottSztornok.Add((sztorno, kornyezet!, mozgas.Adotorzs, mozgas.Szamlaszam)))
                throw Hiba("Hibás vagy ismételt SZÁMLÁZÓ-korrekció a készletnaplóban.");
            EllenorizAzonosForrast(f, OfflineSzamlaKeszletAtvetel.Forras(mozgas, kornyezet!));
            korrekciosMozgasok.Add((kornyezet!, mozgas, fid));
        }
        // A requested correction that is not stored yet joins the replay with a null header id.
        // Its chain is then checked, but there are no link rows to compare.
        bool korrigaloRogzitve = kertForras != null && NavKimenoKeszletForras.KorrekcioTipus(kertForras.NaploKornyezet, out _) != null &&
            !fejlecKulcsok.ContainsKey((kertForras.NaploKornyezet, kertForras.KibocsatoAdoszam,
                kertForras.Szamlaszam, kertForras.KotegIndex));
        if (korrigaloRogzitve)
            korrekciosMozgasok.Add((kertForras!.Kornyezet, OfflineSzamlaKeszletAtvetel.OlvasMozgast(kertForras.ForrasXml), null));
        // A korrekciós mozgásnapló az eredeti SZÁMLÁZÓ kötegeket és a korábbi
        // visszáruk visszavehető készletét együtt ellenőrzi.
        foreach (var csoport in korrekciosMozgasok.GroupBy(k => (k.Item1, k.Item2.Adotorzs,
            k.Item2.EredetiBizonylatszam, NavKimenoKeszletForras.Nyugtakorrekcio(k.Item2.Tipus))))
        {
            (string kornyezet, string adotorzs, string eredetiBizonylatszam, bool nyugtaBizonylat) = csoport.Key;
            // Originals of receipts are stored under a prefixed environment, e.g. "ELES" becomes
            // "NYUGTA_ELES".
            string origKornyezet = nyugtaBizonylat ? $"NYUGTA_{kornyezet}" : kornyezet;
            // The original must already be stored at batch index 0.
            if (!fejlecKulcsok.TryGetValue((origKornyezet, adotorzs, eredetiBizonylatszam, 0), out var eredeti))
                throw Hiba("Először az eredeti SZÁMLÁZÓ-bizonylatot kell átvenni.");
            var eredetiMozgas = OfflineSzamlaKeszletAtvetel.OlvasMozgast(eredeti);
            if (eredetiMozgas.Tipus != (nyugtaBizonylat ? OfflineBizonylatTipus.Nyugta : OfflineBizonylatTipus.Szamla) ||
                eredetiMozgas.Adotorzs != adotorzs || eredetiMozgas.Szamlaszam != eredetiBizonylatszam)
                throw Hiba("Az eredeti SZÁMLÁZÓ-bizonylat azonossága nem igazolható.");
            EllenorizAzonosForrast(eredeti, OfflineSzamlaKeszletAtvetel.Forras(eredetiMozgas, kornyezet));
            // The original's links are checked as debits.
            EllenorizBizonylatSorokat(eredetiMozgas.Tetelek, sorokFejlecenkent[Convert.ToInt32(eredeti[FejlecId])], tr, false);
            var mozgasSorai = eredetiMozgas.Tetelek.ToDictionary(t => t.Sorszam);
            // Tracks how much of each original line can still be returned, starting from the
            // original quantity.
            var visszavehetoMennyiseg = eredetiMozgas.Tetelek.ToDictionary(t => t.Sorszam, t => t.Mennyiseg);
            string eredetiLenyomat = OfflineSzamlaAtadas.MozgasLenyomat(eredetiMozgas);
            // Corrections in a chain must carry sequence numbers 1, 2, 3 in order; a null number
            // counts as 1.
            int elvart = 1;
            bool sztorno = false;
            foreach (var (_, k, mezo) in csoport)
            {
                // A correction's own document number must not also be booked as a separate
                // ordinary document.
                if (bizonylatAzonositok.Contains((origKornyezet, adotorzs, k.Szamlaszam)))
                    throw Hiba("A SZÁMLÁZÓ korrekciós bizonylata külön készletkiadásként nem könyvelhető.");
                // No correction may follow a storno.
                if (sztorno || k.KorrekcioSorszam.GetValueOrDefault(1) != elvart)
                    throw Hiba("A korrekció előtt hiányzó, ismételt vagy már lezárt készletátvételi előzmény van.");
                // Uses the correction's stored fingerprint of the original movement when present.
                // Otherwise it recomputes one from the original with the correction's date and
                // items. Either way, it must equal the original's fingerprint.
                string mozgasLenyomat = k.EredetiMozgasSha256 ?? OfflineSzamlaAtadas.MozgasLenyomat(
                    eredetiMozgas with { SzamlaKelte = k.EredetiBizonylatKelte!.Value, Tetelek = k.Tetelek });
                if (k.Hatokor != eredetiMozgas.Hatokor ||
                    k.EredetiBizonylatKelte != eredetiMozgas.SzamlaKelte ||
                    !string.Equals(mozgasLenyomat, eredetiLenyomat, StringComparison.OrdinalIgnoreCase))
                    throw Hiba("A korrekció eltér az eredeti SZÁMLÁZÓ-bizonylat készletátadásától.");
                foreach (var tetel in k.Tetelek)
                {
                    if (!mozgasSorai.TryGetValue(tetel.Sorszam, out var eredetiTetel) ||
                        eredetiTetel.TermekId != tetel.TermekId || eredetiTetel.Mertekegyseg != tetel.Mertekegyseg ||
                        eredetiTetel.Keszletkezelt != tetel.Keszletkezelt || tetel.Mennyiseg > visszavehetoMennyiseg[tetel.Sorszam])
                        throw Hiba("A visszáru sora vagy mennyisége eltér az eredeti sor még visszavehető készletétől.");
                    visszavehetoMennyiseg[tetel.Sorszam] -= tetel.Mennyiseg;
                }
                sztorno = k.Sztorno;
                // A storno must bring every remaining quantity to exactly zero.
                if (sztorno && visszavehetoMennyiseg.Values.Any(q => q != 0m))
                    throw Hiba("A sztornó nem vezeti vissza az eredeti bizonylat teljes megmaradt mennyiségét.");
                // Only stored corrections have link rows, and they are checked as credits.
                if (mezo is int korrekcioFejlecId)
                    EllenorizBizonylatSorokat(k.Tetelek, sorokFejlecenkent[korrekcioFejlecId], tr, true);
                elvart++;
            }
        }
    }
    /// <summary>
    /// Requires exactly one link per source line with a matching hash. Each line's transaction must
    /// match its product, quantity, unit and signed change: plus or minus the quantity for
    /// stock-managed lines, otherwise 0.
    /// </summary>
    private static void EllenorizBizonylatSorokat(OfflineMozgasTetel[] forrasSorok,
        IEnumerable<DataRow> kotesek, DataTable tranzakciok, bool jovairas)
    {
        var kotesSzerint = kotesek.ToDictionary(k => Convert.ToInt32(k["nav_sorszam"]));
        if (kotesSzerint.Count != forrasSorok.Length) throw Hiba("A bizonylat teljes mentett tételsora nem igazolható.");
        foreach (var tetel in forrasSorok)
        {
            var forras = OfflineSzamlaKeszletAtvetel.KeszletTetel(tetel);
            if (!kotesSzerint.TryGetValue(tetel.Sorszam, out var kotes) ||
                !string.Equals(forras.ForrasTetelSha256, Convert.ToString(kotes["forras_tetel_sha256"]), StringComparison.OrdinalIgnoreCase))
                throw Hiba("A bizonylat tételkötése eltér a kiállított bizonylattól.");
            // The earlier link loop already required this transaction to exist and not be deleted.
            var tranzakcio = tranzakciok.Rows.Find(kotes["tranzakcio_id"])!;
            decimal valtozas = tetel.Keszletkezelt ? (jovairas ? tetel.Mennyiseg : -tetel.Mennyiseg) : 0m;
            if (Convert.ToInt32(tranzakcio["termek_id"]) != tetel.TermekId ||
                Convert.ToDecimal(tranzakcio["mennyiseg"]) != tetel.Mennyiseg ||
                Convert.ToString(tranzakcio["me"]) != tetel.Mertekegyseg ||
                Convert.ToDecimal(tranzakcio["keszletvaltozas"]) != valtozas)
                throw Hiba("A bizonylat mentett terméke, mennyisége, egysége vagy készlethatása eltér az igazolt tételtől.");
        }
    }
    /// <summary>
    /// Lazy: the item number and hash come from the link, while product, quantity and unit come
    /// from its transaction.
    /// </summary>
    private static IEnumerable<NavKimenoMentettTetel> OlvasKoteseket(DataSet db, int fejlecId)
    {
        foreach (var k in AktivSorok(KovetelTablat(db, TetelTabla)))
        {
            if (Convert.ToInt32(k[FejlecId]) != fejlecId) continue;
            var t = db.Tables["tranzakciok"]!.Rows.Find(k["tranzakcio_id"])!;
            yield return new(Convert.ToInt32(k["nav_sorszam"]), Convert.ToInt32(t["termek_id"]), Convert.ToDecimal(t["mennyiseg"]),
                Convert.ToString(t["me"])!, Convert.ToInt32(k["tranzakcio_id"]), Convert.ToString(k["forras_tetel_sha256"])!);
        }
    }
    /// <summary>
    /// SingleOrDefault throws on more than one match; the invariant keeps header keys unique.
    /// </summary>
    private static DataRow? KeresFejlecet(DataSet db, NavKimenoKeszletForras f) =>
        AktivSorok(KovetelTablat(db, FejlecTabla)).SingleOrDefault(r =>
            Convert.ToString(r["kornyezet"]) == f.NaploKornyezet && Convert.ToString(r["kibocsato_adoszam"]) == f.KibocsatoAdoszam &&
            Convert.ToString(r["szamlaszam"]) == f.Szamlaszam && Convert.ToInt32(r["koteg_index"]) == f.KotegIndex);
    /// <summary>
    /// Scans local invoices with the same trimmed number. It throws when the earlier issuer cannot
    /// be established, or when it equals the given issuer tax base or supplier tax number. Any
    /// other match passes.
    /// </summary>
    public static void EllenorizHelyiSzamlat(DataSet db, string szamlaszam, string kibocsatoAdotorzs, string? beszallitoAdoszam = null)
    {
        foreach (var s in AktivSorok(KovetelTablat(db, "szamlak")))
        {
            if (Convert.ToString(s["bizonylatszam"])?.Trim() != szamlaszam) continue;
            string elozo = "";
            if (SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(s))
            {
                // A read failure leaves elozo empty, which is then treated as unverifiable.
                try { elozo = PartnerBeszerzesiForrasKezelo.Torzsszam(SzamlaPillanatkepFejlecOlvaso.Olvas(s).KibocsatoAdoszam); }
                catch (InvalidOperationException) { }
            }
            if (elozo.Length == 0 || elozo == kibocsatoAdotorzs || elozo == beszallitoAdoszam)
                throw Hiba(elozo.Length == 0
                    ? "Ilyen számú helyi számla már van, de a történeti kibocsátója nem igazolható. A korábbi készletelszámolást előbb tisztázni kell."
                    : "Ez a számla már szerepel a helyi bizonylatok között; a készletét itt nem vonjuk le újra.");
        }
    }
    /// <summary>
    /// Besides the field checks, the hash must equal the hex SHA-256 of the XML's UTF-8 bytes,
    /// compared ignoring case.
    /// </summary>
    private static void EllenorizForrast(NavKimenoKeszletForras f)
    {
        ArgumentNullException.ThrowIfNull(f);
        if ((f.Kornyezet != "ELES" && f.Kornyezet != "TESZT") || f.KibocsatoAdoszam is not { Length: 8 } ||
            !f.KibocsatoAdoszam.All(c => c is >= '0' and <= '9') ||
            string.IsNullOrWhiteSpace(f.Szamlaszam) || f.KotegIndex < 0 || f.SzamlaKelte == DateTime.MinValue ||
            string.IsNullOrWhiteSpace(f.ForrasXml) || !ErvenyesHash(f.ForrasSha256) ||
            !string.Equals(f.ForrasSha256, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.ForrasXml))), StringComparison.OrdinalIgnoreCase))
            throw Hiba("A NAV-kimenő számla forrásazonossága vagy XML-lenyomata hibás.");
    }
    /// <summary>
    /// The stored hash is compared ignoring case; the XML and the document date must match exactly.
    /// </summary>
    private static void EllenorizAzonosForrast(DataRow r, NavKimenoKeszletForras f)
    {
        if (!string.Equals(Convert.ToString(r["forras_sha256"]), f.ForrasSha256, StringComparison.OrdinalIgnoreCase) ||
            Convert.ToString(r["forras_xml"]) != f.ForrasXml || Convert.ToDateTime(r["szamla_kelte"]) != f.SzamlaKelte)
            throw Hiba("A bizonylat forrása eltér a korábbi készletmentéstől. Ellenőrizd a korábbi tételkötéseket.");
    }
    /// <summary>
    /// Exactly 64 hex digits, upper or lower case.
    /// </summary>
    private static bool ErvenyesHash(string? s) => s?.Length == 64 &&
        s.All(c => c is >= '0' and <= '9' || c is >= 'A' and <= 'F' or >= 'a' and <= 'f');
    /// <summary>
    /// Skips rows that are deleted or detached, so rows removed in this session are ignored.
    /// </summary>
    private static IEnumerable<DataRow> AktivSorok(DataTable t) =>
        t.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached);
    /// <summary>
    /// A missing table surfaces as InvalidOperationException, like every other error in this class.
    /// </summary>
    private static DataTable KovetelTablat(DataSet db, string nev) => db.Tables[nev] ?? throw Hiba($"Hiányzó tábla: {nev}.");
    private static InvalidOperationException Hiba(string uzenet) => new(uzenet);
}
