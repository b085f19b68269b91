/*
 * Holds the toolbox palette as fixed lists of entries, each pairing a display name, a description
 * and an insert flag with a factory that builds starter .tcui markup as an XElement tree.
 * CommonWpf and Custom are joined into Insertable when the class is first used; LibraryOnly
 * entries have no factory and are left out of Insertable. TryGetInsertable looks up a display name
 * in Insertable and says whether that entry can produce markup. Static property initializers run
 * in the order they are written, so Insertable must stay below CommonWpf and Custom, or
 * BuildInsertable would read null lists and AddRange would throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    /// <summary>
    /// Every member is static and read-only after type initialization, so the lists are shared by
    /// all callers and are not rebuilt per lookup.
    /// </summary>
    internal static class TcuiToolboxCatalog
    {
        /// <summary>
        /// Format name under which a toolbox item is carried in drag-and-drop data; the side that
        /// starts a drag and the side that reads it must use the same string for the data to be
        /// recognised.
        /// </summary>
        public const string DragDataFormat = "MideVioronics.TinyCLR.TcuiToolboxType";

        /// <summary>
        /// Each factory is a lambda that builds a new XElement tree on every call, so two
        /// insertions never share nodes. The display name is the lookup key, and it does not always
        /// match the element produced: Separator yields a Rectangle and PasswordBox yields a
        /// TextBox. The default Name values, such as Grid1, are fixed literals, so the factory on
        /// its own does not make names unique.
        /// </summary>
        public static IReadOnlyList<ToolboxListEntry> CommonWpf { get; } = new List<ToolboxListEntry>
        {
            new ToolboxListEntry(
                "Grid",
                "Panel with row/column layout.",
                true,
                () =>
                {
                    // Sizes are written as attribute strings, not numbers. The single row and
                    // single column both use the "Star:1" form, so the new grid is one cell that
                    // fills its whole area.
                    var r = new XElement("Grid", new XAttribute("Name", "Grid1"), new XAttribute("Width", "120"), new XAttribute("Height", "80"));
                    // Row and column definitions go in property-element children
                    // (Grid.RowDefinitions and Grid.ColumnDefinitions) rather than in attributes,
                    // so each definition can carry its own Height or Width.
                    r.Add(new XElement("Grid.RowDefinitions", new XElement("RowDefinition", new XAttribute("Height", "Star:1"))));
                    r.Add(new XElement("Grid.ColumnDefinitions", new XElement("ColumnDefinition", new XAttribute("Width", "Star:1"))));
                    return r;
                }),
            new ToolboxListEntry(
                "Canvas",
                "Free placement by X/Y (WinForms-style). Drop controls anywhere.",
                true,
                () => new XElement("Canvas", new XAttribute("Name", "Canvas1"), new XAttribute("Width", "160"), new XAttribute("Height", "100"))),
            new ToolboxListEntry(
                "StackPanel",
                "Horizontal or vertical stack.",
                true,
                () => new XElement("StackPanel", new XAttribute("Name", "StackPanel1"), new XAttribute("Orientation", "Vertical"), new XAttribute("Width", "120"), new XAttribute("Height", "100"))),
            new ToolboxListEntry(
                "DockPanel",
                "Docks children to edges (set DockPanel.Dock = Top/Bottom/Left/Right); the last child fills the rest.",
                true,
                () =>
                {
                    // With LastChildFill set to true, the order of the children is significant:
                    // the docked Top border is added first, and the undocked White border is added
                    // last so that it takes the remaining space.
                    var r = new XElement("DockPanel", new XAttribute("Name", "DockPanel1"), new XAttribute("Width", "200"), new XAttribute("Height", "120"), new XAttribute("LastChildFill", "true"));
                    // The dock side is written as the attached attribute "DockPanel.Dock" on the
                    // child element, not on the panel itself.
                    var top = new XElement("Border", new XAttribute("DockPanel.Dock", "Top"), new XAttribute("Height", "24"), new XAttribute("Background", "CornflowerBlue"));
                    top.Add(new XElement("Text", new XAttribute("TextContent", "Top")));
                    r.Add(top);
                    // This border has no DockPanel.Dock attribute. It fills the rest of the panel
                    // only because it is the last child; adding it before the Top border would
                    // change the layout.
                    var fill = new XElement("Border", new XAttribute("Background", "White"));
                    fill.Add(new XElement("Text", new XAttribute("TextContent", "Fill")));
                    r.Add(fill);
                    return r;
                }),
            new ToolboxListEntry(
                "Button",
                "ContentControl; optional Text child.",
                true,
                () =>
                {
                    // TabIndex 0 and IsTabStop true are set so the new button takes part in
                    // keyboard focus order. Its caption comes from the Text child added below, not
                    // from an attribute.
                    var r = new XElement("Button", new XAttribute("Name", "Button1"), new XAttribute("Width", "80"), new XAttribute("Height", "30"),
                        new XAttribute("TabIndex", "0"), new XAttribute("IsTabStop", "true"));
                    // The button's visible label is a nested Text element whose TextContent
                    // attribute holds the words.
                    r.Add(new XElement("Text", new XAttribute("TextContent", "Button")));
                    return r;
                }),
            new ToolboxListEntry(
                "Text",
                "TextBlock-style label.",
                true,
                () => new XElement("Text", new XAttribute("Name", "Text1"), new XAttribute("TextContent", "Text"))),
            new ToolboxListEntry(
                "TextBox",
                "Single-line text entry.",
                true,
                () => new XElement("TextBox", new XAttribute("Name", "TextBox1"), new XAttribute("Width", "120"), new XAttribute("Height", "28"))),
            new ToolboxListEntry(
                "Border",
                "Decorated border around one child.",
                true,
                () =>
                {
                    // A Border wraps a single child, so the sample gets exactly one Text element
                    // to show what it contains.
                    var r = new XElement("Border", new XAttribute("Name", "Border1"), new XAttribute("Width", "100"), new XAttribute("Height", "60"));
                    r.Add(new XElement("Text", new XAttribute("TextContent", "Border")));
                    return r;
                }),
            new ToolboxListEntry(
                "Image",
                "Bitmap from a project image resource (set Source to a resource name).",
                true,
                () => new XElement("Image", new XAttribute("Name", "Image1"), new XAttribute("Width", "64"), new XAttribute("Height", "64"))),
            new ToolboxListEntry(
                "CheckBox",
                "Two-state check box (IsChecked; Click/Checked/Unchecked).",
                true,
                () => new XElement("CheckBox", new XAttribute("Name", "CheckBox1"), new XAttribute("Width", "24"), new XAttribute("Height", "24"))),
            new ToolboxListEntry(
                "RadioButton",
                "Mutually-exclusive option (set GroupName to link buttons).",
                true,
                () => new XElement("RadioButton", new XAttribute("Name", "RadioButton1"), new XAttribute("Width", "24"), new XAttribute("Height", "24"), new XAttribute("GroupName", "Group1"))),
            new ToolboxListEntry(
                "ProgressBar",
                "Fill bar showing Value out of MaxValue.",
                true,
                () => new XElement("ProgressBar", new XAttribute("Name", "ProgressBar1"), new XAttribute("Width", "120"), new XAttribute("Height", "16"),
                    new XAttribute("Value", "50"), new XAttribute("MaxValue", "100"))),
            new ToolboxListEntry(
                "Slider",
                "Value slider with a draggable knob.",
                true,
                () => new XElement("Slider", new XAttribute("Name", "Slider1"), new XAttribute("Width", "140"), new XAttribute("Height", "28"),
                    new XAttribute("Minimum", "0"), new XAttribute("Maximum", "100"), new XAttribute("Value", "50"))),
            new ToolboxListEntry(
                "ScrollViewer",
                "Scrollable single-child container (author its child in the .tcui).",
                true,
                () => new XElement("ScrollViewer", new XAttribute("Name", "ScrollViewer1"), new XAttribute("Width", "120"), new XAttribute("Height", "80"))),
            new ToolboxListEntry(
                "ComboBox",
                "Collapsible selection list (edit its options in Properties).",
                true,
                () =>
                {
                    // Options are stored as Item child elements with text content, not as
                    // attributes. Three placeholders are added so the list shows something when it
                    // is first dropped.
                    var r = new XElement("ComboBox", new XAttribute("Name", "ComboBox1"), new XAttribute("Width", "120"), new XAttribute("Height", "28"));
                    r.Add(new XElement("Item", "Option 1"));
                    r.Add(new XElement("Item", "Option 2"));
                    r.Add(new XElement("Item", "Option 3"));
                    return r;
                }),
            new ToolboxListEntry(
                "ListBox",
                "Scrollable list of items (edit its items in Properties).",
                true,
                () =>
                {
                    // Uses the same Item child format as the ComboBox factory above, with three
                    // sample rows.
                    var r = new XElement("ListBox", new XAttribute("Name", "ListBox1"), new XAttribute("Width", "120"), new XAttribute("Height", "100"));
                    r.Add(new XElement("Item", "Item 1"));
                    r.Add(new XElement("Item", "Item 2"));
                    r.Add(new XElement("Item", "Item 3"));
                    return r;
                }),
            new ToolboxListEntry(
                "DataGrid",
                "Tabular grid — placed here; columns + rows are populated in code.",
                true,
                () => new XElement("DataGrid", new XAttribute("Name", "DataGrid1"), new XAttribute("Width", "220"), new XAttribute("Height", "120"))),
            new ToolboxListEntry(
                "Rectangle",
                "Rectangle shape (Fill + Stroke).",
                true,
                () => new XElement("Rectangle", new XAttribute("Name", "Rectangle1"), new XAttribute("Width", "80"), new XAttribute("Height", "50"), new XAttribute("Fill", "CornflowerBlue"))),
            new ToolboxListEntry(
                "Ellipse",
                "Ellipse / circle shape (Fill + Stroke).",
                true,
                () => new XElement("Ellipse", new XAttribute("Name", "Ellipse1"), new XAttribute("Width", "60"), new XAttribute("Height", "60"), new XAttribute("Fill", "CornflowerBlue"))),
            new ToolboxListEntry(
                "Separator",
                "Thin divider line (a preset Rectangle).",
                true,
                () => new XElement("Rectangle", new XAttribute("Name", "Separator1"), new XAttribute("Width", "120"), new XAttribute("Height", "2"), new XAttribute("Fill", "Gray"))),
            new ToolboxListEntry(
                "PasswordBox",
                "Masked text entry (a preset TextBox with PasswordChar).",
                true,
                () => new XElement("TextBox", new XAttribute("Name", "PasswordBox1"), new XAttribute("Width", "120"), new XAttribute("Height", "28"), new XAttribute("PasswordChar", "*"))),
            new ToolboxListEntry(
                "GroupBox",
                "Titled frame around one child.",
                true,
                () => new XElement("GroupBox", new XAttribute("Name", "GroupBox1"), new XAttribute("Width", "140"), new XAttribute("Height", "90"), new XAttribute("Header", "Group"))),
            new ToolboxListEntry(
                "Expander",
                "Collapsible section — tap the header to expand/collapse.",
                true,
                () => new XElement("Expander", new XAttribute("Name", "Expander1"), new XAttribute("Width", "140"), new XAttribute("Height", "90"), new XAttribute("Header", "Expander"), new XAttribute("IsExpanded", "true"))),
            new ToolboxListEntry(
                "TabControl",
                "Tabbed container (edit the tabs in Properties).",
                true,
                () =>
                {
                    // SelectedIndex 0 refers to the first TabItem child. Because t1 is added
                    // before t2, index 0 selects "Tab 1"; swapping the two Add calls would select
                    // "Tab 2" instead.
                    var r = new XElement("TabControl", new XAttribute("Name", "TabControl1"), new XAttribute("Width", "200"), new XAttribute("Height", "120"), new XAttribute("SelectedIndex", "0"));
                    // Each tab's label is its Header attribute, and its body is the single Text
                    // child added to it.
                    var t1 = new XElement("TabItem", new XAttribute("Header", "Tab 1"));
                    t1.Add(new XElement("Text", new XAttribute("TextContent", "Content 1")));
                    var t2 = new XElement("TabItem", new XAttribute("Header", "Tab 2"));
                    t2.Add(new XElement("Text", new XAttribute("TextContent", "Content 2")));
                    r.Add(t1);
                    r.Add(t2);
                    return r;
                }),
            new ToolboxListEntry(
                "TreeView",
                "Hierarchical node list (edit nodes in Properties; nest in the .tcui).",
                true,
                () =>
                {
                    // The hierarchy comes from TreeNode elements nested inside TreeNode elements:
                    // one Root node with two child nodes, which together give two levels.
                    var r = new XElement("TreeView", new XAttribute("Name", "TreeView1"), new XAttribute("Width", "150"), new XAttribute("Height", "140"));
                    // Only the Root node is added directly to the TreeView; the child nodes hang
                    // under it.
                    var n = new XElement("TreeNode", new XAttribute("Header", "Root"));
                    n.Add(new XElement("TreeNode", new XAttribute("Header", "Child 1")));
                    n.Add(new XElement("TreeNode", new XAttribute("Header", "Child 2")));
                    r.Add(n);
                    return r;
                }),
            new ToolboxListEntry(
                "Calendar",
                "Month calendar (set Year/Month; tap days).",
                true,
                () => new XElement("Calendar", new XAttribute("Name", "Calendar1"), new XAttribute("Width", "170"), new XAttribute("Height", "180"),
                    new XAttribute("Year", "2025"), new XAttribute("Month", "6"))),
            new ToolboxListEntry(
                "Menu",
                "Menu bar with dropdowns (edit items in Properties; nest sub-items in the .tcui).",
                true,
                () =>
                {
                    // Top-level MenuItem children become the menu bar entries, and MenuItems
                    // nested inside them become dropdown items. File gets Open and Save, while
                    // Edit has no sub-items.
                    var r = new XElement("Menu", new XAttribute("Name", "Menu1"), new XAttribute("Width", "200"), new XAttribute("Height", "110"));
                    var file = new XElement("MenuItem", new XAttribute("Header", "File"));
                    file.Add(new XElement("MenuItem", new XAttribute("Header", "Open")));
                    file.Add(new XElement("MenuItem", new XAttribute("Header", "Save")));
                    var edit = new XElement("MenuItem", new XAttribute("Header", "Edit"));
                    r.Add(file);
                    r.Add(edit);
                    return r;
                }),
        };

        /// <summary>
        /// These entries are built the same way as CommonWpf and are joined after it in Insertable.
        /// TextFlow is placed with the attached Canvas.Left and Canvas.Top values (5 and 40) and
        /// has no Width or Height.
        /// </summary>
        public static IReadOnlyList<ToolboxListEntry> Custom { get; } = new List<ToolboxListEntry>
        {
            new ToolboxListEntry(
                "Gauge",
                "Analog gauge dial (set Min/Max/Value; uses the project font for labels).",
                true,
                () => new XElement("Gauge", new XAttribute("Name", "Gauge1"), new XAttribute("Width", "100"), new XAttribute("Height", "100"),
                    new XAttribute("MinValue", "0"), new XAttribute("MaxValue", "100"), new XAttribute("Value", "40"))),
            new ToolboxListEntry(
                "Chart",
                "Chart — placed here; the data series is set in code.",
                true,
                () => new XElement("Chart", new XAttribute("Name", "Chart1"), new XAttribute("Width", "160"), new XAttribute("Height", "100"))),
            new ToolboxListEntry(
                "TextFlow",
                "Multi-run flowed text (position it here; add the text runs with TextRuns.Add in code).",
                true,
                () => new XElement("TextFlow", new XAttribute("Name", "TextFlow1"), new XAttribute("Canvas.Left", "5"), new XAttribute("Canvas.Top", "40"))),
        };

        /// <summary>
        /// Called once, from the Insertable initializer during type initialization. It copies
        /// CommonWpf and then Custom into a new list, so Insertable is a separate list that keeps
        /// the order of the entries.
        /// </summary>
        static IReadOnlyList<ToolboxListEntry> BuildInsertable()
        {
            var list = new List<ToolboxListEntry>();
            // The order of these two calls sets the search order in TryGetInsertable. If a display
            // name appeared in both lists, the CommonWpf entry would be found first.
            list.AddRange(CommonWpf);
            list.AddRange(Custom);
            return list;
        }

        /// <summary>Entries that <c>.tcui</c> XML can instance directly (includes <see cref="Custom"/>).</summary>
        public static IReadOnlyList<ToolboxListEntry> Insertable { get; } = BuildInsertable();

        /// <summary>Not dropped from the standalone palette.</summary>
        public static IReadOnlyList<ToolboxListEntry> LibraryOnly { get; } = new List<ToolboxListEntry>
        {
            new ToolboxListEntry(
                "ListBoxItem",
                "List row — authored via a ListBox's items, not dropped standalone.",
                false,
                null),
            new ToolboxListEntry(
                "MessageBox",
                "Static dialog — shown from code, not part of the screen tree.",
                false,
                null),
        };

        /// <summary>
        /// Does a linear, case-sensitive scan of Insertable and stops at the first entry whose
        /// DisplayName matches. For example, "Grid" sets entry and returns true, "grid" sets entry
        /// to null and returns false, and "MessageBox" also gives null and false because
        /// LibraryOnly is not searched.
        /// </summary>
        public static bool TryGetInsertable(string displayName, out ToolboxListEntry entry)
        {
            foreach (var e in Insertable)
            {
                // Ordinal comparison means the match is exact, character for character, with no
                // culture or case folding.
                if (string.Equals(e.DisplayName, displayName, StringComparison.Ordinal))
                {
                    // The matched entry is handed out even when the result below is false, so
                    // callers can still read its description after a failed insert check.
                    entry = e;
                    // Returns true only if the entry both allows insertion and has a factory, so
                    // that calling CreateElement after a true result has a delegate to call.
                    return e.CanInsert && e.CreateElement != null;
                }
            }

            // No display name matched, so the out parameter is cleared to null before false is
            // returned.
            entry = null;
            return false;
        }
    }
}
