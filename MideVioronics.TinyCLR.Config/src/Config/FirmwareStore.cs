/*
 * Loads the source list once, at construction, and searches it on each request. The hash a
 * LoadResult carries is not checked here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Finds a board's firmware in the sources that the settings file beside the exe names.
    /// Sources are asked from the highest priority down; the first one that has a firmware for the board gives its newest.
    /// </summary>
    public class FirmwareStore
    {
        public const string SettingsName = "FirmwareSources.xml";

        readonly IFirmwareSource[] sources;

        public FirmwareStore() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsName))
        {
        }

        internal FirmwareStore(string settingsFile)
        {
            // Local locations are read relative to the settings file's folder, not the current
            // directory. The folder is combined into Location before any lookup.
            var folder = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
            using (var stream = File.OpenRead(settingsFile))
            {
                var list = (FirmwareSource[])new XmlSerializer(typeof(FirmwareSource[]), new XmlRootAttribute("FirmwareSources")).Deserialize(stream);
                foreach (var source in list.Where(s => s.Type == FirmwareSourceType.Local))
                    source.Location = Path.Combine(folder, source.Location);

                // OrderByDescending is stable, so sources of equal priority are asked in file
                // order.
                sources = list.OrderByDescending(s => s.Priority).ToArray();
            }
        }

        public Task<LoadResult> FindLatestAsync(string deviceName) => FindAsync(deviceName, f => true);

        /// <summary>
        /// Only strictly newer versions count, so a board already on the newest gets null.
        /// </summary>
        public Task<LoadResult> FindNewerAsync(string deviceName, Version currentVersion) => FindAsync(deviceName, f => f.Version > currentVersion);

        async Task<LoadResult> FindAsync(string deviceName, Func<Firmware, bool> wanted)
        {
            // A lower-priority source listing a newer version is never reached. An exception from
            // any source's catalogue ends the whole search rather than moving on.
            foreach (var source in sources)
            {
                var firmware = (await source.GetDevicesAsync())
                    .Where(d => string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(d => d.Firmwares)
                    .Where(wanted)
                    .OrderByDescending(f => f.Version)
                    .FirstOrDefault();

                if (firmware != null)
                    return await source.LoadAsync(firmware);
            }

            return null;
        }
    }
}
