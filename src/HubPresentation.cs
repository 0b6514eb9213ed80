/*
 * Prepares source state for upload to the hub and limits the rate of those uploads. CompactState
 * splits every dictionary in the players and vehicles lists into a live part and a presentation
 * part, and returns the compacted state plus the sorted presentation parts as one JSON array.
 * WithMetadata places an array of that shape into a features object as its markers value.
 * PackFeatures wraps GZipped features as a quoted Base64 string, and EncodeLayer writes PNGs no
 * larger than 1024 px per side. HubUploadLimiter is a credit bucket guarded by a lock and refilled
 * from a Stopwatch, in which waiters that are not live hold back while any live scope is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelreTo
{
    // Nutzdaten für den SELVILOR-Hub: kompakter Livezustand, Markermetadaten in den Features, gepackte Features, Layer-PNG.
    internal static class HubPresentation
    {
        /// <summary>
        /// Upper bound for both sides of an uploaded layer image. EncodeLayer scales larger images
        /// uniformly so that the longer side ends at this value.
        /// </summary>
        private const int MaxLayerSide = 1024;
        // Bleiben pro Marker im Livezustand; alles andere ist statische Darstellung und wandert in die Metadaten.
        private static readonly HashSet<string> DynamicMarkerKeys = new HashSet<string>(StringComparer.Ordinal) { "u", "v", "rotation", "aiActive", "currentVehicleId" };

        /// <summary>
        /// Each marker's id goes into both halves, so every metadata entry can be matched to its
        /// live marker. Keys that are not lists, and list elements that are not JSON objects, do
        /// not reach the metadata. The returned root keeps every other top-level key as it was
        /// parsed.
        /// </summary>
        public static string CompactState(string browserState, out string markerMetadata)
        {
            // The default MaxJsonLength is far too small for full map state.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(browserState);
            List<Dictionary<string, object>> metadata = new List<Dictionary<string, object>>();
            foreach (string list in new[] { "players", "vehicles" })
            {
                object value;
                // If the key is missing or its value is not an array, the key keeps its original
                // value.
                if (!root.TryGetValue(list, out value) || !(value is IList)) continue;
                List<Dictionary<string, object>> compact = new List<Dictionary<string, object>>();
                // OfType drops elements that are not objects, so they appear in neither the
                // compact list nor the metadata.
                foreach (IDictionary<string, object> marker in ((IList)value).OfType<IDictionary<string, object>>())
                {
                    Dictionary<string, object> live = new Dictionary<string, object>(), presentation = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, object> pair in marker)
                    {
                        // Example: {"id":"veh-1","u":0.3,"name":"x","icon":"y"} becomes live
                        // {"id","u"} and presentation {"id","name","icon"}.
                        if (pair.Key == "id") { live[pair.Key] = pair.Value; presentation[pair.Key] = pair.Value; }
                        else (DynamicMarkerKeys.Contains(pair.Key) ? live : presentation)[pair.Key] = pair.Value;
                    }
                    compact.Add(live);
                    metadata.Add(presentation);
                }
                // The list is replaced by its live halves, while metadata collects entries from
                // both lists in one array.
                root[list] = compact;
            }
            // Sortiert, damit reine Positionsänderungen dieselben Metadaten ergeben.
            markerMetadata = serializer.Serialize(metadata
                .OrderBy(m => Convert.ToString(m.ContainsKey("kind") ? m["kind"] : null), StringComparer.Ordinal)
                .ThenBy(m => Convert.ToString(m.ContainsKey("id") ? m["id"] : null), StringComparer.Ordinal).ToList());
            return serializer.Serialize(root);
        }

        /// <summary>
        /// Inserts ,"markers":&lt;array&gt; just before the last closing brace. For example,
        /// {"a":1} with [m] gives {"a":1,"markers":[m]}. Null or empty metadata becomes []. Any
        /// text after that brace is dropped.
        /// </summary>
        public static string WithMetadata(string featuresJson, string markerMetadata)
        {
            int end = featuresJson.LastIndexOf('}');
            if (end < 0) throw new InvalidDataException("Feature-JSON ist kein Objekt");
            return featuresJson.Substring(0, end) + ",\"markers\":" + (String.IsNullOrEmpty(markerMetadata) ? "[]" : markerMetadata) + "}";
        }

        // JSON-String mit Base64 von GZip(Features): Feldpolygone sind groß, das Upload-Budget klein.
        public static string PackFeatures(string featuresJson)
        {
            byte[] json = Encoding.UTF8.GetBytes(featuresJson);
            using (MemoryStream packed = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. The
                // dispose at the end of this using is what writes the GZip trailer, so ToArray
                // must come after it.
                using (GZipStream zip = new GZipStream(packed, CompressionLevel.Optimal, true)) zip.Write(json, 0, json.Length);
                // The surrounding quotes make the result a JSON string literal. Base64 characters
                // need no escaping.
                return "\"" + Convert.ToBase64String(packed.ToArray()) + "\"";
            }
        }

        // Klassenraster als PNG, größere Raster nächster-Nachbar auf höchstens 1024 px verkleinert (Klassenfarben bleiben rein).
        public static byte[] EncodeLayer(Bitmap bitmap)
        {
            if (bitmap.Width <= MaxLayerSide && bitmap.Height <= MaxLayerSide) return LanViewerServer.EncodePng(bitmap);
            // The tighter ratio wins. For example, 4096×2048 gives min(0.25, 0.5) = 0.25, so
            // 1024×512.
            double scale = Math.Min(MaxLayerSide / (double)bitmap.Width, MaxLayerSide / (double)bitmap.Height);
            // Max(1, …) keeps very thin rasters visible. For example, 8192×4 gives 4 × 0.125 =
            // 0.5, which Math.Round turns into 0, so the result is 1.
            int width = Math.Max(1, (int)Math.Round(bitmap.Width * scale)), height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            using (Bitmap reduced = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(reduced))
                {
                    // SourceCopy writes source pixels, alpha included, without blending them over
                    // the empty target.
                    graphics.CompositingMode = CompositingMode.SourceCopy;
                    // Nearest-neighbour sampling copies existing colours only, so no mixed class
                    // colours appear at the edges.
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.DrawImage(bitmap, new Rectangle(0, 0, width, height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel);
                }
                return LanViewerServer.EncodePng(reduced);
            }
        }
    }

    // Gemeinsames Byte-Budget für Live-WebSocket, Übersichts- und Layer-Uploads (verschiedene Threads).
    internal sealed class HubUploadLimiter
    {
        /// <summary>
        /// One rate shared by every upload that goes through this instance.
        /// </summary>
        internal const int BytesPerSecond = 60000;
        // Höchstes Guthaben: nach Leerlauf höchstens ein Block ohne Wartezeit, kein Burst.
        internal const int BurstBytes = 2048;
        /// <summary>
        /// Guards _credit, _lastTicks and _liveScopes, and is also the monitor that waiters sleep
        /// on and get pulsed through.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Bytes that may be sent right now. The value is fractional and is capped on each refill.
        /// </summary>
        private double _credit;
        /// <summary>
        /// Stopwatch ticks at the last refill. It starts at 0, as the clock does, so the first
        /// refill credits the time since construction.
        /// </summary>
        private long _lastTicks;
        /// <summary>
        /// Number of open live scopes. While this is above zero, non-live waiters get no credit.
        /// </summary>
        private int _liveScopes;

        /// <summary>
        /// Meant for a using block around a live send. The scope decrements the count exactly once
        /// when disposed.
        /// </summary>
        public IDisposable PrioritizeLiveMessage()
        {
            lock (_sync) _liveScopes++;
            return new LiveScope(this);
        }

        /// <summary>
        /// Blocks until byteCount bytes of credit are available, then deducts them. A count of zero
        /// or less returns at once. Cancellation throws OperationCanceledException.
        /// </summary>
        public void Wait(int byteCount, CancellationToken token, bool liveMessage)
        {
            if (byteCount <= 0) return;
            token.ThrowIfCancellationRequested();
            // The registration pulses the monitor on cancellation, so a sleeping waiter rechecks
            // its token at once instead of after its timeout.
            using (token.Register(Wake))
            {
                lock (_sync)
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // The cap is at least byteCount, so a request larger than BurstBytes can
                        // still collect enough credit. For example, a 10000-byte request caps the
                        // credit at 10000.
                        Refill(Math.Max(BurstBytes, byteCount));
                        // A non-live waiter yields even when credit would suffice, which leaves
                        // the budget to the live message.
                        bool yieldToLive = !liveMessage && _liveScopes > 0;
                        if (!yieldToLive && _credit >= byteCount) { _credit -= byteCount; return; }
                        // The wait time is the deficit at the set rate. For example, 500 credit
                        // and 2048 requested give 1548 × 1000 / 60000 = 25.8, rounded up to 26 ms.
                        // Yielding waiters re-poll every 100 ms.
                        int milliseconds = yieldToLive ? 100 : (int)Math.Ceiling((byteCount - _credit) * 1000d / BytesPerSecond);
                        // Monitor.Wait releases the lock while sleeping. It returns on timeout, on
                        // cancellation, or when a live scope ends.
                        Monitor.Wait(_sync, Math.Max(1, milliseconds));
                    }
                }
            }
        }

        private void Refill(int limit)
        {
            long now = _clock.ElapsedTicks;
            // Converts elapsed ticks to bytes. For example, 0.5 s adds 30000 bytes, but a
            // 2048-byte request caps the credit at 2048.
            _credit = Math.Min(limit, _credit + (now - _lastTicks) * (double)BytesPerSecond / Stopwatch.Frequency);
            _lastTicks = now;
        }

        /// <summary>
        /// PulseAll needs the monitor, so the lock is taken first.
        /// </summary>
        private void Wake() { lock (_sync) Monitor.PulseAll(_sync); }

        private sealed class LiveScope : IDisposable
        {
            private HubUploadLimiter _owner;
            public LiveScope(HubUploadLimiter owner) { _owner = owner; }
            public void Dispose()
            {
                // The exchange makes Dispose idempotent, so repeated or concurrent calls decrement
                // only once.
                HubUploadLimiter owner = Interlocked.Exchange(ref _owner, null);
                if (owner == null) return;
                // The pulse releases yielding waiters at once instead of at their next 100 ms
                // poll.
                lock (owner._sync) { owner._liveScopes--; Monitor.PulseAll(owner._sync); }
            }
        }
    }
}
