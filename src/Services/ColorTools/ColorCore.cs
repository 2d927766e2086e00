using System;
using System.Globalization;
using MediaColor = System.Windows.Media.Color;

namespace EVNERIA.Services.ColorTools
{
    /// <summary>
    /// 颜色换算：#RRGGBB 文本、OLE RGB（Red | Green&lt;&lt;8 | Blue&lt;&lt;16）与 HSL（H 0–360°，S/L 0–1）。
    /// </summary>
    internal static class ColorCore
    {
        /// <summary>Accepts "#RRGGBB", "RRGGBB" or "#RGB"; anything else gives the fallback.</summary>
        internal static string NormalizeHex(string hex, string fallback)
        {
            // The output is always uppercase "#RRGGBB". For example, "abc" becomes "#AABBCC".
            return TryParseRgb(hex, out byte r, out byte g, out byte b) ? FormatHex(r, g, b) : fallback;
        }

        /// <summary>Throws FormatException for text that is not a hex colour.</summary>
        internal static int HexToOle(string hex)
        {
            if (!TryParseRgb(hex, out byte r, out byte g, out byte b))
                throw new FormatException("无效的颜色值：" + hex);
            // For example, "#FF8000" gives 0x0080FF = 33023.
            return r | (g << 8) | (b << 16);
        }

        internal static string OleToHex(int ole)
        {
            // Bits above the low 24 are ignored.
            return FormatHex((byte)(ole & 0xFF), (byte)((ole >> 8) & 0xFF), (byte)((ole >> 16) & 0xFF));
        }

        internal static MediaColor ParseHex(string hex, MediaColor fallback)
        {
            return TryParseRgb(hex, out byte r, out byte g, out byte b) ? MediaColor.FromRgb(r, g, b) : fallback;
        }

        internal static string ToHex(MediaColor c)
        {
            return FormatHex(c.R, c.G, c.B);
        }

        internal static MediaColor FromOleMedia(int ole)
        {
            return MediaColor.FromRgb((byte)(ole & 0xFF), (byte)((ole >> 8) & 0xFF), (byte)((ole >> 16) & 0xFF));
        }

        internal static (double H, double S, double L) RgbToHsl(MediaColor c)
        {
            return RgbToHsl(c.R, c.G, c.B);
        }

        internal static (double H, double S, double L) RgbToHsl(System.Drawing.Color c)
        {
            return RgbToHsl(c.R, c.G, c.B);
        }

        /// <summary>Hue may lie outside 0–360 and is wrapped; S and L are clamped to 0–1.</summary>
        internal static MediaColor HslToRgb(double h, double s, double l)
        {
            // C# % keeps the sign, hence the +360 and the second %. For example, -30° becomes 330°
            // and then 0.9167 of a turn.
            h = ((h % 360d) + 360d) % 360d / 360d;
            s = Math.Max(0d, Math.Min(1d, s));
            l = Math.Max(0d, Math.Min(1d, l));
            // Zero saturation gives a grey at lightness l. The hue plays no part.
            if (s <= 0d)
            {
                byte v = ToByte(l);
                return MediaColor.FromRgb(v, v, v);
            }

            double q = l < 0.5d ? l * (1d + s) : l + s - l * s;
            double p = 2d * l - q;
            return MediaColor.FromRgb(
                ToByte(HueToChannel(p, q, h + 1d / 3d)),
                ToByte(HueToChannel(p, q, h)),
                ToByte(HueToChannel(p, q, h - 1d / 3d)));
        }

        private static (double H, double S, double L) RgbToHsl(byte rb, byte gb, byte bb)
        {
            double r = rb / 255d, g = gb / 255d, b = bb / 255d;
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double l = (max + min) / 2d;
            double d = max - min;
            // With all channels equal, hue and saturation are 0.
            if (d <= 0d)
                return (0d, 0d, l);

            // For example, pure red gives max 1, min 0, l 0.5, d 1, and so s = 1 / (1 + 0) = 1.
            double s = l > 0.5d ? d / (2d - max - min) : d / (max + min);
            double h;
            // The exact == comparison holds because max is one of these same r, g, b values.
            if (max == r)
                h = (g - b) / d + (g < b ? 6d : 0d);
            else if (max == g)
                h = (b - r) / d + 2d;
            else
                h = (r - g) / d + 4d;
            return (h * 60d, s, l);
        }

        private static double HueToChannel(double p, double q, double t)
        {
            // A single wrap is enough because callers pass h - 1/3 to h + 1/3, with h in 0–1.
            if (t < 0d) t += 1d;
            if (t > 1d) t -= 1d;
            if (t < 1d / 6d) return p + (q - p) * 6d * t;
            if (t < 0.5d) return q;
            if (t < 2d / 3d) return p + (q - p) * (2d / 3d - t) * 6d;
            return p;
        }

        private static byte ToByte(double v)
        {
            // The value is rounded and then clamped, so tiny float overshoots never wrap past 255.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v * 255d)));
        }

        private static string FormatHex(byte r, byte g, byte b)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        private static bool TryParseRgb(string hex, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrWhiteSpace(hex))
                return false;
            // All leading '#' characters are removed, so "##FFF" is accepted.
            string t = hex.Trim().TrimStart('#');
            // Short form: each digit is doubled, so "F80" becomes "FF8800".
            if (t.Length == 3)
                t = new string(new[] { t[0], t[0], t[1], t[1], t[2], t[2] });
            // Six hex digits always fit in an int, so the parsed value is never negative.
            if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
                return false;
            r = (byte)((v >> 16) & 0xFF);
            g = (byte)((v >> 8) & 0xFF);
            b = (byte)(v & 0xFF);
            return true;
        }
    }
}
