/*
 * Scales the fonts of one chart axis (tick labels and title) and of one series' data labels by a
 * ratio. Each COM access sits in its own empty catch, so a failing step skips only itself. For an
 * axis, auto-scaling is switched off first. The tick label size is then read, the tick font is
 * scaled, and the size read before scaling goes to the title helper.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using System;
using System.Windows;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static void TryScaleChartAxisFontsForAxisGroup(dynamic chart, int xlAxisType, int axisGroup, float ratio)
        {
            // If the axis cannot be fetched, nothing else runs for it.
            if (!GroupScaleFontSyncService.TryGetChartAxis(chart, xlAxisType, axisGroup, out dynamic axis))
            {
                return;
            }
            try
            {
                GroupScaleFontSyncService.TrySetAutoScaleFontMsoFalse(axis);
            }
            catch
            {
            }
            float? tickFontSize = null;
            try
            {
                // Captured before the scaling below, so the title helper gets the unscaled size;
                // it stays null if reading fails.
                tickFontSize = GroupScaleFontSyncService.CoercePositiveFontPoints(axis.TickLabels.Font.Size);
            }
            catch
            {
            }
            try
            {
                GroupScaleFontSyncService.TryScaleFontSizeProperty(axis.TickLabels.Font, ratio);
            }
            catch
            {
            }
            try
            {
                // HasTitle may arrive as a boolean or as the COM value -1 for true; anything false
                // skips the title.
                if (Convert.ToBoolean(axis.HasTitle))
                {
                    dynamic axisTitle = axis.AxisTitle;
                    GroupScaleFontSyncService.TryScaleAxisTitleWithTickFallback(axis, axisTitle, ratio, 11f, tickFontSize);
                }
            }
            catch
            {
            }
        }

        private static void TryScaleSeriesDataLabelsFonts(dynamic series, float ratio)
        {
            if (series == null)
            {
                return;
            }
            try
            {
                // A series without data labels returns before DataLabels is touched.
                if (!Convert.ToBoolean(series.HasDataLabels))
                {
                    return;
                }
                GroupScaleFontSyncService.TryScaleFontSizeProperty(series.DataLabels.Font, ratio);
            }
            catch
            {
            }
        }
    }
}
