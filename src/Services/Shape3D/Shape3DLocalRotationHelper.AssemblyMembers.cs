/*
 * Rotates PowerPoint shapes in 3D, either through the native single-axis increment calls or
 * through a 3x3 orientation matrix that is converted back to PowerPoint X/Y/Z angles.
 * TryApplyMemberOrientationOnly picks one route per call: a Z spin for rod-like shapes, matrix
 * writes for shapes flagged as needing matrix extrusion spin, plain increments for single-axis
 * deltas, or a combined matrix for mixed deltas. TryComputeReferenceNewMatrix computes a reference
 * shape's rotated matrix without writing it. The two rigid assembly methods set a member's
 * orientation, add a 2D rotation for rod-like shapes, then move the member so its visual center
 * ends where the world delta carries it around a pivot.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// Mouse Shape3D rotation in PowerPoint-native X/Y/Z orientation space.
    /// </summary>
    internal static partial class Shape3DLocalRotationHelper
    {
        /// <summary>
        /// Returns false for a null shape, for deltas that are all below 0.001, or when any
        /// exception is thrown; otherwise it writes the rotation and returns true, unless a matrix
        /// step fails.
        /// </summary>
        internal static bool TryApplyMemberOrientationOnly(Shape shape, float deltaX, float deltaY, float deltaZ)
        {
            if (shape == null)
                return false;

            // A tiny movement such as (0.0005, 0, 0) is treated as no rotation, and the shape is
            // left untouched.
            if (Math.Abs(deltaX) < 0.001f
             && Math.Abs(deltaY) < 0.001f
             && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic t3d = shape.ThreeD;

                // Each flag means exactly one axis is above the threshold. For (2, 0, 0) only
                // singleX is true. A value of exactly 0.001 passes neither test, so it sets no
                // flag and sends the call to the matrix path.
                bool singleX = Math.Abs(deltaX) > 0.001f
                    && Math.Abs(deltaY) < 0.001f
                    && Math.Abs(deltaZ) < 0.001f;
                bool singleY = Math.Abs(deltaY) > 0.001f
                    && Math.Abs(deltaX) < 0.001f
                    && Math.Abs(deltaZ) < 0.001f;
                bool singleZ = Math.Abs(deltaZ) > 0.001f
                    && Math.Abs(deltaX) < 0.001f
                    && Math.Abs(deltaY) < 0.001f;

                bool ambiguousExtrusion = Shape3DPptNativeRotationHelper.NeedsMatrixLocalExtrusionSpin(shape);

                // This check runs before the extrusion checks, so a rod-like shape with a pure Z
                // delta never reaches TryWriteExtrusionMatrixDelta.
                if (singleZ && Shape3DRodRotationHelper.IsRodLike(shape))
                {
                    if (!TryReadOrientationMatrix(shape, out Shape3DLocalAxisMath.Matrix3 mRod))
                        return false;

                    if (Shape3DRodRotationHelper.ShouldUseIncrementRotationZForRodSpin(shape, mRod))
                    {
                        t3d.IncrementRotationZ(deltaZ);
                        return true;
                    }

                    // The spin is applied about the local axis that the rod helper resolves, not
                    // about a fixed Z.
                    Shape3DLocalAxisMath.LocalAxis rodAxis =
                        Shape3DRodRotationHelper.ResolveSpinLocalAxis(shape, mRod);
                    Shape3DLocalAxisMath.Matrix3 rodNew =
                        Shape3DLocalAxisMath.RotateLocal(mRod, rodAxis, deltaZ);
                    Shape3DLocalAxisMath.ToPptAngles(rodNew, out float rx, out float ry, out float rz);

                    float prevRx = 0f, prevRy = 0f, prevRz = 0f;
                    ReadRawOrientation(
                        shape, t3d,
                        out prevRx, out prevRy, out prevRz);
                    // Several angle triples can describe the same matrix, so the converted angles
                    // are adjusted against the shape's current raw angles before they are written.
                    SnapAnglesNearPrevious(ref rx, ref ry, ref rz, prevRx, prevRy, prevRz);
                    ApplyThreeDOrientationOnly(shape, rx, ry, rz);
                    return true;
                }

                // For flagged shapes, each single-axis delta is written through the matrix helper
                // with the other two axes zeroed, and that helper's result is returned.
                if (singleX && ambiguousExtrusion)
                {
                    return TryWriteExtrusionMatrixDelta(
                        shape, t3d, deltaX, 0f, 0f);
                }

                if (singleY && ambiguousExtrusion)
                {
                    return TryWriteExtrusionMatrixDelta(
                        shape, t3d, 0f, deltaY, 0f);
                }

                if (singleZ && ambiguousExtrusion)
                {
                    return TryWriteExtrusionMatrixDelta(
                        shape, t3d, 0f, 0f, deltaZ);
                }

                // Unflagged shapes with one active axis use PowerPoint's own increment in degrees.
                if (singleX)
                {
                    t3d.IncrementRotationX(deltaX);
                    return true;
                }

                if (singleY)
                {
                    t3d.IncrementRotationY(deltaY);
                    return true;
                }

                if (singleZ)
                {
                    t3d.IncrementRotationZ(deltaZ);
                    return true;
                }

                // Mixed deltas, meaning two or three active axes, are composed as one matrix and
                // written as a whole.
                if (!TryReadOrientationMatrix(shape, out Shape3DLocalAxisMath.Matrix3 m))
                    return false;

                if (!TryComputeMemberNewMatrix(shape, m, deltaX, deltaY, deltaZ, out Shape3DLocalAxisMath.Matrix3 newM))
                    return false;

                Shape3DLocalAxisMath.ToPptAngles(newM, out float rotX, out float rotY, out float rotZ);
                ApplyOrientation(shape, t3d, rotX, rotY, rotZ);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets newM to default and returns false only for a null reference or an unreadable
        /// matrix. For flagged shapes the X and Y deltas are negated: deltaX 5 rotates about local
        /// X by -5.
        /// </summary>
        internal static bool TryComputeReferenceNewMatrix(
            Shape reference, float deltaX, float deltaY, float deltaZ, out Shape3DLocalAxisMath.Matrix3 newM)
        {
            newM = default;
            if (reference == null)
                return false;

            if (!TryReadOrientationMatrix(reference, out Shape3DLocalAxisMath.Matrix3 m))
                return false;

            if (Shape3DPptNativeRotationHelper.NeedsMatrixLocalExtrusionSpin(reference))
            {
                newM = m;
                if (Math.Abs(deltaX) > 0.001f)
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.X, -deltaX);
                if (Math.Abs(deltaY) > 0.001f)
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Y, -deltaY);
                if (Math.Abs(deltaZ) > 0.001f)
                    newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);
                return true;
            }

            // If the member computation fails, the code falls back to plain local rotations using
            // the deltas as given.
            if (TryComputeMemberNewMatrix(reference, m, deltaX, deltaY, deltaZ, out newM))
                return true;

            // The rotations are applied in the order X, then Y, then Z. Matrix rotations do not
            // commute, so reordering them changes the result.
            newM = m;
            if (Math.Abs(deltaX) > 0.001f)
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.X, deltaX);
            if (Math.Abs(deltaY) > 0.001f)
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Y, deltaY);
            if (Math.Abs(deltaZ) > 0.001f)
                newM = Shape3DLocalAxisMath.RotateLocal(newM, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);
            return true;
        }

        /// <summary>
        /// This method measures centers with GetVisualCenter, while
        /// TryApplyRigidAssemblyMemberTransform uses GetSlideVisualCenter. The pivot must be in the
        /// same space as the helper used.
        /// </summary>
        internal static bool TryApplyRigidAssemblyMemberTransformInParent(
            Shape shape,
            float rotationX,
            float rotationY,
            float rotationZ,
            Shape3DLocalAxisMath.Matrix3 worldDelta,
            float pivotX,
            float pivotY)
        {
            if (shape == null)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // The center is read before the orientation changes, because a 3D rotation moves
                // the visual center.
                Shape3DVisualCenterHelper.GetVisualCenter(shape, out float beforeCenterX, out float beforeCenterY);

                // The member's offset from the pivot is rotated by worldDelta. For example, a
                // center at (110,100) with the pivot at (100,100) gives the offset (10,0). If the
                // transform maps that offset to (0,10), the target center is (100,110).
                Shape3DLocalAxisMath.TransformOffsetXY(
                    worldDelta,
                    beforeCenterX - pivotX,
                    beforeCenterY - pivotY,
                    out float dx,
                    out float dy);

                float targetCenterX = pivotX + dx;
                float targetCenterY = pivotY + dy;

                ApplyThreeDOrientationOnly(shape, rotationX, rotationY, rotationZ);

                TryApplyAssemblyMemberPlanarRotation(shape, worldDelta);

                Shape3DVisualCenterHelper.GetVisualCenter(shape, out float afterCenterX, out float afterCenterY);
                // The center is measured again after rotating, and the shape is shifted by the
                // difference. For example, a target X of 100 with a measured 97 gives Left += 3.
                shape.Left += targetCenterX - afterCenterX;
                shape.Top += targetCenterY - afterCenterY;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only rod-like shapes get their 2D Rotation changed here, and planar angles below 0.001
        /// degrees are skipped.
        /// </summary>
        private static void TryApplyAssemblyMemberPlanarRotation(Shape shape, Shape3DLocalAxisMath.Matrix3 worldDelta)
        {
            if (shape == null || !Shape3DRodRotationHelper.IsRodLike(shape))
                return;

            float planarDeg = Shape3DLocalAxisMath.ExtractPlanarRotationDeg(worldDelta);
            if (Math.Abs(planarDeg) < 0.001f)
                return;

            // The planar angle taken from worldDelta is added to the current rotation, and the sum
            // is passed through Normalize360.
            shape.Rotation = Normalize360(shape.Rotation + planarDeg);
        }

        internal static bool TryApplyRigidAssemblyMemberTransform(
            Shape shape,
            float rotationX,
            float rotationY,
            float rotationZ,
            Shape3DLocalAxisMath.Matrix3 worldDelta,
            float pivotX,
            float pivotY)
        {
            if (shape == null)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out float beforeCenterX, out float beforeCenterY);

                Shape3DLocalAxisMath.TransformOffsetXY(
                    worldDelta,
                    beforeCenterX - pivotX,
                    beforeCenterY - pivotY,
                    out float dx,
                    out float dy);

                float targetCenterX = pivotX + dx;
                float targetCenterY = pivotY + dy;

                ApplyThreeDOrientationOnly(shape, rotationX, rotationY, rotationZ);
                TryApplyAssemblyMemberPlanarRotation(shape, worldDelta);

                // Both measurements use the same slide-space helper, so the Left/Top correction
                // stays consistent with the target computed from the first reading.
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out float afterCenterX, out float afterCenterY);
                shape.Left += targetCenterX - afterCenterX;
                shape.Top += targetCenterY - afterCenterY;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
