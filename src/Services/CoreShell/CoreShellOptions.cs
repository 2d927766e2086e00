/*
 * Holds the settings of one core-shell icon as a data contract, with the defaults set by the
 * property initializers. Normalize pulls every value into the dialog's ranges and falls back to
 * the default colours. ApplyEighthDefaultsIfNeeded narrows the cut-face widths for the eighth
 * style, but only while they are untouched. Clone gives an independent copy, since every member is
 * a value type or an immutable string.
 */
using System;
using System.Runtime.Serialization;
using EVNERIA.Services.ColorTools;

namespace EVNERIA.Services.CoreShell
{
    /// <summary>核壳图标参数；百分比与角度的取值范围与对话框滑块一致。</summary>
    [DataContract]
    internal sealed class CoreShellOptions
    {
        /// <summary>
        /// Fallback colours used by Normalize, and also the initial values of the three colour
        /// properties.
        /// </summary>
        private const string DefaultOuterHex = "#5B9BD5";
        private const string DefaultWallHex = "#F5A623";
        private const string DefaultCoreHex = "#E8C547";

        [DataMember] public CoreShellStyleKind Style { get; set; } = CoreShellStyleKind.Quarter;
        [DataMember] public CoreShellContentKind Content { get; set; } = CoreShellContentKind.ShellAndCore;
        [DataMember] public float OuterDiameterPt { get; set; } = 200f;
        [DataMember] public int ShellLayerCount { get; set; } = 1;
        [DataMember] public float TotalShellThicknessPercent { get; set; } = 16f;
        /// <summary>
        /// This property has no initializer, so a new instance opens toward 0°. Normalize wraps any
        /// value through NormalizeDeg instead of clamping it.
        /// </summary>
        [DataMember] public float OpeningDirectionDeg { get; set; }
        [DataMember] public float InnerCoreSizePercent { get; set; } = 40f;
        [DataMember] public float DepthFeelPercent { get; set; } = 33f;
        [DataMember] public float VertEllipseWidthPercent { get; set; } = 46f;
        [DataMember] public float VertEllipseHeightPercent { get; set; } = 52f;
        [DataMember] public float HorizEllipseWidthPercent { get; set; } = 46f;
        [DataMember] public float HorizEllipseHeightPercent { get; set; } = 52f;
        [DataMember] public float VertEllipseRotationDeg { get; set; } = -38f;
        [DataMember] public float HorizEllipseRotationDeg { get; set; } = 38f;
        [DataMember] public float VertSectorOffsetPercent { get; set; }
        [DataMember] public float HorizSectorOffsetPercent { get; set; }
        [DataMember] public string OuterShellHex { get; set; } = DefaultOuterHex;
        [DataMember] public string InnerWallHex { get; set; } = DefaultWallHex;
        [DataMember] public string CoreHex { get; set; } = DefaultCoreHex;
        [DataMember] public float OutlineWeightPt { get; set; } = 0.75f;
        [DataMember] public bool ShowOutline { get; set; } = true;
        [DataMember] public bool GroupAfterGenerate { get; set; } = true;

        /// <summary>Clamps every value to its slider range and replaces unreadable colours by the defaults.</summary>
        public void Normalize()
        {
            OuterDiameterPt = Clamp(OuterDiameterPt, 40f, 600f);
            // The layer count is an int, so it is clamped inline: 0 becomes 1 and 7 becomes 4.
            ShellLayerCount = Math.Max(1, Math.Min(4, ShellLayerCount));
            TotalShellThicknessPercent = Clamp(TotalShellThicknessPercent, 4f, 45f);
            OpeningDirectionDeg = SummaryDiagramGeometry.NormalizeDeg(OpeningDirectionDeg);
            InnerCoreSizePercent = Clamp(InnerCoreSizePercent, 10f, 85f);
            DepthFeelPercent = Clamp(DepthFeelPercent, 0f, 100f);
            VertEllipseWidthPercent = Clamp(VertEllipseWidthPercent, 10f, 95f);
            VertEllipseHeightPercent = Clamp(VertEllipseHeightPercent, 10f, 95f);
            HorizEllipseWidthPercent = Clamp(HorizEllipseWidthPercent, 10f, 95f);
            HorizEllipseHeightPercent = Clamp(HorizEllipseHeightPercent, 10f, 95f);
            VertEllipseRotationDeg = Clamp(VertEllipseRotationDeg, -75f, 75f);
            HorizEllipseRotationDeg = Clamp(HorizEllipseRotationDeg, -75f, 75f);
            VertSectorOffsetPercent = Clamp(VertSectorOffsetPercent, 0f, 90f);
            HorizSectorOffsetPercent = Clamp(HorizSectorOffsetPercent, 0f, 90f);
            OutlineWeightPt = Clamp(OutlineWeightPt, 0f, 6f);
            OuterShellHex = ColorCore.NormalizeHex(OuterShellHex, DefaultOuterHex);
            InnerWallHex = ColorCore.NormalizeHex(InnerWallHex, DefaultWallHex);
            CoreHex = ColorCore.NormalizeHex(CoreHex, DefaultCoreHex);
        }

        /// <summary>
        /// 1/8 球壳开口只有 45°：切面仍是 1/4 球壳的默认尺寸时收窄切面宽度；用户改过的值保留。
        /// </summary>
        public void ApplyEighthDefaultsIfNeeded()
        {
            if (Style != CoreShellStyleKind.Eighth)
                return;
            // A fresh instance carries the quarter-style defaults (widths 46, offsets 0) to
            // compare against, so the test stays in step with the initializers.
            var quarter = new CoreShellOptions();
            // The test uses exact float equality, so any user change, even 46.5, leaves all four
            // values as they are. Example: widths 46/46 with offsets 0/0 become widths 30/30,
            // while width 46 with offset 5 stays unchanged.
            if (VertEllipseWidthPercent == quarter.VertEllipseWidthPercent && HorizEllipseWidthPercent == quarter.HorizEllipseWidthPercent
                && VertSectorOffsetPercent == quarter.VertSectorOffsetPercent && HorizSectorOffsetPercent == quarter.HorizSectorOffsetPercent)
            {
                VertEllipseWidthPercent = 30f;
                HorizEllipseWidthPercent = 30f;
            }
        }

        public CoreShellOptions Clone()
        {
            // A shallow copy is enough because every member is a value or an immutable string. The
            // caller can normalize or edit the copy without touching the original.
            return (CoreShellOptions)MemberwiseClone();
        }

        private static float Clamp(float v, float min, float max)
        {
            // NaN fails every comparison, so it is mapped to the minimum explicitly. Otherwise,
            // with the range 40..600, 700 gives 600 and 10 gives 40.
            return float.IsNaN(v) ? min : Math.Max(min, Math.Min(max, v));
        }
    }
}
