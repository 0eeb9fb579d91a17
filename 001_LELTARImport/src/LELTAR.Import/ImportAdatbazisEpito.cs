/*
 * Builds the tables of a fresh LELTAR data set from an import package: products, barcodes, article
 * numbers and categories from the product table, partners from the partner table, and stock
 * movements from the transaction table. Movements are matched to products and grouped into
 * receipts, delivery notes, cash receipts, invoices and stock corrections, with one transaction
 * row per movement. Build is the only method that writes to the target, and its call order
 * matters: product ids must exist before barcodes and movements refer to them, and partners before
 * suppliers retype them. Movements must be read before the settlement rows that reconcile each
 * product's movement total with its listed quantity. Product ids follow source row positions,
 * other ids continue from their table's row count, and all counters and warnings go into one
 * shared result object.
 */
using System.Data;
using System.Globalization;
using System.Text;
using LELTAR.Shared;

namespace LELTAR.Import;

/// <summary>
/// Az importcsomag három táblájából (terméktörzs, partnertörzs, készletmozgások) felépíti az új
/// LELTAR-adatbázis tábláit: termékek, vonalkódok, cikkszámok, kategóriák, partnerek, beszállítók,
/// bevételezések, szállítólevelek, nyugták, számlák, készletkorrekciók és a tranzakciónapló.
/// A terméklista készlete és a mozgástörténet különbségét nyitókészlettel vagy korrekcióval rendezi.
/// </summary>
internal static class ImportAdatbazisEpito
{
    private const string TermekAzonositoTipus = "Termékazonosító";
    /// <summary>
    /// Document number shared by all opening-stock rows; since documents are grouped by type,
    /// number and partner, they all land on one receipt.
    /// </summary>
    private const string NyitokeszletBizonylatszam = "IMPORT-NYITO";
    /// <summary>
    /// Document number shared by all settlement corrections, which therefore form a single
    /// correction document.
    /// </summary>
    private const string KorrekcioBizonylatszam = "IMPORT-KORR";

    /// <summary>
    /// Per-partner tally of source transaction rows whose stock change is positive or negative; a
    /// partner with both is a two-way supplier candidate.
    /// </summary>
    internal sealed class PartnerMovementDirectionStats
    {
        public string PartnerName { get; set; } = string.Empty;
        public int PositiveCount { get; set; }
        public int NegativeCount { get; set; }
    }

    /// <summary>
    /// Document kind a movement becomes; each value maps to its own header table and link type, and
    /// Korrekcio is the fallback for any unrecognized type text.
    /// </summary>
    private enum MozgasTipus
    {
        Bevetelezes,
        Szallitolevel,
        Nyugta,
        Szamla,
        Korrekcio
    }

    /// <summary>
    /// One imported product row. Id is the source row index plus one, so deleted source rows leave
    /// gaps; CelMennyiseg is the listed stock the movement history must add up to, zero when the
    /// list has no quantity.
    /// </summary>
    private sealed class ImportTermek
    {
        internal int Id { get; init; }
        internal DataRow Sor { get; init; } = null!;
        internal string Nev { get; init; } = "";
        internal string Me { get; init; } = "";
        internal decimal? Afa { get; init; }
        internal decimal? BeszerzesiNetto { get; init; }
        internal decimal CelMennyiseg { get; init; }
        internal bool Aktiv { get; init; }
        internal bool Szolgaltatas { get; init; }
        internal bool CsakTermektorzs { get; init; }
    }

    /// <summary>
    /// One stock movement, read from a transaction row or made up by the settlement step; ForrasSor
    /// is the source row index, or -1 for settlement rows, and it breaks ties when documents are
    /// ordered.
    /// </summary>
    private sealed class Mozgas
    {
        internal int ForrasSor { get; init; }
        internal DateTime Idopont { get; init; }
        internal MozgasTipus Tipus { get; init; }
        internal string Bizonylatszam { get; init; } = "";
        internal string PartnerNev { get; init; } = "";
        internal ImportTermek Termek { get; init; } = null!;
        internal string TermekNev { get; init; } = "";
        /// <summary>
        /// Settable because stock changes of service products are forced to zero after the movement
        /// is created.
        /// </summary>
        internal decimal Keszletvaltozas { get; set; }
        internal decimal? Mennyiseg { get; init; }
        internal string Me { get; init; } = "";
        internal decimal? Afa { get; init; }
        internal decimal? NettoEgysegar { get; init; }
        internal decimal? BruttoEgysegar { get; init; }
        internal decimal? NettoOssz { get; init; }
        internal decimal? AfaOssz { get; init; }
        internal decimal? BruttoOssz { get; init; }
        internal string? Megjegyzes { get; init; }
    }

    internal static ImportAdatbazisEpitesEredmeny Build(
        DataSet target,
        ImportPackageState state,
        Dictionary<string, bool> supplierDecisions)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(state);
        // A missing decision map means no partner was declined, so every receipt partner becomes a
        // supplier.
        supplierDecisions ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        var eredmeny = new ImportAdatbazisEpitesEredmeny();
        AdatbazisSemaKezelo.NormalizeDatabaseSchema(target);

        // Products go first: barcodes, movements and settlement all refer to the ImportTermek list
        // and its Id values.
        var termekek = EpitTermekeket(target, state, eredmeny);
        EpitVonalkodokat(target, state, termekek, eredmeny);
        // Partners must exist before suppliers are built, because supplier creation looks them up
        // by name and switches their type.
        var partnerIdNevSzerint = EpitPartnereket(target, state.PartnerTable);

        var mozgasok = OlvasMozgasokat(state.TransactionTable, termekek, eredmeny);
        // Suppliers are taken from the matched receipt movements, so a partner seen only on
        // unmatched or skipped rows never becomes one.
        var beszallitok = EpitBeszallitokat(target, state.TransactionTable, mozgasok, partnerIdNevSzerint, supplierDecisions);
        // Settlement rows are computed from the movements before any document is written, so they
        // can be dated before the first or after the last movement.
        var rendezoMozgasok = KeszitKeszletRendezest(termekek, mozgasok, eredmeny);

        // Writes every document header, its items and the transaction rows for both real and
        // settlement movements.
        EpitBizonylatokat(target, mozgasok, rendezoMozgasok, partnerIdNevSzerint, beszallitok, eredmeny);

