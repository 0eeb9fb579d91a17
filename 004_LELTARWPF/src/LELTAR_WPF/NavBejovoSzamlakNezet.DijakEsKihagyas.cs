using ExcelDataReader;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;
using System.Data;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet : UserControl
{
    private string? KeziDijAkadalya(out NavBevetelezesKapcsolat link,
        out NavBejovoTetelSor? sor)
    {
        sor = null;
        link = AktivElsoSzint()!;
        if (link is null || !NyitottBevetelezesKijelolve)
            return "Nyitott, párosított bevételezés szükséges.";
        string? javitasiAkadaly = BevetelezesJavitasiAkadaly();
        if (javitasiAkadaly != null)
            return javitasiAkadaly;
        if (tetelLista.SelectedItem is not NavBejovoTetelSor kivalasztott ||
            AktivFejlecDijTipusa(kivalasztott.Tetel).HasValue ||
            link.KihagyottTetelek.Any(k => k.Sorszam == kivalasztott.Tetel.Sorszam))
            return "Válassz egy még be nem sorolt számlatételt.";
        (NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb) = Tetelsorok();
        int index = Array.IndexOf(bal, kivalasztott);
        if (index < 0 || MegjelenitesiTetelParok(bal, jobb).Any(p => p.Bal == index))
            return "A számlatételhez már tartozik bevételezési sor.";
        if (!NavBevetelezesKoltsegPotlasKezelo.ErtekeketOlvas(szamla,
            kivalasztott.Tetel, out NavBevetelezesKoltsegJavaslat dij, false) ||
            bal.Count(r => r.Tetel.Sorszam == kivalasztott.Tetel.Sorszam) != 1 ||
            NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(
                kivalasztott.Tetel, [NavMasodikSzintKezelo.Kihagyas(kivalasztott.Tetel)]) !=
                NavKoltsegMezo.Egyeb)
            return "A tétel díjként átvehető összege, áfája vagy azonossága nem igazolható.";
        if (bal.Any(r => AktivFejlecDijTipusa(r.Tetel) == NavKoltsegMezo.Egyeb &&
            NavBevetelezesKoltsegPotlasKezelo.ErtekeketOlvas(szamla, r.Tetel,
                out NavBevetelezesKoltsegJavaslat meglevo, false) &&
            meglevo.AfaSzazalek != dij.AfaSzazalek))
            return "A meglévő egyéb járulékos költség áfakulcsa eltér.";
        sor = kivalasztott;
        return null;
    }

    private void NavTetelKeziDij_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!ReferenceEquals(adatbazis, forras()))
            {
                EllenorizAdatbazisCseret();
                return;
            }
            string? akadaly = KeziDijAkadalya(out NavBevetelezesKapcsolat link,
                out NavBejovoTetelSor? sor);
            if (akadaly != null)
                throw new InvalidOperationException(akadaly);
            kapcsolatok = parositasTarolo.MentKeziDijat(kapcsolatok, link,
                NavMasodikSzintKezelo.Kihagyas(sor!.Tetel));
            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
            AtveszNavAdatokat(out string? hiba);
            MutatNavAdatatveteliHibat(hiba);
            MutatNavDijMezoket();
            tetelLista.Items.Refresh();
            FrissitTetelEgyezeseket();
            if (string.IsNullOrEmpty(hiba))
                allapotSzoveg.Text = "A számlatétel az egyéb járulékos költségek közé került.";
        }
        catch (Exception ex) { MuveletHiba("NAV-tétel átvétele járulékos költségként", ex); }
    }

    private void MutatNavDijMezoket()
    {
        BevetelezesTetelElem[] elemek = szamla.Tetelek.Where(t =>
            AktivFejlecDijTipusa(t) != null).Select(t =>
            new BevetelezesTetelElem
            {
                TermekNev = NavElolegFelismero.ElolegLevonas(t) ?
                    "Előleglevonás" : t.Nev,
                BefagyasztottNettoErtek = t.NettoOsszeg,
                BefagyasztottAfaErtek = t.AfaOsszeg,
                BefagyasztottBruttoErtek = t.BruttoOsszeg,
                Afa = NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(
                    t, out decimal afaKulcs) ? afaKulcs : 0
            }).ToArray();
        navDijMezok.Content = elemek.Length == 0 ? null :
            MunkalapKezelo.LetrehozBevetelezesJarulekosKoltsegFejlecet(elemek,
                out _, true, true);
        navDijMezok.Visibility = elemek.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MutatBevetelezesDijMezoket(BevetelezesListaElem? reszlet)
    {
        BevetelezesTetelElem[] elemek = reszlet?.Tetelek.Where(FejlecDij).ToArray()
            ?? Array.Empty<BevetelezesTetelElem>();
        if (elemek.Length == 0)
        {
            bevetelezesDijMezok.Visibility = Visibility.Collapsed;
            frissitDijMezoket?.Invoke(elemek);
            return;
        }
        if (frissitDijMezoket == null)
        {
            FrameworkElement fejlec = MunkalapKezelo.LetrehozBevetelezesJarulekosKoltsegFejlecet(
                elemek, out frissitDijMezoket, false, false);
            fejlec.Margin = new Thickness(0, 4, 0, 0);
            bevetelezesDijMezok.Content = fejlec;
        }
        else
        {
            frissitDijMezoket(elemek);
        }
        bevetelezesDijMezok.Visibility = Visibility.Visible;
    }

    private static void FrissitDijElonezetet(BevetelezesListaElem reszlet,
        BevetelezesiMunkalapAdatok adatok)
    {
        LELTAR.Shared.BevetelezesJarulekosKoltsegek aktualis = adatok.JarulekosKoltsegek,
                                                    mentett = adatok.MentettJarulekosKoltsegek;
        HashSet<string> fejlecElolegKulcsok = mentett.ElolegLevonasok.Concat(
            aktualis.ElolegLevonasok).Select(d => d.Kulcs).ToHashSet(StringComparer.Ordinal);
        reszlet.Tetelek.RemoveAll(s => FejlecDij(s) &&
            s.TermekNev == "Előleglevonás" && (s.NavDijPiszkozat ||
                fejlecElolegKulcsok.Contains(s.NavForrasKulcs!)));
        foreach (var dij in BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(
            new LELTAR.Shared.BevetelezesJarulekosKoltsegek
            {
                Szallitas = aktualis.Szallitas != mentett.Szallitas ? aktualis.Szallitas :
                    new LELTAR.Shared.BevetelezesJarulekosKoltseg(null, 27m),
                Csomagolas = aktualis.Csomagolas != mentett.Csomagolas ? aktualis.Csomagolas :
                    new LELTAR.Shared.BevetelezesJarulekosKoltseg(null, 27m),
                Egyeb = aktualis.Egyeb != mentett.Egyeb ? aktualis.Egyeb :
                    new LELTAR.Shared.BevetelezesJarulekosKoltseg(null, 27m),
                ElolegLevonasok = aktualis.ElolegLevonasok
            },
            2))
        {
            var sor = new BevetelezesTetelElem
            {
                TermekNev = dij.TermekNev,
                Mennyiseg = dij.Mennyiseg,
                Me = dij.Me,
                Afa = dij.Afa,
                AfaJelleg = dij.AfaJelleg,
                NettoEgysegar = dij.NettoEgysegar,
                NavDijPiszkozat = true,
                NavForrasKulcs = BevetelezesNavForras.OlvasMetaadat(dij.NavTetelForras)?.Kulcs,
                BefagyasztottNettoErtek = dij.NettoSorosszeg,
                BefagyasztottAfaErtek = dij.AfaOsszeg,
                BefagyasztottBruttoErtek = dij.BruttoSorosszeg
            };
            int meglevoIndex = dij.TermekNev == "Előleglevonás"
                ? -1
                : reszlet.Tetelek.FindIndex(sor => FejlecDij(sor) &&
                    sor.TermekNev == dij.TermekNev);
            if (meglevoIndex >= 0)
                reszlet.Tetelek[meglevoIndex] = sor;
            else
                reszlet.Tetelek.Add(sor);
        }
    }

    private static int[] AutomatikusDijSorszamok(NavAutomatikusParJavaslat javaslat,
        NavBevetelezesKapcsolat? link)
    {
        if (javaslat.Bevetelezes is not { Lezart: true, Ervenytelenitve: false } ||
            javaslat.Megosztott != null || link?.Megosztott == true ||
            javaslat.Nav.Szamla is not { Penznem: "HUF", Kategoria: "NORMAL" } ||
            javaslat.Tetelek is not { } tetelek)
            return Array.Empty<int>();
        HashSet<int> parosBal = tetelek.Parok.Select(p => p.Bal).ToHashSet(),
                     parosJobb = tetelek.Parok.Select(p => p.Jobb).ToHashSet();
        if (tetelek.Jobb.Where((sor, index) => sor.TermekId == 0 &&
                !parosJobb.Contains(index)).Any())
            return Array.Empty<int>();
        HashSet<int> kihagyott = link?.KihagyottTetelek.Select(t => t.Sorszam).ToHashSet()
            ?? new HashSet<int>();
        return tetelek.Bal.Where((sor, index) => !parosBal.Contains(index) &&
            !kihagyott.Contains(sor.Tetel.Sorszam) &&
            !NavMasodikSzintKezelo.NullaFejlecDij(sor.Tetel) &&
            NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(sor.Tetel) is
                NavKoltsegMezo.Szallitas or NavKoltsegMezo.Csomagolas or NavKoltsegMezo.Egyeb)
            .Select(s => s.Tetel.Sorszam).ToArray();
    }

    private bool PotolAutomatikusDijakat(DataSet db,
        NavBevetelezesParositasTarolo tarolo, NavAutomatikusParJavaslat javaslat,
        NavBevetelezesKapcsolat link)
    {
        int[] sorszamok = AutomatikusDijSorszamok(javaslat, link);
        if (sorszamok.Length == 0)
            return false;
        int? koteg = javaslat.Nav.Kivonat.KotegIndex;
        var invoice = javaslat.Nav.Szamla;
        var hianyzo = NavBevetelezesKoltsegPotlasKezelo.Javaslatok(db,
            link.BevetelezesId, invoice, sorszamok, koteg);
        if (hianyzo.Count == 0)
            return false;
        int potolt = 0;
        tarolo.EllenorzottMuvelet(kapcsolatok, () =>
            potolt = NavBevetelezesKoltsegPotlasKezelo.PotolEsMent(db,
                link.BevetelezesId, invoice, hianyzo.Select(j => j.Sorszam).ToArray(),
                () => koltsegPotlasMentese(db), koteg));
        return potolt > 0;
    }

    private static string Ft(decimal ertek) =>
        PenzugyiSzabalyok.FormazMegjelenitesre(ertek) + " Ft";

    public bool MasodikSzintEgyezik => (bool)GetValue(MasodikSzintEgyezikProperty);

    public static bool GetAlsoTetelMasodikSzintSzinezese(DependencyObject elem) =>
        (bool)elem.GetValue(AlsoTetelMasodikSzintSzinezeseProperty);

    private (NavBejovoTetelSor[] Bal, BevetelezesTetelElem[] Jobb) Tetelsorok()
    {
        var bal = (tetelLista.ItemsSource as IEnumerable<NavBejovoTetelSor>)?.ToArray()
            ?? Array.Empty<NavBejovoTetelSor>();
        var jobb = (bevetelezesTetelLista.ItemsSource as IEnumerable<BevetelezesTetelElem>)
            ?.Where(s => !s.NavUresHely && !s.NavHianyzoTermek).ToArray()
            ?? Array.Empty<BevetelezesTetelElem>();
        return (bal, jobb);
    }

    private NavBevetelezesKapcsolat? AktivElsoSzint()
    {
        if (kapcsolatok is null ||
            bevetelezesLista.SelectedItem is not NavBevetelezesListaSor receipt ||
            szamlaLista.SelectedValue is not LELTAR.NAV.NavSzamlaKivonat statement)
            return null;
        string szamlaKulcs = NavBejovoTarolo.SzamlaKulcs(statement);
        string bevetelezesKulcs = NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat);
        return kapcsolatok.Kapcsolatok.FirstOrDefault(k => !k.Megosztott &&
            k.BevetelezesId == receipt.BevetelezesId &&
            k.BevetelezesKulcs == bevetelezesKulcs && k.NavSzamlaKulcs == szamlaKulcs);
    }

    private string? TetelKihagyasAkadalya(out NavBevetelezesKapcsolat link,
        out NavBejovoTetelSor? sor, out bool visszavonas)
    {
        bool bevetelezesTetel = EgylistasNavBevetelezes && NyitottBevetelezesKijelolve;
        var bevetelezesTetelt = bevetelezesTetelLista.SelectedItem as BevetelezesTetelElem;
        link = AktivElsoSzint()!;
        sor = bevetelezesTetel ? bevetelezesTetelt?.NavSzamlatetel :
            tetelLista.SelectedItem as NavBejovoTetelSor;
        int sorszam = sor?.Tetel.Sorszam ?? 0;
        visszavonas = link?.KihagyottTetelek.Any(k => k.Sorszam == sorszam) == true;
        if (link is null ||
            (!bevetelezesTetel && bevetelezesLista.SelectedItem is not NavBevetelezesListaSor
                { Bizonylat: { Lezart: true, Ervenytelenitve: false } }))
            return "A kihagyáshoz kapcsolat és lezárt bevételezés szükséges.";
        if (sor is null || szamla == null)
            return "Válassz ki egy NAV-számlatételt.";
        if (bevetelezesTetel && BevetelezesJavitasiAkadaly() is { } javitasiAkadaly)
            return javitasiAkadaly;
        if (!bevetelezesTetel && (JavitasAktivParhozTartozik() ||
            KijeloltParPiszkozataAkadalyozzaAzEgyeztetest))
            return "Előbb rendezd a megkezdett bevételezési javítást.";
        if (visszavonas)
            return null;
        (NavBejovoTetelSor[] bal, _) = Tetelsorok();
        int index = Array.IndexOf(bal, sor);
        if (index < 0 || tetelParok.Any(p => p.Bal == index) ||
            (bevetelezesTetel && (bevetelezesTetelt?.NavHianyzoTermek != true ||
                (termekJavitas?.Potlasok.ContainsKey(sorszam) ?? false))))
            return "A kihagyáshoz válassz pár nélküli NAV-tételt.";
        if (sorszam <= 0 || bal.Count(r =>
            r.Tetel.Sorszam == sorszam) != 1 ||
            !NavMasodikSzintKezelo.KihagyasOsszege(szamla, sor.Tetel, out _))
            return "A kiválasztott NAV-tétel összege vagy azonossága nem igazolható.";
        return null;
    }

    private void NavTetelKihagyasa_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!ReferenceEquals(adatbazis, forras()))
            {
                EllenorizAdatbazisCseret();
                return;
            }
            string? akadaly = TetelKihagyasAkadalya(out var link, out var sor,
                out bool visszavonas);
            if (akadaly != null)
                throw new InvalidOperationException(akadaly);
            kapcsolatok = parositasTarolo.MentKihagyast(kapcsolatok, link,
                NavMasodikSzintKezelo.Kihagyas(sor!.Tetel), !visszavonas);
            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
            string? masodikSzintHiba;
            try
            {
                masodikSzintHiba = NyitottBevetelezesKijelolve ? null :
                    ErintettParMasodikSzintjetEllenorzi(AktivElsoSzint());
            }
            catch (InvalidOperationException ex) { masodikSzintHiba = ex.Message; }
            finally
            {
                FrissitKapcsolatiJeloleseket();
            }
            allapotSzoveg.Text = visszavonas
                ? "A NAV-tétel ismét része az egyeztetésnek."
                : NyitottBevetelezesKijelolve
                ? "A NAV-tétel kihagyását mentettük a bevételezéshez."
                : "A tétel kihagyását mentettük. A második szint a csökkentett NAV-végösszeget ellenőrzi.";
            if (masodikSzintHiba != null)
                allapotSzoveg.Text += " " + masodikSzintHiba;
        }
        catch (Exception ex) { MuveletHiba("NAV-tétel kihagyása", ex); }
    }

    private string? ErintettParMasodikSzintjetEllenorzi(
        NavBevetelezesKapcsolat? link, bool keziInditas = false)
    {
        if ((!AutomatikusEgyeztetesEngedelyezett && !keziInditas) || link is null ||
            szamlaLista.SelectedValue is not LELTAR.NAV.NavSzamlaKivonat statement ||
            szamla == null ||
            bevetelezesLista.SelectedItem is not NavBevetelezesListaSor receipt ||
            BevetelezesiSzerkesztesNyitva?.Invoke(link.BevetelezesId) == true)
            return null;
        var reszlet = receipt.Bizonylat;
        var nav = new NavAutomatikusSzamla(statement, szamla, false);
        var javaslat = new NavAutomatikusParKereso(adatbazis)
            .Jeloltek(nav, [reszlet], kapcsolatok)
            .SingleOrDefault();
        if (javaslat?.MasodikSzint is not { } javasoltMasodikSzint ||
            javaslat.Tetelek?.TeljesTermekAzonossag != true ||
            TomegesVedettBevetelezesek().Contains(link.BevetelezesId) &&
            !TomegesPiszkozatMellettKothet(javaslat))
            return null;
        var kodUtkozesIndex = KeszitKodUtkozesIndexet(kapcsolatok, [javaslat]);
        return RogzitAutomatikusMasodikSzintet(parositasTarolo, link,
            javasoltMasodikSzint, kodUtkozesIndex);
    }

    private string? MasodikSzintAkadaly(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb,
        bool mentetlenMegengedett = false)
    {
        NavBevetelezesKapcsolat? link = AktivElsoSzint();
        if (link is null)
            return "Előbb kapcsold össze a számlát és a bevételezést az első szinten.";
        if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor
            { Bizonylat: { Lezart: true, Ervenytelenitve: false } })
            return "Érvényes, lezárt bevételezés szükséges.";
        if (!mentetlenMegengedett && (JavitasAktivParhozTartozik() ||
            KijeloltParPiszkozataAkadalyozzaAzEgyeztetest ||
            jobb.Any(sor => sor.NavMentetlen)))
            return "Előbb mentsd a bevételezés javítását.";
        int[]? kihagyottak = NavMasodikSzintKezelo.KihagyottIndexek(bal,
            link.KihagyottTetelek, NavMasodikSzintKezelo.TortenetiHuf(szamla) ? jobb : null);
        if (kihagyottak is null)
            return "A kihagyott NAV-tétel megváltozott. Ellenőrizd a kihagyás jelölését.";
        if ((!bevetelezesTetelForras.HasValue && link?.TortenetiForrasId is { } legacyForras &&
                link.MasodikSzintMentve && AzonositottForras() == legacyForras) == false &&
            ForrasParositasAkadaly(false) is { } forrasAkadaly)
            return forrasAkadaly;
        string? hiba = NavMasodikSzintKezelo.Akadaly(szamla, bal, jobb, tetelParok,
            szamlaKedvezmenyek, true, kihagyottak);
        if (hiba == null &&
            NavMasodikSzintKezelo.EgyeznekAVegosszegek(szamla, bal, jobb, kihagyottak,
                tetelParok, true) ||
            NavMasodikSzintKezelo.TortenetiToleranciavalEgyezik(szamla, bal, jobb,
                tetelParok, kihagyottak))
            return null;
        return hiba ?? (kihagyottak.Length == 0 ?
            "A NAV-végösszeg nem egyezik a bevételezéssel." :
            "A kihagyott tételek levonása után a NAV-végösszeg nem egyezik a bevételezéssel.");
    }
}
