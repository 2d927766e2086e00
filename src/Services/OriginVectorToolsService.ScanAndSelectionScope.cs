/*
 * Gathers shapes for preflight checks and for work scoped to the current selection.
 * FlattenSlideShapes passes each top-level slide shape through FlattenShape into one flat list,
 * and the line-width check filters that list. CollectShapesInSelectionScope widens each selected
 * shape to its enclosing group. It deduplicates by shape Id through one shared seen set. Report
 * detail lists are capped and deduplicated by AddLimitedDetail. COM errors on single shapes are
 * swallowed, so one unreadable shape does not stop a scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {
        /// <summary>OK 体检：只收集线宽 &lt; minPt 的可见线条（名称 + 线宽）。</summary>
        private static List<string> CollectLineWidthsBelowThreshold(Slide slide, double minPt)
        {
            var list = new List<string>();
            foreach (var shape in FlattenSlideShapes(slide))
            {
                if (!IsLineLikeShape(shape)) continue;
                try
                {
                    dynamic ln = ((dynamic)shape).Line;
                    // Hidden lines are skipped. Any failure reading Line or Weight falls into the
                    // empty catch, and the shape is ignored.
                    if (ln == null || (int)ln.Visible != MsoTrue) continue;
                    double w = Convert.ToDouble(ln.Weight, System.Globalization.CultureInfo.CurrentCulture);
                    // Zero weights are excluded, and 0.01 of tolerance applies: with minPt 1, a
                    // weight of 0.98 is reported (0.99 < 1) but 0.995 is not (1.005 is not below
                    // 1).
                    if (w > 0 && w + 0.01 < minPt)
                        AddLimitedDetail(list, $"{PreflightShapeRef(shape)} ({w:0.##} pt)");
                }
                catch { }
            }
            return list;
        }

        /// <summary>平铺幻灯片上的全部形状（含组内形状）。</summary>
        private static List<Shape> FlattenSlideShapes(Slide slide)
        {
            var list = new List<Shape>();
            if (slide == null) return list;
            try
            {
                // PowerPoint collections are 1-based. If an exception occurs mid-loop, the shapes
                // collected so far are still returned.
                for (int i = 1; i <= slide.Shapes.Count; i++)
                    FlattenShape(slide.Shapes[i], list);
            }
            catch { }
            return list;
        }

        /// <summary>判断单组是否已被本规则整组统一字号（通过标记 Tag）。</summary>
        private static bool HasGroupScaleFontTag(Shape shape)
        {
            if (shape == null) return false;
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    // Only the tag name is compared, ignoring case. The tag's value is never read.
                    if (string.Equals(shape.Tags.Name(i), TagGroupScaleFont, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>整组下递归是否存在带文字的形状。</summary>
        private static bool GroupContainsEditableText(Shape group)
        {
            var leaves = new List<Shape>();
            FlattenShape(group, leaves);
            return leaves.Any(HasEditableText);
        }

        /// <summary>用于体检清单的简短标识：名称；名称不可读时返回 "?"。</summary>
        private static string PreflightShapeRef(Shape shape)
        {
            // Reading Name through COM can throw, so both null and an exception yield "?".
            try { return shape?.Name ?? "?"; }
            catch { return "?"; }
        }

        /// <summary>清单最多保留前 MaxPreflightDetailItems 项，且不重复。</summary>
        private static void AddLimitedDetail(ICollection<string> list, string item)
        {
            if (list == null || string.IsNullOrEmpty(item)) return;
            // Once the cap is reached, further items are dropped without notice.
            if (list.Count >= MaxPreflightDetailItems) return;
            // The duplicate check applies only when the collection is a List<string>.
            var l = list as List<string>;
            if (l != null && l.Contains(item)) return;
            list.Add(item);
        }

        /// <summary>
        /// 选中范围内要处理的形状列表：组合（或选中形状所在的组合）展开为组内形状，其余形状按 Id 去重加入。
        /// </summary>
        public static List<Shape> CollectShapesInSelectionScope(Application app)
        {
            var list = new List<Shape>();
            var seen = new HashSet<int>();
            // With nothing selected, the result is an empty list.
            var roots = ShapePictureHelper.CollectSelectedShapes(app);
            if (roots.Count == 0) return list;

            foreach (Shape sh in roots)
            {
                if (IsGroup(sh))
                {
                    CollectGroupItemsRecursive(sh, list, seen);
                }
                else
                {
                    Shape pg = null;
                    // If reading ParentGroup throws, pg stays null and the shape is handled as a
                    // standalone shape.
                    try { pg = sh.ParentGroup; } catch { }
                    // Selecting one member of a group brings in that group's whole contents.
                    if (pg != null)
                        CollectGroupItemsRecursive(pg, list, seen);
                    else
                        AddShapeUnique(sh, list, seen);
                }
            }

            return list;
        }

        private static void AddShapeUnique(Shape shape, List<Shape> list, HashSet<int> seen)
        {
            if (shape == null) return;
            try
            {
                // HashSet.Add returns false for an Id already seen, so a shape reached both
                // directly and through a group is listed once. If reading Id throws, the shape is
                // skipped.
                if (seen.Add(shape.Id))
                    list.Add(shape);
            }
            catch { }
        }
    }
}
