/*
 * Adds a 14-day grace period to an expiry in Central Europe local time and counts the whole local
 * days left before that deadline.
 */
namespace LELTAR_WPF.Licenc;

internal static class LicencTurelmiIdo
{
    internal const int Napok = 14;
    private static readonly TimeZoneInfo BudapestiIdo = TimeZoneInfo.FindSystemTimeZoneById("Central Europe Standard Time");
    internal static DateTimeOffset Hatar(DateTimeOffset lejarat)
    {
        var helyiHatar = HelyiIdo(lejarat).AddDays(Napok);
        if (BudapestiIdo.IsInvalidTime(helyiHatar))
        {
            // A local time such as 02:30 on a spring-forward day does not exist, so it is moved
            // past the gap by the offset difference, here one hour.
            var eltolas = BudapestiIdo.GetUtcOffset(helyiHatar.AddDays(1)) - BudapestiIdo.GetUtcOffset(helyiHatar.AddDays(-1));
            helyiHatar = helyiHatar.Add(eltolas);
        }
        // For a repeated autumn hour, the larger offset gives the earlier UTC instant.
        var megengedettLegkorabbiEltolas = BudapestiIdo.IsAmbiguousTime(helyiHatar) ? BudapestiIdo.GetAmbiguousTimeOffsets(helyiHatar).Max() : BudapestiIdo.GetUtcOffset(helyiHatar);
        return new DateTimeOffset(helyiHatar, megengedettLegkorabbiEltolas);
    }
    internal static int HatralevoNap(DateTimeOffset hatar, DateTimeOffset most)
    {
        if (most >= hatar) return 0;
        var korlat = (int)Math.Ceiling((HelyiIdo(hatar) - HelyiIdo(most)).TotalDays);
        // Partial days round up, so 0.2 days left counts as 1.
        return Math.Clamp(korlat, 1, Napok);
    }
    private static DateTime HelyiIdo(DateTimeOffset ido) => TimeZoneInfo.ConvertTime(ido, BudapestiIdo).DateTime;
}
