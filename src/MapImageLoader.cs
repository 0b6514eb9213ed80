/*
 * Loads a map image into a standalone Bitmap from a path that is either rooted or relative to a
 * detected game install folder. Load resolves the path and tries it, then its PNG/DDS sibling. For
 * each candidate it reads the plain file, or the matching entry of a ZIP archive that stands in
 * for a missing folder, into a byte array. It then decodes the bytes with DdsDecoder or GDI+ and
 * crops game-rendered PDA captures to a centred square. The install folder comes from running
 * processes, registry library lists and program folders, and is cached in a static field shared by
 * all callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelreTo
{
    /// <summary>
    /// Owns the decoded bitmap together with the path it was read from; disposing it releases the
    /// bitmap unless the caller has taken it.
    /// </summary>
    internal sealed class LoadedMapImage : IDisposable
    {
        internal LoadedMapImage(Bitmap bitmap, string source)
        {
            Bitmap = bitmap;
            Source = source;
        }

        // Eigenständige Bitmap ohne offenen Datei-/ZIP-Stream; der Aufrufer übernimmt sie, indem er null setzt.
        public Bitmap Bitmap { get; set; }
        // Nur für das lokale Log, nie für LAN/Hub.
        public string Source { get; private set; }

        /// <summary>
        /// The property is cleared before disposing, so a second Dispose does nothing and a caller
        /// who already nulled Bitmap keeps a usable bitmap.
        /// </summary>
        public void Dispose()
        {
            Bitmap bitmap = Bitmap;
            Bitmap = null;
            if (bitmap != null) bitmap.Dispose();
        }
    }

    internal static class MapImageLoader
    {
        private const string PdaCapturePrefix = "BelreTo_PDA_Capture_";
        /// <summary>
        /// Last folder found by FindGameRoot; volatile so every thread sees the latest value, and
        /// it is revalidated before each use.
        /// </summary>
        private static volatile string _gameRoot;

        /// <summary>
        /// Returns the first candidate that both exists and decodes. If none does, it throws
        /// InvalidDataException when at least one candidate was found but unreadable, and
        /// FileNotFoundException when none was found. Each failed candidate's reason goes into the
        /// message.
        /// </summary>
        public static LoadedMapImage Load(string imageFilename)
        {
            if (string.IsNullOrWhiteSpace(imageFilename)) throw new ArgumentException("Kartenbildpfad fehlt", "imageFilename");
            string path = ResolvePath(imageFilename.Trim());
            List<string> errors = new List<string>();
            bool anyFound = false;
            foreach (string candidate in Candidates(path))
            {
                try
                {
                    byte[] data;
                    string source;
                    // A plain file wins over a ZIP entry; a candidate absent in both places only
                    // logs "nicht gefunden" and moves on to the next one.
                    if (File.Exists(candidate)) { data = ReadAll(candidate); source = candidate; }
                    else if (!TryReadZipEntry(candidate, out data, out source)) { errors.Add(Path.GetFileName(candidate) + ": nicht gefunden"); continue; }
                    anyFound = true;
                    Bitmap bitmap = Decode(data);
                    // The file name decides the PDA crop, so for a ZIP entry only the last segment
                    // of its path counts.
                    return new LoadedMapImage(NormalizeGameRenderedPda(bitmap, Path.GetFileName(source)), source);
                }
                catch (Exception error)
                {
                    // Only I/O and decoding failures are collected; any other exception type
                    // propagates at once and ends the search.
                    if (!(error is InvalidDataException || error is NotSupportedException || error is IOException || error is ArgumentException ||
                          error is ExternalException || error is UnauthorizedAccessException || error is OverflowException)) throw;
                    // A missing file or folder does not count as found. Other errors, such as a
                    // locked or oversized file, mean something was there.
                    anyFound = anyFound || !(error is FileNotFoundException || error is DirectoryNotFoundException);
                    errors.Add(Path.GetFileName(candidate) + ": " + error.Message);
                }
            }
            string message = "Kartenbild " + path + " nicht " + (anyFound ? "lesbar" : "gefunden") + " (" + string.Join("; ", errors) + ")";
            if (anyFound) throw new InvalidDataException(message);
            throw new FileNotFoundException(message, path);
        }

        /// <summary>
        /// Normalises separators and drops one leading "$" before testing rootedness. Without a
        /// game root, a relative path stays relative to the current directory.
        /// </summary>
        private static string ResolvePath(string path)
        {
            path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (path.StartsWith("$", StringComparison.Ordinal)) path = path.Substring(1);
            if (Path.IsPathRooted(path)) return path;
            string root = FindGameRoot();
            return root == null ? path : Path.Combine(root, path);
        }

        /// <summary>
        /// Lazy sequence: "maps\a.png" yields "maps\a.png" then "maps\a.dds", and the reverse for
        /// .dds. Any other extension yields only the path itself.
        /// </summary>
        private static IEnumerable<string> Candidates(string path)
        {
            yield return path;
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)) yield return Path.ChangeExtension(path, ".dds");
            else if (string.Equals(extension, ".dds", StringComparison.OrdinalIgnoreCase)) yield return Path.ChangeExtension(path, ".png");
        }

        // Ganze Datei lesen und erst dann dekodieren: keine Sperre auf Datei oder ZIP bleibt zurück.
        private static byte[] ReadAll(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return ReadAll(stream, stream.Length);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so the loop repeats until the buffer is
        /// full. Sizes above half of int.MaxValue are refused before allocating.
        /// </summary>
        private static byte[] ReadAll(Stream stream, long length)
        {
            if (length > int.MaxValue / 2) throw new InvalidDataException("Kartenbild ist zu groß");
            byte[] data = new byte[length];
            int offset = 0;
            while (offset < data.Length)
            {
                int read = stream.Read(data, offset, data.Length - offset);
                // EndOfStreamException is an IOException, so Load records a truncated read as an
                // unreadable candidate.
                if (read <= 0) throw new EndOfStreamException("Kartenbild unvollständig gelesen");
                offset += read;
            }
            return data;
        }

        // …\mods\TestMap\maps\overview.png → Eintrag maps/overview.png in …\mods\TestMap.zip
        private static bool TryReadZipEntry(string path, out byte[] data, out string source)
        {
            data = null;
            source = null;
            string missing = Path.GetFullPath(path), relative = "";
            string parent = Path.GetDirectoryName(missing);
            // Walks up while the parent is missing and collects the skipped names into a
            // forward-slash path. With C:\g\mods existing, C:\g\mods\T\maps\o.png ends with
            // missing = C:\g\mods\T and relative = "maps/o.png".
            while (parent != null && !Directory.Exists(parent))
            {
                relative = Path.GetFileName(missing) + (relative.Length == 0 ? "" : "/" + relative);
                missing = parent;
                parent = Path.GetDirectoryName(missing);
            }
            // An empty relative path means the file's own folder exists, so the file is simply
            // absent and no archive is consulted.
            if (parent == null || relative.Length == 0) return false;
            string zip = missing + ".zip";
            if (!File.Exists(zip)) return false;
            using (FileStream stream = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry names are compared after turning backslashes into slashes and dropping
                    // leading slashes, ignoring case; the first match is used.
                    if (!string.Equals(entry.FullName.Replace('\\', '/').TrimStart('/'), relative, StringComparison.OrdinalIgnoreCase)) continue;
                    // entry.Length is the uncompressed size, so ReadAll fills exactly the
                    // decompressed content.
                    using (Stream entryStream = entry.Open()) data = ReadAll(entryStream, entry.Length);
                    source = zip + "!/" + entry.FullName;
                    return true;
                }
            }
            return false;
        }

        private static Bitmap Decode(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data, false))
            {
                // The first four bytes, read as a little-endian integer, are compared with the DDS
                // signature; everything else goes to GDI+.
                if (data.Length >= 4 && BitConverter.ToUInt32(data, 0) == DdsDecoder.DdsMagic) return DdsDecoder.Decode(stream);
                try
                {
                    // The copy made by new Bitmap lets the image and memory stream be disposed at
                    // the end of the using blocks.
                    using (Image image = Image.FromStream(stream, false, true)) return new Bitmap(image);
                }
                catch (Exception error)
                {
                    // libgdiplus meldet defekte Bilder je nach Status als ArgumentException, OutOfMemoryException,
                    // ExternalException, NotSupportedException oder einfache Exception.
                    throw new InvalidDataException("Bild nicht lesbar: " + error.Message, error);
                }
            }
        }

        /// <summary>
        /// A cached folder is reused only while it still contains data\maps; otherwise the
        /// candidates are searched again in order. The method returns null when none qualifies, and
        /// the cache then keeps its old value.
        /// </summary>
        public static string FindGameRoot()
        {
            string cached = _gameRoot;
            if (cached != null && IsGameRoot(cached)) return cached;
            foreach (string candidate in GameRootCandidates())
            {
                if (!IsGameRoot(candidate)) continue;
                _gameRoot = candidate;
                return candidate;
            }
            return null;
        }

        private static bool IsGameRoot(string path)
        {
            // Paths with invalid characters make Path.Combine throw ArgumentException, which
            // counts as not a root.
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "data", "maps")); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Builds the whole list before returning, in this order: running game processes, then the
        /// program folders, then each library's common folder. A failing source, such as access to
        /// another process's module, only adds nothing.
        /// </summary>
        private static IEnumerable<string> GameRootCandidates()
        {
            List<string> result = new List<string>();
            try
            {
                foreach (string name in new[] { "FarmingSimulator2025Game", "FarmingSimulator2025" })
                {
                    Process[] processes = Process.GetProcessesByName(name);
                    foreach (Process process in processes)
                    {
                        try
                        {
                            // Both the executable's folder and its parent are tried, since the
                            // executable may sit in a subfolder of the install.
                            string directory = Path.GetDirectoryName(process.MainModule.FileName);
                            result.Add(directory);
                            result.Add(Path.GetDirectoryName(directory));
                        }
                        catch (Exception) { }
                        finally { process.Dispose(); }
                    }
                }
            }
            catch (Exception) { }
            List<string> steamLibraries = new List<string>();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    // Reads the launcher path from the user registry, then pulls every quoted
                    // "path" value out of its library list, turning escaped double backslashes
                    // into single ones.
                    string steam = key == null ? null : key.GetValue("SteamPath") as string;
                    if (!string.IsNullOrEmpty(steam))
                    {
                        steamLibraries.Add(steam);
                        string folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                        if (File.Exists(folders))
                            foreach (Match match in Regex.Matches(File.ReadAllText(folders), "\"path\"\\s+\"([^\"]+)\""))
                                steamLibraries.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                }
            }
            catch (Exception) { }
            // The default library folder under each program-files folder is added too, so a
            // default install is found without the registry.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string programs = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(programs)) continue;
                steamLibraries.Add(Path.Combine(programs, "Steam"));
                result.Add(Path.Combine(programs, "Farming Simulator 2025"));
                result.Add(Path.Combine(programs, "Epic Games", "FarmingSimulator25"));
            }
            foreach (string library in steamLibraries) result.Add(Path.Combine(library, "steamapps", "common", "Farming Simulator 25"));
            return result;
        }

        // Vom Spiel gerenderte PDA-Aufnahmen enthalten seitliche Bildschirmbereiche: mittiges Quadrat übernehmen.
        // Übernimmt source; gibt source selbst zurück, wenn nichts zu ändern ist.
        public static Bitmap NormalizeGameRenderedPda(Bitmap source, string fileName)
        {
            // Returns the input untouched for null arguments, square images or file names without
            // the capture prefix; only then does the caller's bitmap get replaced.
            if (source == null || fileName == null || source.Width == source.Height ||
                !Path.GetFileName(fileName).StartsWith(PdaCapturePrefix, StringComparison.OrdinalIgnoreCase)) return source;
            int side = Math.Min(source.Width, source.Height);
            // For 1920×1080 the side is 1080 and the rectangle is (420, 0, 1080, 1080): equal
            // margins are cut from the longer axis.
            Rectangle square = new Rectangle((source.Width - side) / 2, (source.Height - side) / 2, side, side);
            // The using disposes the source after Clone, so the caller must use only the returned
            // bitmap afterwards.
            using (source) return source.Clone(square, PixelFormat.Format32bppArgb);
        }
    }
}
