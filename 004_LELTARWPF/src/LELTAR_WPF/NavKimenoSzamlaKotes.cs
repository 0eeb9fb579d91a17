/*
 * Shows an outgoing invoice already downloaded from NAV, with a product chosen for each of its
 * lines, and books its stock release. NavKimenoReszletModel turns a list element into read-only
 * display values. NavKimenoSzamlaReszlet only raises events carrying a line's Sorszam and leaves
 * the work to its host. NavKimenoTermekKotesSzolgaltatas re-parses the stored raw XML on every
 * call and stops with an InvalidOperationException unless the invoice still matches what was
 * displayed, is a plain CREATE invoice and is not an advance invoice. Ment runs these checks, then
 * saves through a callback that marks newly used products before calling the caller's save.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>
/// Csak a már letöltött számlaadatot jeleníti meg és kötés után biztosan frissíti.
/// NAV-forrásból ideiglenes adatot nem teremt.
/// </summary>
internal sealed class NavKimenoReszletModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Changed only through BeallitKeszletAllapotot, which also raises PropertyChanged.
    /// </summary>
    public string KeszletUzenet { get; private set; } = "";

    /// <summary>
    /// Buyer, issuer, currency and totals come from NavKimenoListaEgyesito. Line rows come from the
    /// raw detail r, but each row's amounts come from the view detail at the same index. Example:
    /// with 3 raw rows and 2 view rows, the third row shows its own amounts.
    /// </summary>
    internal NavKimenoReszletModel(BizonylatListaElem elem)
    {
        var lista = elem.NavKimenoAdat;
        var r = lista.Reszlet;
        var o = NavKimenoListaEgyesito.Osszegek(lista);
        Cim = "NAV-számla · " + lista.Kivonat.Bizonylatszam;
        Datum = r?.KiallitasDatuma ?? lista.Kivonat.KiallitasDatuma;
        (Vevo, VevoAdoszam) = NavKimenoListaEgyesito.Vevo(lista);
        Kibocsato = r?.BeszallitoNev ?? "";
        KibocsatoAdoszam = NavKimenoListaEgyesito.Kibocsato(lista);
        FizetesiMod = r?.FizetesiMod ?? "";
        Muvelet = lista.Kivonat.Muvelet;
        EredetiSzamlaszam = r?.EredetiSzamlaszam ?? "";
        Penznem = NavKimenoListaEgyesito.PenznemUtotag(lista);
        Netto = o.Netto; Afa = o.Afa; Brutto = o.Brutto;
        // Precedence: the list's error text first; if there is none and no detail is downloaded,
        // the fixed message; otherwise empty.
        Hiba = !string.IsNullOrWhiteSpace(lista.Hiba) ? lista.Hiba : r == null ? "A számla tételes adatai még nincsenek letöltve." : "";
        VanHelyiSzamla = !elem.CsakNav;
        var nezetiSorok = NavKimenoListaEgyesito.NezetiReszlet(lista)?.Tetelek ?? Array.Empty<NavBejovoTetel>();
        Tetelek = (r?.Tetelek ?? Array.Empty<NavBejovoTetel>()).Select((t, i) =>
            new NavKimenoTetelModel(t, Penznem, i < nezetiSorok.Count ? nezetiSorok[i] : t)).ToArray();
    }

    public string Cim { get; }
    public DateTime? Datum { get; }
    public string Vevo { get; }
    public string VevoAdoszam { get; }
    public string Kibocsato { get; }
    public string KibocsatoAdoszam { get; }
    public string FizetesiMod { get; }
    public string Muvelet { get; }
    public string EredetiSzamlaszam { get; }
    public string Penznem { get; }
    public decimal? Netto { get; }
    public decimal? Afa { get; }
    public decimal? Brutto { get; }
    public string Hiba { get; }
    public bool VanHelyiSzamla { get; }
    public IReadOnlyList<NavKimenoTetelModel> Tetelek { get; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public bool KeszletMentesEngedelyezett { get; private set; }

    internal void BeallitKeszletAllapotot(string uzenet, bool mentheto)
    {
        KeszletUzenet = uzenet ?? "";
        KeszletMentesEngedelyezett = mentheto;
        // A null property name tells bindings that every property changed, so one event refreshes
        // both the message and the save flag.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }
}

/// <summary>
/// Wraps one raw invoice line. Amounts come from the matching view line, and every other value is
/// read from Tetel.
/// </summary>
internal sealed class NavKimenoTetelModel
{
    internal NavKimenoTetelModel(NavBejovoTetel tetel, string penznem, NavBejovoTetel nezetiTetel)
    {
        Tetel = tetel;
        Penznem = penznem;
        Netto = nezetiTetel.NettoOsszeg;
        Afa = nezetiTetel.AfaOsszeg;
        Brutto = nezetiTetel.BruttoOsszeg;
    }

    public NavBejovoTetel Tetel { get; }
    /// <summary>
    /// Empty when the line has no quantity.
    /// </summary>
    public string Mennyiseg => Tetel.Mennyiseg.HasValue ? PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(Tetel.Mennyiseg.Value) : "";
    /// <summary>
    /// Joins product codes as "kind: value; kind: value". Empty when the list is null.
    /// </summary>
    public string Kodok => string.Join("; ", (Tetel.TermekKodok ?? Array.Empty<NavTermekKod>()).Select(k => $"{k.Fajta}: {k.Ertek}"));
    public string Penznem { get; }
    public decimal? Netto { get; }
    public decimal? Afa { get; }
    public decimal? Brutto { get; }
    /// <summary>
    /// Not set by the constructor; internal code assigns it later.
    /// </summary>
    public NavKimenoTetelKotes? Kotes { get; internal set; }
}

public partial class NavKimenoSzamlaReszlet : System.Windows.Controls.UserControl
{
    public NavKimenoSzamlaReszlet()
    {
        InitializeComponent();
    }

    public event System.Windows.RoutedEventHandler? VisszaKerve;
    internal event System.Action<int>? TermekValasztasKerve;
    internal event System.Action<int>? KotesTorlesKerve;
    internal event System.Action? KeszletMentesKerve;

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    internal int? KijeloltTetelSorszam => (navKimenoTetelekGrid.SelectedItem as NavKimenoTetelModel)?.Tetel.Sorszam;

    /// <summary>
    /// Finds the grid row by Sorszam. A null or unknown number clears the selection, and the grid
    /// scrolls only when a row is found.
    /// </summary>
    internal void KijelolTetelt(int? sorszam)
    {
        var modell = sorszam.HasValue
            ? navKimenoTetelekGrid.Items.OfType<NavKimenoTetelModel>().FirstOrDefault(t => t.Tetel.Sorszam == sorszam.Value)
            : null;
        navKimenoTetelekGrid.SelectedItem = modell;
        if (modell != null)
        {
            navKimenoTetelekGrid.ScrollIntoView(modell);
        }
    }

    private void Vissza_Click(object sender, System.Windows.RoutedEventArgs e) => VisszaKerve?.Invoke(this, e);

    private void TermekValasztas_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked element's DataContext is the row model. Any other sender is ignored.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is NavKimenoTetelModel tetel)
        {
            TermekValasztasKerve?.Invoke(tetel.Tetel.Sorszam);
        }
    }

    private void KotesTorles_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is NavKimenoTetelModel tetel)
        {
            KotesTorlesKerve?.Invoke(tetel.Tetel.Sorszam);
        }
    }

    private void KeszletMentes_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        KeszletMentesKerve?.Invoke();
    }

    private void Mennyiseg_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // A sender that is not a TextBox is passed on as null.
        BeviteliKorlatKezelo.Korlatoz(sender as System.Windows.Controls.TextBox, BeviteliMezoosztaly.Mennyiseg);
    }
}

internal static class NavKimenoTermekKotesSzolgaltatas
{
    /// <summary>
    /// The environment is trimmed and uppercased, so " teszt " becomes "TESZT"; any other value
    /// stops here. Both the stored header and the re-parsed invoice are checked against the
    /// company's core tax number.
    /// </summary>
    internal static NavKimenoKeszletForras Forras(NavKimenoListaAdat adat, string cegAdoszam, string kornyezet)
    {
        var vegpont = (kornyezet ?? "").Trim().ToUpperInvariant();
        if (vegpont is not ("ELES" or "TESZT"))
        {
            throw new InvalidOperationException("A számla NAV-környezete nem azonosítható.");
        }
        var cegTorzsszam = PartnerAdoszamKezelo.MagyarTorzsszam(cegAdoszam);
        if (adat?.Kivonat == null || adat.Reszlet == null || !string.IsNullOrEmpty(adat.Hiba) || string.IsNullOrWhiteSpace(adat.Reszlet.NyersXml))
        {
            throw new InvalidOperationException("Előbb a számla teljes tételes adatait kell letölteni.");
        }

        NavKimenoSzamlaAzonossag.Ellenoriz(adat.Kivonat, cegTorzsszam);
        var visszaolvasott = Ujraolvas(adat);
        NavKimenoSzamlaAzonossag.Ellenoriz(visszaolvasott, cegTorzsszam);
        // Line items are compared through their JSON form, so any change since display, in any
        // field, demands a refresh.
        if (visszaolvasott.Bizonylatszam != adat.Reszlet.Bizonylatszam
            || visszaolvasott.BeszallitoAzonositoAdoszam != adat.Reszlet.BeszallitoAzonositoAdoszam
            || JsonSerializer.Serialize(visszaolvasott.Tetelek) != JsonSerializer.Serialize(adat.Reszlet.Tetelek))
        {
            throw new InvalidOperationException("A megjelenített számlatételek eltérnek a NAV-forrástól. Frissítsd a számlát.");
        }
        // Saved bindings are keyed by Sorszam, so the numbers must be positive and distinct.
        // Example: rows numbered 1, 2, 2 fail here.
        if (visszaolvasott.KiallitasDatuma == null || visszaolvasott.Tetelek.Count == 0
            || visszaolvasott.Tetelek.Any(t => t.Sorszam <= 0)
            || visszaolvasott.Tetelek.Select(t => t.Sorszam).Distinct().Count() != visszaolvasott.Tetelek.Count)
        {
            throw new InvalidOperationException("A számla kelte vagy egyedi tételsorszámai hiányoznak.");
        }
        // A missing batch index becomes 0. The stored hash is taken over the re-parsed raw XML.
        return new NavKimenoKeszletForras(vegpont, PartnerAdoszamKezelo.MagyarTorzsszam(visszaolvasott.BeszallitoAzonositoAdoszam),
            visszaolvasott.Bizonylatszam, adat.Kivonat.KotegIndex ?? 0, adat.Kivonat.TransactionId, Hash(visszaolvasott.NyersXml),
            visszaolvasott.NyersXml, visszaolvasott.KiallitasDatuma.Value);
    }

    /// <summary>
    /// Returns an empty string when the source, the bookability checks and loading saved lines all
    /// succeed. Otherwise it returns the message of one of the listed exception types, and any
    /// other exception propagates.
    /// </summary>
    internal static string Ellenorzes(DataSet db, NavKimenoListaAdat adat, string cegAdoszam, string kornyezet)
    {
        try
        {
            var forras = Forras(adat, cegAdoszam, kornyezet);
            EllenorizKonyvelhetoseget(db, adat, forras);
            NavKimenoKeszletKezelo.Betolt(db, forras);
            return "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or System.Xml.XmlException or FormatException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Unlike Ellenorzes, no exception is caught here.
    /// </summary>
    internal static IReadOnlyList<NavKimenoMentettTetel> Betolt(DataSet db, NavKimenoListaAdat adat, string cegAdoszam, string kornyezet)
    {
        return NavKimenoKeszletKezelo.Betolt(db, Forras(adat, cegAdoszam, kornyezet));
    }

    internal static int Ment(DataSet db, NavKimenoListaAdat adat, string cegAdoszam, string kornyezet, IReadOnlyList<NavKimenoTermekValasztas> valasztasok, Action mentes)
    {
        ArgumentNullException.ThrowIfNull(valasztasok);
        ArgumentNullException.ThrowIfNull(mentes);
        var forras = Forras(adat, cegAdoszam, kornyezet);
        EllenorizKonyvelhetoseget(db, adat, forras);
        // Ugyanaz a gép-független sorolvasás készül, mint letöltéskor; csak így biztos,
        // hogy a tételszám az újrább képernyő-megnyitásnál is ugyanarra a sorra mutat.
        var sorok = Ujraolvas(adat).Tetelek.ToDictionary(t => t.Sorszam);
        var tetelek = valasztasok.Select(v =>
        {
            // A quantity of zero or less is rejected. A null quantity compares false, so a line
            // without a quantity passes this check.
            if (!sorok.TryGetValue(v.Sorszam, out var nyersTetel) || nyersTetel.Mennyiseg <= 0) throw new InvalidOperationException("Csak létező, pozitív vagy külön megadott mennyiségű számlasorhoz választható termék.");
            // Each saved line stores the SHA-256 hash of its serialized raw row, tying the chosen
            // product to that exact row content.
            return new NavKimenoKeszletTetel(v.Sorszam, v.TermekId, v.Mennyiseg, v.Mertekegyseg, Hash(JsonSerializer.Serialize(nyersTetel)), default);
        }).ToArray();
        // Only products on lines not already saved count as new. They are marked inside the
        // callback, before the caller's save runs.
        var mentettSorok = NavKimenoKeszletKezelo.Betolt(db, forras).Select(t => t.Sorszam).ToHashSet();
        var ujTermekek = tetelek.Where(t => !mentettSorok.Contains(t.Sorszam)).Select(t => t.TermekId).Distinct().ToArray();
        return NavKimenoKeszletKezelo.Ment(db, forras, tetelek, () =>
        {
            TermekHasznalatKezelo.JelolLezartEladasTermekeit(db.Tables["leltar"]!, ujTermekek);
            mentes();
        }, default);
    }

    /// <summary>
    /// Throws unless the invoice can be booked as a new stock release. It re-parses the XML itself
    /// instead of trusting the displayed detail.
    /// </summary>
    private static void EllenorizKonyvelhetoseget(DataSet db, NavKimenoListaAdat adat, NavKimenoKeszletForras forras)
    {
        ArgumentNullException.ThrowIfNull(db);
        var nyers = Ujraolvas(adat);
        // The operation must be CREATE (case-insensitive) and the invoice must carry no original
        // invoice number.
        if (!string.Equals(adat.Kivonat.Muvelet, "CREATE", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(nyers.EredetiSzamlaszam))
        {
            throw new InvalidOperationException("Módosító vagy sztornószámla nem számolható el új készletkiadásként.");
        }
        // Az előlegszámla nem jelent termékkiadást.
        if (NavBejovoSzamlaOlvaso.OlvasElolegAdatokat(nyers, adat.Kivonat.KotegIndex).Item1)
        {
            throw new InvalidOperationException("Az előleg nem jelent termékkiadást; ehhez a számlához itt nem vonunk le készletet.");
        }
        // Compares the invoice number and the issuer and supplier tax numbers with the local
        // invoice records.
        NavKimenoKeszletKezelo.EllenorizHelyiSzamlat(db, forras.Szamlaszam, forras.KibocsatoAdoszam, nyers.BeszallitoAdoszam);
    }

    /// <summary>
    /// Only history entries with the same issuer count. The first check blocks when a MODIFY or
    /// STORNO detail is missing or has an error. The second blocks when any downloaded detail names
    /// this invoice as its original. It returns normally only when neither applies.
    /// </summary>
    internal static void EllenorizNincsKorrekcio(NavKimenoListaAdat adat, IReadOnlyList<NavKimenoListaAdat> elozmenyek)
    {
        var ado = NavKimenoListaEgyesito.Kibocsato(adat);
        // A CREATE kiegészítő tranzakciói nem korrekciók, ezért csak a tényleges
        // MODIFY/STORNO hiányzó részletét várjuk be a kötés előtt.
        if (elozmenyek.Any(a => a?.Kivonat != null && NavKimenoListaEgyesito.Kibocsato(a) == ado
            && (string.Equals(a.Kivonat.Muvelet, "MODIFY", StringComparison.OrdinalIgnoreCase) || string.Equals(a.Kivonat.Muvelet, "STORNO", StringComparison.OrdinalIgnoreCase))
            && (a.Reszlet == null || !string.IsNullOrWhiteSpace(a.Hiba))))
        {
            throw new InvalidOperationException("Egy módosító vagy sztornószámla részlete még nem érhető el. A készletlevonás előtt töltsd le a hiányzó részleteket.");
        }
        if (elozmenyek.Any(a => a?.Reszlet != null && NavKimenoListaEgyesito.Kibocsato(a) == ado && a.Reszlet.EredetiSzamlaszam == adat.Kivonat.Bizonylatszam))
        {
            throw new InvalidOperationException("Ehhez a számlához módosítás vagy sztornó is érkezett. Új készletlevonás előtt ezt rendezni kell.");
        }
    }

    /// <summary>
    /// Needs Reszlet to be non-null. Parses the raw XML using the header's invoice number, partner
    /// tax number and batch index, so each call yields the same rows.
    /// </summary>
    private static NavBejovoSzamla Ujraolvas(NavKimenoListaAdat adat)
    {
        var xmlDokumentum = NavValaszFeldolgozo.OlvasXml(adat.Reszlet!.NyersXml);
        return NavBejovoSzamlaOlvaso.FeldolgozAdatot(xmlDokumentum, adat.Kivonat.Bizonylatszam, adat.Kivonat.PartnerAdoszam, adat.Kivonat.KotegIndex);
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}

/// <summary>
/// One product choice for an invoice line, identified by Sorszam, with its quantity and unit.
/// </summary>
internal sealed record NavKimenoTermekValasztas(int Sorszam, int TermekId, decimal Mennyiseg, string Mertekegyseg);
