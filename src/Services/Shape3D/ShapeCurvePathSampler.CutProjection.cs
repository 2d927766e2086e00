/*
 * Builds smooth open PowerPoint freeforms from slide-coordinate points, thins paths before a
 * rebuild, and projects a cut point onto a shape's outline. To project a cut, a dense path is
 * sampled by trying several readers in turn, the nearest point on that path is found, and that
 * point is mapped again onto the shape's readable control-point polyline to get a node segment
 * index. Coordinate helpers turn slide points into node-local points for each coordinate mode,
 * rotating the point back about the shape's centre when needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApplication = Microsoft.Office.Interop.PowerPoint.Application;
using EVNERIA.Services;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>将路径点转为光滑开放 Freeform（与官方编辑节点一致），避免 Polyline 显示为钝折线。</summary>
        internal static Shape TryCreateSmoothOpenFreeform(Slide slide, IReadOnlyList<(float X, float Y)> slidePoints)
        {
            // Fewer than two points cannot form a segment, so no shape is built.
            if (slide == null || slidePoints == null || slidePoints.Count < 2)
            {
                return null;
            }

            try
            {
                dynamic dslide = slide;
                // Late binding through dynamic drives the COM freeform builder: the first point
                // starts the freeform and each later point adds a curve segment.
                dynamic freeform = dslide.Shapes.BuildFreeform(MsoEditingAuto, slidePoints[0].X, slidePoints[0].Y);
                for (int i = 1; i < slidePoints.Count; i++)
                {
                    freeform.AddNodes(MsoSegmentCurve, MsoEditingAuto, slidePoints[i].X, slidePoints[i].Y);
                }

                Shape shape = (Shape)freeform.ConvertToShape();
                dynamic dshape = shape;
                // The fill is hidden so the open path shows only its stroke.
                dshape.Fill.Visible = MsoTriStateFalse;
                dshape.Line.Visible = MsoTriStateTrue;
                // A failure while making nodes smooth is swallowed, and the shape is still
                // returned with its auto-edited nodes.
                try
                {
                    // The Nodes collection is 1-based, so n runs from 1 to Count inclusive.
                    for (int n = 1; n <= (int)dshape.Nodes.Count; n++)
                    {
                        /* 2 = 平滑节点 */
                        dshape.Nodes.SetEditingType(n, MsoEditingSmooth);
                    }
                }
                catch
                {
                }

                return shape;
            }
            catch
            {
                // Any failure in the curved build falls back to an open polyline freeform through
                // the same points.
                return TryCreateOpenPolylineFreeform(slide, slidePoints);
            }
        }

        internal static List<(float X, float Y)> SimplifyPathForFreeformRebuild(
            IReadOnlyList<(float X, float Y)> path,
            int maxPoints = 28)
        {
            if (path == null || path.Count < 2)
            {
                return null;
            }

            // Example: a 280 pt path with the default 28 points gives a spacing of 10 pt, while a
            // 30 pt path gives about 1.07 pt, which is raised to the 2 pt floor.
            maxPoints = Math.Max(4, maxPoints);
            float totalLen = ComputePolylineLength(path);
            float targetSpacing = Math.Max(2f, totalLen / maxPoints);
            List<(float X, float Y)> resampled = ResamplePolylinePath(path, targetSpacing);
            if (resampled == null || resampled.Count < 2)
            {
                return null;
            }

            // A final pass removes vertices judged collinear within a tolerance of 1.5, so
            // straight runs of resampled points collapse.
            return SimplifyCollinearVertices(resampled, false, 1.5f);
        }

        /// <summary>
        /// 在采样路径上取切点的最近点，并映射到可读控制点折线的段序号。
        /// </summary>
        private static bool TryProjectCutOnReadablePath(
            Shape shape,
            float cutSlideX,
            float cutSlideY,
            float spacingPt,
            out float insertSlideX,
            out float insertSlideY,
            out int nodeSegIndex)
        {
            // The outputs default to the cut point itself and segment 0, so they are defined even
            // when false is returned.
            insertSlideX = cutSlideX;
            insertSlideY = cutSlideY;
            nodeSegIndex = 0;

            List<(float X, float Y)> path = null;
            int seg;
            // Each path source is tried only if the one before it fails; if all four fail, path
            // stays null and the check below returns false.
            if (!TryBuildPathFromShapeVertices(shape, spacingPt, out path))
            {
                if (!TryBuildPathFromNativeFreeformSegments(shape, spacingPt, out path, out _))
                {
                    if (!TrySampleOpenPath(shape, spacingPt, out path))
                    {
                        TrySampleOpenPolylinePath(shape, spacingPt, out path);
                    }
                }
            }

            if (path == null || path.Count < 2)
            {
                return false;
            }

            // The first projection, onto the dense sampled path, gives the on-curve insert point
            // and the sample segment seg.
            if (!TryFindNearestPointOnPolyline(path, cutSlideX, cutSlideY, out seg, out insertSlideX, out insertSlideY, out _))
            {
                return false;
            }

            List<(float X, float Y)> readable;
            // When the control points cannot be read, seg is returned, and it indexes the sampled
            // path rather than a control polyline.
            if (!TryReadOpenPolylineControlPoints(shape, out readable) || readable == null || readable.Count < 2)
            {
                nodeSegIndex = seg;
                return true;
            }

            // The on-curve point is projected again onto the control polyline, and the nearest
            // segment there becomes the node segment; if that fails, seg is clamped and used
            // instead.
            if (!TryFindNearestPointOnPolyline(readable, insertSlideX, insertSlideY, out nodeSegIndex, out _, out _, out _))
            {
                nodeSegIndex = Math.Max(0, Math.Min(readable.Count - 2, seg));
            }

            // The valid range for readable.Count points is 0 to Count-2; for example, 5 points
            // give 0 to 3.
            nodeSegIndex = Math.Max(0, Math.Min(readable.Count - 2, nodeSegIndex));
            return true;
        }

        /// <summary>
        /// 按节点坐标模式把幻灯片坐标换算为节点局部坐标。
        /// </summary>
        private static void SlideToNodeLocalForMode(
            Shape shape,
            float slideX,
            float slideY,
            FreeformNodeCoordMode mode,
            out float localX,
            out float localY)
        {
            switch (mode)
            {
                case FreeformNodeCoordMode.DirectSlide:
                    localX = slideX;
                    localY = slideY;
                    break;
                case FreeformNodeCoordMode.ShapeOriginOffset:
                    // Subtracts only the top-left of the shape's axis-aligned slide bounds, with
                    // no rotation handling.
                    TryGetShapeSlideAxisBounds(shape, out float shapeL, out float shapeT, out _, out _);
                    localX = slideX - shapeL;
                    localY = slideY - shapeT;
                    break;
                default:
                    // Any other mode uses the rotation-aware conversion.
                    SlideToShapeLocal(shape, slideX, slideY, out localX, out localY);
                    break;
            }
        }

        private static void SlideToShapeLocal(Shape shape, float slideX, float slideY, out float localX, out float localY)
        {
            // A grouped shape's Left/Top are slide positions too, so no group offset is removed.
            float px = slideX;
            float py = slideY;

            try
            {
                float rot = shape.Rotation;
                // Rotations within 0.05 degrees are treated as none.
                if (Math.Abs(rot) > 0.05f)
                {
                    float pivotX = shape.Left + shape.Width * 0.5f;
                    float pivotY = shape.Top + shape.Height * 0.5f;
                    // Rotating by the negative angle about the centre undoes the shape's rotation.
                    // Example: with rot 90, a point 10 pt right of centre has cos 0 and sin -1, so
                    // it maps to 10 pt above the centre.
                    double angle = -rot * Math.PI / 180.0;
                    float cosA = (float)Math.Cos(angle);
                    float sinA = (float)Math.Sin(angle);
                    float dx = px - pivotX;
                    float dy = py - pivotY;
                    px = pivotX + dx * cosA - dy * sinA;
                    py = pivotY + dx * sinA + dy * cosA;
                }
            }
            catch { }

            // If reading Rotation or the frame throws, the unrotated point is kept; the frame's
            // top-left is then subtracted.
            localX = px - shape.Left;
            localY = py - shape.Top;
        }

        /// <summary>按解析出的相邻节点生成该段的幻灯片坐标采样路径：曲线段按三次贝塞尔重采样，否则按直线重采样。</summary>
        private static List<(float X, float Y)> BuildSlidePathForParsedSegment(
            Shape shape,
            IReadOnlyList<ParsedFreeformNode> parsed,
            int segIndex,
            FreeformNodeCoordMode mode,
            float spacingPt)
        {
            // segIndex must leave a following node, so its valid range is 0 to Count-2.
            if (shape == null || parsed == null || segIndex < 0 || segIndex >= parsed.Count - 1)
            {
                return null;
            }

            ParsedFreeformNode a = parsed[segIndex];
            ParsedFreeformNode b = parsed[segIndex + 1];
            (float X, float Y) P0 = ConvertNodeLocal(shape, a.AnchorLocal.X, a.AnchorLocal.Y, mode);
            (float X, float Y) P3 = ConvertNodeLocal(shape, b.AnchorLocal.X, b.AnchorLocal.Y, mode);

            var path = new List<(float X, float Y)>();
            // Curved pairs get cubic control points resolved from the two nodes; other pairs
            // become a straight run.
            if (ShouldInterpolateAsCurve(a, b))
            {
                ResolveCubicControls(
                    shape,
                    a,
                    b,
                    mode,
                    P0,
                    P3,
                    out (float X, float Y) c1,
                    out (float X, float Y) d2);
                AppendResampledCubic(path, P0, c1, d2, P3, spacingPt);
            }
            else
            {
                AppendResampledLine(path, P0, P3, spacingPt);
            }

            // Fewer than two samples give null, so callers see no usable segment.
            return path.Count >= 2 ? path : null;
        }
        private static bool TryFindNearestPointOnPolyline(
            IReadOnlyList<(float X, float Y)> path,
            float mx,
            float my,
            out int segmentIndex,
            out float pointX,
            out float pointY,
            out float distance)
        {
            segmentIndex = 0;
            pointX = 0f;
            pointY = 0f;
            distance = float.MaxValue;
            if (path == null || path.Count < 2)
            {
                return false;
            }

            pointX = path[0].X;
            pointY = path[0].Y;

            for (int i = 0; i < path.Count - 1; i++)
            {
                (float X, float Y) a = path[i];
                (float X, float Y) b = path[i + 1];
                float segLen = Distance(a, b);
                // Near-zero-length segments are skipped, which also avoids dividing by zero below.
                if (segLen < 0.001f)
                {
                    continue;
                }

                // t is the projection parameter, clamped to 0..1 so the point stays on the
                // segment. Example: a=(0,0), b=(10,0) and m=(4,3) give t=0.4, the point (4,0) and
                // a distance of 3; m=(15,2) gives t=1.5, which is clamped to (10,0).
                float t = ((mx - a.X) * (b.X - a.X) + (my - a.Y) * (b.Y - a.Y)) / (segLen * segLen);
                t = Math.Max(0f, Math.Min(1f, t));
                float px = a.X + (b.X - a.X) * t;
                float py = a.Y + (b.Y - a.Y) * t;
                float d = Distance((px, py), (mx, my));
                // Strict less-than keeps the earliest segment when distances tie.
                if (d < distance)
                {
                    distance = d;
                    segmentIndex = i;
                    pointX = px;
                    pointY = py;
                }
            }

            // False only when every segment was degenerate and distance never changed.
            return distance < float.MaxValue;
        }
        internal static bool TryBuildPathFromShapeVertices(Shape shape, float spacingPt, out List<(float X, float Y)> slidePoints)
        {
            slidePoints = null;
            // The result of EnsureOpenPathLeaf is used when it is non-null; otherwise the given
            // shape is kept.
            shape = EnsureOpenPathLeaf(shape) ?? shape;

            if (shape == null || !TryParseShapeVertices(shape, out List<(float X, float Y)> verts) || verts.Count < 2)
            {
                return false;
            }

            // Spacing has a floor of 0.35 pt so resampling stays bounded.
            spacingPt = Math.Max(0.35f, spacingPt);
            var resampled = new List<(float X, float Y)>();
            // A vertex count of 3k+1 (4, 7, 10...) is read as chained cubic Bezier segments,
            // anchor, control, control, anchor, each sharing its end anchor with the next segment;
            // any other count, or a freeform whose nodes are all line segments, is treated as a
            // plain polyline.
            if (verts.Count >= 4 && (verts.Count - 1) % 3 == 0
                && !(TryCollectFreeformSegmentNodes(shape, out var nodeRows) && nodeRows.TrueForAll(n => n.SegmentType == MsoSegmentLine)))
            {
                // Stepping by 3 makes verts[n+3] end one segment and start the next. For example,
                // 7 vertices give segments 0–3 and 3–6.
                for (int n = 0; n + 3 < verts.Count; n += 3)
                {
                    AppendResampledCubic(resampled, verts[n], verts[n + 1], verts[n + 2], verts[n + 3], spacingPt);
                }
            }
            else
            {
                foreach ((float X, float Y) p in ResamplePolylineBySpacing(verts, spacingPt))
                {
                    // Points closer than 20% of the spacing to the last kept point are dropped;
                    // for example, a spacing of 5 drops points within 1 pt.
                    if (resampled.Count == 0 || Distance(resampled[resampled.Count - 1], p) > spacingPt * 0.2f)
                    {
                        resampled.Add(p);
                    }
                }
            }

            // A result with fewer than two points gives null and false.
            slidePoints = resampled.Count >= 2 ? resampled : null;
            return slidePoints != null;
        }
    }
}
