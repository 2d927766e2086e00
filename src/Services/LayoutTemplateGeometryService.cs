/*
 * Records a group of slide pictures as positions and sizes relative to their joint bounding box,
 * and later re-lays out another group of the same size from that record. Capture sorts the shapes
 * into reading order and divides each shape's offset and size by the group's width and height.
 * TryApply sorts the target shapes the same way and pairs them with the stored geometries by
 * index, so both calls must see the shapes in a matching order. It keeps each picture's current
 * width-to-height ratio and uses the stored relative geometry only to group pictures into rows and
 * to detect a tall edge picture. It then computes rectangles for a resolved target width, writes
 * them, and resyncs inset figures and scale bars on the slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 归一化组内几何：父组宽高为基准，子图矩形为相对坐标 [0,1]；
    /// 应用时按相对位置分行，保持各子图宽高比并按目标组宽推算尺寸。
    /// </summary>
    internal static class LayoutTemplateGeometryService
    {
        /// <summary>
        /// Smallest width or height, in points, accepted for a stored reference group size or a
        /// target width; TryGetGroupBounds clamps measured sizes to the same 8.
        /// </summary>
        private const float MinGroupPt = 8f;

        /// <summary>
        /// Returns one relative rectangle per shape in reading order, or null when fewer than two
        /// shapes come back or any shape's properties throw; the out values carry the absolute
        /// group size in points, stay 0 on the early failures and must be kept with the list for
        /// TryApply.
        /// </summary>
        public static List<LayoutFigureGeometry> Capture(
            IReadOnlyList<Shape> shapes,
            double rowBandTol,
            out double refGroupWidthPt,
            out double refGroupHeightPt)
        {
            refGroupWidthPt = 0;
            refGroupHeightPt = 0;
            if (shapes == null || shapes.Count < 2)
            {
                return null;
            }

            // TryApply runs the same sort, and the list index is the only link between a stored
            // geometry and the shape it will later drive.
            var ordered = ImageArrangeService.SortByPositionReadingOrder(shapes, rowBandTol);
            if (ordered == null || ordered.Count < 2)
            {
                return null;
            }

            // The bounds are at least 8 pt in each direction, so the divisions below never divide
            // by zero.
            if (!TryGetGroupBounds(ordered, out var gl, out var gt, out var gw, out var gh))
            {
                return null;
            }

            refGroupWidthPt = gw;
            refGroupHeightPt = gh;

            var list = new List<LayoutFigureGeometry>(ordered.Count);
            foreach (var shape in ordered)
            {
                try
                {
                    var l = shape.Left;
                    var t = shape.Top;
                    // A zero-size shape counts as 0.001 pt so RelWidth and RelHeight stay
                    // positive. Example: a 100 pt wide picture at Left 150, in a group starting at
                    // 50 and 400 wide, gets RelLeft 0.25 and RelWidth 0.25.
                    var w = Math.Max(0.001, shape.Width);
                    var h = Math.Max(0.001, shape.Height);
                    list.Add(new LayoutFigureGeometry
                    {
                        RelLeft = (l - gl) / gw,
                        RelTop = (t - gt) / gh,
                        RelWidth = w / gw,
                        RelHeight = h / gh
                    });
                }
                catch
                {
                    // One unreadable shape discards the whole capture instead of yielding a list
                    // shorter than the shape count, which TryApply's count check would reject
                    // anyway.
                    return null;
                }
            }

            return list;
        }

        /// <summary>
        /// 几何模式：按模板相对几何重新排布，整组目标宽度取自设置（最大组宽或图片宽度），否则沿用当前组宽。
        /// </summary>
        public static bool TryApply(
            Application app,
            List<Shape> shapes,
            IReadOnlyList<LayoutFigureGeometry> geometries,
            double refGroupWidthPt,
            double refGroupHeightPt,
            ArrangeOptions options)
        {
            // Every validation failure returns false before any shape is moved; shapes are written
            // only once a full plan exists.
            if (app == null || shapes == null || geometries == null || shapes.Count < 2)
            {
                return false;
            }

            // The stored list needs exactly one entry per shape and a reference size of at least 8
            // pt each way, the same rules HasUsableGeometries checks.
            if (geometries.Count != shapes.Count
                || refGroupWidthPt < MinGroupPt
                || refGroupHeightPt < MinGroupPt)
            {
                return false;
            }

            // With options null or a tolerance not above 1e-6, the lifted comparison is false and
            // 0.10 is used; the value goes to both the reading-order sort and the row clustering.
            var rowBandTol = options?.RowBandRelativeTolerance > 0.000001
                ? options.RowBandRelativeTolerance
                : 0.10;

            var ordered = ImageArrangeService.SortByPositionReadingOrder(shapes, rowBandTol);
            // ordered[i] is paired with geometries[i] below, so a different number of sorted
            // shapes cannot be matched.
            if (ordered == null || ordered.Count != geometries.Count)
            {
                return false;
            }

            // The current top-left corner becomes the origin of the new layout, so the group stays
            // anchored where it is while its size changes.
            if (!TryGetGroupBounds(ordered, out var originL, out var originT, out var currentW, out _))
            {
                return false;
            }

            var targetW = ResolveTargetGroupWidthPt(options, refGroupWidthPt, currentW);
            // A configured width under 8 pt, such as MaxGroupWidthCm 0.1 (about 2.8 pt), falls
            // back to the stored reference width.
            if (targetW < MinGroupPt)
            {
                targetW = refGroupWidthPt;
            }

            // Centimetres convert to points as cm × 72 / 2.54, so a 0.3 cm gap is about 8.5 pt;
            // negative gaps clamp to 0 and null options give no gaps.
            var colGapPt = options != null ? Math.Max(0, options.ColumnGapCm) * 72.0 / 2.54 : 0;
            var rowGapPt = options != null ? Math.Max(0, options.RowGapCm) * 72.0 / 2.54 : 0;

            var items = new List<GeoItem>(ordered.Count);
            for (var i = 0; i < ordered.Count; i++)
            {
                var g = geometries[i];
                if (g == null || g.RelHeight < 1e-6)
                {
                    return false;
                }

                // The ratio is read from the shape as it is now, not from the stored RelWidth and
                // RelHeight, so the template decides rows and placement while each picture keeps
                // its own proportions.
                var asp = TryGetAspect(ordered[i]);
                if (asp < 1e-6)
                {
                    return false;
                }

                items.Add(new GeoItem(ordered[i], g, asp));
            }

            if (!TryBuildAspectPreservingPlan(
                    items,
                    rowBandTol,
                    colGapPt,
                    rowGapPt,
                    targetW,
                    originL,
                    originT,
                    out var planned))
            {
                return false;
            }

            // The snapshot is taken before any shape moves, so it holds the pre-write positions
            // that the later inset sync receives.
            var snapshot = InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(ordered);

            // When the shape's slide cannot be found, the active window's slide is tried; without
            // any slide the shapes are still moved but the inset and scale-bar sync is skipped.
            var slide = ShapePictureHelper.TryGetSlideFromShape(ordered[0]) ?? app.ActiveWindow?.View?.Slide as Slide;

            foreach (var kv in planned)
            {
                var r = kv.Value;
                ShapeLayoutFrameWriter.Write(kv.Key, r.Left, r.Top, r.Width, r.Height);
            }

            if (slide != null)
            {
                InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(slide, ordered, snapshot);
                try
                {
                    // Scale-bar sync failures are swallowed, so the layout still counts as
                    // applied.
                    QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                }
                catch
                {
                }
            }

            // When a maximum group width is set, the arranged shapes get one more pass with that
            // width in points and the configured left margin, after all rectangles are written.
            if (options?.MaxGroupWidthCm > 0.01)
            {
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    ordered,
                    options.MaxGroupWidthCm * 72.0 / 2.54,
                    options.MaxGroupWidthFitLeftMarginPt);
            }

            return true;
        }

        /// <summary>
        /// Pre-check on stored data with the rules TryApply enforces: at least two entries, each
        /// non-null with positive relative height, and a reference size of at least 8 pt each way.
        /// It cannot check that the count matches the shapes to be arranged.
        /// </summary>
        public static bool HasUsableGeometries(LayoutTemplateData data)
        {
            return data?.FigureGeometries != null
                && data.FigureGeometries.Count >= 2
                && data.RefGroupWidthPt >= MinGroupPt
                && data.RefGroupHeightPt >= MinGroupPt
                && data.FigureGeometries.All(g => g != null && g.RelHeight > 1e-6);
        }

        /// <summary>
        /// 行分区按相对 Top；若存在左/右侧跨多行的高子图（侧柱），按侧柱 + 另一侧栅格排布，
        /// 否则按行打包，每子图宽高比固定。
        /// </summary>
        private static bool TryBuildAspectPreservingPlan(
            IReadOnlyList<GeoItem> items,
            double rowBandTol,
            double colGap,
            double rowGap,
            double targetW,
            double originL,
            double originT,
            out Dictionary<Shape, PlannedRect> plan)
        {
            // Succeeds only when the chosen builder returns a rectangle for every item; otherwise
            // TryApply writes nothing.
            plan = null;
            if (items == null || items.Count < 2 || targetW < 8)
            {
                return false;
            }

            // 行分区不能用绝对点数差，否则当目标宽（~2100pt）甚大于行高（~230pt）时，
            // 同一行内图片相邻 |dTop| 常见 14–22pt「波浪」而被拆成多行；用相对父组高度做归一化。
            var rows = ClusterByRelTop(items, rowBandTol);
            if (rows.Count == 0)
            {
                return false;
            }

            // A tall picture at one edge takes priority; only without one are the rows packed
            // directly.
            var pillarInfo = TryFindSidePillar(items, rows);
            if (pillarInfo != null)
            {
                plan = BuildSidePillarEqualColumnWidthPlan(items, pillarInfo, colGap, rowGap, targetW, originL, originT);
            }
            else
            {
                plan = BuildRowPackPlan(rows, colGap, rowGap, targetW, originL, originT);
            }
            return plan != null && plan.Count == items.Count;
        }

        /// <summary>
        /// 左/右侧图作为整份柱，另一侧各行列宽均分；行列数不一致时改走按行等宽的回退方案。
        /// </summary>
        private static Dictionary<Shape, PlannedRect> BuildSidePillarEqualColumnWidthPlan(
            IReadOnlyList<GeoItem> items,
            SidePillarInfo pillar,
            double colGap,
            double rowGap,
            double targetW,
            double originL,
            double originT)
        {
            // Every item except the pillar forms the grid on the other side.
            var partner = items
                .Where(i => !ReferenceEquals(i.Shape, pillar.Item.Shape))
                .ToList();
            if (partner.Count == 0)
            {
                return null;
            }

            // Partner rows are re-clustered with a fixed 0.08 tolerance rather than the configured
            // one, and each row is ordered left to right.
            var rows = ClusterByRelTop(partner, 0.08)
                .Select(r => r.OrderBy(i => i.Geo.RelLeft).ToList())
                .Where(r => r.Count > 0)
                .ToList();
            if (rows.Count == 0)
            {
                return null;
            }

            var nCols = rows[0].Count;
            // A uniform grid needs the same column count in every row; a ragged grid such as three
            // over two goes to the fallback, where each row spans the same width instead.
            if (nCols < 1 || rows.Any(r => r.Count != nCols))
            {
                return BuildSidePillarEqualRowWidthPlanFallback(
                    items, pillar, rows, colGap, rowGap, targetW, originL, originT);
            }

            var aspMain = pillar.Item.Aspect;
            var nRows = rows.Count;
            const double minDim = 8.0;
            // Gaps between grid rows add to the stack height, and through it to the pillar's
            // height and width.
            var stackGaps = Math.Max(0, nRows - 1) * rowGap;

            // The solver returns the pillar's width and height, the strip width, the shared cell
            // width and one height per row.
            if (!TrySolveEqualColumnPartnerStrip(
                    rows.Select(r => (IReadOnlyList<double>)r.Select(i => i.Aspect).ToList()).ToList(),
                    aspMain,
                    colGap,
                    stackGaps,
                    targetW,
                    minDim,
                    out var wMain,
                    out var hMain,
                    out var partnerSpanW,
                    out var cellW,
                    out var rowHeights))
            {
                return null;
            }

            var planned = new Dictionary<Shape, PlannedRect>();
            if (pillar.OnLeft)
            {
                // A left pillar starts at the origin and spans the whole stack height; the grid
                // starts one column gap to its right.
                planned[pillar.Item.Shape] = new PlannedRect(originL, originT, wMain, hMain);
            }

            var yPrior = originT;
            for (var ri = 0; ri < nRows; ri++)
            {
                var row = rows[ri];
                var rowH = rowHeights[ri];
                var xLeft = pillar.OnLeft ? originL + wMain + colGap : originL;
                for (var p = 0; p < nCols; p++)
                {
                    var item = row[p];
                    // Each cell is cellW wide and cellW / aspect tall, at least 2 pt, passed as
                    // the height argument; shorter cells sit at the row top and the row advances
                    // by its tallest cell.
                    var wPart = Math.Max(2.0, cellW / Math.Max(1e-9, item.Aspect));
                    var x = xLeft + p * (cellW + colGap);
                    planned[item.Shape] = new PlannedRect(x, yPrior, cellW, wPart);
                }

                yPrior += rowH;
                if (ri < nRows - 1)
                {
                    yPrior += rowGap;
                }
            }

            if (!pillar.OnLeft)
            {
                // A right pillar is placed so its right edge lands at originL + targetW, with the
                // grid starting at the origin.
                planned[pillar.Item.Shape] = new PlannedRect(originL + targetW - wMain, originT, wMain, hMain);
            }

            var plannedSet = new HashSet<Shape>(planned.Keys);
            var remaining = items.Where(i => !plannedSet.Contains(i.Shape)).ToList();
            if (remaining.Count > 0)
            {
                var leftoverRows = ClusterByRelTop(remaining, 0.08);
                var yCursor = yPrior + rowGap;
                foreach (var rowItems in leftoverRows)
                {
                    var rowOrdered = rowItems.OrderBy(i => i.Geo.RelLeft).ToList();
                    var nC = rowOrdered.Count;
                    if (nC < 1)
                    {
                        continue;
                    }

                    var cell = (targetW - Math.Max(0, nC - 1) * colGap) / nC;
                    if (cell < 8)
                    {
                        return null;
                    }

                    var rHeight = rowOrdered.Max(i => cell / Math.Max(1e-9, i.Aspect));
                    for (var p = 0; p < nC; p++)
                    {
                        var li = rowOrdered[p];
                        var wPart = Math.Max(2.0, cell / Math.Max(1e-9, li.Aspect));
                        planned[li.Shape] = new PlannedRect(originL + p * (cell + colGap), yCursor, cell, wPart);
                    }

                    yCursor += rHeight + rowGap;
                }
            }

            // Null unless every item received a rectangle.
            return planned.Count == items.Count ? planned : null;
        }

        /// <summary>
        /// 二分求栅格条带宽 S：各列等宽，行高取行内 cell / aspect 的最大值，
        /// 主图宽 = aspMain × 栅格总高，使 主图宽 + colGap + S ≈ targetW。
        /// </summary>
        private static bool TrySolveEqualColumnPartnerStrip(
            IReadOnlyList<IReadOnlyList<double>> rowAspects,
            double aspMain,
            double colGap,
            double stackGaps,
            double targetW,
            double minDim,
            out double wMain,
            out double hMain,
            out double partnerSpanW,
            out double cellW,
            out double[] rowHeights)
        {
            // Finds a strip width S for equal-width grid cells such that pillar width + colGap + S
            // matches targetW; outputs are zero or null on failure.
            wMain = hMain = partnerSpanW = cellW = 0;
            rowHeights = null;
            if (rowAspects == null || rowAspects.Count == 0 || aspMain < 1e-9 || targetW < minDim * 3)
            {
                return false;
            }

            var nCols = rowAspects[0].Count;
            if (nCols < 1 || rowAspects.Any(r => r == null || r.Count != nCols))
            {
                return false;
            }

            // S is searched between minDim and targetW less room for two minimum dimensions; lo +
            // 1 keeps the range non-empty for narrow targets.
            var lo = minDim;
            var hi = Math.Max(lo + 1, targetW - (minDim * 2));
            double bestS = double.NaN;
            var bestImbalance = double.MaxValue;
            double[] bestRowH = null;
            double bestCell = 0, bestHMain = 0, bestHTot = 0;

            for (var iter = 0; iter < 48; iter++)
            {
                var sTry = (lo + hi) * 0.5;
                // Example: S 310 with three columns and colGap 10 gives cells of (310 − 20) / 3 ≈
                // 96.7 pt.
                var cell = (sTry - Math.Max(0, nCols - 1) * colGap) / nCols;
                if (cell < minDim)
                {
                    hi = sTry;
                    continue;
                }

                var rowH = new double[rowAspects.Count];
                double hTot = 0;
                var ok = true;
                for (var ri = 0; ri < rowAspects.Count; ri++)
                {
                    double maxR = 0;
                    foreach (var a in rowAspects[ri])
                    {
                        if (a < 1e-9)
                        {
                            ok = false;
                            break;
                        }

                        // A row is as tall as the cell with the smallest ratio needs: cell 100
                        // with aspects 2 and 0.5 gives heights 50 and 200, so a 200 pt row.
                        maxR = Math.Max(maxR, cell / a);
                    }

                    if (!ok || maxR < minDim)
                    {
                        ok = false;
                        break;
                    }

                    rowH[ri] = maxR;
                    hTot += maxR;
                }

                if (!ok)
                {
                    hi = sTry;
                    continue;
                }

                var hStack = hTot + stackGaps;
                // The pillar spans the full stack height, so hMainTry holds the pillar width
                // aspMain × hStack.
                var hMainTry = aspMain * hStack;
                // A positive value means pillar, gap and strip overshoot targetW; a wider strip
                // raises every row and so the pillar, the total grows with S, and the search
                // halves toward the side that shrinks the error.
                var sumPick = hMainTry + colGap + sTry - targetW;
                // The closest candidate is kept, so it is still used when 48 halvings end without
                // reaching the 0.05 pt stop.
                if (Math.Abs(sumPick) < bestImbalance)
                {
                    bestImbalance = Math.Abs(sumPick);
                    bestS = sTry;
                    bestRowH = rowH;
                    bestCell = cell;
                    bestHMain = hMainTry;
                    bestHTot = hStack;
                }

                if (Math.Abs(sumPick) < 0.05)
                {
                    break;
                }

                if (sumPick > 0)
                {
                    hi = sTry;
                }
                else
                {
                    lo = sTry;
                }
            }

            if (double.IsNaN(bestS) || bestRowH == null || bestCell < minDim || bestHMain < minDim)
            {
                return false;
            }

            // Example: two rows of two square cells, colGap and rowGap 10, aspMain 0.5, targetW
            // 500: cell = (S − 10) / 2, stack height = S, pillar width = 0.5S, and 0.5S + 10 + S =
            // 500 gives S ≈ 326.7, cell ≈ 158.3, pillar ≈ 163.3 × 326.7.
            partnerSpanW = bestS;
            cellW = bestCell;
            rowHeights = bestRowH;
            // wMain receives the pillar width and hMain the stack height it spans.
            wMain = bestHMain;
            hMain = bestHTot;
            return true;
        }

        private static Dictionary<Shape, PlannedRect> BuildSidePillarEqualRowWidthPlanFallback(
            IReadOnlyList<GeoItem> items,
            SidePillarInfo pillar,
            List<List<GeoItem>> partnerRows,
            double colGap,
            double rowGap,
            double targetW,
            double originL,
            double originT)
        {
            // Each partner row is scaled to one strip width W, so a row with aspect sum R and n
            // cells is (W − (n − 1) × colGap) / R tall; the pillar width is aspMain times the
            // summed row heights plus row gaps, making pillar + colGap + W = targetW linear in W.
            var aspMain = pillar.Item.Aspect;
            var nRows = partnerRows.Count;
            double sumInvRowSum = 0.0;
            double sumExtraGapW = 0.0;
            var rowSums = new List<(List<GeoItem> Row, double RowSum, int NCols)>(nRows);
            foreach (var row in partnerRows)
            {
                var rowSum = row.Sum(i => i.Aspect);
                if (rowSum < 1e-9)
                {
                    return null;
                }

                var nc = row.Count;
                sumInvRowSum += 1.0 / rowSum;
                sumExtraGapW += Math.Max(0, nc - 1) * colGap / rowSum;
                rowSums.Add((row, rowSum, nc));
            }

            var stackSpan = Math.Max(0, nRows - 1) * rowGap;
            var aFactor = 1.0 + (aspMain * sumInvRowSum);
            if (aFactor < 1e-9)
            {
                return null;
            }

            // Solved directly: W = (targetW − colGap − aspMain × stackSpan + aspMain × Σ gaps / R)
            // / (1 + aspMain × Σ 1 / R). Example: aspMain 0.5, rows of aspects [1, 1] and [2],
            // gaps 10, targetW 500: W = 487.5 / 1.5 = 325, row heights 157.5 and 162.5, stack 330,
            // pillar 165, and 165 + 10 + 325 = 500.
            var smallCellW = (targetW - colGap - (aspMain * stackSpan) + (aspMain * sumExtraGapW)) / aFactor;
            if (smallCellW < 8)
            {
                return null;
            }

            var rowHeights = new double[nRows];
            double totalRowPartnerH = 0.0;
            for (var i = 0; i < nRows; i++)
            {
                var (row, rowSum, nc) = rowSums[i];
                // Column gaps come out of the row's share of W before the height is derived, so
                // rows with more cells end up shorter.
                var usableW = smallCellW - Math.Max(0, nc - 1) * colGap;
                if (usableW < 8)
                {
                    return null;
                }

                var rowH = usableW / rowSum;
                if (rowH < 8)
                {
                    return null;
                }

                rowHeights[i] = rowH;
                totalRowPartnerH += rowH;
            }

            var hTot = totalRowPartnerH + stackSpan;
            var wMain = aspMain * hTot;
            if (hTot < 8 || wMain < 8)
            {
                return null;
            }

            var planned = new Dictionary<Shape, PlannedRect>();
            if (pillar.OnLeft)
            {
                planned[pillar.Item.Shape] = new PlannedRect(originL, originT, wMain, hTot);
            }

            var y = originT;
            for (var ri = 0; ri < nRows; ri++)
            {
                var (row, _, _) = rowSums[ri];
                var rowH = rowHeights[ri];
                var x = pillar.OnLeft ? originL + wMain + colGap : originL;
                foreach (var item in row)
                {
                    // Cells keep their ratio at the row height, so each row fills W exactly unless
                    // the 2 pt floor applies.
                    var rowW = Math.Max(2.0, item.Aspect * rowH);
                    planned[item.Shape] = new PlannedRect(x, y, rowW, rowH);
                    x += rowW + colGap;
                }

                y += rowH;
                if (ri < nRows - 1)
                {
                    y += rowGap;
                }
            }

            if (!pillar.OnLeft)
            {
                // A right pillar ends at originL + targetW, with the rows starting at the origin.
                planned[pillar.Item.Shape] = new PlannedRect(originL + targetW - wMain, originT, wMain, hTot);
            }

            var plannedSet = new HashSet<Shape>(planned.Keys);
            var remaining = items.Where(i => !plannedSet.Contains(i.Shape)).ToList();
            if (remaining.Count > 0)
            {
                return null;
            }

            return planned.Count == items.Count ? planned : null;
        }

        /// <summary>
        /// 多行时：每行宽 = targetW（行首左对齐），行高 = W / Σaspect(row)；行间距 rowGapPt、行内 colGapPt。
        /// 若每行列数相同（≥2），则改为：各单元<strong>列宽均分</strong>，行高取行内 列宽 / aspect 的最大值，行间距为 <paramref name="rowGap"/>。
        /// </summary>
        private static Dictionary<Shape, PlannedRect> BuildRowPackPlan(
            IReadOnlyList<List<GeoItem>> rows,
            double colGap,
            double rowGap,
            double targetW,
            double originL,
            double originT)
        {
            if (rows == null || rows.Count == 0)
            {
                return null;
            }

            var n0 = rows[0].Count;
            // Equal-column mode needs at least two columns and the same count in every row; one
            // picture per row or a ragged layout uses justified rows instead.
            var useEqualCols = n0 >= 2 && rows.All(r => r != null && r.Count == n0);
            var plan = new Dictionary<Shape, PlannedRect>();
            var yCursor = originT;

            if (useEqualCols)
            {
                // Example: targetW 500, three columns, colGap 10 gives cells of 160 pt.
                var cellW = (targetW - (Math.Max(0, n0 - 1) * colGap)) / n0;
                if (cellW < 8)
                {
                    return null;
                }

                for (var ri = 0; ri < rows.Count; ri++)
                {
                    var row = rows[ri].OrderBy(i => i.Geo.RelLeft).ToList();
                    // The row advances by its tallest cell; shorter cells sit at the row top.
                    var rowH = row.Max(i => cellW / Math.Max(1e-9, i.Aspect));
                    if (rowH < 8)
                    {
                        return null;
                    }

                    for (var ci = 0; ci < n0; ci++)
                    {
                        var item = row[ci];
                        // itemW is cellW / aspect and is passed as the height, so every cell in a
                        // column is cellW wide.
                        var itemW = Math.Max(2, cellW / Math.Max(1e-9, item.Aspect));
                        plan[item.Shape] = new PlannedRect(originL + (ci * (cellW + colGap)), yCursor, cellW, itemW);
                    }

                    yCursor += rowH;
                    if (ri < rows.Count - 1)
                    {
                        yCursor += rowGap;
                    }
                }

                return plan;
            }

            // Justified rows: every row spans targetW and its height is whatever makes the ratios
            // fit.
            for (var ri = 0; ri < rows.Count; ri++)
            {
                var row = rows[ri].OrderBy(i => i.Geo.RelLeft).ToList();
                var sumAsp = row.Sum(i => i.Aspect);
                if (sumAsp < 1e-9)
                {
                    return null;
                }

                var internalGaps = Math.Max(0, row.Count - 1) * colGap;
                var innerW = targetW - internalGaps;
                if (innerW < 8)
                {
                    return null;
                }

                // Example: targetW 400, colGap 10, aspects 1.5 and 0.5: inner width 390, ratio sum
                // 2, row height 195, widths 292.5 and 97.5, and 292.5 + 10 + 97.5 = 400.
                var rowH = innerW / sumAsp;
                if (rowH < 8)
                {
                    return null;
                }

                var x = originL;
                foreach (var item in row)
                {
                    var w = Math.Max(2, item.Aspect * rowH);
                    plan[item.Shape] = new PlannedRect(x, yCursor, w, rowH);
                    x += w + colGap;
                }

                yCursor += rowH;
                if (ri < rows.Count - 1)
                {
                    yCursor += rowGap;
                }
            }

            return plan;
        }

        /// <summary>
        /// 侧柱判定：在左缘（或右缘）附近的子图中取相对高度最大者，若其相对高度 ≥ 0.55
        /// 且其余子图按相对 Top 至少分成两行，则视为左（右）侧柱；左侧优先。
        /// </summary>
        private static SidePillarInfo TryFindSidePillar(
            IReadOnlyList<GeoItem> items,
            IReadOnlyList<List<GeoItem>> rows)
        {
            // A pillar is reported only beside at least two other rows, so fewer than three items
            // or two rows yield none.
            if (items == null || items.Count < 3 || rows == null || rows.Count < 2)
            {
                return null;
            }

            var minL = items.Min(i => i.Geo.RelLeft);
            // Right edges use RelWidth, or 0.2 when it is not positive, to find the group's
            // rightmost extent.
            var maxR = items.Max(i => i.Geo.RelLeft + Math.Max(0.0, i.Geo.RelWidth > 1e-6 ? i.Geo.RelWidth : 0.2));
            // Left candidates start within 0.08 of the leftmost RelLeft, right candidates end
            // within 0.08 of the rightmost edge.
            var leftCandidates = items
                .Where(i => i.Geo.RelLeft <= minL + 0.08)
                .ToList();
            var rightCandidates = items
                .Where(i => i.Geo.RelLeft + (i.Geo.RelWidth > 1e-6 ? i.Geo.RelWidth : i.Geo.RelHeight * i.Aspect) >= maxR - 0.08)
                .ToList();
            GeoItem PickTall(IReadOnlyList<GeoItem> cands)
            {
                if (cands == null || cands.Count == 0)
                {
                    return null;
                }

                // The tallest candidate wins; the stable sort keeps the first one in input order
                // on ties.
                return cands.OrderByDescending(i => i.Geo.RelHeight).First();
            }

            var left = PickTall(leftCandidates);
            // Example: a picture at RelLeft 0 with RelHeight 1 beside a two-by-two grid whose rows
            // start at RelTop 0 and 0.5 qualifies; the left edge is tested first, so it wins when
            // both edges qualify.
            if (left != null
                && left.Geo.RelHeight >= 0.55
                && ClusterByRelTop(items.Where(i => i.Shape != left.Shape).ToList(), 0.08).Count >= 2)
            {
                return new SidePillarInfo { Item = left, OnLeft = true };
            }

            var right = PickTall(rightCandidates);
            if (right != null
                && right.Geo.RelHeight >= 0.55
                && ClusterByRelTop(items.Where(i => i.Shape != right.Shape).ToList(), 0.08).Count >= 2)
            {
                return new SidePillarInfo { Item = right, OnLeft = false };
            }

            return null;
        }

        /// <summary>
        /// The chosen pillar item and the edge it is placed against.
        /// </summary>
        private sealed class SidePillarInfo
        {
            public GeoItem Item { get; set; }
            public bool OnLeft { get; set; }
        }

        /// <summary>
        /// Groups items whose RelTop lies within the tolerance of the current row's first item;
        /// measuring against that anchor, not the previous item, stops a gradual drift from
        /// chaining rows together.
        /// </summary>
        private static List<List<GeoItem>> ClusterByRelTop(IReadOnlyList<GeoItem> items, double relTol)
        {
            // Sorting by top then left means each row arrives top-first, which is why callers
            // re-sort rows by RelLeft.
            var sorted = items
                .OrderBy(i => i.Geo.RelTop)
                .ThenBy(i => i.Geo.RelLeft)
                .ToList();
            var rows = new List<List<GeoItem>>();
            if (sorted.Count == 0)
            {
                return rows;
            }

            // 容差小于 0.04 相对高度时，拼图内相邻两行 Top 的波浪仍可能被拆成多行
            var tol = Math.Max(0.04, relTol);
            List<GeoItem> current = null;
            double rowAnchorTop = 0;

            foreach (var item in sorted)
            {
                if (current == null)
                {
                    current = new List<GeoItem> { item };
                    rowAnchorTop = item.Geo.RelTop;
                    continue;
                }

                // Example with tol 0.08: tops 0, 0.05 and 0.10 give rows {0, 0.05} and {0.10},
                // because 0.10 is measured against the anchor 0.
                if (Math.Abs(item.Geo.RelTop - rowAnchorTop) <= tol)
                {
                    current.Add(item);
                }
                else
                {
                    rows.Add(current);
                    current = new List<GeoItem> { item };
                    rowAnchorTop = item.Geo.RelTop;
                }
            }

            if (current != null)
            {
                rows.Add(current);
            }

            // Empty input gives an empty list; otherwise no returned row is empty.
            return rows;
        }

        /// <summary>
        /// Width over height as the shape is now; 0 when either side is 0.001 pt or less or reading
        /// throws, which TryApply treats as failure.
        /// </summary>
        private static double TryGetAspect(Shape shape)
        {
            try
            {
                var w = shape.Width;
                var h = shape.Height;
                if (w > 0.001 && h > 0.001)
                {
                    return w / h;
                }
            }
            catch
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Order of choice: maximum group width, then an image width over 0.5 cm, then the current
        /// group width, then the reference width. Example: MaxGroupWidthCm 17 gives 17 × 72 / 2.54
        /// ≈ 481.9 pt.
        /// </summary>
        private static double ResolveTargetGroupWidthPt(
            ArrangeOptions options,
            double refW,
            double currentW)
        {
            if (options?.MaxGroupWidthCm > 0.01)
            {
                return options.MaxGroupWidthCm * 72.0 / 2.54;
            }

            if (options?.ArrangeMode == PictureArrangeMode.PositionRowFitTotalWidth
                && options.ImageWidthCm > 0.5)
            {
                return options.ImageWidthCm * 72.0 / 2.54;
            }

            if (options?.ImageWidthCm > 0.5)
            {
                return options.ImageWidthCm * 72.0 / 2.54;
            }

            // currentW from TryGetGroupBounds is already at least 8, so when called from TryApply
            // this returns currentW.
            return currentW >= MinGroupPt ? currentW : refW;
        }

        /// <summary>
        /// Union of the shapes' rectangles; shapes whose properties throw are left out, and false
        /// comes back only when none could be read.
        /// </summary>
        private static bool TryGetGroupBounds(IReadOnlyList<Shape> shapes, out double left, out double top, out double width, out double height)
        {
            left = top = width = height = 0;
            if (shapes == null || shapes.Count == 0)
            {
                return false;
            }

            var minL = double.MaxValue;
            var minT = double.MaxValue;
            var maxR = double.MinValue;
            var maxB = double.MinValue;
            var has = false;
            foreach (var s in shapes)
            {
                try
                {
                    var l = s.Left;
                    var t = s.Top;
                    // Zero-size shapes still count as 0.001 pt so they extend the box to at least
                    // their own position.
                    var r = l + Math.Max(0.001, s.Width);
                    var b = t + Math.Max(0.001, s.Height);
                    if (l < minL)
                    {
                        minL = l;
                    }

                    if (t < minT)
                    {
                        minT = t;
                    }

                    if (r > maxR)
                    {
                        maxR = r;
                    }

                    if (b > maxB)
                    {
                        maxB = b;
                    }

                    has = true;
                }
                catch
                {
                    // ignore
                }
            }

            if (!has)
            {
                return false;
            }

            left = minL;
            top = minT;
            // The 8 pt floor keeps later divisions by the group size finite; two 1 pt tall shapes
            // on one line still give a height of 8.
            width = Math.Max(8, maxR - minL);
            height = Math.Max(8, maxB - minT);
            return true;
        }

        /// <summary>
        /// Absolute rectangle in points for one shape, handed to ShapeLayoutFrameWriter.
        /// </summary>
        private readonly struct PlannedRect
        {
            public PlannedRect(double left, double top, double width, double height)
            {
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            public double Left { get; }
            public double Top { get; }
            public double Width { get; }
            public double Height { get; }
        }

        /// <summary>
        /// Pairs a shape with the stored geometry at the same reading-order index and with the
        /// shape's current width-to-height ratio.
        /// </summary>
        private sealed class GeoItem
        {
            public GeoItem(Shape shape, LayoutFigureGeometry geo, double aspect)
            {
                Shape = shape;
                Geo = geo;
                Aspect = aspect;
            }

            public Shape Shape { get; }
            public LayoutFigureGeometry Geo { get; }
            public double Aspect { get; }
        }
    }
}
