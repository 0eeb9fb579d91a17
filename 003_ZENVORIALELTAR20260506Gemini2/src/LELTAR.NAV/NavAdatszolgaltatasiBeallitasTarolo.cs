/*
 * Keeps the active NAV environment: it is fixed by the program variant, with the user variant
 * giving Eles and others Teszt, and saving to the roaming-data JSON file is allowed only for that
 * fixed value.
 */
using LELTAR.Shared;

namespace LELTAR.NAV;

public static class NavAdatszolgaltatasiBeallitasTarolo
{
    private static String FajlUt => Path.Combine(LeltarKozosUtvonalak.BarangoloAdatKonyvtarUt, "nav-adatszolgaltatas.json");

    public static NavKornyezet BetoltAktivKornyezet()
    {
        return LeltarProgramValtozatKezelo.Felhasznaloi
            ? NavKornyezet.Eles
            : NavKornyezet.Teszt;
    }

    /// <summary>
    /// Unlike the public overload, this one actually reads the file at the given path.
    /// </summary>
    internal static NavKornyezet BetoltAktivKornyezet(String fajlUt)
        => NavKornyezetFajlTarolo.Betolt(fajlUt);

    public static void MentAktivKornyezet(NavKornyezet kornyezet)
    {
        var allando = BetoltAktivKornyezet();
        // Any other environment is refused before writing, and the message names the fixed one's
        // code.
        if (kornyezet != allando)
            throw new InvalidOperationException(
                $"Ebben a programváltozatban a NAV-környezet nem kapcsolható át. A rögzített környezet: {Kod(allando)}.");

        MentAktivKornyezet(FajlUt, kornyezet);
    }

    internal static void MentAktivKornyezet(String fajlUt, NavKornyezet kornyezet)
        => NavKornyezetFajlTarolo.Ment(fajlUt, kornyezet);

    public static String Kod(NavKornyezet kornyezet)
        => NavKornyezetFajlTarolo.Kod(kornyezet);

    public static NavKornyezet Kodbol(String? ertek)
        => NavKornyezetFajlTarolo.Kodbol(ertek);
}
