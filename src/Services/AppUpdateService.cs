/*
 * Checks a remote JSON manifest for a newer version, then downloads the installer to the temp
 * folder and launches it. FetchManifestAsync reads the manifest through a shared short-timeout
 * HttpClient and adds a timestamp query parameter so caches are bypassed. IsRemoteNewerThanCurrent
 * and IsCurrentBelowMinimum compare manifest versions with GetCurrentVersionString through a
 * lenient parser. DownloadInstallerAsync streams the file through a separate long-timeout client,
 * reports progress, and deletes the file if an optional SHA-256 check fails. The installer is then
 * started at once, or by a hidden PowerShell script that waits for the current process to exit
 * first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>
    /// 站点 JSON 清单字段（英文小写驼峰 → JSON 键）。
    /// </summary>
    internal sealed class AppUpdateManifest
    {
        /// <summary>服务器上最新发布的可展示版本，如 <c>1.2.3</c>。</summary>
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        /// <summary>低于此版本时建议强制更新（本机版本低于该值视为不支持）。</summary>
        [JsonProperty("minSupportedVersion")]
        public string MinSupportedVersion { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        /// <summary>发布页（浏览器打开）。</summary>
        [JsonProperty("pageUrl")]
        public string PageUrl { get; set; }

        /// <summary>可选。<c>sha256sum</c> 格式小写十六进制，用于校验安装包完整性。</summary>
        [JsonProperty("sha256")]
        public string Sha256Hex { get; set; }

        [JsonProperty("releaseNotes")]
        public string ReleaseNotes { get; set; }
    }

    /// <summary>
    /// Holds no state apart from the two lazily created HttpClient instances, which all calls share
    /// for the life of the process.
    /// </summary>
    internal static class AppUpdateService
    {
        /// <summary>
        /// Each client gets the given timeout, a fixed User-Agent, and no-cache/no-store request
        /// headers so intermediaries do not serve a stale manifest or installer.
        /// </summary>
        private static HttpClient CreateHttpClient(TimeSpan timeout)
        {
            try
            {
                // OR-ing adds TLS 1.0 to 1.2 to the protocols already enabled instead of replacing
                // them. The setting is process-wide.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                                        SecurityProtocolType.Tls12;
            }
            catch
            {
                // 部分运行时已固定协议或会忽略此项赋值
            }

            HttpClient c = new HttpClient { Timeout = timeout };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("ALVOFEN-LORVARA-Update/1.0");
            c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            return c;
        }

        /// <summary>
        /// Manifest responses are small, so 25 seconds limits how long a hung check can wait.
        /// ExecutionAndPublication ensures only one client is built even if the first uses are
        /// concurrent.
        /// </summary>
        private static readonly Lazy<HttpClient> ManifestHttp = new Lazy<HttpClient>(
            () => CreateHttpClient(TimeSpan.FromSeconds(25)),
            LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// A separate client with 15 minutes allows a large installer over a slow link without
        /// lengthening the manifest timeout.
        /// </summary>
        private static readonly Lazy<HttpClient> DownloadHttp = new Lazy<HttpClient>(
            () => CreateHttpClient(TimeSpan.FromMinutes(15)),
            LazyThreadSafetyMode.ExecutionAndPublication);

        internal static string GetCurrentVersionString()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                AssemblyInformationalVersionAttribute info =
                    asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                {
                    // The informational version may carry build metadata after '+', for example
                    // "1.2.3+abc" becomes "1.2.3". Because the test is plus > 0, a leading '+'
                    // keeps the whole string.
                    string raw = info.InformationalVersion.Trim();
                    int plus = raw.IndexOf('+');
                    return plus > 0 ? raw.Substring(0, plus) : raw;
                }

                System.Version av = asm.GetName().Version;
                return av != null ? av.ToString() : "0.0.0.0";
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// 仅当清单中的版本严格大于当前版本时为 <see langword="true"/>。
        /// </summary>
        internal static bool IsRemoteNewerThanCurrent(string remoteVersion, string currentVersion)
        {
            System.Version a;
            System.Version b;
            // Unparsable input on either side yields false, so a malformed manifest never reports
            // an update.
            if (!TryParseVersionLoose(remoteVersion, out a)) return false;
            if (!TryParseVersionLoose(currentVersion, out b)) return false;
            return a > b;
        }

        internal static bool IsCurrentBelowMinimum(string minSupportedVersion, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(minSupportedVersion)) return false;
            System.Version minV, curV;
            if (!TryParseVersionLoose(minSupportedVersion, out minV)) return false;
            if (!TryParseVersionLoose(currentVersion, out curV)) return false;
            return curV < minV;
        }

        internal static async Task<AppUpdateManifest> FetchManifestAsync(string manifestUrl,
            CancellationToken cancellationToken)
        {
            // Returns null for a blank URL. Json.NET also returns null for an empty or "null"
            // body, so callers must handle null from both paths. Non-success status codes throw.
            if (string.IsNullOrWhiteSpace(manifestUrl)) return null;

            string url = AppendCacheBust(manifestUrl.Trim());
            using (HttpResponseMessage resp = await ManifestHttp.Value.GetAsync(url, cancellationToken)
                       .ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<AppUpdateManifest>(body);
            }
        }

        internal static string DownloadInstaller(string downloadUrl, string sha256HexLower)
        {
            // Synchronous wrapper without progress or cancellation. It blocks the calling thread
            // until the download and the hash check finish.
            return DownloadInstallerAsync(downloadUrl, sha256HexLower, null,
                CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        internal static async Task<string> DownloadInstallerAsync(string downloadUrl, string sha256HexLower,
            Action<long, long?> progress, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new InvalidOperationException("缺少 downloadUrl。");

            string url = downloadUrl.Trim();
            string suffix;
            try
            {
                // The extension is taken from the URL path, so a query string does not affect it;
                // for example, ".../setup.msi?t=1" gives ".msi".
                suffix = Path.GetExtension(new Uri(url).AbsolutePath);
            }
            catch
            {
                suffix = ".exe";
            }

            // A missing extension, or one longer than six characters including the dot (for
            // example, a path ending in "/download"), falls back to ".exe".
            if (string.IsNullOrEmpty(suffix) || suffix.Length > 6) suffix = ".exe";

            // Eight random hex characters keep repeated downloads from colliding with an earlier
            // file that may still be open or running.
            string fileName = "ALVOFEN-LORVARA-Update-" + Guid.NewGuid().ToString("N").Substring(0, 8) + suffix;
            string dir = Path.GetTempPath();
            string path = Path.Combine(dir, fileName);

            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of being
            // buffered in memory first.
            using (HttpResponseMessage resp = await DownloadHttp.Value.GetAsync(url,
                       HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // ContentLength is null when the server sends no length, so progress then receives
                // a null total.
                long? total = resp.Content.Headers.ContentLength;
                using (FileStream fs = File.Create(path))
                using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    byte[] buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                               .ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        received += read;
                        // ConfigureAwait(false) means progress may be invoked on a thread-pool
                        // thread, not the caller's context.
                        progress?.Invoke(received, total);
                    }
                }
            }

            // Runs after both streams are closed. A late cancellation throws here and leaves the
            // downloaded file in the temp folder.
            cancellationToken.ThrowIfCancellationRequested();

            // A blank hash skips verification entirely.
            if (!string.IsNullOrWhiteSpace(sha256HexLower))
            {
                // NormalizeHex strips whitespace and dashes, and the comparison ignores case, so
                // uppercase digests are also accepted.
                string normalized = NormalizeHex(sha256HexLower);
                if (!string.Equals(ComputeFileSha256Hex(path), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Deletion is best-effort. A failure is swallowed so that the mismatch
                        // exception below still reaches the caller.
                        File.Delete(path);
                    }
                    catch
                    {
                    }

                    throw new InvalidOperationException(
                        UiLanguageStore.UiText("安装包校验失败（哈希不一致），已放弃启动。", "Checksum mismatch; file discarded."));
                }
            }

            // The caller receives the path of the verified or unverified file and decides when to
            // start or remove it.
            return path;
        }

        internal static void DownloadAndStartInstaller(string downloadUrl, string sha256HexLower,
            out string savedPath)
        {
            // If the download or hash check throws, the installer is never started.
            savedPath = DownloadInstaller(downloadUrl, sha256HexLower);
            StartInstallerNow(savedPath);
        }

        /// <summary>
        /// 生成辅助脚本：待当前进程退出后再启动安装包，避免宿主进程仍占用旧版 DLL。
        /// </summary>
        internal static void LaunchInstallerAfterHostExits(string installerPath)
        {
            // The installer file is checked before any script is written, so no helper process is
            // spawned for a missing file.
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                throw new InvalidOperationException(
                    UiLanguageStore.UiText("安装包不存在，无法启动。", "Installer file not found."));
            }

            try
            {
                // The add-in DLL is probed by briefly opening it exclusively. Any exception is
                // swallowed so the probe can never prevent the launch.
                string addInPath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(addInPath))
                    TryProbeDllWritable(addInPath);
            }
            catch
            {
            }

            // The host's process id is written into the script, which polls it to know when the
            // host has exited.
            int pid = Process.GetCurrentProcess().Id;
            string installer = installerPath.Trim();
            string scriptPath = Path.Combine(Path.GetTempPath(),
                "ALVOFEN-LORVARA-launch-update-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");

            // The path sits inside a single-quoted here-string, so PowerShell takes it literally
            // without expanding variables. The script polls once a second until the process is
            // gone, waits one more second, starts the installer, and then deletes itself.
            string script =
                "$ErrorActionPreference = 'SilentlyContinue'" + Environment.NewLine +
                "$target = " + pid.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                "$exe = @'" + Environment.NewLine +
                installer + Environment.NewLine +
                "'@" + Environment.NewLine +
                "while (Get-Process -Id $target -ErrorAction SilentlyContinue) {" + Environment.NewLine +
                "  Start-Sleep -Seconds 1" + Environment.NewLine +
                "}" + Environment.NewLine +
                "Start-Sleep -Seconds 1" + Environment.NewLine +
                "Start-Process -FilePath $exe" + Environment.NewLine +
                "Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue" + Environment.NewLine;

            // Writes UTF-8 without a byte-order mark.
            File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(false));

            // UseShellExecute must be false for CreateNoWindow to take effect; the script also
            // runs with no profile and a bypassed execution policy.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments =
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Returns immediately without waiting for the script. The script only starts the
            // installer after the host process exits.
            Process.Start(psi);
        }

        internal static void StartInstallerNow(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                throw new InvalidOperationException(
                    UiLanguageStore.UiText("安装包不存在，无法启动。", "Installer file not found."));
            }

            // Shell execution lets non-exe packages such as .msi open through their file
            // association. The working directory is the installer's own folder.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Path.GetTempPath()
            };
            Process.Start(psi);
        }

        internal static bool TryProbeDllWritable(string dllPath)
        {
            // A blank or missing path returns true, because nothing can block it. Otherwise the
            // DLL is opened read-write with no sharing, and any exception (locked or access
            // denied) yields false.
            if (string.IsNullOrWhiteSpace(dllPath) || !File.Exists(dllPath)) return true;

            try
            {
                using (FileStream stream = new FileStream(dllPath, FileMode.Open,
                           FileAccess.ReadWrite, FileShare.None))
                {
                    return stream.CanWrite;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static string TryGetLoadedAddInDllPath()
        {
            try
            {
                // Location can be empty for an assembly loaded from bytes. Exceptions yield null.
                return Assembly.GetExecutingAssembly().Location;
            }
            catch
            {
                return null;
            }
        }

        internal static void OpenUrlInBrowser(string url)
        {
            // A blank URL is ignored. Otherwise the shell opens it with the default handler for
            // its scheme.
            if (string.IsNullOrWhiteSpace(url)) return;
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = url.Trim(),
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private static string AppendCacheBust(string url)
        {
            // Unix seconds make each check a distinct URL; for example, "h/m.json" becomes
            // "h/m.json?_=12345". An existing query gets "&_=" appended instead.
            string suffix = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + "_=" + suffix;
        }

        private static string ComputeFileSha256Hex(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // Produces 64 lowercase hex characters, the same form that sha256sum prints.
                byte[] hash = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte t in hash)
                    sb.Append(t.ToString("x2", CultureInfo.InvariantCulture));

                return sb.ToString();
            }
        }

        private static string NormalizeHex(string hex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(hex.Length);
            foreach (char ch in hex)
            {
                // Only whitespace and '-' are removed and case is left unchanged; for example,
                // "AB-CD ef" becomes "ABCDef".
                if (char.IsWhiteSpace(ch) || ch == '-') continue;
                sb.Append(ch);
            }

            return sb.ToString();
        }

        private static bool TryParseVersionLoose(string text, out System.Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            System.Version parsed;
            // Version.TryParse requires two to four numeric parts, so "5" fails here and goes to
            // the split path below.
            if (System.Version.TryParse(t, out parsed))
            {
                version = new System.Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
                return true;
            }

            string[] parts = t.Split(new[] {'.', ',', '_'}, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            try
            {
                int major = int.Parse(parts[0], CultureInfo.InvariantCulture);
                int minor = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
                int build = parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
                int revision = parts.Length > 3 ? int.Parse(parts[3], CultureInfo.InvariantCulture) : 0;
                version = new System.Version(major, minor, Math.Max(0, build), Math.Max(0, revision));
                return true;
            }
            catch
            {
                // Non-numeric parts such as "2-beta" make int.Parse throw, and negative values
                // make the Version constructor throw. Both cases yield false.
                return false;
            }
        }
    }
}
