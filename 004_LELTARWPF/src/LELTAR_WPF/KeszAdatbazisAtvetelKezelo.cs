/*
 * Swaps a chosen SQLite database file into the active database path with validation at each step.
 * The source is loaded and checked, copied to a GUID-named work copy beside the target, and the
 * copy is checked again. An optional callback then runs, and the copy replaces the active file,
 * keeping the old file as a backup. The new active file is loaded once more; if that fails, the
 * backup is put back. Failures become a result object with a message. The nested ImportForras
 * migrates sources with a schema version below 53 into a temporary copy, which it deletes on
 * Dispose.
 */
using System;
using System.Data;
using System.IO;
using LELTAR.Shared;
using LELTAR_WPF.Licenc;

namespace LELTAR_WPF
{
    /// <summary>
    /// On success HibaUzenet is empty and Adatbazis holds the reloaded active data. On failure
    /// Adatbazis is null.
    /// </summary>
    internal sealed class KeszAdatbazisAtvetelEredmeny
    {
        internal bool Sikeres { get; set; }
        internal string HibaUzenet { get; set; }
        internal DataSet? Adatbazis { get; set; }
        internal KeszletertekTortenetVizsgalat? KeszletertekVizsgalat { get; set; }
    }

    /// <summary>
    /// Ellenőrzés után egy kiválasztott SQLite-adatbázist atomikusan az aktív adatbázisfájl helyére tesz.
    /// </summary>
    internal static class KeszAdatbazisAtvetelKezelo
    {
        /// <summary>
        /// Checks write permission before starting, and again through the callback just before the
        /// swap. When no licence gate is active, both checks are skipped. Only
        /// InvalidOperationException is turned into a failed result here.
        /// </summary>
        internal static KeszAdatbazisAtvetelEredmeny Atvesz(string forrasFajlUt)
        {
            try
            {
                BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
                return Atvesz(forrasFajlUt, AktivAdatbazisFajlKezelo.AktivAdatbazisUt(),
                    _ => BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot());
            }
            catch (System.InvalidOperationException hiba) { return Hiba(hiba.Message); }
        }

        /// <summary>
        /// The source is validated before any file is touched, so a bad source leaves the active
        /// file and its folder unchanged.
        /// </summary>
        internal static KeszAdatbazisAtvetelEredmeny Atvesz(string forrasFajlUt, string aktivUt, Action<string>? csereElott = null)
        {
            if (!SqliteAdatbazisService.TryLoadDatabaseFile(forrasFajlUt, out DataSet? csereAdat, out string? hibaUzenet))
            {
                return Hiba(hibaUzenet);
            }

            if (string.IsNullOrWhiteSpace(aktivUt)) { return Hiba("Az aktív adatbázis célútvonala kötelező."); }
            // Full paths are compared case-insensitively, so a differently written path to the
            // same file is also refused.
            if (string.Equals(Path.GetFullPath(forrasFajlUt), Path.GetFullPath(aktivUt), System.StringComparison.OrdinalIgnoreCase))
            { return Hiba("A kiválasztott fájl már maga az aktív adatbázis."); }
            string? aktivKonyvtar = Path.GetDirectoryName(aktivUt);
            if (string.IsNullOrWhiteSpace(aktivKonyvtar)) { return Hiba("Az aktív adatbázis célkönyvtára nem állapítható meg."); }
            // The work copy and backup sit in the target's folder, which keeps the Replace and
            // Move calls on one volume.
            Directory.CreateDirectory(aktivKonyvtar);

            // GUID names keep leftovers or parallel imports from colliding, since the copy below
            // refuses to overwrite.
            string munkamasolat = Path.Combine(aktivKonyvtar, $"active_database.import.{System.Guid.NewGuid():N}.tmp");
            string tartalekFajl = Path.Combine(aktivKonyvtar, $"active_database.import_replace_backup.{System.Guid.NewGuid():N}.db");
            try
            {
                // The source itself is only read. Checking the copy again catches a bad copy or a
                // source that changed after the first check.
                File.Copy(forrasFajlUt, munkamasolat, overwrite: false);
                if (!SqliteAdatbazisService.TryLoadDatabaseFile(munkamasolat, out DataSet? _, out string? masolatHiba))
                { throw new InvalidDataException("Az átvételhez készített másolat ellenőrzése sikertelen.\r\n\r\n" + masolatHiba); }

                // The callback receives the work copy's path. If it throws, the catch returns a
                // failure before the active file is touched.
                csereElott?.Invoke(munkamasolat);
                // Replace moves the work copy onto the active path and keeps the previous file as
                // the backup. With no existing active file, a plain Move is used and no backup
                // exists.
                if (File.Exists(aktivUt)) { File.Replace(munkamasolat, aktivUt, tartalekFajl, ignoreMetadataErrors: true); }
                else { File.Move(munkamasolat, aktivUt); }

                // This third load checks the file at its final location and also returns the
                // stock-value history check for the result.
                if (!SqliteAdatbazisService.TryLoadDatabaseFile(aktivUt, out DataSet? aktivAdat,
                    out string? ellenorzesHiba, out KeszletertekTortenetVizsgalat? keszletertekVizsgalat))
                {
                    // A korábbi aktív fájl csak akkor cserélődik vissza, ha az új végleges fájl visszaellenőrzése is sikertelen.
                    if (File.Exists(tartalekFajl)) { File.Replace(tartalekFajl, aktivUt, null, ignoreMetadataErrors: true); }
                    // This exception is caught below and returned as a failed result. The finally
                    // block still removes the work copy.
                    throw new InvalidDataException("Az átvett aktív adatbázis visszaellenőrzése sikertelen.\r\n\r\n" + ellenorzesHiba);
                }

                // The backup is deleted only after the final check passes.
                TorolHaLetezik(tartalekFajl);
                return new KeszAdatbazisAtvetelEredmeny
                {
                    Sikeres = true,
                    HibaUzenet = "",
                    Adatbazis = aktivAdat,
                    KeszletertekVizsgalat = keszletertekVizsgalat
                };
            }
            catch (System.Exception hiba) { return Hiba(hiba.Message); }
            finally { TorolHaLetezik(munkamasolat); }
        }

