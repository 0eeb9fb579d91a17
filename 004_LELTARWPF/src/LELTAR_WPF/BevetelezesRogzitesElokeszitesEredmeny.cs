/*
 * Collects the outcome of preparing a receipt for recording: failure flags, error messages, the
 * cleaned invoice number and the rows to save.
 */
using System.Collections.Generic;
using System.Data;

namespace LELTAR_WPF;

internal sealed class BevetelezesRogzitesElokeszitesEredmeny
{
    /// <summary>
    /// True only when no flag is set and Hibak is empty.
    /// </summary>
    public bool Sikeres => !HianyzoAdatbazisTabla && !SzamlaszamHianyos && !BeszallitoHianyzik && !TetelTablaHianyos && Hibak.Count == 0;
    public bool HianyzoAdatbazisTabla { get; set; }
    public bool SzamlaszamHianyos { get; set; }
    public bool BeszallitoHianyzik { get; set; }
    public bool TetelTablaHianyos { get; set; }
    public string TisztitottSzamlaszam { get; set; } = "";
    public List<string> Hibak { get; } = new();
    public List<DataRow> MentendoSorok { get; } = new();
}
