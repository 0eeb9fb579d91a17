/*
 * Turns a label render plan into a 1-bit-per-pixel bitmap whose rows are padded to 32-bit
 * boundaries. Keszit starts from an all-white buffer and walks the plan's objects in list order.
 * It draws barcodes itself as solid bars and passes text and price blocks to CimkeGdiRaszter. All
 * drawing shares one pixel buffer and one stride. A failure in one object is stored as a
 * CimkeRenderHiba and does not stop the others, and each barcode that is placed records its quiet
 * zone with the image.
 */
using System.Collections.ObjectModel;

namespace LELTAR_WPF;

internal static class CimkeRaszterRenderer
{
    internal static CimkeRenderEredmeny Keszit(CimkeRenderTerv terv, CimkeTermekAdatok adat)
    {
        ArgumentNullException.ThrowIfNull(terv);
        ArgumentNullException.ThrowIfNull(adat);
        // Row length in bytes, with the bit width rounded up to a multiple of 32. For example,
        // width 100 gives (131 / 32) * 4 = 16 bytes, or 128 bits. If this size or the buffer size
        // overflows, checked throws OverflowException, which nothing here catches.
        var stride = checked(((terv.Szelesseg + 31) / 32) * 4);
        var pixelek = new byte[checked(stride * terv.Magassag)];
        // Every bit starts as 1, which is white here, because FeketeTeglalap makes a pixel black
        // by clearing its bit.
        Array.Fill(pixelek, (byte)255);
        var hibak = new List<CimkeRenderHiba>();
        var quietZone = new List<CimkeQuietZone>();
        foreach (var objektum in terv.Objektumok)
        {
            // A hidden object adds no pixels, no error and no quiet zone.
            if (!objektum.Lathato)
                continue;
            if (objektum is CimkeRenderVonalkodObjektum vonalkod)
            {
                RajzolVonalkodot(
                    pixelek,
                    stride,
                    terv,
                    vonalkod,
                    adat,
                    hibak,
                    quietZone);
            }
            else if (objektum is CimkeRenderSzovegObjektum szoveg)
            {
                // Text objects resolve their content from the data source, the static text and the
                // unbound identifier, always with the Ar price format.
                var megjelenitendoSzoveg = CimkeAdatFeloldo.Felold(
                    szoveg.Adatforras,
                    szoveg.StatikusSzoveg,
                    CimkeArFormatum.Ar,
                    adat,
                    szoveg.KotetlenAzonosito);
                RajzolSzoveget(
                    pixelek,
                    stride,
                    terv,
                    szoveg,
                    szoveg.FontFamily,
                    szoveg.FontPixelMagassag,
                    szoveg.FontWeight,
                    szoveg.Igazitas,
                    megjelenitendoSzoveg,
                    hibak);
            }
            else if (objektum is CimkeRenderArBlokkObjektum arBlokk)
            {
                // Price blocks build their text from their own price format and unit format, not
                // from a data source.
                RajzolSzoveget(
                    pixelek,
                    stride,
                    terv,
                    arBlokk,
                    arBlokk.FontFamily,
                    arBlokk.FontPixelMagassag,
                    arBlokk.FontWeight,
                    arBlokk.Igazitas,
                    CimkeAdatFeloldo.Felold(arBlokk.ArFormatum, arBlokk.MertekegysegFormatum, adat),
                    hibak);
            }
        }
        // The image size is the safe rectangle's width and height, not the full label size.
        return new CimkeRenderEredmeny(
            new CimkeRaszterKep(
                terv.Szelesseg,
                terv.Magassag,
                terv.RaszterOsztalyDpi,
                pixelek,
                quietZone),
            new ReadOnlyCollection<CimkeRenderHiba>(hibak));
    }

    private static void RajzolSzoveget(
        byte[] pixelek,
        int stride,
        CimkeRenderTerv terv,
        CimkeRenderObjektum objektum,
        string fontFamily,
        int fontPixelMagassag,
        CimkeFontVastagsag fontWeight,
        CimkeIgazitas igazitas,
        string szoveg,
        ICollection<CimkeRenderHiba> hibak)
    {
        // A non-null return value is an error message, and it is stored against the object.
        var hiba = CimkeGdiRaszter.RajzolSzoveget(
            pixelek,
            terv.Szelesseg,
            terv.Magassag,
            stride,
            objektum,
            fontFamily,
            fontPixelMagassag,
            fontWeight,
            igazitas,
            szoveg,
            false);
        if (hiba != null)
            hibak.Add(new CimkeRenderHiba(objektum, hiba));
    }

