/*
 * Computes per-pixel layer blending on float RGB channels, working in the 0 to 1 range.
 * BlendModeColor is the core: separable modes combine each channel on its own through small
 * helpers. The four non-separable modes go through BlendNonSeparable, which rebuilds colour from
 * Lum, Sat, SetSat, SetLum and ClipColor. BlendPixel, CompositePixelPs and CompositePixelBakeUpper
 * wrap that result with opacity, fill and alpha handling, and ModeLabelZh supplies Chinese display
 * labels. All members are static and hold no state, so calls can be made in any order.
 */
using System;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 单层合成用：按混合模式计算基色与混合色，再按屏幕不透明度 lerp。
    /// </summary>
    internal static class SchematicBlendMath
    {
        /// <param name="ar,ag,ab">下方背景 RGB（与混合色空间一致）</param>
        /// <param name="br,bg,bb">当前层有效混合色 RGB</param>
        public static void BlendModeColor(
            SchematicBlendMode mode,
            float ar, float ag, float ab,
            float br, float bg, float bb,
            out float or, out float og, out float ob)
        {
            // Channel inputs are not clamped here, so the modes that skip Clamp01 (Multiply,
            // Screen, Difference, Exclusion and others) stay within 0 to 1 only when every input
            // already does.
            switch (mode)
            {
                case SchematicBlendMode.Normal:
                    or = br; og = bg; ob = bb;
                    break;
                case SchematicBlendMode.Darken:
                    or = Math.Min(ar, br); og = Math.Min(ag, bg); ob = Math.Min(ab, bb);
                    break;
                case SchematicBlendMode.Multiply:
                    // Multiply example: a backdrop of 0.8 under a layer of 0.5 gives 0.4.
                    or = ar * br; og = ag * bg; ob = ab * bb;
                    break;
                case SchematicBlendMode.ColorBurn:
                    or = ColorBurn(ar, br); og = ColorBurn(ag, bg); ob = ColorBurn(ab, bb);
                    break;
                case SchematicBlendMode.LinearBurn:
                    // Linear burn example: 0.6 + 0.3 − 1 = −0.1, which is clamped to 0.
                    or = Clamp01(ar + br - 1f); og = Clamp01(ag + bg - 1f); ob = Clamp01(ab + bb - 1f);
                    break;
                case SchematicBlendMode.Lighten:
                    or = Math.Max(ar, br); og = Math.Max(ag, bg); ob = Math.Max(ab, bb);
                    break;
                case SchematicBlendMode.Screen:
                    or = 1f - (1f - ar) * (1f - br);
                    og = 1f - (1f - ag) * (1f - bg);
                    ob = 1f - (1f - ab) * (1f - bb);
                    break;
                case SchematicBlendMode.ColorDodge:
                    or = ColorDodge(ar, br); og = ColorDodge(ag, bg); ob = ColorDodge(ab, bb);
                    break;
                case SchematicBlendMode.LinearDodge:
                    or = Clamp01(ar + br); og = Clamp01(ag + bg); ob = Clamp01(ab + bb);
                    break;
                case SchematicBlendMode.Overlay:
                    or = Overlay(ar, br); og = Overlay(ag, bg); ob = Overlay(ab, bb);
                    break;
                case SchematicBlendMode.SoftLight:
                    or = SoftLight(ar, br); og = SoftLight(ag, bg); ob = SoftLight(ab, bb);
                    break;
                case SchematicBlendMode.HardLight:
                    // Hard light reuses Overlay with the arguments swapped, so the 0.5 threshold
                    // tests the layer colour instead of the backdrop.
                    or = Overlay(br, ar); og = Overlay(bg, ag); ob = Overlay(bb, ab);
                    break;
                case SchematicBlendMode.VividLight:
                    or = VividLight(ar, br); og = VividLight(ag, bg); ob = VividLight(ab, bb);
                    break;
                case SchematicBlendMode.LinearLight:
                    // Linear light example: a backdrop of 0.5 with a layer of 0.75 gives 0.5 + 1.5
                    // − 1 = 1.0.
                    or = Clamp01(ar + 2f * br - 1f); og = Clamp01(ag + 2f * bg - 1f); ob = Clamp01(ab + 2f * bb - 1f);
                    break;
                case SchematicBlendMode.PinLight:
                    or = PinLight(ar, br); og = PinLight(ag, bg); ob = PinLight(ab, bb);
                    break;
                case SchematicBlendMode.HardMix:
                    or = HardMix(ar, br); og = HardMix(ag, bg); ob = HardMix(ab, bb);
                    break;
                case SchematicBlendMode.Difference:
                    or = Math.Abs(ar - br); og = Math.Abs(ag - bg); ob = Math.Abs(ab - bb);
                    break;
                case SchematicBlendMode.Exclusion:
                    or = ar + br - 2f * ar * br;
                    og = ag + bg - 2f * ag * bg;
                    ob = ab + bb - 2f * ab * bb;
                    break;
                case SchematicBlendMode.Hue:
                case SchematicBlendMode.Saturation:
                case SchematicBlendMode.Color:
                case SchematicBlendMode.Luminosity:
                    // Hue, saturation, colour and luminosity cannot be computed one channel at a
                    // time, because they mix luminance and saturation across all three channels.
                    BlendNonSeparable(mode, ar, ag, ab, br, bg, bb, out or, out og, out ob);
                    break;
                default:
                    // Any mode value not listed falls back to the Normal result, the layer colour
                    // unchanged.
                    or = br; og = bg; ob = bb;
                    break;
            }
        }

        /// <summary>
        /// 按混合模式得到混合色后，再按屏幕不透明度与背景 lerp。
        /// </summary>
        public static void BlendPixel(
            SchematicBlendMode mode,
            float ar, float ag, float ab,
            float br, float bg, float bb,
            float opacity,
            out float or, out float og, out float ob)
        {
            // Example: Multiply with a backdrop of 0.8 and a layer of 0.5 blends to 0.4; at
            // opacity 0.5 the output is 0.8 + (0.4 − 0.8) × 0.5 = 0.6.
            BlendModeColor(mode, ar, ag, ab, br, bg, bb, out var blendedR, out var blendedG, out var blendedB);
            opacity = Clamp01(opacity);
            or = ar + (blendedR - ar) * opacity;
            og = ag + (blendedG - ag) * opacity;
            ob = ab + (blendedB - ab) * opacity;
        }

        /// <summary>
        /// 带透明度的单层合成：Normal 时 fill 折入覆盖率，其余模式 fill 作用于混合色与背景之间的 lerp。
        /// </summary>
        public static void CompositePixelPs(
            SchematicBlendMode mode,
            float ar, float ag, float ab, float aa,
            float br, float bg, float bb, float ba,
            float opacity, float fill,
            out float or, out float og, out float ob, out float oa)
        {
            aa = Clamp01(aa);
            ba = Clamp01(ba);
            opacity = Clamp01(opacity);
            fill = Clamp01(fill);

            // For Normal, fill scales coverage just as opacity does. For the other modes, coverage
            // uses only layer alpha and opacity, and fill instead pulls the blended colour back
            // toward the backdrop.
            var coverage = ba * opacity;
            if (mode == SchematicBlendMode.Normal)
                coverage = ba * opacity * fill;

            // A layer with effectively no coverage leaves the backdrop pixel, including its alpha,
            // untouched.
            if (coverage < 1e-5f)
            {
                or = ar; og = ag; ob = ab; oa = aa;
                return;
            }

            float dr, dg, db;
            if (mode == SchematicBlendMode.Normal)
            {
                dr = br;
                dg = bg;
                db = bb;
            }
            else
            {
                BlendModeColor(mode, ar, ag, ab, br, bg, bb, out var blendedR, out var blendedG, out var blendedB);
                dr = ar + (blendedR - ar) * fill;
                dg = ag + (blendedG - ag) * fill;
                db = ab + (blendedB - ab) * fill;
            }

            // Source-over alpha. Example: coverage 0.5 over backdrop alpha 0.5 gives 0.5 + 0.5 ×
            // 0.5 = 0.75.
            oa = coverage + aa * (1f - coverage);
            if (oa < 1e-5f)
            {
                or = 0f; og = 0f; ob = 0f; oa = 0f;
                return;
            }

            // Dividing by the output alpha returns straight colour, not premultiplied colour.
            // Example: layer 1.0 at coverage 0.5 over backdrop 0 at alpha 0.5 gives (0.5 + 0) /
            // 0.75 ≈ 0.667.
            or = (dr * coverage + ar * aa * (1f - coverage)) / oa;
            og = (dg * coverage + ag * aa * (1f - coverage)) / oa;
            ob = (db * coverage + ab * aa * (1f - coverage)) / oa;
        }

        /// <summary>
        /// 烘焙上层：输出当前层合成后的颜色与覆盖率；背景全透明时以白色作为基色计算混合。
        /// </summary>
        public static void CompositePixelBakeUpper(
            SchematicBlendMode mode,
            float ar, float ag, float ab, float aa,
            float br, float bg, float bb, float ba,
            float opacity, float fill,
            out float or, out float og, out float ob, out float oa)
        {
            ba = Clamp01(ba);
            aa = Clamp01(aa);
            opacity = Clamp01(opacity);
            fill = Clamp01(fill);

            // Coverage follows the same rule as in CompositePixelPs. The returned colour, however,
            // is the layer's own result and is not mixed with the backdrop by coverage.
            var coverage = mode == SchematicBlendMode.Normal ? ba * opacity * fill : ba * opacity;
            if (coverage < 1e-5f)
            {
                // With no coverage the output is fully transparent black rather than the backdrop,
                // because this method returns only the layer's contribution.
                or = 0f; og = 0f; ob = 0f; oa = 0f;
                return;
            }

            float dr, dg, db;
            if (mode == SchematicBlendMode.Normal)
            {
                dr = br;
                dg = bg;
                db = bb;
            }
            else if (aa < 1e-5f)
            {
                // When the backdrop is transparent, white stands in as the base colour. Example:
                // Multiply of a layer at 0.4 against white gives 0.4; at fill 0.5 the result is 1
                // + (0.4 − 1) × 0.5 = 0.7.
                BlendModeColor(mode, 1f, 1f, 1f, br, bg, bb, out var whiteR, out var whiteG, out var whiteB);
                dr = 1f + (whiteR - 1f) * fill;
                dg = 1f + (whiteG - 1f) * fill;
                db = 1f + (whiteB - 1f) * fill;
            }
            else
            {
                BlendModeColor(mode, ar, ag, ab, br, bg, bb, out var blendedR, out var blendedG, out var blendedB);
                dr = ar + (blendedR - ar) * fill;
                dg = ag + (blendedG - ag) * fill;
                db = ab + (blendedB - ab) * fill;
            }

            or = dr;
            og = dg;
            ob = db;
            // The caller receives coverage as alpha and must composite this colour over the
            // backdrop itself.
            oa = coverage;
        }

        /// <summary>
        /// Returns a Chinese label for each named mode; any other value falls back to the enum
        /// member's name.
        /// </summary>
        public static string ModeLabelZh(SchematicBlendMode mode)
        {
            switch (mode)
            {
                case SchematicBlendMode.Normal: return "正常";
                case SchematicBlendMode.Darken: return "变暗";
                case SchematicBlendMode.Multiply: return "正片叠底";
                case SchematicBlendMode.ColorBurn: return "颜色加深";
                case SchematicBlendMode.LinearBurn: return "线性加深";
                case SchematicBlendMode.Lighten: return "变亮";
                case SchematicBlendMode.Screen: return "滤色";
                case SchematicBlendMode.ColorDodge: return "颜色减淡";
                case SchematicBlendMode.LinearDodge: return "线性减淡(添加)";
                case SchematicBlendMode.Overlay: return "叠加";
                case SchematicBlendMode.SoftLight: return "柔光";
                case SchematicBlendMode.HardLight: return "强光";
                case SchematicBlendMode.VividLight: return "亮光";
                case SchematicBlendMode.LinearLight: return "线性光";
                case SchematicBlendMode.PinLight: return "点光";
                case SchematicBlendMode.HardMix: return "实色混合";
                case SchematicBlendMode.Difference: return "差值";
                case SchematicBlendMode.Exclusion: return "排除";
                case SchematicBlendMode.Hue: return "色相";
                case SchematicBlendMode.Saturation: return "饱和度";
                case SchematicBlendMode.Color: return "颜色";
                case SchematicBlendMode.Luminosity: return "明度";
                default: return mode.ToString();
            }
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// Example: a backdrop of 0.6 under a layer of 0.5 gives 1 − 0.4 / 0.5 = 0.2. A near-zero
        /// layer value returns 0 so the division never runs on zero.
        /// </summary>
        private static float ColorBurn(float a, float b)
        {
            if (b <= 1e-6f) return 0f;
            return Clamp01(1f - (1f - a) / b);
        }

        /// <summary>
        /// Example: a backdrop of 0.3 under a layer of 0.5 gives 0.3 / 0.5 = 0.6. A layer value at
        /// or near 1 returns 1 instead of dividing by zero.
        /// </summary>
        private static float ColorDodge(float a, float b)
        {
            if (b >= 0.999999f) return 1f;
            return Clamp01(a / (1f - b));
        }

        /// <summary>
        /// Below 0.5 the backdrop is multiplied, doubled; at or above 0.5 it is screened, doubled.
        /// Both branches give 0.5 × b at the threshold, so the curve stays continuous.
        /// </summary>
        private static float Overlay(float a, float b) =>
            a < 0.5f ? 2f * a * b : 1f - 2f * (1f - a) * (1f - b);

        /// <summary>
        /// A layer value at or below 0.5 darkens the backdrop through a quadratic term. Above 0.5
        /// it moves the backdrop toward d, which is a cubic for dark backdrops up to 0.25 and a
        /// square root above that.
        /// </summary>
        private static float SoftLight(float a, float b)
        {
            if (b <= 0.5f)
                return Clamp01(a - (1f - 2f * b) * a * (1f - a));
            float d;
            if (a <= 0.25f)
                d = ((16f * a - 12f) * a + 4f) * a;
            else
                d = (float)Math.Sqrt(a);
            return Clamp01(a + (2f * b - 1f) * (d - a));
        }

        /// <summary>
        /// The layer range is split and rescaled. Example: 0.25 becomes ColorBurn with 0.5, and
        /// 0.75 becomes ColorDodge with 0.5.
        /// </summary>
        private static float VividLight(float a, float b)
        {
            if (b < 0.5f)
                return ColorBurn(a, 2f * b);
            return ColorDodge(a, 2f * b - 1f);
        }

        /// <summary>
        /// Example: a backdrop of 0.7 with a layer of 0.25 gives min(0.7, 0.5) = 0.5.
        /// </summary>
        private static float PinLight(float a, float b)
        {
            if (b < 0.5f)
                return Math.Min(a, 2f * b);
            return Math.Max(a, 2f * b - 1f);
        }

        /// <summary>
        /// The threshold is inclusive at 1. Example: 0.3 + 0.7 = 1 gives 1, while 0.3 + 0.6 gives
        /// 0.
        /// </summary>
        private static float HardMix(float a, float b) => (a + b < 1f) ? 0f : 1f;

        /// <summary>
        /// Hue takes the layer's hue with the backdrop's saturation and luminance. Saturation takes
        /// the layer's saturation with the backdrop's hue and luminance. Color keeps the layer's
        /// hue and saturation at the backdrop's luminance.
        /// </summary>
        private static void BlendNonSeparable(
            SchematicBlendMode mode,
            float ar, float ag, float ab,
            float br, float bg, float bb,
            out float or, out float og, out float ob)
        {
            switch (mode)
            {
                case SchematicBlendMode.Hue:
                    SetSat(br, bg, bb, Sat(ar, ag, ab), out var hr, out var hg, out var hb);
                    SetLum(hr, hg, hb, Lum(ar, ag, ab), out or, out og, out ob);
                    break;
                case SchematicBlendMode.Saturation:
                    SetSat(ar, ag, ab, Sat(br, bg, bb), out var sr, out var sg, out var sb);
                    SetLum(sr, sg, sb, Lum(ar, ag, ab), out or, out og, out ob);
                    break;
                case SchematicBlendMode.Color:
                    SetLum(br, bg, bb, Lum(ar, ag, ab), out or, out og, out ob);
                    break;
                default:
                    // Only Luminosity reaches this branch from BlendModeColor: it keeps the
                    // backdrop's hue and saturation at the layer's luminance.
                    SetLum(ar, ag, ab, Lum(br, bg, bb), out or, out og, out ob);
                    break;
            }
        }

        /// <summary>
        /// The weights sum to exactly 1, so adding the same amount to every channel shifts Lum by
        /// that same amount, which SetLum relies on.
        /// </summary>
        private static float Lum(float r, float g, float b) =>
            0.30f * r + 0.59f * g + 0.11f * b;

        private static float Sat(float r, float g, float b)
        {
            var mx = Math.Max(r, Math.Max(g, b));
            var mn = Math.Min(r, Math.Min(g, b));
            return mx - mn;
        }

        /// <summary>
        /// Rescales the channels so that min becomes 0 and max becomes s, keeping the relative
        /// position of the middle one. Example: (0.2, 0.5, 0.8) with s = 0.3 becomes (0, 0.15,
        /// 0.3). A grey input, where all channels are equal, becomes all zeros.
        /// </summary>
        private static void SetSat(float r, float g, float b, float s, out float or, out float og, out float ob)
        {
            SortChannels(r, g, b, out var minIdx, out var midIdx, out var maxIdx, out var minV, out var midV, out var maxV);
            if (maxV > minV)
            {
                midV = (midV - minV) * s / (maxV - minV);
                maxV = s;
            }
            else
            {
                midV = 0f;
                maxV = 0f;
            }
            minV = 0f;
            // The three indices are a permutation of 0, 1 and 2, so each output channel is written
            // exactly once below.
            or = 0f; og = 0f; ob = 0f;
            AssignChannel(minIdx, minV, ref or, ref og, ref ob);
            AssignChannel(midIdx, midV, ref or, ref og, ref ob);
            AssignChannel(maxIdx, maxV, ref or, ref og, ref ob);
        }

        /// <summary>
        /// Three compare-and-swap steps fully sort three values. The index outputs carry along the
        /// original channel each value came from, with 0 for red, 1 for green and 2 for blue.
        /// </summary>
        private static void SortChannels(
            float r, float g, float b,
            out int iMin, out int iMid, out int iMax,
            out float minV, out float midV, out float maxV)
        {
            iMin = 0;
            iMid = 1;
            iMax = 2;
            minV = r;
            midV = g;
            maxV = b;
            if (minV > midV) { Swap(ref minV, ref midV); Swap(ref iMin, ref iMid); }
            if (midV > maxV) { Swap(ref midV, ref maxV); Swap(ref iMid, ref iMax); }
            if (minV > midV) { Swap(ref minV, ref midV); Swap(ref iMin, ref iMid); }
        }

        /// <summary>
        /// Any index other than 0 or 1 writes blue.
        /// </summary>
        private static void AssignChannel(int idx, float v, ref float r, ref float g, ref float b)
        {
            switch (idx) { case 0: r = v; break; case 1: g = v; break; default: b = v; break; }
        }

        private static void Swap(ref float a, ref float b) { var t = a; a = b; b = t; }
        private static void Swap(ref int a, ref int b) { var t = a; a = b; b = t; }

        /// <summary>
        /// Shifting every channel by the same d gives exactly the target luminance before clipping;
        /// ClipColor then keeps that luminance while bringing the channels into range.
        /// </summary>
        private static void SetLum(float r, float g, float b, float lum, out float or, out float og, out float ob)
        {
            var d = lum - Lum(r, g, b);
            or = r + d;
            og = g + d;
            ob = b + d;
            ClipColor(ref or, ref og, ref ob);
        }

        /// <summary>
        /// Channels that fall out of range are scaled toward the luminance l rather than clamped
        /// one by one, so l is preserved. Example: (−0.2, 0.5, 0.5) has l = 0.29, and red scales to
        /// 0.29 − 0.49 × 0.29 / 0.49 = 0.
        /// </summary>
        private static void ClipColor(ref float r, ref float g, ref float b)
        {
            var l = Lum(r, g, b);
            var nMin = Math.Min(r, Math.Min(g, b));
            var nMax = Math.Max(r, Math.Max(g, b));
            // The tolerance check skips the rescale when l equals the extreme, since the division
            // by l − nMin would then be by zero.
            if (nMin < 0f && Math.Abs(l - nMin) > 1e-8f)
            {
                r = l + (r - l) * l / (l - nMin);
                g = l + (g - l) * l / (l - nMin);
                b = l + (b - l) * l / (l - nMin);
            }
            if (nMax > 1f && Math.Abs(nMax - l) > 1e-8f)
            {
                r = l + (r - l) * (1f - l) / (nMax - l);
                g = l + (g - l) * (1f - l) / (nMax - l);
                b = l + (b - l) * (1f - l) / (nMax - l);
            }
            // The final clamp catches small float rounding left after rescaling, and any case the
            // tolerance checks skipped.
            r = Clamp01(r); g = Clamp01(g); b = Clamp01(b);
        }
    }
}
