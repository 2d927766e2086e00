/*
 * Shared service-level choices: summary-diagram palettes and end caps, title placement, and UI
 * language. Each defaults to its first member, value 0.
 */
namespace EVNERIA.Services
{
    internal enum SummaryDiagramColorScheme
    {
        MorandiPairs,
        MorandiNatural,
        MorandiCool,
        MorandiWarm,
        BlueGreenMuted,
        OrangePurpleMuted,
        GrayPinkCyan,
        SoftMixed,
        LightDarkContrast,
        ScientificSoft,
    }

    internal enum SummaryDiagramEndCapStyle
    {
        Flat,
        Pointed,
        Round,
    }

    internal enum TitlePlacement
    {
        Below,
        Above,
    }

    /// <summary>
    /// Chinese is 0, so an unset preference reads as Chinese, not English.
    /// </summary>
    internal enum UiLanguagePreference
    {
        Chinese,
        English,
    }
}
