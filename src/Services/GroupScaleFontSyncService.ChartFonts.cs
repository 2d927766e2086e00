/*
 * Scales the fonts of a PowerPoint chart by one ratio through late-bound COM calls. Auto-scaling
 * is switched off first. Then the chart title, the axes, the legend and each series' data labels
 * are scaled in turn. Each step sits in its own try/catch, so a part that is missing or throws is
 * skipped and the later steps still run.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services {
    internal static partial class GroupScaleFontSyncService {
        /// <summary>
        /// A null chart returns at once with nothing changed. The ratio is passed unchanged to
        /// every helper.
        /// </summary>
        private static void ScalePowerPointChartFonts(dynamic chart, float ratio) {
            if ((chart == null))  {
                return;
            };
            // Auto-scaling is turned off on the chart and its axis titles before any font size is
            // written.
            TrySetAutoScaleFontMsoFalse(chart);
            TryApplyAutoScaleFontFalseToAxisTitles(chart);

            // ---------------------------
            // 图表整体标题（ChartTitle）
            // ---------------------------
            float? chartTitleFontSize = null;
            try
            {
                // HasTitle comes back as a boolean. The title size is read before any scaling so
                // the legend is given the unscaled value.
                if (Convert.ToBoolean(chart.HasTitle) && chart.ChartTitle != null)
                {
                    chartTitleFontSize = CoercePositiveFontPoints(chart.ChartTitle.Font.Size);
                }
            }
            catch { }

            try
            {
                dynamic chartTitle = chart.ChartTitle;
                if (chartTitle != null)
                {
                    TrySetAutoScaleFontMsoFalse(chartTitle);
                    bool hasTitle = false;
                    try
                    {
                        hasTitle = Convert.ToBoolean(chart.HasTitle);
                    }
                    catch { }
                    // If HasTitle reads false or throws, a title whose text is not blank still
                    // counts as present and is scaled.
                    if (!hasTitle)
                    {
                        try
                        {
                            dynamic titleText = Convert.ToString(chartTitle.Text, CultureInfo.InvariantCulture);
                            hasTitle = !string.IsNullOrWhiteSpace(titleText);
                        }
                        catch { }
                    }
                    if (hasTitle)
                    {
                        TryScaleChartTitleFonts(chartTitle, ratio);
                    }
                }
            }
            catch { }

            // ---------------------------
            // X/Y 轴标题与刻度标签字号
            // ---------------------------
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisCategory, XlAxisGroupPrimary, ratio);
            // These six calls cover the category, value and series axes, each on the primary and
            // the secondary axis group.
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisCategory, XlAxisGroupSecondary, ratio);
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisValue, XlAxisGroupPrimary, ratio);
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisValue, XlAxisGroupSecondary, ratio);
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisSeries, XlAxisGroupPrimary, ratio);
            TryScaleChartAxisFontsForAxisGroup(chart, XlAxisSeries, XlAxisGroupSecondary, ratio);

            // ---------------------------
            // 图例字号
            // ---------------------------
            try
            {
                if (Convert.ToBoolean(chart.HasLegend))
                {
                    TrySetAutoScaleFontMsoFalse(chart.Legend);
                    // The legend gets the title size captured before scaling, or null if no size
                    // was read.
                    TryScaleLegendAllFonts(chart.Legend, ratio, chartTitleFontSize);
                }
            }
            catch { }

            // ---------------------------
            // 各系列数据标签字号
            // ---------------------------
            try
            {
                dynamic seriesColl = chart.SeriesCollection;
                int seriesCount = (int)seriesColl.Count;
                // SeriesCollection is 1-based, so s runs from 1 through Count, and zero series
                // means no pass. The try wraps the whole loop, so an exception on one series
                // leaves the later series unscaled.
                for (int s = 1; s <= seriesCount; s++)
                {
                    TryScaleSeriesDataLabelsFonts(seriesColl.Item(s), ratio);
                }
            }
            catch { }
        }
    }
}
