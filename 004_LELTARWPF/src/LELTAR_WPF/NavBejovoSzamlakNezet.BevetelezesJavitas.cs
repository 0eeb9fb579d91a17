/*
 * Saves or finalizes a correction of a received-goods booking that is matched against a NAV
 * incoming invoice, and finds and stores pairings between NAV invoice lines and local booking
 * lines. MentBevetelezesJavitast commits pending grid edits and revalidates the source
 * fingerprint, skipped NAV lines and selling prices. It then fills transient fields on the
 * correction data, hands that data to the save or finalize routine and resets those fields in a
 * finally block. TetelparJavaslatokMentese builds suggestions with KeresKeziTetelparJavaslatokat,
 * asks for confirmation, then recomputes them and refuses to store anything if the documents or
 * suggestions changed meanwhile. The termekJavitasMenteseFut flag blocks a second save while one
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet : UserControl
{
    /// <summary>
    /// Returns true only after a successful save or finalization. False means the user cancelled, a
    /// grid edit did not commit, a price error was shown or the save routine declined. jovahagy is
    /// the yes/no prompt used for the rounding approval, and also for the price error jump when not
    /// finalizing. Other validation failures throw InvalidOperationException.
    /// </summary>
    internal bool MentBevetelezesJavitast(Func<string, bool> jovahagy, bool veglegesit = false)
    {
        // While a save is already running, a second call returns false at once.
        if (termekJavitasMenteseFut) return false;
        arraVaroMentes = null;
        // Both the cell and the row edit must commit, otherwise a value still being typed in the
        // grid would be left out of the saved data.
        if (!bevetelezesTetelLista.CommitEdit(DataGridEditingUnit.Cell, true)
                || !bevetelezesTetelLista.CommitEdit(
                        DataGridEditingUnit.Row, true)) return false;
        EllenorizAdatbazisCseret(true);
        // The correction and the data set are captured once, so every fingerprint check and the
        // save itself work on the same objects.
        TermekJavitas javitas = termekJavitas;
        DataSet db = adatbazis;
        EllenorizForrasUjjlenyomatot(
                db, javitas);
        BevetelezesSzamlaVegosszegek ellenorzettVegosszegek = null;
        if (veglegesit)
        {
            // Finalization first asks about package price suggestions. The source fingerprint is
            // checked again afterwards, because the data may have changed while that dialog was
            // open.
            if (!JovahagyCsomagArJavaslatokat()) return false;
            EllenorizForrasUjjlenyomatot(
                    db, javitas);
            (NavBejovoTetelSor[] balSorok,
                    BevetelezesTetelElem[] jobbSorok) = Tetelsorok();
            // A null result means the skipped-line marks no longer fit the current NAV lines, and
            // this is treated as an error.
            int[] kihagyottIndexek = NavMasodikSzintKezelo.KihagyottIndexek(
                    balSorok, AktivElsoSzint().KihagyottTetelek)
                    ?? throw new InvalidOperationException(
                            "A kihagyott NAV-tétel megváltozott. Ellenőrizd a kihagyás jelölését.");
            string akadaly = NavMasodikSzintKezelo.Akadaly(
                    szamla, balSorok, jobbSorok, tetelParok,
                    szamlaKedvezmenyek, true, kihagyottIndexek);
            if (akadaly is not null) throw new InvalidOperationException(akadaly);
            // When NAV lines are skipped, the invoice totals are compared after removing them. The
            // local net and gross sums are then stored as totals already verified against NAV.
            if (kihagyottIndexek.Length != 0)
            {
                if (!NavMasodikSzintKezelo.EgyeznekAVegosszegek(
                        szamla, balSorok, jobbSorok, kihagyottIndexek, null, false))
                    throw new InvalidOperationException(
                            "A kihagyott tételek levonása után a NAV-végösszeg "
                            + "nem egyezik a bevételezéssel.");
                ellenorzettVegosszegek = new BevetelezesSzamlaVegosszegek(
                        jobbSorok.Sum(s => s.NettoErtek),
                        jobbSorok.Sum(s => s.BruttoErtek));
            }
        }

        (DataRow Sor, string ArKod)? eladasiArHiba = veglegesit
                ? BevetelezesEladasiArEllenorzo.HibasTetelek(
                        javitas.Adatok, db.Tables["leltar"]).FirstOrDefault()
                : ElsoBevetelezesiArHiba();
        // The error is acted on only when both the row and the price code are present. Finalizing
        // uses the full check over the leltar table, while a plain save takes the first error from
        // ElsoBevetelezesiArHiba.
        if (eladasiArHiba is { Sor: { } hibasSor, ArKod: { } arKod })
        {
            MutatBevetelezesiArHibat(arKod);
            HibasEladasiArraUgrik(hibasSor,
                    veglegesit ? null : jovahagy);
            return false;
        }

        // From here the flag disables the pairing buttons. The finally block clears it on every
        // exit path, including exceptions and declined prompts.
        termekJavitasMenteseFut = true;
        FrissitTermekParositasGombokat();
        try
        {
            BevetelezesiMunkalapAdatok mentettAdatok = javitas.Adatok;
            // Deleted correction rows are read in their Original version, since a deleted DataRow
            // keeps its values only there. Only non-null product IDs are kept, each once.
            mentettAdatok.BontottUjNavTermekek =
                    javitas.ToroltSorok.Values
                            .Select(sor => LetrehozottTermekId(
                                    sor, DataRowVersion.Original))
                            .OfType<int>().Distinct().ToArray();
            mentettAdatok.BontottNavKodForrasok =
                    javitas.ToroltSorok.Values
                            .Select(sor => BontottKodokForrasa(
                                    sor, DataRowVersion.Original))
                            .OfType<BevetelezesNavForras>().ToArray();
            // For each supplemented row, the added article codes and barcodes are merged into the
            // row's stored NAV source. Rows with neither, or without a valid source, are left
            // unchanged.
            foreach ((int sorszam, DataRow sor) in javitas.Potlasok)
            {
                BevetelezesNavForras.CikkszamKotes[] hozzaadottak =
                        javitas.HozzaadottKodok.GetValueOrDefault(sorszam);
                string[] hozzaadottVonalkodok =
                        javitas.HozzaadottVonalkodok.GetValueOrDefault(sorszam);
                if (hozzaadottak is null && hozzaadottVonalkodok is null) continue;
                BevetelezesNavForras forrasAdat = BevetelezesNavForras.Ervenyes(sor);
                if (forrasAdat is not null)
                    BevetelezesNavForras.Ir(sor, forrasAdat with
                    {
                        HozzaadottKodok = new(hozzaadottak, hozzaadottVonalkodok)
                    });
            }
            mentettAdatok.SzamlaVegosszegek = NavSzamlaVegosszegek(mentettAdatok);
            mentettAdatok.NavKihagyassalEllenorzottVegosszegek =
                    ellenorzettVegosszegek;
            // For a closed booking the rounding check may require explicit approval. When the user
            // confirms, the approval object is attached to the saved data.
            if (mentettAdatok.Lezart)
            {
                BevetelezesSzamlaEllenorzes kerekitesEllenorzes =
                        BevetelezesSzamlaEllenorzo.Ellenoriz(
                                mentettAdatok, db.Tables["leltar"]);
                if (!kerekitesEllenorzes.Engedelyezett
                        && kerekitesEllenorzes.Jovahagyas is not null)
                {
                    if (!jovahagy(kerekitesEllenorzes.Uzenet
                            + "\n\nEllenőrizted a számlát, és jóváhagyod a mentést?"))
                        return false;
                    // The confirmation dialog leaves time for other changes, so the fingerprint is
                    // rechecked before the approval is used.
                    EllenorizForrasUjjlenyomatot(
                            db, javitas);
                    mentettAdatok.KerekitesJovahagyas =
                            kerekitesEllenorzes.Jovahagyas;
                }
            }
            if (!(veglegesit
                    ? BevetelezesVeglegesitese(mentettAdatok)
                    : BevetelezesJavitasMentese(mentettAdatok)))
                return false;
            // The pending NAV draft for this pair and the correction draft are dropped only after
            // a successful save, so a failed save keeps them.
            mentendoNavPiszkozatok.Remove(JavitasiParja(javitas));
            UritJavitasiPiszkozatot();
            EllenorizAdatbazisCseret(true);
            allapotSzoveg.Text = veglegesit
                    ? "A bevételezés véglegesítve, a készlet elszámolva."
                    : "A bevételezés javítása mentve.";
            return true;
        }
        finally
        {
            // These fields serve only one save attempt. Resetting them keeps stale verified totals
            // or split lists out of a later save.
            javitas.Adatok.NavKihagyassalEllenorzottVegosszegek = null;
            javitas.Adatok.BontottUjNavTermekek = [];
            javitas.Adatok.BontottNavKodForrasok = [];
            termekJavitasMenteseFut = false;
            FrissitTermekParositasGombokat();
        }
    }

    /// <summary>
    /// Throws if the booking changed since the correction draft was started. It also throws if a
    /// supplemented row points to a product that is missing from the leltar table or fails the code
    /// owner check. A null stored fingerprint skips the first check.
    /// </summary>
    internal static void EllenorizJavitasForrasat(DataSet db, TermekJavitas javitas,
            int forrasId, IEnumerable<NavBejovoTetelSor> balSorok)
    {
        if (javitas.ForrasUjjlenyomat is not null
                && javitas.ForrasUjjlenyomat
                        != MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(
                                db, "NavBevetelezesJavitas",
                                javitas.Adatok.BevetelezesId!.Value))
            throw new InvalidOperationException(
                    "A bevételezés időközben megváltozott. Vesd el a piszkozatot, és "
                    + "kezdd újra a javítást.");
        foreach ((int sorszam, DataRow pot) in javitas.Potlasok)
        {
            int termekId = pot.Field<int>("termek_id");
            // Rows.Find needs a primary key on the leltar table. A deleted or detached row counts
            // as missing.
            DataRow termekSor = db.Tables["leltar"].Rows.Find(termekId);
            if (termekSor is null || termekSor.RowState is DataRowState.Deleted
                    or DataRowState.Detached)
                throw new InvalidOperationException(
                        "A pótolt tétel terméke már nem található a terméktörzsben.");
            // Single throws when no NAV line, or more than one, has the supplemented row's
            // sorszam, so duplicate line numbers also stop the check.
            NavBejovoTermekFelvitel.EllenorizKodTulajdonost(
                    db, balSorok.Single(r => r.Tetel.Sorszam == sorszam),
                    forrasId, termekId);
        }
    }

    /// <summary>
    /// Errors from discarding the draft are reported through MuveletHiba instead of escaping the
    /// event handler.
    /// </summary>
    private void BevetelezesJavitasElvetese_Click(object sender,
                                                 RoutedEventArgs e)
    {
        try
        {
            ElvetJavitasiPiszkozatot();
        }
        catch (Exception ex)
        {
            MuveletHiba("A javítás elvetése", ex);
        }
    }

    private void TetelparKereso_Click(object sender, RoutedEventArgs e)
    {
        // The sender decides the mode: tetelparArKeresoGomb selects amount-based pairs, and any
        // other button selects article code matching.
        bool arEsDarabszam = sender == tetelparArKeresoGomb;
        try
        {
            TetelparJavaslatokMentese(arEsDarabszam,
                    szoveg => JovahagyasiAblak(
                            "Tételpárok keresése", szoveg, "Párok mentése"));
        }
        catch (Exception ex)
        {
            MuveletHiba("Tételpárok keresése", ex);
        }
    }

    /// <summary>
    /// Returns true when suggestions were stored. Returns false in worksheet mode, when nothing new
    /// was found or when the user declines. Changed state throws. Suggestions are computed twice,
    /// before and after confirmation, and are stored only if both runs give the same keys.
    /// </summary>
    internal bool TetelparJavaslatokMentese(bool arEsDarabszam,
            Func<string, bool> jovahagy)
    {
        if (BevetelezesiMunkalapMod) return false;
        string akadaly = TermekParositasAkadaly();
        if (akadaly is not null)
            throw new InvalidOperationException(akadaly);
        if (forras() != adatbazis)
            throw new InvalidOperationException("Az adatbázis közben megváltozott.");
        NavBevetelezesKapcsolat kapcsolatJelenleg = AktivElsoSzint();
        (NavBejovoTetelSor[] tetelSorokJobb, BevetelezesTetelElem[] bevetelezesTetelek) = Tetelsorok();
        (int balIndex, int jobbIndex, string indok)[] kiválasztott =
                KeresKeziTetelparJavaslatokat(tetelSorokJobb, bevetelezesTetelek,
                        kapcsolatJelenleg, arEsDarabszam);
        if (kiválasztott.Length == 0)
        {
            allapotSzoveg.Text = "Nincs új, egyértelmű tételpár.";
            return false;
        }
        // The link set and the selected documents are snapshotted here and compared after the
        // dialog to detect edits made meanwhile.
        NavBevetelezesKapcsolatok kapcsolatokVerzió = kapcsolatok;
        var csoportok = kiválasztott.GroupBy(j => j.jobbIndex).ToArray();
        string ossz = string.Join("\n", csoportok.Select(csoport =>
        {
            (int balIndex, int jobbIndex, string indok) = csoport.First();
            BevetelezesTetelElem helyi = bevetelezesTetelek[csoport.Key];
            if (csoport.Count() == 1)
                return $"{tetelSorokJobb[balIndex].Tetel.Sorszam}. {tetelSorokJobb[balIndex].TetelMegnevezes} ↔ {helyi.TermekNev} ({indok})";
            var balsorok = csoport.Select(j => tetelSorokJobb[j.balIndex]).ToArray();
            string sorszambol = string.Join(" + ", balsorok.Select(s => s.Tetel.Sorszam));
            string mennyisegekbol = string.Join(" + ", balsorok.Select(s => s.Mennyiseg));
            return $"{sorszambol}. {balsorok[0].TetelMegnevezes} ↔ {helyi.TermekNev} "
                    + $"({mennyisegekbol} = {PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(helyi.Mennyiseg)} {helyi.Me}, {indok})";
        }));
        // Keys are built before the prompt, so the later recomputation is compared against exactly
        // what the user saw.
        var kiválasztottKulcs = kiválasztott
                .Select(j => KeziTetelPar(tetelSorokJobb[j.balIndex],
                        bevetelezesTetelek[j.jobbIndex], j.jobbIndex)).ToArray();
        if (!jovahagy(ossz))
            return false;
        NavBevetelezesKapcsolat frissKapcsolat = AktivElsoSzint();
        if (forras() != adatbazis
                || kapcsolatokVerzió.Revizio != kapcsolatok?.Revizio
                || kapcsolatokVerzió.Azonossag != kapcsolatok.Azonossag
                || frissKapcsolat?.NavSzamlaKulcs != kapcsolatJelenleg.NavSzamlaKulcs
                || frissKapcsolat.BevetelezesKulcs
                        != kapcsolatJelenleg.BevetelezesKulcs
                || TermekParositasAkadaly() is not null)
            throw new InvalidOperationException(
                    "A kijelölt bizonylatok közben megváltoztak. "
                    + "Indítsd újra a keresést.");
        (tetelSorokJobb, bevetelezesTetelek) = Tetelsorok();
        // The recomputation uses the fresh rows and the fresh link. SequenceEqual is
        // order-sensitive, so a change in either order or content aborts.
        var frissKiválasztottKulcs =
                KeresKeziTetelparJavaslatokat(tetelSorokJobb, bevetelezesTetelek,
                        frissKapcsolat, arEsDarabszam)
                .Select(j => KeziTetelPar(tetelSorokJobb[j.BalIndex],
                        bevetelezesTetelek[j.JobbIndex], j.JobbIndex));
        if (!kiválasztottKulcs.SequenceEqual(frissKiválasztottKulcs))
            throw new InvalidOperationException(
                    "A kiválasztott tételek közben megváltoztak. "
                    + "Indítsd újra a keresést.");
        if (arEsDarabszam)
        {
            // The price pairs apply balIndex values from the first run to the fresh rows, relying
            // on the key comparison above having found identical suggestions. Each local line gets
            // one approval whose fingerprint covers all of its NAV lines.
            NavJovahagyottArTetelPar[] parok = csoportok.Select(g =>
                    new NavJovahagyottArTetelPar(g.Key,
                            ArTetelParLenyomat(g.Select(j => tetelSorokJobb[j.balIndex]),
                                    bevetelezesTetelek[g.Key]))).ToArray();
            kapcsolatok = parositasTarolo.MentJovahagyottArTetelParokat(
                    kapcsolatok, frissKapcsolat, parok);
            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
            // The status shows the message from the second-level check if it returns one,
            // otherwise the number of saved groups.
            string hatastTarolasUtan = ErintettParMasodikSzintjetEllenorzi(
                    AktivElsoSzint(), true);
            FrissitKapcsolatiJeloleseket();
            allapotSzoveg.Text = hatastTarolasUtan ?? $"Mentett tételtalálatok: {csoportok.Length}.";
        }
        else
            MentKeziTetelKapcsolatokat(frissKapcsolat, kiválasztottKulcs);
        return true;
    }

    /// <summary>
    /// Builds the reason shown for an amount-based pair. For example, a NAV net of 1000 against a
    /// local net of 998 adds " · nettó eltérés " with the formatted 2 and " Ft". A missing NAV net,
    /// or equal amounts, give only the base text.
    /// </summary>
    private static string ArMennyisegJavaslatIndoka(NavTetelPar par,
            NavBejovoTetelSor nav, BevetelezesTetelElem helyi)
    {
        if (par.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas)
            return "összevont történeti számlasorok";
        string alap = par.Egyezes is NavTetelEgyezes.TortenetiEgysegar
                ? "egyező mennyiség és igazolt egységár-kerekítés"
                : "egyező mennyiség és összegek";
        return nav.Tetel.NettoOsszeg is not { } nav2 || nav2 == helyi.NettoErtek
                ? alap
                : alap + " · nettó eltérés "
                        + PenzugyiSzabalyok.FormazMegjelenitesre(
                                nav2 - helyi.NettoErtek) + " Ft";
    }

    /// <summary>
    /// Combines the NAV line number, the local index and the PillanatKulcs of the two rows. These
    /// records are what the before-and-after comparison in TetelparJavaslatokMentese checks.
    /// </summary>
    private static NavKeziTetelPar KeziTetelPar(NavBejovoTetelSor nav,
            BevetelezesTetelElem helyi, int helyiIndex) =>
            new(nav.Tetel.Sorszam, helyiIndex,
                    NavMasodikSzintKezelo.PillanatKulcs(
                            new[] { nav }, new[] { helyi }));

    /// <summary>
    /// NAV rows are sorted by line number first, so the fingerprint does not depend on the order of
    /// rows within a group.
    /// </summary>
    private static string ArTetelParLenyomat(
            IEnumerable<NavBejovoTetelSor> nav, BevetelezesTetelElem helyi) =>
            NavMasodikSzintKezelo.PillanatKulcs(
                    nav.OrderBy(s => s.Tetel.Sorszam).ToArray(), new[] { helyi });

    /// <summary>
    /// Returns candidates as NAV row index, local row index and reason, or nothing when
    /// MasodikSzintEllenorzott holds. Price mode returns amount-based pairs that are not yet
    /// approved. Code mode returns pairs that share an article code, keeping only those that are
    /// unique on both sides.
    /// </summary>
    private (int BalIndex, int JobbIndex, string Indok)[] KeresKeziTetelparJavaslatokat(
                NavBejovoTetelSor[] sorok, BevetelezesTetelElem[] tételek,
                                                   NavBevetelezesKapcsolat kapcsolat, bool arEsDarabszam)
    {
        if (MasodikSzintEllenorzott(kapcsolat, sorok, tételek))
            return [];
        var osszegAlapuParok = tetelParok.Where(p =>
                NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes));
        HashSet<int> mentettArCsoportok = [];
        // An amount-based group counts as approved only if a stored approval exists for its local
        // index and its fingerprint still matches the current rows. ToDictionary throws if two
        // approvals share a local index.
        if (kapcsolat.JovahagyottArTetelParok.Length > 0)
        {
            var mentett = kapcsolat.JovahagyottArTetelParok
                    .ToDictionary(p => p.HelyiIndex, p => p.Lenyomat);
            foreach (var csoport in osszegAlapuParok.GroupBy(p => p.Jobb))
                if (mentett.TryGetValue(csoport.Key, out string lenyomat)
                        && lenyomat == ArTetelParLenyomat(
                                csoport.Select(p => sorok[p.Bal]),
                                tételek[csoport.Key])) mentettArCsoportok.Add(csoport.Key);
        }
        if (arEsDarabszam)
            return osszegAlapuParok
                    .Where(p => !mentettArCsoportok.Contains(p.Jobb))
                    .Select(p => (p.Bal, p.Jobb,
                            ArMennyisegJavaslatIndoka(p, sorok[p.Bal], tételek[p.Jobb]))
                    ).ToArray();
        // Pairs not based on amounts, historical line merges and approved price groups reserve
        // their NAV and local rows, which code matching then skips.
        var tetelparok = tetelParok
                .Where(p => !NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes)
                || p.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas
                || mentettArCsoportok.Contains(p.Jobb)).ToArray();
        var foglaltBal = tetelparok.Select(p => p.Bal).ToHashSet();
        var foglaltJobb = tetelparok.Select(p => p.Jobb).ToHashSet();
        var kihagyott = kapcsolat.KihagyottTetelek
                .Select(t => t.Sorszam).ToHashSet();
        var balSorokSorszamAlapjan = sorok.ToLookup(s => s.Tetel.Sorszam);
        // A local candidate needs a positive product ID, must not be flagged NavMentetlen and must
        // not be reserved.
        var jobbSorLathatoMegformalva = tételek
                .Select((sor, index) => (Sor: sor, Index: index))
                .Where(r => r.Sor.TermekId is > 0 && !r.Sor.NavMentetlen
                        && !foglaltJobb.Contains(r.Index)).ToArray();
        var proba = new List<(int bal, int jobb, string indok)>();
        for (int i = 0; i < sorok.Length; i++)
        {
            NavBejovoTetelSor nav = sorok[i];
            // A NAV line is skipped if it is reserved, is a service, is hidden by
            // SzamlatetelAlapbolLathato, has no positive line number, is marked skipped or shares
            // its line number with another row.
            if (foglaltBal.Contains(i) || nav.Tetel.Jelleg is "SERVICE"
                    || !SzamlatetelAlapbolLathato(nav)
                    || nav.Tetel.Sorszam <= 0
                    || kihagyott.Contains(nav.Tetel.Sorszam)
                    || balSorokSorszamAlapjan[nav.Tetel.Sorszam].Count() > 1) continue;
            // Codes are compared case-insensitively, both as given and with the prefix removed by
            // ElotagNelkul. A line without codes is skipped.
            var kodok = NavTetelParosito.ElotagNelkul(nav.Cikkszamok)
                    .Concat(nav.Cikkszamok).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (kodok.Count == 0) continue;
            foreach (var (jobb, jobbIndex) in jobbSorLathatoMegformalva)
                if (jobb.NavCikkszamok.Any(kodok.Contains))
                    proba.Add((i, jobbIndex, "cikkszám"));
        }
        var balEgyezesek = proba.ToLookup(j => j.bal);
        var jobbEgyezesek = proba.ToLookup(j => j.jobb);
        // Only unambiguous candidates survive. If NAV row 0 matches local rows 2 and 5, both
        // candidates are dropped, and the same happens to a local row matched by two NAV rows.
        return (from jelolt in proba
                where balEgyezesek[jelolt.bal].Count() == 1
                        && jobbEgyezesek[jelolt.jobb].Count() == 1
                select jelolt).ToArray();
    }
}
