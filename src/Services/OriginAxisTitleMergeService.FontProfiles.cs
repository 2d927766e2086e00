/*
 * Picks the font size and font profiles used when axis titles are merged from text fragments on
 * PowerPoint slides. The canonical title size comes from a captured profile if there is one.
 * Otherwise it is the median size of the title-like fragments, then the opposite axis's size, then
 * the overall median. The exponent font is the smallest-size profile found across a cluster's
 * shapes. A primary font-source fragment is chosen by how close its size is to the cluster median,
 * and a separate score ranks fragments by how much they look like a title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
  internal static partial class OriginAxisTitleMergeService
    {
        private static float ResolveCanonicalAxisTitleBodySize(
            IReadOnlyList<TextFragment> pool,
            Dictionary<string, FontProfile> fontByShape,
            double medianFontPt,
            FontProfile captured = null,
            FontProfile oppositeAxis = null)
        {
            // A captured size above 0.5 wins outright; the 0.5 threshold treats zero or near-zero
            // sizes as unset.
            if (captured != null && captured.Size > 0.5f) return captured.Size;

            var sizes = new List<float>();
            foreach (TextFragment frag in pool ?? Array.Empty<TextFragment>())
            {
                if (frag == null || string.IsNullOrEmpty(frag.ShapeName) || IsLikelyPlotInteriorAnnotation(frag))
                    continue;

                string text = (frag.Text ?? string.Empty).Trim();
                // Tick numbers, exponents, lone parentheses and charge or reference shards are
                // skipped so they cannot pull the median away from the real title text.
                if (text.Length == 0
                    || IsPureNumericAxisTickLabel(text)
                    || IsLikelyAxisExponentText(text)
                    || IsExponentFragment(frag, medianFontPt)
                    || IsOpenParenOnly(text)
                    || IsCloseParenOnly(text)
                    || IsChargeOrReferenceTitleShard(text))
                    continue;

                // A fragment counts if any one of these tests passes, including a plain
                // case-insensitive "a.u." substring.
                bool titleLike = IsTitleLabelFragment(frag, medianFontPt)
                                 || FragmentLooksLikeVerticalAxisTitle(frag)
                                 || FragmentLooksLikeHorizontalAxisTitle(frag)
                                 || VerticalAxisTitleKeywordRegex.IsMatch(text)
                                 || HorizontalAxisTitleKeywordRegex.IsMatch(text)
                                 || text.IndexOf("a.u.", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!titleLike) continue;

                // A valid per-shape profile size overrides the fragment's own size, so every
                // fragment from the same shape reports one consistent size.
                float size = frag.FontSizePt;
                if (fontByShape != null
                    && fontByShape.TryGetValue(frag.ShapeName, out FontProfile profile)
                    && profile != null
                    && profile.Size > 0.5f)
                    size = profile.Size;

                if (size > 0.5f) sizes.Add(size);
            }

            // When no title-like fragment is found, the opposite axis's size is used if it is
            // valid, and the slide-wide median is the last resort.
            if (sizes.Count == 0) return oppositeAxis != null && oppositeAxis.Size > 0.5f ? oppositeAxis.Size : (float)medianFontPt;
            return (float)Median(sizes.Select(s => (double)s).ToList());
        }

        /// <summary>
        /// Creates a new instance holding these six properties, so edits to the result do not
        /// change the source; a null source gives null.
        /// </summary>
        private static FontProfile CloneFontProfile(FontProfile source)
        {
            if (source == null) return null;
            return new FontProfile
            {
                Name = source.Name,
                Size = source.Size,
                Bold = source.Bold,
                Italic = source.Italic,
                ColorRgb = source.ColorRgb,
                Superscript = source.Superscript
            };
        }

        private static TextFragment PickPrimaryFontSourceFragment(IReadOnlyList<TextFragment> cluster, double medianFontPt)
        {
            // Exponent fragments are excluded first; if that leaves nothing, the fallback below
            // takes every fragment with a usable size.
            List<TextFragment> candidates = (cluster ?? Array.Empty<TextFragment>())
                .Where(f => f != null && f.FontSizePt > 0.5f)
                .Where(f => !IsExponentFragment(f, medianFontPt))
                .ToList();
            if (candidates.Count == 0)
            {
                candidates = (cluster ?? Array.Empty<TextFragment>())
                    .Where(f => f != null && f.FontSizePt > 0.5f)
                    .ToList();
            }
            if (candidates.Count == 0) return null;

            double medianSize = Median(candidates.Select(f => (double)f.FontSizePt).ToList());
            // Candidates are sorted by distance from the median, then title-like before not (true
            // sorts first when descending), then by longer trimmed text, then by smaller size. For
            // example, with a median of 12, a 12pt fragment beats a 12.5pt one.
            return candidates
                .OrderBy(f => Math.Abs(f.FontSizePt - medianSize))
                .ThenByDescending(f => IsTitleLabelFragment(f, medianFontPt))
                .ThenByDescending(f => (f.Text ?? string.Empty).Trim().Length)
                .ThenBy(f => (double)f.FontSizePt)
                .FirstOrDefault();
        }

        private static FontProfile CaptureExponentFontProfileFromCluster(
            Slide slide,
            IReadOnlyList<TextFragment> cluster,
            double medianFontPt,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            FontProfile best = null;
            // Starting at float.MaxValue lets the first valid profile win, and after that only a
            // strictly smaller size replaces it.
            float bestSize = float.MaxValue;
            foreach (TextFragment frag in cluster ?? Array.Empty<TextFragment>())
            {
                if (frag == null || string.IsNullOrEmpty(frag.ShapeName)) continue;

                Shape shape = ResolveShapeForFragment(slide, searchRoots, shapeMap, frag)
                              ?? TryFindShapeByName(slide, searchRoots, frag.ShapeName);
                if (shape == null) continue;

                string text = frag.Text ?? string.Empty;
                // The token-level capture is tried first. The whole text range is read only when
                // the fragment looks like an exponent or unit, so plain title text never supplies
                // the exponent font.
                FontProfile profile = CaptureExponentFontFromShapeText(shape, text);
                if (profile == null
                    && (IsExponentFragment(frag, medianFontPt)
                        || IsLikelyAxisExponentText(text)
                        || TextContainsStandaloneCmUnit(text)
                        || text.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf('⁻') >= 0
                        || text.IndexOf('¹') >= 0))
                {
                    try
                    {
                        profile = CaptureFontProfileFromTextRange(shape.TextFrame.TextRange);
                    }
                    catch { }
                }

                // Sizes of 0.1 or less are ignored as unread values.
                if (profile != null && !(profile.Size <= 0.1f) && profile.Size < bestSize)
                {
                    bestSize = profile.Size;
                    best = profile;
                }
            }
            return best;
        }

        private static FontProfile CaptureExponentFontFromShapeText(Shape shape, string text)
        {
            if (shape == null || string.IsNullOrEmpty(text)) return null;

            try
            {
                dynamic range = shape.TextFrame.TextRange;
                // Tokens are tried in this order and the first one that captures successfully
                // returns; a failed capture moves on to the next token.
                foreach (string token in new[] { "⁻¹", "−1", "-1" })
                {
                    int idx = text.IndexOf(token, StringComparison.Ordinal);
                    if (idx < 0) continue;
                    try
                    {
                        // IndexOf is zero-based while Characters starts at 1, hence the +1.
                        dynamic sub = range.Characters(idx + 1, token.Length);
                        return CaptureFontProfileFromTextRange(sub);
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only "Superscript" is read; any other name, a null font or a failed read gives 0.
        /// </summary>
        private static int TryReadTriState(dynamic font, string propertyName)
        {
            if (font == null) return 0;
            try
            {
                if (propertyName == "Superscript")
                    return (int)font.Superscript;
            }
            catch { }
            return 0;
        }

        private static double PickDominantFontSourceScore(TextFragment f, double medianFontPt)
        {
            string text = (f?.Text ?? string.Empty).Trim();
            // Letters weigh ten times as much as length: "Voltage (V)" scores 8×10 + 11 = 91
            // before any bonuses.
            double score = text.Count(char.IsLetter) * 10d + text.Length;
            if (IsTitleLabelFragment(f, medianFontPt)) score += 120d;
            if (FragmentLooksLikeHorizontalAxisTitle(f) || FragmentLooksLikeVerticalAxisTitle(f)) score += 60d;
            if (AxisTitleLabelWordRegex.IsMatch(text)) score += 40d;
            // Exponent-looking text is penalised so that descriptive title text outranks it.
            if (IsExponentFragment(f, medianFontPt) || IsLikelyAxisExponentText(text)) score -= 80d;
            return score;
        }
    }
}
