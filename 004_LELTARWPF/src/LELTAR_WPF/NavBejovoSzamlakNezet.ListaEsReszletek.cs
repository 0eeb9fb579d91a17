/*
 * Keeps the NAV incoming-invoice list, its detail panel and the surrounding layout in step with
 * the stored invoice data and the active database. Background refreshes arrive through
 * FrissitTaroltAdatokat, and a database swap arrives through EllenorizAdatbazisCseret. Both clear
 * state tied to the old source, rebuild the invoice list and supplier list, reload pairing and
 * cost data, and may schedule a bulk reconciliation. Selecting an invoice runs Szamla_Changed,
 * which fetches details asynchronously and passes them to MegjelenitReszleteket to fill the item
 * grid. The shared frissites flag is set around programmatic ItemsSource and selection changes so
 * that the selection handlers ignore them.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LELTAR_WPF
{
/// <summary>
/// Interaction logic for NavBejovoSzamlakNezet.xaml
/// </summary>
public partial class NavBejovoSzamlakNezet : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Shows or hides the detail panel rows. On hide it stores the current row heights in
    /// foListaMagassag and tetelPanelMagassag, and on show it restores them, so a splitter position
    /// the user set survives a collapse.
    /// </summary>
    private void FrissitReszletPanelMeretet(bool lathato)
    {
        // A típusos munkalapnak saját, stabil magassága van; nem társítja ezt
        // a NAV-részlettábla kiválasztásának állapotához.
        if (BevetelezesiMunkalapMod)
        {
            FrissitMunkalapElrendezest();
            return;
        }
        // Outside the cost filter, a selected receipt keeps the panel open even when the caller
        // asks to hide it. For example, passing false with KoltsegSzuro off and a receipt selected
        // still yields true.
        lathato |= !KoltsegSzuro && bevetelezesLista.SelectedItem != null;
        // The minimum height is 0 when hidden, 152 under the cost filter and 188 otherwise, and it
        // is applied even when the visibility does not change.
        tetelPanelSor.MinHeight = !lathato ? 0 : KoltsegSzuro ? 152 : 188;
        // Reads as (Visibility == Visible) == lathato, so the method returns when the panel is
        // already in the requested state. Without this check, a second hide would save the
        // collapsed star and Auto heights over the stored ones.
        if (szamlaReszletek.Visibility == Visibility.Visible == lathato) return;
        if (lathato)
        {
            foListaSor.Height = foListaMagassag;
            tetelPanelSor.Height = tetelPanelMagassag;
            tetelElvalasztoSor.Height = new GridLength(8);
            tetelPanelSplitter.Visibility = Visibility.Visible;
        }
        else
        {
            // Saves the heights before they are replaced, so the next show can restore them.
            foListaMagassag = foListaSor.Height;
            tetelPanelMagassag = tetelPanelSor.Height;
            foListaSor.Height = new GridLength(1, GridUnitType.Star);
            tetelPanelSor.Height = GridLength.Auto;
            tetelElvalasztoSor.Height = new GridLength(0);
            tetelPanelSplitter.Visibility = Visibility.Collapsed;
        }
        szamlaReszletek.Visibility = lathato ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Kiadás-szűrőnél a bevételezési nézet teljes bal oldala szabadon nyúlik hossza mentén.</summary>
    private void FrissitKategoriaElrendezest()
    {
        // The cost filter hides every receipt-side element, and the invoice list, its header and
        // its bottom panel span three columns instead of one.
        Visibility visibility = KoltsegSzuro ? Visibility.Collapsed : Visibility.Visible;
        int oszlopSzam = KoltsegSzuro ? 3 : 1;
        Grid.SetColumnSpan(navAttekintoEszkoztar, oszlopSzam);
        navAttekintoEszkoztar.Margin = KoltsegSzuro ? new Thickness(0) : new Thickness(0, 0, 90, 0);
        Grid.SetColumnSpan(szamlaLista, oszlopSzam); Grid.SetColumnSpan(szamlaFejlec, oszlopSzam); Grid.SetColumnSpan(navAlsoPanel, oszlopSzam);
        foListaSplitter.Visibility = visibility;
        kapcsolatBontasFejlec.Visibility = visibility; bevetelezesListaFejlec.Visibility = visibility;
        bevetelezesLista.Visibility = visibility; tetelListaSplitter.Visibility = visibility;
        bevetelezesReszletFejlec.Visibility = visibility; bevetelezesTetelLista.Visibility = visibility;
        beszerzesiForrasPanel.Visibility = visibility;
        // The worksheet layout depends on the same filter, so it is recalculated after the column
        // spans change.
        FrissitMunkalapElrendezest();
    }

    /// <summary>
    /// Ha most frissítjük a NAV-számlatárat vagy a helyi adatbázist, 
    /// akkor az meghívja ezt a fv amely végrehajtja azokat a szükséges 
    /// változásokat amelyre szükség van összhangba hozzuk a számlákat 
    /// és a bevételezéseket
    /// </summary>
    internal void FrissitTaroltAdatokat(NavBejovoTarolo? ujTarolo, NavBejovoTaroltAllapot? state, string uzenet, bool folyamatban)
    {
        // Once the control is closed, late background callbacks are ignored.
        if (bezarva) return;
        // Compares store identities, so null against null counts as unchanged, while null against
        // a non-null store, or two stores with different Azonossag values, counts as changed.
        var valtozott = tarolo?.Azonossag != ujTarolo?.Azonossag;
        // In worksheet mode tarolo is not replaced at all; only a notice is shown, and the open
        // sheet keeps the invoice it was built from.
        if (BevetelezesiMunkalapMod)
        {
            if (valtozott)
                hatterAllapotSzoveg.Text = "A NAV-számlatár megváltozott. A nyitott munkalap megőrzi az eredeti számlát; az új számlatárhoz válts a Bejövő számlák nézetre.";
            return;
        }
        if (valtozott)
        {
            // The pending correction draft is saved before anything is cleared. If saving fails,
            // the method returns with the old tarolo still set, so the next call sees the change
            // again and retries.
            var mentesiHiba = MentFuggoJavitasiPiszkozatot();
            if (mentesiHiba != null)
            {
                hatterAllapotSzoveg.Text = mentesiHiba;
                return;
            }
            UritJavitasiPiszkozatot();
            mentendoNavPiszkozatok.Clear(); elfogadottTetelparositasok.Clear(); navPiszkozatMentesiHiba = null;
            nezetHatokor = null; Megszakit(); varoBevetelezesId = null;
            datumGorgeto?.Leallit();
            // Both flags are raised so that clearing the list and the receipt selection does not
            // start detail loads or save selections, and finally lowers them even if the clearing
            // throws.
            frissites = bevetelezesFrissites = true;
            try { szamlaLista.ItemsSource = null; bevetelezesLista.SelectedItem = null; }
            finally { frissites = bevetelezesFrissites = false; }
            UritReszleteket(); FrissitBevetelezesTeteleket();
            AlkalmazForrasSzurot(MindenForras, false);
            parositasTarolo = null; kapcsolatok = null; koltsegTarolo = null; koltsegAllapot = null;
            tomegesReszletRevizio = 0;
        }
        tarolo = ujTarolo;
        // The saved view selection is restored only after tarolo points at the new store.
        if (valtozott) BetoltNezetKijelolest();
        // a háttérállapottól függő gombok, és, ha a lekérdezés befejeződött, a lista esetleg átrajzolódott
        var ujKivonatok = state?.Kivonatok ?? Array.Empty<string>();
        var kivonatValtozott = valtozott || kivonatok.Count == 0;
        // The reference test skips the ordinal comparison when the same array comes back. Equal
        // contents in the same order count as no change, so the list is not rebuilt.
        var keszletValtozott = valtozott
            || (!ReferenceEquals(kivonatok, ujKivonatok)
                && !kivonatok.SequenceEqual(ujKivonatok, StringComparer.Ordinal));
        // Compares against the old unavailable set before it is overwritten two lines below.
        var nemElerhetoValtozott = !nemElerhetoSzamlak.SetEquals(
            state?.NemElerhetoSzamlak ?? Array.Empty<string>());
        kivonatok = ujKivonatok;
        nemElerhetoSzamlak = new HashSet<string>(state?.NemElerhetoSzamlak
            ?? Array.Empty<string>(), StringComparer.Ordinal);
        hatterFut = folyamatban;
        hatterAllapotSzoveg.Text = uzenet;
        FrissitLekerdezesGombot();
        // The list and its markers are rebuilt only when the set of summaries or the unavailable
        // set changed; the remaining refreshes below run on every call.
        if (keszletValtozott || nemElerhetoValtozott)
        {
            SzurHelyiListat();
            FrissitKapcsolatiJeloleseket();
            FrissitKoltsegJeloleseket();
        }
        BetoltParositas(false);
        BetoltKoltseg(false);
        FrissitSzamlaJeloleseket();
        VisszaallitMentettBizonylatokat();
        // After a summary change, a selected invoice that is first-level linked pulls the receipt
        // selection along with it.
        if (kivonatValtozott && !KoltsegSzuro && szamlaLista.SelectedItem is NavBejovoSzamlaListaSor kijeloltSzamla
            && kijeloltSzamla.ElsoSzintenKapcsolt)
            IgazitBevetelezesKijelolestASzamlahoz();
        var ujReszletRevizio = ujTarolo?.ReszletRevizio ?? 0;
        // Bulk reconciliation runs on any set change, or when the background work has finished and
        // the detail revision grew. For example, with watermark 3, revision 5 and folyamatban
        // false the result is true; while folyamatban is true, only a set change triggers it.
        var tomegesEgyeztetesKell = keszletValtozott || (!folyamatban && ujReszletRevizio > tomegesReszletRevizio);
        if (tomegesEgyeztetesKell) FrissitElolegUgyleteket();
        FolytatVaroSzamlaparKijelolest();
        // A batch végén egy későbbi frissítés is folytatja a most már elkészült számlatárat, ha a felhasználó nem indított saját lekérdezést.
        if (szamla == null && keres == null && szamlaLista.SelectedValue is NavSzamlaKivonat kivonat && tarolo?.VanReszlet(kivonat) == true)
            Szamla_Changed(this, null);
        if (tomegesEgyeztetesKell)
        {
            // Math.Max keeps the watermark from moving backwards when a store reports a lower
            // revision.
            tomegesReszletRevizio = Math.Max(tomegesReszletRevizio, ujReszletRevizio);
            ++tomegesBemenetVerzio;
            UtemezTomegesEgyeztetest();
        }
    }

    /// <summary>Újraépíti a számlalistát a tárolt kivonatokból, megtartva a korábbi sorokat és a kijelölést.</summary>
    private void SzurHelyiListat()
    {
        // The selection and its key are captured before ItemsSource is replaced, because replacing
        // it clears the selection.
        var kijelolt = szamlaLista.SelectedValue as NavSzamlaKivonat;
        var key = kijelolt is null ? null : NavBejovoTarolo.SzamlaKulcs(kijelolt);
        // Existing rows are indexed by invoice key so they can be reused below.
        var previous = OsszesSzamlasor.ToDictionary(r => NavBejovoTarolo.SzamlaKulcs(r.Kivonat));
        // Orders rows by issue date, newest first, then by partner name, then by document number.
        var ujLista = kivonatok
            .Select(NavBejovoTarolo.Kivonat)
            .OrderByDescending(r => r.KiallitasDatuma)
            .ThenBy(r => r.PartnerNev)
            .ThenBy(r => r.Bizonylatszam)
            .Select(r =>
            {
                var allapot = nemElerhetoSzamlak.Contains(NavBejovoTarolo.SzamlaKulcs(r))
                    ? "A NAV-ból már nem kérdezhető le" : "Legutóbb elérhető";
                // Ha ugyanazt az XML-számlát letöltöttük korábban is, a már párosított
                // listasor és tételcímkéi megmaradnak az egyeztetés folyamatossága miatt.
                if (previous.TryGetValue(NavBejovoTarolo.SzamlaKulcs(r), out var elozo) && elozo.Kivonat.NyersXml == r.NyersXml)
                {
                    // A row is reused only when the raw XML is identical; its status text is
                    // updated in place, and its summary object stays the same reference.
                    elozo.NavAllapot = allapot;
                    return elozo;
                }
                return new NavBejovoSzamlaListaSor(r) { NavAllapot = allapot };
            }).ToArray();
        frissites = true;
        try
        {
            szamlaLista.ItemsSource = ujLista;
            szamlaLista.Items.Filter = SzamlaEgyezik;
            // With no previous selection, the first row is selected only if the list was empty
            // before. A previous selection is matched by key, and it becomes null if that invoice
            // is gone.
            szamlaLista.SelectedItem = key == null
                ? (previous.Count == 0 ? szamlaLista.Items.OfType<NavBejovoSzamlaListaSor>().FirstOrDefault() : null)
                : szamlaLista.Items.OfType<NavBejovoSzamlaListaSor>().FirstOrDefault(r => NavBejovoTarolo.SzamlaKulcs(r.Kivonat) == key);
        }
        finally { frissites = false; }
        // A reused row keeps the same summary reference, so no reload happens. A new or replaced
        // row, or a dropped selection, cancels the running request and clears the details, and a
        // load starts when something is selected.
        if (!ReferenceEquals(kijelolt, szamlaLista.SelectedValue))
        {
            Megszakit(); UritReszleteket();
            if (szamlaLista.SelectedValue != null) Szamla_Changed(this, null);
        }
        allapotSzoveg.Text = $"{ujLista.Length} számla a teljes helyi listában.";
    }

    /// <summary>
    /// Recomputed from AzonositottForras on every read; no value is cached.
    /// </summary>
    private int? Beszallito => AzonositottForras();

    /// <summary>
    /// Hozzákapcsolja az aktuális nézet adatait az aktuális adatbázishoz
    /// </summary>
    internal void EllenorizAdatbazisCseret(bool frissitBevetelezeseket = false)
    {
        if (bezarva) return;
        // forras yields the current database, and only a different object reference counts as a
        // swap.
        var ujAdatbazis = forras();
        if (!ReferenceEquals(ujAdatbazis, adatbazis))
        {
            // Everything bound to the old database is dropped: the worksheet scope, pending
            // drafts, the store, list sources, pairing and cost data, and the source filter.
            UritBevetelezesiMunkalapHatokort();
            Megszakit(); UritJavitasiPiszkozatot(); mentendoNavPiszkozatok.Clear(); navPiszkozatMentesiHiba = null;
            adatbazis = ujAdatbazis; nezetHatokor = null; mentettKijeloles = new NavBejovoNezetKijeloles();
            tarolo = null; bevetelezesLista.SelectedItem = null; bevetelezesTetelLista.ItemsSource = null;
            bevetelezesTetelFejlec.Text = "Válassz bevételezést."; MutatBevetelezesDijMezoket(null);
            szamlaLista.ItemsSource = null; kivonatok = Array.Empty<string>(); parositasTarolo = null; kapcsolatok = null; koltsegTarolo = null; koltsegAllapot = null; varoBevetelezesId = null;
            datumGorgeto?.Leallit();
            UritReszleteket(); forrasSzuroValaszto.ItemsSource = null; AlkalmazForrasSzurot(MindenForras, false);
            // A swap always forces the receipts, pairings and costs to reload below.
            frissitBevetelezeseket = true;
        }
        if (frissitBevetelezeseket)
        {
            FrissitBevetelezesListat(); BetoltParositas(true); BetoltKoltseg(true);
            // Only own items that the base filter shows get their barcode matches refreshed.
            var (sajatTetelek, _) = Tetelsorok();
            FrissitTetelVonalkodokat(sajatTetelek.Where(SzamlatetelAlapbolLathato));
        }
        FrissitBeszallitokat(); FrissitKoteseket();
        // Bulk tracking continues when automatic reconciliation is enabled or a database is
        // already being tracked.
        if (AutomatikusEgyeztetesEngedelyezett || tomegesKovetettAdatbazis != null)
        {
            KovetTomegesAdatbazist();
            UtemezTomegesEgyeztetest();
        }
    }

    /// <summary>
    /// Ellenőrzi, hogy melyik beszállító van kiválaszta, frissíti a beszállítók listát, 
    /// visszaállítja az előző kiválasztását
    /// </summary>
    private void FrissitBeszallitokat()
    {
        // The selected supplier id is read before frissites is raised, so it can be restored after
        // the list is rebuilt.
        int? kijeloltId = beszallitoValaszto.SelectedValue as int?;
        frissites = true;
        try
        {
            // Builds the list from the beszallitok table, skipping detached rows, deleted rows and
            // rows without an id, and sorts it by display name. A missing adoszam column gives an
            // empty string, and a missing table gives an empty array.
            BeszallitoAdat[] ujLista = adatbazis?.Tables["beszallitok"] is DataTable adatTablazat
                ? adatTablazat.Rows.Cast<DataRow>()
                    .Where(r => r.RowState is not DataRowState.Detached and not DataRowState.Deleted && !r.IsNull("beszallito_id"))
                    .Select(r => new BeszallitoAdat(Convert.ToInt32(r["beszallito_id"]), BeszallitoNevKezelo.ForrasTeljesNeve(r),
                        r.Table.Columns.Contains("adoszam") ? Convert.ToString(r["adoszam"]) : "", BeszallitoNevKezelo.ForrasRovidNeve(r)))
                    .OrderBy(r => r.MegjelenitettNev).ToArray()
                : Array.Empty<BeszallitoAdat>();
            // Csak akkor cseréljük a forrást, ha ténylegesen változott: így a WPF
            // nem indítja újra a Szállító dropdown-ot és a hozzá tartozó adatlekérést.
            if (!(beszallitoValaszto.ItemsSource is BeszallitoAdat[] jelenlegi
                && jelenlegi.SequenceEqual(ujLista)))
            {
                beszallitoValaszto.ItemsSource = ujLista;
                // The previous supplier id is reselected on the new source while frissites still
                // suppresses Beszallito_Changed.
                beszallitoValaszto.SelectedValue = kijeloltId;
            }
        }
        finally { frissites = false; }
        // Source recognition and invoice markers are refreshed even when the list itself did not
        // change.
        FrissitForrasFelismerest();
        FrissitSzamlaJeloleseket();
    }

    /// <summary>
    /// Raised by the simple-pairing button; handling is left to subscribers outside this control.
    /// </summary>
    internal event Action? EgyszeruParositasKerve;

    private void EgyszeruParositas_Click(object sender, RoutedEventArgs e)
    {
        EgyszeruParositasKerve?.Invoke();
    }

    /// <summary>
    /// Code also calls this handler directly with null event args, after a list rebuild or a store
    /// refresh. It is async void, so exceptions from the awaited load are caught inside.
    /// </summary>
    private async void Szamla_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic updates, a selection switch that is still being saved, and worksheet mode
        // all skip detail loading.
        if (frissites || bizonylatValtasMentese || BevetelezesiMunkalapMod) return;
        // The pending edit of the previous document is saved first, and a failed or refused save
        // stops the switch.
        if (!MentBizonylatValtasElott(szamlaLista, e)) return;
        // Only a selection that comes from the list itself, outside a synchronised selection,
        // counts as the user's choice. Direct calls with null args never do.
        var felhasznaloValasztottaSzamlat = e != null && e.OriginalSource == szamlaLista && !bizonylatKijelolesSzinkron;
        if (e != null && e.OriginalSource == szamlaLista) MentNezetKijelolest(SzamlaKijeloles(mentettKijeloles));
        FrissitParositasGombokat();
        if (szamlaLista.SelectedValue is not NavSzamlaKivonat kivonat) 
        { 
            UritReszleteket(); 
            FrissitKozosNezetetHaValtozott();
            return; 
        }
        EllenorizAdatbazisCseret();
        if (!ReferenceEquals(szamlaLista.SelectedValue, kivonat)) return;
        // The request round and the database are captured so that results arriving after a newer
        // request or a database swap can be recognised as stale.
        var keresKor = InditKerest(); var kapcsoltAdatbazis = adatbazis;
        UritReszleteket();
        if (felhasznaloValasztottaSzamlat) IgazitBevetelezesKijelolestASzamlahoz(); FrissitKozosNezetetHaValtozott();
        FrissitReszletPanelMeretet(true);
        allapotSzoveg.Text = "Számlarészletek lekérése: " + kivonat.Bizonylatszam;
        // Cancellation and failure messages appear only while this round is still current. The
        // finally block always ends the round, and it collapses the panel only if this round is
        // still the active one and no invoice got loaded.
        try { var reszletek = await reszletLekero(kivonat, Kornyezet, keresKor.Token);
            // A stale round, or a selection that moved during the await, discards the fetched
            // details.
            if (!Aktualis(keresKor, kapcsoltAdatbazis) || !ReferenceEquals(szamlaLista.SelectedValue, kivonat)) return;
            MegjelenitReszleteket(reszletek); allapotSzoveg.Text = $"Kijelölt számla: {reszletek.Tetelek.Count} tétel.";
        }
        catch (OperationCanceledException) { if (Aktualis(keresKor, kapcsoltAdatbazis)) allapotSzoveg.Text = "A részletek lekérése megszakadt."; }
        catch (Exception ex) { if (Aktualis(keresKor, kapcsoltAdatbazis)) allapotSzoveg.Text = "A részletek nem tölthetők be: " + ex.Message; }
        finally { if (ReferenceEquals(keres, keresKor) && szamla == null) FrissitReszletPanelMeretet(false); BefejezKerest(keresKor); }
    }

    /// <summary>Betölti a számla részleteit, és a honosított beszállítóadatokkal felismeri a kapcsolatot.</summary>
    internal void MegjelenitReszleteket(NavBejovoSzamla invoice)
    {
        szamla = invoice; MutatElolegUgyletet(); szamlaFejlec.Text = invoice.Bizonylatszam + " · " + invoice.Penznem + (invoice.EredetiSzamlaszam.Length == 0 ? "" : " · Eredeti számla: " + invoice.EredetiSzamlaszam);
        // The item count in the header leaves out items that NullaFejlecDij matches.
        var esetlegesTetelek = invoice.Tetelek.Count(r => !NavMasodikSzintKezelo.NullaFejlecDij(r));
        // A missing amount shows as "-". Otherwise the amount is formatted as N2 in hu-HU, so
        // 1234.5 with Penznem HUF becomes 1 234,50 HUF.
        string Penz(decimal? erteke) => !erteke.HasValue ? "-" : erteke.Value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("hu-HU")) + " " + invoice.Penznem;
        string bruttoPenzRovidben = Penz(invoice.BruttoOsszeg);
        szamlaFejlec.Text += $" · Nettó: {Penz(invoice.NettoOsszeg)} · ÁFA: {Penz(invoice.AfaOsszeg)} · Bruttó: {bruttoPenzRovidben} · {esetlegesTetelek} tétel";
        szamlaVegosszegFejlec.Text = "Számla bruttó végösszege · " + bruttoPenzRovidben;
        var kijeloltKivonat = szamlaLista.SelectedItem as NavBejovoSzamlaListaSor;
        // A belső jelölést a NAV-válasz bejövő XML-jéből vesszük, a kimenő számlázási XML és a tárolt kivonat neve megváltozhat.
        szamlaKedvezmenyek = null;
        try
        {
            // The batch index comes from the selected list row and is null when no list row is
            // selected.
            szamlaKedvezmenyek = NavBejovoSzamlaOlvaso.OlvasTetelekKedvezmenyeit(
                invoice, kijeloltKivonat?.Kivonat.KotegIndex);
        }
        catch (Exception kedvezmenyEx) when (kedvezmenyEx is System.Xml.XmlException
            or InvalidOperationException or ArgumentException
            or FormatException or OverflowException)
        {
            // Only the listed parse and format exceptions are logged as a warning; any other
            // exception propagates.
            Trace.TraceWarning(
                "A NAV-tételkedvezmények nem olvashatók: {0}",
                kedvezmenyEx.Message);
        }
        var elolegFelismeres = NavElolegFelismero.Felismer(
            invoice, kijeloltKivonat?.Kivonat.KotegIndex);
        var elolegSzoveg = NavElolegFelismero.ReszletesFelirat(elolegFelismeres);
        // The advance text is added to the header only when no item is itself an advance
        // deduction.
        if (elolegSzoveg.Length > 0 && !invoice.Tetelek.Any(NavElolegFelismero.ElolegLevonas))
            szamlaFejlec.Text += " · " + elolegSzoveg;
        var kozosKodok = NavBejovoTetelSor.KozosKodok(invoice.Tetelek);
        // Each row gets a callback that reruns FrissitTetelEgyezeseket when the row changes, and
        // its discount values are looked up by the item's Sorszam.
        var tetelAdatok = invoice.Tetelek.Select(r => new NavBejovoTetelSor(r, invoice.Penznem, _ => FrissitTetelEgyezeseket(), kozosKodok)
        {
            KedvezmenyOsszeg = szamlaKedvezmenyek?.GetValueOrDefault(r.Sorszam).Item1,
            KedvezmenyArany = szamlaKedvezmenyek?.GetValueOrDefault(r.Sorszam).Item2
        }).ToArray();
        // Barcode matches are filled in before the rows are bound to the grid.
        FrissitTetelVonalkodokat(tetelAdatok);
        tetelLista.ItemsSource = tetelAdatok;
        // The discount columns are shown only when at least one row has a nonzero value.
        kedvezmenyAranyOszlop.Visibility = tetelAdatok.Any(r => r.KedvezmenyArany.GetValueOrDefault() != 0)
            ? Visibility.Visible : Visibility.Collapsed;
        kedvezmenyOsszegOszlop.Visibility = tetelAdatok.Any(r => r.KedvezmenyOsszeg.GetValueOrDefault() != 0)
            ? Visibility.Visible : Visibility.Collapsed;
        // Anything that is not an item row passes the filter; item rows must be visible under the
        // base filter and not in szurtSzamlatetelek.
        tetelLista.Items.Filter = elem => elem is not NavBejovoTetelSor s
            || (SzamlatetelAlapbolLathato(s) && !szurtSzamlatetelek.Contains(s));
        MutatNavDijMezoket();
        // The supplier list is refreshed first, so that the source suggestion can select from the
        // current entries.
        FrissitBeszallitokat(); ValasztForrasJavaslatot();
        FrissitKoteseket(); FrissitReszletPanelMeretet(true);
        VisszaallitSzamlatetelKijelolest();
        // The receipt items are refreshed only when no product correction is open and a draft
        // exists for the selected pair.
        if (termekJavitas == null && KijeloltParhozVanPiszkozat)
            FrissitBevetelezesTeteleket();
        // Both grids are re-measured because their content changed.
        DataGridOszlopEloMeretezes.UjramerTartalmat(tetelLista);
        DataGridOszlopEloMeretezes.UjramerTartalmat(bevetelezesTetelLista);
    }

    /// <summary>Frissíti a NAV-tételek helyi vonalkód-egyezéseit.</summary>
    private void FrissitTetelVonalkodokat(IEnumerable<NavBejovoTetelSor> rows)
    {
        // An empty input skips both database lookups.
        if (!rows.Any()) return;
        var ismert = NavBejovoVonalkodFelismero.IsmertVonalkodok(adatbazis);
        var forrasok = BeszerzesiForrasAdoszamKezelo.Keres(adatbazis, NavForrasAdoszam);
        // A NAV XML nem hordozza a belső vonalkódot, ezért csak a helyi termékadatokból jelölünk.
        foreach (var row in rows)
            row.FrissitVonalkodokat(ismert, forrasok.Count == 1 && row.SajatAzonositoKodok.Count == 0
                // Ha pontosan egy beszerzési forrás illik és a tételnek nincs saját azonosítója,
                // a megnevezés elején álló cikkszámot is figyelembe vesszük.
                ? NavBejovoCikkszamKotesKezelo.MegnevezesElejiCikkszam(adatbazis, row.Tetel.Nev, forrasok[0])
                : null);
    }

    private void Tetel_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from selectors nested inside the grid, so only changes
        // of the item grid itself are handled.
        if (e.OriginalSource != tetelLista || bizonylatValtasMentese) return;
        if (!MentBizonylatValtasElott(tetelLista, e)) return;
        MutatNavTermekKotesHibat(null);
        // Csak a tényleges kijelölést vesszük ki; a szűrés miatt kiesett elemek
        // részletsorát ne érintsük, mert a DataGrid azt később nem nyitná vissza.
        foreach (var removed in e.RemovedItems)
        {
            if (tetelLista.Items.Contains(removed))
                tetelLista.SetDetailsVisibilityForItem(removed, Visibility.Collapsed);
        }
        // Pairing follows only newly selected items; a pure deselection does not move the paired
        // item.
        if (e.AddedItems.Count > 0) KijelolParosTetelt(true);
        FrissitTermekParositasGombokat();
        if (e.AddedItems.Count > 0) MentSzamlatetelKijelolest();
    }

    /// <summary>A racs egy sorára kattintva a görgetés követi a kattintott sort.</summary>
    private void TetelRacs_EgerLenyomas(object sender, MouseButtonEventArgs e)
    {
        // Only a left click that lands inside a data row with an item moves the scroll position;
        // clicks on headers or empty space fall through.
        if (e.ChangedButton != MouseButton.Left || sender is not DataGrid tabla
            || e.OriginalSource is not DependencyObject forras
            || ItemsControl.ContainerFromElement(tabla, forras) is not DataGridRow sor
            || sor.Item == null)
            return;
        DataGridGorgetes.KovetKattintottSort(tabla, sor.Item);
    }

    /// <summary>Az összegcellára kattintva is megnyitja a NAV-tétel részletsorát.</summary>
    private void TetelCella_Kattintas(object sender, MouseButtonEventArgs e)
    {
        // A single click on an already selected item toggles its detail row, while double clicks
        // and clicks on other rows are left to the grid.
        if (e.ClickCount > 1 || sender is not DataGridCell cella || cella.DataContext is not NavBejovoTetelSor row
            || tetelLista.SelectedItem != row)
            return; // Csak a már kijelölt tétel cellájára kattintva legyen hatása.
        // Toggles the detail row: a closed or hidden detail opens, and an open one collapses.
        var nyiljon = tetelLista.GetDetailsVisibilityForItem(row) != Visibility.Visible;
        tetelLista.SetDetailsVisibilityForItem(row, nyiljon ? Visibility.Visible : Visibility.Collapsed);
        MentSzamlatetelKijelolest();
        // Only an opened row is scrolled into view, so that its expanded detail is visible.
        if (nyiljon) DataGridGorgetes.MutatKibontottSort(tetelLista, row);
    }

    /// <summary>A sor vagy a tétellel nem kapcsolt számla jobb oldali összecsukójával elrejti a részletsort.</summary>
    private void TetelReszletOsszecsuk_Click(object sender, RoutedEventArgs e)
    {
        // The row is collapsed only while it is still in the grid's current items.
        if (sender is FrameworkElement gomb && gomb.DataContext is NavBejovoTetelSor row
            && tetelLista.Items.Contains(row))
        {
            tetelLista.SetDetailsVisibilityForItem(row, Visibility.Collapsed);
            MentSzamlatetelKijelolest();
        }
    }

    private void Beszallito_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic supplier changes during a list rebuild, and changes made while no invoice
        // is loaded, are ignored.
        if (frissites || szamla == null) return;
        // A kiválasztott forrás feltételezhetőleg változott, ezzel összhangba hozva a részleteket
        FrissitForrasFelismerest(); FrissitKoteseket();
    }

    /// <summary>
    /// For the own items that the base filter shows, refreshes barcodes first, then each item's
    /// binding, then the item matches, which rely on the updated bindings.
    /// </summary>
    private void FrissitKoteseket()
    {
        var (sajatTetelek, _) = Tetelsorok();
        var megjelenoSajatTetelek = sajatTetelek.Where(SzamlatetelAlapbolLathato).ToArray();
        FrissitTetelVonalkodokat(megjelenoSajatTetelek);
        foreach (var row in megjelenoSajatTetelek) FrissitKotest(row);
        FrissitTetelEgyezeseket();
    }
}
}
