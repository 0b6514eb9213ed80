/*
 * Builds synthetic GDM and GRLE map files in memory and checks NativeRawMapDecoder against them.
 * Gdm encodes a 1024 by 1024 value function one block per chunk and range, choosing uniform,
 * palette or raw blocks by content. Sampled feeds it Pattern, checks every decoded value at full
 * size and the cell-centre samples at half size, reads a header with type-index channels, and
 * expects each corrupted copy of a uniform map to be rejected. Decode writes each byte array to a
 * file before decoding it, so the decoder always reads from a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BelreTo {
 internal static class NativeDecoderSelfTests {
  static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

  // GDM: Kopf, Bereichsgrenzen, je Chunk und Bereich ein Block.
  // Einheitlich bei einem Wert, Palette (1/2 Bit) bei bis zu vier Werten, sonst Rohblock in Bereichsbreite.
  internal static byte[] Gdm(bool quoted, int channels, int[] boundaries, int typeIndex, Func<int, int, uint> value) {
   // The quoted and unquoted headers differ in signature and layout, and only the quoted one
   // carries the type index. Both store the channel count and the range count, which is one more
   // than the number of boundaries.
   var bytes = new List<byte>(quoted
    ? new byte[] { 0x22, 0x4D, 0x44, 0x46, 0, 0, 0, 0, 5, 5, 2, (byte)channels, (byte)(boundaries.Length + 1), (byte)typeIndex, 0, 0 }
    : new byte[] { 0x21, 0x4D, 0x44, 0x46, 5, 5, 2, (byte)channels, (byte)(boundaries.Length + 1) });
   foreach (int boundary in boundaries) bytes.Add((byte)boundary);
   // With 10 channels and boundaries {5}, first is {0,5} and last is {5,10}, so both ranges are 5
   // bits wide.
   int[] first = new[] { 0 }.Concat(boundaries).ToArray(), last = boundaries.Concat(new[] { channels }).ToArray();
   var pixels = new uint[1024];
   for (int chunkY = 0; chunkY < 32; chunkY++) for (int chunkX = 0; chunkX < 32; chunkX++) for (int range = 0; range < first.Length; range++) {
    int width = last[range] - first[range];
    // Pixel i of a chunk sits at column i & 31 and row i >> 5. Its value is shifted down by the
    // range start and masked to the range width, so 0x21 yields 1 in range 0 and 1 in range 1.
    for (int i = 0; i < 1024; i++) pixels[i] = (value(chunkX * 32 + (i & 31), chunkY * 32 + (i >> 5)) >> first[range]) & ((1u << width) - 1);
    List<uint> palette = pixels.Distinct().ToList();
    bool raw = palette.Count > 4;
    // One distinct value needs no bitmap, two need 1 bit, and three or four need 2 bits. More than
    // four fall back to the raw range width, with no palette.
    int depth = palette.Count == 1 ? 0 : palette.Count == 2 ? 1 : raw ? width : 2;
    bytes.Add((byte)depth); bytes.Add((byte)(raw ? 0 : palette.Count));
    // Palette entries take two bytes each, low byte first, in the order Distinct yields them, so
    // palettes are not sorted.
    if (!raw) foreach (uint entry in palette) { bytes.Add((byte)entry); bytes.Add((byte)(entry >> 8)); }
    var bitmap = new byte[depth * 128];
    for (int i = 0; i < 1024; i++) {
     uint stored = raw ? pixels[i] : (uint)palette.IndexOf(pixels[i]);
     // Bits are packed least significant first: at depth 2, the high bit of pixel 3 is bit index
     // 7, which is bit 7 of byte 0.
     for (int bit = 0; bit < depth; bit++) if (((stored >> bit) & 1) != 0) bitmap[(i * depth + bit) >> 3] |= (byte)(1 << ((i * depth + bit) & 7));
    }
    bytes.AddRange(bitmap);
   }
   return bytes.ToArray();
  }

  // GRLE: 21-Byte-Kopf, Läufe über Zeilenenden hinweg.
  internal static byte[] Grle(Func<int, int, int> value) {
   var payload = new List<byte>();
   // A run longer than one writes its value twice, then run minus two as 255 bytes plus a
   // remainder, so 300 equal values become v, v, 255, 43. Runs cross row ends because i walks the
   // map linearly.
   for (int i = 0; i < 1024 * 1024;) {
    int v = value(i & 1023, i >> 10), run = 1;
    while (i + run < 1024 * 1024 && value((i + run) & 1023, (i + run) >> 10) == v) run++;
    payload.Add((byte)v);
    if (run > 1) { payload.Add((byte)v); int rest = run - 2; for (; rest >= 255; rest -= 255) payload.Add(255); payload.Add((byte)rest); }
    i += run;
   }
   var bytes = new List<byte>(Encoding.ASCII.GetBytes("GRLE")) { 1 };
   // Width, height, 1 and the payload length follow as four-byte integers in BitConverter's
   // machine byte order.
   foreach (int number in new[] { 1024, 1024, 1, payload.Count }) bytes.AddRange(BitConverter.GetBytes(number));
   bytes.AddRange(payload);
   return bytes.ToArray();
  }

  // Chunkweise wechselnde Blockarten: einheitlich, 1-Bit-Palette (unsortiert), 2-Bit-Palette mit 3 und 4 Einträgen,
  // Rohblock; beide Kanalbereiche tragen Werte, damit die Zusammensetzung r0 | r1<<5 sichtbar wird.
  static int Mode(int x, int y) { return ((x >> 5) + 2 * (y >> 5)) % 5; }
  /// <summary>
  /// Mode picks the block kind as (chunkX + 2 * chunkY) mod 5, so chunk (1,0) gets mode 1 and chunk
  /// (0,1) gets mode 2. Every case keeps r0 and r1 within 5 bits, so the two ranges never overlap.
  /// </summary>
  static uint Pattern(int x, int y) {
   int r0, r1, chunk = (x >> 5) * 7 + (y >> 5) * 3;
   switch (Mode(x, y)) {
    case 0: r0 = chunk & 31; r1 = (chunk >> 2) & 31; break;
    case 1: r0 = (x & 1) == 0 ? 5 : 2; r1 = (x & 1) == 0 ? 29 : 6; break;
    case 2: r0 = new[] { 9, 0, 17 }[(x + y) % 3]; r1 = 21; break;
    case 3: int index = (x & 1) | ((y & 1) << 1); r0 = new[] { 31, 1, 16, 8 }[index]; r1 = new[] { 3, 30, 0, 12 }[index]; break;
    default: r0 = (x * 5 + y * 3) & 31; r1 = ((y >> 5) & 1) == 0 ? (x ^ (y * 7)) & 31 : ((x >> 1) & 1) * 19; break;
   }
   return (uint)(r0 | (r1 << 5));
  }
  static string ModeName(int x, int y) { return new[] { "einheitlicher Block", "1-Bit-Palette", "2-Bit-Palette (3 Einträge)", "2-Bit-Palette", "Rohblock" }[Mode(x, y)]; }

  static NativeRawMap Decode(string directory, string name, byte[] content, int size) {
   string path = Path.Combine(directory, name); File.WriteAllBytes(path, content);
   return NativeRawMapDecoder.DecodeSampled(path, size, size);
  }

  public static void Sampled(string temporary) {
   string directory = Path.Combine(temporary, "gdm-sampled"); Directory.CreateDirectory(directory);
   byte[] mixed = Gdm(false, 10, new[] { 5 }, 0, Pattern);
   NativeRawMap full = Decode(directory, "mixed.gdm", mixed, 1024);
   Assert(full.Channels == 10 && full.SourceWidth == 1024 && full.SourceHeight == 1024 && full.Width == 1024 && full.Height == 1024 && full.Values.Length == 1024 * 1024,
    "GDM-Kopf falsch gelesen: Kanäle " + full.Channels + ", Quelle " + full.SourceWidth + "x" + full.SourceHeight + ", Raster " + full.Width + "x" + full.Height);
   for (int y = 0; y < 1024; y++) for (int x = 0; x < 1024; x++)
    if (full.Values[y * 1024 + x] != Pattern(x, y)) throw new InvalidOperationException("GDM-Wert falsch (" + ModeName(x, y) + ") bei " + x + "," + y + ": " + full.Values[y * 1024 + x] + " statt " + Pattern(x, y));
   // Each 512 target cell must come from the centre of its 2 by 2 source cell, which is source
   // pixel (2x+1, 2y+1).
   NativeRawMap half = Decode(directory, "mixed.gdm", mixed, 512);
   Assert(half.Width == 512 && half.Height == 512 && half.Values.Length == 512 * 512 && half.SourceWidth == 1024, "Direktabtastung liefert kein 512er-Zielraster");
   for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
    if (half.Values[y * 512 + x] != Pattern(2 * x + 1, 2 * y + 1)) throw new InvalidOperationException("Abtastung nicht am Zellzentrum (" + ModeName(2 * x + 1, 2 * y + 1) + ") bei " + x + "," + y);
   Func<int, int, uint> typed = (x, y) => (uint)(((x >> 5) & 7) | (((y >> 5) & 7) << 3));
   NativeRawMap quoted = Decode(directory, "typed.gdm", Gdm(true, 6, new[] { 3 }, 3, typed), 1024);
   Assert(quoted.TypeIndexChannels == 3 && quoted.Channels == 6 && quoted.Values[40 * 1024 + 70] == typed(70, 40) && quoted.Values[1023 * 1024 + 1023] == typed(1023, 1023),
    "\"MDF-Kopf mit Typindex-Kanälen falsch gelesen");

   // Defekte Dateien auf Basis einer gültigen einheitlichen Karte (Kopf 10 Byte, erster Block ab Offset 10).
   byte[] uniform = Gdm(false, 10, new[] { 5 }, 0, (x, y) => 0x21u);
   // Decoding the base first shows that any rejection below comes from the injected defect, not
   // from the base encoding.
   Assert(Decode(directory, "uniform.gdm", uniform, 1024).Values[5000] == 0x21, "Einheitliche GDM-Basis wird nicht gelesen");
   var defects = new Dictionary<string, byte[]>();
   defects["abgeschnittene Daten"] = uniform.Take(uniform.Length - 2).ToArray();
   // Bytes 10 to 13 are the first block (depth 0, one entry, two entry bytes). They are replaced
   // by a 2-bit block with three entries and an all-ones bitmap, so every pixel points at index 3.
   defects["Paletteneintrag außerhalb der Palette"] = uniform.Take(10).Concat(new byte[] { 2, 3, 0, 0, 1, 0, 2, 0 }).Concat(Enumerable.Repeat((byte)0xFF, 256)).Concat(uniform.Skip(14)).ToArray();
   defects["Bittiefe größer als Kanalbereich"] = uniform.Take(10).Concat(new byte[] { 6, 0 }).Concat(new byte[6 * 128]).Concat(uniform.Skip(14)).ToArray();
   // Byte 12 is the low byte of the first block's single palette entry, which is 1, and 32 does
   // not fit a 5-bit range.
   defects["Palettenwert über Bereichsbreite"] = Changed(uniform, 12, 32);
   defects["25 Kanäle"] = Changed(uniform, 7, 25);
   defects["Daten nach dem letzten Block"] = uniform.Concat(new byte[] { 0 }).ToArray();
   defects["falsche Signatur"] = Changed(uniform, 1, (byte)'X');
   foreach (var defect in defects) {
    Exception error = null;
    try { Decode(directory, "defect.gdm", defect.Value, 1024); } catch (Exception ex) { error = ex; }
    // Truncation may surface as EndOfStreamException, which is accepted only for that defect.
    // Every other defect must raise InvalidDataException.
    bool truncated = defect.Key == "abgeschnittene Daten" && error is EndOfStreamException;
    Assert(error is InvalidDataException || truncated, "Defekter GDM-Block nicht abgewiesen: " + defect.Key + (error == null ? "" : " (" + error.GetType().Name + ": " + error.Message + ")"));
   }
  }
  static byte[] Changed(byte[] source, int offset, byte value) { var copy = (byte[])source.Clone(); copy[offset] = value; return copy; }
 }
}
