/*
 * Shrinks a set of PowerPoint shapes proportionally so that their combined horizontal extent fits
 * within a maximum width in points, measured from the leftmost edge, optionally pushed further
 * left by a label margin. A single shape is scaled directly about that left bound. With several
 * shapes, a LayoutSnapshot first copies their original geometry, groups them into rows by top edge
 * and flags tall pictures that span several rows. The snapshot can measure the width produced by
 * any trial scale without touching the shapes, so a bisection search finds the largest scale that
 * fits and only then are the shapes rewritten, once. Each row is repacked left to right with its
 * gaps scaled, and vertical positions are scaled about the topmost edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>按 bounding box 自左至右，将整组缩至不超过宽度（从左边起）</summary>
    internal static class FigureGroupWidthFit
    {
        /// <summary>
        /// Filters the input down to the pictures that ShapePictureHelper.IsArrangeTargetPicture
        /// accepts and fits only those; other shapes in the list keep their size and position.
        /// </summary>
        public static void FitHorizontalGroupToMaxWidth(
            IList<Shape> pictures,
            double maxWidthPt,
            double leftMarginForLabelBoundsPt = 0)
        {
            if (pictures == null || pictures.Count == 0 || maxWidthPt <= 0.01) return;

            var imageShapes = pictures
                .Where(ShapePictureHelper.IsArrangeTargetPicture)
                .ToList();

            FitShapeBoundsToMaxWidth(imageShapes, maxWidthPt, leftMarginForLabelBoundsPt);
        }
        /// <summary>最左 Left 固定，等比缩小直至最右外缘 ≤ maxWidthPt；跨行图按锚点行步进，避免整组挤为一行</summary>
        public static void FitShapeBoundsToMaxWidth(
            IList<Shape> shapes,
            double maxWidthPt,
            double leftMarginForLabelBoundsPt = 0)
        {
            // Nothing happens for a null or empty list or for a width of 0.01 pt or less; null
            // items inside the list are dropped next.
            if (shapes == null || shapes.Count == 0 || maxWidthPt <= 0.01) return;

            var list = shapes.Where(s => s != null).ToList();
            if (list.Count == 0) return;

            // A lone shape needs no row analysis, so it is scaled in place.
            if (list.Count == 1)
            {
                ScaleSingleShapePreservingAnchor(list[0], maxWidthPt, leftMarginForLabelBoundsPt);
                return;
            }

            var layout = BuildLayoutSnapshot(list, leftMarginForLabelBoundsPt);
            if (layout == null) return;

            // The 0.001 pt tolerance here and in the search keeps floating-point noise from
            // triggering a resize of a group that already fits.
            double measureAt1 = layout.MeasureWidth(1.0);
            if (measureAt1 <= maxWidthPt + 0.001) return;

            double scale = SolveScaleForMaxWidth(layout, maxWidthPt);
            // A scale this close to 1 would only produce rounding-level changes, so the shapes are
            // left as they are.
            if (scale >= 0.999999) return;

            layout.Apply(scale);
        }

        /// <summary>
        /// Scales the shape's width and height by one factor so that the label margin plus the
        /// shape fits, keeping the margin's left edge fixed. Example: Left 100, Width 400, margin
        /// 20 and max 210 give a measured width of 420 and a scale of 0.5. Width becomes 200 and
        /// Left becomes 80 + 20 × 0.5 = 90, so the right edge at 290 is exactly 210 from 80.
        /// </summary>
        private static void ScaleSingleShapePreservingAnchor(
            Shape shape,
            double maxWidthPt,
            double leftMarginForLabelBoundsPt)
        {
            double pad = Math.Max(0, leftMarginForLabelBoundsPt);
            double bboxLeft = shape.Left - pad;
            double measureW = shape.Width + pad;
            if (measureW <= maxWidthPt + 0.001) return;

            double scale = maxWidthPt / measureW;
            shape.Width = (float)(shape.Width * scale);
            shape.Height = (float)(shape.Height * scale);
            shape.Left = (float)(bboxLeft + (shape.Left - bboxLeft) * scale);
        }

        /// <summary>
        /// Bisection on the scale interval [0, 1]: lo always holds a scale whose measured width
        /// fits and hi one that was too wide, so after 48 halvings lo is within about 2^-48 of the
        /// largest fitting scale. The result is never below 0.01, so the shapes cannot collapse to
        /// zero size even when no tested scale fits.
        /// </summary>
        private static double SolveScaleForMaxWidth(LayoutSnapshot layout, double maxWidthPt)
        {
            double lo = 0;
            double hi = 1;
            for (int i = 0; i < 48; i++)
            {
                double mid = (lo + hi) * 0.5;
                double w = layout.MeasureWidth(mid);
                if (w <= maxWidthPt + 0.001)
                    lo = mid;
                else
                    hi = mid;
            }

            return Math.Max(0.01, lo);
        }

        /// <summary>
        /// Copies each shape's current Left, Top, Width and Height into a ShapeEntry, so all later
        /// measuring works from these values even after Apply writes new ones to the shapes. The
        /// virtual left (leftmost edge minus the label margin) and the smallest top are the fixed
        /// origins that scaling works about.
        /// </summary>
        private static LayoutSnapshot BuildLayoutSnapshot(
            IList<Shape> shapes,
            double leftMarginForLabelBoundsPt)
        {
            var entries = shapes.Select(s => new ShapeEntry(
                s,
                s.Left,
                s.Top,
                s.Width,
                s.Height)).ToList();

            if (entries.Count == 0) return null;

            double virtualLeft = entries.Min(e => e.Left);
            double minTop = entries.Min(e => e.Top);
            double pad = Math.Max(0, leftMarginForLabelBoundsPt);
            virtualLeft -= pad;

            double medianHeight = Median(entries.Select(e => e.Height).ToList());
            // The row tolerance is 12% of the median height, and at least 1 pt. For a median
            // height of 100 pt, shapes whose tops lie within 12 pt of a row's first top join that
            // row.
            double topTol = Math.Max(1, medianHeight * 0.12);
            var rows = ClusterEntriesIntoRows(entries, topTol);
            if (rows.Count == 0) return null;

            MarkVerticalSpanEntries(rows, topTol);

            // The gap below each row is the clear space down to the next row's highest top,
            // clamped to 0 when rows overlap; the last row keeps the default 0.
            for (int i = 0; i < rows.Count - 1; i++)
            {
                double gapBelow = rows[i + 1].MinTop - rows[i].MaxBottom;
                rows[i].GapBelowPt = Math.Max(0, gapBelow);
            }

            return new LayoutSnapshot(entries, rows, virtualLeft, minTop);
        }

        /// <summary>
        /// Entries are sorted by Top, so a row's MinTop is the top of its first entry, and each row
        /// is a band starting at that top and extending topTol downward; ties on Top are ordered by
        /// Left. Example: tops 0, 10 and 30 with a tolerance of 12 form rows {0, 10} and {30}. Each
        /// entry ends up in exactly one row.
        /// </summary>
        private static List<RowBand> ClusterEntriesIntoRows(
            IReadOnlyList<ShapeEntry> entries,
            double topTol)
        {
            var sorted = entries.OrderBy(e => e.Top).ThenBy(e => e.Left).ToList();
            var rows = new List<RowBand>();
            foreach (var entry in sorted)
            {
                if (rows.Count == 0)
                {
                    rows.Add(new RowBand(entry));
                    continue;
                }

                var last = rows[rows.Count - 1];
                if (entry.Top <= last.MinTop + topTol)
                    last.Add(entry);
                else
                    rows.Add(new RowBand(entry));
            }

            return rows;
        }

        /// <summary>与多行目标区域均有明显竖向交集的图块（横跨多行的大图）</summary>
        private static void MarkVerticalSpanEntries(IReadOnlyList<RowBand> rows, double topTol)
        {
            if (rows.Count < 2) return;

            foreach (var entry in rows.SelectMany(r => r.Entries))
            {
                int overlapRows = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    double overlap = VerticalOverlapLen(entry.Top, entry.Bottom, row.MinTop, row.MaxBottom);
                    // Dividing by at least 0.001 keeps a zero-height shape from causing a division
                    // by zero.
                    if (overlap / Math.Max(entry.Height, 0.001) >= 0.35)
                        overlapRows++;
                }

                if (overlapRows >= 2)
                {
                    entry.IsVerticalSpan = true;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (rows[i].Entries.Contains(entry))
                        {
                            entry.AnchorRowIndex = i;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the length of the shared interval of two vertical ranges, or 0 when they do not
        /// meet.
        /// </summary>
        private static double VerticalOverlapLen(double aTop, double aBottom, double bTop, double bBottom)
        {
            double o0 = Math.Max(aTop, bTop);
            double o1 = Math.Min(aBottom, bBottom);
            return Math.Max(0, o1 - o0);
        }

        private static double Median(IReadOnlyList<double> values)
        {
            // An empty list yields 72 instead of throwing. Otherwise the result is the middle
            // value, or the mean of the two middle values for an even count.
            if (values == null || values.Count == 0) return 72;
            var sorted = values.OrderBy(v => v).ToList();
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        /// <summary>
        /// Holds the frozen geometry and row grouping, and computes where each entry lands for a
        /// given scale. MeasureWidth and Apply share ComputeRect, so the width the search tested is
        /// exactly what gets written.
        /// </summary>
        private sealed class LayoutSnapshot
        {
            private readonly IReadOnlyList<ShapeEntry> _entries;
            private readonly IReadOnlyList<RowBand> _rows;
            private readonly double _virtualLeft;
            private readonly double _minTop;

            internal LayoutSnapshot(
                IReadOnlyList<ShapeEntry> entries,
                IReadOnlyList<RowBand> rows,
                double virtualLeft,
                double minTop)
            {
                _entries = entries;
                _rows = rows;
                _virtualLeft = virtualLeft;
                _minTop = minTop;
            }

            internal double MeasureWidth(double scale)
            {
                double maxRight = double.MinValue;
                foreach (var entry in _entries)
                {
                    var rect = ComputeRect(entry, scale);
                    maxRight = Math.Max(maxRight, rect.Right);
                }

                // Width is taken from the virtual left, so the label margin counts toward the
                // limit.
                return maxRight - _virtualLeft;
            }

            internal void Apply(double scale)
            {
                foreach (var entry in _entries)
                {
                    var rect = ComputeRect(entry, scale);
                    entry.Shape.Left = (float)rect.Left;
                    entry.Shape.Top = (float)rect.Top;
                    entry.Shape.Width = (float)rect.Width;
                    entry.Shape.Height = (float)rect.Height;
                }
            }

            /// <summary>
            /// Places an entry by starting at its row's start x and adding each earlier chain
            /// entry's scaled width and scaled gap; the top is scaled about the smallest top.
            /// Entries found in no row or chain fall back to plain scaling about the origin.
            /// Example: in a row with A at Left 100, Width 200 and B at Left 250, a virtual left of
            /// 100 and a scale of 0.5, A overlaps B, so the gap is 0 and B lands at 100 + 100 = 200
            /// rather than 175.
            /// </summary>
            private LayoutRect ComputeRect(ShapeEntry entry, double scale)
            {
                int rowIndex = FindRowIndex(entry);
                if (rowIndex < 0)
                    return LayoutRect.FromScaledOrigin(entry, scale, _virtualLeft, _minTop);

                if (entry.IsVerticalSpan && rowIndex != entry.AnchorRowIndex)
                {
                    var anchor = _rows[entry.AnchorRowIndex].Entries.First(e => ReferenceEquals(e, entry));
                    return ComputeRect(anchor, scale);
                }

                var row = _rows[rowIndex];
                var chain = BuildHorizontalChain(row, rowIndex);
                int idx = chain.FindIndex(e => ReferenceEquals(e, entry));
                if (idx < 0)
                    return LayoutRect.FromScaledOrigin(entry, scale, _virtualLeft, _minTop);

                double startX = ComputeChainStartX(row, rowIndex, chain, scale);
                for (int i = 0; i < idx; i++)
                {
                    var prev = chain[i];
                    startX += prev.Width * scale + prev.GapAfterPt * scale;
                }

                double top = _minTop + (entry.Top - _minTop) * scale;
                return new LayoutRect(startX, top, entry.Width * scale, entry.Height * scale);
            }

            private int FindRowIndex(ShapeEntry entry)
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    if (_rows[i].Entries.Contains(entry))
                        return i;
                }

                return -1;
            }

            /// <summary>
            /// Orders the row's entries by original Left and stores each entry's clear distance to
            /// the next one in GapAfterPt, clamped to 0 for overlaps. The chain is rebuilt on every
            /// ComputeRect call, so these gaps are refreshed before each use.
            /// </summary>
            private List<ShapeEntry> BuildHorizontalChain(RowBand row, int rowIndex)
            {
                var chain = row.Entries
                    .Where(e => !e.IsVerticalSpan || e.AnchorRowIndex == rowIndex)
                    .OrderBy(e => e.Left)
                    .ToList();

                for (int i = 0; i < chain.Count - 1; i++)
                {
                    var cur = chain[i];
                    var next = chain[i + 1];
                    cur.GapAfterPt = Math.Max(0, next.Left - cur.Right);
                }

                if (chain.Count > 0)
                    chain[chain.Count - 1].GapAfterPt = 0;

                return chain;
            }

            /// <summary>
            /// A row beside a tall picture anchored in an earlier row starts just right of that
            /// picture's scaled right edge plus the scaled original gap, so the row follows the
            /// picture as it shrinks. Otherwise the first entry's Left is scaled about the virtual
            /// left. The recursive ComputeRect call always works on a strictly earlier anchor row,
            /// so it ends.
            /// </summary>
            private double ComputeChainStartX(
                RowBand row,
                int rowIndex,
                IReadOnlyList<ShapeEntry> chain,
                double scale)
            {
                if (chain.Count == 0) return _virtualLeft;

                var first = chain[0];
                var leftSpan = FindLeftVerticalSpanForRow(rowIndex);
                if (leftSpan != null && !ReferenceEquals(first, leftSpan) && leftSpan.AnchorRowIndex < rowIndex)
                {
                    var spanRect = ComputeRect(leftSpan, scale);
                    return spanRect.Right + Math.Max(0, (first.Left - leftSpan.Right) * scale);
                }

                return _virtualLeft + (first.Left - _virtualLeft) * scale;
            }

            private ShapeEntry FindLeftVerticalSpanForRow(int rowIndex)
            {
                ShapeEntry best = null;
                double bestLeft = double.MaxValue;
                // Only rows up to this one are searched, and a span counts only if its bottom
                // reaches at least this row's top, with 1 pt of slack, and it starts left of the
                // row's leftmost picture. Of those, the leftmost wins.
                double rowLeft = _rows[rowIndex].Entries.Min(e => e.Left);
                for (int i = 0; i <= rowIndex; i++)
                {
                    foreach (var span in _rows[i].Entries.Where(e => e.IsVerticalSpan))
                    {
                        if (span.Left < bestLeft && span.Left < rowLeft && span.AnchorRowIndex <= rowIndex)
                        {
                            double spanBottom = span.Top + span.Height;
                            double rowTop = _rows[rowIndex].MinTop;
                            if (spanBottom >= rowTop - 1)
                            {
                                bestLeft = span.Left;
                                best = span;
                            }
                        }
                    }
                }

                return best;
            }
        }

        /// <summary>
        /// Snapshot of one shape. Its geometry is read-only so measurements stay stable, while
        /// GapAfterPt, IsVerticalSpan and AnchorRowIndex are set during row analysis and chain
        /// building. AnchorRowIndex is only read where IsVerticalSpan is true.
        /// </summary>
        private sealed class ShapeEntry
        {
            internal ShapeEntry(Shape shape, double left, double top, double width, double height)
            {
                Shape = shape;
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            internal Shape Shape { get; }
            internal double Left { get; }
            internal double Top { get; }
            internal double Width { get; }
            internal double Height { get; }
            internal double Bottom => Top + Height;
            internal double Right => Left + Width;
            internal double GapAfterPt { get; set; }
            internal bool IsVerticalSpan { get; set; }
            internal int AnchorRowIndex { get; set; }
        }

        /// <summary>
        /// Group of entries sharing a row. It always holds at least one entry from its constructor,
        /// so MinTop and MaxBottom, recomputed on each access, never run on an empty list.
        /// </summary>
        private sealed class RowBand
        {
            private readonly List<ShapeEntry> _entries = new List<ShapeEntry>();

            internal RowBand(ShapeEntry first)
            {
                _entries.Add(first);
            }

            internal IReadOnlyList<ShapeEntry> Entries => _entries;
            internal double MinTop => _entries.Min(e => e.Top);
            internal double MaxBottom => _entries.Max(e => e.Bottom);
            internal double GapBelowPt { get; set; }

            internal void Add(ShapeEntry entry)
            {
                _entries.Add(entry);
            }
        }

        /// <summary>
        /// Computed position and size for one entry at a trial scale, in points.
        /// </summary>
        private readonly struct LayoutRect
        {
            internal LayoutRect(double left, double top, double width, double height)
            {
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            internal double Left { get; }
            internal double Top { get; }
            internal double Width { get; }
            internal double Height { get; }
            internal double Right => Left + Width;

            /// <summary>
            /// Scales an entry's offset from the origin (virtual left, smallest top) and its size
            /// by the same factor, as uniform scaling of the whole group would.
            /// </summary>
            internal static LayoutRect FromScaledOrigin(
                ShapeEntry entry,
                double scale,
                double virtualLeft,
                double minTop)
            {
                return new LayoutRect(
                    virtualLeft + (entry.Left - virtualLeft) * scale,
                    minTop + (entry.Top - minTop) * scale,
                    entry.Width * scale,
                    entry.Height * scale);
            }
        }
    }
}
