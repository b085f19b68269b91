/*
 * Copies what remains of a stream, from its current position to its end, into a new byte array.
 */
using System.IO;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions
{
    public static class StreamExtensions
    {
        public static byte[] ToArray(this Stream self)
        {
            // A fixed 8 KB chunk works even when the stream's Length is unknown or unsupported.
            var buffer = new byte[1024 * 8];
            var length = default(int);

            using (var stream = new MemoryStream())
            {
                // Only a return of 0 ends the loop; a short read just writes fewer bytes.
                while ((length = self.Read(buffer, 0, buffer.Length)) > 0)
                    stream.Write(buffer, 0, length);

                return stream.ToArray();
            }
        }
    }
}
