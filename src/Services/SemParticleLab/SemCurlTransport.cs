/*
 * Runs the system curl executable as a child process to do a GET, a file download, a multipart
 * POST and a JSON POST, and offers a calibration entry point that tries the cloud service before a
 * local one. Each request sends its own arguments through BuildArgs, which clamps the timeout and
 * makes curl append a marker followed by the HTTP code. TryRun then starts curl and reads its
 * output, and ParseCurlOutput splits the body from the status code. The curl path is resolved
 * once, and if none is found every request fails. SemSmartCalibrationService falls back to
 * SemImageCalibrationService whenever the settings check, the health probe or the cloud
 * calibration fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.SemParticleLab
{
    /// <summary>
    /// curl.exe를 프로세스로 호출합니다.
    /// </summary>
    internal static class SemParticleLabCurlTransport
    {
        /// <summary>
        /// Resolved once when the type is first used; null when no curl executable was found.
        /// </summary>
        private static readonly string CurlExe = ResolveCurlExe();

        internal static bool IsAvailable => !string.IsNullOrEmpty(CurlExe);

        /// <summary>
        /// Returns true whenever curl ran and a positive HTTP code was parsed, including 4xx and
        /// 5xx, so callers must check statusCode.
        /// </summary>
        internal static bool TryGet(string url, int timeoutSec, out int statusCode, out string body, out string error)
        {
            var args = BuildArgs(
                "--request GET",
                url,
                timeoutSec);
            return TryRun(args, expectBody: true, out statusCode, out body, out error);
        }

        /// <summary>
        /// With --output, curl writes the body to the file, so stdout holds only the write-out
        /// marker; that is why expectBody is false.
        /// </summary>
        internal static bool TryDownload(string url, string destPath, int timeoutSec, out int statusCode, out string error)
        {
            if (string.IsNullOrEmpty(destPath))
            {
                statusCode = 0;
                error = "destPath empty";
                return false;
            }

            // Creates the parent folder first so curl can open the output file.
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var args = BuildArgs(
                "--request GET --output \"" + EscapeArg(destPath) + "\"",
                url,
                timeoutSec);
            return TryRun(args, expectBody: false, out statusCode, out _, out error);
        }

        internal static bool TryPostMultipart(
            string url,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> fields,
            string fileFieldName,
            string filePath,
            int timeoutSec,
            out int statusCode,
            out string body,
            out string error)
        {
            var sb = new StringBuilder();
            sb.Append("--request POST");
            if (fields != null)
            {
                foreach (var kv in fields)
                {
                    sb.Append(" --form-string \"");
                    sb.Append(EscapeArg(kv.Key));
                    sb.Append('=');
                    sb.Append(EscapeArg(kv.Value ?? string.Empty));
                    sb.Append('"');
                }
            }

            // The file part is added only when both the field name and the path are non-empty.
            if (!string.IsNullOrEmpty(fileFieldName) && !string.IsNullOrEmpty(filePath))
            {
                sb.Append(" -F \"");
                sb.Append(EscapeFormField(fileFieldName));
                sb.Append("=@");
                sb.Append(EscapeFormField(filePath));
                sb.Append('"');
            }

            var args = BuildArgs(sb.ToString(), url, timeoutSec);
            return TryRun(args, expectBody: true, out statusCode, out body, out error);
        }

        internal static bool TryPostJson(
            string url,
            string json,
            int timeoutSec,
            out int statusCode,
            out string body,
            out string error)
        {
            string tempPath = Path.Combine(
                Path.GetTempPath(),
                "evneria-curl-json-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // UTF-8 without a byte-order mark; a null payload sends "{}".
                File.WriteAllText(tempPath, json ?? "{}", new UTF8Encoding(false));
                string jsonArgs =
                    "--request POST " +
                    "--header \"Content-Type: application/json\" " +
                    "--data-binary \"@" + EscapeArg(tempPath) + "\"";
                var args = BuildArgs(jsonArgs, url, timeoutSec);
                return TryRun(args, expectBody: true, out statusCode, out body, out error);
            }
            finally
            {
                // Runs on success, failure or exception, and ignores any error while deleting.
                TryDelete(tempPath);
            }
        }

        private static string BuildArgs(string methodAndBodyArgs, string url, int timeoutSec)
        {
            // Clamps to 5..600 seconds, so 2 becomes 5, 900 becomes 600 and 30 stays 30.
            int t = Math.Max(5, Math.Min(600, timeoutSec));
            // -s hides progress output while -S still reports errors on stderr. The \n inside the
            // write-out is a real newline, so stdout ends with a newline, then "__HTTP__", then
            // the code.
            return
                "--ssl-no-revoke " +
                "-s -S " +
                "--max-time " + t.ToString(CultureInfo.InvariantCulture) + " " +
                "--write-out \"\n__HTTP__%{http_code}\" " +
                methodAndBodyArgs + " " +
                "\"" + EscapeArg(url) + "\"";
        }

        /// <summary>
        /// Returns false with a message when curl is missing, fails to start, exits non-zero with
        /// no output, or gives no usable HTTP code.
        /// </summary>
        private static bool TryRun(
            string arguments,
            bool expectBody,
            out int statusCode,
            out string body,
            out string error)
        {
            statusCode = 0;
            body = string.Empty;
            error = string.Empty;

            if (!IsAvailable)
            {
                error = "curl.exe unavailable";
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = CurlExe,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };

                using (var proc = Process.Start(psi))
                {
                    if (proc == null)
                    {
                        error = "failed to start curl";
                        return false;
                    }

                    // Both streams are read to the end first, and the 5000 ms wait below only
                    // begins after curl has closed them.
                    string stdout = proc.StandardOutput.ReadToEnd();
                    string stderr = proc.StandardError.ReadToEnd();
                    if (!proc.WaitForExit(Math.Max(5000, 1000)))
                    {
                        try { proc.Kill(); } catch { }
                        error = "curl timeout";
                        return false;
                    }

                    // A non-zero exit counts as failure only when stdout is empty, because
                    // otherwise the write-out code decides the result.
                    if (proc.ExitCode != 0 && string.IsNullOrWhiteSpace(stdout))
                    {
                        error = string.IsNullOrWhiteSpace(stderr)
                            ? ("curl exit " + proc.ExitCode.ToString())
                            : stderr.Trim();
                        return false;
                    }

                    ParseCurlOutput(stdout, expectBody, out statusCode, out body);
                    // Curl writes 000 when no response arrived, which parses to 0 and is reported
                    // here as a failure.
                    if (statusCode <= 0)
                    {
                        error = string.IsNullOrWhiteSpace(stderr) ? "invalid curl http code" : stderr.Trim();
                        return false;
                    }

                    // Stderr text is passed on even when the call succeeds, so error can be
                    // non-empty while the method returns true.
                    if (!string.IsNullOrWhiteSpace(stderr))
                        error = stderr.Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses the last marker, so "{\"ok\":1}\n__HTTP__200" gives the body {"ok":1} and status
        /// 200. Without a marker the whole output becomes the body and the status stays 0.
        /// </summary>
        private static void ParseCurlOutput(
            string stdout,
            bool expectBody,
            out int statusCode,
            out string body)
        {
            statusCode = 0;
            body = string.Empty;
            if (string.IsNullOrEmpty(stdout))
                return;

            const string marker = "\n__HTTP__";
            int idx = stdout.LastIndexOf(marker, StringComparison.Ordinal);
            if (idx < 0)
            {
                body = stdout;
                return;
            }

            body = expectBody ? stdout.Substring(0, idx) : string.Empty;
            var codeText = stdout.Substring(idx + marker.Length).Trim();
            // Unparsable code text leaves statusCode at 0.
            int.TryParse(codeText, out statusCode);
        }

        /// <summary>
        /// Looks in the Windows system folder first, then for "curl.exe" relative to the current
        /// working directory, and returns null if neither exists.
        /// </summary>
        private static string ResolveCurlExe()
        {
            try
            {
                string sys = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "curl.exe");
                if (File.Exists(sys))
                    return sys;
            }
            catch { }
            return File.Exists("curl.exe") ? "curl.exe" : null;
        }

        /// <summary>
        /// Applies Windows command-line quoting for a value the caller wraps in quotes. Backslashes
        /// before a quote are doubled plus one, so a\"b becomes a\\\"b, and trailing backslashes
        /// are doubled, so C:\dir\ becomes C:\dir\\.
        /// </summary>
        private static string EscapeArg(string value)
        {
            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\') { backslashes++; continue; }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Doubles each backslash and prefixes each double quote with a backslash before the value
        /// is placed inside the quoted -F argument.
        /// </summary>
        private static string EscapeFormField(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }

    /// <summary>Cloud (SEM-particle-lab API) -> local fallback.</summary>
    internal static class SemSmartCalibrationService
    {
        /// <summary>
        /// Does nothing for a null application, and runs the local calibration only when the cloud
        /// path returns false.
        /// </summary>
        public static void CalibrateFromRibbon(Application app)
        {
            if (app == null) return;

            if (TryUseCloud(app))
                return;

            // 로컬 fallback — Ribbon에서 호출
            SemImageCalibrationService.CalibrateFromRibbon(app);
        }

        /// <summary>
        /// Swallows exceptions from the cloud calibration, so any failure there still leads to the
        /// local fallback.
        /// </summary>
        private static bool TryUseCloud(Application app)
        {
            if (!SemParticleLabApiSettings.IsConfigured) return false;
            if (!IsCloudReachableQuick()) return false;

            try
            {
                return SemCloudCalibrationService.TryCalibrateFromRibbon(app);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Blocks the caller while waiting on the health check, with a token cancelled after 6000
        /// ms. Any exception, including cancellation, returns false.
        /// </summary>
        internal static bool IsCloudReachableQuick()
        {
            if (!SemParticleLabApiSettings.IsConfigured) return false;
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(6000)))
                {
                    var client = new SemParticleLabClient();
                    return client.HealthAsync(cts.Token).GetAwaiter().GetResult();
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
