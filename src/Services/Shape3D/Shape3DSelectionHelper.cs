/*
 * Turns the PowerPoint selection or a slide's shapes into lists of shapes for the 3D effect tools.
 * The selection entry points first require an active slide and a non-empty selection, throwing
 * InvalidOperationException with a user-facing message otherwise. They then flatten nested groups
 * into leaf shapes, de-duplicating by shape Id. The slide scan instead keeps a group whole when
 * any leaf has 3D visible, and otherwise descends into it. The layer-reorder path picks the
 * multi-selection, a group's direct children or its flattened leaves, and reports when the group
 * should supply a shared orientation. COM reads go through dynamic, and a failed read counts as
 * false.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 特效工具共享的选区 / 设置幻灯片扫描工具。
    /// 输入统一为 <see cref="ShapePictureHelper.CollectSelectedShapes"/> 返回的顶层 shape（可能含嵌套组合），
    /// 本类负责展开到叶子对象并按需过滤。
    /// </summary>
    internal static class Shape3DSelectionHelper
    {
        /// <summary>
        /// Numeric msoGroup value from MsoShapeType, compared with the Type property after it is
        /// read through dynamic and cast to int.
        /// </summary>
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// 读取当前选区，展平嵌套组合到叶子对象，返回可处理的形状列表。
        /// </summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectTargets(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Both out values are discarded, so these callers get only the flattened leaf list.
            bool isSingleGroupSelection;
            Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer;
            return CollectTargets(app, out isSingleGroupSelection, out selectedGroupContainer);
        }

        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectTargets(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out bool isSingleGroupSelection)
        {
            Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer;
            return CollectTargets(app, out isSingleGroupSelection, out selectedGroupContainer);
        }

        /// <summary>
        /// Extended version that exposes the outer group container when the user has exactly
        /// one top-level selection that is a group.
        /// </summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectTargets(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out bool isSingleGroupSelection,
            out Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer)
        {
            // Reset first, so callers see false and null unless the single-group case below
            // matches.
            isSingleGroupSelection = false;
            selectedGroupContainer = null;

            // A null application, window, view or slide all produce the same message.
            if (app == null ||
                ((Microsoft.Office.Interop.PowerPoint._Application)app).ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var selection = ShapePictureHelper.CollectSelectedShapes(app);
            if (selection.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");

            // Only exactly one top-level group sets the flag; two groups, or a group plus a shape,
            // leave it false, although their leaves are still collected.
            if (selection.Count == 1 && TryIsGroup(selection[0]))
            {
                isSingleGroupSelection = true;
                selectedGroupContainer = selection[0];
            }

            var targets = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // Shape Ids already visited, shared across every top-level shape so that a shape
            // reached twice is added once.
            var seen = new HashSet<int>();
            foreach (var top in selection)
                CollectLeafShapes(top, targets, seen);

            // Reached when no leaf was collected at all.
            if (targets.Count == 0)
                throw new InvalidOperationException("选区中没有可处理的对象。");

            return targets;
        }

        /// <summary>
        /// 扫描 <paramref name="slide"/> 上的所有顶层形状，收集需要转换的对象到返回列表。
        /// <list type="bullet">
        ///   <item><description>
        ///   组合：任一叶子对象 3D 可见时整组纳入，否则递归进入其子件逐一判定。
        ///   </description></item>
        ///   <item><description>
        ///   其它形状：仅在 <see cref="TryIsThreeDVisible"/> 为真时纳入。
        ///   </description></item>
        /// </list>
        /// </summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectThreeDSceneTargetsOnSlide(
            Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            var sink = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (slide == null) return sink;
            // If enumerating Shapes throws, the scan stops silently and returns whatever was
            // collected up to that point.
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape topShape in slide.Shapes)
                    CollectThreeDSceneTarget(topShape, sink);
            }
            catch { }
            return sink;
        }

        /// <summary>
        /// 公共方法：从指定组合容器的 <c>GroupItems</c> 递归展平到所有非组合的叶子对象
        /// （与 <c>CollectLeafShapes</c> 同语义，但以一个已知组合容器为起点）。
        /// </summary>
        internal static void CollectLeafShapesFromRoot(
            Microsoft.Office.Interop.PowerPoint.Shape root,
            List<Microsoft.Office.Interop.PowerPoint.Shape> sink)
        {
            if (root == null || sink == null) return;
            // A fresh seen set per call, so de-duplication covers only this root.
            CollectLeafShapes(root, sink, new HashSet<int>());
        }

        /// <summary>公开的 msoGroup 判定（与本类内 TryIsGroup 一致）。</summary>
        internal static bool TryIsGroupShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
            => TryIsGroup(shape);

        /// <summary>
        /// Builds the units for layer reordering. Two or more selected shapes are returned
        /// unchanged with a null source. A single non-group throws. For a single group, it returns
        /// either the direct children or, when there are fewer than two of those, the flattened
        /// leaves, and sets sharedOrientationSource to the group when the children mostly lack
        /// their own orientation.
        /// </summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectLayerReorderUnits(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out Microsoft.Office.Interop.PowerPoint.Shape sharedOrientationSource)
        {
            sharedOrientationSource = null;
            if (app == null ||
                ((Microsoft.Office.Interop.PowerPoint._Application)app).ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var selection = ShapePictureHelper.CollectSelectedShapes(app);
            if (selection == null || selection.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");

            // The multi-selection is returned without flattening, and sharedOrientationSource
            // stays null.
            if (selection.Count >= 2)
                return selection;

            var only = selection[0];
            if (!TryIsGroup(only))
                throw new InvalidOperationException("图层重排需选中至少两个对象（或含 ≥2 子件的组合）。");

            var children = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // A failure while enumerating GroupItems leaves children partial or empty, which can
            // send control to the leaf fallback below.
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in only.GroupItems)
                {
                    if (child != null)
                        children.Add(child);
                }
            }
            catch { }

            // With fewer than two direct children, the group is flattened to its leaves; if that
            // yields two or more, the group itself is always reported as the orientation source.
            if (children.Count < 2)
            {
                var leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                CollectLeafShapesFromRoot(only, leaves);
                if (leaves.Count < 2)
                    throw new InvalidOperationException("组合内可重排对象不足 2 个。");
                sharedOrientationSource = only;
                return leaves;
            }

            // Counts children that carry their own orientation: a 3D pose above tolerance, a spike
            // tag, a nested group, or a ball-and-stick assembly as judged by that helper.
            var orientedLike = 0;
            foreach (var child in children)
            {
                if (HasMeaningfulThreeDPose(child)
                    || SpikeMeshOrbitSync.IsTaggedSpike(child)
                    || TryIsGroup(child)
                    || ShapeThreeDFormatHelper.TryIsBallStickAssembly(child))
                {
                    orientedLike++;
                }
            }

            // An integer form of "at least half are oriented". With 4 children and 2 oriented, 4
            // >= 4 gives null; with 1 oriented, 2 < 4 makes the group the source.
            sharedOrientationSource = orientedLike * 2 >= children.Count ? null : only;
            return children;
        }

        /// <summary>
        /// True only when 3D is visible and the magnitude of RotationX, RotationY, RotationZ or the
        /// 2D Rotation exceeds 0.5; RotationY = -0.3 with everything else zero gives false. Any COM
        /// failure counts as no pose.
        /// </summary>
        private static bool HasMeaningfulThreeDPose(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic td = shape.ThreeD;
                if ((int)td.Visible == 0)
                    return false;
                var rx = Math.Abs((float)td.RotationX);
                var ry = Math.Abs((float)td.RotationY);
                var rz = Math.Abs((float)td.RotationZ);
                var r = Math.Abs(shape.Rotation);
                return rx > 0.5f || ry > 0.5f || rz > 0.5f || r > 0.5f;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryIsGroup(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null) return false;
            try
            {
                // Any failure to read Type, such as on a released COM object, is treated as not a
                // group.
                return (int)((dynamic)shape).Type == MsoShapeGroup;
            }
            catch { return false; }
        }

        /// <summary>
        /// 判定形状的 <c>ThreeD.Visible</c> 是否非 msoFalse；读取失败时返回 false。
        /// </summary>
        internal static bool TryIsThreeDVisible(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // Any nonzero value counts as visible, so msoTrue (-1) passes and msoFalse (0) does
            // not.
            try { return shape != null && (int)((dynamic)shape).ThreeD.Visible != 0; }
            catch { return false; }
        }

        /// <summary>
        /// 确保形状的 <c>ThreeD.Visible = msoTrue</c>；写入失败时静默忽略。
        /// </summary>
        internal static void EnsureThreeDVisible(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // A null shape throws inside the try and is ignored like any other write failure.
            try
            {
                dynamic td = shape.ThreeD;
                td.Visible = -1; // msoTrue
            }
            catch { }
        }

        private static void CollectLeafShapes(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            List<Microsoft.Office.Interop.PowerPoint.Shape> sink,
            HashSet<int> seen)
        {
            // seen.Add returns false for a repeated Id, which stops duplicates and also cycles;
            // group Ids are recorded as well as leaf Ids.
            if (shape == null || !seen.Add(shape.Id)) return;

            // If reading Type or GroupItems throws, the shape falls through and is added as a
            // leaf. A failure partway through the children keeps the children already added and
            // then adds the group too.
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape child in shape.GroupItems)
                        CollectLeafShapes(child, sink, seen);
                    return;
                }
            }
            catch { }

            sink.Add(shape);
        }

        /// <summary>
        /// 设置幻灯片收集路径：
        /// 组合中任一叶子对象 3D 可见时整组作为一个调整单元纳入，否则递归处理其子件；
        /// 其它形状仅在 3D 可见时纳入。
        /// </summary>
        private static void CollectThreeDSceneTarget(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            List<Microsoft.Office.Interop.PowerPoint.Shape> sink)
        {
            if (shape == null) return;
            // The leaf check covers every nested level, so an outer group is added whole when any
            // deeply nested leaf has 3D, and its subgroups are then not visited separately.
            if (TryIsGroup(shape))
            {
                if (TryGroupHasThreeDVisible(shape))
                    sink.Add(shape);
                else
                {
                    try
                    {
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape child in shape.GroupItems)
                            CollectThreeDSceneTarget(child, sink);
                    }
                    catch { }
                }
                return;
            }

            // Non-group shapes are added only when ThreeD.Visible reads as nonzero.
            if (TryIsThreeDVisible(shape))
                sink.Add(shape);
        }

        /// <summary>
        /// Flattens the group with its own seen set and returns at the first visible leaf; leaves
        /// whose 3D state cannot be read count as not visible.
        /// </summary>
        private static bool TryGroupHasThreeDVisible(Microsoft.Office.Interop.PowerPoint.Shape group)
        {
            var leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            CollectLeafShapesFromRoot(group, leaves);
            foreach (var leaf in leaves)
                if (TryIsThreeDVisible(leaf))
                    return true;
            return false;
        }
    }
}
