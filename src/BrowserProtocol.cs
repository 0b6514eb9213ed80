/*
 * Builds the JSON text the browser view receives, by hand with a StringBuilder. Serialize writes
 * the live snapshot of players and vehicles, SerializeLayers writes the layer list, and
 * SerializeFeatures writes field outlines, farmland markers, points of interest and bales. Each
 * returns a small inactive document that still carries the revision counters when there is no map
 * or no session. Values pass through the private String and Number helpers, which handle JSON
 * escaping and invariant number formatting, and colors pass through the Color helpers, which fall
 * back to white. SerializeClasses and FarmAppearanceSignature use JavaScriptSerializer instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BelreTo
{
    internal static class BrowserProtocol
    {
        /// <summary>
        /// The invariant culture keeps counters and numbers free of locale separators, so a decimal
        /// comma can never break the JSON.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static string Serialize(TelemetrySnapshot snapshot, long mapRevision, long featureRevision = 0,
                                       string localPlayerNameOverride = null, bool includeLocalVehicleData = false)
        {
            // With no snapshot or no map, the player and vehicle arrays are empty but both
            // revision counters are still reported.
            if (snapshot == null || snapshot.Map == null)
                return "{\"protocol\":1,\"active\":false,\"mapRevision\":" + mapRevision.ToString(Invariant)
                    + ",\"featureRevision\":" + featureRevision.ToString(Invariant)
                    + ",\"players\":[],\"vehicles\":[]}";

            var json = new StringBuilder(4096);
            json.Append("{\"protocol\":1,\"active\":true,\"session\":");
            String(json, snapshot.SessionId);
            // uiLanguage and the local vehicle, helper and contract sections are written only when
            // includeLocalVehicleData is set, so other callers get a smaller document without
            // them.
            if (includeLocalVehicleData)
            {
                json.Append(",\"uiLanguage\":");
                String(json, UiText.Language);
            }
            json.Append(",\"isMultiplayer\":").Append(snapshot.IsMultiplayer ? "true" : "false");
            // localFarmId is 0 when there is no local player.
            json.Append(",\"localFarmId\":").Append(snapshot.LocalPlayer == null ? 0 : snapshot.LocalPlayer.FarmId);
            // A null SourceMode is reported as desktop.
            json.Append(",\"sourceMode\":"); String(json, snapshot.SourceMode ?? "desktop");
            json.Append(",\"sequence\":").Append(snapshot.Sequence.ToString(Invariant));
            json.Append(",\"playerCount\":").Append(snapshot.PlayerCount);
            json.Append(",\"map\":{\"id\":"); String(json, snapshot.Map.Id); json.Append(",\"name\":"); String(json, snapshot.Map.Name); json.Append('}');
            json.Append(",\"mapRevision\":").Append(mapRevision.ToString(Invariant));
            json.Append(",\"featureRevision\":").Append(featureRevision.ToString(Invariant));
            // The active minimap layer goes through LayerPanel.MapMinimapPlusLayer, and a null
            // result is written as the text NONE rather than as JSON null.
            json.Append(",\"minimapLayer\":"); String(json, LayerPanel.MapMinimapPlusLayer(snapshot.MinimapPlusActiveLayer) ?? "NONE");
            // minimapAvailable is false whenever SourceMode is dedicated, whatever
            // MinimapPlusAvailable says.
            json.Append(",\"minimapAvailable\":").Append(snapshot.SourceMode != "dedicated" && snapshot.MinimapPlusAvailable ? "true" : "false");
            var env = snapshot.Environment;
            // Without environment data, time, date, weather and temperature are all written as
            // JSON null.
            json.Append(",\"time\":"); String(json, env == null ? null : env.Time);
            json.Append(",\"date\":"); String(json, env == null ? null : env.Date);
            json.Append(",\"weather\":"); String(json, env == null ? null : UiText.WeatherName(env.WeatherType));
            json.Append(",\"temperature\":");
            if (env == null) json.Append("null"); else Number(json, env.Temperature);

            json.Append(",\"players\":[");
            // first decides whether a comma goes before the next element. When there is a local
            // player, it is the first entry and clears the flag, so the other players follow it
            // with commas.
            bool first = true;
            // Only the local player gets local true and the optional name override.
            if (snapshot.LocalPlayer != null) { Marker(json, snapshot, snapshot.LocalPlayer, "player", true, localPlayerNameOverride); first = false; }
            foreach (var player in snapshot.OtherPlayers)
            {
                if (!first) json.Append(',');
                Marker(json, snapshot, player, "player", false, null);
                first = false;
            }
            json.Append("],\"vehicles\":[");
            first = true;
            foreach (var vehicle in snapshot.Vehicles)
            {
                if (!first) json.Append(',');
                Marker(json, snapshot, vehicle, "vehicle", false, null);
                first = false;
            }
            json.Append(']');
            // These sections are appended after the vehicles array and before the final brace, so
            // they land inside the same top-level object.
            if (includeLocalVehicleData)
            {
                LocalVehicleHud.AppendLocalJson(json, snapshot);
                HelperMonitorData.AppendJson(json, snapshot);
                ContractMonitor.AppendJson(json, snapshot);
            }
            json.Append('}');
            return json.ToString();
        }

        public static string SerializeLayers(string session, long revision, IEnumerable<BrowserLayerInfo> layers)
        {
            // A null, empty or whitespace session gives an inactive document with an empty layer
            // list.
            if (string.IsNullOrWhiteSpace(session))
                return "{\"protocol\":1,\"active\":false,\"revision\":" + revision.ToString(Invariant) + ",\"layers\":[]}";

            var json = new StringBuilder(2048);
            json.Append("{\"protocol\":1,\"active\":true,\"session\":");
            String(json, session);
            json.Append(",\"revision\":").Append(revision.ToString(Invariant)).Append(",\"layers\":[");
            bool first = true;
            // Layers are sorted by group rank: Vanilla is 0, the other named group is 1 and every
            // remaining group is 2. Within a rank they are sorted by Order, and OrderBy is stable,
            // so ties keep their input order. For example, inputs Other/1, Vanilla/2, Vanilla/1
            // come out as Vanilla/1, Vanilla/2, Other/1.
            foreach (var layer in layers.OrderBy(x => x.Group == "Vanilla" ? 0 : (x.Group == "Precision Farming" ? 1 : 2)).ThenBy(x => x.Order))
            {
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"id\":"); String(json, layer.Id);
                json.Append(",\"title\":"); String(json, layer.Title);
                json.Append(",\"group\":"); String(json, layer.Group);
                json.Append(",\"available\":").Append(layer.Available ? "true" : "false").Append(",\"revision\":").Append(layer.Revision.ToString(Invariant));
                // classes is inserted as raw JSON array text from SerializeClasses, not as a
                // quoted string.
                json.Append(",\"classes\":").Append(SerializeClasses(layer.Definition));
                // bounds is written as the four-element array X, Y, Width, Height.
                json.Append(",\"bounds\":[");
                Number(json, layer.Bounds.X); json.Append(','); Number(json, layer.Bounds.Y); json.Append(',');
                Number(json, layer.Bounds.Width); json.Append(','); Number(json, layer.Bounds.Height); json.Append(']');
                json.Append('}');
            }
            json.Append("]}");
            return json.ToString();
        }

        /// <summary>
        /// Builds a comparable string of each farm's id, name and ARGB color, ordered by id so that
        /// list order does not matter. Two snapshots whose farms have equal ids, names and colors
        /// therefore give equal strings. A null snapshot gives an empty string.
        /// </summary>
        internal static string FarmAppearanceSignature(TelemetrySnapshot snapshot)
        {
            if (snapshot == null) return "";
            return new JavaScriptSerializer().Serialize(snapshot.Farms.OrderBy(f => f.Id).Select(f => new { Id = f.Id, Name = f.Name, Color = f.Color.ToArgb() }).ToArray());
        }

        /// <summary>
        /// Writes one entry per distinct FilterValue. Classes that share a filter value are
        /// grouped, and the group is represented by its first class with Show set, or by its first
        /// class if none is shown. For example, classes 3 and 4 both with filter 2, where only 4 is
        /// shown, give one entry with value 2 and class 4's title and colors. A null definition
        /// gives [].
        /// </summary>
        public static string SerializeClasses(LayerDefinition definition)
        {
            var classes = new List<object>();
            if (definition != null)
                foreach (var c in definition.Classes.Values.GroupBy(x => x.FilterValue)
                    .Select(g => g.FirstOrDefault(x => x.Show) ?? g.First()))
                    classes.Add(new { value = c.FilterValue, title = c.Title, normal = Color(c.Normal), blind = Color(c.Blind) });
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(classes);
        }

        public static string SerializeFeatures(TelemetrySnapshot snapshot, FieldSnapshot fields, PoiSnapshot pois, long revision, BaleSnapshot bales = null)
        {
            // The inactive document contains only empty fields and pois arrays, with no farmlands
            // or bales.
            if (snapshot == null || snapshot.Map == null)
                return "{\"protocol\":1,\"active\":false,\"revision\":" + revision.ToString(Invariant) + ",\"fields\":[],\"pois\":[]}";
            var json = new StringBuilder(32768);
            json.Append("{\"protocol\":1,\"active\":true,\"session\":");
            String(json, snapshot.SessionId);
            json.Append(",\"mapId\":"); String(json, snapshot.Map.Id);
            json.Append(",\"revision\":").Append(revision.ToString(Invariant));
            json.Append(",\"fields\":[");
            bool first = true;
            if (fields != null) foreach (var field in fields.Fields)
            {
                if (!first) json.Append(',');
                first = false;
                // number comes from MapCanvas.PureNumber, which is given both the raw number and
                // the field id.
                json.Append("{\"id\":").Append(field.Id.ToString(Invariant)).Append(",\"number\":"); String(json, MapCanvas.PureNumber(field.Number, field.Id));
                json.Append(",\"farmlandId\":").Append(field.FarmlandId.ToString(Invariant));
                // The farm name is null when GetFarm finds no farm for OwnerFarmId.
                json.Append(",\"farm\":"); var farm = snapshot.GetFarm(field.OwnerFarmId); String(json, farm == null ? null : farm.Name);
                json.Append(",\"area\":"); Number(json, field.AreaHa);
                json.Append(",\"fruit\":"); String(json, field.FruitType);
                json.Append(",\"labelU\":"); Number(json, field.Label.X);
                json.Append(",\"labelV\":"); Number(json, field.Label.Y);
                json.Append(",\"ownerFarmId\":").Append(field.OwnerFarmId).Append(",\"missionFarmId\":").Append(field.MissionFarmId);
                json.Append(",\"hasMission\":").Append(field.HasMission ? "true" : "false");
                json.Append(",\"missionTitle\":"); String(json, field.MissionType);
                json.Append(",\"missionStatus\":"); String(json, field.MissionStatus);
                // Completion and reward are null unless their Has flags are set, so a real zero
                // stays distinct from an absent value.
                json.Append(",\"missionCompletion\":"); if (field.HasMissionCompletion) Number(json, field.MissionCompletion); else json.Append("null");
                json.Append(",\"missionReward\":"); if (field.HasMissionReward) Number(json, field.MissionReward); else json.Append("null");
                json.Append(",\"missionFarm\":"); var missionFarm = snapshot.GetFarm(field.MissionFarmId); String(json, missionFarm == null ? null : missionFarm.Name);
                // Fields with OwnerFarmId of 0 or less are white. An owned field whose farm
                // GetFarm cannot find is also white, through Color(FarmData).
                json.Append(",\"color\":"); String(json, field.OwnerFarmId > 0 ? Color(farm) : "#ffffff");
                json.Append(",\"points\":[");
                // A null outline becomes an empty points array. Each point is written as a
                // two-element [x,y] array.
                var points = field.Points ?? new PointF[0];
                for (int pi = 0; pi < points.Length; pi++)
                {
                    if (pi > 0) json.Append(','); json.Append('[');
                    Number(json, points[pi].X); json.Append(','); Number(json, points[pi].Y); json.Append(']');
                }
                json.Append("]}");
            }
            json.Append("],\"farmlands\":[");
            first = true;
            // Farmland markers are only written for farmlands that have no field outline.
            if (pois != null) foreach (var parcel in pois.Points)
            {
                // Only FARMLAND entries with a positive FarmlandId can become farmland markers.
                if (parcel.Category != "FARMLAND" || parcel.FarmlandId <= 0) continue;
                // Exists scans the whole field list once per parcel, so the cost grows with fields
                // times parcels.
                if (fields != null && fields.Fields.Exists(f => f.FarmlandId == parcel.FarmlandId)) continue;
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"id\":").Append(parcel.FarmlandId.ToString(Invariant));
                json.Append(",\"ownerFarmId\":").Append(parcel.OwnerFarmId);
                json.Append(",\"farm\":"); String(json, snapshot.GetFarm(parcel.OwnerFarmId) == null ? null : snapshot.GetFarm(parcel.OwnerFarmId).Name);
                json.Append(",\"color\":"); String(json, parcel.OwnerFarmId > 0 ? Color(snapshot.GetFarm(parcel.OwnerFarmId)) : "#ffffff");
                json.Append(",\"u\":"); Number(json, parcel.Position.X);
                json.Append(",\"v\":"); Number(json, parcel.Position.Y);
                json.Append('}');
            }
            json.Append("],\"pois\":[");
            first = true;
            if (pois != null) foreach (var poi in pois.Points)
            {
                // FARMLAND entries never appear among the pois. They were either written to the
                // farmlands array above or dropped there.
                if (poi.Category == "FARMLAND")
                    continue;
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"id\":"); String(json, poi.Id);
                json.Append(",\"category\":"); String(json, poi.Category);
                json.Append(",\"name\":"); String(json, poi.Name);
                json.Append(",\"u\":"); Number(json, poi.Position.X);
                json.Append(",\"v\":"); Number(json, poi.Position.Y);
                json.Append(",\"ownerFarmId\":").Append(poi.OwnerFarmId);
                var farm = snapshot == null ? null : snapshot.GetFarm(poi.OwnerFarmId);
                json.Append(",\"farm\":"); String(json, farm == null ? null : farm.Name);
                // farmColor is the owner farm's color, or white when the farm is unknown, while
                // color is the point's own color.
                json.Append(",\"farmColor\":"); String(json, Color(farm));
                json.Append(",\"icon\":"); String(json, poi.IconSlice);
                json.Append(",\"color\":"); String(json, Color(poi.Color));
                json.Append('}');
            }
            json.Append("],\"bales\":[");
            first = true;
            // With no bale snapshot the bales array stays empty.
            if (bales != null) foreach (var bale in bales.Bales)
            {
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"id\":"); String(json, bale.Id);
                json.Append(",\"name\":"); String(json, bale.FillType);
                json.Append(",\"ownerFarmId\":").Append(bale.OwnerFarmId);
                json.Append(",\"u\":"); Number(json, bale.Position.X);
                json.Append(",\"v\":"); Number(json, bale.Position.Y);
                json.Append(",\"farm\":"); String(json, snapshot.GetFarm(bale.OwnerFarmId) == null ? null : snapshot.GetFarm(bale.OwnerFarmId).Name);
                // Unowned bales, with OwnerFarmId of 0 or less, are white, and so are bales whose
                // farm is unknown.
                json.Append(",\"color\":"); String(json, bale.OwnerFarmId > 0 ? Color(snapshot.GetFarm(bale.OwnerFarmId)) : "#ffffff");
                json.Append(",\"icon\":"); String(json, bale.IconSlice);
                json.Append('}');
            }
            json.Append("]}");
            return json.ToString();
        }

        /// <summary>
        /// Writes one player or vehicle object. farmColor depends on FarmId being positive, but
        /// color depends only on IsMultiplayer: in single player every marker is white, and in
        /// multiplayer it is the farm color, or white for an unknown farm.
        /// </summary>
        private static void Marker(StringBuilder json, TelemetrySnapshot snapshot, MarkerData marker, string kind, bool local, string localPlayerNameOverride)
        {
            var farm = snapshot.GetFarm(marker.FarmId);
            json.Append("{\"id\":"); String(json, marker.Id);
            json.Append(",\"kind\":"); String(json, kind);
            json.Append(",\"local\":").Append(local ? "true" : "false");
            // The override replaces the name only on the local marker and only when it is not
            // null.
            json.Append(",\"name\":"); String(json, local && localPlayerNameOverride != null ? localPlayerNameOverride : marker.Name);
            json.Append(",\"u\":"); Number(json, marker.MapU);
            json.Append(",\"v\":"); Number(json, marker.MapV);
            json.Append(",\"rotation\":"); Number(json, marker.MapRotation);
            json.Append(",\"farmId\":").Append(marker.FarmId.ToString(Invariant));
            json.Append(",\"farmColor\":"); String(json, marker.FarmId > 0 ? Color(farm) : "#ffffff");
            json.Append(",\"farm\":"); String(json, farm == null ? null : farm.Name);
            json.Append(",\"color\":"); String(json, snapshot.IsMultiplayer ? Color(farm) : "#ffffff");
            json.Append(",\"icon\":"); String(json, marker.IconSlice);
            // aiActive and enterable appear only on vehicles, while currentVehicleId appears on
            // any kind, but only when it is not blank.
            if (kind == "vehicle") json.Append(",\"aiActive\":").Append(marker.IsAiActive ? "true" : "false");
            if (kind == "vehicle") json.Append(",\"enterable\":").Append(marker.IsEnterable ? "true" : "false");
            if (!string.IsNullOrWhiteSpace(marker.CurrentVehicleId)) { json.Append(",\"currentVehicleId\":"); String(json, marker.CurrentVehicleId); }
            json.Append('}');
        }

        /// <summary>
        /// A null farm maps to white.
        /// </summary>
        private static string Color(FarmData farm) { return farm == null ? "#ffffff" : Color(farm.Color); }

        private static string Color(System.Drawing.Color color)
        {
            // Alpha is dropped, and R, G and B become two uppercase hex digits each; for example
            // R=255, G=128, B=0 gives #FF8000.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static void Number(StringBuilder json, double value)
        {
            // NaN and infinities have no JSON form, so they become null.
            if (Double.IsNaN(value) || Double.IsInfinity(value)) { json.Append("null"); return; }
            // The format gives at most nine decimals, no trailing zeros and no grouping: 3.0 gives
            // 3, 2.5 gives 2.5 and 0.1234567891234 gives 0.123456789. Values below half a
            // billionth round to 0.
            json.Append(value.ToString("0.#########", Invariant));
        }

        private static void String(StringBuilder json, string value)
        {
            if (value == null) { json.Append("null"); return; }
            json.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\b': json.Append("\\b"); break;
                    case '\f': json.Append("\\f"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                        else json.Append(c);
                        break;
                }
            }
            json.Append('"');
        }
    }
}
