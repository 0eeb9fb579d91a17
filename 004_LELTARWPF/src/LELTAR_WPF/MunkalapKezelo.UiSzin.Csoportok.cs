/*
 * Builds a map from group keys to the property names bound to each key. A name is listed only once
 * per key, and keys with no text are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class UiSzinBekotesElemzes
    {
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "A" and "a" are separate groups.
        /// </summary>
        public Dictionary<string, List<string>> Kapcsolatok { get; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        internal void Hozzaad(string csoportKulcs, string tulajdonsag)
        {
            // Only the key is checked; the property name is stored as given.
            if (string.IsNullOrWhiteSpace(csoportKulcs))
            {
                return;
            }

            if (!Kapcsolatok.TryGetValue(csoportKulcs, out List<string> tulajdonsagok))
            {
                tulajdonsagok = new List<string>();
                Kapcsolatok.Add(csoportKulcs, tulajdonsagok);
            }

            // List.Contains keeps each name once per key, in the order first added. The check
            // scans the list linearly.
            if (!tulajdonsagok.Contains(tulajdonsag))
            {
                tulajdonsagok.Add(tulajdonsag);
            }
        }
    }
}
}
