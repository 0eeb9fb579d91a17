/*
 * Copies a program build folder into a content-addressed store under a root directory, and later
 * reopens and re-verifies stored packages. Megoriz hashes each source file, copies it into a
 * staging folder, rehashes the copy, validates the build through KeszitLeirot, writes a
 * program.json descriptor and renames the staging folder to the identifier. Zar is the gate for
 * reading a stored package: it checks the descriptor hash against the folder name, every listed
 * file hash, the exact file set and the metadata recomputed from the binaries. Its result,
 * ProgramCsomagZar, holds every stream it opened. Schema, variant and version are read from PE
 * metadata without loading the assemblies.
 */
using LELTAR.Shared;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LELTAR_WPF
{
    /// <summary>
    /// Each instance serves one root and one variant: user selects the LELTAR.exe build with
    /// variant constant 1, otherwise LELTAR-DEV.exe with 0.
    /// </summary>
    internal sealed class ProgramCsomagTarolo
    {
        private readonly string root;
        private readonly bool user;
        private readonly Func<string, FileStream> sourceOpen;
        internal ProgramCsomagTarolo(string root, bool user, Func<string, FileStream>? sourceOpen = null)
        {
            // Normalised because Megoriz compares it as text, case-insensitively, against the
            // source folder and its parent.
            this.root = Path.GetFullPath(root);
            this.user = user;
            this.sourceOpen = sourceOpen ?? VisszavaltasiFajlok.Nyit;
            VisszavaltasiFajlok.EllenorizUtat(root);
        }
        internal string Megoriz(string exe)
        {
            exe = Path.GetFullPath(exe);
            VisszavaltasiFajlok.EllenorizUtat(exe);
            var folder = Path.GetDirectoryName(exe)!;
            // Rejects a source folder that is the store root or contains it, since the staging
            // folder created under root would then lie inside the folder being enumerated.
            if (string.Equals(root, folder, StringComparison.OrdinalIgnoreCase) || root.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Programcsomag nem őrizhető meg saját magán belül.");
            // An exe already inside a package folder of this store is not copied again: Zar
            // verifies that package in full and its folder name is returned.
            if (string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase))
            {
                // Meglévő csomagra indításkor a leíró teljes tartalmát ellenőrizzük.
                var opened = Zar(Path.GetFileName(folder));
                try { return VisszavaltasiFajlok.Azonosito(Path.GetFileName(folder)); }
                finally { opened.Dispose(); }
            }
            // A source folder holding program.json is treated as a package of a store rooted at
            // its parent and is verified with the same variant; its lock is kept until the method
            // ends.
            var sourceOwner = File.Exists(Path.Combine(folder, "program.json")) ? new ProgramCsomagTarolo(Path.GetDirectoryName(folder)!, user).Zar(Path.GetFileName(folder)) : null;
            try
            {
                var name = Path.GetFileName(exe);
                if (name != (user ? "LELTAR.exe" : "LELTAR-DEV.exe")) throw new InvalidDataException("A programváltozat futtatható neve nem megfelelő.");
                if (sourceOwner is not null)
                {
                    // If this root already has a folder named like the foreign package, it is
                    // verified and returned; a failed verification throws rather than recopying,
                    // and only a missing folder leads to a fresh copy.
                    var legacyId = VisszavaltasiFajlok.Azonosito(Path.GetFileName(folder));
                    if (Directory.Exists(Path.Combine(root, legacyId)))
                    {
                        var opened = Zar(legacyId);
                        try { return legacyId; }
                        finally { opened.Dispose(); }
                    }
                }
                Directory.CreateDirectory(root);
                // A unique dot-prefixed name under root keeps concurrent calls apart and makes
                // publishing a single Directory.Move within the same root.
                var staging = Path.Combine(root, ".keszul-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                // sources stay open until the finally block; retained holds the reopened staging
                // copies for rehashing and is released before the rename.
                var sources = new List<FileStream>();
                var retained = new List<FileStream>();
                try
                {
                    // Ordinal sorted map of relative path to uppercase hex SHA-256; it becomes the
                    // descriptor's file list, which Zar compares against the folder listing with
                    // the same ordering.
                    var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
                    foreach (var source in VisszavaltasiFajlok.Fajlok(folder))
                    {
                        var relative = Path.GetRelativePath(folder, source);
                        // The foreign descriptor is skipped because a new program.json is written
                        // at the end.
                        if (sourceOwner is not null && relative == "program.json") continue;
                        if (Path.GetExtension(source).Equals(".pdb", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] protectedExtensions = [".db", ".sqlite", ".sqlite3", ".wal"];
                        // A database file aborts the whole copy instead of being skipped; the
                        // finally block removes the staging folder.
                        if (protectedExtensions.Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Adatbázis nem lehet a megőrzendő programcsomagban.");
                        var read = sourceOpen(source); sources.Add(read);
                        // The hash is taken from the same stream that is then copied, with the
                        // position rewound, so it describes exactly the bytes written.
                        var expected = Convert.ToHexString(SHA256.HashData(read)); read.Position = 0;
                        var target = VisszavaltasiFajlok.BelsoUt(staging, relative); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // CreateNew fails if the target exists, and Flush(true) forces the bytes
                        // to disk before the copy is reopened and rehashed.
                        using (var writer = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { read.CopyTo(writer); writer.Flush(true); }
                        var copy = VisszavaltasiFajlok.NyitCserehez(target); retained.Add(copy);
                        if (Convert.ToHexString(SHA256.HashData(copy)) != expected) throw new InvalidDataException("A programcsomag másolata eltér.");
                        files.Add(relative, expected);
                    }
                    // Validates the staged copy rather than the source, with archived false
                    // because program.json is not there yet.
                    var draft = KeszitLeirot(staging, name, false);
                    draft.Fajlok = files;
                    // Zar accepts the package only if the uppercase hex SHA-256 of the
                    // program.json bytes written next equals this identifier.
                    var id = VisszavaltasiFajlok.ManifestHash(draft);
                    VisszavaltasiFajlok.IrAtomikusan(Path.Combine(staging, "program.json"), draft);
                    foreach (var copy in retained) copy.Dispose();
                    retained.Clear();
                    var destination = Path.Combine(root, id);
                    // Identical content yields the same identifier, so an existing folder is
                    // verified with Zar and the new staging copy is discarded; a failed
                    // verification throws and leaves the existing folder untouched.
                    if (Directory.Exists(destination))
                    {
                        using var existing = Zar(id);
                        foreach (var copy in retained) copy.Dispose();
                        retained.Clear();
                        Directory.Delete(staging, true);
                    }
                    else
                    {
                        // The rename publishes the package in one step; Zar then rereads it from
                        // its final location and releases it at the end of the block.
                        Directory.Move(staging, destination);
                        using var committed = Zar(id);
                    }
                    return id;
                }
                finally
                {
                    foreach (var fs in retained) fs.Dispose();
                    foreach (var fs in sources) fs.Dispose();
                    // After a successful move the staging path no longer exists, so only abandoned
                    // copies are deleted here.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            finally { sourceOwner?.Dispose(); }
        }
        /// <summary>
        /// Checks that a folder holds a complete build of the selected variant and returns a
        /// descriptor built from the binaries, without a file list; archived makes the payload
        /// check ignore program.json. Example: LELTAR.exe requires LELTAR.dll, LELTAR.deps.json and
        /// LELTAR.runtimeconfig.json plus the two shared libraries.
        /// </summary>
        private VisszavaltasiProgram KeszitLeirot(string folder, string name, bool archived)
        {
            foreach (var required in new[] { name, Path.ChangeExtension(name, "dll"), Path.ChangeExtension(name, "deps.json"), Path.ChangeExtension(name, "runtimeconfig.json"), "LELTAR.Shared.dll", "LELTAR.Szamlazas.dll" })
                if (!File.Exists(Path.Combine(folder, required))) throw new InvalidDataException("Hiányos programcsomag: " + required);
            var shared = Path.Combine(folder, "LELTAR.Shared.dll");
            var sema = OlvasKonstanst(shared, "AdatbazisSemaVerziok", "Aktualis");
            // The schema constant must be positive and the variant constant must match the user
            // flag; both are compile-time constants in LELTAR.Shared.dll.
            if (sema <= 0 || OlvasKonstanst(shared, "LeltarProgramValtozatKezelo", "Aktualis") != (user ? 1 : 0))
                throw new InvalidDataException("A program sémája vagy változata nem megfelelő.");
            EllenorizFuttathatoFajlokat(folder, name, archived);
            return new VisszavaltasiProgram { Exe = name, Sema = sema, Felhasznaloi = user, Verzio = OlvasTeljesVerziot(shared), VezerloProtokoll = OlvasVezerloProtokollt(Path.Combine(folder, Path.ChangeExtension(name, "dll"))), InditasiEllenorzes = TamogatInditasiEllenorzest(Path.Combine(folder, Path.ChangeExtension(name, "dll"))) };
        }
        /// <summary>
        /// Returns the verified descriptor; the held streams are released before returning.
        /// </summary>
        internal VisszavaltasiProgram Ellenoriz(string id)
        {
            using var fajl = Zar(id);
            return fajl.Model;
        }
        /// <summary>
        /// Verifies a stored package and returns its streams still open, so the caller must dispose
        /// the result; any failure disposes every stream opened so far and rethrows.
        /// </summary>
        internal ProgramCsomagZar Zar(string id)
        {
            id = VisszavaltasiFajlok.Azonosito(id);
            var folder = Path.Combine(root, id);
            var kezeltek = new List<FileStream>();
            try
            {
                var leiroFs = VisszavaltasiFajlok.Nyit(Path.Combine(folder, "program.json")); kezeltek.Add(leiroFs);
                var leiro = JsonSerializer.Deserialize<VisszavaltasiProgram>(leiroFs) ?? throw new InvalidDataException("Üres programcsomag-leíró.");
                // Rewound so the hash covers the descriptor bytes from the start rather than where
                // deserialization stopped.
                leiroFs.Position = 0;
                // The identifier is the descriptor's own hash, so any edit to program.json breaks
                // the match with the folder name; ToHexString yields uppercase and the comparison
                // is ordinal.
                if (leiro.Formatum != 1 || Convert.ToHexString(SHA256.HashData(leiroFs)) != id || leiro.Felhasznaloi != user || leiro.Sema <= 0 || leiro.Fajlok.Count == 0 || leiro.Exe != (user ? "LELTAR.exe" : "LELTAR-DEV.exe") || !leiro.Fajlok.ContainsKey(leiro.Exe))
                    throw new InvalidDataException("Hibás programcsomag-leíró.");
                foreach (var (fajl, hash) in leiro.Fajlok)
                {
                    var fs = VisszavaltasiFajlok.Nyit(VisszavaltasiFajlok.BelsoUt(folder, fajl)); kezeltek.Add(fs);
                    if (Convert.ToHexString(SHA256.HashData(fs)) != hash) throw new InvalidDataException("A megőrzött programcsomag megváltozott: " + fajl);
                }
                // Files on disk minus program.json must equal the listed names exactly, so an
                // extra file, a missing one or a case difference fails.
                if (!VisszavaltasiFajlok.Fajlok(folder).Select(k => Path.GetRelativePath(folder,k)).Where(k => k != "program.json").OrderBy(k => k, StringComparer.Ordinal).SequenceEqual(leiro.Fajlok.Keys.OrderBy(k => k, StringComparer.Ordinal), StringComparer.Ordinal))
                    throw new InvalidDataException("A programcsomag fájlkészlete megváltozott.");
                // Recomputes the binary facts with archived true, so a descriptor cannot claim a
                // schema, version or protocol its binaries do not carry.
                var metadata = KeszitLeirot(folder, leiro.Exe, true);
                if (metadata.Sema != leiro.Sema || metadata.Felhasznaloi != leiro.Felhasznaloi || metadata.Verzio != leiro.Verzio || metadata.InditasiEllenorzes != leiro.InditasiEllenorzes || metadata.VezerloProtokoll != leiro.VezerloProtokoll)
                    throw new InvalidDataException("A program tényleges metaadatai eltérnek a leírótól.");
                return new ProgramCsomagZar(leiro, Path.Combine(folder, leiro.Exe), kezeltek);
            }
            catch { foreach (var fs in kezeltek) fs.Dispose(); throw; }
        }
        internal string ExeUt(string id) { using var csomag = Zar(id); return csomag.Exe; }
        /// <summary>
        /// A main dll lacking the type, or an Int32 VezerloProtokoll constant on it, reports
        /// protocol 0.
        /// </summary>
        private static int OlvasVezerloProtokollt(string dll)
        {
            try { return OlvasKonstanst(dll, "VisszavaltasiProgramIndito", "VezerloProtokoll", "LELTAR_WPF"); }
            catch (InvalidDataException) { return 0; }
        }
        private static bool TamogatInditasiEllenorzest(string dll)
        {
            try
            {
                // Support needs EllenorzesProtokoll equal to 1 and an entry point declared in one
                // of two named types; a missing constant gives false.
                if (OlvasKonstanst(dll, "VisszavaltasiProgramIndito", "EllenorzesProtokoll", "LELTAR_WPF") != 1) return false;
                using var fs = VisszavaltasiFajlok.Nyit(dll);
                using var pe = new PEReader(fs);
                var meta = pe.GetMetadataReader();
                // The CLI header's entry point field is read as a method token, and only its
                // declaring type's simple name is compared, not the namespace.
                var method = (MethodDefinitionHandle)MetadataTokens.Handle(pe.PEHeaders.CorHeader!.EntryPointTokenOrRelativeVirtualAddress);
                var type = meta.GetString(meta.GetTypeDefinition(meta.GetMethodDefinition(method).GetDeclaringType()).Name);
                return type is "VisszavaltasiProgramIndito" or "FejlesztoiTesztIndito";
            }
            catch (InvalidDataException) { return false; }
        }
        /// <summary>
        /// Malformed images and JSON are rewrapped as InvalidDataException, so callers handle one
        /// exception type for every failed check.
        /// </summary>
        private static void EllenorizFuttathatoFajlokat(string source, string name, bool archived)
        {
            try
            {
                using (var fsExe = VisszavaltasiFajlok.Nyit(Path.Combine(source, name)))
                using (var exe = new PEReader(fsExe))
                    if (exe.PEHeaders.CoffHeader.Machine != System.Reflection.PortableExecutable.Machine.I386 || (exe.PEHeaders.CoffHeader.Characteristics & System.Reflection.PortableExecutable.Characteristics.Dll) != 0)
                        throw new InvalidDataException("A futtatható program nem x86 EXE.");
                // The main dll's assembly name must equal the exe name without extension, e.g.
                // LELTAR for LELTAR.exe.
                using (var fsDll = VisszavaltasiFajlok.Nyit(Path.Combine(source, Path.ChangeExtension(name, "dll"))))
                using (var dll = new PEReader(fsDll))
                    if (!dll.HasMetadata || dll.GetMetadataReader().GetString(dll.GetMetadataReader().GetAssemblyDefinition().Name) != Path.GetFileNameWithoutExtension(name))
                        throw new InvalidDataException("A kezelt programállomány nem a kiválasztott EXE-hez tartozik.");
                using var fs = VisszavaltasiFajlok.Nyit(Path.Combine(source, Path.ChangeExtension(name, "deps.json")));
                using var deps = JsonDocument.Parse(fs);
                // Only the target named by runtimeTarget is walked, across each library's runtime,
                // native, resources and runtimeTargets lists.
                var runtime = deps.RootElement.GetProperty("runtimeTarget").GetProperty("name").GetString()!;
                foreach (var target in deps.RootElement.GetProperty("targets").GetProperty(runtime).EnumerateObject())
                    foreach (var section in new[] { "runtime", "native", "resources", "runtimeTargets" }) if (target.Value.TryGetProperty(section, out var entries))
                        foreach (var entry in entries.EnumerateObject())
                        {
                            // Entries ending in /_._ are package placeholders with no real file.
                            if (entry.Name.EndsWith("/_._", StringComparison.Ordinal)) continue;
                            // Assets for other RIDs are skipped; entries without a rid property
                            // are still checked.
                            if (section == "runtimeTargets" && entry.Value.TryGetProperty("rid", out var rid) && rid.GetString() is not ("win" or "win-x86" or "win7-x86" or "win10-x86")) continue;
                            var relative = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                            var path = VisszavaltasiFajlok.BelsoUt(source, relative);
                            var flat = VisszavaltasiFajlok.BelsoUt(source, Path.GetFileName(relative));
                            // A file counts as present at its listed path or flattened into the
                            // folder root; localized resources use the locale subfolder instead of
                            // the root. Example: lib/net8.0/hu/X.resources.dll with locale hu is
                            // accepted there or at hu/X.resources.dll.
                            var localized = section == "resources" && entry.Value.TryGetProperty("locale", out var locale)
                                ? VisszavaltasiFajlok.BelsoUt(source, Path.Combine(locale.GetString()!, Path.GetFileName(relative))) : flat;
                            if (!File.Exists(path) && !File.Exists(localized))
                                throw new InvalidDataException("Hiányzó programfüggőség: " + entry.Name);
                        }
                // When present, payload.sha256 is an exact inventory of hash, tab, relative path
                // lines; a blank line or an extra tab fails.
                var payload = Path.Combine(source, "payload.sha256");
                if (File.Exists(payload))
                {
                    var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in File.ReadAllLines(payload))
                    {
                        var parts = line.Split('\t');
                        if (parts.Length != 2) throw new InvalidDataException("Hibás telepített programjegyzék.");
                        var target = VisszavaltasiFajlok.BelsoUt(source, parts[1]);
                        // Paths are normalised through BelsoUt and compared case-insensitively, so
                        // two spellings of one file count as a duplicate.
                        if (!actual.Add(Path.GetRelativePath(source, target))) throw new InvalidDataException("Ismételt fájl a telepített programjegyzékben.");
                        var recorded = VisszavaltasiFajlok.Azonosito(parts[0]);
                        var hash = VisszavaltasiFajlok.Hash(target);
                        if (hash != recorded) throw new InvalidDataException("A telepített program megváltozott: " + parts[1]);
                    }
                    // The inventory must match the folder listing exactly, excluding itself, .pdb
                    // files, and program.json for stored packages.
                    var expected = VisszavaltasiFajlok.Fajlok(source).Select(f => Path.GetRelativePath(source, f)).Where(f => f != "payload.sha256" && (!archived || f != "program.json") && !f.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase));
                    if (!actual.SetEquals(expected)) throw new InvalidDataException("A telepített csomag hiányos vagy váratlan fájlt tartalmaz.");
                }
            }
            catch (BadImageFormatException ex) { throw new InvalidDataException("A kiválasztott futtatható program hibás.", ex); }
            catch (JsonException ex) { throw new InvalidDataException("Hibás programfüggőség-leíró.", ex); }
        }
        /// <summary>
        /// Each of two embedded resources holds a 4-byte length followed by UTF-8 text. Example:
        /// KiadasiVerzio 2.3 with Munkaszam 417 gives 2.3.417, without Munkaszam 2.3.0; without
        /// KiadasiVerzio the file's ProductVersion is used.
        /// </summary>
        private static string OlvasTeljesVerziot(string dll)
        {
            using var fs = VisszavaltasiFajlok.Nyit(dll);
            using var pe = new PEReader(fs);
            var meta = pe.GetMetadataReader();
            var resources = new Dictionary<string, string>();
            // Only resources embedded in this file are read; offsets count from the start of the
            // resources directory, and a BOM and surrounding whitespace are trimmed.
            foreach (var handle in meta.ManifestResources) { var r = meta.GetManifestResource(handle); var name = meta.GetString(r.Name); if (r.Implementation.IsNil && (name == "LELTAR.KiadasiVerzio" || name == "LELTAR.Munkaszam")) { var data = pe.GetSectionData(pe.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress); var offset=checked((int)r.Offset); var reader = data.GetReader(offset,data.Length-offset); int length=reader.ReadInt32(); resources.Add(name,reader.ReadUTF8(length).Trim('\uFEFF','\r','\n',' ','\t')); } }
            return resources.TryGetValue("LELTAR.KiadasiVerzio", out var version) ? version + "." + (resources.TryGetValue("LELTAR.Munkaszam", out var munkaszam) ? munkaszam : "0") : FileVersionInfo.GetVersionInfo(dll).ProductVersion!;
        }
        /// <summary>
        /// Reads a const field from metadata without running code: the first type matching name and
        /// namespace whose field has a default value wins; a non-Int32 constant or no match throws
        /// InvalidDataException.
        /// </summary>
        internal static int OlvasKonstanst(string dll, string typeName, string fieldName, string namespaceName = "LELTAR.Shared")
        {
            using var fs = VisszavaltasiFajlok.Nyit(dll); using var pe = new PEReader(fs); var meta = pe.GetMetadataReader();
            foreach (var typeHandle in meta.TypeDefinitions)
            { var type = meta.GetTypeDefinition(typeHandle); if (meta.GetString(type.Name) != typeName || meta.GetString(type.Namespace) != namespaceName) continue;
                foreach (var fieldHandle in type.GetFields()) { var field = meta.GetFieldDefinition(fieldHandle); if (meta.GetString(field.Name) != fieldName || field.GetDefaultValue().IsNil) continue; var value=meta.GetConstant(field.GetDefaultValue()); if (value.TypeCode != ConstantTypeCode.Int32) throw new InvalidDataException("Hibás programazonosító típusa."); return meta.GetBlobReader(value.Value).ReadInt32(); } }
            throw new InvalidDataException("A program sémaverziója nem olvasható végrehajtás nélkül.");
        }
    }
    /// <summary>
    /// Keeps a verified package's streams for as long as the caller holds it; Dispose closes them
    /// and clears the list, so disposing twice is harmless.
    /// </summary>
    internal sealed class ProgramCsomagZar : IDisposable
    {
        private readonly List<FileStream> handles;
        internal VisszavaltasiProgram Model { get; }
        internal string Exe { get; }
        internal ProgramCsomagZar(VisszavaltasiProgram model, string exe, List<FileStream> handles) { Model = model; Exe = exe; this.handles = handles; }
        public void Dispose() { foreach (var h in handles) h.Dispose(); handles.Clear(); }
    }
}
