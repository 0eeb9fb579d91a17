/*
 * Builds an OSA 3.0 InvoiceData XML document from a SzamlaAdatok invoice. Keszit passes the
 * category through SzamlaKategoriaSzabalyok.Normalizal and checks it against the payment method.
 * It then builds the optional customerInfo element and hands everything to KeszitInvoiceData,
 * which assembles the supplier, detail, line and summary elements. The SIMPLIFIED category
 * switches both lines and summary to gross-only amounts with a VAT content ratio; other categories
 * write net, VAT and gross amounts. The class is static and holds no state; the remaining helpers
 * turn units, payment methods, tax numbers, rates and amounts into the text codes and
 * invariant-culture numbers written into the XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LELTAR.Szamlazas;

namespace LELTAR.NAV;

/// <summary>
/// Készít egy közös belső számlaadatokból OSA 3.0-s invoiceData dokumentumot.
/// </summary>
public static class NavSzamlaXmlKeszito
{
    /// <summary>
    /// Throws ArgumentNullException for a null invoice, and InvalidOperationException when the
    /// category and payment method are not allowed together. The
    /// adohatosagiEllenorzesiAdatszolgaltatas flag decides whether a private-person buyer's name,
    /// address and status are written, and whether the supplier bank account is written.
    /// </summary>
    public static XDocument Keszit(
        SzamlaAdatok szamla,
        bool adohatosagiEllenorzesiAdatszolgaltatas = false)
    {
        ArgumentNullException.ThrowIfNull(szamla);
        // The normalized value is used both for the check and in the output, so the written
        // invoiceCategory is the one that was validated.
        var szamlaKategoria = SzamlaKategoriaSzabalyok.Normalizal(szamla.Kategoria);
        EllenorizKategoriat(szamlaKategoria, szamla.FizetesiMod, szamla.Korrekcio is not null);

        var vevo = szamla.Vevo;
        // When there is no buyer, customerInfo stays null and invoiceHead is written without a
        // customer element.
        var customerInfo = vevo is null ? null : KeszitVevoAdatot(
            vevo.Maganszemely,
            vevo.Orszag,
            vevo.Iranyitoszam,
            vevo.Varos,
            vevo.Cim,
            vevo.Nev,
            vevo.Adoszam,
            vevo.AfaCsoportAdoszam,
            vevo.EuAdoszam,
            adohatosagiEllenorzesiAdatszolgaltatas);
        // For a non-correction invoice the reference arguments fall back to "", 0 and 0;
        // KeszitInvoiceData writes them only when the correction flag is true.
        return KeszitInvoiceData(
            szamla.Bizonylatszam,
            szamla.SzamlaKelte,
            szamla.TeljesitesDatum,
            szamla.FizetesiHatarido,
            szamla.FizetesiMod,
            szamlaKategoria,
            szamla.Kibocsato,
            szamla.Kibocsato.Adoszam,
            customerInfo,
            szamla.Tetelek,
            szamla.NettoVegosszeg,
            szamla.BruttoVegosszeg,
            szamla.Korrekcio is not null,
            szamla.Korrekcio?.EredetiBizonylatszam ?? "",
            szamla.Korrekcio?.KorrekcioSorszam ?? 0,
            szamla.Korrekcio?.ElsoLancSorReferencia ?? 0,
            adohatosagiEllenorzesiAdatszolgaltatas);
    }

    /// <summary>
    /// A correction document in NORMAL or SIMPLIFIED category skips KategoriaEngedelyezett
    /// entirely, so its payment method is not checked. Every other case, corrections included, must
    /// pass that rule. The comparison is exact and case-sensitive, so the category is expected to
    /// be normalized already.
    /// </summary>
    internal static void EllenorizKategoriat(string szamlaKategoria, string fizetesiMod, bool korrekciosBizonylat = false)
    {
        if (korrekciosBizonylat && (szamlaKategoria == "NORMAL" || szamlaKategoria == "SIMPLIFIED"))
        {
            return;
        }

        if (!SzamlaKategoriaSzabalyok.KategoriaEngedelyezett(szamlaKategoria, fizetesiMod))
        {
            throw new InvalidOperationException(
                "A számla NAV-adatszolgáltatása nem készíthető el: a " +
                szamlaKategoria + " kategória és a(z) " + fizetesiMod + " fizetési mód együtt nem engedélyezett.");
        }
    }

    /// <summary>
    /// Any enum value outside the three listed, such as an integer cast to SzamlaTetelJelleg,
    /// throws and aborts the whole document.
    /// </summary>
    private static string KeszitNavTetelJelleget(SzamlaTetelJelleg jelleg) => jelleg switch
    {
        SzamlaTetelJelleg.Termek => "PRODUCT",
        SzamlaTetelJelleg.Szolgaltatas => "SERVICE",
        SzamlaTetelJelleg.Egyeb => "OTHER",
        _ => throw new ArgumentOutOfRangeException(nameof(jelleg))
    };

    /// <summary>
    /// The string arguments are read through Length without null checks, so callers pass non-null
    /// text. Name and address are added only after the status and VAT data.
    /// </summary>
    private static XElement KeszitVevoAdatot(
        bool maganszemely,
        string orszag,
        string irsz,
        string varos,
        string cim,
        string nev,
        string adoszamSzoveg,
        string afaCsoportAdoszam,
        string euAdoszam,
        bool adohatosagiEllenorzesiAdatszolgaltatas)
    {
        XNamespace data = "http://schemas.nav.gov.hu/OSA/3.0/data";
        XNamespace b = "http://schemas.nav.gov.hu/OSA/3.0/base";
        // Without the flag, a private person is reduced to the status element alone; name, address
        // and tax data are left out.
        if (maganszemely && !adohatosagiEllenorzesiAdatszolgaltatas)
        {
            return new XElement(data + "customerInfo",
                new XElement(data + "customerVatStatus", "PRIVATE_PERSON"));
        }

        // An empty country counts as Hungarian, so a buyer with no country gets DOMESTIC status
        // and countryCode HU.
        var magyarorszag = MagyarOrszag(orszag);
        var vevo = new XElement(data + "customerInfo",
            new XElement(data + "customerVatStatus",
                maganszemely ? "PRIVATE_PERSON" : magyarorszag ? "DOMESTIC" : "OTHER"));
        // For a domestic business with a VAT group number, the group number goes into
        // customerTaxNumber and the buyer's own number is nested inside that element as
        // groupMemberTaxNumber. Without a group number, the buyer's own number is written alone.
        if (!maganszemely && magyarorszag && adoszamSzoveg.Length > 0)
        {
            var csoportTag = !string.IsNullOrWhiteSpace(afaCsoportAdoszam);
            var vevoTaxNumber = csoportTag ? afaCsoportAdoszam.Trim() : adoszamSzoveg;
            var taxNumberData = KeszitAdoszamElemet(data + "customerTaxNumber", vevoTaxNumber, b);
            if (csoportTag)
            {
                taxNumberData.Add(KeszitAdoszamElemet(data + "groupMemberTaxNumber",
                    adoszamSzoveg, b));
            }
            vevo.Add(new XElement(data + "customerVatData", taxNumberData));
        }
        else if (!maganszemely && !magyarorszag && euAdoszam.Length > 0)
        {
            vevo.Add(new XElement(data + "customerVatData",
                new XElement(data + "communityVatNumber", euAdoszam)));
        }
        else if (!maganszemely && !magyarorszag && adoszamSzoveg.Length > 0)
        {
            vevo.Add(new XElement(data + "customerVatData",
                new XElement(data + "thirdStateTaxId", adoszamSzoveg)));
        }
        // The address is written if any one part is non-empty; the missing parts become empty
        // elements. A foreign country is copied as given, so "Austria" is written verbatim as the
        // countryCode.
        if (nev.Length > 0)
        {
            vevo.Add(new XElement(data + "customerName", nev));
        }
        if (orszag.Length > 0 || irsz.Length > 0 || varos.Length > 0 || cim.Length > 0)
        {
            vevo.Add(new XElement(data + "customerAddress",
                new XElement(b + "simpleAddress",
                    new XElement(b + "countryCode", magyarorszag ? "HU" : orszag),
                    new XElement(b + "postalCode", irsz),
                    new XElement(b + "city", varos),
                    new XElement(b + "additionalAddressDetail", cim))));
        }
        return vevo;
    }

    /// <summary>
    /// For a number that parses, taxpayerId is always written, while vatCode and countyCode are
    /// written only when present, so an 8-digit number yields taxpayerId alone. Text that does not
    /// parse is written, trimmed, as the whole taxpayerId.
    /// </summary>
    private static XElement KeszitAdoszamElemet(
        XName elemNev,
        string adoszamSzoveg,
        XNamespace baseNs)
    {
        var szoveg = (adoszamSzoveg ?? "").Trim();
        if (TryParseTaxNumber(szoveg, out var adoszam))
        {
            var taxNumber = new XElement(elemNev,
                new XElement(baseNs + "taxpayerId", adoszam.TaxpayerId));
            if (adoszam.VatCode.Length > 0)
            {
                taxNumber.Add(new XElement(baseNs + "vatCode", adoszam.VatCode));
            }
            if (adoszam.CountyCode.Length > 0)
            {
                taxNumber.Add(new XElement(baseNs + "countyCode", adoszam.CountyCode));
            }
            return taxNumber;
        }
        return new XElement(elemNev, new XElement(baseNs + "taxpayerId", szoveg));
    }

    /// <summary>
    /// XElement keeps children in the order they are added, so the order of the Add calls below is
    /// the element order of the output; moving a call changes the document's structure.
    /// </summary>
    private static XDocument KeszitInvoiceData(
        string bizonylatszam,
        DateTime szamlaKelte,
        DateTime teljesitesDatum,
        DateTime? fizetesiHatarido,
        string fizetesiMod,
        string szamlaKategoria,
        SzamlaKibocsatoAdatok kibocsato,
        SzamlaAdoszamAdatok kibocsatoAdoszam,
        XElement? customerInfo,
        IReadOnlyList<SzamlaTetelAdatok> tetelek,
        decimal nettoVegosszeg,
        decimal bruttoVegosszeg,
        bool korrekciosBizonylat,
        string eredetiBizonylatszam,
        int korrekcioSorszam,
        int elsoLancSorReferencia,
        bool adohatosagiEllenorzesiAdatszolgaltatas)
    {
        // OSA 3.0 data elemeinek namespace-e:
        // http://schemas.nav.gov.hu/OSA/3.0/data
        XNamespace data = "http://schemas.nav.gov.hu/OSA/3.0/data";
        XNamespace b = "http://schemas.nav.gov.hu/OSA/3.0/base";
        // Only the date part is written; any time of day is dropped.
        var szamlaKeltStr = szamlaKelte.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var teljesitesStr = teljesitesDatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // All three supplier tax number parts are always written, even when empty, and the
        // supplier country is always HU.
        var szallito = new XElement(data + "supplierInfo",
            new XElement(data + "supplierTaxNumber",
                new XElement(b + "taxpayerId", kibocsatoAdoszam.Torzsszam),
                new XElement(b + "vatCode", kibocsatoAdoszam.AfaKod),
                new XElement(b + "countyCode", kibocsatoAdoszam.MegyeKod)),
            new XElement(data + "supplierName", kibocsato.Nev.Trim()),
            new XElement(data + "supplierAddress",
                new XElement(b + "simpleAddress",
                    new XElement(b + "countryCode", "HU"),
                    new XElement(b + "postalCode", kibocsato.Iranyitoszam.Trim()),
                    new XElement(b + "city", kibocsato.Varos.Trim()),
                    new XElement(b + "additionalAddressDetail", kibocsato.Cim.Trim()))));
        var egyszerusitett = string.Equals(szamlaKategoria, "SIMPLIFIED", StringComparison.Ordinal);
        // Az egyszerűsített számlán nem szerepelhet bankszámlaszám.
        if (adohatosagiEllenorzesiAdatszolgaltatas &&
            !egyszerusitett &&
            !string.IsNullOrWhiteSpace(kibocsato.Bankszamla))
        {
            szallito.Add(new XElement(data + "supplierBankAccountNumber",
                kibocsato.Bankszamla.Trim()));
        }

        // Currency is fixed to HUF with rate 1, which is why every HUF amount below repeats the
        // plain amount.
        var invoiceDetail = new XElement(data + "invoiceDetail",
            new XElement(data + "invoiceCategory", szamlaKategoria),
            new XElement(data + "invoiceDeliveryDate", teljesitesStr),
            new XElement(data + "currencyCode", "HUF"),
            new XElement(data + "exchangeRate", "1"),
            new XElement(data + "utilitySettlementIndicator", false));
        // A blank payment method maps to null, and then no paymentMethod element is written.
        var navFizetesiMod = KeszitNavFizetesiModot(fizetesiMod);
        if (navFizetesiMod is not null)
        {
            invoiceDetail.Add(new XElement(data + "paymentMethod", navFizetesiMod));
        }
        if (fizetesiHatarido.HasValue)
        {
            invoiceDetail.Add(new XElement(data + "paymentDate",
                fizetesiHatarido.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }
        invoiceDetail.Add(new XElement(data + "invoiceAppearance", "PAPER"));

        var lines = new XElement(data + "invoiceLines",
            // Jelen számlán a tételek minden adatsora teljes, összevonás nélkül szerepel az XML-ben.
            new XElement(data + "mergedItemIndicator", false));
        // Line numbers restart at 1 on every document, while correction references start at
        // elsoLancSorReferencia; with a start of 4 and three items, the lines are numbered 1, 2, 3
        // and referenced as 4, 5, 6.
        var lineNumber = 1;
        var lineRef = elsoLancSorReferencia;
        foreach (var tetel in tetelek)
        {
            var (unit, ownUnit) = KeszitMennyisegiEgyseget(tetel.MennyisegiEgyseg);
            var line = new XElement(data + "line",
                new XElement(data + "lineNumber", lineNumber++));
            // For a correction, the modification reference sits directly after lineNumber and
            // before the other line data.
            if (korrekciosBizonylat)
            {
                // Minden tétel új adatsorként érkezik.
                line.Add(new XElement(data + "lineModificationReference",
                    new XElement(data + "lineNumberReference", lineRef++),
                    new XElement(data + "lineOperation", "CREATE")));
            }
            line.Add(
                new XElement(data + "lineExpressionIndicator", true),
                new XElement(data + "lineNatureIndicator", KeszitNavTetelJelleget(tetel.Jelleg)),
                new XElement(data + "lineDescription", tetel.Megnevezes),
                new XElement(data + "quantity", Decimal(tetel.Mennyiseg)),
                new XElement(data + "unitOfMeasure", unit));
            // Only an unrecognized unit adds unitOfMeasureOwn, carrying the trimmed original text.
            if (unit == "OWN")
            {
                line.Add(new XElement(data + "unitOfMeasureOwn", ownUnit));
            }
            // A simplified line uses the gross unit price and gross amount, and carries the rate
            // as vatContent instead of a percentage.
            if (egyszerusitett)
            {
                line.Add(
                    new XElement(data + "unitPrice", Decimal(tetel.BruttoEgysegar)),
                    new XElement(data + "unitPriceHUF", Decimal(tetel.BruttoEgysegar)),
                    new XElement(data + "lineAmountsSimplified",
                        KeszitNavAfaKulcsot(data, "lineVatRate", tetel, egyszerusitett: true),
                        new XElement(data + "lineGrossAmountSimplified", Penz(tetel.BruttoSorOsszeg)),
                        new XElement(data + "lineGrossAmountSimplifiedHUF", Penz(tetel.BruttoSorOsszeg))));
            }
            else
            {
                // A normal line uses the net unit price; the net, rate, VAT and gross blocks
                // follow in that order.
                var lineAmounts = new XElement(data + "lineAmountsNormal",
                    new XElement(data + "lineNetAmountData",
                        new XElement(data + "lineNetAmount", Penz(tetel.NettoSorOsszeg)),
                        new XElement(data + "lineNetAmountHUF", Penz(tetel.NettoSorOsszeg))),
                    KeszitNavAfaKulcsot(data, "lineVatRate", tetel));
                // Fordított adózásnál a sor ÁFA-adatai nem jelennek meg.
                if (!tetel.ForditottAfa)
                {
                    lineAmounts.Add(new XElement(data + "lineVatData",
                        new XElement(data + "lineVatAmount", Penz(tetel.AfaOsszeg)),
                        new XElement(data + "lineVatAmountHUF", Penz(tetel.AfaOsszeg))));
                }
                lineAmounts.Add(new XElement(data + "lineGrossAmountData",
                    new XElement(data + "lineGrossAmountNormal", Penz(tetel.BruttoSorOsszeg)),
                    new XElement(data + "lineGrossAmountNormalHUF", Penz(tetel.BruttoSorOsszeg))));
                line.Add(
                    new XElement(data + "unitPrice", Decimal(tetel.NettoEgysegar)),
                    new XElement(data + "unitPriceHUF", Decimal(tetel.NettoEgysegar)),
                    lineAmounts);
            }
            lines.Add(line);
        }

        var invoiceSummary = new XElement(data + "invoiceSummary");
        if (egyszerusitett)
        {
            // Összesítés ÁFA-kulcsonként, a tételsorokkal azonos csoportosítással.
            foreach (var afaCsoport in BizonylatOsszesito.AfaCsoportok(tetelek.Select(
                tetel => new OsszesitendoSor(tetel.AfaSzazalek, tetel.ForditottAfa,
                    new SorErtekek(tetel.NettoSorOsszeg, tetel.AfaOsszeg, tetel.BruttoSorOsszeg)))))
            {
                var brutto = afaCsoport.Brutto;
                // The first item with the same reverse-charge flag and rate is used only to build
                // the rate element, because KeszitNavAfaKulcsot reads nothing else from the item.
                var tetel = tetelek.First(tetel => tetel.ForditottAfa == afaCsoport.ForditottAfa
                    && tetel.AfaSzazalek == afaCsoport.AfaSzazalek);
                invoiceSummary.Add(new XElement(data + "summarySimplified",
                    KeszitNavAfaKulcsot(data, "vatRate", tetel, egyszerusitett: true),
                    new XElement(data + "vatContentGrossAmount", Penz(brutto)),
                    new XElement(data + "vatContentGrossAmountHUF", Penz(brutto))));
            }
        }
        else
        {
            var summaryNormal = new XElement(data + "summaryNormal");
            foreach (var afaCsoport in BizonylatOsszesito.AfaCsoportok(tetelek.Select(
                tetel => new OsszesitendoSor(tetel.AfaSzazalek, tetel.ForditottAfa,
                    new SorErtekek(tetel.NettoSorOsszeg, tetel.AfaOsszeg, tetel.BruttoSorOsszeg)))))
            {
                var netto = afaCsoport.Netto;
                var brutto = afaCsoport.Brutto;
                var afa = afaCsoport.Afa;
                var tetel = tetelek.First(tetel => tetel.ForditottAfa == afaCsoport.ForditottAfa
                    && tetel.AfaSzazalek == afaCsoport.AfaSzazalek);
                var byRate = new XElement(data + "summaryByVatRate",
                    KeszitNavAfaKulcsot(data, "vatRate", tetel),
                    new XElement(data + "vatRateNetData",
                        new XElement(data + "vatRateNetAmount", Penz(netto)),
                        new XElement(data + "vatRateNetAmountHUF", Penz(netto))),
                    new XElement(data + "vatRateVatData",
                        new XElement(data + "vatRateVatAmount", Penz(afa)),
                        new XElement(data + "vatRateVatAmountHUF", Penz(afa))),
                    new XElement(data + "vatRateGrossData",
                        new XElement(data + "vatRateGrossAmount", Penz(brutto)),
                        new XElement(data + "vatRateGrossAmountHUF", Penz(brutto))));
                summaryNormal.Add(byRate);
            }

            // The invoice VAT is derived as gross minus net through
            // PenzugyiSzabalyok.HivatalosErtek, not summed from the groups; for net 1000 and gross
            // 1270, 270 is passed in.
            var osszAfa = PenzugyiSzabalyok.HivatalosErtek(bruttoVegosszeg - nettoVegosszeg);
            summaryNormal.Add(
                new XElement(data + "invoiceNetAmount", Penz(nettoVegosszeg)),
                new XElement(data + "invoiceNetAmountHUF", Penz(nettoVegosszeg)),
                new XElement(data + "invoiceVatAmount", Penz(osszAfa)),
                new XElement(data + "invoiceVatAmountHUF", Penz(osszAfa)));
            invoiceSummary.Add(summaryNormal);
        }
        // The gross total is written for both categories, after the category-specific summary.
        invoiceSummary.Add(new XElement(data + "summaryGrossData",
            new XElement(data + "invoiceGrossAmount", Penz(bruttoVegosszeg)),
            new XElement(data + "invoiceGrossAmountHUF", Penz(bruttoVegosszeg))));

        var invoice = new XElement(data + "invoice");
        if (korrekciosBizonylat)
        {
            // modifyWithoutMaster is always false, and the reference element comes before
            // invoiceHead.
            invoice.Add(new XElement(data + "invoiceReference",
                new XElement(data + "originalInvoiceNumber", eredetiBizonylatszam),
                new XElement(data + "modifyWithoutMaster", false),
                new XElement(data + "modificationIndex", korrekcioSorszam)));
        }
        var invoiceHead = new XElement(data + "invoiceHead", szallito);
        if (customerInfo is not null)
        {
            invoiceHead.Add(customerInfo);
        }
        invoiceHead.Add(invoiceDetail);
        invoice.Add(invoiceHead);
        // With no items, invoiceLines is left out, but the summary and the gross total are still
        // written.
        if (tetelek.Count > 0)
        {
            invoice.Add(lines);
        }
        invoice.Add(invoiceSummary);

        // The base namespace is declared on the root with the prefix "base", and
        // completenessIndicator is always false.
        return new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(data + "InvoiceData",
                new XAttribute(XNamespace.Xmlns + "base", b),
                new XElement(data + "invoiceNumber", bizonylatszam),
                new XElement(data + "invoiceIssueDate", szamlaKeltStr),
                new XElement(data + "completenessIndicator", false),
                new XElement(data + "invoiceMain", invoice)));
    }

    /// <summary>
    /// Reverse charge takes priority over the category: it writes only vatDomesticReverseCharge.
    /// Otherwise a simplified invoice gets vatContent and a normal one gets vatPercentage; for 27,
    /// these are 0.2126 and 0.27.
    /// </summary>
    private static XElement KeszitNavAfaKulcsot(XNamespace data, string elemNev, SzamlaTetelAdatok tetel, bool egyszerusitett = false)
    {
        var navAfaKulcs = new XElement(data + elemNev);
        if (tetel.ForditottAfa)
        {
            navAfaKulcs.Add(new XElement(data + "vatDomesticReverseCharge", true));
        }
        else if (egyszerusitett)
        {
            navAfaKulcs.Add(new XElement(data + "vatContent", AfaTartalom(tetel.AfaSzazalek)));
        }
        else
        {
            navAfaKulcs.Add(new XElement(data + "vatPercentage", Arany(tetel.AfaSzazalek)));
        }
        return navAfaKulcs;
    }

    /// <summary>
    /// Matching happens after trimming and lowercasing, but accents are kept, so "Készpénz" becomes
    /// "készpénz", does not match "keszpenz" and maps to OTHER. Any unknown non-blank text also
    /// maps to OTHER.
    /// </summary>
    private static string? KeszitNavFizetesiModot(string fizetesiMod) => (fizetesiMod ?? "").Trim().ToLowerInvariant() switch
    {
        "keszpenz" => "CASH",
        "bankkartya" => "CARD",
        "atutalas" => "TRANSFER",
        "" => null,
        _ => "OTHER"
    };

    /// <summary>
    /// Before mapping, "db." is mapped to "db" and "csom" to "csomag", case-insensitively; then the
    /// code is returned, or the uppercased text for OWN. For example "db." gives PIECE, "Csom"
    /// gives PACK and "Doboz" gives DOBOZ. Invoice lines call KeszitMennyisegiEgyseget directly, so
    /// these two mappings do not apply there.
    /// </summary>
    public static string MennyisegiEgysegKulcsa(string mertekegyseg)
    {
        var me = (mertekegyseg ?? "").Trim();
        if (string.Equals(me, "db.", StringComparison.OrdinalIgnoreCase)) me = "db";
        if (string.Equals(me, "csom", StringComparison.OrdinalIgnoreCase)) me = "csomag";
        var (unit, own) = KeszitMennyisegiEgyseget(me);
        return unit == "OWN" ? (own ?? "").ToUpperInvariant() : unit;
    }

    private static (string Unit, string? OwnUnit) KeszitMennyisegiEgyseget(string me)
    {
        var raw = (me ?? "").Trim();
        // Lowercasing, turning "³" into "3" and removing spaces make "M³" and "k g" match as m3
        // and kg; the OWN branch still returns the trimmed original text.
        var normalized = raw.ToLowerInvariant()
            .Replace("³", "3", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);
        return normalized switch
        {
            "db" or "darab" => ("PIECE", null),
            "kg" or "kilogramm" => ("KILOGRAM", null),
            "tonna" or "t" => ("TON", null),
            "kwh" => ("KWH", null),
            "nap" => ("DAY", null),
            "óra" or "ora" => ("HOUR", null),
            "perc" => ("MINUTE", null),
            "hó" or "ho" or "honap" or "hónap" => ("MONTH", null),
            "liter" or "l" => ("LITER", null),
            "km" or "kilométer" or "kilometer" => ("KILOMETER", null),
            "m3" or "köbméter" or "kobmeter" => ("CUBIC_METER", null),
            "méter" or "meter" or "m" => ("METER", null),
            "fm" or "folyóméter" or "folyometer" => ("LINEAR_METER", null),
            "karton" => ("CARTON", null),
            "csomag" => ("PACK", null),
            _ => ("OWN", raw)
        };
    }

    /// <summary>
    /// Elfogad 8 vagy 11 számjegyű, illetve kötőjeles 13 karakteres adószámot; belső szóközök nélkül.
    /// </summary>
    internal static bool TryParseTaxNumber(string? value, out TaxNumberParts adoszam)
    {
        // An 8-digit number gives only the taxpayer part; an 11-digit one splits 8/1/2; a
        // 13-character one needs hyphens at indexes 8 and 10, so "12345678-2-41" gives 12345678, 2
        // and 41. On failure all three parts are empty.
        var szoveg = (value ?? "").Trim();

        if (szoveg.Length == 8 && szoveg.All(char.IsDigit))
        {
            adoszam = new TaxNumberParts(szoveg, "", "");
            return true;
        }

        if (szoveg.Length == 11 && szoveg.All(char.IsDigit))
        {
            adoszam = new TaxNumberParts(
                szoveg.Substring(0, 8),
                szoveg.Substring(8, 1),
                szoveg.Substring(9, 2));
            return true;
        }

        if (szoveg.Length == 13 && szoveg[8] == '-' && szoveg[10] == '-' &&
            szoveg.Substring(0, 8).All(char.IsDigit) &&
            char.IsDigit(szoveg[9]) &&
            szoveg.Substring(11, 2).All(char.IsDigit))
        {
            adoszam = new TaxNumberParts(
                szoveg.Substring(0, 8),
                szoveg.Substring(9, 1),
                szoveg.Substring(11, 2));
            return true;
        }

        adoszam = new TaxNumberParts("", "", "");
        return false;
    }

    internal static bool MagyarOrszag(string? orszag)
    {
        var szoveg = (orszag ?? "").Trim();
        // Null, empty or whitespace input counts as Hungarian. The accented name is compared with
        // the current culture ignoring case, and the other names ordinally ignoring case.
        return szoveg.Length == 0 ||
               szoveg.Equals("HU", StringComparison.OrdinalIgnoreCase) ||
               szoveg.Equals("Magyarország", StringComparison.CurrentCultureIgnoreCase) ||
               szoveg.Equals("Magyarorszag", StringComparison.OrdinalIgnoreCase) ||
               szoveg.Equals("Hungary", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Up to ten decimals are written, with trailing zeros dropped and a dot separator: 2.500
    /// becomes "2.5" and 3 becomes "3".
    /// </summary>
    private static string Decimal(decimal value)
        => value.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Always exactly two decimals with a dot and no grouping: 1234.5 becomes "1234.50".
    /// </summary>
    private static string Penz(decimal value)
        => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The VAT content is rate / (100 + rate), rounded to four places: 27 gives 27/127 = 0.212598…,
    /// written as "0.2126"; 5 gives "0.0476"; 0 gives "0".
    /// </summary>
    private static string AfaTartalom(decimal afaSzazalek)
        => Math.Round(afaSzazalek / (100m + afaSzazalek), 4, MidpointRounding.AwayFromZero)
            .ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The percentage is written as a fraction: 27 becomes "0.27" and 5 becomes "0.05".
    /// </summary>
    private static string Arany(decimal afaSzazalek)
        => (afaSzazalek / 100m).ToString("0.####", CultureInfo.InvariantCulture);
}
