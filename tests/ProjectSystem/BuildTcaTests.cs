/*
 * BoardAppProject is an xUnit class fixture built once for BuildTcaTests. It puts the stub tools
 * on PATH, compiles a board mscorlib and a Board.Devices library with BoardAssemblies, and writes
 * a working and a broken app project under a temporary Root. The tests drive the command line
 * through SimulatedBoards.Run: build-tca builds a .tca, tca-info checks it and load-app puts it on
 * a simulated board. Each step is judged by its exit code and printed text.
 */
using System;
using System.IO;
using System.Linq;
using MideVioronics.TinyCLR.Tests.Config;
using Xunit;
using static MideVioronics.TinyCLR.Tests.Config.SimulatedBoards;

namespace MideVioronics.TinyCLR.Tests.ProjectSystem
{
    // An app project as a board app is made: a class library on the board's mscorlib and a board library, both
    // referenced through HintPaths, with one embedded resource. build-tca builds it with the msbuild stand-in.
    public sealed class BoardAppProject : IDisposable
    {
        public BoardAppProject()
        {
            // stubs/bin goes first on PATH, so its tools are found before any others with the same
            // name. The check keeps it from being added twice when the fixture is built again in
            // the same process.
            var stubs = Path.Combine(FindRepository(), "stubs", "bin");
            if (!Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Contains(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }

            // Root is set by its initializer before this body runs, so it can be used here.
            var board = Path.Combine(this.Root, "board");
            var corlib = BoardAssemblies.Mscorlib(board, "1.0.0.0");
            BoardAssemblies.Compile(board, "Board.Devices", "1.0.0.0", "namespace Board.Devices { public class Led { } }", corlib);

            // Program has a field of type Led, so the build must resolve Board.Devices through its
            // HintPath.
            this.Project = Write("app", "namespace BoardApp { public class Program { public Board.Devices.Led Led; } }");
            File.WriteAllText(Path.Combine(this.Root, "app", "Strings.resx"),
                "<root><resheader name=\"resmimetype\"><value>text/microsoft-resx</value></resheader>" +
                "<data name=\"Greeting\" xml:space=\"preserve\"><value>Hello board</value></data></root>");

            // A field with a type but no name fails to compile, giving the error CS text that
            // BuildTca_ErrorExits expects.
            this.BrokenProject = Write("broken", "namespace BoardApp { public class Program { Board.Devices.Led } }");
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "build-tca-" + Guid.NewGuid().ToString("N"));

        public string Project { get; }

        public string BrokenProject { get; }

        private string Write(string folder, string source)
        {
            var project = Path.Combine(this.Root, folder, "BoardApp.csproj");
            Directory.CreateDirectory(Path.GetDirectoryName(project));

            File.WriteAllText(Path.Combine(this.Root, folder, "Program.cs"), "[assembly: System.Reflection.AssemblyVersion(\"1.2.0.0\")]\n" + source);
            // NoStdLib and DisableImplicitFrameworkReferences leave only the two HintPath
            // references. GenerateAssemblyInfo is off because Program.cs already carries
            // AssemblyVersion, and the target framework attribute is off because the tiny mscorlib
            // lacks that type. The HintPaths are relative to Root/app or Root/broken.
            File.WriteAllText(project, @"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup>
    <TargetFramework>netstandard2.0</TargetFramework>
    <NoStdLib>true</NoStdLib>
    <DisableImplicitFrameworkReferences>true</DisableImplicitFrameworkReferences>
    <GenerateAssemblyInfo>false</GenerateAssemblyInfo>
    <GenerateTargetFrameworkAttribute>false</GenerateTargetFrameworkAttribute>
  </PropertyGroup>
  <ItemGroup>
    <Reference Include=""mscorlib""><HintPath>../board/mscorlib.dll</HintPath></Reference>
    <Reference Include=""Board.Devices""><HintPath>../board/Board.Devices.dll</HintPath></Reference>
  </ItemGroup>
</Project>");

            return project;
        }

        /// <summary>
        /// Walks up from the test binaries' folder to the first folder that contains
        /// stubs/bin/where.
        /// </summary>
        private static string FindRepository()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "bin", "where")))
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }
    }

    /// <summary>
    /// xUnit runs the tests in one collection one at a time. This matters because Run swaps the
    /// process-wide Console writers and SimulatedBoards sets an environment variable.
    /// </summary>
    [Collection("SimulatedBoards")]
    public class BuildTcaTests : IClassFixture<BoardAppProject>
    {
        private readonly BoardAppProject app;

        public BuildTcaTests(BoardAppProject app)
        {
            this.app = app;
        }

        // Runs the command line as Main does; fails with what it printed unless it succeeds.
        private static string Succeeds(params string[] args)
        {
            var code = Run(out var log, args);
            Assert.True(code == 0, log);
            return log;
        }

        [Fact]
        public void BuildTca_PacksTheApp_AndLoadAppPutsItOnABoard()
        {
            // Output goes under Root, so the fixture's Dispose removes it.
            var output = Path.Combine(this.app.Root, "out");

            Succeeds("-cmd:build-tca", "--project:" + this.app.Project, "--key:" + Key, "--version:1.0.0.1", "--out:" + output);
            Assert.True(File.Exists(Path.Combine(output, "BoardApp.bin")));
            Assert.True(File.Exists(Path.Combine(output, "BoardApp.key.txt")));

            var tca = Path.Combine(output, "BoardApp.tca");
            Assert.Contains("key check:   valid", Succeeds("-cmd:tca-info", "--file:" + tca, "--key:" + Key));

            using (var boards = new SimulatedBoards())
            {
                var port = boards.Add("SC20260");

                // After load-app the board lists BoardApp at its AssemblyVersion and the
                // referenced Board.Devices, which the simulated board did not hold before.
                Succeeds("-cmd:load-app", "--port:" + port, "--file:" + tca, "--key:" + Key);
                var assemblies = Succeeds("-cmd:assemblies", "--port:" + port);
                Assert.Contains("BoardApp 1.2.0.0", assemblies);
                Assert.Contains("Board.Devices 1.0.0.0", assemblies);
            }
        }

        [Fact]
        public void BuildTca_TakesKeyAndVersionFromTcaJson_ElseARandomKeyAnd0001()
        {
            var tcaJson = Path.Combine(Path.GetDirectoryName(this.app.Project), "tca.json");
            var defaults = Path.Combine(this.app.Root, "defaults");
            var configured = Path.Combine(this.app.Root, "configured");

            Succeeds("-cmd:build-tca", "--project:" + this.app.Project, "--out:" + defaults);
            Assert.StartsWith("Version: 0.0.0.1", File.ReadAllText(Path.Combine(defaults, "BoardApp.key.txt")));
            Assert.Equal(-3, Run(out var log, "-cmd:tca-info", "--file:" + Path.Combine(defaults, "BoardApp.tca"), "--key:" + Key));

            // tca.json sits beside the project that every test in the class shares, so finally
            // deletes it to keep the other tests on the defaults.
            File.WriteAllText(tcaJson, "{ \"AppKey\": \"" + Key + "\", \"AppVersion\": \"2.3.4.5\" }");
            try
            {
                Succeeds("-cmd:build-tca", "--project:" + this.app.Project, "--out:" + configured);
                log = Succeeds("-cmd:tca-info", "--file:" + Path.Combine(configured, "BoardApp.tca"), "--key:" + Key);
                Assert.Contains("version:     2.3.4.5", log);
                Assert.Contains("key check:   valid", log);
            }
            finally
            {
                File.Delete(tcaJson);
            }
        }

        [Fact]
        public void BuildTca_ErrorExits()
        {
            // No --project gives -4. A missing project file or a failed build gives -3 with a
            // message, and a failed build also shows the compiler errors.
            Assert.Equal(-4, Run(out var log, "-cmd:build-tca"));

            Assert.Equal(-3, Run(out log, "-cmd:build-tca", "--project:" + Path.Combine(this.app.Root, "none.csproj")));
            Assert.Contains("Invalid project path.", log);

            Assert.Equal(-3, Run(out log, "-cmd:build-tca", "--project:" + this.app.BrokenProject));
            Assert.Contains("Build failed.", log);
            Assert.Contains("error CS", log);
        }
    }
}
