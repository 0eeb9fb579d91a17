/*
 * Builds the row shown for one NavUgyletBizonylat in a selection list. The record exposes the
 * document's number, issue date, amounts and currency suffix as bindable properties. Letrehoz
 * computes the numbers of the linked documents once, from the link list. Osszegek and
 * ElolegLevonasok build text summaries, and both show a missing amount as "nincs közölve" through
 * Penz.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System.Collections.Generic;
using System;
using System.Linq;

namespace LELTAR_WPF
{
    internal sealed record NavUgyletValasztoSor(
        NavUgyletBizonylat Bizonylat,
        string KapcsoltBizonylatok)
    {
        public string Szamlaszam => Bizonylat.Kivonat.Bizonylatszam;
        public DateTime? Kelte => Bizonylat.Szamla.KiallitasDatuma;
        public string Datum => Kelte == null ? "nincs közölve" : KijelzesiFormatumKezelo.FormazDatumot(Kelte.Value);
        public decimal? Netto => Bizonylat.Szamla.NettoOsszeg;
        public decimal? Afa => Bizonylat.Szamla.AfaOsszeg;
        public decimal? Brutto => Bizonylat.Szamla.BruttoOsszeg;
        public string Penznem => NavBejovoTetelSor.PenznemUtotag(Bizonylat.Szamla.Penznem);

        /// <summary>
        /// Collects the distinct, non-blank ElolegSzamlaszam values of the invoice's items and
        /// joins them with "; ". The comparison is ordinal, so values that differ only in case stay
        /// separate.
        /// </summary>
        public string NavHivatkozas =>
            string.Join("; ", Bizonylat.Szamla.Tetelek
                .Select(t => t.ElolegSzamlaszam)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal));

        internal static NavUgyletValasztoSor Letrehoz(
            NavUgyletBizonylat item,
            IReadOnlyList<NavUgyletBizonylat> invoices,
            IReadOnlyList<NavElolegUgyletKapcsolat> links)
        {
            // A link counts when item is at either end of it, and the key at the other end is
            // shown as that invoice's number. If invoices lacks that key, "Nincs letöltve" is
            // shown instead. For example, links X→item and item→Y with only Y loaded give "Nincs
            // letöltve; " followed by Y's number. Repeated texts collapse into one.
            var kapcsolatok = string.Join("; ", links
                .Where(k => k.ElolegKulcs == item.Kulcs || k.VegszamlaKulcs == item.Kulcs)
                .Select(k => k.ElolegKulcs == item.Kulcs ? k.VegszamlaKulcs : k.ElolegKulcs)
                .Select(key => invoices.FirstOrDefault(i => i.Kulcs == key)?.Kivonat.Bizonylatszam ?? "Nincs letöltve")
                .Distinct(StringComparer.Ordinal));
            return new NavUgyletValasztoSor(item, kapcsolatok);
        }

        internal static string Osszegek(NavUgyletBizonylat item) =>
            "Nettó: " + Penz(item.Szamla.NettoOsszeg, item) +
            " · ÁFA: " + Penz(item.Szamla.AfaOsszeg, item) +
            " · Bruttó: " + Penz(item.Szamla.BruttoOsszeg, item);

        /// <summary>
        /// Produces one line per item that NavElolegFelismero.ElolegLevonas accepts, or an empty
        /// string when no item is accepted.
        /// </summary>
        internal static string ElolegLevonasok(NavUgyletBizonylat item) => string.Join(Environment.NewLine, item.Szamla.Tetelek
            .Where(NavElolegFelismero.ElolegLevonas)
            .Select(t => "Előleglevonás"
                + (string.IsNullOrWhiteSpace(t.ElolegSzamlaszam) ? "" : " · " + t.ElolegSzamlaszam)
                + ": nettó " + Penz(t.NettoOsszeg, item)
                + " · ÁFA " + Penz(t.AfaOsszeg, item)
                + " · bruttó " + Penz(t.BruttoOsszeg, item)));

        private static string Penz(decimal? value, NavUgyletBizonylat item) =>
            value == null ? "nincs közölve" : NavBejovoTetelSor.FormazPenz(value, item.Szamla.Penznem);
    }
}
