using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;
using MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem
{
    // Turns one manifest resource of an app, the bytes of a .resources stream, into the .tinyresources file that
    // the metadata tool imports (-importResource). Layout: the 4 ASCII bytes "TRES", then, written with BinaryWriter,
    // int32 count of resources and, for each resource ordered by name: string name, byte kind (1 string, 2 binary),
    // int32 length, bytes (UTF-8 for a string; byte arrays and streams as they are).
    public class ProcessResourceFiles
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TRES");

        private enum ResourceKind : byte
        {
            String = 1,
            Binary = 2
        }

        public void Run(byte[] resources, string target)
        {
            var entries = new SortedDictionary<string, KeyValuePair<ResourceKind, byte[]>>(StringComparer.Ordinal);

            using (var reader = new ResourceReader(new MemoryStream(resources)))
            {
                var enumerator = reader.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var name = (string)enumerator.Key;

                    switch (enumerator.Value)
                    {
                        case string text:
                            entries.Add(name, new KeyValuePair<ResourceKind, byte[]>(ResourceKind.String, Encoding.UTF8.GetBytes(text)));
                            break;

                        case byte[] bytes:
                            entries.Add(name, new KeyValuePair<ResourceKind, byte[]>(ResourceKind.Binary, bytes));
                            break;

                        case Stream stream:
                            entries.Add(name, new KeyValuePair<ResourceKind, byte[]>(ResourceKind.Binary, stream.ToArray()));
                            break;

                        default:
                            throw new NotSupportedException($"The resource '{name}' of type '{enumerator.Value?.GetType().FullName ?? "null"}' cannot be converted for the device.");
                    }
                }
            }

            using (var writer = new BinaryWriter(File.Create(target)))
            {
                writer.Write(Magic);
                writer.Write(entries.Count);

                foreach (var entry in entries)
                {
                    writer.Write(entry.Key);
                    writer.Write((byte)entry.Value.Key);
                    writer.Write(entry.Value.Value.Length);
                    writer.Write(entry.Value.Value);
                }
            }
        }
    }
}
