/*
 * Reads helpers.xml from a directory, turns it into HelperMonitorData for a snapshot, and caches
 * the result. Read checks the file at most every 500 ms and only re-parses when the file's write
 * time changes. The cache is cleared when the directory, session, map, source mode or farm
 * changes. Any I/O or parse failure returns the last good result, which may be null.
 */
namespace BelreTo
{
    using System;
    using System.IO;
    using System.Xml;
    internal sealed class HelperMonitorReader
    {
        private HelperMonitorData _last;
        private DateTime _next;
        private DateTime _stamp;
        private string _key = "";
        internal void Reset()
        {
            _last = null;
            // MinValue lets the next Read poll the file at once and never matches a real write
            // time, so the file is always parsed.
            _next = _stamp = DateTime.MinValue;
            _key = "";
        }

        internal HelperMonitorData Read(string directory, TelemetrySnapshot snapshot)
        {
            // With no local player the farm part becomes 0, so the key still stays stable.
            string key = directory + "|" + snapshot.SessionId + "|" + snapshot.Map.Id + "|" + snapshot.SourceMode + "|" + (snapshot.LocalPlayer == null ? 0 : snapshot.LocalPlayer.FarmId);
            if (key != _key)
            {
                Reset();
                _key = key;
            }
            if (DateTime.UtcNow < _next)
                return _last;
            // The throttle is set before the try, so a failed read also waits 500 ms before
            // retrying.
            _next = DateTime.UtcNow.AddMilliseconds(500d);
            try
            {
                string path = Path.Combine(directory, "helpers.xml");
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (stamp == _stamp)
                    return _last;
                byte[] bytes = StableXml.ReadBytes(path, 1048576, "helpers");
                if (bytes == null)
                    return _last;
                HelperMonitorData result = HelperMonitorData.Parse(StableXml.Parse(bytes), snapshot);
                // If the file changed during parsing, the result is discarded and _stamp is kept,
                // so the next poll reads the file again.
                if (File.GetLastWriteTimeUtc(path) != stamp)
                    return _last;
                _last = result;
                _stamp = stamp;
            }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (XmlException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            return _last;
        }
    }
}
