/*
 * Reads the active presentation's slide-master theme colors into a ten-entry palette ordered to
 * match the ten base columns, supplies a fixed fallback palette in the same order, and copies
 * theme color slots from one presentation's master to another. Both COM paths go through dynamic,
 * and any exception becomes a false result rather than propagating, so a caller can switch to
 * FallbackTenColumnBases when TryReadTenColumnBases fails.
 */
using System.Drawing;
using pp = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 读取当前文档主题色（母版 ThemeColorScheme），与 PowerPoint 十列基色顺序对齐。
    /// </summary>
    internal static class PresentationThemeColorReader
    {
        /// <summary>
        /// 十列顺序：白底、黑底、灰底、深蓝、六个强调色。
        /// 取值为主题色方案槽位（1 深色1、2 浅色1、3 深色2、4 浅色2、5–10 强调色1–6）。
        /// </summary>
        private static readonly int[] ThemeColumnIndices =
        {
            2,
            1,
            4,
            3,
            5,
            6,
            7,
            8,
            9,
            10
        };

        /// <summary>
        /// 十列均用母版主题色（含白底、黑底）。
        /// </summary>
        public static bool TryReadTenColumnBases(pp.Application app, out Color[] bases)
        {
            bases = null;
            // Without an active presentation there is no master to read, so bases stays null and
            // the caller gets false.
            if (app?.ActivePresentation == null) return false;
            try
            {
                dynamic p = app.ActivePresentation;
                dynamic scheme = p.SlideMaster.Theme.ThemeColorScheme;
                Color[] list = new Color[10];
                for (int i = 0; i < 10; i++)
                {
                    // ThemeColumnIndices maps each column to a scheme slot; for example, column 0
                    // reads slot 2 and column 1 reads slot 1, which puts light before dark.
                    dynamic col = scheme[ThemeColumnIndices[i]];
                    int ole = (int)col.RGB;
                    // RGB is an OLE color integer, and FromOle converts it to a Color.
                    list[i] = ColorTranslator.FromOle(ole);
                }

                // bases is assigned only after all ten slots are read, so a failure on any slot
                // leaves it null.
                bases = list;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static Color[] FallbackTenColumnBases()
        {
            return new[]
            {
                Color.FromArgb(255, 255, 255),
                Color.FromArgb(0, 0, 0),
                Color.FromArgb(238, 236, 225), // #EEECE1
                Color.FromArgb(31, 73, 125),
                Color.FromArgb(79, 129, 189),
                Color.FromArgb(192, 80, 77),
                Color.FromArgb(155, 187, 89),
                Color.FromArgb(128, 100, 162),
                Color.FromArgb(75, 172, 198),
                Color.FromArgb(247, 150, 70)
            };
        }

        /// <summary>
        /// 将源演示文稿母版主题的 12 个主题色槽逐一复制到目标演示文稿母版主题。
        /// </summary>
        public static bool TryCopyThemeColorScheme(pp.Presentation source, pp.Presentation destination)
        {
            if (source == null || destination == null) return false;
            try
            {
                dynamic dSrc = source;
                dynamic dDst = destination;
                dynamic srcScheme = dSrc.SlideMaster.Theme.ThemeColorScheme;
                dynamic dstScheme = dDst.SlideMaster.Theme.ThemeColorScheme;
                int ok = 0;
                for (int t = 1; t <= 12; t++)
                {
                    try
                    {
                        dynamic srcSlot = srcScheme[t];
                        dynamic dstSlot = dstScheme[t];
                        // A slot that cannot be read or written is skipped, and the method returns
                        // true when at least one of the 12 slots was copied.
                        dstSlot.RGB = (int)srcSlot.RGB;
                        ok++;
                    }
                    catch
                    {
                        // 单槽写入失败时跳过，继续下一槽
                    }
                }

                return ok > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
