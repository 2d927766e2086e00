using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    /// <summary>端头样式下拉项，顺序与 <see cref="SummaryDiagramEndCapStyle"/> 的取值一致。</summary>
    internal static class SummaryDiagramEndCapStyleNames
    {
        internal static string[] All => new[]
        {
            UiLanguageStore.UiText("平头", "Flat"),
            UiLanguageStore.UiText("尖头", "Pointed"),
            UiLanguageStore.UiText("圆头", "Round"),
        };
    }
}