        var leltar = target.Tables["leltar"]!;
        // Recomputes each product's stock from the transaction rows now in the table; an active
        // stock-managed product ends on its listed quantity, e.g. listed 10 with movements +4 and
        // +3 gets an opening +3 and a total of 10.
        var keszlet = new Dictionary<int, decimal>();
        foreach (DataRow tranzakcio in target.Tables["tranzakciok"]!.Rows)
        {
            var termekId = Convert.ToInt32(tranzakcio["termek_id"]);
            keszlet[termekId] = keszlet.GetValueOrDefault(termekId) + Convert.ToDecimal(tranzakcio["keszletvaltozas"]);
        }

        foreach (var termek in termekek)
        {
            // Every product in the list got a leltar row keyed by its Id in EpitTermekeket, so
            // Find is expected to succeed.
            var sor = leltar.Rows.Find(termek.Id)!;
            sor["mennyi"] = keszlet.GetValueOrDefault(termek.Id);
            // A product counts as used if it has any transaction row, even one with zero change,
            // such as a service movement.
            sor["hasznalva"] = keszlet.ContainsKey(termek.Id);
        }

        // A referencia a terméklista készlete és nettó beszerzési ára; a gyorsítótár frissítése előtt rögzül.
        eredmeny.KeszletertekReferencia = KeszletertekTortenetVizsgalo.RogzitReferenciat(target);
        // The price cache is refreshed per product only after all receipts exist and after the
        // value reference was captured from the unrefreshed net prices.
        foreach (var termek in termekek)
        {
            BeszerzesiArCacheKezelo.Frissit(target, termek.Id);
        }

