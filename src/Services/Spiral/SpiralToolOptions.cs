/*
 * Holds the serializable settings for the spiral tool: helix geometry, node sizing, view and
 * finishing flags, and strand colours. SegmentCount and RungStep are derived from Turns and
 * Density, and ResolveSizeFactor maps a path position to a node scale. Normalize clamps every
 * numeric setting into range and reconciles the cylindrical and 2D flags; the helix sampler calls
 * it before reading geometry. Clone copies all the stored settings, and the array preset builds on
 * it. The DNA preset starts from the defaults.
 */
using System;
using System.Runtime.Serialization;

namespace EVNERIA.Services.Spiral
{
    /// <summary>
    /// Only the [DataMember] properties are serialized; SegmentCount and RungStep are recomputed
    /// from them. DataContractSerializer skips constructors, so a member missing from the data gets
    /// its type default rather than the initializer value.
    /// </summary>
    [DataContract]
    internal sealed class SpiralToolOptions
    {
        [DataMember]
        public SpiralToolMode Mode { get; set; } = SpiralToolMode.ArraySelection;

        /// <summary>参数化密度百分比（0.02～8.0，UI 约束 2%～800%），驱动采样段数过渡。</summary>
        [DataMember]
        public float Density { get; set; } = 1.0f;

        [DataMember]
        public float Turns { get; set; } = 2.0f;

        [DataMember]
        public float PitchPerTurnPt { get; set; } = 160f;

        [DataMember]
        public float StartRadiusPt { get; set; } = 33f;

        [DataMember]
        public float EndRadiusPt { get; set; } = 33f;

        [DataMember]
        public float RodDiameterPt { get; set; } = 3f;

        /// <summary>Start node diameter percentage (<see cref="RodDiameterPt"/> base): 100% = same width as base Ø.</summary>
        [DataMember]
        public float StartSizePercent { get; set; } = 100f;

        [DataMember]
        public float EndSizePercent { get; set; } = 100f;

        [DataMember]
        public SpiralSizeDecayKind SizeDecay { get; set; } = SpiralSizeDecayKind.Linear;

        [DataMember]
        public float DecayExponent { get; set; } = 1.0f;

        [DataMember]
        public bool Clockwise { get; set; } = true;

        [DataMember]
        public bool CylindricalHelix { get; set; } = true;

        [DataMember]
        public bool Is2DPlane { get; set; }

        [DataMember]
        public bool AutoRotate { get; set; }

        [DataMember]
        public bool UseSuperScale { get; set; }

        [DataMember]
        public bool GroupAfter { get; set; } = true;

        [DataMember]
        public bool ApplyGenerationTopView { get; set; } = true;

        [DataMember]
        public bool ApplyPdfFinishing { get; set; }

        [DataMember]
        public bool ApplyTopView { get; set; } = true;

        [DataMember]
        public bool UngroupAfterTopView { get; set; } = true;

        [DataMember]
        public bool ReorderLayers { get; set; } = true;

        [DataMember]
        public bool ApplyIsometricView { get; set; }

        [DataMember]
        public string Strand1ColorHex { get; set; } = "#9333EA";

        [DataMember]
        public string Strand2ColorHex { get; set; } = "#EAB308";

        [DataMember]
        public string RungColorHex { get; set; } = "#94A3B8";

        /// <summary>单条 strand 的采样段数：圈数 × 36 × 密度，下限 12。</summary>
        internal int SegmentCount => Math.Max(12, (int)Math.Round(Turns * 36 * Math.Max(0.02f, Density)));

        /// <summary>固定间隔梯阶步进：step = SegmentCount × 0.05f，下限 2。</summary>
        internal int RungStep => Math.Max(2, (int)Math.Round(SegmentCount * 0.05f));

        /// <summary>
        /// 节点尺寸系数：沿路径在起止百分比之间按线性或幂次曲线插值，下限 0.05。
        /// </summary>
        internal float ResolveSizeFactor(float t)
        {
            // t is clamped here because this method does not call Normalize.
            t = Math.Max(0f, Math.Min(1f, t));
            // Power mode bends the interpolation curve. For example, exponent 2 at t 0.5 gives
            // 0.25; with start 100% and end 50%, pct is 87.5 and the factor is 0.875.
            float curve = SizeDecay == SpiralSizeDecayKind.Power
                ? (float)Math.Pow(t, Math.Max(0.05f, DecayExponent))
                : t;
            float pct = StartSizePercent + (EndSizePercent - StartSizePercent) * curve;
            // After Normalize, both percentages are at least 5, so this floor only matters for
            // options that were never normalized.
            return Math.Max(0.05f, pct / 100f);
        }

