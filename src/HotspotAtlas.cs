/*
 * Loads the map hotspot icon atlas and draws its named icons, alongside two groups of self-tests
 * that throw on the first failed check. HotspotAtlas decodes a 1024x1024 DDS texture, either from
 * disk or from the embedded copy, and maps icon names to fixed rectangles in it. Draw tints an
 * icon with a colour matrix, rotates it about its centre and caches each cut-out icon until
 * Dispose. HotfixSelfTests checks MapCanvas number switches, LayerPanel layout and the vehicle
 * HUD, saving screenshots under work/tests. HubConfigSelfTests checks how AppConfig merges saves
 * from stale instances and how a second app instance is handled, restoring the user's config file
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

[assembly: AssemblyTitle("SELVILOR External Map")]
[assembly: AssemblyDescription("Standalone Farming Simulator 2025 field and POI map")]
[assembly: AssemblyProduct("SELVILOR External Map")]
[assembly: AssemblyVersion("0.9.38.0")]
[assembly: AssemblyFileVersion("0.9.38.0")]
[assembly: ComVisible(false)]

namespace BelreTo {
    internal static class HotfixSelfTests {
        /// <summary>
        /// Throws instead of returning, so the first failed check ends the whole test method with
        /// its message.
        /// </summary>
        static void Assert(bool result, string message) { if (!result) throw new InvalidOperationException(message); }
        /// <summary>
        /// Reads a private instance field by reflection; a misspelled name makes GetField return
        /// null, and the GetValue call on it then throws NullReferenceException.
        /// </summary>
        static object Field(object obj, string name) { return obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj); }
        /// <summary>
        /// Yields every descendant depth-first, each parent before its children, without the
        /// starting control itself.
        /// </summary>
        static IEnumerable<Control> All(Control control) { foreach (Control child in control.Controls) { yield return child; foreach (Control nested in All(child)) yield return nested; } }
        /// <summary>
        /// Compares a 49x31 pixel window centred on (x, y); the window must lie inside both bitmaps
        /// or GetPixel throws.
        /// </summary>
        static bool RegionDiffers(Bitmap a, Bitmap b, int x, int y) { for (int yy = -15; yy <= 15; yy++) for (int xx = -24; xx <= 24; xx++) if (a.GetPixel(x + xx, y + yy) != b.GetPixel(x + xx, y + yy)) return true; return false; }
        /// <summary>
        /// Renders a baseline with every overlay off, then checks that each number switch changes
        /// only its own region of the canvas.
        /// </summary>
        public static void NumberSwitches() {
            // The POI name "17" must not be used; the number comes from the id after the colon.
            Assert(MapCanvas.PureNumber("17", "farmland:44") == "44", "Grundstück verwendet numerischen Anzeigenamen statt echter ID");
            using (MapCanvas c = new MapCanvas()) {
                using (Bitmap a = new Bitmap(400, 400), b = new Bitmap(400, 400)) {
                    c.Size = new Size(400, 400); c.SetMapImage(new Bitmap(400, 400)); c.ShowPois = false; c.ShowFieldNumbers = false; c.ShowFarmlandNumbers = false;
                    // The field and POI are at .2 and .7 of the 400-pixel canvas, which is where
                    // the region checks at (80,80) and (280,280) look.
                    c.Fields = new FieldSnapshot(); c.Fields.Fields.Add(new FieldShape { Id = 17, FarmlandId = 70, Number = "17", Label = new PointF(.2F, .2F), Points = new[] { new PointF(.1F, .1F), new PointF(.3F, .1F), new PointF(.3F, .3F), new PointF(.1F, .3F) } });
                    // The POI's name equals the field number on purpose, and ShowPois stays false,
                    // so the farmland label at (280,280) can only come from ShowFarmlandNumbers.
                    c.Pois = new PoiSnapshot(); c.Pois.Points.Add(new PoiData { Id = "farmland:44", FarmlandId = 44, Name = "17", Category = "FARMLAND", Position = new PointF(.7F, .7F) });
                    c.DrawToBitmap(a, new Rectangle(Point.Empty, a.Size));
                    for (int state = 0; state < 4; state++) {
                        // Bit 0 of state drives field numbers and bit 1 farmland numbers; for
                        // example, state 2 turns only farmland numbers on, so only the (280,280)
                        // region may differ from the baseline.
                        bool fieldNumbers = (state & 1) != 0, farmNumbers = (state & 2) != 0; c.ShowFieldNumbers = fieldNumbers; c.ShowFarmlandNumbers = farmNumbers; c.InvalidateStatic(); c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
                        Assert(RegionDiffers(a, b, 80, 80) == fieldNumbers, "Feldnummer reagiert auf falschen Schalter");
                        Assert(RegionDiffers(a, b, 280, 280) == farmNumbers, "Grundstücksnummer reagiert auf falschen Schalter oder POIs");
                    }
                }
            }
        }
        /// <summary>
        /// Checks LayerPanel's visible controls and private state after construction with the
        /// layers group expanded.
        /// </summary>
        public static void Layers() {
            using (MapCanvas canvas = new MapCanvas()) using (LayerPanel panel = new LayerPanel(canvas, Path.GetTempPath(), new AppConfig { LayersGroupExpanded = true })) {
                // An inactive Precision Farming status must leave the status label hidden and
                // empty.
                panel.SetPrecisionFarmingStatus("inactive"); Label pf = (Label)Field(panel, "_pfStatus"); Assert(!pf.Visible && pf.Text == "", "PF-inaktiv besitzt sichtbare Ersatzmeldung");
                CheckBox m = (CheckBox)Field(panel, "_followMinimapPlus");
                // The follow checkbox must stay hidden whether MinimapPlus is unavailable,
                // available or unavailable again, while the availability flag itself must follow
                // the setter.
                panel.SetMinimapPlusAvailable(false); Assert(!m.Visible, "MinimapPlus-Platzhalter sichtbar");
                panel.SetMinimapPlusAvailable(true); Assert(panel.MinimapPlusAvailable && !m.Visible, "MinimapPlus-Verfügbarkeitsmerkmal oder versteckte Zustandsbrücke falsch");
                panel.SetMinimapPlusAvailable(false); Assert(!m.Visible, "MinimapPlus bleibt nach Sitzungsende sichtbar");
                Control legend = (Control)Field(panel, "_legend"), quality = (Control)Field(panel, "_quality");
                // Both controls must share a parent, and the legend must have the lower child
                // index.
                Assert(legend.Parent == quality.Parent && legend.Parent.Controls.GetChildIndex(legend) < quality.Parent.Controls.GetChildIndex(quality), "Darstellung steht vor Layer-/Klassenwahl");
                Assert((bool)Field(panel, "_autoRefresh"), "Automatische Aktualisierung deaktiviert");
                // Compares against the texts in the current UiText language, so a control labelled
                // in another language would not be caught.
                Assert(!All(panel).Any(c => c.Text == UiText.Get("refresh") || c.Text == UiText.Get("autoRefresh")), "Alte Refresh-Bedienelemente vorhanden");
                Assert(((Label)Field(panel, "_status")).Parent == null, "Zeitstempel bleibt in normaler UI");
                // Every Button found anywhere in the panel must be a WfButton.
                Assert(All(panel).Where(c => c is Button).All(c => c is WfButton), "Windows-Standardbutton im Layerbereich");
                // The path is relative to the current directory, and the folder is not created
                // here.
                using (Bitmap image = new Bitmap(250, 760)) { panel.Size = image.Size; panel.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save("work/tests/hotfix-layers.png"); }
            }
        }
        public static void Hud() {
            // The language is restored in finally so that a failure cannot leave later code
            // running in German.
            string oldLanguage = UiText.Language;
            try {
                UiText.Language = "de";
                // Numbers carry six decimals so the formatting checks below can spot raw output;
                // the element holds three extension children.
                XElement root = XElement.Parse("<telemetry><localVehicleHud vehicleId='v1' name='Big X 1180' selectedName='Pick-up 300' speed='12.000000' speedUnit='km/h' rpm='1844.000000' gaugeMinimum='600' gaugeMaximum='2400' gaugeMode='RPM' gaugeValue='1844' gear='D' automatic='true' cruise='41.000000' cruiseActive='true' fuelType='Diesel' fuel='748' fuelCapacity='1100' repair='.99' operatingTime='1800000' aiMode='Spurführung' aiStatus='active'><fills><fill name='Stroh' level='7000' capacity='7000' tonnesPerLiter='.000045'/></fills><selectedFills><fill name='Saatgut' level='100' capacity='500'/></selectedFills><implement name='Big X 1180' selected='false' turnedOn='true'/><implement name='Pick-up 300' selected='true' turnedOn='true' lowered='true' sections='1 1 0 1'/><extension kind='width' level='6' maximum='75'/><extension kind='mode' value='Arbeitsmodus: Breit'/><extension kind='mix' label='Stroh' level='.15' minimum='.1' maximum='.3' warning='false'/></localVehicleHud></telemetry>");
                TelemetrySnapshot telemetry = new TelemetrySnapshot { SourceMode = "desktop", LocalPlayer = new MarkerData { SourceType = "localPlayerVehicle", CurrentVehicleId = "v1" } };
                LocalVehicleHud.Parse(telemetry, root);
                LocalVehicleHudData data = telemetry.LocalVehicleHud;
                // uiLanguage is not in the XML, so Parse is expected to record the current UiText
                // language.
                Assert(data.extensions.Count == 3 && data.values["uiLanguage"] == "de", "Direkte Erweiterungsdaten werden nicht eingelesen");
                Assert(LocalVehicleHud.AiStatus(data) == "Aktiv", "Interner AI-Code sichtbar");
                // No HUD line may contain a raw six-decimal number or the word "Lenkstatus".
                Assert(!LocalVehicleHud.Lines(data, "L").Any(x => x.Contains("000000") || x.Contains("Lenkstatus")), "Unformatierte numerische Werte sichtbar");
                // Index 1 is the mode extension, whose value must come out as status text.
                Assert(!LocalVehicleHud.ExtensionText(data.extensions[1]).Contains("%s"), "Rohes Vanilla-Format statt Status");
                using (LocalVehicleHudPanel hud = new LocalVehicleHudPanel()) {
                    // Width is capped at 360 and height at 1000.
                    hud.UpdateData(data, "L"); hud.Size = hud.FitSize(360, 1000);
                    Assert(!hud.AutoScroll && hud.Controls.Count == 0, "HUD besitzt scrollbaren Text-/Schema-Bereich");
                    using (Bitmap image = new Bitmap(hud.Width, hud.Height)) { hud.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save("work/tests/hotfix-hud.png"); }
                    Size fit = hud.FitSize(320, 440); Assert(fit.Width <= 320 && fit.Height <= 440, "HUD läuft aus verfügbarem Bereich");
                    // Passing null must hide the panel and leave the parsed data untouched; the
                    // fill level is still the 7000 from the XML.
                    hud.UpdateData(null, "L"); Assert(!hud.Visible && data.fills[0].level == 7000, "Ausschalten verändert Telemetrie");
                    UiText.Language = "en";
                    Assert(LocalVehicleHud.AiStatus(data) == "Active", "HUD-Zustände nicht lokalisiert");
                    // The selected fill has no tonnesPerLiter, so a kg amount must report that
                    // mass data is unavailable, now in English.
                    Assert(LocalVehicleHud.FillAmount(data.selectedFills[0], "kg").Contains("Mass data unavailable"), "Englische Massendatenmeldung fehlt");
                }
            } finally { UiText.Language = oldLanguage; }
        }
    }
    /// <summary>
    /// Owns the decoded atlas bitmap and every cached slice, and Dispose frees all of them.
    /// </summary>
    internal sealed class HotspotAtlas : IDisposable {
        readonly Bitmap _bitmap;
        /// <summary>
        /// Keys are icon names without the "mapHotspots." prefix, compared ordinally.
        /// </summary>
        readonly Dictionary<string, Rectangle> _slices;
        // Mono's libgdiplus applies a colour matrix to the whole image handed to DrawImage, so each slice is cut once and drawn alone.
        readonly Dictionary<string, Bitmap> _cutSlices = new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        /// <summary>
        /// Private, so atlases are only built through Load.
        /// </summary>
        HotspotAtlas(Bitmap bitmap, Dictionary<string, Rectangle> slices) { _bitmap = bitmap; _slices = slices; }

        /// <summary>
        /// A file under baseDirectory/assets takes precedence over the embedded asset; any other
        /// texture size disposes the decoded bitmap and throws InvalidDataException.
        /// </summary>
        public static HotspotAtlas Load(string baseDirectory) {
            string path = Path.Combine(baseDirectory, "assets", "mapHotspots.dds");
            Bitmap bitmap;
            using (Stream stream = File.Exists(path) ? File.OpenRead(path) : EmbeddedAssets.Open("assets/mapHotspots.dds")) bitmap = DdsDecoder.Decode(stream);
            if (bitmap.Width != 1024 || bitmap.Height != 1024) { bitmap.Dispose(); throw new InvalidDataException("mapHotspots.dds hat nicht die Vanilla-Größe 1024x1024"); }
            Dictionary<string, Rectangle> s = new Dictionary<string, Rectangle>(StringComparer.Ordinal);
            // Each Add places a 100x100 cell at the given top-left; "circle" is the only larger
            // entry, at 201x201; a repeated name would throw from Dictionary.Add.
            Add(s, "animalsBee", 760, 327); Add(s, "animalsChicken", 112, 327); Add(s, "animalsCow", 436, 327);
            Add(s, "animalsHorse", 544, 327); Add(s, "animalsPig", 220, 327); Add(s, "animalsSheep", 328, 327);
            Add(s, "boat", 436, 543); Add(s, "car", 436, 4); Add(s, "castle", 544, 543);
            s.Add("circle", new Rectangle(764, 547, 201, 201));
            Add(s, "contract", 760, 219); Add(s, "contractConstruction", 4, 435); Add(s, "contractDeadwood", 328, 435);
            Add(s, "contractStone", 112, 435); Add(s, "contractWoodTransport", 220, 435); Add(s, "exclamationMark", 544, 435);
            Add(s, "ferry", 868, 111); Add(s, "fishBreeding", 652, 651); Add(s, "fishPond", 652, 543);
            Add(s, "harvester", 328, 4); Add(s, "header", 4, 111); Add(s, "horse", 544, 111);
            Add(s, "loadingStation", 868, 219); Add(s, "loadingStationElectricCharge", 652, 219); Add(s, "loadingStationFuel", 544, 219);
            Add(s, "miniMapField", 652, 435); Add(s, "miniMapHotspot", 868, 327); Add(s, "missionBorder", 4, 543);
            Add(s, "motorbike", 760, 111); Add(s, "npc", 760, 435); Add(s, "other", 652, 4);
            Add(s, "otherAnimalDealer", 4, 327); Add(s, "otherHouse", 436, 219); Add(s, "otherShop", 328, 219);
            Add(s, "otherTrain", 652, 327); Add(s, "pallet", 868, 435); Add(s, "playerPosition", 4, 4);
            Add(s, "production", 220, 219); Add(s, "rollercoaster", 112, 543); Add(s, "tipStation", 4, 219);
            Add(s, "tipStationTrain", 112, 219); Add(s, "tool", 220, 111); Add(s, "toolTrailed", 328, 111);
            Add(s, "tractor", 220, 4); Add(s, "trailer", 112, 111); Add(s, "train", 652, 111);
            Add(s, "truck", 112, 4); Add(s, "twister", 436, 435); Add(s, "wheelLoader", 544, 4);
            Add(s, "wildlife", 544, 651); Add(s, "woodHarvester", 220, 543); Add(s, "worker", 436, 111);
            Add(s, "workerDirection", 868, 4); Add(s, "workerDirectionArrow", 328, 543); Add(s, "workerPosition", 760, 4);
            return new HotspotAtlas(bitmap, s);
        }
        static void Add(Dictionary<string, Rectangle> slices, string id, int x, int y) { slices.Add(id, new Rectangle(x, y, 100, 100)); }
        /// <summary>
        /// Requires the exact ordinal prefix: "mapHotspots.tractor" gives "tractor", while
        /// "tractor" or null gives null.
        /// </summary>
        static string SliceName(string exactSliceId) { return exactSliceId == null || !exactSliceId.StartsWith("mapHotspots.", StringComparison.Ordinal) ? null : exactSliceId.Substring("mapHotspots.".Length); }
        public bool Contains(string exactSliceId) { string name = SliceName(exactSliceId); return name != null && _slices.ContainsKey(name); }
        /// <summary>
        /// Returns false without drawing for a null, unprefixed or unknown id, so callers can fall
        /// back to other drawing.
        /// </summary>
        public bool Draw(Graphics graphics, string exactSliceId, PointF center, float size, double rotation, Color color) {
            string name = SliceName(exactSliceId); Rectangle source; if (name == null || !_slices.TryGetValue(name, out source)) return false;
            // Height keeps the source aspect ratio; for a 100x100 cell with size 24 and centre
            // (100,50), dest is (88,38,24,24).
            float width = size, height = size * source.Height / source.Width; RectangleF dest = new RectangleF(center.X - width / 2, center.Y - height / 2, width, height);
            // The saved state is restored in finally, so the rotation and interpolation settings
            // never reach the caller's later drawing.
            GraphicsState state = graphics.Save();
            try {
                // Rotation is in radians and is negated before being turned into degrees: π/2
                // becomes -90, which in GDI+'s y-down space turns the icon counter-clockwise on
                // screen about its centre.
                graphics.TranslateTransform(center.X, center.Y); graphics.RotateTransform((float)(-rotation * 180 / Math.PI)); graphics.TranslateTransform(-center.X, -center.Y);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (var attributes = new ImageAttributes()) {
                    // Each channel is scaled by the tint's fraction, so a white icon pixel takes
                    // the tint exactly; for example, tint (255,128,0) keeps red, halves green and
                    // drops blue.
                    float r = color.R / 255F, g = color.G / 255F, b = color.B / 255F, a = color.A / 255F;
                    ColorMatrix matrix = new ColorMatrix(new[] {
                        new[] { r, 0F, 0F, 0F, 0F }, new[] { 0F, g, 0F, 0F, 0F }, new[] { 0F, 0F, b, 0F, 0F },
                        new[] { 0F, 0F, 0F, a, 0F }, new[] { 0F, 0F, 0F, 0F, 1F }
                    });
                    attributes.SetColorMatrix(matrix);
                    // A slice is cut on the first draw of each name and kept until Dispose, in the
                    // atlas's pixel format.
                    Bitmap slice; if (!_cutSlices.TryGetValue(name, out slice)) _cutSlices.Add(name, slice = _bitmap.Clone(source, _bitmap.PixelFormat));
                    // The destination is rounded to whole pixels, and the source rectangle starts
                    // at the slice's own origin.
                    graphics.DrawImage(slice, Rectangle.Round(dest), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }
            } finally { graphics.Restore(state); }
            return true;
        }
        /// <summary>
        /// Drawing after Dispose would use disposed bitmaps.
        /// </summary>
        public void Dispose() { foreach (Bitmap slice in _cutSlices.Values) slice.Dispose(); _bitmap.Dispose(); }
    }

    internal static class HubConfigSelfTests {
        /// <summary>
        /// The user's config bytes are captured first and written back in finally, or the file is
        /// removed if none existed.
        /// </summary>
        public static void StaleSaveRetainsNewPairing() {
            byte[] original = File.Exists(AppConfig.ConfigPath) ? File.ReadAllBytes(AppConfig.ConfigPath) : null;
            try {
                AppConfig old = new AppConfig { HubEnabled = true, HubServerId = "config-test-server", HubSourceId = "old-source" };
                old.SetHubSourceCredential("synthetic-old-key"); old.Save();
                // Both instances load the same saved state, so stale keeps the old pairing in
                // memory while fresh changes it.
                AppConfig stale = AppConfig.Load();
                AppConfig fresh = AppConfig.Load();
                fresh.HubSourceId = "fresh-source"; fresh.SetHubSourceCredential("synthetic-fresh-key"); fresh.Save();
                // Saving the stale instance must keep fresh's pairing, still apply WindowX, and
                // update stale's own HubSourceId.
                stale.WindowX = 345; stale.Save();
                AppConfig reloaded = AppConfig.Load();
                if (reloaded.HubSourceId != "fresh-source" || reloaded.GetHubSourceCredential() != "synthetic-fresh-key" || reloaded.WindowX != 345 || stale.HubSourceId != "fresh-source") throw new Exception("Veraltetes Speichern hat die neue Kopplung überschrieben");
                // A pairing removed elsewhere must not be restored by a later stale save.
                reloaded.ClearHubSource(); reloaded.Save();
                stale.WindowX = 346; stale.Save();
                if (AppConfig.Load().HasHubCredential) throw new Exception("Veraltetes Speichern hat eine entfernte Kopplung wiederhergestellt");
                // A deliberate pairing set on the stale instance itself must still be saved.
                stale.HubEnabled = true; stale.HubServerId = "config-test-server"; stale.HubSourceId = "intentional-new-source"; stale.SetHubSourceCredential("synthetic-intentional-key"); stale.Save();
                if (AppConfig.Load().HubSourceId != "intentional-new-source") throw new Exception("Bewusstes erneutes Pairing wurde nicht gespeichert");
                AppConfig locked;
                // The file is opened with FileShare.None while loading, so the values loaded here
                // come from a load that could not read the file; saving them must not replace the
                // stored WindowX of 346.
                using (new FileStream(AppConfig.ConfigPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) locked = AppConfig.Load();
                locked.Save();
                if (AppConfig.Load().WindowX != 346) throw new Exception("Standardwerte nach gesperrtem Laden haben die gespeicherte Konfiguration überschrieben");
                // Writes truncated XML; Load then Save must move the unreadable text aside to
                // ".unreadable" and write a fresh config without the old values.
                File.WriteAllText(AppConfig.ConfigPath, "<AppConfig");
                AppConfig.Load().Save();
                if (!File.ReadAllText(AppConfig.ConfigPath + ".unreadable").StartsWith("<AppConfig", StringComparison.Ordinal) || AppConfig.Load().WindowX == 346) throw new Exception("Unlesbare Konfiguration wird nicht beiseitegelegt oder blockiert das Speichern");
            } finally {
                File.Delete(AppConfig.ConfigPath + ".unreadable");
                if (original == null) { if (File.Exists(AppConfig.ConfigPath)) File.Delete(AppConfig.ConfigPath); }
                else File.WriteAllBytes(AppConfig.ConfigPath, original);
            }
        }

        public static void SingleInstance() {
            long logLength = File.Exists(AppLog.LogPath) ? new FileInfo(AppLog.LogPath).Length : 0;
            // Starts a second process from this process's main module, passing the entry assembly
            // path as its argument.
            System.Diagnostics.Process first = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "\"" + Assembly.GetEntryAssembly().Location + "\"") { UseShellExecute = false });
            try {
                // Polls every 100 ms for up to 60 seconds until the child logs its start; a child
                // that exits early or a timeout fails the test.
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                while (!LogSince(logLength).Contains("Anwendung gestartet")) {
                    if (first.HasExited || DateTime.UtcNow > deadline) throw new Exception("Erster App-Start wurde blockiert");
                    Thread.Sleep(100);
                }
                // The child holds the guard, so this process must not acquire it.
                using (AppInstanceGuard second = new AppInstanceGuard())
                    if (second.Acquired) throw new Exception("Zweite gleichzeitige App wurde zugelassen");
            } finally {
                // Waiting for exit makes sure the child has ended before the restart check tries
                // the guard again.
                if (!first.HasExited) first.Kill();
                first.WaitForExit();
            }
            using (AppInstanceGuard restarted = new AppInstanceGuard()) {
                if (!restarted.Acquired) throw new Exception("Neustart nach Beenden wurde blockiert");
            }
        }

        /// <summary>
        /// Returns only the log text written after offset; FileShare.ReadWrite lets the running app
        /// keep writing, and OpenOrCreate creates an empty log if none exists.
        /// </summary>
        private static string LogSince(long offset) {
            using (FileStream stream = new FileStream(AppLog.LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)) {
                // The offset is clamped to the file length: offset 500 on a 300-byte log seeks to
                // 300 and returns an empty string.
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

    }
}
