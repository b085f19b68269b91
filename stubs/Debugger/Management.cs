// Stands in for the board maker's debugger library, its device management part
// (MideVioronics.TinyCLR.Debugger.Management): finding boards on their debug ports and working with one. The boards
// are the simulated ones of SimulatedBoard.cs, each a file in the folder named by TINYCLR_SIM_BOARDS.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MideVioronics.TinyCLR.Debugger.WireProtocol.Commands;

namespace MideVioronics.TinyCLR.Debugger.Management
{
    public enum TransportType
    {
        Serial,
        USB
    }

    public enum PingConnectionType
    {
        NoConnection,
        TinyClrDebugEngine
    }

    public enum EraseOptions
    {
        Deployment
    }

    public class DebugOutputEventArgs : EventArgs
    {
        public DebugOutputEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class MFPortDefinition
    {
        internal MFPortDefinition(string name, string port, TransportType transport)
        {
            Name = name;
            Port = port;
            Transport = transport;
        }

        public string Name { get; }
        public string Port { get; }
        public TransportType Transport { get; }
    }

    /// <summary>
    /// Finds the boards on their debug ports: every simulated board in firmware mode shows as a USB port named by its
    /// file. OnDeviceListUpdate is raised when a change in the boards' folder changes the list of ports.
    /// </summary>
    public class MFDeploy
    {
        readonly FileSystemWatcher watcher;
        string lastList;

        public event EventHandler OnDeviceListUpdate;

        public MFDeploy()
        {
            lastList = PortList();
            var folder = SimulatedBoard.FolderIfPresent;
            if (folder == null)
                return;

            watcher = new FileSystemWatcher(folder, "*" + SimulatedBoard.Extension);
            watcher.Created += (s, e) => FolderChanged();
            watcher.Changed += (s, e) => FolderChanged();
            watcher.Deleted += (s, e) => FolderChanged();
            watcher.Renamed += (s, e) => FolderChanged();
            watcher.EnableRaisingEvents = true;
        }

        void FolderChanged()
        {
            var list = PortList();
            if (Interlocked.Exchange(ref lastList, list) != list)
                OnDeviceListUpdate?.Invoke(this, EventArgs.Empty);
        }

        static string PortList() =>
            string.Join("\n", SimulatedBoard.All().Select(b => b.IsLoader ? b.LoaderPort : b.Port));

        public ReadOnlyCollection<MFPortDefinition> EnumPorts(params TransportType[] transports) =>
            SimulatedBoard.All()
                .Where(b => !b.IsLoader && transports.Contains(TransportType.USB))
                .Select(b => new MFPortDefinition(b.Port, b.Path, TransportType.USB))
                .ToList()
                .AsReadOnly();

        /// <summary>
        /// A device on the port, to be connected; null when no board is there.
        /// </summary>
        public MFDevice Connect(MFPortDefinition port) => File.Exists(port.Port) ? new MFDevice(port) : null;
    }

    /// <summary>
    /// A board reached over its debug port.
    /// </summary>
    public class MFDevice : IDisposable
    {
        public interface IAssemblyInfo
        {
            string Name { get; }
            Version Version { get; }
        }

        sealed class AssemblyInfo : IAssemblyInfo
        {
            public string Name { get; set; }
            public Version Version { get; set; }
        }

        /// <summary>
        /// What the board reports of itself.
        /// </summary>
        public sealed class DeviceInfo
        {
            public string HalDeviceName { get; internal set; }
            public string HalManufacturerName { get; internal set; }
            public Version HalBuildVersion { get; internal set; }
            public Version SolutionBuildVersion { get; internal set; }
            public IEnumerable<IAssemblyInfo> Assemblies { get; internal set; }
        }

        public delegate void OnProgressHandler(long value, long total, string status);

        public event EventHandler<DebugOutputEventArgs> OnDebugText;
        public event OnProgressHandler OnProgress;

