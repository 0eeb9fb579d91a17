/*
 * Checks each line's stored net against a value recomputed from quantity, unit price and VAT rate,
 * and collects the lines whose VAT differs. It then requires the line sums to match the header
 * totals, and requires KeresMagyarazat to explain the rounding both for the whole invoice and for
 * each VAT-rate group. Any failed check returns an empty dictionary, never a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>
/// Forintos, normál NAV-számlánál azokat a tételeket adja vissza újraszámolt ÁFÁ-val és bruttóval, amelyek ÁFÁ-ja
/// eltér a mennyiségből és egységárból számolttól, de az eltérést a számlaszintű kerekítés megmagyarázza. Egyéb esetben üres.
/// </summary>
internal static class NavSzamlaszintuAfaKerekites
{
    internal static IReadOnlyDictionary<int, NavBejovoTetel> EllenorzottTetelek(
        NavBejovoSzamla szamla,
        IReadOnlyDictionary<int, (decimal? Kedvezmeny, decimal? Tetelkedvezmeny)>? kedvezmenyek = null)
    {
        Dictionary<int, NavBejovoTetel> eredmeny = [];
        // Sorszam values must be distinct because the result is keyed by them.
        if (szamla is null || szamla.Penznem != "HUF" || szamla.Kategoria != "NORMAL"
            || szamla.NettoOsszeg is null || szamla.AfaOsszeg is null || szamla.BruttoOsszeg is null
            || szamla.Tetelek.Count == 0
            || szamla.Tetelek.Select(t => t.Sorszam).Distinct().Count() != szamla.Tetelek.Count)
        {
            return eredmeny;
        }
        try
        {
            List<BeszerzesiEllenorzoSor> ellenorzes = [];
            List<(decimal Kulcs, decimal Elteres, decimal Netto, decimal Brutto)> eloirtElteresek = [];
            foreach (NavBejovoTetel tetel in szamla.Tetelek)
            {
                // One bad line rejects the whole invoice, not just that line. A line is bad if an
                // amount is missing, net or VAT is negative, the net/VAT/gross triple is
                // inconsistent, or the VAT rate cannot be read.
                if (tetel.NettoOsszeg is not decimal netto || tetel.AfaOsszeg is not decimal afa || tetel.BruttoOsszeg is not decimal brutto
                    || netto < 0m || afa < 0m || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(new ReszlegesBizonylatOsszegek(netto, afa, brutto))
                    || !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(tetel, out decimal afaKulcs))
                {
                    return new Dictionary<int, NavBejovoTetel>();
                }

                NavBejovoTetel normalizalt = NavBevetelezesTermekPotlasKezelo.NormalizalNavTetelt(
                    tetel,
                    kedvezmenyek?.GetValueOrDefault(tetel.Sorszam),
                    false);
                (decimal szamoltNetto, decimal szamoltAfa, decimal szamoltBrutto) = BizonylatSorOsszevono.BeszerzesiSorErtekek(normalizalt.Mennyiseg!.Value, normalizalt.Egysegar!.Value, afaKulcs, false, 2);
                // Only VAT and gross may differ from the recomputed values, and the net has to
                // match exactly.
                if (netto != szamoltNetto)
                {
                    return new Dictionary<int, NavBejovoTetel>();
                }
                ellenorzes.Add(new BeszerzesiEllenorzoSor(normalizalt.Mennyiseg!.Value, normalizalt.Egysegar!.Value, afaKulcs, false, "", true));
                // Stores the stated VAT minus the computed VAT, for example 270.00 − 269.99 =
                // 0.01, for the sign check per rate below.
                eloirtElteresek.Add((afaKulcs, afa - szamoltAfa, netto, brutto));
                // The returned line keeps the stated net and every other field and swaps in the
                // recomputed AfaOsszeg and BruttoOsszeg.
                if (afa != szamoltAfa)
                {
                    eredmeny.Add(tetel.Sorszam, tetel with { AfaOsszeg = szamoltAfa, BruttoOsszeg = szamoltBrutto });
                }
            }
            // The null-forgiving sums hold because the loop rejected any line with a missing
            // amount. An invoice whose VAT already matches everywhere yields an empty result.
            if (eredmeny.Count == 0
                || szamla.Tetelek.Sum(t => t.NettoOsszeg!.Value) != szamla.NettoOsszeg
                || szamla.Tetelek.Sum(t => t.AfaOsszeg!.Value) != szamla.AfaOsszeg
                || szamla.Tetelek.Sum(t => t.BruttoOsszeg!.Value) != szamla.BruttoOsszeg
                || BeszerzesiKerekitesEllenorzo.KeresMagyarazat(ellenorzes, szamla.NettoOsszeg.Value, szamla.BruttoOsszeg.Value) is null)
            {
                return new Dictionary<int, NavBejovoTetel>();
            }
            // Ugyanahhoz az ÁFA-kulcshoz tartozó sorok eltérése csak 0 vagy a csoport összesített eltérésével azonos előjelű lehet.
            foreach (var csoport in eloirtElteresek.GroupBy(t => t.Kulcs))
            {
                decimal elteres = csoport.Sum(t => t.Elteres);
                // Deviations of +0.01, +0.01 and 0 sum to +0.02 and pass. Deviations of +0.01 and
                // −0.01 sum to 0, whose sign differs from both nonzero lines, so the invoice is
                // rejected.
                if (csoport.Any(t => t.Elteres != 0m && Math.Sign(t.Elteres) != Math.Sign(elteres))
                    || BeszerzesiKerekitesEllenorzo.KeresMagyarazat(
                        ellenorzes.Where(s => s.AfaSzazalek == csoport.Key).ToArray(),
                        csoport.Sum(t => t.Netto),
                        csoport.Sum(t => t.Brutto)) is null)
                {
                    return new Dictionary<int, NavBejovoTetel>();
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        {
            // Only these three exception types are turned into an empty result; any other
            // exception reaches the caller.
            return new Dictionary<int, NavBejovoTetel>();
        }
        return eredmeny;
    }
}
