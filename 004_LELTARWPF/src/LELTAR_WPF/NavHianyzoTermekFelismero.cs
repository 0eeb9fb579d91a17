/*
 * Guesses a product id for incoming NAV invoice lines from article codes, own codes and barcodes.
 * A line counts as recognized only when exactly one distinct product still exists in leltar.
 * Potlandok uses those guesses to fill either every unpaired left line of an automatic pairing or
 * none of them.
 */
using LELTAR.NAV;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF
{
    internal sealed class NavHianyzoTermekFelismero
    {
        private readonly DataSet db;
        private readonly ILookup<string, int> vonalkodok;
        /// <summary>
        /// Article-code lookup per source, filled on first use and kept for the instance's
        /// lifetime, so later table edits are not seen.
        /// </summary>
        private readonly Dictionary<int, ILookup<string, int>> cikkszamok = new();
        internal NavHianyzoTermekFelismero(DataSet db) { this.db = db; vonalkodok = NavBejovoVonalkodFelismero.OlvasVonalkodokat(db).ToLookup(r => r.Kod, r => r.TermekId, StringComparer.OrdinalIgnoreCase); }
        internal int? Felismer(NavBejovoTetelSor sor, int forras)
        {
            if (sor.Tetel.Jelleg == "SERVICE" || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(sor.Tetel) != null)
                return null;
            var kodok = default(ILookup<string, int>);
            // Rows without a beszallito_id apply to every source; keys are trimmed, null becomes
            // empty, and case is ignored.
            if (!cikkszamok.TryGetValue(forras, out kodok))
            { kodok = cikkszamok[forras] = db.Tables["termek_cikkszamok"].AsEnumerable().Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted) && (r.Field<int?>("beszallito_id") is not int azon || azon == forras)).ToLookup(r => r.Field<string>("eredeti_cikkszam")?.Trim() ?? "", r => r.Field<int>("termek_id"), StringComparer.OrdinalIgnoreCase); }
            // Take(2) is enough to tell one product from many: product 5 found by article code and
            // by barcode gives 5, while 5 and 7 give null.
            var azon = sor.Cikkszamok.Concat(sor.SajatAzonositoKodok.Select(k => k.Trim())).SelectMany(k => kodok[k]).Concat(sor.Vonalkodok.SelectMany(k => vonalkodok[k])).Where(id => db.Tables["leltar"].Rows.Find(id) is DataRow { RowState: not (DataRowState.Deleted or DataRowState.Detached) }).Distinct().Take(2).ToArray();
            return azon.Length == 1 ? azon[0] : null;
        }
        /// <summary>Kötés nélküli bal számlasorokhoz felismert termékazonosítót ad.</summary>
        internal IReadOnlyDictionary<int, int> Potlandok(NavAutomatikusTetelParok tetelek, int forras)
        {
            var kotottJobb = tetelek.Parok.Where(p => tetelek.Jobb[p.Jobb].TermekId > 0).ToArray();
            // Requires at least one product-bound right row, with each one paired exactly once and
            // to distinct left rows; otherwise returns null.
            if (kotottJobb.Length == 0 || kotottJobb.Length != tetelek.Jobb.Count(r => r.TermekId > 0) || kotottJobb.Select(p => p.Jobb).Distinct().Count() != kotottJobb.Length || kotottJobb.Select(p => p.Bal).Distinct().Count() != kotottJobb.Length)
                return null;
            var foglaltak = tetelek.Jobb.Where(r => r.TermekId > 0).Select(r => r.TermekId).ToHashSet();
            var kotottBal = tetelek.Parok.Select(p => p.Bal).ToHashSet();
            var eredmeny = new Dictionary<int, int>();
            for (int i = 0; i < tetelek.Bal.Length; i++)
            {
                if (kotottBal.Contains(i) || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(tetelek.Bal[i].Tetel) != null)
                    continue;
                // All or nothing: an unrecognized line (a SERVICE one included) or a product
                // already used on the right or by an earlier line returns null.
                if (Felismer(tetelek.Bal[i], forras) is not int id || !foglaltak.Add(id))
                    return null;
                eredmeny.Add(i, id);
            }
            return eredmeny;
        }
    }
}
