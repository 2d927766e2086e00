/*
 * Scales a chart legend's font, then each legend entry's font, by one ratio. A direct font-size
 * scale is tried first. For the legend, a success is mirrored to the TextFrame2 text; otherwise a
 * generic element scaler is called. Each entry that cannot be scaled directly gets a baseline size
 * times the ratio, clamped to 4–400 points. Most steps sit inside empty catch blocks, so a failing
 * element is skipped and the rest continue.
 */
using System;
using System.Linq;
using WinFormsControl = System.Windows.Forms.Control;

namespace EVNERIA.Services
{
    /// <summary>
    /// 组缩放时按同一比例同步图表文字（图例及其各项）的字号。
    /// </summary>
    internal static partial class GroupScaleFontSyncService
    {
        private static void TryScaleLegendAllFonts(dynamic legend, float ratio, float? chartTitleFontHint = null)
        {
            // A null legend or a zero or negative ratio leaves everything unchanged.
            if (legend == null || ratio <= 0f)
            {
                return;
            }

            TrySetAutoScaleFontMsoFalse(legend);

            float? legendBeginSz = null;
            try
            {
                legendBeginSz = CoercePositiveFontPoints(legend.Font.Size);
            }
            catch
            {
            }

            try
            {
                if (TryScaleFontSizeProperty(legend.Font, ratio))
                {
                    TryMirrorChartElementFontSizeToTextFrame2(legend);
                }
                else
                {
                    TryScaleChartTextElementFonts(legend, ratio, 10f);
                }
            }
            catch
            {
            }

            try
            {
                // Reads the size again after the scaling attempt; this value is the third entry
                // fallback below.
                legendBeginSz = CoercePositiveFontPoints(legend.Font.Size);
            }
            catch
            {
            }

            try
            {
                var entries = legend.LegendEntries;
                int cnt = (int)entries.Count;
                // The legend entries are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= cnt; i++)
                {
                    var ent = entries.Item(i);
                    TrySetAutoScaleFontMsoFalse(ent);
                    try
                    {
                        dynamic entFont = ent.Font;
                        if (TryScaleFontSizeProperty(entFont, ratio))
                        {
                            TryMirrorChartElementFontSizeToTextFrame2(ent);
                            // A successful direct scale skips the baseline path for this entry.
                            continue;
                        }
                    }
                    catch
                    {
                    }

                    float? legendEntryBaseline = null;
                    try
                    {
                        legendEntryBaseline = CoercePositiveFontPoints(ent.Font.Size);
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (legendEntryBaseline == null)
                        {
                            legendEntryBaseline = CoercePositiveFontPoints(ent.Format.TextFrame2.TextRange.Font.Size);
                        }
                    }
                    catch
                    {
                    }
                    // The baseline is taken from the first size found: entry font, then entry
                    // TextFrame2 font, then the legend size, then the chart title hint.
                    if (legendEntryBaseline == null)
                    {
                        legendEntryBaseline = legendBeginSz;
                    }
                    if (legendEntryBaseline == null)
                    {
                        legendEntryBaseline = chartTitleFontHint;
                    }

                    if (legendEntryBaseline == null)
                    {
                        TryScaleChartTextElementFonts(ent, ratio, 10f);
                    }
                    else
                    {
                        float newPt = legendEntryBaseline.Value * ratio;
                        // An overflowing product, such as a huge ratio giving infinity, leaves the
                        // entry unchanged.
                        if (float.IsNaN(newPt) || float.IsInfinity(newPt))
                        {
                            continue;
                        }

                        // For a 9pt baseline, ratio 0.3 gives 2.7 and is raised to 4, while ratio
                        // 50 gives 450 and is lowered to 400.
                        float clamped = Math.Max(4f, Math.Min(400f, newPt));
                        // A change under 0.001pt, as with ratio 1, writes nothing.
                        if (Math.Abs(clamped - legendEntryBaseline.Value) < 0.001f)
                        {
                            continue;
                        }

                        ApplyClampedFontToChartRichText(ent, clamped);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
