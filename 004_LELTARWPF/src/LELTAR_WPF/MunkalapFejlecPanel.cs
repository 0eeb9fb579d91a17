/*
 * Lays out a header from two children chosen by an attached role. The first visible Referencia
 * child sits on the left at its natural size. The first visible JobbOldal child sits to its right,
 * separated by VizszintesKoz, and fills the rest of the width. The header height is the reference
 * child's desired height plus ExtraAlsoMagassag, and the right child is limited to that height.
 * Every other child, including any extra child whose role is already taken, is measured and
 * arranged at zero size.
 */
using LELTAR.Shared;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    public sealed class MunkalapFejlecPanel : Panel
    {
        /// <summary>
        /// JobbOldal is the default, so a child without this attached value competes for the
        /// right-hand slot. Changing a child's role triggers the panel's measure and arrange
        /// through the parent flags.
        /// </summary>
        public static readonly DependencyProperty ElemSzerepProperty =
            DependencyProperty.RegisterAttached(
                "ElemSzerep",
                typeof(MunkalapFejlecElemSzerep),
                typeof(MunkalapFejlecPanel),
                new FrameworkPropertyMetadata(
                    MunkalapFejlecElemSzerep.JobbOldal,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure
                    | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>
        /// NaN, infinite or negative values fail the validation callback, so setting one throws
        /// instead of reaching layout.
        /// </summary>
        public static readonly DependencyProperty VizszintesKozProperty =
            DependencyProperty.Register(
                nameof(VizszintesKoz), typeof(double), typeof(MunkalapFejlecPanel),
                new FrameworkPropertyMetadata(24d, FrameworkPropertyMetadataOptions.AffectsMeasure
                    | FrameworkPropertyMetadataOptions.AffectsArrange),
                value => ErvenyesNemNegativMeret(value));

        public static readonly DependencyProperty ExtraAlsoMagassagProperty =
            DependencyProperty.Register(
                nameof(ExtraAlsoMagassag), typeof(double), typeof(MunkalapFejlecPanel),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure
                    | FrameworkPropertyMetadataOptions.AffectsArrange),
                value => ErvenyesNemNegativMeret(value));

        public MunkalapFejlecPanel()
        {
            // Clipping hides any part of a child that overflows its slot, for example when the
            // width runs out.
            ClipToBounds = true;
        }

        public double VizszintesKoz
        {
            get { return (double)GetValue(VizszintesKozProperty); }
            set { SetValue(VizszintesKozProperty, value); }
        }

        public double ExtraAlsoMagassag
        {
            get { return (double)GetValue(ExtraAlsoMagassagProperty); }
            set { SetValue(ExtraAlsoMagassagProperty, value); }
        }

        public static void SetElemSzerep(DependencyObject elem, MunkalapFejlecElemSzerep szerep)
        {
            elem.SetValue(ElemSzerepProperty, szerep);
        }

        public static MunkalapFejlecElemSzerep GetElemSzerep(DependencyObject elem)
        {
            return (MunkalapFejlecElemSzerep)elem.GetValue(ElemSzerepProperty);
        }

        /// <summary>
        /// With an infinite or invalid available width, both children are unconstrained. The panel
        /// then reports the reference width plus the gap plus the right child's width, with the gap
        /// added only when a right child exists. A finite width is claimed in full, and the right
        /// child gets what remains: with 500 available, a 120-wide reference and a gap of 24, it is
        /// measured against 356.
        /// </summary>
        protected override Size MeasureOverride(Size rendelkezesreAlloMeret)
        {
            var referencia = KeresElemet(MunkalapFejlecElemSzerep.Referencia);
            var jobbOldal = KeresElemet(MunkalapFejlecElemSzerep.JobbOldal);
            var maxSzelesseg = VegesNemNegativ(rendelkezesreAlloMeret.Width)
                ? rendelkezesreAlloMeret.Width
                : double.PositiveInfinity;

            // The reference child gets unlimited height, so its own content decides the header
            // height.
            referencia?.Measure(new Size(maxSzelesseg, double.PositiveInfinity));
            var referenciaSzelesseg = referencia?.DesiredSize.Width ?? 0d;
            var fejlecMagassag = (referencia?.DesiredSize.Height ?? 0d) + ExtraAlsoMagassag;
            var jobbMaxSzelesseg = double.IsPositiveInfinity(maxSzelesseg)
                ? double.PositiveInfinity
                : Math.Max(0d, maxSzelesseg - referenciaSzelesseg - VizszintesKoz);
            jobbOldal?.Measure(new Size(jobbMaxSzelesseg, fejlecMagassag));

            foreach (UIElement elem in InternalChildren)
            {
                if (!ReferenceEquals(elem, referencia) && !ReferenceEquals(elem, jobbOldal))
                    elem.Measure(new Size(0d, 0d));
            }

            return new Size(
                double.IsPositiveInfinity(maxSzelesseg)
                    ? referenciaSzelesseg + (jobbOldal == null ? 0d : VizszintesKoz) + (jobbOldal?.DesiredSize.Width ?? 0d)
                    : maxSzelesseg,
                fejlecMagassag);
        }

        /// <summary>
        /// Caps the reference width at the final width and the header height at the final height.
        /// The right child starts at the reference width plus the gap, but never past the right
        /// edge. With a final width of 100 and a 120-wide reference, the reference gets 100, and
        /// the right child starts at 100 with width 0.
        /// </summary>
        protected override Size ArrangeOverride(Size veglegesMeret)
        {
            var referencia = KeresElemet(MunkalapFejlecElemSzerep.Referencia);
            var jobbOldal = KeresElemet(MunkalapFejlecElemSzerep.JobbOldal);
            var referenciaSzelesseg = Math.Min(
                referencia?.DesiredSize.Width ?? 0d,
                Math.Max(0d, veglegesMeret.Width));
            var referenciaMagassag = referencia?.DesiredSize.Height ?? 0d;
            var fejlecMagassag = Math.Min(Math.Max(0d, veglegesMeret.Height), referenciaMagassag + ExtraAlsoMagassag);

            referencia?.Arrange(new Rect(0d, 0d, referenciaSzelesseg,
                Math.Min(referenciaMagassag, fejlecMagassag)));
            var jobbXKezdo = Math.Min(veglegesMeret.Width, referenciaSzelesseg + VizszintesKoz);
            var jobbSzelesseg = Math.Max(0d, veglegesMeret.Width - jobbXKezdo);
            jobbOldal?.Arrange(new Rect(jobbXKezdo, 0d, jobbSzelesseg, fejlecMagassag));

            foreach (UIElement elem in InternalChildren)
            {
                if (!ReferenceEquals(elem, referencia) && !ReferenceEquals(elem, jobbOldal))
                    elem.Arrange(new Rect(0d, 0d, 0d, 0d));
            }

            return veglegesMeret;
        }

        /// <summary>
        /// Collapsed children are passed over, so collapsing the first child of a role lets the
        /// next visible child with that role take its slot. The first match in child order wins.
        /// </summary>
        private UIElement? KeresElemet(MunkalapFejlecElemSzerep szerep)
        {
            foreach (UIElement elem in InternalChildren)
            {
                if (elem.Visibility != Visibility.Collapsed
                    && GetElemSzerep(elem) == szerep)
                {
                    return elem;
                }
            }
            return null;
        }

        private static bool ErvenyesNemNegativMeret(object ertek)
        {
            return ertek is double value
                && !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0d;
        }

        private static bool VegesNemNegativ(double ertek)
        {
            return !double.IsNaN(ertek) && !double.IsInfinity(ertek) && ertek >= 0d;
        }
    }
}
