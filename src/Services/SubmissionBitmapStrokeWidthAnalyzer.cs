/*
 * Estimates the thinnest stroke in a PowerPoint picture shape and compares it with a millimetre
 * threshold. The shape is exported to a temporary PNG and read with OpenCV. It is then shrunk if
 * large, grayed, blurred and turned into a 0/255 stroke mask by PickStrokeMask255. A distance
 * transform sampled at ridge pixels gives the smallest half-width, which is doubled, scaled back
 * to export resolution and converted to millimetres through the shape's size in points. Failures
 * yield null, and the temporary file is deleted afterwards.
 */
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using System;
using System.Globalization;
using System.IO;

namespace EVNERIA.Services
{
    /// <summary>
    /// PIC 临时图上的最小主笔画宽度 (mm)，基于 <see cref="OpenCvSharp.Cv2.DistanceTransform"/>（2×距离值）近似。
    /// </summary>
    internal static class SubmissionBitmapStrokeWidthAnalyzer
    {
        /// <summary>防 DT/形态学在超大分辨率下耗时。</summary>
        private const int AnalysisMaxDimension = 1800;

        /// <summary>
        /// Returns true when the estimated width is below thresholdMm, false when it is not, and
        /// null whenever no estimate can be made; estimatedMinMm stays NaN unless the full pipeline
        /// completes.
        /// </summary>
        internal static bool? TryAssessAgainstThresholdMm(Shape picture, double thresholdMm, out double estimatedMinMm)
        {
            estimatedMinMm = double.NaN;
            if (picture == null || thresholdMm <= 1e-6)
                return null;

            // A fresh GUID in the name keeps concurrent calls from overwriting each other's
            // export.
            var tempPath = Path.Combine(Path.GetTempPath(), "evneria-preflw-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                dynamic pic = picture;
                // Export is called through late binding; any failure here leaves nothing to
                // analyse.
                pic.Export(tempPath, PpShapeFormat.ppShapeFormatPNG);
            }
            catch
            {
                return null;
            }

            try
            {
                using (var src = Cv2.ImRead(tempPath, ImreadModes.Color))
                {
                    if (src.Empty())
                        return null;

                    double widthPt, heightPt;
                    try
                    {
                        dynamic pic = picture;
                        widthPt = Convert.ToDouble((object)pic.Width, CultureInfo.InvariantCulture);
                        heightPt = Convert.ToDouble((object)pic.Height, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return null;
                    }

                    if (widthPt <= 0.01 || heightPt <= 0.01)
                        return null;

                    // PowerPoint 点 → mm，再除以对应维度的导出图像素数 → mm/像素（宽高分别计，取较小者）
                    var mmPerPxX = PointsToMm(widthPt) / Math.Max(1, src.Width);
                    // Example: a shape 720 pt wide is 254 mm, and exported at 3600 px that gives
                    // about 0.0706 mm per pixel.
                    var mmPerPxY = PointsToMm(heightPt) / Math.Max(1, src.Height);
                    var mmPerPxApprox = Math.Min(mmPerPxX, mmPerPxY);

                    // The working copy is always a separate Mat, so the in-place conversions below
                    // never touch src.
                    using (var gray = NormalizeWorkingSize(src, out var scale))
                    {
                        Cv2.CvtColor(gray, gray, ColorConversionCodes.BGR2GRAY);
                        Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
                        using (var maskFg = PickStrokeMask255(gray))
                        {
                            if (maskFg == null)
                                return null;

                            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(2, 2)))
                            {
                                Cv2.MorphologyEx(maskFg, maskFg, MorphTypes.Open,
                                    kernel,
                                    iterations: 1);
                            }

                            // Fewer than 48 foreground pixels after the opening is treated as too
                            // little stroke to measure.
                            if (Cv2.CountNonZero(maskFg) < 48)
                                return null;

                            using (var dist = new Mat())
                            {
                                Cv2.DistanceTransform(maskFg, dist, DistanceTypes.L2, DistanceTransformMasks.Mask3);
                                // The mask restricts the search to foreground ridge pixels (local
                                // distance maxima), where distance is the stroke's half-width.
                                double minR;
                                using (var ridgeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
                                using (var dilated = new Mat())
                                using (var ridge = new Mat())
                                {
                                    Cv2.Dilate(dist, dilated, ridgeKernel);
                                    // Comparing with the 3×3 dilation marks pixels that no
                                    // neighbour exceeds; without the AND below, background pixels
                                    // with distance zero would also pass and pull the minimum to
                                    // zero.
                                    Cv2.Compare(dist, dilated, ridge, CmpTypes.GE);
                                    Cv2.BitwiseAnd(ridge, maskFg, ridge);
                                    Cv2.MinMaxLoc(dist, out minR, out _, out _, out _, ridge);
                                }
                                if (minR <= 0 || double.IsNaN(minR) || double.IsInfinity(minR))
                                    return null;

                                var estPx = 2d * minR;
                                // Example: src 3600 px wide worked at 1800 px gives ratio 2, so a
                                // minR of 1.5 becomes 3 px and then 6 px at export resolution.
                                if (gray.Width != src.Width)
                                {
                                    var invScaleRatioToOriginal = (double)src.Width / gray.Width;
                                    estPx *= invScaleRatioToOriginal;
                                }

                                // Continuing the example, 6 px at about 0.0706 mm per pixel
                                // estimates about 0.42 mm.
                                estimatedMinMm = estPx * mmPerPxApprox;
                                // The estimate must fall more than 0.0005 mm below the threshold
                                // to count as too thin, so a value within that margin returns
                                // false.
                                return estimatedMinMm + 5e-4 < thresholdMm;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any OpenCV or file error becomes null, and the finally block still removes the
                // PNG.
                return null;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Example: 3600×2400 gives scale 0.5 and a 1800×1200 result; each side is kept at least 16
        /// px, and area interpolation averages pixels rather than dropping them.
        /// </summary>
        private static Mat NormalizeWorkingSize(Mat src, out double scaleApplied)
        {
            scaleApplied = 1;
            var maxSide = Math.Max(src.Width, src.Height);
            if (maxSide <= AnalysisMaxDimension)
                return src.Clone();

            scaleApplied = AnalysisMaxDimension / (double)maxSide;
            var wNew = Math.Max(16, (int)Math.Round(src.Width * scaleApplied));
            var hNew = Math.Max(16, (int)Math.Round(src.Height * scaleApplied));
            var dst = new Mat();
            Cv2.Resize(src, dst, new Size(wNew, hNew), 0, 0, InterpolationFlags.Area);
            return dst;
        }

        /// <summary>
        /// 从灰度图中切出「线条前景」掩模。
        /// 依次尝试：Otsu（白底/深色笔画）、取反 Otsu（细白笔画 / 深底）、高斯自适应阈值（渐变底或弱对比版式）。
        /// 返回值为 Y 八位，255 为前景；建议 <see langword="using"/> 释放。
        /// </summary>
        private static Mat PickStrokeMask255(Mat grayU8)
        {
            using (var binOtsu = new Mat())
            {
                // With the Otsu flag, the supplied threshold 0 is ignored and computed from the
                // histogram; a foreground share between 0.2% and 52% is accepted.
                Cv2.Threshold(grayU8, binOtsu, 0, 255, ThresholdTypes.Otsu);
                var r1 = ForegroundRatio(binOtsu);
                if (r1 >= 0.002 && r1 <= 0.52)
                    return MaybeInvertForDarkStrokes(binOtsu.Clone());

                // Inverting makes the other Otsu class the foreground and applies the same share
                // test.
                Cv2.BitwiseNot(binOtsu, binOtsu);
                var r2 = ForegroundRatio(binOtsu);
                if (r2 >= 0.002 && r2 <= 0.52)
                    return MaybeInvertForDarkStrokes(binOtsu.Clone());
            }

            using (var adapt = new Mat())
            {
                // Each pixel is compared with a Gaussian-weighted mean of its 15×15 neighbourhood
                // minus 4, with a narrower accepted share of 0.4% to 48%.
                Cv2.AdaptiveThreshold(grayU8, adapt, 255d, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 15, 4d);
                var r3 = ForegroundRatio(adapt);
                if (r3 >= 0.004 && r3 <= 0.48)
                    return MaybeInvertForDarkStrokes(adapt.Clone());
            }

            return null;
        }

        /// <summary>
        /// 若掩模前景过亮（均值高于 165），则整幅取反后作距离变换。
        /// </summary>
        private static Mat MaybeInvertForDarkStrokes(Mat binFgMaybe)
        {
            try
            {
                // For a 0/255 mask the mean is 255 times the foreground share, so 165 corresponds
                // to about 65% foreground.
                var mean = Cv2.Mean(binFgMaybe);
                if (mean.Val0 > 165d)
                    Cv2.BitwiseNot(binFgMaybe, binFgMaybe);
            }
            catch
            {
                // keep as-is
            }

            return binFgMaybe;
        }

        private static double ForegroundRatio(Mat bin)
        {
            var nonZero = Cv2.CountNonZero(bin);
            // The floor of 1 keeps an empty Mat from dividing by zero, so the ratio comes out as
            // 0.
            var tot = Math.Max(1, bin.Rows * bin.Cols);
            return nonZero / (double)tot;
        }

        private static double PointsToMm(double points)
        {
            const double mmPerInch = 25.4d;
            const double pointsPerInch = 72d;
            // 72 points make one inch of 25.4 mm, so 720 pt is 254 mm.
            return points * mmPerInch / pointsPerInch;
        }
    }
}
