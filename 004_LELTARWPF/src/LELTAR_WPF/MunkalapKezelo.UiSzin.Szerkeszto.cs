/*
 * Draws an adorner that fills the adorned element's whole render area with a solid brush, which
 * starts black. The adorner ignores hit testing, so mouse input reaches the element underneath.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class VillanoAdorner : Adorner
    {
        /// <summary>
        /// The brush is exposed so its color or opacity can be changed on this same instance.
        /// </summary>
        public SolidColorBrush Ecset { get; } = new SolidColorBrush(Colors.Black);

        internal VillanoAdorner(UIElement elem) : base(elem)
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext rajzoloEszkoz)
        {
            // The rectangle covers the full render size, with no outline pen.
            rajzoloEszkoz.DrawRectangle(Ecset, null, new Rect(RenderSize));
        }
    }
}
}
