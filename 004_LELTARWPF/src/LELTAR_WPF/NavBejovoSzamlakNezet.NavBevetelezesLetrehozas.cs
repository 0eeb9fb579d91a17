/*
 * Links the selected incoming NAV invoice to another downloaded document of the same partner as
 * one deal, and creates, resumes or finalizes the receipt tied to that invoice. The link dialog
 * filters ugyletBizonylatok and shows them in a grid from LetrehozUgyletValasztoRacsot. It hands
 * the chosen pair to MentUgyletValtozast, which rebuilds the stored lists from a fresh
 * ugyletTarolo.Betolt. UjBevetelezesAkadaly gathers the receipt preconditions into one message, or
 * null when nothing blocks, and both FrissitUjBevetelezesGombokat and LetrehozBevetelezestNavbol
 * depend on it. LetrehozBevetelezestNavbol reuses a matching saved receipt from
 * KapcsolatraVaroNavBevetelezes before creating a new one, then links it through
 * parositasTarolo.Kot and asks for its worksheet.
 */
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        private void ValasztUgyletBizonylatot(NavUgyletBizonylat current)
        {
            // Returns silently when UgyletHatokorErvenyes is false, so no dialog opens outside a
            // valid scope.
            if (!UgyletHatokorErvenyes) return;
            var ugyfelAdo = current.Kivonat.PartnerAdoszam;
            var beszallitoAdo = current.Szamla.BeszallitoAzonositoAdoszam;
            // A candidate must have the opposite Eloleg flag and a different Kulcs. It must also
            // share both tax numbers and the currency with current, and have no EredetiSzamlaszam.
            // It must not already be linked to current, tested with the pair that
            // NavElolegUgyletKezelo.Kapcsolat builds. Newest issue date comes first.
            var valaszthato = ugyletBizonylatok.Where(s =>
                    s.Eloleg != current.Eloleg
                    && s.Kulcs != current.Kulcs
                    && s.Kivonat.PartnerAdoszam == ugyfelAdo
                    && s.Szamla.BeszallitoAzonositoAdoszam == beszallitoAdo
                    && s.Szamla.Penznem == current.Szamla.Penznem
                    && string.IsNullOrEmpty(s.Szamla.EredetiSzamlaszam))
                .Where(s => !ugyletAllapot.ElolegUgyletek
                    .Contains(NavElolegUgyletKezelo.Kapcsolat(current, s)))
                .OrderByDescending(s => s.Szamla.KiallitasDatuma).ToArray();
            // current.Eloleg only picks the header text of the grid's last column.
            var list = LetrehozUgyletValasztoRacsot(current.Eloleg);
            // Each row receives the full document list and the existing links so it can show what
            // every candidate is already linked to.
            list.ItemsSource = valaszthato.Select(s =>
                NavUgyletValasztoSor.Letrehoz(s, ugyletBizonylatok,
                    ugyletAllapot.ElolegUgyletek)).ToArray();
            var root = new DockPanel { Margin = new Thickness(12) };
            var actions = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Stays disabled until a row is selected; the SelectionChanged handler below turns it
            // on.
            var ok = new Button { Content = "Összekapcsolás", IsEnabled = false, Margin = new Thickness(5) };
            // IsCancel lets Esc or this button close the dialog without setting DialogResult, so
            // nothing is saved.
            var cancel = new Button { Content = "Mégse", IsCancel = true, Margin = new Thickness(5) };
            actions.Children.Add(ok); actions.Children.Add(cancel);
            // Order matters in the DockPanel: the buttons dock to the bottom and the summary to
            // the top. The list is added last and fills the rest because LastChildFill is true by
            // default.
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            // The summary holds the label, the amounts and the advance deductions of current, plus
            // a note when there are no candidates at all.
            var summary = new TextBlock
            {
                Text = current.Felirat + Environment.NewLine +
                    NavUgyletValasztoSor.Osszegek(current) + Environment.NewLine +
                    NavUgyletValasztoSor.ElolegLevonasok(current) +
                    (valaszthato.Length == 0
                        ? Environment.NewLine + "Nincs választható, letöltött bizonylat ettől a beszállítótól."
                        : ""),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(summary, Dock.Top); root.Children.Add(summary);
            root.Children.Add(list);
            // The size is clamped to the work area; on a 1024-pixel-wide work area, for example,
            // the width becomes 1024 instead of 1200.
            var window = new Window
            {
                Title = "Előleg és végszámla – egy ügylet",
                Owner = Window.GetWindow(this), Content = root,
                Width = Math.Min(1200, SystemParameters.WorkArea.Width),
                Height = Math.Min(560, SystemParameters.WorkArea.Height),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            list.SelectionChanged += (_, _) => ok.IsEnabled = list.SelectedItem != null;
            ok.Click += (_, _) =>
            {
                // The window closes only when the save succeeds. On failure MentUgyletValtozast
                // has already shown the error, and the dialog stays open for another choice.
                if ((list.SelectedItem as NavUgyletValasztoSor) is { } s
                    && MentUgyletValtozast(
                        NavElolegUgyletKezelo.Kapcsolat(current, s.Bizonylat), true))
                    window.DialogResult = true;
            };
            // Blocks until the window closes; nothing runs after it, so the saved state is
            // reported through MentUgyletValtozast alone.
            window.ShowDialog();
        }

        /// <summary>
        /// Builds a read-only grid with single full-row selection, bound to NavUgyletValasztoSor
        /// properties. The flag only changes the header of the linked-documents column.
        /// </summary>
        internal static DataGrid LetrehozUgyletValasztoRacsot
            (bool vegszamlatValaszt)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true,
                CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow };
            // When rendezes is null, sorting uses the binding path; the date column displays Datum
            // but sorts by the member named Kelte.
            void HozzaadSzovegesOszlopot(string fejlec, string ut, string? rendezes) =>
                grid.Columns.Add(new DataGridTextColumn { Header = fejlec, Binding = new Binding(ut),
                    SortMemberPath = rendezes ?? ut, Width = DataGridLength.Auto });
            HozzaadSzovegesOszlopot("Számlaszám", nameof(NavUgyletValasztoSor.Szamlaszam), null);
            HozzaadSzovegesOszlopot("Kelte", nameof(NavUgyletValasztoSor.Datum), "Kelte");
            // Each amount column is a template whose cell stacks a PenzErtekMegjelenito over a
            // fixed TextBlock in one Grid. The money display is bound to the amount, with Penznem
            // as its suffix.
            foreach (var oszlop in new[]
                {
                    ("Nettó", nameof(NavUgyletValasztoSor.Netto)),
                    ("ÁFA", nameof(NavUgyletValasztoSor.Afa)),
                    ("Bruttó", nameof(NavUgyletValasztoSor.Brutto))
                })
            {
                var cell = new FrameworkElementFactory(typeof(Grid));
                var money = new FrameworkElementFactory(typeof(PenzErtekMegjelenito));
                money.SetBinding(PenzErtekMegjelenito.ErtekProperty,
                    new Binding(oszlop.Item2));
                money.SetBinding(PenzErtekMegjelenito.UtotagProperty,
                    new Binding(nameof(NavUgyletValasztoSor.Penznem)));
                cell.AppendChild(money);
                var hidden = new FrameworkElementFactory(typeof(TextBlock));
                hidden.SetValue(TextBlock.TextProperty, "nincs közölve");
                // The TextBlock's Tag carries the same amount, giving the
                // NavHianyzoOsszegSzovegStilus style a value to react to. The style is looked up
                // by resource reference, so it resolves when the cell is placed in the tree.
                hidden.SetBinding(FrameworkElement.TagProperty, new Binding(oszlop.Item2));
                hidden.SetResourceReference(FrameworkElement.StyleProperty,
                    "NavHianyzoOsszegSzovegStilus");
                cell.AppendChild(hidden);
                // A template column has no binding to sort by, so SortMemberPath names the amount
                // property directly.
                grid.Columns.Add(new DataGridTemplateColumn { Header = oszlop.Item1,
                    SortMemberPath = oszlop.Item2,
                    Width = DataGridLength.Auto,
                    CellTemplate = new DataTemplate { VisualTree = cell } });
            }
            HozzaadSzovegesOszlopot("NAV-hivatkozás", nameof(NavUgyletValasztoSor.NavHivatkozas), null);
            HozzaadSzovegesOszlopot(vegszamlatValaszt ? "Kapcsolt előlegszámla" : "Kapcsolt végszámla",
                nameof(NavUgyletValasztoSor.KapcsoltBizonylatok), null);
            return grid;
        }

        /// <summary>
        /// With add true, the link is appended to the links and dropped from the exclusions; with
        /// add false, it is removed from the links and appended to the exclusions. Distinct uses
        /// the link type's equality to avoid storing one twice. It returns true after saving and
        /// refreshing, and false after showing any exception's message.
        /// </summary>
        private bool MentUgyletValtozast(NavElolegUgyletKapcsolat link, bool add)
        {
            if (!UgyletHatokorErvenyes) return false;
            try
            {
                // The new lists start from what the store holds now rather than from the cached
                // ugyletAllapot, which is then replaced by the save's result.
                var frissNav = ugyletTarolo.Betolt();
                ugyletAllapot = ugyletTarolo.MentElolegUgyleteket(frissNav,
                    add ? frissNav.ElolegUgyletek.Append(link).Distinct().ToArray()
                        : frissNav.ElolegUgyletek.Where(k => k != link).ToArray(),
                    add ? frissNav.ElolegUgyletKizarasok.Where(k => k != link).ToArray()
                        : frissNav.ElolegUgyletKizarasok.Append(link).Distinct().ToArray());
                // Redraws the deal display from the freshly assigned ugyletAllapot.
                MutatElolegUgyletet();
                return true;
            }
            catch (Exception hiba)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this), hiba.Message,
                    "Ügyletkapcsolat", MessageBoxButton.OK, MessageBoxImage.None,
                    MessageBoxResult.None);
                return false;
            }
        }

        /// <summary>
        /// Finds the invoice whose SzamlaKulcs equals key and does nothing if there is none. It
        /// then sets the cost filter to that invoice's kind, widens the pairing and source filters,
        /// and only then selects and scrolls to it. Selecting before the filters change could
        /// target a row the list is not showing.
        /// </summary>
        private void MegnyitUgyletBizonylatot(string key)
        {
            if (!UgyletHatokorErvenyes) return;
            var invoice = OsszesSzamlasor.FirstOrDefault(s =>
                NavBejovoTarolo.SzamlaKulcs(s.Kivonat) == key);
            if (invoice == null) return;
            KoltsegSzuro = invoice.Koltsegszamla;
            FrissitKategoriaGombokat();
            FrissitKategoriaElrendezest();
            mindenParositasSzuro.IsChecked = true;
            AlkalmazForrasSzurot(MindenForras, true);
            szamlaLista.SelectedItem = invoice;
            szamlaLista.ScrollIntoView(invoice);
        }

        /// <summary>
        /// Host-supplied save callbacks. While UjBevetelezesMentese is null a new receipt is
        /// blocked, and while BevetelezesVeglegesitese is null the finalize button stays disabled.
        /// </summary>
        internal Func<BevetelezesiMunkalapAdatok, bool> UjBevetelezesMentese
        {
            get; set;
        }
        internal Func<BevetelezesiMunkalapAdatok, bool> BevetelezesVeglegesitese
        {
            get; set;
        }

        /// <summary>
        /// Resolves the receipt of the original invoice for a correction. The NAV keys come from
        /// rows whose Bizonylatszam equals EredetiSzamlaszam from the same partner. Linked receipt
        /// ids are taken from those keys. A result is returned only when exactly one non-voided
        /// receipt matches; zero or several give null.
        /// </summary>
        private NavBevetelezesListaSor EredetiNavBevetelezes()
        {
            if (string.IsNullOrWhiteSpace(szamla?.EredetiSzamlaszam))
                return null;
            var jeloltek = OsszesSzamlasor
                .Where(r => r.Kivonat.Bizonylatszam == szamla.EredetiSzamlaszam
                    && r.Kivonat.PartnerAdoszam == szamla.BeszallitoAdoszam)
                .Select(r => NavBejovoTarolo.SzamlaKulcs(r.Kivonat)).ToHashSet();
            var ids = kapcsolatok?.Kapcsolatok.Where(k =>
                jeloltek.Contains(k.NavSzamlaKulcs))
                .Select(k => k.BevetelezesId).ToHashSet();
            // `== true` turns a null ids set into false. The inner Any also requires the stored
            // BevetelezesKulcs to equal the receipt's current key, so a link whose key no longer
            // matches the receipt is ignored.
            var talalatok = OsszesBevetelezessor.Where(r =>
                    ids?.Contains(r.BevetelezesId) == true
                    && !r.Bizonylat.Ervenytelenitve && kapcsolatok.Kapcsolatok.Any(k =>
                    k.BevetelezesId == r.BevetelezesId
                    && jeloltek.Contains(k.NavSzamlaKulcs)
                    && k.BevetelezesKulcs
                        == NavBevetelezesParositasTarolo.BevetelezesKulcs(
                            r.Bizonylat)))
                .ToArray();
            return talalatok.Length == 1 ? talalatok[0] : null;
        }

        /// <summary>
        /// Returns null in cost mode or without a selected invoice. Otherwise it takes the first
        /// link for the selected invoice's key and returns its receipt if that receipt is neither
        /// closed nor voided and its key still matches the link.
        /// </summary>
        private NavBevetelezesListaSor NyitottNavBevetelezes()
        {
            if (KoltsegSzuro || szamlaLista.SelectedValue is not NavSzamlaKivonat invoice)
                return null;
            var link = kapcsolatok?.Kapcsolatok.FirstOrDefault(k =>
                k.NavSzamlaKulcs == NavBejovoTarolo.SzamlaKulcs(invoice));
            return link != null
                ? OsszesBevetelezessor.FirstOrDefault(r =>
                    r.BevetelezesId == link.BevetelezesId
                    && !r.Bizonylat.Lezart
                    && !r.Bizonylat.Ervenytelenitve
                    && NavBevetelezesParositasTarolo.BevetelezesKulcs(r.Bizonylat)
                        == link.BevetelezesKulcs)
                : null;
        }

        /// <summary>
        /// Finds a saved but still unlinked receipt that looks exactly as
        /// LetrehozBevetelezestNavbol would have created it for this invoice. That is the case
        /// after a save whose Kot call failed. Any failed check returns null, so a normal new
        /// receipt is offered instead.
        /// </summary>
        private NavBevetelezesListaSor KapcsolatraVaroNavBevetelezes()
        {
            if (szamla?.KiallitasDatuma == null || kapcsolatok == null
                || AzonositottForras() is not int forrasId)
            {
                return null;
            }

            // Matches the same source and the same invoice number after TisztitSzamlaszam,
            // ignoring case. Two receipts matching, for example differing only in letter case,
            // give null.
            var tomeg = OsszesBevetelezessor.Where(r =>
                r.Bizonylat.BeszallitoId == forrasId
                && string.Equals(
                    BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(
                        r.Bizonylat.Szamlaszam),
                    BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(
                        szamla.Bizonylatszam),
                    StringComparison.OrdinalIgnoreCase)).ToArray();
            if (tomeg.Length != 1)
                return null;

            var listaelem = tomeg[0];
            var receipt = listaelem.Bizonylat;
            // The receipt must be open and empty, dated on the invoice's issue date, and unlinked.
            // It must also not currently be open for editing.
            if (receipt.Lezart || receipt.Ervenytelenitve
                || receipt.Tetelszam != 0
                || receipt.SzamlaKelte.Date != szamla.KiallitasDatuma.Value.Date
                || kapcsolatok.Kapcsolatok.Any(k =>
                    k.BevetelezesId == receipt.BevetelezesId)
                || (BevetelezesiSzerkesztesNyitva?.Invoke(
                    receipt.BevetelezesId) ?? false))
                return null;
            // Totals are completed through the same KiegeszitForrasOsszegeket call with false that
            // LetrehozBevetelezestNavbol uses, so a receipt created there compares equal here.
            var forrasVegosszegek =
                LELTAR.Szamlazas.BizonylatOsszesito.KiegeszitForrasOsszegeket(
                    szamla.NettoOsszeg, szamla.AfaOsszeg,
                    szamla.BruttoOsszeg, false);
            if (receipt.SzamlaVegosszegek
                != new BevetelezesSzamlaVegosszegek(
                    forrasVegosszegek.Netto,
                    forrasVegosszegek.Brutto))
                return null;
            var jarulekosSor =
                adatbazis.Tables["bevetelezesek"]?.Rows.Find(
                    receipt.BevetelezesId);
            // A missing database row, stored import state or stored advance deductions all mean
            // the receipt has been worked on.
            if (jarulekosSor is null
                || !string.IsNullOrWhiteSpace(System.Convert.ToString(
                    jarulekosSor["excel_import_allapot_json"]))
                || !string.IsNullOrWhiteSpace(System.Convert.ToString(
                    jarulekosSor["nav_eloleg_levonasok_json"])))
                return null;
            var jarulekos = BevetelezesJarulekosKoltsegKezelo.Olvas(
                jarulekosSor, false);
            if (jarulekos.Szallitas.NettoOsszeg != null
                || jarulekos.Csomagolas.NettoOsszeg != null
                || jarulekos.Egyeb.NettoOsszeg != null)
                return null;
            // Any worksheet draft key tied to this receipt disqualifies it.
            if (MunkalapPiszkozatKapcsolatKezelo.KulcsokForrashoz(
                    adatbazis,
                    "Bevetelezes",
                    receipt.BevetelezesId, null).Length != 0)
                return null;
            return listaelem;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one supplies the message; null means a
        /// new or retried receipt may start.
        /// </summary>
        private string UjBevetelezesAkadaly()
        {
            if (UjBevetelezesMentese == null || KoltsegSzuro
                || termekJavitasMenteseFut)
                return "Új árubevételezés most nem indítható.";
            // Comparing Bizonylatszam catches a loaded szamla left over from a different
            // selection.
            if (szamlaLista.SelectedValue is not NavSzamlaKivonat kivonat
                || szamla == null || szamla.Bizonylatszam != kivonat.Bizonylatszam)
                return "Válassz egy betöltött NAV-számlát.";
            // The operation must be CREATE or MODIFY, and NavElolegFelismero must accept the
            // invoice for goods receipt.
            if (szamla == null || szamla.Penznem != "HUF"
                || szamla.Kategoria != "NORMAL"
                || szamla.KiallitasDatuma == null
                || kivonat.Muvelet is not "CREATE" and not "MODIFY"
                || !NavElolegFelismero.AruBevetelezheto(
                    szamla, kivonat.KotegIndex))
                return "Normál, forintban kiállított eredeti számla szükséges.";
            if (parositasTarolo == null || kapcsolatok == null)
                return "A kapcsolatok betöltésre várnak.";
            if (kapcsolatok.Kapcsolatok.Any(k =>
                k.NavSzamlaKulcs == NavBejovoTarolo.SzamlaKulcs(kivonat)))
                return "A számlához már tartozik bevételezés.";
            if (AzonositottForras() is not int forrasId)
                return "Előbb kapcsold a számla partnerét beszerzési forráshoz.";
            // A modification needs the original invoice's receipt resolved uniquely, because
            // LetrehozBevetelezestNavbol passes it to Kot.
            if (kivonat.Muvelet == "MODIFY" && EredetiNavBevetelezes() == null)
                return "Előbb párosítsd az eredeti számlát a bevételezéséhez.";
            // A header conflict is ignored when an awaiting receipt exists: having the same source
            // and cleaned number, that receipt may itself be the conflict, and the retry path
            // reuses it.
            var utkozes = BevetelezesFejlecEllenorzesKezelo.KeresUtkozest(
                adatbazis.Tables["bevetelezesek"], forrasId,
                BevetelezesFejlecEllenorzesKezelo.TisztitSzamlaszam(szamla.Bizonylatszam),
                null);
            return utkozes != null
                && KapcsolatraVaroNavBevetelezes() == null
                    ? utkozes.Uzenet : null;
        }

        /// <summary>
        /// Returns early if the buttons are not yet created. The new-receipt button shows retry
        /// text when an awaiting receipt can be reused, and otherwise new or correction text
        /// depending on EredetiSzamlaszam.
        /// </summary>
        private void FrissitUjBevetelezesGombokat()
        {
            if (ujNavBevetelezesGomb == null
                || bevetelezesVeglegesitesGomb == null) return;
            var akadaly = UjBevetelezesAkadaly();
            ujNavBevetelezesGomb.Content = akadaly == null
                && KapcsolatraVaroNavBevetelezes() != null
                    ? "A mentett bevételezés NAV-kapcsolatának újrapróbálása"
                : string.IsNullOrEmpty(szamla?.EredetiSzamlaszam)
                    ? "Új bevételezés a NAV-számlából" : "Korrekciós bevételezés a NAV-számlából";
            ujNavBevetelezesGomb.IsEnabled = akadaly == null;
            ujNavBevetelezesGomb.ToolTip = null;
            // Finalizing needs an active first level and a selected receipt that is neither closed
            // nor voided; the button is visible only in worksheet mode and only while enabled.
            bool veglegesitheto = AktivElsoSzint() != null
                && bevetelezesLista.SelectedItem is NavBevetelezesListaSor { Bizonylat: { } bizonylat }
                && !bizonylat.Lezart && !bizonylat.Ervenytelenitve;
            bevetelezesVeglegesitesGomb.IsEnabled = veglegesitheto
                && BevetelezesVeglegesitese != null
                && BevetelezesJavitasiAkadaly() == null;
            bevetelezesVeglegesitesGomb.Visibility = BevetelezesiMunkalapMod
                && bevetelezesVeglegesitesGomb.IsEnabled
                    ? Visibility.Visible : Visibility.Collapsed;
            FrissitMunkalapElrendezest();
        }

        /// <summary>
        /// Errors, including blocking messages thrown as InvalidOperationException, go to
        /// MuveletHiba.
        /// </summary>
        private void UjNavBevetelezes_Click(object sender, RoutedEventArgs e)
        {
            try { LetrehozBevetelezestNavbol(); }
            catch (Exception hiba) { MuveletHiba("Új bevételezés", hiba); }
        }

        internal void FolytatNavBevetelezest()
        {
            // Throws if no open receipt is linked to the selected invoice, then requests its
            // worksheet with the invoice key.
            EllenorizAdatbazisCseret(true);
            var row = NyitottNavBevetelezes()
                ?? throw new InvalidOperationException("A számlához nincs nyitott bevételezés.");
            KerBevetelezesiMunkalapot(row.BevetelezesId,
                NavBejovoTarolo.SzamlaKulcs((NavSzamlaKivonat)szamlaLista.SelectedValue));
        }

        /// <summary>
        /// Returns false only when the save callback reports nothing saved, and true otherwise. It
        /// throws on a blocking message or on a failed link.
        /// </summary>
        internal bool LetrehozBevetelezestNavbol()
        {
            EllenorizAdatbazisCseret(true);
            var akadaly = UjBevetelezesAkadaly();
            if (akadaly != null)
                throw new InvalidOperationException(akadaly);
            var kivonat = (NavSzamlaKivonat)szamlaLista.SelectedValue;
            // Null unless the invoice is a modification with a uniquely resolved original receipt.
            var eredeti = EredetiNavBevetelezes()?.Bizonylat;
            var kapcsolodo = KapcsolatraVaroNavBevetelezes()?.Bizonylat;
            // With no reusable receipt, a header is built from the invoice with today's arrival
            // date and saved through the host callback inside parositasTarolo.EllenorzottMuvelet.
            if (kapcsolodo == null)
            {
                var osszesito =
                    LELTAR.Szamlazas.BizonylatOsszesito
                        .KiegeszitForrasOsszegeket(
                            szamla.NettoOsszeg, szamla.AfaOsszeg,
                            szamla.BruttoOsszeg, false);
                var adatok = new BevetelezesiMunkalapAdatok(
                    MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat())
                {
                    BeszallitoId = AzonositottForras(),
                    Szamlaszam = szamla.Bizonylatszam,
                    SzamlaKelte = szamla.KiallitasDatuma.Value.Date,
                    AruBeerkezese = DateTime.Today,
                    SzamlaVegosszegek = new BevetelezesSzamlaVegosszegek(
                        osszesito.Netto, osszesito.Brutto)
                };
                var mentve = false;
                parositasTarolo.EllenorzottMuvelet(kapcsolatok,
                    () => mentve = UjBevetelezesMentese(adatok));
                if (!mentve)
                    return false;
                // The save assigns BevetelezesId; the metadata row read back here is what Kot
                // links.
                kapcsolodo = BevetelezesListaKezelo.KeszitMetaadatot(adatbazis,
                    adatok.BevetelezesId!.Value);
            }
            try
            {
                // If linking fails, the receipt is already saved. On the next attempt
                // KapcsolatraVaroNavBevetelezes can find that same receipt, so no duplicate is
                // created.
                kapcsolatok = parositasTarolo.Kot(kapcsolatok, kapcsolodo,
                    kivonat, null, eredeti);
            }
            catch (Exception kapcsolatHiba)
            {
                FrissitBevetelezesListat();
                throw new InvalidOperationException(
                    "A nyitott bevételezés elkészült: " + kapcsolodo.Bizonylatszam
                    + ". A NAV-kapcsolat mentése nem sikerült. A számla bevételezési gombjával újrapróbálhatod a kapcsolat mentését; új bevételezés nem készül.",
                    kapcsolatHiba);
            }
            // Turning on the all-pairings filter before refreshing keeps the newly linked receipt
            // visible in the list.
            mindenParositasSzuro.IsChecked = true;
            FrissitBevetelezesListat();
            // When the worksheet cannot be opened, the status text points to the resume button
            // instead.
            if (!KerBevetelezesiMunkalapot(kapcsolodo.BevetelezesId,
                    NavBejovoTarolo.SzamlaKulcs(kivonat)))
            {
                allapotSzoveg.Text = "A bevételezés elkészült: " + kapcsolodo.Bizonylatszam
                    + ". A Bevételezés folytatása gombbal megnyitható.";
            }
            return true;
        }

        private void BevetelezesVeglegesitese_Click(object sender, RoutedEventArgs e)
        {
            try { VeglegesitNavBevetelezest(); }
            catch (Exception hiba) { MuveletHiba("Bevételezés véglegesítése", hiba); }
        }

        /// <summary>
        /// Runs the checks, then loads the selected open receipt as a correction, copies the NAV
        /// data and reports what is missing, then saves. Only a failed save returns false. A
        /// failure in the second-level link afterwards does not undo the finalization: it reloads
        /// the pairing and shows the message.
        /// </summary>
        internal bool VeglegesitNavBevetelezest()
        {
            var akadaly = BevetelezesJavitasiAkadaly();
            if (akadaly != null)
                throw new InvalidOperationException(akadaly);
            if (BevetelezesVeglegesitese == null
                || bevetelezesLista.SelectedItem
                    is not NavBevetelezesListaSor
                    {
                        Bizonylat: { Lezart: false } munkalap
                    })
            {
                throw new InvalidOperationException(
                    "Nyitott bevételezés szükséges.");
            }
            termekJavitas = BetoltJavitast(
                BevetelezesListaKezelo.KeszitMetaadatot(adatbazis,
                    munkalap.BevetelezesId),
                true, true);
            AtveszNavAdatokat(out var hiany);
            MutatNavAdatatveteliHibat(hiany);
            if (!MentBevetelezesJavitast(_ => false, true))
                return false;
            try
            {
                if (MasodikSzintMentese(null))
                    allapotSzoveg.Text =
                        "A bevételezés véglegesítve, a készlet elszámolva és a 2. szintű kapcsolat mentve.";
            }
            catch (Exception kapcsolatHiba)
            {
                BetoltParositas(true);
                MutatNavAdatatveteliHibat(
                    "A bevételezés véglegesítve, a készlet elszámolva. " +
                    "A 2. szintű kapcsolat még nem készült el: " +
                    kapcsolatHiba.Message);
            }
            return true;
        }

        internal Func<DataRow, string, bool> KulsoVonalkodHozzaadasa
        {
            get;
            set;
        }
    }
}
