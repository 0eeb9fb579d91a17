/*
 * Keeps restore points, each a copy of the active SQLite database paired with a verified program
 * package id, and coordinates the JSON marker files under root that record which program last
 * owned the database and which multi-step operation is under way. Program updates, migrations and
 * rollbacks each write their marker before changing the database or the recorded program. The
 * Helyreallit methods, KezelVisszavaltassalLevaltottFrissitest and OlvasAktivProgramot compare
 * those markers with the current hash of the active database to settle an interrupted operation. A
 * point's id is the hash of its pont.json, and EllenorizPont re-verifies each point whenever it is
 * read.
 */
using System.Reflection;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Apart from ListazasiHibak, instances hold only readonly fields, so all coordination goes through
/// files under root and two instances on the same paths see each other's markers.
/// </summary>
internal sealed class VisszavaltasiPontTarolo
{
    /// <summary>
    /// RogzitElsoIgazoltAllapotot compares an existing point's Ok field with this exact text to
    /// recognise a point left by an earlier, interrupted run of the same call.
    /// </summary>
    private const string ElsoAllapotOk = "Első ellenőrzött állapot (a korábbi program nem ismert)";
    private readonly string root;
    private readonly string active;
    private readonly ProgramCsomagTarolo programs;
    /// <summary>
    /// Swaps a file into place as (source, target, backup); Visszaallit uses it for the database
    /// exchange and calls it with a null backup when swapping back.
    /// </summary>
    private readonly Action<string,string,string> replace;
    /// <summary>
    /// True exactly in the state RogzitElsoIgazoltAllapotot accepts: a database exists but no
    /// program has yet been recorded for it.
    /// </summary>
    internal bool ElsoNyilvantartasSzukseges =>
        !File.Exists(ProgramJelzo) && File.Exists(active);

