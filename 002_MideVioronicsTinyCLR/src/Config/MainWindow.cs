using MideVioronics.TinyCLR.Config;
using MideVioronics.TinyCLR.Debugger.Management.MFDevice;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace MideVioronics.TinyCLR.Config
{
    public partial class MainWindow
    {

        private delegate void EmptyDelegate();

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
        private static uint[] ToKey32(string keyStr)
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
        private static uint[] ToKey32(byte[] key)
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
        private static Version IntegerToVersion(uint v)
        {
            Version version = new Version((int)(v >> 24) & 0xFF, (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));

            return version;
        }

        private static uint VersionStringToInteger(string s)
        {
            Version v = new Version(s);
            // Reject components that don't fit in a byte
            if (v.Major > 255 || v.Minor > 255 || v.Build > 255 || v.Revision > 255)
                throw new Exception();

            // Missing parts are -1 in Version and become 0. For example, "1.2" gives 0x01020000.
            return (uint)((v.Major << 24) | (v.Minor << 16) | (Math.Max(v.Build, 0) << 8) | (Math.Max(v.Revision, 0)));
        }

        private static bool ValidateKey(string key)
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

        protected void RefreshUI()
        {
            Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new EmptyDelegate(delegate { }));
        }

        private void ProgressBarUpdate(long value, long total, string text, bool showPercent = true)
        {
            long percent = (value * 100) / total;

            // Rounds 99% up to 100, which also hides the bar. For example, 995 of 1000 hides it.
            if (percent >= 99) percent = 100;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = text + (showPercent ? percent.ToString() + "%" : "");
            if (value > 0)
                StatusProgressBar.Visibility = Visibility.Visible;
            StatusProgressBar.Value = (int)value;
            StatusProgressBar.Maximum = (int)total;

            //hide on finish
            if (value == total || percent == 100)
                StatusProgressBar.Visibility = Visibility.Hidden;
        }
    }
}
