namespace LELTAR.Import
{
    /// <summary>
    /// Groups sale prices by their decimal digits; a price whose decimals are all zero matches none
    /// of them.
    /// </summary>
    internal enum ImportEladasiArCsoport
    {
        /// <summary>Harmadik tizedes helytől nem nulla, első két tizedes 00 vagy 99</summary>
        HarmadikTizedestolNemNullaElsoKetto00Vagy99 = 0,
        /// <summary>Harmadik tizedes helytől nem nulla, első két tizedes nem 00 és nem 99</summary>
        HarmadikTizedestolNemNullaElsoKettoMas = 1,
        /// <summary>Harmadik tizedes helytől nulla, első két tizedes nem 00</summary>
        HarmadikTizedestolNullaElsoKettoNem00 = 2
    }
}
