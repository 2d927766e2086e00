/*
 * Merges broken-up axis-title text boxes on a PowerPoint slide and finalizes the fonts of unit
 * titles that carry a minus-one exponent. The font pass re-reads each qualifying shape's live
 * text, normalizes its exponent text, applies the body font to the non-exponent runs and then
 * superscript to the exponent runs. The merge pass picks a bottom-axis cluster and a left-axis
 * cluster inside the plot bounds and merges each one. Both merges share the same absorbed-name
 * set, created-shape list and shape lookup map, and the result is built from them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 轴标题：PowerPoint 会把过长斜体拆成逗号独立文本框（如「,」「高速率」）或分字框（「剂」「量」「(」）。
    /// 本服务合并横轴标题列与纵轴标题列的碎片。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// An exception on any fragment is caught and ends work on that fragment only, so the
        /// remaining fragments are still processed.
        /// </summary>
        private static void TryFinalizeAllAxisTitleExponentFonts(
            Slide slide,
            IReadOnlyList<Shape> searchRoots)
        {
            if (slide == null || searchRoots == null)
                return;

            var fragments = CollectTextFragmentsFromRoots(searchRoots);
            if (fragments.Count == 0)
                return;

            var shapeMap = BuildShapeLookupMap(searchRoots);
            // Captured once from the whole fragment pool and used whenever a shape's own body font
            // cannot be read.
            var fallbackProfile = CaptureReferenceAxisFontFromPool(slide, fragments, true, searchRoots, shapeMap);

            foreach (var fragment in fragments)
            {
                // Skips fragments with no shape to look up and fragments that look like labels
                // inside the plot area.
                if (fragment == null ||
                    string.IsNullOrEmpty(fragment.ShapeName) ||
                    IsLikelyPlotInteriorAnnotation(fragment))
                    continue;

                string normalized = (fragment.Text ?? string.Empty).Trim();
                // A length of 3 is the floor, so a bare "-1" is rejected while "cm-1" passes.
                if (normalized.Length < 3 || !AxisTitleLooksLikeUnitExponent(normalized))
                    continue;

                try
                {
                    var shape = TryFindShapeByName(slide, searchRoots, fragment.ShapeName);
                    if (shape == null)
                        continue;

                    dynamic range = shape.TextFrame.TextRange;
                    // The text is read again from the live shape and its length checked again,
                    // because it can differ from the collected fragment text.
                    string currentText = (range.Text as string ?? string.Empty).Trim();
                    if (currentText.Length < 3)
                        continue;

                    var profile = CaptureAxisTitleBodyFont(range, currentText) ?? fallbackProfile;
                    // A size at or below 0.5 pt is treated as having no usable font.
                    if (profile == null || profile.Size <= 0.5f)
                        continue;

                    // The later two calls use the normalized text this call returns, not the text
                    // read before it.
                    currentText = TryNormalizeAxisTitleExponentText(range, currentText, profile);
                    ApplyBaseFontExcludingExponentRuns(range, currentText, profile);
                    // The exponent font is derived from the body profile alone, with no separate
                    // exponent source passed in.
                    var exponentProfile = NormalizeExponentFontProfile(null, profile);
                    ApplySuperscriptToExponentRuns(range, currentText, exponentProfile, profile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// For example, "Raman shift (cm−1)" contains "−1" and "cm" and passes, while "Voltage (V)"
        /// has no minus one and fails.
        /// </summary>
        private static bool AxisTitleLooksLikeUnitExponent(string text)
        {
            string n = text ?? string.Empty;
            // Accepts an ASCII hyphen, a superscript minus one or a Unicode minus sign. Substring
            // matching means "-10" also counts.
            bool hasMinus1 = n.IndexOf("-1", StringComparison.Ordinal) >= 0 ||
                             n.IndexOf("⁻¹", StringComparison.Ordinal) >= 0 ||
                             n.IndexOf("−1", StringComparison.Ordinal) >= 0;
            if (!hasMinus1)
                return false;

            // Each keyword is a case-insensitive substring test, so "Shift" or "CM" anywhere in
            // the text qualifies.
            return n.IndexOf("cm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ValueTuple<List<Shape>, int> ApplyMergeWithBounds(
            Slide slide,
            List<Shape> working,
            List<TextFragment> fragments,
            double plotLeft,
            double plotTop,
            double plotRight,
            double plotBottom,
            bool importScope,
            IReadOnlyList<Shape> searchRoots,
            AxisTitleMergeScope scope)
        {
            var shapeMap = BuildShapeLookupMap(searchRoots);
            // The name comparison is case-insensitive.
            var absorbed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var created = new List<Shape>();
            int clusters = 0;

            // The Vertical scope skips this pass, the Horizontal scope skips the vertical pass,
            // and any other scope runs both.
            if (scope != AxisTitleMergeScope.Vertical)
            {
                var bottomRow = importScope
                    ? FindHorizontalAxisTitleClusterForImport(fragments, plotLeft, plotTop, plotRight, plotBottom)
                    : FindHorizontalAxisTitleCluster(fragments, plotLeft, plotTop, plotRight, plotBottom);

                // With fewer than two fragments found, the row is chosen again around the median
                // bottom edge (Top + Height). For bottoms of 100, 300 and 310, the median is 300.
                if (bottomRow == null || bottomRow.Count < 2)
                {
                    var medianBottom = Median(fragments.Select(f => f.Top + f.Height).ToList());
                    bottomRow = SelectBottomAxisTitleRow(fragments, medianBottom);
                }

                if (bottomRow != null && bottomRow.Count >= 2)
                {
                    // In import scope, a row that fails the import gate is left unmerged.
                    bool skipHorizontalMerge =
                        importScope &&
                        !ClusterPassesImportAxisTitleGate(bottomRow, true);

                    var mergedBottom = skipHorizontalMerge
                        ? false
                        : TryMergeCluster(slide, bottomRow, true, absorbed, created, fragments, searchRoots, shapeMap);
                    if (mergedBottom)
                        clusters++;
                }
            }

            if (scope != AxisTitleMergeScope.Horizontal)
            {
                var verticalAxis = importScope
                    ? FindVerticalAxisTitleClusterForImport(fragments, plotLeft, plotTop, plotRight, plotBottom)
                    : FindVerticalAxisTitleCluster(fragments, plotLeft, plotTop, plotRight, plotBottom);

                if (verticalAxis != null && verticalAxis.Count >= 2)
                {
                    // Outside import scope, the cluster passes if it clears the safety gate or if
                    // its non-blank texts, joined with spaces, read as a vertical axis title.
                    bool vGateOk = importScope
                        ? ClusterPassesImportAxisTitleGate(verticalAxis, false)
                        : ClusterPassesAxisTitleSafetyGate(verticalAxis, false) ||
                          TextLooksLikeVerticalAxisTitleCombined(string.Join(" ",
                              verticalAxis.Select(f => f.Text).Where(t => !string.IsNullOrWhiteSpace(t))));

                    if (vGateOk)
                    {
                        if (TryMergeCluster(slide, verticalAxis, false, absorbed, created, fragments, searchRoots, shapeMap))
                            clusters++;
                    }
                }
            }

            // The clusters count holds the number of successful merges, from 0 to 2.
            return BuildResultAfterMerge(slide, working, absorbed, created, clusters, searchRoots);
        }
    }
}
