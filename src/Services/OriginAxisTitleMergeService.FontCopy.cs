/*
 * Copies font formatting from one text range to another through late-bound calls, so any object
 * exposing a matching Font member can be passed; every failure is swallowed.
 */
using NetOffice.PowerPointApi;
using PowerPointShape = NetOffice.PowerPointApi.Shape;
using PPT = Microsoft.Office.Interop.PowerPoint;
using WinForms = System.Windows.Forms;

namespace EVNERIA.Services
{
    /// <summary>
    /// Axis title 会从 Origin 小图里被偶发拼散成单个字母。
    /// 这里通过 PowerPoint 对象模型把被拆开的小文本框逐个再合并回一个文本框。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Either range being null returns with nothing changed, and callers get no signal when
        /// only part of the formatting was copied.
        /// </summary>
        private static void CopyFontFromSourceRange(object sourceRange, object targetRange)
        {
            dynamic source = sourceRange;
            dynamic target = targetRange;

            if (source == null || target == null)
            {
                return;
            }

            try
            {
                dynamic sourceFont = source.Font;
                dynamic targetFont = target.Font;

                targetFont.Name = sourceFont.Name;
                targetFont.Size = sourceFont.Size;
                targetFont.Bold = sourceFont.Bold;
                targetFont.Italic = sourceFont.Italic;
                targetFont.Color.RGB = sourceFont.Color.RGB;

                // Separate try blocks keep an error here from undoing the name, size, bold, italic
                // and colour already set.
                try { targetFont.Superscript = sourceFont.Superscript; } catch { }
                try { targetFont.Subscript = sourceFont.Subscript; } catch { }
            }
            catch
            {
                // Runs when any main property copy throws; it retries just name and size, and
                // assignments that already succeeded stay in place.
                try
                {
                    target.Font.Name = source.Font.Name;
                    target.Font.Size = source.Font.Size;
                }
                catch { }
            }
        }

    }
}
