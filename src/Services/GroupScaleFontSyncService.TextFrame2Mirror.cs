/*
 * Reads a chart element's font size and writes it onto the element's TextFrame2 text range, so
 * both font paths carry the same point size.
 */
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.PowerPointApi;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static void TryMirrorChartElementFontSizeToTextFrame2(dynamic element)
        {
            if (element == null)
            {
                return;
            }

            // Every member access below is late-bound, so a missing property or failed call throws
            // and the empty catch ignores it.
            try
            {
                // A null result means no usable size, so nothing is written.
                dynamic f = CoercePositiveFontPoints(element.Font.Size);
                if (f == null)
                {
                    return;
                }

                double pt = (double)f;
                dynamic fmt = element.Format;
                dynamic tf2 = fmt.TextFrame2;
                dynamic tr = tf2.TextRange;
                TryApplyFontSizeToTextRange2(tr, pt);
            }
            catch
            {
            }
        }
    }
}
