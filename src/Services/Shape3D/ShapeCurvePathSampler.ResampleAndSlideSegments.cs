/*
 * Resamples polylines and Catmull-Rom curves by a spacing in points, maps shape-local points to
 * slide coordinates, and builds, locates and splits chains of line and cubic Bézier segments in
 * slide coordinates. A cut follows a fixed order: a chain is built from the shape's nodes or
 * vertices, TryLocateCutOnSlideSegments finds the nearest point with its segment index and t, and
 * TrySplitSlideSegmentsAtCut or TryInsertSlideSegmentAtCut splits the chain there.
 * RepairSlideFreeformSegmentChain then snaps each segment's start onto the previous segment's end
 * within a scale-dependent tolerance. The resampling helpers return null rather than an empty list
 * when the input has too few points.
 */
namespace EVNERIA.Services.Shape3D
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// 自由曲线路径取样：按弧长重采样折线/曲线，并在幻灯片绝对坐标下构建、定位与切分自由曲线分段。
    /// 对自建路径：Nodes 坐标恒为「形状本地坐标」，转换时需乘形状变换。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>从节点坐标数组中读取一个点（X, Y）。</summary>
        private static bool TryParseNodePoints(object points, out float x, out float y)
        {
            // The outputs are zeroed first, so every false return leaves (0, 0).
            x = y = 0f;
            if (points == null) return false;

            try
            {
                // Bounds are read rather than assumed, so both 0-based and 1-based two-dimensional
                // arrays are handled.
                if (points is Array arr && arr.Rank == 2)
                {
                    int rowLow = arr.GetLowerBound(0);
                    int colLow = arr.GetLowerBound(1);
                    // rowHigh is the second row when one exists and otherwise the first row again;
                    // colHigh works the same way for columns.
                    int rowHigh = rowLow + 1 <= arr.GetUpperBound(0) ? rowLow + 1 : rowLow;
                    int colHigh = colLow + 1 <= arr.GetUpperBound(1) ? colLow + 1 : colLow;
                    (int X0, int Y0, int Y1)[] preferred =
                    {
                        (rowLow, colLow, colLow + 1),
                        (rowLow, colLow, colHigh),
                        (rowHigh, colLow, colLow + 1)
                    };
                    // Each candidate names a row (X0) and two columns (Y0 for X, Y1 for Y), tried
                    // in order. For bounds [1..n, 1..2], the first candidate reads [1,1] and
                    // [1,2].
                    foreach ((int X0, int Y0, int Y1) in preferred)
                    {
                        try
                        {
                            // A candidate that falls outside the bounds, such as colLow + 1 on a
                            // one-column array, is skipped instead of thrown. A value that fails
                            // conversion drops to the catch, and the next candidate is tried.
                            if (X0 < arr.GetLowerBound(0) || X0 > arr.GetUpperBound(0)) continue;
                            if (Y0 < arr.GetLowerBound(1) || Y0 > arr.GetUpperBound(1)) continue;
                            if (Y1 < arr.GetLowerBound(1) || Y1 > arr.GetUpperBound(1)) continue;

                            x = Convert.ToSingle(arr.GetValue(X0, Y0));
                            y = Convert.ToSingle(arr.GetValue(X0, Y1));
                            return true;
                        }
                        catch { /* 换个索引组合 */ }
                    }
                }

                // 动态索引 [1,1] / [1,2] -> X, Y（1 起始）
                try
                {
                    // Reached for non-Array objects or when no candidate fitted; the indexer is
                    // resolved at run time, and any failure moves on to the 0-based form.
                    dynamic dyn = points;
                    x = (float)dyn[1, 1];
                    y = (float)dyn[1, 2];
                    return true;
                }
                catch { }

                // 动态索引 [0,0] / [0,1] -> X, Y（0 起始）
                try
                {
                    dynamic dyn = points;
                    x = (float)dyn[0, 0];
                    y = (float)dyn[0, 1];
                    return true;
                }
                catch { }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the last stored point is compared, so a point within 0.05 pt of it is dropped,
        /// while returning to an earlier point is still kept.
        /// </summary>
        private static void AppendUniquePoint(List<(float x, float y)> slidePoints, float x, float y)
        {
            if (slidePoints.Count == 0 ||
                Distance(slidePoints[slidePoints.Count - 1], (x, y)) > 0.05f)
            {
                slidePoints.Add((x, y));
            }
        }

        /// <summary>用 Catmull-Rom 控制点展开曲线并按间距重采样。</summary>
        private static List<(float, float)> ResampleCatmullRom(
            IReadOnlyList<(float x, float y)> controlPoints,
            float spacingPt)
        {
            // Fewer than two control points yields null; exactly two gives a straight line cut at
            // the spacing.
            if (controlPoints == null || controlPoints.Count < 2) return null;
            if (controlPoints.Count == 2)
            {
                return ResampleSegment(controlPoints[0], controlPoints[1], spacingPt);
            }

            var list = new List<(float, float)>();
            for (int i = 0; i < controlPoints.Count - 1; i++)
            {
                // At the ends the neighbour is clamped to the endpoint itself (p0 = p1 on the
                // first span, p3 = p2 on the last), so the curve still passes through every
                // control point.
                var p0 = controlPoints[Math.Max(0, i - 1)];
                var p1 = controlPoints[i];
                var p2 = controlPoints[i + 1];
                var p3 = controlPoints[Math.Min(controlPoints.Count - 1, i + 2)];
                float segLen = Distance(p1, p2);
                // Every span gets at least 8 steps, even when it is short. For example, a 30 pt
                // span at 2 pt spacing gets 15 steps, with t = 0, 1/15, … 1.
                int steps = Math.Max(8, (int)Math.Ceiling(segLen / spacingPt));
                for (int s = 0; s <= steps; s++)
                {
                    // On later spans, t = 0 gives the same point as the previous span's t = 1, so
                    // it is skipped to avoid a duplicate.
                    if (i > 0 && s == 0) continue;
                    float t = s / (float)steps;
                    var pt = EvaluateCatmullRom(p0, p1, p2, p3, t);
                    // Points closer than 0.35 × spacing to the last kept point are dropped; the
                    // dense list is then resampled again by spacing.
                    if (list.Count == 0 || Distance(list[list.Count - 1], pt) > spacingPt * 0.35f)
                    {
                        list.Add(pt);
                    }
                }
            }

            return ResamplePolylineBySpacing(list, spacingPt);
        }

        private static List<(float, float)> ResampleSegment(
            (float x, float y) a,
            (float x, float y) b,
            float spacingPt)
        {
            // Both endpoints are included, and every piece is at most spacingPt long. For example,
            // a length of 10 at spacing 3 gives 4 steps, so points fall every 2.5 pt. A
            // zero-length segment yields a and a second copy of a.
            var list = new List<(float, float)> { a };
            float totalLength = Distance(a, b);
            int steps = Math.Max(1, (int)Math.Ceiling(totalLength / spacingPt));
            for (int s = 1; s <= steps; s++)
            {
                float t = s / (float)steps;
                list.Add((
                    a.x + (b.x - a.x) * t,
                    a.y + (b.y - a.y) * t));
            }
            return list;
        }


        private static List<(float, float)> ResampleClosedPolylineBySpacing(
            IReadOnlyList<(float x, float y)> polyline,
            float spacingPt)
        {
            // A closing point is appended unless the last point already lies within 0.05 pt of the
            // first, so the edge back to the start is sampled as well.
            if (polyline == null || polyline.Count < 3) return null;

            var closedPath = new List<(float, float)>(polyline);
            if (Distance(closedPath[0], closedPath[closedPath.Count - 1]) > 0.05f)
            {
                closedPath.Add(closedPath[0]);
            }
            return ResamplePolylineBySpacing(closedPath, spacingPt);
        }

        private static List<(float, float)> ResamplePolylineBySpacing(
            IReadOnlyList<(float x, float y)> polyline,
            float spacingPt)
        {
            if (polyline == null || polyline.Count < 2) return null;

            // The output always starts with the polyline's first point.
            var list = new List<(float, float)> { polyline[0] };
            float accumulated = 0f;
            for (int i = 1; i < polyline.Count; i++)
            {
                var prev = list[list.Count - 1];
                var cur = polyline[i];
                float segLen = Distance(prev, cur);
                // A vertex within 0.001 pt of the last emitted point adds nothing. On the final
                // vertex this also skips the tail step, which is harmless because the output
                // already ends there.
                if (segLen < 0.001f) continue;

                float nextMark = spacingPt - accumulated;
                for (; nextMark <= segLen; nextMark = spacingPt)
                {
                    float u = nextMark / segLen;
                    list.Add((prev.Item1 + (cur.Item1 - prev.Item1) * u,
                              prev.Item2 + (cur.Item2 - prev.Item2) * u));
                    prev = list[list.Count - 1];
                    segLen = Distance(prev, cur);
                    if (segLen < 0.001f) break;
                }
                accumulated = segLen > 0.001f ? segLen - (nextMark - spacingPt) : 0f;

                // At the final vertex, that vertex is appended if the last sample is more than
                // 0.05 pt away, so the output ends at or within 0.05 pt of the polyline's end.
                if (i == polyline.Count - 1)
                {
                    var tail = polyline[polyline.Count - 1];
                    if (Distance(list[list.Count - 1], tail) > 0.05f)
                    {
                        list.Add(tail);
                    }
                }
            }

            return list.Count >= 2 ? list : null;
        }

        private static (float, float) EvaluateCatmullRom(
            (float x, float y) p0,
            (float x, float y) p1,
            (float x, float y) p2,
            (float x, float y) p3,
            float t)
        {
            // This is the uniform Catmull-Rom form with a factor of 0.5: t = 0 evaluates to p1 and
            // t = 1 to p2, while p0 and p3 only shape the tangents.
            float t2 = t * t;
            float t3 = t2 * t;
            float x = 0.5f * ((2f * p1.Item1) +
                              (-p0.Item1 + p2.Item1) * t +
                              (2f * p0.Item1 - 5f * p1.Item1 + 4f * p2.Item1 - p3.Item1) * t2 +
                              (-p0.Item1 + 3f * p1.Item1 - 3f * p2.Item1 + p3.Item1) * t3);
            float y = 0.5f * ((2f * p1.Item2) +
                              (-p0.Item2 + p2.Item2) * t +
                              (2f * p0.Item2 - 5f * p1.Item2 + 4f * p2.Item2 - p3.Item2) * t2 +
                              (-p0.Item2 + 3f * p1.Item2 - 3f * p2.Item2 + p3.Item2) * t3);
            return (x, y);
        }

        internal static float ComputePolylineLength(IReadOnlyList<(float x, float y)> path)
        {
            // The result is the sum of straight-line distances between consecutive points; an
            // empty or one-point path gives 0.
            float sum = 0f;
            for (int i = 1; i < path.Count; i++)
                sum += Distance(path[i - 1], path[i]);
            return sum;
        }

        private static float Distance((float, float) a, (float, float) b)
        {
            float dx = a.Item1 - b.Item1;
            float dy = a.Item2 - b.Item2;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 形状本地点 → 幻灯片绝对坐标（Rotation；组内子形状的 Left/Top 本身即为 Slide 坐标）。
        /// </summary>
        private static void LocalToSlide(Shape shape, float localX, float localY,
            out float slideX, out float slideY)
        {
            ShapeLocalToSlide(shape, localX, localY, out slideX, out slideY);
        }

        private static void ShapeLocalToSlide(Shape shape, float localX, float localY,
            out float slideX, out float slideY)
        {
            // Node coordinates are offsets from the shape's own top-left corner, which is a slide
            // position even inside a group; the rotation is applied after this.
            slideX = shape.Left + localX;
            slideY = shape.Top + localY;

            try
            {
                float rot = shape.Rotation;
                // Rotation is taken about the bounding-box centre, and angles within 0.05° count
                // as none. For example, with Left 100, Top 50, Width 40, Height 20 and Rotation
                // 90, the local point (0,0) maps from (100,50) to (130,40). If reading these
                // properties throws, the unrotated point is kept.
                if (Math.Abs(rot) > 0.05f)
                {
                    float cx = shape.Left + shape.Width * 0.5f;
                    float cy = shape.Top + shape.Height * 0.5f;
                    double ang = rot * Math.PI / 180.0;
                    float cos = (float)Math.Cos(ang);
                    float sin = (float)Math.Sin(ang);
                    float dx = slideX - cx;
                    float dy = slideY - cy;
                    slideX = cx + dx * cos - dy * sin;
                    slideY = cy + dx * sin + dy * cos;
                }
            }
            catch { /* 无旋转属性的类型 */ }
        }

        /// <summary>按弧长均匀重采样折线（幻灯片绝对坐标）。</summary>
        internal static List<(float x, float y)> ResamplePolylinePath(
            IReadOnlyList<(float x, float y)> path, float spacingPt)
        {
            if (path == null || path.Count < 2) return null;
            // The spacing is clamped to at least 0.5 pt. With zero spacing, the sampling loop
            // would keep adding the same point without advancing.
            spacingPt = Math.Max(0.5f, spacingPt);
            var list = new List<(float x, float y)>(path.Count);
            foreach (var p in path) list.Add(p);
            return ResamplePolylineBySpacing(list, spacingPt);
        }

        /// <summary>
        /// 从 Shape.Nodes 解析每一段，构建幻灯片绝对坐标下的分段 chain。
        /// 用于在网格裁剪阶段插入切口形成开放条带。
        /// </summary>
        internal static bool TryBuildSlideFreeformSegments(
            Shape shape,
            out List<SlideFreeformSegment> segments)
        {
            segments = null;
            // A non-null result from EnsureOpenPathLeaf replaces the shape; otherwise the shape
            // passed in is used.
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null ||
                !TryCollectFreeformSegmentNodes(shape, out List<ParsedFreeformNode> nodes) ||
                nodes == null || nodes.Count < 2)
                return false;

            FreeformNodeCoordMode coordMode = FreeformNodeCoordMode.LocalTransform;
            if (!TryResolveBestFreeformNodeCoordMode(shape, nodes, out coordMode))
            {
                // 转换判定不出时仍按本地+变换输出分段，保证至少能插入切口
                coordMode = FreeformNodeCoordMode.LocalTransform;
            }

            var slidePath = BuildSlideFreeformSegmentsFromParsed(shape, nodes, coordMode);
            // An empty chain counts as failure, and segments stays null.
            if (slidePath == null || slidePath.Count < 1) return false;

            segments = slidePath;
            return true;
        }

        /// <summary>
        /// 用 <see cref="Shape.Vertices"/> 构建分段。
        /// </summary>
        internal static bool TryBuildSlideFreeformSegmentsFromVertices(
            Shape shape,
            out List<SlideFreeformSegment> segments)
        {
            segments = null;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            // The parsed vertices are used directly as slide coordinates, with no shape transform
            // applied.
            if (shape == null || !TryParseShapeVertices(shape, out List<(float x, float y)> slidePts))
                return false;

            // A vertex count of 3n + 1 is read as n cubic Béziers that share endpoints: anchor,
            // control, control, anchor. For example, 7 points give 2 curves. A freeform whose
            // nodes are all line segments has no control points, so its vertices stay corners.
            if (slidePts.Count >= 4 && (slidePts.Count - 1) % 3 == 0
                && !(TryCollectFreeformSegmentNodes(shape, out var nodeRows) && nodeRows.TrueForAll(n => n.SegmentType == MsoSegmentLine)))
            {
                var bezierSegments = new List<SlideFreeformSegment>();
                // The index advances by 3, so each curve's P0 is the previous curve's P3.
                for (int i = 0; i + 3 < slidePts.Count; i += 3)
                {
                    bezierSegments.Add(new SlideFreeformSegment
                    {
                        IsLine = false,
                        P0 = slidePts[i],
                        P1 = slidePts[i + 1],
                        P2 = slidePts[i + 2],
                        P3 = slidePts[i + 3],
                        EndEditingType = 1
                    });
                }

                if (bezierSegments.Count >= 1)
                {
                    segments = bezierSegments;
                    return true;
                }
            }

            // Each consecutive pair of vertices becomes one line whose P1 and P2 repeat its ends;
            // for example, 5 vertices give 4 lines. Fewer than two vertices returns false.
            if (slidePts.Count >= 2)
            {
                var ln = new List<SlideFreeformSegment>();
                for (int i = 1; i < slidePts.Count; i++)
                {
                    ln.Add(new SlideFreeformSegment
                    {
                        IsLine = true,
                        P0 = slidePts[i - 1],
                        P1 = slidePts[i - 1],
                        P2 = slidePts[i],
                        P3 = slidePts[i],
                        EndEditingType = 1
                    });
                }

                if (ln.Count >= 1)
                {
                    segments = ln;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 在幻灯片绝对坐标分段路径上求离 (<paramref name="cutSlideX"/>,<paramref name="cutSlideY"/>)
        /// 最近的一个点；返回所属分段下标与该段内的参数 t（0..1，沿分段几何曲线）。
        /// </summary>
        internal static bool TryLocateCutOnSlideSegments(
            IReadOnlyList<SlideFreeformSegment> segments,
            float cutSlideX, float cutSlideY,
            out int segmentIndex, out float segmentT,
            out float cutX, out float cutY)
        {
            // On failure the outputs keep these defaults: index 0, t = 0, and the query point as
            // the cut point.
            segmentIndex = 0; segmentT = 0f;
            cutX = cutSlideX; cutY = cutSlideY;
            if (segments == null || segments.Count < 1) return false;

            float best = float.MaxValue;
            int bestIdx = -1;
            float bestT = 0f;
            float bestPx = cutSlideX, bestPy = cutSlideY;
            // Every segment is projected, and only a strictly smaller distance replaces the best
            // one, so on a tie the earlier segment wins. Lines use only P0 and P3.
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                float px, py, dist, t;
                if (seg.IsLine)
                {
                    ProjectOntoLineSegment(seg.P0, seg.P3, cutSlideX, cutSlideY, out px, out py, out dist);
                    t = ParamOnLineSegment(seg.P0, seg.P3, px, py);
                }
                else
                {
                    ProjectOntoCubicBezierWithT(seg.P0, seg.P1, seg.P2, seg.P3,
                        cutSlideX, cutSlideY, out px, out py, out dist, out t);
                }
                if (dist < best)
                {
                    best = dist; bestIdx = i; bestT = t; bestPx = px; bestPy = py;
                }
            }
            // bestIdx stays -1 only if no distance compared below float.MaxValue, for example when
            // every distance is NaN.
            if (bestIdx < 0) return false;
            segmentIndex = bestIdx; segmentT = bestT;
            cutX = bestPx; cutY = bestPy;
            return true;
        }

        /// <summary>
        /// 在 (<paramref name="cutX"/>,<paramref name="cutY"/>) 处把分段 chain 一分为二。
        /// 若该点落在某段中部，会把当前段拆成两个
        /// （<paramref name="endpointMinDistPt"/>=端点容错）。
        /// </summary>
        internal static bool TrySplitSlideSegmentsAtCut(
            IReadOnlyList<SlideFreeformSegment> segments,
            int segmentIndex, float segmentT,
            float cutX, float cutY,
            float endpointMinDistPt,
            out List<SlideFreeformSegment> head,
            out List<SlideFreeformSegment> tail)
        {
            head = null; tail = null;
            if (segments == null || segments.Count < 1
                || segmentIndex < 0 || segmentIndex >= segments.Count)
                return false;

            var firstP0 = segments[0].P0;
            var lastP3 = segments[segments.Count - 1].P3;
            // A cut within endpointMinDistPt of the chain's start or end is refused, because one
            // side would have no real length.
            if (Distance(firstP0, (cutX, cutY)) < endpointMinDistPt
                || Distance(lastP3, (cutX, cutY)) < endpointMinDistPt)
                return false;

            // A t within 0.0015 of 0 or 1 is treated as the segment's start anchor (index
            // segmentIndex) or end anchor (segmentIndex + 1). At the chain's own start or end this
            // is refused.
            if (segmentT <= 0.0015f)
            {
                if (segmentIndex <= 0) return false;
                return TrySplitSlideSegmentsAtAnchor(segments, segmentIndex, out head, out tail);
            }
            if (segmentT >= 0.9985f)
            {
                if (segmentIndex >= segments.Count - 1) return false;
                return TrySplitSlideSegmentsAtAnchor(segments, segmentIndex + 1, out head, out tail);
            }

            // The snap tolerance is 0.4% of the chain length, clamped to [4, 18] pt. For example,
            // a 2000 pt chain gives 8 pt, a 500 pt chain gives 4, and a 10000 pt chain gives 18. A
            // cut that near an interior anchor splits at that anchor instead of cutting a segment.
            float mergeTol = Math.Max(4f, Math.Min(18f, ComputeSlideSegmentsLength(segments) * 0.004f));
            if (TrySnapCutToInteriorAnchor(segments, cutX, cutY, mergeTol, out int snapAnchor))
                return TrySplitSlideSegmentsAtAnchor(segments, snapAnchor, out head, out tail);

            var seg = segments[segmentIndex];
            SlideFreeformSegment left, right;
            if (seg.IsLine)
            {
                // The line is split by linear interpolation. The left half's end gets
                // EndEditingType 1, and the right half keeps the original segment's end type.
                var mid = (
                    seg.P0.Item1 + (seg.P3.Item1 - seg.P0.Item1) * segmentT,
                    seg.P0.Item2 + (seg.P3.Item2 - seg.P0.Item2) * segmentT);
                left = new SlideFreeformSegment { IsLine = true, P0 = seg.P0, P3 = mid, EndEditingType = 1 };
                right = new SlideFreeformSegment { IsLine = true, P0 = mid, P3 = seg.P3, EndEditingType = seg.EndEditingType };
            }
            else
            {
                // Both halves share mid, so head's last P3 equals tail's first P0.
                SubdivideCubicBezier(seg.P0, seg.P1, seg.P2, seg.P3, segmentT,
                    out var lP1, out var lP2, out var mid, out var rP1, out var rP2);
                left = new SlideFreeformSegment { IsLine = false, P0 = seg.P0, P1 = lP1, P2 = lP2, P3 = mid, EndEditingType = 1 };
                right = new SlideFreeformSegment { IsLine = false, P0 = mid, P1 = rP1, P2 = rP2, P3 = seg.P3, EndEditingType = 1 };
            }

            // Segments before and after the split are cloned, so the caller's list and its
            // segments are left unchanged; each half is then repaired on its own.
            head = new List<SlideFreeformSegment>();
            for (int i = 0; i < segmentIndex; i++) head.Add(CloneSlideSegment(segments[i]));
            head.Add(left);
            tail = new List<SlideFreeformSegment> { right };
            for (int i = segmentIndex + 1; i < segments.Count; i++) tail.Add(CloneSlideSegment(segments[i]));
            RepairSlideFreeformSegmentChain(head);
            RepairSlideFreeformSegmentChain(tail);
            return head.Count >= 1 && tail.Count >= 1;
        }

        /// <summary>让分段 chain 的相邻节点在容差范围内精确相等（避免段间出现细小裂缝）。</summary>
        internal static void RepairSlideFreeformSegmentChain(List<SlideFreeformSegment> segments)
        {
            // Only b.P0 is moved onto a.P3; b's control points stay where they were, and gaps
            // larger than the tolerance are left open.
            if (segments == null || segments.Count < 2) return;
            float tol = ComputeSegmentChainTolerance(segments);
            for (int i = 1; i < segments.Count; i++)
            {
                var a = segments[i - 1];
                var b = segments[i];
                if (Distance(a.P3, b.P0) <= tol)
                    b.P0 = a.P3;
            }
        }

        private static float ComputeSegmentChainTolerance(IReadOnlyList<SlideFreeformSegment> segments)
        {
            if (segments == null || segments.Count < 1) return 0.5f;
            float maxRaw = 1f;
            // chainLen is the straight distance from the chain's start to its end, not its arc
            // length.
            float chainLen = Distance(segments[0].P0, segments[segments.Count - 1].P3);
            foreach (var seg in segments)
            {
                maxRaw = Math.Max(maxRaw, Math.Max(Math.Abs(seg.P0.Item1), Math.Abs(seg.P0.Item2)));
                maxRaw = Math.Max(maxRaw, Math.Max(Math.Abs(seg.P1.Item1), Math.Abs(seg.P1.Item2)));
                maxRaw = Math.Max(maxRaw, Math.Max(Math.Abs(seg.P2.Item1), Math.Abs(seg.P2.Item2)));
                maxRaw = Math.Max(maxRaw, Math.Max(Math.Abs(seg.P3.Item1), Math.Abs(seg.P3.Item2)));
            }
            // The tolerance is the largest of 0.5 pt, 0.01% of the largest absolute coordinate,
            // and 0.08% of chainLen. For example, coordinates up to 960 and chainLen 700 give
            // max(0.5, 0.096, 0.56) = 0.56.
            return Math.Max(0.5f, Math.Max(maxRaw * 0.0001f, chainLen * 0.0008f));
        }

        private static List<SlideFreeformSegment> PrepareSlideFreeformSegmentsForBuild(
            IReadOnlyList<SlideFreeformSegment> segments)
        {
            if (segments == null || segments.Count < 1) return null;
            var list = new List<SlideFreeformSegment>(segments.Count);
            // The segments are cloned first, so the repair that follows does not change the
            // caller's segments.
            foreach (var seg in segments) list.Add(CloneSlideSegment(seg));
            RepairSlideFreeformSegmentChain(list);
            return list;
        }

        /// <summary>
        /// 将切口实际插入到分段几何中，并返回新分段集合（已切开）。
        /// </summary>
        internal static bool TryInsertSlideSegmentAtCut(
            IReadOnlyList<SlideFreeformSegment> segments,
            int segmentIndex, float segmentT,
            float cutX, float cutY,
            float endpointMinDistPt,
            out List<SlideFreeformSegment> merged)
        {
            merged = null;
            if (!TrySplitSlideSegmentsAtCut(segments, segmentIndex, segmentT, cutX, cutY,
                endpointMinDistPt, out var left, out var right))
                return false;

            // The merged chain is head followed by tail, in the original order. A mid-segment cut
            // adds one segment; a snap to an anchor keeps the count but still succeeds.
            merged = new List<SlideFreeformSegment>(left.Count + right.Count);
            merged.AddRange(left);
            merged.AddRange(right);
            return merged.Count >= 2;
        }

    }
}
