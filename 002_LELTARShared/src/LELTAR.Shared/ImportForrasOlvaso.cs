/*
 * Reads a spreadsheet or delimited text file into worksheets of numbered rows of string cells.
 * Olvas checks the extension and the separator first. Excel files are read sheet by sheet through
 * ExcelDataReader. For CSV and TXT it reads a byte order mark, or else tries a strict UTF-8 decode
 * and falls back to Windows-1250, then guesses the separator if none was given and parses with
 * TextFieldParser. Every helper sets the shared stream's Position itself before reading. A local
 * row check handles cancellation and, when limits are on, caps rows, columns and characters.
 */
using System.Collections.Generic;

using Microsoft.VisualBasic.FileIO;
using System.Text;
using ExcelDataReader;
using System.Data;
using System.Globalization;
using System.IO.Compression;

namespace LELTAR.Shared;


public static class ImportForrasOlvaso
{
    /// <summary>
    /// Strict UTF-8 that writes no BOM and throws DecoderFallbackException on invalid bytes;
    /// UTF8Szoveg relies on that exception.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Order matters in ElvalasztoKeresese: a later candidate replaces the best only with a
    /// strictly higher score, so ties keep the earlier one.
    /// </summary>
    private static readonly char[] Elvalasztok = [';', '\t', ',', '|'];

    /// <summary>Meghatározza, hogy a forrásfájl Excel-munkafüzet-e.</summary>
    public static bool ExcelFajl(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xls";

    public static ImportForras Olvas(
        string path, char? elvalaszto = null, string? kodolas = null,
        CancellationToken ct = default, bool meretkorlattal = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Registering the code pages provider is needed before code page 1250 can be obtained from
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string kiterjesztes = Path.GetExtension(path).ToLowerInvariant();
        if (kiterjesztes is not (".xlsx" or ".xls" or ".csv" or ".txt"))
            throw new InvalidDataException("XLSX, XLS, CSV vagy tagolt TXT fájl választható.");
        if (elvalaszto.HasValue && !Elvalasztok.Contains(elvalaszto.Value))
            throw new ArgumentException("Elválasztó: pontosvessző, vessző, tab vagy | lehet.");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 16L << 20 is 16,777,216 bytes, checked on the raw file before any parsing.
        if (meretkorlattal && stream.Length > 16L << 20)
            throw new InvalidDataException("A forrásfájl legfeljebb 16 MB lehet.");
        int sorok = 0;
        int karakterek = 0;
        // The captured sorok and karakterek counters run across all sheets, so the limits apply to
        // the whole file rather than to each sheet.
        void Ellenoriz(string[] cellak)
        {
            ct.ThrowIfCancellationRequested();
            if (!meretkorlattal) return;
            if (++sorok > 50_000 || cellak.Length > 128)
                throw new InvalidDataException("A forrás legfeljebb 50000 sort és 128 oszlopot tartalmazhat.");
            foreach (string egyCella in cellak)
            {
                // Checked addition throws OverflowException instead of wrapping to a negative
                // total that would slip past the limit.
                karakterek = checked(karakterek + egyCella.Length);
                if (karakterek > 8_000_000)
                    throw new InvalidDataException("A forrás szövege túl nagy (8 millió karakter).");
            }
        }
        if (kiterjesztes is ".xls" or ".xlsx")
        {
            if (kiterjesztes == ".xlsx" && meretkorlattal)
            {
                // An .xlsx file is a zip archive, and summing the uncompressed entry lengths
                // rejects files that would expand past 64 MB before any parsing. leaveOpen keeps
                // the stream usable, and it is rewound afterwards.
                using (ZipArchive archive = new(stream, ZipArchiveMode.Read, true))
                {
                    if (archive.Entries.Sum(e => e.Length) > 64L << 20)
                        throw new InvalidDataException("Az Excel-fájl kibontott mérete legfeljebb 64 MB lehet.");
                }
                stream.Position = 0;
            }
            using IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);
            List<ImportMunkalap> munkalapok = [];
            // A do-while is used because the reader starts on the first sheet, and NextResult
            // moves to the next one.
            do
            {
                List<ImportTablaSor> munkalapSorok = [];
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    if (meretkorlattal && reader.FieldCount > 128)
                        throw new InvalidDataException("Túl sok Excel-oszlop.");
                    string[] values = new string[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = Cellaszoveg(reader.GetValue(i), reader.GetNumberFormatString(i));
                    Ellenoriz(values);
                    // Row numbers are the 1-based position within the current sheet.
                    munkalapSorok.Add(new ImportTablaSor(munkalapSorok.Count + 1, values));
                }
                munkalapok.Add(new ImportMunkalap(reader.Name, munkalapSorok));
            } while (reader.NextResult());
            // A null separator marks a source that had no delimiter.
            return new ImportForras(munkalapok, null);
        }
        Encoding encoding = kodolas switch
        {
            null or "Automatikus" => Utf8,
            "UTF-8" => Utf8,
            "Windows-1250" => Windows1250(),
            _ => throw new ArgumentException("Nem támogatott karakterkódolás.")
        };
        // A BOM overrides the requested encoding. For example, a file starting EF BB BF yields
        // UTF-8 with offset 3 even when Windows-1250 was requested.
        var (bomEncoding, offset) = Bom(stream, encoding);
        encoding = bomEncoding;
        // Only in automatic mode, and only without a BOM, is the whole file trial-decoded; a
        // single invalid UTF-8 sequence switches it to Windows-1250.
        if (offset == 0 && (kodolas is null || kodolas == "Automatikus"))
            encoding = UTF8Szoveg(stream, ct) ? Utf8 : Windows1250();
        char separator = elvalaszto ?? ElvalasztoKeresese(stream, encoding, offset, ct);
        // Detection consumed the stream, so it is rewound to just past the BOM before the real
        // parse.
        stream.Position = offset;
        using TextFieldParser parser = Parser(stream, encoding, separator);
        List<ImportTablaSor> rows = [];
        while (!parser.EndOfData)
        {
            // LineNumber is read before ReadFields, so each row gets the line where its record
            // starts, which can differ from the record count when quoted fields span lines.
            long line = parser.LineNumber;
            string[] cellak = parser.ReadFields() ?? [];
            Ellenoriz(cellak);
            rows.Add(new(checked((int)line), cellak));
        }
        return new([new(Path.GetFileName(path), rows)], separator);
    }

