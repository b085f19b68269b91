/*
 * Classes for XML serialization of a device list, where each repeated Device element carries a
 * Name attribute and firmware entries with Version, Released, Uri and Hash attributes.
 */
using System.Xml.Serialization;

namespace MideVioronics.TinyCLR.Config.Xml
{
    public class DeviceList
    {
		[XmlElement("Device")]
		public Device[] Device
		{
			get;
			set;
		}
    }

    public class Device
    {
		public Firmware[] FirmwareList { get; set; }

		[XmlAttribute]
		public string Name { get; set; }
    }

    public class Firmware
    {
		[XmlAttribute]
		public string Version { get; set; }

		[XmlAttribute]
		public string Released { get; set; }

		[XmlAttribute]
		public string Uri { get; set; }

		[XmlAttribute]
		public string Hash { get; set; }
	}
}
