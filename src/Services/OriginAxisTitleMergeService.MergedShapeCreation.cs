/*
 * Merges a cluster of two or more text fragments into one existing shape. The fragments are
 * ordered along the axis direction and grouped into segments, using the median fragment height as
 * the line height. An anchor shape is picked by name, and the segments are written into that
 * shape's text range. The merged text is checked both before and after writing: if the written
 * text fails, the preview string is used instead, and if that also fails the anchor's original
 * text is restored. A successful merge then polishes the text, turns off autosize and wrapping,
 * fits and recentres the box, and tags it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 软件导出的坐标轴标题往往由多个图形子文本框组成（每个字母一个框）。
    /// 这里负责把同一轴标题的碎片合并为单一文本框，尽量保留每个字母（含上下标）
    /// 的原始字体与位置信息，同时补齐内部空格，确保文本内容与原始一致。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Returns true only when the anchor shape now holds the merged title. Whenever it returns
        /// false, merged is null, but anchorName can still hold a name if the preview check
        /// rejected the text.
        /// </summary>
        private static bool TryCreateMergedTextShape(
            Slide slide,
            IReadOnlyList<TextFragment> cluster,
            bool horizontal,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap,
            out Shape merged,
            out string anchorName)
        {
            merged = null;
            anchorName = null;
            if (slide == null || cluster == null || cluster.Count < 2)
            {
                return false;
            }

            // The median keeps one unusually tall or short fragment, such as a superscript box,
            // from skewing the line height that ordering and segmenting depend on.
            double lineHeight = Median(cluster.Select(item => item.Height).ToList());
            var ordered = horizontal
                ? OrderHorizontalFragments(cluster, lineHeight)
                : OrderVerticalAxisTitleFragments(cluster);
            List<MergeSegment> segments = BuildMergeSegments(ordered, lineHeight);
            if (segments.Count == 0)
            {
                return false;
            }

            anchorName = PickMergeAnchorShapeName(ordered, lineHeight);
            if (string.IsNullOrEmpty(anchorName))
            {
                return false;
            }

            // The segments are flattened to plain text and validated first, so that no shape is
            // touched when the result is plainly unusable.
            string previewText = PreviewMergedTextFromSegments(segments);
            // Keep the safety gate for obviously broken merges.
            if (!IsValidMergedAxisTitle(previewText, lineHeight))
            {
                return false;
            }

            string originalText = null;
            dynamic textRange = null;
            try
            {
                // The out parameter is copied to a local because C# lambdas cannot capture out
                // parameters.
                string anchorKey = anchorName;
                TextFragment anchorFragment = ordered.FirstOrDefault(item =>
                    string.Equals(item.ShapeName, anchorKey, StringComparison.Ordinal))
                    ?? ordered.FirstOrDefault();
                // If the anchor fragment cannot be resolved to a shape, the shape is looked up by
                // name instead.
                merged = ResolveShapeForFragment(slide, searchRoots, shapeMap, anchorFragment)
                    ?? TryFindShapeByName(slide, searchRoots, anchorName);
                if (merged == null)
                {
                    return false;
                }

                textRange = merged.TextFrame.TextRange;
                // The original text is saved so that every failure path below can put the anchor
                // shape back as it was.
                originalText = textRange.Text as string ?? string.Empty;
                WriteSegmentsIntoTextRange(slide, textRange, segments, searchRoots, shapeMap);

                string finalText = (textRange.Text as string ?? string.Empty).Trim();
                if (!IsValidMergedAxisTitle(finalText, lineHeight))
                {
                    // The writer's result failed validation, so the whole text is replaced with
                    // the preview string. The font profile is captured first and reapplied
                    // afterwards, and exponent runs are superscripted again.
                    bool previewValid = IsValidMergedAxisTitle(previewText, lineHeight);
                    if (previewValid)
                    {
                        try
                        {
                            FontProfile fontProfile = CaptureFontProfileFromTextRange(textRange);
                            textRange.Text = previewText;
                            finalText = previewText;
                            ApplyFontProfile(textRange, fontProfile);
                            ApplySuperscriptToExponentRuns(textRange, previewText);
                        }
                        catch
                        {
                            try { textRange.Text = originalText; } catch { }
                            merged = null;
                            anchorName = null;
                            return false;
                        }
                    }
                    else
                    {
                        // Neither text is usable, so the anchor's text is restored and the merge
                        // is abandoned.
                        try { textRange.Text = originalText; } catch { }
                        merged = null;
                        anchorName = null;
                        return false;
                    }
                }

                try
                {
                    // Polishing is optional: it is applied only if it changes the text, and any
                    // failure keeps the text already written.
                    string polishedText = FinalizeAxisTitleText(finalText);
                    if (!string.IsNullOrEmpty(polishedText) && !string.Equals(polishedText, finalText, StringComparison.Ordinal))
                    {
                        FontProfile fontProfile = CaptureFontProfileFromTextRange(textRange);
                        textRange.Text = polishedText;
                        finalText = polishedText;
                        ApplyFontProfile(textRange, fontProfile);
                        ApplySuperscriptToExponentRuns(textRange, polishedText);
                    }
                }
                catch
                {
                    // keep the merged text already applied by the main writer.
                }

                try
                {
                    dynamic frame = merged.TextFrame;
                    frame.AutoSize = 0;   // none: keep our measured box
                    frame.WordWrap = 0;   // keep vertical/horizontal axis titles on one line
                }
                catch { }

                // The box is resized to the text before it is moved back to the centre of the
                // original fragments.
                TryFitMergedAxisTitleBoxToText(merged, ordered, horizontal);
                TryRepositionMergedAxisTitleToClusterCenter(merged, ordered, horizontal);
                TryAddOriginAxisTitleTag(merged, horizontal);
                return true;
            }
            catch
            {
                // A null range means the failure came before the anchor's text was read, so there
                // is nothing to restore.
                if (textRange != null)
                {
                    try { textRange.Text = originalText ?? string.Empty; } catch { }
                }
                merged = null;
                anchorName = null;
                return false;
            }
        }
    }
}
