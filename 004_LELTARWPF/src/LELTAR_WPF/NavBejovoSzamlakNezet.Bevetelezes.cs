/*
 * Converts a selected receiving line between package and piece units, keeps remembered per-product
 * conversion rules, and runs the single-list NAV receiving layout with its pairing-acceptance
 * button. A menu click reaches CsomagotAtvalt, which either rewrites a plain or hand-edited line
 * through AtvaltMeglevoBevetelezesiSort, or applies a conversion to a NAV-filled line using the
 * invoice line, a stored rule and the CsomagBontasWindow dialog. Both paths re-check the database,
 * the repair object and the selections by reference after the modal dialog closes and throw if any
 * of them changed. The rest defers item refreshes while a row of the receiving grid is being
 * edited and picks which item pairs are displayed.
 */
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet
{
    /// <summary>
    /// Both the invoice unit and the product unit go through the same key function, so rule keys
    /// and convertibility checks compare normalized keys rather than raw unit text.
    /// </summary>
    private static string CsomagEgyseg(string egyseg) => NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(egyseg);

    private NavCsomagSzabalyKulcs? CsomagSzabalyKulcs(NavBejovoTetelSor bal, DataRow termek) => CsomagSzabalyKulcs(bal, termek, bevetelezesTetelForras);

    /// <summary>
    /// Gives null when there is no source id. When the invoice line has article numbers, the
    /// selected code must be one of them, compared case-insensitively, or no key is made. With no
    /// article numbers the code is empty. For example, codes ["ab-1"] with selected "AB-1" pass and
    /// the key stores "AB-1".
    /// </summary>
    private static NavCsomagSzabalyKulcs? CsomagSzabalyKulcs(NavBejovoTetelSor bal, DataRow termek, int? forrasId)
    {
        if (forrasId is not { } forras)
        {
            return null;
        }

        var cikkszam = bal.Cikkszamok.Count == 0 ? "" : bal.KivalasztottKod;
        if (bal.Cikkszamok.Count > 0 && !bal.Cikkszamok.Contains(cikkszam, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        return new(termek.Field<int>("azonosito"), forras, cikkszam.Trim().ToUpperInvariant(),
            CsomagEgyseg(bal.Tetel.Mertekegyseg), CsomagEgyseg(termek.Field<string>("me")!));
    }

    /// <summary>
    /// Returns the conversion of the first stored rule whose key matches with ==. It gives null
    /// when the key or the loaded connections are null, or when nothing matches.
    /// </summary>
    private NavCsomagAtvaltas? KeresCsomagSzabalyt(NavCsomagSzabalyKulcs? kulcs) =>
        kulcs == null ? null : kapcsolatok?.CsomagSzabalyok.FirstOrDefault(szabaly => szabaly.Kulcs == kulcs)?.Atvaltas;

    /// <summary>
    /// Reading Mennyiseg and Egysegar through .Value throws InvalidOperationException if either is
    /// null, so callers must pass a normalized item.
    /// </summary>
    private (NavCsomagAtvaltas? Atvaltas, bool MentheteSzabalyt) CsomagMeretetKer(
        LELTAR.NAV.NavBejovoTetel tetel,
        bool csomagolas,
        int? darabszam,
        bool megjegyezheto) =>
        CsomagMeretetKer(tetel.Mennyiseg!.Value, tetel.Egysegar!.Value, csomagolas, darabszam, megjegyezheto);

    private (NavCsomagAtvaltas? Atvaltas, bool MentheteSzabalyt) CsomagMeretetKer(
        decimal mennyiseg,
        decimal egysegar,
        bool csomagolas,
        int? darabszam,
        bool megjegyezheto)
    {
        NavCsomagAtvaltas? eredmeny = null;
        // The callback ignores its first two arguments and keeps only the chosen count, paired
        // with the direction the caller asked for.
        var ablak = new CsomagBontasWindow(mennyiseg, egysegar, (_, _, darab) => eredmeny = new(csomagolas, darab),
            darabszam, csomagolas, megjegyezheto) { Owner = Window.GetWindow(this) };
        // A cancelled dialog gives (null, false). Otherwise the result carries the conversion and
        // whether the user ticked remembering it.
        return ablak.ShowDialog() == true ? (eredmeny, ablak.AtvaltastMegjegyzi) : (null, false);
    }

    /// <summary>
    /// Tries the remembered rule first. If applying it throws one of the three listed exception
    /// types, the error is reported and the row is prepared again without a rule. The second
    /// element is null on both return paths.
    /// </summary>
    private (DataRow Ujsor, NavCsomagSzabaly? MentettSzabaly) ElokeszitCsomaggal(
        BevetelezesiMunkalapAdatok adatok, DataRow termek, NavBejovoTetelSor bal)
    {
        var kulcs = CsomagSzabalyKulcs(bal, termek);
        var szabaly = KeresCsomagSzabalyt(kulcs);
        var kedvezmeny = NavTetelKedvezmenye(bal.Tetel.Sorszam);
        var forrasKulcs = NavMentettForrasParosito.KeziForrasKulcs(szamla!, bal.Tetel.Sorszam, KivalasztottKotegIndex, termek.Field<int>("azonosito"));
        if (szabaly != null)
        {
            try
            {
                return (NavBevetelezesTermekPotlasKezelo.Elokeszit(adatok, termek, bal.Tetel, szabaly, kedvezmeny, forrasKulcs: forrasKulcs), null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException or OverflowException)
            {
                MuveletHiba("A megjegyzett csomagolási szabály nem alkalmazható", ex);
            }
        }

        return (NavBevetelezesTermekPotlasKezelo.Elokeszit(adatok, termek, bal.Tetel, kedvezmeny: kedvezmeny, forrasKulcs: forrasKulcs), null);
    }

    private (DataRow Sor, NavBejovoTetelSor Potolt)? KijeloltCsomagTetel(bool csomagolas)
    {
        // Null when a product-repair save is running, the repair does not belong to the active
        // pair, the selection is not a receiving element, the element was not filled from NAV, or
        // the repair has no filled row for its invoice line number.
        if (termekJavitasMenteseFut || !JavitasAktivParhozTartozik() || bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem kijelolt ||
            kijelolt.NavPotoltSorszam is not { } sorszam || !termekJavitas!.Potlasok.TryGetValue(sorszam, out var termeksor))
        {
            return null;
        }

        var tetel = tetelLista.Items.OfType<NavBejovoTetelSor>().FirstOrDefault(t => t.Tetel.Sorszam == sorszam);
        // The invoice line must also exist in the left list, and its unit must be convertible to
        // the product unit in the requested direction.
        return tetel != null && NavBevetelezesTermekPotlasKezelo.Atvalthato(CsomagEgyseg(tetel.Tetel.Mertekegyseg), CsomagEgyseg(kijelolt.Me!), csomagolas)
            ? (termeksor, tetel)
            : null;
    }

    /// <summary>
    /// Tag "csomagolas" selects packing. Any other tag, including null, selects the opposite
    /// direction.
    /// </summary>
    private void CsomagAtvaltasMenu_Click(object sender, RoutedEventArgs e) =>
        CsomagotAtvalt(Equals(((FrameworkElement)sender).Tag, "csomagolas"));

    private void CsomagotAtvalt(bool csomagolas)
    {
        try
        {
            // The obstacle text is thrown so that the single catch below reports it like every
            // other failure.
            if (CsomagMuveletAkadalya(csomagolas) is { } akadaly)
            {
                throw new InvalidOperationException(akadaly);
            }

            // With no NAV-filled candidate, or when that invoice line was edited by hand, the
            // plain row rewrite is used. Its dialog never offers remembering, and only the chosen
            // count is passed back.
            if (KijeloltCsomagTetel(csomagolas) is var javitottCsomag &&
                (!javitottCsomag.HasValue || termekJavitas!.KezzelJavitottPotlasok.Contains(javitottCsomag.Value.Potolt.Tetel.Sorszam)))
            {
                AtvaltMeglevoBevetelezesiSort(csomagolas, (mennyiseg, ar, darab)
                    => CsomagMeretetKer(mennyiseg, ar, csomagolas, darab, false).Atvaltas?.Darabszam);
                return;
            }

            // The expanded state is captured before any change so that MutatPotoltSort can restore
            // it afterwards.
            var kibontott = KijeloltBevetelezesiSorKibontva();
            var javitas = termekJavitas!;
            // Rows.Find looks the product up by primary key in the "leltar" table. A product
            // deleted in the meantime aborts with a message.
            var termekSor = adatbazis!.Tables["leltar"]!.Rows.Find(javitottCsomag!.Value.Sor.Field<int>("termek_id"))
                ?? throw new InvalidOperationException("A kiválasztott termék már nem található.");
            var kulcs = CsomagSzabalyKulcs(javitottCsomag.Value.Potolt, termekSor);
            var szabaly = KeresCsomagSzabalyt(kulcs);
            // The dialog is preset from a stored rule when that rule has the same direction.
            // Otherwise, only for unpacking, the count saved on the row is used. Packing without a
            // matching rule starts empty.
            var mentettDarabszam = szabaly?.Csomagolas == csomagolas
                ? szabaly.Darabszam
                : !csomagolas ? BevetelezesCsomagAdatok.Olvas(javitottCsomag.Value.Sor)?.Darabszam : null;
            var kedvezmeny = NavTetelKedvezmenye(javitottCsomag.Value.Potolt.Tetel.Sorszam);
            var tetel = NavBevetelezesTermekPotlasKezelo.NormalizalNavTetelt(javitottCsomag.Value.Potolt.Tetel, kedvezmeny, true);
            // Remembering is offered only when a rule key could be built, meaning a source is
            // known and the article code is valid.
            var (atvaltas, szabalytMentse) = CsomagMeretetKer(tetel, csomagolas, mentettDarabszam, kulcs != null);
            if (atvaltas == null)
            {
                return;
            }

            // The dialog was modal, so the database, the repair object and the selected pair are
            // checked again by reference before anything is written.
            EllenorizAdatbazisCseret();
            if (!ReferenceEquals(javitas, termekJavitas) || KijeloltCsomagTetel(csomagolas) is not { } kijeloltCsomag ||
                !ReferenceEquals(kijeloltCsomag.Sor, javitottCsomag.Value.Sor) || !ReferenceEquals(kijeloltCsomag.Potolt, javitottCsomag.Value.Potolt))
            {
                throw new InvalidOperationException("A kijelölt tétel időközben megváltozott.");
            }

            // The metadata is rebuilt from the database for this receipt and checked against the
            // state the repair started from.
            var metaadat = BevetelezesListaKezelo.KeszitMetaadatot(adatbazis!, javitas.Adatok.BevetelezesId!.Value);
            EllenorizJavitasAlapjat(javitas, metaadat);
            // The rule-saving callback is passed only when the user chose to remember. The
            // preserved source key is taken from the row's valid NAV source, if it has one.
            NavBevetelezesTermekPotlasKezelo.AlkalmazAtvaltast(javitottCsomag.Value.Sor, javitottCsomag.Value.Potolt.Tetel, atvaltas,
                szabalytMentse ? () => MentCsomagSzabalyt(new(kulcs!, atvaltas)) : null, kedvezmeny,
                NavMentettForrasParosito.MegorzottForrasKulcs(szamla!, javitottCsomag.Value.Potolt.Tetel.Sorszam, KivalasztottKotegIndex,
                    javitottCsomag.Value.Sor.Field<int>("termek_id"), BevetelezesNavForras.Ervenyes(javitottCsomag.Value.Sor)?.Kulcs));
            // The draft is marked dirty first, then the filled line is reselected with its earlier
            // expanded state.
            ValtozottJavitasiPiszkozat(true);
            MutatPotoltSort(javitottCsomag.Value.Potolt.Tetel.Sorszam, kibontott);
        }
        catch (Exception ex)
        {
            MuveletHiba("Csomag átváltása", ex);
        }
    }

    /// <summary>
    /// Checks run in this order: general repair obstacles, then a product element with positive id,
    /// positive quantity and non-negative price, then, for NAV-filled elements, an applicable
    /// invoice-line candidate. Null means the operation may proceed.
    /// </summary>
    private string? CsomagMuveletAkadalya(bool csomagolas)
    {
        if (BevetelezesJavitasiAkadaly() is { } akadaly)
        {
            return akadaly;
        }

        if (bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem kijelolt || kijelolt.TermekId <= 0 ||
            kijelolt.Mennyiseg <= 0m || kijelolt.NettoEgysegar < 0m)
        {
            return "Jelölj ki egy pozitív mennyiségű bevételezési terméktételt.";
        }

        return kijelolt.NavPotoltSorszam is { } && KijeloltCsomagTetel(csomagolas) is null ? "Ehhez a számlatételhez ez a csomagváltás nem alkalmazható." : null;
    }

    private bool KijeloltBevetelezesiSorKibontva() =>
        bevetelezesTetelLista.SelectedItem is { } kijelolt && bevetelezesTetelLista.GetDetailsVisibilityForItem(kijelolt) == Visibility.Visible;

    /// <summary>
    /// Returns false when the callback gives null, which means cancel. Returns true after the row
    /// has been rewritten. Obstacles and stale state are thrown as InvalidOperationException.
    /// </summary>
    internal bool AtvaltMeglevoBevetelezesiSort(bool csomagolas, Func<decimal, decimal, int?, int?> aranytKer)
    {
        EllenorizAdatbazisCseret();
        if (CsomagMuveletAkadalya(csomagolas) is { } akadaly)
        {
            throw new InvalidOperationException(akadaly);
        }
        var kijelolt = (BevetelezesTetelElem)bevetelezesTetelLista.SelectedItem;
        // NAV-filled lines not edited by hand must be converted from their invoice line, which is
        // CsomagotAtvalt's other path.
        if (kijelolt.NavPotoltSorszam is { } sorszam && !termekJavitas!.KezzelJavitottPotlasok.Contains(sorszam))
        {
            throw new InvalidOperationException("A NAV-ból pótolt tételhez a számlasor alapján válassz csomagváltást.");
        }

        var adatbazis = this.adatbazis!;
        var kijeloltSor = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
        var javitas = termekJavitas!;
        var (_, sor, termekId) = BetoltBevetelezesiJavitasiSort(kijelolt);
        var kibontott = KijeloltBevetelezesiSorKibontva();
        // For unpacking, the stored package data is reused only if splitting it again reproduces
        // the displayed quantity and price. Otherwise it is treated as stale, and the conversion
        // starts from the displayed values.
        var csomag = csomagolas ? null : BevetelezesCsomagAdatok.Olvas(sor);
        if (csomag != null)
        {
            var csomagErtekek = CsomagBontas.Szamol(csomag.Mennyiseg, csomag.NettoEgysegar, csomag.Darabszam);
            if (csomagErtekek.Mennyiseg != kijelolt.Mennyiseg || csomagErtekek.Egysegar != kijelolt.NettoEgysegar)
            {
                csomag = null;
            }
        }

        var aktualisMennyiseg = csomag?.Mennyiseg ?? kijelolt.Mennyiseg;
        var aktualisAr = csomag?.NettoEgysegar ?? kijelolt.NettoEgysegar;
        // The callback receives the starting quantity, the price and the earlier count, if any,
        // and returns the new count.
        if (aranytKer(aktualisMennyiseg, aktualisAr, csomag?.Darabszam) is not { } aranyszam)
        {
            return false;
        }

        EllenorizAdatbazisCseret();
        // Every object captured before the callback is compared by reference, and the obstacle
        // checks are run again, because the callback may have shown a modal dialog.
        if (!ReferenceEquals(adatbazis, this.adatbazis) || !ReferenceEquals(javitas, termekJavitas) ||
            !ReferenceEquals(kijelolt, bevetelezesTetelLista.SelectedItem) || !ReferenceEquals(kijeloltSor, bevetelezesLista.SelectedItem) ||
            CsomagMuveletAkadalya(csomagolas) != null)
        {
            throw new InvalidOperationException("A kijelölt bevételezési sor időközben megváltozott.");
        }

        EllenorizJavitasAlapjat(javitas, BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, kijeloltSor!.BevetelezesId));
        var ujErtekek = csomagolas
            ? Csomagolas.Szamol(aktualisMennyiseg, aktualisAr, aranyszam)
            : CsomagBontas.Szamol(aktualisMennyiseg, aktualisAr, aranyszam);
        // Line totals are recomputed from the new quantity and price with the same VAT rate and
        // FAD flag. Both net and gross must equal the current values exactly. This check runs
        // before any write, so a rejected conversion leaves the row untouched.
        var veglegesSorErtekek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
            ujErtekek.Mennyiseg,
            ujErtekek.Egysegar,
            kijelolt.Afa,
            kijelolt.AfaJelleg == "FAD");
        if (veglegesSorErtekek.Netto != kijelolt.NettoErtek || veglegesSorErtekek.Brutto != kijelolt.BruttoErtek)
        {
            throw new InvalidOperationException("Az átváltott mennyiség és egységár megváltoztatná a bevételezési sor összegét.");
        }

        var forras = BevetelezesNavForras.Ervenyes(sor);
        var (tetelSorok, tetelsorok) = Tetelsorok();
        // Take(2) is enough to tell whether the right-side element has exactly one direct pair.
        var jobbIndex = Array.IndexOf(tetelsorok, kijelolt);
        var kozvetlenPar = tetelParok.Where(par => par.Jobb == jobbIndex).Take(2).ToArray();
        // The NAV source is carried over only when exactly one direct pair exists and the bound
        // source matches that invoice line and product.
        var megorzottForrasEgyezik = forras != null && kozvetlenPar.Length == 1 &&
            NavMentettForrasParosito.KotottForrasEgyezik(forras.Kulcs, szamla, tetelSorok[kozvetlenPar[0].Bal].Tetel.Sorszam,
                KivalasztottKotegIndex, kijelolt.TermekId);
        sor[BevetelezesiMennyisegOszlop] = ujErtekek.Mennyiseg;
        sor[BevetelezesiNettoArOszlop] = ujErtekek.Egysegar;
        // Packing clears the package data. Unpacking stores the starting values with the new
        // count, or keeps the earlier base and replaces only its count.
        BevetelezesCsomagAdatok.Ir(sor, csomagolas ? null : csomag is null
            ? new BevetelezesCsomagAdatok(aktualisMennyiseg, aktualisAr, aranyszam)
            : csomag with { Darabszam = aranyszam });
        if (megorzottForrasEgyezik)
        {
            // The source record gets the new quantity, price and the package data written just
            // above. It has to be read after that write.
            BevetelezesNavForras.Ir(sor, forras! with
            {
                Mennyiseg = ujErtekek.Mennyiseg,
                NettoEgysegar = ujErtekek.Egysegar,
                Csomag = BevetelezesCsomagAdatok.Olvas(sor)
            });
        }

        // Derived row values are recomputed before the grid element is refreshed from the row.
        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
        FrissitJavitottBevetelezesiSort(javitas, sor, kijelolt, termekId, kibontott);
        return true;
    }

    /// <summary>
    /// The store returns the updated connections, which replace the cached set that later rule
    /// lookups search.
    /// </summary>
    private void MentCsomagSzabalyt(NavCsomagSzabaly szabaly) => kapcsolatok = parositasTarolo.MentCsomagSzabalyt(kapcsolatok!, szabaly);

    /// <summary>
    /// Single-list mode requires the receiving worksheet mode, no cost filter, an active first
    /// level, and a selected NAV receipt that is not cancelled.
    /// </summary>
    private bool EgylistasNavBevetelezes =>
        BevetelezesiMunkalapMod &&
        !KoltsegSzuro &&
        AktivElsoSzint() != null &&
        bevetelezesLista.SelectedItem is NavBevetelezesListaSor { Bizonylat.Ervenytelenitve: false };

    private JavitasiPar? ElfogadandoMunkalapPar =>
        EgylistasNavBevetelezes && NyitottBevetelezesKijelolve ? KijeloltJavitasiPar : null;

    /// <summary>
    /// Empty slots, skipped lines and header fees are ignored. Every remaining line must have an
    /// invoice item and no missing product. At least one such line is required, so an empty list is
    /// never complete.
    /// </summary>
    private static bool TeljesMunkalapParositas(IEnumerable<BevetelezesTetelElem> sorok)
    {
        var vanSzamlatetel = false;
        foreach (var sor in sorok.Where(sor => !sor.NavUresHely && !sor.NavKihagyva && !FejlecDij(sor)))
        {
            if (sor.NavHianyzoTermek || sor.NavSzamlatetel == null)
            {
                return false;
            }

            vanSzamlatetel = true;
        }

        return vanSzamlatetel;
    }

    private void FrissitMunkalapParositasNezetet(bool ujraegyeztetve = false)
    {
        var par = ElfogadandoMunkalapPar;
        var teljesParositas = par != null && szamla != null && bevetelezesTetelLista.ItemsSource is IEnumerable<BevetelezesTetelElem> sorok
            && TeljesMunkalapParositas(sorok);
        // After re-matching, an earlier acceptance is withdrawn if the pairing is no longer
        // complete.
        if (ujraegyeztetve && par != null && szamla != null && bevetelezesTetelLista.ItemsSource is IEnumerable<BevetelezesTetelElem> && !teljesParositas)
        {
            elfogadottTetelparositasok.Remove(par.Value);
        }

        var elfogadott = par != null && elfogadottTetelparositasok.Contains(par.Value);
        // The pairing columns stay visible until the pair is accepted. The accept button appears
        // only for a complete, not yet accepted pairing.
        var mutat = par != null && !elfogadott ? Visibility.Visible : Visibility.Collapsed;
        egylistasNavNevOszlop.Visibility = egylistasNavCikkszamOszlop.Visibility
            = egylistasKotesOszlop.Visibility = mutat;
        tetelparositasElfogadasGomb.Visibility = teljesParositas && !elfogadott ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TetelparositasElfogadasa_Click(object sender, RoutedEventArgs e)
    {
        var par = ElfogadandoMunkalapPar;
        // The same completeness test is repeated here, so a click on a button left over from an
        // older state does nothing.
        if (par == null || szamla == null || bevetelezesTetelLista.ItemsSource is not IEnumerable<BevetelezesTetelElem> sorok || !TeljesMunkalapParositas(sorok))
        {
            return;
        }

        elfogadottTetelparositasok.Add(par.Value);
        FrissitMunkalapParositasNezetet();
    }

    /// <summary>
    /// In single-list mode the invoice list is hidden. The worksheet mode moves the NAV and
    /// receiving bottom panels between rows and columns of the grid.
    /// </summary>
    private void FrissitEgylistasElrendezest()
    {
        var egylistasNav = EgylistasNavBevetelezes;
        tetelLista.Visibility = egylistasNav ? Visibility.Collapsed : Visibility.Visible;
        tetelListaSplitter.Visibility = egylistasNav || KoltsegSzuro ? Visibility.Collapsed : Visibility.Visible;
        FrissitMunkalapParositasNezetet();
        helyiCikkszamOszlop.Visibility = helyiVonalkodOszlop.Visibility = egylistasNav ? Visibility.Collapsed : Visibility.Visible;
        var bevetelezesiMunkalap = BevetelezesiMunkalapMod;
        szamlaFejlec.Visibility = bevetelezesiMunkalap ? Visibility.Collapsed : Visibility.Visible;
        szamlaVegosszegFejlec.Visibility = bevetelezesiMunkalap ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetRow(navAlsoPanel, bevetelezesiMunkalap ? 0 : 1);
        Grid.SetRowSpan(navAlsoPanel, bevetelezesiMunkalap ? 1 : 2);
        Grid.SetColumnSpan(szamlaFejlec, KoltsegSzuro ? 3 : 1);
        Grid.SetColumnSpan(navAlsoPanel, bevetelezesiMunkalap || KoltsegSzuro ? 3 : 1);
        Grid.SetColumn(bevetelezesAlsoPanel, bevetelezesiMunkalap ? 0 : 2);
        Grid.SetColumnSpan(bevetelezesAlsoPanel, bevetelezesiMunkalap ? 3 : 1);
    }

    private bool HalasztBevetelezesiTetelfrissitestSzerkesztesnel(bool teljes = false)
    {
        // Returns false when the grid view is not in the middle of editing an item, and the caller
        // then refreshes immediately.
        if (bevetelezesTetelLista.ItemsSource is not IEnumerable irhatoNezet || CollectionViewSource.GetDefaultView(irhatoNezet) is not ListCollectionView { IsEditingItem: true } nezet)
        {
            return false;
        }

        // Each view is subscribed only once. Switching to a different view first unsubscribes the
        // previous one.
        if (!ReferenceEquals(halasztottBevetelezesiTetelNezet, nezet))
        {
            TorolHalasztottBevetelezesiTetelfrissitest();
            halasztottBevetelezesiTetelNezet = nezet;
            halasztottBevetelezesiTetelNezet.PropertyChanged += BevetelezesiTetelSzerkesztesAllapotaValtozott;
        }

        // The flag is ORed so that a pending full refresh is never downgraded by a later partial
        // request.
        teljesTetelfrissitesFuggoben |= teljes;
        return true;
    }

    private void BevetelezesiTetelSzerkesztesAllapotaValtozott(object? sender, PropertyChangedEventArgs e)
    {
        // Only reacts when IsEditingItem turns false on a ListCollectionView.
        if (e.PropertyName != nameof(ListCollectionView.IsEditingItem) || sender is not ListCollectionView nezet || nezet.IsEditingItem)
        {
            return;
        }

        var teljes = teljesTetelfrissitesFuggoben;
        TorolHalasztottBevetelezesiTetelfrissitest();
        // The refresh is queued at Background priority. When it runs, it checks that the window is
        // still open, single-list mode still holds and the grid still shows the same view.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!bezarva && EgylistasNavBevetelezes && bevetelezesTetelLista.ItemsSource is IEnumerable frissitettNezet &&
                ReferenceEquals(CollectionViewSource.GetDefaultView(frissitettNezet), nezet))
            {
                if (teljes)
                {
                    FrissitBevetelezesTeteleket();
                }
                else if (!HalasztBevetelezesiTetelfrissitestSzerkesztesnel())
                {
                    FrissitTetelEgyezeseket();
                }
            }
        });
    }

    /// <summary>
    /// Unsubscribes and clears both the view and the full-refresh flag, so no deferred refresh
    /// remains.
    /// </summary>
    private void TorolHalasztottBevetelezesiTetelfrissitest()
    {
        if (halasztottBevetelezesiTetelNezet != null)
        {
            halasztottBevetelezesiTetelNezet.PropertyChanged -= BevetelezesiTetelSzerkesztesAllapotaValtozott;
        }

        halasztottBevetelezesiTetelNezet = null;
        teljesTetelfrissitesFuggoben = false;
    }

    /// <summary>
    /// For an open receipt in single-list mode, the pairs are completed from saved sources and
    /// pairs whose left line is skipped are dropped. In every other case the stored pairs are
    /// returned unchanged.
    /// </summary>
    private IReadOnlyList<NavTetelPar> MegjelenitesiTetelParok(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb) =>
        EgylistasNavBevetelezes && NyitottBevetelezesKijelolve
            ? NavMentettForrasParosito.Kiegeszit(szamla, KivalasztottKotegIndex, bal, jobb, tetelParok, true).Where(par => !bal[par.Bal].Kihagyva).ToArray()
            : tetelParok;
}
