/*
 * Restyles a merged axis title by finding each OCR text fragment inside the final title string and
 * copying that fragment's font name and bold setting onto the matching characters. Fragments are
 * first put in reading order, and tick numbers and exponent-like pieces are skipped. Each
 * remaining piece is searched only after the end of the previous match, so pieces must appear in
 * the text in the same order. IndexOfFragmentPiece finds a start index even when whitespace
 * differs, and FragmentPieceSpanLength turns it into a length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Tesseract;
using PPShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PPSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static bool TryApplyFragmentFontsByOrderedPieces(
            dynamic textRange,
            string finalText,
            IReadOnlyList<TextFragment> orderedFragments,
            Dictionary<string, FontProfile> fontByShape,
            bool horizontal,
            double medianFontPt)
        {
            // Any missing input means nothing can be matched, so the caller gets false and the
            // text is left as it is.
            if (textRange == null || string.IsNullOrEmpty(finalText) || orderedFragments == null || orderedFragments.Count == 0 || fontByShape == null || fontByShape.Count == 0)
            {
                return false;
            }

            var ordered = horizontal
                ? OrderHorizontalFragments(orderedFragments, medianFontPt)
                : OrderVerticalAxisTitleFragments(orderedFragments);
            var successParts = 0;
            var searchFrom = 0;
            foreach (var f in ordered)
            {
                var piece = (f.Text ?? string.Empty).Trim();
                if (piece.Length == 0) continue;
                if (IsPureNumericAxisTickLabel(piece) || IsLikelyCrateOrRateAnnotation(f) || IsLikelyAxisExponentText(piece) || IsExponentFragment(f, medianFontPt))
                {
                    // 数值刻度 / 10^n：保持 Origin 的原始导出样式，绝不影响。
                    continue;
                }
                // A fragment whose shape has no recorded font profile is skipped, and the search
                // position does not move.
                if (!fontByShape.TryGetValue(f.ShapeName, out var prof) || prof == null)
                    continue;
                var idx = IndexOfFragmentPiece(finalText, piece, searchFrom);
                if (idx < 0) continue;
                // The span is capped to the characters left after idx. A found idx is below
                // finalText.Length, so the cap is at least 1.
                var len = Math.Min(FragmentPieceSpanLength(finalText, idx, piece), Math.Max(1, finalText.Length - idx));
                try
                {
                    // Characters takes a 1-based start, hence idx + 1.
                    var seg = textRange.Characters(idx + 1, len);
                    ApplyFontProfileNameBoldOnly(seg, prof);
                    successParts++;
                    // Moving the search past this span stops later pieces from matching the same
                    // or earlier text.
                    searchFrom = idx + len;
                }
                catch
                {
                    /* 行内轴轨仅一块连续 Run 时，按顺序切片失败則保持原样 */
                }
            }

            // 纵轴「质量中心速度」类：仍可能出现 2+，或 1 块但与 Origin 合一起的多（与 Origin 切分不一致）
            return successParts >= 2 || (successParts >= 1 && ordered.Count <= 2);
        }

        /// <summary>
        /// On a case-insensitive exact match the span is the needle's length. Otherwise the walk
        /// stops once it has seen as many non-whitespace characters as the needle has. For haystack
        /// "a b c", idx 0 and needle "abc", it passes a, space, b, space, c and returns 5.
        /// </summary>
        private static int FragmentPieceSpanLength(string haystack, int idx, string needle)
        {
            if (idx + needle.Length <= haystack.Length
                && string.Compare(haystack, idx, needle, 0, needle.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return needle.Length;
            }

            var want = needle.Count(c => !char.IsWhiteSpace(c));
            var ri = idx;
            var seen = 0;
            while (ri < haystack.Length && seen < want)
            {
                if (!char.IsWhiteSpace(haystack[ri]))
                {
                    seen++;
                }

                ri++;
            }

            return ri - idx;
        }

        /// <summary>
        /// A case-insensitive exact search is tried first. Otherwise both strings have their
        /// whitespace removed, and the match position in the compact text is mapped back to a
        /// haystack index.
        /// </summary>
        private static int IndexOfFragmentPiece(string haystack, string needle, int start)
        {
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle) || start >= haystack.Length)
            {
                return -1;
            }

            var exact = haystack.IndexOf(needle, start, StringComparison.OrdinalIgnoreCase);
            if (exact >= 0)
            {
                return exact;
            }

            // OCR 可能在 PPT 行内标题里给「质量中心 ··」多插了空格；按紧凑串回到原 haystack 下标
            var compHay = Regex.Replace(haystack.Substring(start), @"\s+", string.Empty);
            var compNee = Regex.Replace(needle, @"\s+", string.Empty);
            if (compNee.Length == 0)
            {
                return -1;
            }

            var g = compHay.IndexOf(compNee, StringComparison.OrdinalIgnoreCase);
            if (g < 0)
            {
                return -1;
            }

            // The walk steps over g non-whitespace characters from start, then skips whitespace to
            // land on the match's first character. For haystack "x a b" and needle "ab", the
            // compact text "xab" gives g = 1. The walk passes x, and skipping the space returns 2.
            var ri = start;
            var seen = 0;
            while (ri < haystack.Length && seen < g)
            {
                if (!char.IsWhiteSpace(haystack[ri]))
                {
                    seen++;
                }

                ri++;
            }

            while (ri < haystack.Length && char.IsWhiteSpace(haystack[ri]))
            {
                ri++;
            }

            return ri;
        }
    }
}
