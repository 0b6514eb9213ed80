/*
 * Plain data holders for one parsed telemetry state (map, markers, farms, environment, helper and
 * contract data, HUD and GPS lines) and for the per-frame RenderState built from it. Only
 * PlayerCount, GetFarm, MapData.Key and MarkerData.Clone compute anything; the list fields are
 * readonly and created empty, so they are never null.
 */
using System.Collections.Generic;
using System.Drawing;

namespace BelreTo
{
    /// <summary>Ein gelesener Telemetriestand; nach dem Parsen nur noch gelesen (UI, LAN, Hub).</summary>
    internal sealed class TelemetrySnapshot
    {
        public string SchemaVersion;
        public string SessionId;
        /// <summary>
        /// Defaults to desktop; the HUD parsing discards the local vehicle HUD when the mode is
        /// dedicated.
        /// </summary>
        public string SourceMode = "desktop";
        public int PublicationVersion;
        public bool IsMultiplayer;
        public long Sequence;
        public long Timestamp;
        public string PrecisionFarmingStatus;
        public string MinimapPlusActiveLayer;
        public bool MinimapPlusAvailable;
        public bool HelperMonitorSupported;
        public bool ContractMonitorSupported;
        public bool ContractMonitorAvailable;
        public MapData Map;
        public MarkerData LocalPlayer;
        public string LocalPlayerGameName;
        public readonly List<MarkerData> OtherPlayers = new List<MarkerData>();
        public readonly List<MarkerData> Vehicles = new List<MarkerData>();
        public readonly List<FarmData> Farms = new List<FarmData>();
        public EnvironmentData Environment;
        public HelperMonitorData Helpers;
        public LocalVehicleHudData LocalVehicleHud;
        public readonly List<LocalGpsLine> LocalGps = new List<LocalGpsLine>();
        public readonly List<ContractData> Contracts = new List<ContractData>();

        /// <summary>
        /// Counts the local player as one when present, plus every entry in OtherPlayers, including
        /// null entries.
        /// </summary>
        public int PlayerCount { get { return (LocalPlayer != null ? 1 : 0) + OtherPlayers.Count; } }

        public FarmData GetFarm(int id)
        {
            // A linear scan that returns the first farm with a matching id, skipping null entries,
            // or null when none matches.
            foreach (FarmData farm in Farms) if (farm != null && farm.Id == id) return farm;
            return null;
        }
    }

    internal sealed class MapData
    {
        public string Id;
        public string Name;
        public string ImageFilename;
        public double WorldSizeX;
        public double WorldSizeZ;

        /// <summary>Kennung für Kartenwechsel und Bildladen; aus den aktuellen Werten berechnet.</summary>
        public string Key { get { return (Id ?? "") + "|" + (ImageFilename ?? ""); } }
    }

    internal sealed class MarkerData
    {
        public MarkerKind Kind;
        public string Id;
        public string Name;
        public string SourceType;
        public double WorldX;
        public double WorldZ;
        public double Rotation;
        public double MapRotation;
        public double MapU;
        public double MapV;
        public double Speed;
        public int FarmId;
        public string IconSlice;
        public string CurrentVehicleId;
        public bool IsAiActive;
        public bool IsEnterable;

        /// <summary>
        /// A shallow copy; this is enough because every field is a value type or a string.
        /// </summary>
        internal MarkerData Clone() { return (MarkerData)MemberwiseClone(); }
    }

    internal sealed class FarmData
    {
        public int Id;
        public string Name;
        public Color Color;
    }

    internal sealed class EnvironmentData
    {
        public string WeatherType;
        public double Temperature;
        public string Date;
        public int Year;
        public string Time;
        public double Balance;
        public string CurrencySymbol;
    }

    /// <summary>Darstellungsstand eines Frames: Rohsnapshot plus interpolierte Marker.</summary>
    internal sealed class RenderState
    {
        public TelemetrySnapshot Snapshot;
        public MarkerData LocalPlayer;
        /// <summary>
        /// These lists hold blended copies, not the snapshot's own markers, and can differ from
        /// Snapshot's lists while a blend runs.
        /// </summary>
        public List<MarkerData> OtherPlayers = new List<MarkerData>();
        public List<MarkerData> Vehicles = new List<MarkerData>();
        public bool IsStale;
        public string StatusMessage;
    }
}
