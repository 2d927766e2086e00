using System;
using System.Collections.Generic;
using System.Linq;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static class LineRibbonBuilder
    {
        private const int MsoEditingAuto = 1;

        private const int MsoEditingSmooth = 3;

        private const int MsoSegmentLine = 0;

        private const int MsoTriStateTrue = -1;

        private const int MsoTriStateFalse = 0;

        internal static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateFilledRibbon(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> centerPath, float widthStartPt, float widthEndPt, int fillRgb)
        {
            if (slide == null || centerPath == null || centerPath.Count < 2)
            {
                return null;
            }
            // The refined path is used when the sampler returns one; otherwise a copy of the raw
            // path is used.
            List<(float, float)> list = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(centerPath, widthStartPt) ?? new List<(float, float)>(centerPath);
            List<(float, float)> list2 = BuildClosedRibbonOutline(list, widthStartPt, widthEndPt);
            // A closed outline needs two offset sides plus the closing point, so fewer than 4
            // points means no band can be built.
            if (list2 == null || list2.Count < 4)
            {
                return null;
            }
            list2 = SmoothClosedRibbonOutline(list2, widthStartPt);
            return TryCreateSmoothClosedFreeform(slide, list2, fillRgb);
        }

        internal static bool TryExtractCenterPathFromFilledRibbon(global::Microsoft.Office.Interop.PowerPoint.Shape shape, out List<(float Xp, float Yp)> centerPath, out float thicknessPt)
        {
            centerPath = null;
            thicknessPt = 1f;
            if (shape == null || !TryIsFilledRibbonCandidate(shape))
            {
                return false;
            }
            // The shorter bound side, at least 4 pt, sets the sampling tolerance at 22% of it,
            // kept within 0.35..1.2 pt. Example: a 3 pt side uses 4 * 0.22 = 0.88.
            float num = Math.Max(4f, Math.Min(shape.Width, shape.Height));
            float flatnessPt = Math.Max(0.35f, Math.Min(1.2f, num * 0.22f));
            List<(float, float)> flattened;
            if (!ShapeCurvePathSampler.TrySampleFilledShapeOutline(shape, flatnessPt, out flattened) || flattened == null || flattened.Count < 8)
            {
                return false;
            }
            List<(float, float)> list = new List<(float, float)>(flattened);
            // Drops a duplicated closing point so the outline is a ring with no repeated vertex
            // before it is split.
            if (FloatDist(list[0], list[list.Count - 1]) < 0.05f)
            {
                list.RemoveAt(list.Count - 1);
            }
            List<(float, float)> sideA;
            List<(float, float)> sideB;
            if (!TrySplitRibbonOutline(list, shape, out sideA, out sideB))
            {
                return false;
            }
            // The split walks side B from the far end back, so it is turned to run like side A.
            sideB.Reverse();
            // Both sides are resampled to the same count so index i on one side pairs with index i
            // on the other. The count is clamped to 16..240 from their average length in points.
            int num2 = Math.Max(16, Math.Min(240, (sideA.Count + sideB.Count) / 2));
            List<(float, float)> sideA2 = ResamplePolylineToCount(sideA, num2);
            List<(float, float)> sideB2 = ResamplePolylineToCount(sideB, num2);
            if (sideA2 == null || sideB2 == null || sideA2.Count < 2)
            {
                return false;
            }
            List<(float, float)> list2 = new List<(float, float)>(sideA2.Count);
            for (int i = 0; i < sideA2.Count; i++)
            {
                (float Xp, float Yp) tuple = sideA2[i];
                (float Xp, float Yp) tuple2 = sideB2[i];
                list2.Add(((tuple.Xp + tuple2.Xp) * 0.5f, (tuple.Yp + tuple2.Yp) * 0.5f));
            }
            // The outline's area over the centre path's length, floored at 0.75 pt: the sides are
            // split at the outermost points, often the ends' corners, so paired side distances also
            // count the offset along the band. Example: a 6 x 190 pt bar gives 6 pt.
            float area = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                (float Xp, float Yp) a = list[i];
                (float Xp, float Yp) b = list[(i + 1) % list.Count];
                area += a.Xp * b.Yp - b.Xp * a.Yp;
            }
            thicknessPt = Math.Max(0.75f, Math.Abs(area) * 0.5f / Math.Max(0.001f, ComputePolylineLength(list2)));
            centerPath = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(list2, thicknessPt);
            return centerPath != null && centerPath.Count >= 2;
        }

        private static bool TryIsFilledRibbonCandidate(global::Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }
            try
            {
                // -1 is the true value of the Office tri-state. Only visible fills qualify.
                if ((int)shape.Fill.Visible != -1)
                {
                    return false;
                }
                // Fill type 6 is rejected.
                if ((int)shape.Fill.Type == 6)
                {
                    return false;
                }
            }
            catch
            {
                // Any COM failure while reading the fill means the shape is not treated as a band.
                return false;
            }
            float val = Math.Max(0.5f, shape.Width);
            float val2 = Math.Max(0.5f, shape.Height);
            float num = Math.Min(val, val2);
            float p = Math.Max(val, val2);
            if (p < 4f)
            {
                return false;
            }
            // Near-square bounds (short/long above 0.78) are only accepted with at least 12 nodes,
            // so plain rectangles and ellipses are rejected while curled bands still pass.
            if (num / p > 0.78f)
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

        private static bool TrySplitRibbonOutline(IReadOnlyList<(float Xp, float Yp)> outline, global::Microsoft.Office.Interop.PowerPoint.Shape shape, out List<(float Xp, float Yp)> sideA, out List<(float Xp, float Yp)> sideB)
        {
            sideA = null;
            sideB = null;
            if (outline == null || outline.Count < 6)
            {
                return false;
            }
            // The axis-extrema split is tried first. The O(n²) farthest-pair split is a fallback
            // for bands whose ends are not at the bounding-box extremes along the long axis.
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
            // The long axis of the bounds is taken as the band's running direction, so its minimum
            // and maximum mark the two ends.
            bool flag = shape.Width >= shape.Height;
            int num = 0;
            int num2 = 0;
            float num3 = float.MaxValue;
            float num4 = float.MinValue;
            for (int i = 0; i < outline.Count; i++)
            {
                float num5 = (flag ? outline[i].Xp : outline[i].Yp);
                if (num5 < num3)
                {
                    num3 = num5;
                    num = i;
                }
                if (num5 > num4)
                {
                    num4 = num5;
                    num2 = i;
                }
            }
            // A spread under 2 pt along the long axis gives no usable ends.
            if (Math.Abs(num4 - num3) < 2f)
            {
                return false;
            }
            sideA = WalkOutline(outline, num, num2);
            sideB = WalkOutline(outline, num2, num);
            return sideA != null && sideB != null;
        }

        private static bool TrySplitOutlineByFarthestPair(IReadOnlyList<(float Xp, float Yp)> outline, out List<(float Xp, float Yp)> sideA, out List<(float Xp, float Yp)> sideB)
        {
            sideA = null;
            sideB = null;
            int num = 0;
            int num2 = 0;
            float num3 = 0f;
            for (int i = 0; i < outline.Count; i++)
            {
                for (int j = i + 1; j < outline.Count; j++)
                {
                    float num4 = FloatDist(outline[i], outline[j]);
                    if (num4 > num3)
                    {
                        num3 = num4;
                        num = i;
                        num2 = j;
                    }
                }
            }
            if (num3 < 3f)
            {
                return false;
            }
            sideA = WalkOutline(outline, num, num2);
            sideB = WalkOutline(outline, num2, num);
            return sideA != null && sideB != null;
        }

        private static bool AreRibbonSidePathsBalanced(IReadOnlyList<(float Xp, float Yp)> sideA, IReadOnlyList<(float Xp, float Yp)> sideB)
        {
            if (sideA == null || sideB == null || sideA.Count < 3 || sideB.Count < 3)
            {
                return false;
            }
            float num = ComputePolylineLength(sideA);
            float num2 = ComputePolylineLength(sideB);
            float num3 = num + num2;
            if (num3 < 4f)
            {
                return false;
            }
            // Sides whose lengths differ by more than 38% of their sum are taken as a bad split.
            // Example: 100 and 50 give 50/150 = 0.33, which is accepted.
            return Math.Abs(num - num2) / num3 <= 0.38f;
        }

        private static List<(float Xp, float Yp)> WalkOutline(IReadOnlyList<(float Xp, float Yp)> outline, int fromIndex, int toIndex)
        {
            if (outline == null || outline.Count < 2)
            {
                return null;
            }
            int count = outline.Count;
            // Indices are normalized into 0..count-1, which also handles negatives.
            fromIndex = ((fromIndex % count) + count) % count;
            toIndex = ((toIndex % count) + count) % count;
            List<(float, float)> list = new List<(float, float)>();
            int num = fromIndex;
            // At most count + 1 steps, so a walk from an index to itself wraps once and covers the
            // whole ring. Both returned sides include the split points at each end.
            for (int i = 0; i <= count; i++)
            {
                list.Add(outline[num]);
                if (num == toIndex)
                {
                    break;
                }
                num = (num + 1) % count;
            }
            if (list.Count < 2)
            {
                return null;
            }
            return list;
        }

        private static List<(float Xp, float Yp)> ResamplePolylineToCount(IReadOnlyList<(float Xp, float Yp)> polyline, int targetCount)
        {
            if (polyline == null || polyline.Count < 2 || targetCount < 2)
            {
                return null;
            }
            float[] array = new float[polyline.Count];
            array[0] = 0f;
            for (int i = 1; i < polyline.Count; i++)
            {
                array[i] = array[i - 1] + FloatDist(polyline[i - 1], polyline[i]);
            }
            float num = array[polyline.Count - 1];
            if (num < 0.01f)
            {
                return null;
            }
            List<(float, float)> list = new List<(float, float)>(targetCount)
            {
                polyline[0]
            };
            int num2 = 0;
            // The first and last points are copied exactly, so the resampled path keeps the
            // original endpoints.
            for (int j = 1; j < targetCount - 1; j++)
            {
                float num3 = num * (float)j / (float)(targetCount - 1);
                // num2 only moves forward because the targets increase, so the whole resample is a
                // single pass over the segments.
                while (num2 + 1 < array.Length && array[num2 + 1] < num3)
                {
                    num2++;
                }
                float num4 = array[num2];
                float num5 = array[Math.Min(num2 + 1, array.Length - 1)];
                // A zero-length segment gives t = 0 rather than dividing by zero.
                float num6 = ((num5 > num4) ? ((num3 - num4) / (num5 - num4)) : 0f);
                (float Xp, float Yp) tuple = polyline[num2];
                (float Xp, float Yp) tuple2 = polyline[Math.Min(num2 + 1, polyline.Count - 1)];
                list.Add((tuple.Xp + (tuple2.Xp - tuple.Xp) * num6, tuple.Yp + (tuple2.Yp - tuple.Yp) * num6));
            }
            list.Add(polyline[polyline.Count - 1]);
            return list;
        }

        private static float ComputePolylineLength(IReadOnlyList<(float Xp, float Yp)> path)
        {
            if (path == null || path.Count < 2)
            {
                return 0f;
            }
            float num = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                num += FloatDist(path[i - 1], path[i]);
            }
            return num;
        }

        internal static List<(float Xp, float Yp)> BuildClosedRibbonOutline(IReadOnlyList<(float Xp, float Yp)> centerPath, float widthStartPt, float widthEndPt)
        {
            if (centerPath == null || centerPath.Count < 2)
            {
                return null;
            }
            // Both widths are floored at 0.5 pt so the two sides never coincide.
            widthStartPt = Math.Max(0.5f, widthStartPt);
            widthEndPt = Math.Max(0.5f, widthEndPt);
            int count = centerPath.Count;
            float[] array = new float[count];
            array[0] = 0f;
            for (int i = 1; i < count; i++)
            {
                array[i] = array[i - 1] + FloatDist(centerPath[i - 1], centerPath[i]);
            }
            float num = array[count - 1];
            // A path with under 0.01 pt of total length would divide by zero in the width
            // fraction.
            if (num < 0.01f)
            {
                return null;
            }
            List<(float, float)> list = new List<(float, float)>(count);
            List<(float, float)> list2 = new List<(float, float)>(count);
            for (int j = 0; j < count; j++)
            {
                (float tx, float ty) tuple = ComputeSmoothedTangent(centerPath, j);
                float num2 = (float)Math.Sqrt(tuple.tx * tuple.tx + tuple.ty * tuple.ty);
                // For a zero-length tangent, a horizontal direction is used in its place so the
                // normal stays defined.
                if (num2 < 1E-05f)
                {
                    tuple = (tx: 1f, ty: 0f);
                    num2 = 1f;
                }
                float num3 = tuple.tx / num2;
                // Normal is the tangent rotated a quarter turn: (-ty, tx) after normalizing.
                // Adding it offsets one side, subtracting offsets the other.
                float num4 = -(tuple.ty / num2);
                float num5 = num3;
                float num6 = array[j] / num;
                // Half-width is linearly interpolated by arc-length fraction. Example: start 4,
                // end 2, halfway along gives (4 + (2 - 4) * 0.5) * 0.5 = 1.5 pt either side of the
                // center.
                float num7 = (widthStartPt + (widthEndPt - widthStartPt) * num6) * 0.5f;
                (float Xp, float Yp) tuple2 = centerPath[j];
                list.Add((tuple2.Xp + num4 * num7, tuple2.Yp + num5 * num7));
                list2.Add((tuple2.Xp - num4 * num7, tuple2.Yp - num5 * num7));
            }
            // Each side is refined separately. When refining returns null, the raw offsets are
            // kept.
            list = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(list, widthStartPt) ?? list;
            list2 = ShapeCurvePathSampler.RefineOpenPathForSmoothRibbon(list2, widthStartPt) ?? list2;
            List<(float, float)> list3 = new List<(float, float)>(list.Count + list2.Count + 1);
            list3.AddRange(list);
            // The second side is appended in reverse so the outline runs out along one edge and
            // back along the other without crossing itself.
            for (int num8 = list2.Count - 1; num8 >= 0; num8--)
            {
                list3.Add(list2[num8]);
            }
            // Repeats the first point so the outline is explicitly closed.
            // SmoothClosedRibbonOutline strips this again before smoothing.
            list3.Add(list3[0]);
            return list3;
        }

        private static List<(float Xp, float Yp)> SmoothClosedRibbonOutline(IReadOnlyList<(float Xp, float Yp)> outline, float ribbonWidthPt)
        {
            if (outline == null || outline.Count < 5)
            {
                // Short input is returned as is, and as the same list instance when it already is
                // one.
                return (outline as List<(float, float)>) ?? new List<(float, float)>(outline);
            }
            List<(float, float)> list = new List<(float, float)>(outline);
            if (FloatDist(list[0], list[list.Count - 1]) < 0.05f)
            {
                list.RemoveAt(list.Count - 1);
            }
            // Tolerance is 14% of the band width, kept within 0.1..0.24 pt. Example: a 1 pt band
            // uses 0.14 pt.
            float flatnessPt = Math.Max(0.1f, Math.Min(0.24f, ribbonWidthPt * 0.14f));
            List<(float, float)> list2 = ShapeCurvePathSampler.SampleCatmullInkPath(list, flatnessPt);
            if (list2 == null || list2.Count < 4)
            {
                return list;
            }
            // Closes the smoothed ring again for the freeform.
            list2.Add(list2[0]);
            return list2;
        }

        private static (float tx, float ty) ComputeSmoothedTangent(IReadOnlyList<(float Xp, float Yp)> points, int index)
        {
            if (points.Count < 3)
            {
                return ComputeTangent(points, index);
            }
            if (index <= 0)
            {
                // At the ends there is no neighbor on one side, so 35% of the next inward segment
                // is blended in to soften the end direction.
                return (tx: points[1].Xp - points[0].Xp + (points[2].Xp - points[1].Xp) * 0.35f, ty: points[1].Yp - points[0].Yp + (points[2].Yp - points[1].Yp) * 0.35f);
            }
            if (index >= points.Count - 1)
            {
                int index2 = points.Count - 1;
                return (tx: points[index2].Xp - points[index2 - 1].Xp + (points[index2 - 1].Xp - points[index2 - 2].Xp) * 0.35f, ty: points[index2].Yp - points[index2 - 1].Yp + (points[index2 - 1].Yp - points[index2 - 2].Yp) * 0.35f);
            }
            (float Xp, float Yp) tuple = points[index - 1];
            (float Xp, float Yp) tuple2 = points[index + 1];
            // A central difference across both neighbors, not normalized. The caller divides by
            // its length.
            return (tx: tuple2.Xp - tuple.Xp, ty: tuple2.Yp - tuple.Yp);
        }

        private static (float tx, float ty) ComputeTangent(IReadOnlyList<(float Xp, float Yp)> points, int index)
        {
            if (index <= 0)
            {
                (float Xp, float Yp) tuple = points[0];
                (float Xp, float Yp) tuple2 = points[1];
                return (tx: tuple2.Xp - tuple.Xp, ty: tuple2.Yp - tuple.Yp);
            }
            if (index >= points.Count - 1)
            {
                (float Xp, float Yp) tuple3 = points[points.Count - 2];
                (float Xp, float Yp) tuple4 = points[points.Count - 1];
                return (tx: tuple4.Xp - tuple3.Xp, ty: tuple4.Yp - tuple3.Yp);
            }
            (float Xp, float Yp) tuple5 = points[index - 1];
            (float Xp, float Yp) tuple6 = points[index + 1];
            return (tx: tuple6.Xp - tuple5.Xp, ty: tuple6.Yp - tuple5.Yp);
        }

        private static float FloatDist((float, float) a, (float, float) b)
        {
            float num = b.Item1 - a.Item1;
            float num2 = b.Item2 - a.Item2;
            return (float)Math.Sqrt(num * num + num2 * num2);
        }

        private static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateSmoothClosedFreeform(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> vertices, int fillRgb)
        {
            if (slide == null || vertices == null || vertices.Count < 3)
            {
                return null;
            }
            try
            {
                // Editing type 1 = MsoEditingAuto. Nodes are then added as line segments (0) with
                // smooth editing (3), matching the Mso constants above.
                dynamic val = ((dynamic)slide).Shapes.BuildFreeform(1, vertices[0].Xp, vertices[0].Yp);
                for (int i = 1; i < vertices.Count; i++)
                {
                    val.AddNodes(0, 3, vertices[i].Xp, vertices[i].Yp);
                }
                global::Microsoft.Office.Interop.PowerPoint.Shape shape = (global::Microsoft.Office.Interop.PowerPoint.Shape)val.ConvertToShape();
                dynamic val2 = shape;
                // The fill is made visible and solid and the outline line hidden, so only the
                // filled band shows.
                val2.Fill.Visible = -1;
                val2.Fill.Solid();
                val2.Fill.ForeColor.RGB = fillRgb;
                val2.Line.Visible = 0;
                return shape;
            }
            catch
            {
                // When smooth nodes fail, the fallback builds the same outline with auto-edited
                // nodes.
                return TryCreateClosedFreeformFallback(slide, vertices, fillRgb);
            }
        }

        private static global::Microsoft.Office.Interop.PowerPoint.Shape TryCreateClosedFreeformFallback(global::Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<(float Xp, float Yp)> vertices, int fillRgb)
        {
            try
            {
                dynamic val = ((dynamic)slide).Shapes.BuildFreeform(1, vertices[0].Xp, vertices[0].Yp);
                for (int i = 1; i < vertices.Count; i++)
                {
                    val.AddNodes(0, 1, vertices[i].Xp, vertices[i].Yp);
                }
                global::Microsoft.Office.Interop.PowerPoint.Shape shape = (global::Microsoft.Office.Interop.PowerPoint.Shape)val.ConvertToShape();
                dynamic val2 = shape;
                val2.Fill.Visible = -1;
                val2.Fill.Solid();
                val2.Fill.ForeColor.RGB = fillRgb;
                val2.Line.Visible = 0;
                return shape;
            }
            catch
            {
                // Returns null when the fallback also fails, so callers must handle a missing
                // shape.
                return null;
            }
        }
    }
}
