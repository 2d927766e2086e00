/*
 * Turns a centre polyline into a filled PowerPoint freeform band, and recovers a centre polyline
 * and thickness from such a filled shape. To create a band, the centre path is refined and
 * BuildClosedRibbonOutline offsets each point along its normal by a linearly tapered half-width.
 * The outline is then smoothed and built as a freeform, and a build that throws is retried with
 * corner nodes. To extract, the shape's outline is sampled and split into two sides at two extreme
 * points; both sides are resampled to one count and paired points are averaged. All points are
 * (Xp, Yp) tuples in points, and the helpers share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// Holds no state; the methods hand point lists to each other and to ShapeCurvePathSampler.
    /// </summary>
    internal static class LineRibbonBuilder
    {
        /// <summary>
        /// Office enum values are kept as plain ints because the freeform builder and fill calls go
        /// through dynamic dispatch.
        /// </summary>
        private const int MsoEditingCorner = 1;

        private const int MsoEditingSymmetric = 3;

        private const int MsoSegmentLine = 0;

        private const int MsoTriStateTrue = -1;

        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Returns null instead of throwing when the slide is null, the path has under two points,
        /// the refined path is shorter than 0.01 pt or shape creation fails. Width moves linearly
        /// from widthStartPt at the first point to widthEndPt at the last, by arc length.
        /// </summary>
        internal static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateFilledRibbon(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> centerPath, float widthStartPt, float widthEndPt, int fillRgb)
        {
            if (slide == null || centerPath == null || centerPath.Count < 2)
            {
                return null;
            }
            // When the sampler returns null, the caller's points are used as given, copied into a
            // new list.
            List<(float, float)> list = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(centerPath, widthStartPt) ?? new List<(float, float)>(centerPath);
            List<(float, float)> list2 = BuildClosedRibbonOutline(list, widthStartPt, widthEndPt);
            // Fewer than four points, closing duplicate included, cannot enclose an area to fill.
            if (list2 == null || list2.Count < 4)
            {
                return null;
            }
            // Smoothing picks its flatness from the start width only, so a taper does not change
            // the sampling density.
            list2 = SmoothClosedRibbonOutline(list2, widthStartPt);
            return TryCreateSmoothClosedFreeform(slide, list2, fillRgb);
        }

        /// <summary>
        /// Failures before the thickness step leave centerPath null and thicknessPt at 1. If the
        /// final refine gives under two points, the method returns false with the thickness already
        /// set. On success the path runs from one split point to the other.
        /// </summary>
        internal static bool TryExtractCenterPathFromFilledRibbon(global::Microsoft.Office.Interop.PowerPoint.Shape shape, out List<(float Xp, float Yp)> centerPath, out float thicknessPt)
        {
            centerPath = null;
            thicknessPt = 1f;
            if (shape == null || !TryIsFilledRibbonCandidate(shape))
            {
                return false;
            }
            float minSide = Math.Max(4f, Math.Min(shape.Width, shape.Height));
            // The flatness is 22% of the short side, with that side floored at 4, clamped to
            // 0.35–1.2 pt. A 6 x 190 pt bar gives 1.32, clamped to 1.2; a 2 pt line uses 4 and
            // gives 0.88.
            float flatnessPt = Math.Max(0.35f, Math.Min(1.2f, minSide * 0.22f));
            List<(float, float)> flattened;
            // Fewer than eight sampled points is too coarse to split into two sides.
            if (!ShapeCurvePathSampler.TrySampleFilledShapeOutline(shape, flatnessPt, out flattened) || flattened == null || flattened.Count < 8)
            {
                return false;
            }
            List<(float, float)> ring = new List<(float, float)>(flattened);
            // A repeated first point at the end is dropped so the split walks do not meet the same
            // spot twice.
            if (FloatDist(ring[0], ring[ring.Count - 1]) < 0.05f)
            {
                ring.RemoveAt(ring.Count - 1);
            }
            List<(float, float)> sideA;
            List<(float, float)> sideB;
            if (!TrySplitRibbonOutline(ring, shape, out sideA, out sideB))
            {
                return false;
            }
            // The split walks side B from the far end back, so it is turned to run like side A.
            sideB.Reverse();
            // Both sides get the same count so index i on one side pairs with index i on the
            // other. The count is their mean clamped to 16–240, so 30 and 50 points give 40.
            int sampleCount = Math.Max(16, Math.Min(240, (sideA.Count + sideB.Count) / 2));
            List<(float, float)> sideA2 = ResamplePolylineToCount(sideA, sampleCount);
            List<(float, float)> sideB2 = ResamplePolylineToCount(sideB, sampleCount);
            if (sideA2 == null || sideB2 == null || sideA2.Count < 2)
            {
                return false;
            }
            List<(float, float)> list2 = new List<(float, float)>(sideA2.Count);
            for (int i = 0; i < sideA2.Count; i++)
            {
                (float Xp, float Yp) tuple = sideA2[i];
                (float Xp, float Yp) tuple2 = sideB2[i];
                // After the reversal, both sides start at the same split point and end at the
                // other, so the first and last midpoints are the split points themselves.
                list2.Add(((tuple.Xp + tuple2.Xp) * 0.5f, (tuple.Yp + tuple2.Yp) * 0.5f));
            }
            // The outline's area over the centre path's length, floored at 0.75 pt: the sides are
            // split at the outermost points, often the ends' corners, so paired side distances also
            // count the offset along the band. Example: a 6 x 190 pt bar gives 6 pt.
            float area = 0f;
            for (int i = 0; i < ring.Count; i++)
            {
                (float Xp, float Yp) a = ring[i];
                (float Xp, float Yp) b = ring[(i + 1) % ring.Count];
                area += a.Xp * b.Yp - b.Xp * a.Yp;
            }
            // The 0.001 floor on the length keeps a degenerate centre path from dividing by zero.
            thicknessPt = Math.Max(0.75f, Math.Abs(area) * 0.5f / Math.Max(0.001f, ComputePolylineLength(list2)));
            // Refined with the measured thickness, the same width argument that creation passes to
            // the sampler.
            centerPath = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(list2, thicknessPt);
            return centerPath != null && centerPath.Count >= 2;
        }

        /// <summary>
        /// Any exception while reading the fill or the nodes counts as a rejection rather than
        /// propagating.
        /// </summary>
        private static bool TryIsFilledRibbonCandidate(global::Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }
            try
            {
                // Only visible fills qualify.
                if ((int)shape.Fill.Visible != MsoTriStateTrue)
                {
                    return false;
                }
                // Fill type 6 is rejected outright.
                if ((int)shape.Fill.Type == 6)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            // Sizes are floored at 0.5 so the ratio below never divides by zero.
            float width = Math.Max(0.5f, shape.Width);
            float height = Math.Max(0.5f, shape.Height);
            float shortSide = Math.Min(width, height);
            float longSide = Math.Max(width, height);
            if (longSide < 4f)
            {
                return false;
            }
            // A short-to-long ratio above 0.78 is treated as near square; 50 x 45 gives 0.9, and
            // such a shape passes only with 12 or more nodes.
            if (shortSide / longSide > 0.78f)
            {
                try
                {
                    if ((int)shape.Nodes.Count < 12)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the long-axis split first and the farthest-pair split second, accepting either
        /// only when the sides are balanced. When both are rejected, both out lists are reset to
        /// null.
        /// </summary>
        private static bool TrySplitRibbonOutline(IReadOnlyList<(float Xp, float Yp)> outline, global::Microsoft.Office.Interop.PowerPoint.Shape shape, out List<(float Xp, float Yp)> sideA, out List<(float Xp, float Yp)> sideB)
        {
            sideA = null;
            sideB = null;
            if (outline == null || outline.Count < 6)
            {
                return false;
            }
            if (TrySplitOutlineByAxisExtrema(outline, shape, out sideA, out sideB) && AreRibbonSidePathsBalanced(sideA, sideB))
            {
                return true;
            }
            if (TrySplitOutlineByFarthestPair(outline, out sideA, out sideB) && AreRibbonSidePathsBalanced(sideA, sideB))
            {
                return true;
            }
            sideA = null;
            sideB = null;
            return false;
        }

        private static bool TrySplitOutlineByAxisExtrema(IReadOnlyList<(float Xp, float Yp)> outline, global::Microsoft.Office.Interop.PowerPoint.Shape shape, out List<(float Xp, float Yp)> sideA, out List<(float Xp, float Yp)> sideB)
        {
            sideA = null;
            sideB = null;
            // The long axis comes from the shape's bounding box, not from the sampled points. The
            // strict comparisons below keep the first index among equal extremes.
            bool alongX = shape.Width >= shape.Height;
            int minIndex = 0;
            int maxIndex = 0;
            float minValue = float.MaxValue;
            float maxValue = float.MinValue;
            for (int i = 0; i < outline.Count; i++)
            {
                float value = (alongX ? outline[i].Xp : outline[i].Yp);
                if (value < minValue)
                {
                    minValue = value;
                    minIndex = i;
                }
                if (value > maxValue)
                {
                    maxValue = value;
                    maxIndex = i;
                }
            }
            // A span under 2 pt along that axis gives no usable ends.
            if (Math.Abs(maxValue - minValue) < 2f)
            {
                return false;
            }
            // Both walks go forward around the ring and include both extreme points, so the two
            // sides share their end points.
            sideA = WalkOutline(outline, minIndex, maxIndex);
            sideB = WalkOutline(outline, maxIndex, minIndex);
            return sideA != null && sideB != null;
        }

        /// <summary>
        /// Compares every pair of points, so the cost grows with the square of the outline size; on
        /// a tie, the first pair found is kept.
        /// </summary>
        private static bool TrySplitOutlineByFarthestPair(IReadOnlyList<(float Xp, float Yp)> outline, out List<(float Xp, float Yp)> sideA, out List<(float Xp, float Yp)> sideB)
        {
            sideA = null;
            sideB = null;
            int firstIndex = 0;
            int secondIndex = 0;
            float maxDist = 0f;
            for (int i = 0; i < outline.Count; i++)
            {
                for (int j = i + 1; j < outline.Count; j++)
                {
                    float dist = FloatDist(outline[i], outline[j]);
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        firstIndex = i;
                        secondIndex = j;
                    }
                }
            }
            // Points under 3 pt apart are too close to split on.
            if (maxDist < 3f)
            {
                return false;
            }
            sideA = WalkOutline(outline, firstIndex, secondIndex);
            sideB = WalkOutline(outline, secondIndex, firstIndex);
            return sideA != null && sideB != null;
        }

        /// <summary>
        /// Sides are balanced when their length difference is at most 38% of their sum: 100 and 60
        /// give 0.25 and pass, while 100 and 40 give about 0.43 and fail. Each side also needs
        /// three points, and the total must reach 4 pt.
        /// </summary>
        private static bool AreRibbonSidePathsBalanced(IReadOnlyList<(float Xp, float Yp)> sideA, IReadOnlyList<(float Xp, float Yp)> sideB)
        {
            if (sideA == null || sideB == null || sideA.Count < 3 || sideB.Count < 3)
            {
                return false;
            }
            float lengthA = ComputePolylineLength(sideA);
            float lengthB = ComputePolylineLength(sideB);
            float total = lengthA + lengthB;
            if (total < 4f)
            {
                return false;
            }
            return Math.Abs(lengthA - lengthB) / total <= 0.38f;
        }

        /// <summary>
        /// Returns the points from fromIndex forward, wrapping past the end, up to and including
        /// toIndex. With 10 points, 8 to 2 gives 8, 9, 0, 1, 2.
        /// </summary>
        private static List<(float Xp, float Yp)> WalkOutline(IReadOnlyList<(float Xp, float Yp)> outline, int fromIndex, int toIndex)
        {
            if (outline == null || outline.Count < 2)
            {
                return null;
            }
            int count = outline.Count;
            // Indices are wrapped into range, negatives included, so -1 becomes count - 1.
            fromIndex = ((fromIndex % count) + count) % count;
            toIndex = ((toIndex % count) + count) % count;
            List<(float, float)> side = new List<(float, float)>();
            int index = fromIndex;
            // At most count + 1 steps, which bounds the loop.
            for (int i = 0; i <= count; i++)
            {
                side.Add(outline[index]);
                if (index == toIndex)
                {
                    break;
                }
                index = (index + 1) % count;
            }
            // Equal from and to indices yield a single point, which is reported as null.
            if (side.Count < 2)
            {
                return null;
            }
            return side;
        }

        /// <summary>
        /// Places targetCount points at equal arc-length spacing and keeps the exact first and last
        /// points. A polyline shorter than 0.01 pt yields null.
        /// </summary>
        private static List<(float Xp, float Yp)> ResamplePolylineToCount(IReadOnlyList<(float Xp, float Yp)> polyline, int targetCount)
        {
            if (polyline == null || polyline.Count < 2 || targetCount < 2)
            {
                return null;
            }
            float[] cumulative = new float[polyline.Count];
            cumulative[0] = 0f;
            for (int i = 1; i < polyline.Count; i++)
            {
                cumulative[i] = cumulative[i - 1] + FloatDist(polyline[i - 1], polyline[i]);
            }
            float totalLength = cumulative[polyline.Count - 1];
            if (totalLength < 0.01f)
            {
                return null;
            }
            // The first point is copied unchanged; the loop adds only the targetCount - 2 interior
            // points.
            List<(float, float)> result = new List<(float, float)>(targetCount)
            {
                polyline[0]
            };
            int segment = 0;
            for (int j = 1; j < targetCount - 1; j++)
            {
                // With length 10 and targetCount 3, the single interior point lands at arc length
                // 5.
                float target = totalLength * (float)j / (float)(targetCount - 1);
                // segment only moves forward because the targets increase, so the whole resample is a
                // single pass over the segments.
                while (segment + 1 < cumulative.Length && cumulative[segment + 1] < target)
                {
                    segment++;
                }
                float segStart = cumulative[segment];
                float segEnd = cumulative[Math.Min(segment + 1, cumulative.Length - 1)];
                // t is the fraction of the way through the current segment; a zero-length segment
                // gives t = 0 instead of dividing by zero.
                float t = ((segEnd > segStart) ? ((target - segStart) / (segEnd - segStart)) : 0f);
                (float Xp, float Yp) p0 = polyline[segment];
                (float Xp, float Yp) p1 = polyline[Math.Min(segment + 1, polyline.Count - 1)];
                result.Add((p0.Xp + (p1.Xp - p0.Xp) * t, p0.Yp + (p1.Yp - p0.Yp) * t));
            }
            result.Add(polyline[polyline.Count - 1]);
            return result;
        }

        private static float ComputePolylineLength(IReadOnlyList<(float Xp, float Yp)> path)
        {
            if (path == null || path.Count < 2)
            {
                return 0f;
            }
            float length = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                length += FloatDist(path[i - 1], path[i]);
            }
            return length;
        }

        /// <summary>
        /// Each centre point is pushed out both ways along its normal by half the local width. The
        /// outline is the left side forward, then the right side backward, and the first point is
        /// repeated at the end to close the ring.
        /// </summary>
        internal static List<(float Xp, float Yp)> BuildClosedRibbonOutline(IReadOnlyList<(float Xp, float Yp)> centerPath, float widthStartPt, float widthEndPt)
        {
            if (centerPath == null || centerPath.Count < 2)
            {
                return null;
            }
            // Widths under 0.5 pt are raised to 0.5.
            widthStartPt = Math.Max(0.5f, widthStartPt);
            widthEndPt = Math.Max(0.5f, widthEndPt);
            int count = centerPath.Count;
            float[] cumulative = new float[count];
            cumulative[0] = 0f;
            for (int i = 1; i < count; i++)
            {
                cumulative[i] = cumulative[i - 1] + FloatDist(centerPath[i - 1], centerPath[i]);
            }
            float totalLength = cumulative[count - 1];
            if (totalLength < 0.01f)
            {
                return null;
            }
            List<(float, float)> left = new List<(float, float)>(count);
            List<(float, float)> right = new List<(float, float)>(count);
            for (int j = 0; j < count; j++)
            {
                (float tx, float ty) tangent = ComputeSmoothedTangent(centerPath, j);
                float tangentLength = (float)Math.Sqrt(tangent.tx * tangent.tx + tangent.ty * tangent.ty);
                if (tangentLength < 1E-05f)
                {
                    // Coincident neighbours give no direction, so the x axis is used and that
                    // point's normal points along +y.
                    tangent = (tx: 1f, ty: 0f);
                    tangentLength = 1f;
                }
                float unitX = tangent.tx / tangentLength;
                // The normal is the unit tangent turned a quarter turn: (tx, ty) becomes (-ty,
                // tx).
                float normalX = -(tangent.ty / tangentLength);
                float normalY = unitX;
                float fraction = cumulative[j] / totalLength;
                // Width tapers linearly by arc length: with start 4 and end 2, the halfway point
                // gets width 3, or 1.5 on each side.
                float halfWidth = (widthStartPt + (widthEndPt - widthStartPt) * fraction) * 0.5f;
                (float Xp, float Yp) c = centerPath[j];
                left.Add((c.Xp + normalX * halfWidth, c.Yp + normalY * halfWidth));
                right.Add((c.Xp - normalX * halfWidth, c.Yp - normalY * halfWidth));
            }
            // Each side is refined separately, after offsetting, with the start width.
            left = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(left, widthStartPt) ?? left;
            right = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(right, widthStartPt) ?? right;
            List<(float, float)> outline = new List<(float, float)>(left.Count + right.Count + 1);
            outline.AddRange(left);
            for (int k = right.Count - 1; k >= 0; k--)
            {
                outline.Add(right[k]);
            }
            // This closing duplicate is stripped again by SmoothClosedRibbonOutline before
            // smoothing.
            outline.Add(outline[0]);
            return outline;
        }

        /// <summary>
        /// Removes the closing duplicate and samples the ring with a flatness of 14% of the width,
        /// clamped to 0.1–0.24 pt; width 6 gives 0.84, clamped to 0.24. The result is then closed
        /// again. Under five points the outline comes back unchanged. A sampler result under four
        /// points returns the ring without its closing point.
        /// </summary>
        private static List<(float Xp, float Yp)> SmoothClosedRibbonOutline(IReadOnlyList<(float Xp, float Yp)> outline, float ribbonWidthPt)
        {
            if (outline == null || outline.Count < 5)
            {
                return (outline as List<(float, float)>) ?? new List<(float, float)>(outline);
            }
            List<(float, float)> ring = new List<(float, float)>(outline);
            if (FloatDist(ring[0], ring[ring.Count - 1]) < 0.05f)
            {
                ring.RemoveAt(ring.Count - 1);
            }
            float flatnessPt = Math.Max(0.1f, Math.Min(0.24f, ribbonWidthPt * 0.14f));
            List<(float, float)> smoothed = ShapeCurvePathSampler.SampleCatmullInkPath(ring, flatnessPt);
            if (smoothed == null || smoothed.Count < 4)
            {
                return ring;
            }
            smoothed.Add(smoothed[0]);
            return smoothed;
        }

        /// <summary>
        /// At the ends, the one-sided difference gets 0.35 of the next segment inward added, so end
        /// normals lean toward the neighbouring bend. Interior points use the central difference.
        /// The vector is not normalised here; BuildClosedRibbonOutline does that.
        /// </summary>
        private static (float tx, float ty) ComputeSmoothedTangent(IReadOnlyList<(float Xp, float Yp)> points, int index)
        {
            if (points.Count < 3)
            {
                return ComputeTangent(points, index);
            }
            if (index <= 0)
            {
                return (tx: points[1].Xp - points[0].Xp + (points[2].Xp - points[1].Xp) * 0.35f, ty: points[1].Yp - points[0].Yp + (points[2].Yp - points[1].Yp) * 0.35f);
            }
            if (index >= points.Count - 1)
            {
                int last = points.Count - 1;
                return (tx: points[last].Xp - points[last - 1].Xp + (points[last - 1].Xp - points[last - 2].Xp) * 0.35f, ty: points[last].Yp - points[last - 1].Yp + (points[last - 1].Yp - points[last - 2].Yp) * 0.35f);
            }
            (float Xp, float Yp) prev = points[index - 1];
            (float Xp, float Yp) next = points[index + 1];
            return (tx: next.Xp - prev.Xp, ty: next.Yp - prev.Yp);
        }

        /// <summary>
        /// Forward difference at the first point, backward at the last and central elsewhere; needs
        /// at least two points.
        /// </summary>
        private static (float tx, float ty) ComputeTangent(IReadOnlyList<(float Xp, float Yp)> points, int index)
        {
            if (index <= 0)
            {
                (float Xp, float Yp) first = points[0];
                (float Xp, float Yp) second = points[1];
                return (tx: second.Xp - first.Xp, ty: second.Yp - first.Yp);
            }
            if (index >= points.Count - 1)
            {
                (float Xp, float Yp) beforeLast = points[points.Count - 2];
                (float Xp, float Yp) last = points[points.Count - 1];
                return (tx: last.Xp - beforeLast.Xp, ty: last.Yp - beforeLast.Yp);
            }
            (float Xp, float Yp) prev = points[index - 1];
            (float Xp, float Yp) next = points[index + 1];
            return (tx: next.Xp - prev.Xp, ty: next.Yp - prev.Yp);
        }

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        private static float FloatDist((float, float) a, (float, float) b)
        {
            float dx = b.Item1 - a.Item1;
            float dy = b.Item2 - a.Item2;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Builds the freeform through the slide's shapes collection with late-bound calls. The
        /// shape is filled solid with the given RGB and its outline is hidden. At least three
        /// vertices are needed.
        /// </summary>
        private static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateSmoothClosedFreeform(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> vertices, int fillRgb)
        {
            if (slide == null || vertices == null || vertices.Count < 3)
            {
                return null;
            }
            try
            {
                // The first node is a corner node. The others are added as line segments with
                // symmetric editing.
                dynamic builder = ((dynamic)slide).Shapes.BuildFreeform(MsoEditingCorner, vertices[0].Xp, vertices[0].Yp);
                for (int i = 1; i < vertices.Count; i++)
                {
                    builder.AddNodes(MsoSegmentLine, MsoEditingSymmetric, vertices[i].Xp, vertices[i].Yp);
                }
                // ConvertToShape turns the recorded nodes into a shape on the slide.
                global::Microsoft.Office.Interop.PowerPoint.Shape shape = (global::Microsoft.Office.Interop.PowerPoint.Shape)builder.ConvertToShape();
                dynamic filled = shape;
                filled.Fill.Visible = MsoTriStateTrue;
                filled.Fill.Solid();
                filled.Fill.ForeColor.RGB = fillRgb;
                filled.Line.Visible = MsoTriStateFalse;
                return shape;
            }
            catch
            {
                // When symmetric nodes fail, the fallback builds the same outline with corner
                // nodes.
                return TryCreateClosedFreeformFallback(slide, vertices, fillRgb);
            }
        }

        /// <summary>
        /// Repeats the same build with corner editing on every node. A failure here returns null,
        /// so the caller gets no shape.
        /// </summary>
        private static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateClosedFreeformFallback(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> vertices, int fillRgb)
        {
            try
            {
                dynamic builder = ((dynamic)slide).Shapes.BuildFreeform(MsoEditingCorner, vertices[0].Xp, vertices[0].Yp);
                for (int i = 1; i < vertices.Count; i++)
                {
                    builder.AddNodes(MsoSegmentLine, MsoEditingCorner, vertices[i].Xp, vertices[i].Yp);
                }
                global::Microsoft.Office.Interop.PowerPoint.Shape shape = (global::Microsoft.Office.Interop.PowerPoint.Shape)builder.ConvertToShape();
                dynamic filled = shape;
                filled.Fill.Visible = MsoTriStateTrue;
                filled.Fill.Solid();
                filled.Fill.ForeColor.RGB = fillRgb;
                filled.Line.Visible = MsoTriStateFalse;
                return shape;
            }
            catch
            {
                return null;
            }
        }
    }
}