    /// <summary>
    /// The program marker is written last, so an interruption before that step leaves the method
    /// repeatable: the next call finds the single point it made and reuses it rather than creating
    /// another.
    /// </summary>
    internal string RogzitElsoIgazoltAllapotot(string programId, bool jovahagyva)
    {
        if (!jovahagyva)
        {
            throw new OperationCanceledException("Az első nyilvántartásba vétel nincs jóváhagyva.");
        }
        // A directory with the marker's name is refused as well, because the atomic write at the
        // end could not replace it.
        if (File.Exists(ProgramJelzo) || Directory.Exists(ProgramJelzo) || !File.Exists(active))
        {
            throw new InvalidDataException("Az első nyilvántartásba vételhez meglévő adatbázis és hiányzó programjelző szükséges.");
        }
        // Any of these markers means a rollback, request, migration or update is pending or
        // unfinished, and a first registration must not cover it up.
        string[] blocker = [AktivJelzo, KeresJelzo, MigracioJelzo, FrissitesJelzo];
        foreach (string path in blocker)
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                throw new InvalidDataException("A meglévő vagy félbeszakadt visszaváltási állapotot nem helyettesítheti első nyilvántartásba vétel.");
            }
        }
        VisszavaltasiProgram proof = programs.Ellenoriz(programId);
        // Only a program with its own start-up checker may vouch for a database whose previous
        // owner is unknown.
        if (!proof.InditasiEllenorzes)
        {
            throw new InvalidDataException("Az első állapot csak saját ellenőrzővel rendelkező programmal igazolható.");
        }
        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        // The hash is taken while the exclusive handle is held, and it is checked again after the
        // point exists.
        string activeHash = AktivHash();
        // Names starting with a dot are the ".keszul-" staging folders that KeszitPont creates, so
        // a lone staging folder is not treated as a usable point.
        string[] points = Directory.Exists(PontRoot) ? Directory.GetDirectories(PontRoot) : [];
        string pointId;
        if (points.Length == 0)
        {
            pointId = KeszitPont(active, programId, ElsoAllapotOk);
        }
        else
        {
            if (points.Length != 1 || Path.GetFileName(points[0]).StartsWith(".", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Meglévő vagy félkész visszaváltási pont mellett az első állapot nem azonosítható egyértelműen.");
            }
            VisszavaltasiPont existing = EllenorizPont(Path.GetFileName(points[0]));
            // A reused point must match on all four fields; for example, a point with the same
            // program and hash but a different Ok text throws instead of being adopted.
            if (existing.EredetProtokoll != 1 || existing.Ok != ElsoAllapotOk ||
                existing.ProgramId != programId || existing.AdatbazisHash != activeHash)
            {
                throw new InvalidDataException("A megőrzött állapot nem a most jóváhagyott első program–adatbázis pár.");
            }
            pointId = existing.Id;
        }
        // Re-reading the point repeats the full EllenorizPont checks, and the last comparison
        // proves the database did not change while the point was being made or found.
        VisszavaltasiPont result = EllenorizPont(pointId);
        if (result.ProgramId != programId || result.AdatbazisHash != activeHash || AktivHash() != activeHash)
        {
            throw new InvalidDataException("Az első állapot megőrzése nem igazolható.");
        }
        // Written only after the point is proven, so the program marker never refers to a pair
        // that lacks a preserved copy.
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, programId);
        return pointId;
    }

    private string FrissitesJelzo => Path.Combine(root, "frissites.json");

    /// <summary>
    /// Settles any pending migration or update first, then stores the package copy to learn the
    /// target id. Returns early when the same update is already prepared, when neither marker nor
    /// database exists, or when the target equals the recorded program. Otherwise it preserves the
    /// current pair as a point and writes an update journal in state "elokeszitve".
    /// </summary>
    internal void ElokeszitProgramFrissitest(string exe)
    {
        HelyreallitMigraciot();
        HelyreallitProgramFrissitest();
        // The target id comes from storing the package; a repeated call with the same exe yields
        // the id that the journal comparison below expects.
        string target = KeszitProgramMasolatot(exe);
        if (File.Exists(FrissitesJelzo))
        {
            // A journal for the same target is left as it is, so calling this method again before
            // the update finishes creates no second point.
            if (OlvasFrissitest().CelProgram != target)
            {
                throw new InvalidDataException("Előbb a félbeszakadt programfrissítést kell rendezni. Másik csomag nem veheti át.");
            }
            return;
        }
        if (!File.Exists(ProgramJelzo))
        {
            if (File.Exists(active))
            {
                // With a database but no program marker there is no known source program to pair
                // with a pre-update point, so the update is refused.
                throw new InvalidDataException("Az adatbázis korábbi működő programja nem igazolható. Frissítés előtt a program–adatbázis párt azonosítani kell.");
            }
            return;
        }
        string source = UtolsoProgram();
        if (source == target)
        {
            return;
        }
        // Moving to a program whose schema is lower than the recorded one is refused here; such a
        // move has to go through a stored point instead.
        if (RegibbSemajuCelProgram(source, target))
        {
            throw new InvalidDataException("A kiválasztott régi program az aktív adatbázisnál korábbi sémát kezel. A régi változathoz a megőrzött program–adatbázis párt válaszd a Visszaváltás felületen.");
        }

        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        string sourceHash = AktivHash();
        string restorePoint = KeszitPont(active, source, "Programfrissítés előtt");
        // A change between the handle being opened and the point being finished would make the
        // point describe a different database from the one being updated.
        if (AktivHash() != sourceHash)
        {
            throw new InvalidDataException("A frissítés előtti adatbázis megváltozott.");
        }
        // CelHash is left unset here; RogzitFrissitesCelAdatbazist or BefejezProgramFrissitest
        // fills it once the database to be used by the target is known.
        IrFrissitest(new VisszavaltasiFrissitesAllapot
        {
            Allapot = "elokeszitve",
            ForrasPont = restorePoint,
            ForrasProgram = source,
            CelProgram = target,
            ForrasHash = sourceHash
        });
    }

    /// <summary>
    /// Writes go through VisszavaltasiEredetIgazolas under the key "frissites", the same key
    /// OlvasFrissitest uses when reading.
    /// </summary>
    private void IrFrissitest(VisszavaltasiFrissitesAllapot state) =>
        VisszavaltasiEredetIgazolas.Ir(root, FrissitesJelzo, "frissites", state);

    /// <summary>
    /// Any journal it returns has format 1, one of the two known states, source fields that match
    /// its source point, and a target program that still verifies; anything else throws.
    /// </summary>
    private VisszavaltasiFrissitesAllapot OlvasFrissitest()
    {
        VisszavaltasiFrissitesAllapot state =
            VisszavaltasiEredetIgazolas.Olvas<VisszavaltasiFrissitesAllapot>(
                root, FrissitesJelzo, "frissites");
        if (state.Formatum != 1 ||
            state.Allapot != "elokeszitve" && state.Allapot != "befejezve")
        {
            throw new InvalidDataException("Ismeretlen programfrissítési napló.");
        }
        // These calls are made only for their validation; the returned values are discarded.
        VisszavaltasiFajlok.Azonosito(state.ForrasHash);
        VisszavaltasiFajlok.Azonosito(state.CelProgram);
        if (state.CelHash is not null)
        {
            VisszavaltasiFajlok.Azonosito(state.CelHash);
        }
        VisszavaltasiPont point = EllenorizPont(state.ForrasPont);
        if (point.ProgramId != state.ForrasProgram || point.AdatbazisHash != state.ForrasHash)
        {
            throw new InvalidDataException("A frissítés előtti program–adatbázis pár nem igazolható.");
        }
        programs.Ellenoriz(state.CelProgram);
        return state;
    }

    /// <summary>
    /// Recovery order: first a rollback that superseded the update, then an update whose database
    /// was never replaced, and finally an update whose target database is on disk. Any other hash
    /// throws and leaves the journal in place.
    /// </summary>
    internal void HelyreallitProgramFrissitest()
    {
        if (!File.Exists(FrissitesJelzo))
        {
            return;
        }
        VisszavaltasiFrissitesAllapot state = OlvasFrissitest();
        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        string activeHash = AktivHash();
        // This runs first because a later rollback can leave the journal behind while the active
        // database already matches neither ForrasHash nor CelHash.
        if (KezelVisszavaltassalLevaltottFrissitest(state, activeHash))
        {
            return;
        }
        // The database is still the source one, so the update never took effect and the source
        // program is recorded again.
        if (state.Allapot == "elokeszitve" && activeHash == state.ForrasHash)
        {
            if (LezarFelNemHasznaltRegiProgramFrissitest(state))
            {
                return;
            }
            // The journal is kept in this branch, so a later ElokeszitProgramFrissitest for the
            // same target can carry on from it.
            VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, state.ForrasProgram);
            return;
        }
        // CelHash exists only after RogzitFrissitesCelAdatbazist or BefejezProgramFrissitest has
        // run, so a journal that was merely prepared, whose database is no longer the source one,
        // cannot be attributed and throws.
        if (state.CelHash is null || activeHash != state.CelHash)
        {
            throw new InvalidDataException("A félbeszakadt programfrissítés adatbázisa nem azonosítható; váltás és normál betöltés tiltva.");
        }
        // The target program must accept the database before it becomes the recorded owner and the
        // journal is deleted.
        EllenorizAdatbazisStrukturat(
            active, state.CelProgram, programs.Ellenoriz(state.CelProgram));
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, state.CelProgram);
        File.Delete(FrissitesJelzo);
    }

    /// <summary>
    /// Both ids pass through Ellenoriz, so an unknown package throws instead of comparing as false.
    /// </summary>
    private bool RegibbSemajuCelProgram(string source, string target) =>
        programs.Ellenoriz(target).Sema < programs.Ellenoriz(source).Sema;

    /// <summary>
    /// Closes a journal for a move to an older-schema program that never touched the database. This
    /// applies only when no target hash or rollback link is recorded, no other marker exists, and
    /// the source program has its own checker. The source then stays recorded.
    /// </summary>
    private bool LezarFelNemHasznaltRegiProgramFrissitest(
        VisszavaltasiFrissitesAllapot state)
    {
        if (state.CelHash is not null || state.VisszavaltasPont is not null ||
            state.VisszavaltasForrasPont is not null)
        {
            return false;
        }
        foreach (string blocker in new[] { MigracioJelzo, KeresJelzo, AktivJelzo })
        {
            if (File.Exists(blocker) || Directory.Exists(blocker))
            {
                return false;
            }
        }
        if (!RegibbSemajuCelProgram(state.ForrasProgram, state.CelProgram))
        {
            return false;
        }
        VisszavaltasiProgram source = programs.Ellenoriz(state.ForrasProgram);
        if (!source.InditasiEllenorzes)
        {
            return false;
        }
        // The source program must still accept the active database before it is re-recorded and
        // the journal removed.
        EllenorizAdatbazisStrukturat(active, state.ForrasProgram, source);
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, state.ForrasProgram);
        File.Delete(FrissitesJelzo);
        return true;
    }

    /// <summary>
    /// Links a pending update journal to the rollback that is about to replace it, storing the
    /// selected and the preserved point. Without a journal it does nothing; otherwise the journal
    /// must be "elokeszitve" and describe the same pair as previousPoint.
    /// </summary>
    private void RogzitVisszavaltasSzandekat(
        string selectedPoint, string previousPoint)
    {
        if (!File.Exists(FrissitesJelzo))
        {
            return;
        }
        VisszavaltasiFrissitesAllapot state = OlvasFrissitest();
        VisszavaltasiPont previous = EllenorizPont(previousPoint);
        if (state.Allapot != "elokeszitve" ||
            previous.AdatbazisHash != state.ForrasHash ||
            previous.ProgramId != state.ForrasProgram)
        {
            throw new InvalidDataException("A visszaváltás nem az előkészített frissítés forrásállapotát váltja le.");
        }
        // The selected point is verified only so that an invalid id throws before the journal is
        // rewritten.
        EllenorizPont(selectedPoint);
        state.VisszavaltasPont = selectedPoint;
        state.VisszavaltasForrasPont = previousPoint;
        IrFrissitest(state);
    }

    /// <summary>
    /// Returns true only after it has finished the rollback and deleted the journal. Returns false
    /// when no activation marker exists, when the two markers are not linked, or when the rollback
    /// was prepared but the database was not yet swapped.
    /// </summary>
    private bool KezelVisszavaltassalLevaltottFrissitest(
        VisszavaltasiFrissitesAllapot state, string activeHash)
    {
        // Frissítés → visszaváltás megszakadhat az aktív naplóírás és a
        // frissítési napló törlése között is. A naplók ekkor keresztben
        // igazolják az eredeti frissítést.
        if (!File.Exists(AktivJelzo))
        {
            return false;
        }
        VisszavaltasiAktivalas activation =
            VisszavaltasiFajlok.Olvas<VisszavaltasiAktivalas>(AktivJelzo);
        // The two markers are linked if the journal holds the same point pair as the activation,
        // or if the activation stored the hash of this exact journal file; Visszaallit sets up
        // both links.
        bool fresh = state.VisszavaltasPont is not null &&
                     state.VisszavaltasForrasPont is not null &&
                     state.VisszavaltasPont == activation.Pont &&
                     state.VisszavaltasForrasPont == activation.ElozoPont;
        bool recovered = activation.ElozoFrissitesHash is not null &&
                         activation.ElozoFrissitesHash ==
                             VisszavaltasiFajlok.Hash(FrissitesJelzo);
        if (!fresh && !recovered)
        {
            return false;
        }
        if (activation.Allapot != "aktiv" && activation.Allapot != "elokeszitve")
        {
            throw new InvalidDataException("Ismeretlen összekapcsolt visszaváltási állapot.");
        }
        VisszavaltasiPont previous = EllenorizPont(activation.ElozoPont);
        VisszavaltasiPont selected = EllenorizPont(activation.Pont);
        if (previous.AdatbazisHash != state.ForrasHash ||
            previous.ProgramId != state.ForrasProgram)
        {
            throw new InvalidDataException("A programfrissítés és visszaváltás forrásállapota ellentmond.");
        }
        // The rollback was prepared but the database is not the selected point yet, so normal
        // journal recovery continues.
        if (activation.Allapot == "elokeszitve" && activeHash != selected.AdatbazisHash)
        {
            return false;
        }
        EllenorizAdatbazisStrukturat(
            active, selected.ProgramId, programs.Ellenoriz(selected.ProgramId));
        // OlvasAktivProgramot completes the activation, promoting "elokeszitve" to "aktiv" and
        // recording the point's program, before the journal is deleted.
        OlvasAktivProgramot();
        File.Delete(FrissitesJelzo);
        return true;
    }

    /// <summary>
    /// Called by ElokeszitMigraciot before the migration marker is written, while the active
    /// database still has the source hash; it stores the migrated database's hash as the journal's
    /// CelHash. Without a journal it does nothing.
    /// </summary>
    private void RogzitFrissitesCelAdatbazist(
        string targetProgram, string targetDatabase)
    {
        if (!File.Exists(FrissitesJelzo))
        {
            return;
        }
        VisszavaltasiFrissitesAllapot state = OlvasFrissitest();
        if (state.Allapot != "elokeszitve" || state.CelProgram != targetProgram ||
            AktivHash() != state.ForrasHash)
        {
            throw new InvalidDataException("A programfrissítés és az adatbáziscsere naplója nem tartozik össze.");
        }
        state.CelHash = VisszavaltasiFajlok.Hash(targetDatabase);
        IrFrissitest(state);
    }

    /// <summary>
    /// The target program must accept the active database first. A journal is then marked
    /// "befejezve" with the current hash before the program marker is written, so an interruption
    /// in between lets HelyreallitProgramFrissitest finish through its CelHash branch.
    /// </summary>
    internal void BefejezProgramFrissitest(string target)
    {
        VisszavaltasiProgram program = programs.Ellenoriz(target);
        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        EllenorizAdatbazisStrukturat(active, target, program);
        if (File.Exists(FrissitesJelzo))
        {
            VisszavaltasiFrissitesAllapot state = OlvasFrissitest();
            string activeHash = AktivHash();
            // The && binds tighter than ||: it throws when the target differs, or when the hash
            // matches neither the unchanged source nor the recorded target database.
            if (state.CelProgram != target ||
                activeHash != state.ForrasHash && activeHash != state.CelHash)
            {
                throw new InvalidDataException("A betöltött adatbázis nem az előkészített frissítés eredménye.");
            }
            state.Allapot = "befejezve";
            state.CelHash = activeHash;
            IrFrissitest(state);
        }
        else if (File.Exists(ProgramJelzo) && UtolsoProgram() != target)
        {
            // Without a journal, recording a program other than the current one would skip the
            // pre-update point, so it is refused.
            throw new InvalidDataException("Hiányzik az előző működő program–adatbázis pár frissítés előtti megőrzése.");
        }
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, target);
        if (File.Exists(FrissitesJelzo))
        {
            File.Delete(FrissitesJelzo);
        }
    }

    /// <summary>
    /// Returns false, without touching anything, if any marker exists or the recorded program
    /// differs. Otherwise it runs the caller's integrity check on the active database while holding
    /// the handle and returns true; exceptions from the callback propagate.
    /// </summary>
    internal bool EllenorizValtozatlanProgramInditasat(
        string target, Action<string> sajatSertetlensegEllenorzes)
    {
        ArgumentNullException.ThrowIfNull(sajatSertetlensegEllenorzes);
        target = VisszavaltasiFajlok.Azonosito(target);
        foreach (string path in new[] { FrissitesJelzo, MigracioJelzo, KeresJelzo, AktivJelzo })
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                return false;
            }
        }
        if (!File.Exists(ProgramJelzo) || UtolsoProgram() != target)
        {
            return false;
        }
        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        sajatSertetlensegEllenorzes(active);
        return true;
    }

    internal string AktivAdatbazisUt => active;
    private string PontRoot => Path.Combine(root, "Pontok");
    /// <summary>
    /// The id passes through Azonosito before it becomes part of a path.
    /// </summary>
    internal string PontMappa(string id) => Path.Combine(PontRoot, VisszavaltasiFajlok.Azonosito(id));
    private string ProgramJelzo => Path.Combine(root, "utolso-program.json");
    private string AktivJelzo => Path.Combine(root, "aktiv.json");
    private string MigracioJelzo => Path.Combine(root, "migracio.json");
    private string KeresJelzo => Path.Combine(root, "keres.json");

    /// <summary>
    /// The default swap is File.Replace with ignoreMetadataErrors set to true.
    /// </summary>
    internal VisszavaltasiPontTarolo(string root, string active, bool user)
        : this(root, active, user, (source, target, backup) =>
            File.Replace(source, target, backup, true)) { }

    /// <summary>
    /// Replaced by each completed Listaz call with the messages of the folders that failed
    /// verification.
    /// </summary>
    internal IReadOnlyList<string> ListazasiHibak { get; private set; } = [];

    internal VisszavaltasiPontTarolo(string root, string active, bool user, Action<string,string,string> replace)
    {
        this.replace = replace ?? throw new ArgumentNullException(nameof(replace));
        // Both paths are stored in full form, because EllenorizPont compares a point's AktivUt
        // against this value as a string, ignoring case.
        this.root = Path.GetFullPath(root);
        this.active = Path.GetFullPath(active);
        VisszavaltasiFajlok.EllenorizUtat(this.root);
        VisszavaltasiFajlok.EllenorizUtat(this.active);
        // Program packages live in the "Programok" folder under root.
        programs = new ProgramCsomagTarolo(Path.Combine(this.root, "Programok"), user, null);
    }

    internal static VisszavaltasiPontTarolo Aktualis() =>
        new(Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt, "Visszavaltas"),
            LeltarKozosUtvonalak.AktivAdatbazisUt,
            LeltarProgramValtozatKezelo.Felhasznaloi);

    /// <summary>
    /// Stores the package and records it as the last program without checking it against the
    /// database.
    /// </summary>
    internal string RegisztralProgramot(string exe)
    {
        string id = programs.Megoriz(exe);
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, id);
        return id;
    }

    internal VisszavaltasiProgramProba EllenorizFuttathatosagot(
        string programId, string database) =>
        VisszavaltasiProgramIndito.Proba(programs, programId, database);

    internal string KeszitProgramMasolatot(string exe) =>
        programs.Megoriz(exe);

    /// <summary>
    /// Returns false if a program is already recorded or no database exists. The candidate is
    /// verified before the database check, so an invalid id throws even when there is no database.
    /// </summary>
    internal bool RegisztralKompatibilisKorabbiProgramot(string programId)
    {
        if (File.Exists(ProgramJelzo))
        {
            return false;
        }
        VisszavaltasiProgram candidate = programs.Ellenoriz(programId);
        if (!File.Exists(active))
        {
            return false;
        }
        EllenorizAdatbazisStrukturat(active, programId, candidate);
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, programId);
        return true;
    }

    /// <summary>
    /// The package stays locked while the shortcut is written and the general controller selection
    /// is updated.
    /// </summary>
    internal void KeszitInditoParancsikont(string programId)
    {
        using ProgramCsomagZar owned = programs.Zar(programId);
        IrParancsikont(owned, "LELTÁR visszaváltás.lnk");
        MegorizAltalanosVezerlot(programId, owned);
    }

    /// <summary>
    /// Uses late-bound WScript.Shell COM calls: CreateShortcut returns an object for the .lnk path,
    /// and it is saved only when one of the four properties differs. Both COM objects are released
    /// in finally, even when a call throws.
    /// </summary>
    private void IrParancsikont(ProgramCsomagZar package, string fileName)
    {
        string exe = package.Exe;
        VisszavaltasiFajlok.EllenorizUtat(root);
        Directory.CreateDirectory(root);
        object? shell = null, shortcut = null;
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell", true)!;
            shell = Activator.CreateInstance(shellType)!;
            shortcut = shellType.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell,
                [Path.Combine(root, fileName)])!;
            Type link = shortcut.GetType();
            string Read(string name) => (string)link.InvokeMember(name,
                BindingFlags.GetProperty, null, shortcut, null)!;
            // The target path and working directory are compared ignoring case, while the
            // arguments and description must match exactly.
            if (string.Equals(Read("TargetPath"), exe, StringComparison.OrdinalIgnoreCase) &&
                Read("Arguments") == "--visszavaltas" &&
                string.Equals(Read("WorkingDirectory"),
                    Path.GetDirectoryName(exe), StringComparison.OrdinalIgnoreCase) &&
                Read("Description") == "Megőrzött LELTÁR program és adatbázis visszaváltása")
            {
                return;
            }
            link.InvokeMember("TargetPath", BindingFlags.SetProperty, null,
                shortcut, [exe]);
            link.InvokeMember("Arguments", BindingFlags.SetProperty, null,
                shortcut, ["--visszavaltas"]);
            link.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null,
                shortcut, [Path.GetDirectoryName(exe)!]);
            link.InvokeMember("Description", BindingFlags.SetProperty, null,
                shortcut, ["Megőrzött LELTÁR program és adatbázis visszaváltása"]);
            link.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            if (shortcut is not null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }
            if (shell is not null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Settles any pending migration first. Both databases are held while each is checked with its
    /// own program and the update journal receives the target hash. The migration marker written
    /// last records both programs and hashes so that HelyreallitMigraciot can tell which database
    /// ended up active.
    /// </summary>
    internal void ElokeszitMigraciot(string targetProgram, string targetDatabase)
    {
        HelyreallitMigraciot();
        string source = UtolsoProgram();
        VisszavaltasiProgram target = programs.Ellenoriz(targetProgram);
        EllenorizOldalfajlokat(targetDatabase);
        using FileStream activeExclusive = VisszavaltasiFajlok.NyitCserehez(active);
        using FileStream targetExclusive = VisszavaltasiFajlok.Nyit(targetDatabase);
        // The recorded source program must still accept the active database; this also fails when
        // no program is recorded, through UtolsoProgram.
        EllenorizAdatbazisStrukturat(active, source, programs.Ellenoriz(source));
        EllenorizAdatbazisStrukturat(targetDatabase, targetProgram, target);
        RogzitFrissitesCelAdatbazist(targetProgram, targetDatabase);
        VisszavaltasiFajlok.IrAtomikusan(MigracioJelzo,
            new VisszavaltasiMigracioAllapot
            {
                ForrasProgram = source,
                CelProgram = targetProgram,
                ForrasHash = AktivHash(),
                CelHash = VisszavaltasiFajlok.Hash(targetDatabase)
            });
    }

    /// <summary>
    /// Chooses the owner by hash: if the active database equals CelHash the target program is
    /// recorded, if it equals ForrasHash the source program is. Any other hash throws and keeps the
    /// marker. The marker is deleted only after the chosen program has accepted the database.
    /// </summary>
    internal void HelyreallitMigraciot()
    {
        if (!File.Exists(MigracioJelzo))
        {
            return;
        }
        VisszavaltasiMigracioAllapot state =
            VisszavaltasiFajlok.Olvas<VisszavaltasiMigracioAllapot>(MigracioJelzo);
        EllenorizOldalfajlokat(active);
        using FileStream exclusive = VisszavaltasiFajlok.NyitCserehez(active);
        string activeHash = AktivHash();
        string? owner = activeHash == state.CelHash ? state.CelProgram
            : activeHash == state.ForrasHash ? state.ForrasProgram : null;
        if (owner is null)
        {
            throw new InvalidDataException("A félbeszakadt migráció adatbázisa nem azonosítható; a programválasztás és a mentések megmaradnak.");
        }
        VisszavaltasiProgram program = programs.Ellenoriz(owner);
        EllenorizAdatbazisStrukturat(active, owner, program);
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, owner);
        File.Delete(MigracioJelzo);
    }

    /// <summary>
    /// Settles an interrupted migration before reading, so the returned id belongs to whichever
    /// database is actually active.
    /// </summary>
    internal string UtolsoProgram()
    {
        HelyreallitMigraciot();
        if (!File.Exists(ProgramJelzo))
        {
            throw new InvalidDataException("Hiányzik a korábban használt program ellenőrzött csomagja. A Visszaváltás felületen válaszd ki a mentést és a hozzá tartozó régi programot.");
        }
        string id = VisszavaltasiFajlok.Olvas<string>(ProgramJelzo);
        programs.Ellenoriz(id);
        return id;
    }

    /// <summary>
    /// Builds the point in a ".keszul-" staging folder and renames it to the manifest hash only
    /// when complete. The finally block removes the staging folder after a failure; after a
    /// successful move the staging name no longer exists. Returns the new point id.
    /// </summary>
    internal string KeszitPont(string database, string programId, string reason)
    {
        VisszavaltasiProgram programProof = programs.Ellenoriz(programId);
        EllenorizOldalfajlokat(database);
        VisszavaltasiEredetIgazolas.BiztositGyoker(root);
        Directory.CreateDirectory(PontRoot);
        string stage = Path.Combine(PontRoot, ".keszul-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            string copy = Path.Combine(stage, "adatbazis.db");
            // Egyetlen zárt forrásból készít másolatot és számol hasht.
            string expectedHash;
            using (FileStream source = VisszavaltasiFajlok.Nyit(database))
            {
                // Hashing reads the stream to its end, so the position is reset before the copy,
                // which then comes from the same open handle.
                expectedHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source));
                source.Position = 0;
                using FileStream target = new(copy, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                source.CopyTo(target);
                target.Flush(true);
            }
            // Re-hashing the flushed copy proves the copy on disk matches what was hashed from the
            // source.
            if (VisszavaltasiFajlok.Hash(copy) != expectedHash)
            {
                throw new InvalidDataException("A mentett adatbázis nem az eredeti fájl pontos másolata.");
            }
            // The copy, not the live file, is checked, so the point is known to be usable by its
            // program.
            EllenorizAdatbazisStrukturat(copy, programId, programProof);
            int schema = programProof.Sema;
            var point = new VisszavaltasiPont
            {
                Formatum = 1,
                EredetProtokoll = 1,
                AktivUt = active,
                ProgramId = programId,
                Sema = schema,
                AdatbazisHash = VisszavaltasiFajlok.Hash(copy),
                Idopont = DateTimeOffset.UtcNow,
                Ok = reason ?? ""
            };
            // The id is computed from the manifest before it is written; EllenorizPont later
            // requires the written pont.json to hash to this same id.
            string pointHash = VisszavaltasiFajlok.ManifestHash(point);
            VisszavaltasiFajlok.IrAtomikusan(Path.Combine(stage, "pont.json"), point);
            VisszavaltasiEredetIgazolas.RogzitPontot(root, stage, pointHash);
            // The folder takes the manifest hash as its name, which is what EllenorizPont and
            // PontMappa resolve an id to.
            Directory.Move(stage, Path.Combine(PontRoot, pointHash));
            return pointHash;
        }
        finally
        {
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, true);
            }
        }
    }

    /// <summary>
    /// Both files are held while the backup is compared with the active database and the recorded
    /// program is tried on the backup. The point is then made from the active database.
    /// </summary>
    internal string KeszitMigracioElottiPont(string checkedBackup)
    {
        EllenorizOldalfajlokat(active);
        EllenorizOldalfajlokat(checkedBackup);
        using FileStream exclusive = VisszavaltasiFajlok.Nyit(active);
        using FileStream backup = VisszavaltasiFajlok.Nyit(checkedBackup);
        if (!VisszavaltasiSqliteMasolat.Azonos(active, checkedBackup, root))
        {
            throw new InvalidDataException("A migráció előtti mentés nem az aktív adatbázis változatlan tartalma.");
        }
        string program = UtolsoProgram();
        EllenorizFuttathatosagot(program, checkedBackup);
        return KeszitPont(active, program, "Sémaváltás előtt");
    }

    /// <summary>
    /// Checks the manifest format, that pont.json hashes to the id, and that the point belongs to
    /// this active path. It then checks provenance, the package, the database hash and the schema.
    /// Id and Verzio are filled in on the returned object rather than read from the file.
    /// </summary>
    internal VisszavaltasiPont EllenorizPont(string id)
    {
        string dir = Path.Combine(PontRoot, VisszavaltasiFajlok.Azonosito(id));
        VisszavaltasiPont point = VisszavaltasiFajlok.Olvas<VisszavaltasiPont>(Path.Combine(dir, "pont.json"));
        if (point.Formatum != 1 || VisszavaltasiFajlok.Hash(Path.Combine(dir, "pont.json")) != id ||
            !string.Equals(point.AktivUt, active, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A visszaváltási pont másik adatbázishoz tartozik vagy megváltozott.");
        }
        VisszavaltasiEredetIgazolas.EllenorizPontot(root, dir, id,
            point.EredetProtokoll);
        VisszavaltasiProgram program = programs.Ellenoriz(point.ProgramId);
        string database = Path.Combine(dir, "adatbazis.db");
        EllenorizOldalfajlokat(database);
        if (VisszavaltasiFajlok.Hash(database) != point.AdatbazisHash || program.Sema != point.Sema)
        {
            throw new InvalidDataException("A visszaváltási adatbázis vagy a program sémája megváltozott.");
        }
        // Points written by KeszitPont carry protocol 1 and had their copy checked when created;
        // only protocol 0 points are structurally checked again here.
        if (point.EredetProtokoll == 0)
        {
            EllenorizAdatbazisStrukturat(database, point.ProgramId, program);
        }
        point.Id = id;
        point.Verzio = program.Verzio;
        return point;
    }

    /// <summary>
    /// The database is held while it is checked. A program without its own checker goes through
    /// VisszavaltasiRegiKompatibilitas; otherwise the probe must report that it actually ran.
    /// </summary>
    private void EllenorizAdatbazisStrukturat(
        string database, string programId, VisszavaltasiProgram program)
    {
        EllenorizOldalfajlokat(database);
        using FileStream lease = VisszavaltasiFajlok.Nyit(database);
        if (!program.InditasiEllenorzes)
        {
            VisszavaltasiRegiKompatibilitas.Ellenoriz(database, program);
            return;
        }
        if (!EllenorizFuttathatosagot(programId, database).Vegrehajtva)
        {
            throw new InvalidDataException("A saját adatbázis-ellenőrző nem futott le.");
        }
    }

    internal IReadOnlyList<VisszavaltasiPont> Listaz()
    {
        var result = new List<VisszavaltasiPont>();
        var errors = new List<string>();
        if (Directory.Exists(PontRoot))
        {
            // Staging folders starting with a dot are skipped rather than reported as errors.
            foreach (string dir in Directory.EnumerateDirectories(PontRoot)
                .Where(path => !Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal)))
            {
                try
                {
                    result.Add(EllenorizPont(Path.GetFileName(dir)));
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
                {
                    errors.Add(Path.GetFileName(dir) + ": " + ex.Message);
                }
            }
        }
        ListazasiHibak = errors;
        // Newest points come first, by their recorded Idopont.
        return result.OrderByDescending(p => p.Idopont).ToArray();
    }

    /// <summary>
    /// A leftover -wal, -shm or -journal file means the database may have content outside the main
    /// file, so its hash and copy would not represent it.
    /// </summary>
    internal static void EllenorizOldalfajlokat(string database)
    {
        foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
        {
            if (File.Exists(database + suffix))
            {
                throw new InvalidDataException("SQLite-oldalfájl található az adatbázis mellett. Aktív vagy félbeszakadt külső kapcsolat állapotából nem végzünk visszaváltást: " + database + suffix);
            }
        }
    }

    internal string AktivHash()
    {
        EllenorizOldalfajlokat(active);
        return VisszavaltasiFajlok.Hash(active);
    }

    /// <summary>
    /// Order matters: the current state is preserved as a point, the update journal is linked, the
    /// backup is copied to a temp file and tested, and an "elokeszitve" marker is written. Only
    /// then is the database swapped under an exclusive handle, after which the program marker and
    /// an "aktiv" marker are written. Returns the restored program's exe path.
    /// </summary>
    internal string Visszaallit(string id, string expectedHash)
    {
        HelyreallitMigraciot();
        HelyreallitProgramFrissitest();
        VisszavaltasiPont point = EllenorizPont(id);
        // An empty expected hash is refused outright, so the caller must have seen a hash to
        // approve.
        if (string.IsNullOrEmpty(expectedHash) || AktivHash() != expectedHash)
        {
            throw new InvalidDataException("Az aktív adatbázis a jóváhagyás óta megváltozott; a visszaváltás nem indul el.");
        }
        string source = UtolsoProgram();
        string? previousFrame = null;
        VisszavaltasiAktivalas? previousActivation =
            File.Exists(AktivJelzo) ? VisszavaltasiFajlok.Olvas<VisszavaltasiAktivalas>(AktivJelzo) : null;
        // This point preserves the newer state, so the rollback itself can later be undone.
        string oldFrame = KeszitPont(active, source, "Visszaváltás előtti újabb állapot");
        if (AktivHash() != expectedHash)
        {
            throw new InvalidDataException("Az aktív adatbázis mentés közben megváltozott.");
        }
        RogzitVisszavaltasSzandekat(id, oldFrame);
        // The hash of the journal as it stands after linking goes into the activation, which gives
        // KezelVisszavaltassalLevaltottFrissitest its second way to match the two markers.
        previousFrame = File.Exists(FrissitesJelzo)
            ? VisszavaltasiFajlok.Hash(FrissitesJelzo) : null;
        string backup = Path.Combine(PontRoot, id, "adatbazis.db");
        string tmp = active + ".visszavaltas-" + Guid.NewGuid().ToString("N") + ".tmp";
        string old = active + ".visszavaltas-" + Guid.NewGuid().ToString("N") + ".db";
        bool swapped = false;
        try
        {
            using (FileStream copySource = VisszavaltasiFajlok.Nyit(backup))
            using (FileStream target = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                copySource.CopyTo(target);
                target.Flush(true);
            }
            if (VisszavaltasiFajlok.Hash(tmp) != point.AdatbazisHash)
            {
                throw new InvalidDataException("A munkamásolat eltér a mentéstől.");
            }
            // The restored program must be able to run against the working copy before anything
            // replaces the active file.
            EllenorizFuttathatosagot(point.ProgramId, tmp);
            // The marker precedes the swap, so after a crash OlvasAktivProgramot can compare the
            // active hash with both points to see whether the swap happened.
            VisszavaltasiFajlok.IrAtomikusan(AktivJelzo,
                new VisszavaltasiAktivalas
                {
                    Allapot = "elokeszitve",
                    Pont = id,
                    ElozoPont = oldFrame,
                    ElozoAktivalas = previousActivation,
                    ElozoProgram = source,
                    ElozoFrissitesHash = previousFrame
                });
            VisszavaltasiFajlok.EllenorizUtat(active);
            using (FileStream exclusive = VisszavaltasiFajlok.NyitCserehez(active))
            {
                // The hash is read through the same exclusive handle that guards the swap, closing
                // the gap since the earlier checks.
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(exclusive)) != expectedHash)
                {
                    throw new InvalidDataException("Az aktív adatbázis a csere előtt megváltozott.");
                }
                // The previous database is kept under the old name so the catch block can swap it
                // back.
                replace(tmp, active, old);
                swapped = true;
            }
            if (AktivHash() != point.AdatbazisHash)
            {
                throw new InvalidDataException("A visszaállított adatbázis ellenőrzése sikertelen.");
            }
            // ExeUt runs before the markers change, so a missing executable fails while the
            // previous database can still be swapped back.
            string exe = programs.ExeUt(point.ProgramId);
            VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, point.ProgramId);
            VisszavaltasiFajlok.IrAtomikusan(AktivJelzo,
                new VisszavaltasiAktivalas
                {
                    Allapot = "aktiv",
                    Pont = id,
                    ElozoPont = oldFrame,
                    ElozoFrissitesHash = previousFrame
                });
            if (File.Exists(FrissitesJelzo))
            {
                File.Delete(FrissitesJelzo);
            }
            // Failure to delete the old copy is ignored, leaving the file behind.
            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return exe;
        }
        catch
        {
            // Swapping back is allowed only when the kept file is proven to be the pre-swap
            // database.
            if (File.Exists(old))
            {
                // A visszacsere célfájlja az újabb állapot. Visszacserélni csak
                // akkor szabad, ha bizonyítottan a csere előtti adatbázis.
                if (VisszavaltasiFajlok.Hash(old) != expectedHash)
                {
                    throw new InvalidDataException("A csere előtti adatbázis azonossága nem igazolható; a helyreállítási jelzőt és a mentéseket megőrizzük.");
                }
                replace(old, active, null!);
                swapped = false;
            }
            // Reached when the swap happened but no old file exists, so the database state cannot
            // be proven and the markers are left for recovery.
            if (swapped)
            {
                throw new InvalidDataException("A visszaváltás félbeszakadt; a mentett állapotok és a helyreállítási jelző megmaradtak.");
            }
            // With the database unchanged, the previous program and activation marker are restored
            // before the original exception is rethrown.
            VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, source);
            if (previousActivation is not null)
            {
                VisszavaltasiFajlok.IrAtomikusan(AktivJelzo, previousActivation);
            }
            else if (File.Exists(AktivJelzo))
            {
                File.Delete(AktivJelzo);
            }
            throw;
        }
        finally
        {
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>
    /// Returns null when no activation exists or an unswapped rollback is rolled back to no
    /// activation. A prepared activation whose database equals the selected point is promoted to
    /// "aktiv". One that equals the preserved point falls back to its previous activation, which
    /// must be a single-level "aktiv" one. Any other hash throws.
    /// </summary>
    internal string? OlvasAktivProgramot()
    {
        if (!File.Exists(AktivJelzo))
        {
            return null;
        }
        VisszavaltasiAktivalas activation = VisszavaltasiFajlok.Olvas<VisszavaltasiAktivalas>(AktivJelzo);
        VisszavaltasiPont point = EllenorizPont(activation.Pont);
        if (activation.Allapot == "elokeszitve")
        {
            string activeHash = AktivHash();
            if (activeHash == point.AdatbazisHash)
            {
                programs.ExeUt(point.ProgramId);
                VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, point.ProgramId);
                activation = new VisszavaltasiAktivalas
                {
                    Allapot = "aktiv",
                    Pont = activation.Pont,
                    ElozoPont = activation.ElozoPont,
                    ElozoFrissitesHash = activation.ElozoFrissitesHash
                };
                VisszavaltasiFajlok.IrAtomikusan(AktivJelzo, activation);
            }
            else if (activeHash == EllenorizPont(activation.ElozoPont).AdatbazisHash)
            {
                VisszavaltasiAktivalas? previous = activation.ElozoAktivalas;
                // A prepared activation written by Visszaallit carries ElozoProgram; when it is
                // missing, the preserved point's program is used.
                string previousProgram = activation.ElozoProgram
                    ?? EllenorizPont(activation.ElozoPont).ProgramId;
                programs.Ellenoriz(previousProgram);
                if (previous is not null)
                {
                    // Több lépcsős visszaváltás félbeszakadása esetén a megőrzött
                    // előzmény adja a visszautat.
                    if (previous.Allapot != "aktiv" || previous.ElozoAktivalas is not null ||
                        EllenorizPont(previous.Pont).ProgramId != previousProgram)
                    {
                        throw new InvalidDataException("A visszaváltás előtti programválasztás nem igazolható.");
                    }
                    VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, previousProgram);
                    VisszavaltasiFajlok.IrAtomikusan(AktivJelzo, previous);
                    activation = previous;
                    point = EllenorizPont(previous.Pont);
                }
                else
                {
                    VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, previousProgram);
                    File.Delete(AktivJelzo);
                    return null;
                }
            }
            else
            {
                throw new InvalidDataException("A félbeszakadt visszaváltás állapota nem igazolható. Az adatbázist nem módosítjuk.");
            }
        }
        // Reached either for an activation that was already active or for the one just promoted or
        // restored.
        if (activation.Allapot != "aktiv")
        {
            throw new InvalidDataException("Ismeretlen visszaváltási állapot.");
        }
        string exe = programs.ExeUt(point.ProgramId);
        VisszavaltasiFajlok.IrAtomikusan(ProgramJelzo, point.ProgramId);
        return exe;
    }

    /// <summary>
    /// Returns true when a rollback is active and the current exe is a different package from the
    /// rolled-back one. Storing the current exe as a package copy is a side effect of the
    /// comparison.
    /// </summary>
    internal bool UjProgramHasznalataJovahagyastIgenyel(string currentExe)
    {
        if (!File.Exists(AktivJelzo))
        {
            return false;
        }
        VisszavaltasiAktivalas activation =
            VisszavaltasiFajlok.Olvas<VisszavaltasiAktivalas>(AktivJelzo);
        if (activation.Allapot != "aktiv")
        {
            throw new InvalidDataException("A korábbi visszaváltást előbb helyre kell állítani.");
        }
        VisszavaltasiPont point = EllenorizPont(activation.Pont);
        return KeszitProgramMasolatot(currentExe) != point.ProgramId;
    }

    /// <summary>
    /// The database must match the approved hash both before and after the state is preserved; only
    /// then is the activation removed, ending the rollback's hold on the program choice.
    /// </summary>
    internal void FolytatAktualisProgrammal(string expectedHash)
    {
        if (AktivHash() != expectedHash)
        {
            throw new InvalidDataException("Az adatbázis a programválasztás jóváhagyása óta megváltozott.");
        }
        KeszitPont(active, UtolsoProgram(), "Újabb program használata előtt");
        if (AktivHash() != expectedHash)
        {
            throw new InvalidDataException("Az adatbázis az előkészítés alatt megváltozott.");
        }
        if (File.Exists(AktivJelzo))
        {
            File.Delete(AktivJelzo);
        }
    }

    /// <summary>
    /// The request expires five minutes after it is written.
    /// </summary>
    internal void KerVisszavaltast(string point, string expectedHash)
    {
        EllenorizPont(point);
        if (AktivHash() != expectedHash)
        {
            throw new InvalidDataException("A jóváhagyás óta megváltozott az adatbázis.");
        }
        VisszavaltasiFajlok.IrAtomikusan(KeresJelzo,
            new VisszavaltasiKeres { Pont = point, ElvartHash = expectedHash, Lejarat = DateTimeOffset.UtcNow.AddMinutes(5) });
    }

    internal void TorolKerest()
    {
        if (File.Exists(KeresJelzo))
        {
            File.Delete(KeresJelzo);
        }
    }

    /// <summary>
    /// The request is deleted before it is checked, so an expired or failing request is never
    /// retried. An expiry in the past, or more than six minutes ahead, is refused; for example, a
    /// request with an expiry four minutes ahead runs, and one that expired a minute ago throws.
    /// </summary>
    internal string? VegrehajtFuggoKerest()
    {
        if (!File.Exists(KeresJelzo))
        {
            return null;
        }
        VisszavaltasiKeres request = VisszavaltasiFajlok.Olvas<VisszavaltasiKeres>(KeresJelzo);
        TorolKerest();
        if (request.Lejarat < DateTimeOffset.UtcNow ||
            request.Lejarat > DateTimeOffset.UtcNow.AddMinutes(6))
        {
            throw new InvalidDataException("A visszaváltás jóváhagyása lejárt.");
        }
        return Visszaallit(request.Pont, request.ElvartHash);
    }

    /// <summary>
    /// The controller file sits beside the root folder as "&lt;root&gt;.vezerlo.json". An existing
    /// selection must have protocol 2 and a parsable version, and it is replaced only by a
    /// protocol-2 package with a higher version. With no selection, a protocol-2 package is taken.
    /// The file is rewritten only when the choice changes, and the shortcut then points to the
    /// selected package.
    /// </summary>
    private void MegorizAltalanosVezerlot(
        string candidate, ProgramCsomagZar offeredPackage)
    {
        string controller = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar) + ".vezerlo.json";
        string? selected = File.Exists(controller)
            ? VisszavaltasiEredetIgazolas.Olvas<string>(root, controller, "vezerlo") : null;
        string? oldSelected = selected;
        VisszavaltasiProgram offered = offeredPackage.Model;
        using ProgramCsomagZar? existing = selected is not null && selected != candidate
            ? programs.Zar(selected) : null;
        if (selected is not null)
        {
            // When the stored selection already equals the candidate, no second lock is taken and
            // the offered model is compared with itself, so the version check leaves the selection
            // unchanged.
            VisszavaltasiProgram old = existing?.Model ?? offered;
            if (old.VezerloProtokoll != 2 ||
                !Version.TryParse(old.Verzio, out var oldVersion) ||
                !Version.TryParse(offered.Verzio, out var offeredVersion))
            {
                throw new InvalidDataException("A megőrzött általános visszaváltó azonossága vagy verziója nem igazolható.");
            }
            if (offered.VezerloProtokoll == 2 && offeredVersion > oldVersion)
            {
                selected = candidate;
            }
        }
        else if (offered.VezerloProtokoll == 2)
        {
            selected = candidate;
        }
        // No selection and an offered package without protocol 2 means no controller shortcut is
        // written.
        if (selected is null) return;
        if (selected != oldSelected)
        {
            VisszavaltasiEredetIgazolas.Ir(root, controller, "vezerlo", selected);
        }
        IrParancsikont(selected == candidate ? offeredPackage : existing!,
            "LELTÁR megőrzött állapotok.lnk");
    }
}
