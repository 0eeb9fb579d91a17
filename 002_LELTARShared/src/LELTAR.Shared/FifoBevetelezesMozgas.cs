/*
 * Two immutable records: a line with ids, time, quantity and optional price, and a header with
 * timestamps and flags.
 */
namespace LELTAR.Shared;

internal sealed record FifoBevetelezesiSor(int Id, int BevetelezesId, int TermekId, DateTime Idopont, decimal Mennyiseg, decimal? Ar);

internal sealed record FifoBevetelezesiFejlecAllapot(DateTime AruBeerkezese, DateTime Letrehozva, bool Lezart, bool Ervenytelenitve);
