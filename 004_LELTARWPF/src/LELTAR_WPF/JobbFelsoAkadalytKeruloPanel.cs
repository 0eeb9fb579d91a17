/*
 * A WPF panel that flows its children left to right and downward while keeping clear of a reserved
 * rectangle in its top-right corner. Measure sizes every child with unlimited space, then Measure
 * and Arrange both run the same layout pass at the given width, so positions agree when the widths
 * match. For each visible child the pass tries a fixed sequence of placements: directly under the
 * previous child, continuing the current row, a free gap inside the height already used, and
 * finally a new row. Children marked right-aligned are placed afterwards at the right edge. All
 * collision tests share a 0.01 tolerance.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    public sealed class JobbFelsoAkadalytKeruloPanel : Panel
    {
        /// <summary>
        /// Width of the reserved top-right area. It is clamped to the panel width when the obstacle
        /// is built, and the validation callback rejects NaN, infinite and negative values.
        /// </summary>
        public static readonly DependencyProperty JobbFelsoAkadalySzelessegProperty =
            DependencyProperty.Register(
                nameof(JobbFelsoAkadalySzelesseg),
                typeof(double),
                typeof(JobbFelsoAkadalytKeruloPanel),
                new FrameworkPropertyMetadata(
                    0.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure
                        | FrameworkPropertyMetadataOptions.AffectsArrange),
                ErvenyesNemNegativMeret);

        public static readonly DependencyProperty JobbFelsoAkadalyMagassagProperty =
            DependencyProperty.Register(
                nameof(JobbFelsoAkadalyMagassag),
                typeof(double),
                typeof(JobbFelsoAkadalytKeruloPanel),
                new FrameworkPropertyMetadata(
                    0.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure
                        | FrameworkPropertyMetadataOptions.AffectsArrange),
                ErvenyesNemNegativMeret);

        /// <summary>
        /// Gap added below an already placed child when a position is pushed down past it. It is
        /// not added below the reserved area, which children may touch directly. Default 6.
        /// </summary>
        public static readonly DependencyProperty FuggolegesElemKozProperty =
            DependencyProperty.Register(
                nameof(FuggolegesElemKoz),
                typeof(double),
                typeof(JobbFelsoAkadalytKeruloPanel),
                new FrameworkPropertyMetadata(
                    6.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure
                        | FrameworkPropertyMetadataOptions.AffectsArrange),
                ErvenyesNemNegativMeret);

        /// <summary>
        /// Attached flag. Children set to true are skipped in the flow loop and placed only after
        /// all others, at the right edge and at the highest free y.
        /// </summary>
        public static readonly DependencyProperty JobbraIgazitottProperty =
            DependencyProperty.RegisterAttached(
                "JobbraIgazitott",
                typeof(bool),
                typeof(JobbFelsoAkadalytKeruloPanel),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure
                        | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>
        /// Attached flag asking to stack the child under the previously placed flow child at the
        /// same left edge. This succeeds only if the result stays within the height already used.
        /// </summary>
        public static readonly DependencyProperty ElozoElemAlaRendezettProperty =
            DependencyProperty.RegisterAttached(
                "ElozoElemAlaRendezett",
                typeof(bool),
                typeof(JobbFelsoAkadalytKeruloPanel),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure
                        | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>
        /// A float tolerance: edges that touch, or overlap by 0.01 or less, do not count as
        /// collisions, and x candidates closer than this are merged.
        /// </summary>
        private const double OsszehasonlitasiTures = 0.01;

        public JobbFelsoAkadalytKeruloPanel()
        {
            // Measure can cap the reported height at the available height while arranged children
            // extend lower, so clipping keeps them inside the panel.
            ClipToBounds = true;
        }

        public double JobbFelsoAkadalySzelesseg
        {
            get => (double)GetValue(JobbFelsoAkadalySzelessegProperty);
            set => SetValue(JobbFelsoAkadalySzelessegProperty, value);
        }

        public double JobbFelsoAkadalyMagassag
        {
            get => (double)GetValue(JobbFelsoAkadalyMagassagProperty);
            set => SetValue(JobbFelsoAkadalyMagassagProperty, value);
        }

        public double FuggolegesElemKoz
        {
            get => (double)GetValue(FuggolegesElemKozProperty);
            set => SetValue(FuggolegesElemKozProperty, value);
        }

        public static void SetJobbraIgazitott(DependencyObject elem, bool ertek)
        {
            elem.SetValue(JobbraIgazitottProperty, ertek);
        }

        public static bool GetJobbraIgazitott(DependencyObject elem)
        {
            return (bool)elem.GetValue(JobbraIgazitottProperty);
        }

        public static void SetElozoElemAlaRendezett(DependencyObject elem, bool ertek)
        {
            elem.SetValue(ElozoElemAlaRendezettProperty, ertek);
        }

        public static bool GetElozoElemAlaRendezett(DependencyObject elem)
        {
            return (bool)elem.GetValue(ElozoElemAlaRendezettProperty);
        }

        /// <summary>
        /// Children are measured unbounded, so each DesiredSize is the child's natural size. The
        /// layout then clamps only the width of a child to the panel.
        /// </summary>
        protected override Size MeasureOverride(Size rendelkezesreAlloMeret)
        {
            foreach (UIElement elem in InternalChildren)
            {
                elem.Measure(new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));
            }

            // With an infinite or NaN available width, for example inside a horizontal StackPanel,
            // the layout uses the single-row width from TermeszetesSzelesseg instead.
            var szelesseg = VegesNemNegativ(rendelkezesreAlloMeret.Width)
                ? rendelkezesreAlloMeret.Width
                : TermeszetesSzelesseg();
            var eredmeny = KiszamitElrendezest(Math.Max(0, szelesseg));
            var magassag = eredmeny.SzuksegesMagassag;
            if (VegesNemNegativ(rendelkezesreAlloMeret.Height))
            {
                // The needed height is reported but capped at a finite available height; the
                // excess is clipped.
                magassag = Math.Min(magassag, rendelkezesreAlloMeret.Height);
            }

            return new Size(eredmeny.SzuksegesSzelesseg, magassag);
        }

        protected override Size ArrangeOverride(Size veglegesMeret)
        {
            var eredmeny = KiszamitElrendezest(Math.Max(0, veglegesMeret.Width));
            foreach (var elhelyezes in eredmeny.Elhelyezesek)
            {
                elhelyezes.Elem.Arrange(elhelyezes.Hely);
            }

            // The full final size is returned rather than the computed need, so extra space
            // remains part of the panel.
            return veglegesMeret;
        }

        /// <summary>
        /// Builds placements in child order. Collapsed children get a zero rect at the origin,
        /// which by Metszi's tolerance never collides with anything at x ≥ 0 and adds only 0 as an
        /// x candidate. The flow cursor, used height and used width advance with each placement.
        /// </summary>
        private ElrendezesiEredmeny KiszamitElrendezest(double teljesSzelesseg)
        {
            var elhelyezesek = new List<ElemElhelyezes>();
            var jobbraElemek = new List<UIElement>();
            // The obstacle spans the last min(w, W) of the width. For W=500, w=120, h=40 this
            // gives Rect(380,0,120,40); with w=600 it becomes Rect(0,0,500,40) across the full
            // width.
            var jobbAkadaly = new Rect(
                Math.Max(0, teljesSzelesseg - Math.Min(
                    JobbFelsoAkadalySzelesseg,
                    teljesSzelesseg)),
                0,
                Math.Min(JobbFelsoAkadalySzelesseg, teljesSzelesseg),
                JobbFelsoAkadalyMagassag);

            var vizszintesKurzor = 0.0;
            var hasznaltMagassag = 0.0;
            var hasznaltSzelesseg = 0.0;
            // This stays null until the first flow child is placed; collapsed and right-aligned
            // children never update it, so the under-previous option is unavailable for the first
            // flow child.
            var utolsoElem = default(ElemElhelyezes);

            foreach (UIElement elem in InternalChildren)
            {
                if (elem.Visibility == Visibility.Collapsed)
                {
                    // Collapsed children still get an entry so ArrangeOverride calls Arrange on
                    // them.
                    elhelyezesek.Add(new ElemElhelyezes(elem, new Rect(0, 0, 0, 0)));
                    continue;
                }

                if (GetJobbraIgazitott(elem))
                {
                    jobbraElemek.Add(elem);
                    continue;
                }

                // Only the width is clamped, so a child wider than the panel still fits at x=0;
                // its height is kept.
                var elemMeret = KorlatozottElemMeret(elem.DesiredSize, teljesSzelesseg);
                Rect? hely = null;

                // The four strategies run in order and the first non-null result wins, so
                // under-previous beats row continuation, which beats filling a gap.
                if (GetElozoElemAlaRendezett(elem) && utolsoElem != null)
                {
                    hely = KeresElozoElemAlaHelyet(
                        elemMeret,
                        teljesSzelesseg,
                        jobbAkadaly,
                        elhelyezesek,
                        utolsoElem.Hely,
                        hasznaltMagassag);
                }

                if (!hely.HasValue)
                {
                    hely = KeresVizszintesFolytatast(
                        elemMeret,
                        teljesSzelesseg,
                        vizszintesKurzor,
                        jobbAkadaly,
                        elhelyezesek);
                }

                if (!hely.HasValue)
                {
                    hely = KeresMeglevoMagassagonBeluliHelyet(
                        elemMeret,
                        teljesSzelesseg,
                        jobbAkadaly,
                        elhelyezesek,
                        hasznaltMagassag);
                }

                if (!hely.HasValue)
                {
                    // Új sor a meglévő elemek alá.
                    var alatta = hasznaltMagassag <= OsszehasonlitasiTures
                        ? 0.0
                        : hasznaltMagassag + FuggolegesElemKoz;
                    vizszintesKurzor = 0;
                    var p = LegalacsonyabbY(
                        0,
                        elemMeret,
                        alatta,
                        jobbAkadaly,
                        elhelyezesek);
                    // x is always 0 here, but y can still be pushed down. For example, with a
                    // full-width obstacle 40 high and nothing placed yet, y becomes 40.
                    hely = new Rect(0, p, elemMeret.Width, elemMeret.Height);
                }

                var x = hely.Value;
                var ujElem = new ElemElhelyezes(elem, x);
                elhelyezesek.Add(ujElem);
                utolsoElem = ujElem;

                // The cursor advances only when the child lands at or right of it. A child dropped
                // into an earlier gap, for example at x=50 while the cursor is at 200, leaves the
                // cursor at 200.
                if (x.X >= vizszintesKurzor - OsszehasonlitasiTures)
                {
                    vizszintesKurzor = x.Right;
                }

                hasznaltMagassag = Math.Max(hasznaltMagassag, x.Bottom);
                hasznaltSzelesseg = Math.Max(hasznaltSzelesseg, x.Right);
            }

            // Right-aligned children are placed after the whole flow, so they avoid every flow
            // rectangle as well as each other and the obstacle.
            foreach (var elem in jobbraElemek)
            {
                var elemMeret = KorlatozottElemMeret(elem.DesiredSize, teljesSzelesseg);
                var hely = KeresJobbraIgazitottHelyet(
                    elemMeret,
                    teljesSzelesseg,
                    jobbAkadaly,
                    elhelyezesek);

                elhelyezesek.Add(new ElemElhelyezes(elem, hely));
                hasznaltMagassag = Math.Max(hasznaltMagassag, hely.Bottom);
                hasznaltSzelesseg = Math.Max(hasznaltSzelesseg, hely.Right);
            }

            // The reported width is capped at the layout width; the height is not, and Measure
            // caps it.
            return new ElrendezesiEredmeny(
                elhelyezesek,
                Math.Min(teljesSzelesseg, hasznaltSzelesseg),
                hasznaltMagassag);
        }

        /// <summary>
        /// Returns null when the child does not fit right of the cursor, for example cursor 380 +
        /// width 150 &gt; 500.01 for W=500. Otherwise the y search starts at 0, so the child can
        /// land below the obstacle or below earlier children in that column.
        /// </summary>
        private Rect? KeresVizszintesFolytatast(
            Size elemMeret,
            double teljesSzelesseg,
            double vizszintesKurzor,
            Rect akadaly,
            List<ElemElhelyezes> elhelyezesek)
        {
            if (vizszintesKurzor + elemMeret.Width > teljesSzelesseg + OsszehasonlitasiTures)
            {
                return null;
            }

            var y = LegalacsonyabbY(vizszintesKurzor, elemMeret, 0, akadaly, elhelyezesek);
            return new Rect(
                Math.Max(0, vizszintesKurzor),
                y,
                elemMeret.Width,
                elemMeret.Height);
        }

        /// <summary>
        /// Searches at the previous child's left edge, starting one gap below its bottom. A result
        /// that would extend past the used height is rejected, so this option never makes the panel
        /// taller and the later strategies run instead.
        /// </summary>
        private Rect? KeresElozoElemAlaHelyet(
            Size elemMeret,
            double teljesSzelesseg,
            Rect akadaly,
            List<ElemElhelyezes> elhelyezesek,
            Rect elozoElemHelye,
            double hasznaltMagassag)
        {
            if (elozoElemHelye.IsEmpty
                || elozoElemHelye.Left + elemMeret.Width > teljesSzelesseg + OsszehasonlitasiTures)
            {
                return null;
            }

            var y = LegalacsonyabbY(
                elozoElemHelye.Left,
                elemMeret,
                elozoElemHelye.Bottom + FuggolegesElemKoz,
                akadaly,
                elhelyezesek);
            var hely = new Rect(
                Math.Max(0, elozoElemHelye.Left),
                y,
                elemMeret.Width,
                elemMeret.Height);

            // Csak a már elfoglalt magasságon belül fogadjuk el.
            if (hely.Bottom > hasznaltMagassag + OsszehasonlitasiTures)
            {
                return null;
            }

            return hely;
        }

        /// <summary>
        /// Tries every candidate x from XJeloltek, finds the highest free y from 0, and keeps only
        /// spots that fit inside the used height. The winner is the highest spot, with the leftmost
        /// breaking ties within tolerance. An empty panel returns null so the first child goes
        /// through the other options.
        /// </summary>
        private Rect? KeresMeglevoMagassagonBeluliHelyet(
            Size elemMeret,
            double teljesSzelesseg,
            Rect akadaly,
            List<ElemElhelyezes> elhelyezesek,
            double hasznaltMagassag)
        {
            if (hasznaltMagassag <= OsszehasonlitasiTures)
            {
                return null;
            }

            Rect? legjobb = null;
            foreach (var x in XJeloltek(elhelyezesek, akadaly))
            {
                if (x < -OsszehasonlitasiTures
                    || x + elemMeret.Width > teljesSzelesseg + OsszehasonlitasiTures)
                {
                    continue;
                }

                var y = LegalacsonyabbY(x, elemMeret, 0, akadaly, elhelyezesek);
                var jelolt = new Rect(Math.Max(0, x), y, elemMeret.Width, elemMeret.Height);
                if (jelolt.Bottom > hasznaltMagassag + OsszehasonlitasiTures)
                {
                    continue;
                }

                // A legfelső, azonos magasságon a legbaloldalibb hely nyer.
                if (legjobb.HasValue
                    && !(jelolt.Y < legjobb.Value.Y - OsszehasonlitasiTures
                        || (Math.Abs(jelolt.Y - legjobb.Value.Y) <= OsszehasonlitasiTures
                            && jelolt.X < legjobb.Value.X - OsszehasonlitasiTures)))
                {
                    continue;
                }

                legjobb = jelolt;
            }

            return legjobb;
        }

        /// <summary>
        /// Moves a test rect down from kezdoY until it collides with nothing. The obstacle pushes y
        /// to its bottom, while a placed rect pushes y to its bottom plus the gap, and the scan
        /// restarts after each push. Every push moves y down by more than the tolerance, so the
        /// loop ends once y clears all rects.
        /// </summary>
        private double LegalacsonyabbY(
            double x,
            Size elemMeret,
            double kezdoY,
            Rect akadaly,
            List<ElemElhelyezes> elhelyezesek)
        {
            var y = Math.Max(0, kezdoY);
            bool utkozott;
            do
            {
                utkozott = false;
                var probaHely = new Rect(x, y, elemMeret.Width, elemMeret.Height);
                if (Metszi(probaHely, akadaly))
                {
                    y = akadaly.Bottom;
                    utkozott = true;
                }
                else
                {
                    foreach (var elhelyezes in elhelyezesek)
                    {
                        var foglalt = elhelyezes.Hely;
                        if (!foglalt.IsEmpty && Metszi(probaHely, foglalt))
                        {
                            y = foglalt.Bottom + FuggolegesElemKoz;
                            utkozott = true;
                            break;
                        }
                    }
                }
            }
            while (utkozott);

            return y;
        }

        private Rect KeresJobbraIgazitottHelyet(
            Size elemMeret,
            double teljesSzelesseg,
            Rect akadaly,
            List<ElemElhelyezes> elhelyezesek)
        {
            // The child is flush with the right edge, or at 0 if it is wider than the panel. Only
            // y is searched, so it drops below anything in that column.
            var x = Math.Max(0, teljesSzelesseg - elemMeret.Width);
            var y = LegalacsonyabbY(x, elemMeret, 0, akadaly, elhelyezesek);
            return new Rect(x, y, elemMeret.Width, elemMeret.Height);
        }

        /// <summary>
        /// Candidate left edges are 0, the obstacle's left edge when the obstacle has width, and
        /// both edges of every placement. Sorting then removing the later of any close pair turns
        /// [0, 120, 120.005, 380] into [0, 120, 380].
        /// </summary>
        private static List<double> XJeloltek(List<ElemElhelyezes> elhelyezesek, Rect akadaly)
        {
            var jeloltek = new List<double> { 0.0 };
            if (akadaly.Width > OsszehasonlitasiTures)
            {
                jeloltek.Add(akadaly.Left);
            }

            foreach (var elhelyezes in elhelyezesek)
            {
                if (!elhelyezes.Hely.IsEmpty)
                {
                    jeloltek.Add(elhelyezes.Hely.Left);
                    jeloltek.Add(elhelyezes.Hely.Right);
                }
            }

            jeloltek.Sort();
            for (var i = jeloltek.Count - 1; i > 0; i--)
            {
                if (Math.Abs(jeloltek[i] - jeloltek[i - 1]) <= OsszehasonlitasiTures)
                {
                    jeloltek.RemoveAt(i);
                }
            }

            return jeloltek;
        }

        /// <summary>
        /// Strict overlap with tolerance on all four sides, so Rect(0,0,100,20) and
        /// Rect(100,0,50,20) do not intersect, and an empty rect never intersects anything.
        /// </summary>
        private static bool Metszi(Rect elso, Rect masodik)
        {
            if (elso.IsEmpty || masodik.IsEmpty)
            {
                return false;
            }

            return elso.Left < masodik.Right - OsszehasonlitasiTures
                && elso.Right > masodik.Left + OsszehasonlitasiTures
                && elso.Top < masodik.Bottom - OsszehasonlitasiTures
                && elso.Bottom > masodik.Top + OsszehasonlitasiTures;
        }

        private static Size KorlatozottElemMeret(Size kivantMeret, double teljesSzelesseg)
        {
            return new Size(Math.Min(kivantMeret.Width, teljesSzelesseg), kivantMeret.Height);
        }

        /// <summary>
        /// This is the width of all flow children side by side, raised to the widest right-aligned
        /// child and to the obstacle width. For example, flow 80+120, right-aligned 150 and
        /// obstacle 100 give 200.
        /// </summary>
        private double TermeszetesSzelesseg()
        {
            var szelesseg = 0.0;
            foreach (UIElement elem in InternalChildren)
            {
                if (elem.Visibility != Visibility.Collapsed && !GetJobbraIgazitott(elem))
                {
                    szelesseg += elem.DesiredSize.Width;
                }
            }

            foreach (UIElement elem in InternalChildren)
            {
                if (elem.Visibility != Visibility.Collapsed && GetJobbraIgazitott(elem))
                {
                    szelesseg = Math.Max(szelesseg, elem.DesiredSize.Width);
                }
            }

            return Math.Max(szelesseg, JobbFelsoAkadalySzelesseg);
        }

        /// <summary>
        /// Used as the validation callback of the three size properties; a rejected value makes
        /// SetValue throw.
        /// </summary>
        private static bool ErvenyesNemNegativMeret(object ertek)
        {
            return ertek is double szam
                && !double.IsNaN(szam)
                && !double.IsInfinity(szam)
                && szam >= 0;
        }

        private static bool VegesNemNegativ(double ertek)
        {
            return !double.IsNaN(ertek) && !double.IsInfinity(ertek) && ertek >= 0;
        }

        /// <summary>
        /// Pairs a child with the rect it gets; the rect is immutable once created.
        /// </summary>
        private sealed class ElemElhelyezes
        {
            public ElemElhelyezes(UIElement elem, Rect hely)
            {
                Elem = elem;
                Hely = hely;
            }

            public UIElement Elem { get; }

            public Rect Hely { get; }
        }

        /// <summary>
        /// Holds the result of one layout pass, shared in shape by Measure and Arrange.
        /// </summary>
        private sealed class ElrendezesiEredmeny
        {
            public ElrendezesiEredmeny(
                List<ElemElhelyezes> elhelyezesek,
                double szuksegesSzelesseg,
                double szuksegesMagassag)
            {
                Elhelyezesek = elhelyezesek;
                SzuksegesSzelesseg = szuksegesSzelesseg;
                SzuksegesMagassag = szuksegesMagassag;
            }

            public List<ElemElhelyezes> Elhelyezesek { get; }

            public double SzuksegesSzelesseg { get; }

            public double SzuksegesMagassag { get; }
        }
    }
}
