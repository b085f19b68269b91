// Stands in for the board maker's loader library (MideVioronics.Bootloader.Interface): the serial link to a board's
// loader, with the simulated board of SimulatedBoard.cs behind it, and the image format of .tca and firmware files
// (UploadHeader, Xtea, Crc), written here with the common algorithms.
//
// A firmware image is a 1024-byte header area followed by the firmware itself. The header area starts with the
// UploadHeader (Size: the firmware's length, Crc: Crc.CalculuateCrc16 of the firmware, Version: one byte per part,
// major highest); in a GbiImage (.ghi) the header area is XTEA-encrypted with the firmware header key
// {399344846, 605897715, 831303620, 1228281510}, in a BinaryImage it is plain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MideVioronics.TinyCLR.Debugger;

namespace MideVioronics.Bootloader.Interface
{
    public enum UploadFormat
    {
        GbiImage,
        BinaryImage
    }

    /// <summary>
    /// The header at the start of a .tca or firmware file: five little-endian 32-bit words in a 1024-byte area.
    /// </summary>
    public class UploadHeader
    {
        public const uint TotalSize = 1024;

        public uint MagicNumber { get; set; }
        public uint Version { get; set; }
        public uint Address { get; set; }
        public uint Size { get; set; }
        public uint Crc { get; set; }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(MagicNumber);
            writer.Write(Version);
            writer.Write(Address);
            writer.Write(Size);
            writer.Write(Crc);
            writer.Flush();
        }

