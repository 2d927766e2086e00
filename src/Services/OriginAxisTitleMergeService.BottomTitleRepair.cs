/*
 * Repairs fragmented or garbled horizontal axis titles in the bottom band of a slide after import.
 * TryMergeSplitRamanHorizontalTitles takes bottom horizontal fragments that form a Raman-shift
 * title, builds one left-to-right cluster of metric-unit runs and unit remainder runs, and merges
 * that cluster into one shape if two gates pass. TryRepairBottomHorizontalAxisTitleTexts leaves
 * shapes unmerged: it rewrites each bottom-band title shape in place when finalizing its text
 * changes it, then restores the title font and superscripts exponent runs. Both rely on median
 * font size taken over every fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.PowerPoint;
using Match = System.Text.RegularExpressions.Match;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// Post-import Origin axis title cleanup.
    /// Scans coordinate-backed text fragments on axes (including typed axis-number CoordTexts),
    /// reconstructs unit strings with superscript/exponent markup,
    /// and merges fragmented shapes into one clean title shape.
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        private static (List<Shape> Working, int MergeCount) TryMergeSplitRamanHorizontalTitles(
            Slide slide,
            List<Shape> working,
            IReadOnlyList<TextFragment> fragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap? shapeMap)
        {
            // A split title needs at least two fragments, so smaller input returns the working
            // list unchanged with zero merges.
            if (slide == null || fragments == null || fragments.Count < 2)
                return (working, 0);

            // The median font size of all fragments, not just the bottom ones, is the scale used
            // later to order the cluster.
            double medianFont = Median(fragments.Select(f => f.FontSize).ToList());

            var bottomHorizontal = fragments
                .Where(IsBottomHorizontalTitleCandidate)
                .OrderBy(f => f.Left)
                .ToList();
            // Both a second bottom candidate and a Raman-shift context are required before any
            // unit runs are examined.
            if (bottomHorizontal.Count < 2 || !IsRamanShiftHorizontalTitleContext(bottomHorizontal))
                return (working, 0);

            var metricRuns = bottomHorizontal.Where(IsStrictMetricUnitRun).ToList();
            var remainderRuns = bottomHorizontal.Where(IsHorizontalUnitRemainderRun).ToList();
            if (metricRuns.Count == 0)
                return (working, 0);

            var mergedFragments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var newly = new List<Shape>();

            List<TextFragment>? cluster = null;
            // With remainder runs, every metric run and remainder run joins one cluster. Without
            // them, at least two metric runs are needed. For example, one metric run and no
            // remainder leaves the cluster null, so nothing merges.
            if (remainderRuns.Count > 0)
            {
                cluster = metricRuns
                    .Concat(remainderRuns)
                    .OrderBy(f => f.Left)
                    .ToList();
            }
            else if (metricRuns.Count >= 2)
            {
                cluster = metricRuns.OrderBy(f => f.Left).ToList();
            }

            if (cluster == null || cluster.Count < 2)
                return (working, 0);

            // The cluster is reordered by font-aware horizontal placement before the gates, so the
            // gates see the final reading order.
            cluster = OrderHorizontalFragments(cluster, medianFont);
            if (!ClusterPassesImportAxisTitleGate(cluster, horizontal: true)
                || !ClusterPassesAxisTitleSafetyGate(cluster, horizontal: true))
            {
                return (working, 0);
            }

            if (!TryMergeCluster(
                    slide,
                    cluster,
                    horizontal: true,
                    mergedFragments,
                    newly,
                    fragments,
                    searchRoots,
                    shapeMap))
            {
                return (working, 0);
            }

            // At most one cluster merges per call, so the merge count passed on is one.
            return BuildResultAfterMerge(slide, working, mergedFragments, newly, 1, searchRoots);
        }

        private static void TryRepairBottomHorizontalAxisTitleTexts(Slide slide, IReadOnlyList<Shape>? searchRoots)
        {
            if (slide == null || searchRoots == null)
                return;

            var fragments = CollectTextFragmentsFromRoots(searchRoots);
            if (fragments.Count == 0)
                return;

            // The median font size is the reference that IsValidMergedAxisTitle checks the
            // repaired text against.
            double medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            foreach (var f in fragments)
            {
                if (f == null || string.IsNullOrEmpty(f.ShapeName))
                    continue;
                if (!IsInHorizontalAxisTitleBottomBand(f, fragments))
                    continue;

                string t = (f.Text ?? string.Empty).Trim();
                if (t.Length < 3)
                    continue;

                // A fragment counts as a Raman title if it contains "raman", or "shift" together
                // with a standalone cm unit. It counts as a capacity title if it contains
                // "capacity" or "mAh". Any other fragment must pass the generic horizontal-title
                // test.
                bool ramanPart = t.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                    || (t.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0 && TextContainsStandaloneCmUnit(t));
                bool capacityPart = t.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!ramanPart && !capacityPart && !FragmentLooksLikeHorizontalAxisTitle(f))
                    continue;

                string repaired = FinalizeAxisTitleText(t);
                // Text that finalizing leaves unchanged is skipped, so only shapes whose title
                // actually changes get rewritten.
                if (string.IsNullOrEmpty(repaired)
                    || string.Equals(repaired, t, StringComparison.Ordinal))
                    continue;
                if (!IsValidMergedAxisTitle(repaired, medianFont))
                    continue;

                // An exception on one shape skips it, and the loop goes on to the rest.
                try
                {
                    Shape sh = TryFindShapeByName(slide, searchRoots, f.ShapeName);
                    if (sh == null)
                        continue;
                    var r = sh.TextFrame.TextRange;
                    // Both font profiles are read from the original text before it is replaced,
                    // then reapplied to the repaired text.
                    var titleFont = CaptureFontProfileFromTextRange(r);
                    FontProfile exponentFont = CaptureExponentFontFromShapeText(sh, t);
                    r.Text = repaired;
                    ApplyFontProfile(r, titleFont);
                    ApplySuperscriptToExponentRuns(r, repaired, NormalizeExponentFontProfile(exponentFont, titleFont), titleFont);
                }
                catch
                {
                }
            }
        }
    }
}
