/*
 * Applies a list of hex colors to the current PowerPoint selection, cycling through the list, and
 * samples colors back out of the selection. Solid mode expands groups into leaf shapes and writes
 * fill (and optionally line) colors itself, while hue-shift mode hands each top-level selected
 * shape to a recoloring service. Shape properties are read and written through dynamic COM calls,
 * and most failures are swallowed per shape, so one bad shape does not stop the rest. Both apply
 * paths validate input and throw before changing anything, then start an undo entry before the
 * first write.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.ColorTools;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>将配色方案应用到选中的形状，按顺序循环分配方案中的颜色。
    /// Apply 按 mode 决定策略：
    ///   SolidFill            纯色覆盖
    ///   HueShiftPreserveGradient 将形状换到目标颜色的色相系</summary>
    internal static class ColorSchemeApplier
    {
        /// <summary>
        /// Compared against a shape's Type to decide whether to recurse into its group items.
        /// </summary>
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// Uses the same leaf collection as solid apply, so the count matches how many shapes that
        /// path would touch; a null app yields 0 instead of throwing.
        /// </summary>
        internal static int CountFillableLeaves(Application app)
        {
            if (app == null) return 0;
            return CollectFillableLeaves(app).Count;
        }

        internal static int ApplyToSelection(Application app, IList<string> hexColors, bool applyLine, ColorSchemeApplyMode mode = ColorSchemeApplyMode.SolidFill)
        {
            // The hue-shift path ignores applyLine.
            if (mode == ColorSchemeApplyMode.HueShiftPreserveGradient)
            {
                return ApplyHueShiftToSelection(app, hexColors);
            }

            return ApplySolidToSelection(app, hexColors, applyLine);
        }

        /// <summary>
        /// Returns the number of leaves visited, not the number whose color write succeeded,
        /// because TryApplyRgb hides failures.
        /// </summary>
        internal static int ApplySolidToSelection(Application app, IList<string> hexColors, bool applyLine)
        {
            if (app == null) throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            if (hexColors == null || hexColors.Count == 0) throw new InvalidOperationException("收藏夹为空，无法应用。");
            var shapes = CollectFillableLeaves(app);
            if (shapes.Count == 0) throw new InvalidOperationException("请先选中至少一个可填充的形状。");

            // Called once after all checks pass, so a failed validation leaves no undo entry
            // behind.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            for (int i = 0; i < shapes.Count; i++)
            {
                // Colors repeat by index modulo the list length: with 5 shapes and colors A, B the
                // shapes get A, B, A, B, A.
                var hex = hexColors[i % hexColors.Count];
                int ole = ColorCore.HexToOle(hex);
                TryApplyRgb(shapes[i], ole, applyLine);
            }
            return shapes.Count;
        }

        internal static int ApplyHueShiftToSelection(Application app, IList<string> hexColors)
        {
            if (app == null) throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            if (hexColors == null || hexColors.Count == 0) throw new InvalidOperationException("收藏夹为空，无法应用。");
            // Unlike solid mode, groups are not expanded here; each selected shape, group or not,
            // is passed whole to the recoloring service and takes one color.
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count == 0) throw new InvalidOperationException("请先选中至少一个可填充的形状。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int done = 0;
            for (int i = 0; i < shapes.Count; i++)
            {
                var hex = hexColors[i % hexColors.Count];
                int targetOle = ColorCore.HexToOle(hex);
                // Only shapes the service reports as shifted count toward the result.
                if (SchematicAssetHueRecolorService.TryShiftToHueFamily(shapes[i], targetOle))
                {
                    done++;
                }
            }

            // Throws only when no shape succeeded; partial success returns the smaller count.
            if (done == 0) throw new InvalidOperationException("未能对选区完成色相换系。请确认形状含可旋转的彩色填充或渐变。");
            return done;
        }

        /// <summary>从选中形状收集颜色（递归取组内所有叶子，只取可见的填充与线条），返回 hex 列表（最多 maxColors 个）。</summary>
        internal static List<string> SampleFromSelection(Application app, int maxColors = 12)
        {
            if (app == null) throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count == 0) throw new InvalidOperationException("请先选中至少一个形状。");

            // Case-insensitive comparison treats two hex strings that differ only in letter case
            // as the same color.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var shape in shapes)
            {
                CollectShapeColors(shape, seen, maxColors);
            }

            var list = new List<string>();
            foreach (var hex in seen)
            {
                list.Add(ColorSchemeColorUtils.NormalizeHex(hex));
                // Caps the result because the set itself can exceed maxColors.
                if (list.Count >= maxColors) break;
            }
            return list;
        }

        private static void CollectShapeColors(Shape shape, HashSet<string> set, int maxColors)
        {
            // The limit is checked only on entry, so one leaf can add both fill and line after the
            // set reaches maxColors minus one: at 11 of 12, a leaf adding two colors makes 13,
            // trimmed later to 12.
            if (shape == null || set.Count >= maxColors) return;

            if (TryIsGroup(shape))
            {
                try
                {
                    var grp = (dynamic)shape;
                    // GroupItems is indexed from 1, as COM collections are.
                    for (int i = 1; i <= (int)grp.GroupItems.Count; i++)
                    {
                        CollectShapeColors((Shape)grp.GroupItems[i], set, maxColors);
                    }
                }
                catch { }
                return;
            }

            TryAddFillOrLine(shape, set);
        }

        private static void TryAddFillOrLine(Shape shape, HashSet<string> set)
        {
            try
            {
                dynamic fill = (dynamic)shape;
                // -1 is the Office true value; only visible fills contribute, and a gradient
                // contributes only its ForeColor.
                if ((int)fill.Fill.Visible == -1)
                {
                    set.Add(ColorCore.OleToHex((int)((dynamic)fill.Fill.ForeColor).RGB));
                }
            }
            catch { }
            try
            {
                dynamic line = (dynamic)shape;
                if ((int)line.Line.Visible == -1)
                {
                    set.Add(ColorCore.OleToHex((int)((dynamic)line.Line.ForeColor).RGB));
                }
            }
            catch { }
        }

        /// <summary>收集选区内所有可填充的叶子形状；组内自动展开。</summary>
        private static List<Shape> CollectFillableLeaves(Application app)
        {
            var roots = ShapePictureHelper.CollectSelectedShapes(app);
            var list = new List<Shape>();
            // Deduplicating by shape Id stops a shape from being colored twice when it is reached
            // more than once; if Id cannot be read, the shape is still processed.
            var seen = new HashSet<int>();
            foreach (var root in roots)
            {
                CollectFillableLeaves(root, list, seen);
            }
            return list;
        }

        private static void CollectFillableLeaves(Shape shape, List<Shape> list, HashSet<int> seen)
        {
            if (shape == null) return;
            try
            {
                if (!seen.Add(shape.Id)) return;
            }
            catch { }

            // Groups themselves are never added, only their leaves.
            if (TryIsGroup(shape))
            {
                try
                {
                    dynamic grp = (dynamic)shape;
                    for (int i = 1; i <= (int)grp.GroupItems.Count; i++)
                    {
                        CollectFillableLeaves((Shape)grp.GroupItems[i], list, seen);
                    }
                }
                catch { }
                return;
            }
            list.Add(shape);
        }

        /// <summary>将填充设为可见并写入单色；applyLine 时线条同样设为可见并写入该颜色。</summary>
        private static void TryApplyRgb(Shape shape, int oleRgb, bool applyLine)
        {
            try
            {
                dynamic fill = (dynamic)shape;
                // Visibility is set first so a shape with no fill becomes filled with the new
                // color; fill and line sit in separate try blocks so a failure in one does not
                // skip the other.
                fill.Fill.Visible = -1;
                fill.Fill.ForeColor.RGB = oleRgb;
            }
            catch { }
            if (!applyLine) return;
            try
            {
                dynamic line = (dynamic)shape;
                line.Line.Visible = -1;
                line.Line.ForeColor.RGB = oleRgb;
            }
            catch { }
        }

        /// <summary>
        /// Any error reading Type counts as not a group, so such a shape is treated as a leaf.
        /// </summary>
        private static bool TryIsGroup(Shape shape)
        {
            try
            {
                dynamic d = shape;
                return (int)d.Type == MsoShapeGroup;
            }
            catch { return false; }
        }
    }
}
