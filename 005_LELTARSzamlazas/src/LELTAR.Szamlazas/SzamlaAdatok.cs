/*
 * An immutable invoice snapshot: header data, issuer, buyer, line items, totals and an optional
 * correction, together with the issuer and tax-number records. Both constructors share one
 * validation path. The JSON constructor forwards the item list to the enumerable constructor,
 * which checks the required references, rejects null items and copies the items into a private
 * array exposed only through a read-only wrapper.
 */
using System.Text.Json.Serialization;

namespace LELTAR.Szamlazas;

public sealed class SzamlaAdatok
{
    /// <summary>
    /// The cast to IEnumerable selects the other constructor, so deserialized and hand-built
    /// instances go through the same checks.
    /// </summary>
    [JsonConstructor]
    public SzamlaAdatok(
        string bizonylatszam,
        DateTime szamlaKelte,
        DateTime teljesitesDatum,
        DateTime? fizetesiHatarido,
        string fizetesiMod,
        string kategoria,
        SzamlaKibocsatoAdatok kibocsato,
        SzamlaVevoAdatok vevo,
        IReadOnlyList<SzamlaTetelAdatok> tetelek,
        decimal nettoVegosszeg,
        decimal bruttoVegosszeg,
        SzamlaKorrekcioAdatok? korrekcio = null)
        : this(
            bizonylatszam,
            szamlaKelte,
            teljesitesDatum,
            fizetesiHatarido,
            fizetesiMod,
            kategoria,
            kibocsato,
            vevo,
            (IEnumerable<SzamlaTetelAdatok>)tetelek,
            nettoVegosszeg,
            bruttoVegosszeg,
            korrekcio)
    {
    }

    public SzamlaAdatok(
        string bizonylatszam,
        DateTime szamlaKelte,
        DateTime teljesitesDatum,
        DateTime? fizetesiHatarido,
        string fizetesiMod,
        string kategoria,
        SzamlaKibocsatoAdatok kibocsato,
        SzamlaVevoAdatok vevo,
        IEnumerable<SzamlaTetelAdatok> tetelek,
        decimal nettoVegosszeg,
        decimal bruttoVegosszeg,
        SzamlaKorrekcioAdatok? korrekcio = null)
    {
        ArgumentNullException.ThrowIfNull(bizonylatszam);
        ArgumentNullException.ThrowIfNull(fizetesiMod);
        ArgumentNullException.ThrowIfNull(kategoria);
        ArgumentNullException.ThrowIfNull(kibocsato);
        ArgumentNullException.ThrowIfNull(tetelek);

        // Copying the items enumerates a lazy sequence only once. Because the properties expose
        // only the read-only wrapper, later changes to the caller's collection do not reach this
        // object.
        var tetelTomb = tetelek.ToArray();
        if (tetelTomb.Any(tetel => tetel is null))
        {
            throw new ArgumentException("A tétellista nem tartalmazhat null elemet.", nameof(tetelek));
        }

        Bizonylatszam = bizonylatszam;
        SzamlaKelte = szamlaKelte;
        TeljesitesDatum = teljesitesDatum;
        FizetesiHatarido = fizetesiHatarido;
        FizetesiMod = fizetesiMod;
        Kategoria = kategoria;
        Kibocsato = kibocsato;
        Vevo = vevo;
        Tetelek = Array.AsReadOnly(tetelTomb);
        NettoVegosszeg = nettoVegosszeg;
        BruttoVegosszeg = bruttoVegosszeg;
        Korrekcio = korrekcio;
    }

    public string Bizonylatszam { get; }
    public DateTime SzamlaKelte { get; }
    public DateTime TeljesitesDatum { get; }
    public DateTime? FizetesiHatarido { get; }
    public string FizetesiMod { get; }
    public string Kategoria { get; }
    public SzamlaKibocsatoAdatok Kibocsato { get; }
    public SzamlaVevoAdatok Vevo { get; }
    public IReadOnlyList<SzamlaTetelAdatok> Tetelek { get; }
    public decimal NettoVegosszeg { get; }
    public decimal BruttoVegosszeg { get; }
    public SzamlaKorrekcioAdatok? Korrekcio { get; }
}

public sealed record SzamlaKibocsatoAdatok(
    string Nev,
    string Orszag,
    string Iranyitoszam,
    string Varos,
    string Cim,
    string Bankszamla,
    SzamlaAdoszamAdatok Adoszam);

public sealed record SzamlaAdoszamAdatok(string Torzsszam, string AfaKod, string MegyeKod);
