/*
 * Classifies incoming NAV invoices as costs by the partner's tax number, and lets the user set a
 * partner's type from a context menu. Partners are matched on the eight-digit core tax number. The
 * same lookup sets which menu items are enabled and guards saving, so a missing number or one
 * shared by several partners blocks both. Saving either changes an existing partner's type or
 * records a new partner, with a callback that persists the dataset.
 */
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace LELTAR_WPF;

internal static class NavKoltsegBesorolas
{
    internal static HashSet<string> PartnerAdoszamok(System.Data.DataSet db)
    {
        // A tax number qualifies only if every partner row under it reads as "koltseg", so one
        // cost partner and one other partner sharing a number excludes it.
        return PartnerTipusTablaKezelo.AdoszamIndex(db?.Tables["partnerek"])
            .Where(g => g.All(p => PartnerTipusKezelo.Olvas(p) == "koltseg"))
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
    }

    internal static bool SzamlaKoltseg(NavKoltsegAllapot allapot, NavBejovoSzamlaListaSor row, HashSet<string> koltsegAdoszamok)
    {
        return NavKoltsegTarolo.KoltsegnekMinosul(allapot, row.Kivonat,
            koltsegAdoszamok.Contains(PartnerBeszerzesiForrasKezelo.Torzsszam(row.ForrasAdoszam)));
    }

    internal static void FrissitMenut(ContextMenu menu, System.Data.DataSet db, NavBejovoSzamlaListaSor row, bool lathato, bool tarolhato)
    {
        var azonositasAkadaly = NavPartnerAzonositasAkadalya(db, row, out var partner);
        // With no matching partner, or no stored type, the current type counts as "vevo".
        var aktualis = PartnerTipusKezelo.Olvas(partner) ?? "vevo";

        foreach (var menuItem in ((ItemsControl)menu).Items.OfType<MenuItem>())
            if (menuItem.Tag is string kod)
            {
                var tarolhatoTipus = PartnerTipusKezelo.Ervenyes(kod);
                // Partner-type items need an identified partner and a code that differs from the
                // current one. Other tagged items follow tarolhato. Every item also needs lathato.
                menuItem.IsEnabled = lathato && (tarolhatoTipus ? azonositasAkadaly == null && kod != aktualis : tarolhato);
                if (tarolhatoTipus)
                {
                    var felirat = PartnerAdatSzerkeszto.PartnerTipusFeliratok.Single(t => t.Kod == kod).Felirat;
                    if (azonositasAkadaly == null && kod == aktualis) felirat += partner == null ? " (alapértelmezett)" : " (aktuális)";
                    menuItem.Header = felirat;
                    menuItem.ToolTip = azonositasAkadaly;
                    // Disabled items still show the tooltip, so the user can see why the item is
                    // disabled.
                    ToolTipService.SetShowOnDisabled(menuItem, azonositasAkadaly != null);
                }
            }
    }

    private static string? NavPartnerAzonositasAkadalya(System.Data.DataSet db, NavBejovoSzamlaListaSor row, out System.Data.DataRow? partner)
    {
        partner = null;
        var torzsszam = PartnerBeszerzesiForrasKezelo.Torzsszam(row.ForrasAdoszam);
        if (db == null || torzsszam.Length != 8) return "A NAV-számla részletei szükségesek a partner azonosításához.";
        // Taking two matches is enough to tell none, one or several partners apart.
        var talalatok = PartnerTipusTablaKezelo.AdoszamIndex(db.Tables["partnerek"])[torzsszam].Take(2).ToArray();
        if (talalatok.Length > 1) return "Több partnerhez tartozik ez az adószám. Válaszd ki a megfelelő sort a partnertáblában.";
        partner = talalatok.SingleOrDefault();
        return null;
    }

    internal static void MentPartner(System.Data.DataSet db, bool uj)
    {
        if (uj) SqliteAdatbazisService.MentUjPartnertAtomikusan(db);
        else SqliteAdatbazisService.MentPartnerModositastAtomikusan(db, false, null);
    }

    internal static bool MentPartnerTipust(System.Data.DataSet db, NavBejovoSzamlaListaSor row, string tipus, Action<System.Data.DataSet, bool> partnerMentes)
    {
        var azonositasAkadaly = NavPartnerAzonositasAkadalya(db, row, out var partner);
        if (azonositasAkadaly != null) throw new InvalidOperationException(azonositasAkadaly);
        // Choosing the current type saves nothing and returns false.
        if (tipus == (PartnerTipusKezelo.Olvas(partner) ?? "vevo")) return false;

        if (partner != null)
        {
            TorzsRogzitesKezelo.ModositPartnerTipust(db, partner, tipus, () => partnerMentes(db, false));
            return true;
        }

        // A new partner is recorded only when the partner and ID-counter tables hold no other
        // pending changes.
        if (db.Tables["partnerek"].GetChanges() != null || db.Tables["id_szamlalok"].GetChanges() != null)
            throw new InvalidOperationException("A partnertörzsben más mentetlen módosítás van.");
        TorzsRogzitesKezelo.RogzitUjPartnert(db, new UjPartnerAdatok
        {
            Nev = string.IsNullOrWhiteSpace(row.PartnerNev) ? row.ForrasAdoszam : row.PartnerNev,
            Adoszam = row.ForrasAdoszam,
            PartnerTipus = tipus
        }, () => partnerMentes(db, true));
        return true;
    }
}
