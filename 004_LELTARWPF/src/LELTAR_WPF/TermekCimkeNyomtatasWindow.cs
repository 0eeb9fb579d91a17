/*
 * WPF window for editing one product's label texts directly over a rendered preview of the chosen
 * template, then saving them or saving and printing. The constructor loads the template through
 * the controller and the product's stored label entry, and builds editable text boxes for the name
 * and free-text fields. Every edit calls Frissit, which re-renders through the controller,
 * repositions boxes for banded layouts, overlays the empty-field marking and rescales the preview.
 * The printer profile and driver area are queried asynchronously on Loaded and again before each
 * print; printing stays disabled until they are known. The folyamatban and lezarva flags are
 * shared across these async paths to block re-entry and late updates after closing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LELTAR_WPF
{
    internal sealed class TermekCimkeNyomtatasWindow : Window
    {
        /// <summary>
        /// Product row; its "nev" and "me" columns are read directly, and it is the source the
        /// stored label entries are loaded from.
        /// </summary>
        private readonly DataRow termek;
        /// <summary>
        /// Invoked on every Frissit; when null, no current price is passed to the label data.
        /// </summary>
        private readonly Func<decimal?> aktualisArLekerdezes;
        private readonly Guid sablonId;
        private readonly Action<IReadOnlyList<TermekCimke>> mentes;
        private readonly CimkeSablonSzerkesztoVezerlo vezerlo;
        private readonly Func<CimkeNyomtatoProfil> profilLekerdezes;
        /// <summary>
        /// The default runs the platform query on the thread pool so the UI thread is not blocked
        /// while the driver answers.
        /// </summary>
        private readonly Func<CimkeNyomtatoProfil, CimkeMeret, Task<CimkeDriverTerulet>> driverLekerdezes;
        /// <summary>
        /// Filled only for banded layouts; the positions of these boxes are overwritten from the
        /// render result on each Frissit.
        /// </summary>
        private readonly Dictionary<CimkeSzovegObjektum, TextBox> savosMezok = new();
        private readonly TextBlock arHiba = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock hiba = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private readonly Canvas mezok = new();
        private readonly Canvas cimkeKep = new()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Transparent overlay drawn above the bitmap that marks free-text fields left blank.
        /// </summary>
        private readonly Image jeloles = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
        private readonly Grid kepHely = new() { MinHeight = 100, Margin = new Thickness(0, 12, 0, 12) };
        private readonly Image kep = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock kepHelyHiba = new() { Text = "Az előnézethez nagyobb ablak szükséges.", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        /// <summary>
        /// True while a print is running; guards Nyomtatas_Click against re-entry and keeps the
        /// print button disabled.
        /// </summary>
        private bool folyamatban;
        /// <summary>
        /// Set on Closed so a driver query finishing after the window closes does not touch the
        /// controller or UI.
        /// </summary>
        private bool lezarva;
        /// <summary>
        /// Set together with aktivDriver only after a successful driver query, so a non-null
        /// aktivDriver implies a non-null aktivProfil.
        /// </summary>
        private CimkeNyomtatoProfil aktivProfil;
        private CimkeDriverTerulet aktivDriver;
        /// <summary>
        /// Null means the label uses the product's own name; a value is a per-label override.
        /// </summary>
        private string cimkeNev;
        /// <summary>
        /// Null means the price block's own format from the template applies.
        /// </summary>
        private CimkeArFormatum? arFormatum;
        /// <summary>
        /// Set while name boxes are being synchronised so their TextChanged handlers do not
        /// cascade.
        /// </summary>
        private bool nevFrissites;

        /// <summary>
        /// Keyed by the text object's KotetlenAzonosito; keys must be unique, which the constructor
        /// enforces.
        /// </summary>
        internal Dictionary<Guid, TextBox> SzovegMezok { get; } = new();
        /// <summary>
        /// All boxes bound to the product name; editing one copies the text into the others.
        /// </summary>
        internal List<TextBox> NevMezok { get; } = [];
        internal Button MentesGomb { get; } = new() { Content = "Mentés", Margin = new Thickness(6) };
        internal Button NyomtatasGomb { get; } = new() { Content = "Mentés és nyomtatás", Margin = new Thickness(6) };
        internal Button ArFormatumGomb { get; } = new() { Margin = new Thickness(8, 0, 0, 0) };

        /// <summary>
        /// Throws if the product has no stored entry for sablonId, or more than one, or if the
        /// template's free-text ids repeat.
        /// </summary>
        internal TermekCimkeNyomtatasWindow(
            DataRow termek,
            Guid sablonId,
            Action<IReadOnlyList<TermekCimke>> mentes,
            ICimkeSablonTarolo tarolo = null,
            ICimkeRaszterRenderelo renderelo = null,
            ICimkeNyomtatoKimenet nyomtato = null,
            Func<CimkeNyomtatoProfil> profilLekerdezes = null,
            Func<CimkeNyomtatoProfil, CimkeMeret, Task<CimkeDriverTerulet>> driverLekerdezes = null,
            Func<decimal?> aktualisArLekerdezes = null)
        {
            this.termek = termek;
            this.aktualisArLekerdezes = aktualisArLekerdezes;
            this.sablonId = sablonId;
            this.mentes = mentes;
            this.profilLekerdezes = profilLekerdezes ?? (() => CimkeNyomtatoProfilKezelo.AktivProfil(NyomtatoBeallitasTarolo.Betolt()));
            this.driverLekerdezes = driverLekerdezes ?? ((profil, meret) => Task.Run(() => CimkeNyomtatoPlatform.LekerdezTerulet(profil, meret)));
            vezerlo = new(tarolo ?? new CimkeSablonTarolo(), renderelo ?? new AlapCimkeRaszterRenderelo(), nyomtato ?? new CimkeNyomtatoKezelo());
            // Betolt must precede KivalasztSablon; every later use of KivalasztottSablon depends
            // on this order.
            vezerlo.Betolt();
            vezerlo.KivalasztSablont(sablonId);
            var termekCimke = TermekCimkeKezelo.Betolt(termek).Single(c => c.SablonAzonosito == sablonId);
            cimkeNev = termekCimke.Nev;
            arFormatum = termekCimke.ArFormatum;
            // Resolved from Resources after the merged dictionary below is added, so the style
            // lookup further down can find it.
            var nevSource = $"CimkeKepenBevitelStilus";
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/{(typeof(TermekCimkeNyomtatasWindow).Assembly.GetName().Name)};component/Resources/CimkeSzerkesztesStilusok.xaml") });
            Title = "Termék címkéjének nyomtatása";
            Width = 850;
            Height = 650;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DockPanel root = new() { Margin = new Thickness(18) };
            Content = root;

            StackPanel fejlec = new();
            fejlec.Children.Add(new TextBlock
            {
                Text = Convert.ToString(termek["nev"]),
                TextWrapping = TextWrapping.Wrap
            });
            fejlec.Children.Add(new TextBlock
            {
                Text = vezerlo.KivalasztottSablon.Nev,
                TextWrapping = TextWrapping.Wrap
            });
            // Only the first visible price block counts; without one, the price format row is not
            // created at all.
            var arBlokk = vezerlo.KivalasztottSablon.Objektumok.OfType<CimkeArBlokkObjektum>().FirstOrDefault(ar => ar.Lathato);
            if (arBlokk != null)
            {
                WrapPanel arSor = new() { Margin = new Thickness(0, 10, 0, 0) };
                arSor.Children.Add(new TextBlock { Text = "Ár felirata:", VerticalAlignment = VerticalAlignment.Center });
                arSor.Children.Add(ArFormatumGomb);
                arHiba.SetResourceReference(StyleProperty, "CimkeHibaSzovegStilus");
                arSor.Children.Add(arHiba);
                fejlec.Children.Add(arSor);
                ArFormatumGomb.Click += (_, _) =>
                {
                    // Toggles the effective format and stores it explicitly, e.g. null with a
                    // block format of Egysegar becomes OsszegesAr, and the next click gives
                    // Egysegar.
                    arFormatum = (arFormatum ?? arBlokk.ArFormatum) == CimkeArFormatum.Egysegar ? CimkeArFormatum.OsszegesAr : CimkeArFormatum.Egysegar;
                    Frissit();
                };
            }
            DockPanel.SetDock(fejlec, Dock.Top);
            root.Children.Add(fejlec);

            StackPanel lablec = new();
            hiba.SetResourceReference(StyleProperty, "CimkeHibaSzovegStilus");
            Border hibaKeret = new()
            {
                Child = hiba,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 600
            };
            hibaKeret.SetResourceReference(StyleProperty, "CimkeHibaKeretStilus");
            // Binds the frame's visibility to the message's, so the frame appears and hides
            // together with the error text.
            hibaKeret.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = hiba });
            lablec.Children.Add(hibaKeret);
            StackPanel gombok = new() { Orientation = Orientation.Horizontal };
            gombok.HorizontalAlignment = HorizontalAlignment.Right;
            gombok.Children.Add(MentesGomb);
            gombok.Children.Add(NyomtatasGomb);
            // IsCancel lets Esc close the window as well as the click.
            Button bezaras = new() { Content = "Bezárás", Margin = new Thickness(6), IsCancel = true };
            bezaras.Click += (_, _) => Close();
            gombok.Children.Add(bezaras);
            lablec.Children.Add(gombok);
            DockPanel.SetDock(lablec, Dock.Bottom);
            root.Children.Add(lablec);

            // Child order sets z-order: bitmap at the bottom, marking above it, and the text boxes
            // added in the loop on top.
            mezok.Children.Add(kep);
            mezok.Children.Add(jeloles);
            // Only visible text objects whose source is the product name or free text get an
            // editable box; others appear only in the bitmap.
            foreach (var szoveg in vezerlo.KivalasztottSablon.Objektumok.OfType<CimkeSzovegObjektum>().Where(s => s.Lathato && s.Adatforras is CimkeAdatforras.TermekNev or CimkeAdatforras.Kotetlen))
            {
                var kotetlen = szoveg.Adatforras == CimkeAdatforras.Kotetlen;
                if (kotetlen && SzovegMezok.ContainsKey(szoveg.KotetlenAzonosito)) throw new InvalidOperationException("A sablon kötetlen mezőinek azonosítói nem egyediek.");
                var mezo = new TextBox
                {
                    Text = kotetlen ? termekCimke.KotetlenSzovegek.GetValueOrDefault(szoveg.KotetlenAzonosito) ?? "" : cimkeNev ?? Convert.ToString(termek["nev"]),
                    Width = szoveg.Width,
                    Height = szoveg.Height,
                    CaretIndex = 0,
                    FontFamily = new FontFamily(szoveg.FontFamily),
                    FontSize = Math.Max(1, Math.Min(szoveg.Height, (double)szoveg.FontSizePt * vezerlo.KivalasztottSablon.ReferenciaRaszterOsztalyDpi / 72d)),
                    ToolTip = kotetlen ? "Kötetlen szöveg szerkesztése" : "Címkén szereplő név szerkesztése"
                };
                mezo.Style = (Style)Resources[nevSource];
                Canvas.SetLeft(mezo, szoveg.X);
                Canvas.SetTop(mezo, szoveg.Y);
                if (vezerlo.KivalasztottSablon.Elrendezes == CimkeElrendezes.Savos) savosMezok.Add(szoveg, mezo);
                if (kotetlen)
                {
                    SzovegMezok.Add(szoveg.KotetlenAzonosito, mezo);
                }
                else
                {
                    NevMezok.Add(mezo);
                    mezo.TextChanged += (_, _) =>
                    {
                        if (nevFrissites) return;
                        // Typing the product name back in clears the override to null rather than
                        // storing a duplicate.
                        cimkeNev = mezo.Text == Convert.ToString(termek["nev"]) ? null : mezo.Text;
                        nevFrissites = true;
                        // The try/finally resets the guard even if a copy throws, otherwise name
                        // sync would stop for good.
                        try
                        {
                            foreach (var masikMezo in NevMezok.Where(m => !ReferenceEquals(m, mezo)))
                            {
                                masikMezo.Text = mezo.Text;
                            }
                        }
                        finally
                        {
                            nevFrissites = false;
                        }
                        // Re-render runs once, for the edited box only, because the copies return
                        // early on the guard.
                        Frissit();
                    };
                }
                // On load the caret and scroll go to the start so long texts show their beginning.
                mezo.Loaded += (_, _) =>
                {
                    mezo.CaretIndex = 0;
                    mezo.ScrollToHome();
                };
                mezok.Children.Add(mezo);
            }
            // Nearest-neighbour scaling keeps raster pixels sharp when the preview is enlarged.
            RenderOptions.SetBitmapScalingMode(kep, BitmapScalingMode.NearestNeighbor);
            cimkeKep.Children.Add(mezok);
            kepHely.Children.Add(cimkeKep);
            kepHely.Children.Add(kepHelyHiba);
            root.Children.Add(kepHely);

            // Handlers are attached after the loop so every free-text edit re-renders the preview.
            foreach (var mezo in SzovegMezok.Values)
            {
                mezo.TextChanged += (_, _) => Frissit();
            }
            kepHely.SizeChanged += (_, _) => FrissitKepMeretet();
            MentesGomb.Click += (_, _) => Muvelet(Ment);
            NyomtatasGomb.Click += Nyomtatas_Click;
            // Driver errors at load are shown in the error area instead of escaping the async
            // handler.
            Loaded += async (_, _) =>
            {
                try { await FrissitDriverTeruletet(); }
                catch (Exception ex) { HibatMutat(ex.Message); }
            };
            Closed += (_, _) => lezarva = true;
            // The first render happens before the driver is known, so printing starts disabled.
            Frissit();
        }

        /// <summary>
        /// A null box text is mapped to an empty string.
        /// </summary>
        private Dictionary<Guid, string> Ertekek() => SzovegMezok.ToDictionary(p => p.Key, p => p.Value.Text ?? "");

        /// <summary>
        /// Re-renders from the current texts, name and format, then refreshes the button captions,
        /// field positions, marking, scale, print availability and error messages.
        /// </summary>
        private void Frissit()
        {
            var ertekek = Ertekek();
            vezerlo.FrissitElonezetet(CimkeTermekAdatok.DataRowBol(termek, ertekek, cimkeNev, arFormatum, aktualisArLekerdezes?.Invoke()));
            var arBlokk = vezerlo.KivalasztottSablon.Objektumok.OfType<CimkeArBlokkObjektum>().FirstOrDefault(ar => ar.Lathato);
            // Shows "Ft/" plus the unit column when the effective format is Egysegar, otherwise
            // just "Ft".
            ArFormatumGomb.Content = (arFormatum ?? arBlokk?.ArFormatum) == CimkeArFormatum.Egysegar ? "Ft/" + termek["me"] : "Ft";
            ArFormatumGomb.ToolTip = "Váltás Ft és Ft/mértékegység között";
            kep.Source = vezerlo.AktualisRenderEredmeny?.Kep.BitmapSource;
            // Banded objects with no matching rendered text object keep their previous box
            // position.
            foreach (var (objektum, mezo) in savosMezok)
                if (vezerlo.SavosObjektum(objektum) is CimkeRenderSzovegObjektum savosSzoveg)
                {
                    Canvas.SetLeft(mezo, savosSzoveg.X);
                    Canvas.SetTop(mezo, savosSzoveg.Y);
                    mezo.Width = savosSzoveg.Width;
                    mezo.Height = savosSzoveg.Height;
                    mezo.FontSize = Math.Max(1, Math.Min(savosSzoveg.Height, savosSzoveg.FontPixelMagassag));
                }
            var jelolesTerv = vezerlo.AktualisRenderTerv;
            // Marks only the free-text ids whose values are empty or whitespace.
            jeloles.Source = jelolesTerv is null ? null : CimkeKotetlenMezoJeloles.Keszit(jelolesTerv, ertekek.Where(p => string.IsNullOrWhiteSpace(p.Value)).Select(p => p.Key).ToHashSet());
            FrissitKepMeretet();
            NyomtatasGomb.IsEnabled = !folyamatban && aktivProfil is not null && vezerlo.Nyomtathato;
            var hibak = vezerlo.ValidaciosHibak.ToList();
            // Price block errors go beside the price button; the generic overflow message is
            // reworded for the price.
            var arHibak = vezerlo.AktualisRenderEredmeny?.Hibak.Where(h => h.Objektum is CimkeRenderArBlokkObjektum).ToList();
            arHiba.Visibility = arHibak?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            arHiba.Text = arHibak?.Count > 0 ? string.Join(Environment.NewLine, arHibak.Select(h => h.Uzenet == "A szöveg nem fér el a címkén." ? "Az ár nem fér el a címkén." : h.Uzenet).Distinct()) : "";
            // List.Remove drops one matching message per price error, so they are not repeated in
            // the general error area.
            if (arHibak is not null) foreach (var arHiba in arHibak) hibak.Remove(arHiba.Uzenet);
            if (hibak.Count > 0) HibatMutat(string.Join(Environment.NewLine, hibak));
            else hiba.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fits the preview into kepHely using an integer zoom factor. Outline and placement
        /// default to the canonical raster with the bitmap at the safe rectangle's origin; once a
        /// driver is known they follow the print placement, and an InvalidOperationException keeps
        /// the defaults.
        /// </summary>
        private void FrissitKepMeretet()
        {
            var eredmeny = vezerlo.AktualisRenderEredmeny?.Kep;
            if (eredmeny is null)
                return;
            var raszter = vezerlo.KivalasztottSablon.KanonikusRaszter;
            var kontur = new Size(raszter.TeljesSzelessegPont, raszter.TeljesMagassagPont);
            var elhelyezes = new Rect(raszter.BiztonsagosTeglalap.X, raszter.BiztonsagosTeglalap.Y, eredmeny.Width, eredmeny.Height);
            if (aktivDriver is not null)
            {
                try
                {
                    var terv = CimkeSablonSzarmaztato.Szarmaztat(vezerlo.KivalasztottSablon, aktivProfil.RaszterOsztalyDpi, false);
                    elhelyezes = CimkeElonezetElhelyezes.NyomtatasSzerint(raszter, aktivProfil, aktivDriver, terv.Szelesseg, terv.Magassag);
                    kontur = CimkeElonezetElhelyezes.KonturMeret(raszter, aktivProfil, aktivDriver, elhelyezes);
                }
                catch (InvalidOperationException) { }
            }
            // E.g. an area of 600×400 and an outline of 200×100 gives min(3, 4) = 3; below 1 the
            // label is hidden and the size message shown.
            var nagyitas = Math.Min(kepHely.ActualWidth / kontur.Width, kepHely.ActualHeight / kontur.Height);
            cimkeKep.Visibility = nagyitas < 1 ? Visibility.Collapsed : Visibility.Visible;
            kepHelyHiba.Visibility = nagyitas < 1 ? Visibility.Visible : Visibility.Collapsed;
            // Floors to an integer between 1 and 8, e.g. 3.7 becomes 3, so nearest-neighbour
            // pixels stay uniform.
            var mentesNagyitas = Math.Clamp((int)Math.Floor(nagyitas), 1, 8);
            cimkeKep.Width = kontur.Width * mentesNagyitas;
            cimkeKep.Height = kontur.Height * mentesNagyitas;
            // Rounds the corners by 2 mm converted to pixels, e.g. 2·300/25.4 ≈ 23.6 px at 300
            // dpi, times the zoom.
            CimkeElonezetAlak.Kerekit(cimkeKep, (double)(2m * (decimal)raszter.RaszterOsztalyDpi / 25.4m) * mentesNagyitas);
            // The inner canvas keeps the bitmap's pixel size, and the transform below scales it
            // onto the placement rectangle.
            kep.Width = jeloles.Width = mezok.Width = eredmeny.Width;
            kep.Height = jeloles.Height = mezok.Height = eredmeny.Height;
            mezok.RenderTransform = new ScaleTransform(elhelyezes.Width * mentesNagyitas / eredmeny.Width, elhelyezes.Height * mentesNagyitas / eredmeny.Height);
            Canvas.SetLeft(mezok, elhelyezes.X * mentesNagyitas);
            Canvas.SetTop(mezok, elhelyezes.Y * mentesNagyitas);
        }

        /// <summary>
        /// Throws if there is no profile or it is inactive. After the await, a closed window
        /// discards the result; otherwise the controller is updated before the fields and the
        /// preview is re-rendered.
        /// </summary>
        private async Task FrissitDriverTeruletet()
        {
            var profil = profilLekerdezes();
            if (profil?.Aktiv != true)
                throw new InvalidOperationException("Nincs aktív címkenyomtató-profil.");
            var driver = await driverLekerdezes(profil, vezerlo.KivalasztottSablon.CimkeMeret);
            if (lezarva)
                return;
            vezerlo.FrissitNyomtatoTeruletet(profil, driver);
            aktivProfil = profil;
            aktivDriver = driver;
            Frissit();
        }

        /// <summary>
        /// Reloads the entries from the row, updates the one for this template and passes the whole
        /// list to the save callback. Free-text keys absent from the form are left as stored.
        /// </summary>
        private void Ment()
        {
            var termekCimkek = TermekCimkeKezelo.Betolt(termek);
            var termekCimke = termekCimkek.Single(c => c.SablonAzonosito == sablonId);
            foreach (var szoveg in Ertekek())
                termekCimke.KotetlenSzovegek[szoveg.Key] = szoveg.Value;
            termekCimke.Nev = cimkeNev;
            termekCimke.ArFormatum = arFormatum;
            mentes(termekCimkek);
        }

        /// <summary>
        /// Disables input, re-queries the driver, checks printability, saves, then prints. Saving
        /// comes before printing, so the texts are kept even if printing fails. All errors go to
        /// the error area, and finally re-enables input even after the early return on close.
        /// </summary>
        private async void Nyomtatas_Click(object sender, RoutedEventArgs e)
        {
            if (folyamatban)
                return;
            folyamatban = true;
            mezok.IsEnabled = ArFormatumGomb.IsEnabled = MentesGomb.IsEnabled = NyomtatasGomb.IsEnabled = false;
            try
            {
                await FrissitDriverTeruletet();
                if (lezarva)
                    return;
                if (!vezerlo.Nyomtathato)
                    throw new InvalidOperationException("A címke hibái miatt nem nyomtatható.");
                Ment();
                vezerlo.Nyomtat(aktivProfil);
                hiba.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                HibatMutat(ex.Message);
            }
            finally
            {
                folyamatban = false;
                mezok.IsEnabled = ArFormatumGomb.IsEnabled = MentesGomb.IsEnabled = true;
                // Re-evaluated here because Frissit did not run after the buttons were disabled.
                NyomtatasGomb.IsEnabled = aktivProfil is not null && vezerlo.Nyomtathato;
            }
        }

        /// <summary>
        /// Runs the action and clears the error area only if it succeeded; on an exception its
        /// message is shown.
        /// </summary>
        private void Muvelet(Action muvelet)
        {
            try
            {
                muvelet();
                hiba.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                HibatMutat(ex.Message);
            }
        }

        /// <summary>
        /// Replaces any previous message rather than appending to it.
        /// </summary>
        private void HibatMutat(string uzenet)
        {
            hiba.Text = uzenet;
            hiba.Visibility = Visibility.Visible;
        }
    }
}
