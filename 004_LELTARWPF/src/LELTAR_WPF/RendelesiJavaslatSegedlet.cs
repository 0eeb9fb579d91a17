/*
 * Defines read-only data for an order suggestion list: a product row with its stock, minimum,
 * quantity to order and candidate suppliers. Each supplier source trims its name, works out a
 * display name and builds a grouping key, and each row copies its sources into a fixed list and
 * preselects one when exactly one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LELTAR_WPF
{
    public sealed class RendelesiJavaslatForras
    {
        public RendelesiJavaslatForras(
            int? beszallitoId,
            string nev,
            DateTime? utolsoBeszerzes = null,
            string? rovidNev = null)
        {
            BeszallitoId = beszallitoId;
            // A null name becomes empty and is trimmed before the display name and the key are
            // built from it.
            Nev = (nev ?? "").Trim();
            MegjelenitettNev = LELTAR.Shared.BeszallitoNevKezelo.MegjelenitettNev(Nev, rovidNev);
            UtolsoBeszerzes = utolsoBeszerzes;
            // Supplier 7 gives "id:7", and a source without an id named "abc kft" gives "nev:ABC
            // KFT"; the prefixes keep the id keys and name keys from colliding, and invariant
            // casing keeps the keys the same on every culture.
            CsoportKulcs = beszallitoId.HasValue
                ? "id:" + beszallitoId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "nev:" + Nev.ToUpperInvariant();
        }

        public int? BeszallitoId { get; }
        public string Nev { get; }
        public string MegjelenitettNev { get; }
        public string CsoportKulcs { get; }
        public DateTime? UtolsoBeszerzes { get; }
    }

    public sealed class RendelesiJavaslatSor
    {
        public RendelesiJavaslatSor(
            int termekId,
            string termekNev,
            string mertekegyseg,
            decimal? keszlet,
            decimal minimum,
            decimal? rendelendo,
            bool leltarozatlan,
            IReadOnlyList<RendelesiJavaslatForras> forrasok)
        {
            TermekId = termekId;
            TermekNev = termekNev ?? "";
            Mertekegyseg = mertekegyseg ?? "";
            Keszlet = keszlet;
            Minimum = minimum;
            Rendelendo = rendelendo;
            Leltarozatlan = leltarozatlan;
            // The sources are copied, so later changes to the caller's list do not affect the row;
            // null becomes an empty list.
            Forrasok = Array.AsReadOnly((forrasok ?? Array.Empty<RendelesiJavaslatForras>()).ToArray());
            // With zero or several sources nothing is preselected.
            KezdetiForras = Forrasok.Count == 1 ? Forrasok[0] : null;
        }

        public int TermekId { get; }
        public string TermekNev { get; }
        public string Mertekegyseg { get; }
        public decimal? Keszlet { get; }
        public decimal Minimum { get; }
        public decimal? Rendelendo { get; }
        public bool Leltarozatlan { get; }
        public IReadOnlyList<RendelesiJavaslatForras> Forrasok { get; }
        public RendelesiJavaslatForras? KezdetiForras { get; }
    }
}
