/*
 * Lays out a single row of button-like controls whose captions must fit the available width. On
 * the first measure of each child, its caption, margin, padding and minimum width are cached, and
 * all later width calculations start from those cached values. If the visible children's natural
 * widths are too wide, every child gets compact spacing. The widest caption is then cut one
 * character at a time, with an ellipsis added, until the row fits. Arrange then places the visible
 * children left to right, scaling them down evenly if they are still too wide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// A főablak felső gombmenüsorának panelje: csak a ténylegesen látható gombokat rendezi egy sorba,
    /// a felirat szélességével arányosan. Ha a gombok nem férnek el, tömörebb margót és paddingot kapnak,
    /// és a leghosszabb feliratok végét "…"-ra vágja, amíg a menüsor el nem fér.
    /// </summary>
    public sealed class FelsoMenuGombsorPanel : Panel
    {
        /// <summary>
        /// Entries are added once and never updated or removed, so trimming always restarts from
        /// the full original caption.
        /// </summary>
        private readonly Dictionary<ContentControl, GombAdatok> eredetiek = new Dictionary<ContentControl, GombAdatok>();

        protected override Size MeasureOverride(Size availableSize)
        {
            ContentControl[] gombok = InternalChildren.OfType<ContentControl>().ToArray();

            foreach (ContentControl gomb in gombok)
            {
                if (!eredetiek.ContainsKey(gomb))
                {
                    string felirat = Convert.ToString(gomb.Content);
                    eredetiek.Add(gomb, new GombAdatok(felirat, gomb.Margin, gomb.Padding, gomb.MinWidth));
                    // Keeps the full caption as the automation name even when the visible text is
                    // truncated.
                    AutomationProperties.SetName(gomb, felirat);
                }
            }

            ContentControl[] lathatok = gombok.Where(g => g.Visibility != Visibility.Collapsed).ToArray();
            // Collapsed buttons are included so the loop below resets them to their original
            // caption.
            Dictionary<ContentControl, string> feliratok = gombok.ToDictionary(g => g, g => eredetiek[g].Felirat);

            // Compact mode is chosen from the natural widths; it stays on even when compact
            // spacing alone makes the row fit without trimming.
            bool tomor = lathatok.Sum(g => SzuksegesSzelesseg(g, feliratok[g], false)) > availableSize.Width;
            if (tomor)
            {
                while (lathatok.Sum(g => SzuksegesSzelesseg(g, feliratok[g], true)) > availableSize.Width)
                {
                    ContentControl leghosszabb = lathatok
                        .Where(g => feliratok[g].Length > 1)
                        .OrderByDescending(g => SzuksegesSzelesseg(g, feliratok[g], true))
                        .FirstOrDefault();
                    if (leghosszabb == null)
                    {
                        break;
                    }

                    // Example: "Mentés…" becomes "Mentés", then "Menté", then "Menté…". Once only
                    // one character remains, no ellipsis is added, and the length filter above
                    // stops choosing that button.
                    string rovidebb = feliratok[leghosszabb].TrimEnd('…');
                    rovidebb = rovidebb.Substring(0, rovidebb.Length - 1);
                    feliratok[leghosszabb] = rovidebb.Length > 1 ? rovidebb + "…" : rovidebb;
                }
            }

            double szelesseg = 0d;
            double magassag = 0d;
            foreach (ContentControl gomb in gombok)
            {
                GombAdatok eredeti = eredetiek[gomb];
                string felirat = feliratok[gomb];
                if (!Equals(gomb.Content, felirat))
                {
                    gomb.Content = felirat;
                }

                // These compact values, 0 left and 3 right margin plus 5 horizontal padding, must
                // match the constants 3 and 10 in SzuksegesSzelesseg.
                gomb.Margin = tomor ? new Thickness(0d, eredeti.Margin.Top, 3d, eredeti.Margin.Bottom) : eredeti.Margin;
                gomb.Padding = tomor ? new Thickness(5d, eredeti.Padding.Top, 5d, eredeti.Padding.Bottom) : eredeti.Padding;
                gomb.MinWidth = tomor ? 0d : eredeti.MinWidth;
                // Width excludes the margins because SzuksegesSzelesseg includes them while Width
                // does not.
                gomb.Width = Math.Max(0d, SzuksegesSzelesseg(gomb, felirat, tomor) - gomb.Margin.Left - gomb.Margin.Right);
                gomb.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                szelesseg += gomb.DesiredSize.Width;
                magassag = Math.Max(magassag, gomb.DesiredSize.Height);
            }

            // The row never reports more width than is available; any overflow is handled by
            // scaling in ArrangeOverride.
            return new Size(Math.Min(szelesseg, availableSize.Width), magassag);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            ContentControl[] lathatok = InternalChildren.OfType<ContentControl>()
                .Where(g => g.Visibility != Visibility.Collapsed)
                .ToArray();
            double osszes = lathatok.Sum(g => g.DesiredSize.Width);
            // Example: desired widths totalling 500 with a final width of 400 give 0.8, so each
            // button gets 80% of its desired width.
            double arany = osszes > finalSize.Width ? finalSize.Width / osszes : 1d;
            double x = 0d;
            foreach (ContentControl gomb in lathatok)
            {
                double szelesseg = gomb.DesiredSize.Width * arany;
                gomb.Arrange(new Rect(x, 0d, szelesseg, finalSize.Height));
                x += szelesseg;
            }
            return finalSize;
        }

        /// <summary>
        /// Returns the outer width: text width plus padding and border, at least the original
        /// MinWidth outside compact mode, plus the horizontal margins.
        /// </summary>
        private double SzuksegesSzelesseg(ContentControl gomb, string felirat, bool tomor)
        {
            GombAdatok eredeti = eredetiek[gomb];
            Typeface betutipus = new Typeface(gomb.FontFamily, gomb.FontStyle, gomb.FontWeight, gomb.FontStretch);
            // The brush only affects colour, not the measured width.
            Brush ecset = gomb.Foreground ?? Brushes.Black;
            FormattedText szoveg = new FormattedText(
                felirat,
                CultureInfo.CurrentUICulture,
                gomb.FlowDirection,
                betutipus,
                gomb.FontSize,
                ecset,
                VisualTreeHelper.GetDpi(gomb).PixelsPerDip);
            double tartalom = szoveg.WidthIncludingTrailingWhitespace
                + (tomor ? 10d : eredeti.Padding.Left + eredeti.Padding.Right)
                + gomb.BorderThickness.Left + gomb.BorderThickness.Right;
            return Math.Max(tomor ? 0d : eredeti.MinWidth, tartalom) + (tomor ? 3d : eredeti.Margin.Left + eredeti.Margin.Right);
        }

        private sealed record GombAdatok(string Felirat, Thickness Margin, Thickness Padding, double MinWidth);
    }
}
