using System;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Key, version and device-tag rules shared by the window and the command line.
    /// </summary>
    internal static class ConfigHelpers
    {
        /// <summary>
        /// Application header key. It decrypts the header of a .tca and goes as the upload key to
        /// AuthenticateApplication and SaveApp.
        /// </summary>
        public static uint[] AppUploadHeaderKey => new uint[] { 534619492u, 738538580u, 996434631u, 1234564707u };

        // UploadHeader.Address of a .tca names the board family it was made for: "SC20" or "SC13" in ASCII.
        private const uint DeviceTagSC20 = 0x53433230u;
        private const uint DeviceTagSC13 = 0x53433133u;

        /// <summary>
        /// A board name (SC20260) or a --device value (SC20xxx) to its family tag; 0 when unknown.
        /// </summary>
        public static uint DeviceTagFromName(string name)
        {
            if (name == null) return 0;

            if (name.StartsWith("SC20", StringComparison.OrdinalIgnoreCase)) return DeviceTagSC20;
            if (name.StartsWith("SC13", StringComparison.OrdinalIgnoreCase)) return DeviceTagSC13;

            return 0;
        }

        /// <summary>
        /// The family label of a tag; null for 0 or an unknown tag.
        /// </summary>
        public static string DeviceTagToString(uint tag)
        {
            switch (tag)
            {
                case DeviceTagSC20: return "SC20xxx";
                case DeviceTagSC13: return "SC13xxx";
                default: return null;
            }
        }

        private static bool TryParseHex(string hex, out uint value)
        {
            try
            {
                // Removes "0x" wherever it appears. Any parse failure returns false with value 0.
                hex = hex.Replace("0x", "");
                value = Convert.ToUInt32(hex, 16);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Reads two characters every three, skipping the '-' separators, so the text must already
        /// match ValidateKey's format. For example, "01-02-03-04-…" gives key[0] = 0x04030201.
        /// </summary>
        public static uint[] ToKey32(string keyStr)
        {
            byte[] keylittle = new byte[16];
            int idx = 0;
            for (int i = 0; i < keyStr.Length; i += 3)
            {
                if (TryParseHex(keyStr.Substring(i, 2), out var b))
                {
                    keylittle[idx++] = (byte)b;
                }
                else
                {
                    return null;
                }
            }

            uint[] key = new uint[4];
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = BitConverter.ToUInt32(keylittle, i * 4);
            }

            return key;
        }

        /// <summary>
        /// Needs at least 16 bytes.
        /// </summary>
        public static uint[] ToKey32(byte[] key)
        {
            uint[] newKey = new uint[4];
            for (int i = 0; i < newKey.Length; i++)
            {
                newKey[i] = BitConverter.ToUInt32(key, i * 4);
            }

            return newKey;
        }

        /// <summary>
        /// One byte per part, major byte highest. For example, 0x01020304 gives 1.2.3.4.
        /// </summary>
        public static Version IntegerToVersion(uint v)
        {
            return new Version((int)(v >> 24) & 0xFF, (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));
        }

        public static uint VersionStringToInteger(string s)
        {
            Version v = new Version(s);
            // Reject components that don't fit in a byte
            if (v.Major > 255 || v.Minor > 255 || v.Build > 255 || v.Revision > 255)
                throw new Exception();

            // Missing parts are -1 in Version and become 0. For example, "1.2" gives 0x01020000.
            return (uint)((v.Major << 24) | (v.Minor << 16) | (Math.Max(v.Build, 0) << 8) | (Math.Max(v.Revision, 0)));
        }

        public static bool ValidateKey(string key)
        {
            // 47 characters is 16 hex pairs plus 15 dashes.
            if (key == null || key.Length == 0 || key.Length != 47) return false;

            // The leading '-' puts a dash at every third index from 0, with the pair at i+1 and
            // i+2.
            key = "-" + key;

            var counter = 0;
            for (int i = 0; i < key.Length; i += 3)
            {
                if (key[i] == '-')
                {
                    counter++;
                }
            }
            if (counter != 16) return false;


            key = key.ToUpper();
            for (int i = 0; i < key.Length; i += 3)
            {
                if (key[i + 1] >= '0' && key[i + 1] <= '9') { }
                else if (key[i + 1] >= 'A' && key[i + 1] <= 'F') { }
                else
                    return false;

                if (key[i + 2] >= '0' && key[i + 2] <= '9') { }
                else if (key[i + 2] >= 'A' && key[i + 2] <= 'F') { }
                else
                    return false;
            }

            return true;
        }
    }
}
