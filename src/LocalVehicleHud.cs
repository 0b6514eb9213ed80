/*
 * Turns a telemetry XML root into local-vehicle HUD data and GPS lines on a snapshot, writes them
 * out as JSON, and formats them as display text. Parse and AppendLocalJson share one gate: the
 * snapshot must be in desktop mode with a local player whose source type is localPlayerVehicle.
 * Parse copies raw attributes into string dictionaries and fill lists. It runs NormalizeIdentity
 * to drop duplicate fills and implements before storing the result. The text helpers read values
 * through Value and Number, so absent or unparseable attributes become empty text or defaults
 * instead of exceptions.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace BelreTo
{
    /// <summary>
    /// Role comes straight from XML, color is a "#rrggbb" string built in Parse, and each point is
    /// a two-element [u, v] array.
    /// </summary>
    internal sealed class LocalGpsLine { public string role; public string color; public List<double[]> points = new List<double[]>(); }
    /// <summary>
    /// String fields hold raw attribute text and may be null; level and capacity fall back to 0,
    /// and tonnesPerLiter stays null unless the attribute is a positive number.
    /// </summary>
    internal sealed class LocalFill {
        public string name, info, nativeUnit, objectId, fillUnitIndex, fillTypeId;
        public double level, capacity;
        public double? tonnesPerLiter;
        public bool isStep, maxReached;
    }
    /// <summary>
    /// Public lowercase fields are what JavaScriptSerializer emits, so renaming one changes the
    /// JSON keys.
    /// </summary>
    internal sealed class LocalVehicleHudData {
        public Dictionary<string, string> values = new Dictionary<string, string>();
        public List<LocalFill> fills = new List<LocalFill>(), selectedFills = new List<LocalFill>();
        public List<Dictionary<string, string>> implements = new List<Dictionary<string, string>>(), schema = new List<Dictionary<string, string>>(), extensions = new List<Dictionary<string, string>>();
        public List<string> vanillaVehicleText = new List<string>(), vanillaInformationText = new List<string>();
    }

    internal static class LocalVehicleHud
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// HUD data is stored only when the element's vehicleId equals the player's
        /// CurrentVehicleId; otherwise snapshot.LocalVehicleHud is left untouched, but GPS lines
        /// are still appended.
        /// </summary>
        public static void Parse(TelemetrySnapshot snapshot, XElement root)
        {
            if (snapshot.SourceMode != "desktop" || snapshot.LocalPlayer == null || snapshot.LocalPlayer.SourceType != "localPlayerVehicle") return;
            var e = root.Element("localVehicleHud");
            if (e != null && (string)e.Attribute("vehicleId") == snapshot.LocalPlayer.CurrentVehicleId)
            {
                LocalVehicleHudData data = new LocalVehicleHudData();
                foreach (var a in e.Attributes()) data.values[a.Name.LocalName] = a.Value;
                // Set after the attribute loop, so it overrides any incoming attribute named
                // uiLanguage.
                data.values["uiLanguage"] = UiText.Language;
                data.fills = ReadFills(e.Element("fills"));
                data.selectedFills = ReadFills(e.Element("selectedFills"));
                foreach (var item in e.Elements("implement")) data.implements.Add(item.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
                // Runs once fills, selected fills and implements exist, because it deduplicates
                // across all three and compares implements with values["vehicleId"].
                NormalizeIdentity(data);
                foreach (var schemaElement in e.Elements("schema")) data.schema.Add(schemaElement.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
                foreach (var extension in e.Elements("extension")) data.extensions.Add(extension.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
                // Entries with an empty or missing text are skipped; group "information" goes to
                // the information list and any other group, or none, to the vehicle list.
                foreach (var item in e.Elements("vanillaText")) {
                    string text = (string)item.Attribute("text");
                    if (string.IsNullOrEmpty(text)) continue;
                    (((string)item.Attribute("group")) == "information" ? data.vanillaInformationText : data.vanillaVehicleText).Add(text);
                }
                snapshot.LocalVehicleHud = data;
            }
            foreach (var item in root.Elements("localGps").Elements("line"))
            {
                LocalGpsLine line = new LocalGpsLine { role = (string)item.Attribute("role") };
                int[] channels = new int[3];
                for (int i = 0; i < 3; i++)
                    channels[i] = (int)Math.Round(Math.Max(0, Math.Min(1, Number((string)item.Attribute("c" + (i + 1)), 0))) * 255);
                line.color = "#" + channels[0].ToString("x2") + channels[1].ToString("x2") + channels[2].ToString("x2");
                foreach (var p in item.Elements("point"))
                {
                    double u = Number((string)p.Attribute("u"), double.NaN), v = Number((string)p.Attribute("v"), double.NaN);
                    // A point with a missing or unparseable u or v is dropped, not defaulted.
                    if (!double.IsNaN(u) && !double.IsNaN(v)) line.points.Add(new[] { u, v });
                }
                // A line needs at least two surviving points to be drawable, so shorter lines are
                // discarded.
                if (line.points.Count > 1) snapshot.LocalGps.Add(line);
            }
        }
        private static List<LocalFill> ReadFills(XElement root)
        {
            List<LocalFill> fills = new List<LocalFill>();
            if (root == null) return fills;
            foreach (var e in root.Elements("fill"))
            {
                // NaN here marks an absent density so the next statements can map it, and zero or
                // negative values, to null.
                double density = Number((string)e.Attribute("tonnesPerLiter"), double.NaN);
                fills.Add(new LocalFill {
                    objectId = (string)e.Attribute("objectId"), fillUnitIndex = (string)e.Attribute("fillUnitIndex"), fillTypeId = (string)e.Attribute("fillTypeId"), name = (string)e.Attribute("name"), info = (string)e.Attribute("info"), nativeUnit = (string)e.Attribute("nativeUnit"),
                    level = Number((string)e.Attribute("level"), 0), capacity = Number((string)e.Attribute("capacity"), 0), tonnesPerLiter = double.IsNaN(density) || density <= 0 ? (double?)null : density,
                    isStep = (string)e.Attribute("isStep") == "true", maxReached = (string)e.Attribute("maxReached") == "true"
                });
            }
            return fills;
        }
        /// <summary>
        /// Parses with invariant culture, so "1.5" works and "1,5" fails. Null input, NaN and
        /// infinities all return the caller's fallback.
        /// </summary>
        internal static double Number(string value, double missing)
        {
            double result;
            return double.TryParse(value, NumberStyles.Float, Inv, out result) && !double.IsNaN(result) && !double.IsInfinity(result) ? result : missing;
        }
        internal static void NormalizeIdentity(LocalVehicleHudData data)
        {
            HashSet<string> fillUnits = new HashSet<string>(StringComparer.Ordinal);
            data.fills = data.fills.Where(f => string.IsNullOrEmpty(f.objectId) || string.IsNullOrEmpty(f.fillUnitIndex) || fillUnits.Add(f.objectId + "\u001F" + f.fillUnitIndex)).ToList();
            data.selectedFills = data.selectedFills.Where(f => string.IsNullOrEmpty(f.objectId) || string.IsNullOrEmpty(f.fillUnitIndex) || fillUnits.Add(f.objectId + "\u001F" + f.fillUnitIndex)).ToList();
            HashSet<string> objects = new HashSet<string>(StringComparer.Ordinal);
            string root = Value(data.values, "vehicleId");
            data.implements = data.implements.Where(item => (root == "" || Value(item, "objectId") != root) && (Value(item, "objectId") == "" || objects.Add(Value(item, "objectId")))).ToList();
        }

        /// <summary>
        /// Each fragment starts with a comma, so the caller must already have written an open JSON
        /// object with at least one property. A null LocalVehicleHud serializes as null.
        /// </summary>
        public static void AppendLocalJson(StringBuilder json, TelemetrySnapshot snapshot)
        {
            if (snapshot.SourceMode != "desktop" || snapshot.LocalPlayer == null || snapshot.LocalPlayer.SourceType != "localPlayerVehicle") return;
            // Raises the serializer limit to 16 MiB (16 × 1024 × 1024 characters).
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            json.Append(",\"localVehicleHud\":").Append(serializer.Serialize(snapshot.LocalVehicleHud));
            json.Append(",\"localGps\":").Append(serializer.Serialize(snapshot.LocalGps));
        }
        /// <summary>
        /// Converts level and capacity by a factor chosen from the display unit; any unit other
        /// than m³, kg or t uses factor 1. Example: 2500 of 10000 in "m³" with factor 0.001 gives
        /// "2.50 / 10.00 m³ (25 %)". Separators follow the current culture because N formats use
        /// it.
        /// </summary>
        public static string FillText(LocalFill fill, string unit)
        {
            string name = FillName(fill);
            // FillName blanks empty unknown fills, which would otherwise print a bare name-less
            // amount line.
            if (name == "" && fill.level <= 0) return ": 0 (0 %)";
            // Step fills are counts: the level is rounded up and no unit or percentage is shown.
            if (fill.isStep) return name + ": " + Math.Ceiling(fill.level).ToString("N0") + " / " + fill.capacity.ToString("N0") + (fill.info == null ? "" : " · " + fill.info);
            double factor = 1;
            if (unit == "m³") factor = 0.001;
            if (unit == "kg" || unit == "t") {
                // Mass units need a density; an empty fill still shows zero, but a non-empty one
                // shows a dash and a localized note.
                if (!fill.tonnesPerLiter.HasValue) return fill.level <= 0 ? name + ": 0 (0 %)" : name + ": — " + unit + " (" + UiText.Get("hudMassMissing") + ")";
                // Example: 0.0008 t/L in kg gives factor 0.8, so 1000 becomes 800 kg.
                factor = fill.tonnesPerLiter.Value * (unit == "kg" ? 1000 : 1);
            }
            // Floored so a nearly full tank shows 99 %, not 100 %; zero capacity shows 0 % instead
            // of dividing by zero.
            double percent = fill.capacity > 0 ? Math.Floor(fill.level * 100 / fill.capacity) : 0;
            return name + ": " + (fill.level * factor).ToString(unit == "L" || unit == "kg" ? "N0" : "N2") + " / " + (fill.capacity * factor).ToString(unit == "L" || unit == "kg" ? "N0" : "N2") + " " + unit + " (" + percent.ToString("0") + " %)" + (fill.maxReached ? " · Max." : "") + (fill.info == null ? "" : " · " + fill.info);
        }

        /// <summary>
        /// Builds the plain-text HUD in a fixed order. The name line and the hours/AI line are
        /// always added, even when their values are empty, and each other line appears only when
        /// its key is present.
        /// </summary>
        public static List<string> Lines(LocalVehicleHudData data, string unit)
        {
            List<string> lines = new List<string>();
            if (data == null) return lines;
            Func<string, string> value = key => data.values.ContainsKey(key) ? data.values[key] : "";
            lines.Add(value("name"));
            if (data.values.ContainsKey("speed")) lines.Add(Number(value("speed"), 0).ToString("0") + " " + value("speedUnit") + "    " + Number(value("rpm"), 0).ToString("0") + " RPM");
            if (data.values.ContainsKey("gear")) lines.Add("Gang " + value("gearGroup") + " " + value("gear") + (value("automatic") == "true" ? " · Automatik" : "") + (value("gearChanging") == "true" ? " · Wechsel" : "") + (value("neutralWarning") == "true" ? " · Neutralwarnung" : ""));
            if (data.values.ContainsKey("cruise")) lines.Add(UiText.Get("hudCruise") + " " + Number(value("cruise"), 0).ToString("0") + " " + value("speedUnit") + (value("cruiseActive") == "true" ? " · " + UiText.Get("hudActive") : ""));
            if (data.values.ContainsKey("gaugeValue")) lines.Add("Anzeige " + Number(value("gaugeValue"), 0).ToString("0") + " " + value("gaugeMode") + " · Bereich " + Number(value("gaugeMinimum"), 0).ToString("0") + "–" + Number(value("gaugeMaximum"), 0).ToString("0"));
            // repair is a 0–1 fraction defaulting to 1, so a missing value reads as 100 %.
            if (data.values.ContainsKey("fuel")) lines.Add((value("fuelLow") == "true" ? "Kraftstoff niedrig · " : "") + value("fuelType") + " " + Number(value("fuel"), 0).ToString("N0") + " / " + Number(value("fuelCapacity"), 0).ToString("N0") + " · Zustand " + (Number(value("repair"), 1) * 100).ToString("N0") + " %");
            // Only when fuel is absent, because the fuel line already carries the condition
            // percentage.
            if (data.values.ContainsKey("repair") && !data.values.ContainsKey("fuel")) lines.Add("Zustand " + (Number(value("repair"), 1) * 100).ToString("N0") + " %");
            if (value("repairLow") == "true") lines.Add("Zustand niedrig");
            // operatingTime is divided by 3,600,000, i.e. treated as milliseconds: 5,400,000 →
            // "1.5 h".
            lines.Add(UiText.Get("hudHours") + " " + (Number(value("operatingTime"), 0) / 3600000).ToString("0.0") + " h · " + value("aiMode") + " · " + AiStatus(data));
            lines.AddRange(data.fills.Select(f => FillText(f, unit)));
            lines.Add("Ausgewählt: " + value("selectedName"));
            lines.AddRange(data.selectedFills.Select(f => FillText(f, unit)));
            // A selected implement gets an arrow, others two spaces, so names stay aligned.
            foreach (var item in data.implements) lines.Add((item.ContainsKey("selected") && item["selected"] == "true" ? "▶ " : "  ") + (item.ContainsKey("name") ? item["name"] : "") + (item.ContainsKey("turnedOn") ? " · " + (item["turnedOn"] == "true" ? "Ein" : "Aus") : "") + (item.ContainsKey("lowered") ? " · " + (item["lowered"] == "true" ? "Abgesenkt" : "Angehoben") : "") + (item.ContainsKey("additionalText") ? " · " + item["additionalText"] : "") + (item.ContainsKey("sections") ? " · Teilbreiten " + item["sections"] : ""));
            if (data.vanillaVehicleText.Count > 0) { lines.Add("Vanilla-Anzeigen"); lines.AddRange(data.vanillaVehicleText); }
            if (data.vanillaInformationText.Count > 0) { lines.Add("Geräteinformationen"); lines.AddRange(data.vanillaInformationText); }
            return lines;
        }

        /// <summary>
        /// Turns a missing key into "" so callers can compare without null checks.
        /// </summary>
        internal static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }
        /// <summary>
        /// Any status other than "active" or "ready", including a missing one, reads as inactive.
        /// </summary>
        internal static string AiStatus(LocalVehicleHudData data)
        {
            string status = Value(data.values, "aiStatus");
            return UiText.Get(status == "active" ? "hudActive" : status == "ready" ? "hudReady" : "hudInactive");
        }
        /// <summary>
        /// An empty fill with type id "0" or the name "Unknown" (any case) gets a blank name; a
        /// null name also becomes "".
        /// </summary>
        internal static string FillName(LocalFill fill) { return fill.level <= 0 && ((fill.fillTypeId == "0" || string.Equals(fill.name, "Unknown", StringComparison.OrdinalIgnoreCase))) ? "" : fill.name ?? ""; }
        /// <summary>
        /// Always returns three rows, top to bottom, with higher gears above. Automatics always
        /// show D/N/R. Without a next gear, the current gear is centered, or moves to the top when
        /// two lower gears exist. Without a previous gear, the two next gears fill the rows above
        /// it.
        /// </summary>
        internal static string[] GearRows(LocalVehicleHudData data)
        {
            Dictionary<string, string> v = data.values;
            string gear = Value(v, "gear"), previous = Value(v, "previousGear"), next = Value(v, "nextGear"), previousPrevious = Value(v, "previousPreviousGear"), nextNext = Value(v, "nextNextGear");
            if (Value(v, "automatic") == "true") return new[] { "D", "N", "R" };
            if (next == "") return previous == "" ? new[] { "", gear, "" } : previousPrevious != "" ? new[] { gear, previous, previousPrevious } : new[] { "", gear, previous };
            return previous == "" ? new[] { nextNext, next, gear } : new[] { next, gear, previous };
        }
        /// <summary>
        /// Merges fills that share type id, step flag and info into one new entry, placed where the
        /// first of them appeared. Levels and capacities are summed, maxReached stays true only if
        /// every part had it, and density comes from the first part. Fills without a type id pass
        /// through as the same objects.
        /// </summary>
        internal static List<LocalFill> DisplayFills(LocalVehicleHudData data)
        {
            List<LocalFill> result = new List<LocalFill>();
            Dictionary<string, LocalFill> map = new Dictionary<string, LocalFill>();
            foreach (LocalFill fill in data.fills) {
                if (string.IsNullOrEmpty(fill.fillTypeId)) { result.Add(fill); continue; }
                string key = fill.fillTypeId + "\u001F" + fill.isStep + "\u001F" + fill.info; LocalFill sum;
                if (map.TryGetValue(key, out sum)) { sum.level += fill.level; sum.capacity += fill.capacity; sum.maxReached &= fill.maxReached; }
                else { sum = new LocalFill { name = FillName(fill), info = fill.info, nativeUnit = fill.nativeUnit, fillTypeId = fill.fillTypeId, level = fill.level, capacity = fill.capacity, tonnesPerLiter = fill.tonnesPerLiter, isStep = fill.isStep, maxReached = fill.maxReached }; map.Add(key, sum); result.Add(sum); }
            }
            return result;
        }
        /// <summary>
        /// Strips the "name: " prefix that FillText writes, so an empty nameless fill yields "0 (0
        /// %)".
        /// </summary>
        internal static string FillAmount(LocalFill fill, string unit)
        {
            string text = FillText(fill, unit); string prefix = FillName(fill) + ": ";
            return text.StartsWith(prefix, StringComparison.Ordinal) ? text.Substring(prefix.Length) : text;
        }
        /// <summary>
        /// Returns an empty string when the implement has no on/off, raised/lowered or additional
        /// text.
        /// </summary>
        internal static string ImplementText(Dictionary<string, string> item)
        {
            List<string> parts = new List<string>();
            if (item.ContainsKey("turnedOn")) parts.Add(UiText.Get(Value(item, "turnedOn") == "true" ? "hudOn" : "hudOff"));
            if (item.ContainsKey("lowered")) parts.Add(UiText.Get(Value(item, "lowered") == "true" ? "hudLowered" : "hudRaised"));
            if (!string.IsNullOrEmpty(Value(item, "additionalText"))) parts.Add(Value(item, "additionalText"));
            return string.Join(" · ", parts);
        }
        /// <summary>
        /// Each kind reads level, minimum and maximum in its own way; mix, wrap and yarder treat
        /// level as a fraction (0.456 → 45 % for mix and wrap). Unknown kinds return "".
        /// </summary>
        internal static string ExtensionText(Dictionary<string, string> item)
        {
            string kind = Value(item, "kind");
            double amount = Number(Value(item, "level"), 0), maximum = Number(Value(item, "maximum"), 0), minimum = Number(Value(item, "minimum"), 0);
            switch (kind) {
                case "mode": case "warning": return Value(item, "value");
                case "bales": return UiText.Get("hudBales") + "  " + amount.ToString("N0") + " / " + maximum.ToString("N0");
                // For width, maximum is printed as a percentage, and only when that attribute
                // exists.
                case "width": return UiText.Get("hudWidth") + "  " + amount.ToString("0.0") + " m" + (item.ContainsKey("maximum") ? " · " + maximum.ToString("0") + " %" : "");
                case "mix": return Value(item, "label") + "  " + Math.Floor(amount * 100).ToString("0") + " %  (" + Math.Round(minimum * 100).ToString("0") + "–" + Math.Round(maximum * 100).ToString("0") + " %)";
                case "wrap": return UiText.Get("hudWrapping") + "  " + Math.Floor(amount * 100).ToString("0") + " %";
                case "bunker": case "bale": return (kind == "bunker" ? UiText.Get("hudBunker") : UiText.Get("hudBale")) + "  " + amount.ToString("N0") + " / " + maximum.ToString("N0") + " L";
                case "yarder": return UiText.Get("hudYarder") + "  " + Math.Round(amount * 100).ToString("0") + " %" + (Value(item, "loaded") == "true" ? " · " + UiText.Get("hudLoaded") : "") + (Value(item, "followsLocal") == "true" ? " · " + UiText.Get("hudFollowingYou") : "");
                default: return "";
            }
        }
    }
}
