/*
 * Drives the partner-search overlay of this work-sheet control and the stock-correction pages.
 * Partner search reloads its view, re-applies the grid's active sort, then schedules a jump to the
 * first row matching the typed text. Choosing a partner writes it into the sale data, rolls the
 * change back if a delivery-note check refuses it, and hides the overlay. The stock-correction
 * list, detail and editor pages are built in code. The keszletkorrekcioTetelTabla field doubles as
 * the marker that an unsaved correction draft exists, and the list and editor both consult it.
 */
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF
{
public partial class MunkalapKezelo : UserControl
{
/// <summary>
/// Searches only within the column the grid is currently sorted by, so it gives up when there is no
/// view, no grid, no search text, or no sorted column with a SortMemberPath.
/// </summary>
private void GorgetPartnerKeresesiTalalatra()
{
// Cancels any search still pending for this grid, so a search built from older text or an older
// view never lands after this call.
TablaKeresesUtemezo.Megszakit(partnerKeresoRacs);

if (partnerKeresesView == null
|| partnerKeresoRacs == null
|| string.IsNullOrWhiteSpace(partnerKeresesTextBox?.Text))
return;

var aktivRendezettOszlop = partnerKeresoOszlop?.AktivOszlop;
string rendezesMezoneve = aktivRendezettOszlop?.SortMemberPath;
if (string.IsNullOrWhiteSpace(rendezesMezoneve))
return;

// View, text and sort column are copied into locals so the scheduled lambdas work on the values as
// they were at scheduling time.
DataView nezet = partnerKeresesView;
string keresesSzovege = partnerKeresesTextBox.Text;
// The combined tax-number/private-person column has no single underlying field, so a resolver
// supplies the displayed value to match against; other columns pass null.
Func<DataRowView, string, string> feloldo =
string.Equals(rendezesMezoneve, "adoszam_maganszemely", StringComparison.Ordinal)
? TablaKeresesKezelo.PartnerMegjelenitettKeresesiErtek
: null;

TablaKeresesUtemezo.Keres(
partnerKeresoRacs,
partnerKeresesTextBox,
nezet,
() => TablaKeresesKezelo.KezdoTalalatKeresesiLepesek(
nezet,
rendezesMezoneve,
keresesSzovege,
feloldo),
() => ReferenceEquals(nezet, partnerKeresesView)
&& ReferenceEquals(
aktivRendezettOszlop,
partnerKeresoOszlop?.AktivOszlop));
}

/// <summary>
/// Reloads the partner view and restores the user's column sort, then re-runs the scrolling search.
/// </summary>
private void FrissitPartnerKeresest()
{
// The active column and its direction are read before the reload so they can be re-applied after
// it; the direction falls back to Ascending when the column reports none.
DataGridColumn rendezettOszlop =
TablaKeresesKezelo.AktivRendezoOszlop(partnerKeresoRacs);
string rendezesMezoneve = rendezettOszlop?.SortMemberPath;
ListSortDirection rendezesIranya =
rendezettOszlop?.SortDirection ?? ListSortDirection.Ascending;

MunkalapUzletiLogika.FrissitPartnerKeresest(
partnerKeresesView,
partnerTabla,
"");

if (rendezettOszlop != null
&& !string.IsNullOrWhiteSpace(rendezesMezoneve))
{
string rendezes;
if (string.Equals(
rendezesMezoneve,
"adoszam_maganszemely",
StringComparison.Ordinal))
{
string irany = rendezesIranya == ListSortDirection.Descending
? "DESC"
: "ASC";
// The composite column maps to two real columns with the same direction, e.g. Descending gives
// "maganszemely DESC, adoszam DESC".
rendezes = "maganszemely " + irany
+ ", adoszam " + irany;
}
else
{
// Any other column is sorted only if the view's table really has a column of that name; otherwise
// rendezes stays null and no sort is applied.
rendezes =
partnerKeresesView.Table?.Columns.Contains(
rendezesMezoneve) == true
? TablaKeresesKezelo.EgyszeruSortKifejezes(
rendezesMezoneve,
rendezesIranya)
: null;
}

if (!string.IsNullOrWhiteSpace(rendezes))
TablaKeresesKezelo.BeallitEgyOszloposRendezest(
partnerKeresesView,
partnerKeresoRacs,
rendezettOszlop,
rendezes,
rendezesIranya);
}

GorgetPartnerKeresesiTalalatra();
}

private void PartnerKivalasztasa_Click(
object sender,
RoutedEventArgs e)
{
PartnerKivalasztasa();
}

private void UjPartnerLetrehozasa_Click(
object sender,
RoutedEventArgs e)
{
// The callback yields the new partner's id, or null when nothing was created, in which case the
// overlay is left untouched.
int? partnerId = UjPartnerLetrehozasaKerve?.Invoke();
if (partnerId == null)
return;

// Clearing the search text before the reload makes the new row findable regardless of what was
// typed.
partnerKeresesTextBox.Text = "";
FrissitPartnerKeresest();

// Matches the sorszam column against the returned id, skipping rows marked Deleted.
DataRowView uj = partnerKeresesView?
.Cast<DataRowView>()
.FirstOrDefault(
sor => sor.Row.RowState != DataRowState.Deleted
&& sor.Row.Field<int>("sorszam") == partnerId.Value);
if (uj == null)
{
FelhasznaloiUzenetKerve?.Invoke(
"Az új partner létrejött, de nem található a partnerkeresőben.",
"Partner kiválasztása",
MessageBoxImage.Warning);
return;
}

// The row must be selected first because PartnerKivalasztasa reads the grid's SelectedItem.
partnerKeresoRacs.SelectedItem = uj;
partnerKeresoRacs.ScrollIntoView(uj);
PartnerKivalasztasa();
}

private void PartnerKeresoRacs_MouseDoubleClick(
object sender,
MouseButtonEventArgs e)
{
// Makes the row under the mouse the selection before choosing, so a double-click picks the clicked
// row.
partnerKeresoOszlop?.KijelolElsoKattintottSort();
PartnerKivalasztasa();
}

private void PartnerKivalasztasa()
{
// Gives up if the pending search for this grid cannot be finished now, so the choice is not made
// on a half-updated selection.
if (!TablaKeresesUtemezo.BefejezMost(partnerKeresoRacs))
return;

// Partner id, name, delivery-note approval and general discount are snapshotted so a refused
// delivery-note check can restore them exactly.
EladasiMunkalapAdatok adatok = partnerKeresesMunkalap?.EladasiAdatok;
int? regiPartnerId = adatok?.PartnerId;
string regiPartnerNev = adatok?.PartnerNev ?? "";
int? regiJovahagyottPartnerId =
adatok?.UjSzallitolevelJovahagyottPartnerId;
decimal altalanosKedvezményRegiSzazalek =
adatok?.AltalanosKedvezmenySzazalek ?? 0m;

// On failure the returned message is shown as information and nothing else changes.
if (!MunkalapUzletiLogika.AlkalmazPartnerValasztast(
partnerKeresesMunkalap,
partnerKeresoRacs.SelectedItem as DataRowView,
out string hiba))
{
FelhasznaloiUzenetKerve?.Invoke(
hiba,
"Partner kiválasztása",
MessageBoxImage.Information);
return;
}

// A different partner invalidates any earlier approval for a new delivery note.
if (adatok != null
&& (adatok.PartnerId != regiPartnerId))
adatok.UjSzallitolevelJovahagyottPartnerId = null;

// The check compares with == false, so a missing handler (null result) counts as acceptance. On
// refusal the old values, the old discount and the sheet title are put back and the overlay stays
// open.
if (partnerKeresesMunkalap?.EladasiBizonylatTipus
== "Szállítólevél"
&& SzallitolevelPartnerEllenorzeseKerve?.Invoke(adatok) == false)
{
adatok.PartnerId = regiPartnerId;
adatok.PartnerNev = regiPartnerNev;
adatok.UjSzallitolevelJovahagyottPartnerId =
regiJovahagyottPartnerId;
MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(
adatok,
altalanosKedvezményRegiSzazalek);
MunkalapUzletiLogika.FrissitEladasMunkalapCimet(
partnerKeresesMunkalap);
return;
}

// This must run before ElrejtPartnerKeresot, which sets partnerKeresesMunkalap to null; the event
// receives the locally held adatok.
FrissitAutomatikusForditottAfa(partnerKeresesMunkalap);
ElrejtPartnerKeresot();
RajzolMunkalapGombokat();
RajzolAktivMunkalapot();
PartnerKivalasztva?.Invoke(adatok);
}

private void PartnerKeresesMegse_Click(
object sender,
RoutedEventArgs e)
{
ElrejtPartnerKeresot();
}

/// <summary>
/// Cancels the pending search, hides the overlay and drops the grid source, view and target sheet;
/// with the view null, GorgetPartnerKeresesiTalalatra then returns early.
/// </summary>
private void ElrejtPartnerKeresot()
{
TablaKeresesUtemezo.Megszakit(partnerKeresoRacs);
partnerKeresoFedveny.Visibility = Visibility.Collapsed;
partnerKeresoRacs.ItemsSource = null;
partnerKeresesView = null;
partnerKeresesMunkalap = null;
}

internal void MutatKeszletkorrekciokListat()
{
// A non-null item table means a draft is open, so the draft is shown instead of the list; this
// also sends the detail page's back button to the draft.
if (keszletkorrekcioTetelTabla != null)
{
MutatFolytatandoKeszletkorrekcioPiszkozatot();
return;
}

// Discarding the draft may be refused, in which case the current page stays.
if (!TorolKeszletkorrekcioPiszkozatot())
return;

MegorizLezartBevetelezesGorgetest();
aktivOnalloAlnezetVisszateresiCel = null;
// Raised before the page is built, since the page binds keszletkorrekcioListaElemek; the flags
// then leave only the correction list marked visible.
KeszletkorrekciokKerve?.Invoke();
szallitolevelListaLatszik = false;
bevetelezesListaLatszik = false;
keszletkorrekcioListaLatszik = true;
keszletkorrekcioSzerkesztesLatszik = false;
keszletkorrekcioTetelTabla = null;
keszletkorrekcioMegjegyzesMezo = null;
keszletkorrekcioMegjegyzes = "";
munkalapPanel.Visibility = Visibility.Visible;
RajzolMunkalapGombokat();
aktivMunkalapHost.Content = LetrehozKeszletkorrekciokOldalt();
}

/// <summary>
/// Builds the list page: a header with the new-correction action, either a campaign-start button or
/// a campaign status card, and the correction grid.
/// </summary>
private Grid LetrehozKeszletkorrekciokOldalt()
{
Grid oldal = LetrehozNegysorosOldalGyoker();
StackPanel felsoSzakasz = new StackPanel
{
Margin = new Thickness(0, 0, 0, 14)
};

StackPanel fejlec = new StackPanel();
fejlec.Children.Add(
LetrehozOldalCim(
"LELTÁROZÁS ÉS KÉSZLETKORREKCIÓK",
EladasMuveletGombKoz));

WrapPanel muveletek = new WrapPanel();
Button ujBtn = LetrehozMuveletGomb(
"Új készletkorrekció");
ujBtn.Click += (_, __) =>
UjKeszletkorrekcioInditasa();
muveletek.Children.Add(ujBtn);

// The start button appears only when no campaign state exists; otherwise the status card below
// takes its place.
if (leltarKampanyAllapot == null)
{
Button leltarBtn = LetrehozMuveletGomb(
"Leltárkampány indítása");
leltarBtn.Click += (_, __) =>
LeltarkampanyInditasaKerve?.Invoke();
muveletek.Children.Add(leltarBtn);
}
fejlec.Children.Add(muveletek);
Border fejlecKartya = LetrehozLebegoKartyat(
new Thickness(18, 14, 18, 16));
fejlecKartya.Child = fejlec;
felsoSzakasz.Children.Add(fejlecKartya);

if (leltarKampanyAllapot != null)
{
Border kampanyKartya = new Border
{
Padding = new Thickness(12),
Margin = new Thickness(0, 12, 0, 0)
};
KotiPanelSzinCsoporthoz(kampanyKartya);
Grid kampanyGrid = new Grid();
kampanyGrid.ColumnDefinitions.Add(new ColumnDefinition
{
Width = new GridLength(1, GridUnitType.Star)
});
kampanyGrid.ColumnDefinitions.Add(new ColumnDefinition
{
Width = GridLength.Auto
});

StackPanel statusz = new StackPanel();
TextBlock kampanyCim = new TextBlock
{
Text = "Leltárkampány folyamatban"
};
KotiSzovegSzinCsoporthoz(kampanyCim, "Siker");
statusz.Children.Add(kampanyCim);
// The quoted colons are literal, so date and time parts are all joined by ':' whatever the
// culture's separators.
statusz.Children.Add(new TextBlock
{
Text = "Kezdés: "
+ leltarKampanyAllapot.Kezdete
.ToString("yyyy':'MM':'dd HH':'mm"),
Margin = new Thickness(0, 5, 0, 0)
});
statusz.Children.Add(new TextBlock
{
Text = "Ellenőrizve: "
+ leltarKampanyAllapot.EllenorizveTermekSzam
+ " termék",
Margin = new Thickness(0, 2, 0, 0)
});
statusz.Children.Add(new TextBlock
{
Text = "Hátralévő: "
+ leltarKampanyAllapot.HatralevoTermekSzam
+ " termék",
Margin = new Thickness(0, 2, 0, 0)
});

StackPanel kampanyMuveletek = new StackPanel
{
Margin = new Thickness(18, 0, 0, 0),
VerticalAlignment = VerticalAlignment.Center
};
Button lezarasBtn = LetrehozMuveletGomb(
"Kampány lezárása");
lezarasBtn.Margin = new Thickness(0, 0, 0, 6);
lezarasBtn.Click += (_, __) =>
LeltarkampanyLezarasaKerve?.Invoke();
Button megszakitasBtn = LetrehozMuveletGomb(
"Kampány megszakítása");
megszakitasBtn.Click += (_, __) =>
LeltarkampanyMegszakitasaKerve?.Invoke();
kampanyMuveletek.Children.Add(lezarasBtn);
kampanyMuveletek.Children.Add(megszakitasBtn);

Grid.SetColumn(statusz, 0);
Grid.SetColumn(kampanyMuveletek, 1);
kampanyGrid.Children.Add(statusz);
kampanyGrid.Children.Add(kampanyMuveletek);
kampanyKartya.Child = kampanyGrid;
felsoSzakasz.Children.Add(kampanyKartya);
}

// The top section goes in row 0 and the grid in row 2 of the four-row page root.
DataGrid racs = LetrehozAlapAdatRacs(
keszletkorrekcioListaElemek,
true,
"munkalap:keszletkorrekcio:lista");
racs.Columns.Add(LetrehozSzovegOszlop(
"Bizonylatszám",
nameof(KeszletKorrekcioListaElem.Bizonylatszam),
DataGridLength.Auto,
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Azonosító",
nameof(KeszletKorrekcioListaElem.KeszletkorrekcioId),
DataGridLength.Auto,
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Létrehozva",
nameof(KeszletKorrekcioListaElem.Letrehozva),
new DataGridLength(165),
"{0:yyyy':'MM':'dd HH':'mm}",
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Művelet",
nameof(KeszletKorrekcioListaElem.Muvelet),
new DataGridLength(235),
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Tételek",
nameof(KeszletKorrekcioListaElem.Tetelszam),
new DataGridLength(85),
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Megjegyzés",
nameof(KeszletKorrekcioListaElem.Megjegyzes),
DataGridLength.Auto,
null));
racs.MouseDoubleClick += KeszletkorrekcioListaRacs_MouseDoubleClick;

Grid.SetRow(felsoSzakasz, 0);
Grid.SetRow(racs, 2);
oldal.Children.Add(felsoSzakasz);
oldal.Children.Add(racs);
return oldal;
}

private void KeszletkorrekcioListaRacs_MouseDoubleClick(
object sender,
MouseButtonEventArgs e)
{
// Opens details only when the selection is a correction entry; double-clicking with nothing
// selected does nothing.
if (sender is DataGrid racs
&& racs.SelectedItem is KeszletKorrekcioListaElem korrekcio)
MutatKeszletkorrekcioReszleteket(korrekcio);
}

private void MutatKeszletkorrekcioReszleteket(
KeszletKorrekcioListaElem korrekcio)
{
Grid oldal = LetrehozNegysorosOldalGyoker();
// The document number is shown when present, otherwise "#" followed by the correction id.
TextBlock cim = LetrehozOldalCim(
"KÉSZLETKORREKCIÓ "
+ (!string.IsNullOrWhiteSpace(korrekcio.Bizonylatszam)
? korrekcio.Bizonylatszam
: "#" + korrekcio.KeszletkorrekcioId));
TextBlock reszletes = new TextBlock
{
Text =
"Létrehozva: " + korrekcio.Letrehozva
.ToString("yyyy':'MM':'dd HH':'mm")
+ "\r\nMűvelet: " + korrekcio.Muvelet
+ (string.IsNullOrWhiteSpace(korrekcio.Megjegyzes)
? ""
: "\r\nMegjegyzés: " + korrekcio.Megjegyzes),
TextWrapping = TextWrapping.Wrap
};

StackPanel fejlec = new StackPanel();
fejlec.Children.Add(cim);
fejlec.Children.Add(reszletes);
Border fejlecKartya = LetrehozLebegoKartyat(
new Thickness(18,14,18,16));
fejlecKartya.Margin = new Thickness(0, 0, 0, 14);
fejlecKartya.Child = fejlec;

DataGrid racs = LetrehozAlapAdatRacs(
korrekcio.Tetelek,
true,
"munkalap:keszletkorrekcio:reszletek");
racs.Columns.Add(LetrehozSzovegOszlop(
"Termék ID",
nameof(KeszletKorrekcioTetelElem.TermekId),
new DataGridLength(90),
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Termék",
nameof(KeszletKorrekcioTetelElem.TermekNev),
DataGridLength.Auto,
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Nyilvántartott",
nameof(KeszletKorrekcioTetelElem.NyilvantartottMennyiseg),
new DataGridLength(125),
"{0:0.############################}",
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Számolt",
nameof(KeszletKorrekcioTetelElem.SzamoltMennyiseg),
new DataGridLength(115),
"{0:0.############################}",
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"Eltérés",
nameof(KeszletKorrekcioTetelElem.Keszletvaltozas),
new DataGridLength(115),
"{0:0.############################}",
null));
racs.Columns.Add(LetrehozSzovegOszlop(
"ME",
nameof(KeszletKorrekcioTetelElem.Me),
new DataGridLength(70),
null));

WrapPanel muveletek = new WrapPanel
{
Margin = new Thickness(0, 12, 0, 0)
};
// The undo button exists only for corrections flagged as undoable; the list is reopened only when
// the callback returns true.
if (korrekcio.VisszavonhatoAutomatikusNullazas)
{
Button visszavonasBtn = LetrehozMuveletGomb(
"Automatikus nullázás visszavonása");
visszavonasBtn.Click += (_, __) =>
{
if (AutomatikusNullazasVisszavonasaKerve?.Invoke(
korrekcio.KeszletkorrekcioId) == true)
MutatKeszletkorrekciokListat();
};
muveletek.Children.Add(visszavonasBtn);
}

Button vissza = LetrehozMuveletGomb(
"Vissza a készletkorrekciókhoz");
vissza.Click += (_, __) =>
MutatKeszletkorrekciokListat();
muveletek.Children.Add(vissza);

Grid.SetRow(fejlecKartya, 0);
Grid.SetRow(racs, 2);
Grid.SetRow(muveletek, 3);
oldal.Children.Add(fejlecKartya);
oldal.Children.Add(racs);
oldal.Children.Add(muveletek);
aktivMunkalapHost.Content = oldal;
}

private void UjKeszletkorrekcioInditasa()
{
// Any existing draft must be discarded first; if that is refused, no new draft starts.
if (!TorolKeszletkorrekcioPiszkozatot())
return;

keszletkorrekcioSzerkesztesLatszik = true;
// A fresh item table starts the draft, and the comment field and its saved text are reset.
keszletkorrekcioTetelTabla =
MunkalapUzletiLogika.LetrehozKeszletkorrekcioTetelTablat();
keszletkorrekcioMegjegyzesMezo = null;
keszletkorrekcioMegjegyzes = "";
RajzolMunkalapGombokat();
aktivMunkalapHost.Content =
LetrehozKeszletkorrekcioSzerkesztot();
}

/// <summary>
/// Builds the editor for the draft held in keszletkorrekcioTetelTabla; the comment box is recreated
/// each time from the saved keszletkorrekcioMegjegyzes.
/// </summary>
private Grid LetrehozKeszletkorrekcioSzerkesztot()
{
Grid oldal = LetrehozMunkalapSzerkesztoGyoker();

Border felsoPanel = LetrehozLebegoKartyat(
new Thickness(18, 14, 18, 16));
felsoPanel.Margin = new Thickness(0);
StackPanel felsoSzakasz = new StackPanel();
felsoSzakasz.Children.Add(LetrehozOldalCim(
"ÚJ KÉSZLETKORREKCIÓ",
EladasMuveletGombKoz));
Grid felsoGrid = new Grid();
felsoGrid.ColumnDefinitions.Add(new ColumnDefinition
{
Width = GridLength.Auto
});
felsoGrid.ColumnDefinitions.Add(new ColumnDefinition
{
Width = new GridLength(1, GridUnitType.Star)
});
TextBlock megjegyzesFelirat = LetrehozUrlapFelirat(
"Megjegyzés:");
Grid.SetColumn(megjegyzesFelirat, 0);
felsoGrid.Children.Add(megjegyzesFelirat);
keszletkorrekcioMegjegyzesMezo = new TextBox
{
Tag = "Keszletkorrekcio.Megjegyzes",
MinHeight = 30,
Margin = new Thickness(8, 0, 0, 0),
VerticalContentAlignment = VerticalAlignment.Center,
Text = keszletkorrekcioMegjegyzes ?? ""
};
Grid.SetColumn(
keszletkorrekcioMegjegyzesMezo,
1);
felsoGrid.Children.Add(keszletkorrekcioMegjegyzesMezo);
felsoSzakasz.Children.Add(felsoGrid);
felsoPanel.Child = felsoSzakasz;

DataGrid tetelRacs = LetrehozKeszletkorrekcioTetelRacs();
// The table is captured locally so the handlers keep working on this draft's table even after the
// field is set to null.
DataTable tetelTabla = keszletkorrekcioTetelTabla;

WrapPanel muveletek = new WrapPanel
{
Margin = new Thickness(0, 12, 0, 0)
};

Button hozzaadasBtn = LetrehozMuveletGomb(
"Termék hozzáadása");
hozzaadasBtn.Click += (_, __) =>
{
// The comment is saved before the product search replaces the page, since the rebuilt editor fills
// the box from this saved text.
keszletkorrekcioMegjegyzes =
keszletkorrekcioMegjegyzesMezo?.Text ?? "";
MutatTermekKeresot(null, true);
};

Button tetelModositasaBtn = LetrehozMuveletGomb(
"Kijelölt tétel módosítása");
tetelModositasaBtn.Click += (_, __) =>
MutatKijeloltKeszletkorrekcioTetelAdatbevitelt(tetelRacs);

Button tetelTorleseBtn = LetrehozMuveletGomb(
"Kijelölt tétel törlése");
tetelTorleseBtn.Click += (_, __) =>
{
// Pending cell and row edits are committed first so the selected row is in a settled state before
// it is deleted.
tetelRacs.CommitEdit(
DataGridEditingUnit.Cell,
true);
tetelRacs.CommitEdit(
DataGridEditingUnit.Row,
true);
DataRow kijelolt = KijeloltTetelSor(
tetelRacs);
if (kijelolt != null)
kijelolt.Delete();
};

tetelRacs.SelectionChanged += (_, __) =>
{
FrissitKijeloltTetelTorlesGombAllapotot(
tetelTorleseBtn,
tetelRacs,
true);
FrissitKijeloltTetelModositasGombAllapotot(
tetelModositasaBtn,
tetelRacs,
false);
};
// Button states are set once now and again whenever the selection changes.
FrissitKijeloltTetelTorlesGombAllapotot(
tetelTorleseBtn,
tetelRacs,
true);
FrissitKijeloltTetelModositasGombAllapotot(
tetelModositasaBtn,
tetelRacs,
false);

Button rogzit = LetrehozMuveletGomb("Rögzítés");
rogzit.Click += (_, __) =>
KeszletkorrekcioRogzitese();
// Saving is enabled only while the table has at least one row not marked deleted; every row change
// or deletion re-evaluates all three buttons.
Action frissitMuveletGombAllapot = () =>
{
rogzit.IsEnabled =
MunkalapUzletiLogika.VanNemToroltTetel(
tetelTabla);
FrissitKijeloltTetelTorlesGombAllapotot(
tetelTorleseBtn,
tetelRacs,
true);
FrissitKijeloltTetelModositasGombAllapotot(
tetelModositasaBtn,
tetelRacs,
false);
};
DataRowChangeEventHandler tetelValtozas = (_, __) =>
frissitMuveletGombAllapot();
tetelTabla.RowChanged += tetelValtozas;
tetelTabla.RowDeleted += tetelValtozas;
// Unsubscribing on unload stops the draft table from updating buttons of a page that is no longer
// shown.
muveletek.Unloaded += (_, __) =>
{
tetelTabla.RowChanged -= tetelValtozas;
tetelTabla.RowDeleted -= tetelValtozas;
};
frissitMuveletGombAllapot();

Button megse = LetrehozMuveletGomb("Mégse");
megse.Click += (_, __) =>
{
// The draft state is cleared before returning to the list; otherwise the non-null table would make
// MutatKeszletkorrekciokListat reopen the draft.
if (!TorolKeszletkorrekcioPiszkozatot())
return;

keszletkorrekcioSzerkesztesLatszik = false;
keszletkorrekcioTetelTabla = null;
keszletkorrekcioMegjegyzesMezo = null;
keszletkorrekcioMegjegyzes = "";
MutatKeszletkorrekciokListat();
};

muveletek.Children.Add(
LetrehozTetelMuveletGombOszlopot(
hozzaadasBtn,
tetelModositasaBtn,
tetelTorleseBtn));
muveletek.Children.Add(rogzit);
muveletek.Children.Add(megse);

Grid.SetRow(felsoPanel, 0);
Grid.SetRow(tetelRacs, 2);
Grid.SetRow(muveletek, 3);
oldal.Children.Add(felsoPanel);
oldal.Children.Add(tetelRacs);
oldal.Children.Add(muveletek);
return oldal;
}
}
}
