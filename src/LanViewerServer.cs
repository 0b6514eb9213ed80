/*
 * Serves a token-protected HTTP/1.1 viewer over raw TCP listeners. Game-side callers push
 * telemetry, feature, map-image and layer data through the public Set, Publish and Clear methods,
 * which rebuild cached JSON strings and PNG byte arrays under one lock. Request threads read those
 * caches to answer GET routes. Each change to the state JSON bumps _revision and pulses the
 * monitor, so /events streams wake and push the new state as a server-sent event. Start must run
 * before requests arrive, because it loads static assets and spawns an accept loop per bound
 * address; browser actions flow back out through the LayerRequested, PresentationRequested and
 * HoverRequested events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Globalization;

namespace BelreTo
{
    /// <summary>
    /// Per-layer entry kept for one layer session. It holds catalog data from SetLayerCatalog plus
    /// image state updated by SetLayerImage, and is serialized into the layers JSON.
    /// </summary>
    internal sealed class BrowserLayerInfo
    {
        public string Id, Title, Group;
        /// <summary>
        /// Index of the layer in the most recent catalog, reassigned on every catalog update.
        /// </summary>
        public int Order;
        public LayerDefinition Definition;
        /// <summary>
        /// Set to true once an image for this layer has arrived; it is never reset on an existing
        /// entry, only dropped together with the entry.
        /// </summary>
        public bool Available;
        /// <summary>
        /// SetLayerImage raises this to at least one above its previous value, so it grows with
        /// each image even if the caller passes a lower revision.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Placement sent to the browser; it starts as the unit rectangle 0,0,1,1 until an image
        /// supplies real bounds.
        /// </summary>
        public RectangleF Bounds;
    }

    /// <summary>
    /// The caches filled by the Set, Publish and Clear methods and read by request threads are
    /// guarded by _sync. The same object is the monitor that /events streams wait on.
    /// </summary>
    internal sealed class LanViewerServer : IDisposable
    {
        /// <summary>
        /// Cap on simultaneous /events streams; a further stream request gets 503.
        /// </summary>
        private const int MaxClients = 16;
        /// <summary>
        /// Cap on connections being handled at once across all listeners; AcceptLoop closes sockets
        /// beyond it immediately.
        /// </summary>
        private const int MaxConnections = 64;
        private readonly object _sync = new object();
        /// <summary>
        /// Static web files keyed by request path. EnsureAssets fills them, and HandleClient looks
        /// them up as its last routing step.
        /// </summary>
        private readonly Dictionary<string, byte[]> _staticFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// The token query parameter must equal this value on every API, image and event route.
        /// </summary>
        private readonly string _token;
        private readonly string _baseDirectory;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        /// <summary>
        /// Volatile so accept loops and event streams see Stop's false without taking the lock.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Changed only through Interlocked by accept loops and worker threads, not under _sync.
        /// </summary>
        private int _activeConnections;
        /// <summary>
        /// Initial payloads describe an inactive session, so the endpoints return valid JSON before
        /// the first Publish.
        /// </summary>
        private string _stateJson = "{\"protocol\":1,\"active\":false,\"mapRevision\":0,\"featureRevision\":0,\"players\":[],\"vehicles\":[]}";
        private string _featureJson = "{\"protocol\":1,\"active\":false,\"revision\":0,\"fields\":[],\"pois\":[]}";
        private string _layersJson = "{\"protocol\":1,\"active\":false,\"revision\":0,\"layers\":[]}";
        /// <summary>
        /// Composite signature of the last published feature inputs; Publish rebuilds _featureJson
        /// only when it changes.
        /// </summary>
        private string _featureKey = "";
        /// <summary>
        /// Private copy of the growth raster used to answer /api/hover, valid only for
        /// _layerSession.
        /// </summary>
        private RasterLayer _growthSamples;
        private bool _telemetryStale;
        /// <summary>
        /// Session id of the current layer catalog; images and growth samples from any other
        /// session are ignored.
        /// </summary>
        private string _layerSession;
        private readonly Dictionary<string, BrowserLayerInfo> _layerInfo = new Dictionary<string, BrowserLayerInfo>(StringComparer.Ordinal);
        private readonly Dictionary<string, byte[]> _layerPng = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// UTC time of the last LayerRequested raise for each layer whose image is still missing.
        /// It throttles repeats to one per 15 seconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _requestedLayers = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private PresentationState _presentation = new PresentationState();
        /// <summary>
        /// Null when no map image is stored; Publish then sends the negated map revision.
        /// </summary>
        private byte[] _mapPng;
        private byte[] _atlasPng;
        /// <summary>
        /// Revision of _stateJson; StreamEvents compares it with the last value it sent.
        /// </summary>
        private long _revision;
        private long _mapRevision;
        private long _featureRevision;
        /// <summary>
        /// Advanced on every rebuild of _layersJson.
        /// </summary>
        private long _layerCatalogRevision;
        private int _port;

        /// <summary>
        /// Clones the values array and copies the class dictionary into a new one, so later changes
        /// to the caller's arrays do not reach hover lookups. The copy is kept only if its session
        /// matches the current layer catalog, so this must be called after SetLayerCatalog for that
        /// session.
        /// </summary>
        public void SetGrowthSamples(RasterLayer layer)
        {
            if (layer == null || layer.Values == null) return;
            var copy = new RasterLayer
            {
                LayerId = layer.LayerId,
                SessionId = layer.SessionId,
                Width = layer.Width,
                Height = layer.Height,
                Bounds = layer.Bounds,
                Values = (int[])layer.Values.Clone(),
                Definition = new LayerDefinition { Classes = new Dictionary<int, LayerClass>(layer.Definition.Classes) }
            };
            // With no catalog loaded, _layerSession is null and only a null session id matches.
            lock (_sync) if (copy.SessionId == _layerSession) _growthSamples = copy;
        }

        /// <summary>
        /// Raised on a request thread, outside _sync, with a catalog layer id or NONE.
        /// </summary>
        public event Action<string> LayerRequested;
        /// <summary>
        /// Raised with the parsed POST body. The server changes _presentation only through
        /// SetPresentation, never from this request path directly.
        /// </summary>
        public event Action<PresentationState> PresentationRequested;
        /// <summary>
        /// Merges the presentation into the current state JSON, then bumps the revision and wakes
        /// event streams. Publish re-applies _presentation, so the value survives later telemetry
        /// updates.
        /// </summary>
        public void SetPresentation(PresentationState value)
        {
            lock (_sync)
            {
                _presentation = value;
                _stateJson = PresentationState.With(_stateJson, value);
                _revision++;
                Monitor.PulseAll(_sync);
            }
        }
        /// <summary>
        /// Raised with no arguments after each valid /api/hover lookup.
        /// </summary>
        public event Action HoverRequested;

        /// <summary>
        /// Only stores settings; nothing is bound until Start.
        /// </summary>
        public LanViewerServer(string baseDirectory, string token)
        {
            _token = token ?? "";
            _baseDirectory = baseDirectory;
        }

        public bool IsRunning { get { return _running; } }
        public int Port { get { return _port; } }
        public int ClientCount { get { lock (_sync) return _clients.Count; } }

        /// <summary>
        /// Uses the auto binding: loopback plus every private IPv4 address of active adapters.
        /// </summary>
        public IList<string> Start(int port)
        {
            return Start(port, "auto");
        }

        /// <summary>
        /// Restarts from scratch: Stop clears previous listeners, clients and layer data before
        /// assets load and new listeners bind. If any address fails to bind, the catch stops
        /// everything already started and rethrows, so no partial set of listeners stays open.
        /// Returns one viewer URL with the escaped token per non-loopback address, or the loopback
        /// URL when only loopback was bound.
        /// </summary>
        public IList<string> Start(int port, string bindAddress)
        {
            if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");
            Stop();
            EnsureAssets();
            var addresses = ResolveBindAddresses(bindAddress);
            try
            {
                foreach (var address in addresses)
                {
                    var listener = new TcpListener(address, port);
                    // On Windows the socket claims the port exclusively; elsewhere address reuse
                    // is enabled instead.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) listener.Server.ExclusiveAddressUse = true;
                    else listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start(32);
                    _listeners.Add(listener);
                }
                _port = port;
                // _running must be true before the loops start, because AcceptLoop exits as soon
                // as it reads false.
                _running = true;
                foreach (var listener in _listeners)
                    Task.Factory.StartNew(() => AcceptLoop(listener), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // With loopback and one LAN address bound, only the LAN URL is returned; with
                // loopback alone, the loopback URL is returned.
                var lan = addresses.Where(a => !IPAddress.IsLoopback(a)).ToList();
                if (lan.Count == 0) lan.Add(IPAddress.Loopback);
                return lan.Select(a => "http://" + a + ":" + port + "/?token=" + Uri.EscapeDataString(_token)).ToList();
            }
            catch
            {
                Stop();
                throw;
            }
        }

        /// <summary>
        /// A blank or auto value yields loopback first, followed by all private adapter addresses.
        /// localhost or the loopback literal yields loopback only. Any other value must parse as
        /// IPv4 and either be loopback or belong to an active adapter; otherwise
        /// InvalidOperationException is thrown.
        /// </summary>
        private static List<IPAddress> ResolveBindAddresses(string binding)
        {
            var value = string.IsNullOrWhiteSpace(binding) ? "auto" : binding.Trim();
            var adapters = GetLanAddresses().ToList();
            if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!adapters.Contains(IPAddress.Loopback)) adapters.Insert(0, IPAddress.Loopback);
                return adapters;
            }
            if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase) || value == "127.0.0.1")
                return new List<IPAddress> { IPAddress.Loopback };
            IPAddress selected;
            if (!IPAddress.TryParse(value, out selected) || selected.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidOperationException("Ungültige IPv4-Bind-Adresse: " + value);
            // adapters holds only private addresses, so an address of a public adapter is rejected
            // here as well.
            if (!IPAddress.IsLoopback(selected) && !adapters.Contains(selected))
                throw new InvalidOperationException("Bind-Adresse ist keinem aktiven lokalen Netzwerkinterface zugeordnet: " + value);
            return new List<IPAddress> { selected };
        }

        /// <summary>
        /// Binds loopback on an OS-chosen port (port 0), skipping Start's 1024..65535 check, and
        /// returns the port actually assigned.
        /// </summary>
        internal int StartLoopbackForTest()
        {
            Stop();
            EnsureAssets();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(8);
            _listeners.Add(listener);
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _running = true;
            Task.Factory.StartNew(() => AcceptLoop(listener), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return _port;
        }

        /// <summary>
        /// _running is cleared first, and PulseAll wakes streams blocked in Monitor.Wait so they
        /// see it. Closing client sockets makes their worker threads fail out of I/O. Layer caches
        /// are cleared, but state, feature and map caches are kept. Stopping listeners outside the
        /// lock unblocks pending AcceptTcpClient calls with an exception.
        /// </summary>
        public void Stop()
        {
            _running = false;
            lock (_sync)
            {
                Monitor.PulseAll(_sync);
                foreach (var client in _clients)
                {
                    try { client.Close(); } catch { }
                }
                _clients.Clear();
                ClearLayersLocked();
            }
            foreach (var listener in _listeners)
            {
                try { listener.Stop(); } catch { }
            }
            _listeners.Clear();
            _port = 0;
        }

        /// <summary>
        /// Round-trips the state JSON through JavaScriptSerializer to set uiLanguage. It then wakes
        /// streams and also rebuilds the layers JSON under a new catalog revision.
        /// </summary>
        internal void RefreshLanguage()
        {
            lock (_sync)
            {
                var serializer = new JavaScriptSerializer();
                var state = serializer.Deserialize<Dictionary<string, object>>(_stateJson);
                state["uiLanguage"] = UiText.Language;
                _stateJson = serializer.Serialize(state);
                _revision++;
                Monitor.PulseAll(_sync);
                RebuildLayerJsonLocked();
            }
        }

        /// <summary>
        /// Does nothing when the flag is unchanged, so repeated calls neither bump the revision nor
        /// wake streams.
        /// </summary>
        public void SetTelemetryStale(bool stale)
        {
            lock (_sync)
            {
                if (stale == _telemetryStale) return;
                _telemetryStale = stale;
                _stateJson = WithStale(_stateJson, stale);
                _revision++;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Works on the JSON text itself: it removes any existing stale member and re-inserts one
        /// right after "active":true. Inactive payloads containing "active":false get no stale
        /// member. Example: {"active":true,"stale":false,...} with stale=true becomes
        /// {"active":true,"stale":true,...}.
        /// </summary>
        internal static string WithStale(string json, bool stale)
        {
            return json
                .Replace(",\"stale\":true", "")
                .Replace(",\"stale\":false", "")
                .Replace("\"active\":true", "\"active\":true,\"stale\":" + (stale ? "true" : "false"));
        }

        /// <summary>
        /// A null snapshot or map clears the whole session. Field, POI and bale snapshots are
        /// dropped unless their map and session ids match the telemetry. The feature key joins the
        /// farm appearance signature, session and the bale, field and POI revisions, so
        /// _featureRevision advances and features are re-serialized only when one of those changes.
        /// </summary>
        public void Publish(TelemetrySnapshot snapshot, FieldSnapshot fields = null, PoiSnapshot pois = null, BaleSnapshot bales = null)
        {
            if (snapshot == null || snapshot.Map == null)
            {
                ClearSession();
                return;
            }
            if (fields == null || fields.MapId != snapshot.Map.Id || fields.SessionId != snapshot.SessionId) fields = null;
            if (pois == null || pois.MapId != snapshot.Map.Id || pois.SessionId != snapshot.SessionId) pois = null;
            if (bales != null && (bales.MapId != snapshot.Map.Id || bales.SessionId != snapshot.SessionId)) bales = null;
            var featureKey = BrowserProtocol.FarmAppearanceSignature(snapshot)
                + "|" + (bales == null ? "-" : bales.Revision.ToString())
                + "|" + snapshot.SessionId
                + "|" + (fields == null ? "-" : fields.Revision.ToString(CultureInfo.InvariantCulture))
                + "|" + (pois == null ? "-" : pois.Revision.ToString(CultureInfo.InvariantCulture));
            lock (_sync)
            {
                if (featureKey != _featureKey)
                {
                    _featureKey = featureKey;
                    _featureRevision++;
                    _featureJson = BrowserProtocol.SerializeFeatures(snapshot, fields, pois, _featureRevision, bales);
                }
                // A negative map revision marks that no map image is stored; for example, map
                // revision 3 with no PNG is sent as -3.
                var revision = _mapPng == null ? -_mapRevision : _mapRevision;
                // The stale flag and current presentation are re-applied to each freshly
                // serialized state, so neither is lost when telemetry replaces _stateJson.
                _stateJson = PresentationState.With(WithStale(BrowserProtocol.Serialize(snapshot, revision, _featureRevision, null, true), _telemetryStale), _presentation);
                _revision++;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Resets to the inactive state: the map image is dropped and feature and layer data are
        /// emptied. Revisions advance rather than reset, so values seen by clients keep increasing.
        /// </summary>
        public void ClearSession()
        {
            lock (_sync)
            {
                _mapPng = null;
                _mapRevision++;
                _featureKey = "";
                _featureRevision++;
                _featureJson = BrowserProtocol.SerializeFeatures(null, null, null, _featureRevision, null);
                ClearLayersLocked();
                // The map revision is sent negated because the image is gone.
                _stateJson = BrowserProtocol.Serialize(null, -_mapRevision, _featureRevision, null, false);
                _revision++;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Only drops the image and bumps the revision. _stateJson is not rebuilt and streams are
        /// not woken, so clients see the new negated revision only after the next Publish.
        /// </summary>
        public void ClearMap()
        {
            lock (_sync)
            {
                _mapPng = null;
                _mapRevision++;
            }
        }

        /// <summary>
        /// Stores a private copy that /map.png serves at once. Like ClearMap, it leaves _stateJson
        /// alone, so the positive revision reaches clients with the next Publish.
        /// </summary>
        public void SetMapImage(byte[] png)
        {
            if (png == null || png.Length == 0) throw new ArgumentException("Kartenbild fehlt", "png");
            lock (_sync)
            {
                _mapPng = (byte[])png.Clone();
                _mapRevision++;
            }
        }

        /// <summary>
        /// A null catalog clears all layers. A new session id discards every cached layer, image,
        /// pending request and the growth samples. Within a session, existing entries keep their
        /// image, Available flag, revision and bounds, while title, group, order and definition are
        /// refreshed.
        /// </summary>
        public void SetLayerCatalog(LayerCatalog catalog)
        {
            lock (_sync)
            {
                if (catalog == null) { ClearLayersLocked(); return; }
                if (_layerSession != catalog.SessionId)
                {
                    _growthSamples = null;
                    _layerInfo.Clear(); _layerPng.Clear(); _requestedLayers.Clear(); _layerSession = catalog.SessionId;
                }
                var valid = new HashSet<string>(StringComparer.Ordinal);
                // Order is the item's index in the catalog, so the third layer gets 2; a
                // duplicated id keeps one entry with the index of its last occurrence.
                var order = 0;
                foreach (var item in catalog.Layers)
                {
                    valid.Add(item.Id);
                    BrowserLayerInfo info;
                    if (!_layerInfo.TryGetValue(item.Id, out info))
                    {
                        _layerInfo.Add(item.Id, new BrowserLayerInfo
                        {
                            Id = item.Id, Title = item.Title, Group = item.Group, Order = order,
                            Definition = item, Bounds = new RectangleF(0, 0, 1, 1)
                        });
                    }
                    else { info.Title = item.Title; info.Group = item.Group; info.Order = order; info.Definition = item; }
                    order++;
                }
                // Ids missing from the new catalog are removed together with their images and
                // pending requests.
                foreach (var stale in _layerInfo.Keys.Where(id => !valid.Contains(id)).ToArray())
                {
                    _layerInfo.Remove(stale); _layerPng.Remove(stale); _requestedLayers.Remove(stale);
                }
                RebuildLayerJsonLocked();
            }
        }

        /// <summary>
        /// Ignored when the PNG is empty, the session differs, or the id is not in the catalog, so
        /// images must arrive after SetLayerCatalog. Revision becomes the larger of old+1 and the
        /// supplied value: old 4 with supplied 2 gives 5, and old 4 with supplied 9 gives 9.
        /// </summary>
        public void SetLayerImage(string sessionId, string layerId, long revision, RectangleF bounds, byte[] png)
        {
            if (png == null || png.Length == 0) return;
            lock (_sync)
            {
                BrowserLayerInfo info;
                if (sessionId != _layerSession || !_layerInfo.TryGetValue(layerId, out info)) return;
                _layerPng[layerId] = (byte[])png.Clone();
                info.Available = true;
                info.Revision = Math.Max(info.Revision + 1, revision);
                info.Bounds = bounds;
                // Removing the timestamp ends the request throttle for this layer.
                _requestedLayers.Remove(layerId);
                RebuildLayerJsonLocked();
            }
        }

        /// <summary>
        /// Caller must hold _sync. Resets the layer session to none and publishes an empty layer
        /// list under a new catalog revision.
        /// </summary>
        private void ClearLayersLocked()
        {
            _growthSamples = null; _layerSession = null;
            _layerInfo.Clear(); _layerPng.Clear(); _requestedLayers.Clear();
            _layerCatalogRevision++;
            _layersJson = BrowserProtocol.SerializeLayers(null, _layerCatalogRevision, new BrowserLayerInfo[0]);
        }

        /// <summary>
        /// Caller must hold _sync. Every call advances _layerCatalogRevision, even when nothing
        /// changed.
        /// </summary>
        private void RebuildLayerJsonLocked()
        {
            _layerCatalogRevision++;
            _layersJson = BrowserProtocol.SerializeLayers(_layerSession, _layerCatalogRevision, _layerInfo.Values);
        }

        public static byte[] EncodePng(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// An embedded resource takes precedence. The disk file is used only when no embedded copy
        /// exists, and is rejected if empty or larger than max. When neither exists, the final
        /// embedded read is attempted anyway.
        /// </summary>
        private static byte[] ReadAsset(string path, string embeddedPath, int max)
        {
            if (EmbeddedAssets.Exists(embeddedPath)) return EmbeddedAssets.ReadAllBytes(embeddedPath, max);
            var info = new FileInfo(path);
            if (info.Exists)
            {
                if (info.Length <= 0 || info.Length > max) throw new InvalidDataException("Ungültige Webressource: " + Path.GetFileName(path));
                return File.ReadAllBytes(path);
            }
            return EmbeddedAssets.ReadAllBytes(embeddedPath, max);
        }

        /// <summary>
        /// Loads only once, using _atlasPng as the marker. Because it is assigned last, a throw in
        /// any read means the next Start retries all assets. Limits are 2 MiB for HTML and CSS, 4
        /// MiB for the script, and 128 KiB for the small images.
        /// </summary>
        private void EnsureAssets()
        {
            if (_atlasPng != null) return;
            var web = Path.Combine(_baseDirectory, "web");
            _staticFiles["/"] = ReadAsset(Path.Combine(web, "index.html"), "web/index.html", 2 * 1024 * 1024);
            _staticFiles["/viewer.css"] = ReadAsset(Path.Combine(web, "viewer.css"), "web/viewer.css", 2 * 1024 * 1024);
            _staticFiles["/viewer.js"] = ReadAsset(Path.Combine(web, "viewer.js"), "web/viewer.js", 4 * 1024 * 1024);
            _staticFiles["/vehicle-schemas.png"] = ReadAsset(Path.Combine(web, "vehicle-schemas.png"), "web/vehicle-schemas.png", 128 * 1024);
            _staticFiles["/favicon.svg"] = ReadAsset(Path.Combine(web, "favicon.svg"), "web/favicon.svg", 128 * 1024);
            var dds = Path.Combine(_baseDirectory, "assets", "mapHotspots.dds");
            // The hotspot atlas prefers the disk file and falls back to the embedded copy, the
            // reverse of ReadAsset's order. It is decoded from DDS and re-encoded as PNG.
            using (var source = File.Exists(dds) ? (Stream)File.OpenRead(dds) : EmbeddedAssets.Open("assets/mapHotspots.dds"))
            using (var atlas = DdsDecoder.Decode(source)) _atlasPng = EncodePng(atlas);
        }

        /// <summary>
        /// Lazily yields each distinct private IPv4 address of adapters that are up and not
        /// loopback. Duplicates across adapters are skipped by their string form.
        /// </summary>
        private static IEnumerable<IPAddress> GetLanAddresses()
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork || !IsPrivate(address) || !found.Add(address.ToString())) continue;
                    yield return address;
                }
            }
        }

        /// <summary>
        /// Matches a first byte of 10; 172 with a second byte of 16..31; 192.168; and link-local
        /// 169.254. For example, 172.20.x.x passes but 172.32.x.x does not.
        /// </summary>
        private static bool IsPrivate(IPAddress address)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// One loop runs per listener on a long-running task. Each accepted socket gets a 3 s send
        /// timeout and a 5 s receive timeout. A SocketException while still running causes a 50 ms
        /// pause and a retry, and ObjectDisposedException ends the loop.
        /// </summary>
        private void AcceptLoop(TcpListener listener)
        {
            while (_running)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    client.SendTimeout = 3000;
                    client.ReceiveTimeout = 5000;
                    // The increment happens before the check, so the 65th concurrent connection
                    // sees 65, undoes its increment and is closed. The worker's finally block
                    // matches every increment that stays.
                    if (Interlocked.Increment(ref _activeConnections) > MaxConnections)
                    {
                        Interlocked.Decrement(ref _activeConnections);
                        client.Close();
                        continue;
                    }
                    ThreadPool.QueueUserWorkItem(_ => { try { HandleClient(client); } finally { Interlocked.Decrement(ref _activeConnections); } });
                }
                catch (SocketException)
                {
                    if (_running) Thread.Sleep(50);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Serves exactly one request per connection, since responses send Connection: close, and
        /// always closes the socket in finally. The POST presentation route is checked first, and
        /// every other request must be GET. Each API, image and event route requires the token,
        /// while static files do not. Parse and I/O failures are swallowed by the catch blocks, so
        /// the client just sees the connection drop.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            var streaming = false;
            try
            {
                var stream = client.GetStream();
                var request = ReadRequest(stream);
                var method = request.Method;
                // Prefixing a fixed host turns the raw target into an absolute Uri so path and
                // query can be read. A malformed target throws UriFormatException, which the
                // FormatException catch handles.
                var uri = new Uri("http://localhost" + request.Target);
                var path = uri.AbsolutePath;
                if (path == "/api/presentation" && method == "POST")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    if (!(request.Header("Content-Type") ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { WriteStatus(stream, 415, "Unsupported Media Type"); return; }
                    try {
                        var value = PresentationState.Parse(request.Body);
                        // Copying the delegate to a local keeps the null check and the call on the
                        // same instance if a handler unsubscribes in between.
                        var updated = PresentationRequested;
                        if (updated != null) updated(value);
                        WriteStatus(stream, 204, "No Content");
                    }
                    catch (ArgumentException) { WriteStatus(stream, 400, "Bad Request"); }
                    catch (InvalidOperationException) { WriteStatus(stream, 400, "Bad Request"); }
                    return;
                }
                if (method != "GET") { WriteStatus(stream, 405, "Method Not Allowed"); return; }
                if (path == "/events")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    lock (_sync)
                    {
                        // The count check and the insertion share the lock, so at most MaxClients
                        // streams are registered. streaming tells finally to unregister this
                        // client.
                        if (_clients.Count >= MaxClients) { WriteStatus(stream, 503, "Too Many Clients"); return; }
                        _clients.Add(client);
                        streaming = true;
                    }
                    // No Content-Length is sent because the response stays open for the event
                    // stream.
                    WriteRaw(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-cache\r\nConnection: keep-alive\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; connect-src 'self'; img-src 'self' blob:; style-src 'self'; script-src 'self'; base-uri 'self'; object-src 'none'; frame-ancestors 'none'\r\nX-Frame-Options: DENY\r\nPermissions-Policy: camera=(), microphone=(), geolocation=()\r\n\r\n");
                    StreamEvents(stream);
                    return;
                }
                if (path == "/api/auth")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    WriteBytes(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"local\":true,\"uiLanguage\":\"" + UiText.Language + "\"}"), null, "no-store");
                    return;
                }
                if (path == "/api/state")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    string state;
                    lock (_sync) state = _stateJson;
                    WriteBytes(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(state), null, "no-store");
                    return;
                }
                if (path == "/api/hover")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    double u, v;
                    // u and v must be finite invariant-culture numbers within 0..1. For example,
                    // u=0.5&v=1 passes, while u=1.2 or a missing v gets 400.
                    if (!double.TryParse(QueryValue(uri, "u"), NumberStyles.Float, CultureInfo.InvariantCulture, out u) ||
                        !double.TryParse(QueryValue(uri, "v"), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ||
                        double.IsNaN(u) || double.IsNaN(v) || double.IsInfinity(u) || double.IsInfinity(v) || u < 0 || u > 1 || v < 0 || v > 1)
                    { WriteStatus(stream, 400, "Bad Request"); return; }
                    // The lookup runs under _sync because _growthSamples may be replaced or
                    // cleared concurrently. The hover event fires afterwards, outside the lock.
                    string value; lock (_sync) value = MapCanvas.RasterState(_growthSamples, u, v);
                    var hover = HoverRequested; if (hover != null) hover();
                    var json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "state", value } });
                    WriteBytes(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), null, "no-store");
                    return;
                }
                if (path == "/api/features")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    string featureJson;
                    lock (_sync) featureJson = _featureJson;
                    WriteBytes(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(featureJson), null, "no-store");
                    return;
                }
                if (path == "/api/layers")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    string layersJson;
                    lock (_sync) layersJson = _layersJson;
                    WriteBytes(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(layersJson), null, "no-store");
                    return;
                }
                if (path == "/activate-layer")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    var id = QueryValue(uri, "id");
                    // The id NONE is accepted without a catalog entry; any other id must exist,
                    // otherwise 404. The handler runs before the 204 is written.
                    var exists = id == "NONE";
                    lock (_sync) exists = exists || (id != null && _layerInfo.ContainsKey(id));
                    if (!exists) { WriteStatus(stream, 404, "Not Found"); return; }
                    var requested = LayerRequested;
                    if (requested != null) requested(id);
                    WriteStatus(stream, 204, "No Content");
                    return;
                }
                // Returns the cached PNG with bounds and revision headers, or 202 while no image
                // exists. A missing image raises LayerRequested at most once per 15 seconds per
                // layer: a request at t=0 fires, one at t=10 s does not, and one at t=16 s fires
                // again.
                if (path == "/layer.png")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    var id = QueryValue(uri, "id");
                    byte[] data = null;
                    var requestLayer = false;
                    var exists = false;
                    RectangleF bounds = RectangleF.Empty;
                    long revision = 0;
                    lock (_sync)
                    {
                        exists = id != null && _layerInfo.ContainsKey(id);
                        if (exists)
                        {
                            var info = _layerInfo[id];
                            bounds = info.Bounds; revision = info.Revision;
                            _layerPng.TryGetValue(id, out data);
                            if (data == null)
                            {
                                DateTime previous;
                                if (!_requestedLayers.TryGetValue(id, out previous) || DateTime.UtcNow - previous > TimeSpan.FromSeconds(15))
                                {
                                    _requestedLayers[id] = DateTime.UtcNow; requestLayer = true;
                                }
                            }
                        }
                    }
                    if (!exists) { WriteStatus(stream, 404, "Not Found"); return; }
                    if (requestLayer) { var requested = LayerRequested; if (requested != null) requested(id); }
                    if (data == null) { WriteStatus(stream, 202, "Layer wird vorbereitet"); return; }
                    // R format keeps the float bounds round-trippable, and the invariant culture
                    // keeps the decimal point.
                    var extra = string.Format(CultureInfo.InvariantCulture,
                        "X-SELVILOR-Layer-Bounds: {0:R},{1:R},{2:R},{3:R}\r\nX-SELVILOR-Layer-Revision: {4}\r\n",
                        bounds.X, bounds.Y, bounds.Width, bounds.Height, revision);
                    WriteBytes(stream, 200, "image/png", data, extra, "private, max-age=60");
                    return;
                }
                // A missing map image gives 404. The atlas is cached for a day and the map for an
                // hour.
                if (path == "/map.png" || path == "/atlas.png")
                {
                    if (!Authorized(uri)) { WriteStatus(stream, 403, "Forbidden"); return; }
                    byte[] image;
                    lock (_sync) image = path == "/map.png" ? _mapPng : _atlasPng;
                    if (image == null) { WriteStatus(stream, 404, "Not Found"); return; }
                    WriteBytes(stream, 200, "image/png", image, null, path == "/atlas.png" ? "private, max-age=86400" : "private, max-age=3600");
                    return;
                }
                // Static files need no token; any other path falls through to 404.
                byte[] resource;
                if (_staticFiles.TryGetValue(path, out resource)) { WriteBytes(stream, 200, ContentType(path), resource, null, "no-cache"); return; }
                WriteStatus(stream, 404, "Not Found");
            }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (FormatException) { }
            finally
            {
                // Only clients registered as streams are removed; Stop may already have cleared
                // them.
                if (streaming) lock (_sync) _clients.Remove(client);
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Scans the raw query pairs for a key of exactly "token" and compares its unescaped value
        /// ordinally with _token. Keys are not unescaped, and any one matching pair among several
        /// is enough.
        /// </summary>
        private bool Authorized(Uri uri)
        {
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var index = pair.IndexOf('=');
                if (index > 0 && pair.Substring(0, index) == "token" && Uri.UnescapeDataString(pair.Substring(index + 1)) == _token) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first unescaped value for name, or null when it is absent. Pairs without '='
        /// or with an empty key are skipped, and Uri.UnescapeDataString leaves plus signs as they
        /// are.
        /// </summary>
        private static string QueryValue(Uri uri, string name)
        {
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var index = pair.IndexOf('=');
                if (index > 0 && pair.Substring(0, index) == name) return Uri.UnescapeDataString(pair.Substring(index + 1));
            }
            return null;
        }

        /// <summary>
        /// Sends the current state at once, because sent starts at -1 and _revision at 0. It then
        /// waits for a revision change. Monitor.Wait releases the lock and returns on PulseAll or
        /// after 15 s. Several revisions between wake-ups collapse into one event that carries the
        /// latest JSON.
        /// </summary>
        private void StreamEvents(Stream stream)
        {
            long sent = -1;
            while (_running)
            {
                string state = null;
                long revision;
                lock (_sync)
                {
                    revision = _revision;
                    if (revision == sent)
                    {
                        Monitor.Wait(_sync, 15000);
                        revision = _revision;
                    }
                    // Checked after the wait because Stop pulses the monitor to end streams.
                    if (!_running) break;
                    if (revision != sent) state = _stateJson;
                }
                if (state == null)
                {
                    // A comment line keeps the connection alive, and a write to a closed socket
                    // throws out to HandleClient's catch blocks.
                    WriteRaw(stream, ": keepalive\n\n");
                    continue;
                }
                // Each event carries one data line, so the state JSON must contain no raw newline.
                WriteRaw(stream, "event: state\ndata: " + state + "\n\n");
                sent = revision;
            }
        }

        /// <summary>
        /// Header names match case-insensitively and a repeated header keeps its last value. Body
        /// stays empty unless a positive Content-Length was sent.
        /// </summary>
        private sealed class HttpRequest
        {
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Method;
            public string Target;
            public string Header(string name) { string value; return Headers.TryGetValue(name, out value) ? value : null; }
            public string Body = "";
        }

        /// <summary>
        /// Reads byte by byte until the blank line that ends the headers; more than 8192 header
        /// bytes or a closed connection throws. The request line must have exactly three
        /// space-separated parts, end in HTTP/1.1, and have a target of at most 2048 characters.
        /// </summary>
        private static HttpRequest ReadRequest(Stream stream)
        {
            var buffer = new MemoryStream();
            int markerStep = 0;
            while (buffer.Length < 8192)
            {
                var value = stream.ReadByte();
                if (value < 0) throw new IOException("HTTP-Verbindung beendet");
                buffer.WriteByte((byte)value);
                // markerStep counts progress through CR LF CR LF from 0 to 4. A CR that breaks the
                // pattern restarts at step 1, so CR CR LF CR LF still completes.
                if (markerStep == 0 && value == '\r') markerStep = 1;
                else if (markerStep == 1 && value == '\n') markerStep = 2;
                else if (markerStep == 2 && value == '\r') markerStep = 3;
                else if (markerStep == 3 && value == '\n') markerStep = 4;
                else markerStep = value == '\r' ? 1 : 0;
                if (markerStep == 4) break;
            }
            if (markerStep != 4) throw new InvalidDataException("HTTP-Header zu groß");
            var raw = Encoding.ASCII.GetString(buffer.ToArray());
            // The final CRLFCRLF leaves two empty trailing entries, which the header loop skips.
            var lines = raw.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var start = lines[0].Split(' ');
            if (start.Length != 3 || start[2] != "HTTP/1.1") throw new InvalidDataException("Ungültige HTTP-Anfrage");
            if (start[1].Length > 2048) throw new InvalidDataException("HTTP-Ziel zu lang");
            var request = new HttpRequest { Method = start[0], Target = start[1] };
            for (var i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                var separator = lines[i].IndexOf(':');
                if (separator <= 0) throw new InvalidDataException("Ungültiger HTTP-Header");
                request.Headers[lines[i].Substring(0, separator).Trim()] = lines[i].Substring(separator + 1).Trim();
            }
            var length = request.Header("Content-Length");
            var contentLength = 0;
            // NumberStyles.None accepts digits only. For example, 5000, -1 or +5 throws, while an
            // absent header means no body; only lengths 1..4096 are read.
            if (!string.IsNullOrEmpty(length) && (!int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength) || contentLength < 0 || contentLength > 4096))
                throw new InvalidDataException("HTTP-Inhalt zu groß");
            if (contentLength > 0)
            {
                var body = new byte[contentLength];
                var read = 0;
                while (read < contentLength)
                {
                    // Read may return fewer bytes than requested, so the loop repeats until the
                    // body is complete.
                    var count = stream.Read(body, read, contentLength - read);
                    if (count <= 0) throw new IOException("HTTP-Inhalt unvollständig");
                    read += count;
                }
                request.Body = Encoding.UTF8.GetString(body);
            }
            return request;
        }

        /// <summary>
        /// Chosen by path suffix; paths without a known suffix, such as /, are served as HTML.
        /// </summary>
        private static string ContentType(string path)
        {
            if (path.EndsWith(".css", StringComparison.Ordinal)) return "text/css; charset=utf-8";
            if (path.EndsWith(".js", StringComparison.Ordinal)) return "application/javascript; charset=utf-8";
            if (path.EndsWith(".svg", StringComparison.Ordinal)) return "image/svg+xml; charset=utf-8";
            if (path.EndsWith(".png", StringComparison.Ordinal)) return "image/png";
            return "text/html; charset=utf-8";
        }

        private static void WriteStatus(Stream stream, int status, string text, string extraHeaders = null)
        {
            WriteBytes(stream, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text), extraHeaders);
        }

        /// <summary>
        /// Writes the status line, Content-Length, cache and fixed security headers, then the body,
        /// and flushes. The reason phrase comes from the status code, and unlisted codes fall back
        /// to Service Unavailable. The text passed to WriteStatus lands only in the body: status
        /// 503 with "Too Many Clients" still sends the Service Unavailable phrase. extraHeaders
        /// must already end in CRLF.
        /// </summary>
        private static void WriteBytes(Stream stream, int status, string type, byte[] data, string extraHeaders = null, string cacheControl = "no-store")
        {
            var text = status == 200 ? "OK" : status == 204 ? "No Content" : status == 202 ? "Accepted" : status == 303 ? "See Other" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : status == 405 ? "Method Not Allowed" : status == 413 ? "Payload Too Large" : status == 415 ? "Unsupported Media Type" : status == 429 ? "Too Many Requests" : "Service Unavailable";
            WriteRaw(stream, "HTTP/1.1 " + status + " " + text + "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length.ToString(CultureInfo.InvariantCulture) + "\r\nCache-Control: " + cacheControl + "\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; connect-src 'self'; img-src 'self' blob:; style-src 'self'; script-src 'self'; base-uri 'self'; object-src 'none'; frame-ancestors 'none'\r\nX-Frame-Options: DENY\r\nPermissions-Policy: camera=(), microphone=(), geolocation=()\r\n" + (extraHeaders ?? "") + "Connection: close\r\n\r\n");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        private static void WriteRaw(Stream stream, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>
        /// Same as Stop; the server can be started again afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
