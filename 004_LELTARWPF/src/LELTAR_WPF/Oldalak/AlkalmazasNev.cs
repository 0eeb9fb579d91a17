using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>A program megjelenített neve (ablakcímekhez, párbeszédekhez).</summary>
internal static class AlkalmazasNev
{
    internal static string AlkalmazasNeve => LeltarProgramValtozatKezelo.ProgramNev;
}
