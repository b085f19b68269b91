using System;
using System.IO;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview
{
    /// <summary>
    /// A board bitmap font (.tinyfnt) read for the preview: its metrics, character ranges and
    /// 1-bit glyph bitmap. Text is drawn into a Pbgra32 pixel buffer that the renderer turns
    /// into a bitmap, so reading and drawing need no WPF type.
    /// </summary>
    internal sealed class TcuiTinyFont
    {
        /// <summary>Reads a .tinyfnt file; null for a file that is missing or can't be read as one.</summary>
        public static TcuiTinyFont TryLoadFile(string path)
        {
            try
            {
                return Read(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Height of one line of text in pixels (glyph height plus external leading).</summary>
        public int LineHeight => _height + Math.Max(0, _externalLeading);

        /// <summary>Pixel size of <paramref name="text"/>; lines split on '\n', characters the font lacks take no room.</summary>
        public void Measure(string text, out int width, out int height)
        {
            string[] lines = SplitLines(text);
            width = 0;
            foreach (string line in lines)
            {
                width = Math.Max(width, LineWidth(line));
            }
            height = width == 0 ? 0 : lines.Length * LineHeight;
        }

        /// <summary>
        /// Draws <paramref name="text"/> in colour <paramref name="argb"/> (0xAARRGGBB) on a transparent
        /// Pbgra32 buffer of <paramref name="width"/> x <paramref name="height"/> pixels (stride width * 4);
        /// null when nothing would be drawn.
        /// </summary>
        public int[] Render(string text, uint argb, out int width, out int height)
        {
            Measure(text, out width, out height);
            if (width == 0 || height == 0)
            {
                return null;
            }
            uint a = argb >> 24;
            int pixel = (int)((a << 24) | ((argb >> 16 & 0xFF) * a / 255 << 16) | ((argb >> 8 & 0xFF) * a / 255 << 8) | ((argb & 0xFF) * a / 255));
            var pixels = new int[width * height];
            string[] lines = SplitLines(text);
            for (int l = 0; l < lines.Length; l++)
            {
                int x = 0;
                int top = l * LineHeight;
                foreach (char c in lines[l])
                {
                    if (!TryGetGlyph(c, out int gx, out int gw, out int left, out int right))
                    {
                        continue;
                    }
                    x += left;
                    for (int row = 0; row < _bitmapHeight && top + row < height; row++)
                    {
                        for (int col = 0; col < gw; col++)
                        {
                            int sx = gx + col;
                            if (x + col >= 0 && x + col < width
                                && (_bits[row * _wordsPerRow + (sx >> 5)] >> (sx & 31) & 1) != 0)
                            {
                                pixels[(top + row) * width + x + col] = pixel;
                            }
                        }
                    }
                    x += gw + right;
                }
            }
            return pixels;
        }

        // File layout (little-endian): metrics (u16 height, i16 offset, ascent, descent, internal
        // leading, external leading, average and maximum character width), i16 range count,
        // i16 character count, i16 flags, i16 pad; the bitmap description (u32 width, u32 height,
        // u16 flags, u8 bits per pixel, u8 type); count + 1 ranges (u32 index of the first
        // character, u16 first char, u16 last char, u32 x offset of the range), the last one closing
        // the list; count + 1 characters (u16 x offset, i8 left margin, i8 right margin), the last one
        // marking the end of the bitmap; then the 1-bit bitmap, each row padded to 32-bit words, a
        // row's pixel x in bit x % 32 of word x / 32.
        private const int HeaderSize = 24 + 12;

        private int _height;
        private int _externalLeading;
        private int _bitmapHeight;
        private int _wordsPerRow;
        private uint[] _bits;
        private Range[] _ranges;
        private Glyph[] _glyphs;

        private struct Range
        {
            public int FirstIndex;
            public char FirstChar;
            public char LastChar;
            public int Offset;
        }

        private struct Glyph
        {
            public int Offset;
            public int MarginLeft;
            public int MarginRight;
        }

        private static TcuiTinyFont Read(byte[] data)
        {
            if (data.Length < HeaderSize)
            {
                return null;
            }
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var font = new TcuiTinyFont { _height = reader.ReadUInt16() };
                reader.ReadBytes(8); // offset, ascent, descent, internal leading
                font._externalLeading = reader.ReadInt16();
                reader.ReadBytes(4); // average and maximum character width
                int rangeCount = reader.ReadInt16();
                int charCount = reader.ReadInt16();
                reader.ReadBytes(4); // flags, pad
                long bitmapWidth = reader.ReadUInt32();
                long bitmapHeight = reader.ReadUInt32();
                reader.ReadUInt16(); // bitmap flags
                int bitsPerPixel = reader.ReadByte();
                reader.ReadByte(); // bitmap type
                if (rangeCount < 0 || charCount < 0 || bitsPerPixel != 1 || bitmapWidth > 0xFFFFFF || bitmapHeight > 0xFFFF)
                {
                    return null;
                }
                font._bitmapHeight = (int)bitmapHeight;
                font._wordsPerRow = (int)((bitmapWidth + 31) / 32);
                long bitmapBytes = (long)font._wordsPerRow * 4 * bitmapHeight;
                if (data.Length < HeaderSize + 12L * (rangeCount + 1) + 4L * (charCount + 1) + bitmapBytes)
                {
                    return null;
                }

                font._ranges = new Range[rangeCount + 1];
                for (int i = 0; i <= rangeCount; i++)
                {
                    font._ranges[i] = new Range
                    {
                        FirstIndex = (int)reader.ReadUInt32(),
                        FirstChar = (char)reader.ReadUInt16(),
                        LastChar = (char)reader.ReadUInt16(),
                        Offset = (int)reader.ReadUInt32(),
                    };
                }
                font._glyphs = new Glyph[charCount + 1];
                for (int i = 0; i <= charCount; i++)
                {
                    font._glyphs[i] = new Glyph { Offset = reader.ReadUInt16(), MarginLeft = reader.ReadSByte(), MarginRight = reader.ReadSByte() };
                }
                font._bits = new uint[bitmapBytes / 4];
                for (int i = 0; i < font._bits.Length; i++)
                {
                    font._bits[i] = reader.ReadUInt32();
                }

                // Every range must name characters that exist and lie inside the bitmap.
                for (int r = 0; r < rangeCount; r++)
                {
                    Range range = font._ranges[r];
                    if (range.LastChar < range.FirstChar || range.FirstIndex < 0
                        || range.FirstIndex + (range.LastChar - range.FirstChar) >= charCount)
                    {
                        return null;
                    }
                    for (char c = range.FirstChar; ; c++)
                    {
                        if (!font.TryGetGlyph(c, out int gx, out int gw, out _, out _) || gx < 0 || gw < 0 || gx + gw > bitmapWidth)
                        {
                            return null;
                        }
                        if (c == range.LastChar)
                        {
                            break;
                        }
                    }
                }
                return font;
            }
        }

        // The glyph of c: its x and width in the bitmap and its margins; false when the font lacks c.
        private bool TryGetGlyph(char c, out int x, out int width, out int marginLeft, out int marginRight)
        {
            for (int r = 0; r < _ranges.Length - 1; r++)
            {
                Range range = _ranges[r];
                if (c < range.FirstChar || c > range.LastChar)
                {
                    continue;
                }
                int index = range.FirstIndex + (c - range.FirstChar);
                Glyph glyph = _glyphs[index];
                // The next character's x: in this range, or the first of the next (or the closing) range.
                int nextOffset = c < range.LastChar ? range.Offset : _ranges[r + 1].Offset;
                x = range.Offset + glyph.Offset;
                width = nextOffset + _glyphs[index + 1].Offset - x;
                marginLeft = glyph.MarginLeft;
                marginRight = glyph.MarginRight;
                return true;
            }
            x = width = marginLeft = marginRight = 0;
            return false;
        }

        private int LineWidth(string line)
        {
            int width = 0;
            foreach (char c in line)
            {
                if (TryGetGlyph(c, out _, out int w, out int left, out int right))
                {
                    width += left + w + right;
                }
            }
            return Math.Max(0, width);
        }

        private static string[] SplitLines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Split('\n');
        }
    }
}
