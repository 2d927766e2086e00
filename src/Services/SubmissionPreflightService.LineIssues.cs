/*
 * Flags a shape whose visible outline is thinner than the journal's minimum line width.
 */
using System;
using System.Collections.Generic;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class SubmissionPreflightService
    {
        private static void CollectLineIssues(PowerPoint.Shape shape, JournalTemplate journal, ICollection<string> tooThinLines)
        {
            // A minimum of zero or less turns the check off.
            if (shape == null || journal.MinLineWidthPt <= 0)
            {
                return;
            }

            // Any failure while reading the line properties leaves the shape unreported.
            try
            {
                dynamic shapeObject = shape;
                if (shapeObject.Line == null || (int)shapeObject.Line.Visible != MsoTrue)
                {
                    return;
                }

                dynamic weight = Convert.ToDouble(shapeObject.Line.Weight, System.Globalization.CultureInfo.CurrentCulture);

                // Zero weights are skipped, and the 0.01 pt tolerance means that against a 0.5 pt
                // minimum, 0.495 passes but 0.48 is flagged.
                if (weight > 0 && weight + 0.01 < journal.MinLineWidthPt)
                {
                    // The weight is shown with up to two decimals, such as "(0.25 pt)".
                    AddLimited(tooThinLines, string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "{0} ({1:0.##} pt)",
                        ShapeRef(shape),
                        weight));
                }
            }
            catch
            {
            }
        }
    }
}
