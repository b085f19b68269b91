/*
 * Checks the build step that turns .tcui screen files, XML whose root names a class, into C# code
 * that builds that class's element tree. The first test writes a small app project that imports
 * the build targets and runs a real dotnet build. It then loads the built assembly, inspects the
 * screens through reflection, and raises touches and property changes so the code-behind handlers
 * run. The theory and the resource test call the code generator directly through Generate, and the
 * last test drives the MSBuild task with a fake engine that records what it logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using MideVioronics.TinyCLR.UI;
using MideVioronics.TinyCLR.UI.BuildTasks;
using MideVioronics.TinyCLR.UI.Controls;
using MideVioronics.TinyCLR.UI.Input;
using MideVioronics.TinyCLR.UI.Media;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.BuildTasks
{
    public class GenerateTcuiScreensTests
    {
        /// <summary>
        /// The root's Class attribute names the generated class, named elements become fields,
        /// event attributes name code-behind methods, and element content such as the Button's Text
        /// becomes its child; Margin lists left, top, right, bottom, so the test reads 4 from
        /// Bottom.
        /// </summary>
        private const string MainScreen = @"<Canvas Class=""App.MainScreen"" Width=""320"" Height=""240"" Background=""Teal"">
  <Button Name=""OkButton"" Canvas.Left=""10"" Canvas.Top=""20"" Width=""80"" Click=""OkButton_Click""><Text TextContent=""OK"" /></Button>
  <Text Name=""Title"" TextContent=""Hello"" Foreground=""#FF8000"" />
  <TextBox Name=""Input"" Text=""abc"" PasswordChar=""*"" Margin=""1,2,3,4"" TextChanged=""Input_TextChanged"" />
  <CheckBox Name=""Check"" IsChecked=""true"" Unchecked=""Check_Unchecked"" />
</Canvas>";

        /// <summary>
        /// Uses MainScreen as an element by its short class name, so one screen is nested in
        /// another; Star:2 is a weighted row, a bare number is pixels, and a column with no Width
        /// is read back as Star with value 1.
        /// </summary>
        private const string SettingsScreen = @"<Grid Class=""App.Settings.SettingsScreen"" Background=""linear:Blue,Teal"">
  <Grid.RowDefinitions><RowDefinition Height=""Star:2"" /><RowDefinition Height=""Auto"" /></Grid.RowDefinitions>
  <Grid.ColumnDefinitions><ColumnDefinition Width=""100"" /><ColumnDefinition /></Grid.ColumnDefinitions>
  <ComboBox Name=""Choice"" Grid.Column=""1"" SelectionChanged=""Choice_SelectionChanged""><Item>One</Item><Item>Two</Item></ComboBox>
  <MainScreen Name=""Embedded"" Grid.Row=""1"" />
  <DockPanel Grid.Row=""1"" Grid.Column=""1""><Slider DockPanel.Dock=""Top"" Value=""2.5"" Orientation=""Vertical"" /></DockPanel>
</Grid>";

        /// <summary>
        /// Each constructor calls the generated InitializeComponent, and the handlers append to
        /// Seen or store the index, so the test can see which events reached them and in what
        /// order.
        /// </summary>
        private const string CodeBehind = @"using MideVioronics.TinyCLR.UI;
namespace App { public partial class MainScreen {
  public string Seen = """";
  public MainScreen() { InitializeComponent(); }
  void OkButton_Click(object s, RoutedEventArgs e) { Seen += ""click;""; }
  void Input_TextChanged(object s, MideVioronics.TinyCLR.UI.Controls.TextChangedEventArgs e) { Seen += ""text;""; }
  void Check_Unchecked(object s, RoutedEventArgs e) { Seen += ""unchecked;""; }
} }
namespace App.Settings { public partial class SettingsScreen {
  public int Selected = -1;
  public SettingsScreen() { InitializeComponent(); }
  void Choice_SelectionChanged(object s, MideVioronics.TinyCLR.UI.Controls.SelectionChangedEventArgs e) { Selected = e.SelectedIndex; }
} }";

        [Fact]
        public void AppBuildTurnsItsScreensIntoCodeThatBuildsTheirTree()
        {
            // A fresh folder for each run; everything under root is deleted in the finally block.
            var root = Path.Combine(Path.GetTempPath(), "tcui-app-" + Guid.NewGuid().ToString("N"));
            var dir = Directory.CreateDirectory(Path.Combine(root, "obj", "app")).FullName; // under a folder named obj, not the app's own
            try
            {
                var tasks = AppDomain.CurrentDomain.BaseDirectory; // the task, its .targets and the UI library are copied there
                // TcuiBuildTasks ends in a slash because the project puts it straight in front of
                // the library and targets file names.
                File.WriteAllText(Path.Combine(dir, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\">\n" +
                    "  <PropertyGroup><TargetFramework>netstandard2.0</TargetFramework><TcuiBuildTasks>" + tasks + "/</TcuiBuildTasks></PropertyGroup>\n" +
                    "  <ItemGroup><Reference Include=\"$(TcuiBuildTasks)MideVioronics.TinyCLR.UI.dll\" /></ItemGroup>\n" +
                    "  <Import Project=\"$(TcuiBuildTasks)MideVioronics.TinyCLR.UI.BuildTasks.targets\" />\n</Project>\n");
                // The screen in a subfolder checks that its generated file is written beside it
                // there.
                Directory.CreateDirectory(Path.Combine(dir, "Settings"));
                File.WriteAllText(Path.Combine(dir, "MainScreen.tcui"), MainScreen);
                File.WriteAllText(Path.Combine(dir, "Settings", "SettingsScreen.tcui"), SettingsScreen);
                File.WriteAllText(Path.Combine(dir, "Screens.cs"), CodeBehind);

                Build(dir);
                Assert.True(File.Exists(Path.Combine(dir, "MainScreen.tcui.g.cs")));
                Assert.True(File.Exists(Path.Combine(dir, "Settings", "SettingsScreen.tcui.g.cs")));

                var app = Assembly.LoadFrom(Path.Combine(dir, "bin", "Debug", "netstandard2.0", "App.dll"));
                // Creating the screen runs its constructor, so InitializeComponent has built the
                // whole tree, the embedded MainScreen included.
                var settings = (Grid)Activator.CreateInstance(app.GetType("App.Settings.SettingsScreen"));
                Assert.Equal(new[] { "Star2", "Auto1" }, settings.RowDefinitions.Select(r => r.Height.GridUnitType.ToString() + r.Height.Value));
                Assert.Equal(new[] { "Pixel100", "Star1" }, settings.ColumnDefinitions.Select(c => c.Width.GridUnitType.ToString() + c.Width.Value));
                Assert.Equal(255, ((LinearGradientBrush)settings.Background).StartColor.B);

                // Children keep document order: the ComboBox, then the embedded screen, then the
                // DockPanel.
                var choice = (ComboBox)settings.Children[0];
                Assert.Same(choice, Field(settings, "Choice"));
                Assert.Equal(new[] { "One", "Two" }, choice.Items);
                // Only Grid.Column was given for the ComboBox, so its row stays 0.
                Assert.Equal(new[] { 0, 1 }, new[] { Grid.GetRow(choice), Grid.GetColumn(choice) });
                // Setting the index raises SelectionChanged, whose handler copies e.SelectedIndex
                // into Selected.
                choice.SelectedIndex = 1;
                Assert.Equal(1, Field(settings, "Selected"));
                var slider = (Slider)((DockPanel)settings.Children[2]).Children[0];
                Assert.Equal(new object[] { Dock.Top, 2.5, Orientation.Vertical }, new object[] { DockPanel.GetDock(slider), slider.Value, slider.Orientation });

                var main = (Canvas)settings.Children[1];
                // The nested element is an instance of the other screen's own class, so its own
                // constructor built its four children.
                Assert.Equal("App.MainScreen", main.GetType().FullName);
                Assert.Same(main, Field(settings, "Embedded"));
                Assert.Equal(1, Grid.GetRow(main));
                Assert.Equal(new[] { 320, 240, 4 }, new[] { main.Width, main.Height, main.Children.Count });
                Assert.Equal(128, ((SolidColorBrush)main.Background).Color.G);

                var ok = (Button)Field(main, "OkButton");
                Assert.Same(ok, main.Children[0]);
                Assert.Equal(new[] { 10, 20, 80 }, new[] { Canvas.GetLeft(ok), Canvas.GetTop(ok), ok.Width });
                // The Text inside the Button became its Child.
                Assert.Equal("OK", ((Text)ok.Child).TextContent);
                var title = (Text)Field(main, "Title");
                Assert.Equal("Hello", title.TextContent);
                var orange = ((SolidColorBrush)title.Foreground).Color;
                Assert.Equal(new[] { 255, 128, 0 }, new int[] { orange.R, orange.G, orange.B });
                var input = (TextBox)Field(main, "Input");
                Assert.Equal(new object[] { "abc", '*', 4 }, new object[] { input.Text, input.PasswordChar, input.Margin.Bottom });
                var check = (CheckBox)Field(main, "Check");
                Assert.True(check.IsChecked);

                // A press and release on the button raise Click, setting Text raises TextChanged,
                // and a touch up on the checked CheckBox unchecks it; Seen must record the three
                // handlers in that order.
                ok.RaiseTouchDown(new TouchEventArgs(12, 22));
                ok.RaiseTouchUp(new TouchEventArgs(12, 22));
                input.Text = "abcd";
                check.RaiseTouchUp(new TouchEventArgs(1, 1));
                Assert.Equal("click;text;unchecked;", Field(main, "Seen"));

                // a screen renamed with its class and code-behind: its old .tcui.g.cs stays beside it and is not compiled
                File.Delete(Path.Combine(dir, "MainScreen.tcui"));
                File.WriteAllText(Path.Combine(dir, "HomeScreen.tcui"), MainScreen.Replace("MainScreen", "HomeScreen"));
                File.WriteAllText(Path.Combine(dir, "Settings", "SettingsScreen.tcui"), SettingsScreen.Replace("MainScreen", "HomeScreen"));
                File.WriteAllText(Path.Combine(dir, "Screens.cs"), CodeBehind.Replace("MainScreen", "HomeScreen"));
                Build(dir);
                // The second Build still has to exit with 0 while the old generated file stays on
                // disk, since the task leaves it in place.
                Assert.True(File.Exists(Path.Combine(dir, "MainScreen.tcui.g.cs")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Theory]
        [InlineData("<Canvas Class=\"A.B\"><Button></Canvas>", "not well-formed XML")]
        [InlineData("<Canvas Width=\"10\" />", "has no Class attribute")]
        [InlineData("<Canvas Class=\"A.B\" Width=\"wide\" />", "Width=\"wide\" is not a whole number (line 1)")]
        [InlineData("<Canvas Class=\"A.B\">\n<StackPanel Orientation=\"Sideways\" /></Canvas>", "is not one of Vertical, Horizontal (line 2)")]
        [InlineData("<Canvas Class=\"A.B\"><Gadget /></Canvas>", "unknown element <Gadget>")]
        [InlineData("<Canvas Class=\"A.B\"><Border><Text /><Text /></Border></Canvas>", "<Border> cannot hold <Text> (it holds one child)")]
        public void GenerateRejectsAScreenItCannotBuildAndSaysWhy(string tcui, string message)
        {
            var error = Assert.Throws<InvalidDataException>(() => Generate(tcui));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void GenerateTakesFontsAndImagesFromTheAppResourcesAndBlankValuesAsMissing()
        {
            // An empty Width and a Value of one space both come out as 0, TextBlock becomes a Text
            // control, and the image: background and the Font load their resources at run time
            // from the assembly of the screen's own class.
            var code = Generate("<Canvas Class=\"A.B\" Background=\"image:Sky\"><Text Font=\"Droid12\" />" +
                "<DataGrid><Column Label=\"L\" Width=\"\" /></DataGrid><Chart><Point Name=\"P\" Value=\" \" /></Chart><TextBlock Name=\"Legacy\" /></Canvas>");
            Assert.Contains("DataGridColumn(@\"L\", 0));", code);
            Assert.Contains("ChartPoint(@\"P\", 0d));", code);
            Assert.Contains("this.Legacy = new global::MideVioronics.TinyCLR.UI.Controls.Text();", code);
            Assert.Contains("this.Background = new global::MideVioronics.TinyCLR.UI.Media.ImageBrush(global::MideVioronics.TinyCLR.UI.Media.BitmapImage.FromResource(typeof(global::A.B).Assembly, @\"Sky\"));", code);
            Assert.Contains("element1.Font = global::MideVioronics.TinyCLR.UI.Media.Font.FromResource(typeof(global::A.B).Assembly, @\"Droid12\");", code);
        }

        [Fact]
        public void TaskSkipsAMissingScreenAndFailsOnAMalformedOne()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tcui-task-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var bad = Path.Combine(dir, "Bad.tcui");
                File.WriteAllText(bad, "<Canvas Class=\"A.B\">");
                var engine = new Engine();
                var task = new GenerateTcuiScreens { BuildEngine = engine, InputScreens = new ITaskItem[] { new TaskItem(Path.Combine(dir, "Gone.tcui")) } };
                // A path that does not exist is skipped with a message, Execute still returns true
                // and nothing is generated; a screen that is not well-formed XML makes it return
                // false with one error naming the file, and no .g.cs is written.
                Assert.True(task.Execute());
                Assert.Empty(task.GeneratedFiles);
                Assert.Contains(engine.Messages, m => m.StartsWith("Skipping missing TCUI file") && m.Contains("Gone.tcui"));

                // The same task and engine are reused, so Single also shows that the first run
                // logged no error.
                task.InputScreens = new ITaskItem[] { new TaskItem(bad) };
                Assert.False(task.Execute());
                Assert.StartsWith("TCUI (" + bad + "): not well-formed XML", Assert.Single(engine.Errors));
                Assert.False(File.Exists(Path.Combine(dir, "Bad.tcui.g.cs")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The generated code of one screen written alone in a folder of its own.
        private static string Generate(string tcui)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tcui-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "Screen.tcui"), tcui);
                // TcuiCodeGenerator.Generate takes a path, not text, so the screen must exist as a
                // file; its folder is removed in the finally block.
                return TcuiCodeGenerator.Generate(Path.Combine(dir, "Screen.tcui"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static void Build(string dir)
        {
            // --disable-build-servers keeps dotnet from leaving build server processes running
            // after the build.
            var build = Process.Start(new ProcessStartInfo("dotnet", "build -nologo --disable-build-servers")
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true,
                Environment = { ["TMPDIR"] = dir }, // the SDK's own temporary folders go with the app
            });
            // Standard output is read to its end before WaitForExit, since a full redirected pipe
            // would block the child and the wait would never end; on failure the output becomes
            // the assertion message.
            var output = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, output);
        }

        private static object Field(object screen, string name)
        {
            // Reads public and private instance fields alike, covering both generated element
            // fields and code-behind fields such as Seen; a name that is no field gives null from
            // GetField, and the call then throws NullReferenceException.
            return screen.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(screen);
        }

        // Collects what a task logs, as MSBuild would show it.
        private sealed class Engine : IBuildEngine
        {
            /// <summary>
            /// Messages gathers custom, message and warning events alike; only errors go to Errors,
            /// which the task test counts.
            /// </summary>
            public List<string> Messages { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
            public bool ContinueOnError => false;
            public int LineNumberOfTaskNode => 0;
            public int ColumnNumberOfTaskNode => 0;
            public string ProjectFileOfTaskNode => "App.csproj";

            /// <summary>
            /// Any request to build another project reports failure.
            /// </summary>
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;
            public void LogCustomEvent(CustomBuildEventArgs e) => this.Messages.Add(e.Message);
            public void LogErrorEvent(BuildErrorEventArgs e) => this.Errors.Add(e.Message);
            public void LogMessageEvent(BuildMessageEventArgs e) => this.Messages.Add(e.Message);
            public void LogWarningEvent(BuildWarningEventArgs e) => this.Messages.Add(e.Message);
        }
    }
}
