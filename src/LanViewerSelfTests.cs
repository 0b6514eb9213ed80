/*
 * Self-tests for the LAN browser viewer check three layers in turn: the JSON produced by
 * BrowserProtocol, the QR code for the viewer address, and a running LanViewerServer queried over
 * HTTP and server-sent events. ProtocolAndServer builds a local snapshot and a dedicated-server
 * snapshot with fixed field, POI and layer data, then asserts on substrings of the output. Any
 * failed check throws InvalidOperationException with a German message, so the first broken
 * expectation ends the run. Performance runs the separate load test and reads its verdict from the
 * last line of the report it writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BelreTo
{
    internal static class LanViewerSelfTests
    {
        /// <summary>
        /// Throws rather than using a test framework, so callers treat any exception as a failed
        /// self-test.
        /// </summary>
        private static void Assert(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        public static void ProtocolAndServer()
        {
            // The snapshot carries a balance of 123456 and a C:\Secret image path so later checks
            // can prove neither leaks into browser output.
            var snapshot = Snapshot();
            var fields = Fields(snapshot);
            var pois = Pois(snapshot);
            string json = BrowserProtocol.Serialize(snapshot, 7, 3, null, false);
            // MapU .25 and MapRotation 1.25 of the local player must appear as "u" and "rotation",
            // and the vehicle name Fendt must be present.
            Assert(json.Contains("\"u\":0.25") && json.Contains("\"rotation\":1.25") && json.Contains("Fendt"), "Browsermarker fehlen");
            // The featureRevision in the JSON must equal the third argument (3), and the
            // snapshot's "CROPS" layer must come out as "VANILLA_CROPS".
            Assert(json.Contains("\"featureRevision\":3") && json.Contains("\"minimapLayer\":\"VANILLA_CROPS\""), "Feature-Revision oder Minimap+-Layer fehlt im Livezustand");
            // The doubled backslash is the JSON-escaped form of the image path; none of the
            // economy or path values may be serialized.
            Assert(!json.Contains("123456") && !json.Contains("C:\\\\Secret") && !json.Contains("Balance"), "Private Wirtschafts-/Pfaddaten im Browserprotokoll");
            string featureJson = BrowserProtocol.SerializeFeatures(snapshot, fields, pois, 3, null);
            // Field number "G 82" must reach the browser as "82", and the polygon must be written
            // as nested point arrays.
            Assert(featureJson.Contains("\"number\":\"82\"") && featureJson.Contains("\"points\":[[") && featureJson.Contains("Verkauf Nord"), "Feld-/POI-Browserdaten fehlen");
            // The prefix, the FARMLAND pseudo-POI and the growth and mission data set in Fields
            // and Pois must all be dropped.
            Assert(!featureJson.Contains("G 82") && !featureJson.Contains("farmland-hidden") && !featureJson.Contains("growthState") && !featureJson.Contains("missionType"), "Browser-Features enthalten Präfix, Pseudo-POI oder private Felddaten");
            var dedicated = DedicatedSnapshot();
            string dedicatedJson = BrowserProtocol.Serialize(dedicated, 2, 4, null, false);
            // The dedicated snapshot has no LocalPlayer, so both server players must come from
            // OtherPlayers.
            Assert(dedicatedJson.Contains("\"sourceMode\":\"dedicated\"") && dedicatedJson.Contains("\"name\":\"Alex\"") && dedicatedJson.Contains("\"name\":\"Bea\""), "Dedi-Quellmodus oder Server-Spieler fehlen im Browserprotokoll");
            // Bea's CurrentVehicleId must pass through, and with no local player no marker may be
            // flagged local.
            Assert(dedicatedJson.Contains("\"currentVehicleId\":\"veh-7\"") && !dedicatedJson.Contains("\"local\":true"), "Dedi-Fahrzeugzuordnung falsch oder lokaler Spieler erfunden");
            // Removing every player checks that an empty player list still counts as an active
            // session.
            dedicated.OtherPlayers.Clear();
            dedicatedJson = BrowserProtocol.Serialize(dedicated, 2, 5, null, false);
            Assert(dedicatedJson.Contains("\"players\":[]") && dedicatedJson.Contains("\"active\":true"), "Aktive Dedi-Sitzung mit 0 Spielern ist ungültig");

            using (var qr = QrCode.Encode("http://192.168.178.10:8755/?token=0123456789abcdef0123456789abcdef", 5))
                Assert(qr.Width==245 && qr.Height==245 && qr.GetPixel(5,5).ToArgb()==Color.White.ToArgb() && qr.GetPixel(35,35).ToArgb()==Color.Black.ToArgb(),"QR-Code für LAN-Adresse ungültig");
            using (var server = new LanViewerServer(AppDomain.CurrentDomain.BaseDirectory, "0123456789abcdef0123456789abcdef"))
            {
                bool rejected=false;
                // A bind address that is not an interface must fail with InvalidOperationException
                // and leave the server stopped.
                try { server.Start(8755, "kein-interface"); } catch(InvalidOperationException) { rejected=true; }
                Assert(rejected && !server.IsRunning,"Ungültige Bind-Adresse wurde akzeptiert");
                // Port 0 makes the blocker take a free loopback port; starting the server on that
                // taken port must raise SocketException and leave it stopped. The finally block
                // releases the port even if the assertion throws.
                var blocker=new TcpListener(IPAddress.Loopback,0); blocker.Start(); try { int port=((IPEndPoint)blocker.LocalEndpoint).Port; bool conflict=false; try{server.Start(port,"localhost");}catch(SocketException){conflict=true;} Assert(conflict && !server.IsRunning,"Portkonflikt wurde nicht sauber zurückgewiesen"); } finally{blocker.Stop();}
            }
            using (var server = new LanViewerServer(AppDomain.CurrentDomain.BaseDirectory, "0123456789abcdef0123456789abcdef"))
            {
                // The handler records the id from the last LayerRequested event, so later asserts
                // can tell which endpoint raised it.
                string requestedLayer=null; server.LayerRequested+=id=>requestedLayer=id;
                // Publish and SetLayerCatalog run after the start; the HTTP checks below depend on
                // both being in place.
                int port = server.StartLoopbackForTest();
                server.Publish(snapshot, fields, pois, null);
                server.SetLayerCatalog(LayerCatalogFor(snapshot));
                string address = "http://127.0.0.1:" + port;
                using (var client = new WebClient())
                {
                    string state = client.DownloadString(address + "/api/state?token=0123456789abcdef0123456789abcdef");
                    // Every API call passes the token in the query string; the state reply must
                    // not contain the balance.
                    Assert(state.Contains("\"active\":true") && state.Contains("featureRevision") && !state.Contains("123456"), "HTTP-Zustand falsch oder nicht minimiert");
                    string featureState = client.DownloadString(address + "/api/features?token=0123456789abcdef0123456789abcdef");
                    Assert(featureState.Contains("Verkauf Nord") && featureState.Contains("\"number\":\"82\""), "HTTP-Featurezustand fehlt");
                    // "available":false is expected because no layer image has been cached yet,
                    // and the layers must keep the insertion order from LayerCatalogFor.
                    string layersJson = client.DownloadString(address + "/api/layers?token=0123456789abcdef0123456789abcdef"); Assert(layersJson.Contains("VANILLA_CROPS") && layersJson.Contains("\"group\":\"Vanilla\"") && layersJson.Contains("\"available\":false"),"Browser-Layerkatalog fehlt"); Assert(layersJson.IndexOf("VANILLA_CROPS",StringComparison.Ordinal)<layersJson.IndexOf("VANILLA_GROWTH",StringComparison.Ordinal),"Browser-Layerreihenfolge weicht vom Spielkatalog ab");
                    // Activating a layer answers 204 No Content and must raise LayerRequested with
                    // that id.
                    var activate=(HttpWebRequest)WebRequest.Create(address+"/activate-layer?token=0123456789abcdef0123456789abcdef&id=VANILLA_GROWTH"); using(var response=(HttpWebResponse)activate.GetResponse()) Assert(response.StatusCode==HttpStatusCode.NoContent,"Dedi-Layeraktivierung wurde nicht angenommen"); Assert(requestedLayer=="VANILLA_GROWTH","Dedi-Layeraktivierung wurde nicht weitergereicht");
                    // Asking for an uncached layer image answers 202 Accepted and also raises
                    // LayerRequested, so the image can be produced and fetched again later.
                    var missingLayer=(HttpWebRequest)WebRequest.Create(address+"/layer.png?token=0123456789abcdef0123456789abcdef&id=VANILLA_CROPS"); using(var response=(HttpWebResponse)missingLayer.GetResponse()) Assert(response.StatusCode==HttpStatusCode.Accepted,"Ungecachter Browserlayer wird nicht vorbereitet"); Assert(requestedLayer=="VANILLA_CROPS","Browser-Layeranforderung nicht weitergereicht");
                    byte[] pngBytes; using(var pngImage=new Bitmap(8,8)){using(var g=Graphics.FromImage(pngImage))g.Clear(Color.Red); pngBytes=LanViewerServer.EncodePng(pngImage);}
                    // Caches a red 8×8 PNG for VANILLA_CROPS in the current session with bounds
                    // starting at (0.1, 0.2); the next request must return it with status 200.
                    server.SetLayerImage(snapshot.SessionId,"VANILLA_CROPS",9,new RectangleF(0.1f,0.2f,0.7f,0.6f),pngBytes);
                    // 0x89 is the first byte of the PNG signature, and the bounds header must
                    // begin with the rectangle's x and y.
                    var layerImage=(HttpWebRequest)WebRequest.Create(address+"/layer.png?token=0123456789abcdef0123456789abcdef&id=VANILLA_CROPS");using(var response=(HttpWebResponse)layerImage.GetResponse()){using(var stream=response.GetResponseStream()){Assert(response.StatusCode==HttpStatusCode.OK&&response.Headers["X-SELVILOR-Layer-Bounds"].StartsWith("0.1,0.2"),"Browser-Layerbild oder exakte Bounds fehlen");Assert(stream.ReadByte()==0x89,"Layer-PNG ungültig");}}
                    bool blocked = false;
                    // WebClient throws WebException on a non-success status, so the status code is
                    // read from the exception's response; without a token it must be 403.
                    try { client.DownloadString(address + "/api/state"); }
                    catch (WebException exception) { var response=exception.Response as HttpWebResponse; blocked = response!=null && response.StatusCode==HttpStatusCode.Forbidden; }
                    Assert(blocked, "API ohne Zugriffscode erreichbar");
                    // The same 403 check is repeated for the features endpoint and the layers
                    // endpoint.
                    blocked=false;try{client.DownloadString(address+"/api/features");}catch(WebException exception){var response=exception.Response as HttpWebResponse;blocked=response!=null&&response.StatusCode==HttpStatusCode.Forbidden;}Assert(blocked,"Feature-API ohne Zugriffscode erreichbar");
                    blocked=false;try{client.DownloadString(address+"/api/layers");}catch(WebException exception){var response=exception.Response as HttpWebResponse;blocked=response!=null&&response.StatusCode==HttpStatusCode.Forbidden;}Assert(blocked,"Layer-API ohne Zugriffscode erreichbar");
                    string html = client.DownloadString(address + "/");
                    Assert(html.Contains("SELVILOR External Map") && !html.Contains("value=\"FOLLOW\""), "Browserressource fehlt oder enthält statische MinimapPlus-Folgeoption");
                    string script = client.DownloadString(address+"/viewer.js");
                    Assert(script.Contains("state.minimapAvailable===true"), "MinimapPlus-Folgeoption ignoriert tatsächliche Verfügbarkeit");
                    Assert(script.Contains("/api/presentation") && script.Contains("requestLayerCatalog(state,true)"), "Gemeinsame Ansichtssteuerung oder verzögerter Browser-Refresh fehlt");
                    // The script must restore the saved layer choice from localStorage and keep
                    // loading it unless the catalog marks it unavailable, rather than clearing it
                    // on a temporarily empty catalog.
                    Assert(script.Contains("preferredLayer=localStorage.getItem('wf-layer-choice')") && script.Contains("if(available||wanted==='NONE')loadDesiredLayer();else clearLayer()"),"Dedi-Browser verliert die gewählte Ebene bei einem vorübergehend leeren Katalog");
                    // ResponseHeaders belongs to this client's last request, the viewer.js
                    // download; its CSP must allow same-origin and blob images.
                    Assert((client.ResponseHeaders["Content-Security-Policy"]??"").Contains("img-src 'self' blob:"), "Browser-Sicherheitsrichtlinie blockiert Layer-PNGs");
                    using(var bitmap=new Bitmap(8,8)){using(var g=Graphics.FromImage(bitmap))g.Clear(Color.Green);server.SetMapImage(LanViewerServer.EncodePng(bitmap));}
                    byte[] image = client.DownloadData(address + "/map.png?token=0123456789abcdef0123456789abcdef");
                    // A byte value of 80 at index 1 is the 'P' of the PNG signature; the length
                    // check rules out a near-empty reply.
                    Assert(image.Length > 20 && image[1] == 80, "Kartenbild-Endpunkt ungültig");
                }
                using (var events = OpenEvents(address, "0123456789abcdef0123456789abcdef"))
                using (var events2 = OpenEvents(address, "0123456789abcdef0123456789abcdef"))
                {
                    // Both event streams must be counted by the server before any event is read.
                    Assert(WaitForClients(server, 2), "Mehrere SSE-Clients nicht gleichzeitig verbunden");
                    Assert(ReadEvent(events).Contains("\"active\":true") && ReadEvent(events2).Contains("\"active\":true"), "SSE-Initialzustand fehlt");
                    // Ending the session must push a fresh inactive state to open streams and
                    // empty the features and layers replies.
                    server.ClearSession();
                    Assert(ReadEvent(events).Contains("\"active\":false"), "Sitzungsende nicht an Browser gemeldet");
                    using (var client = new WebClient()) Assert(client.DownloadString(address + "/api/features?token=0123456789abcdef0123456789abcdef").Contains("\"active\":false"), "Sitzungsende leert Browser-Features nicht");
                    using (var client = new WebClient()) Assert(client.DownloadString(address + "/api/layers?token=0123456789abcdef0123456789abcdef").Contains("\"active\":false"), "Sitzungsende leert Browser-Layer nicht");
                }
                server.Stop();
                // Restarting right after Stop on the same port must succeed, so Stop has to
                // release the listener.
                server.Start(port, "localhost"); Assert(server.IsRunning && server.Port == port, "LAN-Browser startet nach dem Stop nicht sofort wieder auf demselben Port");
            }
        }

        internal static void Performance(string temporary)
        {
            string report = Path.Combine(temporary, "lan-performance.txt");
            // The exit code and the report file are checked together; only the report's last line
            // carries the verdict.
            int exitCode = LanViewerPerformance.Run(report);
            string[] lines = File.ReadAllLines(report, Encoding.UTF8);
            // An empty report makes lines.Length - 1 equal -1, and the index throws
            // IndexOutOfRangeException.
            string result = lines[lines.Length - 1];
            // The verdict must end in " Anfragen, 0 Fehler" and must not start with "Ergebnis: 0
            // ", so a run with no requests fails too. The message shows the first "[FEHLER] "
            // line, or else the verdict line.
            Assert(exitCode == 0 && result.StartsWith("Ergebnis: ", StringComparison.Ordinal) && result.EndsWith(" Anfragen, 0 Fehler", StringComparison.Ordinal) && !result.StartsWith("Ergebnis: 0 ", StringComparison.Ordinal),
                "LAN-Performance meldet Fehler (Exitcode " + exitCode + "): " + (Array.Find(lines, line => line.StartsWith("[FEHLER] ", StringComparison.Ordinal)) ?? result));
        }

        private static EventConnection OpenEvents(string address, string token)
        {
            var request = (HttpWebRequest)WebRequest.Create(address + "/events?token=" + token);
            // The 3-second timeouts bound the blocking reads in ReadEvent. The higher connection
            // limit lets both long-lived streams to the same host stay open at once.
            request.Timeout = 3000; request.ReadWriteTimeout = 3000; request.KeepAlive = true; request.ServicePoint.ConnectionLimit = 8;
            return new EventConnection((HttpWebResponse)request.GetResponse());
        }

        /// <summary>
        /// Owns a response and a reader over its stream; Dispose closes the reader before the
        /// response.
        /// </summary>
        private sealed class EventConnection : IDisposable
        {
            private readonly HttpWebResponse _response;
            public readonly StreamReader Reader;
            public EventConnection(HttpWebResponse response) { _response=response; Reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8); }
            public void Dispose() { Reader.Dispose(); _response.Close(); }
        }

        /// <summary>
        /// Lines that lack the "data: " prefix are skipped, such as event names and blank
        /// separators; the text after the six-character prefix is returned.
        /// </summary>
        private static string ReadEvent(EventConnection connection)
        {
            var deadline=DateTime.UtcNow.AddSeconds(3);
            string line;
            // The deadline is checked only between lines; a blocked ReadLine is ended by the
            // request's ReadWriteTimeout.
            while (DateTime.UtcNow<deadline && (line=connection.Reader.ReadLine())!=null)
                if (line.StartsWith("data: ",StringComparison.Ordinal)) return line.Substring(6);
            // Reached when the stream ends or the deadline passes without a data line.
            throw new IOException("SSE-Ereignis fehlt");
        }

        private static bool WaitForClients(LanViewerServer server, int count)
        {
            // Polls at most 60 times at 25 ms, about 1.5 seconds, before giving up.
            for (int i=0;i<60;i++) { if (server.ClientCount>=count) return true; Thread.Sleep(25); }
            return false;
        }

        private static TelemetrySnapshot Snapshot()
        {
            // The session id, map id and Sequence 42 are fixed values; Balance and the image path
            // are the private data the protocol checks look for.
            var snapshot=new TelemetrySnapshot{SessionId="session",Sequence=42,MinimapPlusActiveLayer="CROPS",Map=new MapData{Id="map",Name="Map",ImageFilename="C:\\Secret\\overview.dds"},Environment=new EnvironmentData{Time="12:30",Date="September",WeatherType="SUN",Temperature=21.5,Balance=123456,CurrencySymbol="€"}};
            snapshot.Farms.Add(new FarmData{Id=2,Name="Hof Zwei",Color=Color.FromArgb(10,20,30)});
            snapshot.LocalPlayer=new MarkerData{Id="p1",Name="Jonas",MapU=.25,MapV=.5,MapRotation=1.25,FarmId=2,IconSlice="mapHotspots.playerPosition"};
            snapshot.Vehicles.Add(new MarkerData{Id="v1",Name="Fendt",MapU=.75,MapV=.6,MapRotation=-.5,FarmId=2,IconSlice="mapHotspots.tractor"});
            return snapshot;
        }

        private static TelemetrySnapshot DedicatedSnapshot()
        {
            // Has no LocalPlayer and no balance; SourceMode "dedicated" must appear as sourceMode
            // in the JSON.
            var snapshot=new TelemetrySnapshot{SourceMode="dedicated",SessionId="dedi",Sequence=9,IsMultiplayer=true,Map=new MapData{Id="map",Name="Dedi Map"},Environment=new EnvironmentData{Time="10:00",Date="September",WeatherType="SUN",Temperature=18}};
            snapshot.Farms.Add(new FarmData{Id=1,Name="Hof Eins",Color=Color.Green});snapshot.Farms.Add(new FarmData{Id=2,Name="Hof Zwei",Color=Color.Blue});
            snapshot.OtherPlayers.Add(new MarkerData{Id="12",Name="Alex",SourceType="serverPlayerOnFoot",MapU=.2,MapV=.3,MapRotation=.4,FarmId=1,IconSlice="mapHotspots.playerPosition"});
            snapshot.OtherPlayers.Add(new MarkerData{Id="15",Name="Bea",SourceType="serverPlayerVehicle",CurrentVehicleId="veh-7",MapU=.6,MapV=.7,MapRotation=.8,FarmId=2,IconSlice="mapHotspots.playerPosition"});
            return snapshot;
        }

        private static LayerCatalog LayerCatalogFor(TelemetrySnapshot snapshot)
        {
            // The catalog's map and session ids are copied from the snapshot it is published with.
            var catalog=new LayerCatalog{MapId=snapshot.Map.Id,SessionId=snapshot.SessionId,Revision=2};
            catalog.Layers.Add(new LayerDefinition{Id="VANILLA_CROPS",Title="Feldfrüchte",Group="Vanilla"});
            catalog.Layers.Add(new LayerDefinition{Id="VANILLA_GROWTH",Title="Wachstum",Group="Vanilla"});
            return catalog;
        }

        private static FieldSnapshot Fields(TelemetrySnapshot snapshot)
        {
            var fields=new FieldSnapshot{MapId=snapshot.Map.Id,SessionId=snapshot.SessionId,Revision=4};
            // A single square field with the prefixed number "G 82" and crop, growth and mission
            // values that the browser output must omit.
            fields.Fields.Add(new FieldShape{Id=82,Number="G 82",Label=new PointF(.2f,.3f),Color=Color.FromArgb(40,180,90),Points=new[]{new PointF(.1f,.2f),new PointF(.3f,.2f),new PointF(.3f,.4f),new PointF(.1f,.4f)},FruitType="Mais",GrowthState="dead",MissionType="Ernten"});
            return fields;
        }

        private static PoiSnapshot Pois(TelemetrySnapshot snapshot)
        {
            var pois=new PoiSnapshot{MapId=snapshot.Map.Id,SessionId=snapshot.SessionId,Revision=6};
            pois.Points.Add(new PoiData{Id="sell-1",Category="SELLING",Name="Verkauf Nord",Position=new PointF(.7f,.25f),IconSlice="mapHotspots.tipStation",Color=Color.Magenta});
            pois.Points.Add(new PoiData{Id="farmland-hidden",Category="FARMLAND",Name="83",Position=new PointF(.5f,.5f),IconSlice="mapHotspots.miniMapField"});
            return pois;
        }
    }
}
