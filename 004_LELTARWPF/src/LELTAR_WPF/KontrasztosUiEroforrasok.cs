using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A kontrasztos nézet: az alkalmazás erőforrásai közé egy második, később egyesített szótárt tesz, amely a
/// normál réteg színecsetjeit fekete–fehér változattal fedi el. A felületi színek szerkesztése mindig a
/// normál rétegbe ír (NormalEroforrasok), így kikapcsoláskor a szerkesztett színek maradnak érvényben.
/// </summary>
internal static class KontrasztosUiEroforrasok
{
    private const string NormalJelolo = "LELTAR.UiNormalReteg";
    private const string KontrasztosJelolo = "LELTAR.UiKontrasztosReteg";

    internal static ResourceDictionary NormalEroforrasok(ResourceDictionary alkalmazasEroforrasok)
    {
        ArgumentNullException.ThrowIfNull(alkalmazasEroforrasok);
        ResourceDictionary? normal = alkalmazasEroforrasok.MergedDictionaries
            .FirstOrDefault(szotar => szotar.Contains(NormalJelolo));
        if (normal is null)
        {
            normal = new ResourceDictionary { [NormalJelolo] = true };
            alkalmazasEroforrasok.MergedDictionaries.Insert(0, normal);
        }
        return normal;
    }

    internal static void Kapcsol(Application alkalmazas, bool kontrasztos)
    {
        ArgumentNullException.ThrowIfNull(alkalmazas);
        ResourceDictionary eroforrasok = alkalmazas.Resources;
        ResourceDictionary normal = NormalEroforrasok(eroforrasok);
        foreach (ResourceDictionary regi in eroforrasok.MergedDictionaries
                     .Where(szotar => szotar.Contains(KontrasztosJelolo)).ToArray())
        {
            eroforrasok.MergedDictionaries.Remove(regi);
        }

        if (!kontrasztos)
            return;

        var reteg = new ResourceDictionary { [KontrasztosJelolo] = true };
        foreach (object kulcs in normal.Keys)
        {
            if (kulcs is not string nev || normal[kulcs] is not SolidColorBrush)
                continue;
            Color szin = nev.EndsWith("Hatter", StringComparison.Ordinal) || nev.EndsWith("Felulet", StringComparison.Ordinal)
                ? Colors.White
                : Colors.Black;
            var ecset = new SolidColorBrush(szin);
            ecset.Freeze();
            reteg[nev] = ecset;
        }
        eroforrasok.MergedDictionaries.Add(reteg);
    }
}
