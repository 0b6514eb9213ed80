/*
 * Parses and checks exported XML and text files for map layers, points of interest, fields and
 * bales, and turns them into in-memory snapshots. Anything incomplete, duplicated or out of range
 * throws an exception, so callers never get partial data. ReadCatalog must run first, because the
 * raster readers check map, session, layer id, request sequence and legend revision against the
 * LayerCatalog and LayerDefinition it builds, and they accept only class values the catalog
 * defines. Rasters arrive either as run-length text, handled by ParseRaster, or by ParseDelta
 * followed by ApplyDelta onto a base raster. They can also arrive as native binary maps named in
 * an XML manifest, which ReadNativeRaster decodes and turns pixel by pixel into class values. The
 * shared helpers Text, Long, Int, Unit and ColorValue give every reader the same strict,
 * culture-invariant parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BelreTo {
    internal static class LayerFiles {
        internal static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Opens the file with sharing that lets another process keep writing, replacing or
        /// deleting it during the read. DTDs are prohibited, no external resolver is used, and
        /// documents over 16,000,000 characters are rejected. Only the root element is returned, so
        /// callers check its name themselves, as Root does.
        /// </summary>
        internal static XElement ReadXml(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16000000 }))
                return XDocument.Load(reader).Root;
        }
        /// <summary>
        /// A missing attribute, or one holding only whitespace, throws; otherwise the raw value is
        /// returned untrimmed.
        /// </summary>
        internal static string Text(XElement e, string name) {
            XAttribute a = e.Attribute(name); if (a == null || String.IsNullOrWhiteSpace(a.Value)) throw new InvalidDataException("Attribut fehlt: " + name); return a.Value; }
        /// <summary>
        /// Unlike Text, a missing attribute gives the empty string and a whitespace-only value is
        /// returned unchanged, so callers test for "" to mean absent.
        /// </summary>
        internal static string OptionalText(XElement e, string name) { XAttribute a = e.Attribute(name); return a == null ? "" : a.Value; }
        /// <summary>
        /// NumberStyles.None accepts digits only, so "-1", " 5" and "1,000" all fail. Accepted
        /// values lie between 0 and 9007199254740991 inclusive. Every sequence number, and through
        /// Int and OptionalCount every count, channel index and class value, passes through here,
        /// so none of them can be negative.
        /// </summary>
        internal static long Long(string s) { long v; if (!Int64.TryParse(s, NumberStyles.None, Invariant, out v) || v < 0 || v > 9007199254740991L) throw new InvalidDataException("Ungültige Sequenz"); return v; }
        /// <summary>
        /// Uses the same digit-only rules as Long and adds a cap at Int32.MaxValue, so the cast
        /// cannot wrap.
        /// </summary>
        internal static int Int(string s) { long v = Long(s); if (v > Int32.MaxValue) throw new InvalidDataException("Wert zu groß"); return (int)v; }
        /// <summary>
        /// Accepts only a finite float from 0 to 1 inclusive, read with the invariant culture so
        /// that "0.5" parses the same on every system locale.
        /// </summary>
        internal static float Unit(string s) { float v; if (!Single.TryParse(s, NumberStyles.Float, Invariant, out v) || Single.IsNaN(v) || Single.IsInfinity(v) || v < 0f || v > 1f) throw new InvalidDataException("Ungültiger normierter Wert"); return v; }
        /// <summary>
        /// With linear set, applies the standard sRGB encoding curve before scaling to a byte;
        /// otherwise it scales directly. Example: linear 0.5 gives 1.055 × 0.5^(1/2.4) − 0.055 ≈
        /// 0.7354, and × 255 ≈ 187.5 rounds to 188. Non-linear 0.5 gives 127.5, which Math.Round
        /// takes to the even 128. Clamping keeps the result within 0 to 255.
        /// </summary>
        private static int ColorByte(float v, bool linear) { double c = linear ? (v <= .0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - .055) : v; return Math.Max(0, Math.Min(255, (int)Math.Round(c * 255))); }
        /// <summary>
        /// Expects four space-separated components in the order red, green, blue, alpha, each from
        /// 0 to 1; repeated spaces are dropped. The colour channels are treated as linear and
        /// encoded, while alpha is only scaled. Example: "1 0 0 0.5" gives A 128, R 255, G 0, B 0.
        /// </summary>
        internal static Color ColorValue(string text) {
            var p = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 4) throw new InvalidDataException("RGBA unvollständig");
            return Color.FromArgb(ColorByte(Unit(p[3]), false), ColorByte(Unit(p[0]), true), ColorByte(Unit(p[1]), true), ColorByte(Unit(p[2]), true));
        }
        /// <summary>
        /// The null test runs first so the attribute reads cannot fail on a missing root.
        /// schemaVersion must be exactly "1" and complete exactly "true".
        /// </summary>
        private static void Root(XElement e, string name) { if (e == null || e.Name != name || Text(e, "schemaVersion") != "1" || Text(e, "complete") != "true") throw new InvalidDataException("Unvollständiger Export"); }
        /// <summary>
        /// Any inconsistency throws, so a returned catalog has unique layer ids, unique non-zero
        /// class values per layer and class counts that match the declared ones. For native layers,
        /// the channel layouts and mapping tables have also been checked. Boolean.Parse failures
        /// come out as FormatException rather than InvalidDataException.
        /// </summary>
        public static LayerCatalog ReadCatalog(string path) {
            XElement root = ReadXml(path); Root(root, "layers"); if (Text(root, "colorSpace") != "linear") throw new InvalidDataException("Unbekannter Farbraum");
            var catalog = new LayerCatalog { MapId = Text(root, "mapId"), SessionId = Text(root, "sessionId"), Status = Text(root, "status"), RequestSequence = Long(Text(root, "requestSequence")), Revision = Int(Text(root, "legendRevision")), PrecisionFarmingAvailable = Boolean.Parse(Text(root, "precisionFarmingAvailable")) };
            // Ordinal comparison, so ids that differ only in case count as different layers.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in root.Elements("layer")) {
                var d = new LayerDefinition { Id = Text(e, "id"), Title = Text(e, "title"), Group = Text(e, "group") };
                if (!ids.Add(d.Id)) throw new InvalidDataException("Doppelte Ebene");
                foreach (var c in e.Elements("class")) {
                    // filterValue is optional and falls back to the class value; in both cases it
                    // must be positive.
                    int value = Int(Text(c, "value")); XAttribute f = c.Attribute("filterValue"); int fv = f == null ? value : Int(f.Value);
                    var cl = new LayerClass { Value = value, FilterValue = fv, Title = Text(c, "title"), Normal = ColorValue(Text(c, "rgba")), Blind = ColorValue(Text(c, "colorBlind")), Show = Boolean.Parse(Text(c, "show")) };
                    if (cl.FilterValue <= 0) throw new InvalidDataException("Ungültige Filterklasse");
                    // Zero is reserved: rasters use 0 for pixels without a class, and the
                    // run-length parsers accept 0 without a catalog entry.
                    if (cl.Value == 0 || d.Classes.ContainsKey(cl.Value)) throw new InvalidDataException("Doppelte oder reservierte Klasse"); d.Classes.Add(cl.Value, cl);
                }
                // The declared classCount must equal the number of class elements actually read,
                // which catches truncated class lists.
                if (d.Classes.Count != Int(Text(e, "classCount"))) throw new InvalidDataException("Klassen fehlen");
                d.DataSource = OptionalText(e, "dataSource");
                // A non-empty dataSource must be one that UsesNative recognises; a layer with an
                // empty one is refused by ReadNativeRaster.
                if (d.DataSource != "" && !d.UsesNative) throw new InvalidDataException("Unbekannte native Layerquelle");
                if (d.UsesNative) {
                    d.NativeWidth = Int(Text(e, "nativeWidth")); d.NativeHeight = Int(Text(e, "nativeHeight"));
                    d.ValueTotalChannels = Int(Text(e, "valueTotalChannels")); d.ValueKind = OptionalText(e, "valueKind");
                    // UsesNativePf sources default to bitVector when valueKind is omitted; for any
                    // other native source, an empty kind later fails ValidNativeSource.
                    if (d.ValueKind == "" && d.UsesNativePf) d.ValueKind = "bitVector";
                    string sw = OptionalText(e, "valueSourceWidth"), sh = OptionalText(e, "valueSourceHeight");
                    // An omitted source size falls back to the native size only for UsesNativePf
                    // sources. Otherwise Int("") throws, so the attribute is in effect required.
                    d.ValueSourceWidth = sw == "" && d.UsesNativePf ? d.NativeWidth : Int(sw);
                    d.ValueSourceHeight = sh == "" && d.UsesNativePf ? d.NativeHeight : Int(sh);
                    // nativeVanillaState and fruit layers take their category from the type-index
                    // bits of the decoded map, not from a configured channel range, so they need
                    // no valueFirstChannel or valueNumChannels.
                    if (d.DataSource != "nativeVanillaState" && !d.IsNativeFruit) {
                        d.ValueFirstChannel = Int(Text(e, "valueFirstChannel"));
                        d.ValueNumChannels = Int(Text(e, "valueNumChannels"));
                    }
                    // Native output is fixed at 1024 × 1024. Value sources must be square, a power
                    // of two from 1024 to 8192, with 1 to 24 channels. UsesNativePf sources must
                    // also be 1024-sized bitVector maps with at most 8 channels. The selected
                    // channel range must fit inside the total: first 2 and count 3 need at least 5
                    // channels.
                    if (d.NativeWidth != 1024 || d.NativeHeight != 1024 || !ValidNativeSource(d.ValueKind, d.ValueSourceWidth, d.ValueSourceHeight, d.ValueTotalChannels) || (d.UsesNativePf && (d.ValueKind != "bitVector" || d.ValueTotalChannels > 8 || d.ValueSourceWidth != 1024 || d.ValueSourceHeight != 1024)) || (d.DataSource != "nativeVanillaState" && !d.IsNativeFruit && (d.ValueNumChannels < 1 || d.ValueFirstChannel + d.ValueNumChannels > d.ValueTotalChannels))) throw new InvalidDataException("Ungültige native Kanalstruktur");
                    // The auxiliary map is read per pixel by the growth and value-mask branches of
                    // ReadNativeRaster. It has its own kind, size and channel range, checked by
                    // the same rules as the value map.
                    if (d.HasNativeAux) {
                        d.AuxKind = Text(e, "auxKind");
                        d.AuxSourceWidth = Int(Text(e, "auxSourceWidth")); d.AuxSourceHeight = Int(Text(e, "auxSourceHeight"));
                        d.AuxTotalChannels = Int(Text(e, "auxTotalChannels"));
                        d.AuxFirstChannel = Int(Text(e, "auxFirstChannel")); d.AuxNumChannels = Int(Text(e, "auxNumChannels"));
                        if (!ValidNativeSource(d.AuxKind, d.AuxSourceWidth, d.AuxSourceHeight, d.AuxTotalChannels) || d.AuxNumChannels < 1 || d.AuxFirstChannel + d.AuxNumChannels > d.AuxTotalChannels) throw new InvalidDataException("Ungültige native Zusatzkarte");
                    }
                    // Cover maps hold 1 to 8 channels; their 1024 size is checked after decoding.
                    // A coverMaxValue of at least 2 leaves room for levels 2 up to the maximum,
                    // because ReadNativeRaster treats levels 0 and 1, and anything above the
                    // maximum, through the fallback entry.
                    if (d.HasNativeCover) {
                        d.CoverTotalChannels = Int(Text(e, "coverTotalChannels"));
                        d.CoverFirstChannel = Int(Text(e, "coverFirstChannel")); d.CoverNumChannels = Int(Text(e, "coverNumChannels"));
                        d.CoverMaxValue = Int(Text(e, "coverMaxValue"));
                        if (d.CoverTotalChannels < 1 || d.CoverTotalChannels > 8 || d.CoverFirstChannel + d.CoverNumChannels > d.CoverTotalChannels || d.CoverNumChannels < 1 || d.CoverMaxValue < 2) throw new InvalidDataException("Ungültige native PF-Abdeckungskanäle");
                        string sample = OptionalText(e, "coverSampledValue"), sampleClass = OptionalText(e, "coverSampledClass");
                        // The sampled cover value and its class come as a pair, both present or
                        // both absent, and the class must already be defined.
                        if ((sample == "") != (sampleClass == "")) throw new InvalidDataException("Native Bodenprobenzuordnung unvollständig");
                        if (sample != "") {
                            d.CoverSampledValue = Int(sample); d.CoverSampledClass = Int(sampleClass);
                            if (!d.Classes.ContainsKey(d.CoverSampledClass.Value)) throw new InvalidDataException("Native Bodenprobenklasse fehlt");
                        }
                        // Soil layers also gate each pixel on a bit pattern in the value map. The
                        // gate range must fit the value channels, and the gate value must fit its
                        // width: 2 channels allow 0 to 3. The sampled pair is required, and
                        // ReadNativeRaster checks it before the gate.
                        if (d.IsNativeSoil) {
                            d.ValueGateFirstChannel = Int(Text(e, "valueGateFirstChannel"));
                            d.ValueGateNumChannels = Int(Text(e, "valueGateNumChannels"));
                            d.ValueGateValue = Int(Text(e, "valueGateValue"));
                            if (d.ValueGateNumChannels < 1 || d.ValueGateFirstChannel + d.ValueGateNumChannels > d.ValueTotalChannels || d.ValueGateValue >= (1 << d.ValueGateNumChannels) || !d.CoverSampledValue.HasValue) throw new InvalidDataException("Ungültige native Bodenartmaske");
                        }
                    }
                    // Maps each raw category from the value map to a class. A raw value may appear
                    // only once and must point to a defined class. Categories missing from this
                    // table render as 0.
                    foreach (var n in e.Elements("nativeRaw")) {
                        int raw = Int(Text(n, "rawValue")), classValue = Int(Text(n, "classValue"));
                        if (!d.Classes.ContainsKey(classValue) || d.NativeRawClasses.ContainsKey(raw)) throw new InvalidDataException("Ungültige native Rohwertzuordnung");
                        d.NativeRawClasses.Add(raw, classValue);
                    }
                    // Only nativeVanillaGrowth may have an empty raw table, since its pixels are
                    // classified through the ground and growth tables.
                    if (d.NativeRawClasses.Count != Int(Text(e, "nativeRawCount")) || (d.NativeRawClasses.Count == 0 && d.DataSource != "nativeVanillaGrowth")) throw new InvalidDataException("Native Rohwertzuordnungen fehlen");
                    foreach (var n in e.Elements("nativeCover")) {
                        int level = Int(Text(n, "level")), baseClass = Int(Text(n, "baseClass")), classValue = Int(Text(n, "classValue"));
                        // The key combines cover level and base class. A base class of 0 is not a
                        // class but the fallback entry for that level, used whatever the pixel's
                        // class whenever no class-specific entry exists.
                        long key = NativeCoverKey(level, baseClass);
                        if ((baseClass != 0 && !d.Classes.ContainsKey(baseClass)) || !d.Classes.ContainsKey(classValue) || d.NativeCoverClasses.ContainsKey(key)) throw new InvalidDataException("Ungültige native Abdeckungszuordnung");
                        d.NativeCoverClasses.Add(key, classValue);
                        // Levels are also kept in a set so the pixel loop can quickly test whether
                        // a level has any mapping at all.
                        d.NativeCoverLevels.Add(level);
                    }
                    if (d.NativeCoverClasses.Count != Int(Text(e, "nativeCoverCount"))) throw new InvalidDataException("Native Abdeckungszuordnungen fehlen");
                    // Cover entries and the sampled pair only have meaning when the layer has a
                    // cover map.
                    if (!d.HasNativeCover && (d.NativeCoverClasses.Count != 0 || d.CoverSampledValue.HasValue)) throw new InvalidDataException("Unerwartete native Abdeckungsdaten");
                    // Groups growth entries by densityType. Each fruit has one channel range for
                    // its state bits and a table from state to class. The first entry for a fruit
                    // fixes that range, later entries must repeat it exactly, and each state may
                    // appear only once per fruit.
                    foreach (var n in e.Elements("nativeGrowth")) {
                        int fruit = Int(Text(n, "densityType")), first = Int(Text(n, "firstChannel")), count = Int(Text(n, "numChannels"));
                        int state = Int(Text(n, "state")), classValue = Int(Text(n, "classValue"));
                        if (!d.Classes.ContainsKey(classValue) || count < 1 || first + count > 24) throw new InvalidDataException(String.Format(Invariant, "Ungültige native Wachstumszuordnung: layer={0}, densityType={1}, firstChannel={2}, numChannels={3}", d.Id, fruit, first, count));
                        Dictionary<int, int> fruitStates;
                        if (!d.NativeGrowthClasses.TryGetValue(fruit, out fruitStates)) {
                            fruitStates = new Dictionary<int, int>(); d.NativeGrowthClasses.Add(fruit, fruitStates);
                            d.NativeGrowthFirstChannels.Add(fruit, first); d.NativeGrowthNumChannels.Add(fruit, count);
                        }
                        if (d.NativeGrowthFirstChannels[fruit] != first || d.NativeGrowthNumChannels[fruit] != count ||
                            fruitStates.ContainsKey(state)) throw new InvalidDataException("Widersprüchliche native Wachstumszuordnung");
                        fruitStates.Add(state, classValue);
                    }
                    // nativeGrowthCount is optional and counts as 0 when absent. Since duplicates
                    // have already thrown, the element count equals the number of stored entries.
                    // Growth entries are accepted on fruit layers only.
                    if (e.Elements("nativeGrowth").Count() != OptionalCount(e, "nativeGrowthCount") ||
                        ((!d.IsNativeFruit) && d.NativeGrowthClasses.Count != 0)) throw new InvalidDataException("Native Wachstumszuordnungen unvollständig");
                    // Ground entries map a soil value from the auxiliary map to a class, and
                    // ReadNativeRaster lets them override growth classification; they require an
                    // auxiliary map.
                    foreach (var n in e.Elements("nativeGround")) {
                        int value = Int(Text(n, "rawValue")), classValue = Int(Text(n, "classValue"));
                        if (!d.Classes.ContainsKey(classValue) || d.NativeGroundClasses.ContainsKey(value)) throw new InvalidDataException("Ungültige Bodenklasse");
                        d.NativeGroundClasses.Add(value, classValue);
                    }
                    if (d.NativeGroundClasses.Count != OptionalCount(e, "nativeGroundCount") ||
                        (!d.HasNativeAux && d.NativeGroundClasses.Count != 0)) throw new InvalidDataException("Native Bodenklassen unvollständig");
                }
                catalog.Layers.Add(d);
            }
            // The count on the root element catches a truncated layer list.
            if (catalog.Layers.Count != Int(Text(root, "count"))) throw new InvalidDataException("Ebenen fehlen");
            return catalog;
        }
        /// <summary>
        /// Puts level in the high 32 bits and baseClass in the low 32. The uint cast stops sign
        /// extension from overwriting the level bits. Example: level 3 and baseClass 5 give
        /// 12884901893.
        /// </summary>
        internal static long NativeCoverKey(int level, int baseClass) {
            return (((long)level) << 32) | (uint)baseClass;
        }
        /// <summary>
        /// width &amp; (width − 1) is zero only for powers of two: 2048 &amp; 2047 = 0 passes, 3072
        /// &amp; 3071 = 2048 fails.
        /// </summary>
        private static bool ValidNativeSource(string kind, int width, int height, int channels) {
            return (kind == "density" || kind == "bitVector") && width == height && width >= 1024 && width <= 8192 && (width & (width - 1)) == 0 && channels >= 1 && channels <= 24;
        }
        /// <summary>
        /// A missing or empty attribute counts as 0; anything else goes through the digit-only Int
        /// parse.
        /// </summary>
        private static int OptionalCount(XElement e, string name) {
            string text = OptionalText(e, name); return text == "" ? 0 : Int(text);
        }
        /// <summary>
        /// Categories must come from a fixed set, and ids must be unique. ownerFarmId uses
        /// Int32.Parse with the default integer styles, so unlike Int it accepts a sign and
        /// negative values. Its failures raise FormatException or OverflowException.
        /// </summary>
        public static PoiSnapshot ReadPois(string path) {
            XElement root = ReadXml(path); Root(root, "pois"); var snap = new PoiSnapshot { MapId = Text(root, "mapId"), SessionId = Text(root, "sessionId"), Revision = Int(Text(root, "revision")) };
            var ids = new HashSet<string>(); var allowed = new[] { "HUSBANDRY", "SELLING", "PRODUCTION", "PURCHASE", "OTHER", "FARMLAND" };
            foreach (var e in root.Elements("poi")) {
                var p = new PoiData { Id = Text(e, "id"), Category = Text(e, "category"), Name = Text(e, "name"), HotspotType = Text(e, "hotspotType"), IconSlice = OptionalText(e, "iconSlice"), OwnerFarmId = Int32.Parse(Text(e, "ownerFarmId"), Invariant), VanillaCategory = Int(Text(e, "vanillaCategory")), Position = new PointF(Unit(Text(e, "mapU")), Unit(Text(e, "mapV"))) };
                // An explicit farmlandId wins. Only when it is absent or 0 on a FARMLAND point is
                // the number after the "farmland:" prefix used: id "farmland:12" gives 12.
                // Substring(9) skips exactly that nine-character prefix.
                p.FarmlandId = OptionalCount(e, "farmlandId");
                int farmlandFromId;
                if (p.Category == "FARMLAND" && p.FarmlandId == 0 && p.Id.StartsWith("farmland:", StringComparison.Ordinal) && Int32.TryParse(p.Id.Substring(9), NumberStyles.None, LayerFiles.Invariant, out farmlandFromId) && farmlandFromId > 0) p.FarmlandId = farmlandFromId;
                string color = OptionalText(e, "color");
                // The colour is parsed before the id and category checks, so a malformed colour is
                // the error reported first.
                if (color != "") p.Color = ColorValue(color);
                if (!ids.Add(p.Id) || !allowed.Contains(p.Category)) throw new InvalidDataException("Ungültige oder doppelte POI-Kategorie/ID");
                // Points other than FARMLAND need both an icon slice and a colour; FARMLAND points
                // may leave out either one.
                if (p.Category != "FARMLAND" && (String.IsNullOrWhiteSpace(p.IconSlice) || color == "")) throw new InvalidDataException("Vanilla-Slice oder -Farbe für POI fehlt");
                snap.Points.Add(p);
            }
            if (snap.Points.Count != Int(Text(root, "count"))) throw new InvalidDataException("POIs fehlen"); return snap;
        }
        public static FieldSnapshot ReadFields(string path) {
            XElement root = ReadXml(path); Root(root, "fields"); var snap = new FieldSnapshot { MapId = Text(root, "mapId"), SessionId = Text(root, "sessionId"), Revision = Int(Text(root, "revision")) };
            foreach (var e in root.Elements("field")) {
                var f = new FieldShape { Id = Int(Text(e, "fieldId")), Number = Text(e, "fieldNumber"), FarmlandId = Int(Text(e, "farmlandId")), OwnerFarmId = Int32.Parse(Text(e, "ownerFarmId"), Invariant), Center = new PointF(Unit(Text(e, "mapU")), Unit(Text(e, "mapV"))), Label = new PointF(Unit(Text(e, "labelU")), Unit(Text(e, "labelV"))), Color = ColorValue(Text(e, "color")) };
                string area = OptionalText(e, "areaHa");
                if (area != "") f.AreaHa = Single.Parse(area, NumberStyles.Float, Invariant);
                f.FruitType = OptionalText(e, "fruitType"); f.GrowthState = OptionalText(e, "growthState");
                // An absent missionActive counts as false. When it is true, type, status and farm
                // become required, while completion and reward stay optional. Each of those two
                // has its own flag, so a real 0 can be told apart from a missing value.
                string active = OptionalText(e, "missionActive"); f.HasMission = active != "" && Boolean.Parse(active);
                if (f.HasMission) {
                    f.MissionType = Text(e, "missionType"); f.MissionStatus = Text(e, "missionStatus"); f.MissionFarmId = Int32.Parse(Text(e, "missionFarmId"), Invariant);
                    string completion = OptionalText(e, "missionCompletion");
                    if (completion != "") { f.MissionCompletion = Single.Parse(completion, NumberStyles.Float, Invariant); f.HasMissionCompletion = true; }
                    string reward = OptionalText(e, "missionReward");
                    if (reward != "") { f.MissionReward = Single.Parse(reward, NumberStyles.Float, Invariant); f.HasMissionReward = true; }
                }
                // Points keep document order. ToArray runs the lazy Select, so an invalid
                // coordinate throws here. At least three points are needed for a polygon, and the
                // declared pointCount must match.
                f.Points = e.Elements("point").Select(p => new PointF(Unit(Text(p, "mapU")), Unit(Text(p, "mapV")))).ToArray();
                if (f.Points.Length < 3 || f.Points.Length != Int(Text(e, "pointCount"))) throw new InvalidDataException("Polygon unvollständig");
                snap.Fields.Add(f);
            }
            if (snap.Fields.Count != Int(Text(root, "count"))) throw new InvalidDataException("Felder fehlen"); return snap;
        }
        public static BaleSnapshot ReadBales(string path) {
            XElement root = ReadXml(path); Root(root, "bales"); var snap = new BaleSnapshot { MapId = Text(root, "mapId"), SessionId = Text(root, "sessionId"), Revision = Int(Text(root, "revision")) };
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in root.Elements("bale")) {
                var b = new BaleData { Id = Text(e, "id"), IconSlice = Text(e, "iconSlice"),
                    OwnerFarmId = Int32.Parse(Text(e, "ownerFarmId"), Invariant),
                    Position = new PointF(Unit(Text(e, "mapU")), Unit(Text(e, "mapV"))),
                    IsRound = Boolean.Parse(Text(e, "isRound")), FillType = Text(e, "fillType"),
                    FillLevel = Single.Parse(Text(e, "fillLevel"), NumberStyles.Float, Invariant),
                    Capacity = Single.Parse(Text(e, "capacity"), NumberStyles.Float, Invariant),
                    Width = Single.Parse(Text(e, "width"), NumberStyles.Float, Invariant),
                    Height = Single.Parse(Text(e, "height"), NumberStyles.Float, Invariant),
                    Length = Single.Parse(Text(e, "length"), NumberStyles.Float, Invariant),
                    Diameter = Single.Parse(Text(e, "diameter"), NumberStyles.Float, Invariant) };
                // This exact icon slice is the only one accepted.
                if (b.IconSlice != "mapHotspots.other") throw new InvalidDataException("Unerwartetes Ballensymbol");
                if (!ids.Add(b.Id)) throw new InvalidDataException("Doppelte Ballen-ID");
                snap.Bales.Add(b);
            }
            if (snap.Bales.Count != Int(Text(root, "count"))) throw new InvalidDataException("Ballen fehlen");
            return snap; }
        /// <summary>
        /// An XML manifest names up to three binary maps in the given directory: a value map, an
        /// optional cover map and an optional auxiliary map. They are decoded, sampled to the
        /// requested resolution, checked against the definition and turned into class values per
        /// pixel. Stale input throws ObsoleteLayerException, unlike the InvalidDataException used
        /// for malformed data, which lets a caller tell a superseded export from a broken one.
        /// </summary>
        public static RasterLayer ReadNativeRaster(string manifestPath, string directory,
            LayerCatalog catalog, LayerDefinition definition, long request, long newest,
            int resolution = 1024) {
            // The write time is taken before parsing so the comparison after decoding can detect a
            // rewrite at any point during the read.
            DateTime manifestWrite = File.GetLastWriteTimeUtc(manifestPath);
            XElement root = ReadXml(manifestPath); Root(root, "nativeLayer");
            if (!definition.UsesNative || Text(root, "dataSource") != definition.DataSource)
                throw new InvalidDataException("Native Layerquelle stimmt nicht überein");
            var raster = new RasterLayer { Sequence = Long(Text(root, "sequence")),
                RequestSequence = Long(Text(root, "requestSequence")),
                MapId = Text(root, "mapId"), SessionId = Text(root, "sessionId"),
                LayerId = Text(root, "layerId"), Revision = Int(Text(root, "legendRevision")),
                Width = Int(Text(root, "width")), Height = Int(Text(root, "height")),
                Definition = definition,
                NativeExportMilliseconds = NonNegativeDouble(Text(root, "totalExportMs")) };
            // An export whose sequence is equal to or older than newest is obsolete. Inside this
            // condition, && binds tighter than ||, so only resolutions 1024 and 2048 are allowed,
            // and the manifest size must equal the requested resolution.
            if (raster.MapId != catalog.MapId || raster.SessionId != catalog.SessionId ||
                raster.LayerId != definition.Id || raster.RequestSequence != request ||
                raster.Sequence <= newest || resolution != 1024 && resolution != 2048 ||
                raster.Width != resolution || raster.Height != resolution)
                throw new ObsoleteLayerException();
            // A legend revision mismatch is reported as invalid data, not as obsolete.
            if (raster.Revision != catalog.Revision)
                throw new InvalidDataException("Native Legende noch nicht passend");
            // Splits on single spaces, so doubled spaces yield empty parts that Unit rejects.
            string[] p = Text(root, "bounds").Split(' ');
            if (p.Length != 4) throw new InvalidDataException("Native Rastergrenzen fehlen");
            float left = Unit(p[0]), top = Unit(p[1]), right = Unit(p[2]), bottom = Unit(p[3]);
            if (right <= left || bottom <= top)
                throw new InvalidDataException("Ungültige native Rasterorientierung");
            raster.Bounds = new RectangleF(left, top, right - left, bottom - top);
            // The manifest file name must end in _A or _B, and that suffix fixes the data file
            // names. For example, "…_B" with a density value map requires valueFile
            // "native_value_B.gdm". The cover and auxiliary references must be empty when the
            // definition has no such map.
            string name = Path.GetFileNameWithoutExtension(manifestPath);
            string suffix = name.EndsWith("_A", StringComparison.Ordinal) ? "A" :
                name.EndsWith("_B", StringComparison.Ordinal) ? "B" : null;
            if (suffix == null) throw new InvalidDataException("Unbekannter nativer Buffer");
            string valueFile = Text(root, "valueFile");
            string coverFile = OptionalText(root, "coverFile");
            string auxFile = OptionalText(root, "auxFile");
            if (valueFile != "native_value_" + suffix + NativeExtension(definition.ValueKind) ||
                (definition.HasNativeCover ? coverFile != "native_cover_" + suffix + ".grle" : coverFile != "") ||
                (definition.HasNativeAux ? auxFile != "native_aux_" + suffix + NativeExtension(definition.AuxKind) : auxFile != ""))
                throw new InvalidDataException("Ungültige native Dateireferenz");
            string valuePath = Path.Combine(directory, valueFile);
            string coverPath = definition.HasNativeCover ? Path.Combine(directory, coverFile) : null;
            string auxPath = definition.HasNativeAux ? Path.Combine(directory, auxFile) : null;
            // Write times and lengths of all data files are recorded before decoding and compared
            // afterwards. Any change means the buffer was replaced during the read, and an
            // IOException is thrown instead of returning mixed data.
            DateTime valueWhen = File.GetLastWriteTimeUtc(valuePath);
            DateTime coverWhen = definition.HasNativeCover ? File.GetLastWriteTimeUtc(coverPath) : DateTime.MinValue;
            DateTime auxWhen = definition.HasNativeAux ? File.GetLastWriteTimeUtc(auxPath) : DateTime.MinValue;
            long valueLength = new FileInfo(valuePath).Length;
            long coverLength = definition.HasNativeCover ? new FileInfo(coverPath).Length : 0;
            long auxLength = definition.HasNativeAux ? new FileInfo(auxPath).Length : 0;
            // Only decoding is timed; the manifest supplies the export time separately.
            var clock = Stopwatch.StartNew();
            NativeRawMap values = NativeRawMapDecoder.DecodeSampled(valuePath, raster.Width, raster.Height);
            NativeRawMap cover = definition.HasNativeCover ? NativeRawMapDecoder.DecodeSampled(coverPath, raster.Width, raster.Height) : null;
            NativeRawMap aux = definition.HasNativeAux ? NativeRawMapDecoder.DecodeSampled(auxPath, raster.Width, raster.Height) : null;
            clock.Stop();
            raster.NativeDecodeMilliseconds = clock.Elapsed.TotalMilliseconds;
            if (manifestWrite != File.GetLastWriteTimeUtc(manifestPath) ||
                valueWhen != File.GetLastWriteTimeUtc(valuePath) || valueLength != new FileInfo(valuePath).Length ||
                (definition.HasNativeCover && (coverWhen != File.GetLastWriteTimeUtc(coverPath) || coverLength != new FileInfo(coverPath).Length)) ||
                (definition.HasNativeAux && (auxWhen != File.GetLastWriteTimeUtc(auxPath) || auxLength != new FileInfo(auxPath).Length)))
                throw new IOException("Nativer Buffer wurde während des Lesens ersetzt");
            // Value and auxiliary maps must match their declared source sizes, and the cover map
            // the native size. Channel counts are compared for density maps; fruit layers get
            // their own check below.
            if (values.SourceWidth != definition.ValueSourceWidth || values.SourceHeight != definition.ValueSourceHeight ||
                (definition.ValueKind == "density" && !definition.IsNativeFruit && values.Channels != definition.ValueTotalChannels) ||
                (definition.HasNativeCover && (cover.SourceWidth != definition.NativeWidth || cover.SourceHeight != definition.NativeHeight)) ||
                (definition.HasNativeAux && (aux.SourceWidth != definition.AuxSourceWidth || aux.SourceHeight != definition.AuxSourceHeight || definition.AuxKind == "density" && aux.Channels != definition.AuxTotalChannels)))
                throw new InvalidDataException("Native Kartenabmessungen stimmen nicht überein");
            // Fruit layers store a type index in the low bits and state bits above it. For growth
            // layers, the state width needed is the highest first + count over all fruits.
            // Example: a 5-bit type index with states in bits 0–3 and 4–5 gives stateChannels 6,
            // so the map needs at least 11 channels.
            int stateChannels = definition.ValueTotalChannels;
            if (definition.DataSource == "nativeVanillaGrowth" && definition.NativeGrowthNumChannels.Count > 0)
                stateChannels = definition.NativeGrowthNumChannels.Max(kvp =>
                    kvp.Value + definition.NativeGrowthFirstChannels[kvp.Key]);
            if (definition.IsNativeFruit && (values.TypeIndexChannels <= 0 || values.TypeIndexChannels + stateChannels > values.Channels))
                throw new InvalidDataException("Frucht-Typindex-Kanäle fehlen im nativen GDM");
            // Only bits within the declared channel count may be set: with 8 channels the mask is
            // 0xFF, so a raw value of 0x100 throws. Fruit layers use the decoded map's own channel
            // count.
            uint valueMask = (uint)((1 << (definition.IsNativeFruit ? values.Channels : definition.ValueTotalChannels)) - 1);
            uint coverMask = (uint)(definition.HasNativeCover ? (1 << definition.CoverTotalChannels) - 1 : 0);
            uint auxMask = (uint)(definition.HasNativeAux ? (1 << definition.AuxTotalChannels) - 1 : 0);
            // Elements start at 0, so a pixel that no branch below assigns stays without a class.
            raster.Values = new int[raster.Width * raster.Height];
            for (int pixel = 0; pixel < raster.Values.Length; pixel++) {
                uint raw = NativeSample(values, pixel, raster.Width, raster.Height);
                if ((raw & ~valueMask) != 0) throw new InvalidDataException("Nativer Wert überschreitet Kanalstruktur");
                // The category comes from the low type-index bits for fruit layers, from the bits
                // above the type index for nativeVanillaState, and from the configured channel
                // range otherwise. A category with no raw mapping becomes class 0.
                int category;
                if (definition.IsNativeFruit)
                    category = (int)raw & ((1 << values.TypeIndexChannels) - 1);
                else if (definition.DataSource == "nativeVanillaState")
                    category = (int)(raw >> values.TypeIndexChannels);
                else
                    category = ExtractChannels(raw, definition.ValueFirstChannel, definition.ValueNumChannels);
                if (!definition.NativeRawClasses.TryGetValue(category, out int classValue)) classValue = 0;
                // A soil value with a ground mapping wins. Otherwise the pixel's fruit selects its
                // state range, read from the bits above the type index, and the state maps to a
                // class or to 0.
                if (definition.DataSource == "nativeVanillaGrowth") {
                    uint soilRaw = NativeSample(aux, pixel, raster.Width, raster.Height);
                    if ((soilRaw & ~auxMask) != 0) throw new InvalidDataException("Nativer Bodenwert überschreitet Kanalstruktur");
                    int soil = ExtractChannels(soilRaw, definition.AuxFirstChannel, definition.AuxNumChannels);
                    if (definition.NativeGroundClasses.TryGetValue(soil, out classValue)) raster.Values[pixel] = classValue;
                    else if (definition.NativeGrowthClasses.TryGetValue(category, out Dictionary<int,int> fruitStates)) {
                        int state = ExtractChannels(raw >> values.TypeIndexChannels, definition.NativeGrowthFirstChannels[category], definition.NativeGrowthNumChannels[category]);
                        raster.Values[pixel] = fruitStates.TryGetValue(state, out classValue) ? classValue : 0;
                    }
                } else if (definition.DataSource == "nativeVanillaValueMask") {
                    uint maskRaw = NativeSample(aux, pixel, raster.Width, raster.Height);
                    if ((maskRaw & ~auxMask) != 0) throw new InvalidDataException("Nativer Feldmaskenwert überschreitet Kanalstruktur");
                    int hasField = ExtractChannels(maskRaw, definition.AuxFirstChannel, definition.AuxNumChannels);
                    raster.Values[pixel] = hasField > 0 ? classValue : 0;
                } else if (!definition.HasNativeCover) raster.Values[pixel] = classValue;
                else {
                    uint coverRaw = NativeSample(cover, pixel, raster.Width, raster.Height);
                    if ((coverRaw & ~coverMask) != 0) throw new InvalidDataException("Nativer Abdeckungswert überschreitet Kanalstruktur");
                    int coverValue = ExtractChannels(coverRaw, definition.CoverFirstChannel, definition.CoverNumChannels);
                    if (definition.CoverSampledValue.HasValue &&
                        coverValue == definition.CoverSampledValue.Value)
                        raster.Values[pixel] = definition.CoverSampledClass.Value;
                    else if (definition.IsNativeSoil)
                        raster.Values[pixel] = ExtractChannels(raw, definition.ValueGateFirstChannel, definition.ValueGateNumChannels) == definition.ValueGateValue ? classValue : 0;
                    else if (coverValue <= 1 || coverValue > definition.CoverMaxValue)
                        raster.Values[pixel] = definition.NativeCoverClasses.TryGetValue(
                            NativeCoverKey(coverValue, 0), out int cleared) ? cleared : 0;
                    else if (definition.NativeCoverLevels.Contains(coverValue))
                        raster.Values[pixel] = definition.NativeCoverClasses.TryGetValue(
                            NativeCoverKey(coverValue, classValue), out int coveredValue) ? coveredValue :
                            definition.NativeCoverClasses.TryGetValue(NativeCoverKey(coverValue, 0), out int cleared) ? cleared : 0;
                    else raster.Values[pixel] = classValue;
                }
            }
            // Exactly 64 reference samples are required. Each must lie inside the raster, name
            // class 0 or a defined class, not repeat a pixel, and equal the computed value;
            // otherwise the whole layer is rejected.
            if (definition.UsesNativeVanilla) {
                int expected = Int(Text(root, "validationCount")), actual = 0;
                if (expected != 64) throw new InvalidDataException("Native Vanilla-Prüfpunkte fehlen");
                var validated = new HashSet<int>();
                foreach (var e in root.Elements("validation")) {
                    int x = Int(Text(e, "x")), y = Int(Text(e, "y")), classValue = Int(Text(e, "classValue"));
                    if (x >= raster.Width || y >= raster.Height || (classValue != 0 && !definition.Classes.ContainsKey(classValue)) || !validated.Add(y * raster.Width + x) || raster.Values[y * raster.Width + x] != classValue) throw new InvalidDataException("Nativer Vanilla-Layer weicht von Spiel-Stichprobe ab"); actual++;
                }
                if (actual != expected) throw new InvalidDataException("Native Vanilla-Stichprobe unvollständig");
            }
            return raster;
        }
        /// <summary>
        /// Maps the definition's kind to the file extension that the manifest must use.
        /// </summary>
        private static string NativeExtension(string kind) {
            if (kind == "density") return ".gdm";
            if (kind == "bitVector") return ".grle";
            throw new InvalidDataException("Unbekannter nativer Kartentyp");
        }
        /// <summary>
        /// Nearest-neighbour sampling at pixel centres: the source index is floor((2x + 1) ×
        /// sourceWidth / (2 × width)), computed in long. Example: a 4096 source into 1024 takes x 0
        /// → 2 and x 1023 → 4094. A 1024 source into 2048 takes x 0 and 1 → 0, and x 2 → 1. Equal
        /// sizes use the direct index.
        /// </summary>
        private static uint NativeSample(NativeRawMap map, int pixel, int width, int height) {
            if (map.Width == width && map.Height == height) return map.Values[pixel];
            int x = pixel % width, y = pixel / width;
            int sourceX = (int)(((long)(2 * x + 1) * map.Width) / (2 * width));
            int sourceY = (int)(((long)(2 * y + 1) * map.Height) / (2 * height));
            return map.Values[sourceY * map.Width + sourceX];
        }

        /// <summary>
        /// Returns numChannels bits starting at bit firstChannel. Example: 180 (binary 10110100)
        /// with first 2 and count 3 gives 45 &amp; 7 = 5.
        /// </summary>
        private static int ExtractChannels(uint value, int firstChannel, int numChannels) {
            return (int)((value >> firstChannel) & ((1 << numChannels) - 1));
        }
        private static double NonNegativeDouble(string text) {
            double v;
            if (!Double.TryParse(text, NumberStyles.Float, Invariant, out v) ||
                Double.IsNaN(v) || Double.IsInfinity(v) || v < 0) throw new InvalidDataException("Ungültige Zeitangabe");
            return v;
        }
        /// <summary>
        /// Files over 32,000,000 bytes are refused before any reading. Byte-order-mark detection is
        /// off, and the decoder throws on invalid UTF-8, so corrupt bytes surface as an exception
        /// rather than as replacement characters.
        /// </summary>
        public static RasterLayer ReadRaster(string path, LayerCatalog catalog, LayerDefinition definition, long request, long newest) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length > 32000000) throw new InvalidDataException("Layerdatei zu groß");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 65536))
                    return ParseRaster(reader, catalog, definition, request, newest);
            } }
        /// <summary>
        /// Works like ReadRaster with a 16,000,000-byte limit; baseSequence is the sequence of the
        /// raster the delta must apply to.
        /// </summary>
        public static LayerDelta ReadDelta(string path, LayerCatalog catalog, LayerDefinition definition, long request, long baseSequence, long newest) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length > 16000000) throw new InvalidDataException("Layer-Delta zu groß");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 65536))
                    return ParseDelta(reader, catalog, definition, request, baseSequence, newest);
            }
        }
        /// <summary>
        /// The format is "WF_DELTA 1", then "key value" header lines closed by "DATA", then one ROW
        /// line per rectangle row, and finally "END sequence". The delta is accepted only for the
        /// exact base, request, map, session, layer and legend revision, and only if it is newer
        /// than newest.
        /// </summary>
        internal static LayerDelta ParseDelta(TextReader r, LayerCatalog catalog, LayerDefinition definition, long request, long baseSequence, long newest) {
            if (r.ReadLine() != "WF_DELTA 1") throw new InvalidDataException("Delta-Header fehlt");
            var values = new Dictionary<string, string>();
            string line; int count = 0;
            // Each header line is split at its first space: the key must be non-empty and unique,
            // and the value keeps any later spaces. The counter is tested before it is
            // incremented, so at most 21 header lines are allowed before DATA; unknown keys are
            // stored but ignored.
            while ((line = r.ReadLine()) != "DATA") { if (line == null || count++ > 20) throw new InvalidDataException("Delta-Header unvollständig"); int s = line.IndexOf(' '); if (s <= 0 || values.ContainsKey(line.Substring(0, s))) throw new InvalidDataException("Ungültiger Delta-Header"); values.Add(line.Substring(0, s), line.Substring(s + 1)); }
            foreach (string name in new[] { "sequence", "baseSequence", "requestSequence", "mapId", "sessionId", "layerId", "width", "height", "x", "y", "rectWidth", "rectHeight", "legendRevision" }) if (!values.ContainsKey(name)) throw new InvalidDataException("Delta-Header fehlt: " + name);
            var delta = new LayerDelta {
                Sequence = Long(values["sequence"]), BaseSequence = Long(values["baseSequence"]), RequestSequence = Long(values["requestSequence"]),
                MapId = values["mapId"], SessionId = values["sessionId"], LayerId = values["layerId"],
                Width = Int(values["width"]), Height = Int(values["height"]), X = Int(values["x"]), Y = Int(values["y"]), RectWidth = Int(values["rectWidth"]), RectHeight = Int(values["rectHeight"]), Revision = Int(values["legendRevision"]) };
            if (delta.MapId != catalog.MapId || delta.SessionId != catalog.SessionId || delta.LayerId != definition.Id || delta.RequestSequence != request || delta.BaseSequence != baseSequence || delta.Sequence <= newest || delta.Revision != catalog.Revision) throw new InvalidDataException("Veraltetes oder fremdes Layer-Delta");
            // The full raster is square at 512, 1024 or 2048, and the rectangle must lie wholly
            // inside it, which ApplyDelta relies on when it copies rows.
            if (delta.Width != delta.Height || (delta.Width != 512 && delta.Width != 1024 && delta.Width != 2048) || delta.X < 0 || delta.Y < 0 || delta.RectWidth <= 0 || delta.RectHeight <= 0 || delta.X + delta.RectWidth > delta.Width || delta.Y + delta.RectHeight > delta.Height) throw new InvalidDataException("Ungültige Delta-Fläche");
            delta.Values = new int[delta.RectWidth * delta.RectHeight];
            for (int y = 0; y < delta.RectHeight; y++) {
                // Rows must arrive in order, each carrying its index. Each run is value:length;
                // the runs must fill the row exactly and use class 0 or a defined class. Example:
                // RectWidth 5 and "ROW 0 3:2,0:3" give 3, 3, 0, 0, 0. Checking each length against
                // the remaining width prevents writes past the row.
                line = r.ReadLine(); string prefix = "ROW " + y.ToString(Invariant) + " ";
                if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Delta-Zeile fehlt");
                int x = 0;
                foreach (string run in line.Substring(prefix.Length).Split(',')) {
                    string[] part = run.Split(':'); if (part.Length != 2) throw new InvalidDataException("Delta-RLE ungültig");
                    int value = Int(part[0]), length = Int(part[1]); if (length <= 0 || length > delta.RectWidth - x || (value != 0 && !definition.Classes.ContainsKey(value))) throw new InvalidDataException("Delta-RLE-Länge oder Klasse ungültig");
                    for (int i = 0; i < length; i++) delta.Values[y * delta.RectWidth + x++] = value;
                }
                if (x != delta.RectWidth) throw new InvalidDataException("Delta-Zeile unvollständig");
            }
            // The end marker must repeat the header's sequence and be followed by end of file,
            // which catches truncated or concatenated files.
            if (r.ReadLine() != "END " + delta.Sequence.ToString(Invariant) || r.ReadLine() != null) throw new InvalidDataException("Delta-Abschlussmarker fehlt oder zusätzliche Daten");
            return delta;
        }
        /// <summary>
        /// The base raster is not modified: its pixel array is cloned, and each delta row is copied
        /// into the clone. Every other property, including Sequence and the timings, is taken from
        /// the base. Identity, size and revision must match, and the base's sequence must equal the
        /// delta's BaseSequence.
        /// </summary>
        internal static RasterLayer ApplyDelta(RasterLayer source, LayerDelta delta) {
            if (source == null || source.Values == null || delta == null || delta.Values == null ||
                source.Sequence != delta.BaseSequence || source.RequestSequence != delta.RequestSequence
                || source.MapId != delta.MapId || source.SessionId != delta.SessionId || source.LayerId != delta.LayerId
                || source.Width != delta.Width || source.Height != delta.Height || source.Revision != delta.Revision)
                throw new InvalidDataException("Delta passt nicht zum Basisraster");
            var result = new RasterLayer { Sequence = source.Sequence, RequestSequence = source.RequestSequence,
                MapId = source.MapId, SessionId = source.SessionId, LayerId = source.LayerId, Revision = source.Revision,
                Width = source.Width, Height = source.Height, Bounds = source.Bounds, Definition = source.Definition,
                NativeExportMilliseconds = source.NativeExportMilliseconds,
                NativeDecodeMilliseconds = source.NativeDecodeMilliseconds,
                Values = (int[])source.Values.Clone() };
            // The destination offset is (Y + y) × Width + X: with Width 1024, X 10 and Y 20, the
            // first row starts at 20490.
            for (int y = 0; y < delta.RectHeight; y++) Array.Copy(delta.Values, y * delta.RectWidth, result.Values, (delta.Y + y) * result.Width + delta.X, delta.RectWidth);
            return result; }
        /// <summary>
        /// Uses the same layout as ParseDelta, with header "WF_LAYER 1", at most 16 header lines, a
        /// required bounds entry and one ROW line per full raster row. Stale or foreign input
        /// throws InvalidDataException here, not ObsoleteLayerException.
        /// </summary>
        internal static RasterLayer ParseRaster(TextReader r, LayerCatalog catalog, LayerDefinition definition, long request, long newest) {
            if (r.ReadLine() != "WF_LAYER 1") throw new InvalidDataException("Layer-Header fehlt");
            var values = new Dictionary<string, string>(); string line; int count = 0;
            while ((line = r.ReadLine()) != "DATA") {
                if (line == null || count++ > 15) throw new InvalidDataException("Layer-Header unvollständig");
                int s = line.IndexOf(' '); if (s <= 0 || values.ContainsKey(line.Substring(0, s))) throw new InvalidDataException("Ungültiger Header");
                values.Add(line.Substring(0, s), line.Substring(s + 1));
            }
            foreach (string k in new[] { "sequence", "requestSequence", "mapId", "sessionId", "layerId", "width", "height", "legendRevision", "bounds" })
                if (!values.ContainsKey(k)) throw new InvalidDataException("Header fehlt: " + k);
            var raster = new RasterLayer { Sequence = Long(values["sequence"]), RequestSequence = Long(values["requestSequence"]),
                MapId = values["mapId"], SessionId = values["sessionId"], LayerId = values["layerId"], Width = Int(values["width"]), Height = Int(values["height"]), Revision = Int(values["legendRevision"]), Definition = definition };
            if (raster.MapId != catalog.MapId || raster.SessionId != catalog.SessionId || raster.LayerId != definition.Id || raster.RequestSequence != request || raster.Sequence <= newest || raster.Revision != catalog.Revision) throw new InvalidDataException("Veralteter oder fremder Layer");
            if (raster.Width != raster.Height || (raster.Width != 512 && raster.Width != 1024 && raster.Width != 2048)) throw new InvalidDataException("V1 erwartet 512×512, 1024×1024 oder 2048×2048");
            string[] b = values["bounds"].Split(' '); if (b.Length != 4) throw new InvalidDataException("Rastergrenzen fehlen");
            float left = Unit(b[0]), top = Unit(b[1]), right = Unit(b[2]), bottom = Unit(b[3]);
            // Bounds must form a non-empty rectangle, with left < right and top < bottom, in
            // normalised units.
            if (right <= left || bottom <= top) throw new InvalidDataException("Ungültige Rasterorientierung");
            raster.Bounds = new RectangleF(left, top, right - left, bottom - top);
            raster.Values = new int[raster.Width * raster.Height];
            for (int y = 0; y < raster.Height; y++) {
                line = r.ReadLine(); string prefix = "ROW " + y.ToString(Invariant) + " ";
                if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Rasterzeile fehlt");
                int x = 0;
                foreach (string run in line.Substring(prefix.Length).Split(',')) {
                    string[] p = run.Split(':'); if (p.Length != 2) throw new InvalidDataException("RLE ungültig");
                    int value = Int(p[0]), length = Int(p[1]); if (length <= 0 || length > raster.Width - x || (value != 0 && !definition.Classes.ContainsKey(value))) throw new InvalidDataException("RLE-Länge oder Klasse ungültig");
                    for (int i = 0; i < length; i++) raster.Values[y * raster.Width + x++] = value;
                }
                if (x != raster.Width) throw new InvalidDataException("Rasterzeile unvollständig");
            }
            if (r.ReadLine() != "END " + raster.Sequence.ToString(Invariant) || r.ReadLine() != null) throw new InvalidDataException("Abschlussmarker fehlt oder zusätzliche Daten");
            return raster; }
    }
}
