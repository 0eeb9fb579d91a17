namespace LELTAR_WPF;

/// <summary>
/// Egy munkalaphoz tartozó, lezárás előtt még lefuttatandó vezérlés (pl. függő bevitel rögzítése):
/// neve és a futtatandó lépése.
/// </summary>
internal sealed class VezerloRendszer
{
    internal VezerloRendszer(string nev, Action futtatas)
    {
        Nev = nev ?? string.Empty;
        Futtatas = futtatas ?? throw new ArgumentNullException(nameof(futtatas));
    }

    internal string Nev { get; }
    internal Action Futtatas { get; }
}
