/*
 * Resizes horizontal axis titles on a PowerPoint slide to the font size of the vertical axis
 * title. Text fragments are gathered from the search roots. The longest fragment that looks like a
 * vertical title sets the reference size. Each non-vertical fragment that is recognised as a
 * horizontal title and differs in size gets that size, and its exponent runs are then
 * re-normalised and superscripted. An exception on the reference shape ends the work, while one on
 * a single candidate only skips that shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void TryAlignImportedHorizontalAxisTitleSizeToVertical(Slide slide, IReadOnlyList<Shape> searchRoots)
        {
            if (slide == null || searchRoots == null)
            {
                return;
            }

            List<TextFragment> fragments = CollectTextFragmentsFromRoots(searchRoots);
            if (fragments.Count < 1)
            {
                return;
            }

            // A fully merged vertical title qualifies at any rotation, but a keyword match also
            // needs vertical rotation; the longest text wins.
            TextFragment verticalRef = fragments
                .Where(f => f != null && !string.IsNullOrEmpty(f.ShapeName))
                .Where(f => LooksLikeFullyMergedVerticalAxisTitle(f.Text)
                            || (VerticalAxisTitleKeywordRegex.IsMatch(f.Text ?? string.Empty) && IsVerticalRotation(f.Rotation)))
                .OrderByDescending(f => (f.Text ?? string.Empty).Length)
                .FirstOrDefault();

            if (verticalRef == null)
            {
                return;
            }

            float refSt;
            try
            {
                Shape refShape = TryFindShapeByName(slide, searchRoots, verticalRef.ShapeName);
                if (refShape == null)
                {
                    return;
                }

                string refPlain = (refShape.TextFrame.TextRange.Text ?? string.Empty).Trim();
                FontProfile refBody = CaptureAxisTitleBodyFont(refShape.TextFrame.TextRange, refPlain, null);
                // Uses the fragment's recorded size when no body font is captured.
                refSt = refBody?.Size ?? verticalRef.FontSizePt;
            }
            catch
            {
                return;
            }

            // A size of 0.5 pt or less is not treated as a usable reference.
            if (refSt <= 0.5f)
            {
                return;
            }

            foreach (TextFragment frag in fragments)
            {
                // Skipping vertical fragments keeps the reference title and other rotated text
                // from being resized.
                if (frag == null || string.IsNullOrEmpty(frag.ShapeName) || IsLikelyPlotInteriorAnnotation(frag) || IsVerticalRotation(frag.Rotation))
                {
                    continue;
                }

                string fragPlain = (frag.Text ?? string.Empty).Trim();
                if (fragPlain.Length < 3)
                {
                    continue;
                }

                // Literal substrings, matched case-insensitively, add titles such as capacity or
                // Raman axes.
                if (!(FragmentLooksLikeHorizontalAxisTitle(frag)
                      || HorizontalAxisTitleKeywordRegex.IsMatch(fragPlain)
                      || fragPlain.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0
                      || fragPlain.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0
                      || fragPlain.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }

                try
                {
                    Shape fs = TryFindShapeByName(slide, searchRoots, frag.ShapeName);
                    if (fs == null)
                    {
                        continue;
                    }

                    dynamic fr = fs.TextFrame.TextRange;
                    string txt = (fr.Text as string ?? string.Empty).Trim();
                    if (txt.Length < 3)
                    {
                        continue;
                    }

                    dynamic candidate = CaptureAxisTitleBodyFont(fr, txt) ?? CaptureFontProfileFromTextRange(fr);
                    // With a reference of 12, a candidate at 11.8 differs by 0.2 and is left
                    // alone, while one at 11 is resized.
                    if (candidate == null || Math.Abs(candidate.Size - refSt) < 0.35f)
                    {
                        continue;
                    }

                    // The size is set before the exponent steps, so the normalised text, base font
                    // and superscript profile all use the reference size.
                    candidate.Size = refSt;
                    txt = TryNormalizeAxisTitleExponentText(fr, txt, candidate);
                    ApplyBaseFontExcludingExponentRuns(fr, txt, candidate);
                    dynamic norm = NormalizeExponentFontProfile(null, candidate);
                    ApplySuperscriptToExponentRuns(fr, txt, norm, candidate);
                }
                catch
                {
                    // A failure on one shape leaves the remaining fragments to be processed.
                    continue;
                }
            }
        }
    }
}
