/*
 * Turns sampled helix points into PowerPoint shapes on a slide, adding what it creates to a
 * caller-supplied sink list. Every consecutive pair of points becomes one oriented capsule rod
 * through TryCreateCapsuleSegment. When more than one rod is made, AppendGroupedCapsuleStrand
 * groups them and records a single shape. AppendRungAlignedStrand builds the tube straight from
 * the rung nodes, and for a sphere-leaf template it first places a copy of the template on each
 * node. AppendContinuousStrand first thins the full path to at most MaxStrandRodSegments vertices.
 * Rod diameter and fill colour come from the template when it yields usable values, and from the
 * fallbacks otherwise.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.Spiral
{
    /// <summary>
    /// 螺旋线条生成：沿路径用一系列短的定向 capsule 组合成连续管状体，
    /// 模板为球体时在每个梯阶节点放置复制的节点。
    /// </summary>
    internal static class SpiralHelixStrandBuilder
    {
        /// <summary>连续螺旋线最大采样顶点数量。</summary>
        private const int MaxStrandRodSegments = 36;

        /// <summary>
        /// 生物式双螺旋主体：沿梯阶节点生成一条连续管状体（侧链）。
        /// </summary>
        internal static void AppendRungAlignedStrand(
            Slide slide,
            IList<SpiralHelixPath.HelixPoint> rungNodes,
            Shape nodeTemplate,
            bool autoRotate,
            float fallbackDiameterPt,
            int fallbackRgb,
            List<Shape> sink)
        {
            // A single node is accepted so that a sphere copy can still be placed; the tube itself
            // needs at least two nodes.
            if (slide == null || rungNodes == null || rungNodes.Count < 1 || sink == null)
                return;

            float diameterPt = ResolveRodDiameterPt(nodeTemplate, fallbackDiameterPt);
            int rgb = ResolveFillRgb(nodeTemplate, fallbackRgb);

            // 模板为球体时，在每个梯阶节点复制放置
            if (nodeTemplate != null && ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(nodeTemplate))
            {
                foreach (var pt in rungNodes)
                {
                    // A failed duplicate skips that node, so sink receives only the copies that
                    // were created.
                    var node = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(nodeTemplate, slide);
                    if (node == null)
                        continue;
                    PlaceNodeOnHelix(node, pt, autoRotate);
                    sink.Add(node);
                }
            }

            // With one node, the only output is the sphere copy, if one was placed.
            if (rungNodes.Count < 2)
                return;

            AppendGroupedCapsuleStrand(slide, rungNodes, diameterPt, rgb, sink);
        }

        private static void PlaceNodeOnHelix(Shape shape, SpiralHelixPath.HelixPoint pt, bool autoRotate)
        {
            if (shape == null)
                return;
            // The node is placed at the point's slide X/Y and then at its Z. When autoRotate is
            // set, it also receives the point's tangent and position to orient it along the helix.
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, pt.X, pt.Y);
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, pt.Z);
            if (!autoRotate)
                return;
            Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(
                shape,
                pt.TangentX,
                pt.TangentY,
                pt.TangentZ,
                pt.X,
                pt.Y);
        }

        internal static void AppendContinuousStrand(
            Slide slide,
            IList<SpiralHelixPath.HelixPoint> path,
            Shape profileTemplate,
            bool autoRotate,
            float fallbackDiameterPt,
            int fallbackRgb,
            List<Shape> sink)
        {
            if (slide == null || path == null || path.Count < 2 || sink == null)
                return;

            float diameterPt = ResolveRodDiameterPt(profileTemplate, fallbackDiameterPt);
            int rgb = ResolveFillRgb(profileTemplate, fallbackRgb);
            // The path is thinned to at most 36 vertices, which gives at most 35 capsules; for
            // example, a 145-point path is reduced to 36 points.
            var vertices = SubsamplePath(path, MaxStrandRodSegments);

            AppendGroupedCapsuleStrand(slide, vertices, diameterPt, rgb, sink);
        }

        private static void AppendGroupedCapsuleStrand(
            Slide slide,
            IList<SpiralHelixPath.HelixPoint> path,
            float diameterPt,
            int rgb,
            List<Shape> sink)
        {
            var pieces = new List<Shape>();
            // Each adjacent pair gives one segment, so N points give up to N-1 capsules.
            for (int i = 0; i < path.Count - 1; i++)
            {
                var seg = TryCreateCapsuleSegment(slide, path[i], path[i + 1], diameterPt, rgb);
                if (seg != null)
                    pieces.Add(seg);
            }

            if (pieces.Count == 0)
                return;

            if (pieces.Count == 1)
            {
                sink.Add(pieces[0]);
                return;
            }

            var group = Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, pieces);
            // sink receives the group, or the first piece when grouping returns null.
            sink.Add(group ?? pieces[0]);
        }

        private static Shape TryCreateCapsuleSegment(
            Slide slide,
            SpiralHelixPath.HelixPoint a,
            SpiralHelixPath.HelixPoint b,
            float diameterPt,
            int rgb)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            float seg = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Segments shorter than 0.35 pt produce no shape; an example is two coincident points
            // when the radius and pitch are both zero.
            if (seg < 0.35f)
                return null;

            // The capsule is centred on the segment midpoint, with its length equal to the segment
            // length and its axis along dx, dy, dz.
            float mx = (a.X + b.X) * 0.5f;
            float my = (a.Y + b.Y) * 0.5f;
            float mz = (a.Z + b.Z) * 0.5f;
            return ShapeThreeDFormatHelper.CreateOrientedCapsuleRod(
                slide,
                dx,
                dy,
                dz,
                mx,
                my,
                mz,
                seg,
                diameterPt,
                rgb);
        }

        private static List<SpiralHelixPath.HelixPoint> SubsamplePath(
            IList<SpiralHelixPath.HelixPoint> path,
            int maxVertices)
        {
            if (path == null || path.Count < 2)
                return new List<SpiralHelixPath.HelixPoint>();

            // At least 2 vertices keeps the divisor maxVertices-1 at 1 or more.
            maxVertices = Math.Max(2, maxVertices);
            if (path.Count <= maxVertices)
                return new List<SpiralHelixPath.HelixPoint>(path);

            var sampled = new List<SpiralHelixPath.HelixPoint>(maxVertices);
            for (int v = 0; v < maxVertices; v++)
            {
                // This spreads the vertices evenly by rounding, and always includes the first and
                // last points. For example, with 145 points and a maximum of 36, v=1 maps to
                // round(4.11)=4 and v=35 maps to 144.
                int pathIdx = (int)Math.Round(v / (float)(maxVertices - 1) * (path.Count - 1));
                sampled.Add(path[pathIdx]);
            }

            return sampled;
        }

        private static float ResolveRodDiameterPt(Shape profile, float fallbackPt)
        {
            if (profile == null)
                return fallbackPt;
            try
            {
                // The larger of the template's width and height becomes the rod diameter, with a
                // minimum of 0.6 pt. For a template that is not a sphere leaf, a size of about
                // zero falls back instead.
                if (ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(profile))
                    return Math.Max(0.6f, Math.Max(profile.Width, profile.Height));

                float w = Math.Max(profile.Width, profile.Height);
                if (w > 0.01f)
                    return Math.Max(0.6f, w);
            }
            catch
            {
                // ignore
            }

            // This is reached when the template gives no usable size or reading it throws.
            return fallbackPt;
        }

        private static int ResolveFillRgb(Shape profile, int fallbackRgb)
        {
            if (profile == null)
                return fallbackRgb;
            try
            {
                int rgb = ShapeThreeDFormatHelper.TryReadFillRgb(profile);
                // A read result of 0 is treated as no colour, and the fallback is used instead.
                if (rgb != 0)
                    return rgb;
            }
            catch
            {
                // ignore
            }

            return fallbackRgb;
        }
    }
}