        return eredmeny;
    }

    internal static List<PartnerMovementDirectionStats> GetTwoWaySupplierCandidatePartners(DataTable transactionTable)
    {
        var statisztika = new Dictionary<string, PartnerMovementDirectionStats>(StringComparer.OrdinalIgnoreCase);
        // A null table yields an empty list.
        if (transactionTable == null)
        {
            return new List<PartnerMovementDirectionStats>();
        }

        foreach (DataRow sor in transactionTable.Rows)
        {
            // Rows that are deleted or only carry a product's current identifier are not movements
            // and are ignored, the same filter OlvasMozgasokat uses.
            if (sor.RowState == DataRowState.Deleted || ImportTranzakcioDiagnosztikaKezelo.IsCurrentProductIdentifierRow(sor))
            {
                continue;
            }

            var partnerNev = ImportProblemasTetelKezeles.GetString(sor, "Partner neve");
            // Only the explicit Készletváltozás column decides direction here; unlike
            // OlvasMozgasokat there is no fallback to the quantity, so rows without a parsable
            // change are skipped, as are zero changes.
            var valtozas = KeszletvaltozasForrasbol(sor);
            if (string.IsNullOrWhiteSpace(partnerNev) || !valtozas.HasValue || valtozas.Value == decimal.Zero)
            {
                continue;
            }

            // Partner names are grouped case-insensitively; the first spelling seen becomes
            // PartnerName.
            if (!statisztika.TryGetValue(partnerNev, out var partner))
            {
                partner = new PartnerMovementDirectionStats { PartnerName = partnerNev };
                statisztika.Add(partnerNev, partner);
            }

            if (valtozas.Value > decimal.Zero)
            {
                partner.PositiveCount++;
            }
            else
            {
                partner.NegativeCount++;
            }
        }

        // Only partners with at least one incoming and one outgoing row are returned, sorted by
        // name in the current culture, ignoring case.
        return statisztika.Values
            .Where(partner => partner.PositiveCount > 0 && partner.NegativeCount > 0)
            .OrderBy(partner => partner.PartnerName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    internal static string? CreateSourceProductJoinKey(string? productName, string? articleNumber)
    {
        // The key is the normalized name, a bar and the normalized article number: "Kalapács" with
        // "AB 12" gives "kalapacs|ab 12", and a missing article number gives "kalapacs|".
        var nev = NormalizeText(productName);
        // Without a usable name there is no key, so such rows can only match by old id or barcode.
        if (nev.Length == 0)
        {
            return null;
        }

        return nev + "|" + NormalizeText(articleNumber);
    }

    /// <summary>Ékezet nélküli, kisbetűs, egyszeres szóközű összehasonlító szöveg.</summary>
    internal static string NormalizeText(string? value)
    {
        // Null, empty and whitespace-only input all give an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Decomposing to FormD splits accented letters into a base letter and combining marks,
        // which the loop then drops.
        var felbontott = value.Trim().Normalize(NormalizationForm.FormD);
        var eredmeny = new StringBuilder(felbontott.Length);
        var szokoz = false;
        foreach (var karakter in felbontott)
        {
            // Combining marks are skipped, so "Árvíztűrő" becomes "arvizturo".
            if (CharUnicodeInfo.GetUnicodeCategory(karakter) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Whitespace only sets a flag; one space is written before the next visible character,
            // collapsing any run of spaces, tabs or line breaks into a single space.
            if (char.IsWhiteSpace(karakter))
            {
                szokoz = true;
                continue;
            }

            // The length check keeps a leading space out of the result.
            if (szokoz && eredmeny.Length > 0)
            {
                eredmeny.Append(' ');
            }

            szokoz = false;
            eredmeny.Append(char.ToLowerInvariant(karakter));
        }

        // Recomposes whatever decomposed sequences survived the mark filter back to FormC.
        return eredmeny.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Magyar és invariáns formájú számot is elfogad (pl. "1 234,50", "1234.5", "12 Ft").</summary>
    internal static decimal? ParseNullableDecimal(string? value)
    {
        // Blank input yields null rather than zero, so callers can tell a missing value from an
        // explicit 0.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // All whitespace, including the non-breaking space used as a thousands separator, is
        // removed, so "1 234,50" becomes "1234,50".
        var szoveg = new string(value.Where(karakter => !char.IsWhiteSpace(karakter) && karakter != '\u00A0').ToArray());
        // A trailing Ft currency suffix, in any case, is cut off: "12Ft" becomes "12".
        if (szoveg.EndsWith("Ft", StringComparison.OrdinalIgnoreCase))
        {
            szoveg = szoveg.Substring(0, szoveg.Length - 2);
        }

        var vesszo = szoveg.LastIndexOf(',');
        var pont = szoveg.LastIndexOf('.');
        // When both separators occur, the later one is the decimal separator: "1.234,5" drops the
        // dots and becomes "1234.5", while "1,234.5" drops the commas and becomes "1234.5".
        if (vesszo >= 0 && pont >= 0)
        {
            szoveg = vesszo > pont
                ? szoveg.Replace(".", string.Empty).Replace(',', '.')
                : szoveg.Replace(",", string.Empty);
        }
        else if (vesszo >= 0)
        {
            // A lone comma is the decimal separator, so "1234,50" becomes "1234.50"; a lone dot is
            // left as it is, so "1.234" parses as 1.234.
            szoveg = szoveg.Replace(',', '.');
        }

        // Parsing uses the invariant culture and also accepts a sign and an exponent; anything
        // still unparsable gives null.
        return decimal.TryParse(szoveg, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var szam)
            ? szam
            : null;
    }

    private static List<ImportTermek> EpitTermekeket(DataSet target, ImportPackageState state, ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var leltar = target.Tables["leltar"]!;
        var cikkszamok = target.Tables["termek_cikkszamok"]!;
        var kategoriak = target.Tables["kategoria"]!;
        var ismertKategoriak = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var termekek = new List<ImportTermek>();
        var forras = state.ProductTable!;

        // The index runs over all rows including deleted ones, so a product's Id stays equal to
        // its source row index plus one, which EpitVonalkodokat relies on.
        for (var index = 0; index < forras.Rows.Count; index++)
        {
            var forrasSor = forras.Rows[index];
            if (forrasSor.RowState == DataRowState.Deleted)
            {
                continue;
            }

            // The build decision combines the row with the service category keys and the user's
            // per-row problem decisions, and supplies name, prices, VAT, quantity and the product
            // flags.
            var dontes = ImportProblemasTetelKezeles.GetBuildDecision(
                forrasSor,
                index,
                state.ServiceCategoryKeys,
                state.ProductProblemDecisions);
            var ertekeles = dontes.Evaluation!;
            var forrasbanTorolt = ForrasLogikai(forrasSor, "forrasban_torolt");
            // A row marked deleted in the source is imported but inactive, whatever the decision
            // says.
            var aktiv = dontes.Active && !forrasbanTorolt;
            // The unit falls back to db when the row gives none, and the target quantity to zero
            // when the evaluation has no quantity.
            var termek = new ImportTermek
            {
                Id = index + 1,
                Sor = forrasSor,
                Nev = ertekeles.ProductName ?? string.Empty,
                Me = ImportProblemasTetelKezeles.GetString(forrasSor, "Mennyiségi egység") ?? "db",
                Afa = ertekeles.AfaPercent,
                BeszerzesiNetto = ertekeles.PurchaseNet,
                CelMennyiseg = ertekeles.Quantity ?? decimal.Zero,
                Aktiv = aktiv,
                Szolgaltatas = dontes.IsService,
                CsakTermektorzs = dontes.ProductOnly
            };
            termekek.Add(termek);

            var sor = leltar.NewRow();
            sor["azonosito"] = termek.Id;
            sor["regi_id"] = Db(ImportProblemasTetelKezeles.GetString(forrasSor, "Régi_ID"));
            sor["nev"] = termek.Nev;
            sor["ar"] = Db(ertekeles.SalesBrutto);
            // VAT is stored as invariant text without trailing zeros: 27 is stored as "27" and 5.5
            // as "5.5".
            sor["afa"] = ertekeles.AfaPercent.HasValue
                ? ertekeles.AfaPercent.Value.ToString("0.##", CultureInfo.InvariantCulture)
                : DBNull.Value;
            sor["fad"] = ForrasLogikai(forrasSor, "FAD");
            // Stock starts at zero and is set from the transaction rows at the end of Build.
            sor["mennyi"] = decimal.Zero;
            sor["me"] = termek.Me;
            sor["kat_str"] = Db(ertekeles.CategoryName);
            sor["netto"] = Db(ertekeles.PurchaseNet);
            sor["aktiv"] = aktiv;
            sor["hasznalva"] = false;
            // Service products are not stock-managed; their movements are later kept with zero
            // stock change.
            sor["keszletkezelt"] = !dontes.IsService;
            leltar.Rows.Add(sor);

            if (!string.IsNullOrWhiteSpace(ertekeles.ArticleNumber))
            {
                var cikkszam = cikkszamok.NewRow();
                // Ids continue from the current row count, one row per product with a non-blank
                // article number.
                cikkszam["termek_cikkszam_id"] = cikkszamok.Rows.Count + 1;
                cikkszam["termek_id"] = termek.Id;
                cikkszam["eredeti_cikkszam"] = ertekeles.ArticleNumber;
                cikkszamok.Rows.Add(cikkszam);
            }

            // Categories are added once per distinct name, compared by current culture ignoring
            // case; the set only knows names added in this run.
            if (!string.IsNullOrWhiteSpace(ertekeles.CategoryName) && ismertKategoriak.Add(ertekeles.CategoryName))
            {
                kategoriak.Rows.Add(ertekeles.CategoryName);
            }

            eredmeny.ImportedProductCount++;
            if (!aktiv)
            {
                eredmeny.InactiveImportedProductCount++;
            }

            if (aktiv && dontes.ActiveChainReelRule)
            {
                eredmeny.ActiveChainReelCount++;
            }
        }

        return termekek;
    }

    private static void EpitVonalkodokat(
        DataSet target,
        ImportPackageState state,
        List<ImportTermek> termekek,
        ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var vonalkodok = target.Tables["vonalkod"]!;
        var felvett = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps source row index (Id minus one) to product, the index form used by the diagnostics'
        // barcode links.
        var termekSorIndexSzerint = termekek.ToDictionary(termek => termek.Id - 1);

        // Adds a non-empty code only once; codes compare case-insensitively, so the first product
        // to claim a code keeps it and later claims are ignored.
        void Felvesz(string kod, int termekId)
        {
            if (kod.Length > 0 && felvett.Add(kod))
            {
                var sor = vonalkodok.NewRow();
                sor["kod"] = kod;
                sor["sorsz"] = termekId;
                vonalkodok.Rows.Add(sor);
            }
        }

        // Product table barcodes are added first and therefore take precedence over any code
        // linked from transaction rows.
        foreach (var termek in termekek)
        {
            Felvesz(VonalkodKezelo.Normalizal(ImportProblemasTetelKezeles.GetBarcodeString(termek.Sor, "Vonalkód (Termékkód)")), termek.Id);
        }

        // A termékazonosító-sorok jelenlegi vonalkódjai csak egyértelmű terméktalálatnál kötődnek.
        var diagnosztika = ImportTranzakcioDiagnosztikaKezelo.Elemezz(state);
        // A linked code is added only if its row index belongs to an imported product; codes
        // already present are skipped by Felvesz.
        foreach (var (kod, termekSorIndex) in diagnosztika.LinkableProductIdByBarcode)
        {
            if (termekSorIndexSzerint.TryGetValue(termekSorIndex, out var termek))
            {
                Felvesz(kod, termek.Id);
            }
        }

        // The barcode counters are copied straight from the diagnostics, not from what Felvesz
        // actually added.
        eredmeny.NewTransactionBarcodeCount = diagnosztika.NewBarcodeCandidateCount;
        eredmeny.LinkedTransactionBarcodeCount = diagnosztika.LinkableNewBarcodeCount;
        eredmeny.UnresolvedTransactionBarcodeCount = diagnosztika.AmbiguousNewBarcodeCount;
        eredmeny.ConflictingTransactionBarcodeCount = diagnosztika.ExistingBarcodeConflictCount;
        eredmeny.TransactionRowsWithoutProductMatchCount = diagnosztika.RowsWithoutProductMatchCount;
        eredmeny.TransactionRowsWithMultipleProductMatchesCount = diagnosztika.RowsWithMultipleProductMatchesCount;
    }

    private static Dictionary<string, DataRow> EpitPartnereket(DataSet target, DataTable? forras)
    {
        var partnerek = target.Tables["partnerek"]!;
        // Name lookup is case-insensitive; with duplicate names only the first partner row is
        // found later, though every row is still imported.
        var nevSzerint = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
        if (forras == null)
        {
            return nevSzerint;
        }

        foreach (DataRow forrasSor in forras.Rows)
        {
            if (forrasSor.RowState == DataRowState.Deleted)
            {
                continue;
            }

            var nev = ImportProblemasTetelKezeles.GetString(forrasSor, "nev");
            // Partners without a name are left out, since every later link to a partner goes by
            // name.
            if (string.IsNullOrWhiteSpace(nev))
            {
                continue;
            }

            var sor = partnerek.NewRow();
            // Sequence numbers continue from the current row count and serve as the partner id in
            // documents and suppliers.
            sor["sorszam"] = partnerek.Rows.Count + 1;
            sor["nev"] = nev;
            sor["maganszemely"] = PartnerMaganszemelyKezelo.GetValue(forrasSor, nev);
            sor["adoszam"] = Db(PartnerMaganszemelyKezelo.NormalizeTaxNumber(ImportProblemasTetelKezeles.GetString(forrasSor, "adoszam")));
            foreach (var oszlop in new[] { "eu_adoszam", "orszag", "irsz", "varos", "cim", "telefon", "kapcsolattarto", "email", "weboldal", "bankszamla" })
            {
                sor[oszlop] = Db(ImportProblemasTetelKezeles.GetString(forrasSor, oszlop));
            }

            // A partner deleted in the source is imported as inactive, yet marked used.
            sor["aktiv"] = !ForrasLogikai(forrasSor, "forrasban_torolt");
            sor["hasznalva"] = true;
            // Every partner starts as a customer; EpitBeszallitokat switches receipt partners to
            // supplier.
            sor[PartnerTipusKezelo.OszlopNev] = PartnerTipusKezelo.Vevo;
            partnerek.Rows.Add(sor);
            nevSzerint.TryAdd(nev, sor);
        }

        return nevSzerint;
    }

    private static List<Mozgas> OlvasMozgasokat(DataTable? forras, List<ImportTermek> termekek, ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var mozgasok = new List<Mozgas>();
        if (forras == null)
        {
            return mozgasok;
        }

        // Three lookups, by old id, by name-plus-article key and by normalized barcode; each maps
        // a key to all products sharing it, so ambiguous keys can be detected.
        var regiIdSzerint = termekek
            .Select(termek => (Kulcs: ImportProblemasTetelKezeles.GetString(termek.Sor, "Régi_ID"), Termek: termek))
            .Where(par => !string.IsNullOrWhiteSpace(par.Kulcs))
            .GroupBy(par => par.Kulcs!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.Select(par => par.Termek).ToList(), StringComparer.OrdinalIgnoreCase);
        var kulcsSzerint = termekek
            .Select(termek => (Kulcs: CreateSourceProductJoinKey(termek.Nev, ImportProblemasTetelKezeles.GetString(termek.Sor, "Cikkszám")), Termek: termek))
            .Where(par => par.Kulcs != null)
            .GroupBy(par => par.Kulcs!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.Select(par => par.Termek).ToList(), StringComparer.OrdinalIgnoreCase);
        var vonalkodSzerint = termekek
            .Select(termek => (Kulcs: VonalkodKezelo.Normalizal(ImportProblemasTetelKezeles.GetBarcodeString(termek.Sor, "Vonalkód (Termékkód)")), Termek: termek))
            .Where(par => par.Kulcs.Length > 0)
            .GroupBy(par => par.Kulcs, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.Select(par => par.Termek).ToList(), StringComparer.OrdinalIgnoreCase);

        var talalatNelkul = 0;
        var kihagyottTermekSorai = 0;
        for (var index = 0; index < forras.Rows.Count; index++)
        {
            var sor = forras.Rows[index];
            // Deleted rows and current product identifier rows are not stock movements;
            // GetTwoWaySupplierCandidatePartners uses the same filter.
            if (sor.RowState == DataRowState.Deleted || ImportTranzakcioDiagnosztikaKezelo.IsCurrentProductIdentifierRow(sor))
            {
                continue;
            }

            var tipusSzoveg = NormalizeText(ImportProblemasTetelKezeles.GetString(sor, "Bizonylat típusa"));
            // Drafts are counted and skipped before the type is decided, since a type such as
            // "Számla tervezet" would otherwise be read as an invoice.
            if (tipusSzoveg.Contains("tervezet"))
            {
                eredmeny.SkippedDraftInvoiceCount++;
                continue;
            }

            var tipus = Tipus(tipusSzoveg);
            var regiId = ImportProblemasTetelKezeles.GetString(sor, "Régi_ID");
            var termekNev = ImportProblemasTetelKezeles.GetString(sor, "Termék neve");
            var cikkszam = ImportProblemasTetelKezeles.GetString(sor, "Cikkszám");
            List<ImportTermek>? talalatok = null;
            // Matching tries the old id, then the name and article key, then the barcode; a later
            // key is tried only if the earlier lookup found nothing.
            if (!string.IsNullOrWhiteSpace(regiId))
            {
                regiIdSzerint.TryGetValue(regiId, out talalatok);
            }

            if (talalatok == null && CreateSourceProductJoinKey(termekNev, cikkszam) is { } kulcs)
            {
                kulcsSzerint.TryGetValue(kulcs, out talalatok);
            }

            if (talalatok == null)
            {
                vonalkodSzerint.TryGetValue(VonalkodKezelo.Normalizal(ImportProblemasTetelKezeles.GetBarcodeString(sor, "Termékkód")), out talalatok);
            }

            // Exactly one product must match; a key shared by two products counts as no match, and
            // because that lookup was non-null no later key is tried.
            if (talalatok == null || talalatok.Count != 1)
            {
                talalatNelkul++;
                continue;
            }

            var termek = talalatok[0];
            // Rows of inactive products or of products taken over only as master data are dropped,
            // so they never reach stock or documents.
            if (!termek.Aktiv || termek.CsakTermektorzs)
            {
                kihagyottTermekSorai++;
                continue;
            }

            // When the old id matched but the historical name differs after normalization, the row
            // is still imported under the product's current name and only counted.
            if (!string.IsNullOrWhiteSpace(regiId) &&
                !string.IsNullOrWhiteSpace(termekNev) &&
                NormalizeText(termekNev) != NormalizeText(termek.Nev))
            {
                eredmeny.HistoricalProductNameMismatchCount++;
            }

            var mennyiseg = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Mennyiség"));
            // The explicit stock change wins; without it the quantity sets the direction by type:
            // a receipt quantity of -3 gives +3, any other type gives -3, and no quantity gives 0.
            var valtozas = KeszletvaltozasForrasbol(sor)
                ?? (mennyiseg.HasValue ? (tipus == MozgasTipus.Bevetelezes ? Math.Abs(mennyiseg.Value) : -Math.Abs(mennyiseg.Value)) : decimal.Zero);
            // Rows without a readable date get today's date; the quantity is stored unsigned, or
            // as the size of the stock change when missing; the row's VAT is used when AfaKezelo
            // can read it, otherwise the product's.
            var mozgas = new Mozgas
            {
                ForrasSor = index,
                Idopont = ParseDatum(sor.Table.Columns.Contains("Dátum") ? sor["Dátum"] : null) ?? DateTime.Today,
                Tipus = tipus,
                Bizonylatszam = ImportProblemasTetelKezeles.GetString(sor, "Bizonylatszám") ?? string.Empty,
                PartnerNev = ImportProblemasTetelKezeles.GetString(sor, "Partner neve") ?? string.Empty,
                Termek = termek,
                TermekNev = termek.Nev,
                Keszletvaltozas = valtozas,
                Mennyiseg = mennyiseg.HasValue ? Math.Abs(mennyiseg.Value) : Math.Abs(valtozas),
                Me = ImportProblemasTetelKezeles.GetString(sor, "Mennyiségi egység") ?? termek.Me,
                Afa = AfaKezelo.TryAfaSzazalek(ImportProblemasTetelKezeles.GetString(sor, "ÁFA (%)"), out var afa) ? afa : termek.Afa,
                NettoEgysegar = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Nettó egységár")),
                BruttoEgysegar = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Bruttó egységár")),
                NettoOssz = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Nettó (össz)")),
                AfaOssz = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Áfa (össz)")),
                BruttoOssz = ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Bruttó (össz)")),
                Megjegyzes = ImportProblemasTetelKezeles.GetString(sor, "Megjegyzés")
            };

            // Service product movements are kept for their document totals but with zero stock
            // change, and each such change is counted.
            if (termek.Szolgaltatas && mozgas.Keszletvaltozas != decimal.Zero)
            {
                mozgas.Keszletvaltozas = decimal.Zero;
                eredmeny.NormalizedNonStockTransactionCount++;
            }

            mozgasok.Add(mozgas);
        }

        // Unmatched and skipped rows are reported only as counts in the warnings.
        if (talalatNelkul > 0)
        {
            eredmeny.Warnings.Add(talalatNelkul + " készletmozgás-sor nem köthető egyértelműen importált termékhez; ezek kimaradtak.");
        }

        if (kihagyottTermekSorai > 0)
        {
            eredmeny.Warnings.Add(kihagyottTermekSorai + " készletmozgás-sor inaktív vagy csak törzsként átvett termékhez tartozik; ezek kimaradtak.");
        }

        return mozgasok;
    }

    private static Dictionary<string, int> EpitBeszallitokat(
        DataSet target,
        DataTable? forras,
        List<Mozgas> mozgasok,
        Dictionary<string, DataRow> partnerIdNevSzerint,
        Dictionary<string, bool> supplierDecisions)
    {
        var beszallitok = target.Tables["beszallitok"]!;
        var idNevSzerint = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Two-way candidates are computed from the whole source table, not only from the matched
        // movements.
        var ketiranyuPartnerek = forras == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : GetTwoWaySupplierCandidatePartners(forras)
                .Select(partner => partner.PartnerName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // One supplier per distinct receipt partner name, in first-seen order and compared
        // case-insensitively; receipts without a partner create none.
        foreach (var nev in mozgasok
                     .Where(mozgas => mozgas.Tipus == MozgasTipus.Bevetelezes && mozgas.PartnerNev.Length > 0)
                     .Select(mozgas => mozgas.PartnerNev)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Kétirányú partner csak a felhasználó döntése szerint beszállító; döntés nélkül az ablak alapértéke (igen) érvényes.
            if (ketiranyuPartnerek.Contains(nev) &&
                supplierDecisions.TryGetValue(nev, out var beszallito) &&
                !beszallito)
            {
                continue;
            }

            // A supplier whose name has no partner row is still created, with null tax number and
            // partner link.
            partnerIdNevSzerint.TryGetValue(nev, out var partner);
            var sor = beszallitok.NewRow();
            sor["beszallito_id"] = beszallitok.Rows.Count + 1;
            sor["beszallito_nev"] = nev;
            sor["adoszam"] = partner == null ? DBNull.Value : partner["adoszam"];
            sor[PartnerBeszerzesiForrasKezelo.PartnerIdOszlop] = partner == null ? DBNull.Value : partner["sorszam"];
            beszallitok.Rows.Add(sor);
            if (partner != null)
            {
                // The matching partner is retyped as supplier, replacing the customer type set in
                // EpitPartnereket.
                partner[PartnerTipusKezelo.OszlopNev] = PartnerTipusKezelo.Beszallito;
            }

            // Distinct ensures Add never meets a duplicate name.
            idNevSzerint.Add(nev, Convert.ToInt32(sor["beszallito_id"]));
        }

        return idNevSzerint;
    }

    private static List<Mozgas> KeszitKeszletRendezest(List<ImportTermek> termekek, List<Mozgas> mozgasok, ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var rendezes = new List<Mozgas>();
        // Sums each product's stock change over all matched movements; products without movements
        // count as zero.
        var osszegek = mozgasok
            .GroupBy(mozgas => mozgas.Termek.Id)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.Sum(mozgas => mozgas.Keszletvaltozas));
        // Opening rows are dated midnight of the day before the earliest movement, corrections at
        // the latest movement's exact time; without movements both use today.
        var elsoNap = mozgasok.Count == 0 ? DateTime.Today : mozgasok.Min(mozgas => mozgas.Idopont).Date;
        var utolsoIdopont = mozgasok.Count == 0 ? DateTime.Today : mozgasok.Max(mozgas => mozgas.Idopont);

        // Only active, stock-managed products that are not master-data-only are settled, the same
        // set whose movements were kept.
        foreach (var termek in termekek.Where(termek => termek.Aktiv && !termek.Szolgaltatas && !termek.CsakTermektorzs))
        {
            // Example: listed 10 with movements summing to 7 gives 3 and an opening receipt of +3;
            // listed 5 with a sum of 8 gives -3 and a correction of -3.
            var kulonbseg = termek.CelMennyiseg - osszegek.GetValueOrDefault(termek.Id);
            if (kulonbseg == decimal.Zero)
            {
                continue;
            }

            // A shortfall becomes opening stock before all history and an excess a correction
            // after it, so the imported history itself stays unchanged.
            var nyito = kulonbseg > decimal.Zero;
            rendezes.Add(new Mozgas
            {
                ForrasSor = -1,
                Idopont = nyito ? elsoNap.AddDays(-1) : utolsoIdopont,
                Tipus = nyito ? MozgasTipus.Bevetelezes : MozgasTipus.Korrekcio,
                Bizonylatszam = nyito ? NyitokeszletBizonylatszam : KorrekcioBizonylatszam,
                Termek = termek,
                TermekNev = termek.Nev,
                Keszletvaltozas = kulonbseg,
                Mennyiseg = Math.Abs(kulonbseg),
                Me = termek.Me,
                Afa = termek.Afa,
                NettoEgysegar = termek.BeszerzesiNetto,
                Megjegyzes = nyito ? "Import: nyitókészlet" : "Import: terméklista szerinti készletre igazítás"
            });
        }

        // All opening rows share one document number and an empty partner, so they form at most
        // one receipt.
        eredmeny.OpeningStockTransactionCount = rendezes.Count(mozgas => mozgas.Tipus == MozgasTipus.Bevetelezes);
        eredmeny.OpeningStockReceiptCount = eredmeny.OpeningStockTransactionCount > 0 ? 1 : 0;
        return rendezes;
    }

    private static void EpitBizonylatokat(
        DataSet target,
        List<Mozgas> mozgasok,
        List<Mozgas> rendezoMozgasok,
        Dictionary<string, DataRow> partnerek,
        Dictionary<string, int> beszallitok,
        ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var tranzakciok = target.Tables["tranzakciok"]!;
        // Running stock per product in document order, used to fill the recorded quantity on
        // correction items.
        var futoKeszlet = new Dictionary<int, decimal>();
        // Movements are grouped into documents by type, upper-cased number and upper-cased
        // partner, rows ordered by time then source row; documents sort by their first row's time,
        // settlement corrections last at equal times, then by source row, so settlement openings
        // (-1) come first.
        var bizonylatok = rendezoMozgasok
            .Concat(mozgasok)
            .GroupBy(mozgas => (mozgas.Tipus, Szam: mozgas.Bizonylatszam.ToUpperInvariant(), Partner: mozgas.PartnerNev.ToUpperInvariant()))
            .Select(csoport => csoport.OrderBy(mozgas => mozgas.Idopont).ThenBy(mozgas => mozgas.ForrasSor).ToList())
            .OrderBy(sorok => sorok[0].Idopont)
            .ThenBy(sorok => sorok[0].ForrasSor < 0 && sorok[0].Tipus == MozgasTipus.Korrekcio ? 1 : 0)
            .ThenBy(sorok => sorok[0].ForrasSor)
            .ToList();

        foreach (var sorok in bizonylatok)
        {
            var elso = sorok[0];
            // The document id is the next row number of its header table; the header is added
            // later in this iteration, so the next document of that type gets the next id.
            var bizonylatId = KovetkezoId(target, elso.Tipus);
            // Transaction ids are consecutive within a document, so the first and last id bound
            // its rows for invoices and cash receipts.
            var elsoTranzakcioId = tranzakciok.Rows.Count + 1;
            foreach (var mozgas in sorok)
            {
                var sor = tranzakciok.NewRow();
                sor["tranzakcio_id"] = tranzakciok.Rows.Count + 1;
                sor["kapcsolt_tipus"] = KapcsoltTipus(mozgas.Tipus);
                sor["kapcsolt_id"] = bizonylatId;
                sor["idopont"] = mozgas.Idopont;
                sor["termek_id"] = mozgas.Termek.Id;
                sor["termek_nev"] = mozgas.TermekNev;
                sor["keszletvaltozas"] = mozgas.Keszletvaltozas;
                sor["mennyiseg"] = Db(mozgas.Mennyiseg);
                sor["me"] = mozgas.Me;
                sor["afa"] = Db(mozgas.Afa);
                sor["netto_egysegar"] = Db(mozgas.NettoEgysegar);
                sor["brutto_egysegar"] = Db(mozgas.BruttoEgysegar);
                // Purchase net price is kept only on receipt rows.
                sor["netto_beszerzesi_egysegar"] = mozgas.Tipus == MozgasTipus.Bevetelezes ? Db(mozgas.NettoEgysegar) : DBNull.Value;
                sor["megjegyzes"] = Db(mozgas.Megjegyzes);
                tranzakciok.Rows.Add(sor);
                // Correction documents update the running stock inside EpitKorrekciot, where the
                // value before each item is needed, so adding them here would count them twice.
                if (elso.Tipus != MozgasTipus.Korrekcio)
                {
                    futoKeszlet[mozgas.Termek.Id] = futoKeszlet.GetValueOrDefault(mozgas.Termek.Id) + mozgas.Keszletvaltozas;
                }

                // Only movements from source rows are counted, not settlement rows.
                if (mozgas.ForrasSor >= 0)
                {
                    eredmeny.ImportedOperationalTransactionCount++;
                }
            }

            var utolsoTranzakcioId = tranzakciok.Rows.Count;
            // Net total uses each row's net total, or else unit price times quantity, with missing
            // parts taken as zero.
            var netto = sorok.Sum(mozgas => mozgas.NettoOssz ?? (mozgas.NettoEgysegar ?? decimal.Zero) * (mozgas.Mennyiseg ?? decimal.Zero));
            // Gross total prefers the row's gross total, then gross unit price times quantity,
            // then net times one plus VAT: net unit 100, quantity 2 and VAT 27 with no totals give
            // 254.
            var brutto = sorok.Sum(mozgas => mozgas.BruttoOssz ?? (mozgas.BruttoEgysegar.HasValue
                ? mozgas.BruttoEgysegar.Value * (mozgas.Mennyiseg ?? decimal.Zero)
                : (mozgas.NettoOssz ?? (mozgas.NettoEgysegar ?? decimal.Zero) * (mozgas.Mennyiseg ?? decimal.Zero)) * (1 + (mozgas.Afa ?? decimal.Zero) / 100)));
            // VAT is the sum of row VAT totals only if every row has one; otherwise gross minus
            // net, 54 in the example above.
            var afaOsszeg = sorok.All(mozgas => mozgas.AfaOssz.HasValue) ? sorok.Sum(mozgas => mozgas.AfaOssz!.Value) : brutto - netto;
            // The partner is looked up by the first row's name; receipts use the supplier map
            // instead.
            partnerek.TryGetValue(elso.PartnerNev, out var partner);

            switch (elso.Tipus)
            {
                case MozgasTipus.Bevetelezes:
                    EpitBevetelezest(target, bizonylatId, sorok, beszallitok, netto, afaOsszeg, brutto, eredmeny);
                    break;
                case MozgasTipus.Szallitolevel:
                    var szallitolevel = target.Tables["szallitolevelek"]!.NewRow();
                    szallitolevel["szallitolevel_id"] = bizonylatId;
                    // Delivery notes without a known partner get partner id 0 rather than null.
                    szallitolevel["partner_id"] = partner == null ? 0 : partner["sorszam"];
                    szallitolevel["letrehozva"] = elso.Idopont;
                    szallitolevel["bizonylatszam"] = Db(elso.Bizonylatszam);
                    szallitolevel["megjegyzes"] = "Importált szállítólevél";
                    // Imported delivery notes stay open, which is why they are counted as open.
                    szallitolevel["lezart"] = false;
                    szallitolevel["netto_vegosszeg"] = netto;
                    szallitolevel["afa_vegosszeg"] = afaOsszeg;
                    szallitolevel["brutto_vegosszeg"] = brutto;
                    target.Tables["szallitolevelek"]!.Rows.Add(szallitolevel);
                    eredmeny.ImportedOpenDeliveryNoteCount++;
                    if (elso.PartnerNev.Length == 0)
                    {
                        eredmeny.ImportedPartnerlessDeliveryNoteCount++;
                    }

                    break;
                case MozgasTipus.Nyugta:
                case MozgasTipus.Szamla:
                    var szamla = elso.Tipus == MozgasTipus.Szamla;
                    var tabla = target.Tables[szamla ? "szamlak" : "nyugtak"]!;
                    var fejlec = tabla.NewRow();
                    fejlec[szamla ? "szamla_id" : "nyugta_id"] = bizonylatId;
                    fejlec["bizonylatszam"] = Db(elso.Bizonylatszam);
                    fejlec["datum"] = elso.Idopont;
                    fejlec["netto_vegosszeg"] = netto;
                    fejlec["afa_vegosszeg"] = afaOsszeg;
                    fejlec["brutto_vegosszeg"] = brutto;
                    // The first and last transaction ids tie the header to the rows just written.
                    fejlec["elso_tranzakcio_id"] = elsoTranzakcioId;
                    fejlec["utolso_tranzakcio_id"] = utolsoTranzakcioId;
                    fejlec["bizonylat_forras"] = BizonylatForrasKezelo.Import;
                    if (szamla)
                    {
                        fejlec["partner_id"] = partner == null ? DBNull.Value : partner["sorszam"];
                        fejlec["vevo_nev"] = Db(elso.PartnerNev);
                        eredmeny.ImportedInvoiceCount++;
                    }
                    else
                    {
                        eredmeny.ImportedCashReceiptCount++;
                    }

                    // The header is added before the items are frozen for this document's type and
                    // id.
                    tabla.Rows.Add(fejlec);
                    BizonylatPillanatkepIro.BefagyasztTeteleket(target, KapcsoltTipus(elso.Tipus), bizonylatId, BizonylatPillanatkepIro.LegacySzabalyVerzio);
                    break;
                default:
                    // Every type not handled above is a correction.
                    EpitKorrekciot(target, bizonylatId, sorok, futoKeszlet);
                    eredmeny.ImportedStockCorrectionCount++;
                    break;
            }
        }
    }

    private static void EpitBevetelezest(
        DataSet target,
        int bevetelezesId,
        List<Mozgas> sorok,
        Dictionary<string, int> beszallitok,
        decimal netto,
        decimal afa,
        decimal brutto,
        ImportAdatbazisEpitesEredmeny eredmeny)
    {
        var elso = sorok[0];
        var fejlec = target.Tables["bevetelezesek"]!.NewRow();
        fejlec["bevetelezes_id"] = bevetelezesId;
        fejlec["bizonylatszam"] = Db(elso.Bizonylatszam);
        // Receipts link to a supplier only if one was created for the partner name; a named
        // partner without a supplier, such as a declined two-way partner, is counted as a skipped
        // link.
        if (beszallitok.TryGetValue(elso.PartnerNev, out var beszallitoId))
        {
            fejlec["beszallito_id"] = beszallitoId;
        }
        else if (elso.PartnerNev.Length > 0)
        {
            eredmeny.SkippedHistoricalSupplierLinkCount++;
        }

        // The document number also serves as the invoice number, and every date uses the first
        // movement's time.
        fejlec["szamla_szam"] = Db(elso.Bizonylatszam);
        fejlec["aru_beerkezese"] = elso.Idopont;
        fejlec["szamla_kelte"] = elso.Idopont;
        fejlec["megjegyzes"] = elso.ForrasSor < 0 ? "Import: nyitókészlet" : "Importált bevételezés";
        fejlec["letrehozva"] = elso.Idopont;
        fejlec["modositva"] = elso.Idopont;
        // Imported receipts are closed at once.
        fejlec["lezart"] = true;
        fejlec["lezarva"] = elso.Idopont;
        fejlec["netto_vegosszeg"] = netto;
        fejlec["afa_vegosszeg"] = afa;
        fejlec["brutto_vegosszeg"] = brutto;
        target.Tables["bevetelezesek"]!.Rows.Add(fejlec);

        var tetelek = target.Tables["bevetelezes_tetelek"]!;
        foreach (var mozgas in sorok)
        {
            var tetel = tetelek.NewRow();
            tetel["bevetelezes_tetel_id"] = tetelek.Rows.Count + 1;
            tetel["bevetelezes_id"] = bevetelezesId;
            tetel["termek_id"] = mozgas.Termek.Id;
            tetel["termek_nev"] = mozgas.TermekNev;
            // The item quantity is the signed stock change, not the unsigned Mennyiseg, so a
            // returned quantity stays negative and a service line shows 0.
            tetel["mennyiseg"] = mozgas.Keszletvaltozas;
            tetel["netto_beszerzesi_egysegar"] = Db(mozgas.NettoEgysegar);
            tetel["afa"] = Db(mozgas.Afa);
            tetelek.Rows.Add(tetel);
        }

        // Only receipts from source rows are counted; the opening receipt is reported through
        // OpeningStockTransactionCount.
        if (elso.ForrasSor >= 0)
        {
            eredmeny.ImportedReceiptCount++;
            eredmeny.ImportedReceiptLineCount += sorok.Count;
        }
    }

    private static void EpitKorrekciot(DataSet target, int korrekcioId, List<Mozgas> sorok, Dictionary<int, decimal> futoKeszlet)
    {
        var elso = sorok[0];
        var fejlec = target.Tables["keszletkorrekciok"]!.NewRow();
        fejlec["keszletkorrekcio_id"] = korrekcioId;
        fejlec["bizonylatszam"] = Db(elso.Bizonylatszam);
        fejlec["letrehozva"] = elso.Idopont;
        // The first row's note is used, which for settlement rows is the adjustment text.
        fejlec["megjegyzes"] = elso.Megjegyzes ?? "Importált készletkorrekció";
        fejlec["automatikus_nullazas"] = false;
        target.Tables["keszletkorrekciok"]!.Rows.Add(fejlec);

        var tetelek = target.Tables["keszletkorrekcio_tetelek"]!;
        foreach (var mozgas in sorok)
        {
            var tetel = tetelek.NewRow();
            tetel["keszletkorrekcio_tetel_id"] = tetelek.Rows.Count + 1;
            tetel["keszletkorrekcio_id"] = korrekcioId;
            tetel["termek_id"] = mozgas.Termek.Id;
            tetel["termek_nev"] = mozgas.TermekNev;
            tetel["me"] = mozgas.Me;
            // The recorded quantity is the running stock before this item and the counted quantity
            // the value after it: running 8 with a change of -3 gives 8 recorded and 5 counted.
            var nyilvantartott = futoKeszlet.GetValueOrDefault(mozgas.Termek.Id);
            futoKeszlet[mozgas.Termek.Id] = nyilvantartott + mozgas.Keszletvaltozas;
            tetel["nyilvantartott_mennyiseg"] = nyilvantartott;
            tetel["szamolt_mennyiseg"] = nyilvantartott + mozgas.Keszletvaltozas;
            tetel["keszletvaltozas"] = mozgas.Keszletvaltozas;
            tetelek.Rows.Add(tetel);
        }
    }

    /// <summary>
    /// Ids follow the header table's row count, so each header must be added before the next id for
    /// that type is requested.
    /// </summary>
    private static int KovetkezoId(DataSet target, MozgasTipus tipus)
    {
        var tabla = tipus switch
        {
            MozgasTipus.Bevetelezes => "bevetelezesek",
            MozgasTipus.Szallitolevel => "szallitolevelek",
            MozgasTipus.Nyugta => "nyugtak",
            MozgasTipus.Szamla => "szamlak",
            _ => "keszletkorrekciok"
        };
        return target.Tables[tabla]!.Rows.Count + 1;
    }

    /// <summary>
    /// Link type text stored in kapcsolt_tipus, with the same fallback to correction as
    /// KovetkezoId.
    /// </summary>
    private static string KapcsoltTipus(MozgasTipus tipus)
    {
        return tipus switch
        {
            MozgasTipus.Bevetelezes => "bevetelezes",
            MozgasTipus.Szallitolevel => "szallitolevel",
            MozgasTipus.Nyugta => "nyugta",
            MozgasTipus.Szamla => "szamla",
            _ => "keszletkorrekcio"
        };
    }

    private static MozgasTipus Tipus(string normalizaltTipus)
    {
        // Checks run in this order on normalized text, so the first kind found wins, and text
        // matching none of them becomes a correction.
        if (normalizaltTipus.Contains("bevetelez"))
        {
            return MozgasTipus.Bevetelezes;
        }

        if (normalizaltTipus.Contains("szallitolevel"))
        {
            return MozgasTipus.Szallitolevel;
        }

        if (normalizaltTipus.Contains("nyugta"))
        {
            return MozgasTipus.Nyugta;
        }

        return normalizaltTipus.Contains("szamla") ? MozgasTipus.Szamla : MozgasTipus.Korrekcio;
    }

    /// <summary>
    /// Reads the explicit stock change column; blank or unparsable values give null.
    /// </summary>
    private static decimal? KeszletvaltozasForrasbol(DataRow sor)
    {
        return ParseNullableDecimal(ImportProblemasTetelKezeles.GetString(sor, "Készletváltozás"));
    }

    private static DateTime? ParseDatum(object? ertek)
    {
        // Values already typed as DateTime are returned as they are.
        if (ertek is DateTime datum)
        {
            return datum;
        }

        var szoveg = Convert.ToString(ertek, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(szoveg))
        {
            return null;
        }

        // Text is tried as a Hungarian date first, then as an invariant one.
        if (DateTime.TryParse(szoveg, CultureInfo.GetCultureInfo("hu-HU"), DateTimeStyles.None, out datum) ||
            DateTime.TryParse(szoveg, CultureInfo.InvariantCulture, DateTimeStyles.None, out datum))
        {
            return datum;
        }

        // Plain numbers are read as OLE Automation dates, the serial form spreadsheets use;
        // anything else gives null.
        return double.TryParse(szoveg, NumberStyles.Float, CultureInfo.InvariantCulture, out var oaDatum)
            ? DateTime.FromOADate(oaDatum)
            : null;
    }

    private static bool ForrasLogikai(DataRow sor, string oszlop)
    {
        // A missing column or a null value means false.
        if (!sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return false;
        }

        if (sor[oszlop] is bool ertek)
        {
            return ertek;
        }

        return Convert.ToString(sor[oszlop], CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant() is "IGEN" or "TRUE" or "1" or "I" or "T";
    }

    private static object Db(string? ertek)
    {
        // Blank strings are stored as database null, not as empty text.
        return string.IsNullOrWhiteSpace(ertek) ? DBNull.Value : ertek;
    }

    private static object Db(decimal? ertek)
    {
        // Null decimals become database null, while zero stays zero.
        return ertek.HasValue ? ertek.Value : DBNull.Value;
    }
}
