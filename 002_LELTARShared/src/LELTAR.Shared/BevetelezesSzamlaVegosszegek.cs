using System;
using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// A bevételezéshez tartozó számla szerinti nettó és bruttó végösszeg.
/// Hiányzó oszlop vagy NULL érték esetén az adott oldal üres.
/// </summary>
public sealed record BevetelezesSzamlaVegosszegek
{
    public const string NettoOszlop = "szamla_szerinti_netto_vegosszeg";
    public const string BruttoOszlop = "szamla_szerinti_brutto_vegosszeg";

    public BevetelezesSzamlaVegosszegek(decimal? Netto = null, decimal? Brutto = null)
    {
        this.Netto = Netto;
        this.Brutto = Brutto;
    }

    public decimal? Netto { get; init; }
    public decimal? Brutto { get; init; }

    /// <summary>A sor két végösszeg-oszlopát olvassa; NULL vagy hiányzó oszlop üres oldalt ad.</summary>
    public static BevetelezesSzamlaVegosszegek Olvas(DataRow sor) =>
        new(OlvasMezot(sor, NettoOszlop), OlvasMezot(sor, BruttoOszlop));

    /// <summary>Üres oldalon NULL-t tárol, értéket nem számol ki.</summary>
    public void Ir(DataRow sor)
    {
        // Unlike Olvas, writing needs both columns. The DataRow indexer throws ArgumentException
        // when a column is missing.
        ArgumentNullException.ThrowIfNull(sor);
        sor[NettoOszlop] = Netto.HasValue ? Netto.Value : DBNull.Value;
        sor[BruttoOszlop] = Brutto.HasValue ? Brutto.Value : DBNull.Value;
    }

    public void Deconstruct(out decimal? Netto, out decimal? Brutto)
    {
        Netto = this.Netto;
        Brutto = this.Brutto;
    }

    /// <summary>
    /// A null row or a missing column gives null instead of throwing. A value Convert.ToDecimal
    /// cannot convert, such as non-numeric text, still throws.
    /// </summary>
    private static decimal? OlvasMezot(DataRow sor, string oszlop) =>
        sor is not null && sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop)
            ? Convert.ToDecimal(sor[oszlop])
            : null;
}
