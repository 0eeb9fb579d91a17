namespace LELTAR_WPF;

/// <summary>Egy egyenes idézőjelet tartalmazó partnernév; a javasolt név magyar idézőjelekkel áll, ha a párok egyértelműek.</summary>
internal sealed record PartnerNevIdezojelLelet(int PartnerId, string Nev, string? JavasoltNev);
