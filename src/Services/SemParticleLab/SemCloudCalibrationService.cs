/*
 * Calibrates the scale of an SEM picture selected in PowerPoint by letting a cloud service find
 * the scale bar, then handing its result to a manual confirmation window. TryCalibrateFromRibbon
 * first tries a prefetched cloud result. Otherwise it exports the picture to a temporary PNG while
 * a health check runs, uploads a shrunken JPEG of the bottom strip (or of the whole image when an
 * overlaid footer is detected), and requests calibration. Ownership of the local PNG and of the
 * cloud upload passes to the confirmation window through a purge callback. On every other path,
 * the finally block deletes the temporary files and purges the cloud data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.SemParticleLab
{
    /// <summary>
    /// 云端 NM 标定（与「电镜比例尺主功能」独立）。
    /// 取本机 PNG → 上传底栏 ROI → 云端识别比例尺 → 人工确认。
    /// </summary>
    internal static class SemCloudCalibrationService
    {
        /// <summary>
        /// The bool from TryCalibrateFromRibbon is discarded here, so a false result (needs local
        /// fallback) has no effect on this entry point; nothing runs when EnsureConfigured reports
        /// false.
        /// </summary>
        public static void CalibrateFromRibbon(Application app)
        {
            if (!SemParticleLabSettingsForm.EnsureConfigured())
                return;
            TryCalibrateFromRibbon(app);
        }

        /// <summary>返回 true 表示已处理（含取消）；false 表示需调用方走本地兜底。</summary>
        public static bool TryCalibrateFromRibbon(Application app)
        {
            // A missing picture counts as handled (true), so the caller does not fall back
            // locally; the specific error is shown when there is one, otherwise a generic prompt.
            if (!TryGetSelectedPicture(app, out Slide slide, out Shape pic, out string err))
            {
                MessageBox.Show(string.IsNullOrEmpty(err) ? "请先选中一张电镜图。" : err,
                    ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }

            // These locals sit outside the try because the finally block uses them to delete files
            // and purge the cloud upload; keepLocal becomes true only after ownership passes to
            // the confirmation window.
            string fullPath = null;
            string uploadPath = null;
            bool cloudUploadIsSeparateCopy = false;
            SemParticleLabClient client = null;
            string uploadId = null;
            string calibKey = null;
            bool keepLocal = false;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                SemParticleLabCalibrateResult result = null;
                int fullW = 0, fullH = 0;
                try
                {
                    // Any exception from scheduling is swallowed so the direct upload path below
                    // can still run.
                    SemCloudCalibPrefetch.TryScheduleForPictures(app, slide, new List<Shape> { pic });
                }
                catch
                {
                }

                // A failed take, a null result or a missing local path all fall through to the
                // full pipeline; a successful take supplies the same result, path, size, client,
                // upload id and key, which need the same cleanup.
                if (!SemCloudCalibPrefetch.TryTake(slide, pic, 22000, out result, out fullPath, out fullW, out fullH,
                        out client, out uploadId, out calibKey)
                    || result == null || string.IsNullOrEmpty(fullPath))
                {
                    client = new SemParticleLabClient();
                    // The health check is started before the export so both run together; its
                    // result is only awaited after the export succeeds.
                    var health = client.HealthAsync();

                    // 1) 导出本机 PNG
                    fullPath = Path.Combine(Path.GetTempPath(), "evneria-cloud-cal-" + Guid.NewGuid().ToString("N") + ".png");
                    if (!SemImageCalibrationService.TryExportPictureForCalibration(
                            app, slide, pic, fullPath, out _, true))
                        fullPath = null;

                    if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                        return false;
                    // An unhealthy service returns false for local fallback; finally still deletes
                    // the exported PNG.
                    if (!health.GetAwaiter().GetResult())
                        return false;

                    // 2) 上传底栏 ROI
                    uploadPath = PrepareFooterStripUpload(fullPath, 3600, out long upBytes, out cloudUploadIsSeparateCopy,
                        out fullW, out fullH, out int stripY0);
                    // stripY0, fullW and fullH are passed with the upload so the strip's position
                    // inside the full image travels with the request.
                    uploadId = client.UploadAsync(uploadPath).GetAwaiter().GetResult();
                    result = client.CalibrateAsync(uploadId, 0.0, stripY0, fullW, fullH).GetAwaiter().GetResult();
                    // The key is stored at once so a later exception still lets finally purge it.
                    calibKey = result.CalibKey;
                }

                Cursor.Current = Cursors.Default;

                if (result is null)
                    return false;

                // Low confidence means non-positive nm/px, a bar shorter than 20 px, or X1 not
                // above X0; the negated comparison also catches NaN. Choosing No ends as handled,
                // not as fallback.
                if (result.NmPerPx <= 0.0 || result.BarPx < 20 || !(result.BarX1 > result.BarX0))
                {
                    DialogResult cont = MessageBox.Show(
                        string.Format(CultureInfo.InvariantCulture,
                            "识别结果置信度偏低（method={0}，bar_px={1}，nm/px={2:G4}）。\n" +
                            "仍可进入人工确认并拖动橙色参考线。\n\n" +
                            "是 = 继续\n否 = 取消",
                            result.Method, result.BarPx, result.NmPerPx),
                        ProductBrand.Caption("标定"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (cont != DialogResult.Yes)
                        return true;
                }

                // Size comes first from strip preparation or the prefetch, then from the server's
                // reported source size, and last from decoding the PNG again.
                if (fullW <= 0 || fullH <= 0)
                {
                    fullW = result.SrcW;
                    fullH = result.SrcH;
                }
                if (fullW <= 0 || fullH <= 0)
                {
                    using (var m = Cv2.ImRead(fullPath, ImreadModes.Color))
                    {
                        fullW = m.Width;
                        fullH = m.Height;
                    }
                }

                // 交给校正窗口长期持有本地 PNG；用户确认前不能删除 fullPath。
                string localPathForOwner = fullPath;
                // Clearing the locals stops finally from deleting the PNG or purging; the purge
                // values are copied into variables captured by the callback instead.
                fullPath = null;
                var purgeClient = client;
                var purgeUploadId = uploadId;
                var purgeCalibKey = calibKey;
                client = null;
                uploadId = null;
                calibKey = null;
                keepLocal = true;
                // The callback purges the upload and calibration key when the confirmation window
                // invokes it, swallowing any purge error; a null method name is reported as
                // "cloud".
                SemImageCalibrationService.BeginConfirmAfterCloudDetection(
                    app, slide, pic, localPathForOwner,
                    result.FooterText, result.BarNm, result.BarX0, result.BarX1, result.BarYFull,
                    fullW, fullH, result.BarPx, result.Method ?? "cloud", "cloud-semlab",
                    delegate
                    {
                        try
                        {
                            if (purgeClient == null)
                                return;
                            purgeClient.PurgeAsync(purgeUploadId, purgeCalibKey).GetAwaiter().GetResult();
                        }
                        catch
                        {
                        }
                    });
                return true;
            }
            catch (SemParticleLabApiException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                // Only runs cleanup when ownership was not handed over; purge failures are
                // ignored.
                if (!keepLocal)
                {
                    TryDelete(fullPath);
                    try
                    {
                        if (client != null)
                            client.PurgeAsync(uploadId, calibKey).GetAwaiter().GetResult();
                    }
                    catch
                    {
                    }
                }
                // The JPEG strip is always temporary, so it is deleted even on success; when
                // preparation fell back to the export path, the flag is false and the PNG is left
                // alone.
                if (cloudUploadIsSeparateCopy)
                    TryDelete(uploadPath);
            }
        }

        /// <summary>
        /// Shows the settings form modally and disposes it when closed.
        /// </summary>
        public static void OpenSettings()
        {
            using (var f = new SemParticleLabSettingsForm())
                OfficeModalHelper.ShowDialog(f, null);
        }

        internal static bool TryGetSelectedPicturePublic(Application app, out Slide slide, out Shape pic, out string error)
        {
            return TryGetSelectedPicture(app, out slide, out pic, out error);
        }

        /// <summary>
        /// The separate-copy flag is dropped, so a caller must compare the returned path with
        /// exportPath to decide whether to delete it.
        /// </summary>
        internal static string PrepareFooterStripUploadPublic(string exportPath, int maxSide, out long bytesOut,
            out int fullW, out int fullH, out int stripY0)
        {
            return PrepareFooterStripUpload(exportPath, maxSide, out bytesOut, out _, out fullW, out fullH, out stripY0);
        }

        /// <summary>
        /// 判断底部是否为已合成的 SEM 底栏（非厂家数据栏）：是则整图上传。
        /// </summary>
        private static bool IsOverlaySemFooterWithoutDatabar(Mat bgrOrGray)
        {
            // Compares the mean gray of the bottom 18% band with a region starting at 25% of the
            // height and spanning 45% of it. For 1000 rows, the band covers rows 820–999, and the
            // bottom-tenth test below covers rows 940–999.
            if (bgrOrGray == null || bgrOrGray.Empty() || bgrOrGray.Rows < 64 || bgrOrGray.Cols < 64)
                return false;

            Mat gray = null;
            try
            {
                Mat g;
                if (bgrOrGray.Channels() == 1)
                    g = bgrOrGray;
                else
                {
                    gray = new Mat();
                    Cv2.CvtColor(bgrOrGray, gray, ColorConversionCodes.BGR2GRAY);
                    g = gray;
                }

                int H = g.Rows;
                int W = g.Cols;
                int y0 = Math.Max(0, (int)(H * 0.82));
                int hh = H - y0;
                if (hh < 8)
                    return false;

                using (var band = new Mat(g, new OpenCvSharp.Rect(0, y0, W, hh)))
                using (var mainUpper = new Mat(g, new OpenCvSharp.Rect(0, (int)(H * 0.25), W, Math.Max(8, (int)(H * 0.45)))))
                {
                    double stripMean = Cv2.Mean(band).Val0;
                    double mainUpperMean = Cv2.Mean(mainUpper).Val0;
                    // A band that is very dark and clearly darker than the image, or a bright band
                    // under a darker image, is treated as a separate data bar.
                    if (stripMean < 75 && stripMean < mainUpperMean * 0.7)
                        return false;
                    if (stripMean > 170 && mainUpperMean < 150)
                        return false;

                    int y1 = Math.Max(0, (int)(H * 0.94));
                    int hh2 = H - y1;
                    if (hh2 >= 4)
                    {
                        using (var tb = new Mat(g, new OpenCvSharp.Rect(0, y1, W, hh2)))
                        {
                            double tbMean = Cv2.Mean(tb).Val0;
                            // A very bright or very dark bottom 6% also rules out an overlaid
                            // footer.
                            if (tbMean > 175 || tbMean < 55)
                                return false;
                        }
                    }

                    // Reduce yields one row of per-column averages; eight or more columns
                    // averaging below 48 are treated as a solid dark bar.
                    using (var colMean = band.Reduce(ReduceDimension.Row, ReduceTypes.Avg, (int)MatType.CV_64FC1))
                    {
                        int darkCols = 0;
                        for (int c = 0; c < colMean.Cols; c++)
                        {
                            if (colMean.At<double>(0, c) < 48)
                                darkCols++;
                        }
                        if (darkCols >= 8)
                            return false;
                    }

                    if (stripMean < 120 && mainUpperMean < 140)
                    {
                        using (var bin = new Mat())
                        {
                            // Pixels above 155 count as bright marks; the image counts as an
                            // overlaid footer only when they make up between 0.6% and 45% of the
                            // band.
                            Cv2.Threshold(band, bin, 155, 255, ThresholdTypes.Binary);
                            int fg = Cv2.CountNonZero(bin);
                            int total = Math.Max(1, band.Rows * band.Cols);
                            double frac = fg / (double)total;
                            if (frac > 0.006 && frac < 0.45)
                                return true;
                        }
                    }
                }
            }
            finally
            {
                gray?.Dispose();
            }

            return false;
        }

        /// <summary>
        /// 上传底部 28% 的带（宽度保持原图）；已合成底栏的图整图上传。
        /// 最长边限制在 maxSide 以内，写为 JPEG 临时文件；失败时退回原路径。
        /// </summary>
        private static string PrepareFooterStripUpload(string exportPath, int maxSide, out long bytesOut,
            out bool isSeparateCopy, out int fullW, out int fullH, out int stripY0)
        {
            bytesOut = 0;
            isSeparateCopy = false;
            fullW = 0;
            fullH = 0;
            stripY0 = 0;
            if (string.IsNullOrEmpty(exportPath) || !File.Exists(exportPath))
                return exportPath;
            // maxSide is clamped to 512–4096; the ribbon path passes 3600.
            maxSide = Math.Max(512, Math.Min(4096, maxSide));

            using (var bgr = Cv2.ImRead(exportPath, ImreadModes.Color))
            {
                // An unreadable image returns the original path with the dimensions left at 0,
                // which the caller later fills from the server's reported size.
                if (bgr == null || bgr.Empty())
                {
                    bytesOut = new FileInfo(exportPath).Length;
                    return exportPath;
                }

                fullW = bgr.Width;
                fullH = bgr.Height;
                // An overlaid footer sends the whole image, with stripY0 set to 0.
                bool overlaySemFooter = IsOverlaySemFooterWithoutDatabar(bgr);
                Mat crop = null;
                try
                {
                    if (overlaySemFooter)
                    {
                        stripY0 = 0;
                        crop = bgr;
                    }
                    else
                    {
                        // The strip is the bottom 28%: for fullH 2000, stripY0 = 1440 and the crop
                        // height is 560, never below 32.
                        stripY0 = Math.Max(0, (int)Math.Floor(fullH * 0.72));
                        int ch = Math.Max(32, fullH - stripY0);
                        crop = new Mat(bgr, new OpenCvSharp.Rect(0, stripY0, fullW, ch));
                    }

                    int maxEdge = Math.Max(crop.Width, crop.Height);
                    // Example: a 5000×1400 crop with maxSide 3600 gives scale 0.72 and a 3600×1008
                    // output; area interpolation is used when shrinking.
                    double scale = maxEdge > maxSide ? maxSide / (double)maxEdge : 1.0;
                    int w2 = Math.Max(16, (int)Math.Round(crop.Width * scale));
                    int h2 = Math.Max(16, (int)Math.Round(crop.Height * scale));
                    string outPath = Path.Combine(Path.GetTempPath(),
                        "evneria_cloud_strip_" + Guid.NewGuid().ToString("N") + ".jpg");
                    using (var resized = new Mat())
                    {
                        if (Math.Abs(scale - 1.0) > 1e-6)
                            Cv2.Resize(crop, resized, new OpenCvSharp.Size(w2, h2), 0, 0, InterpolationFlags.Area);
                        else
                            crop.CopyTo(resized);
                        // Writes a JPEG at quality 90. On failure the original file is returned
                        // and stripY0 is reset to 0, because then the whole image is uploaded.
                        if (!Cv2.ImWrite(outPath, resized, new[] { (int)ImwriteFlags.JpegQuality, 90 })
                            || !File.Exists(outPath))
                        {
                            bytesOut = new FileInfo(exportPath).Length;
                            stripY0 = 0;
                            return exportPath;
                        }
                    }

                    bytesOut = new FileInfo(outPath).Length;
                    isSeparateCopy = true;
                    return outPath;
                }
                finally
                {
                    // The crop is disposed only when it is a sub-view; bgr itself is disposed by
                    // the using block.
                    if (crop != null && !ReferenceEquals(crop, bgr))
                        crop.Dispose();
                }
            }
        }

        private static bool TryGetSelectedPicture(Application app, out Slide slide, out Shape pic, out string error)
        {
            slide = null;
            pic = null;
            error = null;
            try
            {
                // Any COM exception is turned into its message through the catch below.
                if (app == null || app.ActiveWindow?.View?.Slide == null)
                {
                    error = "请先打开幻灯片。";
                    return false;
                }

                slide = app.ActiveWindow.View.Slide;
                Selection sel = app.ActiveWindow.Selection;
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange == null || sel.ShapeRange.Count < 1)
                {
                    error = "请选中一张电镜图。";
                    return false;
                }

                // ShapeRange is 1-based; the first picture shape in the selection wins, and other
                // selected shapes are ignored.
                for (int k = 1; k <= sel.ShapeRange.Count; k++)
                {
                    Shape s = sel.ShapeRange[k];
                    if (!ShapePictureHelper.IsPictureShape(s))
                        continue;
                    pic = s;
                    return true;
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
        /// Deletion is best-effort: empty paths, missing files and I/O errors are all ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
