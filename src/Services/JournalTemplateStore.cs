/*
 * Keeps the journal template library: a read-only built-in list from an embedded resource, and an
 * editable user list in a JSON file under roaming application data. Every read or write of the
 * user file happens inside the Sync lock, and the methods ending in Unlocked expect the caller to
 * hold it. The lists are merged by trimmed, case-insensitive template name, with user entries
 * winning. Import and export move whole library files, and a separate async check compares a
 * remote version string with the local one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal sealed class JournalLibraryVersionCheckResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RemoteVersion { get; set; }
    }

    /// <summary>
    /// 期刊模板库：内置库（嵌入资源 Data/JournalTemplates.json）与用户库
    /// （%APPDATA%\ALVOFEN-LORVARA\user_journal_templates.json）合并；用户条目按名称覆盖同名内置条目。
    /// </summary>
    internal static class JournalTemplateStore
    {
        private const string AppFolderName = "ALVOFEN-LORVARA";
        private const string UserFileName = "user_journal_templates.json";
        private const string BuiltInResourceName = "EVNERIA.Data.JournalTemplates.json";

        /// <summary>
        /// Guards the user file, so that one caller's load, change and save is not interleaved with
        /// another's.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Ignore makes Json.NET treat $-prefixed names such as $type as ordinary properties
        /// instead of metadata.
        /// </summary>
        private static readonly JsonSerializerSettings JsonRead = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };

        /// <summary>
        /// Written files are indented and leave out null members.
        /// </summary>
        private static readonly JsonSerializerSettings JsonWrite = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// One client is shared by every version check; a request taking longer than 20 seconds
        /// fails and is reported as a failed check.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal static string GetUserLibraryPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppFolderName,
                UserFileName);
        }

        /// <summary>Built-in entries (IsFromBuiltIn) not overridden by name, followed by the user entries.</summary>
        internal static IReadOnlyList<JournalTemplate> GetMergedTemplates()
        {
            lock (Sync)
            {
                List<JournalTemplate> user = LoadUserUnlocked();
                // Names are compared trimmed and ignoring case, so a user entry named "nature "
                // hides a built-in "Nature".
                var userNames = new HashSet<string>(user.Select(u => NameKey(u)), StringComparer.OrdinalIgnoreCase);
                var merged = new List<JournalTemplate>();
                // The built-in resource is read again on every call. Its order is kept, and the
                // user entries follow it.
                foreach (JournalTemplate b in LoadBuiltIn())
                {
                    if (!userNames.Contains(NameKey(b)))
                        merged.Add(b);
                }

                merged.AddRange(user);
                return merged;
            }
        }

        internal static IReadOnlyList<JournalTemplate> GetUserTemplatesOnly()
        {
            lock (Sync)
            {
                return LoadUserUnlocked();
            }
        }

        /// <summary>
        /// Replaces the user entry with the same Id, else the one with the same name, else adds the
        /// entry. An entry without an Id gets a new one.
        /// </summary>
        internal static void UpsertUserTemplate(JournalTemplate template)
        {
            if (template == null) throw new ArgumentNullException("template");
            lock (Sync)
            {
                List<JournalTemplate> user = LoadUserUnlocked();
                // This changes the caller's object: a blank Id is replaced by a 32-digit hex Guid,
                // and the entry is marked as not built-in.
                if (string.IsNullOrWhiteSpace(template.Id))
                    template.Id = Guid.NewGuid().ToString("N");
                template.IsFromBuiltIn = false;
                // The Id match is tried first, so renaming an entry keeps its slot. A same-name
                // entry is replaced only when no entry matches the Id.
                int idx = user.FindIndex(u => string.Equals(u.Id, template.Id, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    idx = user.FindIndex(u => string.Equals(NameKey(u), NameKey(template), StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    user[idx] = template;
                else
                    user.Add(template);
                SaveUserUnlocked(user);
            }
        }

        internal static bool RemoveUserTemplateById(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            lock (Sync)
            {
                List<JournalTemplate> user = LoadUserUnlocked();
                // Every entry with that Id, ignoring case, is removed. The file is rewritten only
                // when something was removed.
                int removed = user.RemoveAll(u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase));
                if (removed > 0)
                    SaveUserUnlocked(user);
                return removed > 0;
            }
        }

        /// <summary>
        /// Merges a library file (envelope or bare array) into the user library and returns the
        /// number of entries added or replaced. A name already in the user library is replaced only
        /// when replaceExistingNames is true.
        /// </summary>
        internal static int ImportFromFile(string path, bool replaceExistingNames)
        {
            // Read and parse errors reach the caller, and an empty result throws before the lock
            // is taken, so nothing is written in either case.
            List<JournalTemplate> incoming = ParseLibrary(File.ReadAllText(path, Encoding.UTF8));
            if (incoming.Count == 0)
                throw new InvalidOperationException(UiLanguageStore.UiText("文件中没有可导入的期刊模板。", "The file holds no journal templates."));

            lock (Sync)
            {
                List<JournalTemplate> user = LoadUserUnlocked();
                int count = 0;
                foreach (JournalTemplate t in incoming)
                {
                    // Entries with a blank name are skipped and not counted.
                    if (NameKey(t).Length == 0)
                        continue;
                    int idx = user.FindIndex(u => string.Equals(NameKey(u), NameKey(t), StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0 && !replaceExistingNames)
                        continue;
                    // An incoming Id that is blank, or already used by another user entry than the
                    // one being replaced, is renewed, which keeps Ids unique. Entries added
                    // earlier in this loop count too, so two incoming entries with the same Id end
                    // up distinct.
                    if (string.IsNullOrWhiteSpace(t.Id)
                        || user.Where((u, i) => i != idx && string.Equals(u.Id, t.Id, StringComparison.OrdinalIgnoreCase)).Any())
                        t.Id = Guid.NewGuid().ToString("N");
                    if (idx >= 0)
                        user[idx] = t;
                    else
                        user.Add(t);
                    count++;
                }

                // The file is written once after the loop, and only when at least one entry was
                // added or replaced.
                if (count > 0)
                    SaveUserUnlocked(user);
                return count;
            }
        }

        internal static void ExportUserLibraryToFile(string path)
        {
            List<JournalTemplate> user;
            // Only the load holds the lock; the file is written outside it, to whatever path the
            // caller chose.
            lock (Sync)
            {
                user = LoadUserUnlocked();
            }

            var env = new JournalTemplateFileEnvelope { Journals = user };
            // The file is UTF-8 without a byte order mark, in the same envelope form that
            // ParseLibrary reads back.
            File.WriteAllText(path, JsonConvert.SerializeObject(env, JsonWrite), new UTF8Encoding(false));
        }

        /// <summary>
        /// The version source is plain text (first line) or JSON with "libraryVersion" or
        /// "version"; the result says whether it differs from the local version.
        /// </summary>
        internal static async Task<JournalLibraryVersionCheckResult> CheckRemoteLibraryVersionAsync(
            string url,
            string localVersion,
            CancellationToken cancellationToken)
        {
            // This method does not throw: network, HTTP status, parse, timeout and cancellation
            // errors all become a result with Success false and the exception message.
            try
            {
                using (HttpResponseMessage resp = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    string body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty).Trim();
                    string remote = ParseRemoteVersion(body);
                    // A body that yields no version counts as a failure without an exception and
                    // is reported with Success false.
                    if (string.IsNullOrEmpty(remote))
                    {
                        return new JournalLibraryVersionCheckResult
                        {
                            Message = UiLanguageStore.UiText("版本源未给出版本号。", "The version source gave no version.")
                        };
                    }

                    string local = (localVersion ?? string.Empty).Trim();
                    // Versions are compared trimmed and ignoring case. An empty local version
                    // still counts as success, and no comparison is made.
                    string msg = local.Length == 0
                        ? UiLanguageStore.UiText("已读取远程期刊库版本（本地未填写 LocalLibraryVersion）。", "Remote library version read (LocalLibraryVersion not set).")
                        : string.Equals(local, remote, StringComparison.OrdinalIgnoreCase)
                            ? UiLanguageStore.UiText("期刊库已是最新（" + local + "）。", "Journal library is up to date (" + local + ").")
                            : UiLanguageStore.UiText("期刊库有不同版本：本地 " + local + "。", "A different library version exists: local " + local + ".");
                    // RemoteVersion is set only on success, so callers can show it next to the
                    // message.
                    return new JournalLibraryVersionCheckResult { Success = true, Message = msg, RemoteVersion = remote };
                }
            }
            catch (Exception ex)
            {
                return new JournalLibraryVersionCheckResult
                {
                    Message = UiLanguageStore.UiText("检查期刊库版本失败：", "Version check failed: ") + ex.Message
                };
            }
        }

        private static string ParseRemoteVersion(string body)
        {
            // Example: {"version":"2.1"} gives 2.1, and libraryVersion wins when both keys exist.
            // Plain text "2.1" followed by lines of notes also gives 2.1. Invalid JSON throws, and
            // the caller catches it.
            if (body.StartsWith("{", StringComparison.Ordinal))
            {
                JObject o = JObject.Parse(body);
                return ((string)o["libraryVersion"] ?? (string)o["version"] ?? string.Empty).Trim();
            }

            using (var reader = new StringReader(body))
                return (reader.ReadLine() ?? string.Empty).Trim();
        }

        private static List<JournalTemplate> LoadBuiltIn()
        {
            try
            {
                // A missing resource gives an empty list, as does any read or parse error, so the
                // user entries are still listed.
                using (Stream s = typeof(JournalTemplateStore).Assembly.GetManifestResourceStream(BuiltInResourceName))
                {
                    if (s == null)
                        return new List<JournalTemplate>();
                    // The reader detects a byte order mark if there is one and otherwise reads
                    // UTF-8.
                    using (var reader = new StreamReader(s, Encoding.UTF8, true))
                    {
                        List<JournalTemplate> list = ParseLibrary(reader.ReadToEnd());
                        foreach (JournalTemplate t in list)
                            t.IsFromBuiltIn = true;
                        return list;
                    }
                }
            }
            catch
            {
                return new List<JournalTemplate>();
            }
        }

        /// <summary>A missing or unreadable user library counts as empty.</summary>
        private static List<JournalTemplate> LoadUserUnlocked()
        {
            string path = GetUserLibraryPath();
            if (!File.Exists(path))
                return new List<JournalTemplate>();
            try
            {
                return ParseLibrary(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return new List<JournalTemplate>();
            }
        }

        private static void SaveUserUnlocked(List<JournalTemplate> user)
        {
            string path = GetUserLibraryPath();
            string dir = Path.GetDirectoryName(path);
            // The application folder is created on the first save, and the whole file is then
            // rewritten in one call.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var env = new JournalTemplateFileEnvelope { Journals = user };
            File.WriteAllText(path, JsonConvert.SerializeObject(env, JsonWrite), new UTF8Encoding(false));
        }

        private static List<JournalTemplate> ParseLibrary(string json)
        {
            string text = (json ?? string.Empty).Trim();
            // Text starting with [ is read as a bare array, and anything else as an envelope with
            // a Journals list. A null or missing list becomes empty.
            List<JournalTemplate> list = text.StartsWith("[", StringComparison.Ordinal)
                ? JsonConvert.DeserializeObject<List<JournalTemplate>>(text, JsonRead)
                : JsonConvert.DeserializeObject<JournalTemplateFileEnvelope>(text, JsonRead)?.Journals;
            // Null array entries are dropped before ApplyDefaultsAfterLoad runs on each remaining
            // template.
            list = (list ?? new List<JournalTemplate>()).Where(t => t != null).ToList();
            foreach (JournalTemplate t in list)
                t.ApplyDefaultsAfterLoad();
            return list;
        }

        private static string NameKey(JournalTemplate t)
        {
            // A null template or a null name gives an empty key, which the import skips as
            // unnamed.
            return (t?.TemplateName ?? string.Empty).Trim();
        }
    }
}
