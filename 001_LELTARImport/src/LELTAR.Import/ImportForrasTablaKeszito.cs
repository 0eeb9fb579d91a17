/*
 * Turns a source file into string rows, maps target fields to source column indexes and builds a
 * string-typed DataTable from that mapping. Olvas reads either an Excel sheet or the first sheet
 * of a delimited text file into headers plus rows. The mapping comes either from a saved profile
 * (HozzarendelesProfilbol) or from the window's column-matching view, and KeszitTablat copies only
 * mapped, non-blank cells. KeszitProfilt stores the chosen mapping by header text rather than by
 * index, so a later run can find the columns again even if their order changed. BetoltProfillal
 * chains read, profile mapping, table building and both saves without any UI.
 */
using System.Data;
using LELTAR.Import.Models;
using LELTAR.Import.Readers;
using LELTAR.Shared;

namespace LELTAR.Import;

/// <summary>
/// Az ImportWindow ablak nélküli része: a forrásfájl (TXT/CSV az ImportForrasOlvaso-val, XLS/XLSX az
/// ExcelImportReader-rel) beolvasása, az oszlop-hozzárendelés alkalmazása és az importtábla elkészítése.
/// </summary>
internal static class ImportForrasTablaKeszito
{
    /// <summary>
    /// Result of Olvas: header names, data rows as string arrays and, for text sources only, the
    /// delimiter the reader settled on; it stays null for Excel sources.
    /// </summary>
    internal sealed class ForrasAdatok
    {
        internal string[] Fejlecek { get; init; } = Array.Empty<string>();
        internal List<string[]> Sorok { get; init; } = new();
        internal char? Elvalaszto { get; init; }
    }

    /// <summary>
    /// Product target fields, also used for any import type other than partner and stock movement;
    /// these strings are both the mapping keys and the DataTable column names.
    /// </summary>
    private static readonly string[] TermekMezok =
    {
        "Régi_ID", "Megnevezés", "Vonalkód (Termékkód)", "Cikkszám", "Eladási ár NETTO", "Eladási ár BRUTTO", "ÁFA",
        "Készlet", "Készletkezelt", "Mennyiségi egység", "Kategória", "Beszerzési ár NETTO", "Beszerzési ár BRUTTO"
    };

    /// <summary>
    /// Stock-movement target fields; as with products, these names become the table's column names
    /// unchanged.
    /// </summary>
    private static readonly string[] MozgasMezok =
    {
        "Régi_ID", "Dátum", "Bizonylat típusa", "Bizonylatszám", "Partner neve", "Termék neve", "Termékkód", "Cikkszám",
        "VTSZ / SZJ / TESZOR", "Mennyiség", "Készletváltozás", "Mennyiségi egység", "Kedvezmény", "Nettó egységár",
        "Bruttó egységár", "Pénznem", "ÁFA (%)", "Nettó (össz)", "Áfa (össz)", "Bruttó (össz)", "Megjegyzés"
    };

    // A partnertábla oszlopai ugyanazok, mint a teljes NaturaSoft-kivonatból készült partnertábláé.
    private static readonly Dictionary<string, string> PartnerOszlopok = new(StringComparer.Ordinal)
    {
        ["Név"] = "nev",
        ["Magánszemély"] = "maganszemely",
        ["Adószám"] = "adoszam",
        ["EU adószám"] = "eu_adoszam",
        ["Ország"] = "orszag",
        ["Irányítószám"] = "irsz",
        ["Város"] = "varos",
        ["Cím"] = "cim",
        ["Telefonszám"] = "telefon",
        ["Kapcsolattartó"] = "kapcsolattarto",
        ["Email"] = "email",
        ["Weboldal"] = "weboldal",
        ["Bankszámlaszám"] = "bankszamla"
    };

    /// <summary>
    /// The order returned here is also the column order of the built table. Partner fields are
    /// copied into a new array, while the other two types hand out the shared static arrays, which
    /// callers must not modify.
    /// </summary>
    internal static string[] CelMezok(ImportContentType importType)
    {
        return importType switch
        {
            ImportContentType.Partner => PartnerImportSzabalyok.CelMezok.ToArray(),
            ImportContentType.Keszletmozgas => MozgasMezok,
            _ => TermekMezok
        };
    }

