namespace LELTAR_WPF;

/// <summary>A render-terv 1 bites raszterré alakítása (a program saját megvalósítása: <see cref="AlapCimkeRaszterRenderelo"/>).</summary>
internal interface ICimkeRaszterRenderelo
{
    CimkeRenderEredmeny Keszit(CimkeRenderTerv terv, CimkeTermekAdatok adat);
}
