using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LELTAR.Shared;

/// <summary>NAV-ból származó díjtétel: kulcs, nettó, áfakulcs, áfa és bruttó érték.</summary>
public sealed record BevetelezesNavDijForras(string Kulcs, decimal Netto, decimal AfaSzazalek, decimal Afa, decimal Brutto);

/// <summary>Pótolt díjtétel: név, nettó, áfa, bruttó érték és áfakulcs.</summary>
public sealed record BevetelezesNavPotoltDij(string Nev, decimal Netto, decimal Afa, decimal Brutto, decimal AfaSzazalek);

/// <summary>Egy járulékos-költség-mező értéke és opcionális NAV-forrása.</summary>
public sealed record BevetelezesJarulekosKoltseg(decimal? NettoOsszeg, decimal AfaSzazalek = 27m)
{
    /// <summary>A mező NAV-forrása, ha van; egyébként null.</summary>
    public BevetelezesNavDijForras? NavForras { get; init; }
}

/// <summary>Bevételezes-tétel három járulékos költség-mezője (szállítás / csomagolás / egyéb).</summary>
public sealed record BevetelezesJarulekosKoltsegek()
{
    /// <summary>
    /// Each cost field starts with a null net amount, not zero, so an untouched field stays
    /// distinguishable from an explicit 0. It takes the record's default 27% VAT rate and has no
    /// NAV source. Csomagolas and Egyeb below start the same way.
    /// </summary>
    public BevetelezesJarulekosKoltseg Szallitas { get; init; } = new(null);
    public BevetelezesJarulekosKoltseg Csomagolas { get; init; } = new(null);
    public BevetelezesJarulekosKoltseg Egyeb { get; init; } = new(null);

    /// <summary>Előleg-levonások NAV-díjtételei.</summary>
    public IReadOnlyList<BevetelezesNavDijForras> ElolegLevonasok { get; init; } = System.Array.Empty<BevetelezesNavDijForras>();

    /// <summary>
    /// Pótolt díjtételek. JSON-ból kizárva (<c>[JsonIgnore]</c>).
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<BevetelezesNavPotoltDij> NavPotoltDijak { get; init; } = System.Array.Empty<BevetelezesNavPotoltDij>();
}
