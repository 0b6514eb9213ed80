/*
 * Reads contract entries from a telemetry XML element into a snapshot and writes them back out as
 * JSON. Parse sets the support flag, accepts the list only when it is marked complete, and keeps
 * entries that pass the id, status, farm and ownership checks. It clamps completion to 0–1 and
 * fills in the farm name from the snapshot. Own is applied again during serialization, so only
 * contracts of the local farm, or all of them in dedicated mode, are emitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace BelreTo
{
    /// <summary>
    /// JavaScriptSerializer writes these public fields as JSON keys under these exact names; a
    /// missing nullable number is written as null.
    /// </summary>
    internal sealed class ContractData
    {
        public string id;
        public string title;
        public string field;
        public string status;
        public string details;
        public string farm;
        public int farmId;
        public double? completion;
        public double? reward;
        public double? minutesLeft;
    }

    internal static class ContractMonitor
    {
        /// <summary>
        /// A dedicated-mode snapshot owns every contract. Otherwise the local player must exist
        /// with a positive farm id that equals the contract's.
        /// </summary>
        internal static bool Own(TelemetrySnapshot s, ContractData c)
        {
            return s.SourceMode == "dedicated" || (s.LocalPlayer != null && s.LocalPlayer.FarmId > 0 && c.farmId == s.LocalPlayer.FarmId);
        }

        internal static string Status(string value)
        {
            switch (value)
            {
                case "RUNNING": return UiText.Language == "en" ? "Running" : "Läuft";
                case "PREPARING": return UiText.Language == "en" ? "Preparing" : "Wird vorbereitet";
                case "FINISHED": return UiText.Language == "en" ? "Completed" : "Abgeschlossen";
                case "DISMISSED": return UiText.Language == "en" ? "Cancelled" : "Abgebrochen";
                case "CREATED": return UiText.Language == "en" ? "Available" : "Verfügbar";
                default: return value ?? "";
            }
        }

        internal static string Time(double minutes)
        {
            // Clamps the value to 0..10,000,000 and rounds up, then formats it as hours:minutes.
            // For example, 125.2 becomes 126 and then "02:06"; hours above 99 print with more
            // digits.
            long rounded = (long)Math.Ceiling(Math.Max(0, Math.Min(10000000, minutes)));
            return (rounded / 60).ToString("00") + ":" + (rounded % 60).ToString("00") + " " + (UiText.Language == "en" ? "h left" : "Std. übrig");
        }

        internal static string GroundLabel(string state)
        {
            return UiText.Get(IsGround(state) ? "groundState" : "growth");
        }

        private static bool IsGround(string state)
        {
            string value = (state ?? "").ToLowerInvariant();
            // Substring match on the lowercased state, so any state containing one of these
            // fragments counts as ground work.
            return new[] { "grubber", "cultivat", "gepflügt", "plow", "plough", "stoppel", "stubble", "saatbett", "seedbed", "gemulcht", "mulched", "gewalzt", "rolled" }.Any(value.Contains);
        }

        internal static void Parse(TelemetrySnapshot s, XElement root)
        {
            s.ContractMonitorSupported = (string)root.Attribute("contractMonitorSupported") == "true";
            XElement list = root.Element("contracts");
            // A missing or incomplete list leaves ContractMonitorAvailable unset and adds nothing.
            if (list == null || (string)list.Attribute("complete") != "true") return;
            s.ContractMonitorAvailable = true;
            HashSet<string> ids = new HashSet<string>();
            // Take(64) counts raw entries, including those skipped below.
            foreach (XElement node in list.Elements("contract").Take(64))
            {
                int farmId;
                if (!int.TryParse((string)node.Attribute("farmId"), out farmId) || farmId <= 0) continue;
                ContractData c = new ContractData { id = (string)node.Attribute("id"), title = (string)node.Attribute("title"), field = (string)node.Attribute("field"), status = (string)node.Attribute("status"), details = (string)node.Attribute("details"), farmId = farmId, completion = Number(node, "completion"), reward = Number(node, "reward"), minutesLeft = Number(node, "minutesLeft") };
                // For duplicate ids the first entry wins. ids.Add runs before the status and
                // ownership checks, so a skipped entry still reserves its id.
                if (string.IsNullOrEmpty(c.id) || !ids.Add(c.id) || new[] { "RUNNING", "PREPARING", "FINISHED" }.Contains(c.status) == false || !Own(s, c)) continue;
                FarmData farm = s.GetFarm(c.farmId); c.farm = farm == null ? null : farm.Name;
                if (c.completion.HasValue) c.completion = Math.Max(0, Math.Min(1, c.completion.Value));
                s.Contracts.Add(c);
            }
        }

        private static double? Number(XElement e, string key)
        {
            double value;
            // A missing, unparsable, NaN, infinite or negative value becomes null; parsing uses
            // the invariant culture.
            return double.TryParse((string)e.Attribute(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 ? (double?)value : null;
        }

        internal static void AppendJson(StringBuilder json, TelemetrySnapshot s)
        {
            // Starts with a comma, so it must be called inside an already open JSON object after
            // another member.
            json.Append(",\"contractMonitor\":").Append(new JavaScriptSerializer().Serialize(new { supported = s.ContractMonitorSupported, available = s.ContractMonitorAvailable, contracts = s.Contracts.Where(c => Own(s, c)).ToArray() }));
        }
    }
}
