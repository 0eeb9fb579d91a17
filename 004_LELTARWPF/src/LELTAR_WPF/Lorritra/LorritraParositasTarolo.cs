/*
 * Loads, validates and saves product pairings as a JSON file holding a format version that must be
 * 1, an optional positive supplier filter and an object of pairings keyed by catalogue key.
 * Reading and writing share one full path and the cached `BeszallitoSzuro` value. `Betolt` reads
 * the file and caches the filter. `Ment` and `MentBeszallitoSzuro` each reread the file so that
 * they replace only their own part and keep the other. Writes go through a temporary file that
 * then replaces the target.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using LELTAR_WPF.Licenc;
namespace LELTAR_WPF.Lorritra;
internal sealed class LorritraParositasTarolo
{
    private readonly string fajl;
    /// <summary>
    /// The path is resolved against the current directory once, here, so a later change of working
    /// directory does not move the file.
    /// </summary>
    public LorritraParositasTarolo(string path) { fajl = Path.GetFullPath(path); }
    /// <summary>
    /// Set by `Betolt` and after every successful write; stays null until one of those runs.
    /// </summary>
    internal int? BeszallitoSzuro { get; private set; }
    internal IReadOnlyDictionary<string, LorritraMentettParositas> Betolt()
    { var (allapot,szuro)=Olvas(); BeszallitoSzuro=szuro; return allapot; }
    private (IReadOnlyDictionary<string, LorritraMentettParositas>,int?)Olvas()
    {
        // Ordinal keys make catalogue keys that differ only in letter case separate entries.
        var allapot=new Dictionary<string,LorritraMentettParositas>(StringComparer.Ordinal); int? szuro=null;
        // A missing file or directory is caught below and yields an empty set with no filter, so a
        // first run starts clean.
        try { using var stream=new FileStream(fajl,FileMode.Open,FileAccess.Read,FileShare.Read);
        using var doc=JsonDocument.Parse(stream); var root=doc.RootElement; ObjektumEllenorzes(root);
        // Only an integer exactly equal to 1 is accepted; a missing, string or other-numbered
        // version is rejected.
        if(!root.TryGetProperty("Verzio",out var v)||!v.TryGetInt32(out var verzio)||verzio!=1) throw Hibas("Ismeretlen párosításfájl-verzió.");
        // An absent or JSON-null filter means no filter; anything else must be a positive 32-bit
        // number.
        if(root.TryGetProperty("BeszallitoSzuro",out var szElem)&&szElem.ValueKind!=JsonValueKind.Null)
        { if(szElem.ValueKind!=JsonValueKind.Number||!szElem.TryGetInt32(out var sz)||sz<=0) throw Hibas("Hibás beszállítószűrő."); szuro=sz; }
        if(!root.TryGetProperty("Parositasok",out var parositasok)) throw Hibas("Hiányzó párosítások.");
        ObjektumEllenorzes(parositasok);
        // Each property name is a catalogue key, and every value must carry all four fields, even
        // when they are null.
        foreach(var p in parositasok.EnumerateObject())
        { ObjektumEllenorzes(p.Value); var par=new LorritraMentettParositas(Szoveg(p.Value,"Cikkszam"),Szoveg(p.Value,"Nev"),Azonosito(p.Value),OpcionalisSzoveg(p.Value,"TermekKulcs")); Ellenoriz(p.Name,par); allapot.Add(p.Name,par); }
        } catch(FileNotFoundException) { } catch(DirectoryNotFoundException) { } catch(JsonException ex) { throw new InvalidDataException("A LORRITRA-párosításfájl sérült.",ex); } catch(InvalidOperationException ex) { throw new InvalidDataException("A LORRITRA-párosításfájl szerkezete hibás.",ex); }
        return (new ReadOnlyDictionary<string,LorritraMentettParositas>(allapot), szuro);
    }
    internal void Ment(IReadOnlyDictionary<string, LorritraMentettParositas> allapot)
    {
        ArgumentNullException.ThrowIfNull(allapot);
        // When an active licence gate exists, it must allow writing before anything is validated
        // or touched.
        BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
        var uj=new Dictionary<string,LorritraMentettParositas>(StringComparer.Ordinal);
        foreach(var kv in allapot) { Ellenoriz(kv.Key,kv.Value); if(!uj.TryAdd(kv.Key,kv.Value)) throw Hibas("Ismétlődő katalóguskulcs."); }
        // The filter is reread from disk rather than taken from the cache, so saving pairings
        // keeps it. A corrupt existing file therefore blocks the save.
        var szuro=Olvas().Item2; Ir(uj,szuro);
    }
    internal void MentBeszallitoSzuro(int? beszallitoId)
    {
        if(beszallitoId.HasValue&&beszallitoId.Value<=0) throw Hibas("Hibás beszállítószűrő.");
        // Only the filter changes; the stored pairings are written back as read.
        var (allapot,_)=Olvas(); Ir(allapot,beszallitoId);
    }
    private void Ir(IReadOnlyDictionary<string,LorritraMentettParositas>allapot,int?szuro)
    {
        var mappa=Path.GetDirectoryName(fajl)!; Directory.CreateDirectory(mappa);
        // The temporary file sits in the same directory with a random name, so `CreateNew` does
        // not collide and the replace stays on one volume. The `finally` block removes it if the
        // swap fails.
        var ideiglenes=Path.Combine(mappa,Path.GetFileName(fajl)+"."+Guid.NewGuid().ToString("N")+".tmp");
        // `Flush(true)` forces the bytes to disk before the temporary file replaces the real one.
        try { using(var stream=new FileStream(ideiglenes,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { JsonSerializer.Serialize(stream,new { Verzio=1,BeszallitoSzuro=szuro,Parositasok=allapot }); stream.Flush(true); }
        // The cache is updated only once the new file is in place.
        if(File.Exists(fajl)) File.Replace(ideiglenes,fajl,null); else File.Move(ideiglenes,fajl); BeszallitoSzuro=szuro; }
        finally { if(File.Exists(ideiglenes)) File.Delete(ideiglenes); }
    }
    private static void Ellenoriz(string kulcs, LorritraMentettParositas par)
    {
        // Applies the same rules on load and on save, so a file this class writes can always be
        // read back.
        if(string.IsNullOrWhiteSpace(kulcs)||par is null||string.IsNullOrWhiteSpace(par.Cikkszam)||string.IsNullOrWhiteSpace(par.Nev)) throw Hibas("A katalógusazonosító, cikkszám és név megadása kötelező.");
        // A paired entry such as TermekId 5 needs a non-blank product key. An unpaired entry
        // (TermekId null) must have a null key. TermekId 0 or -3 is rejected.
        if(par.TermekId.HasValue&&(par.TermekId.Value<=0||string.IsNullOrWhiteSpace(par.TermekKulcs))) throw Hibas("A párosításhoz pozitív termékazonosító és termékkulcs szükséges.");
        if(!par.TermekId.HasValue&&par.TermekKulcs!=null) throw Hibas("A bontott párosítás nem tartalmazhat termékkulcsot.");
    }
    private static void ObjektumEllenorzes(JsonElement element)
    {
        if(element.ValueKind!=JsonValueKind.Object) throw Hibas("JSON-objektum szükséges.");
        // Duplicate JSON keys are rejected so that lookups cannot silently pick one value and
        // `allapot.Add` never throws on a repeated key.
        var nevek=new HashSet<string>(StringComparer.Ordinal); foreach(var p in element.EnumerateObject()) if(!nevek.Add(p.Name)) throw Hibas("Ismétlődő JSON-kulcs: "+p.Name);
    }
    /// <summary>
    /// A required field that is present but null is reported as missing.
    /// </summary>
    private static string Szoveg(JsonElement element,string nev)=>OpcionalisSzoveg(element,nev)??throw Hibas("Hiányzó mező: "+nev);
    /// <summary>
    /// Even an optional field must be present; only its value may be null.
    /// </summary>
    private static string? OpcionalisSzoveg(JsonElement element,string nev)
    { if(!element.TryGetProperty(nev,out var v)) throw Hibas("Hiányzó mező: "+nev); if(v.ValueKind==JsonValueKind.Null) return null; if(v.ValueKind!=JsonValueKind.String) throw Hibas("Hibás szövegmező: "+nev); return v.GetString(); }
    private static int? Azonosito(JsonElement element) { if(!element.TryGetProperty("TermekId",out var v)) throw Hibas("Hiányzó termékazonosító."); if(v.ValueKind==JsonValueKind.Null) return null; if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var id)) throw Hibas("Hibás termékazonosító."); return id; }
    private static InvalidDataException Hibas(string uzenet)=>new("A LORRITRA-párosításfájl hibás: "+uzenet);
}
