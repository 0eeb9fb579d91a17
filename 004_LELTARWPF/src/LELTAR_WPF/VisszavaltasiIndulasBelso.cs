namespace LELTAR_WPF;

/// <summary>
/// A visszaváltás utáni indulás adatbázisa: a kiválasztott pont leírója (pont.json) szerinti aktív
/// adatbázisfájl, de csak ha már a pont adatbázisa van a helyén. A cserét a --visszavaltas-var= példány
/// végzi (VegrehajtFuggoKerest); addig ez nem nevez meg adatbázist.
/// </summary>
internal sealed class VisszavaltasiIndulasBelso
{
    internal VisszavaltasiIndulasBelso(string csomagMappa)
    {
        VisszavaltasiPont pont = VisszavaltasiFajlok.Olvas<VisszavaltasiPont>(Path.Combine(csomagMappa, "pont.json"));
        // A missing path is an error rather than a null result.
        if (string.IsNullOrWhiteSpace(pont.AktivUt))
            throw new InvalidDataException("A visszaváltási pont nem nevezi meg az aktív adatbázist.");
        // Before the swap, or when the file is missing, the hash differs and the property stays
        // null.
        if (File.Exists(pont.AktivUt) && VisszavaltasiFajlok.Hash(pont.AktivUt) == pont.AdatbazisHash)
            SzerkesztettAdatbazisUt = pont.AktivUt;
    }

    internal string? SzerkesztettAdatbazisUt { get; }
}
