// Stand-in for the board's UI library MideVioronics.TinyCLR.UI: colours, brushes, and the fonts and bitmaps
// that screens take from the app's resources (read from the assembly's .resources, kept as bytes).
using System;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace MideVioronics.TinyCLR.UI.Media
{
    public struct Color
    {
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public static Color FromRgb(byte r, byte g, byte b) => new Color { R = r, G = g, B = b };
    }

    public abstract class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; }
    }

    public class LinearGradientBrush : Brush
    {
        public LinearGradientBrush(Color startColor, Color endColor)
        {
            StartColor = startColor;
            EndColor = endColor;
        }

        public Color StartColor { get; }
        public Color EndColor { get; }
    }

    public class ImageBrush : Brush
    {
        public ImageBrush(BitmapImage imageSource) => ImageSource = imageSource;

        public BitmapImage ImageSource { get; }
    }

    public class BitmapImage
    {
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        public static BitmapImage FromResource(Assembly assembly, string name) =>
            new BitmapImage { Name = name, Data = ResourceBytes.Find(assembly, name) };
    }

    public class Font
    {
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        public static Font FromResource(Assembly assembly, string name) =>
            new Font { Name = name, Data = ResourceBytes.Find(assembly, name) };
    }

    internal static class ResourceBytes
    {
        // The named entry of the assembly's resources (its .resx files compiled).
        public static byte[] Find(Assembly assembly, string name)
        {
            const string suffix = ".resources";
            foreach (var resources in assembly.GetManifestResourceNames().Where(n => n.EndsWith(suffix, StringComparison.Ordinal)))
            {
                var manager = new ResourceManager(resources.Substring(0, resources.Length - suffix.Length), assembly);
                if (manager.GetObject(name) is byte[] bytes)
                    return bytes;
            }

            throw new MissingManifestResourceException("No resource named " + name + " in " + assembly.GetName().Name + ".");
        }
    }
}
