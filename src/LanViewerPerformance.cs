/*
 * Drives the LAN viewer server on loopback with synthetic state: 16 players, 200 vehicles, 201
 * fields, 100 POIs and 300 bales. After timing PNG encoding, it opens 8 event-stream clients, then
 * publishes 80 changed states 25 ms apart while a background thread cycles through every route.
 * The report lists per-route timings and sizes, publish cost, and the latency from each publish
 * timestamp to the client reading that sequence. Failures are recorded when a request goes
 * unanswered or gets an unexpected status, when a client misses the last state or the session end,
 * or when the port is still taken after Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelreTo
{
    // --lan-performance REPORT: LAN-Server auf Loopback, Veröffentlichungen an mehrere SSE-Clients bei gleichzeitigen
    // Abrufen der statischen und API-Routen. Exitcode 0, wenn jede Anfrage beantwortet wurde.
    internal static class LanViewerPerformance
    {
        /// <summary>
        /// Number of event connections opened. ClientCount must reach it within 20 s.
        /// </summary>
        private const int SseClients = 8;
        /// <summary>
        /// Publications after the initial one, so clients can see at most Publications + 1 states.
        /// </summary>
        private const int Publications = 80;
        /// <summary>
        /// 80 rounds at 25 ms give a little over two seconds of load, plus the cost of each
        /// publish.
        /// </summary>
        private const int PublishIntervalMilliseconds = 25;
        /// <summary>
        /// Requested before and after its image is set, so the expected status moves from 202 to
        /// 200.
        /// </summary>
        private const string LayerId = "PF_PH";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Received holds pairs of sequence and Stopwatch timestamp at read time, guarded by
        /// locking the list itself. The reader thread sets SessionEnded and the main thread polls
        /// it.
        /// </summary>
        private sealed class EventClient
        {
            public TcpClient Connection;
            public Thread Reader;
            public readonly List<KeyValuePair<long, long>> Received = new List<KeyValuePair<long, long>>();
            public volatile bool SessionEnded;
        }

        /// <summary>
        /// Exceptions from Measure become failures and still produce a report, with requests left
        /// at 0. The result is 2 if the report cannot be written, 1 if any failure was recorded,
        /// otherwise 0.
        /// </summary>
        public static int Run(string reportPath)
        {
            List<string> lines = new List<string>();
            lines.Add("SELVILOR External Map – LAN-Performance");
            lines.Add("Zeit: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Invariant));
            lines.Add("");
            List<string> failures = new List<string>();
            int requests = 0;
            try
            {
                requests = Measure(lines, failures);
            }
            catch (Exception ex)
            {
                failures.Add("Abbruch: " + ex.GetType().Name + ": " + ex.Message);
            }
            lines.Add("");
            foreach (string failure in failures) lines.Add("[FEHLER] " + failure);
            lines.Add(string.Format(Invariant, "Ergebnis: {0} Anfragen, {1} Fehler", requests, failures.Count));
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
                // The directory is created only when the path has one, since a root path yields
                // none.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllLines(reportPath, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("LAN-Performancebericht nicht geschrieben: " + ex.Message);
                return 2;
            }
            return failures.Count == 0 ? 0 : 1;
        }

        private static int Measure(List<string> lines, List<string> failures)
        {
            // A random 32-hex-digit token, appended to every request and to the event stream.
            string token = Guid.NewGuid().ToString("N");
            TelemetrySnapshot snapshot = Snapshot();
            FieldSnapshot fields = Fields(snapshot);
            PoiSnapshot pois = Pois(snapshot);
            BaleSnapshot bales = Bales(snapshot);
            byte[] mapPng, layerPng;
            Stopwatch watch = Stopwatch.StartNew();
            // Both images are encoded once. Only their timing and size go into the report.
            using (Bitmap map = Pattern(2048)) mapPng = LanViewerServer.EncodePng(map);
            double mapEncode = watch.Elapsed.TotalMilliseconds;
            watch.Restart();
            using (Bitmap layer = Pattern(1024)) layerPng = LanViewerServer.EncodePng(layer);
            double layerEncode = watch.Elapsed.TotalMilliseconds;
            lines.Add(string.Format(Invariant, "EncodePng Karte 2048²: {0:0.0} ms, {1} Bytes; Ebene 1024²: {2:0.0} ms, {3} Bytes", mapEncode, mapPng.Length, layerEncode, layerPng.Length));
            lines.Add(string.Format(Invariant, "Daten: {0} Spieler, {1} Fahrzeuge, {2} Felder ({3} Punkte), {4} POIs, {5} Ballen",
                snapshot.PlayerCount, snapshot.Vehicles.Count, fields.Fields.Count, fields.Fields.Sum(f => f.Points.Length), pois.Points.Count, bales.Bales.Count));

            Dictionary<string, List<double>> timings = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.Ordinal);
            int requests = 0;
            using (LanViewerServer server = new LanViewerServer(AppDomain.CurrentDomain.BaseDirectory, token))
            {
                int port = server.StartLoopbackForTest();
                lines.Add("Server: 127.0.0.1:" + port.ToString(Invariant) + " (Loopback)");
                server.SetMapImage(mapPng);
                server.Publish(snapshot, fields, pois, bales);
                server.SetLayerCatalog(Catalog(snapshot));
                // Sequence mapped to publish timestamp, the base for the latency figures.
                Dictionary<long, long> published = new Dictionary<long, long>();
                published[snapshot.Sequence] = Stopwatch.GetTimestamp();

                // Adds the token with ? or &. For example, /api/hover?u=0.5&v=0.5 gets &token=…,
                // and / gets ?token=…. The route key drops the query. Socket and IO errors count
                // as unanswered and return 0, and anything else propagates. Counters are locked
                // because both the main thread and the requester call this.
                Func<string, int[], int> request = delegate(string path, int[] expected)
                {
                    string route = path.Split('?')[0];
                    long bytes;
                    Stopwatch requestWatch = Stopwatch.StartNew();
                    int status;
                    try { status = Get(port, path + (path.Contains("?") ? "&" : "?") + "token=" + token, out bytes); }
                    catch (Exception ex)
                    {
                        if (!(ex is IOException || ex is SocketException)) throw;
                        lock (failures) failures.Add(route + " unbeantwortet: " + ex.Message);
                        return 0;
                    }
                    lock (timings)
                    {
                        requests++;
                        if (!timings.ContainsKey(route)) timings[route] = new List<double>();
                        timings[route].Add(requestWatch.Elapsed.TotalMilliseconds);
                        // Only the last body size per route is kept.
                        sizes[route] = bytes;
                    }
                    // An unexpected status is a failure, but the request still counts as answered.
                    if (Array.IndexOf(expected, status) < 0)
                        lock (failures) failures.Add(route + " antwortet mit HTTP " + status.ToString(Invariant));
                    return status;
                };
                // No layer image is set yet, so only 202 is accepted.
                request("/layer.png?id=" + LayerId, new[] { 202 });

                List<EventClient> clients = new List<EventClient>();
                try
                {
                    for (int i = 0; i < SseClients; i++) clients.Add(OpenEvents(port, token));
                    Stopwatch connect = Stopwatch.StartNew();
                    while (server.ClientCount < SseClients && connect.ElapsedMilliseconds < 20000) Thread.Sleep(20);
                    lines.Add(string.Format(Invariant, "SSE-Clients verbunden: {0}/{1} nach {2} ms", server.ClientCount, SseClients, connect.ElapsedMilliseconds));
                    if (server.ClientCount < SseClients) failures.Add("Nicht alle SSE-Clients wurden angenommen");

                    string[] routes = { "/", "/viewer.js", "/viewer.css", "/favicon.svg", "/vehicle-schemas.png", "/api/auth", "/api/state",
                        "/api/features", "/api/layers", "/map.png", "/atlas.png", "/layer.png?id=" + LayerId, "/api/hover?u=0.5&v=0.5" };
                    bool publishing = true;
                    Thread requester = new Thread(delegate()
                    {
                        // Keeps going after publishing stops until i is a multiple of
                        // routes.Length, so every one of the 13 routes gets the same number of
                        // requests. The layer route accepts 200 or 202 because its image arrives
                        // halfway through.
                        for (int i = 0; Volatile.Read(ref publishing) || i % routes.Length != 0; i++)
                            request(routes[i % routes.Length], routes[i % routes.Length].StartsWith("/layer.png", StringComparison.Ordinal) ? new[] { 200, 202 } : new[] { 200 });
                    }) { IsBackground = true };
                    requester.Start();
                    List<double> publishCost = new List<double>();
                    Random random = new Random(7);
                    for (int round = 1; round <= Publications; round++)
                    {
                        snapshot.Sequence++;
                        foreach (MarkerData marker in snapshot.Vehicles.Concat(snapshot.OtherPlayers))
                        {
                            // Positions move by at most ±0.001 and stay within 0..1, and rotation
                            // is random in about ±π, so every publish carries new marker state.
                            marker.MapU = Math.Min(1, Math.Max(0, marker.MapU + (random.NextDouble() - .5) * .002));
                            marker.MapV = Math.Min(1, Math.Max(0, marker.MapV + (random.NextDouble() - .5) * .002));
                            marker.MapRotation = random.NextDouble() * 6.28 - 3.14;
                        }
                        // The timestamp is taken before Publish, so the latency includes the
                        // publish itself.
                        published[snapshot.Sequence] = Stopwatch.GetTimestamp();
                        watch.Restart();
                        server.Publish(snapshot, fields, pois, bales);
                        publishCost.Add(watch.Elapsed.TotalMilliseconds);
                        // Round 40 sets the layer image while requests are running.
                        if (round == Publications / 2)
                            server.SetLayerImage(snapshot.SessionId, LayerId, 1, new RectangleF(0, 0, 1, 1), layerPng);
                        Thread.Sleep(PublishIntervalMilliseconds);
                    }
                    // Pairs with the Volatile.Read in the requester's loop condition.
                    Volatile.Write(ref publishing, false);
                    if (!requester.Join(60000)) failures.Add("Routenabrufe nicht beendet");
                    // With the image set and the requester done, the layer must now answer 200.
                    request("/layer.png?id=" + LayerId, new[] { 200 });
                    lines.Add("Publish (Serialisierung, Stale, Präsentation): " + Statistics(publishCost));

                    // Waits up to 5 s for each client's last received sequence to equal the final
                    // one.
                    long last = snapshot.Sequence;
                    Stopwatch settle = Stopwatch.StartNew();
                    while (settle.ElapsedMilliseconds < 5000 && clients.Any(c => LastSequence(c) != last)) Thread.Sleep(20);
                    List<double> latencies = new List<double>();
                    foreach (EventClient client in clients)
                        lock (client.Received)
                            foreach (KeyValuePair<long, long> item in client.Received)
                            {
                                long sent;
                                // Received sequences with no recorded publish time are left out of
                                // the latencies.
                                if (!published.TryGetValue(item.Key, out sent)) continue;
                                // Stopwatch ticks are converted to milliseconds.
                                latencies.Add((item.Value - sent) * 1000d / Stopwatch.Frequency);
                            }
                    int[] counts = clients.Select(c => { lock (c.Received) return c.Received.Count; }).ToArray();
                    lines.Add(string.Format(Invariant, "SSE: {0} Clients, je {1}..{2} Ereignisse bei {3} Veröffentlichungen (Zusammenfassung auf den neuesten Stand ist gewollt)",
                        clients.Count, counts.Min(), counts.Max(), Publications + 1));
                    lines.Add("SSE-Latenz Publish→data: " + Statistics(latencies));
                    int behind = clients.Count(c => LastSequence(c) != last);
                    if (behind > 0) failures.Add(behind.ToString(Invariant) + " SSE-Clients haben den letzten Stand nicht erhalten");

                    // Clearing the session must send each client an event containing
                    // "active":false.
                    server.ClearSession();
                    settle.Restart();
                    while (settle.ElapsedMilliseconds < 5000 && clients.Any(c => !c.SessionEnded)) Thread.Sleep(20);
                    if (clients.Any(c => !c.SessionEnded)) failures.Add("Sitzungsende erreicht nicht alle SSE-Clients");
                }
                finally
                {
                    // Closing the sockets makes ReadLine throw in the readers, which ends them.
                    // Each join waits at most 2 s.
                    foreach (EventClient client in clients) client.Connection.Close();
                    foreach (EventClient client in clients) client.Reader.Join(2000);
                }
                lock (timings)
                    foreach (KeyValuePair<string, List<double>> route in timings.OrderBy(r => r.Key, StringComparer.Ordinal))
                        lines.Add(string.Format(Invariant, "Route {0}: {1} Anfragen, {2}; {3} Bytes", route.Key, route.Value.Count, Statistics(route.Value), sizes[route.Key]));
                // After Stop, binding a new listener to the same port must succeed. A
                // SocketException means the port is still held.
                server.Stop();
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                }
                catch (SocketException) { failures.Add("Port nach Stop() weiterhin belegt"); }
            }
            // Working set in whole MiB. For example, 157286400 bytes gives 150.
            try { lines.Add("Arbeitsspeicher: " + (Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)).ToString(Invariant) + " MiB"); }
            catch (Exception) { }
            return requests;
        }

        /// <summary>
        /// Returns -1 when nothing has arrived yet, which never equals the final sequence.
        /// </summary>
        private static long LastSequence(EventClient client)
        {
            lock (client.Received) return client.Received.Count == 0 ? -1 : client.Received[client.Received.Count - 1].Key;
        }

        /// <summary>
        /// Nearest-rank percentiles on a sorted copy, with index (int)(p × count) capped at the
        /// last element. For example, with 20 values p50 reads index 10 and p95 index 19, the
        /// maximum.
        /// </summary>
        private static string Statistics(List<double> values)
        {
            if (values.Count == 0) return "keine Messwerte";
            List<double> sorted = values.OrderBy(v => v).ToList();
            Func<double, double> at = p => sorted[Math.Min(sorted.Count - 1, (int)(p * sorted.Count))];
            return string.Format(Invariant, "p50 {0:0.0} ms, p95 {1:0.0} ms, max {2:0.0} ms", at(.5), at(.95), sorted[sorted.Count - 1]);
        }

        // Einfache HTTP/1.1-Anfrage über einen eigenen Socket (kein Verbindungslimit wie bei WebRequest).
        private static int Get(int port, string path, out long bodyBytes)
        {
            // Connection: close makes the server end the stream, so CopyTo reads the whole
            // response. Either direction gives up after 30 s.
            using (TcpClient client = new TcpClient())
            {
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                byte[] response;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    response = buffer.ToArray();
                }
                // Nur den Kopf dekodieren: den Rumpf (bis zu mehrere MB) als Text zu kopieren, verfälschte die gemessene Antwortzeit.
                int headerEnd = -1;
                // headerEnd is the index of the first \r of the first CRLFCRLF.
                for (int i = 0; i + 3 < response.Length && headerEnd < 0; i++)
                    if (response[i] == '\r' && response[i + 1] == '\n' && response[i + 2] == '\r' && response[i + 3] == '\n') headerEnd = i;
                Match status = Regex.Match(Encoding.ASCII.GetString(response, 0, Math.Max(0, headerEnd)), @"^HTTP/1\.1 (\d{3}) ");
                // A missing status line or header end throws IOException, which the request
                // delegate records as unanswered.
                if (!status.Success || headerEnd < 0) throw new IOException("Keine HTTP-Antwort auf " + path.Split('?')[0]);
                // Everything after the four-byte separator counts as body.
                bodyBytes = response.Length - headerEnd - 4;
                return int.Parse(status.Groups[1].Value, Invariant);
            }
        }

        /// <summary>
        /// Unlike Get, this request leaves the connection open. A reader thread takes each data:
        /// line, timestamps it when read, and marks the session as ended on "active":false.
        /// Otherwise it records the first "sequence" number found. With no data for 30 s, the
        /// receive timeout ends the reader through an IOException.
        /// </summary>
        private static EventClient OpenEvents(int port, string token)
        {
            EventClient result = new EventClient { Connection = new TcpClient() };
            result.Connection.ReceiveTimeout = 30000;
            result.Connection.Connect(IPAddress.Loopback, port);
            NetworkStream stream = result.Connection.GetStream();
            byte[] request = Encoding.ASCII.GetBytes("GET /events?token=" + token + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            stream.Write(request, 0, request.Length);
            result.Reader = new Thread(delegate()
            {
                try
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                            long now = Stopwatch.GetTimestamp();
                            if (line.Contains("\"active\":false")) { result.SessionEnded = true; continue; }
                            Match sequence = Regex.Match(line, "\"sequence\":(\\d+)");
                            if (sequence.Success)
                                lock (result.Received) result.Received.Add(new KeyValuePair<long, long>(long.Parse(sequence.Groups[1].Value, Invariant), now));
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            result.Reader.Start();
            return result;
        }

        /// <summary>
        /// Solid background with 64 coloured rectangles, each 1/8 × 1/10 of the side. For example,
        /// with side 1024, i = 20 lands at x = 1940 % 1024 = 916 and y = 1060 % 1024 = 36.
        /// </summary>
        private static Bitmap Pattern(int size)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(70, 96, 52));
                for (int i = 0; i < 64; i++)
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(60 + i * 2, 90 + i, 40 + i % 7 * 20)))
                        graphics.FillRectangle(brush, i * 97 % size, i * 53 % size, size / 8, size / 10);
            }
            return bitmap;
        }

        /// <summary>
        /// Multiplayer state with 4 farms, a local player, 15 other players and 200 vehicles. Every
        /// third vehicle is a trailer and not enterable, and every tenth has AI active. Vehicle
        /// indices start at 16, so their positions follow on from the players'.
        /// </summary>
        private static TelemetrySnapshot Snapshot()
        {
            TelemetrySnapshot snapshot = new TelemetrySnapshot { SessionId = "lan-performance", Sequence = 1, IsMultiplayer = true,
                Map = new MapData { Id = "performanceMap", Name = "Performance" },
                Environment = new EnvironmentData { Time = "12:00", Date = "September", WeatherType = "SUN", Temperature = 20 } };
            for (int farm = 1; farm <= 4; farm++)
                snapshot.Farms.Add(new FarmData { Id = farm, Name = "Hof " + farm.ToString(Invariant), Color = Color.FromArgb(60 * farm, 200 - 40 * farm, 90) });
            snapshot.LocalPlayer = Marker("p0", "Spieler 0", 1, "mapHotspots.playerPosition", 0);
            for (int i = 1; i < 16; i++) snapshot.OtherPlayers.Add(Marker("p" + i.ToString(Invariant), "Spieler " + i.ToString(Invariant), i % 4 + 1, "mapHotspots.playerPosition", i));
            for (int i = 0; i < 200; i++)
            {
                MarkerData vehicle = Marker("v" + i.ToString(Invariant), "Fahrzeug " + i.ToString(Invariant), i % 4 + 1, i % 3 == 0 ? "mapHotspots.trailer" : "mapHotspots.tractor", i + 16);
                vehicle.IsEnterable = i % 3 != 0;
                vehicle.IsAiActive = i % 10 == 0;
                snapshot.Vehicles.Add(vehicle);
            }
            return snapshot;
        }

        /// <summary>
        /// The position depends only on index. For example, 16 gives u = 592 % 100 / 100 = 0.92 and
        /// v = 976 % 100 / 100 = 0.76, with rotation 1.6.
        /// </summary>
        private static MarkerData Marker(string id, string name, int farm, string icon, int index)
        {
            return new MarkerData { Id = id, Name = name, FarmId = farm, IconSlice = icon,
                MapU = (index * 37 % 100) / 100d, MapV = (index * 61 % 100) / 100d, MapRotation = index * .1 };
        }

        /// <summary>
        /// 201 circles of radius 0.02 on a 15-column grid, rows 0 to 13. The first field has 9000
        /// points and the rest 400 each, for 89000 points in all.
        /// </summary>
        private static FieldSnapshot Fields(TelemetrySnapshot snapshot)
        {
            FieldSnapshot fields = new FieldSnapshot { MapId = snapshot.Map.Id, SessionId = snapshot.SessionId, Revision = 1 };
            for (int i = 0; i < 201; i++)
            {
                int count = i == 0 ? 9000 : 400;
                float u = (i % 15) / 15f + .03f, v = (i / 15) / 15f + .03f;
                PointF[] points = new PointF[count];
                for (int p = 0; p < count; p++)
                {
                    double angle = p * 2 * Math.PI / count;
                    points[p] = new PointF(u + (float)Math.Cos(angle) * .02f, v + (float)Math.Sin(angle) * .02f);
                }
                fields.Fields.Add(new FieldShape { Id = i + 1, Number = (i + 1).ToString(Invariant), FarmlandId = i + 1, OwnerFarmId = i % 5,
                    Center = new PointF(u, v), Label = new PointF(u, v), Color = Color.Olive, Points = points, AreaHa = 4.5f, FruitType = "Weizen" });
            }
            return fields;
        }

        /// <summary>
        /// A 10 × 10 grid with step 0.1 and an offset of 0.05.
        /// </summary>
        private static PoiSnapshot Pois(TelemetrySnapshot snapshot)
        {
            PoiSnapshot pois = new PoiSnapshot { MapId = snapshot.Map.Id, SessionId = snapshot.SessionId, Revision = 1 };
            for (int i = 0; i < 100; i++)
                pois.Points.Add(new PoiData { Id = "poi-" + i.ToString(Invariant), Category = "SELLING", Name = "Verkaufsstelle " + i.ToString(Invariant),
                    IconSlice = "mapHotspots.tipStation", OwnerFarmId = i % 5, Position = new PointF((i % 10) / 10f + .05f, (i / 10) / 10f + .05f) });
            return pois;
        }

        /// <summary>
        /// 20 columns with step 0.05 and rows with step 1/15. Every other bale is round.
        /// </summary>
        private static BaleSnapshot Bales(TelemetrySnapshot snapshot)
        {
            BaleSnapshot bales = new BaleSnapshot { MapId = snapshot.Map.Id, SessionId = snapshot.SessionId, Revision = 1 };
            for (int i = 0; i < 300; i++)
                bales.Bales.Add(new BaleData { Id = "bale-" + i.ToString(Invariant), IconSlice = "mapHotspots.other", FillType = "Stroh", OwnerFarmId = i % 4 + 1,
                    Position = new PointF((i % 20) / 20f + .02f, (i / 20) / 15f + .02f), IsRound = i % 2 == 0 });
            return bales;
        }

        /// <summary>
        /// Two layers, the second being the one requested as /layer.png.
        /// </summary>
        private static LayerCatalog Catalog(TelemetrySnapshot snapshot)
        {
            LayerCatalog catalog = new LayerCatalog { MapId = snapshot.Map.Id, SessionId = snapshot.SessionId, Revision = 1 };
            catalog.Layers.Add(new LayerDefinition { Id = "VANILLA_GROWTH", Title = "Wachstum", Group = "Vanilla" });
            catalog.Layers.Add(new LayerDefinition { Id = LayerId, Title = "pH-Wert", Group = "Precision Farming" });
            return catalog;
        }
    }
}
