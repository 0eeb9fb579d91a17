/*
 * Shows invoice rows from the NAV cache beside the database's non-voided bevetelezes rows, and
 * lets the user link them one to one, unlink them and mark invoices or partners as cost. Frissit
 * rebuilds all state from the given data set, NAV store and cache, then loads the stored pair
 * state through NavEgyszeruParTarolo. While a background job runs, that state is only read and
 * filtered; otherwise automatic pairs are added and saved. MutatListakat splits the invoice rows
 * into three categories (cost, paired goods, unpaired goods) and fills both grids. Kot, Bont and
 * the cost menu all go through Modosit, so the saved state and the grids change together. The
 * listaFrissites flag mutes the selection handlers while the code itself sets ItemsSource or
 * SelectedItem.
 */
namespace LELTAR_WPF;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

public partial class NavEgyszeruParositasNezet : UserControl
{
    /// <summary>
    /// Joins the simplified invoice used for matching with its NAV list row. The row's
    /// Koltsegszamla flag is mutable and is recomputed for every row after a cost classification
    /// change.
    /// </summary>
    private sealed record SzamlaAdat(NavEgyszeruSzamla Szamla, NavBejovoSzamlaListaSor NavSor);
    /// <summary>
    /// Bevetel holds the linked bizonylatszam, "Választásra vár" for an unlinked invoice that has a
    /// candidate, or an empty string. Parositott is true only for a non-cost invoice whose pair's
    /// bevetelezes is still listed.
    /// </summary>
    private sealed record SzamlaSor(SzamlaAdat Adat, string Bevetel, bool Parositott)
    {
        public NavEgyszeruSzamla Szamla => Adat.Szamla;
        public DateTime Kelte => Szamla.Kelte;
        public string Szamlaszam => Szamla.Szamlaszam;
        public string Beszallito => Szamla.Beszallito;
        public decimal? Brutto => Szamla.Brutto;
        public string PenznemFelirat => NavBejovoTetelSor.PenznemUtotag(Szamla.Penznem);
    }
    /// <summary>
    /// Parositott is true when this bevetelezes is linked to a non-cost invoice; a link to a cost
    /// invoice leaves it false.
    /// </summary>
    private sealed record BevetelezesSor(BevetelezesListaElem Bizonylat, bool Parositott)
    {
        public DateTime Kelte => Bizonylat.SzamlaKelte;
        public string Bizonylatszam => Bizonylat.Bizonylatszam;
        public string Beszallito => Bizonylat.BeszallitoMegjelenitettNev;
        public decimal? Brutto => Bizonylat.BruttoOsszeg;
        /// <summary>
        /// Bevetelezes amounts carry no currency of their own, so the HUF suffix is fixed.
        /// </summary>
        public string PenznemFelirat => NavBejovoTetelSor.PenznemUtotag("HUF");
    }

    /// <summary>
    /// Set only after Frissit loads the pair state without error. Editing actions check it, so a
    /// null value leaves the view read-only.
    /// </summary>
    private NavEgyszeruParTarolo? tarolo;
    private System.Data.DataSet? adatbazis;
    private NavBejovoTarolo? navTarolo;
    private NavKoltsegTarolo? koltsegTarolo;
    private NavKoltsegAllapot? koltsegAllapot;
    private SzamlaAdat[] szamlak = [];
    private BevetelezesListaElem[] bevetelezesek = [];
    /// <summary>
    /// Last seen ReszletRevizio of navTarolo. When it changes, hianyzoReszletek is cleared so that
    /// newly downloaded details are tried again.
    /// </summary>
    private long reszletRevizio;
    /// <summary>
    /// Keyed by the kivonat's raw XML. The value is the supplier tax number read from the stored
    /// detail, and it may itself be null.
    /// </summary>
    private readonly Dictionary<string, string?> forrasAdoszamok = [];
    /// <summary>
    /// Raw XML of kivonatok whose detail was absent or unreadable, so ForrasAdoszam does not try to
    /// read them again.
    /// </summary>
    private readonly HashSet<string> hianyzoReszletek = [];
    private Button? aktivKategoria;
    private NavEgyszeruParok? allapot;
    private string statusz = "";
    /// <summary>
    /// True while the code changes grid sources or selections, so Szamla_Changed and
    /// Bevetelezes_Changed return at once.
    /// </summary>
    private bool listaFrissites;
    /// <summary>
    /// Mirrors the folyamatban argument of the last Frissit. It sets the refresh button's action
    /// and blocks automatic pairing after a cost change.
    /// </summary>
    private bool hatterFut;

