/*
 * Entry point and self-check protocol for preserved program packages. Main gives the import,
 * latest-program and verification handlers the arguments in turn, and starts the app only if none
 * claims them. In verification, Proba starts a preserved exe with a fresh nonce and an optional
 * database path. The child runs TryEllenorzes, which checks its own package and prints a JSON
 * probe. The parent then matches nonce, PID, version, schema, architecture and database hash
 * against the stored model.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class VisszavaltasiProgramIndito
{
    public const int EllenorzesProtokoll = 1;
    /// <summary>
    /// Ellenoriz uses this to refuse the legacy path for programs at or above this controller
    /// protocol.
    /// </summary>
    public const int VezerloProtokoll = 2;
    const string Prefix = "--leltar-programcsomag-ellenorzes=";
    const string DbPrefix = "--adatbazis-ellenorzes=";

    [STAThread]
    public static void Main()
    {
        if (ImportKiserletInditas.TryKezel(Environment.GetCommandLineArgs()[1..], out var importCode))
        {
            Environment.ExitCode = importCode;
            return;
        }
        if (LegfrissebbProgramKezelo.TryKiadas(Environment.GetCommandLineArgs()[1..], out var launchCode))
        {
            Environment.ExitCode = launchCode;
            return;
        }
        if (TryEllenorzes(Environment.GetCommandLineArgs()[1..], out var code)) { Environment.ExitCode = code; return; }
        App.Main();
    }

    internal static bool TryEllenorzes(string[] args, out int code)
    {
        code = 0;
        // The trigger test uses the prefixes without "=", so any malformed variant still enters
        // verification and ends with code 12 instead of starting the app.
        if (!args.Any(a => a.StartsWith("--leltar-programcsomag-ellenorzes", StringComparison.Ordinal) || a.StartsWith("--adatbazis-ellenorzes", StringComparison.Ordinal))) return false;
        try
        {
            // Exactly one or two arguments are accepted. The first carries a nonce in "N" format
            // (32 hex digits), and the optional second carries the database path.
            if (args.Length < 1 || args.Length > 2 || !args[0].StartsWith(Prefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(args[0][Prefix.Length..], "N", out var nonce) || (args.Length == 2 && !args[1].StartsWith(DbPrefix, StringComparison.Ordinal)))
                throw new InvalidDataException("Hibás programcsomag-ellenőrzési argumentum.");
            // The running executable's own folder name is its program id, and the parent folder is
            // the package container.
            var dir = Path.GetFullPath(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var id = VisszavaltasiFajlok.Azonosito(Path.GetFileName(dir));
            var self = new ProgramCsomagTarolo(Path.GetDirectoryName(dir)!, LeltarProgramValtozatKezelo.Felhasznaloi, null);
            var model = self.Ellenoriz(id);
            var proba = new VisszavaltasiProgramProba
            {
                Vegrehajtva = true,
                ProcessId = Environment.ProcessId,
                Nonce = nonce.ToString("N"),
                Verzio = LeltarProgramValtozatKezelo.MegjelenitettVerzio,
                Sema = 53,
                Felhasznaloi = LeltarProgramValtozatKezelo.Felhasznaloi,
                Architektura = RuntimeInformation.ProcessArchitecture.ToString()
            };
            // The schema number reported here is fixed at 53. The version and schema must match
            // the package model, and the process must be x86.
            if (proba.Architektura != "X86" || proba.Sema != model.Sema || proba.Verzio != model.Verzio) throw new InvalidDataException("A betöltött program nem egyezik a megőrzött csomaggal.");
            if (args.Length == 2)
            {
                var db = Path.GetFullPath(args[1][DbPrefix.Length..]);
                // Side files are checked before the database stream is opened and the SQLite
                // checks run.
                VisszavaltasiPontTarolo.EllenorizOldalfajlokat(db);
                using var read = VisszavaltasiFajlok.Nyit(db);
                EllenorizSajatSqliteSertetlenseget(db);
                if (!SqliteAdatbazisService.TryLoadDatabaseFile(db, out _, out var loadError)) throw new InvalidDataException(loadError!);
                proba.SertetlensegEllenorzott = true;
                read.Position = 0;
                // The hash comes from the stream opened before the checks, rewound to the start,
                // so the parent can compare it with its own hashes.
                proba.AdatbazisHash = Convert.ToHexString(SHA256.HashData(read));
            }
            Console.Out.WriteLine(JsonSerializer.Serialize(proba));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Any failure goes to stderr with exit code 12. True is still returned, so Main does
            // not go on to start the app.
            code = 12;
        }
        return true;
    }

    internal static void EllenorizSajatSqliteSertetlenseget(string database)
    {
        using var connection = SqliteKornyezet.LetrehozKapcsolat(database, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        using var reader = command.ExecuteReader();
        var ok = false;
        while (reader.Read())
        {
            // integrity_check returns "ok" or one row per problem. Any non-ok row throws, and zero
            // rows also throws at the end.
            if (reader.GetString(0) != "ok") throw new InvalidDataException("A saját SQLite-sértetlenségi ellenőrzés hibát talált.");
            ok = true;
        }
        if (!ok) throw new InvalidDataException("Hiányzó saját SQLite-sértetlenségi eredmény.");
    }

    internal static VisszavaltasiProgramProba Proba(ProgramCsomagTarolo store, string programId, string? database)
    {
        using var zar = store.Zar(programId);
        var model = zar.Model;
        // A package without the startup check gets a probe with only the model's version, schema
        // and flag. No process is started and the database is not checked.
        if (!model.InditasiEllenorzes) return new VisszavaltasiProgramProba { Vegrehajtva = false, Verzio = model.Verzio, Sema = model.Sema, Felhasznaloi = model.Felhasznaloi };
        if (database != null) VisszavaltasiPontTarolo.EllenorizOldalfajlokat(database);
        using var dbRead = database == null ? null : VisszavaltasiFajlok.Nyit(database);
        // The database hash is taken before the child runs, with the file held open through
        // dbRead.
        var beforeDb = database == null ? null : VisszavaltasiFajlok.Hash(database);
        var nonce = Guid.NewGuid().ToString("N");
        var psi = new ProcessStartInfo(zar.Exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Prefix + nonce);
        if (database != null) psi.ArgumentList.Add(DbPrefix + Path.GetFullPath(database));
        // The child starts without the DOTNET_STARTUP_HOOKS variable inherited from this process.
        psi.Environment.Remove("DOTNET_STARTUP_HOOKS");
        using var p = Process.Start(psi) ?? throw new IOException("A megőrzött program ellenőrzése nem indult el.");
        // Both pipes are drained asynchronously before waiting, so a child filling one pipe cannot
        // block until the timeout.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // On timeout the child is left running, and its PID is reported in the message.
        if (!p.WaitForExit(30000)) throw new IOException("A programcsomag ellenőrzése időtúllépés miatt nem igazolható. A folyamatot nem állítottuk le. PID: " + p.Id);
        var json = stdout.GetAwaiter().GetResult();
        var err = stderr.GetAwaiter().GetResult();
        if (p.ExitCode != 0) throw new InvalidDataException("A programcsomag indítási ellenőrzése sikertelen: " + err);
        var proba = JsonSerializer.Deserialize<VisszavaltasiProgramProba>(json) ?? throw new InvalidDataException("Hiányzó indítási visszaigazolás.");
        // The matching PID and fresh nonce tie the reply to this exact launch rather than an
        // earlier output.
        if (!proba.Vegrehajtva || proba.ProcessId != p.Id || proba.Nonce != nonce || proba.Verzio != model.Verzio || proba.Sema != model.Sema || proba.Felhasznaloi != model.Felhasznaloi || proba.Architektura != "X86") throw new InvalidDataException("A futó program visszaigazolása nem egyezik a megőrzött csomaggal.");
        // The child's hash must equal the hash taken before launch, and the file must still hash
        // the same afterwards.
        if (database != null && (proba.AdatbazisHash != beforeDb || beforeDb != VisszavaltasiFajlok.Hash(database))) throw new InvalidDataException("A program más adatbázist ellenőrzött.");
        if (database != null && !proba.SertetlensegEllenorzott)
        {
            // A child that did not report an integrity check is accepted only through the 1.35.2
            // fallback, which runs the check here instead.
            VisszavaltasiRegiKompatibilitas.Kiegeszit1352SertetlensegiEllenorzest(database, model);
            proba.SertetlensegEllenorzott = true;
        }
        return proba;
    }
}

internal static class VisszavaltasiRegiKompatibilitas
{
    internal static void Kiegeszit1352SertetlensegiEllenorzest(string database, VisszavaltasiProgram program)
    {
        if (program.Verzio != "1.35.2") throw new System.IO.InvalidDataException("A saját ellenőrző nem igazolta az adatbázis fizikai sértetlenségének ellenőrzését.");
        VisszavaltasiSqliteMasolat.EllenorizSertetlenseget(database);
    }

    internal static void Ellenoriz(string database, VisszavaltasiProgram program)
    {
        // The legacy path is refused for controller protocol 2 or higher, or for a parsable
        // version of 1.35.2 or later. An unparsable version is not rejected by this test.
        if (program.VezerloProtokoll >= VisszavaltasiProgramIndito.VezerloProtokoll || System.Version.TryParse(program.Verzio, out var version) && version >= new System.Version(1, 35, 2))
            throw new System.IO.InvalidDataException("Az 1.35.2 vagy újabb programhoz érvényes saját adatbázis-ellenőrző szükséges. A hiányzó ellenőrző miatt nem választható régi kompatibilitási út.");
        AdatbazisBiztonsagiMentesKezelo.EllenorizBiztonsagiMentesMasolatot(database, database);
        // The schema stored in the file must equal the program's schema before any structural
        // check.
        if (SqliteDataSetTarolo.OlvasSemaVerziot(database) != program.Sema) throw new System.IO.InvalidDataException("A régi program és adatbázis sémája eltér.");
        // Only schema 53 has a structural check. Every other schema throws and the database is
        // kept.
        if (program.Sema == 53)
        {
            if (!SqliteAdatbazisService.TryLoadDatabaseFile(database, out _, out var error)) throw new System.IO.InvalidDataException("A programhoz tartozó teljes séma nem igazolható: " + error);
            return;
        }
        throw new System.IO.InvalidDataException("Ehhez a régi sémához nincs bizonyítható szerkezeti ellenőrzés. Az adatbázist nem cseréljük le.");
    }
}
