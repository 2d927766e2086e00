/*
 * Extends a merged horizontal axis title with stray fragments, and gathers text fragments from
 * slide shapes. Candidate fragments such as "cm", lone parentheses or exponent text come from a
 * pool. Each one that lies just right of or around the merged shape is appended to its text, the
 * text is refinalized, and the fragment's shape is deleted. Consumed fragment names go into the
 * caller's shared removeNames set, so later passes skip them. Geometry checks compare fragment
 * positions with the merged shape's bounds, using tolerances that grow with the median font size
 * but never drop below fixed floors.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using System.Windows;
using Ppt = Microsoft.Office.Interop.PowerPoint;
using System.Text.RegularExpressions;
using OpenCvSharp;
using System.Drawing;
using System.Windows.Media;
using Office = Microsoft.Office.Core;
using System.Linq;
using System.Runtime.CompilerServices;
using EVNERIA.Services;
using Microsoft.CSharp.RuntimeBinder;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Writes back text captured before a merge. Any COM error while writing is swallowed, so
        /// the caller carries on either way.
        /// </summary>
        private static void TryRestoreMergedShapeText(Shape shape, string backupText)
        {
            if (shape == null || backupText == null) return;
            try
            {
                shape.TextFrame.TextRange.Text = backupText;
            }
            catch
            {
            }
        }

        private static void TryAppendNearbyOrphanRamanUnits(Slide slide, Shape merged, IReadOnlyList<TextFragment> pool,
            HashSet<string> removeNames, double medianFont, IReadOnlyList<Shape>? searchRoots)
        {
            if (slide == null || merged == null || pool == null) return;
            try
            {
                dynamic m = merged;
                // Only titles mentioning "raman" or "shift" (case-insensitive) are extended; every
                // other title returns untouched.
                string t = (m.TextFrame.TextRange.Text as string ?? string.Empty).Trim();
                if (t.IndexOf("raman", StringComparison.OrdinalIgnoreCase) < 0 &&
                    t.IndexOf("shift", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                // The bounds are read once before the loop, so appending text never widens the
                // search window even if the shape grows.
                double lef = (double)m.Left;
                double trp = (double)m.Top;
                double rgt = lef + (double)m.Width;
                double bot = trp + (double)m.Height;
                // Unconsumed candidates are sorted left to right. For example, "cm" at Left 300 is
                // appended before ")" at Left 320, which keeps reading order.
                var candidates = pool
                    .Where(f => f != null
                                && !string.IsNullOrEmpty(f.ShapeName)
                                && !removeNames.Contains(f.ShapeName)
                                && IsLikelyRamanUnitOrphanFragment(f))
                    .OrderBy(f => f.Left)
                    .ToList();
                if (candidates.Count == 0) return;

                bool mergedRaman = false;
                foreach (var o in candidates)
                {
                    if (!IsOrphanRamanUnitNearMergedTitle(o, lef, trp, rgt, bot, medianFont))
                        continue;
                    string oTxt = (o.Text ?? string.Empty).Trim();
                    if (oTxt.Length == 0) continue;
                    // Skips a fragment whose text already appears in the title, so "cm" is not
                    // added to a title that already contains it.
                    if (t.IndexOf(oTxt, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    dynamic tr0 = merged.TextFrame.TextRange;
                    string cur = (tr0.Text as string ?? string.Empty).Trim();
                    tr0.Text = cur + (NeedsSpaceBetween(cur, oTxt) ? " " : string.Empty) + oTxt;
                    t = (tr0.Text as string ?? string.Empty).Trim();
                    // Refinalizing after each append lets the next containment check see
                    // normalized text. If finalizing yields empty, the raw concatenation stays.
                    string tFin = FinalizeAxisTitleText(t);
                    if (!string.IsNullOrEmpty(tFin))
                    {
                        tr0.Text = tFin;
                        ApplySuperscriptToExponentRuns(tr0, tFin);
                        t = tFin;
                    }

                    // The name is recorded before deletion, so the fragment counts as consumed
                    // even if the delete call fails silently.
                    removeNames.Add(o.ShapeName);
                    TryDeleteShapeByName(slide, o.ShapeName, searchRoots);
                    mergedRaman = true;
                }
                if (mergedRaman)
                {
                    // A closing normalization pass that writes and re-superscripts only when it
                    // actually changes the text.
                    string finX = FinalizeAxisTitleText(t);
                    if (!string.IsNullOrEmpty(finX) && !string.Equals(finX, t, StringComparison.Ordinal))
                    {
                        merged.TextFrame.TextRange.Text = finX;
                        ApplySuperscriptToExponentRuns(merged.TextFrame.TextRange, finX);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 横轴上的孤碎片 `cm` / `（` `)` / `)`：只合并到同一物理横轴标题 Shape 的文末，
        /// 排除图例、y 刻度数字等常与标题挨在一起的对象（proximity 太宽，曾把 `)` 并到 y${500} 上）。
        /// </summary>
        private static bool IsLikelyRamanUnitOrphanFragment(TextFragment f)
        {
            // A null fragment or blank text is rejected.
            string t = (f?.Text ?? string.Empty).Trim();
            if (t.Length == 0) return false;
            // Pure tick numbers and crate/rate annotations are rejected first, even if their text
            // would also match a unit pattern below.
            if (IsPureNumericAxisTickLabel(t) || IsLikelyCrateOrRateAnnotation(f)) return false;
            return TextContainsStandaloneCmUnit(t)
                   || IsOpenParenOnly(t)
                   || IsCloseParenOnly(t)
                   || IsLikelyAxisExponentText(t)
                   || Regex.IsMatch(t, @"^cm\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// 用合并前标记的文本框几何判断：是否贴在横轴标题下/旁（现象与检测框一致：孤碎片未被算进标题几何，
        /// 且常在标题行下方、右贴近处）。
        /// </summary>
        private static bool IsOrphanRamanUnitNearMergedTitle(TextFragment f, double mLeft, double mTop, double mRight, double mBottom, double medianFont)
        {
            // Builds a window around the title's right edge and tests the fragment's center. With
            // medianFont 10, the floors win: maxRight 48, xLeft 8, maxUp 40, xDown 12. For mRight
            // 400, mTop 500 and mBottom 520, CenterX must lie in [392, 448] and CenterY in [460,
            // 532].
            double maxRight = Math.Max(48.0, medianFont * 3.5);
            double xLeft = Math.Max(8.0, medianFont * 0.5);
            double maxUp = Math.Max(40.0, medianFont * 4.0);
            double xDown = Math.Max(12.0, medianFont * 1.0);
            if (f.CenterX < mRight - xLeft || f.CenterX > mRight + maxRight) return false;
            if (f.CenterY < mTop - maxUp || f.CenterY > mBottom + xDown) return false;
            return true;
        }

        /// <summary>孤单 `-1` 角标碎片（如 SparklesShape15），应并到横轴标题 g\cm\^{-1}]。</summary>
        private static bool IsOrphanExponentNearMergedTitle(TextFragment f, double mLeft, double mTop, double mRight,
            double mBottom, double medianFont)
        {
            // The window is narrower to the right than for unit fragments, and the vertical test
            // uses box overlap instead of center. With medianFont 10: maxRight 22, xLeft 12, maxUp
            // 36, xDown 10. The fragment's bottom must reach at least mTop−36, and its top must
            // sit no lower than mBottom+10.
            double maxRight = Math.Max(22.0, medianFont * 1.8);
            double xLeft = Math.Max(12.0, medianFont * 0.8);
            double maxUp = Math.Max(36.0, medianFont * 3.5);
            double xDown = Math.Max(10.0, medianFont * 0.8);
            if (f.CenterX < mRight - xLeft || f.CenterX > mRight + maxRight) return false;
            if (f.Top + f.Height < mTop - maxUp || f.Top > mBottom + xDown) return false;
            return true;
        }

        /// <summary>
        /// Returns true if exp appears literally, or if any common −1 form is present (superscript
        /// ⁻¹, "g-1", "g−1" with a minus sign, or "g⁻¹"). Empty current text gives false.
        /// </summary>
        private static bool TextAlreadyContainsExponent(string current, string exp)
        {
            if (string.IsNullOrEmpty(current)) return false;
            if (!string.IsNullOrEmpty(exp) && current.IndexOf(exp, StringComparison.Ordinal) >= 0) return true;
            return current.IndexOf("⁻¹", StringComparison.Ordinal) >= 0
                   || current.IndexOf("g-1", StringComparison.OrdinalIgnoreCase) >= 0
                   || current.IndexOf("g−1", StringComparison.OrdinalIgnoreCase) >= 0
                   || current.IndexOf("g⁻¹", StringComparison.Ordinal) >= 0;
        }

        private static List<TextFragment> CollectTextFragments(IEnumerable<Shape> shapes)
        {
            // This overload and the one-argument roots overload default to excluding tick and plot
            // labels.
            return CollectTextFragmentsFromRoots(shapes);
        }

        private static List<TextFragment> CollectTextFragmentsFromRoots(IEnumerable<Shape> roots)
        {
            return CollectTextFragmentsFromRoots(roots, false);
        }

        private static List<TextFragment> CollectTextFragmentsFromRoots(IEnumerable<Shape> roots, bool includeTickOrPlotLabels)
        {
            var list = new List<TextFragment>();
            // One seen set is shared by every root's deep walk rather than created per root. Null
            // roots produce an empty list.
            var seen = new HashSet<int>();
            foreach (var r in roots ?? Array.Empty<Shape?>())
                CollectTextFragmentsDeep(r, list, seen, includeTickOrPlotLabels);
            return list;
        }
    }
}
