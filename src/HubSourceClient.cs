/*
 * Streams a local telemetry session to a remote hub over an authenticated WebSocket, with HTTP
 * calls for pairing, live links, session and runtime end, unpairing and image uploads. Publish,
 * SetOverview, SetPresentation, SetLayerCatalog and SetTelemetryStale update shared state under
 * one lock and bump a change counter, and most of them also set an event that wakes the background
 * worker. Start launches Run, a reconnect loop around RunConnection, which sends a hello, waits
 * for hub.ready, uploads the overview when asked, and then sends a snapshot followed by paced
 * updates whenever the counter moves. A receive loop on the same socket handles presentation and
 * layer-request messages. Layer images go through a queue created by each Start and drained by its
 * own worker, and every outgoing byte passes one shared upload limiter.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BelreTo
{
    /// <summary>
    /// Holds one hub connection at a time. All mutable fields below are read and written under
    /// _sync unless noted, and events are raised outside the lock.
    /// </summary>
    internal sealed class HubSourceClient : IDisposable
    {
        /// <summary>
        /// Read once at type initialization: a non-blank environment variable wins (trimmed),
        /// otherwise the built-in default is used.
        /// </summary>
        internal static readonly string ReleaseHubBaseUrl = String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WELRINEX_HUB_URL")) ? "https://telemetry-hub.example" : Environment.GetEnvironmentVariable("WELRINEX_HUB_URL").Trim();
        internal const string ClientVersion = "0.9.30-beta";
        internal const int ProtocolVersion = 1;
        private readonly AppConfig _config;
        private readonly object _sync = new object();
        /// <summary>
        /// Auto-reset signal set after state changes. The send loop and WaitForSnapshot wait on it
        /// with short timeouts, so a lost or missing signal delays a send by at most that timeout.
        /// </summary>
        private readonly AutoResetEvent _changed = new AutoResetEvent(false);
        /// <summary>
        /// Shared by WebSocket sends (prioritized) and image PUTs (not prioritized), so live
        /// messages and uploads draw on one budget.
        /// </summary>
        private readonly HubUploadLimiter _uploadLimiter = new HubUploadLimiter();
        /// <summary>
        /// Sent in hello, idle and runtime/end messages. Start replaces it only after EndRuntime or
        /// a successful unpair has set _runtimeEnded.
        /// </summary>
        private string _runtimeId = NewRuntimeId();
        /// <summary>
        /// -1 marks that no snapshot has been taken for the current session. EndSession resets it
        /// to this value.
        /// </summary>
        private long _lastInputSequence = -1;
        private string _markerMetadata;
        private LayerUploadQueue _layerUploadQueue;
        /// <summary>
        /// Layer id to the last revision queued for upload. It suppresses duplicate uploads of the
        /// same revision, loses an entry when an upload fails or the hub asks for that layer again,
        /// and is cleared on session change.
        /// </summary>
        private readonly Dictionary<string, long> _uploadedLayerRevisions = new Dictionary<string, long>(StringComparer.Ordinal);
        private CancellationTokenSource _cancel;
        private Task _worker;
        /// <summary>
        /// UI text reported through StatusChanged. SetStatus suppresses repeats of the same string.
        /// </summary>
        private string _status = "Nicht verbunden";
        /// <summary>
        /// Credential and base URL of the most recent connection attempt. EndRuntime prefers these
        /// over the configuration.
        /// </summary>
        private string _activeCredential;
        private string _activeBaseUrl;
        private bool _runtimeEnded;
        /// <summary>
        /// Compact state JSON with the stale flag and presentation merged in. Null or empty means
        /// there is nothing to send, and Capture then returns null.
        /// </summary>
        private string _stateJson;
        private string _featuresJson;
        /// <summary>
        /// Composite revision key from the last feature serialization. Setting it to null forces
        /// Publish to treat features as changed.
        /// </summary>
        private string _featureKey;
        private string _sessionId;
        private string _mapId;
        private string _mapName;
        private string _externalPlayerName;
        private int _playerCount;
        /// <summary>
        /// Outgoing per-session sequence number. It is reset to 0 on session change, and because
        /// hello uses seq 0, the first snapshot carries 1.
        /// </summary>
        private long _sourceSequence;
        /// <summary>
        /// Bumped on every change to sendable state. The send loop compares it with the last value
        /// it sent.
        /// </summary>
        private long _changeSequence;
        private byte[] _overview;
        /// <summary>
        /// Protected form of a credential that the hub answered with 401. It is compared against
        /// the configuration by CredentialRejected.
        /// </summary>
        private string _rejectedCredentialProtected;
        /// <summary>
        /// Highest presentation revision accepted from the hub. It is reset to 0 on each new
        /// connection.
        /// </summary>
        private long _presentationRevision;
        /// <summary>
        /// Presentation JSON waiting for SendPresentation, or null when nothing is queued.
        /// </summary>
        private string _pendingPresentation;
        private bool _telemetryStale;
        private PresentationState _presentation = new PresentationState();
        /// <summary>
        /// JSON array text. It starts as an empty array until SetLayerCatalog supplies layers.
        /// </summary>
        private string _layerCatalog = "[]";
        /// <summary>
        /// Raised from SetStatus on whichever thread changes the status, including worker threads.
        /// </summary>
        public event Action<string> StatusChanged;
        /// <summary>
        /// Raised on the receive-loop thread when the hub asks for a layer that is neither queued
        /// nor in flight.
        /// </summary>
        public event Action<string> LayerRequested;
        /// <summary>
        /// Raised on the receive-loop thread, or on the connection thread for the presentation
        /// carried in hub.ready.
        /// </summary>
        public event Action<PresentationState> PresentationReceived;

        public HubSourceClient(AppConfig config) { _config = config; }

        /// <summary>
        /// Stores the presentation, merges it into existing state JSON and bumps the change
        /// counter. When publish is true its JSON is queued for the hub; when false, any queued
        /// presentation is discarded. The signal is set after the lock is released.
        /// </summary>
        public void SetPresentation(PresentationState value, bool publish)
        {
            lock (_sync)
            {
                _presentation = value;
                if (!String.IsNullOrEmpty(_stateJson))
                    _stateJson = PresentationState.With(_stateJson, value);
                _changeSequence++;
                _pendingPresentation = publish ? value.Json() : null;
            }
            _changed.Set();
        }

        /// <summary>
        /// Serializes the catalog into an array of id, title, group and classes, so a null catalog
        /// becomes an empty array. No signal is set here: the send loop's 200 ms wait picks up the
        /// bumped counter.
        /// </summary>
        public void SetLayerCatalog(LayerCatalog catalog)
        {
            var layers = new List<object>();
            if (catalog != null)
                foreach (LayerDefinition layer in catalog.Layers)
                    layers.Add(new
                    {
                        id = layer.Id,
                        title = layer.Title,
                        group = layer.Group,
                        classes = new JavaScriptSerializer().DeserializeObject(BrowserProtocol.SerializeClasses(layer))
                    });
            string json = new JavaScriptSerializer().Serialize(layers);
            lock (_sync)
            {
                // A string comparison keeps an unchanged catalog from bumping the counter and
                // resending features.
                if (json != _layerCatalog)
                {
                    _layerCatalog = json;
                    // Clearing the key makes the next Publish rebuild features. The send loop also
                    // includes features because the catalog string differs from the last one sent.
                    _featureKey = null;
                    _changeSequence++;
                }
            }
        }

        /// <summary>
        /// Takes and clears the queued presentation under the lock so it is sent once. If the send
        /// fails, it is put back unless a newer one was queued meanwhile, and the exception
        /// continues to the connection loop.
        /// </summary>
        private void SendPresentation(ClientWebSocket socket, string session, CancellationToken token)
        {
            string pending;
            lock (_sync)
            {
                pending = _pendingPresentation;
                _pendingPresentation = null;
            }
            if (pending == null) return;
            try
            {
                Send(socket, "{\"type\":\"presentation.set\",\"protocol\":1,\"sessionId\":" + J(session) +
                    ",\"presentation\":" + pending + "}", token);
            }
            catch
            {
                // Restores only into an empty slot, so a presentation queued during the failed
                // send is not overwritten by the older one.
                lock (_sync)
                    if (_pendingPresentation == null) _pendingPresentation = pending;
                throw;
            }
        }

        public string Status { get { lock (_sync) return _status; } }
        /// <summary>
        /// True only while the currently stored credential is the exact one the hub rejected, so
        /// pairing with a new credential clears the condition without any reset.
        /// </summary>
        public bool CredentialRejected
        {
            get
            {
                lock (_sync)
                    return _config.HasHubCredential &&
                        !String.IsNullOrEmpty(_rejectedCredentialProtected) &&
                        String.Equals(_rejectedCredentialProtected, _config.HubSourceCredentialProtected, StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Reads the configuration outside the lock; CredentialRejected takes the lock itself.
        /// </summary>
        private string PairedStatus
        {
            get { return !_config.HasHubCredential ? "Nicht verbunden" : (CredentialRejected ? "Kopplung abgewiesen" : "Gekoppelt"); }
        }
        /// <summary>
        /// The status changes only if the rejected credential is still the configured one, so a
        /// credential replaced in the meantime is not reported as rejected.
        /// </summary>
        private void RejectCredential(string protectedCredential)
        {
            lock (_sync) _rejectedCredentialProtected = protectedCredential;
            if (CredentialRejected) SetStatus("Kopplung abgewiesen");
        }

        public HubLiveLinkState GetLiveLink()
        {
            return LiveLinkRequest("GET");
        }

        public HubLiveLinkState CreateLiveLink()
        {
            return LiveLinkRequest("POST");
        }

        public HubLiveLinkState RevokeLiveLink()
        {
            return LiveLinkRequest("DELETE");
        }

        /// <summary>
        /// Captures the protected credential before the request, so a later success clears a
        /// rejection only when the configuration still holds that same credential. Errors map as
        /// follows: 401 records a rejection; 401 and 403 report a rejected pairing; 409 means the
        /// hub connection is not online; other codes report the HTTP status; no response at all
        /// reports a network detail.
        /// </summary>
        private HubLiveLinkState LiveLinkRequest(string method)
        {
            if (!_config.HasHubCredential)
                throw new InvalidOperationException("Die App ist nicht mit dem WelriNex-Hub gekoppelt.");
            string credential = _config.GetHubSourceCredential();
            string baseUrl = _config.HubBaseUrl;
            string requestCredentialProtected = _config.HubSourceCredentialProtected;
            if (String.IsNullOrWhiteSpace(credential) || String.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("Die gespeicherte Hub-Kopplung konnte nicht gelesen werden.");
            EnableTls12();
            var request = (HttpWebRequest)WebRequest.Create(
                baseUrl.TrimEnd('/') + "/api/v1/telemetry/source/live-link");
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.Headers["Authorization"] = "Bearer " + credential;
            // Bodiless POST and DELETE declare a zero length explicitly.
            if (method == "POST" || method == "DELETE")
                request.ContentLength = 0;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    HubLiveLinkState state = ReadLiveLinkResponse(response);
                    // Read before clearing, so the status is updated only on a transition from
                    // rejected to accepted.
                    bool wasRejected = CredentialRejected;
                    lock (_sync)
                    {
                        if (String.Equals(
                            requestCredentialProtected,
                            _config.HubSourceCredentialProtected,
                            StringComparison.Ordinal))
                            _rejectedCredentialProtected = null;
                    }
                    if (wasRejected && !CredentialRejected)
                        SetStatus(PairedStatus);
                    return state;
                }
            }
            catch (WebException exception)
            {
                var response = exception.Response as HttpWebResponse;
                if (response != null)
                {
                    int code = (int)response.StatusCode;
                    // The error response is disposed before throwing so its connection is
                    // released.
                    response.Dispose();
                    if (code == 401) RejectCredential(requestCredentialProtected);
                    if (code == 401 || code == 403)
                        throw new InvalidOperationException(
                            "Die gespeicherte Hub-Kopplung wurde abgewiesen.", exception);
                    if (code == 409)
                        throw new InvalidOperationException(
                            "Der Live-Link kann erst erstellt werden, wenn die Hub-Verbindung online ist.",
                            exception);
                    throw new InvalidOperationException(
                        "Der WelriNex-Hub hat die Live-Link-Anfrage abgewiesen (HTTP " + code + ").",
                        exception);
                }
                throw new InvalidOperationException(
                    "WelriNex-Hub nicht erreichbar. " + NetworkDetail(exception.Status),
                    exception);
            }
        }

        /// <summary>
        /// Reads the body fully before checking the status. It requires ok true, a boolean active
        /// and a string serverId, and the trimmed serverId must equal the configured one. An active
        /// link must carry an absolute http or https URL, stored in normalized form. An inactive
        /// link gets an empty URL.
        /// </summary>
        private HubLiveLinkState ReadLiveLinkResponse(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            string raw = "";
            using (Stream stream = response.GetResponseStream())
                if (stream != null)
                    using (var reader = new StreamReader(stream)) raw = reader.ReadToEnd();
            if (status < 200 || status >= 300)
                throw new InvalidOperationException(
                    "Der WelriNex-Hub hat die Live-Link-Anfrage abgewiesen.");
            Dictionary<string, object> data;
            try
            {
                data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "Die Live-Link-Antwort des Hubs ist ungültig.", exception);
            }
            object ok;
            object activation;
            object serverId;
            if (data == null ||
                !data.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok ||
                !data.TryGetValue("active", out activation) || !(activation is bool) ||
                !data.TryGetValue("serverId", out serverId) || !(serverId is string))
                throw new InvalidDataException("Die Live-Link-Antwort des Hubs ist unvollständig.");
            var state = new HubLiveLinkState
            {
                Active = (bool)activation,
                ServerId = ((string)serverId).Trim(),
                Url = ""
            };
            // Rejects a link issued for another server, so it is never shown as this connection's
            // link.
            if (!String.Equals(state.ServerId, _config.HubServerId, StringComparison.Ordinal))
                throw new InvalidDataException("Der Hub hat einen Live-Link für eine andere Verbindung geliefert.");
            if (state.Active)
            {
                object rawUrl;
                Uri url;
                if (!data.TryGetValue("url", out rawUrl) || !(rawUrl is string))
                    throw new InvalidDataException("Der aktive Live-Link enthält keine URL.");
                // Trimmed first; relative URLs and schemes other than http and https fail.
                if (!Uri.TryCreate(((string)rawUrl).Trim(), UriKind.Absolute, out url) ||
                    (url.Scheme != "https" && url.Scheme != "http"))
                    throw new InvalidDataException("Der aktive Live-Link enthält keine gültige URL.");
                state.Url = url.AbsoluteUri;
            }
            return state;
        }

        /// <summary>
        /// Calls Stop first, so only one worker and one upload queue exist. When the hub is
        /// disabled or unpaired it only refreshes the status. A new runtime id is generated only
        /// when the previous runtime was ended.
        /// </summary>
        public void Start()
        {
            Stop();
            if (!_config.HubEnabled || !_config.HasHubCredential) { SetStatus(PairedStatus); return; }
            lock (_sync)
            {
                if (_runtimeEnded) { _runtimeId = NewRuntimeId(); _runtimeEnded = false; }
            }
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            lock (_sync)
                _layerUploadQueue = new LayerUploadQueue { Token = token };
            _worker = Task.Factory.StartNew(() => Run(token), token,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Detaches and empties the upload queue under the lock, then cancels the token and sets
        /// the signal so a waiting worker wakes at once.
        /// </summary>
        public void Stop()
        {
            var cancel = _cancel; _cancel = null;
            LayerUploadQueue layerQueue;
            lock (_sync)
            {
                layerQueue = _layerUploadQueue;
                _layerUploadQueue = null;
                if (layerQueue != null) layerQueue.Pending.Clear();
            }
            if (cancel != null)
            {
                cancel.Cancel(); _changed.Set();
                // The waits are bounded at 1.5 s and 0.5 s, so a task may still be finishing after
                // Stop returns. Faults from the tasks are swallowed here.
                try { if (_worker != null) _worker.Wait(1500); if (layerQueue != null && layerQueue.Worker != null) layerQueue.Worker.Wait(500); } catch (AggregateException) { }
                cancel.Dispose();
            }
            _worker = null;
            SetStatus(PairedStatus);
        }

        /// <summary>
        /// Does nothing when the flag is unchanged. Existing state JSON is rewritten with the flag
        /// and the counter bumped; without state, the flag is only stored and applied by the next
        /// Publish.
        /// </summary>
        public void SetTelemetryStale(bool stale)
        {
            lock (_sync)
            {
                if (stale == _telemetryStale) return;
                _telemetryStale = stale;
                if (_stateJson != null)
                {
                    _stateJson = LanViewerServer.WithStale(_stateJson, stale);
                    _changeSequence++;
                }
            }
            _changed.Set();
        }

        /// <summary>
        /// Rebuilds state and, when needed, features from the snapshot, then wakes the worker. It
        /// returns without a signal when neither state nor features changed.
        /// </summary>
        public void Publish(TelemetrySnapshot snapshot, FieldSnapshot fields, PoiSnapshot pois,
            BaleSnapshot bales = null)
        {
            if (snapshot == null || snapshot.Map == null) return;
            // Field, POI and bale snapshots from another map or session are dropped so features
            // never mix sessions.
            if (fields == null || fields.MapId != snapshot.Map.Id || fields.SessionId != snapshot.SessionId)
                fields = null;
            if (pois == null || pois.MapId != snapshot.Map.Id || pois.SessionId != snapshot.SessionId)
                pois = null;
            if (bales != null && (bales.MapId != snapshot.Map.Id || bales.SessionId != snapshot.SessionId)) bales = null;
            // Change key for features. For example, with appearance signature A, no bales, session
            // s1, field revision 4 and no POIs, the key is A|-|s1|4|-.
            string key = BrowserProtocol.FarmAppearanceSignature(snapshot) + "|" +
                (bales == null ? "-" : bales.Revision.ToString()) + "|" + snapshot.SessionId + "|" +
                (fields == null ? "-" : fields.Revision.ToString()) + "|" +
                (pois == null ? "-" : pois.Revision.ToString());
            string playerName = _config.HubExternalPlayerName ?? "";
            bool sessionChanged, featuresChanged, playerNameChanged;
            bool stateChanged;
            string markerMetadata;
            lock (_sync)
            {
                sessionChanged = !String.Equals(_sessionId, snapshot.SessionId, StringComparison.Ordinal);
                featuresChanged = !String.Equals(_featureKey, key, StringComparison.Ordinal);
                playerNameChanged = !String.Equals(_externalPlayerName, playerName, StringComparison.Ordinal);
                // Also forces a rebuild when an overview exists but the stored state lacks the
                // mapRevision 1 marker, as happens when the state was serialized before
                // SetOverview stored the image.
                stateChanged = sessionChanged || playerNameChanged || snapshot.Sequence != _lastInputSequence ||
                    (_overview != null && (_stateJson ?? "").IndexOf("\"mapRevision\":1", StringComparison.Ordinal) < 0);
                if (!stateChanged && !featuresChanged) return;
                // A new session restarts the sequence at 0 and drops the old overview and the
                // upload bookkeeping.
                if (sessionChanged) { _sourceSequence = 0; _overview = null; _uploadedLayerRevisions.Clear(); }
                _sessionId = snapshot.SessionId;
                _mapId = snapshot.Map.Id;
                _mapName = snapshot.Map.Name;
                _lastInputSequence = snapshot.Sequence;
                _playerCount = snapshot.PlayerCount;
                _externalPlayerName = playerName;
                // The order is serialize, compact (which also extracts marker metadata), apply the
                // stale flag, then merge the presentation in the next step.
                _stateJson = LanViewerServer.WithStale(
                    HubPresentation.CompactState(
                        BrowserProtocol.Serialize(snapshot, _overview == null ? 0 : 1, 1, playerName, false),
                        out markerMetadata),
                    _telemetryStale);
                _stateJson = PresentationState.With(_stateJson, _presentation);
                // Features are reserialized only when the session, the key or the marker metadata
                // changed, or when none are cached. Otherwise the previous JSON is kept and the
                // send loop will not resend it.
                if (sessionChanged || featuresChanged || markerMetadata != _markerMetadata ||
                    String.IsNullOrEmpty(_featuresJson)) {
                    _featureKey = key;
                    _markerMetadata = markerMetadata;
                    _featuresJson = HubPresentation.WithMetadata(
                        BrowserProtocol.SerializeFeatures(snapshot, fields, pois, 1, bales), markerMetadata);
                }
                _changeSequence++;
            }
            _changed.Set();
        }

        /// <summary>
        /// Ignores null or empty images. A copy is stored only when the image's session matches the
        /// current one, so late images from an old session are dropped. The signal is set either
        /// way.
        /// </summary>
        public void SetOverview(byte[] png, string sessionId)
        {
            if (png == null || png.Length <= 0) return;
            lock (_sync)
            {
                if (String.Equals(_sessionId, sessionId, StringComparison.Ordinal))
                { _overview = (byte[])png.Clone(); _changeSequence++; }
            }
            _changed.Set();
        }

        /// <summary>
        /// Clears all session state and pending layer uploads under the lock. The next Capture then
        /// returns null, and the send loop leaves the connection. If a session existed and the hub
        /// is configured, a background POST reports the end without blocking the caller.
        /// </summary>
        public void EndSession()
        {
            string sessionId;
            lock (_sync)
            {
                sessionId = _sessionId;
                _sessionId = null; _mapId = null; _mapName = null; _stateJson = null;
                _featuresJson = null; _featureKey = null; _overview = null; _lastInputSequence = -1;
                _sourceSequence = 0; _playerCount = 0; _changeSequence++;
                _uploadedLayerRevisions.Clear();
                if (_layerUploadQueue != null) _layerUploadQueue.Pending.Clear();
            }
            _changed.Set();
            // Returns without a request when there was no session or no usable pairing; local
            // state is already cleared.
            if (String.IsNullOrEmpty(sessionId) || !_config.HubEnabled || !_config.HasHubCredential) return;
            string credential = _config.GetHubSourceCredential();
            string baseUrl = _config.HubBaseUrl;
            if (String.IsNullOrWhiteSpace(credential) || String.IsNullOrWhiteSpace(baseUrl)) return;
            Task.Factory.StartNew(() => {
                try {
                    EnableTls12();
                    var body = Encoding.UTF8.GetBytes(
                        "{\"sessionId\":" + J(sessionId) + "}");
                    var request = (HttpWebRequest)WebRequest.Create(
                        baseUrl.TrimEnd('/') + "/api/v1/telemetry/source/session/end");
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    request.Headers["Authorization"] = "Bearer " + credential;
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse()) { }
                }
                catch (WebException exception)
                {
                    var response = exception.Response as HttpWebResponse;
                    if (response != null)
                    {
                        int status = (int)response.StatusCode;
                        response.Dispose();
                        // A 409 ends the task quietly without a log entry. Every other failure is
                        // logged at most once per 15 seconds under a shared key.
                        if (status == 409) return;
                    }
                    AppLog.WriteRateLimited("hub-session-end",
                        "SELVILOR-Hub-Sitzungsende konnte nicht bestätigt werden · " + SafeDiagnostic(exception),
                        TimeSpan.FromSeconds(15d));
                }
                catch (Exception exception)
                {
                    AppLog.WriteRateLimited("hub-session-end",
                        "SELVILOR-Hub-Sitzungsende konnte nicht bestätigt werden · " + SafeDiagnostic(exception),
                        TimeSpan.FromSeconds(15d));
                }
            });
        }

        /// <summary>
        /// Runs at most once per runtime, guarded by _runtimeEnded, which also makes the next Start
        /// create a new runtime id. It prefers the credential of the active connection over the
        /// configuration. It waits up to 2 s for the POST, with the same 409 and logging handling
        /// as EndSession.
        /// </summary>
        public void EndRuntime()
        {
            string runtimeId;
            string credential;
            string baseUrl;
            lock (_sync)
            {
                if (_runtimeEnded) return;
                _runtimeEnded = true;
                runtimeId = _runtimeId;
                credential = !String.IsNullOrWhiteSpace(_activeCredential) ? _activeCredential :
                    (_config.HasHubCredential ? _config.GetHubSourceCredential() : "");
                baseUrl = !String.IsNullOrWhiteSpace(_activeBaseUrl) ? _activeBaseUrl : _config.HubBaseUrl;
            }
            if (String.IsNullOrWhiteSpace(credential) || String.IsNullOrWhiteSpace(baseUrl)) return;
            var task = Task.Factory.StartNew(() => {
                try {
                    EnableTls12();
                    var body = Encoding.UTF8.GetBytes("{\"runtimeId\":" + J(runtimeId) + "}");
                    var request = (HttpWebRequest)WebRequest.Create(
                        baseUrl.TrimEnd('/') + "/api/v1/telemetry/source/runtime/end");
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    request.Headers["Authorization"] = "Bearer " + credential;
                    using (var requestStream = request.GetRequestStream())
                        requestStream.Write(body, 0, body.Length);
                    using (var response = (HttpWebResponse)request.GetResponse()) { }
                }
                catch (WebException exception)
                {
                    var response = exception.Response as HttpWebResponse;
                    if (response != null)
                    {
                        int status = (int)response.StatusCode;
                        response.Dispose();
                        if (status == 409) return;
                    }
                    AppLog.WriteRateLimited("hub-runtime-end",
                        "SELVILOR-Hub-Laufzeitende konnte nicht bestätigt werden · " + SafeDiagnostic(exception),
                        TimeSpan.FromSeconds(15d));
                }
                catch (Exception exception)
                {
                    AppLog.WriteRateLimited("hub-runtime-end",
                        "SELVILOR-Hub-Laufzeitende konnte nicht bestätigt werden · " + SafeDiagnostic(exception),
                        TimeSpan.FromSeconds(15d));
                }
            });
            // Bounded wait; a slow hub does not block the caller beyond 2 s, and the request may
            // still complete afterwards.
            try { task.Wait(2000); } catch (AggregateException) { }
        }
        /// <summary>
        /// Without a stored credential, only the local pairing is cleared. Otherwise the worker is
        /// stopped, the hub is asked to delete the source, and on success the configuration is
        /// cleared and the runtime marked ended. On any failure a 401 records the rejection, the
        /// worker is restarted if still enabled and paired, and the exception is rethrown.
        /// </summary>
        public void DisconnectAndUnpair()
        {
            if (!_config.HasHubCredential) { _config.ClearHubSource(); _config.Save(); SetStatus("Nicht verbunden"); return; }
            string credential = _config.GetHubSourceCredential();
            string baseUrl = _config.HubBaseUrl;
            string requestCredentialProtected = _config.HubSourceCredentialProtected;
            if (String.IsNullOrWhiteSpace(credential) || String.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("Die gespeicherte Kopplung konnte nicht gelesen werden.");
            Stop();
            try {
                EnableTls12();
                var request = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/api/v1/telemetry/source");
                request.Method = "DELETE"; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
                request.Headers["Authorization"] = "Bearer " + credential;
                using (var response = (HttpWebResponse)request.GetResponse())
                    if ((int)response.StatusCode >= 300) throw new WebException("Hub hat die Trennung abgewiesen.");
                _config.ClearHubSource(); _config.Save();
                lock (_sync) _runtimeEnded = true;
                _activeCredential = null;
                _activeBaseUrl = null;
                SetStatus("Nicht verbunden");
            } catch (Exception ex) {
                var web = ex as WebException;
                var response = web == null ? null : web.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    RejectCredential(requestCredentialProtected);
                // Restores the live connection stopped above, so a failed unpair leaves the source
                // running as before.
                if (_config.HubEnabled && _config.HasHubCredential) Start();
                throw;
            }
        }

        /// <summary>
        /// Queues a layer image for upload when the id is valid, the hub is configured, the session
        /// is current and the queue is live. A revision equal to the last one queued for that layer
        /// is skipped. The revision is recorded before upload, and the worker removes it again on
        /// failure.
        /// </summary>
        public void SetLayerImage(string sessionId, string layerId, long revision,
            RectangleF bounds, byte[] png)
        {
            if (png == null || png.Length <= 0 || !IsHubLayer(layerId) ||
                !_config.HubEnabled || !_config.HasHubCredential) return;
            lock (_sync)
            {
                LayerUploadQueue queue = _layerUploadQueue;
                if (!String.Equals(_sessionId, sessionId, StringComparison.Ordinal) || queue == null ||
                    queue.Token.IsCancellationRequested) return;
                long uploaded;
                if (_uploadedLayerRevisions.TryGetValue(layerId, out uploaded) && uploaded == revision)
                    return;
                _uploadedLayerRevisions[layerId] = revision;
                // Keyed by layer id, so a newer image replaces an older one still waiting for the
                // same layer. The protected credential is captured so the upload aborts if pairing
                // changes.
                queue.Pending[layerId] = new LayerUpload {
                    SessionId = sessionId,
                    LayerId = layerId,
                    Revision = revision,
                    Bounds = bounds,
                    PNG = (byte[])png.Clone(),
                    CredentialProtected = _config.HubSourceCredentialProtected
                };
                // Only one worker runs per queue. The worker clears Running under the lock when it
                // finds the queue empty, so this check cannot miss a newly added item.
                if (!queue.Running)
                {
                    queue.Running = true;
                    // Started with no token so the task always runs. The loop checks the queue's
                    // own token.
                    queue.Worker = Task.Factory.StartNew(
                        () => RunLayerUploads(queue),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Drains the queue one upload at a time and marks each as Active while in flight. It exits
        /// when cancelled, when the queue has been replaced by Start or Stop, or when nothing is
        /// pending. Session and credential are rechecked before and during each upload.
        /// </summary>
        private void RunLayerUploads(LayerUploadQueue queue)
        {
            while (!queue.Token.IsCancellationRequested)
            {
                LayerUpload upload = null;
                lock (_sync)
                {
                    if (!Object.ReferenceEquals(queue, _layerUploadQueue)) return;
                    // Takes whichever entry enumerates first; no order between layers is implied.
                    foreach (LayerUpload candidate in queue.Pending.Values) { upload = candidate; break; }
                    if (upload == null) { queue.Running = false; return; }
                    queue.Pending.Remove(upload.LayerId);
                    queue.Active = upload;
                }
                try
                {
                    EnsureUploadCurrent(upload.SessionId, upload.CredentialProtected, queue.Token);
                    string credential = _config.GetHubSourceCredential();
                    string baseUrl = _config.HubBaseUrl;
                    // A missing credential or base URL ends the worker without uploading.
                    if (String.IsNullOrWhiteSpace(credential) || String.IsNullOrWhiteSpace(baseUrl)) return;
                    EnableTls12();
                    RectangleF b = upload.Bounds;
                    // Round-trip format with invariant culture, so 12.5 becomes 12.5 and never
                    // 12,5 under a German locale. The four values are joined by commas and escaped
                    // as one query value.
                    string boundsText = String.Join(",", new[] {
                        b.X.ToString("R", CultureInfo.InvariantCulture),
                        b.Y.ToString("R", CultureInfo.InvariantCulture),
                        b.Width.ToString("R", CultureInfo.InvariantCulture),
                        b.Height.ToString("R", CultureInfo.InvariantCulture)
                    });
                    string url = baseUrl.TrimEnd('/') + "/api/v1/telemetry/source/layers/" +
                        Uri.EscapeDataString(upload.LayerId) +
                        "?sessionId=" + Uri.EscapeDataString(upload.SessionId) +
                        "&revision=" + upload.Revision.ToString(CultureInfo.InvariantCulture) +
                        "&bounds=" + Uri.EscapeDataString(boundsText);
                    // The delegate rechecks session and credential around every chunk, so an
                    // upload stops mid-stream with HubSessionChangedException.
                    UploadImage(new Uri(url), credential, upload.PNG, queue.Token,
                        delegate { EnsureUploadCurrent(upload.SessionId, upload.CredentialProtected, queue.Token); });
                }
                catch (Exception exception)
                {
                    // Rolls back the recorded revision only if it still belongs to this upload and
                    // session, so a later SetLayerImage or hub request can retry it.
                    lock (_sync)
                    {
                        long uploaded;
                        if (String.Equals(_sessionId, upload.SessionId, StringComparison.Ordinal) &&
                            _uploadedLayerRevisions.TryGetValue(upload.LayerId, out uploaded) &&
                            uploaded == upload.Revision)
                            _uploadedLayerRevisions.Remove(upload.LayerId);
                    }
                    // Session changes and cancellations are expected and not logged. Other
                    // failures are logged under a per-layer key, at most once per 15 seconds.
                    if (!(exception is HubSessionChangedException) && !queue.Token.IsCancellationRequested)
                        AppLog.WriteRateLimited("hub-layer-upload-" + upload.LayerId,
                            "SELVILOR-Hub-Ebene konnte nicht übertragen werden · " + SafeDiagnostic(exception),
                            TimeSpan.FromSeconds(15d));
                }
                finally
                {
                    // Cleared only if Active is still this upload.
                    lock (_sync) if (Object.ReferenceEquals(queue.Active, upload)) queue.Active = null;
                }
            }
        }

        /// <summary>
        /// Accepts ids of at most 64 characters made of a VANILLA_ or PF_ prefix and at least one
        /// more uppercase letter or underscore. For example, PF_SOIL passes, while PF_ and pf_soil
        /// fail.
        /// </summary>
        internal static bool IsHubLayer(string layerId)
        {
            return layerId != null && layerId.Length <= 64 &&
                Regex.IsMatch(layerId, "^(VANILLA_|PF_)[A-Z_]+$");
        }

        /// <summary>
        /// Reconnect loop with a delay doubling from 1 s to at most 30 s (1, 2, 4, 8, 16, 30, 30…),
        /// reset to 1 s after a connection ends normally. A session change reconnects at once.
        /// Cancellation, a rejected credential or a remote disconnect ends the loop. Other errors
        /// are logged, shown as status, and retried after the delay.
        /// </summary>
        private void Run(CancellationToken token)
        {
            int reconnectDelay = 1;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The live-link request doubles as a credential check before connecting. Only
                    // a rejection stops the worker; other failures here still let the connection
                    // proceed.
                    try { GetLiveLink(); }
                    catch (InvalidOperationException)
                    {
                        // The hard credential rejection is surfaced immediately.
                        // Other live-link failures must not suppress the source connection.
                        if (CredentialRejected) break;
                    }
                    catch (InvalidDataException) { }
                    // Skips the connection when Stop happened during the check.
                    token.ThrowIfCancellationRequested();
                    RunConnection(token);
                    reconnectDelay = 1;
                }
                catch (HubSessionChangedException) { reconnectDelay = 1; continue; }
                catch (OperationCanceledException) { break; }
                catch (HubRemoteDisconnectException) { SetStatus("Gekoppelt · vom Hub getrennt"); break; }
                catch (Exception exception) {
                    AppLog.WriteRateLimited("hub-source-connection",
                        "SELVILOR-Hub-Liveverbindung getrennt · " + SafeDiagnostic(exception),
                        TimeSpan.FromSeconds(10d));
                    // Status shows a reduced message from SafeError; the log gets the fuller
                    // SafeDiagnostic text.
                    SetStatus("Fehler: " + SafeError(exception));
                }
                // WaitOne returns true when the token is cancelled, ending the worker without
                // another attempt.
                if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(reconnectDelay))) return;
                reconnectDelay = Math.Min(reconnectDelay * 2, 30);
            }
        }

        /// <summary>
        /// Records the active credential, then takes a first snapshot. Without a session or
        /// overview it only holds a presence connection until one exists and returns. Otherwise it
        /// runs the full protocol: connect, hello, hub.ready, optional overview upload, pending
        /// presentation, full snapshot, then an update loop until the session changes, the socket
        /// ends or the token is cancelled.
        /// </summary>
        private void RunConnection(CancellationToken token)
        {
            EnableTls12();
            string credential = _config.GetHubSourceCredential();
            // Fails with a message that SafeError passes through unchanged into the status.
            if (String.IsNullOrWhiteSpace(credential)) throw new CryptographicException("Source-Credential konnte nicht geschützt gelesen werden.");
            var baseUri = new Uri(_config.HubBaseUrl.TrimEnd('/') + "/");
            var socketUri = SourceWebSocketUri(_config.HubBaseUrl);
            lock (_sync)
            {
                _activeCredential = credential;
                _activeBaseUrl = _config.HubBaseUrl;
            }
            var first = Capture();
            // After WaitWithPresence returns, Run waits its 1 s delay and reconnects with a full
            // hello.
            if (first == null || first.Overview == null) { WaitWithPresence(socketUri, credential, token); return; }
            using (var socket = new ClientWebSocket()) {
                socket.Options.SetRequestHeader("Authorization", "Bearer " + credential);
                socket.Options.AddSubProtocol("wf-telemetry-v1");
                AppLog.WriteRateLimited("hub-source-connect", "SELVILOR-Hub-Liveverbindung wird aufgebaut · Endpoint: " + socketUri.GetLeftPart(UriPartial.Path), TimeSpan.FromSeconds(10d));
                SetStatus("Verbinde...");
                socket.ConnectAsync(socketUri, token).GetAwaiter().GetResult();
                lock (_sync)
                    _presentationRevision = 0;
                Send(socket, Hello(first), token);
                var ready = ReceiveObject(socket, token);
                // The hello must be answered by hub.ready before anything else is sent.
                if (!String.Equals(Convert.ToString(ready["type"]), "hub.ready", StringComparison.Ordinal)) throw new InvalidDataException("Hub-Antwort ist ungültig.");
                object presentationValue;
                // The presentation in hub.ready is wrapped as a hub.presentation message so it
                // passes the same session and revision checks as later messages.
                if (ready.TryGetValue("presentation", out presentationValue) && presentationValue != null)
                    HandleControlMessage(
                        "{\"type\":\"hub.presentation\",\"sessionId\":" + J(first.SessionId) +
                        ",\"presentation\":" + new JavaScriptSerializer().Serialize(presentationValue) + "}");
                using (var connectionCancel = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    // When the receiver ends for any reason it cancels the linked source, which
                    // aborts the overview upload, the sends and the pacing delay.
                    var receiver = Task.Factory.StartNew(() => {
                        try { ReceiveLoop(socket, connectionCancel.Token); }
                        finally { connectionCancel.Cancel(); }
                    }, connectionCancel.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    try {
                        object needed;
                        // The overview URL ends with the image's sha256 revision. This URL
                        // resolves against the base path, while the socket URI drops that path.
                        if (ready.TryGetValue("overviewNeeded", out needed) && Convert.ToBoolean(needed) &&
                            first.Overview != null)
                            UploadImage(new Uri(baseUri, "api/v1/telemetry/source/overview/" + first.OverviewRevision), credential, first.Overview, connectionCancel.Token,
                                delegate { EnsureUploadCurrent(first.SessionId, null, connectionCancel.Token); });
                        SendPresentation(socket, first.SessionId, connectionCancel.Token);
                        // The first message is always a full snapshot with layer catalog and
                        // features, using the next source sequence.
                        Send(socket, StateEnvelope("state.snapshot", first, NextSourceSequence(first.SessionId), true), connectionCancel.Token);
                        SetStatus("Online"); AppLog.Write("SELVILOR-Hub-Liveverbindung online · sessionId: " + SafeIdentifier(first.SessionId));
                        long sent = first.ChangeSequence;
                        string lastFeatures = first.Features, lastCatalog = first.LayerCatalog;
                        var delivery = Stopwatch.StartNew();
                        while (!token.IsCancellationRequested) {
                            // Rethrows the receiver's own failure, such as a remote disconnect; if
                            // it ended cleanly, reports a closed socket.
                            if (receiver.IsCompleted) { receiver.GetAwaiter().GetResult(); throw new WebSocketException("Hub-WebSocket wurde beendet."); }
                            _changed.WaitOne(200);
                            // Paces updates to at least 200 ms apart. For example, with the last
                            // update sent 50 ms ago, the loop sleeps 150 ms more, giving at most
                            // about five updates per second.
                            int rateDelay = 200 - (int)delivery.ElapsedMilliseconds;
                            if (rateDelay > 0) Task.Delay(rateDelay, connectionCancel.Token).GetAwaiter().GetResult();
                            // A cleared or different session ends this connection; Run then
                            // reconnects for the new one.
                            var current = Capture(); if (current == null || current.SessionId != first.SessionId) return;
                            SendPresentation(socket, current.SessionId, connectionCancel.Token);
                            if (current.ChangeSequence != sent) {
                                // Features and catalog are resent only when their strings differ
                                // from the last ones sent.
                                bool includeFeatures = !String.Equals(lastFeatures, current.Features, StringComparison.Ordinal) || !String.Equals(lastCatalog, current.LayerCatalog, StringComparison.Ordinal);
                                delivery.Restart();
                                Send(socket, StateEnvelope("state.update", current, NextSourceSequence(current.SessionId), includeFeatures), connectionCancel.Token);
                                sent = current.ChangeSequence; lastFeatures = current.Features; lastCatalog = current.LayerCatalog;
                            }
                        }
                    } catch { if (receiver.IsCompleted && !token.IsCancellationRequested) receiver.GetAwaiter().GetResult(); throw; }
                    finally { connectionCancel.Cancel(); try { socket.Abort(); } catch { } try { receiver.Wait(1000); } catch (AggregateException) { } }
                }
            }
        }

        /// <summary>
        /// Polls on every signal or every 250 ms until a snapshot with an overview exists.
        /// Cancellation surfaces as OperationCanceledException.
        /// </summary>
        private SnapshotData WaitForSnapshot(CancellationToken token) {
            while (!token.IsCancellationRequested) { var result = Capture(); if (result != null && result.Overview != null) return result; _changed.WaitOne(250); }
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Keeps the source visible to the hub while no telemetry is available. It sends
        /// source.idle with the runtime id, expects hub.ready, and runs a receiver for control
        /// messages until a full snapshot appears. If the receiver ends first without a shutdown
        /// request, the cancellation is turned into a WebSocketException so Run logs it and backs
        /// off.
        /// </summary>
        private void WaitWithPresence(Uri uri, string credential, CancellationToken token) {
            using (var socket = new ClientWebSocket()) {
                using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + credential);
                    socket.Options.AddSubProtocol("wf-telemetry-v1");
                    socket.ConnectAsync(uri, token).GetAwaiter().GetResult();
                    string runtimeId;
                    lock (_sync)
                        runtimeId = _runtimeId;
                    Send(socket, "{\"type\":\"source.idle\",\"protocol\":1,\"runtimeId\":" + J(runtimeId) + "}", token);
                    var ready = ReceiveObject(socket, token);
                    if (Convert.ToString(ready["type"]) != "hub.ready") throw new InvalidDataException("Hub-Antwort ist ungültig.");
                    SetStatus("Gekoppelt · warte auf Telemetrie");
                    var receiver = Task.Factory.StartNew(() => {
                        try { ReceiveLoop(socket, cancel.Token); }
                        finally { cancel.Cancel(); }
                    }, cancel.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    try { WaitForSnapshot(cancel.Token); } catch (OperationCanceledException) { if (!token.IsCancellationRequested) throw new WebSocketException("Hub-Verbindung unterbrochen."); throw; }
                    finally { cancel.Cancel(); socket.Abort(); try { receiver.Wait(1000); } catch (AggregateException) { } }
                }
            }
        }

        /// <summary>
        /// Copies all sendable state under one lock, so each message is built from a consistent
        /// view. Returns null without a session or state JSON. The overview is cloned and its
        /// revision hashed on every call.
        /// </summary>
        private SnapshotData Capture() {
            lock (_sync) {
                if (String.IsNullOrEmpty(_sessionId) || String.IsNullOrEmpty(_stateJson)) return null;
                byte[] image = _overview == null ? null : (byte[])_overview.Clone();
                return new SnapshotData { SessionId = _sessionId, MapId = _mapId, MapName = _mapName,
                    State = _stateJson,
                    Features = _featuresJson, Overview = image, OverviewRevision = image == null ? "" : Revision(image),
                    ChangeSequence = _changeSequence, PlayerCount = _playerCount,
                    LayerCatalog = _layerCatalog };
            }
        }
        /// <summary>
        /// Builds the hello with seq 0. The client kind is dedi only when configured so; every
        /// other value is reported as app.
        /// </summary>
        private string Hello(SnapshotData s) {
            string runtimeId;
            lock (_sync) runtimeId = _runtimeId;
            return "{\"type\":\"source.hello\",\"protocol\":1,\"sessionId\":" + J(s.SessionId) + ",\"seq\":0,\"sentAt\":" + J(DateTime.UtcNow.ToString("o")) + ",\"client\":{\"kind\":" + J(_config.HubSourceKind == "dedi" ? "dedi" : "app") + ",\"version\":" + J(ClientVersion) + ",\"runtimeId\":" + J(runtimeId) + "},\"map\":{\"mapId\":" + J(s.MapId) + ",\"mapName\":" + J(s.MapName) + ",\"overviewRevision\":" + J(s.OverviewRevision) + ",\"overviewMime\":\"image/png\"}}"; }
        /// <summary>
        /// State, catalog and features are already JSON and are spliced in unquoted; plain strings
        /// go through J. Features are packed and included only when requested and non-empty, and
        /// the catalog only when requested.
        /// </summary>
        private string StateEnvelope(string type, SnapshotData s, long seq, bool includeFeatures = true) { return "{\"type\":" + J(type) + ",\"protocol\":1,\"sessionId\":" + J(s.SessionId) + ",\"seq\":" + seq + ",\"sentAt\":" + J(DateTime.UtcNow.ToString("o")) + ",\"summary\":{\"playerCount\":" + s.PlayerCount + "},\"state\":" + s.State + (includeFeatures ? ",\"layerCatalog\":" + s.LayerCatalog : "") + (!includeFeatures || String.IsNullOrEmpty(s.Features) ? "" : ",\"features\":" + HubPresentation.PackFeatures(s.Features)) + "}"; }
        /// <summary>
        /// Produces a quoted, escaped JSON string literal; a null value becomes null.
        /// </summary>
        private static string J(string value) { return new JavaScriptSerializer().Serialize(value); }
        /// <summary>
        /// Sends one text message in 2048-byte fragments, each waiting on the limiter, with
        /// end-of-message only on the last. For example, 5000 bytes go out as 2048, 2048 and 904.
        /// Empty text sends nothing.
        /// </summary>
        private void Send(ClientWebSocket socket, string json, CancellationToken token) {
            var b = Encoding.UTF8.GetBytes(json);
            // Priority is held for the whole message, so its fragments are not interleaved with
            // upload pacing.
            using (_uploadLimiter.PrioritizeLiveMessage()) {
                for (int o = 0; o < b.Length; o += 2048) {
                    int count = Math.Min(2048, b.Length - o);
                    _uploadLimiter.Wait(count, token, true);
                    socket.SendAsync(new ArraySegment<byte>(b, o, count), WebSocketMessageType.Text, o + count == b.Length, token).GetAwaiter().GetResult();
                }
            }
        }
        /// <summary>
        /// Reads exactly one reply with a single receive into 64 KiB. A close fails as a
        /// WebSocketException; binary or fragmented replies fail as invalid data.
        /// </summary>
        private static Dictionary<string, object> ReceiveObject(ClientWebSocket socket, CancellationToken token) {
            var b = new byte[65536]; var r = socket.ReceiveAsync(new ArraySegment<byte>(b), token).GetAwaiter().GetResult();
            if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("Hub hat die Verbindung beim Anmelden geschlossen.");
            if (r.MessageType != WebSocketMessageType.Text || !r.EndOfMessage) throw new InvalidDataException("Hub-Antwort ist zu groß oder ungültig.");
            return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(b, 0, r.Count));
        }

        /// <summary>
        /// Reassembles fragmented messages into a buffer reused per message and passes text
        /// messages within 64 KiB to HandleControlMessage. Binary messages are read and ignored. A
        /// close whose description is exactly remote disconnect ends the worker via Run; any other
        /// close becomes a WebSocketException with a filtered reason.
        /// </summary>
        private void ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (String.Equals(result.CloseStatusDescription, "remote disconnect", StringComparison.Ordinal))
                        throw new HubRemoteDisconnectException();
                    throw new WebSocketException("Hub hat die Liveverbindung geschlossen" + SafeCloseReason(result.CloseStatusDescription) + ".");
                }
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text) message.Write(buffer, 0, result.Count);
                while (!result.EndOfMessage)
                {
                    result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token)
                        .GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (String.Equals(result.CloseStatusDescription, "remote disconnect", StringComparison.Ordinal))
                            throw new HubRemoteDisconnectException();
                        throw new WebSocketException("Hub hat die Liveverbindung geschlossen" + SafeCloseReason(result.CloseStatusDescription) + ".");
                    }
                    // Stops appending once 64 KiB are buffered but keeps reading, so the rest of a
                    // long message is drained instead of being parsed as new messages.
                    if (result.MessageType == WebSocketMessageType.Text && message.Length < 65536)
                        message.Write(buffer, 0, result.Count);
                }
                if (result.MessageType == WebSocketMessageType.Text &&
                    message.Length > 0 && message.Length <= 65536)
                    HandleControlMessage(Encoding.UTF8.GetString(message.ToArray()));
            }
            message.Dispose();
            // Leaving the loop without cancellation means the socket is no longer open, which is
            // reported as a failure.
            if (!token.IsCancellationRequested) throw new WebSocketException("Hub-Liveverbindung ist nicht mehr geöffnet.");
        }

        /// <summary>
        /// Handles two message types. hub.presentation is applied when it targets the current
        /// session and its revision is not older, then raised as an event. hub.layer.request for a
        /// valid, current, not already queued or in-flight layer forgets that layer's uploaded
        /// revision and raises LayerRequested, so the next SetLayerImage uploads even an unchanged
        /// revision.
        /// </summary>
        private void HandleControlMessage(string json)
        {
            try
            {
                Dictionary<string, object> message =
                    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object type;
                object sessionValue;
                if (message != null && message.TryGetValue("type", out type) &&
                    Convert.ToString(type) == "hub.presentation" &&
                    message.TryGetValue("sessionId", out sessionValue) &&
                    message.TryGetValue("presentation", out object presentationValue))
                {
                    PresentationState value = PresentationState.Parse(
                        new JavaScriptSerializer().Serialize(presentationValue));
                    lock (_sync)
                    {
                        if (Convert.ToString(sessionValue) != _sessionId ||
                            value.revision < _presentationRevision) return;
                        _presentationRevision = value.revision;
                        // An echo of a source-originated presentation other than the latest local
                        // one is ignored while a local change is still queued, so that queued
                        // change is not lost.
                        if (message.TryGetValue("origin", out object origin) &&
                            Convert.ToString(origin) == "source" &&
                            _pendingPresentation != null &&
                            value.changeId != _presentation.changeId)
                            return;
                        // Accepting a hub presentation discards any unsent local one.
                        _pendingPresentation = null;
                    }
                    Action<PresentationState> presentationReceived = PresentationReceived;
                    if (presentationReceived != null) presentationReceived(value);
                    return;
                }
                if (message == null || !message.TryGetValue("type", out type) ||
                    Convert.ToString(type) != "hub.layer.request" ||
                    !message.TryGetValue("sessionId", out sessionValue) ||
                    !message.TryGetValue("layerId", out object layerValue)) return;
                string sessionId = Convert.ToString(sessionValue);
                string layerId = Convert.ToString(layerValue);
                if (!IsHubLayer(layerId)) return;
                lock (_sync)
                {
                    if (!String.Equals(_sessionId, sessionId, StringComparison.Ordinal)) return;
                    LayerUploadQueue queue = _layerUploadQueue;
                    if (queue != null && (queue.Pending.ContainsKey(layerId) ||
                        (queue.Active != null && queue.Active.LayerId == layerId &&
                         queue.Active.SessionId == sessionId))) return;
                    // Removing the record lets SetLayerImage pass its duplicate check for the same
                    // revision.
                    _uploadedLayerRevisions.Remove(layerId);
                }
                Action<string> handler = LayerRequested;
                if (handler != null) handler(layerId);
            }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Hands out the next sequence only for the current session. Otherwise it throws, which
        /// makes Run reconnect at once. After a session change the first call returns 1.
        /// </summary>
        private long NextSourceSequence(string sessionId)
        {
            lock (_sync)
            {
                if (!String.Equals(_sessionId, sessionId, StringComparison.Ordinal))
                    throw new HubSessionChangedException();
                return ++_sourceSequence;
            }
        }

        /// <summary>
        /// Throws HubSessionChangedException when the session differs or, if a protected credential
        /// is given, when the configured credential changed. A null credential, as used for the
        /// overview, skips the credential check.
        /// </summary>
        private void EnsureUploadCurrent(string sessionId, string protectedCredential,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (_sync)
            {
                if (!String.Equals(_sessionId, sessionId, StringComparison.Ordinal) ||
                    (protectedCredential != null &&
                     !String.Equals(_config.HubSourceCredentialProtected, protectedCredential,
                         StringComparison.Ordinal)))
                    throw new HubSessionChangedException();
            }
        }

        /// <summary>
        /// Streams a PNG with PUT in 2048-byte chunks paced by the shared limiter. The timeout is
        /// 30 s plus twice the time the limiter needs for the image. For example, an image needing
        /// 10 s at the limiter rate gets 50 s. Cancelling the token aborts the request.
        /// </summary>
        private void UploadImage(Uri uri, string credential, byte[] png, CancellationToken token,
            Action ensureCurrent)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "PUT";
            request.ContentType = "image/png";
            request.ContentLength = png.Length;
            // Unbuffered, so bytes leave as they are written and pacing takes effect on the wire.
            request.AllowWriteStreamBuffering = false;
            request.Timeout = (int)Math.Min(Int32.MaxValue,
                30000L + (long)Math.Ceiling(png.Length * 2000.0d / HubUploadLimiter.BytesPerSecond));
            request.ReadWriteTimeout = 30000;
            request.Headers["Authorization"] = "Bearer " + credential;
            using (token.Register(request.Abort))
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    for (int offset = 0; offset < png.Length; offset += 2048) {
                        // Checked before and after the limiter wait, so a wait spanning a session
                        // or credential change does not send stale bytes.
                        ensureCurrent();
                        int count = Math.Min(2048, png.Length - offset);
                        _uploadLimiter.Wait(count, token, false);
                        ensureCurrent();
                        requestStream.Write(png, offset, count);
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // Covers responses of 300 or more that arrive without an exception.
                    if ((int)response.StatusCode >= 300) throw new WebException("Bild-Upload abgewiesen.");
                }
            }
        }

        /// <summary>
        /// Returns sha256: followed by 64 lowercase hex digits of the image hash.
        /// </summary>
        private static string Revision(byte[] bytes) {
            using (var sha = SHA256.Create()) return "sha256:" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Repeated values raise no event; the handler runs outside the lock.
        /// </summary>
        private void SetStatus(string status) { Action<string> handler; lock (_sync) { if (_status == status) return; _status = status; } handler = StatusChanged; if (handler != null) handler(status); }
        /// <summary>
        /// Status text keeps only a category or the exception type name. Only
        /// CryptographicException shows its own message.
        /// </summary>
        private static string SafeError(Exception ex) { if (ex is WebException) return "Hub nicht erreichbar"; if (ex is WebSocketException) return "Liveverbindung unterbrochen"; if (ex is CryptographicException) return ex.Message; return ex.GetType().Name; }
        /// <summary>
        /// One line for logs: the type name, plus the message with line breaks flattened and cut to
        /// 300 characters. The whole message is replaced when it mentions bearer, credential,
        /// authorization or token. For example, a timeout yields WebException · The operation has
        /// timed out.
        /// </summary>
        private static string SafeDiagnostic(Exception ex)
        {
            if (ex == null) return "Unbekannter Fehler";
            string message = (ex.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            string lower = message.ToLowerInvariant();
            if (lower.Contains("bearer ") || lower.Contains("credential") ||
                lower.Contains("authorization") || lower.Contains("token"))
                message = "vertrauliches Detail ausgeblendet";
            if (message.Length > 300) message = message.Substring(0, 300);
            return ex.GetType().Name + (message.Length == 0 ? "" : " · " + message);
        }
        /// <summary>
        /// Returns a parenthesized close reason with a leading space, cut to 120 characters, or
        /// nothing when it is blank or mentions credential-related words.
        /// </summary>
        private static string SafeCloseReason(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "";
            string message = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (message.Length > 120) message = message.Substring(0, 120);
            string lower = message.ToLowerInvariant();
            if (lower.Contains("credential") || lower.Contains("authorization") || lower.Contains("token"))
                return "";
            return " (" + message + ")";
        }
        /// <summary>
        /// Keeps only letters, digits, underscore and hyphen, so ab/c d becomes abcd. An empty
        /// result is logged as unbekannt.
        /// </summary>
        private static string SafeIdentifier(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "unbekannt";
            var summary = new StringBuilder();
            foreach (char character in value)
                if (Char.IsLetterOrDigit(character) || character == '_' || character == '-')
                    summary.Append(character);
            return summary.Length > 0 ? summary.ToString() : "unbekannt";
        }
        /// <summary>
        /// Eighteen random bytes encode to 24 Base64 characters without padding. The + and /
        /// characters are mapped to - and _, giving trun_ followed by 24 URL-safe characters.
        /// </summary>
        private static string NewRuntimeId()
        {
            var bytes = new byte[18];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return "trun_" + Convert.ToBase64String(bytes)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Stops the worker before disposing the signal, which Stop still sets.
        /// </summary>
        public void Dispose() {
            Stop(); _changed.Dispose();
        }
        /// <summary>
        /// Pairs without any bearer credential by posting the code, display name, kind and
        /// versions, with 15 s timeouts. Error responses are still parsed by ReadPairResponse so
        /// their status and message reach the caller. Transport failures without a response become
        /// a Network failure with a mapped detail.
        /// </summary>
        public static HubPairResult Pair(string baseUrl, string code, string displayName, string sourceKind) {
            EnableTls12();
            var url = new Uri(baseUrl.TrimEnd('/') + "/api/v1/telemetry/source/pair");
            AppLog.Write("SELVILOR-Hub-Pairing gestartet · Endpoint: " + url.GetLeftPart(UriPartial.Path));
            var payload = new Dictionary<string, object> { { "pairingCode", code }, { "displayName", displayName }, { "sourceKind", sourceKind }, { "clientVersion", ClientVersion }, { "protocolVersion", ProtocolVersion } };
            var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            var request = (HttpWebRequest)WebRequest.Create(url); request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            try { using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length); using (var response = (HttpWebResponse)request.GetResponse()) return ReadPairResponse(response, displayName, code); }
            catch (WebException ex) { var response = ex.Response as HttpWebResponse; if (response != null) using (response) return ReadPairResponse(response, displayName, code); var detail = NetworkDetail(ex.Status); AppLog.Write("SELVILOR-Hub-Pairing fehlgeschlagen · Fehlerklasse: Netzwerk · Detail: " + detail); throw new HubPairException(HubPairFailureKind.Network, "WelriNex-Hub nicht erreichbar.", 0, "", detail, ex); }
        }
        /// <summary>
        /// Maps https to wss and every other scheme to ws, replaces the whole path with the source
        /// socket path and drops the query. A base path such as /x/ is therefore not kept.
        /// </summary>
        internal static Uri SourceWebSocketUri(string baseUrl) {
            var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            return new UriBuilder(baseUri) { Scheme = baseUri.Scheme == "https" ? "wss" : "ws", Path = "ws/telemetry/source", Query = "" }.Uri;
        }
        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol set while keeping the protocols already
        /// enabled.
        /// </summary>
        internal static void EnableTls12()
        {
            SecurityProtocolType current = ServicePointManager.SecurityProtocol;
            if ((current & SecurityProtocolType.Tls12) == 0) ServicePointManager.SecurityProtocol = current | SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// Classifies non-2xx statuses: 4xx as Rejected, 5xx as Server, anything else as
        /// InvalidResponse. A 2xx body must hold ok true, non-empty serverId, sourceId,
        /// sourceCredential and wsUrl, and a protocolVersion equal to ProtocolVersion. The server
        /// name in the result is the caller's display name.
        /// </summary>
        private static HubPairResult ReadPairResponse(HttpWebResponse response, string displayName, string pairingCode) {
            int status = (int)response.StatusCode; string raw;
            using (var stream = response.GetResponseStream())
                if (stream == null) raw = "";
                else using (var reader = new StreamReader(stream)) raw = reader.ReadToEnd();
            AppLog.Write("SELVILOR-Hub-Pairing · HTTP-Status: " + status);
            if (status < 200 || status >= 300) {
                var failureKind = status >= 400 && status < 500
                    ? HubPairFailureKind.Rejected
                    : (status >= 500
                        ? HubPairFailureKind.Server : HubPairFailureKind.InvalidResponse);
                // Carries a filtered server message in the exception; the log gets only the
                // category and status.
                string message = SafeServerMessage(raw, pairingCode);
                string category = failureKind == HubPairFailureKind.Server ? "HTTP 5xx" :
                    (failureKind == HubPairFailureKind.Rejected ? "HTTP 4xx" : "unerwarteter HTTP-Status");
                AppLog.Write("SELVILOR-Hub-Pairing fehlgeschlagen · Fehlerklasse: " + category +
                    " · Status: " + status);
                string errorMessage = failureKind == HubPairFailureKind.Server ?
                    "WelriNex-Hub hat einen Serverfehler gemeldet." :
                    (failureKind == HubPairFailureKind.Rejected ?
                        "Pairing-Code wurde vom WelriNex-Hub abgewiesen." :
                        "Der WelriNex-Hub hat eine ungültige Pairing-Antwort geliefert.");
                throw new HubPairException(failureKind, errorMessage, status, message, "", null);
            }
            Dictionary<string, object> data;
            try { data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw); }
            catch (Exception ex) {
                AppLog.Write("SELVILOR-Hub-Pairing fehlgeschlagen · Fehlerklasse: ungültige 2xx-Antwort · Status: " + status);
                throw new HubPairException(HubPairFailureKind.InvalidResponse,
                    "Der WelriNex-Hub hat eine ungültige Pairing-Antwort geliefert.",
                    status, "", "JSON konnte nicht gelesen werden.", ex);
            }
            string serverId = RequiredString(data, "serverId");
            string sourceId = RequiredString(data, "sourceId");
            string credential = RequiredString(data, "sourceCredential");
            string wsUrl = RequiredString(data, "wsUrl");
            int protocol = 0;
            object protocolValue;
            // protocolValue is reused: first for ok, then for protocolVersion.
            bool valid = data != null &&
                data.TryGetValue("ok", out protocolValue) &&
                protocolValue is bool &&
                (bool)protocolValue &&
                serverId.Length > 0 &&
                sourceId.Length > 0 &&
                credential.Length > 0 &&
                wsUrl.Length > 0 &&
                data.TryGetValue("protocolVersion", out protocolValue) &&
                TryProtocol(protocolValue, out protocol) &&
                protocol == ProtocolVersion;
            if (!valid) {
                AppLog.Write("SELVILOR-Hub-Pairing fehlgeschlagen · Fehlerklasse: unvollständige 2xx-Antwort · Status: " + status);
                throw new HubPairException(HubPairFailureKind.InvalidResponse,
                    "Der WelriNex-Hub hat eine ungültige Pairing-Antwort geliefert.",
                    status, "", "Pflichtfelder fehlen oder die Protokollversion ist nicht kompatibel.", null);
            }
            // Logs the ids only; the credential is not written.
            AppLog.Write("SELVILOR-Hub-Pairing erfolgreich · serverId: " + serverId + " · sourceId: " + sourceId);
            return new HubPairResult { ServerId = serverId,
                SourceId = sourceId, SourceCredential = credential,
                ServerName = displayName, WsUrl = wsUrl,
                ProtocolVersion = protocol };
        }

        /// <summary>
        /// Returns the trimmed value, or empty text when the key is missing or not a string.
        /// </summary>
        private static string RequiredString(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value is string ?
                ((string)value).Trim() : "";
        }

        /// <summary>
        /// Accepts int, or long within int range. For example, 3000000000 fails, as does any other
        /// numeric type.
        /// </summary>
        private static bool TryProtocol(object value, out int protocol)
        {
            protocol = 0;
            if (value is int) { protocol = (int)value; return true; }
            if (value is long)
            {
                long raw = (long)value;
                if (raw < Int32.MinValue || raw > Int32.MaxValue) return false;
                protocol = (int)raw;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the error field, or message only when error is absent. A non-string value yields
        /// empty text. The text is trimmed, cut to 240 characters and stripped of control
        /// characters, and is blanked entirely when it contains the pairing code or
        /// credential-related words. Any parse failure also yields empty text.
        /// </summary>
        private static string SafeServerMessage(string json, string pairingCode)
        {
            try
            {
                Dictionary<string, object> data =
                    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object value;
                if (data == null ||
                    (!data.TryGetValue("error", out value) &&
                     !data.TryGetValue("message", out value)) || !(value is string))
                    return "";
                string message = ((string)value).Trim();
                if (message.Length == 0) return "";
                if (message.Length > 240) message = message.Substring(0, 240);
                var cleaned = new StringBuilder(message.Length);
                foreach (char character in message)
                    if (!Char.IsControl(character)) cleaned.Append(character);
                message = cleaned.ToString();
                string lower = message.ToLowerInvariant();
                return (!String.IsNullOrEmpty(pairingCode) &&
                        message.IndexOf(pairingCode, StringComparison.OrdinalIgnoreCase) >= 0) ||
                       lower.Contains("credential") || lower.Contains("authorization") ||
                       lower.Contains("password") || lower.Contains("token")
                    ? "" : message;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Maps common transport failures to short German texts; other statuses show the enum name.
        /// </summary>
        private static string NetworkDetail(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return "DNS-Auflösung fehlgeschlagen.";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "TLS-Verbindung fehlgeschlagen.";
                case WebExceptionStatus.Timeout:
                    return "Zeitüberschreitung.";
                case WebExceptionStatus.ConnectFailure:
                    return "Verbindungsaufbau fehlgeschlagen.";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    return "Datenübertragung fehlgeschlagen.";
                default:
                    return "Netzwerkfehler (" + status + ").";
            }
        }

        /// <summary>
        /// Copy of sendable state built by Capture, so sending needs no lock.
        /// </summary>
        private sealed class SnapshotData {
            public string SessionId, MapId, MapName, State, Features, OverviewRevision, LayerCatalog;
            public byte[] Overview;
            public long ChangeSequence;
            public int PlayerCount;
        }
        /// <summary>
        /// One queued layer image, with the session and protected credential it must still match
        /// when sent.
        /// </summary>
        private sealed class LayerUpload {
            public string SessionId;
            public string LayerId;
            public long Revision;
            public RectangleF Bounds;
            public byte[] PNG;
            public string CredentialProtected;
        }

        /// <summary>
        /// Created by each Start and bound to its token. Pending holds at most one image per layer,
        /// Running tells whether a worker loop is alive, and Active is the upload in flight.
        /// </summary>
        private sealed class LayerUploadQueue {
            public readonly Dictionary<string, LayerUpload> Pending =
                new Dictionary<string, LayerUpload>(StringComparer.Ordinal);
            public bool Running;
            public Task Worker;
            public LayerUpload Active;
            public CancellationToken Token;
        }
        /// <summary>
        /// Thrown when the session or credential moved on. Run reconnects immediately, and the
        /// layer worker skips logging.
        /// </summary>
        private sealed class HubSessionChangedException : Exception
        {
            public HubSessionChangedException() { }
        }
        /// <summary>
        /// Thrown on a hub close described as remote disconnect. Run then stops without retrying.
        /// </summary>
        private sealed class HubRemoteDisconnectException : Exception
        {
            public HubRemoteDisconnectException() { }
        }
    }
}
