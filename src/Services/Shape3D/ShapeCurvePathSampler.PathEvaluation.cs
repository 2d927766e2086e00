/*
 * Samples 2D polylines given as (X, Y) tuples and classifies PowerPoint shapes for lathe-profile
 * and ribbon conversion. Arc-length evaluation turns a 0–1 fraction into a point by walking the
 * segments, and the tangent helper takes a central difference of two such points. The
 * horizontal-slice helpers intersect each segment with the line y = py and widen the result with
 * vertices lying within 0.75 of it. Band-radius evaluation combines three such slices and hands
 * the bounds to LatheProfileShapeSlicer. The shape predicates read Line, Fill and Type through COM
 * and turn exceptions into a fixed answer, and the center-path builder tries several extraction
 * routes in turn, smoothing whichever one succeeds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using MsoShapeType = Microsoft.Office.Core.MsoShapeType;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 自由曲线 / 轮廓路径采样。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Fails only for a null or empty path. A single point, or a path whose computed length is
        /// under 0.01, returns the first vertex for every fraction.
        /// </summary>
        internal static bool TryEvaluateAtArcLength(
            IReadOnlyList<(float X, float Y)> path,
            float normalizedLength,
            out float x,
            out float y)
        {
            x = y = 0f;
            if (path == null || path.Count == 0)
                return false;
            if (path.Count == 1)
            {
                x = path[0].X;
                y = path[0].Y;
                return true;
            }

            normalizedLength = Math.Max(0f, Math.Min(1f, normalizedLength));
            float total = ComputePolylineLength(path);
            if (total < 0.01f)
            {
                x = path[0].X;
                y = path[0].Y;
                return true;
            }

            // Example: segments of length 3 and 4 (total 7) at fraction 0.5 give target 3.5. The
            // first segment only reaches 3, the second reaches 7 >= 3.5, so u = (3.5 - 3) / 4 =
            // 0.125 along the second segment.
            float target = total * normalizedLength;
            float acc = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                float segLen = Distance(path[i - 1], path[i]);
                if (acc + segLen >= target)
                {
                    // Segments shorter than 0.001 snap to their start point instead of dividing by
                    // a near-zero length.
                    float u = segLen < 0.001f ? 0f : (target - acc) / segLen;
                    x = path[i - 1].X + (path[i].X - path[i - 1].X) * u;
                    y = path[i - 1].Y + (path[i].Y - path[i - 1].Y) * u;
                    return true;
                }

                acc += segLen;
            }

            // Reached when the summed segment lengths stay just below the target, for example
            // through float rounding at fraction 1, so the end vertex is returned.
            x = path[path.Count - 1].X;
            y = path[path.Count - 1].Y;
            return true;
        }

        /// <summary>
        /// Angle comes from atan2 over a chord from fraction -0.004 to +0.004 around the requested
        /// point, in degrees within (-180, 180], measured from +X toward +Y. Near either end the
        /// clamping makes the chord one-sided.
        /// </summary>
        internal static bool TryEvaluateTangentDegrees(
            IReadOnlyList<(float X, float Y)> path,
            float normalizedLength,
            out float degrees)
        {
            degrees = 0f;
            if (path == null || path.Count < 2)
                return false;

            const float eps = 0.004f;
            float t0 = Math.Max(0f, normalizedLength - eps);
            float t1 = Math.Min(1f, normalizedLength + eps);
            // Clamping can collapse both ends onto the same fraction only for inputs just outside
            // [0, 1]. The wider ±0.01 window is a second attempt at a usable chord.
            if (t0 == t1)
            {
                t0 = Math.Max(0f, normalizedLength - 0.01f);
                t1 = Math.Min(1f, normalizedLength + 0.01f);
            }

            if (!TryEvaluateAtArcLength(path, t0, out float x0, out float y0) ||
                !TryEvaluateAtArcLength(path, t1, out float x1, out float y1))
                return false;

            float dx = x1 - x0;
            float dy = y1 - y0;
            // Chord endpoints closer than 0.01 apart (squared 0.0001) give no reliable direction,
            // so a degenerate or zero-length path fails here.
            if (dx * dx + dy * dy < 0.0001f)
                return false;

            degrees = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            return true;
        }

        /// <summary>水平线处到轴的最大半径。</summary>
        internal static float EvaluateMaxRadiusAtY(
            IReadOnlyList<(float X, float Y)> path,
            float axisX,
            float py)
        {
            if (path == null || path.Count == 0)
                return 0f;
            float maxR = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                // The inclusive comparisons let a segment that only touches py at an endpoint
                // still count as a crossing.
                if ((a.Y <= py && b.Y >= py) || (a.Y >= py && b.Y <= py))
                {
                    float dy = b.Y - a.Y;
                    if (Math.Abs(dy) < 0.001f)
                    {
                        if (Math.Abs(a.Y - py) < 0.01f)
                        {
                            maxR = Math.Max(maxR, Math.Abs(a.X - axisX));
                            maxR = Math.Max(maxR, Math.Abs(b.X - axisX));
                        }
                        continue;
                    }

                    float u = (py - a.Y) / dy;
                    if (u < 0f || u > 1f)
                        continue;
                    float x = a.X + (b.X - a.X) * u;
                    maxR = Math.Max(maxR, Math.Abs(x - axisX));
                }
            }

            // Vertices within 0.75 vertically are also counted. This catches a sharp tip, such as
            // an apex at py + 0.5, that no segment crossing would reach.
            foreach (var v in path)
                if (Math.Abs(v.Y - py) < 0.75f)
                    maxR = Math.Max(maxR, Math.Abs(v.X - axisX));

            return maxR;
        }

        /// <summary>最近侧半径；含急楔的 U 形路径切片可能返回 0，请改用 <see cref="EvaluateMaxRadiusAtY"/>。</summary>
        internal static float EvaluateMinRadiusAtY(
            IReadOnlyList<(float X, float Y)> path,
            float axisX,
            float py)
        {
            if (path == null || path.Count == 0)
                return 0f;
            if (!TryGetHorizontalExtentsAtY(path, py, out float xMin, out float xMax))
                return 0f;
            return Math.Min(Math.Abs(xMin - axisX), Math.Abs(xMax - axisX));
        }

        internal static bool TryEvaluateBandRadii(
            IReadOnlyList<(float X, float Y)> path,
            float axisX,
            float y0,
            float y1,
            out float innerRadius,
            out float outerRadius)
        {
            // Pure forward; both entry points behave the same.
            return TryEvaluateBandRadiiFromPath(path, axisX, y0, y1, out innerRadius, out outerRadius);
        }

        /// <summary>
        /// Slices the band at 15%, 50% and 85% of its height (y0 = 0, y1 = 100 gives 15, 50, 85)
        /// and unions the horizontal extents. y0 == y1 is accepted and samples one height three
        /// times. Fails if y1 &lt; y0, no slice hits, or the union is narrower than 0.01. Success
        /// also needs an outer radius of at least 0.8.
        /// </summary>
        internal static bool TryEvaluateBandRadiiFromPath(
            IReadOnlyList<(float X, float Y)> path,
            float axisX,
            float y0,
            float y1,
            out float innerRadius,
            out float outerRadius)
        {
            innerRadius = 0f;
            outerRadius = 0f;
            if (path == null || path.Count < 2 || y1 < y0)
                return false;

            float mid = (y0 + y1) * 0.5f;
            float[] samples = new[]
            {
                y0 + (y1 - y0) * 0.15f,
                mid,
                y1 - (y1 - y0) * 0.15f,
            };
            bool any = false;
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            foreach (float sy in samples)
            {
                if (!TryGetHorizontalExtentsAtY(path, sy, out float a, out float b))
                    continue;
                any = true;
                xMin = Math.Min(xMin, a);
                xMax = Math.Max(xMax, b);
            }

            if (!any || xMax - xMin < 0.01f)
                return false;

            LatheProfileShapeSlicer.ComputeRadiiFromBounds(axisX, xMin, xMax - xMin, out innerRadius, out outerRadius);
            return outerRadius >= 0.8f;
        }

        /// <summary>
        /// True means the path only traces the shape's box rather than a real outline. Null input,
        /// fewer than 4 points and any COM exception all count as approximate.
        /// </summary>
        internal static bool IsApproximateBBoxOutline(IReadOnlyList<(float X, float Y)> path, Shape shape)
        {
            if (path == null || shape == null || path.Count < 4)
                return true;

            try
            {
                float left = shape.Left;
                float right = left + shape.Width;
                float top = shape.Top;
                float bottom = top + shape.Height;
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                bool allEdges = true;
                foreach (var p in path)
                {
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                    // A point within 2.5 of any one of the four box lines counts as on an edge.
                    // One interior point clears allEdges.
                    if (Math.Abs(p.X - left) < 2.5f || Math.Abs(p.X - right) < 2.5f ||
                        Math.Abs(p.Y - top) < 2.5f || Math.Abs(p.Y - bottom) < 2.5f)
                        continue;
                    allEdges = false;
                }

                if (allEdges)
                    return true;

                float spanW = maxX - minX;
                float spanH = maxY - minY;
                // Second test: the points' span matches the box size and their top-left corner is
                // within 2.5 of the box corner. This also classes an ellipse inscribed in the box
                // as approximate, even though its points leave the edges.
                if (Math.Abs(spanW - shape.Width) < 2.5f && Math.Abs(spanH - shape.Height) < 2.5f &&
                    Math.Abs(minX - left) < 2.5f && Math.Abs(minY - top) < 2.5f)
                    return true;
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>真实高保真轮廓（非整框矩形/椭圆近似）。</summary>
        internal static bool IsHighFidelityOutlinePath(IReadOnlyList<(float X, float Y)> path, Shape shape)
        {
            if (path == null || path.Count < 3)
                return false;
            return !IsApproximateBBoxOutline(path, shape);
        }

        /// <summary>线段/网格与水平线的交点全集 X；线化轮廓常得数百点，必须求极值而非补间首尾。</summary>
        internal static bool TryGetHorizontalExtentsAtY(
            IReadOnlyList<(float X, float Y)> path,
            float py,
            out float xMin,
            out float xMax)
        {
            xMin = xMax = 0f;
            if (path == null || path.Count == 0)
                return false;

            bool any = false;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                if (!TryIntersectSegmentAtY(a, b, py, out float ix))
                    continue;
                if (!any)
                {
                    xMin = xMax = ix;
                    any = true;
                }
                else
                {
                    xMin = Math.Min(xMin, ix);
                    xMax = Math.Max(xMax, ix);
                }
            }

            // Vertices within 0.75 of py widen the extents, so a slice through a rounded tip is
            // not lost between samples.
            foreach (var v in path)
            {
                if (Math.Abs(v.Y - py) > 0.75f)
                    continue;
                if (!any)
                {
                    xMin = xMax = v.X;
                    any = true;
                }
                else
                {
                    xMin = Math.Min(xMin, v.X);
                    xMax = Math.Max(xMax, v.X);
                }
            }

            // A slice that hits only one X, such as touching an apex, returns false even though it
            // found crossings.
            return any && Math.Abs(xMax - xMin) > 0.01f;
        }

        /// <summary>
        /// Linear interpolation along the segment. A near-flat segment (|dy| &lt; 0.001) only
        /// matches when it lies within 0.01 of py, and then reports its midpoint.
        /// </summary>
        private static bool TryIntersectSegmentAtY(
            (float X, float Y) a,
            (float X, float Y) b,
            float py,
            out float x)
        {
            x = 0f;
            if ((a.Y <= py && b.Y >= py) || (a.Y >= py && b.Y <= py))
            {
                float dy = b.Y - a.Y;
                if (Math.Abs(dy) < 0.001f)
                {
                    if (Math.Abs(a.Y - py) < 0.01f)
                    {
                        x = (a.X + b.X) * 0.5f;
                        return true;
                    }
                    return false;
                }

                float u = (py - a.Y) / dy;
                if (u < 0f || u > 1f)
                    return false;
                x = a.X + (b.X - a.X) * u;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts strict sign changes of x - axisX between neighbouring vertices. A vertex exactly
        /// on the axis makes the product zero, so x = -1, 0, 1 counts 0 crossings.
        /// </summary>
        internal static int CountAxisCrossings(IReadOnlyList<(float X, float Y)> path, float axisX)
        {
            if (path == null || path.Count < 2)
                return 0;
            int crossings = 0;
            for (int i = 1; i < path.Count; i++)
            {
                float dA = path[i - 1].X - axisX;
                float dB = path[i].X - axisX;
                if (dA * dB < 0f)
                    crossings++;
            }

            return crossings;
        }

        /// <summary>
        /// Obvious solid bodies never qualify. Line endpoints at least 0.35 apart qualify at once.
        /// Otherwise the control points need at least 2 entries, must not form a closed polyline,
        /// and must be at least 4 long.
        /// </summary>
        internal static bool IsOpenPathCandidate(Shape shape)
        {
            if (shape == null || IsObviousSolidBody(shape))
                return false;

            if (TryGetLineSlideEndpoints(shape, out float ax, out float ay, out float bx, out float by) &&
                Distance((ax, ay), (bx, by)) >= 0.35f)
                return true;

            if (!TryExtractControlPoints(shape, out var pts) || pts.Count < 2)
                return false;

            if (IsClosedPolyline(pts))
                return false;

            float len = ComputePolylineLength(pts);
            return len >= 4f;
        }

        /// <summary>仅线条/连接线或「线条+无填充」——绝非有填充的薄封闭区域。</summary>
        internal static bool IsStrokeOnlyLineLike(Shape shape)
        {
            if (shape == null || IsObviousSolidBody(shape))
                return false;
            if (IsLineOrConnectorShape(shape))
                return true;
            if (IsInkLikeOpenPath(shape))
                return true;
            if (TryHasVisibleLineStroke(shape) && TryIsExplicitNoFillShape(shape))
                return true;
            // Shapes that are not open-path candidates survive only as short stroke-only
            // freeforms. Candidates that have a visible fill are rejected.
            if (!IsOpenPathCandidate(shape))
            {
                if (!TryIsShortStrokeOnlyOpenPath(shape))
                    return false;
            }
            else if (TryHasVisibleFillOnShape(shape))
                return false;

            // Final gate through dynamic COM: a visible line, or failing that a freeform type,
            // qualifies. Any COM error gives false.
            try
            {
                dynamic s = shape;
                if ((int)s.Line.Visible == (int)MsoTriState.msoTrue)
                    return true;
                return (int)s.Type == (int)MsoShapeType.msoFreeform;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>是否带可见线条。</summary>
        internal static bool TryHasVisibleLineStroke(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic line = shape.Line;
                return (int)line.Visible == (int)MsoTriState.msoTrue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only an explicit msoFalse counts as no fill. Mixed states and exceptions give false.
        /// </summary>
        private static bool TryIsExplicitNoFillShape(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic fill = shape.Fill;
                return (int)fill.Visible == (int)MsoTriState.msoFalse;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>开放笔迹路径（有可见填充）。</summary>
        internal static bool IsInkLikeOpenPath(Shape shape)
        {
            if (shape == null || IsObviousSolidBody(shape) || !IsOpenPathCandidate(shape))
                return false;
            if (!TryHasVisibleFillOnShape(shape))
                return false;
            if (IsFilledLatheProfileCandidate(shape))
                return false;

            // Spans are clamped to at least 0.5 so a flat box still yields positive ratios.
            TryGetShapeSlideAxisBounds(shape, out float left, out float top, out float right, out float bottom);
            float w = Math.Max(0.5f, right - left);
            float h = Math.Max(0.5f, bottom - top);
            float minSpan = Math.Min(w, h);
            float maxSpan = Math.Max(w, h);

            if (TryExtractControlPoints(shape, out var pts) && pts.Count >= 2 && !IsClosedPolyline(pts))
            {
                float len = ComputePolylineLength(pts);
                if (len >= 4f && maxSpan >= 2f && len >= maxSpan * 1.6f && minSpan <= maxSpan * 0.55f)
                    return true;
            }

            // The rebuilt ink path is sampled at the shape's thinner span, with a floor of 4. It
            // must stay open and be at least 1.4 times the longer span.
            float ribbonForSample = Math.Max(4f, minSpan);
            if (TryBuildInkMatchedFreeformPath(shape, ribbonForSample, out var inkPath, out _))
            {
                if (inkPath != null && inkPath.Count >= 3 && !IsClosedPolyline(inkPath))
                {
                    float len = ComputePolylineLength(inkPath);
                    if (len >= 4f && len >= maxSpan * 1.4f)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads freeform nodes directly. The 0.35 minimum length is much lower than the 4 that
        /// IsOpenPathCandidate needs, so tiny strokes still qualify.
        /// </summary>
        private static bool TryIsShortStrokeOnlyOpenPath(Shape shape)
        {
            try
            {
                dynamic s = shape;
                if ((int)s.Type != (int)MsoShapeType.msoFreeform)
                    return false;
                var nodes = new List<(float X, float Y)>();
                if (!TryReadFreeformNodes(shape, nodes) || nodes.Count < 2)
                    return false;
                if (IsClosedPolyline(nodes))
                    return false;
                float len = ComputePolylineLength(nodes);
                return len >= 0.35f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>多路径中选最可能是「母线/轮廓」的一条。</summary>
        internal static Shape PickBestLatheProfileShape(IEnumerable<Shape> roots, bool excludeAxisLines)
        {
            // An IList is reused and any other sequence is copied once, so axis counting and the
            // leaf walk can both iterate it. Null roots give zero axes and no candidates.
            var list = roots as IList<Shape> ?? (roots != null ? new List<Shape>(roots) : null);
            int axisCount = list == null ? 0 : CollectVerticalAxisLineCandidates(list).Count;
            Shape best = null;
            float bestArea = 0f;
            foreach (var root in list ?? System.Array.Empty<Shape>())
            {
                foreach (var leaf in EnumerateLeafShapes(root))
                {
                    if (excludeAxisLines && ShouldExcludeAsAxisWhenPickingProfile(leaf, axisCount))
                        continue;
                    if (!IsFilledLatheProfileCandidate(leaf))
                        continue;
                    float area = Math.Max(1f, leaf.Width) * Math.Max(1f, leaf.Height);
                    if (area <= bestArea)
                        continue;
                    bestArea = area;
                    best = leaf;
                }
            }

            return best ?? PickBestOpenPath(roots, excludeAxisLines);
        }

        /// <summary>
        /// Tries the ink-matched freeform, then the validated open polyline, then fixed-step
        /// polyline sampling, then the line endpoints. The first source with at least 2 points is
        /// smoothed and returned with its label.
        /// </summary>
        internal static bool TryBuildCenterPathForLineConvert(
            Shape shape,
            float templateSizePt,
            float ribbonWidthPt,
            out List<(float X, float Y)> slidePoints,
            out string sourceLabel)
        {
            slidePoints = null;
            sourceLabel = null;
            // Uses the open-path leaf when EnsureOpenPathLeaf finds one and otherwise keeps the
            // given shape.
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            templateSizePt = Math.Max(4f, templateSizePt);
            ribbonWidthPt = Math.Max(0.75f, ribbonWidthPt);

            if (TryBuildInkMatchedFreeformPath(shape, templateSizePt, out slidePoints, out sourceLabel) &&
                slidePoints is { Count: >= 2 })
            {
                slidePoints = RefineOpenPathForSmoothRibbon(slidePoints, ribbonWidthPt);
                return slidePoints != null && slidePoints.Count >= 2;
            }

            if (TryBuildValidatedOpenPathPolyline(shape, templateSizePt, out slidePoints, out sourceLabel) &&
                slidePoints is { Count: >= 2 })
            {
                slidePoints = RefineOpenPathForSmoothRibbon(slidePoints, ribbonWidthPt);
                return slidePoints != null && slidePoints.Count >= 2;
            }

            // Step is 8% of the template size with a floor of 0.45. A template of 20 gives 1.6,
            // and the minimum template of 4 gives 0.32, raised to 0.45.
            float step = Math.Max(0.45f, templateSizePt * 0.08f);
            if (TrySampleOpenPolylinePath(shape, step, out slidePoints) && slidePoints is { Count: >= 2 })
            {
                sourceLabel = "折线采样";
                slidePoints = RefineOpenPathForSmoothRibbon(slidePoints, ribbonWidthPt);
                return slidePoints != null && slidePoints.Count >= 2;
            }

            if (TryGetLineSlideEndpoints(shape, out float ax, out float ay, out float bx, out float by))
            {
                slidePoints = RefineOpenPathForSmoothRibbon(ResampleSegment((ax, ay), (bx, by), step), ribbonWidthPt);
                sourceLabel = "端点";
                return slidePoints != null && slidePoints.Count >= 2;
            }

            // Resets the outputs because earlier failed attempts may have written into them.
            slidePoints = null;
            sourceLabel = null;
            return false;
        }

        /// <summary>
        /// 母线 PPT 里常是带急转折的锯齿 freeform；直接用折线旋转会近似成圆台，
        /// 这里把控制点做一次 Catmull-Rom 细化，让曲面观感更接近原图。
        /// </summary>
        internal static List<(float X, float Y)> RefineOpenPathForSmoothRibbon(
            IReadOnlyList<(float X, float Y)> path,
            float ribbonWidthPt)
        {
            if (path == null || path.Count < 2)
                return null;

            ribbonWidthPt = Math.Max(0.75f, ribbonWidthPt);
            float targetStep = Math.Max(0.12f, Math.Min(0.30f, ribbonWidthPt * 0.18f));
            var smoothed = SampleCatmullInkPath(path, targetStep);
            if (smoothed != null && smoothed.Count >= 2)
                return smoothed;

            // When smoothing yields fewer than 2 points, a copy of the input is returned instead.
            return new List<(float X, float Y)>(path);
        }
    }
}
