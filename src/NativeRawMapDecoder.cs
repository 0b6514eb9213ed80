/*
 * Decodes a native game map file into a grid of raw per-pixel values at a requested resolution.
 * The decoder reads only the source cells whose centres fall on target pixels. The whole file is
 * read into memory and its first four bytes select one of the two layouts. GRLE is a single 8-bit
 * channel stored as byte runs. GDM is a square split into chunks, with one palette, raw or uniform
 * block per chunk and channel range. In both layouts the selected target rows and columns come
 * from Centers, and every value is written into Values in row-major order.
 */
using System;
using System.IO;

namespace BelreTo {
    // Rohwerte einer nativen Spielkarte (GDM/GRLE), an den Zellzentren des Zielrasters abgetastet.
    internal sealed class NativeRawMap {
        /// <summary>
        /// Width/Height are the target size and SourceWidth/SourceHeight the file's grid. Channels
        /// is the bit width of each value (8 for GRLE), and TypeIndexChannels comes from the
        /// extended GDM header, otherwise 0.
        /// </summary>
        public int Width, Height, SourceWidth, SourceHeight, Channels, TypeIndexChannels;
        /// <summary>
        /// Row-major, Width×Height entries; GDM values combine every channel range at its bit
        /// offset.
        /// </summary>
        public uint[] Values;
    }

    // Byte-Layouts: GRLE v1 mit 21-Byte-Header, GDM "MDF/!MDF mit Blöcken je Kanalbereich.
    internal static class NativeRawMapDecoder {
        private const int MaxChannels = 24;

        /// <summary>
        /// Both target dimensions must be at least 1. A file whose signature matches neither layout
        /// is rejected with its file name in the message.
        /// </summary>
        public static NativeRawMap DecodeSampled(string path, int width, int height) {
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(width < 1 ? "width" : "height");
            byte[] data = ReadFile(path);
            if (data.Length >= 4 && data[0] == 'G' && data[1] == 'R' && data[2] == 'L' && data[3] == 'E') return DecodeGrle(data, width, height);
            if (data.Length >= 4 && (data[0] == '"' || data[0] == '!') && data[1] == 'M' && data[2] == 'D' && data[3] == 'F') return DecodeGdm(data, width, height);
            throw new InvalidDataException("Unbekanntes natives Kartenformat: " + Path.GetFileName(path));
        }