    internal event Action? FrissitesKerve;
    internal event Action? MegszakitasKerve;
    internal event Action? ReszletesNezetKerve;
    internal event Action? PartnerTipusValtozott;
    /// <summary>
    /// When set, KoltsegMenu_Click ignores clicks if the returned data set is not the one this view
    /// was built from.
    /// </summary>
    internal Func<System.Data.DataSet?>? AktivAdatbazis { get; set; }

    public NavEgyszeruParositasNezet()
    {
        InitializeComponent();
        // Starts in the paired-goods category before any data arrives.
        AlapKategoria();
        tesztNavFelirat.Visibility = LeltarProgramValtozatKezelo.Felhasznaloi
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Lists are filled only when db, nav, cache and a non-blank adatbazisKulcs are all given.
    /// Otherwise both grids come out empty and tarolo stays null.
    /// </summary>
    internal void Frissit(
        System.Data.DataSet? db, NavBejovoTarolo? nav, NavBejovoTaroltAllapot? cache,
        string? adatbazisKulcs, string uzenet, bool folyamatban,
        string? kapcsolatokGyokere = null, string? koltsegGyoker = null)
    {
        statusz = uzenet;
        hatterFut = folyamatban;
        frissitesGomb.Content = folyamatban ? "Megszakítás" : "Frissítés a NAV-ból";
        if (folyamatban)
            frissitesGomb.SetResourceReference(StyleProperty, "UiVeszelyesGombSzinStilus");
        else
            frissitesGomb.ClearValue(StyleProperty);
        // Reset before loading, so that a failed load cannot leave stale pairs or a stale store
        // behind.
        tarolo = null;
        allapot = null;
        adatbazis = db;
        koltsegTarolo = null;
        koltsegAllapot = null;
        // Source tax numbers belong to one NAV store, so a different store clears that cache.
        if (!ReferenceEquals(navTarolo, nav))
            forrasAdoszamok.Clear();
        if (!ReferenceEquals(navTarolo, nav) || reszletRevizio != nav?.ReszletRevizio)
            hianyzoReszletek.Clear();
        navTarolo = nav;
        reszletRevizio = nav?.ReszletRevizio ?? 0;
        szamlak = [];
        bevetelezesek = [];
        if (db is not null && nav is not null && cache is not null && !string.IsNullOrWhiteSpace(adatbazisKulcs))
        {
            try
            {
                koltsegTarolo = new NavKoltsegTarolo(
                    koltsegGyoker ?? NavKoltsegTarolo.AlapertelmezettGyoker, nav.Azonossag, adatbazisKulcs);
                koltsegAllapot = koltsegTarolo.Betolt();
                HashSet<string> koltsegAdoszamok = NavKoltsegBesorolas.PartnerAdoszamok(db);
                IReadOnlyDictionary<int, (string TeljesNev, string RovidNev)> nevek =
                    BevetelezesListaKezelo.KeszitBeszallitoNevIndexet(db.Tables["beszallitok"]);
                // Kivonatok are grouped by partner tax number so the beszerzési forrás lookup runs
                // once per partner. The id and short name are used only when exactly one forrás
                // matches; with two or more matches beszallitoId is null and rovidNev is null.
                // DistinctBy keeps the first row per key, then rows are sorted newest first, with
                // ties ordered by invoice number.
                szamlak = cache.Kivonatok
                    .Select(NavBejovoTarolo.Kivonat)
                    .GroupBy(k => k.PartnerAdoszam)
                    .SelectMany(forras =>
                    {
                        IReadOnlyList<int> ids = BeszerzesiForrasAdoszamKezelo.Keres(db, forras.Key);
                        string? rovidNev = ids.Count == 1 ? nevek.GetValueOrDefault(ids[0]).RovidNev : null;
                        return forras.Select(k =>
                        {
                            // ForrasAdoszam may read the stored detail, so the cost check below
                            // can also use the supplier tax number.
                            var sor = new NavBejovoSzamlaListaSor(k) { ForrasAdoszam = ForrasAdoszam(k) };
                            sor.Koltsegszamla = NavKoltsegBesorolas.SzamlaKoltseg(koltsegAllapot, sor, koltsegAdoszamok);
                            string kulcs = NavBejovoTarolo.SzamlaKulcs(k);
                            int? beszallitoId = ids.Count == 1 ? ids[0] : null;
                            // Of the three completed totals, only the gross one goes into the
                            // matching invoice.
                            var (netto, afa, brutto) = BizonylatOsszesito.KiegeszitForrasOsszegeket(
                                k.NettoOsszeg, k.AfaOsszeg, k.BruttoOsszeg);
                            return new SzamlaAdat(
                                new NavEgyszeruSzamla(kulcs, beszallitoId,
                                    k.KiallitasDatuma, brutto, k.Bizonylatszam,
                                    BeszallitoNevKezelo.MegjelenitettNev(k.PartnerNev, rovidNev), k.Penznem),
                                sor);
                        });
                    })
                    .DistinctBy(s => s.Szamla.Kulcs)
                    .OrderByDescending(s => s.Szamla.Kelte)
                    .ThenBy(s => s.Szamla.Szamlaszam)
                    .ToArray();
                // Voided bevetelezesek are dropped before both matching and display.
                bevetelezesek = BevetelezesListaKezelo.KeszitListat(db)
                    .Where(r => !r.Ervenytelenitve).ToArray();
                var kezelo = new NavEgyszeruParTarolo(
                    kapcsolatokGyokere ?? Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt,
                        "NAV-egyszeru-parositas"),
                    nav.Azonossag, adatbazisKulcs);
                // During a background run the stored state is only read and filtered, never
                // written. Otherwise AutomatikusanKot runs inside tarolo.Modosit and the result is
                // saved.
                if (folyamatban)
                {
                    allapot = kezelo.Betolt();
                    allapot = allapot with { Parok = EloParok(allapot) };
                }
                else allapot = kezelo.Modosit(AutomatikusanKot);
                // Assigned last, so any listed exception leaves tarolo null and editing disabled.
                tarolo = kezelo;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException
                or UnauthorizedAccessException or InvalidOperationException
                or System.Xml.XmlException)
            {
                // The error replaces the status text, and the lists still show whatever was built
                // before the failure.
                statusz = "Az egyszerű párosítás nem tölthető be. " + ex.Message;
            }
        }
        MutatListakat();
    }

