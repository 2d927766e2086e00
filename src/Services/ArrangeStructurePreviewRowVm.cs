/*
 * Supplies a preview row model and static helpers that let the user correct a detected span-grid
 * layout. Each edit clamps the anchor and span into the plan's logical grid and writes them onto
 * the cell. ResolveOccupancy then seats every cell without overlap, largest first, and
 * SyncRowsFromSpanCells rebuilds the plan's Rows from the cells. Promote and reset both go through
 * TryApplyCellEdit. Cells are changed in place, so when false is returned the plan keeps whatever
 * positions were already written.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// One titled row of figures shown in the preview; Figures starts as an empty list rather than
    /// null.
    /// </summary>
    internal sealed class ArrangeStructurePreviewRowVm
    {
        public string Title { get; set; }
        public List<ArrangeFigureRef> Figures { get; set; } = new List<ArrangeFigureRef>();
    }

    /// <summary>预览中跨格网格编辑辅助（校正识别结果）。</summary>
    internal static class ArrangeStructureSpanEditHelper
    {
        /// <summary>
        /// Pairs a span cell with an index so it can be shown as a list entry.
        /// </summary>
        public sealed class SpanListItem
        {
            public int Index { get; set; }

            public ArrangeFigureRef Cell { get; set; }

            public override string ToString()
            {
                if (Cell == null)
                {
                    return "(空)";
                }

                // An area above 1 means the cell covers more than one grid slot; for example,
                // RowSpan 2 and ColSpan 1 shows "跨2×1".
                string span = Cell.RowSpan * Cell.ColSpan > 1
                    ? $"跨{Cell.RowSpan}×{Cell.ColSpan}"
                    : "1×1";
                // Grid coordinates are shown 1-based. When DisplayName is null, "图" plus the shape
                // id is used.
                return $"[{Cell.GridRow + 1},{Cell.GridCol + 1}] {span}  {Cell.DisplayName ?? ("图" + Cell.ShapeId)}";
            }
        }

        /// <summary>设置跨格单元的网格位置与跨度（含重叠消解）。</summary>
        public static bool TryApplyCellEdit(
            ArrangeStructurePlan plan,
            int cellIndex,
            int gridRow,
            int gridCol,
            int rowSpan,
            int colSpan,
            out string error)
        {
            error = null;
            // A null plan, a null cell list or an out-of-range index all fail before anything is
            // modified.
            if (plan?.SpanCells == null || cellIndex < 0 || cellIndex >= plan.SpanCells.Count)
            {
                error = "未选中跨格单元。";
                return false;
            }

            // Grid sizes are floored at 1 so the clamp ranges below stay valid even if the plan
            // stores 0.
            int gr = System.Math.Max(1, plan.SpanGridRows);
            int gc = System.Math.Max(1, plan.SpanGridCols);
            gridRow = Clamp(gridRow, 0, gr - 1);
            gridCol = Clamp(gridCol, 0, gc - 1);
            // The span is limited to what remains from the anchor. In a 3-row grid with gridRow 2
            // and rowSpan 3, min(3, 3 - 2) gives 1.
            rowSpan = System.Math.Max(1, System.Math.Min(rowSpan, gr - gridRow));
            colSpan = System.Math.Max(1, System.Math.Min(colSpan, gc - gridCol));

            var cell = plan.SpanCells[cellIndex];
            cell.GridRow = gridRow;
            cell.GridCol = gridCol;
            cell.RowSpan = rowSpan;
            cell.ColSpan = colSpan;
            // Role follows the final area, so a span reduced to 1×1 becomes Normal again.
            cell.Role = rowSpan * colSpan > 1 ? ArrangeFigureRole.SpanRow : ArrangeFigureRole.Normal;

            // Resolution can move or shrink any cell, including this one, because cells with a
            // larger area claim slots first.
            if (!ResolveOccupancy(plan))
            {
                error = "占格冲突无法自动消解，请减小跨度或改锚点。";
                return false;
            }

            SyncRowsFromSpanCells(plan);
            plan.TemplateDisplayName = FormatDisplayName(plan);
            // A manual edit lifts the confidence to at least 0.55; higher scores are kept
            // unchanged.
            plan.Score = System.Math.Max(plan.Score, 0.55);
            return true;
        }

        public static bool TryPromoteAsMain(ArrangeStructurePlan plan, int cellIndex, out string error)
        {
            error = null;
            if (plan?.SpanCells == null || cellIndex < 0 || cellIndex >= plan.SpanCells.Count)
            {
                error = "未选中跨格单元。";
                return false;
            }

            var cell = plan.SpanCells[cellIndex];
            int gr = System.Math.Max(1, plan.SpanGridRows);
            int gc = System.Math.Max(1, plan.SpanGridCols);
            // Promotion forces a span of at least 2×2, so a 1×1 cell becomes 2×2 and a 3×1 cell
            // becomes 3×2.
            int rs = System.Math.Max(2, cell.RowSpan);
            int cs = System.Math.Max(2, cell.ColSpan);
            // The anchor is pulled back so the enlarged span fits. With 3 columns, GridCol 2 and a
            // span of 2, GridCol becomes 1.
            if (cell.GridRow + rs > gr)
            {
                cell.GridRow = System.Math.Max(0, gr - rs);
            }

            if (cell.GridCol + cs > gc)
            {
                cell.GridCol = System.Math.Max(0, gc - cs);
            }

            // When a grid dimension is 1, the span is trimmed back to 1. The anchor shift above
            // has already been written to the cell before the edit runs.
            rs = System.Math.Min(rs, gr - cell.GridRow);
            cs = System.Math.Min(cs, gc - cell.GridCol);
            return TryApplyCellEdit(plan, cellIndex, cell.GridRow, cell.GridCol, rs, cs, out error);
        }

        public static bool TryResetToUnit(ArrangeStructurePlan plan, int cellIndex, out string error)
        {
            // Unlike the other entry points, error is not cleared first, but every return path
            // assigns it.
            if (plan?.SpanCells == null || cellIndex < 0 || cellIndex >= plan.SpanCells.Count)
            {
                error = "未选中跨格单元。";
                return false;
            }

            var cell = plan.SpanCells[cellIndex];
            // Keeps the cell's anchor and shrinks it to a single slot.
            return TryApplyCellEdit(plan, cellIndex, cell.GridRow, cell.GridCol, 1, 1, out error);
        }

        /// <summary>调整逻辑网格尺寸并重新消解占格。</summary>
        public static bool TryResizeGrid(ArrangeStructurePlan plan, int rows, int cols, out string error)
        {
            error = null;
            if (plan == null)
            {
                error = "无方案。";
                return false;
            }

            // The grid is kept between 2×2 and 8×8 whatever the caller passes.
            rows = Clamp(rows, 2, 8);
            cols = Clamp(cols, 2, 8);
            plan.SpanGridRows = rows;
            plan.SpanGridCols = cols;
            if (plan.SpanCells == null)
            {
                // An empty list still makes ResolveOccupancy return false, so resizing a plan
                // without span cells reports the conflict error after the new size is stored.
                plan.SpanCells = new List<ArrangeFigureRef>();
            }

            // Every cell is pulled inside the new bounds first, so shrinking the grid never leaves
            // an anchor outside it; overlaps this creates are left to ResolveOccupancy.
            foreach (var c in plan.SpanCells)
            {
                c.GridRow = Clamp(c.GridRow, 0, rows - 1);
                c.GridCol = Clamp(c.GridCol, 0, cols - 1);
                c.RowSpan = System.Math.Max(1, System.Math.Min(c.RowSpan, rows - c.GridRow));
                c.ColSpan = System.Math.Max(1, System.Math.Min(c.ColSpan, cols - c.GridCol));
            }

            if (!ResolveOccupancy(plan))
            {
                error = "调整网格后仍有占格冲突。";
                return false;
            }

            SyncRowsFromSpanCells(plan);
            // The template switches to SpanGrid only when resolution succeeds.
            plan.TemplateKind = ArrangeStructureTemplateKind.SpanGrid;
            plan.TemplateDisplayName = FormatDisplayName(plan);
            return true;
        }

        /// <summary>
        /// Greedily seats every span cell on an owner grid and returns false if the list is empty
        /// or some cell finds no free slot.
        /// </summary>
        public static bool ResolveOccupancy(ArrangeStructurePlan plan)
        {
            if (plan?.SpanCells == null || plan.SpanCells.Count == 0)
            {
                return false;
            }

            int R = System.Math.Max(1, plan.SpanGridRows);
            int C = System.Math.Max(1, plan.SpanGridCols);
            // Cells are ordered by area, largest first, with ties kept in list order. Big cells
            // therefore keep their positions and smaller ones yield.
            var cells = plan.SpanCells
                .Select((c, i) => new { Cell = c, Index = i })
                .OrderByDescending(x => x.Cell.RowSpan * x.Cell.ColSpan)
                .ThenBy(x => x.Index)
                .ToList();
            // Each slot holds -1 when free or the ShapeId of the cell that occupies it.
            var owner = new int[R, C];
            for (int r = 0; r < R; r++)
            {
                for (int c = 0; c < C; c++)
                {
                    owner[r, c] = -1;
                }
            }

            foreach (var item in cells)
            {
                var cell = item.Cell;
                int r0 = cell.GridRow;
                int c0 = cell.GridCol;
                int rs = cell.RowSpan;
                int cs = cell.ColSpan;

                // A cell that fits where it already is stays unchanged.
                if (CanPlace(owner, r0, c0, rs, cs))
                {
                    Mark(owner, r0, c0, rs, cs, cell.ShapeId);
                    continue;
                }

                bool placed = false;
                // The fallback tries spans from the current size down to 1×1, with the row span
                // reduced in the outer loop. For each size it scans positions row by row and takes
                // the first free one. For example, in a 2×3 grid where a 2×2 cell holds columns
                // 0–1, a 1×2 cell anchored at (0,1) ends up as 1×1 at (0,2).
                for (int newRs = rs; newRs >= 1 && !placed; newRs--)
                {
                    for (int newCs = cs; newCs >= 1 && !placed; newCs--)
                    {
                        for (int pr = 0; pr <= R - newRs && !placed; pr++)
                        {
                            // The break only exits this column loop; the !placed conditions stop
                            // the outer loops.
                            for (int pc = 0; pc <= C - newCs; pc++)
                            {
                                if (!CanPlace(owner, pr, pc, newRs, newCs))
                                {
                                    continue;
                                }

                                cell.GridRow = pr;
                                cell.GridCol = pc;
                                cell.RowSpan = newRs;
                                cell.ColSpan = newCs;
                                cell.Role = newRs * newCs > 1
                                    ? ArrangeFigureRole.SpanRow
                                    : ArrangeFigureRole.Normal;
                                Mark(owner, pr, pc, newRs, newCs, cell.ShapeId);
                                placed = true;
                                break;
                            }
                        }
                    }
                }

                // This fails when no free slot is left even at 1×1. For example, a 2×2 cell
                // filling a 2×2 grid leaves no room for a second cell. Cells seated earlier keep
                // their new values.
                if (!placed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>由跨格单元列表重建逻辑 Rows。</summary>
        public static void SyncRowsFromSpanCells(ArrangeStructurePlan plan)
        {
            // Rows are rebuilt from each cell's anchor row, so a multi-row cell appears only in
            // its top row. Empty grid rows are skipped, so cells anchored at rows 0 and 2 produce
            // two Rows.
            if (plan?.SpanCells == null)
            {
                return;
            }

            plan.Rows = new List<ArrangeStructureRow>();
            // Max throws on an empty sequence. The callers in this document reach this only after
            // ResolveOccupancy has succeeded, which requires at least one cell.
            int maxRow = plan.SpanCells.Max(c => c.GridRow);
            for (int r = 0; r <= maxRow; r++)
            {
                var cellsInRow = plan.SpanCells
                    .Where(c => c.GridRow == r)
                    .OrderBy(c => c.GridCol)
                    .ToList();
                if (cellsInRow.Count == 0)
                {
                    continue;
                }

                plan.Rows.Add(new ArrangeStructureRow { Figures = cellsInRow });
            }
        }

        /// <summary>
        /// Produces, for example, "跨格网格 3×3（2 张跨格）", where the count is the number of cells whose
        /// area exceeds 1.
        /// </summary>
        private static string FormatDisplayName(ArrangeStructurePlan plan)
        {
            int spans = plan.SpanCells?.Count(c => c.RowSpan * c.ColSpan > 1) ?? 0;
            if (spans <= 0)
            {
                return $"跨格网格 {plan.SpanGridRows}×{plan.SpanGridCols}";
            }

            return $"跨格网格 {plan.SpanGridRows}×{plan.SpanGridCols}（{spans} 张跨格）";
        }

        /// <summary>
        /// Returns false when the block leaves the grid or touches any slot that is already owned.
        /// </summary>
        private static bool CanPlace(int[,] owner, int r0, int c0, int rs, int cs)
        {
            int R = owner.GetLength(0);
            int C = owner.GetLength(1);
            if (r0 < 0 || c0 < 0 || r0 + rs > R || c0 + cs > C)
            {
                return false;
            }

            for (int r = r0; r < r0 + rs; r++)
            {
                for (int c = c0; c < c0 + cs; c++)
                {
                    if (owner[r, c] >= 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Claims every slot in the block for the given id, with no overlap check of its own;
        /// callers test CanPlace first.
        /// </summary>
        private static void Mark(int[,] owner, int r0, int c0, int rs, int cs, int id)
        {
            for (int r = r0; r < r0 + rs; r++)
            {
                for (int c = c0; c < c0 + cs; c++)
                {
                    owner[r, c] = id;
                }
            }
        }

        /// <summary>
        /// With lo greater than hi, values below lo return lo and all others return hi. The callers
        /// here always pass lo ≤ hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
