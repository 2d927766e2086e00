/*
 * Resets PowerPoint 3-D formatting on one shape in three ways: a full reset that also resets
 * rotation and then turns 3-D off, a reset that leaves rotation alone and keeps 3-D on, and a
 * rotation-only reset. Each one makes ThreeD visible through the shared helper first, works on
 * ThreeD through late binding, and catches every failure so callers never get an exception.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 形狀三維格式工具：清除斜角、輪廓線、透視、景深 Z 等（單一形狀 ThreeD）。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 清除斜角、輪廓線、透視、景深 Z；同時盡量還原 ThreeD 旋轉（現行行為）。
        /// </summary>
        internal static void TryClearAllThreeD(Shape shape)
        {
            if (shape == null) return;
            try
            {
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic three = shape.ThreeD;
                ClearBevel(three, true);
                ClearBevel(three, false);
                three.Depth = 0f;
                // Z has its own try block, so a shape that rejects Z still gets its perspective,
                // rotation and contour cleared.
                try { three.Z = 0f; } catch { }
                TrySetPerspective(three, 0f);
                ResetThreeDRotations(three);
                TryZeroContour(three);
                // Hiding 3-D comes last, so every earlier property write happens while 3-D is
                // still shown.
                three.Visible = 0; // msoFalse
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 只清除斜角、輪廓線、透視與 Z（不還原旋轉）。
        /// </summary>
        internal static void TryClearThreeDFormatKeepRotation(Shape shape)
        {
            if (shape == null) return;
            try
            {
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic three = shape.ThreeD;
                // Unlike the full reset, 3-D is forced on and stays on, so the kept rotation still
                // shows.
                three.Visible = -1; // msoTrue
                ClearBevel(three, true);
                ClearBevel(three, false);
                three.Depth = 0f;
                try { three.Z = 0f; } catch { }
                TrySetPerspective(three, 0f);
                TryZeroContour(three);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 只還原 ThreeD 旋轉（不清除 Contour、斜角、透視等）。
        /// </summary>
        internal static void TryClearThreeDRotation(Shape shape)
        {
            if (shape == null) return;
            try
            {
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // This is the same rotation reset the full clear uses, without any of its other
                // steps.
                ResetThreeDRotations(shape.ThreeD);
            }
            catch
            {
                // ignore
            }
        }

    }
}
