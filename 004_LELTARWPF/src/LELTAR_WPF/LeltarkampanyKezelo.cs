/*
 * Plain data types passed between inventory-campaign and stock-correction code, with no logic of
 * their own. The result types for starting, closing and cancelling a campaign carry a success
 * flag, a message, a title and a message kind. Further types hold optional UI and save callbacks
 * and per-product plans. Several preparation results report success exactly when their error list
 * is empty.
 */
using System.Collections.Generic;
using System;
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Cim defaults to "Leltárkampány" and Uzenet to an empty string, so callers can show them
    /// without null checks.
    /// </summary>
    internal sealed class LeltarkampanyInditasEredmeny
    {
        public bool Sikeres { get; set; }
        public string Uzenet { get; set; } = "";
        public string Cim { get; set; } = "Leltárkampány";
        public bool FrissitesSzukseges { get; set; }
        public LeltarkampanyInditasUzenetTipus UzenetTipus { get; set; }
    }
    /// <summary>
    /// MaradekTermekek is get-only and starts empty; callers add to it rather than replace it.
    /// </summary>
    internal sealed class LeltarkampanyLezarasEredmeny
    {
        public bool Sikeres { get; set; }
        public List<KeszletKorrekcioMentendoTetel> MaradekTermekek { get; } = new();
        public string Uzenet { get; set; } = "";
        public string Cim { get; set; } = "Leltárkampány";
        public bool FrissitesSzukseges { get; set; }
        public LeltarkampanyLezarasUzenetTipus UzenetTipus { get; set; }
    }
    /// <summary>
    /// Unlike the other two campaign results, this one has no refresh flag.
    /// </summary>
    internal sealed class LeltarkampanyMegszakitasEredmeny
    {
        public bool Sikeres { get; set; }
        public string Uzenet { get; set; } = "";
        public string Cim { get; set; } = "Leltárkampány";
        public LeltarkampanyMegszakitasUzenetTipus UzenetTipus { get; set; }
    }

    /// <summary>
    /// Every callback may be null, so the code that invokes them must check each one before
    /// calling.
    /// </summary>
    internal sealed class KeszletkorrekcioMentesCallbackok
    {
        public Action<string, string, KeszletkorrekcioMentesUzenetTipus>? UzenetMegjelenitese { get; set; }
        public Action? RollbackUtanFrissites { get; set; }
        public Action? SikeresMentesUtanFrissites { get; set; }
        /// <summary>
        /// Receives a title and text and returns the yes/no answer as a bool.
        /// </summary>
        public Func<string, string, bool>? IgenNemFigyelmeztetesAlapertelmezettNem { get; set; }
        public Action? AutomatikusNullazasVisszavonasRollbackUtanFrissites { get; set; }
        public Action? AutomatikusNullazasVisszavonasSikeresMentesUtanFrissites { get; set; }
        public Action? AdatbazisMentese { get; set; }
    }


    /// <summary>
    /// Pairs a product id with its counted quantity.
    /// </summary>
    internal sealed class KeszletKorrekcioMentendoTetel
    {
        public int TermekId { get; set; }
        public decimal SzamoltMennyiseg { get; set; }
    }



    /// <summary>
    /// One planned correction line per product. Keszletvaltozas and the line id are stored as
    /// given, not computed here.
    /// </summary>
    internal sealed class KeszletKorrekcioTetelTerv
    {
        public int TermekId { get; set; }
        /// <summary>
        /// null! means the row must be assigned before it is read.
        /// </summary>
        public DataRow LeltarSor { get; set; } = null!;
        public decimal NyilvantartottMennyiseg { get; set; }
        public decimal SzamoltMennyiseg { get; set; }
        public decimal Keszletvaltozas { get; set; }
        public int KeszletkorrekcioTetelId { get; set; }
    }
    internal sealed class AutomatikusNullazasVisszavonasTetelTerv
    {
        public int TermekId { get; set; }
        public DataRow LeltarSor { get; set; } = null!;
        public decimal NyilvantartottMennyiseg { get; set; }
        public decimal Keszletvaltozas { get; set; }
        public int KeszletkorrekcioTetelId { get; set; }
    }

    /// <summary>
    /// Sikeres is derived from Hibak, so adding any error makes it false; with no errors it is true
    /// even if Tervek is empty.
    /// </summary>
    internal sealed class AutomatikusNullazasVisszavonasElokeszitesEredmeny
    {
        public bool Sikeres => Hibak.Count == 0;
        public List<AutomatikusNullazasVisszavonasTetelTerv> Tervek { get; } = new();
        public List<string> Hibak { get; } = new();
    }
    /// <summary>
    /// The tables and rows are nullable and are meant to be filled only when Folytathato is true.
    /// EredetiTranzakciok starts as an empty list.
    /// </summary>
    internal sealed class AutomatikusNullazasVisszavonasInditasEredmeny
    {
        public bool Folytathato { get; set; }
        public string Uzenet { get; set; } = "";
        public string Cim { get; set; } = "Automatikus nullázás visszavonása";
        public AutomatikusNullazasVisszavonasUzenetSzint UzenetSzint { get; set; }
        public DataTable? LeltarTabla { get; set; }
        public DataTable? FejlecekTabla { get; set; }
        public DataTable? TetelekTabla { get; set; }
        public DataTable? TranzakciokTabla { get; set; }
        public DataTable? IdSzamlalokTabla { get; set; }
        public DataTable? KampanyokTabla { get; set; }
        public DataRow? EredetiFejlecSor { get; set; }
        public DataRow? KampanySor { get; set; }
        public List<DataRow> EredetiTranzakciok { get; set; } = new();
    }

    /// <summary>
    /// TetelTablaHianyos is stored separately from Hibak, so it does not affect Sikeres.
    /// </summary>
    internal sealed class KeszletKorrekcioRogzitesElofeldolgozasEredmeny
    {
        public bool TetelTablaHianyos { get; set; }
        public bool Sikeres => Hibak.Count == 0;
        public List<KeszletKorrekcioMentendoTetel> MentendoTetelek { get; } = new();
        public List<string> Hibak { get; } = new();
    }

    /// <summary>
    /// HianyzoAdatbazisTabla is likewise independent of Sikeres, which only reflects whether Hibak
    /// is empty.
    /// </summary>
    internal sealed class KeszletKorrekcioMentesElokeszitesEredmeny
    {
        public bool HianyzoAdatbazisTabla { get; set; }
        public bool Sikeres => Hibak.Count == 0;
        public List<KeszletKorrekcioTetelTerv> Tervek { get; } = new();
        public List<string> Hibak { get; } = new();
    }

}
