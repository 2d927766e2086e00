/*
 * Fills each quad of the subdivided mesh with two PowerPoint freeform triangles, but only when
 * face fill is enabled. The triangle count is estimated first, and the build is rejected before
 * any shape is drawn if it exceeds the cap. For each triangle, the corners are sampled for
 * displacement height and projected to slide coordinates. The triangle is then drawn as a filled,
 * borderless freeform, flattened in 3D, given its height and re-centred on the projected centroid.
 * Created shapes are appended to the caller's list, and the count actually added is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EVNERIA.Services.Shape3D;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PptSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// 细分面片实体：以小三角填充网格面。
    /// </summary>
    internal static class PlaneSubdivideFaceBuilder
    {
        /// <summary>
        /// Passed through late binding as the node editing type to BuildFreeform and AddNodes.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        /// <summary>
        /// For example, 1300 quads estimate 2600 triangles, which is above 2400, so the build
        /// throws.
        /// </summary>
        private const int MaxTriangles = 2400;

        internal static int AppendFaceShapes(
            PptSlide slide,
            PlaneSubdivideMesh mesh,
            PlaneSubdivideOptions opt,
            IList<PptShape> shapes)
        {
            if (slide == null || mesh == null || opt == null || shapes == null || !opt.KeepFaceFill)
                return 0;

            opt.Normalize();
            // Skipped or failed quads still count here, so the estimate is an upper bound.
            int estimated = mesh.Quads.Count * 2;
            if (estimated > MaxTriangles)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    "填充面片预计 {0} 个三角，超过上限 {1}。请减小 X/Y 分段或细分级。",
                    estimated, MaxTriangles));
            }

            int added = 0;
            foreach (int[] q in mesh.Quads)
            {
                // Quads with fewer than four indices contribute no triangles.
                if (q == null || q.Length < 4)
                    continue;
                (float u, float v) i00 = mesh.Vertices[q[0]];
                (float u, float v) i10 = mesh.Vertices[q[1]];
                (float u, float v) i11 = mesh.Vertices[q[2]];
                (float u, float v) i01 = mesh.Vertices[q[3]];
                // Each quad is split along its q0–q2 diagonal into (0,1,2) and (0,2,3), so both
                // halves share that edge.
                if (TryAddTriangle(slide, mesh, opt, i00, i10, i11, shapes))
                    added++;
                if (TryAddTriangle(slide, mesh, opt, i00, i11, i01, shapes))
                    added++;
            }

            return added;
        }

        private static bool TryAddTriangle(
            PptSlide slide,
            PlaneSubdivideMesh mesh,
            PlaneSubdivideOptions opt,
            (float u, float v) a,
            (float u, float v) b,
            (float u, float v) c,
            IList<PptShape> shapes)
        {
            float za = PlaneSubdivideDisplacement.Sample(mesh, opt, a.u, a.v);
            float zb = PlaneSubdivideDisplacement.Sample(mesh, opt, b.u, b.v);
            float zc = PlaneSubdivideDisplacement.Sample(mesh, opt, c.u, c.v);

            (float x0, float y0) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, a.u, a.v, za);
            (float x1, float y1) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, b.u, b.v, zb);
            (float x2, float y2) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, c.u, c.v, zc);

            // On failure nothing is added to the list, and the caller's count is not incremented.
            PptShape tri = TryCreateTriangle(slide, x0, y0, x1, y1, x2, y2, opt);
            if (tri == null)
                return false;

            // The centroid is the mean of the projected corners, so (0,0), (30,0) and (0,30) give
            // (10,10).
            float slideCx = (x0 + x1 + x2) / 3f;
            float slideCy = (y0 + y1 + y2) / 3f;
            float centerZ = (za + zb + zc) / 3f;

            // Flattening resets Z and the rotations to zero, so it must run before
            // OrientFaceTriangle sets the height.
            ApplyFlatFaceThreeD(tri);
            OrientFaceTriangle(tri, opt, slideCx, slideCy, centerZ);
            shapes.Add(tri);
            return true;
        }

        private static PptShape TryCreateTriangle(
            PptSlide slide,
            float x0, float y0,
            float x1, float y1,
            float x2, float y2,
            PlaneSubdivideOptions opt)
        {
            try
            {
                dynamic slideDyn = slide;
                // The path starts at the first corner, runs lines to the second and third, and
                // returns to the first to close the triangle.
                dynamic freeform = slideDyn.Shapes.BuildFreeform(MsoEditingCorner, x0, y0);
                freeform.AddNodes(MsoSegmentLine, MsoEditingCorner, x1, y1);
                freeform.AddNodes(MsoSegmentLine, MsoEditingCorner, x2, y2);
                freeform.AddNodes(MsoSegmentLine, MsoEditingCorner, x0, y0);

                PptShape shape = (PptShape)freeform.ConvertToShape();
                dynamic dyn = shape;
                // Office tri-state values are used here, where -1 means true and 0 means false.
                dyn.Fill.Visible = -1;
                dyn.Fill.ForeColor.RGB = opt.FaceFillOleRgb;
                // The option is a percentage scaled to 0–1, so 25 becomes 0.25.
                dyn.Fill.Transparency = opt.FaceFillTransparency / 100f;

                // 防止「隐藏面」材质透出黑色；分派面折线改用透明，避免实心细长黑带。
                dyn.Line.Visible = 0;
                return shape;
            }
            catch
            {
                // Any COM or binding error is reported as a missing triangle rather than thrown.
                return null;
            }
        }

        private static void ApplyFlatFaceThreeD(PptShape shape)
        {
            if (shape == null)
                return;
            try
            {
                // 3D formatting is made visible before its properties are written.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                td.Depth = 0f;
                td.BevelTopDepth = 0f;
                td.BevelBottomDepth = 0f;
                td.ContourWidth = 0f;
                td.RotationX = 0f;
                td.RotationY = 0f;
                td.RotationZ = 0f;
                td.Z = 0f;
            }
            catch
            {
                // Fill 已可见；ThreeD 列访问不到时仍保留面片。
            }
        }

        /// <summary>高度法时设置逐面高度 Z，并将视觉中心锁定到幻灯片上的 (Cx,Cy)。</summary>
        private static void OrientFaceTriangle(
            PptShape shape,
            PlaneSubdivideOptions opt,
            float slideCx,
            float slideCy,
            float centerZ)
        {
            if (shape == null)
                return;

            // The height is set only in height mode, using the mean Z of the three corners.
            if (opt.UsesHeightDisplacement)
                Shape3DArrayPlacement.TrySetAbsoluteZ(shape, centerZ);

            // This runs last, after any Z change, so the triangle's visual centre ends at the
            // projected centroid.
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, slideCx, slideCy);
        }
    }
}
