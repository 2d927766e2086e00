/*
 * Walks a slide's shapes, descending into groups, and gathers the leaf shapes that pass
 * IsOpenPathCandidate or IsVerticalAxisLineCandidate into a caller-supplied list. Small shape
 * tests sit alongside: whether a fill counts as visible, whether a shape reads as a solid 3D body,
 * and reading a line's two slide endpoints. IsClosedPolyline decides whether a sampled point list
 * loops back on itself. PowerPoint read errors are swallowed, so each test falls back to a fixed
 * answer instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// Curve / path sampling from PowerPoint shapes (Freeform nodes, lines, groups).
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// A Visible value of true wins outright. When Visible is false, mixed or background fills
        /// count as unfilled; otherwise the fill type alone decides. Any COM error reads as no
        /// fill.
        /// </summary>
        private static bool TryHasVisibleFill(dynamic shapeDynamic)
        {
            try
            {
                if ((int)shapeDynamic.Fill.Visible == (int)MsoTriState.msoTrue)
                    return true;
                if ((int)shapeDynamic.Fill.Visible == (int)MsoTriState.msoFalse)
                {
                    int fillType = (int)shapeDynamic.Fill.Type;
                    if (fillType == (int)MsoFillType.msoFillMixed
                        || fillType == (int)MsoFillType.msoFillBackground)
                    {
                        return false;
                    }
                }
                int fillType2 = (int)shapeDynamic.Fill.Type;
                // PowerPoint may leave Fill.Visible unset (or false) on valid theme shape fills.
                return fillType2 == (int)MsoFillType.msoFillSolid
                    || fillType2 == (int)MsoFillType.msoFillPatterned
                    || fillType2 == (int)MsoFillType.msoFillGradient
                    || fillType2 == (int)MsoFillType.msoFillTextured
                    || fillType2 == (int)MsoFillType.msoFillBackground;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A shape is solid if it is null or passes TryIsOneClickSphereLeaf. Groups never are. With
        /// 3D on, an extrusion over 1.5 or a top bevel deeper than a fifth of the width makes it
        /// solid; for example, at width 100 a bevel of 25 exceeds 20. Errors fall through to false.
        /// </summary>
        private static bool IsObviousSolidBody(Shape shape)
        {
            if (shape == null)
                return true;
            try
            {
                if (ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(shape))
                    return true;
                dynamic sd = shape;
                if ((int)sd.Type == (int)MsoShapeType.msoGroup)
                    return false;
                if ((int)sd.ThreeD.Visible == (int)MsoTriState.msoTrue)
                {
                    float extrusionDepth = 0f;
                    // Taking the maximum with zero clamps any negative depth to zero before the
                    // threshold test.
                    extrusionDepth = Math.Max(extrusionDepth, (float)sd.ThreeD.Depth);

                    float bevelTopDepth = 0f;
                    bevelTopDepth = Math.Max(bevelTopDepth, (float)sd.ThreeD.BevelTopDepth);

                    if (extrusionDepth > 1.5f || bevelTopDepth > shape.Width * 0.2f)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TryReadLineEndpoints(Shape shape, List<(float X, float Y)> slidePoints)
        {
            // Clearing first means a failed read leaves the list empty instead of holding stale
            // points.
            slidePoints?.Clear();
            if (shape == null || slidePoints == null)
                return false;

            if (!TryGetLineSlideEndpoints(shape, out float x1, out float y1, out float x2, out float y2))
                return false;

            slidePoints.Add((x1, y1));
            slidePoints.Add((x2, y2));
            return true;
        }

        private static void CollectOpenPathCandidatesRecursive(Shape shape, List<Shape> sink)
        {
            if (shape == null || sink == null)
                return;
            try
            {
                // Only a group's children are tested, recursively; the group itself never reaches
                // the sink. If reading Type throws, the shape is tested as a leaf.
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                        CollectOpenPathCandidatesRecursive(child, sink);
                    return;
                }
            }
            catch
            {
            }

            if (IsOpenPathCandidate(shape))
                sink.Add(shape);
        }

        internal static void CollectOpenPathCandidatesFromSlide(Slide slide, List<Shape> sink)
        {
            // The sink is emptied even when the slide is null, so callers never see earlier
            // results.
            sink?.Clear();
            if (slide == null || sink == null)
                return;
            try
            {
                // The Shapes collection is 1-based. An exception ends the loop but keeps the
                // shapes already collected.
                for (int i = 1; i <= slide.Shapes.Count; i++)
                    CollectOpenPathCandidatesRecursive(slide.Shapes[i], sink);
            }
            catch
            {
            }
        }

        private static void CollectVerticalAxisLinesRecursive(Shape shape, List<Shape> sink)
        {
            if (shape == null || sink == null)
                return;
            try
            {
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                        CollectVerticalAxisLinesRecursive(child, sink);
                    return;
                }
            }
            catch
            {
            }

            if (IsVerticalAxisLineCandidate(shape))
                sink.Add(shape);
        }

        /// <summary>
        /// The node list is thrown away; only whether the read succeeded matters.
        /// </summary>
        private static bool HasReadableFreeformNodes(Shape shape)
        {
            var nodes = new List<(float X, float Y)>();
            return TryReadFreeformNodes(shape, nodes);
        }

        internal static bool IsClosedPolyline(IReadOnlyList<(float X, float Y)> pts)
        {
            // Fewer than four points never count as closed.
            if (pts == null || pts.Count < 4)
                return false;
            float diag = Distance(pts[0], pts[pts.Count - 1]);
            // The gap tolerance is the larger of 2.5 and 4% of the path length: a length of 200
            // allows a gap of 8, while a length of 40 gives 1.6, so 2.5 applies.
            return diag <= Math.Max(2.5f, ComputePolylineLength(pts) * 0.04f);
        }
    }
}
