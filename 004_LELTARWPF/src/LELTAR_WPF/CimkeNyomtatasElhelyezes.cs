namespace LELTAR_WPF;

/// <summary>
/// A címkekép helye a driver nyomtatható területén: a kalibrált behúzásokon belül 2 pontos kerettel,
/// a profil eltolásával; mért bal/felső üres hely nélkül az adott irányban középre.
/// </summary>
internal static class CimkeNyomtatasElhelyezes
{
    internal const int BelsoKeretPont = 2;

    internal static CimkeNyomtatasCel Kalibralt(CimkeNyomtatoProfil profil, int nyomtathatoWidth,
        int nyomtathatoHeight, int kepWidth, int kepHeight)
    {
        ArgumentNullException.ThrowIfNull(profil);
        if (kepWidth <= 0 || kepHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(kepWidth));
        var terulet = CimkeNyomtathatoTerulet.Szamol(nyomtathatoWidth, nyomtathatoHeight,
            profil.BalBehuzas, profil.FelsoBehuzas, profil.JobbBehuzas, profil.AlsoBehuzas, BelsoKeretPont);
        if (kepWidth > terulet.Width || kepHeight > terulet.Height)
            throw new InvalidOperationException("A címkekép nem fér el a kalibrált nyomtatható területen.");
        // Centres horizontally only when no left empty space is measured; otherwise the image
        // starts at the inset edge plus OffsetX. Integer division rounds down: area 401, image 390
        // gives 5.
        var x = terulet.X + profil.OffsetX
                + (profil.BalUresHelyMm is null ? (terulet.Width - kepWidth) / 2 : 0);
        var y = terulet.Y + profil.OffsetY
                + (profil.FelsoUresHelyMm is null ? (terulet.Height - kepHeight) / 2 : 0);
        // The long casts keep the sum from overflowing int when a large offset meets a large
        // image.
        if (x < 0 || y < 0 || (long)x + kepWidth > nyomtathatoWidth || (long)y + kepHeight > nyomtathatoHeight)
            throw new InvalidOperationException("A kalibrált eltolással a címkekép kilóg a nyomtatható területről.");
        return new CimkeNyomtatasCel(x, y, kepWidth, kepHeight);
    }
}