        readonly MFPortDefinition port;
        Timer outputTimer;

        internal MFDevice(MFPortDefinition port)
        {
            this.port = port;
            DbgEngine = new Engine(new BoardPortDefinition(port.Port));
        }

        public Engine DbgEngine { get; }

        /// <summary>
        /// Asked of the board each time it is read.
        /// </summary>
        public DeviceInfo MFDeviceInfo
        {
            get
            {
                var board = Board() ?? throw new IOException($"The device on '{port.Name}' does not answer.");
                return new DeviceInfo
                {
                    HalDeviceName = board.Name,
                    HalManufacturerName = board.Manufacturer,
                    HalBuildVersion = ParseVersion(board.Core),
                    SolutionBuildVersion = ParseVersion(board.Firmware),
                    Assemblies = board.AllAssemblies()
                        .Select(a => new AssemblyInfo { Name = a.Key, Version = ParseVersion(a.Value) })
                        .ToList()
                };
            }
        }

        /// <summary>
        /// Waits up to the timeout for the board's firmware to answer; once connected, the debug text its application
        /// prints is handed on through OnDebugText.
        /// </summary>
        public bool Connect(int timeoutMilliseconds, bool force)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (Board() == null)
            {
                if (DateTime.UtcNow >= until)
                    return false;
                Thread.Sleep(50);
            }

            outputTimer = outputTimer ?? new Timer(_ => ReadOutput(), null, 200, 200);
            return true;
        }

        void ReadOutput()
        {
            if (OnDebugText == null)
                return;

            var board = Board();
            if (board == null || !board.Running || board.Output.Count == 0)
                return;

            var lines = board.Output.ToList();
            board.Output.Clear();
            board.Save();
            foreach (var line in lines)
                OnDebugText?.Invoke(this, new DebugOutputEventArgs(line + "\n"));
        }

        public PingConnectionType Ping() => Board() != null ? PingConnectionType.TinyClrDebugEngine : PingConnectionType.NoConnection;

        /// <summary>
        /// Restarts the firmware, and with it the application (also a paused one).
        /// </summary>
        public void Reboot(bool coldBoot)
        {
            var board = Board();
            if (board == null)
                return;

            board.Running = true;
            board.Save();
        }

        /// <summary>
        /// The board leaves its firmware for the loader: the debug port goes, the loader's serial port comes.
        /// </summary>
        public Task RebootToBootloaderAsync()
        {
            var board = Board();
            if (board != null)
            {
                board.Mode = "loader";
                board.Speed = SimulatedBoard.DefaultSpeed;
                board.Save();
            }
            return Task.CompletedTask;
        }

        public bool Erase(EraseOptions options)
        {
            var board = Board();
            if (board == null)
                return false;

            if (options == EraseOptions.Deployment)
                board.Deployed.Clear();
            board.Save();
            return true;
        }

        /// <summary>
        /// Writes a deployment stream (as MFApplicationDeployment reads one back) into the deployment regions.
        /// </summary>
        public bool Deploy(byte[] deployment)
        {
            var board = Board();
            return board != null && board.Deploy(deployment, (done, total) => OnProgress?.Invoke(done, total, "Deploying " + done + "/" + total));
        }

        /// <summary>
        /// Deploys a file holding a deployment stream, as Intel HEX text or as its bytes; the entry point is the
        /// address it is written at.
        /// </summary>
        public bool Deploy(string file, string signatureFile, ref uint entryPoint)
        {
            var data = File.ReadAllBytes(file);
            var address = Board()?.Regions.FirstOrDefault()?.Address ?? 0;
            if (data.Length > 0 && data[0] == ':')
                data = IntelHex.Read(Encoding.ASCII.GetString(data), out address);
            if (data == null || !Deploy(data))
                return false;

            entryPoint = address;
            return true;
        }

        internal void ReportProgress(long value, long total, string status) => OnProgress?.Invoke(value, total, status);

        internal SimulatedBoard Board() => DbgEngine.Board();

