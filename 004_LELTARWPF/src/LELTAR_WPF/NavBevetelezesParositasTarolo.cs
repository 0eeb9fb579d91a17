/*
 * Keeps the links between NAV invoices and local receipts in one JSON file per NAV identity and
 * database key pair, together with packaging rules and the ElolegUgyletek pairing tables. Every
 * mutating method builds a proposed state and passes it to Ment or MentElolegUgyleteket. These
 * take an exclusive lock file, reload the file, reject the change if its identity or revision
 * moved on, validate it with Ellenoriz and write it with the revision raised by one. Callers start
 * from Betolt and must keep using the state each call returns, or the next call fails its revision
 * check.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LELTAR_WPF.Licenc;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed class NavBevetelezesParositasTarolo
{
    /// <summary>
    /// azonossag is the raw navAzonossag|adatbazisKulcs scope string that every loaded or saved
    /// state must carry; fajl is the JSON path derived from its hash.
    /// </summary>
    private readonly string azonossag, fajl;

    /// <summary>
    /// Both scope parts must be non-blank. The file name is the uppercase hex SHA-256 of the UTF-8
    /// scope string, so the identity's characters never reach the path; scope X|Y always maps to
    /// the same 64-character name plus .json under the full path of gyoker.
    /// </summary>
    internal NavBevetelezesParositasTarolo(string gyoker, string navAzonossag, string adatbazisKulcs)
    {
        if (string.IsNullOrWhiteSpace(navAzonossag) || string.IsNullOrWhiteSpace(adatbazisKulcs))
            throw new ArgumentException("Hiányzó kapcsolati hatókör.");
        azonossag = navAzonossag + "|" + adatbazisKulcs;
        string az = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(azonossag)));
        fajl = Path.Combine(Path.GetFullPath(gyoker), az + ".json");
    }

    /// <summary>
    /// Rebuilds the scope string exactly as the constructor does and compares it raw, not hashed.
    /// </summary>
    internal bool AzonosHatokor(string navAzonossag, string adatbazisKulcs) => azonossag == navAzonossag + "|" + adatbazisKulcs;

    /// <summary>
    /// Links store this key next to the receipt id, so a receipt whose number or creation time
    /// differs yields a different key even under the same id; the JSON property names come from the
    /// anonymous type's members.
    /// </summary>
    internal static string BevetelezesKulcs(BevetelezesListaElem b)
        => JsonSerializer.Serialize(new
        { b.BevetelezesId, b.Bizonylatszam, b.Letrehozva });

    /// <summary>
    /// Reads without the lock file, sharing read and delete so another writer can still delete or
    /// rename the file. A missing file or folder yields an empty version-1 state with revision 0
    /// for this scope, which is the base for the first save. Malformed JSON becomes
    /// InvalidDataException, so a damaged file is never treated as empty and overwritten.
    /// </summary>
    internal NavBevetelezesKapcsolatok Betolt()
    {
        try
        {
            using FileStream folyam = new(fajl, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            using JsonDocument gy = JsonDocument.Parse(folyam);
            NavTaroltJsonEllenorzo.EgyertelmuJson(gy.RootElement);
            // The null-forgiving result is safe to pass on because Ellenoriz rejects a null state.
            NavBevetelezesKapcsolatok r = JsonSerializer.Deserialize<NavBevetelezesKapcsolatok>(gy.RootElement)!;
            Ellenoriz(r);
            return r;
        }
        catch (FileNotFoundException) { return new(1, azonossag, 0, Array.Empty<NavBevetelezesKapcsolat>()); }
        catch (DirectoryNotFoundException) { return new(1, azonossag, 0, Array.Empty<NavBevetelezesKapcsolat>()); }
        catch (JsonException e)
        {
            throw new InvalidDataException("A mentett NAV–bevételezés kapcsolatok sérültek; nem írtuk felül őket.", e);
        }
    }

    /// <summary>
    /// Links one receipt to one invoice. Repeating an identical pair is not an error: Ment gets the
    /// unchanged list, checks the revision, runs forrasMentes under the lock and writes nothing. If
    /// the receipt id or the invoice key is used by another link, the caller must unlink first.
    /// eredeti, when given, is stored as the original receipt id and key, which Ellenoriz requires
    /// to differ from the new id.
    /// </summary>
    internal NavBevetelezesKapcsolatok Kot(
        NavBevetelezesKapcsolatok állapot, BevetelezesListaElem bev, NavSzamlaKivonat számla,
        Action? forrasMentes = null, BevetelezesListaElem? eredeti = null)
    {
        // bev must be non-null with a positive id; a null invoice is rejected too.
        if (bev is not { BevetelezesId: > 0 } || számla is null)
            throw new ArgumentException("Válassz számlát és bevételezést.");
        NavBevetelezesKapcsolat uj = new(
            bev.BevetelezesId, BevetelezesKulcs(bev), NavBejovoTarolo.SzamlaKulcs(számla))
        {
            EredetiBevetelezesId = eredeti?.BevetelezesId,
            EredetiBevetelezesKulcs = eredeti is null ? null : BevetelezesKulcs(eredeti)
        };
        if (állapot.Kapcsolatok.Any(k => k.BevetelezesId == uj.BevetelezesId
                                         && k.BevetelezesKulcs == uj.BevetelezesKulcs
                                         && k.NavSzamlaKulcs == uj.NavSzamlaKulcs))
            return Ment(állapot, állapot.Kapcsolatok, null, forrasMentes);
        if (állapot.Kapcsolatok.Any(k => k.BevetelezesId == uj.BevetelezesId || k.NavSzamlaKulcs == uj.NavSzamlaKulcs))
            throw new InvalidOperationException(
                "A számla vagy a bevételezés már össze van kapcsolva. Előbb bontsd a korábbi kapcsolatot.");
        return Ment(állapot, állapot.Kapcsolatok.Append(uj).ToArray(), null, forrasMentes);
    }

    /// <summary>
    /// Links one invoice to two or more receipts, all marked Megosztott. Only the invoice side is
    /// checked here. A receipt that already has a link, or appears twice in the array, is rejected
    /// later by Ellenoriz inside Ir, because each receipt id may occur once in the whole list.
    /// </summary>
    internal NavBevetelezesKapcsolatok KotMegosztottan(
        NavBevetelezesKapcsolatok állapot, BevetelezesListaElem[] bevételezések, NavSzamlaKivonat számla)
    {
        string kulcs = NavBejovoTarolo.SzamlaKulcs(számla);
        NavBevetelezesKapcsolat[] tobbi = bevételezések.Select(r => new NavBevetelezesKapcsolat(
            r.BevetelezesId, BevetelezesKulcs(r), kulcs) { Megosztott = true }).ToArray();
        if (tobbi.Length < 2
            || állapot.Kapcsolatok.Any(k => k.NavSzamlaKulcs == kulcs))
            throw new InvalidOperationException("A megosztott számlakapcsolat nem rögzíthető.");
        return Ment(állapot, állapot.Kapcsolatok.Concat(tobbi).ToArray());
    }

    /// <summary>
    /// Drops links whose receipt is gone according to létezik. In read-only licence mode it returns
    /// the state untouched instead of failing the write check. When nothing is removed it returns
    /// the same instance without locking or writing.
    /// </summary>
    internal NavBevetelezesKapcsolatok ToroltBevetelezesekKapcsolataitEltavolit(
        NavBevetelezesKapcsolatok állapot, Func<int, bool> létezik)
    {
        if (BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato)
            return állapot;
        var benne = állapot.Kapcsolatok.Where(k => létezik(k.BevetelezesId)).ToArray();
        return benne.Length == állapot.Kapcsolatok.Count ? állapot : Ment(állapot, benne);
    }

    /// <summary>
    /// Removes the link by record equality; if it matches nothing, the list serializes identically
    /// and Ment writes nothing.
    /// </summary>
    internal NavBevetelezesKapcsolatok Bont(NavBevetelezesKapcsolatok állapot, NavBevetelezesKapcsolat kapcsolat)
        => Ment(állapot, állapot.Kapcsolatok.Where(k => k != kapcsolat).ToArray());

    /// <summary>
    /// Attaches a second-level plan to a non-shared link that equals an entry of the current state,
    /// and sets its saved flag.
    /// </summary>
    internal NavBevetelezesKapcsolatok RogzitMasodikSzintet(
        NavBevetelezesKapcsolatok állapot, NavBevetelezesKapcsolat kapcsolat, NavMasodikSzintTerv terv)
    {
        if (kapcsolat.Megosztott || !állapot.Kapcsolatok.Contains(kapcsolat) || terv is null)
            throw new InvalidOperationException("A második szinthez mentett első szintű kapcsolat szükséges.");
        return Ment(állapot, állapot.Kapcsolatok.Select(
            k => k == kapcsolat ? k with { MasodikSzint = terv, MasodikSzintMentve = true } : k).ToArray());
    }

    /// <summary>
    /// Records a link with a historical source id. The receipt must be closed, not voided and
    /// without a supplier id. A plan, if given, must use the same source id and have an empty Kodok
    /// array; null Kodok is rejected as well.
    /// </summary>
    internal NavBevetelezesKapcsolatok RogzitTortenetiKapcsolatot(
        NavBevetelezesKapcsolatok állapot, BevetelezesListaElem bev, NavSzamlaKivonat számla,
        int forrasId, NavMasodikSzintTerv? terv)
    {
        if (bev is null || !bev.Lezart || bev.Ervenytelenitve || bev.BeszallitoId is not null || számla is null
            || forrasId <= 0 || terv is not null && (terv.ForrasId != forrasId || terv.Kodok is not { Length: 0 }))
            throw new InvalidOperationException("A történeti kapcsolat nem rögzíthető.");
        string bevetelezesKulcs = BevetelezesKulcs(bev), szamlaKulcs = NavBejovoTarolo.SzamlaKulcs(számla);
        // Collects every link touching either side. With none, a new link is appended carrying the
        // plan and a saved flag that is true only when a plan was given.
        var erintett = állapot.Kapcsolatok.Where(k
            => k.BevetelezesId == bev.BevetelezesId || k.NavSzamlaKulcs == szamlaKulcs).ToArray();
        if (erintett.Length == 0)
            return Ment(állapot, állapot.Kapcsolatok.Append(new(
                bev.BevetelezesId, bevetelezesKulcs, szamlaKulcs, terv, terv is not null) {
                TortenetiForrasId = forrasId
            }).ToArray());
        // Otherwise exactly one link may exist, and it must be this same pair with the same source
        // and not shared, so repeating the call succeeds. Without a plan the state comes back
        // unchanged and unwritten; with one it is stored through RogzitMasodikSzintet.
        if (erintett is not [{ } k] || k.BevetelezesKulcs != bevetelezesKulcs || k.NavSzamlaKulcs != szamlaKulcs
            || k.TortenetiForrasId != forrasId || k.Megosztott)
            throw new InvalidOperationException("A számlának vagy bevételezésnek már van másik kapcsolata.");
        return terv is null ? állapot : RogzitMasodikSzintet(állapot, k, terv);
    }

    /// <summary>
    /// Adds or removes one excluded NAV item, matched by Sorszam, and keeps the list sorted. The
    /// plan is cleared because Ellenoriz requires its KihagyottIndexek count to equal the number of
    /// exclusions: a plan built with 2 exclusions would fail once a third is added.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentKihagyast(
        NavBevetelezesKapcsolatok állapot, NavBevetelezesKapcsolat kapcsolat, NavKihagyottTetel tetel, bool kihagy)
    {
        if (kapcsolat.Megosztott || !állapot.Kapcsolatok.Contains(kapcsolat))
            throw new InvalidOperationException("A kihagyáshoz mentett első szintű kapcsolat szükséges.");
        var uj = kapcsolat.KihagyottTetelek.Where(t => t.Sorszam != tetel.Sorszam);
        if (kihagy)
            uj = uj.Append(tetel);
        return Ment(állapot, állapot.Kapcsolatok.Select(
            k => k == kapcsolat ? k with
            {
                KihagyottTetelek = uj.OrderBy(t => t.Sorszam).ToArray(),
                MasodikSzint = null,
                MasodikSzintMentve = false
            } : k).ToArray());
    }

    /// <summary>
    /// Adds an automatic take-over exclusion; a null list counts as empty. An identical entry still
    /// goes through Ment, so the revision is checked but nothing is written. An entry with the same
    /// Sorszam but different content is replaced. Unlike the other item lists, this keeps the
    /// second-level plan.
    /// </summary>
    internal NavBevetelezesKapcsolatok KizarAutomatikusAtvetelt(
        NavBevetelezesKapcsolatok allapot, NavBevetelezesKapcsolat kapcsolat, NavKihagyottTetel tetel)
    {
        if (kapcsolat.Megosztott || !allapot.Kapcsolatok.Contains(kapcsolat))
            throw new InvalidOperationException("A sorkötés visszavonásához mentett első szintű kapcsolat szükséges.");
        var jelenlegi = kapcsolat.AutomatikusAtvetelKizarasok ?? Array.Empty<NavKihagyottTetel>();
        if (jelenlegi.Contains(tetel)) return Ment(allapot, allapot.Kapcsolatok);
        var ujLista = jelenlegi.Where(s => s.Sorszam != tetel.Sorszam).Append(tetel).OrderBy(s => s.Sorszam).ToArray();
        return Ment(allapot, allapot.Kapcsolatok.Select(
            k => k == kapcsolat ? k with { AutomatikusAtvetelKizarasok = ujLista } : k).ToArray());
    }

    /// <summary>
    /// Marks a NAV item as a manual fee. The item must not already be excluded or manually paired,
    /// since Ellenoriz forbids those overlaps. A fee with the same Sorszam is replaced, and the
    /// plan is cleared.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentKeziDijat(
        NavBevetelezesKapcsolatok allapot, NavBevetelezesKapcsolat kapcsolat, NavKihagyottTetel tetel)
    {
        if (kapcsolat.Megosztott || !allapot.Kapcsolatok.Contains(kapcsolat) ||
            kapcsolat.KihagyottTetelek.Any(k => k.Sorszam == tetel.Sorszam) ||
            kapcsolat.KeziTetelParok.Any(k => k.NavSorszam == tetel.Sorszam))
            throw new InvalidOperationException("A díjhoz pár nélküli, érvényes NAV-tétel szükséges.");
        var dijak = kapcsolat.KeziDijTetelek.Where(d => d.Sorszam != tetel.Sorszam)
            .Append(tetel).OrderBy(d => d.Sorszam).ToArray();
        return Ment(allapot, allapot.Kapcsolatok.Select(
            k => k == kapcsolat ? k with { KeziDijTetelek = dijak, MasodikSzint = null, MasodikSzintMentve = false } : k).ToArray());
    }

    /// <summary>
    /// Merges manual item pairs, which may not point at excluded or fee items. An old pair is
    /// dropped when a new one shares its NAV number or its local index, keeping both sides
    /// one-to-one. Old (1,0),(2,1) plus new (3,1) gives (1,0),(3,1), ordered by NavSorszam.
    /// Duplicates inside ujParok are caught by Ellenoriz.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentKeziTetelParokat(
        NavBevetelezesKapcsolatok allapot, NavBevetelezesKapcsolat kapcsolat, IReadOnlyList<NavKeziTetelPar> ujParok)
    {
        if (kapcsolat.Megosztott || !allapot.Kapcsolatok.Contains(kapcsolat) ||
            kapcsolat.KihagyottTetelek.Concat(kapcsolat.KeziDijTetelek)
                .Any(t => ujParok.Any(p => t.Sorszam == p.NavSorszam)))
            throw new InvalidOperationException("A tételkötéshez érvényes első szintű kapcsolat szükséges.");
        var parok = kapcsolat.KeziTetelParok
            .Where(p => !ujParok.Any(uj => uj.NavSorszam == p.NavSorszam || uj.HelyiIndex == p.HelyiIndex))
            .Concat(ujParok)
            .OrderBy(p => p.NavSorszam)
            .ToArray();
        return Ment(allapot, allapot.Kapcsolatok.Select(k => k == kapcsolat
            ? k with { KeziTetelParok = parok, MasodikSzint = null, MasodikSzintMentve = false }
            : k).ToArray());
    }

    /// <summary>
    /// Replaces approved price pairs by HelyiIndex and orders them by it; unlike the manual lists,
    /// this keeps the second-level plan.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentJovahagyottArTetelParokat(
        NavBevetelezesKapcsolatok allapot, NavBevetelezesKapcsolat kapcsolat, IReadOnlyList<NavJovahagyottArTetelPar> ujParok)
    {
        if (kapcsolat.Megosztott || !allapot.Kapcsolatok.Contains(kapcsolat))
            throw new InvalidOperationException("A tételkötéshez érvényes első szintű kapcsolat szükséges.");
        var helyiIndexek = ujParok.Select(p => p.HelyiIndex).ToHashSet();
        var parok = kapcsolat.JovahagyottArTetelParok
            .Where(p => !helyiIndexek.Contains(p.HelyiIndex)).Concat(ujParok)
            .OrderBy(p => p.HelyiIndex).ToArray();
        return Ment(allapot, allapot.Kapcsolatok.Select(k => k == kapcsolat
            ? k with { JovahagyottArTetelParok = parok } : k).ToArray());
    }

    /// <summary>
    /// Runs művelet under the lock after the revision check and validation of the unchanged links.
    /// Nothing is written, and an exception from művelet propagates.
    /// </summary>
    internal void EllenorzottMuvelet(NavBevetelezesKapcsolatok állapot, Action művelet)
        => Ment(állapot, állapot.Kapcsolatok, null, művelet);

    /// <summary>
    /// Replaces the rule with the same Kulcs or appends it; Ment writes only when the resulting
    /// sequence differs from the stored one.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentCsomagSzabalyt(
        NavBevetelezesKapcsolatok állapot, NavCsomagSzabaly szabaly)
        => Ment(állapot, állapot.Kapcsolatok, állapot.CsomagSzabalyok
            .Where(s => s.Kulcs != szabaly.Kulcs).Append(szabaly).ToArray());

    /// <summary>
    /// Uses the same lock, reload and check sequence as Ment, but either mismatch raises
    /// NavKapcsolatiAllapotValtozottKivetel. Both tables are replaced as given. If both already
    /// equal the stored ones in order, the current state is returned and the revision stays the
    /// same.
    /// </summary>
    internal NavBevetelezesKapcsolatok MentElolegUgyleteket(
        NavBevetelezesKapcsolatok state, IReadOnlyList<NavElolegUgyletKapcsolat> links,
        IReadOnlyList<NavElolegUgyletKapcsolat> exclusions)
    {
        BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
        Directory.CreateDirectory(Path.GetDirectoryName(fajl)!);
        using FileStream zar = new(fajl + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Betolt();
        if (current.Revizio != state.Revizio || current.Azonossag != state.Azonossag)
            throw new NavKapcsolatiAllapotValtozottKivetel();
        if (current.ElolegUgyletek.SequenceEqual(links)
            && current.ElolegUgyletKizarasok.SequenceEqual(exclusions)) return current;
        var next = current with { Revizio = checked(current.Revizio + 1), ElolegUgyletek = links,
            ElolegUgyletKizarasok = exclusions };
        Ellenoriz(next);
        AtomiFajlIro.Ir(fajl, JsonSerializer.SerializeToUtf8Bytes(next), true);
        return next;
    }

    /// <summary>
    /// The lock file is opened with FileShare.None and held until return, so writers using this
    /// path take turns. Because the file is reloaded inside the lock, the caller's state serves
    /// only as the base for the check. A different identity means the caller's view belongs to
    /// another scope; a different revision means someone saved in between.
    /// </summary>
    private NavBevetelezesKapcsolatok Ment(
        NavBevetelezesKapcsolatok állapot, IReadOnlyList<NavBevetelezesKapcsolat> linkek,
        IReadOnlyList<NavCsomagSzabaly>? szabalyok = null, Action? kapcsolatElottiMentes = null)
    {
        BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
        Directory.CreateDirectory(Path.GetDirectoryName(fajl)!);
        using FileStream zar = new(fajl + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var aktualis = Betolt();
        if (aktualis.Azonossag != állapot.Azonossag)
            throw new InvalidOperationException("A kapcsolatok közben megváltoztak. Nyisd meg újra a nézetet a friss állapothoz.");
        if (aktualis.Revizio != állapot.Revizio) throw new NavKapcsolatiAllapotValtozottKivetel();
        // The pre-save action runs only after the proposed links pass validation and before any
        // write, so if it throws, the link file stays unchanged.
        if (kapcsolatElottiMentes != null)
        {
            Ellenoriz(aktualis with { Kapcsolatok = linkek });
            kapcsolatElottiMentes();
        }
        // Links are compared by serialized bytes, so equal content in a new list counts as
        // unchanged and uses up no revision. Rules are compared element by element, and a null
        // szabalyok keeps the stored rules.
        if (!JsonSerializer.SerializeToUtf8Bytes(aktualis.Kapcsolatok).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(linkek))
            || (szabalyok != null && !aktualis.CsomagSzabalyok.SequenceEqual(szabalyok)))
        {
            aktualis = Ir(aktualis, linkek, szabalyok);
        }
        return aktualis;
    }

    /// <summary>
    /// Raises the revision with checked arithmetic, so an overflow throws instead of wrapping. The
    /// state is validated before the file is replaced, so a state that breaks the rules is never
    /// written.
    /// </summary>
    private NavBevetelezesKapcsolatok Ir(
        NavBevetelezesKapcsolatok jelenlegi, IReadOnlyList<NavBevetelezesKapcsolat> linkek,
        IReadOnlyList<NavCsomagSzabaly>? szabalyok = null)
    {
        var uj = jelenlegi with { Revizio = checked(jelenlegi.Revizio + 1), Kapcsolatok = linkek,
            CsomagSzabalyok = szabalyok ?? jelenlegi.CsomagSzabalyok };
        Ellenoriz(uj);
        AtomiFajlIro.Ir(fajl, JsonSerializer.SerializeToUtf8Bytes(uj), true);
        return uj;
    }

    /// <summary>
    /// Throws InvalidDataException on the first broken rule; it runs on each load and before each
    /// write.
    /// </summary>
    private void Ellenoriz(NavBevetelezesKapcsolatok állapot)
    {
        if (állapot is null || állapot.Verzio != 1 || állapot.Azonossag != azonossag
            || állapot.Revizio < 0 || állapot.Kapcsolatok is null)
            throw new InvalidDataException("Ismeretlen vagy eltérő adatbázishoz tartozó NAV–bevételezés kapcsolatok.");
        // Each pairing table must be non-null and free of duplicates, and each entry needs two
        // non-blank keys that differ.
        foreach (IReadOnlyList<NavElolegUgyletKapcsolat>? tabla
                 in new[] { állapot.ElolegUgyletek, állapot.ElolegUgyletKizarasok })
            if (tabla is not null && tabla.Distinct().Count() == tabla.Count
                && !tabla.Any(k => k is null || string.IsNullOrWhiteSpace(k.ElolegKulcs)
                    || string.IsNullOrWhiteSpace(k.VegszamlaKulcs) || k.ElolegKulcs == k.VegszamlaKulcs))
                continue;
            else throw new InvalidDataException("Hibás előleg–végszámla ügyletkapcsolat.");
        // No pairing may be both linked and excluded, and no key used as ElolegKulcs may also
        // appear as VegszamlaKulcs among the links.
        if (állapot.ElolegUgyletek.Intersect(állapot.ElolegUgyletKizarasok).Any()
            || állapot.ElolegUgyletek.Select(k => k.ElolegKulcs).Intersect(
                állapot.ElolegUgyletek.Select(k => k.VegszamlaKulcs)).Any())
            throw new InvalidDataException("Ellentmondó előleg–végszámla ügyletkapcsolat.");
        // Each rule needs positive product and source ids, a non-null Cikkszam, a positive
        // Darabszam, units that Atvalthato accepts, and a unique Kulcs; HashSet.Add returning
        // false flags the duplicate.
        var csomagKulcsok = new HashSet<NavCsomagSzabalyKulcs>();
        if (állapot.CsomagSzabalyok is null || állapot.CsomagSzabalyok.Any(s => s?.Kulcs is not { TermekId: > 0, ForrasId: > 0, Cikkszam: not null }
            || s.Atvaltas is not { Darabszam: > 0 } || !NavBevetelezesTermekPotlasKezelo.Atvalthato(
                s.Kulcs.NavEgyseg, s.Kulcs.HelyiEgyseg, s.Atvaltas.Csomagolas) || !csomagKulcsok.Add(s.Kulcs)))
            throw new InvalidDataException("Hiányos vagy többszörös NAV-os csomagolási szabály.");
        // bevetelezesek lets each receipt id appear once across all links. navKulcsok counts links
        // per invoice key, so a non-shared link must be alone on its invoice, while shared links
        // may share one.
        HashSet<int> bevetelezesek = new();
        var navKulcsok = állapot.Kapcsolatok.Where(k => k is not null).ToLookup(k => k.NavSzamlaKulcs);
        foreach (var kapcsolat in állapot.Kapcsolatok)
        {
            // Original receipt id and key must be both set or both empty, and the id must be
            // positive and not the link's own. A null link passes this check and fails the next
            // one.
            if (kapcsolat is not null && (kapcsolat.EredetiBevetelezesId is not null
                != !string.IsNullOrWhiteSpace(kapcsolat.EredetiBevetelezesKulcs)
                || kapcsolat.EredetiBevetelezesId is <= 0 || kapcsolat.EredetiBevetelezesId == kapcsolat.BevetelezesId))
                throw new InvalidDataException("Hibás eredeti bevételezési kapcsolat.");
            if (kapcsolat is null || kapcsolat.BevetelezesId <= 0 || string.IsNullOrWhiteSpace(kapcsolat.BevetelezesKulcs)
                || string.IsNullOrWhiteSpace(kapcsolat.NavSzamlaKulcs) || !bevetelezesek.Add(kapcsolat.BevetelezesId)
                || !kapcsolat.Megosztott && navKulcsok[kapcsolat.NavSzamlaKulcs].Count() > 1
                || kapcsolat.Megosztott && kapcsolat.MasodikSzint is not null)
                throw new InvalidDataException("Hiányos vagy többszörös NAV–bevételezés kapcsolat.");
            // The invoice key must be a JSON array of exactly three strings: eight ASCII digits, a
            // non-blank value, and a value that is empty or a positive integer. A key that is not
            // valid JSON throws JsonException here; Betolt reports that as damaged data, but
            // inside Ir it propagates unchanged.
            string[]? navAzonosito = JsonSerializer.Deserialize<string[]>(kapcsolat.NavSzamlaKulcs);
            if (navAzonosito is not [{ Length: 8 } teljesitesDatum, var sorozat, var kitoltve]
                || !teljesitesDatum.All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(sorozat)
                || kitoltve is null || kitoltve.Length > 0 && (!int.TryParse(kitoltve, out int naprokon) || naprokon <= 0))
                throw new InvalidDataException("Hibás NAV-számlaazonosító a mentett kapcsolatban.");
            // A saved flag requires a plan, and any plan must pass ErvenyesTerv.
            if (kapcsolat.MasodikSzintMentve && kapcsolat.MasodikSzint is null || kapcsolat.MasodikSzint is not null
                && !NavMasodikSzintKezelo.ErvenyesTerv(kapcsolat.MasodikSzint))
                throw new InvalidDataException("Hibás második szintű tételkapcsolat.");
            // A historical source id must be positive and only appear on non-shared links, and it
            // must equal the plan's ForrasId when a plan exists.
            if (kapcsolat.TortenetiForrasId is { } forrasId
                && (forrasId <= 0 || kapcsolat.Megosztott || kapcsolat.MasodikSzint is { } forras
                    && forras.ForrasId != forrasId))
                throw new InvalidDataException("Hibás történeti beszerzési forrás a kapcsolatban.");
            // Each item list must be non-null and empty on shared links. Each entry carries a
            // 64-character hexadecimal Lenyomat, and indexes must not repeat.
            if (kapcsolat.JovahagyottArTetelParok is null || kapcsolat.Megosztott && kapcsolat.JovahagyottArTetelParok.Length > 0
                || kapcsolat.JovahagyottArTetelParok.Any(p => p is null || p.HelyiIndex < 0 || p.Lenyomat is not { Length: 64 }
                    || !p.Lenyomat.All(Uri.IsHexDigit))
                || kapcsolat.JovahagyottArTetelParok.Select(p => p.HelyiIndex).Distinct().Count()
                    != kapcsolat.JovahagyottArTetelParok.Length)
                throw new InvalidDataException("Hibás jóváhagyott ár–mennyiség tételkapcsolat.");
            if (kapcsolat.KeziTetelParok is null || kapcsolat.Megosztott && kapcsolat.KeziTetelParok.Length > 0
                || kapcsolat.KeziTetelParok.Any(p => p is null || p.NavSorszam <= 0 || p.HelyiIndex < 0
                    || p.Lenyomat is not { Length: 64 } || !p.Lenyomat.All(Uri.IsHexDigit))
                || kapcsolat.KeziTetelParok.Select(p => p.NavSorszam).Distinct().Count() != kapcsolat.KeziTetelParok.Length
                || kapcsolat.KeziTetelParok.Select(p => p.HelyiIndex).Distinct().Count() != kapcsolat.KeziTetelParok.Length)
                throw new InvalidDataException("Hibás kézi NAV-tételkapcsolat.");
            // The exclusion count must match the plan's KihagyottIndexek length, which is why
            // editing exclusions, fees or manual pairs clears the plan.
            if (kapcsolat.KihagyottTetelek is null || kapcsolat.Megosztott && kapcsolat.KihagyottTetelek.Length > 0
                || kapcsolat.KihagyottTetelek.Any(t => t is null || t.Sorszam <= 0 || t.Lenyomat?.Length != 64
                    || !t.Lenyomat.All(Uri.IsHexDigit))
                || kapcsolat.KihagyottTetelek.Select(t => t.Sorszam).Distinct().Count() != kapcsolat.KihagyottTetelek.Length
                || kapcsolat.MasodikSzint is not null && kapcsolat.MasodikSzint.KihagyottIndexek.Length != kapcsolat.KihagyottTetelek.Length)
                throw new InvalidDataException("Hibás NAV-tételkihagyás.");
            // A fee item may not share its NAV number with an excluded item or a manual pair.
            if (kapcsolat.KeziDijTetelek is null || kapcsolat.Megosztott && kapcsolat.KeziDijTetelek.Length > 0
                || kapcsolat.KeziDijTetelek.Any(t => t is null || t.Sorszam <= 0 || t.Lenyomat?.Length != 64
                    || !t.Lenyomat.All(Uri.IsHexDigit))
                || kapcsolat.KeziDijTetelek.Select(t => t.Sorszam).Distinct().Count() != kapcsolat.KeziDijTetelek.Length
                || kapcsolat.KeziDijTetelek.Any(d => kapcsolat.KihagyottTetelek.Any(k => k.Sorszam == d.Sorszam)
                    || kapcsolat.KeziTetelParok.Any(k => k.NavSorszam == d.Sorszam)))
                throw new InvalidDataException("Hibás kézi NAV-díjbesorolás.");
            // AutomatikusAtvetelKizarasok may be null; when present it follows the same rules as
            // the other item lists.
            if (kapcsolat.AutomatikusAtvetelKizarasok is { } kizarasok
                && (kapcsolat.Megosztott && kizarasok.Length > 0
                    || kizarasok.Any(t => t is null || t.Sorszam <= 0 || t.Lenyomat?.Length != 64
                    || !t.Lenyomat.All(Uri.IsHexDigit))
                    || kizarasok.Select(t => t.Sorszam).Distinct().Count() != kizarasok.Length))
                throw new InvalidDataException("Hibás NAV automatikus átvételi kizárás.");
        }
    }
}
