/*
 * Loads and saves printer settings as indented JSON in a shared settings directory, and runs the
 * migration on both paths. Loading reads the file, fills in missing lists and migrates, and any
 * failure returns default settings. Saving migrates first, writes a uniquely named temporary file,
 * moves it over the target, then raises the change event. The migration turns a lone legacy label
 * printer name into an active profile. Below the current version it also converts calibration
 * shifts into profile offsets, deduplicates calibrations and clears all margin fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class NyomtatoBeallitasMigracioKezelo
    {
        /// <summary>
        /// At or above this version, the offset conversion, deduplication and margin clearing are
        /// skipped.
        /// </summary>
        internal const int AktualisVerzio = 3;

        internal static void Alkalmaz(NyomtatoBeallitasok beallitasok)
        {
            if (beallitasok == null)
            {
                throw new ArgumentNullException(nameof(beallitasok));
            }
            beallitasok.CimkeKalibraciok ??= new List<CimkeKalibracio>();
            beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
            // Sits before the version check, so it runs on every call, but only when no profile
            // exists yet; an existing profile list is never replaced.
            if (beallitasok.CimkeNyomtatoProfilok.Count == 0 &&
                !string.IsNullOrWhiteSpace(beallitasok.CimkeNyomtato))
            {
                var profil = new CimkeNyomtatoProfil
                {
                    WindowsNyomtatoNev = beallitasok.CimkeNyomtato,
                    Aktiv = true
                };
                beallitasok.CimkeNyomtatoProfilok.Add(profil);
                beallitasok.AktivCimkeNyomtatoProfilAzonosito = profil.Azonosito;
            }
            if (beallitasok.BeallitasVerzio >= AktualisVerzio)
            {
                return;
            }
            foreach (var profil in beallitasok.CimkeNyomtatoProfilok)
            {
                AlkalmazRegiKalibraciot(profil, beallitasok.CimkeKalibraciok);
            }
            // Null entries and blank names are dropped, and names equal except for case collapse
            // to the later entry, e.g. "Zebra" then "ZEBRA" keeps only "ZEBRA".
            beallitasok.CimkeKalibraciok = beallitasok.CimkeKalibraciok
                .Where(static x => x != null && !string.IsNullOrWhiteSpace(x.Nyomtato))
                .GroupBy(static x => x.Nyomtato, StringComparer.OrdinalIgnoreCase)
                .Select(static csoport => csoport.Last())
                .ToList();
            // Margins are cleared on both profiles and calibrations once per upgrade, after the
            // offsets have been taken over.
            foreach (var profil in beallitasok.CimkeNyomtatoProfilok)
            {
                profil.JobbUresHelyMm = null;
                profil.BalUresHelyMm = null;
                profil.AlsoUresHelyMm = null;
                profil.FelsoUresHelyMm = null;
            }
            foreach (var kalibracio in beallitasok.CimkeKalibraciok)
            {
                kalibracio.JobbUresHelyMm = null;
                kalibracio.BalUresHelyMm = null;
                kalibracio.AlsoUresHelyMm = null;
                kalibracio.FelsoUresHelyMm = null;
            }
            // Stamping the version makes later loads and saves return early at the version check.
            beallitasok.BeallitasVerzio = AktualisVerzio;
        }

        internal static void AlkalmazRegiKalibraciot(
            CimkeNyomtatoProfil profil,
            IEnumerable<CimkeKalibracio> kalibraciok)
        {
            if (profil == null)
            {
                throw new ArgumentNullException(nameof(profil));
            }
            // A profile that already has a nonzero offset, or lacks a positive DPI on either axis,
            // keeps its values.
            if (profil.OffsetX != 0 || profil.OffsetY != 0 ||
                profil.TenylegesDpiX <= 0 || profil.TenylegesDpiY <= 0)
            {
                return;
            }
            // The last entry whose printer name matches case-insensitively wins, the same entry
            // the deduplication keeps.
            var kalibracio = (kalibraciok ?? Enumerable.Empty<CimkeKalibracio>()).LastOrDefault(x =>
                x != null && string.Equals(
                    x.Nyomtato,
                    profil.WindowsNyomtatoNev,
                    StringComparison.OrdinalIgnoreCase));
            if (kalibracio == null)
            {
                return;
            }
            // Each axis uses its own shift and the profile's own DPI.
            profil.OffsetX = CimkeKalibracio.Pont(kalibracio.EltolasX, profil.TenylegesDpiX);
            profil.OffsetY = CimkeKalibracio.Pont(kalibracio.EltolasY, profil.TenylegesDpiY);
        }
    }

    internal static class NyomtatoBeallitasTarolo
    {
        /// <summary>
        /// Raised only after a save succeeds, because any exception before the invoke skips it.
        /// </summary>
        internal static event Action? Valtozott;
        private static readonly string FajlUt = Path.Combine(
            LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt, "nyomtatok.json");

        internal static NyomtatoBeallitasok Betolt()
        {
            try
            {
                if (!File.Exists(FajlUt))
                {
                    return new NyomtatoBeallitasok();
                }

                var szoveg = File.ReadAllText(FajlUt);
                // A file holding the JSON literal null also yields defaults.
                var beallitasok = JsonSerializer.Deserialize<NyomtatoBeallitasok>(
                    szoveg) ?? new NyomtatoBeallitasok();
                beallitasok.CimkeKalibraciok ??= new List<CimkeKalibracio>();
                beallitasok.CimkeNyomtatoProfilok ??= new List<CimkeNyomtatoProfil>();
                NyomtatoBeallitasMigracioKezelo.Alkalmaz(beallitasok);
                return beallitasok;
            }
            catch
            {
                // Read, parse and migration errors all yield defaults, so a corrupt file does not
                // stop loading; the next save overwrites it.
                return new NyomtatoBeallitasok();
            }
        }
        internal static void Ment(NyomtatoBeallitasok beallitasok)
        {
            if (beallitasok == null)
            {
                throw new ArgumentNullException(nameof(beallitasok));
            }

            NyomtatoBeallitasMigracioKezelo.Alkalmaz(beallitasok);
            Directory.CreateDirectory(Path.GetDirectoryName(FajlUt)!);
            // The GUID suffix keeps concurrent savers from writing to the same temporary file.
            var ideiglenesFajlUt = FajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(
                    ideiglenesFajlUt,
                    JsonSerializer.Serialize(beallitasok, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
                // The target is only replaced after the full text has been written, so a failed
                // write leaves the old file intact.
                File.Move(ideiglenesFajlUt, FajlUt, overwrite: true);
            }
            finally
            {
                // Removes the temporary file left behind when the write or the move throws; after
                // a successful move it no longer exists.
                if (File.Exists(ideiglenesFajlUt))
                {
                    File.Delete(ideiglenesFajlUt);
                }
            }
            Valtozott?.Invoke();
        }
    }
}
