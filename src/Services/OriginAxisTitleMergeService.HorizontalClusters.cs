/*
 * Finds the horizontal (bottom) axis title of a plot among its text fragments, which may be split
 * into several pieces. TryGetPlotCoreBounds measures the plot from its shapes while leaving out
 * likely margin titles. Two entry points then pick bottom candidates: one by a geometric band
 * below the plot, the import variant by per-fragment heuristics with gating and a bottom-row
 * fallback. Both grow clusters from seed fragments through GrowTitleClusterFromSeed, which widens
 * a bounding box until it stops changing, keep the highest-scoring cluster, and then attach orphan
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns the union box of all readable shapes whose name is not the shape name of a
        /// likely margin axis title fragment. If that box is empty or inverted, it defers to
        /// TryGetBounds over every shape, which overwrites the out values.
        /// </summary>
        private static bool TryGetPlotCoreBounds(
            IReadOnlyList<Shape> shapes,
            IReadOnlyList<TextFragment> fragments,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            // Starting from the extremes lets the first readable shape set every edge; if no shape
            // is read, right stays below left and the fallback runs.
            left = top = double.MaxValue;
            right = bottom = double.MinValue;

            // Names compare case-insensitively, and several fragments from one shape collapse to
            // one entry.
            var marginTitleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fragment in fragments ?? Array.Empty<TextFragment>())
            {
                if (IsLikelyMarginAxisTitleFragment(fragment))
                {
                    marginTitleNames.Add(fragment.ShapeName);
                }
            }

            foreach (var shape in shapes ?? Array.Empty<Shape>())
            {
                try
                {
                    // Properties are read late-bound; a failed read or cast drops into the empty
                    // catch, so that shape is just skipped.
                    dynamic dynShape = shape;
                    string name = dynShape.Name as string ?? string.Empty;
                    if (marginTitleNames.Contains(name))
                    {
                        continue;
                    }

                    // Edges come from position plus size, e.g. Left 100 and Width 50 give a right
                    // edge of 150.
                    double shapeLeft = (double)dynShape.Left;
                    double shapeTop = (double)dynShape.Top;
                    double shapeRight = shapeLeft + (double)dynShape.Width;
                    double shapeBottom = shapeTop + (double)dynShape.Height;

                    if (shapeLeft < left)
                    {
                        left = shapeLeft;
                    }

                    if (shapeTop < top)
                    {
                        top = shapeTop;
                    }

                    if (shapeRight > right)
                    {
                        right = shapeRight;
                    }

                    if (shapeBottom > bottom)
                    {
                        bottom = shapeBottom;
                    }
                }
                catch
                {
                }
            }

            // && binds tighter than ||, so TryGetBounds is only called when the filtered box has
            // no positive width or height.
            return !(right <= left) && !(bottom <= top) ||
                   TryGetBounds(shapes, out left, out top, out right, out bottom);
        }

        /// <summary>
        /// A fragment counts as a margin title only when its trimmed text has at least two
        /// characters including a letter, is not a tick or plot label, and has horizontal or
        /// vertical rotation; "x" and "12" are both rejected.
        /// </summary>
        private static bool IsLikelyMarginAxisTitleFragment(TextFragment f)
        {
            if (f == null)
            {
                return false;
            }

            var text = (f.Text ?? string.Empty).Trim();
            if (text.Length < 2 || !text.Any(char.IsLetter))
            {
                return false;
            }

            if (IsLikelyTickOrPlotLabel(text))
            {
                return false;
            }

            return IsHorizontalRotation(f.Rotation) || IsVerticalRotation(f.Rotation);
        }

        /// <summary>
        /// Candidates are fragments whose top lies in a band reaching up from the plot bottom by
        /// margin plus extra; only the plot height feeds the band.
        /// </summary>
        private static List<TextFragment> FindHorizontalAxisTitleCluster(
            IReadOnlyList<TextFragment> fragments,
            double plotLeft,
            double plotTop,
            double plotRight,
            double plotBottom)
        {
            double plotHeight = plotBottom - plotTop;
            // Both terms have floors, e.g. a 100-point plot gives extra = max(8, 14) = 14, so
            // short plots still get a usable band.
            double margin = Math.Max(plotHeight * MarginFraction, 24);
            double extra = Math.Max(plotHeight * 0.08, 14);
            double bottomBandTop = plotBottom - margin - extra;
            // The font median covers all fragments, so eligibility is judged against the whole
            // plot's typical text size, not only the band.
            double medianFontAll = Median(fragments.Select(f => (double)f.FontSizePt).ToList());
            var bottomCandidates = fragments
                .Where(f => f.Top >= bottomBandTop && IsEligibleAxisTitlePiece(f, medianFontAll))
                .ToList();
            // Contiguous clustering is the fallback when no seed grows into an accepted cluster.
            var cluster = BuildHorizontalAxisTitleCluster(bottomCandidates, medianFontAll)
                          ?? ClusterContiguousAxisTitleFragments(bottomCandidates, true);
            if (cluster == null)
            {
                return null;
            }

            // Orphans are measured against the cluster's own median height and may come from any
            // fragment, not only the band.
            double cMedian = Median(cluster.Select(f => (double)f.Height).ToList());
            return AttachOrphanFragmentsToCluster(cluster, fragments, true, cMedian);
        }

        /// <summary>
        /// 线图「轴标题」边距带上、水平优先相连的碎片簇。
        /// </summary>
        private static List<TextFragment> FindHorizontalAxisTitleClusterForImport(
            IReadOnlyList<TextFragment> fragments,
            double plotLeft,
            double plotTop,
            double plotRight,
            double plotBottom)
        {
            // Candidates are chosen by text and shape heuristics rather than by position relative
            // to the plot bounds.
            double medianFontAll = Median(fragments.Select(f => (double)f.FontSizePt).ToList());
            var bottomCandidates = fragments
                .Where(f => FragmentLooksLikeBottomAxisTitle(f) || FragmentLooksLikeBottomAxisUnitTail(f))
                .ToList();
            // Fewer than two candidates cannot form a multi-piece title, so the search ends at
            // once.
            if (bottomCandidates.Count < 2)
            {
                return null;
            }

            // Descending order on a bool puts seed-flagged fragments first, then larger fonts,
            // then longer text.
            var seeds = bottomCandidates
                .Where(f => FragmentLooksLikeBottomAxisTitle(f))
                .OrderByDescending(f => IsAxisTitleSeedFragment(f))
                .ThenByDescending(f => (double)f.FontSizePt)
                .ThenByDescending(f => (f.Text ?? string.Empty).Length)
                .ToList();
            // When nothing looks like a bottom title, the six largest-font candidates serve as
            // seeds instead.
            if (seeds.Count == 0)
            {
                seeds = bottomCandidates
                    .OrderByDescending(f => (double)f.FontSizePt)
                    .Take(6)
                    .ToList();
            }

            List<TextFragment> best = null;
            double bestScore = -1;
            // At most eight seeds are tried; each is clustered only from the candidates inside its
            // own window.
            foreach (var seed in seeds.Take(8))
            {
                var nearSeed = FilterCandidatesNearTitleSeed(bottomCandidates, seed, medianFontAll).Where(f => FragmentLooksLikeBottomHorizontalTitleOrTail(f)).ToList();
                if (nearSeed.Count >= 2)
                {
                    var cluster = BuildHorizontalAxisTitleCluster(nearSeed, medianFontAll)
                                  ?? ClusterContiguousAxisTitleFragments(nearSeed, true);
                    if (cluster != null)
                    {
                        double cMedian = Median(cluster.Select(f => (double)f.Height).ToList());
                        // Orphans are drawn from bottomCandidates here, unlike the band variant,
                        // which draws from all fragments.
                        var attached = AttachOrphanFragmentsToCluster(cluster, bottomCandidates, true, cMedian);
                        // The gate runs after orphan attachment, so a cluster can fail because of
                        // a piece it picked up.
                        if (!ClusterPassesImportAxisTitleGate(attached, true))
                        {
                            continue;
                        }

                        double score = ScoreAxisTitleCluster(attached, cMedian);
                        // Strict comparison keeps the earlier seed on ties, which is the
                        // higher-ranked one in seed order.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = attached;
                        }
                    }
                }
            }

            if (best != null && best.Count >= 2)
            {
                return best;
            }

            // Fallback: a bottom row chosen from all fragments, held to the same gate and
            // two-piece minimum.
            var bottomRow = SelectBottomAxisTitleRow(fragments, medianFontAll);
            if (bottomRow.Count < 2 || !ClusterPassesImportAxisTitleGate(bottomRow, true))
            {
                return null;
            }

            return bottomRow;
        }

        /// <summary>
        /// Builds a search window around the seed whose reach depends on the seed's orientation,
        /// and returns eligible fragments from an orientation-filtered pool inside it; the seed is
        /// added back if filtered out.
        /// </summary>
        private static List<TextFragment> FilterCandidatesNearTitleSeed(
            IReadOnlyList<TextFragment> source,
            TextFragment seed,
            double medianFontPt)
        {
            if (source == null || seed == null)
            {
                return new List<TextFragment>();
            }

            var medianH = Median(source.Select(f => (double)f.Height).ToList());
            // A seed also counts as bottom-horizontal when its bottom edge lies within max(2.5 ×
            // median height, 28) of the lowest fragment bottom, e.g. median 10 gives 28.
            var seedBottomHorizontal = FragmentLooksLikeHorizontalAxisTitle(seed) ||
                                       source.Count > 0 &&
                                       TryGetFragmentsBounds(source, out _, out _, out _, out var fragmentsBottom) &&
                                       seed.Top + seed.Height >= fragmentsBottom - Math.Max(medianH * 2.5, 28);
            var vertical = IsVerticalRotation(seed.Rotation) || FragmentLooksLikeVerticalAxisTitle(seed);

            double gapL;
            double gapR;
            double gapT;
            double gapB;

            // This branch is checked first, so a rotated seed near the bottom still gets these
            // gaps, while the pool below follows the vertical flag. The window reaches far right
            // for trailing words and units: median 10 gives left 20, right 280, up 14, down 15.
            if (seedBottomHorizontal)
            {
                gapL = Math.Max(medianH * 2, 16);
                gapR = Math.Max(medianH * 28, 200);
                gapT = Math.Max(medianH * 1.4, 14);
                gapB = Math.Max(medianH * 1.2, 12);
            }
            else if (vertical)
            {
                // Vertical titles run along the y axis, so the window is narrow sideways but
                // reaches at least 220 up and 80 down.
                gapL = Math.Max(medianH * 2.2, 28);
                gapR = Math.Max(medianH * 2.2, 28);
                gapT = Math.Max(medianH * 12, 220);
                gapB = Math.Max(medianH * 4, 80);
            }
            else
            {
                gapL = Math.Max(medianH * 1.5, 14);
                gapR = Math.Max(medianH * 1.8, 16);
                gapT = Math.Max(medianH * 2.5, 22);
                gapB = Math.Max(medianH * 2.5, 22);
            }

            // The window is the seed box widened by the four gaps.
            var minL = seed.Left - gapL;
            var maxR = seed.Left + seed.Width + gapR;
            var minT = seed.Top - gapT;
            var maxB = seed.Top + seed.Height + gapB;

            IEnumerable<TextFragment> pool;
            if (vertical)
            {
                // Vertical pool: horizontal-looking titles are excluded; rotated pieces, charge or
                // reference shards, lone parentheses, units and pieces in the vertical margin band
                // are kept.
                pool = source.Where(f =>
                    f != null &&
                    !FragmentLooksLikeHorizontalAxisTitle(f) &&
                    (IsVerticalRotation(f.Rotation) ||
                     FragmentLooksLikeVerticalAxisTitle(f) ||
                     IsChargeOrReferenceTitleShard(f.Text) ||
                     IsOpenParenOnly(f.Text) ||
                     IsCloseParenOnly(f.Text) ||
                     IsUnitLikeFragment(f.Text) ||
                     IsInVerticalAxisTitleMarginBand(f, source)));
            }
            else
            {
                // For a seed that is neither bottom-horizontal nor vertical, only fragments in the
                // vertical margin band stay in the pool.
                pool = source.Where(f =>
                    !FragmentLooksLikeVerticalAxisTitle(f) &&
                    (seedBottomHorizontal || IsInVerticalAxisTitleMarginBand(f, source)));
            }

            // The horizontal test uses the fragment centre, while the vertical test accepts any
            // overlap between its extent and the window.
            var inner = pool.Where(f =>
                    IsEligibleAxisTitlePiece(f, medianFontPt) &&
                    f.CenterX >= minL && f.CenterX <= maxR &&
                    f.Top + f.Height >= minT && f.Top <= maxB)
                .ToList();

            // The seed is matched by shape name, so another fragment from the same shape already
            // in the list keeps the seed from being added again.
            if (inner.All(f => !string.Equals(f.ShapeName, seed.ShapeName, StringComparison.OrdinalIgnoreCase)))
            {
                inner.Add(seed);
            }

            return inner;
        }

        /// <summary>
        /// Tries seeds in three fallback tiers, grows a cluster from each, and returns the
        /// highest-scoring one, or null when there are fewer than two candidates or no seed grows.
        /// </summary>
        private static List<TextFragment> BuildHorizontalAxisTitleCluster(
            IReadOnlyList<TextFragment> candidates,
            double medianFontPt)
        {
            if (candidates == null || candidates.Count < 2)
            {
                return null;
            }

            // First tier: non-vertical title labels, horizontal-looking ones first, then longer
            // text.
            var seeds = candidates
                .Where(f =>
                    !FragmentLooksLikeVerticalAxisTitle(f) &&
                    IsTitleLabelFragment(f, medianFontPt))
                .OrderByDescending(f => FragmentLooksLikeHorizontalAxisTitle(f))
                .ThenByDescending(f => (f.Text ?? string.Empty).Length)
                .ToList();
            if (seeds.Count == 0)
            {
                // Second tier: any non-vertical fragment that looks horizontal or matches the
                // label-word pattern.
                seeds = candidates
                    .Where(f =>
                        !FragmentLooksLikeVerticalAxisTitle(f) &&
                        (FragmentLooksLikeHorizontalAxisTitle(f) ||
                         AxisTitleLabelWordRegex.IsMatch(f.Text ?? string.Empty)))
                    .ToList();
            }

            if (seeds.Count == 0)
            {
                // Last tier lets a lone "(" or unit piece start growth; the cluster must still
                // contain a label later on.
                seeds = candidates
                    .Where(f =>
                        !FragmentLooksLikeVerticalAxisTitle(f) &&
                        (IsOpenParenOnly(f.Text) || IsUnitLikeFragment(f.Text)))
                    .ToList();
            }

            List<TextFragment> best = null;
            double bestScore = -1;
            foreach (var seed in seeds)
            {
                // Every seed is tried, with no cap, and scoring uses the font median as its
                // reference size.
                var cluster = GrowTitleClusterFromSeed(seed, candidates, medianFontPt, horizontal: true);
                if (cluster == null)
                {
                    continue;
                }

                var score = ScoreAxisTitleCluster(cluster, medianFontPt);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = cluster;
                }
            }

            return best;
        }

        /// <summary>
        /// Grows by repeated passes: each pass adds every remaining fragment that touches the
        /// current box, and each addition widens the box, so pieces out of reach earlier can join
        /// later. It stops after a pass that adds nothing.
        /// </summary>
        private static List<TextFragment> GrowTitleClusterFromSeed(
            TextFragment seed,
            IReadOnlyList<TextFragment> candidates,
            double medianFontPt,
            bool horizontal)
        {
            if (seed == null || candidates == null)
            {
                return null;
            }

            var cluster = new List<TextFragment> { seed };
            double minLeft = seed.Left;
            double maxRight = seed.Left + seed.Width;
            double minTop = seed.Top;
            double maxBottom = seed.Top + seed.Height;
            // Slack comes from the candidates' median height, not the cluster's, so it stays fixed
            // while the box grows.
            var medianH = Median(candidates.Select(c => (double)c.Height).ToList());
            var expanded = true;

            while (expanded)
            {
                expanded = false;
                foreach (var cand in candidates)
                {
                    // Contains uses list equality, so a seed not drawn from candidates can still
                    // meet itself in the scan and be added twice.
                    if (cluster.Contains(cand) || !IsEligibleAxisTitlePiece(cand, medianFontPt))
                    {
                        continue;
                    }

                    if (horizontal && FragmentLooksLikeVerticalAxisTitle(cand))
                    {
                        continue;
                    }

                    if (!horizontal && FragmentLooksLikeHorizontalAxisTitle(cand))
                    {
                        continue;
                    }

                    // Bare numbers are tick labels, and interior annotations sit inside the plot,
                    // so neither may extend a title.
                    if (IsPureNumericAxisTickLabel(cand.Text))
                    {
                        continue;
                    }

                    if (IsLikelyPlotInteriorAnnotation(cand))
                    {
                        continue;
                    }

                    if (!OverlapsTitleClusterBox(cand, minLeft, maxRight, minTop, maxBottom, medianH))
                    {
                        continue;
                    }

                    cluster.Add(cand);
                    expanded = true;
                    minLeft = Math.Min(minLeft, cand.Left);
                    maxRight = Math.Max(maxRight, cand.Left + cand.Width);
                    minTop = Math.Min(minTop, cand.Top);
                    maxBottom = Math.Max(maxBottom, cand.Top + cand.Height);
                }
            }

            // A single piece, or a mix of horizontal and vertical titles, is not a valid cluster.
            if (cluster.Count < 2 || ClusterMixesOppositeAxisTitles(cluster))
            {
                return null;
            }

            if (horizontal)
            {
                // A horizontal cluster must hold at least one label-like piece, so groups of only
                // units or parentheses are dropped.
                if (!cluster.Any(f => IsTitleLabelFragment(f, medianFontPt)) &&
                    !cluster.Any(f => AxisTitleLabelWordRegex.IsMatch(f.Text ?? string.Empty)))
                {
                    return null;
                }

                return OrderHorizontalFragments(cluster, medianFontPt);
            }

            return OrderVerticalAxisTitleFragments(cluster);
        }

        /// <summary>
        /// Checks whether a fragment lies within a slack-widened cluster box: its centre must sit
        /// inside the widened horizontal range and its vertical extent must overlap the widened
        /// vertical range.
        /// </summary>
        private static bool OverlapsTitleClusterBox(
            TextFragment f,
            double minL,
            double maxR,
            double minT,
            double maxB,
            double medianH)
        {
            var centerSlack = Math.Max(medianH * 2, 18);
            // Exponent text gets extra right slack. With a median height of 10, centre slack is 20
            // and right slack is 25 (36 for exponents), so a centre 30 past the right edge passes
            // only for an exponent.
            var rightSlack = IsLikelyAxisExponentText(f.Text)
                ? Math.Max(medianH * 3, 36)
                : Math.Max(medianH * 2.5, 22);
            // Reach above the box is at least 44, which is far larger than the 14-point floor
            // below it.
            var top = Math.Max(medianH * 3.5, 44);
            var bottomSlack = Math.Max(medianH * 1.5, 14);

            if (f.CenterX < minL - centerSlack || f.CenterX > maxR + rightSlack)
            {
                return false;
            }

            if (f.Top + f.Height < minT - top || f.Top > maxB + bottomSlack)
            {
                return false;
            }

            return true;
        }
    }
}
