/*
 * Defines the plain data types for map layers and map features, and turns a raster of class values
 * into a bitmap. LayerDefinition describes one layer, its classes and its native channel settings,
 * and derives its source flags from the DataSource string. LayerCatalog collects the definitions
 * for a map and session. The field, point and bale snapshots hold the lists that
 * BrowserProtocol.SerializeFeatures writes, and RasterLayer and LayerDelta hold per-pixel class
 * values with sequence and revision counters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace BelreTo
{
    /// <summary>
    /// Because it derives from IOException, any handler that catches IOException also catches it.
    /// </summary>
    internal sealed class ObsoleteLayerException : IOException
    {
        internal ObsoleteLayerException() : base("Veralteter oder fremder nativer Layer") { }
    }

    /// <summary>
    /// FilterValue groups classes for filtering, and several classes may share one.
    /// SerializeClasses writes one entry per group, using Show to choose which class represents it,
    /// and CreateBitmap filters by it. Normal and Blind are the two colors chosen by the blind
    /// flag.
    /// </summary>
    internal sealed class LayerClass
    {
        public int Value;
        public int FilterValue;
        public string Title;
        public Color Normal;
        public Color Blind;
        public bool Show;
    }

    internal sealed class LayerDefinition
    {
        public string Id;
        public string Title;
        public string Group;
        public string DataSource;
        public int NativeWidth, NativeHeight;
        public string ValueKind, AuxKind;
        public int ValueSourceWidth, ValueSourceHeight, AuxSourceWidth, AuxSourceHeight;
        public int ValueTotalChannels, ValueFirstChannel, ValueNumChannels;
        public int AuxTotalChannels, AuxFirstChannel, AuxNumChannels;
        public int CoverTotalChannels, CoverFirstChannel, CoverNumChannels, CoverMaxValue;
        public int? CoverSampledValue, CoverSampledClass;
        public int ValueGateFirstChannel, ValueGateNumChannels, ValueGateValue;
        public Dictionary<int, LayerClass> Classes = new Dictionary<int, LayerClass>();
        public Dictionary<int, int> NativeRawClasses = new Dictionary<int, int>();
        public Dictionary<int, Dictionary<int, int>> NativeGrowthClasses = new Dictionary<int, Dictionary<int, int>>();
        public Dictionary<int, int> NativeGrowthFirstChannels = new Dictionary<int, int>();
        public Dictionary<int, int> NativeGrowthNumChannels = new Dictionary<int, int>();
        public Dictionary<int, int> NativeGroundClasses = new Dictionary<int, int>();
        public Dictionary<long, int> NativeCoverClasses = new Dictionary<long, int>();
        public HashSet<int> NativeCoverLevels = new HashSet<int>();
        /// <summary>
        /// These flags are plain string comparisons on DataSource, so an unrecognised source
        /// belongs to neither native group. A single source can set several flags at once:
        /// nativePfSoil counts as PF, cover and soil.
        /// </summary>
        public bool UsesNativePf { get { return DataSource == "nativePfValue" || DataSource == "nativePfValueCover" || DataSource == "nativePfSoil"; } }
        public bool UsesNativeVanilla { get { return DataSource == "nativeVanillaValue" || DataSource == "nativeVanillaValueMask" || DataSource == "nativeVanillaState" || DataSource == "nativeVanillaFruit" || DataSource == "nativeVanillaGrowth"; } }
        public bool UsesNative { get { return UsesNativePf || UsesNativeVanilla; } }
        public bool HasNativeCover { get { return DataSource == "nativePfValueCover" || DataSource == "nativePfSoil"; } }
        public bool HasNativeAux { get { return DataSource == "nativeVanillaValueMask" || DataSource == "nativeVanillaGrowth"; } }
        public bool IsNativeSoil { get { return DataSource == "nativePfSoil"; } }
        public bool IsNativeFruit { get { return DataSource == "nativeVanillaFruit" || DataSource == "nativeVanillaGrowth"; } }
        public override string ToString() { return Title; }
    }

    internal sealed class LayerCatalog
    {
        public string MapId;
        public string SessionId;
        public string Status;
        public long RequestSequence;
        public int Revision;
        public bool PrecisionFarmingAvailable;
        public List<LayerDefinition> Layers = new List<LayerDefinition>();
    }
    
    internal sealed class FieldShape {
        public int Id, FarmlandId, OwnerFarmId; public string Number;
        public string FruitType, GrowthState;
        public string MissionType, MissionStatus;
        public float AreaHa, MissionCompletion, MissionReward;
        public bool HasMission, HasMissionCompletion, HasMissionReward;
        public int MissionFarmId;
        public PointF Center, Label; public PointF[] Points; public Color Color;
    }

    internal sealed class FieldSnapshot {
        public string MapId, SessionId;
        public int Revision;
        public List<FieldShape> Fields = new List<FieldShape>();
    }

    internal sealed class PoiData {
        public string Id, Category, Name, HotspotType, IconSlice;
        public int OwnerFarmId, VanillaCategory, FarmlandId;
        public PointF Position;
        /// <summary>
        /// Color defaults to white, so a point with no explicit color serializes as #ffffff.
        /// </summary>
        public Color Color = Color.White;
    }
    internal sealed class BaleData {
        public string Id, IconSlice, FillType;
        public int OwnerFarmId;
        public PointF Position;
        public bool IsRound;
        public float FillLevel, Capacity, Width, Height, Length, Diameter;
    }
    internal sealed class BaleSnapshot {
        public string MapId, SessionId;
        public int Revision;
        public List<BaleData> Bales = new List<BaleData>();
    }
    internal sealed class PoiSnapshot {
        public string MapId, SessionId;
        public int Revision;
        public List<PoiData> Points = new List<PoiData>();
    }

    internal sealed class RasterLayer : IDisposable {
        public long Sequence, RequestSequence;
        public string MapId, SessionId, LayerId;
        public int Revision, Width, Height;
        public RectangleF Bounds; public int[] Values; public Bitmap Bitmap;
        public LayerDefinition Definition;
        public double NativeExportMilliseconds, NativeDecodeMilliseconds;

        /// <summary>
        /// Bitmap is replaced only after the new one is built, so if CreateBitmap throws, the
        /// previous bitmap stays. The old bitmap is disposed, so any reference to it held elsewhere
        /// becomes unusable.
        /// </summary>
        public void Colorize(bool blind) { Colorize(blind, null); }
        public void Colorize(bool blind, ISet<int> enabledFilters) {
            var bitmap = CreateBitmap(blind, enabledFilters);
            if (Bitmap != null) Bitmap.Dispose();
            Bitmap = bitmap;
        }

        /// <summary>
        /// Value 0 is transparent, and any other value must exist in Definition.Classes or
        /// InvalidDataException is thrown. When enabledFilters is given, classes whose FilterValue
        /// it lacks are transparent too; null enables every class. Values is read row by row, Width
        /// entries per row, so it must hold at least Width times Height entries.
        /// </summary>
        public Bitmap CreateBitmap(bool blind, ISet<int> enabledFilters) {
            var pixels = new int[Values.Length];
            for (int i = 0; i < Values.Length; i++) {
                LayerClass c = null; if (Values[i] != 0 && !Definition.Classes.TryGetValue(Values[i], out c)) throw new InvalidDataException("Unbekannte Rasterklasse");
                pixels[i] = Values[i] == 0 || (enabledFilters != null && !enabledFilters.Contains(c.FilterValue)) ? 0 : (blind ? c.Blind : c.Normal).ToArgb();
            }
            var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Rows are copied one at a time because the bitmap Stride can be wider than Width
            // times four bytes.
            try { for (int y = 0; y < Height; y++) System.Runtime.InteropServices.Marshal.Copy(pixels, y * Width, IntPtr.Add(data.Scan0, y * data.Stride), Width); }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
        /// <summary>
        /// Bitmap is set to null after disposal, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose() { if (Bitmap != null) Bitmap.Dispose(); Bitmap = null; }
    }

    internal sealed class LayerDelta {
        public long Sequence, BaseSequence, RequestSequence;
        public string MapId, SessionId, LayerId;
        public int Revision, Width, Height, X, Y, RectWidth, RectHeight;
        public int[] Values;
    }
}
