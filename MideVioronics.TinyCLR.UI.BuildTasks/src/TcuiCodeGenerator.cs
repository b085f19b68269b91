using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.UI.BuildTasks
{
    /// <summary>
    /// Turns one .tcui screen into the generated half of its partial class: a field for each
    /// named element and an InitializeComponent() that builds the screen on the board's UI library.
    /// </summary>
    public sealed class TcuiCodeGenerator
    {
        private const string Ui = "global::MideVioronics.TinyCLR.UI.";

        // Element name -> library type (relative to the UI namespace).
        private static readonly Dictionary<string, string> ElementTypes = Table(
            "Controls", "Canvas Grid StackPanel DockPanel Button Text TextBox Border Image CheckBox RadioButton ProgressBar Slider " +
                "ScrollViewer ComboBox ListBox DataGrid GroupBox Expander TabControl TabItem TreeView TreeNode Calendar Menu MenuItem " +
                "Gauge Chart TextFlow RowDefinition ColumnDefinition",
            "Shapes", "Rectangle Ellipse");

        private static readonly HashSet<string> Panels = new HashSet<string> { "Canvas", "Grid", "StackPanel", "DockPanel" };

        private static readonly HashSet<string> SingleChild = new HashSet<string> { "Button", "Border", "ScrollViewer", "GroupBox", "Expander", "TabItem" };

        // The value kind of each property, as the designer edits it ("Type.Property" before "Property");
        // a name ending in Color is a colour, anything else not listed is text.
        private static readonly Dictionary<string, string> Kinds = Table(
            "int", "Width Height BorderThickness CornerRadius PaddingX PaddingY Alpha RadiusBorder TabIndex KnobSize TickInterval " +
                "SnapInterval LineWidth LineHeight HorizontalOffset VerticalOffset NoOfDivisions NoOfSubDivisions MaxOpenHeight ItemHeight " +
                "SelectedIndex RowHeight RowCount ScrollbarWidth DivisionAxisX DivisionAxisY StrokeThickness Year Month SelectedDay ItemWidth " +
                "ProgressBar.Value ProgressBar.MaxValue Canvas.Left Canvas.Top Grid.Row Grid.Column",
            "double", "Value MaxValue MinValue Minimum Maximum SweepAngle NeedleLength NeedleCenterY ThresholdPercent RecommendedValue Glossiness",
            "bool", "IsEnabled IsTabStop IsChecked IsExpanded TextWrap LastChildFill ShowBackground EnableDigitalNumber EnableThreshold EnableScale " +
                "EnableTransparentBackground ShowHeaders ShowScrollbar TappableCells Draggable SortableHeaders RadioButton.Checked",
            "brush", "Background Foreground BorderBrush Fill Stroke",
            "font", "Font",
            "image", "Source BackgroundImage",
            "char", "PasswordChar",
            "thickness", "Margin",
            "length", "RowDefinition.Height ColumnDefinition.Width",
            "text", "RadioButton.Value");

        // The enumerated values the designer offers: property -> "EnumType Value...".
        private static readonly Dictionary<string, string> Enums = new Dictionary<string, string>
        {
            ["HorizontalAlignment"] = "HorizontalAlignment Left Center Right Stretch",
            ["HorizontalContentAlignment"] = "HorizontalAlignment Left Center Right Stretch",
            ["VerticalAlignment"] = "VerticalAlignment Top Center Bottom Stretch",
            ["VerticalContentAlignment"] = "VerticalAlignment Top Center Bottom Stretch",
            ["Visibility"] = "Visibility Visible Hidden Collapsed",
            ["TextAlignment"] = "TextAlignment Left Center Right",
            ["TextAlign"] = "TextAlignment Left Center Right",
            ["Trimming"] = "TextTrimming None CharacterEllipsis WordEllipsis",
            ["Orientation"] = "Orientation Vertical Horizontal",
            ["ClickMode"] = "ClickMode Release Press",
            ["Stretch"] = "Stretch None Fill",
            ["Direction"] = "Direction Right Left Up Down",
            ["DropDirection"] = "Direction Down Up",
            ["ScrollingStyle"] = "ScrollingStyle LineByLine PageByPage",
            ["StartPosition"] = "StartPosition Bottom Left Top Right",
            ["Mode"] = "ChartMode LineMode RectangleMode AreaMode",
            ["DockPanel.Dock"] = "Dock Left Top Right Bottom",
        };

        // The events each element offers in the designer, wired to the code-behind method they name.
        private static readonly Dictionary<string, string[]> Events = new Dictionary<string, string[]>
        {
            ["Button"] = new[] { "Click", "TouchDown", "TouchUp" },
            ["TextBox"] = new[] { "TextChanged", "TouchDown", "TouchUp" },
            ["CheckBox"] = new[] { "Click", "Checked", "Unchecked", "TouchDown", "TouchUp" },
            ["RadioButton"] = new[] { "Click", "TouchDown", "TouchUp" },
            ["Slider"] = new[] { "ValueChanged", "TouchDown", "TouchUp" },
            ["ScrollViewer"] = new[] { "ScrollChanged", "TouchDown", "TouchUp" },
            ["ComboBox"] = new[] { "SelectionChanged", "Click", "TouchDown", "TouchUp" },
            ["ListBox"] = new[] { "SelectionChanged", "Click", "ScrollChanged", "TouchDown", "TouchUp" },
        };

        private static readonly string[] TouchOnly = { "TouchUp", "TouchDown" };

        private static readonly HashSet<string> TouchOnlyTypes = new HashSet<string>(
            "Border Ellipse TreeView DataGrid GroupBox Calendar ProgressBar Gauge Chart Image Rectangle TabControl Menu Text Expander".Split(' '));

        private readonly string path;
        private readonly string assembly;
        private readonly StringBuilder fields = new StringBuilder();
        private readonly StringBuilder body = new StringBuilder();
        private Dictionary<string, string[]> screens;
        private int locals;

        private TcuiCodeGenerator(string path, string className)
        {
            this.path = path;
            this.assembly = "typeof(global::" + className + ").Assembly";
        }

        /// <summary>Returns the C# that builds the screen described by the .tcui file.</summary>
        public static string Generate(string tcuiPath)
        {
            XElement root;
            try
            {
                root = XDocument.Load(tcuiPath, LoadOptions.SetLineInfo).Root;
            }
            catch (XmlException ex)
            {
                throw new InvalidDataException("not well-formed XML: " + ex.Message, ex);
            }

            var className = ((string)root.Attribute("Class"))?.Trim();
            if (string.IsNullOrEmpty(className))
                throw new InvalidDataException("the root element <" + root.Name.LocalName + "> has no Class attribute naming the screen's class");

            var generator = new TcuiCodeGenerator(tcuiPath, className);
            generator.Build(root, true, out var baseType);

            int dot = className.LastIndexOf('.');
            var code = new StringBuilder();
            code.AppendLine("// <auto-generated>");
            code.AppendLine("//     Generated from " + Path.GetFileName(tcuiPath) + " by the GenerateTcuiScreens build task; rebuild to refresh.");
            code.AppendLine("// </auto-generated>");
            if (dot > 0)
                code.AppendLine("namespace " + className.Substring(0, dot)).AppendLine("{");
            code.AppendLine("    partial class " + className.Substring(dot + 1) + " : " + baseType);
            code.AppendLine("    {");
            code.Append(generator.fields);
            code.AppendLine();
            code.AppendLine("        private void InitializeComponent()");
            code.AppendLine("        {");
            code.Append(generator.body);
            code.AppendLine("        }");
            code.AppendLine("    }");
            if (dot > 0)
                code.AppendLine("}");
            return code.ToString();
        }

        // Emits the creation of one element, its attributes, events and children; returns the expression that holds it.
        private string Build(XElement element, bool isRoot, out string type)
        {
            var kindType = this.Resolve(element, out type);
            var name = isRoot ? null : ((string)element.Attribute("Name"))?.Trim();
            string target;
            if (isRoot)
            {
                target = "this";
            }
            else if (!string.IsNullOrEmpty(name))
            {
                target = "this." + name;
                this.fields.AppendLine("        internal " + type + " " + name + ";");
                this.Line(target + " = new " + type + "();");
            }
            else
            {
                target = "element" + (++this.locals).ToString(CultureInfo.InvariantCulture);
                this.Line("var " + target + " = new " + type + "();");
            }

            var events = Events.TryGetValue(kindType, out var listed) ? listed : TouchOnlyTypes.Contains(kindType) ? TouchOnly : new string[0];
            var wiring = new List<string>();
            foreach (var attribute in element.Attributes())
            {
                var property = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace != XNamespace.None || property == "Name" || (isRoot && property == "Class"))
                    continue;

                int dot = property.IndexOf('.');
                if (dot > 0)
                {
                    if (!Kinds.ContainsKey(property) && !Enums.ContainsKey(property))
                        throw this.Error(attribute, "unknown attached property " + property);
                    this.Line(Ui + "Controls." + property.Substring(0, dot) + ".Set" + property.Substring(dot + 1) + "(" + target + ", " +
                        this.Value(attribute, property, property, attribute.Value) + ");");
                }
                else if (events.Contains(property))
                {
                    wiring.Add(target + "." + property + " += this." + attribute.Value.Trim() + ";");
                }
                else
                {
                    this.Line(target + "." + property + " = " + this.Value(attribute, kindType + "." + property, property, attribute.Value) + ";");
                }
            }

            wiring.ForEach(this.Line);

            bool hasChild = false;
            foreach (var child in element.Elements())
            {
                var childName = child.Name.LocalName;
                int dot = childName.IndexOf('.');
                if (dot > 0)
                {
                    foreach (var item in child.Elements())
                        this.Line(target + "." + childName.Substring(dot + 1) + ".Add(" + this.Build(item, false, out _) + ");");
                    continue;
                }

                switch (childName)
                {
                    case "Item":
                        this.Line(target + ".Items.Add(" + Quote(child.Value) + ");");
                        break;
                    case "Column":
                        this.Line(target + ".Columns.Add(new " + Ui + "Controls.DataGridColumn(" + Quote((string)child.Attribute("Label") ?? "") + ", " +
                            this.Convert(child, "Width", OrDefault(child, "Width", "0"), "int") + "));");
                        break;
                    case "Row":
                        this.Line(target + ".Rows.Add(new string[] { " +
                            string.Join(", ", ((string)child.Attribute("Cells") ?? "").Split(';').Select(Quote)) + " });");
                        break;
                    case "Point":
                        this.Line(target + ".Points.Add(new " + Ui + "Controls.ChartPoint(" + Quote((string)child.Attribute("Name") ?? "") + ", " +
                            this.Convert(child, "Value", OrDefault(child, "Value", "0"), "double") + "));");
                        break;
                    case "Run":
                        this.Line(target + ".TextRuns.Add(new " + Ui + "Controls.TextRun(" + Quote((string)child.Attribute("Text") ?? "") + ", " +
                            this.Convert(child, "Color", OrDefault(child, "Color", "Black"), "color") + "));");
                        break;
                    case "Break":
                        this.Line(target + ".TextRuns.Add(" + Ui + "Controls.TextRun.EndOfLine);");
                        break;
                    case "TabItem":
                    case "TreeNode":
                    case "MenuItem":
                        this.Line(target + ".Items.Add(" + this.Build(child, false, out _) + ");");
                        break;
                    default:
                        if (Panels.Contains(kindType))
                        {
                            this.Line(target + ".Children.Add(" + this.Build(child, false, out _) + ");");
                        }
                        else if (SingleChild.Contains(kindType) && !hasChild)
                        {
                            hasChild = true;
                            this.Line(target + ".Child = " + this.Build(child, false, out _) + ";");
                        }
                        else
                        {
                            throw this.Error(child, "<" + element.Name.LocalName + "> cannot hold <" + childName + ">" + (hasChild ? " (it holds one child)" : ""));
                        }

                        break;
                }
            }

            return target;
        }

        // The library type of an element (or the screen whose Class it names); returns the name its properties are known by.
        private string Resolve(XElement element, out string type)
        {
            var name = element.Name.LocalName == "TextBlock" ? "Text" : element.Name.LocalName;
            if (ElementTypes.TryGetValue(name, out type))
            {
                type = Ui + type + "." + name;
                return name;
            }

            if (this.screens == null)
                this.screens = LoadScreens(this.path);
            if (!this.screens.TryGetValue(name, out var screen))
                throw this.Error(element, "unknown element <" + name + "> (neither a control nor the Class of a screen in the project)");
            type = "global::" + screen[0];
            return screen[1];
        }

        private string Value(XObject at, string typedProperty, string property, string raw)
        {
            if (Enums.TryGetValue(property, out var values))
            {
                var names = values.Split(' ');
                var value = raw.Trim();
                if (Array.IndexOf(names, value, 1) < 1)
                    throw this.Error(at, property + "=\"" + raw + "\" is not one of " + string.Join(", ", names.Skip(1)));
                return Ui + names[0] + "." + value;
            }

            if (!Kinds.TryGetValue(typedProperty, out var kind) && !Kinds.TryGetValue(property, out kind))
                kind = property.EndsWith("Color", StringComparison.Ordinal) ? "color" : "text";
            return this.Convert(at, property, raw, kind);
        }

        private string Convert(XObject at, string property, string raw, string kind)
        {
            var value = raw.Trim();
            switch (kind)
            {
                case "int":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                        throw this.Error(at, property + "=\"" + raw + "\" is not a whole number");
                    return number.ToString(CultureInfo.InvariantCulture);
                case "double":
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
                        throw this.Error(at, property + "=\"" + raw + "\" is not a number");
                    return real.ToString("R", CultureInfo.InvariantCulture) + "d";
                case "bool":
                    if (!string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                        throw this.Error(at, property + "=\"" + raw + "\" is not true or false");
                    return value.ToLowerInvariant();
                case "color":
                    return Ui + "Media.Color.FromRgb(" + this.Rgb(at, property, value) + ")";
                case "brush":
                    if (value.StartsWith("linear:", StringComparison.OrdinalIgnoreCase))
                    {
                        var stops = value.Substring(7).Split(',');
                        if (stops.Length != 2)
                            throw this.Error(at, property + "=\"" + raw + "\" is not linear:From,To");
                        return "new " + Ui + "Media.LinearGradientBrush(" + this.Convert(at, property, stops[0], "color") + ", " + this.Convert(at, property, stops[1], "color") + ")";
                    }

                    if (value.StartsWith("image:", StringComparison.OrdinalIgnoreCase))
                        return "new " + Ui + "Media.ImageBrush(" + this.Convert(at, property, value.Substring(6), "image") + ")";
                    return "new " + Ui + "Media.SolidColorBrush(" + this.Convert(at, property, value, "color") + ")";
                case "font":
                    return Ui + "Media.Font.FromResource(" + this.assembly + ", " + Quote(value) + ")";
                case "image":
                    return Ui + "Media.BitmapImage.FromResource(" + this.assembly + ", " + Quote(value) + ")";
                case "char":
                    if (raw.Length != 1)
                        throw this.Error(at, property + "=\"" + raw + "\" is not a single character");
                    return "'\\u" + ((int)raw[0]).ToString("X4", CultureInfo.InvariantCulture) + "'";
                case "thickness":
                    var sides = value.Split(',');
                    if (sides.Length != 1 && sides.Length != 4)
                        throw this.Error(at, property + "=\"" + raw + "\" is not one length or four (left,top,right,bottom)");
                    return "new " + Ui + "Thickness(" + string.Join(", ", sides.Select(s => this.Convert(at, property, s, "int"))) + ")";
                case "length":
                    if (string.Equals(value, "Auto", StringComparison.OrdinalIgnoreCase))
                        return Ui + "GridLength.Auto";
                    if (value.StartsWith("Star:", StringComparison.OrdinalIgnoreCase))
                        return "new " + Ui + "GridLength(" + this.Convert(at, property, value.Substring(5), "int") + ", " + Ui + "GridUnitType.Star)";
                    return "new " + Ui + "GridLength(" + this.Convert(at, property, value, "int") + ", " + Ui + "GridUnitType.Pixel)";
                default:
                    return Quote(raw);
            }
        }

        // A colour written as #RRGGBB or by name, as its three channels.
        private string Rgb(XObject at, string property, string value)
        {
            if (value.StartsWith("#", StringComparison.Ordinal) && value.Length == 7
                && int.TryParse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return (rgb >> 16) + ", " + ((rgb >> 8) & 0xFF) + ", " + (rgb & 0xFF);

            var known = System.Drawing.Color.FromName(value);
            if (known.ToArgb() == 0) // not a colour name
                throw this.Error(at, property + "=\"" + value + "\" is not a colour (a name or #RRGGBB)");
            return known.R + ", " + known.G + ", " + known.B;
        }

        private void Line(string statement)
        {
            this.body.AppendLine("            " + statement);
        }

        private Exception Error(XObject at, string message)
        {
            var line = ((IXmlLineInfo)at).HasLineInfo() ? " (line " + ((IXmlLineInfo)at).LineNumber.ToString(CultureInfo.InvariantCulture) + ")" : "";
            return new InvalidDataException(message + line);
        }

        // An attribute's value, or the default a missing one takes when it is blank.
        private static string OrDefault(XElement element, string name, string fallback)
        {
            var value = ((string)element.Attribute(name))?.Trim();
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static string Quote(string text)
        {
            return "@\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static Dictionary<string, string> Table(params string[] pairs)
        {
            var table = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                foreach (var key in pairs[i + 1].Split(' '))
                    table[key] = pairs[i];
            }

            return table;
        }

        // The screens of the project (the folder up from the .tcui that holds a .csproj), by their full
        // and short Class name, as [full class, root element], the way the designer resolves user controls.
        private static Dictionary<string, string[]> LoadScreens(string tcuiPath)
        {
            var start = Path.GetDirectoryName(Path.GetFullPath(tcuiPath));
            var projectDir = start;
            while (projectDir != null && Directory.GetFiles(projectDir, "*.csproj").Length == 0)
                projectDir = Path.GetDirectoryName(projectDir);

            var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var file in Directory.EnumerateFiles(projectDir ?? start, "*.tcui", SearchOption.AllDirectories))
            {
                var top = file.Substring((projectDir ?? start).Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]; // the project's own bin/ and obj/
                if (top == "bin" || top == "obj")
                    continue;
                try
                {
                    var root = XDocument.Load(file).Root;
                    var className = ((string)root.Attribute("Class"))?.Trim();
                    if (string.IsNullOrEmpty(className))
                        continue;
                    var screen = new[] { className, root.Name.LocalName };
                    map[className] = screen;
                    var shortName = className.Substring(className.LastIndexOf('.') + 1);
                    if (!map.ContainsKey(shortName))
                        map[shortName] = screen;
                }
                catch (XmlException)
                {
                    continue; // a screen that does not parse fails when it is generated itself
                }
            }

            return map;
        }
    }
}
