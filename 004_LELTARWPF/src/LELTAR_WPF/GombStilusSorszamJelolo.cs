/*
 * Adds a style-based label such as "[B2] Mentés" to buttons: buttons of the same kind that share a
 * Style object show the same number. Aktival registers class handlers and sets an inherited flag
 * on windows. The flag flows down to the buttons, where SorszamEngedelyezeseValtozott and the
 * Loaded handler call AktivalGombot. That call stores the button's original content or binding in
 * attached properties and binds Content to a MultiBinding built on
 * GombStilusSorszamFeliratKonverter. Unloading, a style change or deactivation restores the
 * original. Numbers live in static dictionaries guarded by Szinkron and are never released or
 * reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// Builds the label text from a bracketed group letter and number, followed by the original
    /// content's text when there is any. For example, letter "B", number 3 and content "Mentés"
    /// give "[B3] Mentés", while null or blank content gives just "[B3]".
    /// </summary>
    internal sealed class GombStilusSorszamFelirat
    {
        private readonly object eredetiTartalom;
        private readonly string stilusCsoportJel;

        internal GombStilusSorszamFelirat(object eredetiTartalom, string stilusCsoportJel, int sorszam)
        {
            this.eredetiTartalom = eredetiTartalom;
            this.stilusCsoportJel = stilusCsoportJel ?? string.Empty;
            Sorszam = sorszam;
        }

        internal int Sorszam { get; }

        public override string ToString()
        {
            string? alapFelirat = eredetiTartalom?.ToString();
            string sorszamFelirat = string.Format(CultureInfo.InvariantCulture, "[{0}{1}]", stilusCsoportJel, Sorszam);
            return string.IsNullOrWhiteSpace(alapFelirat)
                ? sorszamFelirat
                : sorszamFelirat + " " + alapFelirat;
        }
    }

    internal sealed class GombStilusSorszamFeliratKonverter : IMultiValueConverter
    {
        internal static readonly GombStilusSorszamFeliratKonverter Peldany = new GombStilusSorszamFeliratKonverter();

        private GombStilusSorszamFeliratKonverter()
        {
        }

        /// <summary>
        /// The values arrive in the order set by LetrehozFeliratKotest: original content, number,
        /// then the button itself. An unset first value is treated as null, a non-int number as 0,
        /// and a missing button as an empty group letter.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object? alapErtek = values.Length > 0 && !ReferenceEquals(values[0], DependencyProperty.UnsetValue)
                ? values[0]
                : null;
            int sorszam = values.Length > 1 && values[1] is int kiolvasottSorszam ? kiolvasottSorszam : 0;
            ButtonBase? gomb = values.Length > 2 ? values[2] as ButtonBase : null;
            string stilusCsoportJel = gomb != null ? GombStilusSorszamJelolo.StilusCsoportJele(gomb) : string.Empty;
            return new GombStilusSorszamFelirat(alapErtek, stilusCsoportJel, sorszam).ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A támogatott gombokat stílusuk betöltési sorrendje szerint azonosítja.
    /// Azonos stílusú gombok azonosító sorszámot kapnak, külön csoportban
    /// CheckBox, RadioButton és ToggleButton, valamint Button. Az osztály
    /// csak megjelenítést módosít, parancsot nem hajt végre.
    /// </summary>
    internal static class GombStilusSorszamJelolo
    {
        private enum StilusCsoport
        {
            Button,
            CheckBox,
            RadioButton,
            ToggleButton
        }

        /// <summary>
        /// One table per group maps a Style object, compared by reference, to its number. This is
        /// why two styles with identical setters still get different numbers.
        /// </summary>
        private static readonly Dictionary<StilusCsoport, Dictionary<object, int>> StilusSorszamok =
            new()
            {
                [StilusCsoport.Button] =
                    new Dictionary<object, int>(ReferenceEqualityComparer.Instance),
                [StilusCsoport.CheckBox] =
                    new Dictionary<object, int>(ReferenceEqualityComparer.Instance),
                [StilusCsoport.RadioButton] =
                    new Dictionary<object, int>(ReferenceEqualityComparer.Instance),
                [StilusCsoport.ToggleButton] =
                    new Dictionary<object, int>(ReferenceEqualityComparer.Instance)
            };

        /// <summary>
        /// This is the next free number in each group, so every group counts independently from 1.
        /// </summary>
        private static readonly Dictionary<StilusCsoport, int> KovetkezoSorszamok =
            new()
            {
                [StilusCsoport.Button] = 1,
                [StilusCsoport.CheckBox] = 1,
                [StilusCsoport.RadioButton] = 1,
                [StilusCsoport.ToggleButton] = 1
            };

        /// <summary>
        /// These are the buttons currently carrying a label; LeallitAktivGombokat uses this set to
        /// undo them all.
        /// </summary>
        private static readonly HashSet<ButtonBase> AktivGombok =
            new(ReferenceEqualityComparer.Instance);

        private static readonly object Szinkron = new();
        /// <summary>
        /// This is read without the lock by the event handlers, so it is volatile to make a change
        /// from Aktival or DeaktivalTeszteleshez visible to them.
        /// </summary>
        private static volatile bool aktivalva;

        /// <summary>
        /// Egyetlen üres statikus kulcs a Button beépített stílusaihoz.
        /// </summary>
        private static readonly object ImplicitButtonStilus = new();

        /// <summary>
        /// Egyetlen üres statikus kulcs a CheckBox beépített stílusaihoz.
        /// </summary>
        private static readonly object ImplicitCheckBoxStilus = new();

        /// <summary>
        /// Egyetlen üres statikus kulcs a RadioButton beépített stílusaihoz.
        /// </summary>
        private static readonly object ImplicitRadioButtonStilus = new();

        /// <summary>
        /// Egyetlen üres statikus kulcs a ToggleButton beépített stílusaihoz.
        /// </summary>
        private static readonly object ImplicitToggleButtonStilus = new();

        private static readonly DependencyPropertyDescriptor StilusTulajdonsag =
            DependencyPropertyDescriptor.FromProperty(FrameworkElement.StyleProperty, typeof(FrameworkElement));

        private static readonly DependencyPropertyDescriptor TartalomTulajdonsag =
            DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

        /// <summary>
        /// This guards against adding the Style and Content change handlers to the same button more
        /// than once.
        /// </summary>
        private static readonly DependencyProperty TulajdonsagokFigyelveProperty =
            DependencyProperty.RegisterAttached(
                "TulajdonsagokFigyelve",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(false));

        /// <summary>
        /// Marks that the instance Loaded and Unloaded handlers are attached, so they are added and
        /// removed only once.
        /// </summary>
        private static readonly DependencyProperty EletciklusFigyelveProperty =
            DependencyProperty.RegisterAttached(
                "EletciklusFigyelve",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(false));

        /// <summary>
        /// Because of the Inherits option, setting this on a window propagates it to every
        /// descendant, and the callback runs for each element whose value changes.
        /// </summary>
        private static readonly DependencyProperty SorszamEngedelyezveProperty =
            DependencyProperty.RegisterAttached(
                "SorszamEngedelyezve",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.Inherits,
                    SorszamEngedelyezeseValtozott));

        private static readonly DependencyProperty SorszamProperty =
            DependencyProperty.RegisterAttached(
                "Sorszam",
                typeof(int),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(0));

        /// <summary>
        /// Az átalakítás előtti tartalom, illetve annak eredeti kötése.
        /// </summary>
        private static readonly DependencyProperty EredetiTartalomProperty =
            DependencyProperty.RegisterAttached(
                "EredetiTartalom",
                typeof(object),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(null));

        /// <summary>
        /// Jelzi, hogy az átalakítás előtti tartalom helyi érték volt-e.
        /// </summary>
        private static readonly DependencyProperty EredetiTartalomHelyiErtekProperty =
            DependencyProperty.RegisterAttached(
                "EredetiTartalomHelyiErtek",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(false));

        /// <summary>
        /// Set while Content holds the label binding. Most restore and refresh paths check it
        /// first.
        /// </summary>
        private static readonly DependencyProperty TartalomAtalakitvaProperty =
            DependencyProperty.RegisterAttached(
                "TartalomAtalakitva",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(false));

        /// <summary>
        /// Set while this class itself rewrites Content or related properties, so that the Style
        /// and Content change handlers ignore the changes it causes.
        /// </summary>
        private static readonly DependencyProperty TartalomModositasProperty =
            DependencyProperty.RegisterAttached(
                "TartalomModositas",
                typeof(bool),
                typeof(GombStilusSorszamJelolo),
                new PropertyMetadata(false));

        /// <summary>
        /// Class handlers can only be registered, never removed, so osztalyEsemenyRegisztralva
        /// makes repeated activation register them once. The Button handler also covers Button
        /// subclasses, and the ToggleButton handler covers CheckBox and RadioButton.
        /// </summary>
        internal static void Aktival()
        {
            lock (Szinkron)
            {
                if (!osztalyEsemenyRegisztralva)
                {
                    EventManager.RegisterClassHandler(
                        typeof(Window),
                        FrameworkElement.SizeChangedEvent,
                        new SizeChangedEventHandler(AblakMereteValtozott),
                        true);
                    EventManager.RegisterClassHandler(
                        typeof(Button),
                        FrameworkElement.LoadedEvent,
                        new RoutedEventHandler(GombBetoltve),
                        true);
                    EventManager.RegisterClassHandler(
                        typeof(ToggleButton),
                        FrameworkElement.LoadedEvent,
                        new RoutedEventHandler(GombBetoltve),
                        true);
                    osztalyEsemenyRegisztralva = true;
                }

                aktivalva = true;
            }

            // This runs outside the lock. Setting the inherited flag calls back into code that
            // takes the lock for each button.
            EngedelyezSorszamotAMarLetezoAblakokon();
        }

        private static bool osztalyEsemenyRegisztralva;

        /// <summary>
        /// Megszünteti a meglévő gombhivatkozásokat és visszaállítja az
        /// eredeti feliratokat.
        /// </summary>
        internal static void DeaktivalTeszteleshez()
        {
            // Cleared first so that the change events triggered by the restoration below are
            // ignored by the handlers. Class handlers stay registered and assigned numbers are
            // kept.
            aktivalva = false;
            LeallitAktivGombokat();
            LetiltSorszamotAMarLetezoAblakokon();
        }

        /// <summary>
        /// A button without its own Style is keyed by its group's implicit key. For example, the
        /// first Button with style S1 gets 1, a Button with S2 gets 2, and another Button with S1
        /// gets 1 again. A CheckBox with S1 starts its own group at 1.
        /// </summary>
        internal static int StilusSorszam(ButtonBase gomb)
        {
            if (gomb == null)
                throw new ArgumentNullException(nameof(gomb));

            StilusCsoport csoport = StilusCsoportja(gomb);
            object kulcs = gomb.Style ?? ImplicitStilusAzonosito(gomb);
            lock (Szinkron)
            {
                Dictionary<object, int> stilusSorszamok = StilusSorszamok[csoport];
                if (!stilusSorszamok.TryGetValue(kulcs, out int sorszam))
                {
                    sorszam = KovetkezoSorszamok[csoport];
                    KovetkezoSorszamok[csoport] = sorszam + 1;
                    stilusSorszamok.Add(kulcs, sorszam);
                }

                return sorszam;
            }
        }

        internal static string StilusKod(ButtonBase gomb)
        {
            if (gomb == null)
                throw new ArgumentNullException(nameof(gomb));

            return StilusCsoportJele(gomb) + StilusSorszam(gomb).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the number only when the button is labelled and its Content still equals the
        /// expected label text; otherwise it returns null.
        /// </summary>
        internal static int? MegjelenitettSorszam(ButtonBase? gomb)
        {
            if (gomb == null || !(bool)gomb.GetValue(TartalomAtalakitvaProperty) || !AktualisSorszamFelirat(gomb))
                return null;

            return (int)gomb.GetValue(SorszamProperty);
        }

        private static void GombBetoltve(object sender, RoutedEventArgs e)
        {
            if (!aktivalva || sender is not ButtonBase gomb)
                return;

            // A button that is no longer eligible, for example one whose skip flag was set in the
            // meantime, has any earlier labelling undone.
            if (!MegjelolendoGomb(gomb))
            {
                LeallitEletciklusFigyelest(gomb);
                return;
            }

            AktivalGombot(gomb);
        }

        private static void AktivalGombot(ButtonBase gomb)
        {
            BiztositEletciklusFigyelest(gomb);
            NyilvantartAktivGombot(gomb);

            if (!(bool)gomb.GetValue(TulajdonsagokFigyelveProperty))
            {
                StilusTulajdonsag?.AddValueChanged(gomb, GombStilusaValtozott);
                TartalomTulajdonsag?.AddValueChanged(gomb, GombTartalmaValtozott);
                gomb.SetValue(TulajdonsagokFigyelveProperty, true);
            }
            // Until this point the button's content is untouched; FrissitFeliratot either converts
            // it or, if it is already converted, only updates the number.
            FrissitFeliratot(gomb);
        }

        private static void AblakMereteValtozott(object sender, SizeChangedEventArgs e)
        {
            if (!aktivalva || sender is not Window ablak)
                return;

            EngedelyezSorszamot(ablak);
        }

        private static void EngedelyezSorszamotAMarLetezoAblakokon()
        {
            Application? alkalmazas = Application.Current;
            // Application.Windows may only be read on the UI thread, so a call from another thread
            // or before the application exists does nothing here.
            if (alkalmazas == null || !alkalmazas.Dispatcher.CheckAccess())
                return;

            foreach (object ablakObjektum in alkalmazas.Windows)
                EngedelyezSorszamot((Window)ablakObjektum);
        }

        private static void LetiltSorszamotAMarLetezoAblakokon()
        {
            Application? alkalmazas = Application.Current;
            if (alkalmazas == null || !alkalmazas.Dispatcher.CheckAccess())
                return;

            foreach (object ablakObjektum in alkalmazas.Windows)
                ((Window)ablakObjektum).ClearValue(SorszamEngedelyezveProperty);
        }

        private static void EngedelyezSorszamot(Window ablak)
        {
            if (!(bool)ablak.GetValue(SorszamEngedelyezveProperty))
                ablak.SetValue(SorszamEngedelyezveProperty, true);
        }

        /// <summary>
        /// The number is recalculated each time, so a button whose style changed picks up its new
        /// style's number through the existing binding.
        /// </summary>
        private static void FrissitFeliratot(ButtonBase gomb)
        {
            int sorszam = StilusSorszam(gomb);
            if (!(bool)gomb.GetValue(TartalomAtalakitvaProperty))
                AtalakitTartalmat(gomb, sorszam);
            else
                gomb.SetValue(SorszamProperty, sorszam);
        }

        private static void AtalakitTartalmat(ButtonBase gomb, int sorszam)
        {
            // All three facts are read before anything is changed, because clearing Content or
            // replacing its binding would lose them.
            bool eredetiTartalomHelyiErtek =
                gomb.ReadLocalValue(ContentControl.ContentProperty) != DependencyProperty.UnsetValue;
            BindingBase? eredetiKotes =
                BindingOperations.GetBindingBase(gomb, ContentControl.ContentProperty);
            object? eredetiTartalom = gomb.Content;

            gomb.SetValue(TartalomModositasProperty, true);
            try
            {
                // An existing binding is moved onto EredetiTartalom, so its source keeps feeding
                // the label and can be put back unchanged on restore.
                if (eredetiKotes != null)
                {
                    gomb.ClearValue(ContentControl.ContentProperty);
                    BindingOperations.SetBinding(gomb, EredetiTartalomProperty, eredetiKotes);
                }
                else
                {
                    gomb.SetValue(EredetiTartalomProperty, eredetiTartalom);
                }

                gomb.SetValue(EredetiTartalomHelyiErtekProperty, eredetiTartalomHelyiErtek);
                gomb.SetValue(TartalomAtalakitvaProperty, true);
                // The number is set before the label binding so that the binding's first
                // evaluation already sees it.
                gomb.SetValue(SorszamProperty, sorszam);
                BindingOperations.SetBinding(
                    gomb,
                    ContentControl.ContentProperty,
                    LetrehozFeliratKotest());
            }
            finally
            {
                gomb.SetValue(TartalomModositasProperty, false);
            }
        }

        private static MultiBinding LetrehozFeliratKotest()
        {
            return new MultiBinding
            {
                Converter = GombStilusSorszamFeliratKonverter.Peldany,
                Mode = BindingMode.OneWay,
                Bindings =
                {
                    new Binding
                    {
                        // Each part binds to the button itself; the third has no path, so it
                        // passes the button so that the converter can choose the group letter.
                        RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                        Path = new PropertyPath(
                            "(0)",
                            EredetiTartalomProperty),
                        Mode = BindingMode.OneWay
                    },
                    new Binding
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                        Path = new PropertyPath(
                            "(0)",
                            SorszamProperty),
                        Mode = BindingMode.OneWay
                    },
                    new Binding
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                        Mode = BindingMode.OneWay
                    }
                }
            };
        }

        /// <summary>
        /// The instance Loaded handler stays attached, so a button that is loaded again is
        /// relabelled through GombBetoltve.
        /// </summary>
        private static void GombEltavolitva(object sender, RoutedEventArgs e)
        {
            if (sender is ButtonBase gomb)
                LeallitTulajdonsagFigyelest(gomb);
        }

        private static void LeallitEletciklusFigyelest(ButtonBase gomb)
        {
            if ((bool)gomb.GetValue(EletciklusFigyelveProperty))
            {
                gomb.Loaded -= GombBetoltve;
                gomb.Unloaded -= GombEltavolitva;
                gomb.SetValue(EletciklusFigyelveProperty, false);
            }

            LeallitTulajdonsagFigyelest(gomb);
        }

        private static void LeallitTulajdonsagFigyelest(ButtonBase gomb)
        {
            if ((bool)gomb.GetValue(TulajdonsagokFigyelveProperty))
            {
                StilusTulajdonsag?.RemoveValueChanged(gomb, GombStilusaValtozott);
                TartalomTulajdonsag?.RemoveValueChanged(gomb, GombTartalmaValtozott);
                gomb.SetValue(TulajdonsagokFigyelveProperty, false);
            }

            VisszaallitEredetiTartalmat(gomb);
            ElfelejtAktivGombot(gomb);
        }

        private static void NyilvantartAktivGombot(ButtonBase gomb)
        {
            lock (Szinkron)
                AktivGombok.Add(gomb);
        }

        private static void ElfelejtAktivGombot(ButtonBase gomb)
        {
            lock (Szinkron)
                AktivGombok.Remove(gomb);
        }

        private static void LeallitAktivGombokat()
        {
            // The set is copied under the lock and processed outside it, because each stop call
            // removes its button from the same set.
            ButtonBase[] gombok;
            lock (Szinkron)
            {
                gombok = new ButtonBase[AktivGombok.Count];
                AktivGombok.CopyTo(gombok);
            }

            foreach (ButtonBase gomb in gombok)
                LeallitEletciklusFigyelest(gomb);
        }

        private static void GombStilusaValtozott(object? sender, EventArgs e)
        {
            if (!aktivalva || sender is not ButtonBase gomb || !gomb.IsLoaded ||
                (bool)gomb.GetValue(TartalomModositasProperty))
                return;

            // The original content is restored before refreshing, so the new style's number is
            // applied to the real content rather than to the old label.
            VisszaallitEredetiTartalmat(gomb);
            FrissitFeliratot(gomb);
        }

        private static void GombTartalmaValtozott(object? sender, EventArgs e)
        {
            // A change to the current label text comes from the label binding itself and is
            // ignored. Any other value is treated as new original content.
            if (!aktivalva || sender is not ButtonBase gomb || !gomb.IsLoaded ||
                (bool)gomb.GetValue(TartalomModositasProperty) ||
                AktualisSorszamFelirat(gomb))
                return;

            // Only the markers are dropped here and the new Content is left in place, so the
            // following FrissitFeliratot captures it as the original.
            ElfelejtEredetiTartalmat(gomb);
            FrissitFeliratot(gomb);
        }

        /// <summary>
        /// Rebuilds the expected label from the stored content and number and compares it with
        /// Content using an ordinal comparison. Content that is not a string never matches.
        /// </summary>
        private static bool AktualisSorszamFelirat(ButtonBase gomb)
        {
            if (!(bool)gomb.GetValue(TartalomAtalakitvaProperty))
                return false;

            string aktualisFelirat = new GombStilusSorszamFelirat(
                gomb.GetValue(EredetiTartalomProperty),
                StilusCsoportJele(gomb),
                (int)gomb.GetValue(SorszamProperty)).ToString();
            return string.Equals(
                gomb.Content as string,
                aktualisFelirat,
                StringComparison.Ordinal);
        }

        private static void ElfelejtEredetiTartalmat(ButtonBase gomb)
        {
            if (!(bool)gomb.GetValue(TartalomAtalakitvaProperty))
                return;

            gomb.SetValue(TartalomModositasProperty, true);
            try
            {
                BindingOperations.ClearBinding(gomb, EredetiTartalomProperty);
                gomb.ClearValue(EredetiTartalomProperty);
                gomb.ClearValue(EredetiTartalomHelyiErtekProperty);
                gomb.ClearValue(TartalomAtalakitvaProperty);
            }
            finally
            {
                gomb.SetValue(TartalomModositasProperty, false);
            }
        }

        private static void VisszaallitEredetiTartalmat(ButtonBase gomb)
        {
            if (!(bool)gomb.GetValue(TartalomAtalakitvaProperty))
                return;

            // The stored binding and value are read before the clears below discard them.
            BindingBase? eredetiKotes =
                BindingOperations.GetBindingBase(gomb, EredetiTartalomProperty);
            object? eredetiTartalom = gomb.GetValue(EredetiTartalomProperty);
            bool eredetiTartalomHelyiErtek =
                (bool)gomb.GetValue(EredetiTartalomHelyiErtekProperty);
            gomb.SetValue(TartalomModositasProperty, true);
            try
            {
                gomb.ClearValue(ContentControl.ContentProperty);
                BindingOperations.ClearBinding(gomb, EredetiTartalomProperty);
                gomb.ClearValue(EredetiTartalomProperty);

                // When the original was neither bound nor local, nothing is set, so the style or
                // default value applies again.
                if (eredetiKotes != null)
                    BindingOperations.SetBinding(
                        gomb,
                        ContentControl.ContentProperty,
                        eredetiKotes);
                else if (eredetiTartalomHelyiErtek)
                    gomb.SetValue(ContentControl.ContentProperty, eredetiTartalom);

                gomb.ClearValue(EredetiTartalomHelyiErtekProperty);
                gomb.ClearValue(TartalomAtalakitvaProperty);
                gomb.ClearValue(SorszamProperty);
            }
            finally
            {
                gomb.SetValue(TartalomModositasProperty, false);
            }
        }

        private static StilusCsoport StilusCsoportja(ButtonBase gomb)
        {
            // CheckBox and RadioButton both derive from ToggleButton, so they must be tested
            // before it; otherwise both would fall into the T group.
            if (gomb is CheckBox)
                return StilusCsoport.CheckBox;
            if (gomb is RadioButton)
                return StilusCsoport.RadioButton;
            if (gomb is ToggleButton)
                return StilusCsoport.ToggleButton;
            return StilusCsoport.Button;
        }

        internal static string StilusCsoportJele(ButtonBase gomb)
        {
            return StilusCsoportja(gomb) switch
            {
                StilusCsoport.CheckBox => "C",
                StilusCsoport.RadioButton => "R",
                StilusCsoport.ToggleButton => "T",
                _ => "B"
            };
        }

        private static object ImplicitStilusAzonosito(ButtonBase gomb)
        {
            return StilusCsoportja(gomb) switch
            {
                StilusCsoport.CheckBox => ImplicitCheckBoxStilus,
                StilusCsoport.RadioButton => ImplicitRadioButtonStilus,
                StilusCsoport.ToggleButton => ImplicitToggleButtonStilus,
                _ => ImplicitButtonStilus
            };
        }

        private static void BiztositEletciklusFigyelest(ButtonBase gomb)
        {
            if ((bool)gomb.GetValue(EletciklusFigyelveProperty))
                return;

            gomb.Loaded += GombBetoltve;
            gomb.Unloaded += GombEltavolitva;
            gomb.SetValue(EletciklusFigyelveProperty, true);
        }

        /// <summary>
        /// Buttons are excluded when they carry the skip flag, belong to a control template, sit
        /// inside a Calendar, or are not exactly one of the four types. Subclasses of those types
        /// are therefore left unlabelled.
        /// </summary>
        private static bool MegjelolendoGomb(ButtonBase gomb)
        {
            if (UiMegjelenesiAllapot.GetGombStilusSorszamKihagyva(gomb))
                return false;

            if (gomb.TemplatedParent != null)
                return false;

            if (NaptarBelsoGomb(gomb))
                return false;

            Type tipus = gomb.GetType();
            if (tipus != typeof(Button) &&
                tipus != typeof(CheckBox) &&
                tipus != typeof(RadioButton) &&
                tipus != typeof(ToggleButton))
            {
                return false;
            }

            return true;
        }

        private static void SorszamEngedelyezeseValtozott(
            DependencyObject elem,
            DependencyPropertyChangedEventArgs e)
        {
            if (elem is not ButtonBase gomb)
                return;

            // A loaded button is labelled at once; one not yet loaded is labelled by the Loaded
            // handler attached here. A false value, or an ineligible button, undoes any labelling.
            if (aktivalva && (bool)e.NewValue && MegjelolendoGomb(gomb))
            {
                BiztositEletciklusFigyelest(gomb);
                if (gomb.IsLoaded)
                    AktivalGombot(gomb);
            }
            else
            {
                LeallitEletciklusFigyelest(gomb);
            }
        }

        /// <summary>
        /// Walks the visual parents up to the root and returns true if any ancestor is a Calendar.
        /// </summary>
        private static bool NaptarBelsoGomb(ButtonBase gomb)
        {
            DependencyObject elem = gomb;
            while (elem != null)
            {
                if (elem is System.Windows.Controls.Calendar)
                    return true;

                elem = VisualTreeHelper.GetParent(elem);
            }

            return false;
        }
    }
}
