/*
 * Draws label text with GDI into a caller-supplied 1 bpp top-down pixel buffer, without
 * antialiasing, and checks whether a font family is fit for that. RajzolSzoveget copies the buffer
 * into a DIB section and selects the requested font. It can build an "X---X" marker that fits the
 * field, then measures and vertically centres the text by the font's outline bounds, draws it
 * clipped to the field, and copies the bits back. The outline bounds come from TryBetuhatarok,
 * cached per upper-cased family and weight in betuhatarok, which is shared by all threads.
 * HasznalhatoBetutipus runs the face, glyph, pixel-bound and outline-bound checks at normal and
 * bold weight.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace LELTAR_WPF;

/// <summary>
/// A címkeszöveg GDI-vel, közvetlenül egy 1 bpp DIB-be kerül kirajzolásra,
/// élsimítás nélkül, a kért fonttal.
/// </summary>
internal static class CimkeGdiRaszter
{
    /// <summary>
    /// Usage value for CreateDIBSection, meaning the colour table holds literal RGB entries.
    /// </summary>
    private const uint DibRgbColors = 0;
    /// <summary>
    /// Background mode for SetBkMode, so glyph cells leave the existing pixels untouched.
    /// </summary>
    private const int Transparent = 1;
    /// <summary>
    /// Font quality for CreateFontW that keeps glyph edges free of grey pixels, which a 1 bpp
    /// target could not hold.
    /// </summary>
    private const uint NonAntialiasedQuality = 3;
    /// <summary>
    /// GDI weights for the normal and bold variants.
    /// </summary>
    private const int NormalWeight = 400;
    private const int BoldWeight = 700;
    /// <summary>
    /// Each of these letters, digits and Hungarian accented letters must have a real glyph in the
    /// font.
    /// </summary>
    private const string KotelezoAlfanumerikusKarakterek =
        "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789áéíóöőúüűÁÉÍÓÖŐÚÜŰ";
    // A szöveg függőleges határainak méréséhez használt karakterkészlet.
    internal const string CimkeSzovegKarakterkeszlet =
        "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZáéíóöőúüűÁÉÍÓÖŐÚÜŰ0123456789 !\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~§°ˇ˘˙´˝¨¸€¤÷×ßŁłĐđ<>";
    // Fontcsaládonként és vastagságonként tárolt vektoros betűhatárok.
    private static readonly ConcurrentDictionary<(string Csalad, CimkeFontVastagsag Vastagsag), (double Also, double Felso)> betuhatarok = new();

    /// <summary>
    /// Filled by GetTextExtentPoint32W with the text width and height in pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ColorsUsed;
        public uint ColorsImportant;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct RgbQuad
    {
        public byte Blue;
        public byte Green;
        public byte Red;
        public byte Reserved;

        public RgbQuad(byte red, byte green, byte blue)
        {
            Blue = blue;
            Green = green;
            Red = red;
            Reserved = 0;
        }
    }

    /// <summary>
    /// Header plus a two-entry colour table. Palette index 0 is black and index 1 is white, so a
    /// cleared bit is an inked pixel and a set bit is background.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public RgbQuad Black;
        public RgbQuad White;
    }

    /// <summary>
    /// A 16.16 fixed-point number; Value 1 with Fraction 0 is 1.0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Fixed
    {
        public ushort Fraction;
        public short Value;
    }

    /// <summary>
    /// Glyph black box size, and the position of its top-left corner relative to the glyph origin,
    /// with y counted upward.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GlyphMetrics
    {
        public uint BlackBoxX;
        public uint BlackBoxY;
        public int OriginX;
        public int OriginY;
        public short CellIncX;
        public short CellIncY;
    }

    /// <summary>
    /// The 2×2 transform for GetGlyphOutlineW; TryBetuhatarok passes the identity matrix.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Mat2
    {
        public Fixed M11;
        public Fixed M12;
        public Fixed M21;
        public Fixed M22;
    }

    [DllImport("gdi32.dll")]
    private static extern uint GetFontData(IntPtr dc, uint table, uint offset, [Out] byte[]? buffer, uint size);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetGlyphOutlineW(IntPtr dc, uint character, uint format,
        out GlyphMetrics metrics, uint size, IntPtr buffer, ref Mat2 matrix);

    [DllImport("gdi32.dll")]
    private static extern int GetTextCharset(IntPtr dc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetGlyphIndicesW(IntPtr dc, string text, int count,
        [Out] ushort[]? glyphs, uint flags);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextAlign(IntPtr dc, uint alignment);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfo pbmi, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outputPrecision,
        uint clipPrecision, uint quality, uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetTextFaceW(IntPtr hdc, int count, StringBuilder faceName);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(IntPtr hdc, string text, int count, out Size size);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool TextOutW(IntPtr hdc, int x, int y, string text, int count);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(IntPtr hdc, uint color);

    [DllImport("gdi32.dll")]
    private static extern int SaveDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool RestoreDC(IntPtr hdc, int savedDc);

    [DllImport("gdi32.dll")]
    private static extern int IntersectClipRect(IntPtr hdc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    /// <summary>
    /// Ellenőrzi, hogy a megadott nevű font telepítve van, tartalmazza a magyar
    /// kis- és nagybetűket és számjegyeket, és a kért magasságban normál és
    /// félkövér vastagságban is mérhető pixel- és vektoros határt ad.
    /// </summary>
    internal static bool HasznalhatoBetutipus(string csalad, int pixelMagassag = 22)
    {
        // An empty family or a non-positive height is rejected without touching GDI.
        if (string.IsNullOrWhiteSpace(csalad) || pixelMagassag < 1)
        {
            return false;
        }
        // A memory DC compatible with the screen is enough for selecting fonts and measuring.
        var dc = CreateCompatibleDC(IntPtr.Zero);
        if (dc == IntPtr.Zero)
        {
            return false;
        }
        try
        {
            // Normál és félkövér vastagságban is ellenőrizzük.
            foreach (var height in new[] { NormalWeight, BoldWeight })
            {
                // A negative height requests character (em) height in pixels; charset 1 is
                // DEFAULT_CHARSET.
                var font = CreateFontW(-pixelMagassag, 0, 0, 0, height, 0, 0, 0, 1, 0, 0, NonAntialiasedQuality, 0, csalad);
                if (font == IntPtr.Zero)
                {
                    return false;
                }
                var eredeti = SelectObject(dc, font);
                try
                {
                    // The first failing check returns false; the finally block still reselects the
                    // old font and frees this one.
                    if (!KertBetutipusVanKivalasztva(dc, csalad)
                        || !TamogatjaAMagyarAlfanumerikusKaraktereket(dc)
                        || !TryPixelHatarok(dc, pixelMagassag, out _)
                        || !TryBetuhatarok(dc, csalad, height == BoldWeight ? CimkeFontVastagsag.Felkover : CimkeFontVastagsag.Normal, out _))
                    {
                        return false;
                    }
                }
                finally
                {
                    if (eredeti != IntPtr.Zero)
                    {
                        SelectObject(dc, eredeti);
                    }
                    DeleteObject(font);
                }
            }
            return true;
        }
        finally
        {
            DeleteDC(dc);
        }
    }

    private static bool KertBetutipusVanKivalasztva(IntPtr dc, string csalad)
    {
        var tenyleges = new StringBuilder(256);
        // GDI may map a missing family to another face, so the face actually selected is compared
        // case-insensitively with the request.
        return GetTextFaceW(dc, tenyleges.Capacity, tenyleges) > 0
            && string.Equals(csalad, tenyleges.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TamogatjaAMagyarAlfanumerikusKaraktereket(IntPtr dc)
    {
        const int SymbolCharset = 2;
        const uint GgiUnicodeIndices = 1;
        const ushort MissingGlyph = 0xffff;

        var betukeszlet = GetTextCharset(dc);
        // Symbol-charset fonts and a result of -1 are refused outright.
        if (betukeszlet == SymbolCharset || betukeszlet == -1)
        {
            return false;
        }

        // Minden kötelező jelhez a kiválasztott font saját, helyettesítőmentes glifje kell.
        var glifek = new ushort[KotelezoAlfanumerikusKarakterek.Length];
        // The call must report an index for every character of the string; otherwise the font is
        // refused.
        var talaltGlifek = GetGlyphIndicesW(dc, KotelezoAlfanumerikusKarakterek,
            glifek.Length, glifek, GgiUnicodeIndices);
        if (talaltGlifek != (uint)glifek.Length)
        {
            return false;
        }
        // Index 0 and 0xffff both count as an absent glyph, so either one fails the check.
        return Array.TrueForAll(glifek, glif => glif != 0 && glif != MissingGlyph);
    }

    internal static string? RajzolSzoveget(
        byte[] pixelek,
        int kepWidth,
        int kepHeight,
        int stride,
        CimkeRenderObjektum objektum,
        string fontFamily,
        int fontPixelMagassag,
        CimkeFontVastagsag fontWeight,
        CimkeIgazitas igazitas,
        string? szoveg,
        bool kotetlenJeloles = false)
    {
        var dc = CreateCompatibleDC(IntPtr.Zero);
        if (dc == IntPtr.Zero)
        {
            return "A GDI rajzfelület nem hozható létre.";
        }
        var dib = IntPtr.Zero;
        var font = IntPtr.Zero;
        var eredetiFont = IntPtr.Zero;
        var eredetiBitmap = IntPtr.Zero;
        try
        {
            var bitmapInfo = new BitmapInfo
            {
                Header = new BitmapInfoHeader
                {
                    Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = kepWidth,
                    // Negatív magasság: felülről lefelé tárolt DIB, az első sor
                    // a pixelbájtok elején szerepel.
                    Height = -kepHeight,
                    Planes = 1,
                    BitCount = 1,
                },
                Black = new RgbQuad(0, 0, 0),
                White = new RgbQuad(255, 255, 255),
            };
            dib = CreateDIBSection(dc, ref bitmapInfo, DibRgbColors, out var bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
            {
                return "Az 1 bites GDI raszter nem hozható létre.";
            }
            // The caller's pixels are loaded first, so the text lands on top of existing content.
            // This copy writes all of pixelek into the DIB, so pixelek must be no longer than the
            // DIB.
            Marshal.Copy(pixelek, 0, bits, pixelek.Length);
            // Selecting the DIB makes it the drawing surface; the previous bitmap is kept so it
            // can be reselected before the DIB is deleted.
            eredetiBitmap = SelectObject(dc, dib);
            font = CreateFontW(
                -fontPixelMagassag, 0, 0, 0,
                fontWeight == CimkeFontVastagsag.Felkover ? BoldWeight : NormalWeight,
                0, 0, 0,
                1,
                0, 0, NonAntialiasedQuality, 0,
                fontFamily);
            if (font == IntPtr.Zero)
            {
                return "A kért font nem hozható létre.";
            }
            eredetiFont = SelectObject(dc, font);
            // A substituted face would give different widths and bounds, so drawing stops here
            // with a message.
            if (!KertBetutipusVanKivalasztva(dc, fontFamily))
            {
                return "A kért font nincs telepítve: " + fontFamily + ".";
            }
            // The dash count is found by binary search over 0 to the field width. kozep rounds up,
            // so also always advances and the loop ends. also ends as the largest count whose
            // measured width fits: if 40 dashes fit and 41 do not, the marker is X, 40 dashes, X.
            // If nothing fits, the marker is XX.
            if (kotetlenJeloles)
            {
                // A leghosszabb "X---X" jelölés, amely mérve még elfér a mező szélességében.
                var also = 0;
                var felso = Math.Max(0, objektum.Width);
                while (also < felso)
                {
                    var kozep = also + (felso - also + 1) / 2;
                    var jeloles = "X" + new string('-', kozep) + "X";
                    if (!GetTextExtentPoint32W(dc, jeloles, jeloles.Length, out var jelolesSzele))
                    {
                        return "A kötetlen mező jelölése nem mérhető meg.";
                    }
                    if (jelolesSzele.Width <= objektum.Width)
                    {
                        also = kozep;
                    }
                    else
                    {
                        felso = kozep - 1;
                    }
                }
                szoveg = "X" + new string('-', also) + "X";
            }
            // A null text is measured and drawn as an empty string.
            if (!GetTextExtentPoint32W(dc, szoveg ?? "", (szoveg ?? "").Length, out var meret))
            {
                return "A szöveg nem mérhető meg.";
            }
            if (!TryBetuhatarok(dc, fontFamily, fontWeight, out var hatar))
            {
                return "A címkeszöveg-karakterkészlet vektoros határa nem mérhető meg.";
            }
            // Bounds are em fractions, so multiplying by the pixel height gives the ink height.
            // For example, a 20 px font with bounds -0.75 and 0.25 needs 20 px of field height.
            var kivalasztottHatar = (double)fontPixelMagassag * (hatar.Felso - hatar.Also);
            var kivalasztottHatarPixelben = Math.Ceiling(kivalasztottHatar);
            // Overflow in either direction only sets the returned message; the text is still
            // drawn, clipped to the field.
            var szovegKilog =
                meret.Width > objektum.Width
                || kivalasztottHatarPixelben > objektum.Height;
            var hianyTxt = szovegKilog ? "A szöveg nem fér el a címkén." : null;
            // Too-wide product-name text starts at the left edge so its beginning stays visible;
            // all other text follows the alignment even when it overflows. For example, centred 60
            // px text in a 100 px field at X 10 starts at 30.
            int rajzX = meret.Width > objektum.Width
                && objektum is CimkeRenderSzovegObjektum { Adatforras: CimkeAdatforras.TermekNev }
                ? objektum.X
                : igazitas switch
                {
                    CimkeIgazitas.Bal => objektum.X,
                    CimkeIgazitas.Kozep => objektum.X + (objektum.Width - meret.Width) / 2,
                    CimkeIgazitas.Jobb => objektum.X + objektum.Width - meret.Width,
                    _ => objektum.X,
                };
            // A karakterkészlet vektoros felső és alsó határa a mező függőleges
            // közepére kerül; az alapvonal helyét egyetlen kerekítés adja.
            var szovegY = objektum.Y
                + (int)Math.Round((objektum.Height - fontPixelMagassag * (hatar.Also + hatar.Felso)) / 2d,
                    MidpointRounding.AwayFromZero);
            // Worked case for szovegY: field height 30, a 20 px font and bounds -0.75 and 0.25
            // give (30 + 10) / 2 = 20, so the baseline sits 20 px below Y and the ink spans Y+5 to
            // Y+25. RestoreDC later undoes the clip, background mode, colour and alignment set
            // below.
            var eredetiDc = SaveDC(dc);
            try
            {
                // Clipping to the field keeps overflowing text off neighbouring pixels.
                IntersectClipRect(dc, objektum.X, objektum.Y, objektum.X + objektum.Width, objektum.Y + objektum.Height);
                SetBkMode(dc, Transparent);
                // Colour 0 is black, which maps to palette index 0 and clears bits.
                SetTextColor(dc, 0);
                // TA_BASELINE igazítás.
                SetTextAlign(dc, 0x18);
                if (!TextOutW(dc, rajzX, szovegY, szoveg ?? "", (szoveg ?? "").Length))
                {
                    return "A szöveg GDI kirajzolása sikertelen.";
                }
                // GDI may batch drawing calls; flushing makes the bits hold the text before they
                // are copied back into pixelek.
                GdiFlush();
                Marshal.Copy(bits, pixelek, 0, pixelek.Length);
            }
            finally
            {
                if (eredetiDc != 0)
                {
                    RestoreDC(dc, eredetiDc);
                }
            }
            // null means success; a non-null value here is the does-not-fit message, returned
            // after drawing.
            return hianyTxt;
        }
        finally
        {
            // Font and bitmap are deselected before deletion, because a GDI object should not be
            // deleted while it is selected into a DC; the DC is freed last.
            if (eredetiFont != IntPtr.Zero)
            {
                SelectObject(dc, eredetiFont);
            }
            if (font != IntPtr.Zero)
            {
                DeleteObject(font);
            }
            if (eredetiBitmap != IntPtr.Zero)
            {
                SelectObject(dc, eredetiBitmap);
            }
            if (dib != IntPtr.Zero)
            {
                DeleteObject(dib);
            }
            DeleteDC(dc);
        }
    }

    private static bool TryBetuhatarok(
        IntPtr dc,
        string csalad,
        CimkeFontVastagsag vastagsag,
        out (double Also, double Felso) hatar)
    {
        const uint TableHead = 0x64616568; // "head"
        const uint GlyphFormat = 0x102; // GGO_NATIVE | GGO_UNHINTED
        // Upper-casing matches the case-insensitive face check, so family names differing only in
        // case share one cache entry.
        var kulcs = (csalad.ToUpperInvariant(), vastagsag);
        if (betuhatarok.TryGetValue(kulcs, out hatar))
        {
            return true;
        }
        hatar = default;
        var meretTartomany = new byte[2];
        // A head tábla unitsPerEm mezője.
        if (GetFontData(dc, TableHead, 0x12, meretTartomany, 2) != 2)
        {
            return false;
        }
        // unitsPerEm is stored big-endian in two bytes; values outside 16 to 16384 make the font
        // unusable here.
        var unitsPerEm = meretTartomany[0] << 8 | meretTartomany[1];
        if (unitsPerEm < 16 || unitsPerEm > 16384)
        {
            return false;
        }
        // A fontot em-méretben hozzuk létre, így a kontúrok font-egységben mérhetők.
        var dcFont = CreateFontW(
            -unitsPerEm, 0, 0, 0,
            vastagsag == CimkeFontVastagsag.Felkover ? BoldWeight : NormalWeight,
            0, 0, 0,
            1,
            0, 0, NonAntialiasedQuality, 0,
            csalad);
        if (dcFont == IntPtr.Zero)
        {
            return false;
        }
        // The em-sized font replaces the caller's font only for this measurement. finally
        // reselects the caller's font, so RajzolSzoveget then draws with its own font again.
        var eredetiFont = SelectObject(dc, dcFont);
        try
        {
            if (!KertBetutipusVanKivalasztva(dc, csalad))
            {
                return false;
            }
            // Identity transform, so outlines come back unscaled and unrotated.
            var egysegMatrix = new Mat2
            {
                M11 = new Fixed { Value = 1 },
                M22 = new Fixed { Value = 1 },
            };
            var also = double.PositiveInfinity;
            var felso = double.NegativeInfinity;
            foreach (var jel in CimkeSzovegKarakterkeszlet)
            {
                // With a zero-sized buffer, the call only reports the outline data size.
                // 0xffffffff is the GDI error value and fails the whole measurement.
                var vektorVege = GetGlyphOutlineW(dc, jel, GlyphFormat, out var mert, 0, IntPtr.Zero, ref egysegMatrix);
                if (vektorVege == 0xffffffffu)
                {
                    return false;
                }
                // Üres kontúrú karakter nem szól bele a határba.
                if (vektorVege == 0 || mert.BlackBoxY == 0)
                {
                    continue;
                }
                // OriginY is the black box top above the baseline, so -OriginY is the highest ink
                // point in y-down units and BlackBoxY - OriginY is the lowest. Example: OriginY
                // 1500, BlackBoxY 2000 and unitsPerEm 2048 give about -0.73 and 0.24.
                also = Math.Min(also, (double)(-mert.OriginY) / unitsPerEm);
                felso = Math.Max(felso, ((double)mert.BlackBoxY - mert.OriginY) / unitsPerEm);
            }
            if (!double.IsFinite(also) || !double.IsFinite(felso))
            {
                return false;
            }
            hatar = (also, felso);
            // TryAdd leaves an entry already stored by another thread in place.
            betuhatarok.TryAdd(kulcs, hatar);
            return true;
        }
        finally
        {
            if (eredetiFont != IntPtr.Zero)
            {
                SelectObject(dc, eredetiFont);
            }
            DeleteObject(dcFont);
        }
    }

    private static bool TryPixelHatarok(IntPtr dc, int meret, out (int Also, int Felso) hatar)
    {
        // Renders the whole character set in the currently selected font and finds the inked rows
        // relative to the baseline.
        if (!GetTextExtentPoint32W(dc, CimkeSzovegKarakterkeszlet, CimkeSzovegKarakterkeszlet.Length, out var kontur))
        {
            hatar = default;
            return false;
        }
        // The margin around the text is at least 16 px or twice the size, for example 44 px for
        // 22; checked arithmetic throws OverflowException instead of wrapping.
        var margo = Math.Max(16, checked(meret * 2));
        var kepSzelesseg = checked(kontur.Width + 2 * margo);
        var kepMagassag = checked(kontur.Height + 2 * margo);
        // DIB rows are padded to 4-byte multiples, so a 300 px wide image needs 40 bytes per row.
        var stride = checked((kepSzelesseg + 31) / 32 * 4);
        var pixelek = new byte[checked(stride * kepMagassag)];
        // All bits set gives an all-white start, because palette index 1 is white.
        Array.Fill(pixelek, (byte)0xff);
        var bitmapInfo = new BitmapInfo
        {
            Header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = kepSzelesseg,
                Height = -kepMagassag,
                Planes = 1,
                BitCount = 1,
            },
            Black = new RgbQuad(0, 0, 0),
            White = new RgbQuad(255, 255, 255),
        };
        // SaveDC captures the current bitmap and settings; RestoreDC in finally reselects them
        // before the DIB is deleted.
        var mentettDc = SaveDC(dc);
        if (mentettDc == 0)
        {
            hatar = default;
            return false;
        }
        var dib = IntPtr.Zero;
        try
        {
            dib = CreateDIBSection(dc, ref bitmapInfo, DibRgbColors, out var bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
            {
                hatar = default;
                return false;
            }
            SelectObject(dc, dib);
            Marshal.Copy(pixelek, 0, bits, pixelek.Length);
            SetBkMode(dc, Transparent);
            SetTextColor(dc, 0);
            // TA_BASELINE igazítás, ahogy a címkeszöveg kirajzolásánál.
            SetTextAlign(dc, 0x18);
            // The baseline is placed at row margo, so row offsets below are measured from the
            // baseline.
            if (!TextOutW(dc, margo, margo, CimkeSzovegKarakterkeszlet, CimkeSzovegKarakterkeszlet.Length) || !GdiFlush())
            {
                hatar = default;
                return false;
            }
            Marshal.Copy(bits, pixelek, 0, pixelek.Length);
            var also = int.MaxValue;
            var felso = int.MinValue;
            for (var ry = 0; ry < kepMagassag; ry++)
            {
                for (var rx = 0; rx < kepSzelesseg; rx++)
                {
                    // Bits are read most significant first within each byte. A set bit is white
                    // and skipped; the first black pixel marks the row as inked and ends the scan
                    // of that row.
                    if ((pixelek[ry * stride + rx / 8] & (1 << (7 - rx % 8))) != 0)
                    {
                        continue;
                    }
                    // also tracks the topmost inked row and felso one past the bottommost, both
                    // relative to the baseline.
                    also = Math.Min(also, ry - margo);
                    felso = Math.Max(felso, ry - margo + 1);
                    break;
                }
            }
            hatar = (also, felso);
            // Ink on the first or last image row may be cut off by the edge, so that case fails,
            // as does no ink at all.
            return also != int.MaxValue && also != -margo && felso != kepMagassag - margo;
        }
        finally
        {
            RestoreDC(dc, mentettDc);
            if (dib != IntPtr.Zero)
            {
                DeleteObject(dib);
            }
        }
    }
}
