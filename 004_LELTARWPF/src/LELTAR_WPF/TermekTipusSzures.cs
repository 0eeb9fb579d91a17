namespace LELTAR_WPF;

/// <summary>A terméktábla készletkezelési szűrője; sorrendje a szűrőlista sorrendje.</summary>
internal enum TermekTipusSzures
{
    Minden,
    Keszletkezelt,
    NemKeszletkezelt
}
