/*
 * Merges outgoing invoices known to NAV into the local document list. NAV entries are grouped by
 * store key and reduced to the most recently inserted version. Each version is linked to exactly
 * one matching local invoice, matched by issuer and number or, for imported invoices without a
 * recorded issuer, by number, buyer, date and HUF amounts; otherwise it becomes a NAV-only row.
 * The helpers read issuer, buyer, currency and amounts from downloaded details when present and
 * fall back to the digest XML, and view copies of details are cached per entry object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static class NavKimenoListaEgyesito
{
    /// <summary>
    /// Each entry's view copy of its details is built once and released together with the entry
    /// object, so the cache needs no clearing.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NavKimenoListaAdat, NavBejovoSzamla> NezetiMasolatok = new();

    internal static List<BizonylatListaElem> Egyesit(DataSet? adatbazis, List<BizonylatListaElem> helyiek,
        IReadOnlyList<NavKimenoListaAdat> adatok, string cegAdoszam)
    {
        // The caller's list keeps its members; only this copy gains NAV-only rows, though matched
        // local rows get their NAV fields set.
        var sorok = helyiek.ToList();
        var cegTorzs = PartnerAdoszamKezelo.MagyarTorzsszam(cegAdoszam);
        // Imported local invoices with no recorded issuer, grouped by trimmed number; only the
        // looser historical comparison can match them.
        var kiirt = helyiek
            .Where(e => e.TipusKulcs == "szamla" && e.AdatForras == "IMPORT" && HelyiKibocsato(adatbazis, e.Azonosito).Length == 0)
            .ToLookup(e => Szam(e.Bizonylatszam));
        // Local invoices whose stored snapshot names an issuer, keyed by issuer tax trunk and
        // trimmed number, e.g. ("12345678", "A-1").
        var sajatKibocsato = helyiek
            .Where(e => e.TipusKulcs == "szamla")
            .Select(e => (Elem: e, Kibocsato: HelyiKibocsato(adatbazis, e.Azonosito)))
            .Where(e => e.Kibocsato.Length > 0)
            .ToLookup(e => (e.Kibocsato, Szam(e.Elem.Bizonylatszam)));
        // Null entries and entries without a digest are skipped; versions of the same invoice
        // share a key and fall into one group.
        foreach (var csoport in (adatok ?? Array.Empty<NavKimenoListaAdat>()).Where(a => a?.Kivonat is not null)
            .Select(a => (Adat: a, Kibocsato: Kibocsato(a)))
            .GroupBy(a => "nav:" + NavBejovoTarolo.SzamlaKulcs(a.Adat.Kivonat)))
        {
            // The version with the latest insDate wins; on a tie, or when dates are missing
            // (MinValue), one with downloaded details is preferred.
            var nav = csoport.OrderByDescending(x => Megjelenes(x.Adat.Kivonat)).ThenByDescending(x => x.Adat.Reszlet is not null).First();
            var kivonat = nav.Adat.Kivonat;
            // Batch entries, those with KotegIndex set, are never linked to local rows.
            var melyik = kivonat.KotegIndex is null && nav.Kibocsato.Length > 0
                ? sajatKibocsato[(nav.Kibocsato, Szam(kivonat.Bizonylatszam))].Select(x => x.Elem).ToArray()
                : [];
            // The historical fallback applies only when the NAV issuer is this company.
            if (melyik.Length == 0
                && kivonat.KotegIndex is null
                && cegTorzs.Length > 0
                && nav.Kibocsato == cegTorzs)
            {
                melyik = kiirt[Szam(kivonat.Bizonylatszam)].Where(e => TortenetiEgyezes(e, nav.Adat)).ToArray();
            }
            BizonylatListaElem elem;
            // Only a single match is linked; zero or several matches produce a NAV-only row and
            // leave those local rows unlinked.
            if (melyik.Length == 1)
            {
                elem = melyik[0];
            }
            else
            {
                var hiteles = nav.Adat.Reszlet;
                var vevo = Vevo(nav.Adat);
                elem = new BizonylatListaElem
                {
                    CsakNav = true,
                    TipusKulcs = "szamla",
                    TipusFelirat = "Számla",
                    Bizonylatszam = kivonat.Bizonylatszam,
                    Datum = hiteles?.KiallitasDatuma ?? kivonat.KiallitasDatuma,
                    PartnerNev = vevo.Nev,
                    PartnerAdoszam = vevo.Adoszam,
                    SzamlaKategoria = hiteles?.Kategoria ?? kivonat.SzamlaKategoria,
                    AdatForras = "NAV"
                };
                sorok.Add(elem);
            }
            // Linked local rows and new rows alike carry the chosen NAV entry and its group key.
            elem.NavKimenoAdat = nav.Adat;
            elem.NavKimenoKulcs = csoport.Key;
        }
        return sorok.OrderByDescending(e => e.Datum).ToList();
    }

    private static bool TortenetiEgyezes(BizonylatListaElem helyi, NavKimenoListaAdat nav)
    {
        var osszegek = Osszegek(nav);
        var vevo = Vevo(nav);
        var helyiTorzs = PartnerAdoszamKezelo.MagyarTorzsszam(helyi.PartnerAdoszam);
        var navTorzs = PartnerAdoszamKezelo.MagyarTorzsszam(vevo.Adoszam);
        bool vevoEgyezik;
        // If either side has a Hungarian tax trunk, both must have one and agree; names are
        // compared, trimmed and ignoring case, only when neither has one, and a blank local name
        // never matches.
        if (helyiTorzs.Length > 0 || navTorzs.Length > 0)
        {
            vevoEgyezik = helyiTorzs.Length > 0 && helyiTorzs == navTorzs;
        }
        else
        {
            vevoEgyezik = !string.IsNullOrWhiteSpace(helyi.PartnerNev)
                && string.Equals(helyi.PartnerNev.Trim(), vevo.Nev.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        // Besides the buyer, the issue date must fall on the same calendar day, the currency must
        // be HUF, and net and gross must be equal.
        return vevoEgyezik
            && helyi.Datum.Date == (nav.Reszlet?.KiallitasDatuma ?? nav.Kivonat.KiallitasDatuma).Date
            && Penznem(nav) == "HUF"
            && osszegek.Netto == helyi.NettoVegosszeg
            && osszegek.Brutto == helyi.BruttoVegosszeg;
    }

    private static string HelyiKibocsato(DataSet? db, int id)
    {
        // A missing table, missing row or unrecorded snapshot yields an empty issuer, as does an
        // unreadable snapshot below.
        var sor = db?.Tables["szamlak"]?.Rows.Find(id);
        if (!SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(sor))
        {
            return "";
        }
        try
        {
            return PartnerAdoszamKezelo.MagyarTorzsszam(SzamlaPillanatkepFejlecOlvaso.Olvas(sor!).KibocsatoAdoszam);
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }

    internal static string Kibocsato(NavKimenoListaAdat adat)
    {
        // An issuer from downloaded details wins; otherwise the digest's
        // supplierGroupMemberTaxNumber, then supplierTaxNumber, each reduced to its trunk.
        var hiteles = PartnerAdoszamKezelo.MagyarTorzsszam(adat.Reszlet?.BeszallitoAzonositoAdoszam);
        if (hiteles.Length > 0) return hiteles;
        var xml = KivonatXml(adat.Kivonat);
        var termekiCsoport = xml?.DescendantsAndSelf()
            .FirstOrDefault(e => e.Name.LocalName == "supplierGroupMemberTaxNumber")?.Value;
        if (string.IsNullOrWhiteSpace(termekiCsoport))
        {
            termekiCsoport = xml?.DescendantsAndSelf()
                .FirstOrDefault(e => e.Name.LocalName == "supplierTaxNumber")?.Value;
        }
        return PartnerAdoszamKezelo.MagyarTorzsszam(termekiCsoport);
    }

    /// <summary>
    /// Trims so that " A-1 " and "A-1" match; null becomes "".
    /// </summary>
    private static string Szam(string? ertek) => (ertek ?? "").Trim();

    private static XElement? KivonatXml(NavSzamlaKivonat kivonat)
    {
        try
        {
            // Empty or malformed XML yields null, which callers turn into empty values.
            return string.IsNullOrWhiteSpace(kivonat.NyersXml)
                ? null : XElement.Parse(kivonat.NyersXml);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// An insDate without an offset is read as UTC; a missing or unparsable date gives MinValue, so
    /// that version ranks last.
    /// </summary>
    private static DateTimeOffset Megjelenes(NavSzamlaKivonat kivonat) =>
        DateTimeOffset.TryParse(KivonatXml(kivonat)?.DescendantsAndSelf()
                .FirstOrDefault(e => e.Name.LocalName == "insDate")?.Value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var erteke)
            ? erteke : DateTimeOffset.MinValue;

    internal static ReszlegesBizonylatOsszegek Osszegek(NavKimenoListaAdat adat)
    {
        var r = NezetiReszlet(adat);
        // Amounts come from the cached view copy of the details when there is one, otherwise from
        // the digest.
        return r is null
            ? new ReszlegesBizonylatOsszegek(adat?.Kivonat.NettoOsszeg, adat?.Kivonat.AfaOsszeg, adat?.Kivonat.BruttoOsszeg)
            : new ReszlegesBizonylatOsszegek(r.NettoOsszeg, r.AfaOsszeg, r.BruttoOsszeg);
    }

    /// <summary>
    /// On first request, the copy is built from the details and the entry's batch index.
    /// </summary>
    internal static NavBejovoSzamla? NezetiReszlet(NavKimenoListaAdat adat) =>
        adat?.Reszlet is null ? null : NezetiMasolatok.GetValue(adat,
            a => NavBejovoSzamlaOlvaso.KeszitNezetiMasolat(a.Reszlet!, a.Kivonat.KotegIndex));

    /// <summary>
    /// The details' currency is used unless blank, then the digest's, and "" if neither has one.
    /// </summary>
    internal static string Penznem(NavKimenoListaAdat adat) =>
        (string.IsNullOrWhiteSpace(adat?.Reszlet?.Penznem)
            ? adat?.Kivonat.Penznem : adat.Reszlet.Penznem) ?? "";

    internal static string PenznemUtotag(NavKimenoListaAdat adat) =>
        NavBejovoTetelSor.PenznemUtotag(Penznem(adat));

    internal static (string Nev, string Adoszam) Vevo(NavKimenoListaAdat adat)
    {
        if (adat.Reszlet is not null) return (adat.Reszlet.VevoNev ?? "", adat.Reszlet.VevoAdoszam ?? "");
        var xml = KivonatXml(adat.Kivonat);
        if (xml is null) return ("", "");
        // Wraps the lone digest element in a minimal digest response so the response parser can
        // read it; the first parsed invoice supplies the partner name and tax number.
        var tarolo = new XDocument(new XElement("QueryInvoiceDigestResponse", new XElement("invoiceDigestResult", xml)));
        var tetel = NavValaszFeldolgozo.FeldolgozQueryInvoiceDigestValaszt(tarolo).Szamlak.FirstOrDefault();
        return (tetel?.PartnerNev ?? "", tetel?.PartnerAdoszam ?? "");
    }
}
