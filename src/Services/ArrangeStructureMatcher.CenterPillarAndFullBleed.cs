/*
 * Finds layout structures among figure snapshots (Snap) and records them as plans or figure roles.
 * TryPickSidePillarBlock compares left, right and centre pillar plans; the centre plan comes from
 * TryBuildCenterPillarPartners, which filters side partners through RowIsSidePartnerStripOfPillar,
 * rates them with ScoreCenterPillar and assembles them in BuildCenterPillarPlan.
 * MergeAdjacentShortFullBleedRows joins neighbouring rows when ShouldMergeAdjacentShortRows
 * accepts them, using IsFullBleedRow for the full-width test. MarkLastFullBleedBandAsFooter
 * changes figure roles in place on existing bands, and FindTallEdgeOutliers returns at most one
 * very tall snap lying off the group's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        /// <summary>
        /// Returns true only when every snap in the row lies beside the pillar rather than over it,
        /// overlaps it vertically or stays within its vertical span, and is not nearly
        /// pillar-sized. A single failing snap rejects the whole row.
        /// </summary>
        private static bool RowIsSidePartnerStripOfPillar(List<Snap> row, Snap pillar, double medianH, double groupW)
        {
            if (row == null || row.Count == 0 || pillar == null || groupW < 0.001)
                return false;
            // 全幅几页图常被算作「横条」并与一列竖排伙伴搅在同行；宽横幅单独成行更合理。
            if (row.Count == 1)
            {
                var only = row[0];
                // Example: groupW 1000, one snap 700 wide with aspect 2.0 is treated as a banner
                // row, not a partner strip.
                if (only.Width >= groupW * 0.65 && only.Aspect >= 1.8)
                    return false;
                // 与竖长主图同列等高、宽占比大：误当横条，会侵吞本列伙伴或留空行。
                if (only.Height >= pillar.Height * 0.85 && only.Width >= pillar.Width * 0.7)
                    return false;
            }

            // Side tolerance is at least 4 units or 1% of the group width; for groupW 1000 it is
            // 10.
            var gap = Math.Max(4.0, groupW * 0.01);
            bool sawPartnerSide = false;
            foreach (var s in row)
            {
                if (s.Id == pillar.Id)
                    return false;
                // Overlap must reach 8% of the shorter height; for heights 200 and 500 that means
                // at least 16 units.
                bool vOverlap = VerticalOverlap(s, pillar) >= 0.08 * Math.Min(s.Height, pillar.Height);
                // Accepts snaps whose whole vertical extent sits inside the pillar's span widened
                // by 0.45·medianH above and below.
                bool nearTop = s.Top >= pillar.Top - medianH * 0.45 && s.Bottom <= pillar.Bottom + medianH * 0.45;
                if (!vOverlap && !nearTop)
                    return false;
                // A snap almost as tall and as wide as the pillar is treated as a rival, not a
                // partner.
                if (s.Height > pillar.Height * 0.92 && s.Width > pillar.Width * 0.85)
                    return false;

                double cx = s.Left + s.Width * 0.5;
                // A snap counts as a side partner if its centre is outside the pillar's horizontal
                // span or its edge is within gap of the pillar's edge; with pillar Left 300 and
                // gap 10, a snap whose Right is 305 still counts as left.
                bool side = (cx < pillar.Left) || (s.Right <= pillar.Left + gap)
                            || (cx > pillar.Right) || (s.Left >= pillar.Right - gap);
                if (!side)
                    return false;
                sawPartnerSide = true;
            }
            // Empty rows are rejected at the start, so reaching this point means at least one snap
            // passed and the result is true.
            return sawPartnerSide;
        }

        /// <summary>
        /// Builds left, right and centre pillar candidates and keeps the highest score; a later
        /// candidate replaces an earlier one only if it is more than 1e-6 higher, so near-ties keep
        /// left over right over centre.
        /// </summary>
        private static ArrangeStructurePlan? TryPickSidePillarBlock(
            List<Snap> flat,
            double medianH)
        {
            // The centre builder also requires at least 4 snaps, so with exactly 3 only left and
            // right candidates can succeed.
            if (flat == null || flat.Count < 3)
                return null;

            var left = TryBuildSidePillarPartnersPlusBottom(flat, medianH, pillarOnLeft: true, capPartnerRowsAtFour: false);
            var right = TryBuildSidePillarPartnersPlusBottom(flat, medianH, pillarOnLeft: false, capPartnerRowsAtFour: false);
            var center = TryBuildCenterPillarPartners(flat, medianH);
            ArrangeStructurePlan? best = null;
            foreach (var c in new[] { left, right, center })
            {
                if (c == null)
                    continue;
                if (best == null || c.Score > best.Score + 1e-6)
                    best = c;
            }

            // The centre plan is favoured within 0.08 of the best: with left at 0.90, a centre of
            // 0.83 wins but 0.81 does not.
            if (center != null && best != null && !ReferenceEquals(best, center)
                && center.SidePillarSlot == ArrangeSidePillarSlot.Center
                && center.Score >= best.Score - 0.08)
                best = center;
            return best;
        }

        /// <summary>
        /// 中通高 + 左右两侧伙伴（两侧行数可不同）。
        /// </summary>
        private static ArrangeStructurePlan? TryBuildCenterPillarPartners(List<Snap> snaps, double medianH)
        {
            // A centre pillar needs itself plus partners, so fewer than 4 snaps yields no plan.
            if (snaps == null || snaps.Count < 4)
                return null;

            var groupMinL = snaps.Min(s => s.Left);
            var groupMaxR = snaps.Max(s => s.Right);
            var groupMinT = snaps.Min(s => s.Top);
            var groupMaxB = snaps.Max(s => s.Bottom);
            var groupW = Math.Max(0.001, groupMaxR - groupMinL);
            // Both spans are clamped to 0.001, which keeps groupW from failing the groupW < 0.001
            // guard in RowIsSidePartnerStripOfPillar.
            var groupH = Math.Max(0.001, groupMaxB - groupMinT);

            ArrangeStructurePlan? best = null;
            // Tallest candidates are tried first with area breaking ties; every candidate is
            // scored, and because replacement needs a strictly higher score the earlier pillar
            // wins ties.
            foreach (var p in snaps.OrderByDescending(x => x.Height).ThenByDescending(x => x.Area))
            {
                var others = snaps.Where(s => s.Id != p.Id).Select(s => s.Height).ToList();
                var medOthers = others.Count > 0 ? Median(others) : medianH;

                // Example with medOthers 200 and medianH 210: height 240 passes the 1.2 rule; 230
                // fails it and also needs 262.5 for the second rule, so it passes only through the
                // third rule if it reaches half the group height and 224.
                bool isTall = p.Height >= medOthers * 1.2
                    || p.Height >= medianH * 1.25
                    || (p.Height >= groupH * 0.5 && p.Height >= medOthers * 1.12);
                if (!isTall)
                    continue;
                // A pillar is dropped as too narrow only when it is below both 18% of the group
                // width and 1.35 times medOthers.
                if (p.Width < groupW * 0.18 && p.Width < medOthers * 1.35)
                    continue;

                var gap = Math.Max(4.0, groupW * 0.01);
                // Left partners may overlap the pillar's left edge by up to 0.6·gap but must have
                // Center left of it; the right side mirrors this.
                var leftAll = snaps.Where(s => s.Id != p.Id
                    && s.Right <= p.Left + gap * 0.6 && s.Center < p.Left).ToList();
                var rightAll = snaps.Where(s => s.Id != p.Id
                    && s.Left >= p.Right - gap * 0.6 && s.Center > p.Right).ToList();

                // Each side snap is checked against all snaps except the pillar and itself;
                // outliers are removed before the partner test.
                leftAll = leftAll.Where(s => !IsAspectOutlier(s, snaps.Where(x => x.Id != p.Id && x.Id != s.Id))).ToList();
                rightAll = rightAll.Where(s => !IsAspectOutlier(s, snaps.Where(x => x.Id != p.Id && x.Id != s.Id))).ToList();
                if (leftAll.Count < 1 || rightAll.Count < 1)
                    continue;

                // Each snap is tested alone as a one-snap row, so the single-snap banner and
                // same-size checks apply to it.
                var leftCand = leftAll.Where(s => RowIsSidePartnerStripOfPillar(new List<Snap> { s }, p, medOthers, groupW))
                    .ToList();
                var rightCand = rightAll.Where(s => RowIsSidePartnerStripOfPillar(new List<Snap> { s }, p, medOthers, groupW))
                    .ToList();
                if (leftCand.Count < 1 || rightCand.Count < 1 || leftCand.Count + rightCand.Count < 2)
                    continue;

                // Top clustering tolerance is 42% of medOthers with a floor of 1; medOthers 200
                // gives 84.
                var topTol = Math.Max(1.0, medOthers * 0.42);
                var partnerSet = leftCand.Concat(rightCand).ToList();
                var partnerRows = ClusterByTop(partnerSet, topTol);
                if (partnerRows.Count < 1)
                    continue;
                // When every partner falls into one top cluster but there are 4 or more, a split
                // into 2 to 4 bands is tried; a null result keeps the single cluster.
                if (partnerRows.Count == 1 && partnerSet.Count >= 4)
                    partnerRows = SplitPartnersIntoBands(partnerSet, 2, 4) ?? partnerRows;

                var leftRows = new List<List<Snap>>();
                var rightRows = new List<List<Snap>>();
                foreach (var row in partnerRows)
                {
                    // Each cluster is split by side; a snap already placed left is excluded from
                    // the right list so it appears only once.
                    var lr = row.Where(s => leftAll.Any(x => x.Id == s.Id)).OrderBy(s => s.Left).ToList();
                    var rr = row.Where(s => rightAll.Any(x => x.Id == s.Id)).Where(s => !lr.Any(x => x.Id == s.Id))
                        .OrderBy(s => s.Left).ToList();
                    // Rows with no partner on either side are skipped, while rows with one empty
                    // side are kept, so leftRows and rightRows always have the same count.
                    if (lr.Count == 0 && rr.Count == 0)
                        continue;
                    leftRows.Add(lr);
                    rightRows.Add(rr);
                }
                if (leftRows.Count < 1 || rightRows.Count < 1)
                    continue;
                if (Math.Max(leftRows.Count, rightRows.Count) < 2
                    && (leftCand.Count < 1 || rightCand.Count < 1))
                    continue;

                // Only the plan for the current best pillar is built; lower-scoring pillars never
                // allocate a plan.
                var score = ScoreCenterPillar(leftRows, rightRows, p, medOthers, groupW);
                if (best == null || score > best.Score)
                    best = BuildCenterPillarPlan(p, leftRows, rightRows, score);
            }
            return best;
        }

        /// <summary>
        /// Starts at 0.78, adds bonuses and caps at 0.98. Example: one row each side with one snap
        /// each, pillar 1.3 times medOthers and 0.2 of groupW gives 0.78 + 0.08 + 0.03 + 0.04 =
        /// 0.93.
        /// </summary>
        private static double ScoreCenterPillar(
            List<List<Snap>> leftRows,
            List<List<Snap>> rightRows,
            Snap pillar,
            double medOthers,
            double groupW)
        {
            var leftN = leftRows.Sum(r => r.Count);
            var rightN = rightRows.Sum(r => r.Count);
            var maxRows = Math.Max(leftRows.Count, rightRows.Count);
            var score = 0.78;
            // Each extra row adds 0.03, capped at 0.08, so 4 rows give 0.08 rather than 0.09.
            score += Math.Min(0.08, (maxRows - 1) * 0.03);
            if (leftN >= 1 && rightN >= 1)
                score += 0.08;
            if (Math.Abs(leftRows.Count - rightRows.Count) <= 1)
                score += 0.03;
            // Balance is the smaller side count over the larger, e.g. 2 and 3 give 0.667 and a
            // bonus of about 0.027; Math.Max(1, …) avoids dividing by zero.
            var balance = (double)Math.Min(leftN, rightN) / Math.Max(1, Math.Max(leftN, rightN));
            score += 0.04 * balance;
            if (pillar.Height >= medOthers * 1.8)
                score += 0.03;
            if (pillar.Width >= groupW * 0.28)
                score += 0.02;
            if (leftN >= 1 && rightN >= 1 && pillar.Height >= medOthers * 1.45)
                score += 0.04;
            return Math.Min(0.98, score);
        }

        private static ArrangeStructurePlan BuildCenterPillarPlan(
            Snap pillar,
            List<List<Snap>> leftRows,
            List<List<Snap>> rightRows,
            double score)
        {
            // Merged rows follow the longer side; for an index missing on one side, only the other
            // side's figures are added.
            var cnt = Math.Max(leftRows.Count, rightRows.Count);
            var leftBands = leftRows.Select(r =>
            {
                var b = new ArrangeStructureRow();
                foreach (var s in r)
                    b.Figures.Add(ToFigureRef(s, ArrangeFigureRole.Normal));
                return b;
            }).ToList();
            var rightBands = rightRows.Select(r =>
            {
                var b = new ArrangeStructureRow();
                foreach (var s in r)
                    b.Figures.Add(ToFigureRef(s, ArrangeFigureRole.Normal));
                return b;
            }).ToList();

            // Each merged row lists the left band's figures before the right band's for the same
            // index.
            var merged = new List<ArrangeStructureRow>();
            for (var i = 0; i < cnt; i++)
            {
                var row = new ArrangeStructureRow();
                if (i < leftBands.Count && leftBands[i].Figures != null)
                    row.Figures.AddRange(leftBands[i].Figures);
                if (i < rightBands.Count && rightBands[i].Figures != null)
                    row.Figures.AddRange(rightBands[i].Figures);
                merged.Add(row);
            }

            // SidePillarSpanRows equals the merged row count, so the pillar spans every partner
            // row.
            return new ArrangeStructurePlan
            {
                TemplateKind = ArrangeStructureTemplateKind.StackedBands,
                TemplateDisplayName = "中通高 + 左右伙伴",
                Score = Math.Min(0.98, score),
                SidePillarOnLeft = false,
                SidePillarSlot = ArrangeSidePillarSlot.Center,
                SidePillarSpanRows = cnt,
                SidePillar = ToFigureRef(pillar, ArrangeFigureRole.SidePillar),
                Rows = merged,
                LeftPartnerRows = leftBands,
                RightPartnerRows = rightBands
            };
        }

        /// <summary>
        /// 顺序流式化阶段也会把「视觉同宽」与「满幅全宽」分块混进同一行；
        /// 例如裂缝/对比图的上下两道各是一张满宽条带，被误判为同
        /// ClusterByCover 的块后会错误合并成一行。本步在顺序流后置地把
        /// 这类"两条相邻且都是满宽条带"的行再合并回来。
        /// 至少满足：两块内各页高度都不大于 medianH 的 1.35 倍，
        /// 行间距 ≤ max(topTol*1.8, medianH*0.32)，合计至少 4 页且顶边差不大；
        /// 且两行都是满宽条带，或全部为矮页并覆盖 groupW 的 0.55。
        /// </summary>
        private static List<List<Snap>> MergeAdjacentShortFullBleedRows(
            List<List<Snap>> rows,
            double groupMinL,
            double groupW,
            double medianH,
            double topTol)
        {
            // Null or single-row input is returned as the same instance; otherwise a new list is
            // built.
            if (rows == null || rows.Count <= 1)
                return rows;

            var outList = new List<List<Snap>>();
            List<Snap>? accum = null;
            foreach (var row in rows)
            {
                if (accum == null)
                {
                    // The row is copied so that AddRange below does not change the caller's lists.
                    accum = row.ToList();
                    continue;
                }
                // The test compares the whole accumulated block with the next row, so three or
                // more rows can chain into one.
                if (ShouldMergeAdjacentShortRows(accum, row, groupMinL, groupW, medianH, topTol))
                {
                    accum.AddRange(row);
                    accum = accum.OrderBy(s => s.Left).ToList();
                    continue;
                }
                outList.Add(accum);
                accum = row.ToList();
            }
            if (accum != null)
                outList.Add(accum);
            return outList;
        }

        private static bool ShouldMergeAdjacentShortRows(
            List<Snap> upper,
            List<Snap> lower,
            double groupMinL,
            double groupW,
            double medianH,
            double topTol)
        {
            if (upper == null || lower == null || upper.Count == 0 || lower.Count == 0)
                return false;

            // 两块内没有大高度页；否则可能是大图+小图的组合而非“成对条带”。
            if (upper.Any(s => s.Height > medianH * 1.35) || lower.Any(s => s.Height > medianH * 1.35))
                return false;

            // topDown is the gap from the upper block's lowest bottom to the lower block's highest
            // top; it is negative when they overlap and then always passes. With topTol 40 and
            // medianH 150, slop is max(72, 48) = 72.
            var topDown = lower.Min(s => s.Top) - upper.Max(s => s.Bottom);
            var slop = Math.Max(topTol * 1.8, medianH * 0.32);
            if (topDown > slop)
                return false;

            var all = upper.Concat(lower).ToList();
            if (all.Count < 4)
                return false;
            // Top edges of all snaps must spread no more than max(topTol·2.8, medianH·0.55); with
            // the same numbers that is 112.
            var overallH = all.Max(s => s.Top) - all.Min(s => s.Top);
            if (overallH > Math.Max(topTol * 2.8, medianH * 0.55))
                return false;

            // 至少要“上下两块都是力行的满宽条带”，或“整组基本是高度相近的矮页”。
            var upperFull = IsFullBleedRow(upper, groupMinL, groupW);
            var lowerFull = IsFullBleedRow(lower, groupMinL, groupW);
            if (upperFull && lowerFull)
                return true;

            // Without two full-bleed rows, a merge still happens if every snap is at most
            // 1.2·medianH tall and together they span at least 55% of the group width.
            var allShort = all.All(s => s.Height <= medianH * 1.2);
            if (allShort)
            {
                var overallW = all.Max(s => s.Right) - all.Min(s => s.Left);
                return overallW >= groupW * 0.55;
            }

            return false;
        }

        /// <summary>
        /// The first band may receive the header role and, with two or more bands, the last band
        /// may receive the footer role. With a single band, the header mark can be set first and
        /// then replaced by the footer role when the figure's aspect is at least 2.2.
        /// </summary>
        private static void MarkLastFullBleedBandAsFooter(
            List<ArrangeLayoutBand> bands,
            double groupW)
        {
            if (bands == null || bands.Count == 0 || groupW < 0.001)
                return;

            MarkSingleWideFullBleedRole(bands[0], ArrangeFigureRole.FullBleedHeader);

            if (bands.Count >= 2)
            {
                MarkSingleWideFullBleedRole(bands[bands.Count - 1], ArrangeFigureRole.FullBleedFooter);
                return;
            }

            // 仅一行时，明显的宽横幅按页脚处理。
            if (bands[0].Figures != null && bands[0].Figures.Count == 1)
            {
                var only = bands[0].Figures[0];
                // With one band, one figure of aspect ≥ 2.2 is marked as footer whatever the band
                // kind, unlike the header and footer path, which requires FullBleedRow.
                if (only != null && only.Aspect >= 2.2)
                    only.Role = ArrangeFigureRole.FullBleedFooter;
            }
        }

        /// <summary>
        /// Leaves roles unchanged unless the band is a FullBleedRow holding exactly one figure with
        /// aspect of at least 2.2.
        /// </summary>
        private static void MarkSingleWideFullBleedRole(
            ArrangeLayoutBand band,
            ArrangeFigureRole role)
        {
            if (band == null || band.Kind != ArrangeLayoutBandKind.FullBleedRow
                || band.Figures == null || band.Figures.Count != 1)
                return;
            var f = band.Figures[0];
            if (f != null && f.Aspect >= 2.2)
                f.Role = role;
        }

        /// <summary>
        /// groupW is read only by the guard against values below 0.001, so any positive value such
        /// as 400 behaves the same.
        /// </summary>
        private static void MarkLastFullBleedBandAsFooter(List<ArrangeLayoutBand> bands)
            => MarkLastFullBleedBandAsFooter(bands, 400);

        /// <summary>
        /// 一幅极高图挡在窄列右侧、左侧会多出一段无图空白；
        /// 该类页不是「高 + 矮」结构行，易误走 OrderRowMajor 顺排，左上会多出一个空格。
        /// 仅当最高页单独远高于次高页且水平上明显偏左/偏右时返回该图，交由磁吸填空流程。
        /// </summary>
        private static List<Snap> FindTallEdgeOutliers(List<Snap> snaps, double medianH)
        {
            var empty = new List<Snap>();
            // Groups with fewer than 8 snaps, or a near-zero medianH, return no outlier.
            if (snaps == null || snaps.Count < 8 || medianH < 1e-6)
                return empty;

            var minL = snaps.Min(s => s.Left);
            var maxR = snaps.Max(s => s.Right);
            var w = Math.Max(0.001, maxR - minL);
            var sorted = snaps.OrderByDescending(s => s.Height).ToList();
            var a = sorted[0];
            var b = sorted.Count > 1 ? sorted[1].Height : 0;
            // Example with medianH 100: a tallest of 150 is rejected; 170 with a runner-up of 150
            // is rejected because it is below both 177 and 190; 195 passes whatever the runner-up.
            if (a.Height < medianH * 1.55)
                return empty;
            if (a.Height < b * 1.18 && a.Height < medianH * 1.9)
                return empty;

            var ac = a.Left + a.Width * 0.5;
            // leftEdge covers centres up to 48% of the span and rightEdge covers centres from 52%,
            // so only a centre in the middle 4% is rejected.
            bool leftEdge = ac <= minL + w * 0.48;
            bool rightEdge = ac >= maxR - w * 0.48;
            if (!leftEdge && !rightEdge)
                return empty;

            empty.Add(a);
            return empty;
        }

        /// <summary>
        /// 一行里常混有「竖条/瘦长」与「横幅」;若整行横向宽度 ≥ 组宽的 0.7、左缘贴齐组左
        /// 且高度差不过大,则视为顺版式的通栏行。横向宽度与整组比较,比逐页「尺幅」更契合参考版式。
        /// </summary>
        private static bool IsFullBleedRow(List<Snap> row, double groupMinL, double groupW)
        {
            if (row == null || row.Count == 0 || groupW < 0.001)
                return false;
            var minL = row.Min(s => s.Left);
            var maxR = row.Max(s => s.Right);
            var w = maxR - minL;
            // The row's combined span must reach 70% of the group width, whatever the individual
            // snap sizes.
            if (w < groupW * 0.7)
                return false;
            // The row's left edge may start at most 14% of the group width to the right of the
            // group's left edge.
            if (minL - groupMinL > groupW * 0.14)
                return false;
            var minH = row.Min(s => s.Height);
            var maxH = row.Max(s => s.Height);
            // Heights in the row may differ by a ratio of up to 1.32; 100 and 140 give 1.4 and are
            // rejected.
            if (minH > 1e-6 && maxH / minH > 1.32)
                return false;
            if (row.Count == 1)
            {
                var f = row[0];
                if (f.Width < groupW * 0.7)
                    return false;
                // A lone figure needs aspect of at least 1.15, unless it covers at least 88% of
                // the group width.
                if (f.Width / Math.Max(1e-6, f.Height) < 1.15 && f.Width < groupW * 0.88)
                    return false;
            }
            return true;
        }
    }
}
