namespace LELTAR_WPF;

/// <summary>A munkalap függő vezérlésének lefuttatása a lezárási művelet helyett.</summary>
internal static class VezerloFuttatasKezelo
{
    internal static void VezerloFragostFuttat(VezerloRendszer vezerlo)
    {
        ArgumentNullException.ThrowIfNull(vezerlo);
        vezerlo.Futtatas();
    }
}
