/*
 * Records the font names used in one PowerPoint shape's text into the caller's fonts set, and
 * passes each text range's font on for the small-font check. Text is read through both TextFrame
 * and TextFrame2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EVNERIA.Services;
using OfficePowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
 internal static partial class SubmissionPreflightService
 {
 private static void CollectTextIssues(OfficePowerPoint.Shape shape, JournalTemplate journal, ISet<string> fonts, ICollection<string> tooSmallFonts)
 {
 if (shape == null) return;
 try
 {
 dynamic dynShape = shape;
 // Any exception from these late-bound reads is swallowed, so the shape is skipped rather than
 // stopping the preflight.
 var hasTextFrame = (int)dynShape.HasTextFrame == MsoTrue && dynShape.TextFrame != null;
 if (hasTextFrame && (int)dynShape.TextFrame.HasText == MsoTrue)
 {
 var range = dynShape.TextFrame.TextRange;
 if (range?.Font != null)
 {
 var fontName = Convert.ToString(range.Font.Name, CultureInfo.CurrentCulture) ?? string.Empty;
 if (!string.IsNullOrWhiteSpace(fontName))
 {
 fonts.Add(fontName.Trim());
 }
 TryAddTooSmallFontSample(range.Font, shape, journal, tooSmallFonts);
 }
 }
 }
 catch { }
 // This separate try still runs when the first pass threw, and a font name found by both passes is
 // stored once in the set.
 try
 {
 dynamic dynShape = shape;
 var tf2 = dynShape.TextFrame2;
 if (tf2 != null && (int)tf2.HasText == MsoTrue && tf2.TextRange?.Font != null)
 {
 var fontName = Convert.ToString(tf2.TextRange.Font.Name, CultureInfo.CurrentCulture) ?? string.Empty;
 if (!string.IsNullOrWhiteSpace(fontName))
 {
 fonts.Add(fontName.Trim());
 }
 TryAddTooSmallFontSample(tf2.TextRange.Font, shape, journal, tooSmallFonts);
 }
 }
 catch { }
 }
 }
}
