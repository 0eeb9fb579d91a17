/*
 * Lays out exactly two children, a label area and an action element, in a shared wrapping region,
 * with the action right-aligned below the labels by default. When the labels are a
 * TermekCimkekPanel whose text blocks are all collapsed, the measure pass replays how its buttons
 * wrap. If the last button row leaves room, the action is lifted onto that row. The vertical
 * position is computed in MeasureOverride and stored for ArrangeOverride.
 */
#nullable disable

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>
    /// A cimkesor és a jobb szélső művelet egy közös, sortörő területre kerül.
    /// Ha a művelet nem fér a gombsor végére, a címkék alá kerül.
    /// </summary>
	    internal sealed class BevetelezesCimkeMuveletSor : Panel
	    {
	        private const double Hezag = 8;
	        /// <summary>
	        /// Top edge of the action; it is set during measure and read in arrange, so arrange
	        /// depends on a prior measure pass.
	        /// </summary>
	        private double muveletY;

	        protected override Size MeasureOverride(Size availableSize)
	        {
            // With any other child count, nothing is measured or arranged.
            if (InternalChildren.Count != 2)
            {
                return new Size(0, 0);
            }
            UIElement cimkek = InternalChildren[0];
            UIElement muvelet = InternalChildren[1];
            Size korlatlanMeret = new Size(availableSize.Width, double.PositiveInfinity);
            cimkek.Measure(korlatlanMeret);
            muvelet.Measure(korlatlanMeret);
            double osszes = cimkek.DesiredSize.Width + Hezag + muvelet.DesiredSize.Width;
            double szelesseg = double.IsInfinity(availableSize.Width) ? osszes : availableSize.Width;
            // Default placement: below the labels with an 8-unit gap.
            muveletY = cimkek.DesiredSize.Height + Hezag;
	            if (cimkek is TermekCimkekPanel cimkePanel)
            {
                bool ures = cimkePanel.Children.OfType<TextBlock>().All(t => t.Visibility == Visibility.Collapsed);
                if (ures)
                {
                    double sorSzelesseg = 0;
                    double sorMagassag = 0;
                    double sorY = 0;
                    // Replays the wrapping of the visible buttons at the available width. With
                    // width 300 and buttons of 120, 120 and 100, the first row is 240 wide; the
                    // 100 starts a second row because 340 exceeds 300.
                    foreach (UIElement elem in cimkePanel.CimkeGombok.Children)
                    {
                        if (elem.Visibility == Visibility.Collapsed) continue;
                        if (sorSzelesseg > 0 && sorSzelesseg + elem.DesiredSize.Width > szelesseg)
                        {
                            sorY += sorMagassag;
                            sorSzelesseg = 0;
                            sorMagassag = 0;
	                        }
	                        sorSzelesseg += elem.DesiredSize.Width;
	                        sorMagassag = Math.Max(sorMagassag, elem.DesiredSize.Height);
	                    }
                    // With that second row of 100 and an action of 80, the total 100 + 8 + 80 =
                    // 188 fits in 300, so the action is bottom-aligned with the last row.
                    if (sorSzelesseg + Hezag + muvelet.DesiredSize.Width <= szelesseg)
                    {
                        muveletY = sorY + Math.Max(0, sorMagassag - muvelet.DesiredSize.Height);
                    }
                }
            }
            double szelsoSzelesseg = Math.Min(szelesseg, osszes);
            return new Size(szelsoSzelesseg,
                Math.Max(cimkek.DesiredSize.Height, muveletY + muvelet.DesiredSize.Height));
	        }

	        protected override Size ArrangeOverride(Size finalSize)
	        {
            if (InternalChildren.Count != 2)
            {
                return finalSize;
            }
            UIElement cimkek = InternalChildren[0];
            UIElement muvelet = InternalChildren[1];
	            double muveletSzelesseg = Math.Min(finalSize.Width,
	                muvelet.DesiredSize.Width);
	            cimkek.Arrange(new Rect(0, 0, finalSize.Width, cimkek.DesiredSize.Height));
	            // The action is right-aligned, and its width is capped to the final width so x
	            // never goes below zero.
	            muvelet.Arrange(new Rect(Math.Max(0, finalSize.Width - muveletSzelesseg),
	                muveletY,
	                muveletSzelesseg,
	                muvelet.DesiredSize.Height));
	            return finalSize;
	        }
	    }
}