    /// <summary>
    /// Lookup order is: the positive cache, then the missing set, then the stored detail. With no
    /// detail it returns null; on a read error it returns an empty string. In both cases the key is
    /// added to the missing set, so later calls for it return null until that set is cleared.
    /// </summary>
    private string? ForrasAdoszam(NavSzamlaKivonat kivonat)
    {
        if (forrasAdoszamok.TryGetValue(kivonat.NyersXml, out string? adatBeszallito))
            return adatBeszallito;
        if (hianyzoReszletek.Contains(kivonat.NyersXml)) return null;
        try
        {
            // Only reached from Frissit after nav was checked to be non-null.
            if (navTarolo!.VanReszlet(kivonat))
            {
                adatBeszallito = navTarolo.Reszlet(kivonat, false).BeszallitoAzonositoAdoszam;
                forrasAdoszamok[kivonat.NyersXml] = adatBeszallito;
                return adatBeszallito;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException
            or UnauthorizedAccessException)
        {
            adatBeszallito = "";
        }
        hianyzoReszletek.Add(kivonat.NyersXml);
        return adatBeszallito;
    }

    /// <summary>
    /// Leaves out cost invoices, so neither automatic nor manual matching ever pairs one.
    /// </summary>
    private IEnumerable<NavEgyszeruSzamla> Aruszamlak
        => szamlak.Where(s => !s.NavSor.Koltsegszamla).Select(s => s.Szamla);

    /// <summary>
    /// Keeps a pair only if its bevetelezes still exists and its stored key equals the current
    /// BevetelezesKulcs. For example, a pair {id 7, key "A"} is dropped when bevetelezes 7 now has
    /// key "B" or is no longer listed.
    /// </summary>
    private NavEgyszeruPar[] EloParok(NavEgyszeruParok state)
    {
        Dictionary<int, string> elo = bevetelezesek.ToDictionary(
            b => b.BevetelezesId, NavBevetelezesParositasTarolo.BevetelezesKulcs);
        return [.. state.Parok.Where(p => elo.GetValueOrDefault(p.BevetelezesId) == p.BevetelezesKulcs)];
    }

    /// <summary>
    /// Runs inside tarolo.Modosit. Live pairs come first and automatic ones are appended; the
    /// Kizarasok list is passed in so that pairs the user broke are not recreated.
    /// </summary>
    private NavEgyszeruParok AutomatikusanKot(NavEgyszeruParok state)
    {
        NavEgyszeruPar[] eloParok = EloParok(state);
        NavEgyszeruPar[] automatikusParok = NavEgyszeruParosito.AutomatikusParok(
            Aruszamlak, bevetelezesek, eloParok, state.Kizarasok);
        return state with { Parok = [.. eloParok, .. automatikusParok] };
    }

    /// <summary>
    /// The selected invoice key is saved first so the selection can be restored after the rebuild.
    /// Category counts are taken over all rows, whatever the active category. For example, 50 rows
    /// with 8 cost and 30 paired show 12 unpaired.
    /// </summary>
    private void MutatListakat()
    {
        string? kulcs = (szamlakLista.SelectedItem as SzamlaSor)?.Szamla.Kulcs;
        var bev = bevetelezesek.ToDictionary(b => b.BevetelezesId);
        // Assumes each invoice key appears in at most one pair, because ToDictionary throws on a
        // duplicate key.
        var kotott = (allapot?.Parok ?? []).Where(p => bev.ContainsKey(p.BevetelezesId))
            .ToDictionary(p => p.SzamlaKulcs, p => bev[p.BevetelezesId].Bizonylatszam);
        // Candidates are computed only when a store is loaded; otherwise no row shows "Választásra
        // vár".
        HashSet<string> valasztasraVar = tarolo is null ? [] : [.. NavEgyszeruParosito
            .Jeloltek(Aruszamlak, bevetelezesek, allapot!.Parok, allapot.Kizarasok).Select(j => j.Par.SzamlaKulcs)];
        SzamlaSor[] osszesSor = [.. szamlak.Select(s =>
        {
            bool parositott = !s.NavSor.Koltsegszamla && kotott.TryGetValue(s.Szamla.Kulcs, out _);
            string bevetel = parositott ? kotott[s.Szamla.Kulcs]
                : valasztasraVar.Contains(s.Szamla.Kulcs) ? "Választásra vár" : "";
            return new SzamlaSor(s, bevetel, parositott);
        })];
        int koltsegszamlakSzama = osszesSor.Count(s => s.Adat.NavSor.Koltsegszamla);
        int parositottSzamlakSzama = osszesSor.Count(s => s.Parositott);
        koltsegGomb.Content = $"Költség ({koltsegszamlakSzama} db)";
        parositottAruGomb.Content = $"Párosított áru ({parositottSzamlakSzama} db)";
        parositatlanAruGomb.Content = $"Párosítatlan áru ({osszesSor.Length - koltsegszamlakSzama - parositottSzamlakSzama} db)";
        // The cost view widens the invoice grid across three columns and hides the splitter and
        // the bevetelezes grid.
        bool koltsegNezet = aktivKategoria == koltsegGomb;
        Grid.SetColumnSpan(szamlakLista, koltsegNezet ? 3 : 1);
        listakSplitter.Visibility = bevetelezesekLista.Visibility = koltsegNezet ? Visibility.Collapsed : Visibility.Visible;
        SzamlaSor[] szamlaSorok = [.. osszesSor.Where(s => koltsegNezet
            ? s.Adat.NavSor.Koltsegszamla
            : !s.Adat.NavSor.Koltsegszamla && s.Parositott == (aktivKategoria == parositottAruGomb))];
        // Changing ItemsSource raises selection events; the guard stops them. The previous invoice
        // is selected again by key, or nothing is selected if it moved to another category.
        listaFrissites = true;
        try
        {
            szamlakLista.ItemsSource = szamlaSorok;
            NavBejovoSzamlakNezet.FrissitOszlopPontossagot(szamlaBruttoOszlop,
                szamlaSorok.Select(s => s.Brutto));
            szamlakLista.SelectedItem = szamlaSorok.FirstOrDefault(r => r.Szamla.Kulcs == kulcs);
            MutatBevetelezeseket();
        }
        finally
        {
            listaFrissites = false;
        }
        // Runs once, after the guard is lifted, instead of once for each muted selection event.
        FrissitSzamlaKijelolest();
    }

    /// <summary>
    /// The paired view lists bevetelezesek linked to a goods invoice. The unpaired view lists those
    /// in no pair at all, so a link to a cost invoice hides a bevetelezes from both views. The cost
    /// view lists none.
    /// </summary>
    private void MutatBevetelezeseket()
    {
        NavEgyszeruPar[] parok = allapot?.Parok ?? [];
        bool koltsegNezet = aktivKategoria == koltsegGomb;
        HashSet<int> foglalt = [.. parok.Select(p => p.BevetelezesId)];
        HashSet<string> aruKulcsok = [.. Aruszamlak.Select(s => s.Kulcs)];
        HashSet<int> parositottAru = [.. parok.Where(p => aruKulcsok.Contains(p.SzamlaKulcs))
            .Select(p => p.BevetelezesId)];
        BevetelezesSor[] sorok = [.. bevetelezesek
            .Where(b => !koltsegNezet && (aktivKategoria == parositottAruGomb
                ? parositottAru.Contains(b.BevetelezesId) : !foglalt.Contains(b.BevetelezesId)))
            .Select(b => new BevetelezesSor(b, parositottAru.Contains(b.BevetelezesId)))
            .OrderByDescending(b => b.Kelte)];
        bevetelezesekLista.ItemsSource = sorok;
        NavBejovoSzamlakNezet.FrissitOszlopPontossagot(
            bevetelezesBruttoOszlop, sorok.Select(s => s.Brutto));
    }

    /// <summary>
    /// Item details are shown only in the cost category, for the selected invoice.
    /// </summary>
    private void FrissitSzamlaKijelolest()
    {
        FrissitMuveleteket();
        koltsegTetelek.Visibility = Visibility.Collapsed;
        koltsegTetelek.ItemsSource = null;
        if (aktivKategoria == koltsegGomb && szamlakLista.SelectedItem is SzamlaSor sor)
            MutatAllapotot(MutatKoltsegTeteleket(sor.Adat.NavSor.Kivonat));
    }

    private void KerekitesKapcsolo_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble further to the elements that contain the
        // button.
        e.Handled = true;
        if (sender is Button gomb && gomb.Tag is DataGridColumn oszlop)
            NavBejovoSzamlakNezet.LeptetOszlopPontossagot(oszlop);
    }

