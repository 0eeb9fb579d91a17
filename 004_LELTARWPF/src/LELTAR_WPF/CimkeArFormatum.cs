namespace LELTAR_WPF;

/// <summary>Az árblokk felirata: ár, egységár (Ft/mértékegység) vagy összegező ár.</summary>
internal enum CimkeArFormatum
{
    Ar,
    Egysegar,
    OsszegesAr
}
