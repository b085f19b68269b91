/*
 * Scales WPF window and control sizes by the system message font size relative to 12, never below
 * 1. Factor is recomputed on every access, and Length rounds up: at font size 15 the factor is
 * 1.25, so Length(100) is 125 and Length(101) is 127. Every Apply helper ignores a null target.
 */
using System;
using System.Windows;

namespace MideVioronics.TinyCLR.Config
{
    internal static class UiScale
    {
        private const double DefaultMessageFontSize = 12.0;

        public static double Factor
        {
            get
            {
                var fontScale = SystemFonts.MessageFontSize / DefaultMessageFontSize;
                // A NaN or infinite ratio, or a font smaller than 12, falls back to 1.0, so sizes
                // only ever grow.
                if (double.IsNaN(fontScale) || double.IsInfinity(fontScale) || fontScale < 1.0)
                {
                    return 1.0;
                }

                return fontScale;
            }
        }

        public static double Length(double value)
        {
            return Math.Ceiling(value * Factor);
        }

        public static void ApplyWindowSize(Window window, double width, double height, double minWidth, double minHeight)
        {
            if (window == null)
            {
                return;
            }

            window.Width = Length(width);
            window.Height = Length(height);
            window.MinWidth = Length(minWidth);
            window.MinHeight = Length(minHeight);
        }

        public static void ApplyMinWidth(System.Windows.Controls.Control control, double minWidth)
        {
            if (control == null)
            {
                return;
            }

            control.MinWidth = Length(minWidth);
        }

        public static void ApplyWidth(FrameworkElement element, double width)
        {
            if (element == null)
            {
                return;
            }

            element.Width = Length(width);
        }

        public static void ApplyHeight(FrameworkElement element, double height)
        {
            if (element == null)
            {
                return;
            }

            element.Height = Length(height);
        }
    }
}
