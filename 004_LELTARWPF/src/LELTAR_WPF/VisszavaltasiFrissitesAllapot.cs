/*
 * Plain mutable record of a program-update state: status, source and target programs with their
 * hashes, and the points involved in the rollback.
 */
namespace LELTAR_WPF;

internal sealed class VisszavaltasiFrissitesAllapot
{
    public int Formatum { get; set; } = 1;
    public string? Allapot { get; set; }
    public string? ForrasPont { get; set; }
    public string? ForrasProgram { get; set; }
    public string? CelProgram { get; set; }
    public string? ForrasHash { get; set; }
    public string? CelHash { get; set; }
    public string? VisszavaltasPont { get; set; }
    public string? VisszavaltasForrasPont { get; set; }
}
