namespace LELTAR.NAV;

/// <summary>Fajtatudatos termék-azonosító: különböző fajták ugyanazon nyers értéke nem ütközhet.</summary>
public sealed record NavTermekKod(string Fajta, string Ertek)
{
    /// <summary>
    /// Takes part in record equality, so codes differing only in source compare unequal.
    /// </summary>
    public string Forras { get; init; } = "";
}

/// <summary>Számlán felsorolt NAV-mező nevével, leírásával és értékével.</summary>
public sealed record NavKiegeszitoAdat(string Nev, string Leiras, string Ertek);
