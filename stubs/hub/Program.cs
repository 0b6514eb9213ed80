// Stand-in for the WelriNex Hub, the web service that SELVILOR External Map pairs with and streams its
// live view to. The real hub cannot be had here; this small replacement speaks the protocol as
// HubSourceClient uses it (pairing, Bearer credential, live link, session/runtime end, unpair,
// WebSocket /ws/telemetry/source, overview and layer PNG uploads) and listens on 127.0.0.1 only.
// Start:  dotnet run --project stubs/hub [-- --port 8790 --code ABCD2345]
// Then start the program with WELRINEX_HUB_URL=http://127.0.0.1:8790 and pair with the printed code.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Keeps every paired source in memory, keyed by the Bearer credential that pairing with the
// matching code hands out, and locks each Source object around any read or write of its fields.
// The source's WebSocket messages fill in that state: source.hello marks it live and resets
// per-session data when the session id changes, snapshots and updates store state, and
// presentation.set bumps the presentation revision. A live-link token is granted only while a
// hello has marked the source live. The viewer routes under /telemetrie/live/{token} read that
// state back as JSON and PNGs, and a viewer POST merges its change into the presentation and
// pushes it down the open socket. Sends to one source are serialized through its SendLock, and
// closing or replacing the socket clears Live, so a restart loses all pairings.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
int port = int.Parse(builder.Configuration["port"] ?? "8790");
string pairingCode = (builder.Configuration["code"] ?? Hub.NewCode()).Trim().ToUpperInvariant();
string serverId = "tsrv_" + Hub.Token(9);
string baseUrl = "http://127.0.0.1:" + port;
var sources = new ConcurrentDictionary<string, Source>(StringComparer.Ordinal);

Source Authorized(HttpContext context)
{
    string header = context.Request.Headers.Authorization;
    return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) &&
        sources.TryGetValue(header.Substring(7).Trim(), out Source source) ? source : null;
}
Source ByLiveToken(string token) => sources.Values.FirstOrDefault(s => s.LiveToken != null && s.LiveToken == token);
IResult LiveLink(Source s)
{
    var body = new JsonObject { ["ok"] = true, ["active"] = s.LiveToken != null, ["serverId"] = serverId };
    if (s.LiveToken != null) body["url"] = baseUrl + "/telemetrie/live/" + s.LiveToken;
    return Hub.Json(body);
}

app.UseWebSockets();
app.Use(async (context, next) =>
{
    await next();
    if (!context.WebSockets.IsWebSocketRequest || context.Response.StatusCode != 101)
        Hub.Log($"HTTP {context.Request.Method} {context.Request.Path}{context.Request.QueryString} · {context.Items["size"] ?? context.Request.ContentLength ?? 0} B → {context.Response.StatusCode}");
});

app.MapPost("/api/v1/telemetry/source/pair", async context =>
{
    JsonNode body = await Hub.ReadJson(context);
    string code = Hub.Str(body, "pairingCode"), name = Hub.Str(body, "displayName"), kind = Hub.Str(body, "sourceKind");
    if (code == null || String.IsNullOrWhiteSpace(name))
    { await Hub.Json(new JsonObject { ["error"] = "Anfrage unvollständig." }, 400).ExecuteAsync(context); return; }
    if (!String.Equals(code.Trim().ToUpperInvariant(), pairingCode, StringComparison.Ordinal))
    {
        Hub.Log("pairing refused: wrong code");
        await Hub.Json(new JsonObject { ["error"] = "Pairing-Code ungültig." }, 403).ExecuteAsync(context);
        return;
    }
    var source = new Source { Id = "tsrc_" + Hub.Token(9), Name = name.Trim(), Kind = kind == "dedi" ? "dedi" : "app", Credential = Hub.Token(32) };
    sources[source.Credential] = source;
    Hub.Log($"paired source {source.Id} \"{source.Name}\" ({source.Kind}, client {Hub.Str(body, "clientVersion")})");
    await Hub.Json(new JsonObject
    {
        ["ok"] = true, ["serverId"] = serverId, ["sourceId"] = source.Id, ["sourceCredential"] = source.Credential,
        ["wsUrl"] = baseUrl.Replace("http", "ws") + "/ws/telemetry/source", ["protocolVersion"] = 1
    }, 201).ExecuteAsync(context);
});

