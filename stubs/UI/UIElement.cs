// Stand-in for the board's UI library MideVioronics.TinyCLR.UI (no registry serves it): the elements, layout
// and events that the screens generated from .tcui files call. Elements keep their properties, children and
// handlers and raise their events; nothing is drawn.
using System;
using MideVioronics.TinyCLR.UI.Input;

namespace MideVioronics.TinyCLR.UI
{
    public enum Visibility { Visible, Hidden, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum TextAlignment { Left, Center, Right }

    public enum TextTrimming { None, CharacterEllipsis, WordEllipsis }

    public enum Orientation { Vertical, Horizontal }

    public enum ClickMode { Release, Press }

    public enum Stretch { None, Fill }

    public enum Direction { Right, Left, Up, Down }

    public enum ScrollingStyle { LineByLine, PageByPage }

    public enum StartPosition { Bottom, Left, Top, Right }

    public enum ChartMode { LineMode, RectangleMode, AreaMode }

    public enum Dock { Left, Top, Right, Bottom }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct Thickness
    {
        public Thickness(int all) : this(all, all, all, all) { }

        public Thickness(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public struct GridLength
    {
        public GridLength(int value, GridUnitType unitType)
        {
            Value = value;
            GridUnitType = unitType;
        }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);

        public int Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class UIElement
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsEnabled { get; set; } = true;
        public Visibility Visibility { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        // Attached layout, set and read through the panels (Canvas.SetLeft, Grid.SetRow, DockPanel.SetDock).
        internal int Left, Top, Row, Column;
        internal Dock Dock;

        public event EventHandler<TouchEventArgs> TouchDown;
        public event EventHandler<TouchEventArgs> TouchUp;

        // A touch on the element, as the board's touch input delivers it.
        public virtual void RaiseTouchDown(TouchEventArgs e) => TouchDown?.Invoke(this, e);

        public virtual void RaiseTouchUp(TouchEventArgs e) => TouchUp?.Invoke(this, e);
    }
}