        private static byte[] ReadFile(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length > 1L << 30) throw new InvalidDataException("Native Karte zu groß");
                var data = new byte[stream.Length];
                int offset = 0;
                while (offset < data.Length) {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) throw new EndOfStreamException("Native Karte unvollständig gelesen");
                    offset += read;
                }
                return data;
            }
        }

        // Quellindex der Zelle, deren Zentrum im Zielpixel liegt: ((2x+1)*Quelle)/(2*Ziel).
        private static int[] Centers(int source, int target) {
            var result = new int[target];
            // The long product avoids overflow. Source 4096 to target 1024 gives indices 2, 6,
            // 10…, which never decrease, and the GRLE row fill and FirstTargets depend on that.
            for (int i = 0; i < target; i++) result[i] = (int)(((long)(2 * i + 1) * source) / (2L * target));
            return result;
        }

        /// <summary>
        /// Little-endian; a value with the top bit set comes out negative, and the callers' range
        /// checks reject it.
        /// </summary>
        private static int U32(byte[] d, int at) { return d[at] | d[at + 1] << 8 | d[at + 2] << 16 | d[at + 3] << 24; }

        private static NativeRawMap DecodeGrle(byte[] d, int width, int height) {
            if (d.Length < 21) throw new InvalidDataException("GRLE-Header unvollständig");
            if (d[4] != 1) throw new InvalidDataException("Nicht unterstützte GRLE-Version " + d[4]);
            // Header: signature, version byte 4, then width, height, channel count and data length
            // as 32-bit fields from byte 5. Run data starts at byte 21.
            int sourceWidth = U32(d, 5), sourceHeight = U32(d, 9), imageChannels = U32(d, 13), length = U32(d, 17);
            if (sourceWidth < 1 || sourceHeight < 1 || sourceWidth > 65536 || sourceHeight > 65536 || (long)sourceWidth * sourceHeight > 1L << 30)
                throw new InvalidDataException("Ungültige GRLE-Abmessungen");
            if (imageChannels != 1) throw new InvalidDataException("Nicht unterstützte GRLE-Kanalzahl " + imageChannels);
            if (length < 0 || 21L + length > d.Length) throw new InvalidDataException("GRLE-Daten über Dateiende");
            var map = new NativeRawMap { Width = width, Height = height, SourceWidth = sourceWidth, SourceHeight = sourceHeight, Channels = 8, TypeIndexChannels = 0, Values = new uint[width * height] };
            int[] sx = Centers(sourceWidth, width), sy = Centers(sourceHeight, height);
            var row = new byte[sourceWidth];
            long total = (long)sourceWidth * sourceHeight, position = 0;
            int at = 21, end = 21 + length, targetRow = 0;
            while (at < end) {
                byte value = d[at++];
                long count = 1;
                // A repeated byte starts a run of at least 2, and the following bytes are added
                // while each equals 255: 7,7,3 gives five 7s and 7,7,255,1 gives 258.
                if (at < end && d[at] == value) {
                    at++; count = 2;
                    int add;
                    do {
                        if (at >= end) throw new InvalidDataException("GRLE-Lauflänge abgeschnitten");
                        add = d[at++]; count += add;
                    } while (add == 255);
                }
                if (position + count > total) throw new InvalidDataException("GRLE-Daten länger als das Bild");
                while (count > 0) {
                    int y = (int)(position / sourceWidth), x = (int)(position % sourceWidth);
                    // A run may span source rows, so it is consumed one row segment at a time.
                    int n = (int)Math.Min(count, sourceWidth - x);
                    // Bytes are copied into the row buffer only for a source row that the next
                    // target row samples; the others are skipped.
                    bool needed = targetRow < height && sy[targetRow] == y;
                    if (needed) for (int i = 0; i < n; i++) row[x + i] = value;
                    position += n; count -= n;
                    // Once a source row is complete, every target row sampling it is filled
                    // through sx, so a target taller than the source repeats that row.
                    if (x + n == sourceWidth)
                        for (; targetRow < height && sy[targetRow] == y; targetRow++)
                            for (int tx = 0, o = targetRow * width; tx < width; tx++) map.Values[o + tx] = row[sx[tx]];
                }
            }
            // Runs must cover exactly width×height cells; fewer or more is an error.
            if (position != total) throw new InvalidDataException("GRLE-Daten kürzer als das Bild");
            return map;
        }

        private static NativeRawMap DecodeGdm(byte[] d, int width, int height) {
            // A leading '"' selects the 16-byte header with a 32-bit version at byte 4 that must
            // be 0; '!' selects the 9-byte header. Both then hold the same five fields.
            bool extended = d[0] == '"';
            int headerLength = extended ? 16 : 9;
            if (d.Length < headerLength) throw new InvalidDataException("GDM-Header unvollständig");
            int h = extended ? 8 : 4;
            if (extended && U32(d, 4) != 0) throw new InvalidDataException("Nicht unterstützte GDM-Version");
            int sizeLog = d[h], chunkLog = d[h + 1], maxBpp = d[h + 2], channels = d[h + 3], ranges = d[h + 4];
            // Only the extended header carries the type-index count and the number of three-byte
            // mapping records, which are skipped unread.
            int typeIndex = extended ? d[13] : 0, mappings = extended ? d[14] : 0;
            // The side 2^(sizeLog+5) is at most 32768, the chunk is never larger than the side,
            // and palette entries stay within 16 bits.
            if (sizeLog + 5 > 15 || chunkLog < 1 || chunkLog > 10 || chunkLog > sizeLog + 5 || maxBpp < 1 || maxBpp > 16 || channels < 1 || channels > MaxChannels ||
                ranges < 1 || ranges > channels || typeIndex > channels)
                throw new InvalidDataException("Ungültiger GDM-Header");
            // first[r] is the lowest channel bit of range r; first[0] is 0 and first[ranges] is
            // channels. With 10 channels and boundary byte 6, ranges cover bits 0–5 and 6–9.
            var first = new int[ranges + 1];
            first[ranges] = channels;
            int at = headerLength;
            if (d.Length < at + ranges - 1 + 3 * mappings) throw new InvalidDataException("GDM-Kanalbereiche unvollständig");
            for (int r = 1; r < ranges; r++) {
                first[r] = d[at++];
                if (first[r] <= first[r - 1] || first[r] >= channels) throw new InvalidDataException("Ungültige GDM-Kanalbereiche");
            }
            for (int r = 0; r < ranges; r++)
                if (first[r + 1] - first[r] > 16) throw new InvalidDataException("GDM-Kanalbereich breiter als 16 Bit");
            at += 3 * mappings;
            int side = 1 << (sizeLog + 5), chunk = 1 << chunkLog, chunks = side >> chunkLog, pixels = chunk * chunk;
            var map = new NativeRawMap { Width = width, Height = height, SourceWidth = side, SourceHeight = side, Channels = channels, TypeIndexChannels = typeIndex, Values = new uint[width * height] };
            int[] sx = Centers(side, width), sy = Centers(side, height);
            int[] xFirst = FirstTargets(sx, chunks, chunkLog), yFirst = FirstTargets(sy, chunks, chunkLog);
            var palette = new int[1 << maxBpp];
            // Blocks appear in file order: chunk rows, then chunk columns, then each range within
            // a chunk.
            for (int cy = 0; cy < chunks; cy++)
                for (int cx = 0; cx < chunks; cx++)
                    for (int r = 0; r < ranges; r++) {
                        int rangeWidth = first[r + 1] - first[r];
                        if (at + 2 > d.Length) throw new InvalidDataException("GDM-Block über Dateiende");
                        // Byte one is the bit depth and byte two the palette size. Size 0 means
                        // raw values of exactly the range width, and depth 0 means a uniform block
                        // with one palette entry.
                        int bits = d[at], count = d[at + 1];
                        bool raw = count == 0, uniform = bits == 0;
                        if (raw ? bits != rangeWidth : uniform ? count != 1 : bits > maxBpp || count > 1 << bits)
                            throw new InvalidDataException(String.Format("Defekter GDM-Block {0},{1} Bereich {2}: bd={3} pc={4}", cx, cy, r, bits, count));
                        // Palette entries are two bytes each, and the index bitmap needs
                        // bits×pixels rounded up to bytes: a 64×64 chunk at 2 bits takes 1024
                        // bytes, and a uniform block takes none.
                        int bitmap = at + 2 + 2 * count, bitmapLength = (bits * pixels + 7) / 8;
                        if ((long)bitmap + bitmapLength > d.Length) throw new InvalidDataException("GDM-Block über Dateiende");
                        for (int p = 0; p < count; p++) {
                            palette[p] = d[at + 2 + 2 * p] | d[at + 3 + 2 * p] << 8;
                            if (palette[p] >> rangeWidth != 0) throw new InvalidDataException("GDM-Palettenwert überschreitet Kanalbereich");
                        }
                        // When the palette fills all 2^bits slots every index is valid, so the
                        // scan runs only for a shorter palette.
                        if (!raw && !uniform && count < 1 << bits && !IndicesBelow(d, bitmap, bitmapLength, pixels, bits, count))
                            throw new InvalidDataException(String.Format("GDM-Palettenindex außerhalb der Palette in Block {0},{1}", cx, cy));
                        for (int ty = yFirst[cy]; ty < yFirst[cy + 1]; ty++) {
                            // Only target pixels whose source cell lies in this chunk are visited;
                            // masking with chunk−1 gives the cell's position inside the chunk.
                            int local = (sy[ty] & (chunk - 1)) * chunk, o = ty * width;
                            for (int tx = xFirst[cx]; tx < xFirst[cx + 1]; tx++) {
                                int index = local + (sx[tx] & (chunk - 1));
                                int value = uniform ? palette[0] : raw ? Bits(d, bitmap, bitmapLength, index, bits) : palette[Bits(d, bitmap, bitmapLength, index, bits)];
                                // Values start at zero and each range ORs its bits in at its own
                                // offset, so the ranges combine without overlapping.
                                map.Values[o + tx] |= (uint)value << first[r];
                            }
                        }
                        at = bitmap + bitmapLength;
                    }
            // Every byte must belong to a block; trailing data makes the file invalid.
            if (at != d.Length) throw new InvalidDataException("Unerwartete Daten nach dem letzten GDM-Block");
            return map;
        }

        // firsts[c]..firsts[c+1]: Zielindizes, deren Quellzelle im Chunk c liegt (Quellindizes steigen monoton).
        private static int[] FirstTargets(int[] sources, int chunks, int chunkLog) {
            var firsts = new int[chunks + 1];
            int t = 0;
            // firsts[c] is the first target whose source chunk is at least c. For sources 2, 6, 10
            // with chunk size 8, firsts[1] is 2, and firsts[chunks] equals the target count.
            for (int c = 0; c <= chunks; c++) {
                while (t < sources.Length && sources[t] >> chunkLog < c) t++;
                firsts[c] = t;
            }
            return firsts;
        }

        private static bool IndicesBelow(byte[] d, int offset, int length, int pixels, int bits, int count) {
            // For 1 or 2 bits filling whole bytes, bytes are tested with masks instead of reading
            // each index.
            if (bits <= 2 && pixels * bits % 8 == 0) {
                // Ganze Bytes prüfen: 1 Bit mit 1 Eintrag, 2 Bit mit 1/2/3 Einträgen.
                int mask = bits == 1 || count == 1 ? 0xFF : count == 2 ? 0xAA : 0;
                for (int at = offset; at < offset + length; at++)
                    if ((d[at] & mask) != 0 || (mask == 0 && (d[at] & d[at] >> 1 & 0x55) != 0)) return false;
                return true;
            }
            // Other depths read every index and fail on the first one at or above the palette
            // size.
            for (int i = 0; i < pixels; i++)
                if (Bits(d, offset, length, i, bits) >= count) return false;
            return true;
        }

        // Pixel i belegt die Bits [i*bd, i*bd+bd) eines LSB-first gelesenen Bitstroms.
        private static int Bits(byte[] d, int offset, int length, int index, int bits) {
            int bit = index * bits, at = offset + (bit >> 3), end = offset + length;
            // Up to three bytes are read, never past the block end, which covers a 16-bit field
            // starting at any bit: bits 3 and index 3 start at bit 9, byte 1, shift 1.
            int word = d[at] | (at + 1 < end ? d[at + 1] << 8 : 0) | (at + 2 < end ? d[at + 2] << 16 : 0);
            return (word >> (bit & 7)) & ((1 << bits) - 1);
        }
    }
}
