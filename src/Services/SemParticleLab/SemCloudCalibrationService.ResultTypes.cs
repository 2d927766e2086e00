/*
 * Turns JSON text from the particle-lab service into two flat result objects, one for calibration
 * and one for job status. Each Parse reads nested objects such as "calibration", "images" and
 * "stats", and puts an empty object in place of any that is missing or not an object, so later
 * lookups still run and fall back to 0, an empty string or "px". Job-status image paths are made
 * absolute against the base URL, while calibration image paths are kept exactly as received.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.SemParticleLab
{
    /// <summary>
    /// Calibration outcome: the scale, the detected scale bar in source-image pixels, the crop
    /// geometry, and the footer text read from the magnification block.
    /// </summary>
    internal sealed class SemParticleLabCalibrateResult
    {
        /// <summary>
        /// Nanometres per pixel; 0 when the response has no "calibration.nm_per_px".
        /// </summary>
        public double NmPerPx { get; set; }
        public double BarNm { get; set; }
        public int BarPx { get; set; }
        public string Method { get; set; }
        public int SrcW { get; set; }
        public int SrcH { get; set; }
        public int CropW { get; set; }
        public int CropH { get; set; }
        public int CropY { get; set; }
        /// <summary>
        /// Stored as received, so it may be relative or null, unlike the job-status image URLs.
        /// </summary>
        public string CropImageUrl { get; set; }
        public string FooterImageUrl { get; set; }
        public string CalibKey { get; set; }
        /// <summary>
        /// Start and end columns of the scale bar, read from "calibration.bar_full".
        /// </summary>
        public int BarX0 { get; set; }
        public int BarX1 { get; set; }
        public int BarYFull { get; set; }
        public string BaseUrl { get; set; }
        public string FooterText { get; set; }

        /// <summary>
        /// Throws if the text is not valid JSON or its root is not an object, because JObject.Parse
        /// throws in both cases.
        /// </summary>
        internal static SemParticleLabCalibrateResult Parse(string json, string baseUrl)
        {
            var root = JObject.Parse(json ?? "{}");
            // A missing or non-object value becomes an empty object, so each Value call below
            // returns null and takes its default.
            var cal = root["calibration"] as JObject ?? new JObject();
            var bar = cal["bar_full"] as JObject ?? new JObject();
            var mag = root["magnification"] as JObject ?? new JObject();
            // The size arrays stay nullable, and every index is guarded by a Count check before it
            // is read.
            var hw = root["hw"] as JArray;
            var cropHw = root["crop_hw"] as JArray;
            var images = root["images"] as JObject ?? new JObject();

            // The "hw" arrays are ordered height then width, so [768, 1024] gives SrcH 768 and
            // SrcW 1024. CropY uses the top-level "crop_y" first and "bar_full.crop_y" second.
            return new SemParticleLabCalibrateResult
            {
                BaseUrl = baseUrl,
                NmPerPx = cal.Value<double?>("nm_per_px") ?? 0,
                BarNm = cal.Value<double?>("bar_nm") ?? 0,
                BarPx = cal.Value<int?>("bar_px") ?? 0,
                Method = cal.Value<string>("method") ?? string.Empty,
                SrcH = hw != null && hw.Count > 0 ? hw[0].Value<int>() : 0,
                SrcW = hw != null && hw.Count > 1 ? hw[1].Value<int>() : 0,
                CropH = cropHw != null && cropHw.Count > 0 ? cropHw[0].Value<int>() : 0,
                CropW = cropHw != null && cropHw.Count > 1 ? cropHw[1].Value<int>() : 0,
                CropY = root.Value<int?>("crop_y") ?? bar.Value<int?>("crop_y") ?? 0,
                CropImageUrl = images.Value<string>("crop"),
                FooterImageUrl = images.Value<string>("footer"),
                CalibKey = root.Value<string>("calib_key") ?? string.Empty,
                BarX0 = bar.Value<int?>("x0") ?? 0,
                BarX1 = bar.Value<int?>("x1") ?? 0,
                BarYFull = bar.Value<int?>("y") ?? 0,
                FooterText = mag.Value<string>("footer_text") ?? string.Empty,
            };
        }
    }

    /// <summary>
    /// Snapshot of a job: its progress, result image URLs, and particle-size statistics in the unit
    /// given by Unit.
    /// </summary>
    internal sealed class SemParticleLabJobStatus
    {
        public string Status { get; set; }
        public int Progress { get; set; }
        public string Message { get; set; }
        public string RunKey { get; set; }
        public string ColoredImageUrl { get; set; }
        public string SideImageUrl { get; set; }
        public double NmPerPx { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Defaults to "px" when absent, meaning the statistics are in pixels.
        /// </summary>
        public string Unit { get; set; }
        public double Mean { get; set; }
        public double Median { get; set; }
        public double Std { get; set; }
        public double D10 { get; set; }
        public double D50 { get; set; }
        public double D90 { get; set; }
        public string Engine { get; set; }
        public double ElapsedSec { get; set; }

        /// <summary>
        /// Reads "nm_per_px" from "calibration" first and from "stats" second; all other statistics
        /// come only from "stats".
        /// </summary>
        internal static SemParticleLabJobStatus Parse(string json, string baseUrl)
        {
            var root = JObject.Parse(json ?? "{}");
            var stats = root["stats"] as JObject ?? new JObject();
            var cal = root["calibration"] as JObject ?? new JObject();
            var images = root["images"] as JObject ?? new JObject();
            return new SemParticleLabJobStatus
            {
                Status = root.Value<string>("status") ?? string.Empty,
                Progress = root.Value<int?>("progress") ?? 0,
                Message = root.Value<string>("message") ?? string.Empty,
                RunKey = root.Value<string>("run_key") ?? string.Empty,
                ColoredImageUrl = Absolute(baseUrl, images.Value<string>("colored")),
                SideImageUrl = Absolute(baseUrl, images.Value<string>("side")),
                NmPerPx = cal.Value<double?>("nm_per_px") ?? stats.Value<double?>("nm_per_px") ?? 0,
                Count = stats.Value<int?>("n") ?? 0,
                Unit = stats.Value<string>("unit") ?? "px",
                Mean = stats.Value<double?>("mean") ?? 0,
                Median = stats.Value<double?>("median") ?? 0,
                Std = stats.Value<double?>("std") ?? 0,
                D10 = stats.Value<double?>("d10") ?? 0,
                D50 = stats.Value<double?>("d50") ?? 0,
                D90 = stats.Value<double?>("d90") ?? 0,
                Engine = root.Value<string>("engine") ?? string.Empty,
                ElapsedSec = root.Value<double?>("elapsed_sec") ?? 0,
            };
        }

        private static string Absolute(string baseUrl, string rel)
        {
            if (string.IsNullOrEmpty(rel)) return string.Empty;
            if (rel.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return rel;
            return (baseUrl ?? string.Empty).TrimEnd('/') + (rel.StartsWith("/") ? rel : "/" + rel);
        }
    }
}
