namespace LELTAR_WPF
{
    /// <summary>A munkalap fejlécpaneljének elemei: a referencia elem a bal oldalon áll, a többi jobbra igazodik.</summary>
    public enum MunkalapFejlecElemSzerep
    {
        /// <summary>
        /// This is the zero value, so an unset field of this enum counts as JobbOldal.
        /// </summary>
        JobbOldal,
        Referencia
    }
}
