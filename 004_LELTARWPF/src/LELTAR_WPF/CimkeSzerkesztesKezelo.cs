/*
 * Turns drags in the label editor into model-space changes: moving a rectangle, resizing it from a
 * handle, centring it, and snapping a barcode's width to a whole number of pixels per module.
 * Screen deltas are divided by the zoom and rounded away from zero. The results are then clamped
 * to the safe area, whose horizontal limits are widened by the quiet zone and can be narrowed by
 * quietZoneHatar. A rectangle that already lies outside a limit is never pushed back; it is only
 * kept from moving further out. MeretezVonalkodot writes its result into the barcode object, while
 * the other methods return new rectangles.
 */
using System.Collections.Generic;

namespace LELTAR_WPF;

// A zoom a képernyő-pixeleket modell-pixelre alakítja át.
internal static class CimkeSzerkesztesKezelo
{
    internal static CimkeTeglalap Mozgat(CimkeTeglalap teglalap, int kepernyoDeltaX, int kepernyoDeltaY, int zoom,
        CimkeTeglalap safe, int quietZone = 0, (int Min, int Max)? quietZoneHatar = null)
    {
        ArgumentNullException.ThrowIfNull(teglalap);
        ArgumentNullException.ThrowIfNull(safe);
        // Zoom 0 returns the rectangle unchanged before validation, while a negative zoom still
        // throws.
        if (zoom == 0)
        {
            return teglalap;
        }

        Validal(teglalap, safe, zoom);
        int deltaX = ModellDelta(kepernyoDeltaX, zoom);
        int deltaY = ModellDelta(kepernyoDeltaY, zoom);
        // The horizontal range runs from max(-quietZone, Min) to min(safe.Width + quietZone, Max)
        // minus the width, each end widened to include the current X. Example: zoom 2, quietZone
        // 10, no quietZoneHatar, safe width 200, X 5, width 50 and a 15 px drag give a delta of 8
        // (7.5 rounded away from zero), a range of -10..160 and a new X of 13.
        int x = Math.Clamp(teglalap.X + deltaX, Math.Min(Math.Max(-quietZone, quietZoneHatar?.Min ?? -quietZone), teglalap.X),
            Math.Max(Math.Min(safe.Width + quietZone, quietZoneHatar?.Max ?? safe.Width + quietZone) - teglalap.Width, teglalap.X));
        // There is no quiet zone vertically: the top stays at 0 or below the current Y, and the
        // bottom stays within safe.Height.
        int y = Math.Clamp(teglalap.Y + deltaY, Math.Min(0, teglalap.Y), Math.Max(safe.Height - teglalap.Height, teglalap.Y));
        return new CimkeTeglalap(x, y, teglalap.Width, teglalap.Height);
    }

    internal static CimkeTeglalap KozepreIgazit(CimkeTeglalap teglalap, CimkeTeglalap safe)
    {
        ArgumentNullException.ThrowIfNull(teglalap);
        ArgumentNullException.ThrowIfNull(safe);
        if (teglalap.Width <= 0 || teglalap.Height <= 0 || safe.Width <= 0 || safe.Height <= 0)
        {
            throw new InvalidOperationException("A téglalap nem érvényes a biztonságos területen.");
        }

        // Integer division rounds toward zero, and a rectangle wider than the safe area gets a
        // negative offset; for example, width 120 in a width of 100 gives X -10.
        return new CimkeTeglalap((safe.Width - teglalap.Width) / 2, (safe.Height - teglalap.Height) / 2,
            teglalap.Width, teglalap.Height);
    }

    internal static CimkeTeglalap Meretez(CimkeTeglalap teglalap, CimkeAtmeretezoFogantyu fogantyu,
        int kepernyoDeltaX, int kepernyoDeltaY, int zoom, CimkeTeglalap safe,
        int quietZone = 0, (int Min, int Max)? quietZoneHatar = null)
    {
        ArgumentNullException.ThrowIfNull(teglalap);
        ArgumentNullException.ThrowIfNull(safe);
        if (zoom == 0)
        {
            return teglalap;
        }

        Validal(teglalap, safe, zoom);
        int x = teglalap.X;
        int y = teglalap.Y;
        int jobb = teglalap.Jobb;
        int also = teglalap.Also;
        int deltaX = ModellDelta(kepernyoDeltaX, zoom);
        int deltaY = ModellDelta(kepernyoDeltaY, zoom);
        // A side moves only if the handle touches it, and corner handles move two sides. Clamping
        // the left edge to jobb - 1 and the right edge to x + 1 keeps the width and height at
        // least 1.
        if (BalOldali(fogantyu))
        {
            x = Math.Clamp(x + deltaX, Math.Min(Math.Max(-quietZone, quietZoneHatar?.Min ?? -quietZone), x), jobb - 1);
        }
        if (JobbOldali(fogantyu))
        {
            // Uses the x already moved above, so a corner handle resizes against the new left
            // edge.
            jobb = Math.Clamp(jobb + deltaX, x + 1, Math.Max(Math.Min(safe.Width + quietZone, quietZoneHatar?.Max ?? safe.Width + quietZone), jobb));
        }
        if (FelsoOldali(fogantyu))
        {
            y = Math.Clamp(y + deltaY, Math.Min(0, y), also - 1);
        }
        if (AlsoOldali(fogantyu))
        {
            // The bottom bound is safe.Height with no quiet zone, as in Mozgat.
            also = Math.Clamp(also + deltaY, y + 1, Math.Max(safe.Height, also));
        }

        return new CimkeTeglalap(x, y, jobb - x, also - y);
    }

