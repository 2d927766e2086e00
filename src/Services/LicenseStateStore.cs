/*
 * Persists this machine's licence and trial state as indented JSON under the roaming
 * application-data folder, using Json.NET. Load and Save each take one static lock. The update
 * helpers hold that lock across a full load, a change to a few fields and a save, so two updates
 * in this process cannot interleave and drop each other's fields. Dates are handled as UTC on both
 * read and write, and null properties are left out of the file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>本机授权 / 试用状态（%APPDATA%\ALVOFEN-LORVARA\license_state.json）。</summary>
    internal sealed class LicenseStateData
    {
        [JsonProperty("firstRunUtc")]
        public DateTime? FirstRunUtc { get; set; }

        /// <summary>最近一次启动时间；用于检测系统时间回拨。</summary>
        [JsonProperty("lastRunUtc")]
        public DateTime? LastRunUtc { get; set; }

        /// <summary>
        /// Load sets this when a file exists but cannot be parsed; otherwise it keeps the value
        /// last saved.
        /// </summary>
        [JsonProperty("clockRollbackSuspected")]
        public bool ClockRollbackSuspected { get; set; }

        [JsonProperty("trialDays")]
        public int TrialDays { get; set; }

        [JsonProperty("lastTrialSyncUtc")]
        public DateTime? LastTrialSyncUtc { get; set; }

        [JsonProperty("serverTrialStartUtc")]
        public DateTime? ServerTrialStartUtc { get; set; }

        /// <summary>
        /// Nullable so that "never synced" (null, and so left out of the file) stays distinct from
        /// a server value of 0 days.
        /// </summary>
        [JsonProperty("serverTrialDays")]
        public int? ServerTrialDays { get; set; }

        [JsonProperty("registrationCode")]
        public string RegistrationCode { get; set; }

        /// <summary>
        /// MarkValidatedUtc stores null for a blank token, which removes the key from the written
        /// file.
        /// </summary>
        [JsonProperty("offlineToken")]
        public string OfflineToken { get; set; }

        [JsonProperty("lastValidatedUtc")]
        public DateTime? LastValidatedUtc { get; set; }

        [JsonProperty("communityWelcomeShownUtc")]
        public DateTime? CommunityWelcomeShownUtc { get; set; }
    }

    internal static class LicenseStateStore
    {
        private const string AppFolderName = "ALVOFEN-LORVARA";
        private const string FileName = "license_state.json";

        /// <summary>
        /// C# locks are re-entrant, so the update helpers can call Load and Save while already
        /// holding this lock.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// MetadataPropertyHandling.Ignore stops keys such as $type from being acted on.
        /// DateTimeZoneHandling.Utc gives every parsed date UTC kind.
        /// </summary>
        private static readonly JsonSerializerSettings JsonRead = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        /// <summary>
        /// NullValueHandling.Ignore omits unset fields, so a null value and a missing key read back
        /// the same way.
        /// </summary>
        private static readonly JsonSerializerSettings JsonWrite = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        internal static string GetFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppFolderName,
                FileName);
        }

        /// <summary>
        /// A missing file gives a fresh state. A file that exists but cannot be read or parsed
        /// counts as tampered: the state comes back with ClockRollbackSuspected set.
        /// </summary>
        internal static LicenseStateData Load()
        {
            lock (Sync)
            {
                string path = GetFilePath();
                if (!File.Exists(path))
                    return new LicenseStateData();
                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    // DeserializeObject returns null for an empty file or one holding just "null".
                    // That case falls through to the tampered result, like a parse error does.
                    var s = JsonConvert.DeserializeObject<LicenseStateData>(json, JsonRead);
                    if (s != null)
                        return s;
                }
                catch
                {
                }

                return new LicenseStateData { ClockRollbackSuspected = true };
            }
        }

        internal static void Save(LicenseStateData state)
        {
            if (state == null) throw new ArgumentNullException("state");
            lock (Sync)
            {
                string path = GetFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Written as UTF-8 without a byte-order mark. Load reads with Encoding.UTF8, which
                // accepts the file with or without a byte-order mark.
                File.WriteAllText(path, JsonConvert.SerializeObject(state, JsonWrite), new UTF8Encoding(false));
            }
        }

        internal static void SaveRegistrationCode(string code)
        {
            lock (Sync)
            {
                // Loading inside the lock matters: otherwise another writer could save between
                // this read and the Save below, and its change would be lost.
                var s = Load();
                // A null code is stored as an empty string rather than null, so the key stays in
                // the file.
                s.RegistrationCode = (code ?? string.Empty).Trim();
                Save(s);
            }
        }

        /// <summary>记录一次成功的联网校验及服务器下发的离线令牌（可为空）。</summary>
        internal static void MarkValidatedUtc(DateTime validatedUtc, string offlineToken)
        {
            lock (Sync)
            {
                var s = Load();
                s.LastValidatedUtc = validatedUtc;
                s.OfflineToken = string.IsNullOrWhiteSpace(offlineToken) ? null : offlineToken.Trim();
                Save(s);
            }
        }

        /// <summary>服务器试用记录为准：起始时间、天数与本次同步时间。</summary>
        internal static void ApplyServerTrialSync(DateTime firstSeenUtc, int trialDays, DateTime syncedUtc)
        {
            lock (Sync)
            {
                var s = Load();
                // Only the server-side fields are replaced. TrialDays and FirstRunUtc, the local
                // counterparts, keep their values.
                s.ServerTrialStartUtc = firstSeenUtc;
                s.ServerTrialDays = trialDays;
                s.LastTrialSyncUtc = syncedUtc;
                Save(s);
            }
        }
    }
}
