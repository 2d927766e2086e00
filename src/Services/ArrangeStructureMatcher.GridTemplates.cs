/*
 * Groups shape snapshots into visual rows and turns those rows into arrangement plans for
 * grid-style templates, without moving any shapes. Three row-clustering routines cover different
 * needs: center-Y with a running mean, top edge with a fixed tolerance, and top edge with a
 * tolerance that loosens for horizontal neighbours. The Try* builders test the natural rows
 * against one pattern and return null when it does not fit, or a plan with a confidence score when
 * it does. The Force* builders impose the template regardless, usually by chunking a top-then-left
 * ordering. Every plan passes through BuildFromRows, and footer roles are set afterwards. Two
 * internal entry points accept plain rectangles instead of PowerPoint shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 根据框型快照推断并生成 <see cref="ArrangeStructurePlan"/>（不写入形状）。
    /// 顺序：预置模板（发现） → 模板（回退/强制）。
    /// </summary>
    internal static partial class ArrangeStructureMatcher
    {
        private static List<List<Snap>> ClusterByCenterY(List<Snap> snaps, double centerTol)
        {
            // Sorting by center and then by left matters because the loop below only compares each
            // snap with the last row, so one pass depends on this order.
            var S = snaps.OrderBy((Snap s) => s.Top + s.Height * 0.5).ThenBy((Snap s) => s.Left).ToList();
            var rows = new List<List<Snap>>();
            var means = new List<double>();
            foreach (Snap s in S)
            {
                double c = s.Top + s.Height * 0.5;
                if (rows.Count == 0)
                {
                    rows.Add(new List<Snap> { s });
                    means.Add(c);
                    continue;
                }
                int last = rows.Count - 1;
                // The comparison is against the running mean of the last row rather than its first
                // member. With tol 5, centers 100 and 104 join and the mean becomes 102; a center
                // of 108 is 6 away from that mean, so it starts a new row.
                if (Math.Abs(c - means[last]) <= centerTol)
                {
                    rows[last].Add(s);
                    means[last] = rows[last].Average((Snap x) => x.Top + x.Height * 0.5);
                }
                else
                {
                    rows.Add(new List<Snap> { s });
                    means.Add(c);
                }
            }
            // Rows come back top to bottom by their average center, which may have drifted as
            // members were added.
            return rows.OrderBy((List<Snap> r) => r.Average((Snap s) => s.Top + s.Height * 0.5)).ToList();
        }
        private static ArrangeStructurePlan TryBuildGridPlusFooter(
            List<Snap> snaps,
            List<List<Snap>> naturalRows,
            double medianH)
        {
            // At least one upper row plus the footer row is needed, and at least three shapes.
            if (naturalRows.Count < 2 || snaps.Count < 3)
            {
                return null;
            }

            var last = naturalRows[naturalRows.Count - 1];
            // The bottom natural row must hold exactly one shape to count as a footer.
            if (last.Count != 1)
            {
                return null;
            }

            var footer = last[0];
            double minL = snaps.Min((Snap s) => s.Left);
            double maxR = snaps.Max((Snap s) => s.Right);
            // For example, minL 50 and maxR 650 give contentW 600. The left slack is then max(18,
            // 48) = 48, so the footer's Left must be at most 98, and its width must be at least
            // 408.
            double contentW = Math.Max(0.001, maxR - minL);
            bool footerStartsNearLeft = footer.Left <= minL + Math.Max(18.0, contentW * 0.08);
            bool footerWideEnough = footer.Width >= contentW * 0.68;
            if (!footerStartsNearLeft || !footerWideEnough)
            {
                return null;
            }

            var upper = naturalRows.Take(naturalRows.Count - 1).ToList();
            if (upper.Count == 0 || upper.Any((List<Snap> r) => r.Count == 0))
            {
                return null;
            }

            var upperCounts = upper.Select((List<Snap> r) => r.Count).ToList();
            // A regular grid needs every upper row to have the same count, with at least two
            // columns.
            bool sameWidthGrid = upperCounts.All((int c) => c == upperCounts[0]) && upperCounts[0] >= 2;

            // 置信度：上方规则网格 + 底部跨满 → 高分
            double score = 0.55;
            // The score builds up from these bonuses: with all three it reaches 0.55 + 0.25 + 0.12
            // + 0.05 = 0.97.
            if (sameWidthGrid)
            {
                score += 0.25;
            }

            if (footer.Width >= contentW * 0.85)
            {
                score += 0.12;
            }

            if (footer.Height >= medianH * 0.9)
            {
                score += 0.05;
            }

            score = Math.Min(0.98, score);

            var plan = BuildFromRows(
                naturalRows,
                ArrangeStructureTemplateKind.GridPlusFooter,
                "网格 + 通栏底",
                score);

            // 最后一行强制为通栏底，避免误识别为等分网格的一列
            var footerRow = plan.Rows[plan.Rows.Count - 1];
            // BuildFromRows gives every figure the Normal role, so the footer role has to be set
            // afterwards. The footer row stays last because rows keep their input order and this
            // row is non-empty.
            footerRow.Figures[0].Role = ArrangeFigureRole.FullBleedFooter;
            return plan;
        }
        private static ArrangeStructurePlan ForceGridPlusFooter(List<Snap> snaps, int columns)
        {
            var all = snaps.OrderBy((Snap s) => s.Top).ThenBy((Snap s) => s.Left).ToList();
            if (all.Count < 2)
            {
                // With fewer than two shapes, everything goes into one row scored 0.4, and no
                // footer role is assigned.
                return BuildFromRows(
                    new List<List<Snap>> { all },
                    ArrangeStructureTemplateKind.GridPlusFooter,
                    "网格 + 通栏底",
                    0.4);
            }

            // The footer is the widest shape wherever it sits; on equal widths the one with the
            // larger Top (lower on the slide) wins.
            var footer = all.OrderByDescending((Snap s) => s.Width).ThenByDescending((Snap s) => s.Top).First();
            // Removal is by Id, so any other snap sharing the footer's Id is dropped too.
            var rest = all.Where((Snap s) => s.Id != footer.Id)
                .OrderBy((Snap s) => s.Top).ThenBy((Snap s) => s.Left).ToList();
            // A non-positive column count is treated as 1.
            int cols = Math.Max(1, columns);
            var rows = new List<List<Snap>>();
            // Shapes are chunked purely by their position in the top-then-left order, so the last
            // chunk may be short. For example, 7 remaining shapes with 3 columns give rows of 3, 3
            // and 1.
            for (int i = 0; i < rest.Count; i += cols)
            {
                rows.Add(rest.Skip(i).Take(cols).ToList());
            }

            rows.Add(new List<Snap> { footer });

            var plan = BuildFromRows(
                rows,
                ArrangeStructureTemplateKind.GridPlusFooter,
                "网格 + 通栏底",
                0.45);
            plan.Rows[plan.Rows.Count - 1].Figures[0].Role = ArrangeFigureRole.FullBleedFooter;
            return plan;
        }
        private static ArrangeStructurePlan TryBuildGridEqual(
            List<Snap> snaps,
            List<List<Snap>> naturalRows,
            int columnsHint)
        {
            // Only an empty row list is rejected here.
            if (naturalRows.Count < 1)
            {
                return null;
            }

            var counts = naturalRows.Select((List<Snap> r) => r.Count).ToList();
            // This requires at least two rows, all with the same count, each with at least two
            // shapes.
            bool noneColumns = counts.Count >= 2 && counts.All((int c) => c == counts[0]) && counts[0] >= 2;
            if (noneColumns)
            {
                // The score grows by 0.03 per row, with the bonus capped at 0.12. Three rows give
                // 0.91, and four or more give 0.94.
                double score = 0.82 + Math.Min(0.12, counts.Count * 0.03);
                // The name puts the column count first and the row count second.
                string name = $"均匀网格 {counts[0]}×{counts.Count}";
                return BuildFromRows(naturalRows, ArrangeStructureTemplateKind.GridEqual, name, Math.Min(0.95, score));
            }

            int cols = Math.Max(1, columnsHint);
            // The fallback needs at least two full rows and no remainder: 6 shapes with 3 columns
            // pass, while 7 or 3 do not.
            if (snaps.Count >= cols * 2 && snaps.Count % cols == 0)
            {
                return ForceGridEqual(snaps, cols);
            }

            return null;
        }

        private static ArrangeStructurePlan ForceGridEqual(List<Snap> snaps, int columns)
        {
            // Rows here come only from order and count, not from any geometry test.
            var all = snaps.OrderBy((Snap s) => s.Top).ThenBy((Snap s) => s.Left).ToList();
            int cols = Math.Max(1, columns);
            var rows = new List<List<Snap>>();
            for (int i = 0; i < all.Count; i += cols)
            {
                rows.Add(all.Skip(i).Take(cols).ToList());
            }

            return BuildFromRows(rows, ArrangeStructureTemplateKind.GridEqual, "均匀网格", 0.50);
        }

        private static ArrangeStructurePlan TryBuildOnePlusThree(List<Snap> snaps, List<List<Snap>> naturalRows)
        {
            // This template is only considered for exactly four shapes.
            if (snaps.Count != 4)
            {
                return null;
            }

            // The natural one-over-three layout gets the high score of 0.88.
            if (naturalRows.Count == 2 && naturalRows[0].Count == 1 && naturalRows[1].Count == 3)
            {
                return BuildFromRows(naturalRows, ArrangeStructureTemplateKind.OnePlusThree, "上大下三", 0.88);
            }

            /* 四张同行时仍当作「上大下三」预置 */
            if (naturalRows.Count == 1)
            {
                // Four shapes sharing a single row are still forced into this template.
                return ForceOnePlusThree(snaps);
            }

            return null;
        }

        private static ArrangeStructurePlan ForceOnePlusThree(List<Snap> snaps)
        {
            // For any count other than four, rows come from top clustering with a tolerance of 10%
            // of the median height (at least 1), scored 0.3.
            if (snaps.Count != 4)
            {
                return BuildFromRows(
                    ClusterByTop(snaps, topTol: Math.Max(1.0, Median(snaps.Select((Snap s) => s.Height).ToList()) * 0.1)),
                    ArrangeStructureTemplateKind.OnePlusThree,
                    "上大下三",
                    0.3);
            }

            // The lead is the largest shape by Area; the other three form the bottom row, ordered
            // left to right.
            var lead = snaps.OrderByDescending((Snap s) => s.Area).First();
            var bottom = snaps.Where((Snap s) => s.Id != lead.Id).OrderBy((Snap s) => s.Left).ToList();
            return BuildFromRows(
                new List<List<Snap>>
                {
                    new List<Snap> { lead },
                    bottom
                },
                ArrangeStructureTemplateKind.OnePlusThree,
                "上大下三",
                0.55);
        }

        /// <summary>行列表（每行内按左边排序）→ <see cref="ArrangeStructurePlan"/>。</summary>
        private static ArrangeStructurePlan BuildFromRows(
            List<List<Snap>> rows,
            ArrangeStructureTemplateKind kind,
            string displayName,
            double score)
        {
            var plan = new ArrangeStructurePlan
            {
                TemplateKind = kind,
                TemplateDisplayName = displayName,
                Score = score,
                Rows = new List<ArrangeStructureRow>()
            };
            foreach (var snapRow in rows)
            {
                var row = new ArrangeStructureRow();
                // Each row is re-sorted by Left, whatever the input order. A blank name falls back
                // to "图" plus the Id.
                foreach (Snap s in snapRow.OrderBy((Snap x) => x.Left))
                {
                    row.Figures.Add(new ArrangeFigureRef
                    {
                        ShapeId = s.Id,
                        DisplayName = string.IsNullOrWhiteSpace(s.Name) ? "图" + s.Id : s.Name,
                        Aspect = s.Aspect,
                        Role = ArrangeFigureRole.Normal
                    });
                }

                // Empty rows are skipped, so the plan can have fewer rows than the input list.
                if (row.Figures.Count > 0)
                {
                    plan.Rows.Add(row);
                }
            }
            return plan;
        }

        /* ---------- 底层聚类 ---------- */

        private static List<List<Snap>> ClusterByTop(List<Snap> snaps, double topTol)
        {
            // The Top-then-Left order means only the last row ever needs checking.
            var S = snaps.OrderBy((Snap s) => s.Top).ThenBy((Snap s) => s.Left).ToList();
            var rows = new List<List<Snap>>();
            var refTops = new List<double>();
            foreach (Snap s in S)
            {
                if (rows.Count == 0)
                {
                    rows.Add(new List<Snap> { s });
                    refTops.Add(s.Top);
                    continue;
                }

                int i = rows.Count - 1;
                // Membership is measured from the row's reference top, not chained from the
                // previous shape. With tol 10, tops 0, 8 and 15 give rows {0, 8} and {15}.
                if (s.Top <= refTops[i] + topTol)
                {
                    rows[i].Add(s);
                    if (s.Top < refTops[i])
                    {
                        refTops[i] = s.Top;
                    }
                }
                else
                {
                    rows.Add(new List<Snap> { s });
                    refTops.Add(s.Top);
                }
            }
            // Rows are returned ordered by their smallest Top.
            return rows.OrderBy((List<Snap> r) => r.Min((Snap s) => s.Top)).ToList();
        }

        /// <summary>
        /// 横向相邻的两张图，top 可因图高不同而自然错开；
        /// 只要水平方向相邻且垂直范围有交集 / 顶边差不超过若干倍「中位图高」，
        /// 就允许在更宽松的阈值下归并同一行，避免高度差异导致误拆行。
        /// </summary>
        private static bool AreHorizontalRowNeighbors(Snap a, Snap b, double medianH)
        {
            // A null snap is never treated as a neighbour.
            if (a == null || b == null)
            {
                return false;
            }

            double ov = VerticalOverlap(a, b);
            double minH = Math.Min(a.Height, b.Height);
            // Splitting here needs both little vertical overlap and a top gap above 0.55 ×
            // medianH. With medianH 100, a non-overlapping pair 40 apart still reaches the
            // horizontal test, while a pair 60 apart does not.
            double dTop = Math.Abs(a.Top - b.Top);
            // 垂直几乎无交集且顶边有错开
            if (ov < 0.18 * minH && dTop > medianH * 0.12)
            {
                // 顶差明显（> 0.55×mh）视作分行
                if (dTop > medianH * 0.55)
                {
                    return false;
                }
            }

            // This is the gap between the nearer edges, floored at 0 when the horizontal spans
            // overlap. For widths 100 and 80, any gap up to 125 is accepted.
            double hgap = Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right));
            // 横向间隙相对图宽不得过大（否则是并列远距离 N 张）
            double maxW = Math.Max(a.Width, b.Width);
            return hgap <= maxW * 1.25;
        }

        private static List<List<Snap>> ClusterByTopWithLocalTolerance(
            List<Snap> snaps,
            double baseTol,
            double looseTol,
            double medianH)
        {
            if (snaps == null || snaps.Count == 0)
            {
                return new List<List<Snap>>();
            }

            // Both tolerances are clamped so that baseTol ≥ 1 and looseTol ≥ baseTol.
            baseTol = Math.Max(1.0, baseTol);
            looseTol = Math.Max(baseTol, looseTol);

            var S = snaps.OrderBy((Snap s) => s.Top).ThenBy((Snap s) => s.Left).ToList();
            var rows = new List<List<Snap>>();
            var refTops = new List<double>();

            foreach (Snap s in S)
            {
                int bestRow = -1;
                // Unlike ClusterByTop, every existing row is tried in creation order, and the
                // first match wins.
                for (int i = 0; i < rows.Count; i++)
                {
                    // 图的 top 不能比本行 refTop 低出宽松阈值
                    if (s.Top > refTops[i] + looseTol)
                    {
                        continue;
                    }

                    // Take baseTol 10, looseTol 30 and refTop 100. A top of 105 joins strictly. A
                    // top of 120 joins only if it neighbours a row member whose top is within 30.
                    // A top of 140 is skipped for this row.
                    bool strict = s.Top <= refTops[i] + baseTol;
                    bool loose = false;
                    if (!strict && s.Top <= refTops[i] + looseTol)
                    {
                        foreach (Snap other in rows[i])
                        {
                            if (AreHorizontalRowNeighbors(s, other, medianH)
                                && Math.Abs(s.Top - other.Top) <= looseTol)
                            {
                                loose = true;
                                break;
                            }
                        }
                    }

                    if (strict || loose)
                    {
                        bestRow = i;
                        break;
                    }
                }

                if (bestRow < 0)
                {
                    rows.Add(new List<Snap> { s });
                    refTops.Add(s.Top);
                }
                else
                {
                    rows[bestRow].Add(s);
                    // The reference top tracks the highest member, so later tolerances are
                    // measured from it.
                    if (s.Top < refTops[bestRow])
                    {
                        refTops[bestRow] = s.Top;
                    }
                }
            }

            // Rows are returned top to bottom by their smallest Top.
            return rows
                .OrderBy((List<Snap> r) => r.Min((Snap s) => s.Top))
                .ToList();
        }

        /// <summary>
        /// 纯数据接口：给定「id → 左/上/宽/高」栅格，返回每张图所在行的归一化 row top。
        /// 相同归一化 row top 的图在排序时会作为同一 visual row 处理。
        /// </summary>
        internal static Dictionary<int, double> ComputeRoughAlignedRowTopsFromRects(
            IReadOnlyList<(int id, string name, double left, double top, double width, double height)> rects,
            double rowBandRelativeTolerance = 0.1,
            bool adaptiveTolerance = true)
        {
            var result = new Dictionary<int, double>();
            // An empty map comes back when conversion fails or fewer than two shapes exist.
            if (!TryBuildSnapsFromRects(rects, out var snaps) || snaps.Count < 2)
            {
                return result;
            }

            double medianH = Median(snaps.Select((Snap s) => s.Height).ToList());
            // Tolerances are relative to the median height. The non-adaptive path only floors the
            // given ratio at 0.0001.
            double tolRel = adaptiveTolerance
                ? ResolveAdaptiveRowBandTolerance(snaps, rowBandRelativeTolerance)
                : Math.Max(0.0001, rowBandRelativeTolerance);

            double baseTol = Math.Max(1.0, tolRel * medianH);
            // The loose tolerance is never below baseTol.
            double loose = Math.Max(baseTol, ResolveAdaptiveRowBandTolerance(snaps, tolRel) * medianH);
            foreach (var row in ClusterByTopWithLocalTolerance(snaps, baseTol, loose, medianH))
            {
                if (row == null || row.Count == 0)
                {
                    continue;
                }

                // 行上下对齐 → 用 row 内 top 的中位数作为横向「行基线」
                var sortedTops = row.Select(s => s.Top).OrderBy(t => t).ToList();
                // Each row's value is the median of its tops, not a center. For example, tops 10,
                // 12, 20 and 30 give (12 + 20) / 2 = 16.
                double rowCy = sortedTops.Count % 2 == 0
                    ? (sortedTops[sortedTops.Count / 2 - 1] + sortedTops[sortedTops.Count / 2]) * 0.5
                    : sortedTops[sortedTops.Count / 2];
                foreach (Snap s in row)
                {
                    // Results are keyed by Id, so a repeated Id keeps the value of the row
                    // processed last.
                    result[s.Id] = rowCy;
                }
            }

            return result;
        }

        private static Snap Capture(Shape sh)
        {
            if (sh == null)
            {
                return null;
            }

            try
            {
                // Width and height are floored at 1e-6, which keeps them positive for the ratios
                // computed from them.
                return new Snap
                {
                    Shape = sh,
                    Id = sh.Id,
                    Name = sh.Name,
                    Left = sh.Left,
                    Top = sh.Top,
                    Width = Math.Max((double)sh.Width, 1e-6),
                    Height = Math.Max((double)sh.Height, 1e-6)
                };
            }
            catch
            {
                // Any exception while reading the shape yields null, so callers must expect null
                // snapshots.
                return null;
            }
        }

        private static double Median(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                // With no values, 72.0 is returned as the default height.
                return 72.0;
            }

            var v = values.OrderBy((double x) => x).ToList();
            int n = v.Count;
            int m = n / 2;
            // For example, {3, 1, 2} gives 2, and {4, 1, 3, 2} gives (2 + 3) / 2 = 2.5.
            return n % 2 != 0 ? v[m] : (v[m - 1] + v[m]) * 0.5;
        }

        /// <summary>
        /// 纯数据接口：根据矩形（左/上/宽/高）计算排版结构。
        /// 不依赖 PPT / COM 层。
        /// </summary>
        internal static ArrangeStructurePlan TryMatchVaryingRowsFromRects(
            IReadOnlyList<(int id, string name, double left, double top, double width, double height)> rects,
            double rowBandRelativeTolerance = 0.1)
        {
            if (!TryBuildSnapsFromRects(rects, out var snaps))
            {
                // Unlike the row-top entry point, there is no minimum shape count here.
                return null;
            }

            double medianH = Median(snaps.Select((Snap s) => s.Height).ToList());
            double tolRel = Math.Max(0.0001, rowBandRelativeTolerance);
            // Here the tolerance is fixed with no adaptive step. A ratio of 0.1 with medianH 80
            // gives 8 points; with medianH 5 it is floored to 1.
            double tol = Math.Max(1.0, tolRel * medianH);
            var naturalRows = ClusterByTop(snaps, tol);
            return TryBuildVaryingJournalRows(snaps, naturalRows, medianH);
        }
    }
}
