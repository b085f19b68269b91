/*
 * Turns a source's catalogue into Device and Firmware objects and fetches one firmware's image.
 * Both go through ReadAsync, which reads a file Uri from disk and downloads any other.
 * GetDevicesAsync resolves every firmware Uri against BaseUri, so LoadAsync later needs only the
 * Firmware it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MideVioronics.Bootloader.Interface;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// A firmware origin named in the settings file: a folder (Local) or an HTTP address (Network)
    /// holding the catalogue DeviceList.xml. A firmware's Uri is read relative to the source.
    /// </summary>
    public class FirmwareSource : IFirmwareSource
    {
        public const string CatalogueName = "DeviceList.xml";

        [XmlAttribute]
        public int Priority { get; set; }

        [XmlAttribute]
        public FirmwareSourceType Type { get; set; }

        [XmlAttribute]
        public string Location { get; set; }

        Uri BaseUri
        {
            get
            {
                var location = Type == FirmwareSourceType.Local ? Path.GetFullPath(Location) : Location;
                var separator = Type == FirmwareSourceType.Local ? Path.DirectorySeparatorChar.ToString() : "/";
                return new Uri(location.EndsWith(separator) ? location : location + separator);
            }
        }

        public async Task<IReadOnlyCollection<Device>> GetDevicesAsync()
        {
            var catalogue = new Uri(BaseUri, CatalogueName);
            // A missing local catalogue means no devices; a network source has no such check.
            if (catalogue.IsFile && !File.Exists(catalogue.LocalPath))
                return new Device[0];

            var data = await ReadAsync(catalogue);
            var list = (Xml.DeviceList)new XmlSerializer(typeof(Xml.DeviceList)).Deserialize(new MemoryStream(data));

            // Absent device or firmware lists become empty. A Version or Released text that does
            // not parse throws.
            return (list.Device ?? new Xml.Device[0])
                .Select(d => new Device(d.Name, (d.FirmwareList ?? new Xml.Firmware[0])
                    .Select(f => new Firmware(
                        new Version(f.Version),
                        DateTime.Parse(f.Released, CultureInfo.InvariantCulture),
                        new Uri(BaseUri, f.Uri),
                        f.Hash))
                    .ToList()))
                .ToList();
        }

        public async Task<LoadResult> LoadAsync(Firmware firmware)
        {
            // A path ending in "ghi", in any case, is sent as a GBI image; anything else is sent
            // as a raw binary.
            var format = firmware.Uri.AbsolutePath.EndsWith("ghi", StringComparison.InvariantCultureIgnoreCase) ?
                UploadFormat.GbiImage :
                UploadFormat.BinaryImage;

            return new LoadResult(await ReadAsync(firmware.Uri), format, firmware.Hash);
        }

        static async Task<byte[]> ReadAsync(Uri uri)
        {
            if (uri.IsFile)
                return File.ReadAllBytes(uri.LocalPath);

            using (var client = new WebClient())
                return await client.DownloadDataTaskAsync(uri);
        }
    }
}
