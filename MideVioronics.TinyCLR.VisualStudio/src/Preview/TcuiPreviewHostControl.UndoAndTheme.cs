/*
 * Keeps an undo/redo history of whole-text snapshots for the .tcui document being edited, and
 * restores a snapshot through the open Visual Studio document or straight to disk before
 * re-rendering the preview. Recomputes the control's shared brushes from the Visual Studio color
 * theme on load and on each theme change. Shows a lock overlay and disables the toolbox and
 * property columns while the IDE's active document is not the .tcui being designed. Status
 * messages go through one helper that sets text and brush together, and a small class describes
 * one toolbox row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    /// <summary>
    /// Hosts a <c>.tcui</c> document inside the VSIX designer surface.
    /// </summary>
    public sealed partial class TcuiPreviewHostControl : UserControl
    {
        #region Undo / redo

        /// <summary>
        /// Records the pre-edit text on the undo stack.
        /// </summary>
        private void CaptureUndoSnapshot(string preEditText)
        {
            // The flag is raised by ApplyRestoredText while it writes, so a restore is never
            // recorded as a new edit.
            if (_suppressUndoCapture || preEditText == null)
            {
                return;
            }
            // Repeated captures of the same pre-edit text collapse into one entry.
            if (_undoHistory.Count > 0 && _undoHistory[_undoHistory.Count - 1] == preEditText)
            {
                return;
            }
            _undoHistory.Add(preEditText);
            // The history holds at most 100 snapshots; adding a 101st drops the oldest at index 0.
            if (_undoHistory.Count > 100)
            {
                _undoHistory.RemoveAt(0);
            }
            // A fresh edit starts a new branch, so anything previously undone can no longer be
            // redone.
            _redoHistory.Clear();
        }

        /// <summary>
        /// Undo last change.
        /// </summary>
        private void PerformUndo()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PerformUndo));
            if (_undoHistory.Count == 0)
            {
                SetStatus("Nothing to undo.", _fgBrush);
                return;
            }
            // The current text is read before either list changes, so a failed read leaves both
            // histories intact.
            var current = ReadActiveTcuiText();
            if (current == null)
            {
                return;
            }
            var previous = _undoHistory[_undoHistory.Count - 1];
            _undoHistory.RemoveAt(_undoHistory.Count - 1);
            // Saving the current text on the redo list lets PerformRedo return to it.
            _redoHistory.Add(current);
            ApplyRestoredText(previous, "Undid last change.");
        }

        /// <summary>
        /// Redo previously undone change.
        /// </summary>
        private void PerformRedo()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PerformRedo));
            if (_redoHistory.Count == 0)
            {
                SetStatus("Nothing to redo.", _fgBrush);
                return;
            }
            var current = ReadActiveTcuiText();
            if (current == null)
            {
                return;
            }
            var next = _redoHistory[_redoHistory.Count - 1];
            _redoHistory.RemoveAt(_redoHistory.Count - 1);
            // This adds to the list directly instead of calling CaptureUndoSnapshot, which would
            // clear the redo list that is still being walked.
            _undoHistory.Add(current);
            ApplyRestoredText(next, "Redid change.");
        }

        /// <summary>
        /// Reads the active TCUI text.
        /// </summary>
        private string ReadActiveTcuiText()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadActiveTcuiText));
            var path = _activeTcuiPathForEdit;
            // With no .tcui path there is nothing to read, and both undo and redo then return
            // without changes.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            // The editor buffer is preferred because it can hold unsaved edits that are not yet on
            // disk.
            var open = FindOpenDocument(path);
            if (open != null)
            {
                return GetDocumentText(open);
            }
            try
            {
                // A missing file or any read exception yields null, which callers treat as "cannot
                // proceed".
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the open document.
        /// </summary>
        private EnvDTE.Document FindOpenDocument(string path)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindOpenDocument));
            var dte = _serviceProvider.GetService(typeof(DTE)) as DTE;
            if (dte == null)
            {
                return null;
            }
            foreach (EnvDTE.Document doc in dte.Documents)
            {
                // Full paths are compared without regard to case, matching Windows file-system
                // behavior.
                if (string.Equals(doc.FullName, path, StringComparison.OrdinalIgnoreCase))
                {
                    return doc;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies the restored text.
        /// </summary>
        private void ApplyRestoredText(string text, string statusMsg)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyRestoredText));
            var path = _activeTcuiPathForEdit;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // Set before any write, so CaptureUndoSnapshot returns early for changes this restore
            // causes.
            _suppressUndoCapture = true;
            try
            {
                var doc = FindOpenDocument(path);
                if (doc != null)
                {
                    ReplaceDocumentText(doc, text);
                    // Saving the document makes the file on disk match the restored text before
                    // its write time is read below.
                    doc.Save(string.Empty);
                }
                else
                {
                    // The text is written as UTF-8 without a byte-order mark.
                    File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
                }
                // Stores the file's write time taken right after this write.
                _lastWriteUtc = File.GetLastWriteTimeUtc(path);
                ApplyPreview(path, text);
                Focus(); 
                SetStatus(statusMsg + " (rebuild to refresh *.tcui.g.cs)", _okBrush);
            }
            catch (Exception ex)
            {
                SetStatus("Undo/redo failed: " + ex.Message, _errBrush);
            }
            finally
            {
                // Cleared in finally, so a failed write does not leave undo capture switched off.
                _suppressUndoCapture = false;
            }
        }
        #endregion

        #region VS theme integration (light/dark adaptive chrome)

        private static Color ToMediaColor(System.Drawing.Color c)
        {
            // Copies the four channels from a System.Drawing color into a WPF color.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Linear blend from a to b with full alpha; for example a.R=200, b.R=100 and t=0.4 give
        /// 200 + (-100 × 0.4) = 160, and the byte cast truncates fractions.
        /// </summary>
        private static Color MixColor(Color a, Color b, double t)
        {
            return Color.FromArgb(255, (byte)(a.R + ((b.R - a.R) * t)), (byte)(a.G + ((b.G - a.G) * t)),
                (byte)(a.B + ((b.B - a.B) * t)));
        }

        private void ResolveTheme()
        {
            var background = ToMediaColor(VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey));
            var fg = ToMediaColor(VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey));
            // Weighted luminance of the background; the weights sum to 1, so a gray of 30,30,30
            // gives 30, which falls below 128 and counts as dark.
            var lum = (((0.299 * background.R) + (0.587 * background.G)) + (0.114 * background.B));
            bool dark = lum < 128d;
            // The Color of the existing brush objects is assigned, so every element already using
            // these brushes repaints without rebinding.
            _bgBrush.Color = background;
            _fgBrush.Color = fg;
            // The subtle color is the foreground moved 40% of the way toward the background.
            _subtleBrush.Color = MixColor(fg, background, 0.40);
            // In a dark theme, input fields get the background lifted 16% toward the foreground;
            // in a light theme they stay white.
            _inputBgBrush.Color = dark ? MixColor(background, fg, 0.16) : Colors.White;
            _inputBorderBrush.Color = MixColor(background, fg, 0.35);
            _okBrush.Color = dark ? Color.FromRgb(0x5A, 0xC8, 0x78) : Color.FromRgb(0x1E, 0x7D, 0x3C);
            _errBrush.Color = dark ? Color.FromRgb(0xE0, 0x6C, 0x5A) : Color.FromRgb(0xC4, 0x2B, 0x1C);
            _warnBrush.Color = dark ? Color.FromRgb(0xE0, 0xA5, 0x3A) : Color.FromRgb(0xB5, 0x6A, 0x00);
            // The overlay uses the background color with alpha 0xCC, so it is partly see-through.
            _overlayBrush.Color = Color.FromArgb(0xCC, background.R, background.G, background.B);
        }

        private void OnVsThemeChanged(ThemeChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnVsThemeChanged));
            ResolveTheme();
        }

        private void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            ResolveTheme();
            // Removing the handler before adding it keeps repeated Loaded events from attaching it
            // more than once.
            VSColorTheme.ThemeChanged -= OnVsThemeChanged;
            VSColorTheme.ThemeChanged += OnVsThemeChanged;
        }

        private void OnHostUnloaded(object sender, RoutedEventArgs e)
        {
            // The static theme event would otherwise keep a reference to this control after it is
            // unloaded.
            VSColorTheme.ThemeChanged -= OnVsThemeChanged;
        }
        #endregion

        #region Design-time lock overlay
        private void UpdateDesignLock()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateDesignLock));
            string active = null;
            try
            {
                // Any failure while querying DTE leaves active null, which keeps the current lock
                // state.
                active = (_serviceProvider.GetService(typeof(DTE)) as DTE)?.ActiveDocument?.FullName;
            }
            catch
            {
                // DTE unavailable – keep the previous state.
            }
            if (string.IsNullOrEmpty(active))
            {
                return;
            }

            // The lock is lifted only when the active document is a .tcui file and is the same
            // path being edited; an active Main.cs, for example, locks the designer and names
            // Main.cs in the message.
            bool locked = !active.EndsWith(".tcui", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(active, _activeTcuiPathForEdit, StringComparison.OrdinalIgnoreCase);
            ApplyDesignLock(locked, locked ? Path.GetFileName(active) : null);
        }

        private void ApplyDesignLock(bool locked, string activeFileName)
        {
            // Does nothing until the overlay element exists.
            if (_lockOverlay == null)
            {
                return;
            }
            if (locked)
            {
                // The detail text is refreshed even when the lock state does not change, so it
                // always names the latest active file.
                var tcuiName = string.IsNullOrEmpty(_activeTcuiPathForEdit)
                    ? null
                    : Path.GetFileName(_activeTcuiPathForEdit);
                _lockDetail.Text = tcuiName == null
                    ? "Open a .tcui file and make it the active document to design."
                    : "The active document is " + (activeFileName ?? "another file") + ". To edit " + tcuiName +
                      ", select its tab (or open it from Solution Explorer) so it is the active document.";
            }

            // Only a real change of state touches visibility, the columns and the gesture flags.
            if (locked == _designLocked)
            {
                return;
            }
            _designLocked = locked;
            _lockOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            _toolboxColumn.IsEnabled = !locked;
            _propColumn.IsEnabled = !locked;
            if (locked)
            {
                // Locking cancels any move or resize gesture in progress.
                _moveArmed = _moveActive = false;
                _resizing = false;
            }
        }
        #endregion

        #region Status line
        private void SetStatus(string text, Brush brush)
        {
            // Color and text are set together, so a message always shows in its own brush.
            _status.Foreground = brush;
            _status.Text = text;
        }

        #endregion

        private static readonly string[] s_moveContainerTypes = new[] { "Canvas", "Grid", "StackPanel", "DockPanel" };

        /// <summary>
        /// This list has every type in the move list plus ScrollViewer.
        /// </summary>
        private static readonly string[] s_selectionContainerTypes = new[] { "Canvas", "Grid", "StackPanel", "DockPanel", "ScrollViewer" };

        /// <summary>
        /// File extensions are matched without regard to case.
        /// </summary>
        private static readonly HashSet<string> s_imageExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        private static readonly HashSet<string> s_fontExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".tinyfnt" };
    }

    /// <summary>One row of the preview's toolbox list.</summary>
    internal sealed class ToolboxListEntry
    {
        /// <summary>Creates a new entry.</summary>
        public ToolboxListEntry(string displayName, string description, bool canInsert,
            Func<XElement> createElement = null)
        {
            DisplayName = displayName;
            Description = description;
            CanInsert = canInsert;
            // The factory is optional and stays null when no factory is supplied.
            CreateElement = createElement;
        }

        /// <summary>Gets the display name.</summary>
        public string DisplayName { get; }

        /// <summary>Gets the description text.</summary>
        public string Description { get; }

        /// <summary>Gets whether this entry can be inserted.</summary>
        public bool CanInsert { get; }

        /// <summary>Gets the factory that builds a new element from this entry.</summary>
        public Func<XElement> CreateElement { get; }
    }
}
