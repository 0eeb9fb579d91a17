/*
 * Loads and saves the invoice issuer's company details. When a shared company-store connection is
 * set it uses that; otherwise it reads and writes a JSON file in the roaming data folder.
 * BekotKozosCegtarat installs the connection, after which the parameterless Betolt and Ment
 * delegate to it. KozosCegtarUt picks the shared database location. KorabbiAktivKibocsato looks up
 * the issuer bound to a given program data path and falls back to the JSON file. File saves go
 * through a temporary file that is then moved over the target.
 */
using System;
using System.Data;
using System.IO;
using System.Text.Json;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    internal static class SzamlakibocsatoBeallitasTarolo
    {
        private static readonly string FajlUt = Path.Combine(
            LELTAR.Shared.LeltarKozosUtvonalak.BarangoloAdatKonyvtarUt,
            "szamlakibocsato.json");

        /// <summary>
        /// Shared static state: when non-null, the parameterless Betolt and Ment and the Szamlahoz
        /// check go through the shared store instead of the JSON file.
        /// </summary>
        internal static LeltarKozosCegKapcsolat? KozosKapcsolat { get; set; }

        internal static void BekotKozosCegtarat()
        {
            // The store and the save routine are passed as delegates, so they run when the
            // connection calls them rather than here.
            KozosKapcsolat = new LeltarKozosCegKapcsolat(
                () => new LELTAR.Shared.KozosCegAdattar(
                    KozosCegtarUt(),
                    !LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi),
                db => SqliteAdatbazisService.MentKibocsatotAtomikusan(db));
        }

        internal static string KozosCegtarUt()
        {
            // The platform's default shared path is used only when this is not an import trial and
            // the data directory is the application's own directory name. Otherwise a separate
            // cegek.db beside the JSON file is used, so other data folders get their own company
            // store.
            return !LELTAR.Shared.LeltarProgramValtozatKezelo.ImportKiserlet
                && LELTAR.Shared.LeltarProgramValtozatKezelo.AdatKonyvtarRelativUt
                    == LELTAR.Shared.LeltarProgramValtozatKezelo.AlkalmazasKonyvtarNev
                ? LELTAR.Shared.KozosCegAdattar.AlapertelmezettUt(
                    !LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi)
                : Path.Combine(Path.GetDirectoryName(FajlUt)!, "cegek.db");
        }

        internal static LELTAR.Shared.KozosCegAdatok? KorabbiAktivKibocsato(
            string aktivUt,
            string munkamasolat)
        {
            var eleresiUt = KozosCegtarUt();

            if (File.Exists(eleresiUt))
            {
                try
                {
                    var tar = new LELTAR.Shared.KozosCegAdattar(
                        eleresiUt,
                        !LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi);
                    // The key uses the uppercased full path, so differently cased or relative
                    // spellings of the same path map to one binding.
                    var programKulcs = "LELTAR:"
                        + Path.GetFullPath(aktivUt).ToUpperInvariant();
                    var adat = LeltarKozosCegKapcsolat.KorabbiKotes(
                        tar,
                        programKulcs,
                        () => LELTAR.Shared.SqliteDataSetTarolo.Betolt(munkamasolat));

                    if (adat is not null)
                        return adat;
                }
                catch (Exception ex) when (
                    ex is IOException
                        or InvalidDataException
                        or UnauthorizedAccessException
                        or Microsoft.Data.Sqlite.SqliteException
                        or JsonException
                        or FormatException)
                {
                    // A régi JSON-fájlból induló visszalépési út érintetlen.
                }
            }

            // Reached when the database file is missing, when the lookup fails with one of the
            // listed errors, or when it finds no binding; the JSON settings are then converted
            // instead.
            return LeltarKozosCegKapcsolat.Kozos(Betolt(FajlUt));
        }

        internal static SzamlakibocsatoBeallitasok Betolt()
        {
            // The JSON file is read when there is no connection or when the connection returns
            // null.
            return KozosKapcsolat?.Betolt() ?? Betolt(FajlUt);
        }

        internal static bool TryBetolt(
            out SzamlakibocsatoBeallitasok adatok,
            out string hiba)
        {
            try
            {
                // Wraps Betolt so callers get an error message instead of an exception; on failure
                // adatok is null despite its non-nullable type.
                adatok = Betolt();
                hiba = "";
                return true;
            }
            catch (Exception ex)
            {
                adatok = null!;
                hiba = "A közös cégadatok nem tölthetők be: " + ex.Message;
                return false;
            }
        }

        internal static SzamlakibocsatoBeallitasok? Szamlahoz(DataRow fejlec)
        {
            // Returns current settings only when there is no shared connection and the invoice
            // header row has no recorded snapshot; otherwise it returns null.
            return KozosKapcsolat is null
                && !LELTAR.Shared.SzamlaPillanatkepFejlecOlvaso
                    .VanRogzitettPillanatkep(fejlec)
                ? Betolt()
                : null;
        }

        internal static SzamlakibocsatoBeallitasok Betolt(string fajlUt)
        {
            try
            {
                // Every failure, including an unreadable file or invalid JSON, yields default
                // settings rather than an exception, so a broken file looks the same as a missing
                // one.
                if (string.IsNullOrWhiteSpace(fajlUt) || !File.Exists(fajlUt))
                    return new SzamlakibocsatoBeallitasok();

                var json = File.ReadAllText(fajlUt);
                return JsonSerializer.Deserialize<SzamlakibocsatoBeallitasok>(json)
                    ?? new SzamlakibocsatoBeallitasok();
            }
            catch
            {
                return new SzamlakibocsatoBeallitasok();
            }
        }

        internal static void Ment(SzamlakibocsatoBeallitasok beallitasok)
        {
            if (KozosKapcsolat is not null)
            {
                KozosKapcsolat.Ment(beallitasok);
                return;
            }

            Ment(FajlUt, beallitasok);
        }

        internal static void Ment(string fajlUt, SzamlakibocsatoBeallitasok beallitasok)
        {
            if (string.IsNullOrWhiteSpace(fajlUt))
                throw new ArgumentException(
                    "A beállításfájl útvonala kötelező.",
                    nameof(fajlUt));

            if (beallitasok is null)
                throw new ArgumentNullException(nameof(beallitasok));

            var konyvtar = Path.GetDirectoryName(fajlUt);

            if (!string.IsNullOrWhiteSpace(konyvtar))
                Directory.CreateDirectory(konyvtar);

            // A unique temp name next to the target keeps simultaneous saves from colliding and
            // keeps the final move within the same folder.
            var ideiglenesUt = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                File.WriteAllText(
                    ideiglenesUt,
                    JsonSerializer.Serialize(
                        beallitasok,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        }));

                // The target is replaced in a single move, so a reader sees either the old file or
                // the new one, not a partial write.
                File.Move(ideiglenesUt, fajlUt, true);
            }
            finally
            {
                // Only a failed write or move leaves the temp file behind; it is removed here, and
                // any exception still propagates.
                if (File.Exists(ideiglenesUt))
                    File.Delete(ideiglenesUt);
            }
        }
    }
}
