/*
 * Recolors a shape's fill toward a target hue and saturation through late-bound COM calls, tinting
 * each gradient stop or the single foreground color of a solid fill. TryTintOleRgb computes each
 * new color and decides whether a color changes. Any exception ends the method with false.
 */
using System;

namespace EVNERIA.Services
{
    public static partial class SchematicAssetHueRecolorService
    {
        private static bool TintFill(object shape, float targetH, float targetS)
        {
            const int fillTypeSolid = 1;
            const int fillTypeGradient = 3;
            const int notThemeColor = 0;

            try
            {
                dynamic fill = ((dynamic)shape).Fill;
                // An invisible fill is left untouched and reported as unchanged.
                if ((int)fill.Visible == 0)
                    return false;

                int fillType = (int)fill.Type;
                if (fillType == fillTypeGradient)
                {
                    dynamic stops = fill.GradientStops;
                    int count = (int)stops.Count;
                    bool changed = false;
                    // Gradient stops are indexed from 1, so the loop runs from 1 to count
                    // inclusive. The method returns true if at least one stop is retinted.
                    for (int i = 1; i <= count; i++)
                    {
                        dynamic stop = stops[i];
                        int rgb = (int)stop.Color.RGB;
                        float transparency = 0f;
                        // Transparency is read before the color write and written back afterwards,
                        // so the stop keeps it. If the read fails, the value stays 0.
                        try { transparency = (float)stop.Transparency; } catch { }

                        int tinted;
                        if (TryTintOleRgb(rgb, targetH, targetS, out tinted))
                        {
                            // The theme-color link is cleared before the RGB value is written.
                            try { stop.Color.ObjectThemeColor = notThemeColor; } catch { }
                            stop.Color.RGB = tinted;
                            try { stop.Transparency = transparency; } catch { }
                            changed = true;
                        }
                    }
                    return changed;
                }

                if (fillType == fillTypeSolid)
                {
                    int rgb = (int)fill.ForeColor.RGB;
                    float transparency = 0f;
                    try { transparency = (float)fill.Transparency; } catch { }

                    int tinted;
                    if (!TryTintOleRgb(rgb, targetH, targetS, out tinted))
                        return false;

                    try { fill.ForeColor.ObjectThemeColor = notThemeColor; } catch { }
                    fill.ForeColor.RGB = tinted;
                    try { fill.Transparency = transparency; } catch { }
                    return true;
                }
            }
            catch
            {
            }
            // Fill types other than solid or gradient also end here.
            return false;
        }
    }
}
