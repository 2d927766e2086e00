/*
 * Straightens rotated 3D shapes in the selection as one ribbon action and returns how many
 * changed. Apply collects the targets, starts a new undo entry through GroupScaleFontSyncService,
 * and then tries each shape. TryUprightShape records the shape's visual center on the slide, reads
 * its orientation matrix, writes it back through Shape3DLocalRotationHelper, and then locks the
 * center again. A shape counts only if its Rotation then reads as zero, and a count of zero raises
 * an error.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

    internal static class Shape3DSelectionBoxUprightService
    {
        /// <summary>
        /// Tolerance for treating Rotation as zero, both when filtering and when checking the
        /// result.
        /// </summary>
        private const float Epsilon = 0.001f;

        internal static int Apply(Application app)
        {
            List<Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int count = 0;
            foreach (Shape shape in targets)
            {
                if (TryUprightShape(shape))
                    count++;
            }

            // When no shape changed, this throws instead of returning 0, so the caller receives
            // the message.
            if (count == 0)
            {
                throw new InvalidOperationException(
                    "未能扶正任何选框。请选中已启用三维且平面旋转角不为 0 的对象。");
            }

            return count;
        }

        private static bool TryUprightShape(Shape shape)
        {
            // A shape that is already upright, or has no visible 3D, is skipped and not counted.
            if (shape == null || Math.Abs(shape.Rotation) < Epsilon)
                return false;

            if (!Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                return false;

            try
            {
                float visualCenterX;
                float visualCenterY;
                // The visual center is captured before the orientation is rewritten, so the shape
                // can be kept where it appeared.
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out visualCenterX, out visualCenterY);

                Shape3DLocalAxisMath.Matrix3 orientationBefore;
                bool hasMatrix = Shape3DLocalRotationHelper.TryReadOrientationMatrix(
                    shape,
                    out orientationBefore);
                if (!hasMatrix)
                    return false;

                if (!Shape3DLocalRotationHelper.TryApplyOrientationMatrix(shape, orientationBefore))
                    return false;

                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, visualCenterX, visualCenterY);
                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, visualCenterX, visualCenterY);

                // Success is judged afterwards: only a Rotation now below Epsilon counts.
                return Math.Abs(shape.Rotation) < Epsilon;
            }
            catch
            {
                return false;
            }
        }
    }
}
