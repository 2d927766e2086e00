/*
 * Merges text fragments of a chart's axis titles that were split into several pieces, using two
 * strategies. The seed strategy picks likely title fragments in the bottom row or left column and
 * grows a cluster around each one. The position-band strategy takes the whole row or column at
 * once. Every merge call shares one removeNames set and one added list, and BuildResultAfterMerge
 * reads both at the end to rebuild the working shape list by name. The horizontal pass runs before
 * the vertical pass, so when the scope is Both, the vertical pass sees what the horizontal pass
 * left in removeNames and added.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Rectangle = System.Drawing.Rectangle;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Color = System.Windows.Media.Color;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using PpParagraphAlignment = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment;
using Presentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using TextFrame = Microsoft.Office.Interop.PowerPoint.TextFrame;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Matches anywhere in the text, ignoring case, for English and Chinese quantity words
        /// typical of a y-axis title. It is one of three ways a left-column fragment qualifies as a
        /// vertical seed.
        /// </summary>
        private static readonly Regex VerticalAxisTitleKeywordRegex = new Regex(
            @"(?:electronic\s+energy|energy\s+cost|arb\.?\s*unit|intensity|raman|absorbance|reflectance|reflectivity|transmittance|extinction|wavelength|频率|频移|波长|波数|强度|能量|浓度|压力|电压|电流|温度|信号|光谱|时间|深度|距离|刺激次数|代价)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the working list unchanged with count 0 on bad input or when no cluster merges.
        /// Otherwise it returns a list rebuilt from the slide and the number of clusters merged, at
        /// most one horizontal and one vertical.
        /// </summary>
        private static (List<Shape> Working, int Count) ApplyDirectSeedAxisTitleMerge(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap,
            AxisTitleMergeScope scope,
            bool importScope = false)
        {
            if (slide == null || working == null || fragments == null)
            {
                return (working, 0);
            }

            // The median font size is the scale for row and column selection and for the seed
            // proximity filter, so an outlier font does not shift those limits.
            var medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            // Each scope needs at least two fragments on its own side before any work is done.
            // Both only needs two fragments overall, because either side may still produce a
            // merge.
            if (scope == AxisTitleMergeScope.Horizontal)
            {
                if (SelectBottomAxisTitleRow(fragments, medianFont).Count < 2)
                {
                    return (working, 0);
                }
            }
            else if (scope == AxisTitleMergeScope.Vertical)
            {
                if (SelectLeftAxisTitleColumn(fragments, medianFont).Count < 2)
                {
                    return (working, 0);
                }
            }
            else if (fragments.Count < 2)
            {
                return (working, 0);
            }

            var removeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var added = new List<Shape>();
            var mergedCount = 0;

            if (scope == AxisTitleMergeScope.Vertical)
            {
                // Vertical-only scope skips the horizontal pass entirely and rebuilds the result
                // from the vertical merge.
                mergedCount = ApplyDirectSeedVerticalOnly(slide, working, fragments, searchRoots, shapeMap, medianFont, removeNames, added, importScope).Count;
                return BuildResultAfterMerge(slide, working, removeNames, added, mergedCount, searchRoots);
            }

            var bottomRow = SelectBottomAxisTitleRow(fragments, medianFont);
            // In import scope, a Raman-shift style bottom title is merged as the whole coalesced
            // row, without seeds. On success this returns early and skips the seed loop. The
            // vertical pass still runs when the scope is Both.
            if (importScope && bottomRow.Count >= 2 && IsRamanShiftHorizontalTitleContext(bottomRow))
            {
                var stacked = CoalesceBottomAxisTitleRow(bottomRow, bottomRow, medianFont);
                if (stacked.Count >= 2 && ClusterPassesImportAxisTitleGate(stacked, horizontal: true)
                    && TryMergeCluster(slide, stacked, horizontal: true, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                    if (scope == AxisTitleMergeScope.Both)
                    {
                        mergedCount += ApplyDirectSeedVerticalOnly(slide, working, fragments, searchRoots, shapeMap, medianFont, removeNames, added, importScope).Count;
                    }

                    return BuildResultAfterMerge(slide, working, removeNames, added, mergedCount, searchRoots);
                }
            }

            // Seeds are horizontal bottom-row fragments. Strong title labels come first (true
            // sorts before false in a descending sort), then larger fonts, then longer text.
            var seedCandidates = bottomRow
                .Where(f => IsHorizontalRotation(f.Rotation))
                .OrderByDescending(IsStrongAxisTitleLabel)
                .ThenByDescending(f => f.FontSize)
                .ThenByDescending(f => f.Text?.Length ?? 0)
                .ToList();

            // This fallback does not filter seeds by rotation. The candidate filter below still
            // keeps only horizontal fragments, though.
            if (seedCandidates.Count == 0 && !importScope)
            {
                seedCandidates = bottomRow.OrderByDescending(f => f.FontSize).Take(3).ToList();
            }

            // In import scope with no horizontal seed, the whole coalesced row is tried once. A
            // success returns a count of 1 and does not run the vertical pass, even when the scope
            // is Both.
            if (seedCandidates.Count == 0 && importScope && bottomRow.Count >= 2)
            {
                var stacked = CoalesceBottomAxisTitleRow(bottomRow, bottomRow, medianFont);
                if (ClusterPassesImportAxisTitleGate(stacked, horizontal: true)
                    && TryMergeCluster(slide, stacked, horizontal: true, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    return BuildResultAfterMerge(slide, working, removeNames, added, 1, searchRoots);
                }
            }

            // At most six seeds are tried, and the first cluster that merges ends the loop, so
            // only one horizontal title is merged.
            foreach (var seed in seedCandidates.Take(6))
            {
                var candidates = FilterCandidatesNearTitleSeed(bottomRow, seed, medianFont)
                    .Where(f => IsHorizontalRotation(f.Rotation))
                    .ToList();

                if (candidates.Count < 2)
                {
                    continue;
                }

                var cluster = OrderHorizontalFragments(candidates, medianFont);
                // Import scope adds a stricter gate per cluster. Outside import scope, any ordered
                // cluster of two or more goes straight to TryMergeCluster.
                if (importScope && !ClusterPassesImportAxisTitleGate(cluster, horizontal: true))
                {
                    continue;
                }

                if (TryMergeCluster(slide, cluster, horizontal: true, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                    break;
                }
            }

            // The vertical pass reuses the same removeNames and added, so fragments consumed here
            // are visible to it. Only its count is used.
            if (scope == AxisTitleMergeScope.Both)
            {
                mergedCount += ApplyDirectSeedVerticalOnly(slide, working, fragments, searchRoots, shapeMap, medianFont, removeNames, added, importScope).Count;
            }

            return BuildResultAfterMerge(slide, working, removeNames, added, mergedCount, searchRoots);
        }

        /// <summary>
        /// Runs the vertical-title search and returns the list passed in with the number merged (0
        /// or 1). Results travel through removeNames and added, not through the returned list.
        /// </summary>
        private static (List<Shape> Working, int Count) ApplyDirectSeedVerticalOnly(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap,
            double medianFont,
            HashSet<string> removeNames,
            List<Shape> added,
            bool importScope = false)
        {
            var mergedCount = 0;
            var leftColumn = SelectLeftAxisTitleColumn(fragments, medianFont);
            // A seed must lie outside the plot interior and look like an axis title, a title
            // label, or match the keyword regex. Seeds are tried leftmost first, then longest text
            // first.
            var verticalSeeds = leftColumn
                .Where(f => !IsLikelyPlotInteriorAnnotation(f)
                    && (FragmentLooksLikeVerticalAxisTitle(f)
                        || IsTitleLabelFragment(f, medianFont)
                        || VerticalAxisTitleKeywordRegex.IsMatch(f.Text ?? string.Empty)))
                .OrderBy(f => f.Left)
                .ThenByDescending(f => (f.Text ?? string.Empty).Length)
                .ToList();

            // With no qualifying seed, the three leftmost column fragments are tried as seeds
            // instead.
            if (verticalSeeds.Count == 0)
            {
                verticalSeeds = leftColumn
                    .OrderBy(f => f.Left)
                    .Take(3)
                    .ToList();
            }

            foreach (var seed in verticalSeeds.Take(4))
            {
                var candidates = FilterCandidatesNearTitleSeed(leftColumn, seed, medianFont);
                if (candidates.Count < 2)
                {
                    continue;
                }

                // Plot-interior annotations are dropped after the proximity filter, so a cluster
                // can fall below two members and be skipped.
                var cluster = OrderVerticalAxisTitleFragments(candidates.Where(f => !IsLikelyPlotInteriorAnnotation(f)).ToList());
                if (cluster.Count < 2)
                {
                    continue;
                }

                if (importScope && !ClusterPassesImportAxisTitleGate(cluster, horizontal: false))
                {
                    continue;
                }

                if (TryMergeCluster(slide, cluster, horizontal: false, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                    break;
                }
            }

            // As a last resort, the whole left column, minus interior annotations, is treated as
            // one cluster.
            if (mergedCount == 0 && leftColumn.Count >= 2)
            {
                var cluster = OrderVerticalAxisTitleFragments(leftColumn.Where(f => !IsLikelyPlotInteriorAnnotation(f)).ToList());
                var combined = string.Join(" ", cluster.Select(f => (f.Text ?? string.Empty).Trim()).Where(x => x.Length > 0));
                // The conditional operator binds more loosely than ||. Import scope therefore uses
                // only the import gate, while other scopes accept either the safety gate or
                // combined text that reads as a vertical title.
                if ((importScope
                        ? ClusterPassesImportAxisTitleGate(cluster, horizontal: false)
                        : ClusterPassesAxisTitleSafetyGate(cluster, horizontal: false)
                          || TextLooksLikeVerticalAxisTitleCombined(combined))
                    && TryMergeCluster(slide, cluster, horizontal: false, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                }
            }

            return (working, mergedCount);
        }

        /// <summary>
        /// Band strategy without seeds: the whole horizontal bottom row becomes one cluster, and so
        /// do the vertically rotated fragments of the left column. There is no import gate, and the
        /// horizontal cluster has no safety gate either.
        /// </summary>
        private static (List<Shape> Working, int Count) ApplyPositionBandAxisTitleMerge(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap,
            AxisTitleMergeScope scope)
        {
            if (slide == null || fragments == null || fragments.Count < 2)
            {
                return (working, 0);
            }

            var medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            var removeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var added = new List<Shape>();
            var mergedCount = 0;

            if (scope != AxisTitleMergeScope.Vertical)
            {
                // Sorting by Left, then Top, makes the merged text read left to right.
                var bottomTitleFragments = SelectBottomAxisTitleRow(fragments, medianFont)
                    .Where(f => IsHorizontalRotation(f.Rotation))
                    .OrderBy(f => f.Left)
                    .ThenBy(f => f.Top)
                    .ToList();
                if (bottomTitleFragments.Count >= 2
                    && TryMergeCluster(slide, bottomTitleFragments, horizontal: true, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                }
            }

            if (scope != AxisTitleMergeScope.Horizontal)
            {
                var leftTitleFragments = OrderVerticalAxisTitleFragments(SelectLeftAxisTitleColumn(fragments, medianFont)
                    .Where(f => IsVerticalRotation(f.Rotation))
                    .ToList());
                var combinedText = string.Join(" ", leftTitleFragments.Select(f => (f.Text ?? string.Empty).Trim()).Where(x => x.Length > 0));
                // The vertical cluster merges if it passes the safety gate, if its joined text
                // reads as a vertical title, or if it looks like letters stacked one per fragment.
                if (leftTitleFragments.Count >= 2
                    && (ClusterPassesAxisTitleSafetyGate(leftTitleFragments, horizontal: false)
                        || TextLooksLikeVerticalAxisTitleCombined(combinedText)
                        || LooksLikeStackedVerticalTitleLetters(leftTitleFragments))
                    && TryMergeCluster(slide, leftTitleFragments, horizontal: false, removeNames, added, fragments, searchRoots, shapeMap))
                {
                    mergedCount++;
                }
            }

            return BuildResultAfterMerge(slide, working, removeNames, added, mergedCount, searchRoots);
        }

        /// <summary>
        /// Decides whether a cluster reads as one horizontal line. Null or fewer than two fragments
        /// default to true. Example: median height 10 gives a vertical-span limit of max(22, 22) =
        /// 22 and a horizontal-span limit of max(140, 120) = 140.
        /// </summary>
        private static bool PreferHorizontalMergeForCluster(IReadOnlyList<TextFragment> cluster)
        {
            if (cluster == null || cluster.Count < 2)
            {
                return true;
            }

            var avgHeight = Median(cluster.Select(f => f.Height).ToList());
            var verticalSpan = cluster.Max(f => f.Top + f.Height) - cluster.Min(f => f.Top);
            if (verticalSpan > Math.Max(avgHeight * 2.2, 22))
            {
                return false;
            }

            var horizontalSpan = cluster.Max(f => f.Left + f.Width) - cluster.Min(f => f.Left);
            if (horizontalSpan > Math.Max(avgHeight * 14, 120))
            {
                return false;
            }

            // All fragments but at most one must be horizontal. For example, 3 fragments need 2,
            // and 5 fragments need 4.
            return cluster.Count(f => IsHorizontalRotation(f.Rotation)) >= Math.Max(2, cluster.Count - 1);
        }

        /// <summary>
        /// Tests whether a fragment's centre lies in the left margin of the bounds of all
        /// fragments. Rotated fragments get a wider band than others. Example: bounds 0 to 500 wide
        /// allow CenterX ≤ 120 when rotated and ≤ 70 otherwise. Missing bounds return false.
        /// </summary>
        private static bool IsInVerticalAxisTitleMarginBand(TextFragment f, IReadOnlyList<TextFragment> allFragments)
        {
            if (f == null || !TryGetFragmentsBounds(allFragments, out var left, out var top, out var right, out var bottom))
            {
                return false;
            }

            var totalW = Math.Max(right - left, 1);
            var totalH = Math.Max(bottom - top, 1);
            if (IsVerticalRotation(f.Rotation))
            {
                return f.CenterX <= left + totalW * 0.24
                       && f.CenterY >= top + totalH * 0.02
                       && f.CenterY <= bottom - totalH * 0.08;
            }

            return f.CenterX <= left + totalW * 0.14
                   && f.CenterY >= top + totalH * 0.08
                   && f.CenterY <= bottom - totalH * 0.16;
        }

        /// <summary>
        /// Computes the union box of the non-null fragments. It returns false with all four values
        /// set to zero when there is no fragment or the box has zero width or height, for example a
        /// single fragment of width 0.
        /// </summary>
        private static bool TryGetBoundsFromFragments(
            IReadOnlyList<TextFragment> fragments,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            left = top = double.MaxValue;
            right = bottom = double.MinValue;
            var any = false;
            foreach (var f in fragments ?? Array.Empty<TextFragment>())
            {
                if (f == null)
                {
                    continue;
                }

                any = true;
                if (f.Left < left)
                {
                    left = f.Left;
                }

                if (f.Top < top)
                {
                    top = f.Top;
                }

                if (f.Left + f.Width > right)
                {
                    right = f.Left + f.Width;
                }

                if (f.Top + f.Height > bottom)
                {
                    bottom = f.Top + f.Height;
                }
            }

            if (!any || right <= left || bottom <= top)
            {
                left = top = right = bottom = 0;
                return false;
            }

            return true;
        }

        private static List<Shape> ToShapeList(IReadOnlyList<Shape> shapes)
        {
            // A null input gives an empty list. Otherwise ToList gives a new list the caller may
            // change.
            return (shapes?.ToList()) ?? new List<Shape>();
        }

        /// <summary>
        /// If nothing was marked for removal, this returns the original list and 0, whatever
        /// mergedCount says. Otherwise the surviving and new shape names are resolved again against
        /// the slide.
        /// </summary>
        private static (List<Shape> Working, int Count) BuildResultAfterMerge(
            Slide slide,
            List<Shape> working,
            HashSet<string> removeNames,
            List<Shape> added,
            int mergedCount,
            IReadOnlyList<Shape> searchRoots)
        {
            if (removeNames.Count == 0)
            {
                return (working, 0);
            }

            // Name matching ignores case, so names differing only in case collapse to one entry
            // here.
            var nextNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in CollectValidShapeNames(working))
            {
                if (!removeNames.Contains(name))
                {
                    nextNames.Add(name);
                }
            }

            // Reading Name on an interop shape can throw. A failing or unnamed added shape is
            // skipped rather than aborting the rebuild.
            foreach (var shape in added)
            {
                try
                {
                    var name = shape.Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        nextNames.Add(name);
                    }
                }
                catch
                {
                }
            }

            var next = ResolveShapesByName(slide, nextNames.ToList(), searchRoots);
            return (next, mergedCount);
        }
    }
}
