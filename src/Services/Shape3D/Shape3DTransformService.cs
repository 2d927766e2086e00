/*
 * Applies batch 3D and geometry edits to the PowerPoint shapes the user has picked: it shifts,
 * resets or stacks the 3D Z position, changes extrusion depth and bevels, scales shapes about
 * their centers along with their 3D parameters and line widths, and adds invisible rectangles as
 * padding. Each entry point collects its targets through Shape3DSelectionHelper, starts a new undo
 * entry, then loops over the shapes and counts the ones whose COM calls succeed. It throws
 * InvalidOperationException when none succeed. Per-shape failures are swallowed by Try helpers
 * that return false or do nothing. Z regression and scaling first measure an on-slide anchor, then
 * move the shape or its group after the change so that the anchor stays where it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// Holds no state of its own; every method reads and writes only the COM shapes it is passed or
    /// finds through the Application.
    /// </summary>
    internal static class Shape3DTransformService
    {
        /// <summary>
        /// These are the numeric values of Office enumerations that the late-bound dynamic calls
        /// below need: tri-state false, the rectangle autoshape, scaling from the middle, and the
        /// group shape type.
        /// </summary>
        private const int MsoTriStateFalse = 0;
        private const int MsoAutoShapeRectangle = 1;
        private const int MsoScaleFromMiddle = 1;
        private const int MsoShapeTypeGroup = 6;

        /// <summary>
        /// Adds deltaPt to the 3D Z of each target, so Z 10 with deltaPt -4 becomes 6. Unlike depth
        /// and bevel, no lower bound is applied here. Returns how many shapes accepted the change.
        /// </summary>
        internal static int OffsetZ(Application app, float deltaPt)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                if (TryOffsetZ(shape, deltaPt))
                {
                    count++;
                }
            }

            // Shapes that failed are skipped silently; only a batch with zero successes is
            // reported as an error.
            if (count == 0)
            {
                throw new InvalidOperationException("未能调整 Z 坐标。");
            }

            return count;
        }

        /// <summary>
        /// Moves each target's Z to the bottom, center or top level chosen by mode. When the
        /// selection resolves to one group container, every leaf gets the same target Z and the
        /// container is moved afterwards. Otherwise each shape is regressed on its own and keeps
        /// its own anchor.
        /// </summary>
        internal static int ApplyZRegression(Application app, Shape3DZRegressionMode mode)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(
                app,
                out bool isSingleGroupSelection,
                out Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // A container is returned only for a single-group selection that has at least one
            // target; it is the selected container if known, else the common parent group of the
            // targets.
            Microsoft.Office.Interop.PowerPoint.Shape groupContainer = ResolveZRegressionGroupContainer(
                targets,
                isSingleGroupSelection,
                selectedGroupContainer);
            if (groupContainer != null)
            {
                int groupAffected = TryApplyGroupZRegression(targets, groupContainer, mode);
                if (groupAffected == 0)
                {
                    throw new InvalidOperationException("未能对选中对象执行距底边高度回归。");
                }

                return groupAffected;
            }

            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                if (TryApplyZRegression(shape, mode))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException("未能对选中对象执行距底边高度回归。");
            }

            return count;
        }

        /// <summary>
        /// Same as bottom regression, so Z becomes 0 while the shape's visual center is held in
        /// place.
        /// </summary>
        internal static int ResetZ(Application app)
        {
            return ApplyZRegression(app, Shape3DZRegressionMode.Bottom);
        }

        /// <summary>
        /// Sorts targets by current Z from low to high. The lowest shape keeps its Z, and each next
        /// shape is placed at the previous Z plus the previous shape's estimated height. The return
        /// is the target count, not the number of successful Z writes.
        /// </summary>
        internal static int StackTopToBottom(Application app)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            // Fewer than two shapes leave nothing to stack, so this case is rejected before any
            // undo entry is started.
            if (targets.Count < 2)
            {
                throw new InvalidOperationException("请至少选中两个三维对象。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // A shape whose Z cannot be read sorts as Z 0.
            List<(Microsoft.Office.Interop.PowerPoint.Shape Shape, float Z)> ordered = targets
                .Select(s => (Shape: s, Z: TryReadZ(s)))
                .OrderBy(x => x.Z)
                .ToList();

            // The running Z starts at the lowest existing Z rather than 0, so the stack keeps its
            // base. Example: lowest Z 5 and that shape is 100 wide, 50 high, depth 36, bevels 6
            // and 6; its height is max(100, 48) = 100, so the next shape gets Z 105.
            float cursor = ordered[0].Z;
            _ = TrySetZ(ordered[0].Shape, cursor);
            for (int i = 1; i < ordered.Count; i++)
            {
                cursor += EstimateStackHeight(ordered[i - 1].Shape);
                _ = TrySetZ(ordered[i].Shape, cursor);
            }

            return ordered.Count;
        }

        /// <summary>
        /// 超级缩放：已选整组时按组边框中心缩放；组内单选某一形状时只缩放该形状。
        /// 选区为空时改用 <paramref name="fallbackRootShapeIds"/>，避免 Ribbon 弹窗关闭后选区丢失。
        /// </summary>
        internal static int SuperScale(
            Application app,
            float factor,
            IReadOnlyList<int> fallbackRootShapeIds = null)
        {
            // The factor must lie in (0.01, 50]: exactly 0.01 is rejected and 50 is accepted.
            // TrySuperScaleShape repeats this check for callers that reach it through ScaleShape.
            if (factor <= 0.01f || factor > 50f)
            {
                throw new InvalidOperationException("缩放倍数须在 0.01～50 之间。");
            }

            Slide slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            // The live selection takes priority; fallbackRootShapeIds are used only when nothing
            // is selected.
            List<Microsoft.Office.Interop.PowerPoint.Shape> roots = ResolveSuperScaleRoots(app, slide, fallbackRootShapeIds);
            if (roots.Count == 0)
            {
                throw new InvalidOperationException("请先在幻灯片中选中对象。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int total = 0;
            // After the loop, lastGrouped holds the last group root that scaled, and that group is
            // then reselected.
            Microsoft.Office.Interop.PowerPoint.Shape lastGrouped = null;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape root in roots)
            {
                // Each root adds the number of shapes it scaled. For groups this is a leaf count,
                // so the total can exceed the number of roots.
                total += SuperScaleRootShape(slide, root, factor, ref lastGrouped);
            }

            if (total == 0)
            {
                throw new InvalidOperationException("未能缩放任何对象。");
            }

            if (lastGrouped != null)
            {
                TrySelectShape(lastGrouped);
            }

            return total;
        }

        /// <summary>
        /// Returns the current selection when it is not empty. Otherwise it looks up each fallback
        /// ID on the slide, drops IDs not found and duplicates, and keeps first-seen order. Without
        /// either source, the empty selection list is returned, not null.
        /// </summary>
        private static List<Microsoft.Office.Interop.PowerPoint.Shape> ResolveSuperScaleRoots(
            Application app,
            Slide slide,
            IReadOnlyList<int> fallbackRootShapeIds)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> fromSelection = ShapePictureHelper.CollectSelectedShapes(app);
            if (fromSelection.Count > 0)
            {
                return fromSelection;
            }

            if (fallbackRootShapeIds == null || fallbackRootShapeIds.Count == 0)
            {
                return fromSelection;
            }

            List<Microsoft.Office.Interop.PowerPoint.Shape> fromFallback = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            HashSet<int> seen = new HashSet<int>();
            foreach (int id in fallbackRootShapeIds)
            {
                Microsoft.Office.Interop.PowerPoint.Shape shape = ShapePictureHelper.FindShapeById(slide, id);
                if (shape != null && seen.Add(shape.Id))
                {
                    fromFallback.Add(shape);
                }
            }

            return fromFallback;
        }

        /// <summary>
        /// A null root counts as zero. A group goes through the group path; any other shape is
        /// scaled alone and counts 1 on success.
        /// </summary>
        private static int SuperScaleRootShape(
            Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float factor,
            ref Microsoft.Office.Interop.PowerPoint.Shape lastGrouped)
        {
            if (shape == null)
            {
                return 0;
            }

            if (TryIsGroup(shape))
            {
                return SuperScaleGroupShape(shape, factor, ref lastGrouped);
            }

            return TrySuperScaleShape(shape, factor) ? 1 : 0;
        }

        /// <summary>整组选中：按组边框中心缩放整组，并同步缩放叶子的三维参数与线宽；整组缩放失败时逐个缩放叶子并按 <paramref name="factor"/> 倍放大叶子间中心距。</summary>
        private static int SuperScaleGroupShape(
            Microsoft.Office.Interop.PowerPoint.Shape group,
            float factor,
            ref Microsoft.Office.Interop.PowerPoint.Shape lastGrouped)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // Leaves are gathered before any resizing, because both the whole-group path and the
            // leaf-by-leaf fallback use the same list.
            Shape3DSelectionHelper.CollectLeafShapesFromRoot(group, leaves);
            // TryScaleShapeFromCenter changes only the group's geometry. The depth, bevel, Z and
            // line weight of each leaf are scaled separately in the loop below.
            if (TryScaleShapeFromCenter(group, factor))
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape leaf in leaves)
                {
                    TryScaleThreeDProperties(leaf, factor);
                    TryScaleLineWeight(leaf, factor);
                }

                lastGrouped = group;
                // Counts the leaves, but at least 1, so a group with no collected leaves that
                // still resized reports success.
                return Math.Max(1, leaves.Count);
            }

            // Reached only when the group box itself could not be resized.
            int scaled = SuperScaleGroupLeavesIndividually(group, factor, leaves);
            if (scaled > 0)
            {
                lastGrouped = group;
            }

            return scaled;
        }

        /// <summary>
        /// Scales each leaf about its own center, then pushes each leaf center away from (or
        /// toward) a shared pivot by factor, so the layout scales as well as the shapes. Example:
        /// pivot (100, 100), leaf center (140, 80), factor 2 gives target (180, 60). Returns the
        /// number of leaves resized; leaves that failed to resize are still repositioned.
        /// </summary>
        private static int SuperScaleGroupLeavesIndividually(
            Microsoft.Office.Interop.PowerPoint.Shape group,
            float factor,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> leaves)
        {
            if (leaves == null || leaves.Count == 0)
            {
                return 0;
            }

            // The pivot is the middle of the bounding box of the leaf centers, not of the leaf
            // outlines.
            ComputeSlideBBoxPivot(leaves, out float pivotX, out float pivotY);
            // The centers are captured before any leaf is changed, so all targets are computed
            // from the original layout.
            List<(Microsoft.Office.Interop.PowerPoint.Shape Leaf, float CenterX, float CenterY)> centers =
                new List<(Microsoft.Office.Interop.PowerPoint.Shape Leaf, float CenterX, float CenterY)>(leaves.Count);
            foreach (Microsoft.Office.Interop.PowerPoint.Shape leaf in leaves)
            {
                GetSlideBBoxCenter(leaf, out float cx, out float cy);
                centers.Add((leaf, cx, cy));
            }

            int scaled = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape leaf in leaves)
            {
                if (TrySuperScaleShape(leaf, factor))
                {
                    scaled++;
                }
            }

            foreach ((Microsoft.Office.Interop.PowerPoint.Shape Shape, float CenterX, float CenterY) item in centers)
            {
                float targetX = pivotX + (item.CenterX - pivotX) * factor;
                float targetY = pivotY + (item.CenterY - pivotY) * factor;
                TrySetSlideBBoxCenter(item.Shape, targetX, targetY);
            }

            return scaled;
        }

        /// <summary>
        /// Computes the center of the shape's box, then adds the Left and Top of every ancestor
        /// reached through ParentGroup. Example: Left 10 and Width 20 inside a group at Left 100
        /// gives X 120. If reading ParentGroup throws, the sum reached so far is kept.
        /// </summary>
        private static void GetSlideBBoxCenter(Microsoft.Office.Interop.PowerPoint.Shape shape, out float slideX, out float slideY)
        {
            slideX = shape.Left + shape.Width * 0.5f;
            slideY = shape.Top + shape.Height * 0.5f;
            try
            {
                Microsoft.Office.Interop.PowerPoint.Shape parent = shape.ParentGroup;
                while (parent != null)
                {
                    slideX += parent.Left;
                    slideY += parent.Top;
                    parent = parent.ParentGroup;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the shape by the difference between the wanted and current center, both measured
        /// with GetSlideBBoxCenter, so the ancestor offsets cancel. On any error the shape stays
        /// where it was.
        /// </summary>
        private static void TrySetSlideBBoxCenter(Microsoft.Office.Interop.PowerPoint.Shape shape, float slideX, float slideY)
        {
            try
            {
                GetSlideBBoxCenter(shape, out float curX, out float curY);
                shape.Left += slideX - curX;
                shape.Top += slideY - curY;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the min and max of the shape centers. With an empty list or only null shapes, the
        /// mins stay above the maxes and the pivot falls back to (0, 0).
        /// </summary>
        private static void ComputeSlideBBoxPivot(IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes, out float pivotX, out float pivotY)
        {
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in shapes)
            {
                if (shape == null)
                {
                    continue;
                }

                GetSlideBBoxCenter(shape, out float centerX, out float centerY);
                minX = Math.Min(minX, centerX);
                minY = Math.Min(minY, centerY);
                maxX = Math.Max(maxX, centerX);
                maxY = Math.Max(maxY, centerY);
            }

            if (minX > maxX || minY > maxY)
            {
                pivotX = pivotY = 0f;
                return;
            }

            pivotX = (minX + maxX) * 0.5f;
            pivotY = (minY + maxY) * 0.5f;
        }

        /// <summary>
        /// Passes -1 (msoTrue) as the Replace argument, so this shape replaces the current
        /// selection; errors are ignored.
        /// </summary>
        private static void TrySelectShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                if (shape != null)
                {
                    ((dynamic)shape).Select(-1);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads Type late-bound; any COM error is treated as "not a group".
        /// </summary>
        private static bool TryIsGroup(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                return (int)((dynamic)shape).Type == MsoShapeTypeGroup;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// New depth is the current depth plus deltaPt, clamped at 0: depth 10 with delta -15
        /// becomes 0.
        /// </summary>
        internal static int OffsetDepth(Application app, float deltaPt)
        {
            return AdjustThreeDScalar(
                app,
                (t, v) => t.Depth = Math.Max(0f, v + deltaPt),
                t => (float)t.Depth);
        }

        /// <summary>
        /// Adds deltaPt to the top and bottom bevel depths, each clamped at 0. Each inset is then
        /// set equal to its new depth, whatever it was before. Example: top depth 6, delta 3 gives
        /// depth 9 and inset 9.
        /// </summary>
        internal static int OffsetBevel(Application app, float deltaPt)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                try
                {
                    Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                    dynamic td = shape.ThreeD;
                    float topDepth = Math.Max(0f, (float)td.BevelTopDepth + deltaPt);
                    float bottomDepth = Math.Max(0f, (float)td.BevelBottomDepth + deltaPt);
                    td.BevelTopDepth = topDepth;
                    td.BevelBottomDepth = bottomDepth;
                    td.BevelTopInset = topDepth;
                    td.BevelBottomInset = bottomDepth;
                    count++;
                }
                catch
                {
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException("未能调整棱台。");
            }

            return count;
        }

        internal static int ApplyPadding(Application app, Shape3DPaddingDirection direction)
        {
            // The slide is checked first because padding rectangles are added to it.
            Slide slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // Direction Batch means one invisible rectangle around all targets, not one per shape.
            if (direction == Shape3DPaddingDirection.Batch)
            {
                return ApplyBatchPadding(slide, targets);
            }

            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                // Each target gets its own rectangle beside it; the count is the number of
                // rectangles that were created.
                if (TryAddSinglePadding(slide, shape, direction))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException("补位失败。");
            }

            return count;
        }

        /// <summary>
        /// Shared loop for one-value 3D edits. For each target it turns on 3D, reads the current
        /// value with read and hands it to apply, which writes the new value. Exceptions are
        /// swallowed per shape, and a shape counts only once apply returns.
        /// </summary>
        private static int AdjustThreeDScalar(Application app, Action<dynamic, float> apply, Func<dynamic, float> read)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                try
                {
                    Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                    dynamic td = shape.ThreeD;
                    apply(td, read(td));
                    count++;
                }
                catch
                {
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException("未能调整三维参数。");
            }

            return count;
        }

        /// <summary>
        /// Any error reading Z yields 0, so such shapes act as if they sit at the base.
        /// </summary>
        private static float TryReadZ(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                return (float)((dynamic)shape).ThreeD.Z;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Turns on 3D format before writing Z. Returns false on any COM error, so callers count
        /// only successful writes.
        /// </summary>
        private static bool TrySetZ(Microsoft.Office.Interop.PowerPoint.Shape shape, float z)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = ((dynamic)shape).ThreeD;
                td.Z = z;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Derives the target Z from the shape's estimated half 3D height: Bottom gives 0, Center
        /// gives half, and Top gives twice half clamped at 0. With half 30 these are 0, 30 and 60.
        /// A null shape or an unknown mode gives 0.
        /// </summary>
        internal static float TryComputeZRegressionTarget(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DZRegressionMode mode)
        {
            if (shape == null)
            {
                return 0f;
            }

            float half = Shape3DLocalRotationHelper.EstimateHalfHeight3DForShape(shape);
            return mode switch
            {
                Shape3DZRegressionMode.Bottom => 0f,
                Shape3DZRegressionMode.Center => half,
                Shape3DZRegressionMode.Top => Math.Max(0f, half * 2f),
                _ => 0f
            };
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveZRegressionGroupContainer(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> targets,
            bool isSingleGroupSelection,
            Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer)
        {
            if (!isSingleGroupSelection || targets == null || targets.Count == 0)
            {
                return null;
            }

            if (selectedGroupContainer != null)
            {
                return selectedGroupContainer;
            }

            return Shape3DVisualCenterHelper.TryGetCommonParentGroup(targets);
        }

        /// <summary>组容器回归：各叶子 Z 统一设为参考形状按 <paramref name="mode"/> 计算的目标值；之后平移组容器，使组锚点位置不动。</summary>
        private static int TryApplyGroupZRegression(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> leaves,
            Microsoft.Office.Interop.PowerPoint.Shape groupContainer,
            Shape3DZRegressionMode mode)
        {
            if (leaves == null || leaves.Count == 0 || groupContainer == null)
            {
                return 0;
            }

            // One reference leaf supplies both the shared target Z and, outside Bottom mode, the
            // anchor. The anchor is read before any Z is written.
            Microsoft.Office.Interop.PowerPoint.Shape reference = Shape3DVisualCenterHelper.PickReferenceShape(leaves);
            float targetZ = TryComputeZRegressionTarget(reference, mode);
            TryReadGroupRegressionAnchor(leaves, reference, mode, out float holdX, out float holdY);
            int count = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in leaves)
            {
                if (shape == null)
                {
                    continue;
                }

                if (TrySetZ(shape, targetZ))
                {
                    count++;
                }
            }

            // If no leaf accepted the new Z, the container is not moved.
            if (count == 0)
            {
                return 0;
            }

            // Moves the container, not the leaves, so the leaves keep their positions relative to
            // each other.
            TryLockGroupRegressionAnchor(leaves, reference, groupContainer, mode, holdX, holdY);
            return count;
        }

        /// <summary>
        /// In Bottom mode the anchor is the visual pivot of all leaves; in the other modes it is
        /// the 3D scene center of the reference shape.
        /// </summary>
        private static void TryReadGroupRegressionAnchor(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> leaves,
            Microsoft.Office.Interop.PowerPoint.Shape reference,
            Shape3DZRegressionMode mode,
            out float holdX,
            out float holdY)
        {
            holdX = holdY = 0f;
            if (mode == Shape3DZRegressionMode.Bottom)
            {
                Shape3DVisualCenterHelper.ComputeSlideVisualPivot(leaves, out holdX, out holdY);
                return;
            }

            Shape3DCenterAlignService.TryGetSceneCenter(reference, out holdX, out holdY, out _);
        }

        /// <summary>
        /// Two-pass correction. The container is shifted by the measured offset, the anchor is
        /// measured again, and any remaining difference is applied. Example: hold (200, 150) and
        /// current (190, 155) shift the container by +10, -5 first. Offsets under 0.001 on both
        /// axes cause no move.
        /// </summary>
        private static void TryLockGroupRegressionAnchor(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> leaves,
            Microsoft.Office.Interop.PowerPoint.Shape reference,
            Microsoft.Office.Interop.PowerPoint.Shape groupContainer,
            Shape3DZRegressionMode mode,
            float holdX,
            float holdY)
        {
            if (groupContainer == null)
            {
                return;
            }

            TryReadGroupRegressionAnchorAfterZ(leaves, reference, mode, out float curX, out float curY);
            float dx = holdX - curX;
            float dy = holdY - curY;
            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
            {
                return;
            }

            groupContainer.Left += dx;
            groupContainer.Top += dy;
            TryReadGroupRegressionAnchorAfterZ(leaves, reference, mode, out curX, out curY);
            groupContainer.Left += holdX - curX;
            groupContainer.Top += holdY - curY;
        }

        /// <summary>
        /// Uses the same measurement as TryReadGroupRegressionAnchor, so the before and after
        /// values can be compared.
        /// </summary>
        private static void TryReadGroupRegressionAnchorAfterZ(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> leaves,
            Microsoft.Office.Interop.PowerPoint.Shape reference,
            Shape3DZRegressionMode mode,
            out float anchorX,
            out float anchorY)
        {
            if (mode == Shape3DZRegressionMode.Bottom)
            {
                Shape3DVisualCenterHelper.ComputeSlideVisualPivot(leaves, out anchorX, out anchorY);
                return;
            }

            Shape3DCenterAlignService.TryGetSceneCenter(reference, out anchorX, out anchorY, out _);
        }

        /// <summary>
        /// For one shape: compute the target Z, record the anchor, write Z, then restore the
        /// anchor. If the Z write fails, the shape is not moved and false is returned.
        /// </summary>
        private static bool TryApplyZRegression(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DZRegressionMode mode)
        {
            if (shape == null)
            {
                return false;
            }

            float targetZ = TryComputeZRegressionTarget(shape, mode);
            TryReadRegressionAnchor(shape, mode, out float holdX, out float holdY);
            if (!TrySetZ(shape, targetZ))
            {
                return false;
            }

            TryLockRegressionAnchor(shape, mode, holdX, holdY);
            return true;
        }

        /// <summary>调整 Z 前记录屏幕锚点：下=视觉中心，中/上=三维场景中心。</summary>
        private static void TryReadRegressionAnchor(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DZRegressionMode mode, out float holdX, out float holdY)
        {
            holdX = holdY = 0f;
            if (shape == null)
            {
                return;
            }

            if (mode == Shape3DZRegressionMode.Bottom)
            {
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out holdX, out holdY);
                return;
            }

            Shape3DCenterAlignService.TryGetSceneCenter(shape, out holdX, out holdY, out _);
        }

        /// <summary>Z 改变后锁定对应锚点，避免距底边/中/上高度回归时中心漂移。</summary>
        private static void TryLockRegressionAnchor(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DZRegressionMode mode, float holdX, float holdY)
        {
            if (shape == null)
            {
                return;
            }

            // Bottom mode restores the visual center through the helper's lock routine.
            if (mode == Shape3DZRegressionMode.Bottom)
            {
                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, holdX, holdY);
                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, holdX, holdY);
                return;
            }

            // Center and Top modes use the same two-pass shift as the group path, applied to the
            // shape itself.
            Shape3DCenterAlignService.TryGetSceneCenter(shape, out float curX, out float curY, out _);
            float dx = holdX - curX;
            float dy = holdY - curY;
            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
            {
                return;
            }

            shape.Left += dx;
            shape.Top += dy;
            Shape3DCenterAlignService.TryGetSceneCenter(shape, out curX, out curY, out _);
            shape.Left += holdX - curX;
            shape.Top += holdY - curY;
        }

        /// <summary>
        /// Turns on 3D, then adds delta to the current Z with no clamping. Any COM error gives
        /// false.
        /// </summary>
        private static bool TryOffsetZ(Microsoft.Office.Interop.PowerPoint.Shape shape, float delta)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                float current = (float)td.Z;
                td.Z = current + delta;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Height used for stacking: the larger of the shape's bigger box side and its depth plus
        /// both bevel depths, with negative values clamped to 0. If the 3D values cannot be read,
        /// only the box side is used.
        /// </summary>
        private static float EstimateStackHeight(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic td = shape.ThreeD;
                float depth = Math.Max(0f, (float)td.Depth);
                float bevelTop = Math.Max(0f, (float)td.BevelTopDepth);
                float bevelBottom = Math.Max(0f, (float)td.BevelBottomDepth);
                float bevelTotal = bevelTop + bevelBottom;
                return Math.Max(Math.Max(shape.Width, shape.Height), depth + bevelTotal);
            }
            catch
            {
                return Math.Max(shape.Width, shape.Height);
            }
        }

        /// <summary>
        /// Entry for other services; it scales one shape with the same rules as SuperScale but does
        /// not start an undo entry or select anything.
        /// </summary>
        internal static bool ScaleShape(Microsoft.Office.Interop.PowerPoint.Shape shape, float factor)
        {
            return TrySuperScaleShape(shape, factor);
        }

        /// <summary>
        /// Order matters: line weight and 3D parameters are scaled only after the resize has
        /// succeeded, so a shape that failed to resize keeps all its settings.
        /// </summary>
        private static bool TrySuperScaleShape(Microsoft.Office.Interop.PowerPoint.Shape shape, float factor)
        {
            if (shape == null || factor <= 0.01f || factor > 50f)
            {
                return false;
            }

            if (!TryScaleShapeFromCenter(shape, factor))
            {
                return false;
            }

            TryScaleLineWeight(shape, factor);
            TryScaleThreeDProperties(shape, factor);
            return true;
        }

        /// <summary>以当前几何中心为锚缩放宽高（含组）；直接设宽高失败时改用 ScaleWidth/ScaleHeight，再按同一锚点重算左上角。</summary>
        private static bool TryScaleShapeFromCenter(Microsoft.Office.Interop.PowerPoint.Shape shape, float factor)
        {
            float oldW;
            float oldH;
            try
            {
                oldW = shape.Width;
                oldH = shape.Height;
            }
            catch
            {
                return false;
            }

            // A shape whose width or height is 0.01 pt or less is not scaled at all.
            if (oldW <= 0.01f || oldH <= 0.01f)
            {
                return false;
            }

            // The center is recorded before any change, so both the direct and the fallback path
            // use the same anchor.
            float cx = shape.Left + oldW * 0.5f;
            float cy = shape.Top + oldH * 0.5f;
            float newW = oldW * factor;
            float newH = oldH * factor;

            if (TryApplySizeFromCenter(shape, cx, cy, newW, newH))
            {
                return true;
            }

            // Fallback scaling relative to the current size (msoFalse) from the middle, followed
            // by recentering. The recenter result is ignored, so this path reports success once
            // both Scale calls return.
            try
            {
                TryUnlockAspectRatio(shape);
                dynamic dyn = shape;
                dyn.ScaleWidth(factor, MsoTriStateFalse, MsoScaleFromMiddle);
                dyn.ScaleHeight(factor, MsoTriStateFalse, MsoScaleFromMiddle);
                _ = TryRecenterFromAnchor(shape, cx, cy);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryApplySizeFromCenter(Microsoft.Office.Interop.PowerPoint.Shape shape, float cx, float cy, float newW, float newH)
        {
            try
            {
                // Aspect lock is turned off first, so that setting Width does not also change
                // Height.
                TryUnlockAspectRatio(shape);
                shape.Width = newW;
                shape.Height = newH;
                shape.Left = cx - newW * 0.5f;
                shape.Top = cy - newH * 0.5f;
                return true;
            }
            catch
            {
            }

            // If the direct write threw partway, TrySetSize tries again and the position is
            // recomputed from the original center.
            if (TrySetSize(shape, newW, newH))
            {
                return TryRecenterFromAnchor(shape, cx, cy);
            }

            return false;
        }

        /// <summary>
        /// Places the shape so its current box is centered on the anchor, using whatever width and
        /// height it ended up with.
        /// </summary>
        private static bool TryRecenterFromAnchor(Microsoft.Office.Interop.PowerPoint.Shape shape, float anchorX, float anchorY)
        {
            try
            {
                shape.Left = anchorX - shape.Width * 0.5f;
                shape.Top = anchorY - shape.Height * 0.5f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryUnlockAspectRatio(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic dyn = shape;
                dyn.LockAspectRatio = MsoTriStateFalse;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales only lines whose Visible is not msoFalse, with a floor of 0.25 pt: 0.5 pt at
        /// factor 0.25 gives 0.125, which becomes 0.25.
        /// </summary>
        private static void TryScaleLineWeight(Microsoft.Office.Interop.PowerPoint.Shape shape, float factor)
        {
            try
            {
                dynamic dyn = shape;
                if ((int)dyn.Line.Visible != MsoTriStateFalse)
                {
                    dyn.Line.Weight = Math.Max(0.25f, (float)dyn.Line.Weight * factor);
                }
            }
            catch
            {
            }
        }

        private static void TryScaleThreeDProperties(Microsoft.Office.Interop.PowerPoint.Shape shape, float factor)
        {
            // Shapes without visible 3D are left alone, so scaling never turns 3D on.
            if (!Shape3DSelectionHelper.TryIsThreeDVisible(shape))
            {
                return;
            }

            try
            {
                dynamic td = shape.ThreeD;
                // Z is read together with the old top bevel, so its height above the bevel can be
                // scaled rather than its raw value.
                float oldZ = (float)td.Z;
                float oldBevelTop = (float)td.BevelTopDepth;
                td.Depth = Math.Max(0f, (float)td.Depth * factor);
                ScaleBevel(td, factor);
                float newBevelTop = (float)td.BevelTopDepth;
                // The new Z is the new top bevel plus the scaled old gap. Example: old Z 20, bevel
                // 6, factor 2 gives bevel 12 and Z = 12 + 14 × 2 = 40. The helper then clamps
                // bevel and Z.
                td.Z = newBevelTop + (oldZ - oldBevelTop) * factor;
                ShapeThreeDFormatHelper.TryClampThreeDBevelAndZ(shape);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets absolute width and height, falling back to relative scaling with factors computed
        /// from the current size. Sizes of 0.01 pt or less are refused. Current sizes are floored
        /// at 0.01 so the division cannot be by zero.
        /// </summary>
        private static bool TrySetSize(Microsoft.Office.Interop.PowerPoint.Shape shape, float width, float height)
        {
            if (shape == null || width <= 0.01f || height <= 0.01f)
            {
                return false;
            }

            try
            {
                shape.Width = width;
                shape.Height = height;
                return true;
            }
            catch
            {
            }

            try
            {
                dynamic dyn = shape;
                float currentW = (float)dyn.Width;
                float currentH = (float)dyn.Height;
                float factorW = width / Math.Max(0.01f, currentW);
                float factorH = height / Math.Max(0.01f, currentH);
                // When the two factors differ by less than 0.001, the width factor is used on both
                // axes.
                if (Math.Abs(factorW - factorH) < 0.001f)
                {
                    dyn.ScaleWidth(factorW, MsoTriStateFalse, MsoScaleFromMiddle);
                    dyn.ScaleHeight(factorW, MsoTriStateFalse, MsoScaleFromMiddle);
                }
                else
                {
                    dyn.ScaleWidth(factorW, MsoTriStateFalse, MsoScaleFromMiddle);
                    dyn.ScaleHeight(factorH, MsoTriStateFalse, MsoScaleFromMiddle);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All five values sit in one try, so if a later write fails, the earlier ones stay scaled.
        /// </summary>
        private static void ScaleBevel(dynamic threeD, float factor)
        {
            try
            {
                threeD.BevelTopDepth = Math.Max(0f, (float)threeD.BevelTopDepth * factor);
                threeD.BevelBottomDepth = Math.Max(0f, (float)threeD.BevelBottomDepth * factor);
                threeD.BevelTopInset = Math.Max(0f, (float)threeD.BevelTopInset * factor);
                threeD.BevelBottomInset = Math.Max(0f, (float)threeD.BevelBottomInset * factor);
                threeD.ContourWidth = Math.Max(0f, (float)threeD.ContourWidth * factor);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one invisible rectangle covering the bounding box of all targets, using each
        /// shape's own Left, Top, Width and Height. Example: boxes (0, 0, 50×50) and (100, 20,
        /// 30×100) give a rectangle at (0, 0) sized 130×120. Returns the target count.
        /// </summary>
        private static int ApplyBatchPadding(Slide slide, List<Microsoft.Office.Interop.PowerPoint.Shape> targets)
        {
            // A single shape is rejected; one-shape padding goes through the directional path.
            if (targets.Count < 2)
            {
                throw new InvalidOperationException("批量补位需要至少两个对象。");
            }

            float minLeft = float.MaxValue;
            float minTop = float.MaxValue;
            float maxRight = float.MinValue;
            float maxBottom = float.MinValue;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                minLeft = Math.Min(minLeft, shape.Left);
                minTop = Math.Min(minTop, shape.Top);
                maxRight = Math.Max(maxRight, shape.Left + shape.Width);
                maxBottom = Math.Max(maxBottom, shape.Top + shape.Height);
            }

            float width = maxRight - minLeft;
            float height = maxBottom - minTop;
            if (TryAddTransparentRect(slide, minLeft, minTop, width, height) == null)
            {
                throw new InvalidOperationException("批量补位失败。");
            }

            return targets.Count;
        }

        /// <summary>
        /// Adds a rectangle the same size as the shape, right next to it on the chosen side.
        /// Example: Left 100, Top 50, 80×40 with Up gives a rectangle at (100, 10). An unknown
        /// direction adds nothing and returns false.
        /// </summary>
        private static bool TryAddSinglePadding(Slide slide, Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DPaddingDirection direction)
        {
            float width = shape.Width;
            float height = shape.Height;
            float newLeft;
            float newTop;
            switch (direction)
            {
                case Shape3DPaddingDirection.Up:
                    newLeft = shape.Left;
                    newTop = shape.Top - height;
                    break;
                case Shape3DPaddingDirection.Down:
                    newLeft = shape.Left;
                    newTop = shape.Top + height;
                    break;
                case Shape3DPaddingDirection.Left:
                    newLeft = shape.Left - width;
                    newTop = shape.Top;
                    break;
                case Shape3DPaddingDirection.Right:
                    newLeft = shape.Left + width;
                    newTop = shape.Top;
                    break;
                default:
                    return false;
            }

            Microsoft.Office.Interop.PowerPoint.Shape paddingShape = TryAddTransparentRect(slide, newLeft, newTop, width, height);
            return paddingShape != null;
        }

        /// <summary>
        /// Adds a rectangle autoshape with both fill and outline hidden. Returns null when either
        /// side is 0.01 pt or less, or when any COM call fails.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryAddTransparentRect(Slide slide, float left, float top, float width, float height)
        {
            if (width <= 0.01f || height <= 0.01f)
            {
                return null;
            }

            try
            {
                dynamic dynSlide = slide;
                Microsoft.Office.Interop.PowerPoint.Shape paddingShape = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.AddShape(MsoAutoShapeRectangle, left, top, width, height);
                dynamic dynShape = paddingShape;
                dynShape.Fill.Visible = MsoTriStateFalse;
                dynShape.Line.Visible = MsoTriStateFalse;
                return paddingShape;
            }
            catch
            {
                return null;
            }
        }
    }
}
