/*
 * Applies an incremental 3D rotation to a PowerPoint shape, choosing on each call between
 * PowerPoint's native per-axis increment and a matrix-based local spin. ApplyIncrement first makes
 * the 3D format visible, then sorts the delta into single-axis or multi-axis. A single-axis call
 * goes native unless NeedsMatrixLocalExtrusionSpin reports a group, an extruded shape or tilted
 * angles. Rod-like shapes spinning on Z, and every multi-axis call, go straight to the matrix
 * helpers. The native path compares angle snapshots taken before and after the increment, and
 * falls back to a matrix increment when nothing moved or the call threw.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 按角度增量旋转 3D 形状（增量式；单轴优先原生增量，多轴走矩阵）。
    /// </summary>
    internal static class Shape3DPptNativeRotationHelper
    {
        /// <summary>
        /// Degrees; an angle whose magnitude is at or below this counts as untilted.
        /// </summary>
        private const float TiltThresholdDeg = 3f;

        /// <summary>
        /// Value of the shape's Type property that marks a group.
        /// </summary>
        private const int MsoShapeGroup = 6;
        /// <summary>
        /// Depth in points at or above which the shape is treated as extruded.
        /// </summary>
        private const float ExtrusionDepthThresholdPt = 0.5f;

        internal static bool ApplyIncrement(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            if (shape == null)
                return false;

            // Deltas below 0.001 count as zero throughout; when all three are zero, nothing runs
            // and false is returned.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                // If the 3D format cannot be made visible, no rotation path is tried.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            }
            catch
            {
                return false;
            }

            // At most one of these flags can be true. For example, (5, 0, 0) sets xOnly, while (5,
            // 2, 0) sets none and falls through to the multi-axis matrix call.
            bool xOnly = Math.Abs(deltaX) > 0.001f
                         && Math.Abs(deltaY) < 0.001f
                         && Math.Abs(deltaZ) < 0.001f;
            bool yOnly = Math.Abs(deltaY) > 0.001f
                         && Math.Abs(deltaX) < 0.001f
                         && Math.Abs(deltaZ) < 0.001f;
            bool zOnly = Math.Abs(deltaZ) > 0.001f
                         && Math.Abs(deltaX) < 0.001f
                         && Math.Abs(deltaY) < 0.001f;

            // 仅当有倾斜角度（或有挤出深度 / 组合）时走矩阵局部自转。
            bool useMatrix = NeedsMatrixLocalExtrusionSpin(shape);

            if (xOnly)
            {
                if (useMatrix)
                    return Shape3DLocalRotationHelper.RotateExtrusionSpinX(shape, deltaX);

                return TryIncrementRotationX(shape, deltaX);
            }

            if (yOnly)
            {
                if (useMatrix)
                    return Shape3DLocalRotationHelper.RotateExtrusionSpinY(shape, deltaY);

                return TryIncrementRotationY(shape, deltaY);
            }

            if (zOnly)
            {
                // Checked before useMatrix because NeedsMatrixLocalExtrusionSpin returns false for
                // rods. Without this branch a rod would take the native Z path.
                if (Shape3DRodRotationHelper.IsRodLike(shape))
                    return Shape3DLocalRotationHelper.RotateRodSpinZ(shape, deltaZ);

                if (useMatrix)
                    return Shape3DLocalRotationHelper.RotateExtrusionSpinZ(shape, deltaZ);

                return TryIncrementRotationZ(shape, deltaZ);
            }

            // 多轴组合：仅矩阵
            return Shape3DLocalRotationHelper.RotateShape(shape, deltaX, deltaY, deltaZ);
        }

        /// <summary>当前帧需矩阵局部自转（圆柱 / 倾斜立体）；零角度返回 false。</summary>
        internal static bool NeedsMatrixLocalExtrusionSpin(
            Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // Rods are excluded first. A group's result depends only on 3D visibility, with no
            // depth or angle check.
            if (shape == null || Shape3DRodRotationHelper.IsRodLike(shape))
                return false;

            if (TryIsGroup(shape))
                return Shape3DSelectionHelper.TryIsThreeDVisible(shape);

            if (TryReadExtrusionDepthPt(shape) >= ExtrusionDepthThresholdPt)
                return true;

            return HasTiltedThreeDAngles(shape);
        }

        private static bool HasTiltedThreeDAngles(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // The converted angles are tested before the raw ones, and the Try result is ignored.
            // For example, ax = 4 exceeds the threshold of 3 and returns true at once.
            Shape3DLocalRotationHelper.TryReadPptAngles(
                shape, out float ax, out float ay, out float _);
            if (Math.Abs(ax) > TiltThresholdDeg || Math.Abs(ay) > TiltThresholdDeg)
                return true;

            if (Shape3DLocalRotationHelper.TryReadRawThreeDAngles(
                    shape,
                    out float rawX,
                    out float rawY,
                    out float _))
            {
                // Raw X is never compared with the threshold; only its range matters. Raw X = 20
                // is not tilted, while 180 is.
                if (Math.Abs(rawY) > TiltThresholdDeg)
                    return true;

                if (IsPptUiRotationXTilted(rawX))
                    return true;
            }

            return false;
        }

        private static bool TryIsGroup(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                // Read through dynamic, and any failure is treated as not a group.
                return (int)((dynamic)shape).Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }

        private static float TryReadExtrusionDepthPt(
            Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                // A negative depth clamps to 0, and a failed read yields 0, so an unreadable depth
                // never forces the matrix path on its own.
                return Math.Max(0f, (float)shape.ThreeD.Depth);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// PPT 界面「X 旋转」在 raw @rotation.x 倾斜约 90°～270° 区间内方向相反。
        /// </summary>
        internal static bool IsPptUiRotationXTilted(float rawRotationX)
        {
            // Normalizes the angle into [0, 360). For example, -100 % 360 = -100, and adding 360
            // gives 260, which lies inside (93, 267), so it is tilted. 90 and 270 are outside,
            // with a 3° margin on each side.
            float a = rawRotationX % 360f;
            if (a < 0f)
                a += 360f;
            return a > 93f && a < 267f;
        }

        private static bool TryIncrementRotationX(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float delta)
        {
            // Each axis wrapper pairs the native increment on ThreeD with a matrix fallback that
            // carries the delta on that axis only.
            return TryIncrementRotationAxis(
                shape,
                delta,
                (t, d) => t.IncrementRotationX(d),
                (s, d) => Shape3DLocalRotationHelper.TryMatrixIncrementOrientationOnly(s, d, 0f, 0f));
        }

        private static bool TryIncrementRotationY(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float delta)
        {
            return TryIncrementRotationAxis(
                shape,
                delta,
                (t, d) => t.IncrementRotationY(d),
                (s, d) => Shape3DLocalRotationHelper.TryMatrixIncrementOrientationOnly(s, 0f, d, 0f));
        }

        private static bool TryIncrementRotationZ(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float delta)
        {
            return TryIncrementRotationAxis(
                shape,
                delta,
                (t, d) => t.IncrementRotationZ(d),
                (s, d) => Shape3DLocalRotationHelper.TryMatrixIncrementOrientationOnly(s, 0f, 0f, d));
        }

        /// <summary>
        /// 对单轴增量做一次快照：原生失败或角度无变化时，改用矩阵增量。
        /// </summary>
        private static bool TryIncrementRotationAxis(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float delta,
            Action<dynamic, float> increment,
            Func<Microsoft.Office.Interop.PowerPoint.Shape, float, bool> matrixFallback)
        {
            if (shape == null || Math.Abs(delta) < 0.001f)
                return false;

            try
            {
                // Raw angles and the flat Rotation are captured before the increment so the result
                // can be checked. The Try result of the angle read is ignored.
                dynamic threeD = shape.ThreeD;

                Shape3DLocalRotationHelper.TryReadRawThreeDAngles(
                    shape, out float beforeX, out float beforeY, out float beforeZ);
                float beforeFlat = shape.Rotation;

                increment(threeD, delta);

                Shape3DLocalRotationHelper.TryReadRawThreeDAngles(
                    shape, out float afterX, out float afterY, out float afterZ);
                float afterFlat = shape.Rotation;

                // Success means some change above 0.05 on any 3D axis or on the flat rotation. A
                // native call that silently does nothing leaves every difference at 0, so the
                // fallback runs.
                if (ThreeDAnglesChanged(beforeX, beforeY, beforeZ, beforeFlat,
                        afterX, afterY, afterZ, afterFlat))
                {
                    return true;
                }

                return matrixFallback(shape, delta);
            }
            catch
            {
                // A throw while reading or incrementing also routes to the fallback, and the
                // fallback's own result becomes the return value.
                return matrixFallback(shape, delta);
            }
        }

        private static bool ThreeDAnglesChanged(
            float beforeX, float beforeY, float beforeZ, float beforeFlat,
            float afterX, float afterY, float afterZ, float afterFlat)
        {
            return Math.Abs(afterX - beforeX) > 0.05f
                || Math.Abs(afterY - beforeY) > 0.05f
                || Math.Abs(afterZ - beforeZ) > 0.05f
                || Math.Abs(afterFlat - beforeFlat) > 0.05f;
        }
    }
}
