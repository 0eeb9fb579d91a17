/*
 * Prints single label pages on a Windows printer through the print spooler and GDI, and holds the
 * 1-bit raster image that gets sent. The WindowsMunkamenet constructor reads the driver's DEVMODE
 * and round-trips it through a PrintTicket so the requested label size is written into it. It then
 * forces portrait orientation, 100% scale and one copy, validates the result with the driver and
 * creates the device context. After that, NyomtatRajzolo wraps one drawing callback in a
 * StartDoc/StartPage/EndPage/EndDoc sequence. Nyomtat uses it to push a CimkeRaszterKep bitmap,
 * and NyomtatDriverTeruletKeretet uses it to draw a calibration frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LELTAR_WPF;

sealed class CimkeNyomtatoPlatform : ICimkeNyomtatoPlatform
{
    /// <summary>
    /// Standard GDI raster operations passed to PatBlt: the first fills the rectangle with black,
    /// the second with white.
    /// </summary>
    private const uint BlackRop = 0x00000042;
    private const uint WhiteRop = 0x00FF0062;
    /// <summary>
    /// Bit flags of DEVMODE's Fields member; a DEVMODE field is only honoured by the driver when
    /// its flag is set.
    /// </summary>
    private const uint DmOrientation = 0x00000001;
    private const uint DmPaperSize = 0x00000002;
    private const uint DmPaperLength = 0x00000004;
    private const uint DmPaperWidth = 0x00000008;
    private const uint DmScale = 0x00000010;
    private const uint DmCopies = 0x00000100;
    private const uint DmForm = 0x00010000;

    /// <summary>
    /// BITMAPINFO with a two-entry colour table. Index 0 (Black, left at all zeros) is black and
    /// index 1 is white, so a 0 bit prints black and a 1 bit prints white, which matches
    /// PixelFormats.BlackWhite and FeketePixel.
    /// </summary>
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public RgbQuad Black;
        public RgbQuad White;

        /// <summary>
        /// A negative height makes the DIB top-down, so row 0 of the buffer is the top row.
        /// Compression stays 0, meaning uncompressed.
        /// </summary>
        public static BitmapInfo EgyBites(int width, int height) => new()
        {
            Header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = height,
                Planes = 1,
                BitCount = 1
            },
            White = new RgbQuad
            {
                Red = 255,
                Green = 255,
                Blue = 255
            }
        };
    }

    private struct RgbQuad { public byte Blue, Green, Red, Reserved; }

    /// <summary>
    /// Opens a session only to read its measured area, then disposes it at once. Passing the
    /// profile DPI makes the constructor throw if the printer's real DPI no longer matches the
    /// profile.
    /// </summary>
    internal static CimkeDriverTerulet LekerdezTerulet(CimkeNyomtatoProfil profil, CimkeMeret meret)
    {
        using var munkamenet = new WindowsMunkamenet(profil.WindowsNyomtatoNev, meret, profil.TenylegesDpiX, profil.TenylegesDpiY);
        return new CimkeDriverTerulet(munkamenet.PrintableWidth, munkamenet.PrintableHeight, munkamenet.DpiX, munkamenet.DpiY, munkamenet.PapirSzelessegMm, munkamenet.PapirMagassagMm);
    }

    /// <summary>
    /// The caller owns the returned session and must dispose it to release the printer handle,
    /// DEVMODE memory and device context.
    /// </summary>
    public ICimkeNyomtatoMunkamenet Megnyit(CimkeNyomtatoProfil profil, CimkeMeret meret)
        => new WindowsMunkamenet(profil.WindowsNyomtatoNev, meret, profil.TenylegesDpiX, profil.TenylegesDpiY);

    /// <summary>
    /// Prints one test label with a frame around the indented printable area and returns a summary
    /// text. No expected DPI is passed, so the DPI check in the constructor is skipped here.
    /// </summary>
    internal static string NyomtatDriverTeruletKeretet(CimkeKalibracio profil)
    {
        CimkeKalibracio.MeretEllenorzes(profil.Szelesseg, profil.Magassag);
        using var munkamenet = new WindowsMunkamenet(profil.Nyomtato, new CimkeMeret
        {
            SzelessegMm = profil.Szelesseg,
            MagassagMm = profil.Magassag
        });
        var behuzottTerulet = CimkeNyomtathatoTerulet.Szamol(munkamenet.PrintableWidth, munkamenet.PrintableHeight,
            profil.BalBehuzas, profil.FelsoBehuzas, profil.JobbBehuzas, profil.AlsoBehuzas);
        var kep = CimkeNyomtathatoTerulet.Szamol(munkamenet.PrintableWidth, munkamenet.PrintableHeight,
            profil.BalBehuzas, profil.FelsoBehuzas, profil.JobbBehuzas, profil.AlsoBehuzas, 2);

        // The drawing callback runs between StartPage and EndPage on the session's device context.
        munkamenet.NyomtatRajzolo("LELTAR - nyomtatható terület (1 címke)", dc =>
        {
            // Both origins are reset to 0,0 so that PatBlt coordinates land directly on device
            // pixels measured from the printable area's corner.
            Check(SetWindowOrgEx(dc, 0, 0, IntPtr.Zero) && SetViewportOrgEx(dc, 0, 0, IntPtr.Zero),
                "A DC kezdőpontja nem állítható be.");
            // Each rectangle from the frame layout becomes one PatBlt call, and any failed fill
            // throws with the Win32 error code.
            RajzolDriverTeruletKeretet(munkamenet.PrintableWidth, munkamenet.PrintableHeight, profil,
                (x, y, width, height, fekete) => Check(PatBlt(dc, x, y, width, height, fekete ? BlackRop : WhiteRop),
                    "A driverterület keretének rajzolása sikertelen."));
        });
        return $"1 tesztcímke elküldve. Címke: {profil.Szelesseg} × {profil.Magassag} mm; " +
               $"hordozó: {munkamenet.PapirSzelessegMm} × {munkamenet.PapirMagassagMm} mm; " +
               $"nyomtatható: {munkamenet.PrintableWidth} × {munkamenet.PrintableHeight} pont; " +
               $"behúzott terület: ({behuzottTerulet.X}, {behuzottTerulet.Y}), {behuzottTerulet.Width} × {behuzottTerulet.Height} pont. Keret: belülről 4 pont.";
    }

    /// <summary>
    /// Computes the frame geometry without touching GDI: kitolt receives x, y, width, height and
    /// true for black. This keeps the layout separate from the device context.
    /// </summary>
    internal static void RajzolDriverTeruletKeretet(int szelesseg, int magassag, CimkeKalibracio profil,
        Action<int, int, int, int, bool> kitolt)
    {
        const int VastagsagPont = 4;
        var terulet = CimkeNyomtathatoTerulet.Szamol(szelesseg, magassag, profil.BalBehuzas, profil.FelsoBehuzas,
            profil.JobbBehuzas, profil.AlsoBehuzas);
        // Clears the whole printable area to white first, so the black bars are the only marks on
        // the page.
        kitolt(0, 0, szelesseg, magassag, false);
        // Four bars, each 4 points thick, drawn inside the indented rectangle: top, bottom, left
        // and right. The bottom and right bars start 4 points before Also and Jobb, so the frame
        // never extends past the computed area.
        kitolt(terulet.X, terulet.Y, terulet.Width, VastagsagPont, true);
        kitolt(terulet.X, terulet.Also - VastagsagPont, terulet.Width, VastagsagPont, true);
        kitolt(terulet.X, terulet.Y, VastagsagPont, terulet.Height, true);
        kitolt(terulet.Jobb - VastagsagPont, terulet.Y, VastagsagPont, terulet.Height, true);
    }

    /// <summary>
    /// Turns a failed native call into an exception and appends the last Win32 error code to the
    /// message.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException($"{message} (Win32={Marshal.GetLastWin32Error()})");
    }

    /// <summary>
    /// Managed mirror of DEVMODEW, with its 32-character name fields. Paper sizes (Length, Width)
    /// are in tenths of a millimetre.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public ushort Spec, Driver, Size, Extra;
        public uint Fields;
        public short Orientation, Paper, Length, Width, Scale, Copies, Source, Quality, Color, Duplex,
            YResolution, TtOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form;
        public ushort LogPixels;
        public uint Bits, PelsWidth, PelsHeight, DisplayFlags, Frequency, IcmMethod, IcmIntent, Media,
            Dither, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    /// <summary>
    /// DOCINFO for StartDoc. Size must hold the structure size, and Name becomes the spooler job
    /// name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Output;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ColorsUsed, ColorsImportant;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr printer);

    /// <summary>
    /// With mode 0 it returns the required DEVMODE buffer size. Mode 2 writes the current settings
    /// to output, and mode 10 (input plus output) lets the driver validate and merge a modified
    /// DEVMODE in place.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DocumentProperties(IntPtr window, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string driver, string name, string output, IntPtr devmode);

    [DllImport("gdi32.dll")]
    private static extern bool SetWindowOrgEx(IntPtr dc, int x, int y, IntPtr oldPoint);

    [DllImport("gdi32.dll")]
    private static extern bool SetViewportOrgEx(IntPtr dc, int x, int y, IntPtr oldPoint);

    [DllImport("gdi32.dll")]
    private static extern bool PatBlt(IntPtr dc, int x, int y, int width, int height, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int index);

    [DllImport("gdi32.dll")]
    private static extern int SetMapMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern int GetMapMode(IntPtr dc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartDoc(IntPtr dc, ref DocInfo info);

    [DllImport("gdi32.dll")]
    private static extern int StartPage(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int EndPage(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int EndDoc(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int AbortDoc(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int SetDIBitsToDevice(IntPtr dc, int xDest, int yDest, uint width, uint height,
        int xSrc, int ySrc, uint startScan, uint scanLines, byte[] bits, ref BitmapInfo info, uint colorUse);

    /// <summary>
    /// Owns three native resources: the printer handle, the HGLOBAL DEVMODE and the device context.
    /// All of them are released in Dispose, including when the constructor fails partway.
    /// </summary>
    private sealed class WindowsMunkamenet : ICimkeNyomtatoMunkamenet
    {
        private IntPtr _printer;
        private IntPtr _devmode;
        private IntPtr _dc;
        /// <summary>
        /// True between a successful StartDoc and EndDoc, so Dispose knows to abort an unfinished
        /// job.
        /// </summary>
        private bool _started;

        /// <summary>
        /// vartDpiX and vartDpiY are the expected DPI values. When either is zero, that axis is not
        /// compared.
        /// </summary>
        internal WindowsMunkamenet(string nyomtatoNev, CimkeMeret meret, int vartDpiX = 0, int vartDpiY = 0)
        {
            try
            {
                Check(OpenPrinter(nyomtatoNev, out _printer, IntPtr.Zero), "OpenPrinter failed");
                var size = DocumentProperties(IntPtr.Zero, _printer, nyomtatoNev, IntPtr.Zero, IntPtr.Zero, 0);
                // The buffer must be at least as large as the managed struct, otherwise
                // PtrToStructure would read past it.
                Check(size >= Marshal.SizeOf<DevMode>(), "Invalid DEVMODE size");
                _devmode = Marshal.AllocHGlobal(size);
                Check(DocumentProperties(IntPtr.Zero, _printer, nyomtatoNev, _devmode, IntPtr.Zero, 2) == 1,
                    "Read DEVMODE failed");
                // A raw byte copy is kept because the PrintTicket converter takes the complete
                // DEVMODE, including the driver's private data after the public fields.
                var devmodeBytes = new byte[size];
                Marshal.Copy(_devmode, devmodeBytes, 0, size);
                var devmode = Marshal.PtrToStructure<DevMode>(_devmode);
                _dc = CreateDC("WINSPOOL", nyomtatoNev, null, _devmode);
                Check(_dc != IntPtr.Zero, "Create default DC failed");
                // A temporary DC built from the unmodified settings supplies the default DPI and
                // physical page size in device pixels. Pixels are converted to mm as pixels × 25.4
                // / dpi, so 800 pixels at 203 DPI gives about 100.1 mm.
                var defaultDpiX = GetDeviceCaps(_dc, 88);
                var defaultDpiY = GetDeviceCaps(_dc, 90);
                Check(defaultDpiX > 0 && defaultDpiY > 0, "Invalid default DPI");
                var defaultPhysicalWidth = GetDeviceCaps(_dc, 110) * 25.4m / defaultDpiX;
                var defaultPhysicalHeight = GetDeviceCaps(_dc, 111) * 25.4m / defaultDpiY;
                // Orientation 2 is landscape. The physical sizes are swapped so width and height
                // describe the paper as loaded.
                if (devmode.Orientation == 2)
                    (defaultPhysicalWidth, defaultPhysicalHeight) = (defaultPhysicalHeight, defaultPhysicalWidth);
                // DEVMODE sizes are in tenths of a millimetre (1000 means 100.0 mm) and are
                // preferred when flagged and positive. Otherwise the measured physical size is
                // used.
                var alapPapirMeret = new CimkePapirMeret(
                    (devmode.Fields & DmPaperWidth) != 0 && devmode.Width > 0 ? devmode.Width / 10m : defaultPhysicalWidth,
                    (devmode.Fields & DmPaperLength) != 0 && devmode.Length > 0 ? devmode.Length / 10m : defaultPhysicalHeight);
                // The temporary DC is deleted before the final one is created, so only one DC
                // handle is open at a time.
                DeleteDC(_dc);
                _dc = IntPtr.Zero;

                CimkePapirMeret hordozoMeret;
                bool alkalmazva;
                using (var converter = new PrintTicketConverter(nyomtatoNev, 1))
                using (var inStream = converter.ConvertDevModeToPrintTicket(devmodeBytes).GetXmlStream()) {
                    var ticket = System.Xml.Linq.XDocument.Load(inStream);
                    var aktualis = CimkeDriverMeretKezelo.Kiolvas(ticket);
                    hordozoMeret = CimkeDriverMeretKezelo.HordozoMeret(meret, aktualis, alapPapirMeret);
                    // alkalmazva is true only when the carrier size equals the requested label
                    // size on both axes. Only then is the custom paper size forced into the
                    // DEVMODE below.
                    alkalmazva = hordozoMeret.SzelessegMm == meret.SzelessegMm && hordozoMeret.MagassagMm == meret.MagassagMm;
                    var ticketDoc = CimkeDriverMeretKezelo.Beallit(ticket, meret);
                    using (var outStream = new MemoryStream()) {
                        ticketDoc.Save(outStream);
                        outStream.Position = 0;
                        // Orientation is forced to portrait in the ticket as well as in the
                        // DEVMODE, so the two agree after conversion.
                        var ticket2 = new PrintTicket(outStream) { PageOrientation = PageOrientation.Portrait };
                        var converted = converter.ConvertPrintTicketToDevMode(ticket2, BaseDevModeType.UserDefault);
                        Check(converted.Length >= Marshal.SizeOf<DevMode>(), "Invalid converted DEVMODE size");
                        // The old buffer is freed and the pointer cleared before reallocating, so
                        // Dispose never frees it twice if AllocHGlobal throws.
                        Marshal.FreeHGlobal(_devmode);
                        _devmode = IntPtr.Zero;
                        _devmode = Marshal.AllocHGlobal(converted.Length);
                        Marshal.Copy(converted, 0, _devmode, converted.Length);
                    }
                }

                devmode = Marshal.PtrToStructure<DevMode>(_devmode);
                // Orientation, scale and copies are flagged so the driver applies portrait, 100%
                // and one copy and does not keep user defaults.
                devmode.Fields |= DmOrientation | DmScale | DmCopies;
                devmode.Orientation = 1;
                if (alkalmazva)
                {
                    // The form flag is cleared and Paper is set to 0, so the width and length
                    // fields decide the page size instead of a named form.
                    devmode.Fields = (devmode.Fields & ~DmForm) | DmPaperSize | DmPaperLength | DmPaperWidth;
                    devmode.Paper = 0;
                    // Millimetres become tenths of a millimetre: 50.25 mm gives 502, because the
                    // decimal-to-short conversion truncates. A value above 32767 tenths throws
                    // OverflowException.
                    devmode.Length = (short)(hordozoMeret.MagassagMm * 10m);
                    devmode.Width = (short)(hordozoMeret.SzelessegMm * 10m);
                    devmode.Form = "";
                }
                devmode.Scale = 100;
                devmode.Copies = 1;
                Marshal.StructureToPtr(devmode, _devmode, false);
                // The driver may adjust the requested values. The struct is read again afterward
                // so the paper size below reflects what the driver accepted.
                Check(DocumentProperties(IntPtr.Zero, _printer, nyomtatoNev, _devmode, _devmode, 10) == 1, "Validate DEVMODE failed");
                devmode = Marshal.PtrToStructure<DevMode>(_devmode);
                _dc = CreateDC("WINSPOOL", nyomtatoNev, null, _devmode);
                Check(_dc != IntPtr.Zero, "CreateDC failed");
                DpiX = GetDeviceCaps(_dc, 88);
                DpiY = GetDeviceCaps(_dc, 90);
                Check(DpiX > 0 && DpiY > 0, "Invalid DPI");
                // Throws when an expected DPI is given and differs, since measurements stored in
                // the profile are in device pixels of the old DPI.
                if (vartDpiX > 0 && vartDpiX != DpiX || vartDpiY > 0 && vartDpiY != DpiY)
                    throw new InvalidOperationException("A nyomtató tényleges DPI-je megváltozott; a profilt újra kell mérni.");
                // HORZRES and VERTRES give the printable area in pixels, and the two offsets give
                // its distance from the physical page edge.
                PrintableWidth = GetDeviceCaps(_dc, 8);
                PrintableHeight = GetDeviceCaps(_dc, 10);
                PhysicalOffsetX = GetDeviceCaps(_dc, 112);
                PhysicalOffsetY = GetDeviceCaps(_dc, 113);
                var physicalWidth = GetDeviceCaps(_dc, 110);
                var physicalHeight = GetDeviceCaps(_dc, 111);
                var fizikaiSzelessegMm = physicalWidth * 25.4 / DpiX;
                var fizikaiMagassagMm = physicalHeight * 25.4 / DpiY;
                // Same preference as before: the validated DEVMODE size in tenths of a millimetre,
                // otherwise the measured physical size.
                PapirSzelessegMm = (devmode.Fields & DmPaperWidth) != 0 && devmode.Width > 0
                    ? devmode.Width / 10m : (decimal)fizikaiSzelessegMm;
                PapirMagassagMm = (devmode.Fields & DmPaperLength) != 0 && devmode.Length > 0
                    ? devmode.Length / 10m : (decimal)fizikaiMagassagMm;
                CimkeDriverMeretKezelo.Ellenoriz(hordozoMeret, new CimkePapirMeret(PapirSzelessegMm, PapirMagassagMm));
                // The physical page measured by the DC must match the accepted paper size within
                // 0.3 mm on both axes, or the session is refused.
                Check(Math.Abs(fizikaiSzelessegMm - (double)PapirSzelessegMm) < 0.3 &&
                      Math.Abs(fizikaiMagassagMm - (double)PapirMagassagMm) < 0.3,
                    "A driver fizikai papírmérete eltér az elfogadott hordozómérettől. Ellenőrizd a nyomtató papírbeállításait.");
            }
            catch (PrintSystemException ex)
            {
                // Releases whatever handles were already acquired before the exception leaves the
                // constructor. Spooler errors are rewrapped as InvalidOperationException.
                Dispose();
                throw new InvalidOperationException("A driver címke- és hordozómérete nem állítható be: " + ex.Message, ex);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public int PrintableWidth { get; }
        public int PrintableHeight { get; }
        public int PhysicalOffsetX { get; }
        public int PhysicalOffsetY { get; }
        internal int DpiX { get; }
        internal int DpiY { get; }
        internal decimal PapirSzelessegMm { get; }
        internal decimal PapirMagassagMm { get; }

        public int Nyomtat(CimkeRaszterKep kep, CimkeNyomtatasCel cel)
        {
            return NyomtatRajzolo("LELTAR - termékcímke (1 címke)", dc =>
            {
                // A fresh copy is passed to GDI so the image's internal buffer is never exposed.
                var pixels = kep.PixelekMasolata();
                var info = BitmapInfo.EgyBites(kep.Width, -kep.Height);
                // SetDIBitsToDevice copies pixels one to one with no scaling. cel fixes the
                // destination corner and the clip size, and all kep.Height scan lines are supplied
                // from row 0. A return of 0 means no lines were set.
                Check(SetDIBitsToDevice(dc, cel.X, cel.Y, (uint)cel.Width, (uint)cel.Height, 0, 0, 0,
                        (uint)kep.Height, pixels, ref info, 0) > 0,
                    "A címkekép GDI átvitele sikertelen.");
            });
        }

        /// <summary>
        /// Prints exactly one page per call and returns the spooler job id from StartDoc.
        /// </summary>
        internal int NyomtatRajzolo(string dokumentumNev, Action<IntPtr> rajzolo)
        {
            var info = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), Name = dokumentumNev };
            var job = StartDoc(_dc, ref info);
            Check(job > 0, "StartDoc failed");
            // Set right after StartDoc succeeds, so an exception thrown by the drawing callback
            // leaves Dispose to call AbortDoc.
            _started = true;
            Check(StartPage(_dc) > 0, "StartPage failed");
            // Mode 1 (MM_TEXT) makes one logical unit equal one device pixel, which every
            // coordinate passed to the callback assumes.
            Check(SetMapMode(_dc, 1) != 0 && GetMapMode(_dc) == 1, "MM_TEXT failed");
            rajzolo(_dc);
            Check(EndPage(_dc) > 0, "EndPage failed");
            Check(EndDoc(_dc) > 0, "EndDoc failed");
            _started = false;
            return job;
        }

        /// <summary>
        /// Can be called more than once, because every handle is zeroed after release. An open job
        /// is aborted before its DC is deleted.
        /// </summary>
        public void Dispose()
        {
            if (_started && _dc != IntPtr.Zero) AbortDoc(_dc);
            _started = false;
            if (_dc != IntPtr.Zero) DeleteDC(_dc);
            if (_devmode != IntPtr.Zero) Marshal.FreeHGlobal(_devmode);
            if (_printer != IntPtr.Zero) ClosePrinter(_printer);
            _dc = IntPtr.Zero;
            _devmode = IntPtr.Zero;
            _printer = IntPtr.Zero;
        }

    }
}

/// <summary>
///     A címke szélén maradó, fehér kvázi-zóna pixelben.
/// </summary>
sealed record CimkeQuietZone(int X, int Y, int Szelesseg, int Magassag, int Bal, int Jobb);

/// <summary>
///     Az 1 bites raszter pixelenkénti ellenőrzése, másolata, valamint a fagyasztott,
///     1 bites <see cref="BitmapSource"/>.
/// </summary>
sealed class CimkeRaszterKep
{
    private readonly byte[] _pixelek;

    /// <summary>
    /// The dpi value only sets the BitmapSource metadata. Each pixel row must occupy exactly Stride
    /// bytes.
    /// </summary>
    internal CimkeRaszterKep(int width, int height, int dpi, byte[] pixelek, IEnumerable<CimkeQuietZone>? quietZone = null)
    {
        if (width <= 0 || height <= 0 || dpi <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        // Rows are padded to a 32-bit boundary: width 203 gives (203 + 31) / 32 = 7 words, so a
        // stride of 28 bytes. checked throws on overflow for huge widths.
        Stride = checked((width + 31) / 32 * 4);
        if (pixelek is null || pixelek.Length != Stride * height) throw new ArgumentException("Érvénytelen 1 bites pixelpuffer.", nameof(pixelek));
        // The input array is cloned, so later changes by the caller cannot alter the image.
        _pixelek = (byte[])pixelek.Clone();
        QuietZone = Array.AsReadOnly((quietZone ?? Array.Empty<CimkeQuietZone>()).ToArray());
        // Freezing makes the bitmap read-only so it can be shared across threads.
        BitmapSource = BitmapSource.Create(Width, Height, dpi, dpi, PixelFormats.BlackWhite, null, _pixelek, Stride);
        BitmapSource.Freeze();
    }

    // A felhasználói felületnek tilos a _pixelek referenciaként adása.
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public BitmapSource BitmapSource { get; }
    internal IReadOnlyList<CimkeQuietZone> QuietZone { get; }

    /// <summary>
    /// Returns true for a 0 bit, which is black in the BlackWhite format and in the GDI colour
    /// table.
    /// </summary>
    internal bool FeketePixel(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0 || y >= Height) throw new ArgumentOutOfRangeException();
        // Bits are packed most significant first: x = 10 reads byte y × Stride + 1 with mask 0x80
        // >> 2 = 0x20.
        var offset = y * Stride + x / 8;
        var bit = 0x80 >> x % 8;
        return (_pixelek[offset] & bit) == 0;
    }

    internal byte[] PixelekMasolata() => (byte[])_pixelek.Clone();
}

/// <summary>
///     Az egy objektumra hulló render-hiba.
/// </summary>
sealed class CimkeRenderHiba
{
    internal CimkeRenderHiba(CimkeRenderObjektum objektum, string uzenet)
    {
        Objektum = objektum;
        Uzenet = uzenet;
    }

    public CimkeRenderObjektum Objektum { get; }
    public string Uzenet { get; }
}

/// <summary>
///     A kirajzolt címkeképből és a render-hibákból álló eredmény.
/// </summary>
sealed class CimkeRenderEredmeny
{
    /// <summary>
    /// The error list is stored as given, without a copy.
    /// </summary>
    internal CimkeRenderEredmeny(CimkeRaszterKep kep, IReadOnlyList<CimkeRenderHiba> hibak)
    {
        Kep = kep;
        Hibak = hibak;
    }

    public CimkeRaszterKep Kep { get; }
    public IReadOnlyList<CimkeRenderHiba> Hibak { get; }
}
