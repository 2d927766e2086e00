/*
 * Decides whether one sub-figure takes a column of its own at the left or right edge of a group of
 * shapes, and builds a layout plan for the right-hand case. Every step reads position and size
 * only through the snapshot dictionary keyed by shape, so each shape passed in must be a key
 * there. A TryResolve method picks the column candidate and clusters the other shapes into rows.
 * The Deduce and Count methods then decide how many of those rows stand beside the column, and the
 * plan builder sizes the column and those partner rows together, stacking any later rows below at
 * full width. Tolerances scale with the median shape height but keep fixed point floors, so small
 * figures still get usable slack.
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
        /// 识别「左侧独占一栏」：取左缘最靠外的子图（顶端并列多图时放弃），其余子图按行聚类，并按列宽/行高判断是否成立。
        /// </summary>
        private static bool TryResolveExclusiveLeftColumnSpan(
            IReadOnlyList<Shape> shapes,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double medianHeightAll,
            double relTol,
            out Shape exclusiveLeft,
            out List<List<Shape>> rowsRest)
        {
            // Both outputs start null, and rowsRest is only assigned after the last early exit
            // that leaves it untouched, so every false return leaves both outputs null.
            exclusiveLeft = null;
            rowsRest = null;
            // With fewer than two shapes there is nothing left to form rows from, so no column can
            // be claimed.
            if (shapes == null || shapes.Count < 2)
            {
                return false;
            }

            double minLeft = shapes.Min(s => snapByShape[s].Left);
            // Shapes whose left edge lies within leftDx of the outermost left edge all count as
            // leftmost; e.g. a median height of 200 gives max(8, 12) = 12 points.
            double leftDx = Math.Max(8, medianHeightAll * 0.06);

            List<Shape> leftMost = shapes.Where(s => snapByShape[s].Left <= minLeft + leftDx).ToList();
            if (leftMost.Count == 0)
            {
                return false;
            }

            Shape pickLeft;
            // A single leftmost shape becomes the candidate directly.
            if (leftMost.Count == 1)
            {
                pickLeft = leftMost[0];
            }
            else
            {
                // Among several leftmost shapes, those whose top lies within topDupTol of the
                // highest one are counted; with relTol 0.1 and median height 200 the band is
                // max(10, 23) = 23 points. Two or more in that band means two images start
                // together at the top-left corner.
                double minTopBand = leftMost.Min(s => snapByShape[s].Top);
                double topDupTol = Math.Max(10, relTol * medianHeightAll * 1.15);
                if (leftMost.Where(s => snapByShape[s].Top <= minTopBand + topDupTol).ToList().Count >= 2)
                {
                    /* 左上角双图并列时不静默按「谁略高谁踢出」规则裁决（典型误报：A/B 在同一条极左缝）。 */
                    exclusiveLeft = null;
                    rowsRest = null;
                    return false;
                }

                // Otherwise the highest leftmost shape wins, with ties going to the wider and then
                // the taller one.
                pickLeft = leftMost
                    .OrderBy(s => snapByShape[s].Top)
                    .ThenByDescending(s => snapByShape[s].Width)
                    .ThenByDescending(s => snapByShape[s].Height)
                    .First();
            }

            /* 矮宽底带视为整套插画的信息区，别当成「独占原始左栏」。 */
            if (IsFullBleedFooterShape(pickLeft, shapes, snapByShape, medianHeightAll, relTol))
            {
                // A shape judged a full-width footer strip ends the test here, before any rows are
                // built.
                exclusiveLeft = null;
                rowsRest = null;
                return false;
            }

            // The candidate is published before the rest is checked; the empty-rest branch clears
            // it again.
            exclusiveLeft = pickLeft;
            List<Shape> restCandidates = shapes.Where(s => !ReferenceEquals(s, pickLeft)).ToList();
            if (restCandidates.Count == 0)
            {
                exclusiveLeft = null;
                return false;
            }

            // Rows of the other shapes are clustered with a tolerance of relTol times the median
            // height, never below one point; e.g. 0.1 × 200 = 20.
            double rowTol = Math.Max(1, relTol * medianHeightAll);
            rowsRest = ClusterSubsetIntoRows(restCandidates, snapByShape, rowTol);

            // The column tests compare the candidate's width with the median width of all other
            // shapes.
            double medRestWidth = Median(
                restCandidates.Select(s => snapByShape[s].Width).ToList());
            double wExL = snapByShape[exclusiveLeft].Width;
            bool monotoneHeightColumnLeft = wExL >= medRestWidth * 1.06;

            // With two or more rows beside it, a candidate at least 3% wider than the median rest
            // width qualifies; e.g. a median of 100 needs a width of 103 or more.
            if (rowsRest.Count >= 2 && restCandidates.Count >= 2)
            {
                return monotoneHeightColumnLeft || wExL >= medRestWidth * 1.03;
            }

            // With the rest in a single row, the candidate must be 6% wider than the median rest
            // width or at least 2.4 times the median rest height; e.g. rest heights of 100 need a
            // candidate 240 tall. The 0.001 check stops a zero median from passing any candidate.
            if (rowsRest.Count == 1 && restCandidates.Count >= 2)
            {
                /* 右侧同一水平带上明显更高，常伴随「左主体 + 右三 sub」一行拉伸构图 */
                double hExc = snapByShape[exclusiveLeft].Height;
                double medRestHRight = Median(
                    restCandidates.Select(s => snapByShape[s].Height).ToList());
                return wExL >= medRestWidth * 1.06 ||
                       (medRestHRight > 0.001 && hExc >= medRestHRight * 2.4);
            }

            // Reached when the rest forms no row, or one row holding a single shape; both outputs
            // are reset.
            exclusiveLeft = null;
            rowsRest = null;
            return false;
        }

        /// <summary>
        /// 自第 3 行起，若本行顶缘与上一行底缘之间的空隙明显大于常规行距，则此前各行视为与左侧独栏并列的行。
        /// </summary>
        private static int DeduceExclusiveLeftPartnerRowEndByBetweenRowGap(
            IReadOnlyList<List<Shape>> rows,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double rowGapPts,
            double medianShapeHeightPts)
        {
            // Returns how many leading rows sit beside the column: the index of the first row,
            // from the third on, that opens with a large gap above it, or the row count if none
            // does.
            int n = rows.Count;
            // Two or fewer rows are always all partners.
            if (n <= 2)
            {
                return n;
            }

            // A gap counts as large from 1.75 row gaps or 14% of the median height, whichever is
            // bigger; e.g. rowGap 10 and median 200 give max(17.5, 28) = 28 points.
            double gapThreshold = Math.Max(rowGapPts * 1.75, medianShapeHeightPts * 0.14);
            // The loop starts at row 1, but the i >= 2 test ignores the gap between the first two
            // rows. A row's top is its highest shape top and its bottom its lowest shape bottom.
            for (int i = 1; i < n; i++)
            {
                double rowTop = rows[i].Min(s => snapByShape[s].Top);
                double prevRowBottom = rows[i - 1].Max(s => snapByShape[s].Top + snapByShape[s].Height);
                if (rowTop - prevRowBottom >= gapThreshold && i >= 2)
                {
                    return i;
                }
            }

            return n;
        }

        /// <summary>
        /// 自第 3 行起，若本行左缘伸入左侧独栏右缘以内，则此前各行视为与左侧独栏并列的行。
        /// </summary>
        private static int DeduceExclusiveLeftPartnerRowEndByRightPaneIndent(
            IReadOnlyList<List<Shape>> rows,
            Shape leftExclusive,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double medianShapeHeightPts)
        {
            // Returns the index of the first row, from the third on, that reaches into the
            // column's width, or the row count if none does.
            int n = rows.Count;
            if (n <= 2)
            {
                return n;
            }

            // A row whose leftmost shape starts at least slack points left of the column's right
            // edge overlaps it; e.g. with a right edge at 300 and slack 14, a row starting at 286
            // or less ends the partner rows.
            double exRight = snapByShape[leftExclusive].Left + snapByShape[leftExclusive].Width;
            double slack = Math.Max(14, medianShapeHeightPts * 0.07);
            for (int i = 2; i < n; i++)
            {
                double rowLeft = rows[i].Min(s => snapByShape[s].Left);
                if (rowLeft <= exRight - slack)
                {
                    return i;
                }
            }

            return n;
        }

        /// <summary>
        /// 独占左侧窄条占整张高度，右侧为 <see cref="DeduceExclusiveLeftPartnerRowEndByBetweenRowGap"/>
        /// 与 <see cref="DeduceExclusiveLeftPartnerRowEndByRightPaneIndent"/> 中更严的行数上限。
        /// </summary>
        private static int DeduceExclusiveLeftPartnerRowEndCombined(
            IReadOnlyList<List<Shape>> rows,
            Shape leftExclusive,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double rowGapPts,
            double medianShapeHeightPts)
        {
            // Both estimates return at least 2 once there are more than two rows; the smaller one
            // is kept as the stricter limit, and the clamp holds the result between 2 and the row
            // count.
            int n = rows.Count;
            if (n <= 2)
            {
                return n;
            }

            int byGap = DeduceExclusiveLeftPartnerRowEndByBetweenRowGap(
                rows, snapByShape, rowGapPts, medianShapeHeightPts);
            int byRight = DeduceExclusiveLeftPartnerRowEndByRightPaneIndent(
                rows, leftExclusive, snapByShape, medianShapeHeightPts);
            return Math.Min(n, Math.Max(2, Math.Min(byGap, byRight)));
        }

        /// <summary>
        /// 与 <see cref="TryResolveExclusiveLeftColumnSpan"/> 左侧镜像：右缘最靠外且面积明显高于其它剩余子图者视为「右侧单列通栏」。
        /// </summary>
        private static bool TryResolveExclusiveRightColumnSpan(
            IReadOnlyList<Shape> shapes,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double medianHeightAll,
            double relTol,
            out Shape exclusiveRight,
            out List<List<Shape>> rowsRest)
        {
            // As on the left, both outputs start null and every false return leaves them null.
            exclusiveRight = null;
            rowsRest = null;
            if (shapes == null || shapes.Count < 2)
            {
                return false;
            }

            // Rightmost shapes are those whose right edge lies within rd of the outermost right
            // edge, with rd = max(12, 8.5% of median height); e.g. a median of 200 gives 17
            // points.
            double maxR = shapes.Max(s => snapByShape[s].Left + snapByShape[s].Width);
            double rd = Math.Max(12, medianHeightAll * 0.085);
            List<Shape> rightMost = shapes.Where(s =>
                snapByShape[s].Left + snapByShape[s].Width >= maxR - rd).ToList();
            if (rightMost.Count == 0)
            {
                return false;
            }

            // Unlike the left test, the candidate is the tallest rightmost shape, then the widest,
            // then the one reaching furthest right; its vertical position plays no part.
            Shape pick = rightMost
                .OrderByDescending(s => snapByShape[s].Height)
                .ThenByDescending(s => snapByShape[s].Width)
                .ThenByDescending(s => snapByShape[s].Left + snapByShape[s].Width)
                .First();

            if (IsFullBleedFooterShape(pick, shapes, snapByShape, medianHeightAll, relTol))
            {
                exclusiveRight = null;
                rowsRest = null;
                return false;
            }

            // When other shapes share the right edge, the pick must clearly dominate the next
            // tallest one: 18% more height or 9% more width. E.g. a runner 200 tall needs a pick
            // at least 236 tall or 9% wider. A runner with near-zero height or width counts as
            // dominated.
            if (rightMost.Count >= 2)
            {
                Shape runner = rightMost
                    .OrderByDescending(s => snapByShape[s].Height)
                    .ThenByDescending(s => snapByShape[s].Width)
                    .First(s => !ReferenceEquals(s, pick));
                double hPick = snapByShape[pick].Height;
                double hRun = snapByShape[runner].Height;
                double wPick = snapByShape[pick].Width;
                double wRun = snapByShape[runner].Width;
                bool dominatesHeight = hRun <= 0.001 || hPick >= hRun * 1.18;
                bool dominatesWidth = wRun <= 0.001 || wPick >= wRun * 1.09;
                if (!dominatesHeight && !dominatesWidth)
                {
                    exclusiveRight = null;
                    rowsRest = null;
                    return false;
                }
            }

            exclusiveRight = pick;
            List<Shape> restCandidates = shapes.Where(s => !ReferenceEquals(s, pick)).ToList();
            if (restCandidates.Count == 0)
            {
                exclusiveRight = null;
                return false;
            }

            // The rest is clustered into rows with the same tolerance rule as the left test.
            double tol = Math.Max(1, relTol * medianHeightAll);
            rowsRest = ClusterSubsetIntoRows(restCandidates, snapByShape, tol);

            double medRestW = Median(restCandidates.Select(s => snapByShape[s].Width).ToList());
            double medRestH = Median(restCandidates.Select(s => snapByShape[s].Height).ToList());
            double wEx = snapByShape[exclusiveRight].Width;
            double hEx = snapByShape[exclusiveRight].Height;

            // With two or more rows, the column must be at least 2.5% wider than the median rest
            // width; e.g. a median of 200 needs 205. Unlike the left test, this branch does not
            // also require two rest shapes.
            if (rowsRest.Count >= 2)
            {
                return wEx >= medRestW * 1.05 || wEx >= medRestW * 1.025;
            }

            // The single-row case uses the same width and 2.4× height tests as the left side.
            if (rowsRest.Count == 1 && restCandidates.Count >= 2)
            {
                return wEx >= medRestW * 1.06 ||
                       (medRestH > 0.001 && hEx >= medRestH * 2.4);
            }

            // Any other arrangement of the rest fails and clears both outputs.
            exclusiveRight = null;
            rowsRest = null;
            return false;
        }

        /// <summary>
        /// From the third row on, the first row whose right edge crosses past the exclusive image's
        /// left edge by the slack or more ends the partner rows. The first two rows always count.
        /// </summary>
        private static int DeduceExclusiveRightPartnerRowEndByLeftBoundary(
            IReadOnlyList<List<Shape>> rows,
            Shape rightExclusive,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double medianShapeHeightPts)
        {
            int n = rows.Count;
            if (n <= 2)
            {
                return n;
            }

            double exLeft = snapByShape[rightExclusive].Left;
            // E.g. with the column's left edge at 500 and slack 14, the first row from the third
            // on that reaches 514 or beyond ends the partner rows at its index.
            double slack = Math.Max(14, medianShapeHeightPts * 0.07);
            for (int i = 2; i < n; i++)
            {
                double rowRight = rows[i].Max(z => snapByShape[z].Left + snapByShape[z].Width);
                if (rowRight >= exLeft + slack)
                {
                    return i;
                }
            }

            return n;
        }

        private static int DeduceExclusiveRightPartnerRowEndCombined(
            IReadOnlyList<List<Shape>> rows,
            Shape rightExclusive,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape,
            double rowGapPts,
            double medianShapeHeightPts)
        {
            // The gap rule does not depend on the side, so the left gap estimate is reused here.
            // The smaller of the two results is clamped to between 2 and the row count.
            int n = rows.Count;
            if (n <= 2)
            {
                return n;
            }

            int byGap = DeduceExclusiveLeftPartnerRowEndByBetweenRowGap(
                rows, snapByShape, rowGapPts, medianShapeHeightPts);
            int byLeft = DeduceExclusiveRightPartnerRowEndByLeftBoundary(
                rows, rightExclusive, snapByShape, medianShapeHeightPts);
            return Math.Min(n, Math.Max(2, Math.Min(byGap, byLeft)));
        }

        /// <summary>
        /// 自上而下：整行左缘均不早于主图右缘（减容差）时连续计为主图右侧的伙伴行；
        /// 若全部行都满足且最底行≥2 联排、左缘贴近主图左缘，则最底行不计入。
        /// </summary>
        private static int CountConsecutivePartnerRowsRightOfMain(
            IReadOnlyList<List<Shape>> rows,
            Shape main,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            double medianHeightPts)
        {
            // Counts rows from the top while a row's leftmost shape starts no more than rightInset
            // left of the main shape's right edge, with rightInset = max(10, 6% of median height).
            // A null or empty row, or one reaching further left, stops the count.
            double rMainL = snap[main].Left;
            double rMainR = snap[main].Left + snap[main].Width;
            double rightInset = Math.Max(10, medianHeightPts * 0.06);
            int count = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                if (rows[r] == null || rows[r].Count == 0)
                {
                    break;
                }

                double minLeft = rows[r].Min(s => snap[s].Left);
                if (minLeft + 0.001 < rMainR - rightInset)
                {
                    break;
                }

                count++;
            }

            int n = rows.Count;
            // When three or more rows all pass, a bottom row of two or more shapes starting within
            // leftSlack of main's left edge is treated as a band under main, not a partner, and is
            // dropped from the count. leftSlack = max(20, 18% of median height).
            if (n >= 3 && count >= n)
            {
                List<Shape> bottom = rows[n - 1];
                if (bottom.Count >= 2)
                {
                    double bottomMin = bottom.Min(s => snap[s].Left);
                    double leftSlack = Math.Max(20, medianHeightPts * 0.18);
                    if (bottomMin <= rMainL + leftSlack)
                    {
                        count = n - 1;
                    }
                }
            }

            return Math.Max(0, count);
        }

        /// <summary>
        /// 自上而下：整行右缘均未越过主图左缘超过容差时连续计为主图左侧的伙伴行；
        /// 若全部行都满足且最底行≥2 联排、右缘贴近主图右缘，则最底行不计入。
        /// </summary>
        private static int CountConsecutivePartnerRowsLeftOfMain(
            IReadOnlyList<List<Shape>> rows,
            Shape main,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap,
            double medianHeightPts)
        {
            // Mirror of the right-hand count: a row stops the count once its rightmost edge passes
            // main's left edge by more than leftInset. A null or empty row also stops it.
            double rMainL = snap[main].Left;
            double rMainR = snap[main].Left + snap[main].Width;
            double leftInset = Math.Max(10, medianHeightPts * 0.06);
            int count = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                if (rows[r] == null || rows[r].Count == 0)
                {
                    break;
                }

                double rowRight = rows[r].Max(s => snap[s].Left + snap[s].Width);
                if (rowRight - leftInset > rMainL)
                {
                    break;
                }

                count++;
            }

            int n = rows.Count;
            // When all rows pass, the same bottom-row rule applies mirrored: a bottom row of two
            // or more shapes reaching within rightSlack of main's right edge is dropped.
            if (n >= 3 && count >= n)
            {
                List<Shape> bottom = rows[n - 1];
                if (bottom.Count >= 2)
                {
                    double bottomRight = bottom.Max(s => snap[s].Left + snap[s].Width);
                    double rightSlack = Math.Max(20, medianHeightPts * 0.18);
                    if (bottomRight >= rMainR - rightSlack)
                    {
                        count = n - 1;
                    }
                }
            }

            return Math.Max(0, count);
        }

        private static Dictionary<Shape, PlannedLayoutRect> TryComputeExclusiveRightWideStripOnePassPlan(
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
            // Returns null whenever any size would fall under 8 points or a row is empty or
            // degenerate; otherwise the plan has one rectangle per shape, with main as a column
            // flush right in the wPt band.
            int n = rowsSansMain.Count;
            if (main == null || n == 0 || shapes.Count < 2)
            {
                return null;
            }

            // A forced partner count is clamped to between 1 and the row count; without one, the
            // rows lying left of main are counted.
            int partnerRowCount = forcePartnerRowCount.HasValue
                ? Math.Max(1, Math.Min(forcePartnerRowCount.Value, n))
                : CountConsecutivePartnerRowsLeftOfMain(rowsSansMain, main, snap, medianHeightPts);
            if (partnerRowCount < 1)
            {
                return null;
            }

            // A shape in a row is sized as its Aspect times the row height, so summed aspects give
            // a row's width per point of height.
            double rMineAsp = snap[main].Aspect;
            double sumInvForDegenerate = 0;
            double sumW0RowsIfUnstacked = 0;
            List<(List<Shape> rp, double rpInvSum, double columnWPt)> unstacked = new List<(List<Shape> rp, double rpInvSum, double columnWPt)>();
            // For each partner row, inv0 sums the aspects, and wTarg is wPt less k gaps (k − 1
            // between the shapes plus one before main). sumW0 adds wTarg/inv0, the row height if
            // main had no width, and sumInv adds 1/inv0, how much each point of main's width
            // lowers that height.
            for (int z = 0; z < partnerRowCount; z++)
            {
                List<Shape> rp0 = rowsSansMain[z].OrderBy(s => snap[s].Left).ToList();
                if (rp0.Count == 0)
                {
                    return null;
                }

                double inv0 = 0;
                foreach (Shape s in rp0)
                {
                    inv0 += snap[s].Aspect;
                }

                if (inv0 < 1e-9)
                {
                    return null;
                }

                int k = rp0.Count;
                double wTarg = wPt - k * colGap;
                if (wTarg < 8)
                {
                    return null;
                }

                sumInvForDegenerate += 1.0 / inv0;
                sumW0RowsIfUnstacked += wTarg / inv0;
                unstacked.Add((rp0, inv0, wTarg));
            }

            // When every partner row holds the same number of shapes, two or more, the
            // equal-column planner is tried first. A null result falls back to the aspect-based
            // sizing below.
            int nColsRight = unstacked[0].rp.Count;
            if (nColsRight >= 2 && unstacked.All(u => u.rp.Count == nColsRight))
            {
                Dictionary<Shape, PlannedLayoutRect> equalColStrip =
                    TryBuildExclusiveEqualColumnPartnerPlan(
                        shapes, main, unstacked, rowsSansMain, snap,
                        false,
                        anchorLeft, anchorTop, colGap, rowGap, wPt,
                        8, partnerRowCount, n);
                if (equalColStrip != null)
                {
                    return equalColStrip;
                }
            }

            // Main's width is its aspect times its height, and its height is the partner row
            // heights plus the row gaps. Solving gives net = (sumW0 − aspect × gaps × sumInv) / (1
            // + aspect × sumInv); e.g. wPt 1000, gaps of 10, main aspect 0.5 and two rows of two
            // square shapes give sumW0 980, sumInv 1, net 975 / 1.5 = 650.
            double scRow = 1.0 + rMineAsp * sumInvForDegenerate;
            if (scRow < 1e-9)
            {
                return null;
            }

            double hGaps = (partnerRowCount - 1) * rowGap;
            double net = (sumW0RowsIfUnstacked - rMineAsp * hGaps * sumInvForDegenerate) / scRow;
            if (net < 8)
            {
                return null;
            }

            // wPte is main's height and hB its width: in the example, height 660 and width 330.
            // That leaves each partner row (980 − 330) / 2 = 325 tall.
            double wPte = net + hGaps;
            double hB = rMineAsp * wPte;
            if (hB < 8 || wPte < 8)
            {
                return null;
            }

            // Main sits flush with the right edge of the wPt band at anchorTop; rectangles take
            // left, top, width and height, as the row placement below shows.
            var plan = new Dictionary<Shape, PlannedLayoutRect>(shapes.Count);
            plan[main] = new PlannedLayoutRect(
                GeomSnap(anchorLeft + wPt - hB),
                GeomSnap(anchorTop),
                GeomSnap(hB),
                GeomSnap(wPte));

            // A NaN result means the partner rows could not be placed. yTopStack is the position
            // that later rows continue below, one rowGap lower.
            if (double.IsNaN(PlaceExclusivePartnerRowsUniformOrAspect(
                    plan, unstacked, snap,
                    false,
                    anchorLeft, anchorTop, hB, wPte,
                    rMineAsp, colGap, rowGap, wPt, 8, out double yTopStack)))
            {
                return null;
            }

            // Rows after the partner rows span the full width wPt and stack downward, each one
            // rowGap below the last.
            double stackOrTopA = yTopStack + rowGap;
            for (int s2 = partnerRowCount; s2 < n; s2++)
            {
                List<Shape> rp2 = rowsSansMain[s2].OrderBy(s => snap[s].Left).ToList();
                if (rp2.Count == 0)
                {
                    return null;
                }

                double inv2 = 0;
                foreach (Shape s in rp2)
                {
                    inv2 += snap[s].Aspect;
                }

                if (inv2 < 1e-9)
                {
                    return null;
                }

                int k2 = rp2.Count;
                // hEff is the width left after the k2 − 1 inner gaps, and dividing it by the
                // summed aspects gives the shared row height sc2. E.g. wPt 1000, colGap 10 and
                // aspects 1, 1, 2 give hEff 980, sc2 245 and widths 245, 245, 490.
                double hEff = wPt - Math.Max(0, k2 - 1) * colGap;
                if (hEff < 8)
                {
                    return null;
                }

                double sc2 = hEff / inv2;
                if (sc2 < 8)
                {
                    return null;
                }

                double xL = anchorLeft;
                foreach (Shape z in rp2)
                {
                    double wLoc = snap[z].Aspect * sc2;
                    if (wLoc < 8)
                    {
                        return null;
                    }

                    plan[z] = new PlannedLayoutRect(GeomSnap(xL), GeomSnap(stackOrTopA), GeomSnap(wLoc), GeomSnap(sc2));
                    xL += wLoc + colGap;
                }

                stackOrTopA += sc2 + rowGap;
            }

            // The plan is kept only if every shape got a rectangle. A shape missing from the rows
            // leaves the counts unequal.
            if (plan.Count != shapes.Count)
            {
                return null;
            }

            return plan;
        }
    }
}