    /// <summary>
    /// Returns a message for the status line, or an empty string once the items are shown.
    /// </summary>
    private string MutatKoltsegTeteleket(NavSzamlaKivonat kivonat)
    {
        try
        {
            if (navTarolo?.VanReszlet(kivonat) != true)
                return "A számlatételek még nincsenek letöltve.";
            NavBejovoSzamla részlet = navTarolo.Reszlet(kivonat, false);
            koltsegTetelek.ItemsSource = részlet.Tetelek.Select(t => new NavBejovoTetelSor(
                t, kivonat.Penznem, null, null)).ToArray();
            koltsegTetelek.Visibility = Visibility.Visible;
            return "";
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException
            or UnauthorizedAccessException)
        {
            return "A NAV-számla részlete nem olvasható. " + ex.Message;
        }
    }

    /// <summary>
    /// Joins the stored status and the new message with a newline, leaving out whichever one is
    /// blank.
    /// </summary>
    private void MutatAllapotot(string informacio)
        => allapotFelirat.Text = string.IsNullOrWhiteSpace(informacio) ? statusz
            : string.IsNullOrWhiteSpace(statusz) ? informacio
            : statusz + "\n" + informacio;

    /// <summary>
    /// Works only in the unpaired category with a row selected in each grid. Jeloltek gets one-item
    /// lists and no exclusions, so the user can still link by hand a pair that was broken earlier.
    /// SingleOrDefault throws if more than one candidate comes back.
    /// </summary>
    private NavEgyszeruJelolt? KijeloltJelolt()
        => aktivKategoria != parositatlanAruGomb || tarolo is null
        || szamlakLista.SelectedItem is not SzamlaSor szamlaSor
        || bevetelezesekLista.SelectedItem is not BevetelezesSor bevetelezesSor
            ? null
            : NavEgyszeruParosito.Jeloltek([szamlaSor.Szamla],
                [bevetelezesSor.Bizonylat], allapot!.Parok, [])
                .SingleOrDefault();

