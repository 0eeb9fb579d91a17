namespace LELTAR_WPF.Licenc;
/// <summary>Licenc ellenőrzés eredménye alkalmazásindításra.</summary>
internal sealed record LicencAllapot(LicencEllenorzes Ellenorzes, LicencJogosultsag? Jogosultsag = null,
    Guid? AktivalasId = null, bool VanFuggoAktivalas = false, LicencKeretJel? KeretJel = null,
    DateTimeOffset? EllenorzesUtc = null);
