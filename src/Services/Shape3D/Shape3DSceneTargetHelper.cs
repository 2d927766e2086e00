/*
 * Decides which PowerPoint shapes a 3D scene operation works on, and builds the text and signature
 * that describe the current selection. CollectApplyTargets chooses between the eligible shapes on
 * the current slide, the primary selection, and Shape3DSelectionHelper's selection targets. When a
 * whole group is selected, ExpandToWritableLeaves walks GroupItems recursively to its leaf shapes.
 * TryGetPrimaryShape, DescribePrimaryTarget and TryGetSelectionSignature all start from
 * CollectPrimarySelectedShapes. COM property reads are guarded, and a failed read falls back to a
 * simpler result.
 */
using Microsoft.Office.Interop.PowerPoint;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DSceneTargetHelper
    {
        /// <summary>
        /// These are compared through late-bound reads of Shape.Type and AutoShapeType in
        /// TryIsGroup and TryIsOval.
        /// </summary>
        private const int MsoShapeGroup = 6;
        private const int MsoAutoShape = 1;
        private const int MsoShapeOval = 9;

        internal static List<Shape> CollectApplyTargets(
            Application app,
            Shape3DSceneApplyScope scope,
            Shape3DSceneApplyTarget target)
        {
            // Scope is checked first: with CurrentSlide the target argument is ignored.
            if (scope == Shape3DSceneApplyScope.CurrentSlide)
            {
                // The null-conditional chain turns a missing app, window, view or slide into null,
                // and that raises the "open a slide" error.
                Slide slide = app?.ActiveWindow?.View?.Slide as Slide;
                if (slide == null)
                    throw new System.InvalidOperationException("请先打开幻灯片。");

                return Shape3DSelectionHelper.CollectThreeDSceneTargetsOnSlide(slide);
            }

            if (target == Shape3DSceneApplyTarget.PrimarySelection)
                return CollectPrimarySelectedShapes(app);

            // Any target other than PrimarySelection uses Shape3DSelectionHelper.CollectTargets.
            return Shape3DSelectionHelper.CollectTargets(app);
        }

        /// <summary>当前选择对象（含单个组合），不列出组内子项。</summary>
        internal static List<Shape> CollectPrimarySelectedShapes(Application app)
        {
            return ShapePictureHelper.CollectPrimarySelectedShapes(app);
        }

        internal static bool IsGroupSubSelection(Application app)
        {
            return ShapePictureHelper.HasChildShapeRangeSelection(app);
        }

        /// <summary>三维场景「组合单选」时展开可写的叶子对象；组合整体 ThreeD 常被正确设置所忽略。</summary>
        internal static List<Shape> ExpandToWritableLeaves(Shape shape)
        {
            var result = new List<Shape>();
            if (shape == null)
                return result;

            // A non-group shape, or one whose type cannot be read, is returned alone.
            if (!TryIsGroup(shape))
            {
                result.Add(shape);
                return result;
            }

            // The seen set holds Shape.Id values, so a shape id is visited at most once per
            // expansion.
            CollectLeafShapesRecursive(shape, result, new HashSet<int>());
            // A group that yields no leaves falls back to the group itself, so any non-null input
            // returns at least one shape.
            if (result.Count == 0)
                result.Add(shape);
            return result;
        }

        internal static Shape TryGetPrimaryShape(Application app)
        {
            List<Shape> primary = CollectPrimarySelectedShapes(app);
            if (primary.Count > 0)
            {
                Shape first = primary[0];
                // When the whole group is selected, rather than shapes inside it, the first leaf
                // with visible 3D is preferred, then the first leaf, then the group.
                if (TryIsGroup(first) && !IsGroupSubSelection(app))
                {
                    var leaves = ExpandToWritableLeaves(first);
                    Shape threeD = FindFirstThreeDShape(leaves);
                    if (threeD != null)
                        return threeD;
                    return leaves.Count > 0 ? leaves[0] : first;
                }

                // With several shapes, or a selection inside a group, the first shape with visible
                // 3D is preferred.
                return FindFirstThreeDShape(primary) ?? primary[0];
            }

            // With no primary selection, it falls back to CollectTargets; if that throws, there is
            // no shape.
            try
            {
                List<Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
                return FindFirstThreeDShape(targets) ?? (targets.Count > 0 ? targets[0] : null);
            }
            catch
            {
                return null;
            }
        }

        internal static string DescribePrimaryTarget(Application app)
        {
            List<Shape> primary = CollectPrimarySelectedShapes(app);
            if (primary.Count == 0)
                return "（请在幻灯片上选中对象）";

            bool groupSub = IsGroupSubSelection(app);
            if (primary.Count == 1)
            {
                // A single group selected as a whole is described by its name and leaf count, for
                // example "组合 · G（组内 4 个；…）".
                if (TryIsGroup(primary[0]) && !groupSub)
                {
                    List<Shape> leaves = ExpandToWritableLeaves(primary[0]);
                    try
                    {
                        return string.Format(
                            CultureInfo.CurrentCulture,
                            "组合 · {0}（组内 {1} 个；点选组内一球或双击进入组合）",
                            primary[0].Name,
                            leaves.Count);
                    }
                    catch
                    {
                        // Reached if reading the group's Name throws; the same text is used
                        // without the name.
                        return "组合（组内 " + leaves.Count + " 个；点选组内一球或双击进入组合）";
                    }
                }

                string single = DescribeShape(primary[0]);
                return groupSub ? "组内单选 · " + single : single;
            }

            // With several shapes: the count and up to three short labels. For example, 5 shapes
            // give "5 个对象：球体、椭圆、形状…".
            var sb = new StringBuilder();
            sb.Append(primary.Count);
            sb.Append(" 个对象：");
            for (int i = 0; i < primary.Count && i < 3; i++)
            {
                if (i > 0)
                    sb.Append("、");

                sb.Append(DescribeShapeShort(primary[i]));
            }

            if (primary.Count > 3)
                sb.Append("…");

            return sb.ToString();
        }

        /// <summary>用于检测选区是否变化（避免仅定时刷新时吸附）。</summary>
        internal static bool TryGetSelectionSignature(Application app, out string signature)
        {
            // Nothing selected gives an empty signature and false.
            signature = string.Empty;
            List<Shape> primary = CollectPrimarySelectedShapes(app);
            if (primary.Count == 0)
                return false;

            var ids = new List<string>(primary.Count);
            foreach (Shape shape in primary)
            {
                try
                {
                    // Each entry is "Id:Name"; a shape whose properties cannot be read adds "?".
                    ids.Add(shape.Id + ":" + shape.Name);
                }
                catch
                {
                    ids.Add("?");
                }
            }

            // The ordinal sort makes the signature independent of selection order. For example,
            // ids 7 and 12 always give "12:A|7:B", because '1' sorts before '7'.
            ids.Sort(System.StringComparer.Ordinal);
            signature = string.Join("|", ids);
            return true;
        }

        private static string DescribeShape(Shape shape)
        {
            if (shape == null)
                return "（未知对象）";

            try
            {
                // If Name cannot be read, only the short label is returned.
                return DescribeShapeShort(shape) + " · " + shape.Name;
            }
            catch
            {
                return DescribeShapeShort(shape);
            }
        }

        private static string DescribeShapeShort(Shape shape)
        {
            if (shape == null)
                return "对象";

            try
            {
                if (TryIsGroup(shape))
                    return "组合";

                // An oval with visible 3D is labelled as a sphere; without 3D, as an ellipse.
                if (TryIsOval(shape))
                    return Shape3DSelectionHelper.TryIsThreeDVisible(shape) ? "球体" : "椭圆";

                return Shape3DSelectionHelper.TryIsThreeDVisible(shape) ? "三维形状" : "形状";
            }
            catch
            {
                return "形状";
            }
        }

        private static bool TryIsGroup(Shape shape)
        {
            try
            {
                // A late-bound read through dynamic; any exception counts as not a group.
                return (int)((dynamic)shape).Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryIsOval(Shape shape)
        {
            try
            {
                dynamic comShape = shape;
                return (int)comShape.Type == MsoAutoShape && (int)comShape.AutoShapeType == MsoShapeOval;
            }
            catch
            {
                return false;
            }
        }

        private static Shape FindFirstThreeDShape(IList<Shape> shapes)
        {
            foreach (Shape shape in shapes)
            {
                if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                    return shape;
            }

            // When no shape has visible 3D, the first shape is returned; null comes back only for
            // an empty list.
            return shapes.Count > 0 ? shapes[0] : null;
        }

        private static void CollectLeafShapesRecursive(Shape shape, List<Shape> sink, HashSet<int> seen)
        {
            if (shape == null || !seen.Add(shape.Id))
                return;

            try
            {
                if (TryIsGroup(shape))
                {
                    // Recurses into each child and returns, so the group itself is not added as a
                    // leaf.
                    foreach (Shape child in shape.GroupItems)
                        CollectLeafShapesRecursive(child, sink, seen);
                    return;
                }
            }
            catch
            {
            }

            // Reached for non-groups, or when the group check or the child walk throws; in that
            // case the shape itself is added.
            sink.Add(shape);
        }
    }
}
