/*
 * Turns off automatic font scaling on a chart's axis titles through late-bound COM calls, covering
 * three axis types in both axis groups. Each COM access is wrapped so that a missing axis, title
 * or property skips only that step.
 */
namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static void TrySetAutoScaleFontMsoFalse(dynamic comObject)
        {
            if (comObject == null) return;
            // The integer 0 is tried first. Boolean false is attempted only when that assignment
            // throws, and a second failure is ignored.
            try
            {
                comObject.AutoScaleFont = 0;
                return;
            }
            catch { }

            try { comObject.AutoScaleFont = false; } catch { }
        }

        private static bool TryGetChartAxis(dynamic chart, int xlAxisType, int axisGroup, out dynamic axis)
        {
            axis = null;
            if (chart == null) return false;
            try
            {
                axis = chart.Axes(xlAxisType, axisGroup);
                return axis != null;
            }
            catch
            {
                // Only the primary group is retried with the axis type alone when the two-argument
                // call throws. A secondary-group failure returns false.
                if (axisGroup == XlAxisGroupPrimary)
                {
                    try
                    {
                        axis = chart.Axes(xlAxisType);
                        return axis != null;
                    }
                    catch { return false; }
                }
                return false;
            }
        }

        private static void TryApplyAutoScaleFontFalseToAxisTitles(dynamic chart)
        {
            if (chart == null) return;
            var axisTypes = new[] { XlAxisCategory, XlAxisValue, XlAxisSeries };
            var axisGroups = new[] { XlAxisGroupPrimary, XlAxisGroupSecondary };
            // Six type-and-group pairs are tried. A failure on one axis is caught inside the loop,
            // so the remaining pairs still run.
            foreach (var xl in axisTypes)
            {
                foreach (var grp in axisGroups)
                {
                    if (!TryGetChartAxis(chart, xl, grp, out dynamic axis)) continue;
                    try
                    {
                        // HasTitle is read as a boolean (a nonzero tri-state also counts as
                        // titled); anything else, or a failed conversion, skips the axis.
                        if (!System.Convert.ToBoolean((object)axis.HasTitle)) continue;
                        var title = axis.AxisTitle;
                        TrySetAutoScaleFontMsoFalse(title);
                    }
                    catch { }
                }
            }
        }
    }
}
