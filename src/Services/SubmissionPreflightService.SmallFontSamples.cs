/*
 * Adds an entry naming a shape and its font size to a list when the size falls below the journal's
 * positive minimum point size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PowerPointType = Microsoft.Office.Interop.PowerPoint.PpMediaType;
using Ppt = Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    internal static partial class SubmissionPreflightService
    {
        private static void TryAddTooSmallFontSample(dynamic? font, Ppt::Shape shape, JournalTemplate? journal, ICollection<string> tooSmallFonts)
        {
            // A minimum of zero or less turns the check off.
            if (font == null || journal == null || journal.MinFontSizePt <= 0)
            {
                return;
            }

            // Any failure reading or converting the size skips the sample.
            try
            {
                var size = Convert.ToDouble(font.Size, CultureInfo.CurrentCulture);
                // The 0.01 margin keeps near-equal sizes from being flagged: with a minimum of 8,
                // 7.995 passes and 7.98 is flagged.
                if (size > 0 && size + 0.01 < journal.MinFontSizePt)
                {
                    AddLimited(tooSmallFonts, string.Format(CultureInfo.CurrentCulture, "{0} ({1:0.#} pt)", ShapeRef(shape), size));
                }
            }
            catch
            {
            }
        }
    }
}
