/*
 * Records holding the outcome of a stock-value history comparison and a reference product with
 * optional quantity and net unit price.
 */
namespace LELTAR.Shared;

public sealed record KeszletertekTortenetVizsgalat(
    DateTime ForrasallapotEkkor,
    bool Vizsgalhato,
    bool Figyelmeztet,
    decimal? AktualisIsmertErtek,
    decimal? TortenetiIsmertErtek,
    decimal? AktualisTeljesErtek,
    decimal? TortenetiTeljesErtek,
    int MennyisegElteroTermekek,
    string Uzenet);

public sealed record KeszletertekReferenciaTermek(
    int TermekId,
    decimal? Mennyiseg,
    decimal? NettoEgysegar);
