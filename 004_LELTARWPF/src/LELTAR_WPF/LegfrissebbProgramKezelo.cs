/*
 * Handles a command-line publish mode and the process's taskbar grouping. TryKiadas runs only when
 * a publish switch is present. It checks the build variant, stores the running LELTAR.exe as a
 * package, and requires a trial launch to pass. It prepares a rollback copy, activates the package
 * via LegfrissebbAktivCsomag.Aktival, and prints a JSON summary. BeallitTalcacsoportot sets an
 * explicit AppUserModelID only for the import-experiment build or when the launcher variable names
 * the expected launcher.
 */
using LELTAR.Shared;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LELTAR_WPF;

internal static class LegfrissebbProgramKezelo
{
    private const string Prefix = "--leltar-legfrissebb-kiadas=";

    internal static bool TryKiadas(string[] args, out int code)
    {
        code = 0;
        // Without any argument starting with the switch, the normal startup proceeds (false).
        // Otherwise the result is true, with code 0 on success or 12 with the message on stderr.
        if (!Array.Exists(args, arg => arg.StartsWith("--leltar-legfrissebb-kiadas", StringComparison.OrdinalIgnoreCase))) return false;
        try
        {
            if (LeltarProgramValtozatKezelo.ImportKiserlet) throw new InvalidOperationException("Az importkísérlet külön programcsomag; nem tehető a napi Legfrissebb csatornára.");
            // Exactly one argument of the form prefix plus a non-blank path is required, e.g.
            // "--leltar-legfrissebb-kiadas=D:\L". The loose case-insensitive check above sends
            // malformed variants here so they fail instead of opening the UI.
            if (args.Length != 1 || !args[0].StartsWith(Prefix, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(args[0][Prefix.Length..]))
                throw new ArgumentException("Egyetlen, teljes célkönyvtárral megadott Legfrissebb közzétételi argumentum szükséges.");
            if (!LeltarProgramValtozatKezelo.Felhasznaloi) throw new InvalidOperationException("A Legfrissebb csatorna a felhasználói, ÉLES NAV-os változatot indítja.");
            string root = Path.GetFullPath(args[0][Prefix.Length..]);
            var tarolo = new ProgramCsomagTarolo(Path.Combine(root, "versions"), LeltarProgramValtozatKezelo.Felhasznaloi);
            string program = tarolo.Megoriz(Path.Combine(AppContext.BaseDirectory, "LELTAR.exe"));
            var proba = VisszavaltasiProgramIndito.Proba(tarolo, program, null);
            // The trial must have run, reported the user variant, and reported the X86
            // architecture.
            if (!proba.Vegrehajtva || !proba.Felhasznaloi || proba.Architektura != "X86") throw new InvalidDataException("Az új program saját indítási ellenőrzése nem igazolt.");
            using (var csomag = tarolo.Zar(program))
            {
                // The package lock is released before Aktival, which locks the package again
                // itself.
                if (VisszavaltasiPontTarolo.Aktualis().KeszitProgramMasolatot(csomag.Exe) != program) throw new InvalidDataException("A visszaváltáshoz előkészített programcsomag eltér.");
            }
            LegfrissebbAktivCsomag.Aktival(root, program);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { proba.Verzio, Program = program, Gyoker = root }));
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); code = 12; }
        return true;
    }

    internal static void BeallitTalcacsoportot()
    {
        if (LeltarProgramValtozatKezelo.ImportKiserlet) { SetCurrentProcessExplicitAppUserModelID("LELTAR.ImportKiserlet"); return; }
        if (!LeltarProgramValtozatKezelo.Felhasznaloi) return;
        string? activeLauncher = Environment.GetEnvironmentVariable(LegfrissebbAktivCsomag.InditoKornyezet);
        if (string.IsNullOrWhiteSpace(activeLauncher)) return;
        // Two levels above the app folder, e.g. base C:\L\versions\x\ gives
        // C:\L\LELTAR-Legfrissebb.exe; the comparison ignores case.
        string expectedLauncher = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", LegfrissebbAktivCsomag.InditoNev));
        if (string.Equals(activeLauncher, expectedLauncher, StringComparison.OrdinalIgnoreCase)) SetCurrentProcessExplicitAppUserModelID(LegfrissebbAktivCsomag.AppId);
    }

    /// <summary>
    /// The returned HRESULT is not checked by either caller.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
