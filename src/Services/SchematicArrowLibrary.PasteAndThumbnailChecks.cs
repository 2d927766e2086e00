using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>Aspect ratios within 8% of each other count as the same shape.</summary>
        private static bool AspectRoughlyMatches(float srcW, float srcH, float w, float h)
        {
            if (srcW < 0.5f || srcH < 0.5f || w < 0.5f || h < 0.5f) return false;
            float a = srcW / srcH, b = w / h;
            return Math.Abs(a / b - 1f) <= 0.08f;
        }

        /// <summary>A pasted copy matches when its size is within 5% (at least 1.5 pt) of the source.</summary>
        private static bool ClipboardPasteMatchesSource(object source, dynamic pasted, float srcW, float srcH, float w, float h)
        {
            if (pasted == null) return false;
            return Math.Abs(w - srcW) <= Math.Max(1.5f, srcW * 0.05f)
                && Math.Abs(h - srcH) <= Math.Max(1.5f, srcH * 0.05f);
        }

        /// <summary>Rounds to the nearest multiple of 90 degrees, in (-180, 180].</summary>
        private static float SnapCardinalDeg(float deg)
        {
            return NormalizeDeg((float)Math.Round(NormalizeDeg(deg) / 90f) * 90f);
        }

        /// <summary>
        /// Direction the rendered asset points to (0 right, 90 down, 180 left, -90 up): along the
        /// long axis, the half with the thicker cross-section holds the head. The export is left
        /// in tempPath for the caller to delete; a failed export gives 0 along a wide shape and 90
        /// along a tall one.
        /// </summary>
        private static float DetectNativeForwardDegrees(dynamic shape, float w, float h, out string tempPath)
        {
            bool horizontal = w >= h;
            float fallback = horizontal ? 0f : 90f;
            tempPath = Path.Combine(Path.GetTempPath(), "evneria_fwd_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                shape.Export(tempPath, PpShapeFormatPng);
                if (!File.Exists(tempPath)) return fallback;
                using (var bmp = new Bitmap(tempPath))
                {
                    int bw = bmp.Width, bh = bmp.Height;
                    var data = bmp.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    var px = new byte[data.Stride * bh];
                    Marshal.Copy(data.Scan0, px, 0, px.Length);
                    bmp.UnlockBits(data);
                    int n = horizontal ? bw : bh;
                    var thick = new int[n];
                    for (int y = 0; y < bh; y++)
                        for (int x = 0; x < bw; x++)
                            if (px[y * data.Stride + x * 4 + 3] > 32)
                                thick[horizontal ? x : y]++;
                    int first = Array.FindIndex(thick, t => t > 0), last = Array.FindLastIndex(thick, t => t > 0);
                    if (first < 0 || last - first < 4) return fallback;
                    int mid = (first + last) / 2, maxA = 0, maxB = 0;
                    for (int i = first; i <= last; i++)
                        if (i <= mid) maxA = Math.Max(maxA, thick[i]); else maxB = Math.Max(maxB, thick[i]);
                    // Near-equal halves (double heads, plain bars) keep the default direction.
                    if (Math.Abs(maxA - maxB) <= Math.Max(1, Math.Max(maxA, maxB) / 20)) return fallback;
                    bool towardEnd = maxB > maxA;
                    return horizontal ? (towardEnd ? 0f : 180f) : (towardEnd ? 90f : -90f);
                }
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Enlarges a thumbnail whose long side is under targetLongSide (bicubic, alpha kept).
        /// Returns true when a usable image file is left at path.
        /// </summary>
        private static bool UpscaleThumbnailFileIfNeeded(string path, int targetLongSide)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length <= 200) return false;
                Bitmap scaled = null;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var img = Image.FromStream(fs))
                {
                    int longSide = Math.Max(img.Width, img.Height);
                    if (longSide >= targetLongSide || longSide < 1) return true;
                    float s = (float)targetLongSide / longSide;
                    scaled = new Bitmap(Math.Max(1, (int)Math.Round(img.Width * s)), Math.Max(1, (int)Math.Round(img.Height * s)), PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, scaled.Width, scaled.Height);
                    }
                }
                using (scaled) scaled.Save(path, ImageFormat.Png);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
