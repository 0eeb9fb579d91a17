/*
 * Stores shared company records in one SQLite file per machine, plus bindings that tie a LELTÁR
 * key to one company with locked and pending flags. Each public operation opens its own connection
 * through Megnyit, which re-checks the path and verifies the application id, schema version and
 * environment tag first. Each write runs in a single transaction. Company writes go through Ir,
 * which keeps the tax base unique, refuses changes while a binding is pending, and only updates
 * the row whose revision the caller read. The invoice flow is: ValasztLeltar or MentLeltar binds a
 * company, KezdSzamlat marks the binding pending, and EgyeztetLeltart clears the pending flag and
 * may lock the binding.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>Gép-szintű, együttműködés által kezelt SQLite-cégtár pathkorlátokkal és tranzakciókkal.</summary>
public sealed class KozosCegAdattar {
    const int Alkalmazas = 1111704391;
    readonly string ut;
    /// <summary>
    /// Set to "TESZT" or "ELES", stored in the meta table and compared on every open, so the
    /// developer and user stores cannot be swapped.
    /// </summary>
    readonly string kornyezet;

    /// <summary>
    /// For example, fejlesztoi=true gives LocalApplicationData\Dalvivan\Kozos_DEV\cegek.db.
    /// </summary>
    public static string AlapertelmezettUt(bool fejlesztoi)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvivan", fejlesztoi ? "Kozos_DEV" : "Kozos", "cegek.db");

    public KozosCegAdattar(string fajlUt, bool fejlesztoi) {
        ut = Path.GetFullPath(fajlUt ?? throw new ArgumentNullException(nameof(fajlUt)));
        kornyezet = fejlesztoi ? "TESZT" : "ELES";
        EllenorizUt();
        Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
        if (!File.Exists(ut)) {
            // The schema is built in a temporary file with a unique name and only then moved to
            // ut, so no process opens a half-built database.
            string ujra = ut + "." + Guid.NewGuid().ToString("N") + ".new";
            try {
                using (var c = SqliteKornyezet.LetrehozKapcsolat(ujra, SqliteOpenMode.ReadWriteCreate)) {
                    c.Open();
                    using var tx = c.BeginTransaction();
                    using var cmd = c.CreateCommand(); cmd.Transaction = tx;
                    cmd.CommandText = $$"""
                        PRAGMA application_id={{Alkalmazas}}; PRAGMA user_version=1;
                        CREATE TABLE meta(id INTEGER PRIMARY KEY CHECK(id=1), kornyezet TEXT NOT NULL);
                        CREATE TABLE cegek(id TEXT PRIMARY KEY, torzs TEXT NOT NULL UNIQUE, rev INTEGER NOT NULL CHECK(rev>0), adat BLOB NOT NULL);
                        CREATE TABLE leltar_kotes(kulcs TEXT PRIMARY KEY, ceg_id TEXT NOT NULL REFERENCES cegek(id), zarolt INTEGER NOT NULL CHECK(zarolt IN(0,1)), fuggo INTEGER NOT NULL CHECK(fuggo IN(0,1)));
                        INSERT INTO meta VALUES(1,$env);
                        """;
                    cmd.Parameters.AddWithValue("$env", kornyezet); cmd.ExecuteNonQuery(); tx.Commit();
                }
                // If another process created ut first, the move throws IOException and that error
                // is ignored, so the other process's file is used and is validated by Megnyit
                // below.
                try { File.Move(ujra, ut); } catch (IOException) when (File.Exists(ut)) { }
            } finally { if (File.Exists(ujra)) File.Delete(ujra); }
        }
        // Opening once here validates an existing or newly created file; the connection is
        // disposed when the constructor returns.
        using var kapcsolat = Megnyit();
    }

    /// <summary>
    /// Walks from the file up through each ancestor that exists and throws on any reparse point. It
    /// runs before every open, not just at construction.
    /// </summary>
    void EllenorizUt() { for (string p = ut; p != null; p = Path.GetDirectoryName(p)) if (File.Exists(p) || Directory.Exists(p)) { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Átirányított cégtár-útvonal nem használható."); } }
    SqliteConnection Megnyit() {
        EllenorizUt();
        var c = SqliteKornyezet.LetrehozKapcsolat(ut, SqliteOpenMode.ReadWrite);
        try {
            c.Open();
            using var q = c.CreateCommand();
            q.CommandText = "PRAGMA application_id";
            if (Convert.ToInt64(q.ExecuteScalar()) != Alkalmazas) throw new InvalidDataException("Idegen cégadatbázis.");
            q.CommandText = "PRAGMA user_version";
            if (Convert.ToInt64(q.ExecuteScalar()) != 1) throw new InvalidDataException("Ismeretlen cégtár-séma.");
            q.CommandText = "SELECT kornyezet FROM meta WHERE id=1";
            // A missing meta row returns null, which also fails this comparison.
            if (!Equals(q.ExecuteScalar(), kornyezet)) throw new InvalidDataException("A fejlesztői és felhasználói cégtár nem cserélhető fel.");
            // SQLite foreign keys are a per-connection setting, so they are turned on for each
            // open to enforce leltar_kotes.ceg_id.
            q.CommandText = "PRAGMA foreign_keys=ON"; q.ExecuteNonQuery();
            // The caller owns and disposes the returned connection; if any check fails, the catch
            // disposes it.
            return c;
        } catch { c.Dispose(); throw; }
    }
    /// <summary>
    /// The caller disposes the returned command. tx is null for reads that run outside a
    /// transaction.
    /// </summary>
    static SqliteCommand Q(SqliteConnection c, SqliteTransaction tx, string sql, params (string, object)[] args) {
        var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = sql;
        foreach ((string k, object v) in args) q.Parameters.AddWithValue(k, v);
        return q;
    }
    /// <summary>
    /// A matching number is reduced to its 8-digit base, e.g. "12345678-2-41" becomes "12345678".
    /// Any other text becomes "RAW:" plus the trimmed, upper-cased input, so it still acts as a
    /// unique key. Null or blank input throws.
    /// </summary>
    static string Torzs(string tax) {
        Match m = Regex.Match(tax?.Trim() ?? "", "^([0-9]{8})(?:-[1-5]-[0-9]{2})?$");
        if (string.IsNullOrWhiteSpace(tax)) throw new ArgumentException("Az adószám szükséges.");
        return m.Success ? m.Groups[1].Value : "RAW:" + tax.Trim().ToUpperInvariant();
    }
    /// <summary>
    /// The JSON blob must agree with the row's id and rev columns, so a blob stored under a
    /// different row or revision is rejected. The tax number is also validated again.
    /// </summary>
    static KozosCegAdatok Olvas(string id, long rev, byte[] bytes) {
        var a = JsonSerializer.Deserialize<KozosCegAdatok>(bytes) ?? throw new InvalidDataException("Hibás cégadat.");
        if (a.Azonosito.ToString("N") != id || a.Revizio != rev || rev <= 0 || string.IsNullOrWhiteSpace(a.Nev)) throw new InvalidDataException("Hibás cégazonosság vagy revízió.");
        Torzs(a.Adoszam); return a;
    }
    public IReadOnlyList<KozosCegAdatok> Cegek() {
        using var c = Megnyit(); using var q = Q(c, null!, "SELECT id,rev,adat FROM cegek");
        using var r = q.ExecuteReader(); var l = new List<KozosCegAdatok>();
        while (r.Read()) l.Add(Olvas(r.GetString(0), r.GetInt64(1), (byte[])r["adat"]));
        return l.OrderBy(a => a.Nev).ToArray();
    }
    /// <summary>
    /// Loads every company and filters in memory. A missing id throws instead of returning null.
    /// </summary>
    public KozosCegAdatok Ceg(Guid id) => Cegek().SingleOrDefault(a => a.Azonosito == id) ?? throw new InvalidDataException("A közös cég nem található.");
    public KozosCegAdatok AdotorzsSzerint(string adotorzs) {
        using var c = Megnyit(); using var q = Q(c, null!, "SELECT id,rev,adat FROM cegek WHERE torzs=$tax", ("$tax", Torzs(adotorzs)));
        // Returns null when no company has this tax base.
        using var r = q.ExecuteReader(); return r.Read() ? Olvas(r.GetString(0), r.GetInt64(1), (byte[])r["adat"]) : null;
    }
    public KozosCegAdatok Uj(KozosCegAdatok a) {
        using var c = Megnyit(); using var tx = c.BeginTransaction();
        // A caller without an id gets a new Guid. Revizio is forced to 0 so Ir stores revision 1.
        var uj = Ir(c, tx, a with { Azonosito = a.Azonosito == Guid.Empty ? Guid.NewGuid() : a.Azonosito, Revizio = 0 }, true);
        tx.Commit(); return uj;
    }
    /// <summary>
    /// a.Revizio must equal the stored rev, otherwise Ir's UPDATE matches no row and throws.
    /// </summary>
    public KozosCegAdatok Ment(KozosCegAdatok a) { using var c = Megnyit(); using var tx = c.BeginTransaction(); var r = Ir(c, tx, a, false); tx.Commit(); return r; }
    static KozosCegAdatok Ir(SqliteConnection c, SqliteTransaction tx, KozosCegAdatok a, bool uj) {
        ArgumentNullException.ThrowIfNull(a);
        if (a.Azonosito == Guid.Empty || string.IsNullOrWhiteSpace(a.Nev)) throw new ArgumentException("A cégnév és cégazonosító szükséges.");
        string t = Torzs(a.Adoszam);
        // The record's own id is excluded, so re-saving with an unchanged tax number passes. The
        // UNIQUE constraint on torzs backs this check.
        using (var torzsUtkozes = Q(c, tx, "SELECT COUNT(*) FROM cegek WHERE torzs=$tax AND id<>$id", ("$tax", t), ("$id", a.Azonosito.ToString("N")))) if (Convert.ToInt64(torzsUtkozes.ExecuteScalar()) != 0) throw new InvalidOperationException("Ezzel az adótörzsszámmal már van cég a közös cégtárban.");
        // A binding in pending state freezes its company until EgyeztetLeltart clears the flag.
        using (var k = Q(c, tx, "SELECT COUNT(*) FROM leltar_kotes WHERE ceg_id=$id AND fuggo=1", ("$id", a.Azonosito.ToString("N")))) if (Convert.ToInt64(k.ExecuteScalar()) != 0) throw new InvalidOperationException("Folyamatban lévő vagy bizonytalan számlamentés alatt a cégadatok nem módosíthatók.");
        // For example, a stored rev of 3 saved with a.Revizio=3 is written as 4, and the UPDATE
        // matches rev=3. checked throws on overflow.
        KozosCegAdatok e = a with { Nev = a.Nev.Trim(), Adoszam = a.Adoszam.Trim(), Revizio = uj ? 1 : checked(a.Revizio + 1) };
        // The UPDATE also requires torzs=$tax, so changing a company's tax base matches no row and
        // fails instead of changing its identity.
        using var q = Q(c, tx, uj ? "INSERT INTO cegek(id,torzs,rev,adat) VALUES($id,$tax,$next,$data)" : "UPDATE cegek SET rev=$next,adat=$data WHERE id=$id AND rev=$old AND torzs=$tax", ("$id", a.Azonosito.ToString("N")), ("$tax", t), ("$next", e.Revizio), ("$old", a.Revizio), ("$data", JsonSerializer.SerializeToUtf8Bytes(e)));
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("A cégadat megváltozott vagy másik vállalkozáshoz tartozik. Töltsd újra, illetve válassz másik céget.");
        return e;
    }
    public LeltarCegKotes Kotes(string kulcs) { using var c = Megnyit(); return Kotes(c, null!, kulcs); }
    /// <summary>
    /// Returns null when the key has no binding. ceg_id is stored in Guid "N" format.
    /// </summary>
    static LeltarCegKotes Kotes(SqliteConnection c, SqliteTransaction tx, string kulcs) {
        using var q = Q(c, tx, "SELECT ceg_id,zarolt,fuggo FROM leltar_kotes WHERE kulcs=$k", ("$k", kulcs)); using var r = q.ExecuteReader();
        return r.Read() ? new(Guid.ParseExact(r.GetString(0), "N"), r.GetInt32(1) != 0, r.GetInt32(2) != 0) : null;
    }
    public void ValasztLeltar(string kulcs, Guid id) {
        ArgumentException.ThrowIfNullOrWhiteSpace(kulcs);
        using var c = Megnyit(); using var tx = c.BeginTransaction();
        var k = Kotes(c, tx, kulcs);
        // A locked or pending binding cannot be moved to another company; a key with no binding
        // gets a new row.
        if (k?.Zarolt == true || k?.Fuggo == true) throw new InvalidOperationException("A LELTÁR cége már zárolt, vagy egy számlamentés eredménye még nem tisztázott.");
        // The upsert only changes ceg_id; the check above has already ensured both flags are 0.
        using var q = Q(c, tx, "INSERT INTO leltar_kotes(kulcs,ceg_id,zarolt,fuggo) VALUES($k,$id,0,0) ON CONFLICT(kulcs) DO UPDATE SET ceg_id=$id", ("$k", kulcs), ("$id", id.ToString("N"))); q.ExecuteNonQuery(); tx.Commit();
    }
    public KozosCegAdatok MentLeltar(string kulcs, KozosCegAdatok adat, bool uj, bool cegazonossagRogzitett = false) {
        using var c = Megnyit(); using var tx = c.BeginTransaction();
        var k = Kotes(c, tx, kulcs);
        if (k?.Fuggo == true) throw new InvalidOperationException("Folyamatban lévő vagy bizonytalan számlamentés alatt a cégadatok nem módosíthatók.");
        // Once identity is fixed, by the flag or by a locked binding, only the bound company may
        // be edited and creating a new one is refused. With no binding and the flag set, null !=
        // id, so it throws.
        if ((cegazonossagRogzitett || k?.Zarolt == true) && (uj || k?.CegAzonosito != adat.Azonosito)) throw new InvalidOperationException("Az első LELTÁR-számla után a kiválasztott cég és az adótörzsszám zárolt.");
        KozosCegAdatok mentett;
        // A new company always gets a new Guid, whatever id the caller sent.
        if (uj) mentett = Ir(c, tx, adat with { Azonosito = Guid.NewGuid(), Revizio = 0 }, true);
        else {
            KozosCegAdatok akt;
            using (var q = Q(c, tx, "SELECT id,rev,adat FROM cegek WHERE id=$id", ("$id", adat.Azonosito.ToString("N")))) using (var r = q.ExecuteReader()) {
                if (!r.Read()) throw new InvalidOperationException("A cég már nem található.");
                akt = Olvas(r.GetString(0), r.GetInt64(1), (byte[])r["adat"]);
            }
            // Checked here as well so a stale copy gets its own message before Ir runs.
            if (akt.Revizio != adat.Revizio) throw new InvalidOperationException("A cégadat megváltozott; töltsd újra.");
            // Record value equality: unchanged data skips the write, so the revision is not
            // bumped.
            mentett = akt == adat ? akt : Ir(c, tx, adat, false);
        }
        // The binding is pointed at the saved company in the same transaction as the company
        // write.
        using (var z = Q(c, tx, "INSERT INTO leltar_kotes(kulcs,ceg_id,zarolt,fuggo) VALUES($k,$id,0,0) ON CONFLICT(kulcs) DO UPDATE SET ceg_id=$id", ("$k", kulcs), ("$id", mentett.Azonosito.ToString("N")))) z.ExecuteNonQuery();
        tx.Commit(); return mentett;
    }
    public void KezdSzamlat(string kulcs, KozosCegAdatok vart) {
        using var c = Megnyit(); using var tx = c.BeginTransaction();
        var k = Kotes(c, tx, kulcs); if (k == null || k.CegAzonosito != vart.Azonosito || k.Fuggo) throw new InvalidOperationException("Válaszd ki a LELTÁR cégét; a függő számlamentést előbb tisztázni kell.");
        // The stored record must equal the draft's copy by value, including revision, or the
        // invoice cannot start.
        using (var q = Q(c, tx, "SELECT id,rev,adat FROM cegek WHERE id=$id", ("$id", vart.Azonosito.ToString("N")))) using (var r = q.ExecuteReader()) if (!r.Read() || Olvas(r.GetString(0), r.GetInt64(1), (byte[])r["adat"]) != vart) throw new InvalidOperationException("A cégadat megváltozott a számlatervezet óta.");
        // From now until EgyeztetLeltart runs, Ir and MentLeltar refuse changes to this company
        // and binding.
        using (var z = Q(c, tx, "UPDATE leltar_kotes SET fuggo=1 WHERE kulcs=$k", ("$k", kulcs))) z.ExecuteNonQuery();
        tx.Commit();
    }
    public void EgyeztetLeltart(string kulcs, bool vanTartosSzamla) => EgyeztetLeltart(kulcs, vanTartosSzamla, null);
    public void EgyeztetLeltart(string kulcs, bool vanTartosSzamla, Guid? vartFuggoCeg) {
        using var c = Megnyit();
        using var tx = c.BeginTransaction();
        var k = Kotes(c, tx, kulcs);
        // With an expected company given, it acts only if the binding still points to that company
        // and is pending. Otherwise it returns and the uncommitted transaction is discarded.
        if (vartFuggoCeg.HasValue && (k == null || k.CegAzonosito != vartFuggoCeg || !k.Fuggo)) return;
        if (k == null) {
            if (vanTartosSzamla) throw new InvalidOperationException("A számlás LELTÁR cégazonosságát előbb meg kell adni.");
            return;
        }
        // MAX never clears a lock: zarolt 1 with $lock 0 stays 1, and zarolt 0 with $lock 1
        // becomes 1. fuggo is always reset.
        using var q = Q(c, tx, "UPDATE leltar_kotes SET zarolt=MAX(zarolt,$lock),fuggo=0 WHERE kulcs=$k", ("$lock", vanTartosSzamla ? 1 : 0), ("$k", kulcs));
        q.ExecuteNonQuery();
        tx.Commit();
    }
}
