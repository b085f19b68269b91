// Stand-in for the board's UI library MideVioronics.TinyCLR.UI: the touch event of its input.
namespace MideVioronics.TinyCLR.UI.Input
{
    public class TouchEventArgs : RoutedEventArgs
    {
        public TouchEventArgs(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }
}
