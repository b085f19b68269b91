/*
 * Provides the property-panel editors for a widget's rows, tabs and nested items, the appliers
 * that write typed property values into the widget's XML, and the lookups that find fonts, images
 * and referenced user controls in the project on disk. Every edit changes the in-memory XML in
 * place and then calls PersistActiveTcui, which saves through an open editor document or straight
 * to disk and refreshes the preview. Edits that add or remove elements also call
 * BuildPropertyPanel to redraw the panel. The lookups find the project folder by walking up to a
 * .csproj, then scan either resx ResXFileRef entries or .tcui Class attributes and return caching
 * closures. The device-font fields and _referencedTcuiWrites hold state across calls;
 * ReferencedTcuiChanged reads the write times that the user-control lookup records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    public sealed partial class TcuiPreviewHostControl : UserControl
    {
        /// <summary>
        /// Shows one text box and one remove button for each direct Row child, then an add button;
        /// Column and other children are skipped. Text edits update the row's Cells attribute in
        /// place without a redraw. Adding or removing a row changes the tree, so the whole panel is
        /// rebuilt from node.
        /// </summary>
        private void AddDataGridRowsEditor(XElement node)
        {
            _propPanel.Children.Add(NewSectionHeader("Rows"));
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName != "Row")
                {
                    continue;
                }
                // Each lambda below captures this per-iteration copy, so every text box and remove
                // button acts on its own Row.
                var captured = child;
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var cellsBox = new TextBox
                {
                    Text = captured.Attribute("Cells")?.Value ?? string.Empty,
                    ToolTip = "Cell values, one per column, separated by ;",
                    Background = _inputBgBrush, Foreground = _fgBrush, BorderBrush = _inputBorderBrush,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                // Committing on focus loss keeps a value the user typed and then tabbed away from,
                // with no panel rebuild.
                cellsBox.LostKeyboardFocus += (s, e) =>
                {
                    captured.SetAttributeValue("Cells", cellsBox.Text);
                    PersistActiveTcui();
                };
                cellsBox.KeyDown += (s, e) =>
                {
                    // Return commits the same way, and marking the event handled stops it from
                    // reaching further handlers.
                    if (e.Key == Key.Return)
                    {
                        captured.SetAttributeValue("Cells", cellsBox.Text);
                        PersistActiveTcui();
                        e.Handled = true;
                    }
                };
                Grid.SetColumn(cellsBox, 0);
                grid.Children.Add(cellsBox);
                var removeBtn = new Button
                {
                    Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0),
                    Foreground = _fgBrush,
                };
                removeBtn.Click += (s, e) =>
                {
                    // The rebuild after removal is needed because this grid would otherwise still
                    // show an element that has been detached from node.
                    captured.Remove();
                    PersistActiveTcui();
                    BuildPropertyPanel(node);
                };
                Grid.SetColumn(removeBtn, 1);
                grid.Children.Add(removeBtn);
                _propPanel.Children.Add(grid);
            }
            var addBtn = new Button
            {
                Content = "+ Add row", HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 6), Padding = new Thickness(8, 2, 8, 2),
                Foreground = _fgBrush,
            };
            addBtn.Click += (s, e) =>
            {
                // New row carries one cell per existing Column, or one empty cell.
                int cols = node.Elements().Count(c => c.Name.LocalName == "Column");
                string cells = cols > 1 ? new string(';', cols - 1) : string.Empty;
                node.Add(new XElement("Row", new XAttribute("Cells", cells)));
                PersistActiveTcui();
                BuildPropertyPanel(node);
            };
            _propPanel.Children.Add(addBtn);
            _propPanel.Children.Add(NewCaption(
                "No columns/rows here = they are populated in your code instead."));
        }

        /// <summary>
        /// Uses the same layout as the rows editor, but over TabItem children and their Header
        /// attribute; adding or removing a tab redraws the panel from node.
        /// </summary>
        private void AddTabsEditor(XElement node)
        {
            _propPanel.Children.Add(NewSectionHeader("Tabs"));
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName != "TabItem")
                {
                    continue;
                }
                var captured = child;
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var header = new TextBox
                {
                    Text = captured.Attribute("Header")?.Value ?? string.Empty,
                    Background = _inputBgBrush, Foreground = _fgBrush, BorderBrush = _inputBorderBrush,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                header.LostKeyboardFocus += (s, e) =>
                {
                    captured.SetAttributeValue("Header", header.Text);
                    PersistActiveTcui();
                };
                header.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Return)
                    {
                        captured.SetAttributeValue("Header", header.Text);
                        PersistActiveTcui();
                        e.Handled = true;
                    }
                };
                Grid.SetColumn(header, 0);
                grid.Children.Add(header);
                var removeBtn = new Button
                {
                    Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0),
                    Foreground = _fgBrush,
                };
                removeBtn.Click += (s, e) =>
                {
                    captured.Remove();
                    PersistActiveTcui();
                    BuildPropertyPanel(node);
                };
                Grid.SetColumn(removeBtn, 1);
                grid.Children.Add(removeBtn);
                _propPanel.Children.Add(grid);
            }
            var addBtn = new Button
            {
                Content = "+ Add tab", HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 6), Padding = new Thickness(8, 2, 8, 2),
                Foreground = _fgBrush,
            };
            addBtn.Click += (s, e) =>
            {
                // A new tab starts with one Text child, so it shows visible content in the preview
                // at once.
                var tab = new XElement("TabItem", new XAttribute("Header", "New tab"));
                tab.Add(new XElement("Text", new XAttribute("TextContent", "Content")));
                node.Add(tab);
                PersistActiveTcui();
                BuildPropertyPanel(node);
            };
            _propPanel.Children.Add(addBtn);
        }

        /// <summary>
        /// The structured editor for hierarchical widgets: the tree of Header rows is
        /// edited here instead of by raw XML. maxDepth caps how deep rows can be nested.
        /// </summary>
        private void AddNodesEditor(XElement node, string headerLabel, string elementName, int maxDepth)
        {
            _propPanel.Children.Add(NewSectionHeader(headerLabel));
            // The recursion starts at depth 0, with the widget as both root and parent, so every
            // nested button rebuilds from this widget.
            AddNodeRows(node, node, elementName, 0, maxDepth);
            var addBtn = new Button
            {
                Content = "+ Add", HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 6), Padding = new Thickness(8, 2, 8, 2),
                Foreground = _fgBrush,
            };
            addBtn.Click += (s, e) =>
            {
                // This button always appends at the top level, directly under the widget.
                node.Add(new XElement(elementName, new XAttribute("Header", "New")));
                PersistActiveTcui();
                BuildPropertyPanel(node);
            };
            _propPanel.Children.Add(addBtn);
        }

        /// <summary>
        /// Walks the tree depth-first: each matching child gets a row and its own children are
        /// listed right after it, so the panel follows document order with parents above their
        /// descendants. rootNode is passed through unchanged, so a button at any depth redraws the
        /// whole editor.
        /// </summary>
        private void AddNodeRows(XElement rootNode, XElement parent, string elementName, int depth, int maxDepth)
        {
            // With maxDepth 3, depths 0 and 1 give true and depth 2 gives false. So three levels
            // are shown, depth-2 rows have no "+", and anything nested deeper is not listed. With
            // maxDepth 1 the list is flat.
            bool canNest = (depth + 1) < maxDepth;
            foreach (var child in parent.Elements())
            {
                if (child.Name.LocalName != elementName)
                {
                    continue;
                }
                var captured = child;
                // A grid row: [ indented Header textbox | + | ✕ ].
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The middle column has a fixed width, so remove buttons line up whether or not a
                // row has a "+".
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The indent is depth times 14 px, so a depth-2 row starts 28 px in while its
                // buttons stay in the same columns.
                var headerBox = new TextBox
                {
                    Text = captured.Attribute("Header")?.Value ?? string.Empty,
                    Background = _inputBgBrush, Foreground = _fgBrush, BorderBrush = _inputBorderBrush,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(depth * 14, 0, 0, 0)   // visual nesting depth
                };
                headerBox.LostKeyboardFocus += (s, e) =>
                {
                    captured.SetAttributeValue("Header", headerBox.Text);
                    PersistActiveTcui();
                };
                headerBox.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Return)
                    {
                        captured.SetAttributeValue("Header", headerBox.Text);
                        PersistActiveTcui();
                        e.Handled = true;
                    }
                };
                Grid.SetColumn(headerBox, 0);
                grid.Children.Add(headerBox);
                if (canNest)
                {
                    var addBtn = new Button
                    {
                        Content = "+", Width = 22, Margin = new Thickness(4, 0, 0, 0),
                        Foreground = _fgBrush, ToolTip = "Add a sub-item under this one"
                    };
                    addBtn.Click += (s, e) =>
                    {
                        // The sub-item goes inside this element, one level deeper, and shows up
                        // after the rebuild.
                        captured.Add(new XElement(elementName, new XAttribute("Header", "New")));
                        PersistActiveTcui();
                        BuildPropertyPanel(rootNode);
                    };
                    Grid.SetColumn(addBtn, 1);
                    grid.Children.Add(addBtn);
                }
                var removeBtn = new Button
                {
                    Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0),
                    Foreground = _fgBrush,
                };
                removeBtn.Click += (s, e) =>
                {
                    // Removing the element also removes every sub-item nested inside it.
                    captured.Remove();
                    PersistActiveTcui();
                    BuildPropertyPanel(rootNode);
                };
                Grid.SetColumn(removeBtn, 2);
                grid.Children.Add(removeBtn);
                _propPanel.Children.Add(grid);
                if (canNest)
                {
                    // The recursion enters this element one level deeper and lists its children
                    // directly below its row.
                    AddNodeRows(rootNode, child, elementName, depth + 1, maxDepth);
                }
            }
        }

        /// <summary>
        /// Puts a "(default)" choice ahead of the allowed values, so {"Left","Right"} becomes
        /// {"(default)","Left","Right"}. An absent or empty attribute selects "(default)", and
        /// picking it writes an empty string through ApplyPropString.
        /// </summary>
        private void AddEnumRow(XElement node, string propName, string[] values)
        {
            var all = new string[values.Length + 1];
            all[0] = "(default)";
            Array.Copy(values, 0, all, 1, values.Length);
            string current = TcuiModel.Attr(node, propName);
            AddComboRow(propName, all, string.IsNullOrEmpty(current) ? "(default)" : current,
                v => ApplyPropString(node, propName, string.Equals(v, "(default)", StringComparison.Ordinal) ? "" : v));
        }

        private void AddBoolRow(string label, bool? current, Action<bool?> apply)
        {
            _propPanel.Children.Add(NewCaption(label));
            var cb = new CheckBox
            {
                IsThreeState = true,
                Margin = new Thickness(0, 0, 0, 8),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = current,
            };
            // The handlers are attached after the initializer sets IsChecked, so the starting
            // value doesn't trigger apply. Later changes map Checked to true, Unchecked to false
            // and Indeterminate to null.
            cb.Checked += (s, e) => apply(true);
            cb.Unchecked += (s, e) => apply(false);
            cb.Indeterminate += (s, e) => apply(null);
            _propPanel.Children.Add(cb);
        }

        private void ApplyName(XElement node, string v)
        {
            // Null becomes an empty string and surrounding whitespace is trimmed before the name
            // is stored.
            TcuiModel.SetName(node, (v ?? "").Trim());
            PersistActiveTcui();
        }

        /// <summary>
        /// Blank input removes the attribute; any parseable int, negatives included, is stored.
        /// Other text returns before saving, so the model and file keep their old value; "-2" is
        /// stored here but ignored by ApplyPropInt.
        /// </summary>
        private void ApplyAttachedInt(XElement node, string key, string v)
        {
            if (string.IsNullOrWhiteSpace(v))
            {
                TcuiModel.RemoveAttr(node, key);
            }
            else if (TryParseInt(v, out int n))
            {
                TcuiModel.SetAttrInt(node, key, n);
            }
            else
            {
                return;
            }
            PersistActiveTcui();
        }

        /// <summary>
        /// Has the same three outcomes as ApplyAttachedInt but accepts only zero or more, so "-1"
        /// and "abc" change nothing and save nothing.
        /// </summary>
        private void ApplyPropInt(XElement node, string key, string v)
        {
            if (string.IsNullOrWhiteSpace(v))
            {
                TcuiModel.RemoveAttr(node, key);
            }
            else if (TryParseNonNegInt(v, out int n))
            {
                TcuiModel.SetAttrInt(node, key, n);
            }
            else
            {
                return;
            }
            PersistActiveTcui();
        }

        private void ApplyPropString(XElement node, string key, string v)
        {
            TcuiModel.SetAttr(node, key, v);
            PersistActiveTcui();
        }

        /// <summary>
        /// Float style allows a sign, a decimal point and an exponent, but no thousands separator.
        /// So "2.50" is stored as "2.5" and "1e3" as "1000", while "1,5" is rejected with no save.
        /// Parsing and writing with the invariant culture keeps the stored text the same on every
        /// machine.
        /// </summary>
        private void ApplyPropDouble(XElement node, string key, string v)
        {
            if (string.IsNullOrWhiteSpace(v))
            {
                TcuiModel.RemoveAttr(node, key);
            }
            else if (double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                TcuiModel.SetAttr(node, key, d.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                return;
            }
            PersistActiveTcui();
        }

        /// <summary>
        /// Null comes from the indeterminate checkbox and removes the attribute. Unlike the numeric
        /// appliers, every call here saves.
        /// </summary>
        private void ApplyPropBool(XElement node, string key, bool? v)
        {
            if (!v.HasValue)
            {
                TcuiModel.RemoveAttr(node, key);
            }
            else
            {
                TcuiModel.SetAttrBool(node, key, v.Value);
            }
            PersistActiveTcui();
        }

        /// <summary>The single child of a Button that carries its label. With
        /// <paramref name="create"/>, a missing child is added as an empty Text; null means
        /// the existing child isn't a Text (left for the raw XML editor).</summary>
        private static XElement GetButtonTextChild(XElement node, bool create)
        {
            // Only the first child element counts; any later children are ignored.
            var t = TcuiModel.FirstChildElement(node);
            if (t == null)
            {
                if (!create)
                {
                    return null;
                }
                t = new XElement("Text");
                node.Add(t);
                return t;
            }
            // A first child of another type gives null, so callers leave it to hand editing.
            return string.Equals(TcuiModel.TypeOf(t), "Text", StringComparison.Ordinal) ? t : null;
        }

        private void ApplyButtonLabel(XElement node, string text)
        {
            // With create set, a button with no child gets an empty Text before the label is
            // written. A non-Text first child makes the call do nothing and save nothing.
            var t = GetButtonTextChild(node, create: true);
            if (t == null)
            {
                return;
            }
            TcuiModel.SetAttr(t, "TextContent", text);
            PersistActiveTcui();
        }

        private static string GetButtonFont(XElement node)
        {
            // Looks up without create, so reading never adds a child; a null result becomes an
            // empty string.
            return TcuiModel.Attr(GetButtonTextChild(node, create: false), "Font") ?? "";
        }

        private void ApplyButtonFont(XElement node, string fontName)
        {
            var t = GetButtonTextChild(node, create: true);
            if (t == null)
            {
                return;
            }
            // Null becomes an empty string and whitespace is trimmed before the value is stored on
            // the Text child.
            TcuiModel.SetAttr(t, "Font", (fontName ?? "").Trim());
            PersistActiveTcui();
        }

        private static string GetButtonTextColor(XElement node)
        {
            return TcuiModel.Attr(GetButtonTextChild(node, create: false), "Foreground") ?? "";
        }

        private void ApplyButtonTextColor(XElement node, string color)
        {
            var t = GetButtonTextChild(node, create: true);
            if (t == null)
            {
                return;
            }
            // Trimmed the same way as the font name and stored as Foreground on the Text child,
            // not on the button itself.
            TcuiModel.SetAttr(t, "Foreground", (color ?? "").Trim());
            PersistActiveTcui();
        }

        /// <summary>
        /// Returns the label to show and whether the box may be edited. No child gives an empty
        /// editable label, which ApplyButtonLabel will fill by creating a Text. A Text child gives
        /// its TextContent. Any other type gives a placeholder marked not editable.
        /// </summary>
        private static (string label, bool editable) GetButtonLabel(XElement node)
        {
            var t = TcuiModel.FirstChildElement(node);
            if (t == null)
            {
                return ("", true);
            }
            if (!string.Equals(TcuiModel.TypeOf(t), "Text", StringComparison.Ordinal))
            {
                return ("(non-Text child — edit in .tcui)", false);
            }
            return (TcuiModel.Attr(t, "TextContent") ?? "", true);
        }

        private static bool TryParseNonNegInt(string s, out int value)
        {
            // Integer style allows surrounding whitespace and a sign, and out-of-range values fail
            // the parse. The range check then rejects negatives, so " 7 " passes and "-7" fails.
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value >= 0;
        }

        private static bool TryParseInt(string s, out int value)
        {
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Finds the fixed droid_reg12.tinyfnt near the .tcui's project and caches it in fields
        /// shared across calls. The cached font is reused only when the path (ignoring case) and
        /// the last-write time both match, so replacing the file triggers a reload. A missing file
        /// clears the cache; an empty path returns null without touching it.
        /// </summary>
        private TcuiTinyFont ResolveDeviceFont(string tcuiPath)
        {
            try
            {
                if (string.IsNullOrEmpty(tcuiPath))
                {
                    return null;
                }
                string fontPath = FindFontFile(Path.GetDirectoryName(tcuiPath), "droid_reg12.tinyfnt");
                if (fontPath == null)
                {
                    _deviceFont = null;
                    _deviceFontPath = null;
                    return null;
                }
                DateTime writeUtc = File.GetLastWriteTimeUtc(fontPath);
                if (_deviceFont != null && string.Equals(fontPath, _deviceFontPath, StringComparison.OrdinalIgnoreCase)
                    && writeUtc == _deviceFontWriteUtc)
                {
                    return _deviceFont;
                }
                // A null load result is stored too, but the reuse check requires a non-null font,
                // so a failed load is retried on the next call.
                _deviceFont = TcuiTinyFont.TryLoadFile(fontPath);
                _deviceFontPath = fontPath;
                _deviceFontWriteUtc = writeUtc;
                return _deviceFont;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Find a font-atlas file from the project: first <c>Resources/&lt;fileName&gt;</c>,
        /// then anywhere under the project directory (so a vendored/packaged copy works too).
        /// </summary>
        private static string FindFontFile(string projectDir, string fileName)
        {
            if (string.IsNullOrEmpty(projectDir))
            {
                return null;
            }
            // Widening to the folder that holds a .csproj lets a .tcui in a subfolder still find
            // fonts kept at project level.
            projectDir = FindProjectRoot(projectDir);
            // The two fixed spots are checked before any recursive search, so a copy in Resources
            // wins over copies elsewhere.
            foreach (var cand in new[] { Path.Combine(projectDir, "Resources", fileName), Path.Combine(projectDir, fileName) })
            {
                if (File.Exists(cand))
                {
                    return cand;
                }
            }
            try
            {
                // Returns the first match in enumeration order whose path has no bin or obj
                // folder, which skips build output. An error while enumerating ends the search
                // with null.
                foreach (var match in Directory.EnumerateFiles(projectDir, fileName, SearchOption.AllDirectories))
                {
                    if (match.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase) < 0
                        && match.IndexOf("\\obj\\", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return match;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns a lookup from a control type name to the root element of the .tcui that declares
        /// that Class. The class map is built on the first non-empty lookup and then kept in the
        /// closure, so .tcui files added later are seen only by a newly built resolver.
        /// </summary>
        private Func<string, XElement> BuildUserControlResolver(string tcuiPath)
        {
            Dictionary<string, string> map = null;
            return typeName =>
            {
                if (string.IsNullOrEmpty(typeName))
                {
                    return null;
                }
                if (map == null)
                {
                    map = LoadTcuiClassMap(tcuiPath);
                }
                if (!map.TryGetValue(typeName, out string tcuiFile))
                {
                    // Falls back to the part after the last dot, so "App.Controls.Gauge" tries
                    // "Gauge" when the full name isn't mapped.
                    int dot = typeName.LastIndexOf('.');
                    string shortName = dot >= 0 ? typeName.Substring(dot + 1) : typeName;
                    if (!map.TryGetValue(shortName, out tcuiFile))
                    {
                        return null;
                    }
                }
                if (string.IsNullOrEmpty(tcuiFile) || !File.Exists(tcuiFile))
                {
                    return null;
                }
                try
                {
                    // The file is reloaded from disk on every resolve rather than cached, so edits
                    // to it appear the next time the preview resolves it.
                    var referenced = XDocument.Load(tcuiFile).Root;
                    // Remember which referenced .tcui files were resolved so a live edit
                    // can be detected even when the host .tcui has not changed.
                    try
                    {
                        _referencedTcuiWrites[tcuiFile] = File.GetLastWriteTimeUtc(tcuiFile);
                    }
                    catch
                    {
                    }
                    return referenced;
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// Returns true as soon as any recorded file's current write time differs from the stored
        /// one, or reading it throws. Returns false when nothing is recorded. The stored times are
        /// not updated here.
        /// </summary>
        private bool ReferencedTcuiChanged()
        {
            if (_referencedTcuiWrites.Count == 0)
            {
                return false;
            }
            foreach (var kv in _referencedTcuiWrites)
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(kv.Key) != kv.Value)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Map of UserControl <c>Class</c> names (full and short) to their .tcui paths,
        /// built by scanning the project (outside bin/obj) for .tcui roots.
        /// </summary>
        private static Dictionary<string, string> LoadTcuiClassMap(string tcuiPath)
        {
            // The ordinal comparer makes class-name lookups case-sensitive.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (string.IsNullOrEmpty(tcuiPath))
                {
                    return map;
                }
                string projectDir = FindProjectRoot(Path.GetDirectoryName(tcuiPath));
                if (string.IsNullOrEmpty(projectDir) || !Directory.Exists(projectDir))
                {
                    return map;
                }
                foreach (var file in Directory.EnumerateFiles(projectDir, "*.tcui", SearchOption.AllDirectories))
                {
                    // Copies under bin or obj are skipped, so a class isn't mapped to a
                    // build-output file.
                    if (file.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase) >= 0
                        || file.IndexOf("\\obj\\", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    try
                    {
                        string className = (string)XDocument.Load(file).Root?.Attribute("Class");
                        if (string.IsNullOrEmpty(className))
                        {
                            continue;
                        }
                        // Full names are always assigned, so a later file with the same Class
                        // replaces an earlier one, and a dotless Class can overwrite a short name.
                        // Short names only fill free keys: with A.Gauge found before B.Gauge,
                        // "Gauge" maps to A's file.
                        map[className] = file;
                        int dot = className.LastIndexOf('.');
                        if (dot >= 0)
                        {
                            string shortName = className.Substring(dot + 1);
                            if (!map.ContainsKey(shortName))
                            {
                                map[shortName] = file;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return map;
        }

        /// <summary>
        /// The resx map is read once, when the resolver is built. Each lookup then decodes a fresh
        /// frozen bitmap, or returns null for an unknown name, a missing file or a decode error.
        /// Freezing makes the bitmap immutable and usable from any thread.
        /// </summary>
        private Func<string, ImageSource> BuildImageResolver(string tcuiPath)
        {
            var imageMap = LoadResxImageMap(tcuiPath);
            return name =>
            {
                if (string.IsNullOrEmpty(name) || !imageMap.TryGetValue(name, out string file) || !File.Exists(file))
                {
                    return null;
                }
                try
                {
                    // CacheOption.OnLoad + IgnoreImageCache: the file is read fully at EndInit()
                    // and not held open, and the WPF image cache does not return a stale copy.
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(file, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// The image and font maps differ only in the extension set passed to the shared loader.
        /// </summary>
        private static Dictionary<string, string> LoadResxImageMap(string tcuiPath)
        {
            return LoadResxResourceMap(tcuiPath, s_imageExts);
        }

        private static Dictionary<string, string> LoadResxFontMap(string tcuiPath)
        {
            return LoadResxResourceMap(tcuiPath, s_fontExts);
        }

        /// <summary>
        /// Shared resolver for project-resx-declared resources whose <c>ResXFileRef</c> path
        /// matches one of the supplied extensions, returning the absolute file paths keyed by
        /// resource name. Uses the project's <c>Properties/Resources.resx</c> or
        /// <c>Resources.resx</c>, else the first <c>*.resx</c> found under the project.
        /// </summary>
        private static Dictionary<string, string> LoadResxResourceMap(string tcuiPath, HashSet<string> exts)
        {
            // Resource names match regardless of case.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (string.IsNullOrEmpty(tcuiPath))
                {
                    return map;
                }
                string resx = FindResourcesResx(Path.GetDirectoryName(tcuiPath));
                if (resx == null)
                {
                    return map;
                }
                string resxDir = Path.GetDirectoryName(resx);
                foreach (var data in XDocument.Load(resx).Root.Elements("data"))
                {
                    string name = (string)data.Attribute("name");
                    string type = (string)data.Attribute("type");
                    // Only file references are kept; embedded data and entries missing a name or
                    // type are skipped.
                    if (string.IsNullOrEmpty(name) || type == null || type.IndexOf("ResXFileRef", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    string value = data.Element("value")?.Value;
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    // A ResXFileRef value is a path followed by ;-separated type info.
                    // "..\Images\logo.png;System.Drawing.Bitmap, System.Drawing" gives
                    // "..\Images\logo.png", which is kept only if ".png" is in exts.
                    string rel = value.Split(';')[0].Trim();
                    if (!exts.Contains(Path.GetExtension(rel).ToLowerInvariant()))
                    {
                        continue;
                    }
                    try
                    {
                        // Relative paths resolve against the resx file's own folder. A later entry
                        // with the same name replaces an earlier one, and a path that can't be
                        // resolved is skipped.
                        map[name] = Path.GetFullPath(Path.Combine(resxDir, rel));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return map;
        }

        /// <summary>
        /// Build the font resolver for the preview: a project resx <c>ResXFileRef</c> pointing
        /// at a font file is loaded directly. Cached per resource name so a property edit
        /// doesn't re-parse the atlas.
        /// </summary>
        private Func<string, TcuiTinyFont> BuildFontResolver(string tcuiPath)
        {
            var fontMap = LoadResxFontMap(tcuiPath);
            var cache = new Dictionary<string, TcuiTinyFont>(StringComparer.OrdinalIgnoreCase);
            return name =>
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                if (cache.TryGetValue(name, out var cached))
                {
                    return cached;
                }
                TcuiTinyFont font = null;
                if (fontMap.TryGetValue(name, out string path) && File.Exists(path))
                {
                    font = TcuiTinyFont.TryLoadFile(path);
                }
                // Null results are cached too, so a name that failed stays null for this
                // resolver's lifetime, even if its file appears later.
                cache[name] = font;
                return font;
            };
        }

        // Resource names of the project's resx font files, sorted.
        private string[] GetFontResourceNames(string tcuiPath)
        {
            // Sorting ignores case, matching the key comparison the map uses.
            var names = new List<string>(LoadResxFontMap(tcuiPath).Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        /// <summary>
        /// Walks up from startDir at most 24 levels and returns the first folder that contains a
        /// *.csproj. The walk stops at the filesystem root or when listing a folder throws. If no
        /// project is found, the caller gets its own start folder back.
        /// </summary>
        private static string FindProjectRoot(string startDir)
        {
            string dir = startDir;
            for (int i = 0; i < 24 && !string.IsNullOrEmpty(dir); i++)
            {
                try
                {
                    if (Directory.GetFiles(dir, "*.csproj").Length > 0)
                    {
                        return dir;
                    }
                }
                catch
                {
                    break;
                }
                string parent = Path.GetDirectoryName(dir);
                if (string.Equals(parent, dir, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                dir = parent;
            }
            return startDir;
        }

        private static string FindResourcesResx(string projectDir)
        {
            if (string.IsNullOrEmpty(projectDir))
            {
                return null;
            }
            // Properties/Resources.resx is preferred over a Resources.resx in the project root.
            // After those, the first *.resx outside bin and obj in enumeration order is used,
            // which can be any of several.
            projectDir = FindProjectRoot(projectDir);
            foreach (var candidate in new[]
            {
                Path.Combine(projectDir, "Properties", "Resources.resx"),
                Path.Combine(projectDir, "Resources.resx")
            })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            try
            {
                foreach (var resx in Directory.EnumerateFiles(projectDir, "*.resx", SearchOption.AllDirectories))
                {
                    if (resx.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase) < 0
                        && resx.IndexOf("\\obj\\", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return resx;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Runs after every model edit and must be on the UI thread, because it uses the DTE
        /// automation object and WPF status controls. It returns without writing when no document
        /// or edit path is active, or when DTE can't be obtained.
        /// </summary>
        private void PersistActiveTcui()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PersistActiveTcui));
            if (_activeTcuiDocument == null || string.IsNullOrEmpty(_activeTcuiPathForEdit))
            {
                return;
            }
            // The text is serialized once, so both save paths write the same content.
            var text = _activeTcuiDocument.ToString();
            var dte = _serviceProvider.GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            if (dte == null)
            {
                return;
            }
            string path = _activeTcuiPathForEdit;
            // When the .tcui is open in an editor, its buffer is replaced and saved through the
            // IDE, so the open editor stays in step; paths are compared ignoring case.
            foreach (EnvDTE.Document doc in dte.Documents)
            {
                if (string.Equals(doc.FullName, path, StringComparison.OrdinalIgnoreCase))
                {
                    ReplaceDocumentText(doc, text);
                    doc.Save("");
                    _status.Foreground = _okBrush;
                    _status.Text = "Saved: " + Path.GetFileName(path) + " (preview updated — rebuild to refresh *.tcui.g.cs).";
                    // The preview is rebuilt from the in-memory model, not by rereading the saved
                    // file.
                    ApplyPreviewFromDocument(path, _activeTcuiDocument);
                    return;
                }
            }
            try
            {
                // The file's current content, or an empty string if it doesn't exist yet, is kept
                // for undo before the overwrite. The new text is written as UTF-8 without a
                // byte-order mark.
                CaptureUndoSnapshot(File.Exists(path) ? File.ReadAllText(path) : string.Empty);
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // On failure the error message is shown in the status line and the preview is left
                // as it was.
                _status.Foreground = _errBrush;
                _status.Text = "Could not save: " + ex.Message;
                return;
            }
            _status.Foreground = _okBrush;
            _status.Text = "Wrote: " + Path.GetFileName(path) + " (disk; preview updated — open the .tcui file to sync the editor). Rebuild the app to refresh *.tcui.g.cs.";
            ApplyPreviewFromDocument(path, _activeTcuiDocument);
        }
    }
}
