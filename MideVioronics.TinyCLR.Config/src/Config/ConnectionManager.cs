using System;
using System.Collections.Generic;
using System.Linq;
using MideVioronics.Bootloader.Interface;
using MideVioronics.TinyCLR.Debugger.Management;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Lists the connected boards, debug ports and loader serial ports alike, and opens a
    /// DeviceConnection on one of them.
    /// </summary>
    public class ConnectionManager
    {
        readonly IUserNotifier notifier;
        readonly MFDeploy deploy;
        readonly object sync = new object();
        List<string> cachedPorts = new List<string>();

        public event EventHandler DeviceListUpdated;

        public ConnectionManager(IUserNotifier notifier)
        {
            this.notifier = notifier;
            deploy = new MFDeploy();
            deploy.OnDeviceListUpdate += (s, e) =>
            {
                GetPorts();
                DeviceListUpdated?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Debug ports first, then the loader serial ports that are not debug ports too.
        /// </summary>
        public List<string> GetPorts()
        {
            lock (sync)
            {
                var ports = DebugPorts().Select(p => p.Name).ToList();
                ports.AddRange(SerialInterface.FindAvailableDevices().Except(ports));
                cachedPorts = ports;
                return ports;
            }
        }

        /// <summary>
        /// The list as of the last GetPorts or device list change.
        /// </summary>
        public List<string> GetCachedPorts()
        {
            lock (sync)
            {
                return cachedPorts.ToList();
            }
        }

        /// <summary>
        /// Null when the port can't be opened, or is neither a debug port nor a loader.
        /// </summary>
        public DeviceConnection Connect(string port)
        {
            var debugPort = DebugPorts().FirstOrDefault(p => p.Name == port);
            if (debugPort != null)
            {
                var device = deploy.Connect(debugPort);
                if (device == null) return null;

                if (!device.Connect(1000, false))
                {
                    device.Dispose();
                    return null;
                }

                return new DeviceConnection(device, debugPort, notifier);
            }

            var loader = new DeviceConnection(port, false, notifier);
            if (loader.IsLoader) return loader;

            loader.Dispose();

            // The loader answered only at the raised speed an earlier connection left it at, so
            // the constructor opened nothing.
            if (loader.DetectBaudrate_921600)
                (notifier ?? new GuiNotifier()).Warning("The loader on " + port + " still runs at 921600 baud. Reset the device and try again.", Text.Text_Caption_Warning);

            return null;
        }

        IEnumerable<MFPortDefinition> DebugPorts() => deploy.EnumPorts(TransportType.USB, TransportType.Serial);
    }
}
