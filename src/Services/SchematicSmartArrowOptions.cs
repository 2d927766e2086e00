/*
 * Holds the tunable settings for a smart arrow shape, each property starting at a default.
 * Normalize forces every numeric setting into a fixed range and folds the rotation into a signed
 * angle. Clone gives a separate copy that can be changed without touching the original.
 */
using System;

namespace EVNERIA.Services
{
    public sealed class SchematicSmartArrowOptions
    {
        public SmartArrowPathKind PathKind { get; set; } = SmartArrowPathKind.Arc;
        public SmartArrowHeadKind HeadKind { get; set; } = SmartArrowHeadKind.Triangle;
        public SmartArrowTailKind TailKind { get; set; } = SmartArrowTailKind.Notch;
        public float LengthCm { get; set; } = 8f;
        public float BendCm { get; set; } = 3.2f;
        public float SweepDeg { get; set; } = 120f;
        public float ThicknessPct { get; set; } = 8f;
        public float HeadScale { get; set; } = 1.25f;
        public float TailScale { get; set; } = 1f;
        public float Taper { get; set; } = 1f;
        public float EndWidthPt { get; set; } = 10f;
        public float ArrowWidenPt { get; set; } = 11f;
        public int PathFineness { get; set; } = 14;
        public int FillOleRgb { get; set; } = 0x2B6CB0;
        public bool FlowGradient { get; set; } = true;
        public bool GroupResult { get; set; } = true;
        public bool StadiumViaRight { get; set; } = true;

        /// <summary>
        /// Off by default, and StartWidthPt starts at 0, which Normalize keeps because that width's
        /// lower bound is 0.
        /// </summary>
        public bool UseAbsoluteWidth { get; set; }
        public float StartWidthPt { get; set; }

        public SmartArrowGradientKind GradientKind { get; set; } = SmartArrowGradientKind.AlongPath;
        public int PathSegments { get; set; } = 4;
        public bool ReverseDirection { get; set; }
        public bool DoubleHeaded { get; set; }
        public float ControlBias { get; set; } = 0f;
        public int RingDivisions { get; set; } = 4;
        public float CenterHolePct { get; set; } = 55f;
        public float RotationDeg { get; set; } = 0f;
        public float GapWidthPt { get; set; } = 14f;
        public bool SmoothCorners { get; set; } = true;
        public float CornerFilletPct { get; set; } = 60f;
        public bool ClassicRingStyle { get; set; } = true;
        public float RingCornerRadiusPt { get; set; } = 28f;

        /// <summary>
        /// Clamps in place and returns nothing. Calling it a second time changes nothing. Enum and
        /// bool settings are left as they are.
        /// </summary>
        public void Normalize()
        {
            LengthCm = Clamp(LengthCm, 1.5f, 30f);
            BendCm = Clamp(BendCm, 0.4f, 20f);
            SweepDeg = Clamp(SweepDeg, 30f, 270f);
            ThicknessPct = Clamp(ThicknessPct, 6f, 36f);
            HeadScale = Clamp(HeadScale, 0.5f, 2.5f);
            TailScale = Clamp(TailScale, 0.5f, 2.5f);
            Taper = Clamp(Taper, 0.4f, 2.2f);
            StartWidthPt = Clamp(StartWidthPt, 0f, 60f);
            EndWidthPt = Clamp(EndWidthPt, 0.5f, 80f);
            ArrowWidenPt = Clamp(ArrowWidenPt, 0f, 60f);
            // The integer settings are clamped inline with Math.Max and Math.Min, because the
            // float helper below takes only floats.
            PathFineness = Math.Max(4, Math.Min(40, PathFineness));
            PathSegments = Math.Max(2, Math.Min(12, PathSegments));
            ControlBias = Clamp(ControlBias, -1f, 1f);
            RingDivisions = Math.Max(2, Math.Min(12, RingDivisions));
            CenterHolePct = Clamp(CenterHolePct, 5f, 85f);
            GapWidthPt = Clamp(GapWidthPt, 0f, 80f);
            CornerFilletPct = Clamp(CornerFilletPct, 20f, 120f);
            RingCornerRadiusPt = Clamp(RingCornerRadiusPt, 1f, 80f);
            // Wraps any angle into 0 to below 360, even a negative one: -30 gives (-30 + 360) %
            // 360 = 330, and 450 gives 90.
            RotationDeg = (RotationDeg % 360f + 360f) % 360f;
            // Shifts the upper half down so the result lies above -180 and at most 180: 330
            // becomes -30, while 180 stays 180.
            if (RotationDeg > 180f)
                RotationDeg -= 360f;
        }

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are floats, ints, bools or enums, so
        /// the copy shares no state with the original.
        /// </summary>
        public SchematicSmartArrowOptions Clone()
        {
            return (SchematicSmartArrowOptions)MemberwiseClone();
        }

        /// <summary>
        /// Returns lo when v is below it and hi when v is above it. A NaN v passes through Math.Min
        /// and Math.Max as NaN.
        /// </summary>
        private static float Clamp(float v, float lo, float hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }
    }
}
