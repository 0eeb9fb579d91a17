/*
 * Carries an outcome flag, Sikeres, and an optional message, Uzenet.
 */
namespace LELTAR_WPF;

internal sealed class SqliteAdatbazisEredmeny
{
    internal bool Sikeres { get; set; }
    internal string? Uzenet { get; set; }
}
