/*
 * Opens, builds, saves and collapses the inline detail editors shown under a row of a
 * goods-receipt DataGrid. NyitBevetelezesSorReszletSzerkesztot turns the selected item into a
 * DataRow. It then reuses an editor already registered for that row in bevetelezesiSorSzerkesztok,
 * or builds one with LetrehozBevetelezesSorReszletSzerkesztot, and places it in the row's details
 * host. The builder puts each field into the grid column that matches a DataGrid column by
 * SortMemberPath. It also tracks changes so Apply and Cancel are enabled only while values differ
 * from the reference values. MentBevetelezesSorReszletSzerkesztot validates, writes the row and
 * product data, then closes the editor or keeps it open with new reference values.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Import;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Returns true when an editor for the selected row is visible and focused. Returns false
        /// when nothing usable is selected, the worksheet is not the active one, or no container or
        /// details host is found. Excel-imported rows arrive as ExcelBevetelezesSorModel and get a
        /// DataRow from KeszitExcelBevetelezesSzerkesztesiSort, so both kinds of row share the
        /// dictionary keyed by DataRow.
        /// </summary>
        private bool NyitBevetelezesSorReszletSzerkesztot(
            MunkalapAllapot munkalap,
            DataGrid racs,
            bool masikSorokatBezar = true)
        {
            object kijeloltNezet = racs?.SelectedItem;
            DataRow kijeloltSor = kijeloltNezet is DataRowView view
                ? view.Row
                : kijeloltNezet is ExcelBevetelezesSorModel excelSor
                    ? KeszitExcelBevetelezesSzerkesztesiSort(munkalap, excelSor)
                    : null;
            // Deleted and Detached rows are refused because their current values can no longer be
            // read or edited through the row.
            if (munkalap?.BevetelezesiAdatok == null || racs == null || !ReferenceEquals(aktivMunkalap, munkalap)
                || kijeloltSor == null || kijeloltSor.RowState == DataRowState.Deleted
                || kijeloltSor.RowState == DataRowState.Detached)
            {
                return false;
            }

            // The lookup is done before other editors are closed, so the check below can still
            // tell whether this very row already has an editor.
            bevetelezesiSorSzerkesztok.TryGetValue(kijeloltSor, out BevetelezesSorReszletSzerkesztoAllapot megnyitottAllapot);
            if (masikSorokatBezar)
            {
                // Only editors of this same grid that belong to other rows and hold no unsaved
                // change are closed; editors with edits stay open. ToList copies the selection
                // first, so the dictionary can change while editors are being closed.
                foreach (BevetelezesSorReszletSzerkesztoAllapot megnyitottSorAllapot
                    in bevetelezesiSorSzerkesztok.Values
                        .Where(a => ReferenceEquals(a.Racs, racs) && !ReferenceEquals(a.Sor, kijeloltSor) && !VanSorReszletValtozas(a))
                        .ToList())
                {
                    BezarBevetelezesSorReszletSzerkesztot(megnyitottSorAllapot, false);
                }
            }
            // An editor already exists for this row in this grid. Its details are only shown
            // again, refocused and scrolled into view, which keeps whatever was typed.
            if (megnyitottAllapot != null && ReferenceEquals(megnyitottAllapot.Racs, racs)
                && ReferenceEquals(megnyitottAllapot.Sor, kijeloltSor))
            {
                racs.SetDetailsVisibilityForItem(kijeloltNezet, Visibility.Visible);
                racs.UpdateLayout();
                FokuszalBevetelezesSorReszletSzerkesztore(megnyitottAllapot);
                DataGridGorgetes.MutatKibontottSort(racs, kijeloltNezet);
                return true;
            }

            // Scrolling and a layout pass make the grid generate the row container.
            // ContainerFromItem returns null for a row that is not realized, for example under
            // virtualization.
            racs.ScrollIntoView(kijeloltNezet);
            racs.UpdateLayout();

            DataGridRow sorElem = racs.ItemContainerGenerator.ContainerFromItem(kijeloltNezet) as DataGridRow;
            if (sorElem == null)
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A kijelölt bevételezési sor szerkesztője nem nyitható meg.",
                    "Tétel szerkesztése",
                    MessageBoxImage.Warning);
                return false;
            }

            // The new editor is registered under its DataRow before any pending or buffered values
            // are applied to it.
            BevetelezesSorReszletSzerkesztoAllapot allapot = LetrehozBevetelezesSorReszletSzerkesztot(racs, kijeloltNezet, kijeloltSor, munkalap);
            bevetelezesiSorSzerkesztok[allapot.Sor] = allapot;
            // Values prepared for this row in FelkeszBevetelezesiMezok override the initial
            // quantity and net price once. Both fields are then cleared, so a later opening starts
            // from the row's own values.
            if (ReferenceEquals(munkalap.FelkeszBevetelezesiSor, kijeloltSor) && munkalap.FelkeszBevetelezesiMezok != null)
            {
                foreach (var mezo in munkalap.FelkeszBevetelezesiMezok)
                {
                    if (mezo.Key == "Mennyiség") allapot.Mennyiseg.Text = mezo.Value;
                    if (mezo.Key == "Nettó beszerzési ár") allapot.NettoBeszerzesiAr.Text = mezo.Value;
                }
                munkalap.FelkeszBevetelezesiSor = null;
                munkalap.FelkeszBevetelezesiMezok = null;
            }
            // A buffer stored for this row brings back an earlier unsaved editing session.
            // Elements from index 5 on are optional, as the Length checks show. A six-element
            // buffer restores the package data but leaves unit and article codes as they were
            // built.
            if (munkalap.NyitottBevetelezesiSorPufferek.TryGetValue(allapot.Sor, out string[] puffer) && puffer != null)
            {
                // Puffer elemei: [Mennyiség, Nettó beszerzési ár, Új bruttó eladási ár, Áfa, Termék név, Csomag?, Mértékegység, Cikkszámok?]
                if (puffer.Length > 5) allapot.Csomag = System.Text.Json.JsonSerializer.Deserialize<LELTAR.Shared.BevetelezesCsomagAdatok>(puffer[5]);
                allapot.Mennyiseg.Text = puffer[0];
                allapot.NettoBeszerzesiAr.Text = puffer[1];
                allapot.UjBruttoEladasiAr.Text = puffer[2];
                // A VAT value missing from the choice list is appended to ItemsSource first.
                // Otherwise setting SelectedItem to it would leave the ComboBox with no selection.
                if (!string.IsNullOrWhiteSpace(puffer[3]) && !System.Linq.Enumerable.Contains(allapot.Afa.Items.Cast<object>(), puffer[3]))
                    allapot.Afa.ItemsSource = allapot.Afa.Items.Cast<object>().Append(puffer[3]).ToArray();
                allapot.Afa.SelectedItem = puffer[3];
                if (allapot.TermekNev != null) allapot.TermekNev.Text = puffer[4];
                if (puffer.Length > 6) allapot.Mertekegyseg.Text = puffer[6];
                if (puffer.Length > 7 && puffer[7] != null)
                    allapot.Cikkszamok?.VisszaallitFuggoSzerkesztest(System.Text.Json.JsonSerializer.Deserialize<string[][]>(puffer[7]));
                // Run after the buffer is applied, so Apply and Cancel reflect whether the
                // restored values differ from the ones the editor was built with.
                allapot.FrissitGombok();
            }
            // The buffer entry is set to null whether or not one was found, so it is used up and
            // not applied again on the next opening.
            munkalap.NyitottBevetelezesiSorPufferek[allapot.Sor] = null;
            // Details are made visible and laid out before the host is searched for, so the row's
            // details part exists when KeresBevetelezesSorReszletHelyet looks in the container.
            racs.SetDetailsVisibilityForItem(kijeloltNezet, Visibility.Visible);
            racs.UpdateLayout();

            // Hely is reused when it is already set; otherwise the host is searched for in the row
            // container.
            ContentControl detailHost = allapot.Hely ?? KeresBevetelezesSorReszletHelyet(sorElem);
            // Without a host, the editor registered just above is closed again before the warning
            // is shown.
            if (detailHost == null)
            {
                BezarBevetelezesSorReszletSzerkesztot(allapot, false);
                FelhasznaloiUzenetKerve?.Invoke(
                    "A kijelölt bevételezési sor szerkesztője nem jeleníthető meg.",
                    "Tétel szerkesztése",
                    MessageBoxImage.Warning);
                return false;
            }

            allapot.Hely = detailHost;
            detailHost.Content = allapot.Tartalom;
            racs.ScrollIntoView(kijeloltNezet);
            FokuszalBevetelezesSorReszletSzerkesztore(allapot);
            DataGridGorgetes.MutatKibontottSort(racs, kijeloltNezet);
            return true;
        }

        /// <summary>
        /// Builds the editor content and its state object. Values come from the Excel model when
        /// there is one, otherwise from the DataRow columns. The product row is looked up in the
        /// import database's leltar table when an import state exists, otherwise in termekTabla.
        /// </summary>
        private BevetelezesSorReszletSzerkesztoAllapot LetrehozBevetelezesSorReszletSzerkesztot(
            DataGrid racs,
            object sorNezet,
            DataRow sor,
            MunkalapAllapot munkalap)
        {
            ExcelBevetelezesSorModel excelSor = sorNezet as ExcelBevetelezesSorModel;
            DataTable leltarTabla = munkalap.BevetelezesiAdatok.ExcelImportAllapot?.Adatbazis?.Tables["leltar"] ?? termekTabla;
            // Rows.Find searches by the table's primary key. A null termek_id gives no product
            // row, which leaves the name field, label panels and article codes out of the editor.
            DataRow termekSor = sor.IsNull("termek_id") ? null : leltarTabla?.Rows.Find(Convert.ToInt32(sor["termek_id"]));
            var tartalom = new BevetelezesSorSzerkesztoFelulet(racs, false);
            TextBox termekNev = termekSor == null ? null : tartalom.TermekNev;
            if (termekNev != null)
                termekNev.Text = Convert.ToString(termekSor["nev"]);
            decimal? kezdetiKorabbiNetto = BevetelezesDecimalisErtek(sor, "Korábbi nettó beszerzési ár");
            tartalom.KorabbiNetto.Text = kezdetiKorabbiNetto.HasValue ? LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiKorabbiNetto.Value) : "";
            TextBox mennyiseg = tartalom.Mennyiseg;
            // Text from the Excel model takes precedence. For a database row, a missing quantity
            // or net price is shown as 0, while a missing new gross price further down stays
            // empty.
            mennyiseg.Text = excelSor?.Mennyiseg
                ?? LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(BevetelezesDecimalisErtek(sor, "Mennyiség") ?? 0);
            TextBox netto = tartalom.Netto;
            netto.Text = excelSor?.NettoBeszerzesiAr
                ?? LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(BevetelezesDecimalisErtek(sor, "Nettó beszerzési ár") ?? 0);
            decimal? kezdetiEladasiAr = BevetelezesDecimalisErtek(sor, "Új bruttó eladási ár");
            TextBox eladasiAr = tartalom.EladasiAr;
            // The outer ?? turns a null Excel gross price into an empty string.
            eladasiAr.Text = (excelSor != null ? excelSor.UjBruttoEladasiAr : (kezdetiEladasiAr.HasValue ? LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiEladasiAr.Value) : "")) ?? "";
            string mertekegysegErtek = Convert.ToString(sor["Mértékegység"]);
            tartalom.BetoltMertekegyseget(termekSor, mertekegysegErtek);
            ComboBox mertekegyseg = tartalom.Mertekegyseg;
            ComboBox afa = tartalom.Afa;
            afa.ItemsSource = BevetelezesAfaValasztekok(sor);
            afa.SelectedItem = BevetelezesAfaKezdetiErtek(sor);
            TextBlock hiba = tartalom.Hiba;
            // The unit column is found by its plain or Excel-mapped sort path. Its original
            // MinWidth is kept, so resizing never goes below it.
            DataGridColumn mertekegysegOszlop = racs.Columns.FirstOrDefault(o =>
                o.SortMemberPath == "Mértékegység"
                || o.SortMemberPath == ExcelBevetelezesSzerkesztoOszlop("Mértékegység"));
            double eredetiMertekegysegMinimum = mertekegysegOszlop?.MinWidth ?? 0;
            bool meretezesAktiv = true;
            // Widens the unit column to fit the typed unit. The width is the largest of the combo
            // box's actual width, 10 px per character with a floor of 97, and the original
            // minimum. A 12-character unit in a narrower combo gives 120 px; a 5-character one
            // gives 97 px.
            void MeretezMertekegyseget()
            {
                if (mertekegysegOszlop == null || racs.ActualWidth <= 0) return;
                double becsultSzelesseg = Math.Max(Math.Max(mertekegyseg.ActualWidth, Math.Max(97, mertekegyseg.Text.Length * 10)), eredetiMertekegysegMinimum);
                mertekegysegOszlop.MinWidth = becsultSzelesseg;
                mertekegysegOszlop.Width = new DataGridLength(Math.Max(becsultSzelesseg, eredetiMertekegysegMinimum));
                racs.UpdateLayout();
            }
            // Runs on every layout pass once Width has been set explicitly. When the column widths
            // plus the right margin exceed the content's actual width by more than half a pixel,
            // Width is reduced by that overflow. Grid 1000, columns 990, margin 10 and actual 995
            // give an overflow of 5 and a new Width of 993.
            void IgazitTartalomMeretet()
            {
                if (!meretezesAktiv || double.IsNaN(tartalom.Width) || tartalom.Width <= 0) return;
                double margin = tartalom.Margin.Right;
                double uresenHagyottJobbTavolsag = tartalom.ColumnDefinitions.Sum(o => o.ActualWidth) + margin - tartalom.ActualWidth;
                if (uresenHagyottJobbTavolsag <= 0.5) return;
                tartalom.Width = Math.Max(1, racs.ActualWidth - 2 - uresenHagyottJobbTavolsag);
                tartalom.UpdateLayout();
            }
            // Copies the grid's column widths into the content's columns. It then makes the
            // content 2 px plus the right margin narrower than the grid, changing Width only when
            // it differs by more than half a pixel.
            void MeretezTartalmat()
            {
                SzinkronizalSorReszletOszlopokat(racs, tartalom);
                double igazitandoSzelesseg = racs.ActualWidth - 2 - tartalom.Margin.Right;
                if (igazitandoSzelesseg > 0 && Math.Abs(tartalom.Width - igazitandoSzelesseg) > 0.5) tartalom.Width = igazitandoSzelesseg;
            }
            void LezarMeretezest() { meretezesAktiv = false; }
            // A field whose column the grid does not have is left out by HozzaadSorReszletMezot
            // without any message.
            HozzaadSorReszletMezot(tartalom, racs, "Mennyiség", mennyiseg);
            if (termekNev != null) HozzaadSorReszletMezot(tartalom, racs, "Termék", termekNev);
            HozzaadSorReszletMezot(tartalom, racs, "Korábbi nettó beszerzési ár", tartalom.KorabbiNetto);
            HozzaadSorReszletMezot(tartalom, racs, "Nettó beszerzési ár", netto);
            HozzaadSorReszletMezot(tartalom, racs, "Új bruttó eladási ár", eladasiAr);
            HozzaadSorReszletMezot(tartalom, racs, "Áfa", afa);
            HozzaadSorReszletMezot(tartalom, racs, "Mértékegység", mertekegyseg);
            Button alkalmaz = tartalom.Alkalmaz;
            Button megse = tartalom.Megse;
            WrapPanel gombok = tartalom.Gombok;
            Button bontas = tartalom.Bontas;
            Button csomagolas = tartalom.Csomagolas;
            Button osszezar = tartalom.Osszezar;
            // Stays null unless a product row exists, which is why later uses go through ?. .
            AzonositoMezoLista cikkszamok = null;
            // A delete button is offered only on an unclosed receipt and only for database rows,
            // not Excel-imported ones. It is inserted first in the button panel.
            if (!munkalap.BevetelezesiAdatok.Lezart && excelSor == null)
            {
                Button torles = LetrehozMuveletGomb("Tétel törlése");
                torles.Tag = "BevetelezesSorSzerkeszto.Torles";
                torles.Margin = new Thickness(0, 0, 8, 0);
                SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(torles, true);
                torles.Click += (_, _) => TorolBevetelezesiTetelSzerkesztesbol(munkalap, racs);
                gombok.Children.Insert(0, torles);
            }
            TermekCimkekPanel cimkePanel = null;
            Grid vonalkodPanel = null;
            Grid cikkszamPanel = null;
            // Label, barcode and article code panels need the product row. The supplier id is
            // passed as a lambda rather than a value, so it is read whenever the panel calls it.
            if (termekSor != null)
            {
                cimkePanel = LetrehozBevetelezesCimkePanelt(termekSor, eladasiAr);
                vonalkodPanel = LetrehozBevetelezesVonalkodPanelt(termekSor, null);
                cikkszamPanel = LetrehozBevetelezesCikkszamPanelt(termekSor, () => Convert.ToInt32(munkalap.BevetelezesiAdatok.BeszallitoId), out cikkszamok);
                tartalom.MutatCimkeket(cimkePanel, new FrameworkElement[] { vonalkodPanel, cikkszamPanel });
            }
            // LayoutUpdated fires after every layout pass. Unloaded switches this adjustment off
            // through LezarMeretezest, which the state also exposes as MeretezesLezarasa.
            tartalom.LayoutUpdated += (_, _) => IgazitTartalomMeretet();
            tartalom.Unloaded += (_, _) => LezarMeretezest();

            // The Eredeti fields hold the values just filled in, as the reference for later change
            // checks. After a save that keeps the editor open, they are moved to the saved values.
            BevetelezesSorReszletSzerkesztoAllapot allapot = new BevetelezesSorReszletSzerkesztoAllapot
            {
                Racs = racs,
                MeretezesLezarasa = LezarMeretezest,
                SorNezet = sorNezet,
                Tulajdonos = munkalap,
                ExcelSor = excelSor,
                Sor = sor,
                Tartalom = tartalom,
                Mennyiseg = mennyiseg,
                NettoBeszerzesiAr = netto,
                UjBruttoEladasiAr = eladasiAr,
                TermekNev = termekNev,
                Mertekegyseg = mertekegyseg,
                Cikkszamok = cikkszamok,
                EredetiMertekegyseg = mertekegyseg.Text,
                EredetiTermekNev = termekNev?.Text,
                Termek = termekSor,
                Afa = afa,
                Hiba = hiba,
                EredetiMennyiseg = mennyiseg.Text,
                EredetiNetto = netto.Text,
                EredetiEladasiAr = eladasiAr.Text,
                EredetiAfa = afa.SelectedItem,
                Csomag = LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(sor),
                EredetiCsomag = LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(sor)
            };
            // Assigned after construction because the lambda needs the finished allapot. Apply and
            // Cancel are enabled together, only while VanSorReszletValtozas reports a change.
            allapot.FrissitGombok = () =>
            {
                bool valtozott = VanSorReszletValtozas(allapot);
                alkalmaz.IsEnabled = valtozott;
                megse.IsEnabled = valtozott;
            };
            // The content carries its state in Tag, so code that holds only the visual element can
            // reach the state.
            tartalom.Tag = allapot;
            var szerkeszto = new BevetelezesSorReszletSzerkesztoKornyezet { kezelo = this, munkalap = munkalap, allapot = allapot, mennyiseg = mennyiseg, netto = netto, hiba = hiba, frissitGombok = allapot.FrissitGombok };
            // For Excel rows, focus leaving the editor collapses the receipt rows.
            // LostKeyboardFocus also bubbles up from the editor's own fields, so the
            // IsKeyboardFocusWithin check ignores focus moving between them.
            if (excelSor != null)
                tartalom.LostKeyboardFocus += (_, _) => { if (!tartalom.IsKeyboardFocusWithin) OsszecsukBevetelezesiSortVonalkodhoz(); };
            // Saves and then hides the details. For Excel rows the save is told not to close the
            // editor, so its state stays registered. A failed save returns early and leaves the
            // details open.
            osszezar.Click += (_, _) =>
            {
                if (!MentBevetelezesSorReszletSzerkesztot(allapot, allapot.ExcelSor == null, true))
                    return;
                racs.SetDetailsVisibilityForItem(allapot.SorNezet, Visibility.Collapsed);
                racs.Focus();
            };
            mennyiseg.TextChanged += (_, _) => allapot.FrissitGombok();
            netto.TextChanged += (_, _) => allapot.FrissitGombok();
            eladasiAr.TextChanged += (_, _) => tartalom.KetCimkeEgyMagasra();
            afa.SelectionChanged += (_, _) => allapot.FrissitGombok();
            // Added with AddHandler because the editable ComboBox's inner text box raises the
            // bubbling TextBox.TextChangedEvent. Column resizing is queued at Loaded priority, so
            // it measures the combo box after the new text has been laid out.
            mertekegyseg.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) =>
            {
                allapot.FrissitGombok();
                Dispatcher.BeginInvoke(new Action(MeretezMertekegyseget), System.Windows.Threading.DispatcherPriority.Loaded);
            }));
            // Choosing a unit refreshes the product labels, resizes the whole content after layout
            // and recomputes the buttons.
            mertekegyseg.SelectionChanged += (_, e) =>
            {
                allapot.FrissitTermekCimkeket();
                Dispatcher.BeginInvoke(new Action(MeretezTartalmat), System.Windows.Threading.DispatcherPriority.Loaded);
                tartalom.KetCimkeEgyMagasra();
                allapot.FrissitGombok();
            };
            if (termekNev != null)
                termekNev.TextChanged += (_, _) => allapot.FrissitTermekCimkeket();
            // Article code edits also count as changes for Apply and Cancel.
            cikkszamok?.Valtozott += () => allapot.FrissitGombok();
            // Called once here, so the buttons start in the state that matches the freshly filled
            // fields.
            allapot.FrissitGombok();
            alkalmaz.Click += (_, _) => MentBevetelezesSorReszletSzerkesztot(allapot, true, true);
            // Cancel discards the edits through the Excel or the database restore path, then
            // redraws the receipt data with MutatBevetelezesAdatokat.
            megse.Click += (_, _) =>
            {
                if (allapot.ExcelSor != null)
                    VisszaallitExcelBevetelezesSorSzerkesztest(munkalap, sor);
                else
                    VisszaallitBevetelezesSorSzerkesztest(munkalap, sor);
                MutatBevetelezesAdatokat(munkalap);
            };
            bontas.Click += szerkeszto.CsomagDarabolasKattintas;
            csomagolas.Click += szerkeszto.CsomagBontasKattintas;
            tartalom.PreviewKeyDown += szerkeszto.SzerkesztoBillentyu;
            // termekNev is null when there is no product row, hence the null check.
            foreach (TextBox mezo in new[] { mennyiseg, termekNev, netto, eladasiAr })
                if (mezo != null) mezo.KeyDown += szerkeszto.MezoBillentyu;
            // Unless an earlier handler already handled it, the key press goes to
            // DataGridGorgetes.KezelBillentyu. That call receives
            // FokuszalBevetelezesSorReszletSzerkesztore as its focus callback.
            tartalom.PreviewKeyDown += (_, e) =>
            {
                if (e.Handled || !Keyboard.IsKeyUp(Key.Down) && !Keyboard.IsKeyUp(Key.Up)
                    && !Keyboard.IsKeyUp(Key.Home) && !Keyboard.IsKeyUp(Key.End)) return;
                DataGridGorgetes.KezelBillentyu(racs, FokuszalBevetelezesSorReszletSzerkesztore, e);
            };
            afa.KeyDown += (_, e) =>
            {
                if (e.Handled || !Keyboard.IsKeyDown(Key.Enter) || !megse.IsFocused) return;
                megse.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            };
            return allapot;
        }

        /// <summary>
        /// Shared factory for detail text boxes: a null text becomes empty, and jelolo is stored in
        /// Tag.
        /// </summary>
        internal static TextBox LetrehozSorReszletTextBoxot(string szoveg, string jelolo) =>
            new TextBox
            {
                Text = szoveg ?? "",
                MinHeight = 30,
                Margin = new Thickness(2, 0, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = jelolo
            };

        /// <summary>
        /// Places a field in the first row of the content grid, at the index of the DataGrid column
        /// whose SortMemberPath equals the id or its Excel-mapped form. This lines the fields up
        /// under their columns. If no column matches, the field is not added at all.
        /// </summary>
        private static void HozzaadSorReszletMezot(Grid tartalom, DataGrid racs, string oszlopAzonosito, FrameworkElement mezo)
        {
            int oszlopIndex = -1;
            for (int i = 0; i < racs.Columns.Count; i++)
            {
                if (string.Equals(racs.Columns[i].SortMemberPath, oszlopAzonosito, StringComparison.Ordinal)
                    || racs.Columns[i].SortMemberPath == ExcelBevetelezesSzerkesztoOszlop(oszlopAzonosito))
                {
                    oszlopIndex = i;
                    break;
                }
            }
            if (oszlopIndex < 0)
                return;
            Grid.SetColumn(mezo, oszlopIndex);
            Grid.SetRow(mezo, 0);
            tartalom.Children.Add(mezo);
        }

        /// <summary>
        /// Before the first layout, ActualWidth can be 0 or NaN; then an absolute Width is used, or
        /// else MinWidth. A result that is not positive comes back as 0. An unmeasured Auto column
        /// with MinWidth 40 yields 40.
        /// </summary>
        internal static double SorReszletOszlopSzelesseg(DataGridColumn oszlop)
        {
            double szelesseg = oszlop.ActualWidth;
            if (double.IsNaN(szelesseg) || szelesseg <= 0)
                szelesseg = oszlop.Width.IsAbsolute ? oszlop.Width.Value : oszlop.MinWidth;
            return szelesseg > 0 ? szelesseg : 0;
        }

        /// <summary>
        /// Mirrors DataGrid column widths into as many content columns as both have. The last grid
        /// column is narrowed by the content's right margin, to at least 1: 120 px with a margin of
        /// 10 becomes 110. Widths within half a pixel are left alone, so repeated layout passes do
        /// not keep reassigning them.
        /// </summary>
        private static void SzinkronizalSorReszletOszlopokat(DataGrid racs, Grid tartalom)
        {
            int oszlopSzam = Math.Min(tartalom.ColumnDefinitions.Count, racs.Columns.Count);
            for (int i = 0; i < oszlopSzam; i++)
            {
                double szelesseg = SorReszletOszlopSzelesseg(racs.Columns[i]);
                if (i == racs.Columns.Count - 1)
                    szelesseg = Math.Max(1, szelesseg - tartalom.Margin.Right);
                if (szelesseg > 0 && Math.Abs(tartalom.ColumnDefinitions[i].Width.Value - szelesseg) > 0.5)
                    tartalom.ColumnDefinitions[i].Width = new GridLength(szelesseg);
            }
        }

        /// <summary>
        /// Returns true when the row was saved or there was nothing to save. Returns false when
        /// validation or saving failed; the editor then stays open with an error shown. bezar asks
        /// for closing after a successful save; cikkszamokatIsMent also lets article code changes
        /// be written.
        /// </summary>
        private bool MentBevetelezesSorReszletSzerkesztot(
            BevetelezesSorReszletSzerkesztoAllapot allapot,
            bool bezar = true,
            bool cikkszamokatIsMent = false)
        {
            // An unknown or unregistered state counts as success, so callers that collapse several
            // editors can go on.
            if (allapot == null || !bevetelezesiSorSzerkesztok.ContainsValue(allapot))
                return true;
            if (allapot.Sor.RowState == DataRowState.Deleted || allapot.Sor.RowState == DataRowState.Detached)
            {
                BezarBevetelezesSorReszletSzerkesztot(allapot, false);
                return true;
            }
            // On a closed receipt, an unchanged editor is just closed, without any validation.
            if (aktivMunkalap?.BevetelezesiAdatok?.Lezart == true && !VanSorReszletValtozas(allapot))
            {
                BezarBevetelezesSorReszletSzerkesztot(allapot, false);
                return true;
            }

            // Validation stops at the first bad field: that field is focused with its text
            // selected, and the method returns false before anything is written. Quantity must be
            // above 0, net price may be 0, and the new gross price may be empty but not 0.
            if (!TryParseDecimalBevitel(allapot.Mennyiseg.Text, out decimal mennyiseg) || mennyiseg <= 0)
            {
                MutatAdatbeviteliHibat(allapot.Hiba, "A bevételezési mennyiségnek pozitív számnak kell lennie.");
                allapot.Mennyiseg.Focus();
                allapot.Mennyiseg.SelectAll();
                return false;
            }
            if (!TryParseDecimalBevitel(allapot.NettoBeszerzesiAr.Text, out decimal netto) || netto < 0)
            {
                MutatAdatbeviteliHibat(allapot.Hiba, "A nettó beszerzési ár nem lehet negatív, és számot kell megadni.");
                allapot.NettoBeszerzesiAr.Focus();
                allapot.NettoBeszerzesiAr.SelectAll();
                return false;
            }
            decimal? ujBruttoEladasiAr = null;
            if (!string.IsNullOrWhiteSpace(allapot.UjBruttoEladasiAr.Text))
            {
                if (!TryParseDecimalBevitel(allapot.UjBruttoEladasiAr.Text, out decimal ujBrutto) || ujBrutto <= 0)
                {
                    MutatAdatbeviteliHibat(allapot.Hiba, "Az új bruttó eladási ár legyen pozitív szám vagy maradjon üres.");
                    allapot.UjBruttoEladasiAr.Focus();
                    allapot.UjBruttoEladasiAr.SelectAll();
                    return false;
                }
                ujBruttoEladasiAr = ujBrutto;
            }

            // Áfa becomes null when the selected item is not a string.
            var ertekek = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["Mennyiség"] = mennyiseg,
                ["Nettó beszerzési ár"] = netto,
                ["Új bruttó eladási ár"] = ujBruttoEladasiAr,
                ["Áfa"] = allapot.Afa.SelectedItem as string
            };
            // The name is required only when a product name field exists.
            if (allapot.TermekNev != null && string.IsNullOrWhiteSpace(allapot.TermekNev.Text))
            {
                MutatAdatbeviteliHibat(allapot.Hiba, "A termék nevét meg kell adni.");
                return false;
            }
            // The unit counts as changed by its trimmed text. A changed unit needs a product row
            // to be stored on and must not be blank.
            bool mertekegysegModosult = allapot.Mertekegyseg.Text.Trim() != allapot.EredetiMertekegyseg;
            if (mertekegysegModosult && (allapot.Termek == null || string.IsNullOrWhiteSpace(allapot.Mertekegyseg.Text)))
            {
                MutatAdatbeviteliHibat(allapot.Hiba, allapot.Termek == null
                    ? "A mértékegység módosításához előbb válassz törzsterméket."
                    : "A mértékegységet meg kell adni.");
                return false;
            }

            // The receipt row is captured before the item is saved. If the product data save fails
            // below, restoring this capture also undoes the item save.
            LELTAR.Shared.DataRowAllapotPillanatkep termekSorElotte = LELTAR.Shared.DataRowAllapotKezelo.Rogzit(allapot.Sor);
            // A non-empty returned text is the error message. The article code preview is
            // refreshed before the message is shown.
            string hiba = MentBevetelezesTetelSzerkesztest(allapot.Sor, ertekek, false);
            if (!string.IsNullOrWhiteSpace(hiba))
            {
                FrissitBevetelezesCikkszamElonezetet(allapot);
                MutatAdatbeviteliHibat(allapot.Hiba, hiba);
                return false;
            }
            bool cikkszamModosult = cikkszamokatIsMent && allapot.Cikkszamok?.VanValtozas == true;
            bool nevModosult = allapot.TermekNev != null && allapot.TermekNev.Text.Trim() != allapot.EredetiTermekNev;
            // Product data is written only when the name, unit or article codes changed. Unchanged
            // parts are passed as the stored name or as null.
            if (cikkszamModosult || mertekegysegModosult || nevModosult)
            {
                try
                {
                    MentBevetelezesiTermekAdatokat(allapot.Termek, nevModosult ? allapot.TermekNev.Text : Convert.ToString(allapot.Termek["nev"]), allapot.Tulajdonos.BevetelezesiAdatok.BeszallitoId, mertekegysegModosult ? allapot.Mertekegyseg.Text : null, cikkszamModosult ? allapot.Cikkszamok : null);
                }
                catch (Exception ex)
                {
                    LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(termekSorElotte);
                    FrissitBevetelezesCikkszamElonezetet(allapot);
                    MutatAdatbeviteliHibat(allapot.Hiba, "A termékadatok mentése nem történt meg: " + ex.Message);
                    return false;
                }
            }
            // After saving, the article code list takes the codes now stored for the product as
            // its new reference. They are read from the product row's DataSet by azonosito.
            if (cikkszamModosult)
                allapot.Cikkszamok.ElfogadMentettErtekeket(LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamok(allapot.Termek.Table.DataSet!, Convert.ToInt32(allapot.Termek["azonosito"])));
            // A csomag-adatok csak akkor maradhatnak a sorban, ha a mennyiségből és a
            // nettóból az osztásuk visszaadja őket — egy manuális darabszámbeírás ezt elrontja.
            LELTAR.Shared.BevetelezesCsomagAdatok csomag = allapot.Csomag;
            // CsomagBontas.Szamol recomputes quantity and net unit price from the package data. If
            // either differs from the entered values, the package is dropped and null is written
            // to the row.
            if (csomag != null)
            {
                var ki = LELTAR.Szamlazas.CsomagBontas.Szamol(csomag.Mennyiseg, csomag.NettoEgysegar, csomag.Darabszam);
                if (mennyiseg != ki.Item1 || netto != ki.Item2)
                    csomag = null;
            }
            LELTAR.Shared.BevetelezesCsomagAdatok.Ir(allapot.Sor, csomag);
            // Name and unit go into the receipt row trimmed, the same way they were compared.
            if (nevModosult)
                allapot.Sor["Termék"] = allapot.TermekNev.Text.Trim();
            if (mertekegysegModosult)
                allapot.Sor["Mértékegység"] = allapot.Mertekegyseg.Text.Trim();
            if (allapot.ExcelSor != null)
                AtadExcelSorSzerkesztest(allapot, csomag);
            // The editor stays open when closing was not asked for or the article codes still
            // differ. The just-saved values then become the new reference, so Apply and Cancel
            // switch off.
            if (!bezar || allapot.Cikkszamok?.VanValtozas == true)
            {
                // Hibás cikkszámmal nem zárjuk be a kártyát; a többi mező mentve lett.
                allapot.EredetiMennyiseg = allapot.Mennyiseg.Text;
                allapot.EredetiNetto = allapot.NettoBeszerzesiAr.Text;
                allapot.EredetiEladasiAr = allapot.UjBruttoEladasiAr.Text;
                allapot.EredetiTermekNev = allapot.TermekNev?.Text;
                allapot.EredetiMertekegyseg = allapot.Mertekegyseg.Text.Trim();
                allapot.EredetiAfa = allapot.Afa.SelectedItem;
                allapot.Csomag = csomag;
                allapot.EredetiCsomag = csomag;
                allapot.Hiba.Text = "";
                allapot.FrissitGombok();
            }
            else
            {
                BezarBevetelezesSorReszletSzerkesztot(allapot, false);
            }
            // For Excel rows, the model keeps a buffer of unsaved edits only while the editor is
            // still registered and still differs from its reference. Otherwise the buffer is
            // cleared.
            if (allapot.ExcelSor != null)
                allapot.ExcelSor.SzerkesztesiPuffer = bevetelezesiSorSzerkesztok.ContainsKey(allapot.Sor) && VanSorReszletValtozas(allapot) ? RogzitSorReszletPuffert(allapot) : null;
            return true;
        }

        /// <summary>
        /// True only while the worksheet panel shows an unclosed goods receipt with no list,
        /// external view, stock correction view or standalone subview in front of it. A missing
        /// BevetelezesiAdatok yields false, because null does not equal false.
        /// </summary>
        internal bool AktivNyitottBevetelezesLatszik
        {
            get
            {
                return munkalapPanel?.Visibility == Visibility.Visible
                    && aktivMunkalap?.Tipus == MunkalapTipus.Bevetelezes
                    && aktivMunkalap.BevetelezesiAdatok?.Lezart == false
                    && !kulsoNezetLatszik
                    && !szallitolevelListaLatszik
                    && !bevetelezesListaLatszik
                    && !keszletkorrekcioListaLatszik
                    && !keszletkorrekcioSzerkesztesLatszik
                    && aktivOnalloAlnezetVisszateresiCel == null;
            }
        }

        /// <summary>
        /// Collapses every detail editor of the active receipt grid. Returns true without doing
        /// anything when no open receipt is visible. A pending quick-entry adorner must accept its
        /// input first. Collapsing stops at the first editor that cannot be saved, returning false
        /// and leaving the remaining editors as they are.
        /// </summary>
        internal bool OsszecsukBevetelezesiSortVonalkodhoz()
        {
            if (!AktivNyitottBevetelezesLatszik)
                return true;
            if (_aktivTetelGyorsFelviteliAdorner != null && !_aktivTetelGyorsFelviteliAdorner.KenyszeritettElfogadas())
                return false;
            // ToList copies the editors first because a save during collapsing can close an
            // editor.
            foreach (BevetelezesSorReszletSzerkesztoAllapot allapot
                in bevetelezesiSorSzerkesztok.Values.Where(a => ReferenceEquals(a.Racs, aktivBevetelezesRacs)).ToList())
            {
                if (!OsszezarBevetelezesSorReszletSzerkesztot(allapot))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only Excel rows with changes are saved before hiding, using the default
        /// close-after-save. Database row editors are just hidden, with their edits and state kept.
        /// </summary>
        private bool OsszezarBevetelezesSorReszletSzerkesztot(BevetelezesSorReszletSzerkesztoAllapot allapot)
        {
            if (allapot.ExcelSor != null && VanSorReszletValtozas(allapot) && !MentBevetelezesSorReszletSzerkesztot(allapot))
                return false;
            allapot.Racs.SetDetailsVisibilityForItem(allapot.SorNezet, Visibility.Collapsed);
            allapot.Racs.Focus();
            return true;
        }
    }
}
