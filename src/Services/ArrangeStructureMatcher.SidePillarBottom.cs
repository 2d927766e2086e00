/*
 * Finds a layout where one tall figure stands as a side pillar beside stacked rows of partner
 * figures, with an optional strip of figures below, and turns rows and plans into layout bands.
 * TryBuildSidePillarPartnersPlusBottom tries each tall figure on the requested side as the pillar.
 * It splits the remaining figures into partners and bottom items and groups the partners into
 * rows, using ClusterByTop or else SplitPartnersIntoBands. ScoreSidePillar rates each candidate,
 * and the highest-scoring plan is kept. PlanCoversAllFiguresOnce lets a caller reject a plan that
 * repeats or misses input figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        /// <summary>
        /// Splits rows whose tallest figure exceeds 1.32 times the shortest into a shorter group
        /// and a taller group at the midpoint height. The group whose highest figure sits nearer
        /// the top is yielded first. Example: heights 100 and 150 give ratio 1.5 and split 125.
        /// </summary>
        private static IEnumerable<List<Snap>> SplitMixedHeightRow(List<Snap> row)
        {
            // A null or empty row yields nothing, and a single-figure row is yielded unchanged.
            if (row == null || row.Count < 2)
            {
                if (row != null && row.Count > 0)
                    yield return row;
                yield break;
            }

            double hMin = row.Min(s => s.Height);
            double hMax = row.Max(s => s.Height);
            // A near-zero minimum height would make the ratio meaningless, so such rows stay
            // whole. Heights 100 and 130 (ratio 1.3) also stay whole.
            if (hMin < 1e-6 || hMax / hMin <= 1.32)
            {
                yield return row;
                yield break;
            }

            double split = (hMin + hMax) * 0.5;
            var shorter = row.Where(s => s.Height <= split).OrderBy(s => s.Left).ToList();
            var taller = row.Where(s => s.Height > split).OrderBy(s => s.Left).ToList();
            foreach (var part in new[] { shorter, taller }.Where(p => p.Count > 0).OrderBy(p => p.Min(s => s.Top)))
                yield return part;
        }

        private static ArrangeLayoutBand ToFullBleedBand(List<Snap> row, bool isFooterSlot)
        {
            // Footer slots get the FooterStrip role and all other slots get TitleHeader. Figures
            // are ordered left to right either way.
            var role = isFooterSlot ? ArrangeFigureRole.FooterStrip : ArrangeFigureRole.TitleHeader;
            return new ArrangeLayoutBand
            {
                Kind = ArrangeLayoutBandKind.FullBleedRow,
                Figures = row.OrderBy(s => s.Left).Select(s => ToFigureRef(s, role)).ToList()
            };
        }

        private static ArrangeLayoutBand ToSidePillarBand(ArrangeStructurePlan inner)
        {
            // The span is at least 1. If the plan has fewer rows than the span, SidePillarSpanRows
            // records the number of rows actually taken.
            int span = Math.Max(1, inner.SidePillarSpanRows);
            var visibleRows = inner.Rows.Take(span).ToList();
            var slot = inner.SidePillarSlot;
            // Any non-center slot is rewritten from SidePillarOnLeft. Left and right partner rows
            // are carried only for a centered pillar.
            if (slot != ArrangeSidePillarSlot.Center)
                slot = inner.SidePillarOnLeft ? ArrangeSidePillarSlot.Left : ArrangeSidePillarSlot.Right;

            return new ArrangeLayoutBand
            {
                Kind = ArrangeLayoutBandKind.SidePillarBlock,
                SidePillar = inner.SidePillar,
                SidePillarSlot = slot,
                SidePillarSpanRows = visibleRows.Count,
                PartnerRows = visibleRows,
                LeftPartnerRows = slot == ArrangeSidePillarSlot.Center ? inner.LeftPartnerRows : null,
                RightPartnerRows = slot == ArrangeSidePillarSlot.Center ? inner.RightPartnerRows : null
            };
        }

        private static bool PlanCoversAllFiguresOnce(ArrangeStructurePlan plan, List<Snap> snaps)
        {
            if (plan == null || snaps == null || snaps.Count == 0)
                return false;
            var ordered = new List<int>();
            var seen = new HashSet<int>();
            foreach (var f in plan.EnumerateFiguresInReadingOrder())
            {
                // Entries with ShapeId 0 are ignored. A repeated id fails at once, so ids 1,2,2
                // against snaps {1,2,3} return false.
                if (f == null || f.ShapeId == 0)
                    continue;
                if (!seen.Add(f.ShapeId))
                    return false;
                ordered.Add(f.ShapeId);
            }
            if (ordered.Count != snaps.Count)
                return false;
            var snapIds = new HashSet<int>(snaps.Select(s => s.Id));
            return ordered.All(id => snapIds.Contains(id));
        }

        private static ArrangeStructurePlan TryBuildSidePillarPartnersPlusBottom(List<Snap> snaps, double medianH,
            bool pillarOnLeft, bool capPartnerRowsAtFour = true)
        {
            // A pillar needs at least three partners, so fewer than four figures cannot form this
            // layout.
            if (snaps == null || snaps.Count < 4)
                return null;

            double uL = snaps.Min(s => s.Left);
            double uR = snaps.Max(s => s.Right);
            double uT = snaps.Min(s => s.Top);
            double uB = snaps.Max(s => s.Bottom);
            // The 0.001 floor keeps later width and height fractions finite when every figure
            // shares an edge.
            double uW = Math.Max(0.001, uR - uL);
            double uH = Math.Max(0.001, uB - uT);
            double cx0 = uL + uW * 0.5;

            ArrangeStructurePlan best = null;

            // Candidates are tried tallest first, with larger area breaking ties.
            foreach (var s in snaps.OrderByDescending(x => x.Height).ThenByDescending(x => x.Area))
            {
                double cx = s.Left + s.Width * 0.5;
                bool centerSide = pillarOnLeft ? cx <= cx0 : cx >= cx0;
                if (!centerSide)
                    continue;
                // The pillar center must lie within 48% of the union width from its edge. Example:
                // uL=0 and uW=1000 with the pillar on the left requires cx <= 480.
                bool nearEdge = pillarOnLeft ? cx <= uL + uW * 0.48 : cx >= uR - uW * 0.48;
                if (!nearEdge)
                    continue;

                var others = snaps.Where(p => p.Id != s.Id).Select(p => p.Height).ToList();
                double medOthers = others.Count > 0 ? Median(others) : medianH;
                // Any one of three tests passes: 15% taller than the median of the other figures,
                // 28% taller than the caller's median, or at least 55% of the union height and 12%
                // above the median of the others.
                bool tallEnough = s.Height >= medOthers * 1.15 || s.Height >= medianH * 1.28
                    || (s.Height >= uH * 0.55 && s.Height >= medOthers * 1.12);
                if (!tallEnough)
                    continue;

                // Partners must have their centers beyond the pillar center by a quarter of this
                // gap. With uW=1000 the gap is 30, so the offset is 7.5.
                double sideGap = Math.Max(8, uW * 0.03);
                var inner = snaps.Where(p =>
                {
                    if (p.Id == s.Id)
                        return false;
                    double pcx = p.Left + p.Width * 0.5;
                    bool side = pillarOnLeft ? pcx > cx + sideGap * 0.25 : pcx < cx - sideGap * 0.25;
                    if (!side)
                        return false;
                    // A figure counts as beside the pillar if it overlaps the pillar vertically by
                    // at least 12% of the shorter height, or fits within the pillar's span padded
                    // by 35% of the others' median height.
                    bool rowish = VerticalOverlap(p, s) >= 0.12 * Math.Min(p.Height, s.Height)
                        || (p.Top >= s.Top - medOthers * 0.35 && p.Bottom <= s.Bottom + medOthers * 0.35);
                    return rowish;
                }).ToList();

                if (inner.Count < 3)
                    continue;

                // A bottom candidate has its top, or a point halfway down, at or below the pillar
                // bottom minus the tolerance.
                double bottomTol = Math.Max(10, medOthers * 0.28);
                var bottomCandidates = inner.Where(x =>
                        x.Top >= s.Bottom - bottomTol
                        || x.Top + x.Height * 0.5 >= s.Bottom - bottomTol * 0.5)
                    .OrderBy(x => x.Top)
                    .ThenBy(x => x.Left)
                    .ToList();

                List<Snap> bottomItems;
                List<Snap> restInner;
                // A bottom strip is split off only when at least three partners would remain
                // beside the pillar.
                if (bottomCandidates.Count >= 1 && inner.Count - bottomCandidates.Count >= 3)
                {
                    // The strip keeps candidates whose tops lie within bottomBandTol of the
                    // highest candidate. Those overlapping the pillar by 35% or more stay as
                    // partners.
                    double bottomBandTop = bottomCandidates[0].Top;
                    double bottomBandTol = Math.Max(10, medOthers * 0.40);
                    bottomItems = bottomCandidates
                        .Where(x => x.Top <= bottomBandTop + bottomBandTol)
                        .OrderBy(x => x.Left)
                        .ToList();
                    bottomItems = bottomItems
                        .Where(x => VerticalOverlap(x, s) < 0.35 * Math.Min(x.Height, s.Height))
                        .ToList();
                    restInner = inner.Where(x => bottomItems.All(b => b.Id != x.Id)).ToList();
                }
                else
                {
                    bottomItems = new List<Snap>();
                    restInner = inner;
                }

                // Figures not yet placed, such as those on the pillar's own side, join the bottom
                // strip if they start near the pillar bottom and barely overlap it. Otherwise they
                // become partners.
                var assignedIds = new HashSet<int>(restInner.Select(p => p.Id)
                    .Concat(bottomItems.Select(b => b.Id))) { s.Id };
                var unbanded = snaps.Where(x => !assignedIds.Contains(x.Id)).ToList();
                foreach (var leftover in unbanded)
                {
                    bool intoBottom = leftover.Top >= s.Bottom - bottomTol
                        && VerticalOverlap(leftover, s) < 0.35 * Math.Min(leftover.Height, s.Height);
                    if (intoBottom)
                        bottomItems.Add(leftover);
                    else
                        restInner.Add(leftover);
                }
                bottomItems = bottomItems.OrderBy(x => x.Left).ToList();

                if (restInner.Count < 3)
                    continue;

                // Tops within 42% of the others' median height (at least 1) are clustered into one
                // row.
                double rowEps = Math.Max(1, medOthers * 0.42);
                var clusters = ClusterByTop(restInner, rowEps);
                if (clusters.Count < 2)
                    clusters = SplitPartnersIntoBands(restInner, 2, 4);
                if (clusters == null || clusters.Count < 2)
                    continue;

                // Rows beyond the fourth are folded into the bottom strip and re-sorted left to
                // right.
                if (capPartnerRowsAtFour && clusters.Count > 4)
                {
                    var kept = clusters.Take(4).ToList();
                    var overflow = clusters.Skip(4).SelectMany(b => b).ToList();
                    bottomItems = overflow
                        .Concat(bottomItems)
                        .OrderBy(x => x.Left)
                        .ToList();
                    clusters = kept;
                }

                double score = ScoreSidePillar(clusters, bottomItems, s, medOthers);
                // A strictly higher score is required, so on a tie the earlier, taller candidate
                // is kept.
                if (best == null || score > best.Score)
                    best = BuildSidePillarPlan(s, clusters, bottomItems, score, pillarOnLeft);
            }

            return best;
        }

        /// <summary>
        /// For each band count k, sorts partners by vertical center, cuts them into k contiguous
        /// bands of near-equal size, and keeps the k with the lowest cost. Cost is the summed
        /// squared deviation of tops within each band plus 40 per figure of size difference between
        /// bands. Example: 7 partners give 4+3 (penalty 40) for k=2 and 3+2+2 for k=3.
        /// </summary>
        private static List<List<Snap>> SplitPartnersIntoBands(List<Snap> partners, int minBands, int maxBands)
        {
            if (partners == null || partners.Count < minBands * 2)
                return null;

            var ordered = partners.OrderBy(p => p.Top + p.Height * 0.5).ToList();
            List<List<Snap>> best = null;
            double bestScore = double.MaxValue;

            for (int k = minBands; k <= maxBands; k++)
            {
                // Requiring two figures per band on average means every band gets at least two,
                // because band sizes differ by at most one.
                if (ordered.Count < k * 2)
                    continue;
                int baseN = ordered.Count / k;
                int rem = ordered.Count % k;
                var bands = new List<List<Snap>>();
                int idx = 0;
                for (int bi = 0; bi < k; bi++)
                {
                    int n = baseN + (bi < rem ? 1 : 0);
                    bands.Add(ordered.Skip(idx).Take(n).OrderBy(x => x.Left).ToList());
                    idx += n;
                }
                if (bands.Any(b => b.Count < 1))
                    continue;

                double tt = 0;
                foreach (var bb in bands)
                {
                    var ys = bb.Select(x => x.Top).ToList();
                    double mean = ys.Average();
                    tt += ys.Sum(t => (t - mean) * (t - mean));
                }
                var counts = bands.Select(b => b.Count).ToList();
                tt += (counts.Max() - counts.Min()) * 40;
                if (tt < bestScore)
                {
                    bestScore = tt;
                    best = bands;
                }
            }

            return best;
        }

        private static double ScoreSidePillar(List<List<Snap>> partnerBands, List<Snap> bottomItems, Snap pillar,
            double medOthers)
        {
            // Scores start at 0.58 and take the first matching tier. Two rows of three with no
            // bottom strip give 0.96, and two rows of two with a bottom strip give 0.90.
            double score = 0.58;
            var counts = partnerBands.Select(b => b.Count).ToList();
            // Uniform means two or more rows, all the same size, each with at least two figures.
            bool uniform = counts.Count >= 2 && counts.All(c => c == counts[0]) && counts[0] >= 2;
            int bottomN = bottomItems?.Count ?? 0;

            if (uniform && counts.Count == 2 && counts[0] == 3 && bottomN == 0)
                score = 0.96;
            else if (uniform && counts.Count == 2 && counts[0] == 3 && bottomN == 2)
                score = 0.95;
            else if (uniform && counts.Count == 2 && counts[0] == 2)
                score = bottomN >= 1 ? 0.90 : 0.92;
            else if (counts.Count == 2 && counts[0] >= 3 && counts[1] >= 2 && bottomN >= 2)
                score = 0.93;
            else if (counts.Count == 2 && counts[0] >= 4 && counts[1] >= 3 && bottomN == 0)
                score = 0.88;
            else if (counts.Count >= 2 && counts.Take(2).All(c => c >= 2) && bottomN >= 1)
                score = 0.82;
            else if (counts.Count >= 2)
                score = 0.72;

            // A pillar at least 1.6 times the others' median height earns 0.02 more, capped at
            // 0.98.
            if (pillar != null && medOthers > 1e-6 && pillar.Height >= medOthers * 1.6)
                score = Math.Min(0.98, score + 0.02);

            return score;
        }
    }
}
