/*
 * Shows the recorded receipts and invoices of one DataSet in a filterable grid, with a detail
 * panel for the selected row and every NAV action reachable from it. In the invoice view, outgoing
 * NAV data is merged into the list, and the items on those rows can be bound to local stock
 * products through per-row drafts. `_adatbazis` is the active DataSet, and async NAV callbacks
 * write only while it is still the same reference. Queued, unfinished and pending NAV transactions
 * run through a scheduler capped at three reserved operations. Each write snapshots the touched
 * rows, saves through SqliteAdatbazisService and restores the snapshots on failure.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LELTAR_WPF
{
    /// <summary>Felhasználói nyugták és rögzített számlák egységes megjelenítője.</summary>
    public partial class BizonylatMegjelenito : UserControl
    {
        /// <summary>
        /// Last outgoing-data list delivered by FrissitNavKimenoAdatokat; Betolt merges it into the
        /// invoice view. It starts as an empty array and is only replaced by a non-null array, so
        /// SequenceEqual and the merge never see null. A database switch resets it to empty.
        /// </summary>
        private IReadOnlyList<NavKimenoListaAdat> _navKimenoAdatok = Array.Empty<NavKimenoListaAdat>();
        /// <summary>
        /// Status text shown under the refresh button; FrissitNavKimenoVezerlest hides the text
        /// block when this is blank or whitespace.
        /// </summary>
        private string _navKimenoUzenet = "";
        /// <summary>
        /// Backing field for NavKimenoCegAdoszam; always holds a non-null string because the setter
        /// maps null to "".
        /// </summary>
        private string _navKimenoCegAdoszam = "";
        /// <summary>
        /// While true, the refresh button reads as a cancel button, gets the danger style, and its
        /// click raises NavKimenoMegszakitasKerve instead of NavKimenoFrissitesKerve.
        /// </summary>
        private bool _navKimenoFut;
        /// <summary>
        /// Incremented on every draft clear, and each draft stores the value it was created under.
        /// AktivNavKimenoKotes, ValasztNavKimenoTermeket and MentNavKimenoHozzarendeleseket compare
        /// the two to reject work started before a clear. Example: a draft made at generation 4
        /// stops being active once a tax number change bumps the counter to 5.
        /// </summary>
        private long _navKimenoKotesGeneracio;
        /// <summary>
        /// The binding view currently shown in the outgoing detail panel, or null when there is
        /// none, when preparation failed, or after drafts were cleared.
        /// </summary>
        private NavKimenoKotesNezet _navKimenoKotesNezet;
        /// <summary>
        /// The detail panel's events are wired on the first call to ElokeszitNavKimenoKoteseket
        /// only; that method runs on every display, and wiring each time would make one click fire
        /// the handlers several times.
        /// </summary>
        private bool _navKimenoKotesEsemenyekBekotve;
        /// <summary>
        /// Set only around the synchronous NavKimenoKeszletMentes call. While set, product
        /// assignment, the product picker and a second save are refused, and the status refresh
        /// keeps the save button disabled.
        /// </summary>
        private bool _navKimenoKotesMentesFut;
        /// <summary>
        /// Injected stock-save step. When it is null, MentNavKimenoHozzarendeleseket reports an
        /// unavailable-save message instead of saving; its int result is not read here.
        /// </summary>
        internal Func<NavKimenoListaAdat, IReadOnlyList<NavKimenoTermekValasztas>, int> NavKimenoKeszletMentes;
        /// <summary>
        /// Optional loader for already saved bindings; if it is null or returns null,
        /// BetoltNavKimenoMentettKoteseket falls back to NavKimenoTermekKotesSzolgaltatas.Betolt.
        /// </summary>
        internal Func<NavKimenoListaAdat, IReadOnlyList<NavKimenoMentettTetel>> NavKimenoMentettKotesekBetoltese;
        /// <summary>
        /// Optional product picker taking owner window, product table and title; when null,
        /// ValasztNavKimenoTermeket opens KorrekcioTermekValasztoWindow itself. Returning null
        /// means no choice.
        /// </summary>
        internal Func<Window, DataTable, string, DataRow> NavKimenoTermekValaszto;
        /// <summary>
        /// Active DataSet. Async NAV continuations capture the DataSet they started with and
        /// compare it by reference to this field before touching rows or the grid, so results from
        /// a previously active database are dropped.
        /// </summary>
        private DataSet _adatbazis;
        /// <summary>
        /// View filter key: "nyugta" for receipts, "szamla" for invoices, anything else (including
        /// null) for the combined list.
        /// </summary>
        private string _tipusSzuroKulcs;
        /// <summary>
        /// Created in the constructor with a dispatcher-posting scheduler,
        /// FuttatFuggobenLevoNavTranzakciokat as the work, and a check that the DataSet is still
        /// active and the dispatcher not shutting down.
        /// </summary>
        private readonly NavUtemezesiJelzesKezelo _navUtemezesiJelzesek;
        /// <summary>
        /// When supplied, the scheduler hands every selected transaction row to this delegate
        /// instead of starting this control's own async submit, follow or recovery task.
        /// </summary>
        private readonly Action<DataSet, DataRow> _navFolyamatIndito;
        /// <summary>
        /// Decides per NAV environment whether credentials exist; the scheduler skips rows of an
        /// environment for which this returns false.
        /// </summary>
        private readonly Func<NavKornyezet, bool> _navHitelesitesElerheto;
        /// <summary>
        /// Reservations per DataSet and invoice id; the same object supplies the active count that
        /// caps parallel NAV operations at MaximumParhuzamosNavMuvelet.
        /// </summary>
        private readonly NavMuveletiFoglalasKezelo _navMuveletiFoglalasok = new NavMuveletiFoglalasKezelo();
        /// <summary>
        /// Records which request ids already have a recovery running, so the scheduler does not
        /// start a second recovery for the same unfinished submission;
        /// HelyreallitBefejezetlenNavBekuldestAsync releases it in its finally block.
        /// </summary>
        private readonly NavHelyreallitasInditasNyilvantarto _navHelyreallitasInditasok = new NavHelyreallitasInditasNyilvantarto();

        /// <summary>
        /// Ties one list row to its detail model and draft; an empty Tiltas means the bindings are
        /// editable, otherwise it holds the reason they are not.
        /// </summary>
        private sealed record NavKimenoKotesNezet(
            BizonylatListaElem Elem,
            NavKimenoReszletModel Model,
            NavKimenoKotesPiszkozat Piszkozat,
            string Tiltas);

        /// <summary>
        /// Per-row binding draft kept across reselection so unsaved product choices survive leaving
        /// and reopening the panel. Adatbazis and Generacio pin it to the database and clear
        /// generation it was made in; ForrasHash lets a changed source replace it.
        /// </summary>
        private sealed class NavKimenoKotesPiszkozat
        {
            /// <summary>
            /// DataSet the draft was built for; compared by reference, so a reloaded or switched
            /// database makes the draft inactive.
            /// </summary>
            internal DataSet Adatbazis;
            /// <summary>
            /// Copy of _navKimenoKotesGeneracio at creation time.
            /// </summary>
            internal long Generacio;
            /// <summary>
            /// SHA-256 of the source returned by NavKimenoTermekKotesSzolgaltatas.Forras; a
            /// different value on redisplay discards the draft and builds a new one.
            /// </summary>
            internal string ForrasHash;
            /// <summary>
            /// One binding per item, keyed by item Sorszam; built with ToDictionary, so duplicate
            /// Sorszam values throw during preparation and end in the catch there.
            /// </summary>
            internal Dictionary<int, NavKimenoTetelKotes> Sorok;
            /// <summary>
            /// Last save or validation error; FrissitNavKimenoKotesAllapotot shows it when there is
            /// no Tiltas text, and assignment or a successful reload clears it.
            /// </summary>
            internal string Uzenet = "";
        }

        /// <summary>
        /// Drafts keyed by the row's NezetKulcs with ordinal comparison; cleared as a whole on
        /// database, tax number or environment change.
        /// </summary>
        private readonly Dictionary<string, NavKimenoKotesPiszkozat> _navKimenoKotesPiszkozatok = new(StringComparer.Ordinal);
        private string _navKimenoKornyezet = "";
        /// <summary>
        /// Tax number passed to the source, check and load calls. Null is stored as "", and setting
        /// the same value returns early so drafts survive; any real change clears every draft
        /// because they were computed for the old number.
        /// </summary>
        internal string NavKimenoCegAdoszam
        {
            get => _navKimenoCegAdoszam;
            set
            {
                if (_navKimenoCegAdoszam == (value ?? "")) return;
                _navKimenoCegAdoszam = value ?? "";
                UritNavKimenoKotesPiszkozatokat();
            }
        }
        /// <summary>
        /// Raised by the refresh button when no refresh is running; the host is expected to call
        /// FrissitNavKimenoAdatokat with the results.
        /// </summary>
        internal event Action NavKimenoFrissitesKerve;
        /// <summary>
        /// Raised by the same button while _navKimenoFut is true.
        /// </summary>
        internal event Action NavKimenoMegszakitasKerve;

        /// <summary>
        /// Accepts new outgoing data, a message and the running flag; must be called on the UI
        /// thread. The controls always refresh, but the invoice list is rebuilt only when the data
        /// changed, a database is loaded and the invoice view is open.
        /// </summary>
        internal void FrissitNavKimenoAdatokat(IReadOnlyList<NavKimenoListaAdat> adatok, string uzenet, bool fut)
        {
            // VerifyAccess throws when called from another thread.
            Dispatcher.VerifyAccess();
            // Copies into a private array so later changes to the caller's list cannot alter what
            // the merge and the comparison see; null becomes empty.
            var ujAdatok = (adatok ?? Array.Empty<NavKimenoListaAdat>()).ToArray();
            // Element-wise comparison with default equality; an identical refresh (for example a
            // new message only) skips the list rebuild and keeps the grid untouched.
            bool vanLathatoValtozas = !_navKimenoAdatok.SequenceEqual(ujAdatok);
            _navKimenoAdatok = ujAdatok;
            _navKimenoUzenet = uzenet ?? "";
            _navKimenoFut = fut;
            FrissitNavKimenoVezerlest();
            // The rebuild keeps the selected row, an open outgoing panel and its highlighted item
            // through FrissitAktualisListatKivalasztasMegorzesevel.
            if (vanLathatoValtozas && _adatbazis != null && _tipusSzuroKulcs == "szamla")
            {
                FrissitAktualisListatKivalasztasMegorzesevel();
            }
        }

        /// <summary>
        /// Resets outgoing state when Betolt receives a different DataSet. The drafts are cleared
        /// explicitly first; the NavKimenoCegAdoszam setter clears them again only when the old tax
        /// number was non-empty.
        /// </summary>
        private void UritNavKimenoAdatokatAdatbazisvaltaskor()
        {
            UritNavKimenoKotesPiszkozatokat();
            _navKimenoAdatok = Array.Empty<NavKimenoListaAdat>();
            _navKimenoUzenet = "";
            _navKimenoFut = false;
            NavKimenoCegAdoszam = "";
        }

        /// <summary>
        /// Environment code handed to the binding service. The setter trims and upper-cases with
        /// invariant rules, so " abc " and "ABC" count as the same value and do not clear drafts;
        /// any other change does.
        /// </summary>
        internal string NavKimenoKornyezet
        {
            get => _navKimenoKornyezet;
            set
            {
                string ujKornyezet = (value ?? "").Trim().ToUpperInvariant();
                if (_navKimenoKornyezet == ujKornyezet) return;
                _navKimenoKornyezet = ujKornyezet;
                UritNavKimenoKotesPiszkozatokat();
            }
        }

        /// <summary>
        /// Invalidates all drafts. The generation bump comes first so a selection dialog or save
        /// already in flight sees a mismatch afterwards.
        /// </summary>
        private void UritNavKimenoKotesPiszkozatokat()
        {
            _navKimenoKotesGeneracio++;
            _navKimenoKotesPiszkozatok.Clear();
            // The model on screen still holds bindings taken from the dropped draft, so they are
            // disabled and the status cleared with saving off; otherwise stale rows would stay
            // clickable until the next redisplay.
            if (_navKimenoKotesNezet != null)
            {
                foreach (var tetel in _navKimenoKotesNezet.Model.Tetelek)
                    tetel.Kotes?.Engedelyez(false);
                _navKimenoKotesNezet.Model.BeallitKeszletAllapotot("", false);
            }
            _navKimenoKotesNezet = null;
        }

        /// <summary>
        /// Syncs the outgoing toolbar: visible only in the "szamla" view, button text and style
        /// follow _navKimenoFut, and the status text is collapsed when blank.
        /// </summary>
        private void FrissitNavKimenoVezerlest()
        {
            navKimenoVezerloPanel.Visibility = _tipusSzuroKulcs == "szamla"
                ? Visibility.Visible : Visibility.Collapsed;
            navKimenoFrissitesGomb.Content = _navKimenoFut ? "Megszakítás" : "Frissítés a NAV-ból";
            if (_navKimenoFut)
                navKimenoFrissitesGomb.SetResourceReference(StyleProperty, "UiVeszelyesGombSzinStilus");
            else
                navKimenoFrissitesGomb.ClearValue(StyleProperty);
            navKimenoAllapotText.Text = _navKimenoUzenet;
            navKimenoAllapotText.Visibility = string.IsNullOrWhiteSpace(_navKimenoUzenet) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A single button toggles between starting and cancelling depending on _navKimenoFut; the
        /// host reacts through the two events.
        /// </summary>
        private void NavKimenoFrissites_Click(object sender, RoutedEventArgs e)
        {
            if (_navKimenoFut) NavKimenoMegszakitasKerve?.Invoke();
            else NavKimenoFrissitesKerve?.Invoke();
        }

        /// <summary>
        /// For a local invoice that also carries outgoing data, opens the outgoing panel on
        /// request; outgoing-only rows open it automatically on selection.
        /// </summary>
        private void NavKimenoAdatok_Click(object sender, RoutedEventArgs e)
        {
            if (bizonylatListaGrid.SelectedItem is BizonylatListaElem elem && elem.NavKimenoAdat != null)
                MutatNavKimenoReszletet(elem);
        }

        /// <summary>
        /// Goes back to the normal detail; FrissitKivalasztottBizonylatot collapses the outgoing
        /// panel and rebuilds the detail for the current selection.
        /// </summary>
        private void NavKimenoVissza_Click(object sender, RoutedEventArgs e)
        {
            FrissitKivalasztottBizonylatot();
        }

        /// <summary>
        /// Swaps the normal detail for the outgoing panel. Bindings are prepared before the
        /// DataContext is set so the panel first renders with the final enabled states, and the
        /// five document action buttons are hidden and disabled because they do not apply to this
        /// view.
        /// </summary>
        private void MutatNavKimenoReszletet(BizonylatListaElem elem)
        {
            reszletPanel.Visibility = Visibility.Collapsed;
            reszletPanel.DataContext = null;
            var model = new NavKimenoReszletModel(elem);
            ElokeszitNavKimenoKoteseket(elem, model);
            navKimenoReszletPanel.DataContext = model;
            navKimenoReszletPanel.Visibility = Visibility.Visible;
            foreach (var gomb in new[] { navBekuldesGomb, modositasGomb, ervenytelenitesGomb, szamlakepGomb, nyugtakepGomb })
            {
                gomb.IsEnabled = false;
                gomb.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds or reuses the binding draft for a row and attaches its bindings to the model. On
        /// any exception every row is disabled, the message is shown, and _navKimenoKotesNezet
        /// stays null, so the panel becomes read-only.
        /// </summary>
        private void ElokeszitNavKimenoKoteseket(BizonylatListaElem elem, NavKimenoReszletModel model)
        {
            // The delete handler looks up the active view at click time, so deletion works only on
            // the current editable draft and does nothing when AktivNavKimenoKotes returns null.
            if (!_navKimenoKotesEsemenyekBekotve)
            {
                navKimenoReszletPanel.TermekValasztasKerve += ValasztNavKimenoTermeket;
                navKimenoReszletPanel.KotesTorlesKerve += sorszam =>
                {
                    if (AktivNavKimenoKotes() is { } aktiv && aktiv.Piszkozat.Sorok.TryGetValue(sorszam, out var sor))
                        sor.Torol();
                };
                navKimenoReszletPanel.KeszletMentesKerve += () => MentNavKimenoHozzarendeleseket();
                navKimenoReszletPanel.VisszaKerve += NavKimenoVissza_Click;
                _navKimenoKotesEsemenyekBekotve = true;
            }
            // Cleared first so a failure below leaves no active view pointing at a previous row.
            _navKimenoKotesNezet = null;
            // Fresh disabled bindings give every item a non-null Kotes, so the catch block and the
            // panel can rely on Kotes even if the draft lookup throws.
            foreach (var sor in model.Tetelek)
            {
                sor.Kotes = new NavKimenoTetelKotes(sor.Tetel);
                sor.Kotes.Engedelyez(false);
            }
            try
            {
                // The source depends on the outgoing data, tax number and environment; its hash
                // decides whether the stored draft still fits.
                var forras = NavKimenoTermekKotesSzolgaltatas.Forras(elem.NavKimenoAdat, NavKimenoCegAdoszam, NavKimenoKornyezet);
                // A draft is reused only if one exists for this NezetKulcs with an equal hash;
                // otherwise unsaved choices are dropped and a new draft with one empty binding per
                // item replaces it.
                if (!_navKimenoKotesPiszkozatok.TryGetValue(elem.NezetKulcs, out var piszkozat) || piszkozat.ForrasHash != forras.ForrasSha256)
                {
                    piszkozat = new NavKimenoKotesPiszkozat
                    {
                        Adatbazis = _adatbazis,
                        Generacio = _navKimenoKotesGeneracio,
                        ForrasHash = forras.ForrasSha256,
                        Sorok = model.Tetelek.ToDictionary(t => t.Tetel.Sorszam, t => new NavKimenoTetelKotes(t.Tetel))
                    };
                    // Each binding change re-runs the status refresh, so counts and the save
                    // button follow edits. Handlers are attached only when the draft is created,
                    // so a reused draft does not collect duplicates.
                    foreach (var sor in piszkozat.Sorok.Values)
                        sor.PropertyChanged += (_, _) => FrissitNavKimenoKotesAllapotot();
                    _navKimenoKotesPiszkozatok[elem.NezetKulcs] = piszkozat;
                }
                // Local invoices get a fixed block text and are never editable here; outgoing-only
                // rows get the service's check result, where an empty string means bindings may be
                // edited.
                string tiltas = elem.CsakNav
                    ? NavKimenoTermekKotesSzolgaltatas.Ellenorzes(_adatbazis, elem.NavKimenoAdat, NavKimenoCegAdoszam, NavKimenoKornyezet)
                    : "A helyi számla készletelszámolása már megtörtént.";
                // Loaded again on every display, so saved rows reflect the store even when the
                // draft itself was reused.
                var megmentett = BetoltNavKimenoMentettKoteseket(elem.NavKimenoAdat);
                foreach (var sor in model.Tetelek)
                {
                    // Swaps the placeholder for the draft's binding so edits persist in the draft
                    // after the panel closes.
                    sor.Kotes = piszkozat.Sorok[sor.Tetel.Sorszam];
                    // Editable only when there is no block and the quantity is positive. Written
                    // as !(x <= 0m), it disables rows with zero or negative quantity, for example
                    // a quantity of -2 or 0.
                    sor.Kotes.Engedelyez(tiltas.Length == 0 && !(sor.Tetel.Mennyiseg <= 0m));
                }
                // Saved bindings are matched by Sorszam; entries with no matching item are
                // skipped.
                foreach (var mentt in megmentett)
                {
                    if (!piszkozat.Sorok.TryGetValue(mentt.Sorszam, out var sor)) continue;
                    // The product name comes from the "leltar" row with that TermekId. If the
                    // table or row is missing the lookup yields null, and Convert.ToString turns
                    // null into an empty string.
                    string nev = Convert.ToString(_adatbazis.Tables["leltar"]?.Rows.Find(mentt.TermekId)?["nev"]);
                    sor.BetoltMentettet(mentt, nev);
                }
                // The view is published only after every step succeeded, so AktivNavKimenoKotes
                // never returns a half-prepared draft.
                _navKimenoKotesNezet = new NavKimenoKotesNezet(elem, model, piszkozat, tiltas);
                // Computes the initial status text and save-button state for this draft.
                FrissitNavKimenoKotesAllapotot();
            }
            catch (Exception hiba)
            {
                // Bindings may already be the draft's at this point; disabling them keeps the
                // panel read-only, but the draft keeps their values.
                foreach (var sor in model.Tetelek) sor.Kotes.Engedelyez(false);
                model.BeallitKeszletAllapotot(hiba.Message, false);
            }
        }

        /// <summary>
        /// The injected loader wins; only when it is absent or returns null does the service read
        /// bindings straight from the database.
        /// </summary>
        private IReadOnlyList<NavKimenoMentettTetel> BetoltNavKimenoMentettKoteseket(NavKimenoListaAdat adat)
            => NavKimenoMentettKotesekBetoltese?.Invoke(adat)
               ?? NavKimenoTermekKotesSzolgaltatas.Betolt(_adatbazis, adat, NavKimenoCegAdoszam, NavKimenoKornyezet);

        /// <summary>
        /// Returns the shown view only while every condition holds: same DataSet instance, same
        /// generation, the grid's selected row is the outgoing-only row this view was built for,
        /// there is no block, and the outgoing panel is visible. Otherwise it returns null and
        /// callers do nothing.
        /// </summary>
        private NavKimenoKotesNezet AktivNavKimenoKotes()
        {
            var kotes = _navKimenoKotesNezet;
            return kotes != null
                && ReferenceEquals(kotes.Piszkozat.Adatbazis, _adatbazis)
                && kotes.Piszkozat.Generacio == _navKimenoKotesGeneracio
                && bizonylatListaGrid.SelectedItem is BizonylatListaElem kiemelt
                && kiemelt.CsakNav && kiemelt.NezetKulcs == kotes.Elem.NezetKulcs
                && kotes.Tiltas.Length == 0
                && navKimenoReszletPanel.Visibility == Visibility.Visible
                ? kotes : null;
        }

        /// <summary>
        /// Recomputes the status line and save-button state from the draft. Tiltas text wins, then
        /// the draft's error, then a default: for example, with 5 items and 2 saved it shows a 2/5
        /// message. Saving is enabled only with no save running, no block and at least one chosen
        /// but unsaved row.
        /// </summary>
        private void FrissitNavKimenoKotesAllapotot()
        {
            var kotes = _navKimenoKotesNezet;
            if (kotes == null) return;
            var sorok = kotes.Piszkozat.Sorok.Values;
            // Saved rows are locked, while waiting rows have a product chosen but no stored
            // binding yet; only waiting rows go into the next save.
            int mentett = sorok.Count(s => s.Mentett);
            int varakozo = sorok.Count(s => !s.Mentett && s.TermekId.HasValue);
            string uzenet = kotes.Tiltas.Length > 0 ? kotes.Tiltas : kotes.Piszkozat.Uzenet;
            if (uzenet.Length == 0)
                uzenet = mentett > 0 ? $"Készlet elszámolva: {mentett}/{sorok.Count} tétel." : "Válassz terméket a számlatételekhez. A mennyiség a helyi készletegységben értendő.";
            kotes.Model.BeallitKeszletAllapotot(uzenet, !_navKimenoKotesMentesFut && kotes.Tiltas.Length == 0 && varakozo > 0);
        }

        /// <summary>
        /// Applies a product to one item of the active draft. The product row must come from the
        /// current database's "leltar" table instance, so a row from another DataSet or table is
        /// ignored; a null product fails that check too.
        /// </summary>
        internal void NavKimenoTermeketHozzarendel(int sorszam, DataRow termek)
        {
            var kotes = AktivNavKimenoKotes();
            if (kotes == null || _navKimenoKotesMentesFut || !ReferenceEquals(termek?.Table, _adatbazis?.Tables["leltar"])) return;
            if (kotes.Piszkozat.Sorok.TryGetValue(sorszam, out var sor))
            {
                // Clears an earlier error first so the status falls back to the count or default
                // text after the choice.
                kotes.Piszkozat.Uzenet = "";
                sor.TermeketValaszt(termek);
            }
        }

        /// <summary>
        /// Opens a product picker for one editable item. The database, generation, row key and
        /// source hash are captured before the modal dialog because its message loop can run a list
        /// refresh, database switch or draft clear; the choice is applied only if all four still
        /// match afterwards.
        /// </summary>
        internal void ValasztNavKimenoTermeket(int sorszam)
        {
            var kotes = AktivNavKimenoKotes();
            if (kotes == null || _navKimenoKotesMentesFut || !kotes.Piszkozat.Sorok.TryGetValue(sorszam, out var sor) || !sor.Szerkesztheto)
                return;
            var adatbazis = _adatbazis;
            long generacio = _navKimenoKotesGeneracio;
            string nezetKulcs = kotes.Elem.NezetKulcs;
            string forrasHash = kotes.Piszkozat.ForrasHash;
            // First throws if the model has no item with this Sorszam; the draft lookup above
            // already requires the key to exist there.
            string cim = "Termék választása: " + kotes.Model.Tetelek.First(t => t.Tetel.Sorszam == sorszam).Tetel.Nev;
            DataRow valasztott;
            if (NavKimenoTermekValaszto != null)
            {
                valasztott = NavKimenoTermekValaszto(Window.GetWindow(this), adatbazis.Tables["leltar"], cim);
            }
            else
            {
                // Fallback picker with fixed options; the owner is set only when the control is
                // inside a window.
                var valaszto = new KorrekcioTermekValasztoWindow(adatbazis.Tables["leltar"], cim, null, null, false, true, true, false);
                var tulajdonos = Window.GetWindow(this);
                if (tulajdonos != null)
                    valaszto.Owner = tulajdonos;
                // A cancelled or closed dialog yields null, and nothing is assigned.
                valasztott = valaszto.ShowDialog() == true ? valaszto.KivalasztottTermek : null;
            }
            // The active view is fetched again because the one from before the dialog may no
            // longer be current.
            var aktualisKotes = AktivNavKimenoKotes();
            if (valasztott != null && ReferenceEquals(adatbazis, _adatbazis) && generacio == _navKimenoKotesGeneracio
                && aktualisKotes != null && aktualisKotes.Elem.NezetKulcs == nezetKulcs
                && aktualisKotes.Piszkozat.ForrasHash == forrasHash)
                NavKimenoTermeketHozzarendel(sorszam, valasztott);
        }

        /// <summary>
        /// Saves all chosen but unsaved bindings of the active draft. It returns false when nothing
        /// was saved, and true when the save call completed, even if refreshing the view afterwards
        /// failed. Status and the running flag are restored in finally on every path.
        /// </summary>
        internal bool MentNavKimenoHozzarendeleseket()
        {
            var kotes = AktivNavKimenoKotes();
            if (kotes == null || _navKimenoKotesMentesFut) return false;
            var choices = new List<NavKimenoTermekValasztas>();
            // Every choice is validated before anything is saved; the first invalid row stops the
            // whole batch and shows its product name followed by the error.
            foreach (var sor in kotes.Piszkozat.Sorok.Values.Where(s => !s.Mentett && s.TermekId.HasValue))
            {
                if (!sor.TryValasztas(out var valasztas, out string hiba))
                {
                    kotes.Piszkozat.Uzenet = sor.TermekNev + ": " + hiba;
                    FrissitNavKimenoKotesAllapotot();
                    return false;
                }
                choices.Add(valasztas);
            }
            // With nothing waiting there is nothing to save, and no message is set.
            if (choices.Count == 0) return false;
            bool kezdodottMentes = false;
            try
            {
                // The permission check runs again right before saving because the data may have
                // changed since the panel was prepared; a non-empty result aborts through the
                // catch block.
                string tiltas = NavKimenoTermekKotesSzolgaltatas.Ellenorzes(_adatbazis, kotes.Elem.NavKimenoAdat, NavKimenoCegAdoszam, NavKimenoKornyezet);
                if (tiltas.Length > 0) throw new InvalidOperationException(tiltas);
                if (NavKimenoKeszletMentes == null) throw new InvalidOperationException("A készletmentés most nem érhető el.");
                // The flag and a status refresh come before the save so the button is disabled and
                // assignments are refused while it runs.
                _navKimenoKotesMentesFut = true;
                FrissitNavKimenoKotesAllapotot();
                NavKimenoKeszletMentes(kotes.Elem.NavKimenoAdat, choices);
                // Set only after the save call returned, so a later exception is reported as
                // saved-but-not-refreshed and the method still returns true.
                kezdodottMentes = true;
                foreach (var valasztas in choices)
                    kotes.Piszkozat.Sorok[valasztas.Sorszam].RogzitettValasztastZarol(valasztas);
                // Saved bindings are reloaded into the draft only if it still belongs to the
                // current database and generation; a draft made stale during the save is left as
                // it is.
                if (ReferenceEquals(kotes.Piszkozat.Adatbazis, _adatbazis) && kotes.Piszkozat.Generacio == _navKimenoKotesGeneracio)
                {
                    foreach (var mentt in BetoltNavKimenoMentettKoteseket(kotes.Elem.NavKimenoAdat))
                        if (kotes.Piszkozat.Sorok.TryGetValue(mentt.Sorszam, out var sor))
                        {
                            string nev = Convert.ToString(_adatbazis.Tables["leltar"]?.Rows.Find(mentt.TermekId)?["nev"]);
                            sor.BetoltMentettet(mentt, nev);
                        }
                    kotes.Piszkozat.Uzenet = "";
                }
                return true;
            }
            catch (Exception hiba)
            {
                // Distinguishes a failure before saving (plain error, false) from one after it
                // (saved-but-not-refreshed, true).
                kotes.Piszkozat.Uzenet = kezdodottMentes
                    ? $"A hozzárendelések mentve. A nézet frissítése nem sikerült: {hiba.Message}"
                    : hiba.Message;
                return kezdodottMentes;
            }
            finally
            {
                // Reset in finally so no failure path leaves saving blocked; the refresh then
                // re-enables the button if rows are still waiting.
                _navKimenoKotesMentesFut = false;
                FrissitNavKimenoKotesAllapotot();
            }
        }

        #region Keresősáv

        /// <summary>
        /// Grid filter predicate. An empty filter text passes every row and a
        /// non-BizonylatListaElem item never passes. Otherwise the chosen column's label is matched
        /// against the filter text after TablaKeresesKezelo.LevalogatottSzoveg; for "Partner" the
        /// raw PartnerNev is what gets matched.
        /// </summary>
        private bool BizonylatMegfelelSzuresnek(object sor)
        {
            string szuro = bizonylatSzuroText?.Text?.Trim() ?? "";
            if (szuro.Length == 0)
            {
                return true;
            }

            if (!(sor is BizonylatListaElem elem))
            {
                return false;
            }

            // Falls back to "Partner" when the combo box is missing or has no selection, matching
            // the constructor's default.
            string oszlop = bizonylatSzuroOszlop?.SelectedItem?.ToString() ?? "Partner";
            string ertek = oszlop switch
            {
                "Típus" => elem.TipusFelirat,
                "Bizonylatszám" => elem.BizonylatszamFelirat,
                "Dátum" => elem.Datum.ToString("yyyy:MM:dd HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                "NAV állapot" => elem.NavMegjelenitettAllapotFelirat,
                "Végösszeg" => elem.BruttoVegosszegFelirat,
                _ => TablaKeresesKezelo.LevalogatottSzoveg(elem.PartnerNev)
            };
            string szures = TablaKeresesKezelo.LevalogatottSzoveg(szuro);
            // The first argument false is passed unchanged to TablaKeresesKezelo.Tartalmaz.
            return TablaKeresesKezelo.Tartalmaz(false, oszlop == "Partner" ? elem.PartnerNev : ertek, szures);
        }

        private void BizonylatSzuroText_TextChanged(object sender, TextChangedEventArgs e)
        {
            FrissitBizonylatSzurest();
        }

        private void BizonylatSzuroOszlop_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FrissitBizonylatSzurest();
        }

        /// <summary>
        /// Reapplies the filter to the grid's default view and updates the count. Before the first
        /// Betolt there is no ItemsSource, and it does nothing.
        /// </summary>
        private void FrissitBizonylatSzurest()
        {
            if (bizonylatListaGrid?.ItemsSource == null)
            {
                return;
            }

            CollectionViewSource.GetDefaultView(bizonylatListaGrid.ItemsSource).Refresh();
            FrissitBizonylatSzuresKijelzeset();
        }

        /// <summary>
        /// Updates the count, empty-list text and selection after any reload or refilter.
        /// grid.Items holds only rows that pass the filter, so the count is the filtered count.
        /// </summary>
        private void FrissitBizonylatSzuresKijelzeset()
        {
            int megjelenitettDb = bizonylatListaGrid.Items.Count;
            bizonylatDarabText.Text = $"({megjelenitettDb} db)";

            uresListaText.Visibility = megjelenitettDb == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (megjelenitettDb == 0)
            {
                // When filter text exists the empty message blames the filter; otherwise it names
                // the view's document type.
                uresListaText.Text = !string.IsNullOrWhiteSpace(bizonylatSzuroText.Text)
                    ? "Nincs a szűrésnek megfelelő bizonylat."
                    : _tipusSzuroKulcs switch
                    {
                        "nyugta" => "Még nincs rögzített nyugta.",
                        "szamla" => "Még nincs rögzített számla.",
                        _ => "Még nincs rögzített nyugta vagy számla."
                    };
            }

            // Selecting index 0 raises SelectionChanged, which fills the detail panel; an empty
            // list instead refreshes the detail directly to clear it.
            if (megjelenitettDb > 0 && bizonylatListaGrid.SelectedItem == null)
            {
                bizonylatListaGrid.SelectedIndex = 0;
            }
            else if (megjelenitettDb == 0)
            {
                FrissitKivalasztottBizonylatot();
            }
        }

        #endregion

        /// <summary>
        /// Chains with both delegates null, so the default credential check is used and the
        /// scheduler runs this control's own async NAV tasks.
        /// </summary>
        public BizonylatMegjelenito() : this(null, null)
        {
        }

        /// <summary>
        /// Stores the delegates before InitializeComponent and builds the scheduler handler after
        /// it. Signals are posted at ContextIdle, and a run is skipped once the DataSet is no
        /// longer active or the dispatcher is shutting down.
        /// </summary>
        internal BizonylatMegjelenito(Action<DataSet, DataRow> navFolyamatIndito, Func<NavKornyezet, bool> navHitelesitesElerheto)
        {
            _navFolyamatIndito = navFolyamatIndito;
            _navHitelesitesElerheto = navHitelesitesElerheto ?? new Func<NavKornyezet, bool>(VanMentettNavHitelesitesiAdat);
            InitializeComponent();
            _navUtemezesiJelzesek = new NavUtemezesiJelzesKezelo(
                muvelet => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, muvelet),
                FuttatFuggobenLevoNavTranzakciokat,
                adatbazis => ReferenceEquals(_adatbazis, adatbazis) && !Dispatcher.HasShutdownStarted);
            // Column names must match the switch in BizonylatMegfelelSzuresnek; any other item
            // would be treated like "Partner".
            bizonylatSzuroOszlop.ItemsSource = new[]
            {
                "Típus",
                "Bizonylatszám",
                "Dátum",
                "NAV állapot",
                "Partner",
                "Végösszeg"
            };
            bizonylatSzuroOszlop.SelectedItem = "Partner";
        }

        public event EventHandler BezarasKerve;
        public event Action<BizonylatListaElem> KeresesiEladasMegnyitasaKerve;
        public event Action<int> KeresesiBevetelezesMegnyitasaKerve;

        /// <summary>
        /// Rebuilds the list for a DataSet and view key, then sets titles, column visibility and
        /// the empty text. A different DataSet resets the outgoing state first, while reloading the
        /// same one keeps drafts. The selection is not preserved here; that is
        /// FrissitAktualisListatKivalasztasMegorzesevel's job.
        /// </summary>
        public void Betolt(DataSet adatbazis, string tipusSzuroKulcs = null)
        {
            if (_adatbazis != null && !ReferenceEquals(_adatbazis, adatbazis))
                UritNavKimenoAdatokatAdatbazisvaltaskor();

            _adatbazis = adatbazis;
            _tipusSzuroKulcs = tipusSzuroKulcs;
            var lista = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis, tipusSzuroKulcs);
            bool kulonTipusNezet = !string.IsNullOrWhiteSpace(tipusSzuroKulcs);
            bool nyugtaNezet = string.Equals(tipusSzuroKulcs, "nyugta", StringComparison.Ordinal);
            bool szamlaNezet = string.Equals(tipusSzuroKulcs, "szamla", StringComparison.Ordinal);
            // The named elements are checked for null before use.
            if (foCimText != null)
                foCimText.Text = nyugtaNezet ? "Nyugták" : szamlaNezet ? "Számlák" : "Bizonylatok";
            if (listaCimText != null)
                listaCimText.Text = nyugtaNezet ? "Rögzített nyugták" : szamlaNezet ? "Rögzített számlák" : "Rögzített nyugták és számlák";
            if (tipusOszlop != null)
                tipusOszlop.Visibility = kulonTipusNezet ? Visibility.Collapsed : Visibility.Visible;
            if (navAllapotOszlop != null)
                navAllapotOszlop.Visibility = szamlaNezet ? Visibility.Visible : Visibility.Collapsed;
            if (uresListaText != null)
                uresListaText.Text = nyugtaNezet ? "Még nincs rögzített nyugta."
                    : szamlaNezet ? "Még nincs rögzített számla."
                    : "Még nincs rögzített nyugta vagy számla.";
            // Rows built fresh from the database do not know about running operations; rows still
            // reserved in _navMuveletiFoglalasok are marked in progress again so their send button
            // stays disabled after the reload.
            if (szamlaNezet)
                foreach (var fejlec in lista)
                    if (_navMuveletiFoglalasok.Foglalt(_adatbazis, fejlec.Azonosito))
                        fejlec.NavTesztBekuldesFolyamatban = true;
            if (szamlaNezet)
                lista = NavKimenoListaEgyesito.Egyesit(_adatbazis, lista, _navKimenoAdatok, NavKimenoCegAdoszam);
            FrissitNavKimenoVezerlest();

            // The filter is set on the default view of the new list;
            // FrissitBizonylatSzuresKijelzeset then selects the first visible row if none is
            // selected.
            bizonylatListaGrid.ItemsSource = lista;
            CollectionViewSource.GetDefaultView(lista).Filter = BizonylatMegfelelSzuresnek;
            FrissitBizonylatSzuresKijelzeset();
        }

        /// <summary>
        /// The same DataSet and the same view key (ordinal comparison) mean a preserving refresh;
        /// anything else is a full Betolt.
        /// </summary>
        internal void FrissitAdatbazistKivalasztasMegorzesevel(DataSet adatbazis, string tipusSzuroKulcs)
        {
            if (ReferenceEquals(_adatbazis, adatbazis)
                && string.Equals(_tipusSzuroKulcs, tipusSzuroKulcs, StringComparison.Ordinal))
            {
                FrissitAktualisListatKivalasztasMegorzesevel();
                return;
            }

            Betolt(adatbazis, tipusSzuroKulcs);
        }

        /// <summary>
        /// Reloads the current list while keeping the selected row, sort order, an open outgoing
        /// panel and its highlighted item. Nothing happens before a database is loaded.
        /// </summary>
        internal void FrissitAktualisListatKivalasztasMegorzesevel()
        {
            if (_adatbazis == null)
                return;

            var kivalasztott = bizonylatListaGrid.SelectedItem as BizonylatListaElem;
            string kulcs = kivalasztott?.NezetKulcs;
            // Captured before Betolt, because the reload's selection change collapses the outgoing
            // panel.
            bool korrekcioReszletMutato = navKimenoReszletPanel.Visibility == Visibility.Visible;
            int? tetelSorszam = korrekcioReszletMutato ? navKimenoReszletPanel.KijeloltTetelSorszam : null;
            // Sort descriptions are copied from the old view; the new list gets a new default view
            // without them.
            var rendezesLeirok = CollectionViewSource.GetDefaultView(bizonylatListaGrid.ItemsSource)?
                .SortDescriptions.ToArray();

            Betolt(_adatbazis, _tipusSzuroKulcs);

            var lista = bizonylatListaGrid.ItemsSource as IEnumerable<BizonylatListaElem>;
            if (rendezesLeirok?.Length > 0)
            {
                var view = CollectionViewSource.GetDefaultView(lista);
                // DeferRefresh applies all sort descriptions with one re-sort instead of one per
                // added description.
                using (view.DeferRefresh())
                    foreach (var leiro in rendezesLeirok)
                        view.SortDescriptions.Add(leiro);
            }

            // The primary match is the same NezetKulcs. If none is found, a local row falls back
            // to the same type and id; outgoing-only rows have no fallback.
            var megorzott = lista?.FirstOrDefault(e => e.NezetKulcs == kulcs)
                ?? (kivalasztott is { CsakNav: false }
                    ? lista?.FirstOrDefault(e => !e.CsakNav && e.TipusKulcs == kivalasztott.TipusKulcs && e.Azonosito == kivalasztott.Azonosito)
                    : null);
            // A match hidden by the current filter is not selected, so the grid keeps whatever
            // selection Betolt made.
            if (megorzott != null && bizonylatListaGrid.Items.Contains(megorzott))
            {
                bizonylatListaGrid.SelectedItem = megorzott;
                if (korrekcioReszletMutato && megorzott.NavKimenoAdat != null)
                {
                    // The panel is reopened explicitly because selecting the row only reopens it
                    // for outgoing-only rows; the highlighted item is restored afterwards, and
                    // null is passed on unchanged.
                    MutatNavKimenoReszletet(megorzott);
                    navKimenoReszletPanel.KijelolTetelt(tetelSorszam);
                }
            }
        }

        private void BizonylatListaGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FrissitKivalasztottBizonylatot();
        }

        /// <summary>
        /// Rebuilds the right-hand panel for the selected row; called on selection change and after
        /// most NAV updates. Outgoing-only rows go to the outgoing panel, and technically locked
        /// invoices lose every action button.
        /// </summary>
        private void FrissitKivalasztottBizonylatot()
        {
            navKimenoReszletPanel.Visibility = Visibility.Collapsed;
            navKimenoReszletPanel.DataContext = null;
            navKimenoAdatokGomb.Visibility = Visibility.Collapsed;
            reszletPanel.Visibility = Visibility.Visible;

            // With no selection everything is cleared and disabled.
            if (!(bizonylatListaGrid.SelectedItem is BizonylatListaElem elem))
            {
                reszletPanel.DataContext = null;
                bizonylatKedvezmenyOszlop.Visibility = Visibility.Collapsed;
                szamlakepGomb.Visibility = Visibility.Collapsed;
                szamlakepGomb.IsEnabled = false;
                nyugtakepGomb.Visibility = Visibility.Collapsed;
                navBekuldesGomb.Visibility = Visibility.Collapsed;
                navBekuldesGomb.IsEnabled = false;
                modositasGomb.IsEnabled = false;
                ervenytelenitesGomb.IsEnabled = false;
                return;
            }
            // Outgoing-only rows have no local document, so they get the outgoing panel and
            // nothing else.
            if (elem.CsakNav)
            {
                bizonylatKedvezmenyOszlop.Visibility = Visibility.Collapsed;
                MutatNavKimenoReszletet(elem);
                return;
            }

            navKimenoAdatokGomb.Visibility = elem.NavKimenoAdat != null ? Visibility.Visible : Visibility.Collapsed;
            var reszletek = BizonylatMegjelenitoKezelo.KeszitReszleteket(_adatbazis, elem);
            reszletPanel.DataContext = reszletek;
            // A missing discount counts as 0, so the column appears only when at least one item
            // has a discount above zero.
            bizonylatKedvezmenyOszlop.Visibility = reszletek.Tetelek.Any(t => (t.KedvezmenySzazalek ?? 0m) > 0m)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // While a technical NAV settlement lock is on, no action may start on the invoice; the
            // buttons are hidden and disabled, but the details stay visible.
            if (TechnikaiNavRendezesZarolt(elem))
            {
                navBekuldesGomb.Visibility = Visibility.Collapsed;
                navBekuldesGomb.IsEnabled = false;
                modositasGomb.Visibility = Visibility.Collapsed;
                modositasGomb.IsEnabled = false;
                ervenytelenitesGomb.Visibility = Visibility.Collapsed;
                ervenytelenitesGomb.IsEnabled = false;
                nyugtakepGomb.Visibility = Visibility.Collapsed;
                szamlakepGomb.Visibility = Visibility.Collapsed;
                szamlakepGomb.IsEnabled = false;
                return;
            }
            modositasGomb.Visibility = Visibility.Visible;
            ervenytelenitesGomb.Visibility = Visibility.Visible;
            // Correction documents cannot be corrected again; annulment also requires the document
            // not to be annulled already.
            bool korrekcioMegengedett = !elem.KorrekciosBizonylat;
            bool ervenytelenitheto = !elem.KorrekciosBizonylat && !elem.Ervenytelenitve;
            szamlakepGomb.Visibility = string.Equals(elem.TipusKulcs, "szamla", StringComparison.Ordinal)
                ? Visibility.Visible : Visibility.Collapsed;
            if (string.Equals(elem.TipusKulcs, "szamla", StringComparison.Ordinal))
            {
                // GombFelirat throws InvalidOperationException for an unknown category; the button
                // then shows a fixed label and stays disabled instead of failing the whole
                // refresh.
                try { szamlakepGomb.Content = SzamlaKimenetiUtKezelo.GombFelirat(elem.SzamlaKategoria); szamlakepGomb.IsEnabled = true; }
                catch (InvalidOperationException) { szamlakepGomb.Content = "Ismeretlen számlakategória"; szamlakepGomb.IsEnabled = false; }
            }
            nyugtakepGomb.Visibility = string.Equals(elem.TipusKulcs, "nyugta", StringComparison.Ordinal)
                ? Visibility.Visible : Visibility.Collapsed;
            nyugtakepGomb.IsEnabled = nyugtakepGomb.Visibility == Visibility.Visible;
            // Sending is offered when the latest transaction in the active environment is a
            // rejected, resendable one, or when the normalized state is "egyeztetendo".
            bool navAllapotMegerositheto = ElutasitottNavBekuldesUjrakuldheto(elem)
                || string.Equals(BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(elem.NavAllapot), "egyeztetendo", StringComparison.Ordinal);
            navBekuldesGomb.Visibility = string.Equals(elem.TipusKulcs, "szamla", StringComparison.Ordinal)
                && navAllapotMegerositheto ? Visibility.Visible : Visibility.Collapsed;
            // A row already being processed by an async NAV operation shows the button but keeps
            // it disabled.
            navBekuldesGomb.IsEnabled = navBekuldesGomb.Visibility == Visibility.Visible && !elem.NavTesztBekuldesFolyamatban;
            // The label wording depends on LeltarProgramValtozatKezelo.Felhasznaloi and on whether
            // this is a resend after rejection.
            navBekuldesGomb.Content = LeltarProgramValtozatKezelo.Felhasznaloi
                ? (ElutasitottNavBekuldesUjrakuldheto(elem) ? "Újraküldés az ÉLES NAV-ba" : "Beküldés az ÉLES NAV-ba")
                : (ElutasitottNavBekuldesUjrakuldheto(elem) ? "Újraküldés a TESZT NAV-ba" : "Beküldés a TESZT NAV-ba");
            modositasGomb.IsEnabled = korrekcioMegengedett;
            ervenytelenitesGomb.IsEnabled = ervenytelenitheto;
        }

        /// <summary>
        /// A lock is possible only on local invoices; outgoing-only rows, other types or no
        /// database give false. The invoice row is looked up in "szamlak", and a missing table or
        /// row passes null to Zarolt.
        /// </summary>
        private bool TechnikaiNavRendezesZarolt(BizonylatListaElem fejlec)
        {
            if (_adatbazis == null || fejlec == null || fejlec.CsakNav
                || !string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal))
                return false;
            return TechnikaiNavRendezesZarKezelo.Zarolt(_adatbazis.Tables["szamlak"]?.Rows.Find(fejlec.Azonosito));
        }

        private bool TechnikaiNavRendezesZaroltKivalasztottSzamlan()
            => bizonylatListaGrid.SelectedItem is BizonylatListaElem elem && TechnikaiNavRendezesZarolt(elem);

        /// <summary>
        /// Asks the hosting MainWindow, if there is one, to refresh its lock warning after a lock
        /// was released.
        /// </summary>
        private void FrissitGlobalisTechnikaiNavZarFigyelmeztetest()
        {
            (Window.GetWindow(this) as MainWindow)?.FrissitTechnikaiNavZarFigyelmeztetest();
        }

        /// <summary>
        /// Selects the local document with this id, clearing the filter text if the filter hides
        /// it. Clearing the text raises TextChanged, which refilters before the selection is set.
        /// </summary>
        public void KivalasztBizonylat(int azonosito)
        {
            if (!(bizonylatListaGrid.ItemsSource is IEnumerable<BizonylatListaElem> sorok))
                return;

            var keresett = sorok.FirstOrDefault(b => !b.CsakNav && b.Azonosito == azonosito);
            if (keresett == null)
                return;
            if (!CollectionViewSource.GetDefaultView(sorok).Contains(keresett))
                bizonylatSzuroText.Clear();

            bizonylatListaGrid.SelectedItem = keresett;
            bizonylatListaGrid.ScrollIntoView(keresett);
            FrissitKivalasztottBizonylatot();
        }

        /// <summary>
        /// Entry point for a technical annulment by invoice number. The printed category must be a
        /// known one and the number must be non-blank after trimming; exactly one local invoice
        /// must match, compared after trimming and ignoring case. Validation problems are shown in
        /// message boxes rather than thrown, except for a null DataSet.
        /// </summary>
        internal async Task TechnikaiNavErvenytelenitesSzamlaszamAlapjanAsync(DataSet adatbazis, string szamlaszam, string nyomtatottSzamlaKategoria)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));
            string keresettSzamlaszam = (szamlaszam ?? string.Empty).Trim();
            if (!TechnikaiErvenytelenitesSzabaly.IsmertKategoria(nyomtatottSzamlaKategoria))
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A ténylegesen nyomtatott / átadott számlaformátum megadása kötelező.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(keresettSzamlaszam))
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A számlaszám megadása kötelező.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Adopts the given DataSet as active without reloading the grid, so the continuations
            // below compare against it.
            _adatbazis = adatbazis;
            // Matching runs on a newly built invoice list, so the match is a separate object from
            // the grid row; grid rows are updated through KeresSzamlaListaElemet.
            var talalatok = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(adatbazis, "szamla")
                .Where(elem => string.Equals((elem.BizonylatszamFelirat ?? string.Empty).Trim(), keresettSzamlaszam, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (talalatok.Count == 0)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A megadott számlaszám nem található a helyi adatbázisban:\r\n\r\n" + keresettSzamlaszam,
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (talalatok.Count != 1)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A megadott számlaszámhoz nem egyértelmű helyi találat tartozik. Technikai érvénytelenítés nem indult.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            await TechnikaiNavRendezesAsync(talalatok[0], nyomtatottSzamlaKategoria);
        }

        /// <summary>
        /// Technical annulment flow for one local invoice: check the preconditions and the latest
        /// transaction, reserve a slot, fetch the live NAV extract, compare invoice number,
        /// transaction id and categories, confirm, then submit ANNUL with every step persisted.
        /// Whatever happens, the finally block releases the reservation, refreshes the list and
        /// re-signals the scheduler.
        /// </summary>
        private async Task TechnikaiNavRendezesAsync(BizonylatListaElem fejlec, string nyomtatottSzamlaKategoria)
        {
            if (fejlec == null || fejlec.CsakNav || _adatbazis == null
                || !string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal))
                return;
            // Captured once; every later write and UI update is guarded by comparing _adatbazis
            // with this reference.
            var adatbazis = _adatbazis;
            if (fejlec.KorrekciosBizonylat || fejlec.Ervenytelenitve)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A megadott számlát a LELTÁR ebben a technikai rendezési ágban nem engedi érvényteleníteni: korrekciós vagy már érvénytelenített bizonylat.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
            string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
            string kornyezetFelirat = kornyezet == NavKornyezet.Eles ? "ÉLES" : "TESZT";
            var legutobbi = NavTranzakcioKezelo.LegutobbiSzamlahozKornyezetben(adatbazis, fejlec.Azonosito, kornyezetKod);
            // If the latest transaction already allows a resend after a technical annulment, the
            // annulment is finished, and the flow switches to restoring the local category.
            if (NavTranzakcioKezelo.TechnikaiErvenytelenitesUtanUjrakuldesEngedelyezett(legutobbi))
            {
                HelyiSzamlaKategoriaHelyreallitasaTechnikaiAnnulUtan(adatbazis, fejlec, nyomtatottSzamlaKategoria, kornyezetFelirat, legutobbi);
                return;
            }
            // Annulment needs a concluded CREATE as the latest transaction in this environment: a
            // missing row, another operation, or a normalized state other than "done" stops here.
            if (legutobbi == null
                || !string.Equals(NavTranzakcioKezelo.SzovegErtek(legutobbi, "muvelet"), "CREATE", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(NavTranzakcioKezelo.SzovegErtek(legutobbi, "allapot")), "done", StringComparison.Ordinal))
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A technikai érvénytelenítés nem indítható: nincs egyértelmű, lezárt CREATE adatszolgáltatás ebben a NAV-környezetben.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string bizonylatszam = fejlec.BizonylatszamFelirat;
            string elokeszitettRequestId = "";
            // Both the global cap and the per-invoice reservation must succeed; the reservation
            // comes second so it is only taken when a slot is free.
            if (SzabadNavMuveletiHelyek(AktivNavMuveletekSzama(adatbazis)) == 0
                || !_navMuveletiFoglalasok.MegprobalLefoglalni(adatbazis, fejlec.Azonosito))
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "Már folyamatban van NAV-művelet ehhez a számlához, vagy minden párhuzamos hely foglalt. Próbáld újra a folyamat befejezése után.",
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Marks the newly built element; the grid row is refreshed separately.
            fejlec.NavTesztBekuldesFolyamatban = true;
            fejlec.NavTesztAllapot = "ELLENŐRZÉS";
            FrissitNavTesztSort();
            try
            {
                // The default cancellation token means the query cannot be cancelled from here.
                // After the await, a switched database ends the method, while finally still
                // releases the reservation.
                var kivonat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(bizonylatszam, kornyezet, default);
                if (!ReferenceEquals(_adatbazis, adatbazis))
                    return;
                string navKategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(kivonat.SzamlaKategoria);
                string navKategoriaFelirat = navKategoria.Length == 0 ? "ISMERETLEN" : navKategoria;
                string helyiKategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(fejlec.SzamlaKategoria);
                if (helyiKategoria.Length == 0)
                    helyiKategoria = "ISMERETLEN";
                string nyomtatottKategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(nyomtatottSzamlaKategoria);
                string nyomtatottFelirat = TechnikaiErvenytelenitesSzabaly.NyomtatottKategoriaFelirat(nyomtatottSzamlaKategoria);
                string helyiTransactionId = NavTranzakcioKezelo.SzovegErtek(legutobbi, "transaction_id").Trim();
                bool szamlaszamEgyezik = string.Equals(kivonat.Bizonylatszam, bizonylatszam, StringComparison.Ordinal);
                // A blank local transaction id never counts as a match, so a row without one
                // always stops at the next check.
                bool transactionIdEgyezik = !string.IsNullOrWhiteSpace(helyiTransactionId)
                    && string.Equals(kivonat.TransactionId, helyiTransactionId, StringComparison.Ordinal);
                bool navKategoriaIsmert = navKategoria.Length > 0;
                bool nyomtatottKategoriaIsmert = nyomtatottKategoria.Length > 0;
                string kategoriak = "NAV-nál tárolt kategória: " + navKategoriaFelirat
                    + "\r\nLELTÁR-ban tárolt kategória: " + helyiKategoria
                    + "\r\nTénylegesen nyomtatott / átadott számla: " + nyomtatottFelirat;
                // Any one of the four checks failing stops the flow with a detailed warning;
                // nothing has been sent or stored at this point.
                if (!szamlaszamEgyezik || !transactionIdEgyezik || !navKategoriaIsmert || !nyomtatottKategoriaIsmert)
                {
                    HangtalanMessageBox.Show(Window.GetWindow(this),
                        "A három adat közül valamelyik nem ellenőrizhető biztonságosan, ezért technikai érvénytelenítés nem indult.\r\n\r\nSzámlaszám: " + bizonylatszam
                        + "\r\nNAV környezet: " + kornyezetFelirat + "\r\n" + kategoriak
                        + "\r\n\r\nHelyi CREATE transactionId: " + (helyiTransactionId.Length == 0 ? "HIÁNYZIK" : helyiTransactionId)
                        + "\r\nNAV transactionId: " + (string.IsNullOrWhiteSpace(kivonat.TransactionId) ? "HIÁNYZIK" : kivonat.TransactionId)
                        + "\r\n\r\nTechnikai érvénytelenítés NEM indult.",
                        "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Annulment proceeds only when the live NAV category differs from what was
                // actually printed; equal categories mean there is no data error for this flow to
                // settle.
                if (!TechnikaiErvenytelenitesSzabaly.NavEsNyomtatottKategoriaElter(navKategoria, nyomtatottKategoria))
                {
                    HangtalanMessageBox.Show(Window.GetWindow(this),
                        "A NAV-nál tárolt számlaformátum megegyezik azzal, amit a felhasználó ténylegesen kinyomtatott / átadott. Ebben a számlaformátum-hibát rendező ágban ezért nincs igazolt NAV-adathiba.\r\n\r\nSzámlaszám: " + bizonylatszam
                        + "\r\nNAV környezet: " + kornyezetFelirat + "\r\n" + kategoriak
                        + "\r\n\r\nTechnikai érvénytelenítés NEM indult.",
                        "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The dialog defaults to No, so only an explicit Yes continues.
                if (HangtalanMessageBox.Show(Window.GetWindow(this),
                        "A NAV élő adata és a felhasználó által megadott tényleges nyomat számlaformátuma eltér.\r\n\r\nSzámlaszám: " + bizonylatszam
                        + "\r\nNAV környezet: " + kornyezetFelirat + "\r\n" + kategoriak
                        + "\r\n\r\nAz élő NAV transactionId megegyezik a helyi lezárt CREATE tranzakció transactionId-jével: " + helyiTransactionId
                        + ".\r\n\r\nA következő művelet NEM módosítja és NEM sztornózza a számlát. A NAV-adatszolgáltatást küldi technikai érvénytelenítésre (ANNUL / ERRATIC_DATA).\r\n\r\nA NAV Online Számla felületén ezt utána jóvá kell hagyni.\r\n\r\nBiztosan indítod a technikai érvénytelenítést?",
                        "Technikai érvénytelenítés", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                // The callbacks run on the UI thread through Dispatcher.Invoke. Preparation,
                // request archiving and the manage response throw when the database changed, so
                // the submit does not continue against another database; status updates are simply
                // skipped in that case.
                var eredmeny = await NavTesztBekuldo.BekuldTechnikaiErvenytelenitestAsync(bizonylatszam,
                    "A NAV-adatszolgáltatás adattartalma hibás; a technikai érvénytelenítés a hibás adatszolgáltatás rendezésére szolgál.",
                    kornyezet, elokeszites =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A technikai érvénytelenítés közben másik adatbázis lett aktív.");
                            // Stores the prepared ANNUL transaction and locks the invoice before
                            // anything is sent; the request id is kept so the catch blocks know
                            // whether a local row exists.
                            RogzitTechnikaiErvenytelenitesElokeszitestAtomikusan(adatbazis, fejlec.Azonosito, elokeszites);
                            elokeszitettRequestId = elokeszites.RequestId;
                        });
                    }, statusz =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                return;
                            var frissitendo = KeresSzamlaListaElemet(adatbazis, fejlec.Azonosito);
                            // A "BEKÜLDVE" status with a request id completes the prepared row
                            // with its transaction id; later statuses update the row found by
                            // transaction id.
                            if (string.Equals(statusz.Allapot, "BEKÜLDVE", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(statusz.RequestId))
                                VeglegesitElokeszitettNavBekuldestAtomikusan(adatbazis, frissitendo, fejlec.Azonosito, statusz);
                            else
                                MentMeglevoNavStatusztAtomikusan(adatbazis, fejlec.Azonosito, statusz, frissitendo);
                            FrissitNavTesztSort();
                        });
                    }, 1, default, keres =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A technikai érvénytelenítés közben másik adatbázis lett aktív.");
                            RogzitNavBekuldesKerestAtomikusan(adatbazis, keres);
                        });
                    }, valasz =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A technikai érvénytelenítés közben másik adatbázis lett aktív.");
                            RogzitNavManageValasztAtomikusan(adatbazis, valasz);
                        });
                    });
                // Shows the result only if the database did not change during the await; the grid
                // row gets the final transaction id and display state.
                if (ReferenceEquals(_adatbazis, adatbazis))
                {
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, fejlec.Azonosito);
                    if (frissitendo != null)
                    {
                        frissitendo.NavTesztTransactionId = eredmeny.TransactionId;
                        frissitendo.NavTesztAllapot = KijelzettNavAllapot(eredmeny.Allapot, eredmeny.ValidaciosUzenetek);
                    }
                    HangtalanMessageBox.Show(Window.GetWindow(this),
                        "A technikai érvénytelenítés eljutott a NAV-hoz.\r\n\r\nTransactionId: " + eredmeny.TransactionId
                        + "\r\nÁllapot: " + eredmeny.Allapot
                        + "\r\n\r\nA NAV Online Számla felületén hagyd jóvá a technikai érvénytelenítést. A LELTÁR követi a tranzakciót; VERIFICATION_DONE után lehet a helyes adatszolgáltatás újraküldését külön rendezni.",
                        "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (NavTesztBekuldesElutasitvaException hiba)
            {
                // A rejection is written to the database only if preparation created a local row;
                // without a request id there is nothing to mark.
                if (ReferenceEquals(_adatbazis, adatbazis) && !string.IsNullOrWhiteSpace(elokeszitettRequestId))
                {
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, fejlec.Azonosito);
                    MentElutasitottNavBekuldestAtomikusan(adatbazis, fejlec.Azonosito, elokeszitettRequestId, hiba.Message, hiba.ValaszXml, frissitendo);
                }
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A technikai érvénytelenítést a NAV elutasította:\r\n\r\n" + hiba.Message,
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception hiba)
            {
                // With a local row, a known transaction id records a technical error; otherwise
                // the submission is marked uncertain. Failures while recording are swallowed so
                // the error message below is still shown.
                if (ReferenceEquals(_adatbazis, adatbazis) && !string.IsNullOrWhiteSpace(elokeszitettRequestId))
                {
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, fejlec.Azonosito);
                    var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, elokeszitettRequestId);
                    try
                    {
                        if (navTranzakcio != null && !string.IsNullOrWhiteSpace(NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "transaction_id")))
                            MentNavTechnikaiHibatAtomikusan(adatbazis, fejlec.Azonosito, NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "transaction_id"), hiba.Message, frissitendo);
                        else
                            MentBefejezetlenNavHibatAtomikusan(adatbazis, fejlec.Azonosito, elokeszitettRequestId, hiba.Message, frissitendo);
                    }
                    catch
                    {
                    }
                }
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A technikai érvénytelenítés nem fejeződött be biztonságosan:\r\n\r\n" + hiba.Message,
                    "Technikai érvénytelenítés", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The reservation is released even when the database changed, since it is keyed by
                // the captured DataSet; the list refresh and the scheduler restart happen only
                // while it is still active.
                _navMuveletiFoglalasok.Felszabadit(adatbazis, fejlec.Azonosito);
                if (ReferenceEquals(_adatbazis, adatbazis))
                {
                    if (KeresSzamlaListaElemet(adatbazis, fejlec.Azonosito) is BizonylatListaElem itemVege)
                        itemVege.NavTesztBekuldesFolyamatban = false;
                    FrissitAktualisListatKivalasztasMegorzesevel();
                    FolytatFuggobenLevoNavTranzakciokat(adatbazis);
                }
            }
        }

        /// <summary>
        /// Runs after an approved technical annulment. If the local and printed categories already
        /// agree, it only lifts the lock; otherwise, after confirmation, it rewrites the local
        /// category to the printed one and lifts the lock. A missing table or invoice throws before
        /// any change.
        /// </summary>
        private void HelyiSzamlaKategoriaHelyreallitasaTechnikaiAnnulUtan(DataSet adatbazis, BizonylatListaElem fejlec,
            string nyomtatottSzamlaKategoria, string kornyezetFelirat, DataRow annulSor)
        {
            if (fejlec?.CsakNav == true)
                return;
            var szamla = (adatbazis.Tables["szamlak"] ?? throw new InvalidOperationException("A számlák táblája hiányzik.")).Rows.Find(fejlec.Azonosito)
                ?? throw new InvalidOperationException("A számla nem található.");
            string helyiKategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(fejlec.SzamlaKategoria);
            string nyomtatottKategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(nyomtatottSzamlaKategoria);
            string nyomtatottFelirat = TechnikaiErvenytelenitesSzabaly.NyomtatottKategoriaFelirat(nyomtatottSzamlaKategoria);
            string annulTransactionId = NavTranzakcioKezelo.SzovegErtek(annulSor, "transaction_id").Trim();
            // Both categories must normalize to known values; otherwise no data is touched.
            if (helyiKategoria.Length == 0 || nyomtatottKategoria.Length == 0)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A helyi vagy a ténylegesen nyomtatott számlakategória nem ellenőrizhető biztonságosan. Helyi adat nem változott.",
                    "Technikai rendezés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Restoration is not needed, so only the lock is lifted and saved. On failure the row
            // snapshot is restored and the exception rethrown to the caller.
            if (!TechnikaiSzamlaKategoriaHelyreallitasKezelo.Szukseges(helyiKategoria, nyomtatottKategoria))
            {
                var zarAllapot = DataRowAllapotKezelo.Rogzit(szamla);
                try
                {
                    TechnikaiNavRendezesZarKezelo.Felold(szamla);
                    SqliteAdatbazisService.MentSzamlaKimenetiAllapototAtomikusan(adatbazis);
                    FrissitAktualisListatKivalasztasMegorzesevel();
                    FrissitGlobalisTechnikaiNavZarFigyelmeztetest();
                }
                catch
                {
                    DataRowAllapotKezelo.Visszaallit(zarAllapot);
                    throw;
                }
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A jóváhagyott technikai érvénytelenítés megvan, és a LELTÁR-ban tárolt kategória már megegyezik a tényleges nyomattal.\r\n\r\nSzámlaszám: " + fejlec.BizonylatszamFelirat
                    + "\r\nNAV környezet: " + kornyezetFelirat
                    + "\r\nANNUL transactionId: " + annulTransactionId
                    + "\r\nLELTÁR kategória: " + helyiKategoria
                    + "\r\nTényleges nyomat: " + nyomtatottFelirat
                    + "\r\n\r\nHelyi kategória-helyreállítás nem szükséges. A számla EGYEZTETENDŐ állapotból a NAV-beküldés gombbal küldhető újra.",
                    "Technikai rendezés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Defaults to No; declining leaves both the category and the lock unchanged.
            if (HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A NAV technikai érvénytelenítés VERIFICATION_DONE állapotú.\r\n\r\nSzámlaszám: " + fejlec.BizonylatszamFelirat
                    + "\r\nNAV környezet: " + kornyezetFelirat
                    + "\r\nANNUL transactionId: " + annulTransactionId
                    + "\r\nLELTÁR-ban tárolt kategória: " + helyiKategoria
                    + "\r\nTénylegesen nyomtatott / átadott számla: " + nyomtatottFelirat
                    + "\r\n\r\nA következő művelet KIZÁRÓLAG a LELTÁR helyi számlakategória-metaadatát állítja a tényleges nyomathoz. A számlaszámot, tételeket, árakat, ÁFÁ-t, vevőt és összegeket nem módosítja.\r\n\r\nHelyreállítod a helyi kategóriát erre: " + nyomtatottKategoria + "?",
                    "Technikai rendezés – helyi kategória", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // One snapshot covers both the category change and the unlock, so a failed save undoes
            // both together.
            var szamlaAllapot = DataRowAllapotKezelo.Rogzit(szamla);
            try
            {
                TechnikaiSzamlaKategoriaHelyreallitasKezelo.Helyreallit(szamla, nyomtatottKategoria);
                TechnikaiNavRendezesZarKezelo.Felold(szamla);
                SqliteAdatbazisService.MentSzamlaKimenetiAllapototAtomikusan(adatbazis);
                // The in-memory element is updated only after a successful save.
                fejlec.SzamlaKategoria = nyomtatottKategoria;
                FrissitAktualisListatKivalasztasMegorzesevel();
                FrissitGlobalisTechnikaiNavZarFigyelmeztetest();
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A helyi számlakategória helyreállítása megtörtént.\r\n\r\nSzámlaszám: " + fejlec.BizonylatszamFelirat
                    + "\r\nÚj helyi kategória: " + nyomtatottKategoria
                    + "\r\n\r\nA számla továbbra is EGYEZTETENDŐ. Most már a számlanézet NAV-beküldés gombjával indítható a helyes " + nyomtatottKategoria + " CREATE adatszolgáltatás.",
                    "Technikai rendezés", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception hiba)
            {
                // Restores the invoice row to its state before the category and lock changes and
                // reports the error instead of rethrowing.
                DataRowAllapotKezelo.Visszaallit(szamlaAllapot);
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A helyi számlakategória helyreállítása nem sikerült. Semmilyen helyi módosítást nem tekintünk véglegesnek.\r\n\r\n" + hiba.Message,
                    "Technikai rendezés", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True when the latest transaction of this invoice in the currently active environment is
        /// a rejected submission that may be resent; the active environment is loaded again on
        /// every call.
        /// </summary>
        private bool ElutasitottNavBekuldesUjrakuldheto(BizonylatListaElem fejlec)
            => fejlec != null && NavTranzakcioKezelo.ElutasitottBekuldesUjrakuldheto(
                NavTranzakcioKezelo.LegutobbiSzamlahozKornyezetben(_adatbazis, fejlec.Azonosito, NavAdatszolgaltatasiBeallitasTarolo.Kod(NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet())));

        /// <summary>
        /// Queues a NAV submission for the selected local invoice after checks and confirmation.
        /// The actual sending is left to the scheduler, which is signalled at the end; only a
        /// waiting transaction row is written here.
        /// </summary>
        private void NavBekuldes_Click(object sender, RoutedEventArgs e)
        {
            if (!(bizonylatListaGrid.SelectedItem is BizonylatListaElem fejlec)
                || fejlec.CsakNav
                || !string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal)
                || _adatbazis == null)
            {
                return;
            }
            var adatbazis = _adatbazis;
            if (TechnikaiNavRendezesZarolt(fejlec))
            {
                return;
            }
            string navAllapot = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(fejlec.NavAllapot);
            if (!ElutasitottNavBekuldesUjrakuldheto(fejlec)
                && !string.Equals(navAllapot, "egyeztetendo", StringComparison.Ordinal))
            {
                return;
            }
            var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
            string ciloldal = kornyezet == NavKornyezet.Eles ? "ÉLES NAV-rendszerbe" : "TESZT NAV-rendszerbe";
            string bizonylatszam = fejlec.BizonylatszamFelirat;

            // The tables and the invoice row are required; a missing one throws out of the click
            // handler.
            var szamlak = _adatbazis.Tables["szamlak"] ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
            var szamlalok = _adatbazis.Tables["id_szamlalok"] ?? throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
            var szamla = szamlak.Rows.Find(fejlec.Azonosito) ?? throw new InvalidOperationException("A kiválasztott számla nem található.");
            string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
            var legutobbi = NavTranzakcioKezelo.LegutobbiSzamlahozKornyezetben(_adatbazis, fejlec.Azonosito, kornyezetKod);
            bool technikaiUtanUjrakuldheto = NavTranzakcioKezelo.TechnikaiErvenytelenitesUtanUjrakuldesEngedelyezett(legutobbi);
            // Any latest transaction blocks a new submission unless it is a historical
            // reconciliation row, a resendable rejection, or an approved technical annulment.
            if (legutobbi != null && !NavTranzakcioKezelo.TortenetiEgyeztetendoSor(legutobbi)
                && !NavTranzakcioKezelo.ElutasitottBekuldesUjrakuldheto(legutobbi)
                && !technikaiUtanUjrakuldheto)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "Ehhez a számlához már van folyamatban lévő vagy lezárt NAV-tranzakció. Új beküldés nem indult.",
                    "NAV beküldés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string kategoria = TechnikaiErvenytelenitesSzabaly.NormalizalIsmertKategoriat(fejlec.SzamlaKategoria);
            if (technikaiUtanUjrakuldheto)
            {
                // A resend after annulment is validated against the category and the invoice's
                // "fizetesi_mod" value; a non-blank message stops it without changes.
                string ellenorzesiHiba = TechnikaiErvenytelenitesSzabaly.UjrakuldesEllenorzesiHiba(kategoria, NavTranzakcioKezelo.SzovegErtek(szamla, "fizetesi_mod"));
                if (!string.IsNullOrWhiteSpace(ellenorzesiHiba))
                {
                    HangtalanMessageBox.Show(Window.GetWindow(this),
                        ellenorzesiHiba + " A helyi számla nem változott meg; automatikus beküldés NEM indult.",
                        "NAV beküldés", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            string uzenet = technikaiUtanUjrakuldheto
                ? "A technikai NAV-érvénytelenítés jóváhagyása megtörtént.\r\n\r\nBeküldöd most ugyanazt a helyi " + kategoria + " számlát helyes " + kategoria + " CREATE adatszolgáltatásként a " + ciloldal + "?"
                : NavTranzakcioKezelo.ElutasitottBekuldesUjrakuldheto(legutobbi)
                    ? "A(z) " + bizonylatszam + " számla adatszolgáltatását a NAV elutasította.\r\n\r\nÚjraküldöd a javított adatszolgáltatást ugyanazzal a számlaszámmal a " + ciloldal + "?"
                    : "A(z) " + bizonylatszam + " számlát a NAV-ellenőrzés nem tudta DONE állapotban igazolni.\r\n\r\nBeküldöd most a " + ciloldal + "?";
            if (HangtalanMessageBox.Show(Window.GetWindow(this), uzenet, "NAV beküldés", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Everything is checked again after the modal confirmation: the same database, no
            // reservation, no lock, a still-allowed state (now read from the row's "nav_allapot"),
            // and the very same latest transaction row by reference. Any change stops the
            // submission.
            if (!ReferenceEquals(_adatbazis, adatbazis)
                || _navMuveletiFoglalasok.Foglalt(adatbazis, fejlec.Azonosito)
                || TechnikaiNavRendezesZarKezelo.Zarolt(szamla)
                || (!ElutasitottNavBekuldesUjrakuldheto(fejlec)
                    && !string.Equals(BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(NavTranzakcioKezelo.SzovegErtek(szamla, "nav_allapot")), "egyeztetendo", StringComparison.Ordinal))
                || !ReferenceEquals(legutobbi, NavTranzakcioKezelo.LegutobbiSzamlahozKornyezetben(adatbazis, fejlec.Azonosito, kornyezetKod)))
            {
                HangtalanMessageBox.Show(Window.GetWindow(this), "A számla NAV-állapota a megerősítés közben megváltozott. Új beküldés nem indult.", "NAV beküldés", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both the id counter state for "nav_tranzakcio_id" and the invoice row are captured,
            // so a failed save can undo the new row, the counter advance and the state change.
            var szamlalokNavAllapot = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "nav_tranzakcio_id");
            var szamlaAllapot = DataRowAllapotKezelo.Rogzit(szamla);
            DataRow navTranzakcio = null;
            try
            {
                // The operation is derived from the invoice's correction type by NavMuvelet, with
                // the current local time and the environment code.
                navTranzakcio = NavTranzakcioKezelo.HozzaadVarakozoBekuldest(_adatbazis, fejlec.Azonosito, NavMuvelet(szamla), DateTime.Now, kornyezetKod);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "varakozik");
                SqliteAdatbazisService.MentUjNavTranzakciotAtomikusan(_adatbazis);
                fejlec.NavAllapot = "varakozik";
                fejlec.NavTesztAllapot = "VÁRAKOZIK";
                FrissitNavTesztSort();
                // Signals the scheduler, which picks up the new waiting row if a slot and
                // credentials are available.
                FolytatFuggobenLevoNavTranzakciokat(_adatbazis);
            }
            catch (Exception hiba)
            {
                // A detached row was never added or was already removed, so only an attached row
                // is taken out again.
                if (navTranzakcio != null && navTranzakcio.RowState != DataRowState.Detached)
                    DataRowAllapotKezelo.EltavolitMuveletSor(navTranzakcio);
                DataRowAllapotKezelo.Visszaallit(szamlaAllapot);
                IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, szamlalokNavAllapot);
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A NAV-beküldés nem indítható:\r\n\r\n" + hiba.Message,
                    "NAV beküldés", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps the invoice's "korrekcio_tipus" to the NAV operation: "modositas" gives MODIFY,
        /// "ervenytelenites" gives STORNO, and a missing column, null row, DB null or any other
        /// value gives CREATE.
        /// </summary>
        private static string NavMuvelet(DataRow szamla)
        {
            return (szamla != null && szamla.Table?.Columns.Contains("korrekcio_tipus") == true && !szamla.IsNull("korrekcio_tipus")
                ? Convert.ToString(szamla["korrekcio_tipus"]) ?? "" : "") switch
            {
                "modositas" => "MODIFY",
                "ervenytelenites" => "STORNO",
                _ => "CREATE"
            };
        }

        private void Modositas_Click(object sender, RoutedEventArgs e)
        {
            MegnyitKorrekciot("modositas");
        }

        private void Ervenytelenites_Click(object sender, RoutedEventArgs e)
        {
            MegnyitKorrekciot("ervenytelenites");
        }

        /// <summary>
        /// Opens the correction dialog of the given type. It is refused for locked invoices,
        /// outgoing-only rows, correction documents, and annulment of an already annulled document.
        /// </summary>
        private void MegnyitKorrekciot(string tipus)
        {
            if (TechnikaiNavRendezesZaroltKivalasztottSzamlan())
            {
                return;
            }

            if (!(bizonylatListaGrid.SelectedItem is BizonylatListaElem elem)
                || elem.CsakNav
                || elem.KorrekciosBizonylat
                || (tipus == "ervenytelenites" && elem.Ervenytelenitve))
            {
                return;
            }

            var ablak = new BizonylatKorrekcioWindow(_adatbazis, elem, tipus)
            {
                Owner = Window.GetWindow(this)
            };

            // After a confirmed dialog the list is fully reloaded and the new document selected by
            // the id the dialog reports; for invoices the scheduler is then signalled.
            if (ablak.ShowDialog() == true)
            {
                int ujAzonosito = ablak.UjBizonylatId;
                Betolt(_adatbazis, _tipusSzuroKulcs);
                KivalasztBizonylat(ujAzonosito);
                if (string.Equals(elem.TipusKulcs, "szamla", StringComparison.Ordinal))
                    FolytatFuggobenLevoNavTranzakciokat(_adatbazis);
            }
        }

        /// <summary>
        /// Opens the search dialog and forwards its result: a chosen sale wins over a chosen intake
        /// id, and with neither nothing is raised.
        /// </summary>
        private void Kereses_Click(object sender, RoutedEventArgs e)
        {
            var ablak = new BizonylatKeresesWindow(_adatbazis)
            {
                Owner = Window.GetWindow(this)
            };

            if (ablak.ShowDialog() != true)
            {
                return;
            }

            if (ablak.KivalasztottEladas != null)
            {
                KeresesiEladasMegnyitasaKerve?.Invoke(ablak.KivalasztottEladas);
            }
            else if (ablak.KivalasztottBevetelezesId.HasValue)
            {
                KeresesiBevetelezesMegnyitasaKerve?.Invoke(ablak.KivalasztottBevetelezesId.Value);
            }
        }

        /// <summary>
        /// Opens the receipt view for any local row; the callback refreshes the detail panel when
        /// the viewer calls it.
        /// </summary>
        private void Nyugtakep_Click(object sender, RoutedEventArgs e)
        {
            if (!(bizonylatListaGrid.SelectedItem is BizonylatListaElem elem) || elem.CsakNav)
            {
                return;
            }

            NyugtaTervezetMegjelenitesKezelo.Megnyit(Window.GetWindow(this), _adatbazis, elem, FrissitKivalasztottBizonylatot);
        }

        /// <summary>
        /// Like the receipt view, but refused while the selected invoice is technically locked.
        /// </summary>
        private void Szamlakep_Click(object sender, RoutedEventArgs e)
        {
            if (TechnikaiNavRendezesZaroltKivalasztottSzamlan())
            {
                return;
            }

            if (!(bizonylatListaGrid.SelectedItem is BizonylatListaElem elem) || elem.CsakNav)
            {
                return;
            }

            SzamlaMegjelenitesKezelo.Megnyit(Window.GetWindow(this), _adatbazis, elem, FrissitKivalasztottBizonylatot);
        }

        /// <summary>Betöltés után az alkalmazás aktuális állapota alapján is folytatja a NAV-tranzakciókat.</summary>
        public void FolytatFuggobenLevoNavTranzakciokat(DataSet adatbazis)
        {
            // Does nothing without a DataSet or during dispatcher shutdown. Calls from other
            // threads are re-posted at ContextIdle, and the re-posted call runs only if the
            // DataSet is still the active one at that time.
            if (adatbazis == null || Dispatcher.HasShutdownStarted)
                return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => { if (ReferenceEquals(_adatbazis, adatbazis)) FolytatFuggobenLevoNavTranzakciokat(adatbazis); }));
                return;
            }
            // Adopts the DataSet as active before signalling, so the scheduler's validity check
            // accepts it.
            _adatbazis = adatbazis;
            _navUtemezesiJelzesek.Jelez(adatbazis);
        }

        /// <summary>
        /// One scheduler run, in three passes after a cleanup step: follow transactions that
        /// already have a transaction id, recover submissions that have a request id but an unknown
        /// outcome, then start waiting submissions. Each start needs credentials for the row's
        /// environment, a free slot and an invoice reservation; the async tasks are not awaited.
        /// </summary>
        private void FuttatFuggobenLevoNavTranzakciokat(DataSet adatbazis)
        {
            using (FejlesztoiIdomeres.Mer("NAV: ütemezés szinkron része"))
            {
                _adatbazis = adatbazis;
                // Historical-reconciliation waiting rows are revoked first; if that fails, no NAV
                // operation starts in this run.
                if (!VisszavonTortenetiEgyeztetesbolSzarmazoVarakozasokatAtomikusan(adatbazis))
                    return;

                foreach (var navTranzakcio in NavTranzakcioKezelo.FuggobenLevoTranzakciok(adatbazis))
                {
                    // With all slots taken, the first two passes break to the next pass, which
                    // stops at its own slot check.
                    if (SzabadNavMuveletiHelyek(AktivNavMuveletekSzama(adatbazis)) == 0)
                        break;
                    string transactionId = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "transaction_id");
                    var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kodbol(NavTranzakcioKezelo.Kornyezet(navTranzakcio));
                    int szamlaId = NavTranzakcioKezelo.EgeszErtek(navTranzakcio, "szamla_id");
                    // Rows without a transaction id, without credentials, or whose invoice is
                    // already reserved are skipped without side effects.
                    if (!string.IsNullOrWhiteSpace(transactionId) && _navHitelesitesElerheto(kornyezet) && _navMuveletiFoglalasok.MegprobalLefoglalni(adatbazis, szamlaId))
                    {
                        if (_navFolyamatIndito != null)
                            _navFolyamatIndito(adatbazis, navTranzakcio);
                        else
                            _ = KovetTaroltNavTranzakciotAsync(adatbazis, szamlaId, transactionId,
                                NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "muvelet"), kornyezet);
                    }
                }

                foreach (var befejezetlen in NavTranzakcioKezelo.BefejezetlenBekuldesek(adatbazis))
                {
                    if (SzabadNavMuveletiHelyek(AktivNavMuveletekSzama(adatbazis)) == 0)
                        break;
                    string requestId = NavTranzakcioKezelo.SzovegErtek(befejezetlen, "request_id");
                    var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kodbol(NavTranzakcioKezelo.Kornyezet(befejezetlen));
                    int szamlaId = NavTranzakcioKezelo.EgeszErtek(befejezetlen, "szamla_id");
                    // The recovery registry must also accept the request id, so a request already
                    // being recovered is not started twice.
                    if (!_navMuveletiFoglalasok.Foglalt(adatbazis, szamlaId) && _navHitelesitesElerheto(kornyezet) && _navHelyreallitasInditasok.MegprobalInditani(adatbazis, requestId))
                    {
                        // Reserves after the Foglalt check above; its return value is not needed
                        // because the invoice was just seen as unreserved.
                        _navMuveletiFoglalasok.MegprobalLefoglalni(adatbazis, szamlaId);
                        if (_navFolyamatIndito != null)
                            _navFolyamatIndito(adatbazis, befejezetlen);
                        else
                            _ = HelyreallitBefejezetlenNavBekuldestAsync(adatbazis, szamlaId, requestId,
                                NavTranzakcioKezelo.SzovegErtek(befejezetlen, "muvelet"), kornyezet);
                    }
                }

                foreach (var navTranzakcio in NavTranzakcioKezelo.VarakozoBekuldesek(adatbazis))
                {
                    // This pass returns rather than breaks, since it is the last one.
                    if (SzabadNavMuveletiHelyek(AktivNavMuveletekSzama(adatbazis)) == 0)
                        return;
                    int navTranzakcioId = NavTranzakcioKezelo.EgeszErtek(navTranzakcio, "nav_tranzakcio_id");
                    var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kodbol(NavTranzakcioKezelo.Kornyezet(navTranzakcio));
                    int szamlaId = NavTranzakcioKezelo.EgeszErtek(navTranzakcio, "szamla_id");
                    // A non-positive id cannot be found again by InditVarakozoNavBekuldestAsync,
                    // so such rows are skipped.
                    if (navTranzakcioId > 0
                        && _navHitelesitesElerheto(kornyezet)
                        && _navMuveletiFoglalasok.MegprobalLefoglalni(adatbazis, szamlaId))
                    {
                        if (_navFolyamatIndito != null)
                            _navFolyamatIndito(adatbazis, navTranzakcio);
                        else
                            _ = InditVarakozoNavBekuldestAsync(adatbazis, navTranzakcioId, szamlaId);
                    }
                }
            }
        }

        /// <summary>
        /// Default credential check: any exception while reading the stored data is traced and
        /// treated as having no credentials, so the scheduler skips that environment instead of
        /// throwing.
        /// </summary>
        private static bool VanMentettNavHitelesitesiAdat(NavKornyezet kornyezet)
        {
            try { return NavHitelesitesiAdatTarolo.VanMentettAdat(kornyezet); }
            catch (Exception hiba)
            {
                System.Diagnostics.Trace.TraceError("A NAV-hitelesítési beállítás elérhetősége nem ellenőrizhető: {0}", hiba);
                return false;
            }
        }

        /// <summary>
        /// Decides whether a finished operation should re-signal the scheduler. It returns true if
        /// the processed row is gone or no longer in the still-pending list; if the same row is
        /// still pending, it returns false so the same row is not restarted at once. Example: a
        /// waiting row that failed before preparation remains waiting, so the result is false.
        /// </summary>
        internal static bool FolytathatoNavUtemezes(DataRow feldolgozottSor, IEnumerable<DataRow> megFuggobenLevoSorok)
            => feldolgozottSor == null || !(megFuggobenLevoSorok ?? Enumerable.Empty<DataRow>()).Any(sor => ReferenceEquals(sor, feldolgozottSor));

        /// <summary>
        /// Revokes waiting submissions created from historical reconciliation, sets their invoices
        /// to "egyeztetendo", saves once and updates the grid rows. It returns false, after
        /// restoring every snapshot, when the invoice table is missing or anything fails.
        /// </summary>
        private bool VisszavonTortenetiEgyeztetesbolSzarmazoVarakozasokatAtomikusan(DataSet adatbazis)
        {
            var varakozok = NavTranzakcioKezelo.TortenetiEgyeztetesbolSzarmazoVarakozoBekuldesek(adatbazis);
            if (varakozok.Count == 0) return true;
            var szamlak = adatbazis?.Tables["szamlak"];
            if (szamlak == null)
            {
                System.Diagnostics.Trace.TraceError("A történeti eredetű NAV-várólista biztonsági visszavonása nem futott le: a számlák táblája hiányzik.");
                return false;
            }
            // Snapshots are taken before any change so the catch block can restore every touched
            // transaction and invoice row.
            var tranzakciokAllapota = varakozok.Select(DataRowAllapotKezelo.Rogzit).ToList();
            // Each invoice is snapshotted once even if several waiting rows point to it; missing
            // or deleted invoices are left out.
            var erintett = varakozok.Select(sor => szamlak.Rows.Find(NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id")))
                .Where(sor => sor != null && sor.RowState != DataRowState.Deleted)
                .Distinct().ToList();
            var szamlakAllapota = erintett.Select(DataRowAllapotKezelo.Rogzit).ToList();
            try
            {
                // One timestamp is shared by all revocations in this batch.
                var visszavonasIdeje = DateTime.Now;
                foreach (var varakozo in varakozok)
                    NavTranzakcioKezelo.VisszavonTortenetiVarakozoBekuldest(varakozo,
                        "Biztonsági javítás: a történeti NAV-egyeztetésből tévesen létrehozott, még el nem indított beküldés visszavonva; a számla egyeztetendő, automatikus beküldés nem indul.",
                        visszavonasIdeje);
                foreach (var szamla in erintett)
                    BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "egyeztetendo");
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                foreach (var szamla in erintett)
                {
                    // Reads the invoice row's own "szamla_id" to find the grid element.
                    int szamlaId = NavTranzakcioKezelo.EgeszErtek(szamla, "szamla_id");
                    if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem elem)
                    {
                        elem.NavAllapot = "egyeztetendo";
                        elem.NavTesztAllapot = "EGYEZTETENDŐ";
                        elem.NavTesztTransactionId = "";
                        elem.NavTesztBekuldesFolyamatban = false;
                        elem.NavTesztBekuldesBizonytalan = false;
                    }
                }
                FrissitNavTesztSort();
                return true;
            }
            catch (Exception hiba)
            {
                foreach (var pillanatkep in tranzakciokAllapota) DataRowAllapotKezelo.Visszaallit(pillanatkep);
                foreach (var pillanatkep in szamlakAllapota) DataRowAllapotKezelo.Visszaallit(pillanatkep);
                System.Diagnostics.Trace.TraceError("A történeti eredetű NAV-várólista biztonsági visszavonása nem sikerült; automatikus NAV-művelet nem indul: {0}", hiba);
                return false;
            }
        }

        /// <summary>
        /// Free slots = cap minus active, with a negative active count treated as 0 and the result
        /// clamped at 0. Examples with a cap of 3: active 1 gives 2, active 5 gives 0, active -2
        /// gives 3.
        /// </summary>
        internal static int SzabadNavMuveletiHelyek(int aktivMuveletekSzama)
            => Math.Max(0, BizonylatMegjelenito.MaximumParhuzamosNavMuvelet - Math.Max(0, aktivMuveletekSzama));

        /// <summary>
        /// Cap used by SzabadNavMuveletiHelyek for every scheduler pass and the technical
        /// annulment.
        /// </summary>
        internal const int MaximumParhuzamosNavMuvelet = 3;

        /// <summary>
        /// Active operations are counted per DataSet, so reservations of another database do not
        /// reduce this one's slots.
        /// </summary>
        private int AktivNavMuveletekSzama(DataSet adatbazis) => _navMuveletiFoglalasok.FolyamatbanLevoDb(adatbazis);

        /// <summary>
        /// Sends one waiting transaction and follows it. The outer finally always releases the
        /// reservation and re-signals the scheduler if the row moved on, including when the rows
        /// are missing or the invoice is locked. The inner blocks record results, rejections and
        /// errors.
        /// </summary>
        private async Task InditVarakozoNavBekuldestAsync(DataSet adatbazis, int navTranzakcioId, int szamlaId)
        {
            try
            {
                var navTranzakcio = adatbazis?.Tables["nav_tranzakciok"]?.Rows.Find(navTranzakcioId)
                    ?? throw new InvalidOperationException("A várakozó NAV-adatszolgáltatási sor nem található.");
                var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                    ?? throw new InvalidOperationException("A várakozó NAV-adatszolgáltatás számlája nem található.");
                // A lock set after queuing stops the send; finally still releases the reservation.
                if (TechnikaiNavRendezesZarKezelo.Zarolt(szamla))
                    return;
                string bizonylatszam = NavTranzakcioKezelo.SzovegErtek(szamla, "bizonylatszam");
                var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kodbol(NavTranzakcioKezelo.Kornyezet(navTranzakcio));

                var elem = KeresSzamlaListaElemet(adatbazis, szamlaId);
                if (elem != null)
                {
                    elem.NavTesztBekuldesFolyamatban = true;
                    elem.NavTesztAllapot = "ELŐKÉSZÍTÉS";
                    FrissitNavTesztSort();
                }
                string elokeszitettRequestId = "";
                NavTesztStatuszValtozas utolsoBekuldesStatusz = null;

                try
                {
                    // Callbacks run on the UI thread. Preparation re-checks the database and the
                    // lock, then stores the request id on the waiting row before the request is
                    // sent.
                    var eredmeny = await NavTesztBekuldo.BekuldEsKovetAsync(adatbazis, bizonylatszam, kornyezet, elokeszites =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A NAV-adatszolgáltatás közben másik adatbázis lett aktív.");
                            if (TechnikaiNavRendezesZarKezelo.Zarolt(szamla))
                                throw new InvalidOperationException("A számla technikai NAV-rendezés miatt zárolt; manageInvoice beküldés nem indítható.");
                            RogzitVarakozoNavElokeszitestAtomikusan(adatbazis, navTranzakcioId, elokeszites);
                            elokeszitettRequestId = elokeszites.RequestId;
                            if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem item)
                                item.NavTesztAllapot = "ELŐKÉSZÍTVE";
                            FrissitNavTesztSort();
                        });
                    }, statusz =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                return;
                            utolsoBekuldesStatusz = statusz;
                            var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                            // The first "BEKÜLDVE" status has no local row with that transaction
                            // id yet, so it completes the prepared row; later statuses update that
                            // row. A status matching neither case is ignored.
                            var transactionSor = NavTranzakcioKezelo.KeresTransactionIdAlapjan(adatbazis, statusz.TransactionId);

                            if (transactionSor == null
                                && string.Equals(statusz.Allapot, "BEKÜLDVE", StringComparison.OrdinalIgnoreCase))
                            {
                                VeglegesitElokeszitettNavBekuldestAtomikusan(adatbazis, frissitendo, szamlaId, statusz);
                            }
                            else if (transactionSor != null)
                            {
                                MentMeglevoNavStatusztAtomikusan(adatbazis, szamlaId, statusz, frissitendo);
                            }
                            FrissitNavTesztSort();
                        });
                    }, bekuldesKeresTartositando: keres =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A NAV-adatszolgáltatás közben másik adatbázis lett aktív.");
                            RogzitNavBekuldesKerestAtomikusan(adatbazis, keres);
                        });
                    }, manageValaszErkezett: valasz =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (!ReferenceEquals(_adatbazis, adatbazis))
                                throw new InvalidOperationException("A NAV-adatszolgáltatás közben másik adatbázis lett aktív.");
                            RogzitNavManageValasztAtomikusan(adatbazis, valasz);
                        });
                    });
                    var tenylegesEredmeny = eredmeny;
                    Dispatcher.Invoke(() =>
                    {
                        if (!ReferenceEquals(_adatbazis, adatbazis))
                            return;
                        if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem item)
                        {
                            item.NavTesztAllapot = KijelzettNavAllapot(tenylegesEredmeny.Allapot, tenylegesEredmeny.ValidaciosUzenetek);
                            item.NavTesztTransactionId = tenylegesEredmeny.TransactionId;
                            item.NavTesztBekuldesBizonytalan = false;
                        }
                        FrissitNavTesztSort();
                    });
                }
                catch (NavTesztBekuldesElutasitvaException hiba)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!ReferenceEquals(_adatbazis, adatbazis))
                            return;
                        var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                        if (!string.IsNullOrWhiteSpace(elokeszitettRequestId))
                            MentElutasitottNavBekuldestAtomikusan(adatbazis, szamlaId, elokeszitettRequestId, hiba.Message, hiba.ValaszXml, frissitendo);
                        if (frissitendo != null)
                        {
                            frissitendo.NavTesztAllapot = "HIBA";
                            frissitendo.NavTesztBekuldesBizonytalan = false;
                        }
                        FrissitNavTesztSort();
                    });
                }
                catch (Exception hiba)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!ReferenceEquals(_adatbazis, adatbazis))
                            return;
                        var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                        // The row is read again so the error is filed by what actually got stored:
                        // a transaction id means a technical error, a request id alone means an
                        // uncertain outcome, and neither means a plain technical error on the
                        // waiting row.
                        var navJelenlegi = adatbazis.Tables["nav_tranzakciok"]?.Rows.Find(navTranzakcioId);
                        if (navJelenlegi == null)
                            return;
                        string transactionId = NavTranzakcioKezelo.SzovegErtek(navJelenlegi, "transaction_id");
                        string requestId = NavTranzakcioKezelo.SzovegErtek(navJelenlegi, "request_id");
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(transactionId))
                                MentNavTechnikaiHibatAtomikusan(adatbazis, szamlaId, transactionId, hiba.Message, frissitendo);
                            else if (!string.IsNullOrWhiteSpace(requestId))
                                MentBefejezetlenNavHibatAtomikusan(adatbazis, szamlaId, requestId, hiba.Message, frissitendo);
                            else
                            {
                                NavTranzakcioKezelo.FrissitTechnikaiHibat(navJelenlegi, hiba.Message, DateTime.Now);
                                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                            }
                        }
                        catch
                        {
                        }
                        if (frissitendo != null)
                        {
                            // No request id means nothing was prepared, so the row is shown as
                            // still waiting; a request id without a transaction id means the
                            // outcome is unknown.
                            frissitendo.NavTesztAllapot = string.IsNullOrWhiteSpace(requestId)
                                ? "VÁRAKOZIK"
                                : (string.IsNullOrWhiteSpace(transactionId) ? "BIZONYTALAN" : "HIBA");
                            frissitendo.NavTesztBekuldesBizonytalan = !string.IsNullOrWhiteSpace(requestId) && string.IsNullOrWhiteSpace(transactionId);
                        }
                        FrissitNavTesztSort();
                    });
                }
                finally
                {
                    // No database check is needed here: KeresSzamlaListaElemet returns null when
                    // the database is no longer active.
                    Dispatcher.Invoke(() =>
                    {
                        if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem itemVege)
                        {
                            itemVege.NavTesztBekuldesFolyamatban = false;
                        }
                        FrissitNavTesztSort();
                    });
                }
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    // Evaluated before releasing the reservation, against the still-waiting list;
                    // a row that is still waiting does not trigger another run.
                    bool folytathatoUtemezes = FolytathatoNavUtemezes(
                        adatbazis?.Tables["nav_tranzakciok"]?.Rows.Find(navTranzakcioId),
                        NavTranzakcioKezelo.VarakozoBekuldesek(adatbazis));
                    _navMuveletiFoglalasok.Felszabadit(adatbazis, szamlaId);
                    if (folytathatoUtemezes && ReferenceEquals(_adatbazis, adatbazis))
                    {
                        FolytatFuggobenLevoNavTranzakciokat(adatbazis);
                    }
                });
            }
        }

        /// <summary>
        /// Finds out, through NAV, the outcome of a submission that has a local request id but no
        /// transaction id, using the invoice number, request id, technical user and operation. A
        /// found transaction id completes the local row as if its "BEKÜLDVE" status had arrived;
        /// failure marks the submission uncertain.
        /// </summary>
        private async Task HelyreallitBefejezetlenNavBekuldestAsync(DataSet adatbazis, int szamlaId, string requestId, string muvelet, NavKornyezet kornyezet)
        {
            var elem = KeresSzamlaListaElemet(adatbazis, szamlaId);
            // Shown as uncertain and in progress from the start, because the outcome is unknown
            // until the query returns.
            if (elem != null) { elem.NavTesztBekuldesFolyamatban = true; elem.NavTesztBekuldesBizonytalan = true; elem.NavTesztAllapot = "HELYREÁLLÍTÁS"; FrissitNavTesztSort(); }
            try
            {
                var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                    ?? throw new InvalidOperationException("A befejezetlen NAV-beküldés számlája nem található.");
                var helyiSzamlaSor = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, requestId)
                    ?? throw new InvalidOperationException("A befejezetlen NAV-beküldés helyi sora nem található.");
                string bizonylatszam = NavTranzakcioKezelo.SzovegErtek(szamla, "bizonylatszam");
                string technicalUser = NavTranzakcioKezelo.SzovegErtek(helyiSzamlaSor, "technical_user");
                var helyreallitas = await NavTesztBekuldo.KeresSzamlaTranzakciotAsync(
                    bizonylatszam, requestId, technicalUser, muvelet, kornyezet);
                Dispatcher.Invoke(() =>
                {
                    if (!ReferenceEquals(_adatbazis, adatbazis)) return;
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                    // Builds a synthetic "BEKÜLDVE" status from the found transaction id and the
                    // known request id so the normal completion path can be reused.
                    var statusz = new NavTesztStatuszValtozas(helyreallitas.TransactionId, muvelet, "BEKÜLDVE", null, null, null, requestId);
                    VeglegesitElokeszitettNavBekuldestAtomikusan(adatbazis, frissitendo, szamlaId, statusz);
                    if (frissitendo != null) frissitendo.NavTesztBekuldesBizonytalan = false;
                    FrissitNavTesztSort();
                });
            }
            catch (Exception hiba)
            {
                Dispatcher.Invoke(() =>
                {
                    if (!ReferenceEquals(_adatbazis, adatbazis)) return;
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                    // The stored message is prefixed to say automatic reconciliation failed;
                    // errors while storing it are swallowed so the display still updates.
                    try { MentBefejezetlenNavHibatAtomikusan(adatbazis, szamlaId, requestId, "A NAV-beküldés kimenetele nem volt automatikusan visszaegyeztethető: " + hiba.Message, frissitendo); }
                    catch { }
                    if (frissitendo != null) { frissitendo.NavTesztAllapot = "BIZONYTALAN"; frissitendo.NavTesztBekuldesBizonytalan = true; }
                    FrissitNavTesztSort();
                });
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    bool folytathatoUtemezes = FolytathatoNavUtemezes(
                        NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, requestId),
                        NavTranzakcioKezelo.BefejezetlenBekuldesek(adatbazis));
                    // The recovery registry and the reservation are both released before a
                    // possible new run, so the scheduler can retry this request if it is still
                    // unfinished.
                    _navHelyreallitasInditasok.Befejez(adatbazis, requestId);
                    _navMuveletiFoglalasok.Felszabadit(adatbazis, szamlaId);
                    if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem itemVege) { itemVege.NavTesztBekuldesFolyamatban = false; }
                    FrissitNavTesztSort();
                    if (folytathatoUtemezes && ReferenceEquals(_adatbazis, adatbazis))
                        FolytatFuggobenLevoNavTranzakciokat(adatbazis);
                });
            }
        }

        /// <summary>
        /// Follows a transaction that already has a transaction id and stores every status update;
        /// failures are stored as a technical error on that transaction.
        /// </summary>
        private async Task KovetTaroltNavTranzakciotAsync(DataSet adatbazis, int szamlaId, string transactionId, string muvelet, NavKornyezet kornyezet)
        {
            var elem = KeresSzamlaListaElemet(adatbazis, szamlaId);
            if (elem != null)
            {
                elem.NavTesztBekuldesFolyamatban = true;
                elem.NavTesztTransactionId = transactionId;
                FrissitNavTesztSort();
            }
            try
            {
                var eredmeny = await NavTesztBekuldo.KovetAsync(transactionId, muvelet, kornyezet, statusz =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!ReferenceEquals(_adatbazis, adatbazis))
                            return;
                        var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                        // Each status is written as it arrives, so an interrupted follow-up keeps
                        // the last known state.
                        MentMeglevoNavStatusztAtomikusan(adatbazis, szamlaId, statusz, frissitendo);
                        FrissitNavTesztSort();
                    });
                });
                var tenylegesEredmeny = eredmeny;
                Dispatcher.Invoke(() =>
                {
                    if (!ReferenceEquals(_adatbazis, adatbazis))
                        return;
                    if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem itemVege)
                    {
                        itemVege.NavTesztAllapot = KijelzettNavAllapot(tenylegesEredmeny.Allapot, tenylegesEredmeny.ValidaciosUzenetek);
                        itemVege.NavTesztTransactionId = tenylegesEredmeny.TransactionId;
                    }
                    FrissitNavTesztSort();
                });
            }
            catch (Exception hiba)
            {
                Dispatcher.Invoke(() =>
                {
                    if (!ReferenceEquals(_adatbazis, adatbazis))
                        return;
                    var frissitendo = KeresSzamlaListaElemet(adatbazis, szamlaId);
                    try { MentNavTechnikaiHibatAtomikusan(adatbazis, szamlaId, transactionId, hiba.Message, frissitendo); }
                    catch { }
                    if (frissitendo != null)
                        frissitendo.NavTesztAllapot = "HIBA";
                    FrissitNavTesztSort();
                });
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    // Checked against the pending list: a transaction still pending after the
                    // follow-up does not re-signal the scheduler.
                    bool folytathatoUtemezes = FolytathatoNavUtemezes(
                        NavTranzakcioKezelo.KeresTransactionIdAlapjan(adatbazis, transactionId),
                        NavTranzakcioKezelo.FuggobenLevoTranzakciok(adatbazis));
                    _navMuveletiFoglalasok.Felszabadit(adatbazis, szamlaId);
                    if (KeresSzamlaListaElemet(adatbazis, szamlaId) is BizonylatListaElem itemVege)
                    {
                        itemVege.NavTesztBekuldesFolyamatban = false;
                    }
                    FrissitNavTesztSort();
                    if (folytathatoUtemezes && ReferenceEquals(_adatbazis, adatbazis))
                        FolytatFuggobenLevoNavTranzakciokat(adatbazis);
                });
            }
        }

        /// <summary>
        /// Stores the prepared ANNUL transaction, locks the invoice and sets it to "varakozik", all
        /// in one save. On failure the new row, the invoice state and the id counter are rolled
        /// back and the exception is rethrown so the preparation callback fails.
        /// </summary>
        private static void RogzitTechnikaiErvenytelenitesElokeszitestAtomikusan(DataSet adatbazis, int szamlaId, NavTesztBekuldesElokeszites elokeszites)
        {
            // Guards against storing a lock for a prepared request of any other operation.
            if (!string.Equals(elokeszites.Muvelet, "ANNUL", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A technikai NAV-rendezés előkészítése nem ANNUL műveletet kapott.");
            var szamlalok = adatbazis?.Tables["id_szamlalok"]
                ?? throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A technikai NAV-rendezés számlája nem található.");
            var szamlalokNavAllapot = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "nav_tranzakcio_id");
            var szamlaAllapot = DataRowAllapotKezelo.Rogzit(szamla);
            DataRow navTranzakcio = null;
            try
            {
                navTranzakcio = NavTranzakcioKezelo.HozzaadElokeszitettBekuldest(adatbazis, szamlaId, elokeszites.RequestId, elokeszites.TechnicalUser,
                    "ANNUL", DateTime.Now, NavAdatszolgaltatasiBeallitasTarolo.Kod(elokeszites.Kornyezet));
                TechnikaiNavRendezesZarKezelo.Lezar(szamla);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "varakozik");
                SqliteAdatbazisService.MentUjNavTranzakciotAtomikusan(adatbazis);
                (Application.Current?.MainWindow as MainWindow)?.FrissitTechnikaiNavZarFigyelmeztetest();
            }
            catch
            {
                if (navTranzakcio != null && navTranzakcio.RowState != DataRowState.Detached)
                    DataRowAllapotKezelo.EltavolitMuveletSor(navTranzakcio);
                DataRowAllapotKezelo.Visszaallit(szamlaAllapot);
                IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, szamlalokNavAllapot);
                throw;
            }
        }

        /// <summary>
        /// Stores the request id and technical user on a waiting row. It throws when the row's
        /// stored environment differs from the one the request was prepared for, so a request is
        /// never recorded under another environment.
        /// </summary>
        private static void RogzitVarakozoNavElokeszitestAtomikusan(DataSet adatbazis, int navTranzakcioId, NavTesztBekuldesElokeszites elokeszites)
        {
            var navTranzakcio = adatbazis?.Tables["nav_tranzakciok"]?.Rows.Find(navTranzakcioId)
                ?? throw new InvalidOperationException("A várakozó NAV-adatszolgáltatási sor nem található.");
            string aktualisKornyezet = NavTranzakcioKezelo.Kornyezet(navTranzakcio);
            string ausztrisKornyezet = NavAdatszolgaltatasiBeallitasTarolo.Kod(elokeszites.Kornyezet);
            if (!string.Equals(aktualisKornyezet, ausztrisKornyezet, StringComparison.Ordinal))
                throw new InvalidOperationException("A NAV-adatszolgáltatás környezete megváltozott az előkészítés közben.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            try
            {
                NavTranzakcioKezelo.RogzitElokeszitest(navTranzakcio, elokeszites.RequestId, elokeszites.TechnicalUser, DateTime.Now);
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                throw;
            }
        }

        /// <summary>
        /// Archives the exact UTF-8 request body on the prepared row found by request id, after
        /// checking that the row's operation matches. On a failed save the row is restored and the
        /// exception rethrown.
        /// </summary>
        private static void RogzitNavBekuldesKerestAtomikusan(DataSet adatbazis, NavTesztBekuldesKeres keres)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, keres.RequestId)
                ?? throw new InvalidOperationException("Az archiválandó NAV-kérés előkészített sora nem található: " + keres.RequestId + ".");
            EllenorizNavMuvelet(navTranzakcio, keres.Muvelet);
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            try
            {
                NavTranzakcioKezelo.RogzitBekuldesKerest(navTranzakcio, keres.Utf8Body, DateTime.Now);
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                throw;
            }
        }

        /// <summary>
        /// Stores the manage response XML on the prepared row, with the same operation check and
        /// restore-on-failure as request archiving.
        /// </summary>
        private static void RogzitNavManageValasztAtomikusan(DataSet adatbazis, NavTesztManageValasz valasz)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, valasz.RequestId)
                ?? throw new InvalidOperationException("A NAV manage-válasz előkészített sora nem található: " + valasz.RequestId + ".");
            EllenorizNavMuvelet(navTranzakcio, valasz.Muvelet);
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            try
            {
                NavTranzakcioKezelo.RogzitManageValaszt(navTranzakcio, valasz.ValaszXml, DateTime.Now);
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                throw;
            }
        }

        /// <summary>
        /// Compares operations ignoring case and surrounding spaces, with null treated as "". For
        /// example, " annul" matches "ANNUL".
        /// </summary>
        private static void EllenorizNavMuvelet(DataRow navTranzakcio, string vartMuvelet)
        {
            string muvelet = Convert.ToString(navTranzakcio["muvelet"])?.Trim() ?? "";
            if (!string.Equals(muvelet, (vartMuvelet ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A NAV-tranzakció művelete nem egyezik a küldendő kérés műveletével.");
        }

        /// <summary>
        /// Completes a prepared submission with its transaction id and submit response, derives the
        /// invoice-level state from the transaction row and saves both rows. The grid element is
        /// updated only after the save; on failure both rows and the element's state are restored
        /// before rethrowing.
        /// </summary>
        private void VeglegesitElokeszitettNavBekuldestAtomikusan(DataSet adatbazis, BizonylatListaElem fejlec, int szamlaId, NavTesztStatuszValtozas statusz)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, statusz.RequestId)
                ?? throw new InvalidOperationException("Az előkészített NAV-beküldés nem található: " + statusz.RequestId + ".");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A NAV-tranzakció számlája nem található.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            var szamlak = DataRowAllapotKezelo.Rogzit(szamla);
            string korabbiAllapot = fejlec?.NavAllapot;
            try
            {
                NavTranzakcioKezelo.RogzitBekuldesValaszt(navTranzakcio, statusz.TransactionId, statusz.BekuldesValaszXml, DateTime.Now);
                string beleszamitottAllapot = NavTranzakcioKezelo.SzamlaSzintuAllapot(navTranzakcio);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, beleszamitottAllapot);
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                if (fejlec != null)
                {
                    fejlec.NavAllapot = beleszamitottAllapot;
                    fejlec.NavTesztAllapot = KijelzettNavAllapot(statusz.Allapot, statusz.ValidaciosUzenetek);
                    fejlec.NavTesztTransactionId = statusz.TransactionId;
                    fejlec.NavTesztBekuldesBizonytalan = false;
                    fejlec.NavLegutobbiFigyelmeztetes = false;
                }
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                DataRowAllapotKezelo.Visszaallit(szamlak);
                if (fejlec != null) fejlec.NavAllapot = korabbiAllapot;
                throw;
            }
        }

        /// <summary>
        /// Marks the transaction rejected and the invoice as "hiba". The rejection popup comes only
        /// after a successful save and receives the transaction's state from before the change.
        /// </summary>
        private void MentElutasitottNavBekuldestAtomikusan(DataSet adatbazis, int szamlaId, string requestId, string hiba,
            string valaszXml, BizonylatListaElem fejlec)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, requestId)
                ?? throw new InvalidOperationException("Az elutasított NAV-beküldés helyi sora nem található.");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A NAV-tranzakció számlája nem található.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            var szamlak = DataRowAllapotKezelo.Rogzit(szamla);
            string korabbiAllapot = fejlec?.NavAllapot;
            string korabbiNavAllapot = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "allapot");
            try
            {
                NavTranzakcioKezelo.JelolElutasitottnak(navTranzakcio, hiba, valaszXml, DateTime.Now);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "hiba");
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                if (fejlec != null)
                {
                    fejlec.NavAllapot = "hiba";
                    fejlec.NavTesztAllapot = "HIBA";
                    fejlec.NavTesztBekuldesBizonytalan = false;
                }
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                DataRowAllapotKezelo.Visszaallit(szamlak);
                if (fejlec != null) fejlec.NavAllapot = korabbiAllapot;
                throw;
            }
            // UjElutasitasUzenete returns an empty text unless there is something to report, so no
            // dialog appears in that case.
            MutatUjNavElutasitasFigyelmeztetest(navTranzakcio, korabbiNavAllapot);
        }

        /// <summary>Fogadott, de elutasított számlavétel esetén megerősíthető felugró ablakot mutat.</summary>
        private void MutatUjNavElutasitasFigyelmeztetest(DataRow navTranzakcio, string eredetiAllapot)
        {
            string uzenet = NavElutasitasFigyelmeztetesKezelo.UjElutasitasUzenete(navTranzakcio, eredetiAllapot);
            if (uzenet.Length > 0)
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    uzenet, "NAV-számlaelutasítás", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Marks a submission with an unknown outcome as uncertain and the invoice as "hiba"; the
        /// grid element shows BIZONYTALAN with the uncertain flag set.
        /// </summary>
        private void MentBefejezetlenNavHibatAtomikusan(DataSet adatbazis, int szamlaId, string requestId, string hiba, BizonylatListaElem fejlec)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresRequestIdAlapjan(adatbazis, requestId)
                ?? throw new InvalidOperationException("A befejezetlen NAV-beküldés nem található.");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A NAV-tranzakció számlája nem található.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            var szamlak = DataRowAllapotKezelo.Rogzit(szamla);
            string korabbiAllapot = fejlec?.NavAllapot;
            try
            {
                NavTranzakcioKezelo.JelolBizonytalannak(navTranzakcio, hiba, DateTime.Now);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "hiba");
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                if (fejlec != null)
                {
                    fejlec.NavAllapot = "hiba";
                    fejlec.NavTesztAllapot = "BIZONYTALAN";
                    fejlec.NavTesztBekuldesBizonytalan = true;
                }
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                DataRowAllapotKezelo.Visszaallit(szamlak);
                if (fejlec != null) fejlec.NavAllapot = korabbiAllapot;
                throw;
            }
        }

        /// <summary>
        /// Applies one status update to the transaction found by transaction id, derives the
        /// invoice-level state, and saves. Afterwards it may show the rejection popup based on the
        /// transaction's previous state.
        /// </summary>
        private void MentMeglevoNavStatusztAtomikusan(DataSet adatbazis, int szamlaId, NavTesztStatuszValtozas statusz, BizonylatListaElem fejlec)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresTransactionIdAlapjan(adatbazis, statusz.TransactionId)
                ?? throw new InvalidOperationException("A NAV-tranzakció nem található: " + statusz.TransactionId + ".");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A NAV-tranzakció számlája nem található.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            var szamlak = DataRowAllapotKezelo.Rogzit(szamla);
            string korabbiAllapot = fejlec?.NavAllapot;
            string korabbiNavAllapot = NavTranzakcioKezelo.SzovegErtek(navTranzakcio, "allapot");
            try
            {
                NavTranzakcioKezelo.FrissitStatuszt(navTranzakcio,
                    statusz.Allapot, statusz.ValidaciosUzenetek, statusz.StatuszValaszXml, DateTime.Now);
                string beleszamitottAllapot = NavTranzakcioKezelo.SzamlaSzintuAllapot(navTranzakcio);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, beleszamitottAllapot);
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                if (fejlec != null)
                {
                    fejlec.NavAllapot = beleszamitottAllapot;
                    fejlec.NavTesztAllapot = KijelzettNavAllapot(statusz.Allapot, statusz.ValidaciosUzenetek);
                    fejlec.NavTesztTransactionId = statusz.TransactionId;
                    // The warning flag is recomputed from the updated transaction row, so it can
                    // turn off as well as on.
                    fejlec.NavLegutobbiFigyelmeztetes = NavTranzakcioKezelo.VanFigyelmeztetes(navTranzakcio);
                }
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                DataRowAllapotKezelo.Visszaallit(szamlak);
                if (fejlec != null) fejlec.NavAllapot = korabbiAllapot;
                throw;
            }
            MutatUjNavElutasitasFigyelmeztetest(navTranzakcio, korabbiNavAllapot);
        }

        /// <summary>
        /// Stores a technical error on the transaction found by transaction id, sets the invoice to
        /// "hiba", and keeps that transaction id on the grid element.
        /// </summary>
        private void MentNavTechnikaiHibatAtomikusan(DataSet adatbazis, int szamlaId, string transactionId, string hiba, BizonylatListaElem fejlec)
        {
            var navTranzakcio = NavTranzakcioKezelo.KeresTransactionIdAlapjan(adatbazis, transactionId)
                ?? throw new InvalidOperationException("A technikai hibához tartozó NAV-tranzakció nem található.");
            var szamla = adatbazis?.Tables["szamlak"]?.Rows.Find(szamlaId)
                ?? throw new InvalidOperationException("A NAV-tranzakció számlája nem található.");
            var navTranzakciok = DataRowAllapotKezelo.Rogzit(navTranzakcio);
            var szamlak = DataRowAllapotKezelo.Rogzit(szamla);
            string korabbiAllapot = fejlec?.NavAllapot;
            try
            {
                NavTranzakcioKezelo.FrissitTechnikaiHibat(navTranzakcio, hiba, DateTime.Now);
                BizonylatKimenetiAllapotKezelo.BeallitSzamlaNavAllapotot(szamla, "hiba");
                SqliteAdatbazisService.MentNavTranzakcioAllapototAtomikusan(adatbazis);
                if (fejlec != null)
                {
                    fejlec.NavAllapot = "hiba";
                    fejlec.NavTesztAllapot = "HIBA";
                    fejlec.NavTesztTransactionId = transactionId;
                }
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(navTranzakciok);
                DataRowAllapotKezelo.Visszaallit(szamlak);
                if (fejlec != null) fejlec.NavAllapot = korabbiAllapot;
                throw;
            }
        }

        /// <summary>
        /// Finds the grid's local invoice row with this id. It returns null when the given DataSet
        /// is not the active one, before the grid has a source, or for outgoing-only rows, so
        /// callers can update the row without a separate database check.
        /// </summary>
        private BizonylatListaElem KeresSzamlaListaElemet(DataSet adatbazis, int szamlaId)
        {
            if (!ReferenceEquals(_adatbazis, adatbazis))
                return null;
            var sorok = bizonylatListaGrid?.ItemsSource as IEnumerable<BizonylatListaElem>;
            return sorok?.FirstOrDefault(elem => !elem.CsakNav && elem.Azonosito == szamlaId && string.Equals(elem.TipusKulcs, "szamla", StringComparison.Ordinal));
        }

        /// <summary>
        /// Turns a NAV state into display text: a normalized "done" with at least one warning
        /// message shows "WARN", anything else uses the standard label. A message counts as a
        /// warning if it contains " WARN " with spaces on both sides, or starts with "NAV WARN"
        /// after leading whitespace, ignoring case; for example "WARNING" alone does not count.
        /// </summary>
        private static string KijelzettNavAllapot(string allapot, IEnumerable<string> validaciosUzenetek)
        {
            string normalizalt = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(allapot);
            bool figyelmeztetes = (validaciosUzenetek ?? Enumerable.Empty<string>()).Any(
                uzenet => (uzenet ?? "").IndexOf(" WARN ", StringComparison.OrdinalIgnoreCase) >= 0
                          || (uzenet ?? "").TrimStart().StartsWith("NAV WARN", StringComparison.OrdinalIgnoreCase));
            return figyelmeztetes && string.Equals(normalizalt, "done", StringComparison.Ordinal)
                ? "WARN"
                : BizonylatKimenetiAllapotKezelo.NavAllapotFelirat(normalizalt);
        }

        /// <summary>
        /// Re-evaluates all grid rows and rebuilds the detail panel inside a timing scope. For an
        /// outgoing-only selection this rebuilds the panel model, but unsaved bindings remain
        /// because they live in the draft.
        /// </summary>
        private void FrissitNavTesztSort()
        {
            using (FejlesztoiIdomeres.Mer("NAV: bizonylatlista és részlet frissítése"))
            {
                bizonylatListaGrid?.Items.Refresh();
                FrissitKivalasztottBizonylatot();
            }
        }
        /// <summary>
        /// Copies the NAV history text of the shown detail; it does nothing without details or with
        /// blank text, and any clipboard exception is shown as a warning.
        /// </summary>
        private void NavTortenetVagolapra_Click(object sender, RoutedEventArgs e)
        {
            if (reszletPanel.DataContext is not BizonylatReszletek reszletek ||
                string.IsNullOrWhiteSpace(reszletek.NavTranzakciokVagolapSzoveg)) return;
            try { Clipboard.SetText(reszletek.NavTranzakciokVagolapSzoveg); }
            catch (Exception hiba)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A NAV-történetet nem sikerült a vágólapra másolni.\r\n\r\n" + hiba.Message,
                    "Vágólap", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Lets the host decide how to close this view.
        /// </summary>
        private void Bezaras_Click(object sender, RoutedEventArgs e)
        {
            BezarasKerve?.Invoke(this, EventArgs.Empty);
        }
    }
}
