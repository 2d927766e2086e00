/*
 * Keeps a per-slide history of saved versions on disk, with one directory per sanitized document
 * id and per slide id. Each slide directory holds an index.json with version metadata, plus one
 * subfolder per version id for its thumbnail and slide file. Every operation reloads the index
 * from disk and rewrites it whole, so there is no in-memory cache to keep in sync. DeleteVersion,
 * EnforceMaxVersions and UpdateNote are load-modify-save cycles built on LoadIndex and SaveIndex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 幻灯片内容历史：存于 %APPDATA%\ALVOFEN-LORVARA\schematic-slide-versions\&lt;docGuid&gt;\s&lt;slideId&gt;\
    /// </summary>
    internal static class SchematicSlideVersionStore
    {
        /// <summary>单页历史版本上限</summary>
        public const int MaxVersionsPerSlide = 8;

        private const string RootFolderName = "schematic-slide-versions";
        private const string IndexFileName = "index.json";

        public static string ResolveRoot()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                RootFolderName);
            // The directory is created on every call, so even read-only lookups leave the folder
            // tree in place; CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string ResolveSlideDir(string docGuid, int slideId)
        {
            string safeDoc = Sanitize(docGuid);
            // Slide folders are named 's' plus the decimal id, so slide 257 becomes s257.
            string dir = Path.Combine(ResolveRoot(), safeDoc, "s" + slideId.ToString("D"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static List<SchematicSlideVersionInfo> LoadIndex(string docGuid, int slideId)
        {
            string dir = ResolveSlideDir(docGuid, slideId);
            string indexPath = Path.Combine(dir, IndexFileName);
            var list = new List<SchematicSlideVersionInfo>();
            // A slide with no history yet yields an empty list, not an error.
            if (!File.Exists(indexPath)) return list;

            try
            {
                string json = File.ReadAllText(indexPath, Encoding.UTF8);
                var root = JObject.Parse(json);
                var vers = root["versions"] as JArray;
                if (vers == null) return list;
                foreach (var token in vers)
                {
                    var o = token as JObject;
                    if (o == null) continue;
                    string id = (string)o["id"];
                    // Entries without an id are skipped because the id also names the version's
                    // folder.
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    string folder = Path.Combine(dir, id);
                    // Json.NET normally turns ISO date strings into Date tokens, so both token
                    // kinds are handled. An unparsable date becomes the current time and sorts as
                    // newest. The thumbnail and slide paths are derived from the id and are not
                    // checked for existence.
                    list.Add(new SchematicSlideVersionInfo
                    {
                        Id = id,
                        CreatedUtc = o["createdUtc"]?.Type == JTokenType.Date ? ((DateTime)o["createdUtc"]).ToUniversalTime() : ParseUtc((string)o["createdUtc"]),
                        Note = (string)o["note"] ?? "",
                        ShapeCount = o.Value<int?>("shapeCount") ?? 0,
                        PictureCount = o.Value<int?>("pictureCount") ?? 0,
                        TextCount = o.Value<int?>("textCount") ?? 0,
                        SummaryJson = (string)o["summaryJson"],
                        ChangeVsPrevious = (string)o["changeVsPrevious"] ?? "",
                        IsAutoBeforeRestore = o.Value<bool?>("autoBeforeRestore") ?? false,
                        ThumbPath = Path.Combine(folder, "thumb.png"),
                        SlidePptxPath = Path.Combine(folder, "slide.pptx")
                    });
                }
            }
            catch { /* corrupt index */ }

            // A read error or bad JSON stops loading, but entries added before the failure are
            // still returned. The list comes back newest first.
            return list.OrderByDescending(v => v.CreatedUtc).ToList();
        }

        public static void SaveIndex(string docGuid, int slideId, IList<SchematicSlideVersionInfo> versions)
        {
            string dir = ResolveSlideDir(docGuid, slideId);
            var arr = new JArray();
            // Entries are written newest first with round-trip ("o") UTC timestamps so LoadIndex
            // reads them back exactly; null text fields become empty strings.
            foreach (var v in versions.OrderByDescending(x => x.CreatedUtc))
            {
                arr.Add(new JObject
                {
                    ["id"] = v.Id,
                    ["createdUtc"] = v.CreatedUtc.ToUniversalTime().ToString("o"),
                    ["note"] = v.Note ?? "",
                    ["shapeCount"] = v.ShapeCount,
                    ["pictureCount"] = v.PictureCount,
                    ["textCount"] = v.TextCount,
                    ["summaryJson"] = v.SummaryJson ?? "",
                    ["changeVsPrevious"] = v.ChangeVsPrevious ?? "",
                    ["autoBeforeRestore"] = v.IsAutoBeforeRestore
                });
            }

            var root = new JObject
            {
                ["docGuid"] = docGuid,
                ["slideId"] = slideId,
                ["updatedUtc"] = DateTime.UtcNow.ToString("o"),
                ["versions"] = arr
            };

            string indexPath = Path.Combine(dir, IndexFileName);
            // The whole index is replaced on each save and written as UTF-8 without a byte-order
            // mark.
            File.WriteAllText(indexPath, root.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        public static string CreateVersionFolder(string docGuid, int slideId, string versionId)
        {
            string slideDir = ResolveSlideDir(docGuid, slideId);
            string vDir = Path.Combine(slideDir, versionId);
            Directory.CreateDirectory(vDir);
            return vDir;
        }

        /// <summary>
        /// The index is rewritten first and the folder is removed second. A failed folder delete is
        /// ignored, so files can remain for a version that is no longer listed. Ids match
        /// case-insensitively, and every matching entry is dropped.
        /// </summary>
        public static void DeleteVersion(string docGuid, int slideId, string versionId)
        {
            if (string.IsNullOrWhiteSpace(versionId)) return;
            var list = LoadIndex(docGuid, slideId);
            list = list.Where(v => !string.Equals(v.Id, versionId, StringComparison.OrdinalIgnoreCase)).ToList();
            SaveIndex(docGuid, slideId, list);
            string slideDir = ResolveSlideDir(docGuid, slideId);
            string vDir = Path.Combine(slideDir, versionId);
            try
            {
                if (Directory.Exists(vDir))
                    Directory.Delete(vDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the oldest version one at a time, reloading the index each pass, until at most
        /// MaxVersionsPerSlide remain; keepNewestId is never chosen, even when it is the oldest.
        /// With ten versions, two passes remove the two oldest. The loop also stops if every
        /// remaining entry is the protected id.
        /// </summary>
        public static void EnforceMaxVersions(string docGuid, int slideId, string keepNewestId = null)
        {
            while (true)
            {
                var list = LoadIndex(docGuid, slideId);
                if (list.Count <= MaxVersionsPerSlide) break;

                var candidates = list.Where(v =>
                    keepNewestId == null ||
                    !string.Equals(v.Id, keepNewestId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0) break;

                var oldest = candidates.OrderBy(v => v.CreatedUtc).FirstOrDefault();
                if (oldest == null) break;
                DeleteVersion(docGuid, slideId, oldest.Id);
            }
        }

        public static void UpdateNote(string docGuid, int slideId, string versionId, string note)
        {
            var list = LoadIndex(docGuid, slideId);
            var v = list.FirstOrDefault(x => string.Equals(x.Id, versionId, StringComparison.OrdinalIgnoreCase));
            // An unknown id leaves the index untouched; a null note is stored as an empty string.
            if (v == null) return;
            v.Note = note ?? "";
            SaveIndex(docGuid, slideId, list);
        }

        private static DateTime ParseUtc(string s)
        {
            // RoundtripKind honours a trailing Z or offset, so the conversion to UTC is correct.
            // Unparsable text gets the current time.
            if (DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt))
                return dt.ToUniversalTime();
            return DateTime.UtcNow;
        }

        private static string Sanitize(string id)
        {
            // A blank id maps to the folder "doc". Any character other than a letter, digit, '-'
            // or '_' becomes '_', so "{ab-12}" becomes "_ab-12_".
            if (string.IsNullOrWhiteSpace(id)) return "doc";
            var sb = new StringBuilder();
            foreach (char ch in id)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }
    }
}
