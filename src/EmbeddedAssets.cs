/*
 * Reads files embedded in the assembly as manifest resources, addressed by a relative path. Open
 * turns the path into a resource name, Exists probes for it, and ReadAllBytes loads a whole
 * resource under a size limit.
 */
using System.IO;
using System.Reflection;

namespace BelreTo
{
    internal static class EmbeddedAssets
    {
        private const string Prefix = "BelreTo.Resources.";

        /// <summary>
        /// Backslashes become slashes and leading slashes are removed, then slashes become dots
        /// behind the prefix, so img\logo.png maps to BelreTo.Resources.img.logo.png. A null path
        /// is treated as empty, and a missing resource throws FileNotFoundException.
        /// </summary>
        public static Stream Open(string relativePath)
        {
            string normalized = (relativePath ?? "").Replace('\\', '/').TrimStart('/');
            string resourceName = Prefix + normalized.Replace('/', '.');
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null) throw new FileNotFoundException("Eingebettete Ressource fehlt: " + normalized, normalized);
            return stream;
        }

        /// <summary>
        /// Opens and disposes the stream, turning only the not-found case into false.
        /// </summary>
        public static bool Exists(string relativePath)
        {
            try { using (Stream stream = Open(relativePath)) return stream != null; }
            catch (FileNotFoundException) { return false; }
        }

        /// <summary>
        /// Rejects empty resources and those longer than maximumLength with InvalidDataException,
        /// then loops because Read may return fewer bytes than asked.
        /// </summary>
        public static byte[] ReadAllBytes(string relativePath, int maximumLength)
        {
            using (Stream stream = Open(relativePath))
            {
                if (stream.Length <= 0 || stream.Length > maximumLength)
                    throw new InvalidDataException("Ungültige eingebettete Ressource: " + relativePath);
                byte[] data = new byte[stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) throw new EndOfStreamException("Eingebettete Ressource ist unvollständig: " + relativePath);
                    offset += read;
                }
                return data;
            }
        }
    }
}
