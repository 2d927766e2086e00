/*
 * Merges one stray text fragment, usually an exponent, into an axis title that has already been
 * merged on a PowerPoint slide. The fragment must lie near the merged box or overlap it. Its text
 * goes before the title's last closing parenthesis, or at the end if there is none. The inserted
 * characters are then styled as superscript, using a font taken from the source shape and adjusted
 * against the title's own font. Finally the title text is finalised, superscript is applied again,
 * and the source shape is recorded in removeNames and deleted.
 */
using System;
using System.Collections.Generic;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static bool TryAppendSingleOrphanExponent(PowerPoint.Slide slide, PowerPoint.Shape merged, TextFragment f, HashSet<string> removeNames,
            double medianFont, IReadOnlyList<PowerPoint.Shape> searchRoots, out FontProfile exponentFont)
        {
            exponentFont = null;
            if (slide == null || merged == null || f == null || string.IsNullOrEmpty(f.ShapeName))
                return false;
            try
            {
                dynamic mergedShape = merged;
                var ml = (double)mergedShape.Left;
                var mt = (double)mergedShape.Top;
                var mr = ml + (double)mergedShape.Width;
                var mb = mt + (double)mergedShape.Height;
                // The overlap tolerance is Math.Max(12, 0.9 × medianFont): a median of 10 gives
                // 12, and a median of 20 gives 18.
                if (!IsOrphanExponentNearMergedTitle(f, ml, mt, mr, mb, medianFont) &&
                    !OverlapsTitleClusterBox(f, ml, mr, mt, mb, Math.Max(12, medianFont * 0.9)))
                    return false;

                dynamic exTr = merged.TextFrame.TextRange;
                var cur = (exTr.Text as string ?? string.Empty).Trim();
                var tail = (f.Text ?? string.Empty).Trim();
                // When the fragment is empty or the title already holds it, nothing changes, false
                // is returned and the source shape is kept.
                if (tail.Length == 0 || TextAlreadyContainsExponent(cur, tail))
                    return false;

                var closeIdx = cur.LastIndexOf(')');
                var openIdx = cur.IndexOf('(');
                int tailStartInMerged;
                FontProfile mergedBaseProfile = null;
                if (openIdx >= 0 && closeIdx > openIdx)
                {
                    // For example, the title "Current (mA)" with the tail "2" has closeIdx 11, so
                    // the text becomes "Current (mA2)".
                    exTr.Text = cur.Substring(0, closeIdx) + tail + cur.Substring(closeIdx);
                    // The zero-based insert index equals the number of characters before the tail,
                    // so adding 1 gives the tail's 1-based start for Characters.
                    tailStartInMerged = closeIdx;
                }
                else
                {
                    var oldLen = (int)exTr.Length;
                    exTr.InsertAfter(tail);
                    tailStartInMerged = oldLen;
                }

                // Styling failures are swallowed here, so the inserted text stays and the title is
                // still finalised and the source deleted.
                try
                {
                    dynamic tailRng = exTr.Characters(tailStartInMerged + 1, tail.Length);
                    if (tailStartInMerged > 0)
                    {
                        try
                        {
                            // The base profile comes from the text before the tail, so the tail's
                            // own formatting cannot affect it.
                            dynamic headRng = exTr.Characters(1, tailStartInMerged);
                            mergedBaseProfile = CaptureFontProfileFromTextRange(headRng);
                        }
                        catch
                        {
                        }
                    }

                    // The whole range is the fallback when the tail starts the text or when
                    // capturing the head failed.
                    if (mergedBaseProfile == null)
                        mergedBaseProfile = CaptureFontProfileFromTextRange(exTr);
                    var srcShape = TryFindShapeByName(slide, searchRoots, f.ShapeName);
                    if (srcShape != null)
                    {
                        dynamic srcRng = srcShape.TextFrame.TextRange;
                        CopyFontFromSourceRange(srcRng, tailRng);
                        exponentFont = CaptureExponentFontFromShapeText(srcShape, tail);
                        if (exponentFont == null)
                            exponentFont = CaptureFontProfileFromTextRange(srcRng);
                    }

                    exponentFont = NormalizeExponentFontProfile(exponentFont, mergedBaseProfile);
                    if (exponentFont != null)
                    {
                        ApplyFontProfileBaseOnly(tailRng, exponentFont);
                        tailRng.Font.Bold = exponentFont.Bold;
                        tailRng.Font.Size = exponentFont.Size;
                        // -1 is the Office interop value for true; Size is set again afterwards so
                        // it ends at exponentFont.Size.
                        tailRng.Font.Superscript = -1;
                        tailRng.Font.Size = exponentFont.Size;
                    }
                }
                catch
                {
                }

                cur = (exTr.Text as string ?? string.Empty).Trim();
                var norm = FinalizeAxisTitleText(cur);
                // The text is rewritten only when finalising changes it; either way, superscript
                // is reapplied to the exponent runs of the final text.
                if (!string.IsNullOrEmpty(norm) && !string.Equals(norm, cur, StringComparison.Ordinal))
                {
                    exTr.Text = norm;
                    ApplySuperscriptToExponentRuns(exTr, norm, exponentFont, mergedBaseProfile);
                }
                else
                {
                    ApplySuperscriptToExponentRuns(exTr, cur, exponentFont, mergedBaseProfile);
                }
                removeNames.Add(f.ShapeName);
                TryDeleteShapeByName(slide, f.ShapeName, searchRoots);
                return true;
            }
            catch
            {
                // Any failure returns false, even if the title text was already changed.
                return false;
            }
        }
    }
}
