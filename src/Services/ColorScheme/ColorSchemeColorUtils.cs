/*
 * Wraps the shared hex and HSL conversions and builds colour adjustments on them. Each adjustment
 * converts to HSL, changes hue, saturation or lightness, and converts back. Lerp blends along the
 * shorter arc of the hue circle, so a blend between two anchors does not sweep the long way round
 * the colour wheel.
 */
using System;
using System.Windows.Media;

namespace EVNERIA.Services.ColorScheme
{
    internal static class ColorSchemeColorUtils
    {
        internal static string NormalizeHex(string hex)
        {
            return EVNERIA.Services.ColorTools.ColorCore.NormalizeHex(hex, "#808080");
        }

        internal static (double H, double S, double L) RgbToHsl(Color c)
        {
            return EVNERIA.Services.ColorTools.ColorCore.RgbToHsl(c);
        }

        internal static Color HslToRgb(double h, double s, double l)
        {
            return EVNERIA.Services.ColorTools.ColorCore.HslToRgb(h, s, l);
        }

        internal static Color ApplyTone(Color baseColor, ColorSchemeTone tone)
        {
            (double h, double s, double l) = RgbToHsl(baseColor);
            // Any tone other than Warm or Cool leaves h and s unchanged, so the result is only the
            // HSL round trip of the input.
            switch (tone)
            {
                case ColorSchemeTone.Warm:
                    // Hue is in degrees, so h=350 becomes 368 and wraps to 8; saturation grows by
                    // 5% but is capped at 1.
                    h = NormalizeHue(h + 18);
                    s = Clamp01(s * 1.05);
                    break;
                case ColorSchemeTone.Cool:
                    h = NormalizeHue(h - 18);
                    s = Clamp01(s * 1.02);
                    break;
            }

            return HslToRgb(h, s, l);
        }

        internal static Color Lerp(Color a, Color b, double t)
        {
            t = Clamp01(t);
            (double h0, double s0, double l0) = RgbToHsl(a);
            (double h1, double s1, double l1) = RgbToHsl(b);
            // This takes the shorter way round the hue circle. From h0=350 to h1=10, dh=-340
            // becomes +20, so t=0.5 gives h=360 instead of 180.
            double dh = h1 - h0;
            if (dh > 180)
            {
                dh -= 360;
            }
            else if (dh < -180)
            {
                dh += 360;
            }

            // The hue is passed on unwrapped, so it can fall outside 0..360, as in the 360 case
            // above.
            double h = h0 + dh * t;
            double s = s0 + (s1 - s0) * t;
            double l = l0 + (l1 - l0) * t;
            return HslToRgb(h, s, l);
        }

        internal static double GetLightness(Color c) => RgbToHsl(c).L;

        internal static Color WithLightness(Color c, double l)
        {
            (double h, double s, _) = RgbToHsl(c);
            return HslToRgb(h, s, Clamp01(l));
        }

        internal static Color WithSaturation(Color c, double s)
        {
            (double h, _, double l) = RgbToHsl(c);
            return HslToRgb(h, Clamp01(s), l);
        }

        internal static Color Morandiize(Color c)
        {
            (double h, double s, double l) = RgbToHsl(c);
            // Saturation is squeezed into 0.08..0.50 and lightness into 0.04..0.96. For example,
            // s=1 becomes 0.50 and s=0 becomes 0.08.
            s = Clamp01(s * 0.42 + 0.08);
            l = Clamp01(l * 0.92 + 0.04);
            h = NormalizeHue(h + 8);
            return HslToRgb(h, s, l);
        }

        internal static Color ScientificDesaturate(Color c)
        {
            (double h, double s, double l) = RgbToHsl(c);
            // Saturation drops to 55%, and lightness maps into 0.02..0.98, which pulls the
            // extremes slightly toward the middle.
            s = Clamp01(s * 0.55);
            l = Clamp01(l * 0.96 + 0.02);
            return HslToRgb(h, s, l);
        }

        private static double NormalizeHue(double h)
        {
            // C# % keeps the dividend's sign, so -18 % 360 is -18 and needs +360 to land in [0,
            // 360).
            h %= 360;
            if (h < 0)
            {
                h += 360;
            }

            return h;
        }

        internal static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));
    }
}
