/*
 * Runs cloud calibration of slide pictures in the background so the result is ready before the
 * interactive calibration asks for it. The schedule methods walk from the active slide to its
 * pictures and give each one a key built from slide and shape IDs. They claim the key, then queue
 * one pool work item that exports each picture to PNG on the UI thread, filters it with a
 * grayscale footer check and uploads and calibrates it. Results go into a cache that TryTake
 * consumes once, waiting on an in-flight event if needed. The cache, the in-flight events and the
 * scheduled set are shared and change only under Gate. Entries older than 180 seconds are evicted,
 * which deletes their file and purges the remote data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using OpenCvSharp;
using Microsoft.Office.Interop.PowerPoint;
using PresentationApp = Microsoft.Office.Interop.PowerPoint.Application;
using PresentationShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PresentationSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.SemParticleLab
{
    /// <summary>
    /// 互动式标定启动前预取：后台把带页脚图片导出 PNG → 上传/标定，结果缓存。
    /// 用户点"继续"时直接拿缓存结果。
    /// </summary>
    internal static class SemCloudCalibPrefetch
    {
        /// <summary>
        /// One finished prefetch. It owns the exported PNG and the remote upload and calibration
        /// key until TryTakeCached hands them to the caller or EvictStaleLocked deletes and purges
        /// them; Utc is the creation time checked against the 180-second limit.
        /// </summary>
        private sealed class CacheEntry
        {
            public SemParticleLabCalibrateResult Cal;
            public string ExportPath;
            public int DetectW, DetectH;
            public string UploadId, CalibKey;
            public SemParticleLabClient Client;
            public DateTime Utc;
        }

        /// <summary>
        /// Guards Cache, Inflight and ScheduledOrDone together, so checking and claiming a key is a
        /// single atomic step.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Completed results by key; an entry is removed when taken, so each result is handed out
        /// once.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache =
            new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Per-key event for a job that is running; the worker sets it and then disposes it when
        /// the job ends, success or failure, so waiters in TryTake wake up.
        /// </summary>
        private static readonly Dictionary<string, ManualResetEventSlim> Inflight =
            new Dictionary<string, ManualResetEventSlim>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already queued or finished, so a picture is not queued twice. Failed exports,
        /// exceptions and evictions remove the key so it can be retried. Pictures rejected by the
        /// footer check, and pictures whose result has been taken, stay here and are not scheduled
        /// again.
        /// </summary>
        private static readonly HashSet<string> ScheduledOrDone = new HashSet<string>(StringComparer.Ordinal);
        private static int _seq;

        /// <summary>供 SelectionChange 等回调轮询当前页的新图片。</summary>
        public static void PollForNewPicturesOnCurrentSlide(PresentationApp app)
        {
            // Cheap to call often, because pictures that are already scheduled are skipped under
            // the lock.
            TryScheduleForCurrentSlide(app);
        }

        /// <summary>
        /// Finds the slide shown in the active window; a missing view, a COM error or a view that
        /// is not on a slide ends the call silently.
        /// </summary>
        public static void TryScheduleForCurrentSlide(PresentationApp app)
        {
            if (app == null || !SemParticleLabApiSettings.IsConfigured)
                return;

            PresentationSlide slide = null;
            try
            {
                var w = app.ActiveWindow;
                if (w?.View == null)
                    return;

                slide = w.View.Slide as PresentationSlide;
            }
            catch
            {
                return;
            }

            if (slide == null)
                return;

            TryScheduleForSlide(app, slide);
        }

        /// <summary>
        /// Collects the qualifying pictures on the slide and schedules them; a failure while
        /// enumerating shapes schedules nothing.
        /// </summary>
        public static void TryScheduleForSlide(PresentationApp app, PresentationSlide slide)
        {
            if (app == null || slide == null || !SemParticleLabApiSettings.IsConfigured)
                return;

            List<PresentationShape> pics;
            try
            {
                pics = CollectPictures(slide);
            }
            catch
            {
                return;
            }

            if (pics.Count == 0)
                return;

            TryScheduleForPictures(app, slide, pics);
        }

        /// <summary>
        /// 对传入的图片列表在后台静默预跑云端标定（每张图片只排一次）。
        /// </summary>
        public static void TryScheduleForPictures(PresentationApp app, PresentationSlide slide, IReadOnlyList<PresentationShape> pictures)
        {
            if (app == null || slide == null || pictures == null || pictures.Count == 0)
                return;

            if (!SemParticleLabApiSettings.IsConfigured)
                return;

            // Keys are built here on the calling thread, while the COM shapes are still valid for
            // this batch.
            var jobs = new List<(string key, PresentationShape shape)>();
            foreach (var pic in pictures)
            {
                if (pic == null)
                    continue;

                string key;
                try
                {
                    key = BuildKey(slide, pic);
                }
                catch
                {
                    continue;
                }

                // Evicting first lets an expired or broken cache entry release its key, so the
                // picture can be queued again in the same call.
                lock (Gate)
                {
                    EvictStaleLocked(key);
                    if (ScheduledOrDone.Contains(key) || Inflight.ContainsKey(key))
                        continue;
                    ScheduledOrDone.Add(key);
                }

                jobs.Add((key, pic));
            }

            if (jobs.Count == 0)
                return;

            var my = Interlocked.Increment(ref _seq);
            PresentationApp capturedApp = app;
            // The caller's context is captured so the worker can post the export back to the UI
            // thread; if it is null, the export later runs directly on the pool thread.
            SynchronizationContext ui = SynchronizationContext.Current;
            // A single work item processes the whole batch in order, so only one export and upload
            // for this batch is active at a time.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Thread.Sleep(350);

                    // 顺序跑：逐张导出并标定
                    foreach (var (key, pic) in jobs)
                    {
                        ManualResetEventSlim gate;
                        lock (Gate)
                        {
                            // Another batch is already working on this key, so this one skips it
                            // rather than exporting twice.
                            if (Inflight.ContainsKey(key))
                                continue;
                            // Registering the event before the export starts lets TryTake wait on
                            // this picture from then on.
                            gate = new ManualResetEventSlim(false);
                            Inflight[key] = gate;
                        }

                        string path = null;
                        try
                        {
                            path = ExportPictureOnUi(capturedApp, ui, slide, pic, key);
                            // The export failed or was skipped, so the key is released and a later
                            // poll can retry it.
                            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                            {
                                lock (Gate)
                                {
                                    ScheduledOrDone.Remove(key);
                                }

                                continue;
                            }

                            // 底栏视觉启发式：不像 SEM 页脚的图片直接跳过
                            if (!LooksLikeSemFooterBand(path))
                            {
                                // Only the PNG is removed; the key stays marked, so this picture
                                // is not checked again.
                                TryDelete(path);
                                continue;
                            }

                            // From here RunUploadCalibrate owns the PNG: it either stores it in
                            // the cache or deletes it.
                            RunUploadCalibrate(path, key);
                        }
                        catch
                        {
                            // Any exception releases the key for a retry and removes the partial
                            // export.
                            TryDelete(path);
                            lock (Gate)
                            {
                                ScheduledOrDone.Remove(key);
                            }
                        }
                        finally
                        {
                            lock (Gate)
                            {
                                // The event is always set before it is disposed, so threads
                                // already waiting are released. A waiter that reaches Wait after
                                // Dispose gets an exception, which TryTake catches before it reads
                                // the cache again.
                                if (Inflight.TryGetValue(key, out var g))
                                {
                                    Inflight.Remove(key);
                                    try
                                    {
                                        g.Set();
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        g.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// 取预热结果（已完成则立即返回；进行中则最多等待 16 秒）。
        /// </summary>
        public static bool TryTake(
            PresentationSlide slide,
            PresentationShape pic,
            out SemParticleLabCalibrateResult cal,
            out string exportPath,
            out int detectW,
            out int detectH,
            out SemParticleLabClient client,
            out string uploadId,
            out string calibKey)
        {
            // Uses a wait of 16000 ms, so a job that is still running can hold the caller for up
            // to 16 seconds.
            return TryTake(
                slide,
                pic,
                16000,
                out cal,
                out exportPath,
                out detectW,
                out detectH,
                out client,
                out uploadId,
                out calibKey);
        }

        /// <param name="waitForInflightMs">
        /// 预取进行中时最长等待的毫秒数（0=不等，最少等 200）。
        /// </param>
        public static bool TryTake(
            PresentationSlide slide,
            PresentationShape pic,
            int waitForInflightMs,
            out SemParticleLabCalibrateResult cal,
            out string exportPath,
            out int detectW,
            out int detectH,
            out SemParticleLabClient client,
            out string uploadId,
            out string calibKey)
        {
            // The out values start empty, so every false return leaves them null or zero.
            cal = null;
            exportPath = null;
            detectW = 0;
            detectH = 0;
            client = null;
            uploadId = null;
            calibKey = null;
            string key;
            try
            {
                key = BuildKey(slide, pic);
            }
            catch
            {
                return false;
            }

            // Fast path: a finished, valid result is taken without waiting.
            if (TryTakeCached(key, out cal, out exportPath, out detectW, out detectH, out client, out uploadId, out calibKey))
                return true;

            ManualResetEventSlim wait = null;
            lock (Gate)
            {
                // Only the event is read under the lock; the wait itself happens outside it, so
                // the worker can still take Gate and finish.
                Inflight.TryGetValue(key, out wait);
            }

            // A zero or negative value means no wait. A positive value below 200 is raised to 200,
            // so 50 waits up to 200 ms. After waking or timing out, the cache is checked once
            // more, which gives false if the job failed or is still running.
            if (waitForInflightMs > 0 && wait != null)
            {
                try
                {
                    wait.Wait(Math.Max(200, waitForInflightMs));
                }
                catch
                {
                }

                return TryTakeCached(key, out cal, out exportPath, out detectW, out detectH, out client, out uploadId, out calibKey);
            }

            return false;
        }

        /// <summary>
        /// Consumes an entry only if it has a result, is at most 180 seconds old and its PNG still
        /// exists. The entry is removed, and the file, client and remote IDs pass to the caller,
        /// who then owns their cleanup.
        /// </summary>
        private static bool TryTakeCached(
            string key,
            out SemParticleLabCalibrateResult cal,
            out string exportPath,
            out int detectW,
            out int detectH,
            out SemParticleLabClient client,
            out string uploadId,
            out string calibKey)
        {
            cal = null;
            exportPath = null;
            detectW = 0;
            detectH = 0;
            client = null;
            uploadId = null;
            calibKey = null;

            lock (Gate)
            {
                // The caller must not hold any COM objects here; eviction may delete a file and
                // queue a remote purge before the lookup.
                EvictStaleLocked(key);
                if (!Cache.TryGetValue(key, out var c) || c?.Cal == null
                    || (DateTime.UtcNow - c.Utc).TotalSeconds > 180
                    || string.IsNullOrEmpty(c.ExportPath)
                    || !File.Exists(c.ExportPath))
                {
                    return false;
                }

                cal = c.Cal;
                exportPath = c.ExportPath;
                detectW = c.DetectW;
                detectH = c.DetectH;
                client = c.Client;
                uploadId = c.UploadId;
                calibKey = c.CalibKey;
                Cache.Remove(key);
                return cal != null && !string.IsNullOrEmpty(exportPath);
            }
        }

        /// <summary>
        /// The caller must hold Gate. An entry that is invalid or older than 180 seconds is dropped
        /// and its key unmarked. Its file is deleted, and its remote upload and calibration are
        /// purged on a pool thread so the lock is not held during the network call.
        /// </summary>
        private static void EvictStaleLocked(string key)
        {
            if (!Cache.TryGetValue(key, out var c))
                return;
            if (c?.Cal != null && (DateTime.UtcNow - c.Utc).TotalSeconds <= 180
                && !string.IsNullOrEmpty(c.ExportPath) && File.Exists(c.ExportPath))
                return;
            Cache.Remove(key);
            ScheduledOrDone.Remove(key);
            if (c == null)
                return;
            TryDelete(c.ExportPath);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    c.Client?.PurgeAsync(c.UploadId, c.CalibKey).GetAwaiter().GetResult();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Runs on the pool thread: health check, prepare the footer strip, upload, then calibrate
        /// using the footer height and detection size returned by the prepare step. Early returns
        /// delete the PNG but leave the key marked, so no retry follows.
        /// </summary>
        private static void RunUploadCalibrate(string exportPath, string key)
        {
            // The original path is kept because exportPath is cleared on success. The finally
            // block compares the upload file with this path so it never deletes a strip that is
            // the cached PNG itself.
            string sourcePath = exportPath;
            string uploadPath = null;
            SemParticleLabClient client = null;
            string uploadId = null;
            string calibKey = null;
            try
            {
                if (!SemParticleLabApiSettings.IsConfigured)
                {
                    TryDelete(exportPath);
                    return;
                }

                client = new SemParticleLabClient();
                if (!client.HealthAsync().GetAwaiter().GetResult())
                {
                    TryDelete(exportPath);
                    return;
                }

                uploadPath = SemCloudCalibrationService.PrepareFooterStripUploadPublic(
                    exportPath, 3600, out _, out int detectW, out int detectH, out int footerH);
                if (string.IsNullOrEmpty(uploadPath) || !File.Exists(uploadPath))
                {
                    TryDelete(exportPath);
                    return;
                }

                uploadId = client.UploadAsync(uploadPath).GetAwaiter().GetResult();
                var cal = client.CalibrateAsync(uploadId, 0, footerH, detectW, detectH).GetAwaiter().GetResult();
                calibKey = cal.CalibKey;

                lock (Gate)
                {
                    // An older entry for the same key is replaced. Its file is deleted and its
                    // remote data purged synchronously while Gate is held, so other users of the
                    // lock wait for that call.
                    if (Cache.TryGetValue(key, out var old) && old != null)
                    {
                        TryDelete(old.ExportPath);
                        try
                        {
                            old.Client?.PurgeAsync(old.UploadId, old.CalibKey).GetAwaiter().GetResult();
                        }
                        catch
                        {
                        }
                    }

                    Cache[key] = new CacheEntry
                    {
                        Cal = cal,
                        ExportPath = exportPath,
                        DetectW = detectW,
                        DetectH = detectH,
                        UploadId = uploadId,
                        CalibKey = calibKey,
                        Client = client,
                        Utc = DateTime.UtcNow,
                    };
                    // Ownership has moved to the cache entry; clearing the locals keeps the
                    // cleanup paths from touching what the entry now owns.
                    client = null;
                    uploadId = null;
                    exportPath = null;
                }
            }
            catch
            {
                // Cleans up what was created before the failure: the PNG, and the remote upload
                // and calibration if they exist (each may still be null). The key is released for
                // a retry.
                TryDelete(exportPath);
                try
                {
                    client?.PurgeAsync(uploadId, calibKey).GetAwaiter().GetResult();
                }
                catch
                {
                }

                lock (Gate)
                {
                    ScheduledOrDone.Remove(key);
                }
            }
            finally
            {
                // The prepared strip is a temporary file separate from the export unless the
                // prepare step returned the same path; the comparison ignores case, matching
                // Windows paths.
                if (!string.IsNullOrEmpty(uploadPath) &&
                    !string.Equals(uploadPath, sourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(uploadPath);
                }
            }
        }

        /// <summary>
        /// Posts the export to the UI context and blocks for at most 30 seconds; without a context
        /// it runs inline. A timeout, an exception or a failed export all return null.
        /// </summary>
        private static string ExportPictureOnUi(
            PresentationApp app,
            SynchronizationContext ui,
            PresentationSlide slide,
            PresentationShape pic,
            string expectedKey)
        {
            string path = null;
            Exception error = null;
            var done = new ManualResetEventSlim(false);

            void WorkerUi(object _)
            {
                try
                {
                    // The key is recomputed on the UI thread; if the slide or shape now gives a
                    // different key, nothing is exported.
                    if (!string.Equals(BuildKey(slide, pic), expectedKey, StringComparison.Ordinal))
                        return;

                    // A GUID in the file name keeps parallel exports in the temp folder from
                    // colliding.
                    var exportPath = Path.Combine(Path.GetTempPath(),
                        $"evneria-cloud-pre-{Guid.NewGuid():N}.png");
                    if (SemImageCalibrationService.TryExportPictureForCalibration(
                            app, slide, pic, exportPath, out string _, false)
                        && File.Exists(exportPath))
                    {
                        path = exportPath;
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    done.Set();
                }
            }

            if (ui != null)
            {
                ui.Post(WorkerUi, null);
                done.Wait(30000);
            }
            else
            {
                WorkerUi(null);
            }

            if (error != null || string.IsNullOrEmpty(path))
                return null;

            return path;
        }

        private static List<PresentationShape> CollectPictures(PresentationSlide slide)
        {
            var list = new List<PresentationShape>();
            if (slide?.Shapes == null)
                return list;

            // PowerPoint shape collections are 1-based, so the loop runs from 1 to Count; a shape
            // that throws is skipped and the rest are still checked.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                try
                {
                    var sh = slide.Shapes[i];
                    if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                        list.Add(sh);
                }
                catch
                {
                }
            }

            return list;
        }

        /// <summary>
        /// 按灰度图判断是否像带 SEM 页脚的图片，任一条件成立即视为是：
        /// (A) 底部 18% 明显比中上部暗；
        /// (B) 底部 6% 为白带（带少量深色文字，或足够白）；
        /// (C) 底部明亮而中上部偏暗；
        /// (D) 底部与中上部都偏暗，且底部有少量亮色文字。
        /// </summary>
        private static bool LooksLikeSemFooterBand(string exportPath)
        {
            try
            {
                using (var src = Cv2.ImRead(exportPath, ImreadModes.Grayscale))
                {
                    // Images under 64 pixels in either dimension count as not SEM.
                    if (src == null || src.Empty() || src.Rows < 64 || src.Cols < 64)
                        return false;

                    int H = src.Rows;
                    int W = src.Cols;

                    // 下 18%：常见页脚位置
                    int fromY = Math.Max(0, (int)(H * 0.82));
                    // For H = 1000, fromY = 820, so the bottom region is rows 820 to 999 (180
                    // rows). The upper region starts at row 250 with a height of 450.
                    int bh = H - fromY;
                    if (bh < 8)
                        return false;

                    using (var bottom = new Mat(src, new Rect(0, fromY, W, bh)))
                    using (var upper = new Mat(src, new Rect(0, (int)(H * 0.25), W, Math.Max(8, (int)(H * 0.45)))))
                    {
                        // Means are gray levels from 0 to 255. Example for A: a bottom of 60 and
                        // an upper of 100 gives 60 < 75 and 60 < 70, so it passes.
                        double meanBottom = Cv2.Mean(bottom).Val0;
                        double meanUpper = Cv2.Mean(upper).Val0;

                        // [A] 底栏明显偏暗
                        if (meanBottom < 75 && meanBottom < meanUpper * 0.70)
                            return true;

                        // [B] 底部 6% 的白带
                        {
                            // For H = 1000 the band is rows 940 to 999, which is 60 rows; images
                            // too short for 4 rows skip this test.
                            int hmBand = Math.Max(0, (int)(H * 0.94));
                            int bhBand = H - hmBand;
                            if (bhBand >= 4)
                            {
                                using (var band = new Mat(src, new Rect(0, hmBand, W, bhBand)))
                                {
                                    double meanBand = Cv2.Mean(band).Val0;
                                    if (meanBand > 175)
                                    {
                                        // 白带中带少量黑色标注文字
                                        using (var gray = new Mat())
                                        {
                                            // The inverted threshold marks pixels at or below 140
                                            // as dark. For a 1000 × 60 band, between 240 and
                                            // 32,999 dark pixels pass.
                                            Cv2.Threshold(band, gray, 140, 255, ThresholdTypes.BinaryInv);
                                            int dark = Cv2.CountNonZero(gray);
                                            int total = Math.Max(1, band.Rows * band.Cols);
                                            double frac = dark / (double)total;
                                            if (frac > 0.004 && frac < 0.55)
                                                return true;
                                        }
                                        if (meanBand > 200)
                                            return true; // 纯白带即可
                                    }
                                }
                            }
                        }

                        // [C] 底部明亮而中上部偏暗
                        if (meanBottom > 170 && meanUpper < 150)
                            return true;

                        // [D] 整图偏暗，底部有少量亮色文字
                        if (meanBottom < 110 && meanUpper < 130)
                        {
                            using (var gray = new Mat())
                            {
                                // Pixels above 155 count as bright text. The share must be more
                                // than 0.6% and less than 45% of the bottom region.
                                Cv2.Threshold(bottom, gray, 155, 255, ThresholdTypes.Binary);
                                int bright = Cv2.CountNonZero(gray);
                                int total = Math.Max(1, bottom.Rows * bottom.Cols);
                                double frac = bright / (double)total;
                                if (frac > 0.006 && frac < 0.45)
                                    return true;
                            }
                        }
                    }

                }
            }
            catch
            {
                // 解码失败按非 SEM 处理
            }

            return false;
        }

        /// <summary>
        /// Builds the key as the slide ID, then "|sid:", then the shape ID; slide 256 with shape 5
        /// gives "256|sid:5". A COM failure for either part gives 0 for that part.
        /// </summary>
        private static string BuildKey(PresentationSlide slide, PresentationShape pic)
        {
            int sid = 0, shid = 0;
            try { sid = slide?.SlideID ?? 0; } catch { }
            try { shid = pic?.Id ?? 0; } catch { }
            return string.Format(CultureInfo.InvariantCulture, "{0}|sid:{1}", sid, shid);
        }

        /// <summary>
        /// Ignores null, empty or missing paths and swallows delete errors, so cleanup paths can
        /// call it freely.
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
