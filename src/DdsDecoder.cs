/*
 * Decodes a DDS image from a stream into a 32-bit ARGB Bitmap. Decode reads the fixed header and
 * the pixel format, then picks a format name from the FourCC code, from the DXGI value in the DX10
 * extension, or from the RGB flag. It passes that name to one decoder, which fills a tightly
 * packed BGRA byte buffer of width*height*4 bytes. The block decoders share BuildColorTable,
 * Set565, BuildAlphaTable and WriteColor, while the uncompressed paths write the buffer directly.
 * Only the first surface after the header is read, and the buffer is then copied into the locked
 * bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelreTo
{
    internal static class DdsDecoder
    {
        internal const uint DdsMagic = 0x20534444; // "DDS "
        /// <summary>
        /// Pixel-format flag bits: FourCcFlag means the FourCC code is valid, and RgbFlag means
        /// uncompressed data described by the bit count and the four masks.
        /// </summary>
        private const uint FourCcFlag = 0x00000004;
        private const uint RgbFlag = 0x00000040;

        public static Bitmap Decode(Stream input)
        {
            // leaveOpen is true, so disposing the reader leaves the caller's stream open.
            using (BinaryReader reader = new BinaryReader(input, Encoding.ASCII, true))
            {
                if (reader.ReadUInt32() != DdsMagic) throw new InvalidDataException("Keine DDS-Datei");
                // The header is read field by field as 31 four-byte values, 124 bytes in all, so
                // the reader then sits at the DX10 extension or at the pixel data.
                uint headerSize = reader.ReadUInt32();
                if (headerSize != 124) throw new InvalidDataException("Ungültiger DDS-Header");
                reader.ReadUInt32(); // flags
                // The checked casts turn values above int.MaxValue into an OverflowException
                // instead of negative sizes.
                int height = checked((int)reader.ReadUInt32());
                int width = checked((int)reader.ReadUInt32());
                int pitch = checked((int)reader.ReadUInt32());
                reader.ReadUInt32(); // depth
                reader.ReadUInt32(); // mipmaps
                // Eleven reserved words are skipped.
                for (int i = 0; i < 11; i++) reader.ReadUInt32(); // reserved
                uint pixelFormatSize = reader.ReadUInt32();
                uint flags = reader.ReadUInt32();
                uint fourCc = reader.ReadUInt32();
                int rgbBits = checked((int)reader.ReadUInt32());
                uint mask0 = reader.ReadUInt32();
                uint mask1 = reader.ReadUInt32();
                uint mask2 = reader.ReadUInt32();
                uint mask3 = reader.ReadUInt32();
                reader.ReadUInt32(); // caps
                // The last four header words are skipped unread.
                reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32();

                // Each side must be 1 to 32768 pixels, and the pixel-format block must declare its
                // fixed size of 32.
                if (pixelFormatSize != 32 || width <= 0 || height <= 0 || width > 32768 || height > 32768)
                    throw new InvalidDataException("Nicht unterstützte DDS-Abmessungen");

                // format stays empty when neither flag is set, which falls through to the
                // NotSupportedException below with the raw FourCC text.
                string format = "";
                if ((flags & FourCcFlag) != 0)
                {
                    format = FourCcToString(fourCc);
                    if (format == "DX10")
                    {
                        // The DX10 extension is five words. Only the first, the DXGI format, is
                        // used, but all five are consumed so the pixel data starts right after.
                        uint dxgi = reader.ReadUInt32();
                        reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32();
                        format = DxgiToFormat(dxgi);
                    }
                }
                else if ((flags & RgbFlag) != 0)
                {
                    format = "RGB";
                }

                // The product is computed as long so the limit check can't overflow. At most
                // 268,435,456 pixels makes a buffer of at most 1,073,741,824 bytes, so the checked
                // multiply stays within int.
                long pixelCount = (long)width * height;
                if (pixelCount > 268435456L) throw new InvalidDataException("DDS-Bild ist zu groß");
                byte[] output = new byte[checked(width * height * 4)];
                // Legacy FourCC names and the names from DxgiToFormat map to the same decoders.
                // Only BC1 keeps the three-colour mode with a transparent entry.
                if (format == "DXT1" || format == "BC1") DecodeBc1(reader, width, height, output, false);
                else if (format == "DXT3" || format == "BC2") DecodeBc2(reader, width, height, output);
                else if (format == "DXT5" || format == "BC3") DecodeBc3(reader, width, height, output);
                else if (format == "RGB") DecodeRgb(reader, width, height, pitch, rgbBits, mask0, mask1, mask2, mask3, output);
                else if (format == "RGBA8") DecodeRgba8(reader, width, height, output);
                else if (format == "BGRA8") DecodeBgra8(reader, width, height, output);
                else throw new NotSupportedException("DDS-Format wird nicht unterstützt: " + (format == "" ? FourCcToString(fourCc) : format));

                // Format32bppArgb stores each pixel in memory as B, G, R, A bytes, which is the
                // order every decoder writes into output.
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                Rectangle rect = new Rectangle(0, 0, width, height);
                BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // When the stride has no row padding, the whole buffer goes in one copy;
                    // otherwise each row of width*4 bytes is copied to its own stride offset.
                    if (data.Stride == width * 4)
                        Marshal.Copy(output, 0, data.Scan0, output.Length);
                    else
                        for (int y = 0; y < height; y++)
                            Marshal.Copy(output, y * width * 4, IntPtr.Add(data.Scan0, y * data.Stride), width * 4);
                }
                finally { bitmap.UnlockBits(data); }
                return bitmap;
            }
        }

        /// <summary>
        /// Maps a DXGI format number to the names Decode dispatches on. Unknown values come back as
        /// "DXGI " plus the number, which then only shows in the NotSupportedException message.
        /// </summary>
        private static string DxgiToFormat(uint value)
        {
            // DXGI_FORMAT_BC1/BC2/BC3 UNORM(+SRGB), R8G8B8A8 und B8G8R8A8.
            if (value == 71 || value == 72) return "BC1";
            if (value == 74 || value == 75) return "BC2";
            if (value == 77 || value == 78) return "BC3";
            if (value == 28 || value == 29) return "RGBA8";
            if (value == 87 || value == 91) return "BGRA8";
            return "DXGI " + value;
        }

        /// <summary>
        /// Builds the four characters least significant byte first, matching the byte order on
        /// disk, and trims trailing NUL characters.
        /// </summary>
        private static string FourCcToString(uint value)
        {
            return new string(new[] { (char)(value & 0xff), (char)((value >> 8) & 0xff), (char)((value >> 16) & 0xff), (char)((value >> 24) & 0xff) }).TrimEnd('\0');
        }

        /// <summary>
        /// Reads 8-byte blocks in row-major block order, each holding two RGB565 endpoints and 32
        /// bits of 2-bit indices with pixel 0 in the lowest bits. Edge blocks are still read in
        /// full, but pixels outside the image are skipped. For width 10, blocksX is 3, so columns
        /// 10 and 11 are dropped.
        /// </summary>
        private static void DecodeBc1(BinaryReader reader, int width, int height, byte[] output, bool forceFourColors)
        {
            int blocksX = (width + 3) / 4, blocksY = (height + 3) / 4;
            byte[] colors = new byte[16];
            for (int by = 0; by < blocksY; by++)
                for (int bx = 0; bx < blocksX; bx++)
                {
                    ushort c0 = reader.ReadUInt16(), c1 = reader.ReadUInt16();
                    uint indices = reader.ReadUInt32();
                    BuildColorTable(c0, c1, forceFourColors, colors);
                    for (int py = 0; py < 4; py++)
                    {
                        int y = by * 4 + py;
                        if (y >= height) continue;
                        for (int px = 0; px < 4; px++)
                        {
                            int x = bx * 4 + px;
                            if (x >= width) continue;
                            int local = py * 4 + px;
                            // Pixel px 1, py 2 has local 9, so its index is bits 18 and 19.
                            int index = (int)((indices >> (local * 2)) & 3);
                            // An alphaOverride of -1 keeps the table alpha, which is 0 for index 3
                            // in three-colour mode.
                            WriteColor(output, width, x, y, colors, index, -1);
                        }
                    }
                }
        }

        /// <summary>
        /// Reads 16-byte blocks: 64 bits of explicit 4-bit alpha, then a BC1-style colour block
        /// that always uses four colours.
        /// </summary>
        private static void DecodeBc2(BinaryReader reader, int width, int height, byte[] output)
        {
            int blocksX = (width + 3) / 4, blocksY = (height + 3) / 4;
            byte[] colors = new byte[16];
            for (int by = 0; by < blocksY; by++)
                for (int bx = 0; bx < blocksX; bx++)
                {
                    ulong alpha = reader.ReadUInt64();
                    ushort c0 = reader.ReadUInt16(), c1 = reader.ReadUInt16();
                    uint indices = reader.ReadUInt32();
                    BuildColorTable(c0, c1, true, colors);
                    for (int py = 0; py < 4; py++)
                    {
                        int y = by * 4 + py;
                        if (y >= height) continue;
                        for (int px = 0; px < 4; px++)
                        {
                            int x = bx * 4 + px;
                            if (x >= width) continue;
                            int local = py * 4 + px;
                            int index = (int)((indices >> (local * 2)) & 3);
                            // Multiplying by 17 maps 0..15 exactly onto 0..255: 15 gives 255 and 8
                            // gives 136.
                            int explicitAlpha = (int)(((alpha >> (local * 4)) & 0x0f) * 17);
                            WriteColor(output, width, x, y, colors, index, explicitAlpha);
                        }
                    }
                }
        }

        /// <summary>
        /// Reads 16-byte blocks: two alpha endpoints, then 48 bits of 3-bit alpha indices read byte
        /// by byte least significant first, then a four-colour BC1-style colour block.
        /// </summary>
        private static void DecodeBc3(BinaryReader reader, int width, int height, byte[] output)
        {
            int blocksX = (width + 3) / 4, blocksY = (height + 3) / 4;
            byte[] colors = new byte[16], alphas = new byte[8];
            for (int by = 0; by < blocksY; by++)
                for (int bx = 0; bx < blocksX; bx++)
                {
                    byte a0 = reader.ReadByte(), a1 = reader.ReadByte();
                    ulong alphaIndices = 0;
                    for (int i = 0; i < 6; i++) alphaIndices |= ((ulong)reader.ReadByte()) << (i * 8);
                    BuildAlphaTable(a0, a1, alphas);
                    ushort c0 = reader.ReadUInt16(), c1 = reader.ReadUInt16();
                    uint indices = reader.ReadUInt32();
                    BuildColorTable(c0, c1, true, colors);
                    for (int py = 0; py < 4; py++)
                    {
                        int y = by * 4 + py;
                        if (y >= height) continue;
                        for (int px = 0; px < 4; px++)
                        {
                            int x = bx * 4 + px;
                            if (x >= width) continue;
                            int local = py * 4 + px;
                            int index = (int)((indices >> (local * 2)) & 3);
                            // Each pixel has a 3-bit alpha index; local 5 takes bits 15 to 17.
                            int alphaIndex = (int)((alphaIndices >> (local * 3)) & 7);
                            WriteColor(output, width, x, y, colors, index, alphas[alphaIndex]);
                        }
                    }
                }
        }

        /// <summary>
        /// Fills four RGBA entries of four bytes each. In four-colour mode, entries 2 and 3 lie one
        /// third and two thirds of the way between the endpoints. Otherwise entry 2 is the midpoint
        /// and entry 3 is transparent black. The colors array is reused across blocks, and every
        /// byte is rewritten on each call.
        /// </summary>
        private static void BuildColorTable(ushort c0, ushort c1, bool forceFourColors, byte[] colors)
        {
            Set565(colors, 0, c0, 0xff);
            Set565(colors, 1, c1, 0xff);
            if (c0 > c1 || forceFourColors)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Red endpoints 255 and 0 give 170 and 85.
                    colors[8 + i] = (byte)((2 * colors[i] + colors[4 + i]) / 3);
                    colors[12 + i] = (byte)((colors[i] + 2 * colors[4 + i]) / 3);
                }
                colors[11] = 0xff;
                colors[15] = 0xff;
            }
            else
            {
                for (int i = 0; i < 3; i++) colors[8 + i] = (byte)((colors[i] + colors[4 + i]) / 2);
                colors[11] = 0xff;
                colors[15] = colors[14] = colors[13] = colors[12] = 0;
            }
        }

        /// <summary>
        /// Expands the 5- and 6-bit fields to 0..255 with rounding. Red 16 gives (16*255+15)/31 =
        /// 132, and 31 or 63 give 255.
        /// </summary>
        private static void Set565(byte[] colors, int index, ushort value, byte alpha)
        {
            int offset = index * 4;
            int red = (value >> 11) & 0x1f, green = (value >> 5) & 0x3f, blue = value & 0x1f;
            colors[offset] = (byte)((red * 255 + 15) / 31);
            colors[offset + 1] = (byte)((green * 255 + 31) / 63);
            colors[offset + 2] = (byte)((blue * 255 + 15) / 31);
            colors[offset + 3] = alpha;
        }

        /// <summary>
        /// If a0 &gt; a1, six interpolated values follow the endpoints. Otherwise four are
        /// interpolated, and entries 6 and 7 are fixed at 0 and 255. With a0 = 255 and a1 = 0,
        /// entry 2 is 6*255/7 = 218.
        /// </summary>
        private static void BuildAlphaTable(byte a0, byte a1, byte[] alphas)
        {
            alphas[0] = a0; alphas[1] = a1;
            if (a0 > a1)
                for (int i = 1; i <= 6; i++) alphas[i + 1] = (byte)(((7 - i) * a0 + i * a1) / 7);
            else
            {
                for (int i = 1; i <= 4; i++) alphas[i + 1] = (byte)(((5 - i) * a0 + i * a1) / 5);
                alphas[6] = 0; alphas[7] = 255;
            }
        }

        /// <summary>
        /// Copies table entry colorIndex into output as B, G, R, A. A negative alphaOverride uses
        /// the table alpha, and any other value replaces it.
        /// </summary>
        private static void WriteColor(byte[] output, int width, int x, int y, byte[] colors, int colorIndex, int alphaOverride)
        {
            int source = colorIndex * 4;
            int target = (y * width + x) * 4;
            output[target] = colors[source + 2];
            output[target + 1] = colors[source + 1];
            output[target + 2] = colors[source];
            output[target + 3] = alphaOverride >= 0 ? (byte)alphaOverride : colors[source + 3];
        }

        /// <summary>
        /// Handles 24- or 32-bit little-endian pixels, reading one row at a time and converting
        /// each channel through its mask. pitch is used as the row length only when it is at least
        /// the packed row size and at most 4096 bytes more; otherwise rows are taken as packed. For
        /// width 3 at 24 bits, rowBytes is 9, and a pitch of 12 reads 12 bytes per row.
        /// </summary>
        private static void DecodeRgb(BinaryReader reader, int width, int height, int pitch, int bits, uint rMask, uint gMask, uint bMask, uint aMask, byte[] output)
        {
            if (bits != 24 && bits != 32) throw new NotSupportedException("DDS RGB " + bits + " Bit wird nicht unterstützt");
            int bytesPerPixel = bits / 8;
            int rowBytes = width * bytesPerPixel;
            int readBytes = pitch >= rowBytes && pitch <= rowBytes + 4096 ? pitch : rowBytes;
            byte[] row = new byte[readBytes];
            for (int y = 0; y < height; y++)
            {
                int read = reader.Read(row, 0, row.Length);
                if (read != row.Length) throw new EndOfStreamException();
                for (int x = 0; x < width; x++)
                {
                    int source = x * bytesPerPixel;
                    uint value = row[source] | ((uint)row[source + 1] << 8) | ((uint)row[source + 2] << 16);
                    if (bytesPerPixel == 4) value |= ((uint)row[source + 3] << 24);
                    int target = (y * width + x) * 4;
                    output[target] = Extract(value, bMask, 0);
                    output[target + 1] = Extract(value, gMask, 0);
                    output[target + 2] = Extract(value, rMask, 0);
                    // A zero alpha mask means every pixel is opaque.
                    output[target + 3] = aMask == 0 ? (byte)255 : Extract(value, aMask, 255);
                }
            }
        }

        /// <summary>
        /// Shifts the masked field down to bit 0 and rescales it to 0..255 with rounding, using
        /// probe, the shifted mask, as divisor. A mask of 0xFF0000 gives shift 16 and probe 255, so
        /// the byte comes back unchanged; a 5-bit field value of 31 becomes 255. The zero check
        /// keeps the shift loop from running forever.
        /// </summary>
        private static byte Extract(uint value, uint mask, byte fallback)
        {
            if (mask == 0) return fallback;
            int shift = 0;
            uint probe = mask;
            while ((probe & 1) == 0) { probe >>= 1; shift++; }
            uint component = (value & mask) >> shift;
            return (byte)((component * 255 + probe / 2) / probe);
        }

        /// <summary>
        /// Source bytes arrive as R, G, B, A and are swapped into the B, G, R, A order of output.
        /// </summary>
        private static void DecodeRgba8(BinaryReader reader, int width, int height, byte[] output)
        {
            for (int pixel = 0; pixel < width * height; pixel++)
            {
                byte r = reader.ReadByte(), g = reader.ReadByte(), b = reader.ReadByte(), a = reader.ReadByte();
                int target = pixel * 4;
                output[target] = b; output[target + 1] = g; output[target + 2] = r; output[target + 3] = a;
            }
        }

        /// <summary>
        /// The data already matches the output byte order, so it is read straight into the buffer
        /// in one call.
        /// </summary>
        private static void DecodeBgra8(BinaryReader reader, int width, int height, byte[] output)
        {
            int count = checked(width * height * 4);
            int read = reader.Read(output, 0, count);
            if (read != count) throw new EndOfStreamException();
        }
    }
}
