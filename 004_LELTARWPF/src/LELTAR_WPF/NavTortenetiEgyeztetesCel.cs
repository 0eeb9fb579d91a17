namespace LELTAR_WPF;

/// <summary>A történeti NAV-egyeztetés célja: a LELTAR-ból beküldött tesztelőzmények vagy az importált számlák.</summary>
internal enum NavTortenetiEgyeztetesCel
{
    LeltarTesztElozmenyek,
    ImportaltSzamlak
}
