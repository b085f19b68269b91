// Stands in for the board maker's debugger library: its debug engine (MideVioronics.TinyCLR.Debugger.Engine) and
// port definitions. An engine talks to a simulated board (SimulatedBoard.cs) through a debug port, or to a TCA port
// (PortDefinitions.PortDefinition_Tca), which no board is behind: it collects the deployment stream that a board
// would receive, for GetRawAssmBuffer to hand back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MideVioronics.TinyCLR.Debugger.WireProtocol.Commands;

namespace MideVioronics.TinyCLR.Debugger
{
    /// <summary>
    /// A port an engine can talk through.
    /// </summary>
    public abstract class PortDefinition
    {
        protected PortDefinition(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    /// <summary>
    /// The debug port of a simulated board, named by its state file.
    /// </summary>
    internal sealed class BoardPortDefinition : PortDefinition
    {
        public BoardPortDefinition(string path) : base(System.IO.Path.GetFileNameWithoutExtension(path))
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class Engine : IDisposable
    {
        readonly PortDefinition port;
        byte[] collected;
        bool started;

        public Engine(PortDefinition port)
        {
            this.port = port;
        }

        public bool StopDebuggerOnConnect { get; set; }

        /// <summary>
        /// The board's real-time clock, one field per part.
        /// </summary>
        public struct RtcDateTime
        {
            public uint Year;
            public uint Month;
            public uint Day;
            public uint Hour;
            public uint Minute;
            public uint Second;

            internal RtcDateTime(DateTime t)
            {
                Year = (uint)t.Year;
                Month = (uint)t.Month;
                Day = (uint)t.Day;
                Hour = (uint)t.Hour;
                Minute = (uint)t.Minute;
                Second = (uint)t.Second;
            }

            public override string ToString() =>
                string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", Year, Month, Day, Hour, Minute, Second);
        }

        /// <summary>
        /// Opens the port: a TCA port starts a new collection; a board's port answers when the board runs its firmware.
        /// When StopDebuggerOnConnect is set, a board's application is paused on connecting.
        /// </summary>
        public bool Start()
        {
            collected = null;
            if (port is BoardPortDefinition)
            {
                var board = Board();
                started = board != null;
                if (started && StopDebuggerOnConnect && board.Running)
                {
                    board.Running = false;
                    board.Save();
                }
            }
            else
            {
                started = true;
            }
            return started;
        }

        /// <summary>
        /// Sends the assemblies (named with the prefix 's' for secured, any other for ordinary) as one deployment
        /// stream: a board writes it into its deployment regions, a TCA port keeps it.
        /// </summary>
        public bool Deployment_Execute(List<KeyValuePair<string, byte[]>> assemblies, bool rebootAfterDeploy, Action<string> progress)
        {
            if (!started && !Start())
                return false;

            var blobs = assemblies.Select(a => new SimulatedBoard.Blob { Secure = a.Key.StartsWith("s"), Data = a.Value }).ToList();
            var stream = DeploymentStream.Build(blobs);
            foreach (var a in assemblies)
                progress?.Invoke("Deploying " + a.Key.Substring(1) + "...");

            if (!(port is BoardPortDefinition))
            {
                collected = stream;
                return true;
            }

            var board = Board();
            if (board == null || !board.Deploy(stream, null))
                return false;
            if (rebootAfterDeploy)
            {
                board.Running = true;
                board.Save();
            }
            return true;
        }

        /// <summary>
        /// The deployment stream the TCA port collected; null before a deployment.
        /// </summary>
        public byte[] GetRawAssmBuffer() => collected;

        public Debugging_Deployment_Status.DeviceConfiguration GetDeviceConfiguration(ref string deviceName)
        {
            var board = Board();
            var info = new Debugging_Deployment_Status.SystemInfo();
            if (board != null)
            {
                info.m_configuration = board.Config;
                info.m_deviceName = board.DeviceName;
            }

            deviceName = info.m_deviceName;
            return new Debugging_Deployment_Status.DeviceConfiguration(info);
        }

        /// <summary>
        /// Sets configuration bits. False when a set bit would be cleared, when the name is changed without the change
        /// name bit or a second time, or when the name isn't 1 to 31 letters and digits.
        /// </summary>
        public bool SetDeviceConfiguration(Debugging_Deployment_Status.DeviceConfiguration configuration, string deviceName)
        {
            var board = Board();
            if (board == null)
                return false;

            uint requested = configuration;
            uint changeName = Debugging_Deployment_Status.DeviceConfiguration.CONFIG_CHANGE_NAME;
            if ((board.Config & ~requested) != 0)
                return false;

            if (deviceName != board.DeviceName)
            {
                if ((requested & changeName) == 0 || (board.Config & changeName) != 0)
                    return false;
                if (string.IsNullOrEmpty(deviceName) || deviceName.Length > 31 || !deviceName.All(char.IsLetterOrDigit))
                    return false;
                board.DeviceName = deviceName;
            }

            board.Config = requested;
            board.Save();
            return true;
        }

        public bool GetRtcDateTime(ref RtcDateTime value)
        {
            var board = Board();
            if (board == null)
                return false;

            value = new RtcDateTime(board.RtcNow);
            return true;
        }

        /// <summary>
        /// The clock holds years 2000 to 2099; it runs on from the time set.
        /// </summary>
        public bool SetRtcDateTime(uint year, uint month, uint day, uint hour, uint minute, uint second, ref RtcDateTime readback)
        {
            var board = Board();
            if (board == null || year < 2000 || year > 2099)
                return false;

            DateTime time;
            try
            {
                time = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second);
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }

            board.Rtc = time;
            board.RtcSetAt = DateTime.UtcNow;
            board.Save();
            readback = new RtcDateTime(board.RtcNow);
            return true;
        }

        public Debugging_Deployment_Status.Reply Deployment_GetStatus(Debugging_Deployment_Status.RequestFlag flags, uint firstRegion, uint regionCount)
        {
            var board = Board();
            if (board == null)
                return null;

            var regions = board.Regions.Skip((int)firstRegion).Take(regionCount == 0 ? int.MaxValue : (int)regionCount).ToList();
            var start = board.Regions.Count > 0 ? board.Regions[0].Address : 0;
            var length = (uint)Math.Min(uint.MaxValue, board.Capacity);

            if ((flags & Debugging_Deployment_Status.RequestFlag.Storage) == 0)
                return new Debugging_Deployment_Status.Reply { m_entryPoint = start, m_storageStart = start, m_storageLength = length };

            return new Debugging_Deployment_Status.ReplyEx
            {
                m_entryPoint = start,
                m_storageStart = start,
                m_storageLength = length,
                m_eraseWord = board.EraseWord,
                m_data = regions.Select(r => new Debugging_Deployment_Status.FlashSector
                {
                    m_Address = r.Address,
                    m_SectorSize = r.SectorSize,
                    m_SectorCount = r.SectorCount,
                    m_Secure = r.Secure ? 1u : 0u
                }).ToArray()
            };
        }

        public bool PauseExecution() => SetRunning(false);

        public bool ResumeExecution() => SetRunning(true);

        bool SetRunning(bool running)
        {
            var board = Board();
            if (board == null)
                return false;

            board.Running = running;
            board.Save();
            return true;
        }

        public void Dispose()
        {
            started = false;
        }

        /// <summary>
        /// The board behind a debug port while it runs its firmware; null otherwise.
        /// </summary>
        internal SimulatedBoard Board()
        {
            var board = port is BoardPortDefinition p ? SimulatedBoard.Load(p.Path) : null;
            return board != null && !board.IsLoader ? board : null;
        }
    }
}

namespace MideVioronics.TinyCLR.Debugger.PortDefinitions
{
    /// <summary>
    /// A port with no board behind it that collects the deployment stream for a .tca, one for each board family.
    /// </summary>
    public class PortDefinition_Tca : PortDefinition
    {
        PortDefinition_Tca(string family) : base("TCA (" + family + ")")
        {
        }

        public static PortDefinition[] EnumeratePorts() => new PortDefinition[]
        {
            new PortDefinition_Tca("SC20xxx"),
            new PortDefinition_Tca("SC13xxx")
        };
    }
}
