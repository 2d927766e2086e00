/*
 * Estimates how many copies an array will produce for three layouts: covering a sphere of a given
 * radius, spacing along an arc, or spacing along a path shape. Each count is a length or area
 * divided by a padded template spacing, then clamped by ClampCount into 2..500. The path estimate
 * relies on ShapeCurvePathSampler to turn the shape into a polyline and measure it.
 * EstimateTemplateSize reduces a set of template shapes to the single size figure the orbit and
 * path estimators take.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 阵列预估：根据分布模式（网格面 / 轨道 / 路径）及参数，估算预期要生成的份数。
    /// 仅用于 UI 上的"预估显示"。
    /// </summary>
    internal static class ArrayDistributionEstimator
    {
        private const int AbsoluteMax = 500;

        /// <summary>
        /// 网格面覆盖：球面积 4πR² ÷（间距² × 0.9）。
        /// </summary>
        internal static int EstimateMeshSurfaceCount(float referenceRadiusPt, float templateSeparationPt)
        {
            // A radius or spacing under 0.01 pt returns the 500 cap instead of dividing by a
            // near-zero spacing, so a tiny radius also reports 500 rather than a small count.
            if (referenceRadiusPt < 0.01f || templateSeparationPt < 0.01f)
            {
                return AbsoluteMax;
            }

            // Example: radius 100, spacing 20 gives 4π·10000 ≈ 125663.7 divided by 400·0.9 = 360,
            // about 349.07, which the int cast truncates to 349.
            int count = (int)(4f * (float)Math.PI * referenceRadiusPt * referenceRadiusPt
                              / (templateSeparationPt * templateSeparationPt * 0.9f));
            return ClampCount(count);
        }

        /// <summary>
        /// 轨道：floor(所用弧长 ÷（模板尺寸 × 1.05）)。
        /// </summary>
        internal static int EstimateOrbitCount(float radiusPt, float templateSizePt, float totalAngleDeg)
        {
            // These clamps keep the radius and size at least 1 pt and the angle within 1..360°, so
            // the step is never zero. Example: radius 100, size 20, 180° gives π·100 ≈ 314.16 over
            // a step of 21, so 14.96 floors to 14.
            radiusPt = Math.Max(1f, radiusPt);
            templateSizePt = Math.Max(1f, templateSizePt);
            totalAngleDeg = Math.Max(1f, Math.Min(360f, totalAngleDeg));

            float circumferenceUsed = 2f * (float)Math.PI * radiusPt * (totalAngleDeg / 360f);
            float angularStep = templateSizePt * 1.05f;
            int count = (int)Math.Floor(circumferenceUsed / angularStep);
            return ClampCount(count);
        }

        /// <summary>
        /// 路径：floor(路径折线长度 ÷（模板尺寸 × 1.08）) + 1；无法读取路径时返回 12。
        /// </summary>
        internal static int EstimateAlongPathCount(Microsoft.Office.Interop.PowerPoint.Shape pathShape, float templateSizePt)
        {
            templateSizePt = Math.Max(1f, templateSizePt);

            if (pathShape == null)
            {
                return 12;
            }

            List<(float X, float Y)> polyline;
            // The along-line distribution path, built with the template size, is tried first; the
            // open polyline's raw control points are the fallback. If both fail, the method
            // returns 12, the same as for a null shape.
            if (ShapeCurvePathSampler.TryBuildAlongLineDistributionPath(pathShape, templateSizePt, out polyline)
                || ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(pathShape, out polyline))
            {
                float totalLen = ShapeCurvePathSampler.ComputePolylineLength(polyline);
                float angularStep = templateSizePt * 1.08f;
                // The +1 counts a copy at both ends. Example: length 216, size 20 gives a step of
                // 21.6 and 10 intervals, so 11 copies.
                int count = (int)Math.Floor(totalLen / angularStep) + 1;
                return ClampCount(count);
            }

            return 12;
        }

        internal static float EstimateTemplateSize(IList<Shape> templates)
        {
            // The size is the largest width or height among non-null templates, with a floor of 2.
            // A null list returns 12, but an empty list or an all-null list returns 2.
            float maxSize = 0f;
            if (templates == null)
            {
                return 12f;
            }
            foreach (var t in templates)
            {
                if (t == null)
                {
                    continue;
                }
                maxSize = Math.Max(maxSize, Math.Max(t.Width, t.Height));
            }
            return Math.Max(2f, maxSize);
        }

        private static int ClampCount(int value)
        {
            // Results below 2 become 2 and results above 500 become 500. For example, an orbit
            // whose floor is 0 still reports 2.
            return Math.Max(2, Math.Min(AbsoluteMax, value));
        }
    }
}
