/*
 * Copies a font profile's name, bold, italic and color onto a late-bound text range's Font object,
 * and swallows any failure.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void ApplyFontProfileNameBoldOnly(dynamic textRange, FontProfile profile)
        {
            dynamic font = null;
            if (textRange == null || profile == null)
            {
                return;
            }

            try
            {
                font = textRange.Font;
                // An empty or null name keeps the current face, but bold and italic are still
                // applied.
                if (!string.IsNullOrEmpty(profile.Name))
                {
                    font.Name = profile.Name;
                    // Each optional property has its own catch, so a font lacking it still
                    // receives the remaining settings.
                    try { font.NameAscii = profile.Name; } catch { }
                    try { font.NameFarEast = profile.Name; } catch { }
                }

                font.Bold = profile.Bold;
                font.Italic = profile.Italic;
                try { font.Color.RGB = profile.ColorRgb; } catch { }
            }
            catch
            {
            }
        }
    }
}
