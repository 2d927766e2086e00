/*
 * Builds gradient fills for PowerPoint shapes by deriving darker and lighter shades from one OLE
 * color and applying them through late-bound COM calls. Each fill method turns on a two-color
 * gradient, sets its angle, and may insert extra stops before hiding the shape's outline.
 * ApplyLineFlow instead colors and thickens the outline and hides the fill. Errors in optional
 * steps are swallowed; when a whole call fails, ApplyRingSegmentFlow falls back to a solid base
 * color and ApplyAlongPathFlow retries through ApplyRingSegmentFlow.
 */
using System;
using System.Drawing;
using Office = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 在已设 <see cref="SchematicAssetHueRecolorService"/> 接近理想色后，用渐变增添「明暗层次」与（可选）「三色走势」。
    /// COM 通过 Office <c>Fill</c> 使用 dynamic 调用（与 <see cref="SchematicAssetHueRecolorService"/> 一致），避免动态解析 Office 程序集类型加载 PIA。
    /// </summary>
    internal static class SchematicFancyArrowFill
    {
        /// <summary>
        /// Gradient style passed to TwoColorGradient; Visible flags use MsoFalse (0) to hide and -1
        /// (msoTrue) to show.
        /// </summary>
        private const int MsoGradientHorizontal = 1;
        private const int MsoFalse = 0;

        /// <summary>
        /// 环形：按扇区中线（线框顺时针角，0°=上）沿 Fill.visual 旋转 90°，使 OOXML fillToRect 的 t→r 与环槽径向一致（与 OfficeArtVisualFactory 的 90° 纠偏同构）。
        /// </summary>
        public static void ApplyRingSegmentFlow(
            Office.Shape shape,
            int baseOleRgb,
            float midDegCwFromTop,
            bool threeStops,
            float midLightness = 0.55f)
        {
            if (shape == null) return;
            try
            {
                // The three shades come from the same base, for example midLightness 0.55 gives a
                // light shade at min(0.85, 0.75) = 0.75.
                int darkOle = Darken(baseOleRgb, 0.28f);
                int midOle = Lighten(baseOleRgb, midLightness);
                int lightOle = Lighten(baseOleRgb, Math.Min(0.85f, midLightness + 0.2f));
                // The sector midpoint is turned a quarter turn to become the gradient angle: 0°
                // becomes 90°, and 300° becomes 390°, which normalizes to 30°.
                float gradAtPptOrigin = NormalizeDeg(midDegCwFromTop + 90f);
                dynamic fill = shape.Fill;
                fill.Visible = -1;
                // ForeColor is the first stop and BackColor the last, so the gradient runs from
                // the dark shade.
                fill.TwoColorGradient(MsoGradientHorizontal, 1);
                fill.ForeColor.RGB = darkOle;
                // With three stops the mid shade becomes the end color, and the lightest shade is
                // later inserted at position 0.5.
                fill.BackColor.RGB = threeStops ? midOle : lightOle;
                // A failed angle assignment keeps the colors already set instead of reaching the
                // solid-fill fallback.
                try
                {
                    fill.GradientAngle = gradAtPptOrigin;
                }
                catch { /* PPT 版本差异 */ }

                if (threeStops)
                {
                    TryInsertThirdStop(fill, lightOle);
                }

                try
                {
                    dynamic line = shape.Line;
                    line.Visible = MsoFalse;
                }
                catch { }
            }
            catch
            {
                // Any earlier failure leaves a plain solid fill in the unmodified base color.
                try
                {
                    dynamic fill = shape.Fill;
                    fill.Solid();
                    fill.ForeColor.RGB = baseOleRgb;
                }
                catch { }
            }
        }

        /// <summary>箭头杆等：显示并加粗线条、隐藏填充，线色略提亮</summary>
        public static void ApplyLineFlow(Office.Shape shape, int baseOleRgb, float angleDeg)
        {
            if (shape == null) return;
            try
            {
                dynamic line = shape.Line;
                line.Visible = -1;
                line.ForeColor.RGB = baseOleRgb;
                // Weight is raised to at least 1.5 points and never reduced.
                line.Weight = Math.Max(1.5f, (float)line.Weight);
                try
                {
                    dynamic fill = shape.Fill;
                    fill.Visible = MsoFalse;
                }
                catch { }
                try
                {
                    // Replaces the base color set above with a 15% lighter one; if this throws,
                    // the base color stays.
                    line.ForeColor.RGB = Lighten(baseOleRgb, 0.15f);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>布局环内「热源」：渐变模拟冷热沿圆环播动、发光感。</summary>
        public static void ApplyLoopBody(Office.Shape shape, int baseOleRgb, float angleDeg, bool emphasizeDarkEnd)
        {
            if (shape == null) return;
            try
            {
                // emphasizeDarkEnd darkens the first stop by 40% instead of 22%.
                int darkOle = Darken(baseOleRgb, emphasizeDarkEnd ? 0.40f : 0.22f);
                int brightOle = Lighten(baseOleRgb, 0.35f);
                int brighterOle = Lighten(baseOleRgb, 0.65f);
                dynamic fill = shape.Fill;
                fill.Visible = -1;
                fill.TwoColorGradient(MsoGradientHorizontal, 1);
                fill.ForeColor.RGB = darkOle;
                fill.BackColor.RGB = brighterOle;
                try
                {
                    fill.GradientAngle = NormalizeDeg(angleDeg);
                }
                catch { }
                // Always adds a middle stop, giving dark, then 35% lighter, then 65% lighter.
                TryInsertThirdStop(fill, brightOle);
                try
                {
                    dynamic line = shape.Line;
                    line.Visible = MsoFalse;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>大秤砣 / 传送带 / 箭头：色（黑、浅、灰、产品色等）随路径播动，近似「流动的光条/运动幅度」。</summary>
        public static void ApplyAlongPathFlow(
            Office.Shape shape,
            int baseOleRgb,
            float pathAngleDeg,
            bool threeStops,
            float midLightness = 0.52f)
        {
            if (shape == null) return;
            try
            {
                int darkOle = Darken(baseOleRgb, 0.32f);
                int midOle = Lighten(baseOleRgb, midLightness);
                int lightOle = Lighten(baseOleRgb, Math.Min(0.88f, midLightness + 0.22f));
                dynamic fill = shape.Fill;
                fill.Visible = -1;
                fill.TwoColorGradient(MsoGradientHorizontal, 1);
                fill.ForeColor.RGB = darkOle;
                fill.BackColor.RGB = threeStops ? midOle : lightOle;
                try
                {
                    fill.GradientAngle = NormalizeDeg(pathAngleDeg);
                }
                catch { }
                if (threeStops)
                {
                    // With the default 0.52, this stop is lightened by 0.286 and sits at 0.28; the
                    // light stop (min(0.88, 0.74) = 0.74) goes at 0.92.
                    int secondaryMid = Lighten(baseOleRgb, midLightness * 0.55f);
                    TryInsertThirdStop(fill, secondaryMid, 0.28f);
                    TryInsertThirdStop(fill, lightOle, 0.92f);
                }
                try
                {
                    dynamic line = shape.Line;
                    line.Visible = MsoFalse;
                }
                catch { }
            }
            catch
            {
                // The path angle is reused as the ring midpoint, so this fallback gradient ends up
                // a further 90° around.
                ApplyRingSegmentFlow(shape, baseOleRgb, pathAngleDeg, threeStops, midLightness);
            }
        }

        /// <summary>
        /// Inserts a stop with zero transparency, but only once the gradient already has its two
        /// end stops; any COM error leaves the fill unchanged.
        /// </summary>
        private static void TryInsertThirdStop(dynamic fill, int midOle, float position = 0.5f)
        {
            try
            {
                dynamic stops = fill.GradientStops;
                if ((int)stops.Count >= 2)
                {
                    stops.Insert(midOle, position, 0f);
                }
            }
            catch { }
        }

        private static void TryInsertThirdStop(dynamic fill, int midOle)
        {
            TryInsertThirdStop(fill, midOle, 0.5f);
        }

        private static float NormalizeDeg(float d)
        {
            // C# remainder keeps the sign, so -30 stays -30 here and becomes 330 below, while 720
            // becomes 0.
            d %= 360f;
            if (d < 0) d += 360f;
            return d;
        }

        private static int Darken(int ole, float amount)
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(ole);
            // Each channel is scaled by 1 − amount; an amount of 1 or more gives black. For
            // example, 200 with 0.28 becomes 144.
            float f = Math.Max(0f, 1f - amount);
            return SchematicAssetHueRecolorService.ColorToOle(Color.FromArgb((int)(c.R * f), (int)(c.G * f), (int)(c.B * f)));
        }

        private static int Lighten(int ole, float amount)
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(ole);
            // Each channel moves toward 255 by the clamped fraction, so 100 with 0.55 becomes 185.
            float t = Math.Max(0f, Math.Min(1f, amount));
            return SchematicAssetHueRecolorService.ColorToOle(Color.FromArgb(
                (int)(c.R + (255 - c.R) * t),
                (int)(c.G + (255 - c.G) * t),
                (int)(c.B + (255 - c.B) * t)));
        }
    }
}
