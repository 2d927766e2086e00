/*
 * Keeps a library of 3D material entries in one JSON file and offers query, edit, import/export,
 * and PowerPoint capture/apply operations on it. Every operation reads the file again from
 * GetPath. Each mutating operation holds Sync, loads through LoadOrCreateSeeded, changes the entry
 * list in memory, and writes the whole file back through WriteFile. LoadOrCreateSeeded merges
 * built-in entries built from Shape3DMaterialService.Recipes whenever the file is missing,
 * unseeded, empty, or carries a different library version string, so even a plain read can rewrite
 * the file on disk. Entries handed out from the stored list are clones, so edits to them reach
 * disk only through SaveEntry or the other mutators.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DSceneMaterialLibraryStore
    {
        /// <summary>
        /// Stamped onto every file by WriteFileToPath and CreateEmptyFile, so a loaded file with an
        /// older schema number is upgraded on its next write.
        /// </summary>
        private const int CurrentSchemaVersion = 3;

        /// <summary>
        /// Compared with an entry's PresetLighting in EnsureDistinctBuiltInPreviews; either this
        /// value or LightRigBrightRoom selects the neon variant of the suggested preview fill.
        /// </summary>
        private const int LightRigGlow = 26;
        private const int LightRigBrightRoom = 27;

        /// <summary>
        /// Sentinel category keys understood by Query and CountInCategory and compared ignoring
        /// case. A null or blank key behaves like VirtualAll, and VirtualFavorites filters on the
        /// Favorite flag instead of Category.
        /// </summary>
        internal const string VirtualAll = "__all__";
        internal const string VirtualFavorites = "__fav__";

        /// <summary>
        /// When set to a non-blank path, it redirects every load and write in this class away from
        /// the settings-based library location.
        /// </summary>
        internal static string OverrideLibraryPath { get; set; }

        /// <summary>
        /// Serializes the load-modify-write sequences inside this process so two mutators cannot
        /// overwrite each other's changes; it does not coordinate with other processes touching the
        /// same file.
        /// </summary>
        private static readonly object Sync = new object();

        internal static string GetPath()
        {
            if (!string.IsNullOrWhiteSpace(OverrideLibraryPath))
                return OverrideLibraryPath;

            return MaterialLibrarySettingsStore.GetLibraryJsonPath();
        }

        /// <summary>
        /// Copies the library JSON and the thumbnail and texture folders into newRoot and leaves
        /// oldRoot in place. Passing the same folder twice throws before anything is created. The
        /// returned text is a user-facing message that includes the new root.
        /// </summary>
        internal static string MigrateLibraryRoot(string oldRoot, string newRoot)
        {
            if (LibraryRootPathHelper.IsSamePath(oldRoot, newRoot))
                throw new InvalidOperationException("新目录与当前库相同。");

            Directory.CreateDirectory(newRoot);
            LibraryRootPathHelper.CopyFileIfExists(
                Path.Combine(oldRoot, "shape-3d-material-library.json"),
                Path.Combine(newRoot, "shape-3d-material-library.json"));
            LibraryRootPathHelper.CopyDirectoryIfExists(
                Path.Combine(oldRoot, "material-thumbs"),
                Path.Combine(newRoot, "material-thumbs"));
            LibraryRootPathHelper.CopyDirectoryIfExists(
                Path.Combine(oldRoot, "material-textures"),
                Path.Combine(newRoot, "material-textures"));
            return "已迁移材质库到：" + newRoot;
        }

        /// <summary>
        /// Loads, and seeds if needed, under the lock and returns deep copies. Mutating a returned
        /// entry therefore never changes the stored library.
        /// </summary>
        internal static IList<Shape3DSceneMaterialEntry> LoadEntries()
        {
            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                return file.Entries.Select(e => e.Clone()).ToList();
            }
        }

        /// <summary>
        /// Convenience overload: a single tag with any-match semantics.
        /// </summary>
        internal static IList<Shape3DSceneMaterialEntry> Query(string categoryKey = null, string search = null, string tag = null)
            => Query(categoryKey, search, tag, null, false);

        /// <summary>
        /// Filters run in this order: category (or favorites), tags, then free-text search,
        /// followed by sorting. Only the load happens under the lock, so the result is a snapshot
        /// and can be stale if another caller writes afterwards.
        /// </summary>
        internal static IList<Shape3DSceneMaterialEntry> Query(string categoryKey, string search, string tag,
            IList<string> tags, bool matchAllTags)
        {
            IEnumerable<Shape3DSceneMaterialEntry> query = LoadEntries();

            if (string.Equals(categoryKey, VirtualFavorites, StringComparison.OrdinalIgnoreCase))
                query = query.Where(e => e.Favorite);
            else if (!string.IsNullOrWhiteSpace(categoryKey) &&
                     !string.Equals(categoryKey, VirtualAll, StringComparison.OrdinalIgnoreCase))
                query = query.Where(e => string.Equals(e.Category, categoryKey, StringComparison.OrdinalIgnoreCase));

            // Blank tags are dropped, the rest are trimmed and de-duplicated ignoring case. For
            // example, [" Glass", "glass", ""] becomes ["Glass"].
            var tagList = (tags ?? Array.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The single tag argument is used only when the tags list yields nothing, so a
            // non-empty tags list overrides tag.
            if (tagList.Count == 0 && !string.IsNullOrWhiteSpace(tag))
                tagList.Add(tag.Trim());

            if (tagList.Count > 0)
            {
                // With matchAllTags, an entry needs every requested tag; otherwise one shared tag
                // is enough. Example: requested [metal, glass] and an entry tagged [metal] is kept
                // only when matchAllTags is false.
                if (matchAllTags)
                {
                    query = query.Where(e =>
                    {
                        var have = e.GetTags();
                        return tagList.All(need => have.Any(h => string.Equals(h, need, StringComparison.OrdinalIgnoreCase)));
                    });
                }
                else
                {
                    query = query.Where(e =>
                    {
                        var have = e.GetTags();
                        return tagList.Any(need => have.Any(h => string.Equals(h, need, StringComparison.OrdinalIgnoreCase)));
                    });
                }
            }

            // Search is a case-insensitive substring match in the current culture over name, raw
            // tag CSV, notes, and category. A key such as "gla" therefore also matches an entry
            // tagged "glass".
            if (!string.IsNullOrWhiteSpace(search))
            {
                string key = search.Trim();
                query = query.Where(e =>
                    (e.Name != null && e.Name.IndexOf(key, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
                    (e.TagsCsv != null && e.TagsCsv.IndexOf(key, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
                    (e.Notes != null && e.Notes.IndexOf(key, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
                    (e.Category != null && e.Category.IndexOf(key, StringComparison.CurrentCultureIgnoreCase) >= 0));
            }

            // Favorites come first, then entries are ordered by category and then by name, both
            // ignoring case.
            return query
                .OrderByDescending(e => e.Favorite)
                .ThenBy(e => e.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Distinct non-blank categories ignoring case; the spelling of the first entry that
        /// carries a category is the one kept.
        /// </summary>
        internal static IList<string> ListCategories()
        {
            return LoadEntries()
                .Select(e => e.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses the same sentinel rules as Query, but compares categories ordinally ignoring case
        /// and applies no tag or search filter.
        /// </summary>
        internal static int CountInCategory(string categoryKey)
        {
            var all = LoadEntries();
            if (string.IsNullOrWhiteSpace(categoryKey) ||
                string.Equals(categoryKey, VirtualAll, StringComparison.OrdinalIgnoreCase))
                return all.Count;
            if (string.Equals(categoryKey, VirtualFavorites, StringComparison.OrdinalIgnoreCase))
                return all.Count(e => e.Favorite);
            return all.Count(e => string.Equals(e.Category, categoryKey, StringComparison.OrdinalIgnoreCase));
        }

        internal static IList<string> ListTags()
        {
            return LoadEntries()
                .SelectMany(e => e.GetTags())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Groups trimmed tags ordinally ignoring case and keeps the first spelling seen. Example:
        /// tags Glass, glass, metal give (Glass, 2) and (metal, 1). Results are sorted by count
        /// descending, then by tag.
        /// </summary>
        internal static IList<MaterialTagStat> CollectTagStats()
        {
            return LoadEntries()
                .SelectMany(e => e.GetTags())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                .Select(g => new MaterialTagStat(g.First(), g.Count()))
                .OrderByDescending(s => s.Count)
                .ThenBy(s => s.Tag, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A blank category falls back to a fixed default category; otherwise the trimmed value is
        /// stored. Throws when the id is blank or not found, and returns a clone of the updated
        /// entry.
        /// </summary>
        internal static Shape3DSceneMaterialEntry SetEntryCategory(string id, string category)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("条目无效。", nameof(id));

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (idx < 0)
                    throw new InvalidOperationException("未找到材质条目。");

                file.Entries[idx].Category = string.IsNullOrWhiteSpace(category) ? "用户" : category.Trim();
                file.Entries[idx].UpdatedUtc = DateTime.UtcNow.ToString("o");
                file.Entries[idx].Normalize();
                WriteFile(file);
                return file.Entries[idx].Clone();
            }
        }

        /// <summary>
        /// The copy keeps category, tags, and appearance, but gets a fresh Guid id, a name suffix,
        /// and cleared BuiltIn and Favorite flags. It is appended to the list, so a duplicated
        /// built-in is never touched by later reseeding.
        /// </summary>
        internal static Shape3DSceneMaterialEntry DuplicateEntry(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("条目无效。", nameof(id));

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (idx < 0)
                    throw new InvalidOperationException("未找到材质条目。");

                Shape3DSceneMaterialEntry copy = file.Entries[idx].Clone();
                copy.Id = Guid.NewGuid().ToString("N");
                copy.Name = (copy.Name ?? "材质") + " 副本";
                copy.BuiltIn = false;
                copy.Favorite = false;
                copy.UpdatedUtc = DateTime.UtcNow.ToString("o");
                copy.Normalize();
                file.Entries.Add(copy);
                WriteFile(file);
                return copy.Clone();
            }
        }

        /// <summary>
        /// Stores the CSV as given (null becomes empty). Normalize then runs on the entry, so any
        /// tag cleanup it performs applies before the write.
        /// </summary>
        internal static Shape3DSceneMaterialEntry SetEntryTags(string id, string tagsCsv)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("条目无效。", nameof(id));

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (idx < 0)
                    throw new InvalidOperationException("未找到材质条目。");

                file.Entries[idx].TagsCsv = tagsCsv ?? string.Empty;
                file.Entries[idx].UpdatedUtc = DateTime.UtcNow.ToString("o");
                file.Entries[idx].Normalize();
                WriteFile(file);
                return file.Entries[idx].Clone();
            }
        }

        /// <summary>
        /// Returns null for a blank or unknown id rather than throwing; the full library is loaded
        /// on every call.
        /// </summary>
        internal static Shape3DSceneMaterialEntry TryGetById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return LoadEntries().FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));
        }

        /// <summary>新建或按 Id / 名称+分类更新条目。</summary>
        internal static Shape3DSceneMaterialEntry SaveEntry(Shape3DSceneMaterialEntry entry)
        {
            // The passed entry is modified in place (normalized, timestamped, and possibly given a
            // different Id and BuiltIn flag), and the stored and returned objects are separate
            // clones of it.
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                entry.Normalize();
                entry.UpdatedUtc = DateTime.UtcNow.ToString("o");

                int matchIdx = -1;
                // Id match wins. The stored BuiltIn flag is kept so a caller cannot clear or set
                // it, and Favorite is OR-ed so a save never removes a favorite.
                if (!string.IsNullOrWhiteSpace(entry.Id))
                    matchIdx = file.Entries.FindIndex(e => string.Equals(e.Id, entry.Id, StringComparison.Ordinal));

                if (matchIdx >= 0)
                {
                    entry.BuiltIn = file.Entries[matchIdx].BuiltIn;
                    entry.Id = file.Entries[matchIdx].Id;
                    entry.Favorite = entry.Favorite || file.Entries[matchIdx].Favorite;
                    file.Entries[matchIdx] = entry.Clone();
                }
                else
                {
                    // Without an id match, an entry with the same trimmed name (ignoring case) and
                    // the same category (ignoring case, untrimmed) is overwritten and keeps its Id
                    // and BuiltIn flag. In this branch Favorite comes from the incoming entry
                    // alone.
                    string nameKey = entry.Name.Trim();
                    int sameNameIdx = file.Entries.FindIndex(e =>
                        string.Equals((e.Name ?? string.Empty).Trim(), nameKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(e.Category ?? string.Empty, entry.Category ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    if (sameNameIdx >= 0)
                    {
                        entry.Id = file.Entries[sameNameIdx].Id;
                        entry.BuiltIn = file.Entries[sameNameIdx].BuiltIn;
                        file.Entries[sameNameIdx] = entry.Clone();
                    }
                    else
                    {
                        // No match at all: append, assigning a Guid id only when the caller
                        // supplied none, so an imported id is preserved.
                        if (string.IsNullOrWhiteSpace(entry.Id))
                            entry.Id = Guid.NewGuid().ToString("N");
                        file.Entries.Add(entry.Clone());
                    }
                }

                WriteFile(file);
                return entry.Clone();
            }
        }

        /// <summary>
        /// Throws when the id or the new name is blank, or when the id is not found; the stored
        /// name is trimmed.
        /// </summary>
        internal static Shape3DSceneMaterialEntry RenameEntry(string id, string newName)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("条目无效。", nameof(id));
            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentException("名称不能为空。", nameof(newName));

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (idx < 0)
                    throw new InvalidOperationException("未找到材质条目。");

                file.Entries[idx].Name = newName.Trim();
                file.Entries[idx].UpdatedUtc = DateTime.UtcNow.ToString("o");
                file.Entries[idx].Normalize();
                WriteFile(file);
                return file.Entries[idx].Clone();
            }
        }

        /// <summary>
        /// Builds an entry from panel settings and routes it through SaveEntry, so a name and
        /// category that already exist overwrite the older entry instead of adding one.
        /// </summary>
        internal static Shape3DSceneMaterialEntry SaveFromSettings(string name, Shape3DSceneSettings settings,
            string category = null, string tagsCsv = null)
        {
            return SaveEntry(Shape3DSceneMaterialEntry.CreateFromSettings(name, settings, category, tagsCsv));
        }

        /// <summary>
        /// Picks a shape from the selection, reads its 3D material into an entry, saves it, and
        /// then renders a sphere thumbnail for the saved entry. Without a name, the shape's own
        /// name or a time-based name is used.
        /// </summary>
        internal static Shape3DSceneMaterialEntry CaptureFromSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            string name = null,
            string category = null,
            string tagsCsv = null)
        {
            var shape = TryPickCaptureShape(app);
            if (shape == null)
                throw new InvalidOperationException("请先选中一个已启用三维的形状。");

            var entry = Shape3DSceneMaterialEntry.CreateFromShape(
                shape,
                string.IsNullOrWhiteSpace(name) ? BuildDefaultCaptureName(shape) : name,
                category,
                tagsCsv);
            // A null from CreateFromShape means the shape's 3D parameters could not be read; this
            // is reported as an error instead of saving an empty entry.
            if (entry == null)
                throw new InvalidOperationException("无法读取选区三维材质参数。");

            var saved = SaveEntry(entry);
            Shape3DMaterialThumbStore.TryCaptureSphereSwatch(app, saved);
            return saved;
        }

        /// <summary>
        /// Reads the selection without saving anything; returns null when no shape can be picked.
        /// </summary>
        internal static Shape3DSceneMaterialEntry TryCaptureSelectionPreview(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var shape = TryPickCaptureShape(app);
            return shape != null ? Shape3DSceneMaterialEntry.CreateFromShape(shape) : null;
        }

        /// <summary>
        /// Looks the entry up again by id so the thumbnail is rendered from the stored parameters;
        /// returns false for a blank or unknown id or when rendering fails.
        /// </summary>
        internal static bool TryRefreshThumb(Microsoft.Office.Interop.PowerPoint.Application app, string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
                return false;
            var entry = TryGetById(entryId);
            return entry != null && Shape3DMaterialThumbStore.TryCaptureSphereSwatch(app, entry);
        }

        internal static bool TryRefreshThumbFromSelection(Microsoft.Office.Interop.PowerPoint.Application app, string entryId)
        {
            return TryRefreshThumb(app, entryId);
        }

        /// <summary>
        /// Flips the flag and reports its new value through nowFavorite; a blank or unknown id
        /// returns false and leaves nowFavorite false.
        /// </summary>
        internal static bool TryToggleFavorite(string id, out bool nowFavorite)
        {
            nowFavorite = false;
            if (string.IsNullOrWhiteSpace(id))
                return false;

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (idx < 0)
                    return false;
                file.Entries[idx].Favorite = !file.Entries[idx].Favorite;
                file.Entries[idx].UpdatedUtc = DateTime.UtcNow.ToString("o");
                nowFavorite = file.Entries[idx].Favorite;
                WriteFile(file);
                return true;
            }
        }

        /// <summary>
        /// Renames every entry whose category matches oldName ignoring case to the trimmed newName,
        /// and writes only when something changed. Example: oldName "metals" also moves entries
        /// stored under "Metals". Returns the number of entries changed.
        /// </summary>
        internal static int RenameCategory(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return 0;

            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int n = 0;
                foreach (Shape3DSceneMaterialEntry e in file.Entries)
                {
                    if (string.Equals(e.Category, oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Category = newName.Trim();
                        e.UpdatedUtc = DateTime.UtcNow.ToString("o");
                        n++;
                    }
                }

                if (n > 0)
                    WriteFile(file);
                return n;
            }
        }

        internal static bool TryDelete(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            lock (Sync)
            {
                // Uses LoadFile instead of LoadOrCreateSeeded, so deleting from a missing library
                // returns false without seeding or creating the file.
                Shape3DSceneMaterialLibraryFile file = LoadFile();
                if (file?.Entries == null)
                    return false;
                int n = file.Entries.RemoveAll(e => string.Equals(e.Id, id, StringComparison.Ordinal));
                if (n <= 0)
                    return false;
                // The thumbnail is removed only after the JSON write succeeded, so a failed write
                // leaves both the entry and its thumbnail in place.
                WriteFile(file);
                Shape3DMaterialThumbStore.TryDelete(id);
                return true;
            }
        }

        /// <summary>
        /// The return value is the number of parsed entries, not the number of new ones. With
        /// merging, entries that replaced existing ones are counted too.
        /// </summary>
        internal static int ImportFromFile(string path, bool replaceLibrary)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("未找到材质库文件。", path);

            List<Shape3DSceneMaterialEntry> imported = ParseImportFile(path);
            if (imported.Count == 0)
                throw new InvalidDataException("文件中未解析到任何材质条目。");

            lock (Sync)
            {
                // Replacing builds a file flagged as seeded but with the empty file's default
                // library version. Because that version differs from the one LoadOrCreateSeeded
                // expects, the next load merges the built-ins back in.
                if (replaceLibrary)
                {
                    var file = CreateEmptyFile();
                    file.BuiltInsSeeded = true;
                    file.Entries = imported.Select(CloneNormalized).ToList();
                    WriteFile(file);
                    return imported.Count;
                }

                // Merging goes through MergeByIdThenName, which keeps existing favorites and
                // re-sorts the list by name.
                Shape3DSceneMaterialLibraryFile current = LoadOrCreateSeeded();
                current.Entries = MergeByIdThenName(current.Entries, imported);
                WriteFile(current);
                return imported.Count;
            }
        }

        internal static void ExportLibraryToFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("路径无效。", nameof(path));

            // Exports the current library after seeding, so the written file always includes
            // built-ins.
            lock (Sync)
            {
                WriteFileToPath(LoadOrCreateSeeded(), path);
            }
        }

        internal static void ExportEntryToFile(Shape3DSceneMaterialEntry entry, string path)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("路径无效。", nameof(path));

            // Wraps one entry in a library-shaped file, so ParseImportFile reads it back through
            // its first, library-format attempt.
            var file = CreateEmptyFile();
            file.BuiltInsSeeded = true;
            file.Entries.Add(entry.Clone());
            WriteFileToPath(file, path);
        }

        internal static int ExportPack(string zipPath, IEnumerable<Shape3DSceneMaterialEntry> entries = null)
        {
            // Without an explicit list, the whole library, seeded and cloned, is packed; the count
            // comes from the pack service.
            IEnumerable<Shape3DSceneMaterialEntry> list = entries ?? LoadEntries();
            return Shape3DMaterialPackService.ExportPack(zipPath, list);
        }

        /// <summary>
        /// Mirrors ImportFromFile: pack entries either replace the library or are merged by id and
        /// then by name, and the count returned is the number of entries read from the pack.
        /// </summary>
        internal static int ImportPack(string zipPath, bool replaceLibrary)
        {
            IList<Shape3DSceneMaterialEntry> imported = Shape3DMaterialPackService.ImportPackEntries(zipPath);
            if (imported.Count == 0)
                throw new InvalidDataException("材质包中未解析到条目。");

            lock (Sync)
            {
                if (replaceLibrary)
                {
                    var file = CreateEmptyFile();
                    file.BuiltInsSeeded = true;
                    file.Entries = imported.Select(CloneNormalized).ToList();
                    WriteFile(file);
                    return imported.Count;
                }

                Shape3DSceneMaterialLibraryFile current = LoadOrCreateSeeded();
                current.Entries = MergeByIdThenName(current.Entries, imported);
                WriteFile(current);
                return imported.Count;
            }
        }

        /// <summary>
        /// Applies the entry to each leaf shape under every selected root, so grouped shapes are
        /// handled one by one. The library file is neither read nor written here.
        /// </summary>
        internal static int ApplyEntryToSelection(Microsoft.Office.Interop.PowerPoint.Application app,
            Shape3DSceneMaterialEntry entry,
            Shape3DSceneSettings panelContext)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            if (entry == null)
                throw new InvalidOperationException("请选择材质库条目。");

            var targets = Shape3DSelectionHelper.CollectTargets(app);
            if (targets == null || targets.Count == 0)
                throw new InvalidOperationException("请先选中要应用材质的形状。");

            var leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            foreach (Microsoft.Office.Interop.PowerPoint.Shape root in targets)
                Shape3DSelectionHelper.CollectLeafShapesFromRoot(root, leaves);

            // Counts only shapes the appearance writer accepted; shapes it rejects are skipped
            // silently.
            int applied = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in leaves)
            {
                if (shape != null && Shape3DMaterialAppearanceWriter.TryApply(shape, entry))
                    applied++;
            }

            // The thumbnail refresh runs only after at least one successful apply, and any
            // exception from it is swallowed so the applied count is still returned.
            if (applied > 0)
            {
                try
                {
                    Shape3DMaterialThumbStore.TryCaptureSphereSwatch(app, entry);
                }
                catch
                {
                }
            }

            return applied;
        }

        /// <summary>
        /// With clearUserEntries, the result holds built-ins only. Otherwise, user entries are
        /// kept, every built-in is dropped, and the built-ins are rebuilt, which also resets
        /// built-in favorites. Returns the number of built-ins after seeding.
        /// </summary>
        internal static int ForceReseedBuiltIns(bool clearUserEntries)
        {
            lock (Sync)
            {
                // A missing file is treated like an empty one, so this method also works before
                // any library exists.
                Shape3DSceneMaterialLibraryFile file = clearUserEntries
                    ? CreateEmptyFile()
                    : LoadFile() ?? CreateEmptyFile();

                if (clearUserEntries)
                    file.Entries.Clear();
                else
                    file.Entries.RemoveAll(e => e != null && e.BuiltIn);

                SeedBuiltIns(file);
                WriteFile(file);
                return file.Entries.Count(e => e.BuiltIn);
            }
        }

        /// <summary>为旧内置条目重算“预设底色”等显示属性并落盘。</summary>
        internal static int EnsureDistinctBuiltInPreviews()
        {
            lock (Sync)
            {
                Shape3DSceneMaterialLibraryFile file = LoadOrCreateSeeded();
                int updated = 0;
                // Only built-in entries are examined. A recipe index outside the recipe table is
                // recovered by matching preset material and lighting, and the result is clamped so
                // that even a failed lookup (for example -1) lands on recipe 0.
                Shape3DMaterialRecipe[] recipes = Shape3DMaterialService.Recipes;
                for (int i = 0; i < file.Entries.Count; i++)
                {
                    Shape3DSceneMaterialEntry e = file.Entries[i];
                    if (e == null || !e.BuiltIn)
                        continue;

                    int ri = e.MaterialPresetIndex;
                    if (ri < 0 || ri >= recipes.Length)
                        ri = Shape3DMaterialService.TryFindRecipeIndex(e.PresetMaterial, e.PresetLighting);

                    Shape3DMaterialRecipe recipe = recipes[Math.Max(0, Math.Min(recipes.Length - 1, ri))];
                    // Recipes that define their own fill colour are left alone; only entries whose
                    // recipe has no fill get a suggested preview colour.
                    if (recipe.FillOleRgb != 0)
                        continue;

                    bool neon = e.PresetLighting == LightRigBrightRoom
                        || e.PresetLighting == LightRigGlow;
                    int suggested = Shape3DMaterialSwatchRenderer.SuggestPreviewFillOle(
                        e.PresetMaterial, ri, neon);
                    float suggestedGlass = Shape3DMaterialService.GetSuggestedGlassTransparency(e.PresetMaterial);

                    // The colour is replaced only when it is zero or one of two fixed default
                    // values, so a colour a user picked is kept.
                    bool shouldUpdateColor = e.FillOleRgb == 0 || e.FillOleRgb == 4485828
                        || e.FillOleRgb == ColorTranslator.ToOle(Color.FromArgb(68, 114, 196));
                    // Transparency is raised only when the recipe suggests more than 0.05 and the
                    // entry is at or below 0.05, so an entry that is already transparent keeps its
                    // value.
                    bool shouldUpdateGlass = suggestedGlass > 0.05f && e.FillTransparency < 0.05f;

                    if (shouldUpdateColor || shouldUpdateGlass)
                    {
                        if (shouldUpdateColor)
                            e.FillOleRgb = suggested;
                        if (shouldUpdateGlass)
                            e.FillTransparency = suggestedGlass;

                        e.UpdatedUtc = DateTime.UtcNow.ToString("o");
                        file.Entries[i] = e;
                        updated++;
                    }
                }

                if (updated > 0)
                    WriteFile(file);
                return updated;
            }
        }

        /// <summary>
        /// Reseeds and writes when the file is unseeded, empty, or carries a library version string
        /// other than the one SeedBuiltIns stamps. A seeded file with a matching version is
        /// returned without a write.
        /// </summary>
        private static Shape3DSceneMaterialLibraryFile LoadOrCreateSeeded()
        {
            Shape3DSceneMaterialLibraryFile file = LoadFile() ?? CreateEmptyFile();
            if (!file.BuiltInsSeeded ||
                file.Entries == null ||
                file.Entries.Count == 0 ||
                !string.Equals(file.LibraryVersion, "lorvara-kit-2026.07", StringComparison.Ordinal))
            {
                SeedBuiltIns(file);
                WriteFile(file);
            }
            return file;
        }

        /// <summary>
        /// Rebuilds each built-in from its recipe and replaces the stored copy found by id or,
        /// failing that, by a built-in with the same name ignoring case. A recipe with no category
        /// falls into one of two fixed categories depending on IsExtendedRecipe.
        /// </summary>
        private static void SeedBuiltIns(Shape3DSceneMaterialLibraryFile file)
        {
            if (file.Entries == null)
                file.Entries = new List<Shape3DSceneMaterialEntry>();

            Shape3DMaterialRecipe[] recipes = Shape3DMaterialService.Recipes;
            var keepIds = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < recipes.Length; i++)
            {
                Shape3DMaterialRecipe recipe = recipes[i];
                string cat = !string.IsNullOrWhiteSpace(recipe.Category)
                    ? recipe.Category
                    : recipe.IsExtendedRecipe ? "科研套装" : "SCI常用";

                var builtIn = Shape3DSceneMaterialEntry.CreateFromRecipe(recipe, i, cat);
                keepIds.Add(builtIn.Id);

                int idx = file.Entries.FindIndex(e => string.Equals(e.Id, builtIn.Id, StringComparison.Ordinal));
                if (idx < 0)
                {
                    idx = file.Entries.FindIndex(e =>
                        e != null && e.BuiltIn &&
                        string.Equals(e.Name, recipe.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (idx >= 0)
                {
                    // The favorite flag survives reseeding. A custom name is carried over only
                    // when the matched entry is not built-in, which can only happen through the id
                    // match, since the name match requires BuiltIn.
                    builtIn.Favorite = file.Entries[idx].Favorite;
                    if (!string.IsNullOrWhiteSpace(file.Entries[idx].Name) &&
                        !string.Equals(file.Entries[idx].Name, builtIn.Name, StringComparison.Ordinal) &&
                        !file.Entries[idx].BuiltIn)
                    {
                        builtIn.Name = file.Entries[idx].Name;
                    }

                    file.Entries[idx] = builtIn;
                }
                else
                    file.Entries.Add(builtIn);
            }

            // Removes built-ins whose id has the builtin- prefix but no longer belongs to any
            // recipe. Built-ins with other ids and all user entries are left untouched.
            file.Entries.RemoveAll(e =>
                e != null && e.BuiltIn &&
                (e.Id ?? string.Empty).StartsWith("builtin-", StringComparison.Ordinal) &&
                !keepIds.Contains(e.Id));

            // These stamps are what stops LoadOrCreateSeeded from seeding again on the next load.
            file.BuiltInsSeeded = true;
            file.SchemaVersion = 3;
            file.LibraryVersion = "lorvara-kit-2026.07";
        }

        /// <summary>
        /// Prefers the first leaf shape with visible 3D. Otherwise it falls back to the first leaf,
        /// or to the first target when no leaves were collected. Any COM or selection error yields
        /// null.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryPickCaptureShape(
            Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                return null;
            try
            {
                var targets = Shape3DSelectionHelper.CollectTargets(app);
                if (targets == null || targets.Count == 0)
                    return null;

                var leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                foreach (Microsoft.Office.Interop.PowerPoint.Shape root in targets)
                    Shape3DSelectionHelper.CollectLeafShapesFromRoot(root, leaves);

                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in leaves)
                {
                    if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                        return shape;
                }

                return leaves.Count > 0 ? leaves[0] : targets[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the trimmed shape name after a fixed prefix. When the name is blank or cannot be
        /// read, it falls back to local time as HHmmss, for example 143005 at 14:30:05.
        /// </summary>
        private static string BuildDefaultCaptureName(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                string n = shape != null ? shape.Name : null;
                if (!string.IsNullOrWhiteSpace(n))
                    return "采集 · " + n.Trim();
            }
            catch
            {
            }

            return "采集材质 " + DateTime.Now.ToString("HHmmss");
        }

        /// <summary>
        /// Returns null only when the file does not exist. Read or parse errors propagate to the
        /// caller, so a corrupt library is never silently reseeded over.
        /// </summary>
        private static Shape3DSceneMaterialLibraryFile LoadFile()
        {
            string path = GetPath();
            if (!File.Exists(path))
                return null;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(Shape3DSceneMaterialLibraryFile));
                    var file = (Shape3DSceneMaterialLibraryFile)serializer.ReadObject(ms);
                    // A null payload or a null Entries list gives an empty unseeded file.
                    // LoadOrCreateSeeded then reseeds it and overwrites the file on disk.
                    if (file?.Entries == null)
                        return CreateEmptyFile();

                    // Entries are normalized on load and null entries are dropped. The list is
                    // then sorted by name, so on-disk order is not kept after the next write.
                    foreach (Shape3DSceneMaterialEntry e in file.Entries)
                        e?.Normalize();

                    file.Entries = file.Entries
                        .Where(e => e != null)
                        .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                    return file;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A null file is written as an empty unseeded library; the path comes from GetPath, so
        /// OverrideLibraryPath is honoured.
        /// </summary>
        private static void WriteFile(Shape3DSceneMaterialLibraryFile file)
        {
            WriteFileToPath(file ?? CreateEmptyFile(), GetPath());
        }

        private static void WriteFileToPath(Shape3DSceneMaterialLibraryFile file, string path)
        {
            // Every write stamps the current schema version and fills a blank library version with
            // the default. A non-blank library version is written unchanged.
            file.SchemaVersion = CurrentSchemaVersion;
            if (string.IsNullOrWhiteSpace(file.LibraryVersion))
                file.LibraryVersion = "3.0";

            foreach (Shape3DSceneMaterialEntry e in file.Entries ?? new List<Shape3DSceneMaterialEntry>())
                e.Normalize();

            // Missing parent folders are created. A bare file name has no directory part and is
            // written relative to the working directory.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(Shape3DSceneMaterialLibraryFile));
                serializer.WriteObject(ms, file);
                // The JSON is written as UTF-8 without a byte order mark; File.WriteAllText
                // replaces the whole file.
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// The default library version here differs from the one SeedBuiltIns stamps, so an empty
        /// file always triggers seeding in LoadOrCreateSeeded.
        /// </summary>
        private static Shape3DSceneMaterialLibraryFile CreateEmptyFile()
        {
            return new Shape3DSceneMaterialLibraryFile
            {
                SchemaVersion = CurrentSchemaVersion,
                LibraryVersion = "3.0",
                BuiltInsSeeded = false,
                Entries = new List<Shape3DSceneMaterialEntry>()
            };
        }

        /// <summary>
        /// Accepts three JSON shapes in order: a library file with entries, a single entry object,
        /// and an array of entries. Each failed attempt is swallowed, and an empty list means
        /// nothing matched.
        /// </summary>
        private static List<Shape3DSceneMaterialEntry> ParseImportFile(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
                return new List<Shape3DSceneMaterialEntry>();

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var filePayload = (Shape3DSceneMaterialLibraryFile)new DataContractJsonSerializer(
                        typeof(Shape3DSceneMaterialLibraryFile)).ReadObject(ms);
                    // A library file that parses but has no entries does not return here; it falls
                    // through to the single-entry attempt.
                    if (filePayload?.Entries != null && filePayload.Entries.Count > 0)
                        return filePayload.Entries.Where(e => e != null).Select(CloneNormalized).ToList();
                }
            }
            catch
            {
            }

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var single = (Shape3DSceneMaterialEntry)new DataContractJsonSerializer(
                        typeof(Shape3DSceneMaterialEntry)).ReadObject(ms);
                    if (single != null)
                        return new List<Shape3DSceneMaterialEntry> { CloneNormalized(single) };
                }
            }
            catch
            {
            }

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var arr = (Shape3DSceneMaterialEntry[])new DataContractJsonSerializer(
                        typeof(Shape3DSceneMaterialEntry[])).ReadObject(ms);
                    if (arr != null && arr.Length > 0)
                        return arr.Where(e => e != null).Select(CloneNormalized).ToList();
                }
            }
            catch
            {
            }

            return new List<Shape3DSceneMaterialEntry>();
        }

        /// <summary>
        /// Existing entries are indexed by id (ordinal) and by category|name (ignoring case). Each
        /// import replaces by id first, then adopts the id of a same-name entry, and otherwise is
        /// added. Favorites are OR-ed in both replacing cases.
        /// </summary>
        private static List<Shape3DSceneMaterialEntry> MergeByIdThenName(
            IList<Shape3DSceneMaterialEntry> existing,
            IList<Shape3DSceneMaterialEntry> imported)
        {
            var byId = new Dictionary<string, Shape3DSceneMaterialEntry>(StringComparer.Ordinal);
            var byName = new Dictionary<string, Shape3DSceneMaterialEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (Shape3DSceneMaterialEntry e in existing ?? new List<Shape3DSceneMaterialEntry>())
            {
                if (e == null)
                    continue;
                Shape3DSceneMaterialEntry c = e.Clone();
                byId[c.Id] = c;
                byName[NameKey(c)] = c;
            }

            foreach (Shape3DSceneMaterialEntry raw in imported ?? new List<Shape3DSceneMaterialEntry>())
            {
                if (raw == null)
                    continue;
                Shape3DSceneMaterialEntry imp = CloneNormalized(raw);
                // Example: existing id a1 named Cat|Gold, imported id a1 named Cat|Gold2. The
                // stale Cat|Gold name key is removed only when it still points at that old object,
                // and then Cat|Gold2 is indexed.
                if (byId.TryGetValue(imp.Id, out Shape3DSceneMaterialEntry old))
                {
                    imp.Favorite = old.Favorite || imp.Favorite;
                    if (byName.TryGetValue(NameKey(old), out Shape3DSceneMaterialEntry stale) && ReferenceEquals(stale, old))
                        byName.Remove(NameKey(old));
                    byId[imp.Id] = imp;
                    byName[NameKey(imp)] = imp;
                    continue;
                }

                // Example: imported id z9 named Cat|Gold while a1 is already Cat|Gold. The import
                // takes id a1 and overwrites it, so no duplicate appears.
                if (byName.TryGetValue(NameKey(imp), out Shape3DSceneMaterialEntry oldByName))
                {
                    imp.Id = oldByName.Id;
                    imp.Favorite = oldByName.Favorite || imp.Favorite;
                    byId[imp.Id] = imp;
                    byName[NameKey(imp)] = imp;
                    continue;
                }

                byId[imp.Id] = imp;
                byName[NameKey(imp)] = imp;
            }

            // Only the id map is returned, so name-index entries left behind by replaced objects
            // cannot add duplicates; the result is sorted by name.
            return byId.Values.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Both parts are trimmed before joining, so " Metal |Gold" and "Metal|Gold " give the same
        /// key.
        /// </summary>
        private static string NameKey(Shape3DSceneMaterialEntry entry)
        {
            return (entry.Category ?? string.Empty).Trim() + "|" + (entry.Name ?? string.Empty).Trim();
        }

        /// <summary>
        /// Also stamps a fresh UTC timestamp, so every imported entry looks newly updated.
        /// </summary>
        private static Shape3DSceneMaterialEntry CloneNormalized(Shape3DSceneMaterialEntry entry)
        {
            Shape3DSceneMaterialEntry c = entry.Clone();
            c.Normalize();
            c.UpdatedUtc = DateTime.UtcNow.ToString("o");
            return c;
        }
    }
}
