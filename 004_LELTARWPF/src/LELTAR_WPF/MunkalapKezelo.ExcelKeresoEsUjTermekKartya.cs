/*
 * Runs the product search panel that opens over the Excel receiving grid, and the new-product card
 * shown with it. A search is one of three kinds. It can be an exact barcode match, or a per-column
 * search scheduled through TablaKeresesUtemezo, or a plain refresh given the product ids of Excel
 * rows as an extra argument. Each kind applies the category filter again afterwards. The panel's
 * left edge is worked out from the laid-out columns of the Excel grid, so it sits where the
 * LeltarTermekNev column starts. Picking a result binds the Excel row to that product, while the
 * card fills a new product from a selected template row or from the Excel row alone. Search and
 * card share the excelTermekKereso* fields, which TorolExcelTermekKeresoAllapotot clears together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using ExcelDataReader;
using ExcelDataReader.Log;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Markup;
using System.Text.Encodings.Web;
using LELTAR_WPF;
using LELTAR.Szamlazas;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using HtmlAgilityPack;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : System.Windows.Controls.UserControl
    {
        private void FrissitExcelTermekKeresoTalalatokat()
        {
            // Stops any search still scheduled for the result grid before the view is rebuilt
            // here.
            TablaKeresesUtemezo.Megszakit(excelTermekKeresoRacs);
            using var idomeres = FejlesztoiIdomeres.Mer("UI: Excel-termékkeresés");
            // Nothing can be refreshed once TorolExcelTermekKeresoAllapotot has nulled the view,
            // or while the product table is missing.
            if (excelTermekKeresoView == null || termekTabla == null)
            {
                return;
            }

            // Barcode mode: the list is narrowed to exact barcode hits within the chosen category,
            // and the column search is not used.
            if (excelTermekKeresoVonalkod != null)
            {
                // The sort order is saved and put back around FrissitTermekKeresest so the user's
                // column sort survives the refresh.
                string rendezes = excelTermekKeresoView.Sort;
                MunkalapUzletiLogika.FrissitTermekKeresest(excelTermekKeresoView, termekTabla, "", true);
                excelTermekKeresoView.Sort = rendezes;
                SzurExcelTermekKategoriara();
                IReadOnlyList<int> talaltIds = LELTAR.Shared.VonalkodKezelo.KeresTermekIds(excelTermekKeresoAllapot!.Adatbazis, excelTermekKeresoVonalkod);
                // With no matching ids the always-false filter "1 = 0" shows an empty list instead
                // of every product; ids 12 and 40 give "[azonosito] IN (12,40)".
                string azonosSzures = talaltIds.Count == 0 ? "1 = 0" : $"[azonosito] IN ({string.Join(",", talaltIds)})";
                // The id filter is ANDed onto the filter left by the category step, each side in
                // parentheses so an OR inside the existing filter stays grouped.
                excelTermekKeresoView.RowFilter = string.IsNullOrEmpty(excelTermekKeresoView.RowFilter)
                    ? azonosSzures
                    : $"({excelTermekKeresoView.RowFilter}) AND ({azonosSzures})";
                // Preselects the first hit, or sets the selection to null when the filtered view
                // is empty.
                excelTermekKeresoRacs!.SelectedItem = excelTermekKeresoView.Cast<DataRowView>().FirstOrDefault();
                excelTermekKeresoKeresesCimke!.Text = "Keresés – Vonalkód:";
                excelTermekKeresoMezo!.ToolTip = "Pontos vonalkódkeresés a kiválasztott kategórián belül. Kézi gépeléssel visszatérhetsz az oszlop szerinti kereséshez.";
                return;
            }

            string keresett = (excelTermekKeresoMezo?.Text ?? "").Trim();
            // A chosen column or non-blank text switches to the scheduled per-column search
            // instead of filtering inline.
            if (excelTermekKeresoOszlop?.KivalasztottOszlop != null || !string.IsNullOrWhiteSpace(keresett))
            {
                string rendezes = excelTermekKeresoView.Sort;
                MunkalapUzletiLogika.FrissitTermekKeresest(excelTermekKeresoView, termekTabla, "", true);
                excelTermekKeresoView.Sort = rendezes;
                SzurExcelTermekKategoriara();
                UtemezExcelOszlopKeresest();
                return;
            }

            // At this point keresett is empty after trimming, and IndexOf with an empty string
            // returns 0. So every Excel row that has a product id and at least one incoming item
            // number adds its id.
            IEnumerable<int>? elotag = excelTermekKeresoAllapot?.Sorok
                .Where(sor => sor.TermekId.HasValue && sor.BejovoCikkszamok.Any(cikkszam => cikkszam.IndexOf(keresett, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(sor => sor.TermekId!.Value);
            MunkalapUzletiLogika.FrissitTermekKeresest(excelTermekKeresoView, termekTabla, keresett, true, elotag);
            SzurExcelTermekKategoriara();
        }

        private void UtemezExcelOszlopKeresest()
        {
            TablaKeresesUtemezo.Megszakit(excelTermekKeresoRacs);
            // View, column and text are captured now because the search runs later. The second
            // lambda reports whether the captured view and active column are still the current
            // ones.
            DataView? nezet = excelTermekKeresoView;
            DataGridColumn? oszlop = excelTermekKeresoOszlop?.AktivOszlop;
            string? keresett = excelTermekKeresoMezo?.Text;
            // Whitespace-only text stops here, after the cancel above, without scheduling
            // anything.
            if (nezet == null || oszlop == null || string.IsNullOrWhiteSpace(keresett))
            {
                return;
            }

            TablaKeresesUtemezo.Keres(
                excelTermekKeresoRacs!,
                excelTermekKeresoMezo,
                nezet,
                () => MunkalapUzletiLogika.TermekKeresesiLepesek(nezet, oszlop.SortMemberPath!, keresett, nezet.Table!.DataSet),
                () => ReferenceEquals(nezet, excelTermekKeresoView) && ReferenceEquals(oszlop, excelTermekKeresoOszlop?.AktivOszlop));
        }

        private void UtemezExcelTermekKeresest()
        {
            if (excelTermekKeresoView == null)
            {
                return;
            }

            // Only a truly empty box falls back to the full refresh; whitespace goes to the column
            // search, which cancels and returns on it.
            if (string.IsNullOrEmpty(excelTermekKeresoMezo!.Text))
            {
                FrissitExcelTermekKeresoTalalatokat();
                return;
            }

            UtemezExcelOszlopKeresest();
        }

        private void FrissitExcelTermekKeresoGeometriat(System.Windows.Controls.DataGrid racs, System.Windows.Controls.ScrollViewer? gorgeto)
        {
            // Only the Excel grid the search was opened from drives the panel layout; calls for
            // any other grid are ignored.
            if (excelTermekKeresoPanel == null || !ReferenceEquals(racs, excelTermekKeresoExcelRacs))
            {
                return;
            }

            FrameworkElement? szuloElem = excelTermekKeresoPanel.Parent as FrameworkElement;
            // The parent's size falls back to the grid's own size when the panel has no
            // FrameworkElement parent; negative values are clamped to zero.
            double szuloSzelesseg = Math.Max(0.0, szuloElem?.ActualWidth ?? racs.ActualWidth);
            Size szuloMeret = new(szuloSzelesseg, Math.Max(0.0, szuloElem?.ActualHeight ?? racs.ActualHeight));
            // Frissit reports whether the layout puts the card at full width; without a layout
            // object the panel is placed beside the columns.
            bool kartyaTeljesSzelessegu = excelTermekKeresoElrendezes?.Frissit(szuloMeret) ?? false;
            double keretVizszintes = excelTermekKeresoPanel.Padding.Left + excelTermekKeresoPanel.Padding.Right + excelTermekKeresoPanel.BorderThickness.Left + excelTermekKeresoPanel.BorderThickness.Right;
            if (excelTermekKeresoRacs != null)
            {
                // The result grid's automatic column widths get the panel width in full-width
                // mode, otherwise the parent width, minus the panel's horizontal padding and
                // border.
                double adatOszlopSzelesseg = kartyaTeljesSzelessegu ? excelTermekKeresoPanel.Width : szuloSzelesseg;
                DataGridAutomatikusOszlopSzelesseg.SetRendelkezesreAlloSzelesseg(excelTermekKeresoRacs, Math.Max(0.0, adatOszlopSzelesseg - keretVizszintes));
            }
            if (kartyaTeljesSzelessegu)
            {
                return;
            }

            // A kereső panel pozícióját az aktív DataGrid oszlopainak ténylegesen kirendezett pozíciója
            // határozza meg. Így a Név oszlop valódi szélessége és a szövegekből következő viselkedése
            // miatt sem kell előre fix panel-szélességet, méretfixet vagy manuális korrekciót rögzíteni.
            double oszlopokUtaniVizszintes = racs.BorderThickness.Left;
            // The grid's offset inside the parent is added only when the parent contains it, since
            // TranslatePoint needs both elements in one visual tree.
            if (szuloElem?.IsAncestorOf(racs) == true)
            {
                oszlopokUtaniVizszintes += racs.TranslatePoint(new Point(), szuloElem).X;
            }

            // Widths are summed in display order, so reordered columns count where the user sees
            // them. If no column has SortMemberPath LeltarTermekNev, every column is summed.
            // Columns not yet measured use their declared width's DisplayValue.
            foreach (DataGridColumn oszlop in racs.Columns.OrderBy(egyOszlop => egyOszlop.DisplayIndex))
            {
                if (string.Equals(oszlop.SortMemberPath, "LeltarTermekNev", StringComparison.Ordinal))
                {
                    break;
                }

                double oszlopSzelesseg = oszlop.ActualWidth > 0.0 ? oszlop.ActualWidth : oszlop.Width.DisplayValue;
                oszlopokUtaniVizszintes += Math.Max(0.0, oszlopSzelesseg);
            }

            // Scrolling the Excel grid right moves the name column left, so the scroll offset is
            // subtracted; the result may go negative and is clamped below.
            oszlopokUtaniVizszintes -= gorgeto?.HorizontalOffset ?? 0.0;

            double panelSzelesseg = excelTermekKeresoPanel.Child!.DesiredSize.Width;
            // While the result grid is shown and the new-product card is not, the panel is at
            // least as wide as the result grid's explicit Width; a NaN (Auto) Width fails IsFinite
            // and is skipped.
            if (excelTermekKeresoRacs?.IsVisible == true && excelUjTermekKartya?.Visibility != Visibility.Visible && double.IsFinite(excelTermekKeresoRacs.Width))
            {
                panelSzelesseg = Math.Max(panelSzelesseg, excelTermekKeresoRacs.Width);
            }
            panelSzelesseg += keretVizszintes;
            double legnagyobbBalMargo = Math.Max(0.0, szuloSzelesseg - panelSzelesseg);
            // Example: parent 1000, panel 400 and a name column starting at 750 give a largest
            // margin of 600, so the margin is 600 and MaxWidth 400; a start of -50 after scrolling
            // gives margin 0.
            double panelBalraHatar = Math.Min(Math.Max(0.0, oszlopokUtaniVizszintes), legnagyobbBalMargo);
            excelTermekKeresoPanel.Margin = new Thickness(panelBalraHatar, 0, 0, 0);
            excelTermekKeresoPanel.MaxWidth = Math.Max(0.0, szuloSzelesseg - panelBalraHatar);
            excelTermekKeresoPanel.MaxHeight = Math.Max(0.0, szuloElem?.ActualHeight ?? racs.ActualHeight);
        }

        private void KotExcelSortKijeloltTermekhez()
        {
            // When BefejezMost returns false for the pending search, the current selection is not
            // bound.
            if (!TablaKeresesUtemezo.BefejezMost(excelTermekKeresoRacs))
            {
                return;
            }

            DataRow? termek = (excelTermekKeresoRacs?.SelectedItem as DataRowView)?.Row;
            // State fields are copied to locals first, because TorolExcelTermekKeresoAllapotot
            // nulls them before the binding view is refreshed below.
            ExcelBevetelezesImportAllapot? allapot = excelTermekKeresoAllapot;
            ExcelBevetelezesSorModel? sor = excelTermekKeresoSor;
            MunkalapAllapot? munkalap = excelTermekKeresoMunkalap;
            System.Windows.Controls.DataGrid? excelRacs = excelTermekKeresoExcelRacs;
            if (termek == null || allapot == null || sor == null)
            {
                return;
            }

            // A failed bind returns before anything is cleared, so the panel stays open with its
            // state and another product can be chosen.
            if (!ProbalExcelBevetelezesiTermeketKoteni(allapot, sor, termek))
            {
                return;
            }

            TorolExcelTermekKeresoAllapotot();
            // The binding view is refreshed only if the worksheet this search belonged to is still
            // the active one.
            if (ReferenceEquals(aktivMunkalap, munkalap)) FrissitExcelSorKotesNezetet(munkalap!, sor, excelRacs);
        }

        private void ElrejtExcelTermekKeresot()
        {
            System.Windows.Controls.DataGrid? excelRacs = excelTermekKeresoExcelRacs;
            // Clears the search state, then gives focus back to the Excel grid the search came
            // from.
            TorolExcelTermekKeresoAllapotot();
            excelRacs?.Focus();
        }

        private void TorolExcelTermekKeresoAllapotot()
        {
            // Panel, card and Excel grid fields are kept for reuse; only per-search state is
            // nulled, after which the search and card methods here return early.
            TablaKeresesUtemezo.Megszakit(excelTermekKeresoRacs);
            if (excelTermekKeresoPanel != null) excelTermekKeresoPanel.Visibility = Visibility.Collapsed;
            if (excelUjTermekKartya != null) excelUjTermekKartya.Visibility = Visibility.Collapsed;
            excelTermekKeresoView = null;
            excelTermekKeresoVonalkod = null;
            excelTermekKeresoSor = null;
            excelUjTermekKartyaAllapot = null;
            excelTermekKeresoMunkalap = null;
            excelTermekKeresoAllapot = null;
        }

        private System.Windows.Controls.Border LetrehozExcelUjTermekKartyat()
        {
            var racs = new System.Windows.Controls.Grid();
            racs.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            racs.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) });
            // Row 0 holds the title and rows 1 to 9 the fields added below; the grid has exactly
            // ten auto-height rows.
            for (int i = 0; i < 10; i++) racs.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            excelTermekKartyaCim = new System.Windows.Controls.TextBlock { Text = "ÚJ TERMÉK", Margin = new System.Windows.Thickness(0, 0, 0, EladasMuveletGombKoz) };
            KotiSzovegSzinCsoporthoz(excelTermekKartyaCim, "Cim");
            System.Windows.Controls.Grid.SetRow(excelTermekKartyaCim, 0);
            System.Windows.Controls.Grid.SetColumnSpan(excelTermekKartyaCim, 2);
            racs.Children.Add(excelTermekKartyaCim);

            excelUjTermekNev = new System.Windows.Controls.TextBox();
            excelUjTermekCikkszam = new System.Windows.Controls.TextBox();
            excelUjTermekVonalkod = new System.Windows.Controls.TextBox();
            excelUjTermekEladasiAr = new System.Windows.Controls.TextBox();
            // VAT can only be picked from the choice list, while unit and category also accept
            // typed values.
            excelUjTermekAfa = new System.Windows.Controls.ComboBox { IsEditable = false, ItemsSource = AfaValasztekKezelo.Valasztek(null) };
            excelUjTermekFad = new System.Windows.Controls.CheckBox { Content = "Fordított adózás", Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus") };
            excelUjTermekMertekegyseg = new System.Windows.Controls.ComboBox { IsEditable = true, ItemsSource = new[] { "db", "kg", "g", "l", "ml", "m" } };
            excelUjTermekKategoria = new System.Windows.Controls.ComboBox { IsEditable = true };
            // Disabled, so the user cannot change it; MutatExcelUjTermekKartyat sets it from
            // UjBevetelezesiTermekKeszletkezeltAlapertek on each opening.
            excelUjTermekKeszletkezelt = new System.Windows.Controls.CheckBox { Content = "Készletkezelt", IsEnabled = false, Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus") };
            HozzaadExcelUjTermekMezot(racs, 1, "Név", excelUjTermekNev);
            HozzaadExcelUjTermekMezot(racs, 2, "Cikkszám", excelUjTermekCikkszam);
            HozzaadExcelUjTermekMezot(racs, 3, "Külső vonalkód(ok)", excelUjTermekVonalkod);
            HozzaadExcelUjTermekMezot(racs, 4, "Eladási ár", excelUjTermekEladasiAr);
            HozzaadExcelUjTermekMezot(racs, 5, "ÁFA", excelUjTermekAfa);
            HozzaadExcelUjTermekMezot(racs, 6, "FAD", excelUjTermekFad);
            HozzaadExcelUjTermekMezot(racs, 7, "m.e.", excelUjTermekMertekegyseg);
            HozzaadExcelUjTermekMezot(racs, 8, "Kategória", excelUjTermekKategoria);
            HozzaadExcelUjTermekMezot(racs, 9, "Készletkezelés", excelUjTermekKeszletkezelt);

            excelUjTermekHiba = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, EladasMuveletGombKoz, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap, Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus") };
            // IsDefault makes Enter trigger Mentés; the barcode box catches Enter in its own
            // PreviewKeyDown handler below and marks it handled.
            excelTermekKartyaMentesGomb = new System.Windows.Controls.Button { Content = "Mentés", MinWidth = 155.0, IsDefault = true };
            excelTermekKartyaMentesGomb.Click += (_, _) => MentExcelTermekKartyat();
            var megseGomb = new System.Windows.Controls.Button { Content = "Mégse", MinWidth = 86.0, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            megseGomb.Click += (_, _) => ElrejtExcelUjTermekKartyat();
            var gombok = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            gombok.Children.Add(excelTermekKartyaMentesGomb);
            gombok.Children.Add(megseGomb);
            var tartalom = new System.Windows.Controls.StackPanel();
            tartalom.Children.Add(racs);
            tartalom.Children.Add(excelUjTermekHiba);
            var gorgeto = new System.Windows.Controls.ScrollViewer { Content = tartalom, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            // The fields scroll in the star-height row while the button row stays visible below
            // them.
            var panelTartalom = new System.Windows.Controls.Grid();
            panelTartalom.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) });
            panelTartalom.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetRow(gombok, 1);
            panelTartalom.Children.Add(gorgeto);
            panelTartalom.Children.Add(gombok);
            var kartya = new System.Windows.Controls.Border
            {
                Child = panelTartalom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16),
                Padding = new System.Windows.Thickness(18, 14, 18, 16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Opacity = 0.42 }
            };
            KotiPanelSzinCsoporthoz(kartya);
            // PreviewKeyDown on the card sees Escape from any child control before that control
            // handles the key.
            kartya.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ElrejtExcelUjTermekKartyat();
                    e.Handled = true;
                }
            };
            // Editing the barcodes marks them unchecked unless the box is empty, or an existing
            // product is being modified and AzonosVonalkodLista finds the list equal to its
            // original barcodes. Any edit also clears the error text.
            excelUjTermekVonalkod.TextChanged += (_, _) =>
            {
                if (excelUjTermekKartyaAllapot != null)
                {
                    IReadOnlyList<string> vonalkodok = FeldarabolVonalkodListat(excelUjTermekVonalkod!.Text);
                    excelUjTermekKartyaAllapot.VonalkodEllenorizve = vonalkodok.Count == 0
                        || (excelUjTermekKartyaAllapot.ModositottTermek != null && AzonosVonalkodLista(vonalkodok, excelUjTermekKartyaAllapot.EredetiVonalkodok));
                }
                excelUjTermekHiba!.Text = "";
            };
            // Enter in the barcode box runs the barcode check at once instead of reaching the
            // default Mentés button.
            excelUjTermekVonalkod.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    ProbalkozikExcelUjTermekVonalkodEllenorzessel(excelUjTermekVonalkod.Text, true);
                    e.Handled = true;
                }
            };
            // The returned overlay starts collapsed and stretches over its host; its style is set
            // by resource reference, so it follows changes to that resource.
            var ujTermekKartyaBorda = new System.Windows.Controls.Border { Child = kartya, Visibility = System.Windows.Visibility.Collapsed, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
            ujTermekKartyaBorda.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "UiPanelFedvenyBorderStilus");
            return ujTermekKartyaBorda;
        }

        /// <summary>
        /// Always true, so every card opening starts with Készletkezelt checked.
        /// </summary>
        internal static bool UjBevetelezesiTermekKeszletkezeltAlapertek { get => true; }
        /// <summary>
        /// Puts the label in column 0 and the control in column 1 of the given row, with the same
        /// margins and minimum sizes for every field.
        /// </summary>
        private static void HozzaadExcelUjTermekMezot(System.Windows.Controls.Grid racs, int sor, string felirat, System.Windows.Controls.Control mezo)
        {
            var cimke = new System.Windows.Controls.TextBlock { Text = felirat, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 4, EladasMuveletGombKoz, 4) };
            mezo.Margin = new System.Windows.Thickness(0, 4, 0, 4); mezo.MinHeight = 28; mezo.MinWidth = 240;
            System.Windows.Controls.Grid.SetRow(cimke, sor); System.Windows.Controls.Grid.SetColumn(cimke, 0);
            System.Windows.Controls.Grid.SetRow(mezo, sor); System.Windows.Controls.Grid.SetColumn(mezo, 1);
            racs.Children.Add(cimke); racs.Children.Add(mezo);
        }

        private void MutatExcelUjTermekKartyat()
        {
            // The selected search result, if any, becomes the template; with no selection the card
            // is filled from the Excel row alone.
            DataRow? minta = (excelTermekKeresoRacs?.SelectedItem as DataRowView)?.Row;
            MutatExcelUjTermekKartyat(minta);
        }

        private void MutatExcelUjTermekKartyat(DataRow? minta, bool torzsAdatokbol = false)
        {
            // Needs open search state. A template must be a live row of termekTabla, so deleted,
            // detached or foreign rows make the call do nothing.
            if (excelTermekKeresoAllapot == null || excelTermekKeresoSor == null || excelTermekKeresoExcelRacs == null || (minta != null && (minta.RowState == DataRowState.Deleted || minta.RowState == DataRowState.Detached || !ReferenceEquals(minta.Table, termekTabla)))) return;
            ExcelBevetelezesSorModel sor = excelTermekKeresoSor;
            // Each opening gets fresh card state; VonalkodEllenorizve starts true because the
            // barcode box is cleared below.
            excelUjTermekKartyaAllapot = new ExcelUjTermekKartyaAllapot { Adatbazis = excelTermekKeresoAllapot.Adatbazis, ExcelAllapot = excelTermekKeresoAllapot, ExcelSor = sor, ExcelRacs = excelTermekKeresoExcelRacs, MintaTermek = minta, VonalkodEllenorizve = true };
            excelTermekKartyaCim!.Text = "ÚJ TERMÉK"; excelTermekKartyaMentesGomb!.Content = "Mentés";
            ExcelUjTermekJavaslat uj = ExcelBevetelezesImportKezelo.KeszitUjTermekJavaslat(excelTermekKeresoAllapot.Adatbazis, sor, minta);
            UjTermekAdatok ujKezdeti = KeszitExcelUjTermekKezdetiAdatokat(sor, "", excelTermekKeresoAllapot.BeszallitoId);
            string mintaNev = minta != null ? ExcelUjTermekMintaAktualisNeve(minta) : ujKezdeti.Nev;
            // Without a template the name comes from the initial data. For an Excel row already
            // bound to a product it is the template's current name. Otherwise
            // AtveszExcelNevMereteket combines the template name with the Excel row's product
            // name.
            excelUjTermekNev!.Text = minta == null || sor.TermekId.HasValue ? mintaNev : ExcelBevetelezesImportKezelo.AtveszExcelNevMereteket(mintaNev, sor.TermekNev);
            bool torzsCikkszamok = torzsAdatokbol && minta != null;
            // With torzsAdatokbol set, the template product's stored original item numbers are
            // joined with "; ". Any other template uses the suggestion's Cikkszam, and no template
            // joins the initial list with "; ".
            excelUjTermekCikkszam!.Text = torzsCikkszamok ? string.Join("; ", LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamok(excelTermekKeresoAllapot.Adatbazis, Convert.ToInt32(minta!["azonosito"]))) : minta != null ? uj.Cikkszam : string.Join("; ", ujKezdeti.Cikkszamok);
            excelUjTermekVonalkod!.Text = "";
            excelUjTermekEladasiAr!.Text = "";
            string afa = minta != null ? TermekSzoveg(minta, "afa").Trim() : ujKezdeti.Afa;
            BeallitExcelTermekAfaValasztekot(afa);
            excelUjTermekFad!.IsChecked = minta != null ? TermekLogikai(minta, "fad") : ujKezdeti.Fad;
            // FAD stays enabled when it is already checked, so it can still be cleared, or when
            // the choice list built with the extra flag contains FAD.
            excelUjTermekFad.IsEnabled = excelUjTermekFad.IsChecked == true || AfaValasztekKezelo.Valasztek(null, true).Contains("FAD");
            excelUjTermekMertekegyseg!.Text = minta != null ? TermekSzoveg(minta, "me").Trim().ToLowerInvariant() : ujKezdeti.Mertekegyseg;
            // Category suggestions are the distinct non-empty kat_str values of live product rows,
            // compared without case in the current culture, then sorted.
            excelUjTermekKategoria!.ItemsSource = termekTabla?.Rows.Cast<DataRow>().Where(egySor => egySor.RowState != DataRowState.Deleted && egySor.RowState != DataRowState.Detached).Select(egySor => TermekSzoveg(egySor, "kat_str").Trim()).Where(ertek => ertek.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(ertek => ertek).ToList();
            excelUjTermekKategoria.Text = TermekSzoveg(minta, "kat_str").Trim();
            excelUjTermekKeszletkezelt!.IsChecked = UjBevetelezesiTermekKeszletkezeltAlapertek;
            excelUjTermekHiba!.Text = "";
            excelUjTermekKartya!.Visibility = Visibility.Visible;
            // Focus is queued at Input priority, so it is set on the barcode box, which only just
            // became visible, after this method returns.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => excelUjTermekVonalkod?.Focus()));
        }
        private string ExcelUjTermekMintaAktualisNeve(DataRow minta)
        {
            // Unsaved edits win over the stored name. Open row editors are checked first, then the
            // worksheet's open row buffers, then the stored nev value.
            string torzsNev = TermekSzoveg(minta, "nev");
            // Only editors of this worksheet for this template whose name box differs from its
            // original text count. One on the current Excel row is preferred, since true sorts
            // before false in a descending order.
            BevetelezesSorReszletSzerkesztoAllapot? aktivSzerkeszto = bevetelezesiSorSzerkesztok.Values
                .Where(a => ReferenceEquals(a.Tulajdonos, excelTermekKeresoMunkalap) && ReferenceEquals(a.Termek, minta) && a.TermekNev != null && a.TermekNev.Text != a.EredetiTermekNev)
                .OrderByDescending(a => ReferenceEquals(a.ExcelSor, excelTermekKeresoSor))
                .FirstOrDefault();
            if (aktivSzerkeszto != null) return aktivSzerkeszto.TermekNev!.Text;
            int termekId = Convert.ToInt32(minta["azonosito"]);
            // Buffer slot 4 is used when the buffer has more than four entries, its row is live
            // and bound to the same product id, and the text differs from both the stored name and
            // the row's Termék value. The first such buffer wins.
            foreach (KeyValuePair<DataRow, string[]> vaz in excelTermekKeresoMunkalap!.NyitottBevetelezesiSorPufferek)
            {
                DataRow sor = vaz.Key;
                if (sor.RowState != DataRowState.Detached && sor.RowState != DataRowState.Deleted && !sor.IsNull("termek_id") && Convert.ToInt32(sor["termek_id"]) == termekId && vaz.Value is { Length: > 4 } puffer && puffer[4] != null && puffer[4] != torzsNev && puffer[4] != Convert.ToString(sor["Termék"])) return puffer[4]!;
            }
            return torzsNev;
        }
    }
}
