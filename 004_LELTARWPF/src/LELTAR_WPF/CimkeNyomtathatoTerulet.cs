/*
 * Subtracts the insets and an optional uniform safety margin from the driver's printable size to
 * get the usable rectangle.
 */
namespace LELTAR_WPF;

/// <summary>
/// A driver nyomtatható területéből a kalibrált behúzások (és opcionálisan egy belső biztonsági keret)
/// levonása utáni téglalap, printerpontban.
/// </summary>
internal static class CimkeNyomtathatoTerulet
{
    internal static CimkeTeglalap Szamol(int szelesseg, int magassag, int bal, int felso, int jobb, int also,
        int keret = 0)
    {
        if (szelesseg <= 0 || magassag <= 0)
            throw new InvalidOperationException("A driver nem ad nyomtatható területet.");
        if (bal < 0 || felso < 0 || jobb < 0 || also < 0 || keret < 0)
            throw new ArgumentException("A behúzás nem lehet negatív.");
        // Example: 400 × 240 dots with insets 10, 5, 10, 5 and a margin of 2 give x 12, y 7, width
        // 376 and height 226. The checked arithmetic throws on overflow instead of wrapping.
        var terulet = new CimkeTeglalap(
            checked(bal + keret),
            checked(felso + keret),
            checked(szelesseg - bal - jobb - (2 * keret)),
            checked(magassag - felso - also - (2 * keret)));
        if (terulet.Width <= 0 || terulet.Height <= 0)
            throw new InvalidOperationException("A behúzások után nem marad nyomtatható terület.");
        return terulet;
    }
}
