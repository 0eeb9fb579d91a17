using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet
{
    private void FrissitTermekParositasGombokat()
    {
        FrissitUjBevetelezesGombokat();
        if (bevetelezesiTermekkotesGomb is null || hianyzoTermektetelGomb is null || bevetelezesTetelLista is null) return;

        FrissitNyitottBevetelezesiSorSzerkesztot();
        var link = AktivElsoSzint();
        var kotesGomb = !BevetelezesiMunkalapMod && link is not null;
        if (tetelkotesEllenorzesLink is not null && (!kotesGomb || KoltsegSzuro || !AzonosTetelkotesPar(tetelkotesEllenorzesLink, link)))
            ElrejtTetelkotesEllenorzest();
        if (kotesGomb) bevetelezesiTermekkotesGomb.Visibility = Visibility.Visible;
        else bevetelezesiTermekkotesGomb.ClearValue(VisibilityProperty);
        if (tetelparKeresoGomb is not null && tetelparArKeresoGomb is not null)
        {
            tetelparArKeresoGomb.Visibility = tetelparKeresoGomb.Visibility = kotesGomb ? Visibility.Visible : Visibility.Collapsed;
            tetelparArKeresoGomb.IsEnabled = tetelparKeresoGomb.IsEnabled = kotesGomb && TermekParositasAkadaly() is null;
        }
        var kotesAkadaly = TermekkotesAkadaly();
        bevetelezesiTermekkotesGomb.IsEnabled = kotesAkadaly is null;
        bevetelezesiTermekkotesGomb.ToolTip = kotesAkadaly
            ?? (tetelLista.SelectedItem is NavBejovoTetelSor { Cikkszamok.Count: 0 }
                ? "Összeköti a kiválasztott NAV- és bevételezési tételt."
                : "A bal oldali NAV-cikkszám a jobb oldalon kijelölt termékhez kerül. Shift+kattintással külön jelölhetsz ki egy sort.");
        var hianyzo = HianyzoTermektetelAkadaly();
        if (EgylistasNavBevetelezes) hianyzoTermektetelGomb.Visibility = Visibility.Collapsed;
        else hianyzoTermektetelGomb.ClearValue(VisibilityProperty);
        hianyzoTermektetelGomb.IsEnabled = hianyzo is null;
        hianyzoTermektetelGomb.ToolTip = hianyzo
            ?? "Pótold a kijelölt NAV-tételt. Az egyértelműen felismert termék rögtön megjelenik jobbra.";
        if (bevetelezesJavitasElvetesGomb is null) return;
        bevetelezesJavitasElvetesGomb.Visibility = !NyitottBevetelezesKijelolve
            && (JavitasAktivParhozTartozik() || KijeloltParhozVanPiszkozat)
            ? Visibility.Visible : Visibility.Collapsed;
        var mentesAkadaly = JavitasMenteseAkadaly();
        MutatBevetelezesiArHibat((KijeloltJavitasiPar is { } par && mentendoNavPiszkozatok.ContainsKey(par)
            ? navPiszkozatMentesiHiba
            : null) ?? automatikusJavitasMentesHiba ?? navPiszkozatHiba
            ?? (mentesAkadaly is null ? ElsoBevetelezesiArHiba().Hiba : null));
        bevetelezesJavitasElvetesGomb.IsEnabled = !termekJavitasMenteseFut;
        if (!bevetelezesJavitasElvetesGomb.IsEnabled)
            bevetelezesJavitasElvetesGomb.Visibility = Visibility.Collapsed;
        bevetelezesJavitasElvetesGomb.ToolTip = termekJavitas is null
            ? "A mentett NAV-javítás elvetése."
            : "Piszkozat elvetése · " + termekJavitas.Adatok.Bizonylatszam;
    }

    private void BevetelezesiTermekkotes_Click(object sender, RoutedEventArgs e)
    {
        try { KijeloltBevetelezesiTermekhezKot(); }
        catch (Exception ex) { MuveletHiba("Termékkód hozzárendelése", ex); }
    }

    internal void KijeloltBevetelezesiTermekhezKot()
    {
        EllenorizAdatbazisCseret();
        var akadaly = TermekkotesAkadaly();
        if (akadaly is not null) throw new InvalidOperationException(akadaly);
        var navSor = (NavBejovoTetelSor)tetelLista.SelectedItem;
        var termekSor = (BevetelezesTetelElem)bevetelezesTetelLista.SelectedItem;
        if (navSor.Cikkszamok.Count == 0)
        {
            var link = AktivElsoSzint()!;
            var sorok = Tetelsorok().Jobb;
            var par = KeziTetelPar(navSor, termekSor, Array.IndexOf(sorok, termekSor));
            MentKeziTetelKapcsolatokat(link, new[] { par });
            return;
        }
        var eredetiIndex = bevetelezesTetelLista.SelectedIndex;
        var db = adatbazis;
        var forrasId = bevetelezesTetelForras!.Value;
        if (bevetelezesLista.SelectedItem is NavBevetelezesListaSor { Bizonylat.Lezart: true })
            NavBejovoCikkszamKotesKezelo.HozzafuzEsMent(db, termekSor.TermekId, navSor.KivalasztottKod,
                forrasId, () => mentes(db));
        else
            NavBejovoCikkszamKotesKezelo.KotEsMent(db, termekSor.TermekId, navSor.KivalasztottKod,
                forrasId, () => mentes(db));
        FrissitKotest(navSor);
        FrissitBevetelezesTeteleket();
        if (eredetiIndex < bevetelezesTetelLista.Items.Count
            && bevetelezesTetelLista.Items[eredetiIndex] is BevetelezesTetelElem elem
            && elem.TermekId == termekSor.TermekId)
            bevetelezesTetelLista.SelectedIndex = eredetiIndex;
        allapotSzoveg.Text = "A beszállítói cikkszám a kijelölt bevételezési termékhez került.";
    }

    private void MentKeziTetelKapcsolatokat(NavBevetelezesKapcsolat link,
        IReadOnlyList<NavKeziTetelPar> parok)
    {
        kapcsolatok = parositasTarolo.MentKeziTetelParokat(kapcsolatok, link, parok);
        tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
        var osszefoglalo = $"Összekapcsolt tételpárok: {parok.Count}.";
        var mentettLink = AktivElsoSzint();
        if (!AutomatikusEgyeztetesEngedelyezett || mentettLink is null)
        {
            ElrejtTetelkotesEllenorzest();
            FrissitKapcsolatiJeloleseket();
            allapotSzoveg.Text = osszefoglalo;
            return;
        }

        var db = adatbazis;
        var tarolo = parositasTarolo;
        tetelkotesEllenorzesLink = mentettLink;
        tetelkotesEllenorzesAllapot.Text = "A 2. szint ellenőrzése folyamatban…";
        tetelkotesEllenorzesAllapot.ToolTip = null;
        tetelkotesEllenorzesAllapot.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (!ReferenceEquals(tetelkotesEllenorzesLink, mentettLink)) return;
            var aktivLink = AktivElsoSzint();
            if (bezarva || !AutomatikusEgyeztetesEngedelyezett
                || !ReferenceEquals(db, adatbazis) || !ReferenceEquals(db, forras())
                || !ReferenceEquals(tarolo, parositasTarolo)
                || !AzonosTetelkotesPar(mentettLink, aktivLink))
            {
                ElrejtTetelkotesEllenorzest();
                return;
            }
            string? hiba = null; var egyezik = false;
            try
            {
                try
                {
                    hiba = ErintettParMasodikSzintjetEllenorzi(aktivLink, false);
                    egyezik = NavMentettKodEgyezes.Mentett(AktivElsoSzint());
                }
                finally { FrissitKapcsolatiJeloleseket(); }
            }
            catch (Exception ex) { hiba = ex.Message; }
            var eredmeny = hiba is not null ? "A 2. szint ellenőrzése sikertelen."
                : egyezik ? "A 2. szint egyezése igazolva."
                : "A 2. szint egyezése nem igazolható.";
            allapotSzoveg.Text = osszefoglalo + " " + eredmeny + (hiba is null ? "" : " " + hiba);
            if (ReferenceEquals(tetelkotesEllenorzesLink, mentettLink))
            {
                tetelkotesEllenorzesAllapot.Text = eredmeny;
                tetelkotesEllenorzesAllapot.ToolTip = hiba;
            }
        });
    }

    private static bool AzonosTetelkotesPar(NavBevetelezesKapcsolat mentett,
        NavBevetelezesKapcsolat? aktiv) =>
        aktiv is not null
        && aktiv.BevetelezesId == mentett.BevetelezesId
        && aktiv.BevetelezesKulcs == mentett.BevetelezesKulcs
        && aktiv.NavSzamlaKulcs == mentett.NavSzamlaKulcs;

    private void ElrejtTetelkotesEllenorzest()
    {
        tetelkotesEllenorzesLink = null;
        tetelkotesEllenorzesAllapot.Visibility = Visibility.Collapsed;
    }

    private void Tetel_JobbKattintas(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var racs = (System.Windows.Controls.DataGrid)sender;
        var forras = e.OriginalSource as DependencyObject;
        var sor = forras is null ? null
            : System.Windows.Controls.ItemsControl.ContainerFromElement(racs, forras)
                as System.Windows.Controls.DataGridRow;
        if (sor is not null) racs.SelectedItem = sor.Item;
        else if (ReferenceEquals(racs, bevetelezesTetelLista)) racs.SelectedItem = null;
    }

    /// <summary>Meghatározza, hogy fel lehet-e venni a termeket.</summary>
    private void UjTermekMenu_Megnyilt(object sender, RoutedEventArgs e)
    {
        var menu = (System.Windows.Controls.ContextMenu)sender;
        var akadaly = HianyzoTermektetelAkadaly();
        var engedett = akadaly is null
            && (!EgylistasNavBevetelezes
                || bevetelezesTetelLista.SelectedItem is BevetelezesTetelElem { NavHianyzoTermek: true });
        var menuAkadaly = UjTermekLetrehozasa is null ? "A termékfelvitel nem érhető el." : akadaly;
        if (menuAkadaly is null && tetelLista.SelectedItem is NavBejovoTetelSor navSor
            && bevetelezesTetelForras is { } forrasId)
            menuAkadaly = NavBejovoTermekFelvitel.KodTulajdonosAkadaly(adatbazis, navSor,
                forrasId, null, null);
        foreach (var elem in menu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            elem.ToolTip = null;
            if (elem.Tag as string == "meglevo")
            {
                elem.IsEnabled = engedett;
                continue;
            }
            if (elem.Tag as string == "torles")
            {
                var mehetTorolni = TorolhetoPotlas(out var sorszam, out var torlesreJelolt);
                int? torlesreJeloltTermekId = mehetTorolni ? LetrehozottTermekId(torlesreJelolt) : null;
                if (!mehetTorolni && VisszavonhatoMentettSorkotes(out var torolhetoJobb,
                    out var torolhetoBal))
                {
                    mehetTorolni = true;
                    if (torolhetoJobb.NavSorhozLetrehozottTermek)
                        torlesreJeloltTermekId = torolhetoJobb.TermekId;
                }
                elem.IsEnabled = mehetTorolni;
                ((System.Windows.Controls.HeaderedItemsControl)elem).Header = EgylistasNavBevetelezes
                    ? "Kötés bontása" : "Sor törlése";
                if (EgylistasNavBevetelezes && NyitottBevetelezesKijelolve
                    && torlesreJeloltTermekId is { } uresTermekId
                    && adatbazis.Tables["leltar"].Rows.Find(uresTermekId) is { RowState: not DataRowState.Deleted } torlendoUjTermek
                    && torlendoUjTermek.Field<bool?>("hasznalva") != true
                    && torlendoUjTermek.Field<decimal?>("mennyi") is null or 0m)
                {
                    ((System.Windows.Controls.HeaderedItemsControl)elem).Header = "Új termék megszüntetése";
                    elem.ToolTip = "Bontja a kötést, és törli a terméket, ha máshol nincs használatban.";
                }
                continue;
            }
            if (elem.Tag as string is "bontas" or "csomagolas")
            {
                elem.IsEnabled = CsomagMuveletAkadalya(
                    Equals(elem.Tag, "csomagolas")) is null;
                continue;
            }
            if (elem.Tag as string == "keziDij")
            {
                var keziDijAkadaly = KeziDijAkadalya(out _, out _);
                elem.IsEnabled = keziDijAkadaly is null;
                elem.ToolTip = keziDijAkadaly;
                continue;
            }
            if (elem.Tag as string == "kihagyas")
            {
                var kihagyasAkadaly = TetelKihagyasAkadalya(out _, out _, out var ignoralt);
                if (ReferenceEquals(menu, bevetelezesTetelLista.ContextMenu))
                {
                    elem.Visibility = EgylistasNavBevetelezes && NyitottBevetelezesKijelolve
                            && (ignoralt || (bevetelezesTetelLista.SelectedItem as BevetelezesTetelElem)?.NavHianyzoTermek == true)
                        ? Visibility.Visible : Visibility.Collapsed;
                }
                ((System.Windows.Controls.HeaderedItemsControl)elem).Header = ignoralt
                    ? "Tétel kihagyásának visszavonása"
                    : "Tétel kihagyása az egyeztetésből";
                elem.IsEnabled = kihagyasAkadaly is null;
                elem.ToolTip = kihagyasAkadaly;
                continue;
            }
            elem.IsEnabled = menuAkadaly is null;
            elem.ToolTip = menuAkadaly;
        }
    }

    private bool TorolhetoPotlas(out int sorszam, out DataRow sor)
    {
        sorszam = 0; sor = null!;
        if (bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem
            { NavPotoltSorszam: { } kijelolt } || !JavitasAktivParhozTartozik()
            || BevetelezesJavitasiAkadaly() is not null)
            return false;
        sorszam = kijelolt;
        return termekJavitas!.Potlasok.TryGetValue(kijelolt, out sor!)
            && sor.RowState == DataRowState.Added
            && sor.Field<int>("termek_id") == ((BevetelezesTetelElem)
                bevetelezesTetelLista.SelectedItem).TermekId;
    }

    private void SorTorlesMenu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EllenorizAdatbazisCseret();
            if (!TorolhetoPotlas(out var sorszam, out var ujTermek))
            {
                if (VisszavonhatoMentettSorkotes(out var visszavonandoSor,
                    out var korabbiNavSor))
                    VisszavonMentettSorkotest(visszavonandoSor, korabbiNavSor);
                return;
            }
            bevetelezesTetelLista.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
            bevetelezesTetelLista.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            var termekId = ujTermek.Field<int>("termek_id");
            var hozzaadtSzerkesztest = termekJavitas!.HozzaadottKodok.ContainsKey(sorszam)
                || termekJavitas.HozzaadottVonalkodok.ContainsKey(sorszam);
            var ujTermekesSor = LetrehozottTermekId(ujTermek) == termekId;
            var javitas = hozzaadtSzerkesztest || ujTermekesSor
                ? MasolJavitast(termekJavitas!) : termekJavitas!;
            javitas.Potlasok[sorszam].Delete();
            javitas.Potlasok.Remove(sorszam);
            javitas.KezzelJavitottPotlasok.Remove(sorszam);
            javitas.KihagyottNavSorok.Add(sorszam);
            if (ujTermekesSor)
            {
                var mentes = UjTermekBontasMentese
                    ?? throw new InvalidOperationException("Az új termék törlése nem érhető el.");
                var eredmeny = navPiszkozatMentes.Ment(adatbazis,
                    new[] { CsomagolJavitast(javitas) }, () => mentes(adatbazis, termekId));
                if (!eredmeny.Sikeres) throw new InvalidOperationException(eredmeny.Hiba);
                mentendoNavPiszkozatok.Remove(JavitasiParja(javitas));
            }
            else if (hozzaadtSzerkesztest)
            {
                javitas.HozzaadottKodok.Remove(sorszam, out var ujKodok);
                javitas.HozzaadottVonalkodok.Remove(sorszam, out var ujVonalkodok);
                MentCikkszamosPiszkozatot(javitas, termekId,
                    () => NavBejovoCikkszamKotesKezelo.BontHozzaadottKodokat(
                        adatbazis, termekId,
                        new LELTAR.Shared.BevetelezesNavForras.KodKotes(ujKodok, ujVonalkodok)));
            }
            termekJavitas = javitas;
            if (!hozzaadtSzerkesztest && !ujTermekesSor)
                ValtozottJavitasiPiszkozat(true);
            FrissitBevetelezesTeteleket();
        }
        catch (Exception ex) { MuveletHiba("Bevételezési sor törlése", ex); }
    }

    private static int? LetrehozottTermekId(DataRow sor,
        DataRowVersion verzio = DataRowVersion.Default) =>
        LELTAR.Shared.BevetelezesNavForras.Olvas(sor, verzio) is { } forras
        && forras.EhhezASorhozLetrehozottTermek
        && sor.Field<int>("termek_id", verzio) == forras.TermekId
            ? forras.TermekId : null;

    private static LELTAR.Shared.BevetelezesNavForras? BontottKodokForrasa(DataRow sor,
        DataRowVersion verzio = DataRowVersion.Default) =>
        LELTAR.Shared.BevetelezesNavForras.Olvas(sor, verzio) is { HozzaadottKodok: not null } forras
        && sor.Field<int>("termek_id", verzio) == forras.TermekId
            ? forras : null;

    /// <summary>A korábbi NAV-sorválasztást (köteg és tételsor) egyaránt a normál bal:jobb páros bontja.</summary>
    private bool VisszavonhatoMentettSorkotes(out BevetelezesTetelElem jobb, out NavBejovoTetelSor bal)
    {
        jobb = bevetelezesTetelLista.SelectedItem as BevetelezesTetelElem;
        bal = jobb?.NavSzamlatetel;
        return EgylistasNavBevetelezes && NyitottBevetelezesKijelolve
            && BevetelezesJavitasiAkadaly() is null && !VanFolyamatbanBevetelezesiBevitel()
            && jobb is { TermekId: > 0, NavMentetlen: false, NavHianyzoTermek: false }
            && bal?.Tetel.Sorszam is > 0
            && (jobb.NavForrasKulcs == NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(
            szamla, bal.Tetel.Sorszam, KivalasztottKotegIndex)
                || NavMentettForrasParosito.KotottForrasEgyezik(jobb.NavForrasKulcs, szamla,
                    bal.Tetel.Sorszam, KivalasztottKotegIndex, jobb.TermekId));
    }

    private void VisszavonMentettSorkotest(BevetelezesTetelElem jobb, NavBejovoTetelSor bal)
    {
        var link = AktivElsoSzint()!;
        var kijelolt = (NavBevetelezesListaSor)bevetelezesLista.SelectedItem;
        if (JavitasAktivParhozTartozik())
        {
            var javitas = MasolJavitast(BetoltJavitast(kijelolt.Bizonylat, false, true));
            var (sor, index) = KeresBevetelezesiJavitasiSort(javitas, jobb, true);
            if (sor.RowState != DataRowState.Unchanged
                || LELTAR.Shared.BevetelezesNavForras.Ervenyes(sor)?.Kulcs != jobb.NavForrasKulcs)
                throw new InvalidOperationException("A mentett bevételezési sor időközben megváltozott.");
            RogzitSorkotesKizarasat(link, bal);
            sor.Delete();
            javitas.ToroltSorok.Add(index, sor);
            termekJavitas = javitas; ValtozottJavitasiPiszkozat(
                LetrehozottTermekId(sor, DataRowVersion.Original) is not null
                || BontottKodokForrasa(sor, DataRowVersion.Original) is not null);
            MutatVisszavontSorkotest(bal);
            return;
        }
        var betoltes = BevetelezesFolytatasKezelo.Betolt(adatbazis, kijelolt.BevetelezesId);
        if (!betoltes.Sikeres || betoltes.Adatok is not { Lezart: false,
            ExcelImportAllapot: null } adat || adat.Modositva != kijelolt.Bizonylat.Modositva)
            throw new InvalidOperationException("A nyitott bevételezés időközben megváltozott.");
        var sorok = adat.TetelTabla.AsEnumerable()
            .Where(s => s.Field<int>("termek_id") == jobb.TermekId
                && LELTAR.Shared.BevetelezesNavForras.Ervenyes(s)?.Kulcs == jobb.NavForrasKulcs)
            .Take(2).ToArray();
        if (sorok is not { Length: 1 })
            throw new InvalidOperationException("A mentett bevételezési sor nem azonosítható egyértelműen.");
        RogzitSorkotesKizarasat(link, bal);
        if (LetrehozottTermekId(sorok[0]) is { } ujTermekId)
            adat.BontottUjNavTermekek = new[] { ujTermekId };
        if (BontottKodokForrasa(sorok[0]) is { } ujKodok)
            adat.BontottNavKodForrasok = new[] { ujKodok };
        sorok[0].Delete();
        if (!BevetelezesJavitasMentese(adat)) return;
        EllenorizAdatbazisCseret(true);
        MutatVisszavontSorkotest(bal);
    }

    private void RogzitSorkotesKizarasat(NavBevetelezesKapcsolat link, NavBejovoTetelSor bal)
    {
        kapcsolatok = parositasTarolo.KizarAutomatikusAtvetelt(kapcsolatok, link,
            NavMasodikSzintKezelo.Kihagyas(bal.Tetel));
        tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
    }

    private void MutatVisszavontSorkotest(NavBejovoTetelSor bal)
    {
        FrissitBevetelezesTeteleket();
        KijelolBevetelezesiSort(s => s.NavHianyzoTermek
            && s.NavSzamlatetel?.Tetel.Sorszam == bal.Tetel.Sorszam, false, false);
        allapotSzoveg.Text = navPiszkozatMentesiHiba ?? "A sorkötés visszavonva.";
    }

    /// <summary>Bevezeti az új termket.</summary>
    private void UjTermekMenu_Click(object sender, RoutedEventArgs e)
    {
        DataRow? tablasor = null;
        UjTermekFelvitele(tablasor, (sender as System.Windows.Controls.MenuItem)?.Tag as string == "mintabol",
            null);
    }
}
