/*
 * Option sets for building and applying color schemes: the generating algorithm, tone, base-color
 * position, post-processing, colormap targeting and spacing, journal presets and chart previews.
 * Each enum numbers its members from 0 in the order written, so its first member is also the value
 * of any unset field or default().
 */
namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// Morandi (5) and ScientificLowSat (6) also appear in ColorSchemePostProcess under other
    /// numbers. A plain cast from this enum would turn Morandi into 5, which names nothing there,
    /// so map them by name.
    /// </summary>
    internal enum ColorSchemeAlgorithm
    {
        Analogous,
        Complementary,
        Interpolation,
        Divergent,
        LightnessGradient,
        Morandi,
        ScientificLowSat,
        Triadic,
        SplitComplementary,
        Tetradic,
        SequentialScale,
        CategoricalScale,
        DivergentScale,
    }

    internal enum ColorSchemeApplyMode
    {
        SolidFill,
        HueShiftPreserveGradient,
    }

    internal enum ColorSchemeChartPreview
    {
        Line,
        Bar,
        Scatter,
    }

    internal enum ColorSchemeColormapApplyMode
    {
        Sequential,
        ByLeft,
        ByTop,
        ByHeight,
        ByBottomZ,
        SummaryHeatmap,
    }

    internal enum ColorSchemeColormapSpacing
    {
        Equal,
        Weighted,
    }

    internal enum ColorSchemeJournalPreset
    {
        Nature,
        Cell,
        Science,
    }

    internal enum ColorSchemeMode
    {
        BaseDarkest,
        BaseCentered,
        BaseLightest,
    }

    /// <summary>
    /// None is 0, so an unset field means no post-processing.
    /// </summary>
    internal enum ColorSchemePostProcess
    {
        None,
        ScientificLowSat,
        Morandi,
        UniformLightness,
    }

    internal enum ColorSchemeTone
    {
        Neutral,
        Warm,
        Cool,
    }
}
