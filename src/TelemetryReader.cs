/*
 * Reads telemetry snapshots from a directory that holds two slot files and returns the one with
 * the higher sequence number. Each slot caches its last successful parse, keyed by the file's
 * write time and length. An unchanged file is therefore not parsed again, and a read that fails or
 * is torn falls back to the cached snapshot. When the publication version is above zero, a
 * separate commit file must name the same session, sequence and slot both before and after the
 * slot is read. Parse validates strictly and throws on bad input, and helper data is attached to
 * the chosen snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BelreTo
{
    internal sealed class TelemetryReader
    {
        private string _directory;
        private readonly SlotState _slotA = new SlotState();
        private readonly SlotState _slotB = new SlotState();
        private readonly HelperMonitorReader _helpers = new HelperMonitorReader();
        /// <summary>
        /// Slot files written at or before this UTC instant are ignored. The default MinValue lets
        /// any file through.
        /// </summary>
        private DateTime _minimumWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Holds a slot file's write ticks and length from the last accepted parse, together with
        /// that parse. Reset clears the signature so the next read parses the file again.
        /// </summary>
        private sealed class SlotState { public bool HasSignature; public long WriteTicks; public long Length; public TelemetrySnapshot LastValid; public void Reset() { HasSignature = false; WriteTicks = 0; Length = 0; LastValid = null; } }
        public TelemetryReader(string directory) { SetDirectory(directory); }
        public string DirectoryPath { get { return _directory; } }
        /// <summary>
        /// Checks only that a slot file exists. It says nothing about whether the file parses.
        /// </summary>
        public bool HasSnapshotFiles { get { return File.Exists(Path.Combine(_directory, "telemetry_A.xml")) || File.Exists(Path.Combine(_directory, "telemetry_B.xml")); } }
        /// <summary>
        /// Uses a throwaway reader with an empty cache and no write cutoff. The directory counts as
        /// ready only if some slot parses and passes the commit check right now.
        /// </summary>
        internal static bool IsDirectoryReady(string directory) { if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return false; return new TelemetryReader(directory).ReadBest() != null; }
        /// <summary>
        /// Returns true only when session_state.xml has a sessionState root with schemaVersion 1,
        /// the given sessionId and state "ended". Any read or XML error gives false, and so does a
        /// document over 4096 characters, because that limit raises XmlException.
        /// </summary>
        public bool IsSessionEnded(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            try
            {
                string path = Path.Combine(_directory, "session_state.xml");
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 }))
                {
                    XElement root = XDocument.Load(reader).Root;
                    return root != null && root.Name.LocalName == "sessionState" && (string)root.Attribute("schemaVersion") == "1" && (string)root.Attribute("sessionId") == sessionId && (string)root.Attribute("state") == "ended";
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (XmlException) { return false; }
        }
        /// <summary>
        /// Null becomes an empty string, which makes the file names resolve against the current
        /// directory. All caches are cleared because their signatures describe files in the old
        /// directory.
        /// </summary>
        public void SetDirectory(string directory) { _directory = directory ?? ""; _slotA.Reset(); _slotB.Reset(); _helpers.Reset(); }
        public TelemetrySnapshot ReadBest()
        {
            TelemetrySnapshot a = ReadSlot(Path.Combine(_directory, "telemetry_A.xml"), _slotA);
            TelemetrySnapshot b = ReadSlot(Path.Combine(_directory, "telemetry_B.xml"), _slotB);
            // If both slots are present, A wins a tie. For example, A at sequence 7 and B at 9
            // gives B, while 9 and 9 gives A. If only one slot is present, that one is returned.
            TelemetrySnapshot best = a == null ? b : (b == null ? a : (a.Sequence >= b.Sequence ? a : b));
            // The result may be the cached LastValid instance itself, so its Helpers value is
            // replaced on every call.
            if (best != null) best.Helpers = _helpers.Read(_directory, best);
            return best;
        }
        /// <summary>
        /// DateTimeKind.Unspecified is treated as local time by ToUniversalTime. Both slots are
        /// reset so the next read reparses instead of reusing a cached snapshot.
        /// </summary>
        public void RequireFreshWritesAfter(DateTime utc)
        {
            _minimumWriteUtc = utc.ToUniversalTime();
            _slotA.Reset(); _slotB.Reset();
        }
        private TelemetrySnapshot ReadSlot(string path, SlotState slot)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) { slot.Reset(); return null; }
                // A file exactly at the cutoff is also rejected. Resetting the slot drops any
                // cached snapshot from before the cutoff.
                if (fi.LastWriteTimeUtc <= _minimumWriteUtc) { slot.Reset(); return null; }
                long ticks = fi.LastWriteTimeUtc.Ticks;
                long length = fi.Length;
                // If the write ticks and length are unchanged, the cached result is returned
                // without any I/O or commit check.
                if (slot.HasSignature && slot.WriteTicks == ticks && slot.Length == length) return slot.LastValid;
                string preCommit = ReadCommit();
                byte[] bytes = StableXml.ReadBytes(path, 16 * 1024 * 1024, "telemetry");
                // If no bytes come back, the cached result is kept and the signature stays as it
                // was, so the next call tries the read again.
                if (bytes == null) return slot.LastValid;
                TelemetrySnapshot parsed;
                using (MemoryStream ms = new MemoryStream(bytes, false)) parsed = Parse(ms);
                if (parsed.PublicationVersion > 0)
                {
                    // The expected commit string is built from the parsed data. For example,
                    // session "s1", sequence 42 and file telemetry_B.xml give "s1|42|B". The
                    // invariant culture keeps the digits plain.
                    string expectedCommit = parsed.SessionId + "|" + parsed.Sequence.ToString(CultureInfo.InvariantCulture) + "|" + (Path.GetFileName(path) == "telemetry_A.xml" ? "A" : "B");
                    // Both commit reads must equal the expected string. Otherwise the parse is
                    // discarded and the slot keeps its previous result.
                    if (preCommit != expectedCommit || ReadCommit() != expectedCommit) return slot.LastValid;
                }
                fi.Refresh();
                // If the file changed while it was being read, the parse is discarded. The old
                // signature remains, so the next call reads the file again.
                if (!fi.Exists || fi.LastWriteTimeUtc.Ticks != ticks || fi.Length != length) return slot.LastValid;
                slot.HasSignature = true; slot.WriteTicks = ticks; slot.Length = length; slot.LastValid = parsed; return parsed;
            }
            catch (XmlException) { return slot.LastValid; }
            catch (Exception ex) { AppLog.WriteRateLimited("parser:" + path + ":" + ex.GetType().Name, "Snapshot ignoriert (" + Path.GetFileName(path) + "): " + ex.Message, TimeSpan.FromSeconds(10)); return slot.LastValid; }
        }
        /// <summary>
        /// Returns "sessionId|sequence|slot", or null on I/O, access or XML errors. A missing
        /// attribute joins as an empty part, so the result cannot equal the expected string, whose
        /// session id is never blank. Other exceptions propagate to ReadSlot.
        /// </summary>
        private string ReadCommit()
        {
            try
            {
                byte[] bytes = StableXml.ReadBytes(Path.Combine(_directory, "telemetry_commit.xml"), 4096, "telemetryCommit");
                if (bytes == null) return null;
                XElement el = StableXml.Parse(bytes);
                return (string)el.Attribute("sessionId") + "|" + (string)el.Attribute("sequence") + "|" + (string)el.Attribute("slot");
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (XmlException) { return null; }
        }

        public static TelemetrySnapshot Parse(Stream stream)
        {
            // DTDs are prohibited, and the character cap matches the 16 MiB byte limit used when
            // reading slots.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true, IgnoreWhitespace = true, MaxCharactersInDocument = 16L * 1024L * 1024L };
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(stream, settings)) doc = XDocument.Load(reader, LoadOptions.None);
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "telemetry") throw new InvalidDataException("Ungültiges Wurzelelement");
            TelemetrySnapshot snap = new TelemetrySnapshot { PrecisionFarmingStatus = (string)root.Attribute("precisionFarmingStatus"), MinimapPlusActiveLayer = (string)root.Attribute("minimapPlusActiveLayer"), MinimapPlusAvailable = (string)root.Attribute("minimapPlusAvailable") == "true" };
            // A missing publicationVersion gives 0, which turns off the commit check in ReadSlot.
            snap.PublicationVersion = (int?)root.Attribute("publicationVersion") ?? 0;
            snap.HelperMonitorSupported = (string)root.Attribute("helperMonitorSupported") == "true";
            // A missing sourceMode defaults to "desktop". Any value other than desktop or
            // dedicated is rejected.
            snap.SourceMode = (string)root.Attribute("sourceMode") ?? "desktop";
            if (snap.SourceMode != "desktop" && snap.SourceMode != "dedicated") throw new InvalidDataException("Unbekannter sourceMode " + snap.SourceMode);
            snap.SchemaVersion = Required(root, "schemaVersion");
            snap.SessionId = Required(root, "sessionId");
            // bool.Parse accepts "true" or "false" in any letter case. Anything else throws
            // FormatException rather than InvalidDataException.
            snap.IsMultiplayer = bool.Parse(Required(root, "isMultiplayer"));
            if (snap.SchemaVersion != "1") throw new InvalidDataException("Nicht unterstützte schemaVersion " + snap.SchemaVersion);
            snap.Sequence = ParseLong(Required(root, "sequence"), "sequence");
            snap.Timestamp = ParseLong(Required(root, "timestamp"), "timestamp");
            if (snap.Sequence < 0 || snap.Timestamp < 0) throw new InvalidDataException("Negative sequence/timestamp");
            XElement map = RequiredElement(root, "map");
            // The world sizes must be finite and, per the next check, strictly positive.
            snap.Map = new MapData { Id = Required(map, "id"), Name = Required(map, "name"), ImageFilename = Required(map, "imageFilename"), WorldSizeX = ParseFiniteDouble(Required(map, "worldSizeX"), "worldSizeX"), WorldSizeZ = ParseFiniteDouble(Required(map, "worldSizeZ"), "worldSizeZ") };
            if (snap.Map.WorldSizeX <= 0 || snap.Map.WorldSizeZ <= 0) throw new InvalidDataException("Ungültige Weltgröße");
            XElement local = root.Elements().FirstOrDefault(e => e.Name.LocalName == "localPlayer");
            // The game's own player name is kept in LocalPlayerGameName, and the display name
            // becomes "Du". Speed is required only here. The element may be absent only in
            // dedicated mode.
            if (local != null) { snap.LocalPlayer = ParseMarker(local, MarkerKind.LocalPlayer, null); snap.LocalPlayerGameName = snap.LocalPlayer.Name; snap.LocalPlayer.Name = "Du"; snap.LocalPlayer.Speed = ParseFiniteDouble(Required(local, "speed"), "speed"); }
            else if (snap.SourceMode != "dedicated") throw new InvalidDataException("Element fehlt: localPlayer");
            XElement others = root.Elements().FirstOrDefault(e => e.Name.LocalName == "otherPlayers");
            if (others != null) foreach (XElement p in others.Elements().Where(e => e.Name.LocalName == "player")) snap.OtherPlayers.Add(ParseMarker(p, MarkerKind.OtherPlayer, null));
            XElement vehicles = root.Elements().FirstOrDefault(e => e.Name.LocalName == "vehicles");
            if (vehicles != null) foreach (XElement v in vehicles.Elements().Where(e => e.Name.LocalName == "vehicle")) snap.Vehicles.Add(ParseMarker(v, MarkerKind.Vehicle, null));
            XElement farms = RequiredElement(root, "farms");
            // Farm ids must be unique, and the first duplicate aborts the whole parse.
            if (farms != null) { HashSet<int> ids = new HashSet<int>(); foreach (XElement f in farms.Elements().Where(e => e.Name.LocalName == "farm")) { FarmData farm = new FarmData { Id = ParseInt(Required(f, "id"), "farm.id"), Name = Required(f, "name"), Color = LayerFiles.ColorValue(Required(f, "color")) }; if (!ids.Add(farm.Id)) throw new InvalidDataException("Doppelte Farm-ID " + farm.Id); snap.Farms.Add(farm); } }
            XElement env = root.Elements().FirstOrDefault(e => e.Name.LocalName == "environment");
            // If balance is absent or empty, Balance keeps its default; a value that is present
            // but invalid throws. CurrencySymbol is "" when absent.
            if (env != null) { snap.Environment = new EnvironmentData { WeatherType = Required(env, "weatherType"), Temperature = ParseFiniteDouble(Required(env, "temperature"), "temperature"), Date = Required(env, "date"), Year = ParseInt(Required(env, "year"), "year"), Time = Required(env, "time") }; string balance = Optional(env, "balance"); if (balance != "") snap.Environment.Balance = ParseFiniteDouble(balance, "balance"); snap.Environment.CurrencySymbol = Optional(env, "currencySymbol"); }
            // Player and vehicle ids must each be unique within their own list, compared ordinally
            // and case-sensitively. Both lists are checked only after all markers are parsed.
            EnsureUniqueIds(snap.OtherPlayers, "player"); EnsureUniqueIds(snap.Vehicles, "vehicle"); LocalVehicleHud.Parse(snap, root); ContractMonitor.Parse(snap, root); return snap;
        }
        private static MarkerData ParseMarker(XElement element, MarkerKind kind, string fixedId)
        {
            // Every call here passes null for fixedId, so the id attribute is required. Vehicles
            // take their name from displayName, and other markers take it from name.
            MarkerData m = new MarkerData { Kind = kind, Id = fixedId ?? Required(element, "id"), Name = kind == MarkerKind.Vehicle ? Optional(element, "displayName") : Optional(element, "name") };
            // A blank name is rejected only for other players. For the local player and vehicles,
            // a missing name becomes "".
            if (kind == MarkerKind.OtherPlayer && string.IsNullOrWhiteSpace(m.Name)) throw new InvalidDataException("Spielername fehlt");
            m.SourceType = Required(element, "sourceType"); m.WorldX = ParseFiniteDouble(Required(element, "worldX"), "worldX"); m.WorldZ = ParseFiniteDouble(Required(element, "worldZ"), "worldZ"); m.Rotation = ParseFiniteDouble(Required(element, "rotation"), "rotation"); m.MapRotation = ParseFiniteDouble(Required(element, "mapRotation"), "mapRotation"); m.MapU = ParseFiniteDouble(Required(element, "mapU"), "mapU"); m.MapV = ParseFiniteDouble(Required(element, "mapV"), "mapV");
            // The bounds are inclusive. For example, 1.0 is accepted and 1.0001 throws.
            if (m.MapU < 0 || m.MapU > 1 || m.MapV < 0 || m.MapV > 1) throw new InvalidDataException("Kartenkoordinate außerhalb 0..1");
            ValidateSourceType(m); m.FarmId = ParseInt(Required(element, "farmId"), "farmId"); m.IconSlice = Required(element, "iconSlice"); m.CurrentVehicleId = Optional(element, "currentVehicleId");
            // If aiActive or enterable is missing or not a valid boolean, the property keeps its
            // default.
            bool ai; if (bool.TryParse(Optional(element, "aiActive"), out ai)) m.IsAiActive = ai;
            bool enterable; if (bool.TryParse(Optional(element, "enterable"), out enterable)) m.IsEnterable = enterable;
            return m;
        }
        /// <summary>
        /// A local player must be on foot or in a vehicle, and a vehicle must be a vehicle hotspot.
        /// Every other kind must use one of the three player source types.
        /// </summary>
        private static void ValidateSourceType(MarkerData marker)
        {
            bool ok = marker.Kind == MarkerKind.LocalPlayer ? (marker.SourceType == "localPlayerOnFoot" || marker.SourceType == "localPlayerVehicle") :
                marker.Kind == MarkerKind.Vehicle ? marker.SourceType == "vehicleHotspot" :
                (marker.SourceType == "otherPlayerHotspot" || marker.SourceType == "serverPlayerOnFoot" || marker.SourceType == "serverPlayerVehicle");
            if (!ok) throw new InvalidDataException("Ungültiger sourceType " + marker.SourceType);
        }
        private static void EnsureUniqueIds(IEnumerable<MarkerData> markers, string kind)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (MarkerData marker in markers) if (!ids.Add(marker.Id)) throw new InvalidDataException("Doppelte " + kind + "-ID " + marker.Id);
        }
        private static XElement RequiredElement(XElement parent, string name) { XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == name); if (child == null) throw new InvalidDataException("Element fehlt: " + name); return child; }
        /// <summary>
        /// A value made only of whitespace counts as missing. A valid value is returned untrimmed.
        /// </summary>
        private static string Required(XElement element, string name) { XAttribute a = element.Attribute(name); if (a == null || string.IsNullOrWhiteSpace(a.Value)) throw new InvalidDataException("Attribut fehlt: " + name); return a.Value; }
        private static string Optional(XElement element, string name) { XAttribute a = element.Attribute(name); return a == null ? "" : a.Value; }
        /// <summary>
        /// Under the invariant culture, "1.5" and "2e3" parse but "1,5" fails. Values such as "NaN"
        /// or "Infinity" may parse, but they are rejected afterwards.
        /// </summary>
        private static double ParseFiniteDouble(string value, string field) { double d; if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidDataException("Ungültige Zahl in " + field); return d; }
        /// <summary>
        /// Leading and trailing whitespace and a sign are allowed. A decimal point or a value that
        /// overflows a long makes TryParse fail, which throws.
        /// </summary>
        private static long ParseLong(string value, string field) { long d; if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out d)) throw new InvalidDataException("Ungültige Ganzzahl in " + field); return d; }
        private static int ParseInt(string value, string field) { int d; if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out d)) throw new InvalidDataException("Ungültige Ganzzahl in " + field); return d; }
    }
}
