/*
 * Reads and writes a purchase header row's three ancillary fees (shipping, packaging, other), each
 * stored as a net-amount column and a VAT-rate column, plus a list of advance deductions kept as
 * JSON text. For closed rows, the advance deductions and NAV-filled fee lines come from frozen
 * snapshot items instead of header columns. A fee may also take its NAV source from a matching
 * snapshot item. Ir and BizonylatiSorok both run Ellenoriz first and throw ArgumentException on
 * any message. Osszesit sums the lines from BizonylatiSorok with the NAV-filled fees.
 */
namespace LELTAR.Shared;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Beszerzés fejléc járulékos költségmezőit konzisztensen olvassa és írja.
/// </summary>
public static class BevetelezesJarulekosKoltsegKezelo
{
    /// <summary>Nem lezárt beszerzések előleglevonásait JSON-ként tároló oszlop.</summary>
    public const string ElolegOszlop = "nav_eloleg_levonasok_json";

    /// <summary>
    /// Columns come in net/VAT pairs: fees are addressed by index 0, 2 and 4 for the net column and
    /// index+1 for the rate, so reordering this array shifts every fee.
    /// </summary>
    internal static readonly string[] Oszlopok =
    {
        "szallitasi_dij_netto",
        "szallitasi_dij_afa",
        "csomagolasi_dij_netto",
        "csomagolasi_dij_afa",
        "egyeb_jarulekos_koltseg_netto",
        "egyeb_jarulekos_koltseg_afa",
    };

    /// <summary>Beolvassa a fejléc járulékos költségmezőit.</summary>
    /// <param name="sor">Beszerzés fejlécsora.</param>
    public static BevetelezesJarulekosKoltsegek Olvas(DataRow sor, bool navDijakkal = false) =>
        new()
        {
            Szallitas = OlvasDijat(sor, 0),
            Csomagolas = OlvasDijat(sor, 2),
            Egyeb = OlvasDijat(sor, 4),
            ElolegLevonasok = OlvasElolegeket(sor),
            NavPotoltDijak = navDijakkal ? NavPotoltDijakatOlvas(sor) : Array.Empty<BevetelezesNavPotoltDij>(),
        };

    private static IReadOnlyList<BevetelezesNavDijForras> OlvasElolegeket(DataRow sor)
    {
        // The closed branch needs a DataSet because the frozen items are looked up inside it. A
        // table without a lezart column falls through to the JSON column.
        if (sor?.Table.DataSet != null && sor.Table.Columns.Contains("lezart")
            && sor.Field<bool>("lezart"))
        {
            // Picks snapshot items with product id 0 and the advance-deduction name, excluding NAV
            // fee rows, which NavPotoltDijakatOlvas returns separately.
            return BizonylatPillanatkepIro
                .BefagyasztottTetelek(sor.Table.DataSet, "bevetelezes", sor.Field<int>("bevetelezes_id"))
                .Where(p => p.Field<int>("termek_id") == 0
                    && p.Field<string>("termek_nev") == "Előleglevonás"
                    && !BizonylatPillanatkepIro.NavDijsor(p))
                .Select(p =>
                {
                    // When the item carries no readable metadata, the deduction gets a null key.
                    var metaadat = BevetelezesNavForras.OlvasMetaadat(p.Field<string>("nav_tetel_forras"));
                    return new BevetelezesNavDijForras(
                        metaadat?.Kulcs,
                        p.Field<decimal>("netto_sorosszeg"),
                        p.Field<decimal>("afa"),
                        p.Field<decimal>("afa_osszeg"),
                        p.Field<decimal>("brutto_sorosszeg"));
                }).ToArray();
        }

        // A missing column or a DB null yields an empty list, as does JSON text that deserializes
        // to null.
        if (sor?.Table.Columns.Contains(ElolegOszlop) != true || sor.IsNull(ElolegOszlop))
            return Array.Empty<BevetelezesNavDijForras>();
        return JsonSerializer.Deserialize<BevetelezesNavDijForras[]>(sor.Field<string>(ElolegOszlop))
               ?? Array.Empty<BevetelezesNavDijForras>();
    }

