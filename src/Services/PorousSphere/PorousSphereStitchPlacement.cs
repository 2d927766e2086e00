/*
 * Positions one stitched unit on the sphere surface for a single face sample. It moves the face's
 * local point and normal into slide space through the reference geometry, then hands them to the
 * shared sphere placement routine with automatic rotation and the face's tangent angle and size.
 */
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Mesh;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.PorousSphere
{
    internal static class PorousSphereStitchPlacement
    {
        internal static void PlaceUnit(Shape unit, ReferenceGeometryDescriptor geometry, SphereFaceSample face)
        {
            if (unit == null || geometry == null || face == null) return;

            var local = face.LocalPosition;
            var normal = face.LocalNormal;
            // A near-zero face normal would give no spin direction, so the geometry's own normal
            // at that point is used instead.
            if (normal.Length() < 0.00001f)
                normal = geometry.GetNormal(local);

            var projected = geometry.TransformLocal(local);
            // The normal is re-normalized after transforming so the spin axis passed on has unit
            // length.
            var spinNormal = geometry.TransformLocal(normal).Normalized();

            SphereDistributionPlacement.PlaceOnSphereSurface(
                unit,
                geometry.CenterX,
                geometry.CenterY,
                projected.X,
                projected.Y,
                projected.Z,
                SphereDistributionAxis.Z,
                autoRotate: true,
                face.TangentRotationDeg,
                unitSizePt: face.UnitSizePt,
                explicitNormal: spinNormal);
        }
    }
}
