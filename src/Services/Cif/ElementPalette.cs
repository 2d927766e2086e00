/*
 * Supplies default per-element colors and radii for rendering, plus helpers that convert colors to
 * and from hex text and build default element styles. Each lookup first reduces the element text
 * to a symbol with Normalize. Any symbol missing from the table falls back to the gray placeholder
 * entry X, so blank or unknown input still gets a color and radius. GetDisplayRadius uses its own
 * fixed sizes for a handful of common elements and derives all others from the table's covalent
 * radius.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace EVNERIA.Services.Cif
{
    internal static class ElementPalette
    {
        /// <summary>
        /// Case-insensitive map from element symbol to display color and covalent radius. The X
        /// entry is what the getters below return for any symbol not listed.
        /// </summary>
        private static readonly Dictionary<string, (Color Color, double Radius)> Defaults =
            new Dictionary<string, (Color Color, double Radius)>(StringComparer.OrdinalIgnoreCase)
            {
                ["H"] = (Color.FromRgb(255, 255, 255), 0.31),
                ["C"] = (Color.FromRgb(144, 144, 144), 0.76),
                ["N"] = (Color.FromRgb( 48,  80, 248), 0.71),
                ["O"] = (Color.FromRgb(255,  48,  48), 0.66),
                ["F"] = (Color.FromRgb(144, 224,  80), 0.57),
                ["P"] = (Color.FromRgb(255, 128,   0), 1.07),
                ["S"] = (Color.FromRgb(255, 255,  48), 1.05),
                ["Cl"] = (Color.FromRgb( 31, 240,  31), 0.99),
                ["Br"] = (Color.FromRgb(166,  41,  41), 1.14),
                ["I"] = (Color.FromRgb(148,   0, 148), 1.33),
                ["Fe"] = (Color.FromRgb(224, 102,  51), 1.16),
                ["Cu"] = (Color.FromRgb(200, 128,  51), 1.18),
                ["Ni"] = (Color.FromRgb( 80, 200,  80), 1.24),
                ["Co"] = (Color.FromRgb(240, 144, 160), 1.16),
                ["Mn"] = (Color.FromRgb(204, 128, 204), 1.17),
                ["Cr"] = (Color.FromRgb(138, 153, 199), 1.18),
                ["Ti"] = (Color.FromRgb(191, 194, 199), 1.36),
                ["Zn"] = (Color.FromRgb(125, 128, 176), 1.22),
                ["Al"] = (Color.FromRgb(191, 166, 166), 1.21),
                ["Si"] = (Color.FromRgb(240, 200, 160), 1.11),
                ["Li"] = (Color.FromRgb(204, 128, 255), 1.28),
                ["Na"] = (Color.FromRgb(171,  92, 242), 1.66),
                ["K"] = (Color.FromRgb(143,  64, 212), 2.03),
                ["Ca"] = (Color.FromRgb( 61, 255,  61), 1.76),
                ["Mg"] = (Color.FromRgb(138, 255,   0), 1.41),
                ["Ba"] = (Color.FromRgb(  0, 201,   0), 2.15),
                ["Sr"] = (Color.FromRgb(  0, 255,   0), 1.95),
                ["La"] = (Color.FromRgb(112, 212, 255), 2.07),
                ["Ce"] = (Color.FromRgb(255, 255, 199), 2.04),
                ["Y"] = (Color.FromRgb(148, 255, 255), 1.90),
                ["Zr"] = (Color.FromRgb(148, 224, 224), 1.75),
                ["Mo"] = (Color.FromRgb( 84, 181, 181), 1.54),
                ["W"] = (Color.FromRgb( 33, 148, 214), 1.62),
                ["V"] = (Color.FromRgb(199, 166, 166), 1.53),
                ["Nb"] = (Color.FromRgb(115, 166, 205), 1.64),
                ["Ta"] = (Color.FromRgb( 76, 166, 201), 1.70),
                ["Ru"] = (Color.FromRgb( 36, 143, 143), 1.46),
                ["Pd"] = (Color.FromRgb(  0, 105, 133), 1.39),
                ["Pt"] = (Color.FromRgb(208, 208, 224), 1.36),
                ["Au"] = (Color.FromRgb(255, 209,  35), 1.36),
                ["Ag"] = (Color.FromRgb(192, 192, 192), 1.45),
                ["Pb"] = (Color.FromRgb( 87,  89,  97), 1.46),
                ["Sn"] = (Color.FromRgb(102, 128, 128), 1.39),
                ["Bi"] = (Color.FromRgb(158,  79, 181), 1.48),
                ["Se"] = (Color.FromRgb(255, 161,   0), 1.20),
                ["Te"] = (Color.FromRgb(212, 122,   0), 1.38),
                ["B"] = (Color.FromRgb(255, 181, 181), 0.84),
                ["X"] = (Color.FromRgb(200, 200, 200), 0.80)
            };

        internal static Color GetDefaultColor(string element)
        {
            // An unlisted symbol such as "Xe" gets the X color, RGB 200, 200, 200.
            if (!Defaults.TryGetValue(Normalize(element), out (Color Color, double Radius) value))
            {
                return Defaults["X"].Color;
            }

            return value.Color;
        }

        internal static double GetCovalentRadius(string element)
        {
            // Uses the same fallback as GetDefaultColor, so an unlisted symbol gives 0.80.
            if (!Defaults.TryGetValue(Normalize(element), out (Color Color, double Radius) value))
            {
                return Defaults["X"].Radius;
            }

            return value.Radius;
        }

        internal static double GetDisplayRadius(string element)
        {
            string normalized = Normalize(element);

            // The fixed sizes here, covering several light elements, halogens and transition
            // metals, take priority over the table.
            switch (normalized)
            {
                case "H":
                    return 0.35;
                case "C":
                    return 0.55;
                case "N":
                    return 0.65;
                case "O":
                    return 0.62;
                case "F":
                    return 0.58;
                case "Cl":
                    return 0.95;
                case "Br":
                    return 1.05;
                case "I":
                    return 1.15;
                case "Cr":
                    return 0.95;
                case "Ni":
                    return 0.92;
                case "Fe":
                    return 0.90;
                case "Cu":
                    return 0.90;
                case "Mn":
                    return 0.92;
                case "Co":
                    return 0.90;
                default:
                    // Other elements scale the covalent radius by 0.85 with a floor of 0.55. Na
                    // gives 1.66 × 0.85 = 1.411, and an unlisted symbol gives 0.80 × 0.85 = 0.68.
                    return Math.Max(0.55, GetCovalentRadius(normalized) * 0.85);
            }
        }

        internal static string ColorToHex(Color color)
        {
            // Only red, green and blue are written, so alpha is dropped. A half-transparent red
            // becomes #FF0000.
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        internal static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return fallback;
            }

            try
            {
                // WPF's ColorConverter accepts forms such as #RRGGBB, #AARRGGBB and named colors.
                // Any parse failure lands in the catch and returns the fallback instead of
                // propagating.
                return (Color)ColorConverter.ConvertFromString(hex.Trim());
            }
            catch
            {
                return fallback;
            }
        }

        internal static ElementRenderStyle CreateDefaultStyle(string element)
        {
            string normalized = Normalize(element);
            // The color is stored as hex text, which fits the string ColorHex property serialized
            // with the render options. RadiusScale starts at the neutral 1.0.
            return new ElementRenderStyle
            {
                Element = normalized,
                ColorHex = ColorToHex(GetDefaultColor(normalized)),
                RadiusScale = 1.0
            };
        }

        /// <summary>
        /// Blank or null input becomes the placeholder "X", and surrounding whitespace is trimmed
        /// before the symbol is read.
        /// </summary>
        internal static string Normalize(string element)
        {
            if (string.IsNullOrWhiteSpace(element))
            {
                return "X";
            }

            element = element.Trim();
            // An uppercase letter followed by a lowercase one is read as a two-letter symbol, so
            // "Fe3+" gives "Fe" and "Cl1" gives "Cl".
            if (element.Length >= 2 && char.IsUpper(element[0]) && char.IsLower(element[1]))
            {
                return element.Substring(0, 2);
            }

            // Everything else keeps only the first character, uppercased. "O2-" gives "O", "CL"
            // gives "C", and "fe" gives "F", which the table then treats as fluorine. "1" gives
            // "1", which is unlisted and falls back to X.
            return element.Substring(0, 1).ToUpperInvariant();
        }
    }
}