    private static void RajzolVonalkodot(
        byte[] pixelek,
        int stride,
        CimkeRenderTerv terv,
        CimkeRenderVonalkodObjektum objektum,
        CimkeTermekAdatok adat,
        ICollection<CimkeRenderHiba> hibak,
        ICollection<CimkeQuietZone> quietZone)
    {
        try
        {
            // The barcode is encoded as Code 128C from the resolved data source, with no static
            // fallback text.
            var minta = CimkeCode128C.Kodol(CimkeAdatFeloldo.Felold(
                objektum.Adatforras,
                "",
                CimkeArFormatum.Ar,
                adat));
            // The bounds check below treats this width as including both quiet zones. The bars
            // start after the left zone, and only the right zone may run past the raster edge.
            var active = CimkeVonalkodGeometria.SzuksegesSzelesseg(minta, objektum.PxPerModule);
            if (active > objektum.Width)
                throw new InvalidOperationException("A vonalkód nem fér el a kijelölt téglalapban.");
            var hely = objektum.Width - active;
            // Example: Width 300 and active 250 leave 50 spare pixels, so Kozep shifts by 25, Jobb
            // by 50, and anything else by 0.
            var x = objektum.X + objektum.Igazitas switch
            {
                CimkeIgazitas.Kozep => hely / 2,
                CimkeIgazitas.Jobb => hely,
                _ => 0
            };
            var activeX = x + minta.BalQuietZoneModulok * objektum.PxPerModule;
            var balQuiet = checked(minta.BalQuietZoneModulok * objektum.PxPerModule);
            var jobbQuiet = checked(minta.JobbQuietZoneModulok * objektum.PxPerModule);
            // The left quiet zone may be clipped and the right one may run over the edge, but the
            // black bars and the full height must lie inside the raster. The long casts keep these
            // sums from overflowing.
            if (activeX < 0 ||
                (long)x + active - jobbQuiet > terv.Szelesseg ||
                objektum.Y < 0 ||
                (long)objektum.Y + objektum.Height > terv.Magassag)
            {
                throw new InvalidOperationException("A vonalkód fekete vonalai kilógnak a nyomtatható raszterből.");
            }

            // The quiet zone is recorded only after both checks have passed, so a rejected barcode
            // leaves no entry.
            quietZone.Add(new CimkeQuietZone(
                x,
                objektum.Y,
                active,
                objektum.Height,
                balQuiet,
                jobbQuiet));
            // Elements alternate starting with a black bar. The flag is not reset between symbols,
            // so the alternation runs on across symbol boundaries.
            var fekete = true;
            foreach (var szimbolum in minta.Szimbolumok)
            {
                foreach (var elemModul in szimbolum.ElemSzelessegek)
                {
                    var width = elemModul * objektum.PxPerModule;
                    if (fekete)
                    {
                        FeketeTeglalap(
                            pixelek,
                            stride,
                            terv.Szelesseg,
                            terv.Magassag,
                            activeX,
                            objektum.Y,
                            width,
                            objektum.Height);
                    }

                    activeX += width;
                    fekete = !fekete;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            hibak.Add(new CimkeRenderHiba(objektum, ex.Message));
        }
    }

    /// <summary>
    /// Clears the bits of a rectangle that is first clipped to the image. Within each byte the most
    /// significant bit is the leftmost pixel: x = 10 maps to byte 1 of the row with mask 0x80
    /// &gt;&gt; 2 = 0x20.
    /// </summary>
    private static void FeketeTeglalap(
        byte[] pixelek,
        int stride,
        int kepWidth,
        int kepHeight,
        int x,
        int y,
        int width,
        int height)
    {
        var y0 = Math.Max(0, y);
        var y1 = Math.Min(kepHeight, y + height);
        var x0 = Math.Max(0, x);
        var x1 = Math.Min(kepWidth, x + width);
        for (var yy = y0; yy < y1; yy++)
        {
            for (var xx = x0; xx < x1; xx++)
            {
                var byteIndex = (yy * stride) + (xx / 8);
                var bitMask = (byte)(0x80 >> (xx % 8));
                pixelek[byteIndex] = (byte)(pixelek[byteIndex] & ~bitMask);
            }
        }
    }
}
