/*
 * Keeps the user's settings as public fields that XmlSerializer stores in config.xml under the
 * data directory. Load builds an instance from that file, or from constructor defaults when the
 * file is missing or unreadable, and Normalize then pulls stray values back into range. Save
 * normalizes again and takes over hub fields that another writer changed on disk since this
 * instance last read or wrote them. It then writes through a temporary file that replaces the
 * original. The hub stamp taken after each load and save is what lets Save tell its own hub edits
 * from someone else's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace BelreTo
{
    /// <summary>
    /// XmlSerializer maps each public field to an element of the same name, so renaming a field
    /// loses its stored value on the next load and leaves the constructor default in place.
    /// </summary>
    public sealed class AppConfig
    {
        public string TelemetryPath;
        public string PreferredMonitor;
        public bool Fullscreen;
        public int WindowX;
        public int WindowY;
        public int WindowWidth;
        public int WindowHeight;
        public double Zoom;
        public double PanX;
        public double PanY;
        public bool AlwaysOnTop;
        public string Language;
        public bool HideWelcome;
        public bool ShowLocalPlayer;
        public bool ShowOtherPlayers;
        public bool ShowVehicles;
        public string HiddenVehicleFarmIds;
        public string HiddenPlayerFarmIds;
        public string HiddenPoiFarmIds;
        public string HiddenPropertyFarmIds;
        public bool ShowFieldBorders;
        public bool ShowFieldNumbers;
        public bool ShowFieldColors;
        public bool ShowFarmlandNumbers;
        public bool OnlyOwnNumbers;
        public bool ShowBales;
        public string HiddenBaleFarmIds = "";
        public bool ShowGpsLines;
        public bool ShowVehicleHud;
        public bool ShowHelpers;
        public bool ShowContracts;
        public double ContractScale = 1.0d;
        public double ContractOpacity = 0.65d;
        public double ContractX = -1;
        public double ContractY = -1;
        public int ContractFarmId = -1;
        public int HelperFarmId = -1;
        public double HelperScale = 1.0d;
        public double HelperOpacity = 0.65d;
        public double HelperX = -1;
        public double HelperY = -1;
        public int BaleMode;
        public bool ShowHusbandries;
        public bool ShowSelling;
        public bool ShowProductions;
        public bool ShowPurchase;
        public bool ShowOtherPois;
        public string VehicleHudUnit = "L";
        public double VehicleHudScale = 1.0d;
        public double VehicleHudOpacity = 0.65d;
        public double VehicleHudX = -1;
        public double VehicleHudY = -1;
        public string PoiOwnershipMode;
        public string SelectedLayer;
        public int LayerResolution;
        public int LayerOpacity;
        public bool ColorBlind;
        public bool FollowMinimapPlusLayer;
        public bool MarkerGroupExpanded;
        public bool FieldsGroupExpanded;
        public bool BalesGroupExpanded;
        public bool PoisGroupExpanded;
        public bool LayersGroupExpanded;
        /// <summary>
        /// Serialized as nested LayerClassSetting elements; Normalize replaces a null list with an
        /// empty one.
        /// </summary>
        public List<LayerClassSetting> LayerClasses;
        public bool LanViewerEnabled;
        public int LanViewerPort;
        public string LanViewerToken;
        public string HostMode;
        public string LanBindAddress;
        public bool HubEnabled;
        public string HubBaseUrl;
        public string HubServerId;
        public string HubSourceId;
        public string HubServerName;
        public string HubSourceKind;
        /// <summary>
        /// Holds the result of ProtectCurrentUserStrict; go through SetHubSourceCredential and
        /// GetHubSourceCredential rather than using it directly.
        /// </summary>
        public string HubSourceCredentialProtected;
        public string HubExternalPlayerName;
        /// <summary>
        /// XmlSerializer runs this constructor before applying the file's elements, so an element
        /// absent from the file keeps the value set here; a fresh LanViewerToken is drawn each time
        /// and a stored token then overwrites it.
        /// </summary>
        public AppConfig()
        {
            TelemetryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "FarmingSimulator2025", "modSettings", "BelreTo");
            PreferredMonitor = "";
            Fullscreen = false; WindowX = 120; WindowY = 120; WindowWidth = 1280; WindowHeight = 800;
            Zoom = 1.0d;
            PanX = 0.0d;
            PanY = 0.0d;
            AlwaysOnTop = false;
            Language = "de";
            ShowLocalPlayer = true; ShowOtherPlayers = true; ShowVehicles = true;
            HiddenVehicleFarmIds = ""; HiddenPlayerFarmIds = ""; HiddenPoiFarmIds = ""; HiddenPropertyFarmIds = "";
            PoiOwnershipMode = "OWN_RELEVANT"; SelectedLayer = "NONE"; LayerResolution = 1024; LayerOpacity = 60; MarkerGroupExpanded = FieldsGroupExpanded = BalesGroupExpanded = PoisGroupExpanded = LayersGroupExpanded = true;
            LayerClasses = new List<LayerClassSetting>();
            LanViewerEnabled = false;
            LanViewerPort = 8755;
            LanViewerToken = CreateToken();
            HostMode = "Desktop";
            LanBindAddress = "auto";
            HubEnabled = false;
            HubBaseUrl = HubSourceClient.ReleaseHubBaseUrl;
            HubServerId = HubSourceId = HubServerName = HubSourceKind = HubSourceCredentialProtected = "";
            HubExternalPlayerName = "";
            // Stamping the defaults lets an instance made without a file, or after a failed load,
            // count its hub fields as unedited until something changes them.
            _loadedHubBinding = HubBindingStamp();
        }

        public static string ConfigPath { get { return Path.Combine(AppLog.DataDirectory, "config.xml"); } }
        public static AppConfig Load()
        {
            try
            {
                // With no file the defaults are returned and _loadFailed stays false, so the first
                // Save simply creates the file.
                if (!File.Exists(ConfigPath)) return new AppConfig();
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                using (FileStream stream = File.OpenRead(ConfigPath))
                {
                    AppConfig loaded = serializer.Deserialize(stream) as AppConfig;
                    if (loaded == null) return new AppConfig();
                    // Normalizing before taking the stamp matters because Save stamps after its
                    // own Normalize; a file value such as an empty HubSourceKind, rewritten to
                    // "app", would otherwise look like a local hub edit.
                    loaded.Normalize();
                    loaded._loadedHubBinding = loaded.HubBindingStamp();
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Konfiguration konnte nicht gelesen werden: " + ex.Message);
                // Eine gesperrte Datei bleibt unverändert; eine unlesbare wird vor dem nächsten Speichern beiseitegelegt.
                if (ex is IOException || ex is UnauthorizedAccessException) return new AppConfig { _loadFailed = true };
                // The copy overwrites any earlier .unreadable file; if copying fails the defaults
                // are still returned, and the next Save overwrites the original.
                try { File.Copy(ConfigPath, ConfigPath + ".unreadable", true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                return new AppConfig();
            }
        }

        public void Save()
        {
            // The static lock serializes saves from all instances within this process; writers in
            // other processes are handled only by the re-read and hub merge below.
            lock (SaveSync)
            {
                try
                {
                    Normalize();
                    XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                    // Thrown only to reach the catch below, so the save is skipped and logged
                    // instead of reaching the caller.
                    if (_loadFailed && File.Exists(ConfigPath)) throw new IOException("die gespeicherte Konfiguration war beim Start gesperrt");
                    // The file is re-read only when this instance has not edited its hub fields
                    // since the last load or save; if it has, its own values win and are written
                    // out.
                    if (File.Exists(ConfigPath) && string.Equals(_loadedHubBinding, HubBindingStamp(), StringComparison.Ordinal))
                    {
                        AppConfig latest;
                        using (FileStream stream = File.OpenRead(ConfigPath))
                        {
                            latest = (AppConfig)serializer.Deserialize(stream);
                        }
                        // Example: this instance loaded with HubEnabled false and no server id,
                        // and another writer has since saved HubEnabled true with a server id; the
                        // stamps differ, so those hub values are copied in before writing instead
                        // of being reverted.
                        if (!string.Equals(_loadedHubBinding, latest.HubBindingStamp(), StringComparison.Ordinal)) CopyHubBinding(latest);
                    }
                    // A GUID-named file beside config.xml keeps concurrent writers apart, and the
                    // original is touched only once the new content is fully written.
                    string temporaryPath = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (FileStream stream = File.Create(temporaryPath))
                        {
                            serializer.Serialize(stream, this);
                        }
                        // File.Replace needs an existing destination, hence Move on the first
                        // save.
                        if (File.Exists(ConfigPath)) File.Replace(temporaryPath, ConfigPath, null);
                        else File.Move(temporaryPath, ConfigPath);
                        // Re-stamping makes the next Save compare against what this call just
                        // wrote.
                        _loadedHubBinding = HubBindingStamp();
                        _loadFailed = false;
                    }
                    finally
                    {
                        // The temporary file is left over only when writing, Replace or Move
                        // threw; deleting it keeps failed saves from piling up files.
                        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                    }
                }
                catch (Exception ex) { AppLog.Write("Konfiguration konnte nicht gespeichert werden: " + ex.Message); }
            }
        }

        /// <summary>
        /// Joins the hub fields with newlines into one string for ordinal comparison;
        /// HubExternalPlayerName is not included, so it takes no part in the merge in Save.
        /// </summary>
        private string HubBindingStamp()
        {
            return string.Join("\n", new[] { HubEnabled.ToString(), HubBaseUrl, HubServerId, HubSourceId, HubServerName, HubSourceKind, HubSourceCredentialProtected });
        }
        /// <summary>
        /// Copies exactly the fields the stamp covers, leaving every other setting as this instance
        /// holds it.
        /// </summary>
        private void CopyHubBinding(AppConfig latest)
        {
            HubEnabled = latest.HubEnabled; HubBaseUrl = latest.HubBaseUrl; HubServerId = latest.HubServerId; HubSourceId = latest.HubSourceId;
            HubServerName = latest.HubServerName; HubSourceKind = latest.HubSourceKind; HubSourceCredentialProtected = latest.HubSourceCredentialProtected;
        }
        /// <summary>
        /// Repairs values from hand-edited or older files in place; for example Zoom 20 becomes 16
        /// and 0.5 becomes 1, WindowWidth 500 becomes 640, LayerOpacity 150 becomes 100.
        /// </summary>
        private void Normalize()
        {
            if (string.IsNullOrWhiteSpace(TelemetryPath)) TelemetryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "FarmingSimulator2025", "modSettings", "BelreTo");
            WindowWidth = Math.Max(640, WindowWidth); WindowHeight = Math.Max(480, WindowHeight);
            Zoom = Math.Max(1.0d, Math.Min(16.0d, Zoom));
            if (double.IsNaN(PanX) || double.IsInfinity(PanX)) PanX = 0.0d;
            if (double.IsNaN(PanY) || double.IsInfinity(PanY)) PanY = 0.0d;
            // Any language other than "en", including null, becomes "de".
            Language = Language == "en" ? "en" : "de";
            if (VehicleHudUnit != "L" && VehicleHudUnit != "m³" && VehicleHudUnit != "kg" && VehicleHudUnit != "t") VehicleHudUnit = "L";
            if (PoiOwnershipMode != "OWN" && PoiOwnershipMode != "OWN_RELEVANT" && PoiOwnershipMode != "ALL") PoiOwnershipMode = "OWN_RELEVANT";
            if (string.IsNullOrWhiteSpace(SelectedLayer)) SelectedLayer = "NONE";
            // A value such as 768 or 0 falls back to 1024.
            if (LayerResolution != 512 && LayerResolution != 1024 && LayerResolution != 2048) LayerResolution = 1024;
            LayerOpacity = Math.Max(0, Math.Min(100, LayerOpacity));
            BaleMode = BaleMode == 1 ? 1 : 0;
            if (HiddenVehicleFarmIds == null) HiddenVehicleFarmIds = "";
            if (HiddenPlayerFarmIds == null) HiddenPlayerFarmIds = "";
            if (HiddenPropertyFarmIds == null) HiddenPropertyFarmIds = "";
            if (HiddenPoiFarmIds == null) HiddenPoiFarmIds = "";
            if (LayerClasses == null) LayerClasses = new List<LayerClassSetting>();
            // A port such as 80 or 70000 falls back to 8755.
            if (LanViewerPort < 1024 || LanViewerPort > 65535) LanViewerPort = 8755;
            // A token under 24 characters is replaced by a new 32-character one.
            if (string.IsNullOrWhiteSpace(LanViewerToken) || LanViewerToken.Length < 24) LanViewerToken = CreateToken();
            if (HostMode != "Desktop" && HostMode != "DediHost") HostMode = "Desktop";
            if (string.IsNullOrWhiteSpace(LanBindAddress)) LanBindAddress = "auto";
            // The stored base URL is always discarded in favour of
            // HubSourceClient.ReleaseHubBaseUrl, so editing HubBaseUrl in the file has no effect.
            HubBaseUrl = HubSourceClient.ReleaseHubBaseUrl;
            if (HubServerId == null) HubServerId = ""; if (HubSourceId == null) HubSourceId = ""; if (HubServerName == null) HubServerName = "";
            // An empty kind, as left by ClearHubSource, is saved as "app".
            if (HubSourceKind != "dedi" && HubSourceKind != "app") HubSourceKind = "app";
            if (HubSourceCredentialProtected == null) HubSourceCredentialProtected = ""; if (HubExternalPlayerName == null) HubExternalPlayerName = "";
        }
        /// <summary>
        /// True only when server id, source id and protected credential are all non-blank;
        /// HubEnabled is not checked.
        /// </summary>
        public bool HasHubCredential { get { return !string.IsNullOrWhiteSpace(HubServerId) && !string.IsNullOrWhiteSpace(HubSourceId) && !string.IsNullOrWhiteSpace(HubSourceCredentialProtected); } }
        public string GetHubSourceCredential() { return PublicAccessSecurity.UnprotectCurrentUserStrict(HubSourceCredentialProtected); }
        public void SetHubSourceCredential(string credential) { HubSourceCredentialProtected = PublicAccessSecurity.ProtectCurrentUserStrict(credential); }
        /// <summary>
        /// HubBaseUrl and HubExternalPlayerName are kept; because the stamp now differs, the next
        /// Save writes this cleared state over the file's hub fields.
        /// </summary>
        public void ClearHubSource() { HubEnabled = false; HubServerId = HubSourceId = HubServerName = HubSourceKind = HubSourceCredentialProtected = ""; }
        /// <summary>
        /// 16 random bytes give 32 lowercase hex characters; BitConverter separates bytes with
        /// dashes, which are stripped.
        /// </summary>
        private static string CreateToken()
        {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        private static readonly object SaveSync = new object();
        /// <summary>
        /// Hub stamp as of the last successful load or save.
        /// </summary>
        private string _loadedHubBinding;
        /// <summary>
        /// Set only when Load hit a locked or inaccessible file; cleared by the first successful
        /// Save.
        /// </summary>
        private bool _loadFailed;
    }
}
