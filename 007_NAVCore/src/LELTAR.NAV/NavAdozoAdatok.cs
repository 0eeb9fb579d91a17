using LELTAR.NAV;

namespace LELTAR.NAV;

/// <summary>
/// Immutable; changing one field means building a new instance, as AfaCsoportAdoszammal does for
/// the group tax number.
/// </summary>
public sealed class NavAdozoAdatok {

    /// <summary>
    /// Every string argument is coalesced to empty, so no property of this type ever returns null.
    /// </summary>
    internal NavAdozoAdatok( bool ervenyes, string teljesNev, string rovidNev, string adoszam, string orszag, string iranyitoszam, string varos, string cim, string afaCsoportTorzsszam = "", string afaCsoportAdoszam = "" ) {
        Ervenyes = ervenyes;
        TeljesNev = teljesNev ?? "";
        RovidNev = rovidNev ?? "";
        // Must run after RovidNev is set: a null or empty short name falls back to TeljesNev.
        Nev = RovidNev.Length > 0 ? RovidNev : TeljesNev;
        Adoszam = adoszam ?? "";
        Orszag = orszag ?? "";
        Iranyitoszam = iranyitoszam ?? "";
        Varos = varos ?? "";
        Cim = cim ?? "";
        AfaCsoportTorzsszam = afaCsoportTorzsszam ?? "";
        AfaCsoportAdoszam = afaCsoportAdoszam ?? "";
    }

    /// <summary>A rövid név, ha van, különben a teljes név.</summary>
    public string Nev { get; }

    /// <summary>Teljes név.</summary>
    public string TeljesNev { get; }

    /// <summary>Rövid név.</summary>
    public string RovidNev { get; }

    /// <summary>Adószáma.</summary>
    public string Adoszam { get; }

    /// <summary>Ország.</summary>
    public string Orszag { get; }

    /// <summary>Irányítószám.</summary>
    public string Iranyitoszam { get; }

    /// <summary>Város.</summary>
    public string Varos { get; }

    public string Cim { get; }

    /// <summary>Igaz, ha az ÁFA-csoport törzsszáma nyolc jegyű.</summary>
    public bool AfaCsoportTag => AfaCsoportTorzsszam.Length == 8;

    /// <summary>Az ÁFA-csoport törzsszáma.</summary>
    public string AfaCsoportTorzsszam { get; }

    /// <summary>Az ÁFA-csoport adószáma.</summary>
    public string AfaCsoportAdoszam { get; }

    /// <summary>Érvényes-e az adószám.</summary>
    public bool Ervenyes { get; }

    /// <summary>Másolat a megadott ÁFA-csoport-adószámmal.</summary>
    internal NavAdozoAdatok AfaCsoportAdoszammal( string afaCsoportAdoszam ) => new( Ervenyes, TeljesNev, RovidNev, Adoszam, Orszag, Iranyitoszam, Varos, Cim, AfaCsoportTorzsszam, afaCsoportAdoszam );
}
