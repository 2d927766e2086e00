/*
 * Rotates PowerPoint shapes with 3D formatting as rigid bodies about a pivot point. The shape's
 * center is swung around the pivot in the slide plane, and its 3D orientation turns by the same
 * deltas. RotateShapeCore does the shared work: it turns the current 3D angles into a matrix,
 * applies local X, then Y, then Z rotations, writes the angles back and sets Left/Top from a
 * target center. The visual-center entry points then re-read the drawn center and shift by
 * whatever difference remains. Other helpers write absolute angles for assembly members or raise a
 * shape along Z so its base sits on the ground; most of them catch exceptions and report failure
 * as false or do nothing.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class Shape3DLocalRotationHelper
    {
        private static bool TryComputeExtrusionNewAngles(
            Shape shape,
            dynamic threeD,
            float deltaX,
            float deltaY,
            float deltaZ,
            out float nrx,
            out float nry,
            out float nrz)
        {
            // The out values are zeroed before any read so they are defined however the reads
            // below turn out.
            nrx = nry = nrz = 0f;

            // The raw orientation is kept only as the reference that the final angles are snapped
            // towards, so the result stays near the values already stored.
            float prevRx = 0f, prevRy = 0f, prevRz = 0f;
            ReadRawOrientation(shape, threeD, out prevRx, out prevRy, out prevRz);
            Shape3DLocalAxisMath.Matrix3 m;

            float curRx = 0f, curRy = 0f, curRz = 0f;
            ReadOrientation(shape, threeD, out curRx, out curRy, out curRz);
            m = Shape3DLocalAxisMath.FromPptAngles(curRx, curRy, curRz);

            // X and Y deltas are applied negated while Z is not; this is the same sign rule that
            // RotateShapeCore uses when threeDExtrusionConvention is true. The order X, Y, Z
            // matters because local rotations do not commute.
            if (Math.Abs(deltaX) > 0.001f)
                m = Shape3DLocalAxisMath.RotateLocal(m, Shape3DLocalAxisMath.LocalAxis.X, -deltaX);
            if (Math.Abs(deltaY) > 0.001f)
                m = Shape3DLocalAxisMath.RotateLocal(m, Shape3DLocalAxisMath.LocalAxis.Y, -deltaY);
            if (Math.Abs(deltaZ) > 0.001f)
                m = Shape3DLocalAxisMath.RotateLocal(m, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);

            Shape3DLocalAxisMath.ToPptAngles(m, out nrx, out nry, out nrz);
            SnapAnglesNearPrevious(ref nrx, ref nry, ref nrz, prevRx, prevRy, prevRz);
            // Always returns true; the result is only carried in the out angles.
            return true;
        }

        /// <summary>造型刚体：视觉中心绕 3D 枢轴旋转，Outline/Fill/阴影一起走。</summary>
        internal static bool RotateShapeRigidWithWorldDelta(
            Shape shape,
            float deltaX,
            float deltaY,
            float deltaZ,
            Shape3DLocalAxisMath.Matrix3 worldDelta,
            float pivotX,
            float pivotY)
        {
            // Unlike RotateShapeRigid, this starts from the drawn visual center, and it turns the
            // offset with the caller's world matrix rather than with the three deltas.
            if (shape == null)
                return false;

            float cx, cy;
            Shape3DVisualCenterHelper.GetVisualCenter(shape, out cx, out cy);
            float anchorX = pivotX;
            float anchorY = pivotY;

            float rx, ry;
            Shape3DLocalAxisMath.TransformOffsetXY(
                worldDelta,
                cx - anchorX,
                cy - anchorY,
                out rx,
                out ry);

            // RotateShapeCore runs without offset compensation, then the visual center is read
            // again and the remaining difference is shifted into Left/Top.
            float newCenterX = anchorX + rx;
            float newCenterY = anchorY + ry;

            // RotateShapeCore returns false when all three deltas are below 0.001, so a
            // non-identity worldDelta alone moves nothing.
            if (!RotateShapeCore(shape, deltaX, deltaY, deltaZ, newCenterX, newCenterY, false, false))
                return false;
            Shape3DVisualCenterHelper.GetVisualCenter(shape, out cx, out cy);
            shape.Left += newCenterX - cx;
            shape.Top += newCenterY - cy;
            return true;
        }

        /// <summary>
        /// Writes absolute angles rather than deltas and leaves position unchanged. Exceptions from
        /// the angle write are swallowed inside ApplyThreeDOrientationOnly, so false comes only
        /// from a throw in the visibility step.
        /// </summary>
        internal static bool ApplyAssemblyMemberTransform(Shape shape, float rotationX, float rotationY, float rotationZ)
        {
            if (shape == null)
                return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                ApplyThreeDOrientationOnly(shape, rotationX, rotationY, rotationZ);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards every argument unchanged to the rigid assembly path.
        /// </summary>
        internal static bool ApplyAssemblyMemberTransform(
            Shape shape,
            float rotationX,
            float rotationY,
            float rotationZ,
            Shape3DLocalAxisMath.Matrix3 worldDelta,
            float pivotX,
            float pivotY)
        {
            return TryApplyRigidAssemblyMemberTransform(
                shape, rotationX, rotationY, rotationZ, worldDelta, pivotX, pivotY);
        }

        internal static void ApplyThreeDOrientationOnly(Shape shape, float rotationX, float rotationY, float rotationZ)
        {
            try
            {
                // Any exception is swallowed, so callers get no signal that the angles were not
                // written.
                WriteExtrusionThreeDAngles(shape.ThreeD, rotationX, rotationY, rotationZ);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 二维平面内刚体自转（三维单层兜底）：Shape.Rotation + 视觉中心平移，保证轮廓/填充/阴影同步。
        /// </summary>
        internal static bool TryApplyPlanarSpinZ(Shape shape, float deltaZ, float pivotX, float pivotY, bool slideCoordinates)
        {
            // A spin below 0.001 degrees counts as no work and returns false, not true.
            if (shape == null || Math.Abs(deltaZ) < 0.001f)
                return false;
            try
            {
                float cx, cy;
                // The same coordinate space must be used before and after the rotation, or the
                // residual shift on Left/Top would mix two frames.
                if (slideCoordinates)
                    Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out cx, out cy);
                else
                    Shape3DVisualCenterHelper.GetVisualCenter(shape, out cx, out cy);

                float dx = cx - pivotX;
                float dy = cy - pivotY;
                float rx, ry;
                // Only the Z delta is used, so the offset turns in the slide plane. Example:
                // center (110,100), pivot (100,100), deltaZ 180 gives offset (10,0) turned to
                // (-10,0), so the target is (90,100).
                Shape3DLocalAxisMath.TransformOffsetXY(
                    Shape3DLocalAxisMath.BuildDeltaMatrix(0f, 0f, deltaZ), dx, dy, out rx, out ry);
                float targetCx = pivotX + rx;
                float targetCy = pivotY + ry;

                // Changing Rotation turns the shape about its own box, so the drawn center can
                // move; it is re-read next and the difference is pushed into Left/Top.
                shape.Rotation = Normalize360(shape.Rotation + deltaZ);
                if (slideCoordinates)
                    Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out cx, out cy);
                else
                    Shape3DVisualCenterHelper.GetVisualCenter(shape, out cx, out cy);

                shape.Left += targetCx - cx;
                shape.Top += targetCy - cy;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 刚体绕枢轴自转：形状框中心（Left+Width/2）绕 (pivotX,pivotY) 旋转。
        /// </summary>
        internal static bool RotateShapeRigid(Shape shape, float deltaX, float deltaY, float deltaZ, float pivotX, float pivotY)
        {
            if (shape == null)
                return false;

            // Uses the plain box center, not the 3D visual center. RotateShapeCore is called
            // without compensation, so the box center lands exactly on the new center.
            float naturalCx = shape.Left + shape.Width * 0.5f;
            float naturalCy = shape.Top + shape.Height * 0.5f;

            float dx = naturalCx - pivotX;
            float dy = naturalCy - pivotY;

            float rx, ry;
            RotateOffset2D(deltaX, deltaY, deltaZ, dx, dy, out rx, out ry);

            float newCx = pivotX + rx;
            float newCy = pivotY + ry;

            return RotateShapeCore(shape, deltaX, deltaY, deltaZ, newCx, newCy, false, false);
        }

        internal static void TryPrepareCenterGroundZ(Shape shape)
        {
            // The target is the shape's own half-height. If the estimate fails and gives 0,
            // TrySetGroundZ returns at once.
            TrySetGroundZ(shape, EstimateHalfHeight3DForShape(shape));
        }

        /// <summary>
        /// 把静止体上移到「底边贴地」高度，目标高度以自身半高为上限。
        /// </summary>
        internal static void TrySetGroundZ(Shape shape, float targetZ)
        {
            // Targets below 0.01 are ignored, which also covers a failed half-height estimate of
            // 0.
            if (shape == null || targetZ < 0.01f)
                return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                float halfH = EstimateHalfHeight3DForShape(shape);
                // The cap keeps the lift within 1.25 half-heights, with a floor of 0.75. Example:
                // halfH 40 gives cap 50, so a target of 80 becomes z 50.
                float cap = Math.Max(halfH * 1.25f, 0.75f);
                float z = Math.Min(targetZ, cap);

                dynamic curZ = ReadZ(threeD);
                // Z is written only when the current value is below 45% of the goal, so the shape
                // is only raised, never lowered. Example: for z 40, only a current Z under 18 is
                // replaced.
                if (curZ < z * 0.45f)
                    threeD.Z = z;
            }
            catch { }
        }

        internal static float EstimateHalfHeight3DForShape(Shape shape)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                return EstimateHalfHeight3D(shape, shape.ThreeD);
            }
            catch
            {
                // 0 signals that no estimate could be made; the ground helpers treat it as nothing
                // to do.
                return 0f;
            }
        }

        /// <summary>形状框中心绕枢轴刚体自转，并补偿三维投影偏移。</summary>
        internal static bool RotateShapeAroundPivot(Shape shape, float deltaX, float deltaY, float deltaZ, float pivotX, float pivotY)
        {
            if (shape == null)
                return false;

            float cx = shape.Left + shape.Width * 0.5f;
            float cy = shape.Top + shape.Height * 0.5f;
            float dx = cx - pivotX;
            float dy = cy - pivotY;

            float rx, ry;
            RotateOffset2D(deltaX, deltaY, deltaZ, dx, dy, out rx, out ry);

            float newCx = pivotX + rx;
            float newCy = pivotY + ry;

            // Same as RotateShapeRigid except that the 3D projection offset is compensated in
            // RotateShapeCore.
            return RotateShapeCore(shape, deltaX, deltaY, deltaZ, newCx, newCy, true, false);
        }

        private static bool RotateShapeCore(
            Shape shape,
            float deltaX,
            float deltaY,
            float deltaZ,
            float anchorX,
            float anchorY,
            bool compensate3DOffset,
            bool threeDExtrusionConvention)
        {
            // When all deltas are under 0.001 the shape is left untouched and false is returned,
            // so callers can tell that nothing changed.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                // Depth feeds the projection offset, which depends on how far the extrusion
                // reaches out of the slide plane.
                dynamic depth = ReadDepth(threeD);

                float rx = 0f, ry = 0f, rz = 0f;
                ReadOrientation(shape, threeD, out rx, out ry, out rz);
                Shape3DLocalAxisMath.Matrix3 m = Shape3DLocalAxisMath.FromPptAngles(rx, ry, rz);

                float tlx = 0f, tly = 0f;
                // The offset is taken from the orientation before the rotation, so it can be
                // compared with the offset after it.
                if (compensate3DOffset)
                    Shape3DLocalAxisMath.ProjectCenterOffset(m, shape.Width, shape.Height, depth, out tlx, out tly);

                Shape3DLocalAxisMath.Matrix3 next = m;
                if (Math.Abs(deltaX) > 0.001f)
                {
                    // When threeDExtrusionConvention is true, X and Y turn the opposite way,
                    // matching TryComputeExtrusionNewAngles. Every caller in this file passes
                    // false.
                    float gx = threeDExtrusionConvention ? -deltaX : deltaX;
                    next = Shape3DLocalAxisMath.RotateLocal(next, Shape3DLocalAxisMath.LocalAxis.X, gx);
                }

                if (Math.Abs(deltaY) > 0.001f)
                {
                    float gy = threeDExtrusionConvention ? -deltaY : deltaY;
                    next = Shape3DLocalAxisMath.RotateLocal(next, Shape3DLocalAxisMath.LocalAxis.Y, gy);
                }

                if (Math.Abs(deltaZ) > 0.001f)
                    next = Shape3DLocalAxisMath.RotateLocal(next, Shape3DLocalAxisMath.LocalAxis.Z, deltaZ);

                float nrx, nry, nrz;
                Shape3DLocalAxisMath.ToPptAngles(next, out nrx, out nry, out nrz);
                ApplyOrientation(shape, threeD, nrx, nry, nrz);

                // Without compensation, the box center is placed on the anchor.
                float topLeftX = anchorX - shape.Width * 0.5f;
                float topLeftY = anchorY - shape.Height * 0.5f;
                if (compensate3DOffset)
                {
                    float newTlx = 0f, newTly = 0f;
                    Shape3DLocalAxisMath.ProjectCenterOffset(next, shape.Width, shape.Height, depth, out newTlx, out newTly);
                    // The box moves by the old offset minus the new one, so the box center plus
                    // the new offset equals the anchor plus the old offset. Example: an offset of
                    // 5 before and 2 after moves the box 3 to the right of the anchor.
                    topLeftX = anchorX + tlx - newTlx - shape.Width * 0.5f;
                    topLeftY = anchorY + tly - newTly - shape.Height * 0.5f;
                }
                shape.Left = topLeftX;
                shape.Top = topLeftY;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
