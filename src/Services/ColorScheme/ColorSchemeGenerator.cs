/*
 * Builds a palette of hex colour strings from a ColorSchemeOptions using fixed formulas only.
 * Generate normalizes the options, turns the base hex into a toned base colour, and dispatches on
 * the algorithm to one Build method, which returns Count colours derived from the base hue,
 * saturation and lightness or from two endpoint colours. ApplyMode then sorts that list by
 * lightness and rotates it so the colour nearest the base sits at the start, centre or end. The
 * result is converted to hex and de-duplicated, so it can hold fewer entries than Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// 确定性配色算法集合（不依赖 AI）。
    /// </summary>
    internal static class ColorSchemeGenerator
    {
        internal static List<string> Generate(ColorSchemeOptions opt,
            IList<string> favoriteEndpoints = null)
        {
            // Normalize runs on the object returned by Clone, or on fresh default options when opt
            // is null, rather than on the argument itself.
            opt = opt?.Clone() ?? new ColorSchemeOptions();
            opt.Normalize();
            // SteelBlue is passed as ParseHex's fallback colour. The tone is applied before any
            // algorithm, so every Build method and the nearest-colour search in ApplyMode work
            // from the toned colour, not the raw hex.
            var baseC = ColorSchemeColorUtils.ApplyTone(
                ElementPalette.ParseHex(opt.BaseHex, System.Windows.Media.Colors.SteelBlue),
                opt.Tone);

            List<Color> colors;
            switch (opt.Algorithm)
            {
                case ColorSchemeAlgorithm.Complementary:
                    colors = BuildComplementary(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.Interpolation:
                    colors = BuildInterpolation(favoriteEndpoints, opt.Count, baseC);
                    break;
                case ColorSchemeAlgorithm.Divergent:
                    colors = BuildDivergent(favoriteEndpoints, opt.Count, baseC);
                    break;
                case ColorSchemeAlgorithm.LightnessGradient:
                    colors = BuildLightnessGradient(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.Morandi:
                    colors = BuildMorandi(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.ScientificLowSat:
                    colors = BuildScientific(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.Triadic:
                    colors = BuildTriadic(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.SplitComplementary:
                    colors = BuildSplitComplementary(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.Tetradic:
                    colors = BuildTetradic(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.SequentialScale:
                    colors = BuildSequentialScale(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.CategoricalScale:
                    colors = BuildCategoricalScale(baseC, opt.Count);
                    break;
                case ColorSchemeAlgorithm.DivergentScale:
                    colors = BuildDivergentScale(baseC, opt.Count);
                    break;
                // Any algorithm value not matched above gets the analogous spread.
                default:
                    colors = BuildAnalogous(baseC, opt.Count);
                    break;
            }

            colors = ApplyMode(colors, baseC, opt.Mode);
            // Distinct ignores case and keeps first occurrences. Repeats therefore collapse:
            // Triadic with Count 6 cycles the same three hues, so only three strings come back.
            return colors
                .Select(c => ElementPalette.ColorToHex(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---------- Algorithms ----------

        private static List<Color> BuildAnalogous(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            // The hues span 28 degrees in total, centred on the base hue. For count 5, step is 7
            // and start is h-14, giving h-14, h-7, h, h+7, h+14. For count 1, step is 0 and the
            // single colour keeps the base hue. Hues are passed on unwrapped; their range is left
            // to HslToRgb.
            var step = count <= 1 ? 0 : 28.0 / Math.Max(1, count - 1);
            var start = h - step * (count - 1) * 0.5;
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                var hue = start + step * i;
                result.Add(ColorSchemeColorUtils.HslToRgb(hue, s, l));
            }
            return result;
        }

        private static List<Color> BuildComplementary(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var end = h + 180;
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                // The hue sweeps linearly from the base to its complement. For count 3, tt is 0,
                // 0.5 and 1, giving h, h+90 and h+180. A single colour takes the midpoint, h+90.
                var tt = count <= 1 ? 0.5 : i / (double)(count - 1);
                var hue = h + (end - h) * tt;
                // The factors peak at 1 when tt is 0.5 and fall to 0.85 for saturation and 0.88
                // for lightness at both ends, so the endpoint colours come out slightly duller and
                // darker than the middle one.
                var sat = ColorSchemeColorUtils.Clamp01(s * (0.85 + 0.15 * (1 - Math.Abs(tt - 0.5) * 2)));
                var lig = ColorSchemeColorUtils.Clamp01(l * (0.88 + 0.12 * (1 - Math.Abs(tt - 0.5) * 2)));
                result.Add(ColorSchemeColorUtils.HslToRgb(hue, sat, lig));
            }
            return result;
        }

        private static List<Color> BuildInterpolation(IList<string> favorites, int count, Color fallback)
        {
            // Only the first two endpoints are read. With exactly one non-blank favourite, they
            // are that favourite and the base colour.
            var endpoints = ResolveEndpoints(favorites, fallback);
            if (endpoints.Count < 2) return BuildAnalogous(fallback, count);
            var a = ElementPalette.ParseHex(endpoints[0], fallback);
            var b = ElementPalette.ParseHex(endpoints[1], fallback);
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                // Endpoints are hit exactly at tt 0 and tt 1. Two identical favourites produce a
                // constant list, which Generate then reduces to one entry.
                var tt = count <= 1 ? 0.5 : i / (double)(count - 1);
                result.Add(ColorSchemeColorUtils.Lerp(a, b, tt));
            }
            return result;
        }

        /// <summary>
        /// 发散色阶：两端收藏/基色 → 中性浅灰 → 两端，中间明度最高作为「0 附近」锚点。
        /// </summary>
        private static List<Color> BuildDivergent(IList<string> favorites, int count, Color fallback)
        {
            var endpoints = ResolveEndpoints(favorites, fallback);
            if (endpoints.Count < 2) return BuildComplementary(fallback, count);

            var c0 = ElementPalette.ParseHex(endpoints[0], fallback);
            var c1 = ElementPalette.ParseHex(endpoints[1], fallback);
            var center = ColorSchemeColorUtils.Lerp(c0, c1, 0.5);
            center = ColorSchemeColorUtils.WithLightness(center, 0.92);

            var result = new List<Color>();
            // The first half runs from c0 towards the centre, and the second half runs from the
            // centre to c1. For count 5, half is 2 and the t values are 0 and 0.5, then 0, 0.5 and
            // 1. The centre is therefore the first colour of the second half, and the first half
            // never reaches it.
            int half = count / 2;
            for (int i = 0; i < count; i++)
            {
                if (i < half)
                {
                    var t = i / (double)half;
                    result.Add(ColorSchemeColorUtils.Lerp(c0, center, t));
                }
                else
                {
                    int second = count - half;
                    int j = i - half;
                    // When count is 1, half is 0 and the single colour is c1. The i/half division
                    // in the first branch is never reached in that case.
                    var t = second <= 1 ? 1.0 : j / (double)(second - 1);
                    result.Add(ColorSchemeColorUtils.Lerp(center, c1, t));
                }
            }
            return result;
        }

        private static List<Color> BuildLightnessGradient(Color baseColor, int count)
        {
            var (h, s, _) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                var tt = count <= 1 ? 0.5 : i / (double)(count - 1);
                // Lightness runs from 0.22 to 0.84 at a fixed hue and saturation. A single colour
                // gets 0.53.
                var l = 0.22 + tt * 0.62;
                result.Add(ColorSchemeColorUtils.HslToRgb(h, s, l));
            }
            return result;
        }

        private static List<Color> BuildMorandi(Color baseColor, int count)
        {
            // The lightness gradient is built first and then adjusted in place, so the list keeps
            // the gradient's length and order.
            var list = BuildLightnessGradient(baseColor, count);
            for (int i = 0; i < list.Count; i++)
                list[i] = ColorSchemeColorUtils.Morandiize(list[i]);
            return list;
        }

        private static List<Color> BuildScientific(Color baseColor, int count)
        {
            // Scientific colours start from the same 28-degree analogous spread before each is
            // desaturated.
            var list = BuildAnalogous(baseColor, count);
            for (int i = 0; i < list.Count; i++)
                list[i] = ColorSchemeColorUtils.ScientificDesaturate(list[i]);
            return list;
        }

        private static List<Color> BuildTriadic(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var offsets = new[] { 0.0, 120.0, 240.0 };
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                var hue = h + offsets[i % 3];
                // The lightness factor cycles 0.9, 0.95 and 1.0 together with the hue offsets, so
                // colours i and i+3 are identical.
                var lig = ColorSchemeColorUtils.Clamp01(l * (0.9 + (i % 3) * 0.05));
                result.Add(ColorSchemeColorUtils.HslToRgb(hue, s, lig));
            }
            return result;
        }

        private static List<Color> BuildSplitComplementary(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            // The offsets 150 and 210 are the complement shifted by 30 degrees either way.
            // Saturation and lightness stay unchanged.
            var offsets = new[] { 0.0, 150.0, 210.0 };
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
                result.Add(ColorSchemeColorUtils.HslToRgb(h + offsets[i % 3], s, l));
            return result;
        }

        private static List<Color> BuildTetradic(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                // The hues repeat every four colours at 90-degree steps.
                var hue = h + (i % 4) * 90.0;
                result.Add(ColorSchemeColorUtils.HslToRgb(hue, s, l));
            }
            return result;
        }

        private static List<Color> BuildSequentialScale(Color baseColor, int count)
        {
            var (h, s, _) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                var tt = count <= 1 ? 0.5 : i / (double)(count - 1);
                // Lightness rises from 0.28 to 0.86 while saturation rises from 0.75·s to s, so
                // darker entries are also more muted.
                var l = 0.28 + tt * 0.58;
                var sat = ColorSchemeColorUtils.Clamp01(s * (0.75 + tt * 0.25));
                result.Add(ColorSchemeColorUtils.HslToRgb(h, sat, l));
            }
            return result;
        }

        /// <summary>等色相分类配色。</summary>
        private static List<Color> BuildCategoricalScale(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            // The hues are spread evenly around the full circle. For count 4, step is 90. Math.Max
            // stops a count of 0 from dividing by zero.
            var step = 360.0 / Math.Max(1, count);
            var result = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                var hue = h + i * step;
                result.Add(ColorSchemeColorUtils.HslToRgb(hue, ColorSchemeColorUtils.Clamp01(s * 0.88), ColorSchemeColorUtils.Clamp01(l)));
            }
            return result;
        }

        private static List<Color> BuildDivergentScale(Color baseColor, int count)
        {
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(baseColor);
            var c0 = ColorSchemeColorUtils.HslToRgb(h, s, ColorSchemeColorUtils.Clamp01(l * 0.85));
            var c1 = ColorSchemeColorUtils.HslToRgb(h + 180, s, ColorSchemeColorUtils.Clamp01(l * 0.85));
            // The neutral midpoint takes a hue a quarter turn from the base, with only 15% of its
            // saturation and lightness 0.94. The two ends are the base hue and its complement at
            // 85% of the base lightness.
            var midNeutral = ColorSchemeColorUtils.HslToRgb(h + 90, s * 0.15, 0.94);
            var result = new List<Color>();
            // The split and t values follow the same scheme as BuildDivergent, so the neutral
            // colour starts the second half.
            int half = count / 2;
            for (int i = 0; i < count; i++)
            {
                if (i < half)
                {
                    var t = i / (double)half;
                    result.Add(ColorSchemeColorUtils.Lerp(c0, midNeutral, t));
                }
                else
                {
                    int second = count - half;
                    int j = i - half;
                    var t = second <= 1 ? 1.0 : j / (double)(second - 1);
                    result.Add(ColorSchemeColorUtils.Lerp(midNeutral, c1, t));
                }
            }
            return result;
        }

        private static List<Color> ApplyMode(List<Color> colors, Color baseColor, ColorSchemeMode mode)
        {
            if (colors == null || colors.Count == 0) return colors;

            // The base colour's nearest match is searched in the lightness-sorted list, so baseIdx
            // is a position in that ascending order. The base colour itself need not be in the
            // list.
            var sorted = colors.OrderBy(c => ColorSchemeColorUtils.GetLightness(c)).ToList();
            var baseIdx = FindClosestIndex(sorted, baseColor);

            // Each rotation wraps the darker colours around to the end, so the returned list is in
            // ascending lightness only when no shift occurs.
            switch (mode)
            {
                case ColorSchemeMode.BaseCentered:
                    sorted = RotateToCenter(sorted, baseIdx);
                    break;
                case ColorSchemeMode.BaseLightest:
                    sorted = RotateToEnd(sorted, baseIdx);
                    break;
                default:
                    sorted = RotateToStart(sorted, baseIdx);
                    break;
            }
            return sorted;
        }

        private static int FindClosestIndex(IList<Color> colors, Color target)
        {
            // Because the comparison is strict, the first of several equally close colours wins.
            var best = 0;
            var bestDist = double.MaxValue;
            for (int i = 0; i < colors.Count; i++)
            {
                var c = colors[i];
                var d = ColorDistance(c, target);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        private static double ColorDistance(Color a, Color b)
        {
            var dr = a.R - b.R;
            var dg = a.G - b.G;
            var db = a.B - b.B;
            // This is the squared RGB distance. The square root is skipped because only
            // comparisons are needed, and the largest value, 3·255², fits easily in an int.
            return dr * dr + dg * dg + db * db;
        }

        private static List<Color> RotateToStart(List<Color> colors, int idx)
        {
            // An index of 0 returns the same list instance unchanged.
            if (idx <= 0) return colors;
            return colors.Skip(idx).Concat(colors.Take(idx)).ToList();
        }

        private static List<Color> RotateToEnd(List<Color> colors, int idx)
        {
            // Shift that moves the base to the last slot. For 5 colours with the base at index 1,
            // shift = 2, so the rotated order starts at old index 2 and the base lands at index 4.
            var shift = idx + 1;
            if (shift == 0) return colors;
            // When the base is already last, shift equals Count and the modulo turns it into 0, so
            // the order is kept.
            shift = ((shift % colors.Count) + colors.Count) % colors.Count;
            return colors.Skip(shift).Concat(colors.Take(shift)).ToList();
        }

        private static List<Color> RotateToCenter(List<Color> colors, int idx)
        {
            // For 5 colours the centre is index 2; with the base at index 4, shift = 2,
            // so the rotated order is 2,3,4,0,1 and the base sits at index 2.
            var center = colors.Count / 2;
            // For an even count, the centre is the upper middle, for example index 2 of 4. A
            // negative shift wraps: with 5 colours and the base at index 0, shift -2 becomes 3,
            // the order is 3,4,0,1,2, and the base lands at index 2.
            var shift = idx - center;
            shift = ((shift % colors.Count) + colors.Count) % colors.Count;
            return colors.Skip(shift).Concat(colors.Take(shift)).ToList();
        }

        private static List<string> ResolveEndpoints(IList<string> favorites, Color fallback)
        {
            var list = new List<string>();
            if (favorites != null)
            {
                foreach (var f in favorites)
                {
                    // Blank entries are dropped, but duplicates are kept.
                    if (!string.IsNullOrWhiteSpace(f))
                        list.Add(ColorSchemeColorUtils.NormalizeHex(f));
                }
            }
            // Two or more favourites are returned as they are, even beyond two.
            if (list.Count >= 2) return list;

            // With fewer than two favourites, the base hex and its 180-degree complement are
            // appended after any single favourite, so the list always holds at least two entries.
            var baseHex = ElementPalette.ColorToHex(fallback);
            list.Add(baseHex);
            var (h, s, l) = ColorSchemeColorUtils.RgbToHsl(fallback);
            list.Add(ColorSchemeColorUtils.NormalizeHex(
                ElementPalette.ColorToHex(ColorSchemeColorUtils.HslToRgb(h + 180, s, l))));
            return list;
        }
    }
}
