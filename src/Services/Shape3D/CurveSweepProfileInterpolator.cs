/*
 * Turns a user-edited list of profile stops into a clamped, ordered list and reads thickness and
 * scale at any path position by linear interpolation between neighbouring stops. Both lookup
 * methods run NormalizeStops on every call, so they accept raw, unsorted or null input. The clamp
 * helpers keep each stop value and each result inside the ranges declared below.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services.Shape3D
{
    internal static class CurveSweepProfileInterpolator
    {
        /// <summary>
        /// Ranges that every normalized stop and every interpolated value are forced into.
        /// MinStopGap01 is the smallest spacing kept around interior stops.
        /// </summary>
        internal const Single MinThicknessCm = 0.02f;
        internal const Single MaxThicknessCm = 2f;
        internal const Single MinScalePercent = 5f;
        internal const Single MaxScalePercent = 400f;
        internal const Single MinStopGap01 = 0.02f;

        /// <summary>
        /// Works on the Clone of each non-null entry; null or all-null input falls back to the
        /// three default stops. A lone stop is duplicated, so the profile becomes constant from 0
        /// to 1.
        /// </summary>
        internal static List<CurveSweepProfileStop> NormalizeStops(IList<CurveSweepProfileStop> stops)
        {
            var list = stops == null
                ? new List<CurveSweepProfileStop>()
                : stops.Where(s => s != null).Select(s => s.Clone()).ToList();

            if (list.Count == 0) { list.AddRange(CurveSweepOptions.CreateDefaultStops()); }

            foreach (var s in list)
            {
                s.Position01 = Clamp01(s.Position01);
                s.ThicknessCm = ClampThickness(s.ThicknessCm);
                s.ScalePercent = ClampScale(s.ScalePercent);
            }

            // Sorting has to come first because the ends are pinned by order: entered positions
            // 0.3 and 0.8 become 0 and 1.
            list = list.OrderBy(s => s.Position01).ToList();
            if (list.Count == 1)
            {
                var extra = list[0].Clone();
                extra.Position01 = 1f;
                list.Add(extra);
            }

            list[0].Position01 = 0f;
            list[list.Count - 1].Position01 = 1f;
            EnforceMinimumGap(list);
            return list;
        }

        internal static Single ThicknessCmAt(IList<CurveSweepProfileStop> stops, Single position01)
        {
            return Interpolate(stops, position01, s => s.ThicknessCm, ClampThickness);
        }

        internal static Single ScalePercentAt(IList<CurveSweepProfileStop> stops, Single position01)
        {
            return Interpolate(stops, position01, s => s.ScalePercent, ClampScale);
        }

        /// <summary>
        /// The conversion is done after clamping, and the result never drops below 0.35 pt.
        /// </summary>
        internal static Single ThicknessCmToPt(Single thicknessCm)
        {
            return Math.Max(0.35f, LatheProfileShapeSlicer.CmToPoints(ClampThickness(thicknessCm)));
        }

        /// <summary>
        /// Example with the default stops at position 0.25: the segment from 0 to 0.5 gives f =
        /// 0.5. Thickness is then 0.2 + 0.4 × 0.5 = 0.4 cm, and scale is 80 + 20 × 0.5 = 90 %.
        /// </summary>
        private static Single Interpolate(
            IList<CurveSweepProfileStop> stops,
            Single position01,
            Func<CurveSweepProfileStop, Single> selector,
            Func<Single, Single> clampValue)
        {
            var sorted = NormalizeStops(stops);
            position01 = Clamp01(position01);
            if (sorted.Count == 0) { return clampValue(0f); }

            // The 0.0001 tolerance returns the exact end values near 0 and 1, so no division
            // happens at the edges.
            if (position01 <= sorted[0].Position01 + 0.0001f) { return clampValue(selector(sorted[0])); }
            if (position01 >= sorted[sorted.Count - 1].Position01 - 0.0001f) { return clampValue(selector(sorted[sorted.Count - 1])); }

            for (var i = 0; i < sorted.Count - 1; i++)
            {
                var left = sorted[i];
                var right = sorted[i + 1];
                if (position01 < left.Position01 || position01 > right.Position01 + 0.0001f) { continue; }

                var span = Math.Max(0.0001f, right.Position01 - left.Position01);
                var f = (position01 - left.Position01) / span;
                var value = selector(left) + (selector(right) - selector(left)) * f;
                return clampValue(value);
            }

            return clampValue(selector(sorted[sorted.Count - 1]));
        }

        /// <summary>
        /// Endpoints never move. The forward pass pushes each interior stop to at least its
        /// predecessor plus the gap, capped at 1 − gap. The backward pass then pulls each one back
        /// below its successor, floored at the gap. For example, stops 0, 0.01, 1 become 0, 0.02,
        /// 1.
        /// </summary>
        private static void EnforceMinimumGap(List<CurveSweepProfileStop> sorted)
        {
            for (var i = 1; i < sorted.Count - 1; i++)
            {
                var prev = sorted[i - 1].Position01;
                if (sorted[i].Position01 - prev < MinStopGap01)
                {
                    sorted[i].Position01 = Math.Min(1f - MinStopGap01, prev + MinStopGap01);
                }
            }

            for (var i = sorted.Count - 2; i >= 1; i--)
            {
                var next = sorted[i + 1].Position01;
                var prev = sorted[i].Position01;
                if (next - prev < MinStopGap01)
                {
                    sorted[i].Position01 = Math.Max(MinStopGap01, next - MinStopGap01);
                }
            }
        }

        internal static Single Clamp01(Single value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        internal static Single ClampThickness(Single cm)
        {
            return Math.Max(MinThicknessCm, Math.Min(MaxThicknessCm, cm));
        }

        internal static Single ClampScale(Single percent)
        {
            return Math.Max(MinScalePercent, Math.Min(MaxScalePercent, percent));
        }
    }
}
