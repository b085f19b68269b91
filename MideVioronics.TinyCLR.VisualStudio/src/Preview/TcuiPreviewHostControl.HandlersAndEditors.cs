/*
 * Wires element events in the .tcui preview designer to C# handlers, and builds the property
 * panel's input rows and child-list editors. A double-click picks the element's first event from
 * EventsFor and generates a unique handler name from the methods already in the code-behind. It
 * then writes the attribute, adds a stub through the Visual Studio DTE code model to the .cs file
 * beside the active .tcui, and moves the caret to that stub. The DTE helpers all derive that .cs
 * path from _activeTcuiPathForEdit and catch exceptions from the code model, reporting them in
 * _status or, in CodeBehindMethodNames, dropping them. The editors change the XElement in place,
 * call PersistActiveTcui, and call BuildPropertyPanel(node) after adding or removing a child so
 * the rows match the node again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
	// ─────────────────────────────────────────────────────────────────────────
	//  Double-click / event-handler support
	// ─────────────────────────────────────────────────────────────────────────

	public sealed partial class TcuiPreviewHostControl : UserControl
	{
		// The events an element type can have a generated handler. Double-clicking
		// wires + opens the first one.
		static string[] EventsFor(string type)
		{
			// The switch matches element type names ordinally and case-sensitively; an unlisted
			// type gets an empty array, which makes OnElementDoubleClick return without doing
			// anything. The order inside each array matters because only index 0 is used on
			// double-click: a CheckBox gets Click, a ComboBox or ListBox gets SelectionChanged,
			// and every type in the shared group below gets TouchUp.
			switch (type)
			{
				case "Button": return new[] { "Click", "TouchDown", "TouchUp" };
				case "TextBox": return new[] { "TextChanged", "TouchDown", "TouchUp" };
				case "CheckBox": return new[] { "Click", "Checked", "Unchecked", "TouchDown", "TouchUp" };
				case "RadioButton": return new[] { "Click", "TouchDown", "TouchUp" };
				case "Slider": return new[] { "ValueChanged", "TouchDown", "TouchUp" };
				case "ScrollViewer": return new[] { "ScrollChanged", "TouchDown", "TouchUp" };
				case "ComboBox": return new[] { "SelectionChanged", "Click", "TouchDown", "TouchUp" };
				case "ListBox": return new[] { "SelectionChanged", "Click", "ScrollChanged", "TouchDown", "TouchUp" };
				case "Border":
				case "Ellipse":
				case "TreeView":
				case "DataGrid":
				case "GroupBox":
				case "Calendar":
				case "ProgressBar":
				case "Gauge":
				case "Chart":
				case "Image":
				case "Rectangle":
				case "TabControl":
				case "Menu":
				case "Text":
					return new[] { "TouchUp", "TouchDown" };
				case "Expander": return new[] { "TouchUp", "TouchDown" };
				default: return new string[0];
			}
		}

		/// <summary>
		/// Maps an event to the fully qualified argument type written into a generated stub's
		/// second parameter. The choice goes by event name alone, except for ValueChanged: "Slider"
		/// gets the nested Slider.ValueChangedEventArgs and any other control type gets the general
		/// one. Events without a case, such as Click, Checked and Unchecked, fall through to
		/// RoutedEventArgs.
		/// </summary>
		static string EventArgsType(string controlType, string eventName)
		{
			switch (eventName)
			{
				// TouchMove is covered here even though no EventsFor list offers it, so a
				// TouchMove handler passed to ApplyEventHandler still gets TouchEventArgs.
				case "TouchDown": case "TouchMove": case "TouchUp":
					return "MideVioronics.TinyCLR.UI.Input.TouchEventArgs";
				case "TextChanged": return "MideVioronics.TinyCLR.UI.Controls.TextChangedEventArgs";
				case "ScrollChanged": return "MideVioronics.TinyCLR.UI.Controls.ScrollChangedEventArgs";
				case "SelectionChanged": return "MideVioronics.TinyCLR.UI.Controls.SelectionChangedEventArgs";
				case "ValueChanged":
					return string.Equals(controlType, "Slider", StringComparison.Ordinal)
						? "MideVioronics.TinyCLR.UI.Controls.Slider.ValueChangedEventArgs"
						: "MideVioronics.TinyCLR.UI.Controls.ValueChangedEventArgs";
				default: return "MideVioronics.TinyCLR.UI.RoutedEventArgs";
			}
		}

		// Sets an event's handler, then makes sure the code-behind method exists —
		// adding it for real via DTE, since the designer never compiles .tcui itself
		// and Visual Studio already sees methods in your C# partial-class file. If
		// no .cs half is there yet, just say so instead of writing one from scratch.
		void ApplyEventHandler(XElement node, string eventName, string handlerName)
		{
			// ThrowIfNotOnUIThread throws when called off the UI thread, which the COM-based DTE
			// calls below require, and it does so before any attribute is changed.
			ThreadHelper.ThrowIfNotOnUIThread();
			// ApplyPropString receives the raw name first, including a blank or null one; only the
			// stub step below is skipped for such names.
			ApplyPropString(node, eventName, handlerName);
			var handler = handlerName?.Trim();
			if (string.IsNullOrEmpty(handler)) return;
			// The trimmed name is used for the stub, so "  OnTap " produces a method named OnTap,
			// while ApplyPropString above received the untrimmed text.
			EnsureHandlerStub(handler, EventArgsType(TcuiModel.TypeOf(node), eventName));
		}

		/// <summary>
		/// Stops at the first step that fails, leaving a status message that tells the user what to
		/// add by hand. A function with the same name counts as existing whatever its parameters,
		/// so an overload is never added. When there is no DTE service or no active .tcui path, it
		/// returns without touching the status.
		/// </summary>
		void EnsureHandlerStub(string handlerName, string eventArgsType)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			try
			{
				var dte = _serviceProvider.GetService(typeof(DTE)) as DTE;
				var tcui = _activeTcuiPathForEdit;
				if (dte == null || string.IsNullOrEmpty(tcui)) return;
				// Path.ChangeExtension swaps only the last extension, so C:\App\Main.tcui is
				// paired with C:\App\Main.cs; the code-behind must sit beside the .tcui with the
				// same base name.
				var cs = Path.ChangeExtension(tcui, ".cs");
				if (!File.Exists(cs))
				{
					_status.Text = "Wired. Add: private void " + handlerName + "(object sender, "
						+ eventArgsType + " e) { }";
					return;
				}

				// FindProjectItem searches the open solution, so a .cs that exists on disk but
				// belongs to no project leaves item null and nothing is written.
				var item = dte.Solution.FindProjectItem(cs);
				if (item == null)
				{
					_status.Text = "Wired. Add handler \"" + handlerName + "\" to " + Path.GetFileName(cs) + ".";
					return;
				}
				// The file is opened in the code view before its FileCodeModel is read and before
				// the new function is added and saved.
				item.Open(EnvDTE.Constants.vsViewKindCode);
				var classElement = FindFirstClass(item.FileCodeModel?.CodeElements);
				if (classElement == null)
				{
					_status.Text = "Wired. Add handler \"" + handlerName + "\" to " + Path.GetFileName(cs) + ".";
					return;
				}
				// Names are compared ordinally, so an existing method named onClick does not match
				// a handler called OnClick.
				foreach (CodeElement member in classElement.Members)
				{
					if (member.Kind == vsCMElement.vsCMElementFunction
						&& string.Equals(member.Name, handlerName, StringComparison.Ordinal))
					{
						_status.Text = "Wired to existing handler \"" + handlerName + "\".";
						return;
					}
				}

				// The stub is a private void method taking (object sender, eventArgsType e);
				// item.Save then saves the file straight away.
				var fn = classElement.AddFunction(handlerName, vsCMFunction.vsCMFunctionFunction,
					"void", -1, vsCMAccess.vsCMAccessPrivate, null);
				fn.AddParameter("sender", "object", -1);
				fn.AddParameter("e", eventArgsType, -1);
				item.Save();
				_status.Foreground = _fgBrush;
				_status.Text = "Wired + created handler \"" + handlerName + "\" in " + Path.GetFileName(cs) + ".";
			}
			catch (Exception ex)
			{
				// Any exception from the code model, including a failed Save, ends here; the
				// attribute already set by ApplyEventHandler stays, and the status shows the
				// exception message.
				_status.Text = "Wired. Add the handler by hand (" + ex.Message + ").";
			}
		}

		/// <summary>
		/// The steps run in this order for a reason: the attribute and stub must exist before
		/// BuildPropertyPanel redraws the rows. OpenHandlerInEditor also looks the method up by
		/// name in the class, so it only finds a new stub once EnsureHandlerStub has added it.
		/// </summary>
		void OnElementDoubleClick(XElement node)
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var type = TcuiModel.TypeOf(node);
			var events = EventsFor(type);
			if (events.Length == 0) return;

			string evt = events[0];
			// Only the first event is checked: a Button with a TouchDown handler but no Click
			// handler still gets a new Click handler rather than opening the TouchDown one.
			string existing = TcuiModel.Attr(node, evt)?.Trim();
			if (!string.IsNullOrEmpty(existing))
			{
				OpenHandlerInEditor(existing);        // already wired → just open it
				return;
			}

			string handler = GenerateHandlerName(node, type, evt);   // Name_Event, unique
			ApplyEventHandler(node, evt, handler);                   // wire + generate the stub
			BuildPropertyPanel(node);                                // the event's box shows the new handler
			OpenHandlerInEditor(handler);                            // and go edit it
		}

		// A handler name that doesn't collide with anything already in the class.
		string GenerateHandlerName(XElement node, string type, string evt)
		{
			// Example: a Button named OkButton gives OkButton_Click; if the class already has
			// OkButton_Click and OkButton_Click1, the loop returns OkButton_Click2. An unnamed
			// element uses its type instead, or "Element" when the type is null too.
			var name = TcuiModel.NameOf(node);
			if (string.IsNullOrEmpty(name)) name = type ?? "Element";
			var handler = name + "_" + evt;
			var taken = CodeBehindMethodNames();
			if (!taken.Contains(handler)) return handler;
			// The loop always ends because the set of taken names is finite; collisions are
			// checked against code-behind methods only.
			for (int n = 1; ; n++)
			{
				var candidate = handler + n;
				if (!taken.Contains(candidate)) return candidate;
			}
		}

		/// <summary>
		/// Collects the name of every function in the first class of the code-behind, compared
		/// ordinally. Unlike EnsureHandlerStub it neither checks File.Exists nor opens the file.
		/// Any missing piece or exception yields an empty or partial set, in which case name
		/// generation falls back to the plain Name_Event form.
		/// </summary>
		HashSet<string> CodeBehindMethodNames()
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			var set = new HashSet<string>(StringComparer.Ordinal);
			try
			{
				var dte = _serviceProvider.GetService(typeof(DTE)) as DTE;
				var tcui = _activeTcuiPathForEdit;
				if (dte == null || string.IsNullOrEmpty(tcui)) return set;
				var cs = Path.ChangeExtension(tcui, ".cs");
				var item = dte.Solution.FindProjectItem(cs);
				var classElement = item == null ? null : FindFirstClass(item.FileCodeModel?.CodeElements);
				if (classElement != null)
				{
					foreach (CodeElement member in classElement.Members)
						if (member.Kind == vsCMElement.vsCMElementFunction) set.Add(member.Name);
				}
			}
			catch { }
			return set;
		}

		// Opens the .cs code-behind and puts the caret on the named handler.
		void OpenHandlerInEditor(string handlerName)
		{
			// Returns silently when there is no DTE, no active path, no project item or no class;
			// only a missing .cs on disk and an exception set a status. If the class has no
			// function of that name, the window is still opened and activated, but the caret is
			// not moved and the status is not changed.
			ThreadHelper.ThrowIfNotOnUIThread();
			try
			{
				var dte = _serviceProvider.GetService(typeof(DTE)) as DTE;
				var tcui = _activeTcuiPathForEdit;
				if (dte == null || string.IsNullOrEmpty(tcui)) return;
				var cs = Path.ChangeExtension(tcui, ".cs");
				if (!File.Exists(cs))
				{
					_status.Text = "Handler \"" + handlerName + "\" — no code-behind (.cs) to open.";
					return;
				}
				var item = dte.Solution.FindProjectItem(cs);
				if (item == null) return;
				var window = item.Open(EnvDTE.Constants.vsViewKindCode);
				window?.Activate();

				var classElement = FindFirstClass(item.FileCodeModel?.CodeElements);
				if (classElement == null) return;
				foreach (CodeElement member in classElement.Members)
				{
					if (member.Kind == vsCMElement.vsCMElementFunction
						&& string.Equals(member.Name, handlerName, StringComparison.Ordinal))
					{
						// vsCMPartNavigate gives the point the code model reports for navigating
						// to the function, and MoveToPoint with false moves the caret there
						// without extending a selection.
						var point = ((CodeFunction)member).GetStartPoint(vsCMPart.vsCMPartNavigate);
						var sel = window?.Document?.Selection as TextSelection;
						sel?.MoveToPoint(point, false);
						_status.Text = "Opened handler \"" + handlerName + "\".";
						return;
					}
				}
			}
			catch (Exception ex)
			{
				_status.Text = "Could not open \"" + handlerName + "\" (" + ex.Message + ").";
			}
		}

		/// <summary>
		/// Searches depth-first in document order: a class directly in the list is returned as soon
		/// as it is reached, and namespaces, including nested ones, are searched recursively. A
		/// file with namespace A { class X } namespace B { class Y } therefore gives X. Classes
		/// nested inside classes are never returned on their own, and a null list gives null.
		/// </summary>
		static CodeClass FindFirstClass(CodeElements elements)
		{
			if (elements == null) return null;
			foreach (CodeElement element in elements)
			{
				if (element.Kind == vsCMElement.vsCMElementClass && element is CodeClass direct) return direct;
				if (element.Kind == vsCMElement.vsCMElementNamespace && element is CodeNamespace ns)
				{
					var nested = FindFirstClass(ns.Members);
					if (nested != null) return nested;
				}
			}
			return null;
		}

		// The label-over-box row as a TextBox; applies on focus-leave or Enter.
		TextBox AddTextRow(string label, string value, Action<string> apply, Action<string> onEnter = null)
		{
			// The caption is added first so it sits above the box in _propPanel, and a null value
			// shows as empty text. apply runs on both focus loss and Return, so pressing Return
			// and then leaving the box calls it twice with the same text. onEnter runs only on
			// Return, after apply.
			_propPanel.Children.Add(NewCaption(label));
			var tb = new TextBox
			{
				Text = value ?? "",
				Margin = new Thickness(0, 0, 0, 6),
				Background = _inputBgBrush,
				Foreground = _fgBrush,
				BorderBrush = _inputBorderBrush
			};
			tb.LostKeyboardFocus += (s, e) => { apply(tb.Text); };
			tb.KeyDown += (s, e) =>
			{
				if (e.Key == System.Windows.Input.Key.Return)
				{
					apply(tb.Text);
					onEnter?.Invoke(tb.Text);
					// Marking Return as handled stops the key event from routing further up the
					// visual tree.
					e.Handled = true;
				}
			};
			_propPanel.Children.Add(tb);
			return tb;
		}

		/// <summary>
		/// ComboStyleXaml is parsed on first use and cached in the static _comboStyle, so every
		/// instance shares one Style; a parse error surfaces as an exception on that first access.
		/// </summary>
		static Style ComboStyle => _comboStyle ?? (_comboStyle = (Style)XamlReader.Parse(ComboStyleXaml));

		// Label-over-box row as a dark dropdown (a non-editable ComboBox) styled to
		// match the rest of the panel — "this box is a list; pick one". Same row
		// layout as AddTextRow, but a dropdown instead of a text box.
		void AddComboRow(string label, string[] options, string current, Action<string> apply)
		{
			// Options appear in array order. SelectedItem is set before SelectionChanged is
			// hooked, so the initial pick does not call apply; if current is not among the
			// options, nothing is selected. The handler ignores a null selection, and picking the
			// already selected item raises no SelectionChanged.
			_propPanel.Children.Add(NewCaption(label));
			var cb = new ComboBox
			{
				Margin = new Thickness(0, 0, 0, 6),
				Style = ComboStyle,
				Background = _inputBgBrush,
				Foreground = _fgBrush,
				BorderBrush = _inputBorderBrush
			};
			foreach (string o in options) cb.Items.Add(o);
			cb.SelectedItem = current;
			cb.SelectionChanged += (s, e) => { if (cb.SelectedItem is string v) apply(v); };
			_propPanel.Children.Add(cb);
		}

		// The font dropdown: "(default)" + every font resource the project has.
		// Picking "(default)" writes an empty name.
		void AddFontRow(XElement node, string current, Action<string> applyName)
		{
			// The resource names keep whatever order GetFontResourceNames returns. Example: with
			// fonts Small and Large and current "Title", the list is (default), Small, Large,
			// Title with Title selected; choosing (default) calls applyName with "".
			var list = new List<string> { "(default)" };
			list.AddRange(GetFontResourceNames(_activeTcuiPathForEdit));
			if (!string.IsNullOrEmpty(current) && !list.Contains(current)) list.Add(current);   // keep an unresolved name visible
			AddComboRow("Font", list.ToArray(), string.IsNullOrEmpty(current) ? "(default)" : current,
				v => applyName(string.Equals(v, "(default)", StringComparison.Ordinal) ? "" : v));
		}

		// Image resources for an Image element's Resource dropdown — "None" + every
		// image in the project's .resx. Same shape as AddFontRow; picking one
		// writes the resource name, "None" writes an empty one.
		void AddImageRow(string label, string current, Action<string> applyName)
		{
			// Unlike AddFontRow's fixed "Font", the caption comes from label. With current empty
			// or null, None is selected; an image name missing from the .resx is appended after
			// the sorted names so it stays visible and selected.
			var list = new List<string> { "None" };
			list.AddRange(GetImageResourceNames(_activeTcuiPathForEdit));
			if (!string.IsNullOrEmpty(current) && !list.Contains(current)) list.Add(current);   // keep an unresolved name visible
			AddComboRow(label, list.ToArray(), string.IsNullOrEmpty(current) ? "None" : current,
				v => applyName(string.Equals(v, "None", StringComparison.Ordinal) ? "" : v));
		}

		/// <summary>
		/// The names are the keys of LoadResxImageMap for the given path, sorted with
		/// OrdinalIgnoreCase: logo, Arrow and icon come out as Arrow, icon, logo.
		/// </summary>
		string[] GetImageResourceNames(string tcuiPath)
		{
			var list = new List<string>(LoadResxImageMap(tcuiPath).Keys);   // .resx only — no C/H fallback
			list.Sort(StringComparer.OrdinalIgnoreCase);
			return list.ToArray();
		}

		// Items editor for a control whose value is an ordered list of strings —
		// ListBox / ComboBox hold their options as <Item> children. Lists each item
		// with a removable text box, plus an "Add item" button, that mutate the node
		// directly and persist.
		void AddItemsEditor(XElement node, string headerLabel)
		{
			// Only direct <Item> children get rows, in document order; other children are left
			// untouched. Each text box writes its whole text as the element's Value, which
			// replaces any child content, and persists on focus loss or Return. Adding or removing
			// changes the node and then rebuilds the panel, because the rows on screen were built
			// from the old child list.
			_propPanel.Children.Add(NewSectionHeader(headerLabel));
			foreach (var child in node.Elements())
			{
				if (child.Name.LocalName != "Item") continue;
				// A per-row reference that the row's lambdas and local apply function close over,
				// so each box and ✕ button acts on its own element.
				var captured = child;
				var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var tb = new TextBox
				{
					Text = captured.Value,
					Background = _inputBgBrush,
					Foreground = _fgBrush,
					BorderBrush = _inputBorderBrush,
					VerticalContentAlignment = VerticalAlignment.Center
				};
				void apply() { captured.Value = tb.Text; PersistActiveTcui(); }
				tb.LostKeyboardFocus += (s, e) => apply();
				tb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { apply(); e.Handled = true; } };
				Grid.SetColumn(tb, 0);
				row.Children.Add(tb);

				var remove = new Button { Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0), Foreground = _fgBrush };
				remove.Click += (s, e) => { captured.Remove(); PersistActiveTcui(); BuildPropertyPanel(node); };
				Grid.SetColumn(remove, 1);
				row.Children.Add(remove);

				_propPanel.Children.Add(row);
			}

			var add = new Button
			{
				Content = "+ Add item",
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 2, 0, 6),
				Padding = new Thickness(8, 2, 8, 2),
				Foreground = _fgBrush
			};
			add.Click += (s, e) =>
			{
				// New items always go to the end of the list with the text "New item".
				node.Add(new XElement("Item", "New item"));
				PersistActiveTcui();
				BuildPropertyPanel(node);
			};
			_propPanel.Children.Add(add);
		}

		// Per-point editor for a <Chart> — each <Point Name="X" Value="12.5"/>
		// child gets its own X / Y boxes. Edits the nodes in place and persists;
		// no children → the Series is set in code instead.
		void AddChartPointsEditor(XElement node)
		{
			// Inline text box for a point row (no label — the section header
			// labels the rows); the hint shows as its tooltip.
			TextBox NewInlineBox(string value, string hint)
			{
				return new TextBox
				{
					Text = value,
					ToolTip = hint,
					Background = _inputBgBrush,
					Foreground = _fgBrush,
					BorderBrush = _inputBorderBrush,
					VerticalContentAlignment = VerticalAlignment.Center
				};
			}

			// Only direct <Point> children get rows, each with a 38-pixel name box, a star-sized
			// value box and a ✕ button. Text goes into the Name and Value attributes exactly as
			// typed, with no number parsing here. An emptied box stores an empty attribute, since
			// SetAttributeValue removes an attribute only for null.
			_propPanel.Children.Add(NewSectionHeader("Data points"));
			foreach (var child in node.Elements())
			{
				if (child.Name.LocalName != "Point") continue;
				var captured = child;
				var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var nameBox = NewInlineBox(captured.Attribute("Name")?.Value ?? string.Empty, "X-axis label");
				var valueBox = NewInlineBox(captured.Attribute("Value")?.Value ?? string.Empty, "Y value (number)");
				valueBox.Margin = new Thickness(4, 0, 0, 0);
				nameBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Name", nameBox.Text); PersistActiveTcui(); };
				nameBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Name", nameBox.Text); PersistActiveTcui(); e.Handled = true; } };
				valueBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Value", valueBox.Text); PersistActiveTcui(); };
				valueBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Value", valueBox.Text); PersistActiveTcui(); e.Handled = true; } };

				Grid.SetColumn(nameBox, 0); Grid.SetColumn(valueBox, 1);
				row.Children.Add(nameBox); row.Children.Add(valueBox);

				var remove = new Button { Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0), Foreground = _fgBrush };
				remove.Click += (s, e) => { captured.Remove(); PersistActiveTcui(); BuildPropertyPanel(node); };
				Grid.SetColumn(remove, 2); row.Children.Add(remove);

				_propPanel.Children.Add(row);
			}

			var add = new Button
			{
				Content = "+ Add point",
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 2, 0, 6),
				Padding = new Thickness(8, 2, 8, 2),
				Foreground = _fgBrush
			};
			add.Click += (s, e) =>
			{
				var point = new XElement("Point");
				// The default name counts the existing points before the new one is added: with
				// three points present, the new one is X4 with value "0".
				point.SetAttributeValue("Name", "X" + (node.Elements("Point").Count() + 1));
				point.SetAttributeValue("Value", "0");
				node.Add(point);
				PersistActiveTcui();
				BuildPropertyPanel(node);
			};
			_propPanel.Children.Add(add);
			_propPanel.Children.Add(NewCaption("No points here = the series is set in your code instead."));
		}

		// Text-runs editor for a <Text> — its <Run>/<Break /> children are the
		// composed text: each <Run Text="..." Color="#hex or name"/> becomes a
		// piece (blank color = black), each <Break /> a line break. Edit in
		// place + persist, like the chart points editor.
		void AddTextRunsEditor(XElement node)
		{
			// Inline text box for a run row; the hint shows as its tooltip.
			TextBox NewInlineBox(string value, string hint)
			{
				return new TextBox
				{
					Text = value,
					ToolTip = hint,
					Background = _inputBgBrush,
					Foreground = _fgBrush,
					BorderBrush = _inputBorderBrush,
					VerticalContentAlignment = VerticalAlignment.Center
				};
			}

			// Only <Run> and <Break> children get rows. A Break row shows a fixed italic label and
			// a ✕ button; a Run row has a text box, a 64-pixel color box and a ✕ button. Run text
			// and color are stored as typed, so leading and trailing spaces in the text are kept.
			_propPanel.Children.Add(NewSectionHeader("Text runs"));
			foreach (var child in node.Elements())
			{
				bool isRun = child.Name.LocalName == "Run";
				bool isBreak = child.Name.LocalName == "Break";
				if (!isRun && !isBreak) continue;
				var captured = child;
				var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
				if (isBreak)
				{
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					var tag = new TextBlock { Text = "— line break —", Foreground = _subtleBrush, VerticalAlignment = VerticalAlignment.Center, FontStyle = FontStyles.Italic };
					Grid.SetColumn(tag, 0); row.Children.Add(tag);
					var breakRemove = new Button { Content = "✕", Width = 22, Foreground = _fgBrush };
					breakRemove.Click += (s, e) => { captured.Remove(); PersistActiveTcui(); BuildPropertyPanel(node); };
					Grid.SetColumn(breakRemove, 1); row.Children.Add(breakRemove);
				}
				else
				{
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					var textBox = NewInlineBox(captured.Attribute("Text")?.Value ?? string.Empty, "Run text");
					var colorBox = NewInlineBox(captured.Attribute("Color")?.Value ?? string.Empty, "#hex or name (blank = black)");
					colorBox.Margin = new Thickness(4, 0, 0, 0);
					textBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Text", textBox.Text); PersistActiveTcui(); };
					textBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Text", textBox.Text); PersistActiveTcui(); e.Handled = true; } };
					colorBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Color", colorBox.Text); PersistActiveTcui(); };
					colorBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Color", colorBox.Text); PersistActiveTcui(); e.Handled = true; } };
					Grid.SetColumn(textBox, 0); Grid.SetColumn(colorBox, 1);
					row.Children.Add(textBox); row.Children.Add(colorBox);
					var runRemove = new Button { Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0), Foreground = _fgBrush };
					runRemove.Click += (s, e) => { captured.Remove(); PersistActiveTcui(); BuildPropertyPanel(node); };
					Grid.SetColumn(runRemove, 2); row.Children.Add(runRemove);
				}
				_propPanel.Children.Add(row);
			}

			var controls = new Grid();
			controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var addRun = new Button { Content = "+ Add run", Margin = new Thickness(0, 2, 6, 6), Padding = new Thickness(8, 2, 8, 2), Foreground = _fgBrush };
			addRun.Click += (s, e) =>
			{
				// When TextRunsNeedBreak(node) returns true, a <Break> is appended before the new
				// run, so both land at the end in that order.
				if (TextRunsNeedBreak(node)) node.Add(new XElement("Break"));
				// The new run has no Color attribute, and its default text ends in a space.
				node.Add(new XElement("Run", new XAttribute("Text", "New text ")));
				PersistActiveTcui();
				BuildPropertyPanel(node);
			};
			Grid.SetColumn(addRun, 0); controls.Children.Add(addRun);

			var addBreak = new Button { Content = "+ Line break", Margin = new Thickness(0, 2, 0, 6), Padding = new Thickness(8, 2, 8, 2), Foreground = _fgBrush };
			addBreak.Click += (s, e) =>
			{
				// A Break is appended here unconditionally, with no TextRunsNeedBreak check.
				node.Add(new XElement("Break"));
				PersistActiveTcui();
				BuildPropertyPanel(node);
			};
			Grid.SetColumn(addBreak, 1); controls.Children.Add(addBreak);
			_propPanel.Children.Add(controls);
			_propPanel.Children.Add(NewCaption("No runs here = added in your code (TextRuns.Add)."));
		}

		// Column editor for a <DataGrid> — each <Column Label="Name" Width="90"/>
		// child gets a Label box and a Width box (Width optional; blank = default).
		// Edits the nodes in place and persists.
		void AddDataGridColumnsEditor(XElement node)
		{
			// Inline text box for a column row; the hint shows as its tooltip.
			TextBox NewInlineBox(string value, string hint)
			{
				return new TextBox
				{
					Text = value,
					ToolTip = hint,
					Background = _inputBgBrush,
					Foreground = _fgBrush,
					BorderBrush = _inputBorderBrush,
					VerticalContentAlignment = VerticalAlignment.Center
				};
			}

			// Only direct <Column> children get rows, with a star-sized label box and a 46-pixel
			// width box. The width text is stored as typed, with no check that it is a number, and
			// clearing either box writes an empty attribute rather than removing it.
			_propPanel.Children.Add(NewSectionHeader("Columns"));
			foreach (var child in node.Elements())
			{
				if (child.Name.LocalName != "Column") continue;
				var captured = child;
				var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var labelBox = NewInlineBox(captured.Attribute("Label")?.Value ?? string.Empty, "Column header");
				var widthBox = NewInlineBox(captured.Attribute("Width")?.Value ?? string.Empty, "Column width (px)");
				widthBox.Margin = new Thickness(4, 0, 0, 0);
				labelBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Label", labelBox.Text); PersistActiveTcui(); };
				labelBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Label", labelBox.Text); PersistActiveTcui(); e.Handled = true; } };
				widthBox.LostKeyboardFocus += (s, e) => { captured.SetAttributeValue("Width", widthBox.Text); PersistActiveTcui(); };
				widthBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { captured.SetAttributeValue("Width", widthBox.Text); PersistActiveTcui(); e.Handled = true; } };
				Grid.SetColumn(labelBox, 0); Grid.SetColumn(widthBox, 1);
				row.Children.Add(labelBox); row.Children.Add(widthBox);

				var remove = new Button { Content = "✕", Width = 22, Margin = new Thickness(4, 0, 0, 0), Foreground = _fgBrush };
				remove.Click += (s, e) => { captured.Remove(); PersistActiveTcui(); BuildPropertyPanel(node); };
				Grid.SetColumn(remove, 2); row.Children.Add(remove);

				_propPanel.Children.Add(row);
			}

			var add = new Button
			{
				Content = "+ Add column",
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 2, 0, 6),
				Padding = new Thickness(8, 2, 8, 2),
				Foreground = _fgBrush
			};
			add.Click += (s, e) =>
			{
				// New columns get only a Label: with two columns present, the new one is Column3,
				// and no Width attribute is written.
				node.Add(new XElement("Column", new XAttribute("Label", "Column" + (node.Elements("Column").Count() + 1))));
				PersistActiveTcui();
				BuildPropertyPanel(node);
			};
			_propPanel.Children.Add(add);
		}
	}
}
