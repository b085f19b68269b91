/*
 * Writes a .resources blob in memory with ResourceWriter and checks the file that
 * ProcessResourceFiles.Run makes from it. The file holds a "TRES" header and an entry count, then
 * for each entry a length-prefixed name, a kind byte, a 32-bit byte length and the payload. A
 * resource of any other type makes Run throw.
 */
using System;
using System.IO;
using System.Resources;
using System.Text;
using MideVioronics.TinyCLR.VisualStudio.ProjectSystem;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.ProjectSystem
{
    public class ProcessResourceFilesTests
    {
        private static byte[] Resources(Action<ResourceWriter> add)
        {
            var stream = new MemoryStream();

            // Disposing the writer is what writes the data to the stream, and ToArray still works
            // on the closed MemoryStream.
            using (var writer = new ResourceWriter(stream))
            {
                add(writer);
            }

            return stream.ToArray();
        }

        [Fact]
        public void Run_WritesStringsAndBinariesByName_AndRefusesOtherTypes()
        {
            var target = Path.GetTempFileName();

            try
            {
                new ProcessResourceFiles().Run(Resources(w =>
                {
                    // Five characters but seven UTF-8 bytes, so the stored length must count
                    // bytes, not characters.
                    w.AddResource("Title", "Grüße");
                    w.AddResource("Logo", new byte[] { 1, 2, 3 });
                    w.AddResource("Font", new MemoryStream(new byte[] { 9, 8 }));
                }), target);

                using (var reader = new BinaryReader(File.OpenRead(target)))
                {
                    Assert.Equal("TRES", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                    Assert.Equal(3, reader.ReadInt32());

                    // Entries come back ordered by name, not in the order they were added; a byte
                    // array and a stream both get kind 2, and a string gets kind 1.
                    Assert.Equal("Font", reader.ReadString());
                    Assert.Equal(2, reader.ReadByte());
                    Assert.Equal(new byte[] { 9, 8 }, reader.ReadBytes(reader.ReadInt32()));

                    Assert.Equal("Logo", reader.ReadString());
                    Assert.Equal(2, reader.ReadByte());
                    Assert.Equal(new byte[] { 1, 2, 3 }, reader.ReadBytes(reader.ReadInt32()));

                    Assert.Equal("Title", reader.ReadString());
                    Assert.Equal(1, reader.ReadByte());
                    Assert.Equal("Grüße", Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));

                    // No bytes may follow the last entry.
                    Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                }

                // An int resource is refused, and the message quotes its name.
                var error = Assert.Throws<NotSupportedException>(() => new ProcessResourceFiles().Run(Resources(w => w.AddResource("Count", 5)), target));
                Assert.Contains("'Count'", error.Message);
            }
            finally
            {
                File.Delete(target);
            }
        }
    }
}
