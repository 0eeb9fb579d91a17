/*
 * Checks a label raster image against a printer profile and prints it through a platform print
 * session. Nyomtat validates the arguments, the active profile with its printer name, and the
 * image's 1-bit format and DPI. It then opens a session, derives the calibrated placement from the
 * session's printable size and the image size, checks every barcode quiet zone, and returns the
 * session's print result. The using disposes the session even when the quiet-zone check throws.
 */
using System;

namespace LELTAR_WPF;

/// <summary>
/// Címkenyomtatás a platform nyomtatási munkamenetén keresztül. Nyomtatás előtt ellenőrzi,
/// hogy a kép illeszkedik-e a profil raszterosztályához, és hogy a vonalkódok quiet zone-jai
/// tiszták-e és elférnek-e a mért bal/jobb üres helyen.
/// </summary>
internal sealed class CimkeNyomtatoKezelo : ICimkeNyomtatoKimenet
{
    private readonly ICimkeNyomtatoPlatform _platform;

    internal CimkeNyomtatoKezelo() : this(new CimkeNyomtatoPlatform())
    {
    }

    /// <summary>
    /// Takes the platform that opens print sessions, so another implementation can be supplied;
    /// null is rejected.
    /// </summary>
    internal CimkeNyomtatoKezelo(ICimkeNyomtatoPlatform platform)
    {
        _platform = platform
            ?? throw new ArgumentNullException(nameof(platform));
    }

    public int Nyomtat(CimkeNyomtatoProfil profil, CimkeMeret meret,
        CimkeRaszterKep kep)
    {
        ArgumentNullException.ThrowIfNull(profil);
        ArgumentNullException.ThrowIfNull(meret);
        ArgumentNullException.ThrowIfNull(kep);

        if (!profil.Aktiv || string.IsNullOrWhiteSpace(profil.WindowsNyomtatoNev))
        {
            throw new InvalidOperationException("Nincs aktív címkenyomtató-profil.");
        }

        // A kép 1 bit/pixeles kell legyen, és a DPI-jének egyeznie kell a profil
        // raszterosztályával.
        if (kep.BitmapSource.Format != System.Windows.Media.PixelFormats.BlackWhite
            || profil.RaszterOsztalyDpi <= 0
            || Math.Abs(kep.BitmapSource.DpiX - profil.RaszterOsztalyDpi) > 0.01
            || Math.Abs(kep.BitmapSource.DpiY - profil.RaszterOsztalyDpi) > 0.01)
        {
            throw new InvalidOperationException(
                "A címkekép nem kompatibilis a nyomtató raszterosztályával.");
        }

        using ICimkeNyomtatoMunkamenet munkamenet = _platform.Megnyit(profil, meret);
        CimkeNyomtatasCel cel = CimkeNyomtatasElhelyezes.Kalibralt(profil,
            munkamenet.PrintableWidth, munkamenet.PrintableHeight,
            kep.Width, kep.Height);

        // A quiet zone-ban nem lehet nyomtatott pixel, és el kell férnie a mért üres helyen.
        EllenorizQuietZone(kep, profil, meret);

        return munkamenet.Nyomtat(kep, cel);
    }

    private static void EllenorizQuietZone(CimkeRaszterKep kep,
        CimkeNyomtatoProfil profil, CimkeMeret meret)
    {
        foreach (CimkeQuietZone terulet in kep.QuietZone)
        {
            // Scans the zone's rows across columns x to x+w−1, clamped to the image's 0..Width
            // range, and throws on the first black pixel; any part of the band outside the image
            // is not scanned.
            void EllenorizFeherSav(int x, int w)
            {
                for (int y = terulet.Y; y < terulet.Y + terulet.Magassag; y++)
                {
                    for (int ix = Math.Max(0, x);
                         ix < Math.Min((long)kep.Width, (long)x + w);
                         ix++)
                    {
                        if (kep.FeketePixel(ix, y))
                        {
                            throw new InvalidOperationException(
                                "Más nyomtatott tartalom beleér a vonalkód quiet zone-jába.");
                        }
                    }
                }
            }

            // Held as long so that X plus the width cannot overflow int. A zone that starts left
            // of 0 or ends past the image width is accepted only when both blank margins have been
            // measured.
            long jobbVeg = (long)terulet.X + terulet.Szelesseg;
            if ((terulet.X < 0 || jobbVeg > kep.Width)
                && (!profil.BalUresHelyMm.HasValue || !profil.JobbUresHelyMm.HasValue))
            {
                throw new InvalidOperationException(
                    "A quiet zone margóra nyúlik: mérd meg és add meg a bal és jobb üres helyet "
                    + "a kalibrációnál.");
            }

            (int bal, int jobb) hatar = CimkeQuietZoneHatar.Szamol(profil, meret, kep.Width);
            // The zone must lie within the pixel limits derived from the profile, the label size
            // and the image width.
            if (terulet.X < hatar.bal || jobbVeg > hatar.jobb)
            {
                throw new InvalidOperationException(
                    "A vonalkód quiet zone-ja nem fér el a mért bal/jobb üres helyen.");
            }

            // Example: X=-5, Szelesseg=40, Bal=10, Jobb=10 on a 100-pixel-wide image give jobbVeg
            // 35, so the left band scans columns 0–4 and the right band scans 25–34.
            EllenorizFeherSav(terulet.X, terulet.Bal);
            // The checked cast throws OverflowException if the right band's start falls outside
            // the int range.
            EllenorizFeherSav(checked((int)(jobbVeg - terulet.Jobb)), terulet.Jobb);
        }
    }
}