        public void Deserialize(BinaryReader reader)
        {
            MagicNumber = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            Address = reader.ReadUInt32();
            Size = reader.ReadUInt32();
            Crc = reader.ReadUInt32();
        }
    }

    /// <summary>
    /// XTEA (32 cycles) over whole 8-byte blocks, each two little-endian words; a shorter tail stays as it is.
    /// </summary>
    public class Xtea
    {
        const uint Delta = 0x9E3779B9;
        const int Cycles = 32;
        readonly uint[] key;

        public Xtea(uint[] key)
        {
            this.key = key;
        }

        public void Encrypt(byte[] data, int offset, int count)
        {
            for (var i = offset; i + 8 <= offset + count; i += 8)
            {
                uint v0 = BitConverter.ToUInt32(data, i), v1 = BitConverter.ToUInt32(data, i + 4), sum = 0;
                for (var n = 0; n < Cycles; n++)
                {
                    v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                    sum += Delta;
                    v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                }
                Store(data, i, v0, v1);
            }
        }

        public void Decrypt(byte[] data, int offset, int count)
        {
            for (var i = offset; i + 8 <= offset + count; i += 8)
            {
                uint v0 = BitConverter.ToUInt32(data, i), v1 = BitConverter.ToUInt32(data, i + 4), sum = unchecked(Delta * Cycles);
                for (var n = 0; n < Cycles; n++)
                {
                    v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                    sum -= Delta;
                    v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                }
                Store(data, i, v0, v1);
            }
        }

        static void Store(byte[] data, int i, uint v0, uint v1)
        {
            Array.Copy(BitConverter.GetBytes(v0), 0, data, i, 4);
            Array.Copy(BitConverter.GetBytes(v1), 0, data, i + 4, 4);
        }
    }

    public static class Crc
    {
        /// <summary>
        /// CRC-16/CCITT: polynomial 0x1021, starting at 0xFFFF.
        /// </summary>
        public static ushort CalculuateCrc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }

    /// <summary>
    /// The serial link to a board's loader. Here the port is "&lt;board&gt;-loader" of a simulated board in loader mode.
    /// </summary>
    public class SerialInterface
    {
        static readonly uint[] FirmwareHeaderKey = { 399344846u, 605897715u, 831303620u, 1228281510u };
        const int UploadBlock = 4096;

        public enum UploadResult
        {
            Success,
            TransferError,
            CrcError
        }

        public enum StartResult
        {
            Started,
            NoFirmware,
            FirmwareIsCorrupt
        }

        public class UploadProgressEventArgs : EventArgs
        {
            public UploadProgressEventArgs(long bytesSent, long bytesRemaining, string status)
            {
                BytesSent = bytesSent;
                BytesRemaining = bytesRemaining;
                Status = status;
            }

            public long BytesSent { get; }
            public long BytesRemaining { get; }
            public string Status { get; }
        }

        public delegate void UploadProgressHandler(object sender, UploadProgressEventArgs e);

        public event UploadProgressHandler OnUploadProgress;

        readonly string port;
        string boardPath;

        public SerialInterface(string port)
        {
            this.port = port;
        }

        /// <summary>
        /// True after IsBootloaderMode found the loader answering only at 921600 baud.
        /// </summary>
        public bool DetectBaudrate_921600 { get; private set; }

        /// <summary>
        /// The loader ports, one for each board in loader mode.
        /// </summary>
        public static List<string> FindAvailableDevices() =>
            SimulatedBoard.All().Where(b => b.IsLoader).Select(b => b.LoaderPort).ToList();

        public bool IsBootloaderMode()
        {
            var board = SimulatedBoard.ByLoaderPort(port);
            if (board == null)
                return false;

            DetectBaudrate_921600 = board.Speed == SimulatedBoard.HighSpeed;
            return true;
        }

        public void Connect()
        {
            var board = SimulatedBoard.ByLoaderPort(port);
            if (board == null || board.Speed != SimulatedBoard.DefaultSpeed)
                throw new IOException($"No loader answers on '{port}'.");

            boardPath = board.Path;
        }

        public void IncreaseSpeed()
        {
            var board = Board();
            board.Speed = SimulatedBoard.HighSpeed;
            board.Save();
        }

        /// <summary>
        /// Closing the port drops the loader back to its first speed.
        /// </summary>
        public void Disconnect()
        {
            if (boardPath == null)
                return;

            var board = SimulatedBoard.Load(boardPath);
            boardPath = null;
            if (board != null && board.IsLoader && board.Speed != SimulatedBoard.DefaultSpeed)
            {
                board.Speed = SimulatedBoard.DefaultSpeed;
                board.Save();
            }
        }

        public string GetName() => Board().Name;

        public string GetVersion() => Board().Loader;

        /// <summary>
        /// Erases firmware and application; the loader restarts afterwards.
        /// </summary>
        public bool Erase()
        {
            var board = SimulatedBoard.Load(boardPath ?? "");
            if (board == null || !board.IsLoader)
                return false;

            board.EraseAll();
            return true;
        }

        /// <summary>
        /// Sends the image in blocks, then the loader checks its header and CRC. Only a good image replaces the
        /// firmware, and with it the configuration a firmware update undoes (all but the debug interface flag).
        /// </summary>
        public UploadResult Upload(byte[] data, UploadFormat format)
        {
            for (long sent = 0; sent < data.Length;)
            {
                if (SimulatedBoard.Load(boardPath ?? "")?.IsLoader != true)
                    return UploadResult.TransferError;

                sent = Math.Min(data.Length, sent + UploadBlock);
                OnUploadProgress?.Invoke(this, new UploadProgressEventArgs(sent, data.Length - sent, "Uploading firmware..."));
            }

            var board = SimulatedBoard.Load(boardPath ?? "");
            if (board?.IsLoader != true)
                return UploadResult.TransferError;

            if (data.Length < UploadHeader.TotalSize)
                return UploadResult.CrcError;

            var headerArea = new byte[UploadHeader.TotalSize];
            Array.Copy(data, headerArea, headerArea.Length);
            if (format == UploadFormat.GbiImage)
                new Xtea(FirmwareHeaderKey).Decrypt(headerArea, 0, headerArea.Length);

            var header = new UploadHeader();
            header.Deserialize(new BinaryReader(new MemoryStream(headerArea)));

            var bodySize = data.Length - (int)UploadHeader.TotalSize;
            if (header.Size != bodySize || header.Crc != Crc.CalculuateCrc16(data, (int)UploadHeader.TotalSize, bodySize))
                return UploadResult.CrcError;

            var v = header.Version;
            board.Firmware = $"{v >> 24}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
            board.Config &= DebugInterfaceFlag;
            board.DeviceName = board.Name;
            board.Save();
            return UploadResult.Success;
        }

        public StartResult RunFirmware()
        {
            var board = Board();
            if (board.Firmware == SimulatedBoard.NoFirmware)
                return StartResult.NoFirmware;
            if (!System.Version.TryParse(board.Firmware, out _))
                return StartResult.FirmwareIsCorrupt;

            board.Mode = "firmware";
            board.Running = true;
            board.Speed = SimulatedBoard.DefaultSpeed;
            board.Save();
            return StartResult.Started;
        }

        static uint DebugInterfaceFlag =>
            (uint)MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DISABLE_DEBUG_INTERFACE;

        SimulatedBoard Board()
        {
            var board = boardPath == null ? null : SimulatedBoard.Load(boardPath);
            if (board == null || !board.IsLoader)
                throw new IOException($"No loader is connected on '{port}'.");
            return board;
        }
    }
}
