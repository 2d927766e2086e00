/*
 * Builds a closed outline polygon in slide coordinates from a PowerPoint shape. Freeform nodes are
 * read by trying each node coordinate mode and keeping the mode whose points score best against
 * the shape's slide-axis bounds. The corner-loop reader then removes repeated points, a closing
 * point and nearly collinear points. For other shapes it converts a duplicate to a freeform, reads
 * that and deletes it; if that fails, it uses the four rotated frame corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ppt = Microsoft.Office.Interop.PowerPoint;


namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Succeeds only for a freeform whose nodes give at least three points. The outline is
        /// never null, and it may still hold two points when false is returned.
        /// </summary>
        internal static bool TryExtractFilledFreeformOutline(Shape shape, out List<(float X, float Y)> outline)
        {
            outline = new List<(float, float)>();
            if (shape == null)
                return false;

            try
            {
                // Any exception from the late-bound Type read counts as not a freeform.
                if ((int)((dynamic)shape).Type != (int)MsoShapeType.msoFreeform)
                    return false;
            }
            catch
            {
                return false;
            }

            if (TryReadFreeformNodes(shape, outline))
                return outline.Count >= 3;

            return false;
        }

        /// <summary>
        /// Tries the shape's own freeform nodes first, then a converted duplicate, then the frame
        /// corners. Corners is null only when the shape is null or every source fails.
        /// </summary>
        internal static bool TryReadOutlineCornerLoop(Shape shape, out List<(float X, float Y)> corners)
        {
            corners = null;
            if (shape == null)
                return false;

            var raw = new List<(float X, float Y)>();

            if (TryReadFreeformNodes(shape, raw) && raw.Count >= 3)
            {
                corners = NormalizeOutlineCornerLoop(raw);
                return corners != null && corners.Count >= 3;
            }

            // Conversion changes a shape in place, so it runs on a duplicate and leaves the
            // caller's shape untouched. The finally block deletes the duplicate on every path,
            // including the early return true.
            Shape dup = Shape3DArrayPlacement.DuplicateShape(shape);
            if (dup != null)
            {
                try
                {
                    if (TryConvertAutoShapeToFreeform(dup))
                    {
                        raw.Clear();
                        if (TryReadFreeformNodes(dup, raw) && raw.Count >= 3)
                        {
                            corners = NormalizeOutlineCornerLoop(raw);
                            if (corners != null && corners.Count >= 3)
                                return true;
                        }
                    }
                }
                finally
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(dup);
                }
            }

            // This is the last resort. It returns null for shapes under 1pt wide or high.
            corners = BuildRotatedBoundingCorners(shape);
            return corners != null && corners.Count >= 3;
        }

        /// <summary>
        /// Returns true at once for a freeform and converts only autoshapes. Success is confirmed
        /// by reading Type again after ConvertToFreeform.
        /// </summary>
        private static bool TryConvertAutoShapeToFreeform(Shape shape)
        {
            if (shape == null)
                return false;

            try
            {
                dynamic dyn = shape;
                if ((int)dyn.Type == (int)MsoShapeType.msoFreeform)
                    return true;
                if ((int)dyn.Type != (int)MsoShapeType.msoAutoShape)
                    return false;

                TryNudgeAutoShapeAdjustmentsForOutlineRead(shape);
                dyn.ConvertToFreeform();
                return (int)((dynamic)shape).Type == (int)MsoShapeType.msoFreeform;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adjustments are indexed from 1. A value within 0.015 of 0 becomes 0.02, and a value
        /// within 0.015 of 1 becomes 0.98. For example, 0.005 becomes 0.02, 0.99 becomes 0.98 and
        /// 0.5 stays unchanged. Failures are ignored so the conversion is still attempted.
        /// </summary>
        private static void TryNudgeAutoShapeAdjustmentsForOutlineRead(Shape shape)
        {
            if (shape == null)
                return;

            try
            {
                dynamic dyn = shape;
                if ((int)dyn.Type != (int)MsoShapeType.msoAutoShape)
                    return;

                var adj = dyn.Adjustments;
                int n = (int)adj.Count;
                for (int i = 1; i <= n; i++)
                {
                    float v = (float)adj[i];
                    if (Math.Abs(v) < 0.015f)
                        adj[i] = 0.02f;
                    else if (Math.Abs(v - 1f) < 0.015f)
                        adj[i] = 0.98f;
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// AppendUniquePoint drops repeated points. The last point is removed when it lies within
        /// max(1.5pt, 4% of the ComputePolylineLength result) of the first, so the loop is not
        /// closed twice. A length of 300 gives a 12pt threshold, and a length of 20 gives 1.5pt.
        /// </summary>
        private static List<(float X, float Y)> NormalizeOutlineCornerLoop(List<(float X, float Y)> raw)
        {
            if (raw == null || raw.Count < 3)
                return null;

            var corners = new List<(float X, float Y)>(raw.Count);
            foreach (var p in raw)
                AppendUniquePoint(corners, p.X, p.Y);

            if (corners.Count >= 2 &&
                Distance(corners[0], corners[corners.Count - 1]) <= Math.Max(1.5f, ComputePolylineLength(corners) * 0.04f))
                corners.RemoveAt(corners.Count - 1);

            corners = SimplifyCollinearVertices(corners, closedLoop: true);
            if (corners == null || corners.Count < 3)
                return null;

            return corners;
        }

        /// <summary>
        /// Repeats full passes until a pass removes nothing. A closed loop wraps neighbours around
        /// the ends and never drops below three points. An open polyline always keeps both
        /// endpoints. With fewer than three points the input is returned as a copy, and null input
        /// returns null.
        /// </summary>
        internal static List<(float X, float Y)> SimplifyCollinearVertices(
            IReadOnlyList<(float X, float Y)> points,
            bool closedLoop,
            float tolerancePt = 1.5f)
        {
            if (points == null || points.Count < 3)
                return points != null ? new List<(float X, float Y)>(points) : null;

            var outPts = new List<(float X, float Y)>(points);
            bool changed = true;
            while (changed && outPts.Count >= 3)
            {
                changed = false;
                // Walking backwards means RemoveAt shifts only indices already visited in this
                // pass.
                for (int i = outPts.Count - 1; i >= 0; i--)
                {
                    if (closedLoop && outPts.Count <= 3)
                        break;
                    if (!closedLoop && (i == 0 || i == outPts.Count - 1))
                        continue;

                    var a = outPts[(i - 1 + outPts.Count) % outPts.Count];
                    var b = outPts[i];
                    var c = outPts[(i + 1) % outPts.Count];
                    if (!IsNearlyCollinear(a, b, c, tolerancePt))
                        continue;

                    outPts.RemoveAt(i);
                    changed = true;
                }
            }

            return outPts;
        }

        /// <summary>
        /// dist is the perpendicular distance from mid to line a–b, taken from the cross product
        /// divided by the length. t is mid's projection along a–b and must lie within [-0.02,
        /// 1.02], so a spike beyond an end is kept. For example, with a=(0,0), b=(10,0): mid=(5,1)
        /// gives dist 1 and t 0.5, so it is collinear; mid=(15,0) gives dist 0 but t 1.5, so it is
        /// not. When a and b nearly coincide, mid is always treated as removable.
        /// </summary>
        private static bool IsNearlyCollinear(
            (float X, float Y) a,
            (float X, float Y) mid,
            (float X, float Y) b,
            float tolerancePt)
        {
            float vx = b.X - a.X;
            float vy = b.Y - a.Y;
            float len = (float)Math.Sqrt(vx * vx + vy * vy);
            if (len < 0.01f)
                return true;

            float dist = Math.Abs((mid.X - a.X) * vy - (mid.Y - a.Y) * vx) / len;
            if (dist > tolerancePt)
                return false;

            float t = ((mid.X - a.X) * vx + (mid.Y - a.Y) * vy) / (len * len);
            return t >= -0.02f && t <= 1.02f;
        }

        private static List<(float X, float Y)> BuildRotatedBoundingCorners(Shape shape)
        {
            var corners = new List<(float X, float Y)>(4);
            if (shape == null || shape.Width < 1f || shape.Height < 1f)
                return null;

            float w = shape.Width;
            float h = shape.Height;
            // Frame corners in shape-local order: top-left, top-right, bottom-right, bottom-left.
            var local = new[]
            {
                (X: 0f, Y: 0f),
                (X: w, Y: 0f),
                (X: w, Y: h),
                (X: 0f, Y: h)
            };

            foreach (var lp in local)
            {
                ShapeLocalToSlide(shape, lp.X, lp.Y, out float sx, out float sy);
                corners.Add((sx, sy));
            }

            return corners;
        }

        private static bool TryReadFreeformNodes(Shape shape, List<(float X, float Y)> slidePoints)
        {
            // Clearing first means a failed read leaves no stale points for the caller.
            slidePoints?.Clear();
            if (shape == null || slidePoints == null)
                return false;

            if (!TryCollectFreeformRawNodes(shape, out var raw) || raw.Count < 2)
                return false;

            TryGetShapeSlideAxisBounds(shape, out float minX, out float maxX, out float minY, out float maxY);

            List<(float X, float Y)> best = null;
            float bestScore = float.MinValue;
            // A strict greater-than comparison keeps the earliest mode when scores tie.
            foreach (FreeformNodeCoordMode mode in Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                var cand = ConvertFreeformRawNodes(shape, raw, mode);
                if (cand.Count < 2)
                    continue;

                float score = ScorePathAgainstBounds(cand, minX, maxX, minY, maxY);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = cand;
                }
            }

            // If no mode converts to two points, or the best score is under 0.35, LocalTransform
            // is used whatever its score.
            if (best == null || bestScore < 0.35f)
                best = ConvertFreeformRawNodes(shape, raw, FreeformNodeCoordMode.LocalTransform);

            slidePoints.AddRange(best);
            return slidePoints.Count >= 2;
        }
    }
}