    internal static ForrasAdatok Olvas(string sourceFilePath, bool hasHeader, string? delimiter)
    {
        if (ImportForrasOlvaso.ExcelFajl(sourceFilePath))
        {
            // Only an extension equal to .xls after lower-casing selects the Xls reader; every
            // other Excel extension is read as Xlsx.
            var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
            var reader = new ExcelImportReader(
                extension == ".xls" ? ImportFileType.Xls : ImportFileType.Xlsx,
                extension,
                hasHeader);
            // Passing int.MaxValue as the preview limit makes the preview reader return every row
            // rather than a sample.
            var preview = reader.ReadPreview(sourceFilePath, int.MaxValue);
            return new ForrasAdatok
            {
                Fejlecek = preview.ColumnNames.ToArray(),
                Sorok = preview.Rows.Select(sor => sor.ToArray()).ToList()
            };
        }

        // Only the first character of the delimiter string is used, e.g. ";;" gives ';'. Null or
        // empty passes null, leaving the choice to ImportForrasOlvaso, whose chosen delimiter is
        // passed back in Elvalaszto.
        char? elvalaszto = string.IsNullOrEmpty(delimiter) ? null : delimiter[0];
        var forras = ImportForrasOlvaso.Olvas(sourceFilePath, elvalaszto);
        // A source with no sheets hands an empty sequence to the preview instead of indexing
        // Lapok[0].
        var elonezet = ImportForrasElonezet.Keszit(
            forras.Lapok.Count == 0 ? Enumerable.Empty<IReadOnlyList<string>>() : forras.Lapok[0].Sorok.Select(sor => sor.Cellak),
            hasHeader);
        return new ForrasAdatok
        {
            Fejlecek = elonezet.Fejlecek,
            Sorok = elonezet.Sorok,
            Elvalaszto = forras.Elvalaszto
        };
    }

