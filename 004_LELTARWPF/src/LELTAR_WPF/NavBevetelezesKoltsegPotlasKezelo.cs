/*
 * Adds NAV invoice rows as extra fee lines to a goods receipt that is already closed and valid,
 * and sorts NAV rows into shipping, packaging, other and advance-deduction charges. ErtekeketOlvas
 * turns a NAV row into a proposal with net, VAT, gross and rate. UjDijak then drops selected rows
 * that fee lines in the receipt's frozen snapshot already cover, matching either by saved source
 * key or by amounts plus name or type. Elonezet only previews the totals, while PotolEsMent
 * appends the lines, stamps the receipt, calls the caller's save action and undoes its own
 * additions if anything throws. AtveszFejlecDijakat separately folds classified rows into the
 * per-type cost fields, and ForrasKulcs builds the string that ties a saved line to its NAV row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using static LELTAR.Shared.BizonylatPillanatkepIro;

namespace LELTAR_WPF;

/// <summary>Meglévő bevételezésekhez utólag felveszi a még nem rögzített járulékos NAV-díjakat.</summary>
internal static class NavBevetelezesKoltsegPotlasKezelo
{
    /// <summary>
    /// Document type passed to BefagyasztottTetelek when reading the receipt's frozen item
    /// snapshot.
    /// </summary>
    private const string BevetelTipus = "bevetelezes";
    /// <summary>
    /// A NAV VAT description must start with exactly this text, and the rest is read as a rate
    /// fraction between 0 and 1.
    /// </summary>
    private const string AfaElotag = "vatPercentage: ";

    /// <summary>
    /// Substring hints that only DijSor uses, for unclassified rows that carry no product code.
    /// Matching ignores case and may hit anywhere in the name, so broad entries such as "díj" or
    /// "költség" accept many names.
    /// </summary>
    private static readonly string[] DijMegnevezesek =
    [
        "szállítási", "kiszállítás", "házhozszállítás", "szállítás", "fuvardíj", "fuvarozás",
        "fuvarköltség", "csomagolási", "csomagolás", "logisztikai", "logisztika",
        "kezelési díj", "utánvét", "díj", "költség", "fuvar", "shipping", "delivery",
        "freight", "handling fee", "packing fee",
    ];

    private const RegexOptions DijNevOpcio = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Strips one leading service-code prefix ("szolg." plus digits and separators), so the fee
    /// patterns below can be anchored at the start of what remains.
    /// </summary>
    private static readonly Regex SzolgaltatasiKodElotag = new(
        @"^szolg\.\s*\d+[\s.…]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Every alternative is anchored at the start, and the bare nouns in the last group must make
    /// up the whole name. "fuvardíj" followed by a word boundary also matches a freight discount
    /// row, so that row is classified as shipping too, which KiegyenlitettFuvardijForras relies on.
    /// </summary>
    private static readonly Regex SzallitasiDijNev = new(
        @"^(?:(?:futárszolgálat,\s*áthárított\s+)?(?:szállítási|kiszállítási|házhozszállítási|fuvarozási)\s*(?:díj|költség|ktg)|száll\.?\s*ktg|fuvardíj|fuvarköltség|(?:shipping|delivery|freight)\s+(?:fee|cost|charge)|(?:szállítás|kiszállítás|házhozszállítás|fuvarozás|shipping|freight)$)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Recognises the discount half of a freight fee/discount pair once the service-code prefix is
    /// stripped.
    /// </summary>
    private static readonly Regex FuvardijEngedmenyNev = new(
        @"^fuvardíj\s+engedmény\b", DijNevOpcio);
    private static readonly Regex CsomagolasiDijNev = new(
        @"^(?:csomagolási(?:\s*,\s*kezelési)?\s*(?:díj|költség|ktg)|csomagolás\s+díja|csom\.\s*(?:díj|ktg)|pack(?:ag)?ing\s+(?:fee|cost|charge)|csomagolás$)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex EgyebDijNev = new(
        @"^(?:(?:logisztikai|kezelési|utánvételi|adminisztrációs|egyéb(?: járulékos)?|üzemanyag)\s*(?:díj|költség|ktg)|utánvétdíj|utánvét kezelése|raklapdíj|handling\s+(?:fee|cost|charge)|(?:logisztika|utánvét|(?:[\p{L}\p{Nd}]+\s+)?futárszolgálat\s*[-–—]\s*utánvét)$)\b",
        DijNevOpcio);
    /// <summary>
    /// Matches only one exact whole-name wording, which counts as an other fee.
    /// </summary>
    private static readonly Regex GongyolegDijNev = new(
        @"^raklap\s*/\s*csomag\s+száma\s*\(\s*göngyöleg\s+cikk\s*\)$",
        DijNevOpcio);

    /// <summary>
    /// The name is HTML-decoded, trimmed and stripped of one service-code prefix. The exact
    /// deduction label is checked first, then shipping, packaging and other in that order, so a
    /// name matching several patterns takes the first; a null or unmatched name gives null.
    /// </summary>
    private static NavKoltsegMezo? DijNevTipusa(string? nev)
    {
        nev = SzolgaltatasiKodElotag.Replace(WebUtility.HtmlDecode(nev ?? "").Trim(), "", 1);
        return nev == "Előleglevonás" ? NavKoltsegMezo.Eloleg
            : SzallitasiDijNev.IsMatch(nev) ? NavKoltsegMezo.Szallitas
            : CsomagolasiDijNev.IsMatch(nev) ? NavKoltsegMezo.Csomagolas
            : EgyebDijNev.IsMatch(nev) || GongyolegDijNev.IsMatch(nev) ? NavKoltsegMezo.Egyeb
            : null;
    }

    /// <summary>
    /// Advance deductions are checked first, and a catalogue name (optionally with a leading year)
    /// is forced to other. After that, any name containing "előleg" is excluded, so advance rows
    /// that are not deductions never become fees. A row no pattern matches still counts as other
    /// when the caller's manual list holds an entry with the same row number equal to what
    /// NavMasodikSzintKezelo.Kihagyas returns for the row.
    /// </summary>
    internal static NavKoltsegMezo? FejlecDijTipusa(
        NavBejovoTetel? nav, IReadOnlyCollection<NavKihagyottTetel>? keziDijak = null)
    {
        if (NavElolegFelismero.ElolegLevonas(nav)) return NavKoltsegMezo.Eloleg;
        if (nav is not null && Regex.IsMatch(
                WebUtility.HtmlDecode(nav.Nev ?? "").Trim(),
                @"^(?:\d{4}\.\s*évi\s+)?fogyasztói\s+áras\s+katalógus\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return NavKoltsegMezo.Egyeb;
        if (nav is null || WebUtility.HtmlDecode(nav.Nev ?? "").Contains("előleg", StringComparison.OrdinalIgnoreCase)) return null;
        return DijNevTipusa(nav.Nev)
            ?? (keziDijak?.Any(d => d.Sorszam == nav.Sorszam && d == NavMasodikSzintKezelo.Kihagyas(nav)) == true
                ? NavKoltsegMezo.Egyeb : null);
    }

    /// <summary>A helyi díjsor ugyanazt a NAV-fejlécdíjat hordozza: a NAV-sor díjként azonosítható, és nettó
    /// (ha közölt, bruttó) összege a helyi sor összegével egyezik.</summary>
    internal static bool AzonosDij(
        NavBejovoTetel nav, BevetelezesTetelElem helyi, IReadOnlyCollection<NavKihagyottTetel>? keziDijak = null)
        => FejlecDijTipusa(nav, keziDijak) is not null
           && nav.NettoOsszeg is { } netto
           && SzamitasiPontossag.Penzosszeg(netto) == SzamitasiPontossag.Penzosszeg(helyi.NettoErtek)
           && (nav.BruttoOsszeg is not { } brutto
               || SzamitasiPontossag.Penzosszeg(brutto) == SzamitasiPontossag.Penzosszeg(helyi.BruttoErtek));

    /// <summary>
    /// Groups the classified rows by type and returns an updated copy of the cost record. Problems
    /// are added to hibak as messages rather than thrown, and a group with any unusable row leaves
    /// its field as it was passed in.
    /// </summary>
    internal static BevetelezesJarulekosKoltsegek AtveszFejlecDijakat(
        NavBejovoSzamla invoice, IEnumerable<NavBejovoTetel> sorok,
        BevetelezesJarulekosKoltsegek koltsegek, ICollection<string> hibak, int? kotegIndex = null,
        IReadOnlyCollection<NavKihagyottTetel>? keziDijak = null)
    {
        // A lookup by row number, so rows whose number appears more than once on the invoice can
        // be refused.
        var bevetelekBySorszam = invoice.Tetelek.ToLookup(t => t.Sorszam);
        foreach (var csoport in sorok
                     .Select(sor => (sor, tipus: FejlecDijTipusa(sor, keziDijak)))
                     .Where(x => x.tipus.HasValue)
                     .GroupBy(x => x.tipus!.Value))
        {
            // A shipping group that is exactly a fee plus its full discount becomes a zero
            // shipping cost, which still records both NAV rows as its source.
            if (csoport.Key == NavKoltsegMezo.Szallitas)
            {
                var forras = KiegyenlitettFuvardijForras(
                    invoice, csoport.Select(t => t.sor).ToArray(), kotegIndex);
                if (forras is not null)
                {
                    koltsegek = koltsegek with
                    {
                        Szallitas = new BevetelezesJarulekosKoltseg(0m, forras.AfaSzazalek) { NavForras = forras }
                    };
                    continue;
                }
            }

            var javaslatok = new List<NavBevetelezesKoltsegJavaslat>();
            foreach (var bev in csoport)
            {
                var nav = bev.sor;
                // Each row must be unique by number and readable by ErtekeketOlvas, otherwise it
                // is reported.
                if (bevetelekBySorszam[nav.Sorszam].Count() == 1
                    && ErtekeketOlvas(invoice, nav, out var dij))
                    javaslatok.Add(dij!);
                else
                    hibak.Add($"{nav.Sorszam}. {nav.Nev}: a díj összege vagy áfája nem vehető át.");
            }
            // All or nothing per type: one failed row skips the whole group.
            if (javaslatok.Count != csoport.Count()) continue;
            // Deductions keep one source per row instead of being summed. The record is replaced
            // only when the list differs element by element, so an unchanged list keeps the
            // existing instance.
            if (csoport.Key == NavKoltsegMezo.Eloleg)
            {
                var elolegek = javaslatok.Select(d =>
                    new BevetelezesNavDijForras(
                        ForrasKulcs(invoice, d.Sorszam, kotegIndex), d.Netto, d.AfaSzazalek,
                        d.Afa, d.Brutto)).ToArray();
                if (!koltsegek.ElolegLevonasok.SequenceEqual(elolegek))
                    koltsegek = koltsegek with { ElolegLevonasok = elolegek };
                continue;
            }

            // Other types merge into one field. For example, two shipping rows of net 1000 and 500
            // at the same rate give one shipping cost of net 1500, with VAT and gross summed the
            // same way.
            var netto = javaslatok.Sum(dij => dij.Netto);
            var afaKulcs = javaslatok[0].AfaSzazalek;
            // One field holds one rate, so differing rates are reported and the field is left
            // alone.
            if (javaslatok.Any(dij => dij.AfaSzazalek != afaKulcs))
            {
                hibak.Add(string.Join(", ",
                    javaslatok.Select(dij => dij.Nev)) + ": a díjak egy mezőben nem vonhatók össze egyező összeggel és áfával.");
                continue;
            }
            // A single row keeps its plain key; several rows are stored as a JSON array of their
            // keys, in group order.
            var forrasKulcs = javaslatok.Count == 1
                ? ForrasKulcs(invoice, javaslatok[0].Sorszam, kotegIndex)
                : JsonSerializer.Serialize(javaslatok.Select(d => ForrasKulcs(
                    invoice, d.Sorszam, kotegIndex)).ToArray());
            var koltseg = new BevetelezesJarulekosKoltseg(netto, afaKulcs)
            {
                NavForras = new BevetelezesNavDijForras(
                    forrasKulcs, netto, afaKulcs,
                    javaslatok.Sum(d => d.Afa), javaslatok.Sum(d => d.Brutto))
            };
            // Eloleg groups were handled above, so the default arm only receives other fees.
            koltsegek = csoport.Key switch
            {
                NavKoltsegMezo.Szallitas => koltsegek with { Szallitas = koltseg },
                NavKoltsegMezo.Csomagolas => koltsegek with { Csomagolas = koltseg },
                _ => koltsegek with { Egyeb = koltseg },
            };
        }
        return koltsegek;
    }

    /// <summary>Egymást pontosan kiegyenlítő fuvardíj- és fuvardíj-engedmény NAV-sorpár nulla értékű forrása, egyébként null.</summary>
    internal static BevetelezesNavDijForras? KiegyenlitettFuvardijForras(
        NavBejovoSzamla invoice, IReadOnlyList<NavBejovoTetel> sorok, int? kotegIndex = null)
    {
        // Needs exactly two rows with different numbers, both classified as shipping, both with
        // net, VAT and gross given, and each number occurring once on the invoice; anything else
        // returns null.
        if (sorok.Count != 2 || sorok[0].Sorszam == sorok[1].Sorszam
            || sorok.Any(t => FejlecDijTipusa(t) is not NavKoltsegMezo.Szallitas
                || !t.NettoOsszeg.HasValue || !t.AfaOsszeg.HasValue || !t.BruttoOsszeg.HasValue
                || invoice.Tetelek.Count(s => s.Sorszam == t.Sorszam) != 1))
            return null;

        // The row with a positive net is taken as the fee; if the first row is not positive, the
        // second one is assumed to be.
        var pozitiv = sorok[0].NettoOsszeg > 0 ? sorok[0] : sorok[1];
        var engedmeny = pozitiv == sorok[0] ? sorok[1] : sorok[0];
        // The discount must carry the discount wording, the fee must read as positive and the
        // discount as non-positive. Rate must match, and net, VAT and gross must cancel exactly,
        // e.g. 2000/540/2540 against -2000/-540/-2540.
        if (!FuvardijEngedmenyNev.IsMatch(
                SzolgaltatasiKodElotag.Replace(WebUtility.HtmlDecode(engedmeny.Nev).Trim(), "", 1))
            || !ErtekeketOlvas(invoice, pozitiv, out var d, false)
            || !ErtekeketOlvas(invoice, engedmeny, out var e, true)
            || d!.AfaSzazalek != e!.AfaSzazalek
            || d.Netto != -e.Netto || d.Afa != -e.Afa || d.Brutto != -e.Brutto)
            return null;

        // Keys are ordered by row number, so the same pair always yields the same source string;
        // all amounts are zero.
        return new BevetelezesNavDijForras(
            JsonSerializer.Serialize(sorok.OrderBy(t => t.Sorszam).Select(t =>
                    ForrasKulcs(invoice, t.Sorszam, kotegIndex))
                .ToArray()),
            0m, d.AfaSzazalek, 0m, 0m);
    }

    /// <summary>
    /// A local line matches a balanced freight source when it has no product, its name classifies
    /// as shipping, its rate is the same, and its net, gross and VAT are all zero. The frozen VAT
    /// amount is used when present, otherwise gross minus net.
    /// </summary>
    internal static bool KiegyenlitettFuvardijHelyiEgyezese(
        BevetelezesNavDijForras? forras, BevetelezesTetelElem helyi) =>
        forras is not null && helyi.TermekId == 0
        && DijNevTipusa(helyi.TermekNev) == NavKoltsegMezo.Szallitas
        && helyi.Afa == forras.AfaSzazalek
        && helyi.NettoErtek == 0m
        && helyi.BruttoErtek == 0m
        && (helyi.BefagyasztottAfaErtek ?? helyi.BruttoErtek - helyi.NettoErtek) == 0m;

    internal static IReadOnlyList<NavBevetelezesKoltsegJavaslat> Javaslatok(
        DataSet db, int bevetelezesId, NavBejovoSzamla invoice,
        IReadOnlyCollection<int> kivalasztottNavSorszamok, int? kotegIndex = null)
        => Elonezet(db, bevetelezesId, invoice, kivalasztottNavSorszamok, kotegIndex).Javaslatok;

    /// <summary>
    /// Read-only preview. It uses the lenient filter, so unusable or already present rows are
    /// silently dropped, and it sums the snapshot's lines both without and with the new fees.
    /// </summary>
    internal static NavBevetelezesKoltsegElonezet Elonezet(
        DataSet db, int bevetelezesId, NavBejovoSzamla invoice,
        IReadOnlyCollection<int> kivalasztottNavSorszamok, int? kotegIndex = null)
    {
        var (_, snapshot) = Beolvas(db, bevetelezesId);
        var ujDijak = UjDijak(invoice, snapshot, kivalasztottNavSorszamok, kotegIndex, false);
        // Local totals cover every snapshot line, product and fee alike.
        var helyiNetto = snapshot.Sum(sor => sor.Field<decimal>("netto_sorosszeg"));
        var helyiAfa = snapshot.Sum(sor => sor.Field<decimal>("afa_osszeg"));
        var helyiBrutto = snapshot.Sum(sor => sor.Field<decimal>("brutto_sorosszeg"));
        return new NavBevetelezesKoltsegElonezet(ujDijak,
            helyiNetto, helyiAfa, helyiBrutto,
            helyiNetto + ujDijak.Sum(sor => sor.Netto),
            helyiAfa + ujDijak.Sum(sor => sor.Afa),
            helyiBrutto + ujDijak.Sum(sor => sor.Brutto));
    }

    /// <summary>
    /// Unlike the preview, this uses the strict filter, so any selected row that cannot be added
    /// throws; it returns how many lines were appended.
    /// </summary>
    internal static int PotolEsMent(DataSet db, int bevetelezesId, NavBejovoSzamla invoice,
        IReadOnlyCollection<int> kivalasztottNavSorszamok, Action mentes, int? kotegIndex = null)
    {
        ArgumentNullException.ThrowIfNull(mentes);
        var (records, snapshot) = Beolvas(db, bevetelezesId);
        // This is the receipt's header row, not a table.
        var tabla = records;
        var ujDijak = UjDijak(invoice, snapshot, kivalasztottNavSorszamok, kotegIndex, true);
        // With nothing to add, it returns before the pending-change check and touches no data.
        if (ujDijak.Count == 0) return 0;
        var snapshotTable = db.Tables["bizonylat_tetelek"]!;
        // Refusing when either table already has pending changes means everything pending
        // afterwards was made by this method, which the catch block relies on when undoing.
        if (VanMentetlenValtozas(tabla.Table!) || VanMentetlenValtozas(snapshotTable))
            throw new InvalidOperationException("A díjpótlás előtt rendezni kell a bevételezések mentetlen módosításait.");
        var hozzafuzottSorok = new List<DataRow>(ujDijak.Count);
        try
        {
            foreach (var d in ujDijak)
                hozzafuzottSorok.Add(HozzafuzBevetelezesiNavDijat(
                    db, bevetelezesId,
                    ForrasKulcs(invoice, d.Sorszam, kotegIndex), d.Nev,
                    d.Netto, d.AfaSzazalek, d.Afa, d.Brutto));
            // Marks the receipt header as modified, so the save writes it together with the new
            // lines.
            tabla["modositva"] = DateTime.Now;
            mentes();
            return hozzafuzottSorok.Count;
        }
        catch
        {
            // Only rows still in the Added state are removed; rows whose state changed during the
            // save are left as they are.
            foreach (var sor in hozzafuzottSorok.Where(s => s.RowState == DataRowState.Added))
                sor.Table.Rows.Remove(sor);
            // Undoes the timestamp change; nothing older can be lost here, because the check above
            // required an unchanged table.
            if (tabla.RowState == DataRowState.Modified) tabla.RejectChanges();
            throw;
        }
    }

    /// <summary>
    /// The local line must have no product and the NAV row must be readable. A line whose saved key
    /// differs is considered only when the NAV row itself qualifies as a fee. A null receipt fails
    /// the first test, because the null-conditional value is unequal to zero.
    /// </summary>
    internal static bool Osszetartozik(NavBejovoSzamla invoice, NavBejovoTetel nav,
        BevetelezesTetelElem receipt, int? kotegIndex = null)
    {
        if (receipt?.TermekId != 0 || !ErtekeketOlvas(invoice, nav, out var dij)) return false;
        var kulcs = ForrasKulcs(invoice, nav.Sorszam, kotegIndex);
        if (receipt.NavForrasKulcs != kulcs && !DijSor(nav)) return false;
        // The VAT amount is the frozen value when present, otherwise gross minus net.
        return Egyezik(dij!, kulcs, receipt.NavForrasKulcs, receipt.TermekNev, receipt.NettoErtek,
            receipt.BefagyasztottAfaErtek ?? receipt.BruttoErtek - receipt.NettoErtek,
            receipt.BruttoErtek, receipt.Afa, FejlecDijTipusa(nav));
    }

    /// <summary>
    /// Loads the header by primary key together with its frozen snapshot lines. It throws unless
    /// the receipt exists, is not deleted, is closed and is not invalidated, and unless the
    /// snapshot table has the source-key column and at least one product line.
    /// </summary>
    private static (DataRow bevetelezes, IReadOnlyList<DataRow> snapshot) Beolvas(DataSet db, int bevetelezesId)
    {
        var sor = db?.Tables["bevetelezesek"]?.Rows.Find(bevetelezesId);
        if (sor == null || sor.RowState == DataRowState.Deleted
            || !sor.Field<bool>("lezart") || sor.Field<bool>("ervenytelenitve"))
            throw new InvalidOperationException("Díj csak érvényes, lezárt bevételezéshez pótolható.");
        var tetelek = BefagyasztottTetelek(db!, BevetelTipus, bevetelezesId);
        if (!db!.Tables["bizonylat_tetelek"]!.Columns.Contains("nav_forras_kulcs") || !tetelek.Any(sor =>
                sor.Field<int>("termek_id") > 0))
            throw new InvalidOperationException("A lezárt bevételezés terméktételeinek pillanatképe hiányzik.");
        return (sor, tetelek);
    }

    /// <summary>
    /// Checks the selected row numbers against existing product-less lines; szigoru decides whether
    /// an unusable or conflicting row throws or is skipped.
    /// </summary>
    private static IReadOnlyList<NavBevetelezesKoltsegJavaslat> UjDijak(
        NavBejovoSzamla invoice, IReadOnlyList<DataRow> snapshot,
        IReadOnlyCollection<int> sorszamok, int? kotegIndex, bool szigoru)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(sorszamok);
        var result = new List<NavBevetelezesKoltsegJavaslat>();
        var letezo = snapshot.Where(sor => sor.Field<int>("termek_id") == 0).ToArray();
        // Fee types already saved as unkeyed header lines; rows of those types are not proposed
        // again.
        var fejlecDijak = FejlecbenEgyezoDijtipusok(invoice, letezo, kotegIndex);
        foreach (var sorszam in sorszamok.Distinct())
        {
            // Take(2) is enough to tell a unique row number from a repeated one.
            var sorok = invoice.Tetelek.Where(sor => sor.Sorszam == sorszam).Take(2).ToArray();
            if (sorok.Length != 1 || !ErtekeketOlvas(invoice, sorok[0], out var dij)
                || !DijSor(sorok[0]))
            {
                if (szigoru) throw new InvalidOperationException("A kiválasztott NAV-sor nem pótolható járulékos díjként.");
                continue;
            }
            var kulcs = ForrasKulcs(invoice, sorszam, kotegIndex);
            var tipus = FejlecDijTipusa(sorok[0]);
            if (tipus is { } d && fejlecDijak.Contains(d)) continue;
            // An existing line with identical amounts and a matching key, type or name already
            // covers this row.
            if (letezo.Any(sor => Egyezik(dij!, kulcs, sor.Field<string?>("nav_forras_kulcs"),
                sor.Field<string>("termek_nev"), sor.Field<decimal>("netto_sorosszeg"),
                sor.Field<decimal>("afa_osszeg"), sor.Field<decimal>("brutto_sorosszeg"),
                sor.Field<decimal>("afa"), tipus)))
                continue;
            // The same key with different amounts is a conflict, not a new fee.
            if (letezo.Any(sor => sor.Field<string?>("nav_forras_kulcs") == kulcs))
            {
                if (szigoru) throw new InvalidOperationException("A NAV-sorhoz már tartozik egy eltérő összegű díj.");
                continue;
            }
            result.Add(dij!);
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Recomputes header fees from the invoice rows whose keys are not stored yet, then compares
    /// the resulting document lines field by field with the saved lines that have no source key.
    /// </summary>
    private static HashSet<NavKoltsegMezo> FejlecbenEgyezoDijtipusok(
        NavBejovoSzamla invoice, DataRow[] letezoDijak, int? kotegIndex)
    {
        var fejlecDijak = letezoDijak.Where(r => r.IsNull("nav_forras_kulcs")).ToArray();
        if (fejlecDijak.Length == 0) return [];

        // The set includes the null key of unkeyed rows, which no generated key equals.
        var mentettKulcsok = letezoDijak
            .Select(r => r.Field<string>("nav_forras_kulcs"))
            .ToHashSet();
        var ujTetelek = invoice.Tetelek
            .Where(t => !mentettKulcsok.Contains(ForrasKulcs(invoice, t.Sorszam, kotegIndex)));

        // Errors from the recomputation go to a throwaway list. A generated line counts only when
        // its name, rate, net, VAT and gross all equal some unkeyed row's, and its type is read
        // back from the line name.
        return BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(
                AtveszFejlecDijakat(invoice, ujTetelek, new BevetelezesJarulekosKoltsegek(), []), 2)
            .Where(dij => fejlecDijak.Any(r =>
                r.Field<string>("termek_nev") == dij.TermekNev
                && r.Field<decimal>("afa") == dij.Afa
                && r.Field<decimal>("netto_sorosszeg") == dij.NettoSorosszeg
                && r.Field<decimal>("afa_osszeg") == dij.AfaOsszeg
                && r.Field<decimal>("brutto_sorosszeg") == dij.BruttoSorosszeg))
            .Select(dij => DijNevTipusa(dij.TermekNev)!.Value)
            .ToHashSet();
    }

    /// <summary>
    /// Amounts and rate must match exactly. A non-empty saved key must then equal the computed key;
    /// without one, either both names classify to the same non-null type, or the decoded, trimmed
    /// names are equal ignoring case.
    /// </summary>
    private static bool Egyezik(
        NavBevetelezesKoltsegJavaslat dij, string kulcs, string? mentettKulcs,
        string? nev, decimal netto, decimal afa, decimal brutto, decimal afaSzazalek,
        NavKoltsegMezo? tipus)
        => dij.Netto == netto && dij.Afa == afa && dij.Brutto == brutto
           && dij.AfaSzazalek == afaSzazalek
           && (!string.IsNullOrEmpty(mentettKulcs) ? kulcs == mentettKulcs
               : tipus is not null && tipus == DijNevTipusa(nev)
                 || string.Equals(WebUtility.HtmlDecode(dij.Nev).Trim(), WebUtility.HtmlDecode(nev ?? "").Trim(),
                     StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts only HUF invoices of category NORMAL that have a document number and a supplier tax
    /// number, with a row that has a positive number, a name and a parsable VAT description.
    /// fuvardijEngedmeny switches to the sign rule used for deductions.
    /// </summary>
    internal static bool ErtekeketOlvas(
        NavBejovoSzamla invoice, NavBejovoTetel nav,
        out NavBevetelezesKoltsegJavaslat? dij, bool fuvardijEngedmeny = false)
    {
        dij = null;
        // The rate text allows only digits and a decimal point, so signs and exponents fail to
        // parse; the value must lie between 0 and 1.
        if (invoice?.Penznem != "HUF" || invoice.Kategoria != "NORMAL"
            || string.IsNullOrWhiteSpace(invoice.Bizonylatszam)
            || string.IsNullOrWhiteSpace(invoice.BeszallitoAdoszam)
            || nav == null || nav.Sorszam < 1 || string.IsNullOrWhiteSpace(nav.Nev)
            || nav.AfaLeiras?.StartsWith(AfaElotag, StringComparison.Ordinal) != true
            || !decimal.TryParse(nav.AfaLeiras.AsSpan(AfaElotag.Length),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var kulcsFelirat)
            || kulcsFelirat is < 0m or > 1m)
            return false;
        // For example, "vatPercentage: 0.27" gives a rate of 27.
        var afaKulcs = kulcsFelirat * 100m;
        if (!AfaKezelo.ErvenyesTermekAfaKulcs(afaKulcs)) return false;
        try
        {
            // Fills in whichever of net, VAT and gross can be derived from the others.
            var nyers = BizonylatOsszesito.KiegeszitForrasOsszegeket(
                nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg);
            var elolegLevonas = NavElolegFelismero.ElolegLevonas(nav);
            // When only net is known, VAT and gross are computed as for one unit at the row's rate
            // with 2 decimals, then completed again.
            if (nyers.Netto.HasValue && !nyers.Afa.HasValue && !nyers.Brutto.HasValue)
            {
                var (_, bizAfa, bizBrutto) = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                    1m, nyers.Netto.Value, afaKulcs, false, 2);
                nyers = BizonylatOsszesito.KiegeszitForrasOsszegeket(nyers.Netto, bizAfa, bizBrutto);
            }
            // Deductions and discounts must be zero or negative throughout; other fees need a
            // positive net and gross and a non-negative VAT. A missing amount fails either test,
            // because lifted comparisons with null are false, so the values read below are
            // present.
            var ervenyes = elolegLevonas || fuvardijEngedmeny
                ? nyers.Netto <= 0m && nyers.Afa <= 0m && nyers.Brutto <= 0m
                : nyers.Netto > 0m && nyers.Afa >= 0m && nyers.Brutto > 0m;
            if (!ervenyes || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(nyers))
                return false;
            // Deductions are renamed to the exact label that DijNevTipusa maps back to the advance
            // type.
            dij = new NavBevetelezesKoltsegJavaslat(
                nav.Sorszam,
                elolegLevonas ? "Előleglevonás" : nav.Nev,
                nyers.Netto!.Value, nyers.Afa!.Value, nyers.Brutto!.Value, afaKulcs);
            return true;
        }
        catch (OverflowException)
        {
            // If the amount arithmetic overflows decimal, the row is treated as unreadable.
            return false;
        }
    }

    /// <summary>
    /// A recognised fee name always qualifies. Otherwise product rows and rows with any non-blank
    /// product code or identifying own code are refused. The rest need a name without "előleg" that
    /// either belongs to a service row or contains one of the hint words.
    /// </summary>
    private static bool DijSor(NavBejovoTetel nav)
    {
        if (FejlecDijTipusa(nav) is not null) return true;
        if (nav.Jelleg == "PRODUCT") return false;
        if (nav.TermekKodok?.Any(kod => !string.IsNullOrWhiteSpace(kod.Ertek)) == true ||
           nav.SajatKodok?.Any(NavBejovoTetelSor.AzonositoKod) == true) return false;
        var nev = WebUtility.HtmlDecode(nav.Nev);
        return !nev.Contains("előleg", StringComparison.OrdinalIgnoreCase)
            && (nav.Jelleg == "SERVICE" || DijMegnevezesek.Any(jelzo => nev.Contains(jelzo, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Serialises supplier tax number, document number, batch index and row number in that order.
    /// The same row in another batch or invoice therefore gets a different key, and a null batch
    /// index is written as null.
    /// </summary>
    internal static string ForrasKulcs(NavBejovoSzamla invoice, int sorszam, int? kotegIndex)
        => JsonSerializer.Serialize(new { invoice.BeszallitoAdoszam, invoice.Bizonylatszam, kotegIndex, sorszam });

    /// <summary>
    /// Any added, modified or deleted row counts as a pending change.
    /// </summary>
    private static bool VanMentetlenValtozas(DataTable tabla)
        => tabla.Rows.Cast<DataRow>().Any(sor => sor.RowState != DataRowState.Unchanged);
}
