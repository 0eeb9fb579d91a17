namespace LELTAR.Import
{
    /// <summary>
    /// A felhasználó döntése problémás eladási áras tételekre.
    /// </summary>
    internal enum ImportProblemasTetelDontes
    {
        /// <summary>A sor kihagyva az importból.</summary>
        Kihagyas = 0,
        /// <summary>Csak termékként mentődik (szolgáltatások nélkül).</summary>
        CsakTermektorzs = 1,
        /// <summary>Szolgáltatásként is el lesz számolva.</summary>
        Szolgaltatas = 2
    }
}