        /// <summary>
        /// Supplies a generic message when the error text is null.
        /// </summary>
        private static KeszAdatbazisAtvetelEredmeny Hiba(string? uzenet) => new()
        {
            Sikeres = false,
            HibaUzenet = uzenet ?? "Ismeretlen adatbázis-átvételi hiba.",
            Adatbazis = null
        };

        /// <summary>
        /// Swallows every error, so a locked file is simply left behind. A null path gives false
        /// from File.Exists and deletes nothing.
        /// </summary>
        private static void TorolHaLetezik(string? fajlUt)
        {
            try { if (File.Exists(fajlUt)) { File.Delete(fajlUt); } } catch { }
        }

        /// <summary>Előkészíti az importálandó adatbázist; régebbi sémaverzió esetén migrált munkamásolatot készít.</summary>
        internal sealed class ImportForras : System.IDisposable
        {
            /// <summary>
            /// True only when Ut is a migrated temporary copy this instance owns and must delete.
            /// </summary>
            private readonly bool munkamasolat;
            internal string Ut { get; }
            private ImportForras(string ut, bool munkamasolat) { Ut = ut; this.munkamasolat = munkamasolat; }
            /// <summary>
            /// A source at schema 53 or above is used in place. Otherwise the steps run in order:
            /// the migration plan, a pre-migration restore point of the active database, a snapshot
            /// of the source into a temporary file, and migration of that file.
            /// </summary>
            internal static ImportForras Elokeszit(string forras, string aktivUt)
            {
                if (string.Equals(Path.GetFullPath(forras), Path.GetFullPath(aktivUt), System.StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A kiválasztott fájl már maga az aktív adatbázis.");
                int verzio = SqliteDataSetTarolo.OlvasSemaVerziot(forras);
                if (verzio >= 53) return new ImportForras(forras, false);
                AdatbazisMigraciosTerv terv = AdatbazisMigracioKezelo.KeszitTerv(verzio, 53, AdatbazisSemaVerziok.RegisztraltMigraciok);
                KeszitMigracioElottiPontot(aktivUt);
                // The temporary file is placed beside the active database, and the path is assumed
                // to have a directory.
                string eredmenyUt = Path.Combine(Path.GetDirectoryName(aktivUt)!, "leltar-import-" + System.Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // Migration runs on the snapshot, so the chosen source file is not changed.
                    AdatbazisBiztonsagiMentesKezelo.KeszitSqlitePillanatkepet(forras, eredmenyUt);
                    using DataSet aktualis = AdatbazisSemaKezelo.CreateDatabaseBuildTarget();
                    AdatbazisMigracioKezelo.Vegrehajt(eredmenyUt, terv, aktualis);
                    return new ImportForras(eredmenyUt, true);
                }
                catch { TorolHaLetezik(eredmenyUt); throw; }
            }
            /// <summary>
            /// Deletes only an owned copy; a source used in place is never deleted.
            /// </summary>
            public void Dispose() { if (munkamasolat) TorolHaLetezik(Ut); }

            /// <summary>A sémaváltás előtti visszaváltási pont az aktív adatbázisról, ha már van nyilvántartott program–adatbázis pár.</summary>
            private static void KeszitMigracioElottiPontot(string aktivUt)
            {
                // Nothing is saved when there is no active file yet or when the first
                // program–database pair still has to be registered.
                VisszavaltasiPontTarolo store = VisszavaltasiPontTarolo.Aktualis();
                if (!File.Exists(aktivUt) || store.ElsoNyilvantartasSzukseges) return;
                // The snapshot is deleted in finally whether or not recording succeeds.
                // KeszitMigracioElottiPont must therefore take what it needs from the file during
                // the call.
                string mentes = Path.Combine(Path.GetDirectoryName(aktivUt)!, "leltar-migracio-elott-" + System.Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    AdatbazisBiztonsagiMentesKezelo.KeszitSqlitePillanatkepet(aktivUt, mentes);
                    store.KeszitMigracioElottiPont(mentes);
                }
                finally { TorolHaLetezik(mentes); }
            }
        }
    }
}
