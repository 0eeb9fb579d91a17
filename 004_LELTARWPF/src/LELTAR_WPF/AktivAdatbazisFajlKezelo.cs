using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>Az aktív (munka-) adatbázis fájlja és mappája, és betöltése.</summary>
internal static class AktivAdatbazisFajlKezelo
{
    internal static string DataDirectoryPath => LeltarKozosUtvonalak.AktivAdatbazisKonyvtarUt;

    internal static string AktivAdatbazisUt() => LeltarKozosUtvonalak.AktivAdatbazisUt;

    /// <summary>
    /// The active path is fetched on each call rather than captured once.
    /// </summary>
    internal static bool TryLoadActiveDatabase(out DataSet adatbazis, out string hibaUzenet)
        => SqliteAdatbazisService.TryLoadActiveDatabase(AktivAdatbazisUt(), out adatbazis, out hibaUzenet);
}
