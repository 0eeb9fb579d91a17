using System.Text.Json;

namespace LorritraCsere;

public sealed record LorritraFelhasznalo(string Email, string Jelszo);

public sealed record LorritraKatalogusTermek(int Id, string Slug, string Nev, string Cikkszam, decimal Netto,
    decimal Brutto, decimal Mennyiseg, string Egyseg);

public sealed record LorritraAlkategoria(string Slug, string Nev, IReadOnlyList<LorritraKatalogusTermek> Termekek);

public sealed record LorritraKategoria(string Slug, string Nev, IReadOnlyList<LorritraAlkategoria> Alkategoriak);

/// <summary>A csere-webáruház katalógusa (LorritraKatalogus.json).</summary>
public sealed record LorritraKatalogus(IReadOnlyList<LorritraFelhasznalo> Felhasznalok, IReadOnlyList<LorritraKategoria> Kategoriak)
{
    /// <summary>
    /// Reads the users and the catalogue from one JSON file; nothing here writes back to it.
    /// </summary>
    public static LorritraKatalogus Betolt(string? fajl = null)
    {
        var ut = fajl ?? Path.Combine(AppContext.BaseDirectory, "LorritraKatalogus.json");
        return JsonSerializer.Deserialize<LorritraKatalogus>(File.ReadAllText(ut))
               ?? throw new InvalidDataException("Üres katalógusfájl: " + ut);
    }

    public IEnumerable<(LorritraKategoria Kategoria, LorritraAlkategoria Alkategoria, LorritraKatalogusTermek Termek)> Termekek() =>
        Kategoriak.SelectMany(k => k.Alkategoriak.SelectMany(a => a.Termekek.Select(t => (k, a, t))));
}
