namespace LELTAR_WPF.Licenc;

/// <summary>Műveletindítás-szintű online/offline állapot.</summary>
internal sealed record LicencHasznalatiAllapot(LicencHasznalatiMod Mod, int HatralevoNap = 0,
    int HatralevoBizonylat = 0, DateTimeOffset? TurelmiHatar = null);
