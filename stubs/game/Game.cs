// Stand-in for Farming Simulator 25 and its Lua mod FS25_BelreTo. Neither is part of this project; the program
// only needs what the mod writes into its telemetry folder (modSettings/BelreTo). This stand-in writes exactly
// those files, in the formats the program's readers accept: a session moving
// every 250 ms through the telemetry_A/B double buffer with its commit file, session_state.xml, a generated map
// overview, helpers.xml while helper_request.xml asks for it, fields/pois/bales, the layer catalog, and for every
// new layer_request.xml a text raster, growth deltas, or a native GRLE/GDM export with its manifest.
//   dotnet run --project stubs/game -- [folder] [--dedicated] [--corrupt-native] [--export-sample DIR]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BelreTo.Standin
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string folder = null, sample = null;
            bool dedicated = false, corrupt = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dedicated") dedicated = true;
                else if (args[i] == "--corrupt-native") corrupt = true;
                else if (args[i] == "--export-sample" && i + 1 < args.Length) sample = args[++i];
                else if (!args[i].StartsWith("--", StringComparison.Ordinal)) folder = args[i];
                else { Console.Error.WriteLine("usage: game [folder] [--dedicated] [--corrupt-native] [--export-sample DIR]"); return 2; }
            }
            if (sample != null) { new GameSession(sample, dedicated, corrupt, "standin-sample").ExportSample(); return 0; }
            // The program's default AppConfig.TelemetryPath: Personal/My Games/... (Personal is $HOME under Mono).
            folder = folder ?? Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows() ? Environment.SpecialFolder.MyDocuments : Environment.SpecialFolder.UserProfile), "My Games", "FarmingSimulator2025", "modSettings", "BelreTo");
            var stop = new ManualResetEventSlim();
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
                new GameSession(folder, dedicated, corrupt, "standin-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).Run(stop);
            return 0;
        }
    }

    internal sealed class LayerSpec
    {
        public string Id, Title, Group, Native;
        public string[] Classes;
        public Func<double, double, double, int> ClassAt;
    }

    internal sealed class GameSession
    {
        private const string MapId = "FS25_Lindenau", MapName = "Lindenau (Stand-in)";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly (double U, double V)[] FieldOne = { (.22, .27), (.48, .26), (.49, .35), (.23, .36) };
        private static readonly (double U, double V)[] FieldTwo = { (.56, .6), (.83, .59), (.84, .67), (.7, .69), (.565, .675) };
        private readonly string _folder, _sessionId;
        private readonly bool _dedicated, _corrupt;
        private readonly Dictionary<string, byte[][]> _nativeFiles = new Dictionary<string, byte[][]>();
        private LayerSpec[] _layers;
        private string _imageFilename, _catalogStatus = "ready", _deltaLayer;
        private long _sequence, _handledRequest, _rasterSequence, _deltaBase, _deltaSequence;
        private bool _slotB, _rasterSlotB, _nativeSlotB, _deltaSlotB, _helpersEnabled, _helpersWritten;
        private int _fieldsRevision, _deltaResolution;
        private double _nextHelpers, _nextFields, _nextDelta, _deltaEdge;

        public GameSession(string folder, bool dedicated, bool corrupt, string sessionId)
        {
            _folder = folder; _dedicated = dedicated; _corrupt = corrupt; _sessionId = sessionId;
            _layers = new[] {
                new LayerSpec { Id = "VANILLA_GROWTH", Title = "Wachstum", Group = "Vanilla", ClassAt = Growth,
                    Classes = new[] { "Gesät|0.45 0.62 0.05 1|0.35 0.55 0.9 1", "Wächst|0.05 0.4 0.02 1|0.05 0.2 0.7 1", "Erntereif|0.9 0.6 0.02 1|0.95 0.85 0.1 1", "Stoppeln|0.55 0.45 0.2 1|0.6 0.6 0.6 1", "Gepflügt|0.2 0.09 0.03 1|0.15 0.15 0.15 1" } },
                new LayerSpec { Id = "VANILLA_CROP_GROWTH", Title = "Fruchtarten und Wachstum", Group = "Vanilla", ClassAt = (u, v, t) => CropClass(CropRaw(u, v), CropGround(u, v)),
                    Classes = new[] { "Weizen: gesät|0.6 0.75 0.3 1|0.6 0.75 0.95 1", "Weizen: wächst|0.3 0.55 0.05 1|0.2 0.45 0.85 1", "Weizen: erntereif|0.95 0.7 0.05 1|0.95 0.9 0.2 1", "Raps: gesät|0.5 0.8 0.6 1|0.85 0.6 0.85 1", "Raps: wächst|0.05 0.45 0.3 1|0.6 0.2 0.6 1", "Raps: erntereif|0.85 0.85 0.02 1|0.3 0.05 0.3 1", "Gepflügt|0.2 0.09 0.03 1|0.15 0.15 0.15 1" },
                    Native = "dataSource=\"nativeVanillaGrowth\" nativeWidth=\"1024\" nativeHeight=\"1024\" valueKind=\"density\" valueSourceWidth=\"2048\" valueSourceHeight=\"2048\" valueTotalChannels=\"10\" auxKind=\"density\" auxSourceWidth=\"1024\" auxSourceHeight=\"1024\" auxTotalChannels=\"4\" auxFirstChannel=\"0\" auxNumChannels=\"3\" nativeRawCount=\"0\" nativeCoverCount=\"0\" nativeGrowthCount=\"14\" nativeGroundCount=\"1\">"
                        + string.Concat(from type in new[] { 7, 8 } from state in Enumerable.Range(1, 7) select Format("<nativeGrowth densityType=\"{0}\" firstChannel=\"0\" numChannels=\"3\" state=\"{1}\" classValue=\"{2}\"/>", type, state, CropClass((uint)(type | state << 5), 1)))
                        + "<nativeGround rawValue=\"2\" classValue=\"7\"/>" },
                new LayerSpec { Id = "PF_PH", Title = "pH-Wert", Group = "Precision Farming", ClassAt = Ph,
                    Classes = new[] { "5.0|0.8 0.05 0.02 1|0.6 0.1 0.5 1", "5.5|0.9 0.3 0.02 1|0.8 0.4 0.7 1", "6.0|0.9 0.8 0.05 1|0.9 0.9 0.9 1", "6.5|0.1 0.6 0.05 1|0.4 0.6 0.9 1", "7.0|0.05 0.2 0.7 1|0.05 0.1 0.5 1" } },
                new LayerSpec { Id = "PF_NITROGEN", Title = "Stickstoff", Group = "Precision Farming", ClassAt = (u, v, t) => NitrogenClass(NitrogenRaw(u, v), NitrogenCover(u, v)),
                    Classes = new[] { "unter 30 kg/ha|0.9 0.9 0.55 1|0.95 0.95 0.8 1", "30-60 kg/ha|0.6 0.8 0.25 1|0.7 0.8 0.95 1", "60-90 kg/ha|0.25 0.6 0.1 1|0.4 0.55 0.9 1", "90-120 kg/ha|0.05 0.4 0.05 1|0.15 0.3 0.75 1", "über 120 kg/ha|0.01 0.15 0.02 1|0.02 0.08 0.4 1", "Nicht beprobt|0.3 0.3 0.3 1|0.3 0.3 0.3 1", "Probe im Labor|0.4 0.1 0.6 1|0.9 0.5 0.05 1" },
                    Native = "dataSource=\"nativePfValueCover\" nativeWidth=\"1024\" nativeHeight=\"1024\" valueKind=\"bitVector\" valueSourceWidth=\"1024\" valueSourceHeight=\"1024\" valueTotalChannels=\"4\" valueFirstChannel=\"1\" valueNumChannels=\"3\" coverTotalChannels=\"2\" coverFirstChannel=\"0\" coverNumChannels=\"2\" coverMaxValue=\"3\" coverSampledValue=\"3\" coverSampledClass=\"7\" nativeRawCount=\"5\" nativeCoverCount=\"1\">"
                        + string.Concat(Enumerable.Range(1, 5).Select(raw => Format("<nativeRaw rawValue=\"{0}\" classValue=\"{0}\"/>", raw)))
                        + "<nativeCover level=\"1\" baseClass=\"0\" classValue=\"6\"/>" },
            };
        }

        public void Run(ManualResetEventSlim stop)
        {
            Directory.CreateDirectory(_folder);
            EndPreviousSession();
            // The made-up farm never changes: each native layer's two files are encoded once here (about a second
            // each), so that a layer request inside the 250 ms loop only copies them and telemetry keeps its pace.
            foreach (LayerSpec layer in _layers.Where(x => x.Native != null)) _nativeFiles[layer.Id] = NativeFiles(layer.Id);
            _imageFilename = Path.GetFullPath(Path.Combine(_folder, "standin_overview.png"));
            WriteBytes("standin_overview.png", Formats.Png(1024, 1024, DrawOverview(1024)));
            Write("session_state.xml", State("active"));
            WriteFeatures(0, true); WriteCatalog();
            Console.WriteLine("Game stand-in: session {0} ({1}) in {2}; Ctrl+C ends the session.", _sessionId, _dedicated ? "dedicated" : "desktop", _folder);
            var clock = Stopwatch.StartNew();
            while (!stop.Wait(250))
            {
                double t = clock.Elapsed.TotalSeconds;
                WriteTelemetry(t);
                ReadHelperRequest();
                if (_helpersEnabled && t >= _nextHelpers) { WriteHelpers(t); _nextHelpers = t + 1; }
                else if (!_helpersEnabled && _helpersWritten) WriteHelpers(t);
                HandleLayerRequest(t);
                if (_deltaLayer != null && t >= _nextDelta) { WriteDelta(t); _nextDelta = t + 2; }
                if (t >= _nextFields) { WriteFeatures(t, false); _nextFields = t + 5; }
            }
            Write("session_state.xml", State("ended"));
            Console.WriteLine("Game stand-in: session {0} ended.", _sessionId);
        }

        // One consistent set of the mod's files for LayerSelfTests.ModExport, including the two request files the
        // program would have written (helper_request.xml, layer_request.xml for VANILLA_GROWTH at 512). To stay
        // small it lists only the text layers: native maps are 1024² and more.
        public void ExportSample()
        {
            Directory.CreateDirectory(_folder);
            _layers = _layers.Where(layer => layer.Native == null).ToArray();
            _imageFilename = "overview.png";
            _sequence = 299;
            const double t = 75;
            Write("session_state.xml", State("active"));
            WriteTelemetry(t);
            Write("helper_request.xml", Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<helperRequest schemaVersion=\"1\" mapId=\"{0}\" sessionId=\"{1}\" sequence=\"638900000000000000\" enabled=\"true\" complete=\"true\" />", MapId, _sessionId));
            ReadHelperRequest(); WriteHelpers(t);
            WriteFeatures(t, true); WriteCatalog();
            Write("layer_request.xml", Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<layerRequest schemaVersion=\"1\" requestSequence=\"63890000000000\" mapId=\"{0}\" sessionId=\"{1}\" layerId=\"VANILLA_GROWTH\" resolution=\"512\" complete=\"true\" />", MapId, _sessionId));
            HandleLayerRequest(t);
            WriteDelta(t + 10);
        }

        private void EndPreviousSession()
        {
            try
            {
                var old = XElement.Load(Path.Combine(_folder, "session_state.xml"));
                if ((string)old.Attribute("state") == "active") { old.SetAttributeValue("state", "ended"); Write("session_state.xml", old.ToString()); Thread.Sleep(300); }
            }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException) { }
            foreach (string pattern in new[] { "telemetry_*.xml", "helpers.xml", "layers.xml", "fields.xml", "pois.xml", "bales.xml", "layer_?.dat", "layer_delta_?.dat", "native_*" })
                foreach (string file in Directory.GetFiles(_folder, pattern)) File.Delete(file);
        }

        private string State(string state) { return Tag("sessionState", true, "schemaVersion", 1, "sessionId", _sessionId, "state", state); }

        // ---- telemetry (double buffer + commit) ----
        private struct Pose { public double U, V, Rotation, Speed; }

        // Circle in map space (u right, v down); world x/z = (u/v - 0.5) * 2048; speed in km/h.
        private static Pose Circle(double centerU, double centerV, double radius, double period, double t)
        {
            double angle = 2 * Math.PI * t / period;
            return new Pose { U = centerU + radius * Math.Cos(angle), V = centerV + radius * Math.Sin(angle), Rotation = Math.IEEERemainder(-angle, 2 * Math.PI), Speed = 2 * Math.PI * radius * 2048 / period * 3.6 };
        }

        private static string Marker(string element, string id, string sourceType, Pose pose, int farm, string slice, params object[] extra)
        {
            var attributes = new List<object> { "id", id, "sourceType", sourceType, "worldX", (pose.U - .5) * 2048, "worldZ", (pose.V - .5) * 2048, "rotation", pose.Rotation, "mapRotation", -pose.Rotation, "mapU", pose.U, "mapV", pose.V, "farmId", farm, "iconSlice", slice };
            attributes.AddRange(extra);
            return Tag(element, true, attributes.ToArray());
        }

        private void WriteTelemetry(double t)
        {
            _sequence++;
            string slot = _slotB ? "B" : "A";
            _slotB = !_slotB;
            // The poses come only from elapsed time: each figure circles a fixed centre, so after
            // a restart they begin again from the same spot. Nothing here reacts to driving or to
            // the program, unlike a running game where players steer their own vehicles.
            Pose tractor = Circle(.52, .5, .16, 240, t), harvester = Circle(.355, .31, .035, 300, t), walker = Circle(.44, .59, .02, 90, t);
            double progress = t % 600 / 600, fuel = 400 - t % 3600 / 12;
            var s = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            s.Append(Tag("telemetry", false, "schemaVersion", 1, "sessionId", _sessionId, "isMultiplayer", true, "sequence", _sequence, "timestamp", (long)(t * 1000), "sourceMode", _dedicated ? "dedicated" : "desktop", "publicationVersion", 1,
                "helperMonitorSupported", true, "contractMonitorSupported", true, "precisionFarmingStatus", "active", "minimapPlusAvailable", true, "minimapPlusActiveLayer", "GROWTH"));
            s.Append(Tag("map", true, "id", MapId, "name", MapName, "imageFilename", _imageFilename, "worldSizeX", 2048, "worldSizeZ", 2048));
            if (!_dedicated) s.Append(Marker("localPlayer", "player-1", "localPlayerVehicle", tractor, 1, "mapHotspots.playerPosition", "name", "Jonas", "currentVehicleId", "veh-1", "speed", tractor.Speed));
            s.Append("<otherPlayers>");
            if (_dedicated) s.Append(Marker("player", "player-1", "serverPlayerVehicle", tractor, 1, "mapHotspots.playerPosition", "name", "Jonas", "currentVehicleId", "veh-1"));
            s.Append(Marker("player", "player-2", _dedicated ? "serverPlayerOnFoot" : "otherPlayerHotspot", walker, 2, "mapHotspots.playerPosition", "name", "Mara"));
            s.Append("</otherPlayers><vehicles>");
            s.Append(Marker("vehicle", "veh-1", "vehicleHotspot", tractor, 1, "mapHotspots.tractor", "displayName", "Fendt 724 Vario", "enterable", true, "aiActive", false));
            s.Append(Marker("vehicle", "veh-2", "vehicleHotspot", harvester, 1, "mapHotspots.harvester", "displayName", "CLAAS Lexion 8900", "enterable", true, "aiActive", true));
            s.Append("</vehicles><farms>");
            s.Append(Tag("farm", true, "id", 1, "name", "Hof Lindenau", "color", "0.05 0.45 0.08 1")).Append(Tag("farm", true, "id", 2, "name", "Hof Birkenweg", "color", "0.8 0.1 0.03 1"));
            s.Append("</farms>");
            int minutes = 8 * 60 + (int)t;
            s.Append(Tag("environment", true, "weatherType", "SUN", "temperature", 18.5, "date", "3. September", "year", 2, "time", Format("{0:00}:{1:00}", minutes / 60 % 24, minutes % 60), "balance", 254300, "currencySymbol", "€"));
            s.Append("<contracts complete=\"true\">").Append(Tag("contract", true, "id", "mission-7", "title", "Düngen", "field", "2", "status", "RUNNING", "details", "Raps · Feld 2", "farmId", 1, "completion", progress, "reward", 18750, "minutesLeft", Math.Round(600 - progress * 600))).Append("</contracts>");
            if (!_dedicated)
            {
                s.Append(Tag("localVehicleHud", false, "vehicleId", "veh-1", "name", "Fendt 724 Vario", "selectedName", "Fendt 724 Vario", "speed", Math.Round(tractor.Speed), "speedUnit", "km/h", "rpm", 1450 + Math.Round(150 * Math.Sin(t)), "gaugeMinimum", 600, "gaugeMaximum", 2400, "gaugeMode", "RPM",
                    "gaugeValue", 1450 + Math.Round(150 * Math.Sin(t)), "gear", 6, "gearGroup", "B", "previousGear", 5, "nextGear", 7, "cruise", 30, "cruiseActive", false, "fuelType", "Diesel", "fuel", Math.Round(fuel, 1), "fuelCapacity", 400, "repair", 0.93, "operatingTime", 4520000 + (long)(t * 1000), "aiStatus", "inactive"));
                s.Append("<fills>").Append(Tag("fill", true, "objectId", "veh-3", "fillUnitIndex", 1, "fillTypeId", 12, "name", "Weizen", "level", Math.Round(9000 + progress * 12000), "capacity", 24000, "tonnesPerLiter", 0.00079, "nativeUnit", "l")).Append("</fills></localVehicleHud>");
                s.Append("<localGps>").Append(Tag("line", false, "role", "selected", "c1", 0.2, "c2", 0.9, "c3", 0.3)).Append(Tag("point", true, "u", .23, "v", .3)).Append(Tag("point", true, "u", .48, "v", .29));
                s.Append("</line></localGps>");
            }
            s.Append("</telemetry>\n");
            Write("telemetry_" + slot + ".xml", s.ToString());
            Write("telemetry_commit.xml", Tag("telemetryCommit", true, "sessionId", _sessionId, "sequence", _sequence, "slot", slot));
        }

        // ---- helpers.xml on request ----
        private void ReadHelperRequest()
        {
            try
            {
                XElement request = Load("helper_request.xml");
                _helpersEnabled = request.Name == "helperRequest" && (string)request.Attribute("sessionId") == _sessionId && (string)request.Attribute("mapId") == MapId && (string)request.Attribute("enabled") == "true";
            }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException) { }
        }

        private void WriteHelpers(double t)
        {
            _helpersWritten = _helpersEnabled;
            var s = new StringBuilder(Tag("helpers", false, "schemaVersion", 1, "complete", true, "sessionId", _sessionId, "mapId", MapId, "enabled", _helpersEnabled, "timestamp", (long)(t * 1000), "count", _helpersEnabled ? 1 : 0));
            // The helper list here is always one harvester, veh-2, reported as working. Only its
            // fuel and grain tank follow elapsed time: fuel falls over an hour and the tank
            // refills every 300 s.
            if (_helpersEnabled)
                s.Append(Tag("helper", false, "id", "veh-2", "farmId", 1, "name", "CLAAS Lexion 8900", "active", true, "status", "working", "fuel", Math.Round(980 - t % 3600 / 4, 1), "fuelCapacity", 1150, "fuelTonnesPerLiter", 0.00084, "fuelName", "Diesel", "fuelUnit", "L",
                    "adBlue", 96, "adBlueCapacity", 130, "dataAvailable", true, "fillCount", 1))
                 .Append(Tag("fill", true, "objectId", "veh-2", "index", 1, "objectName", "CLAAS Lexion 8900", "name", "Weizen", "unit", "L", "direction", "high", "level", Math.Round(t % 300 / 300 * 18000), "capacity", 18000, "tonnesPerLiter", 0.00079)).Append("</helper>");
            Write("helpers.xml", s.Append("</helpers>\n").ToString());
        }

        // ---- fields, pois, bales ----
        private void WriteFeatures(double t, bool all)
        {
            string root = Tag("fields", false, "schemaVersion", 1, "complete", true, "mapId", MapId, "sessionId", _sessionId, "revision", ++_fieldsRevision, "count", 2);
            var s = new StringBuilder(root).Append(Field(1, FieldOne, 1, "0.05 0.45 0.08 1", "Weizen", "Erntereif"));
            // Field 2 always carries the same running fertilising mission. The only thing that
            // moves is its completion, which wraps every 600 s.
            s.Append(Field(2, FieldTwo, 0, "0.8 0.8 0.8 1", "Raps", "Wächst", "missionActive", true, "missionType", "Düngen", "missionStatus", "RUNNING", "missionFarmId", 1, "missionCompletion", t % 600 / 600, "missionReward", 18750));
            Write("fields.xml", s.Append("</fields>\n").ToString());
            if (!all) return;
            Write("pois.xml", Tag("pois", false, "schemaVersion", 1, "complete", true, "mapId", MapId, "sessionId", _sessionId, "revision", 1, "count", 2)
                + Tag("poi", true, "id", "selling-1", "category", "SELLING", "name", "Getreidelager Lindenau", "hotspotType", "UNLOADING", "ownerFarmId", 0, "vanillaCategory", 3, "mapU", .7, "mapV", .3, "iconSlice", "mapHotspots.tipStation", "color", "1 1 1 1")
                + Tag("poi", true, "id", "farmland:3", "category", "FARMLAND", "name", "Flurstück 3", "hotspotType", "FARMLAND", "ownerFarmId", 2, "vanillaCategory", 0, "farmlandId", 3, "mapU", .3, "mapV", .66) + "</pois>\n");
            Write("bales.xml", Tag("bales", false, "schemaVersion", 1, "complete", true, "mapId", MapId, "sessionId", _sessionId, "revision", 1, "count", 1)
                + Tag("bale", true, "id", "bale-1", "iconSlice", "mapHotspots.other", "ownerFarmId", 1, "mapU", .455, "mapV", .56, "isRound", true, "fillType", "Stroh", "fillLevel", 4000, "capacity", 4000, "width", 1.2, "height", 1.5, "length", 1.2, "diameter", 1.5)
                + "</bales>\n");
        }

        private static string Field(int id, (double U, double V)[] polygon, int owner, string color, string fruit, string growth, params object[] mission)
        {
            double area = 0, u = polygon.Average(p => p.U), v = polygon.Average(p => p.V);
            for (int i = 0; i < polygon.Length; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Length]; area += a.U * b.V - b.U * a.V; }
            var attributes = new List<object> { "fieldId", id, "fieldNumber", id, "farmlandId", id, "ownerFarmId", owner, "mapU", u, "mapV", v, "labelU", u, "labelV", v, "color", color, "areaHa", Math.Round(Math.Abs(area) / 2 * 2048 * 2048 / 10000, 2), "fruitType", fruit, "growthState", growth };
            attributes.AddRange(mission);
            attributes.AddRange(new object[] { "pointCount", polygon.Length });
            return Tag("field", false, attributes.ToArray()) + string.Concat(polygon.Select(p => Tag("point", true, "mapU", p.U, "mapV", p.V))) + "</field>";
        }

        // ---- layers ----
        private void WriteCatalog()
        {
            var s = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            s.Append(Tag("layers", false, "schemaVersion", 1, "complete", true, "colorSpace", "linear", "mapId", MapId, "sessionId", _sessionId, "status", _catalogStatus, "requestSequence", _handledRequest, "legendRevision", 1, "precisionFarmingAvailable", true, "count", _layers.Length));
            foreach (LayerSpec layer in _layers)
            {
                string head = Tag("layer", false, "id", layer.Id, "title", layer.Title, "group", layer.Group, "classCount", layer.Classes.Length);
                s.Append(layer.Native == null ? head : head.Substring(0, head.Length - 1) + " " + layer.Native.Substring(0, layer.Native.IndexOf('>') + 1));
                for (int i = 0; i < layer.Classes.Length; i++)
                {
                    string[] part = layer.Classes[i].Split('|');
                    s.Append(Tag("class", true, "value", i + 1, "title", part[0], "rgba", part[1], "colorBlind", part[2], "show", true));
                }
                if (layer.Native != null) s.Append(layer.Native.Substring(layer.Native.IndexOf('>') + 1));
                s.Append("</layer>");
            }
            Write("layers.xml", s.Append("</layers>\n").ToString());
        }

        private void HandleLayerRequest(double t)
        {
            XElement request;
            try { request = Load("layer_request.xml"); }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException) { return; }
            long sequence;
            if (request.Name != "layerRequest" || (string)request.Attribute("complete") != "true" || (string)request.Attribute("mapId") != MapId || (string)request.Attribute("sessionId") != _sessionId
                || !long.TryParse((string)request.Attribute("requestSequence"), NumberStyles.None, Invariant, out sequence) || sequence <= _handledRequest) return;
            string id = (string)request.Attribute("layerId");
            int.TryParse((string)request.Attribute("resolution"), NumberStyles.None, Invariant, out int resolution);
            LayerSpec layer = _layers.FirstOrDefault(x => x.Id == id);
            _handledRequest = sequence; _deltaLayer = null;
            _catalogStatus = id == "NONE" || (layer != null && (resolution == 512 || resolution == 1024 || resolution == 2048)) ? "ready" : "rejected: unbekannte Ebene oder Auflösung";
            string answer = _catalogStatus == "ready" && layer != null ? (layer.Native != null && resolution >= 1024 ? WriteNative(layer, sequence, resolution, t) : WriteRaster(layer, sequence, resolution, t)) : _catalogStatus;
            WriteCatalog();
            Console.WriteLine("layer request {0}: {1} @ {2} -> {3}", sequence, id, resolution, answer);
        }

        private string WriteRaster(LayerSpec layer, long request, int resolution, double t)
        {
            long sequence = ++_rasterSequence;
            string file = "layer_" + (_rasterSlotB ? "B" : "A") + ".dat";
            _rasterSlotB = !_rasterSlotB;
            var s = new StringBuilder(Format("WF_LAYER 1\nsequence {0}\nrequestSequence {1}\nmapId {2}\nsessionId {3}\nlayerId {4}\nwidth {5}\nheight {5}\nlegendRevision 1\nbounds 0 0 1 1\nDATA\n", sequence, request, MapId, _sessionId, layer.Id, resolution));
            for (int y = 0; y < resolution; y++) Row(s, y, 0, resolution, x => layer.ClassAt((x + .5) / resolution, (y + .5) / resolution, t));
            Write(file, s.Append("END ").Append(sequence).Append('\n').ToString());
            if (layer.Id == "VANILLA_GROWTH") { _deltaLayer = layer.Id; _deltaBase = sequence; _deltaSequence = 0; _deltaResolution = resolution; _deltaEdge = HarvestEdge(t); _nextDelta = t + 2; }
            return file + " sequence " + sequence;
        }

        // Growth deltas: the rows of field 1 harvested since the last raster or delta (the whole field when the
        // harvest starts over).
        private void WriteDelta(double t)
        {
            double edge = HarvestEdge(t), from = edge < _deltaEdge ? FieldOne.Min(p => p.V) : _deltaEdge, to = edge < _deltaEdge ? FieldOne.Max(p => p.V) : edge;
            int r = _deltaResolution, x0 = (int)(FieldOne.Min(p => p.U) * r), y0 = (int)(from * r);
            int width = (int)Math.Ceiling(FieldOne.Max(p => p.U) * r) - x0, height = Math.Max(1, (int)Math.Ceiling(to * r) - y0);
            _deltaSequence++; _deltaEdge = edge;
            var s = new StringBuilder(Format("WF_DELTA 1\nsequence {0}\nbaseSequence {1}\nrequestSequence {2}\nmapId {3}\nsessionId {4}\nlayerId {5}\nwidth {6}\nheight {6}\nx {7}\ny {8}\nrectWidth {9}\nrectHeight {10}\nlegendRevision 1\nDATA\n",
                _deltaSequence, _deltaBase, _handledRequest, MapId, _sessionId, _deltaLayer, r, x0, y0, width, height));
            for (int y = 0; y < height; y++) Row(s, y, x0, width, x => Growth((x + .5) / r, (y + y0 + .5) / r, t));
            Write("layer_delta_" + (_deltaSlotB ? "B" : "A") + ".dat", s.Append("END ").Append(_deltaSequence).Append('\n').ToString());
            _deltaSlotB = !_deltaSlotB;
        }

        private static void Row(StringBuilder s, int y, int x0, int width, Func<int, int> value)
        {
            s.Append("ROW ").Append(y).Append(' ');
            for (int x = 0; x < width;)
            {
                int v = value(x0 + x), end = x + 1;
                while (end < width && value(x0 + end) == v) end++;
                s.Append(x == 0 ? "" : ",").Append(v).Append(':').Append(end - x);
                x = end;
            }
            s.Append('\n');
        }

        // Native export: the game's own maps (PF GRLE value + cover; vanilla GDM fruits with type index + ground map)
        // copied into the slot, then the manifest; vanilla manifests carry 64 sample points of the expected classes.
        private string WriteNative(LayerSpec layer, long request, int resolution, double t)
        {
            var clock = Stopwatch.StartNew();
            string slot = _nativeSlotB ? "B" : "A";
            _nativeSlotB = !_nativeSlotB;
            long sequence = ++_rasterSequence;
            bool pf = layer.Id == "PF_NITROGEN";
            string extension = pf ? ".grle" : ".gdm", valueFile = "native_value_" + slot + extension, otherFile = (pf ? "native_cover_" : "native_aux_") + slot + extension;
            byte[][] files = _nativeFiles[layer.Id];
            WriteBytes(valueFile, files[0]);
            WriteBytes(otherFile, files[1]);
            var validation = new StringBuilder();
            if (!pf)
                for (int i = 0; i < 64; i++)
                {
                    double u = i < 32 ? .23 + .25 * (i % 8) / 7 : .57 + .26 * (i % 8) / 7, v = (i < 32 ? .27 : .6) + .07 * (i / 8 % 4) / 3;
                    int x = (int)(u * resolution), y = (int)(v * resolution);
                    // The centre of the source pixel that the game samples for target cell c.
                    Func<int, int, double> source = (c, size) => ((int)((long)(2 * c + 1) * size / (2 * resolution)) + .5) / size;
                    int classValue = CropClass(CropRaw(source(x, 2048), source(y, 2048)), CropGround(source(x, 1024), source(y, 1024)));
                    validation.Append(Tag("validation", true, "x", x, "y", y, "classValue", classValue));
                }
            // The timing covers only copying the prebuilt bytes and sampling the validation
            // points, because the maps were encoded once before the loop. Every export of a layer
            // in a session therefore carries identical map data, whatever time has passed.
            var attributes = new List<object> { "schemaVersion", 1, "complete", true, "dataSource", layer.Native.Substring(12, layer.Native.IndexOf('"', 12) - 12), "sequence", sequence, "requestSequence", request, "mapId", MapId, "sessionId", _sessionId, "layerId", layer.Id,
                "legendRevision", 1, "width", resolution, "height", resolution, "totalExportMs", Math.Round(clock.Elapsed.TotalMilliseconds, 3), "bounds", "0 0 1 1", "valueFile", valueFile };
            attributes.AddRange(pf ? new object[] { "coverFile", otherFile } : new object[] { "auxFile", otherFile, "validationCount", 64 });
            Write("native_layer_" + slot + ".xml", Tag("nativeLayer", false, attributes.ToArray()) + validation + "</nativeLayer>\n");
            return "native_layer_" + slot + ".xml sequence " + sequence + (_corrupt ? " (corrupt " + valueFile + ")" : "");
        }

        private byte[][] NativeFiles(string layerId)
        {
            if (layerId == "PF_NITROGEN")
            {
                byte[] value = new byte[1024 * 1024], cover = new byte[1024 * 1024];
                for (int i = 0; i < value.Length; i++) { double u = (i % 1024 + .5) / 1024, v = (i / 1024 + .5) / 1024; value[i] = (byte)NitrogenRaw(u, v); cover[i] = (byte)NitrogenCover(u, v); }
                return new[] { Formats.Grle(1024, 1024, value, _corrupt), Formats.Grle(1024, 1024, cover, false) };
            }
            else
            {
                uint[] value = new uint[2048 * 2048], ground = new uint[1024 * 1024];
                for (int i = 0; i < value.Length; i++) value[i] = CropRaw((i % 2048 + .5) / 2048, (i / 2048 + .5) / 2048);
                for (int i = 0; i < ground.Length; i++) ground[i] = CropGround((i % 1024 + .5) / 1024, (i / 1024 + .5) / 1024);
                return new[] { Formats.Gdm(2048, 10, new[] { 5 }, 5, value, _corrupt), Formats.Gdm(1024, 4, new int[0], 0, ground, false) };
            }
        }

        // ---- the made-up farm: two fields, growth, pH, nitrogen and the native maps behind them ----
        private static bool Inside((double U, double V)[] polygon, double u, double v)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].V > v) != (polygon[j].V > v) && u < (polygon[j].U - polygon[i].U) * (v - polygon[i].V) / (polygon[j].V - polygon[i].V) + polygon[i].U) inside = !inside;
            return inside;
        }

        private static bool Plowed(double u, double v) { return v > .66; }

        private static double HarvestEdge(double t) { return .26 + t % 300 / 300 * .1; }

        private static int Growth(double u, double v, double t)
        {
            if (Inside(FieldOne, u, v)) return v < HarvestEdge(t) ? 4 : 3;
            if (Inside(FieldTwo, u, v)) return Plowed(u, v) ? 5 : v < .625 ? 1 : 2;
            return 0;
        }

        private static int Ph(double u, double v, double t)
        {
            if (!Inside(FieldOne, u, v) && !Inside(FieldTwo, u, v)) return 0;
            double ph = 6.0 + .55 * Math.Sin(u * 31 + 1) + .45 * Math.Cos(v * 27);
            return 1 + Math.Max(0, Math.Min(4, (int)Math.Round((ph - 5.0) / .5)));
        }

        // PF nitrogen bit vector: channels 1-3 hold the level 1..5, channel 0 an unrelated bit the mask must drop.
        private static int NitrogenRaw(double u, double v)
        {
            if (!Inside(FieldOne, u, v) && !Inside(FieldTwo, u, v)) return 0;
            int level = Math.Max(1, Math.Min(5, (int)(3 + 2.4 * Math.Sin(u * 17) * Math.Cos(v * 13 + .5))));
            return level << 1 | (((int)(u * 64) + (int)(v * 64)) & 1);
        }

        // PF cover map: 0 no field, 1 not sampled, 2 analysed, 3 sample taken (in the lab).
        private static int NitrogenCover(double u, double v)
        {
            if (Inside(FieldOne, u, v)) return u > .42 && v < .3 ? 3 : 2;
            if (Inside(FieldTwo, u, v)) return u < .72 ? 2 : 1;
            return 0;
        }

        private static int NitrogenClass(int raw, int cover) { return cover == 3 ? 7 : cover == 1 ? 6 : cover == 2 ? raw >> 1 & 7 : 0; }

        // Fruits density map: low 5 bits the fruit type (7 wheat, 8 canola), above them the growth state 1..7.
        private static uint CropRaw(double u, double v)
        {
            if (Inside(FieldOne, u, v)) return 7u | (uint)(1 + (int)((u + v) * 60) % 7) << 5;
            if (Inside(FieldTwo, u, v) && !Plowed(u, v)) return 8u | (uint)(1 + (int)((u - v + 1) * 60) % 7) << 5;
            return 0;
        }

        // Ground map (field mask): 0 outside fields, 1 field ground, 2 plowed.
        private static uint CropGround(double u, double v) { return Inside(FieldOne, u, v) ? 1u : Inside(FieldTwo, u, v) ? (Plowed(u, v) ? 2u : 1u) : 0u; }

        private static int CropClass(uint raw, uint ground)
        {
            if ((ground & 7) == 2) return 7;
            uint type = raw & 31, state = raw >> 5 & 7;
            if ((type != 7 && type != 8) || state == 0) return 0;
            return (type == 7 ? 0 : 3) + (state <= 2 ? 1 : state <= 6 ? 2 : 3);
        }

        // ---- map overview (the game's overview.dds, here drawn at run time) ----
        private static byte[] DrawOverview(int size)
        {
            var rgb = new byte[size * size * 3];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    double u = (x + .5) / size, v = (y + .5) / size, shade = 10 * Math.Sin(u * 23) * Math.Cos(v * 19);
                    (double r, double g, double b) c = (92 + shade, 138 + shade, 62);
                    if (u > .84 && u < .96 && v > .08 && v < .42 || (u - .1) * (u - .1) + (v - .2) * (v - .2) < .006) c = ((x / 3 + y / 3) % 4 == 0 ? 30 : 42, (x / 3 + y / 3) % 4 == 0 ? 62 : 82, 36);
                    if ((u - .18) * (u - .18) / 1.6 + (v - .8) * (v - .8) < .005) c = (58, 108, 160);
                    if (Math.Abs(v - .5) < .006 || Math.Abs(u - .52) < .006) c = (122, 120, 112);
                    if (u > .40 && u < .49 && v > .54 && v < .64) c = (150, 142, 122);
                    if (u > .41 && u < .44 && v > .555 && v < .59 || u > .455 && u < .48 && v > .6 && v < .625) c = (166, 62, 48);
                    if ((u - .7) * (u - .7) + (v - .3) * (v - .3) < .0005) c = (196, 196, 190);
                    if (Inside(FieldOne, u, v) || Inside(FieldTwo, u, v)) c = (x + y) / 3 % 2 == 0 ? (128, 102, 62) : (116, 92, 56);
                    int i = (y * size + x) * 3;
                    rgb[i] = (byte)c.r; rgb[i + 1] = (byte)c.g; rgb[i + 2] = (byte)c.b;
                }
            return rgb;
        }

        // ---- writing ----
        private XElement Load(string name)
        {
            using (var stream = new FileStream(Path.Combine(_folder, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return XElement.Load(stream);
        }

        private void Write(string name, string text) { WriteBytes(name, new UTF8Encoding(false).GetBytes(text)); }

        // Temp file + rename, as the mod does, so that the program never sees a half-written file.
        private void WriteBytes(string name, byte[] bytes)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, true);
        }

        private static string Format(string format, params object[] values) { return string.Format(Invariant, format, values); }

        private static string Tag(string name, bool close, params object[] pairs)
        {
            var s = new StringBuilder("<").Append(name);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                object value = pairs[i + 1];
                string text = value is bool flag ? (flag ? "true" : "false") : value is double number ? number.ToString("0.########", Invariant) : Convert.ToString(value, Invariant);
                s.Append(' ').Append(pairs[i]).Append("=\"").Append(SecurityElement.Escape(text)).Append('"');
            }
            return s.Append(close ? "/>" : ">").ToString();
        }
    }
}
