/*
 * Handles item editing on a goods-receipt worksheet inside the WPF control. It covers deleting
 * open item rows, opening and closing the per-row detail editors, building the invoice-total
 * fields and the bottom verification bar, saving product data and article numbers through handler
 * delegates, and validating edited item values before writing them to a DataRow. The detail
 * editors are tracked in bevetelezesiSorSzerkesztok, keyed by DataRow; when an editor closes, its
 * edits can be kept in the owner worksheet's NyitottBevetelezesiSorPufferek. Acceptance runs in a
 * fixed order: extra costs, detail editors, the quick-entry adorner, then grid commits, and the
 * first failure stops it.
 */
using LELTAR.Shared;
using Microsoft.Data.Sqlite;
using MimeKit;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;



#nullable enable

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {private void TorolNyitottBevetelezesiTetelt(MunkalapAllapot munkalap, DataGrid racs, DataRow sor)
{
// Acts only on the active worksheet whose receipt data exists and is still open. A null
// BevetelezesiAdatok makes Lezart != false true, so it returns. The row must also belong to that
// worksheet's item table and be neither detached nor deleted.
if (!ReferenceEquals(aktivMunkalap, munkalap)
    || munkalap?.BevetelezesiAdatok?.Lezart != false
    || sor is null
    || !ReferenceEquals(sor.Table, munkalap.BevetelezesiAdatok.TetelTabla)
    || sor.RowState is DataRowState.Detached or DataRowState.Deleted)
{
return;
}

// Pending cell edits are discarded first, then the row edit, before the row is removed.
racs.CancelEdit(DataGridEditingUnit.Cell);
racs.CancelEdit(DataGridEditingUnit.Row);

// The quick-entry adorner is cancelled and dropped only when it is editing this very row.
if (_aktivTetelGyorsFelviteliAdorner?.Szerkeszti(sor) == true)
{
_aktivTetelGyorsFelviteliAdorner.Megse();
_aktivTetelGyorsFelviteliAdorner = null;
}

// An open detail editor for the row is closed without keeping its edits, which also removes its
// buffer entry.
if (bevetelezesiSorSzerkesztok.TryGetValue(sor, out MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot? reszlet))
{
BezarBevetelezesSorReszletSzerkesztot(reszlet);
}

// The buffer is removed here as well, because a row can keep a buffer after its editor was closed
// with edits preserved.
munkalap.NyitottBevetelezesiSorPufferek.Remove(sor);
// The state is checked again so Delete runs only on a row that is still attached and not yet
// deleted.
if (sor.RowState is not (DataRowState.Detached or DataRowState.Deleted))
{
sor.Delete();
}

}private static TextBlock? BevetelezesCikkszamCella(MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot allapot)
{
// Picks the article-number column by SortMemberPath: "Cikkszám" for plain rows, "LeltarCikkszam"
// when the editor belongs to an Excel row. The result is null when the column is missing, the row
// has no generated cell, or the content is not a TextBlock.
return allapot.Racs.Columns
.FirstOrDefault(c => c.SortMemberPath == (allapot.ExcelSor is null ? "Cikkszám" : "LeltarCikkszam"))?
.GetCellContent(allapot.SorNezet) as TextBlock;
}

private void FrissitBevetelezesCikkszamElonezetet(MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot allapot)
{
// A state that is no longer the registered editor for its row, because it was closed or replaced,
// is ignored.
if (!bevetelezesiSorSzerkesztok.TryGetValue(allapot.Sor, out MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot? aktualis)
|| !ReferenceEquals(aktualis, allapot))
{
return;
}

TextBlock? cella = BevetelezesCikkszamCella(allapot);
if (cella is null)
{
return;
}

// Unsaved article numbers are shown joined by "; ", for example A1 and B2 appear as "A1; B2".
// SetCurrentValue keeps the binding intact, so UpdateTarget below can restore the bound text once
// there are no changes.
if (allapot.Cikkszamok?.VanValtozas == true)
{
cella.SetCurrentValue(TextBlock.TextProperty, string.Join("; ", allapot.Cikkszamok.Ertekek));
return;
}

cella.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
}

private void BezarBevetelezesSorReszletSzerkesztot(MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot allapot, bool megorizNyitottSort = false)
{
// States that are no longer registered are skipped, so closing the same editor twice does nothing
// the second time.
if (allapot is null || !bevetelezesiSorSzerkesztok.ContainsValue(allapot))
{
return;
}

// The resize-release callback runs at most once because it is cleared right after.
allapot.MeretezesLezarasa?.Invoke();
allapot.MeretezesLezarasa = null;

ContentControl? hely = allapot.Hely;
FrameworkElement? cella = BevetelezesCikkszamCella(allapot);
// Drops any preview text in the article-number cell by re-reading the bound value.
cella?.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
MunkalapAllapot? tulajdonos = allapot.Tulajdonos;
if (tulajdonos is not null)
{
// When edits are kept, the row gets a buffer entry. It is null for an Excel row without changes,
// otherwise a snapshot from RogzitSorReszletPuffert. When edits are not kept, the entry is
// removed.
if (megorizNyitottSort)
{
tulajdonos.NyitottBevetelezesiSorPufferek[allapot.Sor] = allapot.ExcelSor is not null && !VanSorReszletValtozas(allapot)
? null
: RogzitSorReszletPuffert(allapot);
}
else
{
tulajdonos.NyitottBevetelezesiSorPufferek.Remove(allapot.Sor);
}

// Excel rows also carry their own buffer. It is filled only when edits are kept and something
// changed; otherwise it is cleared.
if (allapot.ExcelSor is not null)
{
allapot.ExcelSor.SzerkesztesiPuffer = megorizNyitottSort && VanSorReszletValtozas(allapot)
    ? RogzitSorReszletPuffert(allapot)
    : null;
}
}

// The content host is also looked up in the row's current container and emptied when it differs
// from the stored host, so neither one keeps showing the editor.
ContentControl? ujHely = KeresBevetelezesSorReszletHelyet(allapot.Racs?.ItemContainerGenerator.ContainerFromItem(allapot.SorNezet) as DataGridRow);
if (hely is not null)
{
hely.Content = null;
}

if (ujHely is not null && !ReferenceEquals(ujHely, hely))
{
ujHely.Content = null;
}

// Unregistering must happen before the fix-button refresh so that refresh no longer sees this
// editor. Details are collapsed only while the item is still in the grid.
allapot.Hely = null;
bevetelezesiSorSzerkesztok.Remove(allapot.Sor);
frissitBevetelezesJavitasGomb?.Invoke();
if (allapot.Racs is not null && allapot.SorNezet is not null && allapot.Racs.Items.Contains(allapot.SorNezet))
{
allapot.Racs.SetDetailsVisibilityForItem(allapot.SorNezet, Visibility.Collapsed);
}
}private static ContentControl? KeresBevetelezesSorReszletHelyet(DependencyObject? gyoker)
{
// Depth-first search of the visual tree for the first ContentControl whose Tag text equals
// BevetelezesSorReszletHelyTag, compared ordinally. The root itself is never tested, only its
// descendants.
if (gyoker is null)
{
return null;
}

int darab = VisualTreeHelper.GetChildrenCount(gyoker);
for (int i = 0; i < darab; i++)
{
DependencyObject elem = VisualTreeHelper.GetChild(gyoker, i);
if (elem is ContentControl tartalom
    && string.Equals(tartalom.Tag?.ToString(), BevetelezesSorReszletHelyTag, StringComparison.Ordinal))
{
return tartalom;
}

ContentControl? talalat = KeresBevetelezesSorReszletHelyet(elem);
if (talalat is not null)
{
return talalat;
}
}

return null;
}

private static void FokuszalBevetelezesSorReszletSzerkesztore(MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot allapot)
{
if (allapot?.Mennyiseg is null)
{
return;
}

// Focus is deferred through the dispatcher and applied only if the quantity box is visible when
// the callback runs, so a hidden editor is not focused.
allapot.Mennyiseg.Dispatcher.BeginInvoke(new Action(() =>
{
if (allapot.Mennyiseg.IsVisible)
{
allapot.Mennyiseg.Focus();
allapot.Mennyiseg.SelectAll();
}
}));
}

internal bool ElfogadAktivBevetelezesSorReszletSzerkesztot()
{
// ToList copies the editors so the dictionary may change while the loop runs. The loop stops at
// the first editor that fails to save and leaves the rest untouched. With no editors it returns
// true.
foreach (BevetelezesSorReszletSzerkesztoAllapot allapot in bevetelezesiSorSzerkesztok.Values.ToList())
{
if (!MentBevetelezesSorReszletSzerkesztot(allapot, true, false))
{
return false;
}
}
return true;
}
private void BezarBevetelezesSorReszletSzerkesztoket(bool megoriz = false)
{
// A copy is needed because each close removes its entry from the dictionary.
foreach (BevetelezesSorReszletSzerkesztoAllapot allapot in bevetelezesiSorSzerkesztok.Values.ToList())
{
BezarBevetelezesSorReszletSzerkesztot(allapot, megoriz);
}
}
/// <summary>
/// Builds a two-column grid: the invoice fields in a bordered box on the left and the summary in an
/// auto-width column on the right. When fix actions are given, an extra row spanning both columns
/// holds the invoice check box and the actions, and everything sits inside a vertically scrolling
/// viewer.
/// </summary>
private static FrameworkElement LetrehozBevetelezesEllenorzoAlsoSavot(
FrameworkElement szamlaMezok,
FrameworkElement osszesites,
FrameworkElement munkalapHely,
CheckBox szamlaEllenorzes,
WrapPanel? javitasiMuveletek)
{Grid panel = new Grid
{
Tag = "Bevetelezes.EllenorzoAlsoSav"
};
panel.ColumnDefinitions.Add(new ColumnDefinition());
panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

Border keret = new Border
{
Child = szamlaMezok,
Margin = new Thickness(0, 8, 12, 0),
VerticalAlignment = VerticalAlignment.Top,
Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelBorderStilus")
};
szamlaMezok.Margin = new Thickness(0);
osszesites.VerticalAlignment = VerticalAlignment.Top;
panel.Children.Add(keret);
Grid.SetColumn(osszesites, 1);
panel.Children.Add(osszesites);

if (javitasiMuveletek is not null)
{
JobbFelsoAkadalytKeruloPanel muveletPanel = new JobbFelsoAkadalytKeruloPanel
{
FuggolegesElemKoz = 6,
Margin = new Thickness(0, 4, 0, 0)
};
szamlaEllenorzes.Margin = new Thickness(0, 6, 12, 0);
// Caps the fix actions at the action panel's actual width so they wrap inside it instead of
// widening the bar.
javitasiMuveletek.SetBinding(FrameworkElement.MaxWidthProperty, new Binding("ActualWidth") { Source = muveletPanel });
JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(javitasiMuveletek, true);
muveletPanel.Children.Add(szamlaEllenorzes);
muveletPanel.Children.Add(javitasiMuveletek);
panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
Grid.SetRow(muveletPanel, 2);
Grid.SetColumnSpan(muveletPanel, 2);
panel.Children.Add(muveletPanel);
}

// Splits the panel width minus 24 px as 60% for the invoice box and 40% for the summary. For
// example, a width of 524 leaves 500, giving 300 and 200.
panel.SizeChanged += new SizeChangedEventHandler(delegate { ElemMeretValtozott(); });

ElemMeretValtozott();

ScrollViewer gorgeto = new ScrollViewer
{
Content = panel,
Tag = "Bevetelezes.EllenorzoAlsoSavGorgeto",
VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
HorizontalContentAlignment = HorizontalAlignment.Stretch,
VerticalContentAlignment = VerticalAlignment.Top
};
// Size changes of the worksheet host only queue a recalculation on the dispatcher, so it runs
// after layout has given the panel its new width. The first calculation is queued the same way.
munkalapHely.SizeChanged += new SizeChangedEventHandler(delegate { KesleltetettMeretezes(); });

KesleltetettMeretezes();
return gorgeto;

void ElemMeretValtozott()
{
// Nothing is set while the panel has no width yet, which avoids capping both parts at zero before
// the first layout.
if (panel.ActualWidth <= 0)
{
return;
}

keret.MaxWidth = Math.Max(0, (panel.ActualWidth - 24) * 0.6);
osszesites.MaxWidth = Math.Max(0, (panel.ActualWidth - 24) * 0.4);
}

void KesleltetettMeretezes()
{
panel.Dispatcher.BeginInvoke(new Action(ElemMeretValtozott));
}}

private FrameworkElement LetrehozBevetelezesSzamlaMezoket(BevetelezesiMunkalapAdatok adatok, Action valtozas, out Action frissitEllenorzest, out TextBlock fadAllapot, out CheckBox szamlaEllenorzes)
{
// Creates the net and gross total fields, a FAD status line, the check status text and the
// acceptance check box. The check box is added to the panel only for an open worksheet but is
// always returned through szamlaEllenorzes.
StackPanel panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
WrapPanel mezok = new WrapPanel();
panel.Children.Add(mezok);
TextBox netto = LetrehozBevetelezesVegosszegMezot("Számla szerinti nettó végösszeg:", "Bevetelezes.SzamlaNetto", adatok.SzamlaVegosszegek.Netto, 0);
TextBox brutto = LetrehozBevetelezesVegosszegMezot("Számla szerinti bruttó végösszeg:", "Bevetelezes.SzamlaBrutto", adatok.SzamlaVegosszegek.Brutto, 1);
TextBlock allapot = new TextBlock
{
Tag = "Bevetelezes.SzamlaEllenorzes",
TextWrapping = TextWrapping.Wrap,
Visibility = Visibility.Collapsed
};
fadAllapot = new TextBlock
{
Tag = "Bevetelezes.FadEllenorzes",
TextWrapping = TextWrapping.Wrap,
Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus")
};
StackPanel allapotPanel = new StackPanel();
allapotPanel.Children.Add(fadAllapot);
allapotPanel.Children.Add(allapot);
panel.Children.Add(new ScrollViewer
{
Content = allapotPanel,
MaxHeight = 60,
VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
});
CheckBox elfogad = new CheckBox
{
Content = "A számlát ellenőriztem, a levezetett kerekítési eltérést elfogadom.",
Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus"),
Tag = "Bevetelezes.KerekitesElfogadas",
Margin = new Thickness(0, 6, 0, 0),
Visibility = Visibility.Collapsed
};
szamlaEllenorzes = elfogad;
if (!adatok.Lezart)
{
panel.Children.Add(elfogad);
}

// The frissites flag blocks re-entry. Setting IsChecked inside frissit raises Checked or
// Unchecked, and the flag makes that handler return, so refreshing never overwrites
// KerekitesJovahagyas.
bool frissites = false;
Action frissit = new Action(delegate
{
if (frissites)
{
return;
}

frissites = true;
try
{
BevetelezesSzamlaEllenorzes ellenorzes = BevetelezesSzamlaEllenorzo.Ellenoriz(adatok, termekTabla);
allapot.Text = ellenorzes.Uzenet;
// Passing checks use the default TextBlock style; failing checks use the error style.
allapot.Style = UiStilusEroforrasKezelo.Kotelezo(ellenorzes.Engedelyezett ? typeof(TextBlock) : "UiHibaStilus");
// The rounding wording appears only when both net and gross totals are filled in.
elfogad.Content = adatok.SzamlaVegosszegek.Netto.HasValue && adatok.SzamlaVegosszegek.Brutto.HasValue
? "A számlát ellenőriztem, a levezetett kerekítési eltérést elfogadom."
: "A számlát ellenőriztem.";
elfogad.ToolTip = ellenorzes.Uzenet;
// The check box is shown only when the check returns an approval value. It is ticked only if that
// value exists and the check passes.
elfogad.Visibility = ellenorzes.Jovahagyas == null ? Visibility.Collapsed : Visibility.Visible;
elfogad.IsChecked = ellenorzes.Jovahagyas != null && ellenorzes.Engedelyezett;
}
finally
{
frissites = false;
}
});

netto.TextChanged += new TextChangedEventHandler(delegate
{
if (frissites)
{
return;
}

frissites = true;
try
{
// Text that does not parse stores null for the net total while keeping the gross total; the totals
// record is replaced as a whole.
adatok.SzamlaVegosszegek = new LELTAR.Shared.BevetelezesSzamlaVegosszegek(
TryBevetelezesOsszeg(netto.Text, out decimal nettoErtek, out _) ? nettoErtek : null,
adatok.SzamlaVegosszegek.Brutto);
}
finally
{
frissites = false;
}
// The change is reported after the flag is reset, outside the guarded block.
valtozas();
});

brutto.TextChanged += new TextChangedEventHandler(delegate
{
if (frissites)
{
return;
}

frissites = true;
try
{
// Same as the net field, mirrored: the gross total is parsed and the net total is kept.
adatok.SzamlaVegosszegek = new LELTAR.Shared.BevetelezesSzamlaVegosszegek(
adatok.SzamlaVegosszegek.Netto,
TryBevetelezesOsszeg(brutto.Text, out decimal bruttoErtek, out _) ? bruttoErtek : null);
}
finally
{
frissites = false;
}
valtozas();
});

RoutedEventHandler kerekitesValasztasValtozott = new RoutedEventHandler(delegate
{
if (frissites)
{
return;
}
// Ticking stores the approval from a fresh check; unticking clears it. The display is then
// refreshed, and a change is reported only for an open worksheet.
adatok.KerekitesJovahagyas = elfogad.IsChecked == true ? BevetelezesSzamlaEllenorzo.Ellenoriz(adatok, termekTabla).Jovahagyas : null;
frissit();
if (!adatok.Lezart)
{
valtozas();
}
});
elfogad.Checked += kerekitesValasztasValtozott;
elfogad.Unchecked += kerekitesValasztasValtozott;
frissitEllenorzest = frissit;
frissit();
return panel;

TextBox LetrehozBevetelezesVegosszegMezot(string felirat, string tag, decimal? ertek, int sorszam)
{
// Only the first field has no left margin; later ones get 12 px spacing.
StackPanel csoport = new StackPanel { Margin = new Thickness(sorszam == 0 ? 0 : 12, 0, 0, 0) };
csoport.Children.Add(new TextBlock { Text = felirat });
// Fields are read-only on a closed worksheet. A missing total shows as empty text.
TextBox mezo = new TextBox
{
Tag = tag,
MinWidth = 140,
IsReadOnly = adatok.Lezart,
Text = ertek is decimal osszeg ? PenzugyiErtekKezelo.FormazMegjelenitesre(osszeg) : string.Empty
};
csoport.Children.Add(mezo);
mezok.Children.Add(csoport);
return mezo;
}}

internal void MentBevetelezesiTermekAdatokat(
DataRow termek,
string nev,
int? beszallitoId,
string? mertekegyseg = null,
AzonositoMezoLista? cikkszamok = null)
{
// Throws when no handler is attached to receive the product data.
if (BevetelezesiTermekAdatokMenteseKerve is null)
{
throw new InvalidOperationException("A termékadatok mentése nem elérhető.");
}

// Starts from the product's current data and overrides the name, which is trimmed. The unit is
// replaced only when given. Article numbers are validated and copied, along with their
// replacements and supplier id, only when a list is passed.
UjTermekAdatok ertekek = TermekModositasKezelo.KeszitKezdetiAdatokat(termek.Table.DataSet!, termek);
ertekek.Nev = nev.Trim();
if (mertekegyseg is not null)
{
ertekek.Mertekegyseg = mertekegyseg.Trim();
}

if (cikkszamok is not null)
{
cikkszamok.EllenorizCikkszamokat();
ertekek.Cikkszamok = cikkszamok.Ertekek;
ertekek.CikkszamCserek = cikkszamok.CikkszamCserek;
ertekek.CikkszamBeszallitoId = beszallitoId;
}

// A vonalkódok a bevételezési cikkszám-összerendelés felületén nem módosíthatók.
ertekek.VonalkodokModositando = false;
BevetelezesiTermekAdatokMenteseKerve(termek, ertekek);
FrissitBevetelezesiTermekAdatokNezetet(termek);}

private void FrissitBevetelezesiTermekAdatokNezetet(DataRow termek)
{
// Reloads master data on the open worksheets, then refreshes the article-number preview of every
// detail editor showing this product.
FrissitNyitottMunkalapokTorzsadatait(termek.Table);
foreach (BevetelezesSorReszletSzerkesztoAllapot allapot in bevetelezesiSorSzerkesztok.Values
.Where(a => ReferenceEquals(a.Termek, termek))
.ToList())
{
FrissitBevetelezesCikkszamElonezetet(allapot);
}}

internal Grid LetrehozBevetelezesCikkszamPanelt(
DataRow termek,
Func<int?> beszallitoId,
out AzonositoMezoLista lista,
Action? azonositoMentve = null)
{
Grid panel = new Grid { Margin = new Thickness(0, 4, 0, 4) };
panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
// The product id comes from the "azonosito" column and is used to load the saved article numbers.
int termekId = Convert.ToInt32(termek["azonosito"]);
TextBlock label = new TextBlock { Text = "Cikkszámok" };
panel.Children.Add(label);
AzonositoMezoLista cikkszamLista = new AzonositoMezoLista(
TermekCikkszamKezelo.EredetiCikkszamok(termek.Table.DataSet!, termekId),
"BevetelezesCikkszam",
true,
"Cikkszám hozzáadás",
LetrehozSorReszletTextBoxot(
string.Empty,
"BevetelezesCikkszam.Lista"),
"BevetelezesCikkszam.Lista",
true,
160);
lista = cikkszamLista;
FigyelTorzsAzonositoListat(cikkszamLista, termek, false);
// Each individual article-number save passes the original and the new value. The supplier id is
// read through the delegate at save time, not when the panel is built.
cikkszamLista.MentesKerve = delegate (string eredeti, string uj)
{
if (TermekCikkszamMenteseKerve is null)
{
throw new InvalidOperationException("A cikkszám mentése nem elérhető.");
}

TermekCikkszamMenteseKerve(termek, eredeti, uj, beszallitoId());
FrissitBevetelezesiTermekAdatokNezetet(termek);
azonositoMentve?.Invoke();
};
panel.Loaded += delegate
{
// On Loaded the saved values are reloaded from the data set only if the list has no unsaved
// changes, so user edits are not overwritten.
if (!cikkszamLista.VanValtozas)
{
cikkszamLista.FrissitMentettErtekeket(TermekCikkszamKezelo.EredetiCikkszamok(termek.Table.DataSet!, termekId));
}
};
Grid.SetRow(cikkszamLista, 1);
panel.Children.Add(cikkszamLista);
return panel;}

internal static IReadOnlyList<string> BevetelezesAfaValasztekok(DataRow sor)
{
// The choices are built around the row's current value, which is either "FAD" or its master VAT
// label.
return AfaValasztekKezelo.Valasztek(BevetelezesAfaKezdetiErtek(sor), true);
}

private static string BevetelezesTorzsAfaFelirat(DataRow sor)
{
// A missing VAT becomes 0 and shows as "0%"; a stored 27 shows as "27%".
decimal szazalek = BevetelezesTorzsAfaSzazalek(sor) ?? 0m;
return szazalek.ToString("0", CultureInfo.InvariantCulture) + "%";
}

private static decimal? BevetelezesTorzsAfaSzazalek(DataRow sor)
{
// Returns null for missing or removed rows, a table without an "Áfa" column, or a DBNull value.
if (sor?.Table is null
|| sor.RowState == DataRowState.Deleted
|| sor.RowState == DataRowState.Detached
|| !sor.Table.Columns.Contains("Áfa")
|| sor.IsNull("Áfa"))
{
return null;
}

return Convert.ToDecimal(sor["Áfa"]);
}

internal bool ElfogadAktivBevetelezesTetelSzerkesztoket(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
{
// Extra-cost input is accepted first, and a failure there stops everything. If the data does not
// belong to the active worksheet, the rest is skipped and the result is true.
if (!ElfogadBevetelezesJarulekosKoltsegBevitelt(bevetelezesiAdatok))
{
return false;
}

if (bevetelezesiAdatok is null || aktivMunkalap is null || !ReferenceEquals(aktivMunkalap.BevetelezesiAdatok, bevetelezesiAdatok))
{
return true;
}

if (!ElfogadAktivBevetelezesSorReszletSzerkesztot())
{
return false;
}

// A missing quick-entry adorner counts as success.
if (!(_aktivTetelGyorsFelviteliAdorner?.KenyszeritettElfogadas() ?? true))
{
return false;
}

// The HashSet commits each grid once even when two of the fields point to the same grid.
HashSet<DataGrid> egyedulRacsok = new HashSet<DataGrid>();
foreach (DataGrid? grid in new[]
{
aktivExcelBevetelezesForrasRacs,
aktivExcelBevetelezesTorzsRacs,
aktivBevetelezesRacs
})
{
if (grid is not null && egyedulRacsok.Add(grid))
{
// Both the cell and the row commit are attempted before the results are checked, and either
// failure makes the whole acceptance fail.
bool cellaMentett = grid.CommitEdit(DataGridEditingUnit.Cell, true);
bool soraMentett = grid.CommitEdit(DataGridEditingUnit.Row, true);
if (!cellaMentett || !soraMentett)
{
return false;
}
}
}
return true;
}

private void BevetelezesTetelRacs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
{
if (SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource) is null || sender is not DataGrid racs)
{
// Csak adatcella kettős kattintása aktiválja inline szerkesztésre — sem szűrő, sem más fejléc.
return;
}

// Quick entry is closed first. A double click on a row whose editor is open with visible details
// collapses it; otherwise it tries to open an editor for the selected row.
ZarBeAktivTetelGyorsFelvitelt();
object? kijelolt = racs.SelectedItem;
BevetelezesSorReszletSzerkesztoAllapot? nyitott = bevetelezesiSorSzerkesztok.Values.FirstOrDefault(a =>
ReferenceEquals(a.Racs, racs) && ReferenceEquals(a.SorNezet, kijelolt));
if (nyitott is not null && ReferenceEquals(nyitott.Racs, racs) && racs.ItemContainerGenerator.ContainerFromItem(kijelolt) is DataGridRow soraNezet && soraNezet.DetailsVisibility == Visibility.Visible)
{
OsszezarBevetelezesSorReszletSzerkesztot(nyitott);
e.Handled = true;
return;
}

if (NyitBevetelezesSorReszletSzerkesztot(aktivMunkalap, racs, true))
{
e.Handled = true;
}}

private static decimal? BevetelezesDecimalisErtek(DataRow sor, string oszlopNev)
{
// A missing column or a DBNull value gives null instead of a conversion error.
if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
{
return null;
}

return Convert.ToDecimal(sor[oszlopNev]);
}

private static string BevetelezesAfaKezdetiErtek(DataRow sor)
{
// The FAD flag takes precedence over any stored VAT percentage.
if (sor.Table.Columns.Contains("FAD") && !sor.IsNull("FAD") && Convert.ToBoolean(sor["FAD"]))
{
return "FAD";
}

return MunkalapKezelo.BevetelezesTorzsAfaFelirat(sor);
}

internal static string? MentBevetelezesTetelSzerkesztest(
DataRow? sor,
IReadOnlyDictionary<string, object?>? ertekek,
bool hianyzoNettoArFelreteheto = false)
{
// Returns an error message, or null on success. Every key is validated before any write, so a
// rejected input leaves the row unchanged.
if (sor is null)
{
return "A bevételezési tétel nem található.";
}

ertekek ??= new Dictionary<string, object?>(StringComparer.Ordinal);
if (ertekek.TryGetValue("Mennyiség", out object? mennyisegObj))
{
// The quantity must be a boxed decimal greater than zero. A boxed int such as 5 is rejected
// because it is not a decimal.
if (mennyisegObj is not decimal mennyiseg || mennyiseg <= 0m)
{
return "A mennyiség nem lehet 0 vagy negatív.";
}
}

if (ertekek.TryGetValue("Nettó beszerzési ár", out object? nettoObj))
{
// The net price must be a non-negative decimal. Null is allowed only when
// hianyzoNettoArFelreteheto is set.
if (nettoObj is not decimal
    && !(hianyzoNettoArFelreteheto && nettoObj is null))
{
return "A nettó beszerzési árat meg kell adni.";
}
if (nettoObj is decimal nettoErtek && nettoErtek < 0m)
{
return "A nettó beszerzési ár nem lehet negatív.";
}
}

// The new gross price is optional: null is accepted, and any other value must be a positive
// decimal.
if (ertekek.TryGetValue("Új bruttó eladási ár", out object? ujBruttoObj) && ujBruttoObj is not null)
{
if (ujBruttoObj is not decimal ujBruttoErtek || ujBruttoErtek <= 0m)
{
return "Az új bruttó eladási ár legyen pozitív szám vagy maradjon üres.";
}
}

bool fadLegyen = false;
decimal celAfa = 0m;
if (ertekek.TryGetValue("Áfa", out object? afaObj))
{
if (afaObj is not string afaSzoveg || string.IsNullOrWhiteSpace(afaSzoveg))
{
return "Érvénytelen ÁFA-választék.";
}

// "FAD" is matched after trimming and ignoring case. Any other text must parse as a percentage
// that is either a valid product rate or equal to the row's current master VAT. So a rate outside
// the valid list is still accepted when the row already has that rate.
fadLegyen = string.Equals(afaSzoveg.Trim(), "FAD", StringComparison.OrdinalIgnoreCase);
if (!fadLegyen
    && (!AfaKezelo.TryAfaSzazalek(afaSzoveg, out celAfa)
        || (!AfaKezelo.ErvenyesTermekAfaKulcs(celAfa)
            && BevetelezesTorzsAfaSzazalek(sor) != celAfa)))
{
return "Érvénytelen ÁFA-választék.";
}
}

if (ertekek.ContainsKey("Mennyiség"))
{
sor["Mennyiség"] = (decimal)mennyisegObj!;
}

if (ertekek.ContainsKey("Nettó beszerzési ár"))
{
sor["Nettó beszerzési ár"] = nettoObj is null
? DBNull.Value
: Convert.ToDecimal(nettoObj);
}

// The new gross price is written only when the table has that column.
if (ertekek.ContainsKey("Új bruttó eladási ár") && sor.Table.Columns.Contains("Új bruttó eladási ár"))
{
sor["Új bruttó eladási ár"] = ujBruttoObj is null ? DBNull.Value : Convert.ToDecimal(ujBruttoObj);
}

if (ertekek.ContainsKey("Áfa"))
{
// When FAD is chosen, the stored VAT percentage is left as it was; only a non-FAD choice
// overwrites it.
sor["FAD"] = fadLegyen;
if (!fadLegyen)
{
sor["Áfa"] = celAfa;
}
}
// Values derived from the row are recalculated after all the writes.
MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
return null;
}
}
}
