/*
 * Refuses a second start of a NAV restore for the same DataSet and trimmed request id, and counts
 * the restores still running per DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF
{
    /// <summary>
    /// Megakadályozza, hogy egyazon NAV-azonosítójú helyreállítás másodszor is elinduljon,
    /// és nyilvántartja a folyamatban lévő helyreállításokat.
    /// </summary>
    internal sealed class NavHelyreallitasInditasNyilvantarto
    {
        private readonly HashSet<(DataSet Adatbazis, string RequestId)> _folyamatban = new();
        /// <summary>
        /// Never cleared, so a key that was tried once stays refused even after Befejez.
        /// </summary>
        private readonly HashSet<(DataSet Adatbazis, string RequestId)> _megprobalva = new();

        /// <summary>
        /// Returns false for null or blank input and for a key tried before; otherwise marks the
        /// key as tried and running.
        /// </summary>
        internal bool MegprobalInditani(DataSet adatbazis, string requestId)
        {
            if (adatbazis == null || string.IsNullOrWhiteSpace(requestId)) return false;
            var kulcs = (adatbazis, requestId.Trim());
            if (!_megprobalva.Add(kulcs)) return false;
            _folyamatban.Add(kulcs);
            return true;
        }

        internal void Befejez(DataSet adatbazis, string requestId)
        {
            if (adatbazis == null || string.IsNullOrWhiteSpace(requestId)) return;
            _folyamatban.Remove((adatbazis, requestId.Trim()));
        }

        /// <summary>
        /// Matches entries by DataSet reference; null gives 0.
        /// </summary>
        internal int FolyamatbanLevoDb(DataSet adatbazis) => adatbazis == null ? 0 : _folyamatban.Count(elem => ReferenceEquals(elem.Adatbazis, adatbazis));
    }
}
