using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using EVNERIA.Services.ColorTools;
using EVNERIA.Services.Schematic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureFigureToPptService
    {
        private const string TagLiteraturePanel = "EVNERIA_LIT_PANEL";

        /// <summary>
        /// NaN and negative values give 0, and anything above 1 gives 1. For example, 1.2 becomes 1
        /// and negative infinity becomes 0.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || v < 0)
                return 0;
            return v > 1 ? 1 : v;
        }

        /// <summary>
        /// A case-insensitive substring match. Null or blank text is false.
        /// </summary>
        private static bool LooksLikeAssembloidText(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                   && text.IndexOf("assembloid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// PNG bytes of the exported picture, scaled down so its longer edge is at most
        /// MaxImageEdgePx; the panel boxes the model returns are fractions, so they still fit the
        /// full-size export.
        /// </summary>
        private static byte[] PrepareImageForApi(string path, out string mimeType)
        {
            mimeType = "image/png";
            using (var src = new Bitmap(path))
            {
                // The scale is the limit divided by the longer edge, capped at 1, so pictures
                // already within the limit are never enlarged. For example, 2000×1000 with a 1000
                // px limit becomes 1000×500.
                double scale = Math.Min(1.0, MaxImageEdgePx / (double)Math.Max(src.Width, src.Height));
                // Rounding can reach 0 on a very thin picture, so each side is kept at least 1 px.
                int w = Math.Max(1, (int)Math.Round(src.Width * scale));
                int h = Math.Max(1, (int)Math.Round(src.Height * scale));
                using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        // The 24-bit target has no alpha, so it is cleared to white first and
                        // transparent areas end up white.
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    // The output is always PNG, whatever the source format, to match the mimeType
                    // set above.
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        private static void TryDelete(string path) => SchematicPictureIo.TryDelete(path);

        /// <summary>The first picture in the shape selection, or null.</summary>
        private static Shape TryGetSelectedPicture(Application app)
        {
            // Shapes are checked in the order the helper returns them, and non-pictures are
            // skipped.
            foreach (Shape shape in ShapePictureHelper.CollectSelectedShapes(app))
            {
                if (ShapePictureHelper.IsPictureShape(shape))
                    return shape;
            }
            return null;
        }

        /// <summary>"#RRGGBB", "RRGGBB" or "#RGB" to an OLE colour (red in the low byte).</summary>
        internal static bool TryParseHtmlColor(string html, out int oleRgb)
        {
            // Surrounding spaces are ignored. Null or unparsable text gives false with oleRgb 0.
            string hex = ColorCore.NormalizeHex(html?.Trim(), null);
            oleRgb = hex == null ? 0 : ColorCore.HexToOle(hex);
            return hex != null;
        }

        /// <summary>
        /// Any failure while naming or tagging is swallowed, so a label problem never stops the
        /// picture from being kept. A null label gives the name "EVNERIA_LitPanel_".
        /// </summary>
        private static void TryTagAsLiteraturePanel(Shape pic, string label)
        {
            try
            {
                pic.Name = "EVNERIA_LitPanel_" + (label ?? string.Empty).Trim();
                pic.Tags.Add(TagLiteraturePanel, label ?? string.Empty);
            }
            catch
            {
            }
        }
    }
}
