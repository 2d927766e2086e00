/*
 * Turns a PowerPoint path shape into an ordered list of slide-coordinate points and places that
 * list against the shape. Each cubic segment gets its control points from the node's stored
 * handles, or from a reflected smooth handle, Catmull-Rom tangents or thirds of the chord. The
 * segment samplers then append points to a shared sink list and drop points that land too close to
 * the last one kept. The builders reduce a group to one open-path leaf and try the richer path
 * sources before the cruder ones. Calibration, anchor sync and the flatness check compare a
 * polyline with the shape's slide-axis box and may translate or replace it in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 从曲线路径形状采样有序中心线（幻灯片坐标）。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Catmull-Rom→Bezier：
        /// CP1 = P0 + (P3 − P(i−1))/6，CP2 = P3 − (P(i+1) − P0)/6。
        /// </summary>
        private static void CatmullRomSegmentToBezier(
            (float X, float Y) pPrev,
            (float X, float Y) p0,
            (float X, float Y) p3,
            (float X, float Y) pNext,
            out (float X, float Y) p1,
            out (float X, float Y) p2)
        {
            // A uniform Catmull-Rom tangent at P0 is (P3 − Pprev)/2, and a Bezier handle is one
            // third of the tangent, which gives the /6. For example, with Pprev=(0,0), P0=(10,0),
            // P3=(20,0) and Pnext=(30,0), P1=(13.33,0) and P2=(16.67,0), so evenly spaced points
            // on a straight line yield evenly spaced handles.
            p1 = (
                p0.X + (p3.X - pPrev.X) / 6f,
                p0.Y + (p3.Y - pPrev.Y) / 6f);
            // The mirror of P1: the tangent at P3 runs from P0 to Pnext and is subtracted, so the
            // handle sits before P3 along the direction of travel.
            p2 = (
                p3.X - (pNext.X - p0.X) / 6f,
                p3.Y - (pNext.Y - p0.Y) / 6f);
        }

        /// <summary>平滑编辑类型：EditingType 2 和 3。</summary>
        private static bool IsSmoothEditing(int editingType) =>
            editingType == 2 || editingType == 3;

        /// <summary>
        /// Control1/2 可能写反；选与 P0/P3 距离之和更小的一对。
        /// </summary>
        private static void OrderBezierControls(
            (float X, float Y) p0, (float X, float Y) p3,
            (float X, float Y) cA, (float X, float Y) cB,
            out (float X, float Y) p1, out (float X, float Y) p2)
        {
            // The pairing with the smaller summed handle-to-anchor distance wins, and a tie keeps
            // the order given. For example, with P0=(0,0), P3=(10,0), cA=(9,1) and cB=(1,1), the
            // given pairing costs about 18.1 and the swapped one about 2.8, so cB becomes P1.
            if (Distance(cA, p0) + Distance(cB, p3) <=
                Distance(cB, p0) + Distance(cA, p3))
            {
                p1 = cA;
                p2 = cB;
                return;
            }
            p1 = cB;
            p2 = cA;
        }

        /// <summary>
        /// Same resolution with no neighbours, so a Catmull-Rom fallback uses P0 and P3 as their
        /// own neighbours.
        /// </summary>
        private static void ResolveCubicControls(
            Shape shape,
            ParsedFreeformNode prev,
            ParsedFreeformNode curr,
            FreeformNodeCoordMode mode,
            (float X, float Y) p0,
            (float X, float Y) p3,
            out (float X, float Y) p1,
            out (float X, float Y) p2) =>
            ResolveCubicControls(shape, prev, curr, mode, p0, p3, null, null, out p1, out p2);

        /// <summary>
        /// Resolves the two inner Bezier controls for the segment from P0 to P3 from the current
        /// node's stored handles. The order of preference is both handles, then only Control2, then
        /// only Control1, then a reflection of the previous smooth handle, then Catmull-Rom when
        /// ShouldInterpolateAsCurve agrees, and finally straight chord thirds. The first rule that
        /// applies returns.
        /// </summary>
        private static void ResolveCubicControls(
            Shape shape,
            ParsedFreeformNode prev,
            ParsedFreeformNode curr,
            FreeformNodeCoordMode mode,
            (float X, float Y) p0,
            (float X, float Y) p3,
            (float X, float Y)? neighborBefore,
            (float X, float Y)? neighborAfter,
            out (float X, float Y) p1,
            out (float X, float Y) p2)
        {
            // Both handles are stored, so they are converted to slide space and then paired with
            // the nearer anchor, because their stored order is not relied on.
            if (curr.SegControl1Local.HasValue &&
                curr.SegControl2Local.HasValue)
            {
                var c1 = ConvertNodeLocal(
                    shape, curr.SegControl1Local.Value.X, curr.SegControl1Local.Value.Y, mode);
                var c2 = ConvertNodeLocal(
                    shape, curr.SegControl2Local.Value.X, curr.SegControl2Local.Value.Y, mode);
                OrderBezierControls(p0, p3, c1, c2, out p1, out p2);
                return;
            }

            // Only the incoming handle at P3 is known. P1 comes from reflecting the previous
            // node's smooth handle when that is possible.
            if (curr.SegControl2Local.HasValue)
            {
                p2 = ConvertNodeLocal(
                    shape, curr.SegControl2Local.Value.X, curr.SegControl2Local.Value.Y, mode);
                if (TryReflectSmoothOutgoing(shape, prev, mode, p0, out p1))
                {
                    return;
                }

                // No reflection is available, so P1 goes one third along the chord. For example,
                // P0=(0,0) and P3=(30,0) give P1=(10,0).
                p1 = (
                    p0.X + (p3.X - p0.X) / 3f,
                    p0.Y + (p3.Y - p0.Y) / 3f);
                return;
            }

            if (curr.SegControl1Local.HasValue)
            {
                p1 = ConvertNodeLocal(
                    shape, curr.SegControl1Local.Value.X, curr.SegControl1Local.Value.Y, mode);
                // Only P1 is known, so P2 falls back to two thirds of the chord from P0. This keeps
                // the segment's end direction arriving from P0.
                p2 = (
                    p3.X - (p3.X - p0.X) / 3f,
                    p3.Y - (p3.Y - p0.Y) / 3f);
                return;
            }

            // No handles are stored on the current node, but a smooth previous node still sets the
            // outgoing direction. P2 falls back to the two-thirds chord point.
            if (TryReflectSmoothOutgoing(shape, prev, mode, p0, out p1))
            {
                p2 = (
                    p3.X - (p3.X - p0.X) / 3f,
                    p3.Y - (p3.Y - p0.Y) / 3f);
                return;
            }

            // Missing neighbours default to the endpoints. For example, P0=(0,0), P3=(12,0) and no
            // neighbours give P1=(2,0) and P2=(10,0), one sixth in from each end.
            if (ShouldInterpolateAsCurve(prev, curr))
            {
                var pPrev = neighborBefore ?? p0;
                var pNext = neighborAfter ?? p3;
                CatmullRomSegmentToBezier(pPrev, p0, p3, pNext, out p1, out p2);
                return;
            }

            // With handles at one and two thirds of the chord, the cubic traces the straight chord
            // at uniform parameter speed.
            p1 = (
                p0.X + (p3.X - p0.X) / 3f,
                p0.Y + (p3.Y - p0.Y) / 3f);
            p2 = (
                p3.X - (p3.X - p0.X) / 3f,
                p3.Y - (p3.Y - p0.Y) / 3f);
        }

        /// <summary>
        /// Mirrors the previous node's Control2 through the anchor (outgoing = 2·anchor − handle)
        /// so that a smooth node keeps a continuous tangent. For example, anchor (10,10) and handle
        /// (7,10) give (13,10). It applies only when prev exists, has editing type 2 or 3, and
        /// stores Control2; otherwise it returns false with a default output.
        /// </summary>
        private static bool TryReflectSmoothOutgoing(
            Shape shape,
            ParsedFreeformNode prev,
            FreeformNodeCoordMode mode,
            (float X, float Y) anchorSlide,
            out (float X, float Y) outgoing)
        {
            outgoing = default;
            if (prev == null || !IsSmoothEditing(prev.EditingType) || !prev.SegControl2Local.HasValue)
            {
                return false;
            }
            var prevSlide = ConvertNodeLocal(
                shape,
                prev.SegControl2Local.Value.X,
                prev.SegControl2Local.Value.Y,
                mode);
            outgoing = (
                2f * anchorSlide.X - prevSlide.X,
                2f * anchorSlide.Y - prevSlide.Y);
            return true;
        }

        private static (float X, float Y) ConvertNodeLocal(
            Shape shape,
            float localX,
            float localY,
            FreeformNodeCoordMode mode)
        {
            // Node coordinates may already be on the slide, may be offsets from the shape's
            // slide-axis top-left, or may be shape-local.
            // Unknown modes are handled as shape-local.
            switch (mode)
            {
                case FreeformNodeCoordMode.DirectSlide:
                    return (localX, localY);

                case FreeformNodeCoordMode.ShapeOriginOffset:
                {
                    // If the bounds cannot be read, left and top stay 0, so the offsets are then
                    // used as they stand.
                    TryGetShapeSlideAxisBounds(shape, out var left, out var top, out _, out _);
                    return (left + localX, top + localY);
                }

                case FreeformNodeCoordMode.LocalTransform:
                default:
                    LocalToSlide(shape, localX, localY, out var sx, out var sy);
                    return (sx, sy);
            }
        }

        /// <summary>
        /// The step count comes from the distance between the two inner Catmull-Rom points, with at
        /// least 3 steps. For example, spacing 2 and a span of 7 give ceil(3.5)=4 steps at t = 0,
        /// 0.25, 0.5, 0.75 and 1. The point at t=0 is skipped once the sink holds points. Any point
        /// within 0.2·spacing (0.4 here) of the last kept point is dropped.
        /// </summary>
        private static void AppendResampledCatmullSegment(
            List<(float X, float Y)> sink,
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float spacingPt)
        {
            var controlSpan = Distance(p1, p2);
            var steps = Math.Max(3, (int)Math.Ceiling(controlSpan / spacingPt));
            for (var s = 0; s <= steps; s++)
            {
                if (sink.Count > 0 && s == 0)
                {
                    continue;
                }

                var t = (float)s / steps;
                var pt = EvaluateCatmullRom(p0, p1, p2, p3, t);
                if (sink.Count == 0 ||
                    Distance(sink[sink.Count - 1], pt) > spacingPt * 0.2f)
                {
                    sink.Add(pt);
                }
            }
        }

        /// <summary>
        /// Appends the resampled straight segment. Its drop threshold is looser, at 0.25·spacing,
        /// so closely spaced duplicates at joints are discarded.
        /// </summary>
        private static void AppendResampledLine(
            List<(float X, float Y)> sink,
            (float X, float Y) a,
            (float X, float Y) b,
            float spacingPt)
        {
            foreach (var pt in ResampleSegment(a, b, spacingPt))
            {
                if (sink.Count == 0 ||
                    Distance(sink[sink.Count - 1], pt) > spacingPt * 0.25f)
                {
                    sink.Add(pt);
                }
            }
        }

        /// <summary>
        /// The length of the control polygon is never shorter than the curve, so dividing it by the
        /// spacing gives enough steps. For example, collinear controls 10 apart with spacing 4 give
        /// a span of 30 and 8 steps. The rules for skipping t=0 and for near-duplicates match the
        /// Catmull-Rom appender.
        /// </summary>
        private static void AppendResampledCubic(
            List<(float X, float Y) > sink,
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float spacingPt)
        {
            var controlSpan =
                Distance(p0, p1) + Distance(p1, p2) + Distance(p2, p3);
            var steps = Math.Max(3, (int)Math.Ceiling(controlSpan / spacingPt));
            for (var s = 0; s <= steps; s++)
            {
                if (sink.Count > 0 && s == 0)
                {
                    continue;
                }
                var t = (float)s / steps;
                var pt = EvaluateCubicBezier(p0, p1, p2, p3, t);
                if (sink.Count == 0 ||
                    Distance(sink[sink.Count - 1], pt) > spacingPt * 0.2f)
                {
                    sink.Add(pt);
                }
            }
        }

        /// <summary>
        /// Bernstein form of a cubic Bezier: t=0 returns P0 and t=1 returns P3. At t=0.5 the
        /// weights are 1/8, 3/8, 3/8 and 1/8.
        /// </summary>
        private static (float X, float Y) EvaluateCubicBezier(
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float t)
        {
            var u = 1f - t;
            var u2 = u * u;
            var u3 = u2 * u;
            var t2 = t * t;
            var t3 = t2 * t;
            return (
                u3 * p0.X + 3f * u2 * t * p1.X + 3f * u * t2 * p2.X + t3 * p3.X,
                u3 * p0.Y + 3f * u2 * t * p1.Y + 3f * u * t2 * p2.Y + t3 * p3.Y);
        }

        /// <summary>
        /// Reads node coordinates into rows. A 2-D array gives one (X, Y) per row, taken from its
        /// first two columns, or the same column twice if only one exists. Any other value is
        /// parsed as a single point. The rows list is never null, and the method returns true only
        /// when at least one point was collected.
        /// </summary>
        private static bool TryParseNodePointRows(
            object points,
            out List<(float X, float Y)> rows)
        {
            rows = new List<(float X, float Y)>();
            if (points == null)
            {
                return false;
            }

            // .NET 2D array: Array.GetValue(row, col) is valid; points[i] throws IndexOutOfRange.
            if (points is Array arr && arr.Rank == 2)
            {
                // The bounds come from the array itself because arrays marshalled from COM may
                // start at 1 instead of 0.
                var row0 = arr.GetLowerBound(0);
                var row1 = arr.GetUpperBound(0);
                for (var r = row0; r <= row1; r++)
                {
                    try
                    {
                        var c0 = arr.GetLowerBound(1);
                        var c1 = c0 + 1 <= arr.GetUpperBound(1) ? c0 + 1 : c0;
                        var x = Convert.ToSingle(arr.GetValue(r, c0));
                        var y = Convert.ToSingle(arr.GetValue(r, c1));
                        AppendUniquePoint(rows, x, y);
                    }
                    catch
                    {
                        /* skip row */
                    }
                }
                return rows.Count > 0;
            }

            if (TryParseNodePoints(points, out var fx, out var fy))
            {
                rows.Add((fx, fy));
                return true;
            }

            return false;
        }

        /// <summary>
        /// 形状是否位于 PowerPoint 组合内。
        /// </summary>
        internal static bool IsInsideGroup(Shape shape)
        {
            // A missing shape, or any exception while reading ParentGroup, counts as not grouped.
            if (shape == null)
            {
                return false;
            }

            try
            {
                return shape.ParentGroup != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 取路径在幻灯片上的第一锚点（墨水紧包围盒左上角 P0）。
        /// 注意：不能用 TryGetShapeSlideAxisBounds 的 Left/Top（外框角，未必是路径第一点）。
        /// </summary>
        internal static bool TryGetPathInkAnchorOnSlide(Shape shape, out float x, out float y)
        {
            // Looks for the start anchor in order: the first point of the ink-matched path, which
            // is accepted without a bounds check, then the first freeform node, then the first
            // line endpoint, then the first raw node. Each later source is accepted only if its
            // point passes IsPointNearShapeBounds with factor 0.4. The size reference given to the
            // ink matcher is the larger side of the shape, with a floor of 4.
            x = y = 0f;
            shape = EnsureOpenPathLeaf(shape);
            if (shape == null)
            {
                return false;
            }

            var sizeRef = Math.Max(4f, Math.Max(shape.Width, shape.Height));
            if (TryBuildInkMatchedFreeformPath(shape, sizeRef, out var inkMatched, out _) &&
                inkMatched != null &&
                inkMatched.Count > 0)
            {
                x = inkMatched[0].X;
                y = inkMatched[0].Y;
                return true;
            }

            TryGetShapeSlideAxisBounds(shape, out var left, out var top, out var right, out var bottom);

            if (TryIsFreeformShape(shape))
            {
                var freeformAnchors = new List<(float X, float Y)>();
                if (TryReadFreeformNodes(shape, freeformAnchors) &&
                    freeformAnchors.Count > 0 &&
                    IsPointNearShapeBounds(
                        freeformAnchors[0].X,
                        freeformAnchors[0].Y,
                        left,
                        top,
                        right,
                        bottom,
                        0.4f))
                {
                    x = freeformAnchors[0].X;
                    y = freeformAnchors[0].Y;
                    return true;
                }
            }

            // The first line endpoint is read only when TryReadLineEndpoints succeeds.
            var lineEnds = new List<(float X, float Y)>();
            if (TryReadLineEndpoints(shape, lineEnds) &&
                IsPointNearShapeBounds(lineEnds[0].X, lineEnds[0].Y, left, top, right, bottom, 0.4f))
            {
                x = lineEnds[0].X;
                y = lineEnds[0].Y;
                return true;
            }

            if (TryCollectFreeformRawNodes(shape, out var raw) &&
                raw.Count > 0 &&
                IsPointNearShapeBounds(raw[0].X, raw[0].Y, left, top, right, bottom, 0.4f))
            {
                x = raw[0].X;
                y = raw[0].Y;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 平移路径，使起点对齐「墨水紧包围盒左上角 P0」。
        /// </summary>
        internal static bool TrySyncPathOriginToInkAnchor(Shape shape, List<(float X, float Y)> path)
        {
            // Shifts the whole path so that its start lands on the ink anchor, but only when the
            // move is plausible. The path must have at least two points, and the anchor must lie
            // near the shape box.
            if (shape == null || path == null || path.Count < 2)
            {
                return false;
            }

            TryGetShapeSlideAxisBounds(shape, out var shapeLeft, out var shapeTop, out var shapeRight, out var shapeBottom);

            float anchorX;
            float anchorY;
            if (!TryGetPathInkAnchorOnSlide(shape, out anchorX, out anchorY))
            {
                return false;
            }

            if (!TryEvaluateAtArcLength(path, 0f, out var sampleX, out var sampleY))
            {
                return false;
            }

            if (!IsPointNearShapeBounds(anchorX, anchorY, shapeLeft, shapeTop, shapeRight, shapeBottom, 0.4f))
            {
                return false;
            }

            // Shifts under 1.5 pt (|dx|+|dy|) are not worth applying and return false.
            var dx = anchorX - sampleX;
            var dy = anchorY - sampleY;
            if (Math.Abs(dx) + Math.Abs(dy) < 1.5f)
            {
                return false;
            }

            // If the current start already sits near the box, a large jump is refused. For
            // example, a 100×40 shape gives maxStretch 100, so shifts over 35 pt are rejected. The
            // floor of 8 keeps the limit for tiny shapes.
            var maxStretch = Math.Max(8f, Math.Max(shapeRight - shapeLeft, shapeBottom - shapeTop));
            if (IsPointNearShapeBounds(sampleX, sampleY, shapeLeft, shapeTop, shapeRight, shapeBottom, 0.4f) &&
                Math.Abs(dx) + Math.Abs(dy) > maxStretch * 0.35f)
            {
                return false;
            }

            // The shifted start must also land near the box. Otherwise nothing moves.
            if (!IsPointNearShapeBounds(
                    sampleX + dx,
                    sampleY + dy,
                    shapeLeft,
                    shapeTop,
                    shapeRight,
                    shapeBottom,
                    0.4f))
            {
                return false;
            }

            // Translates in place, so the caller's list is changed.
            for (var i = 0; i < path.Count; i++)
            {
                var pt = path[i];
                path[i] = (pt.X + dx, pt.Y + dy);
            }

            return true;
        }

        /// <summary>
        /// 路径垂直行程相对形状过扁时，改用开放路径采样结果（若其更高）。
        /// </summary>
        private static void TryPromoteCatmullIfPathTooFlat(
            Shape pathShape,
            float spacingPt,
            float shapeLeft,
            float shapeTop,
            float shapeRight,
            float shapeBottom,
            ref List<(float X, float Y)> path,
            ref string sourceLabel)
        {
            // Replaces a path that is too flat with the open-path sample when that sample is
            // taller. Shapes shorter than 20 pt are skipped because a flat path is expected there.
            if (pathShape == null || path == null || path.Count < 2)
            {
                return;
            }

            var shapeH = Math.Max(1f, shapeBottom - shapeTop);
            if (shapeH < 20f)
            {
                return;
            }

            ComputePolylineBounds(path, out var pathLeft, out var pathTop, out var pathRight, out var pathBottom);
            var pathH = Math.Max(1f, pathBottom - pathTop);
            // 垂直行程至少应覆盖外接高度的 ~28%
            if (pathH >= shapeH * 0.28f)
            {
                return;
            }

            if (!TrySampleOpenPath(pathShape, spacingPt, out var catmull) || catmull == null || catmull.Count < 2)
            {
                return;
            }

            // Calibration may translate catmull in place before it is measured. Translation does
            // not change its height.
            TryCalibratePathPolylineToShape(pathShape, catmull, out var calibrated);
            ComputePolylineBounds(catmull, out var cLeft, out var cTop, out var cRight, out var cBottom);
            var cH = cBottom - cTop;
            // The fallback must be more than 5% taller, so with pathH=20 it needs over 21 pt. This
            // keeps near-equal results from swapping.
            if (cH <= pathH * 1.05f)
            {
                return;
            }

            path = catmull;
            // The source label records the substitution by appending it to an existing label, or
            // by setting one if none exists.
            sourceLabel = string.IsNullOrEmpty(sourceLabel)
                ? "Catmull-Rom(纠正)"
                : sourceLabel + "→Catmull";
        }

        /// <summary>
        /// Returns a fit score in (0, 1], or 0 for fewer than two points, built from multiplicative
        /// penalties. A path flatter than 22% of a shape taller than 24 pt scores ×0.2, and one
        /// narrower than 42% of the shape scores ×0.55. Both together give 0.11.
        /// </summary>
        private static float ScorePathGeometryFit(
            IReadOnlyList<(float X, float Y)> path,
            float left,
            float top,
            float right,
            float bottom)
        {
            if (path == null || path.Count < 2)
            {
                return 0f;
            }

            ComputePolylineBounds(path, out var pathLeft, out var pathTop, out var pathRight, out var pathBottom);
            var shapeW = Math.Max(1f, right - left);
            var shapeH = Math.Max(1f, bottom - top);
            var pathW = Math.Max(1f, pathRight - pathLeft);
            var pathH = Math.Max(1f, pathBottom - pathTop);

            var score = 1f;
            if (shapeH > 24f && pathH < shapeH * 0.22f)
            {
                score *= 0.2f;
            }

            if (pathW < shapeW * 0.42f)
            {
                score *= 0.55f;
            }

            return score;
        }

        /// <summary>
        /// 把路径整体平移，使其覆盖形状占位盒。
        /// 已与占位盒重叠则跳过。
        /// </summary>
        internal static bool TryCalibratePathPolylineToShape(
            Shape shape,
            List<(float X, float Y)> path,
            out bool calibrated)
        {
            // Returns true whenever the inputs are valid. The calibrated flag is true only when
            // points were actually moved. The path is translated so that its box's top-left
            // matches the shape's top-left.
            calibrated = false;
            if (shape == null || path == null || path.Count < 2)
            {
                return false;
            }

            ComputePolylineBounds(path, out var pathLeft, out var pathTop, out var pathRight, out var pathBottom);
            TryGetShapeSlideAxisBounds(shape, out var shapeLeft, out var shapeTop, out var shapeRight, out var shapeBottom);

            // A path box that already fits inside the enlarged shape box is left alone.
            if (PathBoundsOverlapShape(
                    pathLeft, pathTop, pathRight, pathBottom,
                    shapeLeft, shapeTop, shapeRight, shapeBottom))
            {
                return true;
            }

            var dx = shapeLeft - pathLeft;
            var dy = shapeTop - pathTop;
            // Shifts under 6 pt (|dx|+|dy|) are skipped.
            if (Math.Abs(dx) + Math.Abs(dy) < 6f)
            {
                return true;
            }

            for (var i = 0; i < path.Count; i++)
            {
                var p = path[i];
                path[i] = (p.X + dx, p.Y + dy);
            }

            calibrated = true;
            return true;
        }

        internal static void ComputePolylineBounds(
            IReadOnlyList<(float X, float Y)> path,
            out float left,
            out float top,
            out float right,
            out float bottom)
        {
            // Uses sentinel extremes so that the first point sets every bound. An empty or null
            // path reports an all-zero box instead.
            left = top = float.MaxValue;
            right = bottom = float.MinValue;
            if (path == null || path.Count == 0)
            {
                left = top = right = bottom = 0f;
                return;
            }

            foreach (var p in path)
            {
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X);
                bottom = Math.Max(bottom, p.Y);
            }
        }

        private static bool PathBoundsOverlapShape(
            float pathLeft,
            float pathTop,
            float pathRight,
            float pathBottom,
            float shapeLeft,
            float shapeTop,
            float shapeRight,
            float shapeBottom)
        {
            // The shape box is enlarged by a margin of 35% of its larger side, with a floor of 12.
            // For example, a 100×40 shape gets a margin of 35, so the box becomes (−35 … 135, −35
            // … 75) relative to its origin. The method returns true only when the path box lies
            // entirely within it.
            var shapeW = Math.Max(4f, shapeRight - shapeLeft);
            var shapeH = Math.Max(4f, shapeBottom - shapeTop);
            var margin = Math.Max(12f, Math.Max(shapeW, shapeH) * 0.35f);

            var left = shapeLeft - margin;
            var right = shapeRight + margin;
            var top = shapeTop - margin;
            var bottom = shapeBottom + margin;

            return pathLeft >= left &&
                   pathRight <= right &&
                   pathTop >= top &&
                   pathBottom <= bottom;
        }

        /// <summary>
        /// 组合形状时，从中选出最合适的开放路径；否则原样返回。
        /// </summary>
        internal static Shape EnsureOpenPathLeaf(Shape shape)
        {
            // Reads Type through dynamic and compares it with the group constant 6. A non-group,
            // or any failure reading the type, returns the same shape. For a group,
            // PickBestOpenPath chooses a leaf, and the group itself is returned if none is found.
            if (shape == null)
            {
                return null;
            }

            const int msoGroup = 6;
            try
            {
                if ((int)((dynamic)shape).Type != msoGroup)
                {
                    return shape;
                }
            }
            catch
            {
                return shape;
            }

            return PickBestOpenPath(new[] { shape }, false) ?? shape;
        }

        /// <summary>
        /// 由形状边框盒构建回退中心线。
        /// </summary>
        internal static bool TryBuildBoundsCenterlinePath(
            Shape pathShape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            // The spacing floor of 1.5 pt keeps the fallback path from producing an excessive
            // number of points.
            slidePoints = null;
            if (pathShape == null)
            {
                return false;
            }

            spacingPt = Math.Max(1.5f, spacingPt);
            TryGetShapeSlideAxisBounds(pathShape, out var left, out var top, out var right, out var bottom);
            slidePoints = BuildBoundsFallbackPath(left, top, right, bottom, spacingPt);
            return slidePoints != null && slidePoints.Count >= 2;
        }

        internal static void TryGetShapeSlideAxisBounds(
            Shape shape,
            out float left,
            out float top,
            out float right,
            out float bottom)
        {
            // Left/Top, Width and Height are each read in their own try block, so one failing
            // property does not discard the others.
            left = top = right = bottom = 0f;
            if (shape == null)
            {
                return;
            }

            float w = 0f;
            float h = 0f;
            try
            {
                // A grouped shape's Left/Top are slide positions already; no group offset is added.
                left = shape.Left;
                top = shape.Top;
            }
            catch
            {
                // ignore
            }

            try
            {
                w = shape.Width;
            }
            catch
            {
                // ignore
            }

            try
            {
                h = shape.Height;
            }
            catch
            {
                // ignore
            }

            // Degenerate extents, as on a straight line, are estimated from the nodes. For
            // example, Width 120, Height 0 and nodes all at one Y give Height max(4, 0)=4.
            if (w < 1f || h < 1f)
            {
                TryEstimateShapeExtentFromNodes(shape, ref w, ref h);
            }

            // Right and bottom are always at least 1 pt past left and top.
            right = left + Math.Max(1f, w);
            bottom = top + Math.Max(1f, h);
        }

        /// <summary>
        /// Only extents under 1 pt are replaced, and each replacement is at least 4 pt. Fewer than
        /// two readable nodes leave both values untouched.
        /// </summary>
        private static void TryEstimateShapeExtentFromNodes(Shape shape, ref float width, ref float height)
        {
            if (!TryReadFreeformNodesRaw(shape, out var nodes) || nodes == null || nodes.Count < 2)
            {
                // With no readable nodes the extents stay as read, so the box of a straight line
                // stays on the line.
                return;
            }

            ComputePolylineBounds(nodes, out var minX, out var minY, out var maxX, out var maxY);
            if (width < 1f)
            {
                width = Math.Max(4f, maxX - minX);
            }

            if (height < 1f)
            {
                height = Math.Max(4f, maxY - minY);
            }
        }

        /// <summary>
        /// 无直接 Vertices 接口时：将 Points 的 bbox 线性映射到 Width/Height（幻灯片轴对齐）包围盒。
        /// </summary>
        internal static bool TryBuildPathPolylineViaBBoxMapping(
            Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            // Maps the raw node box onto the shape's slide box, then resamples. Two nodes give a
            // straight segment. Otherwise the polyline is resampled by spacing, and if that result
            // is flatter than 22% of a shape taller than 20 pt, a taller Catmull-Rom result
            // replaces it.
            slidePoints = null;
            if (shape == null)
            {
                return false;
            }

            shape = EnsureOpenPathLeaf(shape) ?? shape;

            if (!TryCollectFreeformRawNodes(shape, out var raw) || raw.Count < 2)
            {
                return false;
            }

            if (!TryMapRawNodesToShapeSlideBBox(shape, raw, out var mapped) || mapped.Count < 2)
            {
                return false;
            }

            spacingPt = Math.Max(1.5f, spacingPt);
            if (mapped.Count == 2)
            {
                slidePoints = ResampleSegment(mapped[0], mapped[1], spacingPt);
                return slidePoints != null && slidePoints.Count >= 2;
            }

            TryGetShapeSlideAxisBounds(shape, out var tleft, out var ttop, out var tright, out var tbottom);
            var shapeHh = Math.Max(1f, tbottom - ttop);
            var shapeWw = Math.Max(1f, tright - tleft);

            var byLineDist = ResamplePolylineBySpacing(mapped, spacingPt);
            if (byLineDist != null && byLineDist.Count >= 2)
            {
                ComputePolylineBounds(byLineDist, out var lL, out var lT, out var lR, out var lB);
                if (shapeHh > 20f && (lB - lT) < shapeHh * 0.22f)
                {
                    var catmull = ResampleCatmullRom(mapped, spacingPt);
                    if (catmull != null && catmull.Count >= 2)
                    {
                        ComputePolylineBounds(catmull, out var cL, out var cT, out var cR, out var cB);
                        if ((cB - cT) > (lB - lT))
                        {
                            slidePoints = catmull;
                            return true;
                        }
                    }
                }

                slidePoints = byLineDist;
                return true;
            }

            // Catmull-Rom is the last resort, used only when resampling by spacing produced fewer
            // than two points.
            slidePoints = ResampleCatmullRom(mapped, spacingPt);
            return slidePoints != null && slidePoints.Count >= 2;
        }

        internal static bool TryEvaluateStationOnPathShape(
            Shape pathShape,
            float templateSizePt,
            float normalizedLength,
            out float x,
            out float y)
        {
            // Builds the path from the ink-matched freeform and, failing that, from the sweep
            // polyline, then evaluates the point at the normalized length. The template size has a
            // floor of 2 pt.
            x = y = 0f;
            if (pathShape == null)
            {
                return false;
            }

            templateSizePt = Math.Max(2f, templateSizePt);
            List<(float X, float Y)> path;
            string _;
            if (!TryBuildInkMatchedFreeformPath(pathShape, templateSizePt, out path, out _) &&
                !TryBuildSweepPathPolyline(pathShape, templateSizePt, out path, out _))
            {
                return false;
            }

            return TryEvaluateAtArcLength(path, normalizedLength, out x, out y);
        }

        internal static bool TryEvaluateTangentOnPathShape(
            Shape pathShape,
            float templateSizePt,
            float normalizedLength,
            out float degrees)
        {
            // Uses the same path sources as the station lookup but returns the tangent angle in
            // degrees at the normalized length.
            degrees = 0f;
            if (pathShape == null)
            {
                return false;
            }

            templateSizePt = Math.Max(2f, templateSizePt);
            List<(float X, float Y)> path;
            string _;
            if (!TryBuildInkMatchedFreeformPath(pathShape, templateSizePt, out path, out _) &&
                !TryBuildSweepPathPolyline(pathShape, templateSizePt, out path, out _))
            {
                return false;
            }

            return TryEvaluateTangentDegrees(path, normalizedLength, out degrees);
        }

        /// <summary>
        /// Each raw coordinate is normalized within the raw box, then scaled into the slide box.
        /// For example, raw X from 100 to 300 with slide left 50 and width 400 maps 200 to 0.5,
        /// then to 250. An axis with no extent uses a width of 1, so every point lands on that box
        /// edge.
        /// </summary>
        private static bool TryMapRawNodesToShapeSlideBBox(
            Shape shape,
            IReadOnlyList<(float X, float Y)> raw,
            out List<(float X, float Y)> mapped)
        {
            mapped = new List<(float X, float Y)>(raw.Count);
            if (shape == null || raw == null || raw.Count < 2)
            {
                mapped.Clear();
                return false;
            }

            ComputePolylineBounds(raw, out var minX, out var minY, out var maxX, out var maxY);
            TryGetShapeSlideAxisBounds(shape, out var tL, out var tT, out var tR, out var tB);

            var rawW = Math.Max(1f, maxX - minX);
            var rawH = Math.Max(1f, maxY - minY);
            var slideW = Math.Max(1f, tR - tL);
            var slideH = Math.Max(1f, tB - tT);

            foreach (var p in raw)
            {
                var fx = (p.X - minX) / rawW;
                var fy = (p.Y - minY) / rawH;
                AppendUniquePoint(mapped, tL + fx * slideW, tT + fy * slideH);
            }

            return mapped.Count >= 2;
        }

        /// <summary>
        /// 由形状控制点构建幻灯片坐标下的路径折线。
        /// </summary>
        internal static bool TryBuildSlidePathPolyline(
            Shape shape,
            float templateSizePt,
            out List<(float X, float Y)> slidePoints)
        {
            // Two control points are returned as a copy without resampling. Otherwise the spacing
            // is 35% of the template size, with a floor of 1.5; a template of 10 gives 3.5.
            // Sampling the open polyline is tried first and Catmull-Rom through the controls
            // second.
            slidePoints = null;
            if (shape == null)
            {
                return false;
            }

            templateSizePt = Math.Max(2f, templateSizePt);
            if (!TryExtractControlPoints(shape, out var path) ||
                path == null ||
                path.Count < 2)
            {
                return false;
            }

            if (path.Count == 2)
            {
                slidePoints = new List<(float X, float Y)>(path);
                return true;
            }

            var spacing = Math.Max(1.5f, templateSizePt * 0.35f);
            if (TrySampleOpenPolylinePath(shape, spacing, out var sampled) &&
                sampled != null &&
                sampled.Count >= 2)
            {
                slidePoints = sampled;
                return true;
            }

            slidePoints = ResampleCatmullRom(path, spacing);
            return slidePoints != null && slidePoints.Count >= 2;
        }

        /// <summary>
        /// 沿线分布用路径：优先使用校验后的开放路径折线，否则回退到控制点折线并校准到形状。
        /// </summary>
        internal static bool TryBuildAlongLineDistributionPath(
            Shape pathShape,
            float templateSizePt,
            out List<(float X, float Y)> slidePoints)
        {
            // A validated open path is returned unchanged. The fallback control-point polyline is
            // first translated to cover the shape and then shifted to the ink anchor. Both steps
            // work in place, and both are allowed to decline.
            slidePoints = null;
            pathShape = EnsureOpenPathLeaf(pathShape);
            if (pathShape == null)
            {
                return false;
            }

            templateSizePt = Math.Max(2f, templateSizePt);

            string _;
            if (TryBuildValidatedOpenPathPolyline(pathShape, templateSizePt, out slidePoints, out _) &&
                slidePoints != null &&
                slidePoints.Count >= 2)
            {
                return true;
            }

            if (!TryBuildSlidePathPolyline(pathShape, templateSizePt, out slidePoints) ||
                slidePoints == null ||
                slidePoints.Count < 2)
            {
                slidePoints = null;
                return false;
            }

            TryCalibratePathPolylineToShape(pathShape, slidePoints, out bool calibrated);
            TrySyncPathOriginToInkAnchor(pathShape, slidePoints);
            return true;
        }

        internal static bool TrySampleOpenPolylinePath(
            Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            // A spacing floor of 0.5 pt. Two controls are resampled as one segment, and more are
            // resampled along the polyline by spacing.
            slidePoints = null;
            if (shape == null)
            {
                return false;
            }

            spacingPt = Math.Max(0.5f, spacingPt);
            if (!TryExtractControlPoints(shape, out var controls) ||
                controls == null ||
                controls.Count < 2)
            {
                return false;
            }

            slidePoints = controls.Count == 2
                ? ResampleSegment(controls[0], controls[1], spacingPt)
                : ResamplePolylineBySpacing(controls, spacingPt);
            return slidePoints != null && slidePoints.Count >= 2;
        }

        /// <summary>
        /// 读取 Freeform 锚点（幻灯片坐标）；失败时回退到开放折线控制点。
        /// </summary>
        internal static bool TryReadFreeformSlideAnchors(
            Shape shape,
            out List<(float X, float Y)> slideAnchors)
        {
            // The list handed to TryReadFreeformNodes is kept only if it ends with at least two
            // anchors. Otherwise the result comes from the open-polyline control points.
            slideAnchors = new List<(float X, float Y)>();
            shape = EnsureOpenPathLeaf(shape) ?? shape;

            if (shape == null)
            {
                slideAnchors = null;
                return false;
            }

            if (TryReadFreeformNodes(shape, slideAnchors) &&
                slideAnchors != null &&
                slideAnchors.Count >= 2)
            {
                return true;
            }

            slideAnchors = null;
            return TryReadOpenPolylineControlPoints(shape, out slideAnchors) &&
                   slideAnchors != null &&
                   slideAnchors.Count >= 2;
        }

        /// <summary>
        /// 读取开放折线的控制点（幻灯片坐标）。
        /// </summary>
        internal static bool TryReadOpenPolylineControlPoints(
            Shape shape,
            out List<(float X, float Y)> slidePoints)
        {
            // On failure the output is null rather than a partial list.
            slidePoints = null;
            if (shape == null)
            {
                return false;
            }

            if (!TryExtractControlPoints(shape, out slidePoints) ||
                slidePoints == null ||
                slidePoints.Count < 2)
            {
                slidePoints = null;
                return false;
            }

            return true;
        }
    }
}
