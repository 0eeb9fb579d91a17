/*
 * Maps package indexes to files on disk and saves and loads ImportPackageState through them. Each
 * package is an XML file with a separate XSD schema in the "Import" subdirectory of the data
 * directory, and each built database is a .db file in a separate database directory. New indexes
 * are found by scanning both directories, so a new package takes a number used by neither. Several
 * getters create their directory as a side effect. The parameterless constructor falls back to
 * paths from LeltarKozosUtvonalak.
 */
using System.Data;
using System.IO;
using LELTAR.Shared;

namespace LELTAR.Import;

internal sealed class ImportPackageStore
{
    /// <summary>
    /// Used both in the directory search pattern and as the text stripped off before the rest of
    /// the file name is parsed as an index.
    /// </summary>
    private const string ImportFilePrefix = "import_";
    private const string DatabaseFilePrefix = "database_";

    private readonly string? _dataDirectoryPath;
    private readonly string? _databaseDirectoryPath;

    internal static string AlapertelmezettAdatKonyvtar
    {
        get
        {
            return Path.Combine(
                LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt,
                "ImportForrasok");
        }
    }

    internal ImportPackageStore()
    {
    }

    /// <summary>
    /// Blank paths throw. Both paths are made absolute here, against the current directory at
    /// construction time.
    /// </summary>
    internal ImportPackageStore(string? dataDirectoryPath, string? databaseDirectoryPath)
    {
        if (string.IsNullOrWhiteSpace(dataDirectoryPath))
        {
            throw new ArgumentException(
                "Az importadatok könyvtára nem lehet üres.",
                nameof(dataDirectoryPath));
        }

        if (string.IsNullOrWhiteSpace(databaseDirectoryPath))
        {
            throw new ArgumentException(
                "Az importadatbázisok könyvtára nem lehet üres.",
                nameof(databaseDirectoryPath));
        }

        _dataDirectoryPath = Path.GetFullPath(dataDirectoryPath);
        _databaseDirectoryPath = Path.GetFullPath(databaseDirectoryPath);
    }

