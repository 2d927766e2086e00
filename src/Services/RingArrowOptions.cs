/*
 * Holds the settings for a ring of arrow segments and derives the tip radius and tip angle from
 * them. Normalize clamps the numeric fields to fixed ranges and resets an undefined tip style,
 * while Clone returns an independent copy of every property. RoundedCorners is a boolean view over
 * TipStyle rather than a stored field.
 */
using System;

namespace EVNERIA.Services
{
    internal sealed class RingArrowOptions
    {
        public int Divisions { get; set; } = 4;
        public float DiameterCm { get; set; } = 8f;
        public float CenterHolePct { get; set; } = 55f;
        public float GapWidthPt { get; set; } = 14f;
        public float RotationDeg { get; set; }
        public int FillRgb { get; set; } = 2845872;
        public bool GroupResult { get; set; } = true;
        /// <summary>箭头头部样式；新建默认圆角。</summary>
        public RingArrowTipStyle TipStyle { get; set; } = RingArrowTipStyle.Rounded;
        /// <summary>
        /// Reads true for Rounded and SemiCircle. Setting true changes only Sharp to Rounded, and
        /// setting false changes Rounded or SemiCircle to Sharp, so any other style such as Flat
        /// stays as it was.
        /// </summary>
        public bool RoundedCorners
        {
            get { return TipStyle == RingArrowTipStyle.Rounded || TipStyle == RingArrowTipStyle.SemiCircle; }
            set
            {
                if (value && TipStyle == RingArrowTipStyle.Sharp)
                {
                    TipStyle = RingArrowTipStyle.Rounded;
                    return;
                }
                if (!value && (TipStyle == RingArrowTipStyle.Rounded || TipStyle == RingArrowTipStyle.SemiCircle))
                    TipStyle = RingArrowTipStyle.Sharp;
            }
        }
        public float CornerRadiusPt { get; set; } = 36f;
        /// <summary>尖锐度 10–100%。</summary>
        public float TipSharpnessPct { get; set; } = 55f;
        public bool FlowGradient { get; set; } = true;
        public bool ThreeStopGradient { get; set; } = true;
        public bool UseColorSchemePalette { get; set; }

        /// <summary>
        /// Clamps each range-bound field to its limits, for example Divisions to 2 through 24 and
        /// TipSharpnessPct to 10 through 100. RotationDeg, FillRgb and the boolean flags are left
        /// as set.
        /// </summary>
        public void Normalize()
        {
            if (Divisions < 2) Divisions = 2;
            if (Divisions > 24) Divisions = 24;
            if (DiameterCm < 1f) DiameterCm = 1f;
            if (DiameterCm > 40f) DiameterCm = 40f;
            if (CenterHolePct < 5f) CenterHolePct = 5f;
            if (CenterHolePct > 85f) CenterHolePct = 85f;
            if (GapWidthPt < 0f) GapWidthPt = 0f;
            if (GapWidthPt > 80f) GapWidthPt = 80f;
            if (CornerRadiusPt < 1f) CornerRadiusPt = 1f;
            if (CornerRadiusPt > 80f) CornerRadiusPt = 80f;
            if (TipSharpnessPct < 10f) TipSharpnessPct = 10f;
            if (TipSharpnessPct > 100f) TipSharpnessPct = 100f;
            // Catches numeric values cast to the enum that match no named style.
            if (!Enum.IsDefined(typeof(RingArrowTipStyle), TipStyle))
                TipStyle = RingArrowTipStyle.Rounded;
        }

        /// <summary>
        /// Copies TipStyle directly, which also carries the value RoundedCorners reports.
        /// </summary>
        public RingArrowOptions Clone()
        {
            return new RingArrowOptions
            {
                Divisions = Divisions,
                DiameterCm = DiameterCm,
                CenterHolePct = CenterHolePct,
                GapWidthPt = GapWidthPt,
                RotationDeg = RotationDeg,
                FillRgb = FillRgb,
                GroupResult = GroupResult,
                TipStyle = TipStyle,
                CornerRadiusPt = CornerRadiusPt,
                TipSharpnessPct = TipSharpnessPct,
                FlowGradient = FlowGradient,
                ThreeStopGradient = ThreeStopGradient,
                UseColorSchemePalette = UseColorSchemePalette
            };
        }

        /// <summary>
        /// Rounded uses CornerRadiusPt and SemiCircle a fixed 999, while any other style gets 0.
        /// </summary>
        internal float ResolveRoundRadiusPt()
        {
            switch (TipStyle)
            {
                case RingArrowTipStyle.Rounded:
                    return CornerRadiusPt;
                case RingArrowTipStyle.SemiCircle:
                    return 999f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Derives the tip angle from the gap angle. For a positive gap the 0.575 factor is the
        /// larger one, so a 10° gap gives 5.75°. Results under 0.8 become 0.8 plus a fifth of the
        /// gap.
        /// </summary>
        internal float ResolveTipDeg(float gapDeg)
        {
            var sharpTipDeg = Math.Max(gapDeg * 0.55f, gapDeg * 0.50f * 1.15f);
            if (sharpTipDeg < 0.8f) sharpTipDeg = 0.8f + gapDeg * 0.2f;
            if (TipStyle != RingArrowTipStyle.Sharp && TipStyle != RingArrowTipStyle.Flat)
                return sharpTipDeg;

            // Only Sharp and Flat apply sharpness. 55% gives sh 0.5 and a multiplier of 1.075, so
            // 5.75 becomes about 6.18. The multiplier runs from 0.4 at 10% to 1.75 at 100%, with a
            // floor of 0.5°.
            var sh = (TipSharpnessPct - 10f) / 90f;
            sh = Math.Max(0f, Math.Min(1f, sh));
            var mult = 0.4f + sh * 1.35f;
            return Math.Max(0.5f, sharpTipDeg * mult);
        }
    }
}
