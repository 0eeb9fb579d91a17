namespace LELTAR_WPF
{
    /// <summary>Egy mentett szállítólevél folytatásának kimenete.</summary>
    internal enum SzallitolevelFolytatasInditasAllapot
    {
        /// <summary>
        /// This is value 0, so an unassigned variable reads as UjMunkalap.
        /// </summary>
        UjMunkalap,
        MeglevoMunkalap,
        TulSokNyitottMunkalap,
        Hiba
    }
}