    /// <summary>Célmező -> forrásoszlop az elmentett profil fejlécnevei szerint; hiányzó fejlécnél hibát jelez.</summary>
    internal static Dictionary<string, int?> HozzarendelesProfilbol(ImportSourceProfile profile, string[] fejlecek, string fajlNev)
    {
        var hozzarendeles = new Dictionary<string, int?>(StringComparer.Ordinal);
        // Walks every target field of the profile's own import type. Fields the profile leaves
        // blank are skipped, so they are absent from the result rather than mapped to null.
        foreach (var celMezo in CelMezok(profile.ImportType))
        {
            var forrasFejlec = profile.GetSourceHeader(celMezo);
            if (string.IsNullOrWhiteSpace(forrasFejlec))
            {
                continue;
            }

            // The comparison ignores case and surrounding spaces on both sides, and the first
            // matching column wins when headers repeat; e.g. a saved " Cikkszám" matches the file
            // header "cikkszám ".
            var index = Array.FindIndex(fejlecek, fejlec => string.Equals(fejlec?.Trim(), forrasFejlec.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                // A saved column that is missing from the file aborts the whole load rather than
                // importing a partial mapping.
                throw new InvalidOperationException(
                    "A(z) " + fajlNev + " fájlban nem található az elmentett oszlop: „" + forrasFejlec + "” (" + celMezo + ").");
            }

            hozzarendeles[celMezo] = index;
        }

        // Without this check, a profile whose saved headers are all blank would produce a table
        // with no columns.
        if (hozzarendeles.Count == 0)
        {
            throw new InvalidOperationException("A(z) " + fajlNev + " fájlhoz nincs elmentett oszlop-hozzárendelés.");
        }

        return hozzarendeles;
    }

    /// <summary>Automatikus egyeztetés: partnernél a partnerimport szabályai, egyébként azonos (normalizált) fejlécnév.</summary>
    internal static bool AutomatikusEgyezes(ImportContentType importType, string celMezo, string fejlec, string[] fejlecek)
    {
        if (importType == ImportContentType.Partner)
        {
            // PartnerImportSzabalyok decides the partner mapping for all headers at once,
            // recomputed on each call. This header matches only if it is the column picked for the
            // target field; IndexOf finds the first equal header, so among duplicate headers only
            // the first can match.
            var index = Array.IndexOf(fejlecek, fejlec);
            return PartnerImportSzabalyok.AutomatikusHozzarendeles(fejlecek).TryGetValue(celMezo, out var talalat) && talalat == index;
        }

        // Other types compare normalized names, so one header can match several target fields.
        return ImportAdatbazisEpito.NormalizeText(celMezo) == ImportAdatbazisEpito.NormalizeText(fejlec);
    }

    internal static DataTable KeszitTablat(
        ImportContentType importType,
        IReadOnlyList<string[]> sorok,
        IReadOnlyDictionary<string, int?> hozzarendeles)
    {
        // Any type other than partner and stock movement is named and treated as products, in the
        // same way as in CelMezok.
        var tabla = new DataTable(importType switch
        {
            ImportContentType.Partner => "partners",
            ImportContentType.Keszletmozgas => "transactions",
            _ => "products"
        });
        var oszlopok = new List<(int Forras, DataColumn Oszlop)>();
        foreach (var celMezo in CelMezok(importType))
        {
            if (!hozzarendeles.TryGetValue(celMezo, out var forrasIndex) || !forrasIndex.HasValue)
            {
                continue;
            }

            // Partner columns take the short names from PartnerOszlopok, so every mappable partner
            // target field needs an entry there or the indexer throws. Other types keep the
            // target-field text as the column name.
            var oszlopNev = importType == ImportContentType.Partner ? PartnerOszlopok[celMezo] : celMezo;
            oszlopok.Add((forrasIndex.Value, tabla.Columns.Add(oszlopNev, typeof(string))));
        }

        foreach (var forrasSor in sorok)
        {
            var sor = tabla.NewRow();
            var vanTartalom = false;
            foreach (var (forras, oszlop) in oszlopok)
            {
                // A source row shorter than the mapped index yields null instead of an index
                // error; blank or whitespace cells are left as DBNull.
                var ertek = forras < forrasSor.Length ? forrasSor[forras] : null;
                if (string.IsNullOrWhiteSpace(ertek))
                {
                    continue;
                }

                sor[oszlop] = ertek;
                vanTartalom = true;
            }

            // Rows whose mapped cells are all blank are dropped, e.g. trailing empty lines of a
            // CSV. Content in unmapped columns does not count.
            if (vanTartalom)
            {
                tabla.Rows.Add(sor);
            }
        }

        return tabla;
    }

    /// <summary>
    /// Stores the mapping as target field to header text. Null indexes and indexes beyond the
    /// header array are not saved; the delimiter is kept as a one-character string, or null for
    /// Excel sources.
    /// </summary>
    internal static ImportSourceProfile KeszitProfilt(
        ImportContentType importType,
        string sourceFilePath,
        bool hasHeader,
        char? elvalaszto,
        string[] fejlecek,
        IReadOnlyDictionary<string, int?> hozzarendeles)
    {
        var profile = new ImportSourceProfile
        {
            ImportType = importType,
            SourceFilePath = sourceFilePath,
            Delimiter = elvalaszto?.ToString(),
            HasHeader = hasHeader
        };

        foreach (var (celMezo, forrasIndex) in hozzarendeles)
        {
            if (forrasIndex.HasValue && forrasIndex.Value < fejlecek.Length)
            {
                profile.SourceHeadersByTargetField[celMezo] = fejlecek[forrasIndex.Value];
            }
        }

        return profile;
    }

    /// <summary>
    /// Az elmentett profillal, kérdés nélkül tölti be a forrást az aktuális importcsomagba
    /// (ImportWindow.ImportAutomaticallyAsync). A betöltött sorok számát adja vissza.
    /// </summary>
    internal static int BetoltProfillal(
        ImportApplicationService service,
        string sourceFilePath,
        ImportContentType importType,
        ImportSourceProfile? profile)
    {
        if (profile == null)
        {
            throw new InvalidOperationException("Még nincs elmentett oszlop-hozzárendelés ehhez a forráshoz.");
        }

        // Checking existence first gives a FileNotFoundException carrying the path before any
        // reader runs.
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("A forrásfájl nem található.", sourceFilePath);
        }

        // Reading with the profile's header flag and delimiter parses the file the same way as
        // when the profile was saved.
        var adatok = Olvas(sourceFilePath, profile.HasHeader, profile.Delimiter);
        var hozzarendeles = HozzarendelesProfilbol(profile, adatok.Fejlecek, Path.GetFileName(sourceFilePath));
        var tabla = KeszitTablat(importType, adatok.Sorok, hozzarendeles);
        service.SaveImportedTable(importType, tabla, sourceFilePath);
        // The profile is updated and re-saved only after the table is stored, so if
        // SaveImportedTable throws, the saved profile is left as it was.
        profile.SourceFilePath = sourceFilePath;
        service.SaveImportProfile(profile);
        // This counts the rows kept after blank rows were dropped, not the rows read.
        return tabla.Rows.Count;
    }
}
