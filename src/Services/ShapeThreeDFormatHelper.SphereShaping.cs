/*
 * Prepares PowerPoint shapes for a sphere look built from 3D bevels, and clamps their bevel and Z
 * settings into bounded ranges. NormalizeCircleForSphere squares the bounding box around its
 * centre, sets the shape type to oval and resets its 3D rotations, in that order. The helpers
 * reach 3D properties through dynamic binding and swallow errors, so a shape that rejects a
 * property is left partly updated instead of throwing. Contour width is read and written under two
 * property names for compatibility.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>球体 Bevel：降低 bevel 与沿 Z 的采样，与 PPT 交叉相乘出的环索引更少。</summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>把 Bevel 深度限制在短边的 0.48 倍以内（不小于 0），内缩不超过对应深度，并收紧 Z。</summary>
        internal static void TryClampThreeDBevelAndZ(Shape shape)
        {
            try
            {
                if (shape == null)
                {
                    return;
                }

                dynamic sp3 = shape.ThreeD;

                float w = shape.Width, h = shape.Height;
                // The cap is 0.48 of the shorter side, with that side floored at 1. For example,
                // 100×40 gives 19.2, and a 0.5×0.5 shape gives 0.48.
                float maxBev = Math.Max(1f, Math.Min(w, h)) * 0.48f;
                float maxZ = 0f;
                // maxZ serves as the lower bound here, so depths land in [0, maxBev]. For example,
                // a top depth of 30 on the 100×40 shape becomes 19.2.
                float bevT = Math.Min(Math.Max(maxZ, (float)sp3.BevelTopDepth), maxBev);
                float bevB = Math.Min(Math.Max(maxZ, (float)sp3.BevelBottomDepth), maxBev);

                sp3.BevelTopDepth = bevT;
                sp3.BevelBottomDepth = bevB;

                // Depths are written first so each inset is clamped against its already-capped
                // depth, which keeps an inset from exceeding its bevel depth.
                sp3.BevelTopInset = Math.Min(Math.Max(0f, (float)sp3.BevelTopInset), bevT);
                sp3.BevelBottomInset = Math.Min(Math.Max(0f, (float)sp3.BevelBottomInset), bevB);
                // A failure at any earlier write skips the rest because of the catch, so earlier
                // clamps may already be applied.
                sp3.Z = ClampSuperScaleZ((float)sp3.Z);
            }
            catch { }
        }

        private static void TryApplyViewSnapshotSafe(
            Shape3DFormatSnapshot viewSnap,
            Shape shape)
        {
            if (viewSnap == null || shape == null)
            {
                return;
            }

            try
            {
                viewSnap.TryApplyViewTo(shape);
            }
            catch
            {
            }
        }

        private static float TryReadContourWidth(object threeD)
        {
            // If ContourWidth cannot be bound, this falls back to ContourSize, and then to 0.
            try { return (float)((dynamic)threeD).ContourWidth; }
            catch
            {
                try { return (float)((dynamic)threeD).ContourSize; }
                catch { return 0f; }
            }
        }

        private static void TryWriteContourWidth(object threeD, float value)
        {
            // Each name is tried independently, so failing on one still writes the other.
            try { ((dynamic)threeD).ContourWidth = value; }
            catch { }

            // 兼容属性名
            try { ((dynamic)threeD).ContourSize = value; }
            catch { }
        }

        /// <summary>
        /// 让形状尽可能接近"正方形包围盒"：先关锁纵横比，再各写一次宽高。
        /// </summary>
        private static void TrySetSquareSize(Shape shape, float size)
        {
            if (shape == null || size <= 0.01f)
            {
                return;
            }

            // Sizes at or below 0.01 were rejected before this clamp.
            size = ClampSuperScaleShapeSize(size);

            try
            {
                // 兼容不同形状模型命名。
                dynamic dyn = shape;
                // The aspect lock is turned off so that setting Width does not also rescale
                // Height. It is then set to -1 (on) whatever its earlier state was.
                dyn.LockAspectRatio = 0;
                shape.Width = size;
                shape.Height = size;
                dyn.LockAspectRatio = -1;
            }
            catch
            {
                // This runs when dynamic binding fails, setting the size without touching the
                // lock.
                try
                {
                    shape.Width = size;
                    shape.Height = size;
                }
                catch { }
            }
        }

        /// <summary>
        /// 球体法：将给定形状转换为"圆球友好"的初始状态。
        /// 1) 使用居中的正方形包围盒；
        /// 2) 重置/固定旋转角，确保法向基准一致。
        /// </summary>
        internal static void NormalizeCircleForSphere(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            // An exception in any step skips the steps after it.
            try
            {
                // 1) 重新计算为正方形包围盒（保持中心不变）
                SquareBoundingBoxForSphereBevel(shape, resetRotation: true);

                // PowerPoint "椭圆" = autoShapeType 9 (msoShapeOval)
                // 这是球体法的核心：用椭圆包围盒，让 Bevel 在 X/Y 两个方向的变化一致。
                TryEnsureOvalAutoShape(shape);

                // 2) 清理 3D 旋转，确保法向沿用初始基准
                dynamic threeD = shape.ThreeD;
                ResetThreeDRotations(threeD);
            }
            catch { }
        }

        private static void SquareBoundingBoxForSphereBevel(Shape shape, bool resetRotation)
        {
            if (shape == null)
            {
                return;
            }

            float w = shape.Width;
            float h = shape.Height;
            if (w <= 0.01f || h <= 0.01f)
            {
                return;
            }

            // For example, an 80×50 shape at (10,20) has its centre at (50,45). It becomes 80×80
            // at (10,5).
            float size = Math.Max(w, h);

            // 保持几何中心不变，只统一宽高。
            float cx = shape.Left + w * 0.5f;
            float cy = shape.Top + h * 0.5f;
            shape.Width = size;
            shape.Height = size;
            shape.Left = cx - size * 0.5f;
            shape.Top = cy - size * 0.5f;

            if (resetRotation)
            {
                shape.Rotation = 0f;
            }
        }

        private static void TryEnsureOvalAutoShape(Shape shape)
        {
            // AutoShapeType = msoShapeOval
            const int msoShapeOval = 9;
            try
            {
                dynamic dyn = shape;
                // Shapes that refuse the oval type keep their current geometry.
                dyn.AutoShapeType = msoShapeOval;
            }
            catch { }
        }
    }
}
