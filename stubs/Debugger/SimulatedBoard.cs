// Stands in for a board that runs the .NET runtime: its firmware (reached over the debug port by the debugger
// library) and its loader (reached over a serial port by the loader library). Nothing here talks to hardware:
// each board is a plain text file that every command reads and writes, so that one run's effect is seen by the next.
//
// Board state file format
// -----------------------
// The folder named by the environment variable TINYCLR_SIM_BOARDS holds one file per board, "<port>.board".
// In firmware mode the board shows as the debug port "<port>" (USB); in loader mode as the loader serial port
// "<port>-loader". A change of the folder's files raises MFDeploy.OnDeviceListUpdate when the port list changes.
// The file holds lines "key: value"; lines starting with '#' at the top are kept, blank lines are skipped.
// Keys (all optional; the default follows in brackets; the keys marked * may repeat):
//   name: SC20260              HAL device name, also what the loader reports and the firmware store looks up [<port>]
//   manufacturer: MideVioronics  HAL manufacturer [MideVioronics]
//   core: 2.2.0.6000           HAL (core) build version [1.0.0.0]
//   firmware: 2.2.0.6000       firmware version; "none" once erased; anything not a version counts as corrupt [1.0.0.0]
//   loader: 2.0.4              loader version [1.0.0]
//   mode: firmware             firmware | loader [firmware]
//   running: yes               yes | no (the application paused) [yes]
//   speed: 115200              loader link speed: 921600 after IncreaseSpeed, back to 115200 on Disconnect,
//                              after an erase and when the loader starts [115200]
//   config: 0x00000000         configuration flags (Debugging_Deployment_Status.DeviceConfiguration), hex [0]
//   devicename: SC20260        device (friendly) name [the name]
//   rtc: 2026-12-18T10:00:00   the RTC as last set [2000-01-01T00:00:00]
//   rtcset: 2026-12-18T09:00:00Z  the wall time (UTC) it was set at; the RTC runs on from there [unset: stopped]
//   region: 0x08100000 0x00010000 16 no   * deployment region: address, sector size, sector count, secured yes|no
//                              [one region: 0x00000000 0x00010000 16 no]
//   eraseword: 0xFF            erase word of the deployment regions [0xFF]
//   assembly: mscorlib 2.2.0.6000  * an assembly of the firmware itself: name and version [none]
//   deployed: o <base64>       * a deployed assembly: o (ordinary) or s (secured), then the stand-in .pe in base64 [none]
//   output: <text>             * debug text the running application printed and no debugger has read yet [none]
// A stand-in .pe (written by the metadata tool's stand-in) is "TPE1", then with BinaryWriter: string name,
// string version, int32 resource count, then for each resource: string file name, int32 length, bytes.
// Sample: stubs/boards/SC20260.board.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace MideVioronics.TinyCLR.Debugger
{
    internal sealed class SimulatedBoard
    {
        internal const string FolderVariable = "TINYCLR_SIM_BOARDS";
        internal const string Extension = ".board";
        internal const string LoaderSuffix = "-loader";
        internal const int DefaultSpeed = 115200;
        internal const int HighSpeed = 921600;
        internal const string NoFirmware = "none";

        internal sealed class Region
        {
            public uint Address, SectorSize, SectorCount;
            public bool Secure;
        }

        internal sealed class Blob
        {
            public bool Secure;
            public byte[] Data;
        }

        readonly List<string> comments = new List<string>();

        public string Path { get; private set; }
        public string Port => System.IO.Path.GetFileNameWithoutExtension(Path);
        public string LoaderPort => Port + LoaderSuffix;

        public string Name, Manufacturer = "MideVioronics", Core = "1.0.0.0", Firmware = "1.0.0.0", Loader = "1.0.0";
        public string Mode = "firmware", DeviceName;
        public bool Running = true;
        public int Speed = DefaultSpeed;
        public uint Config;
        public DateTime Rtc = new DateTime(2000, 1, 1);
        public DateTime? RtcSetAt;
        public uint EraseWord = 0xFF;
        public List<Region> Regions = new List<Region>();
        public List<KeyValuePair<string, string>> Assemblies = new List<KeyValuePair<string, string>>();
        public List<Blob> Deployed = new List<Blob>();
        public List<string> Output = new List<string>();

        public bool IsLoader => Mode == "loader";

        static string Folder => Environment.GetEnvironmentVariable(FolderVariable);

        internal static string FolderIfPresent => !string.IsNullOrEmpty(Folder) && Directory.Exists(Folder) ? Folder : null;

        public static List<SimulatedBoard> All()
        {
            var folder = FolderIfPresent;
            if (folder == null)
                return new List<SimulatedBoard>();

            return Directory.GetFiles(folder, "*" + Extension)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(Load)
                .Where(b => b != null)
                .ToList();
        }

        public static SimulatedBoard ByLoaderPort(string port) => All().FirstOrDefault(b => b.IsLoader && b.LoaderPort == port);

        /// <summary>
        /// Null when the file is gone. Retries while another process is writing it.
        /// </summary>
        public static SimulatedBoard Load(string path)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        return null;

                    return Parse(path, File.ReadAllLines(path));
                }
                catch (IOException) when (attempt < 10)
                {
                    Thread.Sleep(50);
                }
            }
        }

        static SimulatedBoard Parse(string path, string[] lines)
        {
            var board = new SimulatedBoard { Path = path };
            var regions = new List<Region>();
            var seenKey = false;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("#"))
                {
                    if (!seenKey)
                        board.comments.Add(raw);
                    continue;
                }

                seenKey = true;
                var colon = line.IndexOf(':');
                if (colon < 0)
                    throw new InvalidDataException($"{path}: expected 'key: value', found '{line}'.");
                var key = line.Substring(0, colon).Trim().ToLowerInvariant();
                var value = line.Substring(colon + 1).Trim();
                var parts = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                switch (key)
                {
                    case "name": board.Name = value; break;
                    case "manufacturer": board.Manufacturer = value; break;
                    case "core": board.Core = value; break;
                    case "firmware": board.Firmware = value; break;
                    case "loader": board.Loader = value; break;
                    case "mode": board.Mode = value.ToLowerInvariant(); break;
                    case "running": board.Running = ParseYes(value); break;
                    case "speed": board.Speed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "config": board.Config = ParseHex(value); break;
                    case "devicename": board.DeviceName = value; break;
                    case "rtc": board.Rtc = DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); break;
                    case "rtcset": board.RtcSetAt = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); break;
                    case "eraseword": board.EraseWord = ParseHex(value); break;
                    case "region":
                        regions.Add(new Region
                        {
                            Address = ParseHex(parts[0]),
                            SectorSize = ParseHex(parts[1]),
                            SectorCount = uint.Parse(parts[2], CultureInfo.InvariantCulture),
                            Secure = parts.Length > 3 && ParseYes(parts[3])
                        });
                        break;
                    case "assembly": board.Assemblies.Add(new KeyValuePair<string, string>(parts[0], parts.Length > 1 ? parts[1] : "0.0.0.0")); break;
                    case "deployed": board.Deployed.Add(new Blob { Secure = parts[0] == "s", Data = Convert.FromBase64String(parts[1]) }); break;
                    case "output": board.Output.Add(value); break;
                    default: throw new InvalidDataException($"{path}: unknown key '{key}'.");
                }
            }

            board.Name = board.Name ?? board.Port;
            board.DeviceName = board.DeviceName ?? board.Name;
            board.Regions = regions.Count > 0 ? regions : new List<Region> { new Region { SectorSize = 0x10000, SectorCount = 16 } };
            return board;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var c in comments)
                sb.AppendLine(c);

            sb.AppendLine("name: " + Name);
            sb.AppendLine("manufacturer: " + Manufacturer);
            sb.AppendLine("core: " + Core);
            sb.AppendLine("firmware: " + Firmware);
            sb.AppendLine("loader: " + Loader);
            sb.AppendLine("mode: " + Mode);
            sb.AppendLine("running: " + (Running ? "yes" : "no"));
            sb.AppendLine("speed: " + Speed.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("config: 0x" + Config.ToString("X8"));
            sb.AppendLine("devicename: " + DeviceName);
            sb.AppendLine("rtc: " + Rtc.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            if (RtcSetAt.HasValue)
                sb.AppendLine("rtcset: " + RtcSetAt.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            foreach (var r in Regions)
                sb.AppendLine($"region: 0x{r.Address:X8} 0x{r.SectorSize:X8} {r.SectorCount} {(r.Secure ? "yes" : "no")}");
            sb.AppendLine("eraseword: 0x" + EraseWord.ToString("X2"));
            foreach (var a in Assemblies)
                sb.AppendLine($"assembly: {a.Key} {a.Value}");
            foreach (var d in Deployed)
                sb.AppendLine($"deployed: {(d.Secure ? "s" : "o")} {Convert.ToBase64String(d.Data)}");
            foreach (var o in Output)
                sb.AppendLine("output: " + o);

            // Written beside the file and moved over it, so that a reader never sees half of it.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, sb.ToString());
            if (File.Exists(Path))
                File.Replace(temp, Path, null);
            else
                File.Move(temp, Path);
        }

        static bool ParseYes(string value) => value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);

        static uint ParseHex(string value)
        {
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(2);
            return uint.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public DateTime RtcNow => RtcSetAt.HasValue ? Rtc + (DateTime.UtcNow - RtcSetAt.Value) : Rtc;

        public long Capacity => Regions.Sum(r => (long)r.SectorSize * r.SectorCount);

        /// <summary>
        /// The board's own assemblies, then those of the deployed application read from their .pe files.
        /// </summary>
        public List<KeyValuePair<string, string>> AllAssemblies()
        {
            var list = new List<KeyValuePair<string, string>>(Assemblies);
            foreach (var d in Deployed)
            {
                var pe = StandInPe.Read(d.Data);
                if (pe != null)
                    list.Add(pe.Value);
            }
            return list;
        }

        /// <summary>
        /// Writes a deployment stream into the deployment regions, replacing the application there.
        /// False when it is no deployment stream, holds something that is no assembly, or doesn't fit.
        /// </summary>
        public bool Deploy(byte[] stream, Action<long, long> progress)
        {
            var blobs = DeploymentStream.Parse(stream);
            if (blobs == null || blobs.Any(b => StandInPe.Read(b.Data) == null))
                return false;

            var total = blobs.Sum(b => (long)b.Data.Length);
            if (total > Capacity)
                return false;

            long written = 0;
            foreach (var b in blobs)
            {
                written += b.Data.Length;
                progress?.Invoke(written, total);
            }

            Deployed = blobs;
            Save();
            return true;
        }

        /// <summary>
        /// Undone by an erase all: the firmware, the application, the configuration and the device name.
        /// </summary>
        public void EraseAll()
        {
            Firmware = NoFirmware;
            Deployed.Clear();
            Output.Clear();
            Config = 0;
            DeviceName = Name;
            Speed = DefaultSpeed;
            Save();
        }
    }

    /// <summary>
    /// The stand-in .pe: "TPE1", then with BinaryWriter the assembly's name and version and its imported resources.
    /// </summary>
    internal static class StandInPe
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TPE1");

        public static KeyValuePair<string, string>? Read(byte[] data)
        {
            if (data == null || data.Length < Magic.Length || !data.Take(Magic.Length).SequenceEqual(Magic))
                return null;

            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data, Magic.Length, data.Length - Magic.Length)))
                {
                    var name = reader.ReadString();
                    var version = reader.ReadString();
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++)
                    {
                        reader.ReadString();
                        var length = reader.ReadInt32();
                        if (length < 0 || reader.ReadBytes(length).Length != length)
                            return null;
                    }
                    return new KeyValuePair<string, string>(name, version);
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The deployment stream, what a board receives when an application is deployed: "TDS1", int32 count of
    /// assemblies, then for each: int32 flags (1: secured), int32 length, the assembly's bytes. Whatever follows
    /// the last assembly (the padding of a .tca) is not read.
    /// </summary>
    internal static class DeploymentStream
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TDS1");

        public static byte[] Build(IEnumerable<SimulatedBoard.Blob> blobs)
        {
            var list = blobs.ToList();
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Magic);
                writer.Write(list.Count);
                foreach (var b in list)
                {
                    writer.Write(b.Secure ? 1 : 0);
                    writer.Write(b.Data.Length);
                    writer.Write(b.Data);
                }
            }
            return ms.ToArray();
        }

        public static List<SimulatedBoard.Blob> Parse(byte[] stream)
        {
            if (stream == null || stream.Length < 8 || !stream.Take(Magic.Length).SequenceEqual(Magic))
                return null;

            var reader = new BinaryReader(new MemoryStream(stream, Magic.Length, stream.Length - Magic.Length));
            var count = reader.ReadInt32();
            var list = new List<SimulatedBoard.Blob>();
            try
            {
                for (var i = 0; i < count; i++)
                {
                    var secure = (reader.ReadInt32() & 1) != 0;
                    var length = reader.ReadInt32();
                    if (length < 0 || length > stream.Length)
                        return null;
                    var data = reader.ReadBytes(length);
                    if (data.Length != length)
                        return null;
                    list.Add(new SimulatedBoard.Blob { Secure = secure, Data = data });
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            return list;
        }
    }
}
