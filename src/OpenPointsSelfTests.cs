/*
 * Self-tests that stop at the first failed expectation, because Assert throws
 * InvalidOperationException. Identity feeds hand-built telemetry XML through LocalVehicleHud.Parse
 * and HelperMonitorData.Parse. Hover drives MapCanvas hit-testing on a 400-pixel map at the
 * default view, where a map coordinate of 0.75 lands on pixel 300. Dpi rescales a message dialog
 * through 96, 144, 192 and back to 96 DPI. HudSettings drags, scales and resets the overlay
 * panels. Dpi and HudSettings switch UiText.Language and restore it in finally, and HudSettings
 * also restores or deletes the config file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace BelreTo {
 internal static class OpenPointsSelfTests {
  static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

  /// <summary>
  /// Builds a snapshot whose local player drives vehicle, so the parsed HUD is kept only when mode,
  /// sourceType and vehicle id match what the XML describes.
  /// </summary>
  static TelemetrySnapshot Hud(string xml, string mode = "desktop", string sourceType = "localPlayerVehicle", string vehicle = "v1") {
   var snapshot = new TelemetrySnapshot { SourceMode = mode, SessionId = "s1", Map = new MapData { Id = "m1" }, LocalPlayer = new MarkerData { Id = "1", FarmId = 1, SourceType = sourceType, CurrentVehicleId = vehicle } };
   LocalVehicleHud.Parse(snapshot, XElement.Parse(xml));
   return snapshot;
  }
  /// <summary>
  /// A null objectId or index omits that attribute, which lets the tests cover fill units without a
  /// complete identity; capacity is always 1000, and extra is appended verbatim inside the element.
  /// </summary>
  static string Fill(string objectId, string index, string type, string name, int level, string extra = "") {
   return "<fill" + (objectId == null ? "" : " objectId='" + objectId + "'") + (index == null ? "" : " fillUnitIndex='" + index + "'") + " fillTypeId='" + type + "' name='" + name + "' level='" + level + "' capacity='1000'" + extra + "/>";
  }

  public static void Identity() {
   // The XML mixes exact duplicates (same objectId and fillUnitIndex), entries missing one or both
   // keys, a selected fill already listed under fills, the driven vehicle itself among the
   // implements, and a repeated implement id.
   string xml = "<telemetry><localVehicleHud vehicleId='v1' name='Fendt' speed='12'><fills>" +
    Fill("o1", "1", "3", "Weizen", 100) + Fill("o1", "1", "3", "Weizen doppelt", 100) + Fill("o1", "2", "3", "Weizen", 50) +
    Fill(null, null, "3", "ohne Kennung", 5) + Fill(null, null, "3", "ohne Kennung", 5) + Fill("o1", "3", "3", "Weizen", 7, " info='Saatgut'") +
    Fill("o2", "1", "0", "Leer", 0) + Fill("o2", "2", "9", "Unknown", 0) + Fill("o4", null, "7", "Gülle", 1) + Fill("o4", null, "7", "Gülle", 1) + "</fills><selectedFills>" +
    Fill("o1", "2", "3", "Weizen doppelt gewählt", 50) + Fill("o3", "1", "5", "Dünger", 10) + "</selectedFills>" +
    "<implement objectId='v1' name='Fendt'/><implement objectId='o5' name='Drillmaschine'/><implement objectId='o5' name='Drillmaschine doppelt'/><implement name='ohne ID'/><implement name='ohne ID'/></localVehicleHud></telemetry>";
   LocalVehicleHudData data = Hud(xml).LocalVehicleHud;
   Assert(data != null, "HUD des gefahrenen Fahrzeugs fehlt");
   // Only the second o1/1 entry is dropped; both unkeyed entries and both o4 entries without an
   // index survive, so deduplication needs objectId and index together.
   Assert(string.Join("|", data.fills.Select(x => x.name)) == "Weizen|Weizen|ohne Kennung|ohne Kennung|Weizen|Leer|Unknown|Gülle|Gülle", "FillUnits nicht exakt über Objekt und Index entdoppelt: " + string.Join("|", data.fills.Select(x => x.name)));
   // Selected o1/2 already appears under fills and is removed, so only o3's Dünger remains.
   Assert(string.Join("|", data.selectedFills.Select(x => x.name)) == "Dünger", "Bereits angezeigte FillUnit erscheint erneut bei den gewählten Geräten");
   // The implement with the driven vehicle's own id v1 and the second o5 are dropped, while both
   // implements without an objectId are kept.
   Assert(string.Join("|", data.implements.Select(x => x["name"])) == "Drillmaschine|ohne ID|ohne ID", "Gerätekennung falsch ausgewertet: " + string.Join("|", data.implements.Select(x => x["name"])));
   Assert(Hud(xml, vehicle: "v2").LocalVehicleHud == null, "HUD eines anderen Fahrzeugs übernommen");
   // Both a dedicated source mode and a local player without a vehicle source type must discard
   // the HUD.
   Assert(Hud(xml, mode: "dedicated").LocalVehicleHud == null && Hud(xml, sourceType: "localPlayer").LocalVehicleHud == null, "HUD ohne lokal gefahrenes Fahrzeug übernommen");
   List<LocalFill> shown = LocalVehicleHud.DisplayFills(data);
   // Grouping trace: the Weizen entries o1/1 (100) and o1/2 (50) plus both unkeyed fills (5 and 5)
   // share type 3 and no info, so they give 160 of 4×1000 capacity. The o1/3 entry with info
   // Saatgut stays separate at 7, and the two Gülle entries add up to 2.
   Assert(shown.Count == 5 && shown[4].level == 2 && shown[0].level == 160 && shown[0].capacity == 4000 && shown[1].info == "Saatgut" && shown[1].level == 7, "Gleiche Fruchtsorten werden nicht exakt zusammengefasst: " + string.Join("|", shown.Select(x => x.name + ":" + x.level)));
   // The empty Leer and Unknown units are shown with an empty name, while a non-empty Unknown unit
   // keeps its name.
   Assert(shown[2].name == "" && shown[3].name == "" && LocalVehicleHud.FillName(new LocalFill { name = "Unknown", fillTypeId = "9", level = 5 }) == "Unknown", "Leere unbekannte FillUnit trägt einen Namen");

   TelemetrySnapshot snapshot = Hud(xml);
   // fillCount is injected separately from the tank elements, so the declared count can disagree
   // with how many tanks are actually sent.
   Func<string, int, XElement> helpers = (fills, count) => XElement.Parse("<helpers schemaVersion='1' complete='true' sessionId='s1' mapId='m1' enabled='true' timestamp='100' count='1'><helper id='h1' name='Helfer' farmId='1' dataAvailable='true' fillCount='" + count + "'>" + fills + "</helper></helpers>");
   Func<string, int, string> tank = (objectId, index) => "<fill objectId='" + objectId + "' index='" + index + "' name='Diesel' level='5' capacity='10'/>";
   // Three tanks with distinct objectId/index pairs and fillCount 3 must all be accepted.
   Assert(HelperMonitorData.Parse(helpers(tank("o1", 1) + tank("o1", 2) + tank("o2", 1), 3), snapshot).vehicles[0].fills.Count == 3, "Gültige Helfer-Tanks abgewiesen");
   // Each rejection case passes the expected exception type and message text to the rejection
   // check: a repeated pair, index 0, and fewer tanks than fillCount.
   LayerSelfTests.Rejects<InvalidDataException>(() => HelperMonitorData.Parse(helpers(tank("o1", 1) + tank("o1", 1), 2), snapshot), "Invalid helper tank", "Doppelter Helfer-Tank angenommen");
   LayerSelfTests.Rejects<InvalidDataException>(() => HelperMonitorData.Parse(helpers(tank("o1", 0), 1), snapshot), "Invalid helper tank", "Helfer-Tank mit Index 0 angenommen");
   LayerSelfTests.Rejects<InvalidDataException>(() => HelperMonitorData.Parse(helpers(tank("o1", 1) + tank("o1", 2), 3), snapshot), "Incomplete helper tanks", "Unvollständige Helfer-Tanks angenommen");
  }

  public static void Hover() {
   using (var canvas = new MapCanvas { Size = new Size(400, 400) })
   using (var panel = new LayerPanel(canvas, Path.GetTempPath(), new AppConfig())) {
    canvas.SetMapImage(new Bitmap(400, 400));
    // A 2×2 growth raster over the unit square; the boundary checks below show that value 1 maps
    // to Wächst and value 2 to gepflügt.
    var growth = new RasterLayer { LayerId = "VANILLA_GROWTH", Width = 2, Height = 2, Bounds = new RectangleF(0, 0, 1, 1), Values = new[] { 1, 2, 2, 1 }, Definition = LayerSelfTests.Definition("VANILLA_GROWTH", "Vanilla", "Wächst", "gepflügt") };
    panel.CacheBrowserLayerForTest(growth);
    LayerDefinition ph = LayerSelfTests.Definition("PF_PH", "Precision Farming", "6.5", "7.0"); ph.Title = "pH-Wert";
    canvas.ActiveLayer = new RasterLayer { LayerId = "PF_PH", Width = 2, Height = 2, Bounds = new RectangleF(0, 0, 1, 1), Values = new[] { 1, 1, 2, 2 }, Definition = ph };
    var field = new FieldShape { Id = 3, Number = "3", Points = new[] { new PointF(0, 0), new PointF(1, 0), new PointF(1, 1), new PointF(0, 1) } };
    canvas.Fields = new FieldSnapshot { Fields = { field } }; canvas.ShowFieldBorders = true;
    // Pixel (300,100) is u 0.75, v 0.25, which is cell column 1, row 0. That cell is growth value
    // 2 (gepflügt) and pH value 1 (6.5); pixel (300,300) is row 1, growth value 1 (Wächst) and pH
    // 7.0.
    string upper = canvas.GetHoverText(new Point(300, 100)), lower = canvas.GetHoverText(new Point(300, 300));
    Assert(upper.Contains(string.Format(UiText.Get("groundState"), "gepflügt")) && upper.Contains("pH-Wert: 6.5"), "Hover zeigt nicht die lokale Rasterzelle: " + upper);
    Assert(lower.Contains(string.Format(UiText.Get("growth"), "Wächst")) && lower.Contains("pH-Wert: 7.0"), "Hover zeigt falsche Rasterzeile: " + lower);
    // Hovering must set _hoverGrowthUntilUtc more than 2 and at most 3 seconds ahead.
    double ahead = ((DateTime)LayerSelfTests.Field(panel, "_hoverGrowthUntilUtc") - DateTime.UtcNow).TotalSeconds;
    Assert(ahead > 2 && ahead <= 3, "Hover fordert keine aktuellen Wachstumsdaten für 3 s an");
    // The cell is floor(u·Width): u 0.5 falls into column 1 (value 2), u 0.4999 into column 0, and
    // u 1 is past the last column and yields an empty string.
    Assert(MapCanvas.RasterState(growth, .5, .25) == "gepflügt" && MapCanvas.RasterState(growth, .4999, .25) == "Wächst" && MapCanvas.RasterState(growth, 1, .25) == "", "Rasterzelle an den Zellgrenzen falsch");

    var farmland = new PoiData { Id = "farmland:44", FarmlandId = 44, Category = "FARMLAND", Name = "44", OwnerFarmId = 2, Position = new PointF(.75f, .75f) };
    canvas.Pois = new PoiSnapshot { Points = { farmland } }; canvas.ShowFarmlandNumbers = true;
    // A farmland POI under the cursor makes the hover text exactly its number, even though field 3
    // covers the whole map.
    Assert(canvas.IsPoiVisible(farmland) && canvas.GetHoverText(new Point(300, 300)) == "44", "Grundstück ohne Feld nicht sichtbar oder ohne Hover");
    field.FarmlandId = 44;
    // Once a field references farmland 44, the separate number marker is hidden.
    Assert(!canvas.IsPoiVisible(farmland), "Grundstück mit Feld zusätzlich als Nummer sichtbar");
    field.FarmlandId = 0;
    // The render state is needed for the 'only own' filter; the test treats owner farm 1 as own
    // and farm 2 as foreign.
    canvas.SetRenderState(LayerSelfTests.State(LayerSelfTests.Snapshot())); canvas.OnlyOwnNumbers = true;
    Assert(canvas.GetHoverText(new Point(300, 300)) == "", "Fremdes Grundstück trotz 'nur eigenes' im Hover");
    farmland.OwnerFarmId = 1;
    Assert(canvas.GetHoverText(new Point(300, 300)) == "44", "Eigenes Grundstück unter 'nur eigenes' ohne Hover");
   }

   using (var canvas = new MapCanvas { Size = new Size(400, 400) }) {
    canvas.SetMapImage(new Bitmap(400, 400));
    var state = new RenderState { Snapshot = LayerSelfTests.Snapshot(), Vehicles = { LayerSelfTests.Vehicle("v1", "Marker", 1, .5, .5) } };
    canvas.SetRenderState(state);
    // The vehicle at (0.5, 0.5) sits on pixel 200,200. At zoom 1 the hover reach ends between 16
    // and 17 px, and after zooming 4× around that point it ends between 19 and 20 px.
    Assert(canvas.GetHoverText(new Point(216, 200)) == "Marker" && canvas.GetHoverText(new Point(217, 200)) == "", "Hoverrand bei Zoom 1 ist nicht 16 px");
    canvas.ChangeZoom(4, new Point(200, 200));
    Assert(canvas.GetHoverText(new Point(219, 200)) == "Marker" && canvas.GetHoverText(new Point(220, 200)) == "", "Hoverrand bei Zoom 4 ist nicht 19,5 px");
    // The view and the vehicles are cleared so that only the field decides the next hover results.
    canvas.ResetView(); state.Vehicles.Clear(); canvas.SetRenderState(state);
    canvas.ShowFieldBorders = true;
    canvas.Fields = new FieldSnapshot { Fields = { new FieldShape { Id = 5, Number = "5", Points = new[] { new PointF(.25f, .25f), new PointF(.75f, .25f), new PointF(.75f, .75f), new PointF(.25f, .75f) } } } };
    string field = UiText.Format("field", "5");
    // Field 5 spans pixels 100 to 300. StartsWith is used because the field hover text may carry
    // more lines after the field name.
    Assert(canvas.GetHoverText(new Point(101, 200)).StartsWith(field, StringComparison.Ordinal) && canvas.GetHoverText(new Point(299, 200)).StartsWith(field, StringComparison.Ordinal), "Punkt 1 px innerhalb des Feldrands ohne Hover");
    Assert(canvas.GetHoverText(new Point(99, 200)) == "" && canvas.GetHoverText(new Point(301, 200)) == "", "Punkt 1 px außerhalb des Feldrands mit Hover");
    var card = (WfHoverCard)LayerSelfTests.Field(canvas, "_hoverTip");
    // Each point lies near a different map corner, forcing the card to flip or shift so that it
    // stays inside the client area without covering the cursor point.
    foreach (Point point in new[] { new Point(395, 395), new Point(395, 5), new Point(5, 395) }) {
     card.ShowAt(field + "\n" + string.Format(UiText.Get("groundState"), "gepflügt") + "\npH-Wert: 6.5", point, canvas.ClientRectangle);
     Assert(card.Visible && canvas.ClientRectangle.Contains(card.Bounds) && !card.Bounds.Contains(point), "Hoverkarte verlässt die Karte oder liegt unter dem Mauszeiger bei " + point + ": " + card.Bounds);
    }
   }
  }

  public static void Dpi() {
   // German is forced because the buttons are found by their texts Ja and Nein.
   string language = UiText.Language;
   UiText.Language = "de";
   try { DpiSteps(); } finally { UiText.Language = language; }
  }
  static void DpiSteps() {
   const string text = "Gespeicherte Kopplung wirklich entfernen? Die Hub-Verbindung und der öffentliche Live-Link werden getrennt. Die Verbindung kann später mit einem neuen Pairing-Code erneut eingerichtet werden.";
   using (Form form = WfMessageBox.Create(text, "WelriNex Hub", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) {
    // The dialog is shown far off screen so that it gets real handles and layout without appearing
    // to the user.
    form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-10000, -10000);
    form.Show(); Application.DoEvents(); form.PerformLayout();
    var label = (Label)form.Controls.Find("MessageText", true)[0];
    Button[] buttons = LayerSelfTests.All(form).OfType<WfButton>().Where(x => x.Text == "Ja" || x.Text == "Nein").ToArray();
    Font original = form.Font;
    Size initialForm = form.ClientSize, initialLabel = label.Size, initialButton = buttons[0].Size;
    float current = 1f;
    foreach (float factor in new[] { 1f, 1.5f, 2f, 1f }) {
     // DPI-Wechsel: Schrift und Abmessungen wachsen gemeinsam, danach legt der Dialog neu aus.
     Font previous = form.Font;
     // The font is always rebuilt from the original size times the absolute factor, so rounding
     // does not accumulate over the steps.
     form.Font = new Font(original.FontFamily, original.Size * factor, original.Style);
     // Each replaced font is disposed except the original, which is reattached and kept after the
     // loop.
     if (previous != original) previous.Dispose();
     // Scale takes a ratio to the previous step, so the total scale equals factor; for example,
     // going from 1.5 to 2 scales by about 1.333.
     form.Scale(new SizeF(factor / current, factor / current)); current = factor;
     form.PerformLayout(); Application.DoEvents();
     string dpi = (int)(96 * factor) + " DPI";
     Assert(buttons.Length == 2 && label.Text == text && label.PreferredHeight <= label.Height, "Meldungstext bei " + dpi + " abgeschnitten");
     Assert(buttons[0].Height == buttons[1].Height && buttons[0].Top == buttons[1].Top, "Buttons bei " + dpi + " nicht ausgerichtet");
     foreach (Button button in buttons) Assert(form.ClientRectangle.Contains(form.RectangleToClient(button.RectangleToScreen(button.ClientRectangle))), "Button " + button.Text + " bei " + dpi + " außerhalb des Dialogs");
     Rectangle area = Screen.PrimaryScreen.WorkingArea;
     Assert(form.Width <= area.Width && form.Height <= area.Height, "Dialog bei " + dpi + " größer als der Arbeitsbereich");
     // At 192 DPI, the label and button must exceed 1.6 times their 96-DPI size.
     if (factor == 2f) Assert(label.Width > initialLabel.Width * 1.6 && buttons[0].Height > initialButton.Height * 1.6, "Dialog wächst bei 192 DPI nicht mit");
    }
    // A tolerance of 1 px absorbs integer rounding over the scaling round trip.
    Assert(Math.Abs(form.ClientSize.Width - initialForm.Width) <= 1 && Math.Abs(form.ClientSize.Height - initialForm.Height) <= 1 && Math.Abs(label.Height - initialLabel.Height) <= 1 && Math.Abs(buttons[0].Width - initialButton.Width) <= 1,
     "Dialog kehrt nach 96/144/192/96 DPI nicht zur Ausgangsgröße zurück: " + form.ClientSize + " statt " + initialForm);
    // The original font is reattached before the last factor-1 font is disposed, so the form never
    // holds a disposed font.
    Font last = form.Font; form.Font = original; last.Dispose();
   }
  }

  public static void HudSettings() {
   // The config file is backed up as raw bytes because the HUD controls write settings, and the
   // finally block puts the file back or deletes it.
   byte[] original = File.Exists(AppConfig.ConfigPath) ? File.ReadAllBytes(AppConfig.ConfigPath) : null;
   string language = UiText.Language;
   try {
    UiText.Language = "de";
    var config = new AppConfig();
    using (var canvas = new MapCanvas { Size = new Size(1280, 720) }) {
     canvas.ConfigureHud(config);
     var hud = (LocalVehicleHudPanel)LayerSelfTests.Field(canvas, "_localHud");
     var data = new LocalVehicleHudData { fills = { new LocalFill { name = "Weizen", level = 10, capacity = 100 }, new LocalFill { name = "Diesel", level = 50, capacity = 100 } } };
     data.values["speed"] = "12";
     hud.UpdateData(data, "L"); hud.LayoutInViewport(canvas.ClientSize);
     // The home position is the bottom-right corner with a 12 px margin; the expected default size
     // is 325×284.
     Point home = new Point(1280 - hud.Width - 12, 720 - hud.Height - 12);
     Assert(hud.Size == new Size(325, 284) && hud.Location == home, "HUD-Standardlage nicht unten rechts: " + hud.Bounds);
     hud.LayoutInViewport(new Size(200, 150));
     // In a 200×150 viewport the panel must shrink to at most 184×134 and stay fully inside.
     Assert(hud.Width <= 184 && hud.Height <= 134 && hud.Left >= 0 && hud.Top >= 0 && hud.Right <= 200 && hud.Bottom <= 150, "HUD passt nicht in kleinen Viewport: " + hud.Bounds);

     ToolStripItem[] items = hud.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
     var size = (ToolStripLabel)items[0]; var track = (WfTrackBar)((ToolStripControlHost)items[1]).Control;
     // Menu layout: item 0 is the size label, item 1 hosts the 40 to 150 percent track bar, item 2
     // is the background label and item 4 is the reset entry.
     Assert(size.Text == "Größe  100 %" && track.Minimum == 40 && track.Maximum == 150 && items[2].Text == "Hintergrund  65 %" && items[4].Text == "Standardwerte", "HUD-Einstellungsmenü (DE) unvollständig");
     track.Value = 150;
     // 150 % gives (int)(325·1.5) = 487 px and is written to VehicleHudScale.
     Assert(config.VehicleHudScale == 1.5 && size.Text == "Größe  150 %" && hud.Width == (int)(325 * 1.5), "HUD-Größe 150 % nicht übernommen: " + hud.Width);
     // A scale of 3 written directly into the config must still lay out at the 150 % width.
     config.VehicleHudScale = 3; hud.LayoutInViewport(canvas.ClientSize);
     Assert(hud.Width == (int)(325 * 1.5), "HUD-Skalierung nicht auf 150 % begrenzt");
     // Dragging far past an edge clamps the panel and stores its position as a fraction 0 to 1 of
     // the free space: 0,0 is the top-left corner.
     hud.BeginDrag(new Point(hud.Left + 5, hud.Top + 5)); hud.DragTo(new Point(-5000, -5000)); hud.EndDrag();
     Assert(config.VehicleHudX == 0 && config.VehicleHudY == 0 && hud.Location == Point.Empty, "Ziehen in die Ecke gibt keine Lage 0..1");
     hud.BeginDrag(new Point(hud.Left + 5, hud.Top + 5)); hud.DragTo(new Point(5000, 5000)); hud.EndDrag();
     // A fraction of 1,1 puts the right and bottom edges exactly on 1280 and 720.
     Assert(config.VehicleHudX == 1 && config.VehicleHudY == 1 && hud.Right == 1280 && hud.Bottom == 720, "Ziehen in die ferne Ecke gibt keine Lage 0..1");
     // Mit der Maus gezogen bleibt der Griffpunkt unter dem Zeiger, obwohl das Panel unter ihm mitwandert.
     Point grabbed = hud.Location;
     // Mouse events carry panel-relative coordinates. Moving from x 5 to x −15 shifts the panel 20
     // px left, so the next event at x 5 is the same screen point and must not move it again.
     LayerSelfTests.Invoke(hud, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
     LayerSelfTests.Invoke(hud, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, -15, 5, 0));
     LayerSelfTests.Invoke(hud, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 5, 5, 0));
     Assert(hud.Location == new Point(grabbed.X - 20, grabbed.Y), "HUD folgt beim Ziehen nicht dem Mauszeiger: " + hud.Location);
     LayerSelfTests.Invoke(hud, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
     items[4].PerformClick();
     // Reset restores scale 1, opacity 0.65 and −1 for both position values, and the panel returns
     // to its home corner.
     Assert(config.VehicleHudScale == 1 && config.VehicleHudOpacity == .65 && config.VehicleHudX == -1 && config.VehicleHudY == -1 && hud.Location == home, "'Standardwerte' setzt HUD nicht zurück");
     UiText.Language = "en"; hud.Configure(config);
     // The items are read again after Configure to check the English texts.
     items = hud.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
     Assert(items[0].Text == "Size  100 %" && items[2].Text == "Background  65 %" && items[4].Text == "Reset", "HUD-Einstellungsmenü (EN) nicht übersetzt");

     foreach (string name in new[] { "_helpers", "_contracts" }) {
      var monitor = (HelperMonitorPanel)LayerSelfTests.Field(canvas, name);
      // Contracts start at the top-left and helpers at the bottom-left, each 12 px from the edges
      // (720 − 12 = 708).
      monitor.UpdateData(null, true, false);
      Assert(monitor.Left == 12 && (name == "_contracts" ? monitor.Top == 12 : monitor.Bottom == 708), name + ": Standardlage falsch: " + monitor.Bounds);
      if (name == "_helpers") config.HelperScale = 3; else config.ContractScale = 3;
      // With an oversized scale of 3, each panel must be clamped first to the small viewport and
      // then to the full-size one.
      foreach (Size viewport in new[] { new Size(200, 150), new Size(1280, 720) }) {
       monitor.LayoutInViewport(viewport);
       Assert(monitor.Width <= viewport.Width - 16 && monitor.Height <= viewport.Height - 15 && monitor.Left >= 0 && monitor.Top >= 0 && monitor.Right <= viewport.Width && monitor.Bottom <= viewport.Height, name + ": Begrenzung im Viewport " + viewport + " fehlt: " + monitor.Bounds);
      }
     }
    }
   } finally {
    UiText.Language = language;
    if (original == null) { if (File.Exists(AppConfig.ConfigPath)) File.Delete(AppConfig.ConfigPath); }
    else File.WriteAllBytes(AppConfig.ConfigPath, original);
   }
  }
 }
}
