/*
 * Turns a label template, laid out at a reference raster density, into a render plan at one of the
 * supported target densities. Szarmaztat checks the template and its objects, then scales the safe
 * rectangle and the full raster size. It builds one render object per template object, either by
 * scaling its rectangle or, in banded layout, by sharing the safe area's height among the visible
 * objects. SzarmaztatObjektum picks font pixel heights and barcode module sizes by object type,
 * and every coordinate goes through SkalaPont's rounding. KilogABiztonsagosTeruletrol separately
 * reports whether an object sticks out of the safe area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LELTAR_WPF
{
    internal static class CimkeSablonSzarmaztato
    {
        /// <summary>
        /// Raster densities in DPI accepted both as the target and as the template's reference; any
        /// other value makes Szarmaztat throw.
        /// </summary>
        private static readonly int[] TamogatottRaszterOsztalyok = { 200, 300, 600 };

        internal static CimkeRenderTerv Szarmaztat(
            CimkeSablon sablon,
            int celRaszterOsztalyDpi,
            bool szabadGeometria = false)
        {
            ArgumentNullException.ThrowIfNull(sablon);
            if (!Tamogatott(celRaszterOsztalyDpi))
            {
                throw new ArgumentOutOfRangeException(nameof(celRaszterOsztalyDpi));
            }

            // The reference density must itself be supported and must equal the canonical raster's
            // density, because all scaling divides by it.
            if (!Tamogatott(sablon.ReferenciaRaszterOsztalyDpi) ||
                sablon.KanonikusRaszter == null ||
                sablon.KanonikusRaszter.RaszterOsztalyDpi != sablon.ReferenciaRaszterOsztalyDpi)
            {
                throw new InvalidOperationException("A sablon referencia-rasztere érvénytelen.");
            }

            CimkeTeglalap safe = sablon.KanonikusRaszter.BiztonsagosTeglalap;
            ValidalTeglalap(safe, "A biztonságos téglalap érvénytelen.");
            ValidalObjektumKorlatozasok(sablon.Objektumok);
            CimkeTeglalap cel = SkalaTeglalap(safe, sablon.ReferenciaRaszterOsztalyDpi, celRaszterOsztalyDpi);
            List<CimkeRenderObjektum> objektumok = new();

            // Every object is checked before any is derived, so one bad object fails the whole
            // plan and no partial result is returned.
            foreach (CimkeObjektum objektum in sablon.Objektumok)
            {
                ValidalObjektum(objektum);
            }

            // Banding applies only when the template asks for it and the caller has not requested
            // free geometry; hidden objects never get a band.
            bool savos = !szabadGeometria && sablon.Elrendezes == CimkeElrendezes.Savos;
            int lathatoSavok = savos
                ? System.Linq.Enumerable.Count(sablon.Objektumok, o => o.Lathato)
                : 0;
            decimal lathatoMagassagOsszeg = savos
                ? sablon.Objektumok.Where(o => o.Lathato).Sum(o => (decimal)o.Height)
                : 0m;
            // Each visible band gets at least one pixel, so the target height must be at least the
            // number of visible objects.
            if (lathatoSavok > cel.Height)
            {
                throw new InvalidOperationException(
                    "A látható objektumok sávjai nem férnek el a címkén.");
            }
            int savAlso = 0;
            int savBevitel = 0;
            decimal lathatoSavOsszeg = 0m;
            foreach (CimkeObjektum objektum in sablon.Objektumok)
            {
                if (savos && objektum.Lathato)
                {
                    lathatoSavOsszeg += objektum.Height;
                    // A band's bottom edge is its 1-based index plus the leftover height (target
                    // height minus band count) shared out by cumulative template height and
                    // truncated, so the last band ends exactly at the target height. Example:
                    // target height 100 and visible heights 30 and 10 give a first bottom of 1 +
                    // (98*30/40 = 73.5 → 73) = 74 and a second of 2 + 98 = 100, so the bands are
                    // 74 and 26 pixels. The divisor is positive because every height was
                    // validated.
                    int savTeteje = ++savBevitel + (int)((cel.Height - lathatoSavok) * lathatoSavOsszeg / lathatoMagassagOsszeg);
                    objektumok.Add(SzarmaztatObjektum(
                        objektum,
                        new CimkeTeglalap(0, savAlso, cel.Width, savTeteje - savAlso),
                        sablon.ReferenciaRaszterOsztalyDpi,
                        celRaszterOsztalyDpi,
                        savos: true));
                    savAlso = savTeteje;
                    continue;
                }

                // Non-banded objects, and hidden ones in banded layout, keep their template
                // geometry scaled to the target density.
                CimkeTeglalap teglalap = SkalaTeglalap(
                    new CimkeTeglalap(objektum.X, objektum.Y, objektum.Width, objektum.Height),
                    sablon.ReferenciaRaszterOsztalyDpi,
                    celRaszterOsztalyDpi);
                objektumok.Add(SzarmaztatObjektum(
                    objektum,
                    teglalap,
                    sablon.ReferenciaRaszterOsztalyDpi,
                    celRaszterOsztalyDpi));
            }

            // Full raster width and height are scaled as single points, independently of the safe
            // rectangle.
            return new CimkeRenderTerv(
                celRaszterOsztalyDpi,
                SkalaPont(
                    sablon.KanonikusRaszter.TeljesSzelessegPont,
                    sablon.ReferenciaRaszterOsztalyDpi,
                    celRaszterOsztalyDpi),
                SkalaPont(
                    sablon.KanonikusRaszter.TeljesMagassagPont,
                    sablon.ReferenciaRaszterOsztalyDpi,
                    celRaszterOsztalyDpi),
                cel,
                new ReadOnlyCollection<CimkeRenderObjektum>(objektumok));
        }

        private static CimkeRenderObjektum SzarmaztatObjektum(
            CimkeObjektum objektum,
            CimkeTeglalap teglalap,
            int referenciaDpi,
            int celDpi,
            bool savos = false)
        {
            // Text and price-block objects are handled alike: each gets its point size converted
            // to target pixels.
            if (objektum is CimkeSzovegObjektum szoveg)
            {
                return new CimkeRenderSzovegObjektum(
                    teglalap,
                    szoveg,
                    FontPixelMagassag(szoveg.FontSizePt, celDpi),
                    savos);
            }

            if (objektum is CimkeArBlokkObjektum arBlokk)
            {
                return new CimkeRenderArBlokkObjektum(
                    teglalap,
                    arBlokk,
                    FontPixelMagassag(arBlokk.FontSizePt, celDpi),
                    savos);
            }

            if (objektum is CimkeVonalkodObjektum vonalkod)
            {
                // Largest whole module width at which all 110 modules fit in the scaled width,
                // never below 1; banded barcodes use it directly.
                int fixSav = Math.Max(1, teglalap.Width / 110);
                if (savos)
                {
                    return new CimkeRenderVonalkodObjektum(
                        teglalap,
                        vonalkod,
                        fixSav,
                        savos: true);
                }

                // Outside bands, the module size is the integer nearest the scaled template module
                // size, capped by that fit.
                int legjobb = LegjobbModulmeret(vonalkod.PxPerModule, referenciaDpi, celDpi, fixSav);
                int teljesSzelesseg = checked(110 * legjobb);
                // When both the template width and the scaled width hold 110 modules, the render
                // width becomes exactly 110 target modules. For a negative X, the point 10 modules
                // into the barcode is scaled, and the left edge is placed 10 target modules before
                // it. Example: X -20 with 2 px per module, 200 to 300 DPI: -20 + 20 = 0 scales to
                // 0, and with a module size of 3 the edge is -30.
                CimkeTeglalap renderTeglalap = objektum.Width >= 110 && teglalap.Width >= 110
                    ? new CimkeTeglalap(
                        objektum.X < 0
                            ? SkalaPont(checked(objektum.X + 10 * vonalkod.PxPerModule), referenciaDpi, celDpi) - 10 * legjobb
                            : teglalap.X,
                        teglalap.Y,
                        teljesSzelesseg,
                        teglalap.Height)
                    : teglalap;
                return new CimkeRenderVonalkodObjektum(
                    renderTeglalap,
                    vonalkod,
                    legjobb,
                    savos: false);
            }

            throw new InvalidOperationException("Ismeretlen címkeobjektum-típus.");
        }

        private static int LegjobbModulmeret(
            int kanonikusPxPerModule,
            int referenciaDpi,
            int celDpi,
            int maxFit)
        {
            if (kanonikusPxPerModule <= 0)
            {
                throw new InvalidOperationException("A kanonikus vonalkód modulmérete nem pozitív.");
            }

            // The strict comparison keeps the smaller candidate on ties: 3 px at 200 DPI scaled to
            // 300 DPI gives an ideal of 4.5, and 4 wins over 5 when maxFit allows both. With
            // maxFit below 2 the result is 1.
            decimal ideal = kanonikusPxPerModule * (decimal)celDpi / referenciaDpi;
            int legjobb = 1;
            decimal legkisebbHiba = Math.Abs(ideal - 1m);
            for (int jelolt = 2; jelolt <= maxFit; jelolt++)
            {
                decimal hiba = Math.Abs(ideal - jelolt);
                if (hiba < legkisebbHiba)
                {
                    legjobb = jelolt;
                    legkisebbHiba = hiba;
                }
            }
            return legjobb;
        }

        private static int FontPixelMagassag(decimal fontSizePt, int celDpi)
        {
            if (fontSizePt <= 0m)
            {
                throw new InvalidOperationException("A betűméret nem pozitív.");
            }

            // A point is 1/72 inch, so pixel height is points times DPI over 72, rounded half away
            // from zero: 10 pt at 300 DPI is 41.67, giving 42.
            return decimal.ToInt32(decimal.Round(
                fontSizePt * celDpi / 72m,
                0,
                MidpointRounding.AwayFromZero));
        }

        internal static CimkeTeglalap SkalaTeglalap(
            CimkeTeglalap forras,
            int referenciaDpi,
            int celDpi)
        {
            // Edges are scaled instead of sizes, so rectangles that touch in the template still
            // touch after rounding. Example: X 1 and width 1 from 200 to 300 DPI give a left of
            // 1.5, rounded to 2, a right of 3 and a width of 1.
            int bal = SkalaPont(forras.X, referenciaDpi, celDpi);
            int teteje = SkalaPont(forras.Y, referenciaDpi, celDpi);
            int jobb = SkalaPont(forras.Jobb, referenciaDpi, celDpi);
            int also = SkalaPont(forras.Also, referenciaDpi, celDpi);
            return new CimkeTeglalap(bal, teteje, jobb - bal, also - teteje);
        }

        private static int SkalaPont(int pont, int referenciaDpi, int celDpi)
        {
            // decimal keeps the division free of binary fraction error; decimal.ToInt32 throws
            // OverflowException if the scaled value leaves the int range.
            return decimal.ToInt32(decimal.Round(
                (decimal)pont * celDpi / referenciaDpi,
                0,
                MidpointRounding.AwayFromZero));
        }

        private static void ValidalObjektum(CimkeObjektum objektum)
        {
            if (objektum == null)
            {
                throw new InvalidOperationException("A címkeobjektum nem lehet null.");
            }

            ValidalTeglalap(
                new CimkeTeglalap(objektum.X, objektum.Y, objektum.Width, objektum.Height),
                "A címkeobjektum mérete érvénytelen.");
        }

        internal static bool KilogABiztonsagosTeruletrol(CimkeObjektum objektum, CimkeTeglalap safe)
        {
            // A null object or null safe rectangle counts as not sticking out.
            if (objektum == null || safe == null)
            {
                return false;
            }

            // Barcodes are measured as 110 modules wide, with the quiet zone allowed to extend
            // past either side of the safe area; long arithmetic keeps the products from
            // overflowing.
            if (objektum is CimkeVonalkodObjektum vonalkod && vonalkod.PxPerModule > 0)
            {
                long quietZonePx = CimkeCode128C.QuietZoneModulok * (long)vonalkod.PxPerModule;
                return objektum.X + quietZonePx < 0L ||
                       objektum.Y < 0 ||
                       objektum.X + 110L * vonalkod.PxPerModule - quietZonePx > safe.Width ||
                       objektum.Y + (long)objektum.Height > safe.Height;
            }

            // Other objects must lie entirely within 0..Width and 0..Height of the safe area,
            // whose own X and Y are not used.
            return objektum.X < 0 ||
                   objektum.Y < 0 ||
                   objektum.X + objektum.Width > safe.Width ||
                   objektum.Y + objektum.Height > safe.Height;
        }

        private static void ValidalObjektumKorlatozasok(IReadOnlyCollection<CimkeObjektum> objektumok)
        {
            // Only the list's presence is checked here; the individual items are validated by
            // ValidalObjektum.
            if (objektumok == null)
            {
                throw new InvalidOperationException("A címkesablon objektumlistája hiányzik.");
            }
        }

        private static void ValidalTeglalap(CimkeTeglalap teglalap, string hibauzenet)
        {
            // Rejects a null rectangle and any rectangle with zero or negative width or height.
            if (teglalap == null || teglalap.Width <= 0 || teglalap.Height <= 0)
            {
                throw new InvalidOperationException(hibauzenet);
            }
        }

        private static bool Tamogatott(int dpi)
        {
            return Array.IndexOf(TamogatottRaszterOsztalyok, dpi) >= 0;
        }
    }
}
