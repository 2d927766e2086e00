/*
 * Repositions two or more primary-selected PowerPoint shapes along one axis. It can pack them edge
 * to edge, step each shape's leading edge to the previous shape's midpoint, or space centers
 * evenly between the two ends. Apply collects the selection and picks an order: the selection
 * order when Shift is held, otherwise a geometric sort chosen per mode. It calls
 * GroupScaleFontSyncService before any move, dispatches to one layout routine and returns the
 * shape count. Each routine leaves the first shape in place and changes only Left or Top of the
 * others. Geometry is read through helpers that treat a null shape as zero-sized at the origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 对象边缘对齐：按选择趋势拼接、相邻上/下或左/右中点接触；中心等距分布。
    /// </summary>
    internal static class ShapeEdgeAlignService
    {
        internal static int Apply(Application app, ShapeEdgeAlignMode mode)
        {
            List<Shape> shapes = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            // With fewer than two shapes there is nothing to align against, so it throws before
            // anything is changed.
            if (shapes.Count < 2)
                throw new InvalidOperationException("请多选至少两个对象。");

            // 按住 Shift 表示严格按当前多选顺序；普通按钮默认使用几何位置重排。
            bool useSelectionOrder = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
            // The first shape in the resulting list is the anchor that never moves, so the sort
            // decides which shape stays put.
            List<Shape> ordered = useSelectionOrder ? shapes : SortByMode(shapes, mode);

            // This runs once, before the switch, so every move made by the chosen routine comes
            // after it.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            switch (mode)
            {
                case ShapeEdgeAlignMode.PackLeft:
                    PackHorizontal(ordered, false);
                    break;
                case ShapeEdgeAlignMode.PackRight:
                    PackHorizontal(ordered, true);
                    break;
                case ShapeEdgeAlignMode.PackTop:
                    PackVertical(ordered, true);
                    break;
                case ShapeEdgeAlignMode.PackBottom:
                    PackVertical(ordered, false);
                    break;
                case ShapeEdgeAlignMode.MiddleHorizontal:
                    AlignMiddleHorizontal(ordered);
                    break;
                case ShapeEdgeAlignMode.MiddleVertical:
                    AlignMiddleVertical(ordered);
                    break;
                case ShapeEdgeAlignMode.DistributeCenterHorizontal:
                    DistributeCenters(ordered, true, useSelectionOrder);
                    break;
                case ShapeEdgeAlignMode.DistributeCenterVertical:
                    DistributeCenters(ordered, false, useSelectionOrder);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }

            // Returns the full count, anchor included, even when DistributeCenters returns early
            // because both ends share a center.
            return ordered.Count;
        }

        /// <summary>
        /// Puts the anchor first as the shape farthest toward the pack direction: smallest Left for
        /// PackLeft, largest right edge for PackRight, and likewise vertically. OrderBy is stable,
        /// so ties keep their selection order.
        /// </summary>
        private static List<Shape> SortByMode(IReadOnlyList<Shape> shapes, ShapeEdgeAlignMode mode)
        {
            switch (mode)
            {
                case ShapeEdgeAlignMode.PackLeft:
                case ShapeEdgeAlignMode.MiddleHorizontal:
                    return shapes.OrderBy(s => ReadLeft(s)).ToList();
                case ShapeEdgeAlignMode.PackRight:
                    return shapes.OrderByDescending(s => ReadRight(s)).ToList();
                case ShapeEdgeAlignMode.PackTop:
                case ShapeEdgeAlignMode.MiddleVertical:
                    return shapes.OrderBy(s => ReadTop(s)).ToList();
                case ShapeEdgeAlignMode.PackBottom:
                    return shapes.OrderByDescending(s => ReadBottom(s)).ToList();
                case ShapeEdgeAlignMode.DistributeCenterHorizontal:
                    return shapes.OrderBy(s => ReadCenterX(s)).ToList();
                case ShapeEdgeAlignMode.DistributeCenterVertical:
                    return shapes.OrderBy(s => ReadCenterY(s)).ToList();
                default:
                    return shapes.ToList();
            }
        }

        /// <summary>首尾相接，不重叠；PackRight 以最右为起点向左摆放。</summary>
        private static void PackHorizontal(IReadOnlyList<Shape> ordered, bool packRight)
        {
            // Each shape is placed against the previous shape after that shape has been moved, so
            // the chain grows outward from the anchor. For example, with the anchor at Left 100
            // and width 50, and a next shape of width 30, PackLeft gives the next shape Left 150.
            // PackRight gives it Left 100 - 30 = 70. Top is never touched.
            for (int i = 1; i < ordered.Count; i++)
            {
                Shape previous = ordered[i - 1];
                Shape current = ordered[i];
                if (packRight)
                {
                    // current.Right = previous.Left → current.Left = previous.Left - current.Width
                    current.Left = ReadLeft(previous) - ReadWidth(current);
                }
                else
                {
                    // current.Left = previous.Right
                    current.Left = ReadRight(previous);
                }
            }
        }

        /// <summary>
        /// packDown is true for PackTop, where the topmost anchor stays and the others stack
        /// beneath it. For example, an anchor at Top 20 with height 40 puts the next shape at Top
        /// 60. Left is never touched.
        /// </summary>
        private static void PackVertical(IReadOnlyList<Shape> ordered, bool packDown)
        {
            for (int i = 1; i < ordered.Count; i++)
            {
                Shape previous = ordered[i - 1];
                Shape current = ordered[i];
                if (packDown)
                {
                    // 从上到下：下一个顶端 = 上一个底端
                    current.Top = ReadBottom(previous);
                }
                else
                {
                    // 从下到上：current.Bottom = previous.Top → current.Top = previous.Top - current.Height
                    current.Top = ReadTop(previous) - ReadHeight(current);
                }
            }
        }

        /// <summary>当前对象左边缘移到上一对象的水平中点（首对象不移动）。</summary>
        private static void AlignMiddleHorizontal(IReadOnlyList<Shape> ordered)
        {
            // Because the previous shape has already moved, each shape lands half the previous
            // width further along. For example, widths 100 and 60 with the anchor at Left 0 give
            // Lefts 50 and then 80.
            for (int i = 1; i < ordered.Count; i++)
            {
                Shape previous = ordered[i - 1];
                Shape current = ordered[i];
                current.Left = ReadLeft(previous) + ReadWidth(previous) * 0.5f;
            }
        }

        /// <summary>当前对象顶边缘移到上一对象的垂直中点（首对象不移动）。</summary>
        private static void AlignMiddleVertical(IReadOnlyList<Shape> ordered)
        {
            // This works the same way as the horizontal case on Top and Height. For example,
            // heights 40 and 20 with the anchor at Top 10 give Tops 30 and then 40.
            for (int i = 1; i < ordered.Count; i++)
            {
                Shape previous = ordered[i - 1];
                Shape current = ordered[i];
                current.Top = ReadTop(previous) + ReadHeight(previous) * 0.5f;
            }
        }

        /// <summary>
        /// 按选择顺序（useSelectionOrder）或几何顺序将中心等距分布在端点之间。
        /// </summary>
        private static void DistributeCenters(IReadOnlyList<Shape> ordered, bool horizontal, bool useSelectionOrder)
        {
            // With two shapes both are endpoints and nothing would move, so three are required.
            // The check runs before any shape is moved.
            if (ordered.Count < 3)
                throw new InvalidOperationException("中心等距分布至少需要三个对象。");

            List<Shape> sorted;
            // 默认按几何顺序确定首尾；Shift 时沿用当前选择顺序（由 Apply 传入）。
            if (useSelectionOrder)
                sorted = ordered.ToList();
            else
                sorted = horizontal
                    ? ordered.OrderBy(s => ReadCenterX(s)).ToList()
                    : ordered.OrderBy(s => ReadCenterY(s)).ToList();

            Shape first = sorted[0];
            Shape last = sorted[sorted.Count - 1];
            float start = horizontal ? ReadCenterX(first) : ReadCenterY(first);
            float end = horizontal ? ReadCenterX(last) : ReadCenterY(last);
            // If the end centers are within 0.01 of each other there is no span to divide, so no
            // shape moves.
            if (Math.Abs(end - start) < 0.01f)
                return;

            int count = sorted.Count;
            // Only interior shapes move, and the endpoints stay fixed. For example, 4 shapes with
            // start 0 and end 300 give t = 1/3 and 2/3, so the targets are centers 100 and 200. A
            // 40-wide shape then gets Left 80. With selection order, end may be less than start,
            // and the interpolation still runs from first to last.
            for (int i = 1; i < count - 1; i++)
            {
                float t = i / (float)(count - 1);
                float target = start + (end - start) * t;
                Shape shape = sorted[i];
                if (horizontal)
                    shape.Left = target - ReadWidth(shape) * 0.5f;
                else
                    shape.Top = target - ReadHeight(shape) * 0.5f;
            }
        }

        /// <summary>
        /// A null entry reads as zero instead of being dereferenced. Right, Bottom and the centers
        /// are derived from these four reads, so they inherit the same behavior.
        /// </summary>
        private static float ReadLeft(Shape shape) => shape == null ? 0f : shape.Left;
        private static float ReadTop(Shape shape) => shape == null ? 0f : shape.Top;
        private static float ReadWidth(Shape shape) => shape == null ? 0f : shape.Width;
        private static float ReadHeight(Shape shape) => shape == null ? 0f : shape.Height;
        private static float ReadRight(Shape shape) => ReadLeft(shape) + ReadWidth(shape);
        private static float ReadBottom(Shape shape) => ReadTop(shape) + ReadHeight(shape);
        private static float ReadCenterX(Shape shape) => ReadLeft(shape) + ReadWidth(shape) * 0.5f;
        private static float ReadCenterY(Shape shape) => ReadTop(shape) + ReadHeight(shape) * 0.5f;
    }
}
