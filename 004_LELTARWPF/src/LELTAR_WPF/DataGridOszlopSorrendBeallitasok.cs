/*
 * Keeps per-view DataGrid layout settings and reads and writes them as one JSON file in the shared
 * settings directory. Each dictionary is keyed by a view key: column order, column widths, and
 * splitter and panel values. `Rogzit` replaces a view's column order and `Keres` reads it back.
 * Loading returns empty settings when the file is missing or cannot be read. Saving writes a
 * uniquely named temporary file next to the target and then moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LELTAR.Shared;
using System.IO;

namespace LELTAR_WPF
{
    internal sealed class DataGridOszlopSorrendBeallitasok
    {
        /// <summary>
        /// Stores a list of column identifiers for each view key.
        /// </summary>
        public Dictionary<string, List<string>> Nezetek { get; set; } =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Outer key is the view key and inner key is a column identifier, so each column's width is
    /// saved per view.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> Szelessegek { get; set; } =
        new Dictionary<string, Dictionary<string, double>>();

    public Dictionary<string, string[]> Splitterek { get; set; } =
        new Dictionary<string, string[]>();

    public Dictionary<string, double[]> Panelek { get; set; } =
        new Dictionary<string, double[]>();

        /// <summary>
        /// Returns the stored list itself, not a copy. Falls back to an empty array for a blank
        /// key, a null dictionary, a missing entry or a null list.
        /// </summary>
        internal IReadOnlyList<string> Keres(string nezetKulcs)
        {
            return !string.IsNullOrWhiteSpace(nezetKulcs) &&
                Nezetek != null &&
                Nezetek.TryGetValue(nezetKulcs, out List<string> sorrend) &&
                sorrend != null
                ? sorrend
                : Array.Empty<string>();
        }

        /// <summary>
        /// Replaces any earlier order for the key, dropping blank entries and keeping the first of
        /// any duplicates, so ["A", " ", "B", "A"] is stored as ["A", "B"].
        /// </summary>
        internal void Rogzit(string nezetKulcs, IEnumerable<string> sorrend)
        {
            if (string.IsNullOrWhiteSpace(nezetKulcs))
                throw new ArgumentException("A DataGrid nézetkulcsa nem lehet üres.", nameof(nezetKulcs));
            if (sorrend == null)
                throw new ArgumentNullException(nameof(sorrend));

            // The dictionary can be null after deserializing JSON that sets it to null.
            if (Nezetek == null)
                Nezetek = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            Nezetek[nezetKulcs] = sorrend.
                Where(ertek => !string.IsNullOrWhiteSpace(ertek)).
                Distinct(StringComparer.Ordinal).
                ToList();
        }
    }

    internal static class DataGridOszlopSorrendTarolo
    {
        private static readonly string FajlUt = Path.Combine(
            LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt,
            "datagrid_oszlopsorrend.json");

        internal static DataGridOszlopSorrendBeallitasok Betolt() => Betolt(FajlUt);

        internal static DataGridOszlopSorrendBeallitasok Betolt(string fajlUt)
        {
            // Any exception while reading or parsing is swallowed, and the caller gets fresh empty
            // settings. JSON that is the literal null is handled the same way.
            try
            {
                return !File.Exists(fajlUt) ? new DataGridOszlopSorrendBeallitasok()
                    : JsonSerializer.Deserialize<DataGridOszlopSorrendBeallitasok>(File.ReadAllText(fajlUt)) ?? new DataGridOszlopSorrendBeallitasok();
            }
            catch
            { return new DataGridOszlopSorrendBeallitasok(); }
        }

        internal static void Ment(DataGridOszlopSorrendBeallitasok beallitasok) => Ment(FajlUt, beallitasok);

        internal static void Ment(string fajlUt, DataGridOszlopSorrendBeallitasok beallitasok)
        {
            if (beallitasok == null) throw new ArgumentNullException(nameof(beallitasok));
            string? konyvtar = Path.GetDirectoryName(fajlUt);
            if (!string.IsNullOrWhiteSpace(konyvtar)) Directory.CreateDirectory(konyvtar);
            // The "N" format gives 32 hex digits, so the name looks like
            // "datagrid_oszlopsorrend.json.<32 hex>.tmp". It sits in the same directory as the
            // target.
            string ideiglenesFajl = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // After a successful move the temporary file no longer exists. If writing or moving
            // fails, the finally block removes the leftover file and the exception still reaches
            // the caller.
            try
            {
                File.WriteAllText(ideiglenesFajl, JsonSerializer.Serialize(beallitasok, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(ideiglenesFajl, fajlUt, true);
            }
            finally
            { if (File.Exists(ideiglenesFajl)) File.Delete(ideiglenesFajl); }
        }
    }
}
