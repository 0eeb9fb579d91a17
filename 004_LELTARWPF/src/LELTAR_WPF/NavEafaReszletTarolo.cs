/*
 * Saves and loads eÁFA responses as XML files under a folder built from the scope's environment,
 * tax number and company id. General responses are named by hashing their type and key in Ut, so a
 * key never shapes the path. Tax-code catalogs are instead stored under their validity start date
 * and found by date coverage. Reads give null for a missing file and InvalidDataException for
 * malformed XML.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>eÁFA-válaszok lemezi mentése. Minden olvasás és írás a mentés mappán belülre zárt.</summary>
internal sealed class NavEafaReszletTarolo
{
    private readonly string mappa;

    internal NavEafaReszletTarolo(string gyoker, NavEafaHatokor hatokor)
    {
        // Requires exactly eight ASCII digits and a defined environment value before both become
        // folder names, so neither can add separators or ".." to the path.
        if (hatokor.Adoszam.Length != 8 || !hatokor.Adoszam.All(char.IsAsciiDigit) || !Enum.IsDefined(hatokor.Kornyezet))
            throw new ArgumentException("Érvénytelen eÁFA adózói hatókör.", nameof(hatokor));
        // The "N" format gives 32 hex digits without hyphens.
        mappa = Path.Combine([gyoker, "NAV-eAFA", hatokor.Kornyezet.ToString(), hatokor.Adoszam, hatokor.Ceg.ToString("N"), "reszletek"]);
    }

    internal XElement? Betolt(string tipus, string kulcs)
        => XmlBetolt(Ut(tipus, kulcs));

    /// <summary>Szinkron hívásról betöltés: ha a lemezi adat sérült, napló és null.</summary>
    internal XElement? BetoltSzinkronhoz(string tipus, string kulcs)
    {
        // Only corrupt data is turned into null here; other I/O errors still reach the caller.
        try
        {
            return Betolt(tipus, kulcs);
        }
        catch (InvalidDataException hiba)
        {
            Trace.TraceWarning(hiba.Message);
            return null;
        }
    }

    private static XElement? XmlBetolt(string ut)
    {
        // DTDs are prohibited and no resolver is set, so no external entity is fetched. The share
        // flags let other handles read, delete or rename the file while it is open.
        try
        {
            using FileStream fajl = File.Open(ut, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            using XmlReader olvaso = XmlReader.Create(fajl, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(olvaso, LoadOptions.PreserveWhitespace).Root
                   ?? throw new InvalidDataException("A mentett eÁFA-részlet XML-je sérült: nincs gyökérelem.");
        }
        catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means nothing is saved yet, which callers can tell apart
            // from corrupt data.
            return null;
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("A mentett eÁFA-részlet XML-je sérült.", ex);
        }
    }

    internal void Ment(string tipus, string kulcs, XElement adat) => XmlMent(Ut(tipus, kulcs), adat);

    private static void XmlMent(string ut, XElement adat)
    {
        using MemoryStream tartalom = new();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (XmlWriter iro = XmlWriter.Create(tartalom))
            adat.WriteTo(iro);
        AtomiFajlIro.Ir(ut, tartalom.ToArray(), true);
    }

    /// <summary>
    /// Returns the default value when no file exists. The file's UTC write time gives a zero
    /// offset.
    /// </summary>
    internal DateTimeOffset Mentve(NavEafaReszletHivatkozas hivatkozas)
        => File.Exists(Ut(hivatkozas.Tipus, hivatkozas.Kulcs))
            ? new DateTimeOffset(File.GetLastWriteTimeUtc(Ut(hivatkozas.Tipus, hivatkozas.Kulcs)))
            : default;

    internal void KatalogustMent(DateOnly kertNap, XElement valasz)
    {
        (DateOnly Tol, DateOnly Ig)? hatarok = KatalogusHatarok(valasz);
        // A catalog whose validity range excludes the requested day is rejected. A response
        // without a catalog element is saved under the requested day instead.
        if (hatarok is { } h && (kertNap < h.Tol || kertNap > h.Ig))
            throw new InvalidDataException("A NAV adókódkatalógusa a kért napon nem érvényes.");
        XmlMent(Path.Combine(mappa, $"katalogus-{NavEafaReszletHivatkozas.Nap(hatarok?.Tol ?? kertNap)}.xml"), valasz);
    }

    internal IReadOnlyList<(DateOnly Tol, DateOnly Ig, DateTimeOffset Mentve, XElement Adat)> Katalogusok()
    {
        List<(DateOnly Tol, DateOnly Ig, DateTimeOffset Mentve, XElement Adat)> katalogusok = [];
        if (!Directory.Exists(mappa)) return katalogusok;
        foreach (string ut in Directory.EnumerateFiles(mappa, "katalogus-*.xml"))
        {
            try
            {
                XElement? adat = XmlBetolt(ut);
                if (adat is null) continue;
                (DateOnly Tol, DateOnly Ig)? hatarok = KatalogusHatarok(adat);
                // The date comes from the file name suffix. Files whose suffix does not parse are
                // skipped, and a file with no catalog element covers only that single day.
                if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(ut)["katalogus-".Length..], "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly regiNap))
                    continue;
                DateOnly tol = hatarok?.Tol ?? regiNap;
                DateOnly ig = hatarok?.Ig ?? regiNap;
                katalogusok.Add((tol, ig, new DateTimeOffset(File.GetLastWriteTimeUtc(ut)), adat));
            }
            catch (InvalidDataException hiba)
            {
                // A corrupt file, or one with bad validity dates, is logged and skipped, so it
                // does not hide the others.
                Trace.TraceWarning(hiba.Message);
            }
        }
        return katalogusok;
    }

    /// <summary>
    /// Among catalogs covering the day, the most recently written one wins. If none match,
    /// FirstOrDefault yields a default tuple with null Adat, so the lookup falls back to the
    /// hash-named "katalogus" file for that day.
    /// </summary>
    internal XElement? KatalogustBetolt(DateOnly nap)
        => Katalogusok()
            .Where(k => k.Tol <= nap && nap <= k.Ig)
            .OrderByDescending(k => k.Mentve)
            .FirstOrDefault().Adat
           ?? Betolt("katalogus", NavEafaReszletHivatkozas.Nap(nap));

    private static (DateOnly Tol, DateOnly Ig)? KatalogusHatarok(XElement valasz)
    {
        XNamespace api = NavEafaKliens.Api;
        XElement? katalogus = valasz.Element(api + "taxCodeCatalog");
        if (katalogus is null) return null;
        // Both dates must parse exactly and satisfy validFrom <= validTo, or the method throws. A
        // validFrom later than validTo is rejected.
        if (DateOnly.TryParseExact((string?)katalogus.Element(api + "validFrom"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly tol)
            && DateOnly.TryParseExact((string?)katalogus.Element(api + "validTo"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly ig)
            && tol <= ig)
        {
            return (tol, ig);
        }
        throw new InvalidDataException("A NAV adókódkatalógusának érvényességi dátuma hibás.");
    }

    /// <summary>A hivatkozásból levezetett, tárolón belüli útvonal; a hivatkozás nem adhat meg utat.</summary>
    private string Ut(string tipus, string kulcs)
    {
        ArgumentException.ThrowIfNullOrEmpty(tipus);
        ArgumentException.ThrowIfNullOrEmpty(kulcs);
        // Hashing a JSON array keeps the two parts distinct: "a/b"+"c" and "a"+"b/c" serialize
        // differently. The result is always 64 hex characters plus ".xml".
        byte[] azonosito = JsonSerializer.SerializeToUtf8Bytes(new[] { tipus, kulcs });
        return Path.Combine(mappa, Convert.ToHexString(SHA256.HashData(azonosito)) + ".xml");
    }
}
