namespace LELTAR_WPF;

/// <summary>
/// A vonalkód quiet zone-jának megengedett vízszintes határa a címkekép pixeleiben (a profil raszterosztályán).
/// Mért bal és jobb üres hely nélkül csak a kép maga; mért üres helyekkel a kép mellett a címkén
/// maradó üres sáv (a mért hely és a 2 pontos nyomtatási keret) is a quiet zone része lehet.
/// </summary>
internal static class CimkeQuietZoneHatar
{
    internal static (int Bal, int Jobb) Szamol(CimkeNyomtatoProfil profil, CimkeMeret meret, int kepWidth,
        int dpiX = 0)
    {
        ArgumentNullException.ThrowIfNull(profil);
        ArgumentNullException.ThrowIfNull(meret);
        if (kepWidth <= 0) throw new ArgumentOutOfRangeException(nameof(kepWidth));
        // Unless both sides are measured, the bounds are just the image, 0 to kepWidth.
        if (profil.BalUresHelyMm is not { } bal || profil.JobbUresHelyMm is not { } jobb)
            return (0, kepWidth);
        if (bal < 0m || jobb < 0m || bal + jobb >= meret.SzelessegMm)
            throw new ArgumentException("A mért bal/jobb üres hely érvénytelen.");
        var raszter = profil.RaszterOsztalyDpi;
        var dpi = dpiX > 0 ? dpiX : profil.TenylegesDpiX > 0 ? profil.TenylegesDpiX : raszter;
        if (raszter <= 0) throw new ArgumentException("Érvénytelen nyomtató-raszterosztály.");
        // Measured mm at the raster class, plus the 2-point frame converted from device DPI to the
        // raster. 2 mm at raster 300 with dpi 600: 23.62 + 1 = 24.62, floored to 24.
        int Ures(decimal mm) => (int)decimal.Floor(
            (mm * raszter / 25.4m) + ((decimal)CimkeNyomtatasElhelyezes.BelsoKeretPont * raszter / dpi));
        // A negative left bound lets the quiet zone start that many pixels left of the image.
        return (-Ures(bal), checked(kepWidth + Ures(jobb)));
    }
}
