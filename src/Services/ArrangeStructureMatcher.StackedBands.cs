/*
 * Builds "stacked band" layout plans, in which full-width rows are stacked above and below a
 * side-pillar block or plain grid rows, and scores them against each other. TryBuildStackedBands
 * peels full-bleed rows off the top and bottom and hands the middle to the side-pillar partner
 * builder. TryBuildNaturalStackedBands collects candidates from two builders, first at the given
 * tolerances and then at progressively looser ones. The two builders are row-walking
 * (TryBuildNaturalStackedBandsFromRows) and pillar-first (TryBuildPillarFirstStackedBands). Each
 * candidate is rescored by ScoreNaturalStackedJoint, and the search stops early once a coherent
 * plan scores high enough. Every accepted plan must pass PlanCoversAllFiguresOnce against the full
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services;

internal static partial class ArrangeStructureMatcher
{
    private static ArrangeStructurePlan? TryBuildStackedBands(
        List<Snap> snaps,
        double medianH,
        double topTol)
    {
        // At least 8 figures are needed, because the template expects outer bands plus an inner
        // block of at least 5.
        if (snaps == null || snaps.Count < 8)
            return null;

        double minL = snaps.Min(s => s.Left);
        double maxR = snaps.Max(s => s.Right);
        // The span is floored at 0.001 so that the later width ratios in IsFullBleedRow never
        // divide by zero when every figure shares one edge.
        double groupW = Math.Max(0.001, maxR - minL);

        // 竖型极高块是候选，但不能作为外层“侧柱”去词法套右邻/右下碎片
        // 柱内通常是两栏；误判会吞掉外层所有剩余图（如 11 图里剩 7 个）
        var outlier = FindTallEdgeOutliers(snaps, medianH);

        // Outliers are matched by Id rather than by reference. At least 4 ordinary figures must
        // remain for row clustering to be meaningful.
        var rest = snaps.Where(s => outlier.All(o => o.Id != s.Id)).ToList();
        if (rest.Count < 4)
            return null;

        // 分行（允许同行内混沌高度；行首选代表行）
        var rows = ClusterByTop(rest, topTol)
            .SelectMany(SplitMixedHeightRow)
            .OrderBy(r => r.Min(s => s.Top))
            .ToList();
        if (rows.Count < 2)
            return null;

        var rowGroups = rows.Select(r => r.ToList()).ToList();

        // 顶通栏：自顶起若干行**整行等高通栏**（易错位基线）
        var topFull = new List<List<Snap>>();
        // Leading rows are consumed only while each one is full-bleed. The first narrow row ends
        // the top section, even if a later row is full-bleed again.
        while (rowGroups.Count > 0 && IsFullBleedRow(rowGroups[0], minL, groupW))
        {
            topFull.Add(rowGroups[0]);
            rowGroups.RemoveAt(0);
        }

        // 底通栏：自底向上若干行
        var bottomFull = new List<List<Snap>>();
        while (rowGroups.Count > 0 && IsFullBleedRow(rowGroups[rowGroups.Count - 1], minL, groupW))
        {
            // Rows are inserted at index 0 so that bottomFull keeps top-to-bottom order while it
            // is scanned from the bottom upward.
            bottomFull.Insert(0, rowGroups[rowGroups.Count - 1]);
            rowGroups.RemoveAt(rowGroups.Count - 1);
        }

        if (topFull.Count + bottomFull.Count < 1)
            return null; // 至少要有明显顶/底一行，否则交给其它模板

        // 中部：不可要求「全行带宽≤seg宽」——列1~4 常在 768 宽分行里各自略宽，
        // 行带宽靠前后列伪「通栏」会吞掉真正的右侧柱候选
        var inner = new List<Snap>();
        // Every middle row is flattened into one pool, along with the outliers set aside earlier,
        // so the side-pillar builder can regroup them freely.
        foreach (var row in rowGroups)
        {
            inner.AddRange(row);
        }

        foreach (var s in outlier)
            inner.Add(s);

        if (inner.Count < 5)
            return null;

        // 侧柱+横伙伴（如毒性/转录融合图）：须在搬入底神经块**之前**识别，否则 R 列会被底行带宽门禁误纳为底块内成员
        double innerMedH = Median(inner.Select(s => s.Height).ToList());
        // Both orientations of the pillar are tried. The first builds on the true flag and the
        // second mirrors it. On equal scores, the first orientation wins because of the >=
        // comparison.
        var sideFirst = TryBuildSidePillarPartnersPlusBottom(inner, innerMedH, true, false);
        var sideMirror = TryBuildSidePillarPartnersPlusBottom(inner, innerMedH, false, false);
        ArrangeStructurePlan? sideStackPlan = null;
        if (sideFirst != null
            && (sideMirror == null || sideFirst.Score >= sideMirror.Score))
        {
            sideStackPlan = sideFirst;
        }
        else if (sideMirror != null)
        {
            sideStackPlan = sideMirror;
        }

        // The middle must resolve into a real pillar with at least two partner rows; otherwise
        // another template is left to handle the layout.
        if (sideStackPlan?.SidePillar == null
            || sideStackPlan.Rows == null
            || sideStackPlan.Rows.Count < 2)
            return null;

        FoldSidePillarBottomIntoPartners(sideStackPlan);
        if (sideStackPlan.Rows.Count < 2)
            return null;

        var bandsFinal = new List<ArrangeLayoutBand>();
        foreach (var tf in topFull)
            bandsFinal.Add(ToFullBleedBand(tf, isFooterSlot: false));

        // Band order is top full-bleed rows, then the single pillar band, then bottom full-bleed
        // rows, which reproduces the vertical order found above.
        bandsFinal.Add(ToSidePillarBand(sideStackPlan));

        for (int bi = 0; bi < bottomFull.Count; bi++)
        {
            // Only the lowest bottom row is marked as a footer slot, and only when it holds
            // exactly one figure.
            bool isLastFullBleedRow = bi == bottomFull.Count - 1;
            bandsFinal.Add(ToFullBleedBand(bottomFull[bi],
                isFooterSlot: isLastFullBleedRow && bottomFull[bi].Count == 1));
        }

        var planF = new ArrangeStructurePlan
        {
            TemplateKind = ArrangeStructureTemplateKind.StackedBands,
            TemplateDisplayName = "通栏 + 局部侧柱",
            Bands = bandsFinal,
            Rows = new List<ArrangeStructureRow>(),
            SidePillar = null
        };

        if (!PlanCoversAllFiguresOnce(planF, snaps))
            return null;

        int banded = topFull.Count + bottomFull.Count;
        // The score is 0.86, plus 0.02 per outer band capped at 0.08, plus 0.03 for any
        // single-figure bottom row, plus 0.03 for two or more top rows. For example, one top row
        // and one single-figure bottom row give 0.86 + 0.04 + 0.03 = 0.93. The result is capped at
        // 0.98.
        double sF = 0.86 + Math.Min(0.08, banded * 0.02)
                      + (bottomFull.Any(f => f.Count == 1) ? 0.03 : 0)
                      + (topFull.Count >= 2 ? 0.03 : 0);
        planF.Score = Math.Min(0.98, sF);
        return planF;
    }

    /// <summary>若侧柱块由「柱 + 同行横伙伴 + 底神经块」折叠而来，把 Rows 里的 FullBleedFooter 去掉，
    /// 使 Bottom 扫描不再把已收编进侧柱的简单底条当成独立顶行重复处理。</summary>
    private static void FoldSidePillarBottomIntoPartners(ArrangeStructurePlan pillarPlan)
    {
        // Records how many partner rows the pillar spans, then demotes every FullBleedFooter
        // figure in those rows to Normal. No rows are removed; only the figure roles change.
        if (pillarPlan?.Rows == null) return;
        pillarPlan.SidePillarSpanRows = pillarPlan.Rows.Count;

        foreach (var r in pillarPlan.Rows)
        {
            if (r?.Figures == null) continue;
            foreach (var f in r.Figures)
            {
                if (f.Role == ArrangeFigureRole.FullBleedFooter)
                    f.Role = ArrangeFigureRole.Normal;
            }
        }
    }

    /// <summary>
    /// 「原始分行」模板：多张图的 Top 往往不会精确落到同一 rowTol 桶（如 FIGURE1 与 3a/3b 仅差几 pt），
    /// 仍属「通栏 + 中部栅格」。须**行密**方成立（4 图只有 0 竖轴/1 横轴 仍判为不整齐）。
    /// </summary>
    private static ArrangeStructurePlan? TryBuildNaturalStackedBands(
        List<Snap> snaps,
        double medianH,
        double topTol)
    {
        // Three figures is the minimum, since two cannot form a band stacked beside anything.
        if (snaps == null || snaps.Count < 3)
            return null;

        double minL = snaps.Min(s => s.Left);
        double maxR = snaps.Max(s => s.Right);
        double groupW = Math.Max(0.001, maxR - minL);

        // ResolveAdaptiveRowBandTolerance works in units of median height, so topTol is divided by
        // medianH on the way in and the result is multiplied back. The raw topTol remains the
        // floor.
        double adaptiveTol = Math.Max(
            topTol,
            ResolveAdaptiveRowBandTolerance(snaps, topTol / Math.Max(0.000001, medianH))
            * medianH);

        ArrangeStructurePlan? best = null;
        // A candidate replaces the current best if, after rescoring, it wins by more than 1e-4. It
        // also replaces the best when it is coherent and the best is not, even if its score is
        // lower.
        void Consider(ArrangeStructurePlan? cand)
        {
            if (cand == null) return;
            cand.Score = ScoreNaturalStackedJoint(cand, snaps, medianH);
            if (best == null || cand.Score > best.Score + 1e-4)
            {
                best = cand;
            }
            else if (LooksCoherentNaturalPlan(cand, snaps.Count) && !LooksCoherentNaturalPlan(best, snaps.Count))
            {
                best = cand;
            }
        }

        // 1) 用户缩放/同行行带差异常让 Top 差最多到 20% 高（如 Y 柱 vs E2 柱）。先按 Top 分组，再按高度分柱
        var fine = MergeAdjacentShortFullBleedRows(
            ClusterByTopWithLocalTolerance(snaps, topTol, adaptiveTol, medianH),
            minL,
            groupW,
            medianH,
            topTol);
        // The first pass uses rows clustered with the local adaptive tolerance, after adjacent
        // short full-bleed rows have been merged.
        Consider(TryBuildNaturalStackedBandsFromRows(snaps, fine, medianH, topTol, minL, groupW));

        // 2) 侧柱门牌（高+召回）优先，再退普通 SplitMixedHeight
        Consider(TryBuildPillarFirstStackedBands(snaps, medianH, topTol, adaptiveTol));

        // 提前收口：已有可读的柱+通栏排版时，不再继续放大 losse
        if (best != null
            && LooksCoherentNaturalPlan(best, snaps.Count)
            && best.Score >= 0.82)
            return best;

        // 3) 仅当未收口时放宽 Top 带宽搜索（避免极慢与错误吞并）
        foreach (double loose in new[] { 1.75, 2.6, 3.5 })
        {
            double looseTol = topTol * loose;
            double looseAdaptive = Math.Max(
                looseTol,
                adaptiveTol * Math.Min(1.35, 0.85 + loose * 0.15));

            var looseRows = MergeAdjacentShortFullBleedRows(
                ClusterByTopWithLocalTolerance(snaps, looseTol, looseAdaptive, medianH),
                minL,
                groupW,
                medianH,
                looseTol);

            Consider(TryBuildNaturalStackedBandsFromRows(
                snaps, looseRows, medianH, looseTol, minL, groupW));

            Consider(TryBuildPillarFirstStackedBands(snaps, medianH, looseTol, looseAdaptive));

            // During the loose passes, the bar for stopping rises to 0.88, compared with 0.82
            // before the loop.
            if (best != null
                && LooksCoherentNaturalPlan(best, snaps.Count)
                && best.Score >= 0.88)
                break;
        }

        return best;
    }

    /// <summary>联合打分：宽带/吞柱惩罚 + 柱+中间栅格加分。</summary>
    private static double ScoreNaturalStackedJoint(
        ArrangeStructurePlan plan,
        List<Snap> snaps,
        double medianH)
    {
        if (plan?.Bands == null || plan.Bands.Count == 0 || snaps == null || snaps.Count == 0)
            return 0;

        // Adjusts the builder's own score rather than replacing it. The result is clamped to the
        // range 0.35 to 0.99.
        double s = plan.Score;
        bool coherent = LooksCoherentNaturalPlan(plan, snaps.Count);
        if (!coherent)
            s -= 0.10;

        // Penalises fragmented plans, where there are nearly as many bands as figures. Without a
        // pillar such a plan is also incoherent, so it loses 0.22 in total. For example, 8 figures
        // split into 7 bands would be penalised this way.
        if (plan.Bands.Count >= Math.Max(4, snaps.Count - 1))
            s -= 0.12;

        if (plan.Bands.Any(b => b.Kind == ArrangeLayoutBandKind.SidePillarBlock))
        {
            s += 0.035;
            var pillarBand = plan.Bands.First(b => b.Kind == ArrangeLayoutBandKind.SidePillarBlock);
            if (pillarBand.SidePillarSlot == ArrangeSidePillarSlot.Center)
                s += 0.02; // 两侧对称栅格常见于多领域综合图
        }
        else
        {
            // For a plan without a pillar, checks whether a confident pillar (score 0.86 or more)
            // exists among all the figures. If that pillar is at least 1.18 times the median
            // height of the others, the plan is penalised for having absorbed it into ordinary
            // rows.
            var alt = TryPickSidePillarBlock(snaps, medianH);
            if (alt?.SidePillar != null && alt.Score >= 0.86)
            {
                var cand = snaps.FirstOrDefault(x => x.Id == alt.SidePillar.ShapeId);
                double others = Median(snaps.Where(x => x.Id != alt.SidePillar.ShapeId).Select(x => x.Height).ToList());
                if (cand != null && cand.Height >= others * 1.18)
                    s -= 0.11;
            }
        }

        return Math.Min(0.99, Math.Max(0.35, s));
    }

    /// <summary>
    /// 柱优先：先锁最高图（侧柱）+ 同行列伙伴 + 行高底判，其余按 Top 自然分行（支持 2~5 行）。
    /// </summary>
    private static ArrangeStructurePlan? TryBuildPillarFirstStackedBands(
        List<Snap> snaps,
        double medianH,
        double topTol,
        double looseTol)
    {
        if (snaps == null || snaps.Count < 3)
            return null;

        // The tallest-figure pillar block is locked first. At least 3 figures must be claimed by
        // the pillar and its partners.
        var inner = TryPickSidePillarBlock(snaps, medianH);
        if (inner?.SidePillar == null)
            return null;

        FoldSidePillarBottomIntoPartners(inner);

        var used = CollectInnerPillarShapeIds(inner);
        if (used.Count < 3)
            return null;

        var rest = snaps.Where(s => !used.Contains(s.Id)).ToList();

        double minL = snaps.Min(s => s.Left);
        double maxR = snaps.Max(s => s.Right);
        double groupW = Math.Max(0.001, maxR - minL);

        var pillarSnap = snaps.FirstOrDefault(s => s.Id == inner.SidePillar!.ShapeId);
        if (pillarSnap == null)
            return null;

        double pillarMidY = pillarSnap.Top + pillarSnap.Height * 0.5;

        // 先切「柱上方 / 柱下方」两块，再按 Top 分行，避免各列首图高度不等时行首把整块误判成「已在柱带下方」
        var above = rest.Where(s => s.Top + s.Height * 0.5 < pillarMidY - medianH * 0.04).ToList();
        var below = rest.Where(s => s.Top + s.Height * 0.5 > pillarMidY + medianH * 0.04).ToList();

        var bands = new List<ArrangeLayoutBand>();

        void AppendNaturalRows(List<Snap> part)
        {
            if (part.Count == 0)
                return;
            var natural = MergeAdjacentShortFullBleedRows(
                ClusterByTopWithLocalTolerance(part, topTol, looseTol, medianH),
                minL,
                groupW,
                medianH,
                topTol);
            foreach (var rowGroup in natural)
            {
                // In each part, full-bleed rows become full-bleed bands, and every other row
                // becomes a simple grid band.
                if (IsFullBleedRow(rowGroup, minL, groupW))
                    bands.Add(ToFullBleedBand(rowGroup, isFooterSlot: false));
                else
                    bands.Add(ToGridBand(BuildSimpleRow(rowGroup)));
            }
        }

        AppendNaturalRows(above);
        bands.Add(ToSidePillarBand(inner));
        AppendNaturalRows(below);

        if (bands.Count < 1)
            return null;

        MarkLastFullBleedBandAsFooter(bands, groupW);

        var plan = new ArrangeStructurePlan
        {
            TemplateKind = ArrangeStructureTemplateKind.StackedBands,
            TemplateDisplayName = "按分行对齐（柱优先 + 通栏）",
            Bands = bands,
            Rows = new List<ArrangeStructureRow>(),
            SidePillar = null
        };

        if (!PlanCoversAllFiguresOnce(plan, snaps))
            return null;

        // The bonus is 0.012 per FullBleedRow band, capped at 0.05, plus 0.02 for a centred
        // pillar. For example, 3 such bands give 0.90 + 0.036 = 0.936.
        int gridRows = bands.Count(b => b.Kind == ArrangeLayoutBandKind.FullBleedRow);
        double score = 0.90 + Math.Min(0.05, gridRows * 0.012);
        if (inner.SidePillarSlot == ArrangeSidePillarSlot.Center)
            score += 0.02;

        plan.Score = Math.Min(0.99, score);
        return plan;
    }

    private static HashSet<int> CollectInnerPillarShapeIds(ArrangeStructurePlan inner)
    {
        // Shape id 0 is skipped, and the set removes duplicates when a figure appears in more than
        // one row list.
        var ids = new HashSet<int>();

        void AddRows(IList<ArrangeStructureRow>? rows)
        {
            if (rows == null)
                return;
            foreach (var row in rows)
            {
                if (row?.Figures == null)
                    continue;
                foreach (var f in row.Figures)
                {
                    if (f != null && f.ShapeId != 0)
                        ids.Add(f.ShapeId);
                }
            }
        }

        if (inner?.SidePillar != null && inner.SidePillar.ShapeId != 0)
            ids.Add(inner.SidePillar.ShapeId);
        AddRows(inner?.Rows);
        AddRows(inner?.LeftPartnerRows);
        AddRows(inner?.RightPartnerRows);

        return ids;
    }

    /// <summary>
    /// A plan is coherent if it contains a pillar band. Without one, it needs at least 2 bands and
    /// fewer than max(4, figureCount − 1). For example, with 5 figures, 2 or 3 bands count as
    /// coherent and 4 or more do not.
    /// </summary>
    private static bool LooksCoherentNaturalPlan(ArrangeStructurePlan? plan, int figureCount)
    {
        if (plan?.Bands == null || plan.Bands.Count == 0)
            return false;
        if (plan.Bands.Any(b => b.Kind == ArrangeLayoutBandKind.SidePillarBlock))
            return true;
        if (plan.Bands.Count >= Math.Max(4, figureCount - 1))
            return false;
        return plan.Bands.Count >= 2;
    }

    internal static string TryDescribeLowConfidence(ArrangeStructurePlan? plan, int figureCount)
    {
        // The checks run in order and the first match supplies the message. An empty string means
        // no warning is needed.
        if (plan == null)
            return "未能稳定识别结构。建议先「粗对齐同行 Top」后再试。";

        if (plan.Score < 0.82)
            return "匹配度偏低。若同行错位较大，可先点「粗对齐同行 Top」再匹配。";

        if (plan.HasStackedBands
            && plan.Bands != null
            && plan.Bands.Count >= Math.Max(4, figureCount - 1)
            && !plan.Bands.Any(b => b != null && b.Kind == ArrangeLayoutBandKind.SidePillarBlock))
            return "当前像碎行。建议「粗对齐同行 Top」后再匹配，或检查是否漏选/多选了图。";

        // The larger of the given count and the plan's own figure count is used, so that a plan
        // holding more figures than reported is still judged by its full size.
        if (!LooksCoherentNaturalPlan(plan, Math.Max(figureCount, plan.EnumerateFiguresInReadingOrder().Count()))
            && plan.TemplateKind == ArrangeStructureTemplateKind.StackedBands)
            return "结构不够整齐。可先粗对齐同行 Top，或改选上方其它候选。";

        return string.Empty;
    }

    private static ArrangeStructurePlan? TryBuildNaturalStackedBandsFromRows(
        List<Snap> snaps,
        List<List<Snap>> naturalRows,
        double medianH,
        double topTol,
        double minL,
        double groupW)
    {
        if (naturalRows == null || naturalRows.Count < 1)
            return null;

        var bands = new List<ArrangeLayoutBand>();
        int fullBleed = 0;
        bool hasSidePillar = false;
        int pillarSpanMax = 0;

        // The index is advanced inside the loop body. Each full-bleed row advances it by one.
        // Otherwise the inner for loop consumes a maximal run of non-full-bleed rows, always at
        // least the current one, so the loop always makes progress.
        for (int i = 0; i < naturalRows.Count;)
        {
            var rowGroup = naturalRows[i];

            if (IsFullBleedRow(rowGroup, minL, groupW))
            {
                bands.Add(ToFullBleedBand(rowGroup, false));
                fullBleed++;
                i++;
                continue;
            }

            var localRows = new List<List<Snap>>();
            for (; i < naturalRows.Count && !IsFullBleedRow(naturalRows[i], minL, groupW); i++)
                localRows.Add(naturalRows[i]);

            // May extend the run past the row where the for loop stopped, by moving i forward
            // through rows that look like partner strips of a tall figure in the run.
            AbsorbOverlappingPillarPartnerRows(naturalRows, ref i, localRows, medianH, groupW);

            var localSnaps = localRows.SelectMany(r => r).ToList();
            var block = TryPickSidePillarBlock(localSnaps, medianH);
            if (block?.SidePillar != null && block.Rows != null && block.Rows.Count >= 1)
            {
                FoldSidePillarBottomIntoPartners(block);
                bands.Add(ToSidePillarBand(block));
                hasSidePillar = true;
                pillarSpanMax = Math.Max(pillarSpanMax, block.Rows.Count);
                continue;
            }

            double localMed = Median(localSnaps.Select(x => x.Height).ToList());
            // The retry uses a lower reference height, min(medianH, 0.92 × local median), so that
            // a pillar that is only moderately taller than its local neighbours can still qualify.
            var block2 = TryPickSidePillarBlock(localSnaps, Math.Min(medianH, localMed * 0.92));
            if (block2?.SidePillar != null && block2.Rows != null && block2.Rows.Count >= 1)
            {
                FoldSidePillarBottomIntoPartners(block2);
                bands.Add(ToSidePillarBand(block2));
                hasSidePillar = true;
                pillarSpanMax = Math.Max(pillarSpanMax, block2.Rows.Count);
                continue;
            }

            // When no pillar is found, each row of the run becomes its own full-bleed band, and
            // each counts toward the full-bleed bonus.
            foreach (var r in localRows)
            {
                bands.Add(ToFullBleedBand(r, false));
                fullBleed++;
            }
        }

        if (bands.Count < 1)
            return null;

        // 排除塌化为「全通栏」
        if (bands.Count == 1 && !hasSidePillar)
            return null;

        MarkLastFullBleedBandAsFooter(bands, groupW);

        var plan = new ArrangeStructurePlan
        {
            TemplateKind = ArrangeStructureTemplateKind.StackedBands,
            TemplateDisplayName = "按分行对齐（通栏 + 侧柱）",
            Bands = bands,
            Rows = new List<ArrangeStructureRow>(),
            SidePillar = null
        };

        if (!PlanCoversAllFiguresOnce(plan, snaps))
            return null;

        // The score is 0.88 plus 0.015 per full-bleed band (capped at 0.06), plus 0.04 and up to
        // 0.03 more for pillar span. For example, 2 full-bleed bands and a pillar spanning 3 rows
        // give 0.88 + 0.03 + 0.04 + 0.03 = 0.98. Incoherent plans lose 0.06, and the result is
        // clamped between 0.5 and 0.99.
        double s = 0.88 + Math.Min(0.06, fullBleed * 0.015);
        if (hasSidePillar)
        {
            s += 0.04 + Math.Min(0.03, (pillarSpanMax - 1) * 0.015);
        }

        if (!LooksCoherentNaturalPlan(plan, snaps.Count))
            s -= 0.06;

        plan.Score = Math.Min(0.99, Math.Max(0.5, s));
        return plan;
    }

    private static void AbsorbOverlappingPillarPartnerRows(
        List<List<Snap>> naturalRows,
        ref int i,
        List<List<Snap>> rowGroup,
        double medianH,
        double groupW)
    {
        if (naturalRows == null || rowGroup == null || rowGroup.Count == 0 || i >= naturalRows.Count)
            return;

        // 将后续「像侧柱伙伴条」的行也纳入 local，以便 TryPickSidePillarBlock 能识别
        var local = rowGroup.SelectMany(r => r).ToList();
        if (local.Count < 2)
            return;

        var localMed = Median(local.Select(s => s.Height).ToList());
        // The tallest figure is chosen, with ties broken by area, among those at least 1.22 times
        // the local median or 1.25 times the global median height.
        var tallPartner = local
            .OrderByDescending(s => s.Height)
            .ThenByDescending(s => s.Area)
            .FirstOrDefault(s => s.Height >= localMed * 1.22 || s.Height >= medianH * 1.25);

        if (tallPartner == null)
            return;

        // A second, stricter gate then applies. For example, with medianH 110 and a local median
        // of 100, a figure of height 123 passes the first gate (123 ≥ 122). It fails here, because
        // it is below both 126.5 and 128, so no rows are absorbed.
        if (tallPartner.Height < medianH * 1.15 && tallPartner.Height < localMed * 1.28)
            return;

        // Consecutive rows are absorbed while each one qualifies as a partner strip. The shared
        // index i moves forward with each absorbed row, so the caller does not revisit them.
        while (i < naturalRows.Count)
        {
            var next = naturalRows[i];
            if (RowIsSidePartnerStripOfPillar(next, tallPartner, medianH, groupW))
            {
                rowGroup.Add(next);
                i++;
                continue;
            }
            break;
        }
    }

}
