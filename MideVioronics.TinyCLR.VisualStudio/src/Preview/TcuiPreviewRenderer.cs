/*
 * Builds the WPF visuals of the designer preview from a parsed .tcui XML tree. RenderScreen is the
 * entry point: it wraps the root in a clipping Border, and CreateVisual picks a visual by element
 * type, recursing through AddChildren and First into Render, which applies the shared layout
 * attributes and records each element's visual in Visuals. Colours and brushes come from BrushOf
 * and ColorOf, and all text goes through Text, which rasterises a tiny font bitmap or falls back
 * to a WPF TextBlock. Any type not handled in the switch is looked up through the user-control
 * delegate and drawn as a nested screen, with _userControlDepth keeping nested elements untagged.
 * Visuals is never cleared here, so its entries build up across calls on the same renderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    /// <summary>
    /// Turns a .tcui tree into WPF visuals for the preview: each element a visual of its kind with
    /// its layout and main properties, tagged with a <see cref="TcuiElementEditorTag"/> so that a
    /// click finds its element. Text is drawn with the project's .tinyfnt font when one resolves.
    /// </summary>
    internal sealed class TcuiPreviewRenderer
    {
        /// <summary>
        /// Root types that are drawn as their own panel, so their rows, columns or canvas positions
        /// take effect. Every other root type has its children laid over one another by Overlay.
        /// Matching is ordinal, so the case of the type name must match exactly.
        /// </summary>
        private static readonly HashSet<string> s_panelTypes = new HashSet<string>(StringComparer.Ordinal) { "Grid", "Canvas", "StackPanel", "DockPanel" };

        /// <summary>
        /// Resolves an image name to an ImageSource. It serves both Image elements and image: brush
        /// specs, and a null result is handled in both places.
        /// </summary>
        private readonly Func<string, ImageSource> _images;
        /// <summary>
        /// Resolves a Font attribute value to a tiny font. A null result falls back to _deviceFont.
        /// </summary>
        private readonly Func<string, TcuiTinyFont> _fonts;
        /// <summary>
        /// Returns the root of another document for a type name the switch does not handle. Null
        /// means there is no such control, and a placeholder box is drawn.
        /// </summary>
        private readonly Func<string, XElement> _userControls;
        /// <summary>
        /// Font used when an element names no font or its font does not resolve. When this is null
        /// as well, text is drawn with a system font.
        /// </summary>
        private readonly TcuiTinyFont _deviceFont;

        // Above zero while a referenced user control's own tree is drawn: those elements belong
        // to another file, so they are neither tagged nor selectable.
        private int _userControlDepth;

        public TcuiPreviewRenderer(Func<string, ImageSource> images, Func<string, TcuiTinyFont> fonts, Func<string, XElement> userControls, TcuiTinyFont deviceFont)
        {
            _images = images;
            _fonts = fonts;
            _userControls = userControls;
            _deviceFont = deviceFont;
        }

        /// <summary>The visual drawn for each element of the document.</summary>
        public Dictionary<XElement, FrameworkElement> Visuals { get; } = new Dictionary<XElement, FrameworkElement>();

        /// <summary>The screen: its size and background (solid, <c>linear:A,B</c> or <c>image:Name</c>) around its content.</summary>
        public FrameworkElement RenderScreen(XElement root)
        {
            // The default background is white when the root's Background is missing or does not
            // parse. The root never passes through ApplyCommon, so only its Width and Height take
            // effect, not its margin or alignment.
            var screen = new Border
            {
                Background = BrushOf(TcuiModel.Attr(root, "Background")) ?? Brushes.White,
                Child = s_panelTypes.Contains(TcuiModel.TypeOf(root)) ? CreateVisual(root) : Overlay(root),
                ClipToBounds = true,
                SnapsToDevicePixels = true
            };
            SetSize(screen, root);
            // A nested user-control root is left untagged here. The referencing element's Render
            // tags the returned screen afterwards, because the depth is back to zero by then.
            if (_userControlDepth == 0)
            {
                screen.Tag = new TcuiElementEditorTag(root);
                Visuals[root] = screen;
            }
            return screen;
        }

        private FrameworkElement Render(XElement el)
        {
            // ApplyCommon runs after CreateVisual, so attribute values for size, margin and
            // alignment replace anything the type-specific code set on the same outer object.
            FrameworkElement v = CreateVisual(el);
            ApplyCommon(el, v);
            // Visuals is keyed by the XElement itself, so rendering the same element again
            // replaces its earlier entry.
            if (_userControlDepth == 0)
            {
                v.Tag = new TcuiElementEditorTag(el);
                Visuals[el] = v;
            }
            return v;
        }

        // Size, margin, alignment, visibility, enabled state and the attached layout properties.
        private static void ApplyCommon(XElement el, FrameworkElement v)
        {
            // Width and Height are set only when they parse; otherwise WPF's automatic sizing
            // stays in force.
            SetSize(v, el);
            string margin = TcuiModel.Attr(el, "Margin");
            if (!string.IsNullOrWhiteSpace(margin))
            {
                try
                {
                    // Parsed with the invariant culture, so "4", "4,2" and "1,2,3,4" all work. A
                    // value that throws is ignored and the margin keeps its default of zero.
                    v.Margin = (Thickness)new ThicknessConverter().ConvertFromInvariantString(margin);
                }
                catch
                {
                }
            }
            // The generic Enum.TryParse overload is case-sensitive, so "left" does not parse. A
            // missing or unknown value leaves the WPF default in place.
            if (Enum.TryParse(TcuiModel.Attr(el, "HorizontalAlignment"), out HorizontalAlignment ha))
            {
                v.HorizontalAlignment = ha;
            }
            if (Enum.TryParse(TcuiModel.Attr(el, "VerticalAlignment"), out VerticalAlignment va))
            {
                v.VerticalAlignment = va;
            }
            if (Enum.TryParse(TcuiModel.Attr(el, "Visibility"), out Visibility vis))
            {
                v.Visibility = vis;
            }
            // Only an explicit false dims the element to half opacity. A missing or unparseable
            // value leaves it fully opaque.
            if (TcuiModel.BoolOrNull(el, "IsEnabled") == false)
            {
                v.Opacity = 0.5;
            }
            // Canvas offsets only matter when the parent is a Canvas, so setting them on any other
            // element is harmless.
            if (TcuiModel.TryInt(el, "Canvas.Left", out int left))
            {
                Canvas.SetLeft(v, left);
            }
            if (TcuiModel.TryInt(el, "Canvas.Top", out int top))
            {
                Canvas.SetTop(v, top);
            }
            // Row and column are always set, with negative values raised to 0. A Grid places an
            // index past its last definition in the last row or column.
            Grid.SetRow(v, Math.Max(0, TcuiModel.IntOr(el, "Grid.Row", 0)));
            Grid.SetColumn(v, Math.Max(0, TcuiModel.IntOr(el, "Grid.Column", 0)));
            if (Enum.TryParse(TcuiModel.Attr(el, "DockPanel.Dock"), out Dock dock))
            {
                DockPanel.SetDock(v, dock);
            }
        }

        private static void SetSize(FrameworkElement v, XElement el)
        {
            // Negative sizes are raised to 0, because WPF rejects a negative Width or Height.
            if (TcuiModel.TryInt(el, "Width", out int w))
            {
                v.Width = Math.Max(0, w);
            }
            if (TcuiModel.TryInt(el, "Height", out int h))
            {
                v.Height = Math.Max(0, h);
            }
        }

        private void AddChildren(Panel panel, XElement el)
        {
            // Each child goes through Render, so it is tagged and mapped as well. Document order
            // is kept, which decides which child a DockPanel's LastChildFill stretches.
            foreach (XElement child in TcuiModel.ChildElements(el))
            {
                panel.Children.Add(Render(child));
            }
        }

        // Children laid over one another (a window or user-control root).
        private FrameworkElement Overlay(XElement el)
        {
            var grid = new Grid();
            AddChildren(grid, el);
            return grid;
        }

        private FrameworkElement First(XElement el)
        {
            // Only the first child element is drawn. Any further children of single-content
            // elements such as Border, Button or ScrollViewer do not appear.
            XElement child = TcuiModel.FirstChildElement(el);
            return child == null ? null : Render(child);
        }

        private static IEnumerable<XElement> Named(XElement el, string localName)
        {
            // Matches direct children by local name only, with no regard to namespace.
            return el.Elements().Where(e => e.Name.LocalName == localName);
        }

        private FrameworkElement CreateVisual(XElement el)
        {
            string type = TcuiModel.TypeOf(el);
            // w and h are 0 when there is no Width or Height attribute. They only feed drawing
            // that depends on size: checkbox corners, the radio dot, slider geometry, text
            // wrapping and the gauge and chart defaults.
            int w = TcuiModel.IntOr(el, "Width", 0), h = TcuiModel.IntOr(el, "Height", 0);
            // The corner radius defaults to 5. Button, CheckBox, ProgressBar and ComboBox use it.
            int radius = TcuiModel.IntOr(el, "RadiusBorder", 5);
            switch (type)
            {
                case "Grid":
                {
                    var grid = new Grid { Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.Transparent };
                    // Each definition's size goes through Length, so a definition with a missing
                    // or unreadable size becomes one star.
                    foreach (XElement row in TcuiModel.PropertyElement(el, "Grid.RowDefinitions")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        grid.RowDefinitions.Add(new RowDefinition { Height = Length(TcuiModel.Attr(row, "Height")) });
                    }
                    foreach (XElement col in TcuiModel.PropertyElement(el, "Grid.ColumnDefinitions")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Length(TcuiModel.Attr(col, "Width")) });
                    }
                    AddChildren(grid, el);
                    return grid;
                }
                case "Canvas":
                {
                    // Clipping stops children placed outside the canvas from drawing over
                    // neighbouring elements.
                    var canvas = new Canvas { Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.Transparent, ClipToBounds = true };
                    AddChildren(canvas, el);
                    return canvas;
                }
                case "StackPanel":
                {
                    // Only the exact string "Horizontal" gives a horizontal stack; any other value
                    // stacks vertically.
                    var stack = new StackPanel { Orientation = TcuiModel.Attr(el, "Orientation") == "Horizontal" ? Orientation.Horizontal : Orientation.Vertical };
                    AddChildren(stack, el);
                    // StackPanel has no CornerRadius of its own, so Frame wraps it in a Border
                    // that carries the background and corners. That Border is what Render then
                    // sizes and tags.
                    return Frame(stack, el);
                }
                case "DockPanel":
                {
                    // LastChildFill defaults to true when the attribute is missing or unreadable.
                    var dock = new DockPanel { LastChildFill = TcuiModel.BoolOrNull(el, "LastChildFill") ?? true };
                    AddChildren(dock, el);
                    return Frame(dock, el);
                }
                case "ScrollViewer":
                {
                    // Scrolling is not live. The first child is shifted by the offsets inside a
                    // clipping grid: HorizontalOffset 30 and VerticalOffset 50 translate it by
                    // (-30,-50), so the content point (30,50) appears at the top-left. A
                    // RenderTransform does not affect layout, and the clip hides whatever is moved
                    // outside.
                    var host = new Grid { ClipToBounds = true, Background = Brushes.Transparent };
                    FrameworkElement content = First(el);
                    if (content != null)
                    {
                        content.RenderTransform = new TranslateTransform(-TcuiModel.IntOr(el, "HorizontalOffset", 0), -TcuiModel.IntOr(el, "VerticalOffset", 0));
                        host.Children.Add(content);
                    }
                    // A fixed 4-pixel grey bar on the right edge suggests a scrollbar. It
                    // stretches the full height and does not reflect the offsets.
                    host.Children.Add(new Rectangle { Width = 4, HorizontalAlignment = HorizontalAlignment.Right, Fill = Brushes.Gray, Opacity = 0.6 });
                    return host;
                }
                case "Border":
                    // A transparent background, unlike a null one, keeps the empty area inside the
                    // border hit-testable.
                    return new Border
                    {
                        BorderBrush = BrushOf(TcuiModel.Attr(el, "BorderBrush")) ?? Brushes.Black,
                        BorderThickness = new Thickness(TcuiModel.IntOr(el, "BorderThickness", 1)),
                        Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.Transparent,
                        CornerRadius = new CornerRadius(TcuiModel.IntOr(el, "CornerRadius", 0)),
                        Child = First(el)
                    };
                case "Button":
                {
                    string image = TcuiModel.Attr(el, "BackgroundImage");
                    // The background is chosen in this order: BackgroundImage if it resolves, then
                    // Background, then light grey.
                    Brush back = (string.IsNullOrEmpty(image) ? null : BrushOf("image:" + image)) ?? BrushOf(TcuiModel.Attr(el, "Background")) ?? new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
                    // The clone is a modifiable copy, so setting Opacity below never touches a
                    // shared or frozen brush.
                    back = back.Clone();
                    // Alpha from 0 to 255 becomes the background opacity. The default 200 gives
                    // about 0.78, and 300 is clamped to 255, which gives 1.0. The label is not
                    // faded.
                    back.Opacity = Math.Min(255, Math.Max(0, TcuiModel.IntOr(el, "Alpha", 200))) / 255.0;
                    FrameworkElement label = First(el);
                    if (label != null)
                    {
                        // The button's content alignment only fills in where the child sets no
                        // alignment of its own. Render has already applied the child's attributes,
                        // and the default is centred.
                        if (!TcuiModel.HasAttr(TcuiModel.FirstChildElement(el), "HorizontalAlignment"))
                        {
                            label.HorizontalAlignment = Enum.TryParse(TcuiModel.Attr(el, "HorizontalContentAlignment"), out HorizontalAlignment ha) ? ha : HorizontalAlignment.Center;
                        }
                        if (!TcuiModel.HasAttr(TcuiModel.FirstChildElement(el), "VerticalAlignment"))
                        {
                            label.VerticalAlignment = Enum.TryParse(TcuiModel.Attr(el, "VerticalContentAlignment"), out VerticalAlignment va) ? va : VerticalAlignment.Center;
                        }
                    }
                    return new Border { Background = back, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Child = label };
                }
                case "Text":
                case "TextBlock":
                {
                    // TextContent wins over Text, and when both are missing the text is empty.
                    string text = TcuiModel.Attr(el, "TextContent") ?? TcuiModel.Attr(el, "Text") ?? "";
                    // The wrap width is the element's Width, used only when TextWrap is true. With
                    // no Width it stays 0 and nothing wraps.
                    FrameworkElement t = Text(text, el, BrushOf(TcuiModel.Attr(el, "Foreground")) ?? Brushes.Black,
                        TcuiModel.BoolOrNull(el, "TextWrap") == true ? w : 0, TcuiModel.Attr(el, "Trimming"));
                    // TextAlignment is parsed as a HorizontalAlignment name, so Left, Center,
                    // Right and Stretch are accepted. Anything else falls back to Left.
                    t.HorizontalAlignment = Enum.TryParse(TcuiModel.Attr(el, "TextAlignment"), out HorizontalAlignment align) ? align : HorizontalAlignment.Left;
                    t.VerticalAlignment = VerticalAlignment.Top;
                    // The transparent Border makes the whole element area clickable rather than
                    // only the glyph pixels. It also receives ApplyCommon's alignment separately
                    // from the text's alignment inside it.
                    return new Border { Background = Brushes.Transparent, Child = t };
                }
                case "TextBox":
                {
                    string text = TcuiModel.Attr(el, "Text") ?? "";
                    string mask = TcuiModel.Attr(el, "PasswordChar");
                    // With a PasswordChar, each character is replaced by the mask's first
                    // character, so "secret" with "*" shows "******". The text colour is always
                    // black.
                    FrameworkElement t = Text(string.IsNullOrEmpty(mask) ? text : new string(mask[0], text.Length), el, Brushes.Black, 0, null);
                    t.HorizontalAlignment = Enum.TryParse(TcuiModel.Attr(el, "TextAlign"), out HorizontalAlignment align) ? align : HorizontalAlignment.Left;
                    t.VerticalAlignment = VerticalAlignment.Center;
                    // Horizontal padding comes from PaddingX (default 4) on both sides and
                    // vertical padding from PaddingY (default 2) on both sides.
                    return new Border
                    {
                        BorderBrush = BrushOf(TcuiModel.Attr(el, "BorderBrush")) ?? Brushes.Gray,
                        BorderThickness = new Thickness(TcuiModel.IntOr(el, "BorderThickness", 1)),
                        Background = Brushes.White,
                        Padding = new Thickness(TcuiModel.IntOr(el, "PaddingX", 4), TcuiModel.IntOr(el, "PaddingY", 2), TcuiModel.IntOr(el, "PaddingX", 4), TcuiModel.IntOr(el, "PaddingY", 2)),
                        Child = t
                    };
                }
                // Stretch is Fill only for the exact value "Fill"; any other value draws the image
                // at its natural size. A null source leaves just the clickable transparent box.
                case "Image":
                    // On a transparent ground, so an image whose resource is missing can still be clicked.
                    return new Border
                    {
                        Background = Brushes.Transparent,
                        Child = new Image { Source = _images(TcuiModel.Attr(el, "Source")), Stretch = TcuiModel.Attr(el, "Stretch") == "Fill" ? Stretch.Fill : Stretch.None }
                    };
                case "CheckBox":
                    return new Border
                    {
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(1),
                        Background = Brushes.White,
                        CornerRadius = new CornerRadius(Math.Min(radius, Math.Max(w, h) / 4)),
                        Child = TcuiModel.BoolOrNull(el, "IsChecked") == true
                            ? new TextBlock { Text = "✓", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                            : null
                    };
                case "RadioButton":
                {
                    // RadioButton reads its state from "Checked", whereas CheckBox reads
                    // "IsChecked". The outline colour attribute is chosen by that state.
                    bool on = TcuiModel.BoolOrNull(el, "Checked") == true;
                    var radio = new Grid();
                    radio.Children.Add(new Ellipse
                    {
                        Stroke = BrushOf(TcuiModel.Attr(el, on ? "SelectedOutlineColor" : "OutlineUnselectColor")) ?? Brushes.Black,
                        Fill = TcuiModel.BoolOrNull(el, "ShowBackground") == false ? null : Brushes.White
                    });
                    if (on)
                    {
                        // The inner dot is inset by a quarter of the smaller side, at least 2:
                        // 20x16 gives 4, and no size gives 2.
                        radio.Children.Add(new Ellipse { Margin = new Thickness(Math.Max(2, Math.Min(w, h) / 4)), Fill = BrushOf(TcuiModel.Attr(el, "SelectedColor")) ?? Brushes.Black });
                    }
                    return radio;
                }
                case "ProgressBar":
                {
                    // MaxValue is raised to at least 1 to avoid dividing by zero, and the fraction
                    // is clamped to between 0 and 1. Value 30 with MaxValue 120 gives 0.25.
                    double max = Math.Max(1, TcuiModel.IntOr(el, "MaxValue", 100));
                    double frac = Math.Min(1, Math.Max(0, TcuiModel.IntOr(el, "Value", 0) / max));
                    // Right and Down fill from the left or top, while Left and Up fill from the
                    // far end. Any other value is horizontal and fills from the right, as Left
                    // does.
                    string dir = TcuiModel.Attr(el, "Direction") ?? "Right";
                    bool vertical = dir == "Up" || dir == "Down";
                    bool fillFirst = dir == "Right" || dir == "Down";
                    var bar = new Grid();
                    var fill = new Rectangle { Fill = Brushes.SteelBlue, RadiusX = radius, RadiusY = radius };
                    if (vertical)
                    {
                        // Star sizes split the bar. With frac 0.25, Right gives columns of 0.25*
                        // and 0.75* with the fill in column 0, and Up gives rows of 0.75* and
                        // 0.25* with the fill in the bottom row.
                        bar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(fillFirst ? frac : 1 - frac, GridUnitType.Star) });
                        bar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(fillFirst ? 1 - frac : frac, GridUnitType.Star) });
                        Grid.SetRow(fill, fillFirst ? 0 : 1);
                    }
                    else
                    {
                        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fillFirst ? frac : 1 - frac, GridUnitType.Star) });
                        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fillFirst ? 1 - frac : frac, GridUnitType.Star) });
                        Grid.SetColumn(fill, fillFirst ? 0 : 1);
                    }
                    bar.Children.Add(fill);
                    return new Border { Background = Brushes.LightGray, CornerRadius = new CornerRadius(radius), Child = bar };
                }
                case "Slider":
                {
                    // The value becomes a fraction of the Minimum..Maximum range, clamped to
                    // between 0 and 1; a range with Maximum not above Minimum gives 0. Minimum 0,
                    // Maximum 100 and Value 25 give 0.25.
                    double min = TcuiModel.DoubleOrNull(el, "Minimum") ?? 0, max = TcuiModel.DoubleOrNull(el, "Maximum") ?? 100;
                    double frac = max > min ? Math.Min(1, Math.Max(0, ((TcuiModel.DoubleOrNull(el, "Value") ?? 0) - min) / (max - min))) : 0;
                    bool vertical = TcuiModel.Attr(el, "Orientation") == "Vertical";
                    int knob = TcuiModel.IntOr(el, "KnobSize", 20);
                    var slider = new Canvas { Background = Brushes.Transparent };
                    // The track is 4 pixels thick, runs the full width or height, and is centred
                    // across the other axis.
                    var track = new Rectangle { Fill = BrushOf(TcuiModel.Attr(el, "TrackColor")) ?? Brushes.Gray, Width = vertical ? 4 : w, Height = vertical ? h : 4 };
                    Canvas.SetLeft(track, vertical ? (w - 4) / 2.0 : 0);
                    Canvas.SetTop(track, vertical ? 0 : (h - 4) / 2.0);
                    var thumb = new Ellipse { Width = knob, Height = knob, Fill = Brushes.White, Stroke = Brushes.Gray };
                    // Horizontally the thumb travels from 0 to w-knob: with w=200, knob 20 and
                    // frac 0.25 its left edge is at 45. Vertically the minimum sits at the bottom:
                    // with h=200 its top is at 0.75*180=135.
                    Canvas.SetLeft(thumb, vertical ? (w - knob) / 2.0 : frac * (w - knob));
                    Canvas.SetTop(thumb, vertical ? (1 - frac) * (h - knob) : (h - knob) / 2.0);
                    slider.Children.Add(track);
                    slider.Children.Add(thumb);
                    return slider;
                }
                case "ComboBox":
                {
                    var box = new DockPanel { LastChildFill = true };
                    var arrow = new TextBlock { Text = "▼", FontSize = 9, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                    // The arrow is docked right and added first, so the text added after it fills
                    // the remaining width.
                    DockPanel.SetDock(arrow, Dock.Right);
                    box.Children.Add(arrow);
                    // The first Item's text is shown as the current choice, or nothing when there
                    // is no Item.
                    FrameworkElement shown = Text(Named(el, "Item").FirstOrDefault()?.Value ?? "", el, Brushes.Black, 0, null);
                    shown.VerticalAlignment = VerticalAlignment.Center;
                    shown.Margin = new Thickness(4, 0, 0, 0);
                    box.Children.Add(shown);
                    return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, CornerRadius = new CornerRadius(radius), Child = box };
                }
                case "ListBox":
                {
                    var list = new StackPanel();
                    // SelectedIndex defaults to -1, which matches no row. i is compared and then
                    // incremented, so the first Item is index 0.
                    int selected = TcuiModel.IntOr(el, "SelectedIndex", -1), i = 0;
                    foreach (XElement item in Named(el, "Item"))
                    {
                        bool isSelected = i++ == selected;
                        // Each row has a fixed ItemHeight (default 20). The selected row is white
                        // text on steel blue.
                        list.Children.Add(Row(Text(item.Value, el, isSelected ? Brushes.White : Brushes.Black, 0, null), TcuiModel.IntOr(el, "ItemHeight", 20), isSelected ? Brushes.SteelBlue : null));
                    }
                    return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, ClipToBounds = true, Child = list };
                }
                case "DataGrid":
                    return DataGrid(el);
                case "Rectangle":
                    // Fill and Stroke stay null when their attributes are missing, so a shape
                    // without them draws nothing visible.
                    return new Rectangle { Fill = BrushOf(TcuiModel.Attr(el, "Fill")), Stroke = BrushOf(TcuiModel.Attr(el, "Stroke")), StrokeThickness = TcuiModel.IntOr(el, "StrokeThickness", 1) };
                case "Ellipse":
                    return new Ellipse { Fill = BrushOf(TcuiModel.Attr(el, "Fill")), Stroke = BrushOf(TcuiModel.Attr(el, "Stroke")), StrokeThickness = TcuiModel.IntOr(el, "StrokeThickness", 1) };
                case "GroupBox":
                {
                    var group = new Grid();
                    // The frame is pushed down 8 pixels so the header straddles its top border
                    // line.
                    group.Children.Add(new Border
                    {
                        Margin = new Thickness(0, 8, 0, 0),
                        BorderBrush = BrushOf(TcuiModel.Attr(el, "BorderColor")) ?? Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.Transparent,
                        Padding = new Thickness(4, 10, 4, 4),
                        Child = First(el)
                    });
                    FrameworkElement header = Text(TcuiModel.Attr(el, "Header") ?? "", el, BrushOf(TcuiModel.Attr(el, "HeaderColor")) ?? Brushes.Black, 0, null);
                    // The header sits on a filled background (white by default, unlike the frame's
                    // transparent default), which hides the border line behind the header text.
                    group.Children.Add(new Border { Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.White, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(2, 0, 2, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = header });
                    return group;
                }
                case "Expander":
                {
                    // IsExpanded defaults to true. When collapsed, only the header with ▸ is drawn
                    // and the content is not rendered, so its elements get no Visuals entry.
                    bool open = TcuiModel.BoolOrNull(el, "IsExpanded") ?? true;
                    var expander = new DockPanel { LastChildFill = true, Background = Brushes.Transparent };
                    FrameworkElement header = Text((open ? "▾ " : "▸ ") + (TcuiModel.Attr(el, "Header") ?? ""), el, BrushOf(TcuiModel.Attr(el, "HeaderColor")) ?? Brushes.Black, 0, null);
                    DockPanel.SetDock(header, Dock.Top);
                    expander.Children.Add(header);
                    FrameworkElement content = open ? First(el) : null;
                    if (content != null)
                    {
                        expander.Children.Add(content);
                    }
                    return expander;
                }
                case "TabControl":
                {
                    // Only TabItem children count as tabs. SelectedIndex defaults to 0, and an
                    // index out of range highlights no tab and leaves the page empty.
                    var tabs = Named(el, "TabItem").ToList();
                    int selected = TcuiModel.IntOr(el, "SelectedIndex", 0);
                    var strip = new StackPanel { Orientation = Orientation.Horizontal };
                    for (int i = 0; i < tabs.Count; i++)
                    {
                        strip.Children.Add(new Border
                        {
                            Background = BrushOf(TcuiModel.Attr(el, i == selected ? "SelectedTabColor" : "TabColor")) ?? (i == selected ? Brushes.White : Brushes.LightGray),
                            BorderBrush = Brushes.Gray,
                            BorderThickness = new Thickness(1, 1, 1, 0),
                            Padding = new Thickness(6, 2, 6, 2),
                            Child = Text(TcuiModel.Attr(tabs[i], "Header") ?? "", el, BrushOf(TcuiModel.Attr(el, "HeaderColor")) ?? Brushes.Black, 0, null)
                        });
                    }
                    DockPanel.SetDock(strip, Dock.Top);
                    var tabControl = new DockPanel { LastChildFill = true };
                    tabControl.Children.Add(strip);
                    // Only the selected tab's first child is rendered, so controls on other tabs
                    // have no visuals.
                    FrameworkElement page = selected >= 0 && selected < tabs.Count ? First(tabs[selected]) : null;
                    tabControl.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, Child = page });
                    return tabControl;
                }
                case "TreeView":
                {
                    var rows = new StackPanel();
                    // The whole tree is flattened into rows, with every node shown expanded.
                    AddTreeRows(rows, el, el, 0, TcuiModel.IntOr(el, "RowHeight", 22));
                    return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, ClipToBounds = true, Child = rows };
                }
                case "Calendar":
                    return Calendar(el);
                case "Menu":
                {
                    // Only top-level MenuItem headers are drawn, as fixed-width cells (ItemWidth,
                    // default 64). The bar sits at the top of a transparent Grid, so the element's
                    // full area remains clickable.
                    var bar = new StackPanel { Orientation = Orientation.Horizontal, Background = BrushOf(TcuiModel.Attr(el, "BarColor")) ?? Brushes.Gainsboro, VerticalAlignment = VerticalAlignment.Top };
                    foreach (XElement item in Named(el, "MenuItem"))
                    {
                        FrameworkElement header = Text(TcuiModel.Attr(item, "Header") ?? "", el, BrushOf(TcuiModel.Attr(el, "ForeColor")) ?? Brushes.Black, 0, null);
                        header.Margin = new Thickness(6, 3, 6, 3);
                        bar.Children.Add(new Border { Width = TcuiModel.IntOr(el, "ItemWidth", 64), Child = header });
                    }
                    return new Grid { Background = Brushes.Transparent, Children = { bar } };
                }
                case "Gauge":
                    // Without a Width or Height, gauges are drawn at 100x100 and charts at
                    // 160x100.
                    return Gauge(el, w > 0 ? w : 100, h > 0 ? h : 100);
                case "Chart":
                    return Chart(el, w > 0 ? w : 160, h > 0 ? h : 100);
                case "TextFlow":
                {
                    var lines = new StackPanel();
                    WrapPanel line = null;
                    // Lines are created lazily, and each Break closes the current line. Run A,
                    // Break, Break, Run B gives three lines: [A], an empty line, then [B]. A
                    // trailing Break adds no line.
                    foreach (XElement part in el.Elements().Where(e => e.Name.LocalName == "Run" || e.Name.LocalName == "Break"))
                    {
                        if (line == null)
                        {
                            line = new WrapPanel { HorizontalAlignment = Enum.TryParse(TcuiModel.Attr(el, "TextAlignment"), out HorizontalAlignment align) ? align : HorizontalAlignment.Left };
                            lines.Children.Add(line);
                        }
                        if (part.Name.LocalName == "Break")
                        {
                            line = null;
                            continue;
                        }
                        // Each Run has its own Color but uses the TextFlow element's Font.
                        line.Children.Add(Text(part.Attribute("Text")?.Value ?? "", el, BrushOf(part.Attribute("Color")?.Value) ?? Brushes.Black, 0, null));
                    }
                    // The minimum size keeps an empty TextFlow visible and clickable in the
                    // designer.
                    return new Border { Background = Brushes.Transparent, MinWidth = 8, MinHeight = 8, Child = lines };
                }
                default:
                    // Any type not listed above is treated as a user-control reference.
                    return UserControl(el, type);
            }
        }

        // A referenced screen's root drawn in place, or an outlined box naming an unknown type.
        private FrameworkElement UserControl(XElement el, string type)
        {
            // Past eight levels of nesting the lookup is skipped and the placeholder is drawn, so
            // a control that references itself, directly or through others, stops expanding.
            XElement root = _userControlDepth < 8 ? _userControls(type) : null;
            if (root == null)
            {
                return new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(Color.FromArgb(0x20, 0x80, 0x80, 0x80)),
                    MinWidth = 24,
                    MinHeight = 16,
                    Child = new TextBlock { Text = type, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(2) }
                };
            }
            // The depth is raised around the nested render and lowered in finally, so an exception
            // inside it cannot leave tagging switched off for later elements.
            _userControlDepth++;
            try
            {
                return RenderScreen(root);
            }
            finally
            {
                _userControlDepth--;
            }
        }

        // A panel with its Background and CornerRadius.
        private FrameworkElement Frame(Panel panel, XElement el)
        {
            return new Border
            {
                Background = BrushOf(TcuiModel.Attr(el, "Background")) ?? Brushes.Transparent,
                CornerRadius = new CornerRadius(TcuiModel.IntOr(el, "CornerRadius", 0)),
                Child = panel
            };
        }

        private static Border Row(FrameworkElement content, int height, Brush background)
        {
            // Row changes the content's own alignment and margin, and gives the row a fixed height
            // with 4-pixel side margins.
            content.VerticalAlignment = VerticalAlignment.Center;
            content.Margin = new Thickness(4, 0, 4, 0);
            return new Border { Height = height, Background = background, Child = content };
        }

        private void AddTreeRows(StackPanel rows, XElement tree, XElement parent, int depth, int rowHeight)
        {
            // Walks depth-first: each node's row is added before its descendants, so the flat list
            // reads in tree order.
            foreach (XElement node in Named(parent, "TreeNode"))
            {
                bool hasChildren = Named(node, "TreeNode").Any();
                // ▾ marks nodes that have child nodes. Font and colour come from the TreeView
                // element, not the node.
                FrameworkElement header = Text((hasChildren ? "▾ " : "  ") + (TcuiModel.Attr(node, "Header") ?? ""), tree, BrushOf(TcuiModel.Attr(tree, "HeaderColor")) ?? Brushes.Black, 0, null);
                Border row = Row(header, rowHeight, null);
                // Each level is indented 12 pixels, so a node at depth 2 gets 24 pixels of left
                // padding.
                row.Padding = new Thickness(depth * 12, 0, 0, 0);
                rows.Children.Add(row);
                AddTreeRows(rows, tree, node, depth + 1, rowHeight);
            }
        }

        private FrameworkElement DataGrid(XElement el)
        {
            var columns = Named(el, "Column").ToList();
            var rows = Named(el, "Row").ToList();
            int rowHeight = TcuiModel.IntOr(el, "RowHeight", 20);
            bool headers = TcuiModel.BoolOrNull(el, "ShowHeaders") ?? true;
            Brush lines = BrushOf(TcuiModel.Attr(el, "GridColor")) ?? Brushes.LightGray;
            var grid = new Grid { Background = BrushOf(TcuiModel.Attr(el, "ItemsBackColor")) ?? Brushes.White, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
            foreach (XElement col in columns)
            {
                // A Column with a parseable Width gets that fixed width, raised to at least 0;
                // otherwise it shares the space as one star.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = TcuiModel.TryInt(col, "Width", out int cw) ? new GridLength(Math.Max(0, cw)) : new GridLength(1, GridUnitType.Star) });
            }
            int r = 0;
            // The header row is added only when ShowHeaders is not false and there is at least one
            // column. r then starts data rows at grid row 1, or at row 0 without a header.
            if (headers && columns.Count > 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
                for (int c = 0; c < columns.Count; c++)
                {
                    AddCell(grid, r, c, TcuiModel.Attr(columns[c], "Label") ?? "", el, BrushOf(TcuiModel.Attr(el, "HeadersFontColor")) ?? Brushes.Black,
                        BrushOf(TcuiModel.Attr(el, "HeadersBackColor")) ?? Brushes.Gainsboro, lines, rowHeight);
                }
                r++;
            }
            for (int i = 0; i < rows.Count; i++, r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
                // Cells are separated by ';'. Cells beyond the column count are dropped, and
                // missing ones leave their cells empty. With no columns the bound is still 1, so
                // the first cell lands in the grid's single implicit column.
                string[] cells = (TcuiModel.Attr(rows[i], "Cells") ?? "").Split(';');
                // Odd rows (the second, fourth and so on) use ItemsAltBackColor. Other rows get
                // null, so the grid background shows through.
                Brush back = i % 2 == 1 ? BrushOf(TcuiModel.Attr(el, "ItemsAltBackColor")) : null;
                for (int c = 0; c < Math.Max(1, columns.Count) && c < cells.Length; c++)
                {
                    AddCell(grid, r, c, cells[c], el, BrushOf(TcuiModel.Attr(el, "ItemsFontColor")) ?? Brushes.Black, back, lines, rowHeight);
                }
            }
            // Cells draw only their right and bottom lines, and this outer 1-pixel border supplies
            // the left and top edges, which completes the grid.
            return new Border { BorderBrush = lines, BorderThickness = new Thickness(1), Background = grid.Background, Child = grid };
        }

        private void AddCell(Grid grid, int row, int column, string text, XElement fontOwner, Brush foreground, Brush background, Brush lines, int height)
        {
            // Cell text is always trimmed with a character ellipsis. That only changes anything on
            // the system-font path.
            Border cell = Row(Text(text, fontOwner, foreground, 0, "CharacterEllipsis"), height, background);
            cell.BorderBrush = lines;
            cell.BorderThickness = new Thickness(0, 0, 1, 1);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        private FrameworkElement Calendar(XElement el)
        {
            // Year and Month default to the current date. Month is clamped to 1..12 and year to
            // 1..9999 before the DateTime is built.
            int year = TcuiModel.IntOr(el, "Year", DateTime.Today.Year);
            int month = Math.Min(12, Math.Max(1, TcuiModel.IntOr(el, "Month", DateTime.Today.Month)));
            year = Math.Min(9999, Math.Max(1, year));
            int selected = TcuiModel.IntOr(el, "SelectedDay", 0);
            Brush fore = BrushOf(TcuiModel.Attr(el, "ForeColor")) ?? Brushes.Black;
            var first = new DateTime(year, month, 1);
            var days = new UniformGrid { Columns = 7 };
            foreach (string day in new[] { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" })
            {
                days.Children.Add(Centered(Text(day, el, Brushes.Gray, 0, null)));
            }
            // One blank cell is added per weekday before the 1st (Sunday is 0), so day 1 falls
            // under its heading. A month that starts on a Wednesday gets 3 blanks.
            for (int i = 0; i < (int)first.DayOfWeek; i++)
            {
                days.Children.Add(new Border());
            }
            for (int d = 1; d <= DateTime.DaysInMonth(year, month); d++)
            {
                Border cell = Centered(Text(d.ToString(CultureInfo.InvariantCulture), el, d == selected ? Brushes.White : fore, 0, null));
                // SelectedDay defaults to 0, which highlights no day.
                cell.Background = d == selected ? BrushOf(TcuiModel.Attr(el, "SelectionColor")) ?? Brushes.SteelBlue : null;
                days.Children.Add(cell);
            }
            var calendar = new DockPanel { LastChildFill = true };
            // The invariant culture fixes the month name and format regardless of the machine's
            // culture.
            Border title = Centered(Text(first.ToString("MMMM yyyy", CultureInfo.InvariantCulture), el, fore, 0, null));
            title.Margin = new Thickness(0, 2, 0, 4);
            DockPanel.SetDock(title, Dock.Top);
            calendar.Children.Add(title);
            calendar.Children.Add(days);
            return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = Brushes.White, Child = calendar };
        }

        private static Border Centered(FrameworkElement content)
        {
            content.HorizontalAlignment = HorizontalAlignment.Center;
            content.VerticalAlignment = VerticalAlignment.Center;
            return new Border { Child = content };
        }

        // Dial, scale and needle; the opening of the sweep faces StartPosition.
        private FrameworkElement Gauge(XElement el, double w, double h)
        {
            double min = TcuiModel.DoubleOrNull(el, "MinValue") ?? 0, max = TcuiModel.DoubleOrNull(el, "MaxValue") ?? 100;
            double value = TcuiModel.DoubleOrNull(el, "Value") ?? 0;
            // The sweep angle is clamped to between 30 and 360 degrees, with a default of 270.
            double sweep = Math.Min(360, Math.Max(30, TcuiModel.DoubleOrNull(el, "SweepAngle") ?? 270));
            double gap;
            // gap is the direction the opening faces, in screen degrees where 0 points right and
            // 90 points down. Any value other than Left, Top or Right faces down.
            switch (TcuiModel.Attr(el, "StartPosition"))
            {
                case "Left": gap = 180; break;
                case "Top": gap = 270; break;
                case "Right": gap = 0; break;
                default: gap = 90; break;
            }
            // Centres the unused wedge on gap. Sweep 270 and gap 90 give start 135; the sweep ends
            // at 405, which is 45, so the 90-degree opening spans 45..135 around straight down.
            double start = gap + (360 - sweep) / 2;
            // NeedleCenterY is a fraction of the height, clamped to between 0 and 1, with a
            // default of 0.5.
            var center = new Point(w / 2, h * Math.Min(1, Math.Max(0, TcuiModel.DoubleOrNull(el, "NeedleCenterY") ?? 0.5)));
            // Leaves a 2-pixel margin inside the smaller side, so 100x100 gives a radius of 48.
            double radius = Math.Max(0, Math.Min(w, h) / 2 - 2);
            Brush fore = BrushOf(TcuiModel.Attr(el, "ForeColor")) ?? Brushes.White;
            // Converts degrees and a radius to a point. Screen y grows downward, so a rising angle
            // turns clockwise.
            Point At(double angle, double r) => new Point(center.X + r * Math.Cos(angle * Math.PI / 180), center.Y + r * Math.Sin(angle * Math.PI / 180));

            var dial = new Canvas
            {
                Width = w,
                Height = h,
                Background = TcuiModel.BoolOrNull(el, "EnableTransparentBackground") == true ? Brushes.Transparent : BrushOf(TcuiModel.Attr(el, "BackColor")) ?? Brushes.Transparent
            };
            var face = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = BrushOf(TcuiModel.Attr(el, "DialColor")) ?? new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)) };
            Canvas.SetLeft(face, center.X - radius);
            Canvas.SetTop(face, center.Y - radius);
            dial.Children.Add(face);
            if (TcuiModel.BoolOrNull(el, "EnableScale") ?? true)
            {
                // Divisions are clamped to between 2 and 24. The loop runs divisions+1 times, so
                // both ends of the sweep get a tick from 0.8 to 0.95 of the radius.
                int divisions = Math.Min(24, Math.Max(2, TcuiModel.IntOr(el, "NoOfDivisions", 10)));
                for (int i = 0; i <= divisions; i++)
                {
                    double angle = start + sweep * i / divisions;
                    Point a = At(angle, radius * 0.8), b = At(angle, radius * 0.95);
                    dial.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = fore, StrokeThickness = 1.5 });
                }
            }
            // The value's place in the MinValue..MaxValue range, clamped to between 0 and 1, sets
            // the needle angle. A range with MaxValue not above MinValue gives 0.
            double frac = max > min ? Math.Min(1, Math.Max(0, (value - min) / (max - min))) : 0;
            // The needle length is a fraction of the radius, clamped to between 0.1 and 1.2, with
            // a default of 0.68.
            Point tip = At(start + sweep * frac, radius * Math.Min(1.2, Math.Max(0.1, TcuiModel.DoubleOrNull(el, "NeedleLength") ?? 0.68)));
            dial.Children.Add(new Line { X1 = center.X, Y1 = center.Y, X2 = tip.X, Y2 = tip.Y, Stroke = Brushes.Red, StrokeThickness = 2 });
            string caption = TcuiModel.Attr(el, "DialText");
            if (TcuiModel.BoolOrNull(el, "EnableDigitalNumber") == true)
            {
                // The digital number shows at most one decimal, so 42 shows as "42" and 7.5 as
                // "7.5". It is appended after any DialText.
                caption = (string.IsNullOrEmpty(caption) ? "" : caption + " ") + value.ToString("0.#", CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrEmpty(caption))
            {
                FrameworkElement text = Text(caption, el, fore, 0, null);
                // Measured first so its width is known for centring it below the hub at 0.35 of
                // the radius.
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(text, center.X - text.DesiredSize.Width / 2);
                Canvas.SetTop(text, center.Y + radius * 0.35);
                dial.Children.Add(text);
            }
            return dial;
        }

        // Axes and the Point series as a line, bars or a filled area.
        private FrameworkElement Chart(XElement el, double w, double h)
        {
            // Each Point gives a label from its Name attribute and a Value that defaults to 0.
            var points = Named(el, "Point").Select(p => (Label: p.Attribute("Name")?.Value ?? "", Value: TcuiModel.DoubleOrNull(p, "Value") ?? 0)).ToList();
            var chart = new Canvas { Width = w, Height = h, Background = Brushes.White, ClipToBounds = true };
            // The plot area leaves 24 pixels on the left for the axis and 14 at the bottom for
            // labels. A title moves the top edge down to 16.
            double left = 24, top = 4, bottom = h - 14, right = w - 4;
            string title = TcuiModel.Attr(el, "ChartTitle");
            if (!string.IsNullOrEmpty(title))
            {
                FrameworkElement t = Text(title, el, BrushOf(TcuiModel.Attr(el, "LabelColor")) ?? Brushes.Black, 0, null);
                Canvas.SetLeft(t, left);
                chart.Children.Add(t);
                top = 16;
            }
            Brush axis = BrushOf(TcuiModel.Attr(el, "AxisColor")) ?? Brushes.Gray;
            chart.Children.Add(new Line { X1 = left, Y1 = top, X2 = left, Y2 = bottom, Stroke = axis });
            chart.Children.Add(new Line { X1 = left, Y1 = bottom, X2 = right, Y2 = bottom, Stroke = axis });
            if (points.Count == 0)
            {
                return chart;
            }
            // Values are scaled to the largest one. The 1e-9 floor avoids dividing by zero when
            // every value is 0 or below, and negative values sit on the axis.
            double max = Math.Max(1e-9, points.Max(p => p.Value));
            // Each point is centred in an equal slot. At w=160 the plot spans 24..156, so 4 points
            // give a step of 33 and the first x is 40.5.
            double step = (right - left) / points.Count;
            string mode = TcuiModel.Attr(el, "Mode") ?? "LineMode";
            Brush pointBrush = BrushOf(TcuiModel.Attr(el, "PointColor")) ?? Brushes.SteelBlue;
            var line = new PointCollection();
            for (int i = 0; i < points.Count; i++)
            {
                // With h=100 and no title the plot runs from top 4 to bottom 86. A value of 5
                // against a maximum of 10 gives y = 86 - 82*0.5 = 45.
                double x = left + step * (i + 0.5), y = bottom - (bottom - top) * Math.Max(0, points[i].Value) / max;
                line.Add(new Point(x, y));
                if (mode == "RectangleMode")
                {
                    // Bars take 60% of their slot's width, with a minimum of 1 pixel.
                    var bar = new Rectangle { Width = Math.Max(1, step * 0.6), Height = Math.Max(0, bottom - y), Fill = pointBrush };
                    Canvas.SetLeft(bar, x - bar.Width / 2);
                    Canvas.SetTop(bar, y);
                    chart.Children.Add(bar);
                }
                // Only every DivisionAxisX-th point gets a label; a value of 0 or less counts as
                // 1.
                if (i % Math.Max(1, TcuiModel.IntOr(el, "DivisionAxisX", 1)) == 0)
                {
                    FrameworkElement label = Text(points[i].Label, el, BrushOf(TcuiModel.Attr(el, "LabelColor")) ?? Brushes.Black, 0, null);
                    Canvas.SetLeft(label, x - 6);
                    Canvas.SetTop(label, bottom + 1);
                    chart.Children.Add(label);
                }
            }
            if (mode == "AreaMode")
            {
                // The line plus two points dropped to the axis closes the area polygon. It is
                // added before the polyline so the line draws on top.
                var area = new PointCollection(line) { new Point(line[line.Count - 1].X, bottom), new Point(line[0].X, bottom) };
                chart.Children.Add(new Polygon { Points = area, Fill = BrushOf(TcuiModel.Attr(el, "AreaColor")) ?? new SolidColorBrush(Color.FromArgb(0x80, 0x46, 0x82, 0xB4)) });
            }
            // Every mode except RectangleMode, including an unknown one, draws the connecting
            // line.
            if (mode != "RectangleMode")
            {
                chart.Children.Add(new Polyline { Points = line, Stroke = BrushOf(TcuiModel.Attr(el, "LineColor")) ?? Brushes.SteelBlue, StrokeThickness = 1.5 });
            }
            return chart;
        }

        /// <summary>
        /// Text in the element's Font (else the device font) as a bitmap, or in a system font
        /// when no .tinyfnt resolves. <paramref name="wrapWidth"/> above zero wraps at spaces.
        /// </summary>
        private FrameworkElement Text(string text, XElement fontOwner, Brush foreground, int wrapWidth, string trimming)
        {
            string fontName = TcuiModel.Attr(fontOwner, "Font");
            // The font comes from the owner's Font attribute, so text inside a control uses that
            // control's font rather than one of its own.
            TcuiTinyFont font = (string.IsNullOrEmpty(fontName) ? null : _fonts(fontName)) ?? _deviceFont;
            // Only a solid colour carries over to the bitmap; any other brush renders black there.
            // The TextBlock path uses the brush itself.
            Color color = foreground is SolidColorBrush solid ? solid.Color : Colors.Black;
            if (font == null)
            {
                // The system font is Segoe UI at 12. Wrapping here follows the container's width,
                // because wrapWidth only switches it on, and the trimming names map to WPF's
                // ellipsis modes.
                return new TextBlock
                {
                    Text = text,
                    Foreground = foreground,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12,
                    TextWrapping = wrapWidth > 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = trimming == "WordEllipsis" ? TextTrimming.WordEllipsis : trimming == "CharacterEllipsis" ? TextTrimming.CharacterEllipsis : TextTrimming.None
                };
            }
            if (wrapWidth > 0)
            {
                // Line breaks are added before rendering, measured with the same font that draws
                // the text.
                text = Wrap(font, text, wrapWidth);
            }
            // Packs the colour as 0xAARRGGBB, so opaque red becomes 0xFFFF0000.
            uint argb = ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            int[] pixels = font.Render(text, argb, out int width, out int height);
            if (pixels == null)
            {
                // When the font returns no pixels, an empty box one line high keeps the line's
                // place in the layout.
                return new Border { Height = font.LineHeight, MinWidth = 1 };
            }
            var image = new Image
            {
                Source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4),
                Stretch = Stretch.None,
                SnapsToDevicePixels = true
            };
            // Nearest-neighbour scaling keeps the pixel font crisp if the preview is zoomed.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            return image;
        }

        /// <summary>
        /// A greedy word wrap: words are added while the candidate line fits. If "one two" is too
        /// wide but "one" fits, "one" becomes a line and "two" starts the next. A single word wider
        /// than the limit stays whole on its own line.
        /// </summary>
        private static string Wrap(TcuiTinyFont font, string text, int width)
        {
            var lines = new List<string>();
            // CRLF is normalised first, so existing line breaks become separate paragraphs on
            // either convention.
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    font.Measure(candidate, out int w, out _);
                    if (w > width && line.Length > 0)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        // "Star:2", "Auto" or "40"; empty is one star.
        private static GridLength Length(string s)
        {
            s = (s ?? "").Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                return GridLength.Auto;
            }
            // "Star:2" and "Star2" give 2*, while "Star" or an unparseable star number gives 1*.
            // "40" gives 40 pixels, and a non-numeric value without the prefix gives 1*.
            bool star = s.Length == 0 || s.StartsWith("Star", StringComparison.OrdinalIgnoreCase);
            string number = s.StartsWith("Star", StringComparison.OrdinalIgnoreCase) ? s.Substring(4).TrimStart(':') : s;
            bool parsed = double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            if (star)
            {
                return new GridLength(parsed ? value : 1, GridUnitType.Star);
            }
            return parsed ? new GridLength(value) : new GridLength(1, GridUnitType.Star);
        }

        /// <summary>A solid colour (name or #hex), <c>linear:A,B</c> (top to bottom) or <c>image:Name</c>; null when none.</summary>
        private Brush BrushOf(string spec)
        {
            // Each call builds a new brush, so callers can change the one they get.
            spec = spec?.Trim();
            if (string.IsNullOrEmpty(spec))
            {
                return null;
            }
            if (spec.StartsWith("linear:", StringComparison.OrdinalIgnoreCase))
            {
                // A single stop gives a gradient of one colour. A stop that does not parse makes
                // the whole spec return null, so the caller's fallback applies.
                string[] stops = spec.Substring(7).Split(',');
                Color? a = ColorOf(stops[0]), b = stops.Length > 1 ? ColorOf(stops[1]) : a;
                return a.HasValue && b.HasValue ? new LinearGradientBrush(a.Value, b.Value, 90) : null;
            }
            if (spec.StartsWith("image:", StringComparison.OrdinalIgnoreCase))
            {
                // An image name that does not resolve returns null, so the caller's fallback
                // applies.
                ImageSource image = _images(spec.Substring(6).Trim());
                return image == null ? null : new ImageBrush(image) { Stretch = Stretch.Fill };
            }
            Color? color = ColorOf(spec);
            return color.HasValue ? new SolidColorBrush(color.Value) : null;
        }

        private static Color? ColorOf(string s)
        {
            try
            {
                // WPF's ColorConverter accepts named colours and #RGB, #ARGB, #RRGGBB and
                // #AARRGGBB forms. Anything it throws on becomes null.
                return (Color)ColorConverter.ConvertFromString(s.Trim());
            }
            catch
            {
                return null;
            }
        }
    }
}
