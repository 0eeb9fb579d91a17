/*
 * Contract for format-specific readers that check a path and return a row-limited preview table.
 */
using LELTAR.Import.Models;

namespace LELTAR.Import.Abstractions
{
    public interface IImportReader
    {
        ImportFileType FileType { get; }

        bool CanRead(string filePath);

        ImportPreviewTable ReadPreview(string filePath, int maxRowCount);
    }
}
