/*
 * Works out, from a PowerPoint selection, a cross-section outline or open path that can be turned
 * into a lathe body, and explains why a selection could not be used. Selected roots are flattened
 * into leaf shapes by recursing through groups. Each leaf is then sorted into a filled profile
 * candidate, a vertical axis guide or an open path. A filled profile is sampled in up to three
 * ways, each tried only if the one before fails: its own freeform nodes, the nodes of a temporary
 * freeform copy, and finally its rotated bounding rectangle. Line endpoints are found the same
 * way, by trying a fixed chain of readers in order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Picks one message from counts over the flattened leaves. The first applies when nothing
        /// is selected, the second when any leaf qualifies as a filled candidate, and the third
        /// when no leaf qualifies but a filled non-candidate leaf and at least one vertical axis
        /// guide are present. Any other case gets a summary with the selection and axis counts.
        /// </summary>
        internal static string DescribeLatheSelectionFailure(IEnumerable<Shape> roots)
        {
            // Copying into a list lets the roots be counted and walked twice. A null sequence
            // becomes an empty list.
            var rootList = new List<Shape>();
            foreach (var root in roots ?? Array.Empty<Shape>())
                rootList.Add(root);
            if (rootList.Count == 0)
                return "未选中任何形状。请选中带填充的截面（半圆、矩形等）；可选竖直线作旋转轴。";

            var axisCandidates = CollectVerticalAxisLineCandidates(rootList);
            var verticalCount = axisCandidates.Count;
            var filledNonAxis = 0;
            var thinFilledFrames = 0;
            foreach (var root in rootList)
            {
                foreach (var leaf in EnumerateLeafShapes(root))
                {
                    // Leaves with no fill that can be read, or that are already solid bodies,
                    // count toward neither tally.
                    if (!TryHasVisibleFillOnShape(leaf) || IsObviousSolidBody(leaf))
                        continue;
                    if (IsFilledLatheProfileCandidate(leaf))
                        filledNonAxis++;
                    else if (leaf.Width >= 1f || leaf.Height >= 1f)
                        thinFilledFrames++;
                }
            }

            if (filledNonAxis > 0)
                return "未找到可用填充截面。请确认形状有填充且不是仅描边线条。";
            if (thinFilledFrames > 0 && verticalCount > 0)
                return "窄条截面未被识别。请加宽填充形状，或取消组合后重新框选截面与竖直线。";

            return $"选区 {rootList.Count} 个对象（竖直轴 {verticalCount} 条）。请选中带填充的截面形状（半圆、块弧、矩形等）；可选竖直线作旋转轴。";
        }

        /// <summary>
        /// A vertical axis candidate is normally kept out of profile picking. The exception is when
        /// the caller already has explicit axes and this line carries a visible fill; it then stays
        /// eligible as a profile.
        /// </summary>
        private static bool ShouldExcludeAsAxisWhenPickingProfile(Shape leaf, int explicitAxisCount)
        {
            if (!IsVerticalAxisLineCandidate(leaf))
                return false;
            if (explicitAxisCount > 0 && TryHasVisibleFillOnShape(leaf))
                return false;
            return true;
        }

        /// <summary>
        /// Any exception thrown while reading the fill through dynamic dispatch counts as no fill,
        /// so callers never see COM errors here.
        /// </summary>
        private static bool TryHasVisibleFillOnShape(Shape? shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic dyn = shape;
                return TryHasVisibleFill(dyn);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A filled candidate must produce a closed outline of at least 3 points, first from the
        /// outline sampler and then from the bounds rectangle. Every other shape, including a
        /// candidate whose sampling failed, falls through to open-path sampling, which needs only 2
        /// points.
        /// </summary>
        internal static bool TrySampleLatheProfilePath(Shape shape, float spacingPt,
            out List<(float X, float Y)>? slidePoints)
        {
            slidePoints = null;
            if (shape == null)
                return false;
            if (IsFilledLatheProfileCandidate(shape))
            {
                if (TrySampleFilledShapeOutline(shape, spacingPt, out slidePoints)
                    && slidePoints != null && slidePoints.Count >= 3)
                    return true;
                // Reached when the outline sampler returned too few points, for example when
                // resampled freeform nodes collapse below 3.
                if (TryBuildFallbackOutlineFromShapeBounds(shape, spacingPt, out slidePoints)
                    && slidePoints != null && slidePoints.Count >= 3)
                    return true;
            }

            return TrySampleOpenPath(shape, spacingPt, out slidePoints) && slidePoints != null && slidePoints.Count >= 2;
        }

        internal static bool TrySampleFilledShapeOutline(Shape shape, float spacingPt,
            out List<(float X, float Y)>? slidePoints)
        {
            slidePoints = null;
            if (shape == null)
                return false;
            // The spacing is clamped to at least 1.2pt, so a zero or negative spacing cannot make
            // the resampler loop without end.
            spacingPt = Math.Max(1.2f, spacingPt);

            var nodes = new List<(float X, float Y)>();
            if (TryReadFreeformNodes(shape, nodes) && nodes.Count >= 3)
            {
                slidePoints = ResampleClosedPolylineBySpacing(nodes, spacingPt);
                return slidePoints != null && slidePoints.Count >= 3;
            }

            // Converting to a freeform changes the shape, so the conversion runs on a copy and the
            // user's shape stays as it is.
            var dup = Shape3DArrayPlacement.DuplicateShape(shape);
            if (dup == null)
                return TryBuildFallbackOutlineFromShapeBounds(shape, spacingPt, out slidePoints);
            try
            {
                try
                {
                    dynamic dyn = dup;
                    dyn.ConvertToFreeform();
                }
                catch
                {
                    // If the copy cannot be converted, the outline comes from the original shape's
                    // bounds. The finally block still deletes the copy.
                    return TryBuildFallbackOutlineFromShapeBounds(shape, spacingPt, out slidePoints);
                }
                nodes.Clear();
                if (!TryReadFreeformNodes(dup, nodes) || nodes.Count < 3)
                    return TryBuildFallbackOutlineFromShapeBounds(shape, spacingPt, out slidePoints);
                slidePoints = ResampleClosedPolylineBySpacing(nodes, spacingPt);
                return slidePoints != null && slidePoints.Count >= 3;
            }
            finally
            {
                // This runs on every return path after duplication, including the fallback
                // returns, so no temporary shape is left on the slide.
                ShapeThreeDFormatHelper.TryDeleteShape(dup);
            }
        }

        internal static bool TryBuildFallbackOutlineFromShapeBounds(Shape shape, float spacingPt,
            out List<(float X, float Y)>? slidePoints)
        {
            slidePoints = null;
            // Boxes under 2pt in either dimension are rejected, because their rectangle would be
            // degenerate.
            if (shape == null || shape.Width < 2f || shape.Height < 2f)
                return false;
            spacingPt = Math.Max(1.2f, spacingPt);
            // The first corner is repeated at the end so the resampler receives an explicitly
            // closed ring.
            var outline = new List<(float X, float Y)>
            {
                (shape.Left, shape.Top),
                (shape.Left + shape.Width, shape.Top),
                (shape.Left + shape.Width, shape.Top + shape.Height),
                (shape.Left, shape.Top + shape.Height),
                (shape.Left, shape.Top)
            };
            // PowerPoint turns a shape about the centre of its unrotated box, so the corners are
            // turned the same way.
            float cx = shape.Left + shape.Width * 0.5f, cy = shape.Top + shape.Height * 0.5f;
            double ang = shape.Rotation * Math.PI / 180.0;
            float cos = (float)Math.Cos(ang), sin = (float)Math.Sin(ang);
            for (var i = 0; i < outline.Count; i++)
            {
                float dx = outline[i].X - cx, dy = outline[i].Y - cy;
                // Standard 2D rotation about the centre. Example: Left 0, Top 0, Width 10, Height
                // 4, Rotation 90 gives centre (5,2), cos 0, sin 1. Corner (0,0) has offset (-5,-2)
                // and maps to (5+2, 2-5) = (7,-3).
                outline[i] = (cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
            }
            slidePoints = ResampleClosedPolylineBySpacing(outline, spacingPt);
            return slidePoints != null && slidePoints.Count >= 3;
        }

        /// <summary>
        /// Re-runs the same source checks, in the same order as the outline sampler, to report
        /// which one would supply the nodes. It creates and deletes its own temporary copy and does
        /// not look at the points in the given path.
        /// </summary>
        internal static string DescribeLatheProfilePathSource(Shape? shape,
            IReadOnlyList<(float X, float Y)>? path)
        {
            if (shape == null || path == null || path.Count < 2)
                return "无";

            var nodes = new List<(float X, float Y)>();
            if (TryReadFreeformNodes(shape, nodes) && nodes.Count >= 3)
                return "自由曲线节点";

            var dup = Shape3DArrayPlacement.DuplicateShape(shape);
            if (dup != null)
            {
                try
                {
                    dynamic dyn = dup;
                    // A failed conversion throws into the empty catch, so the bounds-fallback
                    // label is returned.
                    dyn.ConvertToFreeform();
                    nodes.Clear();
                    if (TryReadFreeformNodes(dup, nodes) && nodes.Count >= 3)
                        return "ConvertToFreeform 节点";
                }
                catch
                {
                    // 回退折线
                }
                finally
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(dup);
                }
            }

            return "包围盒折线回退（测距仍用真实截面）";
        }

        /// <summary>
        /// Rejects solid bodies, lines and connectors, shapes whose geometry matches a vertical
        /// axis guide, boxes under 1pt, and unfilled shapes. Of the rest, only two raw type codes
        /// are accepted, and any exception means not a candidate.
        /// </summary>
        internal static bool IsFilledLatheProfileCandidate(Shape? shape)
        {
            if (shape == null || IsObviousSolidBody(shape))
                return false;
            try
            {
                dynamic dyn = shape;
                var type = (int)dyn.Type;
                if (type == MsoLineType || type == MsoConnector)
                    return false;
                if (MatchesVerticalAxisGuideGeometry(shape))
                    return false;
                if (shape.Width < 1f || shape.Height < 1f)
                    return false;
                if (!TryHasVisibleFillOnShape(shape))
                    return false;
                return type == 5 || type == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the leaf whose open polyline, sampled at 3pt spacing, is longest. Closed
        /// polylines are skipped, ties keep the first one met, and null comes back when no leaf
        /// qualifies.
        /// </summary>
        internal static Shape? PickBestOpenPath(IEnumerable<Shape> roots, bool excludeAxisLines)
        {
            Shape? best = null;
            var bestLen = 0f;
            foreach (var root in roots ?? Array.Empty<Shape>())
            {
                foreach (var leaf in EnumerateLeafShapes(root))
                {
                    if (excludeAxisLines && IsVerticalAxisLineCandidate(leaf))
                        continue;
                    if (IsObviousSolidBody(leaf))
                        continue;
                    if (!TrySampleOpenPath(leaf, 3f, out var pts) || pts == null || pts.Count < 2)
                        continue;
                    if (IsClosedPolyline(pts))
                        continue;
                    var len = ComputePolylineLength(pts);
                    if (len > bestLen)
                    {
                        bestLen = len;
                        best = leaf;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Recursively flattens groups depth-first. A shape whose type cannot be read is treated as
        /// a leaf.
        /// </summary>
        private static IEnumerable<Shape> EnumerateLeafShapes(Shape? shape)
        {
            if (shape == null)
                yield break;
            var isGroup = false;
            try
            {
                dynamic dyn = shape;
                isGroup = (int)dyn.Type == MsoShapeGroup;
            }
            catch
            {
                // 读取类型失败时当普通形状
            }

            if (isGroup)
            {
                List<Shape>? children = null;
                // Children are copied into a list first because C# forbids yield return inside a
                // try block that has a catch. If reading GroupItems fails, that group yields no
                // leaves at all.
                try
                {
                    children = new List<Shape>();
                    foreach (Shape child in shape.GroupItems)
                        children.Add(child);
                }
                catch
                {
                    yield break;
                }

                foreach (var child in children)
                    foreach (var leaf in EnumerateLeafShapes(child))
                        yield return leaf;
            }
            else
            {
                yield return shape;
            }
        }

        internal static List<Shape> CollectVerticalAxisLineCandidates(IEnumerable<Shape> roots)
        {
            var axisLines = new List<Shape>();
            if (roots == null)
                return axisLines;
            foreach (var root in roots)
                CollectVerticalAxisLinesRecursive(root, axisLines);
            return axisLines;
        }

        /// <summary>
        /// Accepts a segment whose longer side is at least minLen and whose horizontal run is
        /// within 5pt or 35% of its vertical run. Example: (3,20) passes because 3 &lt;= 7; (10,20)
        /// fails because 10 &gt; 7.
        /// </summary>
        internal static bool IsNearlyVerticalSegment(float dx, float dy, float minLen = 6f)
        {
            var adx = Math.Abs(dx);
            var ady = Math.Abs(dy);
            return Math.Max(adx, ady) >= minLen && adx <= Math.Max(5f, ady * 0.35f);
        }

        /// <summary>
        /// Width is allowed up to 5pt or 22% of the height, whichever is larger. Example: height 40
        /// allows width 8.8, so width 10 fails; height 10 allows width 5.
        /// </summary>
        internal static bool IsThinVerticalGuideBBox(float widthPt, float heightPt, float minHeight = 6f)
        {
            if (heightPt < minHeight)
                return false;
            return widthPt <= Math.Max(5f, heightPt * 0.22f);
        }

        /// <summary>
        /// Tries the readers in a fixed order and the first success wins. The horizontal thin-box
        /// reader runs before the vertical one, so it decides a box that both would accept. On
        /// failure all four outputs stay at 0.
        /// </summary>
        internal static bool TryGetLineSlideEndpoints(Shape? shape, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            if (shape == null)
                return false;

            if (TryGetLineSlideEndpointsFromLineProperty(shape, out x1, out y1, out x2, out y2))
                return true;
            if (TryGetLineSlideEndpointsFromFreeformNodes(shape, out x1, out y1, out x2, out y2))
                return true;
            if (TryGetLineSlideEndpointsFromBoundsFlip(shape, out x1, out y1, out x2, out y2))
                return true;
            if (TryGetHorizontalGuideEndpointsFromThinBBox(shape, out x1, out y1, out x2, out y2))
                return true;
            return TryGetVerticalGuideEndpointsFromThinBBox(shape, out x1, out y1, out x2, out y2);
        }

        private static bool TryGetLineSlideEndpointsFromBoundsFlip(Shape shape, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            if (shape == null)
                return false;
            try
            {
                dynamic dyn = shape;
                var type = (int)dyn.Type;
                // Only line and connector shapes are handled, since their endpoints lie on
                // opposite corners of the box.
                if (type != MsoLineType && type != MsoConnector)
                    return false;

                // The default endpoints are the local top-left and bottom-right corners. A flip
                // swaps the X or Y pair so the endpoints match the drawn direction.
                float d1X = 0f;
                float d1Y = 0f;
                float d2X = shape.Width;
                float d2Y = shape.Height;
                try
                {
                    if ((int)dyn.HorizontalFlip == MsoTriStateTrue)
                    {
                        var t = d1X;
                        d1X = d2X;
                        d2X = t;
                    }

                    if ((int)dyn.VerticalFlip == MsoTriStateTrue)
                    {
                        var t = d1Y;
                        d1Y = d2Y;
                        d2Y = t;
                    }
                }
                catch
                {
                }

                ShapeLocalToSlide(shape, d1X, d1Y, out x1, out y1);
                ShapeLocalToSlide(shape, d2X, d2Y, out x2, out y2);
                // Endpoints closer than 0.35pt after mapping to slide space count as a failure.
                return Distance((x1, y1), (x2, y2)) >= 0.35f;
            }
            catch
            {
                return false;
            }
        }
    }
}
