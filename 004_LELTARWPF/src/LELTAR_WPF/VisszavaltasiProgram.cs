namespace LELTAR_WPF;

/// <summary>Egy megőrzött programcsomag leírója (program.json); azonosítója a leíró SHA-256 hashe.</summary>
internal sealed class VisszavaltasiProgram
{
    public int Formatum { get; set; } = 1;
    public string Exe { get; set; } = default!;
    public int Sema { get; set; }
    public bool Felhasznaloi { get; set; }
    public string Verzio { get; set; } = default!;
    public int VezerloProtokoll { get; set; }
    public bool InditasiEllenorzes { get; set; }
    public IDictionary<string, string> Fajlok { get; set; } = new SortedDictionary<string, string>(StringComparer.Ordinal);
}
