/*
 * Keeps named size presets for schematic assets in one JSON file, split into a "globals" list and
 * per-asset lists under "assets", keyed by SchematicAssetUsageStore.MakeKey(categoryId,
 * shapeIndex). Reads go through Load, which falls back to an in-memory default document (three
 * global presets, no asset entries) when the file is missing or cannot be parsed. Save and Delete
 * load through LoadForWrite, which yields null for an unreadable existing file so nothing is
 * written over it. They edit the parsed JObject in place and hand it to Persist. ApplyTo copies a
 * chosen preset onto insert options.
 */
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
    /// 示意图素材的商务尺寸预设。
    /// 两层作用域：
    ///   - per-asset：专属于某个素材（按分类与序号生成的键保存）。
    ///   - global：全局通用预设（"大 / 中 / 小"），对所有素材生效。
    /// 列出时 global 在前、per-asset 在后，不去重。
    /// 预设仅作用当前插入素材：写入 insert 的 ScalePercent / TargetWidthPt / LineWeightPt / Fill / Line。
    /// </summary>
    public sealed class SchematicAssetPreset
    {
        /// <summary>
        /// Acts as the preset's key: Save and Delete match it ignoring case, and ReadArray drops
        /// stored entries whose name is blank.
        /// </summary>
        public string Name { get; set; }
        /// <summary>按素材 baseline 的百分比；仅当 &gt;0 时写入插入选项。</summary>
        public float ScalePercent { get; set; } = 100f;
        /// <summary>固定目标宽（pt）；0 表示不固定。</summary>
        public float TargetWidthPt { get; set; }
        public float LineWeightPt { get; set; }
        /// <summary>
        /// Null means the colour is not written to JSON, and ApplyTo then sets the option's colour
        /// to null as well.
        /// </summary>
        public int? FillRgb { get; set; }
        public int? LineRgb { get; set; }
        /// <summary>
        /// Not stored: ToJson leaves it out, and ReadArray sets it from the list the entry was read
        /// from.
        /// </summary>
        public bool IsGlobal { get; set; }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name) ? "预设" : Name;
        }
    }

    public static class SchematicAssetPresetService
    {
        /// <summary>
        /// Stamped into the default document and into every write by Persist; no read path checks
        /// it.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string FileName = "presets-v1.json";

        public static string ResolvePath()
        {
            return Path.Combine(SchematicArrowLibrary.ResolveUserLibraryRoot(), FileName);
        }

        public static IReadOnlyList<SchematicAssetPreset> DefaultGlobals()
        {
            return new List<SchematicAssetPreset>
            {
                new SchematicAssetPreset { Name = "大", ScalePercent = 150f, IsGlobal = true },
                new SchematicAssetPreset { Name = "中", ScalePercent = 100f, IsGlobal = true },
                new SchematicAssetPreset { Name = "小", ScalePercent = 65f,  IsGlobal = true }
            };
        }

        /// <summary>按作用域列出预设。global 在前、per-asset 在后。
        /// shapeIndex &lt; 1 时只返回 global。</summary>
        public static IReadOnlyList<SchematicAssetPreset> ListFor(string categoryId, int shapeIndex)
        {
            JObject root = Load();
            List<SchematicAssetPreset> merged = new List<SchematicAssetPreset>();

            JArray globals = root["globals"] as JArray;
            merged.AddRange(ReadArray(globals, global: true));
            // Defaults stand in when the stored globals yield no named entries. For example, an
            // empty "globals" array plus two presets under this asset's key returns 大, 中, 小
            // followed by those two.
            if (merged.Count == 0) merged.AddRange(DefaultGlobals());

            // A blank category or an index below 1 skips the asset lookup entirely, so only
            // globals are returned.
            if (!string.IsNullOrWhiteSpace(categoryId) && shapeIndex >= 1)
            {
                string key = SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex);
                JObject assets = root["assets"] as JObject;
                JArray arr = assets != null ? assets[key] as JArray : null;
                if (arr != null) merged.AddRange(ReadArray(arr, global: false));
            }

            return merged;
        }

        /// <summary>列出全局通用预设（不绑定素材的场景）。</summary>
        public static IReadOnlyList<SchematicAssetPreset> ListGlobals()
        {
            JObject root = Load();
            List<SchematicAssetPreset> globals = ReadArray(root["globals"] as JArray, true).ToList();
            // Same fallback as ListFor: a globals list with no usable entries is shown as the
            // three defaults.
            return globals.Count > 0 ? (IReadOnlyList<SchematicAssetPreset>)globals : DefaultGlobals();
        }

        /// <summary>保存一条预设；同名自动替换。</summary>
        public static bool Save(string categoryId, int shapeIndex, SchematicAssetPreset preset, bool global)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name)) return false;
            JObject root = LoadForWrite();
            if (root == null) return false;

            JArray arr;
            if (global)
            {
                arr = root["globals"] as JArray;
                if (arr == null)
                {
                    // A document without a globals array is seeded with the defaults first, so
                    // saving the first custom global keeps 大/中/小 next to it.
                    arr = new JArray(DefaultGlobals().Select(ToJson));
                    root["globals"] = arr;
                }
            }
            else
            {
                // Asset presets need a valid key; this check runs before anything is added to
                // root, so nothing is persisted.
                if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1) return false;
                JObject assets = root["assets"] as JObject;
                if (assets == null)
                {
                    assets = new JObject();
                    root["assets"] = assets;
                }
                string key = SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex);
                arr = assets[key] as JArray;
                if (arr == null)
                {
                    arr = new JArray();
                    assets[key] = arr;
                }
            }

            // Walks backwards so RemoveAt does not shift the entries still to be checked; every
            // case-insensitive name match is removed, including duplicates.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                JToken t = arr[i];
                string existing = t == null ? null : t["name"]?.Value<string>();
                if (string.Equals(existing, preset.Name, StringComparison.OrdinalIgnoreCase))
                    arr.RemoveAt(i);
            }
            // The new or replacing preset always goes to the end, so a replaced preset moves to
            // the last position.
            arr.Add(ToJson(preset));
            return Persist(root);
        }

        /// <summary>按名删除；不存在时返回 false。</summary>
        public static bool Delete(string categoryId, int shapeIndex, string presetName, bool global)
        {
            if (string.IsNullOrWhiteSpace(presetName)) return false;
            JObject root = LoadForWrite();
            if (root == null) return false;

            JArray arr;
            if (global)
            {
                arr = root["globals"] as JArray;
            }
            else
            {
                JObject assets = root["assets"] as JObject;
                string key = SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex);
                arr = assets != null ? assets[key] as JArray : null;
            }
            if (arr == null) return false;

            bool removed = false;
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                JToken t = arr[i];
                string existing = t == null ? null : t["name"]?.Value<string>();
                if (string.Equals(existing, presetName, StringComparison.OrdinalIgnoreCase))
                {
                    arr.RemoveAt(i);
                    removed = true;
                }
            }
            // The file is rewritten only when at least one entry matched; with no match it returns
            // false without touching disk.
            return removed && Persist(root);
        }

        /// <summary>把预设写入 options；比例、目标宽和线宽仅在 &gt;0 时写入。</summary>
        public static void ApplyTo(SchematicAssetInsertOptions options, SchematicAssetPreset preset)
        {
            if (options == null || preset == null) return;
            // A value of 0 or less leaves the option's current value in place, so a preset with
            // ScalePercent 0 keeps whatever scale the options already had.
            if (preset.ScalePercent > 0f) options.ScalePercent = preset.ScalePercent;
            if (preset.TargetWidthPt > 0f) options.TargetWidthPt = preset.TargetWidthPt;
            if (preset.LineWeightPt > 0f) options.LineWeightPt = preset.LineWeightPt;
            // Colours are copied unconditionally, so a preset with no fill clears a fill the
            // options already had.
            options.FillRgb = preset.FillRgb;
            options.LineRgb = preset.LineRgb;
            // Normalize runs last, after all preset values are in place.
            options.Normalize();
        }

        private static JObject ToJson(SchematicAssetPreset p)
        {
            JObject o = new JObject
            {
                ["name"] = p.Name,
                ["scalePercent"] = p.ScalePercent,
                ["targetWidthPt"] = p.TargetWidthPt,
                ["lineWeightPt"] = p.LineWeightPt
            };
            // Colours are written only when set, so ReadArray reads an omitted key back as null.
            if (p.FillRgb.HasValue) o["fillRgb"] = p.FillRgb.Value;
            if (p.LineRgb.HasValue) o["lineRgb"] = p.LineRgb.Value;
            return o;
        }

        private static IEnumerable<SchematicAssetPreset> ReadArray(JArray arr, bool global)
        {
            if (arr == null) yield break;
            // Non-object tokens are skipped. Missing numeric keys fall back to 100 for scale and 0
            // for width and line weight.
            foreach (JObject o in arr.OfType<JObject>())
            {
                string name = o.Value<string>("name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                yield return new SchematicAssetPreset
                {
                    Name = name,
                    ScalePercent = o.Value<float?>("scalePercent") ?? 100f,
                    TargetWidthPt = o.Value<float?>("targetWidthPt") ?? 0f,
                    LineWeightPt = o.Value<float?>("lineWeightPt") ?? 0f,
                    FillRgb = o.Value<int?>("fillRgb"),
                    LineRgb = o.Value<int?>("lineRgb"),
                    IsGlobal = global
                };
            }
        }

        private static JObject Load()
        {
            try
            {
                string path = ResolvePath();
                if (File.Exists(path))
                {
                    string raw = File.ReadAllText(path, Encoding.UTF8);
                    return JObject.Parse(raw);
                }
            }
            catch
            {
            }
            // Built fresh on each call, so callers may change the returned object without
            // affecting later loads.
            return new JObject
            {
                ["version"] = SchemaVersion,
                ["globals"] = new JArray(DefaultGlobals().Select(ToJson)),
                ["assets"] = new JObject()
            };
        }

        /// <summary>Like Load, but returns null when an existing file cannot be read or parsed,
        /// so a write never replaces stored presets with defaults.</summary>
        private static JObject LoadForWrite()
        {
            try
            {
                string path = ResolvePath();
                // Any exception here, from reading or parsing an existing file, returns null and
                // makes Save and Delete fail.
                if (File.Exists(path)) return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
            // Reached only when no file exists, so the defaults document becomes the base for the
            // first write.
            return Load();
        }

        private static bool Persist(JObject root)
        {
            try
            {
                // Each write stamps the current schema version, whatever the loaded file held.
                root["version"] = SchemaVersion;
                string path = ResolvePath();
                string tmp = path + ".tmp";
                // The full document is written to a side file first, UTF-8 without a byte-order
                // mark, so a failed write leaves the existing file in place.
                File.WriteAllText(tmp, root.ToString(Formatting.Indented), new UTF8Encoding(false));
                // File.Move does not overwrite, so the old file is deleted before the temp file
                // takes its name.
                if (File.Exists(path)) File.Delete(path);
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
