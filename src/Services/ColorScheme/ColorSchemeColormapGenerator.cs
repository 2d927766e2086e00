/*
 * Turns a colormap definition into a fixed-length list of hex colours and reads colours back out
 * of such a list. The definition is two or more anchor colours plus one weight per segment between
 * neighbouring anchors. Build clones and normalizes its options before handing off to
 * BuildFromAnchors. BuildFromAnchors gives each segment a share of [0,1] whose size is its weight,
 * and SampleAt finds the segment holding each evenly spaced t and blends its two anchors in HSL.
 * SampleMap and ColorAtIndex interpolate inside an already built list, for example to colour the
 * i-th of n items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>均匀色图生成：线性插值后按步数输出 Hex 列表。</summary>
    internal static class ColorSchemeColormapGenerator
    {
        internal static List<string> Build(ColorSchemeColormapOptions opt)
        {
            // Cloning keeps Normalize from rewriting the caller's object, and a null input gets
            // the defaults.
            opt = opt?.Clone() ?? new ColorSchemeColormapOptions();
            opt.Normalize();
            return BuildFromAnchors(opt.AnchorColors, opt.StepCount, opt.Spacing, opt.SegmentRatios);
        }

        internal static List<string> BuildFromAnchors(IList<string> anchorHex, int stepCount, ColorSchemeColormapSpacing spacing, IList<double> ratios)
        {
            if (anchorHex == null || anchorHex.Count < 2)
            {
                throw new InvalidOperationException("至少需要 2 个锚点色。");
            }

            // The count is clamped to 2..512, so the first sample is t=0 and the last is t=1. For
            // example, 5 steps give t = 0, 0.25, 0.5, 0.75 and 1.
            stepCount = Math.Max(2, Math.Min(512, stepCount));
            List<string> anchors = anchorHex.Select(ColorSchemeColorUtils.NormalizeHex).ToList();
            // There is one weight per segment, and the weights sum to 1.
            List<double> weights = BuildSegmentWeights(anchors.Count - 1, spacing, ratios);
            var output = new List<string>(stepCount);
            for (int i = 0; i < stepCount; i++)
            {
                double t = stepCount <= 1 ? 0 : i / (double)(stepCount - 1);
                output.Add(SampleAt(anchors, weights, t));
            }

            return output;
        }

        internal static string SampleMap(IList<string> map, double t)
        {
            if (map == null || map.Count == 0)
            {
                return "#808080";
            }

            if (map.Count == 1)
            {
                return map[0];
            }

            t = ColorSchemeColorUtils.Clamp01(t);
            // This maps t onto list positions. With 5 entries and t=0.6, pos=2.4, so entries 2 and
            // 3 are blended at 0.4. At t=1, i0 is the last index and i1 is clamped to it.
            double pos = t * (map.Count - 1);
            int i0 = (int)Math.Floor(pos);
            int i1 = Math.Min(map.Count - 1, i0 + 1);
            double local = pos - i0;
            Color a = ElementPalette.ParseHex(map[i0], Colors.Gray);
            Color b = ElementPalette.ParseHex(map[i1], Colors.Gray);
            return ElementPalette.ColorToHex(ColorSchemeColorUtils.Lerp(a, b, local));
        }

        internal static string ColorAtIndex(IList<string> map, int index, int total)
        {
            // A total of one item or none takes the map's midpoint rather than an end.
            if (total <= 1)
            {
                return SampleMap(map, 0.5);
            }

            // Indices are spread evenly, so index 2 of 5 gives t=0.5. Out-of-range indices are
            // pinned to the ends by the clamp in SampleMap.
            double t = index / (double)(total - 1);
            return SampleMap(map, t);
        }

        private static List<double> BuildSegmentWeights(int segmentCount, ColorSchemeColormapSpacing spacing, IList<double> ratios)
        {
            var weights = new List<double>(segmentCount);
            // Equal spacing, or a ratio list whose length differs from the segment count, gives
            // equal weights. Here a mismatched list is ignored, not trimmed.
            if (spacing == ColorSchemeColormapSpacing.Equal || ratios == null || ratios.Count != segmentCount)
            {
                for (int i = 0; i < segmentCount; i++)
                {
                    weights.Add(1.0 / segmentCount);
                }

                return weights;
            }

            double sum = 0;
            for (int i = 0; i < segmentCount; i++)
            {
                // Each ratio is floored at 1e-4, so a zero or negative entry still gets a small
                // segment and the sum cannot be zero. For example, ratios 1 and 3 become weights
                // 0.25 and 0.75.
                double r = Math.Max(1e-4, ratios[i]);
                weights.Add(r);
                sum += r;
            }

            for (int i = 0; i < weights.Count; i++)
            {
                weights[i] /= sum;
            }

            return weights;
        }

        private static string SampleAt(IList<string> anchors, IList<double> weights, double t)
        {
            t = ColorSchemeColorUtils.Clamp01(t);
            double acc = 0;
            for (int i = 0; i < weights.Count; i++)
            {
                double w = weights[i];
                // This walks the cumulative weights to the first segment whose end reaches t. The
                // 1e-12 slack absorbs rounding in the sum, and the last segment catches anything
                // beyond it. With weights 0.25 and 0.75 and t=0.5, segment 1 is chosen with
                // local=(0.5-0.25)/0.75≈0.33.
                if (t <= acc + w + 1e-12 || i == weights.Count - 1)
                {
                    // A zero-width segment yields its start colour.
                    double local = w <= 1e-12 ? 0 : (t - acc) / w;
                    local = ColorSchemeColorUtils.Clamp01(local);
                    Color c0 = ElementPalette.ParseHex(anchors[i], Colors.Gray);
                    Color c1 = ElementPalette.ParseHex(anchors[i + 1], Colors.Gray);
                    return ElementPalette.ColorToHex(ColorSchemeColorUtils.Lerp(c0, c1, local));
                }

                acc += w;
            }

            return anchors[anchors.Count - 1];
        }
    }
}
