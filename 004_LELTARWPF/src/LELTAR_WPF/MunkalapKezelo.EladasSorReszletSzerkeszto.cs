/*
 * Builds the closing controls for a sale worksheet and an inline editor that opens under one
 * selected sale line in a DataGrid. The closing panel's radio buttons write the chosen document
 * type, payment mode and invoice form into the worksheet state, and its buttons raise the closing
 * events with that state read at click time. BeallitEladasSorReszletSzerkesztest gives a grid an
 * empty row-details placeholder, and NyitEladasSorReszletSzerkesztot fills it with an editor built
 * by LetrehozEladasSorReszletSzerkesztot. The field _aktivEladasSorReszletSzerkeszto holds the one
 * open editor, and the grid's row-details events check it before they show that editor.
 * MentEladasSorReszletSzerkesztot validates the editor's text boxes, passes the values to
 * MentEladasTetelSzerkesztest and closes the editor on success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    /// <summary>
    /// Builds a read-only "Bruttó érték" column whose cell shows a PenzErtekMegjelenito with the
    /// suffix "Ft", filled by EladasBruttoErtekConverter.
    /// </summary>
    private System.Windows.Controls.DataGridTemplateColumn LetrehozEladasBruttoErtekOszlop()
    {
        // The MultiBinding calls the converter again whenever any of its four sources changes, so
        // changing EladasSorOsszegFrissitesProperty on this control recomputes every visible cell
        // even when no row column changed.
        var bindingCsoport = new MultiBinding
        {
            Converter = new EladasBruttoErtekConverter(this),
            ConverterCulture = LELTAR.Shared.PenzugyiErtekKezelo.KijelzesiKultura
        };
        bindingCsoport.Bindings.Add(new Binding("BRUTTO"));
        bindingCsoport.Bindings.Add(new Binding("mennyiség"));
        // A Binding with no path passes the row item itself to the converter as the third value.
        bindingCsoport.Bindings.Add(new Binding());
        bindingCsoport.Bindings.Add(new Binding { Source = this, Path = new PropertyPath(EladasSorOsszegFrissitesProperty) });

        var penzMegjelenito = new FrameworkElementFactory(typeof(PenzErtekMegjelenito));
        penzMegjelenito.SetBinding(PenzErtekMegjelenito.ErtekProperty, bindingCsoport);
        penzMegjelenito.SetValue(PenzErtekMegjelenito.UtotagProperty, "Ft");
        penzMegjelenito.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        penzMegjelenito.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        penzMegjelenito.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 5, 0));
        // With hit testing off, mouse clicks go to the cell under the display rather than to the
        // display.
        penzMegjelenito.SetValue(UIElement.IsHitTestVisibleProperty, false);

        return new System.Windows.Controls.DataGridTemplateColumn
        {
            Header = "Bruttó érték",
            CellTemplate = new DataTemplate { VisualTree = penzMegjelenito },
            Width = System.Windows.Controls.DataGridLength.Auto,
            MinWidth = 155,
            IsReadOnly = true,
            CanUserSort = false,
            SortMemberPath = "BruttoErtek"
        };
    }

    /// <summary>
    /// Builds four horizontal rows: the document-type choices, the payment choices, the
    /// invoice-form choices with the receipt and set-aside buttons, and the invoice close button.
    /// It then syncs their state with FrissitEladasiValasztoFelulet.
    /// </summary>
    private System.Windows.Controls.StackPanel LetrehozUjEladasLezarasiValasztot(
        MunkalapAllapot munkalap)
    {
        var panel = LetrehozJobbOldaliLezarasPanelt();
        var eladasValasztoSor = LetrehozEladasValasztoSort();
        // These row fields must be set before the HozzaadMasodikEladasValasztast and
        // HozzaadSzamlaFormaValasztast calls below, because those helpers append their buttons to
        // these rows.
        eladasMasodikValasztasSor = LetrehozEladasValasztoSort();
        eladasHarmadikValasztasSor = LetrehozEladasValasztoSort();
        eladasNegyedikValasztasSor = LetrehozEladasValasztoSort();

        var bizonylatTipusok = new[] { "Nyugta", "Számla", "Szállítólevél" };
        // Each iteration of foreach has its own bizonylatTipus variable, so each lambda passes its
        // own type. For example, the "Számla" button always passes "Számla".
        foreach (var bizonylatTipus in bizonylatTipusok)
        {
            var eladasValasztoGomb = LetrehozEladasValasztoGomb(
                bizonylatTipus,
                "EladasiBizonylatTipus",
                () => ValasztEladasiBizonylatTipust(munkalap, bizonylatTipus));
            // The dictionary maps each button to its type so the buttons can be matched to the
            // current choice later.
            eladasBizonylatTipusGombok[eladasValasztoGomb] = bizonylatTipus;
            eladasValasztoSor.Children.Add(eladasValasztoGomb);
        }

        // Of the four payment buttons, only the Készpénz button is kept in a field. The other
        // returned buttons are reachable only through eladasMasodikValasztasGombok.
        eladasKeszpenzValasztasGomb = HozzaadMasodikEladasValasztast(
            munkalap,
            "Készpénz",
            "keszpenz");
        HozzaadMasodikEladasValasztast(munkalap, "Bankkártya", "bankkartya");
        HozzaadMasodikEladasValasztast(munkalap, "Átutalás", "atutalas");
        HozzaadMasodikEladasValasztast(munkalap, "Hitel", "hitel");
        HozzaadSzamlaFormaValasztast(munkalap, "A4 – normál számla", "NORMAL");
        HozzaadSzamlaFormaValasztast(munkalap, "80 mm – egyszerűsített számla", "SIMPLIFIED");
        // The lambda reads EladasiAdatok and FizetesiVagyRendezesiMod when it is clicked, so the
        // current choice is passed, not the one in place when the panel was built. The last
        // argument is false here and true for the printing variant below.
        eladasNyugtaLezarasGomb = LetrehozEladasMuveletGomb("Lezárás", munkalap, () =>
            NyugtaLezarasaKerve?.Invoke(
                munkalap.EladasiAdatok,
                munkalap.EladasiLezarasiValasztas.FizetesiVagyRendezesiMod,
                false));
        eladasHarmadikValasztasSor.Children.Add(eladasNyugtaLezarasGomb);
        eladasNyugtaNyomtatassalLezarasGomb = LetrehozEladasMuveletGomb(
            "Lezárás nyomtatással",
            munkalap,
            () => NyugtaLezarasaKerve?.Invoke(
                munkalap.EladasiAdatok,
                munkalap.EladasiLezarasiValasztas.FizetesiVagyRendezesiMod,
                true));
        eladasHarmadikValasztasSor.Children.Add(eladasNyugtaNyomtatassalLezarasGomb);
        eladasSzallitolevelFelreteszGomb = LetrehozEladasMuveletGomb(
            "Félretesz",
            munkalap,
            () =>
            {
                // The chosen mode is copied into the sale data before the event is raised, so the
                // handler receives data that already carries it.
                munkalap.EladasiAdatok.UjTetelElviteliRendezes =
                    munkalap.EladasiLezarasiValasztas.FizetesiVagyRendezesiMod;
                SzallitolevelRogziteseKerve?.Invoke(munkalap.EladasiAdatok);
            });
        eladasHarmadikValasztasSor.Children.Add(eladasSzallitolevelFelreteszGomb);
        // The invoice close also passes SzamlaKategoria, which the receipt close buttons do not
        // send.
        eladasSzamlaLezarasGomb = LetrehozEladasMuveletGomb("Lezárás", munkalap, () =>
            SzamlaLezarasaKerve?.Invoke(
                munkalap.EladasiAdatok,
                munkalap.EladasiLezarasiValasztas.FizetesiVagyRendezesiMod,
                munkalap.EladasiLezarasiValasztas.SzamlaKategoria));
        eladasNegyedikValasztasSor.Children.Add(eladasSzamlaLezarasGomb);

        panel.Children.Add(eladasValasztoSor);
        panel.Children.Add(eladasMasodikValasztasSor);
        panel.Children.Add(eladasHarmadikValasztasSor);
        panel.Children.Add(eladasNegyedikValasztasSor);

        FrissitEladasiValasztoFelulet(munkalap);
        return panel;
    }

    private static System.Windows.Controls.StackPanel LetrehozEladasValasztoSort()
    {
        return new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
    }

    /// <summary>
    /// Creates a styled radio button in the given group. FindResource throws if
    /// "LeltarRadioButtonStilus" cannot be found. Click also fires when the user clicks an already
    /// checked button, so the action can run again for the same choice.
    /// </summary>
    private System.Windows.Controls.RadioButton LetrehozEladasValasztoGomb(
        string felirat,
        string csoportNev,
        Action muvelet)
    {
        var gomb = new System.Windows.Controls.RadioButton
        {
            Content = felirat,
            GroupName = csoportNev,
            Margin = new Thickness(0, 0, 6, 0),
            Style = (Style)FindResource("LeltarRadioButtonStilus")
        };

        // A rádiógombok egység- és kedvezménymezőkből is
        // kiléphetnek, miközben a bizonylattípus-választó
        // fizikailag a sor felett marad.
        SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(
            gomb,
            true);

        // The action is run from Click, so setting IsChecked in code does not run it.
        gomb.Click += (sender, e) => muvelet();
        return gomb;
    }

    /// <summary>
    /// Adds a button to the second row under the shared group "EladasMasodikValasztas". A click
    /// stores the value first, then refreshes the panel and the closing button state, so both
    /// refreshes read the new choice.
    /// </summary>
    private System.Windows.Controls.RadioButton HozzaadMasodikEladasValasztast(
        MunkalapAllapot munkalap,
        string felirat,
        string ertek)
    {
        var gomb = LetrehozEladasValasztoGomb(
            felirat,
            "EladasMasodikValasztas",
            () =>
            {
                munkalap.EladasiLezarasiValasztas.ValasztMasodikDontest(ertek);
                FrissitEladasiValasztoFelulet(munkalap);
                FrissitLezarasiGombAllapot();
            });

        // The button is mapped to its value, such as "keszpenz" or "hitel", so it can be matched
        // to the stored choice later.
        eladasMasodikValasztasGombok[gomb] = ertek;
        eladasMasodikValasztasSor.Children.Add(gomb);
        return gomb;
    }

    /// <summary>
    /// Works like HozzaadMasodikEladasValasztast but stores an invoice form ("NORMAL" or
    /// "SIMPLIFIED") in its own group. It puts the button in the third row and returns nothing.
    /// </summary>
    private void HozzaadSzamlaFormaValasztast(
        MunkalapAllapot munkalap,
        string felirat,
        string ertek)
    {
        var gomb = LetrehozEladasValasztoGomb(
            felirat,
            "EladasSzamlaForma",
            () =>
            {
                munkalap.EladasiLezarasiValasztas.ValasztSzamlaFormat(ertek);
                FrissitEladasiValasztoFelulet(munkalap);
                FrissitLezarasiGombAllapot();
            });

        eladasSzamlaFormaGombok[gomb] = ertek;
        eladasHarmadikValasztasSor.Children.Add(gomb);
    }

    /// <summary>
    /// Applies the new document type to the worksheet and updates the automatic reverse-VAT state.
    /// Both redraws run last, so they show the updated worksheet.
    /// </summary>
    private void ValasztEladasiBizonylatTipust(
        MunkalapAllapot munkalap,
        string mod)
    {
        MunkalapUzletiLogika.AllitEladasiBizonylatTipust(munkalap, mod);
        FrissitAutomatikusForditottAfa(munkalap);
        RajzolMunkalapGombokat();
        RajzolAktivMunkalapot();
    }

    /// <summary>
    /// Returns without doing anything if either argument is null. Otherwise it sets the button's
    /// right margin to EladasMuveletGombKoz and appends the button.
    /// </summary>
    private static void HozzaadEladasMuveletGombot(
        JobbFelsoAkadalytKeruloPanel? muveletek,
        System.Windows.Controls.Button? gomb)
    {
        if (muveletek == null || gomb == null)
        {
            return;
        }

        gomb.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
        muveletek.Children.Add(gomb);
    }

    /// <summary>
    /// Wraps LetrehozMuveletGomb so that the click runs the given action.
    /// </summary>
    private System.Windows.Controls.Button LetrehozEladasMuveletGomb(
        string felirat,
        MunkalapAllapot munkalap,
        Action muvelet)
    {
        var gomb = LetrehozMuveletGomb(felirat);

        // A lezárási gomb elfogadó abban az esetben is, amikor a
        // kassza részletes eladássora éppen szerkesztés alatt van.
        SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(
            gomb,
            true);
        gomb.Click += (sender, e) => muvelet();
        return gomb;
    }

    /// <summary>
    /// Prepares a grid for the inline editor. Row details start collapsed, and the details template
    /// is only an empty ContentControl tagged EladasSorReszletHelyTag. The editor content comes
    /// from the active editor state, never from the template.
    /// </summary>
    private void BeallitEladasSorReszletSzerkesztest(
        MunkalapAllapot? munkalap,
        System.Windows.Controls.DataGrid racs)
    {
        if (munkalap?.EladasiAdatok == null || racs == null)
        {
            return;
        }

        racs.RowDetailsVisibilityMode =
            System.Windows.Controls.DataGridRowDetailsVisibilityMode.Collapsed;
        var helyTemplate = new FrameworkElementFactory(typeof(ContentControl));
        helyTemplate.SetValue(
            System.Windows.Controls.Control.HorizontalContentAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch);
        helyTemplate.SetValue(
            System.Windows.Controls.Control.VerticalContentAlignmentProperty,
            System.Windows.VerticalAlignment.Stretch);
        helyTemplate.SetValue(FrameworkElement.TagProperty, EladasSorReszletHelyTag);
        racs.RowDetailsTemplate = new DataTemplate { VisualTree = helyTemplate };
        // Row details containers can be created for any row, so the editor is placed only when the
        // active state belongs to this grid and to this exact DataRow. Any other placeholder is
        // emptied so it cannot show another row's editor.
        racs.LoadingRowDetails += (sender, e) =>
        {
            var hely = e.DetailsElement as ContentControl;
            var allapot = _aktivEladasSorReszletSzerkeszto;
            if (hely == null || allapot == null
                || !ReferenceEquals(allapot.Racs, racs)
                || !(e.Row.Item is DataRowView sorNezet)
                || !ReferenceEquals(allapot.Sor, sorNezet.Row))
            {
                if (hely != null)
                {
                    hely.Content = null;
                }

                return;
            }

            // The state keeps the current row view and placeholder, so later code reaches the
            // editor through the container now on screen.
            allapot.SorNezet = sorNezet;
            allapot.Hely = hely;
            hely.Content = allapot.Tartalom;
        };
        // A WPF element can have only one parent. Clearing Content here lets the same editor
        // content go into a new placeholder later, and the state forgets this placeholder only if
        // it was the one in use.
        racs.UnloadingRowDetails += (sender, e) =>
        {
            if (e.DetailsElement is ContentControl hely)
            {
                hely.Content = null;
                var allapot = _aktivEladasSorReszletSzerkeszto;
                if (ReferenceEquals(allapot?.Hely, hely))
                {
                    allapot!.Hely = null;
                }
            }
        };
        // When the grid leaves the visual tree, an editor that belongs to this grid is closed.
        racs.Unloaded += (sender, e) =>
        {
            var allapot = _aktivEladasSorReszletSzerkeszto;
            if (ReferenceEquals(allapot?.Racs, racs))
            {
                BezarEladasSorReszletSzerkesztot(allapot!);
            }
        };
    }

    /// <summary>
    /// Returns true when an editor for the selected row is open and focused. It returns false when
    /// the worksheet is not active, no live DataRowView is selected, the current editor cannot be
    /// accepted, or the editor cannot be shown.
    /// </summary>
    private bool NyitEladasSorReszletSzerkesztot(
        MunkalapAllapot munkalap,
        System.Windows.Controls.DataGrid racs,
        string kezdoFokuszOszlop)
    {
        if (munkalap?.EladasiAdatok == null || racs == null
            || !ReferenceEquals(aktivMunkalap, munkalap)
            || !(racs.SelectedItem is DataRowView kijeloltSorNezet)
            || kijeloltSorNezet.Row.RowState == DataRowState.Deleted
            || kijeloltSorNezet.Row.RowState == DataRowState.Detached)
        {
            return false;
        }

        // When the editor is already open on the same row, only the focus moves to the requested
        // column.
        if (_aktivEladasSorReszletSzerkeszto is { } aktivAllapot
            && ReferenceEquals(aktivAllapot.Racs, racs)
            && ReferenceEquals(aktivAllapot.Sor, kijeloltSorNezet.Row))
        {
            FokuszalEladasSorReszletSzerkesztore(aktivAllapot, kezdoFokuszOszlop);
            return true;
        }

        // Only one editor can be open, so the current one must be accepted before another row is
        // opened. If accepting fails, the current editor stays open.
        if (!ElfogadAktivEladasSorReszletSzerkesztot())
        {
            return false;
        }

        // UpdateLayout after the scroll makes the grid create the row container at once, so
        // ContainerFromItem below can find it.
        racs.ScrollIntoView(kijeloltSorNezet);
        racs.UpdateLayout();

        if (!(racs.ItemContainerGenerator.ContainerFromItem(kijeloltSorNezet) is DataGridRow sor))
        {
            FelhasznaloiUzenetKerve?.Invoke(
                "A kijelölt eladási sor szerkesztője nem nyitható meg.",
                "Tétel szerkesztése",
                MessageBoxImage.Warning);
            return false;
        }

        var allapot = LetrehozEladasSorReszletSzerkesztot(
            racs,
            kijeloltSorNezet,
            munkalap.EladasiAdatok);
        // The state must be active before the details are made visible. The LoadingRowDetails
        // handler compares against this field and would empty the placeholder otherwise.
        _aktivEladasSorReszletSzerkeszto = allapot;
        racs.SetDetailsVisibilityForItem(kijeloltSorNezet, System.Windows.Visibility.Visible);
        racs.UpdateLayout();

        // LoadingRowDetails may have set Hely during UpdateLayout. If not, the placeholder is
        // searched for inside the row container.
        var hely = allapot.Hely ?? KeresEladasSorReszletHelyet(sor);
        if (hely == null)
        {
            // The editor is closed before the warning, so no unplaced editor remains active.
            BezarEladasSorReszletSzerkesztot(allapot);
            FelhasznaloiUzenetKerve?.Invoke(
                "A kijelölt eladási sor szerkesztője nem jeleníthető meg.",
                "Tétel szerkesztése",
                MessageBoxImage.Warning);
            return false;
        }

        allapot.Hely = hely;
        hely.Content = allapot.Tartalom;

        // A bontott szerkesztő teljes blokkja látszódjon, ne csak a sor
        // alapértelmezett magassága.
        racs.ScrollIntoView(kijeloltSorNezet);
        FokuszalEladasSorReszletSzerkesztore(allapot, kezdoFokuszOszlop);
        // MutatKibontottSort is called after focusing, once the details content is in place.
        DataGridGorgetes.MutatKibontottSort(racs, kijeloltSorNezet);
        return true;
    }

    /// <summary>
    /// Builds the editor's text boxes from the row's current values, lays them out under the grid's
    /// columns with an error line and buttons below, and wires the live calculations, input limits
    /// and keys. It does not make the editor active; the caller does that.
    /// </summary>
    private EladasSorReszletSzerkesztoAllapot LetrehozEladasSorReszletSzerkesztot(
        System.Windows.Controls.DataGrid racs,
        DataRowView sorNezet,
        EladasiMunkalapAdatok eladasiAdatok)
    {
        var sor = sorNezet.Row;

        var eredetiBrutto = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(MunkalapUzletiLogika.SorEredetiBruttoEgysegar(sor)),
            "EladasSorSzerkeszto.EredetiBrutto");
        var mennyiseg = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(EladasDecimalisErtek(sor, "mennyiség")),
            "EladasSorSzerkeszto.Mennyiseg");
        var kedvezmenySzazalek = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(EladasDecimalisErtek(sor, "kedvezmeny_szazalek")),
            "EladasSorSzerkeszto.KedvezmenySzazalek");
        var kedvezmenyEgysegOsszeg = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(EladasDecimalisErtek(sor, "kedvezmeny_egysegosszeg")),
            "EladasSorSzerkeszto.KedvezmenyEgysegOsszeg");
        var brutto = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(EladasDecimalisErtek(sor, "BRUTTO")),
            "EladasSorSzerkeszto.Brutto");
        // BruttoErtek is shown read-only and cannot take focus, so Enter and Tab pass over it.
        var bruttoErtek = LetrehozSorReszletTextBoxot(
            FormazEladasMezot(EladasBruttoErtekSzamitott(sor)),
            "EladasSorSzerkeszto.BruttoErtek");
        bruttoErtek.IsReadOnly = true;
        bruttoErtek.Focusable = false;
        var hiba = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        KotiSzovegSzinCsoporthoz(hiba, "Hiba");

        var tartalom = new Grid
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 2, 0, 6),
            Tag = "EladasSorSzerkeszto"
        };

        // Az adatok ugyanazon oszlopszélességeket kapják, mint a fölötte
        // lévő eredetitételek táblájának.
        foreach (var oszlop in racs.Columns)
        {
            tartalom.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(SorReszletOszlopSzelesseg(oszlop))
            });
        }

        tartalom.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        tartalom.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        // Each field goes into the column whose grid column matches the given name, so the order
        // of these calls does not set the order on screen.
        HozzaadSorReszletMezot(tartalom, racs, "mennyiség", mennyiseg);
        HozzaadSorReszletMezot(tartalom, racs, "eredeti_brutto_egysegar", eredetiBrutto);
        HozzaadSorReszletMezot(tartalom, racs, "kedvezmeny_szazalek", kedvezmenySzazalek);
        HozzaadSorReszletMezot(
            tartalom,
            racs,
            "kedvezmeny_egysegosszeg",
            kedvezmenyEgysegOsszeg);
        HozzaadSorReszletMezot(tartalom, racs, "BRUTTO", brutto);
        HozzaadSorReszletMezot(tartalom, racs, "BruttoErtek", bruttoErtek);

        var alkalmaz = LetrehozMuveletGomb("Alkalmaz");
        alkalmaz.Tag = "EladasSorSzerkeszto.Alkalmaz";
        var megse = LetrehozMuveletGomb("Mégse");
        megse.Margin = new Thickness(8, 0, 0, 0);
        megse.Tag = "EladasSorSzerkeszto.Megse";

        // A hibacímke széles értelmezési tartományt kapjon, hogy a szöveget ne
        // vágja el, mielőtt az sortörésre kényszerülne.
        var muveletekEsHiba = new Grid { Margin = new Thickness(2, 8, 2, 0) };
        muveletekEsHiba.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        muveletekEsHiba.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        muveletekEsHiba.Children.Add(hiba);
        var muveletek = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        muveletek.Children.Add(alkalmaz);
        muveletek.Children.Add(megse);
        Grid.SetColumn(muveletek, 1);
        muveletekEsHiba.Children.Add(muveletek);
        Grid.SetRow(muveletekEsHiba, 1);
        // The span is kept at least 1, because WPF does not accept a column span of 0 when the
        // grid has no columns.
        Grid.SetColumnSpan(
            muveletekEsHiba,
            Math.Max(1, racs.Columns.Count));
        tartalom.Children.Add(muveletekEsHiba);

        var reszletAllapot = new EladasSorReszletSzerkesztoAllapot
        {
            Racs = racs,
            SorNezet = sorNezet,
            Sor = sor,
            EladasiAdatok = eladasiAdatok,
            Tartalom = tartalom,
            Mennyiseg = mennyiseg,
            Brutto = brutto,
            EredetiBrutto = eredetiBrutto,
            KedvezmenySzazalek = kedvezmenySzazalek,
            KedvezmenyEgysegOsszeg = kedvezmenyEgysegOsszeg,
            BruttoErtek = bruttoErtek,
            Hiba = hiba
        };
        // LayoutUpdated fires after layout passes on the UI thread, not only this element's, so
        // the column widths follow any later resizing of the grid's columns.
        tartalom.LayoutUpdated += (sender, e) =>
            SzinkronizalSorReszletOszlopokat(racs, tartalom);

        BeviteliKorlatKezelo.Korlatoz(
            mennyiseg,
            LELTAR.Szamlazas.BeviteliMezoosztaly.Menny);
        BeviteliKorlatKezelo.Korlatoz(
            brutto,
            LELTAR.Szamlazas.BeviteliMezoosztaly.Osszeg);
        BeviteliKorlatKezelo.Korlatoz(
            eredetiBrutto,
            LELTAR.Szamlazas.BeviteliMezoosztaly.Osszeg);
        BeviteliKorlatKezelo.Korlatoz(
            kedvezmenySzazalek,
            LELTAR.Szamlazas.BeviteliMezoosztaly.Kedvezmeny);
        BeviteliKorlatKezelo.Korlatoz(
            kedvezmenyEgysegOsszeg,
            LELTAR.Szamlazas.BeviteliMezoosztaly.Osszeg);
        // The discount handlers are added before the handlers below, so on the same text box they
        // run first. A quantity edit recomputes the discount amount before the total is refreshed.
        BekotEladasSorReszletEloSzamitast(reszletAllapot);

        foreach (var valtozoMezo in new[] { mennyiseg, eredetiBrutto, brutto, kedvezmenySzazalek, kedvezmenyEgysegOsszeg })
        {
            valtozoMezo.TextChanged += (sender, e) =>
            {
                // The total is updated only while EredetiBrutto holds a number of 0 or more. For
                // example, "abc" or "-5" empties BruttoErtek and passes an empty price text to
                // FrissitSzerkesztettEladasOsszeget.
                var bruttoErtekModositasAlapjaErvenyes = TryParseDecimalBevitel(
                    eredetiBrutto.Text,
                    out var eredetiBruttoErtek)
                    && eredetiBruttoErtek >= 0;
                if (!bruttoErtekModositasAlapjaErvenyes)
                {
                    bruttoErtek.Text = "";
                }

                FrissitSzerkesztettEladasOsszeget(
                    sor,
                    mennyiseg.Text,
                    bruttoErtekModositasAlapjaErvenyes ? brutto.Text : "");
            };
        }

        alkalmaz.Click += (sender, e) => MentEladasSorReszletSzerkesztot(reszletAllapot);
        megse.Click += (sender, e) => BezarEladasSorReszletSzerkesztot(reszletAllapot);

        // The preview event runs before the text boxes' own KeyDown handlers, so Escape closes
        // from any field. Ctrl+Enter saves and, being marked handled, keeps the Enter chain from
        // moving focus as well.
        tartalom.PreviewKeyDown += (sender, e) =>
        {
            if (e.Key == Key.Escape)
            {
                BezarEladasSorReszletSzerkesztot(reszletAllapot);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter
                && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                MentEladasSorReszletSzerkesztot(reszletAllapot);
                e.Handled = true;
            }
        };

        // Mennyiség → eredeti bruttó egységár → bruttó egységár → % → Ft.
        // Az utolsó mező mentést kezdeményez, nem hoz létre újabb beviteli sort.
        KotEnterLancot(mennyiseg, eredetiBrutto);
        KotEnterLancot(eredetiBrutto, brutto);
        KotEnterLancot(brutto, kedvezmenySzazalek);
        KotEnterLancot(kedvezmenySzazalek, kedvezmenyEgysegOsszeg);
        // Enter in the last field saves instead of moving focus.
        kedvezmenyEgysegOsszeg.KeyDown += (sender, e) =>
        {
            if (e.Key == Key.Enter)
            {
                MentEladasSorReszletSzerkesztot(reszletAllapot);
                e.Handled = true;
            }
        };

        return reszletAllapot;
    }

    /// <summary>
    /// Enter moves focus to the next box and selects its text, so typing replaces the old value.
    /// Marking it handled stops further Enter processing.
    /// </summary>
    private static void KotEnterLancot(
        System.Windows.Controls.TextBox forras,
        System.Windows.Controls.TextBox kovetkezo)
    {
        forras.KeyDown += (sender, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            kovetkezo.Focus();
            kovetkezo.SelectAll();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Keeps the discount percent and the discount amount in step, with both computed from
    /// EredetiBrutto, and records in UtolsoModositottOszlopNev which of the two the user edited
    /// last. The shared flag stops each write from firing the other handler again.
    /// </summary>
    private static void BekotEladasSorReszletEloSzamitast(
        EladasSorReszletSzerkesztoAllapot allapot)
    {
        const string szazalekOszlop = "kedvezmeny_szazalek";
        const string osszegOszlop = "kedvezmeny_egysegosszeg";
        var szinkronizalasFolyamatban = false;

        // Recomputes the amount from the percent. When EredetiBrutto is empty, not a number or
        // negative, the amount is emptied.
        void SzamolOsszegetSzazalekbol()
        {
            if (szinkronizalasFolyamatban)
            {
                return;
            }

            if (!TryParseDecimalBevitel(allapot.EredetiBrutto.Text, out var egysegAr)
                || egysegAr < 0)
            {
                allapot.KedvezmenyEgysegOsszeg.Text = "";
                return;
            }

            EladasiKedvezmenyLogika.TryOlvasSzazalek(
                allapot.KedvezmenySzazalek.Text,
                out var szazalek,
                out _,
                out _);
            var kedvezmeny = EladasiKedvezmenyLogika.SzazalekbolOsszeg(
                egysegAr,
                szazalek);
            // The flag is set around the write, so the amount handler sees it and returns without
            // turning the amount back into a percent.
            szinkronizalasFolyamatban = true;
            allapot.KedvezmenyEgysegOsszeg.Text = FormazEladasMezot(kedvezmeny);
            szinkronizalasFolyamatban = false;
        }

        allapot.KedvezmenySzazalek.TextChanged += (sender, e) =>
        {
            if (szinkronizalasFolyamatban)
            {
                return;
            }

            allapot.UtolsoModositottOszlopNev = szazalekOszlop;
            SzamolOsszegetSzazalekbol();
            (sender as System.Windows.Controls.TextBox)?.ClearValue(System.Windows.Controls.Validation.ErrorTemplateProperty);
        };

        allapot.KedvezmenyEgysegOsszeg.TextChanged += (sender, e) =>
        {
            if (szinkronizalasFolyamatban)
            {
                return;
            }

            allapot.UtolsoModositottOszlopNev = osszegOszlop;
            // The reverse direction works the same way: an unusable EredetiBrutto empties the
            // percent, and a usable one recomputes the percent from the amount.
            if (!TryParseDecimalBevitel(allapot.EredetiBrutto.Text, out var egysegAr)
                || egysegAr < 0)
            {
                allapot.KedvezmenySzazalek.Text = "";
                return;
            }

            EladasiKedvezmenyLogika.TryOlvasOsszeg(
                allapot.KedvezmenyEgysegOsszeg.Text,
                out var osszeg,
                out _,
                out _);
            var szazalek = EladasiKedvezmenyLogika.OsszegbolSzazalek(
                egysegAr,
                osszeg);
            szinkronizalasFolyamatban = true;
            allapot.KedvezmenySzazalek.Text = FormazEladasMezot(szazalek);
            szinkronizalasFolyamatban = false;
            (sender as System.Windows.Controls.TextBox)?.ClearValue(System.Windows.Controls.Validation.ErrorTemplateProperty);
        };

        // A change to the price or quantity recomputes the amount from the percent, so the percent
        // is kept and the amount follows.
        allapot.Brutto.TextChanged += (sender, e) => SzamolOsszegetSzazalekbol();
        allapot.EredetiBrutto.TextChanged += (sender, e) => SzamolOsszegetSzazalekbol();
        allapot.Mennyiseg.TextChanged += (sender, e) => SzamolOsszegetSzazalekbol();
    }

    /// <summary>
    /// Returns true when there is nothing to save or the save succeeded, and false when a field is
    /// invalid or the save reports an error, in which case the editor stays open. A state that is
    /// no longer the active one counts as done.
    /// </summary>
    private bool MentEladasSorReszletSzerkesztot(
        EladasSorReszletSzerkesztoAllapot allapot)
    {
        if (allapot == null || !ReferenceEquals(_aktivEladasSorReszletSzerkeszto, allapot))
        {
            return true;
        }

        // If the row was deleted or detached while being edited, the editor is closed without
        // saving.
        if (allapot.Sor.RowState == DataRowState.Deleted
            || allapot.Sor.RowState == DataRowState.Detached)
        {
            BezarEladasSorReszletSzerkesztot(allapot);
            return true;
        }

        // Each failed check returns through JelezEladasSorReszletHibat, which receives the box to
        // mark. The fields are checked in this order, and the first failure stops the save.
        if (!TryParseDecimalBevitel(allapot.Mennyiseg.Text, out var mennyiseg))
        {
            return JelezEladasSorReszletHibat(
                allapot,
                "A mennyiség érvénytelen.",
                allapot.Mennyiseg);
        }

        if (!TryParseDecimalBevitel(allapot.Brutto.Text, out var brutto))
        {
            return JelezEladasSorReszletHibat(
                allapot,
                "A bruttó egységár nem lehet negatív.",
                allapot.Brutto);
        }

        if (!TryParseDecimalBevitel(allapot.EredetiBrutto.Text, out var eredetiBrutto)
            || eredetiBrutto < 0)
        {
            return JelezEladasSorReszletHibat(
                allapot,
                "A kedvezmény nélküli bruttó egységár nem lehet üres vagy negatív.",
                allapot.EredetiBrutto);
        }

        // The final-input check on the percent box runs only if SzazalekKezzelModositva is set.
        // Both discount fields are then read through TryOlvasEladasKedvezmenyMezot.
        if (allapot.SzazalekKezzelModositva
            && !BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(
                allapot.KedvezmenySzazalek,
                out var kedvezmenySzazalekUzenet))
        {
            return JelezEladasSorReszletHibat(
                allapot,
                kedvezmenySzazalekUzenet,
                allapot.KedvezmenySzazalek);
        }

        if (!TryOlvasEladasKedvezmenyMezot(
            allapot.KedvezmenySzazalek,
            out var kedvezmenySzazalek))
        {
            return JelezEladasSorReszletHibat(
                allapot,
                "A kedvezmény 0 és 100 közötti százalék lehet.",
                allapot.KedvezmenySzazalek);
        }

        if (!TryOlvasEladasKedvezmenyMezot(
            allapot.KedvezmenyEgysegOsszeg,
            out var kedvezmenyEgysegOsszeg))
        {
            return JelezEladasSorReszletHibat(
                allapot,
                "A forintkedvezmény nem lehet negatív.",
                allapot.KedvezmenyEgysegOsszeg);
        }

        // Csak a fent felsorolt mezők mennek tovább, nem a DataGrid számított oszlopai.
        var tetelOszlopErtekek = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["mennyiség"] = mennyiseg,
            ["BRUTTO"] = brutto,
            ["eredeti_brutto_egysegar"] = eredetiBrutto,
            ["kedvezmeny_szazalek"] = kedvezmenySzazalek,
            ["kedvezmeny_egysegosszeg"] = kedvezmenyEgysegOsszeg
        };

        // UtolsoModositottOszlopNev is passed along to tell which discount field the user changed
        // last. A non-blank return value is an error message.
        var hiba = MentEladasTetelSzerkesztest(
            allapot.EladasiAdatok,
            allapot.Sor,
            tetelOszlopErtekek,
            allapot.UtolsoModositottOszlopNev);
        if (!string.IsNullOrWhiteSpace(hiba))
        {
            MutatAdatbeviteliHibat(allapot.Hiba, hiba);
            return false;
        }

        // The editor is closed before the total labels are refreshed.
        BezarEladasSorReszletSzerkesztot(allapot);
        FrissitEladasOsszegFeliratokat();
        return true;
    }
}
