/*
 * Applies 3D rotation changes to PowerPoint shapes through their ThreeD object, and most entry
 * points return false rather than throw when the shape is null or a COM call fails. Small per-axis
 * deltas go straight to the native IncrementRotation calls. The extrusion path computes new angles
 * with TryComputeExtrusionNewAngles and writes them with ApplyOrientation. Assembly members take
 * two steps: the orientation changes first, then Left/Top shift so the visual center moves around
 * a pivot as the world delta matrix maps it.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class Shape3DLocalRotationHelper
    {
        /// <summary>
        /// 通过原生 <c>IncrementRotationX/Y/Z</c> 按世界轴增量旋转形状；绝对值不超过 0.001 度的分量会被跳过。
        /// </summary>
        /// <param name="shape">目标形状。</param>
        /// <param name="deltaX">X 轴增量（度）。</param>
        /// <param name="deltaY">Y 轴增量（度）。</param>
        /// <param name="deltaZ">Z 轴增量（度）。</param>
        /// <returns>成功应用返回 true；形状为空、所有增量都过小或调用失败时返回 false。</returns>
        internal static bool TryApplyNativeThreeDIncrement(Microsoft.Office.Interop.PowerPoint.Shape shape, float deltaX, float deltaY, float deltaZ)
        {
            if (shape == null)
                return false;

            // When every component is below 0.001 degrees there is nothing to apply, so false
            // tells the caller no rotation happened.
            if (Math.Abs(deltaX) < 0.001f
                && Math.Abs(deltaY) < 0.001f
                && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                // The dynamic type makes the ThreeD calls late-bound, so a failed binding throws
                // at run time and lands in the catch below.
                dynamic threeD = shape.ThreeD;

                // Each axis is checked on its own, so a call such as (5, 0, 0) issues only
                // IncrementRotationX.
                if (Math.Abs(deltaX) > 0.001f)
                    threeD.IncrementRotationX(deltaX);
                if (Math.Abs(deltaY) > 0.001f)
                    threeD.IncrementRotationY(deltaY);
                if (Math.Abs(deltaZ) > 0.001f)
                    threeD.IncrementRotationZ(deltaZ);

                // True means the increment calls returned without throwing.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 按拉伸矩阵增量计算新的角度并写入形状的 ThreeD 方向。
        /// </summary>
        internal static bool TryApplyExtrusionMatrixDelta(Microsoft.Office.Interop.PowerPoint.Shape shape, float deltaX, float deltaY, float deltaZ)
        {
            if (shape == null) return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;

                // The result of TryWriteExtrusionMatrixDelta is passed straight through, and its
                // exceptions fall to the catch here.
                if (TryWriteExtrusionMatrixDelta(shape, threeD, deltaX, deltaY, deltaZ))
                    return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 确保三维可见后，将目标角度吸附到形状当前原始角度附近，再写入 ThreeD 方向。
        /// </summary>
        internal static bool TryApplyUnifiedAssemblyOrientation(Microsoft.Office.Interop.PowerPoint.Shape shape, float rotationX, float rotationY, float rotationZ)
        {
            if (shape == null) return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                float outX = rotationX, outY = rotationY, outZ = rotationZ;
                // The shape's current raw angles are the base that the requested angles are
                // compared against.
                ReadRawOrientation(shape, shape.ThreeD, out var baseX, out var baseY, out var baseZ);
                // outX/outY/outZ are changed in place, so ApplyThreeDOrientationOnly receives the
                // snapped values and not the raw arguments.
                SnapAnglesNearPrevious(ref outX, ref outY, ref outZ, baseX, baseY, baseZ);

                // ★ 仅 ThreeD 方向，不在此处动 Left/Top（装配体用质心纠偏一次算清）
                ApplyThreeDOrientationOnly(shape, outX, outY, outZ);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 根据 M_world 做“形体下一帧可见质心”刚体平移，使视觉质心绕 pivotX/pivotY 随旋转移动。
        /// </summary>
        internal static void ApplyRigidPivotTranslation(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DLocalAxisMath.Matrix3 worldDelta, float pivotX, float pivotY)
        {
            if (shape == null) return;
            // The center is read from the shape as it is now, so when the orientation has just
            // changed it reflects the new rotation.
            Shape3DVisualCenterHelper.GetVisualCenter(shape, out float beforeCx, out float beforeCy);
            // The center's offset from the pivot is mapped through worldDelta. For example, with
            // the pivot at (100,100), the center at (150,100), and worldDelta mapping (50,0) to
            // (0,50), the new offset is (0,50).
            Shape3DLocalAxisMath.TransformOffsetXY(worldDelta, beforeCx - pivotX, beforeCy - pivotY, out float nextDeltaX, out float nextDeltaY);
            // Continuing that example, Left changes by 100+0-150 = -50 and Top by 100+50-100 =
            // +50, which moves the center to (100,150) with no change to the shape's size or
            // rotation.
            shape.Left += pivotX + nextDeltaX - beforeCx;
            shape.Top += pivotY + nextDeltaY - beforeCy;
        }

        /// <summary>
        /// 装配体成员旋转：先只改方向，再绕枢轴做刚体平移。
        /// </summary>
        internal static bool TryApplyAssemblyMemberRotation(Microsoft.Office.Interop.PowerPoint.Shape shape, float deltaX, float deltaY, float deltaZ, Shape3DLocalAxisMath.Matrix3 worldDelta, float pivotX, float pivotY)
        {
            try
            {
                // If the orientation step fails, the method returns before any translation, so the
                // position stays untouched.
                if (!TryApplyMemberOrientationOnly(shape, deltaX, deltaY, deltaZ))
                    return false;
                // The translation runs after the orientation change because it measures the visual
                // center that the new orientation produces.
                ApplyRigidPivotTranslation(shape, worldDelta, pivotX, pivotY);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Nothing is written unless the angle computation succeeds, and in that case false is
        /// returned.
        /// </summary>
        private static bool TryWriteExtrusionMatrixDelta(Microsoft.Office.Interop.PowerPoint.Shape shape, dynamic threeD, float deltaX, float deltaY, float deltaZ)
        {
            if (TryComputeExtrusionNewAngles(shape, threeD, deltaX, deltaY, deltaZ, out float newX, out float newY, out float newZ))
            {
                ApplyOrientation(shape, threeD, newX, newY, newZ);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A null shape leaves the ref angles unchanged, and any exception is swallowed, so the
        /// caller goes on with whatever values the refs hold.
        /// </summary>
        internal static void SnapComputedAnglesToShapeRaw(Microsoft.Office.Interop.PowerPoint.Shape shape, ref float rotationX, ref float rotationY, ref float rotationZ)
        {
            if (shape == null) return;
            try
            {
                ReadRawOrientation(shape, shape.ThreeD, out var sx, out var sy, out var sz);
                SnapAnglesNearPrevious(ref rotationX, ref rotationY, ref rotationZ, sx, sy, sz);
            }
            catch { }
        }

        /// <summary>
        /// 为单个形状计算拉伸矩阵增量后的新角度并写入。
        /// </summary>
        private static bool TryWriteExtrusionMatrixDeltaForSingle(Microsoft.Office.Interop.PowerPoint.Shape shape, dynamic threeD, float deltaX, float deltaY, float deltaZ)
        {
            // This uses the same compute-then-write logic as TryWriteExtrusionMatrixDelta.
            if (TryComputeExtrusionNewAngles(shape, threeD, deltaX, deltaY, deltaZ, out float newX, out float newY, out float newZ))
            {
                ApplyOrientation(shape, threeD, newX, newY, newZ);
                return true;
            }
            return false;
        }
    }
}
