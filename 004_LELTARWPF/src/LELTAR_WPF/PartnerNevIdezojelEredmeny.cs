/*
 * Holds the quoted partner name check result, namely the affected lines and the fixed count; a
 * report is needed only when at least one was fixed.
 */
namespace LELTAR_WPF;

/// <summary>Az idézőjeles partnernevek ellenőrzésének eredménye.</summary>
internal sealed class PartnerNevIdezojelEredmeny
{
    internal List<string> Sorok { get; } = new();
    internal int Javitott { get; set; }
    internal bool KellJelentes => Javitott > 0;
}
