/*
 * Arranges PowerPoint pictures on the active slide as a side pillar: one tall picture beside rows
 * of partner pictures, with an optional bottom row. ArrangeConfirmedSidePillarStructure checks its
 * inputs and snapshots every shape's box. It derives an anchor, gaps, a target width and the
 * median height, and passes them through TryComputeConfirmedSidePillarRects to a left or right
 * planner. It then applies the rectangles, optionally fits the group to a maximum width, and
 * resyncs inset figures and scale bars. The remaining helpers work out a row pattern (pictures per
 * row, such as 1,3) from typed text, a template label or the current layout, and resize an
 * existing pillar layout in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// Ordering modes for pictures before layout, with each numeric value set explicitly.
    /// </summary>
    internal enum ArrangeSortMode
    {
        LeftToRight = 0,
        AsSelected = 1,
        TopToBottom = 2,
        /// <summary>智能判断左右（如题头 a/b）→ 再上下（如 c/d）；a、b 高度可能大于 c、d 也会按列归位。</summary>
        SmartLeftRightTopBottom = 3,
        /// <summary>读图：自上而下按行带，行内自左向右（与「左到右」不同）。</summary>
        TopToBottomRowBanding = 4
    }

    /// <summary>
    /// Layout strategies, with each numeric value set explicitly.
    /// </summary>
    internal enum ArrangeLayoutMode
    {
        /// <summary>仅列优先网格排版（含随机模板）。</summary>
        GridOnly = 0,
        /// <summary>按含侧栏大图的金字塔式位置行进行镜像排版。</summary>
        PositionRowMirror = 1,
        /// <summary>按满幅大图 + 伙伴行进行镜像排版。</summary>
        FullWidthRowMirror = 2
    }

    internal static partial class ImageArrangeService
    {
        /// <summary>
        /// Normalizes the bands and picks a planner by side. Null bands, null shapes and empty
        /// bands are dropped, and a non-empty bottom row is appended as the last band.
        /// targetMaxCols is the count of non-empty partner bands, never below 1. For example, two
        /// partner bands plus a bottom row of three give three ordered bands and targetMaxCols 2.
        /// The caller treats a null result, or one missing any shape, as failure.
        /// </summary>
        private static Dictionary<Shape, PlannedLayoutRect> TryComputeConfirmedSidePillarRects(
            IReadOnlyList<Shape> all,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps,
            Shape pillar,
            IReadOnlyList<IReadOnlyList<Shape>> partnerBands,
            IReadOnlyList<Shape> bottomRow,
            bool pillarOnLeft,
            double anchorLeft,
            double anchorTop,
            double colGap,
            double rowGap,
            double wPt,
            double medianH)
        {
            var orderedBands = new List<List<Shape>>();
            // A null partnerBands list is treated as empty rather than throwing.
            foreach (var band in partnerBands ?? Array.Empty<IReadOnlyList<Shape>>())
            {
                var row = (band ?? Array.Empty<Shape>()).Where(s => s != null).ToList();
                if (row.Count > 0) orderedBands.Add(row);
            }
            var bottom = (bottomRow ?? Array.Empty<Shape>()).Where(s => s != null).ToList();
            if (bottom.Count > 0) orderedBands.Add(bottom);

            int targetMaxCols = Math.Max(1, orderedBands.Count - (bottom.Count > 0 ? 1 : 0));
            // Both planners take identical arguments; only the pillar side differs.
            return pillarOnLeft
                ? TryComputeExclusiveLeftWideStripOnePassPlan(
                    all,
                    snaps,
                    pillar,
                    orderedBands,
                    medianH,
                    anchorLeft,
                    anchorTop,
                    colGap,
                    rowGap,
                    wPt,
                    targetMaxCols)
                : TryComputeExclusiveRightWideStripOnePassPlan(
                    all,
                    snaps,
                    pillar,
                    orderedBands,
                    medianH,
                    anchorLeft,
                    anchorTop,
                    colGap,
                    rowGap,
                    wPt,
                    targetMaxCols);
        }

        /// <summary>确认「侧栏放大图 + 成对伙伴行（+ 可选下侧伙伴行）」结构后的闭式排版。</summary>
        public static void ArrangeConfirmedSidePillarStructure(Application app, ArrangeOptions options, Shape pillar, IReadOnlyList<IReadOnlyList<Shape>> partnerBands, IReadOnlyList<Shape> bottomRow, bool pillarOnLeft)
        {
            // The null-conditional chain makes a missing application, window, view or slide all
            // raise the same error.
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (pillar == null) throw new ArgumentNullException(nameof(pillar));
            // Partner bands are required here, but the bottom row may be null or empty.
            if (partnerBands == null || partnerBands.Count == 0)
                throw new InvalidOperationException("侧栏版式缺少伙伴行。");

            // Called before any shape is moved or resized.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The pillar goes first, then band shapes, then bottom-row shapes; null entries are
            // skipped at every level.
            var all = new List<Shape> { pillar };
            foreach (var band in partnerBands)
                if (band != null)
                    foreach (var s in band)
                        if (s != null) all.Add(s);
            if (bottomRow != null)
                foreach (var s in bottomRow)
                    if (s != null) all.Add(s);
            // The pillar plus at least one partner is needed to have anything to arrange.
            if (all.Count < 2)
                throw new InvalidOperationException("可排版图片不足。");

            var snaps = CollectSubFigureLayoutSnapshots(all);
            // The anchor is the top-left of the union of all boxes, so the minimum left and
            // minimum top may come from different shapes.
            double anchorLeft = all.Min(s => snaps[s].Left);
            double anchorTop = all.Min(s => snaps[s].Top);
            // Negative gaps are clamped to zero before the centimetre-to-point conversion.
            double colGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0, options.RowGapCm));
            // The target width is floored at 0.01 cm, so a zero or negative setting still yields a
            // positive width.
            double wPt = CmToPoints(Math.Max(0.01, ResolvePositionRowTargetWidthCm(options)));
            double medianH = Median(all.Select(s => snaps[s].Height).ToList());

            var rects = TryComputeConfirmedSidePillarRects(
                all,
                snaps,
                pillar,
                partnerBands,
                bottomRow,
                pillarOnLeft,
                anchorLeft,
                anchorTop,
                colGap,
                rowGap,
                wPt,
                medianH);
            // Every shape in all must receive a rectangle; a partial plan is rejected with a hint
            // to widen the layout or narrow the gaps.
            if (rects == null || rects.Count != all.Count)
                throw new InvalidOperationException("无法按确认的侧栏结构完成闭式排版（总宽/间距与图数可能不兼容）。请调大版心宽度或减小列距后再试。");

            // The inset snapshot must be taken before the plan is applied, so insets can later
            // follow how their main pictures moved.
            var insetSnap = InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(all);
            var slide = (Slide)app.ActiveWindow.View.Slide;
            ApplyPositionRowLayoutPlan(rects);
            // A positive MaxGroupWidthCm enables the width fit; a negative left margin is clamped
            // to zero.
            if (options.MaxGroupWidthCm > 0)
            {
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    all, CmToPoints(options.MaxGroupWidthCm),
                    Math.Max(0, options.MaxGroupWidthFitLeftMarginPt));
            }

            // Insets and scale bars are synced last, after both the plan and any width fit have
            // set the final positions.
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(slide, all, insetSnap);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }

        /// <summary>向后兼容：原左侧孤大图入口。</summary>
        public static void ArrangeConfirmedLeftPillarStructure(Application app, ArrangeOptions options, Shape pillar, IReadOnlyList<IReadOnlyList<Shape>> partnerBands, IReadOnlyList<Shape> bottomRow)
        {
            // Same as the side-pillar entry with the pillar fixed on the left.
            ArrangeConfirmedSidePillarStructure(app, options, pillar, partnerBands, bottomRow, pillarOnLeft: true);
        }

        /// <summary>
        /// Builds a new ArrangeOptions by assigning each listed property from source; source must
        /// not be null.
        /// </summary>
        private static ArrangeOptions CloneArrangeOptions(ArrangeOptions source)
        {
            return new ArrangeOptions
            {
                SortMode = source.SortMode,
                ArrangeMode = source.ArrangeMode,
                ExcludeNonPictureShapes = source.ExcludeNonPictureShapes,
                Columns = source.Columns,
                ColumnGapCm = source.ColumnGapCm,
                RowGapCm = source.RowGapCm,
                ImageWidthCm = source.ImageWidthCm,
                ImageHeightCm = source.ImageHeightCm,
                MaxGroupWidthCm = source.MaxGroupWidthCm,
                MaxGroupWidthFitLeftMarginPt = source.MaxGroupWidthFitLeftMarginPt,
                RowBandRelativeTolerance = source.RowBandRelativeTolerance,
                AdaptiveRowBandTolerance = source.AdaptiveRowBandTolerance,
                BandOverlapFractionForSpan = source.BandOverlapFractionForSpan,
                RowTallVsSecondRatio = source.RowTallVsSecondRatio,
                RowTallVsMedianRatio = source.RowTallVsMedianRatio,
                SeedGridBeforePositionRow = source.SeedGridBeforePositionRow,
                PreserveShapeOrder = source.PreserveShapeOrder,
                SkipRowPatternSeed = source.SkipRowPatternSeed,
                RowPatternText = source.RowPatternText,
                FigureGeometries = source.FigureGeometries,
                RefGroupWidthPt = source.RefGroupWidthPt,
                RefGroupHeightPt = source.RefGroupHeightPt
            };
        }

        /// <summary>
        /// 解析用户输入的行式（如 <c>2,2</c> 或 <c>1,3</c>）。
        /// </summary>
        internal static List<int> ParseRowPatternText(string text)
        {
            // Splits on ASCII comma, full-width comma, semicolon and space, and keeps only
            // positive integers. For example, "2，3; x 0" gives [2,3]. No upper bound or minimum
            // count is applied here.
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var part in text.Split(new[] { ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out int n) && n > 0)
                    list.Add(n);
            }
            return list;
        }

        internal static string FormatRowPatternText(IReadOnlyList<int> pattern)
        {
            // Returns null rather than an empty string when there is no pattern, so callers can
            // test for absence.
            if (pattern == null || pattern.Count == 0) return null;
            return string.Join(",", pattern);
        }

        /// <summary>
        /// Tries sources in a fixed order: the "上大" phrases, a run of Chinese numerals, a digit
        /// list, then digits with other delimiters. The first plausible result wins, and an empty
        /// list means nothing matched.
        /// </summary>
        internal static List<int> TryParseRowPatternFromLabel(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<int>();
            // Each phrase check only needs both fragments somewhere in the text, in any order;
            // "上大…下三" yields [1,3].
            if (ContainsPhrase(text, "上大", "下三")) return new List<int> { 1, 3 };
            if (ContainsPhrase(text, "上大", "下四")) return new List<int> { 1, 4 };
            if (ContainsPhrase(text, "上大", "下二")) return new List<int> { 1, 2 };

            var chinese = TryParseChineseRowPatternSequence(text);
            if (chinese.Count >= 2) return chinese;

            // Plain digit lists such as "2,2" count only if IsPlausibleRowPattern accepts them.
            var digitSeq = ParseRowPatternText(text);
            if (IsPlausibleRowPattern(digitSeq)) return digitSeq;

            // Covers labels like "2-2" or "1/3", which become [2,2] and [1,3] after each delimiter
            // is mapped to a comma.
            var delimited = TryParseDelimitedDigitPattern(text, '-', '–', '—', '·', '.', '/', '|');
            if (IsPlausibleRowPattern(delimited)) return delimited;

            return new List<int>();
        }

        /// <summary>
        /// Precedence is the typed text if plausible, then the template label unless it names a
        /// side pillar, then the current layout of shapes, then a default for the shape count and
        /// columns. It ends with a fixed [1,3] when arrangeIndex and columns are both 3. It returns
        /// null when the shapes or the template name indicate a side pillar.
        /// </summary>
        internal static string ResolveRowPatternText(string rowPatternText, string templateName, int arrangeIndex, int columns,
            IReadOnlyList<Shape> shapes, double rowBandRelativeTolerance)
        {
            var pattern = ParseRowPatternText(rowPatternText);
            // A single-row entry such as "4", or any count above 12, is discarded so the later
            // sources get a chance.
            if (!IsPlausibleRowPattern(pattern))
                pattern = new List<int>();

            if (pattern.Count == 0 && !string.IsNullOrWhiteSpace(templateName) && !IsSidePillarTemplateName(templateName))
                pattern = TryParseRowPatternFromLabel(templateName);

            if (pattern.Count == 0 && shapes != null && shapes.Count >= 2)
            {
                // A throwaway options object carries only the column count (at least 1) and the
                // row-band tolerance used for inference.
                var tmp = new ArrangeOptions { Columns = Math.Max(1, columns), RowBandRelativeTolerance = rowBandRelativeTolerance };
                // A side-pillar arrangement has no row pattern, so inference stops with null here.
                if (IsSidePillarLayout(shapes, tmp))
                    return null;
                pattern = TryInferRowPatternFromCurrentLayout(shapes, tmp);
                if (pattern.Count == 0)
                    pattern = TryInferDefaultRowPattern(shapes.Count, tmp.Columns);
            }
            if (pattern.Count == 0 && IsSidePillarTemplateName(templateName))
                return null;

            if (pattern.Count == 0 && !string.IsNullOrWhiteSpace(templateName))
                pattern = TryParseRowPatternFromLabel(templateName);

            if (pattern.Count == 0 && arrangeIndex == 3 && columns == 3)
                pattern = new List<int> { 1, 3 };

            // Formats to "a,b,…" text, or null when every source failed.
            return FormatRowPatternText(pattern);
        }

        /// <summary>
        /// A pattern needs at least two rows, each holding 1 to 12 pictures.
        /// </summary>
        private static bool IsPlausibleRowPattern(IReadOnlyList<int> pattern)
        {
            if (pattern == null || pattern.Count < 2) return false;
            for (int i = 0; i < pattern.Count; i++)
                if (pattern[i] < 1 || pattern[i] > 12) return false;
            return true;
        }

        /// <summary>
        /// Returns the configured tolerance (default 0.1, floored at 0.0001) unless adaptive
        /// tolerance is on and at least two shapes exist. In that case the rectangles are handed to
        /// the matcher, which may derive a different value from the fallback.
        /// </summary>
        private static double ResolveEffectiveRowBandTolerance(IReadOnlyList<Shape> shapes,
            IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps, ArrangeOptions options)
        {
            double fallback = Math.Max(0.0001, options?.RowBandRelativeTolerance ?? 0.1);
            if (options == null || !options.AdaptiveRowBandTolerance || shapes == null || snaps == null || shapes.Count < 2)
                return fallback;
            var rerows = new List<(
                int Index1Based,
                string Name,
                double Left,
                double Top,
                double Width,
                double Height)>(shapes.Count);
            for (int i = 0; i < shapes.Count; i++)
            {
                var s = shapes[i];
                if (s == null || !snaps.TryGetValue(s, out var snap)) continue;
                // Indices stay 1-based by original position, so a shape without a snapshot leaves
                // a gap in the numbering.
                rerows.Add((i + 1, "f" + (i + 1), snap.Left, snap.Top, snap.Width, snap.Height));
            }
            return ArrangeStructureMatcher.ResolveAdaptiveRowBandToleranceFromRects(rerows, fallback);
        }

        /// <summary>
        /// Resizes an existing side-pillar layout in place so the partner columns share one width
        /// and the pillar matches the grid height. It needs at least three shapes, a detected
        /// pillar with two or more partner rows, and an equal column count of at least two in every
        /// row. Otherwise it returns before writing anything.
        /// </summary>
        internal static void TryNormalizeSidePillarPartnerColumns(IReadOnlyList<Shape> shapes, ArrangeOptions options)
        {
            if (shapes == null || shapes.Count < 3 || options == null) return;
            var snaps = CollectSubFigureLayoutSnapshots(shapes);
            var heights = shapes.Select(s => snaps[s].Height).ToList();
            double medianH = heights.Count > 0 ? Median(heights) : 72d;
            double tol = ResolveEffectiveRowBandTolerance(shapes, snaps, options);
            double colGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0, options.RowGapCm));

            Shape pillar;
            List<List<Shape>> rows;
            bool pillarOnLeft;
            // The left side is tried first, so a layout matching both sides is treated as
            // left-pillared.
            if (TryResolveExclusiveLeftColumnSpan(shapes, snaps, medianH, tol, out pillar, out rows) && rows != null && rows.Count >= 2)
                pillarOnLeft = true;
            else if (TryResolveExclusiveRightColumnSpan(shapes, snaps, medianH, tol, out pillar, out rows) && rows != null && rows.Count >= 2)
                pillarOnLeft = false;
            else
                return;

            var bands = new List<List<Shape>>();
            foreach (var row in rows)
            {
                // Each row is ordered by left edge, which fixes the column index of every partner.
                var ordered = row.OrderBy(s => snaps[s].Left).ToList();
                if (ordered.Count == 0) return;
                bands.Add(ordered);
            }

            int nCols = bands[0].Count;
            if (nCols < 2 || bands.Any(r => r.Count != nCols)) return;

            var pillarSnap = snaps[pillar];
            double rowTop = bands.Min(r => r.Min(s => snaps[s].Top));
            double gridLeft;
            double gridWidth;
            // With the pillar on the left, the grid spans from one gap past the pillar's right
            // edge to the rightmost partner edge.
            if (pillarOnLeft)
            {
                gridLeft = pillarSnap.Left + pillarSnap.Width + colGap;
                double maxRight = bands.Max(r => r.Max(s => snaps[s].Left + snaps[s].Width));
                gridWidth = Math.Max(8d, maxRight - gridLeft);
            }
            else
            {
                // With the pillar on the right, the grid spans from the leftmost partner to one
                // gap before the pillar.
                gridLeft = bands.Min(r => r.Min(s => snaps[s].Left));
                double pillarLeft = pillarSnap.Left;
                gridWidth = Math.Max(8d, pillarLeft - colGap - gridLeft);
            }
            // Cells share the width left after the gaps; for example, a grid width of 400 with 3
            // columns and a gap of 10 gives (400−20)/3 ≈ 126.7 per cell.
            double cellW = (gridWidth - (nCols - 1) * colGap) / nCols;
            if (cellW < 8d) return;

            // Each band is as tall as its tallest member at cell width. For example, at cellW 120
            // a 160×120 picture (ratio 1.33) needs 90, with a floor of 8.
            double[] bandHeights = new double[bands.Count];
            for (int r = 0; r < bands.Count; r++)
            {
                double h = 0;
                foreach (var s in bands[r])
                {
                    var sn = snaps[s];
                    double ar = Math.Max(1e-9, sn.Width / Math.Max(1e-9, sn.Height));
                    h = Math.Max(h, cellW / ar);
                }
                bandHeights[r] = Math.Max(8d, h);
            }
            // The grid height is the sum of the band heights plus one row gap between each pair of
            // bands.
            double gridHeight = bandHeights.Sum() + Math.Max(0, bands.Count - 1) * rowGap;

            // The pillar keeps its aspect ratio while its height is set to the grid height, so its
            // width becomes ratio × gridHeight and may differ from before.
            double pillarAr = Math.Max(1e-9, pillarSnap.Width / Math.Max(1e-9, pillarSnap.Height));
            double pillarW = Math.Max(8d, pillarAr * gridHeight);
            // A left pillar keeps its left edge; a right pillar is placed one gap after the grid's
            // right edge.
            ShapeLayoutFrameWriter.Write(pillar, pillarOnLeft ? pillarSnap.Left : gridLeft + gridWidth + colGap, rowTop, pillarW, gridHeight);

            double y = rowTop;
            for (int r = 0; r < bands.Count; r++)
            {
                // For a left pillar, partners start after the new pillar width rather than at
                // gridLeft, so the grid shifts if the pillar width changed.
                double x = pillarOnLeft ? pillarSnap.Left + pillarW + colGap : gridLeft;
                for (int c = 0; c < nCols; c++)
                {
                    var s = bands[r][c];
                    var sn = snaps[s];
                    double ar = Math.Max(1e-9, sn.Width / Math.Max(1e-9, sn.Height));
                    double w = cellW;
                    // Each picture keeps its aspect ratio at cell width, with a height floor of 2.
                    // Shorter pictures in a band align at the band's top and leave space below.
                    double h = Math.Max(2d, w / ar);
                    ShapeLayoutFrameWriter.Write(s, x, y, w, h);
                    x += cellW + colGap;
                }
                // The next band starts below the tallest member of this band plus one row gap.
                y += bandHeights[r] + rowGap;
            }
        }

        /// <summary>
        /// Matches "左大" together with "右" anywhere in the name, or "右大" together with "左", using
        /// ordinal comparison.
        /// </summary>
        internal static bool IsSidePillarTemplateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return (name.IndexOf("左大", StringComparison.Ordinal) >= 0 && name.IndexOf("右", StringComparison.Ordinal) >= 0)
                || (name.IndexOf("右大", StringComparison.Ordinal) >= 0 && name.IndexOf("左", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Uses the same pillar detection as the normalizer but only reports the result, without
        /// moving anything.
        /// </summary>
        private static bool IsSidePillarLayout(IReadOnlyList<Shape> shapes, ArrangeOptions options)
        {
            if (shapes == null || shapes.Count < 3 || options == null) return false;
            var snaps = CollectSubFigureLayoutSnapshots(shapes);
            var heights = shapes.Select(s => snaps[s].Height).ToList();
            double medianH = heights.Count > 0 ? Median(heights) : 72d;
            double tol = ResolveEffectiveRowBandTolerance(shapes, snaps, options);
            Shape anchor;
            List<List<Shape>> partnerRows;
            if (TryResolveExclusiveLeftColumnSpan(shapes, snaps, medianH, tol, out anchor, out partnerRows) && partnerRows != null && partnerRows.Count >= 2)
                return true;
            return TryResolveExclusiveRightColumnSpan(shapes, snaps, medianH, tol, out anchor, out partnerRows)
                && partnerRows != null && partnerRows.Count >= 2;
        }

        /// <summary>
        /// Round-trips through the text form, so a null result becomes an empty list.
        /// </summary>
        internal static List<int> ResolveRowPatternList(string rowPatternText, string templateName, int arrangeIndex, int columns,
            IReadOnlyList<Shape> shapes = null, double rowBandRelativeTolerance = 0.1)
        {
            return ParseRowPatternText(ResolveRowPatternText(rowPatternText, templateName, arrangeIndex, columns, shapes, rowBandRelativeTolerance));
        }

        /// <summary>用幻灯片图片推断行式。</summary>
        internal static List<int> TryInferRowPatternFromSlide(Application app, bool excludeNonPictureShapes, int columns, double rowBandRelativeTolerance)
        {
            var pictures = ShapePictureHelper.CollectPicturesForLayoutPatternInference(app, excludeNonPictureShapes);
            // Fewer than two pictures give an empty pattern.
            if (pictures.Count < 2) return new List<int>();
            var tmp = new ArrangeOptions { Columns = Math.Max(1, columns), RowBandRelativeTolerance = rowBandRelativeTolerance };
            var pattern = TryInferRowPatternFromCurrentLayout(pictures, tmp);
            // Falls back to a default split by picture count and columns when the layout yields no
            // pattern.
            if (pattern.Count == 0)
                pattern = TryInferDefaultRowPattern(pictures.Count, tmp.Columns);
            return pattern;
        }

        private static bool ContainsPhrase(string text, string partA, string partB)
        {
            return text.IndexOf(partA, StringComparison.Ordinal) >= 0 && text.IndexOf(partB, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Maps each delimiter to a comma and drops parts longer than two characters or outside 1
        /// to 12. Since '.' is a delimiter, "3.5" reads as [3,5]. Unless at least two valid numbers
        /// remain, the whole result is empty.
        /// </summary>
        private static List<int> TryParseDelimitedDigitPattern(string text, params char[] separators)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            var expanded = text;
            foreach (var sep in separators)
                expanded = expanded.Replace(sep, ',');
            foreach (var raw in expanded.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = raw.Trim();
                if (part.Length > 2 || !int.TryParse(part, out int n) || n < 1 || n > 12)
                    continue;
                list.Add(n);
            }
            return IsPlausibleRowPattern(list) ? list : new List<int>();
        }

        /// <summary>
        /// Takes the first run of two or more consecutive Chinese numerals; a lone numeral is
        /// discarded when a non-numeral follows it. For example, "二二排" gives [2,2], while "上一下三"
        /// gives nothing.
        /// </summary>
        private static List<int> TryParseChineseRowPatternSequence(string text)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            var run = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                if (TryMapChineseDigit(text[i], out int value))
                {
                    run.Add(value);
                    continue;
                }
                if (run.Count >= 2) break;
                run.Clear();
            }
            if (run.Count >= 2 && run.Sum() >= run.Count)
                list.AddRange(run);
            return list;
        }

        /// <summary>
        /// Maps single characters 一 to 十 onto 1 to 10; compound numerals are not combined, so "十二"
        /// reads as the run [10,2].
        /// </summary>
        private static bool TryMapChineseDigit(char ch, out int value)
        {
            switch (ch)
            {
                case '一': value = 1; return true;
                case '二': value = 2; return true;
                case '三': value = 3; return true;
                case '四': value = 4; return true;
                case '五': value = 5; return true;
                case '六': value = 6; return true;
                case '七': value = 7; return true;
                case '八': value = 8; return true;
                case '九': value = 9; return true;
                case '十': value = 10; return true;
                default: value = 0; return false;
            }
        }
    }
}