    private void FrissitMuveleteket()
    {
        string? kulcs = (szamlakLista.SelectedItem as SzamlaSor)?.Szamla.Kulcs;
        NavEgyszeruJelolt? jelolt = KijeloltJelolt();
        kotGomb.IsEnabled = jelolt is not null;
        // Unlinking needs a loaded store and a pair for the selected invoice, outside the cost
        // category.
        bontGomb.IsEnabled = aktivKategoria != koltsegGomb && tarolo is not null
            && allapot?.Parok.Any(p => p.SzamlaKulcs == kulcs) == true;
        if (jelolt is not null)
        {
            string egyezes = jelolt.OsszegEgyezik ? " A végösszeg egyezik." : "";
            MutatAllapotot($"A két kijelölt sor összekapcsolható. A dátumeltérés {jelolt.NapElteres} nap.{egyezes}");
        }
        else if (tarolo is not null && aktivKategoria == parositatlanAruGomb && kulcs is not null)
            MutatAllapotot(bevetelezesekLista.SelectedItem is null
                ? "Válassz bevételezést a jobb oldali listából."
                : "A két kijelölt sor nem kapcsolható össze.");
        else MutatAllapotot("");
    }

    /// <summary>
    /// The pair is checked again against the freshly stored state, because either side may have
    /// been linked since the candidate was computed. The thrown InvalidOperationException is caught
    /// in Modosit and shown as status. The same pair is also removed from Kizarasok, and the grids
    /// keep their sort and scroll position.
    /// </summary>
    private void Kot_Click(object sender, RoutedEventArgs e)
    {
        NavEgyszeruPar? par = KijeloltJelolt()?.Par;
        if (par is null) return;
        Modosit(state =>
        {
            if (state.Parok.Any(p => p.SzamlaKulcs == par.SzamlaKulcs || p.BevetelezesId == par.BevetelezesId))
                throw new InvalidOperationException("A számla vagy a bevételezés időközben már kapott párt.");
            return state with
            {
                Parok = [.. state.Parok, par],
                Kizarasok = [.. state.Kizarasok.Where(p => p != par)]
            };
        }, true);
    }

