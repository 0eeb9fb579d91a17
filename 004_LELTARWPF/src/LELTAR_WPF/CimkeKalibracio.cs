/*
 * Holds one printer's test-label calibration and two helpers: a 5–500 mm size check and a
 * millimetre-to-printer-dot conversion.
 */
namespace LELTAR_WPF;

/// <summary>
/// Egy nyomtató próbacímkés kalibrációja: a próbacímke mérete, a driverterület behúzásai printerpontban,
/// a régi mm-es eltolás és a címke szélén mért üres helyek.
/// </summary>
internal sealed class CimkeKalibracio
{
    internal const decimal MinMeretMm = 5m;
    internal const decimal MaxMeretMm = 500m;

    public string Nyomtato { get; set; } = "";
    public decimal Szelesseg { get; set; }
    public decimal Magassag { get; set; }
    public decimal EltolasX { get; set; }
    public decimal EltolasY { get; set; }
    /// <summary>
    /// Insets are whole printer dots, while the *UresHelyMm values are optional millimetre
    /// measurements, where null means not measured.
    /// </summary>
    public int BalBehuzas { get; set; }
    public int FelsoBehuzas { get; set; }
    public int JobbBehuzas { get; set; }
    public int AlsoBehuzas { get; set; }
    public decimal? BalUresHelyMm { get; set; }
    public decimal? JobbUresHelyMm { get; set; }
    public decimal? FelsoUresHelyMm { get; set; }
    public decimal? AlsoUresHelyMm { get; set; }

    internal static void MeretEllenorzes(decimal szelessegMm, decimal magassagMm)
    {
        // Both dimensions must lie in the closed range, so exactly 5 mm or 500 mm still passes.
        if (szelessegMm < MinMeretMm || szelessegMm > MaxMeretMm || magassagMm < MinMeretMm || magassagMm > MaxMeretMm)
        {
            throw new ArgumentOutOfRangeException(nameof(szelessegMm),
                $"A címkeméretnek {MinMeretMm:0}–{MaxMeretMm:0} mm közé kell esnie.");
        }
    }

    internal static int Pont(decimal millimeter, int dpi)
    {
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));
        // Millimetres are converted at 25.4 mm per inch and rounded half away from zero: 30 mm at
        // 203 dpi is 239.76, giving 240 dots.
        return decimal.ToInt32(decimal.Round(millimeter * dpi / 25.4m, 0, MidpointRounding.AwayFromZero));
    }
}
