/*
 * Runs the config CLI's board commands against two simulated boards, one running firmware and one
 * in loader mode, checking exit codes and text or JSON output, then checks the key, version,
 * device-tag and JSON helpers directly. The exit codes seen here are 0 for success, -1 for usage
 * or a declined prompt, -2 when no device is found, -3 when the board refuses, -4 for bad input
 * and -5 for an unexpected error.
 */
using System;
using System.IO;
using MideVioronics.TinyCLR.Config;
using Xunit;
using static MideVioronics.TinyCLR.Tests.Config.SimulatedBoards;

namespace MideVioronics.TinyCLR.Tests.Config
{
    [Collection("SimulatedBoards")]
    public class CliBoardCommandTests : IDisposable
    {
        private readonly SimulatedBoards boards = new SimulatedBoards();
        private readonly string board;
        private readonly string loader;

        /// <summary>
        /// xUnit builds the class anew for each test, so every test starts with a fresh firmware
        /// board and loader board, added in that order.
        /// </summary>
        public CliBoardCommandTests()
        {
            board = boards.Add("SC20260");
            loader = boards.Add("SC13048", "mode: loader");
        }

        public void Dispose() => boards.Dispose();

        [Fact]
        public void Ports_ListsTheBoards_NoneGivesConnectionError()
        {
            Assert.Equal(0, Run(out var output, "-cmd:ports"));
            // Ports are listed one per line in the order the boards were added; the command also
            // works without the -cmd: prefix.
            Assert.Equal(new[] { board, loader }, output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(0, Run(out output, "ports", "--json"));
            Assert.Equal("[{\"name\":\"" + board + "\"},{\"name\":\"" + loader + "\"}]", output.Trim());

            // While a second, empty set of simulated boards is alive no device is found, which
            // gives -2.
            using (new SimulatedBoards())
            {
                Assert.Equal(-2, Run(out output, "-cmd:ports"));
                Assert.Contains("No devices found.", output);
            }
        }

        [Fact]
        public void Ping_AnswersInFirmwareMode_FailsInLoaderMode()
        {
            Assert.Equal(0, Run(out var output, "-cmd:ping", "--port:" + board));
            Assert.Contains("Ping successful.", output);

            // A board in loader mode does not answer ping.
            Assert.Equal(-3, Run(out output, "-cmd:ping", "--port:" + loader));
        }

        [Fact]
        public void Info_PrintsTheDevice_AndBootloaderModeInTheLoader()
        {
            Assert.Equal(0, Run(out var output, "-cmd:info", "--port:" + board));
            Assert.Contains("device:       SC20260", output);
            Assert.Contains("firmware:     2.2.0.6000", output);
            Assert.Contains("mode:         firmware", output);

            Assert.Equal(0, Run(out output, "-cmd:device-info", "--port:" + board, "--json"));
            Assert.Equal("{\"device\":\"SC20260\",\"manufacturer\":\"MideVioronics\",\"firmware\":\"2.2.0.6000\",\"core\":\"2.2.0.6000\",\"mode\":\"firmware\"}", output.Trim());

            // In loader mode the board reports nothing but its mode.
            Assert.Equal(0, Run(out output, "-cmd:info", "--port:" + loader, "--json"));
            Assert.Equal("{\"mode\":\"bootloader\"}", output.Trim());
        }

        [Fact]
        public void Assemblies_ListsTheBoardsAssemblies()
        {
            Assert.Equal(0, Run(out var output, "-cmd:assemblies", "--port:" + board));
            Assert.Contains("mscorlib 2.2.0.6000", output);
            Assert.Contains("BoardApp 1.0.0.0", output);

            Assert.Equal(0, Run(out output, "-cmd:assemblies", "--port:" + board, "--json"));
            Assert.Contains("{\"name\":\"BoardApp\",\"version\":\"1.0.0.0\"}", output);
        }

        [Fact]
        public void EraseApp_AsksFirst_AndErasesTheApplication()
        {
            var input = Console.In;
            // Answering n to the prompt cancels with -1 and leaves the app in place; Console.In is
            // restored so later tests read the real input.
            Console.SetIn(new StringReader("n\n"));
            try
            {
                Assert.Equal(-1, Run(out var asked, "-cmd:erase-app", "--port:" + board));
                Assert.Contains("[y/N]", asked);
            }
            finally
            {
                Console.SetIn(input);
            }
            Run(out var output, "-cmd:assemblies", "--port:" + board);
            Assert.Contains("BoardApp", output);

            // --yes skips the prompt; the erase removes the app's assemblies while mscorlib stays.
            Assert.Equal(0, Run(out output, "-cmd:erase-app", "--port:" + board, "--yes"));
            Run(out output, "-cmd:assemblies", "--port:" + board);
            Assert.Contains("mscorlib", output);
            Assert.DoesNotContain("BoardApp", output);
        }

        [Fact]
        public void DeploymentMap_PrintsTheRegions()
        {
            Assert.Equal(0, Run(out var output, "-cmd:deployment-map", "--port:" + board));
            Assert.Contains("Region 1: Start=0x90000000, SectorSize=0x00010000, Count=0x00000010, Secured=No", output);

            Assert.Equal(0, Run(out output, "-cmd:deployment-map", "--port:" + board, "--json"));
            // The sector count is hex in the text form and a plain number in JSON.
            Assert.Equal("[{\"index\":1,\"address\":\"0x90000000\",\"sectorSize\":\"0x00010000\",\"sectorCount\":16,\"secured\":false}]", output.Trim());
        }

        [Fact]
        public void PauseResumeAndReboot_ActOnTheBoard()
        {
            Assert.Equal(0, Run(out _, "-cmd:pause", "--port:" + board));
            Assert.Contains("running: no", boards.State("SC20260"));

            Assert.Equal(0, Run(out _, "-cmd:resume", "--port:" + board));
            Assert.Contains("running: yes", boards.State("SC20260"));

            Run(out _, "-cmd:pause", "--port:" + board);
            // A cold reboot leaves the board running again even after a pause.
            Assert.Equal(0, Run(out var output, "-cmd:reboot", "--port:" + board, "--cold"));
            Assert.Contains("Cold reboot requested.", output);
            Assert.Contains("running: yes", boards.State("SC20260"));
        }

        [Fact]
        public void SetConfig_IsReadBackByGetConfig_UnknownDebugModeIsAnInputError()
        {
            Assert.Equal(0, Run(out _, "-cmd:set-config", "--port:" + board, "--name:Board2", "--enable-slow-clock", "--debug-mode:usb"));

            Assert.Equal(0, Run(out var output, "-cmd:get-config", "--port:" + board, "--json"));
            // Options not given to set-config come back false; only the name, slow clock and debug
            // mode were set.
            Assert.Equal("{\"name\":\"Board2\",\"enableExternalFlash\":false,\"enableExternalHeap\":false,\"disableDebugInterface\":false,\"enableSlowClock\":true,\"disableAppPin\":false,\"debugMode\":\"usb\"}", output.Trim());

            Assert.Equal(-4, Run(out output, "-cmd:set-config", "--port:" + board, "--debug-mode:jtag"));
        }

        [Fact]
        public void SetRtc_IsReadBackByGetRtc_BadTimesAreInputErrors()
        {
            Assert.Equal(0, Run(out _, "-cmd:set-rtc", "--port:" + board, "--time:2026-12-18T10:00:00"));

            Assert.Equal(0, Run(out var output, "-cmd:get-rtc", "--port:" + board, "--json"));
            Assert.StartsWith("{\"year\":2026,\"month\":12,\"day\":18,\"hour\":10,\"minute\":0,", output);

            // A time not in ISO form and a well-formed time the board does not take are both
            // refused with -4.
            Assert.Equal(-4, Run(out _, "-cmd:set-rtc", "--port:" + board, "--time:2026-12-18 10h"));
            Assert.Equal(-4, Run(out _, "-cmd:set-rtc", "--port:" + board, "--time:2100-01-01T00:00:00"));
        }

        [Fact]
        public void NoPort_TakesTheFirstWithAWarning()
        {
            Assert.Equal(0, Run(out var output, "-cmd:info"));
            // Without --port the first listed board is used, with a warning.
            Assert.Contains("Warning: No port specified. Using: " + board, output);
            Assert.Contains("device:       SC20260", output);
        }

        [Fact]
        public void StartOptions_HelpVersionUnknownCommandAndVerbose()
        {
            // No arguments print the banner and exit with -1; an unknown command prints the error
            // followed by the usage with its exit codes.
            Assert.Equal(-1, Run(out var output));
            Assert.StartsWith("TinyCLR Config CLI", output);
            Assert.Equal(0, Run(out output, "--help"));
            Assert.Contains("Exit codes:", output);
            Assert.Equal(0, Run(out output, "--version"));
            // --version prints the first three parts of the CLI assembly's version.
            Assert.StartsWith(typeof(CliRunner).Assembly.GetName().Version.ToString(3), output);

            Assert.Equal(-1, Run(out output, "-cmd:flash"));
            Assert.Contains("Error: Unknown command 'flash'.", output);
            Assert.Contains("Exit codes:", output);

            // A file shorter than the header can't be decrypted: an unexpected error, its stack only with --verbose.
            var file = Path.Combine(boards.Folder, "short.tca");
            File.WriteAllBytes(file, new byte[8]);
            Assert.Equal(-5, Run(out output, "-cmd:load-app", "--port:" + board, "--file:" + file, "--key:" + Key));
            Assert.DoesNotContain("DeviceConnection.AuthenticateApplication", output);
            Assert.Equal(-5, Run(out output, "-cmd:load-app", "--port:" + board, "--file:" + file, "--key:" + Key, "--verbose"));
            Assert.Contains("DeviceConnection.AuthenticateApplication", output);
        }

        [Fact]
        public void Keys_Are16HexPairsJoinedByDashes_PackedLittleEndian()
        {
            // Keys are checked without regard to case; dropping the first pair, using colons or a
            // non-hex digit all fail.
            Assert.True(ConfigHelpers.ValidateKey(Key.ToLowerInvariant()));
            Assert.False(ConfigHelpers.ValidateKey(Key.Substring(3)));
            Assert.False(ConfigHelpers.ValidateKey(Key.Replace('-', ':')));
            Assert.False(ConfigHelpers.ValidateKey("G" + Key.Substring(1)));

            // Each word is built from four consecutive pairs, the first pair in the lowest byte.
            Assert.Equal(new uint[] { 0x33221100, 0x77665544, 0xBBAA9988, 0xFFEEDDCC }, ConfigHelpers.ToKey32(Key));
        }

        [Fact]
        public void Versions_AreOneBytePerPart()
        {
            // Missing parts are zero and the first part takes the top byte, so 1.2 is 0x01020000.
            Assert.Equal(0x01020000u, ConfigHelpers.VersionStringToInteger("1.2"));
            Assert.Equal(new Version(255, 0, 7, 1), ConfigHelpers.IntegerToVersion(0xFF000701));
            // A part above 255 does not fit its byte and throws, as does a part that is not a
            // number.
            Assert.ThrowsAny<Exception>(() => ConfigHelpers.VersionStringToInteger("1.256.0.0"));
            Assert.ThrowsAny<Exception>(() => ConfigHelpers.VersionStringToInteger("1.x"));
        }

        [Fact]
        public void DeviceTags_NameTheBoardFamily()
        {
            Assert.Equal("SC20xxx", ConfigHelpers.DeviceTagToString(ConfigHelpers.DeviceTagFromName("SC20260")));
            // The board name is matched without regard to case.
            Assert.Equal("SC13xxx", ConfigHelpers.DeviceTagToString(ConfigHelpers.DeviceTagFromName("sc13048")));
            // A name of no known family gives tag 0, which turns back into null.
            Assert.Equal(0u, ConfigHelpers.DeviceTagFromName("G120"));
            Assert.Null(ConfigHelpers.DeviceTagToString(0));
        }

        [Fact]
        public void JsonWriter_EscapesStrings()
        {
            // Quotes, backslashes, newline, tab and control characters are escaped, a null value
            // is written bare and a Version as its string; commas between pairs come only from
            // explicit Comma calls.
            var json = new JsonWriter().BeginObject()
                .KeyValue("a\"b", "c\\d\n\t\u0001").Comma()
                .Property("n").ValueNull().Comma()
                .KeyValue("v", new Version(1, 2))
                .EndObject().ToString();

            Assert.Equal("{\"a\\\"b\":\"c\\\\d\\n\\t\\u0001\",\"n\":null,\"v\":\"1.2\"}", json);
        }
    }
}
