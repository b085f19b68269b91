using System;
using System.IO;
using System.Linq;
using System.Text;
using MideVioronics.TinyCLR.Config;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.Config
{
    [CollectionDefinition("SimulatedBoards")]
    public class SimulatedBoardsCollection
    {
    }

    /// <summary>
    /// A temporary folder of simulated boards, named by TINYCLR_SIM_BOARDS while it lives. Each board is a file
    /// "port.board" of "key: value" lines, as stubs/Debugger/SimulatedBoard.cs describes. Test classes that use it
    /// belong in the "SimulatedBoards" collection.
    /// </summary>
    public sealed class SimulatedBoards : IDisposable
    {
        private const string Variable = "TINYCLR_SIM_BOARDS";

        /// <summary>
        /// An application key in the form the commands take.
        /// </summary>
        public const string Key = "00-11-22-33-44-55-66-77-88-99-AA-BB-CC-DD-EE-FF";

        private readonly string previous = Environment.GetEnvironmentVariable(Variable);

        public SimulatedBoards()
        {
            Folder = Path.Combine(Path.GetTempPath(), "boards-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable(Variable, Folder);
        }

        public string Folder { get; }

        /// <summary>
        /// A board in firmware mode holding mscorlib and the application BoardApp 1.0.0.0; lines add to it or
        /// replace its values (e.g. "mode: loader"). Gives the port the board shows as.
        /// </summary>
        public string Add(string port, params string[] lines)
        {
            var board = new[]
            {
                "name: " + port, "core: 2.2.0.6000", "firmware: 2.2.0.6000", "region: 0x90000000 0x00010000 16 no",
                "assembly: mscorlib 2.2.0.6000", "deployed: o " + Convert.ToBase64String(Pe("BoardApp", "1.0.0.0"))
            };
            File.WriteAllLines(Path.Combine(Folder, port + ".board"), board.Concat(lines));
            return lines.Contains("mode: loader") ? port + "-loader" : port;
        }

        /// <summary>
        /// The board file of the board added as port.
        /// </summary>
        public string State(string port) => File.ReadAllText(Path.Combine(Folder, port + ".board"));

        /// <summary>
        /// A stand-in .pe without resources.
        /// </summary>
        public static byte[] Pe(string name, string version)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes("TPE1"));
                writer.Write(name);
                writer.Write(version);
                writer.Write(0);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Runs the command line as Main does, giving its exit code and what it printed.
        /// </summary>
        public static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            var (console, error) = (Console.Out, Console.Error);
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                return CliRunner.RunAsync(args).GetAwaiter().GetResult();
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(error);
                output = writer.ToString();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, previous);
            Directory.Delete(Folder, true);
        }
    }
}
