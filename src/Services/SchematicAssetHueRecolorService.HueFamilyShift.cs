/*
 * Recolours PowerPoint shapes and bitmaps into the hue family of a target OLE colour by turning
 * hues through one shared angle, keeping each colour's saturation and lightness. The angle is the
 * target's HSL hue minus the source's dominant hue, normalised to 0..360. A target under MinChroma
 * gives no angle. For shapes, TryShiftToHueFamily computes the angle once, then recurses through
 * groups, or falls back to a grey tint when no angle exists. TryPreviewShiftBitmap does the same
 * on a 32-bit copy of a bitmap, taking the dominant hue from alpha-weighted pixel votes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicAssetHueRecolorService
    {
        /// <summary>Colours under this HSL saturation count as grey and carry no hue.</summary>
        private const float MinChroma = 0.08f;

        /// <summary>OLE colour (0xBBGGRR) to an opaque Color.</summary>
        public static Color ColorFromOle(int ole) => OleToColor(ole);

        /// <summary>
        /// Packs red into the low byte, green into the next and blue into the third, the inverse of
        /// OleToColor; alpha is dropped, so (R 0x2B, G 0x6C, B 0xB0) gives 0xB06C2B.
        /// </summary>
        public static int ColorToOle(Color c) => c.R | (c.G << 8) | (c.B << 16);

        public static bool TryShiftOleRgbPublic(int oleRgb, float hueDeltaDeg, out int nextOle)
            => TryShiftOleRgb(oleRgb, hueDeltaDeg, out nextOle);

        /// <summary>
        /// Hue turn that brings the shape's dominant hue to the target colour's hue; false when the
        /// shape or the target has no hue.
        /// </summary>
        public static bool TryComputeHueDeltaFromShape(Shape shape, int targetOleRgb, out float hueDelta)
        {
            hueDelta = 0f;
            if (shape == null) return false;
            RgbToHsl(OleToColor(targetOleRgb), out float th, out float ts, out _);
            // A target under MinChroma counts as grey, so there is no hue to aim at and the caller
            // has to tint instead.
            if (ts < MinChroma || !TryFindDominantHue(shape, out float dom)) return false;
            // Example: target hue 200° and dominant hue 350° give -150°, normalised to 210°;
            // turning 350° by 210° lands on 200°.
            hueDelta = NormalizeHue(th - dom);
            return true;
        }

        /// <summary>
        /// Turns the asset to the target's hue family, keeping each colour's saturation and
        /// lightness; a grey asset is tinted instead. True when some colour changed.
        /// </summary>
        public static bool TryShiftToHueFamily(Shape shape, int targetOleRgb)
        {
            if (shape == null) return false;
            if (TryComputeHueDeltaFromShape(shape, targetOleRgb, out float delta))
                return ShiftRecursive(shape, delta);
            // Also reached when the target itself is below MinChroma, so ApplyGreyTintRecursive
            // receives that grey target too.
            return ApplyGreyTintRecursive(shape, targetOleRgb);
        }

        /// <summary>
        /// New bitmap with the picture's chromatic pixels turned to the target hue family; null when
        /// the picture or the target has no hue.
        /// </summary>
        public static Bitmap TryPreviewShiftBitmap(Bitmap source, int targetOleRgb)
        {
            if (source == null) return null;
            RgbToHsl(OleToColor(targetOleRgb), out float th, out float ts, out _);
            if (ts < MinChroma) return null;
            // Cloning into Format32bppArgb fixes the memory layout as B, G, R, A per pixel, which
            // the byte indexing below relies on; the source bitmap is not modified.
            var bmp = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var px = new byte[data.Stride * bmp.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            double sx = 0, sy = 0, sw = 0;
            // Pixels with alpha above 8 vote, weighted by alpha, so near-transparent edges stay
            // out; bytes are reassembled in OLE order with red from i+2, green from i+1 and blue
            // from i.
            for (int i = 0; i + 3 < px.Length; i += 4)
                if (px[i + 3] > 8)
                    VoteOle(px[i + 2] | (px[i + 1] << 8) | (px[i] << 16), px[i + 3] / 255f, ref sx, ref sy, ref sw);
            bool changed = false;
            if (sw >= 1e-6)
            {
                // The averaged sums go through Atan2 to give a mean hue in degrees between -180
                // and 180; NormalizeHue in the next step absorbs the sign.
                float dom = (float)(Math.Atan2(sx / sw, sy / sw) * 180.0 / Math.PI);
                float delta = NormalizeHue(th - dom);
                for (int i = 0; i + 3 < px.Length; i += 4)
                {
                    // Unlike the vote, any pixel with nonzero alpha is offered for shifting; a
                    // false result from TryShiftOleRgb leaves that pixel as it was.
                    if (px[i + 3] == 0 || !TryShiftOleRgb(px[i + 2] | (px[i + 1] << 8) | (px[i] << 16), delta, out int next)) continue;
                    px[i + 2] = (byte)(next & 255);
                    px[i + 1] = (byte)((next >> 8) & 255);
                    px[i] = (byte)((next >> 16) & 255);
                    changed = true;
                }
                Marshal.Copy(px, 0, data.Scan0, px.Length);
            }
            bmp.UnlockBits(data);
            // The caller owns the returned bitmap; when nothing changed, the clone is disposed
            // here and null is returned.
            if (changed) return bmp;
            bmp.Dispose();
            return null;
        }

        /// <summary>
        /// Groups are walked through their 1-based GroupItems. Any COM or binder error ends this
        /// shape's walk and returns what changed so far.
        /// </summary>
        private static bool ShiftRecursive(dynamic shape, float delta)
        {
            bool changed = false;
            try
            {
                if ((int)shape.Type == (int)NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup)
                {
                    int cnt = (int)shape.GroupItems.Count;
                    for (int i = 1; i <= cnt; i++)
                        changed |= ShiftRecursive(shape.GroupItems[i], delta);
                    return changed;
                }
                changed |= ShiftFill(shape, delta);
                changed |= ShiftLine((object)shape, delta);
            }
            catch { }
            return changed;
        }

        private static bool TintLine(object shape, float targetH, float targetS)
        {
            try
            {
                dynamic line = ((dynamic)shape).Line;
                if ((int)line.Visible == 0) return false;
                if (!TryTintOleRgb((int)line.ForeColor.RGB, targetH, targetS, out int next)) return false;
                // Setting ObjectThemeColor to 0 detaches the line from a theme colour slot before
                // the explicit RGB is written; a failure here is ignored so the RGB write still
                // runs.
                try { line.ForeColor.ObjectThemeColor = 0; } catch { }
                line.ForeColor.RGB = next;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Saturation given to a grey: strongest at mid lightness, fading to none at black and
        /// white, and never above 60% of the target's saturation.
        /// </summary>
        private static float ComputeGreyTintSaturation(float lightness, float targetS)
            => targetS * 0.6f * (1f - Math.Abs(2f * lightness - 1f));

        private static Color OleToColor(int ole) => Color.FromArgb(ole & 255, (ole >> 8) & 255, (ole >> 16) & 255);

        /// <summary>
        /// Maps any angle into [0, 360): -30 becomes 330 and 720 becomes 0.
        /// </summary>
        private static float NormalizeHue(float h)
        {
            h %= 360f;
            return h < 0f ? h + 360f : h;
        }

        private static void RgbToHsl(Color c, out float h, out float s, out float l)
        {
            float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2f;
            float d = max - min;
            // Equal channels mean a grey, so hue and saturation are reported as 0.
            if (d < 1e-6f)
            {
                h = 0f;
                s = 0f;
                return;
            }
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // The +6 keeps the hue non-negative when red is largest and blue exceeds green: (1, 0,
            // 0.5) gives -0.5 + 6 = 5.5, which becomes 330°.
            if (max == r) h = (g - b) / d + (g < b ? 6f : 0f);
            else if (max == g) h = (b - r) / d + 2f;
            else h = (r - g) / d + 4f;
            h *= 60f;
        }

        private static Color HslToColor(float h, float s, float l)
        {
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            float hk = NormalizeHue(h) / 360f;
            return Color.FromArgb(Channel(p, q, hk + 1f / 3f), Channel(p, q, hk), Channel(p, q, hk - 1f / 3f));
        }

        private static int Channel(float p, float q, float t)
        {
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            float v = t < 1f / 6f ? p + (q - p) * 6f * t
                : t < 0.5f ? q
                : t < 2f / 3f ? p + (q - p) * (2f / 3f - t) * 6f
                : p;
            return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255f)));
        }
    }
}
