/*
 * Builds, entirely in code, a dialog for one saved delivery note that shows its debt, lets the
 * user settle items whose payment status is unknown as cash or credit, record a later payment, and
 * revoke a recorded payment. The constructor lays out the controls, registers the named ones, and
 * ends with Frissit, which each action calls again to re-read the transaction table and recompute
 * what is listed and enabled. Tisztaz, Rogzit and Visszavon share the folyamatban flag and write
 * failures into the hiba text block. VoltValtozas and ValtozottFizetettseg record whether any save
 * happened.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>Utólagos befizetés és utólagosan kijelölt befizetések ellenőrzött visszavonása.</summary>
internal sealed class SzallitolevelBefizetesWindow : Window
{
    /// <summary>
    /// kulcs is created once per window and passed with every Rogzit attempt, so repeated attempts
    /// from this window carry the same key; ment and mentFizetettseget are the save callbacks
    /// handed on to the handler calls.
    /// </summary>
    private readonly DataSet db; private readonly int id; private readonly Action ment, mentFizetettseget; private readonly Guid kulcs = Guid.NewGuid();
    private readonly TextBox input = new() { Name = "BefizetesOsszeg", MinWidth = 220, Padding = new Thickness(7), Margin = new Thickness(0, 6, 0, 10) };
    private readonly TextBlock tartozas = new() { Margin = new Thickness(0, 8, 0, 10) }, hiba = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ListBox lista = new() { MaxHeight = 180, MinHeight = 48, DisplayMemberPath = nameof(Elem.Felirat) };
    private readonly ListBox ismeretlenLista = new() { Name = "IsmeretlenTetelek", SelectionMode = SelectionMode.Extended, MaxHeight = 170,
        DisplayMemberPath = nameof(IsmeretlenTetel.Felirat), Margin = new Thickness(0, 6, 0, 4) };
    private readonly StackPanel tisztazasPanel = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly Button fizetve, hitel;
    private readonly Button mindentFizetett, rogzites;
    /// <summary>
    /// folyamatban makes a second action return at once while one is running; mindent is true only
    /// while the input holds the text filled in by the "Mindent fizetett" button.
    /// </summary>
    private bool folyamatban, mindent;

    internal bool VoltValtozas { get; private set; }
    internal bool ValtozottFizetettseg { get; private set; }

    public SzallitolevelBefizetesWindow(DataSet db, int id, Action ment, Action mentFizetettseget)
    {
        // The open-note check runs before any field is set, so for a closed note the constructor
        // throws and no window is built.
        SzallitolevelBefizetesKezelo.EllenorizNyitott(db, id);
        this.db = db; this.id = id;
        this.ment = ment ?? throw new ArgumentNullException(nameof(ment));
        this.mentFizetettseget = mentFizetettseget ?? throw new ArgumentNullException(nameof(mentFizetettseget));
        Title = "Szállítólevél – utólagos befizetés";
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window gets its own NameScope so RegisterName works for controls created in code;
        // names must be unique in it, so the names passed to Gomb must not repeat.
        NameScope.SetNameScope(this, new NameScope()); RegisterName(input.Name, input);
        MaxHeight = SystemParameters.WorkArea.Height;

        var doboz = new StackPanel { Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = doboz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Rows.Find looks the note up by primary key, so the szallitolevelek table needs a primary
        // key on which id is found.
        doboz.Children.Add(new TextBlock
        {
            Text = Convert.ToString(db.Tables["szallitolevelek"]!.Rows.Find(id)!["bizonylatszam"]),
            FontSize = 23, FontWeight = FontWeights.SemiBold
        });
        doboz.Children.Add(tartozas);
        doboz.Children.Add(hiba);
        tisztazasPanel.Children.Add(new TextBlock { Text = "Ismeretlen fizetettségű tételek", FontWeight = FontWeights.SemiBold });
        tisztazasPanel.Children.Add(new TextBlock { Text = "Több tétel kijelöléséhez kattints a Ctrl vagy a Shift nyomva tartásával.", TextWrapping = TextWrapping.Wrap });
        RegisterName(ismeretlenLista.Name, ismeretlenLista);
        tisztazasPanel.Children.Add(ismeretlenLista);
        var gombok = new WrapPanel();
        fizetve = Gomb("IsmeretlenFizetveGomb", "Fizetve", () => Tisztaz("keszpenz"));
        hitel = Gomb("IsmeretlenHitelGomb", "Hitel", () => Tisztaz("hitel"));
        gombok.Children.Add(fizetve); gombok.Children.Add(hitel);
        tisztazasPanel.Children.Add(gombok);
        // Both settle buttons are enabled only while at least one unknown item is selected.
        ismeretlenLista.SelectionChanged += (_, _) => fizetve.IsEnabled = hitel.IsEnabled = ismeretlenLista.SelectedItems.Count > 0;
        doboz.Children.Add(tisztazasPanel);

        doboz.Children.Add(new TextBlock { Text = "A vevő által fizetett összeg (Ft)" });
        doboz.Children.Add(input);
        // Any edit clears mindent, so typed amounts are checked again for decimal places in
        // Rogzit.
        input.TextChanged += (_, _) => mindent = false;
        var muveletek = new WrapPanel();
        // Setting input.Text raises TextChanged, which clears mindent, so mindent = true must come
        // after the assignment; the formatted debt then skips the precision check.
        mindentFizetett = Gomb("MindentFizetettGomb", "Mindent fizetett", () => { input.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(Tartozas()); mindent = true; input.Focus(); input.SelectAll(); });
        // IsDefault lets Enter trigger Rogzit.
        rogzites = Gomb("RogzitesGomb", "Befizetés rögzítése", Rogzit); rogzites.IsDefault = true;
        muveletek.Children.Add(mindentFizetett); muveletek.Children.Add(rogzites);
        doboz.Children.Add(muveletek);
        doboz.Children.Add(new TextBlock
        {
            Text = "A befizetés a mentett szállítólevél tartozását csökkenti. A szállítólevél nyitva marad; a munkalap új, még nem mentett tételei nem kerülnek ebbe a rendezésbe.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12)
        });
        doboz.Children.Add(new TextBlock { Text = "Befizetések" });
        doboz.Children.Add(lista);
        doboz.Children.Add(Gomb("VisszavonasGomb", "Téves befizetés visszavonása", Visszavon));
        // IsCancel closes the window on click or Escape without a handler.
        var bezaras = new Button { Content = "Bezárás", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 8, 0, 0) };
        doboz.Children.Add(bezaras);
        Frissit();
    }
    /// <summary>
    /// The debt is computed from the tranzakciok table on every call, never cached.
    /// </summary>
    private decimal Tartozas() => SzallitolevelBizonylatKezelo.AktualisTartozas(db.Tables["tranzakciok"]!, id);
    private Button Gomb(string nev, string felirat, Action action)
    {
        var gomb = new Button { Name = nev, Content = felirat, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 4, 8, 4) };
        RegisterName(nev, gomb); gomb.Click += (_, _) => action();
        return gomb;
    }

    /// <summary>
    /// Rebuilds both lists, the debt label and the enabled state from the current DataSet.
    /// </summary>
    private void Frissit()
    {
        var kivalasztottIndex = ismeretlenLista.SelectedIndex;
        // Groups unknown-status transactions by document line, so one entry stands for all rows of
        // a line; e.g. two rows of 2 and 3 units on one line give one entry showing 5.
        var ismeretlenTetelek = SzallitolevelBizonylatKezelo.IsmeretlenFizetettseguTranzakciok(db.Tables["tranzakciok"]!, id)
            .GroupBy(SzallitolevelBizonylatKezelo.BizonylatSorAzonosito)
            .Select(csoport =>
            {
                var sor = csoport.First();
                // A missing date shows as a dash.
                var datum = sor.Field<DateTime?>("idopont")?.ToString("yyyy:MM:dd") ?? "—";
                var mennyiseg = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(csoport.Sum(sor => sor.Field<decimal?>("mennyiseg") ?? 0M));
                // TrimEnd drops the trailing space when the unit is empty.
                var me = $"{mennyiseg} {sor["me"]}".TrimEnd();
                return new IsmeretlenTetel(csoport.Key, $"{sor["termek_nev"]} · {me} · {datum}");
            })
            .ToArray();
        ismeretlenLista.ItemsSource = ismeretlenTetelek;
        tisztazasPanel.Visibility = ismeretlenTetelek.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Keeps the previous position, clamped: index 4 with 3 items now selects index 2, and -1
        // becomes 0.
        ismeretlenLista.SelectedIndex = ismeretlenTetelek.Length == 0 ? -1 : Math.Clamp(kivalasztottIndex, 0, ismeretlenTetelek.Length - 1);
        if (ismeretlenLista.SelectedItem is IsmeretlenTetel kivalasztott) ismeretlenLista.ScrollIntoView(kivalasztott);
        var mostani = Tartozas();
        // Payment entry needs both an empty unknown list and no unknown status reported by
        // VanIsmeretlenFizetettseg.
        var egyebTartozas = ismeretlenTetelek.Length == 0 && !SzallitolevelBizonylatKezelo.VanIsmeretlenFizetettseg(db.Tables["tranzakciok"]!, id);
        tartozas.Text = (ismeretlenTetelek.Length != 0 ? "Ismert tartozás: " : "Aktuális tartozás: ") + PenzugyiErtekKezelo.FormazMegjelenitesre(mostani) + " Ft";
        // Amount entry stays disabled while unknown status remains or the debt is zero or less.
        mindentFizetett.IsEnabled = rogzites.IsEnabled = input.IsEnabled = egyebTartozas && mostani > 0;
        lista.ItemsSource = SzallitolevelBefizetesTarolo.Olvas(db, id).Select(b => new Elem(b)).ToArray();
    }
    /// <summary>
    /// rendezes is the settlement value given by the buttons, "keszpenz" or "hitel".
    /// </summary>
    private void Tisztaz(string rendezes)
    {
        if (folyamatban || ismeretlenLista.SelectedItems.Count == 0) return;
        // The selected ids are copied before the table is read again.
        var kijeloltAzonositok = ismeretlenLista.SelectedItems.Cast<IsmeretlenTetel>().Select(tetel => tetel.Azonosito).ToHashSet();
        folyamatban = true;
        try
        {
            SzallitolevelBefizetesKezelo.EllenorizNyitott(db, id);
            var kijeloltTetelek = SzallitolevelBizonylatKezelo.IsmeretlenFizetettseguTranzakciok(db.Tables["tranzakciok"]!, id)
                .GroupBy(SzallitolevelBizonylatKezelo.BizonylatSorAzonosito)
                .Where(csoport => kijeloltAzonositok.Contains(csoport.Key))
                .ToArray();
            // If any selected line no longer has unknown rows the counts differ; the list is
            // refreshed and nothing is saved.
            if (kijeloltTetelek.Length != kijeloltAzonositok.Count)
            {
                Frissit();
                throw new InvalidOperationException("A kijelölt tételek állapota megváltozott. Jelöld ki újra a tisztázandó tételeket.");
            }
            // Groups are flattened so every transaction row of each selected line receives the
            // settlement.
            SzallitolevelBizonylatKezelo.MentIsmeretlenFizetettseget(kijeloltTetelek.SelectMany(csoport => csoport).ToArray(), rendezes, mentFizetettseget);
            VoltValtozas = ValtozottFizetettseg = true;
            hiba.Text = "";
        }
        catch (Exception exp) { hiba.Text = exp.Message; return; }
        finally { folyamatban = false; }
        // Reached only on success, because the catch returns; the mismatch path refreshes before
        // throwing.
        Frissit();
    }

    private void Rogzit()
    {
        // Also returns when Frissit has disabled recording.
        if (folyamatban || !rogzites.IsEnabled) return;
        folyamatban = true;
        try
        {
            // Removes ordinary and non-breaking spaces and turns comma into point: "1 234,50"
            // becomes "1234.50".
            var normalizalt = input.Text.Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
            // Only a leading sign and a decimal point are allowed, so thousands separators or
            // exponents fail parsing.
            if (!decimal.TryParse(normalizalt, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var osszeg) ||
                (!mindent && !BeviteliPontossag.ErvenyesTizedesszam(normalizalt, BeviteliMezoosztaly.Osszeg)))
                throw new InvalidOperationException("Adj meg pozitív összeget, legfeljebb két tizedesjeggyel.");
            // On success DialogResult = true closes the dialog; on failure the catch shows the
            // message and refreshes.
            SzallitolevelBefizetesKezelo.Rogzit(db, id, osszeg, kulcs, ment); VoltValtozas = true; DialogResult = true;
        }
        catch (Exception exp) { hiba.Text = exp.Message; Frissit(); }
        finally { folyamatban = false; }
    }

    private void Visszavon()
    {
        // Returns with no selection or when the selected payment is already revoked.
        if (folyamatban || lista.SelectedItem is not Elem elem || elem.Befizetes.Visszavonva is not null) return;
        // The confirmation defaults to No, so only an explicit Yes continues.
        if (HangtalanMessageBox.Show(this, "A kijelölt téves befizetést visszavonod? Az eredeti rekord megmarad.", Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            folyamatban = true;
            SzallitolevelBefizetesKezelo.Visszavon(db, id, elem.Befizetes.Azonosito, ment);
            VoltValtozas = true; Frissit();
        }
        catch (Exception exp) { hiba.Text = exp.Message; }
        finally { folyamatban = false; }
    }
    /// <summary>
    /// Wraps one payment for the list, adding a revoked marker when Visszavonva is set.
    /// </summary>
    private record Elem(SzallitolevelBefizetes Befizetes)
    {
        public string Felirat => $"{Befizetes.Datum:yyyy:MM:dd HH:mm} · {PenzugyiErtekKezelo.FormazMegjelenitesre(Befizetes.Osszeg)} Ft" +
            (Befizetes.Visszavonva is null ? "" : " · Visszavonva");
    }

    /// <summary>
    /// Azonosito is the document-line group key used to match selections in Tisztaz.
    /// </summary>
    private record IsmeretlenTetel(int Azonosito, string Felirat);
}
