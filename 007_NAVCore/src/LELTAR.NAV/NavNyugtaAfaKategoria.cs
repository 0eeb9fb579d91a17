namespace LELTAR.NAV;

/// <summary>
/// Egy ÁFA kategória és érvényességi időszaka.
/// </summary>
public sealed record NavNyugtaAfaKategoria(string Nev, DateOnly ErvenyesTol, DateOnly? ErvenyesIg);
