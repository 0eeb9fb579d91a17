namespace LELTAR_WPF.Lorritra;

/// <summary>
/// A LORRITRA-oldal fajtája: gyorsrendelő (kategóriánként csoportosított terméksorok), katalógus
/// (kategóriadobozok), kategória (terméklista), terméklap; minden más ismeretlen.
/// </summary>
internal enum LorritraOldalTipus
{
    /// <summary>
    /// The default (zero) value; also used for unrecognised pages.
    /// </summary>
    Ismeretlen,
    Gyorsrendelo,
    Katalogus,
    Kategoria,
    Termek
}
