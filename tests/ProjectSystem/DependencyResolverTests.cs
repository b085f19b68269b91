/*
 * Builds a few real compiled assemblies in a fresh temp folder and checks how DependencyResolver
 * picks files for App's references. Each test calls Resolve, which always offers board1's files as
 * hint paths and varies only the search folders and the device's mscorlib version. The tests then
 * inspect the resulting dependency list, the error messages and the success flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MideVioronics.TinyCLR.VisualStudio.ProjectSystem;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.ProjectSystem
{
    public class DependencyResolverTests : IDisposable
    {
        /// <summary>
        /// The folder is unique per instance, and xUnit makes a new instance for each test, so
        /// every test compiles into its own folder, which Dispose removes again.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "resolver-" + Guid.NewGuid().ToString("N"));
        private readonly string board1;
        private readonly string board2;
        private readonly string app;

        // board1: mscorlib 1.0 and Board.Devices 1.0 on it; board2: mscorlib 2.0; App 3.0 on mscorlib 2.0 and Board.Devices.
        public DependencyResolverTests()
        {
            this.board1 = Path.Combine(this.root, "board1");
            this.board2 = Path.Combine(this.root, "board2");

            var corlib1 = BoardAssemblies.Mscorlib(this.board1, "1.0.0.0");
            var corlib2 = BoardAssemblies.Mscorlib(this.board2, "2.0.0.0");
            var devices = BoardAssemblies.Compile(this.board1, "Board.Devices", "1.0.0.0", "namespace Board.Devices { public class Led { } }", corlib1);

            // App references mscorlib 2.0 directly and mscorlib 1.0 through Board.Devices, which
            // is the mismatch both tests rely on.
            this.app = BoardAssemblies.Compile(Path.Combine(this.root, "app"), "App", "3.0.0.0", "namespace App { public class Program { public Board.Devices.Led Led; } }", corlib2, devices);
        }

        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        private DependencyCollection Resolve(Version deviceCorlib, params string[] searchFolders)
        {
            var hintPaths = new Dictionary<string, string>
            {
                ["mscorlib"] = Path.Combine(this.board1, "mscorlib.dll"),
                ["Board.Devices"] = Path.Combine(this.board1, "Board.Devices.dll")
            };

            // Both hint paths name board1's files, so mscorlib 2.0 can only come from a search
            // folder.
            return new DependencyResolver(hintPaths, searchFolders, deviceCorlib).Resolve(this.app, true);
        }

        [Fact]
        public void HintPathIsTakenOnlyForTheReferencedVersion_AndVersionConflictsAreReported()
        {
            // The hint path holds mscorlib 1.0: App's reference to 2.0 is not met by it.
            var missing = this.Resolve(null, this.board1);
            Assert.Contains(missing.Errors, e => e.StartsWith("The assembly 'mscorlib, Version=2.0.0.0") && e.EndsWith("cannot be found."));

            var resolved = this.Resolve(null, this.board1, this.board2);
            // ToDictionary also throws on a repeated version, so each mscorlib version must appear
            // exactly once here.
            var corlibs = resolved.Dependencies.Where(d => d.Name.Name == "mscorlib").ToDictionary(d => d.Name.Version.ToString(), d => d.Path);

            Assert.Equal(Path.Combine(this.board2, "mscorlib.dll"), corlibs["2.0.0.0"]);
            Assert.Equal(Path.Combine(this.board1, "mscorlib.dll"), corlibs["1.0.0.0"]);
            Assert.Equal(Path.Combine(this.board1, "Board.Devices.dll"), resolved.Dependencies.Single(d => d.Name.Name == "Board.Devices").Path);

            // Once board2 supplies 2.0 nothing is missing, so the conflict is the only error, and
            // each of its version lines names the assembly that asked for it.
            var conflict = Assert.Single(resolved.Errors);
            Assert.StartsWith("Version conflict: 'mscorlib'", conflict);
            Assert.Contains("2.0.0.0  <-  App", conflict);
            Assert.Contains("1.0.0.0  <-  Board.Devices", conflict);
        }

        [Fact]
        public void DeviceMscorlibIsPreferred_WhenOneOfItsVersionIsFound()
        {
            var resolved = this.Resolve(new Version(2, 0, 0, 0), this.board1, this.board2);

            Assert.True(resolved.Success, string.Join("\n", resolved.Errors));
            // Single means both references were served by the one mscorlib that matches the device
            // version.
            Assert.Equal(Path.Combine(this.board2, "mscorlib.dll"), resolved.Dependencies.Single(d => d.Name.Name == "mscorlib").Path);

            // No mscorlib of the device's version here: each reference keeps its own, and the conflict stays.
            Assert.False(this.Resolve(new Version(5, 0, 0, 0), this.board1, this.board2).Success);
        }
    }
}
