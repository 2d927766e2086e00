/*
 * Builds a path-trace scene from a list of PowerPoint shapes by trying each shape as a sphere,
 * then a rod, then a box, and adding one analytic primitive for the first attempt that succeeds.
 * Slide positions and sizes in points are multiplied by HelixScale, and Y is negated so that
 * downward on the slide becomes negative Y. Each adder takes its material from the shape's fill
 * color and resolved material kind, and grows the scene bounds as it goes. CenterScene then uses
 * those bounds to move every primitive so the scene sits around the origin. A separate method
 * builds a one-sphere subsurface scene.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;
using EVNERIA.Services.Shape3D.Offline;

namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>
    /// Converts PowerPoint 3D shapes into PathTrace primitives.
    /// Spheres, rods and boxes are approximated by analytic primitives instead of triangle meshes.
    /// </summary>
    internal static class OfflinePathTraceSceneBuilder
    {
        /// <summary>
        /// Points-to-scene-units factor shared by every adder, so a 100-point shape becomes 1.2
        /// units. The 0.02 minimum capsule radius is in scene units and does not scale with this
        /// factor.
        /// </summary>
        private const float HelixScale = 0.012f;

        /// <summary>
        /// Shapes past options.MaxShapes are counted in neither out value. For example, with 10
        /// shapes and MaxShapes of 6, included plus skipped equals 6.
        /// </summary>
        public static PtScene Build(
            IReadOnlyList<Shape> shapes,
            OfflineRenderOptions options,
            out int included,
            out int skipped)
        {
            included = 0;
            skipped = 0;

            // A null options object means a white background.
            var scene = new PtScene
            {
                WhiteBackground = options == null || options.WhiteBackground
            };
            // Lighting is set before the empty-input return, so an empty scene still has sun and
            // sky values.
            ApplyLighting(scene, options?.Lighting ?? OfflineRenderLighting.Studio);

            if (shapes == null || shapes.Count == 0)
                return scene;

            // Cloning keeps Normalize from changing the caller's options object.
            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();

            int count = Math.Min(shapes.Count, options.MaxShapes);
            // Running primitive id passed by reference to each adder. It only advances when a
            // primitive is added, so ids run 0, 1, 2 across all primitive kinds.
            int primList = 0;
            for (int i = 0; i < count; i++)
            {
                var shape = shapes[i];
                if (shape == null)
                {
                    skipped++;
                    continue;
                }

                // The order matters because of short-circuiting. Sphere detection runs first, and
                // the box is the fallback for any shape whose 3D properties can be read without an
                // exception.
                if (TryAddSphere(scene, shape, options, ref primList)
                    || TryAddRod(scene, shape, options, ref primList)
                    || TryAddBox(scene, shape, options, ref primList))
                {
                    included++;
                }
                else
                {
                    skipped++;
                }
            }

            // Must run last, because it relies on the bounds built up by all the adders.
            CenterScene(scene);
            return scene;
        }

        /// <summary>
        /// Any lighting value not listed falls to the default branch. Sun directions are normalized
        /// here, so the literals only need to point the right way.
        /// </summary>
        private static void ApplyLighting(PtScene scene, OfflineRenderLighting lighting)
        {
            switch (lighting)
            {
                case OfflineRenderLighting.Bright:
                    scene.SunDirection = new PtVec3(-0.35, -0.9, -0.4).Normalized();
                    scene.SunColor = new PtVec3(8.0, 7.8, 7.4);
                    scene.SkyColor = new PtVec3(0.85, 0.9, 0.98);
                    break;
                case OfflineRenderLighting.Dramatic:
                    scene.SunDirection = new PtVec3(-0.75, -0.55, -0.25).Normalized();
                    scene.SunColor = new PtVec3(9.5, 8.2, 6.8);
                    scene.SkyColor = new PtVec3(0.35, 0.42, 0.55);
                    break;
                case OfflineRenderLighting.Studio:
                    scene.SunDirection = new PtVec3(-0.5, -0.82, -0.35).Normalized();
                    scene.SunColor = new PtVec3(7.2, 7.0, 6.7);
                    scene.SkyColor = new PtVec3(0.70, 0.78, 0.9);
                    break;
                default:
                    scene.SunDirection = new PtVec3(-0.45, -0.85, -0.35).Normalized();
                    scene.SunColor = new PtVec3(6.0, 5.8, 5.5);
                    scene.SkyColor = new PtVec3(0.72, 0.8, 0.92);
                    break;
            }
        }

        private static void CenterScene(PtScene scene)
        {
            if (scene.Primitives.Count == 0)
                return;
            // The midpoint of the accumulated bounds becomes the new origin.
            var center = (scene.BoundsMin + scene.BoundsMax) * 0.5;
            var shifted = new List<IPtPrimitive>();
            foreach (var prim in scene.Primitives)
            {
                switch (prim)
                {
                    case PtSphere s:
                        shifted.Add(new PtSphere(s.Id, s.Center - center, s.Radius, s.Material));
                        break;
                    // PtBox is stored as Min/Max but built from a center and a size, so both are
                    // derived before it is recreated.
                    case PtBox b:
                    {
                        var boxCenter = (b.Min + b.Max) * 0.5 - center;
                        var size = b.Max - b.Min;
                        shifted.Add(new PtBox(b.Id, boxCenter, size, b.Material));
                        break;
                    }
                    case PtCapsule c:
                        shifted.Add(new PtCapsule(c.Id, c.A - center, c.B - center, c.Radius, c.Material));
                        break;
                }
            }

            scene.Primitives.Clear();
            // The bounds are reset to an inverted range so the rebuilt primitives set them again
            // from scratch.
            scene.BoundsMin = new PtVec3(1e9, 1e9, 1e9);
            scene.BoundsMax = new PtVec3(-1e9, -1e9, -1e9);
            foreach (var prim in shifted)
            {
                scene.Add(prim);
                switch (prim)
                {
                    case PtSphere s:
                        scene.ExpandBounds(s.Center, s.Radius);
                        break;
                    case PtBox b:
                        // Uses half the box diagonal as the bounding radius, which is larger than
                        // the half-largest-side used in TryAddBox. A 2×2×2 box gives about 1.73
                        // here instead of 1.
                        scene.ExpandBounds((b.Min + b.Max) * 0.5, (b.Max - b.Min).Length * 0.5);
                        break;
                    case PtCapsule c:
                        // Half the axis length plus the radius, which covers the rounded end caps.
                        scene.ExpandBounds((c.A + c.B) * 0.5, (c.B - c.A).Length * 0.5 + c.Radius);
                        break;
                }
            }
        }

        /// <summary>
        /// Ellipsoids become a sphere sized by their largest semi-axis. Axes of 50, 40 and 30
        /// points give a radius of 50 × 0.012 = 0.6.
        /// </summary>
        private static bool TryAddSphere(PtScene scene, Shape shape, OfflineRenderOptions options, ref int id)
        {
            if (!OneClickSphereMeshAdapter.TryCreateFromShape(shape, out OneClickSphereDescriptor descriptor, out _)
                || descriptor == null)
            {
                return false;
            }

            float radius = Math.Max(descriptor.AxisX, Math.Max(descriptor.AxisY, descriptor.AxisZ)) * HelixScale;
            var center = new PtVec3(
                descriptor.CenterX * HelixScale,
                -descriptor.CenterY * HelixScale,
                descriptor.CenterZ * HelixScale);

            var fill = ReadFillColor(shape);
            var kind = OfflineMaterialFactory.ResolveKind(shape, options);
            var mat = ToPtMaterial(fill, kind, options);
            scene.Add(new PtSphere(id++, center, radius, mat));
            scene.ExpandBounds(center, radius);
            return true;
        }

        /// <summary>
        /// Accepts only rod-like shapes that are not line-format rods and whose long side is at
        /// least 1.55 times the short side. Rejected shapes fall through to TryAddBox.
        /// </summary>
        private static bool TryAddRod(PtScene scene, Shape shape, OfflineRenderOptions options, ref int id)
        {
            if (shape == null || !Shape3DRodRotationHelper.IsRodLike(shape) || Shape3DRodRotationHelper.IsLineFormatRod(shape))
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                if ((int)td.Visible == 0)
                    return false;

                // Both sides are clamped to at least 1 point. The short side (radiusPt) is used as
                // the rod's diameter.
                float wPt = Math.Max(1f, shape.Width);
                float hPt = Math.Max(1f, shape.Height);
                float paintedLengthPt = Math.Max(wPt, hPt);
                float radiusPt = Math.Min(wPt, hPt);
                // A 200×40 shape has a ratio of 5 and passes. A 60×40 shape has a ratio of 1.5 and
                // is left for the box path.
                if (radiusPt < 0.8f || paintedLengthPt / radiusPt < 1.55f)
                    return false;

                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out float cxPt, out float cyPt);
                float czPt = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                // A scene Z of 0.01 or less is treated as unavailable. The code then uses ThreeD.Z
                // plus a quarter of the short side, or only that quarter if reading Z throws.
                if (czPt <= 0.01f)
                {
                    try { czPt = (float)td.Z + radiusPt * 0.25f; }
                    catch { czPt = radiusPt * 0.25f; }
                }

                // For 200×40: capsule length 2.4 and radius 40 × 0.5 × 0.012 = 0.24.
                float capsuleLength = paintedLengthPt * HelixScale;
                double capsuleRadius = Math.Max(0.02, radiusPt * 0.5f * HelixScale);
                var center = new PtVec3(cxPt * HelixScale, -cyPt * HelixScale, czPt * HelixScale);
                PtVec3 a, b;
                // The capsule is vertical only when height beats width by more than 5%. Since the
                // aspect check already requires a 1.55 ratio, this test just picks the axis.
                if (hPt > wPt * 1.05f)
                {
                    a = center + new PtVec3(0, -capsuleLength * 0.5, 0);
                    b = center + new PtVec3(0, capsuleLength * 0.5, 0);
                }
                else
                {
                    a = center + new PtVec3(-capsuleLength * 0.5, 0, 0);
                    b = center + new PtVec3(capsuleLength * 0.5, 0, 0);
                }

                var fill = ReadFillColor(shape);
                var kind = OfflineMaterialFactory.ResolveKind(shape, options);
                var mat = ToPtMaterial(fill, kind, options);
                scene.Add(new PtCapsule(id++, a, b, capsuleRadius, mat));
                scene.ExpandBounds(center, capsuleLength * 0.5 + capsuleRadius);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes an axis-aligned box from Width, Height and ThreeD.Depth, each clamped to at least
        /// 1 point before scaling. If any of this throws, the shape is counted as skipped.
        /// </summary>
        private static bool TryAddBox(PtScene scene, Shape shape, OfflineRenderOptions options, ref int id)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                if ((int)td.Visible == 0)
                    return false;

                float w = Math.Max(1f, shape.Width) * HelixScale;
                float h = Math.Max(1f, shape.Height) * HelixScale;
                float d = Math.Max(1f, (float)td.Depth) * HelixScale;

                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out float cxPt, out float cyPt);
                float czPt = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                if (czPt <= 0.01f)
                {
                    // Fallback depth position: ThreeD.Z plus half the depth, or half the depth
                    // alone if Z cannot be read.
                    try { czPt = (float)td.Z + (float)td.Depth * 0.5f; }
                    catch { czPt = (float)td.Depth * 0.5f; }
                }

                var center = new PtVec3(cxPt * HelixScale, -cyPt * HelixScale, czPt * HelixScale);
                var fill = ReadFillColor(shape);
                var kind = OfflineMaterialFactory.ResolveKind(shape, options);
                var mat = ToPtMaterial(fill, kind, options);
                scene.Add(new PtBox(id++, center, new PtVec3(w, h, d), mat));
                scene.ExpandBounds(center, Math.Max(w, Math.Max(h, d)) * 0.5);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a material kind to a path-tracer material. Gloss only affects Metal and the default
        /// plastic branch: gloss 0.8 gives metal roughness 0.2 × 0.45 = 0.09 and plastic roughness
        /// 0.2. Gloss 1 is raised to the 0.05 floor for plastic.
        /// </summary>
        internal static PtMaterial ToPtMaterial(Color color, OfflineRenderMaterial kind, OfflineRenderOptions options)
        {
            options = options ?? new OfflineRenderOptions();
            // Byte channels are mapped into the 0 to 1 range.
            var albedo = new PtVec3(color.R / 255.0, color.G / 255.0, color.B / 255.0);
            float gloss = options.Gloss;

            switch (kind)
            {
                case OfflineRenderMaterial.Metal:
                case OfflineRenderMaterial.SoftMetal:
                    return new PtMaterial
                    {
                        Kind = PtMaterialKind.Metal,
                        Albedo = albedo,
                        Roughness = kind == OfflineRenderMaterial.SoftMetal ? 0.35 : (1f - gloss) * 0.45
                    };
                case OfflineRenderMaterial.Clear:
                    return new PtMaterial
                    {
                        Kind = PtMaterialKind.Glass,
                        Albedo = PtVec3.Lerp(PtVec3.One, albedo, 0.25),
                        Ior = 1.45,
                        Roughness = 0.02
                    };
                case OfflineRenderMaterial.WarmMatte:
                case OfflineRenderMaterial.Powder:
                // These three kinds share one subsurface setup. Powder uses a lower SigmaT (2.2
                // against 3.2), and the scatter albedo is pulled 25% toward a warm tone.
                case OfflineRenderMaterial.Subsurface:
                    return new PtMaterial
                    {
                        Kind = PtMaterialKind.Subsurface,
                        Albedo = albedo,
                        ScatterAlbedo = PtVec3.Lerp(albedo, new PtVec3(1.0, 0.85, 0.75), 0.25),
                        SigmaT = kind == OfflineRenderMaterial.Powder ? 2.2 : 3.2,
                        Roughness = 0.5
                    };
                case OfflineRenderMaterial.Matte:
                case OfflineRenderMaterial.DarkEdge:
                    return new PtMaterial
                    {
                        Kind = PtMaterialKind.Lambert,
                        Albedo = albedo,
                        Roughness = 0.9
                    };
                default:
                    return new PtMaterial
                    {
                        Kind = PtMaterialKind.Plastic,
                        Albedo = albedo,
                        Roughness = Math.Max(0.05, (double)(1f - gloss))
                    };
            }
        }

        /// <summary>
        /// Builds a single unit sphere at the origin under studio lighting with a subsurface
        /// material. It needs no centering because it already sits at the origin.
        /// </summary>
        internal static PtScene BuildSssSmokeSphere(Color color)
        {
            var scene = new PtScene { WhiteBackground = true };
            ApplyLighting(scene, OfflineRenderLighting.Studio);
            var albedo = new PtVec3(color.R / 255.0, color.G / 255.0, color.B / 255.0);
            var mat = new PtMaterial
            {
                Kind = PtMaterialKind.Subsurface,
                Albedo = albedo,
                ScatterAlbedo = PtVec3.Lerp(albedo, new PtVec3(1.0, 0.75, 0.55), 0.35),
                SigmaT = 2.8
            };
            scene.Add(new PtSphere(0, PtVec3.Zero, 1.0, mat));
            scene.ExpandBounds(PtVec3.Zero, 1.0);
            return scene;
        }

        /// <summary>
        /// Office returns color with red in the low byte, so the bytes are unpacked in that order;
        /// 0x0000FF gives red 255. An invisible fill or a failed read both return the same fixed
        /// fallback color.
        /// </summary>
        private static Color ReadFillColor(Shape shape)
        {
            try
            {
                dynamic s = shape;
                if ((int)s.Fill.Visible == 0)
                    return Color.FromRgb(0xE8, 0x8A, 0x5B);
                int bgr = (int)s.Fill.ForeColor.RGB;
                return Color.FromRgb((byte)(bgr & 0xFF), (byte)((bgr >> 8) & 0xFF), (byte)((bgr >> 16) & 0xFF));
            }
            catch
            {
                return Color.FromRgb(0xE8, 0x8A, 0x5B);
            }
        }
    }
}
