namespace LELTAR_WPF;

/// <summary>A bejövő NAV-számlák listájának párosítási szűrője.</summary>
internal enum NavParositasSzuro
{
    /// <summary>
    /// Declaration order matters: Mind is the zero value, so an unset filter shows every invoice.
    /// </summary>
    Mind,
    Kotetlen,
    ElsoSzint,
    MasodikSzint
}
