namespace LELTAR_WPF;

/// <summary>Kérés egy lezárt bevételezés javító munkalapjának megnyitására.</summary>
internal sealed record SzerkesztoMunkalapKeres(int BevetelezesId);
