namespace LELTAR_WPF;

/// <summary>Egy naptári hónap (vagy a teljes tartomány) helyi eÁFA-letöltési állapota.</summary>
internal sealed record NavEafaHaviAllapot(DateOnly Tol, DateOnly Ig, bool Teljes, bool Letoltve);
