/*
 * Holds the in-memory state of one worksheet: its type, title and colour index, the sale closing
 * choice, the delivery note closing figures, optional sale, receiving and NAV data, the fields
 * used to restore a draft, and per-row caches keyed by DataRow. Most members are plain settable
 * state that other code reads and writes.
 */
using System.Data;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed class MunkalapAllapot
{
    internal string? PiszkozatEladasUtolsoOszlop;
    internal bool PiszkozatEladasSzazalekKezzel;
    internal Dictionary<string, string>? PiszkozatEladasGyorsMezok;
    internal int? PiszkozatInputTermekId;
    internal bool PiszkozatFolytatando;
    internal DateTime? PiszkozatExcelMentesIdopont;
    internal string? PiszkozatExcelMentettJson;
    internal string? PiszkozatForrasUjjlenyomat { get; set; }
    /// <summary>Betöltött piszkozat stabil azonosítója.</summary>
    public string Kulcs { get; internal set; } = Guid.NewGuid().ToString("N");

    public MunkalapTipus Tipus { get; set; }
    public string Cim { get; set; } = "";
    public int SzinIndex { get; set; }
    /// <summary>
    /// Has no storage of its own. It reads from and writes through EladasiLezarasiValasztas, so a
    /// set takes effect only as ValasztBizonylatTipust applies it.
    /// </summary>
    public string EladasiBizonylatTipus
    {
        get => EladasiLezarasiValasztas.BizonylatTipus;
        set => EladasiLezarasiValasztas.ValasztBizonylatTipust(value);
    }
    public bool SzallitolevelBizonylatLezarasNyitva { get; set; }
    internal MunkalapSzallitolevelLezarasStatusz SzallitolevelLezarasiStatusz { get; set; }
    public decimal SzallitolevelBizonylatiVegosszeg { get; set; }
    public decimal SzallitolevelRendezettOsszeg { get; set; }
    public decimal SzallitolevelRendezetlenOsszeg { get; set; }
    public string SzallitolevelBizonylatTipus { get; set; } = "";
    public bool SzallitolevelFizetesiModValaszthato { get; set; }
    public EladasiMunkalapAdatok? EladasiAdatok { get; set; }
    public BevetelezesiMunkalapAdatok? BevetelezesiAdatok { get; set; }
    internal NavBevetelezesiMunkalapKapcsolat? NavBevetelezes { get; set; }
    public BevetelezesListaElem? LezartBevetelezes { get; set; }
    public bool MentetlenEladasiAr { get; set; }
    internal AlnezetVisszateresiCel? VisszateresiCel { get; set; }
    internal DataRow? FelkeszBevetelezesiSor { get; set; }
    internal Dictionary<string, string>? FelkeszBevetelezesiMezok { get; set; }
    /// <summary>
    /// Get-only and initialized once, so callers clear and refill this list rather than replace it.
    /// </summary>
    internal List<MunkalapPiszkozatSzerializalo.MezoPillanatkep> PiszkozatMezok { get; } = new();
    /// <summary>
    /// -1 means no row is recorded, for this index and the two below.
    /// </summary>
    internal int PiszkozatEladasReszletSor = -1;
    internal int PiszkozatEladasGyorsSor = -1;
    internal int PiszkozatInputSor = -1;
    public EladasLezarasiValasztas EladasiLezarasiValasztas { get; } = new();
    /// <summary>
    /// DataRow does not override Equals, so these dictionaries match rows by reference. A row from
    /// a reloaded table will not find an entry made for the old row object.
    /// </summary>
    internal Dictionary<DataRow, string[]> NyitottBevetelezesiSorPufferek { get; } = new();
    internal Dictionary<DataRow, (int TermekId, decimal Mennyiseg)> EllenorzottEladasKeszletek { get; } = new();
    internal Dictionary<DataRow, string> EladasKeszletBevitelek { get; } = new();
}