    /// <summary>Fejlécsortmezőként írja a megadott járulékos költségeket.</summary>
    /// <param name="sor">Cél fejlécsor.</param>
    /// <param name="koltsegek">Ellenőrzendő és írandó értékek.</param>
    public static void Ir(DataRow sor, BevetelezesJarulekosKoltsegek koltsegek)
    {
        ArgumentNullException.ThrowIfNull(sor);
        // Validation runs before any column is written, so invalid input leaves the row untouched.
        var hiba = Ellenoriz(koltsegek);
        if (hiba.Length > 0)
            throw new ArgumentException(hiba, nameof(koltsegek));
        IrDijat(sor, 0, koltsegek.Szallitas);
        IrDijat(sor, 2, koltsegek.Csomagolas);
        IrDijat(sor, 4, koltsegek.Egyeb);
        // An empty list is stored as DB null rather than an empty JSON array, which reading treats
        // as empty.
        var serializedAdvances = koltsegek.ElolegLevonasok.Count == 0
            ? null : JsonSerializer.Serialize(koltsegek.ElolegLevonasok);
        // Assigns only when the serialized text differs from the stored value.
        if (sor.Field<string>(ElolegOszlop) != serializedAdvances)
            sor[ElolegOszlop] = (object?)serializedAdvances ?? DBNull.Value;
    }

    /// <summary>Ellenőrzi a járulékos költségek formális érvényességét.</summary>
    /// <param name="koltsegek">Ellenőrzendő értékek.</param>
    /// <returns>Magyar hibaüzenet, vagy üres szöveg érvényes adatnál.</returns>
    public static string Ellenoriz(BevetelezesJarulekosKoltsegek koltsegek)
    {
        if (koltsegek is null)
            return "Hiányoznak a járulékos költségek adatai.";
        // The first failing fee wins. A null net amount passes, because a null compared with 0 is
        // not negative.
        foreach (var (nev, dij) in Dijak(koltsegek))
        {
            if (dij is null)
                return $"{nev}: hiányzó adat.";
            if (dij.NettoOsszeg < 0)
                return $"{nev}: a nettó összeg nem lehet negatív.";
            if (!AfaKezelo.ErvenyesTermekAfaKulcs(dij.AfaSzazalek))
                return $"{nev}: válasszon érvényes ÁFA-kulcsot.";
        }
        foreach (var eleget in koltsegek.ElolegLevonasok)
        {
            // A deduction must have a key, a non-positive net and VAT, and net plus VAT exactly
            // equal to gross. For example, -100 + -27 = -127 passes, while a gross of -126 fails.
            if (eleget is null || string.IsNullOrWhiteSpace(eleget.Kulcs)
                || eleget.Netto > 0m || eleget.Afa > 0m || eleget.Netto + eleget.Afa != eleget.Brutto
                || !AfaKezelo.ErvenyesTermekAfaKulcs(eleget.AfaSzazalek))
                return "Az előleglevonás adatai hiányosak vagy ellentmondásosak.";
        }
        // Keys are compared with the default case-sensitive string equality, so two entries keyed
        // "A" are rejected.
        if (koltsegek.ElolegLevonasok.Select(f => f.Kulcs).Distinct().Count() != koltsegek.ElolegLevonasok.Count)
            return "Egy előleglevonás csak egyszer szerepelhet.";
        return "";
    }

