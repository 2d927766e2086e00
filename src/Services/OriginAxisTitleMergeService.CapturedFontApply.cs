/*
 * Restyles the text of a merged axis-title shape in stages. If a captured font exists, exponent
 * notation is normalized first. Fonts are then applied per fragment by ordered pieces, a base font
 * is set on the non-exponent runs, and the exponent runs are superscripted using a profile aligned
 * to that base font. Every stage works on one dynamic text range and the same string t. Any
 * exception is swallowed, so styling can stop partway without raising an error.
 */
using System.Collections.Generic;
using System.Drawing;
using PPTApplication = Microsoft.Office.Interop.PowerPoint.Application;
using PPTShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PPTShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;
namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void TryApplyCapturedFontToMergedShape(PPTShape merged, FontProfile capturedFont, FontProfile capturedExponentFont, Dictionary<string, FontProfile> fontByShape, IReadOnlyList<TextFragment> orderedFragments, bool horizontal, double medianFontPt)
        {
            if (merged == null)
            {
                return;
            }

            try
            {
                dynamic tr = merged.TextFrame.TextRange;
                var t = tr.Text as string ?? string.Empty;
                if (capturedFont != null)
                {
                    // t is reassigned so that every later stage indexes the normalized text rather
                    // than the original.
                    t = TryNormalizeAxisTitleExponentText(tr, t, capturedFont);
                }
                TryApplyFragmentFontsByOrderedPieces(tr, t, orderedFragments, fontByShape, horizontal, medianFontPt);
                // When no font was captured, one is read from the title's body text instead.
                var baseFont = capturedFont ?? CaptureAxisTitleBodyFont(tr, t, capturedFont);
                if (baseFont != null)
                {
                    ApplyBaseFontExcludingExponentRuns(tr, t, baseFont);
                }

                var normalizedExponentFont = NormalizeExponentFontProfile(capturedExponentFont, baseFont ?? capturedFont);
                ApplySuperscriptToExponentRuns(tr, t, normalizedExponentFont, baseFont ?? capturedFont);
            }
            catch { }
        }

        private static FontProfile NormalizeExponentFontProfile(FontProfile exponentFont, FontProfile baseFont)
        {
            // A missing base font, or a base size of 0.5 pt or less, returns the exponent profile
            // unchanged, which may be null.
            if (baseFont == null || baseFont.Size <= 0.5f)
            {
                return exponentFont;
            }

            var normalized = exponentFont != null ? CloneFontProfile(exponentFont) : new FontProfile();
            if (string.IsNullOrEmpty(normalized.Name))
            {
                normalized.Name = baseFont.Name;
            }
            // Size, weight, slant and colour always come from the base font, while the exponent's
            // own name is kept unless it is empty.
            normalized.Size = baseFont.Size;
            normalized.Bold = baseFont.Bold;
            normalized.Italic = baseFont.Italic;
            normalized.ColorRgb = baseFont.ColorRgb;
            normalized.Superscript = -1;
            return normalized;
        }
    }
}
