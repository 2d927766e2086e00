/*
 * Scales a chart text element's font by a ratio: it reads the current size from up to three object
 * paths in turn, else uses the caller's fallback, then clamps the result to 4–400 pt before
 * applying it.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// 图组（多对象组合）缩放时，同步缩放图表文字。
    /// </summary>
    internal static partial class GroupScaleFontSyncService
    {
        private static void TryScaleChartTextElementFonts(dynamic element, float ratio, float? fallbackBasePt = null)
        {
            if (element == null || ratio <= 0f)
                return;

            float? basePt = null;
            // Each read sits in its own try/catch, so a path the dynamic element lacks just moves
            // on to the next source.
            try
            {
                var fromFont = CoercePositiveFontPoints(element.Font.Size);
                if (fromFont.HasValue)
                    basePt = fromFont;
            }
            catch { }

            if (!basePt.HasValue)
            {
                try
                {
                    var fromTextFrame = CoercePositiveFontPoints(element.Format.TextFrame2.TextRange.Font.Size);
                    if (fromTextFrame.HasValue)
                        basePt = fromTextFrame;
                }
                catch { }
            }

            if (!basePt.HasValue)
            {
                try
                {
                    var fromCharacters = CoercePositiveFontPoints(element.Characters.Font.Size);
                    if (fromCharacters.HasValue)
                        basePt = fromCharacters;
                }
                catch { }
            }

            if (!basePt.HasValue)
            {
                // With no size read and no fallback, the element is left unchanged.
                if (!fallbackBasePt.HasValue)
                    return;
                basePt = fallbackBasePt.Value;
            }

            float target = basePt.Value * ratio;
            if (float.IsNaN(target) || float.IsInfinity(target))
                return;

            // For example, 12 × 0.25 = 3 becomes 4, and 200 × 3 = 600 becomes 400.
            float clamped = Math.Max(4f, Math.Min(400f, target));
            // This skips the write when clamping cancels the change, e.g. base 400 × 1.5 clamps
            // back to 400.
            if (Math.Abs(clamped - basePt.Value) < 0.001f)
                return;

            ApplyClampedFontToChartRichText(element, clamped);
        }
    }
}
