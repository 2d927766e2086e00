/*
 * Breaks an imported vector picture on a PowerPoint slide into smaller shapes through COM Ungroup
 * calls. BreakApartImportLikeManual ungroups one level, while BreakApartToEditableShapes ungroups
 * layer after layer until a pass changes nothing or the pass limit is reached. If a pass yields
 * mostly wide, thin horizontal pieces, the pieces are regrouped back into the previous layer's
 * groupings. Every Ungroup call goes through TryUngroupOnce, which first asks CanAttemptUngroup
 * and turns any COM failure into a false result so the caller keeps the shape unchanged. Shape
 * types are read through dynamic as integers, and a failed read counts as "not this type".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 矢量导入后的分解策略：默认沿用图片布局「打散一次」；可选彻底拆到基本图元。
    /// </summary>
    internal static class EmfBreakApartService
    {
        /// <summary>
        /// These values are compared against the integer Type property, which is read dynamically
        /// in IsGroup, CanAttemptUngroup and the band check.
        /// </summary>
        private const int MsoGroupType = 6;
        /// <summary>
        /// Each pass ungroups every shape in the current layer once, so nesting deeper than this
        /// many levels stays grouped in the returned list.
        /// </summary>
        private const int MaxUngroupPasses = 12;
        private const int MsoFreeformType = 5;
        private const int MsoAutoShapeType = 1;
        private const int MsoPictureType = 13;
        private const int MsoPlaceholderType = 14;
        private const int MsoScriptAnchorType = 18;

        /// <summary>
        /// 贴近图片导入：EMF = 一张（链接）图 → 打散一次为多个矢量图元 → 整体参与排列/尺寸（与 USER_MANUAL 一致）。
        /// 不可分解的单图仍保留整图。
        /// </summary>
        public static List<Microsoft.Office.Interop.PowerPoint.Shape> BreakApartImportLikeManual(
            Microsoft.Office.Interop.PowerPoint.Shape importedEmf)
        {
            if (importedEmf == null)
            {
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            }

            // A failed or empty ungroup falls through to return the original shape alone, so any
            // non-null input yields at least one shape.
            if (TryUngroupOnce(importedEmf, out List<Microsoft.Office.Interop.PowerPoint.Shape> children)
                && children.Count > 0)
            {
                return children;
            }

            return new List<Microsoft.Office.Interop.PowerPoint.Shape> { importedEmf };
        }

        /// <summary>
        /// 循环 Ungroup 直到没有可拆的形状；若某一轮拆开后出现大量细横条填充，则退回上一轮的结果。
        /// </summary>
        public static List<Microsoft.Office.Interop.PowerPoint.Shape> BreakApartToEditableShapes(
            Microsoft.Office.Interop.PowerPoint.Shape importedEmf)
        {
            if (importedEmf == null)
            {
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            }

            // The layer starts as the single imported shape, and each pass replaces it with what
            // its shapes ungrouped into.
            var currentLayer = new List<Microsoft.Office.Interop.PowerPoint.Shape> { importedEmf };
            for (int pass = 0; pass < MaxUngroupPasses; pass++)
            {
                var nextLayer = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                // Holds one entry per shape of the current layer, in the same order: either its
                // children or the shape itself. This lets the fallback rebuild the previous
                // layer's grouping.
                var piecesPerShape = new List<List<Microsoft.Office.Interop.PowerPoint.Shape>>();
                bool changed = false;
                foreach (var shape in currentLayer)
                {
                    // Shapes that cannot be ungrouped are carried into the next layer unchanged as
                    // single-piece entries.
                    if (!TryUngroupOnce(shape, out List<Microsoft.Office.Interop.PowerPoint.Shape> children))
                    {
                        nextLayer.Add(shape);
                        piecesPerShape.Add(new List<Microsoft.Office.Interop.PowerPoint.Shape> { shape });
                        continue;
                    }

                    changed = true;
                    nextLayer.AddRange(children);
                    piecesPerShape.Add(children);
                }

                // Only checked after a pass that changed something, and the pieces are regrouped
                // into the previous layer's groupings so the strip-like split is not kept.
                if (changed && HasExcessiveThinHorizontalFillBands(nextLayer))
                {
                    try
                    {
                        // Single-piece entries come back as they are and multi-piece entries are
                        // grouped again; if any regroup throws, the flat split layer is returned
                        // instead.
                        return piecesPerShape.Select(RegroupPieces).ToList();
                    }
                    catch
                    {
                        return nextLayer;
                    }
                }

                currentLayer = nextLayer;
                // The layer is assigned before the check, so breaking here returns the same shapes
                // the pass kept.
                if (!changed)
                {
                    break;
                }
            }

            return currentLayer;
        }

        /// <summary>
        /// Exposes the private group test to other internal code with the same failure-as-false
        /// behaviour.
        /// </summary>
        internal static bool IsGroupShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
            => IsGroup(shape);

        /// <summary>
        /// Finds each piece's 1-based position among its parent's Shapes by matching Id, then
        /// groups that Range. For example, with slide Ids [5, 9, 12] and pieces with Ids 9 and 12,
        /// the indices are [2, 3].
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape RegroupPieces(
            List<Microsoft.Office.Interop.PowerPoint.Shape> pieces)
        {
            if (pieces.Count == 1)
            {
                return pieces[0];
            }

            dynamic slideShapes = ((dynamic)pieces[0]).Parent.Shapes;
            var ids = new List<int>();
            foreach (Microsoft.Office.Interop.PowerPoint.Shape s in slideShapes)
            {
                ids.Add(s.Id);
            }

            int[] indices = pieces.Select(p => ids.IndexOf(p.Id) + 1).ToArray();
            return (Microsoft.Office.Interop.PowerPoint.Shape)slideShapes.Range(indices).Group();
        }

        /// <summary>
        /// Returns true only when at least 10 shapes are given, at least 10 of them are freeform or
        /// autoshape pieces at least 12 wide and 0.5 high, and at least half of those are thin. A
        /// piece is thin when its height is at most max(3, 7% of its width): a width of 100 allows
        /// up to 7, and with 20 wide pieces, 10 thin ones are enough.
        /// </summary>
        private static bool HasExcessiveThinHorizontalFillBands(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count < 10)
            {
                return false;
            }

            int fillLikeCount = 0;
            int wideCount = 0;
            foreach (var shape in shapes)
            {
                // A shape whose type or size cannot be read is skipped and counts toward neither
                // total.
                try
                {
                    dynamic dyn = shape;
                    int type = (int)dyn.Type;
                    if (type != MsoFreeformType && type != MsoAutoShapeType)
                    {
                        continue;
                    }

                    double width = (double)dyn.Width;
                    double height = (double)dyn.Height;
                    if (width < 12d || height < 0.5)
                    {
                        continue;
                    }

                    wideCount++;
                    if (height <= Math.Max(3d, width * 0.07))
                    {
                        fillLikeCount++;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            if (wideCount < 10)
            {
                return false;
            }

            return fillLikeCount * 2 >= wideCount;
        }

        /// <summary>
        /// The children list is always non-null; it is empty whenever the result is false.
        /// </summary>
        private static bool TryUngroupOnce(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> children)
        {
            children = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (shape == null)
            {
                return false;
            }

            if (!CanAttemptUngroup(shape))
            {
                return false;
            }

            try
            {
                var range = shape.Ungroup();
                // A null range counts as zero children and reports failure.
                int total = range?.Count ?? 0;
                if (total < 1)
                {
                    return false;
                }

                // PowerPoint UI 索引从 1 开始；0 会抛 0x80020003 (DISP_E_BADINDEX)
                for (int j = 1; j <= total; j++)
                {
                    children.Add(range[j]);
                }

                return children.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 已是组合，或为图片/占位符等可能内含矢量内容的形状时才尝试 Ungroup，
        /// 避免对不可分解的形状反复调用 Ungroup 抛出 COM 异常。
        /// </summary>
        private static bool CanAttemptUngroup(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                if (IsGroup(shape))
                {
                    return true;
                }

                dynamic dyn = shape;
                int type = (int)dyn.Type;
                return type == MsoPictureType
                    || type == MsoScriptAnchorType
                    || type == MsoPlaceholderType;
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Any failure reading the type is treated as not a group.
        /// </summary>
        private static bool IsGroup(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                return (int)((dynamic)shape).Type == MsoGroupType;
            }
            catch
            {
                return false;
            }
        }
    }
}
