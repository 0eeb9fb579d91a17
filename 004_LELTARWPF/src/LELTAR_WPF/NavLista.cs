/*
 * Pairs a downloaded NAV invoice with its summary and derives the invoice's key, its advance
 * status and its list caption.
 */
using LELTAR.NAV;
namespace LELTAR_WPF;
/// <summary>Letöltött NAV-számla a hozzá tartozó kivonattal.</summary>
internal sealed record NavUgyletBizonylat(NavSzamlaKivonat Kivonat, NavBejovoSzamla Szamla)
{
    internal string Kulcs => NavBejovoTarolo.SzamlaKulcs(Kivonat);
    internal bool Eloleg
    {
        get
        {
            var jel = NavElolegFelismero.Felismer(Szamla, Kivonat.KotegIndex);
            // Only Elolegszamla or ElolegGyanus counts as an advance; any other marking is
            // captioned Végszámla.
            return jel is NavElolegJeloles.Elolegszamla or NavElolegJeloles.ElolegGyanus;
        }
    }
    public string Felirat => $"{Kivonat.Bizonylatszam} · {Szamla.KiallitasDatuma:yyyy:MM:dd}" +
        (Eloleg ? " · Előlegszámla" : " · Végszámla");
}
