/*
 * Draws a dashed selection rectangle and eight square handles over another WPF element, sized from
 * its RenderSize on every render. HandlePoints is public, so the same eight positions can be
 * computed outside rendering.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;

// Selection chrome over the adorned element: dashed outline + 8 fixed-size handles.
internal sealed class TcuiSelectionAdorner : Adorner
{
    private static readonly Pen OutlinePen = CreateOutlinePen();

    private static readonly Pen HandlePen = CreateHandlePen();

    private static readonly Brush HandleFill = new SolidColorBrush(Color.FromRgb(0x3B, 0x9E, 0xFF));

    public const double HandleSize = 8;

    public TcuiSelectionAdorner(UIElement adornedElement) : base(adornedElement)
    {
        // Not hit-testable, so mouse input passes through to the adorned element and whatever lies
        // under it.
        IsHitTestVisible = false;
        HandleFill.Freeze();
    }

    public static Point[] HandlePoints(double w, double h)
    {
        // top-left, top-mid, top-right, right-mid, bottom-right, bottom-mid, bottom-left, left-mid
        return new[]
        {
            new Point(0, 0),
            new Point(w / 2, 0),
            new Point(w, 0),
            new Point(w, h / 2),
            new Point(w, h),
            new Point(w / 2, h),
            new Point(0, h),
            new Point(0, h / 2)
        };
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        Size s = AdornedElement.RenderSize;
        drawingContext.DrawRectangle(null, OutlinePen, new Rect(new Point(0, 0), s));
        // Each handle is centered on its point, so for a 100x40 element the top-right handle spans
        // x 96 to 104 and y -4 to 4.
        double half = HandleSize / 2;
        foreach (Point p in HandlePoints(s.Width, s.Height))
        {
            drawingContext.DrawRectangle(HandleFill, HandlePen, new Rect(p.X - half, p.Y - half, HandleSize, HandleSize));
        }
    }

    private static Pen CreateOutlinePen()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x3B, 0x9E, 0xFF)), 1.5)
        {
            // The dash pattern is in units of pen width: 3 on, 2 off.
            DashStyle = new DashStyle(new double[] { 3, 2 }, 0)
        };
        pen.Freeze();
        return pen;
    }

    private static Pen CreateHandlePen()
    {
        var pen = new Pen(Brushes.White, 1);
        pen.Freeze();
        return pen;
    }
}
