/*
 * Rebuilds a PowerPoint text range from an ordered list of merge segments, appending each trimmed
 * piece and copying font formatting from the segment's named source shape when that shape can be
 * found. After all pieces are written, the full text goes through an exponent conversion, is
 * rewritten if the conversion changed it, and its exponent runs are then given superscript
 * formatting.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;

namespace EVNERIA.Services
{
    /// <summary>
    /// Merges Origin axis-title text boxes into the parent graph shape's text.
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        private static void WriteSegmentsIntoTextRange(Slide slide, dynamic targetRange, IReadOnlyList<MergeSegment> segments, IReadOnlyList<Shape> searchRoots, ShapeLookupMap shapeMap)
        {
            // Start with empty text, append segments in order.
            targetRange.Text = string.Empty;
            string previousText = null;
            for (int i = 0; i < segments.Count; i++)
            {
                MergeSegment seg = segments[i];
                string piece = (seg.Text ?? string.Empty).Trim();
                // Empty or whitespace-only segments are skipped without updating previousText, so
                // spacing is judged against the last piece actually written.
                if (piece.Length == 0) continue;
                if (i > 0 && NeedsSpaceBetween(previousText, piece))
                    piece = " " + piece;

                // Any failure while finding the source shape leaves sourceTr null, and the piece
                // keeps the target's own formatting.
                dynamic sourceTr = null;
                try
                {
                    if (!string.IsNullOrEmpty(seg.ShapeName))
                    {
                        Shape src = null;
                        Shape cachedShape;
                        // A hit in the prebuilt name map wins, and the slide is searched only when
                        // the map has no entry.
                        if (shapeMap != null && shapeMap.ByName.TryGetValue(seg.ShapeName, out cachedShape))
                            src = cachedShape;
                        src = src ?? TryFindShapeByName(slide, searchRoots, seg.ShapeName);
                        if (src != null)
                        {
                            var srcTr = src.TextFrame.TextRange;
                            sourceTr = srcTr;
                        }
                    }
                }
                catch { }

                int existingLenBefore = (int)targetRange.Length;
                // An empty target takes the piece by direct assignment, while later pieces are
                // appended with InsertAfter.
                if (existingLenBefore <= 0)
                {
                    targetRange.Text = piece;
                    if (sourceTr != null)
                        CopyFontFromSourceRange(sourceTr, targetRange);
                }
                else
                {
                    targetRange.InsertAfter(piece);
                    try
                    {
                        // Characters is 1-based; with 5 existing characters and the piece " kV",
                        // this selects characters 6 to 8.
                        dynamic inserted = targetRange.Characters(existingLenBefore + 1, piece.Length);
                        if (sourceTr != null)
                            CopyFontFromSourceRange(sourceTr, inserted);
                    }
                    catch { }
                }
                previousText = piece;
            }

            string expectedFull = ConvertUnicodeExponentsToComSuperscriptAscii(targetRange.Text as string ?? string.Empty);
            string currentFull = targetRange.Text as string ?? string.Empty;
            if (!string.Equals(expectedFull, currentFull, StringComparison.Ordinal))
            {
                // The body font is sampled from the current text before the text is overwritten.
                dynamic maybeSample = CaptureAxisTitleBodyFont(targetRange, currentFull);
                targetRange.Text = expectedFull;
                if (maybeSample != null)
                {
                    ApplyBaseFontExcludingExponentRuns(targetRange, expectedFull, maybeSample);
                }
            }

            dynamic applyTr = CaptureAxisTitleBodyFont(targetRange, expectedFull);
            // Superscript is applied to the final text whether or not the conversion changed it.
            ApplySuperscriptToExponentRuns(targetRange, expectedFull, null, applyTr);
        }
    }
}
