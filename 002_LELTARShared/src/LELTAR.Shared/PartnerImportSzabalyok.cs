/*
 * Handles partner imports from tabular data in two ways: it maps source column headers to the
 * fixed target fields, and it reads the private-person flag from a row or from raw text. Headers
 * are compared after NormalizaltFejlec strips accents, spaces and punctuation and lowercases them.
 * Each header is checked first against the target names and then against the variant lists. The
 * private-person flag is true when the tax number is a lone hyphen; otherwise it comes from a
 * boolean column or from Parse, which rejects unknown markers with an exception.
 */
using System;
using System.Globalization;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LELTAR.Shared;

public static class PartnerImportSzabalyok
{
    /// <summary>Az importálható partnermezők kanonikus nevei; az automatikus hozzárendelés csak ezekhez illő forrásfejlécet javasol.</summary>
    public static IReadOnlyList<string> CelMezok { get; } = Array.AsReadOnly(new[]
    {
        "Név", "Magánszemély", "Adószám", "EU adószám", "Ország", "Irányítószám", "Város", "Cím",
        "Telefonszám", "Kapcsolattartó", "Email", "Weboldal", "Bankszámlaszám"
    });

    /// <summary>
    /// Variants are stored already normalized (lowercase, unaccented, letters and digits only)
    /// because they are compared directly with normalized headers; every name in CelMezok has an
    /// entry, so the indexer lookup below cannot miss.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FejlecValtozatok = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Név"] = new[] { "partnernev", "partnerneve", "partnermegnevezese", "nevmegnevezes", "megnevezes", "cegnev", "cegneve", "vevonev", "vevoneve", "ugyfelnev", "ugyfelneve", "szamlazasinev", "name", "companyname", "description" },
        ["Magánszemély"] = new[] { "maganszemelye", "termeszetesszemely", "szamlazasimod", "private", "privateperson", "isprivateperson" },
        ["Adószám"] = new[] { "belfoldiadoszam", "partneradoszama", "vevoadoszama", "taxnumber", "taxid" },
        ["EU adószám"] = new[] { "euadoszama", "adoszameu", "kozossegiadoszam", "kozossegiadoszama", "eutaxnumber", "euvatnumber", "euvatid" },
        ["Ország"] = new[] { "orszagkod", "orszagnev", "orszagneve", "szamlazasiorszag", "country", "countrycode" },
        ["Irányítószám"] = new[] { "irsz", "irszam", "szamlazasiiranyitoszam", "zip", "zipcode", "postalcode", "postcode" },
        ["Város"] = new[] { "telepules", "helyseg", "szamlazasivaros", "szamlazasitelepules", "city", "town" },
        ["Cím"] = new[] { "utca", "utcahazszam", "kozterulethazszam", "szamlazasicim", "postacim", "lakcim", "address", "billingaddress", "street" },
        ["Telefonszám"] = new[] { "telefon", "mobilszam", "mobil", "tel", "phone", "phonenumber", "mobile" },
        ["Kapcsolattartó"] = new[] { "kapcsolattartonev", "kapcsolattartoneve", "contact", "contactname", "contactperson" },
        ["Email"] = new[] { "emailcim", "emailaddress", "mail", "mailaddress" },
        ["Weboldal"] = new[] { "weboldalcime", "webcim", "honlap", "website", "url" },
        ["Bankszámlaszám"] = new[] { "bankszamla", "bankaccount", "bankaccountnumber", "iban" }
    };

    /// <summary>
    /// Kizárólag egyértelmű találatból hoz létre hozzárendelést. Nem talált vagy többféleképpen illeszkedő forrásmezőt üresen hagy.
    /// A fejlécek ékezettel, szóközzel és írásjellel írt változatait is felismeri.
    /// </summary>
    public static IReadOnlyDictionary<string, int> AutomatikusHozzarendeles(IEnumerable<string> sourceHeaders)
    {
        // Null headers normalize to empty strings; the resulting indices are positions in the
        // original header order.
        string[] headers = sourceHeaders.Select(NormalizaltFejlec).ToArray();
        var mapping = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string field in CelMezok)
        {
            string normalized = NormalizaltFejlec(field);
            int exactIndex = Array.IndexOf(headers, normalized);
            // An exact match settles the field. If the same normalized header occurs twice, the
            // field stays unmapped and variants are not tried: "Adó szám" and "ADÓSZÁM" both
            // become "adoszam", so neither is used.
            if (exactIndex >= 0)
            {
                if (exactIndex == Array.LastIndexOf(headers, normalized)) mapping.Add(field, exactIndex);
                continue;
            }
            // The search stops at two hits, and only a single matching header is accepted; "E-mail
            // cím" normalizes to "emailcim" and maps to Email.
            int[] variants = Enumerable.Range(0, headers.Length).Where(index => FejlecValtozatok[field].Contains(headers[index])).Take(2).ToArray();
            if (variants.Length == 1) mapping.Add(field, variants[0]);
        }
        return mapping;
    }

    private static string NormalizaltFejlec(string header)
        => new((header ?? string.Empty).Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
            .Select(char.ToLowerInvariant).ToArray());

    public static bool GetValue(DataRow row, string partnerName)
    {
        // With no row, no column or a database null, only the tax-number marker decides, so a null
        // row gives false.
        if (row?.Table is null || !row.Table.Columns.Contains("maganszemely") || row.IsNull("maganszemely"))
            return IsPrivatePersonTaxMarker(GetString(row, "adoszam"));

        object value = row["maganszemely"];
        // A true boolean wins outright. A false one is still overridden by a "-" tax number, and
        // non-boolean values are parsed as text.
        return value is bool flag
            ? flag || IsPrivatePersonTaxMarker(GetString(row, "adoszam"))
            : Parse(Convert.ToString(row["maganszemely"]), GetString(row, "adoszam"), partnerName);
    }

    /// <summary>Értelmezi a magánszemély-jelölést, és szándékosan elutasítja az ismeretlen értékeket.</summary>
    public static bool Parse(string rawValue, string taxNumber, string partnerName)
    {
        // The tax-number marker is checked first, so a row whose tax number is "-" counts as
        // private even when its raw marker would otherwise throw.
        if (IsPrivatePersonTaxMarker(taxNumber)) return true;
        return Parse(rawValue, partnerName);
    }

    public static bool Parse(string rawValue, string partnerName)
    {
        // Blank means not private. Otherwise the trimmed value is upper-cased with invariant rules
        // before comparison, so "igen", "Magánszemély" and " x " are all accepted.
        if (string.IsNullOrWhiteSpace(rawValue)) return false;
        switch (rawValue.Trim().ToUpperInvariant())
        {
            case "MAGÁNSZEMÉLY":
            case "MAGANSZEMELY":
            case "IGEN":
            case "TRUE":
            case "YES":
            case "1":
            case "I":
            case "M":
            case "X":
                return true;
            case "NEM":
            case "CÉG":
            case "CEG":
            case "NO":
            case "FALSE":
            case "0":
            case "N":
                return false;
            default:
                // When given, the partner name is appended to the message so that the failing
                // import row can be located.
                string context = string.IsNullOrWhiteSpace(partnerName) ? string.Empty : " Partner: " + partnerName.Trim() + ".";
                throw new InvalidOperationException("Ismeretlen magánszemély-jelölés a partnerimportban: '" + rawValue.Trim() + "'." + context);
        }
    }

    /// <summary>A magában álló kötőjel magánszemély-jelölés, nem partnerazonosító adószám.</summary>
    public static string NormalizeTaxNumber(string taxNumber)
        => IsPrivatePersonTaxMarker(taxNumber) ? null : taxNumber;

    /// <summary>
    /// Only a hyphen standing alone after trimming counts; "-1" and "--" are ordinary values.
    /// </summary>
    private static bool IsPrivatePersonTaxMarker(string taxNumber)
        => string.Equals(taxNumber?.Trim(), "-", StringComparison.Ordinal);

    /// <summary>
    /// Returns null for a missing row, an absent column or a database null, so callers can treat
    /// all three alike.
    /// </summary>
    private static string GetString(DataRow row, string columnName)
        => row?.Table != null && row.Table.Columns.Contains(columnName) && !row.IsNull(columnName)
            ? Convert.ToString(row[columnName])
            : null;
}
