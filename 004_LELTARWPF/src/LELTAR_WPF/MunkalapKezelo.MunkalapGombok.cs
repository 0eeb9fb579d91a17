/*
 * Switches the active worksheet among the entries of munkalapok, redraws a row of radio-button
 * tabs for them, and rebuilds the hosted view for the selected one. A tab click goes to
 * MunkalapGomb_Click, then AktivMunkalapKivalasztasa, which sets aktivMunkalap and then calls
 * RajzolMunkalapGombokat and RajzolAktivMunkalapot in that order. All of these methods share
 * aktivMunkalap, the list-visibility flags and many cached control references, which
 * RajzolAktivMunkalapot nulls before it builds a new view. Changes to the sale item table also
 * lead back into the same redraw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LELTAR.Shared;


namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Returns false and changes nothing when the switch is refused: either a sheet with
        /// NavBevetelezes is being left and ElfogadAktivMunkalapSzerkesztest declines, or preparing
        /// the NAV view for the target fails. Passing navNezetElokeszitve as true skips both
        /// checks.
        /// </summary>
        private bool AktivMunkalapKivalasztasa(MunkalapAllapot munkalap, bool kijeloletlenulIsMaradhat = false, bool navNezetElokeszitve = false)
        {
            if (!navNezetElokeszitve && !ReferenceEquals(aktivMunkalap, munkalap) && aktivMunkalap?.NavBevetelezes != null && !ElfogadAktivMunkalapSzerkesztest())
                return false;

            // A null request with exactly one sheet falls back to it: if munkalapok holds one
            // entry and kijeloletlenulIsMaradhat is false, munkalap becomes munkalapok[0]. With
            // two or more sheets, null stays null and the host is emptied.
            if (munkalap == null && !kijeloletlenulIsMaradhat && munkalapok.Count == 1)
                munkalap = munkalapok[0];

            // The NAV view preparation is skipped while kulsoNezetLatszik is true.
            if (munkalap?.NavBevetelezes != null && !kulsoNezetLatszik && !navNezetElokeszitve && !ElokeszitNavMunkalapNezetet(munkalap))
                return false;

            using (FejlesztoiIdomeres.Mer("UI: munkalapváltás"))
            {
                // This runs while aktivMunkalap still refers to the previous sheet, so it must
                // stay before the assignment further down.
                RogzitAktivMunkalapPiszkozatBeviteleit(true);
                _aktivTetelGyorsFelviteliAdorner?.Felfuggeszt();
                if (termekKeresesView != null)
                    TorolTermekKeresesAllapotot();

                if (partnerKeresesView != null)
                    ElrejtPartnerKeresot();

                MegorizLezartBevetelezesGorgetest();
                // Clearing the return target and all four list flags means
                // FrissitAlsoMunkalapSavLathatosagat, called from RajzolMunkalapGombokat, shows
                // the bottom bar after any successful switch.
                aktivOnalloAlnezetVisszateresiCel = null;
                szallitolevelListaLatszik = false;
                bevetelezesListaLatszik = false;
                keszletkorrekcioListaLatszik = false;
                keszletkorrekcioSzerkesztesLatszik = false;
                aktivMunkalap = munkalap;
                munkalapPanel.Visibility = Visibility.Visible;
                RajzolMunkalapGombokat();
                RajzolAktivMunkalapot();
                return true;
            }
        }

        private void FrissitAlsoMunkalapSavLathatosagat()
        {
            // The bar is shown only when the worksheet panel is visible, none of the four list or
            // edit flags is set, and no return target is pending.
            alsoMunkalapSor.Visibility = munkalapPanel.Visibility == Visibility.Visible
                && !szallitolevelListaLatszik
                && !bevetelezesListaLatszik
                && !keszletkorrekcioListaLatszik
                && !keszletkorrekcioSzerkesztesLatszik
                && aktivOnalloAlnezetVisszateresiCel == null
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Discards and recreates every tab on each call, and sets IsChecked by reference equality
        /// with aktivMunkalap. Because of this, calling it again after a refused click restores the
        /// check mark to the sheet that is still active.
        /// </summary>
        private void RajzolMunkalapGombokat()
        {
            FrissitAlsoMunkalapSavLathatosagat();
            munkalapGombok.Children.Clear();
            RadioButton aktivGomb = null;
            foreach (MunkalapAllapot munkalap in munkalapok)
            {
                bool aktiv = ReferenceEquals(munkalap, aktivMunkalap);
                RadioButton gomb = new RadioButton
                {
                    Content = munkalap.Cim,
                    Tag = munkalap,
                    Style = (Style)FindResource("LeltarRadioButtonStilus"),
                    GroupName = "MunkalapFulek",
                    IsChecked = aktiv,
                    MinWidth = 145,
                    MinHeight = 38,
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(16, 0, 16, 0),
                    Cursor = Cursors.Hand
                };
                SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(gomb, true);
                gomb.Click += MunkalapGomb_Click;
                munkalapGombok.Children.Add(gomb);
                if (aktiv)
                    aktivGomb = gomb;
            }
            // A gombok a layout frissülése után kapnak helyet, ezért az aktív
            // fülre görgetés is csak az ezt követő render ciklusban működik.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The tab may be collapsed or not yet shown by the time this deferred callback
                // runs, so scrolling is attempted only if it is visible.
                if (aktivGomb?.IsVisible == true)
                    aktivGomb.BringIntoView();
                RajzolKapcsolatot();
            }), DispatcherPriority.Loaded);
            // Raised synchronously, so listeners run before the deferred scroll and
            // RajzolKapcsolatot.
            NezetValtozott?.Invoke();
        }

        private void MunkalapGomb_Click(object sender, RoutedEventArgs e)
        {
            // The target sheet travels in the button's Tag, and clicks from elements without one
            // are ignored.
            if (sender is FrameworkElement gombElem
                && gombElem.Tag is MunkalapAllapot munkalap)
            {
                if (!ElfogadAktivMunkalapSzerkesztest())
                {
                    // A kényszerített átirányítás visszaválasztja a művelet előtti fület.
                    RajzolMunkalapGombokat();
                    return;
                }

                // The return target is dropped only for sheets without a LezartBevetelezes.
                if (munkalap.LezartBevetelezes == null)
                    munkalap.VisszateresiCel = null;
                // The radio button has already checked itself, so a refused switch needs the
                // redraw to uncheck it again.
                if (!AktivMunkalapKivalasztasa(munkalap))
                    RajzolMunkalapGombokat();
            }
        }

        private void RajzolAktivMunkalapot()
        {
            // A NAV sheet whose external view is showing keeps its current content untouched.
            if (aktivMunkalap?.NavBevetelezes != null && kulsoNezetLatszik)
                return;
            using (FejlesztoiIdomeres.Mer("UI: munkalap újraépítése"))
            {
                // The Excel grid position is captured before the old view is torn down, so it can
                // be reapplied to the new one.
                Action megorzendoExcelHelyzet = MegorizExcelMunkaracsHelyzetet();

                // The references to controls of the outgoing view are nulled or emptied here, so
                // nothing keeps pointing at controls of the replaced view. The builders below
                // assign them again.
                frissitAktivPartnerFejlec = null;
                elfogadAltalanosKedvezmenyBevitelt = null;
                MegszakitExcelVonalkodHozzarendelest();
                ZarBeAktivTetelGyorsFelvitelt();

                BezarBevetelezesSorReszletSzerkesztoket(true);
                BezarEladasSorReszletSzerkesztot(_aktivEladasSorReszletSzerkeszto);
                aktivEladasRacs = null;
                frissitEladasKeszletPanelt = null;
                aktivBevetelezesRacs = null;
                aktivExcelBevetelezesForrasRacs = null;
                aktivExcelBevetelezesTorzsRacs = null;
                kozvetlenBankkartyasFizetendoFelirat = null;
                kozvetlenKeszpenzesFizetendoFelirat = null;
                szallitolevelTeljesOsszegFelirat = null;
                szallitolevelOsszegKeret = null;
                szallitolevelMostFelvittOsszegFelirat = null;
                szallitolevelFizetettKulonbozetFelirat = null;
                szallitolevelRendezendoFelirat = null;
                eladasBizonylatTipusGombok.Clear();
                eladasMasodikValasztasGombok.Clear();
                eladasSzamlaFormaGombok.Clear();
                eladasKeszpenzValasztasGomb = null;
                eladasMasodikValasztasSor = null;
                eladasHarmadikValasztasSor = null;
                eladasNegyedikValasztasSor = null;
                eladasNyugtaLezarasGomb = null;
                eladasNyugtaNyomtatassalLezarasGomb = null;
                eladasSzallitolevelFelreteszGomb = null;
                eladasSzamlaLezarasGomb = null;
                szallitolevelLezarasaGombok.Clear();
                teteltIgenyloEladasMuveletGombok.Clear();
                inaktivLezarasnalHalvanyitandoEladasElemek.Clear();
                partnerNelkulFigyelmeztetoEladasElemek.Clear();

                // With no active sheet the host is simply emptied. This happens after the
                // references were cleared, so none of them survives.
                if (aktivMunkalap == null)
                {
                    aktivMunkalapHost.Content = null;
                    return;
                }

                // Closed and NAV sheets get dedicated views and return early, skipping row-editor
                // reopening, the draft continuation and the Excel position restore.
                if (aktivMunkalap.Tipus == MunkalapTipus.LezartBevetelezes)
                {
                    aktivMunkalapHost.Content = LezartBevetelezesMunkalapNezete(aktivMunkalap);
                    return;
                }

                if (aktivMunkalap.NavBevetelezes != null)
                {
                    aktivMunkalapHost.Content = NavBevetelezesMunkalapNezete(aktivMunkalap);
                    return;
                }

                Border munkalapKeret = new()
                {
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0)
                };
                munkalapKeret.Child = aktivMunkalap.Tipus == MunkalapTipus.Bevetelezes
                    ? LetrehozBevetelezesMunkalapot(aktivMunkalap)
                    : LetrehozEladasMunkalapot(aktivMunkalap);
                aktivMunkalapHost.Content = munkalapKeret;
                // This field was nulled above, so it is non-null only if
                // LetrehozBevetelezesMunkalapot has just assigned it.
                if (aktivBevetelezesRacs != null)
                {
                    // Forcing layout makes the grid's rows exist before row views are looked up
                    // for the editors being reopened.
                    aktivMunkalapHost.UpdateLayout();
                    // The loop walks a copy of the keys, so it is unaffected if the dictionary
                    // changes while editors are opened.
                    foreach (DataRow sor in new List<DataRow>(aktivMunkalap.NyitottBevetelezesiSorPufferek.Keys))
                    {
                        // Buffered rows that were deleted or detached since their editor was
                        // opened are skipped.
                        if (sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached)
                        {
                            aktivBevetelezesRacs.SelectedItem = KeresBevetelezesSzerkesztoSorNezetet(aktivBevetelezesRacs, sor);
                            NyitBevetelezesSorReszletSzerkesztot(aktivMunkalap, aktivBevetelezesRacs, false);
                        }
                    }
                }

                UtemezFelkeszBevetelezesFolytatasat(aktivMunkalap, aktivBevetelezesRacs);
                FolytatAktivMunkalapPiszkozatot();

                // The position is applied three times: immediately, after Loaded and at
                // ContextIdle. This way it holds even if later layout passes move the grid again.
                if (megorzendoExcelHelyzet != null)
                {
                    megorzendoExcelHelyzet();
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, megorzendoExcelHelyzet);
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, megorzendoExcelHelyzet);
                }
            }
        }

        private void EladasTetelTablaMegvaltozott(object sender, DataRowChangeEventArgs e)
        {
            // While the master-data refresh flag is set, row changes trigger nothing.
            if (torzsadatFrissitesFut)
                return;

            // A full rebuild happens only when MunkalapUzletiLogika asks for one. The button
            // states and the stock panel refresh on every other change.
            if (MunkalapUzletiLogika.EladasTetelValtozasUjrarajzolastIgenyel(aktivMunkalap))
                RajzolAktivMunkalapot();

            FrissitTeteltIgenyloEladasMuveletGombAllapot();
            FrissitNyugtaLezarasaGombAllapot();
            frissitEladasKeszletPanelt?.Invoke();
        }
    }
}
