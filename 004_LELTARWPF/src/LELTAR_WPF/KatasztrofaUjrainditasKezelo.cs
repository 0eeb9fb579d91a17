/*
 * Reads and writes the command-line argument that carries a process id from one program instance
 * to the next, so that a relaunched instance can wait for the previous one to exit. A static flag
 * blocks further automatic restarts while a recovered instance is still starting. The restart path
 * builds a ProcessStartInfo for the running executable, appending this prefix plus the current
 * process id. On the receiving side, TryErtelmezHelyreallitasiInditast reads that id back and
 * VarKorabbiPeldanyKilepesere waits on it. BeallitHelyreallitasiInditast and
 * JelziHelyreallitasiInditasBefejezeset set and clear the flag that
 * MegprobalAutomatikusUjrainditast checks.
 */
using System.Diagnostics;
using System.IO;

namespace LELTAR_WPF
{
    /// <summary>
    /// Katasztrofa utáni automatikus program-újraindítás belépési pontjait kezeli.
    /// </summary>
    internal static class KatasztrofaUjrainditasKezelo
    {
        /// <summary>
        /// The builder writes this prefix and the parser reads it, so its text must change in both
        /// places together.
        /// </summary>
        private const string HelyreallitasiPidArgumentumPrefix = "--leltar-helyreallitas-pid=";
        /// <summary>
        /// Defaults to false, so automatic restart is allowed until
        /// BeallitHelyreallitasiInditast(true) is called.
        /// </summary>
        private static bool helyreallitasiInditasFolyamatban;

        internal static bool AutomatikusUjrainditasEngedelyezett { get { return !helyreallitasiInditasFolyamatban; } }

        /// <summary>
        /// Returns true with a null id on a normal start with no recovery argument, and returns
        /// false only for a duplicated or malformed one. For example,
        /// "--leltar-helyreallitas-pid=1234" yields 1234.
        /// </summary>
        internal static bool TryErtelmezHelyreallitasiInditast(string[] argumentumok, out int? elozoPeldanyProcessId, out string hibaUzenet)
        {
            elozoPeldanyProcessId = null; hibaUzenet = "";
            if (argumentumok == null || argumentumok.Length == 0) { return true; }
            string pidArgumentum = null;
            foreach (string argumentum in argumentumok)
            {
                // The match is ordinal and case-sensitive, and null entries are skipped. Other
                // arguments are ignored.
                if (argumentum == null || !argumentum.StartsWith(HelyreallitasiPidArgumentumPrefix, System.StringComparison.Ordinal)) { continue; }
                if (pidArgumentum != null) { hibaUzenet = "Az automatikus helyreállítási indítási argumentum többször szerepel."; return false; }
                pidArgumentum = argumentum;
            }
            if (pidArgumentum == null) { return true; }
            // NumberStyles.None rejects signs, spaces and separators, so "-5" and " 12" fail. A
            // value above int.MaxValue fails to parse, and "0" parses but is rejected by the
            // positivity check.
            if (!int.TryParse(pidArgumentum.Substring(HelyreallitasiPidArgumentumPrefix.Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int processId) || processId <= 0)
            { hibaUzenet = "Az automatikus helyreállítás előző folyamat-azonosítója érvénytelen."; return false; }
            elozoPeldanyProcessId = processId; return true;
        }
        internal static void BeallitHelyreallitasiInditast(bool folyamatban) { helyreallitasiInditasFolyamatban = folyamatban; }
        internal static void JelziHelyreallitasiInditasBefejezeset() { helyreallitasiInditasFolyamatban = false; }

        /// <summary>
        /// Returns true when the process is already gone or exits within the limit. It returns
        /// false with a message on a bad id, a bad timeout, a timeout or any other error.
        /// </summary>
        internal static bool VarKorabbiPeldanyKilepesere(int processId, System.TimeSpan maximalisVarakozas, out string hibaUzenet)
        {
            hibaUzenet = "";
            if (processId <= 0) { hibaUzenet = "Az előző LELTÁR-példány folyamat-azonosítója érvénytelen."; return false; }
            // WaitForExit takes int milliseconds, so a longer span would overflow the cast below.
            if (maximalisVarakozas <= System.TimeSpan.Zero || maximalisVarakozas.TotalMilliseconds > System.Int32.MaxValue)
            { hibaUzenet = "Az automatikus újraindítás várakozási ideje érvénytelen."; return false; }
            try
            {
                // GetProcessById throws ArgumentException when no process has this id. The catch
                // below treats that as the process having already exited.
                using (Process process = Process.GetProcessById(processId))
                {
                    if (process.HasExited) { return true; }
                    if (!process.WaitForExit((int)maximalisVarakozas.TotalMilliseconds))
                    { hibaUzenet = "Az előző LELTÁR-példány nem állt le a megadott időn belül."; return false; }
                }
                return true;
            }
            catch (System.ArgumentException) { return true; }
            catch (System.Exception ex) { hibaUzenet = "Az előző LELTÁR-példány leállásának ellenőrzése nem sikerült: " + ex.Message; return false; }
        }

        /// <summary>
        /// Unlike its neighbours, this method throws on bad input rather than returning a message.
        /// </summary>
        internal static ProcessStartInfo KeszitUjrainditasiFolyamatInditast(string alkalmazasUt, int jelenlegiProcessId)
        {
            if (string.IsNullOrWhiteSpace(alkalmazasUt))
            { throw new System.ArgumentException("Az alkalmazás futtatható fájljának útvonala kötelező.", nameof(alkalmazasUt)); }
            if (jelenlegiProcessId <= 0) { throw new System.ArgumentOutOfRangeException(nameof(jelenlegiProcessId)); }
            // The working directory is the executable's folder. If GetDirectoryName returns null,
            // it falls back to AppContext.BaseDirectory.
            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = alkalmazasUt, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(alkalmazasUt) ?? System.AppContext.BaseDirectory };
            // ArgumentList passes the value without manual quoting, and the invariant culture
            // keeps the digits in the plain form the parser expects.
            startInfo.ArgumentList.Add(HelyreallitasiPidArgumentumPrefix + jelenlegiProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return startInfo;
        }

        /// <summary>
        /// Refuses while the flag is set, so a failure during a recovered instance's startup does
        /// not launch yet another instance.
        /// </summary>
        internal static bool MegprobalAutomatikusUjrainditast(out string hibaUzenet)
        {
            hibaUzenet = "";
            if (!AutomatikusUjrainditasEngedelyezett)
            {
                hibaUzenet = "Az automatikusan helyreálló példány indulása még folyamatban van; újabb automatikus újraindítás nem indítható.";
                return false;
            }
            try
            {
                string processPath = System.Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(processPath)) { hibaUzenet = "A futó LELTÁR-program végrehajtható fájljának útvonala nem állapítható meg."; return false; }
                // Process.Start can return null without throwing, which is handled separately
                // below.
                Process process = Process.Start(KeszitUjrainditasiFolyamatInditast(processPath, System.Environment.ProcessId));
                if (process == null) { hibaUzenet = "Az új LELTÁR-példány folyamata nem indult el."; return false; }
                // Disposing releases only this handle; the started process keeps running.
                process.Dispose();
                return true;
            }
            catch (System.Exception ex) { hibaUzenet = "Az automatikus LELTÁR-újraindítás nem indítható: " + ex.Message; return false; }
        }
    }
}
