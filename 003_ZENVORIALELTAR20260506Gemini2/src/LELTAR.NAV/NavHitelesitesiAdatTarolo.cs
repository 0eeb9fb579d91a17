/*
 * Maps each NAV environment to a credentials file in the roaming data directory and forwards load,
 * save, existence check and delete to NavHitelesitesiFajlTarolo using that path. Every path lookup
 * first rejects non-live environments in the user edition. BetoltNavSettings turns loaded
 * credentials into NavSettings, refusing incomplete data and checking the tax number.
 */
using LELTAR.Shared;

namespace LELTAR.NAV;

public static class NavHitelesitesiAdatTarolo
{
    public static string FajlUt(NavKornyezet kornyezet)
    {
        EllenorizElerhetoKornyezetet(kornyezet);
        // Eles maps to the live file. Every other environment shares the test file name.
        string fajl = kornyezet == NavKornyezet.Eles ? "nav-eles.credentials" : "nav-teszt.credentials";
        return Path.Combine(LeltarKozosUtvonalak.BarangoloAdatKonyvtarUt, fajl);
    }

    public static bool VanMentettAdat(NavKornyezet kornyezet) => NavHitelesitesiFajlTarolo.VanMentettAdat(FajlUt(kornyezet));

    public static NavHitelesitesiAdatok Betolt(NavKornyezet kornyezet) => NavHitelesitesiFajlTarolo.Betolt(FajlUt(kornyezet));

    public static void Ment(NavKornyezet kornyezet, NavHitelesitesiAdatok adatok)
    {
        // The data is first prepared for saving, and that prepared result, not the input, is what
        // gets written.
        NavHitelesitesiAdatok jelszoelotag = NavHitelesitesiFajlTarolo.ElokeszitMenteshez(adatok);
        NavHitelesitesiFajlTarolo.MentEllenorzottAdatot(FajlUt(kornyezet), jelszoelotag);
    }

    public static void Torol(NavKornyezet kornyezet) => NavHitelesitesiFajlTarolo.Torol(FajlUt(kornyezet));

    internal static NavSettings BetoltNavSettings(NavKornyezet kornyezet)
    {
        NavHitelesitesiAdatok adatok = Betolt(kornyezet);
        if (adatok.Hianyos)
        {
            string nev = kornyezet == NavKornyezet.Eles ? "éles" : "teszt";
            throw new InvalidOperationException($"A NAV {nev} hitelesítési adatai nincsenek beállítva. A LELTÁR Beállítások / NAV kapcsolat menüjében add meg őket.");
        }
        return new NavSettings
        {
            TaxNumber = EllenorizAdoszamTorzsszamot(adatok.TaxNumber),
            TechnicalUser = adatok.TechnicalUser!,
            Password = adatok.Password!,
            SigningKey = adatok.SigningKey!,
            ExchangeKey = adatok.ExchangeKey!,
        };
    }
    internal static string EllenorizAdoszamTorzsszamot(string? adoszam) => NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(adoszam);
    private static void EllenorizElerhetoKornyezetet(NavKornyezet kornyezet)
    {
        // In the user edition only Eles passes. In any other edition every environment is allowed.
        if (LeltarProgramValtozatKezelo.Felhasznaloi && kornyezet != NavKornyezet.Eles) throw new InvalidOperationException("A felhasználói LELTÁR-ban TESZT NAV-környezet nem érhető el.");
    }
}
