/*
 * Decides whether groups of text fragments taken from a chart graphic form an x-axis or y-axis
 * title that may be merged, and holds the PowerPoint shape and geometry helpers the merge uses.
 * The two cluster gates join the fragment texts with spaces, reject plot-interior annotations,
 * then apply horizontal-title or vertical-title rules according to the caller's flag; the import
 * gate adds stricter Raman-shift and cm-unit checks. Fragment-level tests feed the cluster tests,
 * and a whitespace-free compact form of each text is tested next to the spaced form.
 * TryMergeAxisTitlesByDeepBreakApart breaks a group into parts, runs the merge pipeline in import
 * scope and then general scope, and hands the parts back for regrouping. Rotation and bounds
 * helpers supply the geometry for these choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns whether a cluster may be merged as an axis title on the given orientation.
        /// Horizontal clusters pass unless the text reads as a vertical title with no horizontal
        /// keyword; vertical clusters must read as a vertical title and fail on any horizontal or
        /// Raman/shift cue that the vertical reading does not outweigh.
        /// </summary>
        private static bool ClusterPassesAxisTitleSafetyGate(
            IReadOnlyList<TextFragment> cluster,
            bool horizontal)
        {
            // A single fragment has nothing to merge with, so null and one-element clusters fail.
            if (cluster == null || cluster.Count < 2)
            {
                return false;
            }

            // One annotation-like fragment anywhere in the cluster rejects the whole cluster.
            if (cluster.Any(IsLikelyPlotInteriorAnnotation))
            {
                return false;
            }

            string combined = string.Join(" ", cluster.Select(f => (f.Text ?? string.Empty).Trim())
                .Where(x => x.Length > 0));
            // Annotation-like text is still allowed through when it also reads as a vertical
            // title.
            if (IsLikelyPlotInteriorAnnotationText(combined) && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }
            // Applies to both orientations: "Raman intensity (a.u.)" is 22 characters and passes
            // this check, while "Raman intensity (arb. units)" at 28 characters is rejected.
            if (combined.IndexOf("intensity", StringComparison.OrdinalIgnoreCase) >= 0
                && combined.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                && combined.Length > 24)
            {
                return false;
            }

            if (horizontal)
            {
                // Testing the compact form as well means spacing inside the text cannot hide a
                // horizontal keyword match.
                return !TextLooksLikeVerticalAxisTitleCombined(combined)
                       || HorizontalAxisTitleKeywordRegex.IsMatch(combined)
                       || HorizontalAxisTitleKeywordRegex.IsMatch(CompactAxisTitleText(combined));
            }

            // From here on only vertical clusters are handled.
            if (HorizontalAxisTitleKeywordRegex.IsMatch(combined) && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }

            // Both words need word boundaries, so "Ramanshift" written as one token matches
            // neither pattern, while "Raman shift" matches both.
            if (Regex.IsMatch(combined, @"\braman\b|\bshift\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }

            // Any vertical cluster that reaches this line is accepted only on the combined-text
            // vertical test; single-fragment cues are not consulted here.
            return TextLooksLikeVerticalAxisTitleCombined(combined);
        }

        /// <summary>
        /// Stricter gate for axis-title merge candidates collected during import.
        /// </summary>
        private static bool ClusterPassesImportAxisTitleGate(
            IReadOnlyList<TextFragment> cluster,
            bool horizontal)
        {
            // Null and single-fragment clusters fail, as in the safety gate.
            if (cluster == null || cluster.Count < 2)
            {
                return false;
            }

            if (cluster.Any(IsLikelyPlotInteriorAnnotation))
            {
                return false;
            }

            string combined = string.Join(" ", cluster.Select(f => (f.Text ?? string.Empty).Trim())
                .Where(x => x.Length > 0));
            // Computed once and reused by the horizontal keyword tests below.
            string compact = CompactAxisTitleText(combined);
            if (IsLikelyPlotInteriorAnnotationText(combined) && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }

            if (horizontal)
            {
                // A horizontal cluster whose text reads as a y-axis title is rejected unless a
                // horizontal keyword also appears, so a y-axis title is not pulled into the x-axis
                // row.
                if (TextLooksLikeVerticalAxisTitleCombined(combined)
                    && !HorizontalAxisTitleKeywordRegex.IsMatch(combined)
                    && !HorizontalAxisTitleKeywordRegex.IsMatch(compact))
                {
                    return false;
                }

                // Any horizontal keyword, or any single fragment that looks like an x-axis title
                // word such as "Raman", "cm" or "(cm", accepts the cluster immediately.
                if (HorizontalAxisTitleKeywordRegex.IsMatch(combined)
                    || HorizontalAxisTitleKeywordRegex.IsMatch(compact)
                    || cluster.Any(FragmentLooksLikeHorizontalAxisTitle))
                {
                    return true;
                }

                // Without a horizontal keyword, the cluster must still contain a "shift" or
                // "raman" substring to go on.
                bool hasRamanOrShift = combined.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0
                                       || combined.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                                       || cluster.Any(FragmentLooksLikeHorizontalAxisTitle);
                if (!hasRamanOrShift)
                {
                    return false;
                }

                // When the joined text lacks a standalone cm, at least one fragment must be a
                // unit, a lone parenthesis, an exponent such as "-1", or carry cm itself.
                if (!TextContainsStandaloneCmUnit(combined))
                {
                    return cluster.Any(f =>
                        IsUnitLikeFragment(f.Text)
                        || IsOpenParenOnly(f.Text)
                        || IsLikelyAxisExponentText(f.Text)
                        || IsCloseParenOnly(f.Text)
                        || TextContainsStandaloneCmUnit(f.Text));
                }

                return true;
            }

            // The vertical branch mirrors the safety gate, but its Raman test only matches "raman"
            // followed by optional whitespace and "shift".
            if (HorizontalAxisTitleKeywordRegex.IsMatch(combined) && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }

            // Unlike the safety gate, "Raman intensity" is not rejected here because "shift" does
            // not follow.
            if (Regex.IsMatch(combined, @"raman\s*shift", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && !TextLooksLikeVerticalAxisTitleCombined(combined))
            {
                return false;
            }

            // A vertical cluster needs the combined text to read vertical, one fragment to read
            // vertical, or both "a.u." and "intensity", as in "Intensity (a.u.)".
            if (!TextLooksLikeVerticalAxisTitleCombined(combined)
                && !cluster.Any(FragmentLooksLikeVerticalAxisTitle)
                && !(combined.IndexOf("a.u.", StringComparison.OrdinalIgnoreCase) >= 0
                     && combined.IndexOf("intensity", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Classifies one fragment as y-axis title text. Horizontal-looking fragments are rejected
        /// first, so a fragment never counts as both, which ClusterMixesOppositeAxisTitles depends
        /// on to find two distinct fragments.
        /// </summary>
        private static bool FragmentLooksLikeVerticalAxisTitle(TextFragment f)
        {
            if (f == null)
            {
                return false;
            }

            string text = (f.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            if (FragmentLooksLikeHorizontalAxisTitle(f))
            {
                return false;
            }

            // Complete voltage or potential titles are accepted before any keyword test.
            if (CompleteVoltageTitleRegex.IsMatch(text) || CompletePotentialTitleRegex.IsMatch(text))
            {
                return true;
            }

            string compact = CompactAxisTitleText(text);
            bool keywordHit = VerticalAxisTitleKeywordRegex.IsMatch(text) || VerticalAxisTitleKeywordRegex.IsMatch(compact);
            if (keywordHit)
            {
                return true;
            }

            // Text that begins with the whole word "voltage" or "potential" counts unless it
            // mentions capacity anywhere; "Potential / V" is accepted by this test, "Voltage vs.
            // capacity" is not.
            if (Regex.IsMatch(text, @"^(voltage|potential)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && text.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }

            // At this call the generic-phrase test needs at least four characters, one more than
            // the phrase helper's own minimum of three.
            if (text.Length >= 4 && LooksLikeGenericVerticalAxisTitlePhrase(text))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes whitespace between words by splitting on whitespace and joining the parts with
        /// no separator, so "V o l t a g e" becomes "Voltage" and "Raman shift" becomes
        /// "Ramanshift". Null or blank input gives an empty string.
        /// </summary>
        private static string CompactAxisTitleText(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return string.Empty;
            }

            // A null separator array makes Split break on any whitespace character, including tabs
            // and line breaks.
            string[] parts = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return t;
            }

            // For "V o l t" there are four parts, all single letters, which meets the threshold of
            // max(2, 4/2) = 2; either path joins the parts without spaces.
            int singleLetterCount = parts.Count(p => p.Length == 1);
            if (parts.Length >= 3 && singleLetterCount >= Math.Max(2, parts.Length / 2))
            {
                return string.Concat(parts);
            }

            return string.Join(string.Empty, parts);
        }

        /// <summary>
        /// Tests joined cluster text for a y-axis title. Text that is primarily horizontal is ruled
        /// out first; otherwise vertical keywords, complete voltage or potential titles, a generic
        /// phrase, "a.u." or a reference-electrode "vs" cue each accept it. Null or blank text
        /// gives false.
        /// </summary>
        private static bool TextLooksLikeVerticalAxisTitleCombined(string combined)
        {
            string t = (combined ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return false;
            }

            string compact = CompactAxisTitleText(t);
            if (IsPrimarilyHorizontalAxisTitleText(t, compact))
            {
                return false;
            }

            if (VerticalAxisTitleKeywordRegex.IsMatch(t)
                || VerticalAxisTitleKeywordRegex.IsMatch(compact)
                || CompletePotentialTitleRegex.IsMatch(t)
                || CompletePotentialTitleRegex.IsMatch(compact)
                || CompleteVoltageTitleRegex.IsMatch(t)
                || CompleteVoltageTitleRegex.IsMatch(compact))
            {
                return true;
            }

            if (LooksLikeGenericVerticalAxisTitlePhrase(t) || LooksLikeGenericVerticalAxisTitlePhrase(compact))
            {
                return true;
            }

            // "a.u." anywhere, as in "Intensity (a.u.)", is taken as a vertical cue.
            if (t.IndexOf("a.u.", StringComparison.OrdinalIgnoreCase) >= 0
                || compact.IndexOf("a.u.", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // For "E (Vvs Na+/Na)" the word-boundary tests fail because "vs" is glued to "V", but
            // the compact form "E(VvsNa+/Na)" holds both "vs" and "Na", so it is accepted. "K" is
            // matched case-sensitively, the other references ignore case.
            if (Regex.IsMatch(t, @"\bvs\.?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || Regex.IsMatch(compact, @"\bvs\.?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || compact.IndexOf("vs.", StringComparison.OrdinalIgnoreCase) >= 0
                || (compact.IndexOf("vs", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (compact.IndexOf("Na", StringComparison.OrdinalIgnoreCase) >= 0
                     || compact.IndexOf("Li", StringComparison.OrdinalIgnoreCase) >= 0
                     || compact.IndexOf("K", StringComparison.Ordinal) >= 0
                     || compact.IndexOf("SHE", StringComparison.OrdinalIgnoreCase) >= 0
                     || compact.IndexOf("RHE", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when a horizontal keyword matches in the spaced or compact form and no
        /// vertical keyword matches in either; a vertical keyword anywhere cancels the horizontal
        /// reading. Null arguments are treated as empty text.
        /// </summary>
        private static bool IsPrimarilyHorizontalAxisTitleText(string spaced, string compact)
        {
            bool horizSpaced = HorizontalAxisTitleKeywordRegex.IsMatch(spaced ?? string.Empty);
            bool horizCompact = HorizontalAxisTitleKeywordRegex.IsMatch(compact ?? string.Empty);
            if (!horizSpaced && !horizCompact)
            {
                return false;
            }

            bool vertSpaced = VerticalAxisTitleKeywordRegex.IsMatch(spaced ?? string.Empty);
            bool vertCompact = VerticalAxisTitleKeywordRegex.IsMatch(compact ?? string.Empty);
            return !vertSpaced && !vertCompact;
        }

        /// <summary>
        /// True for short English physics / EPR axis titles even when they are not in the keyword list.
        /// </summary>
        private static bool LooksLikeGenericVerticalAxisTitlePhrase(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Texts shorter than three characters, numeric tick labels and crate labels are
            // refused before any phrase test.
            if (t.Length < 3 || NumericTickRegex.IsMatch(t) || CrateLabelRegex.IsMatch(t))
            {
                return false;
            }

            // Annotation-like text is refused only when it is three characters or fewer; longer
            // annotation-like text still goes on to the phrase tests.
            if (IsLikelyPlotInteriorAnnotationText(t) && t.Length <= 3)
            {
                return false;
            }

            if (GenericAxisTitlePhraseRegex.IsMatch(t))
            {
                return true;
            }

            if (CompactLatinWordRegex.IsMatch(t))
            {
                return true;
            }

            // Needs at least three Latin letters or CJK ideographs (U+4E00–U+9FFF), then up to 40
            // of any characters, then a parenthesised part of 1 to 40 characters using ASCII or
            // full-width parentheses; "Field (mT)" and "Field（mT）" both match.
            if (Regex.IsMatch(t, @"[A-Za-z\u4e00-\u9fff]{3,}.{0,40}[\(\（][^\)\）]{1,40}[\)\）]", RegexOptions.CultureInvariant))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies one fragment as x-axis title text. Besides the keyword regex, the
        /// whole-fragment words "Specific", "Capacity", "Raman", "shift" and "cm" count regardless
        /// of case, so an x-axis title split into word fragments is recognised piece by piece.
        /// </summary>
        private static bool FragmentLooksLikeHorizontalAxisTitle(TextFragment f)
        {
            if (f == null)
            {
                return false;
            }

            string text = (f.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            if (HorizontalAxisTitleKeywordRegex.IsMatch(text))
            {
                return true;
            }

            if (text.Equals("Specific", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Capacity", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Raman", StringComparison.OrdinalIgnoreCase)
                || text.Equals("shift", StringComparison.OrdinalIgnoreCase)
                || text.Equals("cm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Both the ASCII and the full-width opening parenthesis are accepted before "cm", as
            // in "(cm-1)" or "（cm⁻¹）".
            if (text.StartsWith("(cm", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("（cm", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any "mAh" in the text gives false, so an areal capacity unit such as "mAh cm-2" does not
        /// count as a standalone cm.
        /// </summary>
        private static bool TextContainsStandaloneCmUnit(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0 || t.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Matches the whole word cm followed by a hyphen, minus sign or superscript minus
            // (optionally after spaces), a closing parenthesis, or a word boundary, or an opening
            // parenthesis followed by cm; "Raman shift (cm-1)" matches, "cmol" does not.
            return Regex.IsMatch(t, @"\bcm(?:\s*[-−⁻]|\s*\)|\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                   || Regex.IsMatch(t, @"\(\s*cm\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// True when the joined fragment text contains "raman" and "shift" in any case and neither
        /// "mAh" nor "capacity". Order and adjacency are not checked, so "shift ... Raman" also
        /// qualifies; an empty or null list gives false.
        /// </summary>
        private static bool IsRamanShiftHorizontalTitleContext(IReadOnlyList<TextFragment> fragments)
        {
            if (fragments == null || fragments.Count == 0)
            {
                return false;
            }

            string combined = string.Join(" ", fragments
                .Select(f => (f.Text ?? string.Empty).Trim())
                .Where(x => x.Length > 0));

            return combined.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                   && combined.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0
                   && combined.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) < 0
                   && combined.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// The band is the bottom 22% of the union of all fragment boxes, minus its leftmost 12% of
        /// width. For bounds 0..400 by 0..300, bandTop is 300 − 66 = 234 and bandLeft is 48, so a
        /// fragment centred at (200, 280) is inside and one centred at (30, 280) is not.
        /// </summary>
        private static bool IsInHorizontalAxisTitleBottomBand(
            TextFragment f,
            IReadOnlyList<TextFragment> allFragments)
        {
            if (f == null || !TryGetFragmentsBounds(allFragments, out var left, out var top, out var right, out var bottom))
            {
                return false;
            }

            double width = Math.Max(right - left, 1);
            double height = Math.Max(bottom - top, 1);
            double bandTop = bottom - height * 0.22;
            double bandLeft = left + width * 0.12;
            return f.CenterY >= bandTop && f.CenterX >= bandLeft;
        }

        /// <summary>
        /// True when one fragment reads as a vertical title and another as a horizontal title;
        /// because the vertical test rejects horizontal-looking fragments, these are always two
        /// different fragments.
        /// </summary>
        private static bool ClusterMixesOppositeAxisTitles(IReadOnlyList<TextFragment> cluster)
        {
            if (cluster == null || cluster.Count < 2)
            {
                return false;
            }

            bool hasVertical = cluster.Any(FragmentLooksLikeVerticalAxisTitle);
            bool hasHorizontal = cluster.Any(FragmentLooksLikeHorizontalAxisTitle);
            return hasVertical && hasHorizontal;
        }

        /// <summary>
        /// Detects tick numbers glued into merged title text. "Capacity100200" matches a letter
        /// followed by three or more digits, "12 Voltage" matches leading digits then a word, and
        /// "Voltage 10 20" matches a letter followed by two digit runs.
        /// </summary>
        private static bool MergedTextContainsAxisTickNumbers(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return false;
            }

            if (Regex.IsMatch(
                    t,
                    @"[A-Za-z][\d\.\,]{2,}[A-Za-z]|[A-Za-z][\d\.\,]{3,}|^\d+\s+[A-Za-z]|[A-Za-z]\s*\d{2,}\s*\d{2,}",
                    RegexOptions.CultureInvariant))
            {
                return true;
            }

            // Fallback for separated numbers: "E 10 / 20" fails the patterns above but has two
            // runs of at least two digits, so it is flagged. A single-digit exponent as in "cm-1"
            // does not count as a run.
            var digitRuns = Regex.Matches(t, @"\d{2,}", RegexOptions.CultureInvariant);
            return digitRuns.Count >= 2;
        }

        /// <summary>
        /// True when the text shows both a vertical cue (a keyword or "voltage") and a horizontal
        /// cue (a keyword, "capacity" or "specific"); "Voltage (V) Specific capacity" gives true.
        /// </summary>
        private static bool MergedTextMixesOppositeAxisTitles(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return false;
            }

            bool hasVertical = VerticalAxisTitleKeywordRegex.IsMatch(t)
                               || t.IndexOf("voltage", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasHorizontal = HorizontalAxisTitleKeywordRegex.IsMatch(t)
                                 || t.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0
                                 || t.IndexOf("specific", StringComparison.OrdinalIgnoreCase) >= 0;
            return hasVertical && hasHorizontal;
        }

        /// <summary>
        /// Computes the union box of the fragments, with right and bottom taken as Left + Width and
        /// Top + Height, skipping null entries. A null list returns false with the
        /// MaxValue/MinValue starting values left in the outputs; a list with no non-null fragment
        /// sets all outputs to zero and returns false.
        /// </summary>
        private static bool TryGetFragmentsBounds(
            IReadOnlyList<TextFragment> fragments,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            left = double.MaxValue;
            top = double.MaxValue;
            right = double.MinValue;
            bottom = double.MinValue;
            if (fragments == null)
            {
                return false;
            }

            bool any = false;
            foreach (var f in fragments)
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

                double r = f.Left + f.Width;
                double b = f.Top + f.Height;
                if (r > right)
                {
                    right = r;
                }

                if (b > bottom)
                {
                    bottom = b;
                }
            }

            if (!any)
            {
                left = top = right = bottom = 0;
                return false;
            }

            // A union with zero width or height also returns false, even though the outputs hold
            // its real edges.
            return right > left && bottom > top;
        }

        /// <summary>
        /// Returns true for fragments that must not join a horizontal title row. Null and
        /// vertical-looking fragments are always excluded; otherwise a fragment is excluded only
        /// when its horizontal centre lies in the leftmost 28% of the union width and its text
        /// carries a vertical cue.
        /// </summary>
        private static bool IsExcludedFromHorizontalAxisTitleRow(
            TextFragment f,
            IReadOnlyList<TextFragment> allFragments)
        {
            if (f == null)
            {
                return true;
            }

            if (FragmentLooksLikeVerticalAxisTitle(f))
            {
                return true;
            }

            if (!TryGetFragmentsBounds(allFragments, out var left, out var top, out var right, out _))
            {
                return false;
            }

            double plotWidth = right - left;
            // A union narrower than 12 units gives no usable left band, so nothing further is
            // excluded.
            if (plotWidth < 12)
            {
                return false;
            }

            // For left 0 and right 500 the band ends at 140; a fragment at left 100 with width 60
            // has centre 130 and lies inside it.
            double leftBand = left + plotWidth * 0.28;
            if (f.Left + f.Width * 0.5 > leftBand)
            {
                return false;
            }

            string text = (f.Text ?? string.Empty).Trim();
            // "Voltage (V)" is 11 characters and begins with "voltage", so the last test alone
            // would exclude it inside the band.
            if (VerticalAxisTitleKeywordRegex.IsMatch(text)
                || CompleteVoltageTitleRegex.IsMatch(text)
                || (text.Length <= 12
                    && Regex.IsMatch(text, @"^voltage", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Breaks a group into editable parts, merges axis-title fragments among them and returns
        /// the count the pipeline reports as written. Import scope runs first and general scope
        /// only when import wrote nothing; afterwards the merged shapes, or failing that the
        /// original parts, are grouped again.
        /// </summary>
        private static int TryMergeAxisTitlesByDeepBreakApart(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape group,
            AxisTitleMergeScope scope)
        {
            if (slide == null || group == null)
            {
                return 0;
            }

            // Fewer than two parts leaves nothing to merge, and no regrouping is attempted on this
            // path.
            var breakParts = EmfBreakApartService.BreakApartToEditableShapes(group);
            if (breakParts.Count < 2)
            {
                return 0;
            }

            var deepRoots = ToShapeList(breakParts);
            var targets = ResolveShapesByName(slide, CollectValidShapeNames(breakParts), deepRoots);
            var fragments = CollectTextFragmentsFromRoots(deepRoots);
            // With fewer than two title fragments for the scope the parts are handed back for
            // regrouping before returning zero.
            if (CountAxisTitleFragmentsForScope(breakParts, scope) < 2)
            {
                TryRegroupBrokenParts(slide, breakParts);
                return 0;
            }

            (var mergedViaBreak, int written) = ApplyMergePipeline(
                slide,
                targets,
                fragments,
                importScope: true,
                deepRoots,
                scope);
            if (written == 0)
            {
                (mergedViaBreak, written) = ApplyMergePipeline(
                    slide,
                    targets,
                    fragments,
                    importScope: false,
                    deepRoots,
                    scope);
            }

            // Unlike the regroup path, exceptions from this grouping call are not caught here and
            // reach the caller.
            if (written > 0 && mergedViaBreak.Count > 1)
            {
                ImageMiscService.TryGroupBrokenEmfPartsForFontSync(slide, mergedViaBreak);
            }
            else
            {
                TryRegroupBrokenParts(slide, mergedViaBreak.Count > 0 ? mergedViaBreak : breakParts);
            }

            return written;
        }

        /// <summary>
        /// Fewer than two parts leaves nothing to group. Any exception from grouping is swallowed
        /// so it never reaches the caller.
        /// </summary>
        private static void TryRegroupBrokenParts(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> parts)
        {
            if (slide == null || parts == null || parts.Count < 2)
            {
                return;
            }

            try
            {
                ImageMiscService.TryGroupBrokenEmfPartsForFontSync(slide, parts);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the one group that contains all the shapes, or null. A lone group shape is its
        /// own answer; otherwise the outermost parent group of each of the first 64 shapes must
        /// share one Id, so with 100 shapes only the first 64 are compared. A shape with no parent,
        /// a differing Id or a failing Id read gives null.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryGetSingleContainingGroup(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return null;
            }

            if (shapes.Count == 1 && IsGroupShape(shapes[0]))
            {
                return shapes[0];
            }

            Microsoft.Office.Interop.PowerPoint.Shape ancestor = null;
            int probe = Math.Min(shapes.Count, 64);
            for (int i = 0; i < probe; i++)
            {
                var parent = TryGetOutermostParentGroup(shapes[i]);
                if (parent == null)
                {
                    return null;
                }

                if (ancestor == null)
                {
                    ancestor = parent;
                    continue;
                }

                try
                {
                    if (ancestor.Id != parent.Id)
                    {
                        return null;
                    }
                }
                catch
                {
                    return null;
                }
            }

            return IsGroupShape(ancestor) ? ancestor : null;
        }

        /// <summary>
        /// Walks ParentGroup upward for at most 32 levels and returns the last non-null parent, or
        /// null for an ungrouped shape. A failing ParentGroup read stops the walk and keeps
        /// whatever was found so far.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryGetOutermostParentGroup(
            Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return null;
            }

            Microsoft.Office.Interop.PowerPoint.Shape outermost = null;
            try
            {
                Microsoft.Office.Interop.PowerPoint.Shape current = shape;
                for (int depth = 0; depth < 32; depth++)
                {
                    Microsoft.Office.Interop.PowerPoint.Shape parent = null;
                    try
                    {
                        parent = current.ParentGroup;
                    }
                    catch
                    {
                        break;
                    }

                    if (parent == null)
                    {
                        break;
                    }

                    outermost = parent;
                    current = parent;
                }
            }
            catch
            {
            }

            return outermost;
        }

        /// <summary>
        /// The children list is never null, even on failure. Only one level is ungrouped; nested
        /// groups remain groups among the children.
        /// </summary>
        private static bool TryUngroupOnce(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> children)
        {
            children = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (shape == null || !IsGroupShape(shape))
            {
                return false;
            }

            try
            {
                var range = shape.Ungroup();
                int count = range?.Count ?? 0;
                // PowerPoint ShapeRange indexing starts at 1, hence the loop bounds.
                for (int i = 1; i <= count; i++)
                {
                    children.Add(range[i]);
                }

                // An empty range counts as failure, as does any exception from Ungroup.
                return children.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsLikelyCrateLabel(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Blank text is refused before the regex is tried.
            return t.Length > 0 && CrateLabelRegex.IsMatch(t);
        }

        /// <summary>
        /// Decides whether a fragment may join an axis title. Ticks, numbers, annotations and crate
        /// or rate labels are rejected; purely alphabetic shards need a font size between 0.55 and
        /// 1.65 times the median, so for a 10 pt median that is 5.5 to 16.5 pt. Other pieces need a
        /// title, unit, charge, cm, parenthesis or exponent form, with no font bound at this level.
        /// </summary>
        private static bool IsEligibleAxisTitlePiece(TextFragment f, double medianFontPt)
        {
            if (f == null)
            {
                return false;
            }

            string text = (f.Text ?? string.Empty).Trim();
            if (text.Length == 0
                || IsLikelyTickOrPlotLabel(text)
                || IsPureNumericAxisTickLabel(text))
            {
                return false;
            }

            if (IsLikelyPlotInteriorAnnotationText(text))
            {
                return false;
            }

            if (IsLikelyCrateOrRateAnnotation(f))
            {
                return false;
            }

            if (IsAlphabeticTitleShard(text))
            {
                return f.FontSizePt >= medianFontPt * 0.55f && f.FontSizePt <= medianFontPt * 1.65f;
            }

            return IsTitleLabelFragment(f, medianFontPt)
                   || IsUnitLikeFragment(text)
                   || IsChargeOrReferenceTitleShard(text)
                   || TextContainsStandaloneCmUnit(text)
                   || IsOpenParenOnly(text)
                   || IsCloseParenOnly(text)
                   || IsLikelyAxisExponentText(text);
        }

        /// <summary>
        /// Accepts short shards of electrode-reference titles: a lone sign (ASCII plus or hyphen,
        /// full-width plus, minus sign, en dash), "/Li" style with one to four letters, "Li+"
        /// style, "V vs. Li" or "vs Na", or text up to 16 characters holding "vs." with at least
        /// two letters. Over 24 characters is refused.
        /// </summary>
        private static bool IsChargeOrReferenceTitleShard(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > 24)
            {
                return false;
            }

            if (t == "+" || t == "＋" || t == "-" || t == "−" || t == "–")
            {
                return true;
            }

            if (Regex.IsMatch(t, @"^/[A-Za-z]{1,4}$", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (Regex.IsMatch(t, @"^[A-Za-z]{1,3}\+$", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (Regex.IsMatch(t, @"^(V|E)?\s*vs\.?\s*[A-Za-z]{0,4}$|^vs\.?\s*[A-Za-z]{1,4}$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return true;
            }

            if ((t.IndexOf("vs.", StringComparison.OrdinalIgnoreCase) >= 0)
                && t.Length <= 16
                && t.Count(char.IsLetter) >= 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Up to 16 characters made only of letters, spaces, hyphens and the U+2212 minus sign;
        /// "Specific" qualifies, "Li+" and "g-1" do not.
        /// </summary>
        private static bool IsAlphabeticTitleShard(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > 16)
            {
                return false;
            }

            if (IsLikelyTickOrPlotLabel(t))
            {
                return false;
            }

            return t.All(c => char.IsLetter(c) || c == ' ' || c == '-' || c == '\u2212');
        }

        /// <summary>
        /// Blank text counts as corrupted, so it is never kept as a merged title.
        /// </summary>
        private static bool LooksLikeCorruptedAxisTitle(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return true;
            }

            if (CorruptedTitleDigitsRegex.IsMatch(t))
            {
                return true;
            }

            if (CrateLabelRegex.IsMatch(t))
            {
                return true;
            }

            // Flags a number followed by c or C as its own token, such as "0.5C" or "2 C".
            if (Regex.IsMatch(t, @"(?:^|\s)\d*\.?\d+\s*[cC](?:\s|$)", RegexOptions.CultureInvariant))
            {
                return true;
            }

            int open = t.IndexOf('(');
            int close = t.IndexOf(')');
            // A span of more than 18 characters between the first "(" and the first ")" after it
            // is treated as corrupted; a span of exactly 18 is not.
            if (open >= 0 && close > open && close - open > 18)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts exponent shards of up to six characters. Pure tick numbers and runs of two or
        /// more digits are excluded first, so "10" is never taken as an exponent, while the listed
        /// forms "-1", "⁻¹" and "g-1" are.
        /// </summary>
        private static bool IsLikelyAxisExponentText(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > 6)
            {
                return false;
            }

            if (IsPureNumericAxisTickLabel(t))
            {
                return false;
            }

            if (Regex.IsMatch(t, @"^\d{2,}$", RegexOptions.CultureInvariant))
            {
                return false;
            }

            if (ExponentTextRegex.IsMatch(t))
            {
                return true;
            }

            return t == "-1"
                   || t == "−1"
                   || t == "⁻¹"
                   || t == "⁻1"
                   || t.Equals("g-1", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("g−1", StringComparison.OrdinalIgnoreCase);
        }

        private static double NormalizeRotation(double degrees)
        {
            // The C# remainder keeps the sign of the dividend, so −90 % 360 is −90 and the
            // correction below gives 270; 450 becomes 90.
            double r = degrees % 360.0;
            if (r < 0)
            {
                r += 360.0;
            }

            return r;
        }

        /// <summary>
        /// Within 22 degrees of 0/360 or of 180 after normalising; 200 is 20 from 180 and counts,
        /// −15 normalises to 345 and counts.
        /// </summary>
        private static bool IsHorizontalRotation(double rotation)
        {
            double r = NormalizeRotation(rotation);
            return r <= 22 || r >= 338 || Math.Abs(r - 180.0) <= 22;
        }

        /// <summary>
        /// Everything not vertical counts, so 45 degrees is horizontal-like here though
        /// IsHorizontalRotation(45) is false.
        /// </summary>
        private static bool IsAxisTitleHorizontalLikeRotation(double rotation)
        {
            return !IsVerticalRotation(rotation);
        }

        /// <summary>
        /// Tolerance is 22 degrees around 90 and 270, applied to the value as passed without
        /// normalising; 250 is 20 from 270 and counts as vertical.
        /// </summary>
        private static bool IsVerticalRotation(double rotation)
        {
            return Math.Abs(rotation - 90.0) <= 22 || Math.Abs(rotation - 270.0) <= 22;
        }

        /// <summary>
        /// Computes the union box of the shapes from Left, Top, Width and Height as floats. Shapes
        /// whose properties throw are skipped; when no shape contributes or the union has zero
        /// width or height the result is false, and with no contributing shape the outputs keep
        /// their MaxValue/MinValue starting values.
        /// </summary>
        private static bool TryGetBounds(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            left = double.MaxValue;
            top = double.MaxValue;
            right = double.MinValue;
            bottom = double.MinValue;

            foreach (var shape in shapes)
            {
                try
                {
                    float l = shape.Left;
                    float t = shape.Top;
                    float r = l + shape.Width;
                    float b = t + shape.Height;
                    if (l < left)
                    {
                        left = l;
                    }

                    if (t < top)
                    {
                        top = t;
                    }

                    if (r > right)
                    {
                        right = r;
                    }

                    if (b > bottom)
                    {
                        bottom = b;
                    }
                }
                catch
                {
                }
            }

            if (right <= left || bottom <= top)
            {
                return false;
            }

            return true;
        }
    }
}
