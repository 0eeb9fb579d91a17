/*
 * Holds the label template model and the render-time model. Templates and their polymorphic
 * objects are mutable and serialised to JSON. CimkeSablonNevKezelo builds and parses names made of
 * a size prefix and a suffix. Render objects are immutable snapshots built from template objects,
 * together with a target rectangle and a pixel font height or module width; the savos flag selects
 * band alignment in place of the object's own alignment. CimkeRenderTerv bundles these snapshots
 * with the geometry.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LELTAR_WPF;

internal sealed class CimkeMeret
{
    public decimal SzelessegMm { get; set; }
    public decimal MagassagMm { get; set; }
}

/// <summary>
/// A mutable integer rectangle; Jobb and Also are exclusive edges. NyomtatoSzerint shrinks its
/// Width and Height in place.
/// </summary>
internal sealed class CimkeTeglalap
{
    public CimkeTeglalap() { }
    public CimkeTeglalap(int x, int y, int width, int height)
    { X = x; Y = y; Width = width; Height = height; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Jobb => X + Width;
    public int Also => Y + Height;
}

internal sealed class CimkeRaszterGeometria
{
    public int RaszterOsztalyDpi { get; set; }
    public int TeljesSzelessegPont { get; set; }
    public int TeljesMagassagPont { get; set; }
    public CimkeTeglalap BiztonsagosTeglalap { get; set; } = new();
}

/// <summary>
/// The "$tipus" JSON property chooses the subclass through the three discriminator values below.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$tipus")]
[JsonDerivedType(typeof(CimkeSzovegObjektum), "szoveg")]
[JsonDerivedType(typeof(CimkeVonalkodObjektum), "vonalkod")]
[JsonDerivedType(typeof(CimkeArBlokkObjektum), "arBlokk")]
internal abstract class CimkeObjektum
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Lathato { get; set; } = true;
    /// <summary>
    /// Left out of the JSON when null. SavosTartalomIgazitasa then falls back to Kozep.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CimkeIgazitas? SavosIgazitas { get; set; }

    internal CimkeIgazitas SavosTartalomIgazitasa =>
        SavosIgazitas ?? CimkeIgazitas.Kozep;
}

internal sealed class CimkeSzovegObjektum : CimkeObjektum
{
    public string FontFamily { get; set; } = "Arial";
    public decimal FontSizePt { get; set; } = 8m;
    public CimkeFontVastagsag FontWeight { get; set; }
    public CimkeIgazitas Igazitas { get; set; }
    public CimkeAdatforras Adatforras { get; set; }
    public string StatikusSzoveg { get; set; } = "";
    /// <summary>
    /// A new identifier is generated for each constructed object; when loading from JSON, a stored
    /// value replaces it. The override rule compares this value, so a text object keeps its
    /// identity only if the value is kept.
    /// </summary>
    public Guid KotetlenAzonosito { get; set; } = Guid.NewGuid();
}

internal sealed class CimkeVonalkodObjektum : CimkeObjektum
{
    public int PxPerModule { get; set; } = 1;
    public CimkeAdatforras Adatforras { get; set; } = CimkeAdatforras.SajatVonalkod;
}

internal sealed class CimkeArBlokkObjektum : CimkeObjektum
{
    public string FontFamily { get; set; } = "Arial";
    public decimal FontSizePt { get; set; } = 8m;
    public CimkeFontVastagsag FontWeight { get; set; }
    public CimkeIgazitas Igazitas { get; set; }
    public CimkeArFormatum ArFormatum { get; set; }
    public string MertekegysegFormatum { get; set; } = "";
}

/// <summary>
/// Only Nev raises PropertyChanged. Changes to the other properties are not announced.
/// </summary>
internal sealed class CimkeSablon : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Azonosito { get; set; } = Guid.NewGuid();
    private string nev = "";
    public string Nev
    {
        get => nev;
        set
        {
            if (nev == value) return;
            nev = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Nev)));
        }
    }
    public CimkeMeret CimkeMeret { get; set; } = new();
    public int ReferenciaRaszterOsztalyDpi { get; set; } = 200;
    public CimkeRaszterGeometria KanonikusRaszter { get; set; } = new();
    public List<CimkeObjektum> Objektumok { get; set; } = [];
    /// <summary>
    /// WhenWritingDefault drops a null layout from the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public CimkeElrendezes? Elrendezes { get; set; }
}

internal sealed class CimkeSablonGyujtemeny
{
    public int Verzio { get; set; } = 1;
    public string? MintatermekSajatVonalkod { get; set; }
    /// <summary>
    /// CimkeMeretek is left out when null, while ToroltCimkeMeretek is written even when it is
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CimkeMeret>? CimkeMeretek { get; set; }
    public List<CimkeMeret>? ToroltCimkeMeretek { get; set; }
    public List<CimkeSablon> Sablonok { get; set; } = [];
}

internal static class CimkeSablonNevKezelo
{
    /// <summary>
    /// The same separator is used to build names and to split them, so changing it stops existing
    /// names from parsing.
    /// </summary>
    private const string Elvalaszto = " mm – ";
    private const string AlapertelmezettNevresz = "1";

    internal static string AutomatikusNev(
        CimkeMeret meret,
        IEnumerable<CimkeSablon> sablonok,
        Guid? kihagyott = null)
    {
        // Collects the suffixes of the other templates that have exactly the same size; kihagyott
        // excludes the template being renamed. The loop then picks the smallest positive number
        // not in use: taken {"1", "3"} yields "2".
        var foglaltak = sablonok
            .Where(s => s.Azonosito != kihagyott &&
                        s.CimkeMeret.SzelessegMm == meret.SzelessegMm &&
                        s.CimkeMeret.MagassagMm == meret.MagassagMm)
            .Select(s => Nevresz(s.Nev))
            .ToHashSet(StringComparer.Ordinal);
        var szamlalo = 1;
        while (foglaltak.Contains(szamlalo.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            szamlalo++;
        return Keszit(meret, szamlalo.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static string Keszit(CimkeMeret meret, string nevresz)
    {
        if (meret == null) throw new ArgumentNullException(nameof(meret));
        var suffix = string.IsNullOrWhiteSpace(nevresz)
            ? AlapertelmezettNevresz
            : nevresz.Trim();
        return MeretPrefix(meret) + suffix;
    }

    /// <summary>
    /// Parses the suffix after the separator, for example "50×30 mm – 2" gives "2". A name without
    /// the separator counts as a whole. An empty result falls back to "1".
    /// </summary>
    internal static string Nevresz(string? teljesNev)
    {
        var nev = teljesNev?.Trim() ?? "";
        var jel = nev.IndexOf(Elvalaszto, StringComparison.Ordinal);
        if (jel < 0)
            return string.IsNullOrWhiteSpace(nev) ? AlapertelmezettNevresz : nev;

        var suffix = nev[(jel + Elvalaszto.Length)..].Trim();
        return string.IsNullOrWhiteSpace(suffix) ? AlapertelmezettNevresz : suffix;
    }

    internal static string MeretPrefix(CimkeMeret meret)
    {
        ArgumentNullException.ThrowIfNull(meret);
        return MeretSzoveg(meret.SzelessegMm) + "×" + MeretSzoveg(meret.MagassagMm) + Elvalaszto;
    }

    /// <summary>
    /// Decimal keeps trailing zeros, so only text with a decimal point is trimmed: "50.00" becomes
    /// "50" and "12.50" becomes "12.5".
    /// </summary>
    private static string MeretSzoveg(decimal ertek)
    {
        var szoveg = ertek.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (szoveg.Contains('.', StringComparison.Ordinal))
            szoveg = szoveg.TrimEnd('0').TrimEnd('.');
        return szoveg;
    }
}

internal abstract class CimkeRenderObjektum
{
    protected CimkeRenderObjektum(int x, int y, int width, int height, bool lathato)
    {
        X = x; Y = y; Width = width; Height = height; Lathato = lathato;
    }
    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public bool Lathato { get; }
}

internal sealed class CimkeRenderSzovegObjektum : CimkeRenderObjektum
{
    internal CimkeRenderSzovegObjektum(
        CimkeTeglalap teglalap,
        CimkeSzovegObjektum forras,
        int fontPixelMagassag,
        bool savos = false)
        : base(teglalap.X, teglalap.Y, teglalap.Width, teglalap.Height, forras.Lathato)
    {
        FontFamily = forras.FontFamily;
        FontPixelMagassag = fontPixelMagassag;
        FontWeight = forras.FontWeight;
        // In a band the object takes its band alignment, which defaults to Kozep; otherwise it
        // uses its own alignment.
        Igazitas = savos ? forras.SavosTartalomIgazitasa : forras.Igazitas;
        Adatforras = forras.Adatforras;
        StatikusSzoveg = forras.StatikusSzoveg;
        KotetlenAzonosito = forras.KotetlenAzonosito;
    }
    public string FontFamily { get; }
    public int FontPixelMagassag { get; }
    public CimkeFontVastagsag FontWeight { get; }
    public CimkeIgazitas Igazitas { get; }
    public CimkeAdatforras Adatforras { get; }
    public string StatikusSzoveg { get; }
    public Guid KotetlenAzonosito { get; }
}

internal sealed class CimkeRenderVonalkodObjektum : CimkeRenderObjektum
{
    internal const int Modulhossz = 110;

    internal CimkeRenderVonalkodObjektum(
        CimkeTeglalap teglalap,
        CimkeVonalkodObjektum forras,
        int pxPerModule,
        bool savos = false)
        : base(teglalap.X, teglalap.Y, teglalap.Width, teglalap.Height, forras.Lathato)
    {
        PxPerModule = pxPerModule;
        Adatforras = forras.Adatforras;
        // A barcode outside a band is always left-aligned.
        Igazitas = savos ? forras.SavosTartalomIgazitasa : CimkeIgazitas.Bal;
    }
    public int PxPerModule { get; }
    public CimkeAdatforras Adatforras { get; }
    public CimkeIgazitas Igazitas { get; }
    public int TeljesModulhossz => Modulhossz;
}

internal sealed class CimkeRenderArBlokkObjektum : CimkeRenderObjektum
{
    internal CimkeRenderArBlokkObjektum(
        CimkeTeglalap teglalap,
        CimkeArBlokkObjektum forras,
        int fontPixelMagassag,
        bool savos = false)
        : base(teglalap.X, teglalap.Y, teglalap.Width, teglalap.Height, forras.Lathato)
    {
        FontFamily = forras.FontFamily;
        FontPixelMagassag = fontPixelMagassag;
        FontWeight = forras.FontWeight;
        Igazitas = savos ? forras.SavosTartalomIgazitasa : forras.Igazitas;
        ArFormatum = forras.ArFormatum;
        MertekegysegFormatum = forras.MertekegysegFormatum;
    }
    public string FontFamily { get; }
    public int FontPixelMagassag { get; }
    public CimkeFontVastagsag FontWeight { get; }
    public CimkeIgazitas Igazitas { get; }
    public CimkeArFormatum ArFormatum { get; }
    public string MertekegysegFormatum { get; }
}

/// <summary>
/// Szelesseg and Magassag come from the safe rectangle, and the renderer uses them as the bitmap
/// size. The full label size is carried separately.
/// </summary>
internal sealed class CimkeRenderTerv
{
    internal CimkeRenderTerv(
        int raszterOsztalyDpi,
        int teljesSzelessegPont,
        int teljesMagassagPont,
        CimkeTeglalap biztonsagosTeglalap,
        IReadOnlyList<CimkeRenderObjektum> objektumok)
    {
        RaszterOsztalyDpi = raszterOsztalyDpi;
        TeljesSzelessegPont = teljesSzelessegPont;
        TeljesMagassagPont = teljesMagassagPont;
        BiztonsagosTeglalap = biztonsagosTeglalap;
        Objektumok = objektumok;
    }
    public int RaszterOsztalyDpi { get; }
    public int TeljesSzelessegPont { get; }
    public int TeljesMagassagPont { get; }
    public int Szelesseg => BiztonsagosTeglalap.Width;
    public int Magassag => BiztonsagosTeglalap.Height;
    public CimkeTeglalap BiztonsagosTeglalap { get; }
    public IReadOnlyList<CimkeRenderObjektum> Objektumok { get; }
}
