/*
 * Widens a merged axis-title shape so its text fits, then moves it back so its centre stays where
 * it was. The needed length comes from the font size and character count and, when the source
 * fragments have bounds, from their span along the title direction. Vertical titles also get a
 * minimum height. Any exception from the shape calls is swallowed, and the method simply stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void TryFitMergedAxisTitleBoxToText(
            Shape merged,
            IReadOnlyList<TextFragment> cluster,
            bool horizontal)
        {
            if (merged == null)
            {
                return;
            }

            try
            {
                dynamic shape = merged;
                dynamic range = merged.TextFrame.TextRange;
                var raw = range.Text as string ?? string.Empty;
                var text = raw.Trim();
                // Text shorter than two characters after trimming is left unchanged.
                if (text.Length < 2)
                {
                    return;
                }

                double fontPt = 12.0;
                try
                {
                    fontPt = (double)range.Font.Size;
                }
                catch
                {
                    // If reading the font size throws, the Median of the cluster's font sizes is
                    // used; with no cluster, 12 pt stays.
                    if (cluster != null && cluster.Count > 0)
                    {
                        fontPt = Median(cluster.Select(c => c.FontSize).ToList());
                    }
                }

                // Allows 0.58 em per character, never below 2.5 em; e.g. 12 pt and 10 characters
                // gives max(69.6, 30) = 69.6 pt.
                var minWidthPt = Math.Max(fontPt * 0.58 * text.Length, fontPt * 2.5);
                if (cluster != null && cluster.Count > 0 && TryGetFragmentsBounds(cluster, out var minL, out var minT, out var maxR, out var maxB))
                {
                    var clusterLenPt = horizontal ? maxR - minL : maxB - minT;
                    // 92% of the fragments' span acts as a further floor on the length.
                    minWidthPt = Math.Max(minWidthPt, clusterLenPt * 0.92);
                }

                var w0 = (double)shape.Width;
                var h0 = (double)shape.Height;
                var cxOld = (double)shape.Left + w0 * 0.5;
                var cyOld = (double)shape.Top + h0 * 0.5;

                if (horizontal)
                {
                    // Width only ever grows, and only when the shortfall exceeds 1 pt.
                    if (minWidthPt > w0 + 1.0)
                    {
                        shape.Width = minWidthPt;
                    }
                }
                else
                {
                    if (minWidthPt > w0 + 1.0)
                    {
                        shape.Width = minWidthPt;
                    }

                    // Minimum height is 1.35 em but at least 14 pt; e.g. an 8 pt font gives 14 pt.
                    var minH = Math.Max(fontPt * 1.35, 14.0);
                    if (h0 < minH)
                    {
                        shape.Height = minH;
                    }
                }

                var w1 = (double)shape.Width;
                var h1 = (double)shape.Height;
                var cxNew = (double)shape.Left + w1 * 0.5;
                var cyNew = (double)shape.Top + h1 * 0.5;
                // The centre is measured again after resizing, and the shape is moved by the
                // difference to restore the old centre. Shifts under 0.5 pt are skipped.
                var dx = cxOld - cxNew;
                var dy = cyOld - cyNew;
                if (Math.Abs(dx) >= 0.5)
                {
                    shape.IncrementLeft(dx);
                }

                if (Math.Abs(dy) >= 0.5)
                {
                    shape.IncrementTop(dy);
                }
            }
            catch
            {
            }
        }
    }
}
