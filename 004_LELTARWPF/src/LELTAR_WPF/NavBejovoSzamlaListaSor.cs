/*
 * Two WPF row view models for incoming NAV invoices: one for a single invoice line item and one
 * for an invoice in a list. The item row filters the item's identifier codes, splits them into
 * article numbers and barcodes, and raises PropertyChanged only when a shown value really changes.
 * KozosKodok builds, from a list of items, a set of codes that a row can receive so those codes
 * are never treated as identifiers. The invoice row wraps an invoice summary and derives its
 * operation, link-level and partner-name labels from flags set through internal setters.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.ComponentModel;

namespace LELTAR_WPF;
/// <summary>
/// Row for one NAV line item; user changes to the selected code are reported back through the
/// kodValtozott callback given to the constructor.
/// </summary>
internal sealed class NavBejovoTetelSor : INotifyPropertyChanged
{
    private string? kod;
    private string nev = "";
    /// <summary>
    /// Status text shown until Kotes replaces it.
    /// </summary>
    private string allapot = "Kapcsold a NAV-beszállítót beszerzési forráshoz.";
    public string Cikkszam { get; private set; } = "";
    public string Vonalkod { get; private set; } = "";
    public IReadOnlyList<string> Cikkszamok { get; private set; } = [];
    internal IReadOnlyList<string> Vonalkodok { get; private set; } = [];
    private readonly Action<NavBejovoTetelSor> kodValtozott;
    private readonly string penznem;
    private readonly IReadOnlySet<string>? kozosKodok;
    private bool hozzarendelheto;
    private bool kihagyva;

    internal NavBejovoTetelSor(NavBejovoTetel tetel, string penznem, Action<NavBejovoTetelSor> kodValtozott, IReadOnlySet<string>? kozosKodok = null)
    {
        Tetel = tetel;
        this.penznem = penznem;
        this.kodValtozott = kodValtozott;
        this.kozosKodok = kozosKodok;
        // kozosKodok must already be assigned here, because HasznalhatoAzonosito reads it while
        // filtering the own codes.
        SajatAzonositoKodok = [.. tetel.SajatKodok.Where(HasznalhatoAzonosito)];
        // A code is preselected only when exactly one usable own code exists; with zero or
        // several, the selection starts empty.
        kod = SajatAzonositoKodok.Count == 1 ? SajatAzonositoKodok[0] : null;
    }

    /// <summary>
    /// When kozosKodok is null, the ?. call yields null, and null != true holds, so every
    /// non-empty, non-marker code is usable.
    /// </summary>
    private bool HasznalhatoAzonosito(string? ertek)
        => AzonositoKod(ertek)
            && kozosKodok?.Contains(VonalkodKezelo.Normalizal(ertek!)) != true;

    /// <summary>
    /// Own codes plus product codes of kind BARCODE, GTIN or OTHER, with blanks and the two marker
    /// words dropped, then normalized; MANUFACTURER, VTSZ and similar kinds are not included.
    /// </summary>
    internal static IEnumerable<string> NyersAzonositok(NavBejovoTetel tetel)
        => tetel.SajatKodok.Concat(tetel.TermekKodok
                .Where(k => k.Fajta is "BARCODE" or "GTIN" or "OTHER")
                .Select(k => k.Ertek))
            .Where(AzonositoKod)
            .Select(VonalkodKezelo.Normalizal);

    /// <summary>
    /// A code counts as shared when it occurs under at least two distinct HTML-decoded names,
    /// compared case-insensitively. For example, "123" on items "Alma" and "alma" is not shared,
    /// but on "Alma" and "Körte" it is. Take(2) stops the count once two names are found.
    /// </summary>
    internal static IReadOnlySet<string> KozosKodok(IReadOnlyList<NavBejovoTetel> tetelek)
        => tetelek.SelectMany(t => NyersAzonositok(t)
                .Select(k => (Kod: k, Nev: NevetMegjelenit(t.Nev))))
            .GroupBy(x => x.Kod, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.Nev).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() >= 2)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    internal static bool AzonositoKod(string? kod)
    {
        // Only the trimmed value is checked, so " 123 " passes, but the caller keeps its untrimmed
        // string.
        var ertek = kod?.Trim();
        return !string.IsNullOrEmpty(ertek)
            && !ertek.Equals("akciós", StringComparison.OrdinalIgnoreCase)
            && !ertek.Equals("megszűnt", StringComparison.OrdinalIgnoreCase);
    }

    internal IReadOnlyList<string> SajatAzonositoKodok { get; }
    public NavBejovoTetel Tetel { get; }
    internal bool Kihagyva => kihagyva;
    public string TetelMegnevezes => kihagyva
        ? "Kihagyva · " + Tetel.Nev
        : Tetel.Nev;

    /// <summary>
    /// The name label changes only when the flag actually flips, so repeated calls with the same
    /// value raise nothing.
    /// </summary>
    internal void JelolKihagyast(bool ertek)
    {
        if (kihagyva == ertek) return;
        kihagyva = ertek;
        PropertyChanged?.Invoke(this, new(nameof(TetelMegnevezes)));
    }

    public int NavParSorrend { get; internal set; }
    public bool NavParNelkul => Egyezes == NavTetelEgyezes.Nincs;
    public decimal? KedvezmenyOsszeg { get; init; }
    public decimal? KedvezmenyArany { get; init; }

    /// <summary>
    /// The percentage is shown only for a ratio from 0 to 1 inclusive: 0.15 gives the formatted 15
    /// plus "%", while null or 1.2 gives an empty string.
    /// </summary>
    public string KedvezmenySzazalek => KedvezmenyArany is >= 0m and <= 1m
        ? PenzugyiSzabalyok.FormazMegjelenitesre(KedvezmenyArany.Value * 100m) + "%" : "";

    public string? VonalkodReszlet { get; private set; }
    private NavTetelEgyezes egyezes;

    public NavTetelEgyezes Egyezes
    {
        get => egyezes;
        internal set
        {
            if (egyezes == value) return;
            egyezes = value;
            PropertyChanged?.Invoke(this, new(nameof(Egyezes)));
            // NavParNelkul is derived from Egyezes, so bindings to it are notified as well.
            PropertyChanged?.Invoke(this, new(nameof(NavParNelkul)));
        }
    }

    internal void FrissitVonalkodokat(
        IReadOnlySet<string> ismertKodok,
        string? nevbolFelismertCikkszam = null)
    {
        // A code recognised from the name is accepted only if it would also pass as a usable
        // identifier; otherwise it is treated as absent.
        nevbolFelismertCikkszam = HasznalhatoAzonosito(nevbolFelismertCikkszam)
            ? nevbolFelismertCikkszam
            : null;
        var comparer = StringComparer.OrdinalIgnoreCase;
        var cikkszamok = SajatAzonositoKodok
            .Select(VonalkodKezelo.Normalizal)
            .Where(AzonositoKod)
            .Distinct(comparer)
            .ToArray();
        var explicitVonalkodok = Tetel.TermekKodok
            .Where(code => code.Fajta is "BARCODE" or "GTIN")
            .Select(code => VonalkodKezelo.Normalizal(code.Ertek))
            .Where(HasznalhatoAzonosito)
            .ToHashSet(comparer);
        var belsoKodok = Tetel.TermekKodok
            .Where(code => code.Fajta == "OTHER")
            .Select(code => VonalkodKezelo.Normalizal(code.Ertek));
        // Own, OTHER and explicit barcode codes are merged and de-duplicated. OrderByDescending on
        // the bool puts codes found in ismertKodok first, and the stable sort keeps the input
        // order within each group. A code is kept as a barcode only if NAV declared it as one, the
        // product master knows it, or it has a barcode-like format.
        var megjeloltek = cikkszamok.Concat(belsoKodok)
            .Concat(explicitVonalkodok)
            .Where(HasznalhatoAzonosito)
            .Distinct(comparer)
            .Select(code => (Code: code, Felismert: ismertKodok.Contains(code)))
            .OrderByDescending(code => code.Felismert)
            .Where(code => explicitVonalkodok.Contains(code.Code)
                || code.Felismert
                || NavBejovoVonalkodFelismero.VonalkodAlaku(code.Code))
            .ToArray();

        Vonalkodok = [.. megjeloltek.Select(code => code.Code)];
        // Own codes that were taken as barcodes are removed from the article numbers, so a code
        // appears in only one of the two lists.
        Cikkszamok = cikkszamok.Except(Vonalkodok, comparer).ToArray();

        // Without usable own codes, the article number list holds only the name-derived code, or
        // nothing.
        if (SajatAzonositoKodok.Count == 0)
            Cikkszamok = string.IsNullOrEmpty(nevbolFelismertCikkszam)
                ? []
                : [nevbolFelismertCikkszam];

        var cikkszam = string.Join("; ", Cikkszamok);
        var vonalkod = string.Join("; ", Vonalkodok);
        // Each line states why the code counts as a barcode, with precedence: known in the product
        // master, then declared by NAV, then format only.
        var vonalkodReszlet = megjeloltek.Length == 0
            ? null
            : string.Join(Environment.NewLine, megjeloltek.Select(code =>
                code.Code + (code.Felismert
                    ? " · Terméktörzsben megtalálható"
                    : explicitVonalkodok.Contains(code.Code)
                        ? " · NAV-ban vonalkódként megadva"
                        : " · Formátum alapján")));
        // When nothing shown has changed, no events are raised, but the name-derived code may
        // still need to become the selection.
        if (Cikkszam == cikkszam && Vonalkod == vonalkod && VonalkodReszlet == vonalkodReszlet)
        {
            LeptetAzIsmertCikkszamra(nevbolFelismertCikkszam);
            return;
        }

        Cikkszam = cikkszam;
        Vonalkod = vonalkod;
        VonalkodReszlet = vonalkodReszlet;
        PropertyChanged?.Invoke(this, new(nameof(Cikkszam)));
        PropertyChanged?.Invoke(this, new(nameof(Cikkszamok)));
        PropertyChanged?.Invoke(this, new(nameof(Vonalkod)));
        PropertyChanged?.Invoke(this, new(nameof(VonalkodReszlet)));
        LeptetAzIsmertCikkszamra(nevbolFelismertCikkszam);
    }

    /// <summary>
    /// Only rows without usable own codes follow the name-derived code, and passing null clears
    /// their selection. Unlike the KivalasztottKod setter, this does not invoke kodValtozott.
    /// </summary>
    private void LeptetAzIsmertCikkszamra(string? nevbolFelismertCikkszam)
    {
        if (SajatAzonositoKodok.Count != 0 || kod == nevbolFelismertCikkszam) return;
        kod = nevbolFelismertCikkszam;
        PropertyChanged?.Invoke(this, new(nameof(KivalasztottKod)));
    }

    public string? KivalasztottKod
    {
        get => kod;
        set
        {
            if (kod == value) return;
            kod = value;
            PropertyChanged?.Invoke(this, new(nameof(KivalasztottKod)));
            // The callback runs after the new value is stored and announced, so it sees the
            // updated selection.
            kodValtozott(this);
        }
    }
    public string Mennyiseg => Tetel.Mennyiseg is { } m
        ? PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(m) : "";
    public string PenznemFelirat => PenznemUtotag(penznem);
    public string TermekNev => nev;
    public string KotesAllapot => allapot;
    public bool Hozzarendelheto => hozzarendelheto;


    internal void Hozzarendelhetoseg(bool value)
    {
        if (hozzarendelheto == value) return;
        hozzarendelheto = value;
        PropertyChanged?.Invoke(this, new(nameof(Hozzarendelheto)));
    }

    /// <summary>
    /// The NAV unit "PIECE" is shown as "db"; any other unit passes through unchanged.
    /// </summary>
    public string? Mertekegyseg => Tetel.Mertekegyseg == "PIECE"
        ? "db"
        : Tetel.Mertekegyseg;

    /// <summary>
    /// Builds a new array of display objects on each read. An OWN code is labelled as an article
    /// number only if it passes AzonositoKod, and unknown kinds show their raw kind text.
    /// </summary>
    public object[] TermekKodok => [.. Tetel.TermekKodok.Select(k => new
    {
        Tipus = k.Fajta switch
        {
            "OWN" => AzonositoKod(k.Ertek) ? "Cikkszám" : "NAV-jelölés",
            "MANUFACTURER" => "Gyártói cikkszám",
            "BARCODE" or "GTIN" => "Vonalkód",
            "VTSZ" => "VTSZ (vámtarifaszám)",
            "SZJ" => "SZJ (szolgáltatási jegyzékszám)",
            "KN" => "KN (kombinált nómenklatúra)",
            _ => k.Fajta
        },
        Egyeb = k.Ertek,
        Forras = k.Forras
    })];

    /// <summary>
    /// Both values are always overwritten and both events raised, even when the values are
    /// unchanged.
    /// </summary>
    internal void Kotes(string termekNev, string uzenet)
    {
        nev = termekNev;
        allapot = uzenet;
        PropertyChanged?.Invoke(this, new(nameof(TermekNev)));
        PropertyChanged?.Invoke(this, new(nameof(KotesAllapot)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// "HUF" becomes "Ft"; any other value, including null, is returned as given.
    /// </summary>
    internal static string PenznemUtotag(string? currency)
        => currency == "HUF" ? "Ft" : currency!;

    /// <summary>
    /// A null amount gives an empty string; otherwise the formatted amount, a space and the
    /// currency suffix, since the is var pattern always matches.
    /// </summary>
    internal static string FormazPenz(decimal? value, string? currency)
    => value is not null
        ? PenznemUtotag(currency) is var cur ? PenzugyiSzabalyok.FormazMegjelenitesre(value.Value) + " " + cur : ""
        : "";

    /// <summary>
    /// Decodes HTML entities in names from NAV data; null becomes an empty string.
    /// </summary>
    internal static string NevetMegjelenit(string? value)
        => System.Net.WebUtility.HtmlDecode(value ?? "");
}
/// <summary>
/// List row for one NAV invoice summary; its flags are set from outside and each raises change
/// events for the labels derived from it.
/// </summary>
internal sealed class NavBejovoSzamlaListaSor : INotifyPropertyChanged
{
    private NavElolegJeloles elolegJeloles;
    private bool felismertForras;
    private bool kapcsolt;
    private bool masodikSzintenKapcsolt;
    private bool koltsegszamla;
    private string navAllapot;
    private string? partnerRovidNev;

    public NavBejovoSzamlaListaSor(NavSzamlaKivonat kivonat)
    {
        Kivonat = kivonat;
        navAllapot = "Legutóbb elérhető";
    }

    public NavSzamlaKivonat Kivonat { get; }
    internal string? ForrasAdoszam { get; set; }
    internal bool ReszletJelolesFrissitve { get; set; }
    internal long ReszletJelolesRevizio { get; set; }

    internal NavElolegJeloles ElolegJeloles
    {
        get => elolegJeloles;
        set
        {
            if (elolegJeloles == value) return;
            elolegJeloles = value;
            PropertyChanged?.Invoke(this, new(nameof(Muvelet)));
            // Both the operation label and the special-invoice flag depend on the advance-payment
            // marking, so both are announced.
            PropertyChanged?.Invoke(this, new(nameof(KulonlegesSzamla)));
        }
    }

    public bool FelismertForras
    {
        get => felismertForras;
        internal set
        {
            if (felismertForras == value) return;
            felismertForras = value;
            PropertyChanged?.Invoke(this, new(nameof(FelismertForras)));
        }
    }

    public bool MasodikSzintenKapcsolt
    {
        get => masodikSzintenKapcsolt;
        internal set
        {
            if (masodikSzintenKapcsolt == value) return;
            masodikSzintenKapcsolt = value;
            PropertyChanged?.Invoke(this, new(nameof(MasodikSzintenKapcsolt)));
            PropertyChanged?.Invoke(this, new(nameof(KapcsolatFelirat)));
        }
    }

    public bool ElsoSzintenKapcsolt
    {
        get => kapcsolt;
        internal set
        {
            if (kapcsolt == value) return;
            kapcsolt = value;
            PropertyChanged?.Invoke(this, new(nameof(ElsoSzintenKapcsolt)));
            PropertyChanged?.Invoke(this, new(nameof(KapcsolatFelirat)));
        }
    }

    /// <summary>
    /// Second-level linking takes precedence, so a row flagged at both levels shows the
    /// second-level label.
    /// </summary>
    public string KapcsolatFelirat => MasodikSzintenKapcsolt
        ? "2. szinten összekapcsolva"
        : kapcsolt ? "1. szinten összekapcsolva" : "";

    public bool Koltsegszamla
    {
        get => koltsegszamla;
        internal set
        {
            if (koltsegszamla == value) return;
            koltsegszamla = value;
            PropertyChanged?.Invoke(this, new(nameof(Koltsegszamla)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string NavAllapot
    {
        get => navAllapot;
        internal set
        {
            if (navAllapot == value) return;
            navAllapot = value;
            PropertyChanged?.Invoke(this, new(nameof(NavAllapot)));
        }
    }

    public string Bizonylatszam => Kivonat.Bizonylatszam;
    public DateTime KiallitasDatuma => Kivonat.KiallitasDatuma;
    public string PartnerNev => NavBejovoTetelSor.NevetMegjelenit(Kivonat.PartnerNev);
    /// <summary>
    /// Write-only: the short name is used only through PartnerMegjelenitettNev, which is announced
    /// on change.
    /// </summary>
    internal string? PartnerRovidNev
    {
        set
        {
            if (partnerRovidNev == value) return;
            partnerRovidNev = value;
            PropertyChanged?.Invoke(this, new(nameof(PartnerMegjelenitettNev)));
        }
    }

    public string PartnerMegjelenitettNev => BeszallitoNevKezelo.MegjelenitettNev(
        PartnerNev, partnerRovidNev);
    public string PartnerAdoszam => Kivonat.PartnerAdoszam;
    public int? KotegIndex => Kivonat.KotegIndex;
    /// <summary>
    /// True for modifications, storno, advance-payment labels and any unmapped operation code,
    /// since all of them differ from "Számla".
    /// </summary>
    public bool KulonlegesSzamla => Muvelet != "Számla";
    public string Muvelet
    {
        get
        {
            var urlap = Kivonat.Muvelet switch
            {
                "CREATE" => "Számla", "MODIFY" => "Módosítás", "STORNO" => "Sztornó",
                _ => Kivonat.Muvelet
            };
            var elolegFelirat = NavElolegFelismero.Felirat(elolegJeloles);
            // With no advance label, only the operation label is shown. A CREATE invoice shows
            // just the advance label, while others combine both, for example "Módosítás · "
            // followed by the advance label.
            return elolegFelirat.Length == 0 ? urlap
                : Kivonat.Muvelet == "CREATE" ? elolegFelirat
                : $"{urlap} · {elolegFelirat}";
        }
    }

    public string PenznemFelirat => NavBejovoTetelSor.PenznemUtotag(Kivonat.Penznem);
    public string Penznem => Kivonat.Penznem;
}
