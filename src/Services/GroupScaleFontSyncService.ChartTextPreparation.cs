/*
 * Prepares late-bound PowerPoint chart text objects for font scaling: one helper switches off
 * theme font use on a font object, and the other switches off auto-size on a chart element and
 * writes its own Text and Caption back to it.
 */
using Microsoft.Office.Interop.PowerPoint;
using System.Runtime.Versioning;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        /// <summary>关闭主题字体，避免与 PPT.FONT.SIZE 联动出现细微差异</summary>
        private static void TryDisableTextThemeOnFont(dynamic font)
        {
            if (font == null) return;
            // Tries the integer value first and falls back to boolean false if that assignment
            // throws; any remaining failure is swallowed.
            try { font.UseTextTheme = 0; } catch { try { font.UseTextTheme = false; } catch { } }
            try { font.UseThemeFont = 0; } catch { }
        }

        /// <summary>
        /// 轴文本 / 图例：关闭自动调整，并让轴标 Text 与字体一致（避免仅改字体仍显示为 PPT 旧字号）
        /// </summary>
        private static void PrepareChartTextElementForScale(dynamic element)
        {
            if (element == null) return;
            try
            {
                // Each step has its own try block, so a member this element type lacks throws, is
                // ignored, and the later steps still run.
                dynamic tf2 = element.Format.TextFrame2;
                if (tf2 != null)
                    tf2.AutoSize = 0;
            }
            catch { }
            try
            {
                // Text is reassigned to its own value, and null or empty text is never written
                // back.
                var t = element.Text;
                if (t != null)
                {
                    string s = t.ToString();
                    if (!string.IsNullOrEmpty(s))
                        element.Text = s;
                }
            }
            catch { }
            try
            {
                // Caption gets the same write-back, for elements that expose it.
                var c = element.Caption;
                if (c != null)
                {
                    string s = c.ToString();
                    if (!string.IsNullOrEmpty(s))
                        element.Caption = s;
                }
            }
            catch { }
        }
    }
}
