/*
 * Hosts a product editor inside the expanded details of a DataGrid row and keeps it there while
 * the grid recycles row containers. The constructor replaces the row details template with an
 * empty ContentControl tagged "TermekSorReszletHely" and subscribes to the grid's row, layout,
 * double-click and unload events. A left double-click on a data cell builds the editor, wraps it
 * in a Border and records the row view, the Border and its host in shared fields; the row and
 * layout events then move that Border into whichever host is current. Bezar clears this state and
 * collapses the row. The save, article-number, barcode-delete and barcode-add delegates each run
 * only after checking that the product's master data still match the snapshot taken when the
 * editor opened.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A terméktábla sorának kibontott részleteiben megnyitott termékszerkesztő kezelése:
/// dupla kattintásra megnyitja a szerkesztőt, mentéskor vagy elvetéskor lezárja,
/// és a sor újrarajzolásakor visszahelyezi a részletek közé.
/// </summary>
internal sealed class TermekTablaSorSzerkesztoKezelo
{
    private readonly DataGrid racs;
    /// <summary>
    /// Read again on each use, so a replaced DataSet is noticed by comparing it with the row's own
    /// DataSet.
    /// </summary>
    private readonly Func<DataSet> adatbazis;
    private readonly Action<DataRow, UjTermekAdatok> mentes;
    private readonly Action<DataRow>? mentve;
    private readonly Func<DataRow, UjTermekAdatok, bool> vonalkodEllenorzes;
    private readonly Action<DataRow, TermekAdatSzerkeszto>? cimkeFeluletek;
    private readonly Func<DataRow, string, bool>? kulsoVonalkodHozzaadas;
    private readonly Action<DataRow, string, string>? cikkszamMentes;
    private readonly Action<DataRow, string>? vonalkodTorles;
    /// <summary>
    /// The view of the row whose editor is open, or null when nothing is open; the details and
    /// layout handlers compare grid items against it by reference.
    /// </summary>
    private DataRowView? aktivSor;
    /// <summary>
    /// The details host that currently holds tartalom. A WPF element can have only one parent, so
    /// the old host is emptied before another one receives the Border.
    /// </summary>
    private ContentControl? aktivHely;
    /// <summary>
    /// The Border wrapping the open editor; it is null whenever nothing is open.
    /// </summary>
    private Border? tartalom;

    /// <summary>
    /// Null exactly when no editor is open; EngedelyezVonalkodosValtast relies on this to tell
    /// whether a save closed the editor.
    /// </summary>
    internal TermekAdatSzerkeszto? Szerkeszto { get; private set; }

    internal TermekTablaSorSzerkesztoKezelo(DataGrid racs, Func<DataSet> adatbazis,
        Action<DataRow, UjTermekAdatok> mentes, Action<DataRow>? mentve, Func<DataRow, UjTermekAdatok, bool> vonalkodEllenorzes,
        Action<DataRow, TermekAdatSzerkeszto>? cimkeFeluletek = null,
        Func<DataRow, string, bool>? kulsoVonalkodHozzaadas = null,
        Action<DataRow, string, string>? cikkszamMentes = null,
        Action<DataRow, string>? vonalkodTorles = null)
    {
        this.racs = racs;
        this.adatbazis = adatbazis;
        this.mentes = mentes;
        this.mentve = mentve;
        this.vonalkodEllenorzes = vonalkodEllenorzes;
        this.cimkeFeluletek = cimkeFeluletek;
        this.kulsoVonalkodHozzaadas = kulsoVonalkodHozzaadas;
        this.cikkszamMentes = cikkszamMentes;
        this.vonalkodTorles = vonalkodTorles;
        // Rows start collapsed, and only the row with the open editor is expanded, through
        // SetDetailsVisibilityForItem.
        racs.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
        var sablonElem = new FrameworkElementFactory(typeof(ContentControl));
        // KeresHelyet uses this tag to find the host inside a row's visual tree.
        sablonElem.SetValue(FrameworkElement.TagProperty, "TermekSorReszletHely");
        sablonElem.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
        racs.RowDetailsTemplate = new DataTemplate { VisualTree = sablonElem };

        racs.LoadingRow += (_, e) =>
        {
            // After a refresh the grid may wrap the same DataRow in a new DataRowView; adopting
            // that view keeps the open editor attached to the same product.
            if (e.Row.Item is DataRowView dra && aktivSor != null && dra.Row == aktivSor.Row)
                aktivSor = dra;
        };
        racs.LoadingRowDetails += (_, e) =>
        {
            if (e.Row.Item == aktivSor && e.DetailsElement is ContentControl helye)
            {
                if (aktivHely != null) aktivHely.Content = null;
                aktivHely = helye;
                helye.Content = tartalom;
            }
        };
        // A details host that is unloaded gives up the editor, so the editor is never left in a
        // container that may later show another row.
        racs.UnloadingRowDetails += (_, e) =>
        {
            if (e.DetailsElement is ContentControl helye)
            {
                helye.Content = null;
                if (aktivHely == helye) aktivHely = null;
            }
        };
        racs.MouseDoubleClick += DuplaKattintas;
        // Runs after every layout pass; HelyreallitNyitottSort returns early unless an editor is
        // open and its row has a generated container.
        racs.LayoutUpdated += (_, __) => HelyreallitNyitottSort();
        racs.Unloaded += (_, __) => Bezar();
    }

    private void HelyreallitNyitottSort()
    {
        if (aktivSor == null || tartalom == null || !racs.Items.Contains(aktivSor)) return;
        if (racs.ItemContainerGenerator.ContainerFromItem(aktivSor) is not DataGridRow sor) return;
        // Expands the row again if virtualization recreated it collapsed.
        if (sor.DetailsVisibility != Visibility.Visible)
            racs.SetDetailsVisibilityForItem(aktivSor, Visibility.Visible);
        // Nothing is done when the current host already shows the editor; otherwise the host is
        // looked up in the row's visual tree.
        if (aktivHely?.Content == tartalom) return;
        var helye = KeresHelyet(sor);
        if (helye == null) return;
        if (aktivHely != null && aktivHely != helye) aktivHely.Content = null;
        aktivHely = helye;
        if (!ReferenceEquals(helye.Content, tartalom)) helye.Content = tartalom;
    }

    private void DuplaKattintas(object? sender, MouseButtonEventArgs e)
    {
        var celleleme = SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource);
        var sor = celleleme?.DataContext as DataRowView;
        // Only a left double-click on a data cell of a live row from the current DataSet's
        // "leltar" table is handled here; anything else is left to the grid.
        if (e.ChangedButton != MouseButton.Left || celleleme == null || sor == null
            || sor.Row.Table != adatbazis()?.Tables["leltar"]
            || sor.Row.RowState == DataRowState.Deleted || sor.Row.RowState == DataRowState.Detached)
        {
            return;
        }
        e.Handled = true;

        racs.SelectedItem = sor;
        if (aktivSor != null)
        {
            var targy = Szerkeszto?.FindName("MentesButton") as Button;
            // While the open editor shows its save button, the double-click only selects the row
            // and the open editor stays as it is.
            if (targy != null && targy.Visibility == Visibility.Visible) return;
        }

        // Double-clicking the row that is already open closes it.
        if (ReferenceEquals(sor, aktivSor)) { Bezar(); return; }
        Bezar();
        var ds = adatbazis();
        // The editor's category names come from non-deleted "kategoria" rows whose "kat_str" is
        // not null.
        var kategoriak = ds.Tables["kategoria"].AsEnumerable()
            .Where(x => x.RowState != DataRowState.Deleted && !x.IsNull("kat_str"))
            .Select(x => Convert.ToString(x["kat_str"])!)
            .ToArray();
        // EllenorizTorzsadatValtozatlansagat compares this snapshot against the row before every
        // write.
        var kezdetiAdatok = TermekModositasKezelo.KeszitKezdetiAdatokat(ds, sor.Row);
        var szerkeszto = new TermekAdatSzerkeszto(kategoriak, kezdetiAdatok, TermekAblakMod.Modositas);
        szerkeszto.BeallitTablaElrendezest(racs);
        szerkeszto.CikkszamMenteseKerve = (eredeti, uj) =>
        {
            // Throws when the host supplied no delegate. After a successful write, the snapshot's
            // numbers and barcodes are refreshed so that the editor's own change is not later
            // reported as an outside one.
            if (cikkszamMentes == null) throw new InvalidOperationException("A cikkszám mentése nem elérhető.");
            EllenorizTorzsadatValtozatlansagat(sor.Row, kezdetiAdatok);
            cikkszamMentes(sor.Row, eredeti, uj);
            FrissitKezdetiCimkeAzonositokat();
        };
        szerkeszto.KulsoVonalkodTorleseKerve = kod =>
        {
            if (vonalkodTorles == null) throw new InvalidOperationException("A vonalkód törlése nem elérhető.");
            EllenorizTorzsadatValtozatlansagat(sor.Row, kezdetiAdatok);
            vonalkodTorles(sor.Row, kod);
            FrissitKezdetiCimkeAzonositokat();
        };
        szerkeszto.KulsoVonalkodHozzaadasKerve += () =>
        {
            // The scanning dialog calls back for each code, and the callback repeats the DataSet
            // and snapshot checks; only a true result refreshes the snapshot. When the dialog
            // closes with true, the editor reloads the saved barcodes from the DataSet captured
            // when it opened.
            var beolvasas = new VonalkodBeolvasasWindow(
                Convert.ToString(sor.Row["nev"])!,
                kod =>
                {
                    if (!ReferenceEquals(sor.Row.Table.DataSet, adatbazis()))
                        throw new InvalidOperationException("Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
                    if (kulsoVonalkodHozzaadas == null)
                        throw new InvalidOperationException("A külső vonalkód mentése nem elérhető.");
                    EllenorizTorzsadatValtozatlansagat(sor.Row, kezdetiAdatok);
                    bool hozzaadva = kulsoVonalkodHozzaadas(sor.Row, kod);
                    if (hozzaadva) FrissitKezdetiCimkeAzonositokat();
                    return hozzaadva;
                },
                null)
            { Owner = Window.GetWindow(racs) };
            if (beolvasas.ShowDialog() == true)
            {
                szerkeszto.FrissitMentettVonalkodokat(
                    TermekModositasKezelo.TermekVonalkodok(ds, Convert.ToInt32(sor.Row["azonosito"])));
            }
        };
        // Refreshes only the numbers and barcodes, so the other fields keep their opening values
        // and outside changes to them still fail the check.
        void FrissitKezdetiCimkeAzonositokat()
        {
            var frissAdatok = TermekModositasKezelo.KeszitKezdetiAdatokat(ds, sor.Row);
            kezdetiAdatok.Cikkszamok = frissAdatok.Cikkszamok;
            kezdetiAdatok.Vonalkodok = frissAdatok.Vonalkodok;
        }
        cimkeFeluletek?.Invoke(sor.Row, szerkeszto);
        szerkeszto.OsszevonCimkeMuveletiSort();
        // These fields must be set before the details are shown, because the LoadingRowDetails
        // handler places the editor only when the row matches aktivSor and tartalom exists.
        Szerkeszto = szerkeszto;
        aktivSor = sor;
        tartalom = new Border { Child = szerkeszto, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Without a check delegate, every barcode set is accepted.
        szerkeszto.VonalkodEllenorzes = adatok => vonalkodEllenorzes?.Invoke(sor.Row, adatok) ?? true;
        szerkeszto.MentesKerve += adatok =>
        {
            // A save against a replaced DataSet or changed master data throws before anything is
            // written. On success the editor is closed before mentve runs, so that callback sees
            // no open editor.
            if (!(ReferenceEquals(sor.Row.Table.DataSet, adatbazis())))
                throw new InvalidOperationException("Az adatbázis megváltozott. Nyisd meg újra a termék szerkesztőjét.");
            EllenorizTorzsadatValtozatlansagat(sor.Row, kezdetiAdatok);
            mentes(sor.Row, adatok);
            Bezar();
            mentve?.Invoke(sor.Row);
        };
        szerkeszto.MegseKerve += () => Bezar();
        szerkeszto.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) { Bezar(); args.Handled = true; return; }
            // Ctrl+S clicks the save button when it is visible and otherwise just closes the
            // editor; Escape always closes it.
            if (args.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                var gomb = (Button)szerkeszto.FindName("MentesButton");
                if (gomb.Visibility == Visibility.Visible) gomb.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else Bezar();
                args.Handled = true;
            }
        };

        racs.ScrollIntoView(sor);
        racs.SetDetailsVisibilityForItem(sor, Visibility.Visible);
        // Forcing a layout pass creates the row container, so ContainerFromItem can return it and
        // the editor is placed at once instead of waiting for an event.
        racs.UpdateLayout();
        if (racs.ItemContainerGenerator.ContainerFromItem(sor) is DataGridRow row)
        {
            var belso = KeresHelyet(row);
            if (belso != null)
            {
                if (aktivHely != null) aktivHely.Content = null;
                aktivHely = belso;
                belso.Content = tartalom;
            }
        }

        DataGridGorgetes.MutatKibontottSort(racs, sor);
    }

    /// <summary>Mentés előtt ellenőrzi, hogy a termék törzsadatai nem változtak-e
    /// a szerkesztő megnyitása óta; ha igen, kivételt dob.</summary>
    internal static void EllenorizTorzsadatValtozatlansagat(DataRow sor, UjTermekAdatok kezdeti)
    {
        var adatokMostan = TermekModositasKezelo.KeszitKezdetiAdatokat(sor.Table.DataSet!, sor);
        var valtozott = adatokMostan.Nev != kezdeti.Nev ||
            adatokMostan.BruttoEladasiAr != kezdeti.BruttoEladasiAr ||
            adatokMostan.Afa != kezdeti.Afa ||
            adatokMostan.Fad != kezdeti.Fad ||
            adatokMostan.NemKivanatos != kezdeti.NemKivanatos ||
            adatokMostan.Aktiv != kezdeti.Aktiv ||
            adatokMostan.Mertekegyseg != kezdeti.Mertekegyseg ||
            adatokMostan.Kategoria != kezdeti.Kategoria ||
            adatokMostan.Keszletkezelt != kezdeti.Keszletkezelt ||
            !adatokMostan.Cikkszamok.SequenceEqual(kezdeti.Cikkszamok) ||
            !adatokMostan.Vonalkodok.SequenceEqual(kezdeti.Vonalkodok);
        if (valtozott)
        {
            throw new InvalidOperationException(
                "A termék törzsadatai közben megváltoztak. A szerkesztésed megmaradt; másold ki a szükséges adatokat, majd nyisd meg újra a termék sorát.");
        }
    }

    /// <summary>
    /// Searches the visual tree depth-first; the first ContentControl tagged "TermekSorReszletHely"
    /// is returned, or null when there is none.
    /// </summary>
    private static ContentControl? KeresHelyet(DependencyObject gyoker)
    {
        if (gyoker is ContentControl cc && Equals(cc.Tag, "TermekSorReszletHely")) return cc;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(gyoker); i++)
        {
            var talalat = KeresHelyet(VisualTreeHelper.GetChild(gyoker, i));
            if (talalat != null) return talalat;
        }
        return null;
    }

    /// <summary>Másik sorra váltás előtt a nyitott, módosított szerkesztő mentését felkínálja.
    /// Visszaadja, hogy a hívó folytathatja-e a váltást.</summary>
    internal bool EngedelyezVonalkodosValtast(DataRow cel, Func<MessageBoxResult> kerdes)
    {
        // When nothing is open, or the target is the row already open, no question is needed.
        if (aktivSor == null || ReferenceEquals(aktivSor.Row, cel)) return true;
        var targy = Szerkeszto?.FindName("MentesButton") as Button;
        if (targy != null && targy.Visibility == Visibility.Visible)
        {
            var valasz = kerdes.Invoke();
            if (valasz == MessageBoxResult.Yes)
            {
                targy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Reports success only when the save closed the editor and left Szerkeszto null; a
                // save that did not close it keeps the user on this row.
                return Szerkeszto == null;
            }
            // Any answer other than Yes or No, such as Cancel, blocks the switch.
            if (valasz != MessageBoxResult.No) return false;
        }
        // The answer No, or no visible save button, closes the editor without saving.
        Bezar();
        return true;
    }

    /// <summary>Lezárja a nyitott sorszerkesztőt és elrejti a sor részleteit.</summary>
    internal void Bezar()
    {
        // Called while the editor is still referenced. The row view is captured before the fields
        // are cleared, so its details can still be collapsed; with nothing open, only the fields
        // are reset.
        Szerkeszto?.LezarTablaElrendezest();
        var drv = aktivSor;
        aktivSor = null;
        if (aktivHely != null) aktivHely.Content = null;
        aktivHely = null;
        tartalom = null;
        Szerkeszto = null;
        // The row may already be gone from the grid, in which case only the state is reset.
        if (drv != null && racs.Items.Contains(drv))
            racs.SetDetailsVisibilityForItem(drv, Visibility.Collapsed);
    }

}
