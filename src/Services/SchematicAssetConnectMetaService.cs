/*
 * Keeps connection metadata for each asset (forward angle, start and end points, two flags) in one
 * JSON file under the user library root. The rows sit in an "items" object, keyed by
 * SchematicAssetUsageStore.MakeKey(category, index). Each public method reloads the whole file,
 * and writers change it and then rewrite it through a temporary file, so nothing is cached between
 * calls. Reads fall back to a default instance marked IsDefault, and writes report failure by
 * returning false rather than throwing. Only IO and access errors from loading reach the callers'
 * catch blocks; a file that cannot be parsed is read as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>单价素材连线元数据（方案 §8）。</summary>
    public sealed class SchematicConnectMeta
    {
        public float ForwardDegrees { get; set; }
        public float StartX { get; set; }
        /// <summary>
        /// The defaults put the start at (0, 0.5) and the end at (1, 0.5), the same values Get uses
        /// when a field is missing.
        /// </summary>
        public float StartY { get; set; } = 0.5f;
        public float EndX { get; set; } = 1f;
        public float EndY { get; set; } = 0.5f;
        public bool ConnectFriendly { get; set; } = true;
        public bool AllowStretch { get; set; } = true;
        /// <summary>
        /// Set only on the fallback that Get returns; it is never written to the file.
        /// </summary>
        public bool IsDefault { get; set; }
    }

    public static class SchematicAssetConnectMetaService
    {
        private const int SchemaVersion = 1;
        private const string FileName = "connect-meta-v1.json";

        /// <summary>
        /// The path is rebuilt on every call, so it always follows the current user library root.
        /// </summary>
        public static string ResolvePath()
        {
            return Path.Combine(
                SchematicArrowLibrary.ResolveUserLibraryRoot(),
                FileName);
        }

        public static SchematicConnectMeta Get(string categoryId, int shapeIndex)
        {
            // This same default is returned for bad arguments, a missing items object, a missing
            // row and any exception.
            var def = new SchematicConnectMeta { IsDefault = true };
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1)
                return def;

            try
            {
                var root = Load();
                var items = root["items"] as JObject;
                if (items == null)
                    return def;

                var key = SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex);
                var row = items[key] as JObject;
                if (row == null)
                    return def;

                // Each missing or null field falls back on its own. For example, a row holding
                // only forwardDeg 90 gives 90°, start (0, 0.5), end (1, 0.5) and both flags true.
                return new SchematicConnectMeta
                {
                    ForwardDegrees = row.Value<float?>("forwardDeg") ?? 0f,
                    StartX = row.Value<float?>("startX") ?? 0f,
                    StartY = row.Value<float?>("startY") ?? 0.5f,
                    EndX = row.Value<float?>("endX") ?? 1f,
                    EndY = row.Value<float?>("endY") ?? 0.5f,
                    ConnectFriendly = row.Value<bool?>("connectFriendly") ?? true,
                    AllowStretch = row.Value<bool?>("allowStretch") ?? true,
                    IsDefault = false,
                };
            }
            catch
            {
                return def;
            }
        }

        public static bool HasMeta(string categoryId, int shapeIndex)
        {
            // True only when a row exists for the key; a load failure counts as no metadata.
            return !Get(categoryId, shapeIndex).IsDefault;
        }

        public static bool Set(string categoryId, int shapeIndex, SchematicConnectMeta meta)
        {
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1 || meta == null)
                return false;

            try
            {
                var root = Load();
                var items = root["items"] as JObject;
                if (items == null)
                {
                    items = new JObject();
                    root["items"] = items;
                }

                var key = SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex);
                // The whole row is replaced, so any extra properties already stored under this key
                // are dropped.
                items[key] = new JObject
                {
                    ["forwardDeg"] = meta.ForwardDegrees,
                    ["startX"] = meta.StartX,
                    ["startY"] = meta.StartY,
                    ["endX"] = meta.EndX,
                    ["endY"] = meta.EndY,
                    ["connectFriendly"] = meta.ConnectFriendly,
                    ["allowStretch"] = meta.AllowStretch,
                };
                return Persist(root);
            }
            catch
            {
                return false;
            }
        }

        public static bool Clear(string categoryId, int shapeIndex)
        {
            try
            {
                var root = Load();
                var items = root["items"] as JObject;
                if (items == null)
                    return false;

                // If the key is absent, Remove changes nothing, but the file is still rewritten
                // and the result of Persist is returned.
                items.Remove(SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex));
                return Persist(root);
            }
            catch
            {
                return false;
            }
        }

        public static HashSet<string> ListConnectFriendlyKeys()
        {
            // The set ignores case, so keys that differ only by case count as one entry.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var root = Load();
                var items = root["items"] as JObject;
                if (items == null)
                    return keys;

                foreach (var p in items.Properties())
                {
                    var row = p.Value as JObject;
                    // Only an explicit true is listed; a row without the flag is left out here,
                    // although Get reads a missing flag as true.
                    if (row?.Value<bool?>("connectFriendly") == true)
                        keys.Add(p.Name);
                }
            }
            catch
            {
                // ignore
            }
            return keys;
        }

        /// <summary>
        /// A malformed file yields an empty document, so the next save replaces its contents; a
        /// failed read is passed to the caller.
        /// </summary>
        private static JObject Load()
        {
            try
            {
                var path = ResolvePath();
                if (File.Exists(path))
                    return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException))
            {
                // ignore
            }

            // A new document starts at the current schema version with an empty items object.
            return new JObject { ["version"] = SchemaVersion, ["items"] = new JObject() };
        }

        private static bool Persist(JObject root)
        {
            try
            {
                // The version is stamped again on every save, whatever value the loaded file held.
                root["version"] = SchemaVersion;
                var path = ResolvePath();
                var tmp = path + ".tmp";
                // Writing to a temporary file first keeps the old file untouched if the write
                // fails; UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(
                    tmp,
                    root.ToString(Formatting.Indented),
                    new UTF8Encoding(false));
                // The old file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
