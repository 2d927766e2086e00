/*
 * Holds the serializable settings of a colormap and repairs them into a consistent state. The
 * settings are the anchors, step count, spacing mode, segment ratios, a preset id and an apply
 * mode. Normalize clamps the step count, restores the default anchors when fewer than two usable
 * ones remain, and normalizes each hex. It then resizes the ratios to one per segment summing to
 * 1. The anchors must be settled before NormalizeRatios runs, because the segment count comes from
 * them. Two static arrays hold display labels for apply modes and spacing modes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.ColorScheme
{
    [DataContract]
    internal sealed class ColorSchemeColormapOptions
    {
        [DataMember]
        public List<string> AnchorColors { get; set; } = CreateDefaultAnchors();

        [DataMember]
        public int StepCount { get; set; } = 256;

        [DataMember]
        public ColorSchemeColormapSpacing Spacing { get; set; }

        /// <summary>
        /// It starts empty, and NormalizeRatios fills it with equal shares.
        /// </summary>
        [DataMember]
        public List<double> SegmentRatios { get; set; } = new List<double>();

        [DataMember]
        public string PresetId { get; set; } = "viridis";

        [DataMember]
        public ColorSchemeColormapApplyMode ApplyMode { get; set; }

        internal void Normalize()
        {
            StepCount = Math.Max(2, Math.Min(512, StepCount));
            if (AnchorColors == null || AnchorColors.Count < 2)
            {
                AnchorColors = CreateDefaultAnchors();
            }

            // Blank entries are dropped, and NormalizeList falls back to the defaults if fewer
            // than two remain.
            AnchorColors = NormalizeList(AnchorColors);
            NormalizeRatios();
            if (string.IsNullOrWhiteSpace(PresetId))
            {
                PresetId = "viridis";
            }
        }

        /// <summary>
        /// The lists are copied, so edits to the clone, including Normalize, do not reach this
        /// instance.
        /// </summary>
        internal ColorSchemeColormapOptions Clone()
        {
            return new ColorSchemeColormapOptions
            {
                AnchorColors = new List<string>(AnchorColors ?? CreateDefaultAnchors()),
                StepCount = StepCount,
                Spacing = Spacing,
                SegmentRatios = new List<double>(SegmentRatios ?? new List<double>()),
                PresetId = PresetId,
                ApplyMode = ApplyMode
            };
        }

        internal void NormalizeRatios()
        {
            // Null anchors count as two, which gives one segment.
            int segments = Math.Max(1, (AnchorColors?.Count ?? 2) - 1);
            if (SegmentRatios == null)
            {
                SegmentRatios = new List<double>();
            }

            // Ratios are padded with equal shares and extras are trimmed. For example, ratios 2
            // and 1 with four anchors become 2, 1 and 0.333 before scaling.
            while (SegmentRatios.Count < segments)
            {
                SegmentRatios.Add(1.0 / segments);
            }

            if (SegmentRatios.Count > segments)
            {
                SegmentRatios.RemoveRange(segments, SegmentRatios.Count - segments);
            }

            // Equal spacing throws away custom ratios and rebuilds equal shares.
            if (Spacing == ColorSchemeColormapSpacing.Equal || SegmentRatios.Count == 0)
            {
                SegmentRatios.Clear();
                for (int i = 0; i < segments; i++)
                {
                    SegmentRatios.Add(1.0 / segments);
                }

                return;
            }

            double sum = 0;
            foreach (double r in SegmentRatios)
            {
                // With the 1e-4 floor, the values 2, 1 and 0.333 sum to 3.333 and scale to 0.6,
                // 0.3 and 0.1.
                sum += Math.Max(1e-4, r);
            }

            for (int i = 0; i < SegmentRatios.Count; i++)
            {
                SegmentRatios[i] = Math.Max(1e-4, SegmentRatios[i]) / sum;
            }
        }

        private static List<string> CreateDefaultAnchors()
        {
            return new List<string> { "#440154", "#31688E", "#35B779", "#FDE725" };
        }

        private static List<string> NormalizeList(IList<string> list)
        {
            var result = new List<string>();
            foreach (string s in list)
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    result.Add(ColorSchemeColorUtils.NormalizeHex(s));
                }
            }

            // If fewer than two valid colours remain, the whole list is replaced and not partly
            // kept.
            return result.Count < 2 ? CreateDefaultAnchors() : result;
        }
    }

    internal static class ColorSchemeColormapApplyModeNames
    {
        /// <summary>
        /// The six display labels are kept in a fixed order.
        /// </summary>
        internal static readonly string[] All =
        {
            "按选区顺序",
            "按 Left",
            "按 Top",
            "按形状高度",
            "按 3D 底边 Z",
            "综述图热力"
        };
    }

    internal static class ColorSchemeColormapSpacingNames
    {
        internal static readonly string[] All = { "等间距", "非等间距 ratio" };
    }
}
