/*
 * Handles rollback-related startup. Ertelmez turns command-line flags into a launch mode,
 * InditVarakozoPeldanyt relaunches this executable as a waiter for the current process, and
 * InditProgramot starts a preserved program under its package lock. ElokeszitAktualisProgramot and
 * RegisztralAktualisProgramot drive the point store through recovery, first registration and
 * update steps in a fixed order.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LELTAR_WPF;

/// <summary>
/// Megnyitas is true only for the bare flag. VarakozasPid is set only for the "-var=" form.
/// </summary>
internal sealed record VisszavaltasiInditas(bool Megnyitas, int? VarakozasPid);

internal static class VisszavaltasiInditasKezelo
{
    internal static VisszavaltasiInditas Ertelmez(string[] args)
    {
        // Null arguments are ignored, and any argument starting with the prefix counts. For
        // example, "--visszavaltasX" is counted and then rejected at the final throw.
        var jelzesek = (args ?? []).Where(a => a?.StartsWith("--visszavaltas", StringComparison.Ordinal) == true).ToArray();
        if (jelzesek.Length == 0) return new VisszavaltasiInditas(false, null);
        if (jelzesek.Length != 1) throw new InvalidDataException("A visszaváltási indítás többször szerepel.");
        if (jelzesek[0] == "--visszavaltas") return new VisszavaltasiInditas(true, null);
        var prefix = "--visszavaltas-var=";
        // The pid must be positive and must not be this process, so a process never waits on
        // itself.
        if (jelzesek[0].StartsWith(prefix, StringComparison.Ordinal) &&
            int.TryParse(jelzesek[0][prefix.Length..], out var pid) && pid > 0 && pid != Environment.ProcessId) return new VisszavaltasiInditas(false, pid);
        throw new InvalidDataException("Hibás visszaváltási indítási argumentum.");
    }

    internal static void InditVarakozoPeldanyt()
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        // The child receives this process's id through the "--visszavaltas-var=" form that
        // Ertelmez parses.
        psi.ArgumentList.Add("--visszavaltas-var=" + Environment.ProcessId);
        _ = Process.Start(psi) ?? throw new IOException("A visszaváltás indítója nem indult el.");
    }

    internal static void InditProgramot(string exe)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        // The container root is the parent of the exe's folder, and that folder's name is used as
        // the program id.
        var container = new ProgramCsomagTarolo(Path.GetDirectoryName(dir)!, LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi, null);
        using var zar = container.Zar(Path.GetFileName(dir));
        // The path resolved under the lock must match the requested exe, compared
        // case-insensitively.
        if (!string.Equals(zar.Exe, Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Eltérő programindítási útvonal.");
        var psi = new ProcessStartInfo(zar.Exe) { UseShellExecute = false, WorkingDirectory = dir };
        using var process = Process.Start(psi) ?? throw new IOException("A megőrzött program nem indult el.");
        // Waits up to 30 seconds for input idle. If the process exits before the call, the
        // resulting InvalidOperationException is swallowed.
        try { if (!process.HasExited) process.WaitForInputIdle(30000); }
        catch (InvalidOperationException) when (process.HasExited) { }
        // Only an exit with a nonzero code fails. A process still running after the wait counts as
        // started.
        if (process.HasExited && process.ExitCode != 0) throw new IOException("A megőrzött program hibával bezárult. A visszaváltási pont és az adatbázis megmaradt.");
    }

    internal static bool ElokeszitAktualisProgramot(VisszavaltasiPontTarolo store, string exe, Func<bool> elsoAllapotJovahagyasa)
    {
        // Interrupted migrations and program updates are recovered before anything new is
        // recorded.
        store.HelyreallitMigraciot();
        store.HelyreallitProgramFrissitest();
        if (store.ElsoNyilvantartasSzukseges)
        {
            // If the user declines the first registration, false is returned before any copy or
            // update preparation happens.
            if (!elsoAllapotJovahagyasa()) return false;
            var program = store.KeszitProgramMasolatot(exe);
            store.RogzitElsoIgazoltAllapotot(program, true);
        }
        store.ElokeszitProgramFrissitest(exe);
        return true;
    }

    internal static void RegisztralAktualisProgramot()
    {
        var store = VisszavaltasiPontTarolo.Aktualis();
        var forras = Path.Combine(AppContext.BaseDirectory, LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi ? "LELTAR.exe" : "LELTAR-DEV.exe");
        var program = store.KeszitProgramMasolatot(forras);
        // The update is finished only when the unchanged-start check returns false. The shortcut
        // is created in both cases.
        if (!store.EllenorizValtozatlanProgramInditasat(program, VisszavaltasiProgramIndito.EllenorizSajatSqliteSertetlenseget))
            store.BefejezProgramFrissitest(program);
        store.KeszitInditoParancsikont(program);
    }
}