        static Version ParseVersion(string text) => Version.TryParse(text, out var v) ? v : new Version(0, 0, 0, 0);

        public void Dispose()
        {
            outputTimer?.Dispose();
            outputTimer = null;
            DbgEngine.Dispose();
        }
    }

    /// <summary>
    /// Reads back the application deployed on a board.
    /// </summary>
    public class MFApplicationDeployment
    {
        readonly MFDevice device;

        public MFApplicationDeployment(MFDevice device)
        {
            this.device = device;
        }

        public class MFApplicationDeploymentData
        {
            /// <summary>
            /// The deployment stream, as MFDevice.Deploy takes it.
            /// </summary>
            public byte[] BinaryData { get; internal set; }

            /// <summary>
            /// The same as Intel HEX text, at the address of the first deployment region.
            /// </summary>
            public byte[] HexData { get; internal set; }
        }

        public MFApplicationDeploymentData CreateDeploymentData()
        {
            var board = device.Board() ?? throw new IOException("The device does not answer.");
            var total = board.Deployed.Sum(d => (long)d.Data.Length);
            long read = 0;
            foreach (var d in board.Deployed)
            {
                read += d.Data.Length;
                device.ReportProgress(read, total, "Reading application...");
            }

            var binary = DeploymentStream.Build(board.Deployed);
            var address = board.Regions.FirstOrDefault()?.Address ?? 0;
            return new MFApplicationDeploymentData
            {
                BinaryData = binary,
                HexData = Encoding.ASCII.GetBytes(IntelHex.Write(binary, address))
            };
        }
    }

    /// <summary>
    /// Intel HEX: 16 data bytes a record, extended linear address records, an end record.
    /// </summary>
    internal static class IntelHex
    {
        public static string Write(byte[] data, uint address)
        {
            var sb = new StringBuilder();
            uint upper = uint.MaxValue;
            for (var i = 0; i < data.Length; i += 16)
            {
                var at = address + (uint)i;
                if (at >> 16 != upper)
                {
                    upper = at >> 16;
                    Record(sb, 0, 4, new[] { (byte)(upper >> 8), (byte)upper });
                }
                Record(sb, (ushort)at, 0, data.Skip(i).Take(16).ToArray());
            }
            Record(sb, 0, 1, new byte[0]);
            return sb.ToString();
        }

        static void Record(StringBuilder sb, ushort offset, byte type, byte[] bytes)
        {
            var record = new List<byte> { (byte)bytes.Length, (byte)(offset >> 8), (byte)offset, type };
            record.AddRange(bytes);
            record.Add((byte)(-record.Sum(b => b) & 0xFF));
            sb.Append(':').Append(string.Concat(record.Select(b => b.ToString("X2")))).Append("\r\n");
        }

        /// <summary>
        /// The data of the records, from the first data address on; null when a record is malformed.
        /// </summary>
        public static byte[] Read(string text, out uint start)
        {
            var bytes = new SortedDictionary<uint, byte>();
            uint upper = 0;
            start = 0;
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
                    return null;

                var record = new byte[(line.Length - 1) / 2];
                for (var i = 0; i < record.Length; i++)
                    record[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (record.Length != record[0] + 5 || (record.Sum(b => b) & 0xFF) != 0)
                    return null;

                var offset = (uint)(record[1] << 8 | record[2]);
                switch (record[3])
                {
                    case 0:
                        for (var i = 0; i < record[0]; i++)
                            bytes[(upper << 16) + offset + (uint)i] = record[4 + i];
                        break;
                    case 4:
                        upper = (uint)(record[4] << 8 | record[5]);
                        break;
                }
            }

            if (bytes.Count == 0)
                return new byte[0];

            start = bytes.Keys.First();
            var data = new byte[bytes.Keys.Last() - start + 1];
            foreach (var b in bytes)
                data[b.Key - start] = b.Value;
            return data;
        }
    }
}
