/*
 * Keeps the user's saved palettes as indented JSON in the roaming application-data folder using
 * Newtonsoft.Json. Each entry has an id, a name, a UTC timestamp and hex color lists. Add checks
 * the name and colors, reloads the library, replaces any entry with the same name, inserts the new
 * entry at the front and saves. Remove deletes by id and saves only when something matched. Every
 * change is a full read, modify and write of the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// 用户常用色卡库（JSON 持久化）。
    /// 存储在 ApplicationData\ALVOFEN-LORVARA\color-scheme-user-library.json
    /// </summary>
    internal sealed class ColorSchemeUserPaletteEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Filled by Add as a UTC timestamp in the round-trip "o" format.
        /// </summary>
        [JsonProperty("savedAt")]
        public string SavedAt { get; set; }

        /// <summary>#RRGGBB</summary>
        [JsonProperty("discreteHex")]
        public List<string> DiscreteHex { get; set; } = new List<string>();

        /// <summary>连续色带预览（可选）</summary>
        [JsonProperty("mapHex")]
        public List<string> MapHex { get; set; } = new List<string>();
    }

    internal sealed class ColorSchemeUserLibraryFile
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("palettes")]
        public List<ColorSchemeUserPaletteEntry> Palettes { get; set; }
            = new List<ColorSchemeUserPaletteEntry>();
    }

    internal static class ColorSchemeUserLibraryStore
    {
        private const int CurrentSchemaVersion = 1;
        /// <summary>
        /// This limit is checked only in Add, and saving under a name that already exists does not
        /// count against it.
        /// </summary>
        private const int MaxPalettes = 50;

        public static string GetPath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(folder, "color-scheme-user-library.json");
        }

        public static ColorSchemeUserLibraryFile Load()
        {
            return Load(false);
        }

        /// <summary>
        /// When throwOnReadError is true, the exception filter lets read and parse errors
        /// propagate. A missing file still gives an empty library.
        /// </summary>
        private static ColorSchemeUserLibraryFile Load(bool throwOnReadError)
        {
            string path = GetPath();
            if (!File.Exists(path))
            {
                return new ColorSchemeUserLibraryFile();
            }

            try
            {
                string json = File.ReadAllText(path);
                ColorSchemeUserLibraryFile file = JsonConvert.DeserializeObject<ColorSchemeUserLibraryFile>(json);
                // A file whose content deserializes to null, such as the literal null, or that has
                // no palettes array, is treated as an empty library.
                if (file?.Palettes == null)
                {
                    return new ColorSchemeUserLibraryFile();
                }

                // Whatever version was stored is replaced in memory with the current one.
                file.SchemaVersion = CurrentSchemaVersion;
                return file;
            }
            catch when (!throwOnReadError)
            {
                return new ColorSchemeUserLibraryFile();
            }
        }

        public static void Save(ColorSchemeUserLibraryFile file)
        {
            string path = GetPath();
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            ColorSchemeUserLibraryFile payload = file ?? new ColorSchemeUserLibraryFile();
            payload.SchemaVersion = CurrentSchemaVersion;
            // A null list is replaced so the file always contains a "palettes" array.
            if (payload.Palettes == null)
            {
                payload.Palettes = new List<ColorSchemeUserPaletteEntry>();
            }

            string json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>将当前自定义 discrete 保存为一套新色卡，返回新条目。</summary>
        public static ColorSchemeUserPaletteEntry Add(string name, IList<string> discrete, IList<string> mapHex = null)
        {
            // The name is trimmed first, so a name made only of whitespace is rejected as empty.
            name = (name ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("色卡名称不能为空。");
            }

            if (discrete == null || discrete.Count == 0)
            {
                throw new ArgumentException("色卡至少需要 1 色。");
            }

            // Loading with throwing enabled means an unreadable file makes Add fail. Otherwise Add
            // would save a library that contains only the new entry.
            ColorSchemeUserLibraryFile file = Load(true);
            // At 50 entries a new name throws, but a name matching an existing entry
            // case-insensitively is allowed because that entry is replaced.
            if (file.Palettes.Count >= MaxPalettes)
            {
                // 同名覆盖不算超量
                if (file.Palettes.FirstOrDefault(p => string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.CurrentCulture, "常用色卡库已满（最多 {0} 套），请先删除旧色卡。", MaxPalettes));
                }
            }

            List<string> normalized = new List<string>();
            foreach (string h in discrete)
            {
                string hex = ColorSchemeColorUtils.NormalizeHex(h);
                // Colors that normalize to blank are dropped. Duplicates, compared
                // case-insensitively, keep only their first occurrence, in input order.
                if (string.IsNullOrWhiteSpace(hex))
                {
                    continue;
                }

                if (!normalized.Contains(hex, StringComparer.OrdinalIgnoreCase))
                {
                    normalized.Add(hex);
                }
            }

            if (normalized.Count == 0)
            {
                throw new ArgumentException("色卡至少需要 1 个有效颜色。");
            }

            List<string> mapNorm = null;
            // A map is kept only if at least two inputs are given. Invalid inputs are dropped
            // afterwards, so the saved map can end up shorter than two.
            if (mapHex != null && mapHex.Count >= 2)
            {
                mapNorm = new List<string>();
                foreach (string h in mapHex)
                {
                    string hex = ColorSchemeColorUtils.NormalizeHex(h);
                    if (!string.IsNullOrWhiteSpace(hex))
                    {
                        mapNorm.Add(hex);
                    }
                }
            }

            // 同名替换旧条目
            file.Palettes.RemoveAll(p => string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase));

            ColorSchemeUserPaletteEntry entry = new ColorSchemeUserPaletteEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                DiscreteHex = normalized,
                MapHex = mapNorm ?? new List<string>(),
                SavedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };

            // New entries go to the front, so the list is ordered newest first.
            file.Palettes.Insert(0, entry);
            Save(file);
            return entry;
        }

        public static bool Remove(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            // This uses the non-throwing load, so an unreadable file reads as empty, nothing
            // matches, and the method returns false without saving.
            ColorSchemeUserLibraryFile file = Load();
            // Ids are compared case-insensitively, and every matching entry is removed.
            int removed = file.Palettes.RemoveAll(p =>
                string.Equals(p?.Id, id, StringComparison.OrdinalIgnoreCase));
            if (removed <= 0)
            {
                return false;
            }

            Save(file);
            return true;
        }
    }
}
