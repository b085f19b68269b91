using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("TinyCLR UI Designer", "Design-time companion for MideVioronics.TinyCLR.UI (.tcui toolbox, target Grid, drag-drop insert, live preview, MSBuild codegen, item templates).", "0.4.3")]
    [Guid(TinyClrUiDesignerPackage.PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    // The package loads in the background as soon as a solution exists.
    [ProvideAutoLoad(Microsoft.VisualStudio.Shell.Interop.UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(TcuiPreviewToolWindow), Style = VsDockStyle.Float, MultiInstances = false)]
    public sealed class TinyClrUiDesignerPackage : AsyncPackage
    {
        public const string PackageGuidString = "1F2E3D4C-5B6A-9876-5432-10FEDCBA9876";

        private const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        // Auto-open tracking. _windowEvents fires whenever the user
        // activates any window — we listen there instead of polling.
        //
        // _uiDispatcher is captured in InitializeAsync so the
        // visibility check can be posted to the UI thread at
        // DispatcherPriority.ApplicationIdle; while one check is
        // pending, further Window.Activated events are ignored.
        private EnvDTE.DTE _dte;
        private WindowEvents _windowEvents;
        private Dispatcher _uiDispatcher;
        private bool _autoOpenPending;

        // Solution-presence cache, keyed by the solution path. Only a
        // positive answer is reused; a negative one is re-evaluated.
        private string _tinyClrSolutionKey;
        private bool _tinyClrSolutionValue;

        public TinyClrUiDesignerPackage()
        {
        }

        protected override async Task InitializeAsync(
            CancellationToken cancellationToken,
            IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);

            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            _uiDispatcher = Dispatcher.CurrentDispatcher;

            // Refresh the local copy of the Build payload; failures are ignored.
            try
            {
                CopyBuildPayloadToLocalAppData();
            }
            catch
            {
            }

            // View > Other Windows > TinyCLR UI Designer (the .vsct's Show Preview command).
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commands)
            {
                var showPreview = new CommandID(TinyClrUiDesignerCommands.CommandSetGuid, TinyClrUiDesignerCommands.ShowPreviewCommandId);
                commands.AddCommand(new MenuCommand(OnShowPreview, showPreview));
            }

            var dteObj = await GetServiceAsync(typeof(DTE));
            _dte = dteObj as DTE;
            if (_dte is not null)
            {
                _windowEvents = _dte.Events.WindowEvents;
                _windowEvents.WindowActivated += OnWindowActivated;
                QueueAutoOpenCheck();
            }
        }

        // Show Preview: creates the tool window on first use and brings it to the front.
        private void OnShowPreview(object sender, EventArgs e)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(OnShowPreview));
            var tw = FindToolWindow(typeof(TcuiPreviewToolWindow), id: 0, create: true);
            if (tw?.Frame is IVsWindowFrame f)
            {
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(f.Show());
            }
        }

        private void OnWindowActivated(EnvDTE.Window gotFocus, EnvDTE.Window lostFocus)
        {
            QueueAutoOpenCheck();
        }

        private void QueueAutoOpenCheck()
        {
            if (_autoOpenPending)
            {
                return;
            }
            Dispatcher disp = _uiDispatcher;
            if (disp is null)
            {
                return;
            }

            _autoOpenPending = true;
            disp.BeginInvoke(new Action(RunAutoOpenCheck), DispatcherPriority.ApplicationIdle);
        }

        // Visibility check, run on the UI thread at idle priority.
        //
        // Gating:
        //   - Active document is a .tcui file: show the window.
        //   - Otherwise, if the open solution has no TinyCLR project: hide it.
        //   - Otherwise leave the window as it is.
        private void RunAutoOpenCheck()
        {
            try
            {
                Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(RunAutoOpenCheck));

                // Outside design mode (running or in break mode), leave the window frame untouched.
                if (_dte?.Debugger != null)
                {
                    var mode = _dte.Debugger.CurrentMode;
                    if (mode != dbgDebugMode.dbgDesignMode)
                    {
                        return;
                    }
                }

                bool activeIsTcui = false;

                var doc = _dte?.ActiveDocument;
                var path = doc?.FullName;
                if (!string.IsNullOrEmpty(path))
                {
                    activeIsTcui = path.EndsWith(".tcui", StringComparison.OrdinalIgnoreCase);
                }

                bool show = activeIsTcui || IsTinyClrSolution();

                if (!show)
                {
                    HideToolWindowIfOpen();
                    return;
                }

                if (!activeIsTcui)
                {
                    return;
                }

                var tw = FindToolWindow(typeof(TcuiPreviewToolWindow), id: 0, create: true);
                var f = tw?.Frame as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
                if (f is not null && f.IsVisible() != Microsoft.VisualStudio.VSConstants.S_OK)
                {
                    f.ShowNoActivate();
                }
            }
            catch
            {
                // Best-effort — never break focus tracking.
            }
            finally
            {
                _autoOpenPending = false;
            }
        }

        // Hides the window if it exists and is visible.
        private void HideToolWindowIfOpen()
        {
            try
            {
                var tw = FindToolWindow(typeof(TcuiPreviewToolWindow), id: 0, create: false);
                var f = tw?.Frame as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
                if (f is not null && f.IsVisible() == Microsoft.VisualStudio.VSConstants.S_OK)
                {
                    f.Hide();
                }
            }
            catch
            {
                // Best-effort.
            }
        }

        // Solution-scope predicate driving the auto-hide rule, cached
        // against the solution FullName (empty string when no solution is open).
        private bool IsTinyClrSolution()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(IsTinyClrSolution));

            string currentKey;
            try
            {
                currentKey = _dte?.Solution?.FullName ?? "";
            }
            catch
            {
                currentKey = "";
            }

            if (string.Equals(currentKey, _tinyClrSolutionKey, StringComparison.OrdinalIgnoreCase)
                && _tinyClrSolutionValue)
            {
                return true;
            }

            _tinyClrSolutionKey = currentKey;
            _tinyClrSolutionValue = DetectTinyClrSolution();
            return _tinyClrSolutionValue;
        }

        // Walks every DTE project, including those nested inside solution
        // folders, and checks each for a TinyCLR reference.
        private bool DetectTinyClrSolution()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(DetectTinyClrSolution));
            try
            {
                var sln = _dte?.Solution;
                if (sln is null)
                {
                    return false;
                }

                var all = new List<EnvDTE.Project>();
                CollectProjects(sln.Projects, all);

                foreach (var p in all)
                {
                    if (ProjectReferencesTinyClr(p))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Best-effort.
            }
            return false;
        }

        // Solution folders are descended through their items' SubProject;
        // the folder itself never appears in the result list.
        private static void CollectProjects(EnvDTE.Projects projects, List<EnvDTE.Project> into)
        {
            if (projects is null)
            {
                return;
            }
            foreach (object item in projects)
            {
                CollectProject((EnvDTE.Project)item, into);
            }
        }

        private static void CollectProject(EnvDTE.Project p, List<EnvDTE.Project> into)
        {
            if (p is null)
            {
                return;
            }

            try
            {
                bool isSolutionFolder = string.Equals(p.Kind, SolutionFolderKind, StringComparison.OrdinalIgnoreCase)
                    && p.ProjectItems is not null;

                if (isSolutionFolder)
                {
                    foreach (EnvDTE.ProjectItem pi in p.ProjectItems)
                    {
                        EnvDTE.Project child = null;
                        try
                        {
                            child = pi.SubProject;
                        }
                        catch
                        {
                            child = null;
                        }

                        if (child is not null)
                        {
                            CollectProject(child, into);
                        }
                    }
                }
                else
                {
                    into.Add(p);
                }
            }
            catch
            {
                // Best-effort — never let one bad project container
                // break the rest of the walk.
            }
        }

        // Scans the project file, then a packages.config beside it,
        // for the TinyCLR prefix.
        private static bool ProjectReferencesTinyClr(EnvDTE.Project p)
        {
            try
            {
                string path = p.FullName;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }

                if (FileContainsTinyClr(path))
                {
                    return true;
                }

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    string pkgs = Path.Combine(dir, "packages.config");
                    if (File.Exists(pkgs) && FileContainsTinyClr(pkgs))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Best-effort.
            }
            return false;
        }

        // Case-insensitive search for the `MideVioronics.TinyCLR` prefix anywhere in the file.
        private static bool FileContainsTinyClr(string path)
        {
            try
            {
                string src = File.ReadAllText(path);
                return src.IndexOf("MideVioronics.TinyCLR", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        // Copies the Build subfolder (beside the extension assembly) into
        // %LocalAppData%\MideVioronics\TinyCLRUI. Files whose local copy is
        // at least as new are skipped.
        private static void CopyBuildPayloadToLocalAppData()
        {
            string loc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(loc))
            {
                return;
            }

            string buildSrc = Path.Combine(loc, "Build");
            if (!Directory.Exists(buildSrc))
            {
                return; // No Build folder beside the extension assembly.
            }

            string localBuildDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVioronics", "TinyCLRUI");
            Directory.CreateDirectory(localBuildDir);

            foreach (string src in Directory.EnumerateFiles(buildSrc))
            {
                string leaf = Path.GetFileName(src);
                if (string.Equals(Path.GetExtension(leaf), ".pdb", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // PDB never copied.
                }

                string localCopy = Path.Combine(localBuildDir, leaf);
                try
                {
                    if (File.Exists(localCopy) && File.GetLastWriteTimeUtc(src) <= File.GetLastWriteTimeUtc(localCopy))
                    {
                        continue; // Local copy is the newer (or equal) timestamp; skip.
                    }
                }
                catch
                {
                }

                try
                {
                    File.Copy(src, localCopy, overwrite: true);
                }
                catch
                {
                    // Best-effort.
                }
            }
        }
    }
}
