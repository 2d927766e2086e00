namespace EVNERIA.Services
{
    /// <summary>配色方案显示名，顺序与 <see cref="SummaryDiagramColorScheme"/> 一致（下拉框序号即枚举值）。</summary>
    internal static class SummaryDiagramColorSchemeNames
    {
        /// <summary>
        /// Order must match the enum, because the dropdown index is cast to it. A new array is
        /// built on every read, so the names come from UiText at call time.
        /// </summary>
        internal static string[] All => new[]
        {
            UiLanguageStore.UiText("莫兰迪双档（推荐）", "Morandi pairs (recommended)"),
            UiLanguageStore.UiText("莫兰迪·自然", "Morandi natural"),
            UiLanguageStore.UiText("莫兰迪·冷色", "Morandi cool"),
            UiLanguageStore.UiText("莫兰迪·暖色", "Morandi warm"),
            UiLanguageStore.UiText("蓝绿提亮", "Blue-green muted"),
            UiLanguageStore.UiText("橙紫（受控饱和）", "Orange-purple muted"),
            UiLanguageStore.UiText("灰粉青混配", "Gray-pink-cyan"),
            UiLanguageStore.UiText("柔和混配", "Soft mixed"),
            UiLanguageStore.UiText("浅深对比", "Light-dark contrast"),
            UiLanguageStore.UiText("科研扁平", "Scientific flat"),
        };
    }
}
