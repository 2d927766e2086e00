/*
 * Pushes one point size into a dynamic text range at every level it exposes: the main Font, the
 * optional Font2, the full character span, each paragraph and each run, clearing theme font links
 * via TryDisableTextThemeOnFont before each write. Separate try blocks keep one failing level from
 * blocking the others.
 */
using System;
using System.Globalization;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {

        private static void TryApplyFontSizeToTextRange2(dynamic textRange, double clampedPt)
        {
            // A null range is left untouched and nothing is written.
            if (textRange == null) return;

            // 始终写主字体（Font）
            try { TryDisableTextThemeOnFont(textRange.Font); } catch { }
            try { textRange.Font.Size = clampedPt; } catch { }
            try
            {
                // Font2 可为 null（取决于版本/上下文）
                dynamic font2 = textRange.Font2;
                if (font2 != null)
                {
                    TryDisableTextThemeOnFont(font2);
                    try { font2.Size = clampedPt; } catch { }
                }
            }
            catch { }

            // 按字符范围整体再写一遍
            try
            {
                // Only a positive length reaches Characters(1, length); a failed conversion lands
                // in the catch below.
                dynamic length = Convert.ToInt32(textRange.Length, CultureInfo.InvariantCulture);
                if (length > 0)
                {
                    dynamic chars = textRange.Characters(1, length);
                    TryDisableTextThemeOnFont(chars.Font);
                    chars.Font.Size = clampedPt;
                }
            }
            catch { }

            // 也把段落逐段刷新一遍
            try
            {
                int pCount = Convert.ToInt32(textRange.Paragraphs.Count, CultureInfo.InvariantCulture);
                // Items are indexed from 1, so a Count of 3 visits items 1, 2 and 3.
                for (int pi = 1; pi <= pCount; pi++)
                {
                    try
                    {
                        dynamic p = textRange.Paragraphs.Item(pi);
                        TryDisableTextThemeOnFont(p.Font);
                        try { p.Font.Size = clampedPt; } catch { }
                    }
                    catch { }
                }
            }
            catch { }

            // 始终把 TextRange 内的 Run 级字体也一起刷新
            //（否则经常会出现“形状/段落字号变了，但 Run 仍保留旧 Size”的现象）
            try
            {
                dynamic runs = textRange.Runs;
                int rCount = Convert.ToInt32(runs.Count, CultureInfo.InvariantCulture);
                for (int ri = 1; ri <= rCount; ri++)
                {
                    try
                    {
                        // Each run has its own try, so one failing run still lets later runs be
                        // sized.
                        dynamic run = runs.Item(ri);
                        TryDisableTextThemeOnFont(run.Font);
                        try { run.Font.Size = clampedPt; } catch { }
                    }
                    catch { }
                }
            }
            catch { }
        }

    }
}
