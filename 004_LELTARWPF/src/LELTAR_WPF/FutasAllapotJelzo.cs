/*
 * Keeps a marker file for each active database path so that the next start can tell whether the
 * previous run ended without a proper shutdown. Letrehoz reads any existing marker, then writes a
 * fresh one; JelziSzabalyosLeallast deletes it on an orderly exit. A marker left on disk therefore
 * means the last run never reached that call.
 */
using System.IO;
using System.Text;
using System;

namespace LELTAR_WPF
{
    internal sealed class FutasAllapotJelzo
    {
        private bool szabalyosLeallasJelezve;

        private FutasAllapotJelzo(string jelzoFajlUt, bool? elozoFutasSzabalyosanZarult)
        {
            JelzoFajlUt = jelzoFajlUt;
            ElozoFutasSzabalyosanZarult = elozoFutasSzabalyosanZarult;
        }
        internal string JelzoFajlUt { get; }
        /// <summary>
        /// Either false, when a marker from an earlier run was still present, or null, when there
        /// was none; Letrehoz never sets it to true.
        /// </summary>
        internal bool? ElozoFutasSzabalyosanZarult { get; }

        internal static FutasAllapotJelzo Letrehoz(
            string gyokerKonyvtarUt,
            string aktivAdatbazisUt,
            EgyPeldanyosAlkalmazasZar egyPeldanyosZar)
        {
            ArgumentNullException.ThrowIfNull(egyPeldanyosZar);
            if (!egyPeldanyosZar.Megszerezve)
                throw new InvalidOperationException("Futásjelzőt csak az egyetlen futó példány írhat.");

            // The full path is upper-cased, so the same database reached through a relative path
            // or with different letter case maps to the same marker file.
            string aktivUtJelolo = Path.GetFullPath(aktivAdatbazisUt).ToUpperInvariant();
            string adatbazisJele = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(aktivUtJelolo)));
            string jelzoKonyvtarUt = Path.Combine(gyokerKonyvtarUt, "FutasAllapot");
            string jelzoFajlUt = Path.Combine(jelzoKonyvtarUt, adatbazisJele + ".running");
            bool? elozoFutasSzabalyosanZarult = null;
            try
            {
                // Only the file's existence matters here: a successful read means a marker was
                // left behind. Other I/O errors are not caught and propagate to the caller.
                File.ReadAllText(jelzoFajlUt);
                elozoFutasSzabalyosanZarult = false;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }

            Directory.CreateDirectory(jelzoKonyvtarUt);
            // The marker is first written to a uniquely named temporary file and then moved into
            // place, so the real marker is never seen half-written.
            string ideiglenesJelzoFajlUt = Path.Combine(jelzoKonyvtarUt, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                byte[] jelzoPeldany = Encoding.UTF8.GetBytes($"LELTAR futas folyamatban\n{Guid.NewGuid():N}");
                using (FileStream jelzoFajl = new(
                    ideiglenesJelzoFajlUt,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    jelzoFajl.Write(jelzoPeldany);
                    jelzoFajl.Flush(flushToDisk: true);
                }
                File.Move(ideiglenesJelzoFajlUt, jelzoFajlUt, overwrite: true);
            }
            finally
            {
                // This runs only if writing or moving failed, and removes the leftover temporary
                // file.
                if (File.Exists(ideiglenesJelzoFajlUt))
                    File.Delete(ideiglenesJelzoFajlUt);
            }

            return new FutasAllapotJelzo(jelzoFajlUt, elozoFutasSzabalyosanZarult);
        }

        internal void JelziSzabalyosLeallast()
        {
            if (szabalyosLeallasJelezve)
                return;
            // The flag is set only after the delete succeeds, so a failed delete can be retried by
            // calling again.
            File.Delete(JelzoFajlUt);
            szabalyosLeallasJelezve = true;
        }
    }
}
