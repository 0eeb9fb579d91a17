using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;
using Microsoft.Win32;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Returns true when a click in pricing mode was taken over to select a priceable row.
        /// </summary>
        private bool ArazasiSorKattintas(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(arazasKapcsolo.IsChecked == true && BevetelezesiMunkalapMod) ||
                sender is not DataGridCell cella ||
                cella.DataContext is not BevetelezesTetelElem sor ||
                !ArazhatoSor(sor))
            {
                return false;
            }

            // A click inside the price cell that is already editing goes through, so it reaches
            // the editor.
            if (ReferenceEquals(cella.Column, bevetelezesiEladasiArOszlop) && cella.IsEditing)
            {
                return false;
            }

            ArazasiSortValaszt(sor);
            e.Handled = true;
            return true;
        }

        private void BevetelezesiAr_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key != Key.Up && e.Key != Key.Down) ||
                Keyboard.Modifiers != ModifierKeys.None ||
                !(arazasKapcsolo.IsChecked == true && BevetelezesiMunkalapMod) ||
                sender is not TextBox arSzoveg ||
                arSzoveg.DataContext is not BevetelezesTetelElem sor)
            {
                return;
            }
            // Only the price box in the grid's current row moves between rows.
            if (!ReferenceEquals(bevetelezesTetelLista.CurrentCell.Item, sor))
                return;

            ItemCollection sorok = bevetelezesTetelLista.Items;
            // The index is in view order, so the search follows the visible sort and filter.
            int kiindulas = sorok.IndexOf(sor);
            if (kiindulas < 0)
            {
                return;
            }

            // The key is consumed even at the first or last priceable row; the selection then
            // stays where it is.
            e.Handled = true;
            int lepes = e.Key == Key.Up ? -1 : 1;
            for (int i = kiindulas + lepes; i >= 0 && i < sorok.Count; i += lepes)
            {
                if (sorok[i] is BevetelezesTetelElem celSor && ArazhatoSor(celSor))
                {
                    ArazasiSortValaszt(celSor);
                    break;
                }
            }
        }

        private void ArazasiSortValaszt(BevetelezesTetelElem sor)
        {
            bevetelezesTetelLista.SelectedItem = sor;
            // The selection may be refused. Focus is scheduled only if the selection actually took
            // effect.
            if (ReferenceEquals(bevetelezesTetelLista.SelectedItem, sor))
            {
                UtemezArazasiFokuszt();
            }
        }

        private void UtemezArazasiFokuszt()
        {
            // The counter is increased even on an early return, which invalidates any request
            // still waiting in the queue.
            int fokuszKeres = ++arazasiFokuszKeres;
            if (!(arazasKapcsolo.IsChecked == true && BevetelezesiMunkalapMod) || bezarva ||
                bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem sor || !ArazhatoSor(sor))
            {
                return;
            }

            // These are snapshots: the deferred edit runs only if the database, the invoice, the
            // worksheet and the selection are unchanged and the grid still has keyboard focus.
            var keresAdatbazisa = adatbazis;
            var keresSzamlaja = szamla;
            var keresBizonylata = munkalapBevetelezesId;
            var keresNavKulcsa = munkalapNavKulcs;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (fokuszKeres != arazasiFokuszKeres || !ReferenceEquals(keresAdatbazisa, adatbazis) ||
                    !ReferenceEquals(keresSzamlaja, szamla) || keresBizonylata != munkalapBevetelezesId ||
                    keresNavKulcsa != munkalapNavKulcs ||
                    !ReferenceEquals(bevetelezesTetelLista.SelectedItem, sor) ||
                    !bevetelezesTetelLista.IsKeyboardFocusWithin)
                {
                    return;
                }

                if (bevetelezesTetelLista.IsKeyboardFocusWithin && ArazhatoSor(sor))
                {
                    bevetelezesTetelLista.ScrollIntoView(sor, bevetelezesiEladasiArOszlop);
                    bevetelezesTetelLista.CurrentCell = new DataGridCellInfo(sor, bevetelezesiEladasiArOszlop);
                    bevetelezesTetelLista.BeginEdit();
                }
            });
        }

        /// <summary>
        /// The invoice lookup requires unique invoice keys, otherwise ToDictionary throws. The
        /// store and the DataSet are captured now, so the callback uses these even if the fields
        /// change later. A link whose invoice is missing or has no cached details yields no codes.
        /// </summary>
        private NavAutomatikusKodUtkozesKezelo KeszitKodUtkozesIndexet(NavBevetelezesKapcsolatok allapot, IReadOnlyList<NavAutomatikusParJavaslat> jeloltek)
        {
            Dictionary<string, NavSzamlaKivonat> kivonatok = OsszesSzamlasor.Select(s => s.Kivonat).ToDictionary(NavBejovoTarolo.SzamlaKulcs);
            NavBejovoTarolo cache = tarolo;
            DataSet db = adatbazis;
            return new NavAutomatikusKodUtkozesKezelo(allapot, jeloltek, link =>
                kivonatok.TryGetValue(link.NavSzamlaKulcs, out NavSzamlaKivonat kivonat) && cache?.VanReszlet(kivonat) == true
                    ? NavAutomatikusKodUtkozesKezelo.IgazoltMentettCikkszamok(link, cache.Reszlet(kivonat),
                        BevetelezesListaKezelo.KeszitReszletet(db, link.BevetelezesId, false))
                    : Array.Empty<NavMasodikSzintKod>());
        }

        /// <summary>
        /// Returns the blocking message, or null once saved. The new revision is recorded so this
        /// save does not schedule another bulk run.
        /// </summary>
        private string RogzitAutomatikusMasodikSzintet(NavBevetelezesParositasTarolo store, NavBevetelezesKapcsolat link,
            NavMasodikSzintTerv terv, NavAutomatikusKodUtkozesKezelo kodUtkozesek)
        {
            string hiba = kodUtkozesek.Akadaly(link.NavSzamlaKulcs, terv);
            if (hiba is not null)
            {
                return hiba;
            }
            NavMasodikSzintKezelo.EllenorizTermekKodokat(adatbazis, terv);
            kapcsolatok = store.RogzitMasodikSzintet(kapcsolatok, link, terv);
            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
            return null;
        }

        internal bool AutomatikusEgyeztetesEngedelyezett { get; set; }

        /// <summary>
        /// Subscribes once per DataSet. Switching stops the bulk run and unsubscribes the old
        /// tables first. Missing tables are skipped.
        /// </summary>
        private void KovetTomegesAdatbazist()
        {
            if (ReferenceEquals(tomegesKovetettAdatbazis, adatbazis))
                return;
            LeallitTomegesEgyeztetest();
            tomegesKovetettAdatbazis = adatbazis;
            if (adatbazis == null)
                return;
            // Csak az automatikus párosításhoz is szükséges adatokat figyeljük.
            foreach (string tablaNev in new[] { "bevetelezesek", "bizonylat_tetelek", "tranzakciok",
                                                "beszallitok", "partnerek", "leltar",
                                                "termek_cikkszamok", "vonalkod", "beforr" })
            {
                DataTable tabla = adatbazis.Tables[tablaNev];
                if (tabla == null)
                    continue;
                tabla.RowChanged += TomegesAdatValtozott;
                tabla.RowDeleted += TomegesAdatValtozott;
                tabla.TableCleared += TomegesTablaUritve;
                tomegesKovetettTablak.Add(tabla);
            }
        }

        private void LeallitTomegesEgyeztetest()
        {
            // Raising the version marks any earlier result as stale.
            tomegesBemenetVerzio++;
            tomegesEgyeztetesIdozito?.Stop();
            foreach (DataTable tabla in tomegesKovetettTablak)
            {
                tabla.RowChanged -= TomegesAdatValtozott;
                tabla.RowDeleted -= TomegesAdatValtozott;
                tabla.TableCleared -= TomegesTablaUritve;
            }
            tomegesKovetettTablak.Clear();
            tomegesKovetettAdatbazis = null;
            tomegesVedettJeloltek.Clear();
            if (automatikusParositasAllapot != null)
                automatikusParositasAllapot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Own saves are ignored. A Commit triggers a run only if a change was waiting to be saved,
        /// and a Change only if it is a real change. All other actions always trigger one.
        /// </summary>
        private void TomegesAdatValtozott(object sender, DataRowChangeEventArgs e)
        {
            if (tomegesSajatMentes ||
                (e.Action == DataRowAction.Commit && !tomegesMentesreVar) ||
                (e.Action == DataRowAction.Change && !tomegesMentesreVar &&
                 !TomegesMentesreVaroValtozas(e.Row)))
            {
                return;
            }
            tomegesMentesreVar = false;
            tomegesBemenetVerzio++;
            UtemezTomegesEgyeztetest();
        }

        // Az importálási állapotoszlopok automatikus visszatöltése csak betöltési változás; a tételek
        // ürítése viszont valódi mentésigényt jelez.
        private static bool TomegesMentesreVaroValtozas(DataRow sor)
        {
            return sor.RowState != DataRowState.Modified
                ? sor.RowState is DataRowState.Added or DataRowState.Deleted
                : sor.Table.Columns.Cast<DataColumn>().Any(oszlop =>
                    (sor.Table.TableName != "leltar" || oszlop.ColumnName != "cikkszamok") &&
                    !Equals(sor[oszlop, DataRowVersion.Original], sor[oszlop, DataRowVersion.Current]));
        }

        private void TomegesTablaUritve(object sender, DataTableClearEventArgs e)
        {
            if (tomegesSajatMentes)
                return;
            tomegesBemenetVerzio++;
            UtemezTomegesEgyeztetest();
        }

        /// <summary>
        /// The revision is stored even for own saves, so they do not trigger a run later.
        /// </summary>
        private void KovetTomegesKapcsolatokat()
        {
            if (kapcsolatok == null || tomegesKapcsolatiRevizio == kapcsolatok.Revizio)
                return;
            tomegesKapcsolatiRevizio = kapcsolatok.Revizio;
            if (!tomegesSajatMentes)
            {
                tomegesBemenetVerzio++;
                UtemezTomegesEgyeztetest();
            }
        }

        /// <summary>
        /// Automatic matching stays off until AutomatikusEgyeztetesEngedelyezett is set again.
        /// </summary>
        internal void FelfuggesztReszletesEgyeztetest()
        {
            AutomatikusEgyeztetesEngedelyezett = false;
            tomegesEgyeztetesIdozito?.Stop();
            tomegesBemenetVerzio++;
        }

        /// <summary>
        /// Restarting the timer debounces: a burst of changes runs once, 500 ms after the last one.
        /// When the input was already examined and only protected candidates wait, it polls every 2
        /// seconds instead.
        /// </summary>
        private void UtemezTomegesEgyeztetest()
        {
            if (!AutomatikusEgyeztetesEngedelyezett || BevetelezesiMunkalapMod || bezarva ||
                !IsLoaded || tomegesEgyeztetesFut ||
                (tomegesUtolsokentVizsgalt == tomegesBemenetVerzio && tomegesVedettJeloltek.Count == 0) ||
                tarolo == null || parositasTarolo == null || kapcsolatok == null || LicencCsakOlvashato)
            {
                return;
            }
            tomegesEgyeztetesIdozito ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
                TomegesEgyeztetesIdozito_Tick, Dispatcher);
            tomegesEgyeztetesIdozito.Interval = tomegesUtolsokentVizsgalt == tomegesBemenetVerzio
                ? TimeSpan.FromSeconds(2)
                : TimeSpan.FromMilliseconds(500);
            tomegesEgyeztetesIdozito.Stop();
            tomegesEgyeztetesIdozito.Start();
        }

        /// <summary>
        /// This is async void, so every exception must be caught here; the timer is one-shot per
        /// tick.
        /// </summary>
        private async void TomegesEgyeztetesIdozito_Tick(object sender, EventArgs e)
        {
            tomegesEgyeztetesIdozito.Stop();
            if (BevetelezesiMunkalapMod)
                return;
            try
            {
                // A várakozó munkalapok a tábláik ideiglenes globális ürítését is jelzik. Az utolsó várakozás
                // csak akkor állítja vissza a továbbra is nyitva lévő oldal adatait.
                if (tomegesUtolsokentVizsgalt == tomegesBemenetVerzio && tomegesVedettJeloltek.Count > 0)
                {
                    // While every waiting candidate is still protected or open for editing, it
                    // keeps polling instead of running.
                    HashSet<int> vedettek = TomegesVedettBevetelezesek();
                    if (tomegesVedettJeloltek.All(id =>
                            vedettek.Contains(id) || BevetelezesiSzerkesztesNyitva?.Invoke(id) == true))
                    {
                        UtemezTomegesEgyeztetest();
                        return;
                    }

                    // Az adatok már nem felelnek meg a várakozó munkalap pillanatképének.
                    tomegesBemenetVerzio++;
                }
                await FuttatTomegesEgyeztetesiCiklustAsync();
            }
            catch (Exception hiba)
            {
                // Hiba esetén sem indítjuk újra végtelenül; csak a következő tényleges változás hoz mentést.
                Trace.TraceWarning("Az automatikus NAV-egyeztetés nem indítható: {0}", hiba);
                tomegesEgyeztetesIdozito.Stop();
                tomegesUtolsokentVizsgalt = tomegesBemenetVerzio;
                tomegesVedettJeloltek.Clear();
                automatikusParositasAllapot.Text = "Az automatikus egyeztetés megállt: " + hiba.Message;
                automatikusParositasAllapot.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Protected receipts are those in pending NAV drafts, the open correction, and worksheet
        /// drafts of the listed types that have a source id.
        /// </summary>
        private HashSet<int> TomegesVedettBevetelezesek()
        {
            HashSet<int> vedettek = mentendoNavPiszkozatok.Keys.Select(p => p.BevetelezesId).ToHashSet();
            if (termekJavitas?.Adatok.BevetelezesId is int id)
                vedettek.Add(id);
            foreach (DataRow piszkozat in MunkalapPiszkozatSorKezelo.Olvas(adatbazis))
            {
                if (piszkozat.Field<string>("tipus") is not ("Bevetelezes" or "BevetelezesAr" or "NavBevetelezesJavitas"))
                    continue;
                MunkalapPiszkozatSzerializalo.Allapot allapot = MunkalapPiszkozatSzerializalo.Olvas(new MunkalapPiszkozat(
                    piszkozat.Field<string>("kulcs"), piszkozat.Field<string>("tipus"), piszkozat.Field<string>("allapot_json")));
                if (allapot.ForrasId is int azonosito)
                    vedettek.Add(azonosito);
            }
            return vedettek;
        }

        /// <summary>
        /// A receipt that has drafts can be linked automatically only when the match is not shared,
        /// products and amounts match fully, and the supplier equals the source. Any draft for the
        /// same receipt with another NAV key blocks the link.
        /// </summary>
        private bool TomegesPiszkozatMellettKothet(NavAutomatikusParJavaslat javaslat)
        {
            if (javaslat.Megosztott != null ||
                javaslat.Tetelek is not { TeljesTermekAzonossag: true, TeljesPenzugyiEgyezes: true } ||
                javaslat.Bevetelezes.BeszallitoId != javaslat.ForrasId)
            {
                return false;
            }

            int id = javaslat.Bevetelezes.BevetelezesId;
            string kulcs = NavBejovoTarolo.SzamlaKulcs(javaslat.Nav.Kivonat);
            if (termekJavitas?.Adatok.BevetelezesId == id && termekJavitas.NavKulcs != kulcs ||
                mentendoNavPiszkozatok.Keys.Any(p => p.BevetelezesId == id && p.NavKulcs != kulcs))
            {
                return false;
            }

            foreach (DataRow piszkozat in MunkalapPiszkozatSorKezelo.Olvas(adatbazis))
            {
                if (piszkozat.Field<string>("tipus") is not ("Bevetelezes" or "BevetelezesAr" or "NavBevetelezesJavitas"))
                    continue;
                MunkalapPiszkozatSzerializalo.Allapot allapot = MunkalapPiszkozatSzerializalo.Olvas(new MunkalapPiszkozat(
                    piszkozat.Field<string>("kulcs"), piszkozat.Field<string>("tipus"), piszkozat.Field<string>("allapot_json")));
                if (allapot.ForrasId != id)
                    continue;
                // Ugyanarra a NAV-számlára vonatkozó saját javítás nem akadályozhatja önmagát.
                if (allapot.Tipus == "NavBevetelezesJavitas" && allapot.NavJavitas?.SzamlaKulcs == kulcs)
                    continue;
                return false;
            }
            return true;
        }

        internal Func<string, bool> AutomatikusJavitasJovahagyasa { get; set; }

        /// <summary>
        /// The correction and the DataSet are snapshotted, so the save applies only if both are
        /// still current. A correction restored from a draft starts the timer only on a visible
        /// worksheet.
        /// </summary>
        private void UtemezAutomatikusJavitasMentest(bool visszatoltott = false)
        {
            if (bezarva || termekJavitas == null || automatikusJavitasMentesFut || termekJavitasMenteseFut)
                return;
            automatikusanMentendoJavitas = termekJavitas;
            automatikusMentesAdatbazis = adatbazis;
            automatikusMentesVisszatoltesbol = visszatoltott;
            automatikusJavitasMentesHiba = null;
            automatikusJavitasMentesIdozito ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500),
                DispatcherPriority.Background, (_, _) => ProbalAutomatikusJavitasMentest(true), Dispatcher);
            automatikusJavitasMentesIdozito.Stop();
            if (!visszatoltott || (BevetelezesiMunkalapMod && IsVisible))
                automatikusJavitasMentesIdozito.Start();
        }

        private void LeallitAutomatikusJavitasMentest()
        {
            automatikusJavitasMentesIdozito?.Stop();
            automatikusanMentendoJavitas = null;
            automatikusMentesAdatbazis = null;
            automatikusMentesVisszatoltesbol = false;
            automatikusJavitasMentesHiba = null;
            elutasitottAutomatikusJovahagyas = null;
        }

        /// <summary>
        /// Walks up the visual tree from the current cell's content to its DataGridCell, and also
        /// checks the open row editor.
        /// </summary>
        private bool VanFolyamatbanBevetelezesiBevitel()
        {
            DataGridCellInfo aktualisCella = bevetelezesTetelLista.CurrentCell;
            if (aktualisCella.IsValid)
            {
                for (DependencyObject parent = aktualisCella.Column.GetCellContent(aktualisCella.Item); parent != null;
                     parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is not DataGridCell cella)
                        continue;
                    if (!cella.IsEditing)
                        break;
                    return true;
                }
            }

            NyitottSorSzerkeszto szerkesztes = nyitottSorSzerkeszto;
            if (szerkesztes?.Betoltve == true && szerkesztes.Panel is { IsVisible: true } &&
                ((szerkesztes.Panel.Cimkek?.SablonValasztoPopup.IsOpen ?? false) ||
                 VanNavSorBeviteliValtozas(szerkesztes.Panel, szerkesztes.Eredeti)))
            {
                return true;
            }
            return false;
        }

        private void ProbalAutomatikusJavitasMentest(bool hatterben = false)
        {
            automatikusJavitasMentesIdozito?.Stop();
            if (automatikusJavitasMentesFut || termekJavitasMenteseFut ||
                automatikusanMentendoJavitas == null || LicencCsakOlvashato)
            {
                return;
            }
            // Anything that changed since scheduling cancels the save completely rather than
            // postponing it.
            if (bezarva || !ReferenceEquals(automatikusanMentendoJavitas, termekJavitas) ||
                !ReferenceEquals(automatikusMentesAdatbazis, adatbazis) ||
                !ReferenceEquals(adatbazis, forras()) || !JavitasAktivParhozTartozik())
            {
                LeallitAutomatikusJavitasMentest();
                return;
            }
            if (automatikusMentesVisszatoltesbol && (!BevetelezesiMunkalapMod || !IsVisible))
                return;
            // A background save waits while the user is typing, and the timer restarts for another
            // 500 ms.
            if (hatterben && VanFolyamatbanBevetelezesiBevitel())
            {
                automatikusJavitasMentesIdozito?.Start();
                return;
            }
            if (hatterben && !IsVisible)
                return;

            // In the background, the row position is kept and restored in finally, after the save.
            Action megorzottSorVegetOvatlanul = hatterben ? MegorizNavMunkalapSorHelyet(true) : null;
            automatikusJavitasMentesFut = true;
            try
            {
                string hiba = RogzitAktivCellatMentesElott() ? MentFuggoJavitasiPiszkozatot() :
                    "Az éppen szerkesztett érték még nem menthető.";
                if (hiba == null && mentendoNavPiszkozatok.ContainsKey(JavitasiParja(termekJavitas)))
                    hiba = "A javítás piszkozata még nem menthető.";
                hiba ??= JavitasMenteseAkadaly() ?? ElsoBevetelezesiArHiba().Hiba;
                BevetelezesKerekitesJovahagyas jovahagyas = null;
                // A closed receipt is checked against the invoice totals. A deviation that needs
                // confirmation passes only if an approval callback exists and the user has not
                // already rejected the same confirmation, so the question is not repeated on every
                // tick.
                if (hiba is null && termekJavitas.Adatok.Lezart)
                {
                    BevetelezesiMunkalapAdatok aktualis = termekJavitas.Adatok;
                    aktualis.SzamlaVegosszegek = NavSzamlaVegosszegek(aktualis);
                    BevetelezesSzamlaEllenorzes ellenorzes = BevetelezesSzamlaEllenorzo.Ellenoriz(
                        aktualis, adatbazis.Tables["leltar"]);
                    if (!ellenorzes.Engedelyezett)
                    {
                        jovahagyas = ellenorzes.Jovahagyas;
                        hiba = jovahagyas is null || AutomatikusJavitasJovahagyasa is null ||
                               elutasitottAutomatikusJovahagyas?.Egyezik(jovahagyas) == true ? ellenorzes.Uzenet : null;
                    }
                }
                if (hiba == null)
                {
                    bool MentesJovahagyasa(string uzenet)
                    {
                        bool jovahagyva = AutomatikusJavitasJovahagyasa?.Invoke(uzenet) == true;
                        if (!jovahagyva)
                            elutasitottAutomatikusJovahagyas = jovahagyas;
                        return jovahagyva;
                    }
                    if (!MentBevetelezesJavitast(MentesJovahagyasa))
                        hiba = "Az automatikus javításmentés sikertelen. A módosítások piszkozatként megmaradtak.";
                }
                // A null error clears the previous message.
                automatikusJavitasMentesHiba = hiba;
                MutatBevetelezesiArHibat(hiba);
                allapotSzoveg.Text = hiba ?? "A módosítások automatikusan mentve.";
            }
            catch (Exception ex)
            {
                automatikusJavitasMentesHiba = "Az automatikus javításmentés sikertelen: " + ex.Message;
                MutatBevetelezesiArHibat(automatikusJavitasMentesHiba);
                allapotSzoveg.Text = automatikusJavitasMentesHiba;
            }
            finally
            {
                automatikusJavitasMentesFut = false;
                megorzottSorVegetOvatlanul?.Invoke();
            }
        }

        /// <summary>
        /// Returns true only if no line needs a question. At most one accepted conversion is
        /// applied per call, and Cancel or a closed size dialog returns false.
        /// </summary>
        private bool JovahagyCsomagArJavaslatokat()
        {
            NavBejovoSzamlakNezet.TermekJavitas javitas = termekJavitas;
            foreach (var (sorszam, potlas) in javitas.Potlasok.ToArray())
            {
                NavBejovoTetelSor tetelSor = tetelLista.Items.OfType<NavBejovoTetelSor>()
                    .SingleOrDefault(t => t.Tetel.Sorszam == sorszam);
                // Skipped: lines missing from the list, lines that already have package data, and
                // lines corrected by hand.
                if (tetelSor is null || LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(potlas) is not null ||
                    javitas.KezzelJavitottPotlasok.Contains(sorszam))
                {
                    continue;
                }
                DataRow termek = adatbazis.Tables["leltar"].Rows.Find(potlas.Field<int>("termek_id"));
                if (termek is null)
                {
                    continue;
                }
                NavCsomagSzabalyKulcs szabalyKulcs = CsomagSzabalyKulcs(tetelSor, termek);
                if (KeresCsomagSzabalyt(szabalyKulcs) is not null)
                    continue;
                decimal ujNettoAr = potlas.Field<decimal>(BevetelezesiNettoArOszlop);
                decimal korabbiNettoAr = potlas.Field<decimal?>("Korábbi nettó beszerzési ár") ?? 0;
                if (LELTAR.Szamlazas.CsomagArJavaslat.Keres(ujNettoAr, korabbiNettoAr) is not (bool jelolt, int darabszam))
                {
                    continue;
                }
                if (!NavBevetelezesTermekPotlasKezelo.Atvalthato(CsomagEgyseg(tetelSor.Tetel.Mertekegyseg),
                        CsomagEgyseg(termek.Field<string>("me")), jelolt))
                {
                    continue;
                }
                // Key of an answered question. Changing a price or the quantity asks again.
                var ellenorzes = (javitas.NavKulcs, sorszam, potlas.Field<int>("termek_id"), ujNettoAr,
                    korabbiNettoAr, potlas.Field<decimal>(BevetelezesiMennyisegOszlop));
                if (ellenorzottAraranyok.Contains(ellenorzes))
                {
                    continue;
                }

                string Ft(decimal ertek) => $"{LELTAR.Szamlazas.PenzugyiSzabalyok.FormazMegjelenitesre(ertek)} Ft";
                MessageBoxResult valasz = HangtalanMessageBox.Show(Window.GetWindow(this),
                    $"{tetelSor.Tetel.Nev}\nKorábbi nettó egységár: {Ft(korabbiNettoAr)}\nMostani nettó egységár: {Ft(ujNettoAr)}\n\n" +
                    $"Az árarány alapján {darabszam} darabos kiszerelés lehetséges. " +
                    $"{(jelolt ? "Megnyitod a csomagolást?" : "Megnyitod a csomagbontást?")}",
                    "Kiszerelés ellenőrzése", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (valasz == MessageBoxResult.Cancel)
                {
                    return false;
                }
                if (valasz == MessageBoxResult.No)
                {
                    ellenorzottAraranyok.Add(ellenorzes);
                    continue;
                }

                (decimal?, decimal?)? kedvezmeny = NavTetelKedvezmenye(sorszam);
                LELTAR.NAV.NavBejovoTetel navTetel = NavBevetelezesTermekPotlasKezelo.NormalizalNavTetelt(tetelSor.Tetel, kedvezmeny, true);
                (NavCsomagAtvaltas atvaltas, bool beallitasMentve) = CsomagMeretetKer(navTetel, jelolt, darabszam,
                    szabalyKulcs is not null);
                if (atvaltas is null)
                {
                    return false;
                }
                // The database and the correction are checked again after the modal dialogs,
                // because either may have changed while they were open.
                EllenorizAdatbazisCseret(false);
                if (!ReferenceEquals(javitas, termekJavitas))
                    throw new InvalidOperationException("A bevételezés időközben megváltozott.");
                EllenorizJavitasAlapjat(javitas, BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, javitas.Adatok.BevetelezesId.Value));
                NavBevetelezesTermekPotlasKezelo.AlkalmazAtvaltast(
                    potlas, tetelSor.Tetel, atvaltas,
                    beallitasMentve ? () => MentCsomagSzabalyt(new NavCsomagSzabaly(szabalyKulcs, atvaltas)) : null,
                    kedvezmeny,
                    NavMentettForrasParosito.MegorzottForrasKulcs(
                        szamla, sorszam, KivalasztottKotegIndex, potlas.Field<int>("termek_id"),
                        LELTAR.Shared.BevetelezesNavForras.Ervenyes(potlas)?.Kulcs));
                ellenorzottAraranyok.Add(ellenorzes);
                ValtozottJavitasiPiszkozat(true);
                FrissitBevetelezesTeteleket();
                allapotSzoveg.Text = "Az átváltás előkészítve. Ellenőrizd a mennyiséget és az eladási árat, majd véglegesítsd a bevételezést.";
                // Returns false after one conversion, so the caller runs again with fresh state.
                return false;
            }
            return true;
        }
    }
}
