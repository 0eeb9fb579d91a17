/*
 * Turns transaction rows into document lines. Each usable row gets a composite string key, and
 * rows with the same key are merged into one OsszevontSor whose quantity is the sum of theirs. The
 * merged lines are then sorted and their totals are computed by VeglegesitErtekeket for the given
 * rule version. Sale rows are keyed by line or transaction id, product fields and prices. Receipt
 * rows are keyed by product fields and net unit price only. For receipts, each NAV source row then
 * absorbs quantity from the matching groups and becomes its own line, taking its totals from the
 * source. The public helpers build a temporary OsszevontSor to compute a single line with the same
 * rules.
 */
using System.Data;
using System.Globalization;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// Tranzakciósorokat bizonylatsorokká von össze, majd a számítási szabályverzió
/// szerint kiszámolja a sorösszegeket.
/// </summary>
public static class BizonylatSorOsszevono
{
    /// <summary>
    /// Separator between key parts. It is a control character, so ordinary punctuation inside
    /// product names or units cannot shift one field's text into the next.
    /// </summary>
    private const char MezoElvalaszto = '\u001f';
    /// <summary>
    /// Appended to the key of price-difference rows so they never merge with an otherwise identical
    /// ordinary row.
    /// </summary>
    private const string ArkulonbozetKulcsJelolo = "ARKULONBOZET";

    /// <summary>
    /// Összevont bizonylatsor egységárakkal és a szabályverzió szerint számolt sorösszegekkel.
    /// </summary>
    public sealed class OsszevontSor
    {
        /// <summary>
        /// Ordering key. For sales it is the bizonylat_sor_id, or the tranzakcio_id when that is
        /// not positive. For receipts it is the smallest tranzakcio_id in the group, or the first
        /// same-sign group's value for NAV lines.
        /// </summary>
        public int Sorrend { get; internal set; }
        /// <summary>
        /// A csoportot nyitó tranzakciósor bizonylatsor-azonosítója.
        /// </summary>
        public int BizonylatSorId { get; internal set; }
        public int TermekId { get; internal set; }
        public string TermekNev { get; internal set; } = "";
        public string Me { get; internal set; } = "";
        public decimal Mennyiseg { get; internal set; }
        public decimal? EredetiBruttoEgysegar { get; internal set; }
        public decimal NettoEgysegar { get; internal set; }
        public decimal BruttoEgysegar { get; internal set; }
        public decimal Afa { get; internal set; }
        public string AfaJelleg { get; internal set; } = "";
        public string TetelJelleg { get; internal set; } = "EGYEB";
        public bool Arkulonbozet { get; internal set; }
        public bool KedvezmenyEgyedi { get; internal set; }
        public string? NavTetelForras { get; internal set; }
        /// <summary>
        /// The totals have private setters and are written only by AtveszForrasErtekeket or
        /// VeglegesitErtekeket.
        /// </summary>
        public decimal NettoSorosszeg { get; private set; }
        public decimal AfaOsszeg { get; private set; }
        public decimal BruttoSorosszeg { get; private set; }

        /// <summary>
        /// Takes the net, VAT and gross totals straight from the NAV source. BevetelezesiSorok
        /// appends these lines after Rendez has run, so VeglegesitErtekeket never overwrites them.
        /// </summary>
        internal void AtveszForrasErtekeket(BevetelezesNavForras forras)
        {
            NavTetelForras = forras.MetaadatJson();
            NettoSorosszeg = forras.Netto;
            AfaOsszeg = forras.AfaOsszeg;
            BruttoSorosszeg = forras.Brutto;
        }

