namespace LELTAR_WPF;

/// <summary>
/// Munkalap lezárásakor hozott döntés eredménye.
/// </summary>
internal sealed class MunkalapLezarasiDontes
{
    internal bool Folytathato { get; set; }
    internal bool MegerositesSzukseges { get; set; }
    internal string MegerositesUzenet { get; set; } = "";
    /// <summary>
    /// Megerősítési ablak címe.
    /// </summary>
    internal string MegerositesCim { get; set; } = "Munkalap bezárása";
}

/// <summary>
/// Megjelenítendő partneradatok.
/// </summary>
internal sealed class PartnerMegjelenitesiAdatok
{
    internal bool VanPartner { get; set; }
    /// <summary>
    /// These text fields start as empty strings, not null, even when VanPartner is false.
    /// </summary>
    internal string Nev { get; set; } = "";
    internal string Cim { get; set; } = "";
    internal string Adoszam { get; set; } = "";
    internal string KivalasztoGombSzoveg { get; set; } = "";
}

/// <summary>
/// Termék hozzáadásának eredménye.
/// </summary>
internal sealed class TermekHozzaadasEredmeny
{
    internal TermekHozzaadasMuvelet Muvelet { get; set; }
    /// <summary>
    /// Stays null until set; readers must check it for null before use, as nothing here ties it to
    /// Muvelet.
    /// </summary>
    internal System.Data.DataRow? EladasraTovabbitandoTermek { get; set; }
    internal string HibaUzenet { get; set; } = "";
}

/// <summary>
/// Munkalapsor létrehozásának eredménye.
/// </summary>
internal sealed class MunkalapSorHozzaadasEredmeny
{
    internal bool Sikeres { get; set; }
    /// <summary>
    /// Stays null until set, and this class does not tie it to Sikeres, so check it before use.
    /// </summary>
    internal System.Data.DataRow? UjSor { get; set; }
    internal string HibaUzenet { get; set; } = "";
}
