/*
 * Keeps per-user favorites and recently used lists of asset shapes in one JSON file, where each
 * entry is identified by a "categoryId|shapeIndex" key. Each store operation takes the Sync lock,
 * reloads the whole document from disk, edits it in memory and, for writes, saves it back through
 * a temporary file. Only a load-failure flag carries over between calls. Favorites are prepended
 * on toggle, while recent entries are deduplicated, moved to the front and capped at 64. Keys
 * compare case-insensitively, and entries stored as plain strings or as objects without "key" are
 * read through their category and index fields.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 素材片段使用偏好：收藏夹、最近使用（每个库独立）。
    /// 文件位置：%APPDATA%\ALVOFEN-LORVARA\schematic-asset-library\usage-v1.json
    /// </summary>
    public static class SchematicAssetUsageStore
    {
        public const string VirtualFavoritesId = "__favorites__";
        public const string VirtualRecentId = "__recent__";

        private const int SchemaVersion = 2;
        private const int MaxRecent = 64;
        private static readonly object Sync = new object();
        /// <summary>
        /// Set by LoadRoot when the file exists but reading it threw an I/O or permission error.
        /// SaveRoot then refuses to write, so an unreadable file is not replaced with an empty
        /// document. It is only touched while Sync is held.
        /// </summary>
        private static bool _lastLoadUnreadable;

        /// <summary>
        /// Trims the category and turns null into an empty string, so (" pipes ", 3) gives
        /// "pipes|3". The index is not checked here.
        /// </summary>
        public static string MakeKey(string categoryId, int shapeIndex)
        {
            return (categoryId ?? string.Empty).Trim() + "|" + shapeIndex.ToString();
        }

        /// <summary>
        /// Needs exactly one '|', an index of at least 1 and a non-blank category, so "a|b|3" fails
        /// because it splits into three parts. The category is returned untrimmed.
        /// </summary>
        public static bool TryParseKey(string key, out string categoryId, out int shapeIndex)
        {
            categoryId = null;
            shapeIndex = 0;
            if (string.IsNullOrWhiteSpace(key))
                return false;
            var parts = key.Split('|');
            if (parts.Length != 2)
                return false;
            categoryId = parts[0];
            return int.TryParse(parts[1], out shapeIndex) && shapeIndex >= 1 && !string.IsNullOrWhiteSpace(categoryId);
        }

        public static bool IsFavorite(string categoryId, int shapeIndex)
        {
            // Invalid input returns false without reading the file.
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1)
                return false;
            var key = MakeKey(categoryId, shapeIndex);
            lock (Sync)
            {
                var root = LoadRoot();
                return FindFavoriteIndex(root, key) >= 0;
            }
        }

        /// <summary>切换收藏；返回切换后是否为「已收藏」。</summary>
        public static bool ToggleFavorite(string categoryId, int shapeIndex, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1)
            {
                error = "素材分类或序号无效。";
                return false;
            }

            var key = MakeKey(categoryId, shapeIndex);
            lock (Sync)
            {
                var root = LoadRoot();
                var favs = EnsureArray(root, "favorites");
                // The match ignores case, so toggling "Pipes", 3 removes a stored "pipes|3".
                var existing = FindFavoriteIndex(root, key);
                var nowFavorited = false;
                if (existing >= 0)
                {
                    favs.RemoveAt(existing);
                }
                else
                {
                    favs.Insert(0, new JObject
                    {
                        ["key"] = key,
                        ["categoryId"] = categoryId.Trim(),
                        ["shapeIndex"] = shapeIndex,
                        ["addedUtc"] = DateTime.UtcNow.ToString("o")
                    });
                    nowFavorited = true;
                }

                // If the save fails, this returns false with error set, even when an entry was
                // being added. The in-memory change is dropped because every call reloads from
                // disk.
                if (!SaveRoot(root, out error))
                    return false;
                return nowFavorited;
            }
        }

        /// <summary>
        /// Discards the error, so a failed save looks the same to the caller as an entry that was
        /// just unfavorited.
        /// </summary>
        public static bool ToggleFavorite(string categoryId, int shapeIndex)
        {
            return ToggleFavorite(categoryId, shapeIndex, out _);
        }

        public static void RecordRecent(string categoryId, int shapeIndex)
        {
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1)
                return;

            var key = MakeKey(categoryId, shapeIndex);
            lock (Sync)
            {
                var root = LoadRoot();
                var recent = EnsureArray(root, "recent");
                // Walks backward so RemoveAt does not shift unvisited items, and removes every
                // case-insensitive duplicate of the key.
                for (var i = recent.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(ReadItemKey(recent[i]), key, StringComparison.OrdinalIgnoreCase))
                        recent.RemoveAt(i);
                }

                recent.Insert(0, new JObject
                {
                    ["key"] = key,
                    ["categoryId"] = categoryId.Trim(),
                    ["shapeIndex"] = shapeIndex,
                    ["usedUtc"] = DateTime.UtcNow.ToString("o")
                });
                // Drops the oldest entries from the end, so a 65th entry removes the last one.
                while (recent.Count > MaxRecent)
                    recent.RemoveAt(recent.Count - 1);

                // The save result is ignored, so a failed write silently loses this use.
                SaveRoot(root, out _);
            }
        }

        public static IReadOnlyList<string> ListFavoriteKeys()
        {
            lock (Sync)
            {
                var root = LoadRoot();
                var arr = root["favorites"] as JArray;
                if (arr == null || arr.Count == 0)
                    return Array.Empty<string>();
                // Entries whose key cannot be resolved are skipped, and the stored order is kept,
                // which puts the newest favorite first.
                return arr.Select(ReadItemKey).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            }
        }

        public static IReadOnlyList<string> ListRecentKeys(int max = 48)
        {
            lock (Sync)
            {
                var root = LoadRoot();
                var arr = root["recent"] as JArray;
                if (arr == null || arr.Count == 0)
                    return Array.Empty<string>();
                // A max below 1 is treated as 1, so ListRecentKeys(0) still returns one key. The
                // default of 48 is below the 64 that are stored.
                return arr.Select(ReadItemKey)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Take(Math.Max(1, max))
                    .ToList();
            }
        }

        public static void RemoveKeys(IEnumerable<string> keys)
        {
            if (keys == null)
                return;
            // Blank keys are ignored, and a set left empty returns without touching the file.
            var remove = new HashSet<string>(keys.Where(k => !string.IsNullOrWhiteSpace(k)), StringComparer.OrdinalIgnoreCase);
            if (remove.Count == 0)
                return;

            lock (Sync)
            {
                var root = LoadRoot();
                PruneArray(root, "favorites", remove);
                PruneArray(root, "recent", remove);
                SaveRoot(root, out _);
            }
        }

        public static string ResolvePath()
        {
            var root = SchematicArrowLibrary.ResolveUserLibraryRoot();
            return Path.Combine(root, "usage-v1.json");
        }

        private static int FindFavoriteIndex(JObject root, string key)
        {
            if (!(root["favorites"] is JArray arr))
                return -1;
            for (var i = 0; i < arr.Count; i++)
            {
                if (string.Equals(ReadItemKey(arr[i]), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// A string token is used as it stands. For an object, "key" wins, or else the key is
        /// rebuilt, so {"categoryId":"pipes","shapeIndex":2} gives "pipes|2". A missing index or
        /// one below 1 gives null.
        /// </summary>
        private static string ReadItemKey(JToken token)
        {
            if (token == null)
                return null;
            if (token.Type == JTokenType.String)
                return (string)token;
            if (!(token is JObject obj))
                return null;
            var k = obj.Value<string>("key");
            if (!string.IsNullOrWhiteSpace(k))
                return k;
            var cat = obj.Value<string>("categoryId");
            var idx = obj.Value<int?>("shapeIndex") ?? 0;
            if (idx < 1)
                return null;
            return MakeKey(cat, idx);
        }

        private static JArray EnsureArray(JObject root, string name)
        {
            // A non-array value under the name is replaced by an empty array.
            if (root[name] is JArray arr)
                return arr;
            arr = new JArray();
            root[name] = arr;
            return arr;
        }

        private static void PruneArray(JObject root, string name, HashSet<string> remove)
        {
            var arr = root[name] as JArray;
            if (arr == null)
                return;
            for (var i = arr.Count - 1; i >= 0; i--)
            {
                if (remove.Contains(ReadItemKey(arr[i])))
                    arr.RemoveAt(i);
            }
        }

        private static JObject LoadRoot()
        {
            // Cleared on every load, so the next successful read lifts the block on saving.
            _lastLoadUnreadable = false;
            try
            {
                var path = ResolvePath();
                // A missing file is not an error: it yields the fresh root with the flag left
                // false.
                if (File.Exists(path))
                {
                    // A file that can't be parsed, or whose top level isn't an object, falls
                    // through to a fresh empty root. The next save then overwrites the old
                    // content. A file that can't be read blocks saving until a later load succeeds.
                    var root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                    // Adds the arrays if the stored file lacks them. The stored version is not
                    // checked.
                    EnsureArray(root, "favorites");
                    EnsureArray(root, "recent");
                    return root;
                }
            }
            catch (IOException)
            {
                _lastLoadUnreadable = true;
            }
            catch (UnauthorizedAccessException)
            {
                _lastLoadUnreadable = true;
            }
            catch
            {
                // Ignore; start fresh.
            }

            // Default document used when there is no file or it could not be read or parsed.
            return new JObject
            {
                ["version"] = SchemaVersion,
                ["favorites"] = new JArray(),
                ["recent"] = new JArray()
            };
        }

        private static bool SaveRoot(JObject root, out string error)
        {
            error = null;
            // Refuses to write while the last load could not read the existing file, and returns
            // an error message instead.
            if (_lastLoadUnreadable)
            {
                error = "素材使用记录文件暂时无法读取，未保存。";
                return false;
            }
            try
            {
                // Stamps the current schema version on every save, whatever the loaded file held.
                root["version"] = SchemaVersion;
                var path = ResolvePath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Writes the full text to a sibling ".tmp" file first. File.Move does not
                // overwrite an existing target, so the old file is deleted just before the move.
                var tmp = path + ".tmp";
                // UTF-8 without a byte order mark.
                File.WriteAllText(tmp, root.ToString(Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while creating the directory, writing or moving is reported through
                // error rather than thrown.
                error = ex.Message;
                return false;
            }
        }
    }
}