        /// <summary>
        /// Rule version 1 computes the net and gross totals separately from their own unit prices,
        /// and VAT is whatever remains between them. Every other version goes through
        /// SzamitasiLanc: purchases start from the net unit price and sales from the gross. The FAD
        /// test ignores case.
        /// </summary>
        internal void VeglegesitErtekeket(int szabalyVerzio, bool beszerzes)
        {
            bool fad = string.Equals(AfaJelleg, "FAD",
                StringComparison.OrdinalIgnoreCase);
            if (szabalyVerzio == 1)
            {
                NettoSorosszeg = PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, NettoEgysegar);
                BruttoSorosszeg = PenzugyiErtekKezelo.HivatalosSorOsszeg(Mennyiseg, BruttoEgysegar);
                AfaOsszeg = PenzugyiErtekKezelo.HivatalosErtek(BruttoSorosszeg - NettoSorosszeg);
                return;
            }
            SorErtekek sor = beszerzes
                ? SzamitasiLanc.BeszerzesiSor(Mennyiseg, NettoEgysegar, Afa, fad)
                : SzamitasiLanc.EladasiSor(Mennyiseg, BruttoEgysegar, Afa, fad);
            NettoSorosszeg = sor.Netto;
            AfaOsszeg = sor.Afa;
            BruttoSorosszeg = sor.Brutto;
        }
    }

    /// <summary>
    /// Always applies rule version 2. Reverse charge is expressed by setting AfaJelleg to "FAD".
    /// </summary>
    public static (decimal Netto, decimal Afa, decimal Brutto) EladasiSorErtekek(
        decimal mennyiseg, decimal bruttoEgysegar, decimal afaSzazalek, bool forditottAfa)
    {
        var sor = new OsszevontSor { Mennyiseg = mennyiseg, BruttoEgysegar = bruttoEgysegar,
            Afa = afaSzazalek,
            AfaJelleg = forditottAfa ? "FAD" : "" };
        sor.VeglegesitErtekeket(2, false);
        return (sor.NettoSorosszeg, sor.AfaOsszeg, sor.BruttoSorosszeg);
    }

    public static decimal EladasiSorBrutto(decimal mennyiseg, decimal bruttoEgysegar,
        int szabalyVerzio = 2)
    {
        // Only quantity and gross unit price are set, and only the gross total is returned, so the
        // defaulted VAT and net fields do not affect the result.
        var sor = new OsszevontSor { Mennyiseg = mennyiseg, BruttoEgysegar = bruttoEgysegar };
        sor.VeglegesitErtekeket(szabalyVerzio, false);
        return sor.BruttoSorosszeg;
    }

    /// <summary>
    /// Bevételezési tétel nettó, áfa és bruttó sorösszege.
    /// </summary>
    public static (decimal Netto, decimal Afa, decimal Brutto) BeszerzesiSorErtekek(
        decimal mennyiseg, decimal nettoEgysegar, decimal afaSzazalek, bool forditottAfa,
        int szabalyVerzio = 2)
    {
        // The gross unit price is derived from the net one so that rule version 1, which
        // multiplies the gross unit price, has a value to use.
        var sor = new OsszevontSor { Mennyiseg = mennyiseg, NettoEgysegar = nettoEgysegar,
            Afa = afaSzazalek,
            AfaJelleg = forditottAfa ? "FAD" : "",
            BruttoEgysegar = SzamitasiLanc.BruttoEgysegar(nettoEgysegar, afaSzazalek, forditottAfa) };
        sor.VeglegesitErtekeket(szabalyVerzio, true);
        return (sor.NettoSorosszeg, sor.AfaOsszeg, sor.BruttoSorosszeg);
    }

    /// <summary>
    /// Builds a fixed one-piece service line with product id 0 and computes its totals immediately
    /// as a purchase.
    /// </summary>
    internal static OsszevontSor BeszerzesiSzolgaltatasSor(
        string nev, decimal nettoOsszeg, decimal afa, int szabalyVerzio)
    {
        var sor = new OsszevontSor
        {
            TermekId = 0,
            TermekNev = nev,
            Me = "db",
            Mennyiseg = 1,
            NettoEgysegar = nettoOsszeg,
            BruttoEgysegar = SzamitasiLanc.BruttoEgysegar(nettoOsszeg, afa, false),
            Afa = afa,
            AfaJelleg = "",
            TetelJelleg = "SZOLGALTATAS"
        };
        sor.VeglegesitErtekeket(szabalyVerzio, true);
        return sor;
    }

    /// <summary>
    /// Eladási tranzakciósorok összevonása bizonylatsorokká.
    /// </summary>
    public static IReadOnlyList<OsszevontSor> EladasiSorok(
        IEnumerable<DataRow> tranzakcioSorok, int szabalyVerzio)
    {
        // Az árkülönbözetes sor külön kulcsot kap.
        var csoportok = new Dictionary<string, OsszevontSor>(StringComparer.Ordinal);
        foreach (DataRow sor in HasznalhatoSorok(tranzakcioSorok))
        {
            decimal keszletvaltozas = Decimalis(sor, "keszletvaltozas") ?? 0m;
            // If the quantity column is missing or null, the quantity falls back to the negated
            // stock change: keszletvaltozas −2 gives quantity 2.
            decimal mennyiseg = Decimalis(sor, "mennyiseg")
                ?? -keszletvaltozas;
            int tranzakcioId = Egesz(sor, "tranzakcio_id");
            int bizonylatSorId = Egesz(sor, "bizonylat_sor_id");
            // The row's own line id is part of the key. Sale rows therefore merge only when they
            // share this id and also every product and price field.
            int azonosito = bizonylatSorId > 0 ? bizonylatSorId : tranzakcioId;
            bool arkulonbozet = TranzakcioJelolesek.ArkulonbozetSor(sor);
            string kulcs = string.Join(MezoElvalaszto,
                    Szam(azonosito),
                    Szam(Egesz(sor, "termek_id")),
                    Szoveg(sor, "termek_nev"),
                    Szoveg(sor, "me"),
                    Szam(Decimalis(sor, "afa") ?? 0m),
                    AfaJellegKezelo.Jelleg(sor),
                    Szam(Decimalis(sor, "netto_egysegar") ?? 0m),
                    Szam(Decimalis(sor, "brutto_egysegar") ?? 0m))
                + (arkulonbozet ? ArkulonbozetKulcsJelolo : "");
            // The first row of a group supplies all descriptive fields; later rows with the same
            // key only add their quantity.
            if (!csoportok.TryGetValue(kulcs, out OsszevontSor? csoport))
            {
                csoport = new OsszevontSor
                {
                    Sorrend = azonosito,
                    BizonylatSorId = bizonylatSorId,
                    TermekId = Egesz(sor, "termek_id"),
                    TermekNev = Szoveg(sor, "termek_nev"),
                    Me = Szoveg(sor, "me"),
                    NettoEgysegar = Decimalis(sor, "netto_egysegar") ?? 0m,
                    BruttoEgysegar = Decimalis(sor, "brutto_egysegar") ?? 0m,
                    Afa = Decimalis(sor, "afa") ?? 0m,
                    AfaJelleg = AfaJellegKezelo.Jelleg(sor),
                    EredetiBruttoEgysegar = Decimalis(sor, "eredeti_brutto_egysegar"),
                    KedvezmenyEgyedi = Logikai(sor, "kedvezmeny_egyedi"),
                    Arkulonbozet = arkulonbozet,
                    TetelJelleg = BizonylatTetelJelleg.TranzakcioJellege(sor)
                };
                csoportok.Add(kulcs, csoport);
            }
            csoport.Mennyiseg += mennyiseg;
        }

        return Rendez(csoportok.Values, szabalyVerzio, beszerzes: false);
    }

    public static IReadOnlyList<OsszevontSor> BevetelezesiSorok(
        IEnumerable<DataRow> tranzakcioSorok, int szabalyVerzio,
        IEnumerable<BevetelezesNavForras>? navForrasok = null)
    {
        // Termék, név, mennyiségi egység, áfa, áfajelleg és nettó egységár szerint von össze.
        var csoportok = new Dictionary<string, OsszevontSor>(StringComparer.Ordinal);
        foreach (DataRow sor in HasznalhatoSorok(tranzakcioSorok))
        {
            // The key contains no transaction id, so separate receipt transactions with the same
            // product, unit, VAT, VAT type and net price merge into one line.
            decimal netto = Decimalis(sor, "netto_beszerzesi_egysegar") ?? 0m;
            decimal afa = Decimalis(sor, "afa") ?? 0m;
            string jelleg = AfaJellegKezelo.Normalizal(Szoveg(sor, "afa_jelleg"));
            string kulcs = string.Join(MezoElvalaszto,
                Szam(Egesz(sor, "termek_id")),
                Szoveg(sor, "termek_nev"),
                Szoveg(sor, "me"),
                Szam(afa),
                jelleg,
                Szam(netto));
            int tranzakcioId = Egesz(sor, "tranzakcio_id");
            if (!csoportok.TryGetValue(kulcs, out OsszevontSor? csoport))
            {
                csoport = new OsszevontSor
                {
                    Sorrend = tranzakcioId,
                    TermekId = Egesz(sor, "termek_id"),
                    TermekNev = Szoveg(sor, "termek_nev"),
                    Me = Szoveg(sor, "me"),
                    NettoEgysegar = netto,
                    BruttoEgysegar = SzamitasiLanc.BruttoEgysegar(netto, afa,
                        string.Equals(jelleg, "FAD",
                            StringComparison.OrdinalIgnoreCase)),
                    Afa = afa,
                    AfaJelleg = jelleg
                };
                csoportok.Add(kulcs, csoport);
            }
            else if (tranzakcioId < csoport.Sorrend)
            {
                csoport.Sorrend = tranzakcioId;
            }
            // Stock change is summed with its sign, so a negative change lowers the group total
            // and can bring it to zero or below.
            csoport.Mennyiseg += Decimalis(sor, "keszletvaltozas") ?? 0m;
        }

        // A NAV-forrássorok a velük egyező aktív tranzakciósorok mennyiségét veszik át;
        // egyezés nélküli vagy ismétlődő forrássor hiba.
        var osszevontak = new List<OsszevontSor>();
        var navKulcsok = new HashSet<string>(StringComparer.Ordinal);
        foreach (BevetelezesNavForras? forras in navForrasok ?? Enumerable.Empty<BevetelezesNavForras>())
        {
            // Throws on a null source, on a repeated Kulcs, or on a source that does not pass
            // Egyezik against its own fields.
            if (forras == null || !navKulcsok.Add(forras.Kulcs)
                || !forras.Egyezik(forras.TermekId, forras.Me, forras.Mennyiseg,
                    forras.NettoEgysegar, forras.Afa, forras.Fad))
            {
                throw new InvalidOperationException("Érvénytelen vagy ismétlődő NAV-forrássor.");
            }
            // Matching ignores the product name. Matches are ordered by Sorrend, so quantity is
            // taken from the earliest groups first.
            List<OsszevontSor> egyezok = csoportok.Values
                .Where(s => s.TermekId == forras.TermekId && s.Me == forras.Me
                    && s.NettoEgysegar == forras.NettoEgysegar && s.Afa == forras.Afa
                    && (s.AfaJelleg == "FAD") == forras.Fad)
                .OrderBy(s => s.Sorrend)
                .ToList();
            // The signed sum of the matching groups must cover the source quantity. For example, a
            // source of +5 against groups of +3 and +4 passes. A zero source passes this check,
            // but the First call below finds no row and throws.
            int elojel = Math.Sign(forras.Mennyiseg);
            if (egyezok.Sum(s => s.Mennyiseg) * elojel < Math.Abs(forras.Mennyiseg))
                throw new InvalidOperationException("A NAV-forrássor nem egyezik az aktív bevételezési tranzakciókkal.");

            // The check above guarantees at least one same-sign group when the source quantity is
            // not zero. The earliest such group supplies the new line's order, gross unit price
            // and VAT type.
            OsszevontSor elsoAzonosElojelu = egyezok.First(s => s.Mennyiseg * elojel > 0);
            // Opposite-sign groups add to the amount to remove. Example: source +5 with groups +4,
            // +3 and −2 gives 5 − (−2) = 7. The −2 group is set to 0, 4 is taken from the first
            // group and 3 from the second, leaving all three at 0. The net 5 now lives in the NAV
            // line alone.
            decimal lefoglalandoVisszavonas = Math.Abs(forras.Mennyiseg)
                - egyezok.Where(s => s.Mennyiseg * elojel < 0).Sum(s => s.Mennyiseg * elojel);
            foreach (OsszevontSor ellentetesSor in egyezok.Where(s => s.Mennyiseg * elojel < 0))
                ellentetesSor.Mennyiseg = 0;
            // The amount to remove never exceeds the same-sign total, because that total minus the
            // opposite-sign amount is at least the source quantity. The loop therefore always
            // absorbs it fully.
            foreach (OsszevontSor level in egyezok.Where(s => s.Mennyiseg * elojel > 0))
            {
                decimal lefoglalva = Math.Min(level.Mennyiseg * elojel, lefoglalandoVisszavonas);
                level.Mennyiseg -= lefoglalva * elojel;
                lefoglalandoVisszavonas -= lefoglalva;
                if (lefoglalandoVisszavonas == 0m) break;
            }
            // The new line carries the source's own quantity and prices.
            var normalSor = new OsszevontSor
            {
                Sorrend = elsoAzonosElojelu.Sorrend,
                TermekId = forras.TermekId,
                TermekNev = forras.Nev,
                Me = forras.Me,
                Mennyiseg = forras.Mennyiseg,
                NettoEgysegar = forras.NettoEgysegar,
                BruttoEgysegar = elsoAzonosElojelu.BruttoEgysegar,
                Afa = forras.Afa,
                AfaJelleg = elsoAzonosElojelu.AfaJelleg
            };
            normalSor.AtveszForrasErtekeket(forras);
            osszevontak.Add(normalSor);
        }
        // Groups emptied by NAV sources are dropped and the rest are computed by Rendez. The NAV
        // lines are then appended and the whole list is ordered by Sorrend. OrderBy is stable, so
        // on equal Sorrend values the grouped lines stay ahead of the NAV lines.
        return Rendez(csoportok.Values.Where(sor => sor.Mennyiseg != 0m), szabalyVerzio, beszerzes: true)
            .Concat(osszevontak)
            .OrderBy(sor => sor.Sorrend)
            .ToList();
    }

    /// <summary>
    /// Sorts by Sorrend, then by product name without case using the current culture. It then
    /// computes every line's totals in place, so callers receive finished lines.
    /// </summary>
    private static IReadOnlyList<OsszevontSor> Rendez(
        IEnumerable<OsszevontSor> sorok, int szabalyVerzio, bool beszerzes)
    {
        List<OsszevontSor> rendezve = sorok
            .OrderBy(sor => sor.Sorrend)
            .ThenBy(sor => sor.TermekNev, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (OsszevontSor sor in rendezve)
            sor.VeglegesitErtekeket(szabalyVerzio, beszerzes);
        return rendezve;
    }

    /// <summary>
    /// A null input yields an empty sequence. Rows that are detached from a table or marked deleted
    /// are skipped.
    /// </summary>
    private static IEnumerable<DataRow> HasznalhatoSorok(IEnumerable<DataRow>? sorok)
    {
        return (sorok ?? Array.Empty<DataRow>())
            .Where(sor => sor != null && sor.Table != null
                && sor.RowState != DataRowState.Deleted);
    }

    private static string Szam(int ertek) => ertek.ToString(CultureInfo.InvariantCulture);

    private static string Szam(decimal ertek) => ertek.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A hívó már ellenőrzött, ismert DataRow sort és létező oszlopnevet ad.
    /// Hiányzó vagy null érték esetén null ad vissza.
    /// Üres szöveg vagy nem megfelelő érték hibát dob, hibás adat nem vészelődik el.
    /// </summary>
    private static decimal? Decimalis(DataRow sor, string oszlopNev)
    {
        // Uses invariant culture, so text values must use a dot as the decimal separator.
        return sor.Table!.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? Convert.ToDecimal(sor[oszlopNev], CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// A missing or null id becomes 0. In EladasiSorok that makes the row fall back to the
    /// transaction id, or to 0 if both are missing.
    /// </summary>
    private static int Egesz(DataRow sor, string oszlopNev)
    {
        return sor.Table!.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? Convert.ToInt32(sor[oszlopNev], CultureInfo.InvariantCulture)
            : 0;
    }

    /// <summary>
    /// A missing or null flag counts as false.
    /// </summary>
    private static bool Logikai(DataRow sor, string oszlopNev)
    {
        return sor.Table!.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            && Convert.ToBoolean(sor[oszlopNev], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing or null text becomes an empty string, so such rows still produce a usable key.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlopNev)
    {
        return sor.Table!.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
            ? sor[oszlopNev].ToString() ?? ""
            : "";
    }
}
