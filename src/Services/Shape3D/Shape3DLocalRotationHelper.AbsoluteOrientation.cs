/*
 * This code reads a PowerPoint shape's 3D rotation as a matrix, works out a new matrix for a
 * rotation step, and writes a target matrix back. TryReadOrientationMatrix turns the stored angles
 * into a matrix. TryComputeMemberNewMatrix applies per-axis deltas as rotations about the shape's
 * own local axes. TryApplyAbsoluteOrientation turns the result back into angles and shifts the
 * shape so its projected center stays on the anchor point. Exceptions from the interop calls are
 * swallowed and reported as false or ignored.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// PPT 模型内直径向自旋：使用形状自身绕局部 Z 轴旋转，而非场景/文档级 RotationZ。
    /// </summary>
    internal static partial class Shape3DLocalRotationHelper
    {
        /// <summary>
        /// Writes only the pitch, passed through ClampXY; an exception from the COM setter is
        /// swallowed, so the caller gets no sign that the write failed.
        /// </summary>
        private static void TryWriteRotationX(dynamic threeD, float pitchDeg)
        {
            if (threeD == null)
                return;
            try
            {
                threeD.RotationX = ClampXY(pitchDeg);
            }
            catch { }
        }

        /// <summary>
        /// 用权威局部欧拉角绝对写回形状，并恒定把视觉包围盒中心钉在选区质心上。
        /// </summary>
        internal static bool TryApplyAbsoluteOrientation(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Shape3DLocalAxisMath.Matrix3 targetOrientation,
            float anchorX,
            float anchorY)
        {
            if (shape == null) return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                // Depth is read once and used for both projections, so the old and new center
                // offsets are measured against the same box.
                dynamic depth = ReadDepth(threeD);

                float oldRx, oldRy, oldRz;
                // The old projected offset must be taken before ApplyOrientation, because reading
                // afterwards would return the new angles.
                ReadOrientation(shape, threeD, out oldRx, out oldRy, out oldRz);
                Shape3DLocalAxisMath.Matrix3 oldM = Shape3DLocalAxisMath.FromPptAngles(oldRx, oldRy, oldRz);
                float oldProjX, oldProjY;
                Shape3DLocalAxisMath.ProjectCenterOffset(oldM, shape.Width, shape.Height, depth, out oldProjX, out oldProjY);

                float newRx, newRy, newRz;
                Shape3DLocalAxisMath.ToPptAngles(targetOrientation, out newRx, out newRy, out newRz);
                ApplyOrientation(shape, threeD, newRx, newRy, newRz);

                float newProjX, newProjY;
                Shape3DLocalAxisMath.ProjectCenterOffset(targetOrientation, shape.Width, shape.Height, depth, out newProjX, out newProjY);

                // The anchor plus the old offset minus the new one gives the shifted center, and
                // subtracting half the size turns it into a corner. For example, anchor 400, old
                // offset 10, new offset -5 and width 100 give Left = 400 + 10 + 5 - 50 = 365.
                // LockVisualCenter then runs as a final pass on the same anchor.
                shape.Left = anchorX + oldProjX - newProjX - shape.Width * 0.5f;
                shape.Top = anchorY + oldProjY - newProjY - shape.Height * 0.5f;
                LockVisualCenter(shape, anchorX, anchorY);
                return true;
            }
            catch { return false; }
        }

        internal static bool TryReadOrientationMatrix(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out Shape3DLocalAxisMath.Matrix3 orientation)
        {
            // The out value is set first, so every return path leaves it assigned.
            orientation = default(Shape3DLocalAxisMath.Matrix3);
            if (shape == null) return false;
            try
            {
                float rx, ry, rz;
                ReadOrientation(shape, shape.ThreeD, out rx, out ry, out rz);
                orientation = Shape3DLocalAxisMath.FromPptAngles(rx, ry, rz);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false for a null shape, and for a Z-only step on a rod-like shape that is meant
        /// to use the increment path, so the caller must rotate some other way. Otherwise it
        /// returns true with newM set.
        /// </summary>
        internal static bool TryComputeMemberNewMatrix(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Shape3DLocalAxisMath.Matrix3 oldM,
            float deltaX, float deltaY, float deltaZ,
            out Shape3DLocalAxisMath.Matrix3 newM)
        {
            newM = oldM;
            if (shape == null) return false;

            // Deltas under 0.001 count as zero, and each flag is true only when exactly that one
            // axis moves. For example, (5, 0, 0) sets hasX, while (5, 3, 0) sets none and falls
            // through to the combined block at the end.
            bool hasX = Math.Abs(deltaX) > 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f;
            bool hasY = Math.Abs(deltaY) > 0.001f && Math.Abs(deltaX) < 0.001f && Math.Abs(deltaZ) < 0.001f;
            bool hasZ = Math.Abs(deltaZ) > 0.001f && Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f;
            bool needsMatrixSpin = Shape3DPptNativeRotationHelper.NeedsMatrixLocalExtrusionSpin(shape);

            if (hasZ && Shape3DRodRotationHelper.IsRodLike(shape))
            {
                if (Shape3DRodRotationHelper.ShouldUseIncrementRotationZForRodSpin(shape, oldM))
                {
                    return false;
                }
                Shape3DLocalAxisMath.LocalAxis spinAxis = Shape3DRodRotationHelper.ResolveSpinLocalAxis(shape, oldM);
                newM = Shape3DLocalAxisMath.RotateLocal(oldM, spinAxis, deltaZ);
                return true;
            }

            if (hasX && needsMatrixSpin)
            {
                // For shapes that need matrix spin, X and Y steps are applied with their sign
                // flipped, while the Z step below keeps its sign.
                newM = Shape3DLocalAxisMath.RotateLocal(oldM, Shape3DLocalAxisMath.LocalAxis.X, -deltaX);
                return true;
            }

            if (hasY && needsMatrixSpin)
            {
                newM = Shape3DLocalAxisMath.RotateLocal(oldM, Shape3DLocalAxisMath.LocalAxis.Y, -deltaY);
                return true;
            }

            if (hasZ && needsMatrixSpin)
            {
                newM = Shape3DLocalAxisMath.RotateLocal(oldM, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);
                return true;
            }

            // At most one flag can be true here, so this block applies a single local rotation.
            if (hasX || hasY || hasZ)
            {
                newM = oldM;
                if (hasX)
                {
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.X, deltaX);
                }
                if (hasY)
                {
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Y, deltaY);
                }
                if (hasZ)
                {
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);
                }
                return true;
            }

            // Several nonzero deltas are applied in X, then Y, then Z order. Local rotations don't
            // commute, so changing this order changes the result. If all deltas are zero, newM
            // stays oldM and the method still returns true.
            newM = oldM;
            if (Math.Abs(deltaX) > 0.001f)
            {
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.X, deltaX);
            }

            if (Math.Abs(deltaY) > 0.001f)
            {
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Y, deltaY);
            }

            if (Math.Abs(deltaZ) > 0.001f)
            {
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);
            }

            return true;
        }
    }
}
