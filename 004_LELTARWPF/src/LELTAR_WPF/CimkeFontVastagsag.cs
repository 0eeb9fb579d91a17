/*
 * Two label font weights to choose from: Normal and Felkover.
 */
namespace LELTAR_WPF;

internal enum CimkeFontVastagsag
{
    Normal,
    Felkover
}
