/*
 * Reads and changes the 3D pose of PowerPoint shapes through their ThreeD format, which is
 * accessed as a dynamic object. Most entry points first reject a null shape or a negligible input,
 * then call Shape3DSelectionHelper.EnsureThreeDVisible before touching ThreeD. From there they
 * either write RotationX/Y/Z directly or turn an orientation matrix into PowerPoint angles. Those
 * angles are snapped toward the shape's current raw angles before being written. The rod
 * operations record a visual center first and afterwards shift Left/Top so that center stays in
 * place. Most operations catch every exception and report it only as a false return.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 三维旋转：读取与写入 ppt 三维姿态。
    /// </summary>
    internal static partial class Shape3DLocalRotationHelper
    {
        internal static bool RotateShape(Shape shape, float deltaX, float deltaY, float deltaZ)
        {
            if (shape == null) return false;
            // The pivot is the centre of the bounding box. For example, Left 100 and Width 40 give
            // centerX 120.
            float centerX = shape.Left + shape.Width * 0.5f;
            float centerY = shape.Top + shape.Height * 0.5f;
            return RotateShapeCore(shape, deltaX, deltaY, deltaZ, centerX, centerY, true, false);
        }

        internal static bool RotateExtrusionSpinZ(Shape shape, float deltaZ)
        {
            return RotateExtrusionAxis(shape, 0f, 0f, deltaZ);
        }

        internal static bool RotateExtrusionSpinX(Shape shape, float deltaX)
        {
            return RotateExtrusionAxis(shape, deltaX, 0f, 0f);
        }

        internal static bool RotateExtrusionSpinY(Shape shape, float deltaY)
        {
            return RotateExtrusionAxis(shape, 0f, deltaY, 0f);
        }

        private static bool RotateExtrusionAxis(Shape shape, float deltaX, float deltaY, float deltaZ)
        {
            if (shape == null) return false;
            // If all three deltas are under 0.001 degrees, nothing is written and the method
            // returns false rather than true.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f) return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic three = shape.ThreeD;
                return TryWriteExtrusionMatrixDeltaForSingle(shape, three, deltaX, deltaY, deltaZ);
            }
            catch { return false; }
        }

        /// <summary>读取 ppt ThreeD 原始角度。</summary>
        internal static bool TryReadRawThreeDAngles(Shape shape, out float rotationX, out float rotationY, out float rotationZ)
        {
            // The outs are zeroed first, so a null shape gives 0,0,0 with false. If a later read
            // throws, the earlier outs keep the values already read.
            rotationX = rotationY = rotationZ = 0f;
            if (shape == null) return false;
            try
            {
                dynamic three = shape.ThreeD;
                // These are the raw property values with no conversion. TryReadPptAngles reads
                // them through ReadOrientation instead.
                rotationX = (float)three.RotationX;
                rotationY = (float)three.RotationY;
                rotationZ = (float)three.RotationZ;
                return true;
            }
            catch { return false; }
        }

        internal static bool TryReadPptAngles(Shape shape, out float rotationX, out float rotationY, out float rotationZ)
        {
            rotationX = rotationY = rotationZ = 0f;
            if (shape == null) return false;
            try
            {
                ReadOrientation(shape, shape.ThreeD, out rotationX, out rotationY, out rotationZ);
                return true;
            }
            catch { return false; }
        }

        internal static bool RotateRodSpinZ(Shape shape, float deltaZ)
        {
            if (shape == null || Math.Abs(deltaZ) < 0.001f) return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // The anchor is taken before any rotation so that LockVisualCenter can restore it
                // once the pose has changed.
                Shape3DVisualCenterHelper.GetVisualCenter(shape, out float anchorX, out float anchorY);
                if (!TryReadOrientationMatrix(shape, out var og)) return false;
                // There are two paths. One simply increments the native RotationZ. The other
                // rotates the current orientation matrix about a resolved local axis and converts
                // the result back to angles.
                if (Shape3DRodRotationHelper.ShouldUseIncrementRotationZForRodSpin(shape, og))
                {
                    dynamic three = shape.ThreeD;
                    three.IncrementRotationZ(deltaZ);
                }
                else
                {
                    var axis = Shape3DRodRotationHelper.ResolveSpinLocalAxis(shape, og);
                    Shape3DLocalAxisMath.ToPptAngles(Shape3DLocalAxisMath.RotateLocal(og, axis, deltaZ), out float rX, out float rY, out float rZ);
                    // Raw current angles are read after the new angles are computed. They are used
                    // only as the reference for snapping.
                    ReadRawOrientation(shape, shape.ThreeD, out float osx, out float osy, out float osz);
                    SnapAnglesNearPrevious(ref rX, ref rY, ref rZ, osx, osy, osz);
                    ApplyThreeDOrientationOnly(shape, rX, rY, rZ);
                }
                LockVisualCenter(shape, anchorX, anchorY);
                return true;
            }
            catch { return false; }
        }

        internal static void LockVisualCenter(Shape shape, float anchorX, float anchorY)
        {
            if (shape == null) return;
            Shape3DVisualCenterHelper.GetVisualCenter(shape, out float currentX, out float currentY);
            // The shape is shifted by the drift of its visual center. For example, an anchor of
            // 200 with a current centre of 195 moves Left by +5.
            shape.Left += anchorX - currentX;
            shape.Top += anchorY - currentY;
        }

        /// <summary>
        /// 将姿态矩阵转换为 ppt 角度，贴近原角度后写入。
        /// </summary>
        internal static bool TryApplyOrientationMatrix(Shape shape, Shape3DLocalAxisMath.Matrix3 orientation)
        {
            if (shape == null) return false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                Shape3DLocalAxisMath.ToPptAngles(orientation, out float rX, out float rY, out float rZ);
                ReadRawOrientation(shape, shape.ThreeD, out float osx, out float osy, out float osz);
                SnapAnglesNearPrevious(ref rX, ref rY, ref rZ, osx, osy, osz);
                ApplyOrientation(shape, shape.ThreeD, rX, rY, rZ);
                return true;
            }
            catch { return false; }
        }

        /// <summary>将胶囊杆子对准世界方向 dir。</summary>
        internal static bool TryApplyCapsuleRodDirection(Shape shape, float dirX, float dirY, float dirZ,
            float anchorX, float anchorY)
        {
            if (shape == null) return false;
            // The direction is normalised. A near-zero vector cannot define a direction, so it
            // returns false.
            float nx = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (nx < 1e-5f) return false;
            dirX /= nx; dirY /= nx; dirZ /= nx;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                float dXY = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float rzTarget, ryTarget;
                if (dXY > 0.0001f)
                {
                    // Pitch is atan2(z, horizontal length) and yaw is atan2(y, x). For example,
                    // (1,0,1) normalises to dXY 0.707, giving pitch 45 and yaw 0.
                    rzTarget = (float)(Math.Atan2(dirZ, dXY) * 180.0 / Math.PI);
                    ryTarget = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI);
                }
                else
                {
                    // A vertical direction has no horizontal part, so atan2 is undefined there.
                    // Pitch becomes ±90 from the sign of z and yaw becomes 0.
                    rzTarget = dirZ >= 0f ? 90f : -90f;
                    ryTarget = 0f;
                }
                // The 2D rotation is cleared so that the pose comes only from the ThreeD angles.
                // Pitch is passed as the second angle and yaw as the third.
                shape.Rotation = 0f;
                ApplyThreeDOrientationOnly(shape, 0f, rzTarget, ryTarget);
                LockVisualCenter(shape, anchorX, anchorY);
                return true;
            }
            catch { return false; }
        }

        /// <summary>胶囊杆子：一键预设俯仰角，写 RotationX。</summary>
        internal static bool TryApplyOneClickCapsulePitch(Shape shape, float dirX, float dirY, float dirZ,
            float anchorX, float anchorY)
        {
            if (shape == null) return false;
            float nx = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (nx < 1e-5f) return false;
            dirX /= nx; dirY /= nx; dirZ /= nx;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                float dXY = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                // Only pitch is derived here. Yaw is discarded because RotationY and RotationZ are
                // zeroed below.
                float rzTarget = dXY > 0.0001f
                    ? (float)(Math.Atan2(dirZ, dXY) * 180.0 / Math.PI)
                    : (dirZ >= 0f ? 90f : -90f);

                dynamic three = shape.ThreeD;
                three.RotationY = 0f;
                three.RotationZ = 0f;
                // RotationX is written both before and after the visual-center shift, so the last
                // write made to ThreeD is the target pitch.
                TryWriteRotationX(three, rzTarget);
                LockVisualCenter(shape, anchorX, anchorY);
                TryWriteRotationX(three, rzTarget);
                return true;
            }
            catch { return false; }
        }


        /// <summary>
        /// 按中心点、方向与长度摆放杆子：平面旋转取偏航角，RotationX 取俯仰角。
        /// </summary>
        internal static bool TryOrientRodLikeEndpointProjection(Shape shape,
            float centerX, float centerY, float centerZ,
            float dirX, float dirY, float dirZ,
            float lengthPt, float diameterPt)
        {
            // Lengths below 0.35 pt are rejected before any geometry is touched.
            if (shape == null || lengthPt < 0.35f) return false;
            float n = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (n < 1e-5f) return false;
            dirX /= n; dirY /= n; dirZ /= n;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                float dXY = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float yaw = dXY > 0.0001f ? (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI) : 0f;
                // For example, direction (0,3,4) normalises to (0,0.6,0.8). That gives dXY 0.6,
                // yaw 90 and pitch about 53.13.
                float pitch = dXY > 0.0001f ? (float)(Math.Atan2(dirZ, dXY) * 180.0 / Math.PI) : (dirZ >= 0f ? 90f : -90f);
                if (Shape3DRodRotationHelper.IsLineFormatRod(shape))
                    Shape3DRodRotationHelper.TryNormalizeLineRodLayout(shape, centerX, centerY);
                else
                {
                    // A shape that is not a line rod is resized to length by diameter, with height
                    // at least 1.2 pt, and centred on centerX/centerY.
                    shape.Width = lengthPt;
                    shape.Height = Math.Max(diameterPt, 1.2f);
                    shape.Left = centerX - lengthPt * 0.5f;
                    shape.Top = centerY - shape.Height * 0.5f;
                }
                // Yaw goes to the plane rotation, while pitch goes to RotationX after ClampXY. Y
                // and Z are zeroed so that they do not combine with these two angles.
                shape.Rotation = yaw;
                Shape3DArrayPlacement.TrySetAbsoluteZ(shape, centerZ);
                dynamic three = shape.ThreeD;
                three.RotationX = ClampXY(pitch);
                three.RotationY = 0f;
                three.RotationZ = 0f;
                // Rotating moves the visual center, so the shape is shifted back onto the
                // requested centre at the end.
                LockVisualCenter(shape, centerX, centerY);
                return true;
            }
            catch { return false; }
        }
    }
}
