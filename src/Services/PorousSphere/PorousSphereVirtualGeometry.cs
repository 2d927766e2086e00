/*
 * Describes a virtual sphere as reference geometry and converts sampled sphere faces into mesh
 * sample points. The sphere sits at the given X and Y with Z at zero and no rotation. It has no
 * source shape, and all three axes equal the radius.
 */
using System;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>Build reference geometry and mesh samples for a virtual sphere.</summary>
    internal static class PorousSphereVirtualGeometry
    {
        internal static ReferenceGeometryDescriptor BuildImplicitSphere(
            float centerX,
            float centerY,
            float radiusPt,
            MeshData surfaceMesh)
        {
            // The radius is clamped to at least 0.5 pt, so a zero or negative input gives a 0.5 pt
            // sphere instead of a degenerate one.
            radiusPt = Math.Max(0.5f, radiusPt);
            return new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.Sphere,
                SourceShape = null,
                CenterX = centerX,
                CenterY = centerY,
                CenterZ = 0f,
                RotationX = 0f,
                RotationY = 0f,
                RotationZ = 0f,
                AxisX = radiusPt,
                AxisY = radiusPt,
                AxisZ = radiusPt,
                SurfaceMesh = surfaceMesh
            };
        }

        internal static MeshDistributionSamplePoint ToMeshSample(SphereFaceSample face)
        {
            // A null face yields a default sample point rather than null.
            if (face == null)
                return new MeshDistributionSamplePoint();

            return new MeshDistributionSamplePoint
            {
                LocalPosition = face.LocalPosition,
                LocalNormal = face.LocalNormal
            };
        }
    }
}
