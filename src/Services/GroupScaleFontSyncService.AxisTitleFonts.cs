/*
 * Scales an Excel chart axis title's font by a ratio through late-bound calls. It first tries
 * scaling the title's Font.Size in place and mirroring the result to TextFrame2. If that does not
 * succeed, it finds a base size from the first source that yields one: the title font, the title's
 * TextFrame2 font, the caller's tick hint, the axis tick labels, then the nominal fallback. The
 * base times the ratio is clamped to 4–400pt and written through the rich-text helper.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// 组合缩放：按与慢照相机一致的比例同步图表字号（见 Docs/组合缩放字体同步.md）。
    /// PPT：整形 Shape.TextFrame2.TextRange.Font.Size（0.5pt 攻略）；图表：尽量按轴标签等运行字体乘比例。
    /// </summary>
    internal static partial class GroupScaleFontSyncService
    {
        // ======================= Excel 坐标轴标题字体：先按 Font.Size 缩放；失败时按 <paramref name="tickHintBeforeScale" /> 或
        //        <paramref name="nominalFallbackPt" /> 兜底，夹紧后写入标题富文本 ======================= 
        private static void TryScaleAxisTitleWithTickFallback(dynamic ax, dynamic axisTitle, float ratio, float nominalFallbackPt, float? tickHintBeforeScale = null)
        {
            // A zero or negative ratio is rejected here, so the scaled size below is never zero or
            // negative before clamping.
            if (axisTitle == null || ratio <= 0f)
            {
                return;
            }

            TrySetAutoScaleFontMsoFalse(axisTitle);
            try
            {
                // A true result ends the method after mirroring; a false result or an exception
                // falls through to the base-size path below.
                if (TryScaleFontSizeProperty(axisTitle.Font, ratio))
                {
                    TryMirrorChartElementFontSizeToTextFrame2(axisTitle);
                    return;
                }
            }
            catch
            {
                /* ignore */
            }

            float? beforeMirror = null;
            try
            {
                beforeMirror = CoercePositiveFontPoints(axisTitle.Font.Size);
            }
            catch
            {
                /* ignore */
            }

            if (!beforeMirror.HasValue)
            {
                try
                {
                    beforeMirror = CoercePositiveFontPoints(axisTitle.Format.TextFrame2.TextRange.Font.Size);
                }
                catch
                {
                    /* ignore */
                }
            }

            if (!beforeMirror.HasValue)
            {
                // The tick hint takes priority over reading the live tick labels.
                if (tickHintBeforeScale.HasValue)
                {
                    beforeMirror = tickHintBeforeScale;
                }
                else if (ax != null)
                {
                    try
                    {
                        beforeMirror = CoercePositiveFontPoints(ax.TickLabels.Font.Size);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }

            if (!beforeMirror.HasValue)
            {
                beforeMirror = nominalFallbackPt;
            }

            float scaled = beforeMirror.Value * ratio;
            if (float.IsNaN(scaled) || float.IsInfinity(scaled))
            {
                return;
            }

            // Example: a 10pt base with a ratio of 0.3 gives 3pt, which is raised to 4pt.
            float clamped = Math.Max(4f, Math.Min(400f, scaled));
            // A base already at a limit, such as 400pt with a ratio of 1.5, clamps back to 400pt,
            // so nothing is written.
            if (Math.Abs(clamped - beforeMirror.Value) < 0.001f)
            {
                return;
            }

            ApplyClampedFontToChartRichText(axisTitle, clamped);
        }
    }
}
