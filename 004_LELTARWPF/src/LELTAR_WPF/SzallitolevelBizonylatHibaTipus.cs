namespace LELTAR_WPF
{
    /// <summary>A szállítólevél-bizonylat műveleteinek üzenetszintje.</summary>
    internal enum SzallitolevelBizonylatHibaTipus
    {
        /// <summary>
        /// Used when the note is already closed, which is reported but is not a failure.
        /// </summary>
        Informacio,
        Figyelmeztetes,
        Hiba
    }
}
