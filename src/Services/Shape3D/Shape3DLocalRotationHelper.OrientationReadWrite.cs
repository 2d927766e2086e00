/*
 * Reads and writes a shape's 3D extrusion orientation through the dynamic ThreeD object, treating
 * the sum of Shape.Rotation and ThreeD.RotationZ as the Z angle. Companion helpers estimate a
 * half-height from depth and bevels, rotate a 2D offset by a delta rotation, fold X angles by one
 * turn and snap angles to the turn nearest a previous raw reading. Failures reading or writing
 * ThreeD properties are swallowed and leave defaults or partial values.
 */
using System;
using System.Linq;
using System.Windows;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    static partial class Shape3DLocalRotationHelper
    {
        /// <summary>
        /// Half the sum of extrusion depth and both bevel depths, never below 0.75; for example
        /// depth 10 with bevels 2 and 2 gives 7. Depth of 0.01 or less counts as zero, and a read
        /// that throws leaves that value and later ones at zero.
        /// </summary>
        static float EstimateHalfHeight3D(PowerPoint.Shape shape, dynamic threeD)
        {
            float depth = 0f;
            float bevelTop = 0f;
            float bevelBottom = 0f;
            try
            {
                depth = Math.Max(0f, (float)threeD.Depth);
                bevelTop = Math.Max(0f, (float)threeD.BevelTopDepth);
                bevelBottom = Math.Max(0f, (float)threeD.BevelBottomDepth);
            }
            catch { }
            float depthHalf = depth > 0.01f ? depth : 0f;
            return Math.Max(0.75f, (depthHalf + bevelTop + bevelBottom) * 0.5f);
        }

        static float ReadZ(dynamic threeD)
        {
            // Returns 0 when Z cannot be read or converted.
            try { return (float)(float)(threeD.Z); } catch { return 0f; }
        }

        static void RotateOffset2D(float deltaX, float deltaY, float deltaZ, float offsetX, float offsetY,
                                   out float newOffsetX, out float newOffsetY)
        {
            // Only the upper-left 2x2 of the delta matrix is applied, so the offset stays in the
            // slide plane and the Z input only acts through that block.
            var m = Shape3DLocalAxisMath.BuildDeltaMatrix(deltaX, deltaY, deltaZ);
            newOffsetX = m.M00 * offsetX + m.M01 * offsetY;
            newOffsetY = m.M10 * offsetX + m.M11 * offsetY;
        }

        static void ReadOrientation(PowerPoint.Shape shape, dynamic threeD, out float rx, out float ry, out float rz)
        {
            rx = ry = 0f;
            // Z starts as the 2D rotation and has ThreeD.RotationZ added only if the earlier reads
            // succeed.
            rz = shape.Rotation;
            try
            {
                rx = NormalizePptRotationX((float)threeD.RotationX);
                ry = (float)threeD.RotationY;
                rz = rz + (float)threeD.RotationZ;
            }
            catch { }
        }

        static float NormalizePptRotationX(float rotationX)
        {
            // Shifts by one turn at most: 300 becomes -60 and -120 becomes 240.
            if (rotationX > 90f)
            {
                rotationX -= 360f;
            }
            else if (rotationX < -90f)
            {
                rotationX += 360f;
            }

            return rotationX;
        }

        static void ApplyOrientation(PowerPoint.Shape shape, dynamic threeD, float rx, float ry, float rz)
        {
            try
            {
                WriteExtrusionThreeDAngles(threeD, rx, ry, rz);
                // RotationZ now carries the whole combined Z angle, so clearing the 2D rotation
                // keeps the sum that ReadOrientation returns equal to rz; if a write throws, the
                // 2D rotation is left untouched.
                shape.Rotation = 0f;
            }
            catch { }
        }

        static void WriteExtrusionThreeDAngles(dynamic threeD, float rotationX, float rotationY, float rotationZ)
        {
            threeD.RotationX = rotationX;
            threeD.RotationY = rotationY;
            threeD.RotationZ = rotationZ;
        }

        static void ReadRawOrientation(PowerPoint.Shape shape, dynamic threeD, out float rawX, out float rawY, out float rawZ)
        {
            rawX = rawY = 0f;
            // Like ReadOrientation but without folding X, so values match what PowerPoint holds.
            rawZ = shape.Rotation;
            try
            {
                rawX = (float)threeD.RotationX;
                rawY = (float)threeD.RotationY;
                rawZ = rawZ + (float)threeD.RotationZ;
            }
            catch { }
        }

        static void SnapAnglesNearPrevious(ref float rotationX, ref float rotationY, ref float rotationZ,
                                           float previousRawX, float previousRawY, float previousRawZ)
        {
            rotationX = SnapAngleNearReference(rotationX, previousRawX);
            rotationY = SnapAngleNearReference(rotationY, previousRawY);
            rotationZ = SnapAngleNearReference(rotationZ, previousRawZ);
        }

        /// <summary>
        /// Tries shifts of one to three turns either way and keeps the one closest to the
        /// reference, with the unshifted value kept on ties; for value 10 and reference 350 the
        /// result is 370.
        /// </summary>
        static float SnapAngleNearReference(float value, float reference)
        {
            var best = value;
            var bestDelta = Math.Abs(value - reference);
            for (int turn = -3; turn <= 3; turn++)
            {
                if (turn == 0) continue;
                var candidate = value + turn * 360f;
                var delta = Math.Abs(candidate - reference);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = candidate;
                }
            }
            return best;
        }
    }
}
