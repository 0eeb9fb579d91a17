/*
 * Record types shared by the crawler and the inventory readers.
 */
namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraAtiranyitas(Uri Url, int Statusz, Uri Cel);
