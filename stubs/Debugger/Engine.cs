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

        public Engine(PortDefinition port)
        {
            this.port = port;
        }

        /// <summary>
        /// Set for a TCA port, which has no application behind it to stop.
        /// </summary>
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
        /// Opens a TCA port: a new collection starts.
        /// </summary>
        public bool Start()
        {
            collected = null;
            return true;
        }

        /// <summary>
        /// Sends the assemblies (named with the prefix 's' for secured, any other for ordinary) as one deployment
        /// stream, which a TCA port keeps.
        /// </summary>
        public bool Deployment_Execute(List<KeyValuePair<string, byte[]>> assemblies, bool rebootAfterDeploy, Action<string> progress)
        {
            var blobs = assemblies.Select(a => new SimulatedBoard.Blob { Secure = a.Key.StartsWith("s"), Data = a.Value }).ToList();
            foreach (var a in assemblies)
                progress?.Invoke("Deploying " + a.Key.Substring(1) + "...");

            collected = DeploymentStream.Build(blobs);
            return true;
        }

        /// <summary>
        /// The deployment stream the TCA port collected; null before a deployment.
        /// </summary>
        public byte[] GetRawAssmBuffer() => collected;

        public Debugging_Deployment_Status.DeviceConfiguration GetDeviceConfiguration(ref string deviceName)
        {
            var board = Board();
            deviceName = board?.DeviceName ?? string.Empty;
            return new Debugging_Deployment_Status.DeviceConfiguration(
                new Debugging_Deployment_Status.SystemInfo { m_configuration = board?.Config ?? 0 });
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

        /// <summary>
        /// The answer to RequestFlag.Storage (the only request here): the regions from firstRegion on (regionCount
        /// of them, 0 for all) and the erase word.
        /// </summary>
        public Debugging_Deployment_Status.ReplyEx Deployment_GetStatus(Debugging_Deployment_Status.RequestFlag flags, uint firstRegion, uint regionCount)
        {
            var board = Board();
            if (board == null)
                return null;

            var regions = board.Regions.Skip((int)firstRegion).Take(regionCount == 0 ? int.MaxValue : (int)regionCount).ToList();
            return new Debugging_Deployment_Status.ReplyEx
            {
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

        /// <summary>
        /// Closes the port; what a TCA port collected goes with it.
        /// </summary>
        public void Dispose()
        {
            collected = null;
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
