/*
 * Persists update-check settings as indented JSON under the user's roaming application-data
 * folder. Load reads the file and falls back to a fresh state when the file is missing or
 * unreadable, fills in defaults, and writes back only if a default changed something. Save applies
 * the same defaults before writing. One lock serialises these steps, so reads and writes from
 * different threads in the process do not interleave.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    internal sealed class AppUpdateState
    {
        [JsonProperty("updateManifestUrl")]
        public string UpdateManifestUrl { get; set; }

        /// <summary>
        /// Null, which is omitted from the file, means no check has been recorded.
        /// </summary>
        [JsonProperty("lastCheckUtc")]
        public DateTime? LastCheckUtc { get; set; }

        [JsonProperty("lastNotifiedVersion")]
        public string LastNotifiedVersion { get; set; }

        /// <summary>用户选择「跳过此版本」后记下远端版本号，直至出现更高版本才再提示。</summary>
        [JsonProperty("skippedVersion")]
        public string SkippedVersion { get; set; }

        /// <summary>静默背景检查；默认开。</summary>
        [JsonProperty("backgroundCheckEnabled")]
        public bool BackgroundCheckEnabled { get; set; } = true;

        /// <summary>重复检查间隔（小时）；负值与旧版的 24 会归为 0。</summary>
        [JsonProperty("backgroundCheckIntervalHours")]
        public int BackgroundCheckIntervalHours { get; set; }
    }

    internal static class AppUpdateStore
    {
        private const string AppFolderName = "ALVOFEN-LORVARA";
        private const string FileName = "app_update_state.json";

        private static readonly object Sync = new object();

        /// <summary>
        /// With Ignore, metadata keys such as $type or $id in the file are not interpreted as type
        /// or reference instructions.
        /// </summary>
        private static readonly JsonSerializerSettings JsonRead = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };

        /// <summary>
        /// Null values are omitted, so unset fields such as LastCheckUtc do not appear in the file.
        /// </summary>
        private static readonly JsonSerializerSettings JsonWrite = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        internal static string GetFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppFolderName,
                FileName);
        }

        /// <summary>
        /// Load can write to disk. On first run, or after a corrupt file, the empty manifest URL is
        /// filled in, which counts as a change and triggers a save.
        /// </summary>
        internal static AppUpdateState Load()
        {
            lock (Sync)
            {
                AppUpdateState raw = LoadRawUnlocked();
                bool dirty = ApplyDefaults(raw);
                if (dirty) SaveUnlocked(raw);
                return raw;
            }
        }

        /// <summary>
        /// 优先使用状态文件中的地址；为空时回到内置默认地址。
        /// </summary>
        internal static string ResolveManifestUrl(AppUpdateState state = null)
        {
            // Calling with no state performs a full Load, including its possible write.
            state = state ?? Load();
            // A loaded state already has the URL filled by ApplyDefaults, so the fallback mainly
            // matters for a state supplied by the caller.
            return !string.IsNullOrWhiteSpace(state.UpdateManifestUrl)
                ? state.UpdateManifestUrl.Trim()
                : AppSiteSettings.UpdateManifestUrl;
        }

        internal static void Save(AppUpdateState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            lock (Sync)
            {
                ApplyDefaults(state);
                SaveUnlocked(state);
            }
        }

        /// <summary>
        /// Must be called while holding Sync.
        /// </summary>
        private static AppUpdateState LoadRawUnlocked()
        {
            string path = GetFilePath();
            if (!File.Exists(path)) return new AppUpdateState();
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // A file containing "null" deserialises to null and is replaced by a fresh state.
                return JsonConvert.DeserializeObject<AppUpdateState>(json, JsonRead) ?? new AppUpdateState();
            }
            catch
            {
                // Unreadable JSON yields a fresh state. Load's defaults then mark it changed and
                // overwrite the bad file.
                return new AppUpdateState();
            }
        }

        /// <summary>
        /// Mutates the state in place and reports whether anything changed, so Load can avoid
        /// writing when nothing changed.
        /// </summary>
        private static bool ApplyDefaults(AppUpdateState state)
        {
            bool dirty = false;
            if (string.IsNullOrWhiteSpace(state.UpdateManifestUrl))
            {
                state.UpdateManifestUrl = AppSiteSettings.UpdateManifestUrl;
                dirty = true;
            }

            if (state.BackgroundCheckIntervalHours < 0)
            {
                state.BackgroundCheckIntervalHours = 0;
                dirty = true;
            }

            // 旧版每日检查的间隔值 24 统一改为 0
            if (state.BackgroundCheckIntervalHours == 24)
            {
                state.BackgroundCheckIntervalHours = 0;
                dirty = true;
            }

            return dirty;
        }

        private static void SaveUnlocked(AppUpdateState state)
        {
            string path = GetFilePath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(state, JsonWrite);
            // Overwrites the whole file as UTF-8 without a byte-order mark. The directory is
            // created first when it is absent.
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }
    }
}
