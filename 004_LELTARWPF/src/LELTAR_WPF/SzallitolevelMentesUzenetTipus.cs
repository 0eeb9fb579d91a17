namespace LELTAR_WPF
{
    /// <summary>A szállítólevél-mentés üzenetszintje.</summary>
    internal enum SzallitolevelMentesUzenetTipus
    {
        /// <summary>
        /// Declared first, so Informacio has value 0 and is the default.
        /// </summary>
        Informacio,
        Figyelmeztetes,
        Hiba
    }
}
