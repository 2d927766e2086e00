/*
 * Converts OpenCV BGR images into frozen WPF bitmaps and builds a downscaled crop preview. The
 * preview path resizes the image, draws on a clone and then passes the result through the same PNG
 * encode-and-decode conversion, so both methods return a frozen bitmap or null.
 */
using OpenCvSharp;
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace EVNERIA.UI.Wpf
{
    /// <summary>OpenCV BGR Mat → WPF 位图（已冻结，可跨线程使用）。</summary>
    internal static class OpenCvWpfImageHelper
    {
        internal static BitmapSource ToBitmapSource(Mat bgr)
        {
            if (bgr == null || bgr.Empty())
                return null;
            // Encoding to PNG in memory lets WPF decode the pixels itself; an encode failure
            // returns null, just as an empty input does.
            if (!Cv2.ImEncode(".png", bgr, out var bytes) || bytes == null || bytes.Length == 0)
                return null;
            using (var ms = new MemoryStream(bytes))
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after
                // the using block disposes the MemoryStream.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }

        /// <summary>缩放预览：裁切线下方（将去掉的行）变暗，并画出红色裁切线（保持原图宽度）。</summary>
        internal static BitmapSource BuildCropPreviewBitmapSource(Mat bgr, int cropRows, int maxWidth, int maxHeight)
        {
            if (bgr == null || bgr.Empty())
                return null;

            // The scale is capped at 1, so small images are never enlarged; for example, 2000x1000
            // into 500x500 gives min(0.25, 0.5) = 0.25 and a 500x250 preview.
            double scale = Math.Min(1.0, Math.Min(
                (double)maxWidth / Math.Max(1, bgr.Width),
                (double)maxHeight / Math.Max(1, bgr.Height)));
            int dw = Math.Max(1, (int)Math.Round(bgr.Width * scale));
            int dh = Math.Max(1, (int)Math.Round(bgr.Height * scale));

            using (var small = new Mat())
            {
                Cv2.Resize(bgr, small, new Size(dw, dh));
                using (var composite = small.Clone())
                {
                    if (cropRows > 0)
                    {
                        // With a height of 1000, 200 crop rows and a scale of 0.25, the line sits
                        // at 800 * 0.25 = 200; the clamp puts an oversized crop at row 0.
                        int yLine = (int)Math.Round((bgr.Height - cropRows) * scale);
                        yLine = Math.Max(0, Math.Min(dh - 1, yLine));
                        if (yLine < dh)
                        {
                            using (var dim = composite.Clone())
                            {
                                Cv2.Rectangle(dim, new Rect(0, yLine, dw, dh - yLine), new Scalar(0, 0, 0), -1);
                                // Half-weight blending with the black-filled copy darkens only the
                                // cut region, because rows above yLine are identical in both
                                // inputs.
                                Cv2.AddWeighted(dim, 0.5, composite, 0.5, 0, composite);
                            }
                        }
                        Cv2.Line(composite, new Point(0, yLine), new Point(Math.Max(0, dw - 1), yLine),
                            new Scalar(0, 0, 255), 2);
                    }
                    return ToBitmapSource(composite);
                }
            }
        }
    }
}
