/*
 * Content categories for an import; Ismeretlen is zero, so it is the default value.
 */
namespace LELTAR.Import.Models
{
    public enum ImportContentType
    {
        Ismeretlen = 0,
        Termek = 1,
        Partner = 2,
        Keszletmozgas = 3
    }
}
