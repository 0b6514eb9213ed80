/*
 * Runs the application's built-in self-test suite and writes a German-language report. Run creates
 * a unique temporary folder and then calls Test for each check in a fixed order; a check passes by
 * returning and fails by throwing. Test turns a thrown exception into a failure line and counts
 * passes and failures in static fields, and Skip records checks that cannot run on this machine.
 * After each check a line is appended to a progress file beside the report, but the full report
 * and its summary are written only once all checks have finished. Helpers at the end build the
 * synthetic telemetry XML and the small DDS image that many checks parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BelreTo
{
    /// <summary>
    /// All state is static and shared by every check: the counters, the artifact folder and the
    /// Lines buffer. Run is therefore meant to be called once per process, and checks must run one
    /// after another.
    /// </summary>
    internal static class SelfTests
    {
        /// <summary>
        /// Chosen so the generated fields.xml clearly exceeds 256 KiB. Each point element is 40
        /// characters, so 9000 points give 360,000 bytes before the header and closing tags are
        /// added, against the 262,144-byte limit checked later.
        /// </summary>
        private const int LargeFieldPointCount = 9000;

        /// <summary>
        /// Incremented only by Test on success; Run adds it to the summary line.
        /// </summary>
        private static int _passed;
        /// <summary>
        /// Incremented only by Test when the action throws; any nonzero value makes Run return exit
        /// code 1.
        /// </summary>
        private static int _failed;
        /// <summary>
        /// Incremented only by Skip; skipped checks never affect the exit code.
        /// </summary>
        private static int _skipped;
        /// <summary>
        /// Folder of the report file, set at the start of Run. The progress file, dialog previews
        /// and other artifacts are written here, so Test and the UI checks need it set before they
        /// run.
        /// </summary>
        private static string _artifactDirectory;

        /// <summary>
        /// Returns a process exit code: 0 when no check failed and 1 otherwise. reportPath may be
        /// relative; its folder is created if missing.
        /// </summary>
        public static int Run(string reportPath)
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so parallel or repeated
            // runs never share a scratch folder.
            string temporary = Path.Combine(Path.GetTempPath(), "BelreToTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            // Resolved through GetFullPath first, so a bare file name such as "report.txt" still
            // yields a real folder (the current directory) rather than an empty string.
            _artifactDirectory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
            Directory.CreateDirectory(_artifactDirectory);
            // These two folders are relative to the current working directory, not to the report;
            // TestVanillaAtlas writes its orientation image into the second one.
            Directory.CreateDirectory(Path.Combine("work", "tests"));
            Directory.CreateDirectory(Path.Combine("work", "layers-build-tests"));
            // Truncates any progress file left by an earlier run, so after this point it holds
            // only lines appended by the current run.
            File.WriteAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"), "", Encoding.UTF8);
            Lines.Add("SELVILOR External Map – automatischer Selbsttest");
            Lines.Add("Zeit: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Lines.Add("");
            // Test already catches exceptions from each check, so the finally mainly covers
            // failures outside Test, such as in TestOptionalRealMaps or TestOptionalRender before
            // they register their checks, or a failing progress-file write.
            try
            {
                // The order matters wherever checks share global state. TestLocalization switches
                // UiText.Language and restores "de", and later dialog checks look for German
                // button texts such as "Ja" and "Kopplung verwalten".
                Test("Valider V1-Snapshot", TestParseValid);
                Test("Externer Spielername bleibt vom lokalen 'Du' getrennt", TestExternalPlayerName);
                Test("Dedi-Snapshot mit 0 oder mehreren Server-Spielern", TestDedicatedSnapshot);
                Test("Spielerloser Dedi bleibt bis zum expliziten Sitzungsende aktiv", TestDedicatedStaleLifecycle);
                Test("Vanilla: Marker mit unbekannter Farm-ID bleibt gültig", TestUnknownFarmMarker);
                Test("Unvollständiges XML wird verworfen", TestRejectPartial);
                // Checks that need files take the shared temporary folder through a lambda; each
                // one creates its own subfolder inside it so that they do not interfere.
                Test("Start ohne Telemetrie", () => TestNoTelemetry(temporary));
                Test("Expliziter Sessionstatus signalisiert nur die passende beendete Sitzung",
                    () => TestSessionStateSignal(temporary));
                Test("Double-Buffer: höchste valide Sequence", () => TestDoubleBuffer(temporary));
                Test("App-Start ignoriert alte Telemetrie bis zum nächsten frischen Schreibvorgang",
                    () => TestFreshTelemetryBoundary(temporary));
                Test("500 simulierte Double-Buffer-Snapshots", () => TestLongDoubleBuffer(temporary));
                Test("Normalisierte Map-Koordinaten werden direkt auf Pixel abgebildet", TestCoordinates);
                Test("Map-Koordinaten außerhalb 0..1 werden verworfen", TestRejectOutOfRangeMapCoordinate);
                Test("Quelltyp-spezifische Vanilla-Richtungen", TestRotationOrientation);
                Test("Winkelinterpolation über ±π", TestInterpolation);
                Test("Sitzungsende leert die Interpolation", TestInterpolationClear);
                Test("Mapwechsel verwirft alte Interpolation", TestMapChange);
                Test("DDS DXT1 Decoder", () => TestSyntheticDds(temporary));
                Test("Kartenloader überspringt unlesbare Bildkandidaten und nimmt DDS",
                    () => TestMapImageCandidateFallback(temporary));
                Test("Vom Spiel gerendertes DLC-PDA wird mittig quadratisch übernommen", TestGameRenderedPdaCrop);
                Test("Nur mapHotspots.dds: Vanilla-Slices für Spieler, Fahrzeuge, POIs und Ballen", TestVanillaAtlas);
                Test("Zentrale deutsche/englische UI-Texte", TestLocalization);
                Test("SELVILOR-Oberfläche verwendet eigene grüne Auswahlsteuerung statt Windows-Blau",
                    TestModernSelectionControls);
                Test("Eigene Bildlaufleisten verlassen den alten Container mit ihrem Besitzer", TestOwnedScrollBarsFollowOwner);
                // Checks from other self-test classes are passed in as method groups; any
                // parameterless void method fits Test's Action parameter.
                Test("App-Toolbar: Vollbild neben Vordergrund, ohne doppelten Trenner; obere Zeile ausgeblendet",
                    MainToolbarSelfTests.Run);
                Test("Sprachwechsel zur Laufzeit: Toolbar und Ebenenauswahl DE/EN", MainToolbarSelfTests.Language);
                Test("Dedicated-Telemetrie aktiviert Tray automatisch; Desktop und Beenden bleiben korrekt",
                    DediTraySelfTests.Run);
                Test("Spielverbindung A/B/C: Standardpfad, fehlende/ungültige Daten und manuelle Auswahl",
                    GameConnectionSelfTests.Directories);
                Test("Spielverbindung D/E/F: Reihenfolge, alleiniger Einstieg und bestehende Statuswechsel",
                    GameConnectionSelfTests.Toolbar);
                Test("Spielverbindung G: Kartenfolge, manueller Fallback und LAN-Schalter",
                    GameConnectionSelfTests.Cards);
                Test("Spielverbindung H/I/K: Erststart, Hilfe und DE/EN", GameConnectionSelfTests.Texts);
                Test("SELVILOR-Meldungen verwenden das App-Design statt Windows-Dialogen",
                    TestStyledMessageDialogs);
                Test("Veralteter öffentlicher HTTPS-Schalter ist entfernt", TestNoObsoletePublicAccessUi);
                Test("LAN-Dialog enthält keine Host-/Port-Technikfelder", TestSimpleLanDialog);
                Test("SELVILOR-Hub-Pairing akzeptiert HTTP 201 Created", HubPairingSelfTests.AcceptsCreated);
                Test("SELVILOR-Hub-Pairing akzeptiert HTTP 200 OK", HubPairingSelfTests.AcceptsOk);
                Test("SELVILOR-Hub-Pairing trennt HTTP 4xx und 5xx",
                    HubPairingSelfTests.RejectsClientAndServerErrors);
                Test("SELVILOR-Hub-Pairing verwirft ungültige oder unvollständige 2xx-Antworten",
                    HubPairingSelfTests.RejectsInvalidSuccessResponses);
                Test("SELVILOR-Hub-Pairing trennt Netzwerkfehler und verwendet WSS",
                    HubPairingSelfTests.SeparatesNetworkFailureAndBuildsWssEndpoint);
                Test("SELVILOR-Hub aktualisiert später geladene Feld- und POI-Daten",
                    HubPairingSelfTests.RefreshesFeaturesLoadedAfterFirstTelemetry);
                Test("SELVILOR-Hub erzeugt ohne Spiel keine Telemetrie-Snapshot-Nutzdaten",
                    HubPairingSelfTests.WaitsForTelemetryBeforeWebSocket);
                Test("SELVILOR-Hub-Live-Link: Status, gleicher Link und Widerruf",
                    HubPairingSelfTests.LiveLinkLifecycle);
                Test("SELVILOR-Hub: 401 behält gespeicherte Kopplung, zeigt Ablehnung und ermöglicht erneutes Pairing",
                    HubPairingSelfTests.RejectedCredentialKeepsStorageAndAllowsPairing);
                Test("SELVILOR-Hub: gemeinsames Upload-Budget, Leerlauf ohne Burst und Abbruch",
                    HubUploadSelfTests.SharedBudgetAndCancellation);
                Test("SELVILOR-Hub: vollständiger Anfangsstand, kompakte Updates, geänderte Kartendaten und Neuanmeldung",
                    HubUploadSelfTests.FeaturesOnlyWhenNeeded);
                Test("Gemeinsame Verbindungsoberfläche ohne Technikfelder", TestUnifiedConnectionsDialog);
                Test("pH-Legende numerisch, veraltete Daten zuletzt", LayerSelfTests.PhLegendOrder);
                Test("Feldmission/Ballen-Hover, Eigentumsfilter, Follow und festes HUD",
                    LayerSelfTests.NewFeatures);
                Test("ZIP-Modmap ohne Vollentpacken und mit Endungs-Fallback", () => TestSyntheticZip(temporary));
                Test("Lokales GPS/HUD: Daten, Masseneinheiten und Trennung zum Hub", LocalVehicleHudSelfTests.Run);
                Test("Hotfix: HUD-Vektorlayout, aktuelle Erweiterungen und DE/EN", HotfixSelfTests.Hud);
                Test("Hotfix: Feld-/Grundstücksnummern in allen vier Schaltkombinationen getrennt",
                    HotfixSelfTests.NumberSwitches);
                Test("Hotfix: Layer-Cleanup, MinimapPlus und vorhandene automatische Aktualisierung",
                    HotfixSelfTests.Layers);
                Test("Offene Punkte: exakte FillUnit- und Geräteidentität",
                    OpenPointsSelfTests.Identity);
                Test("Offene Punkte: lokale Rasterzelle, Farmland-Mitgliedschaft und Hoverrand",
                    OpenPointsSelfTests.Hover);
                Test("Offene Punkte: Meldungsdialog bei 96/144/192/96 DPI",
                    OpenPointsSelfTests.Dpi);
                Test("Offene Punkte: HUD-Einstellungen, kleiner Viewport und Reset",
                    OpenPointsSelfTests.HudSettings);
                Test("Konfiguration XML Roundtrip", () => TestConfigRoundtrip(temporary));
                Test("Hub-Kopplung bleibt bei veraltetem Speichern erhalten; Entfernen, erneutes Pairing und ungelesene Konfiguration",
                    HubConfigSelfTests.StaleSaveRetainsNewPairing);
                Test("App verhindert parallelen Start und erlaubt Neustart nach Beenden",
                    HubConfigSelfTests.SingleInstance);
                Test("App-Ordner enthält getrennte Cache-Unterordner", TestCacheDirectories);
                Test("Parser-Dauertest 1.000 Snapshots", TestParserStress);
                Test("Layer-RLE: vollständige Snapshots, Beschädigung, Reihenfolge, Sitzung, Kartenwechsel", LayerSelfTests.Protocol);
                Test("Wachstum/Ernte-Delta: Parser, atomarer Teilflächen-Swap und Layergrenze",
                    LayerSelfTests.DeltaProtocol);
                Test("LAN-Browser: minimiertes Protokoll, Zugriffscode, SSE-Clients und sauberer Stop",
                    LanViewerSelfTests.ProtocolAndServer);
                // This and the following layer checks receive the scratch folder and/or the report
                // path as arguments; what they do with them is defined in their own classes.
                Test("LAN-Performance: Bericht ohne fehlgeschlagene Anfrage", () => LanViewerSelfTests.Performance(temporary));
                Test("Native PF-Doppelbuffer: Decoder, Kanalmaske und Cover-Klassen", () =>
                    LayerSelfTests.NativePfProtocol(temporary));
                Test("Native Vanilla-Raster: GDM, Fruchtzustand, Feldmaske und Spiel-Stichproben", () =>
                    LayerSelfTests.NativeVanillaProtocol(temporary));
                Test("GDM-Direktabtastung: Paletten, Kanalbereiche, Zellzentren und defekte Blöcke", () =>
                    NativeDecoderSelfTests.Sampled(temporary));
                Test("Layer-/Feld-XML, GIANTS-Farbraum, Teilbuffer", () => LayerSelfTests.XmlAndBuffers(temporary));
                Test("Custom-Map-Wachstum darf breiter als globaler Terrain-Kanalwert sein", () =>
                    LayerSelfTests.CustomGrowthChannels(temporary));
                Test("fields.xml deutlich über 256 KiB wird vollständig gelesen", () => TestLargeFieldsXml(temporary));
                Test("Layerprojektion, Zoom/Pan, Hof-Filter und Marker-Hover", () =>
                    LayerSelfTests.Rendering(reportPath));
                Test("Integration: tatsächlicher Lua-Export in C# eingelesen", LayerSelfTests.ModExport);
                Test("Layer-UI: Qualität, Hof-Checkboxen, Cache und Mapwechsel", () =>
                    LayerSelfTests.Manager(temporary, reportPath));
                Test("POIs/Farmlands: Lua-Export, Teil-Snapshot, Kategorien und Zoom/Pan", () =>
                    LayerSelfTests.PoiRendering(temporary, reportPath));
                // The two optional groups call Test or Skip themselves, depending on whether game
                // files are found on this machine.
                TestOptionalRealMaps();
                TestOptionalRender(reportPath);
            }
            finally
            {
                // Best-effort cleanup: if a file is still locked or the folder is already gone,
                // the exception is swallowed so the report is still written.
                try { Directory.Delete(temporary, true); }
                catch { }
            }
            Lines.Add("");
            // Invariant culture keeps the counts free of locale-specific digit grouping, e.g.
            // "Ergebnis: 70 bestanden, 0 fehlgeschlagen, 2 übersprungen".
            Lines.Add(String.Format(CultureInfo.InvariantCulture,
                "Ergebnis: {0} bestanden, {1} fehlgeschlagen, {2} übersprungen", _passed, _failed, _skipped));
            // Makes sure the report folder still exists at write time; CreateDirectory does
            // nothing when it is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            // The report is written in one go only here, so an aborted run leaves just the
            // progress file as evidence.
            File.WriteAllLines(reportPath, Lines.ToArray(), Encoding.UTF8);
            return _failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Report buffer shared by Test, Skip and the checks that add their own indented detail
        /// lines. It is never cleared, so lines accumulate for the lifetime of the process.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Wraps one check. Only the exception message reaches the report, without type or stack
        /// trace, so a failing check's message must say on its own what went wrong.
        /// </summary>
        private static void Test(string name, Action action)
        {
            try
            {
                // A detail line added by the action lands in Lines before the result line written
                // below, so it appears above the check's own "[BESTANDEN]" or "[FEHLER]" entry.
                action();
                Lines.Add("[BESTANDEN] " + name);
                _passed++;
                // Appending right after each check lets a hung or crashed run show the last check
                // that completed.
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"), "[BESTANDEN] " + name + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Any exception type counts as a failure, not just the InvalidOperationException
                // thrown by Assert; an IndexOutOfRangeException from a missing control is reported
                // the same way.
                Lines.Add("[FEHLER] " + name + ": " + ex.Message);
                _failed++;
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"), "[FEHLER] " + name + ": " + ex.Message + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Truth table for ShouldClearStaleSession: with two arguments, only (false, false) must
        /// return true, and with the three-argument form (true, false, true) must return true while
        /// (true, true, true) must not. Every other listed combination must keep the session.
        /// </summary>
        private static void TestDedicatedStaleLifecycle()
        {
            Assert(!MainForm.ShouldClearStaleSession(true, false),
                "Spielerloser Dedi wurde wegen unveränderter Telemetrie beendet");
            Assert(!MainForm.ShouldClearStaleSession(true, true),
                "Aktiver Dedi wurde wegen unveränderter Telemetrie beendet");
            Assert(!MainForm.ShouldClearStaleSession(false, true), "Laufender SP/Client wurde fälschlich beendet");
            Assert(MainForm.ShouldClearStaleSession(false, false), "Beendeter lokaler Spielprozess wurde nicht erkannt");
            Assert(MainForm.ShouldClearStaleSession(true, false, true),
                "Gestoppter lokaler Dedi wurde nicht beendet");
            Assert(!MainForm.ShouldClearStaleSession(true, true, true), "Pausierter lokaler Dedi wurde beendet");
        }

        /// <summary>
        /// Draws a checkbox, a radio button and a track bar into one 340x90 bitmap. It then
        /// requires the theme accent colour to appear somewhere and a strongly blue pixel to appear
        /// nowhere inside the controls' glyph areas.
        /// </summary>
        private static void TestModernSelectionControls()
        {
            using (WfCheckBox checkBox = new WfCheckBox { Text = "Grenzen", Checked = true, Size = new Size(100, 24) })
            using (WfRadioButton radioButton = new WfRadioButton
                { Text = "Wachstum", Checked = true, Size = new Size(110, 24) })
            using (WfTrackBar track = new WfTrackBar
                { Minimum = 0, Maximum = 100, Value = 54, Size = new Size(220, 34) })
            using (Bitmap bitmap = new Bitmap(340, 90))
            {
                // Layout in the bitmap: the checkbox fills x 0–99 and y 0–23, the radio button x
                // 110–219 and y 0–23, and the track bar x 0–219 and y 40–73.
                checkBox.DrawToBitmap(bitmap, new Rectangle(0, 0, 100, 24));
                radioButton.DrawToBitmap(bitmap, new Rectangle(110, 0, 110, 24));
                track.DrawToBitmap(bitmap, new Rectangle(0, 40, 220, 34));
                bool hasAccent = false;
                bool hasWindowsBlue = false;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        Color pixel = bitmap.GetPixel(x, y);
                        // A pixel counts as accent if every channel is within 3 of
                        // AppTheme.Accent. One such pixel anywhere in the bitmap is enough.
                        if (Math.Abs(pixel.R - AppTheme.Accent.R) < 4
                            && Math.Abs(pixel.G - AppTheme.Accent.G) < 4
                            && Math.Abs(pixel.B - AppTheme.Accent.B) < 4) hasAccent = true;
                        // The blue test is limited to the first 20 pixels of the checkbox, 22
                        // pixels from the radio button's left edge, and the track bar's width from
                        // y 40 down. That way, blue-ish pixels in the label text areas cannot
                        // cause a failure.
                        bool inControl = (x < 20 && y < 24) || (x >= 110 && x < 132 && y < 24) || (x < 220 && y >= 40);
                        // Blue means B above 150, more than 1.25 times G and more than 1.5 times
                        // R. For example (0, 120, 215) matches, because 215 > 150, 215 > 150 and
                        // 215 > 0, while a grey such as (200, 200, 200) does not.
                        if (inControl && pixel.B > 150 && pixel.B > pixel.G * 1.25 && pixel.B > pixel.R * 1.5)
                            hasWindowsBlue = true;
                    }
                }
                Assert(hasAccent, "SELVILOR-Grün wird in Auswahlsteuerungen nicht gezeichnet");
                Assert(!hasWindowsBlue, "Windows-Blau ist weiterhin in Auswahlsteuerungen enthalten");
            }
        }

        /// <summary>
        /// A 120x120 auto-scrolling panel holding a 400x400 child needs both scroll bars. After
        /// AppTheme.Apply, exactly two visible OwnedScrollBar controls must sit directly in the
        /// form, and once the panel is removed none may be left there.
        /// </summary>
        private static void TestOwnedScrollBarsFollowOwner()
        {
            // Placing the form at -10000,-10000 keeps it off every screen while still letting it
            // show and lay out for real.
            using (Form form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(-10000, -10000), Size = new Size(300, 300) })
            using (Panel owner = new Panel { AutoScroll = true, Size = new Size(120, 120) })
            {
                owner.Controls.Add(new Panel { Size = new Size(400, 400) });
                form.Controls.Add(owner);
                AppTheme.Apply(form);
                form.Show();
                // Processes pending window messages so that layout and visibility changes from
                // Show take effect before the controls are counted.
                Application.DoEvents();
                Assert(form.Controls.OfType<OwnedScrollBar>().Count(bar => bar.Visible) == 2, "Eigene Bildlaufleisten fehlen");
                form.Controls.Remove(owner);
                // Removal alone may not update the form's control list until queued messages are
                // handled, so they are processed before the second count.
                Application.DoEvents();
                Assert(!form.Controls.OfType<OwnedScrollBar>().Any(), "Bildlaufleisten bleiben nach dem Entfernen des Besitzers im alten Container");
            }
        }

        /// <summary>
        /// Builds a Yes/No message box from WfMessageBox.Create and checks its themed background, a
        /// WfCard inside it, matching WfButton buttons with "danger" on Yes, and the long question
        /// text shown without clipping.
        /// </summary>
        private static void TestStyledMessageDialogs()
        {
            using (Form form = WfMessageBox.Create(
                "Gespeicherte Kopplung wirklich entfernen? Die Hub-Verbindung und der öffentliche Live-Link werden getrennt. Die Verbindung kann später mit einem neuen Pairing-Code erneut eingerichtet werden.",
                "WelriNex Hub",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-10000, -10000);
                form.Show();
                Application.DoEvents();
                form.PerformLayout();
                Assert(form.BackColor == AppTheme.Background, "Meldungsfenster hat keinen App-Hintergrund");
                Assert(FindControl<WfCard>(form) != null, "Meldungsfenster verwendet keine SELVILOR-Card");
                // The buttons are looked up by their German captions, which relies on
                // UiText.Language being "de", as TestLocalization leaves it.
                Button yes = FindButton(form, "Ja");
                Button no = FindButton(form, "Nein");
                Assert(yes is WfButton && no is WfButton && Convert.ToString(yes.Tag) == "danger",
                    "Bestätigungsaktionen sind nicht im SELVILOR-Stil aufgebaut");
                Assert(yes.Height == no.Height && yes.Top == no.Top,
                    "Bestätigungsbuttons sind nicht sauber ausgerichtet");
                // Find with searchAllChildren true searches the whole tree; if nothing is named
                // "MessageText", the [0] index throws and the check fails with that exception's
                // message.
                Label description = (Label)form.Controls.Find("MessageText", true)[0];
                // PreferredHeight is the height the label needs for its wrapped text; if it is no
                // more than the actual Height, nothing is cut off.
                Assert(description.PreferredHeight <= description.Height
                       && description.Text == "Gespeicherte Kopplung wirklich entfernen? Die Hub-Verbindung und der öffentliche Live-Link werden getrennt. Die Verbindung kann später mit einem neuen Pairing-Code erneut eingerichtet werden.",
                    "Erklärungstext der SELVILOR-Meldung wird abgeschnitten");
                using (Bitmap preview = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    form.DrawToBitmap(preview, new Rectangle(Point.Empty, preview.Size));
                    // The rendered dialog is saved beside the report; no assertion reads this
                    // image.
                    preview.Save(Path.Combine(_artifactDirectory, "message-dialog-preview.png"), ImageFormat.Png);
                }
            }
            using (WfCard card = new WfCard { Size = new Size(300, 120) })
            {
                // A card that is still transparent and has no Region is expected to draw its
                // rounded frame itself instead of clipping the window.
                Assert(card.Region == null && card.BackColor == Color.Transparent,
                    "Card-Rahmen wird weiterhin durch eine harte Windows-Region abgeschnitten");
            }
        }

        /// <summary>
        /// The source is 160x90 red with a lime 90x90 square at x 35–124, which is exactly the
        /// centred square since (160 − 90) / 2 = 35. The crop must be 90x90, and both its left and
        /// right edge pixels at row 45 must be lime (G &gt; 200); any red left at the sides has G =
        /// 0 and fails.
        /// </summary>
        private static void TestGameRenderedPdaCrop()
        {
            Bitmap source = new Bitmap(160, 90);
            using (Graphics graphics = Graphics.FromImage(source))
            {
                graphics.Clear(Color.Red);
                graphics.FillRectangle(Brushes.Lime, 35, 0, 90, 90);
            }
            using (Bitmap cropped = MapImageLoader.NormalizeGameRenderedPda(
                source, "BelreTo_PDA_Capture_session.png"))
            {
                Assert(cropped.Width == 90 && cropped.Height == 90,
                    "Spiel-Screenshot wurde nicht auf den quadratischen PDA-Bereich zugeschnitten");
                Assert(cropped.GetPixel(0, 45).G > 200 && cropped.GetPixel(89, 45).G > 200,
                    "PDA-Zuschnitt enthält seitliche Bildschirmbereiche");
            }
        }

        /// <summary>
        /// Records a check that could not run. Unlike Test, it writes nothing to the progress file.
        /// </summary>
        private static void Skip(string name, string reason)
        {
            Lines.Add("[ÜBERSPRUNGEN] " + name + ": " + reason);
            _skipped++;
        }

        /// <summary>
        /// Parses the standard snapshot with sequence 42 and speed 12.5. Although the XML names the
        /// local player, LocalPlayer.Name must become "Du" and the XML name must survive separately
        /// in LocalPlayerGameName.
        /// </summary>
        private static void TestParseValid()
        {
            TelemetrySnapshot s = ParseText(SnapshotXml(42, 8400, 12.5));
            Assert(s.Sequence == 42, "Sequence falsch");
            Assert(s.Map.Id == "testMap", "Map-ID falsch");
            Assert(s.OtherPlayers.Count == 1, "Other Player fehlt");
            Assert(s.Vehicles.Count == 1, "Vehicle fehlt");
            Assert(Math.Abs(s.LocalPlayer.Speed - 12.5) < 0.001, "Speed falsch");
            Assert(s.LocalPlayer.SourceType == "localPlayerOnFoot", "sourceType falsch");
            Assert(s.LocalPlayer.Name == "Du" && s.LocalPlayerGameName == "Spielname",
                "Spielname wurde nicht getrennt vom lokalen 'Du' erhalten");
            Assert(Close(s.LocalPlayer.MapU, .5) && Close(s.LocalPlayer.MapV, .5), "Map-Koordinaten falsch");
            Assert(s.MinimapPlusActiveLayer == "CROPS", "MinimapPlus-Layerstatus falsch");
        }

        /// <summary>
        /// With a null external name the serialized local marker must keep "Du". With a name it
        /// must carry that name instead, both in BrowserProtocol.Serialize and in the features JSON
        /// that HubSourceClient builds.
        /// </summary>
        private static void TestExternalPlayerName()
        {
            TelemetrySnapshot snapshot = ParseText(SnapshotXml(44, 8800, 0));
            string browserPayload = BrowserProtocol.Serialize(snapshot, 1, 1, null);
            string publicPayload = BrowserProtocol.Serialize(snapshot, 1, 1, "Streamname");
            Assert(browserPayload.Contains("\"local\":true,\"name\":\"Du\""),
                "LAN-/Lokalansicht zeigt nicht weiterhin 'Du'");
            Assert(publicPayload.Contains("\"local\":true,\"name\":\"Streamname\""),
                "Externe Live-View erhält nicht den eingestellten Spielernamen");
            Assert(!publicPayload.Contains("\"local\":true,\"name\":\"Du\""),
                "Externe Live-View verwendet weiterhin 'Du'");

            AppConfig configuration = new AppConfig { HubExternalPlayerName = "Streamname" };
            using (HubSourceClient client = new HubSourceClient(configuration))
            {
                client.Publish(snapshot, null, null);
                // Reads the private _featuresJson field by reflection. If the field is renamed,
                // GetField returns null, and the following GetValue throws, failing this check.
                var featuresField = typeof(HubSourceClient).GetField("_featuresJson",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Assert(((string)featuresField.GetValue(client)).Contains("\"local\":true,\"name\":\"Streamname\""),
                    "Hub-Pfad übernimmt den externen Spielernamen nicht");
                // The configuration is changed after the first Publish, and the second Publish
                // must pick up the new name; the client is therefore expected to read the setting
                // on each publish.
                configuration.HubExternalPlayerName = "Neuer Streamname";
                client.Publish(snapshot, null, null);
                Assert(((string)featuresField.GetValue(client)).Contains("\"name\":\"Neuer Streamname\""),
                    "Geänderter externer Spielername aktualisiert die Markerinformationen nicht");
            }
            Assert(!new AppConfig().LanViewerEnabled,
                "LAN-Browser ist in einer neuen Konfiguration standardmäßig aktiv");
        }

        /// <summary>
        /// A truncated start tag must make Parse throw; any exception type counts as a rejection.
        /// </summary>
        private static void TestRejectPartial()
        {
            bool rejected = false;
            try { ParseText("<telemetry schemaVersion=\"1\" sequence=\"2\""); }
            catch { rejected = true; }
            Assert(rejected, "Unvollständiges XML wurde akzeptiert");
        }

        /// <summary>
        /// Parses dedicated-server snapshots with zero and with two players. The reader must invent
        /// neither a local player nor missing economy data, and must keep the player-to-vehicle
        /// link. It also checks that a normal snapshot missing localPlayer is rejected.
        /// </summary>
        private static void TestDedicatedSnapshot()
        {
            TelemetrySnapshot noPlayers = ParseText(DedicatedSnapshotXml(false));
            Assert(noPlayers.SourceMode == "dedicated", "Dedi-sourceMode fehlt");
            Assert(noPlayers.LocalPlayer == null, "Dedi erzeugt einen erfundenen lokalen Spieler");
            Assert(noPlayers.OtherPlayers.Count == 0, "0-Spieler-Sitzung enthält Geisterspieler");
            // The dedicated template's environment element has no currencySymbol attribute, so the
            // parsed value must be the empty string, not a made-up default.
            Assert(noPlayers.Environment != null && noPlayers.Environment.CurrencySymbol == "",
                "Fehlende Wirtschaftsdaten wurden erfunden");

            TelemetrySnapshot players = ParseText(DedicatedSnapshotXml(true));
            Assert(players.LocalPlayer == null && players.OtherPlayers.Count == 2, "Dedi-Spielerliste falsch");
            Assert(players.OtherPlayers[0].Name == "Alex" && players.OtherPlayers[0].SourceType == "serverPlayerOnFoot",
                "Server-Fußgänger falsch");
            Assert(players.OtherPlayers[1].Name == "Bea" && players.OtherPlayers[1].SourceType == "serverPlayerVehicle",
                "Server-Fahrzeugspieler falsch");
            Assert(players.OtherPlayers[1].CurrentVehicleId == "veh-7",
                "Exakte Spieler-Fahrzeug-Zuordnung fehlt");

            bool missingLocalRejected = false;
            string text = SnapshotXml(2, 400, 0);
            // The local player is a self-closing element, so the first "/>" after its start ends
            // it; adding 2 includes those two characters in the removed range.
            int start = text.IndexOf("<localPlayer", StringComparison.Ordinal);
            int end = text.IndexOf("/>", start, StringComparison.Ordinal) + 2;
            text = text.Remove(start, end - start);
            try { ParseText(text); }
            catch { missingLocalRejected = true; }
            Assert(missingLocalRejected, "Desktop-Snapshot ohne localPlayer wurde akzeptiert");
        }

        /// <summary>
        /// Only the vehicle in the template has the exact pair farmId="1"
        /// iconSlice="mapHotspots.tractor", so just that vehicle's farm is changed to 355. That
        /// farm is absent from the farms list, which holds ids 1 and 2.
        /// </summary>
        private static void TestUnknownFarmMarker()
        {
            string text = SnapshotXml(43, 8600, 0)
                .Replace("farmId=\"1\" iconSlice=\"mapHotspots.tractor\"", "farmId=\"355\" iconSlice=\"mapHotspots.tractor\"");
            TelemetrySnapshot s = ParseText(text);
            Assert(s.Vehicles.Count == 1 && s.Vehicles[0].FarmId == 355,
                "Unbekannte Farm-ID wurde verändert oder verworfen");
            Assert(s.GetFarm(355) == null, "Test enthält unerwartet eine erfundene Farm");
        }

        /// <summary>
        /// File A holds valid sequence 10 and B only a truncated start tag, so ReadBest must fall
        /// back to A. After B is rewritten as sequence 11, B must win.
        /// </summary>
        private static void TestDoubleBuffer(string temporary)
        {
            string telemetry = Path.Combine(temporary, "telemetry");
            Directory.CreateDirectory(telemetry);
            File.WriteAllText(Path.Combine(telemetry, "telemetry_A.xml"), SnapshotXml(10, 2000, 1));
            File.WriteAllText(Path.Combine(telemetry, "telemetry_B.xml"), "<telemetry");
            TelemetryReader reader = new TelemetryReader(telemetry);
            Assert(reader.ReadBest().Sequence == 10, "Fallback auf A fehlgeschlagen");
            File.WriteAllText(Path.Combine(telemetry, "telemetry_B.xml"), SnapshotXml(11, 2200, 2));
            // B is given a write time one second in the future, so it is both the newest file and
            // the one with the higher sequence.
            File.SetLastWriteTimeUtc(Path.Combine(telemetry, "telemetry_B.xml"), DateTime.UtcNow.AddSeconds(1));
            Assert(reader.ReadBest().Sequence == 11, "Höchste Sequence B wurde nicht gewählt");
        }

        /// <summary>
        /// The hotspot atlas must come from mapHotspots.dds alone, either as a file beside the
        /// executable or as an embedded asset, and no separate XML description may be shipped.
        /// </summary>
        private static void TestVanillaAtlas()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            Assert(File.Exists(Path.Combine(root, "assets", "mapHotspots.dds"))
                   || EmbeddedAssets.Exists("assets/mapHotspots.dds"),
                "mapHotspots.dds fehlt");
            Assert(!File.Exists(Path.Combine(root, "assets", "mapHotspots.xml")),
                "Zusätzliche Atlasdatei wurde gebündelt");
            using (HotspotAtlas atlas = HotspotAtlas.Load(root))
            using (Bitmap bitmap = new Bitmap(128, 128))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // These six slice ids must be present; an invented id must be rejected by
                // Contains.
                foreach (string id in new[]
                    {
                        "mapHotspots.playerPosition", "mapHotspots.tractor", "mapHotspots.trailer",
                        "mapHotspots.toolTrailed", "mapHotspots.tipStation", "mapHotspots.other"
                    })
                {
                    Assert(atlas.Contains(id), "Vanilla-Slice fehlt: " + id);
                }
                Assert(!atlas.Contains("mapHotspots.erfundenerFallback"), "Unbekannte Slice akzeptiert");
                Assert(atlas.Draw(graphics, "mapHotspots.tractor", new PointF(64, 64), 32, 0, Color.Lime),
                    "Atlas-Slice nicht zeichnbar");
                // Each trailer slice is drawn 60 pixels wide in white, centred at (64, 64), so the
                // scan covers 34–93 on both axes. Every pixel with alpha above 20 must be grey,
                // with channels within 2 of each other, and at least one such pixel must exist.
                foreach (string trailerId in new[] { "mapHotspots.trailer", "mapHotspots.toolTrailed" })
                {
                    graphics.Clear(Color.Transparent);
                    Assert(atlas.Draw(graphics, trailerId, new PointF(64, 64), 60, 0, Color.White),
                           "Anhänger-Slice nicht zeichnbar");
                    bool drawnTrailerPixel = false;
                    for (int y = 34; y < 94; y++)
                    {
                        for (int x = 34; x < 94; x++)
                        {
                            Color pixel = bitmap.GetPixel(x, y);
                            if (pixel.A <= 20) continue;
                            drawnTrailerPixel = true;
                            Assert(Math.Abs(pixel.R - pixel.G) <= 2 && Math.Abs(pixel.G - pixel.B) <= 2,
                                "SP-Anhänger erhält Farbstich: " + trailerId);
                        }
                    }
                    Assert(drawnTrailerPixel, "Anhänger-Slice leer: " + trailerId);
                }
                // Player and tractor side by side on one horizontal line, player on the left.
                graphics.Clear(Color.DarkSlateGray);
                atlas.Draw(graphics, "mapHotspots.playerPosition", new PointF(32, 64), 60, 0, Color.White);
                atlas.Draw(graphics, "mapHotspots.tractor", new PointF(96, 64), 60, 0, Color.White);
                // Written to the relative work folder created in Run; no assertion reads this
                // image.
                bitmap.Save(Path.Combine("work", "layers-build-tests", "atlas-orientation.png"), ImageFormat.Png);
            }
        }

        /// <summary>
        /// A telemetry folder that does not exist must make ReadBest return null rather than throw.
        /// </summary>
        private static void TestNoTelemetry(string temporary)
        {
            TelemetryReader reader = new TelemetryReader(Path.Combine(temporary, "noch-nicht-vorhanden"));
            Assert(reader.ReadBest() == null, "Nicht vorhandene Telemetrie lieferte Daten");
        }

        /// <summary>
        /// IsSessionEnded must be true only when the state file reads "ended" and its sessionId
        /// matches the id asked for. Both an active state and a partly written file must count as
        /// not ended.
        /// </summary>
        private static void TestSessionStateSignal(string temporary)
        {
            string telemetry = Path.Combine(temporary, "session-state");
            Directory.CreateDirectory(telemetry);
            TelemetryReader reader = new TelemetryReader(telemetry);
            string path = Path.Combine(telemetry, "session_state.xml");
            File.WriteAllText(path, "<sessionState schemaVersion='1' sessionId='A' state='active'/>");
            Assert(!reader.IsSessionEnded("A"), "Aktive Sitzung als beendet erkannt");
            File.WriteAllText(path, "<sessionState schemaVersion='1' sessionId='A' state='ended'/>");
            Assert(reader.IsSessionEnded("A"), "Beendete Sitzung nicht erkannt");
            Assert(!reader.IsSessionEnded("B"), "Endesignal einer alten Sitzung übernommen");
            File.WriteAllText(path, "<sessionState");
            Assert(!reader.IsSessionEnded("A"), "Teilgeschriebener Sessionstatus akzeptiert");
        }

        /// <summary>
        /// The "finally" always restores German, even when the English assertion fails, so that
        /// later checks which look up German captions still find them.
        /// </summary>
        private static void TestLocalization()
        {
            UiText.Language = "de";
            Assert(UiText.Get("waiting").StartsWith("Warte"), "Deutsche Ressource fehlt");
            UiText.Language = "en";
            try
            {
                // UiText.Format("field", 82) must produce exactly "Field 82" in English.
                Assert(UiText.Get("waiting").StartsWith("Waiting") &&
                    UiText.Format("field", 82) == "Field 82", "Englische Ressource fehlt");
            }
            finally { UiText.Language = "de"; }
        }


        /// <summary>
        /// A file last written one second before the recorded start time must be ignored after
        /// RequireFreshWritesAfter. Rewriting it with a time one second after the start must make
        /// it readable again, with the new sequence 11.
        /// </summary>
        private static void TestFreshTelemetryBoundary(string temporary)
        {
            string directory = Path.Combine(temporary, "fresh-boundary");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "telemetry_A.xml");
            File.WriteAllText(path, SnapshotXml(10, 2000, 1));
            DateTime appStart = DateTime.UtcNow;
            File.SetLastWriteTimeUtc(path, appStart.AddSeconds(-1));
            TelemetryReader reader = new TelemetryReader(directory);
            reader.RequireFreshWritesAfter(appStart);
            Assert(reader.ReadBest() == null, "Alte Spielsitzung wurde beim Start angezeigt");
            File.WriteAllText(path, SnapshotXml(11, 2200, 2));
            File.SetLastWriteTimeUtc(path, appStart.AddSeconds(1));
            // ReadBest is called twice here, so the second call must return the same snapshot as
            // the first when nothing has changed.
            Assert(reader.ReadBest() != null && reader.ReadBest().Sequence == 11,
                "Frische Telemetrie wurde nach Sitzungsgrenze nicht angenommen");
        }

        /// <summary>
        /// Writes 500 snapshots, odd sequences to A and even ones to B, as a writer alternating
        /// between two buffers would. After each write ReadBest must return exactly that sequence.
        /// </summary>
        private static void TestLongDoubleBuffer(string temporary)
        {
            string directory = Path.Combine(temporary, "long-run");
            Directory.CreateDirectory(directory);
            TelemetryReader reader = new TelemetryReader(directory);
            DateTime now = DateTime.UtcNow.AddMinutes(-1);
            for (int sequence = 1; sequence <= 500; sequence++)
            {
                string name = sequence % 2 == 1 ? "telemetry_A.xml" : "telemetry_B.xml";
                string path = Path.Combine(directory, name);
                File.WriteAllText(path, SnapshotXml(sequence, sequence * 200, sequence % 80));
                // Write times start one minute in the past and grow by 1 ms per sequence, so the
                // file just written is always the newest, without depending on the clock's
                // resolution.
                File.SetLastWriteTimeUtc(path, now.AddMilliseconds(sequence));
                TelemetrySnapshot snapshot = reader.ReadBest();
                Assert(snapshot != null && snapshot.Sequence == sequence,
                    "Sequence " + sequence + " nicht übernommen");
            }
        }

        /// <summary>
        /// Map coordinates scale straight into the target rectangle: x = 100 + 0.25 × 800 = 300 and
        /// y = −50 + 0.75 × 600 = 400.
        /// </summary>
        private static void TestCoordinates()
        {
            RectangleF d = new RectangleF(100, -50, 800, 600);
            PointF p = MapCanvas.MapToPixel(0.25, 0.75, d);
            Assert(Close(p.X, 300) && Close(p.Y, 400), "Direkte MapU/MapV-Projektion falsch");
        }

        private static void TestRejectOutOfRangeMapCoordinate()
        {
            bool rejected = false;
            try
            {
                // Only the local player's mapU is exactly "0.500000" in the template, so only that
                // value becomes 1.1, which lies outside 0..1.
                ParseText(SnapshotXml(1, 200, 0).Replace("mapU=\"0.500000\"", "mapU=\"1.100000\""));
            }
            catch (InvalidDataException) { rejected = true; }
            Assert(rejected, "MapU außerhalb 0..1 wurde akzeptiert");
        }

        /// <summary>
        /// Expected results of RotatePoint around the origin: offset (0, −10) stays (0, −10) at
        /// angle 0, becomes (−10, 0) at π/2 and (10, 0) at −π/2. The offset (0, 10) stays (0, 10)
        /// at angle 0.
        /// </summary>
        private static void TestRotationOrientation()
        {
            PointF ahead = MapCanvas.RotatePoint(new PointF(0, 0), 0, -10, 0);
            PointF right = MapCanvas.RotatePoint(new PointF(0, 0), 0, -10, Math.PI / 2);
            PointF left = MapCanvas.RotatePoint(new PointF(0, 0), 0, -10, -Math.PI / 2);
            Assert(Close(ahead.X, 0) && Close(ahead.Y, -10), "Overview-Nord/Süd-Achse ist falsch");
            Assert(Close(right.X, -10) && Close(right.Y, 0),
                "Ost/West-Achse wurde bei π/2 verändert");
            Assert(Close(left.X, 10) && Close(left.Y, 0),
                "Ost/West-Achse wurde bei -π/2 verändert");
            PointF pedestrian = MapCanvas.RotatePoint(new PointF(0, 0), 0, 10, 0);
            Assert(Close(pedestrian.X, 0) && Close(pedestrian.Y, 10),
                "Fußgänger-Grundrichtung wurde nicht um 180 Grad gewendet");
        }

        /// <summary>
        /// The two rotations are about π − 0.05 and −(π − 0.05), only 0.1 rad apart across ±π. Any
        /// point on the short path keeps a magnitude above 3.0, while the long path through 0 would
        /// drop below it.
        /// </summary>
        private static void TestInterpolation()
        {
            SnapshotInterpolator interpolator = new SnapshotInterpolator();
            TelemetrySnapshot first = ParseText(SnapshotXml(1, 1000, 0));
            TelemetrySnapshot second = ParseText(SnapshotXml(2, 1200, 0));
            first.LocalPlayer.MapRotation = 3.0915926535897933;
            second.LocalPlayer.MapRotation = -3.0915926535897933;
            interpolator.Push(first, true);
            interpolator.Push(second, false);
            RenderState state = interpolator.GetState(false);
            Assert(state.LocalPlayer != null && !Double.IsNaN(state.LocalPlayer.MapRotation),
                "Winkelinterpolation ungültig");
            Assert(Math.Abs(state.LocalPlayer.MapRotation) > 3.0,
                "Winkel nahm den langen Weg");
        }

        /// <summary>
        /// After Clear, both Current and the rendered state's Snapshot must be null, so that no old
        /// markers remain once a session ends.
        /// </summary>
        private static void TestInterpolationClear()
        {
            SnapshotInterpolator interpolator = new SnapshotInterpolator();
            interpolator.Push(ParseText(SnapshotXml(1, 1000, 0)), true);
            interpolator.Clear();
            Assert(interpolator.Current == null && interpolator.GetState(false).Snapshot == null,
                "Alter Markerstand blieb nach Sitzungsende erhalten");
        }


        /// <summary>
        /// Touches the application's real storage: it makes sure both cache folders exist, places a
        /// file in the layer cache and requires ClearSessionCache to delete it.
        /// </summary>
        private static void TestCacheDirectories()
        {
            AppStorage.EnsureDirectories();
            Assert(Directory.Exists(AppStorage.MapCacheDirectory) && Directory.Exists(AppStorage.LayerCacheDirectory),
                "Cache-Unterordner fehlen");
            string legacy = Path.Combine(AppStorage.LayerCacheDirectory, "self-test.tmp");
            File.WriteAllText(legacy, "stale");
            AppStorage.ClearSessionCache();
            Assert(!File.Exists(legacy), "Sitzungscache wurde nicht geleert");
        }

        /// <summary>
        /// The second snapshot moves MapU from 0.25 to 0.75 and also switches to another map id.
        /// The state must show 0.75 (within 0.001), so no blending between the two maps is allowed.
        /// </summary>
        private static void TestMapChange()
        {
            SnapshotInterpolator interpolator = new SnapshotInterpolator();
            TelemetrySnapshot first = ParseText(SnapshotXml(1, 1000, 0));
            TelemetrySnapshot second = ParseText(SnapshotXml(2, 1200, 0));
            first.LocalPlayer.MapU = 0.25;
            second.LocalPlayer.MapU = 0.75;
            second.Map.Id = "otherMap";
            interpolator.Push(first, true);
            interpolator.Push(second, true);
            RenderState state = interpolator.GetState(false);
            Assert(Math.Abs(state.LocalPlayer.MapU - .75) < .001, "Alter Kartenmarker wurde interpoliert");
        }

        /// <summary>
        /// The synthetic DDS must decode to a 4x4 bitmap whose first pixel is nearly pure red.
        /// </summary>
        private static void TestSyntheticDds(string temporary)
        {
            string path = Path.Combine(temporary, "red.dds");
            File.WriteAllBytes(path, CreateRedDxt1Dds());
            using (FileStream stream = File.OpenRead(path))
            using (Bitmap bitmap = DdsDecoder.Decode(stream))
            {
                Assert(bitmap.Width == 4 && bitmap.Height == 4, "DDS-Abmessung falsch");
                Color pixel = bitmap.GetPixel(0, 0);
                Assert(pixel.R > 245 && pixel.G < 10 && pixel.B < 10, "DDS-Farbdekodierung falsch");
            }
        }

        /// <summary>
        /// overview.png holds six bytes that are not an image, so loading it must fall back to the
        /// overview.dds beside it and report that file as the Source.
        /// </summary>
        private static void TestMapImageCandidateFallback(string temporary)
        {
            string directory = Path.Combine(temporary, "image-candidates");
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "overview.png"), new byte[] { 0, 1, 2, 3, 4, 5 });
            File.WriteAllBytes(Path.Combine(directory, "overview.dds"), CreateRedDxt1Dds());
            using (LoadedMapImage image = MapImageLoader.Load(Path.Combine(directory, "overview.png")))
            {
                Assert(image.Bitmap.Width == 4
                       && image.Source.EndsWith("overview.dds", StringComparison.OrdinalIgnoreCase),
                    "DDS-Fallback nach unlesbarer PNG nicht verwendet");
            }
        }

        /// <summary>
        /// Only mods/TestMap.zip exists on disk. The requested path mods/TestMap/maps/overview.png
        /// must be resolved into the archive, and the .png ending must fall back to the .dds entry.
        /// </summary>
        private static void TestSyntheticZip(string temporary)
        {
            string mods = Path.Combine(temporary, "mods");
            Directory.CreateDirectory(mods);
            string zip = Path.Combine(mods, "TestMap.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                ZipArchiveEntry entry = archive.CreateEntry("maps/overview.dds");
                using (Stream stream = entry.Open())
                {
                    byte[] data = CreateRedDxt1Dds();
                    stream.Write(data, 0, data.Length);
                }
            }
            string virtualPath = Path.Combine(mods, "TestMap", "maps", "overview.png");
            using (LoadedMapImage image = MapImageLoader.Load(virtualPath))
            {
                Assert(image.Bitmap.Width == 4, "ZIP-Bild nicht geladen");
                Assert(image.Source.IndexOf("TestMap.zip", StringComparison.OrdinalIgnoreCase) >= 0,
                    "ZIP-Quelle nicht erkannt");
            }
        }

        /// <summary>
        /// Serializes an AppConfig with XmlSerializer and reads it back, checking each group of
        /// settings separately so the failure message names the group that was lost.
        /// </summary>
        private static void TestConfigRoundtrip(string temporary)
        {
            AppConfig cfg = new AppConfig();
            cfg.TelemetryPath = @"C:\Test\SELVILOR";
            cfg.Zoom = 2.5;
            cfg.Language = "en";
            cfg.ShowVehicles = false;
            cfg.ShowFieldNumbers = true;
            cfg.ShowBales = true;
            cfg.BaleMode = 1;
            cfg.HiddenVehicleFarmIds = "2,4";
            cfg.HiddenPlayerFarmIds = "3";
            cfg.ShowSelling = true;
            cfg.PoiOwnershipMode = "ALL";
            cfg.SelectedLayer = "PF_PH";
            cfg.LayerResolution = 512;
            cfg.LayerOpacity = 52;
            cfg.ColorBlind = true;
            cfg.FollowMinimapPlusLayer = true;
            cfg.MarkerGroupExpanded = false;
            cfg.LayerClasses.Add(new LayerClassSetting { LayerId = "PF_PH", EnabledValues = "1,2,4" });
            cfg.HostMode = "DediHost";
            cfg.LanBindAddress = "192.168.10.25";
            cfg.HubEnabled = true;
            cfg.HubBaseUrl = "https://www.welrinex.example";
            cfg.HubServerId = "tsrv_test";
            cfg.HubSourceId = "tsrc_test";
            cfg.HubServerName = "Test Source";
            cfg.HubSourceKind = "dedi";
            // The credential is set through SetHubSourceCredential rather than as a plain
            // property; the checks below require its stored form to begin with "U:" and the raw
            // text never to appear in the file.
            cfg.SetHubSourceCredential("source-credential-must-never-be-plain");
            cfg.HubExternalPlayerName = "Sichtbarer Name";

            string path = Path.Combine(temporary, "config.xml");
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppConfig));
            using (FileStream stream = File.Create(path)) serializer.Serialize(stream, cfg);
            AppConfig loaded;
            using (FileStream stream = File.OpenRead(path)) loaded = (AppConfig)serializer.Deserialize(stream);
            Assert(loaded.TelemetryPath == cfg.TelemetryPath && Math.Abs(loaded.Zoom - 2.5) < .001,
                "Konfiguration verändert");
            Assert(loaded.Language == "en" && !loaded.ShowVehicles && loaded.ShowFieldNumbers
                && loaded.ShowBales && loaded.BaleMode == 1, "Anzeigeeinstellungen nicht persistent");
            Assert(loaded.HiddenVehicleFarmIds == "2,4" && loaded.HiddenPlayerFarmIds == "3",
                "Hof-Unterfilter nicht persistent");
            Assert(loaded.ShowSelling && loaded.PoiOwnershipMode == "ALL"
                && loaded.SelectedLayer == "PF_PH" && loaded.LayerResolution == 512
                && loaded.LayerOpacity == 52, "Layer-/POI-Einstellungen nicht persistent");
            Assert(loaded.ColorBlind && loaded.FollowMinimapPlusLayer && !loaded.MarkerGroupExpanded
                && loaded.LayerClasses.Count == 1 && loaded.LayerClasses[0].EnabledValues == "1,2,4",
                "Gruppen-/Klassenfilter oder MinimapPlus-Folgeoption nicht persistent");
            Assert(loaded.HostMode == "DediHost" && loaded.LanBindAddress == "192.168.10.25",
                "Dedi-Hostmodus oder Bind-Adresse nicht persistent");
            Assert(loaded.HubEnabled && loaded.HubSourceKind == "dedi"
                   && loaded.HubSourceCredentialProtected.StartsWith("U:", StringComparison.Ordinal)
                   && loaded.GetHubSourceCredential() == "source-credential-must-never-be-plain",
                "Hub-Source-Credential nicht per CurrentUser-DPAPI geschützt persistent");
            Assert(loaded.HubExternalPlayerName == "Sichtbarer Name", "Externer Spielername nicht persistent");
            // The raw credential is searched for in the serialized file text itself, not just in
            // the loaded object.
            Assert(File.ReadAllText(path).IndexOf(
                "source-credential-must-never-be-plain", StringComparison.Ordinal) < 0,
                "Hub-Source-Credential steht im Klartext in config.xml");
        }


        /// <summary>
        /// The dialog must not contain a button with the old external-access caption; FindButton
        /// searches all nested controls.
        /// </summary>
        private static void TestNoObsoletePublicAccessUi()
        {
            using (LanSettingsDialog dialog = new LanSettingsDialog(false, "",
                       enabled => ""))
            {
                Assert(FindButton(dialog, "Externer HTTPS-Zugriff …") == null,
                    "Veraltete Public-HTTPS-Einstellungen sind im LAN-Dialog noch erreichbar");
            }
        }

        /// <summary>
        /// The forbidden captions are taken from UiText in the current language, so the check
        /// compares against the same language the dialog was built in.
        /// </summary>
        private static void TestSimpleLanDialog()
        {
            using (LanSettingsDialog dialog = new LanSettingsDialog(false, "",
                       enabled => ""))
            {
                string text = AllControlText(dialog);
                Assert(!text.Contains(UiText.Get("hostTelemetryPath"))
                       && !text.Contains(UiText.Get("hostBind"))
                       && !text.Contains(UiText.Get("lanPort"))
                       && !text.Contains(UiText.Get("hostMode")),
                    "LAN-Dialog zeigt weiterhin technische Hostfelder");
            }
        }

        /// <summary>
        /// Builds the combined connections dialog with a stored hub pairing and a LAN address. It
        /// checks texts, live-link buttons, layout and scrolling, and the progress lines written
        /// between steps show where a hang happened.
        /// </summary>
        private static void TestUnifiedConnectionsDialog()
        {
            File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                "  UI: Konfiguration" + Environment.NewLine, Encoding.UTF8);
            AppConfig config = new AppConfig
            {
                HubEnabled = true,
                HubServerId = "tsrv_ui",
                HubSourceId = "tsrc_ui",
                HubServerName = "Testverbindung",
            };
            config.SetHubSourceCredential("ui-live-link-credential");
            File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                "  UI: Dialog erzeugen" + Environment.NewLine, Encoding.UTF8);
            using (HubSourceClient client = new HubSourceClient(config))
            using (HubSettingsDialog dialog = new HubSettingsDialog(config, client, false, "", null, true,
                       "http://192.168.1.20:8755/?token=test", enabled => "http://192.168.1.20:8755/?token=test",
                       true))
            {
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                    "  UI: Layout" + Environment.NewLine, Encoding.UTF8);
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(-10000, -10000);
                dialog.Show();
                Application.DoEvents();
                dialog.PerformLayout();
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                    "  UI: Inhalte" + Environment.NewLine, Encoding.UTF8);
                string text = AllControlText(dialog);
                Assert(text.Contains("Lokales Netzwerk") && text.Contains("WelriNex Hub")
                       && text.Contains("Live-Link erstellen"),
                    "LAN und Hub sind nicht in einer gemeinsamen Freigabeoberfläche enthalten");
                Assert(!text.Contains(UiText.Get("hostTelemetryPath"))
                       && !text.Contains(UiText.Get("hostBind"))
                       && !text.Contains(UiText.Get("lanPort"))
                       && !text.Contains(UiText.Get("hostMode")),
                    "Gemeinsame Verbindungsoberfläche zeigt technische Hostfelder");
                Assert(dialog.Controls.Find("LiveLinkCreate", true).Length == 1
                       && dialog.Controls.Find("LiveLinkCopy", true).Length == 1
                       && dialog.Controls.Find("LiveLinkRevoke", true).Length == 1,
                    "Live-Link-Alltagsaktionen fehlen");
                const string liveUrl = "https://www.welrinex.example/telemetrie/live/ui-test-token";
                // UpdateLiveState is private and called by reflection; if it is renamed,
                // updateLive is null and Invoke throws, failing the check.
                System.Reflection.MethodInfo updateLive = typeof(HubSettingsDialog).GetMethod(
                    "UpdateLiveState", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic);
                updateLive.Invoke(dialog, new object[] { new HubLiveLinkState
                { Active = true, ServerId = "tsrv_ui", Url = liveUrl } });
                TextBox address = (TextBox)dialog.Controls.Find("LiveLinkAddress", true)[0];
                Button copy = (Button)dialog.Controls.Find("LiveLinkCopy", true)[0];
                Button revoke = (Button)dialog.Controls.Find("LiveLinkRevoke", true)[0];
                Button create = (Button)dialog.Controls.Find("LiveLinkCreate", true)[0];
                // With an active link, the address box must show the URL unchanged, copy and
                // revoke must be enabled, and create must be disabled.
                Assert(address.Text == liveUrl && copy.Enabled && revoke.Enabled && !create.Enabled,
                    "Aktiver Hub-Link wird nicht unverändert für Kopieren/Widerrufen dargestellt");
                Control lanAddress = dialog.Controls.Find("LanAddress", true)[0];
                Control qr = dialog.Controls.Find("LanQrCode", true)[0];
                // Both controls must share a parent, and the address's right edge must not pass
                // the QR code's left edge.
                Assert(lanAddress.Parent == qr.Parent && lanAddress.Right <= qr.Left,
                    "LAN-Adresse und QR-Code überlagern sich");
                Assert(FindButton(dialog, "Kopplung verwalten") != null,
                    "Kopplungsverwaltung wird im skalierten Dialog abgeschnitten");
                Assert(AllControlText(dialog).Contains("Deine Verbindung wird sicher auf diesem PC gespeichert."),
                    "Kopplungshilfe ist weiterhin technisch formuliert");
                WfStatusChip status = (WfStatusChip)dialog.Controls.Find("HubStatusChip", true)[0];
                Assert(status.Active, "Eine gespeicherte Hub-Kopplung wird nicht grün dargestellt");
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                    "  UI: Kopplung öffnen" + Environment.NewLine, Encoding.UTF8);
                FindButton(dialog, "Kopplung verwalten").PerformClick();
                dialog.PerformLayout();
                File.AppendAllText(Path.Combine(_artifactDirectory, "SELF_TEST_PROGRESS.txt"),
                    "  UI: nach unten scrollen" + Environment.NewLine, Encoding.UTF8);
                Panel scroller = (Panel)dialog.Controls.Find("ConnectionsScrollHost", true)[0];
                Button closeButton = (Button)dialog.Controls.Find("ConnectionsClose", true)[0];
                TableLayoutPanel hubContent = (TableLayoutPanel)dialog.Controls.Find("ConnectionsContent", true)[0];
                // Adds up the Top of each ancestor until hubContent is reached, giving the close
                // button's bottom edge in hubContent coordinates. If hubContent is not an
                // ancestor, the loop ends at null and the assertion fails.
                int verticalOffset = closeButton.Bottom;
                Control verticalParent = closeButton.Parent;
                while (verticalParent != null && !ReferenceEquals(verticalParent, hubContent))
                {
                    verticalOffset += verticalParent.Top;
                    verticalParent = verticalParent.Parent;
                }
                Assert(scroller.AutoScroll && ReferenceEquals(verticalParent, hubContent)
                       && verticalOffset <= hubContent.Height,
                    "Schließen-Button liegt außerhalb des vollständig scrollbareren Inhalts");
                // Asking for a vertical position as large as the whole content height requests the
                // bottom end of the scroll range.
                scroller.AutoScrollPosition = new Point(0, hubContent.Height);
                Application.DoEvents();
                // Now the sum runs up to the scroller itself, so the result is the button's bottom
                // edge in visible scroller coordinates; it must be within the client height.
                int scrolledOffset = closeButton.Bottom;
                verticalParent = closeButton.Parent;
                while (verticalParent != null && !ReferenceEquals(verticalParent, scroller))
                {
                    scrolledOffset += verticalParent.Top;
                    verticalParent = verticalParent.Parent;
                }
                Assert(ReferenceEquals(verticalParent, scroller)
                       && scrolledOffset <= scroller.ClientSize.Height,
                    "Schließen-Button ist am unteren Scrollanschlag nicht sichtbar");
                using (Bitmap preview = new Bitmap(dialog.ClientSize.Width, dialog.ClientSize.Height))
                {
                    dialog.DrawToBitmap(preview, new Rectangle(Point.Empty, preview.Size));
                    preview.Save(Path.Combine(_artifactDirectory, "connections-dialog-preview.png"),
                        ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Depth-first search in Controls order: each child is tested before its own descendants,
        /// and the first match is returned, or null if there is none.
        /// </summary>
        private static T FindControl<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T typed) return typed;
                T nested = FindControl<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Joins the Text of the control and of all its descendants depth-first, separated by '|',
        /// so checks can use Contains on the whole tree.
        /// </summary>
        private static string AllControlText(Control parent)
        {
            StringBuilder text = new StringBuilder(parent.Text ?? "");
            foreach (Control child in parent.Controls)
            {
                text.Append('|').Append(AllControlText(child));
            }
            return text.ToString();
        }

        /// <summary>
        /// Depth-first search for a Button whose Text equals the given caption exactly; returns
        /// null when none matches.
        /// </summary>
        private static Button FindButton(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                Button button = control as Button;
                if (button != null && button.Text == text) return button;
                Button nested = FindButton(control, text);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Parses the same UTF-8 snapshot 1,000 times from read-only streams. The total must stay
        /// under 10 seconds, which is 10 ms per parse on average.
        /// </summary>
        private static void TestParserStress()
        {
            byte[] data = Encoding.UTF8.GetBytes(SnapshotXml(100, 20000, 33.2));
            Stopwatch watch = Stopwatch.StartNew();
            for (int i = 0; i < 1000; i++)
            {
                using (MemoryStream stream = new MemoryStream(data, false))
                {
                    TelemetryReader.Parse(stream);
                }
            }
            watch.Stop();
            Assert(watch.ElapsedMilliseconds < 10000, "Parser-Dauertest zu langsam: " + watch.ElapsedMilliseconds + " ms");
            // Added before Test writes its result line, so this timing appears just above the
            // check's "[BESTANDEN]" entry.
            Lines.Add("             1.000 Parses in " + watch.ElapsedMilliseconds + " ms");
        }
        /// <summary>
        /// Writes a fields.xml holding one field with 9000 points and requires ReadFields to return
        /// all of them, so no read may stop at a fixed buffer size.
        /// </summary>
        private static void TestLargeFieldsXml(string temporary)
        {
            string directory = Path.Combine(temporary, "large-fields");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "fields.xml");
            StringBuilder builder = new StringBuilder(500000);
            builder.Append("<?xml version=\"1.0\"?><fields schemaVersion=\"1\" mapId=\"largeMap\" sessionId=\"largeSession\" revision=\"1\" count=\"1\" complete=\"true\"><field fieldId=\"1\" fieldNumber=\"1\" farmlandId=\"1\" ownerFarmId=\"0\" mapU=\"0.5\" mapV=\"0.5\" labelU=\"0.5\" labelV=\"0.5\" color=\"0.1 0.2 0.3 1\" pointCount=\"")
                .Append(LargeFieldPointCount).Append("\">");
            for (int i = 0; i < LargeFieldPointCount; i++)
            {
                builder.Append("<point mapU=\"0.123456\" mapV=\"0.654321\"/>");
            }
            builder.Append("</field></fields>");
            // A UTF8Encoding without BOM keeps the file to exactly the generated characters.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            long fileLength = new FileInfo(path).Length;
            // 262,144 bytes is 256 KiB; the check fails early if the generated file is not
            // actually large enough to test the limit.
            Assert(fileLength > 262144, "Testdatei überschreitet 256 KiB nicht");
            FieldSnapshot snapshot = LayerFiles.ReadFields(path);
            Assert(snapshot.Fields.Count == 1
                   && snapshot.Fields[0].Points.Length == LargeFieldPointCount,
                   "fields.xml über 256 KiB wurde nicht vollständig gelesen");
            Lines.Add("  fields.xml-Testgröße: " + fileLength.ToString(CultureInfo.InvariantCulture)
                      + " Bytes; " + LargeFieldPointCount.ToString(CultureInfo.InvariantCulture)
                      + " Punkte vollständig gelesen");
        }

        /// <summary>
        /// Each of the three checks runs only if its game or mod files exist on this machine;
        /// otherwise it is recorded as skipped. The checks only require a non-empty bitmap.
        /// </summary>
        private static void TestOptionalRealMaps()
        {
            string gameRoot = MapImageLoader.FindGameRoot();
            if (gameRoot == null)
            {
                Skip("Installiertes Basegame-Kartenbild", "FS25-Installation nicht gefunden");
            }
            else
            {
                string baseMap = Path.Combine(gameRoot, "data", "maps", "mapUS", "textures", "ui", "overview.dds");
                Test("Installiertes Basegame-Kartenbild", delegate
                {
                    using (LoadedMapImage image = MapImageLoader.Load(baseMap))
                    {
                        Assert(image.Bitmap.Width > 0 && image.Bitmap.Height > 0, "Basegame-Bild leer");
                    }
                });
            }

            string myGames = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "FarmingSimulator2025");
            string unpacked = Path.Combine(myGames, "mods_nordpfalz", "FS25_Nordpfaelzer_Bergland", "maps", "overview.dds");
            if (!File.Exists(unpacked)) Skip("Installierte entpackte Modmap", "Testkarte nicht vorhanden");
            else Test("Installierte entpackte Modmap", delegate
            {
                using (LoadedMapImage image = MapImageLoader.Load(unpacked)) Assert(image.Bitmap.Width > 0, "Modmap-Bild leer");
            });

            string zip = Path.Combine(myGames, "mods", "FS25_Beuren.zip");
            if (!File.Exists(zip))
            {
                Skip("Installierte gezippte Modmap", "Testkarte nicht vorhanden");
                // Returning here only ends this method; later checks in Run still run.
                return;
            }
            // As in TestSyntheticZip, the folder name stands for the archive and the .png ending
            // is requested, so the loader must find the image inside the .zip.
            string virtualPath = Path.Combine(myGames, "mods", "FS25_Beuren", "maps", "overview.png");
            Test("Installierte gezippte Modmap", delegate
            {
                using (LoadedMapImage image = MapImageLoader.Load(virtualPath))
                {
                    Assert(image.Bitmap.Width > 0 && image.Source.IndexOf("FS25_Beuren.zip", StringComparison.OrdinalIgnoreCase) >= 0,
                        "ZIP-Modmap nicht geladen");
                }
            });
        }

        /// <summary>
        /// Renders the installed base map with a parsed snapshot into a 1280x720 bitmap and saves
        /// it beside the report. Only an exception fails this check.
        /// </summary>
        private static void TestOptionalRender(string reportPath)
        {
            string gameRoot = MapImageLoader.FindGameRoot();
            if (gameRoot == null) { Skip("Offscreen-Kartenrenderer", "FS25-Installation nicht gefunden"); return; }
            string baseMap = Path.Combine(gameRoot, "data", "maps", "mapUS", "textures", "ui", "overview.dds");
            Test("Offscreen-Kartenrenderer", delegate
            {
                string output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(reportPath)), "render-smoke.png");
                using (LoadedMapImage image = MapImageLoader.Load(baseMap))
                using (MapCanvas canvas = new MapCanvas())
                using (Bitmap render = new Bitmap(1280, 720, PixelFormat.Format32bppArgb))
                {
                    // The bitmap reference is taken and image.Bitmap is set to null before the
                    // canvas receives it, so the image no longer holds that bitmap when it is
                    // disposed at the end of the using block.
                    Bitmap bitmap = image.Bitmap; image.Bitmap = null; canvas.Size = render.Size;
                    canvas.SetMapImage(bitmap);
                    TelemetrySnapshot snapshot = ParseText(SnapshotXml(99, 19800, 31.4));
                    snapshot.Map.ImageFilename = baseMap;
                    snapshot.LocalPlayer.MapU = .5; snapshot.LocalPlayer.MapV = .5;
                    // Rotation and MapRotation are set with opposite signs, matching the template,
                    // where each mapRotation is the negated rotation.
                    snapshot.LocalPlayer.Rotation = .7; snapshot.LocalPlayer.MapRotation = -.7;
                    canvas.SetRenderState(new RenderState { Snapshot = snapshot, LocalPlayer = snapshot.LocalPlayer,
                        OtherPlayers = snapshot.OtherPlayers, Vehicles = snapshot.Vehicles, IsStale = false });
                    canvas.DrawToBitmap(render, new Rectangle(Point.Empty, render.Size));
                    render.Save(output, ImageFormat.Png);
                }
            });
        }

        /// <summary>
        /// Parses an XML string as UTF-8 from a read-only memory stream, which is disposed once
        /// Parse returns.
        /// </summary>
        private static TelemetrySnapshot ParseText(string xml)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml), false))
                return TelemetryReader.Parse(stream);
        }

        /// <summary>
        /// Builds a complete desktop snapshot: one local player, one other player, one vehicle, two
        /// farms and an environment. Several checks edit it with exact string Replace calls, so
        /// changing attribute text or order here can silently break them.
        /// </summary>
        private static string SnapshotXml(long sequence, long timestamp, double speed)
        {
            // Invariant culture formats the speed with a dot, e.g. 12.5 becomes "12.5", as an XML
            // attribute needs regardless of the machine's locale.
            return string.Format(CultureInfo.InvariantCulture,
                "<?xml version=\"1.0\"?><telemetry schemaVersion=\"1\" sessionId=\"test-session\" isMultiplayer=\"false\" " +
                "sequence=\"{0}\" timestamp=\"{1}\" minimapPlusActiveLayer=\"CROPS\">" +
                "<map id=\"testMap\" name=\"Test Map\" imageFilename=\"maps/overview.dds\" worldSizeX=\"2048\" worldSizeZ=\"2048\"/>" +
                "<localPlayer id=\"1\" name=\"Spielname\" sourceType=\"localPlayerOnFoot\" worldX=\"0\" worldZ=\"0\" rotation=\"0.25\" mapRotation=\"-0.25\" mapU=\"0.500000\" mapV=\"0.500000\" speed=\"{2}\" farmId=\"1\" iconSlice=\"mapHotspots.playerPosition\"/>" +
                "<otherPlayers><player id=\"2\" name=\"Alex\" sourceType=\"otherPlayerHotspot\" worldX=\"20\" worldZ=\"30\" rotation=\"1.2\" mapRotation=\"-1.2\" mapU=\"0.504883\" mapV=\"0.492676\" farmId=\"2\" iconSlice=\"mapHotspots.playerPosition\"/></otherPlayers>" +
                "<vehicles><vehicle id=\"veh-1\" displayName=\"Traktor\" sourceType=\"vehicleHotspot\" worldX=\"100\" worldZ=\"-50\" rotation=\"2.1\" mapRotation=\"-2.1\" mapU=\"0.524414\" mapV=\"0.512207\" farmId=\"1\" iconSlice=\"mapHotspots.tractor\"/></vehicles>" +
                "<farms><farm id=\"1\" name=\"Hof Eins\" color=\"0.22323 0.40724 0.00368 1\"/><farm id=\"2\" name=\"Hof Zwei\" color=\"1 0.1221 0.0003 1\"/></farms>" +
                "<environment weatherType=\"SUN\" temperature=\"20\" date=\"September\" year=\"2\" time=\"12:30\" balance=\"123456\" currencySymbol=\"€\"/></telemetry>",
                sequence, timestamp, speed);
        }

        /// <summary>
        /// Builds a dedicated-server snapshot with sourceMode "dedicated", no localPlayer element
        /// and an environment without currency data. withPlayers adds two server players, the
        /// second linked to vehicle "veh-7".
        /// </summary>
        private static string DedicatedSnapshotXml(bool withPlayers)
        {
            string players = withPlayers ?
                "<player id=\"12\" name=\"Alex\" sourceType=\"serverPlayerOnFoot\" worldX=\"10\" worldZ=\"20\" " +
                "rotation=\"0.5\" mapRotation=\"-2.6\" mapU=\"0.4\" mapV=\"0.6\" farmId=\"1\" iconSlice=\"mapHotspots.playerPosition\"/>" +
                "<player id=\"15\" name=\"Bea\" sourceType=\"serverPlayerVehicle\" currentVehicleId=\"veh-7\" worldX=\"30\" " +
                "worldZ=\"40\" rotation=\"1.5\" mapRotation=\"-1.5\" mapU=\"0.7\" mapV=\"0.2\" farmId=\"2\" iconSlice=\"mapHotspots.playerPosition\"/>" :
                "";
            return "<?xml version=\"1.0\"?><telemetry schemaVersion=\"1\" sessionId=\"dedi-session\" sourceMode=\"dedicated\" " +
                "isMultiplayer=\"true\" sequence=\"7\" timestamp=\"1400\"><map id=\"dediMap\" name=\"Dedi Map\" " +
                "imageFilename=\"maps/overview.dds\" worldSizeX=\"4096\" worldSizeZ=\"4096\"/><otherPlayers>" + players +
                "</otherPlayers><vehicles></vehicles><farms><farm id=\"1\" name=\"Hof Eins\" color=\"0.1 0.2 0.3 1\"/>" +
                "<farm id=\"2\" name=\"Hof Zwei\" color=\"0.4 0.5 0.6 1\"/></farms><environment " +
                "weatherType=\"SUN\" temperature=\"18\" date=\"September\" year=\"1\" time=\"09:30\"/></telemetry>";
        }

        /// <summary>
        /// Writes 128 bytes of header fields followed by 8 bytes of pixel data, 136 bytes in all;
        /// the DDS, fallback and ZIP checks all use these bytes.
        /// </summary>
        private static byte[] CreateRedDxt1Dds()
        {
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(0x20534444u); writer.Write(124u);
                writer.Write(0x000A1007u); writer.Write(4u); writer.Write(4u);
                writer.Write(8u); writer.Write(0u); writer.Write(1u);
                for (int i = 0; i < 11; i++) writer.Write(0u);
                writer.Write(32u); writer.Write(4u); writer.Write(0x31545844u);
                writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write(0u);
                writer.Write(4096u); writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write(0u);
                writer.Write((ushort)0xF800); writer.Write((ushort)0); writer.Write(0u);
                writer.Flush(); return memory.ToArray();
            }
        }

        /// <summary>
        /// Absolute tolerance of 0.0001, used for projected pixels and map coordinates.
        /// </summary>
        private static bool Close(double a, double b) { return Math.Abs(a - b) < .0001; }
        /// <summary>
        /// Throws InvalidOperationException with the given message, which Test then writes into the
        /// report as the failure text.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
