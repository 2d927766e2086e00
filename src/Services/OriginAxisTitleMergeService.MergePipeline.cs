/*
 * Merges axis-title text fragments of a chart on a PowerPoint slide into single textboxes and
 * reports how many merges were made. The public entry points flatten the given shapes into merge
 * units, collect their text fragments and run ApplyMergePipeline. The pipeline tries several merge
 * strategies in order: position bands, direct seeds, plot bounds, then forced bottom-row and
 * left-column merges. Fragments are re-read after a stage merges because that stage has replaced
 * shapes. FinishAxisTitleMergePipeline then repairs text, signs, positions and fonts. Imported
 * parts run in import scope, which can break EMF parts apart first and enables extra passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVNERIA.Models;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns the number of merges made on the slide, or 0 for a null slide, null shapes or an
        /// empty shape list.
        /// </summary>
        public static int MergeAxisTitlesOnSlide(
            Slide slide,
            IReadOnlyList<Shape> shapes,
            AxisTitleMergeScope scope)
        {
            if (slide == null || shapes == null || shapes.Count == 0)
            {
                return 0;
            }

            // When the shapes share one containing group, that group becomes the only root, so
            // flattening walks the whole group rather than just the selected members.
            Shape containingGroup = TryGetSingleContainingGroup(shapes);
            List<Shape> workingRoots = containingGroup != null
                ? new List<Shape> { containingGroup }
                : shapes.ToList();

            List<Shape> flattened = OriginVectorToolsService.CollectFlattenedShapes(workingRoots);
            // If flattening yields nothing, the unflattened roots themselves serve as merge units.
            List<Shape> mergeUnits = ToShapeList(flattened.Count > 0 ? flattened : workingRoots);
            // Re-resolves the flattened shapes by name on the slide. The resolved list is passed
            // to the pipeline as its working list, and the merge units are passed as its search
            // roots.
            List<Shape> searchRoots = ResolveShapesByName(
                slide,
                CollectValidShapeNames(flattened),
                mergeUnits);
            List<TextFragment> fragments = CollectTextFragmentsFromRoots(mergeUnits);

            // Only the merge count is used here; the shape list the pipeline returns is discarded.
            int mergedCount = ApplyMergePipeline(slide, searchRoots, fragments, false, mergeUnits, scope).Item2;
            if (mergedCount > 0)
            {
                return mergedCount;
            }

            // Fall back to breaking the containing group apart when too few title fragments were found.
            if (containingGroup != null
                && CountAxisTitleFragmentsForScope(shapes, scope) < 2
                && scope != AxisTitleMergeScope.Both)
            {
                // With a group, fewer than two title fragments for a single-axis scope triggers
                // the deep break-apart path, which is never reached from here for the Both scope.
                return TryMergeAxisTitlesByDeepBreakApart(slide, containingGroup, scope);
            }
            // Separate from the check above: this covers any scope, including Both, when fewer
            // than two fragments were collected at all.
            if (containingGroup != null
                && fragments.Count < 2)
            {
                return TryMergeAxisTitlesByDeepBreakApart(slide, containingGroup, scope);
            }

            return 0;
        }

        /// <summary>
        /// Runs the pipeline in import scope for both axes, and returns the shapes the caller
        /// should keep along with the merge count.
        /// </summary>
        public static (List<Shape> Shapes, int MergedCount) MergeAxisTitlesForImportedParts(
            Slide slide,
            IReadOnlyList<Shape> parts)
        {
            if (slide == null || parts == null || parts.Count == 0)
            {
                // A null part list yields an empty list; otherwise the caller gets a copy of its
                // own parts.
                return (parts != null ? parts.ToList() : new List<Shape>(), 0);
            }

            // Parts whose fragments are too few for a merge may be replaced here by their
            // broken-apart pieces, so the returned shapes can differ from the input parts.
            List<Shape> working = EnsureEditableEmfPartsForAxisMerge(parts);
            List<Shape> flattened = OriginVectorToolsService.CollectFlattenedShapes(working);
            List<Shape> roots = ToShapeList(flattened.Count > 0 ? flattened : working);
            List<Shape> searchRoots = ResolveShapesByName(
                slide,
                CollectValidShapeNames(flattened),
                roots);
            List<TextFragment> fragments = CollectTextFragmentsFromRoots(roots);
            (List<Shape> Shapes, int MergedCount) result = ApplyMergePipeline(
                slide,
                searchRoots,
                fragments,
                true,
                roots,
                AxisTitleMergeScope.Both);
            if (result.MergedCount == 0)
            {
                // With no merge, the possibly broken-apart working list is returned rather than
                // the original parts.
                return (working, 0);
            }

            if (result.Shapes == null || result.Shapes.Count == 0)
            {
                // A merge that reports no resulting shapes still falls back to the working list,
                // so the caller never receives an empty list after a merge.
                return (working, result.MergedCount);
            }

            return result;
        }

        /// <summary>
        /// Breaks imported parts apart into editable shapes when too few axis-title
        /// text fragments can be found in them.
        /// </summary>
        internal static List<Shape> EnsureEditableEmfPartsForAxisMerge(
            IReadOnlyList<Shape> parts)
        {
            // Works on a copy, so the caller's list is never modified.
            List<Shape> partList = parts != null ? parts.ToList() : new List<Shape>();

            if (partList.Count == 0)
            {
                return partList;
            }

            // A single group that already yields at least two text fragments once flattened is
            // kept intact and not broken apart.
            if (partList.Count == 1
                && IsGroupShape(partList[0]))
            {
                List<Shape> groupFlattened = OriginVectorToolsService.CollectFlattenedShapes(partList);
                if (CollectTextFragmentsFromRoots(
                        ToShapeList(groupFlattened.Count > 0 ? groupFlattened : partList)).Count >= 2)
                {
                    return partList;
                }
            }

            // Two or more fragments across all parts is enough for the pipeline, so the parts are
            // returned unchanged.
            List<Shape> flattened = OriginVectorToolsService.CollectFlattenedShapes(partList);
            List<Shape> roots = ToShapeList(flattened.Count > 0 ? flattened : partList);
            if (CollectTextFragmentsFromRoots(roots).Count >= 2)
            {
                return partList;
            }

            if (flattened.Count >= 24 && CollectTextFragmentsFromRoots(roots).Count >= 2)
            {
                return partList;
            }

            // Each part is broken apart on its own. A part that yields no editable shapes is kept
            // as it is, so no input part is dropped.
            var breaksApart = new List<Shape>();
            foreach (Shape part in partList)
            {
                List<Shape> exploded = EmfBreakApartService.BreakApartToEditableShapes(part);
                if (exploded.Count > 0)
                {
                    breaksApart.AddRange(exploded);
                }
                else
                {
                    breaksApart.Add(part);
                }
            }

            return breaksApart.Count > 0 ? breaksApart : partList;
        }

        /// <summary>
        /// Prefer plot-core bounds, then the bounds of the working shapes, then the bounds of the fragments.
        /// </summary>
        private static bool TryResolveMergeBounds(
            IReadOnlyList<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            // Plot-core bounds are tried first, and fragment bounds are used only when the working
            // shapes give no bounds at all.
            if (working != null && working.Count > 0)
            {
                if (TryGetPlotCoreBounds(working, fragments, out left, out top, out right, out bottom))
                {
                    return true;
                }

                if (TryGetBounds(working, out left, out top, out right, out bottom))
                {
                    return true;
                }
            }

            return TryGetBoundsFromFragments(fragments, out left, out top, out right, out bottom);
        }

        /// <summary>
        /// Public overload that always runs outside import scope and for both axes.
        /// </summary>
        public static (List<Shape> Shapes, int MergedCount) ApplyMergeToShapeList(
            Slide slide,
            IReadOnlyList<Shape> shapes)
        {
            return ApplyMergeToShapeList(slide, shapes, false);
        }

        private static (List<Shape> Shapes, int MergedCount) ApplyMergeToShapeList(
            Slide slide,
            IReadOnlyList<Shape> shapes,
            bool importScope)
        {
            if (slide == null || shapes == null)
            {
                // A null slide or shape list returns a copy of the shapes, or an empty list, with
                // zero merges.
                return (shapes != null ? shapes.ToList() : new List<Shape>(), 0);
            }

            List<Shape> flattened = OriginVectorToolsService.CollectFlattenedShapes(shapes);
            List<Shape> mergeUnits = ToShapeList(flattened.Count > 0 ? flattened : shapes);
            List<Shape> searchRoots = ResolveShapesByName(
                slide,
                CollectValidShapeNames(flattened),
                mergeUnits);
            List<TextFragment> fragments = CollectTextFragmentsFromRoots(mergeUnits);
            return ApplyMergePipeline(slide, searchRoots, fragments, importScope, mergeUnits, AxisTitleMergeScope.Both);
        }

        /// <summary>
        /// Runs the merge stages in order and accumulates their merge counts. Each stage receives
        /// the shape list returned by the stage before it.
        /// </summary>
        private static (List<Shape> Shapes, int MergedCount) ApplyMergePipeline(
            Slide slide,
            List<Shape> working,
            List<TextFragment> fragments,
            bool importScope,
            IReadOnlyList<Shape> searchRoots,
            AxisTitleMergeScope scope)
        {
            // Without fragments the pipeline returns at once and skips even the finishing repairs.
            if (fragments == null || fragments.Count == 0)
            {
                return (working, 0);
            }

            // The median fragment top divides the chart vertically. The bottom-row and left-column
            // selectors use it to locate the axis titles.
            double plotMedianY = Median(fragments.Select(f => f.Top).ToList());

            int mergedCount = 0;
            // Scope gates: Horizontal needs two bottom-row fragments, Vertical needs two
            // left-column fragments, and Both needs any two fragments. A failed gate still runs
            // the finishing repairs before returning.
            if (scope == AxisTitleMergeScope.Horizontal)
            {
                List<TextFragment> bottomGate = SelectBottomAxisTitleRow(fragments, plotMedianY);
                if (bottomGate.Count < 2)
                {
                    FinishAxisTitleMergePipeline(slide, working, searchRoots, scope, importScope, ref mergedCount);
                    return (working, mergedCount);
                }
            }
            else if (scope == AxisTitleMergeScope.Vertical)
            {
                List<TextFragment> leftGate = SelectLeftAxisTitleColumn(fragments, plotMedianY);
                if (leftGate.Count < 2)
                {
                    FinishAxisTitleMergePipeline(slide, working, searchRoots, scope, importScope, ref mergedCount);
                    return (working, mergedCount);
                }
            }
            else if (fragments.Count < 2)
            {
                FinishAxisTitleMergePipeline(slide, working, searchRoots, scope, importScope, ref mergedCount);
                return (working, mergedCount);
            }

            // The lookup map is built once from the search roots here and reused by all later
            // stages.
            ShapeLookupMap shapeMap = BuildShapeLookupMap(searchRoots);

            // The position-band merge runs only outside import scope, and any success there ends
            // the pipeline after finishing.
            if (!importScope)
            {
                (List<Shape> Shapes, int MergedCount) positioned = ApplyPositionBandAxisTitleMerge(
                    slide,
                    working,
                    fragments,
                    searchRoots,
                    shapeMap,
                    scope);
                mergedCount += positioned.MergedCount;
                working = positioned.Shapes;
                if (positioned.MergedCount > 0)
                {
                    FinishAxisTitleMergePipeline(slide, working, searchRoots, scope, importScope, ref mergedCount);
                    return (working, mergedCount);
                }
            }

            (List<Shape> Shapes, int MergedCount) direct = ApplyDirectSeedAxisTitleMerge(
                slide,
                working,
                fragments,
                searchRoots,
                shapeMap,
                scope,
                importScope);
            mergedCount += direct.MergedCount;
            working = direct.Shapes;
            // Merged shapes replace their fragments' source shapes, so fragments are re-collected
            // before the bounds stage uses them.
            if (mergedCount > 0)
            {
                fragments = CollectTextFragmentsFromRoots(searchRoots);
            }

            // The bounds stage is skipped entirely when no bounds can be resolved from shapes or
            // fragments.
            if (TryResolveMergeBounds(
                working,
                fragments,
                out double left,
                out double top,
                out double right,
                out double bottom))
            {
                (List<Shape> Shapes, int MergedCount) geometric = ApplyMergeWithBounds(
                    slide,
                    working,
                    fragments,
                    left,
                    top,
                    right,
                    bottom,
                    importScope,
                    searchRoots,
                    scope);
                mergedCount += geometric.MergedCount;
                working = geometric.Shapes;
                if (geometric.MergedCount > 0)
                {
                    fragments = CollectTextFragmentsFromRoots(searchRoots);
                }
            }

            if (scope != AxisTitleMergeScope.Vertical)
            {
                // Import scope allows up to three forced bottom-row passes, since one pass may
                // leave further mergeable pieces. The loop stops at the first pass that merges
                // nothing.
                int mergeIterations = importScope ? 3 : 1;
                for (int mergeIteration = 0; mergeIteration < mergeIterations; mergeIteration++)
                {
                    fragments = CollectTextFragmentsFromRoots(searchRoots);
                    (List<Shape> forced, int forcedMerged) = TryForceMergeHorizontalBottomRow(
                        slide,
                        working,
                        fragments,
                        searchRoots,
                        shapeMap);
                    if (forcedMerged == 0)
                    {
                        break;
                    }

                    mergedCount += forcedMerged;
                    working = forced;
                }
            }

            // The left-column merge is forced only when the freshly collected fragments still show
            // at least two left-column fragments.
            if (scope != AxisTitleMergeScope.Horizontal)
            {
                fragments = CollectTextFragmentsFromRoots(searchRoots);
                double plotY = Median(fragments.Select(f => f.Top).ToList());
                if (SelectLeftAxisTitleColumn(fragments, plotY).Count >= 2)
                {
                    (List<Shape> verticalForced, int verticalForcedMerged) = TryForceMergeVerticalLeftColumn(
                        slide,
                        working,
                        fragments,
                        searchRoots,
                        shapeMap);
                    mergedCount += verticalForcedMerged;
                    working = verticalForced;
                }
            }

            // Every path that reaches the merge stages ends here, so the repairs run even when
            // nothing was merged.
            FinishAxisTitleMergePipeline(slide, working, searchRoots, scope, importScope, ref mergedCount);

            return (working, mergedCount);
        }

        /// <summary>
        /// Applies text, sign, position and font repairs after merging. It adds any Raman-title
        /// merges to mergedCount through the ref parameter.
        /// </summary>
        private static void FinishAxisTitleMergePipeline(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<Shape> searchRoots,
            AxisTitleMergeScope scope,
            bool importScope,
            ref int mergedCount)
        {
            if (scope != AxisTitleMergeScope.Vertical)
            {
                if (importScope)
                {
                    List<TextFragment> horizontalFragments = CollectTextFragmentsFromRoots(searchRoots);
                    ShapeLookupMap horizontalLookupMap = BuildShapeLookupMap(searchRoots);
                    (List<Shape> ramanShapes, int ramanMerged) = TryMergeSplitRamanHorizontalTitles(
                        slide,
                        working,
                        horizontalFragments,
                        searchRoots,
                        horizontalLookupMap);
                    mergedCount += ramanMerged;
                    // The working list is refilled in place because this method returns nothing.
                    // The callers return this same list object afterwards.
                    if (ramanShapes != null && !ReferenceEquals(ramanShapes, working) && ramanShapes.Count > 0)
                    {
                        working.Clear();
                        working.AddRange(ramanShapes);
                    }
                }

                // Bottom-axis text repair runs for every scope except Vertical, whether or not in
                // import scope.
                TryRepairBottomHorizontalAxisTitleTexts(slide, searchRoots);
            }
            if (scope != AxisTitleMergeScope.Horizontal)
            {
                TryRepairVerticalAxisTitleChargeSigns(slide, searchRoots);
                TryRepairVerticalAxisTitlePosition(slide, searchRoots, importScope);
            }

            if (importScope)
            {
                if (scope != AxisTitleMergeScope.Vertical)
                {
                    TryAlignImportedHorizontalAxisTitleSizeToVertical(slide, searchRoots);
                }

                // Exponent fonts are finalized after the size alignment. The vertical title
                // position is repaired again afterwards with import scope set, so its placement
                // reflects the final fonts.
                TryFinalizeAllAxisTitleExponentFonts(slide, searchRoots);
                if (scope != AxisTitleMergeScope.Horizontal)
                {
                    TryRepairVerticalAxisTitlePosition(slide, searchRoots, true);
                }
            }
        }

        // Merges the left-column fragments of a vertical axis title into one textbox
        // when the regular gates did not merge them.
        private static (List<Shape> shapes, int mergedCount) TryForceMergeVerticalLeftColumn(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            // Unlike the other stages, this median uses fragment centres (Top + Height / 2) rather
            // than tops.
            double plotMedianY = Median(fragments.Select(f => f.Top + f.Height * 0.5).ToList());
            List<TextFragment> column = OrderVerticalAxisTitleFragments(
                SelectLeftAxisTitleColumn(fragments, plotMedianY)
                    .Where(f => !string.IsNullOrWhiteSpace(f.Text))
                    .ToList());

            // The joined column text feeds the text-based vertical-title test below.
            string combinedColumnText = string.Join(" ", column.Select(f => f.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
            // A column of at least two non-blank fragments is merged if any one of three tests
            // accepts it: the safety gate for a vertical cluster, the combined-text check, or the
            // stacked-letters shape check.
            if (column.Count < 2
                || (!ClusterPassesAxisTitleSafetyGate(column, false)
                    && !TextLooksLikeVerticalAxisTitleCombined(combinedColumnText)
                    && !LooksLikeStackedVerticalTitleLetters(column)))
            {
                return (working, 0);
            }

            // Names of shapes to delete are compared case-insensitively, so shapes whose names
            // differ only in case count once.
            var deleteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var created = new List<Shape>();
            if (TryMergeCluster(
                slide,
                column,
                false,
                deleteNames,
                created,
                fragments,
                searchRoots,
                shapeMap))
            {
                // A successful cluster merge counts as exactly one merge.
                return BuildResultAfterMerge(slide, working, deleteNames, created, 1, searchRoots);
            }

            return (working, 0);
        }

        /// <summary>
        /// Treats a cluster as letters stacked in one column when most fragments are blank or at
        /// most two characters long and their horizontal centres line up.
        /// </summary>
        private static bool LooksLikeStackedVerticalTitleLetters(IReadOnlyList<TextFragment> cluster)
        {
            if (cluster == null || cluster.Count < 3)
            {
                return false;
            }

            int sparseCount = cluster.Count(f =>
                string.IsNullOrWhiteSpace(f.Text) || f.Text.Trim().Length <= 2);
            // Needs at least max(3, count*2/3) sparse fragments, using integer division. For
            // example, 5 fragments need 3 sparse ones and 6 need 4.
            if (sparseCount < Math.Max(3, cluster.Count * 2 / 3))
            {
                return false;
            }

            List<TextFragment> ordered = cluster.OrderBy(f => f.Top).ToList();
            List<double> xCenters = ordered.Select(f => f.Left + f.Width * 0.5).ToList();
            double medianX = Median(xCenters.Select(x => (double)x).ToList());
            // Tolerance is the larger of 14 and 1.8 times the average width. For example, an
            // average width of 10 gives max(14, 18) = 18, and at most one centre may lie beyond
            // it.
            double xTol = Math.Max(14, ordered.Average(f => f.Width) * 1.8);
            if (xCenters.Count(x => Math.Abs(x - medianX) > xTol) > 1)
            {
                return false;
            }

            int verticalGaps = 0;
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].Top + 0.5 >= ordered[i - 1].Top)
                {
                    verticalGaps++;
                }
            }

            return verticalGaps >= ordered.Count - 2;
        }

        /// <summary>
        /// Selects the bottom row with a median of fragment tops and merges it as one horizontal
        /// cluster when the horizontal safety gate accepts it.
        /// </summary>
        private static (List<Shape> shapes, int mergedCount) TryForceMergeHorizontalBottomRow(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            double plotMedianY = Median(fragments.Select(f => f.Top).ToList());
            List<TextFragment> bottomRow = SelectBottomAxisTitleRow(fragments, plotMedianY);

            // A row of fewer than two fragments, or one the safety gate rejects, returns the
            // working list unchanged with zero merges.
            if (bottomRow.Count < 2 || !ClusterPassesAxisTitleSafetyGate(bottomRow, true))
            {
                return (working, 0);
            }

            var deleteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var created = new List<Shape>();

            if (TryMergeCluster(
                slide,
                bottomRow,
                true,
                deleteNames,
                created,
                fragments,
                searchRoots,
                shapeMap))
            {
                // As with the vertical case, one merged row is reported as a single merge.
                return BuildResultAfterMerge(slide, working, deleteNames, created, 1, searchRoots);
            }

            return (working, 0);
        }
    }
}
