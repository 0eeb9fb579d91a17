namespace LELTAR_WPF
{
    /// <summary>A szállítólevél-mentés indításának kimenete.</summary>
    internal enum SzallitolevelMentesInditasAllapot
    {
        /// <summary>
        /// This is value 0, so an unassigned variable reads as NincsMuvelet.
        /// </summary>
        NincsMuvelet,
        UjSzallitolevelMentese,
        MeglevoSzallitolevelMentese,
        PartnerValasztasSzukseges,
        Hiba
    }
}
