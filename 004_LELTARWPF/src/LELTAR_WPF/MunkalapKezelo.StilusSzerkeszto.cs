/*
 * Manages the appearance style of the work-sheet view, and also builds a product's
 * external-barcode panel. On initialisation a style collection is loaded from a store; if loading
 * throws, the built-in original collection is used and the error text is kept. That error text
 * later stops every save, so the stored file is left untouched. Three style values are kept apart:
 * the applied style, the edited style bound to the editor popup, and the collection entry at the
 * selected index. TryAlkalmazSzerkesztettStilus validates the edited style and copies it into the
 * other two, and it runs before switching style, closing the editor and exiting. The editor and
 * ARGB colour-picker popups can be dragged, hide while the owner window is inactive, and get click
 * handling while a ComboBox drop-down holds the mouse.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Builds a two-row grid, with a caption in row 0 and an editable barcode list in row 1.
        /// The list is filled from TermekVonalkodok for this product's id and is wired so that
        /// saves go back to the DataSet through MentTermekVonalkodot. When azonositoMentve is
        /// given, it replaces the local list refresh after a save.
        /// </summary>
        internal Grid LetrehozBevetelezesVonalkodPanelt(
            DataRow termek,
            Action azonositoMentve = null)
        {
            // Convert.ToInt32 throws when the "azonosito" value is DBNull or cannot be converted,
            // so the row must carry a numeric id.
            int termekId = System.Convert.ToInt32(termek["azonosito"]);
            Grid panel = new Grid
            {
                Margin = new Thickness(0, 0, 0, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The same "BevetelezesKulsoVonalkod.Lista" key is given both to the list and to the
            // inner row-detail text box.
            AzonositoMezoLista vonalkodLista = new AzonositoMezoLista(
                TermekModositasKezelo.TermekVonalkodok(
                    termek.Table.DataSet,
                    termekId
                ),
                "BevetelezesKulsoVonalkod",
                false,
                "Vonalkód hozzáadás",
                LetrehozSorReszletTextBoxot(
                    "",
                    "BevetelezesKulsoVonalkod.Lista"
                ),
                "BevetelezesKulsoVonalkod.Lista",
                true,
                 160);

            // The list is watched as an identifier list tied to this product row, with the flag
            // set to true.
            FigyelTorzsAzonositoListat(
                vonalkodLista,
                termek,
                true);
            // Groups the references that the Loaded, save and add handlers below need, so they all
            // work on the same list, row and id.
            var kornyezet = new VonalkodSzerkesztoKornyezet { kezelo = this, termek = termek, azonositoMentve = azonositoMentve, vonalkodLista = vonalkodLista, termekId = termekId };

            // Each save request writes one barcode change to the DataSet first. After that either
            // the caller's callback runs or the list is refreshed locally, never both.
            vonalkodLista.MentesKerve = (azonosito, hozzaadando) =>
            {
                TermekModositasKezelo
                    .MentTermekVonalkodot(
                        termek.Table.DataSet,
                        termekId,
                        azonosito,
                        hozzaadando
                    );

                // Returning here skips FrissitVonalkodListat, so with a callback the list is only
                // updated if the callback does it.
                if (azonositoMentve != null) {
                    azonositoMentve();

                    return;
                }

                kornyezet.FrissitVonalkodListat();
            };

            // List setup that depends on the panel being in the visual tree runs in the kornyezet
            // handler when the panel loads.
            panel.Loaded += kornyezet.VonalkodListaBetoltve;

            panel.Children.Add(new TextBlock
            {
                Text = "Külső vonalkódok"
            });

            // The caption TextBlock stays in the default row 0, so this puts the list directly
            // under it.
            Grid.SetRow(
                vonalkodLista,
                1);
            panel.Children.Add(vonalkodLista);

            // Add requests from the list are passed to kornyezet.BeolvasVonalkodot, which shares
            // the same product id and list.
            vonalkodLista.HozzaadasKerve += kornyezet.BeolvasVonalkodot;

            return panel;
        }

        /// <summary>
        /// While true, deactivating the owner window leaves the style popups open. Activation still
        /// restores any popups that were hidden earlier.
        /// </summary>
        internal bool StilusPanelekDeaktivaltRejtesenekFelfuggesztese { get; set; }

        /// <summary>
        /// Must run before the style UI is used, because it creates the store and the collection
        /// that every other style method reads. On a load failure the non-empty
        /// munkalapStilusBetoltesiHiba is what later makes TryMentStilusGyujtemenyt and
        /// TryMentStilustProgramBezaraskor skip writing.
        /// </summary>
        private void InicializalLeltarDataGridStilusSzerkesztot()
        {
            munkalapStilusTarolo = LeltarDataGridStilusTarolo.LetrehozAlapertelmezettet();
            argbSzinValaszto.SzinValtozott += ArgbSzinValaszto_SzinValtozott;
            Loaded += MunkalapKezelo_StilusPanelekLoaded;
            Unloaded += MunkalapKezelo_StilusPanelekUnloaded;

            try
            {
                munkalapStilusGyujtemeny = munkalapStilusTarolo.Betolt();
            }
            catch (Exception hiba)
            {
                // The fallback keeps the view usable. The error text is stored here and shown
                // later by JelezStilusBetoltesiHibat, once a message handler can be reached.
                munkalapStilusGyujtemeny = LeltarDataGridStilusGyujtemeny.Eredeti();
                munkalapStilusBetoltesiHiba = hiba.Message;
            }

            // The applied style is taken from Masolat() of the selected entry. It is then pushed
            // to the grid, the UI colour resources and the typography, the same three steps used
            // when switching styles or applying edits.
            alkalmazottMunkalapStilus = KivalasztottStilus().Masolat();
            AlkalmazLeltarDataGridStilust(alkalmazottMunkalapStilus);
            UiSzinStilusAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                alkalmazottMunkalapStilus.UiSzinek);
            UiKozpontiTipografiaAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                alkalmazottMunkalapStilus);
            // The edited style starts from the applied one, so the editor opens showing what is on
            // screen.
            UjSzerkesztettStilus(alkalmazottMunkalapStilus);
            FrissitStilusValasztoGombokat();
            FrissitStilusSzerkesztoMeretet();
        }

        private void MunkalapKezelo_StilusPanelekLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription when Loaded fires more than
            // once. Removing a handler that was never added has no effect.
            InputManager.Current.PreProcessInput -= StilusSzinMinta_PreProcessInput;
            InputManager.Current.PreProcessInput += StilusSzinMinta_PreProcessInput;
            // Deferred to ContextIdle so the warning appears after the view has finished loading.
            // The shown-once flag inside stops it from repeating on later loads.
            Dispatcher.BeginInvoke(
                (Action)JelezStilusBetoltesiHibat,
                DispatcherPriority.ContextIdle);

            Window ablak = Window.GetWindow(this);

            // Reloading inside the same window keeps the existing Activated and Deactivated
            // subscriptions.
            if (ReferenceEquals(ablak, stilusPanelekTulajdonosAblaka))
            {
                return;
            }

            // Moving to a different window, or to none, first unsubscribes from the old one so it
            // no longer opens or closes these popups.
            LevalasztStilusPanelekTulajdonosAblakat();
            stilusPanelekTulajdonosAblaka = ablak;

            if (stilusPanelekTulajdonosAblaka != null)
            {
                stilusPanelekTulajdonosAblaka.Activated += StilusPanelekTulajdonosAblaka_Activated;
                stilusPanelekTulajdonosAblaka.Deactivated += StilusPanelekTulajdonosAblaka_Deactivated;
            }
        }

        private void MunkalapKezelo_StilusPanelekUnloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the pressed swatch and the hidden-by-deactivation flags means a later
            // Loaded starts clean and will not reopen popups remembered from before.
            InputManager.Current.PreProcessInput -= StilusSzinMinta_PreProcessInput;
            lenyomottStilusSzinMinta = null;
            LevalasztStilusPanelekTulajdonosAblakat();
            stilusPanelekDeaktivalasMiattRejtve = false;
            stilusSzerkesztoVisszanyitando = false;
            argbSzinValasztoVisszanyitando = false;
        }

        /// <summary>
        /// Does nothing when no window is stored. Otherwise it unsubscribes both handlers and
        /// forgets the window.
        /// </summary>
        private void LevalasztStilusPanelekTulajdonosAblakat()
        {
            if (stilusPanelekTulajdonosAblaka == null)
            {
                return;
            }

            stilusPanelekTulajdonosAblaka.Activated -= StilusPanelekTulajdonosAblaka_Activated;
            stilusPanelekTulajdonosAblaka.Deactivated -= StilusPanelekTulajdonosAblaka_Deactivated;
            stilusPanelekTulajdonosAblaka = null;
        }

        private void StilusPanelekTulajdonosAblaka_Activated(object sender, EventArgs e)
        {
            BeallitStilusPanelekAlkalmazasAktiv(true);
        }

        private void StilusPanelekTulajdonosAblaka_Deactivated(object sender, EventArgs e)
        {
            if (StilusPanelekDeaktivaltRejtesenekFelfuggesztese)
            {
                return;
            }

            BeallitStilusPanelekAlkalmazasAktiv(false);
        }

        /// <summary>
        /// On deactivation it remembers which popups were open and closes them. On activation it
        /// reopens exactly those. Example: editor open and picker closed gives
        /// stilusSzerkesztoVisszanyitando true, argbSzinValasztoVisszanyitando false and the flag
        /// true. Only the editor is closed, and later only the editor is reopened.
        /// </summary>
        internal void BeallitStilusPanelekAlkalmazasAktiv(bool aktiv)
        {
            if (!aktiv)
            {
                // A second deactivation without an activation in between returns here. Otherwise
                // it would read the already closed popups and overwrite the remembered state with
                // false.
                if (stilusPanelekDeaktivalasMiattRejtve)
                {
                    return;
                }

                stilusSzerkesztoVisszanyitando =
                    stilusSzerkesztoPopup?.IsOpen ?? false;
                argbSzinValasztoVisszanyitando =
                    argbSzinValasztoPopup?.IsOpen ?? false;
                // The flag is set only when at least one popup was open. If none were open, the
                // next activation does nothing.
                stilusPanelekDeaktivalasMiattRejtve =
                    stilusSzerkesztoVisszanyitando || argbSzinValasztoVisszanyitando;

                if (argbSzinValasztoVisszanyitando)
                {
                    argbSzinValasztoPopup.IsOpen = false;
                }

                if (stilusSzerkesztoVisszanyitando)
                {
                    stilusSzerkesztoPopup.IsOpen = false;
                }

                return;
            }

            // Activation without an earlier hide by deactivation leaves the popups as they are, so
            // it never opens a popup the user closed.
            if (!stilusPanelekDeaktivalasMiattRejtve)
            {
                return;
            }

            // The remembered state is copied to locals and cleared before reopening, so each hide
            // leads to one restore at most.
            bool stilusSzerkesztoVissza = stilusSzerkesztoVisszanyitando;
            bool argbSzinValasztoVissza = argbSzinValasztoVisszanyitando;
            stilusPanelekDeaktivalasMiattRejtve = false;
            stilusSzerkesztoVisszanyitando = false;
            argbSzinValasztoVisszanyitando = false;

            // The style editor reopens before the colour picker.
            if (stilusSzerkesztoVissza)
            {
                stilusSzerkesztoPopup.IsOpen = true;
            }

            if (argbSzinValasztoVissza)
            {
                argbSzinValasztoPopup.IsOpen = true;
            }
        }

        private void StilusSzerkeszto_Click(object sender, RoutedEventArgs e)
        {
            MutatStilusSzerkesztot(kulsoNezetLatszik: false);
        }

        /// <summary>
        /// Reads false while the popup field is null, so it can be queried before the popup exists.
        /// </summary>
        internal bool StilusSzerkesztoLatszik => stilusSzerkesztoPopup?.IsOpen ?? false;

        /// <summary>
        /// The layering over the external view is updated even when the editor is already open. An
        /// open editor then returns early, so edits not yet applied are kept.
        /// </summary>
        internal void MutatStilusSzerkesztot(bool kulsoNezetLatszik = false)
        {
            BeallitStilusKulsoNezetFole(kulsoNezetLatszik);

            if (stilusSzerkesztoPopup.IsOpen)
            {
                return;
            }

            // On each fresh open the edited style is rebuilt from the applied style, and edits
            // left from a close that was not applied are discarded.
            UjSzerkesztettStilus(alkalmazottMunkalapStilus);
            FrissitStilusValasztoGombokat();
            FrissitStilusSzerkesztoMeretet();
            stilusSzerkesztoPopup.IsOpen = true;
            // Position reset is queued at Loaded priority so it runs after the just-opened popup
            // has been processed by the dispatcher.
            Dispatcher.BeginInvoke(
                (Action)HelyezStilusPaneltAlaphelyzetbe,
                DispatcherPriority.Loaded);
            JelezStilusBetoltesiHibat();
        }

        /// <summary>
        /// Shows the load warning at most once per run. The flag is set only when a handler is
        /// subscribed and an error text exists. If no handler is subscribed yet, the warning stays
        /// pending for the next Loaded or editor open.
        /// </summary>
        private void JelezStilusBetoltesiHibat()
        {
            if (FelhasznaloiUzenetKerve != null
                && !munkalapStilusBetoltesiHibaMegjelent
                && !string.IsNullOrWhiteSpace(munkalapStilusBetoltesiHiba))
            {
                munkalapStilusBetoltesiHibaMegjelent = true;
                FelhasznaloiUzenetKerve?.Invoke(
                    "A mentett megjelenési stílus nem volt betölthető, ezért az "
                    + "eredeti stílus jelent meg. Az eredeti fájl megőrzéséhez "
                    + "ebben a futásban nem mentjük a stílusbeállításokat. "
                    + "Az átszínezések és más stílusmódosítások újraindításkor "
                    + "elvesznek.\r\n\r\n" + munkalapStilusBetoltesiHiba,
                    "Megjelenési stílus",
                    MessageBoxImage.Warning);
            }
        }

        private void StilusValaszto_Checked(object sender, RoutedEventArgs e)
        {
            // Returns for Checked events raised by FrissitStilusValasztoGombokat, for senders that
            // are not radio buttons, for a Tag that is not an integer, and for the style that is
            // already selected.
            if (stilusValasztasFrissul
                || sender is not RadioButton gomb
                || !int.TryParse(gomb.Tag?.ToString(), out int uj)
                || uj == munkalapStilusGyujtemeny.KivalasztottStilusIndex)
            {
                return;
            }

            // A most látható, esetleg mentésre váró szerkesztett stílust először
            // a régi stílus mellé tesszük el. Csak sikeres ellenőrzés
            // után vált át a kiválasztott változatra.
            if (!TryAlkalmazSzerkesztettStilust())
            {
                // Validation failed, so the buttons are reset to show the old index as checked
                // again, matching the unchanged selection.
                FrissitStilusValasztoGombokat();
                return;
            }

            // The switch changes only the in-memory collection. Writing to the store happens when
            // the editor is closed or when the program exits.
            munkalapStilusGyujtemeny.KivalasztottStilusIndex = uj;
            alkalmazottMunkalapStilus = KivalasztottStilus().Masolat();
            UjSzerkesztettStilus(alkalmazottMunkalapStilus);
            AlkalmazLeltarDataGridStilust(alkalmazottMunkalapStilus);
            UiSzinStilusAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                alkalmazottMunkalapStilus.UiSzinek);
            UiKozpontiTipografiaAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                alkalmazottMunkalapStilus);
            FrissitStilusValasztoGombokat();
        }

        /// <summary>
        /// Reads the entry at KivalasztottStilusIndex directly with no range check here, so the
        /// index must stay valid for Stilusok.
        /// </summary>
        private LeltarDataGridStilusBeallitasok KivalasztottStilus()
        {
            return munkalapStilusGyujtemeny.Stilusok[
                munkalapStilusGyujtemeny.KivalasztottStilusIndex];
        }

        /// <summary>
        /// Returns while stilus1Gomb is still null. Button position i stands for style index i, so
        /// with five buttons only indexes 0 to 4 show a check.
        /// </summary>
        private void FrissitStilusValasztoGombokat()
        {
            if (stilus1Gomb == null)
            {
                return;
            }

            RadioButton[] gombok =
            {
                stilus1Gomb,
                stilus2Gomb,
                stilus3Gomb,
                stilus4Gomb,
                stilus5Gomb
            };

            // Setting IsChecked raises Checked. This flag makes StilusValaszto_Checked ignore
            // those events, and finally clears it even when an assignment throws.
            stilusValasztasFrissul = true;

            try
            {
                for (int i = 0; i < gombok.Length; i++)
                {
                    gombok[i].IsChecked = i ==
                        munkalapStilusGyujtemeny.KivalasztottStilusIndex;
                }
            }
            finally
            {
                stilusValasztasFrissul = false;
            }
        }

        /// <summary>
        /// The closed-receipt scroll position is saved before the external view becomes visible.
        /// The editor's layering follows the new visibility only while the editor is showing.
        /// </summary>
        internal void KulsoNezetLathatosagaValtozott(bool latszik)
        {
            if (latszik)
            {
                MegorizLezartBevetelezesGorgetest();
            }

            kulsoNezetLatszik = latszik;

            if (StilusSzerkesztoLatszik)
            {
                BeallitStilusKulsoNezetFole(latszik);
            }
        }

        /// <summary>
        /// Over the external view: visibility is forced with SetCurrentValue, z-index is set to
        /// 1000 and the root background is set to null. A null background is not hit-testable in
        /// WPF, so clicks outside the popups reach what lies beneath. The normal mode restores all
        /// three.
        /// </summary>
        private void BeallitStilusKulsoNezetFole(bool kulsoNezetLatszik)
        {
            if (kulsoNezetLatszik)
            {
                SetCurrentValue(VisibilityProperty, Visibility.Visible);
                Panel.SetZIndex(this, 1000);
                gyokerGrid.Background = null;
                BeallitAlapMunkalapRetegLathatosagot(false);
                return;
            }

            ClearValue(VisibilityProperty);
            Panel.SetZIndex(this, 0);
            gyokerGrid.Background = Brushes.Transparent;
            BeallitAlapMunkalapRetegLathatosagot(true);
        }

        /// <summary>
        /// The layers are hidden through Opacity and IsHitTestVisible rather than Visibility, so
        /// they keep their layout space. Named elements that are still null are skipped.
        /// </summary>
        private void BeallitAlapMunkalapRetegLathatosagot(bool lathato)
        {
            foreach (var reteg in new UIElement[]
            {
                munkalapPanel,
                alsoMunkalapSor,
                kapcsolatCanvas,
                partnerKeresoFedveny
            })
            {
                if (reteg == null)
                {
                    continue;
                }

                reteg.Opacity = lathato ? 1 : 0;
                reteg.IsHitTestVisible = lathato;
            }
        }

        private void StilusSzerkesztoBezar_Click(object sender, RoutedEventArgs e)
        {
            // The editor stays open when it is already closed, when validation fails or when the
            // save fails. The failing step has already shown its own message.
            if (!stilusSzerkesztoPopup.IsOpen
                || !TryAlkalmazSzerkesztettStilust()
                || !TryMentStilusGyujtemenyt())
            {
                return;
            }

            // The colour picker is closed with the editor, which also clears the active swatch so
            // later colour changes no longer write to it.
            BezarArgbSzinValasztot();
            stilusSzerkesztoPopup.IsOpen = false;
            BeallitStilusKulsoNezetFole(kulsoNezetLatszik: false);
        }

        /// <summary>
        /// Returning true lets exit continue. That happens when there is no store or collection, or
        /// after a load error, where saving is intentionally skipped. Otherwise the edits are
        /// validated and applied, and they are saved only if that succeeds.
        /// </summary>
        internal bool TryMentStilustProgramBezaraskor()
        {
            if (munkalapStilusTarolo == null
                || munkalapStilusGyujtemeny == null
                || !string.IsNullOrWhiteSpace(munkalapStilusBetoltesiHiba))
            {
                return true;
            }

            return TryAlkalmazSzerkesztettStilust()
                && TryMentStilusGyujtemenyt();
        }

        private void ArgbSzinValasztoBezar_Click(object sender, RoutedEventArgs e)
        {
            BezarArgbSzinValasztot();
        }

        private void BezarArgbSzinValasztot()
        {
            // Without an active swatch, ArgbSzinValaszto_SzinValtozott ignores further colour
            // changes.
            aktivSzinMinta = null;
            argbSzinValasztoPopup.IsOpen = false;
        }

        private bool TryMentStilusGyujtemenyt()
        {
            // After a load error this reports success without writing, so the stored file is left
            // as it was for the whole run.
            if (!string.IsNullOrWhiteSpace(munkalapStilusBetoltesiHiba))
            {
                return true;
            }

            try
            {
                munkalapStilusTarolo.Ment(munkalapStilusGyujtemeny);
                munkalapStilusBetoltesiHiba = null;
                return true;
            }
            catch (Exception hiba)
            {
                // A failed write is shown to the user, and false keeps the editor open or stops
                // the exit that asked for the save.
                FelhasznaloiUzenetKerve?.Invoke(
                    "A megjelenési stílusok nem menthetők.\r\n\r\n" + hiba.Message,
                    "Megjelenési stílus",
                    MessageBoxImage.Error);
                return false;
            }
        }

        private void LebegoPanelFejlec_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed
                || sender is not UIElement fogantyu)
            {
                return;
            }

            // Only stilusPanelFejlec selects the style editor. Any other header is treated as the
            // colour picker's.
            mozgatottLebegoPopup = ReferenceEquals(sender, stilusPanelFejlec)
                ? stilusSzerkesztoPopup
                : argbSzinValasztoPopup;
            mozgatasiFogantyu = fogantyu;
            // The start pointer and the popup's start offsets are stored so each move can be
            // computed as an offset from the drag start.
            mozgatasiKezdoPont = LogikaiKepernyoPont(fogantyu, e);
            mozgatasiKezdoPanelPozicio = new Point(
                mozgatottLebegoPopup.HorizontalOffset,
                mozgatottLebegoPopup.VerticalOffset);
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this handle when
            // the pointer leaves the header.
            fogantyu.CaptureMouse();
            e.Handled = true;
        }

        private void LebegoPanelFejlec_MouseMove(
            object sender,
            MouseEventArgs e)
        {
            // Moves are ignored unless a drag started on this same handle and the left button is
            // still down.
            if (mozgatottLebegoPopup == null
                || !ReferenceEquals(sender, mozgatasiFogantyu)
                || e.LeftButton != MouseButtonState.Pressed
                || sender is not UIElement fogantyu)
            {
                return;
            }

            FrameworkElement panel =
                ReferenceEquals(mozgatottLebegoPopup, stilusSzerkesztoPopup)
                ? stilusSzerkesztoPanel
                : argbSzinValasztoPanel;
            Point aktualis = LogikaiKepernyoPont(fogantyu, e);
            // New offset = start offset + pointer delta. Example: start offset (100, 50), start
            // pointer (400, 300) and current pointer (430, 280) give (130, 30).
            BeallitLebegoPanelPoziciot(
                mozgatottLebegoPopup,
                panel,
                mozgatasiKezdoPanelPozicio.X + aktualis.X - mozgatasiKezdoPont.X,
                mozgatasiKezdoPanelPozicio.Y + aktualis.Y - mozgatasiKezdoPont.Y);
            e.Handled = true;
        }

        private static Point LogikaiKepernyoPont(
            UIElement viszonyitasiAlap,
            MouseEventArgs e)
        {
            // PointToScreen returns device pixels. Dividing by the element's DPI scale gives
            // device-independent units. Example at 1.5 scale: a physical 600 becomes 400.
            Point fizikai = viszonyitasiAlap.PointToScreen(
                e.GetPosition(viszonyitasiAlap));
            DpiScale dpi = VisualTreeHelper.GetDpi(viszonyitasiAlap);

            return new Point(
                fizikai.X / dpi.DpiScaleX,
                fizikai.Y / dpi.DpiScaleY);
        }

        private void LebegoPanelFejlec_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the handle that started the drag ends it. It releases capture and clears the
            // drag state, so later moves are ignored.
            if (!ReferenceEquals(sender, mozgatasiFogantyu)
                || sender is not UIElement fogantyu)
            {
                return;
            }

            fogantyu.ReleaseMouseCapture();
            mozgatasiFogantyu = null;
            mozgatottLebegoPopup = null;
            e.Handled = true;
        }

        private void StilusPanelMagassagFogantyu_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (stilusSzerkesztoPanel == null || stilusSzerkesztoPopup == null)
            {
                return;
            }

            // The height is clamped between MinHeight and the distance from the popup's top offset
            // to the bottom of the work area. Example: work area bottom 1040, offset 200 and
            // MinHeight 300 give a maximum of 840. A current height of 600 dragged by 300 becomes
            // 840.
            Rect munkaTerulet = SystemParameters.WorkArea;
            double minimum = stilusSzerkesztoPanel.MinHeight;
            double maxMagassag = Math.Max(
                minimum,
                munkaTerulet.Bottom - stilusSzerkesztoPopup.VerticalOffset);
            stilusSzerkesztoPanel.MaxHeight = maxMagassag;

            // ActualHeight is 0 before the first layout, so the set Height is used as the base
            // then.
            double aktualisMagassag = stilusSzerkesztoPanel.ActualHeight > 0
                ? stilusSzerkesztoPanel.ActualHeight
                : stilusSzerkesztoPanel.Height;
            stilusSzerkesztoPanel.Height = Math.Max(
                minimum,
                Math.Min(
                    maxMagassag,
                    aktualisMagassag + e.VerticalChange));
            // Records that the user sized the panel by hand.
            stilusPanelMagassagKezzelBeallitva = true;

            // Egymás mellett nyílt színpanelnél nem takarhatja el a színszerkesztőt.
            if (argbSzinValasztoPopup.IsOpen)
            {
                HelyezArgbPaneltAlaphelyzetbe();
            }

            e.Handled = true;
        }

        private static double BalPozicio(Popup popup)
        {
            return popup.HorizontalOffset;
        }

        private static double FelsoPozicio(Popup popup)
        {
            return popup.VerticalOffset;
        }

        /// <summary>
        /// While a ComboBox drop-down is open it holds mouse capture, so a click on a colour swatch
        /// in the editor would otherwise go to the ComboBox. This finds the editor element under
        /// the pointer, walks up the visual parents to the nearest Button and cancels the input
        /// when TryKezelStilusSzinMintaEger takes it.
        /// </summary>
        private void StilusSzinMinta_PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (!StilusSzerkesztoLatszik
                || e.StagingItem.Input is not MouseButtonEventArgs mouseEvent
                || Mouse.Captured is not ComboBox captured
                || !captured.IsDropDownOpen)
            {
                return;
            }

            DependencyObject szerkesztoElem = stilusSzerkesztoPanel.InputHitTest(
                mouseEvent.GetPosition(stilusSzerkesztoPanel)) as DependencyObject;
            DependencyObject min = szerkesztoElem;

            while (min != null && min is not Button)
            {
                // A non-visual element, such as a text element, ends the walk with null, so no
                // swatch is found.
                min = min is Visual ? VisualTreeHelper.GetParent(min) : null;
            }

            if (TryKezelStilusSzinMintaEger(mouseEvent, min as Button))
            {
                e.Cancel();
            }
        }

        /// <summary>
        /// Pairs a press and a release while a drop-down holds capture. A press is taken only on an
        /// enabled swatch whose DataContext is one of the two style types and whose Tag is bound.
        /// Its release raises Click only if it happens on the same, still enabled button. Example:
        /// press on swatch A and release on B raises no Click, but both events are still consumed.
        /// </summary>
        internal bool TryKezelStilusSzinMintaEger(MouseButtonEventArgs e, Button minta)
        {
            if (e.ChangedButton != MouseButton.Left
                || Mouse.Captured is not ComboBox legordulo
                || !legordulo.IsDropDownOpen)
            {
                // Any non-left button, or any event once the drop-down has closed, drops a pending
                // press.
                lenyomottStilusSzinMinta = null;
                return false;
            }

            if (e.RoutedEvent == Mouse.PreviewMouseDownEvent)
            {
                lenyomottStilusSzinMinta = null;
                if (minta?.IsEnabled != true
                    || (minta.DataContext is not UiSzinMezoBeallitas
                        && minta.DataContext is not LeltarDataGridStilusBeallitasok)
                    || minta.GetBindingExpression(FrameworkElement.TagProperty) == null)
                {
                    return false;
                }

                // True makes the caller cancel the press, so the ComboBox does not receive it.
                lenyomottStilusSzinMinta = minta;
                return true;
            }

            if (e.RoutedEvent == Mouse.PreviewMouseUpEvent && lenyomottStilusSzinMinta != null)
            {
                Button megnyomott = lenyomottStilusSzinMinta;
                lenyomottStilusSzinMinta = null;
                if (ReferenceEquals(minta, megnyomott) && megnyomott.IsEnabled)
                {
                    megnyomott.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent, megnyomott));
                }
                // The release is consumed even when it lands on a different button, so it does not
                // reach the ComboBox either.
                return true;
            }

            return false;
        }

        private void UiSzinMinta_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button gomb
                || gomb.DataContext is not UiSzinMezoBeallitas mezo)
            {
                return;
            }

            // The Tag binding path shows which colour property the swatch edits. A swatch without
            // one is ignored.
            string bindingPath = gomb
                .GetBindingExpression(FrameworkElement.TagProperty)
                ?.ParentBinding?.Path?.Path;

            if (string.IsNullOrWhiteSpace(bindingPath))
            {
                return;
            }

            aktivSzinMinta = gomb;
            // The picker caption is the group name, a dash and the field name in lower case. The
            // initial colour is the swatch's current Tag text.
            MegnyitArgbSzinValasztot(
                mezo.Csoport.Nev + " – " + mezo.Nev.ToLowerInvariant(),
                gomb.Tag?.ToString());
        }

        private void MunkalapTablaSzinMinta_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button gomb
                || gomb.DataContext is not LeltarDataGridStilusBeallitasok)
            {
                return;
            }

            string tulajdonsagNev = gomb
                .GetBindingExpression(FrameworkElement.TagProperty)
                ?.ParentBinding?.Path?.Path;

            if (string.IsNullOrWhiteSpace(tulajdonsagNev))
            {
                return;
            }

            aktivSzinMinta = gomb;
            // The caption comes from MunkalapTablaSzinMezoFelirat, which looks up the bound
            // property name.
            MegnyitArgbSzinValasztot(
                "Táblázat – " + MunkalapTablaSzinMezoFelirat(tulajdonsagNev),
                gomb.Tag?.ToString());
        }

        private void MegnyitArgbSzinValasztot(string mezoNev, string argb)
        {
            // The picker is given its caption and starting colour before it opens. Its position is
            // reset afterwards at Loaded priority.
            argbSzinValaszto.Kivalaszt(mezoNev, argb);
            argbSzinValasztoPopup.IsOpen = true;
            Dispatcher.BeginInvoke(
                (Action)HelyezArgbPaneltAlaphelyzetbe,
                DispatcherPriority.Loaded);
        }

        private void ArgbSzinValaszto_SzinValtozott(
            object sender,
            ArgbSzinValtozottEventArgs e)
        {
            if (aktivSzinMinta == null)
            {
                return;
            }

            // The binding path is read before the Tag is overwritten, so the property name is
            // still known for applying the colour directly.
            BindingExpression tagKotes = aktivSzinMinta
                .GetBindingExpression(FrameworkElement.TagProperty);
            string tulajdonsagNev = tagKotes?.ParentBinding?.Path?.Path;
            // SetCurrentValue keeps the Tag binding. UpdateSource then pushes the new ARGB text to
            // the bound style property, and UpdateTarget re-reads the Background binding so the
            // swatch shows the new colour.
            aktivSzinMinta.SetCurrentValue(FrameworkElement.TagProperty, e.Argb);
            tagKotes?.UpdateSource();
            aktivSzinMinta
                .GetBindingExpression(System.Windows.Controls.Control.BackgroundProperty)
                ?.UpdateTarget();

            // Only table swatches are applied straight to the grid by property name. UI colour
            // swatches rely on RogzitKivalasztottStilustAzonnal alone.
            if (aktivSzinMinta.DataContext is
                LeltarDataGridStilusBeallitasok && !string.IsNullOrWhiteSpace(
                    tulajdonsagNev))
            {
                AlkalmazMunkalapTablaSzintAzonnal(
                    tulajdonsagNev,
                    e.Argb);
            }

            RogzitKivalasztottStilustAzonnal();
        }

        /// <summary>
        /// Turns a table colour property name into the caption shown in the picker. A name not
        /// listed comes back unchanged, so the picker still gets a caption.
        /// </summary>
        private static string MunkalapTablaSzinMezoFelirat(string tulajdonsagNev)
        {
            return tulajdonsagNev switch
            {
                nameof(LeltarDataGridStilusBeallitasok.CellaHatter) =>
                    "normál cellaháttér",
                nameof(LeltarDataGridStilusBeallitasok.CellaKeret) =>
                    "normál cellakeret",
                nameof(LeltarDataGridStilusBeallitasok.SzerkesztettCellaHatter) =>
                    "szerkesztett cella háttere",
                nameof(LeltarDataGridStilusBeallitasok.SzerkesztettCellaKeret) =>
                    "szerkesztett cella kerete",
                nameof(LeltarDataGridStilusBeallitasok.NormalSorSzoveg) =>
                    "normál sor szövege",
                nameof(LeltarDataGridStilusBeallitasok.NormalSorFelso) =>
                    "normál sor felső színe",
                nameof(LeltarDataGridStilusBeallitasok.NormalSorAlso) =>
                    "normál sor alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorFelso) =>
                    "egér alatti sor felső színe",
                nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorAlso) =>
                    "egér alatti sor alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.EgerAlattiSorSzoveg) =>
                    "egér alatti sor szövege",
                nameof(LeltarDataGridStilusBeallitasok.KijeloltSorSzoveg) =>
                    "kijelölt sor szövege",
                nameof(LeltarDataGridStilusBeallitasok.KijeloltSorFelso) =>
                    "kijelölt sor felső színe",
                nameof(LeltarDataGridStilusBeallitasok.KijeloltSorAlso) =>
                    "kijelölt sor alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecFelso) =>
                    "fejléc felső színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecSzoveg) =>
                    "fejléc szövege",
                nameof(LeltarDataGridStilusBeallitasok.FejlecAlso) =>
                    "fejléc alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecKeretFelso) =>
                    "fejléc keretének felső színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecKeretAlso) =>
                    "fejléc keretének alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiSzoveg) =>
                    "egér alatti fejléc szövege",
                nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiFelso) =>
                    "egér alatti fejléc felső színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecEgerAlattiAlso) =>
                    "egér alatti fejléc alsó színe",
                nameof(LeltarDataGridStilusBeallitasok.FejlecRendezettKiemeles) =>
                    "rendezett fejléc kiemelése",
                nameof(LeltarDataGridStilusBeallitasok.RacsHatter) =>
                    "táblázatháttér",
                nameof(LeltarDataGridStilusBeallitasok.RacsKeret) =>
                    "táblázatkeret",
                nameof(LeltarDataGridStilusBeallitasok.NavFelismertForrasHatter) =>
                    "NAV – fel nem ismert forrás háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavFelismertForrasSzoveg) =>
                    "NAV – fel nem ismert forrás szövege",
                nameof(LeltarDataGridStilusBeallitasok.NavBevetelezesKapcsolatHatter) =>
                    "NAV – bevételezéshez kapcsolt számla háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavMasodikSzintKapcsolatHatter) =>
                    "NAV – második szinten összekapcsolt sorok háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavNyitottBevetelezesHatter) =>
                    "NAV – nyitott bevételezés háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavKulonlegesSzamlaHatter) =>
                    "NAV – különleges számla műveletcellájának háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavNyitottBevetelezesSzoveg) =>
                    "NAV – nyitott bevételezés szövege",
                nameof(LeltarDataGridStilusBeallitasok.NavKulonlegesSzamlaSzoveg) =>
                    "NAV – különleges számla műveletcellájának szövege",
                nameof(LeltarDataGridStilusBeallitasok.NavTetelEgyezesHatter) =>
                    "NAV – egyező tételek háttere",
                nameof(LeltarDataGridStilusBeallitasok.NavTetelEgyezesSzoveg) =>
                    "NAV – egyező tételek szövege",
                _ => tulajdonsagNev
            };
        }

        private void MunkalapPanel_IsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // The lower bar is updated right away, while the connection drawing is queued at
            // Loaded priority to run after the visibility change has been laid out.
            FrissitAlsoMunkalapSavLathatosagat();

            Dispatcher.BeginInvoke(
                (Action)RajzolKapcsolatot,
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Applies the edited style only after every check passes. It first pushes pending editor
        /// bindings, then rejects binding errors, a null edited style and a failed
        /// TryEllenorizEsNormalizal check, showing a message for each. On failure nothing is
        /// applied and false is returned. It does not save to the store.
        /// </summary>
        private bool TryAlkalmazSzerkesztettStilust()
        {
            // Binding values must be pushed first, or VanHibasKotes could not see a number the
            // user just typed and has not yet committed.
            FrissitSzerkesztoKoteseket(stilusSzerkesztoPanel);
            if (VanHibasKotes(stilusSzerkesztoPanel))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "Az egyik méretmezőben nem értelmezhető szám szerepel.",
                    "Megjelenési stílus",
                    MessageBoxImage.Warning);
                return false;
            }

            // Validation and normalisation work on Masolat() of the edited style, not on the
            // edited style itself.
            LeltarDataGridStilusBeallitasok jeloltStilus = szerkesztettMunkalapStilus?.Masolat();
            if (jeloltStilus == null)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A megjelenési stílus beállításai hibásak.",
                    "Megjelenési stílus",
                    MessageBoxImage.Warning);
                return false;
            }

            if (!jeloltStilus.TryEllenorizEsNormalizal(out string hibaUzenet))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    hibaUzenet,
                    "Megjelenési stílus",
                    MessageBoxImage.Warning);
                return false;
            }

            // The grid, the UI colour resources and the typography are updated in the same order
            // as at initialisation and when switching styles.
            AlkalmazLeltarDataGridStilust(jeloltStilus);
            UiSzinStilusAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                jeloltStilus.UiSzinek);
            UiKozpontiTipografiaAlkalmazo.Alkalmaz(
                FeluletiSzinEroforrasok(),
                jeloltStilus);

            alkalmazottMunkalapStilus = jeloltStilus;
            // The collection slot at the current index receives its own Masolat() of the
            // candidate, so a later save writes the normalised values.
            munkalapStilusGyujtemeny.Stilusok[
                munkalapStilusGyujtemeny.KivalasztottStilusIndex] =
                    jeloltStilus.Masolat();
            // The editor is rebuilt from the normalised candidate, so its fields show the values
            // that were actually applied.
            UjSzerkesztettStilus(jeloltStilus);
            return true;
        }
    }
}
