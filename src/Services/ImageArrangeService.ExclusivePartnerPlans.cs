/*
 * Computes layout plans that give each shape in a picture group a target rectangle. The first kind
 * of group has one main image standing as a tall pillar beside a band of partner rows. The second
 * kind has a last row that sits apart as a footer. The pillar planner first tries an equal-column
 * band, solved by bisection in TrySolveExclusiveEqualHeightPartnerStrip, and otherwise balances
 * rows of differing heights in closed form and places them through
 * PlaceExclusivePartnerRowsUniformOrAspect. Rows below the band, and the footer row, are fitted to
 * the full width wPt at one shared height, and each Try planner returns null when a size drops
 * below the minimum or not every shape gets a rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        /// <summary>
        /// Places main at anchorLeft/anchorTop as a left pillar whose height equals the first P
        /// entries of rowsSansMain stacked beside it, then fits the remaining entries below it at
        /// full width.
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect>? TryComputeExclusiveLeftWideStripOnePassPlan(
            IReadOnlyList<Shape> shapes,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            Shape main,
            List<List<Shape>> rowsSansMain,
            double medianHeightPts,
            double anchorLeft,
            double anchorTop,
            double colGap,
            double rowGap,
            double wPt,
            int? forcePartnerRowCount = null)
        {
            int R = rowsSansMain.Count;
            if (main == null || R == 0 || shapes.Count < 2)
                return null;

            // A forced count is clamped to the range 1..R; otherwise the count comes from
            // CountConsecutivePartnerRowsRightOfMain, and a result below 1 abandons the plan.
            int P = forcePartnerRowCount.HasValue
                ? Math.Max(1, Math.Min(forcePartnerRowCount.Value, R))
                : CountConsecutivePartnerRowsRightOfMain(rowsSansMain, main, snap, medianHeightPts);
            if (P < 1)
                return null;

            SubFigureLayoutSnap m0 = snap[main];
            double m = m0.Aspect;

            // For each band row with aspect sum S_r, sSumInv accumulates 1/S_r and kMin
            // accumulates wBudget_r/S_r; these are the coefficients of the closed-form height
            // solve below.
            double sSumInv = 0;
            double kMin = 0;
            var rowMetasPartner = new List<(List<Shape> KRow, double Total, double WBudget)>();
            for (int r = 0; r < P; r++)
            {
                List<Shape> krow = rowsSansMain[r].OrderBy(s => snap[s].Left).ToList();
                if (krow.Count == 0)
                    return null;

                double sumTotal = 0;
                foreach (Shape s in krow)
                    sumTotal += snap[s].Aspect;
                if (sumTotal < 1e-9)
                    return null;

                int nk = krow.Count;
                // Reserves nk gaps: nk-1 between the row's images plus one between the pillar and
                // the row; the pillar's own width is subtracted later in
                // PlaceExclusivePartnerRowsUniformOrAspect.
                double wBudget = wPt - nk * colGap;
                if (wBudget < 8)
                    return null;

                sSumInv += 1.0 / sumTotal;
                kMin += wBudget / sumTotal;
                rowMetasPartner.Add((krow, sumTotal, wBudget));
            }

            // When every band row holds the same count of at least two images, the column-aligned
            // layout is tried first; a null result falls through to the per-row layout.
            int nColsLeft = rowMetasPartner[0].KRow.Count;
            if (nColsLeft >= 2 && rowMetasPartner.All(meta => meta.KRow.Count == nColsLeft))
            {
                Dictionary<Shape, PlannedLayoutRect>? exact = TryBuildExclusiveEqualColumnPartnerPlan(
                    shapes, main, rowMetasPartner, rowsSansMain, snap, pillarOnLeft: true,
                    anchorLeft, anchorTop, colGap, rowGap, wPt, minDim: 8, P, R);
                if (exact != null)
                    return exact;
            }

            // Band row r gets height h_r = (wBudget_r - m*hMain)/S_r, and hMain must equal the sum
            // K of the h_r plus the inner gaps, which gives K = (kMin - m*gapInner*sSumInv)/(1 +
            // m*sSumInv). Example: wPt 500, gaps 10, m 0.5, two rows each holding one image of
            // aspect 2: kMin 490, sSumInv 1, K = 485/1.5 ≈ 323.33, hMain ≈ 333.33, wMain ≈ 166.67.
            double denom = 1.0 + m * sSumInv;
            if (denom < 1e-9)
                return null;

            double gapInner = (P - 1) * rowGap;
            double kstar = (kMin - m * gapInner * sSumInv) / denom;
            if (kstar < 8)
                return null;

            double hMain = kstar + gapInner;
            double wMain = m * hMain;
            if (wMain < 8 || hMain < 8)
                return null;

            var planned = new Dictionary<Shape, PlannedLayoutRect>(shapes.Count);
            planned[main] = new PlannedLayoutRect(GeomSnap(anchorLeft), GeomSnap(anchorTop), GeomSnap(wMain), GeomSnap(hMain));

            // With the numbers above, each row gets height (490 - 166.67)/2 ≈ 161.67, so the two
            // rows sum to K and reach exactly 500 wide beside the pillar.
            if (double.IsNaN(PlaceExclusivePartnerRowsUniformOrAspect(
                    planned, rowMetasPartner, snap, pillarOnLeft: true, anchorLeft, anchorTop, wMain, hMain, m,
                    colGap, rowGap, wPt, minDim: 8, out double yAfterPartnerRows)))
                return null;

            // The band's bottom is anchorTop + hMain, so the rows below start one rowGap under
            // both the pillar and the band.
            double yCursor = yAfterPartnerRows + rowGap;
            for (int r = P; r < R; r++)
            {
                List<Shape> krow = rowsSansMain[r].OrderBy(s => snap[s].Left).ToList();
                if (krow.Count == 0)
                    return null;
                double sumTotal = krow.Sum(s => snap[s].Aspect);
                if (sumTotal < 1e-9)
                    return null;

                int nk = krow.Count;
                // Rows below the band span the full width, so only the nk-1 gaps between images
                // are reserved; the row height wBudget/sumTotal then fills wPt exactly.
                double wBudget = wPt - Math.Max(0, nk - 1) * colGap;
                if (wBudget < 8)
                    return null;
                double hKrow = wBudget / sumTotal;
                if (hKrow < 8)
                    return null;

                double xKr = anchorLeft;
                foreach (Shape s in krow)
                {
                    double ws = snap[s].Aspect * hKrow;
                    if (ws < 8)
                        return null;
                    planned[s] = new PlannedLayoutRect(GeomSnap(xKr), GeomSnap(yCursor), GeomSnap(ws), GeomSnap(hKrow));
                    xKr += ws + colGap;
                }
                yCursor += hKrow + rowGap;
            }

            // A rectangle is required for every shape, so the plan is rejected unless main plus
            // rowsSansMain covers shapes exactly.
            return planned.Count == shapes.Count ? planned : null;
        }

        /// <summary>
        /// 独占主纵队 + 旁侧 n×n 行带：各行等高、按列对齐并在列内居中；其余行按宽高比等高铺满整个宽度。
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect>? TryBuildExclusiveEqualColumnPartnerPlan(
            IReadOnlyList<Shape> shapes,
            Shape main,
            IReadOnlyList<(List<Shape> KRow, double Total, double WBudget)> rowMetasPartner,
            List<List<Shape>> rowsSansMain,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            bool pillarOnLeft,
            double anchorLeft,
            double anchorTop,
            double colGap,
            double rowGap,
            double wPt,
            double minDim,
            int pPartner,
            int rc)
        {
            // Every band row is assumed to have the same count, as the caller checks; column c of
            // every row shares xCol[c] and colWidths[c].
            int nCols = rowMetasPartner[0].KRow.Count;
            List<IReadOnlyList<double>> asp = rowMetasPartner
                .Select(m => (IReadOnlyList<double>)m.KRow.Select(s => snap[s].Aspect).ToList())
                .ToList();
            double aspMain = snap[main].Aspect;
            if (!TrySolveExclusiveEqualHeightPartnerStrip(
                    asp, aspMain, colGap, rowGap, wPt, minDim, out double wMain, out double hMain, out double cellH, out double[] colWidths))
                return null;

            var planned = new Dictionary<Shape, PlannedLayoutRect>(shapes.Count);
            // With pillarOnLeft false, the main is right-aligned to anchorLeft + wPt and the
            // columns start at anchorLeft instead.
            planned[main] = new PlannedLayoutRect(
                GeomSnap(pillarOnLeft ? anchorLeft : anchorLeft + wPt - wMain),
                GeomSnap(anchorTop),
                GeomSnap(wMain),
                GeomSnap(hMain));

            double[] xCol = new double[nCols];
            double x0 = pillarOnLeft ? anchorLeft + wMain + colGap : anchorLeft;
            for (int c = 0; c < nCols; c++)
            {
                xCol[c] = x0;
                x0 += colWidths[c] + colGap;
            }

            double yCursor = anchorTop;
            for (int r = 0; r < pPartner; r++)
            {
                List<Shape> krow = rowMetasPartner[r].KRow;
                for (int c = 0; c < nCols; c++)
                {
                    Shape s = krow[c];
                    double a = Math.Max(1e-9, snap[s].Aspect);
                    // All cells share the height cellH; each image keeps its aspect and is
                    // centered horizontally in its column, which is as wide as the widest image in
                    // that column.
                    double wImg = Math.Max(minDim, cellH * a);
                    double xCell = xCol[c] + Math.Max(0, (colWidths[c] - wImg) * 0.5);
                    planned[s] = new PlannedLayoutRect(GeomSnap(xCell), GeomSnap(yCursor), GeomSnap(wImg), GeomSnap(cellH));
                }
                yCursor += cellH;
                if (r < pPartner - 1)
                    yCursor += rowGap;
            }

            // yCursor ends at anchorTop + nRows*cellH + inner gaps, which equals the solver's
            // hMain, so the lower rows clear the pillar.
            double yAfter = yCursor + rowGap;
            for (int r = pPartner; r < rc; r++)
            {
                List<Shape> krow = rowsSansMain[r].OrderBy(s => snap[s].Left).ToList();
                if (krow.Count == 0)
                    return null;
                double sumTotal = krow.Sum(s => snap[s].Aspect);
                if (sumTotal < 1e-9)
                    return null;

                int nk = krow.Count;
                // Each lower row reserves only its nk-1 inner gaps, is left-aligned at anchorLeft
                // and fills wPt at height wBudget/sumTotal.
                double wBudget = wPt - Math.Max(0, nk - 1) * colGap;
                if (wBudget < minDim)
                    return null;
                double hR = wBudget / sumTotal;
                if (hR < minDim)
                    return null;

                double xKr = anchorLeft;
                foreach (Shape s in krow)
                {
                    double ws = snap[s].Aspect * hR;
                    if (ws < minDim)
                        return null;
                    planned[s] = new PlannedLayoutRect(GeomSnap(xKr), GeomSnap(yAfter), GeomSnap(ws), GeomSnap(hR));
                    xKr += ws + colGap;
                }
                yAfter += hR + rowGap;
            }

            return planned.Count == shapes.Count ? planned : null;
        }

        /// <summary>
        /// 二分求解等高单元格高度，使主纵队与旁侧 n×n 部件图恰好填满目标宽：
        /// <c>wMain + colGap + Sum(各列宽) + 列间距 = targetW</c>。<see cref="TryComputeExclusiveLeftWideStripOnePassPlan"/>
        /// 则是在给定带宽下配平右侧行带高度。
        /// </summary>
        private static bool TrySolveExclusiveEqualHeightPartnerStrip(
            IReadOnlyList<IReadOnlyList<double>> rowAspects,
            double aspMain,
            double colGap,
            double rowGap,
            double targetW,
            double minDim,
            out double wMain,
            out double hMain,
            out double cellH,
            out double[] colWidths)
        {
            wMain = hMain = cellH = 0;
            colWidths = null!;
            if (rowAspects == null || rowAspects.Count == 0 || aspMain < 1e-9)
                return false;
            int nRows = rowAspects.Count;
            int nCols = rowAspects[0].Count;
            if (nCols < 1 || rowAspects.Any(r => r == null || r.Count != nCols))
                return false;

            // Bisects on the cell height ch. Column widths are the maximum of ch*aspect over the
            // rows, and the pillar width is aspMain*(nRows*ch + gapInner), so the total width
            // rises with ch. The upper bound is 0.92*targetW divided by aspMain, with aspMain
            // floored at 0.2.
            double gapInner = (nRows - 1) * rowGap;
            double lo = minDim;
            double hi = Math.Max(lo + 1, targetW * 0.92 / Math.Max(aspMain, 0.2));
            const int iters = 56;
            double bestErr = double.MaxValue;
            double bestWm = 0, bestHm = 0, bestCell = 0;
            double[]? bestCw = null;

            for (int iter = 0; iter < iters; iter++)
            {
                double ch = (lo + hi) * 0.5;
                var cw = new double[nCols];
                bool ok = true;
                for (int c = 0; c < nCols; c++)
                {
                    double need = 0;
                    for (int r = 0; r < nRows; r++)
                    {
                        double a = rowAspects[r][c];
                        if (a < 1e-9)
                        {
                            ok = false;
                            break;
                        }
                        need = Math.Max(need, ch * a);
                    }
                    if (!ok || need < minDim)
                    {
                        ok = false;
                        break;
                    }
                    cw[c] = need;
                }

                // A candidate with an aspect below 1e-9 or a column narrower than minDim lowers hi
                // and is not scored.
                if (!ok)
                {
                    hi = ch;
                    continue;
                }

                double sumW = cw.Sum() + Math.Max(0, nCols - 1) * colGap;
                double hMh = nRows * ch + gapInner;
                double wMh = aspMain * hMh;
                if (wMh < minDim || sumW < minDim)
                {
                    hi = ch;
                    continue;
                }

                // A positive err means the layout is too wide, so hi drops; otherwise lo rises.
                // The smallest absolute error is kept, and the loop stops early within 0.25 pt.
                // Example: a 2×2 grid of aspect 1, aspMain 0.5, gaps 10, targetW 500 gives width =
                // 3ch + 25, so ch ≈ 158.33, hMain ≈ 326.67 and wMain ≈ 163.33.
                double err = wMh + colGap + sumW - targetW;
                if (Math.Abs(err) < bestErr)
                {
                    bestErr = Math.Abs(err);
                    bestWm = wMh;
                    bestHm = hMh;
                    bestCell = ch;
                    bestCw = cw;
                }

                if (Math.Abs(err) <= 0.25)
                    break;
                if (err > 0)
                    hi = ch;
                else
                    lo = ch;
            }

            // Fails if no candidate was scored or the best one is below minDim; the out values are
            // meaningful only when true is returned.
            if (bestCw == null || bestCell < minDim || bestWm < minDim)
                return false;
            wMain = bestWm;
            hMain = bestHm;
            cellH = bestCell;
            colWidths = bestCw;
            return true;
        }

        /// <summary>
        /// 在主纵队旁逐行放置 partner 行：每行按宽高比等高铺满扣除主纵队后的剩余宽度；
        /// 返回行带底边 Y，任一尺寸过小时返回 NaN。
        /// </summary>
        private static double PlaceExclusivePartnerRowsUniformOrAspect(
            Dictionary<Shape, PlannedLayoutRect> planned,
            IReadOnlyList<(List<Shape> KRow, double Total, double WBudget)> rowMetasPartner,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            bool pillarOnLeft,
            double anchorLeft,
            double anchorTop,
            double wMain,
            double hMain,
            double aspMain,
            double colGap,
            double rowGap,
            double wPt,
            double minDim,
            out double partnerBottomY)
        {
            // Both the return value and partnerBottomY are NaN on failure and the band's bottom Y
            // on success; the caller tests the return value for NaN.
            partnerBottomY = double.NaN;
            if (planned == null || rowMetasPartner == null || rowMetasPartner.Count == 0)
                return double.NaN;

            int pPartner = rowMetasPartner.Count;
            double yC = anchorTop;
            for (int r = 0; r < pPartner; r++)
            {
                (List<Shape> krow, double sumTotal, double wBudget) = rowMetasPartner[r];
                // wBudget already excludes the pillar gap and the row's inner gaps, so subtracting
                // the pillar width aspMain*hMain leaves the row's total image width; dividing by
                // the aspect sum gives the shared row height.
                double hR = (wBudget - aspMain * hMain) / sumTotal;
                if (hR < minDim)
                    return double.NaN;

                double xKr = pillarOnLeft ? anchorLeft + wMain + colGap : anchorLeft;
                foreach (Shape s in krow)
                {
                    double ws = snap[s].Aspect * hR;
                    if (ws < minDim)
                        return double.NaN;
                    planned[s] = new PlannedLayoutRect(GeomSnap(xKr), GeomSnap(yC), GeomSnap(ws), GeomSnap(hR));
                    xKr += ws + colGap;
                }
                // No gap follows the last row, so the returned Y is the band's bottom edge.
                yC += hR;
                if (r < pPartner - 1)
                    yC += rowGap;
            }

            partnerBottomY = yC;
            return yC;
        }

        /// <summary>
        /// 簇数≥3 且末行簇（至少两格）不与上一行重叠时：其余子图按位置行排版，
        /// 末行作为汇总行按宽高比等高铺满宽度置于底部。
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect>? TryIsolatedFooterRowPositionRowFitPlan(
            IReadOnlyList<Shape> shapes,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            ArrangeOptions options,
            double anchorLeft,
            double anchorTop,
            double medianHeightPts,
            double topTol,
            double colGap,
            double rowGap,
            double wPt)
        {
            // At least five shapes are needed: a footer of two or more plus at least three others.
            if (shapes == null || shapes.Count < 5)
                return null;

            // Shapes are clustered into rows with tolerance topTol and sorted by mean snapshot
            // Top; at least three rows are required.
            List<List<Shape>> topClusters0 = ClusterSubsetIntoRows(shapes, snap, topTol).OrderBy(c => c.Average(s => snap[s].Top)).ToList();
            int k = topClusters0.Count;
            if (k < 3)
                return null;

            List<Shape> lastClusterSearch = topClusters0[k - 1];
            if (lastClusterSearch.Count < 2)
                return null;
            // Uses the shapes' current Top and Height rather than the snapshot; the footer may
            // overlap the row above it by at most max(12, 12% of the median height).
            double prevMaxBottom = topClusters0[k - 2].Max(s => s.Top + s.Height);
            double lastMinTopSearch = lastClusterSearch.Min(s => s.Top);
            double gapTolFooter = Math.Max(12, medianHeightPts * 0.12);
            if (lastMinTopSearch < prevMaxBottom - gapTolFooter)
                return null;

            double maxAllTop = shapes.Max(s => snap[s].Top);
            double minFooterTop = lastClusterSearch.Min(s => snap[s].Top);
            double footerSlack = Math.Max(28, medianHeightPts * 0.35);
            // The footer is rejected if any shape's top lies more than footerSlack below the footer's top.
            // The slack is at least 28 pt or 35% of the median height.
            if (maxAllTop > minFooterTop + footerSlack)
                return null;

            var footerSet = new HashSet<Shape>(lastClusterSearch);
            List<Shape> shapesRp = shapes.Where(s => !footerSet.Contains(s)).ToList();
            if (shapesRp.Count < 3)
                return null;

            // The non-footer shapes are laid out by ComputePositionRowLayoutPlan starting at
            // anchorLeft/anchorTop; a plan missing any of them aborts.
            Dictionary<Shape, PlannedLayoutRect> tmp = ComputePositionRowLayoutPlan(shapesRp, snap, options, anchorLeft, anchorTop);
            if (tmp.Count != shapesRp.Count)
                return null;

            // The footer starts one rowGap below the lowest planned bottom edge of the other
            // shapes.
            double yFooter = tmp.Values.Max(r => r.Top + r.Height) + rowGap;

            // Footer images are laid left to right in order of their original Left.
            List<Shape> footer = lastClusterSearch
                .OrderBy(s => snap[s].Left)
                .ToList();
            double aspSumFooter = footer.Sum(s => snap[s].Aspect);
            if (aspSumFooter < 1e-9)
                return null;

            int nk = footer.Count;
            double wBudget = wPt - Math.Max(0, nk - 1) * colGap;
            if (wBudget < 8)
                return null;

            // Example: three footer images of aspect 1, 1.5 and 1.5, with wPt 500 and colGap 10,
            // give wBudget 480, height 120 and widths 120, 180 and 180, ending at anchorLeft +
            // 500.
            double hFooter = wBudget / aspSumFooter;
            if (hFooter < 8)
                return null;

            // Copies the row plan so that footer rectangles are added to the copy without changing
            // tmp.
            var planned = new Dictionary<Shape, PlannedLayoutRect>(tmp);
            double x = anchorLeft;
            foreach (Shape s in footer)
            {
                double ws = snap[s].Aspect * hFooter;
                if (ws < 8)
                    return null;
                planned[s] = new PlannedLayoutRect(GeomSnap(x), GeomSnap(yFooter), GeomSnap(ws), GeomSnap(hFooter));
                x += ws + colGap;
            }

            return planned.Count == shapes.Count ? planned : null;
        }

    }
}
