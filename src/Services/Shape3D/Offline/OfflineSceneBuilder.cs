/*
 * Converts PowerPoint interop shapes into a WPF 3D Model3DGroup for offline rendering, and also
 * supplies lighting presets and a soft ground shadow. Build walks the shapes up to a cap and tries
 * a sphere, a rod and then a box conversion, in that order. Each converter reads size, 3D format
 * and angles from the shape, builds a HelixToolkit mesh centred on the origin in scaled units,
 * then places it with the shared BuildWorldTransform, which flips PowerPoint's downward Y.
 * CreateLights and AddGroundShadow are separate calls, and the shadow takes the bounds it should
 * sit under as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D.Offline
{
    /// <summary>
    /// PowerPoint Shape → WPF 3D 씬 변환. PPT 포인트 단위는 HelixScale로 축소.
    /// 좌표: PPT Y down → WPF Y up, PPT Z toward viewer → WPF Z toward viewer.
    /// </summary>
    internal static class OfflineSceneBuilder
    {
        /// <summary>
        /// Every point measure, both mesh sizes and translations, is multiplied by this factor, so
        /// relative layout is kept: a 100 pt wide shape becomes 1.2 units wide.
        /// </summary>
        private const float HelixScale = 0.012f;

        /// <summary>
        /// The two counts cover only the shapes actually examined, so shapes beyond MaxShapes are
        /// counted as neither included nor skipped.
        /// </summary>
        public static Model3DGroup Build(
            IReadOnlyList<Shape> shapes,
            OfflineRenderOptions options,
            out int included,
            out int skipped)
        {
            included = 0;
            skipped = 0;
            var group = new Model3DGroup();
            // A null or empty list gives an empty group with both counts at zero.
            if (shapes == null || shapes.Count == 0) return group;

            // A null options argument is replaced by a default instance, and Normalize runs on the
            // result of Clone rather than on the argument itself.
            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();
            // For example, with 50 shapes and MaxShapes 20, only the first 20 are examined.
            int n = Math.Min(shapes.Count, options.MaxShapes);

            for (int si = 0; si < n; si++)
            {
                var shape = shapes[si];
                if (shape == null) { skipped++; continue; }

                // The || short-circuits, so a shape accepted as a sphere is never tried as a rod
                // or box; the box path accepts any shape whose 3D format reads as visible, and a
                // shape fails only when all three decline.
                if (TryAddSphereLike(group, shape, options) ||
                    TryAddRodLike(group, shape, options) ||
                    TryAddBoxLike(group, shape, options))
                    included++;
                else
                    skipped++;
            }

            return group;
        }

        /// <summary>라이팅 프리셋별 조명 세트.</summary>
        public static Model3DGroup CreateLights(OfflineRenderLighting lighting)
        {
            // Each preset sets an ambient grey level, three light directions and two tint colours;
            // key1, the key light's intensity, stays 1.0 except in Dramatic, and any value not
            // listed falls to the default branch.
            float ambient;
            Vector3D k1, k2, k3;
            Color c1, c2;
            float key1 = 1.0f;

            switch (lighting)
            {
                case OfflineRenderLighting.Bright:
                    ambient = 0.48f;
                    k1 = new Vector3D(-0.85, -1.05, -0.7);
                    k2 = new Vector3D(0.65, 0.35, 0.55);
                    k3 = new Vector3D(0.25, 0.15, 1.0);
                    c1 = Color.FromRgb(215, 220, 235);
                    c2 = Color.FromRgb(180, 190, 210);
                    break;
                case OfflineRenderLighting.Dramatic:
                    ambient = 0.16f;
                    k1 = new Vector3D(-1.15, -1.35, -0.45);
                    k2 = new Vector3D(0.25, 0.55, 0.95);
                    k3 = new Vector3D(0.9, 0.2, -0.35);
                    c1 = Color.FromRgb(90, 110, 170);
                    c2 = Color.FromRgb(200, 160, 120);
                    key1 = 1.15f;
                    break;
                case OfflineRenderLighting.Studio:
                    ambient = 0.28f;
                    k1 = new Vector3D(-0.95, -1.15, -0.65);
                    k2 = new Vector3D(0.75, 0.25, 0.45);
                    k3 = new Vector3D(0.15, 0.35, 1.05);
                    c1 = Color.FromRgb(170, 185, 210);
                    c2 = Color.FromRgb(230, 235, 245);
                    break;
                default:
                    ambient = 0.34f;
                    k1 = new Vector3D(-0.9, -1.1, -0.75);
                    k2 = new Vector3D(0.55, 0.35, 0.65);
                    k3 = new Vector3D(0.35, 0.25, 0.9);
                    c1 = Color.FromRgb(190, 195, 210);
                    c2 = Color.FromRgb(200, 205, 220);
                    break;
            }

            // The order is ambient, then a neutral key light along k1 scaled by key1, then the
            // tinted c1 light along k2 and the c2 light along k3; FromScRgb takes float channels,
            // so a key1 of 1.15 is passed as is.
            return new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromScRgb(1f, ambient, ambient, ambient)),
                    new DirectionalLight(Color.FromScRgb(1f, key1, key1, key1), k1),
                    new DirectionalLight(c1, k2),
                    new DirectionalLight(c2, k3)
                }
            };
        }

        /// <summary>바닥에 드리운 연한 접지 그림자(1~4층, 층수 많을수록 부드러움).</summary>
        public static void AddGroundShadow(Model3DGroup group, Rect3D bounds, int layers)
        {
            // A null group or empty bounds adds nothing, and layers is clamped to 1..4, so 0
            // becomes 1 and 9 becomes 4.
            if (group == null || bounds.IsEmpty) return;
            layers = Math.Max(1, Math.Min(4, layers));

            // The radius is 56% of the bounds width (minimum 0.12), and the depth is 56% of the
            // larger of SizeZ and 32% of the width; for SizeX 2 and SizeZ 0.3 this gives a radius
            // of 1.12 and a depth of 0.64*0.56=0.3584.
            double baseRadius = Math.Max(0.12, bounds.SizeX * 0.56);
            double baseDepth = Math.Max(0.12, Math.Max(bounds.SizeZ, bounds.SizeX * 0.32) * 0.56);
            // The shadow is placed 0.015 below the bottom of the bounds, so the flat ellipsoids
            // lie just under the lowest point rather than through it.
            double yFloor = bounds.Y - 0.015;

            Color tint = Color.FromRgb(28, 30, 36);
            for (int li = 0; li < layers; li++)
            {
                // t runs from 1/layers up to 1, so each later layer is wider and fainter; with 2
                // layers, t=0.5 gives scale 0.945 and alpha 70 (70.4 truncated), and t=1 gives
                // scale 1.17 and alpha 30, with alpha never below 18.
                double t = (li + 1) / (double)layers;
                double scale = 0.72 + 0.45 * t;
                byte alpha = (byte)Math.Max(18, 110 * (1.0 - t * 0.72));

                var mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
                // Each layer is a very flat ellipsoid whose vertical radius grows by 0.002 while
                // its centre drops 0.004 per layer, so the wider layers sit beneath the narrower
                // ones.
                mb.AddEllipsoid(
                    new Point3D(0, yFloor - li * 0.004, 0),
                    baseRadius * scale,
                    0.01 + li * 0.002,
                    baseDepth * scale,
                    40, 12);
                var mesh = mb.ToMesh(true);
                // The mesh, brush and material are frozen, which makes these WPF Freezables
                // read-only and usable from other threads.
                mesh.Freeze();

                var shadowBrush = new SolidColorBrush(Color.FromArgb(alpha, tint.R, tint.G, tint.B));
                shadowBrush.Freeze();
                var shadowMat = new DiffuseMaterial(shadowBrush);
                shadowMat.Freeze();
                group.Children.Add(new GeometryModel3D(mesh, shadowMat));
            }
        }

        private static bool TryAddSphereLike(Model3DGroup group, Shape shape, OfflineRenderOptions options)
        {
            // If the adapter declines or yields no descriptor, false lets Build go on to the rod
            // and box paths.
            if (!OneClickSphereMeshAdapter.TryCreateFromShape(shape, out var desc, out _) || desc == null)
                return false;

            options.ResolveMeshDivisions(out int divAround, out int divVertical);

            Color fill = ReadFillColor(shape);
            var kind = OfflineMaterialFactory.ResolveKind(shape, options);
            var mat = OfflineMaterialFactory.Create(fill, kind, options.Lighting, options, out var look);

            var mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
            // Each axis is floored at 0.5 pt before scaling, so a zero axis becomes a radius of
            // 0.006 rather than a flat mesh; the ellipsoid is built at the origin and
            // BuildWorldTransform moves and turns it.
            float rx = Math.Max(0.5f, desc.AxisX) * HelixScale;
            float ry = Math.Max(0.5f, desc.AxisY) * HelixScale;
            float rz = Math.Max(0.5f, desc.AxisZ) * HelixScale;
            mb.AddEllipsoid(new Point3D(0, 0, 0), rx, ry, rz, divAround, divVertical);
            var mesh = mb.ToMesh(true);
            mesh.Freeze();

            var transform = BuildWorldTransform(
                desc.CenterX, desc.CenterY, desc.CenterZ,
                desc.RotationX, desc.RotationY, desc.RotationZ);

            var geom = new GeometryModel3D
            {
                Geometry = mesh,
                Transform = transform,
            };
            OfflineMaterialFactory.ApplyToGeometry(geom, mat, look.TwoSided);
            group.Children.Add(geom);
            return true;
        }

        private static bool TryAddRodLike(Model3DGroup group, Shape shape, OfflineRenderOptions options)
        {
            if (shape == null) return false;
            // This path accepts only shapes the helper calls rod-like, that are not line-format
            // rods, that have a visible 3D format and that are clearly elongated; any exception
            // inside ends in false, so the box path still gets a try.
            if (!Shape3DRodRotationHelper.IsRodLike(shape)) return false;

            try
            {
                if (Shape3DRodRotationHelper.IsLineFormatRod(shape))
                    return false;

                // The 3D format is made visible before Visible is read, and a failed read leaves
                // rodVisible false, which rejects the shape.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                object threeD = shape.ThreeD;
                bool rodVisible = false;
                try { rodVisible = (int)((dynamic)threeD).Visible != 0; } catch { }
                if (!rodVisible)
                    return false;

                // Width and height are floored at 1 pt, and the ratio must reach 1.55: a 120x40
                // shape (ratio 3) passes, while a 60x50 shape (ratio 1.2) is rejected.
                float w = Math.Max(1f, shape.Width);
                float h = Math.Max(1f, shape.Height);
                float major = Math.Max(w, h);
                float minor = Math.Min(w, h);
                if (minor < 0.8f || major / minor < 1.55f)
                    return false;

                // The rod thickness is the larger bevel depth; if the read fails it stays 0, so no
                // rounded ends are added.
                float rodThicknessPt = 0f;
                try
                {
                    float bevelTop = (float)(dynamic)((dynamic)threeD).BevelTopDepth;
                    float bevelBot = (float)(dynamic)((dynamic)threeD).BevelBottomDepth;
                    rodThicknessPt = Math.Max(bevelTop, bevelBot);
                }
                catch { }

                float centerX, centerY;
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out centerX, out centerY);

                // A scene Z of 0.01 or less counts as absent and is replaced by ThreeD.Z plus a
                // quarter of the minor side, or by that quarter alone if Z cannot be read; for a
                // minor side of 40 the quarter is 10 pt.
                float centerZ = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                if (centerZ <= 0.01f)
                {
                    try { centerZ = (float)(dynamic)((dynamic)threeD).Z + minor * 0.25f; }
                    catch { centerZ = minor * 0.25f; }
                }

                float rotationX, rotationY, rotationZ;
                // The return value is ignored, so the angles are whatever the helper writes to its
                // outputs.
                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out rotationX, out rotationY, out rotationZ);

                options.ResolveMeshDivisions(out int divAround, out int divVertical);
                Color fill = ReadFillColor(shape);
                var kind = OfflineMaterialFactory.ResolveKind(shape, options);
                var mat = OfflineMaterialFactory.Create(fill, kind, options.Lighting, options, out var look);

                // Although the names end in Pt, both values are already scaled: 120x40 gives a
                // length of 1.44 and a radius of max(0.02, 0.24)=0.24.
                float lengthPt = major * HelixScale;
                double radiusPt = Math.Max(0.02, minor * 0.5f * HelixScale);

                Point3D p0, p1;
                // The rod runs along Y only when the height exceeds the width by more than 5%;
                // otherwise it runs along X, centred on the origin.
                bool vertical = h > w * 1.05f;
                if (vertical)
                {
                    p0 = new Point3D(0, -lengthPt * 0.5, 0);
                    p1 = new Point3D(0, lengthPt * 0.5, 0);
                }
                else
                {
                    p0 = new Point3D(-lengthPt * 0.5, 0, 0);
                    p1 = new Point3D(lengthPt * 0.5, 0, 0);
                }

                var mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
                // The cylinder has both caps and at least 14 sides, or half of divAround if that
                // is more.
                int capDiv = Math.Max(14, divAround / 2);
                mb.AddCylinder(p0, p1, radiusPt, capDiv, true, true);
                // Spherical ends are added only when the bevel thickness exceeds 12% of the minor
                // side; for a minor side of 40 that means more than 4.8 pt.
                if (rodThicknessPt > minor * 0.12f)
                {
                    mb.AddSphere(p0, radiusPt, capDiv, Math.Max(10, divVertical / 2));
                    mb.AddSphere(p1, radiusPt, capDiv, Math.Max(10, divVertical / 2));
                }

                var mesh = mb.ToMesh(true);
                mesh.Freeze();

                var transform = BuildWorldTransform(
                    centerX, centerY, centerZ,
                    rotationX, rotationY, rotationZ);

                var geom = new GeometryModel3D { Geometry = mesh, Transform = transform };
                OfflineMaterialFactory.ApplyToGeometry(geom, mat, look.TwoSided);
                group.Children.Add(geom);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryAddBoxLike(Model3DGroup group, Shape shape, OfflineRenderOptions options)
        {
            try
            {
                // Unlike the bevel read, the Depth read below is unguarded, so a failure there is
                // caught by the outer catch and rejects the shape.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                object threeD = shape.ThreeD;
                bool visible = false;
                try { visible = (int)((dynamic)threeD).Visible != 0; } catch { }
                if (!visible)
                    return false;

                float w = Math.Max(1f, shape.Width);
                float h = Math.Max(1f, shape.Height);

                // Depth is floored at 1 pt, like width and height.
                float depthPt = Math.Max(1f, (float)(dynamic)((dynamic)threeD).Depth);

                float bevelMax = 0f;
                try
                {
                    float bevelTopDepth = (float)(dynamic)((dynamic)threeD).BevelTopDepth;
                    float bevelBottomDepth = (float)(dynamic)((dynamic)threeD).BevelBottomDepth;
                    bevelMax = Math.Max(bevelTopDepth, bevelBottomDepth);
                }
                catch { }

                float centerX, centerY;
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out centerX, out centerY);

                // When the scene Z is absent, the fallback is ThreeD.Z plus half the depth, or
                // half the depth alone if Z cannot be read.
                float centerZ = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                if (centerZ <= 0.01f)
                {
                    try { centerZ = (float)(dynamic)((dynamic)threeD).Z + depthPt * 0.5f; }
                    catch { centerZ = depthPt * 0.5f; }
                }

                float rotationX, rotationY, rotationZ;
                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out rotationX, out rotationY, out rotationZ);

                Color fill = ReadFillColor(shape);
                var kind = OfflineMaterialFactory.ResolveKind(shape, options);
                var mat = OfflineMaterialFactory.Create(fill, kind, options.Lighting, options, out var look);

                var mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
                float w_m = w * HelixScale;
                float h_m = h * HelixScale;
                float d_m = depthPt * HelixScale;
                // The box is centred on the origin with its full width, height and depth, so the
                // world transform controls both its position and its rotation.
                mb.AddBox(new Point3D(0, 0, 0), w_m, h_m, d_m);

                // Edge pipes are added only for a bevel over 0.8 pt, and their radius is capped at
                // 18% of the smallest box side: for 100x50x20 pt with a bevel of 6, the radius is
                // min(0.072, 0.24*0.18)=0.0432.
                if (bevelMax > 0.8f)
                {
                    double edgeR = Math.Min(
                        bevelMax * HelixScale,
                        Math.Min(w_m, Math.Min(h_m, d_m)) * 0.18);
                    if (edgeR > 0.01)
                    {
                        options.ResolveMeshDivisions(out int divAround, out int divVertical);
                        // Pipes get at least 8 sides, or a quarter of divAround if that is more.
                        int sides = Math.Max(8, divAround / 4);
                        AddEdgePipes(mb, w_m, h_m, d_m, edgeR, sides);
                    }
                }

                var mesh = mb.ToMesh(true);
                mesh.Freeze();

                var transform = BuildWorldTransform(
                    centerX, centerY, centerZ,
                    rotationX, rotationY, rotationZ);

                var geom = new GeometryModel3D { Geometry = mesh, Transform = transform };
                OfflineMaterialFactory.ApplyToGeometry(geom, mat, look.TwoSided);
                group.Children.Add(geom);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>박스 모서리에 파이프를 추가 (bevel 효과).</summary>
        private static void AddEdgePipes(HelixToolkit.Wpf.MeshBuilder mb, double w, double h, double d, double r, int sides)
        {
            // 12개 모서리 → 3방향(X/Y/Z 각 평행 4개씩)
            Action<Point3D, Point3D> edge = (a, b) => mb.AddCylinder(a, b, r, sides, false, false);

            // Each edge axis is inset by r from the faces, so a pipe of radius r touches the faces
            // it borders; if any inset half-extent falls under 0.01, no pipes are added, and the
            // pipes are uncapped cylinders.
            double hx = w * 0.5 - r;
            double hy = h * 0.5 - r;
            double hz = d * 0.5 - r;
            if (hx < 0.01 || hy < 0.01 || hz < 0.01)
                return;

            // X 평행
            edge(new Point3D(-hx, -hy, -hz), new Point3D(hx, -hy, -hz));
            edge(new Point3D(-hx, +hy, -hz), new Point3D(hx, +hy, -hz));
            edge(new Point3D(-hx, -hy, +hz), new Point3D(hx, -hy, +hz));
            edge(new Point3D(-hx, +hy, +hz), new Point3D(hx, +hy, +hz));

            // Y 평행
            edge(new Point3D(-hx, -hy, -hz), new Point3D(-hx, +hy, -hz));
            edge(new Point3D(+hx, -hy, -hz), new Point3D(+hx, +hy, -hz));
            edge(new Point3D(-hx, -hy, +hz), new Point3D(-hx, +hy, +hz));
            edge(new Point3D(+hx, -hy, +hz), new Point3D(+hx, +hy, +hz));

            // Z 평행
            edge(new Point3D(-hx, -hy, -hz), new Point3D(-hx, -hy, +hz));
            edge(new Point3D(+hx, -hy, -hz), new Point3D(+hx, -hy, +hz));
            edge(new Point3D(-hx, +hy, -hz), new Point3D(-hx, +hy, +hz));
            edge(new Point3D(+hx, +hy, -hz), new Point3D(+hx, +hy, +hz));
        }

        private static Transform3D BuildWorldTransform(
            float centerXPt,
            float centerYPt,
            float centerZPt,
            float rotationXDeg,
            float rotationYDeg,
            float rotationZDeg)
        {
            // pptMat holds the rotation built from the PowerPoint angles by the axis-math helper.
            Shape3DLocalAxisMath.Matrix3 pptMat = Shape3DLocalAxisMath.FromPptAngles(rotationXDeg, rotationYDeg, rotationZDeg);

            // The helper's matrix is laid in transposed, and every entry that pairs Y with X or Z
            // is negated, which matches the Y flip; the diagonal and the X–Z entries keep their
            // sign.
            var matrix = new Matrix3D(
                pptMat.M00, -pptMat.M10, pptMat.M20, 0,
                -pptMat.M01, pptMat.M11, -pptMat.M21, 0,
                pptMat.M02, -pptMat.M12, pptMat.M22, 0,
                0, 0, 0, 1);

            // A Transform3DGroup applies its children in order, so the mesh is rotated about its
            // own centre before it moves; the point position is scaled and Y is negated, so a
            // centre of (200, 100, 10) maps to (2.4, -1.2, 0.12).
            return new Transform3DGroup
            {
                Children =
                {
                    new MatrixTransform3D(matrix),
                    new TranslateTransform3D(
                        centerXPt * HelixScale,
                        -centerYPt * HelixScale,
                        centerZPt * HelixScale)
                }
            };
        }

        private static Color ReadFillColor(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                object shapeObj = shape;
                // A hidden fill, like any failed COM read, falls back to the same fixed colour
                // (91, 155, 213).
                if ((int)((dynamic)shapeObj).Fill.Visible == 0)
                    return Color.FromRgb(91, 155, 213);
                // RGB packs red in the low byte and blue in the third byte, so the bytes are
                // unpacked in that order: 0x0000FF gives pure red.
                int bgr = (int)((dynamic)shapeObj).Fill.ForeColor.RGB;
                return Color.FromRgb((byte)(bgr & 0xFF), (byte)((bgr >> 8) & 0xFF), (byte)((bgr >> 16) & 0xFF));
            }
            catch
            {
                return Color.FromRgb(91, 155, 213);
            }
        }
    }
}
