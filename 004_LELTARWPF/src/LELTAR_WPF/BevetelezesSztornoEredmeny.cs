using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

/// <summary>
/// Sikeres and Hiba are independent flags; both stay false until a caller sets one.
/// </summary>
internal sealed class BevetelezesSztornoEredmeny
{
    internal bool Sikeres { get; set; }
    internal bool Hiba { get; set; }
    internal string Uzenet { get; set; } = "";
    internal string Cim { get; set; } = "Bevételezés érvénytelenítése";
}
