/*
 * Turns the latest telemetry snapshot into a per-frame render state in which markers glide from
 * where they were last drawn to their new positions. Push records the on-screen state of the
 * previous snapshot as the starting point and restarts a stopwatch, and GetState blends each
 * marker, matched by Id, by elapsed time over the gap between the two snapshot timestamps, capped
 * at one second. A session or map change, a first snapshot or an explicit reset drops the starting
 * points, so markers appear at their targets at once. MarkerDebugLog writes one throttled line per
 * call with each listed marker's map coordinates and its canvas pixel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BelreTo
{
    /// <summary>
    /// Gleitet die Marker zwischen zwei Telemetrieständen: Position linear, Drehung auf dem
    /// kürzeren Weg über ±π. Ein Karten- oder Sitzungswechsel verwirft den alten Stand.
    /// </summary>
    internal sealed class SnapshotInterpolator
    {
        /// <summary>
        /// Caps the blend length: timestamps 250 apart blend over 250 ms, and timestamps 5000 apart
        /// blend over 1000 ms.
        /// </summary>
        private const double MaximumBlendMilliseconds = 1000.0;
        private readonly Stopwatch _sincePush = new Stopwatch();
        /// <summary>
        /// Starting positions per marker Id, matched with ordinal comparison; they are filled only
        /// by Push.
        /// </summary>
        private readonly Dictionary<string, MarkerData> _fromOthers = new Dictionary<string, MarkerData>(StringComparer.Ordinal);
        private readonly Dictionary<string, MarkerData> _fromVehicles = new Dictionary<string, MarkerData>(StringComparer.Ordinal);
        private MarkerData _fromLocal;
        /// <summary>
        /// Zero or negative means no blending, so GetState returns the targets directly; a
        /// timestamp that goes backwards therefore snaps instead of easing.
        /// </summary>
        private double _blendMilliseconds;
        private TelemetrySnapshot _current;

        public TelemetrySnapshot Current { get { return _current; } }

        public void Push(TelemetrySnapshot snapshot, bool reset)
        {
            if (snapshot == null) return;
            TelemetrySnapshot previous = _current;
            reset = reset || previous == null || !string.Equals(previous.SessionId, snapshot.SessionId, StringComparison.Ordinal) ||
                !string.Equals(MapKey(previous), MapKey(snapshot), StringComparison.Ordinal);
            // The currently blended positions must be captured before Forget clears the starting
            // points; in the other order, each new snapshot would jump.
            RenderState shown = reset ? null : GetState(false);
            Forget();
            if (shown != null)
            {
                // Ausgangspunkt ist die gerade angezeigte Lage, damit ein früher Folgestand nicht springt.
                _fromLocal = shown.LocalPlayer;
                Index(shown.OtherPlayers, _fromOthers);
                Index(shown.Vehicles, _fromVehicles);
                // The timestamp difference is used directly as milliseconds.
                _blendMilliseconds = Math.Min(MaximumBlendMilliseconds, snapshot.Timestamp - previous.Timestamp);
            }
            _current = snapshot;
            _sincePush.Restart();
        }

        public RenderState GetState(bool stale, string status = null)
        {
            RenderState state = new RenderState { IsStale = stale, StatusMessage = status, Snapshot = _current };
            if (_current == null) return state;
            // A stale state always shows the final positions; otherwise t is the elapsed fraction,
            // for example 250 ms into a 500 ms blend gives t = 0.5.
            double t = stale || _blendMilliseconds <= 0 ? 1.0 : Math.Min(1.0, Math.Max(0.0, _sincePush.Elapsed.TotalMilliseconds / _blendMilliseconds));
            state.LocalPlayer = Blend(_fromLocal, _current.LocalPlayer, t);
            // Markers are taken only from the current snapshot, so departed markers vanish and new
            // ones without a stored start appear at their target.
            foreach (MarkerData marker in _current.OtherPlayers) state.OtherPlayers.Add(Blend(Find(_fromOthers, marker), marker, t));
            foreach (MarkerData marker in _current.Vehicles) state.Vehicles.Add(Blend(Find(_fromVehicles, marker), marker, t));
            return state;
        }

        public void Clear()
        {
            Forget();
            _current = null;
            _sincePush.Reset();
        }

        private void Forget()
        {
            _fromLocal = null;
            _fromOthers.Clear();
            _fromVehicles.Clear();
            _blendMilliseconds = 0;
        }

        private static string MapKey(TelemetrySnapshot snapshot) { return snapshot.Map == null ? null : snapshot.Map.Key; }

        private static void Index(List<MarkerData> markers, Dictionary<string, MarkerData> target)
        {
            // Markers that are null or lack an Id are skipped; with a duplicate Id, the later
            // marker overwrites the earlier one.
            foreach (MarkerData marker in markers) if (marker != null && marker.Id != null) target[marker.Id] = marker;
        }

        private static MarkerData Find(Dictionary<string, MarkerData> markers, MarkerData marker)
        {
            MarkerData found;
            return marker != null && marker.Id != null && markers.TryGetValue(marker.Id, out found) ? found : null;
        }

        private static MarkerData Blend(MarkerData from, MarkerData to, double t)
        {
            if (to == null) return null;
            // The result is a MemberwiseClone, so writing the blended coordinates never alters the
            // snapshot's own marker.
            MarkerData result = to.Clone();
            if (from == null || t >= 1.0) return result;
            result.MapU = from.MapU + (to.MapU - from.MapU) * t;
            result.MapV = from.MapV + (to.MapV - from.MapV) * t;
            // The angle difference is normalized first to take the shorter turn. From 3.0 to −3.0
            // the raw difference of −6.0 becomes about +0.283, so the marker turns through π
            // rather than back through 0.
            result.MapRotation = NormalizeAngle(from.MapRotation + NormalizeAngle(to.MapRotation - from.MapRotation) * t);
            return result;
        }

        /// <summary>Bringt einen Winkel nach (−π, π].</summary>
        private static double NormalizeAngle(double angle)
        {
            angle = Math.IEEERemainder(angle, 2.0 * Math.PI);
            // IEEERemainder yields values in [−π, π]; −π is shifted to +π so the range is
            // half-open.
            return angle <= -Math.PI ? angle + 2.0 * Math.PI : angle;
        }
    }

    /// <summary>
    /// Protokolliert gedrosselt, wo die Marker eines neuen Telemetriestands auf der Karte landen
    /// (Kartenkoordinate neben dem Bildschirmpixel). Wirft nie und ändert weder Snapshot noch Karte.
    /// </summary>
    internal static class MarkerDebugLog
    {
        /// <summary>
        /// Limits the listing to the first 8 other players and vehicles (players first); the local
        /// player is listed in addition.
        /// </summary>
        private const int MaximumListedMarkers = 8;
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static void Write(TelemetrySnapshot snapshot, MapCanvas canvas)
        {
            try
            {
                if (snapshot == null) return;
                StringBuilder line = new StringBuilder("Markerlage: Sequenz ").Append(snapshot.Sequence.ToString(Invariant))
                    .Append(", Spieler ").Append(snapshot.PlayerCount.ToString(Invariant))
                    .Append(", Fahrzeuge ").Append(snapshot.Vehicles.Count.ToString(Invariant));
                if (snapshot.LocalPlayer != null) Append(line, snapshot.LocalPlayer, canvas);
                foreach (MarkerData marker in snapshot.OtherPlayers.Concat(snapshot.Vehicles).Take(MaximumListedMarkers)) Append(line, marker, canvas);
                // All lines share the markerDebug key, so at most one is written per 30-second
                // interval.
                AppLog.WriteRateLimited("markerDebug", line.ToString(), Interval);
            }
            catch (Exception ex)
            {
                // Failures are throttled under their own key so they cannot suppress or flood the
                // normal line.
                AppLog.WriteRateLimited("markerDebug:error", "Markerprotokoll fehlgeschlagen: " + ex.Message, Interval);
            }
        }

        private static void Append(StringBuilder line, MarkerData marker, MapCanvas canvas)
        {
            if (marker == null) return;
            line.Append(" | ").Append(marker.Kind).Append(' ').Append(marker.Id).Append(" (").Append(marker.SourceType).Append(", ").Append(marker.IconSlice)
                .Append(") U=").Append(marker.MapU.ToString("0.00000", Invariant)).Append(" V=").Append(marker.MapV.ToString("0.00000", Invariant))
                .Append(" R=").Append(marker.MapRotation.ToString("0.000", Invariant));
            System.Drawing.PointF pixel;
            // A null canvas or a failed pixel lookup is logged as 'no map image'.
            if (canvas != null && canvas.TryGetMarkerPixel(marker, out pixel))
                line.Append(" -> Pixel ").Append(pixel.X.ToString("0.0", Invariant)).Append(',').Append(pixel.Y.ToString("0.0", Invariant));
            else line.Append(" -> kein Kartenbild");
        }
    }
}
