/*
 * Option sets for schematic editing: layer blend modes, light-path width profiles, mask effects
 * and paint tools. All number from 0 in written order.
 */
namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// Twenty-two modes, Normal (0) to Luminosity (21). Darken is 1 and Lighten is 5 here, but the
    /// mask-effect enum numbers them 2 and 3, so the two enums do not convert by cast.
    /// </summary>
    internal enum SchematicBlendMode
    {
        Normal,
        Darken,
        Multiply,
        ColorBurn,
        LinearBurn,
        Lighten,
        Screen,
        ColorDodge,
        LinearDodge,
        Overlay,
        SoftLight,
        HardLight,
        VividLight,
        LinearLight,
        PinLight,
        HardMix,
        Difference,
        Exclusion,
        Hue,
        Saturation,
        Color,
        Luminosity,
    }

    internal enum SchematicLightPathWidthProfile
    {
        Parallel,
        Converge,
        ThroughLens,
    }

    internal enum SchematicMaskEffectKind
    {
        Blur,
        Fade,
        Darken,
        Lighten,
        Desaturate,
        Sharpen,
        Tint,
        Noise,
        MotionBlur,
    }

    /// <summary>
    /// Desaturate happens to be 4 in both this enum and the mask-effect enum. No other shared name
    /// lines up, so do not rely on that.
    /// </summary>
    internal enum SchematicPaintToolKind
    {
        Eraser,
        Dodge,
        Burn,
        Saturate,
        Desaturate,
        Clarity,
        Highlight,
        Shadow,
        Clone,
    }
}
