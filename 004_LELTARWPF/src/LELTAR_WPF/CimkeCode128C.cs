/*
 * Encodes an even-length digit string as a Code 128 subset C barcode, one symbol per digit pair.
 * Kodol turns the pairs into values and adds the start value, a weighted modulo-103 check value
 * and the stop value. It then maps each value to its element widths through the Mintak table,
 * which is indexed by value, and adds a 10-module quiet zone on each side.
 */
using System.Globalization;

namespace LELTAR_WPF;

/// <summary>
/// Code 128 C kódolás (számjegypárok) a saját vonalkódokhoz: Start C, adatszimbólumok, 103-as modulusú
/// ellenőrző szimbólum, stop, és 10-10 modul quiet zone.
/// </summary>
internal static class CimkeCode128C
{
    internal const int QuietZoneModulok = 10;
    private const int StartC = 105;
    private const int Stop = 106;

    private static readonly string[] Mintak =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    ];

    internal static CimkeCode128Minta Kodol(string adat)
    {
        // Empty, odd-length or non-digit input is rejected, because subset C only encodes whole
        // digit pairs.
        if (string.IsNullOrEmpty(adat) || adat.Length % 2 != 0 || adat.Any(c => c is < '0' or > '9'))
        {
            throw new ArgumentException("A Code 128 C vonalkód csak páros számú számjegyből állhat.", nameof(adat));
        }

        var ertekek = new List<int> { StartC };
        for (var i = 0; i < adat.Length; i += 2)
        {
            ertekek.Add(int.Parse(adat.AsSpan(i, 2), NumberStyles.None, CultureInfo.InvariantCulture));
        }

        // The check sum starts with the start value, counted once, and weights each following
        // value by its position. For "1234", values 12 and 34 give 105 + 1·12 + 2·34 = 185, and
        // 185 % 103 = 82.
        var osszeg = StartC;
        for (var i = 1; i < ertekek.Count; i++)
        {
            osszeg += i * ertekek[i];
        }

        ertekek.Add(osszeg % 103);
        ertekek.Add(Stop);
        // Each pattern character is one element width in modules, converted by subtracting '0'.
        var szimbolumok = ertekek
            .Select(ertek => new CimkeCode128Szimbolum(ertek, Mintak[ertek].Select(c => c - '0').ToArray()))
            .ToArray();
        return new CimkeCode128Minta(szimbolumok, QuietZoneModulok, QuietZoneModulok);
    }
}
