namespace EVNERIA.Services {
    internal static partial class GroupScaleFontSyncService {
        private static void TryScaleChartTitleFonts(object chartTitle, float ratio) {
            // Casting to dynamic makes the runtime pick the TryScaleChartTextElementFonts overload
            // from chartTitle's actual type.
            TryScaleChartTextElementFonts((dynamic)chartTitle, ratio, 14f);
        }
    }
}
