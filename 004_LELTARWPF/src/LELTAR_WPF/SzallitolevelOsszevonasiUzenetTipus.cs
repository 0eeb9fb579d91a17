namespace LELTAR_WPF
{
    /// <summary>A szállítólevelek összevonásának üzenetszintje.</summary>
    internal enum SzallitolevelOsszevonasiUzenetTipus
    {
        /// <summary>
        /// Values follow declaration order from zero, so inserting a member renumbers the later
        /// ones.
        /// </summary>
        Informacio,
        Figyelmeztetes,
        Hiba
    }
}
