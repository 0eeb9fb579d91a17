/*
 * Builds a corrected receiving worksheet in bulk from an automatic NAV pairing proposal, clears
 * on-screen state after a receiving record is deleted, and renders the advance-payment transaction
 * panel. ElokeszitTomegesJavitast loads the saved worksheet, rebuilds each product-paired row from
 * its NAV line, adds rows for products to be supplied, takes over header fees, then runs
 * second-level, header and sum checks, returning null at the first obstacle.
 * ElvetToroltBevetelezest drops pending drafts and visible state tied to a removed id.
 * MutatElolegUgyletet rebuilds the panel of linked advance and final invoices each time it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using NavBejovoSzamla = LELTAR.NAV.NavBejovoSzamla;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet : UserControl
{
    /// <summary>
    /// Returns null whenever any step or check fails, so a non-null result is a worksheet that
    /// passed every check below.
    /// </summary>
    internal static BevetelezesiMunkalapAdatok? ElokeszitTomegesJavitast(DataSet adatbazis, NavAutomatikusParJavaslat javaslat,
        NavBevetelezesKapcsolatok? kapcsolatok)
    {
        // Only HUF invoices of category NORMAL with an empty EredetiSzamlaszam, and proposals that
        // have line pairings, are handled.
        if (javaslat.Tetelek is not { } tetelek || javaslat.Nav.Szamla is not
            { Penznem: "HUF", Kategoria: "NORMAL", EredetiSzamlaszam: "" } szamla) return null;
        var vegosszegek = BizonylatOsszesito.KiegeszitForrasOsszegeket(
            javaslat.Nav.Szamla.NettoOsszeg, javaslat.Nav.Szamla.AfaOsszeg, javaslat.Nav.Szamla.BruttoOsszeg, false);
        // Both net and gross totals must be known after completion, because they become the
        // worksheet's invoice totals.
        if (vegosszegek.Netto is not { } || vegosszegek.Brutto is not { }) return null;
        var munkalap = BevetelezesFolytatasKezelo.Betolt(adatbazis, javaslat.Bevetelezes.BevetelezesId, false);
        if (!munkalap.Sikeres) return null;
        var ujMunkalap = munkalap.Adatok;
        ujMunkalap.BeszallitoId = javaslat.ForrasId;
        ujMunkalap.Szamlaszam = javaslat.Nav.Szamla.Bizonylatszam;
        if (javaslat.Nav.Szamla.KiallitasDatuma is { } kelte) ujMunkalap.SzamlaKelte = kelte.Date;
        ujMunkalap.SzamlaVegosszegek = new BevetelezesSzamlaVegosszegek(vegosszegek.Netto, vegosszegek.Brutto);
        var kedvezmenyek = NavBejovoSzamlaOlvaso.OlvasTetelekKedvezmenyeit(szamla, javaslat.Nav.Kivonat.KotegIndex);
        var munkasorok = new Dictionary<int, DataRow>();
        // Only pairs whose right-side line has a positive TermekId are product rows; right lines
        // with TermekId of zero or less are treated as fees further down.
        foreach (var par in tetelek.Parok.Where(p => tetelek.Jobb[p.Jobb].TermekId > 0))
        {
            var jobb = tetelek.Jobb[par.Jobb];
            // Take(2) is enough to tell zero, one or several matching rows apart.
            var munkasor = ujMunkalap.TetelTabla.AsEnumerable()
                .Where(sor => Convert.ToInt32(sor["termek_id"]) == jobb.TermekId)
                .Take(2)
                .ToArray();
            // Each paired product must match exactly one worksheet row, and no row may be claimed
            // twice; two right lines with the same TermekId would both find the same row, so the
            // second fails the Contains check.
            if (munkasor.Length != 1 || munkasorok.Values.Contains(munkasor[0])) return null;
            munkasorok.Add(par.Jobb, munkasor[0]);
        }

        // The mapping must cover every worksheet row and every right line with a product; for
        // example, a worksheet of 3 rows with only 2 paired products yields null.
        if (munkasorok.Count == 0 || munkasorok.Count != ujMunkalap.TetelTabla.Rows.Count ||
            munkasorok.Count != tetelek.Jobb.Count(jobb => jobb.TermekId > 0)) return null;
        // Potlandok yields (NAV line index, new product id) pairs for products to add; null aborts
        // the whole correction.
        var helyettesitok = new NavHianyzoTermekFelismero(adatbazis).Potlandok(tetelek, javaslat.ForrasId);
        if (helyettesitok is null) return null;
        foreach (var par in tetelek.Parok.Where(par => tetelek.Jobb[par.Jobb].TermekId > 0))
        {
            var munkasor = munkasorok[par.Jobb];
            var navTetel = tetelek.Bal[par.Bal].Tetel;
            var leltarSor = adatbazis.Tables["leltar"].Rows.Find(tetelek.Jobb[par.Jobb].TermekId)!;
            var csomagKeszlet = kedvezmenyek.GetValueOrDefault(navTetel.Sorszam);
            var szabalyKulcs = CsomagSzabalyKulcs(tetelek.Bal[par.Bal], leltarSor, javaslat.ForrasId);
            var csomagszabaly = kapcsolatok?.CsomagSzabalyok.FirstOrDefault(szabaly => szabaly.Kulcs == szabalyKulcs)?.Atvaltas;
            var ujSor = NavBevetelezesAdatatveteliKezelo.AtveteliCsomagvaltas(navTetel, munkasor, csomagszabaly, csomagKeszlet);
            // The replacement row is built in an empty clone of the table, so the live row stays
            // untouched until the sale price check passes; the clone is disposed each iteration.
            using var mintaTabla = ujMunkalap.TetelTabla.Clone();
            // The original row's Áfa and FAD values and its valid NAV source key are passed in, so
            // they carry over to the rebuilt row.
            var elotte = NavBevetelezesTermekPotlasKezelo.Elokeszit(
                new BevetelezesiMunkalapAdatok(mintaTabla) { Lezart = true, BevetelezesId = ujMunkalap.BevetelezesId },
                leltarSor, navTetel, ujSor, csomagKeszlet, true,
                (munkasor.Field<decimal>("Áfa"), munkasor.Field<bool>("FAD")),
                NavMentettForrasParosito.MegorzottForrasKulcs(javaslat.Nav.Szamla, navTetel.Sorszam, javaslat.Nav.Kivonat.KotegIndex, tetelek.Jobb[par.Jobb].TermekId,
                    BevetelezesNavForras.Ervenyes(munkasor)?.Kulcs));
            if (BevetelezesEladasiArEllenorzo.TetelHiba(elotte, leltarSor) is not null) return null;
            // The rebuilt row keeps the package identifier of the original row.
            if (BevetelezesCsomagAdatok.Olvas(elotte) is { } ujCsomag &&
                BevetelezesCsomagAdatok.Olvas(munkasor) is { } eredetiCsomag)
            {
                BevetelezesCsomagAdatok.Ir(elotte, ujCsomag with { Azonosito = eredetiCsomag.Azonosito });
            }
            // The package is written before the NAV source is updated, so the source's Csomag
            // snapshot includes the restored identifier.
            if (BevetelezesNavForras.Olvas(elotte, DataRowVersion.Default) is { } navForras)
            {
                BevetelezesNavForras.Ir(elotte, navForras with { Csomag = BevetelezesCsomagAdatok.Olvas(elotte) });
            }
            // Values are copied into the existing row, keeping its place in TetelTabla and in the
            // munkasorok mapping.
            munkasor.ItemArray = elotte.ItemArray;
        }

        // New rows are keyed by the left-side NAV line index they come from.
        var ujtetelek = new Dictionary<int, DataRow>();
        foreach (var (balSor, ujtermekId) in helyettesitok)
        {
            var navSor = tetelek.Bal[balSor];
            var leltarSor = adatbazis.Tables["leltar"].Rows.Find(ujtermekId)!;
            var szabalyKulcs = CsomagSzabalyKulcs(navSor, leltarSor, javaslat.ForrasId);
            var csomagszabaly = kapcsolatok?.CsomagSzabalyok
                .FirstOrDefault(szabaly => szabaly.Kulcs == szabalyKulcs)?.Atvaltas;
            var ujtetel = NavBevetelezesTermekPotlasKezelo.Elokeszit(ujMunkalap, leltarSor, navSor.Tetel, csomagszabaly,
                kedvezmenyek.GetValueOrDefault(navSor.Tetel.Sorszam),
                true,
                null,
                NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, navSor.Tetel.Sorszam, javaslat.Nav.Kivonat.KotegIndex));
            if (BevetelezesEladasiArEllenorzo.TetelHiba(ujtetel, leltarSor) is not null) return null;
            ujMunkalap.TetelTabla.Rows.Add(ujtetel);
            ujtetelek.Add(balSor, ujtetel);
        }

        var diagnosztika = new List<string>();
        var termekkentParositott = tetelek.Parok.Where(par => tetelek.Jobb[par.Jobb].TermekId > 0)
            .Select(par => par.Bal)
            .ToHashSet();
        termekkentParositott.UnionWith(ujtetelek.Keys);
        // Names of right lines without a product are fees already on the worksheet; NAV lines with
        // these names are not paired again as fees below.
        var regiDijak = tetelek.Jobb.Where(jobb => jobb.TermekId <= 0)
            .Select(jobb => jobb.TermekNev)
            .ToHashSet();
        // NAV lines not covered by any product row are the ones offered to the header fee
        // takeover.
        var konyvesorAzonositok = tetelek.Bal.Where((sor, index) => !termekkentParositott.Contains(index))
            .Select(sor => sor.Tetel)
            .ToArray();
        ujMunkalap.JarulekosKoltsegek = NavBevetelezesKoltsegPotlasKezelo.AtveszFejlecDijakat(
            javaslat.Nav.Szamla, konyvesorAzonositok, ujMunkalap.JarulekosKoltsegek, diagnosztika);
        // Any diagnostic message aborts; TetelFelviheto aborts only when it is false, not when it
        // is null.
        if (diagnosztika.Count != 0 ||
            BevetelezesFejlecEllenorzesKezelo.Ellenoriz(adatbazis, ujMunkalap).TetelFelviheto is false) return null;
        // The preview keeps right-side product lines in order, each replaced by its rebuilt row,
        // so a line's index equals the number of product lines before it.
        var ujTetelek = tetelek.Jobb
            .Select((jobb, jobbSor) => munkasorok.TryGetValue(jobbSor, out var munkasor) ? JavitasiElonezet(munkasor) : jobb)
            .Where(sor => sor.TermekId > 0)
            .ToList();
        var parositasok = new List<NavTetelPar>();
        // New rows go after the existing products; with 3 existing products the first new row gets
        // index 3.
        foreach (var (terminalsor, ujtetel) in ujtetelek)
        {
            parositasok.Add(new(terminalsor, ujTetelek.Count, NavTetelEgyezes.Cikkszam));
            ujTetelek.Add(JavitasiElonezet(ujtetel));
        }
        ujTetelek.AddRange(BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(ujMunkalap.JarulekosKoltsegek, 2)
            .Select(sor => JavitasiElonezet(sor)));
        foreach (var par in tetelek.Parok.Where(par => tetelek.Jobb[par.Jobb].TermekId > 0))
        {
            // Right index becomes the position among product lines: for Jobb = [product, fee,
            // product], a pair at Jobb 2 maps to 1.
            parositasok.Add(new(par.Bal, tetelek.Jobb.Take(par.Jobb).Count(jobb => jobb.TermekId > 0), par.Egyezes));
        }
        // Each remaining NAV line must match exactly one preview line by name and is paired as a
        // fee; none or several matches abort.
        foreach (var (bal, balsor) in tetelek.Bal.Select((sor, index) => (sor, index))
                     .Where(indexelt => !termekkentParositott.Contains(indexelt.index) && !regiDijak.Contains(indexelt.sor.Tetel.Nev)))
        {
            var dijSor = ujTetelek.Select((elem, index) => (elem, index))
                .Where(indexelt => indexelt.elem.TermekNev == bal.Tetel.Nev)
                .Take(2)
                .ToArray();
            if (dijSor.Length != 1) return null;
            parositasok.Add(new(balsor, dijSor[0].index, NavTetelEgyezes.Dij));
        }
        if (NavMasodikSzintKezelo.Akadaly(szamla, tetelek.Bal, ujTetelek.ToArray(), parositasok, kedvezmenyek, true, null) is not null) return null;
        var osszegellenorzes = BevetelezesSzamlaEllenorzo.Ellenoriz(ujMunkalap, adatbazis.Tables["leltar"]);
        // Sums either pass outright or carry an approval, which is stored on the worksheet.
        if (!osszegellenorzes.Engedelyezett && osszegellenorzes.Jovahagyas is null) return null;
        ujMunkalap.KerekitesJovahagyas = osszegellenorzes.Jovahagyas;
        return ujMunkalap;
    }

    internal void ElvetToroltBevetelezest(int id)
    {
        // Metadata still found means the record exists, so nothing is discarded.
        if (BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, id) is not null) return;
        // Keys are copied to an array first, because the dictionary is modified in the loop.
        var torlott = mentendoNavPiszkozatok.Keys.Where(p => p.BevetelezesId == id).ToArray();
        foreach (var javitas in torlott) mentendoNavPiszkozatok.Remove(javitas);
        // The save error is cleared only when this removal emptied the pending drafts.
        if (torlott.Length > 0 && mentendoNavPiszkozatok.Count == 0) navPiszkozatMentesiHiba = null;
        var munkalapToroltuk = munkalapBevetelezesId == id;
        var aktivJavitas = termekJavitas;
        var aktivJavitasToroltuk = aktivJavitas?.Adatok.BevetelezesId == id;
        var listaSor = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
        var listaSorToroltuk = listaSor?.BevetelezesId == id;
        // Nothing on screen changes unless the worksheet, the active correction or the list
        // selection refers to the removed id.
        if (!munkalapToroltuk && !aktivJavitasToroltuk && !listaSorToroltuk) return;
        // Both flags are set for the reset and restored in finally, even if a step throws.
        var eredetiValtas = bizonylatValtasMentese;
        var eredetiFrissites = bevetelezesFrissites;
        bizonylatValtasMentese = true;
        bevetelezesFrissites = true;
        try
        {
            if (aktivJavitasToroltuk || munkalapToroltuk) UritJavitasiPiszkozatot();
            if (mentendoNavPiszkozatok.Count == 0) navPiszkozatMentesiHiba = null;
            if (varoBevetelezesId == id) varoBevetelezesId = null;
            if (listaSorToroltuk || munkalapToroltuk)
            {
                // Cell and row edits are cancelled before the grid's source is detached, so no
                // pending edit is left open.
                bevetelezesTetelLista.CancelEdit(DataGridEditingUnit.Cell);
                bevetelezesTetelLista.CancelEdit(DataGridEditingUnit.Row);
                bevetelezesLista.SelectedItem = null;
                bevetelezesTetelLista.ItemsSource = null;
                bevetelezesTetelFejlec.Text = "Válassz bevételezést.";
                ellenorzottNavAtvetel = null;
                MutatBevetelezesDijMezoket(null);
                MutatNavAdatatveteliHibat(null);
            }
            // Worksheet scope, source filter and layout are refreshed only when the loaded
            // worksheet itself was removed.
            if (munkalapToroltuk)
            {
                UritBevetelezesiMunkalapHatokort();
                AlkalmazForrasSzurot(aktivForrasSzuro, true);
                FrissitKategoriaElrendezest();
            }
        }
        finally
        {
            bizonylatValtasMentese = eredetiValtas;
            bevetelezesFrissites = eredetiFrissites;
        }
    }
    // FrissitElolegUgyleteket: a teljes változat a LELTAR_WPF/NavBejovoSzamlakNezet.3.xaml.cs-ben (itt ismétlés volt).

    private bool UgyletHatokorErvenyes => !bezarva && ReferenceEquals(adatbazis, forras()) && tarolo is not null &&
                                          (ugyletTarolo?.AzonosHatokor(tarolo.Azonossag, adatbazisKulcsLekero()) ?? false);
    /// <summary>
    /// Starts by clearing and hiding the panel, so every call rebuilds it from current state.
    /// </summary>
    private void MutatElolegUgyletet()
    {
        if (ugyletPanel is null) return;
        ugyletPanel.Children.Clear();
        ugyletPanel.Visibility = Visibility.Collapsed;
        if (szamla == null || szamlaLista.SelectedValue is not NavSzamlaKivonat digest) return;
        var key = NavBejovoTarolo.SzamlaKulcs(digest);
        var current = ugyletBizonylatok.FirstOrDefault(row => row.Kulcs == key);
        // The panel stays hidden unless the invoice has a stored link or the recognizer marks it
        // as other than Nincs.
        if (!(ugyletAllapot?.ElolegUgyletek.Any(row => row.ElolegKulcs == key || row.VegszamlaKulcs == key) == true) &&
            NavElolegFelismero.Felismer(szamla, digest.KotegIndex) == NavElolegJeloles.Nincs) return;
        ugyletPanel.Visibility = Visibility.Visible;
        // An error message replaces all other panel content.
        if (ugyletHiba is not null)
        {
            ugyletPanel.Children.Add(new TextBlock { Text = ugyletHiba }); return;
        }
        // Link controls appear only for a loaded document in a valid scope whose EredetiSzamlaszam
        // is empty.
        if (current is not null && UgyletHatokorErvenyes && string.IsNullOrEmpty(current.Szamla.EredetiSzamlaszam))
        {
            ugyletPanel.Children.Add(new TextBlock { Text = "Ügylet bizonylatai:", VerticalAlignment = VerticalAlignment.Center });
            foreach (var link in ugyletAllapot!.ElolegUgyletek.Where(row => row.ElolegKulcs == key || row.VegszamlaKulcs == key))
            {
                // The other side of the link is whichever key does not equal the current one.
                var otherKey = link.ElolegKulcs == key ? link.VegszamlaKulcs : link.ElolegKulcs;
                var other = ugyletBizonylatok.FirstOrDefault(row => row.Kulcs == otherKey);
                var button = new Button { Content = other?.Felirat ?? "Kapcsolt bizonylat még nincs letöltve", Margin = new Thickness(5, 2, 0, 2),
                    IsEnabled = other is not null };
                button.Click += (_, _) => MegnyitUgyletBizonylatot(otherKey);
                ugyletPanel.Children.Add(button);
                var bontas = new Button { Content = "Kapcsolat bontása", Margin = new Thickness(5, 2, 0, 2) };
                // A failed unlink stores the message and rebuilds the panel, which then shows only
                // that error.
                bontas.Click += (_, _) =>
                {
                    try { MentUgyletValtozast(link, false); }
                    catch (Exception ex) { ugyletHiba = ex.Message; MutatElolegUgyletet(); }
                };
                ugyletPanel.Children.Add(bontas);
            }
            var fuzesGomb = new Button { Content = current.Eloleg ? "Végszámla kapcsolása…" : "Előlegszámla kapcsolása…", Margin = new Thickness(5, 2, 0, 2) };
            fuzesGomb.Click += (_, _) => ValasztUgyletBizonylatot(current);
            ugyletPanel.Children.Add(fuzesGomb);
            // Lists advance invoice numbers referenced by items but not yet loaded; empty numbers
            // are skipped and duplicates shown once.
            foreach (var tipus in szamla.Tetelek.Where(tetel => tetel.Eloleg).Select(tetel => tetel.ElolegSzamlaszam).Distinct()
                         .Where(szam => szam.Length > 0 && !ugyletBizonylatok.Any(b => b.Szamla.Bizonylatszam == szam)))
            {
                ugyletPanel.Children.Add(new TextBlock { Text = " Hivatkozott előlegszámla még nincs letöltve: " + tipus, VerticalAlignment = VerticalAlignment.Center });
            }
        }
    }
}
