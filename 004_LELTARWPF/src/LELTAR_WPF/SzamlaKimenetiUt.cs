namespace LELTAR_WPF
{
    /// <summary>A számla kimeneti formája: A4 lap vagy 80 mm-es blokk.</summary>
    internal enum SzamlaKimenetiUt
    {
        /// <summary>
        /// Chosen by SzamlaKimenetiUtKezelo.Kivalaszt: NORMAL gives A4, SIMPLIFIED gives Blokk80Mm.
        /// </summary>
        A4,
        Blokk80Mm
    }
}
