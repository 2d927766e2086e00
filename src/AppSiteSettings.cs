/*
 * Resolves the product website addresses. Each property reads an appSettings key. When that key is
 * missing or blank, it returns a URL built from one fixed base address. Configured values are
 * trimmed.
 */
using System.Configuration;

namespace EVNERIA
{
    /// <summary>
    /// 产品网站地址；可在 app.config 的 appSettings 中按键名覆盖（同 LicenseApiSettings）。
    /// </summary>
    internal static class AppSiteSettings
    {
        private const string DefaultSiteUrl = "https://www.evneria.example";

        internal static string OfficialWebsiteUrl => Read("OfficialWebsiteUrl", DefaultSiteUrl);

        internal static string FeedbackPageUrl => Read("FeedbackPageUrl", DefaultSiteUrl + "/feedback");

        internal static string DownloadPageUrl => Read("DownloadPageUrl", DefaultSiteUrl + "/download");

        internal static string UpdateManifestUrl => Read("UpdateManifestUrl", DefaultSiteUrl + "/update/manifest.json");

        private static string Read(string key, string fallback)
        {
            var raw = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            return raw.Trim().TrimEnd('/');
        }
    }
}
