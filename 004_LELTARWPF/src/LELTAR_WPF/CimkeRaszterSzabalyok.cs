/*
 * Works out label raster geometry in printer dots from sizes in millimetres. Keszit gives the full
 * size plus a safe rectangle, inset by margins that grow with the label size, for one of the 200,
 * 300 or 600 dpi classes. NyomtatoSzerint starts from that result and replaces the safe rectangle
 * with one limited by the driver's printable area, the measured blank edges and rounding when
 * scaling to the printer's class. AjanlottOsztaly suggests a class only when both axes round to
 * the same one. CimkeSablonFelulirasiSzabaly tests whether an edited template changes only layout
 * and font styling.
 */
namespace LELTAR_WPF;

internal static class CimkeRaszterSzabalyok
{
    /// <summary>
    /// The order of this list matters: LegkozelebbiOsztaly uses a strict comparison, so on a tie
    /// the earlier, lower class wins (250 dpi gives 200).
    /// </summary>
    private static readonly int[] TamogatottOsztalyok = [200, 300, 600];

    internal static CimkeRaszterGeometria Keszit(CimkeMeret meret, int raszterOsztalyDpi)
    {
        if (meret == null)
            throw new ArgumentNullException(nameof(meret));
        if (Array.IndexOf(TamogatottOsztalyok, raszterOsztalyDpi) < 0)
            throw new ArgumentOutOfRangeException(nameof(raszterOsztalyDpi));
        // Example: a 50 × 30 mm label has side margins of 2.5 mm and top/bottom margins of 1.6 mm,
        // leaving 45 × 26.8 mm. At 200 dpi the safe width is 45 * 200 / 25.4 = 354.33, rounded to
        // 354 dots.
        var sideMm = 1.5m + (0.02m * meret.SzelessegMm);
        var topBottomMm = 1.0m + (0.02m * meret.MagassagMm);
        var bizWidthMm = meret.SzelessegMm - (2m * sideMm);
        var bizHeightMm = meret.MagassagMm - (2m * topBottomMm);
        if (bizWidthMm <= 0m || bizHeightMm <= 0m)
            throw new ArgumentOutOfRangeException(nameof(meret), "A címkeméret nem ad pozitív biztonságos render-területet.");
        return new CimkeRaszterGeometria
        {
            RaszterOsztalyDpi = raszterOsztalyDpi,
            TeljesSzelessegPont = Pont(meret.SzelessegMm, raszterOsztalyDpi),
            TeljesMagassagPont = Pont(meret.MagassagMm, raszterOsztalyDpi),
            BiztonsagosTeglalap = new CimkeTeglalap(
                Pont(sideMm, raszterOsztalyDpi),
                Pont(topBottomMm, raszterOsztalyDpi),
                Pont(bizWidthMm, raszterOsztalyDpi),
                Pont(bizHeightMm, raszterOsztalyDpi))
        };
    }

    internal static int? AjanlottOsztaly(int dpiX, int dpiY)
    {
        var xClass = LegkozelebbiOsztaly(dpiX);
        var yClass = LegkozelebbiOsztaly(dpiY);
        // The result is null when the axes round to different classes or when either DPI is zero
        // or negative.
        return xClass == yClass ? xClass : null;
    }

