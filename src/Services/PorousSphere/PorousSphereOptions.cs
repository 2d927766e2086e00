/*
 * Holds the porous-sphere generation settings as a data contract, so only the [DataMember]
 * properties are written to and read from JSON by the style store. Callers clone an instance
 * before changing it and call Normalize before use. Normalize clamps every numeric setting into a
 * fixed range, replaces an undefined build mode and re-formats the fill colour. FillOleRgb turns
 * the hex colour into the red-low integer layout that Office colour properties take.
 */
using System;
using System.Runtime.Serialization;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>
    /// Data contract deserialization creates the object without running its constructor, so
    /// property initializers do not apply to members missing from the JSON. Those members arrive as
    /// zero, false or null, and Normalize then lifts numbers into range; for example, a missing
    /// DiameterPt of 0 becomes 60.
    /// </summary>
    [DataContract]
    internal sealed class PorousSphereOptions
    {
        [DataMember]
        public PorousSphereBuildMode BuildMode { get; set; }

        [DataMember]
        public float DiameterPt { get; set; } = 220f;

        [DataMember]
        public int SubdivisionLevel { get; set; } = 1;

        [DataMember]
        public float UnitFillPercent { get; set; } = 82f;

        [DataMember]
        public float InnerHolePercent { get; set; } = 32f;

        [DataMember]
        public float StarPointDepth { get; set; } = 38f;

        [DataMember]
        public float CornerRoundPercent { get; set; } = 18f;

        [DataMember]
        public int PoreCount { get; set; } = 32;

        [DataMember]
        public float PoreSizePercent { get; set; } = 10f;

        [DataMember]
        public float ScaleMin { get; set; } = 0.75f;

        [DataMember]
        public float ScaleMax { get; set; } = 1.25f;

        [DataMember]
        public bool RandomRotation { get; set; } = true;

        [DataMember]
        public bool UseFixedSeed { get; set; } = true;

        [DataMember]
        public int RandomSeed { get; set; } = 42;

        [DataMember]
        public string FillColorHex { get; set; } = "#4A90D9";

        [DataMember]
        public float FillTransparencyPercent { get; set; }

        [DataMember]
        public bool ApplyThreeDSphere { get; set; } = true;

        [DataMember]
        public bool OutputFrontView { get; set; } = true;

        [DataMember]
        public bool OutputTopView { get; set; } = true;

        internal void Normalize()
        {
            // A numeric enum value read from JSON that matches no member is replaced by
            // SphereStitch.
            if (!Enum.IsDefined(typeof(PorousSphereBuildMode), BuildMode))
                BuildMode = PorousSphereBuildMode.SphereStitch;

            DiameterPt = Math.Max(60f, Math.Min(480f, DiameterPt));
            SubdivisionLevel = Math.Max(0, Math.Min(3, SubdivisionLevel));
            UnitFillPercent = Math.Max(45f, Math.Min(110f, UnitFillPercent));
            InnerHolePercent = Math.Max(8f, Math.Min(65f, InnerHolePercent));
            StarPointDepth = Math.Max(12f, Math.Min(72f, StarPointDepth));
            CornerRoundPercent = Math.Max(0f, Math.Min(40f, CornerRoundPercent));
            PoreCount = Math.Max(4, Math.Min(72, PoreCount));
            PoreSizePercent = Math.Max(4f, Math.Min(22f, PoreSizePercent));
            // ScaleMin is clamped against the current ScaleMax before ScaleMax is clamped against
            // the new ScaleMin, which keeps a 0.05 gap. With min 1.5 and max 1.0, ScaleMin =
            // min(0.95, 1.5) = 0.95, then ScaleMax = max(1.0, min(2.0, 1.0)) = 1.0.
            ScaleMin = Math.Max(0.35f, Math.Min(ScaleMax - 0.05f, ScaleMin));
            ScaleMax = Math.Max(ScaleMin + 0.05f, Math.Min(2.0f, ScaleMax));
            RandomSeed = Math.Max(0, Math.Min(999999, RandomSeed));
            FillColorHex = NormalizeHex(FillColorHex, "#4A90D9");
            FillTransparencyPercent = Math.Max(0f, Math.Min(60f, FillTransparencyPercent));
        }

        /// <summary>
        /// Copies each of the 19 serialized properties; a property added to the class must also be
        /// added here, or clones will carry its default.
        /// </summary>
        internal PorousSphereOptions Clone()
        {
            return new PorousSphereOptions
            {
                BuildMode = BuildMode,
                DiameterPt = DiameterPt,
                SubdivisionLevel = SubdivisionLevel,
                UnitFillPercent = UnitFillPercent,
                InnerHolePercent = InnerHolePercent,
                StarPointDepth = StarPointDepth,
                CornerRoundPercent = CornerRoundPercent,
                PoreCount = PoreCount,
                PoreSizePercent = PoreSizePercent,
                ScaleMin = ScaleMin,
                ScaleMax = ScaleMax,
                RandomRotation = RandomRotation,
                UseFixedSeed = UseFixedSeed,
                RandomSeed = RandomSeed,
                FillColorHex = FillColorHex,
                FillTransparencyPercent = FillTransparencyPercent,
                ApplyThreeDSphere = ApplyThreeDSphere,
                OutputFrontView = OutputFrontView,
                OutputTopView = OutputTopView,
            };
        }

        internal int FillOleRgb => HexToOle(FillColorHex, 14258250);

        private static string NormalizeHex(string hex, string fallback)
        {
            // Round-trips the text through the palette parser and formatter so that stored colours
            // share one hex format; Gray is passed as the parser's fallback argument.
            var c = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
            return ElementPalette.ColorToHex(c);
        }

        private static int HexToOle(string hex, int fallbackOle)
        {
            try
            {
                var c = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                // Packs red into the low byte, green into the next byte and blue above it: #FF8000
                // gives 255 | 128<<8 | 0<<16 = 33023.
                return c.R | (c.G << 8) | (c.B << 16);
            }
            catch
            {
                return fallbackOle;
            }
        }
    }
}
