/*
 * Applies an incremental rotation to a PowerPoint shape's 3D orientation by working through
 * rotation matrices instead of adding to the angles directly. The entry method reads the current
 * orientation as a matrix, computes the rotated matrix, converts it back to PowerPoint angles,
 * adjusts them against the shape's current raw angles, and hands them to
 * ApplyThreeDOrientationOnly.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class Shape3DLocalRotationHelper
    {
        private static void WriteThreeDAngles(dynamic threeD, float rotationX, float rotationY, float rotationZ)
        {
            threeD.RotationX = rotationX;
            threeD.RotationY = rotationY;
            // Only Z is wrapped into [0, 360), so -30 becomes 330; X and Y are written as given.
            threeD.RotationZ = Normalize360(rotationZ);
        }

        private static float ReadDepth(dynamic threeD)
        {
            try
            {
                // A negative or unreadable depth both yield 0.
                return Math.Max(0f, (float)threeD.Depth);
            }
            catch
            {
                return 0f;
            }
        }

        private static float ClampXY(float deg)
        {
            return Math.Max(-90f, Math.Min(90f, deg));
        }

        private static float Normalize360(float deg)
        {
            // C# % keeps the dividend's sign, so -30 % 360 is -30 and needs the next line.
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            return deg;
        }

        internal static bool TryMatrixIncrementOrientationOnly(
            Shape shape,
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            if (shape == null)
                return false;

            // Deltas all below 0.001 count as no change and return false.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                Shape3DLocalAxisMath.Matrix3 baseM;
                if (!TryReadOrientationMatrix(shape, out baseM))
                    return false;

                if (!TryComputeMemberNewMatrix(shape, baseM, deltaX, deltaY, deltaZ, out var newM))
                    return false;

                Shape3DLocalAxisMath.ToPptAngles(newM, out var axd, out var ayd, out var azd);

                ReadRawOrientation(shape, shape.ThreeD, out float pox, out float poy, out float poz);
                SnapAnglesNearPrevious(ref axd, ref ayd, ref azd, pox, poy, poz);

                ApplyThreeDOrientationOnly(shape, axd, ayd, azd);
                return true;
            }
            catch
            {
                // Any exception thrown during the read or write returns false.
                return false;
            }
        }
    }
}
