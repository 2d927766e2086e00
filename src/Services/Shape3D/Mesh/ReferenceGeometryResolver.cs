/*
 * Turns a slide shape, or an OBJ file alone, into a reference geometry descriptor: a centre,
 * PowerPoint rotation angles, per-axis extents, a surface mesh and, for ball-and-stick shapes,
 * atoms. TryResolve takes the kind from the options or detects it from the shape, then hands off
 * to a per-kind resolver that reads the pose and builds or loads the mesh. Every failure leaves
 * the out value null and returns false. The descriptor then answers local-space queries: surface
 * projection, normals, rotating an offset into the slide orientation, and re-reading the pose
 * after the source shape moves.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// Holds one resolved reference shape. The Axis values are half-extents or radii in local
    /// units; for Box they are the box half-sizes.
    /// </summary>
    internal sealed class ReferenceGeometryDescriptor
    {
        internal ReferenceGeometryKind Kind { get; set; }
        internal Shape SourceShape { get; set; }
        internal float CenterX { get; set; }
        internal float CenterY { get; set; }
        internal float CenterZ { get; set; }
        internal float RotationX { get; set; }
        internal float RotationY { get; set; }
        internal float RotationZ { get; set; }
        internal float AxisX { get; set; }
        internal float AxisY { get; set; }
        internal float AxisZ { get; set; }
        internal MeshData SurfaceMesh { get; set; }
        internal IList<AtomSphere> Atoms { get; set; }

        /// <summary>
        /// The largest of the three extents, used as the radius for count estimates.
        /// </summary>
        internal float PrimaryRadius
        {
            get { return Math.Max(AxisX, Math.Max(AxisY, AxisZ)); }
        }

        /// <summary>
        /// Re-reads the centre and rotation from the source shape but keeps the axes and mesh, so a
        /// moved or rotated shape is tracked without rebuilding. Returns at once when there is no
        /// source shape, as with a descriptor built from an OBJ path alone.
        /// </summary>
        internal void RefreshPoseFromSource()
        {
            if (SourceShape == null)
                return;
            float cx, cy;
            Shape3DVisualCenterHelper.GetSlideVisualCenter(SourceShape, out cx, out cy);
            CenterX = cx;
            CenterY = cy;
            CenterZ = Shape3DArrayPlacement.TryReadSceneCenterZ(SourceShape);
            // A scene Z of 0.01 or less falls back to the ThreeD Z property, as when resolved.
            if (CenterZ <= 0.01f)
            {
                // If the ThreeD Z read throws, the exception is swallowed and the scene value is
                // kept.
                try
                {
                    CenterZ = (float)((dynamic)SourceShape.ThreeD).Z;
                }
                catch
                {
                }
            }
            float rx, ry, rz;
            // The result of the angle read is not checked; whatever the out values hold is stored.
            Shape3DLocalRotationHelper.TryReadPptAngles(SourceShape, out rx, out ry, out rz);
            RotationX = rx;
            RotationY = ry;
            RotationZ = rz;
        }

        /// <summary>로컬 점을 형상 표면에 투영.</summary>
        internal MeshVector3 SnapToSurface(MeshVector3 local)
        {
            // Boxes are returned unchanged; no projection is done for them.
            if (Kind == ReferenceGeometryKind.Box)
                return local;

            // Scales the point into unit-sphere space, normalises it and scales it back, giving
            // the surface point on the ray from the centre. For example, axes 10,10,10 and point
            // (20,0,0) give n = (2,0,0), len 2 and result (10,0,0). The 0.01 floor applies only to
            // the divisors.
            float ax = Math.Max(0.01f, AxisX);
            float ay = Math.Max(0.01f, AxisY);
            float az = Math.Max(0.01f, AxisZ);
            float nx = local.X / ax, ny = local.Y / ay, nz = local.Z / az;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A point at the centre has no direction, so the +Z pole (0,0,AxisZ) is returned.
            if (len < 1e-6f)
                return new MeshVector3(0f, 0f, AxisZ);
            float s = 1f / len;
            return new MeshVector3(nx * s * AxisX, ny * s * AxisY, nz * s * AxisZ);
        }

        /// <summary>
        /// Rotates a local offset by the stored PowerPoint angles; the centre is not added.
        /// </summary>
        internal MeshVector3 TransformLocal(MeshVector3 local)
        {
            float x, y, z;
            Shape3DLocalAxisMath.TransformOffsetXYZ(
                Shape3DLocalAxisMath.FromPptAngles(RotationX, RotationY, RotationZ),
                local.X,
                local.Y,
                local.Z,
                out x,
                out y,
                out z);
            return new MeshVector3(x, y, z);
        }

        internal MeshVector3 GetNormal(MeshVector3 localPoint)
        {
            // For a box, the point is divided by the half-extents so the face it is proportionally
            // nearest wins. For example, half-extents 50,30 and point (40,27,0) give (0.8,0.9,0),
            // which picks the +Y face.
            if (Kind == ReferenceGeometryKind.Box)
                return GetBoxFaceNormal(new MeshVector3(
                    localPoint.X / Math.Max(0.01f, AxisX),
                    localPoint.Y / Math.Max(0.01f, AxisY),
                    localPoint.Z / Math.Max(0.01f, AxisZ)));

            // The ellipsoid normal is the gradient of x²/a² + y²/b² + z²/c², that is (x/a², y/b²,
            // z/c²) normalised. Each squared axis is floored at 0.01.
            float nx = localPoint.X / Math.Max(0.01f, AxisX * AxisX);
            float ny = localPoint.Y / Math.Max(0.01f, AxisY * AxisY);
            float nz = localPoint.Z / Math.Max(0.01f, AxisZ * AxisZ);
            return new MeshVector3(nx, ny, nz).Normalized();
        }

        private static MeshVector3 GetBoxFaceNormal(MeshVector3 localPoint)
        {
            // The point is given relative to the half-extents; the largest magnitude picks the
            // face, and ties go to X before Y before Z.
            float ax = Math.Abs(localPoint.X);
            float ay = Math.Abs(localPoint.Y);
            float az = Math.Abs(localPoint.Z);
            if (ax >= ay && ax >= az)
                return new MeshVector3(localPoint.X >= 0f ? 1f : -1f, 0f, 0f);
            if (ay >= az)
                return new MeshVector3(0f, localPoint.Y >= 0f ? 1f : -1f, 0f);
            return new MeshVector3(0f, 0f, localPoint.Z >= 0f ? 1f : -1f);
        }
    }

    internal static class ReferenceGeometryResolver
    {
        /// <summary>
        /// These are PowerPoint's numeric codes for the AutoShape shape type and for the rectangle
        /// AutoShape type; both are 1.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoAutoShapeRectangle = 1;

        internal static bool TryResolve(Slide slide, MeshDistributionOptions options, out ReferenceGeometryDescriptor geometry)
        {
            geometry = null;
            if (options == null)
                return false;

            // Without a positive reference shape id, only the OBJ file is tried, with no slide or
            // shape.
            if (options.ReferenceShapeId <= 0)
                return TryResolveExternalOnly(options, out geometry);

            if (slide == null)
                return false;

            Shape shape = ShapePictureHelper.FindShapeById(slide, options.ReferenceShapeId);
            if (shape == null)
                return false;

            // Auto is replaced by the detected kind. Sphere and any kind not listed in the switch
            // go to the sphere resolver.
            ReferenceGeometryKind kind = options.ReferenceKind;
            if (kind == ReferenceGeometryKind.Auto)
                kind = DetectKind(shape);

            switch (kind)
            {
                case ReferenceGeometryKind.Box:
                    return TryResolveBox(shape, out geometry);
                case ReferenceGeometryKind.Ellipsoid:
                    return TryResolveEllipsoid(shape, out geometry);
                case ReferenceGeometryKind.BallStick:
                    return TryResolveBallStick(shape, out geometry);
                case ReferenceGeometryKind.ExternalMesh:
                    return TryResolveExternalShape(shape, options.ExternalMeshPath, out geometry);
                default:
                    return TryResolveSphere(shape, out geometry);
            }
        }

        internal static ReferenceGeometryKind DetectKind(Shape shape)
        {
            // The ball-and-stick tag is checked first, so it wins over the shape type.
            // Non-AutoShapes resolve as spheres and rectangles as boxes. Other AutoShapes become
            // ellipsoids when the short/long side ratio is under 0.88: 100 × 80 gives 0.8
            // (ellipsoid) and 100 × 90 gives 0.9 (sphere). Any error raised while reading the
            // shape also yields Sphere.
            if (BallStickPptTags.IsBallStick(shape))
                return ReferenceGeometryKind.BallStick;
            try
            {
                if ((int)((dynamic)shape).Type != MsoAutoShape)
                    return ReferenceGeometryKind.Sphere;
                if ((int)((dynamic)shape).AutoShapeType == MsoAutoShapeRectangle)
                    return ReferenceGeometryKind.Box;
                if (shape.Width > 0.01f && shape.Height > 0.01f
                    && Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height) < 0.88f)
                    return ReferenceGeometryKind.Ellipsoid;
            }
            catch
            {
            }
            return ReferenceGeometryKind.Sphere;
        }

        /// <summary>
        /// With no geometry, a radius of 40 and a separation of 12 are used, and the passed
        /// separation is ignored.
        /// </summary>
        internal static int EstimateMaxCount(ReferenceGeometryDescriptor geometry, float minSeparationPt)
        {
            if (geometry == null)
                return ArrayDistributionEstimator.EstimateMeshSurfaceCount(40f, 12f);
            return ArrayDistributionEstimator.EstimateMeshSurfaceCount(geometry.PrimaryRadius, minSeparationPt);
        }

        private static bool TryResolveSphere(Shape shape, out ReferenceGeometryDescriptor geometry)
        {
            OneClickSphereDescriptor sphere;
            MeshData mesh;
            // The sphere's centre, angles, axes and mesh all come from the one-click sphere
            // adapter.
            if (!OneClickSphereMeshAdapter.TryCreateFromShape(shape, out sphere, out mesh))
            {
                geometry = null;
                return false;
            }

            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.Sphere,
                SourceShape = shape,
                CenterX = sphere.CenterX,
                CenterY = sphere.CenterY,
                CenterZ = sphere.CenterZ,
                RotationX = sphere.RotationX,
                RotationY = sphere.RotationY,
                RotationZ = sphere.RotationZ,
                AxisX = sphere.AxisX,
                AxisY = sphere.AxisY,
                AxisZ = sphere.AxisZ,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryResolveEllipsoid(Shape shape, out ReferenceGeometryDescriptor geometry)
        {
            float cx, cy, cz;
            Pose pose;
            if (!TryReadPose(shape, out cx, out cy, out cz, out pose))
            {
                geometry = null;
                return false;
            }

            // The segment count scales with the X half-axis, while the ring count stays at the
            // builder's default of 16.
            MeshData mesh = ParametricMeshBuilder.BuildUvEllipsoid(pose.ax, pose.ay, pose.az, AdaptiveSegments(pose.ax));
            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.Ellipsoid,
                SourceShape = shape,
                CenterX = cx,
                CenterY = cy,
                CenterZ = cz,
                RotationX = pose.rotX,
                RotationY = pose.rotY,
                RotationZ = pose.rotZ,
                AxisX = pose.ax,
                AxisY = pose.ay,
                AxisZ = pose.az,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryResolveBox(Shape shape, out ReferenceGeometryDescriptor geometry)
        {
            float cx, cy, cz;
            Pose pose;
            if (!TryReadPose(shape, out cx, out cy, out cz, out pose))
            {
                geometry = null;
                return false;
            }

            // The Z half-size is half the ThreeD depth, but never below the smaller of the two
            // half-sizes. Width 100, height 60 and depth 20 give hx 50, hy 30 and hz max(10, 30) =
            // 30. The mesh builder clamps each value to at least 0.5, but the axes keep the raw
            // values.
            float depth = ReadDepth(shape);
            float hx = shape.Width * 0.5f;
            float hy = shape.Height * 0.5f;
            float hz = Math.Max(depth * 0.5f, Math.Min(hx, hy));
            MeshData mesh = ParametricMeshBuilder.BuildBox(hx, hy, hz);

            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.Box,
                SourceShape = shape,
                CenterX = cx,
                CenterY = cy,
                CenterZ = cz,
                RotationX = pose.rotX,
                RotationY = pose.rotY,
                RotationZ = pose.rotZ,
                AxisX = hx,
                AxisY = hy,
                AxisZ = hz,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryResolveBallStick(Shape shape, out ReferenceGeometryDescriptor geometry)
        {
            float cx, cy, cz;
            Pose pose;
            if (!TryReadPose(shape, out cx, out cy, out cz, out pose))
            {
                geometry = null;
                return false;
            }

            // The bound starts at half the larger side and grows to the farthest atom surface
            // (centre distance plus radius), so the enclosing sphere mesh covers every collected
            // atom.
            List<AtomSphere> atoms = MolecularSurfaceBuilder.TryCollectAtoms(shape, cx, cy, cz);
            float bound = Math.Max(shape.Width, shape.Height) * 0.5f;
            if (atoms.Count > 0)
            {
                float maxD = 0f;
                foreach (AtomSphere a in atoms)
                    maxD = Math.Max(maxD, a.CenterLocal.Length() + a.Radius);
                bound = Math.Max(bound, maxD);
            }

            // Rings are half the segments: a bound of 40 gives 22 segments and 11 rings.
            MeshData mesh = ParametricMeshBuilder.BuildUvSphere(bound, AdaptiveSegments(bound), AdaptiveSegments(bound) / 2);

            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.BallStick,
                SourceShape = shape,
                CenterX = cx,
                CenterY = cy,
                CenterZ = cz,
                RotationX = pose.rotX,
                RotationY = pose.rotY,
                RotationZ = pose.rotZ,
                AxisX = bound,
                AxisY = bound,
                AxisZ = bound,
                Atoms = atoms,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryResolveExternalShape(Shape shape, string path, out ReferenceGeometryDescriptor geometry)
        {
            // The OBJ file is loaded first. If loading fails, the shape resolves as a sphere, and
            // the descriptor's Kind is then Sphere rather than ExternalMesh.
            MeshData mesh = ExternalMeshLoader.TryLoadObj(path);
            if (mesh == null)
                return TryResolveSphere(shape, out geometry);

            float cx, cy, cz;
            Pose pose;
            if (!TryReadPose(shape, out cx, out cy, out cz, out pose))
            {
                geometry = null;
                return false;
            }

            // The loaded mesh is kept as read; the axes get half the larger side as a uniform
            // radius.
            float r = Math.Max(shape.Width, shape.Height) * 0.5f;
            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.ExternalMesh,
                SourceShape = shape,
                CenterX = cx,
                CenterY = cy,
                CenterZ = cz,
                RotationX = pose.rotX,
                RotationY = pose.rotY,
                RotationZ = pose.rotZ,
                AxisX = r,
                AxisY = r,
                AxisZ = r,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryResolveExternalOnly(MeshDistributionOptions options, out ReferenceGeometryDescriptor geometry)
        {
            geometry = null;
            MeshData mesh = ExternalMeshLoader.TryLoadObj(options.ExternalMeshPath);
            if (mesh == null)
                return false;
            // There is no source shape, so the centre and rotation stay zero, the axes are a fixed
            // 50, and RefreshPoseFromSource leaves the descriptor unchanged.
            geometry = new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.ExternalMesh,
                AxisX = 50f,
                AxisY = 50f,
                AxisZ = 50f,
                SurfaceMesh = mesh
            };
            return true;
        }

        private static bool TryReadPose(Shape shape, out float cx, out float cy, out float cz, out Pose pose)
        {
            cx = cy = cz = 0f;
            pose = new Pose();
            if (shape == null)
                return false;
            try
            {
                // The centre starts as the bounding-box middle; the visual-centre helper then
                // assigns both values through its out parameters.
                cx = shape.Left + shape.Width * 0.5f;
                cy = shape.Top + shape.Height * 0.5f;
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out cx, out cy);
                object tdf = shape.ThreeD;
                cz = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                // A scene Z of 0.01 or less falls back to ThreeD.Z. Here a failure in that read
                // fails the whole pose, unlike in RefreshPoseFromSource.
                if (cz <= 0.01f)
                    cz = (float)((dynamic)tdf).Z;

                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out pose.rotX, out pose.rotY, out pose.rotZ);
                // The depth half-axis is the sphere bevel radius, but at least the smaller of the
                // two half-sizes.
                pose.ax = shape.Width * 0.5f;
                pose.ay = shape.Height * 0.5f;
                float bevel = Shape3DArrayPlacement.TryReadSphereBevelRadius(shape);
                pose.az = Math.Max(bevel, Math.Min(pose.ax, pose.ay));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static float ReadDepth(Shape shape)
        {
            try
            {
                float depth = 0f;
                // A negative depth reading becomes 0, and any read failure also returns 0.
                return Math.Max(depth, (float)((dynamic)shape).ThreeD.Depth);
            }
            catch
            {
                return 0f;
            }
        }

        private static int AdaptiveSegments(float radius)
        {
            // A quarter of the radius plus 12, clamped to 16..64: radius 8 gives 16, radius 40
            // gives 22 and radius 300 gives 64.
            return Math.Max(16, Math.Min(64, (int)(radius / 4f) + 12));
        }

        /// <summary>
        /// These are fields rather than properties so TryReadPose can pass them directly as out
        /// arguments.
        /// </summary>
        private struct Pose
        {
            internal float rotX, rotY, rotZ;
            internal float ax, ay, az;
        }
    }
}
