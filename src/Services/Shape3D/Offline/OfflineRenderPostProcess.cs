/*
 * Post-processes rendered bitmaps and assembles several renders into one image. Apply works on a
 * premultiplied BGRA copy of the pixels. It scales each visible pixel by exposure, stretches it
 * around mid-gray for contrast and darkens it toward the corners for vignette, then writes a new
 * frozen bitmap. ComposeGrid lays tiles row by row into equal cells with gaps over a background
 * brush and renders them into one frozen bitmap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVNERIA.Services.Shape3D.Offline
{
    internal static class OfflineRenderPostProcess
    {
        public static BitmapSource Apply(BitmapSource source, OfflineRenderOptions options)
        {
            if (source == null)
                return null;

            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();

            // With neutral settings the source object itself is returned, with no conversion.
            if (Math.Abs(options.Exposure - 1f) < 0.01f && options.Vignette < 0.01f && options.Contrast < 0.01f)
                return source;

            // Pbgra32 fixes each pixel's bytes as B, G, R, A with color premultiplied by alpha,
            // which the indices and the alpha cap below rely on.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            int w = converted.PixelWidth;
            int h = converted.PixelHeight;
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];
            converted.CopyPixels(pixels, stride, 0);

            float exposure = options.Exposure;
            float contrast = options.Contrast;
            float vignette = options.Vignette;
            double cx = (w - 1) * 0.5;
            double cy = (h - 1) * 0.5;
            double maxDist = Math.Sqrt(cx * cx + cy * cy);
            // Guards the division below for a 1x1 image, where the center distance to the corner
            // is 0.
            if (maxDist < 1) maxDist = 1;

            for (int y = 0; y < h; y++)
            {
                int row = y * stride;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    byte a = pixels[i + 3];
                    // Fully transparent pixels hold zero color in premultiplied form and are left
                    // untouched.
                    if (a == 0) continue;

                    double b = pixels[i + 0];
                    double g = pixels[i + 1];
                    double r = pixels[i + 2];

                    r *= exposure;
                    g *= exposure;
                    b *= exposure;

                    if (contrast > 0.001)
                    {
                        // Stretches around mid-gray 128, scaled by alpha because color is
                        // premultiplied: contrast 0.12 gives k = 1.162, so opaque 200 becomes 211.7.
                        double k = 1.0 + contrast * 1.35;
                        double pivot = 128.0 * a / 255.0;
                        r = (r - pivot) * k + pivot;
                        g = (g - pivot) * k + pivot;
                        b = (b - pivot) * k + pivot;
                    }

                    if (vignette > 0.001)
                    {
                        double dx = x - cx;
                        double dy = y - cy;
                        double d = Math.Sqrt(dx * dx + dy * dy) / maxDist;
                        // Nothing darkens within 35% of the half-diagonal; beyond it falloff eases
                        // down to 1 - vignette at the corners. With vignette 0.18 and d 0.675,
                        // (0.325/0.65)^1.6 is about 0.33, so the pixel keeps about 94%.
                        double falloff = 1.0 - vignette * Math.Pow(Math.Max(0, d - 0.35) / 0.65, 1.6);
                        r *= falloff;
                        g *= falloff;
                        b *= falloff;
                    }

                    // Premultiplied channels may not exceed alpha, so each is capped at a after
                    // clamping; alpha itself is never changed.
                    pixels[i + 0] = Math.Min(a, ClampByte(b));
                    pixels[i + 1] = Math.Min(a, ClampByte(g));
                    pixels[i + 2] = Math.Min(a, ClampByte(r));
                }
            }

            // The new bitmap is written at 96 DPI whatever the source DPI was.
            var output = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
            output.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
            output.Freeze();
            return output;
        }

        public static BitmapSource ComposeGrid(BitmapSource[] tiles, int cols, Brush background)
        {
            if (tiles == null || tiles.Length == 0)
                return null;

            cols = Math.Max(1, cols);
            // Rows round up: 5 tiles in 3 columns give 2 rows.
            int rows = (tiles.Length + cols - 1) / cols;
            int tileW = 0, tileH = 0;
            foreach (var t in tiles)
            {
                if (t == null) continue;
                // Cells take the largest tile width and height, and DrawImage stretches smaller
                // tiles to fill their cell.
                tileW = Math.Max(tileW, t.PixelWidth);
                tileH = Math.Max(tileH, t.PixelHeight);
            }
            if (tileW <= 0 || tileH <= 0)
                return null;

            // The gap grows with tile width and is at least 4: 1536-wide tiles in 3 columns give
            // gap 24 and a total width of 3*1536 + 4*24 = 4704.
            int gap = Math.Max(4, tileW / 64);
            int totalW = cols * tileW + (cols + 1) * gap;
            int totalH = rows * tileH + (rows + 1) * gap;

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(background ?? Brushes.White, null, new Rect(0, 0, totalW, totalH));
                for (int i = 0; i < tiles.Length; i++)
                {
                    var tile = tiles[i];
                    // A null tile keeps its slot, leaving an empty background cell.
                    if (tile == null) continue;
                    int c = i % cols;
                    int r = i / cols;
                    int left = gap + c * (tileW + gap);
                    int top = gap + r * (tileH + gap);
                    dc.DrawImage(tile, new Rect(left, top, tileW, tileH));
                }
            }

            var rtb = new RenderTargetBitmap(totalW, totalH, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        private static byte ClampByte(double v)
        {
            if (v <= 0) return 0;
            if (v >= 255) return 255;
            // Rounds half up for values strictly inside 0..255.
            return (byte)(v + 0.5);
        }
    }
}
