/*
 * Immutable snapshot of a sphere-like source shape: its center, three per-axis sizes, a rotation
 * about each axis, and the shape it came from. Every value is fixed at construction.
 */
namespace EVNERIA.Services.Shape3D.Mesh
{
    internal sealed class OneClickSphereDescriptor
    {
        internal OneClickSphereDescriptor(
            Microsoft.Office.Interop.PowerPoint.Shape sourceShape,
            float centerX,
            float centerY,
            float centerZ,
            float axisX,
            float axisY,
            float axisZ,
            float rotationX,
            float rotationY,
            float rotationZ)
        {
            SourceShape = sourceShape;
            CenterX = centerX;
            CenterY = centerY;
            CenterZ = centerZ;
            AxisX = axisX;
            AxisY = axisY;
            AxisZ = axisZ;
            // Radius is derived rather than passed in: it is the largest axis value, e.g. axes 3,
            // 5, 4 give 5. It is computed once, so it reflects the axes only as given to this
            // constructor.
            Radius = System.Math.Max(axisX, System.Math.Max(axisY, axisZ));
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
        }

        /// <summary>
        /// Stored exactly as passed; no null check is made here.
        /// </summary>
        internal Microsoft.Office.Interop.PowerPoint.Shape SourceShape { get; }
        internal float CenterX { get; }
        internal float CenterY { get; }
        internal float CenterZ { get; }
        internal float Radius { get; }
        internal float AxisX { get; }
        internal float AxisY { get; }
        internal float AxisZ { get; }
        internal float RotationX { get; }
        internal float RotationY { get; }
        internal float RotationZ { get; }
    }
}
