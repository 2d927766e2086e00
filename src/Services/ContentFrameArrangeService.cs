/*
 * Lays out the selected pictures on the active slide so that their detected plot areas, rather
 * than their outer boxes, line up in a grid. Each picture is captured with its original box and
 * its detected margin fractions. The margins are then evened out across the set, and pictures are
 * grouped into rows by the top of their plot area and numbered into columns. LayoutContentGrid
 * turns that grid into planned outer boxes, and EnsureNoOuterOverlapByRefit reruns it with growing
 * extra spacing while planned boxes still collide. Only then are boxes written, after which inset
 * figures, scale bars and nearby panel labels follow, using positions recorded before the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 按「内容框」（数据区）对齐的一键排版：
    /// 1) 先探测每张图的 inset（左/顶/右/底留白），多图时用中位数补齐漏检的留白；
    /// 2) 按内容框顶聚类成行，行内左→右编列；
    /// 3) 统一行内内容高度与列内内容宽度，间距取相邻留白之和与用户间距的较大者；
    /// 4) 整组超出目标宽度时等比缩小，再由内容框位置反推外框写回；
    /// 5) 外框仍重叠时逐轮加大间距重排，最后同步内嵌小图、比例尺与面板标号。
    /// </summary>
    internal static class ContentFrameArrangeService
    {
        /// <summary>
        /// Pairs the outer box that gets written to the shape with the plot-area box used for
        /// alignment. Being a struct, a copy read from a list must be stored back after editing.
        /// </summary>
        private struct Planned
        {
            public Shape Shape;
            /// <summary>外框左/顶/宽/高</summary>
            public double L, T, W, H;
            /// <summary>内容框左/顶/宽/高</summary>
            public double ContentL, ContentT, ContentW, ContentH;
        }

        /// <summary>
        /// 排版用的图片快照：原外框与探测到的 inset。
        /// </summary>
        private sealed class Item
        {
            public Shape Shape;
            /// <summary>探测到的内容框 inset</summary>
            public PlotBorderFrameDetector.FrameInsets Insets;
            /// <summary>原始外框 L/T/W/H</summary>
            public double OuterL, OuterT, OuterW, OuterH;
            /// <summary>行号（按内容框顶聚类）</summary>
            public int Row;
            /// <summary>列号（同行左→右）</summary>
            public int Col;
            /// <summary>
            /// Insets are fractions of the outer size, and the plot area is derived from them. For
            /// example, OuterL 100, OuterW 200 and Left 0.1 give ContentL 120.
            /// </summary>
            public double ContentW => OuterW * Insets.ContentWidthFraction;
            public double ContentH => OuterH * Insets.ContentHeightFraction;
            public double ContentL => OuterL + OuterW * Insets.Left;
            public double ContentT => OuterT + OuterH * Insets.Top;
        }

        /// <summary>
        /// Lower bound, in points, for both user gaps, so a zero or negative gap in the options
        /// still leaves 2 pt.
        /// </summary>
        private const double MinGapPt = 2.0;

        /// <summary>
        /// 相邻内容框间距在实测留白之外额外加的安全量。
        /// </summary>
        private const double SafetyGapPt = 1.0;

        /// <summary>
        /// Throws before anything is changed when there is no active slide, no options or no
        /// arrangeable picture. Otherwise the pictures' positions and sizes are rewritten in place.
        /// </summary>
        public static void Arrange(Application app, ArrangeOptions options, IReadOnlyList<Shape> shapes)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new System.InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            if (options == null) throw new System.ArgumentNullException(nameof(options));

            // A null list is treated as empty and so ends in the "no picture" exception below.
            var valid = (shapes ?? System.Array.Empty<Shape>())
                .Where(s => s != null && ShapePictureHelper.IsArrangeTargetPicture(s))
                .ToList();
            if (valid.Count == 0) throw new System.InvalidOperationException("未找到可排版的图片。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // Insets are harmonized before sorting and clustering because the plot-area tops and
            // lefts that both use depend on them.
            var items = valid.Select(Capture).ToList();
            HarmonizeInsets(items);

            // 按名称排序，或按内容框位置（先上后左）排序。
            if (options.SortMode == PictureSortMode.ByName)
                items = items.OrderBy(i => i.Shape.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            else
                items = items.OrderBy(i => i.ContentT).ThenBy(i => i.ContentL).ToList();

            // Gaps are given in centimetres. Negatives are clamped to zero before conversion, and
            // the result never drops below MinGapPt.
            double userColGap = Math.Max(MinGapPt, ImageArrangeService.CmToPoints(Math.Max(0, options.ColumnGapCm)));
            double userRowGap = Math.Max(MinGapPt, ImageArrangeService.CmToPoints(Math.Max(0, options.RowGapCm)));
            // The target plot-area group width is MaxGroupWidthCm when that is positive, otherwise
            // ImageWidthCm, and never less than 0.01 cm.
            double targetContentGroupW = ImageArrangeService.CmToPoints(Math.Max(0.01, options.MaxGroupWidthCm > 0 ? options.MaxGroupWidthCm : options.ImageWidthCm));

            double medianContentH = Median(items.Select(i => i.ContentH).ToList());
            // Row tolerance is 12% of the median plot height, with the height floored at 8 pt and
            // the tolerance at 1 pt. A median of 100 pt gives 12 pt; a median of 5 pt gives 1 pt.
            double topTol = Math.Max(1, 0.12 * Math.Max(8.0, medianContentH));

            var rows = ClusterRows(items, topTol);
            if (rows.Count == 0) rows.Add(items);
            // By name, the rows and their counts still come from the positions, but the pictures
            // fill the places in name order.
            if (options.SortMode == PictureSortMode.ByName)
            {
                // Walks the rows in order and consumes the name-sorted list one by one, so the row
                // sizes found from positions are kept.
                int next = 0;
                foreach (var r in rows)
                    for (int k = 0; k < r.Count; k++)
                        r[k] = items[next++];
            }
            // Row and column numbers are stored on the items, and LayoutContentGrid reads the grid
            // only through these numbers.
            AssignRowCols(rows);

            // When at least one row holds two or more pictures, each picture alone in its row
            // loses its detected margins. Such rows are later stretched across the group's full
            // width and stacked below the grid, where plot-area alignment does not apply.
            if (rows.Max(r => r.Count) >= 2)
            {
                foreach (var row in rows.Where(r => r.Count == 1))
                    foreach (var it in row)
                        it.Insets = default;
            }

            // The start corner is taken after the margin reset above, so single-picture rows count
            // with their outer box.
            double startContentL = items.Min(i => i.ContentL);
            double startContentT = items.Min(i => i.ContentT);

            var planned = LayoutContentGrid(items, rows.Count, startContentL, startContentT, userColGap, userRowGap, targetContentGroupW);
            // The first layout is passed in to be checked; a new one is computed only if its outer
            // boxes overlap.
            planned = EnsureNoOuterOverlapByRefit(items, rows.Count, startContentL, startContentT, userColGap, userRowGap, targetContentGroupW, planned);

            var slide = (Slide)app.ActiveWindow.View.Slide;
            // 写入前先记录主图原位置，供随后同步其内嵌小图。
            var insetMove = InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(planned.Select(p => p.Shape).ToList());
            foreach (var p in planned)
                ShapeLayoutFrameWriter.Write(p.Shape, p.L, p.T, p.W, p.H);

            // Receives the positions recorded before the write, so each inset figure can move with
            // its main picture.
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(slide,
                planned.Select(p => p.Shape).ToList(), insetMove);

            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);

            // 最后平移邻近的面板标号。
            TryNudgeNearbyPanelLabels(slide, items, planned);
        }

        /// <summary>
        /// Takes the shape's current box and detected margins. Width and height are floored at 2 pt
        /// so later ratios never divide by zero.
        /// </summary>
        private static Item Capture(Shape shape)
        {
            var insets = PlotBorderFrameDetector.Detect(shape);
            return new Item
            {
                Shape = shape,
                Insets = insets,
                OuterL = shape.Left,
                OuterT = shape.Top,
                OuterW = Math.Max(2.0, shape.Width),
                OuterH = Math.Max(2.0, shape.Height),
            };
        }

        /// <summary>
        /// 至少 3 张有框子图时：某边留白明显小于各边中位数（漏检）则用中位数补齐；过宽子图不改左右留白。
        /// </summary>
        internal static void HarmonizeInsetList(IList<PlotBorderFrameDetector.FrameInsets> insets, IReadOnlyList<double> outerWidths)
        {
            // Needs at least three entries and one width per entry; otherwise the insets are left
            // untouched.
            if (insets == null || outerWidths == null || insets.Count < 3 || outerWidths.Count != insets.Count) return;
            var countable = new List<int>();
            for (int i = 0; i < insets.Count; i++)
            {
                var f = insets[i];
                if (f.HasFrame) countable.Add(i);
            }
            // Only insets that report a frame vote in the medians and can be repaired, and at
            // least three of them are required.
            if (countable.Count < 3) return;

            double refL = Median(countable.Select(i => insets[i].Left).ToList());
            double refT = Median(countable.Select(i => insets[i].Top).ToList());
            double refR = Median(countable.Select(i => insets[i].Right).ToList());
            double refB = Median(countable.Select(i => insets[i].Bottom).ToList());
            // If the four median margins together stay under 0.04, the set has almost no margins
            // and nothing is filled in.
            if (refL + refT + refR + refB < 0.04) return;

            // The mean covers all outer widths, framed or not. A picture more than 1.6 times that
            // mean counts as wide.
            double meanW = outerWidths.Average();
            foreach (int i in countable)
            {
                var f = insets[i];
                // A picture is repaired only when one side is well under a clearly nonzero median,
                // e.g. Left 0.02 against a median of 0.10.
                bool atExpectedMinimal =
                    (f.Left < 0.055 && refL > 0.08) || (f.Bottom < 0.055 && refB > 0.08) ||
                    (f.Top < 0.025 && refT > 0.05) || (f.Right < 0.025 && refR > 0.05);
                if (!atExpectedMinimal) continue;

                bool wideOuter = outerWidths[i] > meanW * 1.6;
                // Once triggered, every side under its threshold takes the median, so with a
                // median left of 0.10 a left of 0.02 becomes 0.10. Wide pictures keep their own
                // left and right.
                insets[i] = new PlotBorderFrameDetector.FrameInsets
                {
                    Left   = wideOuter ? f.Left   : (f.Left < 0.055 ? refL : f.Left),
                    Top    =               f.Top     < 0.025 ? refT : f.Top,
                    Right  = wideOuter ? f.Right  : (f.Right < 0.025 ? refR : f.Right),
                    Bottom = (f.Bottom < 0.055 ? refB : f.Bottom),
                };
            }
        }

        /// <summary>
        /// Copies the insets out, repairs them together and writes them back by index, so item
        /// order is unchanged.
        /// </summary>
        private static void HarmonizeInsets(List<Item> items)
        {
            if (items == null || items.Count < 3) return;
            var insets = items.Select(i => i.Insets).ToList();
            var widths = items.Select(i => i.OuterW).ToList();
            HarmonizeInsetList(insets, widths);
            for (int i = 0; i < items.Count; i++)
                items[i].Insets = insets[i];
        }

        /// <summary>按内容框顶边聚类成行，行内按内容框左边排序。</summary>
        private static List<List<Item>> ClusterRows(List<Item> items, double topTol)
        {
            // Items are visited top-down, so the first picture placed in each row sets where that
            // row starts.
            var sorted = items.OrderBy(i => i.ContentT).ThenBy(i => i.ContentL).ToList();
            var rows = new List<List<Item>>();
            foreach (var it in sorted)
            {
                bool placed = false;
                foreach (var r in rows)
                {
                    // Compares against the running average of the row's tops, and the first row
                    // within tolerance takes the picture. With a tolerance of 12, tops 100 and 108
                    // share a row (average 104), and 125 starts a new one since 21 > 12.
                    double y0 = r.Average(x => x.ContentT);
                    if (Math.Abs(it.ContentT - y0) <= topTol)
                    {
                        r.Add(it);
                        placed = true;
                        break;
                    }
                }
                if (!placed) rows.Add(new List<Item> { it });
            }

            // Within a row, column order is purely left to right, and AssignRowCols turns that
            // order into column numbers.
            foreach (var r in rows)
                r.Sort((a, b) => a.ContentL.CompareTo(b.ContentL));
            return rows;
        }

        private static void AssignRowCols(List<List<Item>> rows)
        {
            for (int ri = 0; ri < rows.Count; ri++)
                for (int ci = 0; ci < rows[ri].Count; ci++)
                {
                    rows[ri][ci].Row = ri;
                    rows[ri][ci].Col = ci;
                }
        }

        /// <summary>
        /// 按网格计算各图的内容框与外框：统一行内内容高度与列内内容宽度，
        /// 按实测留白确定行列间距，整组超出目标宽度时等比缩小；单图行单独排在下方。
        /// </summary>
        private static List<Planned> LayoutContentGrid(
            List<Item> items,
            int rowCount,
            double startContentL,
            double startContentT,
            double userColGap,
            double userRowGap,
            double targetContentGroupW,
            double extraSeparation = 0.0)
        {
            // 列数只统计含 ≥2 张图的行；若没有这样的行，所有行都按单列处理。
            int corridorSpan = Math.Max(1, items.Max(i => i.Col) + 1);
            // Only rows with two or more pictures form the grid. When there are none, every row
            // becomes a grid row in column 0, so single pictures are stacked vertically.
            var gridRows = Enumerable.Range(0, rowCount).Where(r => items.Count(i => i.Row == r) >= 2).ToList();
            if (gridRows.Count == 0)
            {
                gridRows = Enumerable.Range(0, rowCount).ToList();
                corridorSpan = 1;
                foreach (var arr in items) arr.Col = 0;
            }

            int corridor = 0;
            foreach (var rr in gridRows)
            {
                var wArr = items.Where(i => i.Row == rr).ToList();
                int span = Math.Max(0, wArr.Count == 0 ? 0 : wArr.Max(i => i.Col) + 1);
                corridor = Math.Max(corridor, span);
            }

            // The column count is the widest grid row, capped by the largest column number overall
            // and never below 1.
            corridor = Math.Max(1, Math.Min(corridorSpan, corridor));
            var rowHeights = new double[rowCount];

            // rowHeights[r]：第 r 行的行高，初始取行内最大内容高度。
            for (int r = 0; r < rowCount; r++)
            {
                var arr = items.Where(i => i.Row == r).ToList();
                rowHeights[r] = arr.Count == 0 ? 1.0 : arr.Max(i => i.ContentH);
            }

            // 按行高等比缩放每张图，记录缩放后的内容宽高与外框宽高。
            var scaledCw = new Dictionary<Shape, double>();
            var scaledCh = new Dictionary<Shape, double>();
            var scaledOw = new Dictionary<Shape, double>();
            var scaledOh = new Dictionary<Shape, double>();
            foreach (var it in items)
            {
                // Each picture is first scaled so its plot height equals the tallest plot height
                // in its row. With a row height of 100, a 120×80 plot gets scale 1.25 and becomes
                // 150×100. Its outer box scales by the same factor.
                double scale = rowHeights[it.Row] / Math.Max(1e-6, it.ContentH);
                scaledCh[it.Shape] = rowHeights[it.Row];
                scaledCw[it.Shape] = it.ContentW * scale;
                scaledOw[it.Shape] = Math.Max(2.0, it.OuterW * scale);
                scaledOh[it.Shape] = Math.Max(2.0, it.OuterH * scale);
            }

            var maxCount = Math.Max(1, corridor);
            var colWidths = new double[maxCount];
            for (int col = 0; col < maxCount; col++)
            {
                var col_ = items.Where(i => i.Col == col && gridRows.Contains(i.Row)).ToList();
                // A column with no grid picture gets width 1 so the columns to its right still
                // have defined positions.
                colWidths[col] = col_.Count == 0 ? 1.0 : col_.Max(i => scaledCw[i.Shape]);
            }
            // 整列等宽后内容比例变化 → 重新套列宽缩放（外接框同比变化）
            for (int col = 0; col < maxCount; col++)
            {
                // Equalizing column widths changes heights again, so the passes below alternate
                // between columns and rows. All four sizes of a picture move by one factor, which
                // keeps its aspect ratio.
                var col_ = items.Where(i => i.Col == col && gridRows.Contains(i.Row)).ToList();
                double newCW = colWidths[col];
                foreach (var it in col_)
                {
                    double oldCW = Math.Max(1e-6, scaledCw[it.Shape]);
                    double s = newCW / oldCW;
                    scaledCw[it.Shape] = newCW;
                    scaledCh[it.Shape] *= s;
                    scaledOw[it.Shape] *= s;
                    scaledOh[it.Shape] *= s;
                }
            }

            // 行高：整行最高子图 Content 高 = 新行高，其余子图按 Content 高度比例等比例放大。
            for (int r = 0; r < rowCount; r++)
            {
                if (!gridRows.Contains(r)) continue;
                var row_ = items.Where(i => i.Row == r).ToList();
                if (row_.Count == 0) continue;
                double rowMaxContentH = row_.Max(i => scaledCh[i.Shape]);
                rowHeights[r] = rowMaxContentH;
                foreach (var it in row_)
                {
                    double oldContentH = Math.Max(1e-6, scaledCh[it.Shape]);
                    double s = rowMaxContentH / oldContentH;
                    scaledCw[it.Shape] *= s;
                    scaledCh[it.Shape] = rowMaxContentH;
                    scaledOw[it.Shape] *= s;
                    scaledOh[it.Shape] *= s;
                }
            }

            // 第二轮：列宽重新取列内最大内容宽，并统一列内子图。
            for (int c = 0; c < maxCount; c++)
            {
                var col_ = items.Where(i => i.Col == c && gridRows.Contains(i.Row)).ToList();
                if (col_.Count == 0) continue;
                double needCW = col_.Max(i => scaledCw[i.Shape]);
                colWidths[c] = needCW;
                foreach (var it in col_)
                {
                    double oldCW = Math.Max(1e-6, scaledCw[it.Shape]);
                    double s = needCW / oldCW;
                    scaledCw[it.Shape] = needCW;
                    scaledCh[it.Shape] *= s;
                    scaledOw[it.Shape] *= s;
                    scaledOh[it.Shape] *= s;
                }
            }

            // 整列等宽后再套一次行高收敛
            for (int r = 0; r < rowCount; r++)
            {
                if (!gridRows.Contains(r)) continue;
                var row_ = items.Where(i => i.Row == r).ToList();
                if (row_.Count == 0) continue;
                double rowMaxContentH = row_.Max(i => scaledCh[i.Shape]);
                rowHeights[r] = rowMaxContentH;
                foreach (var it in row_)
                {
                    double oldContentH = Math.Max(1e-6, scaledCh[it.Shape]);
                    double s = rowMaxContentH / oldContentH;
                    scaledCw[it.Shape] *= s;
                    scaledCh[it.Shape] = rowMaxContentH;
                    scaledOw[it.Shape] *= s;
                    scaledOh[it.Shape] *= s;
                }
            }

            // 第三轮：行高收敛后再统一一次列宽。
            for (int c = 0; c < maxCount; c++)
            {
                var col_ = items.Where(i => i.Col == c && gridRows.Contains(i.Row)).ToList();
                if (col_.Count == 0) continue;
                colWidths[c] = col_.Max(i => scaledCw[i.Shape]);
                foreach (var it in col_)
                {
                    double oldCW = Math.Max(1e-6, scaledCw[it.Shape]);
                    double s = colWidths[c] / oldCW;
                    scaledCw[it.Shape] = colWidths[c];
                    scaledCh[it.Shape] *= s;
                    scaledOw[it.Shape] *= s;
                    scaledOh[it.Shape] *= s;
                }
            }
            // 行高取第三轮后行内最高内容高。
            foreach (var r in gridRows)
                rowHeights[r] = items.Where(i => i.Row == r).Max(i => scaledCh[i.Shape]);

            // 列间距：取各相邻对「左图右留白 + 右图左留白 + 安全量」的最大值，且不小于 userColGap。
            double g = userColGap;
            foreach (var it in items.Where(i => gridRows.Contains(i.Row)))
            {
                var right = items.FirstOrDefault(o => o.Row == it.Row && o.Col == it.Col + 1);
                if (right == null) continue;
                double rightOuter = scaledOw[it.Shape];
                double leftOuter  = scaledOw[right.Shape];
                // The needed column gap is the left picture's scaled right margin, plus its right
                // neighbour's scaled left margin, plus the safety amount and any extra separation.
                // Margins of 10 pt and 27 pt give 38 pt, which beats a 5.7 pt user gap.
                double gapL = rightOuter * it.Insets.Right + leftOuter * right.Insets.Left + SafetyGapPt + extraSeparation;
                g = Math.Max(g, gapL);
            }

            double h = userRowGap;
            for (int r = 0; r < rowCount - 1; r++)
            {
                if (!gridRows.Contains(r) || !gridRows.Contains(r + 1)) continue;
                var upper = items.Where(i => i.Row == r).ToList();
                var lower = items.Where(i => i.Row == r + 1).ToList();
                if (upper.Count == 0 || lower.Count == 0) continue;
                // Rows are spaced the same way, from the deepest bottom margin above and the
                // tallest top margin below. Row pairs not both in the grid keep the user gap.
                double maxUp = upper.Max(i => scaledOh[i.Shape] * i.Insets.Bottom);
                double maxDown = lower.Max(i => scaledOh[i.Shape] * i.Insets.Top);
                h = Math.Max(h, maxUp + maxDown + SafetyGapPt + extraSeparation);
            }

            // Group width is the column widths plus the gaps between them. Columns of 300 and 300
            // with a 20 pt gap give 620, so a 500 pt target scales everything by about 0.806.
            // There is no scaling within half a point of the target, when the target is 1 pt or
            // less, or to enlarge.
            double sumLine = colWidths.Sum() + Math.Max(0, maxCount - 1) * g;
            double scaleAll = 1.0;
            if (targetContentGroupW > 1.0 && sumLine > targetContentGroupW + 0.5)
                scaleAll = targetContentGroupW / sumLine;
            for (int c = 0; c < maxCount; c++)
                colWidths[c] *= scaleAll;
            for (int r = 0; r < rowCount; r++)
                rowHeights[r] *= scaleAll;
            g *= scaleAll;
            h *= scaleAll;
            g = Math.Max(g, userColGap * Math.Min(1.0, scaleAll));
            h = Math.Max(h, userRowGap * Math.Min(1.0, scaleAll));
            var userRowGapL = Math.Max(2.0, userRowGap);

            // Every picture's sizes shrink by the same factor as the columns, rows and gaps, so
            // the grid scales as a whole.
            foreach (var it in items)
            {
                scaledCw[it.Shape] *= scaleAll;
                scaledCh[it.Shape] *= scaleAll;
                scaledOw[it.Shape] *= scaleAll;
                scaledOh[it.Shape] *= scaleAll;
            }

            // 各列内容框左边：从起点依次累加列宽与列间距。
            var colLS = new double[maxCount];
            // Columns start at the group's original plot-area left, and each next column begins
            // one column width plus one gap further right.
            colLS[0] = startContentL;
            for (int c = 1; c < maxCount; c++)
                colLS[c] = colLS[c - 1] + colWidths[c - 1] + g;

            // 各行内容框顶边：从起点依次累加行高与行间距。
            var rowTS = new double[rowCount];
            rowTS[0]  = startContentT;
            for (int r = 1; r < rowCount; r++)
                rowTS[r] = rowTS[r - 1] + rowHeights[r - 1] + h;

            var planned = new List<Planned>(items.Count);
            foreach (var it in items)
            {
                // Pictures in single-picture rows are skipped here and placed below the grid
                // afterwards.
                if (!gridRows.Contains(it.Row)) continue;
                double cw  = scaledCw[it.Shape];
                double ch  = scaledCh[it.Shape];
                double ow  = scaledOw[it.Shape];
                double oh  = scaledOh[it.Shape];
                // The column index is clamped to the last column, so a picture numbered beyond the
                // column count still gets a position.
                double contLL = colLS[Math.Min(it.Col, maxCount - 1)];
                double contFF = rowTS[it.Row];
                // The outer box is moved back from the plot-area corner by the scaled margins. A
                // 200 pt wide box with left inset 0.1 starts 20 pt left of its column.
                double LL  = contLL - ow * it.Insets.Left;
                double FF  = contFF - oh * it.Insets.Top;

                planned.Add(new Planned
                {
                    Shape = it.Shape,
                    L = LL,
                    T = FF,
                    W = ow,
                    H = oh,
                    ContentL = contLL,
                    ContentT = contFF,
                    ContentW = cw,
                    ContentH = ch,
                });
            }

            // 同列子图统一内容框左边，外框左边按各自左 inset 反推。
          for (int ci = 0; ci < maxCount; ci++)
          {
              // Re-applies the column's plot-area left to each planned picture with that column
              // number, then recomputes its outer left from its width and left inset.
              double colContentL = colLS[ci];
              for (int idx = 0; idx < planned.Count; idx++)
              {
                  // Finds the item by shape to read its column and left inset.
                  var x = items.FirstOrDefault(o => o.Shape == planned[idx].Shape);
                  if (x == null || x.Col != ci) continue;
                  var pf = planned[idx];
                  pf.ContentL = colContentL;
                  pf.L = colContentL - pf.W * x.Insets.Left;
                  planned[idx] = pf;
              }
          }

            // 单图行：宽度取整组外框横向跨度，按原宽高比排在其上方各行之下。
            if (planned.Count > 0)
            {
                // The full row width is the horizontal span of all planned outer boxes, at least 2
                // pt.
                double lo = planned.Min(p => p.L);
                double hi = planned.Max(p => p.L + p.W);
                double rowRange = Math.Max(2.0, hi - lo);
                double maxTL = planned.Max(p => p.T + p.H);
                foreach (int ri in Enumerable.Range(0, rowCount).Where(r => !gridRows.Contains(r)))
                {
                    // Each such row holds a single picture, so the first match is the whole row.
                    var x = items.FirstOrDefault(o => o.Row == ri);
                    if (x == null) continue;
                    x.Col = 0;
                    // Column and margins are reset on the item itself, so later lookups see it as
                    // a plain picture.
                    x.Insets = default;
                    double aspect = x.OuterH / Math.Max(1e-6, x.OuterW);
                    double ow = rowRange;
                    // Height follows the picture's original outer aspect ratio. A 300×150 original
                    // on a 600 pt span becomes 300 pt high.
                    double oh = Math.Max(2.0, ow * aspect);
                    // Earlier rows include single-picture rows already added in this loop, so
                    // several such rows stack downward in row order.
                    var prior = planned.Where(p => IsFromEarlierRow(items, p, ri)).ToList();
                    // Placed one row gap below the lowest box from earlier rows, or below all
                    // planned boxes if none come earlier.
                    double ypos = prior.Count > 0 ? prior.Max(p => p.T + p.H) + userRowGapL : maxTL + userRowGapL;
                    if (prior.Count > 0)
                    {
                        double rowMaxT = prior.Max(p => p.T + p.H) + 1.0;
                        if (ypos < rowMaxT) ypos = rowMaxT;
                    }
                    planned.Add(new Planned { Shape = x.Shape, L = lo, T = ypos, W = ow, H = oh, ContentL = lo, ContentT = ypos, ContentW = ow, ContentH = oh });
                }
            }
            return planned;
        }

        /// <summary>
        /// Matches by object identity to find the row of a planned picture.
        /// </summary>
        private static bool IsFromEarlierRow(List<Item> items, Planned p, int r)
        {
            var x = items.FirstOrDefault(y => ReferenceEquals(y.Shape, p.Shape));
            return x != null && x.Row < r;
        }

        /// <summary>
        /// 最终外接核查：外框仍有重叠时逐轮加大额外间距重新排版，最多 8 轮。
        /// </summary>
        private static List<Planned> EnsureNoOuterOverlapByRefit(
            List<Item> items,
            int rowCount,
            double startContentL,
            double startContentT,
            double userColGap,
            double userRowGap,
            double targetContentGroupW,
            List<Planned> planned)
        {
            // Each round adds 2 pt more separation to both gaps, from 2 up to 16 pt. If the eighth
            // layout still overlaps, it is returned as is.
            for (int k = 0; k < 8; k++)
            {
                if (!HasOuterConflict(planned, 1.0)) return planned;
                double sep = 2.0 * (k + 1);
                planned = LayoutContentGrid(
                    items, rowCount, startContentL, startContentT,
                    userColGap, userRowGap, targetContentGroupW, sep);
            }
            return planned;
        }

        private static bool HasOuterConflict(List<Planned> planned, double minSep)
        {
            // Checks every pair once. Two boxes clash only when they are closer than minSep on
            // both axes, so boxes exactly minSep apart on one axis pass.
            for (int i = 0; i < planned.Count; i++)
                for (int j = i + 1; j < planned.Count; j++)
                {
                    var a = planned[i];
                    var b = planned[j];
                    if (a.L + a.W + minSep <= b.L || b.L + b.W + minSep <= a.L) continue;
                    if (a.T + a.H + minSep <= b.T || b.T + b.H + minSep <= a.T) continue;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// 排版后把靠近某张图的面板标号（如 a、(b)）随该图外框一起平移。
        /// </summary>
        private static void TryNudgeNearbyPanelLabels(Slide slide, List<Item> before, List<Planned> after)
        {
            if (slide == null || before == null || after == null || before.Count == 0) return;
            var afterByName = after.ToDictionary(p => p.Shape, p => p);

            // Slide shapes are indexed from 1. Each read is wrapped so that an unreadable shape is
            // skipped rather than ending the loop.
            for (int si = 1; si <= slide.Shapes.Count; si++)
            {
                Shape label;
                try { label = slide.Shapes[si]; }
                catch { continue; }
                int t;
                try { t = (int)((dynamic)label).Type; }
                catch { continue; }
                // Only shapes whose Type value is 17 or 14 are considered as possible labels.
                if (t != 17 && t != 14) continue;
                string raw;
                try { raw = (label.TextFrame?.TextRange?.Text ?? string.Empty).Trim(); } catch { continue; }
                if (!LooksLikePanelLabel(raw)) continue;

                try
                {
                    // Distances use the pictures' original boxes, which the items still hold from
                    // before the write.
                    Item nearest = null;
                    double near = double.MaxValue;
                    foreach (var o in before)
                    {
                        double ocx = o.OuterL + o.OuterW * 0.5;
                        double ocy = o.OuterT + o.OuterH * 0.5;
                        double lcx = label.Left + label.Width * 0.5;
                        double lcy = label.Top + label.Height * 0.5;
                        // Uses the Manhattan distance between the label centre and the picture
                        // centre.
                        double d = Math.Abs(lcx - ocx) + Math.Abs(lcy - ocy);
                        // A picture is skipped when the label centre lies beyond 55% of that
                        // picture's width, so labels tie to a picture they sit near or left of.
                        bool rightOfCenter = lcx > o.OuterL + o.OuterW * 0.55;
                        if (!rightOfCenter && d < near) { near = d; nearest = o; }
                    }
                    // The nearest picture must be within 120 pt or 55% of its width, whichever is
                    // larger.
                    if (nearest == null || near > Math.Max(120.0, nearest.OuterW * 0.55)) continue;
                    // Matching goes by the shape object itself, so arranged figures sharing a
                    // name each keep their own planned offset.
                    if (!afterByName.TryGetValue(nearest.Shape, out var pr)) continue;
                    // The label moves by the same offset as the picture's outer top-left corner.
                    // Offsets under 0.2 pt on both axes are ignored.
                    double dx = pr.L - nearest.OuterL;
                    double dy = pr.T - nearest.OuterT;
                    if (Math.Abs(dx) < 0.2 && Math.Abs(dy) < 0.2) continue;
                    label.Left = (float)(label.Left + dx);
                    label.Top = (float)(label.Top + dy);
                }
                catch
                {
                }
            }
        }

        private static bool LooksLikePanelLabel(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Accepts a single letter, optionally wrapped in parentheses (full-width ones are
            // normalized first) or followed by ")" or ".". So "a", "(b)", "c)" and "d." pass,
            // while "ab" and "(1)" fail. Text longer than 6 characters is rejected early.
            string t = text.Trim().TrimEnd('\r', '\n');
            if (t.Length > 6) return false;
            t = t.Replace("（", "(").Replace("）", ")");
            if (t.Length >= 3 && t[0] == '(' && t[t.Length - 1] == ')')
                t = t.Substring(1, t.Length - 2).Trim();
            if (t.EndsWith(")", StringComparison.Ordinal) || t.EndsWith(".", StringComparison.Ordinal))
                t = t.Substring(0, t.Length - 1).Trim();
            return t.Length == 1 && char.IsLetter(t[0]);
        }

        private static double Median(List<double> values)
        {
            // An empty list yields 72. Otherwise it returns the upper middle of the sorted values,
            // so [1, 2, 3, 4] gives 3.
            if (values == null || values.Count == 0) return 72.0;
            var s = values.OrderBy(v => v).ToList();
            return s[s.Count / 2];
        }
    }
}
