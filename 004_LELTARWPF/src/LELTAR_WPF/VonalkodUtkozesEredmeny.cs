namespace LELTAR_WPF;

/// <summary>
/// The property is settable, so the choice is recorded after this object is created.
/// </summary>
internal sealed class VonalkodUtkozesEredmeny
{
    /// <summary>
    /// A felhasználó utólag kiválasztott termék azonosítója.
    /// Null akkor, ha végül nem választott terméket.
    /// </summary>
    internal int? KivalasztottTermekId { get; set; }
}
