/*
 * Finds the fragments of a split vertical axis title and puts them in order, and supplies the
 * chaining, scoring and orphan-attachment steps that also run with horizontal=true.
 * ClusterContiguousAxisTitleFragments walks band fragments sorted by Top (or Left) and keeps the
 * best-scoring contiguous chain. AttachOrphanFragmentsToCluster then adds eligible pieces that
 * overlap the chain's box, and a gate decides whether the widened set or the bare chain survives.
 * The import variant instead grows clusters around up to three rotated or title-like seeds, with a
 * narrow left column as a last resort. ScoreAxisTitleCluster is the shared yardstick, and -1 means
 * "not a title".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EVNERIA.Services
{
    /// <summary>
    /// 逐图 Origin：带单位的坐标轴标题（如 Cycle number(50 mAh g <br/> -1) 被拆成 5–6 段）合并为一个文本框后再导出。
    /// 仅拼接同一根轴的相邻空间片段，不按字母序把上下轴（X 标题 vs Y 核心标题）混排。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns the contiguous chain from the vertical margin band, widened by orphans only when
        /// the widened set still passes the safety gate. It returns null when no chain of at least
        /// two fragments scores above -1.
        /// </summary>
        private static List<TextFragment> FindVerticalAxisTitleCluster(
            IReadOnlyList<TextFragment> fragments,
            double plotLeft,
            double plotTop,
            double plotRight,
            double plotBottom)
        {
            var contiguousLeft = ClusterContiguousAxisTitleFragments(
                fragments.Where(f => IsInVerticalAxisTitleMarginBand(f, fragments)).ToList(),
                horizontal: false);
            if (contiguousLeft == null)
                return null;

            var medianFont = Median(contiguousLeft.Select(f => Math.Max((double)f.FontSizePt, 1)).ToList());
            // The orphan pool uses the same band filter as the chain. Fragments already in the
            // chain are skipped by ShapeName during attachment.
            var orphans = fragments.Where(f => IsInVerticalAxisTitleMarginBand(f, fragments)).ToList();
            var merged = AttachOrphanFragmentsToCluster(contiguousLeft, orphans, horizontal: false, medianFontPt: medianFont);
            // If adding orphans breaks the gate, the unwidened chain is returned rather than null.
            if (!ClusterPassesAxisTitleSafetyGate(merged, horizontal: false))
                return contiguousLeft;

            return merged;
        }

        /// <summary>
        /// 65P5.33.2 等图：左标题可能偏离 plotLeft 较远，且左侧有刻度与 macro 缺口。
        /// 以侧栏窄条 + 种子游程（PowerPoint 带 Rotation 为主信号）自适应。
        /// </summary>
        private static List<TextFragment> FindVerticalAxisTitleClusterForImport(
            IReadOnlyList<TextFragment> fragments,
            double plotLeft,
            double plotTop,
            double plotRight,
            double plotBottom)
        {
            // The median over all fragments, not just the band, feeds the seed-neighbourhood
            // fallback and the narrow-column fallback.
            double medianFontAll = Median(fragments.Select(f => Math.Max((double)f.FontSizePt, 1)).ToList());
            var leftCol = fragments.Where(f => IsInVerticalAxisTitleMarginBand(f, fragments)).ToList();
            if (leftCol.Count < 2)
                return null;

            var source = leftCol;
            // Seeds are rotated or title-looking band fragments, with the highest
            // ScoreImportVerticalTitleSeed first.
            var rootCandidates = source
                .Where(f => IsVerticalRotation(f.Rotation) || FragmentLooksLikeVerticalAxisTitle(f))
                .OrderByDescending(ScoreImportVerticalTitleSeed)
                .ToList();

            // With no seed, the whole band is accepted only if it has three or more pieces, reads
            // as stacked letters or as a combined title, and passes the import gate.
            if (rootCandidates.Count == 0)
            {
                var orderedBand = OrderVerticalAxisTitleFragments(source);
                var title = string.Join(" ", orderedBand.Select(f => f.Text ?? string.Empty).Where(t => t.Length > 0));
                if (orderedBand.Count >= 3 &&
                    (LooksLikeStackedVerticalTitleLetters(orderedBand) || TextLooksLikeVerticalAxisTitleCombined(title)) &&
                    ClusterPassesImportAxisTitleGate(orderedBand, horizontal: false))
                {
                    return orderedBand;
                }

                return null;
            }

            List<TextFragment> best = null;
            double bestScore = -1;
            // Only the top three seeds are tried. The strict > below keeps the earlier seed when
            // two clusters score the same.
            foreach (var seed in rootCandidates.Take(3))
            {
                double medianFont = Median(source.Select(f => Math.Max((double)f.FontSizePt, 1)).ToList());
                // Example: a median font of 10pt gives padX = max(22, 28) = 28, so fragment
                // centres may sit up to 56 from the seed's centre, and padY = max(140, 260) = 260
                // above and below the seed.
                double padX = Math.Max(medianFont * 2.2, 28);
                double padY = IsVerticalRotation(seed.Rotation) || FragmentLooksLikeVerticalAxisTitle(seed)
                    ? Math.Max(medianFont * 14, 260)
                    : Math.Max(medianFont * 2.2, 20);
                double seedCx = seed.Left + seed.Width * 0.5;

                var neighborhood = source
                    .Where(f => Math.Abs((f.Left + (f.Width * 0.5)) - seedCx) <= padX * 2.0 &&
                                Overlaps1D(f.Top, f.Height, seed.Top - padY, seed.Top + seed.Height + padY))
                    .ToList();
                // A neighbourhood of one falls back to FilterCandidatesNearTitleSeed using the
                // all-fragment median font.
                if (neighborhood.Count < 2)
                    neighborhood = FilterCandidatesNearTitleSeed(source, seed, medianFontAll);
                if (neighborhood.Count < 2)
                    continue;

                if (!ClusterPassesImportAxisTitleGate(neighborhood, horizontal: false))
                    continue;

                var ordered = OrderVerticalAxisTitleFragments(neighborhood);
                // If ordering leaves fewer than two pieces, the contiguous-chain search is tried
                // instead. It can return null, which the next check handles.
                if (ordered.Count < 2)
                    ordered = ClusterContiguousAxisTitleFragments(neighborhood, horizontal: false);
                if (ordered == null || ordered.Count < 2)
                    continue;

                double font = Median(ordered.Select(f => Math.Max((double)f.FontSizePt, 1)).ToList());
                // Orphans are drawn from the whole band, so pieces outside the seed neighbourhood
                // can still join if they overlap the cluster box.
                var merged = AttachOrphanFragmentsToCluster(ordered, source, horizontal: false, medianFontPt: font);
                if (!ClusterPassesImportAxisTitleGate(merged, horizontal: false))
                    continue;

                double score = ScoreAxisTitleCluster(merged, font);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = merged;
                }
            }

            // No seed produced a cluster, so the narrow left column minus pure numeric tick labels
            // is tried.
            if (best == null || best.Count < 2)
            {
                var narrowCol = OrderVerticalAxisTitleFragments(SelectLeftAxisTitleColumn(fragments, medianFontAll)
                    .Where(f => !IsPureNumericAxisTickLabel(f.Text))
                    .ToList());
                if (narrowCol.Count >= 2 && ClusterPassesImportAxisTitleGate(narrowCol, horizontal: false))
                    return narrowCol;
            }

            return best;
        }

        /// <summary>Pull glyph/number/unit fragments on the axis column into the cluster.</summary>
        private static List<TextFragment> AttachOrphanFragmentsToCluster(
            List<TextFragment> cluster,
            IReadOnlyList<TextFragment> pool,
            bool horizontal,
            double medianFontPt)
        {
            // A null or empty cluster, or a null pool, is returned unchanged.
            if (cluster == null || cluster.Count == 0 || pool == null)
                return cluster;

            // The case-insensitive name set both excludes cluster members and stops the same shape
            // from being added twice.
            var clusterNames = new HashSet<string>(
                cluster.Select(f => f.ShapeName).Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.OrdinalIgnoreCase);

            // The box is fixed before the loop. Each orphan is tested against the original
            // cluster's extent, so added orphans do not grow the box for later ones.
            double minL = cluster.Min(f => f.Left);
            double maxR = cluster.Max(f => f.Left + f.Width);
            double minT = cluster.Min(f => f.Top);
            double maxB = cluster.Max(f => f.Top + f.Height);
            // The median height is passed as slack to the box-overlap test.
            double stroke = Median(cluster.Select(f => f.Height).ToList());

            var merged = cluster.ToList();
            foreach (var orphan in pool)
            {
                // Fragments without a ShapeName cannot be tracked in the name set and are never
                // attached.
                if (string.IsNullOrEmpty(orphan.ShapeName) || clusterNames.Contains(orphan.ShapeName))
                    continue;
                if (horizontal && !IsAxisTitleHorizontalLikeRotation(orphan.Rotation))
                    continue;
                if (horizontal && pool != null && !IsInHorizontalAxisTitleBottomBand(orphan, pool))
                    continue;
                if (!horizontal && !IsInVerticalAxisTitleMarginBand(orphan, pool))
                    continue;
                if (!IsEligibleAxisTitlePiece(orphan, medianFontPt))
                    continue;
                if (horizontal && FragmentLooksLikeVerticalAxisTitle(orphan))
                    continue;
                if (!horizontal && FragmentLooksLikeHorizontalAxisTitle(orphan))
                    continue;
                if (IsPureNumericAxisTickLabel(orphan.Text))
                    continue;
                if (!OverlapsTitleClusterBox(orphan, minL, maxR, minT, maxB, stroke))
                    continue;

                merged.Add(orphan);
                clusterNames.Add(orphan.ShapeName);
            }

            // If the additions mix vertical and horizontal title pieces, every orphan is dropped
            // and the original cluster is returned, reordered.
            if (ClusterMixesOppositeAxisTitles(merged))
            {
                // 保持垂直/水平簇拓扑一致；混合方向时回退到原始 cluster，避免残留碎片误度量
                return horizontal
                    ? OrderHorizontalFragments(cluster, medianFontPt)
                    : cluster.OrderBy(x => x.Top).ToList();
            }

            // The vertical order is by Top alone. The horizontal order goes through
            // OrderHorizontalFragments, which also flags superscripts.
            return horizontal
                ? OrderHorizontalFragments(merged, medianFontPt)
                : merged.OrderBy(x => x.Top).ToList();
        }

        /// <summary>
        /// True for trimmed text of 1–12 characters that contains "mAh", equals g, V or A in any
        /// case, is a charge/reference shard or a standalone cm unit, or starts with "cm" followed
        /// by a word boundary (so "cm-2" matches and "cmx" does not).
        /// </summary>
        private static bool IsUnitLikeFragment(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > 12)
                return false;
            return t.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.StartsWith("(mAh", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("( mAh", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(t, "g", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(t, "V", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(t, "A", StringComparison.OrdinalIgnoreCase) ||
                   IsChargeOrReferenceTitleShard(t) ||
                   TextContainsStandaloneCmUnit(t) ||
                   Regex.IsMatch(t, @"^cm\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// 逐图 Origin：相邻碎片沿同一方向排成一条轴标题（水平从左到右，垂直从上到下）。
        /// </summary>
        private static List<TextFragment> ClusterContiguousAxisTitleFragments(
            IReadOnlyList<TextFragment> candidates,
            bool horizontal)
        {
            // At least two candidates are needed to form a chain.
            if (candidates == null || candidates.Count < 2)
                return null;

            double stroke = Median(candidates.Select(f => f.Height).OrderBy(v => v).ToList());
            // Example: a median height of 10 gives crossSlack = max(28, 18) = 28 and maxGap =
            // max(24, 20) = 24.
            double crossSlack = Math.Max(stroke * 2.8, 18);
            double medianFont = Median(candidates.Select(f =>
                Math.Max((double)f.FontSizePt, 1)).ToList());

            var ordered = horizontal
                ? candidates.OrderBy(f => f.Left).ToList()
                : candidates.OrderBy(f => f.Top).ToList();

            double maxGap = Math.Max(stroke * 2.4, 20);

            List<TextFragment> best = null;
            double bestScore = -1;

            // Every eligible start is tried. Each chain grows greedily and stops at the first
            // ineligible or non-adjacent fragment, so one stray fragment in sort order splits a
            // title.
            for (int start = 0; start < ordered.Count; start++)
            {
                if (!IsEligibleAxisTitlePiece(ordered[start], medianFont))
                    continue;

                var chain = new List<TextFragment> { ordered[start] };
                for (int i = start + 1; i < ordered.Count; i++)
                {
                    var next = ordered[i];
                    if (!IsEligibleAxisTitlePiece(next, medianFont))
                        break;
                    if (!IsSameAxisTitleChain(chain, next, horizontal, crossSlack, maxGap))
                        break;
                    chain.Add(next);
                }

                if (chain.Count < 2)
                    continue;

                var sorted = horizontal
                    ? OrderHorizontalFragments(chain, medianFont)
                    : OrderVerticalAxisTitleFragments(chain);
                double score = ScoreAxisTitleCluster(sorted, medianFont);
                // Ties keep the chain with the earlier start.
                if (score <= bestScore)
                    continue;

                bestScore = score;
                best = sorted;
            }

            return best;
        }

        /// <summary>
        /// Measures the gap from the far edge of the whole chain, not the last piece. The
        /// cross-axis band is the chain's full extent widened by the slack. Example: chain bottom
        /// 100, next top 120, maxGap 24 gives a gap of 20, which is accepted. Overlapping pieces
        /// give a negative gap and always pass this test.
        /// </summary>
        private static bool IsSameAxisTitleChain(
            IReadOnlyList<TextFragment> chain,
            TextFragment next,
            bool horizontal,
            double crossAxisSlack,
            double maxGap)
        {
            if (horizontal)
            {
                double chainRight = chain.Max(f => f.Left + f.Width);
                if (next.Left - chainRight > maxGap)
                    return false;

                double bandT = chain.Min(f => f.Top) - crossAxisSlack;
                double bandB = chain.Max(f => f.Top + f.Height) + crossAxisSlack;
                return next.Top + next.Height >= bandT && next.Top <= bandB;
            }

            double chainBottom = chain.Max(f => f.Top + f.Height);
            if (next.Top - chainBottom > maxGap)
                return false;

            double bandL = chain.Min(f => f.Left) - crossAxisSlack;
            double bandR = chain.Max(f => f.Left + f.Width) + crossAxisSlack;
            return next.Left + next.Width >= bandL && next.Left <= bandR;
        }

        private static double ScoreAxisTitleCluster(IReadOnlyList<TextFragment> cluster, double medianFontPt)
        {
            // Any rejected case returns -1. That is the callers' initial best score, so a rejected
            // cluster never wins.
            if (cluster == null || cluster.Count < 2)
                return -1;
            if (ClusterMixesOppositeAxisTitles(cluster))
                return -1;
            if (cluster.Any(f => IsPureNumericAxisTickLabel(f.Text)))
                return -1;

            // char.IsLetter counts letters of any script, so a CJK title still gains weight. Fewer
            // than two letters in total rejects the cluster.
            int letterWeight = cluster.Sum(f =>
                (f.Text ?? string.Empty).Count(ch => char.IsLetter(ch)));
            if (letterWeight < 2)
                return -1;
            // A cluster made only of exponent pieces, such as "-1" shards, is not a title.
            if (cluster.All(f => IsExponentFragment(f, medianFontPt)))
                return -1;

            if (cluster.Any(f => !IsEligibleAxisTitlePiece(f, medianFontPt)))
                return -1;

            // Example: three fragments holding 10 letters score 10 + 6 = 16, or 40 if any of them
            // is a title label.
            double score = letterWeight + cluster.Count * 2;
            if (cluster.Any(f => IsTitleLabelFragment(f, medianFontPt)))
                score += 24;
            return score;
        }

        private static List<TextFragment> OrderHorizontalFragments(
            IReadOnlyList<TextFragment> row,
            double medianFontPt)
        {
            // Ties in Left are broken by Top before the superscript flags are set.
            var ordered = row.OrderBy(f => f.Left).ThenBy(f => f.Top).ToList();
            foreach (var frag in ordered)
                frag.IsSuperscriptLike = IsExponentFragment(frag, medianFontPt);
            return ReorderHorizontalAxisFragments(ordered, medianFontPt);
        }
    }
}
