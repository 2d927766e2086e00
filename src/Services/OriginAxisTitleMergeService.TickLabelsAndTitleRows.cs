using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OfficePowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        internal static bool IsPureNumericAxisTickLabel(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Over 12 characters is treated as text, never a tick.
            if (t.Length == 0 || t.Length > 12)
                return false;

            // Only e or E may appear as letters, so exponent forms like 1e5 still count as ticks.
            if (t.Any(c => char.IsLetter(c) && c != 'e' && c != 'E'))
                return false;

            // Superscript minus or one marks a unit exponent such as cm⁻¹, which belongs to the
            // title.
            if (t.IndexOf('⁻') >= 0 || t.IndexOf('¹') >= 0)
                return false;

            // Isolated "-1" / "−1" is a Raman-shift colorbar tick, not axis-title residue.
            if (t == "-1" || t == "−1" || t == "+1")
                return false;

            // Thousands commas and spaces are dropped before matching, so "1,000" and "1 000"
            // parse as numbers.
            string compact = t.Replace(",", string.Empty).Replace(" ", string.Empty);
            if (compact.Length == 0)
                return false;

            if (NumericTickRegex.IsMatch(compact))
                return true;

            double _;
            return double.TryParse(
                compact,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out _);
        }

        private static bool IsLikelyTickOrPlotLabel(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Empty text counts as a label so it is never used as title material.
            if (t.Length == 0)
                return true;

            if (IsPureNumericAxisTickLabel(t))
                return true;

            // Exponent text is checked before the looser numeric rules so that unit exponents are
            // not thrown out as ticks.
            if (IsLikelyAxisExponentText(t))
                return false;

            if (NumericTickRegex.IsMatch(t))
                return true;

            double shortCompact;
            // Three characters or fewer that parse as a number count as a tick, covering forms the
            // regex misses.
            if (t.Length <= 3 && double.TryParse(
                    t,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out shortCompact))
                return true;

            // Short digit-then-letter pieces up to four characters, such as "5C", are taken as
            // plot labels.
            if (t.Length <= 4 && char.IsDigit(t[0]) && char.IsLetter(t[t.Length - 1]))
                return true;

            if (CrateLabelRegex.IsMatch(t))
                return true;

            if (Regex.IsMatch(t, @"^\d*\.?\d+\s*[cC]$", RegexOptions.CultureInvariant))
                return true;

            if (t.Length <= 5 && t.All(c => char.IsDigit(c) || c == '.'))
                return true;

            return false;
        }

        private static bool IsLikelyCrateOrRateAnnotation(TextFragment f)
        {
            if (f == null)
                return false;

            string t = (f.Text ?? string.Empty).Trim();
            if (t.Length == 0)
                return false;

            if (CrateLabelRegex.IsMatch(t))
                return true;

            if (Regex.IsMatch(t, @"^\d*\.?\d+\s*[cC]$", RegexOptions.CultureInvariant))
                return true;

            // Short text of six characters or fewer with a digit and a c, but no axis-title word,
            // is taken as a rate label.
            if (t.Length <= 6
                && Regex.IsMatch(t, @"\d", RegexOptions.CultureInvariant)
                && Regex.IsMatch(t, @"[cC]", RegexOptions.CultureInvariant)
                && !AxisTitleLabelWordRegex.IsMatch(t))
                return true;

            return false;
        }

        /// <summary>
        /// Bottom X-axis title row, taken from the bottom margin under the plot.
        /// </summary>
        private static List<TextFragment> SelectBottomAxisTitleRow(
            IReadOnlyList<TextFragment> fragments,
            double medianFontPt)
        {
            var eligible = fragments.Where(f =>
                    IsAxisTitleHorizontalLikeRotation(f.Rotation)
                    && IsEligibleAxisTitlePiece(f, medianFontPt)
                    && !IsLikelyCrateOrRateAnnotation(f)
                    && !IsLikelyPlotInteriorAnnotation(f)
                    && !IsPureNumericAxisTickLabel(f.Text)
                    && !IsExcludedFromHorizontalAxisTitleRow(f, fragments)
                    && IsInHorizontalAxisTitleBottomBand(f, fragments))
                .ToList();

            if (eligible.Count < 2)
                return eligible;

            eligible = TakeLowestNonTickTextRow(eligible);
            if (eligible.Count < 2)
                return eligible;

            // Rows are measured from the lowest bottom edge; a piece joins the row when its bottom
            // lies within max(1.35 × median height, 14 pt) of it, plus 1.5 pt slack. Example:
            // median height 12 gives 16.2 pt, so bottoms at or above bottom − 17.7 stay.
            double bottom = eligible.Max(f => f.Top + f.Height);
            double medianH = Median(eligible.Select(f => f.Height).ToList());
            double minTop = bottom - Math.Max(medianH * 1.35, 14d);

            var row = eligible.Where(f => f.Top + f.Height >= minTop - 1.5).ToList();
            row = CoalesceBottomAxisTitleRow(row, eligible, medianFontPt);
            // When coalescing leaves fewer than two pieces, the lowest-row set is returned
            // unchanged.
            if (row.Count < 2)
                row = eligible; // prior recovery row if scoring fails

            return row;
        }

        /// <summary>Contiguous X-title row; numeric tick labels are left out.</summary>
        private static List<TextFragment> CoalesceBottomAxisTitleRow(
            IReadOnlyList<TextFragment> row,
            IReadOnlyList<TextFragment> eligible,
            double medianFontPt)
        {
            var horizLeftRight = row
                .Where(f => !IsPureNumericAxisTickLabel(f.Text) && !IsLikelyPlotInteriorAnnotation(f))
                .OrderBy(f => f.Left)
                .ToList();

            if (horizLeftRight.Count < 2)
                return PickMainHorizontalTitleChain(row, medianFontPt);

            if (!IsRamanShiftHorizontalTitleContext(horizLeftRight))
                return PickMainHorizontalTitleChain(row, medianFontPt);

            // The Raman path needs both a unit-like piece and a title-like piece; lacking either,
            // the plain chain scoring is used.
            bool hasUnitLead = horizLeftRight.Any(f =>
                IsUnitLikeFragment(f.Text)
                || IsOpenParenOnly(f.Text)
                || IsCloseParenOnly(f.Text)
                || IsLikelyAxisExponentText(f.Text)
                || TextContainsStandaloneCmUnit(f.Text));
            bool hasShiftTitle = horizLeftRight.Any(f =>
                FragmentLooksLikeHorizontalAxisTitle(f)
                || IsTitleLabelFragment(f, medianFontPt)
                || (f.Text ?? string.Empty).IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0);

            if (!hasUnitLead || !hasShiftTitle)
                return PickMainHorizontalTitleChain(row, medianFontPt);

            var heights = horizLeftRight.Select(f => f.Height).ToList();
            double medianH = Median(heights);
            double maxGap = 0d;
            for (int i = 1; i < horizLeftRight.Count; i++)
            {
                var a = horizLeftRight[i - 1];
                var b = horizLeftRight[i];
                double gap = b.Left - (a.Left + a.Width);
                if (gap > maxGap)
                    maxGap = gap;
            }

            // Gap ceiling is max(18 × median height, 140 pt); with median height 10 that is 180
            // pt. Within it the whole Raman-style row is kept as one title, otherwise only the
            // main chain plus unit pieces.
            if (maxGap <= Math.Max(medianH * 18d, 140d))
            {
                var ordered = OrderHorizontalFragments(horizLeftRight, medianFontPt);
                // If the joined row fails the safety gate, fall back to the scored chain.
                if (!ClusterPassesAxisTitleSafetyGate(ordered, true))
                    return PickMainHorizontalTitleChain(row, medianFontPt);
                return ordered;
            }

            // Wide gaps: keep the main title chain and append the unit pieces of the row.
            var anchor = PickMainHorizontalTitleChain(row, medianFontPt);
            if (anchor.Count < 2)
                return anchor;

            // Pieces with no shape name are never appended, since membership is tested by name,
            // case-insensitive.
            var chainNames = new HashSet<string>(
                anchor.Select(f => f.ShapeName).Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.OrdinalIgnoreCase);

            var unitAppendants = horizLeftRight
                .Where(f => !string.IsNullOrEmpty(f.ShapeName) && !chainNames.Contains(f.ShapeName)
                    && (IsUnitLikeFragment(f.Text) || IsOpenParenOnly(f.Text) || IsCloseParenOnly(f.Text)
                        || IsLikelyAxisExponentText(f.Text) || TextContainsStandaloneCmUnit(f.Text)))
                .ToList();

            if (unitAppendants.Count == 0)
                return anchor;

            var combined = anchor.Concat(unitAppendants)
                .OrderBy(f => f.Left)
                .ToList();
            combined = OrderHorizontalFragments(combined, medianFontPt);
            // If appending units breaks the gate, the chain alone is returned.
            if (!ClusterPassesAxisTitleSafetyGate(combined, true))
                return anchor;
            return combined;
        }

        private static List<TextFragment> PickMainHorizontalTitleChain(
            IReadOnlyList<TextFragment> row,
            double medianFontPt)
        {
            if (row == null || row.Count < 2)
                return row?.ToList() ?? new List<TextFragment>();

            var sorted = row.OrderBy(f => f.Left).ToList();
            double medianH = Median(sorted.Select(f => f.Height).ToList());
            // Pieces farther apart than max(5.5 × median height, 48 pt) end a chain; median height
            // 10 gives 55 pt.
            double maxGap = Math.Max(medianH * 5.5, 48d);

            List<TextFragment> best = null;
            double bestScore = -1d;

            // Each non-numeric piece starts its own left-to-right chain; numeric ticks are skipped
            // without breaking it. The chain with the strictly highest score wins, so on a tie the
            // leftmost start is kept.
            for (int start = 0; start < sorted.Count; start++)
            {
                if (IsPureNumericAxisTickLabel(sorted[start].Text))
                    continue;

                var cluster = new List<TextFragment> { sorted[start] };
                for (int j = start + 1; j < sorted.Count; j++)
                {
                    if (IsPureNumericAxisTickLabel(sorted[j].Text))
                        continue;

                    var prev = cluster[cluster.Count - 1];
                    double gap = sorted[j].Left - (prev.Left + prev.Width);
                    if (gap > maxGap)
                        break;
                    cluster.Add(sorted[j]);
                }

                // Chains that mix bottom and left title pieces are not scored.
                if (cluster.Count < 2 || ClusterMixesOppositeAxisTitles(cluster))
                    continue;

                double score = ScoreAxisTitleCluster(cluster, medianFontPt);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = cluster;
                }
            }

            if (best != null && best.Count >= 2)
                return OrderHorizontalFragments(best, medianFontPt);

            // No chain of two or more scored: keep pieces that read as a horizontal title, then,
            // failing that, every non-numeric piece that is not a vertical title.
            var fallback = sorted
                .Where(f => !FragmentLooksLikeVerticalAxisTitle(f)
                    && (AxisTitleLabelWordRegex.IsMatch(f.Text ?? string.Empty)
                        || (f.Text ?? string.Empty).IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0
                        || FragmentLooksLikeHorizontalAxisTitle(f)
                        || IsTitleLabelFragment(f, medianFontPt)))
                .ToList();

            if (fallback.Count >= 2 && !ClusterMixesOppositeAxisTitles(fallback))
                return fallback;

            return sorted
                .Where(f => !FragmentLooksLikeVerticalAxisTitle(f)
                    && !IsPureNumericAxisTickLabel(f.Text))
                .ToList();
        }

        /// <summary>When several colorbar ticks (-1…5) are stacked, take the lowest non-numeric row band.</summary>
        private static List<TextFragment> TakeLowestNonTickTextRow(IReadOnlyList<TextFragment> eligible)
        {
            if (eligible == null || eligible.Count < 2)
                return eligible?.ToList() ?? new List<TextFragment>();

            double medianH = Median(eligible.Select(f => f.Height).ToList());
            double band = Math.Max(medianH * 0.65, 8d);

            var groups = eligible
                .GroupBy(f => (long)Math.Floor((f.Top + f.Height) / band))
                .OrderByDescending(g => g.Key)
                .ToList();

            foreach (var g in groups)
            {
                var row = g.Where(f => !IsPureNumericAxisTickLabel(f.Text)).ToList();
                if (row.Count >= 2 && row.Count * 2 >= g.Count())
                    return row;
            }

            // No band qualifies: fall back to all non-numeric fragments.
            return eligible.Where(f => !IsPureNumericAxisTickLabel(f.Text)).ToList();
        }

        private static List<TextFragment> SelectLeftAxisTitleColumn(
            IReadOnlyList<TextFragment> fragments,
            double medianFontPt)
        {
            var eligible = fragments.Where(f =>
                    IsEligibleAxisTitlePiece(f, medianFontPt)
                    && !IsLikelyCrateOrRateAnnotation(f)
                    && !IsLikelyPlotInteriorAnnotation(f)
                    && !FragmentLooksLikeHorizontalAxisTitle(f)
                    && IsInVerticalAxisTitleMarginBand(f, fragments))
                .ToList();

            // Fewer than two candidates yields no column at all.
            if (eligible.Count < 2)
                return new List<TextFragment>();

            var verticalRotated = eligible.Where(f => IsVerticalRotation(f.Rotation)).ToList();
            if (verticalRotated.Count >= 2)
            {
                // Rotated pieces pin the column: anything whose centre lies within max(0.45 ×
                // median rotated width, 22 pt) of their median centre is kept, including unrotated
                // ones.
                double medianCx = Median(verticalRotated.Select(f => f.CenterX).ToList());
                double tol = Math.Max(Median(verticalRotated.Select(f => f.Width).ToList()) * 0.45, 22d);
                var aligned = eligible.Where(f => Math.Abs(f.CenterX - medianCx) <= tol).ToList();
                if (aligned.Count >= 2)
                    return aligned;
            }

            TryGetFragmentsBounds(eligible, out double left, out double _, out double right, out double _);
            double spanW = Math.Max(right - left, 1d);
            // Without that, keep pieces whose centre lies in the leftmost max(9% of the span, 36
            // pt); a span of 600 pt gives 54 pt.
            double maxLeft = left + Math.Max(spanW * 0.09, 36d);
            var leftBand = eligible.Where(f => f.Left + f.Width * 0.5 <= maxLeft).ToList();
            if (leftBand.Count < 2)
                return eligible;

            return leftBand;
        }

        private static List<TextFragment> OrderVerticalAxisTitleFragments(
            IReadOnlyList<TextFragment> cluster)
        {
            var list = (cluster ?? Array.Empty<TextFragment>())
                .Where(f => f != null)
                .ToList();
            if (list.Count <= 1)
                return list;

            int ccwCount = 0;
            int cwCount = 0;
            foreach (var f in list)
            {
                if (!IsVerticalRotation(f.Rotation))
                    continue;
                double r = NormalizeRotation(f.Rotation);
                // Near 270° the text reads bottom to top, so a majority (ties included) of such
                // pieces orders the column by descending Top; otherwise top to bottom.
                // Non-vertical pieces do not vote.
                if (Math.Abs(r - 270d) <= 22d)
                    ccwCount++;
                else if (Math.Abs(r - 90d) <= 22d)
                    cwCount++;
            }

            if (ccwCount > 0 && ccwCount >= cwCount)
            {
                return list
                    .OrderByDescending(f => f.Top)
                    .ThenBy(f => f.Left)
                    .ToList();
            }

            return list
                .OrderBy(f => f.Top)
                .ThenBy(f => f.Left)
                .ToList();
        }

        private static bool IsLikelyPlotInteriorAnnotation(TextFragment f)
        {
            if (f == null)
                return false;
            return IsLikelyPlotInteriorAnnotationText(f.Text);
        }

        private static bool IsLikelyPlotInteriorAnnotationText(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
                return false;

            if (PlotPeakLabelRegex.IsMatch(t))
                return true;

            if (Regex.IsMatch(t, @"^[DG]\d*$", RegexOptions.CultureInvariant))
                return true;

            // An equals sign with a digit, such as "ID/IG=1.2", is read as an in-plot note.
            if (t.IndexOf('=') >= 0 && Regex.IsMatch(t, @"\d", RegexOptions.CultureInvariant))
                return true;

            if (t.Equals("ID", StringComparison.OrdinalIgnoreCase)
                || t.Equals("IG", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
    }
}
