/*
 * Drives the particle-analysis service over HTTP: a health probe, a multipart upload returning an
 * upload_id, calibration and analysis start keyed by that id, polling a job_id until it finishes,
 * downloading result files and a best-effort purge of stored data. Data calls first use one shared
 * HttpClient. When that throws a transport-level exception and curl is available, a process-wide
 * flag moves this call and all later calls to the curl transport. Health successes are cached per
 * base URL for 45 seconds in static fields shared by every instance. Server errors become
 * SemParticleLabApiException with the server's detail text when present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.SemParticleLab
{
    internal sealed class SemParticleLabClient
    {
        /// <summary>
        /// Built once in the static constructor and shared by every instance, so its 12-minute
        /// timeout and User-Agent apply to all HttpClient requests.
        /// </summary>
        private static readonly HttpClient SharedHttp;
        /// <summary>
        /// Kept without a trailing slash so each endpoint path, which starts with "/", joins
        /// without a doubled slash.
        /// </summary>
        private readonly string _baseUrl;

        /// <summary>近期健康检查通过则跳过重复探测（加速 UI 按钮刷新）。</summary>
        private static DateTime _healthOkUtc = DateTime.MinValue;

        /// <summary>
        /// Paired with _healthOkUtc and guarded by HealthGate, so a cached success only counts for
        /// the same base URL, compared case-insensitively.
        /// </summary>
        private static string _healthOkUrl = string.Empty;
        private static readonly object HealthGate = new object();
        /// <step> HttpClient 通道失败后改用 curl 通道 </step>
        private static bool? _preferCurlTransport;
        /// <summary>
        /// Guards _preferCurlTransport, where null and false both mean HttpClient. Only
        /// MarkPreferCurl writes it, and only to true, so once switched the process stays on curl.
        /// </summary>
        private static readonly object TransportGate = new object();

        static SemParticleLabClient()
        {
            SharedHttp = CreateHttpClient();
            // The |= adds these protocol versions to whatever the process already allows rather
            // than replacing them, and like the revocation setting below it affects every
            // ServicePointManager connection in the process.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12 |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls;
            // WPS 与其它外壳常因证书吊销检查/链拦截导致 HTTPS 超时（curl 仍正常）
            System.Net.ServicePointManager.CheckCertificateRevocationList = false;
        }

        /// <step> 共享 HttpClient：宿主进程共用连接池，避免 WPS/PPT 下每次新建句柄卡死 </step>
        private static HttpClient CreateHttpClient()
        {
            // Twelve minutes equals the 720-second limit passed to curl for uploads, calibration,
            // analysis start and downloads, so both transports give long requests the same time.
            var http = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(12),
            };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ALVOFEN-LORVARA-SemParticleLab/1.0");
            return http;
        }

        internal SemParticleLabClient()
            : this(SemParticleLabApiSettings.BaseUrl)
        {
        }

        internal SemParticleLabClient(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new SemParticleLabApiException("未配置 SemParticleLab 云端地址。");
            // Trimming matches the settings class, so a URL typed with a trailing slash and one
            // without address the same endpoints and share one health-cache entry.
            _baseUrl = baseUrl.Trim().TrimEnd('/');
        }

        /// <step> /api/health 用于重连与连接测试 </step>
        internal async Task<bool> HealthAsync(CancellationToken ct = default)
        {
            // With a success cached at time t, a call at t+30 s returns true without touching the
            // network, while one at t+50 s probes again.
            lock (HealthGate)
            {
                if (string.Equals(_healthOkUrl, _baseUrl, StringComparison.OrdinalIgnoreCase)
                    && (DateTime.UtcNow - _healthOkUtc).TotalSeconds < 45)
                    return true;
            }

            // Once curl is preferred, HttpClient is skipped entirely rather than tried and failed
            // on each probe.
            if (ShouldUseCurl())
                return HealthViaCurl();

            // Every exception is swallowed here, and a non-success status also falls through, so
            // either outcome leads to the curl probe below.
            try
            {
                var resp = await SharedHttp.GetAsync(_baseUrl + "/api/health", ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    CacheHealthOk();
                    return true;
                }
            }
            catch
            {
            }

            // The curl probe runs after any HttpClient failure. If it succeeds, later calls switch
            // to curl, though MarkPreferCurl sets the flag only when curl is available.
            if (HealthViaCurl())
            {
                MarkPreferCurl();
                return true;
            }

            return false;
        }

        private bool HealthViaCurl()
        {
            // Health uses a short 12-second curl limit and ignores the body and error text. Only a
            // 2xx status counts.
            if (!SemParticleLabCurlTransport.TryGet(_baseUrl + "/api/health", 12, out var status, out _, out _))
                return false;
            if (status >= 200 && status < 300)
            {
                CacheHealthOk();
                return true;
            }

            return false;
        }

        private void CacheHealthOk()
        {
            lock (HealthGate)
            {
                _healthOkUrl = _baseUrl;
                _healthOkUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Both the flag and current availability are required, so curl is not chosen when it has
        /// become unavailable.
        /// </summary>
        private static bool ShouldUseCurl()
        {
            lock (TransportGate)
                return _preferCurlTransport == true && SemParticleLabCurlTransport.IsAvailable;
        }

        private static void MarkPreferCurl()
        {
            if (!SemParticleLabCurlTransport.IsAvailable)
                return;
            lock (TransportGate)
                _preferCurlTransport = true;
        }

        /// <summary>
        /// Returning false lets each caller's bare throw rethrow the original HttpClient exception
        /// with its stack trace. Returning true means the caller should retry once over curl.
        /// </summary>
        private static async Task<bool> TryMarkCurlAfterHttpFailureAsync()
        {
            if (!SemParticleLabCurlTransport.IsAvailable)
                return false;
            MarkPreferCurl();
            await Task.CompletedTask.ConfigureAwait(false);
            return true;
        }

        /// <step> multipart 上传返回 upload_id（Windows curl 通道，规避宿主 TLS 拦截） </step>
        internal async Task<string> UploadAsync(string filePath, Action<long, long> onProgress = null, CancellationToken ct = default)
        {
            // The file is checked up front because FileInfo.Length and File.OpenRead below both
            // need an existing file.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                throw new SemParticleLabApiException("上传文件不存在。");

            var fi = new FileInfo(filePath);
            long total = fi.Length;

            if (ShouldUseCurl())
                return UploadViaCurl(filePath, total, onProgress);

            try
            {
                return await UploadViaHttpAsync(filePath, total, onProgress, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLikelyTransportFailure(ex))
            {
                // Only a failure that IsLikelyTransportFailure accepts reaches here. API errors
                // from EnsureOk and JSON parse errors propagate without a retry.
                if (!await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                    throw;

                return UploadViaCurl(filePath, total, onProgress);
            }
        }

        private async Task<string> UploadViaHttpAsync(
            string filePath,
            long total,
            Action<long, long> onProgress,
            CancellationToken ct)
        {
            // The usings dispose in reverse order. ProgressReadStream does not close its inner
            // stream, so the file is closed by its own using.
            using (var form = new MultipartFormDataContent())
            using (var fs = File.OpenRead(filePath))
            using (var progress = new ProgressReadStream(fs, total, onProgress))
            {
                string fileName = Path.GetFileName(filePath);
                var fileContent = new StreamContent(progress);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(fileName));
                form.Add(fileContent, "file", fileName);
                form.Add(new StringContent("ppt"), "client");

                var resp = await SharedHttp.PostAsync(_baseUrl + "/api/upload", form, ct).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Status is checked before parsing, so an error body becomes an exception carrying
                // the server's message instead of a JSON parse failure.
                EnsureOk(resp, body);
                var j = JObject.Parse(body);
                var id = j.Value<string>("upload_id");
                if (string.IsNullOrEmpty(id))
                    throw new SemParticleLabApiException("上传成功但未返回 upload_id。");
                // A closing (total, total) report is always sent after a successful response, even
                // if the stream already reported the end.
                onProgress?.Invoke(total, total);
                return id;
            }
        }

        private string UploadViaCurl(string filePath, long total, Action<long, long> onProgress)
        {
            // The curl path has no stream to watch, so onProgress only gets the single closing
            // report.
            var fields = new[] { new KeyValuePair<string, string>("client", "ppt") };
            if (!SemParticleLabCurlTransport.TryPostMultipart(
                _baseUrl + "/api/upload",
                fields,
                "file",
                filePath,
                720,
                out var status,
                out var body,
                out var err))
                throw new SemParticleLabApiException(string.IsNullOrWhiteSpace(err) ? "curl 上传失败。" : err);

            EnsureOk(status, body);
            var j = JObject.Parse(body);
            var id = j.Value<string>("upload_id");
            if (string.IsNullOrEmpty(id))
                throw new SemParticleLabApiException("上传成功但未返回 upload_id。");
            onProgress?.Invoke(total, total);
            return id;
        }

        internal async Task<SemParticleLabCalibrateResult> CalibrateAsync(
            string uploadId,
            double barUm = 0,
            int stripY0 = 0,
            int fullW = 0,
            int fullH = 0,
            CancellationToken ct = default)
        {
            // The fields are built once so that the HttpClient attempt and any curl retry send the
            // same form.
            var fields = BuildCalibrateFields(uploadId, barUm, stripY0, fullW, fullH);

            if (ShouldUseCurl())
                return CalibrateViaCurl(fields);

            try
            {
                return await CalibrateViaHttpAsync(fields, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLikelyTransportFailure(ex))
            {
                if (!await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                    throw;

                return CalibrateViaCurl(fields);
            }
        }

        private static List<KeyValuePair<string, string>> BuildCalibrateFields(
            string uploadId,
            double barUm,
            int stripY0,
            int fullW,
            int fullH)
        {
            // bar_um is sent only when positive, in G17 invariant format so the value round-trips.
            // For example, 0.5 becomes "0.5", and 0 or a negative value becomes "0". nm_per_px and
            // bar_px are always "0" here.
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("upload_id", uploadId ?? string.Empty),
                new KeyValuePair<string, string>("bar_um", barUm > 0
                    ? barUm.ToString("G17", CultureInfo.InvariantCulture)
                    : "0"),
                new KeyValuePair<string, string>("nm_per_px", "0"),
                new KeyValuePair<string, string>("bar_px", "0"),
                new KeyValuePair<string, string>("skip_artifacts", "1"),
                new KeyValuePair<string, string>("client", "ppt"),
            };
            // The strip fields go together or not at all. If any of the three values is zero or
            // negative, for example stripY0 = 0, none of them is sent.
            if (stripY0 > 0 && fullW > 0 && fullH > 0)
            {
                fields.Add(new KeyValuePair<string, string>("strip_y0", stripY0.ToString(CultureInfo.InvariantCulture)));
                fields.Add(new KeyValuePair<string, string>("full_w", fullW.ToString(CultureInfo.InvariantCulture)));
                fields.Add(new KeyValuePair<string, string>("full_h", fullH.ToString(CultureInfo.InvariantCulture)));
            }
            return fields;
        }

        private async Task<SemParticleLabCalibrateResult> CalibrateViaHttpAsync(
            List<KeyValuePair<string, string>> fields,
            CancellationToken ct)
        {
            using (var form = new MultipartFormDataContent())
            {
                // Each field becomes its own text part, and a null value is sent as an empty
                // string.
                foreach (var kv in fields)
                    form.Add(new StringContent(kv.Value ?? string.Empty), kv.Key);
                var resp = await SharedHttp.PostAsync(_baseUrl + "/api/calibrate", form, ct).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                EnsureOk(resp, body);
                return SemParticleLabCalibrateResult.Parse(body, _baseUrl);
            }
        }

        private SemParticleLabCalibrateResult CalibrateViaCurl(List<KeyValuePair<string, string>> fields)
        {
            // Null is passed for the file field name and path because calibration sends only text
            // fields.
            if (!SemParticleLabCurlTransport.TryPostMultipart(
                _baseUrl + "/api/calibrate",
                fields,
                null,
                null,
                720,
                out var status,
                out var body,
                out var err))
                throw new SemParticleLabApiException(string.IsNullOrWhiteSpace(err) ? "curl 标定失败。" : err);

            EnsureOk(status, body);
            return SemParticleLabCalibrateResult.Parse(body, _baseUrl);
        }

        internal async Task<string> StartAnalyzeAsync(string uploadId, SemParticleLabAnalyzeRequest req, CancellationToken ct = default)
        {
            // A null request is replaced with one holding the class defaults, so
            // BuildAnalyzeFields never dereferences null.
            req = req ?? new SemParticleLabAnalyzeRequest();
            var fields = BuildAnalyzeFields(uploadId, req);

            if (ShouldUseCurl())
                return StartAnalyzeViaCurl(fields);

            try
            {
                return await StartAnalyzeViaHttpAsync(fields, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsLikelyTransportFailure(ex))
            {
                if (!await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                    throw;

                return StartAnalyzeViaCurl(fields);
            }
        }

        /// <summary>
        /// A null string property falls back to the same defaults the request class sets. Doubles
        /// use G17, so MinRelD50 = 0.28 is sent as "0.28000000000000003", the exact round-trip
        /// form. BarUm and NmPerPx send "0" unless positive.
        /// </summary>
        private static List<KeyValuePair<string, string>> BuildAnalyzeFields(string uploadId, SemParticleLabAnalyzeRequest req) =>
            new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("upload_id", uploadId ?? string.Empty),
                new KeyValuePair<string, string>("diameters", req.Diameters ?? "auto"),
                new KeyValuePair<string, string>("max_side", req.MaxSide.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("n_scales", req.NScales.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("min_rel_d50", req.MinRelD50.ToString("G17", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("bar_um", req.BarUm > 0
                    ? req.BarUm.ToString("G17", CultureInfo.InvariantCulture)
                    : "0"),
                new KeyValuePair<string, string>("nm_per_px", req.NmPerPx > 0
                    ? req.NmPerPx.ToString("G17", CultureInfo.InvariantCulture)
                    : "0"),
                new KeyValuePair<string, string>("use_gpu", req.UseGpu ? "true" : "false"),
                new KeyValuePair<string, string>("engine", req.Engine ?? "microsam"),
                new KeyValuePair<string, string>("model", req.Model ?? "vit_b_lm"),
                new KeyValuePair<string, string>("seg_mode", req.SegMode ?? "apg"),
            };

        private async Task<string> StartAnalyzeViaHttpAsync(
            List<KeyValuePair<string, string>> fields,
            CancellationToken ct)
        {
            using (var form = new MultipartFormDataContent())
            {
                foreach (var kv in fields)
                    form.Add(new StringContent(kv.Value ?? string.Empty), kv.Key);

                var resp = await SharedHttp.PostAsync(_baseUrl + "/api/analyze", form, ct).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                EnsureOk(resp, body);
                var j = JObject.Parse(body);
                var id = j.Value<string>("job_id");
                if (string.IsNullOrEmpty(id))
                    throw new SemParticleLabApiException("未返回 job_id。");
                return id;
            }
        }

        private string StartAnalyzeViaCurl(List<KeyValuePair<string, string>> fields)
        {
            if (!SemParticleLabCurlTransport.TryPostMultipart(
                _baseUrl + "/api/analyze",
                fields,
                null,
                null,
                720,
                out var status,
                out var body,
                out var err))
                throw new SemParticleLabApiException(string.IsNullOrWhiteSpace(err) ? "curl 分析启动失败。" : err);

            EnsureOk(status, body);
            var j = JObject.Parse(body);
            var id = j.Value<string>("job_id");
            if (string.IsNullOrEmpty(id))
                throw new SemParticleLabApiException("未返回 job_id。");
            return id;
        }

        internal async Task<SemParticleLabJobStatus> GetJobAsync(string jobId, CancellationToken ct = default)
        {
            // The id is escaped as one path segment, and a null id yields a URL ending in
            // "/api/jobs/".
            string url = _baseUrl + "/api/jobs/" + Uri.EscapeDataString(jobId ?? string.Empty);

            if (ShouldUseCurl())
                return GetJobViaCurl(url);

            try
            {
                // GetStringAsync throws HttpRequestException on a non-success status.
                // IsLikelyTransportFailure counts that as a transport failure, so an HTTP error
                // here also moves the process to curl when curl is available.
                string json = await SharedHttp.GetStringAsync(url).ConfigureAwait(false);
                return SemParticleLabJobStatus.Parse(json, _baseUrl);
            }
            catch (Exception ex) when (IsLikelyTransportFailure(ex))
            {
                if (!await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                    throw;

                return GetJobViaCurl(url);
            }
        }

        private SemParticleLabJobStatus GetJobViaCurl(string url)
        {
            // A 120-second limit applies, shorter than the 720 s used for uploads and analysis.
            if (!SemParticleLabCurlTransport.TryGet(url, 120, out var status, out var body, out var err))
                throw new SemParticleLabApiException(string.IsNullOrWhiteSpace(err) ? "curl 查询任务失败。" : err);

            EnsureOk(status, body);
            return SemParticleLabJobStatus.Parse(body, _baseUrl);
        }

        internal async Task<SemParticleLabJobStatus> WaitJobAsync(string jobId, Action<int, string> onProgress, CancellationToken ct = default)
        {
            // Polls every 1.5 seconds with no attempt limit. Only "done", "error" or cancellation
            // through ct ends the loop, and both statuses are matched case-insensitively.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var st = await GetJobAsync(jobId, ct).ConfigureAwait(false);
                // Progress is reported before the status check, so the caller also sees the final
                // done or error message.
                onProgress?.Invoke(st.Progress, st.Message ?? string.Empty);
                if (string.Equals(st.Status, "done", StringComparison.OrdinalIgnoreCase))
                    return st;
                if (string.Equals(st.Status, "error", StringComparison.OrdinalIgnoreCase))
                    throw new SemParticleLabApiException(string.IsNullOrEmpty(st.Message) ? "云端分析失败。" : st.Message);
                await Task.Delay(1500, ct).ConfigureAwait(false);
            }
        }

        internal async Task DownloadToFileAsync(string relativeOrAbsoluteUrl, string destPath, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(relativeOrAbsoluteUrl) || string.IsNullOrEmpty(destPath))
                throw new SemParticleLabApiException("下载参数无效。");

            // Any URL starting with "http", including "https", is used as given. Otherwise a
            // relative path is joined to the base: "files/a.png" and "/files/a.png" both become
            // base + "/files/a.png".
            string url = relativeOrAbsoluteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? relativeOrAbsoluteUrl
                : _baseUrl + (relativeOrAbsoluteUrl.StartsWith("/") ? relativeOrAbsoluteUrl : "/" + relativeOrAbsoluteUrl);

            if (ShouldUseCurl())
            {
                DownloadViaCurl(url, destPath);
                return;
            }

            try
            {
                using (var resp = await SharedHttp.GetAsync(url, ct).ConfigureAwait(false))
                {
                    // The whole body is buffered in memory before the status check, and on success
                    // it overwrites any existing file at destPath.
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new SemParticleLabApiException("下载失败 HTTP " + (int)resp.StatusCode);
                    File.WriteAllBytes(destPath, bytes);
                }
            }
            catch (Exception ex) when (IsLikelyTransportFailure(ex))
            {
                if (!await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                    throw;

                DownloadViaCurl(url, destPath);
            }
        }

        private static void DownloadViaCurl(string url, string destPath)
        {
            if (!SemParticleLabCurlTransport.TryDownload(url, destPath, 720, out var status, out var err))
                throw new SemParticleLabApiException(string.IsNullOrWhiteSpace(err) ? "curl 下载失败。" : err);
            if (status < 200 || status >= 300)
                throw new SemParticleLabApiException("下载失败 HTTP " + status);
        }

        internal async Task PurgeAsync(string uploadId = null, string calibKey = null, string runKey = null, string jobId = null, CancellationToken ct = default)
        {
            // With every id blank there is nothing to purge, so no request is made.
            if (string.IsNullOrWhiteSpace(uploadId) && string.IsNullOrWhiteSpace(calibKey)
                && string.IsNullOrWhiteSpace(runKey) && string.IsNullOrWhiteSpace(jobId))
                return;
            // Purge is best-effort: the outer catch swallows every error, and the HTTP response
            // status is never examined.
            try
            {
                var payload = new JObject
                {
                    ["upload_id"] = uploadId ?? string.Empty,
                    ["calib_key"] = calibKey ?? string.Empty,
                    ["run_key"] = runKey ?? string.Empty,
                    ["job_id"] = jobId ?? string.Empty,
                };
                string json = payload.ToString(Formatting.None);

                if (ShouldUseCurl())
                {
                    PurgeViaCurl(json);
                    return;
                }

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        await SharedHttp.PostAsync(_baseUrl + "/api/privacy/purge", content, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (IsLikelyTransportFailure(ex))
                    {
                        // When curl is unavailable, the transport failure is dropped silently
                        // instead of rethrown as in the other calls.
                        if (await TryMarkCurlAfterHttpFailureAsync().ConfigureAwait(false))
                            PurgeViaCurl(json);
                    }
                }
            }
            catch
            {
            }
        }

        private void PurgeViaCurl(string json)
        {
            // Status, body and error are all discarded, matching the fire-and-forget HttpClient
            // path.
            SemParticleLabCurlTransport.TryPostJson(
                _baseUrl + "/api/privacy/purge",
                json,
                60,
                out _,
                out _,
                out _);
        }

        private static bool IsLikelyTransportFailure(Exception ex)
        {
            // The whole InnerException chain is checked, so a wrapped socket or IO error still
            // counts. SemParticleLabApiException is not one of the listed types and never matches.
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is HttpRequestException || cur is System.Net.WebException || cur is IOException)
                    return true;
            }
            return false;
        }

        private static string GuessMime(string name)
        {
            // Extensions are lower-cased first, so "scan.TIF" maps to image/tiff, while an unknown
            // or missing extension sends application/octet-stream.
            string ext = Path.GetExtension(name)?.ToLowerInvariant() ?? string.Empty;
            switch (ext)
            {
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".tif":
                case ".tiff":
                    return "image/tiff";
                default:
                    return "application/octet-stream";
            }
        }

        private static void EnsureOk(HttpResponseMessage resp, string body)
        {
            if (resp.IsSuccessStatusCode)
                return;
            ThrowApiError((int)resp.StatusCode, body);
        }

        private static void EnsureOk(int statusCode, string body)
        {
            if (statusCode >= 200 && statusCode < 300)
                return;
            ThrowApiError(statusCode, body);
        }

        private static void ThrowApiError(int statusCode, string body)
        {
            // The message starts as the bare status. For example, 404 with {"detail":"not found"}
            // becomes "not found", and "message" is used when "detail" is absent.
            string msg = "HTTP " + statusCode;
            try
            {
                // A null body parses as "{}", so the message stays "HTTP n".
                var err = JObject.Parse(body ?? "{}");
                string detail = err.Value<string>("detail") ?? err.Value<string>("message");
                if (!string.IsNullOrEmpty(detail))
                    msg = detail;
            }
            catch
            {
                // A body that is not a JSON object is used raw only when non-blank and under 240
                // characters. Longer text keeps "HTTP n".
                if (!string.IsNullOrWhiteSpace(body) && body.Length < 240)
                    msg = body.Trim();
            }
            throw new SemParticleLabApiException(msg);
        }
    }

    /// <step> 读取上传流时上报进度 </step>
    internal sealed class ProgressReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _total;
        private readonly Action<long, long> _onProgress;
        private long _sent;
        private long _lastReport;

        internal ProgressReadStream(Stream inner, long total, Action<long, long> onProgress)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // A negative total is clamped to 0, which makes every positive read satisfy _sent >=
            // _total, so each read reports.
            _total = Math.Max(0, total);
            _onProgress = onProgress;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _total;
        /// <summary>
        /// Position reports bytes read so far. Setting it throws because the stream is
        /// forward-only.
        /// </summary>
        public override long Position { get => _sent; set => throw new NotSupportedException(); }

        public override void Flush() => _inner.Flush();

        /// <summary>
        /// Reports once at least 64 KiB have passed since the last report, or when the total is
        /// reached. For example, with total 200000 and 81920-byte reads, reports come at 81920,
        /// 163840 and 200000.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            if (n > 0)
            {
                _sent += n;
                if (_onProgress != null && (_sent - _lastReport >= 65536 || _sent >= _total))
                {
                    _lastReport = _sent;
                    _onProgress(_sent, _total);
                }
            }
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The inner stream is not disposed here. Whoever opened it keeps ownership, as
        /// UploadViaHttpAsync does with its file stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Carries only a message and never wraps an inner exception, so it reaches callers unchanged
    /// and never triggers a curl retry.
    /// </summary>
    internal sealed class SemParticleLabApiException : Exception
    {
        internal SemParticleLabApiException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// String defaults match the fallbacks in BuildAnalyzeFields. BarUm and NmPerPx default to 0,
    /// which is sent as "0".
    /// </summary>
    internal sealed class SemParticleLabAnalyzeRequest
    {
        public string Diameters { get; set; } = "auto";
        public int MaxSide { get; set; } = 768;
        public int NScales { get; set; } = 2;
        public double MinRelD50 { get; set; } = 0.28;
        public double BarUm { get; set; }
        public double NmPerPx { get; set; }
        public bool UseGpu { get; set; } = true;
        public string Engine { get; set; } = "microsam";
        public string Model { get; set; } = "vit_b_lm";
        public string SegMode { get; set; } = "apg";
    }
}
