// Stands in for the board maker's debugger library, its wire protocol's deployment status command
// (MideVioronics.TinyCLR.Debugger.WireProtocol.Commands): the board's configuration flags and its deployment map,
// as the simulated board of SimulatedBoard.cs answers them.
namespace MideVioronics.TinyCLR.Debugger.WireProtocol.Commands
{
    public static class Debugging_Deployment_Status
    {
        [System.Flags]
        public enum RequestFlag : uint
        {
            Storage = 0x1
        }

        public struct FlashSector
        {
            public uint m_Address;
            public uint m_SectorSize;
            public uint m_SectorCount;
            public uint m_Secure;
        }

        /// <summary>
        /// The answer to RequestFlag.Storage: each deployment region and the erase word.
        /// </summary>
        public class ReplyEx
        {
            public uint m_eraseWord;
            public FlashSector[] m_data;
        }

        /// <summary>
        /// What the board reports of itself: its configuration word.
        /// </summary>
        public class SystemInfo
        {
            public uint m_configuration;
        }

        /// <summary>
        /// The board's configuration flags. The window and the command line name the same bits in two ways. Each bit
        /// can only be set; an erase all clears them (a firmware update all but the debug interface one).
        /// </summary>
        public struct DeviceConfiguration
        {
            readonly uint value;

            DeviceConfiguration(uint value)
            {
                this.value = value;
            }

            public DeviceConfiguration(SystemInfo info) : this(info.m_configuration)
            {
            }

            public static readonly DeviceConfiguration CONFIG_ENABLE_EXTERNAL_HEAP = new DeviceConfiguration(0x01);
            public static readonly DeviceConfiguration CONFIG_ENABLE_EXTERNAL_FLASH = new DeviceConfiguration(0x02);
            public static readonly DeviceConfiguration CONFIG_DISABLE_DEBUG_INTERFACE = new DeviceConfiguration(0x04);
            public static readonly DeviceConfiguration CONFIG_ENABLE_SLOW_CLOCK = new DeviceConfiguration(0x08);
            public static readonly DeviceConfiguration CONFIG_DISABLE_APP_PIN = new DeviceConfiguration(0x10);
            public static readonly DeviceConfiguration CONFIG_CHANGE_NAME = new DeviceConfiguration(0x20);
            public static readonly DeviceConfiguration CONFIG_DEBUGGING_USB = new DeviceConfiguration(0x40);
            public static readonly DeviceConfiguration CONFIG_DEBUGGING_UART = new DeviceConfiguration(0x80);

            public static readonly DeviceConfiguration DisableExternalHeap = CONFIG_ENABLE_EXTERNAL_HEAP;
            public static readonly DeviceConfiguration DisableExternalFlash = CONFIG_ENABLE_EXTERNAL_FLASH;
            public static readonly DeviceConfiguration DisableDebugsInterface = CONFIG_DISABLE_DEBUG_INTERFACE;
            public static readonly DeviceConfiguration EnableSlowClock = CONFIG_ENABLE_SLOW_CLOCK;
            public static readonly DeviceConfiguration DisablePinApp = CONFIG_DISABLE_APP_PIN;
            public static readonly DeviceConfiguration DisableWinUsbFriendlyName = CONFIG_CHANGE_NAME;
            public static readonly DeviceConfiguration DisableCdcSerialNumber = CONFIG_DEBUGGING_USB;
            public static readonly DeviceConfiguration DisableWinUsbSerialNumber = CONFIG_DEBUGGING_UART;

            public static DeviceConfiguration operator &(DeviceConfiguration a, DeviceConfiguration b) => new DeviceConfiguration(a.value & b.value);
            public static DeviceConfiguration operator |(DeviceConfiguration a, DeviceConfiguration b) => new DeviceConfiguration(a.value | b.value);
            public static DeviceConfiguration operator ~(DeviceConfiguration a) => new DeviceConfiguration(~a.value);
            public static implicit operator uint(DeviceConfiguration a) => a.value;
        }
    }
}