    /// <summary>
    /// Breaking a pair moves it into Kizarasok, so AutomatikusanKot will not link it again. If the
    /// stored state no longer holds the pair, the state is returned unchanged.
    /// </summary>
    private void Bont_Click(object sender, RoutedEventArgs e)
    {
        string? kulcs = (szamlakLista.SelectedItem as SzamlaSor)?.Szamla.Kulcs;
        NavEgyszeruPar? par = allapot?.Parok.FirstOrDefault(p => p.SzamlaKulcs == kulcs);
        if (par is null) return;
        Modosit(state => state.Parok.Contains(par)
            ? state with
            {
                Parok = [.. state.Parok.Where(p => p != par)],
                Kizarasok = [.. state.Kizarasok, par]
            }
            : state);
    }

    /// <summary>
    /// allapot is replaced only after tarolo.Modosit succeeds. Grid positions are captured after
    /// saving but before MutatListakat replaces ItemsSource, and are restored afterwards.
    /// </summary>
    private void Modosit(Func<NavEgyszeruParok, NavEgyszeruParok> muvelet, bool helyzetMegorzese = false)
    {
        if (tarolo is null) return;
        try
        {
            allapot = tarolo.Modosit(muvelet);
            Action? visszaAllitSzamla = helyzetMegorzese ? RogzitListaHelyzetet(szamlakLista) : null;
            Action? visszaAllitBevetel = helyzetMegorzese ? RogzitListaHelyzetet(bevetelezesekLista) : null;
            MutatListakat();
            visszaAllitSzamla?.Invoke();
            visszaAllitBevetel?.Invoke();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MutatAllapotot(ex.Message);
        }
    }

