/*
 * Converts point lists and parsed freeform nodes into chained slide-space segments, each either a
 * straight line or a cubic Bézier, and works on those segment lists. Segments built here share
 * vertices, so each segment's P0 equals the previous segment's P3. The snapping, splitting and
 * endpoint-collection code relies on that. Other helpers flatten segments into a resampled
 * polyline and measure it, subdivide a cubic, project a point onto a cubic or a line, create an
 * open polyline shape on a slide, and score candidate paths against bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// 纯直线折线：每条线段 IsLine=true、EndEditingType=0。
        /// points：幻灯片坐标。
        /// </summary>
        internal static List<SlideFreeformSegment> BuildLineSegmentsFromPoints(IReadOnlyList<(float X, float Y)> points)
        {
            // Fewer than two points cannot form a segment, so the result is null rather than an
            // empty list.
            if (points == null || points.Count < 2)
                return null;
            var result = new List<SlideFreeformSegment>();
            // n points give n-1 segments that share their inner points; for example, points A, B,
            // C give A→B and B→C. P1 and P2 keep their defaults because line segments are read
            // only through P0 and P3.
            for (int i = 0; i < points.Count - 1; i++)
            {
                result.Add(new SlideFreeformSegment
                {
                    IsLine = true,
                    P0 = points[i],
                    P3 = points[i + 1],
                    EndEditingType = 0
                });
            }
            return result.Count >= 1 ? result : null;
        }

        /// <summary>将一组线段的端点收集为顶点折线（不采样）。</summary>
        private static List<(float X, float Y)> CollectEndpointPointsFromSegments(
            IReadOnlyList<SlideFreeformSegment> segments)
        {
            if (segments == null || segments.Count < 1)
                return null;
            // The path starts from the first segment's start, and after that only segment ends are
            // added, because each later start is taken to equal the previous end.
            var pts = new List<(float X, float Y)> { segments[0].P0 };
            foreach (var seg in segments)
            {
                // An end within 0.01 of the last kept point is dropped, so zero-length segments
                // add no duplicate vertex; a segment ending 0.005 away adds nothing.
                if (Distance(pts[pts.Count - 1], seg.P3) > 0.01f)
                    pts.Add(seg.P3);
            }
            // If every end collapses onto the start, only one point remains and null is returned.
            return pts.Count >= 2 ? pts : null;
        }

        /// <summary>
        /// Builds one segment per consecutive pair of parsed nodes, with anchors converted from
        /// node-local to slide coordinates by ConvertNodeLocal under the given mode.
        /// </summary>
        private static List<SlideFreeformSegment> BuildSlideFreeformSegmentsFromParsed(
            Shape shape,
            IReadOnlyList<ParsedFreeformNode> parsed,
            FreeformNodeCoordMode mode)
        {
            if (shape == null || parsed == null || parsed.Count < 2)
                return null;

            var segments = new List<SlideFreeformSegment>();
            for (int i = 0; i < parsed.Count - 1; i++)
            {
                var prevNode = parsed[i];
                var nextNode = parsed[i + 1];
                // The anchors just before p0 and just after p3 are passed as optional context when
                // control points are resolved; they are null at the first and last segment.
                var p0 = ConvertNodeLocal(shape, prevNode.AnchorLocal.X, prevNode.AnchorLocal.Y, mode);
                var p3 = ConvertNodeLocal(shape, nextNode.AnchorLocal.X, nextNode.AnchorLocal.Y, mode);
                (float X, float Y)? prevAnchor = i > 0
                    ? ConvertNodeLocal(shape, parsed[i - 1].AnchorLocal.X, parsed[i - 1].AnchorLocal.Y, mode)
                    : default((float X, float Y)?);
                (float X, float Y)? nextAnchor = i + 2 < parsed.Count
                    ? ConvertNodeLocal(shape, parsed[i + 2].AnchorLocal.X, parsed[i + 2].AnchorLocal.Y, mode)
                    : default((float X, float Y)?);

                // ShouldInterpolateAsCurve decides between a curve and a line for this node pair;
                // in both cases the segment takes its end editing type from the end node.
                if (ShouldInterpolateAsCurve(prevNode, nextNode))
                {
                    ResolveCubicControls(
                        shape, prevNode, nextNode, mode,
                        p0, p3, prevAnchor, nextAnchor,
                        out var p1, out var p2);
                    segments.Add(new SlideFreeformSegment
                    {
                        IsLine = false,
                        P0 = p0,
                        P1 = p1,
                        P2 = p2,
                        P3 = p3,
                        EndEditingType = nextNode.EditingType
                    });
                }
                else
                {
                    segments.Add(new SlideFreeformSegment
                    {
                        IsLine = true,
                        P0 = p0,
                        P3 = p3,
                        EndEditingType = nextNode.EditingType
                    });
                }
            }

            return segments.Count >= 1 ? segments : null;
        }

        /// <summary>
        /// Flattens all segments into one polyline, resampling lines and cubics at roughly
        /// spacingPt apart.
        /// </summary>
        private static List<(float X, float Y)> SlideSegmentsToPolyline(
            IReadOnlyList<SlideFreeformSegment> segments, float spacingPt)
        {
            if (segments == null || segments.Count < 1)
                return null;
            // The spacing has a floor of 0.35, so 0.1, zero or a negative value all become 0.35.
            spacingPt = Math.Max(0.35f, spacingPt);
            // The first start point is added once here; each segment is then appended from its own
            // P0 by the resampling helpers.
            var polyline = new List<(float X, float Y)> { segments[0].P0 };
            foreach (var seg in segments)
            {
                if (seg.IsLine)
                    AppendResampledLine(polyline, seg.P0, seg.P3, spacingPt);
                else
                    AppendResampledCubic(polyline, seg.P0, seg.P1, seg.P2, seg.P3, spacingPt);
            }
            return polyline.Count >= 2 ? polyline : null;
        }

        internal static float ComputeSlideSegmentsLength(IReadOnlyList<SlideFreeformSegment> segments)
        {
            // The length is that of a 2-pt resampling, so curved segments are measured as their
            // polyline approximation; null, empty or unusable input gives 0.
            var polyline = SlideSegmentsToPolyline(segments, 2f);
            return polyline != null ? ComputePolylineLength(polyline) : 0f;
        }

        /// <summary>
        /// The segment is copied field by field because it is a class, so split results share no
        /// segment objects with the input list.
        /// </summary>
        private static SlideFreeformSegment CloneSlideSegment(SlideFreeformSegment seg)
        {
            return new SlideFreeformSegment
            {
                IsLine = seg.IsLine,
                P0 = seg.P0,
                P1 = seg.P1,
                P2 = seg.P2,
                P3 = seg.P3,
                EndEditingType = seg.EndEditingType
            };
        }

        /// <param name="anchorAfterSegmentIndex">
        /// 切割锚点 = segments[anchorAfterSegmentIndex-1].P3（头段末端）与 segments[anchorAfterSegmentIndex].P0（尾段起点），
        /// 两段共享该顶点。
        /// </param>
        private static bool TrySplitSlideSegmentsAtAnchor(
            IReadOnlyList<SlideFreeformSegment> segments,
            int anchorAfterSegmentIndex,
            out List<SlideFreeformSegment> head,
            out List<SlideFreeformSegment> tail)
        {
            head = null;
            tail = null;
            // The index must leave at least one segment on each side. With 4 segments, indices 1
            // to 3 are valid, and index 2 gives a head of segments 0–1 and a tail of segments 2–3.
            // On failure both outputs stay null.
            if (segments == null || anchorAfterSegmentIndex <= 0 ||
                anchorAfterSegmentIndex >= segments.Count)
                return false;

            head = new List<SlideFreeformSegment>();
            for (int i = 0; i < anchorAfterSegmentIndex; i++)
                head.Add(CloneSlideSegment(segments[i]));

            tail = new List<SlideFreeformSegment>();
            for (int i = anchorAfterSegmentIndex; i < segments.Count; i++)
                tail.Add(CloneSlideSegment(segments[i]));

            return head.Count >= 1 && tail.Count >= 1;
        }

        /// <summary>将切点吸附到已存在节点（两段之间的公共顶点；不在曲段中间插新节点）。</summary>
        private static bool TrySnapCutToInteriorAnchor(
            IReadOnlyList<SlideFreeformSegment> segments,
            float cutX,
            float cutY,
            float snapTol,
            out int anchorAfterSegmentIndex)
        {
            anchorAfterSegmentIndex = -1;
            // An interior shared vertex needs at least two segments.
            if (segments == null || segments.Count < 2)
                return false;

            float bestD = float.MaxValue;
            // Only interior vertices are tried; the last segment's P3 is the path end and is never
            // a snap target.
            for (int seg = 0; seg < segments.Count - 1; seg++)
            {
                // 下一段的 P0 === 上一段的 P3；只看上一段的 P3 即可（避免重复）
                float d = Distance(segments[seg].P3, (cutX, cutY));
                // The nearest vertex within snapTol wins, and on a tie the earlier vertex stays.
                // With snapTol 3 and distances 2.5 at seg 0 and 1.0 at seg 2, the result is index
                // 3.
                if (d <= snapTol && d < bestD)
                {
                    bestD = d;
                    anchorAfterSegmentIndex = seg + 1;
                }
            }
            // When no vertex lies within tolerance, the index stays -1 and the method returns
            // false.
            return anchorAfterSegmentIndex > 0;
        }

        /// <summary>
        /// De Casteljau split at t. The left half is p0, leftControl1, leftControl2, splitPoint;
        /// the right half is splitPoint, rightControl1, rightControl2, p3.
        /// </summary>
        private static void SubdivideCubicBezier(
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float t,
            out (float X, float Y) leftControl1,
            out (float X, float Y) leftControl2,
            out (float X, float Y) splitPoint,
            out (float X, float Y) rightControl1,
            out (float X, float Y) rightControl2)
        {
            // t is clamped to [0,1]. The interpolation runs in double and is rounded to float only
            // when the outputs are written.
            t = (float)Math.Max(0.0, Math.Min(1.0, t));
            var a0 = ((double)p0.X, (double)p0.Y);
            var a1 = ((double)p1.X, (double)p1.Y);
            var a2 = ((double)p2.X, (double)p2.Y);
            var a3 = ((double)p3.X, (double)p3.Y);
            var u = (double)t;

            (double X, double Y) Lerp((double X, double Y) A, (double X, double Y) B, double f)
            {
                return (A.X + (B.X - A.X) * f, A.Y + (B.Y - A.Y) * f);
            }

            // Worked example at t=0.5 with p0=(0,0), p1=(0,2), p2=(2,2), p3=(2,0): q0=(0,1),
            // q1=(1,2), q2=(2,1), then r0=(0.5,1.5), r1=(1.5,1.5), and split point s=(1,1.5).
            var q0 = Lerp(a0, a1, u);
            var q1 = Lerp(a1, a2, u);
            var q2 = Lerp(a2, a3, u);
            var r0 = Lerp(q0, q1, u);
            var r1 = Lerp(q1, q2, u);
            var s = Lerp(r0, r1, u);

            leftControl1 = ((float)q0.X, (float)q0.Y);
            leftControl2 = ((float)r0.X, (float)r0.Y);
            splitPoint = ((float)s.X, (float)s.Y);
            rightControl1 = ((float)r1.X, (float)r1.Y);
            rightControl2 = ((float)q2.X, (float)q2.Y);
        }

        /// <summary>
        /// Takes the projection from ProjectOntoCubicBezier, then finds a parameter separately,
        /// first by coarse sampling and then by local refinement.
        /// </summary>
        private static void ProjectOntoCubicBezierWithT(
            (float X, float Y) p0,
            (float X, float Y) p1,
            (float X, float Y) p2,
            (float X, float Y) p3,
            float mx,
            float my,
            out float px,
            out float py,
            out float distance,
            out float bestT)
        {
            ProjectOntoCubicBezier(p0, p1, p2, p3, mx, my, out px, out py, out distance);
            // The coarse search samples 73 parameters, from t=0 to t=1 in steps of 1/72, and keeps
            // the closest one. Ties keep the lower t.
            bestT = 0f;
            float bestD = float.MaxValue;
            for (int i = 0; i <= 72; i++)
            {
                float t = i / 72f;
                var pt = EvaluateCubicBezier(p0, p1, p2, p3, t);
                float d = Distance(pt, (mx, my));
                if (d < bestD)
                {
                    bestD = d;
                    bestT = t;
                }
            }

            // Five passes halve the step from 1/72 down to 1/2304, trying bestT minus and plus the
            // step (clamped). The point outputs are overwritten only when a refined point beats
            // the best sample distance.
            float step = 1f / 72f;
            for (int pass = 0; pass < 5; pass++)
            {
                step *= 0.5f;
                foreach (float dir in new[] { -1f, 1f })
                {
                    float t = Math.Max(0f, Math.Min(1f, bestT + dir * step));
                    var pt = EvaluateCubicBezier(p0, p1, p2, p3, t);
                    float d = Distance(pt, (mx, my));
                    if (d < bestD)
                    {
                        bestD = d;
                        bestT = t;
                        px = pt.X;
                        py = pt.Y;
                        distance = d;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the clamped parameter of the perpendicular foot of (px,py) on a→b. With a=(0,0)
        /// and b=(10,0), the point (4,3) gives 0.4, and (-2,0) gives -0.2 clamped to 0.
        /// </summary>
        private static float ParamOnLineSegment(
            (float X, float Y) a,
            (float X, float Y) b,
            float px,
            float py)
        {
            float vx = b.X - a.X;
            float vy = b.Y - a.Y;
            float den = vx * vx + vy * vy;
            // A segment whose squared length is below 1e-4 (length under 0.01) is treated as a
            // point and returns 0.
            if (den < 1e-4f)
                return 0f;
            float u = ((px - a.X) * vx + (py - a.Y) * vy) / den;
            return Math.Max(0f, Math.Min(1f, u));
        }

        internal static Shape TryCreateOpenPolylineFreeform(
            Slide slide,
            IReadOnlyList<(float X, float Y)> points)
        {
            if (slide == null || points == null || points.Count < 2)
                return null;
            try
            {
                // Late binding through dynamic calls BuildFreeform, AddNodes and ConvertToShape on
                // the slide's shapes collection.
                dynamic sld = slide;
                // 0 = msoEditingAuto
                dynamic ff = sld.Shapes.BuildFreeform(
                    0,
                    points[0].X,
                    points[0].Y);
                // Each later point adds one straight segment, so n points give n-1 segments.
                for (int i = 1; i < points.Count; i++)
                {
                    // 0 = msoSegmentLine, 0 = msoEditingAuto
                    ff.AddNodes(
                        0,
                        0,
                        points[i].X,
                        points[i].Y);
                }
                // After conversion the fill is hidden and the line shown, so the shape renders as
                // an open stroke.
                Shape converted = (Shape)ff.ConvertToShape();
                dynamic shp = converted;
                shp.Fill.Visible = MsoTriStateFalse;
                shp.Line.Visible = MsoTriStateTrue;
                return converted;
            }
            catch
            {
                // Any exception while building or styling returns null instead of propagating.
                return null;
            }
        }

        /// <summary>按边界贴合得分更新最佳路径；weight 为策略权重。</summary>
        private static void TryStrategyCandidate(
            List<(float X, float Y)> candidate,
            string label,
            float weight,
            bool inGroup,
            ref float bLeft, ref float bTop, ref float bRight, ref float bBottom,
            ref float bestScore,
            ref List<(float X, float Y)> bestPath,
            ref string bestLabel)
        {
            // A candidate needs at least two points to be scored.
            if (candidate == null || candidate.Count < 2) return;
            // Inside a group, candidates whose labels contain either of these two markers are
            // skipped entirely.
            if (inGroup && (label.Contains("原始") || label.Contains("节点Catmull"))) return;
            float boundsFit = ScorePathAgainstBounds(candidate, bLeft, bTop, bRight, bBottom);
            float geoFit = ScorePathGeometryFit(candidate, bLeft, bTop, bRight, bBottom);
            // The score is the product of bounds fit, geometry fit and weight; for example, 0.9 ×
            // 0.8 × 1.2 = 0.864. Only a strictly higher score replaces the best, so the first of
            // equal scores is kept.
            float score = boundsFit * geoFit * weight;
            if (score > bestScore)
            {
                bestScore = score;
                bestPath = candidate;
                bestLabel = label;
            }
        }
        /// <summary>
        /// Keeps the first occurrence in insertion order and ignores duplicates, using a linear
        /// Contains check.
        /// </summary>
        private static void AddUniqueMoveToIndex(List<int> indices, int idx)
        {
            if (!indices.Contains(idx))
                indices.Add(idx);
        }

        /// <summary>
        /// Raw node data in node-local coordinates: the anchor, optional control points for the
        /// segment, and the segment and editing type codes.
        /// </summary>
        private sealed class ParsedFreeformNode
        {
            internal (float X, float Y) AnchorLocal;
            internal (float X, float Y)? SegControl1Local;
            internal (float X, float Y)? SegControl2Local;
            internal int SegmentType;
            internal int EditingType;
        }

        /// <summary>
        /// One slide-space segment. P1 and P2 carry cubic controls and are read only when IsLine is
        /// false.
        /// </summary>
        internal sealed class SlideFreeformSegment
        {
            internal bool IsLine;
            internal (float X, float Y) P0;
            internal (float X, float Y) P1;
            internal (float X, float Y) P2;
            internal (float X, float Y) P3;
            internal int EndEditingType;
        }
    }
}