    /// <summary>
    /// Picks the whole number of pixels per module whose total width is nearest the requested
    /// width, from 1 up to the most that fit between the barcode's X and the safe area's right
    /// edge; on a tie the smaller value is kept. Example: 100 modules, a requested 260 model px and
    /// room for 4 per module give differences of 160, 60, 40 and 140, so 3 px per module and a
    /// width of 300 are chosen.
    /// </summary>
    internal static CimkeVonalkodMeretezes MeretezVonalkodot(CimkeVonalkodObjektum vonalkod, int kertKepernyoSzelesseg,
        int zoom, CimkeCode128Minta minta, CimkeTeglalap safe)
    {
        ArgumentNullException.ThrowIfNull(vonalkod);
        ArgumentNullException.ThrowIfNull(minta);
        if (zoom <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(zoom));
        }

        // Only the barcode's X is used here, so the quiet zone adds no room.
        int rendelkezesreAlloWidth = safe.Width - vonalkod.X;
        int legnagyobbPxPerModul = CimkeVonalkodGeometria.LegnagyobbBeleferoPxPerModule(minta, rendelkezesreAlloWidth);
        if (legnagyobbPxPerModul < 1)
        {
            throw new InvalidOperationException("A vonalkód nem fér el a biztonságos területen.");
        }

        int kertWidth = Math.Max(1, ModellDelta(kertKepernyoSzelesseg, zoom));
        int legjobbPx = 1;
        int legjobbElteres = Math.Abs(minta.TeljesModulhossz - kertWidth);
        for (int pxKeres = 2; pxKeres <= legnagyobbPxPerModul; pxKeres++)
        {
            int elteres = Math.Abs(minta.TeljesModulhossz * pxKeres - kertWidth);
            if (elteres < legjobbElteres)
            {
                legjobbPx = pxKeres;
                legjobbElteres = elteres;
            }
        }

        int width = checked(minta.TeljesModulhossz * legjobbPx);
        // The result is written into the barcode object as well as returned.
        vonalkod.Width = width;
        vonalkod.PxPerModule = legjobbPx;
        return new CimkeVonalkodMeretezes(width, legjobbPx);
    }

    /// <summary>
    /// Returns an empty list for every non-null template.
    /// </summary>
    internal static IReadOnlyList<string> EllenorizObjektumKorlatozasokat(CimkeSablon sablon)
    {
        ArgumentNullException.ThrowIfNull(sablon);
        return Array.Empty<string>();
    }

    /// <summary>
    /// Decimal keeps the division exact before rounding, and AwayFromZero turns 7.5 into 8 and -7.5
    /// into -8, so drags in either direction behave the same. Example: 3 screen px at zoom 2 is
    /// 1.5, which becomes 2.
    /// </summary>
    private static int ModellDelta(int kepernyoDelta, int zoom)
    {
        return decimal.ToInt32(decimal.Round(kepernyoDelta / (decimal)zoom, 0,
            MidpointRounding.AwayFromZero));
    }

    private static void Validal(CimkeTeglalap teglalap, CimkeTeglalap safe, int zoom)
    {
        ArgumentNullException.ThrowIfNull(teglalap);
        ArgumentNullException.ThrowIfNull(safe);
        if (zoom <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(zoom));
        }

        if (teglalap.Width <= 0 || teglalap.Height <= 0 ||
            safe.Width <= 0 || safe.Height <= 0)
        {
            throw new InvalidOperationException("A téglalap nem érvényes a biztonságos területen.");
        }
    }

    private static bool BalOldali(CimkeAtmeretezoFogantyu fogantyu) => fogantyu is CimkeAtmeretezoFogantyu.BalFelso or CimkeAtmeretezoFogantyu.Bal or CimkeAtmeretezoFogantyu.BalAlso;
    private static bool JobbOldali(CimkeAtmeretezoFogantyu fogantyu) => fogantyu is CimkeAtmeretezoFogantyu.JobbFelso or CimkeAtmeretezoFogantyu.Jobb or CimkeAtmeretezoFogantyu.JobbAlso;
    private static bool FelsoOldali(CimkeAtmeretezoFogantyu fogantyu) => fogantyu is CimkeAtmeretezoFogantyu.BalFelso or CimkeAtmeretezoFogantyu.Felso or CimkeAtmeretezoFogantyu.JobbFelso;
    private static bool AlsoOldali(CimkeAtmeretezoFogantyu fogantyu) => fogantyu is CimkeAtmeretezoFogantyu.BalAlso or CimkeAtmeretezoFogantyu.Also or CimkeAtmeretezoFogantyu.JobbAlso;
}
