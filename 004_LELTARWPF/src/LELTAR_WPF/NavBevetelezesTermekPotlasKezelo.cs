/*
 * Turns an incoming NAV invoice line into a receipt worksheet row for a chosen stock-managed
 * product. It can also apply a discount and convert between pieces and packs or cartons. Elokeszit
 * validates the line and the product, normalises quantity and price through NormalizalNavTetelt,
 * resolves the VAT rate and reverse-charge flag, and builds the row. It then either compares the
 * row's computed totals with the NAV totals or, when net, VAT and gross are all known, stores them
 * on the row as a BevetelezesNavForras record. AlkalmazAtvaltast reapplies a conversion to an
 * existing row and rewrites that record under the same key. Both paths convert through
 * AlkalmazNormalizaltAtvaltast, which runs its checks before it changes the row.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Csomagolas true converts pieces into packs or cartons and false breaks packs or cartons into
/// pieces; Darabszam is the count handed to Csomagolas.Szamol or CsomagBontas.Szamol.
/// </summary>
internal sealed record NavCsomagAtvaltas(bool Csomagolas, int Darabszam);

internal static class NavBevetelezesTermekPotlasKezelo
{
    /// <summary>
    /// TryOlvasAfaKulcsot reads the fraction after this prefix and scales it by 100, so
    /// "vatPercentage: 0.27" yields 27.
    /// </summary>
    private const string AfaElotag = "vatPercentage: ";

    /// <summary>
    /// Returns null when any own code of the line satisfies NavBejovoTetelSor.AzonositoKod,
    /// otherwise the NAV name, so only lines without such a code carry their name into the source
    /// record.
    /// </summary>
    internal static string? MentendoNavNev(NavBejovoTetel tetel)
    {
        return tetel.SajatKodok.Any(NavBejovoTetelSor.AzonositoKod) ? null : tetel.Nev;
    }

    /// <summary>
    /// Builds a new receipt row from a NAV goods line and throws InvalidOperationException when a
    /// check fails. With atvaltas the unit price stays unrounded for the conversion,
    /// hianyzoAfaHelyett supplies VAT only when the line has no VAT description, and forrasKulcs
    /// replaces a fresh GUID as the source key.
    /// </summary>
    internal static DataRow Elokeszit
        (
            BevetelezesiMunkalapAdatok adatok,
            DataRow termek,
            NavBejovoTetel navTetel,
            NavCsomagAtvaltas? atvaltas = null,
            (decimal? Abszolut, decimal? Szazalekos)? kedvezmeny = null,
            bool egyeztetKerekitesiValtozatot = false,
            (decimal Kulcs, bool ForditottAfa)? hianyzoAfaHelyett = null,
            string? forrasKulcs = null
        )
    {
        if (navTetel == null || navTetel.Jelleg == "SERVICE")
            throw new InvalidOperationException("Csak terméktétel vehető fel a bevételezésre.");

        if (termek == null || termek.RowState is DataRowState.Detached or DataRowState.Deleted)
            throw new InvalidOperationException("A kiválasztott termék már nem található.");

        if (!TermekKeszletkezelesKezelo.Keszletkezelt(termek))
            throw new InvalidOperationException("Nem készletkezelt termék nem vételezhető be.");

        ReszlegesBizonylatOsszegek forrasOsszesito = AtveteliOsszegek(navTetel);
        // Net, VAT and gross must all be known for the NAV totals to be stored on the row as a
        // source record.
        bool kerekitesiKeretTeljes = forrasOsszesito.Netto != null && forrasOsszesito.Afa != null
            && forrasOsszesito.Brutto != null;
        bool forrasEllentmondasmentes = kerekitesiKeretTeljes && BizonylatOsszesito
            .EllentmondasmentesForrasOsszegek(forrasOsszesito);
        // Inconsistent totals are rejected outright, so past this check forrasEllentmondasmentes
        // equals kerekitesiKeretTeljes and only a missing total makes it false.
        if (!BizonylatOsszesito
                .EllentmondasmentesForrasOsszegek(forrasOsszesito))
            throw new InvalidOperationException("A NAV-tétel összegei ellentmondanak egymásnak.");

        // Throws for a zero or missing quantity and for a missing or negative unit price, which is
        // why the two Value reads below cannot fail.
        navTetel = NormalizalNavTetelt(navTetel, kedvezmeny, atvaltas != null);
        decimal mennyiseg = navTetel.Mennyiseg!.Value;
        decimal egysegar = navTetel.Egysegar!.Value;

        (decimal Afa, bool ForditottAfa) adot = string.IsNullOrWhiteSpace(navTetel.AfaLeiras)
            && hianyzoAfaHelyett is { } parositott
            ? parositott
            : OlvasAdot(navTetel, termek);
        // The fallback from hianyzoAfaHelyett is used only when the VAT description is blank;
        // otherwise OlvasAdot decides and throws if the description is neither reverse charge nor
        // a valid rate.
        decimal afa = adot.Afa;
        bool fad = adot.ForditottAfa;
        // A non-null message means the reverse-charge flag of the line disagrees with the product;
        // no row is returned and the message is extended with guidance.
        string? fadHiba = BevetelezesFadEllenorzo.TetelHiba(termek, fad);
        if (fadHiba != null)
            throw new InvalidOperationException(fadHiba
                + " A termék besorolását a jogszabály határozza meg. A bejövő számla ellenőrizendő bizonylat, nem besorolási tekintély. Ne tekintsd automatikusan helyesnek a beszállító FAD-besorolását, és ne igazítsd hozzá ellenőrzés nélkül a terméktörzset. Ha a beszállító hibásan számlázott, kérj tőle módosítást. A véglegesítéshez a tétel és a terméktörzs FAD-jelölésének egyeznie kell.");

        // The receipt id is attached only for a closed worksheet; an open one passes null.
        DataRow sor = MunkalapUzletiLogika.KeszitBevetelezesiTetelt(
            adatok.TetelTabla, termek, adatok.Lezart ? adatok.BevetelezesId : null);

        sor["Mennyiség"] = mennyiseg;
        sor["Nettó beszerzési ár"] = egysegar;
        sor["Áfa"] = afa;
        sor["FAD"] = fad;

        // Without conversion the row values are recomputed from quantity, price and VAT. The
        // field-by-field NAV comparison runs only for an incomplete frame, because a complete
        // frame is stored and self-checked through the source record below.
        if (atvaltas == null)
        {
            MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
            if (!forrasEllentmondasmentes)
            {
                // Missing NAV totals are skipped in the comparison, and with
                // egyeztetKerekitesiValtozatot set, rounding variants of the same line may also
                // match.
                EllenorizOsszegeket(
                   navTetel,
                   sor.Field<decimal>("Nettó érték"),
                   sor.Field<decimal>("ÁFA érték"),
                   sor.Field<decimal>("Bruttó érték"),
                   egyeztetKerekitesiValtozatot
                       ? new BeszerzesiEllenorzoSor(mennyiseg, egysegar, afa, fad)
                       : null);
            }
        }
        else
        {
            DataRow elokeszitoSor = sor;
            // With a complete frame the totals are cleared, so the comparison inside the
            // conversion has nothing to match and the totals go into the source record instead. An
            // incomplete frame keeps its known totals, and they are checked against the converted
            // line.
            NavBejovoTetel keretforras = forrasEllentmondasmentes
                ? navTetel with
                {
                    NettoOsszeg = null,
                    AfaOsszeg = null,
                    BruttoOsszeg = null
                }
                : navTetel;
            AlkalmazNormalizaltAtvaltast(
                elokeszitoSor, keretforras, atvaltas, null,
                egyeztetKerekitesiValtozatot);
        }
        // Quantity and net price are read back from the row, so after a conversion the record
        // holds the converted values next to the original NAV totals.
        if (forrasEllentmondasmentes)
        {
            // Format N gives 32 hex digits without hyphens.
            string kulcs = forrasKulcs ?? Guid.NewGuid().ToString("N");
            BevetelezesNavForras forras = new(
                kulcs, sor.Field<int>("termek_id"),
                sor.Field<string>("Termék"), sor.Field<string>("Mértékegység"),
                sor.Field<decimal>("Mennyiség"), sor.Field<decimal>("Nettó beszerzési ár"),
                afa, fad,
                forrasOsszesito.Netto!.Value, forrasOsszesito.Afa!.Value,
                forrasOsszesito.Brutto!.Value)
            {
                Csomag = BevetelezesCsomagAdatok.Olvas(sor),
                NavNev = MentendoNavNev(navTetel)
            };
            // Checks the new record against its own fields; a false result means its totals do not
            // fit the line, and the row is rejected.
            if (!forras.Egyezik(
                forras.TermekId, forras.Me, forras.Mennyiseg, forras.NettoEgysegar, afa, fad))
                throw new InvalidOperationException("A NAV-forrássor összegei érvénytelenek.");
            BevetelezesNavForras.Ir(sor, forras);
            MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
        }

        // Ugyanazt a NAV-tételt nem lehet kétszer hozzáadni.
        if (!forrasEllentmondasmentes
            && adatok.TetelTabla.AsEnumerable().Any(meglevo => meglevo.RowState == DataRowState.Added
                && meglevo.Field<int?>("termek_id") == sor.Field<int>("termek_id")
                && meglevo.Field<decimal?>("Mennyiség") == sor.Field<decimal>("Mennyiség")
                && meglevo.Field<decimal?>("Nettó beszerzési ár")
                    == sor.Field<decimal>("Nettó beszerzési ár")
                && meglevo.Field<decimal?>("Áfa") == afa
                && meglevo.Field<bool>("FAD") == fad))
            throw new InvalidOperationException("Azonos, még mentetlen tétel már szerepel a bevételezési munkalapon.");
        // The duplicate guard above applies only to rows without a source record. It matches an
        // unsaved row with the same product, quantity, net price, VAT rate and reverse-charge
        // flag.
        return sor;
    }

    /// <summary>
    /// Returns a copy of the line with the final unit price. Without a discount the price is
    /// rounded by SzamitasiPontossag.Egysegar unless a conversion follows, which keeps full
    /// precision for the converted price.
    /// </summary>
    internal static NavBejovoTetel NormalizalNavTetelt(
        NavBejovoTetel navTetel,
        (decimal? Abszolut, decimal? Szazalekos)? kedvezmeny = null,
        bool csomagAtvaltas = false)
    {
        if (navTetel == null)
            throw new InvalidOperationException("Hiányzó NAV-tétel.");

        // Negative quantities are accepted; only a zero or missing quantity is rejected.
        if (navTetel.Mennyiseg is not { } mennyiseg || mennyiseg == 0)
            throw new InvalidOperationException("A NAV-tételhez nem nulla mennyiség szükséges.");

        if (navTetel.Egysegar is not { } egysegar || egysegar < 0)
            throw new InvalidOperationException("A NAV-tételhez nemnegatív nettó egységár szükséges.");

        // Counts the quantity's decimals as they would be displayed and compares them with the
        // limit for quantity fields.
        EllenorizPontossagot(mennyiseg, BeviteliMezoosztaly.Mennyiseg);

        // A discount tuple with both parts null counts as no discount.
        if (kedvezmeny is not { } adottKedvezmeny
            || (adottKedvezmeny.Abszolut == null && adottKedvezmeny.Szazalekos == null))
        {
            return navTetel with
            {
                Egysegar = csomagAtvaltas ? egysegar : SzamitasiPontossag.Egysegar(egysegar)
            };
        }

        try
        {
            // The discount is computed on the absolute quantity, and the absolute discount takes
            // the quantity's sign. For example, quantity -3 with an absolute discount of 100
            // passes 3 and -100. A null absolute part stays null through the multiplication.
            decimal kedvezmenyesAr = BeszerzesiKedvezmeny.Szamol(
                Math.Abs(mennyiseg), egysegar,
                adottKedvezmeny.Abszolut * Math.Sign(mennyiseg),
                adottKedvezmeny.Szazalekos).Item1;
            return navTetel with
            {
                Egysegar = csomagAtvaltas ? kedvezmenyesAr : SzamitasiPontossag.Egysegar(kedvezmenyesAr)
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            // Range and overflow failures from the calculation become InvalidOperationException,
            // with the cause kept as the inner exception.
            throw new InvalidOperationException("A NAV-tétel kedvezménye nem vehető át a bevételezésre.", ex);
        }
    }

    /// <summary>
    /// The same unit on both sides is allowed only for PIECE, PACK or CARTON. Otherwise packing
    /// needs PIECE to PACK or CARTON, and unpacking needs PACK or CARTON to PIECE. For example,
    /// CARTON to PIECE is true with csomagolas false and false with it true, and PACK to CARTON is
    /// never allowed.
    /// </summary>
    internal static bool Atvalthato(string? forras, string? cel, bool csomagolas)
    {
        if (forras == cel)
            return forras is "PIECE" or "PACK" or "CARTON";
        return csomagolas
            ? forras == "PIECE" && cel is "PACK" or "CARTON"
            : cel == "PIECE" && forras is "PACK" or "CARTON";
    }

    /// <summary>
    /// Reapplies a conversion to an existing row, using the row's own VAT rate and reverse-charge
    /// flag. Unlike Elokeszit, it does not check the product, and megjegyez is passed on to run
    /// just before the row changes.
    /// </summary>
    internal static void AlkalmazAtvaltast(
        DataRow sor, NavBejovoTetel nav, NavCsomagAtvaltas atvaltas,
        Action? megjegyez = null, (decimal? Abszolut, decimal? Szazalekos)? kedvezmeny = null,
        string? forrasKulcs = null)
    {
        ReszlegesBizonylatOsszegek forras = AtveteliOsszegek(nav);
        if (!BizonylatOsszesito.EllentmondasmentesForrasOsszegek(forras))
            throw new InvalidOperationException("A NAV-tétel összegei ellentmondanak egymásnak.");
        bool ujKeret = forras.Netto != null && forras.Afa != null && forras.Brutto != null;
        bool fad = sor.Field<bool>("FAD");
        // Under reverse charge a complete frame must carry zero VAT, and this is checked before
        // anything on the row is touched.
        if (ujKeret && fad && forras.Afa != 0)
            throw new InvalidOperationException(
                "A fordított adózású NAV-tétel áfaösszege csak nulla lehet.");
        BevetelezesNavForras? ervenyes = BevetelezesNavForras.Ervenyes(sor);
        // The key comes from forrasKulcs first, then from the row's current valid record, then
        // from a new GUID, so repeated conversions keep the same key.
        string kulcs = forrasKulcs ?? ervenyes?.Kulcs ?? Guid.NewGuid().ToString(
            "N");
        NavBejovoTetel normalizalt = NormalizalNavTetelt(nav, kedvezmeny, csomagAtvaltas: true);
        // Rounding variants are not considered here, so a partial frame must match the converted
        // line exactly.
        AlkalmazNormalizaltAtvaltast(
            sor, ujKeret ? normalizalt with
            {
                NettoOsszeg = null,
                AfaOsszeg = null,
                BruttoOsszeg = null
            } : normalizalt, atvaltas,
            megjegyez, false);
        // An incomplete frame writes no source record in this method.
        if (ujKeret)
        {
            BevetelezesNavForras forrasSor = new(
                kulcs, sor.Field<int>("termek_id"),
                sor.Field<string>("Termék"), sor.Field<string>("Mértékegység"),
                sor.Field<decimal>("Mennyiség"), sor.Field<decimal>("Nettó beszerzési ár"),
                sor.Field<decimal>("Áfa"), fad,
                forras.Netto!.Value, forras.Afa!.Value,
                forras.Brutto!.Value)
            {
                Csomag = BevetelezesCsomagAdatok.Olvas(sor),
                NavNev = MentendoNavNev(nav)
            };
            // The new record passes through MegorziKotesEredetet with the previous valid record
            // before it is written.
            BevetelezesNavForras.Ir(
                sor, forrasSor.MegorziKotesEredetet(ervenyes));
            MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
        }
    }

    /// <summary>
    /// Unit compatibility and the NAV totals are checked against the converted line before
    /// megjegyez runs or any field is written, so a rejected conversion leaves the row unchanged.
    /// </summary>
    private static void AlkalmazNormalizaltAtvaltast(
        DataRow sor, NavBejovoTetel nav, NavCsomagAtvaltas atvaltas,
        Action? megjegyez, bool egyeztetKerekitesiValtozatot)
    {
        // Both units go through MennyisegiEgysegKulcsa, so Atvalthato compares their NAV unit
        // keys.
        string? forrasMe = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(nav.Mertekegyseg);
        string? celMe = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(sor.Field<string>("Mértékegység"));
        if (!Atvalthato(forrasMe, celMe, atvaltas.Csomagolas))
            throw new InvalidOperationException("Ehhez a két mértékegységhez ez a csomagváltás nem alkalmazható.");
        decimal mennyiseg = nav.Mennyiseg!.Value;
        decimal egysegar = nav.Egysegar!.Value;
        (decimal Mennyiseg, decimal NettoEgysegar) cel = atvaltas.Csomagolas
            ? Csomagolas.Szamol(mennyiseg, egysegar, atvaltas.Darabszam)
            : CsomagBontas.Szamol(mennyiseg, egysegar, atvaltas.Darabszam);
        // The check uses the row's VAT and reverse-charge flag with the converted quantity and
        // price.
        decimal afa = sor.Field<decimal>("Áfa");
        bool fad = sor.Field<bool>("FAD");
        (decimal Netto, decimal Afa, decimal Brutto) soros =
            BizonylatSorOsszevono.BeszerzesiSorErtekek(
               cel.Mennyiseg, cel.NettoEgysegar, afa, fad);
        EllenorizOsszegeket(
            nav, soros.Netto, soros.Afa, soros.Brutto,
            egyeztetKerekitesiValtozatot
                ? new(cel.Mennyiseg, cel.NettoEgysegar, afa, fad)
                : null);
        // Runs only after all checks have passed, while the row still holds its old values.
        megjegyez?.Invoke();
        sor["Mennyiség"] = cel.Mennyiseg;
        sor["Nettó beszerzési ár"] = cel.NettoEgysegar;
        // Packing clears the package data. Unpacking records the original NAV quantity, price and
        // Darabszam, and keeps any other fields of an existing record through with.
        BevetelezesCsomagAdatok? eloterv = BevetelezesCsomagAdatok.Olvas(sor);
        BevetelezesCsomagAdatok.Ir(
            sor,
            atvaltas.Csomagolas
                ? null
                : eloterv == null
                    ? new(mennyiseg, egysegar, atvaltas.Darabszam)
                    : eloterv with
                    {
                        Mennyiseg = mennyiseg,
                        NettoEgysegar = egysegar,
                        Darabszam = atvaltas.Darabszam
                    });
        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
    }

    /// <summary>
    /// Completes the NAV totals via KiegeszitForrasOsszegeket. If only net remains known and a
    /// valid rate can be read, VAT is computed by treating the net total as the price of a one-unit
    /// line without reverse charge, and gross becomes net plus that VAT.
    /// </summary>
    private static ReszlegesBizonylatOsszegek AtveteliOsszegek(NavBejovoTetel nav)
    {
        ReszlegesBizonylatOsszegek osszesen = BizonylatOsszesito
            .KiegeszitForrasOsszegeket(nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg);
        if (osszesen.Netto is { } netto
            && osszesen.Afa == null
            && osszesen.Brutto == null
            && TryOlvasAfaKulcsot(nav, out decimal afa))
        {
            (_, decimal sorAfa, _) = BizonylatSorOsszevono
                .BeszerzesiSorErtekek(1M, netto, afa, false);
            return new(netto, sorAfa, netto + sorAfa);
        }
        return osszesen;
    }

    /// <summary>
    /// Treats each missing NAV total as matching anything, so when NAV gives only gross, only gross
    /// must agree. Without an exact match, rounding variants are tried, with each variant's VAT
    /// taken as gross minus net, before throwing.
    /// </summary>
    private static void EllenorizOsszegeket(
        NavBejovoTetel nav, decimal netto, decimal afa, decimal brutto,
        BeszerzesiEllenorzoSor? kerekitesiBemenet)
    {
        bool egyezik(decimal n, decimal a, decimal b) =>
            (nav.NettoOsszeg == null || nav.NettoOsszeg == n)
            && (nav.AfaOsszeg == null || nav.AfaOsszeg == a)
            && (nav.BruttoOsszeg == null || nav.BruttoOsszeg == b);

        if (egyezik(netto, afa, brutto))
            return;

        if (kerekitesiBemenet != null &&
                BeszerzesiKerekitesEllenorzo.Valtozatok([kerekitesiBemenet])
                    .Any(v => egyezik(v.Netto, v.Brutto - v.Netto, v.Brutto)))
        {
            return;
        }

        throw new InvalidOperationException("A tétel nettó, áfa- vagy bruttó összege eltér a NAV-ban közölt értéktől.");
    }

    private static void EllenorizPontossagot(
        decimal ertek, BeviteliMezoosztaly mezo)
    {
        // The value is formatted for display before its decimals are counted.
        if (!BeviteliPontossag.ErvenyesTizedesszam(
                PenzugyiSzabalyok.FormazMegjelenitesre(ertek), mezo))
        {
            throw new InvalidOperationException(
                BeviteliPontossag.TulSokTizedesUzenet(mezo));
        }
    }

    /// <summary>
    /// True only for the two exact trimmed descriptions ending in true or 1, and the comparison is
    /// case-sensitive.
    /// </summary>
    internal static bool ForditottAfa(NavBejovoTetel tetel)
    {
        string? leiras = tetel.AfaLeiras?.Trim();
        return leiras is "vatDomesticReverseCharge: true" or "vatDomesticReverseCharge: 1";
    }

    /// <summary>
    /// Accepts only a trimmed description with the prefix followed by an unsigned fraction from 0
    /// to 1 inclusive, returned as a percentage. The out value is already set when the final
    /// validity check fails, so callers must go by the return value.
    /// </summary>
    internal static bool TryOlvasAfaKulcsot(NavBejovoTetel tetel, out decimal afa)
    {
        afa = 0;
        string? leiras = tetel.AfaLeiras?.Trim();
        if (leiras?.StartsWith(AfaElotag, StringComparison.Ordinal) != true
            || !decimal.TryParse(leiras.AsSpan(AfaElotag.Length), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal arany)
            || arany < 0 || arany > 1)
            return false;
        afa = arany * 100;
        return AfaKezelo.ErvenyesTermekAfaKulcs(afa);
    }

    /// <summary>
    /// Under reverse charge the rate comes from the product, and the NAV VAT amount must be missing
    /// or zero. Otherwise a valid rate from the description is used, and anything else is rejected.
    /// </summary>
    private static (decimal Afa, bool ForditottAfa) OlvasAdot(NavBejovoTetel tetel, DataRow termek)
    {
        if (ForditottAfa(tetel))
        {
            if (tetel.AfaOsszeg is { } afaOsszeg && afaOsszeg != 0)
                throw new InvalidOperationException(
                    "A fordított adózású NAV-tétel áfaösszege csak nulla lehet.");
            return (MunkalapUzletiLogika.TermekAfaSzazalek(termek), true);
        }

        if (TryOlvasAfaKulcsot(tetel, out decimal afa))
            return (afa, false);

        throw new InvalidOperationException("A NAV-tétel áfakulcsa vagy adózási módja nem vehető át a bevételezésre.");
    }
}
