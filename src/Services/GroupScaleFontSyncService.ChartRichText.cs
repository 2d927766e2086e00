/*
 * Sets a chart text element's font size to an already clamped value through three late-bound
 * routes, each in its own try block so one failing route does not stop the rest.
 */
namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static void ApplyClampedFontToChartRichText(dynamic element, float clamped)
        {
            if (element == null)
            {
                return;
            }

            TrySetAutoScaleFontMsoFalse(element);
            PrepareChartTextElementForScale(element);
            // The float is widened to double once and the same value is used by all three
            // attempts.
            double chartFpts = clamped;
            // An element lacking a member used here throws at run time; the empty catch skips only
            // this route.
            try
            {
                dynamic textFrame2 = element.Format.TextFrame2;
                dynamic textRange = textFrame2.TextRange;
                TryApplyFontSizeToTextRange2(textRange, chartFpts);
            }
            catch
            {
            }

            try
            {
                element.Font.Size = chartFpts;
            }
            catch
            {
            }

            // Runs even if the earlier routes failed.
            try
            {
                element.Characters.Font.Size = chartFpts;
            }
            catch
            {
            }
        }
    }
}
