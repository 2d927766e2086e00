// Stand-in for the SEM particle-lab web service (scale-bar calibration and particle statistics), analysing with OpenCvSharp.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using OpenCvSharp;

namespace EVNERIA.StandInServers
{
    public sealed class ParticleLabServer : StandInServer
    {
        private readonly ConcurrentDictionary<string, byte[]> _uploads = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<string, JObject> _jobs = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            if (method == "GET" && path == "/api/health")
                Json(ctx, 200, new JObject { ["status"] = "ok" });
            else if (method == "POST" && path == "/api/upload")
                Upload(ctx);
            else if (method == "POST" && path == "/api/calibrate")
                Calibrate(ctx);
            else if (method == "POST" && path == "/api/analyze")
                Analyze(ctx);
            else if (method == "GET" && path.StartsWith("/api/jobs/", StringComparison.Ordinal))
            {
                if (_jobs.TryGetValue(Uri.UnescapeDataString(path.Substring(10)), out var job))
                    Json(ctx, 200, job);
                else
                    Json(ctx, 404, new JObject { ["detail"] = "job not found" });
            }
            else if (method == "GET" && _files.TryGetValue(path, out var bytes))
                Reply(ctx, 200, "image/png", bytes);
            else if (method == "POST" && path == "/api/privacy/purge")
                Purge(ctx);
            else
                Json(ctx, 404, new JObject { ["detail"] = "not found: " + method + " " + path });
        }

        private void Upload(HttpListenerContext ctx)
        {
            var form = ReadForm(ctx, out var file);
            if (file == null || file.Length == 0)
            {
                Json(ctx, 400, new JObject { ["detail"] = "file missing" });
                return;
            }

            string id = Guid.NewGuid().ToString("N");
            _uploads[id] = file;
            Json(ctx, 200, new JObject { ["upload_id"] = id });
        }

        /// <summary>Finds the scale bar in the uploaded image (or footer strip) and maps it to full-image pixels.</summary>
        private void Calibrate(HttpListenerContext ctx)
        {
            var form = ReadForm(ctx, out _);
            if (!TryDecodeUpload(ctx, form, out var img))
                return;
            using (img)
            {
                int stripY0 = Int(form, "strip_y0"), fullW = Int(form, "full_w"), fullH = Int(form, "full_h");
                bool hasFull = stripY0 > 0 && fullW > 0 && fullH > 0;
                // The strip may have been downscaled before upload: its pixels are mapped back by full_w / width.
                double scale = hasFull ? fullW / (double)img.Width : 1.0;
                double barUm = Dbl(form, "bar_um");
                string label = string.Empty;
                var cal = new JObject { ["method"] = "none", ["bar_px"] = 0, ["bar_nm"] = 0.0, ["nm_per_px"] = 0.0 };
                if (TryFindScaleBar(img, out Rect bar, out _))
                {
                    int x0 = (int)Math.Round(bar.X * scale), x1 = (int)Math.Round(bar.Right * scale);
                    int y = stripY0 + (int)Math.Round((bar.Y + bar.Height / 2.0) * scale);
                    // Without a length from the client, the label beside the bar gives it.
                    double barNm = barUm > 0 ? barUm * 1000.0 : ReadBarLabelNm(img, bar, out label);
                    cal["method"] = barUm > 0 ? "contour+bar_um" : barNm > 0 ? "contour+ocr" : "contour";
                    cal["bar_px"] = x1 - x0;
                    cal["bar_nm"] = barNm;
                    cal["nm_per_px"] = barNm > 0 ? barNm / (x1 - x0) : 0.0;
                    cal["bar_full"] = new JObject { ["x0"] = x0, ["x1"] = x1, ["y"] = y, ["crop_y"] = stripY0 };
                }

                int h = hasFull ? fullH : img.Height, w = hasFull ? fullW : img.Width;
                Json(ctx, 200, new JObject
                {
                    ["calibration"] = cal,
                    ["hw"] = new JArray(h, w),
                    ["crop_hw"] = new JArray(img.Height, img.Width),
                    ["crop_y"] = stripY0,
                    ["magnification"] = new JObject { ["footer_text"] = label },
                    ["calib_key"] = Guid.NewGuid().ToString("N"),
                });
            }
        }

