/*
 * Builds open freeform outlines on a PowerPoint slide from chained line and Bezier segments, and
 * splits an existing freeform at a cut point into two shapes. Building prepares and validates the
 * segments, then tries a flattened vertex path before falling back to BuildFreeform with one node
 * per segment. Splitting resolves the cut point and its predecessor node, duplicates the source
 * twice and inserts the same cut node into both copies. It then trims each copy to one side of the
 * cut and deletes the source only after both copies succeed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        internal static Shape TryCreateOpenFreeformFromSlideSegments(
            Slide slide,
            IReadOnlyList<SlideFreeformSegment> segments)
        {
            // A null slide or a null or empty segment list yields null with nothing created.
            if (slide == null || segments == null || segments.Count < 1)
            {
                return null;
            }

            var prepared = PrepareSlideFreeformSegmentsForBuild(segments);
            if (prepared == null || !TryValidateSlideFreeformSegments(prepared))
            {
                return null;
            }

            // The vertex route is tried first. BuildFreeform is used only when flattening fails or
            // the vertex build returns null.
            if (TryFlattenBezierSegmentsToVertices(prepared, out var vertices))
            {
                var fromVertices = TryCreateOpenFreeformFromVertices(slide, vertices);
                if (fromVertices != null)
                {
                    return fromVertices;
                }
            }

            try
            {
                var first = prepared[0];
                dynamic sp = slide;
                dynamic shapes = sp.Shapes;
                // The path starts at the first segment's P0, and each segment adds only its P3.
                // Validation allowing each P0 to differ from the previous P3 only within tolerance
                // is what keeps the drawn chain close to the input.
                dynamic ff = shapes.BuildFreeform(MsoEditingCorner, first.P0.Item1, first.P0.Item2);

                foreach (var seg in prepared)
                {
                    if (seg.IsLine)
                    {
                        ff.AddNodes(MsoSegmentLine, MsoEditingCorner, seg.P3.Item1, seg.P3.Item2);
                    }
                    else
                    {
                        // Curve segments pass P1 and P2 as the control points before the end point
                        // P3.
                        ff.AddNodes(MsoSegmentCurve, MsoEditingCorner, seg.P1.Item1, seg.P1.Item2, seg.P2.Item1, seg.P2.Item2, seg.P3.Item1, seg.P3.Item2);
                    }
                }

                Shape result = (Shape)ff.ConvertToShape();
                dynamic ffShape = result;
                ffShape.Fill.Visible = MsoTriStateFalse;
                ffShape.Line.Visible = MsoTriStateTrue;
                return result;
            }
            catch
            {
                // Any COM or dynamic-binding failure during the build yields null instead of
                // throwing.
                return null;
            }
        }

        /// <summary>
        /// A list is valid only if every used point is finite and each segment starts within the
        /// chain tolerance of the previous segment's end.
        /// </summary>
        private static bool TryValidateSlideFreeformSegments(IReadOnlyList<SlideFreeformSegment> segments)
        {
            if (segments == null || segments.Count < 1)
            {
                return false;
            }

            var prev = segments[0].P0;
            var chainTol = ComputeSegmentChainTolerance(segments);
            foreach (var seg in segments)
            {
                if (!IsFinitePoint(seg.P0) || !IsFinitePoint(seg.P3))
                {
                    return false;
                }

                if (!seg.IsLine)
                {
                    if (!IsFinitePoint(seg.P1) || !IsFinitePoint(seg.P2))
                    {
                        return false;
                    }
                }

                // prev starts at the first P0, so the first segment always passes this gap test
                // with a distance of zero.
                if (Distance(prev, seg.P0) > chainTol)
                {
                    return false;
                }

                prev = seg.P3;
            }

            return true;
        }

        private static bool IsFinitePoint((float x, float y) pt)
        {
            return !float.IsNaN(pt.x)
                && !float.IsNaN(pt.y)
                && !float.IsInfinity(pt.x)
                && !float.IsInfinity(pt.y);
        }

        /// <summary>
        /// Editing type 1 stays 1, and 2 or 3 are kept as given. Any other value falls back to 0
        /// for a line and 2 for a curve. For example, a curve with type 0 resolves to 2.
        /// </summary>
        private static int ResolveFreeformEndEditingType(SlideFreeformSegment seg)
        {
            const int editingCorner = 1;
            const int editingSmooth = 2;
            const int editingSymmetric = 3;

            if (seg.EndEditingType == editingCorner)
            {
                return 1;
            }

            if (seg.EndEditingType == editingSmooth
                || seg.EndEditingType == editingSymmetric)
            {
                return seg.EndEditingType;
            }

            return seg.IsLine ? 0 : 2;
        }

        private static bool ValidateSlideCutNotAtEndpoints(
            IReadOnlyList<(float x, float y)> anchors,
            float cutX,
            float cutY,
            float spacingPt)
        {
            // With fewer than two anchors there is no path to measure, so the cut is accepted.
            if (anchors == null || anchors.Count < 2)
            {
                return true;
            }

            spacingPt = Math.Max(0.35f, spacingPt);
            var pathLen = ComputePolylineLength(anchors);
            // With a 1000 pt path and a 1 pt spacing, minEdge is max(1, 2) = 2 pt.
            var minEdge = Math.Max(spacingPt, pathLen * 0.002f);
            var p0 = anchors[0];
            var pEnd = anchors[anchors.Count - 1];
            // The cut must lie at least minEdge from both the first and the last anchor.
            return Distance(p0, (cutX, cutY)) >= minEdge && Distance(pEnd, (cutX, cutY)) >= minEdge;
        }

        /// <summary>拆分顺序：复制切开后的组件 → 再删除原几何。</summary>
        internal static bool TrySplitFreeformByDuplicateInsert(
            Shape source,
            Slide slide,
            float cutSlideX,
            float cutSlideY,
            float spacingPt,
            out int createdCount)
        {
            // createdCount stays 0 on every failure path.
            createdCount = 0;
            // If EnsureOpenPathLeaf returns null, the original source is used.
            source = EnsureOpenPathLeaf(source) ?? source;
            if (source == null || slide == null)
            {
                return false;
            }

            if (!TryResolveFreeformCutSlidePoint(
                    source,
                    cutSlideX,
                    cutSlideY,
                    spacingPt,
                    out var predY,
                    out var cutX,
                    out var cutY))
            {
                return false;
            }

            if (!TryReadFreeformCutAnchors(source, out var anchors)
                || !ValidateSlideCutNotAtEndpoints(anchors, cutX, cutY, spacingPt))
            {
                return false;
            }

            // The trimming below treats predY + 2 as the cut node's index in both copies. For
            // example, predY 3 gives node 5.
            var cutInsertIndex = predY + 2;
            // The z-order position is read before the duplicates exist, so it reflects the
            // source's place.
            var baseZ = ShapeThreeDFormatHelper.TryReadZOrderPosition(source);

            Shape dupLeft = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(source, slide);
            Shape dupRight = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(source, slide);
            // If either duplicate is missing, both are deleted and the source is left untouched.
            if (dupLeft == null || dupRight == null)
            {
                ShapeThreeDFormatHelper.TryDeleteShape(dupLeft);
                ShapeThreeDFormatHelper.TryDeleteShape(dupRight);
                return false;
            }

            // Both copies get the identical node at the same index, so the shared cut index lines
            // up in each.
            if (!TryInsertFreeformNodeAt(dupLeft, cutInsertIndex, predY, cutX, cutY)
                || !TryInsertFreeformNodeAt(dupRight, cutInsertIndex, predY, cutX, cutY))
            {
                ShapeThreeDFormatHelper.TryDeleteShape(dupLeft);
                ShapeThreeDFormatHelper.TryDeleteShape(dupRight);
                return false;
            }

            // The tail is read after insertion, so it includes the new cut node.
            var rightTail = ReadNodeCount(dupRight);

            // 先保留副本（左 / 右切开段）
            if (!TryKeepNodeRangeOnShape(dupLeft, 1, cutInsertIndex)
                || !TryKeepNodeRangeOnShape(dupRight, cutInsertIndex, rightTail))
            {
                ShapeThreeDFormatHelper.TryDeleteShape(dupLeft);
                ShapeThreeDFormatHelper.TryDeleteShape(dupRight);
                return false;
            }

            // The left piece takes the source's z position, and the right piece sits one step
            // above it.
            ShapeThreeDFormatHelper.TryMatchZOrder(dupLeft, baseZ);
            ShapeThreeDFormatHelper.TryMatchZOrder(dupRight, baseZ + 1);

            ShapeThreeDFormatHelper.TryDeleteShape(source);

            createdCount = 2;
            return true;
        }

        /// <summary>
        /// Deletes from the tail downward first so lower indices stay valid, then removes nodes
        /// below keepFrom. For example, 8 nodes kept 3..5 deletes 8, 7, 6, then 2, 1, leaving 3
        /// nodes.
        /// </summary>
        private static bool TryKeepNodeRangeOnShape(Shape shape, int keepFrom, int keepTo)
        {
            if (shape == null || keepFrom < 1 || keepTo < keepFrom)
            {
                return false;
            }

            try
            {
                dynamic nodes = shape.Nodes;
                int oldTail = (int)nodes.Count;
                keepTo = Math.Min(keepTo, oldTail);

                for (var i = oldTail; i > keepTo; i--)
                {
                    nodes.Delete(i);
                }

                for (var i = keepFrom - 1; i >= 1; i--)
                {
                    nodes.Delete(i);
                }

                // The trim succeeds only if at least two nodes remain to form a segment.
                return (int)nodes.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 on failure. A tail of 0 then makes the range trim reject the right copy.
        /// </summary>
        private static int ReadNodeCount(Shape shape)
        {
            try
            {
                return (int)((dynamic)shape).Nodes.Count;
            }
            catch
            {
                return 0;
            }
        }
    }
}
