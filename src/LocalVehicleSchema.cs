/*
 * Draws a vehicle schema, given as a list of attribute maps with kind, position, size, rotation
 * and selection, as simple vector icons fitted into a band. Parse turns the maps into items and
 * skips entries whose x or y is NaN or whose width or height is not positive and finite. Draw
 * computes the rotated bounding box of all items, chooses one scale that fits it inside the band
 * minus padding, centres it, and draws each item under its own translated and rotated transform.
 * LocalVehicleSchema is a double-buffered control that paints a copy of the last list passed to
 * SetData across its whole client area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelreTo
{
    // Natives Fahrzeugschema (<schema kind x y width height rotation selected/>) als Vektorsymbole.
    // x/y: linke untere Ecke in Spielkoordinaten (y nach oben), Drehung im Bogenmaß um die Mitte.
    internal static class VehicleSchemaIcons
    {
        /// <summary>
        /// Margin in pixels kept free on each side of the band.
        /// </summary>
        private const float Padding = 4f;
        private static readonly Color Body = Color.FromArgb(180, 183, 181);
        private static readonly Color Wheel = Color.FromArgb(64, 66, 68);
        /// <summary>
        /// Matched as substrings of the upper-cased kind, so for example "FORAGE_HARVESTER" counts
        /// as motorized.
        /// </summary>
        private static readonly string[] MotorizedKinds = { "TRACTOR", "HARVESTER", "TRUCK", "CAR", "LOADER", "VEHICLE" };

        private sealed class Item
        {
            public string Kind;
            public float X, Y, Width, Height, Rotation;
            public bool Selected;
        }

        public static void Draw(Graphics g, List<Dictionary<string, string>> schema, int y)
        {
            // Draws into a 325 by 32 pixel band starting at x 0 and the given y.
            Draw(g, schema, new RectangleF(0, y, 325, 32));
        }

        internal static void Draw(Graphics g, List<Dictionary<string, string>> schema, RectangleF band)
        {
            List<Item> items = Parse(schema);
            if (items.Count == 0) return;
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (Item item in items)
            {
                // Half-extents of an item rotated about its centre: |cos| and |sin| project half
                // width and half height onto each axis, so a 4 by 2 item at 90 degrees gives ex 1
                // and ey 2. y is negated because game y points up and screen y points down.
                double cos = Math.Abs(Math.Cos(item.Rotation)), sin = Math.Abs(Math.Sin(item.Rotation));
                float cx = item.X + item.Width / 2, cy = -(item.Y + item.Height / 2);
                float ex = (float)(item.Width / 2 * cos + item.Height / 2 * sin), ey = (float)(item.Width / 2 * sin + item.Height / 2 * cos);
                left = Math.Min(left, cx - ex); right = Math.Max(right, cx + ex);
                top = Math.Min(top, cy - ey); bottom = Math.Max(bottom, cy + ey);
            }
            // One scale for both axes keeps proportions, and the smaller ratio makes the box fit.
            // For a 325 by 32 band and a 10 by 3 box: min(317/10, 24/3) = min(31.7, 8) = 8.
            float scale = Math.Min((band.Width - 2 * Padding) / (right - left), (band.Height - 2 * Padding) / (bottom - top));
            // Stops on a NaN, zero, negative or infinite scale, such as a band no larger than the
            // padding.
            if (!(scale > 0) || float.IsInfinity(scale)) return;
            // The origin places the centre of the bounding box at the centre of the band.
            float originX = band.X + band.Width / 2 - (left + right) / 2 * scale, originY = band.Y + band.Height / 2 - (top + bottom) / 2 * scale;
            foreach (Item item in items)
            {
                // Save and Restore keep each item's translation and rotation from leaking into the
                // next item or the caller.
                GraphicsState state = g.Save();
                try
                {
                    // Screen y subtracts the scaled game y because of the axis flip. The rotation
                    // is converted to degrees and negated for the same reason.
                    g.TranslateTransform(originX + (item.X + item.Width / 2) * scale, originY - (item.Y + item.Height / 2) * scale);
                    g.RotateTransform((float)(-item.Rotation * 180 / Math.PI));
                    float width = item.Width * scale, height = item.Height * scale;
                    DrawIcon(g, item, new RectangleF(-width / 2, -height / 2, width, height));
                }
                finally { g.Restore(state); }
            }
        }

        private static List<Item> Parse(List<Dictionary<string, string>> schema)
        {
            List<Item> items = new List<Item>();
            if (schema == null) return items;
            foreach (Dictionary<string, string> entry in schema)
            {
                if (entry == null) continue;
                Item item = new Item
                {
                    Kind = LocalVehicleHud.Value(entry, "kind").ToUpperInvariant(),
                    X = (float)LocalVehicleHud.Number(LocalVehicleHud.Value(entry, "x"), double.NaN),
                    Y = (float)LocalVehicleHud.Number(LocalVehicleHud.Value(entry, "y"), double.NaN),
                    Width = (float)LocalVehicleHud.Number(LocalVehicleHud.Value(entry, "width"), double.NaN),
                    Height = (float)LocalVehicleHud.Number(LocalVehicleHud.Value(entry, "height"), double.NaN),
                    Rotation = (float)LocalVehicleHud.Number(LocalVehicleHud.Value(entry, "rotation"), 0),
                    Selected = LocalVehicleHud.Value(entry, "selected") == "true"
                };
                // !(x > 0) also rejects NaN, so missing sizes are covered by the same test.
                if (float.IsNaN(item.X) || float.IsNaN(item.Y) || !(item.Width > 0) || !(item.Height > 0) ||
                    float.IsInfinity(item.Width) || float.IsInfinity(item.Height)) continue;
                items.Add(item);
            }
            return items;
        }

        // Aufbau mit Rädern unten; Motorfahrzeuge mit Kabine und großem Hinterrad, Geräte mit zwei gleichen Rädern.
        private static void DrawIcon(Graphics g, Item item, RectangleF r)
        {
            bool motorized = Array.Exists(MotorizedKinds, kind => item.Kind.Contains(kind));
            // Wheel size is half the icon height for motorized kinds and 0.4 for implements.
            // Motorized bodies sit higher to leave room for the cabin.
            float wheel = r.Height * (motorized ? .5f : .4f);
            RectangleF body = new RectangleF(r.X, r.Y + r.Height * (motorized ? .35f : .2f), r.Width, r.Height * (motorized ? .4f : .5f));
            using (SolidBrush wheels = new SolidBrush(Wheel))
            {
                if (motorized)
                {
                    // A large rear wheel sits at the left and a front wheel at 70 % of its size
                    // sits at the right, both resting on the bottom edge.
                    g.FillEllipse(wheels, r.X + r.Width * .1f, r.Bottom - wheel, wheel, wheel);
                    g.FillEllipse(wheels, r.Right - r.Width * .1f - wheel * .7f, r.Bottom - wheel * .7f, wheel * .7f, wheel * .7f);
                }
                else
                {
                    g.FillEllipse(wheels, r.X + r.Width * .25f - wheel / 2, r.Bottom - wheel, wheel, wheel);
                    g.FillEllipse(wheels, r.X + r.Width * .75f - wheel / 2, r.Bottom - wheel, wheel, wheel);
                }
            }
            // Selected items use the theme accent colour for the body and cabin.
            using (SolidBrush fill = new SolidBrush(item.Selected ? AppTheme.Accent : Body))
            {
                g.FillRectangle(fill, body);
                // The cabin covers the top 35 % of the height above the rear wheel.
                if (motorized) g.FillRectangle(fill, r.X + r.Width * .1f, r.Y, r.Width * .35f, r.Height * .35f);
            }
            if (!item.Selected) return;
            // Auswahlrahmen ohne Kantenglättung, damit er reinweiß bleibt.
            SmoothingMode smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (Pen border = new Pen(Color.White, 2f)) g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height);
            // Restores the caller's smoothing mode after the hard-edged border.
            g.SmoothingMode = smoothing;
        }
    }

    internal sealed class LocalVehicleSchema : Control
    {
        /// <summary>
        /// Never null: SetData replaces null with an empty list.
        /// </summary>
        private List<Dictionary<string, string>> _schema = new List<Dictionary<string, string>>();

        public LocalVehicleSchema()
        {
            // User painting with double buffering avoids flicker, and ResizeRedraw repaints
            // everything because the drawing scales with the control size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(28, 30, 32);
        }

        public void SetData(List<Dictionary<string, string>> schema)
        {
            // Copies the list, so later changes to it by the caller do not show until the next
            // SetData; the inner maps are still shared.
            _schema = schema == null ? new List<Dictionary<string, string>>() : new List<Dictionary<string, string>>(schema);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Antialiasing smooths the icon shapes; the selection border turns it off temporarily.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            VehicleSchemaIcons.Draw(e.Graphics, _schema, new RectangleF(0, 0, Width, Height));
        }
    }
}
