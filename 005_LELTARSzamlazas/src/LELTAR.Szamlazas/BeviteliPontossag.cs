/*
 * Validates numeric text typed into input fields according to the field class. The allowed decimal
 * places are 3 for quantity, 4 for unit price, 2 for money and percent, and unlimited for any
 * other class. Every check first strips spaces, including no-break and narrow no-break spaces.
 * ErvenyesReszlegesBevitel also accepts text that is still being typed, ErvenyesTizedesszam only
 * counts decimals, and TulSokTizedesUzenet builds the matching error message.
 */
namespace LELTAR.Szamlazas;

public static class BeviteliPontossag
{
    public static int? MegengedettTizedesjegyek(BeviteliMezoosztaly osztaly) => osztaly switch
    {
        BeviteliMezoosztaly.Mennyiseg => 3,
        BeviteliMezoosztaly.Egysegar => 4,
        BeviteliMezoosztaly.Penzosszeg or BeviteliMezoosztaly.Szazalek => 2,
        _ => null
    };

    public static bool ErvenyesReszlegesBevitel(string? szoveg, BeviteliMezoosztaly osztaly)
    {
        var normalizalt = Normalizal(szoveg);
        // An empty string or a lone sign is accepted as unfinished input.
        if (normalizalt.Length == 0 || normalizalt == "+" || normalizalt == "-") return true;
        var ervenyesSzamforma = true;
        var tizedesjelIndex = -1;
        for (var i = 0; i < normalizalt.Length; i++)
        {
            var karakter = normalizalt[i];
            // A sign is only valid at index 0, so "1-2" fails.
            if (karakter is '+' or '-') { ervenyesSzamforma &= i == 0; continue; }
            if (char.IsDigit(karakter)) continue;
            // Either a comma or a dot counts as the separator, but only one may appear: "1,2.3"
            // fails.
            if (karakter is ',' or '.') { ervenyesSzamforma &= tizedesjelIndex < 0; tizedesjelIndex = i; continue; }
            ervenyesSzamforma = false;
        }
        if (!ervenyesSzamforma) return false;
        var tizedesjegyek = MegengedettTizedesjegyek(osztaly);
        // The digits after the separator are counted. For a quantity, "1.2345" has separator index
        // 1 and length 6, giving 4 decimals, which is more than 3 and is rejected. "12," has 0
        // decimals and passes.
        return ervenyesSzamforma && (!tizedesjegyek.HasValue || tizedesjelIndex < 0 || normalizalt.Length - tizedesjelIndex - 1 <= tizedesjegyek.Value);
    }

    public static bool ErvenyesTizedesszam(string? szoveg, BeviteliMezoosztaly osztaly)
    {
        var tizedesjegyek = MegengedettTizedesjegyek(osztaly);
        if (!tizedesjegyek.HasValue) return true;
        var normalizalt = Normalizal(szoveg);
        // Only the text after the last separator is counted; the number's form is not checked.
        var tizedesek = normalizalt.LastIndexOfAny([',', '.']) is var i and >= 0 ? normalizalt.Length - i - 1 : 0;
        return tizedesek <= tizedesjegyek.Value;
    }

    public static string TulSokTizedesUzenet(BeviteliMezoosztaly osztaly)
    {
        var tizedesjegyek = MegengedettTizedesjegyek(osztaly);
        // Classes without a limit get an empty message.
        if (!tizedesjegyek.HasValue) return "";
        var nev = osztaly switch
        {
            BeviteliMezoosztaly.Mennyiseg => "A mennyiség",
            BeviteliMezoosztaly.Egysegar => "Az egységár",
            BeviteliMezoosztaly.Penzosszeg => "Az összeg",
            BeviteliMezoosztaly.Szazalek => "A százalék",
            _ => "Az érték"
        };
        return $"{nev} legfeljebb {tizedesjegyek.Value} tizedesjegyet tartalmazhat.";
    }

    private static string Normalizal(string? szoveg) =>
        (szoveg ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
}