    /// <summary>
    /// Captures the sort descriptions, the header sort arrows and the scroll offsets, and returns
    /// an action that restores them. The ScrollViewer is looked up by its template part name; if it
    /// is missing, only the sorting is restored.
    /// </summary>
    private static Action RogzitListaHelyzetet(DataGrid racs)
    {
        SortDescription[] rendezes = [.. racs.Items.SortDescriptions];
        var fejlecek = racs.Columns.Select(oszlop => (oszlop, oszlop.SortDirection)).ToArray();
        var gorgeto = (racs.Template?.FindName("DG_ScrollViewer", racs)) as ScrollViewer;
        double x = gorgeto?.HorizontalOffset ?? 0;
        double y = gorgeto?.VerticalOffset ?? 0;
        return () =>
        {
            racs.Items.SortDescriptions.Clear();
            foreach (SortDescription szabaly in rendezes)
                racs.Items.SortDescriptions.Add(szabaly);
            foreach ((DataGridColumn oszlop, ListSortDirection? irany) in fejlecek)
                oszlop.SortDirection = irany;
            if (gorgeto is null) return;
            // Layout is brought up to date before scrolling, so the offsets apply to the newly
            // generated rows.
            racs.UpdateLayout();
            gorgeto.ScrollToHorizontalOffset(x);
            gorgeto.ScrollToVerticalOffset(y);
        };
    }

    /// <summary>
    /// In the paired category, selecting one side of a pair selects its partner in the other grid.
    /// The guard keeps that second selection from starting this handler again.
    /// </summary>
    private void KijelolMentettPart(string? szamlaKulcs, int? bevetelezesId)
    {
        if (aktivKategoria != parositottAruGomb) return;
        NavEgyszeruPar? par = allapot?.Parok.FirstOrDefault(p =>
            p.SzamlaKulcs == szamlaKulcs || p.BevetelezesId == bevetelezesId);
        if (par is null) return;
        listaFrissites = true;
        try
        {
            if (szamlaKulcs is not null)
                bevetelezesekLista.SelectedItem = bevetelezesekLista.Items.OfType<BevetelezesSor>()
                    .FirstOrDefault(sor => sor.Bizonylat.BevetelezesId == par.BevetelezesId);
            else
                szamlakLista.SelectedItem = szamlakLista.Items.OfType<SzamlaSor>()
                    .FirstOrDefault(sor => sor.Szamla.Kulcs == par.SzamlaKulcs);
        }
        finally
        {
            listaFrissites = false;
        }
    }

