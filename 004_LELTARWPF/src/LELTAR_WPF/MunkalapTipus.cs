namespace LELTAR_WPF
{
    /// <summary>A munkalap fajtája.</summary>
    public enum MunkalapTipus
    {
        /// <summary>
        /// Eladas is the first member, so default(MunkalapTipus) is Eladas.
        /// </summary>
        Eladas,
        Bevetelezes,
        BevetelezesSzerkesztes,
        ExcelBevetelezes,
        LezartBevetelezes,
        NavBevetelezes
    }
}