    /// <summary>
    /// Exception fallbacks make bytes undefined in code page 1250 throw instead of being silently
    /// replaced.
    /// </summary>
    private static Encoding Windows1250()
        => Encoding.GetEncoding(1250, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>
    /// Decodes the entire stream from the start and returns false at the first invalid sequence;
    /// the stream is left open, with its position somewhere past the start.
    /// </summary>
    private static bool UTF8Szoveg(Stream stream, CancellationToken ct)
    {
        stream.Position = 0;
        using StreamReader reader = new(stream, Utf8, false, -1, true);
        char[] szoveg = new char[4096];
        try
        {
            while (reader.Read(szoveg, 0, szoveg.Length) > 0)
                ct.ThrowIfCancellationRequested();
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// UTF-32 LE is tested before UTF-16 LE because FF FE 00 00 also begins with FF FE. The
    /// returned offset is the BOM length, so parsing starts after it.
    /// </summary>
    private static (Encoding Encoding, int Offset) Bom(Stream stream, Encoding fallback)
    {
        Span<byte> bom = stackalloc byte[4];
        stream.Position = 0;
        int read = stream.Read(bom);
        if (read >= 4 && bom[..4].SequenceEqual((byte[])[0xFF, 0xFE, 0x00, 0x00]))
            return (new UTF32Encoding(false, true, true), 4);
        if (read >= 4 && bom[..4].SequenceEqual((byte[])[0x00, 0x00, 0xFE, 0xFF]))
            return (new UTF32Encoding(true, true, true), 4);
        if (read >= 3 && bom[..3].SequenceEqual(Encoding.UTF8.GetPreamble())) return (Utf8, 3);
        if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return (new UnicodeEncoding(false, true, true), 2);
        if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return (new UnicodeEncoding(true, true, true), 2);
        return (fallback, 0);
    }

    private static string Cellaszoveg(object? value, string? format)
    {
        if (value is double number && format is not null)
        {
            bool szoveg = false;
            int percDb = 0;
            // Scans only the first format section (up to an unquoted ';'), skipping
            // backslash-escaped characters and quoted literals: "0.00%" counts 1 and "0\%" counts
            // 0.
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c == '\\') { i++; continue; }
                if (c == '"') szoveg = !szoveg;
                if (!szoveg && c == ';') break;
                if (!szoveg && c == '%') percDb++;
            }
            if (percDb > 1)
                throw new InvalidDataException("Többszörös Excel-százalékformátum nem támogatott.");
            if (percDb == 1)
                return (Convert.ToDecimal(number) * 100m).ToString(CultureInfo.InvariantCulture) + "%";
            // A non-empty all-zero format of up to 16 characters keeps leading zeros for whole
            // numbers: 42 with "00000" gives "00042".
            if (format is [.., _] && format.Length <= 16 && format.All(c => c == '0') && number == Math.Truncate(number))
                return number.ToString(format, CultureInfo.InvariantCulture);
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    private static TextFieldParser Parser(Stream stream, Encoding encoding, char separator)
    {
        // leaveOpen is true so several parsers can reuse the same stream. Quoted fields may
        // contain the delimiter, and whitespace is preserved.
        TextFieldParser parser = new(stream, encoding, false, true)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(separator.ToString());
        return parser;
    }

    /// <summary>
    /// Each candidate parses up to 10 records from the offset. The first record must have more than
    /// one field, and at least half the records must match its width. Score is matches × width: ten
    /// rows of 5 fields scores 50. Tab is the default if no candidate qualifies, and a malformed
    /// line disqualifies only that candidate.
    /// </summary>
    private static char ElvalasztoKeresese(Stream stream, Encoding encoding, int offset, CancellationToken ct)
    {
        char best = '\t';
        int bestScore = 0;
        foreach (char candidate in Elvalasztok)
        {
            stream.Position = offset;
            try
            {
                using var parser = Parser(stream, encoding, candidate);
                List<int> widths = [];
                while (!parser.EndOfData && widths.Count < 10)
                {
                    ct.ThrowIfCancellationRequested();
                    widths.Add((parser.ReadFields() ?? []).Length);
                }
                if (widths.Count == 0 || widths[0] <= 1) continue;
                int egyezo = widths.Count(w => w == widths[0]);
                int score = egyezo * widths[0];
                if (egyezo * 2 >= widths.Count && score > bestScore) { best = candidate; bestScore = score; }
            }
            catch (MalformedLineException)
            {
            }
        }
        return best;
    }
}
