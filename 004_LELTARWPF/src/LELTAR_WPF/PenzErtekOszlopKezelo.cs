/*
 * Builds DataGrid columns that show and edit money values and keeps each column's displays aligned
 * to a shared number of decimal places. Two template variants put a PenzErtekMegjelenito in every
 * cell, one read-only and one with a right-aligned TextBox editor, and a third variant uses a
 * plain formatted text column. All three derive the sort path from the bound field or an explicit
 * sort field, removing any surrounding square brackets. PenzOszlopTizedesIgazitas stores, per
 * column, the largest decimal-place count among the grid's rows in the column's
 * IgazitasiTizedesjegyek property. Displays bind to that property through Csatol, callers can
 * follow it through KovetiOszlopPontossagat, and item or row-value changes are merged into one
 * dispatcher recalculation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// A pénzösszegek megjelenítésére és szerkesztésére szolgáló rácsoszlopokat létrehozó segéd.
    /// </summary>
    internal static class PenzErtekOszlopKezelo
    {
        /// <summary>
        /// Csak olvasható, sablonos megjelenítésű pénzérték-oszlopot hoz létre.
        /// </summary>
        internal static DataGridTemplateColumn Letrehoz(
            object fejlec,
            string kotottMezo,
            DataGridLength szelesseg,
            string? rendezoMezo = null,
            string utotag = "Ft")
        {
            // One-way is enough because the cell template only displays the value; the clipboard
            // gets its own binding to the same field.
            var kotodes = new Binding(kotottMezo)
            {
                Mode = BindingMode.OneWay
            };
            // Width is always Auto and the requested width only becomes MinWidth, so the column
            // can grow to fit its content but never shrink below that width.
            return new DataGridTemplateColumn
            {
                Header = fejlec,
                CellTemplate = LetrehozMegjelenitoSablont(kotodes, utotag),
                ClipboardContentBinding = new Binding(kotottMezo),
                SortMemberPath = KeszitRendezoMezot(kotottMezo, rendezoMezo),
                Width = DataGridLength.Auto,
                MinWidth = KiszamitMinimumSzelesseget(szelesseg, utotag),
                IsReadOnly = true
            };
        }

        /// <summary>
        /// Egyszerű, formázott szöveggel megjelenítő, csak olvasható pénzérték-oszlopot hoz létre.
        /// </summary>
        internal static DataGridTextColumn LetrehozEgyszeru(
            object fejlec,
            string kotottMezo,
            string? rendezoMezo = null,
            string utotag = "Ft")
        {
            var megjelenitoStilus = UiStilusEroforrasKezelo.Kotelezo("LeltarPenzErtekEgyszeruTextBlockStilus");
            // The format groups thousands and shows up to 28 decimals without trailing zeros, so
            // 1234.50 becomes 1234.5 with the display culture's group separator, followed by a
            // space and the suffix; a blank suffix also drops the space.
            return new DataGridTextColumn
            {
                Header = fejlec,
                Binding = new Binding(kotottMezo)
                {
                    StringFormat = string.IsNullOrWhiteSpace(utotag) ? "{0:#,0.############################}" : "{0:#,0.############################} " + utotag,
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                ElementStyle = megjelenitoStilus,
                SortMemberPath = KeszitRendezoMezot(kotottMezo, rendezoMezo),
                IsReadOnly = true
            };
        }

        /// <summary>
        /// Kézzel szerkeszthető pénzérték-oszlopot hoz létre.
        /// </summary>
        internal static DataGridTemplateColumn LetrehozSzerkesztheto(
            object fejlec,
            string kotottMezo,
            DataGridLength szelesseg,
            Style szerkesztoStilus,
            string? rendezoMezo = null,
            string utotag = "")
        {
            // The display and the editor each get their own binding because a template column
            // needs a separate one for each template.
            var megjelenitoKotodes = new Binding(kotottMezo)
            {
                Mode = BindingMode.OneWay
            };
            // Each keystroke is written back to the source, and display and parsing both use the
            // same culture; the format has no suffix, so the edited text never contains one.
            var szerkesztoKotodes = new Binding(kotottMezo)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                StringFormat = "{0:#,0.############################}",
                ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
            };

            return new DataGridTemplateColumn
            {
                Header = fejlec,
                CellTemplate = LetrehozMegjelenitoSablont(megjelenitoKotodes, utotag),
                CellEditingTemplate = LetrehozSzerkesztoSablont(szerkesztoKotodes, szerkesztoStilus),
                ClipboardContentBinding = new Binding(kotottMezo),
                SortMemberPath = KeszitRendezoMezot(kotottMezo, rendezoMezo),
                Width = DataGridLength.Auto,
                MinWidth = KiszamitMinimumSzelesseget(szelesseg, utotag),
                IsReadOnly = false
            };
        }

        // Érvényes abszolút szélesség esetén azt adja vissza, különben az utótagtól függő alapértéket.
        private static double KiszamitMinimumSzelesseget(DataGridLength kertSzelesseg, string utotag)
        {
            // Only a positive, finite, absolute pixel width is kept: DataGridLength(120) gives
            // 120, while Auto, star widths and 0 fall through to the default.
            if (kertSzelesseg.IsAbsolute && !double.IsNaN(kertSzelesseg.Value) && !double.IsInfinity(kertSzelesseg.Value) && kertSzelesseg.Value > 0)
            {
                return kertSzelesseg.Value;
            }

            // With the default "Ft" suffix the fallback is 60; with a blank suffix it is 40.
            return string.IsNullOrWhiteSpace(utotag) ? 40 : 60;
        }

        /// <summary>
        /// Chooses the sort path: the explicit sort field when it is not blank, otherwise the bound
        /// field.
        /// </summary>
        private static string KeszitRendezoMezot(string kotottMezo, string? rendezoMezo)
        {
            var mezo = string.IsNullOrWhiteSpace(rendezoMezo) ? kotottMezo : rendezoMezo;
            // Indexer-style paths are unwrapped: "[Ar]" becomes "Ar" and "[]" becomes empty, while
            // a lone "[" is too short and stays unchanged.
            if (!string.IsNullOrEmpty(mezo) && mezo.Length >= 2 && mezo[0] == '[' && mezo[^1] == ']')
            {
                return mezo[1..^1];
            }

            // The result is null only when the bound field itself is null, and that case becomes
            // an empty string.
            return mezo ?? "";
        }

        /// <summary>
        /// The factory creates a new PenzErtekMegjelenito for each cell, with the value bound and
        /// the suffix fixed.
        /// </summary>
        private static DataTemplate LetrehozMegjelenitoSablont(Binding kotodes, string utotag)
        {
            var tartalom = new FrameworkElementFactory(typeof(PenzErtekMegjelenito));
            tartalom.SetBinding(PenzErtekMegjelenito.ErtekProperty, kotodes);
            // A null suffix is stored as an empty string.
            tartalom.SetValue(PenzErtekMegjelenito.UtotagProperty, utotag ?? "");
            tartalom.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            tartalom.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            tartalom.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(5, 0, 5, 0));
            // The display takes no mouse input, so clicks fall through to the cell beneath it.
            tartalom.SetValue(System.Windows.UIElement.IsHitTestVisibleProperty, false);
            return new DataTemplate
            {
                VisualTree = tartalom
            };
        }

        private static DataTemplate LetrehozSzerkesztoSablont(Binding kotodes, Style szerkesztoStilus)
        {
            var tartalom = new FrameworkElementFactory(typeof(TextBox));
            tartalom.SetBinding(TextBox.TextProperty, kotodes);
            tartalom.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            tartalom.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

            // Without a style the TextBox keeps its default look.
            if (szerkesztoStilus != null)
            {
                tartalom.SetValue(FrameworkElement.StyleProperty, szerkesztoStilus);
            }

            return new DataTemplate
            {
                VisualTree = tartalom
            };
        }
    }

    /// <summary>
    /// Egy pénzérték-oszlop sorait figyeli, és az oszlopon tárolja a sorok értékei közül
    /// a legtöbb tizedesjegyet, hogy a megjelenítők egységesen igazodhassanak.
    /// </summary>
    internal sealed class PenzOszlopTizedesIgazitas
    {
        /// <summary>
        /// Holds one instance per column for as long as the column object is alive; whoever reaches
        /// a column first, Csatol or KovetiOszlopPontossagat, fixes the path that is read.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridColumn, PenzOszlopTizedesIgazitas> oszlopok = new();
        private readonly DataGrid racs;
        private readonly DataGridColumn oszlop;
        private readonly string[] utvonal;
        /// <summary>
        /// Only the first path segment is watched on each row, so a change deeper inside a nested
        /// object does not trigger a recalculation.
        /// </summary>
        private readonly string figyeltTulajdonsag;
        /// <summary>
        /// Property descriptors are cached by runtime type, so each row type is looked up only
        /// once.
        /// </summary>
        private readonly Dictionary<Type, System.ComponentModel.PropertyDescriptorCollection> tulajdonsagok = new();
        /// <summary>
        /// Rows are compared by reference, so rows that override Equals are still tracked one by
        /// one.
        /// </summary>
        private HashSet<System.ComponentModel.INotifyPropertyChanged> figyeltSorok = new(ReferenceEqualityComparer.Instance);
        private bool frissitesUtemezve;
        private Action<int, bool>? pontossagFrissitese;

        private PenzOszlopTizedesIgazitas(DataGrid racs, DataGridColumn oszlop, string? utvonal)
        {
            this.racs = racs;
            this.oszlop = oszlop;
            // Examples: null, "" or "." gives an empty path, so the row itself is the value;
            // "[Ar]" gives the single segment "Ar"; "A.B" gives "A" then "B".
            this.utvonal = string.IsNullOrEmpty(utvonal) || utvonal == "."
                ? Array.Empty<string>()
                : utvonal.StartsWith('[') && utvonal.EndsWith(']')
                    ? new[] { utvonal[1..^1] }
                    : utvonal.Split('.');
            this.figyeltTulajdonsag = this.utvonal.Length == 0 ? "" : this.utvonal[0];
            // The weak event manager keeps the grid's item collection from holding this instance;
            // the first calculation then runs at once.
            System.Collections.Specialized.CollectionChangedEventManager.AddHandler(racs.Items, SorokValtoztak);
            Frissit();
        }

        /// <summary>
        /// Az oszlop tizedes-pontosságát követi a SortMemberPath alapján, és minden változáskor
        /// meghívja a megadott frissítést a tizedesjegyek számával és azzal, hogy van-e sor.
        /// </summary>
        internal static void KovetiOszlopPontossagat(DataGrid racs, DataGridColumn oszlop, Action<int, bool> frissites)
        {
            // An existing instance for the column is reused, even if it was created from a binding
            // path by Csatol.
            var irany = oszlopok.GetValue(oszlop, kulcs => new PenzOszlopTizedesIgazitas(racs, kulcs, kulcs.SortMemberPath));
            // Only the latest callback is kept; a second subscriber replaces the first.
            irany.pontossagFrissitese = frissites;
            // The caller gets the current stored count at once, 0 if none is set, and whether the
            // grid has any items.
            frissites((int?)oszlop.GetValue(PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty) ?? 0, racs.Items.Count > 0);
        }

        /// <summary>
        /// A cellában lévő megjelenítőt az oszlopához tartozó igazításhoz köti, ha az érték
        /// egyszerű, konverter és külön forrás nélküli kötéssel érkezik.
        /// </summary>
        internal static void Csatol(PenzErtekMegjelenito megjelenito)
        {
            var ertekKotes = BindingOperations.GetBinding(megjelenito, PenzErtekMegjelenito.ErtekProperty);
            // Only a plain path binding on the data context qualifies, because the width is
            // recalculated by reading that same path from every row directly.
            if (ertekKotes == null || ertekKotes.Converter != null
                || ertekKotes.Source != null || ertekKotes.RelativeSource != null
                || !string.IsNullOrEmpty(ertekKotes.ElementName))
            {
                return;
            }

            DataGridColumn? oszlop = null;
            // Walks up the visual tree: a cell supplies the column, and the first DataGrid reached
            // ends the walk; if no grid is found, nothing is attached.
            for (var faelem = VisualTreeHelper.GetParent(megjelenito); faelem != null; faelem = VisualTreeHelper.GetParent(faelem))
            {
                if (faelem is DataGridCell cella)
                {
                    oszlop = cella.Column;
                }
                else if (faelem is DataGrid racs)
                {
                    // A display outside any cell is skipped, and a display already bound to this
                    // column is not bound again.
                    if (oszlop == null || BindingOperations.GetBinding(megjelenito, PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty)?.Source == oszlop)
                    {
                        return;
                    }

                    oszlopok.GetValue(oszlop, kulcs => new PenzOszlopTizedesIgazitas(racs, kulcs, ertekKotes.Path?.Path));
                    // Binding to the column's property means each later Frissit result reaches
                    // every attached display.
                    BindingOperations.SetBinding(megjelenito, PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty,
                        new Binding
                        {
                            Source = oszlop,
                            Path = new PropertyPath(PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty),
                            Mode = BindingMode.OneWay
                        });
                    return;
                }
            }
        }

        private void SorokValtoztak(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => UtemezFrissitest();

        private void SorErtekeValtozott(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            => UtemezFrissitest();

        private void UtemezFrissitest()
        {
            // Several changes before the callback runs lead to a single recalculation.
            if (frissitesUtemezve)
            {
                return;
            }

            frissitesUtemezve = true;
            // DataBind priority runs the recalculation together with the other pending binding
            // work.
            racs.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, Frissit);
        }

        private void Frissit()
        {
            // The flag is cleared first, so changes raised during this pass schedule a new one.
            frissitesUtemezve = false;
            var legnagyobb = 0;
            var latottSorok = new HashSet<System.ComponentModel.INotifyPropertyChanged>(ReferenceEqualityComparer.Instance);
            foreach (var sor in racs.Items)
            {
                // Duplicate rows are counted once, and only rows not already watched get a
                // handler; rows without change notification are still measured but not watched.
                if (sor is System.ComponentModel.INotifyPropertyChanged ertesitettSor && latottSorok.Add(ertesitettSor) && !figyeltSorok.Contains(ertesitettSor))
                {
                    System.ComponentModel.PropertyChangedEventManager.AddHandler(ertesitettSor, SorErtekeValtozott, figyeltTulajdonsag);
                }

                // Only decimal values are measured; any other value type reaches
                // TizedesjegyekSzama as null.
                legnagyobb = Math.Max(legnagyobb, PenzErtekMegjelenito.TizedesjegyekSzama(OlvasErteket(sor) as decimal?));
            }

            // Rows that have left the grid are unsubscribed, so they no longer trigger
            // recalculations.
            foreach (var regiSor in figyeltSorok)
            {
                if (!latottSorok.Contains(regiSor))
                {
                    System.ComponentModel.PropertyChangedEventManager.RemoveHandler(regiSor, SorErtekeValtozott, figyeltTulajdonsag);
                }
            }
            figyeltSorok = latottSorok;
            oszlop.SetValue(PenzErtekMegjelenito.IgazitasiTizedesjegyekProperty, legnagyobb);
            // The second argument tells whether the grid has any items at all.
            pontossagFrissitese?.Invoke(legnagyobb, racs.Items.Count > 0);
        }

        /// <summary>
        /// Follows the path one segment at a time and returns null as soon as a step yields null or
        /// a segment is missing; an empty path returns the row itself.
        /// </summary>
        private object? OlvasErteket(object sor)
        {
            object? jelenlegi = sor;
            foreach (var mezo in utvonal)
            {
                if (jelenlegi == null)
                {
                    return null;
                }

                if (jelenlegi is System.Data.DataRowView rowView)
                {
                    // DataRowView values are read by column name, and a missing column gives null
                    // instead of throwing.
                    jelenlegi = rowView.Row.Table.Columns.Contains(mezo) ? rowView[mezo] : null;
                    continue;
                }

                var tipus = jelenlegi.GetType();
                if (!tulajdonsagok.TryGetValue(tipus, out var tulajdonsagGyujtemeny))
                {
                    tulajdonsagok[tipus] = tulajdonsagGyujtemeny = System.ComponentModel.TypeDescriptor.GetProperties(tipus);
                }
                // TypeDescriptor also finds custom descriptors; the name match is case-sensitive.
                jelenlegi = tulajdonsagGyujtemeny.Find(mezo, false)?.GetValue(jelenlegi);
            }
            return jelenlegi;
        }
    }
}
