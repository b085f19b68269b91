/*
 * Runs as an MSBuild task that generates C# source for each existing input screen file, writes it
 * beside that file, and returns the output paths as items. Missing inputs are skipped, while the
 * first generation failure logs an error and fails the task.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace MideVioronics.TinyCLR.UI.BuildTasks
{
    /// <summary>
    /// MSBuild task that generates code from .tcui screen files.
    /// The generated .tcui.g.cs file is placed next to the .tcui file.
    /// </summary>
    public sealed class GenerateTcuiScreens : Task
    {
        [Required]
        public ITaskItem[] InputScreens { get; set; }

        [Output]
        public ITaskItem[] GeneratedFiles { get; set; }

        public override bool Execute()
        {
            var generated = new List<ITaskItem>();

            if (this.InputScreens == null || this.InputScreens.Length == 0)
            {
                this.GeneratedFiles = System.Array.Empty<ITaskItem>();
                return true;
            }

            foreach (var item in this.InputScreens)
            {
                var fullPath = item.GetMetadata("FullPath");

                // Items with no full path, or whose file is absent, are skipped with a
                // low-importance message and produce no output item.
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                {
                    Log.LogMessage(MessageImportance.Low, "Skipping missing TCUI file: {0}", item);
                    continue;
                }

                try
                {
                    // ChangeExtension replaces only the last extension, so "Main.tcui" becomes
                    // "Main.tcui.g.cs".
                    var outputPath = Path.ChangeExtension(fullPath, ".tcui.g.cs");
                    var code = TcuiCodeGenerator.Generate(fullPath);
                    var previousCode = File.Exists(outputPath) ? File.ReadAllText(outputPath) : null;

                    // Writing only when the content differs leaves an unchanged file's timestamp
                    // alone, so incremental builds don't see it as modified.
                    if (previousCode != code)
                        File.WriteAllText(outputPath, code);

                    // The path is reported even when the file was not rewritten, so later build
                    // steps still receive it.
                    generated.Add(new TaskItem(outputPath));
                }
                catch (System.Exception ex)
                {
                    Log.LogError("TCUI ({0}): {1}", fullPath, ex.Message);
                    // Returning here leaves GeneratedFiles unset, so files generated earlier in
                    // the loop are not reported.
                    return false;
                }
            }

            this.GeneratedFiles = generated.ToArray();
            return true;
        }
    }
}
