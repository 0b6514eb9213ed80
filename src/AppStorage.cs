/*
 * Places map and layer caches under a cache folder in the data directory and empties them for a
 * new session. Only files directly inside each folder are deleted, and README.txt is kept.
 */
using System;
using System.IO;

namespace BelreTo
{
    internal static class AppStorage
    {
        public static string CacheDirectory { get { return Path.Combine(AppLog.DataDirectory, "cache"); } }
        public static string MapCacheDirectory { get { return Path.Combine(CacheDirectory, "maps"); } }
        public static string LayerCacheDirectory { get { return Path.Combine(CacheDirectory, "layers"); } }

        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(MapCacheDirectory);
            Directory.CreateDirectory(LayerCacheDirectory);
        }

        public static void ClearSessionCache()
        {
            // Creating the folders first keeps GetFiles from throwing on a first run.
            EnsureDirectories();
            ClearFiles(MapCacheDirectory);
            ClearFiles(LayerCacheDirectory);
        }

        private static void ClearFiles(string directory)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (string.Equals(Path.GetFileName(file), "README.txt", StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(file); }
                catch (Exception ex) { AppLog.WriteRateLimited("cache:" + file, "Sitzungscache konnte nicht gelöscht werden: " + ex.Message, TimeSpan.FromSeconds(30)); }
            }
        }
    }
}
