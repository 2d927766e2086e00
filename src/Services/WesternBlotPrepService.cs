/*
 * Estimates a small tilt in the one picture selected in PowerPoint and, if the user agrees,
 * replaces that picture with a straightened copy. The selected shape is exported to a temporary
 * PNG and read with OpenCV. A reduced, contrast-enhanced grey copy is used to look for a band
 * region, first by Otsu contours and then by gradient projections. Candidate angles are scored by
 * row-sum variance, first on a coarse grid and then on a fine one. The full-size image is rotated
 * onto an enlarged canvas and added as a new picture in the old one's stacking slot, after which
 * the old picture is deleted and both temporary files are removed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using OpenCvSharp;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Western blot 图像预处理桥接层（对齐 WB 模块 B.2「倾斜测试」旋转部分）。
    /// 仅对单张位图作角度估计与仿射，不替换条带图色阶等，满足 §9 有限变更。
    /// </summary>
    internal static class WesternBlotPrepService
    {
        /// <summary>
        /// Upper limit on the longer side of the analysis copy; e.g. a 1920×1080 export is scaled
        /// by 0.5 to 960×540 before any angle search.
        /// </summary>
        private const int MaxWorkLongSide = 960;
        /// <summary>
        /// With the −10..10 range this gives 41 coarse candidates, since 0.5 is exact in binary and
        /// the loop tolerance includes the upper end.
        /// </summary>
        private const double AngleCoarseStepDeg = 0.5;
        /// <summary>矩形凝胶区域估角：角度范围（度）。</summary>
        private const double AngleMinDeg = -10.0;
        /// <summary>
        /// The fine pass is centred on the coarse winner, so the final angle can exceed these
        /// bounds by up to FineHalfRangeDeg.
        /// </summary>
        private const double AngleMaxDeg = 10.0;
        /// <summary>小于此绝对值则视为水平，不弹确认、不替换。</summary>
        private const double MinApplyDegrees = 0.03;
        /// <summary>
        /// Fine pass spans coarse ± 0.9°, about 37 candidates at the 0.05° step.
        /// </summary>
        private const double FineHalfRangeDeg = 0.9;
        private const double FineStepDeg = 0.05;
        /// <summary>边缘方向一致性 + 行和方差（矩形条带倾斜时行和易混叠）。</summary>
        private const double ScoreWeightEdge = 0.35;
        /// <summary>
        /// The two weights sum to 1. Both scores are unnormalised variances, so how much each one
        /// counts also depends on the image content.
        /// </summary>
        private const double ScoreWeightBinaryBand = 0.65;
        /// <summary>在 CLAHE 灰度上取条带/膜 ROI：面积占整图比例下限。</summary>
        private const double BandRoiMinAreaFraction = 0.04;
        /// <summary>ROI 面积占整图比例上限（避免整页白底轮廓仍返回 (0,0,W,H)）。</summary>
        private const double BandRoiMaxAreaFraction = 0.97;
        /// <summary>去噪点用最小轮廓面积（占 ROI 面积比例）。</summary>
        private const double BandContourMinAreaFraction = 0.006;

        /// <summary>从 COM 导出选中的图并校正后写回（仅替换该张位图）。</summary>
        internal static void DeskewSelectedPictures(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Fails before any COM access so the caller gets one exception type for every rejected
            // case.
            if (app == null)
            {
                throw new InvalidOperationException("无可用应用程序实例。");
            }

            // Either a missing window or an empty selection stops here, before the selection type
            // is read.
            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window?.Selection == null)
            {
                throw new InvalidOperationException("无选区。");
            }

            var sel = window.Selection;
            // Only a shape selection containing exactly one shape passes; text or slide selections
            // are rejected.
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count != 1)
            {
                throw new InvalidOperationException(UiLanguageStore.UiText(
                    "请仅选中一张位图（WB/凝胶条带图）。",
                    "Select exactly one bitmap (WB / gel)."));
            }

            // ShapeRange indexing is 1-based.
            var shape = sel.ShapeRange[1];
            if (!ShapePictureHelper.IsPictureShape(shape))
            {
                throw new InvalidOperationException(UiLanguageStore.UiText(
                    "当前选中的不是位图。",
                    "The selection is not a picture."));
            }

            DeskewSinglePictureShape(shape);
        }

        private static void DeskewSinglePictureShape(Shape shape)
        {
            // The slide is resolved before any export so the replacement step has somewhere to add
            // the new picture; a shape without a Slide ancestor fails early.
            var slide = TryGetContainingSlide(shape);
            if (slide == null)
            {
                throw new InvalidOperationException("无法定位幻灯片。");
            }

            // GUID-based names keep concurrent or repeated runs from sharing files; both paths are
            // deleted in the finally block even if export fails.
            var tempIn = Path.Combine(Path.GetTempPath(), "evneria-wb-in-" + Guid.NewGuid().ToString("N") + ".png");
            var tempOut = Path.Combine(Path.GetTempPath(), "evneria-wb-out-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                try
                {
                    // Export is called late-bound through dynamic; any COM error is rewrapped with
                    // its message.
                    dynamic s = shape;
                    s.Export(tempIn, PpShapeFormat.ppShapeFormatPNG);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("导出位图失败：" + ex.Message, ex);
                }

                // Color mode yields three-channel BGR, so an alpha channel in the export is
                // dropped.
                using (var bgr = Cv2.ImRead(tempIn, ImreadModes.Color))
                {
                    if (bgr.Empty())
                    {
                        throw new InvalidOperationException("无法读取导出的图像。");
                    }

                    // The angle comes from the reduced analysis copy, but it is applied to this
                    // full-size image because rotation angles do not depend on uniform scale.
                    double est = EstimateDeskewAngleDegrees(bgr);
                    // E.g. an estimate of 0.00° or 0.02° shows this notice and leaves the slide
                    // untouched.
                    if (Math.Abs(est) < MinApplyDegrees)
                    {
                        string body = UiLanguageStore.UiText(
                            "未自动应用校正：估角约 {0}°（绝对值未超过阈值 {1}°）。\n" +
                            "说明：已尝试在条带候选区域内（Otsu 轮廓 / 梯度投影）估角，并在该区域内对梯度与二值行方差打分；" +
                            "若仍≈0°，多为对比过浅或条带过细。\n" +
                            "可将图裁剪成仅条带后粘贴为新图片再试，或待后续「手动角度」功能。",
                            "Deskew skipped: estimated angle ≈ {0}° (below threshold {1}°).\n" +
                            "A band-like ROI (Otsu / gradient projection) was used when possible; ≈0° still means the score peaked near zero—common with very faint bands.\n" +
                            "Crop to bands and paste as a new picture, or use a future manual-angle option.");
                        // The estimate is shown with three decimals and the threshold with two,
                        // both in the current culture.
                        MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture, body,
                                est.ToString("F3", CultureInfo.CurrentCulture),
                                MinApplyDegrees.ToString("F2", CultureInfo.CurrentCulture)),
                            UiLanguageStore.UiText("WB 倾斜校正", "WB deskew"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }

                    var confirm = MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture,
                            UiLanguageStore.UiText(
                                "估计倾斜角度约 {0:F2}°。\n是否旋转校正并替换当前幻灯片上的这张图片？\n（仅替换像素，不改变其它对象）",
                                "Estimated skew ≈ {0:F2}°.\nRotate and replace this picture on the slide?\n(Replacing pixels only.)"),
                            est),
                        UiLanguageStore.UiText("WB 倾斜校正", "WB deskew"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    // Any answer other than Yes, including closing the dialog, leaves the slide
                    // unchanged; temporary files are still removed.
                    if (confirm != DialogResult.Yes)
                    {
                        return;
                    }

                    // Positive angles follow OpenCV's rotation sign, the same sign used when the
                    // angle was scored.
                    using (var rotated = RotatePreserveBounds(bgr, est))
                    {
                        if (rotated.Empty())
                        {
                            throw new InvalidOperationException("旋转失败。");
                        }

                        // The .png extension makes OpenCV write PNG, the file that the replacement
                        // step inserts.
                        Cv2.ImWrite(tempOut, rotated);
                    }
                }

                // Runs after the Mats are disposed; it reopens tempOut from disk.
                ReplacePictureKeepLayout(slide, shape, tempOut);
            }
            finally
            {
                TryDelete(tempIn);
                TryDelete(tempOut);
            }
        }

        /// <summary>
        /// 在缩小图上搜索角度 <c>θ</c>，使仿射到 <c>+θ</c> 后的边缘投影最「水平」。
        /// </summary>
        internal static double EstimateDeskewAngleDegrees(Mat bgrFull)
        {
            // A 0 result falls below MinApplyDegrees, so the caller treats an unreadable image as
            // level.
            if (bgrFull == null || bgrFull.Empty())
            {
                return 0;
            }

            using (Mat analysis = ResizeForAnalysis(bgrFull))
            {
                using (Mat gray = new Mat())
                using (Mat blurred = new Mat())
                {
                    // gray is reused as the CLAHE output, so after this block it holds the
                    // enhanced image rather than the plain conversion.
                    Cv2.CvtColor(analysis, gray, ColorConversionCodes.BGR2GRAY);
                    Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(3, 3), 0, 0, BorderTypes.Reflect101);
                    using (CLAHE clahe = Cv2.CreateCLAHE(2.0, new OpenCvSharp.Size(8, 8)))
                    {
                        clahe.Apply(blurred, gray);
                    }

                    // The ROI is in analysis-copy coordinates and is used only to restrict
                    // scoring; it is not carried to the full-size image.
                    if (TryResolveBandRoi(gray, out OpenCvSharp.Rect bandRoi))
                    {
                        using (Mat bandGray = new Mat(gray, bandRoi))
                        {
                            // Two-stage search: e.g. a coarse winner of 2.5° leads to a fine scan
                            // of 1.6°..3.4° in 0.05° steps.
                            double coarse = SearchBestAngle(bandGray, AngleMinDeg, AngleMaxDeg, AngleCoarseStepDeg, out _);
                            return SearchBestAngle(bandGray,
                                coarse - FineHalfRangeDeg, coarse + FineHalfRangeDeg, FineStepDeg, out _);
                        }
                    }

                    // Without a usable ROI the same two-stage search runs on the whole enhanced
                    // image.
                    double coarse0 = SearchBestAngle(gray, AngleMinDeg, AngleMaxDeg, AngleCoarseStepDeg, out _);
                    return SearchBestAngle(gray,
                        coarse0 - FineHalfRangeDeg, coarse0 + FineHalfRangeDeg, FineStepDeg, out _);
                }
            }
        }

        /// <summary>
        /// Always returns a new Mat owned by the caller; a Clone is made even when no resizing is
        /// needed.
        /// </summary>
        private static Mat ResizeForAnalysis(Mat src)
        {
            int maxSide = Math.Max(src.Width, src.Height);
            if (maxSide <= MaxWorkLongSide)
            {
                return src.Clone();
            }

            double scale = MaxWorkLongSide / (double)maxSide;
            // Each side is kept at 32 pixels or more; e.g. 4000×100 scales to 960×24, and the
            // height is raised to 32.
            int nw = Math.Max(32, (int)Math.Round(src.Width * scale));
            int nh = Math.Max(32, (int)Math.Round(src.Height * scale));
            Mat dst = new Mat();
            // Area interpolation averages source pixels, which suits downscaling.
            Cv2.Resize(src, dst, new OpenCvSharp.Size(nw, nh), 0, 0, InterpolationFlags.Area);
            return dst;
        }

        /// <summary>
        /// 在 CLAHE 灰度上取「条带/膜」ROI。WB 条带偏浅时，轮廓法常在面积阈值下漏检，
        /// 则回退到<b>行/列</b>梯度积分；两者若面积合理，取<b>略小</b>的框，避免整页上残留纸板边角被并进 ROI。
        /// </summary>
        private static bool TryResolveBandRoi(Mat grayClahe, out OpenCvSharp.Rect roi)
        {
            roi = default(OpenCvSharp.Rect);
            int w = grayClahe.Width;
            int h = grayClahe.Height;
            double fullArea = (double)w * h;
            // Area is a fraction of the whole analysis image, e.g. 480×270 inside 960×540 gives
            // 0.25.
            double Area(OpenCvSharp.Rect r) => (double)r.Width * r.Height / fullArea;

            // Both detectors always run; the branches below only choose between their results.
            bool contOk = TryBuildBandAnalysisRoi(grayClahe, out OpenCvSharp.Rect fromContours);
            bool gradOk = TryBuildStripRoiByGradientProjection(grayClahe, out OpenCvSharp.Rect fromGrad);

            if (!contOk && !gradOk)
            {
                return false;
            }

            if (contOk && !gradOk)
            {
                roi = fromContours;
                return true;
            }

            if (!contOk)
            {
                roi = fromGrad;
                return true;
            }

            // 两者都有：若轮廓近乎全图且梯度框为合理缩小框 → 取梯度框（典型：纸板残片并进轮廓）
            if (gradOk && Area(fromContours) > 0.68 && Area(fromGrad) >= BandRoiMinAreaFraction && Area(fromGrad) < Area(fromContours))
            {
                roi = fromGrad;
                return true;
            }

            roi = fromContours;
            return true;
        }

        /// <summary>
        /// 水平条带：在灰度上用 Sobel-y + 绝对值，按行求和 → 行向量 → 阈值 → 取上下界；
        /// 再在<strong>行带内</strong>用 Sobel-x + 按列求和（垂直梯度）→ 列向量 → 阈值 → 取左右界。
        /// 对「浅色背景 + 浅条带」比单一 Otsu 轮廓更稳，并常<strong>显式排除</strong>仅贴在整页边缘的纸板残片（仍被轮廓框进去时）。
        /// 竖向条带图可在展示/导出前整体旋转 90° 以对齐本假设。
        /// </summary>
        private static bool TryBuildStripRoiByGradientProjection(Mat g, out OpenCvSharp.Rect roi)
        {
            roi = default(OpenCvSharp.Rect);
            int w = g.Width;
            int h = g.Height;
            // Too small for the Sobel and projection steps; callers then fall back to the other
            // detector or the whole image.
            if (w < 32 || h < 32)
            {
                return false;
            }

            using (Mat gyAbs = new Mat())
            using (Mat gxAbs = new Mat())
            {
                // The vertical derivative responds to horizontal edges such as band boundaries.
                // ConvertScaleAbs then overwrites it in place with 8-bit absolute values,
                // saturating at 255.
                Cv2.Sobel(g, gyAbs, MatType.CV_32F, 0, 1, ksize: 3, scale: 1, delta: 0, borderType: BorderTypes.Reflect101);
                Cv2.ConvertScaleAbs(gyAbs, gyAbs);

                using (Mat rowSum = new Mat())
                {
                    // Reducing along columns gives one sum per row (an h×1 vector), which is why
                    // the extent call uses vertical: true.
                    Cv2.Reduce(gyAbs, rowSum, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32F);
                    // A row counts when its sum reaches 11% of the peak; for h = 540 the span must
                    // be at least 15 rows.
                    if (!TryExtentFromProjectionVector(rowSum, vertical: true, threshFracOfMax: 0.11, minSpan: Math.Max(6, h / 35), out int ry0, out int ry1))
                    {
                        return false;
                    }

                    int bandH = Math.Max(1, ry1 - ry0 + 1);
                    // A view into g restricted to the detected rows, so the column profile ignores
                    // edges above and below the bands.
                    using (Mat rowBand = new Mat(g, new OpenCvSharp.Rect(0, ry0, w, bandH)))
                    {
                        Cv2.Sobel(rowBand, gxAbs, MatType.CV_32F, 1, 0, 3, 1, 0, BorderTypes.Reflect101);
                        Cv2.ConvertScaleAbs(gxAbs, gxAbs);

                        using (Mat colSum = new Mat())
                        {
                            // Reducing along rows gives one sum per column (1×w); for w = 960 the
                            // span must be at least 24 columns.
                            Cv2.Reduce(gxAbs, colSum, ReduceDimension.Row, ReduceTypes.Sum, MatType.CV_32F);
                            if (!TryExtentFromProjectionVector(colSum, vertical: false, threshFracOfMax: 0.13, minSpan: Math.Max(6, w / 40), out int rx0, out int rx1))
                            {
                                return false;
                            }

                            // The box is padded on each side and clamped to the image; e.g.
                            // 960×540 gives a pad of 4 pixels.
                            int pad = Math.Max(2, Math.Min(w, h) / 120);
                            int rx = Math.Max(0, rx0 - pad);
                            int ry = Math.Max(0, ry0 - pad);
                            int rw = Math.Min(w - rx, rx1 - rx0 + 1 + 2 * pad);
                            int rh = Math.Min(h - ry, ry1 - ry0 + 1 + 2 * pad);
                            roi = new OpenCvSharp.Rect(rx, ry, rw, rh);
                        }
                    }
                }
            }

            double ar = roi.Width * (double)roi.Height / ((double)w * h);
            // The height limit here is 12 pixels, looser than the 28 required by the contour path,
            // so thin single-band strips can still pass.
            if (ar < BandRoiMinAreaFraction || ar > BandRoiMaxAreaFraction || roi.Width < 28 || roi.Height < 12)
            {
                return false;
            }

            return true;
        }

        /// <summary>把 1×H 或 W×1 的投影向量转为 0..H 上连续 span（仅在峰值的一定百分比以上）。</summary>
        private static bool TryExtentFromProjectionVector(
            Mat vec, bool vertical, double threshFracOfMax, int minSpan, out int a0, out int a1)
        {
            a0 = a1 = 0;
            // The length is taken from rows or columns depending on the vector's orientation.
            int len = vertical ? vec.Rows : vec.Cols;
            if (len < minSpan)
            {
                return false;
            }

            // Projection sums are non-negative, so starting the maximum at 0 is enough.
            float maxV = 0;
            for (int i = 0; i < len; i++)
            {
                float v = vertical ? vec.At<float>(i, 0) : vec.At<float>(0, i);
                if (v > maxV)
                {
                    maxV = v;
                }
            }

            // An all-zero profile (no edges at all) has no meaningful threshold.
            if (maxV < 1e-5f)
            {
                return false;
            }

            float th = maxV * (float)threshFracOfMax;
            int lo = -1;
            int hi = -1;
            // Only the first and last indices at or above the threshold are kept, so dips between
            // them stay inside the span; e.g. [0,5,100,2,50,0] with threshold 11 gives 2..4.
            for (int i = 0; i < len; i++)
            {
                float v = vertical ? vec.At<float>(i, 0) : vec.At<float>(0, i);
                if (v >= th)
                {
                    if (lo < 0)
                    {
                        lo = i;
                    }

                    hi = i;
                }
            }

            // Rejects a run shorter than minSpan, e.g. a single isolated peak row.
            if (lo < 0 || hi < lo || hi - lo + 1 < minSpan)
            {
                return false;
            }

            a0 = lo;
            a1 = hi;
            return true;
        }

        /// <summary>
        /// 先试反向 OTSU（THRESH_BINARY_INV），白像素不足 0.2% 再试正向 OTSU（THRESH_BINARY）。
        /// 对外轮廓并集 AABB 做退化检查并略扩边。
        /// </summary>
        private static bool TryBuildBandAnalysisRoi(Mat grayClahe, out OpenCvSharp.Rect roi)
        {
            roi = default(OpenCvSharp.Rect);
            int w = grayClahe.Width;
            int h = grayClahe.Height;
            if (w < 32 || h < 32)
            {
                return false;
            }

            using (Mat bin = BuildBandForegroundMask(grayClahe))
            {
                // Fewer than 0.3% foreground pixels is treated as no bands.
                double nz = Cv2.CountNonZero(bin);
                if (nz < (w * h) * 0.003)
                {
                    return false;
                }

                // Only outermost contours are kept, so holes inside a band do not add boxes. A
                // clone is passed so bin itself is not handed to FindContours.
                Cv2.FindContours(bin.Clone(), out OpenCvSharp.Point[][] contours, out _, RetrievalModes.External,
                    ContourApproximationModes.ApproxSimple);

                double minContourArea = w * h * BandContourMinAreaFraction;
                System.Nullable<OpenCvSharp.Rect> acc = null;
                foreach (OpenCvSharp.Point[] c in contours)
                {
                    // Specks below the area floor are skipped so they cannot stretch the union
                    // box.
                    if (Cv2.ContourArea(InputArray.Create(c)) < minContourArea)
                    {
                        continue;
                    }

                    OpenCvSharp.Rect br = Cv2.BoundingRect(InputArray.Create(c));
                    // The result is one axis-aligned box enclosing every kept contour, not just
                    // the largest.
                    acc = UnionRect(acc, br);
                }

                if (!acc.HasValue)
                {
                    return false;
                }

                roi = acc.Value;
                // Pads by 1% of each side (at least 2 pixels), clamped so the box stays inside the
                // image.
                int padX = Math.Max(2, w / 100);
                int padY = Math.Max(2, h / 100);
                roi.X = Math.Max(0, roi.X - padX);
                roi.Y = Math.Max(0, roi.Y - padY);
                roi.Width = Math.Min(w - roi.X, roi.Width + 2 * padX);
                roi.Height = Math.Min(h - roi.Y, roi.Height + 2 * padY);

                double area = (double)roi.Width * roi.Height;
                double fa = area / ((double)w * h);
                if (fa < BandRoiMinAreaFraction || fa > BandRoiMaxAreaFraction || roi.Width < 28 || roi.Height < 28)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>先取反向 OTSU 掩膜，白像素过少时改取正向 OTSU，再做横、竖各一次闭运算。</summary>
        private static Mat BuildBandForegroundMask(Mat grayClahe)
        {
            Mat bright = new Mat();
            // The inverse threshold marks pixels darker than the Otsu level as foreground, the
            // usual case of dark bands on a light background.
            Cv2.Threshold(grayClahe, bright, 0, 255, OpenCvSharp.ThresholdTypes.Otsu | OpenCvSharp.ThresholdTypes.BinaryInv);
            double minBrightCount = grayClahe.Width * (double)grayClahe.Height * 0.002;
            // If under 0.2% of pixels are dark, the normal threshold is used instead so that light
            // bands on a dark membrane become foreground.
            if (Cv2.CountNonZero(bright) < minBrightCount)
            {
                bright.Dispose();
                bright = new Mat();
                Cv2.Threshold(grayClahe, bright, 0, 255, OpenCvSharp.ThresholdTypes.Otsu | OpenCvSharp.ThresholdTypes.Binary);
            }

            // The morphology works in place and returns the same Mat, so the caller owns and
            // disposes it.
            Mat fg = FinishBandMaskMorph(bright, grayClahe.Width, grayClahe.Height);
            return fg;
        }

        private static Mat FinishBandMaskMorph(Mat mask, int w, int h)
        {
            // A wide, flat closing joins band fragments along a row; for w = 960 the kernel is
            // 43×3. The w/3 cap is what applies on narrow images, e.g. 10 at w = 32.
            int k1 = Math.Max(13, w / 22);
            k1 = Math.Min(k1, w / 3);
            using (Mat kernelH = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(k1, 3)))
            {
                Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernelH, iterations: 1);
            }

            // A tall, thin closing then bridges small vertical gaps; for h = 540 the kernel is
            // 3×10.
            int k2 = Math.Max(5, h / 50);
            k2 = Math.Min(k2, h / 4);
            using (Mat kernelV = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, k2)))
            {
                Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernelV, iterations: 1);
            }

            return mask;
        }

        /// <summary>
        /// A null accumulator takes the first box unchanged; later boxes widen it to cover both.
        /// Width and height stay at least 1.
        /// </summary>
        private static System.Nullable<OpenCvSharp.Rect> UnionRect(System.Nullable<OpenCvSharp.Rect> a, OpenCvSharp.Rect b)
        {
            if (!a.HasValue)
            {
                return b;
            }

            OpenCvSharp.Rect A = a.Value;
            int x1 = Math.Min(A.X, b.X);
            int y1 = Math.Min(A.Y, b.Y);
            int x2 = Math.Max(A.Right, b.Right);
            int y2 = Math.Max(A.Bottom, b.Bottom);
            return new OpenCvSharp.Rect(x1, y1, Math.Max(1, x2 - x1), Math.Max(1, y2 - y1));
        }

        private static double SearchBestAngle(Mat gray, double minDeg, double maxDeg, double stepDeg, out double bestScore)
        {
            bestScore = double.NegativeInfinity;
            // Rotation is about the image centre, so content near the middle stays in frame for
            // every candidate angle.
            var center = new Point2f(gray.Width / 2f, gray.Height / 2f);
            using (Mat gx = new Mat())
            using (Mat gy = new Mat())
            using (Mat mag = new Mat())
            using (Mat magU8 = new Mat())
            {
                // The gradient magnitude is computed once on the unrotated image; each candidate
                // then only rotates this 8-bit map.
                Cv2.Sobel(gray, gx, MatType.CV_32F, 1, 0, ksize: 3, scale: 1, delta: 0, borderType: BorderTypes.Reflect101);
                Cv2.Sobel(gray, gy, MatType.CV_32F, 0, 1, ksize: 3, scale: 1, delta: 0, borderType: BorderTypes.Reflect101);
                Cv2.Magnitude(gx, gy, mag);
                Cv2.ConvertScaleAbs(mag, magU8);

                double bestAngle = 0.0;
                // The 1e-6 tolerance lets the upper bound itself be tested despite floating-point
                // steps.
                for (double a = minDeg; a <= maxDeg + 1e-6; a += stepDeg)
                {
                    double eScore = ScoreHorizontalityAtAngle(magU8, center, a);
                    double bScore = ScoreBinaryBandRowVariance(gray, center, a);
                    double combined = ScoreWeightEdge * eScore + ScoreWeightBinaryBand * bScore;
                    // The strict comparison keeps the first angle among equal scores, i.e. the one
                    // nearest minDeg. Callers here ignore bestScore.
                    if (combined > bestScore)
                    {
                        bestScore = combined;
                        bestAngle = a;
                    }
                }

                return bestAngle;
            }
        }

        /// <summary>
        /// 二值条带对比：取 <b>全局 OTSU 正/反</b> 两种硬前景，行和方差取两者较大值，使「亮背景暗字」与「暗膜亮字」均能在锐利行时胜出。
        /// 旋到水平后条带成行，行和出现尖峰。
        /// </summary>
        private static double ScoreBinaryBandRowVariance(Mat grayU8, Point2f center, double angleDeg)
        {
            using (Mat rot = new Mat())
            {
                using (Mat m = Cv2.GetRotationMatrix2D(center, angleDeg, 1.0))
                {
                    // Rotates the grey image itself, not a mask, so Otsu below recomputes its
                    // threshold for every candidate angle. Replicated borders fill the corners
                    // with neighbouring values rather than a constant.
                    Cv2.WarpAffine(grayU8, rot, m, grayU8.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
                }

                using (Mat biA = new Mat())
                using (Mat biB = new Mat())
                {
                    // Both polarities are thresholded so either dark-on-light or light-on-dark
                    // bands can produce sharp rows; the larger variance is used.
                    Cv2.Threshold(rot, biA, 0, 255, OpenCvSharp.ThresholdTypes.Otsu | OpenCvSharp.ThresholdTypes.Binary);
                    Cv2.Threshold(rot, biB, 0, 255, OpenCvSharp.ThresholdTypes.Otsu | OpenCvSharp.ThresholdTypes.BinaryInv);
                    double v1 = RowSumVarianceOfMat(biA);
                    double v2 = RowSumVarianceOfMat(biB);
                    return Math.Max(v1, v2);
                }
            }
        }

        private static double RowSumVarianceOfMat(Mat u8)
        {
            using (Mat rs = new Mat())
            {
                // One sum per row. MeanStdDev gives the standard deviation of those sums, squared
                // here into a variance. Level bands give a few very high or low rows and therefore
                // a large variance.
                Cv2.Reduce(u8, rs, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32F);
                Cv2.MeanStdDev(rs, out Scalar _, out Scalar stdS);
                double stdV = stdS.Val0;
                return stdV * stdV;
            }
        }

        /// <summary>边缘图各行和的方差（未旋条带倾斜时行和混叠，条带「水平化」时方差偏大）。</summary>
        private static double ScoreHorizontalityAtAngle(Mat edgeAbsU8, Point2f center, double angleDeg)
        {
            using (Mat rot = new Mat())
            {
                using (Mat m = Cv2.GetRotationMatrix2D(center, angleDeg, 1.0))
                {
                    // Same rotation as the binary score, applied to the edge-magnitude map so
                    // horizontal edges collapse into a few rows when level.
                    Cv2.WarpAffine(edgeAbsU8, rot, m, edgeAbsU8.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
                }

                using (Mat rs = new Mat())
                {
                    Cv2.Reduce(rot, rs, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32F);
                    Cv2.MeanStdDev(rs, out Scalar _, out Scalar std);
                    double stdV = std.Val0;
                    return stdV * stdV;
                }
            }
        }

        internal static Mat RotatePreserveBounds(Mat bgr, double angleDeg)
        {
            // A near-zero angle or empty input returns a copy (or null for null input) rather than
            // warping.
            if (bgr == null || bgr.Empty() || Math.Abs(angleDeg) < 1e-6)
            {
                return bgr?.Clone();
            }

            int w = bgr.Width;
            int h = bgr.Height;
            var center = new Point2f(w / 2f, h / 2f);
            double a = angleDeg * Math.PI / 180.0;
            double cos = Math.Abs(Math.Cos(a));
            double sin = Math.Abs(Math.Sin(a));
            // The canvas is the bounding box of the rotated rectangle; e.g. 1000×500 at 2° becomes
            // 1017×535.
            int newW = (int)Math.Ceiling(h * sin + w * cos);
            int newH = (int)Math.Ceiling(h * cos + w * sin);

            var borderColor = EstimateBackgroundScalarBgr(bgr);
            using (Mat m = Cv2.GetRotationMatrix2D(center, angleDeg, 1.0))
            {
                double oldCX = m.At<double>(0, 2);
                double oldCY = m.At<double>(1, 2);
                double targetCX = newW / 2.0;
                double targetCY = newH / 2.0;
                // Adds the centre shift to the matrix's translation column so the image centre
                // maps to the centre of the larger canvas instead of the old one.
                m.Set(0, 2, oldCX + (targetCX - center.X));
                m.Set(1, 2, oldCY + (targetCY - center.Y));

                Mat rot = new Mat();
                // Lanczos4 is used for the full-size output; uncovered corners are filled with a
                // constant colour.
                Cv2.WarpAffine(
                    bgr,
                    rot,
                    m,
                    new OpenCvSharp.Size(newW, newH),
                    InterpolationFlags.Lanczos4,
                    BorderTypes.Constant,
                    new Scalar(borderColor.Val0, borderColor.Val1, borderColor.Val2));
                return rot;
            }
        }

        /// <summary>
        /// The fill colour is the mean over the whole image, bands included, so on a light
        /// background it is light but somewhat darker than the pure background.
        /// </summary>
        private static Scalar EstimateBackgroundScalarBgr(Mat bgr)
        {
            if (bgr == null || bgr.Empty() || bgr.Channels() < 3)
            {
                // Fallback light grey for images with fewer than three channels.
                return Scalar.All(240);
            }

            var m = Cv2.Mean(bgr);
            return new Scalar(m.Val0, m.Val1, m.Val2);
        }

        private static void ReplacePictureKeepLayout(Slide slide, Shape oldPic, string pngPath)
        {
            if (!File.Exists(pngPath))
            {
                throw new InvalidOperationException("临时图像文件不存在。");
            }

            int pxW;
            int pxH;
            // The written PNG is read back to get its pixel size, which sets the aspect ratio of
            // the new shape.
            using (Mat chk = Cv2.ImRead(pngPath, ImreadModes.Color))
            {
                if (chk.Empty())
                {
                    throw new InvalidOperationException("无法读取校正后的图像。");
                }

                pxW = chk.Width;
                pxH = chk.Height;
            }

            float left = oldPic.Left;
            float top = oldPic.Top;
            float oldW = oldPic.Width;
            float oldH = oldPic.Height;

            // Width is kept and height follows the new aspect ratio, centred on the old vertical
            // middle; e.g. a 400×200 pt shape and a 1017×535 px image give 400×210.4 pt with top
            // moved up 5.2 pt.
            float newW = oldW;
            float newH = (float)(oldW * (pxH / (double)pxW));
            float newTop = top + ((oldH - newH) / 2f);
            float newLeft = left;

            Shape ns;
            try
            {
                // Arguments 0 and −1 are the Office false/true values for LinkToFile and
                // SaveWithDocument, so the image is embedded rather than linked.
                ns = (Shape)((dynamic)slide).Shapes.AddPicture(
                    pngPath,
                    0,
                    -1,
                    newLeft,
                    newTop,
                    newW,
                    newH);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("插入校正图失败：" + ex.Message, ex);
            }

            try
            {
                // Move the new picture down until it sits just above the old one, so that after the
                // delete it takes the old stacking position. 3 is msoSendBackward.
                int targetPos = oldPic.ZOrderPosition;
                // A newly added picture starts at the top of the stack. The loop stops once it
                // reaches the old picture's position + 1, or when a step makes no progress.
                while (ns.ZOrderPosition > targetPos + 1)
                {
                    int before = ns.ZOrderPosition;
                    ((dynamic)ns).ZOrder(3);
                    if (ns.ZOrderPosition >= before)
                    {
                        break;
                    }
                }

                // The old picture is removed only after the new one is placed, so a failure before
                // this leaves the original on the slide.
                oldPic.Delete();
            }
            catch
            {
                try
                {
                    // Rollback removes the new picture, ignoring any second error, and the
                    // original exception is rethrown.
                    ns.Delete();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Walks the Parent chain until a Slide is found; a parent that is neither a Slide nor a
        /// Shape ends the walk with null.
        /// </summary>
        private static Slide TryGetContainingSlide(Shape shape)
        {
            object node = shape;
            while (node != null)
            {
                if (node is Slide sl)
                {
                    return sl;
                }

                if (!(node is Shape sh))
                {
                    break;
                }

                node = sh.Parent;
            }

            return null;
        }

        /// <summary>
        /// Best-effort cleanup: missing files and delete errors are ignored, so cleanup cannot hide
        /// the outcome of the main operation.
        /// </summary>
        private static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