        internal void Normalize()
        {
            // Turns is clamped to 0.25–16.
            Turns = Math.Max(0.25f, Math.Min(16f, Turns));
            // Density is clamped to 0.02–8. With Turns 2 and Density 1, SegmentCount is
            // round(72)=72 and RungStep is round(3.6)=4.
            Density = Math.Max(0.02f, Math.Min(8f, Density));
            PitchPerTurnPt = Math.Max(0f, Math.Min(500f, PitchPerTurnPt));
            StartRadiusPt = Math.Max(0f, Math.Min(300f, StartRadiusPt));
            EndRadiusPt = Math.Max(0f, Math.Min(300f, EndRadiusPt));
            StartSizePercent = Math.Max(5f, Math.Min(400f, StartSizePercent));
            EndSizePercent = Math.Max(5f, Math.Min(400f, EndSizePercent));
            DecayExponent = Math.Max(0.05f, Math.Min(8f, DecayExponent));

            // A cylindrical 3D helix needs one radius, so the end radius is set to equal the start
            // radius. If the start is about zero, the end becomes at least 4 and the start copies
            // it; for example, start 0 and end 2 both become 4.
            if (CylindricalHelix && !Is2DPlane)
            {
                EndRadiusPt = StartRadiusPt > 0.01f ? StartRadiusPt : Math.Max(4f, EndRadiusPt);
                if (StartRadiusPt < 0.01f)
                    StartRadiusPt = EndRadiusPt;
            }
            else if (EndRadiusPt < 0.01f && StartRadiusPt < 0.01f)
            {
                // If both radii are about zero in the non-cylindrical case, the end becomes 30 and
                // the start stays 0, so the spiral widens from the centre.
                EndRadiusPt = 30f;
            }

            RodDiameterPt = Math.Max(0.6f, Math.Min(24f, RodDiameterPt));

            // Flat mode turns off the cylinder and the pitch, so sampled points have z 0 and use
            // interpolated radii.
            if (Is2DPlane)
            {
                CylindricalHelix = false;
                PitchPerTurnPt = 0f;
            }

            // The DNA workflow always turns PDF finishing on, whatever the stored flag says.
            if (Mode == SpiralToolMode.DnaFullWorkflow)
            {
                ApplyPdfFinishing = true;
            }
        }

        /// <summary>
        /// Every property is copied by hand, so a new [DataMember] needs a line here or clones lose
        /// it.
        /// </summary>
        internal SpiralToolOptions Clone()
        {
            return new SpiralToolOptions
            {
                Mode = Mode,
                Density = Density,
                Turns = Turns,
                PitchPerTurnPt = PitchPerTurnPt,
                StartRadiusPt = StartRadiusPt,
                EndRadiusPt = EndRadiusPt,
                RodDiameterPt = RodDiameterPt,
                StartSizePercent = StartSizePercent,
                EndSizePercent = EndSizePercent,
                SizeDecay = SizeDecay,
                DecayExponent = DecayExponent,
                Clockwise = Clockwise,
                CylindricalHelix = CylindricalHelix,
                Is2DPlane = Is2DPlane,
                AutoRotate = AutoRotate,
                UseSuperScale = UseSuperScale,
                GroupAfter = GroupAfter,
                ApplyGenerationTopView = ApplyGenerationTopView,
                ApplyPdfFinishing = ApplyPdfFinishing,
                ApplyTopView = ApplyTopView,
                UngroupAfterTopView = UngroupAfterTopView,
                ReorderLayers = ReorderLayers,
                ApplyIsometricView = ApplyIsometricView,
                Strand1ColorHex = Strand1ColorHex,
                Strand2ColorHex = Strand2ColorHex,
                RungColorHex = RungColorHex
            };
        }

        internal static SpiralToolOptions CreateArrayPreset(SpiralToolOptions basis)
        {
            // A null basis starts from the defaults; only Mode and Density are then overridden.
            var opt = basis?.Clone() ?? new SpiralToolOptions();
            opt.Mode = SpiralToolMode.ArraySelection;
            // Density 0.05 pushes SegmentCount to its floor for typical turn counts; for example,
            // Turns 2 gives round(3.6)=4, which is raised to 12.
            opt.Density = 0.05f;
            return opt;
        }

        internal static SpiralToolOptions CreateDnaPreset()
        {
            // Properties not set here, such as the colours and the view flags other than
            // ApplyGenerationTopView, keep their initializer defaults.
            return new SpiralToolOptions
            {
                Mode = SpiralToolMode.DnaFullWorkflow,
                Density = 1f,
                Turns = 2f,
                PitchPerTurnPt = 80f,
                StartRadiusPt = 30f,
                EndRadiusPt = 30f,
                RodDiameterPt = 3f,
                CylindricalHelix = true,
                AutoRotate = true,
                ApplyPdfFinishing = true,
                ApplyGenerationTopView = false,
                GroupAfter = true
            };
        }
    }
}
