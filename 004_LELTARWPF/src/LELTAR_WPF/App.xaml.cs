using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using LELTAR.Shared;
using LELTAR_WPF.Licenc;

namespace LELTAR_WPF;

/// <summary>
/// Az alkalmazás: az indítási sorrend (helyreállítási és visszaváltási argumentumok, egypéldányos zár,
/// futásjelző, licenckapu, főablak), a szabályos leállás jelzése és az újraindítások.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Upper bound for waiting on an earlier process to exit during a recovery or rollback start.
    /// </summary>
    private static readonly TimeSpan ElozoPeldanyVarakozas = TimeSpan.FromSeconds(60);

    private EgyPeldanyosAlkalmazasZar? egyPeldanyosZar;
    private FutasAllapotJelzo? futasAllapotJelzo;

    /// <summary>A visszaváltáskor kiválasztott pont adatbázisa (ha már a helyén van) a következő betöltéshez; a betöltés kiüríti.</summary>
    internal static string? IndulasiAdatbazisCelutvonalPeldanya { get; set; }

    /// <summary>A főablak bezárása után a várakozó példány hajtja végre a visszaváltást (<see cref="RestartApplicationInline"/>).</summary>
    internal static bool VisszavaltasiAdatbazisCseret { get; set; }

    /// <summary>
    /// Automatikus NAV-, levelező- és egyéb hálózati kapcsolat csak a felhasználói, napi munkára szánt változatban indulhat;
    /// a fejlesztői (helyreállított adatokkal dolgozó) és az importkísérleti változat nem kapcsolódik magától.
    /// </summary>
    internal static bool AutomatikusKulsoKapcsolatEngedelyezve { get; } =
        LeltarProgramValtozatKezelo.Felhasznaloi && !LeltarProgramValtozatKezelo.ImportKiserlet;

    internal bool? ElozoFutasSzabalyosanZarult => futasAllapotJelzo?.ElozoFutasSzabalyosanZarult;

    internal LELTAR_WPF.Lorritra.LorritraNapiKatalogus? LorritraKatalogus { get; private set; }

    /// <summary>
    /// The upper-cased full path makes spellings of the same database share one mutex; the
    /// program-variant folder name keeps variants apart.
    /// </summary>
    internal static string SzamitEgyPeldanyosMutexNevet(string aktivAdatbazisUt)
    {
        string aktivUtJelolo = Path.GetFullPath(aktivAdatbazisUt).ToUpperInvariant();
        return "LELTAR-" + LeltarProgramValtozatKezelo.AlkalmazasKonyvtarNev + "-"
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(aktivUtJelolo)));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // With explicit shutdown, closing message boxes or the main window does not end the
        // process; every exit path must call Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        LegfrissebbProgramKezelo.BeallitTalcacsoportot();

        VisszavaltasiInditas visszavaltas;
        try
        {
            // A malformed recovery argument aborts the start through the catch below.
            if (!KatasztrofaUjrainditasKezelo.TryErtelmezHelyreallitasiInditast(e.Args, out int? helyreallitasiPid, out string hiba))
                throw new InvalidDataException(hiba);
            visszavaltas = VisszavaltasiInditasKezelo.Ertelmez(e.Args);
            if (helyreallitasiPid is int elozoPid)
            {
                KatasztrofaUjrainditasKezelo.BeallitHelyreallitasiInditast(true);
                VarElozoPeldanyra(elozoPid);
            }
            // A single start may wait for both a recovery process and a rollback requester.
            if (visszavaltas.VarakozasPid is int visszavaltoPid)
                VarElozoPeldanyra(visszavaltoPid);
        }
        catch (Exception ex)
        {
            Leall(ex.Message, "A LELTÁR indítása");
            return;
        }

        // A rollback-waiting instance never opens the main window; it runs the pending request and
        // exits.
        if (visszavaltas.VarakozasPid is not null)
        {
            VegrehajtVisszavaltast();
            return;
        }

        if (!Indul(visszavaltas.Megnyitas))
            return;
        // Completion of a recovery start is signalled only after Indul succeeded.
        KatasztrofaUjrainditasKezelo.JelziHelyreallitasiInditasBefejezeset();
    }

    private bool Indul(bool visszavaltasMegnyitasa)
    {
        try
        {
            string aktivUt = LeltarKozosUtvonalak.AktivAdatbazisCelUt;
            egyPeldanyosZar = EgyPeldanyosAlkalmazasZar.Letrehoz(SzamitEgyPeldanyosMutexNevet(aktivUt));
            if (!egyPeldanyosZar.Megszerezve)
            {
                Leall("A LELTÁR már fut ezen a számítógépen ugyanezzel az adatbázissal.", "A LELTÁR indítása", MessageBoxImage.Information);
                return false;
            }

            // ??= keeps an existing marker if Indul runs more than once.
            futasAllapotJelzo ??= FutasAllapotJelzo.Letrehoz(LeltarKozosUtvonalak.GyokerKonyvtarUt, aktivUt, egyPeldanyosZar);
            // Preparing the rollback state is skipped when the start opens the rollback view.
            if (!visszavaltasMegnyitasa && !ElokeszitVisszavaltasiAllapotot())
            {
                Shutdown();
                return false;
            }
            BizonylatLicencKapu.InditKereskedelmiKiadashoz();
            SzamlakibocsatoBeallitasTarolo.BekotKozosCegtarat();
            LorritraKatalogus ??= new LELTAR_WPF.Lorritra.LorritraNapiKatalogus(
                Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt, "Katalogusok", "LORRITRA-napi-katalogus.json"));
            // The catalogue refresh is not awaited, and it starts only in the user variant.
            if (AutomatikusKulsoKapcsolatEngedelyezve)
                _ = LorritraKatalogus.FrissitAsync();
        }
        catch (Exception ex)
        {
            Leall(ex.Message, "A LELTÁR indítása");
            return false;
        }

        MainWindow foablak = new();
        MainWindow = foablak;
        foablak.Closed += Foablak_Closed;
        if (visszavaltasMegnyitasa)
        {
            foablak.MegnyitVisszavaltastIndulaskor();
            // If the rollback view left the window hidden and no database swap is pending, nothing
            // else would end the process.
            if (!foablak.IsVisible && ReferenceEquals(MainWindow, foablak) && !VisszavaltasiAdatbazisCseret)
                Shutdown();
            return true;
        }

        if (!foablak.ElokeszitIndulasra())
        {
            Shutdown();
            return false;
        }

        string? legfrissebbKulcs = Environment.GetEnvironmentVariable(LegfrissebbIndulasiJelzes.Kornyezet);
        if (!string.IsNullOrWhiteSpace(legfrissebbKulcs))
            LegfrissebbIndulasiJelzes.FigyelMegjelenest(foablak, legfrissebbKulcs);
        foablak.Show();
        return true;
    }

    /// <summary>
    /// Az adatbázis betöltése előtt: visszaváltás után másik program csak jóváhagyással és a mostani állapot
    /// megőrzésével folytathat; utána a félbeszakadt migráció és programfrissítés rendezése, az első program–adatbázis
    /// pár nyilvántartásba vétele (jóváhagyással) és a programváltás előtti pont.
    /// </summary>
    private static bool ElokeszitVisszavaltasiAllapotot()
    {
        VisszavaltasiPontTarolo store = VisszavaltasiPontTarolo.Aktualis();
        string exe = Environment.ProcessPath!;
        if (store.UjProgramHasznalataJovahagyastIgenyel(exe))
        {
            if (!WpfFelhasznaloiUzenetMegjelenito.IgenNemKerdes(
                    "A legutóbbi visszaváltás előtti programtól eltérő program indult. A mostani állapotot előbb megőrizzük visszaváltási pontként.\r\n\r\nFolytatod ezzel a programmal? Nem esetén a LELTÁR nem indul el.",
                    "Visszaváltás", MessageBoxImage.Warning, MessageBoxResult.No))
                return false;
            store.FolytatAktualisProgrammal(store.AktivHash());
        }

        return VisszavaltasiInditasKezelo.ElokeszitAktualisProgramot(store, exe, () => WpfFelhasznaloiUzenetMegjelenito.IgenNemKerdes(
            "A jelenlegi program és adatbázis még nincs nyilvántartásba véve a visszaváltáshoz. Első visszaváltási pontként most megőrizzük őket.\r\n\r\nFolytatod? Nem esetén a LELTÁR nem indul el.",
            "Visszaváltás", MessageBoxImage.Question, MessageBoxResult.Yes));
    }

    private void Foablak_Closed(object? sender, EventArgs e)
    {
        // A visszaváltás a bezárási eseményekben jelzi az újraindítást; a döntés ezért utánuk születik.
        Dispatcher.BeginInvoke(() =>
        {
            // A Closed from a window that is no longer MainWindow is ignored.
            if (MainWindow is not null && !ReferenceEquals(MainWindow, sender))
                return;
            if (VisszavaltasiAdatbazisCseret)
                RestartApplicationInline();
            else
                Shutdown();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void VarElozoPeldanyra(int processId)
    {
        if (!KatasztrofaUjrainditasKezelo.VarKorabbiPeldanyKilepesere(processId, ElozoPeldanyVarakozas, out string hiba))
            throw new InvalidOperationException(hiba);
    }

    /// <summary>
    /// A --visszavaltas-var= példány: a kérő program leállása után végrehajtja a jóváhagyott visszaváltást,
    /// majd a visszaállított ponthoz tartozó programot indítja.
    /// </summary>
    private void VegrehajtVisszavaltast()
    {
        try
        {
            string? exe;
            // The lock is held only while the request runs and is released before the restored
            // program starts, so that program can take it.
            using (EgyPeldanyosAlkalmazasZar zar = EgyPeldanyosAlkalmazasZar.Letrehoz(
                SzamitEgyPeldanyosMutexNevet(LeltarKozosUtvonalak.AktivAdatbazisCelUt)))
            {
                if (!zar.Megszerezve)
                    throw new InvalidOperationException("Az adatbázist még használja egy LELTÁR-példány; a visszaváltás nem indult el.");
                exe = VisszavaltasiPontTarolo.Aktualis().VegrehajtFuggoKerest();
            }

            if (exe is not null)
                VisszavaltasiInditasKezelo.InditProgramot(exe);
            Shutdown();
        }
        catch (Exception ex)
        {
            Leall(ex.Message, "Visszaváltás");
        }
    }

    /// <summary>
    /// A jóváhagyott visszaváltás a főablak bezárása után: elindul a --visszavaltas-var= példány, amely e folyamat
    /// kilépése után végrehajtja a kérést és a visszaállított ponthoz tartozó programot indítja; ez a példány leáll.
    /// </summary>
    internal static void RestartApplicationInline()
    {
        // While the main window is still visible nothing happens; the restart then comes from
        // Foablak_Closed.
        if (Current is not App app || app.MainWindow is { IsVisible: true })
            return;

        if (VisszavaltasiAdatbazisCseret)
        {
            // The flag is cleared first so a repeated call starts no second waiting instance; the
            // clean-exit mark keeps this stop from reading as an unclean exit.
            VisszavaltasiAdatbazisCseret = false;
            app.JelziSzabalyosLeallast();
            VisszavaltasiInditasKezelo.InditVarakozoPeldanyt();
        }
        app.Shutdown();
    }

    /// <summary>
    /// Új folyamatban indul újra; a jelenlegi leáll. Visszaváltáskor a várakozó példány indul (<see cref="RestartApplicationInline"/>).
    /// </summary>
    internal static void RestartApplication()
    {
        if (Current is not App app)
            return;
        if (VisszavaltasiAdatbazisCseret)
        {
            RestartApplicationInline();
            return;
        }

        // The mutex is released before the new process starts, otherwise that process would find
        // it taken and stop.
        app.egyPeldanyosZar?.Dispose();
        app.egyPeldanyosZar = null;
        string? exe = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exe))
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory })?.Dispose();
        app.Shutdown();
    }

    internal void JelziSzabalyosLeallast()
    {
        futasAllapotJelzo?.JelziSzabalyosLeallast();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LorritraKatalogus?.Dispose();
        egyPeldanyosZar?.Dispose();
        egyPeldanyosZar = null;
        base.OnExit(e);
    }

    private void Leall(string uzenet, string cim, MessageBoxImage kep = MessageBoxImage.Error)
    {
        LELTAR_WPF.MainWindow.FelhasznaloiUzenetMegjelenitese(uzenet, cim, kep);
        // Exit code 12 only for errors; an informational stop exits with 0.
        Shutdown(kep == MessageBoxImage.Error ? 12 : 0);
    }
}
