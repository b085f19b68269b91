/*
 * Builds a small bitmap font in memory, writes it to a temp file and loads it with
 * TcuiTinyFont.TryLoadFile. The tests then check the font's measurements, its rendered pixels and
 * its refusal of files it cannot read.
 */
using System.IO;
using System.Linq;
using MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.Designer
{
    public class TcuiTinyFontTests
    {
        // Writes to a file and loads a 6 x 2 bitmap font: 'A' (3 wide, left margin 1) and 'B' (2 wide, right margin 1)
        // in one range, 'a' (1 wide) in a second range placed at x 5; line height 2 + external leading 1.
        private static TcuiTinyFont LoadFont(byte bitsPerPixel = 1, int cut = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((ushort)2);
            foreach (short v in new short[] { 0, 2, 0, 0, 1, 2, 3, /* ranges */ 2, /* characters */ 3, 0, 0 })
            {
                w.Write(v);
            }
            w.Write(6u); w.Write(2u); w.Write((ushort)0); w.Write(bitsPerPixel); w.Write((byte)0);
            // Range records are index, first and last character, and x offset into the bitmap. The
            // character records below are offset, left margin and right margin.
            foreach (var (index, first, last, offset) in new[] { (0u, 'A', 'B', 0u), (2u, 'a', 'a', 5u), (3u, '\0', '\0', 5u) })
            {
                w.Write(index); w.Write((ushort)first); w.Write((ushort)last); w.Write(offset);
            }
            foreach (var (offset, left, right) in new[] { (0, 1, 0), (3, 0, 1), (0, 0, 0), (1, 0, 0) })
            {
                w.Write((ushort)offset); w.Write((sbyte)left); w.Write((sbyte)right);
            }
            // Each bitmap row is one uint, with bit n for column n of the 6-pixel-wide strip.
            w.Write(1u << 0 | 1u << 4 | 1u << 5); // row 0: A's column 0, B's column 1, a
            w.Write(1u << 2);                      // row 1: A's column 2
            string path = Path.GetTempFileName();
            try
            {
                // cut drops that many bytes from the end to make a truncated file, and finally
                // deletes the temp file even when loading throws.
                File.WriteAllBytes(path, stream.ToArray().Take((int)stream.Length - cut).ToArray());
                return TcuiTinyFont.TryLoadFile(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReadsAFontFileAndDrawsTextWithIt()
        {
            TcuiTinyFont font = LoadFont();
            Assert.NotNull(font);
            Assert.Equal(3, font.LineHeight);
            font.Measure("AB\na?", out int width, out int height);
            // Width 7 is A's margin 1 plus width 3, then B's width 2 plus margin 1, on the first
            // line. Height 6 is two lines of 3.
            Assert.Equal((7, 6), (width, height));

            int[] pixels = font.Render("AB\na", 0x80FF0000, out width, out height);
            Assert.Equal((7, 6), (width, height));
            int red = unchecked((int)0x80800000);
            var set = Enumerable.Range(0, pixels.Length).Where(i => pixels[i] != 0).ToArray();
            // In the 7-wide image, index 1 is A's column 0 after its margin, and 5 is B's column 1
            // at x 4 + 1. Index 10 is A's column 2 on row 1, and 21 is 'a' at row 3, where the
            // second line starts.
            Assert.Equal(new[] { 1, 5, 7 + 3, 3 * 7 }, set);
            // Every set pixel keeps alpha 0x80, with red scaled from 0xFF to 0x80.
            Assert.All(set, i => Assert.Equal(red, pixels[i]));
            // Text with no glyph in the font renders to null.
            Assert.Null(font.Render("?", 0xFF000000, out width, out height));
        }

        [Fact]
        public void TryLoadFileReturnsNullForFilesItCannotRead()
        {
            Assert.Null(TcuiTinyFont.TryLoadFile(Path.Combine(Path.GetTempPath(), "no-such-font.tinyfnt")));
            Assert.Null(LoadFont(cut: 4));
            Assert.Null(LoadFont(bitsPerPixel: 2));
        }
    }
}
