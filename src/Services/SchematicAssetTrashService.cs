/*
 * Keeps a recycle bin for shapes removed from the user's library presentations. MoveToTrash opens
 * a category presentation and copies each chosen shape into its own one-slide .pptx under the
 * trash root, with an optional PNG thumbnail and 3D state JSON. It records the shape in
 * trash-index.json, then deletes it and saves the category. ListEntries and AsLibraryEntries read
 * that index back, Restore imports a clip into a category and then purges it, and PermanentDelete
 * and EmptyTrash remove entries with their files. Index access is serialized on one static lock,
 * and an index that failed to load is not written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    /// <summary>
    /// One trashed shape as read from the index; the path properties are absolute, rebuilt by
    /// ParseEntry from file names stored relative to the trash root.
    /// </summary>
    public sealed class SchematicTrashEntry
    {
        public string Id { get; set; }
        public string SourceCategoryId { get; set; }
        public string DisplayName { get; set; }
        public string ClipPath { get; set; }
        public string ThumbnailPath { get; set; }
        /// <summary>
        /// Null when the shape had no exportable 3D state at deletion time.
        /// </summary>
        public string ThreeDPath { get; set; }
        public DateTime DeletedUtc { get; set; }
        public float NativeWidth { get; set; }
        public float NativeHeight { get; set; }
        public string TagsCsv { get; set; }
    }

    public static class SchematicAssetTrashService
    {
        /// <summary>
        /// Category id given to trash items when they are shown through AsLibraryEntries, so
        /// callers can tell them apart from real categories.
        /// </summary>
        public const string VirtualCategoryId = "__trash__";
        private const int SchemaVersion = 1;
        /// <summary>
        /// These mirror the Office and PowerPoint interop enum values passed through dynamic calls.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int PpLayoutBlank = 12;
        private const int PpSaveAsOpenXmlPresentation = 24;
        private const int PpShapeFormatPng = 2;
        /// <summary>
        /// Guards every index read-modify-write; Monitor locks are reentrant, so nested calls such
        /// as EmptyTrash into PermanentDelete do not deadlock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Annotation put on an index object built after a failed load; SaveIndex checks for it and
        /// skips writing.
        /// </summary>
        private static readonly object LoadFailedMarker = new object();

        public static string ResolveTrashRoot()
        {
            return Path.Combine(SchematicArrowLibrary.ResolveUserLibraryRoot(), "trash");
        }

        /// <summary>
        /// Returns entries newest first, skipping index items that lack an id or whose clip file no
        /// longer exists; such items stay in the index.
        /// </summary>
        public static IReadOnlyList<SchematicTrashEntry> ListEntries()
        {
            lock (Sync)
            {
                EnsureIndex();
                var root = LoadIndex();
                if (!(root["items"] is JArray arr) || arr.Count == 0)
                    return new SchematicTrashEntry[0];

                var list = new List<SchematicTrashEntry>(arr.Count);
                foreach (var item in arr)
                {
                    var entry = ParseEntry(item as JObject);
                    if (entry != null && File.Exists(entry.ClipPath))
                        list.Add(entry);
                }
                return list.OrderByDescending(x => x.DeletedUtc).ToList();
            }
        }

        /// <summary>
        /// ShapeIndex is the 1-based position in the newest-first list, not a slide shape index,
        /// and TrashId carries the id needed for Restore or PermanentDelete.
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> AsLibraryEntries()
        {
            return ListEntries().Select((t, i) => new SchematicArrowLibraryEntry
            {
                CategoryId = VirtualCategoryId,
                ShapeIndex = i + 1,
                DisplayName = t.DisplayName ?? "\u5df2\u5220\u9664\u7d20\u6750",
                CustomTitle = t.Id,
                ThumbnailPath = File.Exists(t.ThumbnailPath) ? t.ThumbnailPath : null,
                NativeWidth = t.NativeWidth,
                NativeHeight = t.NativeHeight,
                TagsCsv = t.TagsCsv,
                TrashId = t.Id
            }).ToList();
        }

        /// <summary>
        /// Returns how many shapes were moved; zero on null or blank arguments, no index of 1 or
        /// more, or a missing category file.
        /// </summary>
        public static int MoveToTrash(PowerPointApp app, string categoryId, IEnumerable<int> shapeIndices)
        {
            if (app == null || string.IsNullOrWhiteSpace(categoryId) || shapeIndices == null)
                return 0;

            // Descending order keeps lower indices valid while higher shapes are deleted; for
            // input {2, 5, 5, 0} this yields [5, 2], so shape 5 is removed before shape 2.
            var indices = shapeIndices.Where(i => i >= 1).Distinct().OrderByDescending(i => i).ToList();
            if (indices.Count == 0)
                return 0;

            SchematicArrowLibrary.EnsureUserLibrary(app);
            var path = SchematicArrowLibrary.ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return 0;

            dynamic presentation = null;
            var deleted = 0;
            var affectedIndices = new List<string>();
            try
            {
                dynamic target = app;
                // Opens the category file writable, titled and without a window.
                presentation = target.Presentations.Open(path, MsoFalse, MsoFalse, MsoFalse);
                var slide = presentation.Slides[1];
                var count = (int)slide.Shapes.Count;
                // Shapes live on the first slide only; the shape count is tracked locally so
                // out-of-range indices are skipped.
                Directory.CreateDirectory(ResolveTrashRoot());

                foreach (var shapeIndex in indices)
                {
                    if (shapeIndex > count)
                        continue;
                    try
                    {
                        Shape src = slide.Shapes[shapeIndex];
                        var id = Guid.NewGuid().ToString("N");
                        var clipPath = Path.Combine(ResolveTrashRoot(), id + ".pptx");
                        var thumbPath = Path.Combine(ResolveTrashRoot(), id + ".png");
                        var threeDPath = Path.Combine(ResolveTrashRoot(), id + ".3d.json");
                        // The title falls back to a generic label followed by the shape index.
                        var name = SchematicArrowLibrary.TryReadAssetTitlePublic(src) ?? ("素材 " + shapeIndex);
                        var tags = SchematicArrowLibrary.TryReadAssetTagsPublic(src);
                        // Size stays 0 when the shape's dimensions cannot be read.
                        float nw = 0f, nh = 0f;
                        try
                        {
                            nw = (float)src.Width;
                            nh = (float)src.Height;
                        }
                        catch
                        {
                        }

                        // Without a saved clip the shape is left in place and nothing is recorded
                        // for it.
                        if (!TryExportShapeClip(app, src, clipPath))
                            continue;

                        TryExportThumb(src, thumbPath);
                        TryExportThreeD(categoryId, src, threeDPath);
                        // The entry is recorded before the shape is deleted, so a clip exists in
                        // the trash before the source disappears.
                        AppendIndex(new SchematicTrashEntry
                        {
                            Id = id,
                            SourceCategoryId = categoryId,
                            DisplayName = name,
                            ClipPath = clipPath,
                            ThumbnailPath = thumbPath,
                            ThreeDPath = File.Exists(threeDPath) ? threeDPath : null,
                            DeletedUtc = DateTime.UtcNow,
                            NativeWidth = nw,
                            NativeHeight = nh,
                            TagsCsv = tags
                        });

                        // The asset id is read before Delete because the shape object is unusable
                        // afterwards; its 3D state is then dropped only if no other shape on the
                        // slide still refers to it.
                        var assetId = Schematic3DAssetStateService.ReadAssetId(src);
                        src.Delete();
                        if (!string.IsNullOrEmpty(assetId))
                            Schematic3DAssetStateService.RemoveIfUnreferenced(categoryId, assetId, (Slide)slide);
                        // Usage keys are built from the original shape index.
                        affectedIndices.Add(SchematicAssetUsageStore.MakeKey(categoryId, shapeIndex));
                        deleted++;
                        count--;
                    }
                    catch
                    {
                    }
                }

                // Saved only after at least one deletion; the finally block then closes without
                // saving again.
                if (deleted > 0)
                    presentation.Save();
            }
            catch
            {
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(presentation);
            }

            if (deleted > 0)
            {
                // Usage records, cached entries and thumbnails for the category are cleared only
                // when something was actually removed.
                SchematicAssetUsageStore.RemoveKeys(affectedIndices);
                SchematicArrowLibrary.InvalidateCache(categoryId);
                SchematicArrowLibrary.ClearCategoryThumbnails(categoryId);
            }
            return deleted;
        }

        /// <summary>
        /// Returns the number of shapes imported across all ids; ids are trimmed of blanks and
        /// deduplicated case-insensitively.
        /// </summary>
        public static int Restore(PowerPointApp app, IEnumerable<string> trashIds, string targetCategoryId = null)
        {
            if (app == null || trashIds == null)
                return 0;
            var ids = trashIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ids.Count == 0)
                return 0;

            var restored = 0;
            foreach (var id in ids)
            {
                SchematicTrashEntry entry;
                lock (Sync)
                {
                    // ListEntries only returns entries whose clip still exists, so an id with a
                    // missing clip is skipped here.
                    entry = ListEntries().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                }
                if (entry == null || !File.Exists(entry.ClipPath))
                    continue;
                // Target precedence: explicit targetCategoryId, then the original category, then
                // "other".
                var dest = !string.IsNullOrWhiteSpace(targetCategoryId)
                    ? targetCategoryId
                    : (entry.SourceCategoryId ?? "other");
                try
                {
                    var n = SchematicArrowLibrary.ImportFromPresentation(app, entry.ClipPath, dest);
                    if (n > 0)
                    {
                        restored += n;
                        // The trash entry and its files are purged only after a successful import;
                        // a failed or empty import leaves it in the trash.
                        PermanentDelete(new[] { id });
                    }
                }
                catch
                {
                }
            }
            return restored;
        }

        /// <summary>
        /// Returns the number of index items removed; duplicate index items with the same id are
        /// all removed, and the index is saved even when none matched.
        /// </summary>
        public static int PermanentDelete(IEnumerable<string> trashIds)
        {
            if (trashIds == null)
                return 0;
            var ids = new HashSet<string>(trashIds.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0)
                return 0;

            lock (Sync)
            {
                var root = LoadIndex();
                var arr = root["items"] as JArray ?? new JArray();
                var removed = 0;
                // Walks backwards so RemoveAt does not shift the items still to be checked.
                for (var i = arr.Count - 1; i >= 0; i--)
                {
                    var id = arr[i]?.Value<string>("id");
                    if (!ids.Contains(id))
                        continue;
                    var entry = ParseEntry(arr[i] as JObject);
                    TryDeleteFile(entry?.ClipPath);
                    TryDeleteFile(entry?.ThumbnailPath);
                    TryDeleteFile(entry?.ThreeDPath);
                    arr.RemoveAt(i);
                    removed++;
                }
                root["items"] = arr;
                SaveIndex(root);
                return removed;
            }
        }

        /// <summary>
        /// Holds the lock across listing and deleting so no entry is added in between; items hidden
        /// by ListEntries because their clip is missing are not removed.
        /// </summary>
        public static int EmptyTrash()
        {
            lock (Sync)
            {
                var ids = ListEntries().Select(x => x.Id).ToList();
                return PermanentDelete(ids);
            }
        }

        private static void AppendIndex(SchematicTrashEntry entry)
        {
            lock (Sync)
            {
                var root = LoadIndex();
                var arr = root["items"] as JArray ?? new JArray();
                // New items go first in the array; only file names are stored, so paths are
                // resolved against the current trash root when read.
                arr.Insert(0, new JObject
                {
                    ["id"] = entry.Id,
                    ["sourceCategoryId"] = entry.SourceCategoryId,
                    ["displayName"] = entry.DisplayName,
                    ["clip"] = Path.GetFileName(entry.ClipPath),
                    ["thumb"] = Path.GetFileName(entry.ThumbnailPath),
                    ["threeD"] = string.IsNullOrEmpty(entry.ThreeDPath) ? null : Path.GetFileName(entry.ThreeDPath),
                    ["deletedUtc"] = entry.DeletedUtc.ToString("o"),
                    ["nativeWidth"] = entry.NativeWidth,
                    ["nativeHeight"] = entry.NativeHeight,
                    ["tags"] = entry.TagsCsv
                });
                root["items"] = arr;
                SaveIndex(root);
            }
        }

        private static SchematicTrashEntry ParseEntry(JObject token)
        {
            if (token == null)
                return null;
            var id = token.Value<string>("id");
            if (string.IsNullOrWhiteSpace(id))
                return null;
            var root = ResolveTrashRoot();
            // A missing or unparsable time falls back to now, which places that entry first in the
            // newest-first list.
            if (!DateTime.TryParse(token.Value<string>("deletedUtc"), out var deletedUtc))
                deletedUtc = DateTime.UtcNow;
            return new SchematicTrashEntry
            {
                Id = id,
                SourceCategoryId = token.Value<string>("sourceCategoryId"),
                DisplayName = token.Value<string>("displayName"),
                ClipPath = Path.Combine(root, token.Value<string>("clip") ?? (id + ".pptx")),
                ThumbnailPath = Path.Combine(root, token.Value<string>("thumb") ?? (id + ".png")),
                ThreeDPath = string.IsNullOrEmpty(token.Value<string>("threeD"))
                    ? null
                    : Path.Combine(root, token.Value<string>("threeD")),
                DeletedUtc = deletedUtc.ToUniversalTime(),
                NativeWidth = token.Value<float?>("nativeWidth") ?? 0f,
                NativeHeight = token.Value<float?>("nativeHeight") ?? 0f,
                TagsCsv = token.Value<string>("tags")
            };
        }

        private static bool TryExportShapeClip(PowerPointApp app, Shape src, string clipPath)
        {
            dynamic clipPres = null;
            try
            {
                dynamic target = app;
                // A windowless scratch presentation; any default slides are removed so the clip
                // holds exactly one blank slide.
                clipPres = target.Presentations.Add(MsoFalse);
                while ((int)clipPres.Slides.Count > 0)
                    clipPres.Slides[1].Delete();
                var slide = clipPres.Slides.Add(1, PpLayoutBlank);
                // The shape is moved via the clipboard; pending Windows messages are pumped before
                // the paste.
                src.Copy();
                System.Windows.Forms.Application.DoEvents();
                dynamic range = slide.Shapes.Paste();
                if (range == null || (int)range.Count < 1)
                    return false;
                Schematic3DAssetStateService.CopyLibraryState("other", src, (Shape)range[1]);
                clipPres.SaveAs(clipPath, PpSaveAsOpenXmlPresentation);
                // Success is judged by the file existing on disk; the scratch presentation is
                // closed unsaved in every case.
                return File.Exists(clipPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(clipPres);
            }
        }

        /// <summary>
        /// Thumbnail failures are ignored; the stored thumbnail path may therefore point to no
        /// file, which AsLibraryEntries checks.
        /// </summary>
        private static void TryExportThumb(Shape src, string thumbPath)
        {
            try
            {
                dynamic shape = src;
                shape.Export(thumbPath, PpShapeFormatPng);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the JSON only when the shape has an asset id and the exported state is non-empty;
        /// MoveToTrash records the path only if the file then exists.
        /// </summary>
        private static void TryExportThreeD(string categoryId, Shape src, string threeDPath)
        {
            try
            {
                var id = Schematic3DAssetStateService.ReadAssetId(src);
                if (string.IsNullOrEmpty(id))
                    return;
                var json = Schematic3DAssetStateService.TryExportStateJson(categoryId, id);
                if (!string.IsNullOrEmpty(json))
                    File.WriteAllText(threeDPath, json, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the trash folder and, when absent, an index with version and an empty items
        /// array.
        /// </summary>
        private static void EnsureIndex()
        {
            Directory.CreateDirectory(ResolveTrashRoot());
            var path = IndexPath();
            if (!File.Exists(path))
            {
                SaveIndex(new JObject
                {
                    ["version"] = SchemaVersion,
                    ["items"] = new JArray()
                });
            }
        }

        private static string IndexPath()
        {
            return Path.Combine(ResolveTrashRoot(), "trash-index.json");
        }

        /// <summary>
        /// If the index cannot be read or parsed, an empty index is returned. That empty index is
        /// marked so that a later save leaves the unreadable file as it is.
        /// </summary>
        private static JObject LoadIndex()
        {
            try
            {
                EnsureIndex();
                var json = File.ReadAllText(IndexPath(), Encoding.UTF8);
                return JObject.Parse(json);
            }
            catch
            {
                var empty = new JObject
                {
                    ["version"] = SchemaVersion,
                    ["items"] = new JArray()
                };
                empty.AddAnnotation(LoadFailedMarker);
                return empty;
            }
        }

        private static void SaveIndex(JObject root)
        {
            try
            {
                // An index from a failed load is not saved, so an unreadable file on disk is not
                // overwritten with an empty list.
                if (root.Annotations<object>().Contains(LoadFailedMarker))
                    return;
                // The version is stamped with the current schema on every save; write errors are
                // ignored.
                root["version"] = SchemaVersion;
                var path = IndexPath();
                File.WriteAllText(path, root.ToString(Formatting.Indented), Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
