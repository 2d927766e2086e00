/*
 * Rearranges a set of selected PowerPoint pictures on the active slide and supplies the
 * row-detection helpers that rearrangement relies on. ArrangeCore orders the shapes by name or by
 * reading position, then tries a template geometry. Failing that, it takes either the position-row
 * path or a plain column grid with per-shape sizing. On the position-row path, a row pattern comes
 * from the option text or one of three inference fallbacks and seeds positions before the row plan
 * is computed and applied. Both paths end by fitting the group to a maximum width and resyncing
 * inset figures and scale bars. Geometry is read through per-shape snapshots, and rows are found
 * by clustering tops within a tolerance scaled by the median height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using shape = Microsoft.Office.Interop.PowerPoint.Shape;
namespace EVNERIA.Services
{
    /// <summary>
    /// 多图排版服务：按列数 + 横/纵间距 + 尺寸策略重排已选图片。
    /// </summary>
    internal static partial class ImageArrangeService
    {
        /// <summary>从当前选区子图上下分簇反推每行张数；失败返回空列表。</summary>
        internal static List<int> TryInferRowPatternFromCurrentLayout(IReadOnlyList<shape> shapes, ArrangeOptions options)
        {
            // An empty list means no pattern was found, so the caller can fall through to its next
            // inference.
            var emptyRows = new List<int>();
            if (shapes == null || shapes.Count < 2 || options == null)
            {
                return emptyRows;
            }

            var snaps = CollectSubFigureLayoutSnapshots(shapes);
            var heights = shapes.Select(s => snaps[s].Height).ToList();
            double medianH = heights.Count > 0 ? Median(heights) : 72.0;
            double relTol = ResolveEffectiveRowBandTolerance(shapes, snaps, options);
            // The band scales with typical picture height but never drops below 1 pt. For example,
            // relTol 0.1 with medianH 100 gives 10 pt, while medianH 5 gives 0.5, which is raised
            // to 1.
            double topTolPt = Math.Max(1.0, relTol * medianH);
            var rows = ClusterSubsetIntoRows(shapes, snaps, topTolPt);
            // A single row says nothing about how many pictures belong on each line, so no pattern
            // is reported.
            if (rows.Count < 2)
            {
                return emptyRows;
            }

            // When a side column spanning two or more rows is reported, per-row counts alone
            // cannot reproduce the layout, so inference gives up.
            if (TryResolveExclusiveLeftColumnSpan(shapes, snaps, medianH, relTol, out _, out var leftRows) && leftRows != null && leftRows.Count >= 2)
            {
                return emptyRows;
            }

            if (TryResolveExclusiveRightColumnSpan(shapes, snaps, medianH, relTol, out _, out var rightRows) && rightRows != null && rightRows.Count >= 2)
            {
                return emptyRows;
            }

            // Rows are ordered top to bottom so the pattern reads from the first row down.
            rows = rows.OrderBy(r => r.Min(s => snaps[s].Top)).ToList();
            var pattern = new List<int>();
            foreach (var row in rows)
            {
                pattern.Add(Math.Max(1, row.Count));
            }

            // The pattern must account for every shape. For example, five pictures clustered as 2
            // then 3 yield [2, 3], which sums to 5 and is accepted.
            if (pattern.Sum() != shapes.Count)
            {
                return new List<int>();
            }

            return pattern;
        }

        /// <summary>未识别行模式时的推荐默认分行（常见 4 图 3 列：1+3）。</summary>
        internal static List<int> TryInferDefaultRowPattern(int shapeCount, int columns)
        {
            // Only three shape-count and column combinations have a preset. For example, 4
            // pictures with 3 columns gives [1, 3], while any other pair returns empty.
            int cols = Math.Max(1, columns);
            if (shapeCount == 4 && cols == 3)
            {
                return new List<int> { 1, 3 };
            }

            if (shapeCount == 4 && cols == 2)
            {
                return new List<int> { 2, 2 };
            }

            if (shapeCount == 5 && cols == 2)
            {
                return new List<int> { 2, 2, 1 };
            }

            return new List<int>();
        }

        /// <summary>
        /// 未封闭的 (A)+(B)(C)(D) 行距分组时：首张明显更大且其余同档小块时用 1+3 种子。
        /// </summary>
        internal static List<int> TryInferOneLargeThreeSmallPattern(IReadOnlyList<shape> shapes, ArrangeOptions options)
        {
            if (shapes == null || shapes.Count != 4 || options == null)
            {
                return new List<int>();
            }

            var snaps = CollectSubFigureLayoutSnapshots(shapes);
            var heights = shapes.Select(s => snaps[s].Height).ToList();
            double medianH = Median(heights);
            // This uses the raw option tolerance, not the effective tolerance that current-layout
            // inference resolves.
            double relTol = options.RowBandRelativeTolerance;
            double topTol = Math.Max(1.0, relTol * medianH);

            // This check applies only when the four pictures cluster into a single row; otherwise
            // the layout is treated as already having rows.
            if (ClusterSubsetIntoRows(shapes, snaps, topTol).Count >= 2)
            {
                return new List<int>();
            }

            // The lead is whichever shape comes first in the already sorted list, so the sort in
            // ArrangeCore decides which picture can become the large one.
            var lead = shapes[0];
            var rest = shapes.Skip(1).ToList();
            double leadTop = snaps[lead].Top;
            // No other picture may sit more than half a band above the lead. With topTol 10, any
            // top below leadTop − 5 rejects the pattern.
            if (rest.Any(s => snaps[s].Top < leadTop - topTol * 0.5))
            {
                return new List<int>();
            }

            double leadArea = snaps[lead].Width * snaps[lead].Height;
            double restAreaMed = Median(rest.Select(s => snaps[s].Width * snaps[s].Height).ToList());
            double leadW = snaps[lead].Width;
            double restWMed = Median(rest.Select(s => snaps[s].Width).ToList());

            // Either test is enough. For example, a lead of 200×150 (area 30000) against rest
            // medians of 100×100 (area 10000) passes 3 ≥ 1.45, and a lead width of 140 against 100
            // passes 1.4 ≥ 1.35.
            if (leadArea >= restAreaMed * 1.45 || leadW >= restWMed * 1.35)
            {
                return new List<int> { 1, 3 };
            }

            return new List<int>();
        }

        /// <summary>
        /// Sizes are left unchanged; only Left and Top are written. Each row starts at anchorLeft,
        /// and the next row begins below that row's tallest shape plus the row gap.
        /// </summary>
        private static void SeedRowPatternLayout(
            IReadOnlyList<shape> shapes,
            IReadOnlyList<int> rowPattern,
            ArrangeOptions options,
            double anchorLeft,
            double anchorTop)
        {
            if (shapes == null || shapes.Count == 0 || rowPattern == null || rowPattern.Count == 0)
            {
                return;
            }

            double xGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double yGap = CmToPoints(Math.Max(0, options.RowGapCm));
            // Despite its name, y holds the left edge that every row restarts from.
            double y = anchorLeft;
            double topCursor = anchorTop;
            int idx = 0;
            foreach (int rowCount in rowPattern)
            {
                // Once every shape has been placed, any remaining pattern entries are ignored.
                if (idx >= shapes.Count)
                {
                    break;
                }

                // A zero or negative count still places one shape, so the loop always advances.
                int takeCount = Math.Max(1, rowCount);
                double x = y;
                double rowHeight = 0;
                for (int i = 0; i < takeCount && idx < shapes.Count; i++, idx++)
                {
                    var shape = shapes[idx];
                    shape.Left = (float)x;
                    shape.Top = (float)topCursor;
                    if (shape.Height > rowHeight)
                    {
                        rowHeight = shape.Height;
                    }

                    x += shape.Width + xGap;
                }

                topCursor += rowHeight + yGap;
            }

            // Shapes left over after the pattern is used up are stacked in one column below. For
            // example, pattern [1, 3] with 6 shapes puts shapes 5 and 6 under the second row.
            while (idx < shapes.Count)
            {
                var shape = shapes[idx++];
                shape.Left = (float)y;
                shape.Top = (float)topCursor;
                topCursor += shape.Height + yGap;
            }
        }

        /// <summary>导入「按行数+总宽」路径：把子图直接按列数铺在锚点处。</summary>
        private static void SeedImportGridLayout(
            IReadOnlyList<shape> shapes,
            ArrangeOptions options,
            double anchorLeft,
            double anchorTop)
        {
            // Shapes are placed row-major. x advances by each shape's own width, so columns in
            // different rows need not line up. With 3 columns, the third shape ends a row and y
            // moves down by that row's tallest height plus the gap.
            int columns = Math.Max(1, options.Columns);
            double xGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double yGap = CmToPoints(Math.Max(0, options.RowGapCm));
            double x = anchorLeft;
            double y = anchorTop;
            int col = 0;
            double rowMax = 0;
            foreach (var sh in shapes)
            {
                sh.Left = (float)x;
                sh.Top = (float)y;
                if (sh.Height > rowMax)
                {
                    rowMax = sh.Height;
                }

                col++;
                if (col >= columns)
                {
                    col = 0;
                    x = anchorLeft;
                    y += rowMax + yGap;
                    rowMax = 0;
                }
                else
                {
                    x += sh.Width + xGap;
                }
            }
        }

        private static void ArrangeCore(Microsoft.Office.Interop.PowerPoint.Application app, ArrangeOptions options, List<shape> shapes)
        {
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // The order set here decides which picture lands in which slot on every later path.
            if (!options.PreserveShapeOrder)
            {
                if (options.SortMode == PictureSortMode.ByName)
                {
                    shapes = ShapePictureHelper.SortByName(shapes);
                }
                else
                {
                    shapes = SortByPositionReadingOrder(shapes, options.RowBandRelativeTolerance);
                }
            }

            // A template is used only when its geometry count matches the shape count and TryApply
            // reports success; otherwise the normal layout runs.
            if (options.FigureGeometries != null
                && options.FigureGeometries.Count == shapes.Count
                && LayoutTemplateGeometryService.TryApply(
                    app,
                    shapes,
                    options.FigureGeometries,
                    options.RefGroupWidthPt,
                    options.RefGroupHeightPt,
                    options))
            {
                return;
            }

            // Columns are clamped to at least 1, gaps to at least 0, and target sizes to at least
            // 0.01 cm.
            int columns = Math.Max(1, options.Columns);
            double xGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double yGap = CmToPoints(Math.Max(0, options.RowGapCm));
            double targetW = CmToPoints(Math.Max(0.01, options.ImageWidthCm));
            double targetH = CmToPoints(Math.Max(0.01, options.ImageHeightCm));

            // Left and top minima are taken independently, so the anchor can be a corner that no
            // single shape occupies. This indexing requires a non-empty list.
            float anchorX = shapes[0].Left;
            float anchorY = shapes[0].Top;
            foreach (var shape in shapes)
            {
                if (shape.Left < anchorX)
                {
                    anchorX = shape.Left;
                }

                if (shape.Top < anchorY)
                {
                    anchorY = shape.Top;
                }
            }

            // The snapshot is taken before anything moves, so the inset sync can relate insets to
            // each main picture's old box.
            var insetMainSnapBeforeArrange = InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(shapes);
            var slide = (Slide)app.ActiveWindow.View.Slide;

            if (options.ArrangeMode == PictureArrangeMode.PositionRowFitTotalWidth)
            {
                ArrangeOptions rowOpts = options;
                if (!options.SkipRowPatternSeed)
                {
                    // Fallback order is explicit text, then current layout, then
                    // one-large-three-small, then presets. Each step runs only if the previous one
                    // returned empty.
                    var rowPattern = ParseRowPatternText(options.RowPatternText);
                    if (rowPattern.Count == 0)
                    {
                        rowPattern = TryInferRowPatternFromCurrentLayout(shapes, options);
                    }

                    if (rowPattern.Count == 0)
                    {
                        rowPattern = TryInferOneLargeThreeSmallPattern(shapes, options);
                    }

                    if (rowPattern.Count == 0)
                    {
                        rowPattern = TryInferDefaultRowPattern(shapes.Count, options.Columns);
                    }

                    // A pattern seeds rows. Without one, a plain grid is seeded only when the
                    // option asks for it; otherwise the current positions stand.
                    if (rowPattern.Count > 0)
                    {
                        SeedRowPatternLayout(shapes, rowPattern, options, anchorX, anchorY);
                    }
                    else if (options.SeedGridBeforePositionRow)
                    {
                        SeedImportGridLayout(shapes, options, anchorX, anchorY);
                    }

                    if (rowPattern.Count > 0)
                    {
                        // The clone carries the changed flag into the row pass without altering
                        // the caller's options object.
                        rowOpts = CloneArrangeOptions(options);
                        rowOpts.SeedGridBeforePositionRow = true;
                    }
                }

                // The plan is computed from whatever positions seeding just wrote.
                ArrangePositionRowFitTotalWidth(shapes, rowOpts, anchorX, anchorY);
                // 组宽闸门
                if (options.MaxGroupWidthCm > 0)
                {
                    // This runs only for a positive maximum width, and the left margin is clamped
                    // to at least 0.
                    FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                        shapes,
                        CmToPoints(options.MaxGroupWidthCm),
                        Math.Max(0, options.MaxGroupWidthFitLeftMarginPt));
                }

                InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(
                    slide,
                    shapes,
                    insetMainSnapBeforeArrange);
                QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                return;
            }

            // On the grid path, each shape is resized by ApplySizing before placement, so the row
            // height and x advance use the new size.
            double x = anchorX;
            double y = anchorY;
            int col = 0;
            double rowMax = 0;

            foreach (var shape in shapes)
            {
                ApplySizing(shape, options.ArrangeMode, targetW, targetH);
                shape.Left = (float)x;
                shape.Top = (float)y;
                if (shape.Height > rowMax)
                {
                    rowMax = shape.Height;
                }

                col++;
                if (col >= columns)
                {
                    col = 0;
                    x = anchorX;
                    y += rowMax + yGap;
                    rowMax = 0;
                }
                else
                {
                    x += shape.Width + xGap;
                }
            }

            // The same width limit as the row path is applied after the grid is laid out.
            if (options.MaxGroupWidthCm > 0)
            {
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    shapes,
                    CmToPoints(options.MaxGroupWidthCm),
                    Math.Max(0, options.MaxGroupWidthFitLeftMarginPt));
            }

            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(
                slide,
                shapes,
                insetMainSnapBeforeArrange);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }

        private static void ArrangePositionRowFitTotalWidth(List<shape> shapes, ArrangeOptions options, double anchorLeft, double anchorTop)
        {
            // Snapshots are taken here, after seeding, so the plan sees the seeded positions
            // rather than the original ones.
            var snapByShape = CollectSubFigureLayoutSnapshots(shapes);
            var plan = ComputePositionRowLayoutPlan(shapes, snapByShape, options, anchorLeft, anchorTop);
            ApplyPositionRowLayoutPlan(plan);
        }

        /// <summary>按行对齐子图上边，返回移动的子图数。</summary>
        internal static int RoughAlignRowTops(IReadOnlyList<shape> shapes, ArrangeOptions options)
        {
            if (shapes == null || shapes.Count < 2)
            {
                return 0;
            }

            // When options are null or the tolerance is nonpositive, the tolerance is 0.1.
            // Adaptive banding is on when options are null.
            double rel = options is { RowBandRelativeTolerance: > 1e-6 } ? options.RowBandRelativeTolerance : 0.1;
            bool adaptive = options == null || options.AdaptiveRowBandTolerance;
            var entries = new List<(int Id, string Name, double L, double T, double W, double H)>(shapes.Count);
            var byId = new Dictionary<int, shape>();
            for (int i = 0; i < shapes.Count; i++)
            {
                var sh = shapes[i];
                if (sh == null)
                {
                    continue;
                }

                // Shapes whose properties throw are left out. A null name falls back to "f" plus
                // the Id.
                try
                {
                    int id = sh.Id;
                    byId[id] = sh;
                    entries.Add((id, sh.Name ?? "f" + id, sh.Left, sh.Top, Math.Max((double)sh.Width, 1e-6), Math.Max((double)sh.Height, 1e-6)));
                }
                catch
                {
                    // skip
                }
            }

            // The matcher returns target tops keyed by shape Id, which byId maps back to shapes.
            var topById = ArrangeStructureMatcher.ComputeRoughAlignedRowTopsFromRects(
                entries,
                rel,
                adaptive);
            int moved = 0;
            foreach (var kv in topById)
            {
                if (!byId.TryGetValue(kv.Key, out var shape) || shape == null)
                {
                    continue;
                }

                try
                {
                    // Shifts under 0.35 pt are skipped and not counted. For example, a top of
                    // 100.2 with a target of 100 stays put.
                    if (Math.Abs(shape.Top - kv.Value) < 0.35)
                    {
                        continue;
                    }

                    shape.Top = (float)kv.Value;
                    moved++;
                }
                catch
                {
                    // ignore
                }
            }

            return moved;
        }

        /// <summary>
        /// The map is keyed by shape reference, and each value is passed through GeomSnap. Width
        /// and height are floored at 1e-6 before snapping.
        /// </summary>
        private static Dictionary<shape, SubFigureLayoutSnap> CollectSubFigureLayoutSnapshots(IEnumerable<shape> shapes)
        {
            var map = new Dictionary<shape, SubFigureLayoutSnap>();
            foreach (var s in shapes)
            {
                double w = Math.Max(s.Width, 1e-6);
                double h = Math.Max(s.Height, 1e-6);
                map[s] = new SubFigureLayoutSnap(
                    s,
                    GeomSnap(s.Top),
                    GeomSnap(s.Left),
                    GeomSnap(w),
                    GeomSnap(h));
            }

            return map;
        }

        /// <summary>
        /// 相近行合并后按行最小 Top 排序，再按行内 Left 排序。
        /// </summary>
        internal static List<shape> SortByPositionReadingOrder(IReadOnlyList<shape> shapes, double rowBandRelativeTolerance)
        {
            // With zero or one shape, a copy or an empty list is returned without any clustering.
            if (shapes == null || shapes.Count <= 1)
            {
                return shapes != null ? shapes.ToList() : new List<shape>();
            }

            var snapById = CollectSubFigureLayoutSnapshots(shapes);
            var heights = shapes.Select(s => Math.Max(snapById[s].Height, 1e-6)).OrderBy(h => h).ToList();
            // The median is taken as the upper-middle element. For example, heights [50, 60, 80,
            // 90] give index 2, which is 80.
            double medianH = heights[heights.Count / 2];
            double rel = Math.Max(1e-4, rowBandRelativeTolerance);
            double topTol = Math.Max(1.0, rel * medianH);

            var rows = ClusterSubsetIntoRows(shapes, snapById, topTol);
            var ordered = new List<shape>(shapes.Count);
            // Rows are emitted top to bottom, and shapes within each row left to right.
            foreach (var row in rows.OrderBy(r => r.Min(s => snapById[s].Top)))
            {
                ordered.AddRange(row.OrderBy(s => snapById[s].Left));
            }

            return ordered;
        }

        /// <summary>先按 (Top 升序, Left 升序) 排序，相对行首 Top 差 ≤ topTol 的归入同一行，再按行最小 Top 输出。</summary>
        private static List<List<shape>> ClusterSubsetIntoRows(
            IEnumerable<shape> subset,
            IReadOnlyDictionary<shape, SubFigureLayoutSnap> snapByShape,
            double topTol)
        {
            // Sorting by top first means each new shape is tested only against the most recent
            // row.
            var sorted = subset
                .OrderBy(s => snapByShape[s].Top)
                .ThenBy(s => snapByShape[s].Left)
                .ToList();

            var rows = new List<List<shape>>();
            var lastTop = new List<double>();
            foreach (var s in sorted)
            {
                if (rows.Count == 0)
                {
                    rows.Add(new List<shape> { s });
                    lastTop.Add(snapByShape[s].Top);
                    continue;
                }

                int last = rows.Count - 1;
                double curT = snapByShape[s].Top;
                // The row's reference top is its first, smallest top, so a row cannot creep
                // downward. With tol 10, tops 0, 8 and 16 form {0, 8} and {16}, because 16 > 0 +
                // 10.
                if (curT <= lastTop[last] + topTol)
                {
                    rows[last].Add(s);
                    if (curT < lastTop[last])
                    {
                        lastTop[last] = curT;
                    }
                }
                else
                {
                    rows.Add(new List<shape> { s });
                    lastTop.Add(curT);
                }
            }

            return rows.OrderBy(r => r.Min(s => snapByShape[s].Top)).ToList();
        }

        /// <summary>识别全幅页脚条（横幅），与主图簇混排时排除簇识别。</summary>
        private static bool IsFullBleedFooterShape(
            shape candidate,
            IReadOnlyList<shape> shapes,
            IReadOnlyDictionary<shape, SubFigureLayoutSnap> snapByShape,
            double medianHeightAll,
            double relTol)
        {
            // At least three shapes are needed for a footer to be distinguishable from the main
            // cluster.
            if (candidate == null || shapes == null || shapes.Count < 3 || snapByShape == null)
            {
                return false;
            }

            if (!snapByShape.TryGetValue(candidate, out var c))
            {
                return false;
            }

            // The span includes the candidate itself.
            double spanLeft = shapes.Min(s => snapByShape[s].Left);
            double spanRight = shapes.Max(s => snapByShape[s].Left + snapByShape[s].Width);
            double spanW = Math.Max(1e-3, spanRight - spanLeft);
            // For a span of 500 pt, the candidate must start within 40 pt of the left edge and be
            // at least 340 pt wide.
            bool hugsLeft = c.Left <= spanLeft + Math.Max(18.0, spanW * 0.08);
            bool longWidth = c.Width >= spanW * 0.68;
            if (!hugsLeft || !longWidth)
            {
                return false;
            }

            // With relTol 0.1 and medianH 100, bandPt is 10, so the allowance is max(40, 35) = 40.
            // If the lowest top is 300, the candidate needs a top of at least 260.
            double bandPt = Math.Max(1.0, Math.Max(1e-4, relTol) * Math.Max(medianHeightAll, 1.0));
            double maxMainTop = shapes.Max(s => snapByShape[s].Top);
            return c.Top >= maxMainTop - Math.Max(bandPt * 4.0, medianHeightAll * 0.35);
        }
    }
}
