using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>A tömeges javítás díjsorainak előnézete.</summary>
public partial class NavBejovoSzamlakNezet
{
    /// <summary>Járulékos-költség bizonylatsor a javítási előnézetben (nem termék, a fejléc díjából képzett sor).</summary>
    static BevetelezesTetelElem JavitasiElonezet(BizonylatSorOsszevono.OsszevontSor sor) => new()
    {
        NavForrasKulcs = sor.NavTetelForras is { } forras ? BevetelezesNavForras.OlvasMetaadat(forras)?.Kulcs ?? "" : "",
        TermekId = sor.TermekId,
        TermekNev = sor.TermekNev,
        Me = sor.Me,
        Mennyiseg = sor.Mennyiseg,
        NettoEgysegar = sor.NettoEgysegar,
        Afa = sor.Afa,
        AfaJelleg = sor.AfaJelleg,
        BefagyasztottNettoErtek = sor.NettoSorosszeg,
        BefagyasztottAfaErtek = sor.AfaOsszeg,
        BefagyasztottBruttoErtek = sor.BruttoSorosszeg
    };
}
