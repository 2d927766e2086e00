/*
 * After axis-title fragments are inserted into a slide, this code finds fragments that look like a
 * vertical axis title, rewrites their text so the ion charge plus sits in the right place, and
 * removes the redundant charged fragments. Fragments collected from the search roots are filtered
 * by text pattern and position. Each surviving fragment's shape is found by name, its text is
 * replaced with the font profile captured beforehand, and superscript runs are re-applied. Stray
 * lone plus fragments are then deleted, first among the collected fragments and then by a scan of
 * the whole slide. Exceptions from individual shapes are swallowed so one failure does not stop
 * the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// ORIGIN 纵轴标题 PDF 解析：PowerPoint 可能将「CoFe」拆成竖排碎片，
    /// 电荷上标「+」误标在「Co」后（如 Co⁺Fe⁺），双剔除会磨成「CoⁿhFe」类乱码。
    /// 本服务在插入后：合并碎片 → 规范电荷位置（Co⁺Fe，+ 在 Co 上标）→ 仅保留合并标题。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>纵轴区标题碎片合并后：若存在带电荷「+」的标题碎片，先补全电荷再删除碎片。</summary>
        private static void TryRepairVerticalAxisTitleChargeSigns(
            Slide slide,
            IReadOnlyList<Shape>? searchRoots)
        {
            if (slide == null || searchRoots == null)
            {
                return;
            }

            var fragments = CollectTextFragmentsFromRoots(searchRoots);
            if (fragments.Count == 0)
            {
                return;
            }

            // The median font size of all fragments is the reference used when validating a
            // finalized title and when purging orphans.
            var medianFont = Median(fragments.Select(static f => f.FontSize).ToList());
            // Materialized as a list so that paired entries can be removed when used, which keeps
            // one charged title from pairing with a second fragment.
            var chargedTitleCandidates = fragments.Where(static f => IsChargedAxisTitleCandidate(f.Text)).ToList();

            foreach (var fragment in fragments)
            {
                if (fragment == null || string.IsNullOrEmpty(fragment.ShapeName))
                {
                    continue;
                }

                var rawText = (fragment.Text ?? string.Empty).Trim();
                // Pieces shorter than six characters are skipped here; short leftovers such as a
                // lone plus are handled after the loop.
                if (rawText.Length < 6)
                {
                    continue;
                }

                var verticalStack = FragmentLooksLikeVerticalAxisTitle(fragment);
                // A fragment counts as a potential title if it matches the complete-title pattern
                // or contains "vs" in any case.
                var potentialTitle = CompletePotentialTitleRegex.IsMatch(rawText) ||
                                     rawText.IndexOf("vs.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     rawText.IndexOf("vs", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!(verticalStack || potentialTitle))
                {
                    continue;
                }

                // Besides the text test, the fragment must lie in the vertical-axis margin band
                // relative to the other fragments, or be rotated vertically.
                if (!(IsInVerticalAxisTitleMarginBand(fragment, fragments) || IsVerticalRotation(fragment.Rotation)))
                {
                    continue;
                }

                var finalized = FinalizeAxisTitleText(rawText);
                // Normalization counts only when finalizing actually changed the text and the
                // result passes the merged-title check against the median font.
                var wasNormalizedInFragment =
                    !string.IsNullOrEmpty(finalized) &&
                    !string.Equals(finalized, rawText, StringComparison.Ordinal) &&
                    IsValidMergedAxisTitle(finalized, medianFont);
                // Pairs the fragment with the first other charged candidate whose text completes
                // this fragment's text.
                var pairedChargedTitle = chargedTitleCandidates.FirstOrDefault(other =>
                    !ReferenceEquals(other, fragment) &&
                    AxisTitleCompletesFragment(rawText, other.Text));

                if (!(wasNormalizedInFragment || pairedChargedTitle != null))
                {
                    continue;
                }

                try
                {
                    var shape = TryFindShapeByName(slide, searchRoots, fragment.ShapeName);
                    if (shape == null)
                    {
                        continue;
                    }

                    dynamic textRange = shape.TextFrame.TextRange;
                    var font = CaptureFontProfileFromTextRange(textRange);
                    string merged = wasNormalizedInFragment
                        ? finalized
                        : EnsureIonChargePlusInAxisTitle(rawText);
                    // Fallback: if nothing changed but a charged partner exists and the text has
                    // no plus yet, a plus is inserted after the first ion token.
                    if (string.Equals(merged, rawText, StringComparison.Ordinal) &&
                        pairedChargedTitle != null &&
                        rawText.IndexOf('+') < 0)
                    {
                        merged = TryInsertChargePlusAfterFirstIonToken(rawText);
                    }

                    if (!string.IsNullOrEmpty(merged) &&
                        !string.Equals(merged, rawText, StringComparison.Ordinal))
                    {
                        textRange.Text = merged;
                        // The font profile captured before the text was replaced is applied again,
                        // so the rewritten text keeps the fragment's formatting.
                        ApplyFontProfile(textRange, font);
                    }
                    else
                    {
                        // With no rewrite, the shape's current text is read back so that
                        // superscript runs are placed against what the shape actually holds.
                        merged = (textRange.Text as string ?? string.Empty).Trim();
                    }

                    ApplySuperscriptToExponentRuns(textRange, merged, null, font);

                    if (pairedChargedTitle != null && !string.IsNullOrEmpty(pairedChargedTitle.ShapeName))
                    {
                        // The partner's charge now lives in this title, so its shape is deleted
                        // and it is dropped from the candidates.
                        TryDeleteShapeByName(slide, pairedChargedTitle.ShapeName, searchRoots);
                        chargedTitleCandidates.Remove(pairedChargedTitle);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Without any charged title on the slide, a lone plus may still be the only carrier of
            // the charge, so nothing is deleted.
            var orphanCharged = fragments.Where(static fragment => IsChargedAxisTitle(fragment.Text)).ToList();
            if (orphanCharged.Count == 0)
            {
                return;
            }

            foreach (var orphan in fragments.Where(static fragment => IsChargePlusOrphanFragment(fragment.Text)).ToList())
            {
                if (orphan == null || string.IsNullOrEmpty(orphan.ShapeName))
                {
                    continue;
                }

                // An orphan is deleted only when some charged title other than the orphan itself
                // exists.
                if (orphanCharged.Any(title => !ReferenceEquals(title, orphan)))
                {
                    TryDeleteShapeByName(slide, orphan.ShapeName, searchRoots);
                }
            }

            // 对整张 Slide 再扫一遍，清理残留的电荷「+」碎片
            TryPurgeVisibleChargePlusOrphans(slide, orphanCharged, medianFont);
        }

        /// <summary>从整张 Slide 根节点再扫一遍，删掉残留的电荷「+」碎片（电荷已由主标题负责）。</summary>
        private static void TryPurgeVisibleChargePlusOrphans(
            Slide slide,
            IReadOnlyList<TextFragment> chargedTitles,
            double medianFont)
        {
            // Without charged titles there is nothing that owns the charge, so no plus fragment is
            // removed.
            if (slide == null || chargedTitles == null || chargedTitles.Count == 0)
            {
                return;
            }

            try
            {
                // Each top-level shape is passed to the tree purge with the charged titles and
                // median font.
                foreach (Shape shape in slide.Shapes)
                {
                    TryPurgeChargePlusShapeTree(shape, chargedTitles, medianFont);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