    /// <summary>Összesíti a járulékos költségek, előleglevonások és NAV-ból pótolt díjak összegeit.</summary>
    public static (decimal Netto, decimal AfaOsszeg, decimal Brutto) Osszesit(BevetelezesJarulekosKoltsegek koltsegek)
    {
        // Goes through BizonylatiSorok, so invalid input throws here too. The NAV-filled fees are
        // added unvalidated.
        var sorok = BizonylatiSorok(koltsegek);
        return (
            sorok.Sum(sor => sor.NettoSorosszeg) + koltsegek.NavPotoltDijak.Sum(dij => dij.Netto),
            sorok.Sum(sor => sor.AfaOsszeg) + koltsegek.NavPotoltDijak.Sum(dij => dij.Afa),
            sorok.Sum(sor => sor.BruttoSorosszeg) + koltsegek.NavPotoltDijak.Sum(dij => dij.Brutto));
    }

    /// <summary>
    /// Rows that are not closed yield no NAV-filled fees. Otherwise only snapshot items accepted by
    /// NavDijsor are returned.
    /// </summary>
    private static IReadOnlyList<BevetelezesNavPotoltDij> NavPotoltDijakatOlvas(DataRow fejlec)
    {
        if (fejlec == null || !fejlec.Field<bool>("lezart"))
            return Array.Empty<BevetelezesNavPotoltDij>();
        return BizonylatPillanatkepIro
            .BefagyasztottTetelek(fejlec.Table.DataSet, "bevetelezes", fejlec.Field<int>("bevetelezes_id"))
            .Where(BizonylatPillanatkepIro.NavDijsor)
            .Select(sor => new BevetelezesNavPotoltDij(
                sor.Field<string>("termek_nev"),
                sor.Field<decimal>("netto_sorosszeg"),
                sor.Field<decimal>("afa_osszeg"),
                sor.Field<decimal>("brutto_sorosszeg"),
                sor.Field<decimal>("afa")))
            .ToArray();
    }

    /// <summary>Előállítja a járulékos költségek és előleglevonások bizonylati sorait.</summary>
    public static IReadOnlyList<BizonylatSorOsszevono.OsszevontSor> BizonylatiSorok(
        BevetelezesJarulekosKoltsegek koltsegek, int szabalyVerzio = 2)
    {
        var hiba = Ellenoriz(koltsegek);
        if (hiba.Length > 0)
            throw new ArgumentException(hiba, nameof(koltsegek));
        // Fees with a null net amount produce no line. Lines come in the order shipping,
        // packaging, other, then every advance deduction in list order.
        return Dijak(koltsegek)
            .Where(dij => dij.Item2.NettoOsszeg.HasValue)
            .Select(dij => KeszitDijSort(dij.Item1, dij.Item2, szabalyVerzio))
            .Concat(koltsegek.ElolegLevonasok.Select(f => KeszitDijSort("Előleglevonás", new BevetelezesJarulekosKoltseg(f.Netto, f.AfaSzazalek) { NavForras = f }, szabalyVerzio)))
            .ToList()
            .AsReadOnly();
    }

    private static BizonylatSorOsszevono.OsszevontSor KeszitDijSort(
        string nev, BevetelezesJarulekosKoltseg dij, int verzio)
    {
        // The null-forgiving access holds because fee lines are pre-filtered on HasValue, and
        // advance lines are built from a non-null Netto.
        var sor = BizonylatSorOsszevono.BeszerzesiSzolgaltatasSor(
            nev, dij.NettoOsszeg!.Value, dij.AfaSzazalek, verzio);
        var f = dij.NavForras;
        // Source values are taken over only while they still match the fee. For example, a net
        // amount edited from 1000 to 1200 after import, or a changed rate, drops the source and
        // keeps the computed line. Advance deductions are built from their own source, so after
        // validation they always match.
        if (f is not null && !string.IsNullOrWhiteSpace(f.Kulcs) && f.Netto == dij.NettoOsszeg
            && f.AfaSzazalek == dij.AfaSzazalek && f.Netto + f.Afa == f.Brutto)
            sor.AtveszForrasErtekeket(new BevetelezesNavForras(f.Kulcs, 0, nev, "db", 1m, f.Netto, f.AfaSzazalek, false, f.Netto, f.Afa, f.Brutto));
        return sor;
    }

