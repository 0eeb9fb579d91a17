/*
 * Source file formats for imports; Unknown is zero and therefore the default value.
 */
namespace LELTAR.Import.Models
{
    public enum ImportFileType
    {
        Unknown = 0,
        Txt = 1,
        Csv = 2,
        Xls = 3,
        Xlsx = 4
    }
}
