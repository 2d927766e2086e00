/*
 * Wraps the license server's HTTP API for order creation, order-status polling, license validation
 * and trial sync, all through one shared HttpClient aimed at the base URL from LicenseApiSettings.
 * Each call serializes a small anonymous object to JSON, sends it, and copies chosen JSON fields
 * from the response into a plain result class. LicenseApiSettings reads app.config keys on every
 * access, with fallbacks, and also holds the fixed revalidation and trial-sync intervals that
 * LicensePolicy uses. Failures surface differently per call: order creation and trial sync throw
 * LicenseApiException with the server's "error" text, validation returns Valid = false, and status
 * polling lets GetStringAsync throw.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal static class LicenseApiSettings
    {
        /// <summary>
        /// Used whenever the LicenseApiBaseUrl app setting is missing or blank.
        /// </summary>
        private const string DefaultBaseUrl = "https://api.license-service.example";

        internal static string BaseUrl
        {
            get
            {
                var raw = ConfigurationManager.AppSettings["LicenseApiBaseUrl"];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return DefaultBaseUrl;
                }

                return raw.Trim().TrimEnd('/');
            }
        }

        internal static int OfflineGraceDays
        {
            get
            {
                var raw = ConfigurationManager.AppSettings["LicenseOfflineGraceDays"];
                int days;
                // Only a positive integer in invariant format is accepted. "0", "-5", "abc" or a
                // missing key all fall back to 30.
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out days) && days > 0)
                {
                    return days;
                }

                // 付费用户离线宽限默认 30 天，防止断网后功能失效
                return 30;
            }
        }

        /// <summary>
        /// RevalidateAfterDays is the window in which LicensePolicy skips the server call if the
        /// offline token verifies. TrialSyncAfterHours (168, seven days) is the minimum gap between
        /// trial sync calls.
        /// </summary>
        internal static int RevalidateAfterDays { get; } = 7;
        internal static int TrialSyncAfterHours { get; } = 168;
    }

    internal sealed class LicenseApiClient
    {
        /// <summary>
        /// One static client serves every request from every instance, created with a 25-second
        /// timeout and a fixed User-Agent.
        /// </summary>
        private static readonly HttpClient SharedHttp = CreateHttpClient();

        static LicenseApiClient()
        {
            // The |= adds TLS 1.0, 1.1 and 1.2 while keeping any protocols already enabled.
            // ServicePointManager settings are process-wide, so they affect every HTTP connection
            // the process makes.
            ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = false;
        }

        private static HttpClient CreateHttpClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ALVOFEN-LORVARA/1.0");
            return http;
        }

        internal async Task<LicenseCreateOrderResult> CreateOrderAsync(string machineId, string productId)
        {
            // This call sends camelCase keys (machineId, productId), while validate and trial sync
            // send machine_id.
            var payload = JsonConvert.SerializeObject(new { machineId = machineId, productId = productId });
            using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
            {
                var resp = await SharedHttp.PostAsync(LicenseApiSettings.BaseUrl + "/api/v1/orders", content).ConfigureAwait(false);
                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // The message is the JSON "error" field when the body has one; otherwise it is
                    // the numeric status, for example "HTTP 502".
                    var err = ParseError(raw) ?? ("HTTP " + (int)resp.StatusCode);
                    throw new LicenseApiException(err);
                }

                // Fields missing from the response become null. A success body that is not a JSON
                // object makes JObject.Parse throw.
                var json = JObject.Parse(raw);
                return new LicenseCreateOrderResult
                {
                    OrderId = json.Value<string>("orderId"),
                    QrCodeUrl = json.Value<string>("qrCodeUrl"),
                    PayUrl = json.Value<string>("payUrl"),
                    AmountYuan = json.Value<string>("amountYuan"),
                    ProductId = json.Value<string>("productId")
                };
            }
        }

        internal async Task<LicenseOrderStatusResult> GetOrderStatusAsync(string orderId, string machineId)
        {
            // Both values are URL-escaped, and null is treated as empty, so a null orderId gives
            // ".../orders/?machineId=...".
            var url = LicenseApiSettings.BaseUrl + "/api/v1/orders/" + Uri.EscapeDataString(orderId ?? string.Empty) +
                      "?machineId=" + Uri.EscapeDataString(machineId ?? string.Empty);
            // GetStringAsync throws on a non-success status, so unlike the other calls this one
            // does no error-body parsing.
            var raw = await SharedHttp.GetStringAsync(url).ConfigureAwait(false);
            var json = JObject.Parse(raw);
            return new LicenseOrderStatusResult
            {
                Status = json.Value<string>("status"),
                License = json.Value<string>("license")
            };
        }

        internal async Task<LicenseValidateResult> ValidateLicenseAsync(string license, string machineId)
        {
            var payload = JsonConvert.SerializeObject(new { license = license, machine_id = machineId });
            using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
            {
                var resp = await SharedHttp.PostAsync(LicenseApiSettings.BaseUrl + "/api/v1/license/validate", content).ConfigureAwait(false);
                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // Every non-success status maps to an invalid result here, whatever the
                    // server's reason. Network failures still throw out of PostAsync, and
                    // LicensePolicy relies on that to fall back to its grace checks.
                    return new LicenseValidateResult { Valid = false };
                }

                var json = JObject.Parse(raw);
                return new LicenseValidateResult
                {
                    Valid = json.Value<bool?>("valid") == true,
                    ProductId = json.Value<string>("product_id"),
                    OfflineToken = json.Value<string>("offlineToken")
                };
            }
        }

        internal async Task<LicenseTrialSyncResult> SyncTrialAsync(string machineId)
        {
            var payload = JsonConvert.SerializeObject(new { machine_id = machineId });
            using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
            {
                var resp = await SharedHttp.PostAsync(LicenseApiSettings.BaseUrl + "/api/v1/trial/sync", content).ConfigureAwait(false);
                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var err = ParseError(raw) ?? ("HTTP " + (int)resp.StatusCode);
                    throw new LicenseApiException(err);
                }

                var json = JObject.Parse(raw);
                var licensed = json.Value<bool?>("licensed") == true;
                var result = new LicenseTrialSyncResult { Licensed = licensed };
                // When the server reports the machine as licensed, only license and productId are
                // read; the trial fields keep their defaults (TrialDays stays 0).
                if (licensed)
                {
                    result.License = json.Value<string>("license");
                    result.ProductId = json.Value<string>("productId");
                    return result;
                }

                result.FirstSeenUtc = ParseUtc(json.Value<string>("firstSeenUtc"));
                result.TrialEndsUtc = ParseUtc(json.Value<string>("trialEndsUtc"));
                // trialDays falls back to 7 when absent, while the other numbers stay null so
                // callers can tell they were not sent.
                result.TrialDays = json.Value<int?>("trialDays") ?? 7;
                result.RemainingDays = json.Value<int?>("remainingDays");
                result.DaysSinceInstall = json.Value<int?>("daysSinceInstall");
                result.RecommendedProductId = json.Value<string>("recommendedProductId");
                result.AmountYuan = json.Value<string>("amountYuan");
                result.PricingLabelZh = json.Value<string>("pricingLabelZh");
                result.PricingLabelEn = json.Value<string>("pricingLabelEn");
                return result;
            }
        }

        /// <summary>
        /// Text without an offset is taken as UTC, and text with one is converted; a value ending
        /// "+08:00" is moved back eight hours. Blank or unparseable input gives null.
        /// </summary>
        private static DateTime? ParseUtc(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            DateTime parsed;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return null;
        }

        /// <summary>
        /// Returns null for a body that is not a JSON object or has no "error" field, so callers
        /// fall back to the HTTP status text.
        /// </summary>
        private static string ParseError(string body)
        {
            try
            {
                var json = JObject.Parse(body);
                return json.Value<string>("error");
            }
            catch
            {
                return null;
            }
        }
    }

    internal sealed class LicenseValidateResult
    {
        internal bool Valid { get; set; }
        internal string ProductId { get; set; }
        internal string OfflineToken { get; set; }
    }

    internal sealed class LicenseCreateOrderResult
    {
        internal string OrderId { get; set; }
        internal string QrCodeUrl { get; set; }
        internal string PayUrl { get; set; }
        internal string AmountYuan { get; set; }
        internal string ProductId { get; set; }
    }

    internal sealed class LicenseOrderStatusResult
    {
        internal string Status { get; set; }
        internal string License { get; set; }
    }

    /// <summary>
    /// Licensed decides which group of fields is filled: License and ProductId when true, and the
    /// trial and pricing fields when false.
    /// </summary>
    internal sealed class LicenseTrialSyncResult
    {
        internal bool Licensed { get; set; }
        internal string License { get; set; }
        internal string ProductId { get; set; }
        internal DateTime? FirstSeenUtc { get; set; }
        internal DateTime? TrialEndsUtc { get; set; }
        internal int TrialDays { get; set; }
        internal int? RemainingDays { get; set; }
        internal int? DaysSinceInstall { get; set; }
        internal string RecommendedProductId { get; set; }
        internal string AmountYuan { get; set; }
        internal string PricingLabelZh { get; set; }
        internal string PricingLabelEn { get; set; }
    }

    internal sealed class LicenseApiException : Exception
    {
        internal LicenseApiException(string message) : base(message) { }
    }
}
