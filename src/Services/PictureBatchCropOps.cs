/*
 * Computes pixel crop rectangles for bitmaps and cuts them from OpenCV BGR images. A rectangle
 * comes from a target aspect ratio around a normalized center, from a normalized rectangle, or
 * from the overlap of a picture box and a shape box on a slide. Slide boxes go through
 * TryNormRectFromSlideBoxes to a NormRect, and ToPixelRect turns that into pixels. CropBgr or
 * CropWithEllipseAlpha clamp the rectangle again before copying the region.
 */
using System;
using OpenCvSharp;

namespace EVNERIA.Services
{
    /// <summary>位图裁剪计算（归一化矩形 / 中心方图 / 目标宽高比）。</summary>
    internal static class PictureBatchCropOps
    {
        internal struct NormRect
        {
            public double X;
            public double Y;
            public double W;
            public double H;

            /// <summary>
            /// Only the size is checked: a width or height of 1e-6 or less counts as empty, and X
            /// and Y may hold any value.
            /// </summary>
            public bool IsValid => W > 1e-6 && H > 1e-6;
        }

        internal static Rect CenterCropRect(int srcW, int srcH, double aspectWOverH)
        {
            return CropRectForAspect(srcW, srcH, aspectWOverH, 0.5, 0.5);
        }

        /// <summary>在归一化中心点 (0~1, 0~1) 处按目标宽/高比裁切，尽量覆盖画布中心。</summary>
        internal static Rect CropRectForAspect(
            int srcW,
            int srcH,
            double aspectWOverH,
            double centerXNorm,
            double centerYNorm)
        {
            // A source under 2 pixels on either side is returned whole, with negative sizes raised
            // to 0.
            if (srcW < 2 || srcH < 2)
            {
                return new Rect(0, 0, Math.Max(0, srcW), Math.Max(0, srcH));
            }

            // A zero or negative aspect falls back to a square, and the center is forced into 0 to
            // 1.
            aspectWOverH = aspectWOverH <= 1e-6 ? 1.0 : aspectWOverH;
            centerXNorm = Math.Max(0, Math.Min(1, centerXNorm));
            centerYNorm = Math.Max(0, Math.Min(1, centerYNorm));

            int cropW;
            int cropH;
            // The crop keeps the full height when the source is wider than the target aspect,
            // otherwise the full width. For example, 1920x1080 at aspect 1.0 gives 1080x1080, and
            // a center of 0.5 puts it at x = round(960 - 540) = 420, y = 0.
            if ((double)srcW / srcH > aspectWOverH)
            {
                cropH = srcH;
                cropW = Math.Max(1, (int)Math.Round(cropH * aspectWOverH));
                cropW = Math.Min(cropW, srcW);
            }
            else
            {
                cropW = srcW;
                cropH = Math.Max(1, (int)Math.Round(cropW / aspectWOverH));
                cropH = Math.Min(cropH, srcH);
            }

            int x = (int)Math.Round(centerXNorm * srcW - cropW * 0.5);
            int y = (int)Math.Round(centerYNorm * srcH - cropH * 0.5);
            // Clamping slides the window back inside the image instead of shrinking it, so a
            // center near an edge still yields the full crop size.
            x = Math.Max(0, Math.Min(srcW - cropW, x));
            y = Math.Max(0, Math.Min(srcH - cropH, y));
            return new Rect(x, y, cropW, cropH);
        }

        internal static Rect CenterSquareRect(int srcW, int srcH)
        {
            return CenterCropRect(srcW, srcH, 1.0);
        }

