/*
 * Builds a preview of tabular import data, with or without a header row. Each column gets a unique
 * name, and every data row is padded to the width of the widest row. The records below describe a
 * source made of named sheets of numbered rows, plus an optional character Elvalaszto.
 */
using System.Collections.Generic;
using System.Linq;

namespace LELTAR.Shared
{
    /// <summary>Az importálandó forrás előnézete egyedi oszlopfejlécekkel és kiegészített sorokkal.</summary>
    public sealed record ImportForrasElonezet(string[] Fejlecek, string[] NyersFejlecek, List<string[]> Sorok)
    {
        public static ImportForrasElonezet Keszit(IEnumerable<IReadOnlyList<string>> forras, bool vanFejlec, int maxSorok = int.MaxValue)
        {
            List<IReadOnlyList<string>> sorok = forras.ToList();
            // The column count is the length of the longest row, header included. DefaultIfEmpty
            // makes it 0 for an empty source instead of letting Max throw.
            int oszlopok = sorok.Select(s => s.Count).DefaultIfEmpty().Max();
            string[] nyersFejlecek = vanFejlec && sorok.Count > 0 ? sorok[0].ToArray() : System.Array.Empty<string>();

            string[] fejlecek = new string[oszlopok];
            HashSet<string> foglalt = new HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < oszlopok; i++)
            {
                // Blank or missing headers become Oszlop n, numbered from 1. Names are compared
                // ordinally, so a repeated name gets a counter suffix; for example, A, A, A become
                // A, A (1), A (2).
                string alap = i < nyersFejlecek.Length && !string.IsNullOrWhiteSpace(nyersFejlecek[i])
                    ? nyersFejlecek[i].Trim()
                    : $"Oszlop {i + 1}";
                string nev = alap;
                int szamlalo = 1;
                while (!foglalt.Add(nev))
                {
                    nev = $"{alap} ({szamlalo})";
                    szamlalo++;
                }
                fejlecek[i] = nev;
            }

            // The header row is skipped, and rows with only blank cells are dropped before
            // maxSorok is applied. Short rows and null cells are then filled with empty strings.
            List<string[]> adatSorok = sorok
                .Skip(vanFejlec ? 1 : 0)
                .Where(sor => sor.Any(cella => !string.IsNullOrWhiteSpace(cella)))
                .Take(maxSorok)
                .Select(sor =>
                {
                    string[] cellak = new string[oszlopok];
                    for (int i = 0; i < cellak.Length; i++)
                        cellak[i] = i >= sor.Count ? "" : sor[i] ?? "";
                    return cellak;
                })
                .ToList();

            return new ImportForrasElonezet(fejlecek, nyersFejlecek, adatSorok);
        }
    }

    public sealed record ImportTablaSor(int Sorszam, IReadOnlyList<string> Cellak);

    public sealed record ImportMunkalap(string Nev, IReadOnlyList<ImportTablaSor> Sorok);

    public sealed record ImportForras(IReadOnlyList<ImportMunkalap> Lapok, char? Elvalaszto);
}
