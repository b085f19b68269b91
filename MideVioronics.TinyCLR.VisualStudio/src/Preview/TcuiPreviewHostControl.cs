/*
 * Rebuilds the designer's property panel each time the selection changes, for either the selected
 * markup element or, when nothing is selected, the active document's root. It first clears
 * `_propPanel` and the `_xBox`, `_yBox`, `_wBox` and `_hBox` fields. It then adds rows in a fixed
 * order: a header, the name, layout rows that depend on the parent panel, common size and
 * visibility rows, rows chosen by the element's type, and finally event-handler rows. Each row
 * pairs the attribute's current text, or a displayed fallback, with a callback that writes an edit
 * back through an `Apply*` helper, so the rows hold no values of their own.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.VisualStudio.PlatformUI;
namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    public sealed partial class TcuiPreviewHostControl : UserControl
    {
        /// <summary>
        /// Builds the panel for `node`, or for `_activeTcuiDocument` when `node` is null, by adding
        /// rows to `_propPanel` in order. The panel is cleared first, so each call replaces every
        /// row rather than appending to the previous selection's rows.
        /// </summary>
        void BuildPropertyPanel(XElement node)
        {
            // Nulls the four box fields together with the clear, so they never refer to rows that
            // are no longer in the panel. Only the Canvas position rows and the Width/Height rows
            // set them again further down; for a Grid child, `_xBox` and `_yBox` stay null.
            _propPanel.Children.Clear(); _xBox = _yBox = _wBox = _hBox = null;
            // A null node means the document root is being edited, not an element; this branch
            // always returns before any element rows are built.
            if (node == null) // no node selected -> document (root) properties
            {
                // With no active document there is nothing to edit, so the else branch shows only
                // a hint caption.
                if (_activeTcuiDocument != null)
                {
                    // The header reuses the same styling as the element header further down, so
                    // the root and element panels look alike.
                    _propPanel.Children.Add(new TextBlock { Text = PropertyHeaderLabel(_activeTcuiDocument), Foreground = _fgBrush, FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 2, 0, 6) });
                    // A missing attribute is shown as an empty box (via `?? ""`), and edits go
                    // through `ApplyPropInt` for Width and Height but through `ApplyPropString`
                    // for Background.
                    AddTextRow("Width", TcuiModel.Attr(_activeTcuiDocument, "Width") ?? "", v => ApplyPropInt(_activeTcuiDocument, "Width", v));
                    AddTextRow("Height", TcuiModel.Attr(_activeTcuiDocument, "Height") ?? "", v => ApplyPropInt(_activeTcuiDocument, "Height", v));
                    AddTextRow("Background", TcuiModel.Attr(_activeTcuiDocument, "Background") ?? "", v => ApplyPropString(_activeTcuiDocument, "Background", v));
                    // The caption lists the Background forms the text box accepts; this method
                    // passes the typed text to `ApplyPropString` without checking which form it
                    // is.
                    _propPanel.Children.Add(new TextBlock { Text = "Width/Height = the device display size. Background accepts a solid colour (Teal, #RRGGBB), a linear gradient \"linear:Blue,Teal\", or an image \"image:ResourceName\" — all apply on-device. Select a control in the preview to edit that control.", Foreground = _subtleBrush, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
                }
                else _propPanel.Children.Add(new TextBlock { Text = "Select a control in the preview to edit its properties.", Foreground = _subtleBrush, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                // Returning here keeps the name, layout and type rows from being built against a
                // null node.
                return;
            }
            // When `TypeOf` yields null the type becomes "element", which matches no switch case,
            // so such a node gets only the common rows plus whatever `EventsFor("element")`
            // returns.
            string t = TcuiModel.TypeOf(node) ?? "element";
            // TextBlock is folded into "Text" before the switch and before `EventsFor`, so a
            // TextBlock node gets the "Text" case rows and the "Text" event list.
            if (t == "TextBlock") t = "Text";
            // The element header takes its label from `PropertyHeaderLabel(node)`, not from `t`,
            // so the renaming above does not change the header text.
            _propPanel.Children.Add(new TextBlock { Text = PropertyHeaderLabel(node), Foreground = _fgBrush, FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 2, 0, 6) });
            // The name is edited through `ApplyName` rather than the generic attribute writers.
            AddTextRow("name", TcuiModel.NameOf(node) ?? "", v => ApplyName(node, v));
            // The parent checks compare the element's local name ordinally, so "grid" or a
            // prefixed Grid still matches on local name only, case-sensitively. A node with no
            // parent gets all four flags false.
            bool inGrid = node.Parent != null && string.Equals(node.Parent.Name.LocalName, "Grid", StringComparison.Ordinal);
            bool inDock = node.Parent != null && string.Equals(node.Parent.Name.LocalName, "DockPanel", StringComparison.Ordinal);
            bool inStack = node.Parent != null && string.Equals(node.Parent.Name.LocalName, "StackPanel", StringComparison.Ordinal);
            bool inCanvas = node.Parent != null && string.Equals(node.Parent.Name.LocalName, "Canvas", StringComparison.Ordinal);
            // Canvas is left out on purpose here: Margin and alignment rows appear only for
            // children of Grid, StackPanel or DockPanel.
            bool layoutPanel = inGrid || inStack || inDock;
            // Grid, Dock and Canvas rows form one else-if chain, so at most one kind of placement
            // row is shown. A Grid child never gets X/Y rows even if it carries Canvas.Left.
            if (inGrid)
            {
                // An absent `Grid.Row` or `Grid.Column` is displayed as "0". That is only what the
                // box shows; the attached value is written through `ApplyAttachedInt` when edited.
                AddTextRow("Grid.Row", TcuiModel.Attr(node, "Grid.Row") ?? "0", v => ApplyAttachedInt(node, "Grid.Row", v));
                AddTextRow("Grid.Column", TcuiModel.Attr(node, "Grid.Column") ?? "0", v => ApplyAttachedInt(node, "Grid.Column", v));
            }
            else if (inDock)
                AddComboRow("Dock (edge)", new[] { "Left", "Top", "Right", "Bottom" }, TcuiModel.Attr(node, "DockPanel.Dock") ?? "Left", v => ApplyPropString(node, "DockPanel.Dock", v));
            else if (!inStack && (inCanvas || TcuiModel.HasAttr(node, "Canvas.Left") || TcuiModel.HasAttr(node, "Canvas.Top")))
            {
                // X/Y rows appear when the parent is a Canvas, or when a node outside a StackPanel
                // already has `Canvas.Left` or `Canvas.Top`. For example, a DockPanel child never
                // reaches here, while a root-level node with `Canvas.Top="10"` does. The returned
                // rows are kept in `_xBox` and `_yBox` so other code can reach them.
                _xBox = AddTextRow("X (Canvas.Left)", TcuiModel.Attr(node, "Canvas.Left") ?? "", v => ApplyAttachedInt(node, "Canvas.Left", v));
                _yBox = AddTextRow("Y (Canvas.Top)", TcuiModel.Attr(node, "Canvas.Top") ?? "", v => ApplyAttachedInt(node, "Canvas.Top", v));
            }
            // Width and Height rows are added for every element whatever its parent, and the
            // returned rows are kept in `_wBox` and `_hBox`.
            _wBox = AddTextRow("Width", TcuiModel.Attr(node, "Width") ?? "", v => ApplyPropInt(node, "Width", v));
            _hBox = AddTextRow("Height", TcuiModel.Attr(node, "Height") ?? "", v => ApplyPropInt(node, "Height", v));
            // `BoolOrNull` lets an unset `IsEnabled` reach `AddBoolRow` as null, separate from an
            // explicit true or false.
            AddBoolRow("Enabled (IsEnabled)", TcuiModel.BoolOrNull(node, "IsEnabled"), v => ApplyPropBool(node, "IsEnabled", v));
            // An absent Visibility is shown as "Visible", and choosing "Visible" passes an empty
            // string instead of the word. Several later combos follow the same pattern, sending ""
            // for their first or default option.
            AddComboRow("Visibility", new[] { "Visible", "Hidden", "Collapsed" }, TcuiModel.Attr(node, "Visibility") ?? "Visible", v => ApplyPropString(node, "Visibility", string.Equals(v, "Visible", StringComparison.Ordinal) ? "" : v));
            if (layoutPanel)
            {
                // Margin is passed through as typed text, so both a single number and four
                // comma-separated values reach `ApplyPropString` unchanged.
                AddTextRow("Margin (all or l,t,r,b)", TcuiModel.Attr(node, "Margin") ?? "", v => ApplyPropString(node, "Margin", v));
                // "(default)" is a display-only choice: an absent alignment shows it, and
                // selecting it sends "" rather than the literal text.
                AddComboRow("HorizontalAlignment", new[] { "(default)", "Left", "Center", "Right", "Stretch" }, TcuiModel.Attr(node, "HorizontalAlignment") ?? "(default)", v => ApplyPropString(node, "HorizontalAlignment", string.Equals(v, "(default)", StringComparison.Ordinal) ? "" : v));
                AddComboRow("VerticalAlignment", new[] { "(default)", "Top", "Center", "Bottom", "Stretch" }, TcuiModel.Attr(node, "VerticalAlignment") ?? "(default)", v => ApplyPropString(node, "VerticalAlignment", string.Equals(v, "(default)", StringComparison.Ordinal) ? "" : v));
            }
            // Dispatches on the normalised type. Types with no case get no extra rows but still
            // fall through to the event section below.
            switch (t)
            {
                case "Text":
                    // The Text box reads `TextContent` first and falls back to `Text`, but edits
                    // always write `TextContent`. A node with only `Text="Hi"` shows "Hi", and
                    // after an edit it holds both attributes.
                    AddTextRow("Text", TcuiModel.Attr(node, "TextContent") ?? TcuiModel.Attr(node, "Text") ?? "", v => ApplyPropString(node, "TextContent", v));
                    AddTextRow("Foreground (#hex/name)", TcuiModel.Attr(node, "Foreground") ?? "", v => ApplyPropString(node, "Foreground", v));
                    // Font rows receive the raw attribute, which may be null, with no `?? ""` as
                    // the text rows have.
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // `AddEnumRow` takes the node and the attribute name itself, unlike
                    // `AddComboRow`, which is given the current value and a write callback
                    // explicitly.
                    AddEnumRow(node, "TextAlignment", new[] { "Left", "Center", "Right" });
                    AddEnumRow(node, "Trimming", new[] { "None", "CharacterEllipsis", "WordEllipsis" });
                    AddBoolRow("TextWrap", TcuiModel.BoolOrNull(node, "TextWrap"), v => ApplyPropBool(node, "TextWrap", v));
                    break;
                case "TextBox":
                    AddTextRow("Text", TcuiModel.Attr(node, "Text") ?? "", v => ApplyPropString(node, "Text", v));
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // A blank password character box is passed to `ApplyPropString` as an empty
                    // string.
                    AddTextRow("Password char (blank = none)", TcuiModel.Attr(node, "PasswordChar") ?? "", v => ApplyPropString(node, "PasswordChar", v));
                    AddEnumRow(node, "TextAlign", new[] { "Left", "Center", "Right" });
                    AddTextRow("Border color (#hex/name)", TcuiModel.Attr(node, "BorderBrush") ?? "", v => ApplyPropString(node, "BorderBrush", v));
                    // Fallbacks such as "1" here are only what the box shows when the attribute is
                    // absent; nothing is written by this method until the row's callback runs.
                    AddTextRow("Border thickness", TcuiModel.Attr(node, "BorderThickness") ?? "1", v => ApplyPropInt(node, "BorderThickness", v));
                    AddTextRow("Padding X", TcuiModel.Attr(node, "PaddingX") ?? "", v => ApplyPropInt(node, "PaddingX", v));
                    AddTextRow("Padding Y", TcuiModel.Attr(node, "PaddingY") ?? "", v => ApplyPropInt(node, "PaddingY", v));
                    break;
                case "Border":
                    AddTextRow("Border color (#hex/name)", TcuiModel.Attr(node, "BorderBrush") ?? "", v => ApplyPropString(node, "BorderBrush", v));
                    AddTextRow("Background (#hex/name)", TcuiModel.Attr(node, "Background") ?? "", v => ApplyPropString(node, "Background", v));
                    AddTextRow("Border thickness", TcuiModel.Attr(node, "BorderThickness") ?? "1", v => ApplyPropInt(node, "BorderThickness", v));
                    // Border, StackPanel and DockPanel use the `CornerRadius` attribute, while
                    // Button, CheckBox and the other styled controls below use `RadiusBorder`.
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "CornerRadius") ?? "0", v => ApplyPropInt(node, "CornerRadius", v));
                    break;
                case "Image":
                    AddTextRow("Source (resource name)", TcuiModel.Attr(node, "Source") ?? "", v => ApplyPropString(node, "Source", v));
                    // Choosing "None" for Stretch sends "" instead of the word; "Fill" is written
                    // as is.
                    AddComboRow("Stretch", new[] { "None", "Fill" }, TcuiModel.Attr(node, "Stretch") ?? "None", v => ApplyPropString(node, "Stretch", string.Equals(v, "None", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Transparent color (#hex/name)", TcuiModel.Attr(node, "TransparentColor") ?? "", v => ApplyPropString(node, "TransparentColor", v));
                    break;
                case "StackPanel":
                    // Unlike Slider, StackPanel writes "Vertical" explicitly rather than mapping
                    // its first option to an empty string.
                    AddComboRow("Orientation", new[] { "Vertical", "Horizontal" }, TcuiModel.Attr(node, "Orientation") ?? "Vertical", v => ApplyPropString(node, "Orientation", v));
                    AddTextRow("Background (#hex/name)", TcuiModel.Attr(node, "Background") ?? "", v => ApplyPropString(node, "Background", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "CornerRadius") ?? "0", v => ApplyPropInt(node, "CornerRadius", v));
                    break;
                case "DockPanel":
                    AddBoolRow("Last child fills", TcuiModel.BoolOrNull(node, "LastChildFill"), v => ApplyPropBool(node, "LastChildFill", v));
                    AddTextRow("Background (#hex/name)", TcuiModel.Attr(node, "Background") ?? "", v => ApplyPropString(node, "Background", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "CornerRadius") ?? "0", v => ApplyPropInt(node, "CornerRadius", v));
                    break;
                case "Button":
                    // `GetButtonLabel` returns both the label text and whether the label rows
                    // apply; when the flag is false, the label, text colour and font rows are all
                    // skipped.
                    var (btnLabel, showBtnLabel) = GetButtonLabel(node);
                    if (showBtnLabel)
                    {
                        // Label, text colour and font go through button-specific getters and
                        // `Apply*` helpers instead of direct attribute reads, so they are not
                        // stored as plain Button attributes here.
                        AddTextRow("Label", btnLabel, v => ApplyButtonLabel(node, v));
                        AddTextRow("Text color (#hex/name)", GetButtonTextColor(node), v => ApplyButtonTextColor(node, v));
                        AddFontRow(node, GetButtonFont(node), v => ApplyButtonFont(node, v));
                    }
                    AddTextRow("Background (#hex/name)", TcuiModel.Attr(node, "Background") ?? "", v => ApplyPropString(node, "Background", v));
                    // The background image is picked through `AddImageRow` but still written as
                    // the plain `BackgroundImage` string.
                    AddImageRow("Background image (resource)", TcuiModel.Attr(node, "BackgroundImage") ?? "", v => ApplyPropString(node, "BackgroundImage", v));
                    AddTextRow("Transparent color (#hex/name)", TcuiModel.Attr(node, "TransparentColor") ?? "", v => ApplyPropString(node, "TransparentColor", v));
                    AddEnumRow(node, "HorizontalContentAlignment", new[] { "Left", "Center", "Right", "Stretch" });
                    AddEnumRow(node, "VerticalContentAlignment", new[] { "Top", "Center", "Bottom", "Stretch" });
                    // Alpha is labelled 0-255 and shown as 200 when absent; the typed value goes
                    // to `ApplyPropInt` without a range check in this method.
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    AddTextRow("Tab index", TcuiModel.Attr(node, "TabIndex") ?? "", v => ApplyPropInt(node, "TabIndex", v));
                    AddBoolRow("IsTabStop", TcuiModel.BoolOrNull(node, "IsTabStop"), v => ApplyPropBool(node, "IsTabStop", v));
                    AddEnumRow(node, "ClickMode", new[] { "Release", "Press" });
                    break;
                case "CheckBox":
                    // CheckBox stores its state in `IsChecked`, while RadioButton below uses
                    // `Checked`.
                    AddBoolRow("Checked (IsChecked)", TcuiModel.BoolOrNull(node, "IsChecked"), v => ApplyPropBool(node, "IsChecked", v));
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    AddEnumRow(node, "ClickMode", new[] { "Release", "Press" });
                    break;
                case "RadioButton":
                    AddBoolRow("Checked", TcuiModel.BoolOrNull(node, "Checked"), v => ApplyPropBool(node, "Checked", v));
                    AddTextRow("Group name", TcuiModel.Attr(node, "GroupName") ?? "", v => ApplyPropString(node, "GroupName", v));
                    AddTextRow("Value (when checked)", TcuiModel.Attr(node, "Value") ?? "", v => ApplyPropString(node, "Value", v));
                    AddBoolRow("Show background", TcuiModel.BoolOrNull(node, "ShowBackground"), v => ApplyPropBool(node, "ShowBackground", v));
                    AddTextRow("Selected color (#hex/name)", TcuiModel.Attr(node, "SelectedColor") ?? "", v => ApplyPropString(node, "SelectedColor", v));
                    AddTextRow("Selected outline (#hex/name)", TcuiModel.Attr(node, "SelectedOutlineColor") ?? "", v => ApplyPropString(node, "SelectedOutlineColor", v));
                    AddTextRow("Unselected outline (#hex/name)", TcuiModel.Attr(node, "OutlineUnselectColor") ?? "", v => ApplyPropString(node, "OutlineUnselectColor", v));
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    AddEnumRow(node, "ClickMode", new[] { "Release", "Press" });
                    break;
                case "ProgressBar":
                    // ProgressBar Value and MaxValue are written as integers, while the Slider and
                    // Gauge values below go through `ApplyPropDouble`.
                    AddTextRow("Value", TcuiModel.Attr(node, "Value") ?? "0", v => ApplyPropInt(node, "Value", v));
                    AddTextRow("Max value", TcuiModel.Attr(node, "MaxValue") ?? "100", v => ApplyPropInt(node, "MaxValue", v));
                    // "Right" is the direction shown when the attribute is absent, and selecting
                    // it sends "".
                    AddComboRow("Direction", new[] { "Right", "Left", "Up", "Down" }, TcuiModel.Attr(node, "Direction") ?? "Right", v => ApplyPropString(node, "Direction", string.Equals(v, "Right", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    break;
                case "Slider":
                    // Slider orientation maps "Horizontal" to "", the reverse of StackPanel, whose
                    // shown default is "Vertical".
                    AddComboRow("Orientation", new[] { "Horizontal", "Vertical" }, TcuiModel.Attr(node, "Orientation") ?? "Horizontal", v => ApplyPropString(node, "Orientation", string.Equals(v, "Horizontal", StringComparison.Ordinal) ? "" : v));
                    // Minimum, Maximum and Value are doubles, while knob size and the tick and
                    // snap intervals are integers.
                    AddTextRow("Minimum", TcuiModel.Attr(node, "Minimum") ?? "0", v => ApplyPropDouble(node, "Minimum", v));
                    AddTextRow("Maximum", TcuiModel.Attr(node, "Maximum") ?? "100", v => ApplyPropDouble(node, "Maximum", v));
                    AddTextRow("Value", TcuiModel.Attr(node, "Value") ?? "0", v => ApplyPropDouble(node, "Value", v));
                    AddTextRow("Knob size", TcuiModel.Attr(node, "KnobSize") ?? "20", v => ApplyPropInt(node, "KnobSize", v));
                    AddTextRow("Tick interval", TcuiModel.Attr(node, "TickInterval") ?? "10", v => ApplyPropInt(node, "TickInterval", v));
                    AddTextRow("Snap interval", TcuiModel.Attr(node, "SnapInterval") ?? "10", v => ApplyPropInt(node, "SnapInterval", v));
                    AddTextRow("Track color (#hex/name)", TcuiModel.Attr(node, "TrackColor") ?? "", v => ApplyPropString(node, "TrackColor", v));
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    break;
                case "ScrollViewer":
                    // The ScrollViewer, ListBox and TextFlow cases all map "LineByLine" to "" for
                    // `ScrollingStyle`.
                    AddComboRow("Scrolling style", new[] { "LineByLine", "PageByPage" }, TcuiModel.Attr(node, "ScrollingStyle") ?? "LineByLine", v => ApplyPropString(node, "ScrollingStyle", string.Equals(v, "LineByLine", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Line width", TcuiModel.Attr(node, "LineWidth") ?? "", v => ApplyPropInt(node, "LineWidth", v));
                    AddTextRow("Line height", TcuiModel.Attr(node, "LineHeight") ?? "", v => ApplyPropInt(node, "LineHeight", v));
                    AddTextRow("Horizontal offset", TcuiModel.Attr(node, "HorizontalOffset") ?? "", v => ApplyPropInt(node, "HorizontalOffset", v));
                    AddTextRow("Vertical offset", TcuiModel.Attr(node, "VerticalOffset") ?? "", v => ApplyPropInt(node, "VerticalOffset", v));
                    break;
                case "Gauge":
                    // Every numeric gauge field except the division counts goes through
                    // `ApplyPropDouble`, so fractional input such as 0.68 is accepted.
                    AddTextRow("Value", TcuiModel.Attr(node, "Value") ?? "0", v => ApplyPropDouble(node, "Value", v));
                    AddTextRow("Min value", TcuiModel.Attr(node, "MinValue") ?? "0", v => ApplyPropDouble(node, "MinValue", v));
                    AddTextRow("Max value", TcuiModel.Attr(node, "MaxValue") ?? "100", v => ApplyPropDouble(node, "MaxValue", v));
                    // The ranges in labels such as "30-360" are display text only; this method
                    // passes the typed value on unchecked.
                    AddTextRow("Sweep angle (30-360)", TcuiModel.Attr(node, "SweepAngle") ?? "270", v => ApplyPropDouble(node, "SweepAngle", v));
                    // "Bottom" is the shown default start position and is sent as "".
                    AddComboRow("Start / opening (clock)", new[] { "Bottom", "Left", "Top", "Right" }, TcuiModel.Attr(node, "StartPosition") ?? "Bottom", v => ApplyPropString(node, "StartPosition", string.Equals(v, "Bottom", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Needle length (0.1-1.2)", TcuiModel.Attr(node, "NeedleLength") ?? "0.68", v => ApplyPropDouble(node, "NeedleLength", v));
                    AddTextRow("Needle pivot Y (0-1)", TcuiModel.Attr(node, "NeedleCenterY") ?? "0.5", v => ApplyPropDouble(node, "NeedleCenterY", v));
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddTextRow("Dial text", TcuiModel.Attr(node, "DialText") ?? "", v => ApplyPropString(node, "DialText", v));
                    // Division and sub-division counts are integers, written through
                    // `ApplyPropInt`.
                    AddTextRow("Divisions (2-24)", TcuiModel.Attr(node, "NoOfDivisions") ?? "10", v => ApplyPropInt(node, "NoOfDivisions", v));
                    AddTextRow("Sub-divisions (1-10)", TcuiModel.Attr(node, "NoOfSubDivisions") ?? "3", v => ApplyPropInt(node, "NoOfSubDivisions", v));
                    AddTextRow("Dial color (#hex/name)", TcuiModel.Attr(node, "DialColor") ?? "", v => ApplyPropString(node, "DialColor", v));
                    AddTextRow("Background color (#hex/name)", TcuiModel.Attr(node, "BackColor") ?? "", v => ApplyPropString(node, "BackColor", v));
                    AddTextRow("Fore color (#hex/name)", TcuiModel.Attr(node, "ForeColor") ?? "", v => ApplyPropString(node, "ForeColor", v));
                    AddImageRow("Background image (resource)", TcuiModel.Attr(node, "BackgroundImage") ?? "", v => ApplyPropString(node, "BackgroundImage", v));
                    AddTextRow("Transparent color (#hex/name)", TcuiModel.Attr(node, "TransparentColor") ?? "", v => ApplyPropString(node, "TransparentColor", v));
                    // The gauge's on/off options are separate nullable bool rows, each writing its
                    // own attribute.
                    AddBoolRow("Digital readout", TcuiModel.BoolOrNull(node, "EnableDigitalNumber"), v => ApplyPropBool(node, "EnableDigitalNumber", v));
                    AddBoolRow("Threshold arc", TcuiModel.BoolOrNull(node, "EnableThreshold"), v => ApplyPropBool(node, "EnableThreshold", v));
                    AddBoolRow("Draw scale (ticks + numbers)", TcuiModel.BoolOrNull(node, "EnableScale"), v => ApplyPropBool(node, "EnableScale", v));
                    AddTextRow("Threshold %", TcuiModel.Attr(node, "ThresholdPercent") ?? "25", v => ApplyPropDouble(node, "ThresholdPercent", v));
                    AddTextRow("Recommended value", TcuiModel.Attr(node, "RecommendedValue") ?? "25", v => ApplyPropDouble(node, "RecommendedValue", v));
                    AddTextRow("Glossiness (0-100)", TcuiModel.Attr(node, "Glossiness") ?? "72", v => ApplyPropDouble(node, "Glossiness", v));
                    AddBoolRow("Transparent background", TcuiModel.BoolOrNull(node, "EnableTransparentBackground"), v => ApplyPropBool(node, "EnableTransparentBackground", v));
                    break;
                case "ComboBox":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddTextRow("Alpha (0-255)", TcuiModel.Attr(node, "Alpha") ?? "200", v => ApplyPropInt(node, "Alpha", v));
                    AddTextRow("Corner radius", TcuiModel.Attr(node, "RadiusBorder") ?? "5", v => ApplyPropInt(node, "RadiusBorder", v));
                    AddTextRow("Max open height (0 = auto)", TcuiModel.Attr(node, "MaxOpenHeight") ?? "", v => ApplyPropInt(node, "MaxOpenHeight", v));
                    // ComboBox items are edited under the "Options" name, while ListBox uses
                    // "Items".
                    AddItemsEditor(node, "Options");
                    break;
                case "ListBox":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddComboRow("Scrolling style", new[] { "LineByLine", "PageByPage" }, TcuiModel.Attr(node, "ScrollingStyle") ?? "LineByLine", v => ApplyPropString(node, "ScrollingStyle", string.Equals(v, "LineByLine", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Item height", TcuiModel.Attr(node, "ItemHeight") ?? "", v => ApplyPropInt(node, "ItemHeight", v));
                    // An absent ListBox `SelectedIndex` is shown as -1, while TabControl shows 0.
                    AddTextRow("Selected index", TcuiModel.Attr(node, "SelectedIndex") ?? "-1", v => ApplyPropInt(node, "SelectedIndex", v));
                    AddItemsEditor(node, "Items");
                    break;
                case "DataGrid":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddTextRow("Row height", TcuiModel.Attr(node, "RowHeight") ?? "20", v => ApplyPropInt(node, "RowHeight", v));
                    AddTextRow("Visible rows (RowCount)", TcuiModel.Attr(node, "RowCount") ?? "5", v => ApplyPropInt(node, "RowCount", v));
                    AddBoolRow("Show headers", TcuiModel.BoolOrNull(node, "ShowHeaders"), v => ApplyPropBool(node, "ShowHeaders", v));
                    AddBoolRow("Show scrollbar", TcuiModel.BoolOrNull(node, "ShowScrollbar"), v => ApplyPropBool(node, "ShowScrollbar", v));
                    AddTextRow("Scrollbar width", TcuiModel.Attr(node, "ScrollbarWidth") ?? "4", v => ApplyPropInt(node, "ScrollbarWidth", v));
                    AddBoolRow("Tappable cells", TcuiModel.BoolOrNull(node, "TappableCells"), v => ApplyPropBool(node, "TappableCells", v));
                    AddBoolRow("Draggable (scroll by drag)", TcuiModel.BoolOrNull(node, "Draggable"), v => ApplyPropBool(node, "Draggable", v));
                    AddBoolRow("Sortable headers", TcuiModel.BoolOrNull(node, "SortableHeaders"), v => ApplyPropBool(node, "SortableHeaders", v));
                    AddTextRow("Header back color (#hex/name)", TcuiModel.Attr(node, "HeadersBackColor") ?? "", v => ApplyPropString(node, "HeadersBackColor", v));
                    AddTextRow("Header font color (#hex/name)", TcuiModel.Attr(node, "HeadersFontColor") ?? "", v => ApplyPropString(node, "HeadersFontColor", v));
                    AddTextRow("Row back color (#hex/name)", TcuiModel.Attr(node, "ItemsBackColor") ?? "", v => ApplyPropString(node, "ItemsBackColor", v));
                    AddTextRow("Alt row back color (#hex/name)", TcuiModel.Attr(node, "ItemsAltBackColor") ?? "", v => ApplyPropString(node, "ItemsAltBackColor", v));
                    AddTextRow("Row font color (#hex/name)", TcuiModel.Attr(node, "ItemsFontColor") ?? "", v => ApplyPropString(node, "ItemsFontColor", v));
                    AddTextRow("Selected row back (#hex/name)", TcuiModel.Attr(node, "SelectedItemBackColor") ?? "", v => ApplyPropString(node, "SelectedItemBackColor", v));
                    AddTextRow("Selected row font (#hex/name)", TcuiModel.Attr(node, "SelectedItemFontColor") ?? "", v => ApplyPropString(node, "SelectedItemFontColor", v));
                    AddTextRow("Grid line color (#hex/name)", TcuiModel.Attr(node, "GridColor") ?? "", v => ApplyPropString(node, "GridColor", v));
                    // The column editor is added before the row editor, so the column rows appear
                    // above the data rows in the panel.
                    AddDataGridColumnsEditor(node);
                    AddDataGridRowsEditor(node);
                    break;
                case "Chart":
                    AddTextRow("Title", TcuiModel.Attr(node, "ChartTitle") ?? "", v => ApplyPropString(node, "ChartTitle", v));
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // "LineMode" is the shown default chart mode and is sent as "".
                    AddComboRow("Mode", new[] { "LineMode", "RectangleMode", "AreaMode" }, TcuiModel.Attr(node, "Mode") ?? "LineMode", v => ApplyPropString(node, "Mode", string.Equals(v, "LineMode", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("X label spacing (DivisionAxisX)", TcuiModel.Attr(node, "DivisionAxisX") ?? "1", v => ApplyPropInt(node, "DivisionAxisX", v));
                    AddTextRow("Y label step / offset (DivisionAxisY)", TcuiModel.Attr(node, "DivisionAxisY") ?? "1", v => ApplyPropInt(node, "DivisionAxisY", v));
                    AddTextRow("Line color (#hex/name)", TcuiModel.Attr(node, "LineColor") ?? "", v => ApplyPropString(node, "LineColor", v));
                    AddTextRow("Bar / point color (#hex/name)", TcuiModel.Attr(node, "PointColor") ?? "", v => ApplyPropString(node, "PointColor", v));
                    AddTextRow("Area fill color (#hex/name)", TcuiModel.Attr(node, "AreaColor") ?? "", v => ApplyPropString(node, "AreaColor", v));
                    AddTextRow("Label color (#hex/name)", TcuiModel.Attr(node, "LabelColor") ?? "", v => ApplyPropString(node, "LabelColor", v));
                    AddTextRow("Axis color (#hex/name)", TcuiModel.Attr(node, "AxisColor") ?? "", v => ApplyPropString(node, "AxisColor", v));
                    // The point editor is added after the colour rows, at the end of the chart
                    // section.
                    AddChartPointsEditor(node);
                    break;
                case "TextFlow":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddEnumRow(node, "TextAlignment", new[] { "Left", "Center", "Right" });
                    AddComboRow("Scrolling style", new[] { "LineByLine", "PageByPage" }, TcuiModel.Attr(node, "ScrollingStyle") ?? "LineByLine", v => ApplyPropString(node, "ScrollingStyle", string.Equals(v, "LineByLine", StringComparison.Ordinal) ? "" : v));
                    // Text runs get their own editor after the font, alignment and scrolling rows.
                    AddTextRunsEditor(node);
                    break;
                // Ellipse and Rectangle fall into one case and show identical Fill, Stroke and
                // StrokeThickness rows.
                case "Ellipse":
                case "Rectangle":
                    AddTextRow("Fill (#hex/name)", TcuiModel.Attr(node, "Fill") ?? "", v => ApplyPropString(node, "Fill", v));
                    AddTextRow("Stroke (#hex/name)", TcuiModel.Attr(node, "Stroke") ?? "", v => ApplyPropString(node, "Stroke", v));
                    AddTextRow("Stroke thickness", TcuiModel.Attr(node, "StrokeThickness") ?? "", v => ApplyPropInt(node, "StrokeThickness", v));
                    break;
                case "GroupBox":
                    AddTextRow("Header", TcuiModel.Attr(node, "Header") ?? "", v => ApplyPropString(node, "Header", v));
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddTextRow("Background (#hex/name)", TcuiModel.Attr(node, "Background") ?? "", v => ApplyPropString(node, "Background", v));
                    // GroupBox writes `BorderColor`, whereas TextBox and Border use `BorderBrush`.
                    AddTextRow("Border color (#hex/name)", TcuiModel.Attr(node, "BorderColor") ?? "", v => ApplyPropString(node, "BorderColor", v));
                    AddTextRow("Header color (#hex/name)", TcuiModel.Attr(node, "HeaderColor") ?? "", v => ApplyPropString(node, "HeaderColor", v));
                    break;
                case "Expander":
                    AddTextRow("Header", TcuiModel.Attr(node, "Header") ?? "", v => ApplyPropString(node, "Header", v));
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // Expander state is a nullable bool stored in `IsExpanded`.
                    AddBoolRow("Expanded", TcuiModel.BoolOrNull(node, "IsExpanded"), v => ApplyPropBool(node, "IsExpanded", v));
                    AddTextRow("Header color (#hex/name)", TcuiModel.Attr(node, "HeaderColor") ?? "", v => ApplyPropString(node, "HeaderColor", v));
                    break;
                case "TabControl":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // An absent TabControl selected index is shown as 0.
                    AddTextRow("Selected index", TcuiModel.Attr(node, "SelectedIndex") ?? "0", v => ApplyPropInt(node, "SelectedIndex", v));
                    AddTextRow("Header color (#hex/name)", TcuiModel.Attr(node, "HeaderColor") ?? "", v => ApplyPropString(node, "HeaderColor", v));
                    AddTextRow("Tab color (#hex/name)", TcuiModel.Attr(node, "TabColor") ?? "", v => ApplyPropString(node, "TabColor", v));
                    AddTextRow("Selected tab color (#hex/name)", TcuiModel.Attr(node, "SelectedTabColor") ?? "", v => ApplyPropString(node, "SelectedTabColor", v));
                    // The tab editor follows the colour rows, so the tabs are listed last in this
                    // section.
                    AddTabsEditor(node);
                    break;
                case "TreeView":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    AddTextRow("Row height", TcuiModel.Attr(node, "RowHeight") ?? "22", v => ApplyPropInt(node, "RowHeight", v));
                    AddTextRow("Header color (#hex/name)", TcuiModel.Attr(node, "HeaderColor") ?? "", v => ApplyPropString(node, "HeaderColor", v));
                    AddTextRow("Selection color (#hex/name)", TcuiModel.Attr(node, "SelectionColor") ?? "", v => ApplyPropString(node, "SelectionColor", v));
                    // `AddNodesEditor` is given a caption, the child element name "TreeNode" and a
                    // number; the Menu case reuses it with "MenuItem" and a different number.
                    AddNodesEditor(node, "Top-level nodes", "TreeNode", 8);
                    // The caption is added after the node editor so it sits below the editor's
                    // rows.
                    _propPanel.Children.Add(NewCaption("Use + to add a child node, ✕ to remove it (and its children)."));
                    break;
                case "Calendar":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // Year, Month and SelectedDay are integers; the "1-12" in the month label is
                    // not enforced here.
                    AddTextRow("Year", TcuiModel.Attr(node, "Year") ?? "", v => ApplyPropInt(node, "Year", v));
                    AddTextRow("Month (1-12)", TcuiModel.Attr(node, "Month") ?? "", v => ApplyPropInt(node, "Month", v));
                    AddTextRow("Selected day", TcuiModel.Attr(node, "SelectedDay") ?? "", v => ApplyPropInt(node, "SelectedDay", v));
                    AddTextRow("Fore color (#hex/name)", TcuiModel.Attr(node, "ForeColor") ?? "", v => ApplyPropString(node, "ForeColor", v));
                    AddTextRow("Selection color (#hex/name)", TcuiModel.Attr(node, "SelectionColor") ?? "", v => ApplyPropString(node, "SelectionColor", v));
                    break;
                case "Menu":
                    AddFontRow(node, TcuiModel.Attr(node, "Font"), v => ApplyPropString(node, "Font", v));
                    // "Down" is the shown default drop direction and is sent as "".
                    AddComboRow("Drop direction", new[] { "Down", "Up" }, TcuiModel.Attr(node, "DropDirection") ?? "Down", v => ApplyPropString(node, "DropDirection", string.Equals(v, "Down", StringComparison.Ordinal) ? "" : v));
                    AddTextRow("Item width", TcuiModel.Attr(node, "ItemWidth") ?? "64", v => ApplyPropInt(node, "ItemWidth", v));
                    AddTextRow("Fore color (#hex/name)", TcuiModel.Attr(node, "ForeColor") ?? "", v => ApplyPropString(node, "ForeColor", v));
                    AddTextRow("Bar color (#hex/name)", TcuiModel.Attr(node, "BarColor") ?? "", v => ApplyPropString(node, "BarColor", v));
                    AddTextRow("Drop color (#hex/name)", TcuiModel.Attr(node, "DropColor") ?? "", v => ApplyPropString(node, "DropColor", v));
                    // Menu items use the same tree editor as TreeView, with "MenuItem" as the
                    // child element name.
                    AddNodesEditor(node, "Top-level items", "MenuItem", 2);
                    _propPanel.Children.Add(NewCaption("Use + to add a sub-item (e.g. Save under File), ✕ to remove it."));
                    break;
            }
            // The event list is chosen by the normalised type, so a TextBlock gets the events
            // listed for "Text".
            string[] eventNames = EventsFor(t);
            // When `EventsFor` returns an empty array, no "Events" header is added.
            if (eventNames.Length > 0)
            {
                // The section header separates handler-name rows from property rows.
                _propPanel.Children.Add(NewSectionHeader("Events (handler name)"));
                // Each event row writes its handler name through `ApplyEventHandler`. A second
                // callback trims the name and calls `OpenHandlerInEditor` only when something
                // remains, so a blank or whitespace name opens nothing. Each iteration's `evName`
                // is captured separately by the lambdas, so every row keeps its own event name.
                foreach (string evName in eventNames)
                    AddTextRow(evName, TcuiModel.Attr(node, evName) ?? "",
                        v => ApplyEventHandler(node, evName, v),
                        v => { string h = v?.Trim(); if (!string.IsNullOrEmpty(h)) OpenHandlerInEditor(h); });
            }
        }
    }
}
