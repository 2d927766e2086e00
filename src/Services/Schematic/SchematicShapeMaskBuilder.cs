/*
 * Builds a black PNG mask, widthPx by heightPx, in which white marks where the given PowerPoint
 * shapes sit over a picture shape, with positions taken relative to that picture. TryBuildMaskPng
 * clears a black bitmap and passes each non-null shape to TryStampShape. TryStampShape exports the
 * shape to an image, stretches it to the shape's footprint in mask pixels, and StampSilhouette
 * turns its foreground pixels near-white. If the export yields no file or anything throws,
 * FillBoundsFallback paints the shape's bounding box instead, as an ellipse for oval autoshapes.
 * The finished mask is saved under a unique temp file name, and that path is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 按选中形状的<b>真实轮廓</b>生成分割掩码（白 = 编辑区）。
    /// <para>
    /// 做法：把每个形状导出为位图，再把其前景像素盖进掩码——PowerPoint 自身已完成所有几何/组合逻辑。
    /// 导出失败时按形状包围盒填充。
    /// </para>
    /// </summary>
    static class SchematicShapeMaskBuilder
    {
        /// <summary>MsoAutoShapeType.msoShapeOval</summary>
        private const int MsoShapeOval = 9;

        /// <summary>生成掩码 PNG；失败返回 null（调用方回退为整体遮罩）。</summary>
        public static string TryBuildMaskPng(
            Microsoft.Office.Interop.PowerPoint.Shape picture,
            IList<Microsoft.Office.Interop.PowerPoint.Shape> maskShapes,
            int widthPx, int heightPx)
        {
            // A mask narrower or shorter than 2 pixels is rejected outright, as is an empty shape
            // list, so callers get null rather than a blank mask.
            if (picture == null || maskShapes == null || maskShapes.Count == 0 || widthPx < 2 || heightPx < 2)
                return null;

            float picLeft = picture.Left;
            float picTop = picture.Top;
            // Clamping to 0.01 keeps the later point-to-pixel divisions from dividing by zero on a
            // collapsed picture.
            float picW = Math.Max(0.01f, picture.Width);
            float picH = Math.Max(0.01f, picture.Height);

            using (var mask = new Bitmap(widthPx, heightPx, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(mask))
                {
                    g.Clear(Color.Black);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                }

                // Shapes are stamped in list order onto the same bitmap, and stamps only ever add
                // white, so overlapping shapes merge.
                foreach (var sh in maskShapes.Where(s => s != null))
                    TryStampShape(mask, sh, picLeft, picTop, picW, picH, widthPx, heightPx);

                string outPath = Path.Combine(Path.GetTempPath(),
                    "evneria_shapemask_" + Guid.NewGuid().ToString("N") + ".png");
                // Nothing here deletes this file, so whoever receives the path is left to remove
                // it.
                mask.Save(outPath, ImageFormat.Png);
                return outPath;
            }
        }

        /// <summary>
        /// 把单个形状的真实轮廓盖进白掩码。<br/>
        /// 导出形状图片并缩放到其在图片上的位置与尺寸，再逐像素判定前景；
        /// 导出失败或出错时按包围盒兜底填充。
        /// </summary>
        private static void TryStampShape(
            Bitmap mask, Microsoft.Office.Interop.PowerPoint.Shape shape,
            float picLeft, float picTop, float picW, float picH,
            int widthPx, int heightPx)
        {
            string tmp = null;
            try
            {
                // The second export is tried only when the first returns null.
                tmp = SchematicPictureIo.ExportPngHiRes(shape) ?? SchematicPictureIo.ExportPng(shape);
                if (string.IsNullOrEmpty(tmp) || !File.Exists(tmp))
                {
                    FillBoundsFallback(mask, shape, picLeft, picTop, picW, picH, widthPx, heightPx);
                    return;
                }

                // Maps points to mask pixels: with the picture at Left 100 and Width 400 and
                // widthPx 800, a shape at Left 150 gives px = 50 / 400 * 800 = 100.
                float px = (shape.Left - picLeft) / picW * widthPx;
                float py = (shape.Top - picTop) / picH * heightPx;
                float pw = shape.Width / picW * widthPx;
                float ph = shape.Height / picH * heightPx;
                // A shape under one mask pixel wide or tall is skipped with no fallback fill.
                if (pw < 1f || ph < 1f) return;

                using (var src = new Bitmap(tmp))
                using (Graphics.FromImage(mask)) // 仅检查目标可用，实际写入走 mask.SetPixel
                using (var fit = new Bitmap(Math.Max(1, (int)Math.Ceiling(pw)),
                                            Math.Max(1, (int)Math.Ceiling(ph))))
                {
                    using (var fg = Graphics.FromImage(fit))
                    {
                        fg.Clear(Color.Transparent);
                        fg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Stretching to the fit size makes the export's own resolution irrelevant;
                        // only the footprint computed above decides placement.
                        fg.DrawImage(src, 0, 0, fit.Width, fit.Height);
                    }
                    StampSilhouette(mask, fit,
                        (int)Math.Round(px), (int)Math.Round(py));
                }
            }
            catch
            {
                // The fallback has its own empty catch, so one bad shape cannot stop the remaining
                // shapes from being stamped.
                try { FillBoundsFallback(mask, shape, picLeft, picTop, picW, picH, widthPx, heightPx); }
                catch { }
            }
            finally
            {
                // Runs on every exit, including the early return and the error path, so the
                // exported temp file is cleaned up either way.
                SchematicPictureIo.TryDelete(tmp);
            }
        }

        /// <summary>把图标前景像素盖成掩码里的"白"。</summary>
        private static void StampSilhouette(Bitmap mask, Bitmap src, int offsetX, int offsetY)
        {
            int mw = mask.Width, mh = mask.Height;
            // 左上、右上、左下三个角颜色一致时视为纯色背景，按与背景色的距离区分前景；
            // 否则按 Alpha 判定前景。
            var bg = src.GetPixel(0, 0);
            var topRight = src.GetPixel(src.Width - 1, 0);
            var bottomLeft = src.GetPixel(0, src.Height - 1);
            // Corners are sampled at 0,0, top-right and bottom-left; if all three are not
            // transparent and lie within distance 30 of each other, the exported image is treated
            // as having a solid background and foreground is judged by colour difference,
            // otherwise by alpha.
            bool uniformBackground = bg.A >= 20 && topRight.A >= 20 && bottomLeft.A >= 20
                && ColorDist(bg, topRight) < 30 && ColorDist(bg, bottomLeft) < 30;
            for (int y = 0; y < src.Height; y++)
            {
                // Rows and columns that land outside the mask are skipped, clipping shapes that
                // extend past the picture.
                int my = y + offsetY;
                if (my < 0 || my >= mh) continue;
                for (int x = 0; x < src.Width; x++)
                {
                    int mx = x + offsetX;
                    if (mx < 0 || mx >= mw) continue;
                    var pc = src.GetPixel(x, y);
                    // Nearly transparent pixels never count as foreground, even when a solid
                    // background was detected.
                    if (pc.A < 20) continue;

                    var isForeground = uniformBackground ? ColorDist(pc, bg) > 28 : pc.A > 40;
                    if (!isForeground) continue;

                    // 前景写入近全白（>=220）
                    var raw = Math.Max(pc.A, (byte)220);
                    // Alpha sets the brightness with a floor of 220: alpha 255 writes 255, while
                    // alpha 100 writes 220.
                    mask.SetPixel(mx, my, Color.FromArgb(255, raw, raw, raw));
                }
            }
        }

        private static int ColorDist(Color a, Color b)
        {
            int dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
            // Euclidean RGB distance, truncated toward zero: white against (230,230,230) gives
            // sqrt(3 × 625) ≈ 43.3, which becomes 43.
            return (int)Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        /// <summary>导出 PNG 失败的兜底：按形状包围盒实心填充；椭圆形状用 Ellipse 填充。</summary>
        private static void FillBoundsFallback(
            Bitmap mask, Microsoft.Office.Interop.PowerPoint.Shape shape,
            float picLeft, float picTop, float picW, float picH,
            int widthPx, int heightPx)
        {
            float px = (shape.Left - picLeft) / picW * widthPx;
            float py = (shape.Top - picTop) / picH * heightPx;
            float pw = shape.Width / picW * widthPx;
            float ph = shape.Height / picH * heightPx;
            if (pw < 1f || ph < 1f) return;

            // The box is rounded to whole pixels and then clipped to the mask, so a shape lying
            // entirely outside the picture paints nothing.
            var boundsRect = Rectangle.Round(new RectangleF(px, py, pw, ph));
            boundsRect.Intersect(new Rectangle(0, 0, widthPx, heightPx));
            if (boundsRect.Width < 1 || boundsRect.Height < 1) return;

            using (var g = Graphics.FromImage(mask))
            using (var brush = new SolidBrush(Color.White))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                bool useEllipse = false;
                // The late-bound read fails for shapes that expose no AutoShapeType; the exception
                // is swallowed and a rectangle is drawn instead.
                try { useEllipse = (int)((dynamic)shape).AutoShapeType == MsoShapeOval; }
                catch { }
                if (useEllipse)
                    g.FillEllipse(brush, boundsRect);
                else
                    g.FillRectangle(brush, boundsRect);
            }
        }
    }
}
