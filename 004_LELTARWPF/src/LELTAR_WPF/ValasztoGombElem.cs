namespace LELTAR_WPF
{
    /// <summary>A gombos választóablak egy gombja: a felirata és a választással visszaadott érték.</summary>
    internal sealed class ValasztoGombElem
    {
        /// <summary>
        /// Empty defaults keep the caption and the returned value non-null.
        /// </summary>
        public string Felirat { get; set; } = "";
        public string Ertek { get; set; } = "";
    }
}
