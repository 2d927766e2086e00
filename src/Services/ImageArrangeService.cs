/*
 * Lays out PowerPoint picture shapes on the active slide. One path places a confirmed span plan on
 * a uniform grid: each picture fills a rectangle of one or more cells, and the shared row height
 * comes from the pictures' aspect ratios. The other path computes planned rectangles, without
 * writing them, for a tall centre "pillar" shape with strips of rows on either side, or with one
 * or two full-height mains beside it. Both paths read aspect ratios from layout snapshots taken
 * before anything moves. Gaps and widths are in points, converted from centimetre options.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        /// <summary>
        /// Needs an active slide, non-null options and a plan with at least one span cell. At least
        /// two of the plan's cells must match a shape in the list by Id. Plan cells whose ShapeId
        /// is not in the list are dropped silently. Every matched picture is written into its slot,
        /// then the group-width fit, inset sync and scale-bar sync run in that order.
        /// </summary>
        public static void ArrangeConfirmedSpanGrid(
            Application app,
            ArrangeOptions options,
            IReadOnlyList<Shape> shapes,
            ArrangeStructurePlan plan)
        {
            // The slide is read again further down to hand to the inset and scale-bar sync, so a
            // missing window or view is rejected here before anything changes.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (plan?.SpanCells == null || plan.SpanCells.Count == 0)
            {
                throw new InvalidOperationException("跨格方案缺少单元。");
            }

            // Grid dimensions below 1 are raised to 1, so the slot-width division and the row
            // arrays are never empty.
            int gridRows = Math.Max(1, plan.SpanGridRows);
            int gridCols = Math.Max(1, plan.SpanGridCols);
            // ToDictionary throws ArgumentException if two shapes share an Id, so the incoming
            // list must hold distinct shapes.
            Dictionary<int, Shape> byId = shapes.ToDictionary(static s => s.Id);
            List<(Shape Image, ArrangeFigureRef Ref)> entries = new List<(Shape, ArrangeFigureRef)>();
            foreach (ArrangeFigureRef cell in plan.SpanCells)
            {
                if (byId.TryGetValue(cell.ShapeId, out Shape image))
                {
                    entries.Add((image, cell));
                }
            }

            // Fewer than two matched pictures is treated as an error, even if the plan itself
            // lists more cells.
            if (entries.Count < 2)
            {
                throw new InvalidOperationException("跨格可排版图片不足。");
            }

            // Called only after every validation throw above has passed, and before the first
            // shape is changed.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            List<Shape> allShapes = entries.Select(static i => i.Image).ToList();
            // All sizes and aspect ratios below come from these snapshots, not from live shapes.
            // This keeps them from changing as earlier pictures in the loop are moved. The grid's
            // top-left anchor is the smallest snapshot left and top among the pictures.
            Dictionary<Shape, SubFigureLayoutSnap> snaps = CollectSubFigureLayoutSnapshots(allShapes);
            double left0 = allShapes.Min(s => snaps[s].Left);
            double top0 = allShapes.Min(s => snaps[s].Top);
            double colGap = CmToPoints(Math.Max(0d, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0d, options.RowGapCm));
            // The target width is floored at 0.01 cm before conversion. A zero or negative
            // resolved width therefore reaches the slot check below and throws, rather than
            // dividing into a negative slot.
            double targetW = CmToPoints(Math.Max(
                0.01d,
                ResolvePositionRowTargetWidthCm(options)));
            // Slot width is the target width minus the gaps between columns, shared equally.
            // Example: 500 pt wide, 3 columns, 10 pt gap gives (500 - 20) / 3 = 160 pt per column.
            double slotW = (targetW - Math.Max(0, gridCols - 1) * colGap) / gridCols;
            if (slotW < 1d)
            {
                throw new InvalidOperationException("跨格列宽过小，请增大组图总宽或减小列距。");
            }

            // First pass: finds, for each row, the tallest height any picture touching that row
            // would need if it filled its full spanned width.
            double[] rowHeights = new double[gridRows];
            foreach ((Shape image, ArrangeFigureRef cell) in entries)
            {
                int span = Math.Max(1, cell.RowSpan);
                int colSpan = Math.Max(1, cell.ColSpan);
                double slotWOuter = colSpan * slotW + Math.Max(0, colSpan - 1) * colGap;
                double ar = Math.Max(0.000001d, snaps[image].Width / Math.Max(0.000001d, snaps[image].Height));
                // Row height one picture needs: spanned width divided by aspect ratio, less the
                // inner row gaps, shared over the rows it spans. Example: 2 columns of 160 pt with
                // a 10 pt gap gives 330 pt. At aspect 1.5 that is 220 pt tall. Over 2 rows with a
                // 10 pt gap each row needs (220 - 10) / 2 = 105 pt.
                double h = (slotWOuter / ar - Math.Max(0, span - 1) * rowGap) / span;
                int r0 = Math.Max(0, Math.Min(gridRows - 1, cell.GridRow));
                for (int r = r0; r < r0 + span && r < gridRows; r++)
                {
                    rowHeights[r] = Math.Max(rowHeights[r], h);
                }
            }

            // Every row gets the same height. If no picture gave a usable height, the fallback is
            // three quarters of a column width.
            double rowH = rowHeights.Max();
            if (rowH < 1d)
            {
                rowH = slotW * 0.75d;
            }

            // With two or more usable row heights, the shared height is capped at 1.35 times the
            // median, so one very tall picture cannot stretch every row.
            List<double> positiveHeights = rowHeights.Where(static v => v > 1d).OrderBy(static v => v).ToList();
            if (positiveHeights.Count >= 2)
            {
                // With an even count this takes the upper of the two middle values. Example:
                // heights 100, 120 and 300 give a median of 120 and a cap of 162, so rows become
                // 162 pt instead of 300.
                double medianH = positiveHeights[positiveHeights.Count / 2];
                rowH = Math.Min(rowH, medianH * 1.35d);
                rowH = Math.Max(rowH, medianH * 0.85d);
            }

            // Row tops are cumulative from the anchor: each row starts one row height plus one row
            // gap below the previous one.
            double[] rowTops = new double[gridRows];
            rowTops[0] = top0;
            for (int r = 1; r < gridRows; r++)
            {
                rowTops[r] = rowTops[r - 1] + rowH + rowGap;
            }

            // Inset positions relative to their mains are captured before the mains move. They are
            // handed to the sync call at the end so the insets can follow.
            Dictionary<int, InsetFigureArrangeCompanionService.MainSlideBBox> insetPlacements =
                InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(allShapes);
            Slide slide = (Slide)app.ActiveWindow.View.Slide;

            foreach ((Shape image, ArrangeFigureRef cell) in entries)
            {
                // Out-of-range positions are clamped into the grid, and spans are cut so a picture
                // never runs past the last row or column.
                int r0 = Math.Max(0, Math.Min(gridRows - 1, cell.GridRow));
                int c0 = Math.Max(0, Math.Min(gridCols - 1, cell.GridCol));
                int span = Math.Max(1, Math.Min(cell.RowSpan, gridRows - r0));
                int colSpan = Math.Max(1, Math.Min(cell.ColSpan, gridCols - c0));

                double slotL = left0 + c0 * (slotW + colGap);
                double slotT = rowTops[r0];
                double slotW2 = colSpan * slotW + Math.Max(0, colSpan - 1) * colGap;
                double slotH2 = span * rowH + Math.Max(0, span - 1) * rowGap;

                // Pictures that span more than one cell are pinned to the top-left of their slot.
                // Single-cell pictures are centred.
                bool multiCell = span * colSpan > 1;
                FitShapeInSpanSlot(image, snaps[image], slotL, slotT, slotW2, slotH2, preferFillWidth: multiCell);
            }

            // The optional maximum group width is applied after every picture is placed. It acts
            // on the whole group, not per slot.
            if (options.MaxGroupWidthCm > 0)
            {
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    allShapes,
                    CmToPoints(options.MaxGroupWidthCm),
                    Math.Max(0d, options.MaxGroupWidthFitLeftMarginPt));
            }

            // Insets are synced before scale bars, and both run on the final positions.
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(
                slide,
                allShapes,
                insetPlacements);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }

        /// <summary>
        /// Scales the snapshot's aspect ratio to the slot's width, then shrinks to the slot's
        /// height if it would overflow. Both branches compute the same size, so the flag only
        /// changes alignment. Example: a 200 x 100 slot with aspect 1.5 gives 200 x 133. That
        /// overflows, so the result is 150 x 100, centred 25 pt in from the left unless the flag is
        /// set.
        /// </summary>
        private static void FitShapeInSpanSlot(
            Shape shape,
            SubFigureLayoutSnap snap,
            double slotL,
            double slotT,
            double slotW,
            double slotH,
            bool preferFillWidth = false)
        {
            double ar = Math.Max(0.000001d, snap.Width / Math.Max(0.000001d, snap.Height));
            double targetW;
            double targetH;
            if (preferFillWidth)
            {
                targetW = slotW;
                targetH = targetW / ar;
                if (targetH > slotH)
                {
                    targetH = slotH;
                    targetW = targetH * ar;
                }
            }
            else
            {
                targetW = slotW;
                targetH = targetW / ar;
                if (targetH > slotH)
                {
                    targetH = slotH;
                    targetW = targetH * ar;
                }
            }

            // With the fill flag the shape sits at the slot's left and top edges. Without it, the
            // spare width and height are split evenly on both sides.
            double targetLeft = slotL + (slotW - targetW) * (preferFillWidth ? 0d : 0.5d);
            double targetTop = slotT + (preferFillWidth ? 0d : (slotH - targetH) * 0.5d);
            ShapeLayoutFrameWriter.Write(shape, targetLeft, targetTop, targetW, targetH);
        }

        /// <summary>
        /// Turns structure rows into rows of shapes, dropping figure refs the resolver cannot find.
        /// A null row, or a row without figures, still adds an empty list, so row indices stay
        /// aligned with the input. A null rows or resolver argument returns an empty list.
        /// </summary>
        private static List<List<Shape>> ResolvePartnerShapeRows(
            IReadOnlyList<ArrangeStructureRow> rows,
            Func<ArrangeFigureRef, Shape?> resolve)
        {
            List<List<Shape>> list = new List<List<Shape>>();
            if (rows == null || resolve == null)
            {
                return list;
            }

            foreach (ArrangeStructureRow row in rows)
            {
                List<Shape> t = new List<Shape>();
                if (row?.Figures == null)
                {
                    list.Add(t);
                    continue;
                }

                foreach (ArrangeFigureRef fig in row.Figures)
                {
                    Shape? s = resolve(fig);
                    if (s != null)
                    {
                        t.Add(s);
                    }
                }

                list.Add(t);
            }

            return list;
        }

        /// <summary>
        /// Plans, without moving anything, a left strip, a centre pillar and a right strip. Each
        /// strip holds one band of pictures per row, and every band has the same height. The pillar
        /// is as tall as all rows plus their gaps. The whole layout fills totalW exactly. Returns
        /// null whenever no positive layout fits.
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect>? TryComputeConfirmedCenterPillarRects(
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps,
            Shape? pillar,
            IReadOnlyList<IReadOnlyList<Shape>> leftBands,
            IReadOnlyList<IReadOnlyList<Shape>> rightBands,
            double anchorLeft,
            double anchorTop,
            double colGap,
            double rowGap,
            double totalW)
        {
            // Local helper returning a shape's snapshot aspect ratio, width over height, kept
            // above zero.
            double W(Shape shape) =>
                Math.Max(0.000001d, snaps[shape].Width / Math.Max(0.000001d, snaps[shape].Height));

            // Returns null rather than throwing when there is no pillar, no snapshots or no usable
            // width.
            if (pillar == null || snaps == null || totalW < 1d)
            {
                return null;
            }

            int rowN = Math.Max(
                leftBands != null ? leftBands.Count : 0,
                rightBands != null ? rightBands.Count : 0);
            if (rowN < 1)
            {
                return null;
            }

            // If either side is a single picture tall enough to run the full height beside the
            // pillar, a different layout is used.
            Shape? leftFull = TryGetCenterSideFullHeightMain(leftBands, snaps, pillar, rowN);
            Shape? rightFull = TryGetCenterSideFullHeightMain(rightBands, snaps, pillar, rowN);
            if (leftFull != null || rightFull != null)
            {
                return TryComputeCenterPillarWithFullHeightSideMains(
                    snaps,
                    pillar,
                    leftBands,
                    rightBands,
                    leftFull,
                    rightFull,
                    anchorLeft,
                    anchorTop,
                    colGap,
                    rowGap,
                    totalW,
                    rowN);
            }

            double pW = W(pillar);
            double[] w1 = new double[rowN];
            double[] w2 = new double[rowN];
            int[] leftCount = new int[rowN];
            int[] rightCount = new int[rowN];
            for (int r = 0; r < rowN; r++)
            {
                IReadOnlyList<Shape> L = r < (leftBands != null ? leftBands.Count : 0)
                    ? leftBands[r]
                    : Array.Empty<Shape>();
                IReadOnlyList<Shape> R = r < (rightBands != null ? rightBands.Count : 0)
                    ? rightBands[r]
                    : Array.Empty<Shape>();
                leftCount[r] = L != null ? L.Count : 0;
                rightCount[r] = R != null ? R.Count : 0;
                w1[r] = L != null
                    ? L.Sum(s => W(s))
                    : 0d;
                w2[r] = R != null
                    ? R.Sum(s => W(s))
                    : 0d;
            }

            // Average band aspect sum over the rows that have pictures. On a side with no pictures
            // DefaultIfEmpty makes this 1.
            double m1 = w1.Where((_, i) => leftCount[i] > 0).DefaultIfEmpty(1d).Average();
            double m2 = w2.Where((_, i) => rightCount[i] > 0).DefaultIfEmpty(1d).Average();
            double padColL = 0d;
            double padColR = 0d;
            double psumL = 0d;
            double psumR = 0d;
            for (int r = 0; r < rowN; r++)
            {
                if (leftCount[r] > 0)
                {
                    psumL = Math.Max(psumL, w1[r]);
                    padColL = Math.Max(padColL, Math.Max(0, leftCount[r] - 1) * colGap);
                }

                if (rightCount[r] > 0)
                {
                    psumR = Math.Max(psumR, w2[r]);
                    padColR = Math.Max(padColR, Math.Max(0, rightCount[r] - 1) * colGap);
                }
            }

            // A side with no pictures takes that fallback value. It therefore still reserves a
            // strip one row height wide.
            if (psumL < 1e-6)
            {
                psumL = m1;
            }

            if (psumR < 1e-6)
            {
                psumR = m2;
            }

            // The width equation is totalW = (psumL + psumR + rowN*pW)*s0 + padColL + padColR +
            // 2*colGap + pW*(rowN-1)*rowGap. The pillar's width is its aspect ratio times its
            // height, rowN*s0 plus the row gaps. This line collects the constant terms and the
            // next line collects the coefficient of s0.
            double restW = 2d * colGap + padColL + padColR + (rowN - 1) * rowGap * pW;
            double restH = rowN * pW + psumL + psumR;
            if (restH < 1e-6)
            {
                return null;
            }

            // Example: rowN 2, pillar aspect 0.5, one picture of aspect 1.5 per band on each side,
            // 10 pt gaps, totalW 500. restW is 20 + 0.5*10 = 25 and restH is 1 + 3 = 4. That gives
            // s0 = 475 / 4 = 118.75.
            double s0 = (totalW - restW) / restH;
            if (s0 < 1d || double.IsNaN(s0) || double.IsInfinity(s0))
            {
                return null;
            }

            // Continuing the example: each strip is 178.125 wide and the pillar is 500 - 356.25 -
            // 20 = 123.75 wide. That matches 0.5 times its height of 247.5.
            double iw1 = psumL * s0 + padColL;
            double iw2 = psumR * s0 + padColR;
            double pW2 = totalW - iw1 - iw2 - 2d * colGap;
            if (iw1 < 1 || iw2 < 1 || pW2 < 1)
            {
                return null;
            }

            double iH = rowN * s0 + (rowN - 1) * rowGap;
            double startX1 = anchorLeft;
            double immA = anchorLeft + iw1 + colGap;
            double x2 = immA + pW2 + colGap;
            Dictionary<Shape, PlannedLayoutRect> d = new Dictionary<Shape, PlannedLayoutRect>
            {
                [pillar] = new PlannedLayoutRect(immA, anchorTop, pW2, iH)
            };
            double colYb = anchorTop;
            for (int r = 0; r < rowN; r++)
            {
                IReadOnlyList<Shape> Lrow = r < (leftBands != null ? leftBands.Count : 0)
                    ? leftBands[r]
                    : Array.Empty<Shape>();
                IReadOnlyList<Shape> Rrow = r < (rightBands != null ? rightBands.Count : 0)
                    ? rightBands[r]
                    : Array.Empty<Shape>();
                // Both strips start at the same top for a given row and share its height s0. Each
                // row then moves down by one band plus a row gap.
                PlaceRowInStrip(d, Lrow, snaps, startX1, colYb, iw1, s0, colGap);
                PlaceRowInStrip(d, Rrow, snaps, x2, colYb, iw2, s0, colGap);
                colYb += s0 + rowGap;
            }

            return d;
        }

        /// <summary>
        /// Finds a side made of exactly one distinct picture, matched by Id across all of that
        /// side's bands, whose snapshot height is close to the pillar's. Returns null otherwise.
        /// </summary>
        private static Shape? TryGetCenterSideFullHeightMain(
            IReadOnlyList<IReadOnlyList<Shape>> bands,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps,
            Shape pillar,
            int rowN)
        {
            if (bands == null || snaps == null || pillar == null || !snaps.ContainsKey(pillar))
            {
                return null;
            }

            List<Shape> unique = new List<Shape>();
            int nonEmptyRows = 0;
            foreach (IReadOnlyList<Shape> band in bands)
            {
                if (band == null || band.Count == 0)
                {
                    continue;
                }

                nonEmptyRows++;
                foreach (Shape s in band)
                {
                    if (s != null && unique.All(d => d.Id != s.Id))
                    {
                        unique.Add(s);
                    }
                }
            }

            // Two or more distinct pictures, or none, rule out a full-height main on that side.
            if (unique.Count != 1 || !snaps.ContainsKey(unique[0]))
            {
                return null;
            }

            Shape candidate = unique[0];
            double pH = Math.Max(0.001d, snaps[pillar].Height);
            double cH = Math.Max(0.001d, snaps[candidate].Height);
            // Example: a pillar 200 pt high accepts a candidate 130 pt or taller outright.
            if (cH >= pH * 0.65d)
            {
                return candidate;
            }

            // A shorter candidate of at least 45% still qualifies when there are two or more rows
            // and it appears in only one band. Example: with the pillar at 200, a 100 pt picture
            // in a single band passes at 90 or more.
            if (rowN >= 2 && nonEmptyRows == 1 && cH >= pH * 0.45d)
            {
                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Plans the layout when one or both sides are a single full-height main. The pillar and
        /// the main(s) span the full height. The remaining side, if any, is split into row bands.
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect>? TryComputeCenterPillarWithFullHeightSideMains(
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps,
            Shape? pillar,
            IReadOnlyList<IReadOnlyList<Shape>> leftBands,
            IReadOnlyList<IReadOnlyList<Shape>> rightBands,
            Shape? leftFull,
            Shape? rightFull,
            double anchorLeft,
            double anchorTop,
            double colGap,
            double rowGap,
            double totalW,
            int rowN)
        {
            double W(Shape shape) =>
                Math.Max(0.000001d, snaps[shape].Width / Math.Max(0.000001d, snaps[shape].Height));

            double pW = W(pillar!);
            double fL = leftFull != null ? W(leftFull) : 0d;
            double fR = rightFull != null ? W(rightFull) : 0d;
            double psumInterior = 0d;
            double padCol = 0d;
            // When the left has no full main, the left bands become the interior strip and the
            // right full main must be present. The reverse holds otherwise.
            bool interiorOnLeft = leftFull == null;
            IReadOnlyList<IReadOnlyList<Shape>> interiorBands = interiorOnLeft ? leftBands : rightBands;

            // With mains on both sides all three share one height, and their widths follow their
            // aspect ratios. Example: aspects 1, 0.5 and 1 with totalW 520 and 10 pt gaps give
            // height 500 / 2.5 = 200. The widths are then 200, 100 and 200. Bands and row gap are
            // ignored here.
            if (leftFull != null && rightFull != null)
            {
                double sumWS = fL + pW + fR;
                if (sumWS < 1e-6)
                {
                    return null;
                }

                double fHst = (totalW - 2d * colGap) / sumWS;
                if (fHst < 1d || double.IsNaN(fHst) || double.IsInfinity(fHst))
                {
                    return null;
                }

                double widthL = fL * fHst;
                double widthP = pW * fHst;
                double widthR = fR * fHst;
                return new Dictionary<Shape, PlannedLayoutRect>
                {
                    [leftFull] = new PlannedLayoutRect(anchorLeft, anchorTop, widthL, fHst),
                    [pillar!] = new PlannedLayoutRect(anchorLeft + widthL + colGap, anchorTop, widthP, fHst),
                    [rightFull] = new PlannedLayoutRect(anchorLeft + widthL + colGap + widthP + colGap, anchorTop, widthR, fHst)
                };
            }

            // The interior strip width is driven by its widest band: the largest aspect sum, plus
            // the largest total of inner column gaps.
            for (int r = 0; r < rowN; r++)
            {
                IReadOnlyList<Shape> inBand = r < (interiorBands != null ? interiorBands.Count : 0)
                    ? interiorBands[r]
                    : Array.Empty<Shape>();
                int nIn = inBand != null ? inBand.Count : 0;
                if (nIn <= 0)
                {
                    continue;
                }

                psumInterior = Math.Max(psumInterior, inBand.Sum(s => W(s)));
                padCol = Math.Max(padCol, Math.Max(0, nIn - 1) * colGap);
            }

            if (psumInterior < 1e-6)
            {
                return null;
            }

            double refWidth = leftFull != null ? fL : fR;
            int rj = rowN;
            double gChain = (rowN - 1) * rowGap;
            double denBase = psumInterior + (refWidth + pW) * rj;
            double gaps = padCol + (refWidth + pW) * gChain + 2d * colGap;
            if (denBase < 1e-6)
            {
                return null;
            }

            // Solves totalW = psumInterior*s1 + padCol + (refWidth + pW)*(rowN*s1 +
            // (rowN-1)*rowGap) + 2*colGap for the band height s1. Example: rowN 2, psum 2, padCol
            // 10, refWidth 1, pW 0.5, 10 pt gaps and totalW 600. denBase is 5 and gaps is 45, so
            // s1 = 111.
            double s1 = (totalW - gaps) / denBase;
            if (s1 < 1d || double.IsNaN(s1) || double.IsInfinity(s1))
            {
                return null;
            }

            // Despite the names, pHroute, fullRefH and pillarH are widths: of the interior strip,
            // the full main and the pillar. In the example they are 232, 232 and 116, and with the
            // two gaps they sum to 600.
            double rowAlongAll = rowN * s1 + (rowN - 1) * rowGap;
            double pHroute = psumInterior * s1 + padCol;
            double fullRefH = refWidth * rowAlongAll;
            double pillarH = pW * rowAlongAll;
            if (pHroute < 1 || fullRefH < 1 || pillarH < 1)
            {
                return null;
            }

            // If rounding leaves the widths more than 0.75 pt off totalW, the widths, the column
            // height and the band height are all scaled by one factor. The row gaps are not
            // scaled.
            if (Math.Abs(pHroute + fullRefH + pillarH + 2d * colGap - totalW) > 0.75d)
            {
                double k = (totalW - 2d * colGap) / Math.Max(0.000001d, pHroute + fullRefH + pillarH);
                pHroute *= k;
                fullRefH *= k;
                pillarH *= k;
                rowAlongAll *= k;
                s1 *= k;
            }

            Dictionary<Shape, PlannedLayoutRect> d = new Dictionary<Shape, PlannedLayoutRect>();
            // The interior strip sits on the side with no full main. The pillar always stays in
            // the middle.
            if (interiorOnLeft)
            {
                double left0 = anchorLeft;
                double x1 = anchorLeft + pHroute + colGap;
                double x2 = x1 + pillarH + colGap;
                d[pillar!] = new PlannedLayoutRect(x1, anchorTop, pillarH, rowAlongAll);
                d[rightFull!] = new PlannedLayoutRect(x2, anchorTop, fullRefH, rowAlongAll);
                double para = anchorTop;
                for (int r = 0; r < rowN; r++)
                {
                    IReadOnlyList<Shape> bandL = r < (leftBands != null ? leftBands.Count : 0)
                        ? leftBands[r]
                        : Array.Empty<Shape>();
                    PlaceRowInStrip(d, bandL, snaps, left0, para, pHroute, s1, colGap);
                    para += s1 + rowGap;
                }
            }
            else
            {
                double left0 = anchorLeft;
                double x1 = anchorLeft + fullRefH + colGap;
                double x2 = x1 + pillarH + colGap;
                d[leftFull!] = new PlannedLayoutRect(left0, anchorTop, fullRefH, rowAlongAll);
                d[pillar!] = new PlannedLayoutRect(x1, anchorTop, pillarH, rowAlongAll);
                double para = anchorTop;
                for (int r = 0; r < rowN; r++)
                {
                    IReadOnlyList<Shape> bandM = r < (rightBands != null ? rightBands.Count : 0)
                        ? rightBands[r]
                        : Array.Empty<Shape>();
                    PlaceRowInStrip(d, bandM, snaps, x2, para, pHroute, s1, colGap);
                    para += s1 + rowGap;
                }
            }

            return d;
        }

        /// <summary>
        /// Places a row's pictures left to right from the strip's left edge, top-aligned, at a
        /// shared height. A null or empty row, or a strip or row height under 1 pt, places nothing.
        /// Existing entries for these shapes are overwritten.
        /// </summary>
        private static void PlaceRowInStrip(
            Dictionary<Shape, PlannedLayoutRect> planned,
            IReadOnlyList<Shape> row,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps,
            double left,
            double top,
            double stripW,
            double rowH,
            double colGap)
        {
            if (row == null || row.Count == 0 || stripW < 1d || rowH < 1d)
            {
                return;
            }

            double padTot = Math.Max(0, row.Count - 1) * colGap;
            // Natural width is the width each picture takes at the full row height, plus the gaps
            // between pictures.
            double naturalW = row.Sum(s => snaps[s].Width / Math.Max(0.000001d, snaps[s].Height) * rowH) + padTot;
            // The row shrinks only if it overflows the strip by more than 0.35 pt. Narrower rows
            // keep full height and leave the spare width on the right. Example: strip 200, row
            // height 100, aspects 1.5 and 1, gap 10. The natural width is 260, so the scale is 200
            // / 260, about 0.77.
            double faceScale = naturalW > stripW + 0.35d ? stripW / naturalW : 1d;
            double cursorX = left;
            foreach (Shape s in row)
            {
                double ar = Math.Max(0.000001d, snaps[s].Width / Math.Max(0.000001d, snaps[s].Height));
                // Sizes are floored at 2 pt, so very small scales can push the row slightly past
                // the strip.
                double w = Math.Max(2d, ar * rowH * faceScale);
                double h = Math.Max(2d, rowH * faceScale);
                planned[s] = new PlannedLayoutRect(cursorX, top, w, h);
                // The gap is scaled by the same factor as the pictures, so a shrunk row fits the
                // strip exactly.
                cursorX += w + colGap * faceScale;
            }
        }
    }
}
