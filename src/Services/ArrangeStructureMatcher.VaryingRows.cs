/*
 * Builds candidate arrangement plans for a set of figure snapshots. It covers three layouts: a
 * tall side pillar beside rows of partners with an optional footer row, uniform grids, and rows
 * that hold different numbers of figures. TryBuildVaryingJournalRows tries splits from top-based
 * rows, centre clustering and preset per-row counts, and passes each one through
 * ScoreVaryingRowBands, which rejects splits that break its rules and keeps the highest score. The
 * Force methods skip that score threshold and build a plan directly. ToCandidate and
 * BuildMatchReason turn a plan into a list entry whose explanation text depends on the template
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        /// <summary>
        /// The pillar is the snap whose edge lies closest to the outermost left (or right) edge,
        /// with ties going to the taller snap. Height only breaks ties, so a short figure at the
        /// very edge still becomes the pillar.
        /// </summary>
        private static ArrangeStructurePlan ForceSidePillarPartnersPlusBottom(List<Snap> snaps, double medianH, bool pillarOnLeft)
        {
            var kind = pillarOnLeft
                ? ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom
                : ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom;
            var name = pillarOnLeft ? "左大 + 右伙伴 + 底" : "右大 + 左伙伴 + 底";
            // With fewer than three snaps there is no pillar split. Rows come from top clustering
            // with a tolerance of 10% of the median height (at least 1), and the score is a fixed
            // 0.30.
            if (snaps == null || snaps.Count < 3)
                return BuildFromRows(ClusterByTop(snaps, Math.Max(1, medianH * 0.10)), kind, name, 0.30);

            double minL = snaps.Min(s => s.Left);
            double maxR = snaps.Max(s => s.Right);
            var pillar = pillarOnLeft
                ? snaps.OrderBy(s => Math.Abs(s.Left - minL)).ThenByDescending(s => s.Height).First()
                : snaps.OrderBy(s => Math.Abs(s.Right - maxR)).ThenByDescending(s => s.Height).First();

            // Snaps are excluded by Id, so every snap sharing the pillar's Id is left out of the
            // remaining rows.
            var rest = snaps.Where(s => s.Id != pillar.Id).OrderBy(s => s.Top).ThenBy(s => s.Left).ToList();
            // 底行（如全彩思维导图）常伴「右大跨行+下通栏」共存，须优先识别；但极小图集(<7)不启用
            int footerK = rest.Count >= 7 ? Math.Min(2, Math.Max(1, rest.Count / 4)) : 0;
            // Footer items are the footerK snaps with the largest Top, then reordered left to
            // right.
            var bottomItems = footerK > 0
                ? rest.OrderByDescending(s => s.Top).Take(footerK).OrderBy(s => s.Left).ToList()
                : new List<Snap>();
            var partnersAll = rest.Where(s => bottomItems.All(b => b.Id != s.Id)).ToList();
            // Partner bands use a looser 45% tolerance than the fallback's 10%, so partners of
            // uneven height still group into one band.
            var partnerBands = ClusterByTop(partnersAll, Math.Max(1, medianH * 0.45));
            // If clustering yields no bands, all partners form a single band so the pillar still
            // spans at least one row.
            if (partnerBands.Count == 0) partnerBands = new List<List<Snap>> { partnersAll };

            return BuildSidePillarPlan(pillar, partnerBands, bottomItems, 0.45, pillarOnLeft);
        }
        private static ArrangeStructurePlan BuildSidePillarPlan(
            Snap pillar,
            List<List<Snap>> partnerBands,
            List<Snap> bottomItems,
            double score,
            bool pillarOnLeft)
        {
            // The score is capped at 0.98. SidePillarSpanRows counts every band passed in, while
            // the loop below adds only bands that end up with figures.
            var plan = new ArrangeStructurePlan
            {
                TemplateKind = pillarOnLeft
                    ? ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom
                    : ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom,
                TemplateDisplayName = pillarOnLeft ? "左大跨行 + 右伙伴 + 底" : "右大跨行 + 左伙伴 + 底",
                Score = Math.Min(0.98, score),
                SidePillarOnLeft = pillarOnLeft,
                SidePillarSlot = pillarOnLeft ? ArrangeSidePillarSlot.Left : ArrangeSidePillarSlot.Right,
                SidePillarSpanRows = partnerBands.Count,
                SidePillar = ToFigureRef(pillar, ArrangeFigureRole.SidePillar),
                Rows = new List<ArrangeStructureRow>()
            };
            // Each band becomes one row ordered left to right, and all its figures take the Normal
            // role.
            foreach (var r in partnerBands)
            {
                var row = new ArrangeStructureRow();
                foreach (var p in r.OrderBy(x => x.Left))
                    row.Figures.Add(ToFigureRef(p, ArrangeFigureRole.Normal));
                if (row.Figures.Count > 0) plan.Rows.Add(row);
            }

            // The footer row goes after all partner rows, and its figures take the FullBleedFooter
            // role.
            if (bottomItems != null && bottomItems.Count > 0)
            {
                var footerRow = new ArrangeStructureRow();
                foreach (var p in bottomItems.OrderBy(x => x.Left))
                    footerRow.Figures.Add(ToFigureRef(p, ArrangeFigureRole.FullBleedFooter));
                plan.Rows.Add(footerRow);
            }

            return plan;
        }
        /// <summary>
        /// Returns up to two plans: the best divisor-based grid and, if one can be built, a grid
        /// built from the snaps' positions.
        /// </summary>
        private static List<ArrangeStructurePlan> EnumerateUniformGridPlans(List<Snap> snaps, int columnsHint)
        {
            var list = new List<ArrangeStructurePlan>();
            if (snaps == null || snaps.Count < 4) return list;
            int n = snaps.Count;
            // 最多 6 列，避免「9 列×1 行」；4 图不应只给 4×1
            ArrangeStructurePlan best = null;
            // Example with n = 12: 2 columns by 6 rows scores 0.68 (the row bonus is capped at
            // 0.20), 3×4 scores 0.64, 4×3 scores 0.60 and 6×2 scores 0.56. A columns hint of 4
            // lifts 4×3 to 0.72, which then wins.
            for (int k = 2; k <= 6; k++)
            {
                if (n % k != 0) continue;
                int rows = n / k;
                // Layouts with one row or more than six rows are skipped, so 4 snaps give only
                // 2×2.
                if (rows < 2 || rows > 6) continue;
                var p = ForceGridEqual(snaps, k);
                p.TemplateDisplayName = $"均匀网格 {k}×{rows}";
                double sc = 0.48 + Math.Min(0.20, 0.04 * rows);
                if (k == columnsHint) sc += 0.12;
                p.Score = Math.Min(0.88, sc);
                // The comparison is strict, so on a tie the smaller column count is kept.
                if (best == null || p.Score > best.Score) best = p;
            }

            if (best != null) list.Add(best);
            // The position-based grid clusters by top with a tolerance of 10% of the median
            // height, at least 1.
            var byPosition = TryBuildGridEqual(snaps, ClusterByTop(snaps,
                Math.Max(1,
                    Median(snaps.Select(s => s.Height).ToList()) * 0.10)), columnsHint);
            if (byPosition != null) list.Add(byPosition);
            return list;
        }

        /// <summary>
        /// A blank or whitespace name falls back to "图" followed by the snap's Id.
        /// </summary>
        private static ArrangeFigureRef ToFigureRef(Snap s, ArrangeFigureRole role)
        {
            return new ArrangeFigureRef
            {
                ShapeId = s.Id,
                DisplayName = string.IsNullOrWhiteSpace(s.Name) ? "图" + s.Id : s.Name,
                Aspect = s.Aspect,
                Role = role
            };
        }

        /// <summary>
        /// Gives the length of the vertical span two snaps share, and 0 when they don't meet. For
        /// example, spans 0–100 and 80–150 give 20.
        /// </summary>
        private static double VerticalOverlap(Snap a, Snap b)
        {
            double y1 = Math.Max(a.Top, b.Top), y2 = Math.Min(a.Bottom, b.Bottom);
            return Math.Max(0, y2 - y1);
        }

        /// <summary>
        /// Copies kind, name and score from the plan and adds the hint together with the
        /// explanation built for the plan's kind.
        /// </summary>
        private static ArrangeStructureCandidate ToCandidate(ArrangeStructurePlan plan, string hint)
        {
            return new ArrangeStructureCandidate
            {
                Kind = plan.TemplateKind,
                DisplayName = plan.TemplateDisplayName,
                Score = plan.Score,
                Hint = hint,
                Reason = BuildMatchReason(plan, hint)
            };
        }

        /// <summary>说明为何给出该候选（供面板「说明」行展示）。</summary>
        private static string BuildMatchReason(ArrangeStructurePlan plan, string hint)
        {
            // A null plan yields the hint itself, or an empty string when the hint is also null.
            if (plan == null) return hint ?? string.Empty;
            switch (plan.TemplateKind)
            {
                case ArrangeStructureTemplateKind.SpanGrid:
                    // A cell counts as spanning when RowSpan×ColSpan exceeds 1. In the
                    // planned-cell total below, spans under 1 are counted as 1.
                    int spans = plan.SpanCells == null ? 0 : plan.SpanCells.Count(c => c.RowSpan * c.ColSpan > 1);
                    int maxSpan = plan.SpanCells == null || plan.SpanCells.Count == 0 ? 0 : plan.SpanCells.Max(c => c.RowSpan * c.ColSpan);
                    int plannedCells = 0;
                    if (plan.SpanCells != null)
                        foreach (var c in plan.SpanCells) plannedCells += Math.Max(1, c.RowSpan) * Math.Max(1, c.ColSpan);
                    // Example: in a 3×3 grid holding one 2×2 cell and four 1×1 cells, 8 cells are
                    // planned, so one gap is reported. The result never goes below 0.
                    int gaps = Math.Max(0, plan.SpanGridRows * plan.SpanGridCols - plannedCells);
                    string gapNote = gaps > 0 ? $"，含 {gaps} 格空缺（论文组图少见）" : string.Empty;
                    string ratioNote = "；槽内等比时行内高度常不齐，要等高请改用「变行列」";
                    if (spans > 0)
                        return $"边缘/缝隙对齐到 {plan.SpanGridRows}×{plan.SpanGridCols} 格，识别到 {spans} 张跨格（最大占 {maxSpan} 格）{gapNote}{ratioNote}";
                    return $"子图边缘对齐，映射为规则 {plan.SpanGridRows}×{plan.SpanGridCols}（可在右侧微调跨度）{gapNote}{ratioNote}";
                case ArrangeStructureTemplateKind.StackedBands:
                    // When both a centre pillar and a side pillar are present, the centre-pillar
                    // wording is used.
                    bool hasCenter = plan.Bands != null && plan.Bands.Any(b => b != null && b.Kind == ArrangeLayoutBandKind.SidePillarBlock && b.SidePillarSlot == ArrangeSidePillarSlot.Center);
                    bool hasSide = plan.Bands != null && plan.Bands.Any(b => b != null && b.Kind == ArrangeLayoutBandKind.SidePillarBlock && b.SidePillarSlot != ArrangeSidePillarSlot.Center);
                    string extra = hasCenter
                        ? "按分行对齐：通栏行 + 中通高柱"
                        : (hasSide ? "按分行对齐：通栏行 + 左/右通高柱" : "按分行对齐：通栏分行");
                    return extra + (string.IsNullOrEmpty(plan.ToDisplaySummary()) ? string.Empty : " → " + plan.ToDisplaySummary());
                case ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom:
                    return "右侧存在明显高于其余子图的通高块，左侧可分成多行伙伴"
                           + (string.IsNullOrEmpty(plan.ToDisplaySummary()) ? string.Empty : " → " + plan.ToDisplaySummary());
                case ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom:
                    return "左侧存在明显高于其余子图的通高块，右侧可分成多行伙伴"
                           + (string.IsNullOrEmpty(plan.ToDisplaySummary()) ? string.Empty : " → " + plan.ToDisplaySummary());
                case ArrangeStructureTemplateKind.GridPlusFooter:
                    return "末行仅 1 张且接近通栏宽度，上方行图数较整齐";
                case ArrangeStructureTemplateKind.GridEqual:
                    return "各行图数相同，Top 聚类呈规则矩形网格";
                case ArrangeStructureTemplateKind.OnePlusThree:
                    return "自然分为两行且为 1+3 分布";
                case ArrangeStructureTemplateKind.VaryingRows:
                    return "识别为期刊变行列 " + (string.IsNullOrEmpty(plan.ToDisplaySummary()) ? string.Empty : plan.ToDisplaySummary())
                           + "：各行内等高、顶齐、按比例分宽（上三中二下三等）";
                default:
                    return hint ?? "仅按 Top 位置分行（兜底）。建议改用上方其它候选，或切到跨格后微调";
            }
        }

        /// <summary>
        /// 期刊中排「变行列」子图（常用：上三下二、上二下三、上四下一等）。
        /// <para>验收：行数 >= 2、各行内 Top 与 Height 足够接近（等高顶齐）、总格数对得上。</para>
        /// </summary>
        private static ArrangeStructurePlan TryBuildVaryingJournalRows(List<Snap> snaps, List<List<Snap>> naturalRows, double medianH)
        {
            // Returns null when no source produces a passing plan, or when there are fewer than
            // three snaps.
            if (snaps == null || snaps.Count < 3) return null;
            ArrangeStructurePlan best = null;

            if (naturalRows != null && naturalRows.Count >= 2)
            {
                var nat = ScoreVaryingRowBands(naturalRows, snaps.Count, "按位置分行");
                if (nat != null && (best == null || nat.Score > best.Score)) best = nat;
            }

            // Because 0.42·h always exceeds 0.22·h, the tolerance works out to max(0.42·h, 12).
            // For example, h = 20 gives 12 and h = 100 gives 42.
            double centerTol = Math.Max(medianH * 0.42, Math.Max(12, medianH * 0.22));
            var byCenter = ClusterByCenterY(snaps, centerTol);
            if (byCenter.Count >= 2)
            {
                var cent = ScoreVaryingRowBands(byCenter, snaps.Count, "中心分行");
                if (cent != null && (best == null || cent.Score > best.Score)) best = cent;
            }

            // 预设行型：总高太接近、Top 聚类易糊成一排时，用「已知相册常见变行列」兜底
            if (naturalRows != null && naturalRows.Count >= 2
                && naturalRows.All(r => r.Count == naturalRows[0].Count)
                && naturalRows[0].Count >= 2)
            {
                foreach (var pattern in EnumerateCommonVaryingPatterns(snaps.Count))
                {
                    var byPattern = BuildRowsByPatternInReadingOrder(snaps, pattern);
                    if (byPattern == null) continue;
                    // Preset splits get a 0.06 boost but must keep tops within each row close
                    // together.
                    var pp = ScoreVaryingRowBands(byPattern, snaps.Count, "预设行型", 0.06, requireTightWithinRow: true);
                    if (pp != null && (best == null || pp.Score > best.Score)) best = pp;
                }
            }

            return best;
        }

        /// <summary>
        /// 用户已开「变行列」但自动分行未通过时的兜底：无论几张图都强制按预设行型或中心分行给出一版变行列。
        /// </summary>
        private static ArrangeStructurePlan ForceVaryingJournalRows(List<Snap> snaps)
        {
            // With fewer than two snaps, one row is returned at score 0.30, and a null list is
            // treated as empty.
            if (snaps == null || snaps.Count < 2)
                return BuildFromRows(new List<List<Snap>> { snaps ?? new List<Snap>() }, ArrangeStructureTemplateKind.VaryingRows, "变行列", 0.30);
            int n = snaps.Count;

            // Takes the first pattern whose split succeeds, without scoring it. For 5 snaps this
            // is always 2+3.
            foreach (var pattern in EnumerateCommonVaryingPatterns(n))
            {
                var byPattern = BuildRowsByPatternInReadingOrder(snaps, pattern);
                if (byPattern == null) continue;
                return BuildFromRows(byPattern, ArrangeStructureTemplateKind.VaryingRows, FormatVaryingRowDisplayName(pattern), 0.55);
            }

            // Reached when no pattern applies, for example with 4 snaps or with more than 12.
            double medianH = Median(snaps.Select(s => s.Height).ToList());
            // Rows come from centre clustering with a tolerance of max(12, 0.42 × median height).
            var rnd = ClusterByCenterY(snaps, Math.Max(12, medianH * 0.42));
            return BuildFromRows(rnd, ArrangeStructureTemplateKind.VaryingRows, "变行列", 0.45);
        }

        /// <summary>
        /// Yields per-row counts to try, from top row to bottom row. For 4 snaps it yields nothing,
        /// and counts outside 3 to 12 get no patterns.
        /// </summary>
        private static IEnumerable<int[]> EnumerateCommonVaryingPatterns(int n)
        {
            if (n == 5)
            {
                yield return new[] { 2, 3 };
                yield return new[] { 3, 2 };
                yield return new[] { 1, 4 };
                yield return new[] { 4, 1 };
                yield return new[] { 2, 2, 1 };
                yield return new[] { 1, 2, 2 };
                yield break;
            }
            if (n == 4)
            {
                yield break;
            }
            if (n == 6)
            {
                yield return new[] { 2, 4 };
                yield return new[] { 4, 2 };
                yield return new[] { 1, 2, 3 };
                yield return new[] { 2, 2, 2 };
                yield break;
            }
            if (n == 7)
            {
                yield return new[] { 3, 4 };
                yield return new[] { 2, 2, 3 };
                yield return new[] { 1, 3, 3 };
                yield break;
            }
            if (n == 8)
            {
                yield return new[] { 3, 5 };
                yield return new[] { 2, 3, 3 };
                yield return new[] { 4, 4 };
                yield break;
            }

            // The generic two-row rule keeps splits whose counts differ by at most 2, plus any
            // split with a single-figure row, and skips equal splits. For example, 9 gives 1+8,
            // 4+5, 5+4 and 8+1.
            if (n >= 3 && n <= 12)
            {
                for (int top = 1; top <= n - 1; top++)
                {
                    int bot = n - top;
                    if (top == bot) continue;
                    if (Math.Abs(top - bot) <= 2 || top == 1 || bot == 1)
                        yield return new[] { top, bot };
                }
            }
        }

        /// <summary>按指定各行张数，从左向右、从上到下均分成变行（1+4、2+3 等）。</summary>
        private static List<List<Snap>> BuildRowsByPatternInReadingOrder(List<Snap> snaps, int[] pattern)
        {
            // Returns null whenever the pattern's total differs from the number of snaps.
            if (snaps == null || pattern == null || pattern.Length == 0) return null;
            if (pattern.Sum() != snaps.Count) return null;

            // The sort key is the top plus 35% of the height, so taller snaps sort a little later.
            // For example, top 0 with height 100 gives 35, which sorts after top 20 with height
            // 20, which gives 27.
            var rt = snaps.OrderBy(s => s.Top + s.Height * 0.35).ThenBy(s => s.Left).ToList();
            var rows = new List<List<Snap>>();
            int index = 0;
            foreach (int cnt in pattern)
            {
                // A count below 1 still takes one snap. The overrun check and the final index
                // check then reject splits that no longer fit.
                int take = Math.Max(1, cnt);
                if (index + take > rt.Count) return null;
                rows.Add(rt.Skip(index).Take(take).OrderBy(s => s.Left).ToList());
                index += take;
            }
            if (index != rt.Count) return null;
            return rows;
        }

        /// <summary>给一份变宽/变行列分行方案打分；不合规则返回 null。</summary>
        private static ArrangeStructurePlan ScoreVaryingRowBands(
            List<List<Snap>> rows,
            int totalCount,
            string sourceTag,
            double baseBoost = 0.0,
            bool requireTightWithinRow = false)
        {
            // Rejects splits with fewer than two rows, fewer than three snaps, an empty row, or a
            // total that differs from totalCount.
            if (rows == null || rows.Count < 2 || totalCount < 3) return null;
            if (rows.Sum(r => r.Count) != totalCount) return null;
            if (rows.Any(r => r.Count <= 0)) return null;

            int[] counts = rows.Select(r => r.Count).ToArray();
            // Equal counts of at least 2 per row form a plain grid and are rejected. Rows of one
            // figure each are allowed.
            if (counts.All(c => c == counts[0]) && counts[0] >= 2) return null;

            // Each row's midline is the average of its snaps' vertical centres. Gaps are taken
            // between consecutive rows in the given order.
            var rowMidTop = rows.Select(r => r.Average(s => s.Top + s.Height * 0.5)).ToList();
            var gaps = new List<double>();
            for (int i = 1; i < rowMidTop.Count; i++) gaps.Add(rowMidTop[i] - rowMidTop[i - 1]);
            double minGap = gaps.Count > 0 ? gaps.Min() : 0.0;
            double medianH = Median(rows.SelectMany(r => r.Select(s => s.Height)).ToList());
            // Rows count as separated when the smallest midline gap is at least 28% of the median
            // height.
            bool rowsSeparated = minGap >= medianH * 0.28;

            double maxIntraRowTopSpread = 0;
            foreach (var r in rows)
            {
                if (r.Count < 2) continue;
                var tops = r.Select(s => s.Top).ToList();
                maxIntraRowTopSpread = Math.Max(maxIntraRowTopSpread, tops.Max() - tops.Min());
            }
            // A row is compact when its tops spread no more than 55% of the median height.
            // Single-figure rows are ignored.
            bool intraRowCompact = maxIntraRowTopSpread <= medianH * 0.55;

            if (requireTightWithinRow && !intraRowCompact)
                return null;

            // Example: a separated, compact 2+3 split scores 0.55 + 0.14 + 0.12 + 0.16 = 0.97,
            // which is clamped to 0.96. A separated 1+4 split with a tops spread over 0.7·h scores
            // 0.55 + 0.14 − 0.12 − 0.16 = 0.41 and is rejected.
            double score = 0.55 + baseBoost;
            if (rowsSeparated) score += 0.14;
            if (intraRowCompact) score += 0.12;

            bool patternTwoThree = counts.Length == 2
                && ((counts[0] == 2 && counts[1] == 3) || (counts[0] == 3 && counts[1] == 2));
            if (patternTwoThree) score += 0.16;
            else if (counts.Length == 2 && (counts[0] == 1 || counts[1] == 1)) score += intraRowCompact ? 0.04 : -0.12;
            else if (counts.Length == 3 && counts.Max() <= 3) score += 0.08;

            if (!rowsSeparated && maxIntraRowTopSpread > medianH * 0.55)
                score -= patternTwoThree ? 0.08 : 0.22;
            else if (maxIntraRowTopSpread > medianH * 0.7)
                score -= patternTwoThree ? 0.04 : 0.16;

            score = Math.Max(0.20, Math.Min(0.96, score));
            // The 0.84 floor is applied after clamping, so a 2+3 or 3+2 split always clears the
            // 0.62 threshold.
            if (patternTwoThree) score = Math.Max(score, 0.84);

            // 阈值略放宽，保证其它结构识别时也能把变行列作为候选列出（列表里出选项由上层自己决定，这里只控制评分）
            if (score < 0.62) return null;

            string name = FormatVaryingRowDisplayName(counts);
            var plan = BuildFromRows(rows, ArrangeStructureTemplateKind.VaryingRows,
                name, score);
            return plan;
        }

        /// <summary>
        /// Only 2+3 and 3+2 get dedicated names. Other splits are named "变行列 " followed by the
        /// counts joined with "+", such as 1+2+2.
        /// </summary>
        private static string FormatVaryingRowDisplayName(IReadOnlyList<int> counts)
        {
            if (counts == null || counts.Count == 0) return "变行列";
            if (counts.Count == 2 && counts[0] == 2 && counts[1] == 3) return "上二下三";
            if (counts.Count == 2 && counts[0] == 3 && counts[1] == 2) return "上三下二";
            return "变行列 " + string.Join("+", counts);
        }
    }
}
