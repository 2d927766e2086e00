/*
 * Turns each triangle of a sphere mesh into a placement sample holding a position, a normal, an
 * in-plane rotation angle and a unit size. BuildFaceSamples clamps the fill percentage once and
 * passes it to BuildOne for every triangle. BuildOne reads three indices per triangle and calls
 * the vector helpers to derive the pose. Directions are taken from the mesh origin, so positions
 * and normals are in the mesh's local coordinates.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>
    /// Pose for one unit derived from one triangle; rotation is in degrees and size in points.
    /// </summary>
    internal sealed class SphereFaceSample
    {
        internal MeshVector3 LocalPosition { get; set; }
        internal MeshVector3 LocalNormal { get; set; }
        internal float TangentRotationDeg { get; set; }
        internal float UnitSizePt { get; set; }
    }

    /// <summary>Extract unit pose from sphere triangle faces (tangent frame).</summary>
    internal static class SphereFaceSampler
    {
        internal static List<SphereFaceSample> BuildFaceSamples(MeshData mesh, float unitFillPercent)
        {
            var result = new List<SphereFaceSample>();
            // A null or triangle-free mesh gives an empty list, not null.
            if (mesh == null || mesh.TriangleCount == 0)
                return result;

            // The percent is turned into a fraction clamped to 0.35 to 1.10; for example, 100
            // becomes 1.0, 20 becomes 0.35 and 150 becomes 1.10.
            unitFillPercent = Math.Max(0.35f, Math.Min(1.10f, unitFillPercent / 100f));

            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                SphereFaceSample sample = BuildOne(mesh, t, unitFillPercent);
                if (sample != null)
                    result.Add(sample);
            }

            return result;
        }

        private static SphereFaceSample BuildOne(MeshData mesh, int triangleIndex, float unitFill)
        {
            // Indices are stored flat, three per triangle, so triangle t uses entries 3t to 3t+2.
            int i0 = mesh.Indices[triangleIndex * 3];
            int i1 = mesh.Indices[triangleIndex * 3 + 1];
            int i2 = mesh.Indices[triangleIndex * 3 + 2];
            MeshVector3 v0 = mesh.Vertices[i0];
            MeshVector3 v1 = mesh.Vertices[i1];
            MeshVector3 v2 = mesh.Vertices[i2];

            MeshVector3 centroid = new MeshVector3(
                (v0.X + v1.X + v2.X) / 3f,
                (v0.Y + v1.Y + v2.Y) / 3f,
                (v0.Z + v1.Z + v2.Z) / 3f);
            // The normal is the centroid's direction from the mesh origin, not the triangle's face
            // normal.
            MeshVector3 centerNorm = centroid.Normalized();

            // The centroid lies inside the sphere, so it is pushed out to the sphere's surface
            // along the same direction.
            MeshVector3 pos = ScaleToSphereRadius(centroid, mesh);

            float avgEdge = (Distance(v0, v1) + Distance(v1, v2) + Distance(v2, v0)) / 3f;
            // Mean edge length times the fill fraction times 0.92, with a 6 pt floor; for example,
            // a mean edge of 20 with fill 1.0 gives 18.4, while a mean edge of 5 gives 6.
            float unitSize = Math.Max(6f, avgEdge * unitFill * 0.92f);

            // The angle is measured for the edge running from v0 to v1.
            float rot = ComputeTangentRotationDeg(centerNorm, v1, v0);

            return new SphereFaceSample
            {
                LocalPosition = pos,
                LocalNormal = centerNorm,
                TangentRotationDeg = rot,
                UnitSizePt = unitSize
            };
        }

        /// <summary>
        /// Scales the point to the largest vertex distance from the origin while keeping its
        /// direction; every call rescans all vertices to find that radius.
        /// </summary>
        private static MeshVector3 ScaleToSphereRadius(MeshVector3 point, MeshData mesh)
        {
            float maxR = 0f;
            foreach (MeshVector3 v in mesh.Vertices)
                maxR = Math.Max(maxR, v.Length());
            // When all vertices lie within 0.01 of the origin, the point is returned unchanged.
            if (maxR < 0.01f)
                return point;
            MeshVector3 dir = point.Normalized();
            return new MeshVector3(dir.X * maxR, dir.Y * maxR, dir.Z * maxR);
        }

        private static float ComputeTangentRotationDeg(MeshVector3 normal, MeshVector3 edgeEnd, MeshVector3 edgeStart)
        {
            float ex = edgeEnd.X - edgeStart.X;
            float ey = edgeEnd.Y - edgeStart.Y;
            float ez = edgeEnd.Z - edgeStart.Z;
            // Removing the component along the normal keeps the angle inside the tangent plane.
            ProjectToTangentPlane(normal, ref ex, ref ey, ref ez);
            float len = (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
            // An edge parallel to the normal, or of zero length, gives an angle of 0.
            if (len < 1e-5f)
                return 0f;
            ex /= len;
            ey /= len;
            ez /= len;

            // The reference up is normal × Z; this vanishes when the normal lies along Z, so Y is
            // used instead.
            MeshVector3 worldUp = Cross(normal.X, normal.Y, normal.Z, 0f, 0f, 1f);
            if (worldUp.Length() < 0.0001f)
                worldUp = Cross(normal.X, normal.Y, normal.Z, 0f, 1f, 0f);
            worldUp = worldUp.Normalized();
            // right = normal × up completes an orthogonal tangent frame with up.
            MeshVector3 right = Cross(normal.X, normal.Y, normal.Z, worldUp.X, worldUp.Y, worldUp.Z).Normalized();

            float dotForward = ex * worldUp.X + ey * worldUp.Y + ez * worldUp.Z;
            float dotRight = ex * right.X + ey * right.Y + ez * right.Z;
            // The signed angle from up toward right lies between -180 and 180 degrees; for
            // example, an edge along right gives 90.
            return (float)(Math.Atan2(dotRight, dotForward) * 180.0 / Math.PI);
        }

        private static void ProjectToTangentPlane(MeshVector3 normal, ref float x, ref float y, ref float z)
        {
            // Subtracts (v·n)n, which removes the normal component exactly only for a unit normal,
            // and the caller passes a normalized one.
            float d = x * normal.X + y * normal.Y + z * normal.Z;
            x -= normal.X * d;
            y -= normal.Y * d;
            z -= normal.Z * d;
        }

        private static MeshVector3 Cross(float ax, float ay, float az, float bx, float by, float bz)
        {
            return new MeshVector3(
                ay * bz - az * by,
                az * bx - ax * bz,
                ax * by - ay * bx);
        }

        private static float Distance(MeshVector3 a, MeshVector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
