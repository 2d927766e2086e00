/*
 * Helpers for turning Origin-exported text fragments on a PowerPoint slide into whole axis titles.
 * They find the left column of numeric y-axis tick labels and judge whether a text already reads
 * as a complete potential or voltage title. They test whether a stray "+" fragment lies near a
 * vertical title, add a missing "+" after an ion symbol, and fold nearby exponent fragments into a
 * merged title shape. The methods share no state; the exponent helper reports the stripped
 * exponent font through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Analysis Report (Origin) 画布：轴标题常拆成多个小文本框，此处按版式合并为一段轴标题。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// 图表轴数字标签：常被 Origin 拆成无小数点的 0…8，其单位 px 远大于竖排标题碎片，易误判为「竖排轴标题」而跳过电位合并。
        /// </summary>
        private static bool TryGetLeftVerticalTickColumn(
            IReadOnlyList<TextFragment> fragments,
            out List<double> tickYs,
            out double tickLeft)
        {
            tickYs = new List<double>();
            tickLeft = double.NaN;
            if (fragments == null || fragments.Count == 0)
                return false;

            if (!TryGetFragmentsBounds(fragments, out double fl, out double ft, out double fr, out double fb))
                return false;

            // Width and height are floored at 1 so the percentage bands below stay positive even
            // for degenerate bounds.
            double fw = Math.Max(fr - fl, 1);
            double fh = Math.Max(fb - ft, 1);
            // Labels in the bottom 16% of the fragment area are dropped, which keeps x-axis tick
            // numbers out of the column search; for fh = 500 the cutoff is fb - 80.
            double bottomBand = fb - fh * 0.16;

            var numeric = fragments
                .Where(f => f != null && IsPureNumericAxisTickLabel(f.Text))
                .Where(f => f.CenterY <= bottomBand && f.CenterY >= ft + fh * 0.01)
                .OrderBy(f => f.CenterX)
                .ToList();

            if (numeric.Count < 2)
                return false;

            // When at least two labels contain a decimal point, only those are kept, so decimal
            // tick values win over stray integer fragments.
            var decimalLike = numeric
                .Where(f => (f.Text ?? string.Empty).IndexOf('.') >= 0)
                .ToList();
            if (decimalLike.Count >= 2)
                numeric = decimalLike;

            // Fragments are grouped left to right, and each one joins a column while its CenterX
            // is within colBand of that column's first fragment. For fw = 1000, colBand = max(28,
            // 40) = 40. Single-fragment groups are discarded.
            double colBand = Math.Max(28, fw * 0.04);
            var columns = new List<List<TextFragment>>();
            for (int i = 0, j; i < numeric.Count; i = j)
            {
                var col = new List<TextFragment> { numeric[i] };
                j = i + 1;
                while (j < numeric.Count && numeric[j].CenterX - col[0].CenterX <= colBand)
                {
                    col.Add(numeric[j]);
                    j++;
                }
                if (col.Count >= 2)
                    columns.Add(col);
            }

            if (columns.Count == 0)
                return false;

            // Prefers the column with the largest vertical spread, then the leftmost one, then the
            // one with the most labels.
            var col0 = columns
                .OrderByDescending(c => c.Max(f => f.CenterY) - c.Min(f => f.CenterY))
                .ThenBy(c => c.Min(f => f.CenterX))
                .ThenByDescending(c => c.Count)
                .First();

            double colW = col0.Max(f => f.CenterY) - col0.Min(f => f.CenterY);
            // If the chosen column sits beyond the left 35% of the area, or spans under a quarter
            // of the height, a column inside the left 35% replaces it when one exists.
            if (col0.Average(f => f.CenterX) > fl + fw * 0.35 || colW < fh * 0.25)
            {
                var anchored = columns
                    .Where(c => c.Average(f => f.CenterX) <= fl + fw * 0.35)
                    .OrderByDescending(c => c.Max(f => f.CenterY) - c.Min(f => f.CenterY))
                    .ThenByDescending(c => c.Count)
                    .FirstOrDefault();
                if (anchored != null && anchored.Count >= 2)
                    col0 = anchored;
            }

            tickYs = col0.Select(f => f.CenterY).ToList();
            // tickLeft is the smallest Left edge in the column, not its center.
            tickLeft = col0.Min(f => f.Left);
            return tickYs.Count >= 2;
        }

        /// <summary>
        /// 整段竖排轴标题已是同一文本框（当前截图：V vs. Ag/Ag⁺ / common voltage range (…)），无需再按碎片拼接或画 Add 轮廓。
        /// </summary>
        internal static bool LooksLikeFullyMergedVerticalAxisTitle(string text)
        {
            var t = (text ?? string.Empty).Trim();
            if (t.Length < 10)
                return false;
            // A text that starts with an optional V or E followed by "vs" counts only if a keyword
            // or complete-title pattern also matches. A bare reference-electrode tail is rejected.
            if (Regex.IsMatch(t, @"^(V|E)?\s*vs\.?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && !VerticalAxisTitleKeywordRegex.IsMatch(t)
                && !CompletePotentialTitleRegex.IsMatch(t)
                && !CompleteVoltageTitleRegex.IsMatch(t))
            {
                return false;
            }
            if (!VerticalAxisTitleKeywordRegex.IsMatch(t)
                && !CompletePotentialTitleRegex.IsMatch(t)
                && !CompleteVoltageTitleRegex.IsMatch(t)
                && !Regex.IsMatch(t, @"^(potential|voltage|电位|电势|电压)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return false;
            // Beyond the title pattern, a unit or reference part is required: an ASCII or
            // full-width parenthesis, "vs.", or the word vs.
            return t.IndexOf('(') >= 0 || t.IndexOf('（') >= 0
                   || t.IndexOf("vs.", StringComparison.OrdinalIgnoreCase) >= 0
                   || Regex.IsMatch(t, @"\bvs\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// 判断孤立的 <c>+</c> 碎片是否位于竖排标题所在列附近。
        /// </summary>
        private static bool IsOrphanChargePlusNearVerticalTitle(
            TextFragment f,
            double mLeft,
            double mTop,
            double mRight,
            double mBottom,
            double medianFont)
        {
            if (f == null) return false;
            double midX = (mLeft + mRight) * 0.5;
            // The horizontal tolerance is the larger of 55% of the title width and max(48, 4 ×
            // font). With width 20 and font 10 that is 48. A fragment outside it still passes if
            // its center lies within 24 units of the title's edges.
            double colPad = Math.Max((mRight - mLeft) * 0.55, Math.Max(48, medianFont * 4));
            if (Math.Abs(f.CenterX - midX) > colPad)
            {
                if (f.CenterX < mLeft - 24 || f.CenterX > mRight + 24)
                    return false;
            }

            // The vertical tolerance is at least 240 units above and below the title.
            double vpad = Math.Max(240, medianFont * 20);
            return f.CenterY >= mTop - vpad && f.CenterY <= mBottom + vpad;
        }

        /// <summary>
        /// 在第一次出现的离子记号（Ag/Li/Na…）后紧跟 <c>+</c>（若原文已有则不动）。用于竖排标题中间误记成无号的情况。
        /// </summary>
        private static string TryInsertChargePlusAfterFirstIonToken(string text)
        {
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
                return t;

            // When the shared charge helper already changed the text, its result is used as is.
            var withExplicit = EnsureIonChargePlusInAxisTitle(t);
            if (!string.Equals(withExplicit, t, StringComparison.Ordinal))
                return withExplicit;

            // Case-sensitive; only the first symbol directly before a slash gets the "+". For
            // example, "V vs. Ag/AgCl" becomes "V vs. Ag+/AgCl". "Ag+/" is left unchanged because
            // the "+" breaks the lookahead.
            var m = Regex.Match(
                t,
                @"\b(Na|Li|K|Mg|Ca|Zn|Al|Ag|Cu|Fe)(?=\s*/)",
                RegexOptions.CultureInvariant);
            if (!m.Success)
                return t;

            return t.Substring(0, m.Index + m.Length) + "+" + t.Substring(m.Index + m.Length);
        }

        private static void TryAppendNearbyOrphanExponents(
            Slide slide,
            Shape merged,
            IReadOnlyList<TextFragment> pool,
            HashSet<string> removeNames,
            double medianFont,
            IReadOnlyList<Shape> searchRoots,
            ref FontProfile capturedExponentFont)
        {
            if (slide == null || merged == null || pool == null) return;
            foreach (var f in pool)
            {
                if (string.IsNullOrEmpty(f.ShapeName)) continue;
                // Fragments whose shapes are already listed for removal are skipped, so the same
                // shape is not appended twice.
                if (removeNames.Contains(f.ShapeName)) continue;
                if (!IsLikelyAxisExponentText(f.Text)) continue;
                if (!TryAppendSingleOrphanExponent(slide, merged, f, removeNames, medianFont, searchRoots, out var strippedFont)
                    || strippedFont == null)
                    continue;
                // Each successful append overwrites the captured font, so the last exponent
                // appended in pool order decides it.
                capturedExponentFont = strippedFont;
            }
        }
    }
}
