/*
 * Infers a grid of rows and columns from the positions and sizes of PowerPoint shapes, where one
 * shape may cover several cells, and returns it as a scored ArrangeStructurePlan or null. Shape
 * geometry is first copied into Snap records, read either from the interop Shape or through a
 * capture delegate supplied by the caller. A grid built from the lines that
 * ArrangeGridLineEstimator returns is fitted first, then each equal-division grid from 2×2 to 8×8
 * within size limits, and the highest score wins. Each fit maps shapes to cell ranges and moves
 * overlapping shapes with ResolveConflicts. FinalizeAssigns then checks coverage and fit and sets
 * the score, and BuildPlan turns the placements into figure references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>从真实矩形归纳 N 行 M 列网格，物体支持 rowSpan/colSpan（支持直线推断与等分回退）。</summary>
    internal static class ArrangeSpanGridMatcher
    {
        /// <summary>
        /// Geometry captured once per shape, so fitting never reads interop properties again; Right
        /// and Bottom are derived from Left/Top plus size.
        /// </summary>
        private sealed class Snap
        {
            public Shape Shape;
            public int Id;
            public string Name;
            public double Left, Top, Width, Height;
            public double Right => Left + Width;
            public double Bottom => Top + Height;
            /// <summary>
            /// The height floor keeps the ratio finite, though both capture paths already clamp
            /// Height to at least 1e-3.
            /// </summary>
            public double Aspect => Width / Math.Max(Height, 1e-6);
            /// <summary>
            /// Used only to order shapes largest first when resolving cell conflicts.
            /// </summary>
            public double Area => Width * Height;
        }

        /// <summary>
        /// Returns null for a null list or when fewer than two shapes could be captured, since a
        /// single shape cannot define a grid.
        /// </summary>
        public static ArrangeStructurePlan TryMatchBest(IReadOnlyList<Shape> shapes)
        {
            // Capture yields null for null shapes or ones whose properties throw, and those are
            // dropped here rather than failing the whole match.
            var snaps = shapes?.Select(Capture).Where(s => s != null).ToList();
            if (snaps == null || snaps.Count < 2)
                return null;
            return TryMatchBest(snaps);
        }

        /// <summary>
        /// Same matching, but geometry comes from the caller's delegate; a shape whose delegate
        /// call throws is skipped, and only an empty result returns null.
        /// </summary>
        internal static ArrangeStructurePlan TryMatchBestFromGeometry(IReadOnlyList<Shape> shapes,
            Func<Shape, (int Id, string Name, double Left, double Top, double Width, double Height)> capture)
        {
            if (shapes == null || capture == null)
                return null;
            var snaps = new List<Snap>();
            foreach (var sh in shapes)
            {
                try
                {
                    var c = capture(sh);
                    snaps.Add(new Snap
                    {
                        Shape = sh,
                        Id = c.Id,
                        Name = c.Name,
                        Left = c.Left,
                        Top = c.Top,
                        Width = Math.Max(1e-3, c.Width),
                        Height = Math.Max(1e-3, c.Height)
                    });
                }
                catch
                {
                    /* skip */
                }
            }
            if (snaps.Count == 0)
                return null;
            return TryMatchBest(snaps);
        }

        /// <summary>
        /// Combines the line-based candidate with every equal grid that passes the size limits and
        /// keeps the plan with the highest Score.
        /// </summary>
        private static ArrangeStructurePlan TryMatchBest(List<Snap> snaps)
        {
            ArrangeStructurePlan best = null;

            // 优先：直线推断（尤其明显跨格时 0.16 行比 0.5 均分网格更准）
            if (ArrangeGridLineEstimator.TryEstimate(
                snaps.Select(s => new ArrangeGridLineEstimator.Rect(s.Left, s.Top, s.Width, s.Height)).ToList(),
                out var xLines, out var yLines))
            {
                var estimated = TryFitWithLines(snaps, xLines, yLines);
                if (estimated != null)
                {
                    // Small line-based grids get +0.03 capped at 0.94; larger ones are capped at
                    // 0.86, so a strong equal grid can outrank them.
                    if (estimated.SpanGridCols <= 5 && estimated.SpanGridRows <= 5)
                    {
                        estimated.Score = Math.Min(0.94, estimated.Score + 0.03);
                    }
                    else
                    {
                        estimated.Score = Math.Min(0.86, estimated.Score);
                    }

                    best = estimated;
                }
            }

            // Grids where both sides exceed 6 are skipped, which rules out 7×7, 7×8, 8×7 and 8×8.
            for (var rows = 2; rows <= 8; rows++)
            {
                for (var cols = 2; cols <= 8; cols++)
                {
                    if (rows > 6 && cols > 6)
                        continue;

                    var cellCount = rows * cols;
                    // A grid needs at least one cell per shape, and cell counts above both three
                    // times the shape count and the shape count plus ten are pruned; with 4 shapes
                    // only 4 to 14 cells are tried.
                    if (cellCount < snaps.Count)
                        continue;
                    if (cellCount > snaps.Count * 3 && cellCount > snaps.Count + 10)
                        continue;

                    var plan = TryFitEqual(snaps, rows, cols);
                    if (plan == null)
                        continue;

                    // Strict comparison, so an earlier candidate, including the line-based one,
                    // keeps ties.
                    if (best == null || plan.Score > best.Score)
                        best = plan;
                }
            }

            if (best != null && best.SpanCells != null)
            {
                // A winning plan with no spanning shape must score at least 0.82; otherwise null
                // is returned so that plain grid layouts are left to other matchers.
                var allSingle = best.SpanCells.All(c => c.RowSpan <= 1 && c.ColSpan <= 1);
                if (allSingle && best.Score < 0.82)
                    return null;
            }

            return best;
        }

        /// <summary>
        /// Each estimated line array holds band boundaries, so n lines give n−1 bands; the same
        /// 2..8 and not-both-above-6 limits as the equal grid apply.
        /// </summary>
        private static ArrangeStructurePlan TryFitWithLines(List<Snap> snaps, double[] xLines, double[] yLines)
        {
            var cols = xLines.Length - 1;
            var rows = yLines.Length - 1;
            if (rows < 2 || cols < 2)
                return null;
            if (rows > 8 || cols > 8 || (rows > 6 && cols > 6))
                return null;

            var assigns = new List<CellAssign>();
            foreach (var s in snaps)
            {
                // Probing 8% inside each edge keeps a small overhang from counting as a span: Left
                // 95, Width 110 with lines at 0/100/200/300 probes 103.8 and 196.2, both in band
                // 1, so ColSpan is 1.
                var c0 = IndexOfBand(xLines, s.Left + s.Width * 0.08);
                var c1 = IndexOfBand(xLines, s.Right - s.Width * 0.08);
                var r0 = IndexOfBand(yLines, s.Top + s.Height * 0.08);
                var r1 = IndexOfBand(yLines, s.Bottom - s.Height * 0.08);

                // Probes outside the outer lines are pulled back into the grid, and a start after
                // the end collapses to a single band.
                c0 = Clamp(c0, 0, cols - 1);
                c1 = Clamp(c1, 0, cols - 1);
                r0 = Clamp(r0, 0, rows - 1);
                r1 = Clamp(r1, 0, rows - 1);
                if (c1 < c0)
                    c1 = c0;
                if (r1 < r0)
                    r1 = r0;

                assigns.Add(new CellAssign
                {
                    Snap = s,
                    Row = r0,
                    Col = c0,
                    RowSpan = r1 - r0 + 1,
                    ColSpan = c1 - c0 + 1
                });
            }

            return FinalizeAssigns(snaps, assigns, rows, cols, lineBased: true);
        }

        private static int IndexOfBand(double[] lines, double value)
        {
            for (var i = 0; i < lines.Length - 1; i++)
            {
                if (value < lines[i + 1] - 1e-6)
                    return i;
            }

            // Values past the last line fall into the last band; with fewer than two lines this
            // returns 0.
            return Math.Max(0, lines.Length - 2);
        }

        /// <summary>
        /// Splits the bounding box of all shapes into equal cells; each shape's edges are moved
        /// inward by 22% of a cell before flooring, so slight overlaps into a neighbour cell are
        /// ignored.
        /// </summary>
        private static ArrangeStructurePlan TryFitEqual(List<Snap> snaps, int rows, int cols)
        {
            var canvasLeft = snaps.Min(s => s.Left);
            var canvasRight = snaps.Max(s => s.Right);
            var canvasTop = snaps.Min(s => s.Top);
            var canvasBottom = snaps.Max(s => s.Bottom);
            var canvasW = Math.Max(1e-3, canvasRight - canvasLeft);
            var canvasH = Math.Max(1e-3, canvasBottom - canvasTop);

            var cw = canvasW / cols;
            var ch = canvasH / rows;
            if (cw < 1e-3 || ch < 1e-3)
                return null;

            var marginX = cw * 0.22;
            var marginY = ch * 0.22;

            var assigns = new List<CellAssign>();
            foreach (var s in snaps)
            {
                // With a 300-wide canvas and 3 columns (cw 100, marginX 22), a shape from 0 to 200
                // gives c0 = floor(22/100) = 0 and c1 = floor(178/100) = 1, so ColSpan is 2.
                var c0 = (int)Math.Floor((s.Left - canvasLeft + marginX) / cw);
                var c1 = (int)Math.Floor((s.Right - canvasLeft - marginX) / cw);
                var r0 = (int)Math.Floor((s.Top - canvasTop + marginY) / ch);
                var r1 = (int)Math.Floor((s.Bottom - canvasTop - marginY) / ch);

                c0 = Clamp(c0, 0, cols - 1);
                c1 = Clamp(c1, 0, cols - 1);
                r0 = Clamp(r0, 0, rows - 1);
                r1 = Clamp(r1, 0, rows - 1);
                if (c1 < c0)
                    c1 = c0;
                if (r1 < r0)
                    r1 = r0;

                var colSpan = c1 - c0 + 1;
                var rowSpan = r1 - r0 + 1;

                // Shapes at least 1.35 cells wide or tall get at least their rounded size in
                // cells: width 260 with cw 100 rounds to 3 columns even when edge flooring gave
                // fewer.
                if (s.Width >= cw * 1.35)
                    colSpan = Math.Max(colSpan, Clamp((int)Math.Round(s.Width / cw), 1, cols));
                if (s.Height >= ch * 1.35)
                    rowSpan = Math.Max(rowSpan, Clamp((int)Math.Round(s.Height / ch), 1, rows));

                // When a widened span would run past the grid, the start is moved back so the span
                // fits, and the span is trimmed if it is still longer than the grid.
                if (c0 + colSpan > cols)
                    c0 = Math.Max(0, cols - colSpan);
                if (r0 + rowSpan > rows)
                    r0 = Math.Max(0, rows - rowSpan);
                colSpan = Math.Min(colSpan, cols - c0);
                rowSpan = Math.Min(rowSpan, rows - r0);

                assigns.Add(new CellAssign
                {
                    Snap = s,
                    Row = r0,
                    Col = c0,
                    RowSpan = rowSpan,
                    ColSpan = colSpan
                });
            }

            return FinalizeAssigns(snaps, assigns, rows, cols, lineBased: false);
        }

        /// <summary>
        /// Rejects a fit when conflicts cannot be resolved, fewer than 35% of cells are covered or
        /// the average IoU with the cell boxes is below 0.42; otherwise it computes a score between
        /// 0.20 and 0.94.
        /// </summary>
        private static ArrangeStructurePlan FinalizeAssigns(List<Snap> snaps, List<CellAssign> assigns, int rows,
            int cols, bool lineBased)
        {
            if (!ResolveConflicts(assigns, rows, cols))
                return null;

            // Owner holds the assignment index per cell, with −1 meaning empty; a second claim on
            // a cell rejects the fit.
            var owner = new int[rows, cols];
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                    owner[r, c] = -1;
            }

            for (var i = 0; i < assigns.Count; i++)
            {
                var a = assigns[i];
                for (var rr = a.Row; rr < a.Row + a.RowSpan; rr++)
                {
                    for (var cc = a.Col; cc < a.Col + a.ColSpan; cc++)
                    {
                        if (owner[rr, cc] >= 0)
                            return null;
                        owner[rr, cc] = i;
                    }
                }
            }

            var filled = 0;
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    if (owner[r, c] >= 0)
                        filled++;
                }
            }

            var fillRatio = filled / (double)(rows * cols);
            if (fillRatio < 0.35)
                return null;

            var cvL = snaps.Min(x => x.Left);
            var cvR = snaps.Max(x => x.Right);
            var cvT = snaps.Min(x => x.Top);
            var cvB = snaps.Max(x => x.Bottom);
            // IoU is measured against uniform cells over the bounding box in both modes, so for a
            // line-based fit uneven estimated bands lower its IoU.
            var cellW = (cvR - cvL) / cols;
            var cellH = (cvB - cvT) / rows;

            double iouSum = 0;
            foreach (var a in assigns)
            {
                var gx = cvL + a.Col * cellW;
                var gy = cvT + a.Row * cellH;
                var gr = cvL + (a.Col + a.ColSpan) * cellW;
                var gb = cvT + (a.Row + a.RowSpan) * cellH;
                iouSum += IoU(a.Snap.Left, a.Snap.Top, a.Snap.Right, a.Snap.Bottom, gx, gy, gr, gb);
            }

            var avgIou = iouSum / assigns.Count;
            if (avgIou < 0.42)
                return null;

            // Base score is 0.38 + 0.42·avgIou + 0.12·fillRatio; avgIou 0.8 with every cell filled
            // gives 0.836 before the bonuses below.
            var multi = assigns.Count(a => a.RowSpan * a.ColSpan > 1);
            var big2 = assigns.Count(a => a.RowSpan * a.ColSpan >= 4);
            var maxSpan = assigns.Max(a => a.RowSpan * a.ColSpan);

            // 跨格物体：核心加分
            var score = 0.38 + avgIou * 0.42 + fillRatio * 0.12;
            if (lineBased)
                score += 0.02;

            // One spanning shape adds 0.08 and two add 0.10; from three on the net change is 0.04
            // − 0.03 per shape beyond two, e.g. +0.01 for three and −0.10 at the 0.14 cap.
            if (multi == 1 || multi == 2)
                score += 0.06 + multi * 0.02;
            else if (multi >= 3)
            {
                score += 0.04;
                score -= Math.Min(0.14, (multi - 2) * 0.03);
            }

            if (big2 == 1)
                score += 0.03;
            else if (big2 >= 2)
                score += 0.01;

            if (maxSpan >= 6 && maxSpan <= 12)
                score += 0.02;
            if (rows == cols && rows >= 3 && rows <= 5)
                score += 0.02;
            // Grids with any side of 6 or more lose 0.12 and those with a side of 5 lose 0.05,
            // favouring compact layouts.
            if (cols >= 6 || rows >= 6)
                score -= 0.12;
            else if (cols == 5 || rows == 5)
                score -= 0.05;

            var emptyCells = rows * cols - filled;
            if (emptyCells > 0)
            {
                // Each empty cell costs 0.045 after a 0.08 base: 1 empty cell subtracts 0.125, and
                // 5 would give 0.305 but the penalty is capped at 0.28.
                score -= Math.Min(0.28, 0.08 + emptyCells * 0.045);
                var occupied = new bool[rows, cols];
                foreach (var a in assigns)
                {
                    for (var rr = a.Row; rr < a.Row + a.RowSpan && rr < rows; rr++)
                    {
                        for (var cc = a.Col; cc < a.Col + a.ColSpan && cc < cols; cc++)
                            occupied[rr, cc] = true;
                    }
                }

                // 右下角 / 左下角空 = 布局与 L/S 型共享，分压
                if (!occupied[rows - 1, cols - 1] || !occupied[rows - 1, 0])
                    score -= 0.10;
            }

            // 无跨格 + 几乎全填充 = 更像普通 Grid
            if (multi == 0 && fillRatio > 0.95)
                score = Math.Min(score, 0.55);

            // Plans with empty cells cannot exceed 0.84, full ones 0.94, and no plan drops below
            // 0.20.
            var maxAllowed = emptyCells > 0 ? 0.84 : 0.94;
            score = Math.Max(0.20, Math.Min(maxAllowed, score));

            return BuildPlan(assigns, rows, cols, score);
        }

        /// <summary>
        /// Places assignments largest area first; one that collides is moved to the free rectangle
        /// that scores highest, and if none fits anywhere the whole fit fails.
        /// </summary>
        private static bool ResolveConflicts(List<CellAssign> assigns, int rows, int cols)
        {
            var ordered = assigns.OrderByDescending(a => a.Snap.Area).ToList();
            var owner = new int[rows, cols];
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                    owner[r, c] = -1;
            }

            var placed = new List<CellAssign>();
            foreach (var a in ordered)
            {
                if (CanPlace(owner, a.Row, a.Col, a.RowSpan, a.ColSpan))
                {
                    Mark(owner, a.Row, a.Col, a.RowSpan, a.ColSpan, a.Snap.Id);
                    placed.Add(a);
                    continue;
                }

                CellAssign moved = null;
                var bestScore = int.MinValue;
                // Spans are tried from the original size downwards, and each free position scores
                // 100 per covered cell minus 10 per step of Manhattan distance; a 2×1 three steps
                // away (170) beats a 1×1 in place (100).
                for (var rs = a.RowSpan; rs >= 1; rs--)
                {
                    for (var cs = a.ColSpan; cs >= 1; cs--)
                    {
                        for (var r0 = 0; r0 <= rows - rs; r0++)
                        {
                            for (var c0 = 0; c0 <= cols - cs; c0++)
                            {
                                if (!CanPlace(owner, r0, c0, rs, cs))
                                    continue;
                                var score = rs * cs * 100
                                            - (Math.Abs(r0 - a.Row) + Math.Abs(c0 - a.Col)) * 10;
                                // Strict greater-than keeps the first best candidate found, so
                                // larger spans and earlier positions win ties.
                                if (score > bestScore)
                                {
                                    bestScore = score;
                                    moved = new CellAssign
                                    {
                                        Snap = a.Snap,
                                        Row = r0,
                                        Col = c0,
                                        RowSpan = rs,
                                        ColSpan = cs
                                    };
                                }
                            }
                        }
                    }
                }

                if (moved == null)
                    return false;

                Mark(owner, moved.Row, moved.Col, moved.RowSpan, moved.ColSpan, moved.Snap.Id);
                placed.Add(moved);
            }

            // The caller's list is overwritten in place, now in placement order by area, and keeps
            // only the placed, possibly moved, assignments.
            assigns.Clear();
            assigns.AddRange(placed);
            return assigns.Count > 0;
        }

        /// <summary>
        /// False when the rectangle leaves the grid or touches any cell whose owner is
        /// non-negative.
        /// </summary>
        private static bool CanPlace(int[,] owner, int r0, int c0, int rs, int cs)
        {
            var maxR = owner.GetLength(0);
            var maxC = owner.GetLength(1);
            if (r0 < 0 || c0 < 0 || r0 + rs > maxR || c0 + cs > maxC)
                return false;
            for (var r = r0; r < r0 + rs; r++)
            {
                for (var c = c0; c < c0 + cs; c++)
                {
                    if (owner[r, c] >= 0)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the shape Id into each covered cell; CanPlace then treats that cell as taken.
        /// </summary>
        private static void Mark(int[,] owner, int r0, int c0, int rs, int cs, int id)
        {
            for (var r = r0; r < r0 + rs; r++)
            {
                for (var c = c0; c < c0 + cs; c++)
                    owner[r, c] = id;
            }
        }

        /// <summary>
        /// Figures are ordered by row then column, and any figure covering more than one cell gets
        /// the DominantPanel role instead of GridCell.
        /// </summary>
        private static ArrangeStructurePlan BuildPlan(List<CellAssign> assigns, int rows, int cols, double score)
        {
            var figures = assigns.OrderBy(a => a.Row).ThenBy(a => a.Col)
                .Select(a =>
                {
                    var isSpan = a.RowSpan * a.ColSpan > 1;
                    return new ArrangeFigureRef
                    {
                        ShapeId = a.Snap.Id,
                        DisplayName = string.IsNullOrWhiteSpace(a.Snap.Name)
                            ? "图" + a.Snap.Id
                            : a.Snap.Name,
                        Aspect = a.Snap.Aspect,
                        Role = isSpan ? ArrangeFigureRole.DominantPanel : ArrangeFigureRole.GridCell,
                        GridRow = a.Row,
                        GridCol = a.Col,
                        RowSpan = a.RowSpan,
                        ColSpan = a.ColSpan
                    };
                })
                .ToList();

            var spanCount = figures.Count(c => c.RowSpan * c.ColSpan > 1);
            var plan = new ArrangeStructurePlan
            {
                TemplateKind = ArrangeStructureTemplateKind.SpanGrid,
                TemplateDisplayName = spanCount > 0
                    ? $"跨格网格 {rows}×{cols}（{spanCount} 张跨格）"
                    : $"跨格网格 {rows}×{cols}",
                Score = score,
                SpanGridRows = rows,
                SpanGridCols = cols,
                SpanCells = figures,
                Rows = new List<ArrangeStructureRow>()
            };

            // A row entry is added only for rows where some figure starts, so rows covered only by
            // spans from above produce no entry.
            for (var r = 0; r < rows; r++)
            {
                var rowFigures = figures.Where(c => c.GridRow == r).OrderBy(c => c.GridCol).ToList();
                if (rowFigures.Count > 0)
                    plan.Rows.Add(new ArrangeStructureRow { Figures = rowFigures });
            }

            return plan;
        }

        /// <summary>
        /// Intersection over union of two rectangles given by edges: two 10×10 squares offset by 5
        /// horizontally share 50 of 150, giving about 0.33; a zero union returns 0.
        /// </summary>
        private static double IoU(double aL, double aT, double aR, double aB, double bL, double bT, double bR, double bB)
        {
            var l = Math.Max(aL, bL);
            var t = Math.Max(aT, bT);
            var r = Math.Min(aR, bR);
            var b = Math.Min(aB, bB);
            var inter = Math.Max(0, r - l) * Math.Max(0, b - t);
            var areaA = Math.Max(0, aR - aL) * Math.Max(0, aB - aT);
            var areaB = Math.Max(0, bR - bL) * Math.Max(0, bB - bT);
            var union = areaA + areaB - inter;
            return union < 1e-9 ? 0 : inter / union;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// Reading interop properties can throw, and such shapes are returned as null so the caller
        /// skips them.
        /// </summary>
        private static Snap Capture(Shape shape)
        {
            if (shape == null)
                return null;
            try
            {
                return new Snap
                {
                    Shape = shape,
                    Id = shape.Id,
                    Name = shape.Name,
                    Left = shape.Left,
                    Top = shape.Top,
                    Width = Math.Max(1e-3, shape.Width),
                    Height = Math.Max(1e-3, shape.Height)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One shape's placement: top-left cell plus the number of rows and columns it covers, all
        /// within the grid after fitting.
        /// </summary>
        private sealed class CellAssign
        {
            public Snap Snap;
            public int Row, Col, RowSpan, ColSpan;
        }
    }
}
