using System.Windows;

namespace LELTAR_WPF;

/// <summary>
/// Az előnézet elhelyezése a nyomtatás szerint: geometria → fizikai tartalomtartomány → valós driver rect.
/// </summary>
internal static class CimkeElonezetElhelyezes
{
    /// <summary>
    /// Az előnézeti vászon mérete: a nyomat jobb és alsó szélétől a beállított
    /// jobb és alsó hézag, ennek hiányában a raszter névleges maradéka.
    /// </summary>
    internal static Size KonturMeret(
        CimkeRaszterGeometria raszter,
        CimkeNyomtatoProfil profil,
        CimkeDriverTerulet driver,
        Rect nyomat)
    {
        double Hezag(decimal? mm, int dpi, double nevleges)
        {
            // If no gap is configured, the raster's leftover space is used, never less than zero.
            if (mm == null)
                return Math.Max(0d, nevleges);
            // Millimetres are converted to preview units, and two device pixels are added. For
            // example, 3 mm at raster 203 dpi with a 300 dpi device gives 23.98 + 1.35.
            return Convert.ToDouble(mm.Value * raszter.RaszterOsztalyDpi / 25.4m)
                + 2d * raszter.RaszterOsztalyDpi / dpi;
        }

        return new Size(
            nyomat.Right + Hezag(profil.JobbUresHelyMm, driver.DpiX, raszter.TeljesSzelessegPont - nyomat.Right),
            nyomat.Bottom + Hezag(profil.AlsoUresHelyMm, driver.DpiY, raszter.TeljesMagassagPont - nyomat.Bottom));
    }

    internal static Rect NyomtatasSzerint(
        CimkeRaszterGeometria raszter,
        CimkeNyomtatoProfil profil,
        CimkeDriverTerulet driver,
        int nyomtatottWidth,
        int nyomtatottHeight)
    {
        // Device pixels are converted to preview units; 600 px at 600 dpi with a 203 dpi raster
        // gives 203.
        double Meret(int pont, int dpi) => (double)pont * raszter.RaszterOsztalyDpi / dpi;
        double Hely(decimal? margo, int pont, int dpi, int nevleges)
            => margo == null
                ? nevleges
                // A megadott bal/felső hézaghoz a kalibrált, behúzás nélküli
                // nyomtatási eltolás előnézeti mértékét adjuk hozzá.
                : Convert.ToDouble(margo.Value * raszter.RaszterOsztalyDpi / 25.4m) + Meret(pont, dpi);
        var cel = CimkeNyomtatasElhelyezes.Kalibralt(
            profil,
            driver.Width,
            driver.Height,
            nyomtatottWidth,
            nyomtatottHeight);
        // The indent is subtracted before Hely, so only the calibrated offset moves the preview.
        return new Rect(
            Hely(profil.BalUresHelyMm, cel.X - profil.BalBehuzas, driver.DpiX, raszter.BiztonsagosTeglalap.X),
            Hely(profil.FelsoUresHelyMm, cel.Y - profil.FelsoBehuzas, driver.DpiY, raszter.BiztonsagosTeglalap.Y),
            Meret(nyomtatottWidth, driver.DpiX),
            Meret(nyomtatottHeight, driver.DpiY));
    }
}
