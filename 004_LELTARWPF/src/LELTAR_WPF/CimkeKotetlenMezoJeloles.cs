using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// Átlátszó jelölőréteg a címkekép fölé: a kötetlen (kézzel kitöltendő) szövegmezők szaggatott kerete,
/// a render-terv méretében. Megadott halmaz esetén csak az abban szereplő (pl. üres) mezőket jelöli.
/// </summary>
internal static class CimkeKotetlenMezoJeloles
{
    internal static ImageSource Keszit(CimkeRenderTerv terv, ISet<Guid>? jelolendok = null)
    {
        ArgumentNullException.ThrowIfNull(terv);
        var toll = new Pen(Brushes.OrangeRed, 1) { DashStyle = DashStyles.Dash };
        toll.Freeze();
        var csoport = new DrawingGroup();
        using (var rajz = csoport.Open())
        {
            rajz.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, terv.Szelesseg, terv.Magassag));
            foreach (var mezo in terv.Objektumok.OfType<CimkeRenderSzovegObjektum>())
            {
                if (!mezo.Lathato || mezo.Adatforras != CimkeAdatforras.Kotetlen ||
                    (jelolendok is not null && !jelolendok.Contains(mezo.KotetlenAzonosito)))
                    continue;
                rajz.DrawRectangle(null, toll, new Rect(mezo.X + 0.5, mezo.Y + 0.5,
                    Math.Max(0, mezo.Width - 1), Math.Max(0, mezo.Height - 1)));
            }
        }
        var kep = new DrawingImage(csoport);
        kep.Freeze();
        return kep;
    }
}
