/*
 * Turns a 3D direction vector, or a set of format-pane XYZ angles, into a PowerPoint shape's
 * orientation. The direction methods normalize the vector and split it into a heading, written to
 * the 2D Rotation, and an elevation, written through TryWriteRotationX after ThreeD.RotationY and
 * RotationZ are cleared. Anchored variants then pass the caller's anchor point to LockAnchor and
 * write the elevation again. In-place variants instead put back the Left, Top, Width and Height
 * saved before the write. The format-pane path derives XYZ angles from a seed-to-target direction
 * pair and restores the 2D rotation, box and bottom Z afterwards; the public methods return false
 * on a null shape, a near-zero direction or an exception thrown during the orientation write.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 形状局部旋转 Helpers：
    /// 1)一键挤压方向（Extrusion）
    /// 2)一键杆件方向（rod）。
    ///
    /// 核心约束：
    /// - Office PPT 的 `shape.ThreeD.RotationY/RotationZ` 写入 — 必须配合 `shape.Rotation`（Z）。
    /// - 方向写入：ThreeD.RotationY/RotationZ 置 0，只调 Rotation + TryWriteRotationX。
    /// </summary>
    internal static partial class Shape3DLocalRotationHelper
    {
        /// <summary>
        /// 挤压模式（Extrusion）：按方向写入姿态，并锁定锚点。
        /// </summary>
        internal static bool TryApplyOneClickExtrusionDirection(Shape shape, float dirX, float dirY, float dirZ, float spinDeg, float anchorX, float anchorY, bool lockSceneCenter = false)
        {
            if (shape == null) return false;

            // The vector is normalized so only its direction matters; a near-zero length is
            // rejected because dividing by it would produce NaN or huge components. Example: (3,
            // 0, 4) has length 5 and becomes (0.6, 0, 0.8).
            var naturalLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (naturalLen < 1e-5f) return false;
            dirX /= naturalLen; dirY /= naturalLen; dirZ /= naturalLen;

            try
            {
                // 确保 3D 效果可见
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                // horizLen is the length of the projection onto the X/Y plane; when it is nearly
                // zero the heading from Atan2 is unstable, so the vertical branch below is used
                // instead.
                var horizLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float rotDeg;
                float rotY;
                if (horizLen > 1e-4f)
                {
                    // Heading is measured from +X and shifted by -90, so a direction along +Y
                    // gives a 2D Rotation equal to spinDeg; (1, 0, 0) gives -90 + spinDeg.
                    // Elevation for (0.6, 0, 0.8) is Atan2(0.8, 0.6), about 53.13 degrees.
                    rotDeg = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI) - 90f + spinDeg;
                    rotY   = (float)(Math.Atan2(dirZ, horizLen) * 180.0 / Math.PI);
                }
                else
                {
                    // For a vertical direction the heading is just the spin, turned 180 degrees
                    // when pointing down, and the elevation is pinned to +90 or -90.
                    rotDeg = spinDeg + (dirZ >= 0f ? 0f : 180f);
                    rotY   = dirZ >= 0f ? 90f : -90f;
                }

                // RotationY and RotationZ are zeroed first so the whole orientation comes from 2D
                // Rotation plus the X tilt written next.
                dynamic td = shape.ThreeD;
                td.RotationY = 0f;
                td.RotationZ = 0f;
                shape.Rotation = rotDeg;
                TryWriteRotationX(td, rotY);

                // LockAnchor follows the orientation writes, and the elevation is written again
                // afterwards so rotY is the last value sent to RotationX.
                LockAnchor(shape, anchorX, anchorY, lockSceneCenter);
                TryWriteRotationX(td, rotY);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 挤压（原位）：写入方向后恢复 Left/Top/Width/Height。
        /// </summary>
        internal static bool TryApplyOneClickExtrusionDirectionInPlace(Shape shape, float dirX, float dirY, float dirZ, float spinDeg = 0f)
        {
            if (shape == null) return false;

            var naturalLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (naturalLen < 1e-5f) return false;
            dirX /= naturalLen; dirY /= naturalLen; dirZ /= naturalLen;

            // The box is captured before any 3D change so it can be written back after the
            // orientation changes the shape's bounds.
            var oldLeft   = shape.Left;
            var oldTop    = shape.Top;
            var oldWidth  = shape.Width;
            var oldHeight = shape.Height;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                var horizLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float rotDeg;
                float rotY;
                if (horizLen > 1e-4f)
                {
                    rotDeg = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI) - 90f + spinDeg;
                    rotY   = (float)(Math.Atan2(dirZ, horizLen) * 180.0 / Math.PI);
                }
                else
                {
                    rotDeg = spinDeg + (dirZ >= 0f ? 0f : 180f);
                    rotY   = dirZ >= 0f ? 90f : -90f;
                }

                dynamic td = shape.ThreeD;
                td.RotationY = 0f;
                td.RotationZ = 0f;
                shape.Rotation = rotDeg;
                TryWriteRotationX(td, rotY);
            }
            catch { return false; }

            // Left and Top are restored outside the try block; a failure restoring Width or Height
            // is ignored and does not turn the result into false.
            shape.Left = oldLeft;
            shape.Top = oldTop;
            try { shape.Width = oldWidth; shape.Height = oldHeight; } catch { }

            return true;
        }

        /// <summary>
        /// 格式面板 3D 旋转（挤压）：写 RotationX/Y/Z，保留 2D Rotation、Left/Top/Width/Height 与底部 Z。
        /// </summary>
        internal static bool TryApplyFormatPaneThreeDRotationInPlace(Shape shape, float rotationX, float rotationY, float rotationZ, float? preserveBottomZ = null)
        {
            if (shape == null) return false;

            var oldLeft   = shape.Left;
            var oldTop    = shape.Top;
            var oldWidth  = shape.Width;
            var oldHeight = shape.Height;
            // The 2D rotation is saved so the format-pane angles change only the 3D orientation,
            // not the shape's heading.
            var oldRot2D  = shape.Rotation;
            float oldBottomZ;
            // A caller-supplied bottom Z takes priority; otherwise it is read from the shape
            // before the new rotation moves it.
            if (preserveBottomZ.HasValue)
                oldBottomZ = preserveBottomZ.Value;
            else
                oldBottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(shape);

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                // ApplyThreeDOrientationOnly writes the X, Y and Z angles; any exception here
                // makes the method return false before any restore runs.
                ApplyThreeDOrientationOnly(shape, rotationX, rotationY, rotationZ);
            }
            catch { return false; }

            try { shape.Rotation = oldRot2D; } catch { }

            shape.Left = oldLeft;
            shape.Top = oldTop;
            try { shape.Width = oldWidth; shape.Height = oldHeight; } catch { }
            // The bottom Z is re-imposed last, after the box is back in place, so the shape keeps
            // its previous depth position.
            Shape3DArrayPlacement.TryForceAbsoluteBottomZRecursive(shape, oldBottomZ);

            return true;
        }

        /// <summary>
        /// 挤压：由种子方向到目标方向求相对姿态，再写回格式面板 XYZ。
        /// </summary>
        internal static bool TryApplyFormatPaneThreeDRotationFromDirectionInPlace(Shape shape,
            float seedNx, float seedNy, float seedNz, float targetNx, float targetNy, float targetNz,
            float? preserveBottomZ = null)
        {
            if (shape == null) return false;
            // A degenerate seed is replaced by +Z (0, 0, 1) rather than rejected, whereas a
            // near-zero target below makes the method return false.
            var seedLen = (float)Math.Sqrt(seedNx * seedNx + seedNy * seedNy + seedNz * seedNz);
            if (seedLen < 1e-4f)
            {
                seedNx = 0f;
                seedNy = 0f;
                seedNz = 1f;
            }
            else
            {
                seedNx /= seedLen;
                seedNy /= seedLen;
                seedNz /= seedLen;
            }

            var targetLen = (float)Math.Sqrt(targetNx * targetNx + targetNy * targetNy + targetNz * targetNz);
            if (targetLen < 1e-4f) return false;
            targetNx /= targetLen;
            targetNy /= targetLen;
            targetNz /= targetLen;

            // The relative orientation is composed on top of the identity (all angles 0), turned
            // back into PowerPoint X/Y/Z angles and handed to the in-place format-pane writer,
            // which also receives preserveBottomZ.
            Shape3DLocalAxisMath.ToPptAngles(
                Shape3DLocalAxisMath.ComposeSeedRelativeOrientation(
                    Shape3DLocalAxisMath.FromPptAngles(0f, 0f, 0f),
                    seedNx, seedNy, seedNz, targetNx, targetNy, targetNz),
                out var rotationX,
                out var rotationY,
                out var rotationZ);

            return TryApplyFormatPaneThreeDRotationInPlace(shape, rotationX, rotationY, rotationZ, preserveBottomZ);
        }

        /// <summary>
        /// 杆件模式：按方向写入姿态，并锁定锚点。
        /// </summary>
        internal static bool TryApplyOneClickRodDirection(Shape shape, float dirX, float dirY, float dirZ, float anchorX, float anchorY, bool lockSceneCenter = false)
        {
            if (shape == null) return false;

            var naturalLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (naturalLen < 1e-5f) return false;
            dirX /= naturalLen; dirY /= naturalLen; dirZ /= naturalLen;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                var horizLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float rotDeg;
                float rotY;
                if (horizLen > 1e-4f)
                {
                    // Unlike extrusion, the rod heading has no -90 offset and no spin: (1, 0, 0)
                    // gives Rotation 0 and (0, 1, 0) gives 90.
                    rotDeg = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI);
                    rotY   = (float)(Math.Atan2(dirZ, horizLen) * 180.0 / Math.PI);
                }
                else
                {
                    // A vertical rod has no defined heading, so the 2D Rotation is set to 0 and
                    // only the elevation sign distinguishes up from down.
                    rotDeg = 0f;
                    rotY   = dirZ >= 0f ? 90f : -90f;
                }

                dynamic td = shape.ThreeD;
                td.RotationY = 0f;
                td.RotationZ = 0f;
                shape.Rotation = rotDeg;
                TryWriteRotationX(td, rotY);

                LockAnchor(shape, anchorX, anchorY, lockSceneCenter);
                TryWriteRotationX(td, rotY);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 杆件模式（原位）：写入方向后恢复 Left/Top/Width/Height。
        /// </summary>
        internal static bool TryApplyOneClickRodDirectionInPlace(Shape shape, float dirX, float dirY, float dirZ)
        {
            if (shape == null) return false;

            var naturalLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (naturalLen < 1e-5f) return false;
            dirX /= naturalLen; dirY /= naturalLen; dirZ /= naturalLen;

            var oldLeft   = shape.Left;
            var oldTop    = shape.Top;
            var oldWidth  = shape.Width;
            var oldHeight = shape.Height;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                var horizLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                float rotDeg;
                float rotY;
                if (horizLen > 1e-4f)
                {
                    rotDeg = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI);
                    rotY   = (float)(Math.Atan2(dirZ, horizLen) * 180.0 / Math.PI);
                }
                else
                {
                    rotDeg = 0f;
                    rotY   = dirZ >= 0f ? 90f : -90f;
                }

                dynamic td = shape.ThreeD;
                td.RotationY = 0f;
                td.RotationZ = 0f;
                shape.Rotation = rotDeg;
                TryWriteRotationX(td, rotY);
            }
            catch { return false; }

            shape.Left = oldLeft;
            shape.Top = oldTop;
            try { shape.Width = oldWidth; shape.Height = oldHeight; } catch { }

            return true;
        }

        /// <summary>
        /// Chooses how the anchor is held: sceneCenter locks the slide scene center, otherwise the
        /// shape's visual center is locked; the early return keeps the two from both running.
        /// </summary>
        private static void LockAnchor(Shape shape, float anchorX, float anchorY, bool sceneCenter)
        {
            if (sceneCenter)
            {
                Shape3DCenterAlignService.LockSlideSceneCenter(shape, anchorX, anchorY);
                return;
            }
            LockVisualCenter(shape, anchorX, anchorY);
        }
    }
}
