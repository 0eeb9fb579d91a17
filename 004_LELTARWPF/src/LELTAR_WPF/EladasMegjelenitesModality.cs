/*
 * A WPF decorator that takes no width in layout but keeps its child's height. It centres the child
 * horizontally in whatever width it is given.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    public sealed class ElvalasztoKozepDekorator : Decorator
    {
        protected override Size MeasureOverride(Size constraint)
        {
            if (Child == null) { return new Size(0, 0); }
            // The child is measured with unlimited width, so its desired width is its natural
            // width.
            Child.Measure(new Size(double.PositiveInfinity, constraint.Height));
            return new Size(0, Child.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (Child != null)
            {
                // For example, width 200 and a child 80 wide give x = 60. A wider child gets a
                // negative x and overflows equally on both sides.
                double x = (arrangeSize.Width - Child.DesiredSize.Width) / 2.0;
                Child.Arrange(new Rect(new Point(x, 0), Child.DesiredSize));
            }
            return arrangeSize;
        }
    }
}
