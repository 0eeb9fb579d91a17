namespace LELTAR.Shared;

/// <summary>A program változata.</summary>
public enum LeltarProgramValtozat
{
    /// <summary>
    /// Fejlesztoi has value 0, so it is the enum's default.
    /// </summary>
    Fejlesztoi,
    Felhasznaloi
}
