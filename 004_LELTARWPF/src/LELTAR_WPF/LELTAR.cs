/*
 * Builds the WPF pieces of the worksheet editor and manages its NAV-linked worksheets and draft
 * capture. Brushes are chosen from the worksheet type and its `SzinIndex`, and borders and text
 * are styled through shared style resources. It also creates data grids, columns and page grids,
 * and draws the separator line above the bottom row. The NAV methods open, show and close entries
 * in the shared `munkalapok` list and keep `aktivMunkalap` consistent.
 * `KezdMunkalapPiszkozatVisszaallitast` and `BefejezMunkalapPiszkozatVisszaallitast` bracket a
 * group restore, and `RogzitMunkalapPiszkozatokat` flushes pending edits before it serializes
 * every draft.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    /// <summary>
    /// Creates a new brush on each call, so callers never share a brush instance; the colour
    /// converter throws on a string it cannot parse.
    /// </summary>
    private static Brush BrushFromHex(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// A null worksheet gets the grey fallback. `Bevetelezes` and `NavBevetelezes` share
    /// `bevetelezesKeretSzine`, and every other type falls to `eladasKeretSzine`.
    /// </summary>
    private Brush KeretSzine(MunkalapAllapot? munkalap) => munkalap == null ? BrushFromHex("#767676")
        : munkalap.Tipus is MunkalapTipus.Bevetelezes or MunkalapTipus.NavBevetelezes ? bevetelezesKeretSzine : eladasKeretSzine;
    private Brush AttetszoKeretSzine(MunkalapAllapot munkalap, byte alfa)
    {
        // If the frame brush is not a SolidColorBrush, the same grey as the null case is used so
        // that an alpha can still be applied.
        var szin = (KeretSzine(munkalap) as SolidColorBrush)?.Color
            ?? (Color)ColorConverter.ConvertFromString("#767676");
        // Keeps the RGB and replaces only the alpha; for example alfa 128 on opaque #767676 gives
        // #80767676.
        return new SolidColorBrush(Color.FromArgb(alfa, szin.R, szin.G, szin.B));
    }
    private Brush BelsoSzine(MunkalapAllapot? munkalap)
    {
        if (munkalap == null) return BrushFromHex("#FFFDF9");
        // Picks the palette the same way `KeretSzine` picks the frame: the two receiving types
        // share one palette and all other types use the other.
        var szinek = munkalap.Tipus is MunkalapTipus.Bevetelezes or MunkalapTipus.NavBevetelezes
            ? bevetelezesBelsoSzinek : eladasBelsoSzinek;
        // `SzinIndex` cycles through the palette by absolute value modulo its length; with 3
        // brushes, index 5 gives 2 and index -4 gives 1.
        var index = szinek.Length == 0 ? 0 : Math.Abs(munkalap.SzinIndex) % szinek.Length;
        return szinek[index];
    }
    /// <summary>
    /// The default alpha of 224 leaves the background mostly opaque; the colour is derived exactly
    /// as in `AttetszoKeretSzine`.
    /// </summary>
    private Brush AttetszoBelsoSzine(MunkalapAllapot munkalap, byte alfa = 224)
    {
        var szin = (BelsoSzine(munkalap) as SolidColorBrush)?.Color
            ?? (Color)ColorConverter.ConvertFromString("#FFFDF9");
        return new SolidColorBrush(Color.FromArgb(alfa, szin.R, szin.G, szin.B));
    }
    private Border LetrehozLebegoMunkalapKartyat(MunkalapAllapot munkalap, Thickness belsoMargo)
        => LetrehozLebegoKartyat(belsoMargo);

    private static Border LetrehozLebegoKartyat(Thickness belsoMargo)
    {
        var kartya = new Border();
        // The card's colours come only from the "Panel" surface style group.
        KotiPanelSzinCsoporthoz(kartya);
        return kartya;
    }

    private static void KotiPanelSzinCsoporthoz(Border panel)
        => KotiFeluletSzinCsoporthoz(panel, "Panel");

    /// <summary>
    /// A null border is ignored. Otherwise the group key is attached through `UiSzinBekotes`, and
    /// the style whose key is derived from the same group is applied, so each group resolves to its
    /// own surface style.
    /// </summary>
    private static void KotiFeluletSzinCsoporthoz(Border felulet, string csoportKulcs)
    {
        if (felulet == null)
            return;

        var stilusKulcs = UiStilusEroforrasKezelo.FeluletStilusKulcs(csoportKulcs);
        UiSzinBekotes.SetCsoportKulcs(felulet, csoportKulcs);
        felulet.Style = UiStilusEroforrasKezelo.Kotelezo(stilusKulcs);
    }

    private static void KotiSzovegSzinCsoporthoz(TextBlock szoveg, string csoportKulcs)
    {
        if (szoveg == null)
            return;
        // Only "Cim", "Hiba" and "Siker" have text styles. "Informacio" and "Figyelmeztetes" throw
        // because they exist only as surface styles for `KotiFeluletSzinCsoporthoz`, and any other
        // key throws ArgumentException.
        switch (csoportKulcs)
        {
            case "Cim":
                szoveg.Style = UiStilusEroforrasKezelo.Kotelezo("UiCimStilus");
                break;
            case "Hiba":
                szoveg.Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus");
                break;
            case "Siker":
                szoveg.Style = UiStilusEroforrasKezelo.Kotelezo("UiSikerStilus");
                break;
            case "Informacio":
                throw new InvalidOperationException("Az információ teljes felületstílus, nem külön szövegstílus.");
            case "Figyelmeztetes":
                throw new InvalidOperationException("A figyelmeztetés teljes felületstílus, nem külön szövegstílus.");
            default:
                throw new ArgumentException($"Ismeretlen szövegstílus-csoport: {csoportKulcs}", nameof(csoportKulcs));
        }
    }
    private DataGrid LetrehozAlapAdatRacs(System.Collections.IEnumerable itemsSource, bool isReadOnly = false,
        string? oszlopSorrendKulcs = null)
    {
        // Column generation is off, so callers must add columns themselves. Single full-row
        // selection keeps `SelectedItem` to one row, which `KijeloltTetelSor` relies on.
        var racs = new DataGrid
        {
            Margin = new Thickness(0),
            AutoGenerateColumns = false,
            ColumnWidth = DataGridLength.Auto,
            IsReadOnly = isReadOnly,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ItemsSource = itemsSource
        };
        // The column order key is attached only when it is non-blank; otherwise the grid has no
        // saved column order.
        if (!string.IsNullOrWhiteSpace(oszlopSorrendKulcs))
        {
            DataGridOszlopSorrendKezelo.SetNezetKulcs(racs, oszlopSorrendKulcs);
        }
        return racs;
    }

    private static Grid LetrehozNegysorosOldalGyoker()
    {
        // Two auto-height header rows, a star-sized content row that takes the remaining height,
        // and an auto-height footer row.
        return new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
    }

    private static Grid LetrehozMunkalapSzerkesztoGyoker()
    {
        var gyoker = LetrehozNegysorosOldalGyoker();
        // Fixing the second row at 12 turns it into a constant gap between the title and the
        // content.
        gyoker.RowDefinitions[1].Height = new GridLength(12);
        return gyoker;
    }

    private static TextBlock LetrehozOldalCim(string szoveg, double alsoMargo = 12)
    {
        var cim = new TextBlock { Text = szoveg, Margin = new Thickness(0, 0, 0, alsoMargo) };
        KotiSzovegSzinCsoporthoz(cim, "Cim");
        return cim;
    }

    private static DataGridColumn LetrehozSzovegOszlop(string fejlec, string kotottMezo,
        DataGridLength? szelesseg = null, string? formatum = null, string? rendezoMezo = null)
    {
        // Only an exact ordinal match of this money format is routed to `PenzErtekOszlopKezelo`
        // with the "Ft" suffix. Any other format, even a slightly different one, becomes a plain
        // StringFormat binding.
        if (string.Equals(formatum, "{0:#,0.############################} Ft", StringComparison.Ordinal))
            return PenzErtekOszlopKezelo.Letrehoz(fejlec, kotottMezo, szelesseg ?? DataGridLength.Auto, rendezoMezo, "Ft");

        var binding = new Binding(kotottMezo);
        if (!string.IsNullOrWhiteSpace(formatum))
        {
            binding.StringFormat = formatum;
            // The display culture is set only together with a format, so formatted numbers follow
            // `KijelzesiKultura` and not the binding default.
            binding.ConverterCulture = LELTAR.Shared.PenzugyiErtekKezelo.KijelzesiKultura;
        }
        // Sorting uses the bound field unless a separate non-blank sort field is given.
        return new DataGridTextColumn
        {
            Header = fejlec,
            Binding = binding,
            SortMemberPath = string.IsNullOrWhiteSpace(rendezoMezo) ? kotottMezo : rendezoMezo,
            Width = szelesseg ?? DataGridLength.Auto
        };
    }

    private static TextBlock LetrehozUrlapFelirat(string szoveg)
    {
        return new TextBlock
        {
            Text = szoveg,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }

    private void GyokerGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FrissitStilusSzerkesztoMeretet();
        RajzolKapcsolatot();
    }

    private void AlsoMunkalapSor_SizeChanged(object sender, SizeChangedEventArgs e) => RajzolKapcsolatot();

    private void RajzolKapcsolatot()
    {
        // Until the grid has a width, or while the bottom row is not Visible, the line stays
        // collapsed.
        var szelesseg = gyokerGrid.ActualWidth;
        if (szelesseg <= 0 || alsoMunkalapSor.Visibility != Visibility.Visible)
        {
            elvalasztoVonal.Visibility = Visibility.Collapsed;
            return;
        }

        // The line runs across the full width at the top edge of the bottom row; a 600-high grid
        // with an 80-high row gives y = 520.
        var y = gyokerGrid.ActualHeight - alsoMunkalapSorHelye.ActualHeight;
        // Uses a semi-transparent black (alpha 0x60) so the line stays subtle on any background.
        elvalasztoVonal.Stroke = BrushFromHex("#60000000");
        elvalasztoVonal.X1 = 0;
        elvalasztoVonal.Y1 = y;
        elvalasztoVonal.X2 = szelesseg;
        elvalasztoVonal.Y2 = y;
        elvalasztoVonal.Visibility = Visibility.Visible;
    }

    private Button LetrehozMuveletGomb(string felirat) => new() { Content = felirat };

    /// <summary>
    /// The two-button variant: it passes null for the modify button, which the main overload then
    /// skips.
    /// </summary>
    private static StackPanel LetrehozTetelMuveletGombOszlopot(Button tetelHozzaadasa,
        Button kijeloltTetelTorlese)
        => LetrehozTetelMuveletGombOszlopot(tetelHozzaadasa, null, kijeloltTetelTorlese);

    private static StackPanel LetrehozTetelMuveletGombOszlopot(Button tetelHozzaadasa,
        Button? kijeloltTetelModositasa, Button kijeloltTetelTorlese)
    {
        // The right margin `EladasMuveletGombKoz` keeps the button column apart from the grid
        // beside it.
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0)
        };
        // Every button is optional. The add and modify buttons get a 6-unit bottom gap, and the
        // delete button, always last, gets none so no gap trails the column.
        if (tetelHozzaadasa != null)
        {
            tetelHozzaadasa.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(tetelHozzaadasa);
        }
        if (kijeloltTetelModositasa != null)
        {
            kijeloltTetelModositasa.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(kijeloltTetelModositasa);
        }
        if (kijeloltTetelTorlese != null)
        {
            kijeloltTetelTorlese.Margin = new Thickness(0);
            panel.Children.Add(kijeloltTetelTorlese);
        }
        return panel;
    }

    /// <summary>
    /// A null grid, or a selection that is not a DataRowView, yields null.
    /// </summary>
    private static DataRow? KijeloltTetelSor(DataGrid tetelRacs)
        => tetelRacs?.SelectedItem is DataRowView sor ? sor.Row : null;

    private static void FrissitKijeloltTetelTorlesGombAllapotot(Button torlesGomb,
        DataGrid tetelRacs, bool torlesEngedelyezett = true)
    {
        var kijeloltSor = KijeloltTetelSor(tetelRacs);
        // The button is enabled only when deletion is allowed and a selected row still exists.
        // Rows already Deleted or Detached are excluded, because reading their values through the
        // DataRow would throw.
        torlesGomb.IsEnabled = torlesEngedelyezett
            && kijeloltSor != null
            && kijeloltSor.RowState != DataRowState.Deleted
            && kijeloltSor.RowState != DataRowState.Detached;
    }

    private void FrissitSzerkesztettTetelSort(DataGridCellEditEndingEventArgs e,
        Action<DataRow> frissites)
    {
        // Only committed edits of DataRowView rows with a callback are handled.
        if (e.EditAction != DataGridEditAction.Commit
            || e.Row.Item is not DataRowView tetelSor
            || frissites == null)
        {
            return;
        }
        // CellEditEnding fires before the grid writes the value into the row, so the callback is
        // deferred to Background priority in order to see the committed value.
        Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(() => frissites(tetelSor.Row)));
    }
    /// <summary>
    /// True only when the worksheet panel is visible, the active worksheet has a NAV link, and no
    /// list, correction editor, external view or standalone sub-view covers it.
    /// </summary>
    internal bool AktivNavBevetelezesLatszik
        => munkalapPanel?.Visibility == Visibility.Visible
            && aktivMunkalap?.NavBevetelezes != null
            && !kulsoNezetLatszik
            && !szallitolevelListaLatszik
            && !bevetelezesListaLatszik
            && !keszletkorrekcioListaLatszik
            && !keszletkorrekcioSzerkesztesLatszik
            && aktivOnalloAlnezetVisszateresiCel == null;

    internal bool VanNavBevetelezesMunkalap(int id)
        => munkalapok.Any(m => m.Tipus == MunkalapTipus.NavBevetelezes && m.NavBevetelezes?.BevetelezesId == id);

    /// <summary>
    /// Fails when no NAV worksheet has this id, or when the pending edits of the active worksheet
    /// are not accepted; otherwise the match is selected and the selection may not end up empty.
    /// </summary>
    internal bool MutatNavBevetelezesMunkalapot(int id)
    {
        var munkalap = munkalapok.FirstOrDefault(m => m.Tipus == MunkalapTipus.NavBevetelezes
            && m.NavBevetelezes?.BevetelezesId == id);
        return munkalap != null && ElfogadAktivMunkalapSzerkesztest() && AktivMunkalapKivalasztasa(munkalap, kijeloletlenulIsMaradhat: false);
    }

    internal bool MegnyitNavBevetelezesMunkalapot(int id, string navKulcs, string cim,
        Func<int, string?, FrameworkElement> megnyitas, Func<bool> mentes)
    {
        // Invalid input returns false before the list is touched.
        if (id <= 0 || string.IsNullOrWhiteSpace(navKulcs) || megnyitas == null || mentes == null)
            return false;

        var meglevo = munkalapok.FirstOrDefault(m => m.Tipus == MunkalapTipus.NavBevetelezes
            && m.NavBevetelezes?.BevetelezesId == id);
        // An existing worksheet for this id is reused only if its `NavKulcs` matches; a different
        // key returns false and does not open a second worksheet.
        if (meglevo != null)
        {
            return meglevo.NavBevetelezes.NavKulcs == navKulcs
                && ElfogadAktivMunkalapSzerkesztest()
                && AktivMunkalapKivalasztasa(meglevo, kijeloletlenulIsMaradhat: false);
        }

        // A new worksheet is refused when a plain `Bevetelezes` worksheet already uses the id,
        // when no new worksheet may be opened, or when the current edits are not accepted.
        if (VanBevetelezesMunkalap(id) || !UjMunkalapNyithato() || !ElfogadAktivMunkalapSzerkesztest())
            return false;

        // `SzinIndex` is the count of existing receiving-type worksheets, so with two open the new
        // one gets index 2, the next palette colour.
        var uj = new MunkalapAllapot
        {
            Tipus = MunkalapTipus.NavBevetelezes,
            Cim = cim,
            SzinIndex = munkalapok.Count(m => m.Tipus is MunkalapTipus.Bevetelezes or MunkalapTipus.NavBevetelezes),
            NavBevetelezes = new NavBevetelezesiMunkalapKapcsolat(id, navKulcs, megnyitas, mentes)
        };
        // The view is opened before the worksheet joins the list, so a failed open leaves
        // `munkalapok` unchanged; `navNezetElokeszitve` then stops the selection from opening it
        // again.
        if (!ElokeszitNavMunkalapNezetet(uj))
            return false;
        munkalapok.Add(uj);
        FrissitUjMunkalapGombokat();
        return AktivMunkalapKivalasztasa(uj, kijeloletlenulIsMaradhat: false, navNezetElokeszitve: true);
    }

    private bool ElokeszitNavMunkalapNezetet(MunkalapAllapot munkalap)
    {
        try
        {
            // A false result from `Megnyit` and a thrown exception both give false; the exception
            // message is also shown as a warning if `FelhasznaloiUzenetKerve` has a subscriber.
            return munkalap.NavBevetelezes.Megnyit();
        }
        catch (Exception ex)
        {
            FelhasznaloiUzenetKerve?.Invoke(ex.Message, "NAV-bevételezés megnyitása", MessageBoxImage.Warning);
            return false;
        }
    }

    internal bool ZarNavBevetelezesMunkalapot(int id)
    {
        var munkalap = munkalapok.FirstOrDefault(m => m.Tipus == MunkalapTipus.NavBevetelezes
            && m.NavBevetelezes?.BevetelezesId == id);
        // The worksheet is removed only after `Ment` succeeds; otherwise it stays open and false
        // is returned.
        if (munkalap == null || !munkalap.NavBevetelezes.Ment())
            return false;

        var aktivVolt = ReferenceEquals(aktivMunkalap, munkalap);
        MunkalapAllapot? kovetkezoMunkalap;
        MunkalapUzletiLogika.ZarMunkalapot(munkalapok, munkalap, out kovetkezoMunkalap);
        FrissitUjMunkalapGombokat();
        // When the closed worksheet was active, `aktivMunkalap` is cleared first and the next
        // worksheet is selected; if that fails, an empty selection is accepted. Otherwise only the
        // tab buttons are redrawn.
        if (aktivVolt)
        {
            aktivMunkalap = null;
            if (!AktivMunkalapKivalasztasa(kovetkezoMunkalap, kijeloletlenulIsMaradhat: false))
                AktivMunkalapKivalasztasa(null, kijeloletlenulIsMaradhat: true);
        }
        else
        {
            RajzolMunkalapGombokat();
        }
        return true;
    }

    /// <summary>
    /// Nothing is saved here. `navNezetLatszana` is read before removal because
    /// `AktivNavBevetelezesLatszik` depends on `aktivMunkalap`.
    /// </summary>
    internal void ZarToroltNavBevetelezesMunkalapot(int id)
    {
        var munkalap = munkalapok.FirstOrDefault(m => m.Tipus == MunkalapTipus.NavBevetelezes
            && m.NavBevetelezes?.BevetelezesId == id);
        if (munkalap == null)
            return;

        var aktivVolt = ReferenceEquals(aktivMunkalap, munkalap);
        var navNezetLatszana = aktivVolt && AktivNavBevetelezesLatszik;
        MunkalapAllapot? kovetkezoMunkalap;
        MunkalapUzletiLogika.ZarMunkalapot(munkalapok, munkalap, out kovetkezoMunkalap);
        if (aktivVolt)
            aktivMunkalap = null;
        FrissitUjMunkalapGombokat();
        // Only when the NAV view was on screen is the selection cleared to null, so the removed
        // view disappears; the suggested next worksheet is not selected.
        if (navNezetLatszana)
            AktivMunkalapKivalasztasa(null, kijeloletlenulIsMaradhat: true);
        else
            RajzolMunkalapGombokat();
    }

    private FrameworkElement NavBevetelezesMunkalapNezete(MunkalapAllapot munkalap)
    {
        // Returns the same view object on every call; its close action is set each time so that
        // closing goes through `ZarNavBevetelezesMunkalapot` and saves first.
        var nav = munkalap.NavBevetelezes;
        NavBevetelezesiMunkalapKapcsolat.Levalaszt(nav.Nezet);
        if (nav.Nezet is NavBejovoSzamlakNezet navNezet)
            navNezet.BeallitMunkalapBezarast(() => ZarNavBevetelezesMunkalapot(nav.BevetelezesId));
        return nav.Nezet;
    }

    private static Border LetrehozInformaciosSav(string szoveg, double alsoMargo = 14)
    {
        // A wrapping text strip styled with the "Informacio" surface group.
        var informacio = new Border { Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 0, alsoMargo), Child = new TextBlock { Text = szoveg, TextWrapping = TextWrapping.Wrap } };
        KotiFeluletSzinCsoporthoz(informacio, "Informacio");
        return informacio;
    }

    private static Border LetrehozEgySorosFejlecSav(string cim, string tajekoztato,
        double alsoMargo = 10)
    {
        // Three columns: the title, a dash separator, and the info text in the star column. Long
        // info text is trimmed with an ellipsis and does not wrap or push the title aside.
        var racs = new Grid();
        racs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        racs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        racs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cimSzoveg = new TextBlock { Text = cim, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap };
        KotiSzovegSzinCsoporthoz(cimSzoveg, "Cim");
        var elvalaszto = new TextBlock { Text = "—", Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center };
        var tajekoztatoSzoveg = new TextBlock { Text = tajekoztato,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap };
        Grid.SetColumn(cimSzoveg, 0);
        Grid.SetColumn(elvalaszto, 1);
        Grid.SetColumn(tajekoztatoSzoveg, 2);
        racs.Children.Add(cimSzoveg);
        racs.Children.Add(elvalaszto);
        racs.Children.Add(tajekoztatoSzoveg);

        var fejlec = new Border { Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 0, alsoMargo), Child = racs };
        KotiPanelSzinCsoporthoz(fejlec);
        return fejlec;
    }

    internal event Func<string, bool>? MunkalapPiszkozatTorleseKerve;

    internal string? AktivKeszletkorrekcioPiszkozatKulcs
    {
        get
        {
            // Null while no `keszletkorrekcioTetelTabla` exists. Otherwise a 32-hex-digit GUID is
            // created on first read and kept, so every capture reuses the same draft key.
            return keszletkorrekcioTetelTabla == null ? null
                : keszletkorrekcioPiszkozatKulcs ??= Guid.NewGuid().ToString("N");
        }
    }

    internal IReadOnlyList<string> MunkalapPiszkozatRogzitesiHibak => munkalapPiszkozatRogzitesiHibak;

    internal void KezdMunkalapPiszkozatVisszaallitast()
    {
        // Stays true until `BefejezMunkalapPiszkozatVisszaallitast` clears it.
        csoportosPiszkozatVisszaallitas = true;
    }

    internal void BefejezMunkalapPiszkozatVisszaallitast()
    {
        // After the group restore, a pending `keszletkorrekcio` draft takes precedence and returns
        // early. Otherwise the first worksheet is selected if none is active, or else the tab
        // buttons are redrawn.
        csoportosPiszkozatVisszaallitas = false;
        if (folytatandoKeszletkorrekcioPiszkozat != null)
        {
            MutatFolytatandoKeszletkorrekcioPiszkozatot();
            return;
        }
        if (aktivMunkalap == null && munkalapok.Count > 0)
            AktivMunkalapKivalasztasa(munkalapok[0]);
        else
            RajzolMunkalapGombokat();
    }

    internal IReadOnlyList<MunkalapPiszkozat> RogzitMunkalapPiszkozatokat(DataSet adatbazis)
    {
        // Throws unless called on the UI thread. The error list is cleared on each call, so it
        // reports only the failures of this run.
        Dispatcher.VerifyAccess();
        munkalapPiszkozatRogzitesiHibak.Clear();
        // Pending input is flushed before serializing: the Excel row buffers, the active worksheet
        // inputs, and open row editors not tied to an Excel row, whose buffers are stored on their
        // owner keyed by row.
        RogzitExcelSorSzerkesztoPuffereket();
        RogzitAktivMunkalapPiszkozatBeviteleit(false);
        foreach (var allapot in bevetelezesiSorSzerkesztok.Values)
        {
            if (allapot.Tulajdonos != null && allapot.ExcelSor == null)
                allapot.Tulajdonos.NyitottBevetelezesiSorPufferek[allapot.Sor] = RogzitSorReszletPuffert(allapot);
        }
        var eredmeny = new List<MunkalapPiszkozat>();
        // Only worksheets that carry sales or receiving data are captured, and the worksheet
        // `Kulcs` is copied into `PiszkozatKulcs` first so the draft carries it.
        foreach (var munkalap in munkalapok.Where(m => m.EladasiAdatok != null || m.BevetelezesiAdatok != null))
        {
            if (munkalap.EladasiAdatok != null) munkalap.EladasiAdatok.PiszkozatKulcs = munkalap.Kulcs;
            if (munkalap.BevetelezesiAdatok != null) munkalap.BevetelezesiAdatok.PiszkozatKulcs = munkalap.Kulcs;
            // Failures of the three listed exception types are recorded as "Cim: message" and the
            // loop continues; any other exception propagates.
            try { eredmeny.Add(MunkalapPiszkozatSzerializalo.Rogzit(munkalap, adatbazis)); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or JsonException)
            {
                // Egy hibásan kötött munkalap ne vigye magával a teljes mentést.
                munkalapPiszkozatRogzitesiHibak.Add($"{munkalap.Cim}: {ex.Message}");
            }
        }
        // The correction draft is built by hand with Tipus "Keszletkorrekcio". The live note field
        // wins over the stored note when the field exists.
        if (keszletkorrekcioTetelTabla != null)
        {
            try
            {
                var allapot = new MunkalapPiszkozatSzerializalo.Allapot
                {
                    Kulcs = AktivKeszletkorrekcioPiszkozatKulcs!,
                    Tipus = "Keszletkorrekcio",
                    Tabla = MunkalapPiszkozatSzerializalo.RogzitTablat(keszletkorrekcioTetelTabla),
                    Megjegyzes = keszletkorrekcioMegjegyzesMezo?.Text ?? keszletkorrekcioMegjegyzes,
                    Mezok = keszletkorrekcioPiszkozatMezok,
                    InputTermekId = keszletkorrekcioPiszkozatInputTermekId,
                    InputSor = keszletkorrekcioPiszkozatInputSor
                };
                // Row references are checked before packaging. Only InvalidOperationException is
                // recorded here; other exceptions propagate.
                MunkalapPiszkozatSzerializalo.EllenorizSorHivatkozasokat(allapot, keszletkorrekcioTetelTabla);
                eredmeny.Add(MunkalapPiszkozatSzerializalo.Csomagol(allapot));
            }
            catch (InvalidOperationException ex)
            {
                munkalapPiszkozatRogzitesiHibak.Add($"Készletkorrekció: {ex.Message}");
            }
        }
        // An ordinal sort on `Kulcs` makes the result order independent of tab order and culture.
        return eredmeny.OrderBy(p => p.Kulcs, StringComparer.Ordinal).ToList();
    }
}
