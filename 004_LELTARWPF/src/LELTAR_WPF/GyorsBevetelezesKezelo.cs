/*
 * Builds a one-line goods-receipt worksheet for one product from an in-memory DataSet, and lists
 * the suppliers that can be chosen for it. Letrehoz checks the amounts, the product row and the
 * optional supplier ID, then fills a new item table through MunkalapUzletiLogika and sets both
 * dates to today. EgyetlenBeszallito offers a default supplier only when the product's receipt
 * history and its article-number rows together point to exactly one supplier.
 */
using LELTAR.Szamlazas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace LELTAR_WPF;

internal static class GyorsBevetelezesKezelo
{
    internal sealed record Beszallito(int? Id, string Nev, string? RovidNev = null, string? HivatalosNev = null)
    {
        public string TeljesNev => HivatalosNev ?? Nev;
        public string MegjelenitettNev => LELTAR.Shared.BeszallitoNevKezelo.MegjelenitettNev(TeljesNev, RovidNev);
        public string KeresesiNev => TablaKeresesKezelo.PartnerNevKeresesiErteke(MegjelenitettNev);
    }

    internal static BevetelezesiMunkalapAdatok Letrehoz(DataSet? adatbazis, int termekId, decimal mennyiseg, decimal netto, int? beszallitoId)
    {
        // A zero net price is accepted but a zero quantity is not. The precision check is given
        // invariant-culture text, so the decimal separator is always a dot.
        if (mennyiseg <= 0 ||
            netto < 0 ||
            !BeviteliPontossag.ErvenyesTizedesszam(mennyiseg.ToString(CultureInfo.InvariantCulture), BeviteliMezoosztaly.Mennyiseg) ||
            !BeviteliPontossag.ErvenyesTizedesszam(netto.ToString(CultureInfo.InvariantCulture), BeviteliMezoosztaly.Ertek))
        {
            throw new ArgumentException("Pozitív mennyiség és nemnegatív nettó beszerzési ár szükséges.");
        }

        // Rows.Find relies on the primary key of the "leltar" table. A null DataSet or a missing
        // table yields null here, which ends in the "product not found" exception.
        DataRow? termek = adatbazis?.Tables["leltar"]?.Rows.Find(termekId);
        if (termek is null || termek.RowState is DataRowState.Detached or DataRowState.Deleted)
        {
            throw new InvalidOperationException("A termék már nem található.");
        }

        if (beszallitoId.HasValue && !Beszallitok(adatbazis).Any(s => s.Id == beszallitoId))
        {
            throw new InvalidOperationException("A beszállító már nem található.");
        }

        DataTable tetelTabla = MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat();
        DataRow sor = MunkalapUzletiLogika.HozzaadBevetelezesiTetelt(tetelTabla, termek);
        sor["Mennyiség"] = mennyiseg;
        sor["Nettó beszerzési ár"] = netto;
        // This must run after both values are set, so the derived columns are computed from the
        // new quantity and price.
        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);

        return new BevetelezesiMunkalapAdatok(tetelTabla)
        {
            BeszallitoId = beszallitoId,
            AruBeerkezese = DateTime.Today,
            SzamlaKelte = DateTime.Today
        };
    }

    internal static IReadOnlyList<Beszallito> Beszallitok(DataSet? adatbazis)
    {
        // Rows without an ID or a name are skipped. A null DataSet or a missing table gives an
        // empty array.
        var sorok = adatbazis?.Tables["beszallitok"]?.Rows.Cast<DataRow>()
            .Where(r => r.RowState is not DataRowState.Detached and not DataRowState.Deleted && !r.IsNull("beszallito_id") && !r.IsNull("beszallito_nev"))
            .Select(r => new Beszallito(
                Convert.ToInt32(r["beszallito_id"]),
                Convert.ToString(r["beszallito_nev"])!,
                LELTAR.Shared.BeszallitoNevKezelo.ForrasRovidNeve(r),
                LELTAR.Shared.BeszallitoNevKezelo.ForrasTeljesNeve(r)))
            .OrderBy(r => r.MegjelenitettNev)
            .ToArray();
        return sorok ?? Array.Empty<Beszallito>();
    }

    internal static int? EgyetlenBeszallito(DataSet? adatbazis, int termekId)
    {
        var lehetseges = Beszallitok(adatbazis);
        var valasztott = new HashSet<int>();
        var elozmeny = adatbazis?.Tables["beforr"]?.Rows.Cast<DataRow>()
            .Where(r => r.RowState is not DataRowState.Detached and not DataRowState.Deleted && !r.IsNull("sorsz") && Convert.ToInt32(r["sorsz"]) == termekId && !r.IsNull("beforr"))
            .Select(r => Convert.ToString(r["beforr"])!.Trim())
            .ToArray() ?? Array.Empty<string>();
        foreach (var beszallito in lehetseges)
        {
            // History rows store supplier names, not IDs, so they are matched to suppliers by
            // trimmed, case-insensitive name.
            if (elozmeny.Contains(beszallito.Nev.Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                valasztott.Add(beszallito.Id!.Value);
            }
        }

        foreach (DataRow cikkszamSor in LELTAR.Shared.TermekCikkszamKezelo.CikkszamSorok(adatbazis, termekId))
        {
            if (!cikkszamSor.IsNull("beszallito_id"))
            {
                int azonosito = Convert.ToInt32(cikkszamSor["beszallito_id"]);
                // Only suppliers that are still listed count; other IDs are ignored.
                if (lehetseges.Any(s => s.Id == azonosito))
                {
                    valasztott.Add(azonosito);
                }
            }
        }

        // The set keeps a supplier found by both name and ID once. For example, one history name
        // plus one matching article row gives that ID, while two different suppliers or none gives
        // null.
        return valasztott.Count == 1 ? valasztott.Single() : null;
    }
}
