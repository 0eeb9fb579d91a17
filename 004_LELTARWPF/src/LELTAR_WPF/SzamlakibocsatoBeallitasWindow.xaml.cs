/*
 * Editing window for the invoice issuer's company details. Without a shared connection it reads
 * and writes through SzamlakibocsatoBeallitasTarolo. With a connection it loads editable data from
 * that connection, handles the first save that fixes the tax-number prefix, and offers to
 * reconcile the local data with the shared profile. BetoltMezoket fills the fields, and
 * BevittAdatok reads them back while carrying over the loaded identifier and revision. After a
 * reconciliation the fields are reloaded, and HelyiAdatAtveve records whether data was taken over.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class SzamlakibocsatoBeallitasWindow : Window
    {
        /// <summary>
        /// Null means the tarolo's JSON path is used, and the reconciliation button is hidden.
        /// </summary>
        private readonly LeltarKozosCegKapcsolat? kapcsolat;
        /// <summary>
        /// The most recently loaded data; saving keeps its identifier and revision, and
        /// reconciliation compares the current edits against it.
        /// </summary>
        private SzamlakibocsatoBeallitasok szerkesztett = null!;
        /// <summary>
        /// Set only for a locked company; the tax-number box then holds just the part after this
        /// prefix.
        /// </summary>
        private string? adoszamTorzs;
        /// <summary>
        /// Once any reconciliation reports a takeover this stays true, even if later
        /// reconciliations do not.
        /// </summary>
        private bool helyiAdatAtveve;

        internal SzamlakibocsatoBeallitasWindow()
            : this(SzamlakibocsatoBeallitasTarolo.KozosKapcsolat)
        {
        }

        internal SzamlakibocsatoBeallitasWindow(LeltarKozosCegKapcsolat? kapcsolat)
        {
            this.kapcsolat = kapcsolat;
            InitializeComponent();
            // Falls back to the tarolo's Betolt when there is no connection or when the connection
            // returns null.
            BetoltMezoket(kapcsolat?.BetoltSzerkesztesre()
                ?? SzamlakibocsatoBeallitasTarolo.Betolt());

            egyeztetesGomb.Visibility = kapcsolat is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The button is visible with any connection but usable only once the company is
            // locked; an unlocked company is first fixed by saving.
            egyeztetesGomb.IsEnabled = kapcsolat?.Zarolt == true;
            cegAllapotText.Text = kapcsolat?.Zarolt == true
                ? "Az adótörzsszám rögzített. A cég többi adata a LELTÁR-adatbázisban szerkeszthető."
                : "A vállalkozást az adótörzsszám alapján rögzíti az első mentés.";

            // A reported state error replaces the status text and disables both save and
            // reconciliation, leaving only cancel.
            if (!string.IsNullOrEmpty(kapcsolat?.AllapotHiba))
            {
                mentesGomb.IsEnabled = false;
                egyeztetesGomb.IsEnabled = false;
                cegAllapotText.Text = kapcsolat.AllapotHiba;
            }
        }

        private void BetoltMezoket(SzamlakibocsatoBeallitasok adatok)
        {
            szerkesztett = adatok;
            cegMegnevezeseText.Text = adatok.Nev;
            orszagText.Text = adatok.Orszag;
            iranyitoszamText.Text = adatok.Iranyitoszam;
            varosText.Text = adatok.Varos;
            cimText.Text = adatok.Cim;
            adoszamText.Text = adatok.Adoszam;
            bankszamlaText.Text = adatok.Bankszamla;
            telefonText.Text = adatok.Telefon;
            emailText.Text = adatok.Email;

            if (kapcsolat?.Zarolt == true)
            {
                // For a locked company the tax number is split: the prefix becomes a fixed label
                // ending in a dash, and only the rest stays editable.
                adoszamTorzs = LELTAR.Shared.LeltarKibocsatoAdatbazis
                    .Adotorzs(adatok.Adoszam);
                adoszamTorzsText.Text = adoszamTorzs + "-";
                adoszamTorzsText.Visibility = Visibility.Visible;
                // Example: a stored "12345678-1-42" is longer than 8 characters, so the box shows
                // the text from index 9 onward, "1-42"; a value of 8 characters or fewer leaves
                // the box empty.
                adoszamText.Text = adatok.Adoszam.Length > 8
                    ? adatok.Adoszam[9..]
                    : "";
                // The editable box now holds only part of the number, so its accessible name is
                // changed to match.
                AutomationProperties.SetName(adoszamText, "Áfakód és megyekód");
            }
        }

        private SzamlakibocsatoBeallitasok BevittAdatok()
        {
            // With a prefix, an empty box saves the prefix alone; otherwise the result is prefix,
            // dash and the typed rest, so "12345678" and "1-42" give "12345678-1-42".
            var szabadAdoszam = adoszamText.Text.Trim();

            // Identifier and revision are copied unchanged from the loaded data rather than taken
            // from the form.
            return new SzamlakibocsatoBeallitasok
            {
                CegAzonosito = szerkesztett.CegAzonosito,
                Revizio = szerkesztett.Revizio,
                Nev = cegMegnevezeseText.Text.Trim(),
                Orszag = orszagText.Text.Trim(),
                Iranyitoszam = iranyitoszamText.Text.Trim(),
                Varos = varosText.Text.Trim(),
                Cim = cimText.Text.Trim(),
                Adoszam = adoszamTorzs is null
                    ? szabadAdoszam
                    : szabadAdoszam.Length == 0
                        ? adoszamTorzs
                        : adoszamTorzs + "-" + szabadAdoszam,
                Bankszamla = bankszamlaText.Text.Trim(),
                Telefon = telefonText.Text.Trim(),
                Email = emailText.Text.Trim()
            };
        }

        private void Mentes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var adatok = BevittAdatok();

                // True only with a connection whose company is not yet locked; without a
                // connection the comparison is false and the check is skipped.
                if (kapcsolat?.Zarolt == false)
                {
                    var adotorzs = LELTAR.Shared.LeltarKibocsatoAdatbazis
                        .Adotorzs(adatok.Adoszam);

                    // Throwing here reuses the catch below, so the message appears in the error
                    // box and the window stays open.
                    if (adotorzs.Length != 8 || !adatok.KotelezoAdatokKitoltve)
                    {
                        throw new ArgumentException(
                            "Érvényes adószám, cégnév és cím megadása szükséges.");
                    }

                    // Cancel is passed as the default answer; any answer other than OK returns
                    // without saving.
                    if (HangtalanMessageBox.Show(
                            this,
                            "A vállalkozás adótörzsszáma " + adotorzs
                                + " lesz ebben az adatbázisban. "
                                + "Mentés után az első nyolc számjegy rögzített.",
                            "Vállalkozás rögzítése",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Question,
                            MessageBoxResult.Cancel)
                            != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                // Either store may throw; the catch then shows the error text and keeps the window
                // open.
                if (kapcsolat is null)
                    SzamlakibocsatoBeallitasTarolo.Ment(adatok);
                else
                    kapcsolat.Ment(adatok);

                // The window closes with a true result only after a successful save.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    this,
                    ex.Message,
                    "A számlakibocsátó adatai nem menthetők",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Egyeztetes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reconciliation starts from saved data, so if the current edits differ from the
                // loaded data the user is told to save and reopen first.
                if (LeltarKozosCegKapcsolat.Kozos(BevittAdatok())
                    != LeltarKozosCegKapcsolat.Kozos(szerkesztett))
                {
                    HangtalanMessageBox.Show(
                        this,
                        "Az egyeztetés a mentett LELTÁR-adatokból indul. "
                            + "Mentsd a szerkesztett adatokat, majd nyisd meg újra az ablakot.",
                        "Cégadatok egyeztetése",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The null-forgiving access relies on the button being visible and enabled only
                // when a connection exists.
                var egyeztetes = kapcsolat!.EgyeztetesMegnyit();
                var helyi = egyeztetes.Helyi;
                var kozos = egyeztetes.Kozos;
                // Collects every field whose local and shared values differ; with no shared
                // profile, each non-null local field is listed because the shared side is null.
                var eltérések = new[]
                    {
                        (Felirat: "Cég megnevezése", Helyi: helyi.Nev, Kozos: kozos?.Nev),
                        (Felirat: "Adószám", Helyi: helyi.Adoszam, Kozos: kozos?.Adoszam),
                        (Felirat: "Ország", Helyi: helyi.Orszag, Kozos: kozos?.Orszag),
                        (
                            Felirat: "Irányítószám",
                            Helyi: helyi.Iranyitoszam,
                            Kozos: kozos?.Iranyitoszam),
                        (Felirat: "Város", Helyi: helyi.Varos, Kozos: kozos?.Varos),
                        (Felirat: "Cím", Helyi: helyi.Cim, Kozos: kozos?.Cim),
                        (
                            Felirat: "Bankszámlaszám",
                            Helyi: helyi.Bankszamla,
                            Kozos: kozos?.Bankszamla),
                        (Felirat: "Telefon", Helyi: helyi.Telefon, Kozos: kozos?.Telefon),
                        (Felirat: "E-mail", Helyi: helyi.Email, Kozos: kozos?.Email)
                    }
                    .Where(sor => sor.Helyi != sor.Kozos)
                    .ToArray();

                // No differences and the same identifier means there is nothing to do; equal
                // fields with different identifiers lead to the relink choice below.
                if (eltérések.Length == 0 && helyi.Azonosito == kozos.Azonosito)
                {
                    HangtalanMessageBox.Show(
                        this,
                        "A mentett LELTÁR-adatok és a közös profil egyeznek.",
                        "Cégadatok egyeztetése",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Stays null if the dialog is cancelled, which skips reconciliation; true takes
                // over the shared data, false pushes the local data.
                bool? irany = null;
                // The dialog is built in code with a fixed width capped by the work area and a
                // height sized to its content.
                var ablak = new Window
                {
                    Owner = this,
                    Title = "Cégadatok egyeztetése",
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Width = 720,
                    MaxWidth = SystemParameters.WorkArea.Width,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize
                };
                var tartalom = new DockPanel { Margin = new Thickness(18) };
                var gombok = new WrapPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                // The button row is docked at the bottom and added first, so the text added later
                // fills the remaining space.
                DockPanel.SetDock(gombok, Dock.Bottom);
                tartalom.Children.Add(gombok);

                // Each button stores its direction in the captured irany and closes the dialog by
                // setting DialogResult.
                void Gomb(string felirat, bool atvetel)
                {
                    var gomb = new Button
                    {
                        Content = felirat,
                        Margin = new Thickness(4),
                        Padding = new Thickness(10, 6, 10, 6)
                    };
                    gomb.Click += (_, _) =>
                    {
                        irany = atvetel;
                        ablak.DialogResult = true;
                    };
                    gombok.Children.Add(gomb);
                }

                // Without a shared profile the only choice is to push local data; with equal
                // fields only relinking by takeover is offered; otherwise both directions are
                // offered.
                if (kozos is null)
                {
                    Gomb("Helyi adatok teszése a közös profilba", false);
                }
                else if (eltérések.Length == 0)
                {
                    Gomb("Helyi kapcsolat helyreállítása", true);
                }
                else
                {
                    Gomb("Adatok átvétele a közös profilból", true);
                    Gomb("Helyi adatok teszése a közös profilba", false);
                }

                gombok.Children.Add(new Button
                {
                    Content = "Mégse",
                    IsCancel = true,
                    Margin = new Thickness(4),
                    Padding = new Thickness(10, 6, 10, 6)
                });

                var leiras = kozos is null
                    ? "Az adótörzsszámhoz nincs közös profil. "
                        + "A LELTÁR mentett adatai alapján helyreállítható.\n\n"
                        + "Adótörzsszám  " + LELTAR.Shared.LeltarKibocsatoAdatbazis
                            .Adotorzs(helyi.Adoszam)
                    : eltérések.Length == 0
                        ? "A cégadatok egyeznek. A profil hivatkozása helyreállítható."
                        : string.Join("\n\n", eltérések.Select(sor =>
                            $"{sor.Felirat}\nLELTÁR  {sor.Helyi}\nKözös cégtár  {sor.Kozos}"));
                // The text scrolls once it exceeds 430 units or half the work area height,
                // whichever is smaller.
                tartalom.Children.Add(new ScrollViewer
                {
                    MaxHeight = Math.Min(
                        430,
                        SystemParameters.WorkArea.Height / 2),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = leiras,
                        TextWrapping = TextWrapping.Wrap
                    }
                });
                ablak.Content = tartalom;
                // Acts only when a direction button closed the dialog; afterwards the fields are
                // reloaded from the connection's saved data.
                if (ablak.ShowDialog() == true && irany is not null)
                {
                    var atveve = kapcsolat!.Egyeztet(egyeztetes, irany.Value);
                    BetoltMezoket(kapcsolat.Betolt());
                    // The OR-assignment keeps an earlier takeover recorded.
                    helyiAdatAtveve |= atveve;
                }
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    this,
                    ex.Message,
                    "Cégadatok egyeztetése",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the caller learn whether any reconciliation in this window took data over.
        /// </summary>
        internal bool HelyiAdatAtveve => helyiAdatAtveve;

        private void Megse_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting DialogResult, so ShowDialog returns false.
            Close();
        }
    }
}
