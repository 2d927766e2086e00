/*
 * Inserts nodes into PowerPoint freeform shapes and maps slide-space points onto and off the
 * freeform's path. To insert on a curve segment, the code first splits the existing cubic at the
 * parameter nearest the requested point, so the new node's control points keep the outline. If
 * that fails it falls back to simpler Nodes.Insert forms. Where a slide point must be related to
 * node coordinates, the FreeformNodeCoordMode values are compared: every mode in the
 * insert-argument and inverse-mapping methods, or a single resolved mode during cut refinement.
 * Nearest-point helpers project onto straight segments exactly and onto cubics by sampling and
 * then refining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Tries up to three insert forms in order, with shape.Nodes bound dynamically at runtime.
        /// For curve segments it first tries the three-point insert built from a split of the
        /// segment, then the simple curve insert. Last comes the two-coordinate insert with the
        /// caller's segment type. Any exception from the COM call yields false instead of
        /// propagating.
        /// </summary>
        private static bool TryInsertFreeformNodeLocalOnce(Microsoft.Office.Interop.PowerPoint.Shape shape, int insertIndex, int nodeSegIndex, int segmentType, int editingType, float localX, float localY)
        {
            try
            {
                dynamic nodes = shape.Nodes;
                if (segmentType == MsoSegmentCurve)
                {
                    float x1, y1, x2, y2, x3, y3;
                    if (TryBuildCurveInsertLocalArgsFromRaw(shape, nodeSegIndex, localX, localY, out x1, out y1, out x2, out y2, out x3, out y3))
                    {
                        nodes.Insert(insertIndex, segmentType, editingType, x1, y1, x2, y2, x3, y3);
                        return true;
                    }
                    // Reached when the split arguments could not be built, for example when the
                    // node pair is not interpolated as a curve.
                    if (TryInsertCurveNodeSimple(nodes, insertIndex, editingType, localX, localY))
                        return true;
                }
                // Used for non-curve segments, and for curve segments when both curve-specific
                // attempts failed.
                nodes.Insert(insertIndex, segmentType, editingType, localX, localY);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the split in raw node coordinates with no coordinate-mode conversion, so
        /// rawX/rawY must already be in node space. nodeSegIndex must have a following node: with 5
        /// parsed nodes, only indices 0 to 3 are accepted.
        /// </summary>
        private static bool TryBuildCurveInsertLocalArgsFromRaw(Microsoft.Office.Interop.PowerPoint.Shape shape, int nodeSegIndex, float rawX, float rawY, out float x1, out float y1, out float x2, out float y2, out float x3, out float y3)
        {
            x1 = y1 = x2 = y2 = x3 = y3 = 0f;
            List<ParsedFreeformNode> nodes;
            if (!TryCollectFreeformSegmentNodes(shape, out nodes) || nodeSegIndex < 0 || nodeSegIndex >= nodes.Count - 1)
                return false;
            var a = nodes[nodeSegIndex];
            var b = nodes[nodeSegIndex + 1];
            // Neighbouring nodes are optional, null at either end of the path, and are handed to
            // the control resolver.
            var before = nodeSegIndex > 0 ? nodes[nodeSegIndex - 1] : null;
            var after = nodeSegIndex + 2 < nodes.Count ? nodes[nodeSegIndex + 2] : null;
            if (!ShouldInterpolateAsCurve(a, b)) return false;
            ResolveRawCubicControls(a, b, before, after, out var p1, out var p2, out var p0, out var p3);
            ProjectOntoCubicBezierWithT(p1, p2, p0, p3, rawX, rawY, out _, out _, out _, out var t);
            // Clamping keeps the split strictly inside the segment. A projection landing at t = 0
            // becomes 0.001, so the inserted node never coincides with an existing anchor.
            t = Math.Max(0.001f, Math.Min(0.999f, t));
            SubdivideCubicBezier(p1, p2, p0, p3, t, out var q1, out var q2, out var q3, out _, out _);
            // Only the first three subdivision outputs are used; they become the three coordinate
            // pairs passed to the nine-argument Insert.
            x1 = q1.Item1; y1 = q1.Item2; x2 = q2.Item1; y2 = q2.Item2; x3 = q3.Item1; y3 = q3.Item2;
            return true;
        }

        /// <summary>
        /// Passes segment type 1 with a single point, leaving control points to PowerPoint; an
        /// exception from the dynamic call returns false.
        /// </summary>
        private static bool TryInsertCurveNodeSimple(dynamic nodes, int insertIndex, int editingType, float localX, float localY)
        {
            try
            {
                nodes.Insert(insertIndex, 1, editingType, localX, localY);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same split as the raw variant, but the target is in slide coordinates. Each coordinate
        /// mode maps the anchors and neighbours to slide space, the cubic is projected there, and
        /// the mode giving the closest fit wins. Its split points are then converted back to node
        /// coordinates with that same mode.
        /// </summary>
        private static bool TryBuildCurveInsertLocalArgs(Microsoft.Office.Interop.PowerPoint.Shape shape, int nodeSegIndex, float slideInsertX, float slideInsertY, out float x1, out float y1, out float x2, out float y2, out float x3, out float y3)
        {
            x1 = y1 = x2 = y2 = x3 = y3 = 0f;
            List<ParsedFreeformNode> nodes;
            if (!TryCollectFreeformSegmentNodes(shape, out nodes) || nodes == null || nodeSegIndex < 0 || nodeSegIndex >= nodes.Count - 1)
                return false;

            var a = nodes[nodeSegIndex];
            var b = nodes[nodeSegIndex + 1];
            var before = nodeSegIndex > 0 ? nodes[nodeSegIndex - 1] : null;
            var after = nodeSegIndex + 2 < nodes.Count ? nodes[nodeSegIndex + 2] : null;
            if (!ShouldInterpolateAsCurve(a, b)) return false;

            var best = FreeformNodeCoordMode.LocalTransform;
            float bestDist = float.MaxValue;
            (float X, float Y) outP1 = default, outP2 = default, outP3 = default;

            foreach (FreeformNodeCoordMode mode in Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                var e1 = ConvertNodeLocal(shape, a.AnchorLocal.Item1, a.AnchorLocal.Item2, mode);
                var e2 = ConvertNodeLocal(shape, b.AnchorLocal.Item1, b.AnchorLocal.Item2, mode);
                (float X, float Y)? beforeE = before != null ? ConvertNodeLocal(shape, before.AnchorLocal.Item1, before.AnchorLocal.Item2, mode) : (System.ValueTuple<float,float>?)null;
                (float X, float Y)? afterE = after != null ? ConvertNodeLocal(shape, after.AnchorLocal.Item1, after.AnchorLocal.Item2, mode) : (System.ValueTuple<float,float>?)null;
                ResolveCubicControls(shape, a, b, mode, e1, e2, beforeE, afterE, out var c1, out var c2);

                ProjectOntoCubicBezierWithT(e1, c1, c2, e2, slideInsertX, slideInsertY, out var px, out var py, out var d, out var t);
                // The strict comparison means a tie keeps the mode that came earlier in enum
                // order.
                if (d >= bestDist) continue;
                SubdivideCubicBezier(e1, c1, c2, e2, t, out var cq1, out var cq2, out var cq3, out _, out _);
                bestDist = d;
                best = mode;
                outP1 = cq1;
                outP2 = cq2;
                outP3 = cq3;
            }

            // If no mode improved on the initial float.MaxValue, no split was found and false is
            // returned.
            if (bestDist >= float.MaxValue * 0.5f) return false;

            SlideToNodeLocalForMode(shape, outP1.X, outP1.Y, best, out x1, out y1);
            SlideToNodeLocalForMode(shape, outP2.X, outP2.Y, best, out x2, out y2);
            SlideToNodeLocalForMode(shape, outP3.X, outP3.Y, best, out x3, out y3);
            return true;
        }

        /// <summary>将插入锚点吸附到 Freeform 实际折线/曲线上，返回更新后的 nodeSegIndex。</summary>
        internal static bool TryRefineFreeformCutOnBezier(Microsoft.Office.Interop.PowerPoint.Shape shape, float cutSlideX, float cutSlideY, float spacingPt, ref int nodeSegIndex, out float refinedSlideX, out float refinedSlideY)
        {
            // Outputs start as the input point, so a false return hands back the original cut
            // unchanged.
            refinedSlideX = cutSlideX;
            refinedSlideY = cutSlideY;
            // Uses the open-path leaf when EnsureOpenPathLeaf returns one, otherwise the shape as
            // passed.
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            List<ParsedFreeformNode> nodes;
            if (shape == null || !TryCollectFreeformSegmentNodes(shape, out nodes) || nodes == null || nodes.Count < 2)
                return false;

            spacingPt = Math.Max(0.35f, spacingPt);
            float best = float.MaxValue;
            int bestSeg = nodeSegIndex;
            float bx = cutSlideX;
            float by = cutSlideY;

            var mode = FreeformNodeCoordMode.LocalTransform;
            // One coordinate mode is resolved for the whole path and reused for every segment,
            // with LocalTransform as the fallback.
            if (!TryResolveBestFreeformNodeCoordMode(shape, nodes, out mode))
                mode = FreeformNodeCoordMode.LocalTransform;

            // Scans every segment and keeps the nearest projection; the strict comparison makes
            // the earliest segment win ties. Because at least two nodes exist, at least one
            // segment is checked.
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                var a = nodes[i];
                var b = nodes[i + 1];
                var e1 = ConvertNodeLocal(shape, a.AnchorLocal.Item1, a.AnchorLocal.Item2, mode);
                var e2 = ConvertNodeLocal(shape, b.AnchorLocal.Item1, b.AnchorLocal.Item2, mode);

                float px, py, dist;
                if (ShouldInterpolateAsCurve(a, b))
                {
                    ResolveCubicControls(shape, a, b, mode, e1, e2, out var e3, out var e4);
                    ProjectOntoCubicBezier(e1, e3, e4, e2, cutSlideX, cutSlideY, out px, out py, out dist);
                }
                else
                {
                    ProjectOntoLineSegment(e1, e2, cutSlideX, cutSlideY, out px, out py, out dist);
                }

                if (dist >= best) continue;
                best = dist;
                bestSeg = i;
                bx = px;
                by = py;
            }

            // The ref index is overwritten with the winning segment, which may differ from the
            // caller's original guess.
            nodeSegIndex = bestSeg;
            refinedSlideX = bx;
            refinedSlideY = by;
            return true;
        }

        /// <summary>
        /// A coarse pass samples 73 points at t = 0, 1/72, ..., 1. Four refinement passes then
        /// halve the step and test t minus and plus the step around the best t. The final step is
        /// 1/1152, and distance is only ever lowered.
        /// </summary>
        private static void ProjectOntoCubicBezier(
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float mx,
            float my,
            out float px,
            out float py,
            out float distance)
        {
            // Outputs default to p0. The first sample at t = 0 replaces them unless its distance
            // is not a finite number.
            px = p0.X;
            py = p0.Y;
            distance = float.MaxValue;
            const int segments = 72;
            float bestT = 0f;
            for (int s = 0; s <= segments; s++)
            {
                float t = s / (float)segments;
                var p = EvaluateCubicBezier(p0, p1, p2, p3, t);
                float d = Distance(p, (mx, my));
                if (d >= distance) continue;
                distance = d;
                bestT = t;
                px = p.Item1;
                py = p.Item2;
            }

            float span = 1f / segments;
            for (int iter = 0; iter < 4; iter++)
            {
                span *= 0.5f;
                foreach (var delta in new[] { -1f, 1f })
                {
                    // Clamping keeps refinement probes inside the curve's 0..1 parameter range.
                    float t = Math.Max(0f, Math.Min(1f, bestT + delta * span));
                    var p = EvaluateCubicBezier(p0, p1, p2, p3, t);
                    float d = Distance(p, (mx, my));
                    if (!(d < distance)) continue;
                    distance = d;
                    bestT = t;
                    px = p.Item1;
                    py = p.Item2;
                }
            }
        }

        /// <summary>
        /// Projects onto the segment by clamping the perpendicular-foot parameter to 0..1. For a =
        /// (0,0), b = (10,0) and m = (15,3): t = 150/100 = 1.5, clamped to 1, giving (10,0) at
        /// distance about 5.83.
        /// </summary>
        private static void ProjectOntoLineSegment(
            (float X, float Y) a,
            (float X, float Y) b,
            float mx,
            float my,
            out float px,
            out float py,
            out float distance)
        {
            var abx = b.X - a.X;
            var aby = b.Y - a.Y;
            var len2 = abx * abx + aby * aby;
            // A segment shorter than about 0.01 is treated as a point, which avoids dividing by a
            // near-zero squared length.
            if (len2 < 0.0001f)
            {
                px = a.X;
                py = a.Y;
                distance = Distance(a, (mx, my));
                return;
            }

            float t = ((mx - a.X) * abx + (my - a.Y) * aby) / len2;
            t = Math.Max(0f, Math.Min(1f, t));
            px = a.X + abx * t;
            py = a.Y + aby * t;
            distance = Distance((px, py), (mx, my));
        }

        /// <summary>画布拖点：反求 Freeform 节点坐标。</summary>
        internal static bool TrySlideToFreeformNodeLocal(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float slideX,
            float slideY,
            out float localX,
            out float localY)
        {
            // Inverts the slide point under every coordinate mode and maps each candidate back
            // with ConvertNodeLocal. The candidate with the smallest round-trip error is kept.
            localX = localY = 0f;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            float bestError = float.MaxValue;
            bool ok = false;
            foreach (FreeformNodeCoordMode mode in Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                SlideToNodeLocalForMode(shape, slideX, slideY, mode, out var tx, out var ty);
                var roundTrip = ConvertNodeLocal(shape, tx, ty, mode);
                var err = Distance(roundTrip, (slideX, slideY));
                if (err >= bestError) continue;
                bestError = err;
                localX = tx;
                localY = ty;
                ok = true;
            }

            // Tolerance is 1.5% of the larger dimension, but never below 12: a 1000-wide shape
            // gets 15 and a 400-wide shape gets 12. On a false return, localX/localY still hold
            // the best candidate found.
            float tol = Math.Max(12f, Math.Max(shape.Width, shape.Height) * 0.015f);
            return ok && bestError <= tol;
        }
    }
}
