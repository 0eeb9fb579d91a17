namespace LELTAR_WPF
{
    /// <summary>Egy megnyitott szállítólevél lezárásának állapota a munkalapon.</summary>
    internal enum MunkalapSzallitolevelLezarasStatusz
    {
        /// <summary>
        /// NemMentett is the first member, so it is this enum's default value.
        /// </summary>
        NemMentett,
        ErtekesitesFolyamatban,
        BizonylatKeszitesFolyamatban
    }
}
