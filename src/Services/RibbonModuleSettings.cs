/*
 * Holds per-group ribbon visibility flags and stores them as JSON under the roaming
 * application-data folder, using a separate file name when OfficeHostRuntime.IsWps is true.
 * RibbonModuleSettings treats any group missing from its dictionary as visible, and Normalize
 * writes an explicit entry for every configurable id. RibbonModuleSettingsStore keeps one cached
 * instance: Load reads the file once, and later calls return normalized copies of the cache. Save
 * replaces the cache before writing, so new values apply even if the write fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>
    /// Ribbon 功能模块显示配置。
    /// 未配置的模块默认显示；取消全选时全部隐藏。
    /// </summary>
    internal sealed class RibbonModuleSettings
    {
        /// <summary>
        /// Keys are group ids compared case-sensitively; an id with no entry here counts as
        /// visible.
        /// </summary>
        public Dictionary<string, bool> VisibleByGroupId { get; set; } =
            new Dictionary<string, bool>(System.StringComparer.Ordinal);

        /// <summary>
        /// Works on a copy and leaves this instance's entries untouched; ids unknown to the catalog
        /// are kept. For example, {grpJournal: false} becomes grpJournal false plus true for every
        /// other configurable id.
        /// </summary>
        internal RibbonModuleSettings Normalize()
        {
            EnsureDictionary();
            var result = Clone();
            foreach (string id in RibbonModuleIds.AllInDisplayOrder)
            {
                if (!result.VisibleByGroupId.ContainsKey(id))
                {
                    result.VisibleByGroupId[id] = true;
                }
            }

            return result;
        }

        internal RibbonModuleSettings Clone()
        {
            EnsureDictionary();
            return new RibbonModuleSettings
            {
                VisibleByGroupId = new Dictionary<string, bool>(VisibleByGroupId, System.StringComparer.Ordinal)
            };
        }

        /// <summary>
        /// Null or empty ids, and ids with no entry, report true, which matches the show-by-default
        /// rule.
        /// </summary>
        internal bool IsVisible(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                return true;
            }

            EnsureDictionary();
            return VisibleByGroupId.TryGetValue(groupId, out bool visible) ? visible : true;
        }

        /// <summary>仅更新指定模块。</summary>
        internal void SetVisible(string groupId, bool visible)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                return;
            }

            EnsureDictionary();
            VisibleByGroupId[groupId] = visible;
        }

        /// <summary>
        /// Checks only configurable main-group ids, so satellite entries never make this true.
        /// </summary>
        internal bool HasAnyModuleVisible()
        {
            return RibbonModuleIds.AllInDisplayOrder.Any(id => IsVisible(id));
        }

        internal void SetAllVisible(bool visible)
        {
            foreach (string id in RibbonModuleIds.AllInDisplayOrder)
            {
                VisibleByGroupId[id] = visible;
            }
        }

        /// <summary>
        /// Clearing restores the defaults because IsVisible treats every missing id as visible.
        /// </summary>
        internal void ResetToDefaults()
        {
            EnsureDictionary();
            VisibleByGroupId.Clear();
        }

        private void EnsureDictionary()
        {
            if (VisibleByGroupId == null)
            {
                VisibleByGroupId = new Dictionary<string, bool>(System.StringComparer.Ordinal);
            }
        }
    }

    internal static class RibbonModuleSettingsStore
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static RibbonModuleSettings _cached;

        internal static string GetPath()
        {
            string fileName = OfficeHostRuntime.IsWps
                ? "ribbon-module-settings-wps.json"
                : "ribbon-module-settings.json";
            string directory = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(directory, fileName);
        }

        internal static RibbonModuleSettings Load()
        {
            if (_cached != null)
            {
                // Returns a normalized copy so that callers who edit the result do not change the
                // cache.
                return _cached.Normalize();
            }

            string path = GetPath();
            if (!File.Exists(path))
            {
                _cached = CreateDefault();
                return _cached;
            }

            // A file holding JSON null, or one that fails to read or deserialize, falls back to
            // the defaults.
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                _cached = JsonConvert.DeserializeObject<RibbonModuleSettings>(json) ?? CreateDefault();
            }
            catch
            {
                _cached = CreateDefault();
            }

            return _cached.Normalize();
        }

        internal static void Save(RibbonModuleSettings settings)
        {
            // The cache is set before the write so the new values apply to this session even when
            // saving fails; a null argument stores the defaults.
            _cached = settings?.Normalize() ?? CreateDefault();
            try
            {
                string directory = Path.GetDirectoryName(GetPath());
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(GetPath(), JsonConvert.SerializeObject(_cached, Json), Encoding.UTF8);
            }
            catch
            {
                // 持久化失败不影响当次 Ribbon 刷新
            }
        }

        /// <summary>
        /// Forces the next Load to read the file again.
        /// </summary>
        internal static void ResetCache()
        {
            _cached = null;
        }

        private static RibbonModuleSettings CreateDefault()
        {
            return new RibbonModuleSettings().Normalize();
        }
    }
}
