/*
 * JSON-serialized shapes used by the rollback code: point descriptor, activation chain, migration
 * state, rollback request and the probe a checked program reports on stdout.
 */
using System.Text.Json.Serialization;

namespace LELTAR_WPF;

internal sealed class VisszavaltasiPont
{
    public int Formatum { get; set; } = 1;
    /// <summary>
    /// Per EllenorizPontot, 0 means a legacy point checked against the anchor list, and 1 means a
    /// point with its own encrypted eredet.json.
    /// </summary>
    public int EredetProtokoll { get; set; }
    public string? AktivUt { get; set; }
    /// <summary>
    /// Id and Verzio are not stored in pont.json, so they hold values only if set by the code that
    /// loads the point.
    /// </summary>
    [JsonIgnore] public string Id { get; set; } = default!;
    [JsonIgnore] public string Verzio { get; set; } = default!;
    public string ProgramId { get; set; } = default!;
    public int Sema { get; set; }
    public string AdatbazisHash { get; set; } = default!;
    public DateTimeOffset Idopont { get; set; }
    public string Ok { get; set; } = default!;
    /// <summary>
    /// Example output: "2024.01.02 13:05:00 – 1.35.2 – séma 53 – reason", with the time shown in
    /// local time.
    /// </summary>
    public override string ToString() => $"{Idopont.ToLocalTime():yyyy.MM.dd HH:mm:ss} – {Verzio} – séma {Sema} – {Ok}";
}

internal sealed class VisszavaltasiAktivalas
{
    public string Allapot { get; set; } = default!;
    public string Pont { get; set; } = default!;
    public string? ElozoPont { get; set; }
    /// <summary>
    /// Each activation can nest the one before it, forming a chain back through earlier
    /// activations.
    /// </summary>
    public VisszavaltasiAktivalas? ElozoAktivalas { get; set; }
    public string? ElozoProgram { get; set; }
    public string? ElozoFrissitesHash { get; set; }
}

internal sealed class VisszavaltasiMigracioAllapot
{
    public string ForrasProgram { get; set; } = default!;
    public string CelProgram { get; set; } = default!;
    public string ForrasHash { get; set; } = default!;
    public string CelHash { get; set; } = default!;
}

internal sealed class VisszavaltasiKeres
{
    public string Pont { get; set; } = default!;
    public string ElvartHash { get; set; } = default!;
    public DateTimeOffset Lejarat { get; set; }
}

internal sealed class VisszavaltasiProgramProba
{
    /// <summary>
    /// TryEllenorzes sets this to true. Proba returns it as false, without starting a process, when
    /// the package has no startup check.
    /// </summary>
    public bool Vegrehajtva { get; set; }
    public int ProcessId { get; set; }
    public string Nonce { get; set; } = default!;
    public string Verzio { get; set; } = default!;
    public int Sema { get; set; }
    public bool Felhasznaloi { get; set; }
    public string Architektura { get; set; } = default!;
    public string? AdatbazisHash { get; set; }
    public bool SertetlensegEllenorzott { get; set; }
}
