/*
 * Splits or extends an open freeform path on a slide at a point chosen by a probe, keeping each
 * result as a freeform shape instead of a flattened polyline. TrySplitFreeformPreservingGeometry
 * first reads the path as a list of slide points through TryReadOpenPath and moves the probe onto
 * that path with TryProjectProbe. It then tries three strategies in a fixed order: cut at an
 * existing node, duplicate the shape and insert a node, and rebuild two shapes from subdivided
 * Bezier segments. The first strategy that succeeds places the new shapes at the source's z-order
 * and deletes the source. The LineScissorSplitStage out value records the last stage that failed,
 * and ProbeSplitFailureStage reports it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 线段剪刀：开放折线贯穿切割时的几何读取/拆分工具。
    /// </summary>
    internal static class OpenPathEditGeometry
    {
        /// <summary>
        /// Sampling spacing in points passed to every ShapeCurvePathSampler call here;
        /// ReadLineWeight also uses it as the lowest weight it returns.
        /// </summary>
        internal const float PathSpacingPt = 0.8f;
        /// <summary>
        /// Minimum gap in points: how close a cut may get to an endpoint, the distance below which
        /// AppendDistinct drops a repeated point, and the floor for the Bezier split half length.
        /// </summary>
        internal const float MinHalfLengthPt = 0.35f;

        /// <summary>
        /// Compared against shape.Type cast to int in IsFreeformLeaf.
        /// </summary>
        private const int MsoFreeformType = 5;
        private const int MsoSegmentLine = 0;
        private const int MsoSegmentCurve = 1;
        private const int MsoEditingAuto = 0;

        /// <summary>
        /// Returns true only when one of the samplers yields at least two slide points; the order
        /// below decides which representation wins when several would work.
        /// </summary>
        internal static bool TryReadOpenPath(
            Shape shape,
            out List<(float X, float Y)> slidePath)
        {
            slidePath = null;
            if (shape == null)
            {
                return false;
            }

            // Resolves the shape to its open-path leaf first; when the resolver gives null, the
            // original shape is used as is.
            shape = ShapeCurvePathSampler.EnsureOpenPathLeaf(shape) ?? shape;
            // First choice: read the native freeform segments, which keeps curve geometry closest
            // to what is drawn.
            if (ShapeCurvePathSampler.TryBuildPathFromNativeFreeformSegments(
                    shape,
                    PathSpacingPt,
                    out slidePath,
                    out _) &&
                slidePath != null &&
                slidePath.Count >= 2)
            {
                return true;
            }

            // Second choice: build the path from the shape's vertex list.
            if (ShapeCurvePathSampler.TryBuildPathFromShapeVertices(
                    shape,
                    PathSpacingPt,
                    out slidePath) &&
                slidePath != null &&
                slidePath.Count >= 2)
            {
                return true;
            }

            // Third choice: generic open-path sampling at PathSpacingPt.
            if (ShapeCurvePathSampler.TrySampleOpenPath(shape, PathSpacingPt, out slidePath) &&
                slidePath != null &&
                slidePath.Count >= 2)
            {
                return true;
            }

            // Last resort: treat the shape as a polyline; its result is returned directly, so
            // false here means every strategy failed.
            return ShapeCurvePathSampler.TrySampleOpenPolylinePath(
                       shape,
                       PathSpacingPt,
                       out slidePath) &&
                   slidePath != null &&
                   slidePath.Count >= 2;
        }

        /// <summary>
        /// Any COM failure while reading Type counts as "not a freeform" instead of propagating.
        /// </summary>
        internal static bool IsFreeformLeaf(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                return (int)shape.Type == MsoFreeformType;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the point on the polyline nearest to the probe by projecting it onto every segment
        /// and keeping the closest projection. Because the comparison is strict, a tie keeps the
        /// earlier segment. Example: for path (0,0)-&gt;(10,0)-&gt;(10,10) and probe (4,3), segment
        /// 0 gives (4,0) at distance 3 and segment 1 gives (10,3) at distance 6, so segmentIndex is
        /// 0 and the point is (4,0).
        /// </summary>
        internal static bool TryProjectProbe(
            IReadOnlyList<(float X, float Y)> path,
            float probeX,
            float probeY,
            out int segmentIndex,
            out float pointX,
            out float pointY,
            out float distanceFromProbe)
        {
            // Defaults leave the probe unchanged and the distance at MaxValue, which is what
            // callers see on a false return.
            segmentIndex = 0;
            pointX = probeX;
            pointY = probeY;
            distanceFromProbe = float.MaxValue;
            if (path == null || path.Count < 2)
            {
                return false;
            }

            for (var i = 0; i < path.Count - 1; i++)
            {
                var (ax, ay) = path[i];
                var (bx, by) = path[i + 1];
                ProjectOntoSegment(ax, ay, bx, by, probeX, probeY, out var px, out var py);
                var d = Distance(px, py, probeX, probeY);
                if (d < distanceFromProbe)
                {
                    distanceFromProbe = d;
                    segmentIndex = i;
                    pointX = px;
                    pointY = py;
                }
            }

            // Stays false only if no projection gave a distance below MaxValue, for example when
            // coordinates are NaN.
            return distanceFromProbe < float.MaxValue;
        }

        /// <summary>
        /// 将开放 Freeform 在探针处切成前后两条（均为 Freeform 叶子），删除原图；
        /// 不允许回退为折线，否则线性化后无法继续直接拖动。
        /// </summary>
        internal static bool TrySplitFreeformPreservingGeometry(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out int createdCount)
        {
            // Same split, with the failure stage discarded.
            return TrySplitFreeformPreservingGeometry(
                source,
                cutSlideX,
                cutSlideY,
                out createdCount,
                out _);
        }

        internal static bool TrySplitFreeformPreservingGeometry(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out int createdCount,
            out LineScissorSplitStage failureStage)
        {
            createdCount = 0;
            failureStage = LineScissorSplitStage.None;
            // Uses the open-path leaf, so a group or wrapper resolves to the drawable freeform
            // before the slide lookup.
            source = ShapeCurvePathSampler.EnsureOpenPathLeaf(source) ?? source;
            var slide = ShapeThreeDFormatHelper.TryGetParentSlide(source);
            if (source == null || slide == null)
            {
                failureStage = LineScissorSplitStage.MissingShapeOrSlide;
                return false;
            }

            // The path is read again here to snap the cut point; the split helpers below read
            // their own geometry from the shape.
            if (!TryReadOpenPath(source, out var pathSlide) || pathSlide == null || pathSlide.Count < 2)
            {
                failureStage = LineScissorSplitStage.ReadOpenPath;
                return false;
            }

            // The projected point overwrites cutSlideX and cutSlideY, so every later strategy gets
            // a point lying on the path instead of the raw probe position.
            if (!TryProjectProbe(
                    pathSlide,
                    cutSlideX,
                    cutSlideY,
                    out _,
                    out cutSlideX,
                    out cutSlideY,
                    out _))
            {
                failureStage = LineScissorSplitStage.ProjectProbe;
                return false;
            }

            // 断点位于路径既有顶点附近时，直接在该节点处拆分。
            if (ShouldSplitAtExistingNode(source, cutSlideX, cutSlideY, out var breakNodeIndex))
            {
                // Returns 2 on success or 0 on failure; on 0 the method falls through to the
                // insert strategies and keeps this stage only until the next assignment.
                createdCount = SplitAtExistingNode(source, slide, breakNodeIndex);
                if (createdCount > 0)
                {
                    return true;
                }

                failureStage = LineScissorSplitStage.SplitAtExistingNode;
            }

            // ① 优先试复制 + 插入节点的原生拆分
            if (TrySplitByNativeDuplicateInsert(source, slide, cutSlideX, cutSlideY, out createdCount))
            {
                return true;
            }

            // From here on the reported stage stays DuplicateInsertNode even when the vertices
            // path fails; that path's own stage is not copied out.
            failureStage = LineScissorSplitStage.DuplicateInsertNode;
            LineScissorSplitStage verticesStage;
            if (TrySplitByVerticesPath(source, slide, cutSlideX, cutSlideY, out createdCount, out verticesStage))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Thin wrapper that fixes the sampling spacing for the duplicate-and-insert split.
        /// </summary>
        private static bool TrySplitByNativeDuplicateInsert(
            Shape source,
            Slide slide,
            float cutSlideX,
            float cutSlideY,
            out int createdCount)
        {
            return ShapeCurvePathSampler.TrySplitFreeformByDuplicateInsert(
                source,
                slide,
                cutSlideX,
                cutSlideY,
                PathSpacingPt,
                out createdCount);
        }

        /// <summary>诊断：执行拆分，失败时返回失败阶段，成功时返回 None。</summary>
        internal static LineScissorSplitStage ProbeSplitFailureStage(
            Shape source,
            float cutSlideX,
            float cutSlideY)
        {
            // This runs the real split, so on success the source shape has been replaced by new
            // shapes and only the stage value is returned.
            if (!TrySplitFreeformPreservingGeometry(
                    source,
                    cutSlideX,
                    cutSlideY,
                    out _,
                    out var stage))
            {
                return stage;
            }

            return LineScissorSplitStage.None;
        }

        /// <summary>
        /// 在剪刀探针处插入新节点，保持 Freeform；拆分后两段可继续整体或单节点拖动。
        /// </summary>
        internal static bool TryInsertFreeformVertex(
            Shape shape,
            Slide slide,
            float probeX,
            float probeY)
        {
            // Works like the split path: resolve the leaf, read the path, snap the probe onto it,
            // then have the sampler find the insertion node and exact point on the freeform.
            if (shape == null || slide == null)
            {
                return false;
            }

            shape = ShapeCurvePathSampler.EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null || !TryReadOpenPath(shape, out var pathSlide) ||
                pathSlide == null || pathSlide.Count < 2)
            {
                return false;
            }

            // The snapped coordinates replace probeX and probeY before the freeform-specific
            // resolution runs.
            if (!TryProjectProbe(
                    pathSlide,
                    probeX,
                    probeY,
                    out _,
                    out probeX,
                    out probeY,
                    out _))
            {
                return false;
            }

            if (!ShapeCurvePathSampler.TryResolveFreeformCutSlidePoint(
                    shape,
                    probeX,
                    probeY,
                    PathSpacingPt,
                    out var insertNodeIndex,
                    out var insertX,
                    out var insertY))
            {
                return false;
            }

            return ShapeCurvePathSampler.TryInsertFreeformNodeAt(
                shape,
                insertNodeIndex + 2,
                insertNodeIndex,
                insertX,
                insertY);
        }

        /// <summary>
        /// Decides whether to break at an existing node. It needs an interior point within snap
        /// range (TryResolveBreakNodeIndex); after that it checks the cut's parameter t on the
        /// freeform segment it lands on. Example: t = 0.02 or 0.97 gives true, t = 0.5 gives false,
        /// so a cut in the middle of a curved segment goes to the insert strategies even when the
        /// node is within tolerance.
        /// </summary>
        private static bool ShouldSplitAtExistingNode(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out int breakNodeIndex)
        {
            breakNodeIndex = 0;
            if (!TryResolveBreakNodeIndex(source, cutSlideX, cutSlideY, out breakNodeIndex))
            {
                return false;
            }

            // If the segments can't be built, the node snap alone decides and the method returns
            // true.
            if (!ShapeCurvePathSampler.TryBuildSlideFreeformSegments(source, out var segments) ||
                segments == null || segments.Count < 1)
            {
                return true;
            }

            // Likewise, a cut that can't be located on the segments still counts as a node split.
            if (!ShapeCurvePathSampler.TryLocateCutOnSlideSegments(
                    segments,
                    cutSlideX,
                    cutSlideY,
                    out _,
                    out var t,
                    out _,
                    out _))
            {
                return true;
            }

            return t <= 0.04f || t >= 0.96f;
        }

        /// <summary>
        /// Picks the interior control point nearest to the cut and returns it as a node index one
        /// higher than the point's zero-based index. At least three points are needed, so an
        /// interior point exists; endpoints are never candidates.
        /// </summary>
        private static bool TryResolveBreakNodeIndex(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out int breakNodeIndex)
        {
            breakNodeIndex = 0;
            if (!ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(
                    source,
                    out var pts) ||
                pts == null ||
                pts.Count < 3)
            {
                return false;
            }

            var polyLen = ShapeCurvePathSampler.ComputePolylineLength(pts);
            // Snap tolerance is 1.2% of path length, clamped to 8..36 pt. Example: length 1000
            // gives 12; length 100 gives 1.2, raised to 8; length 5000 gives 60, capped at 36.
            var snapTol = Math.Max(8f, Math.Min(36f, polyLen * 0.012f));
            var best = float.MaxValue;
            var bestNode = 0;
            for (var i = 1; i <= pts.Count - 2; i++)
            {
                var d = Distance(pts[i].X, pts[i].Y, cutSlideX, cutSlideY);
                if (d < best)
                {
                    best = d;
                    // Since i starts at 1, any match yields a node index of at least 2, which
                    // SplitAtExistingNode requires.
                    bestNode = i + 1;
                }
            }

            // bestNode stays 0 only if no distance was below MaxValue; otherwise the nearest
            // interior point must also lie within snapTol.
            if (bestNode < 2 || best > snapTol)
            {
                return false;
            }

            breakNodeIndex = bestNode;
            return true;
        }

        /// <summary>
        /// Rebuilds the shape as two new freeforms from subdivided Bezier segments. The z-order is
        /// read before any shape is created, and the source is deleted only after both new shapes
        /// exist.
        /// </summary>
        private static bool TrySplitByVerticesPath(
            Shape source,
            Slide slide,
            float cutSlideX,
            float cutSlideY,
            out int createdCount,
            out LineScissorSplitStage failureStage)
        {
            createdCount = 0;
            failureStage = LineScissorSplitStage.None;
            if (!TrySplitFreeformByBezierSubdivision(
                    source,
                    cutSlideX,
                    cutSlideY,
                    out var headSegs,
                    out var tailSegs,
                    out failureStage))
            {
                return false;
            }

            var zPos = ShapeThreeDFormatHelper.TryReadZOrderPosition(source);
            // Head and tail are created as separate freeforms; if the tail fails, the head is
            // deleted, so the slide never keeps a single half next to the original.
            var head = CreateRodFromSlideSegments(slide, source, headSegs);
            if (head == null)
            {
                failureStage = LineScissorSplitStage.CreateHeadFreeform;
                return false;
            }

            var tail = CreateRodFromSlideSegments(slide, source, tailSegs);
            if (tail == null)
            {
                failureStage = LineScissorSplitStage.CreateTailFreeform;
                ShapeThreeDFormatHelper.TryDeleteShape(head);
                return false;
            }

            // Head takes the source's z position and tail the next one up, so the pair sits where
            // the source was.
            ShapeThreeDFormatHelper.TryMatchZOrder(head, zPos);
            ShapeThreeDFormatHelper.TryMatchZOrder(tail, zPos + 1);
            ShapeThreeDFormatHelper.TryDeleteShape(source);
            createdCount = 2;
            return true;
        }

        /// <summary>
        /// Splits a point list at the cut point. The nearest projection onto any segment gives the
        /// cut; after that, the first interior anchor within snapTol (scanning from the start, not
        /// the nearest one) becomes a shared break point. Otherwise a new vertex is inserted, with
        /// the cut duplicated as the tail's first point and the head's last point.
        /// </summary>
        private static bool TrySplitAnchorListAtCut(
            IReadOnlyList<(float X, float Y)> anchors,
            float cutSlideX,
            float cutSlideY,
            out List<(float X, float Y)> head,
            out List<(float X, float Y)> tail)
        {
            head = null;
            tail = null;
            if (anchors == null || anchors.Count < 2)
            {
                return false;
            }

            var segIdx = 0;
            var bestDist = float.MaxValue;
            var cutX = cutSlideX;
            var cutY = cutSlideY;
            for (var i = 0; i < anchors.Count - 1; i++)
            {
                ProjectOntoSegment(
                    anchors[i].X,
                    anchors[i].Y,
                    anchors[i + 1].X,
                    anchors[i + 1].Y,
                    cutSlideX,
                    cutSlideY,
                    out var px,
                    out var py);
                var d = Distance(px, py, cutSlideX, cutSlideY);
                if (d >= bestDist)
                {
                    continue;
                }

                bestDist = d;
                segIdx = i;
                cutX = px;
                cutY = py;
            }

            var polyLen = ShapeCurvePathSampler.ComputePolylineLength(anchors);
            // Example: polyLen 1000 gives minTail max(0.35, 2) = 2 and snapTol max(10, 25) = 25;
            // polyLen 100 gives minTail 0.35 and snapTol 10.
            var minTail = Math.Max(MinHalfLengthPt, polyLen * 0.002f);
            var snapTol = Math.Max(10f, polyLen * 0.025f);

            for (var b = 1; b <= anchors.Count - 2; b++)
            {
                // Returns on the first anchor in range, and the anchor is copied into both halves.
                if (Distance(anchors[b].X, anchors[b].Y, cutX, cutY) <= snapTol)
                {
                    head = CopyAnchors(anchors, 0, b);
                    tail = CopyAnchors(anchors, b, anchors.Count - 1);
                    return head.Count >= 2 && tail.Count >= 2;
                }
            }

            // A cut closer than minTail to either endpoint would leave a near-zero piece, so the
            // split is refused.
            if (Distance(anchors[0].X, anchors[0].Y, cutX, cutY) < minTail ||
                Distance(anchors[anchors.Count - 1].X, anchors[anchors.Count - 1].Y, cutX, cutY) < minTail)
            {
                return false;
            }

            head = new List<(float X, float Y)>();
            // Head keeps anchors 0..segIdx and ends at the cut; tail starts at the cut and takes
            // the rest. AppendDistinct drops a point that repeats the cut.
            for (var i = 0; i <= segIdx; i++)
            {
                head.Add(anchors[i]);
            }

            AppendDistinct(head, (cutX, cutY));

            tail = new List<(float X, float Y)> { (cutX, cutY) };
            for (var i = segIdx + 1; i < anchors.Count; i++)
            {
                AppendDistinct(tail, anchors[i]);
            }

            return head.Count >= 2 && tail.Count >= 2;
        }

        /// <summary>
        /// 在切点处对 Bezier 分段细分，得到前后两段分段列表。
        /// </summary>
        private static bool TrySplitFreeformByBezierSubdivision(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out List<ShapeCurvePathSampler.SlideFreeformSegment> head,
            out List<ShapeCurvePathSampler.SlideFreeformSegment> tail,
            out LineScissorSplitStage failureStage)
        {
            // Builds the slide-space segments from the vertices, locates the cut as segment index
            // plus parameter t, then splits into head and tail segment lists. Each failure sets
            // the matching stage.
            head = null;
            tail = null;
            failureStage = LineScissorSplitStage.None;
            if (!ShapeCurvePathSampler.TryBuildSlideFreeformSegmentsFromVertices(
                    source,
                    out var segments))
            {
                failureStage = LineScissorSplitStage.BuildSlideSegments;
                return false;
            }

            if (!ShapeCurvePathSampler.TryLocateCutOnSlideSegments(
                    segments,
                    cutSlideX,
                    cutSlideY,
                    out var cutSegmentIndex,
                    out var t,
                    out var cutX,
                    out var cutY))
            {
                failureStage = LineScissorSplitStage.LocateCutOnSegments;
                return false;
            }

            // 半长：约占总长 0.3%（pt），且不小于 MinHalfLengthPt。
            var halfLength = Math.Max(
                MinHalfLengthPt,
                ShapeCurvePathSampler.ComputeSlideSegmentsLength(segments) * 0.003f);

            if (!ShapeCurvePathSampler.TrySplitSlideSegmentsAtCut(
                    segments,
                    cutSegmentIndex,
                    t,
                    cutX,
                    cutY,
                    halfLength,
                    out head,
                    out tail))
            {
                failureStage = LineScissorSplitStage.SplitSegmentsAtCut;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same subdivision, with the stage discarded.
        /// </summary>
        private static bool TrySplitFreeformByBezierSubdivision(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out List<ShapeCurvePathSampler.SlideFreeformSegment> head,
            out List<ShapeCurvePathSampler.SlideFreeformSegment> tail)
        {
            return TrySplitFreeformByBezierSubdivision(
                source,
                cutSlideX,
                cutSlideY,
                out head,
                out tail,
                out _);
        }

        /// <summary>
        /// 单点插入：保留所有分段，只在探针处插入新节点（Bezier）。
        /// </summary>
        private static bool TryInsertFreeformByBezierSubdivision(
            Shape shape,
            float probeX,
            float probeY,
            out List<ShapeCurvePathSampler.SlideFreeformSegment> merged)
        {
            merged = null;
            if (!ShapeCurvePathSampler.TryBuildSlideFreeformSegmentsFromVertices(
                    shape,
                    out var segments))
            {
                return false;
            }

            var segmentIndex = 0;
            if (!ShapeCurvePathSampler.TryLocateCutOnSlideSegments(
                    segments,
                    probeX,
                    probeY,
                    out segmentIndex,
                    out var t,
                    out var cutX,
                    out var cutY))
            {
                return false;
            }

            return ShapeCurvePathSampler.TryInsertSlideSegmentAtCut(
                segments,
                segmentIndex,
                t,
                cutX,
                cutY,
                MinHalfLengthPt,
                out merged);
        }

        /// <summary>
        /// Creates an open freeform from the segments and copies the template's outline. When the
        /// template's 3D is visible, it also applies the rod formatting with the path length and a
        /// line weight of at least 8 pt. Returns null only when the freeform itself can't be
        /// created.
        /// </summary>
        private static Shape CreateRodFromSlideSegments(
            Slide slide,
            Shape template,
            IReadOnlyList<ShapeCurvePathSampler.SlideFreeformSegment> segments)
        {
            var rod = ShapeCurvePathSampler.TryCreateOpenFreeformFromSlideSegments(slide, segments);
            if (rod == null)
            {
                return null;
            }

            CopyOutlineStyle(rod, template);
            var pathLength = ShapeCurvePathSampler.ComputeSlideSegmentsLength(segments);
            if (Shape3DSelectionHelper.TryIsThreeDVisible(template))
            {
                var lineWeight = Math.Max(ReadLineWeight(rod), 8f);
                ShapeThreeDFormatHelper.ApplyLineRod(
                    rod,
                    lineWeight,
                    pathLength,
                    0d,
                    45d,
                    0.45,
                    true,
                    true);
            }

            return rod;
        }

        /// <summary>
        /// 在既有节点处拆分：复制两份图形，前段保留 [1..断点]，后段保留 [断点..N]，
        /// 保留原有节点与控制点，避免重绘 Bezier 路径。
        /// </summary>
        internal static int SplitAtExistingNode(
            Shape source,
            Slide slide,
            int breakNodeIndex)
        {
            // A break index below 2 would leave the head with fewer than two nodes.
            if (source == null || slide == null || breakNodeIndex < 2)
            {
                return 0;
            }

            // The z position is read before the duplicates are added, so it refers to the source's
            // original place.
            var zPos = ShapeThreeDFormatHelper.TryReadZOrderPosition(source);
            var headShape = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(source, slide);
            var tailShape = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(source, slide);
            // If either copy failed, both are removed so no stray duplicate stays on the slide.
            if (headShape == null || tailShape == null)
            {
                ShapeThreeDFormatHelper.TryDeleteShape(headShape);
                ShapeThreeDFormatHelper.TryDeleteShape(tailShape);
                return 0;
            }

            // The tail's upper bound is read from the copy itself; on a failed trim both copies
            // are deleted and the source is kept.
            if (!TryKeepNodeRange(headShape, 1, breakNodeIndex) ||
                !TryKeepNodeRange(tailShape, breakNodeIndex, ReadNodeCount(tailShape)))
            {
                ShapeThreeDFormatHelper.TryDeleteShape(headShape);
                ShapeThreeDFormatHelper.TryDeleteShape(tailShape);
                return 0;
            }

            ShapeThreeDFormatHelper.TryMatchZOrder(headShape, zPos);
            ShapeThreeDFormatHelper.TryMatchZOrder(tailShape, zPos + 1);
            ShapeThreeDFormatHelper.TryDeleteShape(source);
            return 2;
        }

        /// <summary>
        /// Convenience overload that finds the slide from the shape; with no slide it returns 0 and
        /// touches nothing.
        /// </summary>
        internal static int SplitAtExistingNode(
            Shape source,
            int breakNodeIndex)
        {
            var slide = ShapeThreeDFormatHelper.TryGetParentSlide(source);
            return slide == null ? 0 : SplitAtExistingNode(source, slide, breakNodeIndex);
        }

        /// <summary>
        /// Splits the freeform's anchor list at the cut. The sampler gives the segment index, and
        /// the Bezier refinement gives the exact cut point. The result is then checked against
        /// interior anchors, the two endpoints, and the two ends of the chosen segment, in that
        /// order. Only if none of them is within snapTol is a new vertex added.
        /// </summary>
        private static bool TryBuildSplitAnchorPaths(
            Shape source,
            float cutSlideX,
            float cutSlideY,
            out List<(float X, float Y)> head,
            out List<(float X, float Y)> tail)
        {
            head = null;
            tail = null;
            if (!ShapeCurvePathSampler.TryReadFreeformSlideAnchors(
                    source,
                    out var anchors) ||
                anchors == null ||
                anchors.Count < 2)
            {
                return false;
            }

            var segmentIndex = 0;
            if (!ShapeCurvePathSampler.TryResolveFreeformInsertPoint(
                    source,
                    cutSlideX,
                    cutSlideY,
                    PathSpacingPt,
                    out segmentIndex,
                    out _,
                    out _))
            {
                return false;
            }

            ShapeCurvePathSampler.TryRefineFreeformCutOnBezier(
                source,
                cutSlideX,
                cutSlideY,
                PathSpacingPt,
                ref segmentIndex,
                out var cutX,
                out var cutY);

            // Clamped to 0..Count-2, so segmentIndex + 1 below is always a valid anchor.
            segmentIndex = Math.Max(0, Math.Min(anchors.Count - 2, segmentIndex));

            var polyLen = ShapeCurvePathSampler.ComputePolylineLength(anchors);
            // Example: polyLen 200 gives max(6, 3) = 6 pt; polyLen 1000 gives 15 pt.
            var snapTol = Math.Max(6f, polyLen * 0.015f);

            // 切点贴近既有内部锚点：直接在该锚点处断开。
            if (TryFindSnapAnchorIndex(anchors, cutX, cutY, snapTol, out var snapIndex))
            {
                head = CopyAnchors(anchors, 0, snapIndex);
                tail = CopyAnchors(anchors, snapIndex, anchors.Count - 1);
                return head.Count >= 2 && tail.Count >= 2;
            }

            if (!ValidateCutNotTooCloseToEndpoints(anchors, cutX, cutY))
            {
                return false;
            }

            // Cut near the start of its segment: break at that anchor, which both halves share.
            if (Distance(
                    anchors[segmentIndex].X,
                    anchors[segmentIndex].Y,
                    cutX,
                    cutY) <= snapTol)
            {
                head = CopyAnchors(anchors, 0, segmentIndex);
                tail = CopyAnchors(anchors, segmentIndex, anchors.Count - 1);
                return head.Count >= 2 && tail.Count >= 2;
            }

            // Cut near the end of its segment: break at the following anchor.
            if (Distance(
                    anchors[segmentIndex + 1].X,
                    anchors[segmentIndex + 1].Y,
                    cutX,
                    cutY) <= snapTol)
            {
                head = CopyAnchors(anchors, 0, segmentIndex + 1);
                tail = CopyAnchors(anchors, segmentIndex + 1, anchors.Count - 1);
                return head.Count >= 2 && tail.Count >= 2;
            }

            // General case: the cut becomes the head's last point and the tail's first point.
            head = CopyAnchors(anchors, 0, segmentIndex);
            AppendDistinct(head, (cutX, cutY));

            tail = new List<(float X, float Y)> { (cutX, cutY) };
            for (var i = segmentIndex + 1; i < anchors.Count; i++)
            {
                AppendDistinct(tail, anchors[i]);
            }

            return head.Count >= 2 && tail.Count >= 2;
        }

        /// <summary>
        /// 在切点处向锚点列表插入一个新顶点；切点贴近既有锚点或端点时放弃。
        /// </summary>
        private static bool TryBuildMergedAnchorPath(
            Shape shape,
            float probeX,
            float probeY,
            out List<(float X, float Y)> merged)
        {
            merged = null;
            if (!ShapeCurvePathSampler.TryReadFreeformSlideAnchors(
                    shape,
                    out var anchors) ||
                anchors == null ||
                anchors.Count < 2)
            {
                return false;
            }

            var segmentIndex = 0;
            if (!ShapeCurvePathSampler.TryResolveFreeformInsertPoint(
                    shape,
                    probeX,
                    probeY,
                    PathSpacingPt,
                    out segmentIndex,
                    out _,
                    out _))
            {
                return false;
            }

            // 用 Bezier 上的命中点作为插入顶点。
            ShapeCurvePathSampler.TryRefineFreeformCutOnBezier(
                shape,
                probeX,
                probeY,
                PathSpacingPt,
                ref segmentIndex,
                out var cutSlideX,
                out var cutSlideY);

            // Keeps segmentIndex + 1 within the list for the loop below.
            segmentIndex = Math.Max(0, Math.Min(anchors.Count - 2, segmentIndex));

            var polyLen = ShapeCurvePathSampler.ComputePolylineLength(anchors);
            var snapTol = Math.Max(6f, polyLen * 0.015f);

            foreach (var vertex in anchors)
            {
                if (Distance(
                        vertex.X,
                        vertex.Y,
                        cutSlideX,
                        cutSlideY) <= snapTol)
                {
                    return false;
                }
            }

            if (!ValidateCutNotTooCloseToEndpoints(anchors, cutSlideX, cutSlideY))
            {
                return false;
            }

            merged = CopyAnchors(anchors, 0, segmentIndex);
            AppendDistinct(merged, (cutSlideX, cutSlideY));

            for (var k = segmentIndex + 1; k < anchors.Count; k++)
            {
                AppendDistinct(merged, anchors[k]);
            }

            return merged.Count >= 3;
        }

        /// <summary>
        /// Returns the nearest interior anchor within snapTol, or -1; endpoints are skipped so a
        /// snap never yields an empty half.
        /// </summary>
        private static bool TryFindSnapAnchorIndex(
            IReadOnlyList<(float X, float Y)> anchors,
            float cutX,
            float cutY,
            float snapTol,
            out int anchorIndex)
        {
            anchorIndex = -1;
            var best = float.MaxValue;
            for (var i = 1; i <= anchors.Count - 2; i++)
            {
                var d = Distance(anchors[i].X, anchors[i].Y, cutX, cutY);
                if (d > snapTol || d >= best)
                {
                    continue;
                }

                best = d;
                anchorIndex = i;
            }

            return anchorIndex >= 1;
        }

        /// <summary>
        /// True only when the cut is at least MinHalfLengthPt from both endpoints; lists shorter
        /// than two points are rejected.
        /// </summary>
        private static bool ValidateCutNotTooCloseToEndpoints(
            IReadOnlyList<(float X, float Y)> anchors,
            float cutX,
            float cutY)
        {
            if (anchors == null || anchors.Count < 2)
            {
                return false;
            }

            var first = anchors[0];
            var last = anchors[anchors.Count - 1];
            if (Distance(first.X, first.Y, cutX, cutY) < MinHalfLengthPt)
            {
                return false;
            }

            if (Distance(last.X, last.Y, cutX, cutY) < MinHalfLengthPt)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies an inclusive index range, clamped to the list bounds; if from ends up past to,
        /// the list is empty. Example: Count 5, from 3, to 9 gives anchors 3 and 4.
        /// </summary>
        private static List<(float X, float Y)> CopyAnchors(
            IReadOnlyList<(float X, float Y)> anchors,
            int fromInclusive,
            int toInclusive)
        {
            var list = new List<(float X, float Y)>();
            fromInclusive = Math.Max(0, fromInclusive);
            toInclusive = Math.Min(anchors.Count - 1, toInclusive);
            for (var i = fromInclusive; i <= toInclusive; i++)
            {
                list.Add(anchors[i]);
            }

            return list;
        }

        /// <summary>
        /// Polyline counterpart of CreateRodFromSlideSegments: builds a smoothed freeform through
        /// the points and measures the rod length as the polyline length.
        /// </summary>
        private static Shape CreateSmoothRodFromPath(
            Slide slide,
            Shape template,
            IReadOnlyList<(float X, float Y)> path)
        {
            var rod = ShapeCurvePathSampler.TryCreateSmoothOpenFreeform(slide, path);
            if (rod == null)
            {
                return null;
            }

            CopyOutlineStyle(rod, template);
            if (Shape3DSelectionHelper.TryIsThreeDVisible(template))
            {
                var lineWeight = Math.Max(ReadLineWeight(rod), 8f);
                ShapeThreeDFormatHelper.ApplyLineRod(
                    rod,
                    lineWeight,
                    ShapeCurvePathSampler.ComputePolylineLength(path),
                    0d,
                    45d,
                    0.45,
                    true,
                    true);
            }

            return rod;
        }

        private static void CopyOutlineStyle(Shape created, Shape template)
        {
            // A line colour read as 0 is replaced by the template's fill colour.
            var lineResolvedRgb = ShapeThreeDFormatHelper.TryReadLineRgb(template);
            if (lineResolvedRgb == 0)
            {
                lineResolvedRgb = ShapeThreeDFormatHelper.TryReadFillRgb(template);
            }

            // ReadLineWeight never returns less than 0.8, so only weights from 0.8 up to below
            // 0.85, or its fallback, would fall under this threshold. Example replacement: a 100 x
            // 40 template gives max(1.25, 40 x 0.06) = 2.4 pt; a 10 x 10 template gives 1.25 pt.
            var weight = ReadLineWeight(template);
            if (weight < 0.85f)
            {
                weight = Math.Max(1.25f, Math.Min(template.Width, template.Height) * 0.06f);
            }

            try
            {
                // Late-bound access goes through COM at run time; -1 is msoTrue for Visible.
                dynamic dstLine = created;
                dstLine.Line.Visible = -1;
                dstLine.Line.Weight = weight;
                dstLine.Line.ForeColor.RGB = lineResolvedRgb;
            }
            catch
            {
                // 线条样式设置失败时静默忽略。
            }
        }

        /// <summary>
        /// Returns the shape's line weight, raised to at least PathSpacingPt, or 1.5 when the COM
        /// read throws.
        /// </summary>
        private static float ReadLineWeight(Shape shape)
        {
            try
            {
                return Math.Max(PathSpacingPt, (float)shape.Line.Weight);
            }
            catch
            {
                return 1.5f;
            }
        }

        /// <summary>
        /// Deletes every node outside keepFrom..keepTo by COM index, which starts at 1. Nodes after
        /// the range go first, from the last one down, and then nodes before the range from
        /// keepFrom-1 down to 1. Deleting from the highest index down keeps the remaining lower
        /// indices valid. Example: 7 nodes, keep 3..5 deletes 7 and 6, then 2 and 1, leaving the
        /// original 3, 4 and 5.
        /// </summary>
        private static bool TryKeepNodeRange(Shape shape, int keepFrom, int keepTo)
        {
            if (shape == null || keepFrom < 1 || keepTo < keepFrom)
            {
                return false;
            }

            try
            {
                dynamic dynamicShape = shape;
                var count = (int)dynamicShape.Nodes.Count;
                // keepTo is clamped to the node count so the deletion loop never starts past the
                // last node.
                keepTo = Math.Min(keepTo, count);
                for (var i = count; i > keepTo; i--)
                {
                    dynamicShape.Nodes.Delete(i);
                }

                for (var i = keepFrom - 1; i >= 1; i--)
                {
                    dynamicShape.Nodes.Delete(i);
                }

                // Success also requires at least two nodes left, enough to draw a segment.
                return (int)dynamicShape.Nodes.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the Nodes collection can't be read; TryKeepNodeRange then clamps its
        /// upper bound to the real count.
        /// </summary>
        private static int ReadNodeCount(Shape shape)
        {
            try
            {
                dynamic dynamicShape = shape;
                return (int)(dynamicShape.Nodes.Count);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds the point unless it lies within MinHalfLengthPt of the current last point, which
        /// keeps zero-length segments out of the built paths; the first point is always added.
        /// </summary>
        private static void AppendDistinct(List<(float X, float Y)> sink, (float X, float Y) pt)
        {
            if (sink.Count == 0)
            {
                sink.Add(pt);
                return;
            }

            var (lx, ly) = sink[sink.Count - 1];
            if (Distance(lx, ly, pt.X, pt.Y) > MinHalfLengthPt)
            {
                sink.Add(pt);
            }
        }

        /// <summary>
        /// Clamped projection of (mx, my) onto segment a-&gt;b. Example: a (0,0), b (10,0), m (4,3)
        /// gives t 0.4 and point (4,0); m (-5,2) gives t -0.5, clamped to 0, so the point is a
        /// itself.
        /// </summary>
        private static void ProjectOntoSegment(
            float ax,
            float ay,
            float bx,
            float by,
            float mx,
            float my,
            out float px,
            out float py)
        {
            var vx = bx - ax;
            var vy = by - ay;
            var lenSq = vx * vx + vy * vy;
            // A segment shorter than 0.01 pt (squared length under 1e-4) is treated as the point
            // a, which avoids dividing by almost zero.
            if (lenSq < 1e-4f)
            {
                px = ax;
                py = ay;
                return;
            }

            var t = ((mx - ax) * vx + (my - ay) * vy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            px = ax + vx * t;
            py = ay + vy * t;
        }

        private static float Distance(float x1, float y1, float x2, float y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            // Plain Euclidean distance in slide points, computed in float and returned as float.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
