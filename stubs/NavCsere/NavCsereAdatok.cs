/*
 * Reads the exchange server's data file with case-insensitive property names and JSON comments
 * skipped. Without a path it reads NavCsereAdatok.json next to the program, and a file that
 * deserializes to null raises InvalidDataException.
 */
using System.Text.Json;

namespace NavCsere;

/// <summary>A csere-szerver adatfájlja (NavCsereAdatok.json): felhasználók, adózók, törzsadatok.</summary>
public sealed class NavCsereAdatok
{
    public List<TechnikaiFelhasznalo> TechnikaiFelhasznalok { get; set; } = [];
    public List<Adozo> Adozok { get; set; } = [];
    public List<NyugtaFelhasznalo> NyugtaFelhasznalok { get; set; } = [];
    public List<NyugtaAfaKategoria> AfaKategoriak { get; set; } = [];
    public List<Adokod> Adokodok { get; set; } = [];
    public List<M2mFiok> M2mFiokok { get; set; } = [];
    public List<Adoszamla> Adoszamlak { get; set; } = [];

    public static NavCsereAdatok Betolt(string? fajl)
    {
        string ut = fajl ?? Path.Combine(AppContext.BaseDirectory, "NavCsereAdatok.json");
        var beallitas = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        return JsonSerializer.Deserialize<NavCsereAdatok>(File.ReadAllText(ut), beallitas)
            ?? throw new InvalidDataException("Üres NavCsere adatfájl: " + ut);
    }
}

/// <summary>Online Számla / eÁFA technikai felhasználó.</summary>
public sealed class TechnikaiFelhasznalo
{
    public string Login { get; set; } = "";
    public string Jelszo { get; set; } = "";
    public string AlairoKulcs { get; set; } = "";
    public string Cserekulcs { get; set; } = "";
    public string Adoszam { get; set; } = "";
}

public sealed class Adozo
{
    public string Adoszam { get; set; } = "";
    public string AfaKod { get; set; } = "";
    public string MegyeKod { get; set; } = "";
    public string Nev { get; set; } = "";
    public string RovidNev { get; set; } = "";
    public string Tipus { get; set; } = "ORGANIZATION";
    public bool Ervenyes { get; set; } = true;
    public string AfaCsoport { get; set; } = "";
    public string Iranyitoszam { get; set; } = "";
    public string Varos { get; set; } = "";
    public string Kozterulet { get; set; } = "";
    public string KozteruletJelleg { get; set; } = "";
    public string Hazszam { get; set; } = "";
}

public sealed class NyugtaFelhasznalo
{
    public string Login { get; set; } = "";
    public string Jelszo { get; set; } = "";
    public string AlairoKulcs { get; set; } = "";
    public string Adoszam { get; set; } = "";
}

public sealed class NyugtaAfaKategoria
{
    public string Nev { get; set; } = "";
    public string ErvenyesTol { get; set; } = "";
    public string? ErvenyesIg { get; set; }
}

public sealed class Adokod
{
    public string Kod { get; set; } = "";
    public string Leiras { get; set; } = "";
    public string Pozicio { get; set; } = "";
    public decimal? AfaKulcs { get; set; }
    public string ErvenyesTol { get; set; } = "";
    public string? ErvenyesIg { get; set; }
}

/// <summary>M2M regisztráció: a négyrészes API-key (felhasználónév-jelszó-kulcs első része-nonce) és a NAV kulcsrésze.</summary>
public sealed class M2mFiok
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string KulcsElsoResz { get; set; } = "";
    public string KulcsMasodikResz { get; set; } = "";
    public List<string> Adoalanyok { get; set; } = [];
}

/// <summary>Egy adóalany adószámlája: adónemenkénti könyvelési tételek és hiányzó bevallások.</summary>
public sealed class Adoszamla
{
    public string Adoalany { get; set; } = "";
    public string Nev { get; set; } = "";
    public List<AdoszamlaAdonem> Adonemek { get; set; } = [];
    public List<HianyzoBevallas> HianyzoBevallasok { get; set; } = [];
}

public sealed class AdoszamlaAdonem
{
    public string Kod { get; set; } = "";
    public string Megnevezes { get; set; } = "";
    public string Szamlaszam { get; set; } = "";
    public bool Koztartozas { get; set; } = true;
    public List<AdoszamlaTetel> Tetelek { get; set; } = [];
}

public sealed class AdoszamlaTetel
{
    public string Datum { get; set; } = "";
    public string Esedekesseg { get; set; } = "";
    public string Megnevezes { get; set; } = "";
    /// <summary>ELOIRAS, BEFIZETES, JOVAIRAS, VISSZAFIZETES</summary>
    public string Tipus { get; set; } = "";
    public decimal Osszeg { get; set; }
    public bool Konyvelt { get; set; } = true;
}

public sealed class HianyzoBevallas
{
    public string BevallasTipus { get; set; } = "";
    public string BevallasMegnevezes { get; set; } = "";
    public string BevallasIdoszak { get; set; } = "";
    public string EredetiEsedekesseg { get; set; } = "";
    public string BevallasAzonosito { get; set; } = "";
}
