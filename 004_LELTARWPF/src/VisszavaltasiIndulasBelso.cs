namespace LELTAR_WPF;

/// <summary>
/// A visszaváltás utáni indulás adatbázisa: a kiválasztott pont leírója (pont.json) szerinti aktív
/// adatbázisfájl, amelynek helyére a pont adatbázisa kerül.
/// </summary>
internal sealed class VisszavaltasiIndulasBelso
{
    internal VisszavaltasiIndulasBelso(string csomagMappa)
    {
        VisszavaltasiPont pont = VisszavaltasiFajlok.Olvas<VisszavaltasiPont>(Path.Combine(csomagMappa, "pont.json"));
        if (string.IsNullOrWhiteSpace(pont.AktivUt))
            throw new InvalidDataException("A visszaváltási pont nem nevezi meg az aktív adatbázist.");
        SzerkesztettAdatbazisUt = pont.AktivUt;
    }

    internal string SzerkesztettAdatbazisUt { get; }
}
