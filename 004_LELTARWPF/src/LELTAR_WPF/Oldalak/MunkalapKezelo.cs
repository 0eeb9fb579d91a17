using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using DatePicker = System.Windows.Controls.DatePicker;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        private Grid LetrehozBevetelezesMunkalapot(MunkalapAllapot munkalap)
        {
            var gyoker = LetrehozMunkalapSzerkesztoGyoker();
            var bevetelezesiAdatok = munkalap.BevetelezesiAdatok;
            var lezartJavitas = bevetelezesiAdatok.Lezart;
            var excelImportAllapot = bevetelezesiAdatok.ExcelImportAllapot;
            var tetelHozzaadasa = LetrehozMuveletGomb("Termék hozzáadása");
            var felretesz = LetrehozMuveletGomb("Félretesz");
            var excelImportGomb = LetrehozMuveletGomb("Excelből importálás…");
            tetelHozzaadasa.Visibility = excelImportAllapot == null ? Visibility.Visible : Visibility.Collapsed;
            var fejlecAllapot = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            Action frissitFejlecAllapot = null;
            var folytatasGomb = LetrehozMuveletGomb("Folytatom a megkezdettet");
            folytatasGomb.Visibility = Visibility.Collapsed;
            folytatasGomb.HorizontalAlignment = HorizontalAlignment.Left;
            folytatasGomb.Margin = new Thickness(0, 8, 0, 0);
            folytatasGomb.Click += (_, _) =>
            {
                AdottHelyesitettMunkalapKilepesnekPerzser(munkalap);
                Window.GetWindow(this)?.Close();
            };
            Action frissitJavitasGomb = null;
            Action frissitVegosszegAllapot = null;
            var fejlecErvenyes = false;
            var fejlecTiltasUzenet = "";
            Action frissitExcelImportGombAllapot = () => FrissitMunkalapExcelImportGombAllapotot(
                                                              excelImportGomb, excelImportAllapot, tetelHozzaadasa,
                                                              fejlecErvenyes, fejlecTiltasUzenet);
            var kartya = LetrehozLebegoMunkalapKartyat(munkalap, new Thickness(18, 14, 18, 16));
            var tartalom = new Grid();
            tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var munkalapCim = LetrehozOldalCim(
                lezartJavitas ? "BEVÉTELEZÉS JAVÍTÁSA" : "BEVÉTELEZÉS",
                lezartJavitas ? 0 : 14);
            munkalapCim.VerticalAlignment = VerticalAlignment.Center;
            tartalom.Children.Add(munkalapCim);
            var javitasiSav = lezartJavitas ? new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right } : null;
            var munkalapAllapot = new TextBlock
            {
                Text = lezartJavitas ? "LEZÁRT" : "NYITOTT",
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(munkalapAllapot, 2);
            tartalom.Children.Add(munkalapAllapot);
            var urlapSor = new Grid
            {
                Margin = lezartJavitas
                    ? new Thickness(0, 4, 0, 0)
                    : new Thickness(0, 30, 0, 0)
            };
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 220 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 135 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 135 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            var forrasFelirat = LetrehozUrlapFelirat("Beszállító:");
            Grid.SetColumn(forrasFelirat, 0);
            urlapSor.Children.Add(forrasFelirat);
            var forrasSor = new Grid { Margin = new Thickness(8, 0, 20, 0) };
            forrasSor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            forrasSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var forrasValaszto = new ComboBox
            {
                MinHeight = 30,
                ItemsSource = beveteliForrasok,
                SelectedItem = KeresBeveteliForrast(bevetelezesiAdatok.BeszallitoId),
                IsEditable = false,
                Tag = "Bevetelezes.Beszallito"
            };
            TextSearch.SetTextPath(forrasValaszto, nameof(BeveteliForrasValasztekElem.KeresesiNev));
            BeszallitoValasztoKereses.Csatol<BeveteliForrasValasztekElem>(forrasValaszto,
                f => f.Nev,
                f => f.MegjelenitettNev);
            var megjelenitettNevSablon = new FrameworkElementFactory(typeof(TextBlock));
            megjelenitettNevSablon.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(BeveteliForrasValasztekElem.MegjelenitettNev)));
            megjelenitettNevSablon.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            forrasValaszto.ItemTemplate = new DataTemplate { VisualTree = megjelenitettNevSablon };
            gyoker.SizeChanged += (_, _) =>
                FrissitBevetelezesiForrasSzelesseg(forrasFelirat, forrasSor, gyoker, false);
            forrasFelirat.SizeChanged += (_, _) =>
                FrissitBevetelezesiForrasSzelesseg(forrasFelirat, forrasSor, gyoker, false);
            forrasValaszto.SelectionChanged += (_, _) => frissitFejlecAllapot?.Invoke();
            Grid.SetColumn(forrasValaszto, 0);
            forrasSor.Children.Add(forrasValaszto);
            var ujBeszallitoGomb = new Button
            {
                BorderThickness = new Thickness(1),
                Width = 34,
                MinHeight = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Új beszállító felvétele",
                VerticalAlignment = VerticalAlignment.Center
            };
            ujBeszallitoGomb.SetResourceReference(Button.TemplateProperty, "BevetelezesBeszallitoHozzaadasSablon");
            ujBeszallitoGomb.SetResourceReference(Button.BackgroundProperty, "BevetelezesBeszallitoHozzaadasHatterEcset");
            AutomationProperties.SetName(ujBeszallitoGomb, "Új beszállító felvétele");
            ujBeszallitoGomb.Click += (_, _) => OldalMegnyitasMunkalapraKitolve(MunkalapAllapot.UjBeszallito());
            Grid.SetColumn(ujBeszallitoGomb, 1);
            forrasSor.Children.Add(ujBeszallitoGomb);
            Grid.SetColumn(forrasSor, 1);
            urlapSor.Children.Add(forrasSor);
            var beerkezesFelirat = LetrehozUrlapFelirat("Áru beérkezése:");
            Grid.SetColumn(beerkezesFelirat, 2);
            urlapSor.Children.Add(beerkezesFelirat);
            var beerkezesValaszto = new DatePicker
            {
                Tag = "Bevetelezes.AruBeerkezese",
                MinHeight = 30,
                SelectedDate = bevetelezesiAdatok.AruBeerkezese,
                Margin = new Thickness(8, 0, 20, 0),
                SelectedDateFormat = DatePickerFormat.Short
            };
            beerkezesValaszto.SelectedDateChanged += (_, _) => frissitFejlecAllapot?.Invoke();
            Grid.SetColumn(beerkezesValaszto, 3);
            urlapSor.Children.Add(beerkezesValaszto);
            var kelteFelirat = LetrehozUrlapFelirat("Számla kelte:");
            Grid.SetColumn(kelteFelirat, 4);
            urlapSor.Children.Add(kelteFelirat);
            var kelteValaszto = new DatePicker
            {
                Tag = "Bevetelezes.SzamlaKelte",
                MinHeight = 30,
                SelectedDate = bevetelezesiAdatok.SzamlaKelte,
                Margin = new Thickness(8, 0, 20, 0),
                SelectedDateFormat = DatePickerFormat.Short
            };
            kelteValaszto.SelectedDateChanged += (_, _) => frissitFejlecAllapot?.Invoke();
            Grid.SetColumn(kelteValaszto, 5);
            urlapSor.Children.Add(kelteValaszto);
            var szamFelirat = LetrehozUrlapFelirat("Számlaszám:");
            Grid.SetColumn(szamFelirat, 6);
            urlapSor.Children.Add(szamFelirat);
            var szamMezo = new TextBox
            {
                Tag = "Bevetelezes.Szamlaszam",
                MinHeight = 30,
                Text = bevetelezesiAdatok.Szamlaszam,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            szamMezo.TextChanged += (_, _) => frissitFejlecAllapot?.Invoke();
            Grid.SetColumn(szamMezo, 7);
            urlapSor.Children.Add(szamMezo);
            var koltsegMezok = LetrehozBevetelezesJarulekosKoltsegMezoket(
                bevetelezesiAdatok,
                () => frissitFejlecAllapot?.Invoke());
            if (lezartJavitas)
            {
                koltsegMezok.Margin = new Thickness(0, 6, 0, 0);
            }
            Grid.SetRow(koltsegMezok, 1);
            Grid.SetColumnSpan(koltsegMezok, 8);
            urlapSor.Children.Add(koltsegMezok);
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(fejlecAllapot, 2);
            Grid.SetColumnSpan(fejlecAllapot, 8);
            urlapSor.Children.Add(fejlecAllapot);
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(folytatasGomb, 3);
            Grid.SetColumnSpan(folytatasGomb, 8);
            urlapSor.Children.Add(folytatasGomb);
            Action frissitSzamlaEllenorzest = null;
            var szamlaMezok = LetrehozBevetelezesSzamlaMezoket(
                bevetelezesiAdatok,
                () =>
                {
                    frissitSzamlaEllenorzest();
                    frissitJavitasGomb();
                    frissitFejlecAllapot();
                },
                out frissitSzamlaEllenorzest,
                out FrameworkElement fadAllapot,
                out var osszegUgyanaz);
            frissitFejlecAllapot = () =>
                FrissitBevetelezesFejlecAllapot(
                    fejlecAllapot,
                    fejlecCelAllapot,
                    forrasValaszto,
                    beerkezesValaszto,
                    kelteValaszto,
                    szamMezo,
                    () => fejlecErvenyes = FrissitBevetelezesMuveletAllapot(
                              bevetelezesiAdatok,
                              fejlecAllapot,
                              folytatasGomb,
                              forrasValaszto,
                              beerkezesValaszto,
                              kelteValaszto,
                              szamMezo,
                              szamlaMezok,
                              frissitSzamlaEllenorzest,
                              fadAllapot,
                              out fejlecTiltasUzenet));
            Grid.SetRow(urlapSor, 1);
            Grid.SetColumnSpan(urlapSor, 3);
            if (!lezartJavitas)
            {
                var fejlecMuvelet = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                tartalom.Children.Remove(munkalapCim);
                munkalapCim.Margin = new Thickness(0, 0, 20, 4);
                fejlecMuvelet.Children.Add(munkalapCim);
                var urlapElemek = new (FrameworkElement, FrameworkElement, double)[]
                {
                    (forrasFelirat, forrasSor, 220d),
                    (beerkezesFelirat, beerkezesValaszto, 135d),
                    (kelteFelirat, kelteValaszto, 135d),
                    (szamFelirat, szamMezo, 180d)
                };
                foreach (var (felirat, kontroli, minSzelesseg) in urlapElemek)
                {
                    urlapSor.Children.Remove(felirat);
                    urlapSor.Children.Remove(kontroli);
                    var blokk = new Grid
                    {
                        Margin = new Thickness(0, 0, 0, 4),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    blokk.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    blokk.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = kontroli is DatePicker || kontroli == forrasSor ? GridLength.Auto : new GridLength(minSzelesseg),
                        MinWidth = minSzelesseg
                    });
                    Grid.SetColumn(felirat, 0);
                    Grid.SetColumn(kontroli, 1);
                    blokk.Children.Add(felirat);
                    blokk.Children.Add(kontroli);
                    fejlecMuvelet.Children.Add(blokk);
                }
                tartalom.Children.Add(fejlecMuvelet);
                urlapSor.Margin = new Thickness(0);
                urlapSor.ColumnDefinitions.Clear();
                Grid.SetColumnSpan(koltsegMezok, 1);
                Grid.SetColumnSpan(fejlecAllapot, 1);
                Grid.SetColumnSpan(folytatasGomb, 1);
            }
            tartalom.Children.Add(urlapSor);
            //az oldal fenti részénél maradunk, és a többit egy külön Grid-be tesszük

            kartya.Child = tartalom;
            Grid.SetRow(kartya, 0);
            gyoker.Children.Add(kartya);

            var tetelTabla = bevetelezesiAdatok.TetelTabla;
            DataGrid tetelRacs;
            FrameworkElement tetelResz;
            if (excelImportAllapot == null)
            {
                tetelRacs = LetrehozBevetelezesTetelRacs(munkalap);
                tetelResz = tetelRacs;
            }
            else
            {
                tetelResz = LetrehozExcelBevetelezesReszt(munkalap, excelImportAllapot, gyoker, out tetelRacs);
            }
            aktivBevetelezesRacs = tetelRacs;
            if (excelImportAllapot == null || !excelImportAllapot.MappingNyitva)
            {
                BeallitBevetelezesSorReszletSzerkesztest(munkalap, tetelRacs);
            }
            if (lezartJavitas && excelImportAllapot == null)
            {
                DataGridAutomatikusOszlopSzelesseg.SetAktiv(tetelRacs, false);
                tetelRacs.ClearValue(FrameworkElement.WidthProperty);
                tetelRacs.HorizontalAlignment = HorizontalAlignment.Stretch;
                tetelRacs.VerticalAlignment = VerticalAlignment.Stretch;
                if (tetelRacs.Columns.Count > 0)
                {
                    tetelRacs.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
            }
            var tetelSzerkesztes = new Grid();
            tetelSzerkesztes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tetelSzerkesztes.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tetelSzerkesztes.Children.Add(tetelResz);
            var bevetelezesOsszesitoSav = excelImportAllapot == null
                ? LetrehozBevetelezesOsszesitest(bevetelezesiAdatok)
                : LetrehozExcelBevetelezesOsszesitest(bevetelezesiAdatok);
            BeallitBevetelezesOsszesitoIgazitast(tetelRacs, (Border)bevetelezesOsszesitoSav);
            BekotBevetelezesSzamitottVegosszegeket(szamlaMezok, (Border)bevetelezesOsszesitoSav);
            var osszesitoSorTarto = new Grid { HorizontalAlignment = lezartJavitas ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
            osszesitoSorTarto.Children.Add(LetrehozBevetelezesEllenorzoAlsoSavot(szamlaMezok, bevetelezesOsszesitoSav, gyoker, osszegUgyanaz, javitasiSav));
            if (!lezartJavitas)
            {
                osszesitoSorTarto.SetBinding(WidthProperty, new System.Windows.Data.Binding(nameof(DataGrid.ActualWidth))
                {
                    Source = tetelRacs
                });
                Grid.SetRow(osszesitoSorTarto, 1);
                tetelSzerkesztes.Children.Add(osszesitoSorTarto);
            }
            Grid.SetRow(tetelSzerkesztes, 2);
            gyoker.Children.Add(tetelSzerkesztes);

            var gombTarto = new JobbFelsoAkadalytKeruloPanel
            {
                JobbFelsoAkadalySzelesseg = 0,
                JobbFelsoAkadalyMagassag = 0,
                FuggolegesElemKoz = 6,
                Margin = lezartJavitas
                    ? new Thickness(0, 8, 16, 0)
                    : new Thickness(0, EladasMuveletGombKoz, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = lezartJavitas ? VerticalAlignment.Center : VerticalAlignment.Top
            };
            tetelHozzaadasa.Click += (_, _) => HozzaadMinimumEgyuttElo(tetelTabla, bevetelezesiAdatok.ExcelBeolvasasForrasa);
            var kijeloltTetelModositasa = LetrehozMuveletGomb("Kijelölt tétel módosítása");
            kijeloltTetelModositasa.Visibility = excelImportAllapot == null || !excelImportAllapot.MappingNyitva
                ? Visibility.Visible
                : Visibility.Collapsed;
            kijeloltTetelModositasa.ToolTip = "A szerkesztő a kijelölt sor alatt nyílik meg.";
            kijeloltTetelModositasa.Click += (_, _) =>
            {
                if (tetelRacs is DataGrid racs && racs.SelectedItem is DataRowView rv)
                {
                    NyitEgyTetelSzerkesztojet(munkalap, racs, rv.Row);
                }
            };
            var kijeloltTetelTorlese = LetrehozMuveletGomb("Kijelölt tétel törlése");
            kijeloltTetelTorlese.Visibility = lezartJavitas || excelImportAllapot != null
                ? Visibility.Collapsed
                : Visibility.Visible;
            SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(kijeloltTetelTorlese, true);
            kijeloltTetelTorlese.Click += (_, _) =>
            {
                if (tetelRacs is DataGrid racs)
                {
                    TorolKijeltTetelt(racs);
                }
            };
            if (excelImportAllapot == null)
            {
                tetelRacs.SelectionChanged += (_, _) => FrissitKijeloltTetelModositasGombAllapotot(
                                                           kijeloltTetelModositasa,
                                                           tetelRacs,
                                                           false);
                FrissitKijeloltTetelModositasGombAllapotot(kijeloltTetelModositasa, tetelRacs, false);
            }
            frissitExcelImportGombAllapot();
            excelImportGomb.Click += async (_, _) => await ImportalExceltMunkalapon(
                                                                 excelImportAllapot,
                                                                 tartalom,
                                                                 tetelHozzaadasa,
                                                                 excelImportGomb,
                                                                 frissitExcelImportGombAllapot);
            var bezar = LetrehozMuveletGomb(excelImportAllapot != null
                ? excelImportAllapot.MappingNyitva ? "Oszlopegyeztetés kész" : "Véglegesít"
                : lezartJavitas ? "Javítás mentése" : "Véglegesít");
            ToolTipService.SetShowOnDisabled(bezar, true);
            bezar.Click += async (_, _) =>
            {
                gyoker.Focus();
                SorSzerkesztoAdorner.SzerkesztestKiserletMentes(bezar);
                if (excelImportAllapot != null)
                {
                    if (excelImportAllapot.MappingNyitva)
                    {
                        if (!excelImportAllapot.TryBefejezMappinget(out string mappingHiba))
                            FelhasznaloiUzenetKerve?.Invoke(mappingHiba, "Excel oszlopegyeztetés", MessageBoxImage.Warning);
                        else
                            RajzolAktivMunkalapot();
                        return;
                    }
                    // Az Excel-sorok átadása a bevételezésbe a MainWindow kezelőjén át (ExcelBevetelezesAtadasaKerve).
                    if (ExcelBevetelezesAtadasaKerve?.Invoke(bevetelezesiAdatok) ?? false)
                        BeveteliMunkalapBezarasa(munkalap);
                    return;
                }
                if (!BevetelezesiKeszenMashovaMutathat(bevetelezesiAdatok))
                {
                    gyoker.Focus();
                    TegyFejlecFolottGorditettHirdetot(kartya, fejlecAllapot,
                        BevetelezesSzamlaKorhelyUzenet(bevetelezesiAdatok, szamMezo.Text, osszegUgyanaz.IsChecked == true)
                        ?? BevetelezesKotelezoUzenet(bevetelezesiAdatok)
                        ?? EllenorizBevetelezesSzamlaOsszeget(bevetelezesiAdatok));
                    return;
                }
                var szamla = ReszletesSzamlaLetrehozasa(bevetelezesiAdatok);
                var mit = lezartJavitas
                    ? SzamlaMuveletLetrehozasa(szamla.ErvenyesitettSzamla, SzamlaMeghajto.PlusMinusN, SzamlaMuveletTipusa.Javitas)
                    : SzamlaMuveletLetrehozasa(szamla.ErvenyesitettSzamla, SzamlaMeghajto.Plusz, SzamlaMuveletTipusa.Rogzites);
                //a task befejeződése után lezárja ezt az oldalt
                var megoldottMunkalap = munkalap;
                OldalMegnyitasMunkalapraUtanFolytatassal(mit, task =>
                {
                    if (task.Status == TaskStatus.RanToCompletion && task.Result)
                    {
                        AdottHelyesitettMunkalapKilepesnekPerzser(megoldottMunkalap);
                    }
                });
            };
            var excelImportElvetes = LetrehozMuveletGomb("Exceles tételek elvetése");
            excelImportElvetes.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            excelImportElvetes.Visibility = excelImportAllapot != null ? Visibility.Visible : Visibility.Collapsed;
            excelImportElvetes.Click += (_, _) =>
            {
                gyoker.Focus();
                SorSzerkesztoAdorner.SzerkesztestKiserletMentes(excelImportElvetes);
                var valasz = MessageBox.Show(Window.GetWindow(gyoker),
                                             "Elveteted a betöltött Excel-tételeket? Az új bevételezés üres marad.",
                                             "Exceles bevételezés elvetése",
                                             MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (valasz == MessageBoxResult.Yes && Window.GetWindow(gyoker) is MunkalapWindow ablak)
                    OldalMegnyitasMunkalapra(MunkalapAllapot.UjBevetelezes(excelImportAllapot.BeszallitoId));
            };
            felretesz.Visibility = lezartJavitas ? Visibility.Collapsed : Visibility.Visible;
            SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(felretesz, true);
            felretesz.Click += (_, _) =>
            {
                gyoker.Focus();
                SorSzerkesztoAdorner.SzerkesztestKiserletMentes(felretesz);
                felretesz.IsEnabled = false;
                var fuggoben = FunGyarto.FuggobenTarolojaElojegyezojeN.Felvesz(munkalap);
                LapValaszok valasz = fuggoben == null ? null : fuggoben.VarjdMegValasz();
                if (valasz == null || valasz.Adat.MIT.MUVELET == MunkalapMuveletTipusa.ELOJEGYEZES_ONLYSHOW)
                {
                    Window.GetWindow(gyoker)?.Close();
                    return;
                }
                Window ablak = Window.GetWindow(gyoker);
                LapFrissitoUtasitasok.UjMunkalap(valasz, ablak);
                Window.GetWindow(gyoker)?.Close();
            };
            var bevetelezesTorlese = LetrehozMuveletGomb(bevetelezesiAdatok.BevetelezesId.HasValue ? "Bevételezés törlése" : "Elvetés");
            bevetelezesTorlese.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            bevetelezesTorlese.Visibility = lezartJavitas ? Visibility.Collapsed : Visibility.Visible;
            bevetelezesTorlese.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
            JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(bevetelezesTorlese, true);
            bevetelezesTorlese.Click += (_, _) =>
            {
                gyoker.Focus();
                SorSzerkesztoAdorner.SzerkesztestKiserletMentes(bevetelezesTorlese);
                var dialogus = new MegbizasMuvelet.VisszateritesDialogus(bevetelezesiAdatok.VisszateresCelTartalma())
                {
                    Owner = Window.GetWindow(gyoker)
                };
                if (dialogus.ShowDialog() == true)
                {
                    var kerdes = new MegerositoKerdesDialogus(
                        AlkalmazasNev.AlkalmazasNeve,
                        "A bevételezés sorai törlődnek, a kiválasztott lap visszakerül lekérdezésre. "
                        + "A visszatérítés végleges, visszavonása saját szabályok szerint működik.",
                        "Kérlek igazold, hogy a visszatérítés végleges!"
                    ) { Owner = Window.GetWindow(gyoker) };
                    if (kerdes.ShowDialog() == true)
                    {
                        MegerositettVisszaterites visszaterites =
                            new MegerositettVisszaterites(dialogus.Tipus, dialogus.Ok, kerdes.Bepipalas);
                        VisszaterEsLepFeleVisszaterites(visszaterites);
                    }
                }
            };
            var bevetelezesErvenytelenites = LetrehozMuveletGomb("Bevételezés érvénytelenítése");
            bevetelezesErvenytelenites.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            bevetelezesErvenytelenites.Visibility = lezartJavitas ? Visibility.Visible : Visibility.Collapsed;
            bevetelezesErvenytelenites.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
            JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(bevetelezesErvenytelenites, true);
            bevetelezesErvenytelenites.Click += async (_, _) =>
            {
                gyoker.Focus();
                SorSzerkesztoAdorner.SzerkesztestKiserletMentes(bevetelezesErvenytelenites);
                if (!BevetelezesiKeszenMashovaMutathat(bevetelezesiAdatok))
                {
                    TegyFejlecFolottGorditettHirdetot(kartya, fejlecAllapot,
                        BevetelezesSzamlaKorhelyUzenet(bevetelezesiAdatok, szamMezo.Text, osszegUgyanaz.IsChecked == true)
                        ?? BevetelezesKotelezoUzenet(bevetelezesiAdatok)
                        ?? EllenorizBevetelezesSzamlaOsszeget(bevetelezesiAdatok));
                    return;
                }
                if (!await SzamlaValtoztathato(
                        bevetelezesiAdatok.LezartSzamlaMutato(),
                        MunkalapModositasMutatasa(munkalap)))
                {
                    return;
                }
                var kerdes = new MegerositoKerdesDialogus(
                    AlkalmazasNev.AlkalmazasNeve,
                    "A javító bevételezés érvényes tételei érvénytelenítésre kerülnek. "
                    + "A nyomtatott dokumentumok tartalma nem módosul, de a szerveren érvénytelenként jelennek meg.",
                    "Igen, érvénytelenítem a bevételezést."
                ) { Owner = Window.GetWindow(gyoker) };
                if (kerdes.ShowDialog() != true)
                {
                    return;
                }
                var szamla = ReszletesSzamlaLetrehozasa(bevetelezesiAdatok);
                var mit = SzamlaMuveletLetrehozasa(
                    szamla.ErvenyesitettSzamla,
                    SzamlaMeghajto.MinuszVagyPlusz,
                    SzamlaMuveletTipusa.Erveytelenites);
                var megoldottMunkalap = munkalap;
                OldalMegnyitasMunkalapraUtanFolytatassal(mit, task =>
                {
                    if (task.Status == TaskStatus.Canceled || (task.IsFaulted && task.Exception?.InnerException is SzamlaOlvasasiHiba))
                    {
                        if (bevetelezesiAdatok.BevetelezesId == null)
                        {
                            AdottHelyesitettMunkalapKilepesnekPerzser(megoldottMunkalap);
                        }

                        return;
                    }
                    if (task.Status == TaskStatus.RanToCompletion && task.Result == MunkalapTermekKuldemenyValaszEredmeny.Sikeres)
                    {
                        AdottHelyesitettMunkalapKilepesnekPerzser(megoldottMunkalap);
                    }
                });
            };
            Button visszateresGomb = null;
            var visszateresiCel = munkalap.VisszateresiCel;
            if (!lezartJavitas && visszateresiCel != null)
            {
                visszateresGomb = LetrehozMuveletGomb(visszateresiCel.GombFelirat);
                SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(visszateresGomb, true);
                visszateresGomb.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
                JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(visszateresGomb, true);
                visszateresGomb.Click += (_, _) =>
                {
                    gyoker.Focus();
                    SorSzerkesztoAdorner.SzerkesztestKiserletMentes(visszateresGomb);
                    if (!BevetelezesiKeszenMashovaMutathat(bevetelezesiAdatok))
                    {
                        TegyFejlecFolottGorditettHirdetot(kartya, fejlecAllapot,
                            BevetelezesSzamlaKorhelyUzenet(bevetelezesiAdatok, szamMezo.Text, osszegUgyanaz.IsChecked == true)
                            ?? BevetelezesKotelezoUzenet(bevetelezesiAdatok)
                            ?? EllenorizBevetelezesSzamlaOsszeget(bevetelezesiAdatok));
                        return;
                    }
                    var mit = lezartJavitas
                        ? SzamlaMuveletLetrehozasa(bevetelezesiAdatok.ErvenyesitettSzamla, SzamlaMeghajto.MinuszOsszesenN, SzamlaMuveletTipusa.Javitas)
                        : SzamlaMuveletLetrehozasa(bevetelezesiAdatok.ErvenyesitettSzamla, SzamlaMeghajto.MinuszOsszesen, SzamlaMuveletTipusa.Rogzites);
                    var megoldottMunkalap = munkalap;
                    OldalMegnyitasMunkalapraUtanFolytatassal(mit, task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion && task.Result)
                        {
                            AdottHelyesitettMunkalapKilepesnekPerzser(megoldottMunkalap);
                        }
                    });
                };
            }
            tetelHozzaadasa.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            kijeloltTetelModositasa.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            kijeloltTetelTorlese.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            gombTarto.Children.Add(tetelHozzaadasa);
            gombTarto.Children.Add(kijeloltTetelModositasa);
            gombTarto.Children.Add(kijeloltTetelTorlese);
            gombTarto.Children.Add(excelImportGomb);
            gombTarto.Children.Add(excelImportElvetes);
            Button valtozasokElvetese = null;
            if (lezartJavitas)
            {
                valtozasokElvetese = LetrehozMuveletGomb("Változások elvetése");
                SorSzerkesztoAdorner.SetSzerkesztestElvetoKattintas(valtozasokElvetese, true);
                valtozasokElvetese.Click += (_, _) =>
                {
                    gyoker.Focus();
                    TietAdottModosithatatlanBevetelezesTxNdsLapValtoztatasaiN(bevetelezesiAdatok.BevetelezesId!.Value);
                    Window.GetWindow(gyoker)?.Close();
                };
                HozzaadJavitasiAlsoGombot(javitasiSav, bezar);
                HozzaadJavitasiAlsoGombot(javitasiSav, valtozasokElvetese);
                HozzaadJavitasiAlsoGombot(javitasiSav, bevetelezesErvenytelenites);
            }
            else
            {
                gombTarto.Children.Add(bezar);
                gombTarto.Children.Add(felretesz);
                if (excelImportAllapot != null)
                {
                    var mentesAllapot = new TextBlock
                    {
                        Tag = "ExcelAutomatikusMentesAllapot",
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480,
                        Margin = new Thickness(EladasMuveletGombKoz, 0, EladasMuveletGombKoz, 0)
                    };
                    void FrissitMentesAllapot(object _, EventArgs __) =>
                        FrissitExcelBevetelezesAutomatikusMentesAllapotot(mentesAllapot, excelImportAllapot);
                    FrissitMentesAllapot(null, EventArgs.Empty);
                    mentesAllapot.Loaded += (_, _) => excelImportAllapot.MentesVerziojaValtozott += FrissitMentesAllapot;
                    mentesAllapot.Unloaded += (_, _) => excelImportAllapot.MentesVerziojaValtozott -= FrissitMentesAllapot;
                    gombTarto.Children.Add(mentesAllapot);
                }
                gombTarto.Children.Add(bevetelezesTorlese);
                gombTarto.Children.Add(bevetelezesErvenytelenites);
                if (visszateresGomb != null)
                {
                    gombTarto.Children.Add(visszateresGomb);
                }
            }
            Action frissitMuveletGombAllapot = () => FrissitBevetelezesMuveletGombAllapotot(
                                                                                  bezar, bevetelezesTorlese, munkalap, bevetelezesiAdatok,
                                                                                  forrasValaszto, beerkezesValaszto, kelteValaszto, szamMezo,
                                                                                  szamlaMezok, frissitSzamlaEllenorzest, fadAllapot,
                                                                                  visszateresGomb, visszateresiCel);
            frissitJavitasGomb = () =>
            {
                if (!lezartJavitas || bevetelezesiAdatok.BevetelezesId == null || bevetelezesiAdatok.LezartSzamlaMutato() == null)
                {
                    return;
                }
                var tetelValtottak = EldontottTetelekValtoztak(bevetelezesiAdatok);
                var valt = bevetelezesiAdatok.JarulekosKoltsegValtozottA();
                var allapot = JavitasGombAllapota(
                    fejlecErvenyes,
                    fejlecTiltasUzenet,
                    true,
                    tetelValtottak,
                    valt);
                bezar.IsEnabled = allapot.Engedelyezett;
                bezar.ToolTip = allapot.Uzenet;
            };
            frissitVegosszegAllapot = () =>
            {
                osszesitoSorTarto.Visibility = Visibility.Visible;
                Grid.SetRow(osszesitoSorTarto, lezartJavitas ? 0 : 1);
                koltsegMezok.Visibility = Visibility.Visible;
                if (lezartJavitas)
                {
                    FrissitLezartJavitasMerethet(
                        munkalap,
                        tetelRacs,
                        fejlecAllapot,
                        szamlaMezok,
                        bevetelezesOsszesitoSav,
                        bevetelezesOsszesitoCimke,
                        frissitVegosszegAllapot);
                    return;
                }
                tartalom.Measure(new Size(munkalap.SzerkesztoSzélessége, double.PositiveInfinity));
                var foglaltMagassag = MunkalapKepernyoMarging.Top + MunkalapKepernyoMarging.Bottom
                    + 2 * MunkalapKartyaBelsoMarging.Top + MunkalapKartyaBelsoMarging.Bottom
                    + tartalom.DesiredSize.Height
                    + MunkalapUrlapKomponensMarging
                    + MunkalapEladasFentiMarging
                    + MunkalapBelsoReszArany * 2 * EladasMuveletGombMagassag;
                munkalap.KepernyoMagassag = Math.Clamp(
                    foglaltMagassag,
                    munkalap.KepernyoMagassag,
                    SystemParameters.WorkArea.Height);
            };
            frissitBevetelezesJavitasGomb = frissitJavitasGomb;
            DataRowChangeEventHandler tetelValtozas = (_, _) =>
            {
                FrissitGepiSzamlaEllenorzest();
                frissitJavitasGomb();
            };
            tetelTabla.RowChanged += tetelValtozas;
            tetelTabla.RowDeleted += tetelValtozas;
            var fadTorzs = excelImportAllapot?.Adatbazis?.Tables["leltar"] ?? termekTabla;
            DataRowChangeEventHandler torzsValtozas = (_, _) =>
            {
                FrissitGepiSzamlaEllenorzest();
                frissitJavitasGomb();
            };
            if (fadTorzs != null) fadTorzs.RowChanged += torzsValtozas;
            EventHandler vegosszegValtozas = (_, _) => frissitVegosszegAllapot();
            EventHandler koltsegValtozas = (_, _) => frissitJavitasGomb();
            bevetelezesiAdatok.SzamlaVegosszegekValtoztak += vegosszegValtozas;
            bevetelezesiAdatok.JarulekosKoltsegekValtoztak += koltsegValtozas;
            var fadFigyeltSorok = new HashSet<ExcelBevetelezesSorModel>();
            PropertyChangedEventHandler excelFadValtozas = (_, _) => frissitVegosszegAllapot();
            Action szinkronizalFadFigyelest = () =>
            {
                foreach (var sor in fadFigyeltSorok.ToList())
                {
                    sor.PropertyChanged -= excelFadValtozas;
                }
                fadFigyeltSorok.Clear();
                if (excelImportAllapot == null)
                {
                    return;
                }
                foreach (var sor in excelImportAllapot.Sorok)
                {
                    fadFigyeltSorok.Add(sor);
                    sor.PropertyChanged += excelFadValtozas;
                }
            };
            NotifyCollectionChangedEventHandler excelSorokValtozas = (_, _) =>
            {
                szinkronizalFadFigyelest();
                frissitVegosszegAllapot();
            };
            if (excelImportAllapot != null)
            {
                szinkronizalFadFigyelest();
                excelImportAllapot.Sorok.CollectionChanged += excelSorokValtozas;
                excelImportAllapot.AzonositasBefejezodott += vegosszegValtozas;
            }
            gombTarto.Unloaded += (_, _) =>
            {
                tetelTabla.RowChanged -= tetelValtozas;
                tetelTabla.RowDeleted -= tetelValtozas;
                if (fadTorzs != null) fadTorzs.RowChanged -= torzsValtozas;
                bevetelezesiAdatok.SzamlaVegosszegekValtoztak -= vegosszegValtozas;
                bevetelezesiAdatok.JarulekosKoltsegekValtoztak -= koltsegValtozas;
                foreach (var sor in fadFigyeltSorok.ToList()) sor.PropertyChanged -= excelFadValtozas;
                if (excelImportAllapot != null)
                {
                    excelImportAllapot.Sorok.CollectionChanged -= excelSorokValtozas;
                    excelImportAllapot.AzonositasBefejezodott -= vegosszegValtozas;
                }
            };
            frissitMuveletGombAllapot();
            if (lezartJavitas)
            {
                var lezartJavitasTartalom = new Grid();
                lezartJavitasTartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                lezartJavitasTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                lezartJavitasTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(gombTarto, 1);
                Grid.SetRow(osszesitoSorTarto, 0);
                lezartJavitasTartalom.Children.Add(gombTarto);
                lezartJavitasTartalom.Children.Add(osszesitoSorTarto);
                Grid.SetRow(lezartJavitasTartalom, 1);
                tetelSzerkesztes.Children.Add(lezartJavitasTartalom);
            }
            else
            {
                Grid.SetRow(gombTarto, 3);
                gyoker.Children.Add(gombTarto);
            }
            frissitFejlecAllapot();
            return gyoker;
        }
    }
}
