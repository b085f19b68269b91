/*
 * Immutable data holders: a Device pairs a name with its firmware list, and each Firmware carries
 * a version, release time, URI and hash string. Constructors store their arguments without
 * validation, so nulls are kept.
 */
using System;
using System.Collections.Generic;

namespace MideVioronics.TinyCLR.Config
{
    public class Device
    {
        public string Name { get; }
        public IReadOnlyCollection<Firmware> Firmwares { get; }

        public Device(string name, IReadOnlyCollection<Firmware> firmwares)
        {
            Name = name;
            Firmwares = firmwares;
        }
    }

    public class Firmware
    {
        public Version Version { get; }
        public DateTime Released { get; }
        public Uri Uri { get; }
        public string Hash { get; }

        public Firmware(Version version, DateTime released, Uri uri, string hash)
        {
            Version = version;
            Released = released;
            Uri = uri;
            Hash = hash;
        }
    }
}