        internal static Rect ToPixelRect(NormRect n, int srcW, int srcH)
        {
            // An invalid rectangle or an empty source yields the full source rectangle.
            if (!n.IsValid || srcW < 1 || srcH < 1)
            {
                return new Rect(0, 0, srcW, srcH);
            }

            // The origin is floored and the size ceiled, so partial pixels are kept. For example,
            // X = 0.25 and W = 0.5 on a width of 101 give x = 25 and w = 51.
            int x = (int)Math.Floor(n.X * srcW);
            int y = (int)Math.Floor(n.Y * srcH);
            int w = (int)Math.Ceiling(n.W * srcW);
            int h = (int)Math.Ceiling(n.H * srcH);
            x = Math.Max(0, Math.Min(srcW - 1, x));
            y = Math.Max(0, Math.Min(srcH - 1, y));
            w = Math.Max(1, Math.Min(srcW - x, w));
            h = Math.Max(1, Math.Min(srcH - y, h));
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// 将幻灯片上形状的几何范围换算为图片自身的归一化裁剪矩形（与 PowerPoint「裁剪至形状」一致）。
        /// </summary>
        internal static bool TryNormRectFromSlideBoxes(
            float picLeft,
            float picTop,
            float picW,
            float picH,
            float shapeLeft,
            float shapeTop,
            float shapeW,
            float shapeH,
            out NormRect norm)
        {
            norm = default(NormRect);
            if (picW < 0.001f || picH < 0.001f || shapeW < 0.001f || shapeH < 0.001f)
            {
                return false;
            }

            // The intersection of the two boxes is taken in slide units and then made relative to
            // the picture's origin and size. Boxes that do not overlap, or that touch only along
            // an edge, return false.
            float left = Math.Max(picLeft, shapeLeft);
            float top = Math.Max(picTop, shapeTop);
            float right = Math.Min(picLeft + picW, shapeLeft + shapeW);
            float bottom = Math.Min(picTop + picH, shapeTop + shapeH);
            if (right - left < 0.001f || bottom - top < 0.001f)
            {
                return false;
            }

            norm = new NormRect
            {
                X = (left - picLeft) / picW,
                Y = (top - picTop) / picH,
                W = (right - left) / picW,
                H = (bottom - top) / picH
            };
            return norm.IsValid;
        }

        /// <summary>从 BGR 图像按指定像素矩形裁切。</summary>
        internal static Mat CropBgr(Mat src, Rect r)
        {
            if (src == null || src.Empty())
            {
                throw new ArgumentException("源图为空。");
            }

            // The rectangle is clamped first because an OpenCV region of interest must lie inside
            // the matrix. Clone copies the pixels so the result no longer shares memory with src.
            r = ClampRect(r, src.Width, src.Height);
            return new Mat(src, r).Clone();
        }

        /// <summary>
        /// 椭圆内像素保持不透明，椭圆外 Alpha=0（PNG 保留透明区域，PowerPoint 呈椭圆遮罩）。
        /// </summary>
        internal static Mat CropWithEllipseAlpha(Mat srcBgr, Rect r)
        {
            using (Mat bgr = CropBgr(srcBgr, r))
            {
                Mat bgra = new Mat();
                Cv2.CvtColor(bgr, bgra, ColorConversionCodes.BGR2BGRA);
                // The ellipse is inscribed in the cropped area. Each pixel center, at x + 0.5, is
                // tested against the normalized ellipse equation. Pixels outside get alpha 0, and
                // pixels inside keep the opaque alpha from the BGR to BGRA conversion.
                double cx = bgr.Width * 0.5;
                double cy = bgr.Height * 0.5;
                double rx = Math.Max(1, bgr.Width * 0.5);
                double ry = Math.Max(1, bgr.Height * 0.5);
                Mat.Indexer<Vec4b> idx = bgra.GetGenericIndexer<Vec4b>();
                for (int y = 0; y < bgra.Rows; y++)
                {
                    for (int x = 0; x < bgra.Cols; x++)
                    {
                        double nx = (x + 0.5 - cx) / rx;
                        double ny = (y + 0.5 - cy) / ry;
                        if (nx * nx + ny * ny > 1.0)
                        {
                            Vec4b p = idx[y, x];
                            idx[y, x] = new Vec4b(p.Item0, p.Item1, p.Item2, 0);
                        }
                    }
                }

                // The temporary BGR crop is disposed by the using block, and the caller owns the
                // returned BGRA matrix.
                return bgra;
            }
        }

        internal static Rect ClampRect(Rect r, int srcW, int srcH)
        {
            // The result always has at least 1x1 size with its origin inside the image, even when
            // r lies wholly outside it.
            int x = Math.Max(0, Math.Min(srcW - 1, r.X));
            int y = Math.Max(0, Math.Min(srcH - 1, r.Y));
            int w = Math.Max(1, Math.Min(srcW - x, r.Width));
            int h = Math.Max(1, Math.Min(srcH - y, r.Height));
            return new Rect(x, y, w, h);
        }
    }
}
