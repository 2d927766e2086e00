/*
 * Rebuilds one axis title from per-character text fragments by joining them in reading order and
 * writing the result into a single existing shape. TrySimpleConcatMergedTextShape orders the
 * cluster, drops annotations, tick numbers and redundant brackets, and joins the pieces with
 * spaces chosen by NeedsSpaceBetween. It checks the joined text, then resolves an anchor shape and
 * writes either per-fragment segments or the plain text into it. Finally it recentres and tags the
 * shape. NormalizeUnitsBeforeLabel and FixExponentInsideParentheses rewrite unit text so that
 * units follow the label in brackets and exponents stay inside those brackets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointTable = Microsoft.Office.Interop.PowerPoint.Table;

namespace EVNERIA.Services
{
    /// <summary>
    /// 合并 Origin 等图表导出的轴标题碎片（逐字符形状）。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Moves a bracketed units group that comes before the label to after it, using group 1 as
        /// units, group 2 as label and optional group 3 as extra units. If the regex fails or the
        /// label is empty, the input is returned untouched.
        /// </summary>
        private static string NormalizeUnitsBeforeLabel(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var match = UnitsParenBeforeLabelRegex.Match(text.Trim());
            if (!match.Success)
                return text;

            var label = match.Groups[2].Value.Trim();
            if (label.Length == 0)
                return text;

            var units = match.Groups[1].Value.Trim();
            var unitsTail = match.Groups[3].Success ? match.Groups[3].Value.Trim() : string.Empty;
            if (unitsTail.Length > 0)
                units += unitsTail;

            units = MahExponentBeforeGRegex.Replace(units, "mAh g$1");
            // The units are wrapped in brackets so the bracket-anchored patterns of
            // FixExponentInsideParentheses can match. The wrapper is stripped again so the
            // returned text has exactly one pair around the units.
            units = FixExponentInsideParentheses("(" + units + ")");
            if (units.StartsWith("(", StringComparison.Ordinal) && units.EndsWith(")", StringComparison.Ordinal))
                units = units.Substring(1, units.Length - 2);

            return label + " (" + units + ")";
        }

        private static string FixExponentInsideParentheses(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Rebuilds each match as "(" + inner + marker + power. If the trailing text in group 4
            // already contains ")", it is kept as it is; otherwise a ")" is supplied right after
            // the power, so the exponent ends up inside the bracket.
            var withExponent = ParenThenExponentRegex.Replace(text, m =>
            {
                var inner = m.Groups[1].Value.TrimEnd();
                var marker = m.Groups[2].Value;
                var power = m.Groups[3].Value;
                var rest = m.Groups[4].Value ?? string.Empty;
                if (rest.Contains(")"))
                    return "(" + inner + marker + power + rest;
                return "(" + inner + marker + power + ")";
            });

            // This second pass handles a Unicode superscript captured in group 2 the same way,
            // placing it just before the closing bracket.
            return ParenThenUnicodeSupRegex.Replace(withExponent,
                m => "(" + m.Groups[1].Value.TrimEnd() + m.Groups[2].Value + ")");
        }

        /// <summary>
        /// Decides whether a space goes between two joined pieces. The order of checks matters. An
        /// existing space means none is added. A letter or digit before an opening bracket gets
        /// one, so "Voltage" + "(V)" becomes "Voltage (V)". Brackets, dashes and exponent text then
        /// suppress a space. Otherwise a space is added only between two letters or digits, so
        /// "Specific" + "capacity" gets one but "V" + "/" does not.
        /// </summary>
        private static bool NeedsSpaceBetween(string previous, string next)
        {
            if (string.IsNullOrEmpty(previous) || string.IsNullOrEmpty(next))
                return false;

            char lastCh = previous[previous.Length - 1];
            char nextCh = next[0];

            if (lastCh == ' ' || nextCh == ' ')
                return false;

            if (char.IsLetterOrDigit(lastCh) && (nextCh == '(' || nextCh == '（'))
                return true;

            if (lastCh == '(' || nextCh == ')' || nextCh == '）' || nextCh == '-' || nextCh == '−')
                return false;

            if (ExponentTextRegex.IsMatch(next.Trim()))
                return false;

            return char.IsLetterOrDigit(lastCh) && char.IsLetterOrDigit(nextCh);
        }

        private static bool TrySimpleConcatMergedTextShape(
            Slide slide,
            IReadOnlyList<TextFragment> cluster,
            bool horizontal,
            IReadOnlyList<PowerPointShape> searchRoots,
            ShapeLookupMap shapeMap,
            out PowerPointShape merged,
            out string anchorName)
        {
            merged = null;
            anchorName = null;
            if (slide == null || cluster == null || cluster.Count < 2)
                return false;

            // The median font size is shared by anchor picking and segment building, so that a few
            // outlying fragment sizes do not skew either.
            double medianFontPt = Median(cluster.Select(f => f.FontSize).ToList());
            // Horizontal titles read left to right, with ties broken by top. Vertical titles use
            // their own ordering helper.
            List<TextFragment> orderedRaw = horizontal
                ? cluster.OrderBy(f => f.Left).ThenBy(f => f.Top).ToList()
                : OrderVerticalAxisTitleFragments(cluster);

            anchorName = PickMergeAnchorShapeName(orderedRaw, medianFontPt);
            if (string.IsNullOrEmpty(anchorName))
                return false;

            var sb = new StringBuilder();
            string prev = null;
            TextFragment prevFrag = null;
            foreach (var frag in orderedRaw)
            {
                var t = (frag.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                    continue;

                if (IsLikelyCrateOrRateAnnotation(frag))
                    continue;

                if (IsPureNumericAxisTickLabel(t))
                    continue;

                // A lone "(" is dropped when nothing has been written yet, when the text already
                // ends with "(", or when the next non-blank fragment starts with "(" or "（". This
                // keeps the result from getting doubled brackets.
                if (IsOpenParenOnly(t))
                {
                    var soFar = sb.ToString();
                    if (soFar.Length == 0 || soFar[soFar.Length - 1] == '(')
                        continue;

                    var firstAfter = orderedRaw
                        .SkipWhile(x => !ReferenceEquals(x, frag))
                        .Skip(1)
                        .Select(x => x.Text)
                        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    if (firstAfter != null
                        && (firstAfter.StartsWith("(")
                            || firstAfter.StartsWith("（")))
                        continue;
                }

                // A lone ")" is skipped when the text already ends with one.
                if (IsCloseParenOnly(t) && sb.ToString().TrimEnd().EndsWith(")", StringComparison.Ordinal))
                    continue;

                if (sb.Length > 0)
                {
                    // The space test runs only when the two fragments are not meant to be joined
                    // tightly. For the very first fragment nothing is added.
                    if (prevFrag == null
                        || !ShouldJoinFragmentsWithoutSpace(prevFrag, frag))
                    {
                        if (NeedsSpaceBetween(prev, t))
                            sb.Append(' ');
                    }
                }
                sb.Append(t);
                prev = t;
                prevFrag = frag;
            }

            var candidate = FinalizeAxisTitleText(sb.ToString());
            // Text shorter than two characters or with no letter is taken to be no title, for
            // example "10" or "()".
            if (candidate.Length < 2 || !candidate.Any(char.IsLetter))
                return false;

            // Text that looks corrupted is still accepted if it contains a known label word or
            // "mAh".
            if (LooksLikeCorruptedAxisTitle(candidate)
                && !AxisTitleLabelWordRegex.IsMatch(candidate)
                && candidate.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            if (horizontal && MergedTextMixesOppositeAxisTitles(candidate))
                return false;

            if (MergedTextContainsAxisTickNumbers(candidate))
                return false;

            // The anchor is the fragment whose ShapeName matches anchorName, ignoring case.
            // Failing that, the fragment with the longest text is used.
            var captureKey = anchorName;
            var startFrag = orderedRaw.FirstOrDefault(f =>
                string.Equals(f.ShapeName, captureKey, StringComparison.OrdinalIgnoreCase));
            if (startFrag == null)
            {
                startFrag = orderedRaw
                    .OrderByDescending(f => (f.Text ?? string.Empty).Length)
                    .FirstOrDefault();
            }

            var startRef = startFrag;
            try
            {
                merged = ResolveShapeForFragment(slide, searchRoots, shapeMap, startRef);
                if (merged == null)
                    merged = TryFindShapeByName(slide, searchRoots, anchorName);
                if (merged == null)
                    return false;

                var tr0 = merged.TextFrame.TextRange;
                var startText = tr0.Text as string ?? string.Empty;
                // Sizing settings are tried separately so that a shape which rejects them does not
                // stop the merge.
                try
                {
                    merged.TextFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
                    merged.TextFrame.WordWrap = MsoTriState.msoFalse;
                }
                catch { }
                // When segments exist they are written with their own formatting and then
                // finalised. The font profile is captured before Text is reassigned and is
                // reapplied afterwards, and exponent runs are superscripted again.
                var segments = BuildMergeSegments(orderedRaw, medianFontPt);
                if (segments.Count > 0)
                {
                    WriteSegmentsIntoTextRange(slide, tr0, segments, searchRoots, shapeMap);
                    var afterSegments = (tr0.Text as string ?? string.Empty).Trim();
                    var final = FinalizeAxisTitleText(afterSegments);
                    if (!string.IsNullOrEmpty(final) && !string.Equals(final, afterSegments, StringComparison.Ordinal))
                    {
                        var fontCapture = CaptureFontProfileFromTextRange(tr0);
                        tr0.Text = final;
                        ApplyFontProfile(tr0, fontCapture);
                        ApplySuperscriptToExponentRuns(tr0, final);
                    }
                }
                else if (!TryWriteTextToShape(merged, candidate, startText, startRef))
                {
                    // If the plain-text write fails, both outputs are cleared so the caller sees
                    // no merged shape.
                    merged = null;
                    anchorName = null;
                    return false;
                }

                // Repositioning and tagging happen only after the text was written successfully.
                TryRepositionMergedAxisTitleToClusterCenter(merged, orderedRaw, horizontal);
                TryAddOriginAxisTitleTag(merged, horizontal);
                return true;
            }
            catch
            {
                // Any exception while editing the shape also clears both outputs and reports
                // failure.
                merged = null;
                anchorName = null;
                return false;
            }
        }
    }
}
