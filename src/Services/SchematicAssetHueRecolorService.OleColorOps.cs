/*
 * Works on colors in the OLE integer layout, with red in the low byte and blue in the third byte,
 * by converting them to HSL and back. VoteOle adds one color to a running vote for the dominant
 * hue. The two Try methods recolor one value: either rotate its hue or give it a target hue. The
 * recursive pair walks a shape tree and applies the tint to fills and lines. Colors whose
 * saturation is below MinChroma count as grey and are skipped or handled apart.
 */
using System;
using System.Drawing;
#pragma warning disable CS0618

namespace EVNERIA.Services
{
    /// <summary>
    /// صباغة الأشكال الملوّنة داخل أصول PowerPoint لتقارب لون العلامة.
    /// المبدأ: تدوير ثابت للدرجة اللونية (درجات مختلفة ← درجات مختلفة) مع الحفاظ على
    /// الإشباع والسطوع الأصليين.
    /// </summary>
    public static partial class SchematicAssetHueRecolorService
    {
        private static void VoteOle(int oleRgb, float alphaWeight, ref double sinSum, ref double cosSum, ref double weightSum)
        {
            Color c = OleToColor(oleRgb);
            RgbToHsl(c, out float h, out float s, out float l);
            // Greys carry no real hue, so they cast no vote.
            if (s < MinChroma)
                return;
            // Hues are summed as weighted unit vectors, so that 350° and 10° average to 0° rather
            // than 180°. For example, h=90, s=0.5 and alphaWeight=1 add 0.5 to sinSum, 0 to cosSum
            // and 0.5 to weightSum.
            float w = s * alphaWeight;
            double hRad = h * Math.PI / 180.0;
            sinSum += Math.Sin(hRad) * w;
            cosSum += Math.Cos(hRad) * w;
            weightSum += w;
        }

        private static bool TryShiftOleRgb(int oleRgb, float hueDeltaDeg, out int nextOle)
        {
            nextOle = oleRgb;
            Color src = OleToColor(oleRgb);
            RgbToHsl(src, out float h, out float s, out float l);
            if (s < MinChroma)
                return false;

            float nextH = NormalizeHue(h + hueDeltaDeg);
            Color tgt = HslToColor(nextH, s, l);
            // Packs the result back into OLE order: R + G·256 + B·65536.
            nextOle = tgt.R | (tgt.G << 8) | (tgt.B << 16);
            return nextOle != oleRgb;
        }

        private static bool TryTintOleRgb(int oleRgb, float targetH, float targetS, out int nextOle)
        {
            nextOle = oleRgb;
            Color src = OleToColor(oleRgb);
            // Near-white colors stay untouched, even if they are tinted slightly.
            if (src.R > 248 && src.G > 248 && src.B > 248)
                return false;

            RgbToHsl(src, out float h, out float s, out float l);
            if (s >= MinChroma)
            {
                Color tgt = HslToColor(NormalizeHue(targetH), s, l);
                nextOle = tgt.R | (tgt.G << 8) | (tgt.B << 16);
                return nextOle != oleRgb;
            }

            // Grey input has no saturation to keep, so a new saturation is derived from its
            // lightness. Values under 0.02 would not change the color visibly.
            float newS = ComputeGreyTintSaturation(l, targetS);
            if (newS < 0.02f)
                return false;

            Color tintColor = HslToColor(NormalizeHue(targetH), newS, l);
            nextOle = tintColor.R | (tintColor.G << 8) | (tintColor.B << 16);
            return nextOle != oleRgb;
        }

        private static bool ApplyGreyTintRecursive(dynamic shape, int targetOleRgb)
        {
            // The target's hue and saturation are computed once, before recursion starts. A grey
            // target gives no hue to tint with.
            RgbToHsl(OleToColor(targetOleRgb), out float targetH, out float targetS, out _);
            if (targetS < MinChroma)
                return false;
            return ApplyGreyTintRecursiveCore(shape, targetH, targetS);
        }

        private static bool ApplyGreyTintRecursiveCore(dynamic shape, float targetH, float targetS)
        {
            bool changed = false;
            try
            {
                if ((int)shape.Type == (int)NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup)
                {
                    int cnt = (int)shape.GroupItems.Count;
                    // GroupItems is indexed from 1.
                    for (int x = 1; x <= cnt; x++)
                        changed |= ApplyGreyTintRecursiveCore(shape.GroupItems[x], targetH, targetS);
                    return changed;
                }

                changed |= TintFill(shape, targetH, targetS);
                changed |= TintLine(shape, targetH, targetS);
            }
            catch { }
            return changed;
        }
    }
}
