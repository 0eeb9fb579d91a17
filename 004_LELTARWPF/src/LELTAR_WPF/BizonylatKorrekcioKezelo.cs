/*
 * Reads a document and all the corrections that point back to it from a DataSet, and folds them
 * into one current state: quantities summed per item key, price-difference items folded onto
 * matching lines, and totals taken from each header. It then records a new correction, either a
 * modification or a full reversal ("ervenytelenites"), as new rows. Editing helpers build the
 * pending item list from quantity changes and new unit prices. Merging and duplicate detection
 * rely on the TetelKulcs strings. MentKorrekciot validates everything before touching any row. It
 * then reserves ids and sequence numbers, adds transaction rows, an optional delivery-note row and
 * a header row, adjusts stock, and calls the caller's save action before finalizing the snapshot
 * scope. Any exception removes the added rows and restores the captured stock and counter rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class BizonylatKorrekcioKezelo
{
    /// <summary>
    /// Leading field of the key for price-difference items, so they never merge with an ordinary
    /// item whose other fields happen to match.
    /// </summary>
    private const string ArkulonbozetKulcsJelolo = "ARKULONBOZET";

    /// <summary>
    /// Estimates the gross total of a planned correction. A full reversal returns the negated gross
    /// of the current chain state. Otherwise nonzero items are copied and merged by key, then
    /// priced per line by EladasiSorBrutto under the rule version stored on the original header.
    /// </summary>
    internal static decimal TervezettKorrekcioBrutto(
        DataSet? adatbazis,
        BizonylatListaElem? eredeti,
        IEnumerable<BizonylatKorrekcioTetel>? tetelek,
        bool teljesSztorno)
    {
        if (teljesSztorno)
        {
            // The supplied items are ignored here; the value is the chain's rounded gross total
            // with its sign flipped.
            return -KeszitAktualisAllapotot(adatbazis, eredeti).BruttoVegosszeg;
        }

        // Any type other than "szamla", including a null original, is looked up in the "nyugtak"
        // table by "nyugta_id".
        string fejlecIdOszlop = eredeti?.TipusKulcs == "szamla" ? "szamla_id" : "nyugta_id";
        string fejlecTablaNev = eredeti?.TipusKulcs == "szamla" ? "szamlak" : "nyugtak";
        // With no original, id 0 is searched; a missing row falls back to version 1.
        int verzio = EredetiSzabalyVerzio(adatbazis?.Tables[fejlecTablaNev], fejlecIdOszlop, eredeti?.Azonosito ?? 0);
        // Merging before pricing means items sharing a key reach EladasiSorBrutto once, with their
        // summed quantity, instead of line by line.
        return OsszevonAzonosTeteleket((tetelek ?? Enumerable.Empty<BizonylatKorrekcioTetel>())
                .Where(t => t != null && t.Mennyiseg != 0)
                .Select(MasolTetelt))
            .Sum(t => ((BizonylatSorOsszevono.EladasiSorBrutto(t.Mennyiseg, t.BruttoEgysegar, verzio)))
            );
    }

    /// <summary>
    /// Looks up a header by primary key and returns its "szamitasi_szabaly_verzio". It returns 1
    /// when the table, row, column or value is missing, or when the row is deleted.
    /// </summary>
    private static int EredetiSzabalyVerzio(DataTable? fejlecTabla, string fejlecIdOszlop, int eredetiAzonosito)
    {
        DataRow? sor = fejlecTabla?.Rows.Find(eredetiAzonosito);
        return sor is null || sor.RowState == DataRowState.Deleted ||
            !sor.Table.Columns.Contains("szamitasi_szabaly_verzio") || sor.IsNull("szamitasi_szabaly_verzio")
            ? 1
            : System.Convert.ToInt32(sor["szamitasi_szabaly_verzio"]);
    }

    /// <summary>
    /// Collects one snapshot key per chain element, in the same order KeszitAktualisAllapotot uses.
    /// An element with a delivery note is keyed as "szallitolevel" with that note's id; otherwise
    /// it uses its own type and id.
    /// </summary>
    private static IReadOnlyList<BizonylatPillanatkepKulcs> KorrekciosLancPillanatkepKulcsai(
        DataSet adatbazis,
        BizonylatListaElem eredeti)
    {
        var kulcsok = new List<BizonylatPillanatkepKulcs>();
        foreach (var elem in BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis)
            .Where(elem => string.Equals(elem.TipusKulcs, eredeti.TipusKulcs, StringComparison.Ordinal)
                && (elem.Azonosito == eredeti.Azonosito || elem.EredetiBizonylatId == eredeti.Azonosito))
            .OrderBy(elem => elem.Azonosito == eredeti.Azonosito ? 0 : 1)
            .ThenBy(elem => elem.KorrekcioSorszam)
            .ThenBy(elem => elem.Datum))
        {
            if (elem.KorrekcioTipus == "ervenytelenites")
            {
                // If any element in the chain is already a reversal, the whole result is empty,
                // which turns off the reconstructed-reversal path in MentKorrekciot.
                return [];
            }
            kulcsok.Add(new BizonylatPillanatkepKulcs(elem.SzallitolevelId.HasValue ? "szallitolevel" : elem.TipusKulcs,
                elem.SzallitolevelId ?? elem.Azonosito));
        }
        return kulcsok;
    }

    /// <summary>
    /// Resolves any chain member to its root with one lookup. A document without EredetiBizonylatId
    /// is its own root; otherwise the same-type element with that id is returned, or null if the
    /// list has none.
    /// </summary>
    internal static BizonylatListaElem? KeresEredetiBizonylatot(DataSet? adatbazis, BizonylatListaElem? bizonylat)
    {
        if (adatbazis is null || bizonylat is null)
        {
            return null;
        }

        if (!bizonylat.EredetiBizonylatId.HasValue)
        {
            return bizonylat;
        }

        return BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis)
            .FirstOrDefault(elem => string.Equals(elem.TipusKulcs, bizonylat.TipusKulcs, StringComparison.Ordinal)
                && elem.Azonosito == bizonylat.EredetiBizonylatId.Value);
    }

    /// <summary>
    /// Builds the current state of a chain from its root, whatever member is passed in. If the
    /// database or the root is missing, only the partner fields taken from the root are filled, and
    /// the item lists and totals stay empty.
    /// </summary>
    internal static BizonylatAktualisAllapot KeszitAktualisAllapotot(DataSet? adatbazis, BizonylatListaElem? bizonylat)
    {
        BizonylatListaElem? eredeti = KeresEredetiBizonylatot(adatbazis, bizonylat);
        BizonylatAktualisAllapot allapot = new()
        {
            EredetiBizonylat = eredeti,
            PartnerId = eredeti?.PartnerId,
            PartnerNev = eredeti?.PartnerNev ?? ""
        };

        if (adatbazis is null || eredeti is null)
        {
            return allapot;
        }

        // The chain is the root plus every same-type element whose EredetiBizonylatId equals the
        // root's id. The root comes first, then corrections by KorrekcioSorszam and then date, so
        // later elements decide the partner and the reversal flag.
        List<BizonylatListaElem> lancElemei = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis)
            .Where(elem => string.Equals(elem.TipusKulcs, eredeti.TipusKulcs, StringComparison.Ordinal)
                && (elem.Azonosito == eredeti.Azonosito || elem.EredetiBizonylatId == eredeti.Azonosito))
            .OrderBy(elem => elem.Azonosito == eredeti.Azonosito ? 0 : 1)
            .ThenBy(elem => elem.KorrekcioSorszam)
            .ThenBy(elem => elem.Datum)
            .ToList();

        // Ordinary items from every element are summed per TetelKulcs. The key includes both unit
        // prices, so the same product at another price stays a separate line. Example: the
        // original has 5 at 100, a correction adds -2 at 100, giving one line of 3.
        var osszesitett = new Dictionary<string, BizonylatKorrekcioTetel>(StringComparer.Ordinal);
        // Price differences are held back until all quantities are final, because they are matched
        // to lines by exact quantity.
        var arkulonbozetek = new List<BizonylatTetelElem>();
        foreach (BizonylatListaElem elem in lancElemei)
        {
            BizonylatReszletek reszletek = BizonylatMegjelenitoKezelo.KeszitReszleteket(adatbazis, elem);
            // The per-product maps come from the root only. When a product appears twice, the
            // later line becomes the template and the quantities add up. Example: lines of product
            // 7 with 2 and 3 give a total of 5.
            if (elem.Azonosito == eredeti.Azonosito)
            {
                foreach (BizonylatTetelElem tetel in reszletek.Tetelek)
                {
                    allapot.EredetiTetelekTermekenkent[tetel.TermekId] = new BizonylatKorrekcioTetel
                    {
                        TermekId = tetel.TermekId,
                        TermekNev = tetel.TermekNev,
                        Me = tetel.Me,
                        Afa = tetel.Afa,
                        AfaJelleg = tetel.AfaJelleg,
                        NettoEgysegar = tetel.NettoEgysegar,
                        BruttoEgysegar = tetel.BruttoEgysegar
                    };
                    // TryGetValue leaves 0 when the product is not yet in the map, so the first
                    // line starts the sum from zero.
                    allapot.EredetiOsszMennyisegTermekenkent.TryGetValue(tetel.TermekId, out decimal osszMennyiseg);
                    allapot.EredetiOsszMennyisegTermekenkent[tetel.TermekId] = osszMennyiseg + tetel.Mennyiseg;
                }
            }

            foreach (BizonylatTetelElem tetel in reszletek.Tetelek)
            {
                if (tetel.Arkulonbozet)
                {
                    arkulonbozetek.Add(tetel);
                    continue;
                }
                string kulcs = TetelKulcs(tetel);
                if (!osszesitett.TryGetValue(kulcs, out BizonylatKorrekcioTetel? korrekcio))
                {
                    korrekcio = new BizonylatKorrekcioTetel
                    {
                        TermekId = tetel.TermekId,
                        TermekNev = tetel.TermekNev,
                        Me = tetel.Me,
                        Afa = tetel.Afa,
                        AfaJelleg = tetel.AfaJelleg,
                        NettoEgysegar = tetel.NettoEgysegar,
                        BruttoEgysegar = tetel.BruttoEgysegar
                    };
                    osszesitett.Add(kulcs, korrekcio);
                }

                korrekcio.Mennyiseg += tetel.Mennyiseg;
            }

            // Totals add up each element's stored header values rather than recomputing them from
            // items; rounding is applied once, after the loop.
            allapot.NettoVegosszeg += elem.NettoVegosszeg;
            allapot.BruttoVegosszeg += elem.BruttoVegosszeg;
            // Each element adds its FizetendoOsszeg plus its own KorabbanFizetettOsszeg, with a
            // null counted as 0.
            allapot.KorabbanFizetettOsszeg += elem.FizetendoOsszeg + (elem.KorabbanFizetettOsszeg ?? 0m);
            // For "szamla" chains the partner follows the last element in chain order that has
            // one. Other types keep the root's partner.
            if (string.Equals(eredeti.TipusKulcs, "szamla", StringComparison.Ordinal)
                && elem.PartnerId is not null)
            {
                allapot.PartnerId = elem.PartnerId;
                allapot.PartnerNev = elem.PartnerNev ?? "";
            }
            // A later modification clears a reversal flag set earlier, so the flag reflects
            // whichever of the two kinds came last. Elements with any other KorrekcioTipus leave
            // both the flag and the counter unchanged.
            if (elem.KorrekcioTipus == "modositas")
            {
                allapot.ModositasokSzama++;
                allapot.Ervenytelenitve = false;
            }
            else if (elem.KorrekcioTipus == "ervenytelenites")
            {
                allapot.Ervenytelenitve = true;
            }
        }

        // Lines that net to zero are dropped. Example: 5 sold and then -5 corrected. The rest are
        // sorted by name, case-insensitively under the current culture, then by product id.
        foreach (BizonylatKorrekcioTetel tetel in osszesitett.Values
            .Where(tetel => tetel.Mennyiseg != 0)
            .OrderBy(tetel => tetel.TermekNev, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(tetel => tetel.TermekId))
        {
            allapot.Tetelek.Add(tetel);
        }

        // Applied after sorting, so a difference that matches no line is appended at the end
        // instead of taking a sorted position.
        foreach (BizonylatTetelElem arkulonbozet in arkulonbozetek)
        {
            AlkalmazArkulonbozetetAktualisAllapotra(allapot, arkulonbozet);
        }

        // Only the two totals go through HivatalosErtek here; item unit prices are left as
        // aggregated.
        allapot.NettoVegosszeg = PenzugyiErtekKezelo.HivatalosErtek(allapot.NettoVegosszeg);
        allapot.BruttoVegosszeg = PenzugyiErtekKezelo.HivatalosErtek(allapot.BruttoVegosszeg);
        return allapot;
    }

    /// <summary>
    /// Adds a price difference's unit prices onto the first ordinary line with the same product,
    /// quantity, VAT rate and normalized VAT kind. Example: a line of 3 at net 100 / gross 127 plus
    /// a difference of net 10 / gross 13 becomes 110 / 140, each passed through HivatalosErtek.
    /// </summary>
    private static void AlkalmazArkulonbozetetAktualisAllapotra(
        BizonylatAktualisAllapot allapot,
        BizonylatTetelElem arkulonbozet)
    {
        if (allapot is null || arkulonbozet is null)
        {
            return;
        }

        BizonylatKorrekcioTetel? forras = allapot.Tetelek.FirstOrDefault(tetel =>
            !tetel.Arkulonbozet
            && tetel.TermekId == arkulonbozet.TermekId
            && tetel.Mennyiseg == arkulonbozet.Mennyiseg
            && tetel.Afa == arkulonbozet.Afa
            && string.Equals(AfaJellegKezelo.Normalizal(tetel.AfaJelleg),
                AfaJellegKezelo.Normalizal(arkulonbozet.AfaJelleg), StringComparison.Ordinal));
        // Since the quantity must match exactly, a difference recorded before a later quantity
        // change no longer finds its line. It is then kept as its own flagged line.
        if (forras is not null)
        {
            forras.NettoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(forras.NettoEgysegar + arkulonbozet.NettoEgysegar);
            forras.BruttoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(forras.BruttoEgysegar + arkulonbozet.BruttoEgysegar);
            return;
        }

        allapot.Tetelek.Add(new BizonylatKorrekcioTetel
        {
            TermekId = arkulonbozet.TermekId,
            TermekNev = arkulonbozet.TermekNev,
            Mennyiseg = arkulonbozet.Mennyiseg,
            Me = arkulonbozet.Me,
            Afa = arkulonbozet.Afa,
            AfaJelleg = arkulonbozet.AfaJelleg,
            NettoEgysegar = arkulonbozet.NettoEgysegar,
            BruttoEgysegar = arkulonbozet.BruttoEgysegar,
            Arkulonbozet = true
        });
    }

    /// <summary>
    /// Builds an item that carries the change from the source's unit prices to a new gross unit
    /// price. The new net comes from NettoEgysegarFelszamitottArbol with the source's VAT rate and
    /// kind. Both deltas may be negative when the price drops; only the new price itself must be
    /// non-negative.
    /// </summary>
    internal static BizonylatKorrekcioTetel KeszitArkulonbozetTetelt(BizonylatKorrekcioTetel forrasTetel,
        decimal ujBruttoEgysegar)
    {
        if (forrasTetel is null)
        {
            throw new ArgumentNullException(nameof(forrasTetel));
        }
        if (ujBruttoEgysegar < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ujBruttoEgysegar),
                "Az új bruttó egységár nem lehet negatív.");
        }
        // A zero-quantity source is rejected because the difference item copies the quantity, and
        // its key and all matching logic depend on it.
        if (forrasTetel.Mennyiseg == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(forrasTetel),
                "Nulla mennyiségű tételhez nem készül árkülönbözet.");
        }

        // The new gross is passed through HivatalosErtek before the net is derived, so both deltas
        // start from the same figure.
        decimal ujBruttoEgysegarHivatalos = PenzugyiErtekKezelo.HivatalosErtek(ujBruttoEgysegar);
        decimal ujNettoEgysegar = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(ujBruttoEgysegarHivatalos,
            forrasTetel.Afa, forrasTetel.AfaJelleg);
        return new BizonylatKorrekcioTetel
        {
            TermekId = forrasTetel.TermekId,
            TermekNev = forrasTetel.TermekNev,
            Mennyiseg = forrasTetel.Mennyiseg,
            Me = forrasTetel.Me,
            Afa = forrasTetel.Afa,
            AfaJelleg = forrasTetel.AfaJelleg,
            NettoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(ujNettoEgysegar - forrasTetel.NettoEgysegar),
            BruttoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(ujBruttoEgysegarHivatalos - forrasTetel.BruttoEgysegar),
            Arkulonbozet = true
        };
    }

    /// <summary>
    /// Keeps at most one price difference per source line in the editable list. Any earlier
    /// difference for the same product, quantity, VAT rate and kind is removed, then a new one is
    /// added only if it is nonzero. Setting the price back to the source price therefore just
    /// removes the entry. A null source is ignored, but a null list throws.
    /// </summary>
    internal static void HozzaadArkulonbozetet(IList<BizonylatKorrekcioTetel> korrekcioTetelek,
        BizonylatKorrekcioTetel? forrasTetel, decimal ujBruttoEgysegar)
    {
        if (korrekcioTetelek is null)
        {
            throw new ArgumentNullException(nameof(korrekcioTetelek));
        }
        if (forrasTetel is null)
        {
            return;
        }

        BizonylatKorrekcioTetel? korabbi = korrekcioTetelek.FirstOrDefault(tetel =>
            tetel.Arkulonbozet && ArkulonbozetUgyanarraATetelre(tetel, forrasTetel));
        if (korabbi is not null)
        {
            korrekcioTetelek.Remove(korabbi);
        }
        BizonylatKorrekcioTetel arkulonbozet = KeszitArkulonbozetTetelt(forrasTetel, ujBruttoEgysegar);
        if (arkulonbozet.BruttoEgysegar != 0 || arkulonbozet.NettoEgysegar != 0)
        {
            korrekcioTetelek.Add(arkulonbozet);
        }
    }

    /// <summary>
    /// Matching rule for replacing a difference: product, quantity, VAT rate and normalized VAT
    /// kind. Name, unit and prices are not compared.
    /// </summary>
    private static bool ArkulonbozetUgyanarraATetelre(BizonylatKorrekcioTetel arkulonbozet,
        BizonylatKorrekcioTetel forrasTetel)
    {
        return arkulonbozet.TermekId == forrasTetel.TermekId
            && arkulonbozet.Mennyiseg == forrasTetel.Mennyiseg
            && arkulonbozet.Afa == forrasTetel.Afa
            && string.Equals(AfaJellegKezelo.Normalizal(arkulonbozet.AfaJelleg),
                AfaJellegKezelo.Normalizal(forrasTetel.AfaJelleg), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the signed change. Example: current 5, new 3 gives -2. Only the new quantity must be
    /// non-negative; the current one is not checked.
    /// </summary>
    internal static decimal SzamitMennyisegValtozast(decimal jelenlegiMennyiseg, decimal ujMennyiseg)
    {
        if (ujMennyiseg < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ujMennyiseg),
                "Az új mennyiség nem lehet negatív.");
        }

        return ujMennyiseg - jelenlegiMennyiseg;
    }

    /// <summary>
    /// Creates a change line at the source's unit prices, with the given signed quantity as its
    /// quantity.
    /// </summary>
    internal static BizonylatKorrekcioTetel KeszitMennyisegValtoztatoTetelt(BizonylatKorrekcioTetel forrasTetel,
        decimal mennyisegValtozas)
    {
        if (forrasTetel is null)
        {
            throw new ArgumentNullException(nameof(forrasTetel));
        }
        if (mennyisegValtozas == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mennyisegValtozas),
                "Nulla mennyiségváltozásból nem készül korrekciós tétel.");
        }

        return new BizonylatKorrekcioTetel
        {
            TermekId = forrasTetel.TermekId,
            TermekNev = forrasTetel.TermekNev,
            Mennyiseg = mennyisegValtozas,
            Me = forrasTetel.Me,
            Afa = forrasTetel.Afa,
            AfaJelleg = forrasTetel.AfaJelleg,
            NettoEgysegar = forrasTetel.NettoEgysegar,
            BruttoEgysegar = forrasTetel.BruttoEgysegar
        };
    }

    /// <summary>
    /// Merges a quantity change into an existing list entry equal by UgyanazATetel, and removes the
    /// entry once it nets to zero. Example: -2 and then +2 for the same line leaves nothing. A null
    /// source or a zero change is ignored.
    /// </summary>
    internal static void HozzaadMennyisegValtozast(IList<BizonylatKorrekcioTetel> korrekcioTetelek,
        BizonylatKorrekcioTetel? forrasTetel, decimal mennyisegValtozas)
    {
        if (korrekcioTetelek is null)
        {
            throw new ArgumentNullException(nameof(korrekcioTetelek));
        }
        if (forrasTetel is null || mennyisegValtozas == 0)
        {
            return;
        }

        BizonylatKorrekcioTetel? azonos = korrekcioTetelek.FirstOrDefault(tetel =>
            UgyanazATetel(tetel, forrasTetel));
        if (azonos is null)
        {
            korrekcioTetelek.Add(KeszitMennyisegValtoztatoTetelt(forrasTetel, mennyisegValtozas));
            return;
        }
        azonos.Mennyiseg += mennyisegValtozas;
        if (azonos.Mennyiseg == 0)
        {
            korrekcioTetelek.Remove(azonos);
        }
    }

    /// <summary>
    /// Equality on every field except quantity, including the price-difference flag and both unit
    /// prices, with VAT kind compared after normalization. Two nulls are not equal.
    /// </summary>
    internal static bool UgyanazATetel(BizonylatKorrekcioTetel? bal, BizonylatKorrekcioTetel? jobb)
    {
        return bal is not null && jobb is not null
            && bal.Arkulonbozet == jobb.Arkulonbozet
            && bal.TermekId == jobb.TermekId
            && string.Equals(bal.TermekNev, jobb.TermekNev, StringComparison.Ordinal)
            && string.Equals(bal.Me, jobb.Me, StringComparison.Ordinal)
            && bal.Afa == jobb.Afa
            && string.Equals(AfaJellegKezelo.Normalizal(bal.AfaJelleg),
                AfaJellegKezelo.Normalizal(jobb.AfaJelleg), StringComparison.Ordinal)
            && bal.NettoEgysegar == jobb.NettoEgysegar
            && bal.BruttoEgysegar == jobb.BruttoEgysegar;
    }

    /// <summary>
    /// Reversal items are the current lines with their quantities negated and their prices kept.
    /// Example: 3 at 140 becomes -3 at 140. Differences already folded into a line's prices are
    /// reversed with it; unmatched ones stay flagged.
    /// </summary>
    internal static List<BizonylatKorrekcioTetel> KeszitStornoTeteleket(DataSet? adatbazis, BizonylatListaElem? bizonylat)
    {
        return KeszitAktualisAllapotot(adatbazis, bizonylat).Tetelek
            .Select(tetel => new BizonylatKorrekcioTetel
            {
                TermekId = tetel.TermekId,
                TermekNev = tetel.TermekNev,
                Mennyiseg = -tetel.Mennyiseg,
                Me = tetel.Me,
                Afa = tetel.Afa,
                AfaJelleg = tetel.AfaJelleg,
                NettoEgysegar = tetel.NettoEgysegar,
                BruttoEgysegar = tetel.BruttoEgysegar,
                Arkulonbozet = tetel.Arkulonbozet
            })
            .Where(tetel => tetel.Mennyiseg != 0)
            .ToList();
    }

    /// <summary>
    /// Overload without a partner id; passing null skips the check against changing the partner.
    /// </summary>
    internal static BizonylatKorrekcioMentesEredmeny MentKorrekciot(
        DataSet? adatbazis,
        BizonylatListaElem? bizonylat,
        string korrekcioTipus,
        IEnumerable<BizonylatKorrekcioTetel>? tetelek,
        string? korrekcioOk,
        string? fizetesiMod,
        Action? adatbazisMentes,
        string? szamlaKategoria = null)
    {
        return MentKorrekciot(adatbazis, bizonylat, korrekcioTipus, tetelek, korrekcioOk, fizetesiMod,
            null, adatbazisMentes, szamlaKategoria);
    }

    /// <summary>
    /// Validates and saves one correction, returning a result with a message instead of throwing.
    /// Each validation failure returns before any row is changed. Only after the try block begins
    /// are rows added, and failures there are rolled back in the catch.
    /// </summary>
    internal static BizonylatKorrekcioMentesEredmeny MentKorrekciot(
        DataSet? adatbazis,
        BizonylatListaElem? bizonylat,
        string korrekcioTipus,
        IEnumerable<BizonylatKorrekcioTetel>? tetelek,
        string? korrekcioOk,
        string? fizetesiMod,
        int? partnerId,
        Action? adatbazisMentes,
        string? szamlaKategoria = null)
    {
        // The reason is normalized once, so a null reason is stored as an empty string.
        korrekcioOk = korrekcioOk?.Trim() ?? "";
        var eredmeny = new BizonylatKorrekcioMentesEredmeny();
        if (adatbazis is null || bizonylat is null)
        {
            eredmeny.Uzenet = "A korrekcióhoz hiányzik az adatbázis vagy a bizonylat.";
            return eredmeny;
        }
        if (korrekcioTipus != "modositas" && korrekcioTipus != "ervenytelenites")
        {
            eredmeny.Uzenet = "Ismeretlen korrekciótípus.";
            return eredmeny;
        }

        // The document passed in may be any chain member; both lookup and state are always built
        // from the root.
        BizonylatListaElem? eredeti = KeresEredetiBizonylatot(adatbazis, bizonylat);
        BizonylatAktualisAllapot aktualis = KeszitAktualisAllapotot(adatbazis, eredeti);
        bool szamlaKorrekcio = string.Equals(eredeti?.TipusKulcs, "szamla", StringComparison.Ordinal);
        // The partner from the current state comes first, so for "szamla" chains this is the
        // latest partner along the chain.
        int? szamlaPartnerId = aktualis.PartnerId ?? eredeti?.PartnerId;
        string korrekcioKategoria = SzamlaKategoriaKezelo.Normalizal(eredeti?.SzamlaKategoria);
        // A different partner is refused only for "szamla"; for other types the partnerId argument
        // has no effect.
        if (szamlaKorrekcio && partnerId is not null && partnerId != szamlaPartnerId)
        {
            eredmeny.Uzenet = "A számla másik vevőre módosítással nem írható át. Hibás vevő esetén az eredeti számlát érvényteleníteni kell, majd a helyes vevőnek új számlát kell kiállítani.";
            return eredmeny;
        }
        // Stays null for other types, which keeps the partner lookup and the partner write below
        // limited to "szamla".
        int? egyeztetettPartnerId = szamlaKorrekcio ? szamlaPartnerId : null;
        if (eredeti is null)
        {
            eredmeny.Uzenet = "Az eredeti bizonylat nem található.";
            return eredmeny;
        }
        // Only a second reversal is blocked. A modification after a reversal is accepted, and
        // KeszitAktualisAllapotot then clears the flag.
        if (aktualis.Ervenytelenitve
            && korrekcioTipus == "ervenytelenites")
        {
            eredmeny.Uzenet = "A bizonylat aktuális állapota már érvénytelenített; újabb sztornó nem indítható.";
            return eredmeny;
        }

        // The caller's items are copied so that merging later cannot change the caller's objects.
        var korrekcioTetelek = (tetelek ?? Enumerable.Empty<BizonylatKorrekcioTetel>())
            .Where(tetel => tetel is not null && tetel.Mennyiseg != 0)
            .Select(MasolTetelt)
            .ToList();
        // For a reversal the caller's items are discarded and replaced by the negated current
        // state.
        if (korrekcioTipus == "ervenytelenites")
        {
            korrekcioTetelek = KeszitStornoTeteleket(adatbazis, eredeti);
        }
        // Snapshot keys are gathered only for reversals. They come back empty when the chain
        // already has one, which then selects the ordinary snapshot path.
        IReadOnlyList<BizonylatPillanatkepKulcs> pillanatkepKulcsai = korrekcioTipus == "ervenytelenites"
            ? KorrekciosLancPillanatkepKulcsai(adatbazis, eredeti)
            : [];
        bool rekonstrualtSztorno = korrekcioTipus == "ervenytelenites"
            && pillanatkepKulcsai.Count > 0;
        // The merge runs after any reversal replacement. An empty result, such as a chain already
        // at zero, is reported as "no change".
        korrekcioTetelek = OsszevonAzonosTeteleket(korrekcioTetelek);
        if (korrekcioTetelek.Count == 0)
        {
            eredmeny.Uzenet = "A korrekció nem tartalmaz változást.";
            return eredmeny;
        }
        // "szamla" corrections need the partner row by primary key. If any current or new line is
        // reverse-charge, that partner must also pass ErvenyesBelfoldiForditottAfaVevo, whose
        // message is returned on failure.
        if (szamlaKorrekcio)
        {
            DataTable? partnerek = adatbazis.Tables["partnerek"];
            DataRow? vevoSor = egyeztetettPartnerId is null
                ? null : partnerek?.Rows.Find(egyeztetettPartnerId.Value);
            if (vevoSor is null)
            {
                eredmeny.Uzenet = "A számlakorrekcióhoz az eredeti vevő nem található a partnertörzsben.";
                return eredmeny;
            }
            if ((aktualis.Tetelek.Any(tetel => tetel.ForditottAfa)
                || korrekcioTetelek.Any(tetel => tetel.ForditottAfa))
                && !AfaJellegKezelo.ErvenyesBelfoldiForditottAfaVevo(vevoSor, out string afaHiba))
            {
                eredmeny.Uzenet = afaHiba;
                return eredmeny;
            }
        }

        // Item validation runs before any row is touched, so each early return leaves the DataSet
        // unchanged.
        string hiba = EllenorizTetelAdatokat(adatbazis, aktualis, korrekcioTetelek);
        if (!string.IsNullOrEmpty(hiba))
        {
            eredmeny.Uzenet = hiba;
            return eredmeny;
        }

        // "nyugta" maps to "nyugtak"; every other type maps to "szamlak".
        DataTable? fejlecTabla = adatbazis.Tables[eredeti.TipusKulcs == "nyugta" ? "nyugtak" : "szamlak"];
        DataRow? eredetiFejlec = fejlecTabla?.Rows.Find(eredeti.Azonosito);
        DataTable? tranzakciok = adatbazis.Tables["tranzakciok"];
        DataTable? leltar = adatbazis.Tables["leltar"];
        DataTable? szamlalok = adatbazis.Tables["id_szamlalok"];
        DataTable? szallitolevelek = adatbazis.Tables["szallitolevelek"];
        // A new delivery note is made only when the original had one and at least one item changes
        // quantity. A correction made only of price differences gets none.
        bool letrehozSzallitolevelet = eredeti.SzallitolevelId.HasValue && korrekcioTetelek.Any(tetel => !tetel.Arkulonbozet);
        DataRow? szallitolevelEredeti = letrehozSzallitolevelet
            ? szallitolevelek?.Rows.Find(eredeti.SzallitolevelId!.Value)
            : null;
        // The original header must exist only for "szamla"; for other types a missing header is
        // passed to BizonylatKibocsatoPillanatkep.Olvas as null.
        if (fejlecTabla is null || tranzakciok is null || leltar is null || szamlalok is null
            || (szamlaKorrekcio && eredetiFejlec is null)
            || (letrehozSzallitolevelet && (szallitolevelek is null || szallitolevelEredeti is null)))
        {
            eredmeny.Uzenet = "Hiányzik a korrekció mentéséhez szükséges adatbázistábla vagy szállítólevél-kapcsolat.";
            return eredmeny;
        }

        string fejlecId = eredeti.TipusKulcs == "nyugta" ? "nyugta_id" : "szamla_id";
        string sorszamOszlop = eredeti.TipusKulcs == "nyugta" ? "nyugta_sorszam" : "szamla_sorszam";
        string prefix = eredeti.TipusKulcs == "nyugta"
            ? "NY"
            : LeltarProgramValtozatKezelo.AktualisSzamlaPrefix;
        // Ids are read up front but not written back. The counters are advanced only after every
        // row has been added.
        int ujFejlecId = IdSzamlaloKezelo.KovetkezoId(
            szamlalok, fejlecId, fejlecTabla, fejlecId);
        int kovetkezoTranzakcioId = korrekcioTetelek.Count == 0
            ? 0
            : IdSzamlaloKezelo.KovetkezoId(
                szamlalok, "tranzakcio_id", tranzakciok, "tranzakcio_id");
        int ujSzallitolevelId = letrehozSzallitolevelet
            ? IdSzamlaloKezelo.KovetkezoId(szamlalok, "szallitolevel_id", szallitolevelek!, "szallitolevel_id")
            : 0;
        // Row numbers for "bizonylat_sor_id" come from a separate source than "tranzakcio_id", and
        // each new row takes one of each.
        int kovetkezoKapcsoltTranzakcioId = korrekcioTetelek.Count == 0
            ? 0
            : EladasiTranzakcioMentesKezelo.KovetkezoBizonylatSorId(tranzakciok);
        // One timestamp is used for every new row, for the sequence-number counter keys and for
        // the snapshot, so all parts of the correction share it.
        DateTime mentesIdopontja = DateTime.Now;
        // Counter rows are captured before any change so the catch can restore them. The sequence
        // counters are keyed by column and the save time.
        var ujFejlecIdSzamlalo = DataRowAllapotKezelo.RogzitKulcsosSort(szamlalok, fejlecId);
        var ujTranzakcioSzamlalo = DataRowAllapotKezelo.RogzitKulcsosSort(szamlalok, "tranzakcio_id");
        var ujSzallitolevelIdSzamlalo = letrehozSzallitolevelet
            ? DataRowAllapotKezelo.RogzitKulcsosSort(szamlalok, "szallitolevel_id")
            : null;
        var ujBizonylatSorszamSzamlalo = DataRowAllapotKezelo.RogzitKulcsosSort(
            szamlalok, BizonylatSorszamKezelo.SzamlaloKulcs(sorszamOszlop, mentesIdopontja));
        var ujSzallitolevelSorszamSzamlalo = letrehozSzallitolevelet
            ? DataRowAllapotKezelo.RogzitKulcsosSort(
                szamlalok, BizonylatSorszamKezelo.SzamlaloKulcs("szallitolevel_sorszam", mentesIdopontja))
            : null;
        var tranzakcioPillanatkepek = korrekcioTetelek
            .Select(tetel => leltar.Rows.Find(tetel.TermekId))
            .OfType<DataRow>()
            .Distinct()
            .Select(DataRowAllapotKezelo.Rogzit)
            .ToList();
        // Collects every added transaction row so that a failure can remove them.
        var bizonylatPillanatkepek = new List<DataRow>();
        DataRow? ujFejlec = null;
        DataRow? ujSzallitolevel = null;
        string ujBizonylatszam = "";
        string ujSzallitolevelSzam = "";
        try
        {
            // The scope is disposed when the try block ends, whether normally or by an exception,
            // and Veglegesit is called only after the save succeeds.
            using var pillanatkepScope = new BizonylatPillanatkepScope(adatbazis);
            // Read from the original header. Version 1 sums each item's own NettoSorOsszeg and
            // BruttoSorOsszeg. Any other version recomputes line values with EladasiSorErtekek
            // from quantity, gross unit price, VAT rate and the reverse-charge flag.
            int regiVerzio = EredetiSzabalyVerzio(fejlecTabla, fejlecId, eredeti.Azonosito);
            decimal netto = 0m;
            decimal brutto = 0m;
            int ujTranzakcioSorId = kovetkezoTranzakcioId;
            int kovetkezoBizonylatSorId = kovetkezoKapcsoltTranzakcioId;
            // The delivery note is created already closed and linked to the reserved header id
            // before the header row exists. Its partner is the reconciled one for "szamla", or
            // else copied from the original note.
            if (letrehozSzallitolevelet)
            {
                ujSzallitolevel = szallitolevelek!.NewRow();
                ujSzallitolevel["szallitolevel_id"] = ujSzallitolevelId;
                RogzitoSzemelyKezelo.Rair(ujSzallitolevel);
                ujSzallitolevelSzam = BizonylatSorszamKezelo.FoglalKovetkezo(
                    szamlalok,
                    szallitolevelek!,
                    "szallitolevel_sorszam",
                    "SL",
                    mentesIdopontja,
                    "bizonylatszam");
                ujSzallitolevel["bizonylatszam"] = ujSzallitolevelSzam;
                ujSzallitolevel["partner_id"] = szamlaKorrekcio ? egyeztetettPartnerId!.Value : Convert.ToInt32(szallitolevelEredeti!["partner_id"]);
                ujSzallitolevel["letrehozva"] = mentesIdopontja;
                ujSzallitolevel["megjegyzes"] = BizonylatKorrekcioTipus.Felirat(korrekcioTipus)
                    + "; eredeti szállítólevél #" + eredeti.SzallitolevelId!.Value + "; " + korrekcioOk.Trim();
                ujSzallitolevel["lezart"] = true;
                ujSzallitolevel["lezarva"] = mentesIdopontja;
                if (eredeti.TipusKulcs == "nyugta")
                {
                    ujSzallitolevel["nyugta_id"] = ujFejlecId;
                    ujSzallitolevel["szamla_id"] = DBNull.Value;
                }
                else
                {
                    ujSzallitolevel["nyugta_id"] = DBNull.Value;
                    ujSzallitolevel["szamla_id"] = ujFejlecId;
                }
                szallitolevelek!.Rows.Add(ujSzallitolevel);
            }

            // One transaction row per merged item, with consecutive ids starting at
            // kovetkezoTranzakcioId, so the header's first and last ids below cover them all.
            foreach (BizonylatKorrekcioTetel tetel in korrekcioTetelek)
            {
                // Throwing here lands in the catch, which rolls back the rows and stock already
                // changed in earlier iterations.
                DataRow termekSor = leltar.Rows.Find(tetel.TermekId)
                    ?? throw new InvalidOperationException("A korrekció egyik terméke már nem található a készletben: "
                        + tetel.TermekNev + ".");
                // Stock moves opposite to the item quantity. A correction of -2 on stock 10 gives
                // 12. Price differences and products that are not stock-managed never change
                // "mennyi".
                bool keszletkezelt = !tetel.Arkulonbozet
                    && TermekKeszletkezelesKezelo.Keszletkezelt(termekSor);
                if (keszletkezelt)
                {
                    termekSor["mennyi"] = Convert.ToDecimal(termekSor["mennyi"]) - tetel.Mennyiseg;
                }

                DataRow ujTranzakcioSor = tranzakciok.NewRow();
                ujTranzakcioSor["tranzakcio_id"] = ujTranzakcioSorId++;
                // Transactions hang on the new delivery note when one is created, otherwise on the
                // new header.
                ujTranzakcioSor["kapcsolt_tipus"] = letrehozSzallitolevelet ? "szallitolevel" : eredeti.TipusKulcs;
                ujTranzakcioSor["kapcsolt_id"] = letrehozSzallitolevelet ? ujSzallitolevelId : ujFejlecId;
                ujTranzakcioSor["idopont"] = mentesIdopontja;
                ujTranzakcioSor["termek_id"] = tetel.TermekId;
                ujTranzakcioSor["termek_nev"] = tetel.TermekNev ?? "";
                // Records the stock change actually applied: the negated quantity, or 0 when the
                // stock was not touched.
                ujTranzakcioSor["keszletvaltozas"] = keszletkezelt ? -tetel.Mennyiseg : 0m;
                ujTranzakcioSor["mennyiseg"] = tetel.Mennyiseg;
                ujTranzakcioSor["me"] = tetel.Me ?? "";
                ujTranzakcioSor["afa"] = tetel.Afa;
                ujTranzakcioSor["afa_jelleg"] = AfaJellegKezelo.Normalizal(tetel.AfaJelleg);
                ujTranzakcioSor["netto_egysegar"] = tetel.NettoEgysegar;
                ujTranzakcioSor["netto_beszerzesi_egysegar"] = DBNull.Value;
                ujTranzakcioSor["brutto_egysegar"] = tetel.BruttoEgysegar;
                ujTranzakcioSor["megjegyzes"] = "Korrekció: " + korrekcioOk.Trim();
                TranzakcioJelolesek.JelolArkulonbozetet(ujTranzakcioSor, tetel.Arkulonbozet);
                ujTranzakcioSor["elviteli_rendezes"] = fizetesiMod ?? "";
                ujTranzakcioSor["bizonylat_sor_id"] = kovetkezoBizonylatSorId++;
                tranzakciok.Rows.Add(ujTranzakcioSor);
                bizonylatPillanatkepek.Add(ujTranzakcioSor);

                if (regiVerzio == 1)
                {
                    netto += tetel.NettoSorOsszeg;
                    brutto += tetel.BruttoSorOsszeg;
                }
                else
                {
                    (decimal sorNetto, _, decimal sorBrutto) = BizonylatSorOsszevono.EladasiSorErtekek(
                        tetel.Mennyiseg,
                        tetel.BruttoEgysegar,
                        tetel.Afa,
                        tetel.ForditottAfa);
                    netto += sorNetto;
                    brutto += sorBrutto;
                }
            }
            // Runs after all transaction rows are added, over every item's product id, including
            // price differences.
            TermekHasznalatKezelo.JelolLezartEladasTermekeit(leltar, korrekcioTetelek.Select(tetel => tetel.TermekId));

            ujFejlec = fejlecTabla.NewRow();
            ujFejlec[fejlecId] = ujFejlecId;
            RogzitoSzemelyKezelo.Rair(ujFejlec);
            // Reserves the next sequence number from the counter for this column and save time.
            // The prefix is "NY" for "nyugta", or LeltarProgramValtozatKezelo.AktualisSzamlaPrefix
            // for any other type.
            ujBizonylatszam = BizonylatSorszamKezelo.FoglalKovetkezo(szamlalok, fejlecTabla, sorszamOszlop, prefix, mentesIdopontja, "bizonylatszam");
            ujFejlec["bizonylatszam"] = ujBizonylatszam;
            ujFejlec["datum"] = mentesIdopontja;
            ujFejlec["netto_vegosszeg"] = PenzugyiErtekKezelo.HivatalosErtek(netto);
            ujFejlec["brutto_vegosszeg"] = PenzugyiErtekKezelo.HivatalosErtek(brutto);
            // A null payment method falls back to the original's, and the same fallback feeds the
            // snapshot calls below.
            ujFejlec["fizetesi_mod"] = fizetesiMod ?? eredeti.FizetesiMod;
            ujFejlec["szallitolevel_id"] = letrehozSzallitolevelet ? ujSzallitolevelId : (object)DBNull.Value;
            ujFejlec["elso_tranzakcio_id"] = kovetkezoTranzakcioId;
            // Last id = first + count - 1. Example: first 500 with 3 items gives 502.
            ujFejlec["utolso_tranzakcio_id"] = korrekcioTetelek.Count == 0
                ? 0
                : kovetkezoTranzakcioId + korrekcioTetelek.Count - 1;
            ujFejlec["korrekcio_tipus"] = korrekcioTipus;
            ujFejlec["eredeti_bizonylat_id"] = eredeti.Azonosito;
            // Computed before this header is added, so it is the highest existing number for the
            // original plus one and does not count the new row.
            ujFejlec["korrekcio_sorszam"] = KovetkezoKorrekcioSorszam(fejlecTabla, eredeti.Azonosito);
            ujFejlec["korrekcio_ok"] = korrekcioOk;
            // "szamla" headers take the reconciled partner, the normalized category (only if the
            // column exists) and a snapshot built from the original header and the partner row.
            // Other types copy the issuer snapshot read from the original header.
            if (szamlaKorrekcio)
            {
                ujFejlec["partner_id"] = egyeztetettPartnerId!.Value;
                if (fejlecTabla.Columns.Contains("szamla_kategoria"))
                {
                    ujFejlec["szamla_kategoria"] = korrekcioKategoria;
                }
                DataRow? partnerSor = adatbazis.Tables["partnerek"]?.Rows.Find(egyeztetettPartnerId.Value);
                SzamlaKorrekcioPillanatkepRogzito.Rogzit(
                    ujFejlec,
                    eredetiFejlec!,
                    partnerSor,
                    mentesIdopontja);
            }
            else
            {
                BizonylatKibocsatoPillanatkep.Rogzit(ujFejlec, BizonylatKibocsatoPillanatkep.Olvas(eredetiFejlec));
            }
            BizonylatKimenetiAllapotKezelo.BeallitUjBizonylatAllapotot(ujFejlec, eredeti.TipusKulcs == "szamla");
            fejlecTabla.Rows.Add(ujFejlec);

            // Each counter is set one past the last id actually used, now that all rows are in
            // place.
            IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, fejlecId, ujFejlecId + 1);
            if (korrekcioTetelek.Count > 0)
            {
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "tranzakcio_id", kovetkezoTranzakcioId + korrekcioTetelek.Count);
            }
            if (letrehozSzallitolevelet)
            {
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "szallitolevel_id", ujSzallitolevelId + 1);
            }

            // A missing save action throws inside the try, so everything added so far is rolled
            // back and the message reaches the caller.
            if (adatbazisMentes is null)
            {
                throw new InvalidOperationException("A korrekció adatbázismentése nem érhető el.");
            }
            string fejlecTipus = letrehozSzallitolevelet ? "szallitolevel" : eredeti.TipusKulcs;
            int fejlecAzonosito = letrehozSzallitolevelet ? ujSzallitolevelId : ujFejlecId;
            string ujFizetesiMod = fizetesiMod ?? eredeti.FizetesiMod;
            // A reconstructed reversal records the opposite of every snapshot in the chain;
            // otherwise only the new document is snapshotted. The delivery-note row is the target
            // whenever one was created.
            if (rekonstrualtSztorno)
            {
                pillanatkepScope.RogzitEllentettBizonylatot(
                    letrehozSzallitolevelet ? ujSzallitolevel! : ujFejlec!,
                    pillanatkepKulcsai,
                    fejlecTipus,
                    fejlecAzonosito,
                    ujFizetesiMod,
                    regiVerzio);
            }
            else
            {
                pillanatkepScope.RogzitBizonylatot(
                    letrehozSzallitolevelet ? ujSzallitolevel! : ujFejlec!,
                    fejlecTipus,
                    fejlecAzonosito,
                    ujFizetesiMod,
                    regiVerzio);
            }
            // With a delivery note, the snapshot went to the note, so the header receives the same
            // type, id and payment method separately.
            if (letrehozSzallitolevelet)
            {
                pillanatkepScope.RairFejlecet(ujFejlec!, fejlecTipus, fejlecAzonosito, ujFizetesiMod);
            }
            // The chain's new gross is the current rounded gross plus the new header's rounded
            // gross. It is passed with the amount already paid along the chain.
            decimal ujAllapotBrutto = aktualis.BruttoVegosszeg + Convert.ToDecimal(ujFejlec["brutto_vegosszeg"]);
            pillanatkepScope.RogzitKorrekcioFizetest(ujFejlec, ujAllapotBrutto,
                aktualis.KorabbanFizetettOsszeg,
                ujFizetesiMod);
            // The save runs before Veglegesit. If it throws, the catch undoes the in-memory rows
            // and the scope is never finalized.
            adatbazisMentes();
            pillanatkepScope.Veglegesit();

            eredmeny.Sikeres = true;
            eredmeny.UjBizonylatId = ujFejlecId;
            eredmeny.UjBizonylatszam = ujBizonylatszam;
            eredmeny.UjSzallitolevelId = letrehozSzallitolevelet ? ujSzallitolevelId : null;
            eredmeny.UjSzallitolevelSzam = ujSzallitolevelSzam;
            eredmeny.Cim = korrekcioTipus == "modositas"
                ? "Módosítás" : "Érvénytelenítés (sztornó)";
            eredmeny.Uzenet = eredmeny.Cim + " rögzítve. Új bizonylat: " + ujBizonylatszam
                + (letrehozSzallitolevelet ? "; korrekciós szállítólevél: " + ujSzallitolevelSzam + "." : ".");
            return eredmeny;
        }
        catch (Exception ex)
        {
            // Added rows are removed first; then the captured stock and counter rows are restored
            // to their values from before the try.
            DataRowAllapotKezelo.EltavolitMuveletSor(ujFejlec);
            DataRowAllapotKezelo.EltavolitMuveletSor(ujSzallitolevel);
            foreach (DataRow ujSor in bizonylatPillanatkepek)
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
            }
            foreach (var pillanatkep in tranzakcioPillanatkepek)
            {
                DataRowAllapotKezelo.Visszaallit(pillanatkep);
            }
            DataRowAllapotKezelo.Visszaallit(ujFejlecIdSzamlalo);
            DataRowAllapotKezelo.Visszaallit(ujTranzakcioSzamlalo);
            if (ujSzallitolevelIdSzamlalo is not null)
            {
                DataRowAllapotKezelo.Visszaallit(ujSzallitolevelIdSzamlalo);
            }
            DataRowAllapotKezelo.Visszaallit(ujBizonylatSorszamSzamlalo);
            DataRowAllapotKezelo.Visszaallit(ujSzallitolevelSorszamSzamlalo);
            eredmeny.Sikeres = false;
            eredmeny.Cim = "Bizonylatkorrekció";
            // The exception text is appended to the fixed failure message, so the caller sees the
            // cause without an exception being thrown.
            eredmeny.Uzenet = "A korrekció mentése nem sikerült.\r\n\r\n" + ex.Message;
            return eredmeny;
        }
    }

    /// <summary>
    /// Scans every non-deleted header whose "eredeti_bizonylat_id" equals the given id and returns
    /// the highest "korrekcio_sorszam" plus one. A missing number counts as 0. Example: existing 1
    /// and 3 give 4; no match or a null table gives 1.
    /// </summary>
    internal static int KovetkezoKorrekcioSorszam(DataTable? fejlecTabla, int eredetiBizonylatId)
    {
        int max = 0;
        if (fejlecTabla is null)
        {
            return 1;
        }
        foreach (DataRow sor in fejlecTabla.Rows)
        {
            if (sor.RowState == DataRowState.Deleted || sor.Table is null
                || !sor.Table.Columns.Contains("eredeti_bizonylat_id") || sor.IsNull("eredeti_bizonylat_id")
                || Convert.ToInt32(sor["eredeti_bizonylat_id"]) != eredetiBizonylatId)
            {
                continue;
            }

            int sorszam = sor.Table.Columns.Contains("korrekcio_sorszam") && !sor.IsNull("korrekcio_sorszam")
                ? Convert.ToInt32(sor["korrekcio_sorszam"])
                : 0;
            if (sorszam > max)
            {
                max = sorszam;
            }
        }
        return max + 1;
    }

    /// <summary>
    /// Returns the first problem found as a message, or "" if all items pass. The products must
    /// exist in "leltar" and quantities must be nonzero. Price differences must have a nonzero
    /// amount and skip the remaining checks. Ordinary items need non-negative prices and must not
    /// drive any line of the current state below zero.
    /// </summary>
    private static string EllenorizTetelAdatokat(DataSet? adatbazis, BizonylatAktualisAllapot aktualis,
        IEnumerable<BizonylatKorrekcioTetel> tetelek)
    {
        DataTable? leltar = adatbazis?.Tables["leltar"];
        if (leltar is null)
        {
            return "A készlettábla nem érhető el.";
        }

        // Current quantities are grouped with the same key as the corrections. A correction at a
        // unit price that matches no current line therefore starts from 0, and any negative
        // quantity for it is refused.
        Dictionary<string, decimal> eredetiKeszlet = aktualis.Tetelek
            .GroupBy(TetelKulcs, StringComparer.Ordinal)
            .ToDictionary(csoport => csoport.Key,
                csoport => csoport.Sum(tetel => tetel.Mennyiseg),
                StringComparer.Ordinal);
        var korrekciosKeszletvaltozas = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var korrekciosMintaTetelek = new Dictionary<string, BizonylatKorrekcioTetel>(StringComparer.Ordinal);

        foreach (BizonylatKorrekcioTetel tetel in tetelek)
        {
            if (tetel.TermekId <= 0 || leltar.Rows.Find(tetel.TermekId) is null)
            {
                return "A korrekció egyik terméke nem található a készletben.";
            }
            if (tetel.Mennyiseg == 0)
            {
                return "Nulla mennyiségű korrekciós tétel nem menthető.";
            }
            if (tetel.Arkulonbozet)
            {
                if (tetel.BruttoEgysegar == 0 && tetel.NettoEgysegar == 0)
                {
                    return "Nulla összegű árkülönbözet nem menthető.";
                }
                continue;
            }
            if (tetel.BruttoEgysegar < 0 || tetel.NettoEgysegar < 0)
            {
                return "Negatív egységár nem használható korrekciós tételen.";
            }

            string kulcs = TetelKulcs(tetel);
            korrekciosKeszletvaltozas.TryGetValue(kulcs, out decimal eddigi);
            korrekciosKeszletvaltozas[kulcs] = eddigi + tetel.Mennyiseg;
            // The last item seen for a key is kept only to name the product in the error text.
            korrekciosMintaTetelek[kulcs] = tetel;
        }

        foreach (KeyValuePair<string, decimal> korrekcio in korrekciosKeszletvaltozas)
        {
            eredetiKeszlet.TryGetValue(korrekcio.Key, out decimal eredetiMennyiseg);
            // Example: current 3 under a key and corrections summing to -4 give -1, which is
            // refused.
            if (eredetiMennyiseg + korrekcio.Value < 0)
            {
                BizonylatKorrekcioTetel mintaTetel = korrekciosMintaTetelek[korrekcio.Key];
                DataRow? termekSor = leltar.Rows.Find(mintaTetel.TermekId);
                // The name comes from the stock row's "nev" column, falling back to "#" followed
                // by the product id.
                string termekNev = termekSor is not null && !termekSor.IsNull("nev")
                    ? termekSor["nev"].ToString() ?? ""
                    : "#" + mintaTetel.TermekId;
                return "A korrekció a bizonylaton negatív mennyiséget hagyna: " + termekNev + ".";
            }
        }

        return "";
    }

    /// <summary>
    /// Creates a new item from the nine settable fields, so merging and editing never change the
    /// object passed in.
    /// </summary>
    private static BizonylatKorrekcioTetel MasolTetelt(BizonylatKorrekcioTetel tetel)
    {
        return new BizonylatKorrekcioTetel
        {
            TermekId = tetel.TermekId,
            TermekNev = tetel.TermekNev,
            Mennyiseg = tetel.Mennyiseg,
            Me = tetel.Me,
            Afa = tetel.Afa,
            AfaJelleg = tetel.AfaJelleg,
            NettoEgysegar = tetel.NettoEgysegar,
            BruttoEgysegar = tetel.BruttoEgysegar,
            Arkulonbozet = tetel.Arkulonbozet
        };
    }

    /// <summary>
    /// Merges items by TetelKulcs, keeping the order in which keys first appear. Ordinary items
    /// with the same key add their quantities. Price differences with the same key, which includes
    /// quantity, add their unit prices. Example: +10 and -10 for a 3-unit line cancel.
    /// Zero-quantity results and zero-amount differences are dropped.
    /// </summary>
    private static List<BizonylatKorrekcioTetel> OsszevonAzonosTeteleket(
        IEnumerable<BizonylatKorrekcioTetel>? tetelek)
    {
        var gyujtok = new Dictionary<string, BizonylatKorrekcioTetel>(StringComparer.Ordinal);
        var kulcsok = new List<string>();
        foreach (BizonylatKorrekcioTetel tetel in tetelek ?? Enumerable.Empty<BizonylatKorrekcioTetel>())
        {
            if (tetel is null || tetel.Mennyiseg == 0)
            {
                continue;
            }

            string kulcs = TetelKulcs(tetel);
            if (!gyujtok.TryGetValue(kulcs, out BizonylatKorrekcioTetel? gyujto))
            {
                // The first item for a key is copied so that later additions do not change the
                // caller's object.
                gyujto = MasolTetelt(tetel);
                gyujtok.Add(kulcs, gyujto);
                kulcsok.Add(kulcs);
            }
            else if (tetel.Arkulonbozet)
            {
                gyujto.NettoEgysegar += tetel.NettoEgysegar;
                gyujto.BruttoEgysegar += tetel.BruttoEgysegar;
            }
            else
            {
                gyujto.Mennyiseg += tetel.Mennyiseg;
            }
        }
        return kulcsok.Select(kulcs => gyujtok[kulcs])
            .Where(tetel => tetel.Mennyiseg != 0
                          && (!tetel.Arkulonbozet
                              || tetel.BruttoEgysegar != 0 || tetel.NettoEgysegar != 0))
            .ToList();
    }

    /// <summary>
    /// Builds a merge key joined with the U+001F control character. Ordinary items are keyed by
    /// product, name, unit, VAT rate, normalized VAT kind and both unit prices. Price differences
    /// use the marker and the quantity in place of the prices, so differences for the same line
    /// merge whatever their amounts.
    /// </summary>
    private static string TetelKulcs(BizonylatKorrekcioTetel tetel)
    {
        return string.Join("\u001F", tetel.Arkulonbozet ? new[]
        {
            ArkulonbozetKulcsJelolo,
            tetel.TermekId.ToString(CultureInfo.InvariantCulture),
            tetel.TermekNev ?? "",
            tetel.Me ?? "",
            tetel.Afa.ToString(CultureInfo.InvariantCulture),
            AfaJellegKezelo.Normalizal(tetel.AfaJelleg),
            tetel.Mennyiseg.ToString(CultureInfo.InvariantCulture)
        } : new[]
        {
            tetel.TermekId.ToString(CultureInfo.InvariantCulture),
            tetel.TermekNev ?? "",
            tetel.Me ?? "",
            tetel.Afa.ToString(CultureInfo.InvariantCulture),
            AfaJellegKezelo.Normalizal(tetel.AfaJelleg),
            tetel.NettoEgysegar.ToString(CultureInfo.InvariantCulture),
            tetel.BruttoEgysegar.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Same layout as the ordinary-item key, so lines aggregated from stored items and correction
    /// items built from them meet under equal keys. Price-difference elements are set aside before
    /// this is called.
    /// </summary>
    private static string TetelKulcs(BizonylatTetelElem tetel)
    {
        return string.Join("\u001F",
        [
            tetel.TermekId.ToString(CultureInfo.InvariantCulture),
            tetel.TermekNev ?? "",
            tetel.Me ?? "",
            tetel.Afa.ToString(CultureInfo.InvariantCulture),
            AfaJellegKezelo.Normalizal(tetel.AfaJelleg),
            tetel.NettoEgysegar.ToString(CultureInfo.InvariantCulture),
            tetel.BruttoEgysegar.ToString(CultureInfo.InvariantCulture)
        ]);
    }
}
