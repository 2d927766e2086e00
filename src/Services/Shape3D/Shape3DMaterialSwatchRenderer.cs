/*
 * Draws material preview swatches with GDI+ and suggests preview fill colours, without calling
 * PowerPoint. Render takes a base colour per material from BaseColor, or the entry's own fill, and
 * paints a sphere using a path-gradient brush. The light angle moves the highlight, and the
 * material's class sets how bright and sharp the highlight is. SuggestPreviewFillOle blends the
 * base colour with an accent chosen by recipe index. Mix does the blending in both.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Mat = EVNERIA.Services.Shape3D.Shape3DPptNativeCatalog.Material;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>材质色卡：不经 PowerPoint，直接画一个按材质着色的球（材质包缩略图），并给内置条目推荐预览底色。</summary>
    internal static class Shape3DMaterialSwatchRenderer
    {
        /// <summary>Accent tints mixed into the base colour, one per recipe index, so built-ins of one material differ.</summary>
        private static readonly Color[] Accents =
        {
            Color.FromArgb(66, 133, 244), Color.FromArgb(219, 68, 55), Color.FromArgb(244, 180, 0),
            Color.FromArgb(15, 157, 88), Color.FromArgb(171, 71, 188), Color.FromArgb(0, 172, 193),
        };

        /// <summary>Preview fill (OLE 0x00BBGGRR) for a material; polished (glow / bright-room) previews are lighter.</summary>
        internal static int SuggestPreviewFillOle(int presetMaterial, int recipeIndex, bool polished)
        {
            // The accent is picked by recipe index modulo 6, so index 7 gets the second (red)
            // accent, mixed in at 30%.
            Color c = Mix(BaseColor(presetMaterial), Accents[Math.Abs(recipeIndex) % Accents.Length], 0.3f);
            if (polished)
                c = Mix(c, Color.White, 0.25f);
            // Returns the colour as an OLE value.
            return ColorTranslator.ToOle(c);
        }

        internal static Bitmap Render(Shape3DSceneMaterialEntry entry, int size)
        {
            // Sizes below 16 are raised to 16. A null entry gets an empty transparent bitmap. The
            // caller owns and disposes the returned Bitmap.
            size = Math.Max(16, size);
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            if (entry == null)
                return bmp;

            int material = entry.PresetMaterial;
            // A fill colour of 0 means none was set, so the material's base colour is used.
            Color fill = entry.FillOleRgb != 0 ? ColorTranslator.FromOle(entry.FillOleRgb) : BaseColor(material);
            float t = Math.Max(0f, Math.Min(0.9f, entry.FillTransparency));
            // Transparency is capped at 0.9, so alpha never falls below 26; for example, 0.35
            // gives 255 × 0.65 ≈ 166.
            int alpha = (int)Math.Round(255 * (1f - t));
            bool metal = material == Mat.Metal || material == Mat.Metal2 || material == Mat.SoftMetal;
            bool matte = material == Mat.Matte || material == Mat.Matte2 || material == Mat.Flat
                || material == Mat.WarmMatte || material == Mat.Powder;

            // The highlight sits toward the light: LightAngle 0 lights from the top-left, turning clockwise.
            double a = (entry.HasLightAngle ? entry.LightAngle : 0f) * Math.PI / 180.0 + Math.PI * 1.25;
            // The sphere fills 84% of the bitmap width, and the highlight sits 45% of the radius
            // from the centre.
            float r = size * 0.42f;
            float cx = size * 0.5f, cy = size * 0.5f;
            var hi = new PointF(cx + (float)Math.Cos(a) * r * 0.45f, cy + (float)Math.Sin(a) * r * 0.45f);

            using (var g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.HighQuality;
                path.AddEllipse(cx - r, cy - r, r * 2f, r * 2f);
                using (var brush = new PathGradientBrush(path))
                {
                    brush.CenterPoint = hi;
                    // Metal gets the brightest highlight (75% toward white) and the darkest rim
                    // (60% toward black); matte is the dimmest at 25%.
                    brush.CenterColor = Color.FromArgb(alpha, Mix(fill, Color.White, metal ? 0.75f : matte ? 0.25f : 0.5f));
                    brush.SurroundColors = new[] { Color.FromArgb(alpha, Mix(fill, Color.Black, metal ? 0.6f : 0.4f)) };
                    // A smaller focus core for matte spreads the highlight out and softens it.
                    brush.FocusScales = new PointF(matte ? 0.1f : 0.25f, matte ? 0.1f : 0.25f);
                    g.FillPath(brush, path);
                }

                // Edge materials get a rim stroke, darker for DarkEdge; the pen width is size/24
                // with a minimum of 1, so a 48 px swatch gets a 2 px rim.
                if (material == Mat.DarkEdge || material == Mat.SoftEdge)
                {
                    using (var pen = new Pen(Color.FromArgb(alpha, Mix(fill, Color.Black, material == Mat.DarkEdge ? 0.7f : 0.3f)), Math.Max(1f, size / 24f)))
                        g.DrawEllipse(pen, cx - r, cy - r, r * 2f, r * 2f);
                }
            }

            return bmp;
        }

        private static Color BaseColor(int material)
        {
            switch (material)
            {
                case Mat.Metal:
                case Mat.Metal2:
                case Mat.SoftMetal:
                    return Color.FromArgb(190, 192, 200);
                case Mat.Clear:
                    return Color.FromArgb(170, 215, 235);
                case Mat.Powder:
                case Mat.TranslucentPowder:
                    return Color.FromArgb(236, 200, 214);
                case Mat.WarmMatte:
                    return Color.FromArgb(214, 160, 110);
                case Mat.DarkEdge:
                    return Color.FromArgb(70, 90, 140);
                case Mat.SoftEdge:
                    return Color.FromArgb(120, 170, 220);
                case Mat.Plastic:
                case Mat.Plastic2:
                    return Color.FromArgb(222, 96, 84);
                default:
                    return Color.FromArgb(150, 170, 190);
            }
        }

        /// <summary>
        /// Blends linearly from a (k = 0) to b (k = 1) per channel. Alpha is dropped, so the result
        /// is opaque, and Render applies its own alpha afterwards.
        /// </summary>
        private static Color Mix(Color a, Color b, float k)
        {
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * k),
                (int)Math.Round(a.G + (b.G - a.G) * k),
                (int)Math.Round(a.B + (b.B - a.B) * k));
        }
    }
}
