/*
 * Moves selected shapes so that their visible 3D scene center, meaning the slide visual center
 * plus the perspective projection offset, matches a reference shape's center on the chosen axes.
 * AlignToReference validates the selection, picks the reference, opens an undo entry and aligns
 * each other shape. For a 3D-visible shape, alignment first copies the reference's 3D scene and
 * restores the shape's prior center, optionally aligns scene Z, then moves it to the target
 * center. LockSlideSceneCenter does the moving in two passes, because a shift in position changes
 * the projection offset.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 居中对齐：以参考体三维可见包围盒中心为准，对其余选中对象按轴对齐。
    /// 透视投影居中必须比较「包围盒几何中心 + 透视投影偏移的中心」，否则总会看起来不居中。
    /// </summary>
    internal static class Shape3DCenterAlignService
    {
        /// <summary>
        /// Flags values so axes can be combined, for example X | Z = 5; Xyz is 7.
        /// </summary>
        [Flags]
        internal enum AlignAxes
        {
            None = 0,
            X = 1,
            Y = 2,
            Z = 4,
            Xyz = X | Y | Z
        }

        internal static int AlignToReference(Application app, AlignAxes axes)
        {
            if (axes == AlignAxes.None)
                throw new ArgumentException("请指定至少一个对齐轴。");

            // Snapshot of the selection; fewer than two shapes, no reference, or zero aligned
            // shapes each raise an exception with a user-facing message.
            List<Shape> selectionSnapshot = Shape3DSelectionHelper.CollectTargets(app);
            if (selectionSnapshot.Count < 2)
                throw new InvalidOperationException("请同时选中参考体与至少一个要对齐的对象（≥2 个）。");

            Shape reference = Shape3DVisualCenterHelper.PickReferenceShape(selectionSnapshot);
            if (reference == null)
                throw new InvalidOperationException("无法确定参考对象。");

            bool alignX = (axes & AlignAxes.X) != 0;
            bool alignY = (axes & AlignAxes.Y) != 0;
            bool alignZ = (axes & AlignAxes.Z) != 0;

            // Opens a fresh undo entry before any shape is modified.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            int moved = 0;
            foreach (Shape shape in selectionSnapshot)
            {
                // The reference is recognised by Id, so it never aligns to itself.
                if (shape == null || shape.Id == reference.Id)
                    continue;

                if (TryAlignShapeToReference(shape, reference, alignX, alignY, alignZ))
                    moved++;
            }

            if (moved == 0)
                throw new InvalidOperationException("没有可对齐的对象（参考体除外）。");

            return moved;
        }

        /// <summary>
        /// Returns all zeros for null; otherwise X and Y include the projection offset so that they
        /// compare what is actually seen on the slide.
        /// </summary>
        internal static void TryGetSceneCenter(Shape shape, out float slideX, out float slideY, out float sceneZ)
        {
            slideX = slideY = sceneZ = 0f;
            if (shape == null)
                return;

            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out slideX, out slideY);
            sceneZ = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
            TryReadProjectionOffset(shape, out float offX, out float offY);
            slideX += offX;
            slideY += offY;
        }

        /// <summary>
        /// Shapes without visible 3D report a zero offset; exceptions are swallowed, so a failure
        /// before the projection leaves the offset at zero.
        /// </summary>
        internal static void TryReadProjectionOffset(Shape shape, out float offsetX, out float offsetY)
        {
            offsetX = offsetY = 0f;
            if (shape == null)
                return;
            if (!Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                return;

            try
            {
                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out float rotationX, out float rotationY, out float rotationZ);
                Shape3DLocalAxisMath.Matrix3 orientation = Shape3DLocalAxisMath.FromPptAngles(rotationX, rotationY, rotationZ);

                float projectionDepth = Shape3DArrayPlacement.TryReadRotationProjectionDepth(shape);
                Shape3DLocalAxisMath.ProjectCenterOffset(
                    orientation,
                    shape.Width,
                    shape.Height,
                    projectionDepth,
                    out offsetX,
                    out offsetY);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true whenever both shapes exist and an axis is requested, even if nothing moves,
        /// so AlignToReference counts every non-reference shape.
        /// </summary>
        private static bool TryAlignShapeToReference(
            Shape shape,
            Shape reference,
            bool alignX,
            bool alignY,
            bool alignZ)
        {
            if (shape == null || reference == null)
                return false;

            if (!alignX && !alignY && !alignZ)
                return false;

            // The center is captured before the scene copy, because copying the reference's scene
            // can change the projection offset; the lock right after restores this position.
            TryGetSceneCenter(shape, out float shapeSceneX, out float shapeSceneY, out _);

            if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
            {
                Shape3DArrayPlacement.TryCopyReferenceThreeDScene(reference, shape);
                LockSlideSceneCenter(shape, shapeSceneX, shapeSceneY);
            }

            if (alignZ && Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                Shape3DArrayPlacement.TryAlignSceneCenterZToReference(shape, reference);

            // Both centers are re-read after the scene and Z changes so that the targets reflect
            // the current projection.
            TryGetSceneCenter(reference, out float refSceneX, out float refSceneY, out _);
            TryGetSceneCenter(shape, out float curSceneX, out float curSceneY, out _);

            // An axis that is not being aligned keeps the shape's current center on that axis.
            float targetSceneX = alignX ? refSceneX : curSceneX;
            float targetSceneY = alignY ? refSceneY : curSceneY;

            if (alignX | alignY)
                LockSlideSceneCenter(shape, targetSceneX, targetSceneY);
            else if (alignZ)
                LockSlideSceneCenter(shape, shapeSceneX, shapeSceneY);

            return true;
        }

        /// <summary>
        /// Worked pass: target X 100 and current 90 give Left += 10; if the new projection then
        /// reads 98, the second pass adds another 2.
        /// </summary>
        internal static void LockSlideSceneCenter(Shape shape, float targetSceneX, float targetSceneY)
        {
            if (shape == null)
                return;

            TryGetSceneCenter(shape, out float curSceneX, out float curSceneY, out _);

            float dx = targetSceneX - curSceneX;
            float dy = targetSceneY - curSceneY;
            // Differences under 0.001 pt skip both passes.
            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
                return;

            // 先平移近似，再用同一探针二次修正（透视旋转后投影偏移会变）。
            shape.Left += dx;
            shape.Top += dy;

            TryGetSceneCenter(shape, out float afterX, out float afterY, out _);
            shape.Left += targetSceneX - afterX;
            shape.Top += targetSceneY - afterY;
        }
    }
}
