/*
 * Detects particles in a picture selected on a slide, such as an electron micrograph, and reports
 * their size distribution. RunFromRibbon finds the selected picture and shows the options dialog,
 * then hands off to ApplyToPicture. ApplyToPicture exports the picture to a temporary PNG, loads
 * it with OpenCV and runs Analyze. Analyze thresholds the image, labels regions, keeps those
 * within the size limits, computes statistics and builds a coloured overlay. The overlay can
 * replace the picture and a statistics text box can be added beside it. Diameters are in nm when a
 * positive nm-per-pixel calibration is found, otherwise in pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.Services.Schematic;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 电镜图颗粒检测与粒径统计（OpenCvSharp，可选；不依赖 Python）。
    /// </summary>
    internal static class SemParticleAnalysisService
    {
        /// <summary>
        /// Ribbon entry point. Nothing happens without a selected picture, and the analysis runs
        /// only if the dialog closes with OK.
        /// </summary>
        public static void RunFromRibbon(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
            {
                return;
            }

            Slide slide;
            Shape pic;
            string err;
            if (!TryGetSelectedPicture(app, out slide, out pic, out err))
            {
                MessageBox.Show(string.IsNullOrEmpty(err) ? "请先选中一张电镜图。" : err,
                    ProductBrand.Caption("粒径分析"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            double calibratedNmPerPx;
            // The success flag is ignored and only the sign of the value is used here, to tell the
            // dialog whether the picture carries a calibration.
            SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out calibratedNmPerPx);

            // Options are read inside the using block, so the form is disposed only after
            // ApplyToPicture has finished with them.
            using (var form = new SemParticleAnalysisForm(calibratedNmPerPx > 0))
            {
                if (OfficeModalHelper.ShowDialog(form) != DialogResult.OK)
                {
                    return;
                }

                ApplyToPicture(app, slide, pic, form.Options);
            }
        }

        /// <summary>
        /// Returns silently on null arguments; every other failure ends in a message box. The
        /// finally block restores the cursor and deletes both temporary files, also after the early
        /// returns.
        /// </summary>
        public static void ApplyToPicture(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Slide slide,
            Shape pic,
            SemParticleAnalysisOptions options)
        {
            if (slide == null || pic == null || options == null)
            {
                return;
            }

            string srcTmp = null;
            string outTmp = null;
            try
            {
                System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                // The path is assigned before it is checked so that the finally block can delete a
                // partly written export.
                srcTmp = SchematicPictureIo.ExportPngHiRes(pic);
                if (string.IsNullOrEmpty(srcTmp) || !File.Exists(srcTmp))
                {
                    MessageBox.Show("导出图片失败。", ProductBrand.Caption("粒径分析"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // ImRead in colour mode yields a three-channel BGR image, which Analyze converts
                // to grey itself.
                using (Mat bgr = Cv2.ImRead(srcTmp, ImreadModes.Color))
                {
                    if (bgr == null || bgr.Empty())
                    {
                        MessageBox.Show("无法读取导出图像。", ProductBrand.Caption("粒径分析"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The calibration is read again here because this method is public and can be
                    // called without RunFromRibbon. The tags hold nm per source pixel, while the
                    // high-resolution export has pixels of its own, so the scale is converted.
                    double calibratedNmPerPx;
                    SemImageIntrinsicsTags.TryDeriveNmPerPixelForExportedSecondaryPicture(pic, bgr.Width, bgr.Height, out calibratedNmPerPx);

                    // The result is disposed at the end of the block, so its overlay Mat must not
                    // be used after it.
                    using (var result = Analyze(bgr, options, calibratedNmPerPx))
                    {
                        if (result.Count == 0)
                        {
                            MessageBox.Show(
                                "未检出颗粒。可尝试切换亮/暗颗粒、降低最小直径，或关闭粘连拆分。",
                                ProductBrand.Caption("粒径分析"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        if (options.ReplacePicture && result.ColoredBgr != null && !result.ColoredBgr.Empty())
                        {
                            // A GUID in the file name keeps parallel or repeated runs from
                            // overwriting each other's output.
                            outTmp = Path.Combine(
                                Path.GetTempPath(),
                                "evneria_sem_part_" + Guid.NewGuid().ToString("N") + ".png");
                            Cv2.ImWrite(outTmp, result.ColoredBgr);
                            // When a replacement shape comes back, pic is switched to it so that
                            // the text box is placed against the new shape; on null the old
                            // picture is kept.
                            var newShape = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, outTmp);
                            if (newShape != null)
                            {
                                pic = newShape;
                            }
                        }

                        if (options.InsertStatsText)
                        {
                            InsertStatsTextBox(slide, pic, result);
                        }

                        // The summary dialog is shown whether or not a text box was inserted.
                        MessageBox.Show(BuildSummaryText(result), ProductBrand.Caption("粒径分析"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // OpenCV and COM errors from any step above all end here as a single warning.
                MessageBox.Show("粒径分析失败：" + ex.Message, ProductBrand.Caption("粒径分析"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                TryDelete(srcTmp);
                TryDelete(outTmp);
            }
        }

        /// <summary>基于已加载的 BGR 彩色图做分析（可单测）。</summary>
        public static SemParticleAnalysisResult Analyze(Mat bgr, SemParticleAnalysisOptions options, double nmPerPixel)
        {
            if (bgr == null || bgr.Empty())
            {
                throw new ArgumentException("图像为空。", "bgr");
            }

            // A null options object falls back to the defaults, so callers and tests may pass
            // null.
            options = options ?? new SemParticleAnalysisOptions();
            var result = new SemParticleAnalysisResult
            {
                NmPerPixel = nmPerPixel > 0 ? nmPerPixel : 0,
                Unit = nmPerPixel > 0 ? "nm" : "px"
            };

            using (var gray = new Mat())
            using (var bin = new Mat())
            using (var dist = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                // Values below 3 skip the blur. Even sizes are raised by one because GaussianBlur
                // needs odd kernels, so 4 becomes 5 and 7 stays 7.
                int k = options.BlurKernel;
                if (k >= 3)
                {
                    if ((k & 1) == 0)
                    {
                        k++;
                    }
                    Cv2.GaussianBlur(gray, gray, new OpenCvSharp.Size(k, k), 0, 0, BorderTypes.Reflect101);
                }

                // With the Otsu flag the threshold is chosen from the histogram and the 0 argument
                // is ignored. BinaryInv for dark particles means particles are 255 in bin either
                // way.
                var thType = options.DarkParticles
                    ? ThresholdTypes.Otsu | ThresholdTypes.BinaryInv
                    : ThresholdTypes.Otsu | ThresholdTypes.Binary;
                Cv2.Threshold(gray, bin, 0, 255, thType);

                // Opening with the 3x3 ellipse removes isolated specks, and the closing after it
                // fills pinholes inside particles.
                using (var ker = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(3, 3)))
                {
                    Cv2.MorphologyEx(bin, bin, MorphTypes.Open, ker);
                    Cv2.MorphologyEx(bin, bin, MorphTypes.Close, ker);
                }

                // Despite its name, dist receives the 32-bit label image from both branches, with
                // 0 as background and particles numbered from 1.
                int nLabels;
                if (options.SplitTouching)
                {
                    nLabels = WatershedLabels(bin, dist);
                }
                else
                {
                    // The returned count includes the background label, so n particles give n + 1.
                    nLabels = Cv2.ConnectedComponents(bin, dist, PixelConnectivity.Connectivity8, MatType.CV_32S);
                }

                CollectParticles(dist, nLabels, options, nmPerPixel, result);
            }

            // Statistics come before the overlay because the overlay banner prints D50.
            ComputeStats(result);
            result.ColoredBgr = BuildColoredOverlay(bgr, result, options);
            return result;
        }

        /// <summary>
        /// Writes one line per figure using the result's unit and Fmt precision, and adds a
        /// calibration line or a hint that values are in pixels.
        /// </summary>
        public static string BuildSummaryText(SemParticleAnalysisResult result)
        {
            if (result == null || result.Count == 0)
            {
                return "未检出颗粒。";
            }

            string u = result.Unit;
            var sb = new StringBuilder();
            sb.AppendLine("颗粒数 N = " + result.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("均值 = " + Fmt(result.Mean) + " " + u);
            sb.AppendLine("中位 = " + Fmt(result.Median) + " " + u);
            sb.AppendLine("σ = " + Fmt(result.StdDev) + " " + u);
            sb.AppendLine("D10 / D50 / D90 = " + Fmt(result.D10) + " / " + Fmt(result.D50) + " / " + Fmt(result.D90) + " " + u);
            if (result.NmPerPixel > 0)
            {
                sb.AppendLine("标定 = " + result.NmPerPixel.ToString("G4", CultureInfo.InvariantCulture) + " nm/px");
            }
            else
            {
                sb.AppendLine("未标定：直径单位为像素。建议先「自动标定」。");
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>写当前颗粒分布直方图 PNG（列可单测）。</summary>
        public static void WriteHistogramPng(SemParticleAnalysisResult result, string outPath, int bins = 16)
        {
            if (result == null || result.Diameters.Count == 0 || string.IsNullOrEmpty(outPath))
            {
                return;
            }

            bins = Math.Max(4, Math.Min(64, bins));
            double min = result.Diameters.Min();
            double max = result.Diameters.Max();
            // If every diameter is equal, the range is widened by 1 to avoid dividing by zero, and
            // all values land in bin 0.
            if (Math.Abs(max - min) < 1e-9)
            {
                max = min + 1;
            }

            var counts = new int[bins];
            foreach (double v in result.Diameters)
            {
                // Example with min 10, max 30 and 16 bins: v = 20 gives floor(8) = 8, while v = 30
                // gives 16, which the clamp below moves into the last bin 15.
                int idx = (int)Math.Floor((v - min) / (max - min) * bins);
                if (idx >= bins)
                {
                    idx = bins - 1;
                }
                if (idx < 0)
                {
                    idx = 0;
                }
                counts[idx]++;
            }

            const int w = 640;
            const int h = 360;
            using (var mat = new Mat(h, w, MatType.CV_8UC3, new Scalar(252, 252, 250)))
            {
                // The tallest bar fills the full plot height; the Max with 1 keeps the division
                // defined.
                int maxC = Math.Max(1, counts.Max());
                int plotW = w - 64;
                int plotH = h - 76;
                // The plot area is 576x284. With 16 bins each slot is 36 px and each bar is 34 px,
                // leaving a 2 px gap.
                int barW = Math.Max(2, plotW / bins - 2);
                for (int i = 0; i < bins; i++)
                {
                    int barH = (int)Math.Round(counts[i] / (double)maxC * plotH);
                    // Bars start at x = 48 and rest on y = 28 + plotH = 312, which is the left and
                    // bottom edge of the frame drawn below.
                    int x = 48 + i * (plotW / bins) + 1;
                    int y = 28 + plotH - barH;
                    Scalar color = JetBgr(i / (double)Math.Max(1, bins - 1));
                    Cv2.Rectangle(mat, new Rect(x, y, barW, barH), color, -1);
                }

                Cv2.Rectangle(mat, new OpenCvSharp.Point(48, 28), new OpenCvSharp.Point(w - 16, h - 48), new Scalar(90, 90, 90), 1);
                Cv2.PutText(mat, "N=" + result.Count + "  mean=" + Fmt(result.Mean) + result.Unit,
                    new OpenCvSharp.Point(48, 20), HersheyFonts.HersheySimplex, 0.55, new Scalar(40, 40, 40), 1, LineTypes.AntiAlias);
                Cv2.PutText(mat, Fmt(min) + result.Unit, new OpenCvSharp.Point(48, h - 18),
                    HersheyFonts.HersheySimplex, 0.45, new Scalar(60, 60, 60), 1, LineTypes.AntiAlias);
                Cv2.PutText(mat, Fmt(max) + result.Unit, new OpenCvSharp.Point(w - 86, h - 18),
                    HersheyFonts.HersheySimplex, 0.45, new Scalar(60, 60, 60), 1, LineTypes.AntiAlias);
                Cv2.ImWrite(outPath, mat);
            }
        }

        /// <summary>测试用合成电镜图：灰底 + 白色颗粒。</summary>
        public static Mat CreateSyntheticParticles(int width, int height, IReadOnlyList<double> radiiPx, int seed = 42)
        {
            var img = new Mat(height, width, MatType.CV_8UC3, new Scalar(18, 18, 18));
            var rnd = new Random(seed);
            if (radiiPx == null)
            {
                return img;
            }

            foreach (double r in radiiPx)
            {
                double rr = Math.Max(2, r);
                int margin = (int)Math.Ceiling(rr + 2);
                if (width <= margin * 2 || height <= margin * 2)
                {
                    continue;
                }

                int cx = rnd.Next(margin, width - margin);
                int cy = rnd.Next(margin, height - margin);
                Cv2.Circle(img, new OpenCvSharp.Point(cx, cy), (int)Math.Round(rr), new Scalar(220, 220, 220), -1, LineTypes.AntiAlias);
            }

            using (var noise = new Mat(height, width, MatType.CV_8UC3))
            {
                // The noise Mat is 8-bit unsigned, so negative Gaussian samples saturate to 0 and
                // the noise can only brighten; Add then saturates at 255.
                Cv2.Randn(noise, new Scalar(0, 0, 0), new Scalar(8, 8, 8));
                Cv2.Add(img, noise, img);
            }

            return img;
        }

        /// <summary>
        /// Scans labels 1..nLabels-1 and builds a full-image mask for each, so the cost grows with
        /// label count times image size. Each kept region adds one SemParticleHit and one diameter
        /// to the result.
        /// </summary>
        private static void CollectParticles(
            Mat labels,
            int nLabels,
            SemParticleAnalysisOptions options,
            double nmPerPixel,
            SemParticleAnalysisResult result)
        {
            if (nLabels <= 1)
            {
                return;
            }

            // MinDiameterPx is raised to at least 1, and a non-positive MaxDiameterPx means no
            // upper limit. Example: minD = 10 px gives minArea ≈ 78.5 px².
            double minD = Math.Max(1, options.MinDiameterPx);
            double maxD = options.MaxDiameterPx > 0 ? options.MaxDiameterPx : double.MaxValue;
            double minArea = Math.PI * (minD * 0.5) * (minD * 0.5);
            // With maxD = double.MaxValue the square overflows to positive infinity, so the area
            // test never rejects on the upper side.
            double maxArea = Math.PI * (maxD * 0.5) * (maxD * 0.5);

            for (int lab = 1; lab < nLabels; lab++)
            {
                using (var mask = new Mat())
                {
                    Cv2.InRange(labels, new Scalar(lab), new Scalar(lab), mask);
                    int area = Cv2.CountNonZero(mask);
                    if (area < minArea || area > maxArea)
                    {
                        continue;
                    }

                    // Binary moments treat every mask pixel as 1, so M00 is the pixel count and
                    // M10/M00, M01/M00 give the centroid.
                    var moments = Cv2.Moments(mask, true);
                    if (Math.Abs(moments.M00) < 1e-9)
                    {
                        continue;
                    }

                    double cx = moments.M10 / moments.M00;
                    double cy = moments.M01 / moments.M00;

                    Point[][] contours;
                    HierarchyIndex[] hier;
                    // Only the first outer contour is used for the perimeter and for drawing; if a
                    // mask had several separate pieces, the rest would not be used.
                    Cv2.FindContours(mask, out contours, out hier, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    double peri = 0;
                    if (contours != null && contours.Length > 0)
                    {
                        peri = Cv2.ArcLength(contours[0], true);
                    }

                    // Circularity 4πA/P² is 1 for an ideal disc: r = 10 gives A ≈ 314 and P ≈
                    // 62.8. Irregular outlines give less, and a missing contour gives 0.
                    double circularity = peri > 1e-6 ? 4 * Math.PI * area / (peri * peri) : 0;
                    // Equivalent diameter is that of a disc with the same area: 314 px² gives 20
                    // px.
                    double eqD = 2 * Math.Sqrt(area / Math.PI);
                    if (eqD < minD || eqD > maxD)
                    {
                        continue;
                    }

                    Point[] outerContour = null;
                    if (contours != null && contours.Length > 0 && contours[0] != null && contours[0].Length >= 3)
                    {
                        // A contour is stored only with at least three points, which is what the
                        // filled drawing in the overlay requires; otherwise the overlay draws a
                        // cross at the centroid.
                        outerContour = (Point[])contours[0].Clone();
                    }

                    var hit = new SemParticleHit
                    {
                        AreaPx = area,
                        EqDiameterPx = eqD,
                        Cx = cx,
                        Cy = cy,
                        Circularity = circularity,
                        EqDiameterNm = nmPerPixel > 0 ? eqD * nmPerPixel : double.NaN,
                        Contour = outerContour
                    };
                    result.Particles.Add(hit);
                    // Diameters holds the series used for statistics and the histogram, in nm when
                    // calibrated and in px otherwise, while each hit keeps the pixel value too.
                    result.Diameters.Add(nmPerPixel > 0 ? hit.EqDiameterNm : hit.EqDiameterPx);
                }
            }
        }

        /// <summary>
        /// Uses the population standard deviation, dividing by N. Example: {2, 4, 6, 8} gives mean
        /// 5, variance 20/4 = 5 and σ ≈ 2.236. Median and D50 use the same percentile and are
        /// therefore equal.
        /// </summary>
        private static void ComputeStats(SemParticleAnalysisResult result)
        {
            var d = result.Diameters;
            if (d.Count == 0)
            {
                return;
            }

            var sorted = d.OrderBy(v => v).ToList();
            result.Mean = sorted.Average();
            result.Median = Percentile(sorted, 0.5);
            result.D10 = Percentile(sorted, 0.10);
            result.D50 = Percentile(sorted, 0.50);
            result.D90 = Percentile(sorted, 0.90);
            double mean = result.Mean;
            double var = sorted.Sum(v => (v - mean) * (v - mean)) / sorted.Count;
            result.StdDev = Math.Sqrt(var);
        }

        /// <summary>
        /// Draws the particles onto a copy of the image and blends the copy with the original.
        /// Where nothing was drawn, both images are equal, so those pixels come out unchanged.
        /// </summary>
        private static Mat BuildColoredOverlay(Mat bgr, SemParticleAnalysisResult result, SemParticleAnalysisOptions options)
        {
            var overlay = bgr.Clone();
            if (result.Particles.Count == 0)
            {
                return overlay;
            }

            // Alpha is clamped to 0.05..0.95, so the overlay is never invisible and never fully
            // hides the image.
            double alpha = Math.Max(0.05, Math.Min(0.95, options.OverlayAlpha));
            double minD = result.Particles.Min(p => p.EqDiameterPx);
            double maxD = result.Particles.Max(p => p.EqDiameterPx);
            // Colour uses pixel diameters even when calibrated. The nm scale is linear, so the
            // relative position t is the same; the floor of 1e-6 keeps t defined when all
            // particles have equal size.
            double span = Math.Max(1e-6, maxD - minD);

            // The fixed seed gives the same random colours in the same particle order on every
            // run.
            var rnd = new Random(7);
            using (var mask = bgr.Clone())
            {
                for (int i = 0; i < result.Particles.Count; i++)
                {
                    var p = result.Particles[i];
                    Scalar color;
                    if (options.ColorMode == SemParticleColorMode.Jet)
                    {
                        double t = (p.EqDiameterPx - minD) / span;
                        color = JetBgr(t);
                    }
                    else
                    {
                        color = new Scalar(
                            40 + rnd.Next(200),
                            40 + rnd.Next(200),
                            40 + rnd.Next(200));
                    }

                    if (p.Contour != null && p.Contour.Length >= 3)
                    {
                        Point[][] cnts = { p.Contour };
                        Cv2.DrawContours(mask, cnts, 0, color, -1, LineTypes.AntiAlias);
                        // A one-pixel white outline over the fill separates touching particles of
                        // similar colour.
                        Cv2.DrawContours(mask, cnts, 0, new Scalar(255, 255, 255), 1, LineTypes.AntiAlias);
                    }
                    else
                    {
                        var c = new Point((int)Math.Round(p.Cx), (int)Math.Round(p.Cy));
                        Cv2.DrawMarker(mask, c, color, MarkerTypes.Cross, 8, 2);
                    }
                }

                Cv2.AddWeighted(mask, alpha, bgr, 1.0 - alpha, 0, overlay);
            }

            string banner = "N=" + result.Count + "  D50=" + Fmt(result.D50) + result.Unit;
            // The text is drawn twice, first thick black and then thin white, so it stays readable
            // on both light and dark backgrounds.
            Cv2.PutText(overlay, banner, new Point(12, 28), HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 0, 0), 3, LineTypes.AntiAlias);
            Cv2.PutText(overlay, banner, new Point(12, 28), HersheyFonts.HersheySimplex, 0.7, new Scalar(255, 255, 255), 1, LineTypes.AntiAlias);
            return overlay;
        }

        /// <summary>
        /// Marker-based watershed. The dilated mask sets the outer limit of the foreground, and
        /// thresholded distance cores become seeds. The band between them is left for Watershed to
        /// split, so touching particles end up with separate labels.
        /// </summary>
        private static int WatershedLabels(Mat binary255, Mat labelsOut)
        {
            using (var sure = new Mat())
            using (var distNorm = new Mat())
            using (var sureFg = new Mat())
            using (var unknown = new Mat())
            using (var markers = new Mat())
            using (var bgr = new Mat())
            {
                using (var ker = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(3, 3)))
                {
                    Cv2.Dilate(binary255, sure, ker, null, 2);
                }

                Cv2.DistanceTransform(binary255, distNorm, DistanceTypes.L2, DistanceTransformMasks.Mask5);
                NormalizeDistancePerComponent(binary255, distNorm);
                // After per-region normalisation, 0.35 keeps the inner 65% of each region's
                // distance range as its core. Example: peak 12 px, so pixels more than 4.2 px from
                // the edge become seed.
                Cv2.Threshold(distNorm, sureFg, 0.35, 255, ThresholdTypes.Binary);
                // Threshold on the float map yields 0/255 floats; conversion to 8-bit is needed
                // for Subtract and ConnectedComponents.
                sureFg.ConvertTo(sureFg, MatType.CV_8UC1, 1.0, 0.0);

                Cv2.Subtract(sure, sureFg, unknown);
                Cv2.ConnectedComponents(sureFg, markers, PixelConnectivity.Connectivity8, MatType.CV_32S);
                // Shifting every label by one turns the seed background from 0 into 1, because
                // Watershed treats 0 as unknown pixels to be flooded.
                Cv2.Add(markers, Scalar.All(1), markers);
                markers.SetTo(Scalar.All(0), unknown);

                // Watershed needs an 8-bit three-channel image, so the binary mask is expanded to
                // BGR.
                Cv2.CvtColor(binary255, bgr, ColorConversionCodes.GRAY2BGR);
                Cv2.Watershed(bgr, markers);

                int labelCount;
                RemapWatershedMarkers(markers, labelsOut, out labelCount);
                return labelCount;
            }
        }

        /// <summary>
        /// Scales the distance map of each connected foreground region to 0..1 by its own peak, so
        /// every region gets a seed regardless of the size of other particles.
        /// </summary>
        private static void NormalizeDistancePerComponent(Mat binary255, Mat dist)
        {
            using (var comp = new Mat())
            {
                int n = Cv2.ConnectedComponents(binary255, comp, PixelConnectivity.Connectivity8, MatType.CV_32S);
                // Component labels run 0..n-1 and peak is indexed by them directly; slot 0, the
                // background, is never filled.
                var peak = new float[Math.Max(1, n)];
                var lab = comp.GetGenericIndexer<int>();
                var d = dist.GetGenericIndexer<float>();
                int rows = dist.Rows;
                int cols = dist.Cols;
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        int l = lab[y, x];
                        if (l > 0 && d[y, x] > peak[l])
                        {
                            peak[l] = d[y, x];
                        }
                    }
                }

                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        int l = lab[y, x];
                        // Example: peak 12 and a pixel at distance 6 becomes 0.5. Background
                        // pixels and regions with a zero peak become 0.
                        d[y, x] = l > 0 && peak[l] > 0 ? d[y, x] / peak[l] : 0f;
                    }
                }
            }
        }

        /// <summary>将 watershed 的 -1/ID(≥2) 转为 0 / 1..n，保证 label==0 为背景。</summary>
        private static void RemapWatershedMarkers(Mat markers, Mat labelsOut, out int labelCount)
        {
            var map = new Dictionary<int, int>();
            int next = 1;
            int rows = markers.Rows;
            int cols = markers.Cols;
            labelsOut.Create(new OpenCvSharp.Size(cols, rows), MatType.CV_32S);
            labelsOut.SetTo(Scalar.All(0));

            var src = markers.GetGenericIndexer<int>();
            var dst = labelsOut.GetGenericIndexer<int>();
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < cols; x++)
                {
                    int v = src[y, x];
                    // Boundary pixels (-1) and the background seed (1) both map to 0, so
                    // neighbouring particles stay separated by a thin background line.
                    if (v <= 1)
                    {
                        dst[y, x] = 0;
                        continue;
                    }

                    int mapped;
                    // New IDs are given in row-major order of first appearance: raw markers seen
                    // as 5, 2, 9 become 1, 2, 3.
                    if (!map.TryGetValue(v, out mapped))
                    {
                        mapped = next++;
                        map[v] = mapped;
                    }

                    dst[y, x] = mapped;
                }
            }

            // next is one past the last ID, so the count includes background the same way as
            // ConnectedComponents, which CollectParticles relies on.
            labelCount = next;
        }

        /// <summary>
        /// Linear interpolation between the nearest ranks on positions 0..N-1. Example {10, 20, 30,
        /// 40}: p = 0.1 gives pos 0.3 and 13, and p = 0.9 gives pos 2.7 and 37. Empty input gives
        /// 0.
        /// </summary>
        private static double Percentile(IReadOnlyList<double> sortedAsc, double p)
        {
            if (sortedAsc == null || sortedAsc.Count == 0)
            {
                return 0;
            }

            p = Math.Max(0, Math.Min(1, p));
            if (sortedAsc.Count == 1)
            {
                return sortedAsc[0];
            }

            double pos = p * (sortedAsc.Count - 1);
            int lo = (int)Math.Floor(pos);
            int hi = (int)Math.Ceiling(pos);
            if (lo == hi)
            {
                return sortedAsc[lo];
            }

            double w = pos - lo;
            return sortedAsc[lo] * (1 - w) + sortedAsc[hi] * w;
        }

        /// <summary>
        /// Maps 0..1 through blue, cyan, green, yellow and red in four linear segments, returned in
        /// BGR order for OpenCV. t = 0.5 gives pure green (0, 255, 0), and values outside the range
        /// are clamped.
        /// </summary>
        private static Scalar JetBgr(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            double r, g, b;
            if (t < 0.25)
            {
                r = 0; g = t / 0.25; b = 1;
            }
            else if (t < 0.5)
            {
                r = 0; g = 1; b = 1 - (t - 0.25) / 0.25;
            }
            else if (t < 0.75)
            {
                r = (t - 0.5) / 0.25; g = 1; b = 0;
            }
            else
            {
                r = 1; g = 1 - (t - 0.75) / 0.25; b = 0;
            }

            return new Scalar(b * 255.0, g * 255.0, r * 255.0);
        }

        /// <summary>
        /// Fewer decimals for larger values: 123.456 gives 123.5, 12.3456 gives 12.35 and 1.23456
        /// gives 1.235. NaN and infinity print as "-", and invariant culture keeps '.' as the
        /// separator.
        /// </summary>
        private static string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return "-";
            }

            if (Math.Abs(v) >= 100)
            {
                return v.ToString("0.0", CultureInfo.InvariantCulture);
            }

            if (Math.Abs(v) >= 10)
            {
                return v.ToString("0.00", CultureInfo.InvariantCulture);
            }

            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places a 220x120 pt summary box 8 pt to the right of the picture. If it would pass the
        /// slide's right edge less an 8 pt margin, it goes 6 pt below the picture instead.
        /// </summary>
        private static void InsertStatsTextBox(Slide slide, Shape pic, SemParticleAnalysisResult result)
        {
            try
            {
                dynamic s = slide;
                float left = pic.Left + pic.Width + 8f;
                float top = pic.Top;
                float w = 220f;
                float h = 120f;
                try
                {
                    // The slide width comes through the slide's parent page setup; if that lookup
                    // fails, the box keeps its right-hand position.
                    float slideW = (float)s.Parent.PageSetup.SlideWidth;
                    if (left + w > slideW - 8f)
                    {
                        left = Math.Max(8f, pic.Left);
                        top = pic.Top + pic.Height + 6f;
                    }
                }
                catch
                {
                    // ignore
                }

                Shape box = ((dynamic)s).Shapes.AddTextbox(1, left, top, w, h);
                dynamic tr = box.TextFrame;
                tr.WordWrap = -1;
                tr.TextRange.Text = BuildSummaryText(result);
                tr.TextRange.Font.Size = 11f;
                tr.TextRange.Font.Name = "Segoe UI";
                try
                {
                    dynamic fill = box.Fill;
                    fill.Visible = -1;
                    fill.ForeColor.RGB = 16250869; // 近白
                }
                catch
                {
                    // ignore
                }

                try
                {
                    box.Line.ForeColor.RGB = 11579568;
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // 统计文本可选，失败不影响主覆盖
            }
        }

        /// <summary>
        /// Returns the first picture shape in the selection, scanning the 1-based ShapeRange in
        /// order. Missing window, slide, selection or picture each set their own message, and COM
        /// exceptions become the error text.
        /// </summary>
        private static bool TryGetSelectedPicture(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out Slide slide,
            out Shape pic,
            out string error)
        {
            slide = null;
            pic = null;
            error = null;

            try
            {
                if (app == null || app.ActiveWindow == null || app.ActiveWindow.View == null ||
                    app.ActiveWindow.View.Slide == null)
                {
                    error = "请先打开幻灯片。";
                    return false;
                }

                slide = (Slide)app.ActiveWindow.View.Slide;
                Selection sel = app.ActiveWindow.Selection;
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange == null ||
                    sel.ShapeRange.Count < 1)
                {
                    error = "请选中一张电镜图。";
                    return false;
                }

                for (int i = 1; i <= sel.ShapeRange.Count; i++)
                {
                    Shape sh = sel.ShapeRange[i];
                    if (ShapePictureHelper.IsPictureShape(sh))
                    {
                        pic = sh;
                        return true;
                    }
                }

                error = "选区中没有图片。";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Skips empty or missing paths and swallows deletion errors, so cleanup in a finally block
        /// cannot replace the original outcome with a new exception.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
