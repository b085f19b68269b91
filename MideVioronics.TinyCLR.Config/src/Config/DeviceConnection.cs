/*
 * Wraps one connection to a device that is either running firmware, reached through the debug
 * engine of an MFDevice, or sitting in its bootloader, reached through a SerialInterface. The
 * constructor used decides the mode and fills the name and version properties once. Configuration,
 * clock, deployment and app control go through the firmware connection and return false, null or
 * defaults when it is absent. Full erase and firmware update from firmware mode first reboot into
 * the bootloader, dispose the firmware connection, find the bootloader's serial port by comparing
 * port lists before and after, and then work on that port, so the instance has no firmware
 * connection afterwards. Dispose releases whichever connection is still held.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using MideVioronics.TinyCLR.Debugger.Management;
using MideVioronics.TinyCLR.Debugger.WireProtocol.Commands;
using MideVioronics.Bootloader.Interface;
using static MideVioronics.TinyCLR.Debugger.Engine;


namespace MideVioronics.TinyCLR.Config
{
    public class DeviceConnection : IDisposable
    {

        /// <summary>
        /// Set only by the device constructor; its transport and name let EraseAll and
        /// UpdateFirmware recognise the debug serial port reappearing after the reboot.
        /// </summary>
        readonly MFPortDefinition port;
        /// <summary>
        /// Set only by the device constructor and cleared by Dispose; every firmware-mode member
        /// checks it for null.
        /// </summary>
        MFDevice firmwarePort;
        /// <summary>
        /// Held only while in bootloader mode; EraseAll and UpdateFirmware take it over and clear
        /// the field so Dispose does not disconnect it a second time.
        /// </summary>
        SerialInterface loaderPort;
        readonly IUserNotifier notifier;

        public DeviceConnection(MFDevice device, MFPortDefinition port, IUserNotifier notifier = null)
        {
            this.port = port;
            this.notifier = notifier ?? new GuiNotifier();
            IsLoader = false;
            firmwarePort = device;
            // These handlers are removed again in Dispose before the device is disposed.
            firmwarePort.OnDebugText += OnDebugText;
            firmwarePort.OnProgress += OnProgress;
            DeviceName = firmwarePort.MFDeviceInfo.HalDeviceName;
            ManufacturerName = firmwarePort.MFDeviceInfo.HalManufacturerName;
            CoreVersion = firmwarePort.MFDeviceInfo.HalBuildVersion.ToString();
            DeviceVersion = firmwarePort.MFDeviceInfo.SolutionBuildVersion.ToString();
        }

        /// <summary>
        /// True when the probe reports that speed; the constructor then returns early, leaving
        /// IsLoader false and the name and version properties null.
        /// </summary>
        public bool DetectBaudrate_921600 { get; private set; }

        public DeviceConnection(string port, bool checkBootloaderOnly, IUserNotifier notifier = null)
        {
            this.notifier = notifier ?? new GuiNotifier();
            // Drops the suffix only when it follows a port name, e.g. "COM5 (GHI Electronics)"
            // becomes "COM5"; IndexOf > 0 rules out a string that starts with it.
            if (port.IndexOf(" (GHI Electronics)") > 0)
                port = port.Substring(0, port.IndexOf(" (GHI Electronics)"));

            IsLoader = false;
            DetectBaudrate_921600 = false;
            // This first instance is used only to probe whether the port is in bootloader mode.
            loaderPort = new SerialInterface(port);

            // When it is not, the instance has no connection at all and every property except the
            // flags stays null.
            if (!loaderPort.IsBootloaderMode())
                return;

            if (loaderPort.DetectBaudrate_921600)
            {
                DetectBaudrate_921600 = true;
                return;
            }
            IsLoader = true;

            // create a new serial port with the default speed.
            loaderPort = new SerialInterface(port);
            // Connect must come before IncreaseSpeed, and both before GetName and GetVersion,
            // which query the loader over the raised speed.
            loaderPort.Connect();
            loaderPort.IncreaseSpeed();

            DeviceName = loaderPort.GetName();

            // The loader supplies only a name and a version, so the other two fields are filled
            // with a placeholder.
            ManufacturerName = "N/A";
            CoreVersion = "N/A";
            DeviceVersion = loaderPort.GetVersion();
        }

        public bool IsLoader { get; }
        public string DeviceName { get; }
        public string ManufacturerName { get; }
        public string CoreVersion { get; }
        public string DeviceVersion { get; }

        /// <summary>
        /// Both branches null their field, so a second call does nothing; EraseAll and
        /// UpdateFirmware call this themselves partway through.
        /// </summary>
        public void Dispose()
        {
            loaderPort?.Disconnect();
            loaderPort = null;
            if (firmwarePort != null)
            {
                firmwarePort.OnDebugText -= OnDebugText;
                firmwarePort.OnProgress -= OnProgress;
                firmwarePort.Dispose();
                firmwarePort = null;
            }
        }

        #region Debug output / Misc.
        public event EventHandler<string> DebugTextReceived;
        public event Action<object, long, long, string> ProgressUpdated;

        private void OnDebugText(object sender, DebugOutputEventArgs e)
        {
            DebugTextReceived?.Invoke(this, e.Text);
        }

        private void OnProgress(long value, long total, string status)
        {
            ProgressUpdated?.Invoke(this, value, total, status);
        }

        /// <summary>
        /// A loader connection has no assembly list, so callers get an empty list rather than null.
        /// </summary>
        public List<MFDevice.IAssemblyInfo> GetAssemblies() =>
            IsLoader ?
                new List<MFDevice.IAssemblyInfo>() :
                firmwarePort.MFDeviceInfo.Assemblies.ToList();

        #endregion

        #region Device Configuration
        /// <summary>
        /// Without a firmware port the comparison is null against an enum value and so yields
        /// false.
        /// </summary>
        public bool Ping() => firmwarePort?.Ping() == PingConnectionType.TinyClrDebugEngine;

        /// <summary>
        /// Falls back to a configuration built from an empty SystemInfo, so callers never receive
        /// null.
        /// </summary>
        public Debugging_Deployment_Status.DeviceConfiguration GetDeviceConfiguration(ref string currentDeviceName) =>
            firmwarePort?.DbgEngine?.GetDeviceConfiguration(ref currentDeviceName) ??
            new Debugging_Deployment_Status.DeviceConfiguration(new Debugging_Deployment_Status.SystemInfo());

        public bool SetDeviceConfiguration(Debugging_Deployment_Status.DeviceConfiguration deviceConfiguration, string friendlyName)
        {
            try
            {
                return firmwarePort?.DbgEngine?.SetDeviceConfiguration(deviceConfiguration, friendlyName) ?? false;
            }
            catch { }
            return false;

        }

        public bool GetRtcDateTime(out RtcDateTime value)
        {
            value = default;
            return firmwarePort?.DbgEngine?.GetRtcDateTime(ref value) ?? false;
        }

        public bool SetRtcDateTime(uint year, uint month, uint day, uint hour, uint minute, uint second, out RtcDateTime readback)
        {
            readback = default;
            return firmwarePort?.DbgEngine?.SetRtcDateTime(year, month, day, hour, minute, second, ref readback) ?? false;
        }
        #endregion

        #region Deployment
        /// <summary>
        /// Returns null when there is no firmware port or the reply is not the extended form;
        /// otherwise each storage block becomes one region, with the erase word cut to its low byte
        /// by the cast.
        /// </summary>
        public DeploymentRegion[] GetDeploymentMap()
        {
            var reply = firmwarePort?.DbgEngine?.Deployment_GetStatus(Debugging_Deployment_Status.RequestFlag.Storage, 0, 0) as Debugging_Deployment_Status.ReplyEx;
            if (reply == null)
                return null;

            var result = new DeploymentRegion[reply.m_data.Length];
            for (var i = 0; i < reply.m_data.Length; i++)
            {
                var address = reply.m_data[i].m_Address;
                var sectorSize = reply.m_data[i].m_SectorSize;
                var secure = reply.m_data[i].m_Secure != 0;
                var sectorCount = reply.m_data[i].m_SectorCount;

                result[i] = new DeploymentRegion(address, sectorSize, sectorCount, secure, (byte)reply.m_eraseWord);
            }
            return result;
        }

        public void Reboot(bool coldBoot) => firmwarePort?.Reboot(coldBoot);
        public bool EraseApp() => firmwarePort?.Erase(EraseOptions.Deployment) ?? false;

        /// <summary>
        /// Shared between EraseAll and the progress thread: EraseAll sets it before starting the
        /// thread and clears it in its finally block, which ends the loop.
        /// </summary>
        bool bEraseAllStarted;
        /// <summary>
        /// Reports a timed estimate, not real progress: 15, 21, 27 and so on each second, reaching
        /// 99 after fourteen steps and then held at 100.
        /// </summary>
        private void EraseAllUpdateThread()
        {
            var percent = 15;
            while (bEraseAllStarted)
            {
                this.OnProgress(percent, 100, "");
                Thread.Sleep(1000);
                percent += 6;
                if (percent > 100)
                    percent = 100;
            }
        }

        public bool EraseAll()
        {
            SerialInterface ldr = null;

            if (!IsLoader)
            {
                // Snapshot taken before the reboot so the bootloader's port can be picked out as
                // the one new name.
                var ports = SerialInterface.FindAvailableDevices();
                var isSerial = this.port.Transport == TransportType.Serial;
                var debugSerial = this.port.Name;

                // Blocks the calling thread until the reboot request completes.
                firmwarePort.RebootToBootloaderAsync().GetAwaiter().GetResult();

                Dispose();
                String port = null;

                // At most ten polls, 500 ms apart. Exactly one new port is taken; otherwise a
                // serial link whose debug port is listed again reuses that name; several new ports
                // abort with an error; no new port on a non-serial link polls again.
                for (var tryCnt = 10; port == null && tryCnt > 0; tryCnt--)
                {
                    Thread.Sleep(500);
                    var newPorts = SerialInterface.FindAvailableDevices();
                    var diffPorts = newPorts.Except(ports).ToList();
                    if (diffPorts.Count == 1)
                    {
                        port = diffPorts.First();
                    }
                    else if (isSerial && newPorts.Contains(debugSerial))
                    {
                        port = debugSerial;
                    }
                    else if (diffPorts.Count > 1)
                    {
                        notifier.Error(Text.Text_Invalid_TooManyPort, Text.Text_Caption_Error);

                        return false;
                    }
                }

                if (port == null)
                {
                    notifier.Error(Text.Text_ConnectDevice_Failed, Text.Text_Caption_Error);
                    return false;
                }

                // Same connect-then-speed-up order as the bootloader constructor.
                var newLdr = new SerialInterface(port);
                newLdr.Connect();
                newLdr.IncreaseSpeed();
                ldr = newLdr;
            }
            else
            {
                ldr = loaderPort;
                loaderPort = null;
            }

            bEraseAllStarted = true;
            // Started only after the flag is set, otherwise the thread would exit at once.
            new Thread(new ThreadStart(EraseAllUpdateThread)).Start();

            var res = false;
            try
            {
                res = ldr.Erase();
            }
            finally
            {
                // Cleared in finally so the progress thread stops even if Erase throws, and the
                // loader is disconnected in either case.
                bEraseAllStarted = false;
                ldr.Disconnect();
            }

            // Forces a final 100 % report whatever the result.
            this.OnProgress(100, 100, "");

            return res;
        }
        #endregion

        #region Application solution

        /// <summary>
        /// Reads the whole file, decrypts the header with the upload key and the body with the
        /// application key in place, and computes CRC16 over the decrypted body. The body is
        /// returned only when magic number and CRC both match the header; the version is output
        /// even on failure.
        /// </summary>
        public byte[] AuthenticateApplication(String file, uint magicNumber, uint[] uploadKey, uint[] applicationKey, out uint applicationVersion)
        {
            var fileStream = new FileStream(file, FileMode.Open);
            var buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, buffer.Length);
            fileStream.Close();
            fileStream.Dispose();

            // MemoryStream wraps the same array, so the reader sees the bytes decrypted below even
            // though it is created first.
            var reader = new BinaryReader(new MemoryStream(buffer));

            var header = new UploadHeader();
            var uploadXtea = new Xtea(uploadKey);
            var appXtea = new Xtea(applicationKey);

            uploadXtea.Decrypt(buffer, 0, (int)UploadHeader.TotalSize);
            appXtea.Decrypt(buffer, (int)UploadHeader.TotalSize, buffer.Length - (int)UploadHeader.TotalSize);
            var crc = Crc.CalculuateCrc16(buffer, (int)UploadHeader.TotalSize, buffer.Length - (int)UploadHeader.TotalSize);

            header.Deserialize(reader);

            applicationVersion = header.Version;
            if (header.MagicNumber == magicNumber && header.Crc == crc)
            {
                var app = new byte[buffer.Length - UploadHeader.TotalSize];
                Array.Copy(buffer, (int)UploadHeader.TotalSize, app, 0, app.Length);
                return app;
            }
            else
            {
                return null;
            }
        }

        public bool LoadApp(byte[] buffer) => firmwarePort?.Deploy(buffer) ?? false;

        /// <summary>
        /// Does nothing without a firmware port. A name containing ".hex" anywhere is written as
        /// hex data; anything else becomes an encrypted upload image.
        /// </summary>
        public void SaveApp(String file, uint magicNumber, uint[] uploadKey, uint[] applicationKey, uint version)
        {
            if (firmwarePort != null)
            {
                if (file.IndexOf(".hex") >= 0)
                {
                    var app = new MFApplicationDeployment(firmwarePort);
                    var data = app.CreateDeploymentData();

                    File.WriteAllBytes(file, data.HexData);
                }
                else
                {
                    var app = new MFApplicationDeployment(firmwarePort);
                    var data = app.CreateDeploymentData();
                    var binaryData = data.BinaryData;
                    // Rounds the body up to whole kilobytes and adds one more for the header, e.g.
                    // 1500 bytes gives 2048 + 1024 = 3072; the unused bytes keep the random fill.
                    var buffer = new byte[(binaryData.Length + 1023) / 1024 * 1024 + 1024];
                    new Random().NextBytes(buffer);

                    Array.Copy(binaryData, 0, buffer, UploadHeader.TotalSize, binaryData.Length);

                    var uploadXtea = new Xtea(uploadKey);
                    var appXtea = new Xtea(applicationKey);

                    // CRC is taken over the plain body, padding included, before encryption, which
                    // matches AuthenticateApplication checking it after decryption.
                    var appCrc = Crc.CalculuateCrc16(buffer, (int)UploadHeader.TotalSize, (int)(buffer.Length - UploadHeader.TotalSize));
                    appXtea.Encrypt(buffer, (int)UploadHeader.TotalSize, (int)(buffer.Length - UploadHeader.TotalSize));

                    var header = new UploadHeader
                    {
                        MagicNumber = magicNumber,
                        Address = ConfigHelpers.DeviceTagFromName(DeviceName),
                        Size = 0,
                        Crc = appCrc,
                        Version = version
                    };

                    // The header overwrites the start of the same buffer through the MemoryStream.
                    var writer = new BinaryWriter(new MemoryStream(buffer));
                    header.Serialize(writer);

                    // The header is encrypted last, with the upload key, after it has been written
                    // over the still-plain leading bytes.
                    uploadXtea.Encrypt(buffer, 0, (int)UploadHeader.TotalSize);

                    File.WriteAllBytes(file, buffer);
                }
            }
        }

        public bool ResumeApp() => firmwarePort?.DbgEngine.ResumeExecution() ?? false;

        public bool PauseApp() => firmwarePort?.DbgEngine.PauseExecution() ?? false;

        #endregion

        #region Firmware update
        public Task<string> UpdateFirmware(String file)
        {
            UploadFormat format;

            // Only the ending is compared, without a dot, and case is ignored; any other file is
            // sent as a raw binary image.
            if (file.EndsWith("ghi", StringComparison.InvariantCultureIgnoreCase))
                format = UploadFormat.GbiImage;
            else
                format = UploadFormat.BinaryImage;

            var buffer = File.ReadAllBytes(file);
            return UpdateFirmware(buffer, format);
        }

        /// <summary>
        /// Fetches the newest image for DeviceName and returns a message instead of uploading when
        /// none is found or its hash fails.
        /// </summary>
        public async Task<string> UpdateFirmware()
        {
            var store = new FirmwareStore();
            var loadResult = await store.FindLatestAsync(DeviceName);

            if (loadResult == null)
                return Text.Text_FirmwareUpdate_NotFound;

            if (!loadResult.VerifyHash())
                return Text.Text_FirmwareUpdate_Corrupted;

            return await UpdateFirmware(loadResult.Data, loadResult.Format);
        }

        /// <summary>
        /// Returns a user-facing message instead of a bool. The reboot and port search follow
        /// EraseAll, but the pre-decrement allows 29 polls of 500 ms, about 14.5 s.
        /// </summary>
        async Task<string> UpdateFirmware(byte[] data, UploadFormat format)
        {
            SerialInterface ldr = null;

            if (!IsLoader)
            {
                var ports = SerialInterface.FindAvailableDevices();
                var isSerial = this.port.Transport == TransportType.Serial;
                var debugSerial = this.port.Name;

                await firmwarePort.RebootToBootloaderAsync();

                Dispose();
                String port = null;

                for (var tryCnt = 30; port == null && --tryCnt > 0;)
                {
                    await Task.Delay(500);
                    var newPorts = SerialInterface.FindAvailableDevices();
                    var diffPorts = newPorts.Except(ports).ToList();
                    if (diffPorts.Count == 1)
                    {
                        port = diffPorts.First();
                    }
                    else if (isSerial && newPorts.Contains(debugSerial))
                    {
                        port = debugSerial;
                    }
                    else if (diffPorts.Count > 1)
                    {
                        return Text.Text_FirmwareUpdate_TooManyPort;
                    }
                    else if (diffPorts.Count == 0 && newPorts.Count == ports.Count + 1 &&
                        newPorts.Last() == ports.Last()) // dev board case, reused port, last one should be the bootloader port
                    {
                        port = newPorts.Last();
                    }
                }

                // Any exit from the loop with no port found, including running out of polls, ends
                // here.
                if (port == null)
                {
                    return Text.Text_ConnectDevice_Failed;
                }

                var newLdr = new SerialInterface(port);
                newLdr.Connect();
                newLdr.IncreaseSpeed();
                ldr = newLdr;
            }
            else
            {
                ldr = loaderPort;
                loaderPort = null;
            }

            // Captured by the progress handler: while empty, the loader's own status text is
            // shown; once the switch sets a result, later progress reports carry that text.
            string status = "";
            SerialInterface.UploadProgressHandler progressHandler = (sender, e) =>
            {
                if (status == null || status.Length == 0)
                    OnProgress(e.BytesSent, e.BytesSent + e.BytesRemaining, e.Status);
                else
                    OnProgress(e.BytesSent, e.BytesSent + e.BytesRemaining, status);
            };
            ldr.OnUploadProgress += progressHandler;
            try
            {
                // Upload runs on the thread pool so the caller is not blocked; an unknown result
                // throws, and the finally block still unhooks the handler and disconnects.
                switch (await Task.Run(() => ldr.Upload(data, format)))
                {
                    case SerialInterface.UploadResult.Success: status = Text.Text_FirmwareUpdate_Uploaded; break;
                    case SerialInterface.UploadResult.TransferError: status = Text.Text_FirmwareUpdate_TransferError; break;
                    case SerialInterface.UploadResult.CrcError: status = Text.Text_FirmwareUpdate_CorruptUpload; break;
                    default: throw new InvalidOperationException();
                }

                // Reached after success and after transfer or CRC errors, so the loader is told to
                // start the firmware in each case.
                ldr.RunFirmware();
            }
            finally
            {
                ldr.OnUploadProgress -= progressHandler;
                ldr.Disconnect();
            }
            return status;
        }

        #endregion
    }
}
