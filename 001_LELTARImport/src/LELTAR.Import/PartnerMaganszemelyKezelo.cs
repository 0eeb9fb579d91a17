/*
 * Thin forwarding layer: each member passes its arguments unchanged to the same-named method of
 * LELTAR.Shared.PartnerImportSzabalyok and returns that result, so every rule lives there.
 */
using System.Data;

namespace LELTAR.Import;

internal static class PartnerMaganszemelyKezelo
{
    internal static bool GetValue(DataRow row, string name) => LELTAR.Shared.PartnerImportSzabalyok.GetValue(row, name);

    internal static bool Parse(string? value, string? tax, string name) => LELTAR.Shared.PartnerImportSzabalyok.Parse(value, tax, name);

    internal static bool Parse(string? value, string name) => LELTAR.Shared.PartnerImportSzabalyok.Parse(value, name);

    internal static string? NormalizeTaxNumber(string? tax) => LELTAR.Shared.PartnerImportSzabalyok.NormalizeTaxNumber(tax);
}
