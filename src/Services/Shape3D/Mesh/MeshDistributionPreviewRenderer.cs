/*
 * Draws a small preview bitmap of a reference body and its distribution samples.
 * MeshPreviewProjector turns local points into world points through the geometry transform, then
 * applies a fixed yaw and pitch and maps the result to screen pixels with Y pointing up. Render
 * first fits a centre and scale from sampled mesh vertices, atoms and samples. It then paints the
 * translucent wireframe, the atom circles and the samples in depth order, and writes a one-line
 * hint at the bottom. With null geometry, only a hint is drawn. PreviewOptions decide sample dot
 * size and whether offset markers appear along each normal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>球棍/distribute network 风格的轻量 mesh 分布预览。</summary>
    internal static class MeshPreviewProjector
    {
        /// <summary>
        /// Yaw turns points in the XZ plane, then pitch tilts Y against the turned Z; both are in
        /// degrees.
        /// </summary>
        private const float IsoYawDeg = 38f;
        private const float IsoPitchDeg = 28f;

        internal static PointF Project(ReferenceGeometryDescriptor geometry, MeshVector3 local, float cx, float cy, float scale)
        {
            MeshVector3 world = geometry != null ? geometry.TransformLocal(local) : local;
            return ProjectWorld(world, cx, cy, scale);
        }

        internal static PointF ProjectWorld(MeshVector3 world, float cx, float cy, float scale)
        {
            RotateIso(world.X, world.Y, world.Z, out float rx, out float ry, out _);
            // Screen Y is subtracted because GDI+ Y grows downward. Example: world (0,1,0) gives
            // rx 0 and ry about 0.883, so with cx 140, cy 130 and scale 10 it lands at about (140,
            // 121.2).
            return new PointF(cx + rx * scale, cy - ry * scale);
        }

        /// <summary>
        /// Returns only the third rotated coordinate; DrawSamplePoints sorts by it and shades by
        /// it.
        /// </summary>
        internal static float ProjectDepth(ReferenceGeometryDescriptor geometry, MeshVector3 local)
        {
            MeshVector3 world = geometry != null ? geometry.TransformLocal(local) : local;
            RotateIso(world.X, world.Y, world.Z, out _, out _, out float depth);
            return depth;
        }

        /// <summary>
        /// Example: (1,0,0) gives x1 about 0.788 and z1 about 0.616, so outY is about -0.289 and
        /// depth about 0.544.
        /// </summary>
        private static void RotateIso(float x, float y, float z, out float outX, out float outY, out float depth)
        {
            double yaw = IsoYawDeg * Math.PI / 180.0;
            double pitch = IsoPitchDeg * Math.PI / 180.0;
            float cosY = (float)Math.Cos(yaw);
            float sinY = (float)Math.Sin(yaw);
            float x1 = x * cosY - z * sinY;
            float z1 = x * sinY + z * cosY;
            float cosP = (float)Math.Cos(pitch);
            float sinP = (float)Math.Sin(pitch);
            outX = x1;
            outY = y * cosP - z1 * sinP;
            depth = y * sinP + z1 * cosP;
        }
    }

    internal static class MeshDistributionPreviewRenderer
    {
        /// <summary>
        /// The defaults are surface-like, offset on and face-normal alignment, so a null options
        /// argument still shows offset markers, though the zero template sizes keep them hidden.
        /// </summary>
        internal sealed class PreviewOptions
        {
            internal bool IsSurfaceLike { get; set; } = true;
            internal bool SurfaceOffset { get; set; } = true;
            internal MeshTemplateAlignmentMode Alignment { get; set; } = MeshTemplateAlignmentMode.FaceNormal;
            internal bool IsRodTemplate { get; set; }
            internal float TemplateRadiusPt { get; set; }
            internal float TemplateHalfLengthPt { get; set; }
        }

        internal static Bitmap Render(
            ReferenceGeometryDescriptor geometry,
            IList<MeshDistributionSamplePoint> samples,
            PreviewOptions options = null,
            int width = 280,
            int height = 240)
        {
            // Width and height are raised to at least 120 by 100 pixels. The caller owns the
            // returned bitmap.
            width = Math.Max(120, width);
            height = Math.Max(100, height);
            options = options ?? new PreviewOptions();
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(248, 250, 252));
                if (geometry == null)
                {
                    DrawHint(g, width, height, "未选取参考体");
                    return bitmap;
                }

                // The scale must be fixed before any layer is drawn, so that every layer uses the
                // same projection.
                float scale = ComputeScale(geometry, samples, options, width, height, out float cx, out float cy);

                // The layers are painted in this order, so each later layer covers the earlier
                // ones.
                DrawMeshWireframe(g, geometry, cx, cy, scale);
                DrawBallStickAtoms(g, geometry, cx, cy, scale);
                DrawSamplePoints(g, geometry, samples, options, cx, cy, scale);
                DrawHint(g, width, height, BuildHint(geometry, samples));
            }

            return bitmap;
        }

        /// <summary>
        /// cx sits at the horizontal centre and cy at 54% of the height. The scale makes the widest
        /// rotated extent fill 42% of the smaller side. Example: 280 by 240 with a largest extent
        /// of 50 gives 240 × 0.42 / 50 ≈ 2.02 pixels per unit.
        /// </summary>
        private static float ComputeScale(
            ReferenceGeometryDescriptor geometry,
            IList<MeshDistributionSamplePoint> samples,
            PreviewOptions options,
            int width,
            int height,
            out float cx,
            out float cy)
        {
            cx = width * 0.50f;
            cy = height * 0.54f;

            // The span starts at the primary radius, and never below 1, so tiny or empty content
            // cannot blow up the scale.
            float maxSpan = Math.Max(geometry.PrimaryRadius, 1f);
            void touch(MeshVector3 local)
            {
                MeshVector3 world = geometry.TransformLocal(local);
                MeshPreviewProjector.ProjectWorld(world, 0f, 0f, 1f);
                RotateIsoForBounds(world, out float ox, out float oy);
                maxSpan = Math.Max(maxSpan, Math.Abs(ox));
                maxSpan = Math.Max(maxSpan, Math.Abs(oy));
            }

            MeshData mesh = geometry.SurfaceMesh;
            if (mesh != null)
            {
                // At most about 80 vertices are checked. For example, 1000 vertices give a step of
                // 12, so 84 vertices are checked; under 160 vertices, every vertex is checked.
                int step = Math.Max(1, mesh.Vertices.Count / 80);
                for (int i = 0; i < mesh.Vertices.Count; i += step)
                    touch(mesh.Vertices[i]);
            }

            if (geometry.Atoms != null)
            {
                foreach (AtomSphere atom in geometry.Atoms)
                {
                    touch(atom.CenterLocal);
                    // A point offset by the radius along local X stands in for the atom's outer
                    // edge, so the sphere's outline is included in the fit.
                    touch(new MeshVector3(
                        atom.CenterLocal.X + atom.Radius,
                        atom.CenterLocal.Y,
                        atom.CenterLocal.Z));
                }
            }

            if (samples != null)
            {
                foreach (MeshDistributionSamplePoint sample in samples)
                    touch(sample.LocalPosition);
            }

            return Math.Min(width, height) * 0.42f / Math.Max(1f, maxSpan);
        }

        /// <summary>
        /// Uses the same angles as MeshPreviewProjector but returns only the two screen axes needed
        /// for the bounds.
        /// </summary>
        private static void RotateIsoForBounds(MeshVector3 world, out float outX, out float outY)
        {
            const float yaw = 38f;
            const float pitch = 28f;
            double yawRad = yaw * Math.PI / 180.0;
            double pitchRad = pitch * Math.PI / 180.0;
            float cosY = (float)Math.Cos(yawRad);
            float sinY = (float)Math.Sin(yawRad);
            float x1 = world.X * cosY - world.Z * sinY;
            float z1 = world.X * sinY + world.Z * cosY;
            float cosP = (float)Math.Cos(pitchRad);
            float sinP = (float)Math.Sin(pitchRad);
            outX = x1;
            outY = world.Y * cosP - z1 * sinP;
        }

        private static void DrawMeshWireframe(Graphics g, ReferenceGeometryDescriptor geometry, float cx, float cy, float scale)
        {
            MeshData mesh = geometry.SurfaceMesh;
            if (mesh == null || mesh.TriangleCount == 0) return;

            // The very low fill alpha lets overlapping triangles build up shading, which hints at
            // the surface's density.
            using (System.Drawing.Brush fill = new SolidBrush(Color.FromArgb(12, 100, 130, 180)))
            using (System.Drawing.Pen edgePen = new Pen(Color.FromArgb(165, 70, 110, 155), 0.75f))
            {
                // This set is shared by all triangles, so an edge shared by neighbouring triangles
                // is stroked only once.
                HashSet<long> drawn = new HashSet<long>();
                for (int tri = 0; tri < mesh.TriangleCount; tri++)
                {
                    int i0 = mesh.Indices[tri * 3];
                    int i1 = mesh.Indices[tri * 3 + 1];
                    int i2 = mesh.Indices[tri * 3 + 2];
                    PointF p0 = MeshPreviewProjector.Project(geometry, mesh.Vertices[i0], cx, cy, scale);
                    PointF p1 = MeshPreviewProjector.Project(geometry, mesh.Vertices[i1], cx, cy, scale);
                    PointF p2 = MeshPreviewProjector.Project(geometry, mesh.Vertices[i2], cx, cy, scale);

                    PointF[] pts = { p0, p1, p2 };
                    g.FillPolygon(fill, pts);
                    DrawMeshEdge(g, edgePen, drawn, p0, p1);
                    DrawMeshEdge(g, edgePen, drawn, p1, p2);
                    DrawMeshEdge(g, edgePen, drawn, p2, p0);
                }
            }
        }

        private static void DrawMeshEdge(Graphics g, Pen pen, HashSet<long> drawn, PointF a, PointF b)
        {
            int ax = (int)a.X;
            int ay = (int)a.Y;
            int bx = (int)b.X;
            int by = (int)b.Y;
            // The endpoints are cut to whole pixels and ordered by x and then y, so A→B and B→A
            // give the same key. Example: a (10,5) and b (3,7) put b first, giving 3<<48 | 7<<32 |
            // 10<<16 | 5.
            long key = ax < bx || (ax == bx && ay <= by)
                ? ((long)ax << 48) | ((long)ay << 32) | ((long)bx << 16) | (uint)by
                : ((long)bx << 48) | ((long)by << 32) | ((long)ax << 16) | (uint)ay;
            if (!drawn.Add(key)) return;
            g.DrawLine(pen, a, b);
        }

        private static void DrawBallStickAtoms(Graphics g, ReferenceGeometryDescriptor geometry, float cx, float cy, float scale)
        {
            if (geometry.Atoms == null || geometry.Atoms.Count == 0) return;
            using (System.Drawing.Pen bond = new Pen(Color.FromArgb(120, 180, 90, 70), 1f))
            using (System.Drawing.Brush fill = new SolidBrush(Color.FromArgb(35, 220, 140, 90)))
            {
                foreach (AtomSphere atom in geometry.Atoms)
                {
                    PointF center = MeshPreviewProjector.Project(geometry, atom.CenterLocal, cx, cy, scale);
                    PointF edge = MeshPreviewProjector.Project(geometry, new MeshVector3(atom.CenterLocal.X + atom.Radius, atom.CenterLocal.Y, atom.CenterLocal.Z), cx, cy, scale);
                    // The screen radius is the horizontal pixel distance from the centre to the
                    // projected edge point, at least 2 pixels.
                    float r = Math.Max(2f, Math.Abs(edge.X - center.X));
                    g.FillEllipse(fill, center.X - r, center.Y - r, r * 2f, r * 2f);
                    g.DrawEllipse(bond, center.X - r, center.Y - r, r * 2f, r * 2f);
                }
            }
        }

        private static void DrawSamplePoints(
            Graphics g,
            ReferenceGeometryDescriptor geometry,
            IList<MeshDistributionSamplePoint> samples,
            PreviewOptions options,
            float cx,
            float cy,
            float scale)
        {
            if (samples == null || samples.Count == 0) return;

            List<(float, MeshVector3, MeshVector3)> ordered = new List<(float, MeshVector3, MeshVector3)>(samples.Count);
            foreach (MeshDistributionSamplePoint s in samples)
            {
                MeshVector3 local = s.LocalPosition;
                ordered.Add((MeshPreviewProjector.ProjectDepth(geometry, local), local, s.LocalNormal));
            }
            // Samples are painted in ascending depth, so a higher-depth sample is drawn over
            // lower-depth ones where they overlap.
            ordered.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            foreach ((float depth, MeshVector3 local, MeshVector3 normal) in ordered)
            {
                PointF p = MeshPreviewProjector.Project(geometry, local, cx, cy, scale);
                // Depth in the range −R to R maps to t in 0 to 1, and the value is used as the
                // dot's alpha, from 170 to 240. Example: R 50 and depth 0 give t 0.5 and alpha
                // 205.
                float t = Math.Max(0f, Math.Min(1f, (depth + geometry.PrimaryRadius) / Math.Max(1f, geometry.PrimaryRadius * 2f)));
                int blue = (int)(170 + t * 70);
                float r = options.IsSurfaceLike ? 4f : 3.2f;
                using (System.Drawing.Brush fill = new SolidBrush(Color.FromArgb(blue, 30, 110, 220)))
                    g.FillEllipse(fill, p.X - r, p.Y - r, r * 2f, r * 2f);

                // Offset markers need a surface-like template with offset on and a non-zero
                // normal; otherwise only the dot is drawn.
                if (options.IsSurfaceLike && options.SurfaceOffset && normal.Length() > 1e-4f)
                {
                    float offset = ResolvePreviewOffset(options);
                    if (offset > 0.01f)
                    {
                        // The offset point is the sample moved along its local normal by the
                        // template size. A link line and a small ring mark the position where the
                        // template is placed.
                        MeshVector3 offsetLocal = new MeshVector3(local.X + normal.X * offset, local.Y + normal.Y * offset, local.Z + normal.Z * offset);
                        PointF op = MeshPreviewProjector.Project(geometry, offsetLocal, cx, cy, scale);
                        using (System.Drawing.Pen link = new Pen(Color.FromArgb(110, 220, 120, 40), 1.1f))
                            g.DrawLine(link, p.X, p.Y, op.X, op.Y);
                        using (System.Drawing.Pen cyl = new Pen(Color.FromArgb(150, 220, 120, 40), 1.0f))
                            g.DrawEllipse(cyl, op.X - 2.5f, op.Y - 2.5f, 5f, 5f);

                        if (options.Alignment == MeshTemplateAlignmentMode.RodRadial && options.IsRodTemplate && options.TemplateHalfLengthPt > 0.01f)
                        {
                            // For rod-radial rods, a second point at twice the offset is added,
                            // and the line to it shows the rod's axis direction.
                            MeshVector3 tip = new MeshVector3(local.X + normal.X * offset * 2f, local.Y + normal.Y * offset * 2f, local.Z + normal.Z * offset * 2f);
                            PointF tp = MeshPreviewProjector.Project(geometry, tip, cx, cy, scale);
                            using (System.Drawing.Pen axis = new Pen(Color.FromArgb(90, 220, 120, 40), 1f))
                                g.DrawLine(axis, op.X, op.Y, tp.X, tp.Y);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rod-radial rod templates use the half length; every other case uses the template radius.
        /// Negative sizes become 0, which hides the markers.
        /// </summary>
        private static float ResolvePreviewOffset(PreviewOptions options)
        {
            if (!options.SurfaceOffset)
                return 0f;
            if (options.Alignment == MeshTemplateAlignmentMode.RodRadial && options.IsRodTemplate)
                return Math.Max(0f, options.TemplateHalfLengthPt);
            return Math.Max(0f, options.TemplateRadiusPt);
        }

        private static string BuildHint(ReferenceGeometryDescriptor geometry, IList<MeshDistributionSamplePoint> samples)
        {
            string kind;
            // Any kind not listed, including a plain sphere, falls to the default sphere mesh
            // label.
            switch (geometry.Kind)
            {
                case ReferenceGeometryKind.Ellipsoid:
                    kind = "椭球 mesh";
                    break;
                case ReferenceGeometryKind.Box:
                    kind = "盒 mesh";
                    break;
                case ReferenceGeometryKind.BallStick:
                    kind = "球棍";
                    break;
                case ReferenceGeometryKind.ExternalMesh:
                    kind = "OBJ mesh";
                    break;
                default:
                    kind = "球 mesh";
                    break;
            }
            // A missing surface mesh or null samples count as 0 in the hint.
            int tris = geometry.SurfaceMesh?.TriangleCount ?? 0;
            int n = samples != null ? samples.Count : 0;
            return $"{kind} · {tris} 三角 · {n} 副本 · 蓝=球面 橙=贴面";
        }

        private static void DrawHint(Graphics g, int width, int height, string text)
        {
            // The hint is drawn in the bottom-left corner, 18 pixels above the lower edge; empty
            // text draws nothing.
            if (string.IsNullOrEmpty(text)) return;
            using (System.Drawing.Font font = new System.Drawing.Font("Segoe UI", 8f))
            using (System.Drawing.Brush brush = new SolidBrush(Color.FromArgb(130, 70, 85, 105)))
                g.DrawString(text, font, brush, 6f, height - 18f);
        }
    }
}