    /// <summary>
    /// Falls back to AlapertelmezettAdatKonyvtar when no path was configured, and creates the
    /// directory on every read.
    /// </summary>
    public string DataDirectoryPath
    {
        get
        {
            var directoryPath = _dataDirectoryPath;
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                directoryPath = AlapertelmezettAdatKonyvtar;
            }

            Directory.CreateDirectory(directoryPath!);
            return directoryPath!;
        }
    }

    public string ImportDirectoryPath
    {
        get { return Path.Combine(DataDirectoryPath, "Import"); }
    }

    public string EnsureImportDirectory()
    {
        Directory.CreateDirectory(ImportDirectoryPath);
        return ImportDirectoryPath;
    }

    /// <summary>
    /// For example, import_03.xml and database_05.db give 6; with no files in either directory the
    /// result is 1.
    /// </summary>
    public int GetNextPackageIndex()
    {
        var latestImportIndex = GetLatestIndex(ImportFilePrefix) ?? 0;
        var latestDatabaseIndex = GetLatestDatabaseIndex() ?? 0;
        return Math.Max(latestImportIndex, latestDatabaseIndex) + 1;
    }

    public int? GetLatestImportPackageIndex()
    {
        return GetLatestIndex(ImportFilePrefix);
    }

    public int? GetLatestDatabaseIndex()
    {
        return GetLatestIndex(DatabaseFilePrefix, ".db", DatabaseDirectoryPath);
    }

    /// <summary>
    /// D2 pads to at least two digits: 7 becomes "07" and 123 stays "123". GetLatestIndex parses
    /// the number back, so padding does not affect scanning.
    /// </summary>
    public string GetImportPackagePath(int packageIndex)
    {
        return Path.Combine(EnsureImportDirectory(), $"import_{packageIndex:D2}.xml");
    }

    public string GetImportPackageSchemaPath(int packageIndex)
    {
        return Path.Combine(EnsureImportDirectory(), $"import_{packageIndex:D2}.xsd");
    }

    public string GetNaturaSoftFullExportPath(int packageIndex)
    {
        return Path.Combine(EnsureImportDirectory(), $"naturasoft_full_{packageIndex:D2}.zip");
    }

    public string GetDatabasePath(int packageIndex)
    {
        return Path.Combine(DatabaseDirectoryPath, $"database_{packageIndex:D2}.db");
    }

    /// <summary>
    /// An index of zero or less means a new package: the next free index is assigned and written
    /// back into the state. A positive index overwrites that package's files. The schema goes to
    /// its own file and the XML is written without an inline schema; LoadDataSet reads the schema
    /// first so the column types come back as saved.
    /// </summary>
    public int SaveImportPackage(ImportPackageState state)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        var packageIndex = state.PackageIndex > 0 ? state.PackageIndex : GetNextPackageIndex();
        state.PackageIndex = packageIndex;

        var dataSet = state.ToDataSet();
        dataSet.WriteXmlSchema(GetImportPackageSchemaPath(packageIndex));
        dataSet.WriteXml(GetImportPackagePath(packageIndex), XmlWriteMode.IgnoreSchema);
        return packageIndex;
    }

    /// <summary>
    /// Returns null when the package XML does not exist.
    /// </summary>
    public ImportPackageState? LoadImportPackage(int packageIndex)
    {
        var dataSet = LoadDataSet(
            GetImportPackagePath(packageIndex),
            GetImportPackageSchemaPath(packageIndex));
        return dataSet is null ? null : ImportPackageState.FromDataSet(dataSet, packageIndex);
    }

    public void SaveBuiltDatabase(int packageIndex, DataSet database)
    {
        if (database is null)
        {
            throw new ArgumentNullException(nameof(database));
        }

        SqliteAdatbazisFajlKezelo.MentEllenorzottAdatbazist(
            database,
            GetDatabasePath(packageIndex));
    }

    /// <summary>
    /// Without the schema file, ReadXml infers a schema from the XML itself, so the column types
    /// may differ from the saved ones.
    /// </summary>
    private static DataSet? LoadDataSet(string xmlPath, string schemaPath)
    {
        if (!File.Exists(xmlPath))
        {
            return null;
        }

        var dataSet = new DataSet();
        if (File.Exists(schemaPath))
        {
            dataSet.ReadXmlSchema(schemaPath);
            dataSet.ReadXml(xmlPath, XmlReadMode.IgnoreSchema);
        }
        else
        {
            dataSet.ReadXml(xmlPath);
        }

        return dataSet;
    }

    private int? GetLatestIndex(string prefix)
    {
        return GetLatestIndex(prefix, ".xml");
    }

    private int? GetLatestIndex(string prefix, string extension)
    {
        return GetLatestIndex(prefix, extension, EnsureImportDirectory());
    }

    /// <summary>
    /// Example: "import_12.xml" loses its extension to "import_12", the prefix is removed to leave
    /// "12", and that parses to 12. Names whose remainder is not an integer, such as
    /// "import_abc.xml", are ignored. Returns the highest index, or null when none parse.
    /// </summary>
    private static int? GetLatestIndex(string prefix, string extension, string directoryPath)
    {
        var values = Directory.GetFiles(directoryPath, prefix + "*" + extension)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(fileName => fileName is not null && fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(fileName => fileName!.Substring(prefix.Length))
            .Select(value => int.TryParse(value, out var index) ? index : (int?)null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();

        return values.Length == 0 ? null : values.Max();
    }

    /// <summary>
    /// When no database path is configured this returns
    /// LeltarKozosUtvonalak.ImportAdatbazisKonyvtarUt as is; a configured path has its directory
    /// created on every read.
    /// </summary>
    private string DatabaseDirectoryPath
    {
        get
        {
            var directoryPath = _databaseDirectoryPath;
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return LeltarKozosUtvonalak.ImportAdatbazisKonyvtarUt;
            }

            Directory.CreateDirectory(directoryPath!);
            return directoryPath!;
        }
    }
}
