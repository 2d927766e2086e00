/*
 * Manages the arrow library's categories and the filtering of its entries. Entry counts come first
 * from the in-process cache `_cacheByCategory`, which is read under `Sync`, then from the on-disk
 * index. Creating or renaming a category rewrites the list through
 * `LoadCategories`/`SaveCategories` and nulls `_categories` so it reloads. Tag edits open the
 * category pptx through PowerPoint automation, save it and call `InvalidateCache`. Favorite and
 * recent keys are turned back into entries by listing each referenced category once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Office.Interop.PowerPoint;
using System.Windows.Forms;

namespace EVNERIA.Services
{
    /// <summary>
    /// 「箭头库」：分类预置 pptx + 用户箭头库 pptx；合并为带图缩略列表（见 <see cref="SchematicArrowLibraryEntry"/>）。
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// 统计某分类中「箭头/节点」库 pptx 内的组合素材数量。
        /// 若命中进程内缓存则返回缓存条数；否则读取缓存文件中的清单条数（不加载素材）。
        /// 若无任何缓存则返回 -1（由 UI 显示「已配置」）。
        /// </summary>
        public static int CountEntries(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId)
        {
            // Any exception, from path resolution or from reading the index, returns 0, the same
            // value as a missing file.
            try
            {
                string path = ResolveCategoryPath(categoryId);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;

                // The shared cache is read under `Sync`, and the lock is released before any file
                // access.
                lock (Sync)
                {
                    if (_cacheByCategory != null && _cacheByCategory.TryGetValue(categoryId, out var cached) && cached != null)
                        return cached.Count;
                }

                // The index file is consulted only when no in-memory list exists, so the count
                // comes without opening the presentation.
                var fromIndex = TryLoadIndex(categoryId, path);
                if (fromIndex != null) return fromIndex.Count;

                return -1;
            }
            catch { return 0; }
        }

        public static void OpenLibraryFolder()
        {
            string root = ResolveUserLibraryRoot();
            Directory.CreateDirectory(root);
            // The root is created first so the shell never opens a missing folder;
            // `UseShellExecute` hands the directory path to the shell.
            Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
        }

        /// <summary>新建自定义分类（每个分类对应 UserLibrary 目录下一个独立 pptx）。</summary>
        public static SchematicAssetCategory AddCustomCategory(Microsoft.Office.Interop.PowerPoint.Application app, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("请输入分类名称。", nameof(displayName));
            displayName = displayName.Trim();

            // The id is "c_" plus the first 8 of the 32 hex digits of a GUID in "N" format, for
            // example "c_3f9a1b2c". The file name derives from it, so each category gets its own
            // file.
            string id = "c_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string fileName = id + ".pptx";
            var cat = new SchematicAssetCategory { Id = id, DisplayName = displayName, FileName = fileName, IsBuiltin = false };

            EnsureUserLibrary(app);
            string path = Path.Combine(ResolveUserLibraryRoot(), fileName);
            // The pptx is created before the category list is saved, so if file creation throws,
            // the list stays unchanged.
            CreateEmptyLibraryFile(app, path);

            var categories = LoadCategories().ToList();
            categories.Add(cat);
            SaveCategories(categories);
            // Nulling `_categories` makes the next `Categories` read reload the just-saved list.
            _categories = null;
            return cat;
        }

        public static bool RenameCategory(string categoryId, string newDisplayName)
        {
            if (string.IsNullOrWhiteSpace(categoryId) || string.IsNullOrWhiteSpace(newDisplayName)) return false;
            var categories = LoadCategories().ToList();
            bool changed = false;
            for (int i = 0; i < categories.Count; i++)
            {
                // Ids are matched ignoring case, and only the first match is renamed before the
                // loop stops.
                if (!string.Equals(categories[i].Id, categoryId, StringComparison.OrdinalIgnoreCase)) continue;
                categories[i].DisplayName = newDisplayName.Trim();
                changed = true;
                break;
            }
            if (!changed) return false;
            SaveCategories(categories);
            _categories = null;
            return true;
        }



        /// <summary>按文件名/搜索串过滤缩略项（不区分大小写）。</summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> FilterEntries(
            IReadOnlyList<SchematicArrowLibraryEntry> entries,
            string keyword)
        {
            // Null input yields an empty array; a non-null empty list is returned as the same
            // instance.
            if (entries == null || entries.Count == 0) return entries ?? Array.Empty<SchematicArrowLibraryEntry>();
            if (string.IsNullOrWhiteSpace(keyword)) return entries;
            // The keyword is trimmed, and an entry matches if any of the three fields contains it.
            // For example, "arr" matches a `DisplayName` of "Arrow-1".
            string k = keyword.Trim();
            var list = new List<SchematicArrowLibraryEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if ((e.DisplayName != null && e.DisplayName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (e.CustomTitle != null && e.CustomTitle.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (e.TagsCsv != null && e.TagsCsv.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>按标签筛选（完全匹配或包含均可）。</summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> FilterByTag(
            IReadOnlyList<SchematicArrowLibraryEntry> entries,
            string tagFilter)
        {
            // A blank filter returns the input unchanged rather than an empty result.
            if (entries == null || entries.Count == 0 || string.IsNullOrWhiteSpace(tagFilter))
                return entries ?? Array.Empty<SchematicArrowLibraryEntry>();
            string tag = tagFilter.Trim();
            var list = new List<SchematicArrowLibraryEntry>();
            foreach (var e in entries)
            {
                if (string.IsNullOrWhiteSpace(e.TagsCsv)) continue;
                // Tags are split on ASCII and full-width commas and semicolons. A part matches
                // when it contains the filter, so "flow" selects an entry tagged "workflow".
                if (e.TagsCsv.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(p => string.Equals(p.Trim(), tag, StringComparison.OrdinalIgnoreCase)
                              || p.Trim().IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    list.Add(e);
                }
            }
            return list;
        }

        public static IReadOnlyList<string> CollectAllTags(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The case-insensitive set keeps only the first spelling seen, so "Flow" and "flow"
            // yield one tag.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in Categories)
            {
                // A category that throws is skipped, and tags from the other categories are still
                // collected.
                try
                {
                    foreach (var e in ListEntries(app, cat.Id, ensureThumbnails: false))
                    {
                        if (string.IsNullOrWhiteSpace(e.TagsCsv)) continue;
                        foreach (var part in e.TagsCsv.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string p = part.Trim();
                            if (p.Length > 0) set.Add(p);
                        }
                    }
                }
                catch { }
            }
            // The result is sorted by current-culture order, ignoring case.
            return set.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>写入组合形状的标签，并写入该库 pptx。</summary>
        public static bool SetAssetTags(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, int shapeIndex, string tagsCsv)
        {
            // `shapeIndex` is 1-based, as PowerPoint's `Shapes` collection is.
            if (app == null || shapeIndex < 1) return false;
            EnsureUserLibrary(app);
            string path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path)) return false;
            object libObj = null;
            try
            {
                // The arguments are `ReadOnly`, `Untitled` and `WithWindow`, all false, so the
                // file opens writable with no window. The finally block closes it whether the
                // write succeeds or fails.
                libObj = ((dynamic)app).Presentations.Open(path, 0, 0, 0);
                // Only the first slide is addressed; the assets are read from there.
                var slide = ((dynamic)libObj).Slides[1];
                var shape = slide.Shapes[shapeIndex];
                TryWriteAssetTags(shape, NormalizeTagsCsv(tagsCsv));
                ((dynamic)libObj).Save();
                // The cache is cleared after the save so the next listing rereads the new tags.
                InvalidateCache(categoryId);
                return true;
            }
            catch { return false; }
            finally { TryClose(libObj); }
        }

        /// <summary>从收藏或最近使用 ID 恢复完整条目（用于「收藏」「最近使用」分类）。</summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> ListUsageEntries(
            Microsoft.Office.Interop.PowerPoint.Application app,
            string virtualCategoryId)
        {
            IReadOnlyList<string> keys;
            // Only the two virtual ids are recognized, and any other id yields an empty array.
            // Recent keys are capped at 48.
            if (string.Equals(virtualCategoryId, "__favorites__", StringComparison.OrdinalIgnoreCase))
                keys = SchematicAssetUsageStore.ListFavoriteKeys();
            else if (string.Equals(virtualCategoryId, "__recent__", StringComparison.OrdinalIgnoreCase))
                keys = SchematicAssetUsageStore.ListRecentKeys(48);
            else
                return new SchematicArrowLibraryEntry[0];

            var list = new List<SchematicArrowLibraryEntry>();
            // This per-call map lists each category at most once, even when many keys point into
            // it.
            var cache = new Dictionary<string, IReadOnlyList<SchematicArrowLibraryEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
            {
                // Keys that fail to parse are dropped silently.
                if (!SchematicAssetUsageStore.TryParseKey(key, out var catId, out var shapeIndex)) continue;
                if (!cache.TryGetValue(catId, out var fromLib))
                {
                    fromLib = ListEntries(app, catId, ensureThumbnails: false);
                    cache[catId] = fromLib;
                }
                // Entries are matched by shape index. When no entry has that index, a placeholder
                // carrying the category id and index is added instead, so the favorite or recent
                // item stays visible.
                var hit = fromLib.FirstOrDefault(e => e.ShapeIndex == shapeIndex);
                if (hit != null) list.Add(hit);
                else
                    list.Add(new SchematicArrowLibraryEntry
                    {
                        CategoryId = catId,
                        ShapeIndex = shapeIndex,
                        DisplayName = "素材 #" + shapeIndex + "（请重建预览）",
                        CustomTitle = null
                    });
            }
            return list;
        }

        /// <summary>
        /// The public wrappers cast to `dynamic` so the private helpers bind late against the COM
        /// shape object.
        /// </summary>
        public static string TryReadAssetTitlePublic(object shape) => TryReadAssetTitle((dynamic)shape);

        public static string TryReadAssetTagsPublic(object shape) => TryReadAssetTags((dynamic)shape);

        public static void TryCloseWithoutSavePublic(object libObj) => TryCloseWithoutSave(libObj);

        /// <summary>
        /// The input is split on the same separators, trimmed, deduplicated ignoring case, capped
        /// at 24 tags and joined with ASCII commas. For example, " a，b; A ;; c" becomes "a,b,c",
        /// and input with no tags gives null.
        /// </summary>
        private static string NormalizeTagsCsv(string tagsCsv)
        {
            if (string.IsNullOrWhiteSpace(tagsCsv)) return null;
            var parts = tagsCsv.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList();
            return parts.Count == 0 ? null : string.Join(",", parts);
        }
    }
}
