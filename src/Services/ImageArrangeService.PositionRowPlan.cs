/*
 * Computes a planned rectangle for every shape, laying the shapes out in horizontal rows inside a
 * target width that starts at the anchor point. It first tries a footer-row plan. It then looks
 * for a full-height left and/or right side column, whose resolvers also return the rows beside it;
 * when neither is found, it clusters the shapes into rows by vertical position. Target sizes keep
 * each shape's aspect ratio: a base height comes from what each row needs to fill its width
 * budget, shapes that span several row bands get multiples of it, and repeated passes rescale
 * talls, side columns and over-wide rows until the changes are tiny. Positions are then assigned
 * row by row, and rows are stretched toward the right edge except in a uniform grid. The local
 * functions share rows, bandOverlap, rowDominantTalls and targetWh, so targetWh must hold every
 * shape before any pass reads it.
 */
using HelixToolkit.Wpf;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EVNERIA.UI;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        // Heights within this of the row's tallest tie with it; a tall is re-spanned only above this multiple of the row height.
        private const double bandTieTolPt = 1.5;
        /// <summary>
        /// Used as baseH times this value in the final pass and in RowAtomicAna. With a base height
        /// of 100 pt, a dominant tall is re-spanned only when its snapshot height is above 112 pt.
        /// </summary>
        private const double tallAtomicMinRatioVsStd = 1.12;

        /// <summary>按行布局计划。</summary>
        private static Dictionary<PowerPointShape, PlannedLayoutRect> ComputePositionRowLayoutPlan(
            IReadOnlyList<PowerPointShape> shapes,
            IReadOnlyDictionary<PowerPointShape, SubFigureLayoutSnap> snapByShape,
            ArrangeOptions options,
            double anchorLeft,
            double anchorTop)
        {
            // Negative gap options are clamped to zero before the centimetre-to-point conversion,
            // so later budgets never grow from a negative gap.
            double colGap = CmToPoints(Math.Max(0.0, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0.0, options.RowGapCm));
            // The target width is at least 0.01 cm, which keeps the width budgets positive before
            // their own 12 pt floors apply.
            double wPt = CmToPoints(Math.Max(0.01, ResolvePositionRowTargetWidthCm(options)));
            // Clamped to the range 0.15 to 0.55. A shape joins a row band only when at least this
            // fraction of its band-capped height overlaps that band.
            double bandOverlapFrac = Math.Max(0.15, Math.Min(0.55, options.BandOverlapFractionForSpan));
            // The row tolerance is a fraction of the median shape height. For example, a fraction
            // of 0.2 and a median of 100 pt give 20 pt. The result never drops below 1 pt, and 72
            // pt stands in for the median when there are no shapes.
            double tolMedian = ResolveEffectiveRowBandTolerance(shapes, snapByShape, options);
            List<double> heightsMed = shapes.Select(sh => ShapeHeightPt(sh)).ToList();
            double medHForTol = heightsMed.Count > 0 ? Median(heightsMed) : 72.0;
            double tolPt = Math.Max(1.0, tolMedian * medHForTol);

            if (!options.SeedGridBeforePositionRow)
            {
                // The footer plan is tried only when grid seeding is off, and a non-null plan is
                // returned unchanged.
                var footerSleevePlan = TryIsolatedFooterRowPositionRowFitPlan(
                    shapes,
                    snapByShape,
                    options,
                    anchorLeft,
                    anchorTop,
                    medHForTol,
                    tolPt,
                    colGap,
                    rowGap,
                    wPt);
                if (footerSleevePlan != null)
                    return footerSleevePlan;
            }

            // Both pillars are set only when a left and a right column are both found.
            // exclusiveSideCol is set when just one side column is found.
            PowerPointShape pillarLeft = null;
            PowerPointShape pillarRight = null;
            PowerPointShape exclusiveSideCol = null;
            bool exclusiveSideIsRight = false;
            List<List<PowerPointShape>> rows;
            // The left side is tried first. The right resolver then runs on the shapes without the
            // left column, and when it succeeds its rows replace the left resolver's rows and the
            // layout becomes two pillars.
            if (!options.SeedGridBeforePositionRow
                && TryResolveExclusiveLeftColumnSpan(shapes, snapByShape, medHForTol, tolMedian,
                    out var exLeft, out var rowsLeftCol)
                && rowsLeftCol != null && rowsLeftCol.Count >= 1)
            {
                pillarLeft = exLeft;
                var rest = shapes.Where(s => s != exLeft).ToList();
                if (TryResolveExclusiveRightColumnSpan(rest, snapByShape, medHForTol, tolMedian,
                    out var exRight, out var rowsRightCol)
                    && rowsRightCol != null && rowsRightCol.Count >= 1)
                {
                    pillarRight = exRight;
                    rows = rowsRightCol;
                }
                else
                {
                    exclusiveSideCol = exLeft;
                    exclusiveSideIsRight = false;
                    rows = rowsLeftCol;
                }
            }
            else if (!options.SeedGridBeforePositionRow
                && TryResolveExclusiveRightColumnSpan(shapes, snapByShape, medHForTol, tolMedian,
                    out var exRightOnly, out var rowsRightOnly)
                && rowsRightOnly != null && rowsRightOnly.Count >= 1)
            {
                exclusiveSideCol = exRightOnly;
                exclusiveSideIsRight = true;
                rows = rowsRightOnly;
            }
            else
                rows = ClusterSubsetIntoRows(shapes, snapByShape, tolPt);
            // Orders rows by the smallest Top of their members, read from the PowerPoint shapes,
            // so row index 0 is the topmost row for every later step.
            rows = rows.OrderBy(r => r.Min(s => s.Top)).ToList();
            int rc = rows.Count;
            bool dualSidePillars = pillarLeft != null && pillarRight != null;
            // A uniform grid has no side columns, at least two rows, and the same count of two or
            // more shapes in every row, for example 3 rows of 4. Such a grid skips dominant-tall
            // detection and the final stretch.
            bool uniformRectGridNoSides = exclusiveSideCol == null && !dualSidePillars
                && rc >= 2 && rows[0].Count >= 2
                && rows.All(r => r.Count == rows[0].Count);
            // The rows before this index are the partner rows placed beside the side column(s);
            // later rows use the full width. With no side column it stays at the row count.
            int partnerRowEndExclusive = rc;
            if (dualSidePillars && rc >= 2)
            {
                int nL = DeduceExclusiveLeftPartnerRowEndCombined(rows, pillarLeft, snapByShape, rowGap, medHForTol);
                int nR = DeduceExclusiveRightPartnerRowEndCombined(rows, pillarRight, snapByShape, rowGap, medHForTol);
                // With two pillars, the smaller of the two partner counts wins, so both pillars
                // span the same leading rows.
                partnerRowEndExclusive = Math.Min(nL, nR);
            }
            else if (exclusiveSideCol != null && rc >= 2)
            {
                partnerRowEndExclusive = exclusiveSideIsRight
                    ? DeduceExclusiveRightPartnerRowEndCombined(rows, exclusiveSideCol, snapByShape, rowGap, medHForTol)
                    : DeduceExclusiveLeftPartnerRowEndCombined(rows, exclusiveSideCol, snapByShape, rowGap, medHForTol);
                // For a left column, a positive count of consecutive rows from
                // CountConsecutivePartnerRowsRightOfMain further caps the partner rows.
                if (!exclusiveSideIsRight && exclusiveSideCol != null)
                {
                    int rightRun = CountConsecutivePartnerRowsRightOfMain(rows, exclusiveSideCol, snapByShape, medHForTol);
                    if (rightRun >= 1)
                        partnerRowEndExclusive = Math.Min(partnerRowEndExclusive, rightRun);
                }
            }

            // Only a single side column reaches these one-pass plans, and a non-null plan ends the
            // method before any row-based sizing.
            if (!dualSidePillars && exclusiveSideCol != null && !exclusiveSideIsRight)
            {
                var p = TryComputeExclusiveLeftWideStripOnePassPlan(
                    shapes, snapByShape, exclusiveSideCol, rows, medHForTol,
                    anchorLeft, anchorTop, colGap, rowGap, wPt, null);
                if (p != null)
                    return p;
            }

            if (!dualSidePillars && exclusiveSideCol != null && exclusiveSideIsRight)
            {
                var p = TryComputeExclusiveRightWideStripOnePassPlan(
                    shapes, snapByShape, exclusiveSideCol, rows, medHForTol,
                    anchorLeft, anchorTop, colGap, rowGap, wPt, null);
                if (p != null)
                    return p;
            }

            // Each row band runs from the highest top to the lowest bottom among its members,
            // using snapshot geometry.
            double[] rowY0 = new double[rc];
            double[] rowY1 = new double[rc];
            for (int i = 0; i < rc; i++)
            {
                rowY0[i] = rows[i].Min(s => ShapeTopPt(s));
                rowY1[i] = rows[i].Max(s => ShapeBottomPt(s));
            }

            // For each shape, this lists the row indices whose band it overlaps by at least
            // bandOverlapFrac of min(shape height, band height). For example, a 200 pt shape over
            // a 100 pt band with 60 pt of overlap gives 60/100 = 0.6. Capping by the band height
            // lets a tall shape count in short bands it crosses.
            var bandOverlap = new Dictionary<PowerPointShape, List<int>>();
            foreach (var s in shapes)
            {
                var bands = new List<int>();
                for (int i = 0; i < rc; i++)
                {
                    double t0 = ShapeTopPt(s);
                    double t1 = ShapeBottomPt(s);
                    double ov = VerticalOverlapLen(t0, t1, rowY0[i], rowY1[i]);
                    if (ov <= 0.001)
                        continue;
                    double bandH = Math.Max(rowY1[i] - rowY0[i], 0.001);
                    double shapeH = Math.Max(0.001, Math.Min(t1 - t0, bandH));
                    double frac = ov / shapeH;
                    if (frac >= bandOverlapFrac)
                        bands.Add(i);
                }
                bandOverlap[s] = bands;
            }

            // Holds at most one shape per row, a shape clearly taller than the rest of its row.
            // The loop exits at once for side-column layouts and uniform grids, so then the set
            // stays empty.
            HashSet<PowerPointShape> rowDominantTalls = new HashSet<PowerPointShape>();
            // Both ratios are floored at 1.02, so a shape barely taller than its neighbours never
            // counts as dominant.
            double tallRatio = Math.Max(1.02, options.RowTallVsSecondRatio);
            double tallMedianRatio = Math.Max(1.02, options.RowTallVsMedianRatio);
            for (int i = 0; i < rc; i++)
            {
                if (exclusiveSideCol != null || dualSidePillars || uniformRectGridNoSides)
                    break;
                var row = rows[i];
                if (row.Count < 2)
                    continue;
                var hSorted = row.Select(ShapeHeightPt).Where(h => h > 0.001).OrderByDescending(h => h).ToList();
                if (hSorted.Count < 2)
                    continue;
                double hMax = hSorted[0];
                double hSecond = hSorted[1];
                double hMedRow = Median(row.Select(ShapeHeightPt).ToList());
                // With both ratios at 1.3 and heights 130, 100 and 90, the tallest meets 100×1.3
                // against the second and the median of 100, so it passes. At 129 pt it would be
                // skipped.
                if (hMax < hSecond * tallRatio || hMax < hMedRow * tallMedianRatio)
                    continue;
                PowerPointShape dom = row.OrderByDescending(ShapeHeightPt).First();
                double tH = ShapeHeightPt(dom);
                // Shapes within 1.5 pt of the tallest count as ties. With heights of 130 and 129,
                // keep is 2 and the row gets no dominant tall.
                int keep = row.Count(s => ShapeHeightPt(s) + bandTieTolPt >= tH);
                if (keep > 1)
                    continue;
                rowDominantTalls.Add(dom);
            }

            // These shapes are left out of row width maxima: both pillars, or a right side column.
            // A left side column is not left out.
            PowerPointShape omitSpanW1 = dualSidePillars ? pillarLeft : (exclusiveSideIsRight ? exclusiveSideCol : null);
            PowerPointShape omitSpanW2 = dualSidePillars ? pillarRight : null;
            // The width left for row contents after side columns. For example, wPt 600, pillars of
            // 100 and 80 pt and a 10 pt gap give 600 − 180 − 20 = 400 pt. The floor is 12 pt.
            double wPillarBudget = wPt;
            if (dualSidePillars && pillarLeft != null && pillarRight != null)
                wPillarBudget = Math.Max(12.0, wPt - ShapeWidthPt(pillarLeft) - ShapeWidthPt(pillarRight) - 2.0 * colGap);
            else if (exclusiveSideIsRight && exclusiveSideCol != null)
                wPillarBudget = Math.Max(12.0, wPt - ShapeWidthPt(exclusiveSideCol) - colGap);
            // For each row, this holds the height at which the row's non-dominant shapes exactly
            // fill the budget after reserving the widest dominant tall plus one gap. Rows made
            // only of talls add nothing.
            List<double> hNatRef = new List<double>();
            for (int i = 0; i < rc; i++)
            {
                // rowUnornii holds the row's shapes that are not dominant talls.
                var rowUnornii = rows[i].Where(s => !rowDominantTalls.Contains(s)).ToList();
                if (rowUnornii.Count == 0)
                    continue;
                // The widest dominant tall's snapshot width in this row, or 0 when the row has
                // none.
                double reserveTall = ColumnMaxW(
                    i, s => rowDominantTalls.Contains(s) ? ShapeWidthPt(s) : 0.0, omitSpanW1, omitSpanW2);
                double wBudget = wPillarBudget - reserveTall;
                if (reserveTall > 0.001)
                    wBudget -= colGap;
                wBudget = Math.Max(wBudget, 12.0);
                if (rowUnornii.Count >= 2)
                {
                    double sumWNat = rowUnornii.Sum(s => ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6));
                    // For a row scaled to one common height h, each width is h times its aspect
                    // ratio. The aspects are summed, and the budget minus gaps is divided by that
                    // sum. For example, a budget of 500 pt, two gaps of 10 pt and aspects
                    // totalling 2.4 give 200 pt.
                    double hRefRow = (wBudget - (rowUnornii.Count - 1) * colGap) / sumWNat;
                    hNatRef.Add(hRefRow);
                }
                else if (rowUnornii.Count == 1)
                {
                    // A lone shape fills the whole budget, so its height is the budget over its
                    // aspect. For example, 400 pt at an aspect of 2 gives 200 pt.
                    double rh = ShapeWidthPt(rowUnornii[0]) / Math.Max(ShapeHeightPt(rowUnornii[0]), 1e-6);
                    hNatRef.Add(wBudget / rh);
                }
            }

            // baseH is the median of the per-row heights. When no row contributed, it falls back
            // to the larger of the median shape height and 36 pt.
            double baseH = hNatRef.Count > 0 ? Median(hNatRef) : Math.Max(medHForTol, 36.0);
            var planned = new Dictionary<PowerPointShape, PlannedLayoutRect>(shapes.Count);
            Dictionary<PowerPointShape, (double w, double h)> targetWh = new Dictionary<PowerPointShape, (double w, double h)>();
            // Side columns span partnerRowEndExclusive rows plus the gaps between them. For
            // example, 3 rows, baseH 100 and rowGap 10 give 320 pt. Every other shape spans its
            // RowMaxEpsilon band count. All widths follow from each shape's aspect ratio.
            foreach (var s in shapes)
            {
                if (pillarLeft != null && s == pillarLeft)
                {
                    int eps = Math.Max(1, partnerRowEndExclusive);
                    double hRow = eps * baseH + (eps - 1) * rowGap;
                    targetWh[s] = (hRow * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6)), hRow);
                }
                else if (pillarRight != null && s == pillarRight)
                {
                    int eps = Math.Max(1, partnerRowEndExclusive);
                    double hRow = eps * baseH + (eps - 1) * rowGap;
                    targetWh[s] = (hRow * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6)), hRow);
                }
                else if (exclusiveSideCol != null && s == exclusiveSideCol)
                {
                    int epsS = Math.Max(1, partnerRowEndExclusive);
                    double hRow = epsS * baseH + (epsS - 1) * rowGap;
                    targetWh[s] = (hRow * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6)), hRow);
                }
                else
                {
                    // A shape overlapping bands 1 and 2 gets epsRow 2, so its height is 2×baseH +
                    // rowGap.
                    int epsRow = RowMaxEpsilon(s);
                    double hRow = epsRow * baseH + (epsRow - 1) * rowGap;
                    double newW = hRow * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6));
                    targetWh[s] = (newW, hRow);
                }
            }

            // Runs only after every shape has a target, because the pass and its clamp read
            // targetWh for every row member.
            FinalSameSpanTallScaleAndWidthClampPass();

            // 差异化分栏：先按各图原比例算「最严」撑满所有原子行所需高度 → H_T_row；粗匹配迭代。
            if ((dualSidePillars || exclusiveSideCol != null) && rc >= 2)
            {
                // This loop runs up to 6 rounds. It stops early once both the side-column width
                // and the model row height move less than 0.35 pt between rounds.
                double lastBalanceSpan = double.NaN;
                double lastBalanceRowH = double.NaN;
                if (dualSidePillars && pillarLeft != null && pillarRight != null)
                {
                    double rL = ShapeWidthPt(pillarLeft) / Math.Max(ShapeHeightPt(pillarLeft), 1e-6);
                    double rR = ShapeWidthPt(pillarRight) / Math.Max(ShapeHeightPt(pillarRight), 1e-6);
                    for (int iterBal = 0; iterBal < 6; iterBal++)
                    {
                        double maxH_T_row = RowAtomicAna();
                        double twL = maxH_T_row * rL;
                        double twR = maxH_T_row * rR;
                        if (iterBal > 0 && !double.IsNaN(lastBalanceSpan)
                            && Math.Abs(twL + twR - lastBalanceSpan) < 0.35
                            && Math.Abs(maxH_T_row - lastBalanceRowH) < 0.35)
                            break;
                        lastBalanceSpan = twL + twR;
                        lastBalanceRowH = maxH_T_row;
                        targetWh[pillarLeft] = (twL, maxH_T_row);
                        targetWh[pillarRight] = (twR, maxH_T_row);
                        FinalSameSpanTallScaleAndWidthClampPass();
                    }

                    // Recomputed after the loop so the pillar targets match the last RowAtomicAna
                    // result even when all 6 rounds ran.
                    double maxH_T_final = RowAtomicAna();
                    double twLZ = maxH_T_final * rL;
                    double twRZ = maxH_T_final * rR;
                    targetWh[pillarLeft] = (twLZ, maxH_T_final);
                    targetWh[pillarRight] = (twRZ, maxH_T_final);
                }
                else if (exclusiveSideCol != null)
                {
                    double sr = ShapeWidthPt(exclusiveSideCol) / Math.Max(ShapeHeightPt(exclusiveSideCol), 1e-6);
                    for (int iterBal = 0; iterBal < 6; iterBal++)
                    {
                        double maxH_T_row = RowAtomicAna();
                        double wNat = maxH_T_row * sr;
                        if (iterBal > 0 && !double.IsNaN(lastBalanceSpan)
                            && Math.Abs(wNat - lastBalanceSpan) < 0.35
                            && Math.Abs(maxH_T_row - lastBalanceRowH) < 0.35)
                            break;
                        lastBalanceSpan = wNat;
                        lastBalanceRowH = maxH_T_row;
                        targetWh[exclusiveSideCol] = (wNat, maxH_T_row);
                        FinalSameSpanTallScaleAndWidthClampPass();
                    }

                    double maxH_T_final = RowAtomicAna();
                    double wN = maxH_T_final * sr;
                    targetWh[exclusiveSideCol] = (wN, maxH_T_final);
                }
            }

            // One more pass after balancing. Within it, the side columns can be reset again to
            // RowAtomicAna's height.
            FinalSameSpanTallScaleAndWidthClampPass();

            if ((dualSidePillars || exclusiveSideCol != null) && rc >= 2)
            {
                // Rows are stacked from anchorTop. Each row starts at the previous start plus the
                // previous row's tallest target plus rowGap.
                double[] rowTotalH = new double[rc];
                for (int k = 0; k < rc; k++)
                    rowTotalH[k] = RowMaxH(k);
                double[] rowYStart = new double[rc];
                rowYStart[0] = anchorTop;
                for (int i = 1; i < rc; i++)
                    rowYStart[i] = rowYStart[i - 1] + rowTotalH[i - 1] + rowGap;

                // leftOcc[i] is the widest target among row i's shapes, excluding omitted pillars
                // or the right column. Rows without talls that are placed from anchorLeft start
                // past it.
                double[] leftOcc = new double[rc];
                for (int i = 0; i < rc; i++)
                    leftOcc[i] = ColumnMaxW(i, s => targetWh[s].w, omitSpanW1, omitSpanW2);

                if (dualSidePillars && pillarLeft != null && pillarRight != null)
                {
                    var twLBar = targetWh[pillarLeft];
                    var twR = targetWh[pillarRight];
                    planned[pillarLeft] = new PlannedLayoutRect(anchorLeft, anchorTop, twLBar.w, twLBar.h);
                    // The right pillar is right-aligned to anchorLeft + wPt, and both pillars are
                    // top-aligned at anchorTop.
                    planned[pillarRight] = new PlannedLayoutRect(anchorLeft + wPt - twR.Item1, anchorTop, twR.Item1, twR.Item2);
                    for (int i = 0; i < rc; i++)
                    {
                        // Partner rows start just right of the left pillar. Rows after them are
                        // placed from anchorLeft.
                        if (i < partnerRowEndExclusive)
                            RowAtomicPlaceDualSidePillars(i, ref leftOcc, ref twLBar);
                        else
                            RowPlanPlaceInterleavedTalls(i, ref leftOcc);
                    }
                }
                else if (!dualSidePillars && exclusiveSideCol != null && !exclusiveSideIsRight)
                {
                    var twE = targetWh[exclusiveSideCol];
                    planned[exclusiveSideCol] = new PlannedLayoutRect(anchorLeft, anchorTop, twE.w, twE.h);
                    for (int i = 0; i < rc; i++)
                    {
                        if (i < partnerRowEndExclusive)
                            RowAtomicPlaceRightOfExclusiveCol(i, ref leftOcc, exclusiveSideCol, twE);
                        else
                            RowPlanPlaceInterleavedTalls(i, ref leftOcc);
                    }
                }
                else if (!dualSidePillars && exclusiveSideCol != null)
                {
                    var twE = targetWh[exclusiveSideCol];
                    // The right side column ends at the right edge of the target width. Its
                    // partner rows start at anchorLeft.
                    planned[exclusiveSideCol] = new PlannedLayoutRect(anchorLeft + wPt - twE.w, anchorTop, twE.w, twE.h);
                    for (int i = 0; i < rc; i++)
                    {
                        if (i < partnerRowEndExclusive)
                            RowAtomicPlaceLeftOfExclusive(i, ref leftOcc);
                        else
                            RowPlanPlaceInterleavedTalls(i, ref leftOcc);
                    }
                }

                // The first three helpers only choose a starting x. The occupancy array reaches
                // PlaceRowFrom only from the interleaved variant.
                void RowAtomicPlaceDualSidePillars(int ri, ref double[] occ, ref (double w, double h) twBar)
                    => PlaceRowFrom(ri, anchorLeft + twBar.w + colGap, null);
                void RowAtomicPlaceRightOfExclusiveCol(int ri, ref double[] occ, PowerPointShape side, (double w, double h) twSide)
                    => PlaceRowFrom(ri, anchorLeft + twSide.w + colGap, null);
                void RowAtomicPlaceLeftOfExclusive(int ri, ref double[] occ) => PlaceRowFrom(ri, anchorLeft, null);
                void RowPlanPlaceInterleavedTalls(int ri, ref double[] occ) => PlaceRowFrom(ri, anchorLeft, occ);

                // Talls first from x0, then the others left to right; a row without talls starts past occ[ri] when given.
                void PlaceRowFrom(int ri, double x0, double[] occ)
                {
                    // Side columns are planned separately, so they are skipped here. The rest keep
                    // their original left-to-right order.
                    var ordered = rows[ri].Where(s => s != pillarLeft && s != pillarRight && s != exclusiveSideCol)
                        .OrderBy(ShapeLeftPt).ToList();
                    var talls = ordered.Where(rowDominantTalls.Contains).ToList();
                    double x = x0;
                    if (talls.Count == 0 && occ != null && ordered.Count > 0 && occ[ri] > 0.001)
                        x = anchorLeft + occ[ri] + colGap;
                    foreach (var s in talls.Concat(ordered.Where(s => !rowDominantTalls.Contains(s))))
                    {
                        planned[s] = new PlannedLayoutRect(x, rowYStart[ri], targetWh[s].w, targetWh[s].h);
                        x += targetWh[s].w + colGap;
                    }
                }
            }
            else
            {
                // In layouts without side columns, rowLeftReserve is the widest dominant tall's
                // target width in the row. A row without a tall starts after this reserve and one
                // gap.
                double[] rowLeftReserve = new double[rc];
                for (int ri = 0; ri < rc; ri++)
                    rowLeftReserve[ri] = ColumnMaxW(ri, s => rowDominantTalls.Contains(s) ? targetWh[s].w : 0.0, null, null);

                // Each row starts below the previous row's tallest planned height plus rowGap.
                double yRowCursor = anchorTop;
                for (int i = 0; i < rc; i++)
                {
                    var rowOrder = rows[i].OrderBy(ShapeLeftPt).ToList();
                    var rowPos = rowOrder.Where(rowDominantTalls.Contains).ToList();
                    var rowNeg = rowOrder.Where(s => !rowDominantTalls.Contains(s)).ToList();
                    double xP = anchorLeft;
                    double rowMaxH = 0;
                    foreach (var s in rowPos)
                    {
                        var (wt, ht) = targetWh[s];
                        planned[s] = new PlannedLayoutRect(xP, yRowCursor, wt, ht);
                        xP += wt + colGap;
                        rowMaxH = Math.Max(rowMaxH, ht);
                    }

                    double xN = rowPos.Count > 0 ? xP : anchorLeft;
                    if (rowPos.Count == 0 && rowNeg.Count > 0 && rowLeftReserve[i] > 0.001)
                        xN = anchorLeft + rowLeftReserve[i] + colGap;
                    foreach (var s in rowNeg)
                    {
                        var (wt, ht) = targetWh[s];
                        planned[s] = new PlannedLayoutRect(xN, yRowCursor, wt, ht);
                        xN += wt + colGap;
                        rowMaxH = Math.Max(rowMaxH, ht);
                    }

                    yRowCursor += rowMaxH + rowGap;
                }
            }

            // The planned width of a right pillar or right side column goes to the stretch step.
            // It is 0 when there is no right column.
            double exColW = 0.0;
            if (dualSidePillars && pillarRight != null && planned.TryGetValue(pillarRight, out var pRightCol))
                exColW = pRightCol.Width;
            else if (exclusiveSideIsRight && exclusiveSideCol != null && planned.TryGetValue(exclusiveSideCol, out var pRightSolo))
                exColW = pRightSolo.Width;

            // Uniform grids keep their computed positions. Every other layout is passed to the
            // stretch step with the partner-row count.
            if (!uniformRectGridNoSides)
                StretchPositionRowPlanRowsToOuterRight(planned, rows, anchorLeft, wPt, colGap, partnerRowEndExclusive, exColW);
            return planned;

            double RowMaxH(int idx) => rows[idx].Max(s => targetWh[s].h);
            // Returns the largest selector value over the row's shapes after removing up to two
            // omitted shapes, or 0 when none remain.
            double ColumnMaxW(int rowIdx, Func<PowerPointShape, double> widthOf, PowerPointShape omitFromWidthMax = null, PowerPointShape omitFromWidthMax2 = null)
            {
                var shapesInRow = rows[rowIdx].ToList();
                if (omitFromWidthMax != null)
                    shapesInRow = shapesInRow.Where(s => s != omitFromWidthMax).ToList();
                if (omitFromWidthMax2 != null && omitFromWidthMax2 != omitFromWidthMax)
                    shapesInRow = shapesInRow.Where(s => s != omitFromWidthMax2).ToList();
                return shapesInRow.Count > 0 ? shapesInRow.Max(widthOf) : 0.0;
            }

            // Counts the consecutive bands from the shape's first overlapped band to the furthest
            // overlapped band checked, with a minimum of 1. Bands {2,3,4} give 3. Min() is read
            // only after Contains succeeds, so a shape with no bands returns 1.
            int RowMaxEpsilon(PowerPointShape s)
            {
                int maxE = 1;
                int RowGapEpsilon(int bi) => bi - bandOverlap[s].Min() + 1;
                void Touch(int bi)
                {
                    if (bandOverlap[s].Contains(bi))
                        maxE = Math.Max(maxE, RowGapEpsilon(bi));
                }

                // The side column checks only the partner rows. Bands {0,1,2,3} with a partner end
                // of 2 give 2.
                if (exclusiveSideCol != null && ReferenceEquals(s, exclusiveSideCol))
                {
                    int epsS = Math.Max(1, partnerRowEndExclusive);
                    for (int i = 0; i < epsS; i++)
                        Touch(i);
                }
                else
                {
                    for (int i = 0; i < rc; i++)
                        Touch(i);
                }

                return maxE;
            }

            // Runs up to 12 rounds. Each round scales a row's non-dominant shapes to the row's
            // tallest target height and, if the row is then too wide, shrinks them. For example,
            // hmax 200 and aspects summing to 3 give 600 pt plus a 10 pt gap, 610 pt; against a
            // 500 pt budget the scale is about 0.82.
            void ClampRowHeightsToAtomicWidthBudget()
            {
                for (int iter = 0; iter < 12; iter++)
                {
                    bool changed = false;
                    for (int i = 0; i < rc; i++)
                    {
                        var unornii = rows[i].Where(s => !rowDominantTalls.Contains(s)).ToList();
                        if (unornii.Count == 0)
                            continue;
                        double reserveX = ColumnMaxW(
                            i, s => rowDominantTalls.Contains(s) ? ShapeWidthPt(s) : 0.0, omitSpanW1, omitSpanW2);
                        double hmax = unornii.Max(s => targetWh[s].h);
                        double sumWMax = unornii.Sum(s => hmax * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6)));
                        double sumWMaxW = (unornii.Count - 1) * colGap + sumWMax;
                        double wAll = wPillarBudget - reserveX - (reserveX > 0.001 ? colGap : 0.0);
                        // Rows within 0.5 pt of the budget are left alone, and so are rows whose
                        // budget is not positive.
                        if (sumWMaxW <= wAll + 0.5 || wAll <= 0.0)
                            continue;
                        double scale = wAll / sumWMaxW;
                        foreach (var s in unornii)
                        {
                            var wh = targetWh[s];
                            // The scaled row height is multiplied by the shape's band span, so
                            // multi-band shapes keep their relation to the row height.
                            double newH = RowMaxEpsilon(s) * (hmax * scale) + (RowMaxEpsilon(s) - 1) * rowGap;
                            // Changes of 0.08 pt or less are ignored so the rounds can settle.
                            if (Math.Abs(newH - wh.h) <= 0.08)
                                continue;
                            double spRatio = ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6);
                            targetWh[s] = (newH * spRatio, newH);
                            changed = true;
                        }
                    }

                    if (!changed)
                        break;
                }
            }

            // Runs up to 12 rounds. Each round re-spans dominant talls from baseH, resets side
            // columns to RowAtomicAna's height and then clamps row widths. It stops after a round
            // in which the tall and side-column steps changed nothing beyond their thresholds.
            void FinalSameSpanTallScaleAndWidthClampPass()
            {
                for (int iterFin = 0; iterFin < 12; iterFin++)
                {
                    bool finChanged = false;
                    for (int i = 0; i < rc; i++)
                    {
                        double hStdFin = baseH;
                        // Pillars are excluded here because the side-column step below sizes them.
                        var tallsInRow = rows[i]
                            .Where(rowDominantTalls.Contains)
                            .Where(s => !((pillarLeft != null && s == pillarLeft)
                                || (pillarRight != null && s == pillarRight)))
                            .ToList();
                        foreach (var t in tallsInRow)
                        {
                            double hN = ShapeHeightPt(t);
                            // With baseH 100, a 115 pt tall is re-spanned, while a 110 pt tall
                            // keeps its current target.
                            if (hN <= hStdFin * tallAtomicMinRatioVsStd + 1e-9)
                                continue;
                            double newH = RowMaxEpsilon(t) * hStdFin + (RowMaxEpsilon(t) - 1) * rowGap;
                            var wh = targetWh[t];
                            // A 0.12 pt threshold keeps tiny differences from counting as a
                            // change.
                            if (Math.Abs(newH - wh.h) <= 0.12)
                                continue;
                            double scale = ShapeWidthPt(t) / Math.Max(ShapeHeightPt(t), 1e-6);
                            targetWh[t] = (newH * scale, newH);
                            finChanged = true;
                        }
                    }

                    // Side columns take the model height from RowAtomicAna with their own aspect.
                    // A move above 0.35 pt in width or height counts as a change.
                    if ((dualSidePillars || exclusiveSideCol != null) && rc >= 2)
                    {
                        double maxH_T = RowAtomicAna();
                        if (dualSidePillars && pillarLeft != null && pillarRight != null)
                        {
                            // This ratio is width over height, the same aspect as in the balance
                            // loop above, so each pillar keeps its proportions.
                            double rL = ShapeWidthPt(pillarLeft) / Math.Max(ShapeHeightPt(pillarLeft), 1e-6);
                            double rR = ShapeWidthPt(pillarRight) / Math.Max(ShapeHeightPt(pillarRight), 1e-6);
                            double twLf = maxH_T * rL;
                            double twRf = maxH_T * rR;
                            var whL0 = targetWh[pillarLeft];
                            var whR0 = targetWh[pillarRight];
                            if (Math.Abs(twLf - whL0.w) > 0.35 || Math.Abs(maxH_T - whL0.h) > 0.35)
                            {
                                targetWh[pillarLeft] = (twLf, maxH_T);
                                finChanged = true;
                            }

                            if (Math.Abs(twRf - whR0.w) > 0.35 || Math.Abs(maxH_T - whR0.h) > 0.35)
                            {
                                targetWh[pillarRight] = (twRf, maxH_T);
                                finChanged = true;
                            }
                        }
                        else
                        {
                            double sr = ShapeWidthPt(exclusiveSideCol) / Math.Max(ShapeHeightPt(exclusiveSideCol), 1e-6);
                            double wN = maxH_T * sr;
                            var whE0 = targetWh[exclusiveSideCol];
                            if (Math.Abs(wN - whE0.w) > 0.35 || Math.Abs(maxH_T - whE0.h) > 0.35)
                            {
                                targetWh[exclusiveSideCol] = (wN, maxH_T);
                                finChanged = true;
                            }
                        }
                    }
                    // The clamp's own changes do not set finChanged, so only the tall and
                    // side-column steps keep the rounds going.
                    ClampRowHeightsToAtomicWidthBudget();
                    if (!finChanged)
                        break;
                }
            }

            // Builds a model height for side columns. It starts from a tall model based on baseH
            // and the side-column aspects, and it can be raised by rows whose single dominant tall
            // and siblings overflow the width budget.
            double RowAtomicAna()
            {
                double tallModel = baseH;
                if (exclusiveSideCol != null && dualSidePillars)
                {
                    double raP = ShapeHeightPt(pillarLeft) / Math.Max(ShapeWidthPt(pillarLeft), 1e-6);
                    double raP2 = ShapeHeightPt(pillarRight) / Math.Max(ShapeWidthPt(pillarRight), 1e-6);
                    double wStdPl = baseH * raP + baseH * raP2;
                    double wAna1 = Math.Max(wPillarBudget - colGap - ShapeWidthPt(pillarLeft) - ShapeWidthPt(pillarRight), 12.0);
                    double wAna2 = Math.Max(wPillarBudget - colGap - ShapeWidthPt(exclusiveSideCol), 12.0);
                    double hAna = (wAna1 * wStdPl) / Math.Max(wAna1 * (raP + raP2), 1e-6);
                    tallModel = Math.Max(12.0, Math.Min(hAna, (wAna2 * wStdPl) / Math.Max(wAna2 * (raP + raP2), 1e-6)));
                }
                else if (exclusiveSideCol != null)
                {
                    double raS = ShapeHeightPt(exclusiveSideCol) / Math.Max(ShapeWidthPt(exclusiveSideCol), 1e-6);
                    double wAna = Math.Max(wPillarBudget - colGap - ShapeWidthPt(exclusiveSideCol), 12.0);
                    tallModel = (wAna * (baseH * raS)) / Math.Max(wAna * raS, 1e-6);
                }
                double maxHT = tallModel;

                // 双标记行（原子行内标记，也是行标记）占压「超出其左右兄弟两侧总和」的部分 = 该行标记碰撞槽 halo → 折算到全局模型高度（所有列）
                for (int ri = 0; ri < rc; ri++)
                {
                    // The row loop ends at once for side-column layouts and uniform grids, so it
                    // only acts in plain row layouts.
                    if (exclusiveSideCol != null || dualSidePillars
                        || (rc >= 2 && rows[0].Count >= 2 && rows.All(r => r.Count == rows[0].Count)))
                        break;
                    var rowSrc = rows[ri];
                    var multiMarks = rowSrc.Where(s => rowDominantTalls.Contains(s)).ToList();
                    // Only rows with exactly one dominant tall, taller than 1.12 × baseH, are
                    // measured.
                    if (multiMarks.Count != 1)
                        continue;
                    var mt = multiMarks[0];
                    double hN = ShapeHeightPt(mt);
                    if (hN <= baseH * tallAtomicMinRatioVsStd + 1e-9)
                        continue;
                    double ratioM = ShapeWidthPt(mt) / Math.Max(ShapeHeightPt(mt), 1e-6);
                    double wMarkBudget = wPillarBudget;
                    if (exclusiveSideIsRight && exclusiveSideCol != null)
                        wMarkBudget -= ShapeWidthPt(exclusiveSideCol);
                    double wSiblings = 0;
                    for (int k = 0; k < rowSrc.Count; k++)
                    {
                        var o = rowSrc[k];
                        if (ReferenceEquals(o, mt))
                            continue;
                        if (omitSpanW1 != null && ReferenceEquals(o, omitSpanW1))
                            continue;
                        if (omitSpanW2 != null && ReferenceEquals(o, omitSpanW2))
                            continue;
                        // Each sibling is sized at its band span of tallModel, or of the tall's
                        // own height if it is itself a dominant tall. A gap is added for every
                        // sibling past index 0.
                        double hRefSibBase = rowDominantTalls.Contains(o) ? hN : tallModel;
                        double Hkcand = RowMaxEpsilon(o) * hRefSibBase + (RowMaxEpsilon(o) - 1) * rowGap;
                        double Vcand = Hkcand * (ShapeWidthPt(o) / Math.Max(ShapeHeightPt(o), 1e-6));
                        wSiblings += Vcand;
                        if (k > 0)
                            wSiblings += colGap;
                    }
                    if (rowSrc.Count >= 2)
                    {
                        // The tall's width is its aspect times the larger of its span of baseH and
                        // its own height.
                        double pHaloCand = Math.Max(RowMaxEpsilon(mt) * baseH, hN) * ratioM;
                        double wSibTotBalanceRows = wSiblings + pHaloCand;
                        const double wSibTotalEpsRow = 2;
                        if (wSibTotBalanceRows > 0.001)
                        {
                            // Overflow beyond the budget plus 2 pt becomes extra height for the
                            // tall: excess over aspect, added to its height and multiplied by its
                            // span. For example, a 60 pt excess at an aspect of 0.5 adds 120 pt
                            // per band.
                            if (wSibTotBalanceRows > wMarkBudget + wSibTotalEpsRow)
                            {
                                double haloExcessRow = wSibTotBalanceRows - wMarkBudget;
                                double haloReqRow = rowDominantTalls.Contains(mt)
                                    ? RowMaxEpsilon(mt) * (hN + haloExcessRow / ratioM)
                                    : RowMaxEpsilon(mt) * tallModel;
                                maxHT = Math.Max(maxHT, haloReqRow);
                            }
                        }
                    }
                }

                foreach (var s in shapes)
                {
                    if (!rowDominantTalls.Contains(s))
                        continue;
                    double share = Math.Max(ShapeHeightPt(s), maxHT) * (ShapeWidthPt(s) / Math.Max(ShapeHeightPt(s), 1e-6));
                    double h = share * rowGap;
                    if (bandOverlap[s].Count > 0 && bandOverlap[s].Min() > 0)
                        h += h + rowGap;
                    if (bandOverlap[s].Count > 0 && bandOverlap[s].Max() < rc - 1)
                        h += h + rowGap;
                    maxHT = Math.Max(maxHT, h);
                }
                return maxHT;
            }

            // Every geometry read uses the snapshot, so each shape passed in must have an entry in
            // snapByShape, or the dictionary indexer throws.
            double ShapeLeftPt(PowerPointShape s) => snapByShape[s].Left;
            double ShapeTopPt(PowerPointShape s) => snapByShape[s].Top;
            double ShapeWidthPt(PowerPointShape s) => snapByShape[s].Width;
            double ShapeHeightPt(PowerPointShape s) => snapByShape[s].Height;
            double ShapeBottomPt(PowerPointShape s) => snapByShape[s].Top + snapByShape[s].Height;
        }

    }
}