        /// <summary>
        /// The longest thin horizontal blob (width ≥ 20 px, at least 8 times as wide as high) of
        /// either polarity after an Otsu threshold. Its footer is the full-width blob around it that
        /// reaches the bottom edge below the top (empty when the bar sits on the micrograph itself).
        /// </summary>
        private static bool TryFindScaleBar(Mat bgr, out Rect bar, out Rect footer)
        {
            bar = default;
            var wide = new List<Rect>();
            using (var gray = new Mat())
            using (var bin = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                foreach (var type in new[] { ThresholdTypes.Binary, ThresholdTypes.BinaryInv })
                {
                    Cv2.Threshold(gray, bin, 0, 255, type | ThresholdTypes.Otsu);
                    Cv2.FindContours(bin, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    foreach (var c in contours)
                    {
                        Rect r = Cv2.BoundingRect(c);
                        if (r.Width >= 20 && r.Width >= 8 * r.Height && r.Width < bgr.Width * 0.95 && r.Width > bar.Width)
                            bar = r;
                        else if (r.Width >= bgr.Width * 0.95)
                            wide.Add(r);
                    }
                }
            }

            Rect found = bar;
            footer = wide.FirstOrDefault(r => r.Y > 0 && r.Bottom == bgr.Height && r.Contains(found));
            return bar.Width > 0;
        }

        /// <summary>
        /// Reads the label around the bar with Tesseract (the bar's colour as dark text on white,
        /// the bar itself blanked, enlarged) and parses a value with nm, µm or mm; 0 when none is read.
        /// </summary>
        private static double ReadBarLabelNm(Mat bgr, Rect bar, out string text)
        {
            text = string.Empty;
            var around = new Rect(bar.X - 2 * bar.Width, bar.Y - bar.Width / 2, bar.Width * 5, bar.Height + bar.Width) & new Rect(0, 0, bgr.Width, bgr.Height);
            var ring = new Rect(bar.X, bar.Y - bar.Height, bar.Width, bar.Height * 3) & new Rect(0, 0, bgr.Width, bgr.Height);
            using (var gray = new Mat())
            using (var crop = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                double barSum = Cv2.Sum(new Mat(gray, bar)).Val0, ringSum = Cv2.Sum(new Mat(gray, ring)).Val0;
                double barLuma = barSum / (bar.Width * bar.Height);
                double ringLuma = (ringSum - barSum) / Math.Max(1, ring.Width * ring.Height - bar.Width * bar.Height);
                // Pixels close to the bar's own colour are the label's strokes.
                Cv2.Threshold(new Mat(gray, around), crop, ringLuma + 0.6 * (barLuma - ringLuma), 255,
                    barLuma > ringLuma ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary);
                Cv2.Rectangle(crop, new Rect(bar.X - around.X - 2, bar.Y - around.Y - 2, bar.Width + 4, bar.Height + 4), Scalar.All(255), -1);
                Cv2.Resize(crop, crop, new Size(0, 0), 2, 2, InterpolationFlags.Lanczos4);
                string tessData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");
                using (var engine = new Tesseract.TesseractEngine(tessData, "eng", Tesseract.EngineMode.Default))
                using (var pix = Tesseract.Pix.LoadFromMemory(crop.ImEncode(".png")))
                {
                    engine.SetVariable("tessedit_char_whitelist", "0123456789.,nmuµμ ");
                    using (var page = engine.Process(pix, Tesseract.PageSegMode.SparseText))
                        text = (page.GetText() ?? string.Empty).Trim();
                }
            }

            var m = Regex.Match(text, @"(\d+(?:[.,]\d+)?)\s*(nm|[uµμ]m|mm)", RegexOptions.IgnoreCase);
            if (!m.Success)
                return 0;
            double value = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            string unit = m.Groups[2].Value.ToLowerInvariant();
            return value * (unit == "nm" ? 1 : unit == "mm" ? 1e6 : 1e3);
        }

        private void Analyze(HttpListenerContext ctx)
        {
            var form = ReadForm(ctx, out _);
            if (!TryDecodeUpload(ctx, form, out var img))
                return;
            string jobId = Guid.NewGuid().ToString("N");
            string engine = form.TryGetValue("engine", out var e) ? e : "microsam";
            _jobs[jobId] = new JObject { ["status"] = "running", ["progress"] = 10, ["message"] = "segmenting", ["engine"] = engine };
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    using (img)
                        _jobs[jobId] = RunAnalysis(img, form, engine, watch);
                }
                catch (Exception ex)
                {
                    _jobs[jobId] = new JObject { ["status"] = "error", ["progress"] = 100, ["message"] = ex.Message };
                }
            });
            Json(ctx, 200, new JObject { ["job_id"] = jobId });
        }

        /// <summary>
        /// Otsu threshold (the minority phase counts as particles), external contours, equal-area
        /// diameters; particles below min_rel_d50 × median are dropped. Sizes are in nm when
        /// nm_per_px is given, else in px. The info footer found with the scale bar is left out.
        /// </summary>
        private JObject RunAnalysis(Mat img, Dictionary<string, string> form, string engine, Stopwatch watch)
        {
            int maxSide = Math.Max(64, Int(form, "max_side") > 0 ? Int(form, "max_side") : 768);
            double nmPerPx = Dbl(form, "nm_per_px");
            double minRel = Dbl(form, "min_rel_d50");
            double scale = Math.Min(1.0, maxSide / (double)Math.Max(img.Width, img.Height));
            var diameters = new List<double>();
            var kept = new List<Point[]>();
            TryFindScaleBar(img, out _, out Rect footer);
            using (var field = new Mat(img, new Rect(0, 0, img.Width, footer.Height > 0 ? footer.Y : img.Height)))
            using (var small = new Mat())
            using (var gray = new Mat())
            using (var bin = new Mat())
            {
                Cv2.Resize(field, small, new Size(Math.Max(1, (int)(field.Width * scale)), Math.Max(1, (int)(field.Height * scale))), 0, 0, InterpolationFlags.Area);
                Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);
                Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
                if (Cv2.CountNonZero(bin) > bin.Rows * bin.Cols / 2)
                    Cv2.BitwiseNot(bin, bin);
                Cv2.FindContours(bin, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var all = contours.Select(c => (c, d: 2.0 * Math.Sqrt(Cv2.ContourArea(c) / Math.PI) / scale)).Where(t => t.d * scale >= 3.0).ToList();
                double median = Percentile(all.Select(t => t.d).OrderBy(d => d).ToList(), 0.5);
                foreach (var (c, d) in all.Where(t => t.d >= minRel * median))
                {
                    diameters.Add(nmPerPx > 0 ? d * nmPerPx : d);
                    kept.Add(c.Select(p => new Point((int)Math.Round(p.X / scale), (int)Math.Round(p.Y / scale))).ToArray());
                }
            }

            string runKey = Guid.NewGuid().ToString("N");
            using (var colored = img.Clone())
            using (var mask = img.Clone())
            using (var side = new Mat())
            {
                var rnd = new Random(kept.Count);
                for (int i = 0; i < kept.Count; i++)
                    Cv2.DrawContours(mask, kept, i, new Scalar(40 + rnd.Next(200), 40 + rnd.Next(200), 40 + rnd.Next(200)), -1);
                Cv2.AddWeighted(mask, 0.55, img, 0.45, 0, colored);
                Cv2.HConcat(new[] { img, colored }, side);
                _files["/files/" + runKey + "/colored.png"] = colored.ImEncode(".png");
                _files["/files/" + runKey + "/side.png"] = side.ImEncode(".png");
            }

            var sorted = diameters.OrderBy(d => d).ToList();
            double mean = sorted.Count > 0 ? sorted.Average() : 0;
            var stats = new JObject
            {
                ["n"] = sorted.Count,
                ["unit"] = nmPerPx > 0 ? "nm" : "px",
                ["mean"] = mean,
                ["median"] = Percentile(sorted, 0.5),
                ["std"] = sorted.Count > 0 ? Math.Sqrt(sorted.Sum(d => (d - mean) * (d - mean)) / sorted.Count) : 0,
                ["d10"] = Percentile(sorted, 0.1),
                ["d50"] = Percentile(sorted, 0.5),
                ["d90"] = Percentile(sorted, 0.9),
            };
            return new JObject
            {
                ["status"] = "done",
                ["progress"] = 100,
                ["message"] = sorted.Count + " particles",
                ["engine"] = engine,
                ["run_key"] = runKey,
                ["elapsed_sec"] = watch.Elapsed.TotalSeconds,
                ["images"] = new JObject { ["colored"] = "/files/" + runKey + "/colored.png", ["side"] = "/files/" + runKey + "/side.png" },
                ["calibration"] = new JObject { ["nm_per_px"] = nmPerPx },
                ["stats"] = stats,
            };
        }

        /// <summary>Linear interpolation between the closest ranks of a sorted list; 0 for an empty list.</summary>
        private static double Percentile(List<double> sorted, double q)
        {
            if (sorted.Count == 0)
                return 0;
            double pos = q * (sorted.Count - 1);
            int lo = (int)Math.Floor(pos), hi = Math.Min(sorted.Count - 1, lo + 1);
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
        }

        private void Purge(HttpListenerContext ctx)
        {
            var body = JObject.Parse(Encoding.UTF8.GetString(ReadBody(ctx)));
            int n = 0;
            if (_uploads.TryRemove(body.Value<string>("upload_id") ?? string.Empty, out _))
                n++;
            if (_jobs.TryRemove(body.Value<string>("job_id") ?? string.Empty, out _))
                n++;
            string run = body.Value<string>("run_key");
            foreach (var key in _files.Keys.Where(k => !string.IsNullOrEmpty(run) && k.StartsWith("/files/" + run + "/", StringComparison.Ordinal)).ToList())
                n += _files.TryRemove(key, out _) ? 1 : 0;
            Json(ctx, 200, new JObject { ["purged"] = n });
        }

        private bool TryDecodeUpload(HttpListenerContext ctx, Dictionary<string, string> form, out Mat img)
        {
            img = null;
            if (!form.TryGetValue("upload_id", out var id) || !_uploads.TryGetValue(id, out var bytes))
            {
                Json(ctx, 404, new JObject { ["detail"] = "upload_id not found" });
                return false;
            }

            img = Cv2.ImDecode(bytes, ImreadModes.Color);
            if (img.Empty())
            {
                img.Dispose();
                Json(ctx, 400, new JObject { ["detail"] = "image cannot be decoded" });
                return false;
            }

            return true;
        }

        /// <summary>Reads a multipart/form-data body: text fields by name, and the bytes of the part that has a file name.</summary>
        private static Dictionary<string, string> ReadForm(HttpListenerContext ctx, out byte[] file)
        {
            file = null;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            string type = ctx.Request.ContentType ?? string.Empty;
            int b = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (b < 0)
                return fields;
            byte[] body = ReadBody(ctx);
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + type.Substring(b + 9).Trim('"'));
            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, start);
                if (next < 0)
                    break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd > 0 && headEnd < next)
                {
                    string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                    var content = new byte[Math.Max(0, next - 2 - headEnd - 4)];
                    Buffer.BlockCopy(body, headEnd + 4, content, 0, content.Length);
                    string name = HeaderParam(head, "name");
                    if (HeaderParam(head, "filename") != null)
                        file = content;
                    else if (name != null)
                        fields[name] = Encoding.UTF8.GetString(content);
                }

                pos = next;
            }

            return fields;
        }

        private static string HeaderParam(string head, string key)
        {
            foreach (string part in head.Split(';', '\r', '\n'))
            {
                string p = part.Trim();
                if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return p.Substring(key.Length + 1).Trim('"');
            }

            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = Math.Max(0, from); i <= data.Length - pattern.Length; i++)
            {
                int k = 0;
                while (k < pattern.Length && data[i + k] == pattern[k])
                    k++;
                if (k == pattern.Length)
                    return i;
            }

            return -1;
        }

        private static int Int(Dictionary<string, string> f, string key) =>
            f.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

        private static double Dbl(Dictionary<string, string> f, string key) =>
            f.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        private static void Json(HttpListenerContext ctx, int status, JObject body) =>
            Reply(ctx, status, "application/json", body.ToString(Newtonsoft.Json.Formatting.None));
    }
}