app.MapMethods("/api/v1/telemetry/source/live-link", new[] { "GET", "POST", "DELETE" }, (HttpContext context) =>
{
    Source s = Authorized(context);
    if (s == null) return Hub.Unauthorized();
    lock (s)
    {
        if (context.Request.Method == "POST")
        {
            if (!s.Live) return Hub.Json(new JsonObject { ["error"] = "Quelle ist nicht online." }, 409);
            if (s.LiveToken == null) { s.LiveToken = Hub.Token(18); Hub.Log($"live link for {s.Id}: {baseUrl}/telemetrie/live/{s.LiveToken}"); }
        }
        if (context.Request.Method == "DELETE") s.LiveToken = null;
        return LiveLink(s);
    }
});

app.MapPost("/api/v1/telemetry/source/session/end", async context =>
{
    Source s = Authorized(context);
    if (s == null) { await Hub.Unauthorized().ExecuteAsync(context); return; }
    string session = Hub.Str(await Hub.ReadJson(context), "sessionId");
    lock (s) if (session != null && session == s.SessionId) s.SessionEnded = true;
    Hub.Log($"session end {session} of {s.Id}");
    context.Response.StatusCode = 204;
});

app.MapPost("/api/v1/telemetry/source/runtime/end", async context =>
{
    Source s = Authorized(context);
    if (s == null) { await Hub.Unauthorized().ExecuteAsync(context); return; }
    Hub.Log($"runtime end {Hub.Str(await Hub.ReadJson(context), "runtimeId")} of {s.Id}");
    context.Response.StatusCode = 204;
});

app.MapDelete("/api/v1/telemetry/source", (HttpContext context) =>
{
    Source s = Authorized(context);
    if (s == null) return Hub.Unauthorized();
    sources.TryRemove(s.Credential, out _);
    lock (s) { s.LiveToken = null; s.Socket?.Abort(); }
    Hub.Log($"unpaired source {s.Id}");
    return Results.NoContent();
});

app.MapPut("/api/v1/telemetry/source/overview/{revision}", async (HttpContext context, string revision) =>
{
    Source s = Authorized(context);
    if (s == null) return Hub.Unauthorized();
    byte[] png = await Hub.ReadBody(context);
    if (revision != "sha256:" + Convert.ToHexStringLower(SHA256.HashData(png)))
        return Hub.Json(new JsonObject { ["error"] = "Revision passt nicht zum Bild." }, 400);
    lock (s) s.Overviews[revision] = png;
    return Results.NoContent();
});

app.MapPut("/api/v1/telemetry/source/layers/{layerId}", async (HttpContext context, string layerId) =>
{
    Source s = Authorized(context);
    if (s == null) return Hub.Unauthorized();
    byte[] png = await Hub.ReadBody(context);
    var query = context.Request.Query;
    lock (s) s.Layers[layerId] = new Layer(query["sessionId"], query["revision"], query["bounds"], png);
    return Results.NoContent();
});

app.Map("/ws/telemetry/source", async context =>
{
    Source s = Authorized(context);
    if (s == null) { await Hub.Unauthorized().ExecuteAsync(context); return; }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    bool wanted = context.WebSockets.WebSocketRequestedProtocols.Contains("wf-telemetry-v1");
    WebSocket socket = await context.WebSockets.AcceptWebSocketAsync(wanted ? "wf-telemetry-v1" : null);
    lock (s) { s.Socket?.Abort(); s.Socket = socket; s.Live = false; }
    Hub.Log($"WS open · source {s.Id}");
    var buffer = new byte[16384];
    var message = new MemoryStream();
    int frames = 0;
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            frames++;
            if (!result.EndOfMessage) continue;
            byte[] data = message.ToArray();
            message.SetLength(0);
            int count = frames;
            frames = 0;
            if (result.MessageType == WebSocketMessageType.Text) await Handle(s, socket, data, count);
        }
    }
    catch (WebSocketException) { }
    catch (OperationCanceledException) { }
    finally
    {
        lock (s) if (s.Socket == socket) { s.Socket = null; s.Live = false; }
        Hub.Log($"WS closed · source {s.Id}");
    }
});

