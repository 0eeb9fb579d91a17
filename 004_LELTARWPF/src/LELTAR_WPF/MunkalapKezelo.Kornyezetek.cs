/*
 * Holds the state and event handlers for parts of the worksheet editor, as classes nested in
 * MunkalapKezelo: the receipt line detail editor (package split and keys), the summary layout, the
 * invoice total form, the external barcode editor, label printing and the stock column drawn
 * beside the sales DataGrid. Each class keeps references to its controls and to the owning
 * MunkalapKezelo in public fields. Its methods are hooked up as control event handlers or passed
 * as callbacks to modal dialogs. The invoice form and the stock column each use a flag (frissites,
 * igazitasFolyamatban) that is reset in a finally block, so that a change made by their own update
 * does not start the same update again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Xml.Linq;
using ExcelDataReader;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MimeKit;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
 private sealed partial class BevetelezesSorReszletSzerkesztoKornyezet
 {
  /// <summary>
  /// The package split dialog opens only when the quantity parses and is greater than zero and the
  /// net price parses and is not negative. Otherwise only the error text is shown. The completion
  /// callback is created on the first click and cached in csomagBontasKeszVisszahivas, so later
  /// clicks pass the same delegate instance.
  /// </summary>
  internal void CsomagBontasKattintas(object sender, RoutedEventArgs e)
  {
   decimal mennyisegErtek;
   decimal nettoErtek;
   if (!MunkalapKezelo.TryParseDecimalBevitel(this.mennyiseg.Text, out mennyisegErtek) || mennyisegErtek <= decimal.Zero || !MunkalapKezelo.TryParseDecimalBevitel(this.netto.Text, out nettoErtek) || nettoErtek < decimal.Zero)
   {
    MunkalapKezelo.MutatAdatbeviteliHibat(this.hiba, "A csomagoláshoz pozitív mennyiség és nem negatív nettó beszerzési ár szükséges.");
   }
   else
   {
    new CsomagBontasWindow(mennyisegErtek, nettoErtek, this.csomagBontasKeszVisszahivas ?? (this.csomagBontasKeszVisszahivas = new Action<decimal, decimal, int>(this.CsomagBontasKesz)), default(int?), true, false)
    {
     Owner = Window.GetWindow(this.kezelo)
    }.ShowDialog();
   }
  }

  /// <summary>
  /// Writes the package count and package price back as the line's quantity and net price. It
  /// clears Csomag so that the line no longer carries package data, clears the error text and
  /// refreshes the buttons.
  /// </summary>
  internal void CsomagBontasKesz(decimal csomagok, decimal csomagar, int darabszam)
  {
   this.allapot.Csomag = null;
   this.mennyiseg.Text = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(csomagok);
   this.netto.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(csomagar);
   this.hiba.Text = "";
   this.frissitGombok();
  }

  /// <summary>
  /// The second argument is false here, unlike the Escape path in SzerkesztoBillentyu, which can
  /// pass true.
  /// </summary>
  internal void BezarasKattintas(object sender, RoutedEventArgs e)
  {
   this.kezelo.BezarBevetelezesSorReszletSzerkesztot(this.allapot, false);
  }

  internal void SzerkesztoBillentyu(object sender, KeyEventArgs e)
  {
   if (e.Key == Key.Escape)
   {
    // The second argument is true only for a line with no ExcelSor on a receipt that is not yet
    // closed (Lezart).
    this.kezelo.BezarBevetelezesSorReszletSzerkesztot(this.allapot, this.allapot.ExcelSor == null && !this.munkalap.BevetelezesiAdatok.Lezart);
    e.Handled = true;
   }
   else
   {
    // Enter saves only while Ctrl is held. A plain Enter returns without setting Handled, so other
    // handlers still receive it.
    if (e.Key != Key.Enter)
     return;
    bool ctrlLenyomva = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
    if (!ctrlLenyomva)
     return;
    this.kezelo.MentBevetelezesSorReszletSzerkesztot(this.allapot, true, ctrlLenyomva);
    e.Handled = true;
   }
  }

  /// <summary>
  /// Inside a field, plain Enter already saves, passing false for the Ctrl flag. Marking the key
  /// handled keeps it from reaching the editor-level handler as well.
  /// </summary>
  internal void MezoBillentyu(object sender, KeyEventArgs e)
  {
   if (e.Key != Key.Enter)
    return;
   this.kezelo.MentBevetelezesSorReszletSzerkesztot(this.allapot, true, false);
   e.Handled = true;
  }
 }

 private sealed class CsomagDarabolasKornyezet
 {
  public BevetelezesCsomagAdatok elozoCsomag;
  public decimal csomagok;
  public decimal csomagar;
  public MunkalapKezelo.BevetelezesSorReszletSzerkesztoKornyezet szerkeszto;

  /// <summary>
  /// If an earlier package exists, it is copied with only Darabszam replaced. Otherwise a new
  /// package is built from csomagok and csomagar. The line then shows the per-piece quantity and
  /// price. Example: no earlier package, csomagok 2, csomagar 1000, darabszam 12 gives Csomag(2,
  /// 1000, 12), and the fields show darabok and darabar as received.
  /// </summary>
  internal void DarabolasKesz(decimal darabok, decimal darabar, int darabszam)
  {
   MunkalapKezelo.BevetelezesSorReszletSzerkesztoAllapot allapot = this.szerkeszto.allapot;
   BevetelezesCsomagAdatok bevetelezesCsomagAdatok;
   if (this.elozoCsomag != null)
   {
    bevetelezesCsomagAdatok = this.elozoCsomag with
    {
     Darabszam = darabszam
    };
   }
   else
   {
    bevetelezesCsomagAdatok = new BevetelezesCsomagAdatok(this.csomagok, this.csomagar, darabszam);
   }
   allapot.Csomag = bevetelezesCsomagAdatok;
   this.szerkeszto.mennyiseg.Text = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(darabok);
   this.szerkeszto.netto.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(darabar);
   this.szerkeszto.hiba.Text = "";
   this.szerkeszto.frissitGombok();
  }
 }

 private sealed class ElrendezesIgazitasKornyezet
 {
  public Grid panel;
  public FrameworkElement osszesites;
  public Border keret;
  public FrameworkElement munkalapHely;
  public ScrollViewer gorgeto;

  internal void IgazitElrendezest()
  {
   // The layout counts as wide when the panel is at least 600 wider than the summary's desired
   // width. Example: desired width 300 and panel width 950 give a wide layout, with the frame in
   // one column and the summary in column 1, row 0. At 800 the layout is narrow: the frame spans
   // both columns and the summary moves to row 1, column 0, spanning two columns.
   bool szeles = this.panel.ActualWidth >= this.osszesites.DesiredSize.Width + 600.0;
   Grid.SetColumnSpan(this.keret, szeles ? 1 : 2);
   Grid.SetColumn(this.osszesites, szeles ? 1 : 0);
   Grid.SetRow(this.osszesites, !szeles ? 1 : 0);
   Grid.SetColumnSpan(this.osszesites, szeles ? 1 : 2);
  }

  internal void PanelMeretValtozott(object s, SizeChangedEventArgs e) => this.IgazitElrendezest();

  internal void IgazitGorgetoMagassagot()
  {
   // A height of zero or less (not yet laid out) is skipped, so MaxHeight is never set to 0.
   if (this.munkalapHely.ActualHeight <= 0.0)
    return;
   // The scroller is capped at 20% of the worksheet area's height. Example: 500 gives 100.
   this.gorgeto.MaxHeight = this.munkalapHely.ActualHeight * 0.2;
  }

  internal void MunkalapHelyMeretValtozott(object s, SizeChangedEventArgs e) => this.IgazitGorgetoMagassagot();
 }

 private sealed class SzamlaVegosszegUrlapKornyezet
 {
  public BevetelezesiMunkalapAdatok adatok;
  public WrapPanel mezok;
  public bool frissites;
  public MunkalapKezelo kezelo;
  public TextBlock allapot;
  public CheckBox elfogad;
  public TextBox netto;
  public TextBox brutto;
  public Action frissit;
  public Action valtozas;

  /// <summary>
  /// Builds one two-row grid: the entered total with "Ft" on the top row and the computed total
  /// under it. Index 0 means net and any other index means gross. The index also selects the
  /// matching raw text from SzamlaVegosszegHibasBevitel, so input that failed to parse is shown
  /// again instead of the stored value. The returned text box is the one created here.
  /// </summary>
  internal TextBox LetrehozVegosszegMezot(string felirat, string tag, decimal? ertek, int index)
  {
   MunkalapKezelo.VegosszegMezoKornyezet mezoKornyezet = new MunkalapKezelo.VegosszegMezoKornyezet();
   Grid sor = new Grid();
   sor.Margin = new Thickness(0.0, 0.0, 20.0, 8.0);
   sor.ColumnDefinitions.Add(new ColumnDefinition()
   {
    Width = new GridLength(1.0, GridUnitType.Star)
   });
   for (int i = 0; i < 2; ++i)
    sor.ColumnDefinitions.Add(new ColumnDefinition()
    {
     Width = GridLength.Auto
    });
   sor.RowDefinitions.Add(new RowDefinition()
   {
    Height = GridLength.Auto,
    MinHeight = 30.0
   });
   sor.RowDefinitions.Add(new RowDefinition()
   {
    Height = GridLength.Auto,
    MinHeight = 30.0
   });
   sor.Children.Add(MunkalapKezelo.LetrehozUrlapFelirat(felirat));
   TextBox mezo = new TextBox();
   mezo.MinWidth = 20.0;
   mezo.MinHeight = 30.0;
   mezo.Margin = new Thickness(0.0);
   mezo.VerticalContentAlignment = VerticalAlignment.Center;
   mezo.Tag = tag;
   // When no failed input is stored, the box shows the formatted value, or an empty string if
   // there is none.
   string text = this.adatok.SzamlaVegosszegHibasBevitel?[index];
   if (text == null)
    text = ertek.HasValue ? PenzugyiErtekKezelo.FormazMegjelenitesre(ertek.Value) : "";
   mezo.Text = text;
   mezoKornyezet.mezo = mezo;
   BeviteliKorlatKezelo.Korlatoz(mezoKornyezet.mezo, BeviteliMezoosztaly.PenzIntegerTort);
   StackPanel mezoPanel = new StackPanel()
   {
    Orientation = Orientation.Horizontal
   };
   mezoPanel.HorizontalAlignment = HorizontalAlignment.Left;
   mezoPanel.Margin = new Thickness(8.0, 0.0, 4.0, 0.0);
   mezoPanel.Children.Add(mezoKornyezet.mezo);
   TextBlock penznem = MunkalapKezelo.LetrehozUrlapFelirat("Ft");
   penznem.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
   mezoPanel.Children.Add(penznem);
   Grid.SetColumn(mezoPanel, 1);
   Grid.SetColumnSpan(mezoPanel, 2);
   sor.Children.Add(mezoPanel);
   TextBlock szamitottFelirat = MunkalapKezelo.LetrehozUrlapFelirat(index == 0 ? "Számított nettó végösszeg:" : "Számított bruttó végösszeg:");
   Grid.SetRow(szamitottFelirat, 1);
   sor.Children.Add(szamitottFelirat);
   mezoKornyezet.szamitottErtek = new PenzErtekMegjelenito()
   {
    Tag = index == 0 ? "Bevetelezes.SzamitottNetto" : "Bevetelezes.SzamitottBrutto",
    Margin = new Thickness(8.0, 0.0, 4.0, 0.0),
    HorizontalAlignment = HorizontalAlignment.Left
   };
   Grid.SetRow(mezoKornyezet.szamitottErtek, 1);
   Grid.SetColumn(mezoKornyezet.szamitottErtek, 1);
   Grid.SetColumnSpan(mezoKornyezet.szamitottErtek, 2);
   sor.Children.Add(mezoKornyezet.szamitottErtek);
   // Loaded and SizeChanged both re-run the alignment of the computed value under the text.
   mezoKornyezet.mezo.Loaded += new RoutedEventHandler(mezoKornyezet.MezoBetoltve);
   mezoKornyezet.mezo.SizeChanged += new SizeChangedEventHandler(mezoKornyezet.MezoMeretValtozott);
   this.mezok.Children.Add(sor);
   return mezoKornyezet.mezo;
  }

  internal void FrissitEllenorzest()
  {
   // While frissites is true, ElfogadasValtozott also returns early. So setting IsChecked below
   // cannot write back into KerekitesJovahagyas through that handler.
   if (this.frissites)
    return;
   this.frissites = true;
   try
   {
    BevetelezesSzamlaEllenorzes szamlaEllenorzes = BevetelezesSzamlaEllenorzo.Ellenoriz(this.adatok, this.kezelo.termekTabla);
    this.allapot.Text = szamlaEllenorzes.Uzenet;
    object stilusKulcs;
    if (!szamlaEllenorzes.Engedelyezett)
     stilusKulcs = "UiHibaStilus";
    else
     stilusKulcs = typeof (TextBlock);
    // A result that is not allowed gets the error style. Otherwise the default TextBlock style is
    // used.
    this.allapot.Style = UiStilusEroforrasKezelo.Kotelezo(stilusKulcs);
    string felirat;
    if (this.adatok.SzamlaVegosszegek.Netto.HasValue && this.adatok.SzamlaVegosszegek.Brutto.HasValue)
     felirat = "A számlát ellenőriztem, a levezetett kerekítési eltérést elfogadom.";
    else
     felirat = "A számlát ellenőriztem.";
    this.elfogad.Content = felirat;
    this.elfogad.ToolTip = szamlaEllenorzes.Uzenet;
    // The checkbox is visible only when the check returns a Jovahagyas. It is ticked only when
    // that approval exists and the check is also allowed.
    this.elfogad.Visibility = szamlaEllenorzes.Jovahagyas == null ? Visibility.Collapsed : Visibility.Visible;
    this.elfogad.IsChecked = new bool?(szamlaEllenorzes.Jovahagyas != null && szamlaEllenorzes.Engedelyezett);
   }
   finally
   {
    this.frissites = false;
   }
  }

  internal void BeolvasVegosszegeket()
  {
   try
   {
    // If either box fails to parse with a FormatException, nothing below in the try block runs.
    // The previous SzamlaVegosszegek stays, and the error path stores the message and both raw
    // texts.
    BevetelezesSzamlaVegosszegek szamlaVegosszegek = new BevetelezesSzamlaVegosszegek(MunkalapKezelo.OlvasOpcionalisOsszeg(this.netto), MunkalapKezelo.OlvasOpcionalisOsszeg(this.brutto));
    this.adatok.SzamlaVegosszegBeviteliHiba = "";
    this.adatok.SzamlaVegosszegHibasBevitel = null;
    this.adatok.SzamlaVegosszegek = szamlaVegosszegek;
   }
   catch (FormatException)
   {
    this.adatok.SzamlaVegosszegBeviteliHiba = "A számla végösszegeibe nemnegatív számot kell írni, legfeljebb két tizedesjeggyel.";
    // Net text goes at index 0 and gross text at index 1, matching the index
    // LetrehozVegosszegMezot reads.
    this.adatok.SzamlaVegosszegHibasBevitel = new string[2]
    {
     this.netto.Text,
     this.brutto.Text
    };
    // A parse failure drops any earlier rounding approval. A successful parse leaves the approval
    // unchanged.
    this.adatok.KerekitesJovahagyas = null;
   }
   // frissit runs on both paths and is called without a null check. valtozas runs only if set.
   this.frissit();
   this.valtozas?.Invoke();
  }

  internal void NettoValtozott(object s, TextChangedEventArgs e) => this.BeolvasVegosszegeket();

  internal void BruttoValtozott(object s, TextChangedEventArgs e) => this.BeolvasVegosszegeket();

  internal void ElfogadasValtozott(object s, RoutedEventArgs e)
  {
   if (this.frissites)
    return;
   // Ticking stores the approval from a fresh check of the current data. Unticking stores null.
   this.adatok.KerekitesJovahagyas = this.elfogad.IsChecked.GetValueOrDefault() ? BevetelezesSzamlaEllenorzo.Ellenoriz(this.adatok, this.kezelo.termekTabla).Jovahagyas : null;
   this.frissit();
   this.valtozas?.Invoke();
  }
 }

 private sealed class VegosszegMezoKornyezet
 {
  public TextBox mezo;
  public PenzErtekMegjelenito szamitottErtek;

  internal void IgazitSzamitottErteket()
  {
   // The computed value is aligned with the first character of the text box. If that rectangle is
   // empty, infinite or NaN, the offset falls back to the left border plus the left padding.
   // Example: border 1 and padding 2 give 3, so the left margin becomes 11.
   Rect rectFromCharacterIndex = this.mezo.GetRectFromCharacterIndex(0);
   double eltolas = rectFromCharacterIndex.IsEmpty || double.IsInfinity(rectFromCharacterIndex.Left) || double.IsNaN(rectFromCharacterIndex.Left) ? this.mezo.BorderThickness.Left + this.mezo.Padding.Left : rectFromCharacterIndex.Left;
   this.szamitottErtek.Margin = new Thickness(8.0 + eltolas, 0.0, 4.0, 0.0);
  }

  internal void MezoBetoltve(object s, RoutedEventArgs e) => this.IgazitSzamitottErteket();

  internal void MezoMeretValtozott(object s, SizeChangedEventArgs e) => this.IgazitSzamitottErteket();
 }

 private sealed class VonalkodSzerkesztoKornyezet
 {
  public MunkalapKezelo kezelo;
  public DataRow termek;
  public Action azonositoMentve;
  public AzonositoMezoLista vonalkodLista;
  public int termekId;
  public Func<string, bool> vonalkodHozzaadas;

  internal void TorolVonalkodot(string kod, string felirat)
  {
   // Deleting depends on a handler being attached to TermekKulsoVonalkodTorleseKerve. Without one
   // this throws instead of silently doing nothing.
   if (this.kezelo.TermekKulsoVonalkodTorleseKerve == null)
    throw new InvalidOperationException("A vonalkód törlése nem elérhető.");
   this.kezelo.TermekKulsoVonalkodTorleseKerve(this.termek, kod);
   this.azonositoMentve?.Invoke();
  }

  internal void FrissitVonalkodListat()
  {
   // Saved barcodes are reloaded from the DataSet only while the list has no pending edits, so the
   // user's unsaved changes are not replaced.
   if (this.vonalkodLista.VanValtozas)
    return;
   this.vonalkodLista.FrissitMentettErtekeket(TermekModositasKezelo.TermekVonalkodok(this.termek.Table.DataSet, this.termekId));
  }

  internal void VonalkodListaBetoltve(object sender, RoutedEventArgs e) => this.FrissitVonalkodListat();

  internal void BeolvasVonalkodot()
  {
   // The scan window gets the product name and a callback that is cached on first use. Only a true
   // dialog result refreshes the list and raises azonositoMentve; false or null returns without
   // either.
   if (!new VonalkodBeolvasasWindow(Convert.ToString(this.termek["nev"]), this.vonalkodHozzaadas ?? (this.vonalkodHozzaadas = new Func<string, bool>(this.HozzaadVonalkodot)), null)
   {
    Owner = Window.GetWindow(this.kezelo)
   }.ShowDialog().GetValueOrDefault())
    return;
   this.FrissitVonalkodListat();
   this.azonositoMentve?.Invoke();
  }

  internal bool HozzaadVonalkodot(string kod)
  {
   if (this.kezelo.TermekKulsoVonalkodHozzaadasaKerve == null)
    throw new InvalidOperationException("A külső vonalkód mentése nem elérhető.");
   // The handler's result is returned to the scan window as the outcome of adding that code.
   return this.kezelo.TermekKulsoVonalkodHozzaadasaKerve(this.termek, kod);
  }
 }

 private sealed class BevetelezesSzuroKornyezet
 {
  public int bevetelezesId;

  internal bool EgyezikBevetelezes(MunkalapAllapot elem)
  {
   // Each part is optional. A null part yields a null id, which never equals the int, so only the
   // parts that are present can match.
   return elem.NavBevetelezes?.BevetelezesId == this.bevetelezesId
    || elem.BevetelezesiAdatok?.BevetelezesId == this.bevetelezesId
    || elem.LezartBevetelezes?.BevetelezesId == this.bevetelezesId;
  }
 }

 private sealed class CimkeNyomtatasKornyezet
 {
  public TextBox aktualisAr;
  public Action<DataRow, IReadOnlyList<TermekCimke>> mentes;
  public DataRow termek;
  public FrameworkElement tulajdonos;
  public TermekCimkekPanel panel;

  internal decimal? OlvasAktualisArat()
  {
   // An empty or whitespace price means no price, returned as null.
   if (string.IsNullOrWhiteSpace(this.aktualisAr.Text))
    return new decimal?();
   decimal result;
   // Otherwise the text must pass the money precision check, parse, and be greater than zero, or
   // the label cannot be printed. Example: "0" throws.
   if (!BeviteliPontossag.ErvenyesTizedesszam(this.aktualisAr.Text, BeviteliMezoosztaly.Penz) || !MunkalapKezelo.TryParseDecimalBevitel(this.aktualisAr.Text, out result) || result <= decimal.Zero)
    throw new InvalidOperationException("A címkéhez adj meg érvényes eladási árat.");
   return new decimal?(result);
  }

  internal void MentCimkeket(IReadOnlyList<TermekCimke> cimkek)
  {
   this.mentes(this.termek, cimkek);
  }

  internal void NyomtatCimket(Guid sablonId)
  {
   // The price is passed as a function, so the window reads the box's current text only when it
   // calls it.
   new TermekCimkeNyomtatasWindow(this.termek, sablonId, new Action<IReadOnlyList<TermekCimke>>(this.MentCimkeket), null, null, null, null, null, new Func<decimal?>(this.OlvasAktualisArat))
   {
    Owner = Window.GetWindow(this.tulajdonos)
   }.ShowDialog();
  }

  internal void ArValtozott(object sender, TextChangedEventArgs e) => this.panel.Frissit();

  internal void PanelBetoltve(object sender, RoutedEventArgs e)
  {
   // Each panel refresh on price edits is tied to this handler. PanelKiurult removes it with a new
   // delegate to the same target and method, which compares equal, so the subscription is actually
   // removed.
   this.aktualisAr.TextChanged += new TextChangedEventHandler(this.ArValtozott);
   this.panel.Frissit();
  }

  internal void PanelKiurult(object sender, RoutedEventArgs e) => this.aktualisAr.TextChanged -= new TextChangedEventHandler(this.ArValtozott);
 }

 private sealed class EladasKeszletIgazitasKornyezet
 {
  public bool igazitasFolyamatban;
  public MunkalapKezelo kezelo;
  public DataGrid racs;
  public Grid jobb;
  public Dictionary<DataRow, MunkalapKezelo.EladasKeszletSorVezerlo> vezerlok;
  public Canvas sorokHelye;
  public MunkalapAllapot munkalap;
  public TextBlock keszletFejlec;
  public Grid terulet;

  internal void IgazitKeszletOszlopot()
  {
   // Runs only when it is not already running and this grid is the active sales grid.
   if (this.igazitasFolyamatban || this.kezelo.aktivEladasRacs != this.racs)
    return;
   this.igazitasFolyamatban = true;
   try
   {
    DataGridColumnHeadersPresenter fejlecek = MunkalapKezelo.EladasKeszletGyermekek<DataGridColumnHeadersPresenter>(this.racs).FirstOrDefault();
    // The header height is the header presenter's offset within the grid plus its height, or 40
    // when no presenter is found. The right-hand grid's first row is resized only when it differs
    // by more than 0.1.
    double fejlecMagassag = fejlecek != null ? fejlecek.TranslatePoint(new Point(), this.racs).Y + fejlecek.ActualHeight : 40.0;
    if (Math.Abs(this.jobb.RowDefinitions[0].Height.Value - fejlecMagassag) > 0.1)
     this.jobb.RowDefinitions[0].Height = new GridLength(Math.Max(0.0, fejlecMagassag));
    DataGridRow[] sorok = MunkalapKezelo.EladasKeszletGyermekek<DataGridRow>(this.racs).Where(this.RacsSora).ToArray();
    HashSet<DataRow> aktualisSorok = sorok.Select(r => ((DataRowView) r.Item).Row).ToHashSet();
    // Rows that are detached or deleted lose their control and also their entries in
    // EllenorzottEladasKeszletek and EladasKeszletBevitelek.
    foreach (DataRow key in this.vezerlok.Keys.Where(s => s.RowState == DataRowState.Detached || s.RowState == DataRowState.Deleted).ToArray())
    {
     this.sorokHelye.Children.Remove(this.vezerlok[key].Gyoker);
     this.vezerlok.Remove(key);
     this.munkalap.EllenorzottEladasKeszletek.Remove(key);
     this.munkalap.EladasKeszletBevitelek.Remove(key);
    }
    // Rows that still exist but have no current DataGridRow container only have their control
    // removed from the canvas. The controller and stored input are kept for when the row
    // reappears.
    foreach (DataRow key in this.vezerlok.Keys.Where(s => !aktualisSorok.Contains(s)).ToArray())
     this.sorokHelye.Children.Remove(this.vezerlok[key].Gyoker);
    foreach (DataGridRow racsSor in sorok)
    {
     DataRow row = ((DataRowView) racsSor.Item).Row;
     MunkalapKezelo.EladasKeszletSorVezerlo sorVezerlo;
     if (!this.vezerlok.TryGetValue(row, out sorVezerlo))
     {
      sorVezerlo = this.kezelo.LetrehozEladasKeszletSorVezerlot(this.munkalap, row, this.racs);
      this.vezerlok.Add(row, sorVezerlo);
     }
     if (!this.sorokHelye.Children.Contains(sorVezerlo.Gyoker))
      this.sorokHelye.Children.Add(sorVezerlo.Gyoker);
     // The top is measured from the grid's origin minus the header height, the same height given
     // to the right-hand grid's first row.
     double teteje = racsSor.TranslatePoint(new Point(), this.racs).Y - fejlecMagassag;
     DataGridCellsPresenter cellak = MunkalapKezelo.EladasKeszletGyermekek<DataGridCellsPresenter>(racsSor).FirstOrDefault();
     double magassag = cellak != null ? cellak.ActualHeight : racsSor.ActualHeight;
     if (Canvas.GetTop(sorVezerlo.Gyoker) != teteje)
      Canvas.SetTop(sorVezerlo.Gyoker, teteje);
     if (sorVezerlo.Gyoker.Height != magassag)
      sorVezerlo.Gyoker.Height = magassag;
    }
    FormattedText fejlecSzoveg = new FormattedText(this.keszletFejlec.Text, CultureInfo.CurrentUICulture, this.keszletFejlec.FlowDirection, new Typeface(this.keszletFejlec.FontFamily, this.keszletFejlec.FontStyle, this.keszletFejlec.FontWeight, this.keszletFejlec.FontStretch), this.keszletFejlec.FontSize, this.keszletFejlec.Foreground, VisualTreeHelper.GetDpi(this.keszletFejlec).PixelsPerDip);
    double legszelesebbSzoveg = 0.0;
    Typeface typeface = new Typeface(this.racs.FontFamily, this.racs.FontStyle, this.racs.FontWeight, this.racs.FontStretch);
    // The column width uses the widest of the current field texts, the stored inputs, and the
    // sample "000000" as a minimum.
    foreach (string text in this.vezerlok.Values.Select(v => v.Mezo.Text).Concat(this.munkalap.EladasKeszletBevitelek.Values).Append("000000"))
    {
     if (!string.IsNullOrEmpty(text))
      legszelesebbSzoveg = Math.Max(legszelesebbSzoveg, new FormattedText(text, CultureInfo.CurrentUICulture, this.racs.FlowDirection, typeface, this.racs.FontSize, this.racs.Foreground, VisualTreeHelper.GetDpi(this.racs).PixelsPerDip).WidthIncludingTrailingWhitespace);
    }
    TextBox mezo = this.vezerlok.Values.FirstOrDefault()?.Mezo;
    double keretSzelesseg = mezo == null ? 0.0 : mezo.Padding.Left + mezo.Padding.Right + mezo.BorderThickness.Left + mezo.BorderThickness.Right;
    // The frame width comes from the first control's padding and borders, plus 2, and is rounded
    // up, but never less than the header text width. Example: widest text 40.3 and frame 8 give
    // ceil(50.3) = 51.
    double oszlopSzelesseg = Math.Ceiling(Math.Max(fejlecSzoveg.WidthIncludingTrailingWhitespace, legszelesebbSzoveg + keretSzelesseg + 2.0));
    if (this.jobb.Width != oszlopSzelesseg)
     this.jobb.Width = oszlopSzelesseg;
    foreach (MunkalapKezelo.EladasKeszletSorVezerlo sorVezerlo in this.vezerlok.Values)
    {
     if (sorVezerlo.Gyoker.Width != oszlopSzelesseg)
      sorVezerlo.Gyoker.Width = oszlopSzelesseg;
    }
    double width = LayoutInformation.GetLayoutSlot(this.terulet).Width;
    if (!double.IsFinite(width) || width <= 0.0)
     return;
    // The grid's available width is the area's slot width minus the stock column and its margins,
    // kept at 1 or more. The step is skipped when the slot width is not finite or not positive.
    DataGridAutomatikusOszlopSzelesseg.SetRendelkezesreAlloSzelesseg(this.racs, Math.Max(1.0, width - oszlopSzelesseg - this.jobb.Margin.Left - this.jobb.Margin.Right));
   }
   finally
   {
    this.igazitasFolyamatban = false;
   }
  }

  internal bool RacsSora(DataGridRow r)
  {
   // Only containers of this grid whose item is a DataRowView pass, so the DataRowView casts in
   // IgazitKeszletOszlopot cannot fail.
   return ItemsControl.ItemsControlFromItemContainer(r) == this.racs && r.Item is DataRowView;
  }

  internal void RacsElrendezesFrissult(object sender, EventArgs e) => this.IgazitKeszletOszlopot();

  internal void FrissitMindent()
  {
   this.IgazitKeszletOszlopot();
   // The loop runs over a copy of the controls, so a change to vezerlok during a refresh does not
   // break the enumeration.
   foreach (MunkalapKezelo.EladasKeszletSorVezerlo sorVezerlo in this.vezerlok.Values.ToArray())
    sorVezerlo.Frissit();
  }
 }

 private sealed partial class EladasKeszletMezoKornyezet
 {
  public bool ment;
  public DataRow eladasSor;
  public MunkalapKezelo kezelo;
  public MunkalapAllapot munkalap;
  public TextBox mezo;
  public bool frissit;
 }
}