    internal static CimkeRaszterGeometria NyomtatoSzerint(
        CimkeMeret meret,
        int referenciaDpi,
        CimkeNyomtatoProfil profil,
        CimkeDriverTerulet driver)
    {
        if (profil == null) throw new ArgumentNullException(nameof(profil));
        if (driver == null) throw new ArgumentNullException(nameof(driver));

        // Keszit validates the size and the reference class. Its full sizes are kept, and only its
        // safe rectangle is replaced at the end.
        var geometria = Keszit(meret, referenciaDpi);
        if (Array.IndexOf(TamogatottOsztalyok, profil.RaszterOsztalyDpi) < 0 || driver.DpiX <= 0 || driver.DpiY <= 0)
            throw new ArgumentException("Érvénytelen nyomtató-raszterosztály vagy DPI.");
        var ki = CimkeNyomtathatoTerulet.Szamol(
            driver.Width,
            driver.Height,
            profil.BalBehuzas,
            profil.FelsoBehuzas,
            profil.JobbBehuzas,
            profil.AlsoBehuzas,
            2);
        // Limits the printable extent to the part of the label to the right of, or below, the
        // measured blank edge, less 2 dots. Example: a 50 mm label, a 3 mm margin and 203 dpi give
        // floor(47 * 203 / 25.4) = 375, minus 2 = 373. A margin that is negative or not smaller
        // than the label size is rejected.
        int Cimken(int pont, decimal labelMm, decimal? margo, int dpi)
        {
            if (margo is null) return pont;
            if (margo < 0m || margo >= labelMm)
                throw new ArgumentException("A mért bal/felső üres hely érvénytelen.");
            return Math.Min(
                pont,
                (int)decimal.Floor((labelMm - margo.Value) * dpi / 25.4m) - 2);
        }
        ki.Width = Cimken(ki.Width, meret.SzelessegMm, profil.BalUresHelyMm, driver.DpiX);
        ki.Height = Cimken(ki.Height, meret.MagassagMm, profil.FelsoUresHelyMm, driver.DpiY);
        if (ki.Width < 8 || ki.Height < 8)
            throw new InvalidOperationException("A címkén nem marad legalább 8 × 8 printerpont terület.");
        // Converts printer-class dots to reference dots, rounding down. For example, 373 dots at
        // class 200 with a reference of 300 gives 559.
        int Meret(int pont) => (int)decimal.Floor((decimal)pont * referenciaDpi / profil.RaszterOsztalyDpi);
        // Without a measured margin the area is centred on the full label. With one, the offset is
        // the margin plus 50.8 / dpi mm, which is two printer dots.
        int Hely(decimal? mertMargo, int dpi, int teljes, int meretPont)
            => mertMargo is null
                ? Math.Max(0, (teljes - meretPont) / 2)
                : Pont(mertMargo.Value + (50.8m / dpi), referenciaDpi);
        var szelesseg = Meret(ki.Width);
        var magassag = Meret(ki.Height);
        var safe = new CimkeTeglalap(
            Hely(profil.BalUresHelyMm, driver.DpiX, geometria.TeljesSzelessegPont, szelesseg),
            Hely(profil.FelsoUresHelyMm, driver.DpiY, geometria.TeljesMagassagPont, magassag),
            szelesseg,
            magassag);

        // Scales the candidate back to the printer class. It reports no fit if the result exceeds
        // the printable area, or if scaling the same size from the origin gives more than scaling
        // it at its real position. This keeps the size valid whichever way the offset rounds.
        bool NemFerEl(bool vizszintes)
        {
            var rajzolt = CimkeSablonSzarmaztato.SkalaTeglalap(
                safe,
                referenciaDpi,
                profil.RaszterOsztalyDpi);
            var minOldal = CimkeSablonSzarmaztato.SkalaTeglalap(
                new CimkeTeglalap(0, 0, safe.Width, safe.Height),
                referenciaDpi,
                profil.RaszterOsztalyDpi);
            return vizszintes
                ? rajzolt.Width > ki.Width || minOldal.Width > rajzolt.Width
                : rajzolt.Height > ki.Height || minOldal.Height > rajzolt.Height;
        }

        // Shrinks one reference dot at a time, width first and then height. If shrinking never
        // fits, the size can reach zero, and the check below catches that.
        while (NemFerEl(true))
            safe.Width--;
        while (NemFerEl(false))
            safe.Height--;
        if (safe.Width <= 0 || safe.Height <= 0)
            throw new InvalidOperationException("Nincs szerkeszthető címketerület.");
        geometria.BiztonsagosTeglalap = safe;
        return geometria;
    }

    /// <summary>
    /// Rounds half away from zero: 2.5 mm at 200 dpi is 19.685, which becomes 20.
    /// </summary>
    internal static int Pont(decimal millimeter, int dpi)
        => decimal.ToInt32(decimal.Round(millimeter * dpi / 25.4m, 0, MidpointRounding.AwayFromZero));

    private static int? LegkozelebbiOsztaly(int dpi)
    {
        if (dpi <= 0)
            return null;
        int legjobb = TamogatottOsztalyok[0];
        int legkisebbTavolsag = Math.Abs(dpi - legjobb);
        foreach (var osztaly in TamogatottOsztalyok.Skip(1))
        {
            var tavolsag = Math.Abs(dpi - osztaly);
            if (tavolsag < legkisebbTavolsag)
            {
                legjobb = osztaly;
                legkisebbTavolsag = tavolsag;
            }
        }
        return legjobb;
    }


}

/// <summary>
/// Compares objects pairwise by index, so reordering counts as a change. Type, visibility and the
/// data-bearing fields must match. Position, size, font, alignment and module width may differ.
/// </summary>
internal static class CimkeSablonFelulirasiSzabaly
{
    internal static bool CsakElrendezesEsBetuformazas(CimkeSablon eredeti, CimkeSablon modositott)
    {
        if (eredeti.Objektumok.Count != modositott.Objektumok.Count)
            return false;

        for (var i = 0; i < eredeti.Objektumok.Count; i++)
        {
            var regi = eredeti.Objektumok[i];
            var uj = modositott.Objektumok[i];
            // Because the types match here, the default arm below is reached only by object types
            // not listed in the switch.
            if (regi.GetType() != uj.GetType() || regi.Lathato != uj.Lathato)
                return false;

            var azonosSemantika = regi switch
            {
                CimkeSzovegObjektum ro when uj is CimkeSzovegObjektum uo =>
                    ro.KotetlenAzonosito == uo.KotetlenAzonosito &&
                    ro.Adatforras == uo.Adatforras &&
                    string.Equals(ro.StatikusSzoveg, uo.StatikusSzoveg, StringComparison.Ordinal),
                CimkeVonalkodObjektum rv when uj is CimkeVonalkodObjektum uv =>
                    rv.Adatforras == uv.Adatforras,
                CimkeArBlokkObjektum rb when uj is CimkeArBlokkObjektum ub =>
                    rb.ArFormatum == ub.ArFormatum &&
                    string.Equals(rb.MertekegysegFormatum, ub.MertekegysegFormatum, StringComparison.Ordinal),
                _ => false
            };
            if (!azonosSemantika)
                return false;
        }
        return true;
    }
}
