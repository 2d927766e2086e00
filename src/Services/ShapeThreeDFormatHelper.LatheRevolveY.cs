/*
 * Flattens the 3D scene of lathe ring shapes, either a single shape or each child of a group, by
 * zeroing RotationX/Y/Z and applying an orthographic front camera with zero perspective. It can
 * also raise extrusion depth to a floor. All ThreeD access goes through late-bound dynamic COM
 * calls, and failures are caught and ignored.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// PowerPoint 形状 3D 辅助：形状级（而非仅分组）设置 Depth、旋转与相机；用于与 DrawingML lathe 壳侧一致。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 清零 RotationX/Y/Z，相机 OrthographicFront，透视 0。
        /// 在<strong>壳分组已设好 Rotation XYZ</strong>的前提下，仅对子形状调用本方法做与 DrawingML 对齐的预设。
        /// </summary>
        internal static void ApplyLatheRingRevolveYRotation(Shape shape)
        {
            if (shape == null)
                return;
            TryResetLatheRingSceneZ(shape);
            try
            {
                // Any failing assignment here skips the ones after it, so the camera may stay
                // unchanged if a rotation setter throws.
                dynamic v = shape.ThreeD;
                v.RotationX = 0.0f;
                v.RotationY = 0.0f;
                v.RotationZ = 0.0f;
                ShapeThreeDFormatHelper.TrySetPresetCamera(v, CameraOrthographicFront);
                ShapeThreeDFormatHelper.TrySetPerspective(v, 0.0f);
            }
            catch
            {
            }
        }

        /// <summary>仅抬高form/thr的ThreeD Depth(不动RotationX等)，用于修正壳Z上的厚度感。</summary>
        internal static void TryEnsureLatheRingDepth(Shape shape, float depthPt)
        {
            if (shape == null)
                return;
            // Depth is floored at 0.35pt, so zero or negative requests still produce a visible
            // thickness.
            depthPt = Math.Max(0.35f, depthPt);
            try
            {
                dynamic v = shape.ThreeD;
                // Depth is only ever increased, with a 15% tolerance: a request of 10pt leaves an
                // existing depth of 8.5pt or more untouched, while 8pt is raised to 10pt.
                if ((float)v.Depth >= depthPt * 0.85f)
                    return;
                // -1 is msoTrue; extrusion is made visible so the new depth takes effect.
                v.Visible = -1;
                v.Depth = depthPt;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 壳子项为 <c>msoGroup</c> 时：与 DrawingML 中 <strong>lathe 旋转在组外、body 在组内</strong>一致，
        /// 将组内各子项的 RotationX/Y/Z 清零并顶相机，避免「组×组」双重 Z 叠加（见 XML 导出）。
        /// </summary>
        internal static void PrepareLatheGroupChildrenForGroupedRevolveY(Shape group)
        {
            if (group == null)
                return;
            try
            {
                // 6 is msoGroup; any other shape type returns unchanged.
                if ((int)((dynamic)group).Type != 6)
                    return;
                foreach (Shape ch in group.GroupItems)
                {
                    // A per-child try lets a failing child be skipped without stopping the
                    // remaining children.
                    try
                    {
                        dynamic v = ch.ThreeD;
                        v.RotationX = 0.0f;
                        v.RotationY = 0.0f;
                        v.RotationZ = 0.0f;
                        ShapeThreeDFormatHelper.TrySetPresetCamera(v, CameraOrthographicFront);
                        ShapeThreeDFormatHelper.TrySetPerspective(v, 0.0f);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
