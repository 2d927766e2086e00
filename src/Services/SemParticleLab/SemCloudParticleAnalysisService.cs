/*
 * Runs a cloud particle-size analysis on the picture selected in PowerPoint and writes the results
 * back onto the slide. The flow is strictly ordered: the picture is exported to a temporary PNG,
 * then the service's health is checked, then the image is uploaded, calibrated if needed, analysed
 * as a job and polled to completion. The scale tags on the shape are read before the upload and
 * updated from what the service reports. The finally block always removes the temporary files and
 * asks the service to purge whatever upload, job or run was created, even after an early return.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Schematic;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.SemParticleLab
{
    internal static class SemCloudParticleAnalysisService
    {
        /// <summary>
        /// Runs on the UI thread and blocks on each async client call with
        /// GetAwaiter().GetResult(), so the progress form stays the only visible feedback while
        /// network calls run.
        /// </summary>
        public static void RunFromRibbon(Application app)
        {
            if (!SemParticleLabSettingsForm.EnsureConfigured())
                return;

            Slide slide;
            Shape pic;
            string error;
            // A null or empty error message falls back to a generic prompt asking for a picture to
            // be selected.
            if (!TryGetSelectedPicture(app, out slide, out pic, out error))
            {
                MessageBox.Show(
                    string.IsNullOrEmpty(error) ? "请先选中一张电镜图。" : error,
                    ProductBrand.Caption("云端粒径"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            double existingNm;
            // The return value is ignored; existingNm stays 0 when the picture carries no scale
            // tag, and only its sign is passed on, telling the options form whether the picture is
            // already calibrated.
            SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out existingNm);

            SemCloudParticleOptions opts;
            using (var dlg = new SemCloudParticleOptionsForm(existingNm > 0d))
            {
                // Cancelling the dialog, or closing it with no options set, ends the run before
                // any temporary file or client exists.
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK || dlg.Options == null)
                    return;
                opts = dlg.Options;
            }

            // These locals are declared outside the try so the finally block can clean up whatever
            // the try reached; any that are still null are skipped or passed to purge as null.
            string tempUpload = null;
            string tempResult = null;

            EVNERIA.UI.SemCloudProgressForm progress = null;
            SemParticleLabClient client = null;
            string uploadId = null;
            string jobId = null;
            string runKey = null;

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                progress = new EVNERIA.UI.SemCloudProgressForm(ProductBrand.Caption("云端粒径"));
                progress.Show();
                progress.SetProgress(3, "导出图片…");

                long srcBytes;
                // The export is limited to 2560 pixels. srcBytes is the exported file's size,
                // which feeds the size shown before the upload starts.
                tempUpload = SchematicPictureIo.ExportPngForCloud(pic, 2560, out srcBytes);
                if (string.IsNullOrEmpty(tempUpload) || !File.Exists(tempUpload))
                {
                    MessageBox.Show("导出图片失败。", ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // A return inside the try still runs the finally block, so the progress form
                    // is closed on every early exit.
                    return;
                }

                client = new SemParticleLabClient();
                progress.SetProgress(8, "检查云端服务…");
                if (!client.HealthAsync().GetAwaiter().GetResult())
                {
                    MessageBox.Show("无法连接 SemParticleLab。请确认实例开机并检查云端地址。",
                        ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                double upMb = srcBytes / (1024.0 * 1024.0);
                progress.SetProgress(12, string.Format(CultureInfo.InvariantCulture, "上传图像… {0:0.00} MB", upMb));
                uploadId = client.UploadAsync(
                        tempUpload,
                        (sent, total) =>
                        {
                            if (total <= 0L) return;
                            // Maps upload progress onto the 12–30 band of the bar; with half of
                            // the bytes sent, p = 12 + 9 = 21.
                            int p = 12 + (int)(sent * 18.0 / total);
                            progress.SetProgress(p, string.Format(CultureInfo.InvariantCulture,
                                "上传图像… {0:0.00}/{1:0.00} MB",
                                sent / (1024.0 * 1024.0),
                                total / (1024.0 * 1024.0)));
                        })
                    .GetAwaiter().GetResult();

                // The tags hold nm per source pixel, while the upload may be scaled down to 2560 px,
                // so the scale sent is converted to the upload's pixels, and back for the tags.
                int upW, upH;
                using (var up = System.Drawing.Image.FromFile(tempUpload)) { upW = up.Width; upH = up.Height; }
                double nmPerPx;
                // Yields nm per pixel of the uploaded image. The out value is used even if the
                // call fails, so this relies on it being 0 when no scale is known.
                SemImageIntrinsicsTags.TryDeriveNmPerPixelForExportedSecondaryPicture(pic, upW, upH, out nmPerPx);
                // Cloud calibration runs only when no positive nm/px comes from the tags. A
                // failed or zero calibration leaves nmPerPx at 0, and the analysis still runs and
                // reports in the service's unit.
                if (nmPerPx <= 0d)
                {
                    progress.SetProgress(25, "图未标定，云端先识别标尺…");
                    // Zeros ask the service to find the scale bar itself rather than using a
                    // supplied length or region.
                    var calSt = client.CalibrateAsync(uploadId, 0d, 0, 0, 0).GetAwaiter().GetResult();
                    if (calSt.NmPerPx > 0d)
                    {
                        nmPerPx = calSt.NmPerPx;
                        int selSrcW, selSrcH;
                        // The source size from the tags is preferred; when absent, the size the
                        // service reports for the calibrated image is used instead.
                        SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out selSrcW, out selSrcH);
                        if (selSrcW <= 0 || selSrcH <= 0)
                        {
                            selSrcW = calSt.SrcW;
                            selSrcH = calSt.SrcH;
                        }

                        if (selSrcW > 0 && selSrcH > 0)
                            SemImageIntrinsicsTags.SetCalibrationTags(pic, nmPerPx * upW / selSrcW, selSrcW, selSrcH, "cloud-semlab-auto");
                    }
                }

                progress.SetProgress(35, "提交分割任务…");
                var req = new SemParticleLabAnalyzeRequest
                {
                    Engine = opts.Engine,
                    UseGpu = opts.UseGpu,
                    NmPerPx = nmPerPx > 0 ? nmPerPx : 0d,
                    Model = "vit_b_lm",
                    SegMode = "apg",
                };

                jobId = client.StartAnalyzeAsync(uploadId, req).GetAwaiter().GetResult();
                var job = client.WaitJobAsync(jobId, (p, msg) =>
                {
                    // Maps job progress onto the 40–95 band, assuming p runs 0–100; a report of 50
                    // gives 40 + 27 = 67.
                    int mapped = 40 + (int)(p * 0.55);
                    progress.SetProgress(mapped, string.IsNullOrEmpty(msg) ? "云端推理中…" : msg);
                }).GetAwaiter().GetResult();

                // Captured before any early return so the purge in finally can also remove the
                // run's outputs.
                runKey = job.RunKey;

                if (job.Count <= 0)
                {
                    MessageBox.Show("云端未检出颗粒。\n" + (job.Message ?? string.Empty),
                        ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The job's own scale overrides any earlier tag. The same nm-per-upload-pixel to
                // nm-per-source-pixel conversion is applied, but only when the source size is
                // known.
                if (job.NmPerPx > 0d)
                {
                    int jobSrcW, jobSrcH;
                    SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out jobSrcW, out jobSrcH);
                    if (jobSrcW > 0 && jobSrcH > 0)
                        SemImageIntrinsicsTags.SetCalibrationTags(pic, job.NmPerPx * upW / jobSrcW, jobSrcW, jobSrcH, "cloud-semlab");
                }

                if (opts.ReplacePicture)
                {
                    // The side-by-side image is used only when it is wanted and present; otherwise
                    // the coloured image is used, and nothing is replaced if both URLs are empty.
                    string imgUrl = opts.PreferSideBySide && !string.IsNullOrEmpty(job.SideImageUrl)
                        ? job.SideImageUrl
                        : job.ColoredImageUrl;
                    if (string.IsNullOrEmpty(imgUrl))
                        imgUrl = job.ColoredImageUrl;

                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        progress.SetProgress(92, "下载结果图…");
                        tempResult = Path.Combine(Path.GetTempPath(), "evneria_cloud_part_" + Guid.NewGuid().ToString("N") + ".png");
                        client.DownloadToFileAsync(imgUrl, tempResult).GetAwaiter().GetResult();
                        // A null result leaves pic pointing at the original shape, so the text box
                        // is then placed next to the original.
                        var ns = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, tempResult);
                        if (ns != null)
                        {
                            pic = ns;
                            if (job.NmPerPx > 0d)
                            {
                                int replaceSrcW, replaceSrcH;
                                // The replacement shape is re-tagged from its own source size, so
                                // its tags match the image it actually holds.
                                SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out replaceSrcW, out replaceSrcH);
                                if (replaceSrcW > 0 && replaceSrcH > 0)
                                    SemImageIntrinsicsTags.SetCalibrationTags(pic, job.NmPerPx * upW / replaceSrcW, replaceSrcW, replaceSrcH, "cloud-semlab");
                            }
                        }
                    }
                }

                // The summary is built before the optional text box so the same text appears on
                // the slide and in the final message box.
                string summary = BuildSummary(job);
                if (opts.InsertStatsText)
                    InsertStatsTextBox(slide, pic, summary);

                progress.SetProgress(100, "完成");
                MessageBox.Show(summary, ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (SemParticleLabApiException ex)
            {
                MessageBox.Show(ex.Message, ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("云端粒径失败：" + ex.Message, ProductBrand.Caption("云端粒径"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                try
                {
                    // Errors while closing the form are swallowed so they cannot skip the file
                    // cleanup and purge below.
                    progress?.Close();
                    progress?.Dispose();
                }
                catch
                {
                }

                TryDelete(tempUpload);
                TryDelete(tempResult);

                try
                {
                    if (client != null)
                    {
                        // Purges whichever identifiers were obtained; any null ones mark steps the
                        // run never reached.
                        client.PurgeAsync(uploadId, null, runKey, jobId).GetAwaiter().GetResult();
                    }
                }
                catch
                {
                }
            }
        }

        private static string BuildSummary(SemParticleLabJobStatus job)
        {
            // Without a unit from the service the values are labelled as pixels, matching an
            // analysis run without a scale.
            string u = string.IsNullOrEmpty(job.Unit) ? "px" : job.Unit;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【云端】引擎 = " + (job.Engine ?? "-"));
            sb.AppendLine("颗粒数 N = " + job.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("均值 = " + Fmt(job.Mean) + " " + u);
            sb.AppendLine("中位 = " + Fmt(job.Median) + " " + u);
            sb.AppendLine("σ = " + Fmt(job.Std) + " " + u);
            sb.AppendLine("D10 / D50 / D90 = " + Fmt(job.D10) + " / " + Fmt(job.D50) + " / " + Fmt(job.D90) + " " + u);
            if (job.NmPerPx > 0d)
                sb.AppendLine("标定 = " + job.NmPerPx.ToString("G4", CultureInfo.InvariantCulture) + " nm/px");
            if (job.ElapsedSec > 0d)
                sb.AppendLine("耗时 = " + job.ElapsedSec.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static string Fmt(double v)
        {
            // Prints at most three decimals and no trailing zeros, e.g. 12.34567 gives "12.346"
            // and 5 gives "5".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void InsertStatsTextBox(Slide slide, Shape pic, string text)
        {
            if (slide == null || pic == null || string.IsNullOrEmpty(text))
                return;

            try
            {
                dynamic s = slide;
                // The box is placed 8 points to the right of the picture, top-aligned with it, at
                // a fixed 220 by 140 size.
                float left = pic.Left + pic.Width + 8f;
                float top = pic.Top;
                float w = 220f, h = 140f;
                float slideW;
                try
                {
                    slideW = (float)s.Parent.PageSetup.SlideWidth;
                    // If the box would pass within 8 points of the right slide edge, it moves 6
                    // points below the picture. Example: left 500 and width 300 give 808, and 808
                    // + 220 > 960 − 8 on a 960-wide slide.
                    if (left + w > slideW - 8f)
                    {
                        left = Math.Max(8f, pic.Left);
                        top = pic.Top + pic.Height + 6f;
                    }
                }
                catch
                {
                }

                dynamic tf = ((Shape)s.Shapes.AddTextbox(1, left, top, w, h)).TextFrame;
                tf.WordWrap = -1;
                dynamic tr = tf.TextRange;
                tr.Text = text;
                tr.Font.Size = 11f;
                tr.Font.Name = "Microsoft YaHei";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first picture shape in the current selection. On false, error holds the
        /// message to show and pic is null.
        /// </summary>
        private static bool TryGetSelectedPicture(Application app, out Slide slide, out Shape pic, out string error)
        {
            slide = null;
            pic = null;
            error = null;
            try
            {
                if (app == null || app.ActiveWindow?.View?.Slide == null)
                {
                    error = "请先打开幻灯片。";
                    return false;
                }

                slide = (Slide)app.ActiveWindow.View.Slide;
                Selection sel = app.ActiveWindow.Selection;
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes
                        || sel.ShapeRange == null || sel.ShapeRange.Count < 1)
                {
                    error = "请选中一张电镜图。";
                    return false;
                }

                // PowerPoint shape ranges are 1-based, so the loop runs from 1 up to and including
                // Count; non-picture shapes before the first picture are skipped.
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
        /// Accepts a null path and swallows delete failures, so cleanup can run on paths from any
        /// point of the flow.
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
