// Stand-in for the board's UI library MideVioronics.TinyCLR.UI: its shapes (kept, not drawn).
using MideVioronics.TinyCLR.UI.Media;

namespace MideVioronics.TinyCLR.UI.Shapes
{
    public abstract class Shape : UIElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public int StrokeThickness { get; set; }
    }

    public class Rectangle : Shape
    {
    }

    public class Ellipse : Shape
    {
    }
}
