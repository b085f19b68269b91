// Stand-in for the board's UI library MideVioronics.TinyCLR.UI: its controls and panels, holding what the
// screens generated from .tcui files set and add. They keep their values, children and handlers, react to
// touches and changes by raising their events, and draw nothing.
using System;
using System.Collections.Generic;
using MideVioronics.TinyCLR.UI.Input;
using MideVioronics.TinyCLR.UI.Media;

namespace MideVioronics.TinyCLR.UI.Controls
{
    /// <summary>
    /// Keeps each control's settings in plain properties and lists, and raises events from setters
    /// and touch overrides alone. The ScrollViewer offsets, CheckBox.IsChecked, TextBox.Text,
    /// Slider.Value and ListControl.SelectedIndex compare the old and new value and raise their
    /// event just when they differ. ButtonBase turns a touch down or up into Click according to
    /// ClickMode. CheckBox and RadioButton change their state before Click is raised, and ListBox
    /// scrolls to the selection before SelectionChanged is raised.
    /// </summary>
    public abstract class Panel : UIElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
        public Brush Background { get; set; }
        public int CornerRadius { get; set; }
    }

    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, int left) => element.Left = left;
        public static int GetLeft(UIElement element) => element.Left;
        public static void SetTop(UIElement element, int top) => element.Top = top;
        public static int GetTop(UIElement element) => element.Top;
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();

        public static void SetRow(UIElement element, int row) => element.Row = row;
        public static int GetRow(UIElement element) => element.Row;
        public static void SetColumn(UIElement element, int column) => element.Column = column;
        public static int GetColumn(UIElement element) => element.Column;
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class DockPanel : Panel
    {
        public bool LastChildFill { get; set; } = true;

        public static void SetDock(UIElement element, Dock dock) => element.Dock = dock;
        public static Dock GetDock(UIElement element) => element.Dock;
    }

    public class ContentControl : UIElement
    {
        public UIElement Child { get; set; }
        public Brush Background { get; set; }
    }

    public class Border : ContentControl
    {
        public Brush BorderBrush { get; set; }
        public int BorderThickness { get; set; } = 1;
        public int CornerRadius { get; set; }
    }

    public class ScrollChangedEventArgs : RoutedEventArgs
    {
        public ScrollChangedEventArgs(int horizontalChange, int verticalChange)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
        }

        public int HorizontalChange { get; }
        public int VerticalChange { get; }
    }

    public class ScrollViewer : ContentControl
    {
        private int horizontalOffset, verticalOffset;

        public ScrollingStyle ScrollingStyle { get; set; }
        public int LineWidth { get; set; }
        public int LineHeight { get; set; }

        public int HorizontalOffset
        {
            get => horizontalOffset;
            set => ScrollTo(value, verticalOffset);
        }

        public int VerticalOffset
        {
            get => verticalOffset;
            set => ScrollTo(horizontalOffset, value);
        }

        public event EventHandler<ScrollChangedEventArgs> ScrollChanged;

        private void ScrollTo(int horizontal, int vertical)
        {
            var e = new ScrollChangedEventArgs(horizontal - horizontalOffset, vertical - verticalOffset);
            horizontalOffset = horizontal;
            verticalOffset = vertical;
            if (e.HorizontalChange != 0 || e.VerticalChange != 0)
                ScrollChanged?.Invoke(this, e);
        }
    }

    // A control that is clicked by a touch: on release, or on press with ClickMode.Press.
    public abstract class ButtonBase : ContentControl
    {
        public int Alpha { get; set; } = 200;
        public int RadiusBorder { get; set; } = 5;
        public ClickMode ClickMode { get; set; }

        public event EventHandler<RoutedEventArgs> Click;

        public override void RaiseTouchDown(TouchEventArgs e)
        {
            base.RaiseTouchDown(e);
            if (ClickMode == ClickMode.Press)
                OnClick();
        }

        public override void RaiseTouchUp(TouchEventArgs e)
        {
            base.RaiseTouchUp(e);
            if (ClickMode == ClickMode.Release)
                OnClick();
        }

        protected virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class Button : ButtonBase
    {
        public BitmapImage BackgroundImage { get; set; }
        public Color TransparentColor { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; } = HorizontalAlignment.Center;
        public VerticalAlignment VerticalContentAlignment { get; set; } = VerticalAlignment.Center;
        public int TabIndex { get; set; }
        public bool IsTabStop { get; set; } = true;
    }

    public class CheckBox : ButtonBase
    {
        private bool isChecked;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                (value ? Checked : Unchecked)?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;

        protected override void OnClick()
        {
            IsChecked = !IsChecked;
            base.OnClick();
        }
    }

    public class RadioButton : ButtonBase
    {
        public bool Checked { get; set; }
        public string GroupName { get; set; }
        public string Value { get; set; }
        public bool ShowBackground { get; set; }
        public Color SelectedColor { get; set; }
        public Color SelectedOutlineColor { get; set; }
        public Color OutlineUnselectColor { get; set; }

        protected override void OnClick()
        {
            Checked = true;
            base.OnClick();
        }
    }

    public class Text : UIElement
    {
        public string TextContent { get; set; }
        public Brush Foreground { get; set; }
        public Font Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextTrimming Trimming { get; set; }
        public bool TextWrap { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class TextBox : UIElement
    {
        private string text = "";

        public string Text
        {
            get => text;
            set
            {
                if (text == value)
                    return;
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public Font Font { get; set; }
        public char PasswordChar { get; set; }
        public TextAlignment TextAlign { get; set; }
        public Brush BorderBrush { get; set; }
        public int BorderThickness { get; set; } = 1;
        public int PaddingX { get; set; }
        public int PaddingY { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Image : UIElement
    {
        public BitmapImage Source { get; set; }
        public Stretch Stretch { get; set; }
        public Color TransparentColor { get; set; }
    }

    public class ProgressBar : UIElement
    {
        public int Value { get; set; }
        public int MaxValue { get; set; } = 100;
        public Direction Direction { get; set; }
        public int Alpha { get; set; } = 200;
        public int RadiusBorder { get; set; } = 5;
    }

    public class Slider : UIElement
    {
        private double value;

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public int KnobSize { get; set; } = 20;
        public int TickInterval { get; set; } = 10;
        public int SnapInterval { get; set; } = 10;
        public Color TrackColor { get; set; }
        public int Alpha { get; set; } = 200;
        public int RadiusBorder { get; set; } = 5;

        public double Value
        {
            get => value;
            set
            {
                var e = new ValueChangedEventArgs(this.value, value);
                this.value = value;
                if (e.OldValue != e.NewValue)
                    ValueChanged?.Invoke(this, e);
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public class ValueChangedEventArgs : RoutedEventArgs
        {
            public ValueChangedEventArgs(double oldValue, double newValue)
            {
                OldValue = oldValue;
                NewValue = newValue;
            }

            public double OldValue { get; }
            public double NewValue { get; }
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(int previousIndex, int selectedIndex)
        {
            PreviousIndex = previousIndex;
            SelectedIndex = selectedIndex;
        }

        public int PreviousIndex { get; }
        public int SelectedIndex { get; }
    }

    // A list of text items, one of them selected; a touch clicks it.
    public abstract class ListControl : UIElement
    {
        private int selectedIndex = -1;

        public List<string> Items { get; } = new List<string>();
        public Font Font { get; set; }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                var e = new SelectionChangedEventArgs(selectedIndex, value);
                selectedIndex = value;
                if (e.PreviousIndex != e.SelectedIndex)
                    OnSelectionChanged(e);
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<RoutedEventArgs> Click;

        public override void RaiseTouchUp(TouchEventArgs e)
        {
            base.RaiseTouchUp(e);
            Click?.Invoke(this, new RoutedEventArgs());
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e) => SelectionChanged?.Invoke(this, e);
    }

    public class ComboBox : ListControl
    {
        public int Alpha { get; set; } = 200;
        public int RadiusBorder { get; set; } = 5;
        public int MaxOpenHeight { get; set; }
    }

    public class ListBox : ListControl
    {
        private int scrollOffset;

        public ScrollingStyle ScrollingStyle { get; set; }
        public int ItemHeight { get; set; } = 20;

        public event EventHandler<ScrollChangedEventArgs> ScrollChanged;

        // The selected item is scrolled into view.
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            int top = e.SelectedIndex * ItemHeight;
            int offset = top < scrollOffset ? top : top + ItemHeight > scrollOffset + Height ? top + ItemHeight - Height : scrollOffset;
            if (e.SelectedIndex >= 0 && offset != scrollOffset)
            {
                var scrolled = new ScrollChangedEventArgs(0, offset - scrollOffset);
                scrollOffset = offset;
                ScrollChanged?.Invoke(this, scrolled);
            }

            base.OnSelectionChanged(e);
        }
    }

    public class DataGridColumn
    {
        public DataGridColumn(string label, int width)
        {
            Label = label;
            Width = width;
        }

        public string Label { get; }

        // 0: the grid's default width.
        public int Width { get; }
    }

    public class DataGrid : UIElement
    {
        public List<DataGridColumn> Columns { get; } = new List<DataGridColumn>();
        public List<string[]> Rows { get; } = new List<string[]>();
        public Font Font { get; set; }
        public int RowHeight { get; set; } = 20;
        public int RowCount { get; set; } = 5;
        public bool ShowHeaders { get; set; } = true;
        public bool ShowScrollbar { get; set; } = true;
        public int ScrollbarWidth { get; set; } = 4;
        public bool TappableCells { get; set; }
        public bool Draggable { get; set; }
        public bool SortableHeaders { get; set; }
        public Color HeadersBackColor { get; set; }
        public Color HeadersFontColor { get; set; }
        public Color ItemsBackColor { get; set; }
        public Color ItemsAltBackColor { get; set; }
        public Color ItemsFontColor { get; set; }
        public Color SelectedItemBackColor { get; set; }
        public Color SelectedItemFontColor { get; set; }
        public Color GridColor { get; set; }
    }

    public class ChartPoint
    {
        public ChartPoint(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public double Value { get; }
    }

    public class Chart : UIElement
    {
        public List<ChartPoint> Points { get; } = new List<ChartPoint>();
        public string ChartTitle { get; set; }
        public Font Font { get; set; }
        public ChartMode Mode { get; set; }
        public int DivisionAxisX { get; set; } = 1;
        public int DivisionAxisY { get; set; } = 1;
        public Color LineColor { get; set; }
        public Color PointColor { get; set; }
        public Color AreaColor { get; set; }
        public Color LabelColor { get; set; }
        public Color AxisColor { get; set; }
    }

    public class TextRun
    {
        public TextRun(string text, Color foreColor)
        {
            Text = text;
            ForeColor = foreColor;
        }

        // The run that ends a line.
        public static TextRun EndOfLine { get; } = new TextRun("\n", default(Color));

        public string Text { get; }
        public Color ForeColor { get; }
    }

    public class TextFlow : UIElement
    {
        public List<TextRun> TextRuns { get; } = new List<TextRun>();
        public Font Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public ScrollingStyle ScrollingStyle { get; set; }
    }

    public class GroupBox : ContentControl
    {
        public string Header { get; set; }
        public Font Font { get; set; }
        public Color BorderColor { get; set; }
        public Color HeaderColor { get; set; }
    }

    public class Expander : ContentControl
    {
        public string Header { get; set; }
        public Font Font { get; set; }
        public bool IsExpanded { get; set; }
        public Color HeaderColor { get; set; }
    }

    public class TabItem : ContentControl
    {
        public string Header { get; set; }
    }

    public class TabControl : UIElement
    {
        public List<TabItem> Items { get; } = new List<TabItem>();
        public Font Font { get; set; }
        public int SelectedIndex { get; set; }
        public Color HeaderColor { get; set; }
        public Color TabColor { get; set; }
        public Color SelectedTabColor { get; set; }
    }

    public class TreeNode : UIElement
    {
        public string Header { get; set; }
        public List<TreeNode> Items { get; } = new List<TreeNode>();
    }

    public class TreeView : UIElement
    {
        public List<TreeNode> Items { get; } = new List<TreeNode>();
        public Font Font { get; set; }
        public int RowHeight { get; set; } = 22;
        public Color HeaderColor { get; set; }
        public Color SelectionColor { get; set; }
    }

    public class Calendar : UIElement
    {
        public Font Font { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int SelectedDay { get; set; }
        public Color ForeColor { get; set; }
        public Color SelectionColor { get; set; }
    }

    public class MenuItem : UIElement
    {
        public string Header { get; set; }
        public List<MenuItem> Items { get; } = new List<MenuItem>();
    }

    public class Menu : UIElement
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();
        public Font Font { get; set; }
        public Direction DropDirection { get; set; } = Direction.Down;
        public int ItemWidth { get; set; } = 64;
        public Color ForeColor { get; set; }
        public Color BarColor { get; set; }
        public Color DropColor { get; set; }
    }

    public class Gauge : UIElement
    {
        public double Value { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double SweepAngle { get; set; } = 270;
        public StartPosition StartPosition { get; set; }
        public double NeedleLength { get; set; } = 0.68;
        public double NeedleCenterY { get; set; } = 0.5;
        public Font Font { get; set; }
        public string DialText { get; set; }
        public int NoOfDivisions { get; set; } = 10;
        public int NoOfSubDivisions { get; set; } = 3;
        public Color DialColor { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public BitmapImage BackgroundImage { get; set; }
        public Color TransparentColor { get; set; }
        public bool EnableDigitalNumber { get; set; }
        public bool EnableThreshold { get; set; }
        public bool EnableScale { get; set; } = true;
        public double ThresholdPercent { get; set; } = 25;
        public double RecommendedValue { get; set; } = 25;
        public double Glossiness { get; set; } = 72;
        public bool EnableTransparentBackground { get; set; }
    }
}
