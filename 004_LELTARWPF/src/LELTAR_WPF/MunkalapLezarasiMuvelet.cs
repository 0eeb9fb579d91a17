namespace LELTAR_WPF
{
    /// <summary>Az eladási munkalap lezárásának módja: az eladás elvetése vagy csak a munkalap bezárása.</summary>
    internal enum MunkalapLezarasiMuvelet
    {
        EladasElvetese,
        MunkalapBezarasa
    }
}
