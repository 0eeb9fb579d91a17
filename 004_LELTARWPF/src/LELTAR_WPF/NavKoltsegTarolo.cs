/*
 * Keeps, per NAV identity and database key, one JSON file of cost partners and per-invoice cost
 * marks, named by the SHA-256 hex of the combined identity. Betolt reads and validates that file,
 * and returns an empty revision-0 state when it is absent. JelolSzamlat edits the marks and passes
 * them to Ment, which locks, reloads, compares revisions and writes atomically with the revision
 * raised by one. MigraciosPartnerek finds legacy partners even when the company tax number yields
 * no eight-character base.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed class NavKoltsegTarolo
{
    private readonly string azonossag;
    private readonly string fajl;

    internal static string AlapertelmezettGyoker => Path.Combine(
        LeltarKozosUtvonalak.GyokerKonyvtarUt,
        "NAV-koltseg-besorolas");

    /// <summary>
    /// An eight-character Torzsszam opens its file directly. Otherwise every JSON file is scanned
    /// in ordinal order. It returns empty when nothing matches and throws when more than one file
    /// holds partners.
    /// </summary>
    internal static IReadOnlyList<LegacyKoltsegPartner> MigraciosPartnerek(
        string gyoker, string adatbazisKulcs, NavKornyezet kornyezet, string cegAdoszam)
    {
        if (!Directory.Exists(gyoker)) return [];
        var suffix = "-" + NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        var torzs = PartnerBeszerzesiForrasKezelo.Torzsszam(cegAdoszam);
        if (torzs.Length == 8)
            return Atalakit(new NavKoltsegTarolo(gyoker, torzs + suffix, adatbazisKulcs).Betolt());
        // An accepted Azonossag is eight digits followed exactly by keyPart, so its length must
        // equal 8 plus keyPart's length.
        var keyPart = suffix + "|" + adatbazisKulcs;
        NavKoltsegAllapot? match = null;
        foreach (var path in Directory.EnumerateFiles(gyoker, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            string? name;
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                using var document = JsonDocument.Parse(stream);
                name = document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("Azonossag", out var scope)
                    && scope.ValueKind == JsonValueKind.String
                        ? scope.GetString()
                        : null;
            }
            catch (FileNotFoundException) { continue; }
            catch (JsonException) { continue; }
            if (name?.Length != 8 + keyPart.Length
                || !name.EndsWith(keyPart, StringComparison.Ordinal)
                || !ErvenyesAdoszam(name[..8])) continue;
            var tarolo = new NavKoltsegTarolo(gyoker, name[..name.IndexOf('|')], adatbazisKulcs);
            // The file must be stored under the hash of its own declared identity. A copy under
            // any other name is ignored.
            if (!string.Equals(path, tarolo.fajl, StringComparison.OrdinalIgnoreCase)) continue;
            var allapot = tarolo.Betolt();
            // Files with no partners never count as a match, so they cannot trigger the ambiguity
            // error.
            if (allapot.Partnerek.Count == 0) continue;
            if (match is not null)
                throw new InvalidOperationException(
                    "Több NAV-cég költségpartnerei tartoznak az adatbázishoz. A migráció előtt állítsd be az aktív NAV-cég adószámát a korábbi verzióban.");
            match = allapot;
        }
        return match is null ? [] : Atalakit(match);
    }

    private static LegacyKoltsegPartner[] Atalakit(NavKoltsegAllapot allapot) => allapot.Partnerek
        .Select(p => new LegacyKoltsegPartner(p.Adoszam, p.MegjelenitettNev)).ToArray();

    internal NavKoltsegTarolo(string gyoker, string navAzonossag, string adatbazisKulcs)
    {
        if (string.IsNullOrWhiteSpace(navAzonossag) || string.IsNullOrWhiteSpace(adatbazisKulcs))
            throw new ArgumentException("Hiányzó költségbesorolási hatókör.");
        // This combined string is hashed into the file name, so a change to either part selects a
        // different file.
        azonossag = navAzonossag + "|" + adatbazisKulcs;
        fajl = Path.Combine(Path.GetFullPath(gyoker), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(azonossag))) + ".json");
    }

    internal NavKoltsegAllapot Betolt()
    {
        try
        {
            using var stream = new FileStream(fajl, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            NavTaroltJsonEllenorzo.EgyertelmuJson(document.RootElement);
            var allapot = JsonSerializer.Deserialize<NavKoltsegAllapot>(document.RootElement)!;
            Ellenoriz(allapot);
            return allapot;
        }
        catch (FileNotFoundException) { return Ures(); }
        catch (DirectoryNotFoundException) { return Ures(); }
        catch (JsonException error) { throw new InvalidDataException("Sérült költségbesorolás; nem írtuk felül.", error); }
    }

    private NavKoltsegAllapot Ures() => new(1, azonossag, 0,
        Array.Empty<NavKoltsegPartner>(), Array.Empty<NavKoltsegSzamla>());

    /// <summary>
    /// A null invoice is never a cost. An invoice with no mark falls back to partnerKoltseg, and a
    /// mark gives its own Koltseg value.
    /// </summary>
    internal static bool KoltsegnekMinosul(NavKoltsegAllapot? state, NavSzamlaKivonat? invoice, bool partnerKoltseg = false)
    {
        if (invoice is null) return false;
        var key = NavBejovoTarolo.SzamlaKulcs(invoice);
        var mark = state?.Szamlak.FirstOrDefault(s => s.SzamlaKulcs == key);
        return mark is null ? partnerKoltseg : mark.Koltseg.GetValueOrDefault();
    }

    internal NavKoltsegAllapot JelolSzamlat(NavKoltsegAllapot state, NavSzamlaKivonat invoice, bool? koltseg)
    {
        var key = NavBejovoTarolo.SzamlaKulcs(invoice ?? throw new ArgumentNullException(nameof(invoice)));
        // Any earlier mark for this key is dropped. A null koltseg therefore clears the mark, and
        // the ordinal sort keeps an unchanged set equal in Ment.
        var marks = state.Szamlak.Where(s => s.SzamlaKulcs != key).ToList();
        if (koltseg is not null) marks.Add(new NavKoltsegSzamla(key, koltseg));
        return Ment(state, state.Partnerek, marks.OrderBy(s => s.SzamlaKulcs, StringComparer.Ordinal).ToArray());
    }

    private NavKoltsegAllapot Ment(
        NavKoltsegAllapot state, IReadOnlyList<NavKoltsegPartner> partners, IReadOnlyList<NavKoltsegSzamla> invoices)
    {
        // When a licence gate is active, its write-permission check runs before any file is
        // touched.
        LELTAR_WPF.Licenc.BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
        Directory.CreateDirectory(Path.GetDirectoryName(fajl)!);
        // The lock file, opened with FileShare.None, holds off other writers through the whole
        // reload, check and write.
        using var _ = new FileStream(fajl + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Betolt();
        // This is an optimistic check. A caller holding revision 3 fails if another save has
        // already produced revision 4.
        if (current.Revizio != state.Revizio || current.Azonossag != state.Azonossag)
            throw new InvalidOperationException("A költségbesorolás közben megváltozott. Nyisd meg újra a nézetet a friss állapothoz.");
        // When nothing has changed, the current state is returned with no write and no revision
        // bump.
        if (current.Partnerek.SequenceEqual(partners) && current.Szamlak.SequenceEqual(invoices)) return current;
        // checked makes a revision at int.MaxValue throw OverflowException instead of wrapping.
        var next = new NavKoltsegAllapot(1, azonossag, checked(current.Revizio + 1), partners, invoices);
        Ellenoriz(next);
        AtomiFajlIro.Ir(fajl, JsonSerializer.SerializeToUtf8Bytes(next), allowOverwrite: true);
        return next;
    }

    private void Ellenoriz(NavKoltsegAllapot state)
    {
        // The Azonossag must equal this store's identity, so a file copied from another database
        // is rejected.
        if (state is null || state.Verzio != 1 || state.Azonossag != azonossag
            || state.Revizio < 0 || state.Partnerek is null || state.Szamlak is null)
            throw new InvalidDataException("Ismeretlen vagy eltérő adatbázishoz tartozó költségbesorolás.");
        var partnerAdoszam = new HashSet<string>(StringComparer.Ordinal);
        foreach (var partner in state.Partnerek)
        {
            if (partner is null || !ErvenyesAdoszam(partner.Adoszam) || string.IsNullOrWhiteSpace(partner.Nev) || !partnerAdoszam.Add(partner.Adoszam))
                throw new InvalidDataException("Hiányos vagy ismétlődő költségpartner.");
        }
        var azonosito = new HashSet<string>(StringComparer.Ordinal);
        foreach (var szamla in state.Szamlak)
        {
            if (szamla is null || szamla.Koltseg is null || string.IsNullOrWhiteSpace(szamla.SzamlaKulcs) || !azonosito.Add(szamla.SzamlaKulcs))
                throw new InvalidDataException("Hiányos vagy ismétlődő számlabesorolás.");
            // Each key must be a JSON array of three strings: a valid tax number, a non-blank
            // value, and either an empty string or a positive integer, such as
            // ["12345678","A1","2"].
            var par = JsonSerializer.Deserialize<string[]>(szamla.SzamlaKulcs);
            if (par?.Length != 3 || !ErvenyesAdoszam(par[0]) || string.IsNullOrWhiteSpace(par[1])
                || par[2] is null || par[2].Length > 0 && (!int.TryParse(par[2], out var sorszam) || sorszam <= 0))
                throw new InvalidDataException("Hibás számlaazonosító a költségbesorolásban.");
        }
    }

    /// <summary>
    /// The value must be exactly eight ASCII digits, and null is rejected.
    /// </summary>
    internal static bool ErvenyesAdoszam(string? value) => value?.Length == 8 && value.All(char.IsAsciiDigit);
}
