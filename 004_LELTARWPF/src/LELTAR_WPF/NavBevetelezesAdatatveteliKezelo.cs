/*
 * Decides how a NAV invoice line's quantity maps onto a receipt row's packaging. It returns null
 * when no conversion applies, a NavCsomagAtvaltas with a piece count, a remembered earlier
 * decision, or it throws when the case stays ambiguous.
 */
using System.Data;

namespace LELTAR_WPF
{
    /// <summary>
    /// Adatbeolvasási és felismerési szabályok tiszta, UI-tól független döntési magja.
    /// </summary>
    internal static class NavBevetelezesAdatatveteliKezelo
    {
        internal static NavCsomagAtvaltas? AtveteliCsomagvaltas(
            LELTAR.NAV.NavBejovoTetel nav, DataRow sor, NavCsomagAtvaltas? megjegyzett,
            (decimal? Kedvezmeny, decimal? KedvezmenySzazalek)? kedvezmeny = null)
        {
            var navKulcs = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(nav.Mertekegyseg);
            var aktualis = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(
                sor.Field<string?>("Mértékegység"));
            var navMenny = sor.Field<decimal?>("Mennyiség");
            // Equal quantities need no conversion, whatever the units.
            if (nav.Mennyiseg == navMenny) return null;

            var atvalthato = NavBevetelezesTermekPotlasKezelo.Atvalthato(navKulcs, aktualis, false);
            if (atvalthato)
            {
                var navCsomagban = nav.Mennyiseg;
                var termekCsomagban = navMenny;
                var navEgysegar = nav.Egysegar;
                // A price-based piece count is tried only when both quantities and the NAV unit
                // price are positive, the row's quantity is larger, and the row has a net purchase
                // price.
                if (navCsomagban is > 0 && termekCsomagban is > 0 &&
                    termekCsomagban > navCsomagban && navEgysegar is > 0 &&
                    sor.Field<decimal?>("Nettó beszerzési ár") is { } termekBeszerzesiAr)
                {
                    var normalizalt = NavBevetelezesTermekPotlasKezelo.NormalizalNavTetelt(nav, kedvezmeny,
                        csomagAtvaltas: true);
                    if (LELTAR.Szamlazas.CsomagBontas.EgyezoDarabCsomagonkent(
                        navCsomagban.Value, normalizalt.Egysegar!.Value,
                        termekCsomagban.Value, termekBeszerzesiAr) is { } darabban)
                        return new NavCsomagAtvaltas(false, darabban);
                }
            }

            // Stored pack data wins when the units are convertible and either the unit keys differ
            // or the NAV quantity equals the stored pack quantity.
            var csomag = LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(sor);
            if (csomag is not null && atvalthato &&
                (navKulcs != aktualis || nav.Mennyiseg == csomag.Mennyiseg))
                return new NavCsomagAtvaltas(false, csomag.Darabszam);
            // A caller-supplied earlier decision takes over before the ambiguity check, so it can
            // prevent the throw below.
            if (megjegyzett is not null) return megjegyzett;
            // Same unit, pack data present and a NAV quantity left undecided: the caller must
            // resolve this, so an exception is thrown instead of guessing.
            if (csomag is not null &&
                navKulcs == aktualis && nav.Mennyiseg is not null)
                throw new InvalidOperationException("Nem egyértelmű, hogy a NAV csomagot vagy darabot közöl.");
            return null;
        }
    }
}