async Task Handle(Source s, WebSocket socket, byte[] data, int frames)
{
    JsonNode message;
    try { message = JsonNode.Parse(data); } catch (Exception) { Hub.Log($"WS ← invalid JSON · {data.Length} B"); return; }
    string type = Hub.Str(message, "type");
    Hub.Log($"WS ← {type} · {data.Length} B in {frames} frame(s)");
    JsonObject reply = null;
    lock (s)
    {
        string session = Hub.Str(message, "sessionId");
        if (type == "source.idle")
        {
            s.RuntimeId = Hub.Str(message, "runtimeId");
            reply = new JsonObject { ["type"] = "hub.ready" };
        }
        else if (type == "source.hello")
        {
            if (session != s.SessionId) { s.State = s.Features = s.Presentation = null; s.Catalog = "[]"; s.Layers.Clear(); }
            s.SessionId = session;
            s.SessionEnded = false;
            s.Map = message["map"]?.DeepClone();
            s.RuntimeId = Hub.Str(message["client"], "runtimeId");
            s.OverviewRevision = Hub.Str(message["map"], "overviewRevision");
            s.Live = true;
            reply = new JsonObject { ["type"] = "hub.ready", ["overviewNeeded"] = s.OverviewRevision == null || !s.Overviews.ContainsKey(s.OverviewRevision) };
        }
        else if ((type == "state.snapshot" || type == "state.update") && session == s.SessionId)
        {
            s.Seq = (long?)message["seq"] ?? s.Seq;
            s.State = message["state"]?.ToJsonString() ?? s.State;
            s.Catalog = message["layerCatalog"]?.ToJsonString() ?? s.Catalog;
            s.Features = message["features"]?.ToJsonString() ?? s.Features;
        }
        else if (type == "presentation.set" && session == s.SessionId && message["presentation"] is JsonObject presentation)
        {
            presentation["revision"] = ++s.PresentationRevision;
            s.Presentation = presentation.ToJsonString();
            reply = new JsonObject { ["type"] = "hub.presentation", ["sessionId"] = session, ["presentation"] = presentation.DeepClone(), ["origin"] = "source" };
        }
    }
    if (reply != null) await Hub.Send(s, socket, reply);
}

app.MapGet("/telemetrie/live/{token}", (string token) =>
{
    Source s = ByLiveToken(token);
    if (s == null) return Results.NotFound();
    string prefix = "/telemetrie/live/" + token;
    JsonObject view;
    lock (s)
    {
        var layers = new JsonArray();
        foreach (var (id, layer) in s.Layers)
            if (layer.SessionId == s.SessionId)
                layers.Add(new JsonObject { ["id"] = id, ["revision"] = layer.Revision, ["bounds"] = layer.Bounds, ["image"] = prefix + "/layers/" + id + ".png" });
        view = new JsonObject
        {
            ["name"] = s.Name, ["online"] = s.Live, ["sessionId"] = s.SessionId, ["sessionEnded"] = s.SessionEnded, ["seq"] = s.Seq,
            ["map"] = s.Map?.DeepClone(),
            ["overview"] = s.OverviewRevision != null && s.Overviews.ContainsKey(s.OverviewRevision) ? prefix + "/overview.png" : null,
            ["layers"] = layers, ["presentation"] = Hub.Parse(s.Presentation), ["state"] = Hub.Parse(s.State),
            ["layerCatalog"] = Hub.Parse(s.Catalog), ["features"] = Hub.Unpack(s.Features)
        };
    }
    return Hub.Json(view);
});

app.MapGet("/telemetrie/live/{token}/overview.png", (string token) =>
{
    Source s = ByLiveToken(token);
    if (s == null) return Results.NotFound();
    lock (s)
        return s.OverviewRevision != null && s.Overviews.TryGetValue(s.OverviewRevision, out byte[] png) ? Results.Bytes(png, "image/png") : Results.NotFound();
});

