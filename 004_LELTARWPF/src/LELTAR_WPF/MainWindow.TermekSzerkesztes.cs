/*
 * Main-window handlers for working on products in the right-hand "leltar" table. They cover
 * activating and inactivating the selected rows, the table's context menu, the modal or modeless
 * edit card, creating a product by copying another, and the inline row editor. Rules and
 * persistence live in helper classes. They receive callbacks that save to SQLite atomically, and
 * other callbacks that ask the user to confirm or refresh the views. All of these read the shared
 * `_adatbazis` DataSet, `_jobbTablaNev` and `jobbTablaGrid`. Each save helper first checks that
 * the product row still belongs to the current `_adatbazis` and throws if not. This rejects edits
 * to rows from a DataSet that has since been replaced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>
    /// The awaited invalidation runs only when the dialog returns true. It gets the invoice number
    /// and printed-invoice category entered in the dialog.
    /// </summary>
    private async void TechnikaiErvenytelenitesMenu_Click(object sender, RoutedEventArgs e)
    {
        var ablak = new TechnikaiErvenytelenitesWindow
        {
            Owner = this
        };
        if (ablak.ShowDialog() != true)
        {
            return;
        }

        await bizonylatMegjelenito.TechnikaiNavErvenytelenitesSzamlaszamAlapjanAsync(
            _adatbazis,
            ablak.Szamlaszam,
            ablak.NyomtatottSzamlaKategoria);
    }

    /// <summary>
    /// Does nothing while either bar control is null. A blank message hides the bar with Hidden
    /// rather than Collapsed, so its layout space stays reserved.
    /// </summary>
    internal void FrissitTechnikaiNavZarFigyelmeztetest()
    {
        if (technikaiZarFigyelmeztetoSav == null || technikaiZarFigyelmeztetoSzoveg == null)
        {
            return;
        }

        var uzenet = TechnikaiNavZarFigyelmeztetesKezelo.Uzenet(_adatbazis);
        technikaiZarFigyelmeztetoSzoveg.Text = uzenet;
        technikaiZarFigyelmeztetoSav.Visibility = string.IsNullOrWhiteSpace(uzenet)
            ? Visibility.Hidden
            : Visibility.Visible;
    }

    private void TermekAktivalas_Click(object sender, RoutedEventArgs e)
    {
        if (!ProbalKijeloltTermekAzonositokatKerni("aktiválandó", "Termék aktiválása", out var termekAzonositok))
        {
            return;
        }

        try
        {
            // The helper returns how many products actually changed state and persists through the
            // given callback. A count of 0 means every selected product was already active.
            var aktivalt = TermekAktivalasKezelo.AktivalTermekeket(
                _adatbazis,
                termekAzonositok,
                () => SqliteAdatbazisService.MentTermekAktivalastAtomikusan(_adatbazis));
            // The views are refreshed on success and in the catch block alike, so the grid shows
            // whatever state the in-memory data ended in.
            FrissitTermekAllapotValtozasUtan();
            if (aktivalt == 0)
            {
                // The wording follows the selection size: "már aktív" for one product, "Minden …
                // már aktív" for several.
                FelhasznaloiUzenetMegjelenitese(
                    termekAzonositok.Count == 1
                        ? "A kijelölt termék már aktív."
                        : "Minden kijelölt termék már aktív.",
                    "Termék aktiválása",
                    MessageBoxImage.Information);
                return;
            }

            FelhasznaloiUzenetMegjelenitese(
                "Kijelölt termékek: " + termekAzonositok.Count + "\r\nSikeresen aktiválva: " + aktivalt,
                "Termékek aktiválása",
                MessageBoxImage.Information);
        }
        catch (Exception hiba)
        {
            FrissitTermekAllapotValtozasUtan();
            FelhasznaloiUzenetMegjelenitese(
                "A termékek aktiválása nem történt meg:\r\n\r\n" + hiba.Message,
                "Termékek aktiválása",
                MessageBoxImage.Error);
        }
    }

    private void TermekInaktivalas_Click(object sender, RoutedEventArgs e)
    {
        if (!ProbalKijeloltTermekAzonositokatKerni("inaktiválandó", "Termék inaktiválása", out var termekAzonositok))
        {
            return;
        }

        // Each product is inactivated separately with its own callback set. The handler shares the
        // window's stock-correction manager.
        var kezelo = new TermekInaktivalasKezelo(_keszletKorrekcioKezelo);
        // With several products, informational messages and per-product refreshes are suppressed.
        // Warnings and errors still appear for each product, and one refresh plus a summary follow
        // the loop.
        var tobbTermek = termekAzonositok.Count > 1;
        var sikeres = 0;
        foreach (var termekId in termekAzonositok)
        {
            var callbackok = new TermekInaktivalasCallbackok
            {
                NemNullaKeszletNullazasanakMegerositese = FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem,
                NullaKeszletuInaktivalasAdatbazisMentese = () => SqliteAdatbazisService.MentTermekInaktivalastAtomikusan(_adatbazis),
                KeszletkorrekcioEsInaktivalasAdatbazisMentese = () => SqliteAdatbazisService.MentKeszletkorrekciotAtomikusan(_adatbazis),
                UzenetMegjelenitese = (uzenet, cim, tipus) =>
                {
                    if (!tobbTermek || tipus != TermekInaktivalasUzenetTipus.Informacio)
                    {
                        MegjelenitTermekInaktivalasUzenetet(uzenet, cim, tipus);
                    }
                },
                RollbackUtanFrissites = FrissitKeszletkorrekcioRollbackUtan,
                SikeresInaktivalasUtanFrissites = () =>
                {
                    if (!tobbTermek)
                    {
                        FrissitTermekAllapotValtozasUtan();
                    }
                }
            };

            // For example, with 3 selected and 2 returning true, the summary reads 3 selected and
            // 2 inactivated.
            if (kezelo.InaktivalTermeket(_adatbazis, termekId, callbackok))
            {
                sikeres++;
            }
        }

        // For a single product, the handler's own messages and refresh callback have already
        // covered everything.
        if (!tobbTermek)
        {
            return;
        }

        FrissitTermekAllapotValtozasUtan();
        FelhasznaloiUzenetMegjelenitese(
            "Kijelölt termékek: " + termekAzonositok.Count + "\r\nSikeresen inaktiválva: " + sikeres,
            "Termékek inaktiválása",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Maps the inactivation message type to a MessageBox icon. Any type other than warning or
    /// error gets the information icon.
    /// </summary>
    private void MegjelenitTermekInaktivalasUzenetet(string uzenet, string cim, TermekInaktivalasUzenetTipus tipus)
    {
        var ikon = MessageBoxImage.Information;
        if (tipus == TermekInaktivalasUzenetTipus.Figyelmeztetes)
        {
            ikon = MessageBoxImage.Warning;
        }
        else if (tipus == TermekInaktivalasUzenetTipus.Hiba)
        {
            ikon = MessageBoxImage.Error;
        }

        FelhasznaloiUzenetMegjelenitese(uzenet, cim, ikon);
    }

    /// <summary>
    /// Returns true only when the right table is "leltar", something is selected and at least one
    /// usable id was found. On every false return the out list is empty.
    /// </summary>
    private bool ProbalKijeloltTermekAzonositokatKerni(string muveletJelzo, string cim, out List<int> termekAzonositok)
    {
        termekAzonositok = new List<int>();
        if (!string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
        {
            FelhasznaloiUzenetMegjelenitese(
                "A leltár táblában jelöld ki a " + muveletJelzo + " terméket vagy termékeket.",
                cim,
                MessageBoxImage.Warning);
            return false;
        }

        if (jobbTablaGrid.SelectedItems.Count == 0)
        {
            FelhasznaloiUzenetMegjelenitese(
                "Jelöld ki a " + muveletJelzo + " terméket vagy termékeket.",
                cim,
                MessageBoxImage.Warning);
            return false;
        }

        // Deleted rows, rows without an "azonosito" column and rows with a null id are skipped,
        // and Distinct drops repeats. For example, selected ids 5, 5 and null give [5].
        termekAzonositok = jobbTablaGrid.SelectedItems.OfType<DataRowView>()
            .Select(nezetSor => nezetSor.Row)
            .Where(termekSor => termekSor != null &&
                                termekSor.RowState != DataRowState.Deleted &&
                                termekSor.Table.Columns.Contains("azonosito") &&
                                !termekSor.IsNull("azonosito"))
            .Select(termekSor => Convert.ToInt32(termekSor["azonosito"]))
            .Distinct()
            .ToList();
        if (termekAzonositok.Count > 0)
        {
            return true;
        }

        FelhasznaloiUzenetMegjelenitese(
            "A kijelölt sorokhoz nem tartozik termékazonosító.",
            cim,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Refreshes the table display and the worksheet choice lists after products change state.
    /// </summary>
    private void FrissitTermekAllapotValtozasUtan()
    {
        FrissitTablaMegjelenito();
        FrissitMunkalapValasztekokat();
    }

    /// <summary>
    /// The menu depends on which table is shown: "leltar" gets the product menu plus the delete
    /// entry, "partnerek" gets the partner type menu, and any other table gets none.
    /// </summary>
    private void BeallitJobbTablaHelyiMenut()
    {
        if (jobbTablaGrid == null) return;
        if (string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
        {
            jobbTablaGrid.ContextMenu = KeszitTermekTablaHelyiMenut(
                TermekModositas_Click,
                TermekMasolas_Click,
                () => KijeloltJobbTablaTermek() != null,
                GyorsBevetelezes_Click,
                () =>
                {
                    var termek = KijeloltJobbTablaTermek();
                    // Receiving is offered only for a selected product that is stock-managed.
                    return termek != null && TermekKeszletkezelesKezelo.Keszletkezelt(termek);
                },
                TermekBevetelezesei_Click);
            TermekTablaTorlesMenu.Kapcsol(jobbTablaGrid, sor => TorolTorzsTermeket(sor));
        }
        else if (string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal))
        {
            jobbTablaGrid.ContextMenu = PartnerTipusMenu(jobbTablaGrid);
        }
        else
        {
            jobbTablaGrid.ContextMenu = null;
        }
    }

    /// <summary>
    /// Builds the product context menu from the given handlers. The receiving entries are added
    /// only when their handlers are non-null. Entry states are computed once at build time and
    /// again each time the menu opens, because the selection can change between openings.
    /// </summary>
    internal static ContextMenu KeszitTermekTablaHelyiMenut(
        RoutedEventHandler modositasKattintas,
        RoutedEventHandler masolasKattintas,
        Func<bool> vanKijeloltTermek,
        RoutedEventHandler? bevetelezesKattintas = null,
        Func<bool>? bevetelezheto = null,
        RoutedEventHandler? termekBevetelezeseiKattintas = null)
    {
        var menu = new ContextMenu();
        var modositas = new MenuItem { Header = "Termék módosítása" };
        modositas.Click += modositasKattintas;
        menu.Items.Add(modositas);
        menu.Items.Add(new Separator());
        var masolas = new MenuItem { Header = "Új termék létrehozása másolás alapján" };
        masolas.Click += masolasKattintas;
        menu.Items.Add(masolas);
        MenuItem? bevetelezes = null;
        if (bevetelezesKattintas != null)
        {
            menu.Items.Add(new Separator());
            bevetelezes = new MenuItem { Header = "Bevételezés ehhez a termékhez…" };
            bevetelezes.Click += bevetelezesKattintas;
            menu.Items.Add(bevetelezes);
        }
        MenuItem? termekBevetelezesei = null;
        if (termekBevetelezeseiKattintas != null)
        {
            termekBevetelezesei = new MenuItem { Header = "A termék bevételezései" };
            termekBevetelezesei.Click += termekBevetelezeseiKattintas;
            menu.Items.Add(termekBevetelezesei);
        }

        void FrissitMenuAllapotot()
        {
            var kijelolt = vanKijeloltTermek();
            modositas.IsEnabled = kijelolt;
            masolas.IsEnabled = kijelolt;
            if (bevetelezes != null)
            {
                // A null `bevetelezheto` counts as true. With a selection but a non-receivable
                // product, the entry is disabled.
                bevetelezes.IsEnabled = kijelolt && (bevetelezheto?.Invoke() ?? true);
            }
            if (termekBevetelezesei != null)
            {
                termekBevetelezesei.IsEnabled = kijelolt;
            }
        }

        FrissitMenuAllapotot();
        menu.Opened += (_, _) => FrissitMenuAllapotot();
        return menu;
    }

    /// <summary>
    /// A right-click in "leltar" or "partnerek" selects the row under the pointer so the context
    /// menu acts on that row. A click outside any row clears the selection, which disables the row
    /// actions.
    /// </summary>
    private void JobbTablaGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((!string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal) &&
             !string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal)) ||
            e.OriginalSource is not DependencyObject forras)
        {
            return;
        }

        var sor = KeresJobbTablaSzulo<DataGridRow>(forras);
        if (sor != null)
        {
            jobbTablaGrid.SelectedItem = sor.Item;
        }
        else
        {
            jobbTablaGrid.SelectedItem = null;
        }
    }

    /// <summary>
    /// Copying and editing do nothing when no "leltar" row is selected.
    /// </summary>
    private void TermekMasolas_Click(object sender, RoutedEventArgs e)
    {
        var termek = KijeloltJobbTablaTermek();
        if (termek != null)
        {
            MasolTermeket(termek);
        }
    }

    private void TermekModositas_Click(object sender, RoutedEventArgs e)
    {
        var termek = KijeloltJobbTablaTermek();
        if (termek != null)
        {
            MegnyitTermekModositoKartyat(termek);
        }
    }

    private void MegnyitTermekModositoKartyat(DataRow termek)
    {
        MegnyitTermekModositoKartyat(termek, this, null);
    }

    /// <summary>
    /// Opens the edit card for a live row of the current DataSet that has an id, and silently
    /// returns for any other row. With `bezarasUtan` null the card is modal and retried in a loop.
    /// Otherwise it is modeless, and saving happens through the window's save callback.
    /// </summary>
    private void MegnyitTermekModositoKartyat(DataRow termek, Window tulajdonos, Action? bezarasUtan)
    {
        if (termek == null ||
            termek.RowState == DataRowState.Deleted ||
            termek.RowState == DataRowState.Detached ||
            termek.Table?.Columns.Contains("azonosito") != true ||
            termek.IsNull("azonosito") ||
            !ReferenceEquals(termek.Table.DataSet, _adatbazis))
        {
            return;
        }

        var kategoriaTabla = _adatbazis?.Tables["kategoria"];
        // Categories are the non-deleted, non-null, non-blank "kat_str" values. The list is empty
        // when the table or column is missing.
        var kategoriak = kategoriaTabla == null || !kategoriaTabla.Columns.Contains("kat_str")
            ? Array.Empty<string>()
            : kategoriaTabla.AsEnumerable()
                .Where(sor => sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached && !sor.IsNull("kat_str"))
                .Select(sor => Convert.ToString(sor["kat_str"]) ?? "")
                .Where(kategoria => !string.IsNullOrWhiteSpace(kategoria))
                .ToArray();

        UjTermekAdatok kezdetiAdatok;
        try
        {
            // If the initial data cannot be built, a warning is shown and no window opens.
            kezdetiAdatok = TermekModositasKezelo.KeszitKezdetiAdatokat(_adatbazis, termek);
        }
        catch (Exception hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                "A termék módosító adatlapja nem nyitható meg:\r\n\r\n" + hiba.Message,
                "Termék módosítása",
                MessageBoxImage.Warning);
            return;
        }

        var termekId = termek.Field<int>("azonosito");

        while (true)
        {
            var ablak = new UjTermekWindow(kategoriak, kezdetiAdatok, TermekAblakMod.Modositas, bezarasUtan == null ? null : mentettAdatok =>
            {
                // In modeless mode the save is queued on the dispatcher at Background priority, so
                // it runs after the window's callback returns. The product is looked up again by
                // id in the current "termekek" table, and nothing is saved when no row is found.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    var aktualisTermek = _adatbazis?.Tables["termekek"]?.Rows.Find(termekId);
                    if (aktualisTermek == null) return;
                    try
                    {
                        MentTermekTorzsModositast(aktualisTermek, mentettAdatok);
                        FrissitFuggoNezetekTorzsValtozasUtan();
                    }
                    catch (Exception hiba)
                    {
                        FelhasznaloiUzenetMegjelenitese("A termék módosítása nem sikerült:\r\n\r\n" + hiba.Message, "Termék módosítása", MessageBoxImage.Warning);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background, Array.Empty<object>());
            })
            {
                Owner = tulajdonos ?? this
            };

            // The barcode check passes this product's own id, unlike the copy path, which passes
            // null. A null result from FeloldVonalkodUtkozest fails the check.
            ablak.VonalkodEllenorzes = adatok =>
                FeloldVonalkodUtkozest(
                    adatok,
                    termek.Field<int>("azonosito"),
                    false,
                    ablak) != null;
            if (bezarasUtan != null)
            {
                // A modeless window leaves the loop at once; `bezarasUtan` runs when the window
                // closes.
                ablak.Closed += (_, _) => bezarasUtan();
                ablak.Show();
                return;
            }

            if (ablak.ShowDialog() != true || ablak.TermekAdatok == null)
            {
                return;
            }

            try
            {
                MentTermekTorzsModositast(termek, ablak.TermekAdatok);
                FrissitFuggoNezetekTorzsValtozasUtan();
                KijelolMasoltTermeket(termek);
                return;
            }
            catch (Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A termék módosítása nem sikerült:\r\n\r\n" + hiba.Message,
                    "Termék módosítása",
                    MessageBoxImage.Warning);
                // After a failed save the loop reopens the card with the user's entered data, so
                // edits are not lost.
                kezdetiAdatok = ablak.TermekAdatok;
            }
        }
    }

    /// <summary>
    /// Returns the new product's id, or null when the copy was cancelled or failed or the new row
    /// has no id.
    /// </summary>
    private int? MunkalapKezelo_TermekMasolasaKerve(DataRow minta)
    {
        var ujSor = MasolTermeket(minta);
        return ujSor == null || ujSor.IsNull("azonosito") ? null : Convert.ToInt32(ujSor["azonosito"]);
    }

    private DataRow? MasolTermeket(DataRow minta)
    {
        try
        {
            var table = _adatbazis?.Tables["kategoria"];
            string[] kategoriak = table == null || !table.Columns.Contains("kat_str")
                ? Array.Empty<string>()
                : table.AsEnumerable()
                    .Where(sor => sor.RowState != DataRowState.Deleted && sor.RowState != DataRowState.Detached && !sor.IsNull("kat_str"))
                    .Select(sor => Convert.ToString(sor["kat_str"]) ?? "")
                    .Where(kategoria => !string.IsNullOrWhiteSpace(kategoria))
                    .ToArray();

            // The helper gets a function that shows the card in copy mode and returns the entered
            // data, or null on cancel. It also gets the atomic save for new products. A null
            // result means nothing was created.
            var ujSor = TermekMasolasKezelo.SzerkesztEsMasol(
                _adatbazis,
                minta,
                kezdetiAdatok =>
                {
                    var ablak = new UjTermekWindow(kategoriak, kezdetiAdatok, TermekAblakMod.Masolas)
                    {
                        Owner = this
                    };

                    ablak.VonalkodEllenorzes = adatok =>
                        FeloldVonalkodUtkozest(
                            adatok,
                            null,
                            false,
                            ablak) != null;
                    return ablak.ShowDialog() == true ? ablak.TermekAdatok : null;
                },
                () => SqliteAdatbazisService.MentUjTermeketAtomikusan(_adatbazis));

            if (ujSor == null)
            {
                return null;
            }

            if (_jobbTablaView != null && string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
            {
                // Clears the view's sort string and the column sort arrows together, so the grid
                // shows no sort arrow that no longer applies.
                _jobbTablaView.Sort = "";
                foreach (var oszlop in jobbTablaGrid.Columns)
                {
                    oszlop.SortDirection = null;
                }
            }
            FrissitFuggoNezetekTorzsValtozasUtan();
            KijelolMasoltTermeket(ujSor);
            return ujSor;
        }
        catch (Exception hiba)
        {
            // Any exception becomes a warning and a null result, so callers such as the worksheet
            // handler only see null.
            FelhasznaloiUzenetMegjelenitese(
                "Az új termék másolás alapján történő létrehozása nem sikerült:\r\n\r\n" + hiba.Message,
                "Új termék létrehozása másolás alapján",
                MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Selects, scrolls to and focuses the given row. This happens only while "leltar" is shown and
    /// the table panel is visible.
    /// </summary>
    private void KijelolMasoltTermeket(DataRow ujSor)
    {
        if (ujSor == null ||
            !string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal) ||
            tablaMegjelenitoPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        var ujNezetSor = jobbTablaGrid.Items.OfType<DataRowView>()
            .FirstOrDefault(elem => ReferenceEquals(elem.Row, ujSor));
        if (ujNezetSor == null)
        {
            // If the filters hide the row, they are reset and reapplied and the search is
            // repeated. If the row is still not found, nothing is selected.
            AlaphelyzetbeAllitTermekSzuroket();
            AlkalmazTermekTablaSzurest();
            ujNezetSor = jobbTablaGrid.Items.OfType<DataRowView>()
                .FirstOrDefault(elem => ReferenceEquals(elem.Row, ujSor));
        }
        if (ujNezetSor == null)
        {
            return;
        }

        jobbTablaGrid.SelectedItem = ujNezetSor;
        jobbTablaGrid.ScrollIntoView(ujNezetSor);
        jobbTablaGrid.Focus();
    }

    /// <summary>
    /// Returns null outside "leltar" or when the selected item is not a DataRowView.
    /// </summary>
    private DataRow? KijeloltJobbTablaTermek()
    {
        if (!string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
        {
            return null;
        }

        return (jobbTablaGrid?.SelectedItem as DataRowView)?.Row;
    }

    /// <summary>
    /// Walks up from the element until it finds a T, or returns null. VisualTreeHelper.GetParent
    /// accepts only Visual or Visual3D, so other elements, such as text content elements, climb via
    /// the logical tree.
    /// </summary>
    private static T? KeresJobbTablaSzulo<T>(DependencyObject? elem) where T : DependencyObject
    {
        while (elem != null)
        {
            if (elem is T talalat)
            {
                return talalat;
            }

            elem = elem is System.Windows.Media.Visual || elem is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(elem)
                : LogicalTreeHelper.GetParent(elem);
        }

        return null;
    }

    /// <summary>
    /// Creates the inline row editor once; later calls return early. Its callbacks save the master
    /// data, refresh the views and reselect the row, check barcodes, set up the labels panel, add
    /// or delete external barcodes, and save article numbers with a null supplier id.
    /// </summary>
    private void BekotTermekTablaSorSzerkesztot()
    {
        if (termekTablaSorSzerkeszto != null)
        {
            return;
        }

        termekTablaSorSzerkeszto = new TermekTablaSorSzerkesztoKezelo(
            jobbTablaGrid,
            () => _adatbazis,
            MentTermekTorzsModositast,
            termek =>
            {
                FrissitFuggoNezetekTorzsValtozasUtan();
                KijelolMasoltTermeket(termek);
            },
            (termek, adatok) =>
                FeloldVonalkodUtkozest(
                    adatok,
                    Convert.ToInt32(termek["azonosito"]),
                    false,
                    this) != null,
            (termek, szerkeszto) =>
                szerkeszto.CimkekTartalom.Content = new TermekCimkekPanel(
                    termek,
                    cimkek => MentTermekCimkeket(termek, cimkek),
                    sablonId =>
                    {
                        new TermekCimkeNyomtatasWindow(
                            termek,
                            sablonId,
                            cimkek => MentTermekCimkeket(termek, cimkek))
                        {
                            Owner = this
                        }.ShowDialog();
                    }),
            HozzaadTermekKulsoVonalkodot,
            (termek, eredeti, uj) => MentTermekCikkszamot(termek, eredeti, uj, null),
            TorolTermekKulsoVonalkodot);
    }

    /// <summary>
    /// Throws if the row belongs to a different DataSet. The current DataSet is captured in a
    /// local, so the final save callback can detect a replacement that happened while confirmation
    /// dialogs were open.
    /// </summary>
    private void MentTermekTorzsModositast(DataRow termek, UjTermekAdatok adatok)
    {
        if (!ReferenceEquals(termek.Table.DataSet, _adatbazis))
        {
            throw new InvalidOperationException(
                "Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
        }
        var adatbazis = _adatbazis;
        TermekSorAllapotMentesKezelo.Ment(
            adatbazis,
            termek,
            adatok,
            _keszletKorrekcioKezelo,
            keszletkezelt =>
            {
                var muvelet = keszletkezelt
                    ? "Készletkezelés bekapcsolása"
                    : "Készletkezelés kikapcsolása";
                // Switching stock management on or off is confirmed as a group operation on one
                // item.
                return MegerositCsoportosMuveletet(1, muvelet, muvelet);
            },
            FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem,
            korrekcioval =>
            {
                if (!ReferenceEquals(adatbazis, _adatbazis))
                {
                    throw new InvalidOperationException(
                        "Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
                }
                // Saves the full product change; the callback's flag tells whether a stock
                // correction is included.
                SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(
                    adatbazis,
                    true,
                    korrekcioval);
            });
    }

    /// <summary>
    /// Saves the product's labels through TermekCimkeKezelo with an atomic label save, after the
    /// same DataSet check.
    /// </summary>
    private void MentTermekCimkeket(
        DataRow termek,
        IReadOnlyList<TermekCimke> cimkek)
    {
        if (!ReferenceEquals(termek.Table.DataSet, _adatbazis))
        {
            throw new InvalidOperationException(
                "Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
        }
        TermekCimkeKezelo.Ment(
            termek,
            cimkek,
            () => SqliteAdatbazisService.MentTermekCimkeketAtomikusan(_adatbazis));
    }

    /// <summary>
    /// Adds an external barcode by building the product's current data with the new code and
    /// running the barcode conflict resolution. A null resolution aborts with false. Otherwise the
    /// plan it produced is saved, or a fresh plan for this product if there was none.
    /// </summary>
    private bool HozzaadTermekKulsoVonalkodot(DataRow termek, string kod)
    {
        if (!ReferenceEquals(termek.Table.DataSet, _adatbazis))
        {
            throw new InvalidOperationException(
                "Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
        }
        var adatok = TermekModositasKezelo.KeszitKezdetiAdatokat(
            _adatbazis,
            termek);
        adatok.Vonalkod = kod;
        var termekId = Convert.ToInt32(termek["azonosito"]);
        if (FeloldVonalkodUtkozest(adatok, termekId, false, this) == null)
        {
            return false;
        }

        var terv = adatok.VonalkodUtkozes
            ?? new VonalkodUtkozesTerv(_adatbazis, adatok, termekId);
        terv.Ment(() =>
            SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(
                _adatbazis,
                false,
                false));
        return true;
    }

    /// <summary>
    /// Saves an article number change from the original to the new value. It uses an atomic product
    /// save after the same DataSet check.
    /// </summary>
    private void MentTermekCikkszamot(DataRow termek, string eredeti, string uj, int? beszallitoId)
    {
        if (!ReferenceEquals(termek.Table.DataSet, _adatbazis))
        {
            throw new InvalidOperationException(
                "Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");
        }
        TermekAzonositoSzerkesztesKezelo.MentCikkszamot(
            termek,
            eredeti,
            uj,
            beszallitoId,
            () => SqliteAdatbazisService.MentTermekModositastAtomikusan(_adatbazis));
    }
}
