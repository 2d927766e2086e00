/*
 * Recovers a grid of cut lines from the rectangles of already arranged images. TryEstimate
 * collects every rectangle edge, plus the midpoint of each gap between pairs that overlap enough
 * on the other axis. It merges nearby coordinates with a tolerance scaled from the median size and
 * thins each axis to at most seven lines. It succeeds only when each axis ends with at least three
 * lines, that is, two or more cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 从「左右相邻、纵向区间重叠显著」的多个矩形推断带间隔的网格线坐标。
    /// 利用已排版图像之间的分隔带恢复横/纵切分线。
    /// </summary>
    internal static class ArrangeGridLineEstimator
    {
        public readonly struct Rect
        {
            /// <summary>
            /// Width and height are clamped to at least 0.001, so every rectangle has a positive
            /// size.
            /// </summary>
            public Rect(double left, double top, double width, double height)
            {
                Left = left;
                Top = top;
                Width = Math.Max(0.001, width);
                Height = Math.Max(0.001, height);
            }

            public double Left { get; }
            public double Top { get; }
            public double Width { get; }
            public double Height { get; }
            public double Right => Left + Width;
            public double Bottom => Top + Height;
        }

        /// <param name="rects">每图当前左、上、宽、高（与覆盖层现显示一致）。</param>
        /// <param name="xLines">升序竖线（覆盖层上的全局像素 X，同左上角系）。</param>
        /// <param name="yLines">升序横线 Y。</param>
        public static bool TryEstimate(IReadOnlyList<Rect> rects, out double[] xLines, out double[] yLines)
        {
            // Rely on the return value. Some false results leave the out arrays holding clustered
            // lines instead of null.
            xLines = null;
            yLines = null;
            if (rects == null || rects.Count < 2) return false;

            double medW = Median(rects.Select(r => r.Width).ToList());
            double medH = Median(rects.Select(r => r.Height).ToList());
            // The tolerance is 10% of the median size with a 4-pixel floor; for example, a median
            // width of 200 gives 20, and a median of 30 gives 4.
            double tolX = Math.Max(4.0, medW * 0.10);
            double tolY = Math.Max(4.0, medH * 0.10);

            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var r in rects)
            {
                xs.Add(r.Left);
                xs.Add(r.Right);
                ys.Add(r.Top);
                ys.Add(r.Bottom);
            }

            // Gap midpoints add a line in the middle of each spacing band, next to the edges on
            // either side of it.
            foreach (var x in CollectGapMidsX(rects, tolX)) xs.Add(x);
            foreach (var y in CollectGapMidsY(rects, tolY)) ys.Add(y);

            xLines = Cluster1D(xs, tolX);
            yLines = Cluster1D(ys, tolY);
            // Three lines per axis are the minimum needed to describe two cells.
            if (xLines == null || yLines == null || xLines.Length < 3 || yLines.Length < 3) return false;

            // More than six cells on an axis are thinned to seven lines. The count is checked
            // again afterwards because thinning can drop lines.
            if (xLines.Length - 1 > 6) xLines = ThinLines(xLines, 7);
            if (yLines.Length - 1 > 6) yLines = ThinLines(yLines, 7);
            if (xLines.Length - 1 < 2 || yLines.Length - 1 < 2) return false;

            return true;
        }

        private static IEnumerable<double> CollectGapMidsX(IReadOnlyList<Rect> rects, double minGap)
        {
            // Sorting by Left makes b start no further left than a, so a negative gap means the
            // pair overlaps horizontally.
            var ordered = rects.OrderBy(r => r.Left).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                for (int j = i + 1; j < ordered.Count; j++)
                {
                    Rect a = ordered[i];
                    Rect b = ordered[j];
                    double overlapY = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
                    double hMin = Math.Min(a.Height, b.Height);
                    // The pair must share at least a quarter of the shorter height to count as
                    // horizontal neighbours.
                    if (hMin <= 0 || overlapY < hMin * 0.25) continue;

                    double gap = b.Left - a.Right;
                    double gapMax = Math.Max(a.Width, b.Width) * 1.2;
                    // The gap must be at least 35% of the tolerance and less than 1.2 times the
                    // wider width. For example, a.Right 100, b.Left 110 and a tolerance of 20 give
                    // a minimum of 7, so the gap of 10 yields a line at 105.
                    if (gap >= minGap * 0.35 && gap < gapMax)
                        yield return (a.Right + b.Left) * 0.5;
                }
            }
        }

        private static IEnumerable<double> CollectGapMidsY(IReadOnlyList<Rect> rects, double minGap)
        {
            // Mirrors CollectGapMidsX on the vertical axis: pairs are sorted by Top, need 25%
            // horizontal overlap, and yield the midpoint of the gap between a.Bottom and b.Top.
            var ordered = rects.OrderBy(r => r.Top).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                for (int j = i + 1; j < ordered.Count; j++)
                {
                    Rect a = ordered[i];
                    Rect b = ordered[j];
                    double overlapX = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                    double wMin = Math.Min(a.Width, b.Width);
                    if (wMin <= 0 || overlapX < wMin * 0.25) continue;

                    double gap = b.Top - a.Bottom;
                    double gapMax = Math.Max(a.Height, b.Height) * 1.2;
                    if (gap >= minGap * 0.35 && gap < gapMax)
                        yield return (a.Bottom + b.Top) * 0.5;
                }
            }
        }

        /// <summary>
        /// Values are merged by chaining. Each value is compared with the previous member of its
        /// group, not with the group's first, so a group can span more than the tolerance; for
        /// example, with tolerance 4, the values 0, 3 and 6 form one group averaging 3. Empty input
        /// yields null.
        /// </summary>
        private static double[] Cluster1D(List<double> values, double tol)
        {
            if (values == null || values.Count == 0) return null;
            var sorted = values.OrderBy(v => v).ToList();
            var groups = new List<List<double>>();
            var cur = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i] - cur[cur.Count - 1] <= tol) cur.Add(sorted[i]);
                else
                {
                    groups.Add(cur);
                    cur = new List<double> { sorted[i] };
                }
            }

            groups.Add(cur);
            return groups.Select(c => c.Average()).OrderBy(v => v).ToArray();
        }

        private static double[] ThinLines(double[] lines, int maxLines)
        {
            if (lines.Length <= maxLines) return lines;
            var outList = new List<double> { lines[0] };
            int mid = maxLines - 2;
            for (int k = 1; k <= mid; k++)
            {
                double f = (double)k / (mid + 1);
                double target = lines[0] + (lines[lines.Length - 1] - lines[0]) * f;
                double best = lines.Skip(1).Take(lines.Length - 2)
                    .OrderBy(l => Math.Abs(l - target))
                    .First();
                if (outList.All(k2 => Math.Abs(k2 - best) > 1e-3)) outList.Add(best);
            }

            outList.Add(lines[lines.Length - 1]);
            return outList.Distinct().OrderBy(v => v).ToArray();
        }

        private static double Median(List<double> values)
        {
            // An empty list yields 1. An even count averages the two middle values; for example,
            // 10, 20, 30 and 40 give 25.
            if (values == null || values.Count == 0) return 1;
            var s = values.OrderBy(v => v).ToList();
            int mid = s.Count / 2;
            if (s.Count % 2 != 0) return s[mid];
            return (s[mid - 1] + s[mid]) * 0.5;
        }
    }
}
