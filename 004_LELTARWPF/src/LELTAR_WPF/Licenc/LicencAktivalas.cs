/*
 * Two immutable activation records; each ToString returns only the type name, so default
 * formatting shows none of their codes, tokens or keys.
 */
namespace LELTAR_WPF.Licenc;

internal sealed record FuggoLicencAktivalas(string Aktivalokod, string GepLenyomat, string KeresKulcs)
{
    public override string ToString() => "FuggoLicencAktivalas";
}
internal sealed record LicencGepHitelesito(Guid AktivalasId, string GepToken, string KeresKulcs, string GepLenyomat)
{
    public override string ToString() => "LicencGepHitelesito";
}
