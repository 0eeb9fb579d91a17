/*
 * Drafts a resolution when a product's barcodes clash with other products stored in the "leltar"
 * and "vonalkod" tables of a DataSet. The constructor finds every other product that owns one of
 * the draft's codes and snapshots the internal code and external code rows of those products and
 * of the edited product. The caller then edits the text lists, may regenerate clashing internal
 * codes with Ujrageneral, and calls Ment. Ment validates through Ellenoriz on a copy of the
 * DataSet, then applies the changes to the live DataSet, runs the save callback, and restores the
 * snapshots if anything throws. Masolat rebuilds the draft for new product data while keeping the
 * edits, snapshots and generated codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using LELTAR.Shared;
namespace LELTAR_WPF;
/// <summary>
/// Editable state of one clashing product: its internal code and its external codes as separated
/// text.
/// </summary>
internal sealed class VonalkodUtkozesTermek
{
    internal int TermekId { get; set; }
    internal UjTermekAdatok Adatok { get; set; }
    internal string SajatVonalkod { get; set; }
    internal string VonalkodokSzoveg { get; set; }
}
/// <summary>Még le nem zárt ütközés-tervezet.</summary>
internal sealed class VonalkodUtkozesTerv
{
    private readonly DataSet adatbazis;
    internal UjTermekAdatok Adatok { get; set; }
    /// <summary>
    /// Null means the product has no row yet; it is then absent from the snapshots, and the final
    /// ownership check treats every owner of its codes as a clash.
    /// </summary>
    internal int? TermekId { get; }
    internal string VonalkodokSzoveg { get; set; }
    internal List<VonalkodUtkozesTermek> Termekek { get; } = [];
    /// <summary>
    /// Splits on ';', CR and LF, normalizes each part, drops parts that become empty and removes
    /// case-insensitive duplicates, keeping the first spelling.
    /// </summary>
    internal static string[] Kodok(string szoveg) => (szoveg ?? "").Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(VonalkodKezelo.Normalizal).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Puts Vonalkod first, then Vonalkodok; a null list counts as empty, and a null Vonalkod joins
    /// as nothing and is dropped by the split.
    /// </summary>
    internal static string[] Kodok(UjTermekAdatok adatok) => Kodok(string.Join(";", new[] { adatok.Vonalkod }.Concat(adatok.Vonalkodok ?? [])));
    /// <summary>
    /// These dictionaries hold, per product id, the internal code and the external codes captured
    /// at construction, and the last code produced by Ujrageneral.
    /// </summary>
    private readonly Dictionary<int, string> eredetiBelso = [];
    private readonly Dictionary<int, string[]> eredetiKulso = [];
    private readonly Dictionary<int, string> generalt = [];
    internal VonalkodUtkozesTerv(DataSet ds, UjTermekAdatok adatok, int? termekId = null)
    {
        adatbazis = ds ?? throw new ArgumentNullException(nameof(ds));
        Adatok = adatok ?? throw new ArgumentNullException(nameof(adatok));
        TermekId = termekId;
        VonalkodokSzoveg = string.Join("; ", Kodok(adatok));
        // The product's own id is excluded so it does not clash with itself; Distinct keeps a
        // product that matches several codes to one entry.
        foreach (var id in Kodok(adatok).SelectMany(k => VonalkodKezelo.KeresTermekIds(ds, k)).Distinct().Where(id => id != termekId))
        {
            // Rows.Find needs a primary key on the leltar table.
            var row = ds.Tables["leltar"].Rows.Find(id);
            Termekek.Add(new VonalkodUtkozesTermek { TermekId = id, Adatok = TermekModositasKezelo.KeszitKezdetiAdatokat(ds, row), SajatVonalkod = SajatVonalkodKezelo.SajatKod(row), VonalkodokSzoveg = string.Join("; ", KulsoKodok(ds, id)) });
        }
        // When TermekId is set, the edited product is snapshotted too, so Ellenoriz can detect
        // concurrent changes to it.
        foreach (var id in Termekek.Select(t => t.TermekId).Concat(termekId.HasValue ? new[] { termekId.Value } : Array.Empty<int>()))
        {
            eredetiBelso[id] = SajatVonalkodKezelo.SajatKod(ds.Tables["leltar"].Rows.Find(id));
            eredetiKulso[id] = KulsoKodok(ds, id);
        }
    }
    /// <summary>
    /// Deleted and detached rows are skipped; reading fields of a deleted row would throw.
    /// </summary>
    private static bool Aktiv(DataRow r) => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached;
    private static IEnumerable<DataRow> KulsoSorok(DataSet ds, int id) => ds.Tables["vonalkod"].Rows.Cast<DataRow>().Where(r => Aktiv(r) && Convert.ToInt32(r["sorsz"]) == id);
    private static string[] KulsoKodok(DataSet ds, int id) => KulsoSorok(ds, id).Select(r => VonalkodKezelo.Normalizal(Convert.ToString(r["kod"]))).ToArray();
    /// <summary>
    /// Membership is by reference. A clash means the product's internal code also appears in the
    /// draft's own code list.
    /// </summary>
    internal bool BelsoKodUtkozik(VonalkodUtkozesTermek termek) => Termekek.Contains(termek) && Kodok(VonalkodokSzoveg).Contains(termek.SajatVonalkod, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The new draft recomputes its clashing products from the new data; earlier products are
    /// carried over even if they no longer clash, and the snapshots are copied so validation still
    /// compares against the state at first construction.
    /// </summary>
    internal VonalkodUtkozesTerv Masolat(UjTermekAdatok adatok)
    {
        var masolat = new VonalkodUtkozesTerv(adatbazis, adatok, TermekId);
        foreach (var regi in Termekek)
        {
            var uj = masolat.Termekek.FirstOrDefault(t => t.TermekId == regi.TermekId) ?? new VonalkodUtkozesTermek { TermekId = regi.TermekId, Adatok = regi.Adatok };
            if (!masolat.Termekek.Contains(uj))
                masolat.Termekek.Add(uj);
            uj.SajatVonalkod = regi.SajatVonalkod;
            uj.VonalkodokSzoveg = regi.VonalkodokSzoveg;
        }
        foreach (var par in eredetiBelso)
            masolat.eredetiBelso[par.Key] = par.Value;
        foreach (var par in eredetiKulso)
            masolat.eredetiKulso[par.Key] = par.Value.ToArray();
        foreach (var par in generalt)
            masolat.generalt[par.Key] = par.Value;
        return masolat;
    }
    internal void Ujrageneral(VonalkodUtkozesTermek termek)
    {
        if (!BelsoKodUtkozik(termek))
            throw new InvalidOperationException("Csak az ütköző belső vonalkód generálható újra.");
        // The new code must avoid the draft's codes, every product's external codes and every
        // current internal code.
        var ujKod = SajatVonalkodKezelo.GeneralUjat(adatbazis, Kodok(VonalkodokSzoveg).Concat(Termekek.SelectMany(t => Kodok(t.VonalkodokSzoveg))).Concat(Termekek.Select(t => t.SajatVonalkod)));
        // Recording the code is what lets Ellenoriz accept this internal-code change.
        generalt[termek.TermekId] = ujKod;
        termek.SajatVonalkod = ujKod;
    }
    private Dictionary<int, string[]> KulsoTerv()
    {
        var kulso = Termekek.ToDictionary(t => t.TermekId, t => Kodok(t.VonalkodokSzoveg));
        if (TermekId.HasValue)
            kulso.Add(TermekId.Value, Kodok(VonalkodokSzoveg));
        return kulso;
    }
    /// <summary>
    /// Checks, in order: the stored codes still match the snapshots, internal codes changed only by
    /// regeneration, and after a trial apply on a copy each code belongs only to its planned
    /// product.
    /// </summary>
    internal void Ellenoriz()
    {
        var kulso = KulsoTerv();
        foreach (var par in eredetiBelso)
        {
            // External codes are compared in order, so a row order change also counts as modified.
            if (SajatVonalkodKezelo.SajatKod(adatbazis.Tables["leltar"].Rows.Find(par.Key)) != par.Value || !KulsoKodok(adatbazis, par.Key).SequenceEqual(eredetiKulso[par.Key], StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("A termék vonalkódjai közben megváltoztak. Nyisd meg újra az összehasonlítást.");
        }
        foreach (var termek in Termekek)
            if (termek.SajatVonalkod != eredetiBelso[termek.TermekId] && (!generalt.TryGetValue(termek.TermekId, out var ms) || ms != termek.SajatVonalkod))
                throw new InvalidOperationException("A belső kód csak az újragenerálással módosítható.");
        // The trial runs on a copy so a failed check leaves the live DataSet untouched.
        var masolat = adatbazis.Copy();
        Alkalmaz(masolat, kulso);
        foreach (var termek in Termekek)
            foreach (var kod in kulso[termek.TermekId].Append(termek.SajatVonalkod))
                EllenorizTulajdonost(masolat, kod, termek.TermekId);
        foreach (var kod in Kodok(VonalkodokSzoveg))
            EllenorizTulajdonost(masolat, kod, TermekId);
    }
    internal void AtadKodokat()
    {
        Adatok.Vonalkod = null;
        Adatok.Vonalkodok = Kodok(VonalkodokSzoveg);
    }
    internal void Ment(Action mentes)
    {
        ArgumentNullException.ThrowIfNull(mentes);
        // Validation runs before any live row is touched.
        Ellenoriz();
        var kulso = KulsoTerv();
        // Row states are captured before applying; the catch block restores them in reverse of the
        // apply order.
        var belsoAllapot = eredetiBelso.Keys.Select(id => DataRowAllapotKezelo.Rogzit(adatbazis.Tables["leltar"].Rows.Find(id))).ToList();
        var kulsoAllapot = kulso.Keys.SelectMany(id => KulsoSorok(adatbazis, id)).Select(DataRowAllapotKezelo.Rogzit).ToList();
        // Any external row not in this set after a failure was added by Alkalmaz and is removed
        // instead of restored.
        var eredetiSorok = kulsoAllapot.Select(p => p.Sor).ToHashSet();
        try
        {
            Alkalmaz(adatbazis, kulso);
            mentes();
        }
        catch
        {
            foreach (var ujSor in kulso.Keys.SelectMany(id => KulsoSorok(adatbazis, id)).Where(r => !eredetiSorok.Contains(r)).ToList())
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
            foreach (var p in kulsoAllapot) DataRowAllapotKezelo.Visszaallit(p);
            foreach (var p in belsoAllapot) DataRowAllapotKezelo.Visszaallit(p);
            // Rethrows the original exception after rollback; AtadKodokat then runs only on
            // success.
            throw;
        }
        AtadKodokat();
    }
    private static void EllenorizTulajdonost(DataSet ds, string kod, int? sajatId)
    {
        // The owner's own id is ignored, so the check fails only when some other product also
        // holds the code.
        var tobbi = VonalkodKezelo.KeresTermekIds(ds, kod).Where(id => id != sajatId).ToArray();
        if (tobbi.Length > 0)
            throw new InvalidOperationException("A(z) „" + kod + "” kód még másik termékhez tartozik (#" + string.Join(", #", tobbi) + ").");
    }
    /// <summary>
    /// Sets changed internal codes, deletes external rows missing from the plan, then adds planned
    /// codes not yet present. For example, a plan of A and B over existing rows A and C deletes C
    /// and adds B.
    /// </summary>
    private void Alkalmaz(DataSet ds, Dictionary<int, string[]> kulso)
    {
        foreach (var termek in Termekek)
        {
            var row = ds.Tables["leltar"].Rows.Find(termek.TermekId);
            if (SajatVonalkodKezelo.SajatKod(row) != termek.SajatVonalkod)
                row["sajat_vonalkod"] = termek.SajatVonalkod;
        }
        foreach (var par in kulso)
        {
            // The matching rows are materialized before Delete so the row collection is not
            // changed while it is being enumerated.
            foreach (var sor in KulsoSorok(ds, par.Key).Where(r => !par.Value.Contains(Convert.ToString(r["kod"]), StringComparer.OrdinalIgnoreCase)).ToList())
                sor.Delete();
        }
        // A single add session is shared by every assignment in this pass.
        var munkamenet = VonalkodKezelo.LetrehozHozzaadasiMunkamenetet(ds);
        foreach (var par in kulso)
        {
            var letezo = KulsoKodok(ds, par.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in par.Value.Where(k => !letezo.Contains(k)))
                VonalkodKezelo.Hozzarendel(munkamenet, kod, par.Key);
        }
    }
}