    /// <summary>
    /// These names label the document lines, and OlvasDijat repeats them to find a fee's snapshot
    /// item by product name.
    /// </summary>
    private static IEnumerable<(string Nev, BevetelezesJarulekosKoltseg Ertek)> Dijak(
        BevetelezesJarulekosKoltsegek koltsegek)
    {
        yield return ("Szállítási díj", koltsegek.Szallitas);
        yield return ("Csomagolási díj", koltsegek.Csomagolas);
        yield return ("Egyéb járulékos költség", koltsegek.Egyeb);
    }

    private static BevetelezesJarulekosKoltseg OlvasDijat(DataRow sor, int index)
    {
        // A missing or null rate column reads as 27.
        var dij = new BevetelezesJarulekosKoltseg(
            Decimalis(sor, Oszlopok[index]),
            Decimalis(sor, Oszlopok[index + 1]) ?? 27m);
        // Without a DataSet or a purchase id, there is no snapshot to consult, so the fee has no
        // NAV source.
        if (sor?.Table?.DataSet == null || sor.IsNull("bevetelezes_id"))
            return dij;
        var nev = index == 0 ? "Szállítási díj" : index == 2 ? "Csomagolási díj" : "Egyéb járulékos költség";
        // Takes the first frozen item whose product name equals the fee name and whose
        // nav_tetel_forras is present and not null.
        var talalat = BizonylatPillanatkepIro.BefagyasztottTetelek(
                sor.Table.DataSet, "bevetelezes", Convert.ToInt32(sor["bevetelezes_id"]))
            .FirstOrDefault(r => r.Field<string>("termek_nev") == nev
                && r.Table.Columns.Contains("nav_tetel_forras") && !r.IsNull("nav_tetel_forras"));
        if (talalat == null)
            return dij;
        var metaadat = BevetelezesNavForras.OlvasMetaadat(talalat.Field<string>("nav_tetel_forras"));
        // Returns a copy of the fee carrying the snapshot item's amounts as its NAV source.
        // Unreadable metadata leaves the fee without a source.
        return metaadat == null ? dij : dij with
        {
            NavForras = new BevetelezesNavDijForras(metaadat.Kulcs,
                talalat.Field<decimal>("netto_sorosszeg"), talalat.Field<decimal>("afa"),
                talalat.Field<decimal>("afa_osszeg"), talalat.Field<decimal>("brutto_sorosszeg")),
        };
    }

    private static decimal? Decimalis(DataRow sor, string oszlop)
    {
        // Converts with the invariant culture. A missing column or a DB null gives null instead of
        // throwing.
        return sor?.Table != null && sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop)
            ? Convert.ToDecimal(sor[oszlop], System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    private static void IrDijat(DataRow sor, int index, BevetelezesJarulekosKoltseg dij)
    {
        var netto = Oszlopok[index];
        var afa = Oszlopok[index + 1];
        if (dij.NettoOsszeg.HasValue)
        {
            // Compares before assigning so an equal stored value is not rewritten. The cast
            // requires the column to hold a decimal.
            if (sor.IsNull(netto) || (decimal)sor[netto] != dij.NettoOsszeg.Value)
                sor[netto] = dij.NettoOsszeg.Value;
        }
        else if (!sor.IsNull(netto))
        {
            sor[netto] = DBNull.Value;
        }
        // An empty fee with the default 27 rate leaves a null rate column null. For example, Olvas
        // turns an empty row into (null, 27), and Ir writes nothing back for it.
        if (dij.NettoOsszeg is null && dij.AfaSzazalek == 27m && sor.IsNull(afa))
            return;
        if (sor.IsNull(afa) || (decimal)sor[afa] != dij.AfaSzazalek)
            sor[afa] = dij.AfaSzazalek;
    }
}
