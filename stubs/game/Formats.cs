// Stand-in for Farming Simulator 25 and its Lua mod FS25_BelreTo (part of the game stand-in, see Game.cs):
// the byte formats the game itself produces and the mod copies into the telemetry folder. The overview image
// is a plain PNG; the density maps use the GIANTS layouts (GRLE, GDM with the "MDF header). Nothing here is
// taken from the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelreTo.Standin
{
    internal static class Formats
    {
        // 8-bit RGB PNG: signature, IHDR, one zlib IDAT (filter 0 per row), IEND.
        public static byte[] Png(int width, int height, byte[] rgb)
        {
            var raw = new MemoryStream();
            using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++) { zlib.WriteByte(0); zlib.Write(rgb, y * width * 3, width * 3); }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream output, string type, byte[] data)
        {
            var block = new byte[data.Length + 12];
            BigEndian(block, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, block, 4);
            Array.Copy(data, 0, block, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++)
            {
                crc ^= block[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(block, data.Length + 8, ~crc);
            output.Write(block);
        }

        private static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16); buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
        }

        // GRLE v1: 21-byte header, then runs over the whole image (rows run on): a single pixel is "V",
        // a run of N >= 2 is "V V", k x FF and t with N = 255k + t + 2. corrupt adds one pixel too many.
        public static byte[] Grle(int width, int height, byte[] values, bool corrupt)
        {
            var payload = new MemoryStream();
            int count = width * height;
            for (int i = 0; i < count;)
            {
                int end = i + 1;
                while (end < count && values[end] == values[i]) end++;
                payload.WriteByte(values[i]);
                if (end - i > 1)
                {
                    payload.WriteByte(values[i]);
                    int rest = end - i - 2;
                    for (; rest >= 255; rest -= 255) payload.WriteByte(255);
                    payload.WriteByte((byte)rest);
                }
                i = end;
            }
            if (corrupt) payload.WriteByte((byte)(values[count - 1] ^ 1));
            var file = new MemoryStream();
            var writer = new BinaryWriter(file);
            writer.Write(Encoding.ASCII.GetBytes("GRLE")); writer.Write((byte)1);
            writer.Write((uint)width); writer.Write((uint)height); writer.Write(1u); writer.Write((uint)payload.Length);
            writer.Write(payload.ToArray());
            return file.ToArray();
        }

        // GDM with the "MDF header (version 0, 32x32 chunks, maxBpp 2, no mappings). Every chunk has one block per
        // compression range: uniform (bd 0, one palette entry), palette (bd 1-2) or raw (bd = range width);
        // bitmaps are packed LSB-first, pixel after pixel. corrupt gives the first palette block an impossible bd.
        public static byte[] Gdm(int size, int channels, int[] rangeStarts, int typeIndexChannels, uint[] values, bool corrupt)
        {
            var file = new MemoryStream();
            file.Write(new byte[] { 0x22, 0x4D, 0x44, 0x46, 0, 0, 0, 0 });
            int sizeLog = 0;
            while ((1 << (sizeLog + 5)) < size) sizeLog++;
            file.Write(new byte[] { (byte)sizeLog, 5, 2, (byte)channels, (byte)(rangeStarts.Length + 1), (byte)typeIndexChannels, 0, 0 });
            foreach (int start in rangeStarts) file.WriteByte((byte)start);
            var bounds = new List<int> { 0 };
            bounds.AddRange(rangeStarts); bounds.Add(channels);
            var chunk = new uint[1024];
            for (int chunkY = 0; chunkY < size / 32; chunkY++)
                for (int chunkX = 0; chunkX < size / 32; chunkX++)
                    for (int range = 0; range + 1 < bounds.Count; range++)
                    {
                        int bitWidth = bounds[range + 1] - bounds[range];
                        var palette = new List<uint>();
                        for (int i = 0; i < 1024; i++)
                        {
                            chunk[i] = (values[(chunkY * 32 + i / 32) * size + chunkX * 32 + i % 32] >> bounds[range]) & ((1u << bitWidth) - 1);
                            if (palette.Count <= 4 && !palette.Contains(chunk[i])) palette.Add(chunk[i]);
                        }
                        if (palette.Count == 1) { file.Write(new byte[] { 0, 1, (byte)palette[0], (byte)(palette[0] >> 8) }); continue; }
                        bool raw = palette.Count > 4;
                        int bits = raw ? bitWidth : palette.Count <= 2 ? 1 : 2;
                        file.WriteByte((byte)(corrupt && !raw ? 3 : bits));
                        corrupt &= raw;
                        file.WriteByte((byte)(raw ? 0 : palette.Count));
                        if (!raw) foreach (uint entry in palette) { file.WriteByte((byte)entry); file.WriteByte((byte)(entry >> 8)); }
                        var bitmap = new byte[bits * 128];
                        for (int i = 0; i < 1024; i++)
                        {
                            uint index = raw ? chunk[i] : (uint)palette.IndexOf(chunk[i]);
                            for (int bit = 0; bit < bits; bit++)
                                if (((index >> bit) & 1) != 0) bitmap[(i * bits + bit) >> 3] |= (byte)(1 << ((i * bits + bit) & 7));
                        }
                        file.Write(bitmap);
                    }
            return file.ToArray();
        }
    }
}
