/*
 * Sets and reads font names on PowerPoint shapes through late-bound calls. Writing tries the
 * classic TextFrame, then TextFrame2, then group children via TrySetFontNameOnGroupLeaves, and
 * reports success if any path worked. Reading from a group stops at the first child that
 * TryGetFontName accepts. Each path has its own try/catch, so a failing interface does not block
 * the others.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 将所选对象统一为指定尺寸：将每个对象的宽度、高度统一改为目标宽、目标高（单位：厘米）。
    /// 提供「统一字体」时可同时设置字体。
    /// </summary>
    internal static partial class ShapeUniformSizeService
    {
        /// <summary>尝试设置 Shape 字体（多路径支持）。</summary>
        private static bool TrySetFontName(PP.Shape shape, string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return false;
            bool applied = false;
            // 1) TextFrame
            try
            {
                dynamic sh = shape;
                // HasTextFrame is an Office tri-state value, where -1 means true.
                if ((int)sh.HasTextFrame == -1)
                {
                    ApplyFontNameToFont(sh.TextFrame.TextRange.Font, fontName);
                    applied = true;
                }
            }
            catch { }
            // 2) TextFrame2
            try
            {
                dynamic sh = shape;
                var tf2 = sh.TextFrame2;
                // This runs even after TextFrame succeeded, so both text interfaces get the font
                // when both exist.
                if (tf2 != null)
                {
                    ApplyFontNameToFont(tf2.TextRange.Font, fontName);
                    applied = true;
                }
            }
            catch { }
            // 3) 组合形状：对子项递归设置
            if (TrySetFontNameOnGroupLeaves(shape, fontName))
                applied = true;
            return applied;
        }

        /// <summary>从组合形状的子项读取字体名（取第一个非空名称）。</summary>
        private static bool TryGetFontNameFromGroupLeaves(PP.Shape shape, out string fontName)
        {
            fontName = null;
            try
            {
                dynamic sh = shape;
                if ((int)sh.Type != (int)MsoShapeType.msoGroup) return false;
                var gi = shape.GroupItems;
                int maxG = gi.Count;
                // Only the first 64 children are scanned, so in a 100-item group items 65 to 100
                // are skipped.
                if (maxG > 64) maxG = 64;
                for (int i = 1; i <= maxG; i++)
                {
                    if (TryGetFontName(gi[i], out fontName))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static bool TryReadFontNameFromFont(dynamic font, out string fontName)
        {
            fontName = null;
            if (font == null) return false;
            try
            {
                fontName = (string)font.Name;
            }
            catch { }
            // Empty Name falls back to NameFarEast, then NameAscii.
            if (string.IsNullOrWhiteSpace(fontName))
            {
                try { fontName = (string)font.NameFarEast; } catch { }
            }
            if (string.IsNullOrWhiteSpace(fontName))
            {
                try { fontName = (string)font.NameAscii; } catch { }
            }
            return !string.IsNullOrWhiteSpace(fontName);
        }

        private static void ApplyFontNameToFont(dynamic font, string fontName)
        {
            // This assignment is unguarded, so a failure throws to the caller's catch and skips
            // setting applied.
            font.Name = fontName;
            try { font.NameAscii = fontName; } catch { }
            try { font.NameFarEast = fontName; } catch { }
        }
    }
}
