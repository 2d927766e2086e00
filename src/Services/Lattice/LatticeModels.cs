/*
 * Holds the settings, the result and the display tables for the lattice generator. LatticeOptions
 * is serialized through data contracts, clamped to fixed ranges before use, and copied with Clone
 * so that geometry and storage code change only a copy. LatticeScene carries the projected atoms,
 * bonds, frame corners and bounds that LatticeGeometry produces. LatticePalette turns colour
 * presets into OLE-order integers, which LatticeOptions uses unless custom hex colours are set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace EVNERIA.Services.Lattice
{
    /// <summary>
    /// The defaults describe a 4 by 4 by 3 grid; Kind starts at the enum's zero value.
    /// </summary>
    [DataContract]
    internal sealed class LatticeOptions
    {
        [DataMember]
        public LatticeKind Kind { get; set; }
        [DataMember]
        public int Columns { get; set; } = 4;
        [DataMember]
        public int Rows { get; set; } = 4;
        [DataMember]
        public int Layers { get; set; } = 3;
        /// <summary>
        /// For grid kinds Normalize overwrites this with the real atom count, so it serves as an
        /// input only for point-based kinds.
        /// </summary>
        [DataMember]
        public int PointCount { get; set; } = 100;
        [DataMember]
        public float SpacingPt { get; set; } = 42f;
        [DataMember]
        public float SphereRadiusPt { get; set; } = 12f;
        [DataMember]
        public float OverallSizePt { get; set; } = 260f;
        [DataMember]
        public LatticeColorPreset ColorPreset { get; set; }
        [DataMember]
        public bool UseCustomColors { get; set; }
        [DataMember]
        public string CustomSphereHex { get; set; }
        [DataMember]
        public string CustomRodHex { get; set; }
        [DataMember]
        public int RandomSeed { get; set; } = 1;
        [DataMember]
        public bool KeepSpheres { get; set; } = true;
        [DataMember]
        public bool KeepSticks { get; set; } = true;
        [DataMember]
        public bool ShowBoundingBox { get; set; }
        [DataMember]
        public bool LivePreview { get; set; }
        [DataMember]
        public bool FastMode { get; set; } = true;

        internal void Normalize()
        {
            ClampScalars();
            // The count is stored after clamping, so it can exceed the 500 cap; e.g. FCC at 4 by 4
            // by 3 stores 192.
            if (UsesGridDimensions())
                PointCount = LatticeGeometry.CountAtomsWithoutNormalize(this);
        }

        internal void ClampScalars()
        {
            // Each value is pulled into a fixed range, e.g. Columns 25 becomes 20 and SpacingPt 5
            // becomes 8; this bounds the generator loops to at most 20 cells per axis.
            Columns = Math.Max(1, Math.Min(20, Columns));
            Rows = Math.Max(1, Math.Min(20, Rows));
            Layers = Math.Max(1, Math.Min(20, Layers));
            PointCount = Math.Max(4, Math.Min(500, PointCount));
            SpacingPt = Math.Max(8f, Math.Min(120f, SpacingPt));
            SphereRadiusPt = Math.Max(2f, Math.Min(40f, SphereRadiusPt));
            OverallSizePt = Math.Max(80f, Math.Min(600f, OverallSizePt));
            RandomSeed = Math.Max(0, Math.Min(999, RandomSeed));
        }

        internal bool UsesGridDimensions()
        {
            // True for every kind whose underlying value does not exceed HexagonalClosePacked, so
            // the result depends on the values of LatticeKind.
            return Kind <= LatticeKind.HexagonalClosePacked;
        }

        internal LatticeOptions Clone()
        {
            // Copies all eighteen data members. A new member must be added here, or it is lost in
            // every copy made by Build, by counting and by Save.
            return new LatticeOptions
            {
                Kind = Kind,
                Columns = Columns,
                Rows = Rows,
                Layers = Layers,
                PointCount = PointCount,
                SpacingPt = SpacingPt,
                SphereRadiusPt = SphereRadiusPt,
                OverallSizePt = OverallSizePt,
                ColorPreset = ColorPreset,
                UseCustomColors = UseCustomColors,
                CustomSphereHex = CustomSphereHex,
                CustomRodHex = CustomRodHex,
                RandomSeed = RandomSeed,
                KeepSpheres = KeepSpheres,
                KeepSticks = KeepSticks,
                ShowBoundingBox = ShowBoundingBox,
                LivePreview = LivePreview,
                FastMode = FastMode
            };
        }

        internal int SphereOleRgb
        {
            get
            {
                // The custom hex wins only when it is enabled and non-blank; otherwise the preset
                // colour is used, even when UseCustomColors is set.
                if (UseCustomColors && !string.IsNullOrWhiteSpace(CustomSphereHex))
                    return EVNERIA.Services.ColorTools.ColorCore.HexToOle(CustomSphereHex);
                return LatticePalette.GetSphereOle(ColorPreset);
            }
        }

        internal int RodOleRgb
        {
            get
            {
                // Same rule as SphereOleRgb, applied to the rod colour.
                if (UseCustomColors && !string.IsNullOrWhiteSpace(CustomRodHex))
                    return EVNERIA.Services.ColorTools.ColorCore.HexToOle(CustomRodHex);
                return LatticePalette.GetRodOle(ColorPreset);
            }
        }
    }

    /// <summary>
    /// Holds the lists passed in by reference. Bonds are index pairs into Atoms, and the bounds are
    /// in the same scaled units as the atoms.
    /// </summary>
    internal sealed class LatticeScene
    {
        internal LatticeScene(List<(float X, float Y)> atoms, List<(int A, int B)> bonds, List<(float X, float Y)> boxCorners, float minX, float minY, float maxX, float maxY)
        {
            Atoms = atoms;
            Bonds = bonds;
            BoxCorners = boxCorners;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        internal List<(float X, float Y)> Atoms { get; }
        internal List<(int A, int B)> Bonds { get; }
        internal List<(float X, float Y)> BoxCorners { get; }
        internal float MinX { get; }
        internal float MinY { get; }
        internal float MaxX { get; }
        internal float MaxY { get; }
        /// <summary>
        /// Midpoint of the bounds; e.g. MinX 0 and MaxX 260 give 130.
        /// </summary>
        internal float CenterX { get { return (MinX + MaxX) * 0.5f; } }
        internal float CenterY { get { return (MinY + MaxY) * 0.5f; } }
    }

    internal static class LatticePalette
    {
        /// <summary>
        /// Display names for the presets, five entries.
        /// </summary>
        internal static readonly string[] PresetNames = { "классик", "сталь", "изумруд", "янтарь", "фиолет" };

        /// <summary>
        /// Values are in OLE order, with blue in the high byte; any preset not listed falls to the
        /// default case.
        /// </summary>
        internal static int GetSphereOle(LatticeColorPreset preset)
        {
            switch (preset)
            {
                case LatticeColorPreset.SteelGray: return 0x8D847C; // BGR steel gray
                case LatticeColorPreset.Emerald: return 0x50C878;
                case LatticeColorPreset.Amber: return 0x00A5FF;
                case LatticeColorPreset.Violet: return 0xEE82EE;
                default: return 0xC98F6D;
            }
        }

        internal static int GetRodOle(LatticeColorPreset preset)
        {
            switch (preset)
            {
                case LatticeColorPreset.SteelGray: return 0x706860;
                case LatticeColorPreset.Emerald: return 0x2E8B57;
                case LatticeColorPreset.Amber: return 0x0080C0;
                case LatticeColorPreset.Violet: return 0x9932CC;
                default: return 0x8D847C;
            }
        }

        /// <summary>
        /// Unpacks the OLE value the same way as LatticeGeometry.ColorFromOle, but returns a WPF
        /// colour.
        /// </summary>
        internal static System.Windows.Media.Color GetSphereMedia(LatticeColorPreset preset)
        {
            int ole = GetSphereOle(preset);
            byte r = (byte)(ole & 0xFF);
            byte g = (byte)((ole >> 8) & 0xFF);
            byte b = (byte)((ole >> 16) & 0xFF);
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }
    }

    internal static class LatticeKindNames
    {
        /// <summary>
        /// Nine display strings for the lattice kinds.
        /// </summary>
        internal static readonly string[] All =
        {
            "Простая кубическая",
            "Гранецентрированная (ГЦК)",
            "Объемноцентрированная (ОЦК)",
            "Базоцентрированная",
            "Гексагональная (ГПУ)",
            "Спиральный массив",
            "Равномерные точки на поверхности",
            "Лучевая решетка",
            "Решётка Голубева (кристаллы)"
        };
    }
}
