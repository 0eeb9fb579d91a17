using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

/// <summary>
/// Megőrzött (helyi) adatok olvasásának felfogója: ha a tárolt adat nem olvasható, a művelet
/// a megadott tartalékértéket adja, és a hívó nézet e nélkül folytatódik.
/// </summary>
internal static class MegorzesLofogo
{
    /// <summary>
    /// Runs olvasas and returns its value. If a listed storage, format or JSON read failure occurs,
    /// tartalek is returned instead.
    /// </summary>
    internal static T Kezel<T>(Func<T> olvasas, T tartalek)
    {
        ArgumentNullException.ThrowIfNull(olvasas);
        // Other exception types, and a null olvasas, are not caught here and reach the caller.
        try
        {
            return olvasas();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or SqliteException or FormatException)
        {
            return tartalek;
        }
    }
}
