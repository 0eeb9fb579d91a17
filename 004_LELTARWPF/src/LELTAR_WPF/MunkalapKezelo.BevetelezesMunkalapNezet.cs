/*
 * Event handlers and refresh logic for an open goods-receipt worksheet, plus small helper classes
 * used elsewhere in MunkalapKezelo. Button clicks are routed to the owning kezelo, often through
 * optional delegates, and most of them first require any active row-detail editor to accept its
 * edit. Item-table changes, cost and total changes, Excel row changes and master-data row changes
 * all lead back to FrissitMuveletGombokat and FrissitJavitasGombot, which decide whether the Close
 * button is enabled and what its tooltip shows. Leiratkozas detaches the same handlers when the
 * view goes away. The remaining classes hold a value for a predicate method, keep the autosave
 * status label current, align a totals panel under a DataGrid, and drive the read-only view of a
 * closed receipt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        private sealed partial class BevetelezesMunkalapNezet
        {
            /// <summary>
            /// Adding an item passes up to two gates. In correction mode the active row-detail
            /// editor must accept its edit. Then the header check must report TetelFelviheto true.
            /// Only after both does the product search open.
            /// </summary>
            internal void TetelHozzaadasaKattintas(object sender, RoutedEventArgs e)
            {
                if (lezartJavitas && !kezelo.ElfogadAktivBevetelezesSorReszletSzerkesztot())
                {
                    return;
                }

                BevetelezesFejlecEllenorzesEredmeny ellenorzes = kezelo.BevetelezesFejlecEllenorzeseKerve?.Invoke(bevetelezesiAdatok);
                // A missing delegate or a null result counts as a refusal, because null is not
                // equal to true.
                if (ellenorzes?.TetelFelviheto != true)
                {
                    if (!string.IsNullOrWhiteSpace(ellenorzes?.Uzenet))
                    {
                        kezelo.FelhasznaloiUzenetKerve?.Invoke(ellenorzes.Uzenet, "Bevételezési fejléc", MessageBoxImage.Warning);
                    }
                    // The header state is redrawn even when there is no message, so the fields
                    // that block adding stay visible.
                    frissitFejlecAllapot?.Invoke();
                    return;
                }

                kezelo.MutatTermekKeresot(munkalap, false);
            }

            internal void TetelModositasaKattintas(object sender, RoutedEventArgs e)
            {
                kezelo.NyitBevetelezesSorReszletSzerkesztot(munkalap, tetelRacs, true);
            }

            internal void TetelTorleseKattintas(object sender, RoutedEventArgs e)
            {
                // The selected row is passed on without a null check, so a call with nothing
                // selected reaches TorolNyitottBevetelezesiTetelt with whatever KijeloltTetelSor
                // returned.
                DataRow sor = MunkalapKezelo.KijeloltTetelSor(tetelRacs);
                kezelo.TorolNyitottBevetelezesiTetelt(munkalap, tetelRacs, sor);
            }

            internal void TetelKijelolesValtozott(object sender, SelectionChangedEventArgs e)
            {
                // Delete follows the selection but is only allowed outside correction mode. Modify
                // always gets false for the same flag.
                MunkalapKezelo.FrissitKijeloltTetelTorlesGombAllapotot(kijeloltTetelTorlese, tetelRacs, !lezartJavitas);
                MunkalapKezelo.FrissitKijeloltTetelModositasGombAllapotot(kijeloltTetelModositasa, tetelRacs, false);
            }

            internal void ExcelImportKattintas(object sender, RoutedEventArgs e)
            {
                kezelo.ExcelBevetelezesImportKerve?.Invoke(bevetelezesiAdatok);
            }

            /// <summary>
            /// Three paths. An unchanged correction only returns to the previous view. An Excel
            /// import either finishes column mapping or transfers the rows. Otherwise the worksheet
            /// is closed, in correction mode only after the row-detail editor accepts.
            /// </summary>
            internal void BezarKattintas(object sender, RoutedEventArgs e)
            {
                // This branch runs when FrissitJavitasGombot shows the button as "Vissza", meaning
                // neither the receipt data nor the row-detail grid holds unsaved changes.
                if (lezartJavitas
                    && !MunkalapUzletiLogika.VanMentetlenBevetelezesValtozas(bevetelezesiAdatok)
                    && !kezelo.VanBevetelezesSorReszletValtozas(tetelRacs))
                {
                    kezelo.BezarBevetelezesSorReszletSzerkesztoket(false);
                    // If the closed-receipt view can be shown again, the worksheet stays as it is
                    // and nothing else happens.
                    if (kezelo.VisszavaltLezartBevetelezesNezetre(munkalap))
                    {
                        return;
                    }

                    // The return target is read before the worksheet is closed. If the worksheet
                    // has none, the receipt list is used.
                    AlnezetVisszateresiCel cel = munkalap.VisszateresiCel ?? kezelo.KeszitBevetelezesListaVisszateresiCelt(null);
                    kezelo.ZarBevetelezesMunkalapot(bevetelezesiAdatok);
                    cel?.Visszater();
                    return;
                }

                if (excelImportAllapot != null)
                {
                    // Pending cell edits are committed before the row edit, so imported values are
                    // current. If either commit returns false, as DataGrid does when validation
                    // fails, the close is abandoned.
                    if (!tetelRacs.CommitEdit(DataGridEditingUnit.Cell, true) || !tetelRacs.CommitEdit(DataGridEditingUnit.Row, true))
                    {
                        return;
                    }

                    // While column mapping is open, Close finishes the mapping instead of
                    // transferring. A failure is shown to the user. Success redraws the worksheet
                    // into the row view.
                    if (excelImportAllapot.MappingNyitva)
                    {
                        if (!excelImportAllapot.TryBefejezMappinget(out string hiba))
                        {
                            kezelo.FelhasznaloiUzenetKerve?.Invoke(hiba, "Excel oszlopegyeztetés", MessageBoxImage.Warning);
                            return;
                        }
                        kezelo.RajzolAktivMunkalapot();
                        return;
                    }

                    // The rounding approval is saved before the transfer delegate runs, because
                    // that delegate may replace it. The finally block restores it even if the
                    // transfer throws. The worksheet is refreshed only when the reference actually
                    // changed.
                    BevetelezesKerekitesJovahagyas jovahagyas = bevetelezesiAdatok.KerekitesJovahagyas;
                    bool atadva;
                    try
                    {
                        // A missing transfer delegate counts as not transferred, so the worksheet
                        // stays open.
                        atadva = kezelo.ExcelBevetelezesAtadasaKerve?.Invoke(bevetelezesiAdatok) ?? false;
                    }
                    finally
                    {
                        if (!ReferenceEquals(jovahagyas, bevetelezesiAdatok.KerekitesJovahagyas))
                        {
                            bevetelezesiAdatok.KerekitesJovahagyas = jovahagyas;
                            kezelo.FrissitBevetelezesMunkalapot(bevetelezesiAdatok);
                        }
                    }

                    if (atadva)
                    {
                        kezelo.BeveteliMunkalapBezarasa(munkalap);
                    }
                    return;
                }

                // Outside correction mode the worksheet closes directly. In correction mode the
                // active row-detail editor must accept first.
                if (!lezartJavitas || kezelo.ElfogadAktivBevetelezesSorReszletSzerkesztot())
                {
                    kezelo.BeveteliMunkalapBezarasa(munkalap);
                }
            }

            internal void ExcelTetelekElveteseKattintas(object sender, RoutedEventArgs e)
            {
                // The import is kept unless the confirmation dialog returns true.
                if (!NegyjegyuMegerositoWindow.Megerosit(
                    Window.GetWindow(kezelo),
                    "Exceles tételek elvetése",
                    "Az Exceles sorok és a hozzájuk megadott tételkötések elvesznek. A bevételezési munkalap és a már mentett terméktörzs-adatok megmaradnak.",
                    "Exceles tételek elvetése"))
                {
                    return;
                }

                // Clearing the import state drops the Excel rows and their item links. The redraw
                // then rebuilds the worksheet from the normal item table.
                bevetelezesiAdatok.ExcelImportAllapot = null;
                kezelo.RajzolAktivMunkalapot();
            }

            internal void FelretetelKattintas(object sender, RoutedEventArgs e)
            {
                kezelo.BevetelezesFelretetele(munkalap);
            }

            internal void ElvetesKattintas(object sender, RoutedEventArgs e)
            {
                kezelo.BevetelezesElveteseKerve?.Invoke(bevetelezesiAdatok);
            }

            internal void SztornoKattintas(object sender, RoutedEventArgs e)
            {
                // The reversal request is sent only after the active row-detail editor accepts, so
                // an open edit blocks it.
                if (!kezelo.ElfogadAktivBevetelezesSorReszletSzerkesztot())
                {
                    return;
                }

                kezelo.BevetelezesSztornozasaKerve?.Invoke(bevetelezesiAdatok);
            }

            internal void VisszaKattintas(object sender, RoutedEventArgs e)
            {
                // Every active item editor of this receipt must accept before going back.
                // Otherwise the view stays open.
                if (!kezelo.ElfogadAktivBevetelezesTetelSzerkesztoket(bevetelezesiAdatok))
                {
                    return;
                }

                visszateresiCel.Visszater();
            }

            /// <summary>
            /// Discarding cancels the cell edit before the row edit, cancels any quick-entry
            /// adorner, and closes the row-detail editors without keeping changes. It then takes
            /// the same return path as closing an unchanged correction.
            /// </summary>
            internal void ValtozasokElveteseKattintas(object sender, RoutedEventArgs e)
            {
                tetelRacs.CancelEdit(DataGridEditingUnit.Cell);
                tetelRacs.CancelEdit(DataGridEditingUnit.Row);
                kezelo._aktivTetelGyorsFelviteliAdorner?.Megse();
                kezelo.BezarBevetelezesSorReszletSzerkesztoket(false);
                if (kezelo.VisszavaltLezartBevetelezesNezetre(munkalap))
                {
                    return;
                }

                AlnezetVisszateresiCel cel = munkalap.VisszateresiCel ?? kezelo.KeszitBevetelezesListaVisszateresiCelt(null);
                kezelo.ZarBevetelezesMunkalapot(bevetelezesiAdatok);
                cel?.Visszater();
            }

            /// <summary>
            /// Sets the Close button's enabled state and tooltip. The base state depends on whether
            /// rows exist: with an import, the source rows while mapping is open, otherwise the
            /// import rows; without an import, any non-deleted item. A FAD error and a failed
            /// invoice check disable it unless mapping is open. The sale-price check only runs
            /// without an import. Example: no import, items present, no FAD error, price error "p"
            /// gives a disabled button with tooltip "p".
            /// </summary>
            internal void FrissitMuveletGombokat()
            {
                // While identification runs, every button keeps its state from the last refresh.
                if (excelImportAllapot?.AzonositasFolyamatban ?? false)
                {
                    return;
                }

                bool vanTetel = MunkalapUzletiLogika.VanNemToroltTetel(tetelTabla);
                frissitExcelImportGombAllapot();
                bezar.IsEnabled = excelImportAllapot != null
                    ? (excelImportAllapot.MappingNyitva ? excelImportAllapot.ForrasSorok.Count > 0 : excelImportAllapot.Sorok.Count > 0)
                    : vanTetel;

                // With an import, FAD is checked against the import database's "leltar" table when
                // it has one. Otherwise kezelo.termekTabla is used.
                string fadHiba = BevetelezesFadEllenorzo.MunkalapHiba(
                    bevetelezesiAdatok,
                    excelImportAllapot?.Adatbazis?.Tables["leltar"] ?? kezelo.termekTabla);
                fadAllapot.Text = fadHiba ?? "";
                fadAllapot.Visibility = string.IsNullOrEmpty(fadHiba) ? Visibility.Collapsed : Visibility.Visible;
                if (excelImportAllapot?.MappingNyitva != true && !string.IsNullOrEmpty(fadHiba))
                {
                    bezar.IsEnabled = false;
                }

                string arHiba = excelImportAllapot == null
                    ? BevetelezesEladasiArEllenorzo.MunkalapHiba(bevetelezesiAdatok, kezelo.termekTabla)
                    : null;
                if (!string.IsNullOrEmpty(arHiba))
                {
                    bezar.IsEnabled = false;
                }
                // The tooltip is also reassigned when the button is enabled, and becomes null when
                // neither check reports an error.
                bezar.ToolTip = fadHiba ?? arHiba;

                // The invoice-check display is refreshed through its delegate. The check is then
                // run again here to decide the button state.
                frissitSzamlaEllenorzest();
                BevetelezesSzamlaEllenorzes szamlaEllenorzes = BevetelezesSzamlaEllenorzo.Ellenoriz(bevetelezesiAdatok, kezelo.termekTabla);
                if (excelImportAllapot?.MappingNyitva != true && !szamlaEllenorzes.Engedelyezett)
                {
                    bezar.IsEnabled = false;
                    // The invoice message is shown only when neither the FAD nor the price check
                    // produced a message.
                    bezar.ToolTip = fadHiba ?? arHiba ?? szamlaEllenorzes.Uzenet;
                }

                // Selection-based buttons are only refreshed for the normal item table.
                if (excelImportAllapot == null)
                {
                    MunkalapKezelo.FrissitKijeloltTetelTorlesGombAllapotot(kijeloltTetelTorlese, tetelRacs, !lezartJavitas);
                    MunkalapKezelo.FrissitKijeloltTetelModositasGombAllapotot(kijeloltTetelModositasa, tetelRacs, false);
                }
            }

            /// <summary>
            /// Only acts in correction mode. With changes, the Close button becomes "Javítás
            /// mentése" and is enabled only when items exist and the FAD, price and invoice checks
            /// all pass. Without changes it is an always-enabled "Vissza" with no tooltip. It
            /// ignores any Excel import and always validates against kezelo.termekTabla.
            /// </summary>
            internal void FrissitJavitasGombot()
            {
                if (!lezartJavitas)
                {
                    return;
                }

                bool valtozott = MunkalapUzletiLogika.VanMentetlenBevetelezesValtozas(bevetelezesiAdatok)
                    || kezelo.VanBevetelezesSorReszletValtozas(tetelRacs);
                valtozasokElvetese.Visibility = valtozott ? Visibility.Visible : Visibility.Collapsed;
                bezar.Content = valtozott ? "Javítás mentése" : "Vissza";
                bezar.IsEnabled = !valtozott
                    || (MunkalapUzletiLogika.VanNemToroltTetel(tetelTabla)
                        && string.IsNullOrEmpty(BevetelezesFadEllenorzo.MunkalapHiba(bevetelezesiAdatok, kezelo.termekTabla))
                        && string.IsNullOrEmpty(BevetelezesEladasiArEllenorzo.MunkalapHiba(bevetelezesiAdatok, kezelo.termekTabla))
                        && BevetelezesSzamlaEllenorzo.Ellenoriz(bevetelezesiAdatok, kezelo.termekTabla).Engedelyezett);
                if (!valtozott)
                {
                    bezar.ToolTip = null;
                }
            }

            internal void FrissitOsszesGombot()
            {
                // Order matters: FrissitJavitasGombot runs second, so in correction mode its
                // IsEnabled, Content and ToolTip override those set by the action refresh.
                frissitMuveletGombAllapot();
                frissitJavitasGomb();
            }

            internal void TetelSorValtozott(object sender, DataRowChangeEventArgs e)
            {
                // A user change to an item clears the rounding approval. Changes made while
                // kezelo.torzsadatFrissitesFut is set leave it intact.
                if (!kezelo.torzsadatFrissitesFut)
                {
                    bevetelezesiAdatok.KerekitesJovahagyas = null;
                }
                frissitMuveletGombAllapot();
                frissitJavitasGomb();
            }

            internal void TorzsSorValtozott(object sender, DataRowChangeEventArgs e)
            {
                // AcceptChanges raises RowChanged with DataRowAction.Commit. Those events are
                // skipped because they only commit values that were already handled.
                if (e.Action == DataRowAction.Commit)
                {
                    return;
                }
                frissitMuveletGombAllapot();
                frissitJavitasGomb();
            }

            internal void VegosszegValtozott(object sender, EventArgs e)
            {
                frissitVegosszegAllapot();
            }

            internal void KoltsegValtozott(object sender, EventArgs e)
            {
                // A cost change clears the rounding approval before the totals are redrawn, unlike
                // a plain total change.
                bevetelezesiAdatok.KerekitesJovahagyas = null;
                frissitVegosszegAllapot();
            }

            internal void ExcelSorTulajdonsagValtozott(object sender, PropertyChangedEventArgs e)
            {
                frissitMuveletGombAllapot();
            }

            /// <summary>
            /// Keeps the PropertyChanged subscriptions equal to the current Excel rows. The copy
            /// lets rows be removed from fadFigyeltSorok while looping. Add returns true only for a
            /// new row, so no row is subscribed twice. excelImportAllapot must not be null here.
            /// </summary>
            internal void FadFigyelesSzinkronizalasa()
            {
                foreach (ExcelBevetelezesSorModel sor in new List<ExcelBevetelezesSorModel>(fadFigyeltSorok))
                {
                    if (!excelImportAllapot.Sorok.Contains(sor))
                    {
                        sor.PropertyChanged -= excelFadValtozas;
                        fadFigyeltSorok.Remove(sor);
                    }
                }

                foreach (ExcelBevetelezesSorModel sor in excelImportAllapot.Sorok)
                {
                    if (fadFigyeltSorok.Add(sor))
                    {
                        sor.PropertyChanged += excelFadValtozas;
                    }
                }
            }

            internal void ExcelSorokValtoztak(object sender, NotifyCollectionChangedEventArgs e)
            {
                // The subscriptions are resynced before the buttons are refreshed, so later
                // property edits on new rows also trigger refreshes.
                szinkronizalFadFigyelest();
                frissitMuveletGombAllapot();
            }

            /// <summary>
            /// Detaches every handler this view attached. fadTorzs and the import state may be
            /// null, so they are checked first. fadFigyeltSorok is not emptied.
            /// </summary>
            internal void Leiratkozas(object sender, RoutedEventArgs e)
            {
                tetelTabla.RowChanged -= tetelValtozas;
                tetelTabla.RowDeleted -= tetelValtozas;
                bevetelezesiAdatok.SzamlaVegosszegekValtoztak -= vegosszegValtozas;
                bevetelezesiAdatok.JarulekosKoltsegekValtoztak -= koltsegValtozas;
                if (fadTorzs != null)
                {
                    fadTorzs.RowChanged -= torzsValtozas;
                }
                if (excelImportAllapot != null)
                {
                    excelImportAllapot.Sorok.CollectionChanged -= excelSorokValtozas;
                    excelImportAllapot.AzonositasBefejezodott -= vegosszegValtozas;
                }
                foreach (ExcelBevetelezesSorModel sor in fadFigyeltSorok)
                {
                    sor.PropertyChanged -= excelFadValtozas;
                }
                // The shared delegate is cleared only if it is still this view's own, so a newer
                // view that registered its own is not cut off.
                if (ReferenceEquals(kezelo.frissitBevetelezesJavitasGomb, frissitJavitasGomb))
                {
                    kezelo.frissitBevetelezesJavitasGomb = null;
                }
            }
        }

        /// <summary>
        /// Shows the receipt's autosave status text and, when there is one, the autosave error as a
        /// tooltip, for as long as the label is loaded.
        /// </summary>
        private sealed class MentesAllapotKijelzo
        {
            public TextBlock mentesAllapot;
            public BevetelezesMunkalapNezet nezet;

            internal void FrissitMentesAllapot(object sender, EventArgs e)
            {
                mentesAllapot.Text = nezet.bevetelezesiAdatok.AutomatikusMentesAllapot;
                // An empty error gives no tooltip rather than an empty one.
                mentesAllapot.ToolTip = string.IsNullOrEmpty(nezet.bevetelezesiAdatok.AutomatikusMentesHiba)
                    ? null
                    : nezet.bevetelezesiAdatok.AutomatikusMentesHiba;
            }

            internal void Betoltve(object sender, RoutedEventArgs e)
            {
                // Removing before adding means repeated Loaded events leave only one subscription.
                // The immediate call shows the current status without waiting for a change.
                nezet.bevetelezesiAdatok.AutomatikusMentesAllapotValtozott -= FrissitMentesAllapot;
                nezet.bevetelezesiAdatok.AutomatikusMentesAllapotValtozott += FrissitMentesAllapot;
                FrissitMentesAllapot(null, EventArgs.Empty);
            }

            internal void Kirakva(object sender, RoutedEventArgs e)
            {
                // Unloading detaches the handler. A later Loaded attaches it again.
                nezet.bevetelezesiAdatok.AutomatikusMentesAllapotValtozott -= FrissitMentesAllapot;
            }
        }

        /// <summary>
        /// Holds an id for a predicate. A worksheet matches when its NavBevetelezes link has
        /// BevetelezesId equal to id. A worksheet without a link never matches.
        /// </summary>
        private sealed class NavBevetelezesSzuroA
        {
            public int id;

            internal bool Egyezik(MunkalapAllapot m)
            {
                NavBevetelezesiMunkalapKapcsolat kapcsolat = m.NavBevetelezes;
                if (kapcsolat == null)
                {
                    return false;
                }
                return kapcsolat.BevetelezesId == id;
            }
        }

        /// <summary>
        /// Uses the same matching rule as NavBevetelezesSzuroA, with its own id.
        /// </summary>
        private sealed class NavBevetelezesSzuroB
        {
            public int id;

            internal bool Egyezik(MunkalapAllapot m)
            {
                NavBevetelezesiMunkalapKapcsolat kapcsolat = m.NavBevetelezes;
                if (kapcsolat == null)
                {
                    return false;
                }
                return kapcsolat.BevetelezesId == id;
            }
        }

        /// <summary>
        /// Uses the same matching rule as NavBevetelezesSzuroA, with its own id.
        /// </summary>
        private sealed class NavBevetelezesSzuroC
        {
            public int id;

            internal bool Egyezik(MunkalapAllapot m)
            {
                NavBevetelezesiMunkalapKapcsolat kapcsolat = m.NavBevetelezes;
                if (kapcsolat == null)
                {
                    return false;
                }
                return kapcsolat.BevetelezesId == id;
            }
        }

        /// <summary>
        /// Uses the same matching rule as NavBevetelezesSzuroA, with its own id.
        /// </summary>
        private sealed class NavBevetelezesSzuroD
        {
            public int id;

            internal bool Egyezik(MunkalapAllapot m)
            {
                NavBevetelezesiMunkalapKapcsolat kapcsolat = m.NavBevetelezes;
                if (kapcsolat == null)
                {
                    return false;
                }
                return kapcsolat.BevetelezesId == id;
            }
        }

        /// <summary>
        /// Uses the same matching rule as NavBevetelezesSzuroA, with its own id.
        /// </summary>
        private sealed class NavBevetelezesSzuroE
        {
            public int id;

            internal bool Egyezik(MunkalapAllapot m)
            {
                NavBevetelezesiMunkalapKapcsolat kapcsolat = m.NavBevetelezes;
                if (kapcsolat == null)
                {
                    return false;
                }
                return kapcsolat.BevetelezesId == id;
            }
        }

        /// <summary>
        /// Three predicates over worksheets, fed by the fields set on this object: equal Kulcs with
        /// the stored draft state, equal sales SzallitolevelId, or equal receipt BevetelezesId.
        /// Worksheets without sales or receipt data never match the last two.
        /// </summary>
        private sealed class PiszkozatMunkalapKereso
        {
            public MunkalapPiszkozatSzerializalo.Allapot allapot;
            public int szallitolevelId;
            public int bevetelezesId;

            internal bool AzonosKulcs(MunkalapAllapot m)
            {
                return m.Kulcs == allapot.Kulcs;
            }

            internal bool AzonosSzallitolevel(MunkalapAllapot x)
            {
                EladasiMunkalapAdatok adatok = x.EladasiAdatok;
                if (adatok == null)
                {
                    return false;
                }
                return adatok.SzallitolevelId == szallitolevelId;
            }

            internal bool AzonosBevetelezes(MunkalapAllapot x)
            {
                BevetelezesiMunkalapAdatok adatok = x.BevetelezesiAdatok;
                if (adatok == null)
                {
                    return false;
                }
                return adatok.BevetelezesId == bevetelezesId;
            }
        }

        /// <summary>
        /// Null termek_id values are rejected before conversion, so Convert.ToInt32 never sees
        /// DBNull.
        /// </summary>
        private sealed class TermekSorSzuro
        {
            public int termekId;

            internal bool TermekSor(DataRowView sor)
            {
                return !sor.Row.IsNull("termek_id") && Convert.ToInt32(sor.Row["termek_id"]) == termekId;
            }
        }

        /// <summary>
        /// Aligns a totals Border under the row-detail grid. Columns 1 to 3 of its inner Grid
        /// follow the net column, the gap, and the gross column, and its right margin ends it at
        /// the gross column's right edge. It is re-run on size changes through MeretValtozott.
        /// </summary>
        private sealed class SorReszletOsszesitoIgazito
        {
            public DataGrid racs;
            public Border osszesito;
            public DataGridColumn netto;
            public DataGridColumn brutto;
            public Grid tartalom;

            internal DataGridColumn KeresOszlop(string nev, string reszletNev)
            {
                // Brackets are trimmed from SortMemberPath before comparing with nev, so "[x]"
                // matches "x". reszletNev must match the path exactly.
                return racs.Columns.FirstOrDefault(c => c.SortMemberPath.Trim('[', ']') == nev || c.SortMemberPath == reszletNev);
            }

            internal void IgazitOsszesitot()
            {
                FrameworkElement szulo = osszesito.Parent as FrameworkElement;
                // Nothing is done before the parent has a width, for example before the first
                // layout pass.
                if (szulo == null || szulo.ActualWidth <= 0d)
                {
                    return;
                }

                // If either column is hidden, or net is not left of gross, alignment is dropped:
                // horizontal margins become 0 and columns 1 to 3 go back to Auto.
                if (netto.Visibility != Visibility.Visible || brutto.Visibility != Visibility.Visible || netto.DisplayIndex >= brutto.DisplayIndex)
                {
                    osszesito.Margin = new Thickness(0d, osszesito.Margin.Top, 0d, osszesito.Margin.Bottom);
                    for (int i = 1; i < 4; i++)
                    {
                        if (!tartalom.ColumnDefinitions[i].Width.IsAuto)
                        {
                            tartalom.ColumnDefinitions[i].Width = GridLength.Auto;
                        }
                    }
                    return;
                }

                // Each summary child in Grid column 1 (net) or 3 (gross) is measured with
                // unlimited space. The matching DataGrid column's MinWidth is raised when the
                // widest child exceeds it by more than half a pixel. It is never lowered.
                foreach ((DataGridColumn oszlop, int racsOszlop) in new[] { (netto, 1), (brutto, 3) })
                {
                    double legszelesebb = 0d;
                    foreach (FrameworkElement elem in tartalom.Children)
                    {
                        if (Grid.GetColumn(elem) == racsOszlop)
                        {
                            elem.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            legszelesebb = Math.Max(legszelesebb, elem.DesiredSize.Width);
                        }
                    }
                    if (legszelesebb > oszlop.MinWidth + 0.5)
                    {
                        oszlop.MinWidth = legszelesebb;
                    }
                }

                // Start offsets are found by summing visible column widths in display order, after
                // the left border and row header. Example: border 1, header 20, widths 50, 80
                // (net), 30, 90 (gross) give a net start of 71 and a gross start of 181.
                double pozicio = racs.BorderThickness.Left + racs.RowHeaderActualWidth;
                double nettoKezdet = 0d;
                double bruttoKezdet = 0d;
                foreach (DataGridColumn oszlop in racs.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex))
                {
                    if (ReferenceEquals(oszlop, netto))
                    {
                        nettoKezdet = pozicio;
                    }
                    if (ReferenceEquals(oszlop, brutto))
                    {
                        bruttoKezdet = pozicio;
                    }
                    pozicio += MunkalapKezelo.SorReszletOszlopSzelesseg(oszlop);
                }

                ScrollViewer gorgeto = MunkalapKezelo.KeresReszletGorgetot(racs);
                double nettoSzelesseg = MunkalapKezelo.SorReszletOszlopSzelesseg(netto);
                double bruttoSzelesseg = MunkalapKezelo.SorReszletOszlopSzelesseg(brutto);
                // The gross end is first computed from the offsets, less the horizontal scroll, in
                // the parent's coordinates. A realized gross header's right edge replaces this
                // value when one is found. It is then capped at the grid's right edge.
                double bruttoVege = racs.TranslatePoint(new Point(bruttoKezdet + bruttoSzelesseg - (gorgeto?.HorizontalOffset ?? 0d), 0d), szulo).X;
                DataGridColumnHeader fejlec = MunkalapKezelo.OsszesitoLeszarmazottak(racs)
                    .OfType<DataGridColumnHeader>()
                    .FirstOrDefault(h => h.Column == brutto);
                if (fejlec != null)
                {
                    bruttoVege = fejlec.TranslatePoint(new Point(fejlec.ActualWidth, 0d), szulo).X;
                }
                bruttoVege = Math.Min(bruttoVege, racs.TranslatePoint(new Point(racs.ActualWidth, 0d), szulo).X);

                // The right margin grows by the distance the summary's right edge sits past the
                // gross end, less its border and padding, and is never negative. Example: margin
                // 10, summary right 500, gross end 450, border 1, padding 4 give 55.
                double jobbMargo = Math.Max(0d,
                    osszesito.Margin.Right
                    + osszesito.TranslatePoint(new Point(osszesito.ActualWidth, 0d), szulo).X
                    - bruttoVege
                    - osszesito.BorderThickness.Right
                    - osszesito.Padding.Right);
                Thickness margo = osszesito.Margin;
                // Differences under half a pixel are ignored, so repeated size events do not keep
                // reassigning the margin.
                if (Math.Abs(margo.Right - jobbMargo) > 0.5)
                {
                    osszesito.Margin = new Thickness(margo.Left, margo.Top, jobbMargo, margo.Bottom);
                }

                // From the earlier example: net 80, gap 181 − 71 − 80 = 30, gross 90. The gap is
                // clamped at 0.
                double[] szelessegek = { nettoSzelesseg, Math.Max(0d, bruttoKezdet - nettoKezdet - nettoSzelesseg), bruttoSzelesseg };
                for (int i = 0; i < szelessegek.Length; i++)
                {
                    ColumnDefinition oszlopDefinicio = tartalom.ColumnDefinitions[i + 1];
                    if (oszlopDefinicio.Width.IsAbsolute && Math.Abs(oszlopDefinicio.Width.Value - szelessegek[i]) <= 0.5)
                    {
                        continue;
                    }
                    oszlopDefinicio.Width = new GridLength(szelessegek[i]);
                }
            }

            internal void MeretValtozott(object sender, EventArgs e)
            {
                IgazitOsszesitot();
            }
        }

        private sealed class TermekTetelSzuro
        {
            public int termekId;

            /// <summary>
            /// A plain equality on TermekId. A termekId of 0 matches items without a product.
            /// </summary>
            internal bool TermekTetel(BevetelezesTetelElem sor)
            {
                return sor.TermekId == termekId;
            }
        }

        private sealed partial class LezartBevetelezesNezet
        {
            public BevetelezesListaElem bevetelezes;
            public MunkalapKezelo kezelo;
            public MunkalapAllapot munkalap;
            public DataGrid tetelRacs;
            public TextBlock szamlaVegosszegek;
            /// <summary>
            /// Both arrays need at least three entries. Index 0 holds items with a product, 1 items
            /// whose TermekId is 0, and 2 all items.
            /// </summary>
            public PenzErtekMegjelenito[] nettoErtekek;
            public PenzErtekMegjelenito[] bruttoErtekek;
            public ScrollViewer gorgeto;
            public double fuggoleges;
            public double vizszintes;
            public object felsoTetel;
            public double felsoSorY;
            public bool vanGorgetesiAllapot;
            public int gorgetesGeneracio;
            public Grid gyoker;
            public Button vissza;
            public TextBlock cim;
            public TextBlock fejlecAdat;
            public WrapPanel muveletek;
            public Action<BevetelezesListaElem> frissitTeteleket;
            public Action<IEnumerable<BevetelezesTetelElem>> frissitKoltsegFejlecet;

            internal void MegnyitasKattintas(object sender, RoutedEventArgs e)
            {
                // Voided receipts are not reopened. Otherwise the reopen request keeps this
                // worksheet's return target.
                if (bevetelezes.Ervenytelenitve)
                {
                    return;
                }
                kezelo.KerBevetelezesMegnyitast(bevetelezes.BevetelezesId, munkalap.VisszateresiCel);
            }

            internal void VisszaKattintas(object sender, RoutedEventArgs e)
            {
                munkalap.VisszateresiCel.Visszater();
            }

            internal void BezarasKattintas(object sender, RoutedEventArgs e)
            {
                kezelo.BezarLezartBevetelezesMunkalapot(munkalap);
            }

            internal void FrissitTeteleketRacsban(BevetelezesListaElem ujAdatok)
            {
                // The grid is rebound to the new item list rather than updated row by row.
                tetelRacs.ItemsSource = ujAdatok.Tetelek;
            }

            internal void EladasiArValtozott(bool valtozott)
            {
                munkalap.MentetlenEladasiAr = valtozott;
            }

            internal void FrissitSzamlaVegosszegeket(BevetelezesListaElem adat)
            {
                szamlaVegosszegek.Text = "Beszállító számlája szerinti nettó végösszeg: "
                    + MunkalapKezelo.FormazOsszeg(adat.SzamlaVegosszegek.Netto)
                    + "    Bruttó végösszeg: "
                    + MunkalapKezelo.FormazOsszeg(adat.SzamlaVegosszegek.Brutto);
            }

            /// <summary>
            /// Example: items of net 100 (product 5) and 40 (product 0) give 100, 40 and 140. Each
            /// group is aligned only after all three of its values are set.
            /// </summary>
            internal void FrissitOsszesitoErtekeket(BevetelezesListaElem adatok)
            {
                nettoErtekek[0].Ertek = adatok.Tetelek.Where(t => t.TermekId != 0).Sum(t => t.NettoErtek);
                bruttoErtekek[0].Ertek = adatok.Tetelek.Where(t => t.TermekId != 0).Sum(t => t.BruttoErtek);
                nettoErtekek[1].Ertek = adatok.Tetelek.Where(t => t.TermekId == 0).Sum(t => t.NettoErtek);
                bruttoErtekek[1].Ertek = adatok.Tetelek.Where(t => t.TermekId == 0).Sum(t => t.BruttoErtek);
                nettoErtekek[2].Ertek = adatok.Tetelek.Sum(t => t.NettoErtek);
                bruttoErtekek[2].Ertek = adatok.Tetelek.Sum(t => t.BruttoErtek);
                PenzErtekMegjelenito.IgazitCsoportot(nettoErtekek);
                PenzErtekMegjelenito.IgazitCsoportot(bruttoErtekek);
            }
        }
    }
}
