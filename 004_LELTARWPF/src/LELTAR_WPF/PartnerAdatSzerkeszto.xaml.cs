/*
 * A WPF user control for creating or editing a partner record. The constructor fills the fields
 * from the starting data and, when hosted in a panel, moves the e-mail block under the name field.
 * Pressing Enter in the tax number box or clicking the NAV button runs an asynchronous lookup
 * through NavAdozoLekerdezo. A valid result either updates an existing partner through
 * MeglevoPartnerNavFrissito or is copied into the form. Mentes_Click validates the form, builds
 * UjPartnerAdatok, copies it into the public properties and hands it to MentesKerve; Hiba reports
 * errors inline or in a message box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using LELTAR_WPF.Levelezes;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>
    /// Partneradatok felvételére és módosítására szolgáló szerkesztő.
    /// A mentés nem zár ablakot: a kitöltött adatokat a MentesKerve kapja meg.
    /// </summary>
    public partial class PartnerAdatSzerkeszto : UserControl
    {
        /// <summary>
        /// Choices for the partner type selector. Kod is the value the rest of the class compares
        /// against SelectedValue ("beszallito", "vevo") and saves as PartnerTipus; Felirat is the
        /// displayed label.
        /// </summary>
        internal static readonly PartnerTipusFelirat[] PartnerTipusFeliratok =
        {
            new PartnerTipusFelirat("beszallito", "Beszállító"),
            new PartnerTipusFelirat("koltseg", "Költség"),
            new PartnerTipusFelirat("vevo", "Vevő")
        };

        internal sealed record PartnerTipusFelirat(string Kod, string Felirat);

        private readonly PartnerAblakMod _mod;
        /// <summary>
        /// Used as the header in edit mode and as the caption of every message box this control
        /// shows.
        /// </summary>
        private string CimFelirat => _mod == PartnerAblakMod.Modositas ? "Partner módosítása" : "Új partner";
        /// <summary>
        /// True only when editing a supplier whose stored tax number is blank. Mentes_Click uses it
        /// to let such a supplier be saved still without a tax number.
        /// </summary>
        private readonly bool eredetilegAdoszamNelkul;
        /// <summary>
        /// Set for the whole await in NavAdozoLekerdezes_Click so a second Enter or click cannot
        /// start an overlapping lookup.
        /// </summary>
        private bool navAdozoLekerdezesFolyamatban;
        private readonly bool panelben;
        /// <summary>
        /// Addresses that were already stored when the editor opened. On save, an address matching
        /// one of these exactly (ordinal, so case-sensitive) skips MailValidation.Address, so an
        /// old address is kept as it is.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> eredetiEmailCimek;
        /// <summary>
        /// Set by Lezar. A NAV lookup that finishes afterwards shows neither its result nor its
        /// error.
        /// </summary>
        private bool lezart;

        /// <summary>
        /// Replaceable lookup delegate. The default reloads the active NAV environment settings on
        /// every call, not once per control.
        /// </summary>
        internal Func<string, System.Threading.Tasks.Task<NavAdozoAdatok>> NavAdozoLekerdezo { get; set; }
            = adoszam => NavTesztBekuldo.LekerdezAdozotAsync(adoszam, NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet());

        internal PartnerAdatSzerkeszto(UjPartnerAdatok kezdetiAdatok, PartnerAblakMod mod, bool panelben = false)
        {
            _mod = mod;
            // The null-conditional check fails for null starting data before Adoszam is read, so
            // null input gives false.
            eredetilegAdoszamNelkul = mod == PartnerAblakMod.Modositas
                && kezdetiAdatok?.PartnerTipus == "beszallito"
                && string.IsNullOrWhiteSpace(kezdetiAdatok.Adoszam);
            this.panelben = panelben;
            eredetiEmailCimek = new System.Collections.Generic.HashSet<string>(
                MailValidation.StoredAddresses(kezdetiAdatok?.Email), System.StringComparer.Ordinal);
            InitializeComponent();
            PartnerTipusValaszto.ItemsSource = PartnerTipusFeliratok;
            PartnerTipusValaszto.SelectedValue = kezdetiAdatok?.PartnerTipus ?? "vevo";
            // Subscribed before the explicit call below. The call sets the short-name visibility
            // for the initial type, and the handler keeps it in sync afterwards.
            PartnerTipusValaszto.SelectionChanged += (_, _) => FrissitRovidNevLathatosagat();
            FrissitRovidNevLathatosagat();
            // Outside a panel, Esc triggers the cancel button; inside a panel, Esc is left to the
            // host.
            MegseButton.IsCancel = !panelben;

            if (_mod == PartnerAblakMod.Modositas)
            {
                CimTextBlock.Text = CimFelirat;
                MentesButton.Content = "Módosítás mentése";
            }

            // Rows 3 to 13 move down one to free row 3 for the e-mail block. Rows 14 and later
            // stay put. The e-mail panel itself may be shifted by the loop, but it is then set to
            // row 3 explicitly.
            if (panelben)
            {
                // Panelben az e-mail-mezők a Név alá kerülnek, az alattuk lévő sorok egyet lejjebb csúsznak.
                foreach (UIElement kontrol in MezokRacsa.Children)
                {
                    int sor = Grid.GetRow(kontrol);
                    if (sor >= 3 && sor < 14)
                        Grid.SetRow(kontrol, sor + 1);
                }
                Grid.SetRow(EmailMezokPanel, 3);
                // The panel is also moved in the Children list to just after NevTextBox. The
                // default keyboard navigation follows child order, so Tab then reaches it right
                // after the name, matching its new row.
                int emailSorIndex = MezokRacsa.Children.IndexOf(NevTextBox) + 1;
                MezokRacsa.Children.Remove(EmailMezokPanel);
                MezokRacsa.Children.Insert(emailSorIndex, EmailMezokPanel);
                IrszTextBox.HorizontalAlignment = KedvezmenyTextBox.HorizontalAlignment = HorizontalAlignment.Left;
                IrszTextBox.Width = KedvezmenyTextBox.Width = 92;
                // In a panel, Enter does not trigger save, so pressing Enter inside the host does
                // not submit this form.
                MentesButton.IsDefault = false;
            }

            // Runs after the layout changes, so the extra e-mail rows are created in their final
            // container.
            BeallitKezdetiAdatokat(kezdetiAdatok);
            // Mentes_Click later checks the final text against the same restriction through
            // ErvenyesVeglegesBevitel.
            BeviteliKorlatKezelo.Korlatoz(KedvezmenyTextBox, LELTAR.Szamlazas.BeviteliMezoosztaly.Tization);

            Loaded += (_, _) => NevTextBox.Focus();
        }

        private void FrissitRovidNevLathatosagat()
        {
            // Uses object Equals, so a null selection also hides the short-name field.
            var lathatosag = Equals(PartnerTipusValaszto.SelectedValue, "beszallito")
                ? Visibility.Visible
                : Visibility.Collapsed;
            RovidNevCimke.Visibility = RovidNevTextBox.Visibility = lathatosag;
        }

        /// <summary>
        /// Host callbacks. MentesKerve receives the validated data; this control never closes
        /// anything itself.
        /// </summary>
        internal Action<UjPartnerAdatok> MentesKerve { get; set; }
        internal Action MegseKerve { get; set; }
        internal Action NavPartnerFrissitve { get; set; }

        internal void Lezar() => lezart = true;

        /// <summary>
        /// Setting SelectedValue raises SelectionChanged, so the short-name visibility follows the
        /// new type.
        /// </summary>
        internal void AtveszMentettTipust(string tipus) => PartnerTipusValaszto.SelectedValue = tipus;

        private void Megse_Click(object sender, RoutedEventArgs e)
        {
            MegseKerve?.Invoke();
            return;
        }

        /// <summary>
        /// These properties are only assigned in Mentes_Click after every check passes, just before
        /// MentesKerve is called.
        /// </summary>
        public string PartnerNev { get; private set; }
        public bool Maganszemely { get; private set; } = false;
        public string Adoszam { get; private set; }
        public string AfaCsoportAdoszam { get; private set; }
        public string EuAdoszam { get; private set; }
        public string Orszag { get; private set; }
        public string Irsz { get; private set; }
        public string Varos { get; private set; }
        public string Cim { get; private set; }
        public string Telefon { get; private set; }
        public string Kapcsolattarto { get; private set; }
        public string Email { get; private set; }
        public string Weboldal { get; private set; }
        public string Bankszamla { get; private set; }
        public decimal? KedvezmenySzazalek { get; private set; } = null;
        internal UjPartnerAdatok PartnerAdatok { get; private set; }
        /// <summary>
        /// Returns the id of an existing partner it updated from NAV data, or null when no partner
        /// was updated.
        /// </summary>
        internal Func<NavAdozoAdatok, int?> MeglevoPartnerNavFrissito { get; set; }
        internal int? FrissitettMeglevoPartnerId { get; private set; }

        private void Adoszam_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is always marked handled in this box. The lookup starts only when there is
            // text, no lookup is running and the button is enabled, which excludes private
            // persons.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (!string.IsNullOrWhiteSpace(AdoszamTextBox.Text)
                && !navAdozoLekerdezesFolyamatban
                && NavAdozoLekerdezesButton.IsEnabled)
                NavAdozoLekerdezes_Click(sender, new RoutedEventArgs());
        }

        private void BeallitKezdetiAdatokat(UjPartnerAdatok kezdetiAdatok)
        {
            // With null starting data, every field keeps its default from the markup.
            if (kezdetiAdatok == null) return;
            NevTextBox.Text = kezdetiAdatok.Nev ?? "";
            RovidNevTextBox.Text = kezdetiAdatok.RovidNev ?? "";
            AdoszamTextBox.Text = kezdetiAdatok.Adoszam ?? "";
            AfaCsoportAdoszamTextBox.Text = kezdetiAdatok.AfaCsoportAdoszam ?? "";
            EuAdoszamTextBox.Text = kezdetiAdatok.EuAdoszam ?? "";
            OrszagTextBox.Text = kezdetiAdatok.Orszag ?? "";
            IrszTextBox.Text = kezdetiAdatok.Iranyitoszam ?? "";
            VarosTextBox.Text = kezdetiAdatok.Varos ?? "";
            CimTextBox.Text = kezdetiAdatok.Cim ?? "";
            TelefonTextBox.Text = kezdetiAdatok.Telefon ?? "";
            KapcsolattartoTextBox.Text = kezdetiAdatok.Kapcsolattarto ?? "";
            // The first stored address goes into the fixed box; each further address gets a
            // dynamic row of its own.
            var emailCimek = MailValidation.StoredAddresses(kezdetiAdatok.Email);
            EmailTextBox.Text = emailCimek.FirstOrDefault() ?? "";
            foreach (var tovabbiEmail in emailCimek.Skip(1))
                HozzaadEmailSort(tovabbiEmail);
            WeboldalTextBox.Text = kezdetiAdatok.Weboldal ?? "";
            BankszamlaTextBox.Text = kezdetiAdatok.Bankszamla ?? "";
            // The discount is shown in display format. TryDecimal parses it back on save.
            KedvezmenyTextBox.Text = kezdetiAdatok.KedvezmenySzazalek.HasValue
                ? PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiAdatok.KedvezmenySzazalek.Value)
                : "";
            MaganszemelyCheckBox.IsChecked = kezdetiAdatok.Maganszemely;
        }

        // Az első e-mail-cím az EmailTextBox-ban van,
        // a dinamikusan hozzáadott sorok a TovabbiEmailMezok-ban élnek.
        private void EmailHozzaadas_Click(object sender, RoutedEventArgs e)
        {
            // An empty box is reused before a new row is added. With the main box filled and one
            // empty extra row, the click only focuses that empty row.
            var ures = EmailMezok().FirstOrDefault(m => string.IsNullOrWhiteSpace(m.Text));
            (ures ?? HozzaadEmailSort()).Focus();
        }
        private TextBox HozzaadEmailSort(string cim = "")
        {
            // Two columns: the text box fills column 0 and the delete button takes an auto-sized
            // column 1. The text box copies its appearance from the main e-mail box.
            var sor = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            sor.ColumnDefinitions.Add(new ColumnDefinition());
            sor.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            var textBox = new TextBox
            {
                Text = cim,
                MinHeight = EmailTextBox.MinHeight,
                TextWrapping = EmailTextBox.TextWrapping,
                HorizontalScrollBarVisibility = EmailTextBox.HorizontalScrollBarVisibility
            };
            System.Windows.Automation.AutomationProperties.SetName(textBox, "E-mail-cím");
            var torles = new Button
            {
                Content = "Törlés",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            System.Windows.Automation.AutomationProperties.SetName(torles, "E-mail-cím törlése");
            // Removes the whole row and moves focus to the add button, because the focused delete
            // button disappears with the row.
            torles.Click += (_, _) =>
            {
                TovabbiEmailMezok.Children.Remove(sor);
                EmailHozzaadasGomb.Focus();
            };
            Grid.SetColumn(torles, 1);
            sor.Children.Add(textBox);
            sor.Children.Add(torles);
            TovabbiEmailMezok.Children.Add(sor);
            return textBox;
        }
        // Az első cím törlésekor az első további sor címe lép a helyére.
        private void ElsoEmailTorles_Click(object sender, RoutedEventArgs e)
        {
            // The main box is cleared first, so with no extra rows it simply ends up empty.
            EmailTextBox.Clear();
            if (TovabbiEmailMezok.Children.Count > 0
                && TovabbiEmailMezok.Children[0] is Grid sor)
            {
                // Single() relies on each row holding exactly one TextBox, as HozzaadEmailSort
                // builds it.
                EmailTextBox.Text = sor.Children.OfType<TextBox>().Single().Text;
                TovabbiEmailMezok.Children.Remove(sor);
            }
            EmailTextBox.Focus();
        }
        /// <summary>
        /// The main box comes first, then the extra rows in display order. Save keeps this order.
        /// </summary>
        private System.Collections.Generic.IEnumerable<TextBox> EmailMezok() =>
            TovabbiEmailMezok.Children.OfType<Grid>().SelectMany(sor => sor.Children.OfType<TextBox>()).Prepend(EmailTextBox);

        private void Maganszemely_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while the named fields are not yet assigned, which can happen if the
            // event fires while InitializeComponent is still building the control.
            if (AdoszamTextBox == null) return;
            bool maganszemely = MaganszemelyCheckBox.IsChecked.GetValueOrDefault();
            AdoszamTextBox.IsEnabled = AfaCsoportAdoszamTextBox.IsEnabled = EuAdoszamTextBox.IsEnabled = !maganszemely;
            // The button stays disabled during a lookup even when the checkbox is cleared.
            if (NavAdozoLekerdezesButton != null)
                NavAdozoLekerdezesButton.IsEnabled = !maganszemely && !navAdozoLekerdezesFolyamatban;

            // Checking the box clears all three tax number fields. Unchecking it does not restore
            // them.
            if (maganszemely)
                AdoszamTextBox.Clear();
            if (maganszemely)
                AfaCsoportAdoszamTextBox.Clear();
            if (maganszemely)
                EuAdoszamTextBox.Clear();
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here and shown to the user
        /// instead of escaping.
        /// </summary>
        private async void NavAdozoLekerdezes_Click(object sender, RoutedEventArgs e)
        {
            if (MaganszemelyCheckBox.IsChecked.GetValueOrDefault() || navAdozoLekerdezesFolyamatban)
                return;

            var adoszam = AdoszamTextBox.Text.Trim();
            if (adoszam.Length == 0)
            {
                Hiba("A NAV-lekérdezéshez add meg az adószámot.", AdoszamTextBox);
                return;
            }

            // The flag, the disabled button and the "..." label are all undone in finally,
            // whatever the outcome.
            navAdozoLekerdezesFolyamatban = true;
            NavAdozoLekerdezesButton.IsEnabled = false;
            NavAdozoLekerdezesButton.Content = "...";
            try
            {
                var eredmeny = await NavAdozoLekerdezo(adoszam);
                // Discards the result if the control was closed or the tax number was edited
                // during the await. Example: the user queries "12345678", then types "87654321";
                // the trimmed texts differ, so nothing is filled.
                if (lezart || !string.Equals(adoszam, AdoszamTextBox.Text.Trim(), StringComparison.Ordinal))
                    return;
                if (!eredmeny.Ervenyes)
                {
                    HangtalanMessageBox.Show(
                        "A NAV nem talált érvényes adózót ezzel az adószámmal.",
                        CimFelirat, MessageBoxButton.OK, MessageBoxImage.Warning);
                    AdoszamTextBox.Focus();
                    return;
                }
                // The private-person box may have been checked during the await; a tax result no
                // longer applies then.
                if (MaganszemelyCheckBox.IsChecked.GetValueOrDefault())
                    return;

                // NavPartnerFrissitve fires only when an existing partner was updated, not when
                // the form was merely filled in.
                if (FeldolgozSikeresNavAdozoAdatokat(eredmeny))
                    NavPartnerFrissitve?.Invoke();
            }
            catch (Exception ex)
            {
                // No error is shown after Lezar, but finally still resets the button.
                if (lezart) return;
                HangtalanMessageBox.Show(
                    "A NAV-adózólekérdezés vagy a meglévő partner adatainak frissítése nem sikerült.\r\n\r\n"
                    + ex.Message,
                    CimFelirat, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                navAdozoLekerdezesFolyamatban = false;
                NavAdozoLekerdezesButton.Content = "NAV";
                // Re-enabled only when the partner is not marked as a private person.
                NavAdozoLekerdezesButton.IsEnabled = !MaganszemelyCheckBox.IsChecked.GetValueOrDefault();
            }
        }

        // Felvétel módban megkeresi a már létező partnert; ebben az ágban
        // a partner NAV-adatai frissülnek. Nem talált partner esetén csak
        // az űrlapmezőket tölti ki.
        internal bool FeldolgozSikeresNavAdozoAdatokat(NavAdozoAdatok adatok)
        {
            // Only new-partner mode with a delegate set tries the existing-partner update. A null
            // id falls through to filling the fields. Exceptions from the delegate reach the
            // caller's catch block.
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            if (!adatok.Ervenyes) throw new InvalidOperationException("Érvénytelen NAV-adózóadat nem dolgozható fel.");

            if (_mod == PartnerAblakMod.Felvetel && MeglevoPartnerNavFrissito != null)
            {
                var frissitettId = MeglevoPartnerNavFrissito(adatok);
                if (frissitettId.HasValue)
                {
                    FrissitettMeglevoPartnerId = frissitettId.Value;
                    return true;
                }
            }

            AlkalmazNavAdozoAdatokat(adatok);
            return false;
        }

        /// <summary>
        /// Overwrites name, tax number, group tax number and address fields. EU tax number, contact
        /// fields, e-mails and discount are left untouched.
        /// </summary>
        internal void AlkalmazNavAdozoAdatokat(NavAdozoAdatok adatok)
        {
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            if (!adatok.Ervenyes)
                throw new InvalidOperationException("Érvénytelen NAV-adózóadat nem tölthető a partner mezőibe.");

            NevTextBox.Text = adatok.Nev;
            AdoszamTextBox.Text = adatok.Adoszam;
            AfaCsoportAdoszamTextBox.Text = adatok.AfaCsoportAdoszam;
            OrszagTextBox.Text = adatok.Orszag;
            IrszTextBox.Text = adatok.Iranyitoszam;
            VarosTextBox.Text = adatok.Varos;
            CimTextBox.Text = adatok.Cim;
        }

        /// <summary>
        /// Checks run in this order: name, tax number, discount, e-mails. The first failure reports
        /// through Hiba and stops without building any data.
        /// </summary>
        private void Mentes_Click(object sender, RoutedEventArgs e)
        {
            var nev = NevTextBox.Text.Trim();
            bool maganszemely = MaganszemelyCheckBox.IsChecked.GetValueOrDefault();
            var adoszam = AdoszamTextBox.Text.Trim();
            // Falls back to "vevo" when nothing is selected.
            var partnerTipus = PartnerTipusValaszto.SelectedValue as string ?? "vevo";
            decimal? kedvezmenySzazalek = null;
            var kedvezmenyMegjelenitett = KedvezmenyTextBox.Text.Trim();

            if (nev.Length == 0)
            {
                Hiba("A partner nevét ki kell tölteni.", NevTextBox);
                return;
            }

            // Private persons never need a tax number. For others, a blank tax number is accepted
            // only for a supplier that already had none when the editor opened.
            if (!maganszemely && adoszam.Length == 0)
            {
                // Nem magánszemély partner adószám nélkül nem menthető.
                // Kivétel: az eredetileg is adószám nélküli beszállító adószám nélkül is módosítható marad.
                bool elsodlegesExport = eredetilegAdoszamNelkul
                    && partnerTipus == "beszallito";
                if (!elsodlegesExport)
                {
                    Hiba("Nem magánszemély partnernél az adószámot ki kell tölteni.", AdoszamTextBox);
                    return;
                }
            }
            // An empty discount field saves null. Otherwise the value must pass the input
            // restriction and lie in 0..100 inclusive, so "100" is accepted and "100,1" is
            // rejected.
            if (kedvezmenyMegjelenitett.Length > 0)
            {
                if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(KedvezmenyTextBox, out var korlatHiba))
                {
                    Hiba(korlatHiba, KedvezmenyTextBox);
                    return;
                }
                if (!TryDecimal(kedvezmenyMegjelenitett, out var kedvezmenyErtek) || kedvezmenyErtek < 0 || kedvezmenyErtek > 100)
                {
                    Hiba("A kedvezmény 0 és 100 közötti százalék lehet.", KedvezmenyTextBox);
                    return;
                }
                kedvezmenySzazalek = kedvezmenyErtek;
            }
            var emailek = new System.Collections.Generic.List<string>();
            // Blank boxes are skipped. New addresses are checked by MailValidation.Address, and an
            // ArgumentException from it marks the box as invalid and focuses it.
            foreach (var mező in EmailMezok())
            {
                var kezeletlenCim = mező.Text.Trim();
                if (kezeletlenCim.Length == 0) continue;
                if (!eredetiEmailCimek.Contains(kezeletlenCim))
                {
                    try { MailValidation.Address(kezeletlenCim); }
                    catch (ArgumentException)
                    {
                        Hiba("Egy sorba egy teljes e-mail-címet írj.", mező);
                        return;
                    }
                }
                emailek.Add(kezeletlenCim);
            }

            // RovidNev is null whenever its box is hidden, that is, for non-supplier types.
            // E-mails are de-duplicated with MailValidation.AddressComparer before formatting,
            // keeping the first occurrence in EmailMezok order.
            PartnerAdatok = new UjPartnerAdatok
            {
                Nev = nev,
                RovidNev = RovidNevTextBox.Visibility == Visibility.Visible ? RovidNevTextBox.Text.Trim() : null,
                Maganszemely = maganszemely,
                Adoszam = adoszam,
                AfaCsoportAdoszam = AfaCsoportAdoszamTextBox.Text.Trim(),
                EuAdoszam = EuAdoszamTextBox.Text.Trim(),
                Orszag = OrszagTextBox.Text.Trim(),
                Iranyitoszam = IrszTextBox.Text.Trim(),
                Varos = VarosTextBox.Text.Trim(),
                Cim = CimTextBox.Text.Trim(),
                Telefon = TelefonTextBox.Text.Trim(),
                Kapcsolattarto = KapcsolattartoTextBox.Text.Trim(),
                Email = MailValidation.FormatRecipients(emailek.Distinct(MailValidation.AddressComparer)),
                Weboldal = WeboldalTextBox.Text.Trim(),
                Bankszamla = BankszamlaTextBox.Text.Trim(),
                PartnerTipus = partnerTipus,
                KedvezmenySzazalek = kedvezmenySzazalek
            };

            // The public properties mirror PartnerAdatok and are set before MentesKerve runs, so
            // the callback can read them.
            PartnerNev = PartnerAdatok.Nev;
            Maganszemely = PartnerAdatok.Maganszemely;
            Adoszam = PartnerAdatok.Adoszam;
            AfaCsoportAdoszam = PartnerAdatok.AfaCsoportAdoszam;
            EuAdoszam = PartnerAdatok.EuAdoszam;
            Orszag = PartnerAdatok.Orszag;
            Irsz = PartnerAdatok.Iranyitoszam;
            Varos = PartnerAdatok.Varos;
            Cim = PartnerAdatok.Cim;
            Telefon = PartnerAdatok.Telefon;
            Kapcsolattarto = PartnerAdatok.Kapcsolattarto;
            Email = PartnerAdatok.Email;
            Weboldal = PartnerAdatok.Weboldal;
            Bankszamla = PartnerAdatok.Bankszamla;
            KedvezmenySzazalek = PartnerAdatok.KedvezmenySzazalek;
            try
            {
                // Hides any earlier inline error. An exception thrown by MentesKerve is reported
                // through Hiba and focuses the name field.
                HibaSzoveg.Visibility = Visibility.Collapsed;
                MentesKerve?.Invoke(PartnerAdatok);
            }
            catch (Exception ex) { Hiba(ex.Message, NevTextBox); }
        }

        /// <summary>
        /// In a panel, the message goes to the inline error text; otherwise it appears in a warning
        /// message box. Either way, the given field receives focus.
        /// </summary>
        private void Hiba(string uzenet, Control mezo)
        {
            if (panelben)
            {
                // Panelben a hibaüzenet az űrlapon jelenik meg, nem külön ablakban.
                HibaSzoveg.Text = uzenet;
                HibaSzoveg.Visibility = Visibility.Visible;
                mezo.Focus();
                return;
            }
            HangtalanMessageBox.Show(uzenet, CimFelirat, MessageBoxButton.OK, MessageBoxImage.Warning);
            mezo.Focus();
        }

        /// <summary>
        /// The current culture is tried first, then the invariant culture. Example: in a culture
        /// with a comma decimal separator that does not use a dot for grouping, "7.5" fails the
        /// first parse and the invariant parse yields 7.5.
        /// </summary>
        private static bool TryDecimal(string szoveg, out decimal ertek) =>
            decimal.TryParse(szoveg, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out ertek)
            || decimal.TryParse(szoveg, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out ertek);
    }
}