app.MapGet("/telemetrie/live/{token}/layers/{file}", (string token, string file) =>
{
    Source s = ByLiveToken(token);
    if (s == null) return Results.NotFound();
    lock (s)
        return s.Layers.TryGetValue(Path.GetFileNameWithoutExtension(file), out Layer layer) ? Results.Bytes(layer.Png, "image/png") : Results.NotFound();
});

app.MapPost("/telemetrie/live/{token}", async (HttpContext context, string token) =>
{
    Source s = ByLiveToken(token);
    if (s == null) return Results.NotFound();
    if (await Hub.ReadJson(context) is not JsonObject change) return Hub.Json(new JsonObject { ["error"] = "JSON-Objekt erwartet." }, 400);
    WebSocket socket;
    JsonObject message;
    lock (s)
    {
        if (!s.Live || s.Socket == null) return Hub.Json(new JsonObject { ["error"] = "Quelle ist nicht online." }, 409);
        var presentation = Hub.Parse(s.Presentation) as JsonObject ?? new JsonObject();
        foreach (var (key, value) in change) presentation[key] = value?.DeepClone();
        presentation["revision"] = ++s.PresentationRevision;
        if (!change.ContainsKey("changeId")) presentation["changeId"] = "hub-viewer-" + s.PresentationRevision;
        s.Presentation = presentation.ToJsonString();
        socket = s.Socket;
        message = new JsonObject { ["type"] = "hub.presentation", ["sessionId"] = s.SessionId, ["presentation"] = presentation };
    }
    await Hub.Send(s, socket, message);
    return Results.NoContent();
});

Console.WriteLine($"WelriNex Hub stand-in listening on {baseUrl} (loopback only)");
Console.WriteLine($"Pairing code: {pairingCode}");
Console.WriteLine($"Point the program at it: WELRINEX_HUB_URL={baseUrl}");
app.Run(baseUrl);

sealed class Source
{
    public string Id, Name, Kind, Credential, LiveToken, RuntimeId, SessionId, OverviewRevision, State, Features, Presentation, Catalog = "[]";
    public JsonNode Map;
    public long Seq, PresentationRevision;
    public bool Live, SessionEnded;
    public WebSocket Socket;
    public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    public readonly Dictionary<string, byte[]> Overviews = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, Layer> Layers = new Dictionary<string, Layer>();
}

sealed record Layer(string SessionId, string Revision, string Bounds, byte[] Png);

static class Hub
{
    public static void Log(string text) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + text);
    public static string Token(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
    static readonly System.Text.Json.JsonSerializerOptions Readable = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static IResult Json(JsonNode body, int status = 200) => Results.Content(body.ToJsonString(Readable), "application/json", Encoding.UTF8, status);
    public static IResult Unauthorized() => Json(new JsonObject { ["error"] = "Nicht autorisiert." }, 401);
    public static string Str(JsonNode node, string key) => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    public static JsonNode Parse(string json) => json == null ? null : JsonNode.Parse(json);

    public static async Task<byte[]> ReadBody(HttpContext context)
    {
        var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        context.Items["size"] = body.Length;
        return body.ToArray();
    }

    public static async Task<JsonNode> ReadJson(HttpContext context)
    {
        try { return JsonNode.Parse(await ReadBody(context)); } catch (Exception) { return null; }
    }

    public static async Task Send(Source source, WebSocket socket, JsonObject message)
    {
        byte[] data = Encoding.UTF8.GetBytes(message.ToJsonString());
        await source.SendLock.WaitAsync();
        try { await socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None); Log($"WS → {Str(message, "type")} · {data.Length} B"); }
        catch (Exception exception) when (exception is WebSocketException || exception is ObjectDisposedException) { Log("WS send failed: " + exception.Message); }
        finally { source.SendLock.Release(); }
    }

    // features travel packed (HubPresentation.PackFeatures): base64 → gzip → JSON.
    public static JsonNode Unpack(string raw)
    {
        JsonNode node = Parse(raw);
        if (node is not JsonValue value || !value.TryGetValue(out string text)) return node;
        using var output = new MemoryStream();
        using (var input = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress)) input.CopyTo(output);
        return JsonNode.Parse(output.ToArray());
    }
}