    private void Szamla_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by MutatListakat or KijelolMentettPart.
        if (listaFrissites) return;
        KijelolMentettPart((szamlakLista.SelectedItem as SzamlaSor)?.Szamla.Kulcs, null);
        FrissitSzamlaKijelolest();
    }

    internal void AlapKategoria() => ValasztKategoriat(parositottAruGomb);

    /// <summary>
    /// The category is switched first so that MutatListakat filters by the new button.
    /// </summary>
    private void Kategoria_Click(object sender, RoutedEventArgs e)
    {
        ValasztKategoriat((Button)sender);
        MutatListakat();
    }

    /// <summary>
    /// Only the active category button carries the highlight style.
    /// </summary>
    private void ValasztKategoriat(Button gomb)
    {
        aktivKategoria?.ClearValue(StyleProperty);
        aktivKategoria = gomb;
        gomb.SetResourceReference(StyleProperty, "UiNavKategoriaGombSzinStilus");
    }

    /// <summary>
    /// A right click selects the row first, so the context menu acts on the row under the mouse.
    /// </summary>
    private void SzamlaSor_JobbKattintas(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow { Item: SzamlaSor sor } && szamlakLista.Items.Contains(sor))
            szamlakLista.SelectedItem = sor;
    }

    private void KoltsegMenu_Megnyilt(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu && menu.DataContext is SzamlaSor sor)
            NavKoltsegBesorolas.FrissitMenut(menu, adatbazis, sor.Adat.NavSor,
                szamlakLista.Items.Contains(sor), koltsegAllapot is not null);
    }

    /// <summary>
    /// Stale menus are ignored: the row may have left the grid, or the data set may have been
    /// replaced. A tag that PartnerTipusKezelo accepts saves a partner type to the database. Any
    /// other tag marks the single invoice, as cost only for "szamla-koltseg". Every row's cost flag
    /// is then recomputed, since a partner change affects all of that partner's invoices.
    /// </summary>
    private void KoltsegMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: SzamlaSor sor, Tag: string koltsegTipus }
            || !szamlakLista.Items.Contains(sor) || adatbazis is null
            || AktivAdatbazis is not null && !ReferenceEquals(adatbazis, AktivAdatbazis()))
            return;
        bool minositettPart = PartnerTipusKezelo.Ervenyes(koltsegTipus);
        try
        {
            if (minositettPart)
            {
                // A false result stops here without refreshing the lists or raising events.
                if (!NavKoltsegBesorolas.MentPartnerTipust(adatbazis, sor.Adat.NavSor, koltsegTipus,
                    NavKoltsegBesorolas.MentPartner))
                    return;
            }
            else if (koltsegAllapot is not null)
                koltsegAllapot = koltsegTarolo!.JelolSzamlat(koltsegAllapot,
                    sor.Adat.NavSor.Kivonat, koltsegTipus == "szamla-koltseg");
            HashSet<string> adoszamok = NavKoltsegBesorolas.PartnerAdoszamok(adatbazis);
            foreach (SzamlaAdat szamla in szamlak)
                szamla.NavSor.Koltsegszamla = NavKoltsegBesorolas.SzamlaKoltseg(koltsegAllapot,
                    szamla.NavSor, adoszamok);
            MutatListakat();
        }
        catch (Exception ex)
        {
            HangtalanMessageBox.Show(Window.GetWindow(this), ex.Message,
                "A költségbesorolás nem menthető",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // A cost change can free or block goods invoices, so automatic pairing runs again, but not
        // while a background job is running.
        if (!hatterFut)
            Modosit(AutomatikusanKot);
        if (minositettPart)
            PartnerTipusValtozott?.Invoke();
    }

    private void Bevetelezes_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (listaFrissites || aktivKategoria == koltsegGomb) return;
        KijelolMentettPart(null, (bevetelezesekLista.SelectedItem as BevetelezesSor)?.Bizonylat.BevetelezesId);
        FrissitMuveleteket();
    }

    private void Frissites_Click(object sender, RoutedEventArgs e)
    {
        // The same button cancels a running refresh or starts a new one, depending on hatterFut.
        if (hatterFut)
            MegszakitasKerve?.Invoke();
        else
            FrissitesKerve?.Invoke();
    }

    private void Reszletes_Click(object sender, RoutedEventArgs e) => ReszletesNezetKerve?.Invoke();
}
