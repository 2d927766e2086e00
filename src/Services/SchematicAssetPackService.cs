/*
 * Packages vector-library assets into a zip file and restores them from one. Export groups the
 * requested entries by category and opens each category's library presentation once in PowerPoint.
 * It copies each shape into its own one-slide clip.pptx, writing meta.json, an optional thumb.png
 * and optional 3d.json beside it in a temp folder, then adds manifest.json and zips the folder.
 * Import extracts a zip, finds every clip.pptx, chooses a target category and hands the clip to
 * the library importer. It then reapplies title, tags, thumbnail and 3D state to the library entry
 * it takes to be the new one. Both directions work in a GUID-named temp directory that a finally
 * block deletes, and they swallow per-asset failures, so the returned count is the only signal of
 * partial success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 矢量库资产包（zip）导入导出。
    /// 整包逐文件提取为 pptx + 元数据 + 缩略图，便于备份、自动化与跨机分发。
    /// </summary>
    public static class SchematicAssetPackService
    {
        /// <summary>
        /// Written into the manifest's "version" field; ImportPack never reads manifest.json, so
        /// the value is only informational for other readers of the pack.
        /// </summary>
        private const int SchemaVersion = 1;
        private const int MsoFalse = 0;
        private const int PpLayoutBlank = 12;
        private const int PpSaveAsOpenXmlPresentation = 24;

        /// <summary>
        /// 将选中资产导出为 zip 包。
        /// </summary>
        public static int ExportPack(PowerPoint.Application app, string zipPath, IEnumerable<SchematicArrowLibraryEntry> entries)
        {
            if (app == null || string.IsNullOrWhiteSpace(zipPath) || entries == null)
            {
                return 0;
            }

            // Drops null entries, blank categories, indexes below 1 and the three
            // pseudo-categories (trash, favorites, recent), then removes duplicates by category
            // plus index, ignoring case and keeping the first. Example: (Arrows,3), (arrows,3),
            // (__recent__,1) leaves just (Arrows,3).
            var list = entries
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.CategoryId) && e.ShapeIndex >= 1)
                .Where(e =>
                    !string.Equals(e.CategoryId, "__trash__", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(e.CategoryId, "__favorites__", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(e.CategoryId, "__recent__", StringComparison.OrdinalIgnoreCase))
                .GroupBy(e => e.CategoryId + "|" + e.ShapeIndex, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            if (list.Count == 0)
            {
                return 0;
            }

            // The GUID suffix gives each call its own directory, so two exports running at once
            // cannot mix files, and the outer finally removes it whatever happens.
            string tempRoot = Path.Combine(Path.GetTempPath(), "yh-lorvara-pack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            int exported = 0;
            try
            {
                var assetsArr = new JArray();
                // Grouping again by category means each library file is opened and closed once,
                // however many of its shapes are exported.
                foreach (var grp in list.GroupBy(e => e.CategoryId, StringComparer.OrdinalIgnoreCase))
                {
                    string catId = grp.Key;
                    // A category whose library file cannot be resolved or no longer exists is
                    // skipped silently, and its entries add nothing to the returned count.
                    string libPath = SchematicArrowLibrary.ResolveCategoryPath(catId);
                    if (string.IsNullOrEmpty(libPath) || !File.Exists(libPath))
                    {
                        continue;
                    }

                    dynamic srcPres = null;
                    try
                    {
                        // Opened without a window; the finally below closes it without saving, and
                        // it is also reached with null when Open itself throws.
                        srcPres = ((dynamic)app).Presentations.Open(libPath, ReadOnly: MsoFalse, Untitled: MsoFalse, WithWindow: MsoFalse);
                        // Library assets are the shapes on the first slide, and ShapeIndex is
                        // their 1-based position there, which is why indexes beyond the shape
                        // count are skipped.
                        dynamic slide = srcPres.Slides[1];
                        int n = (int)slide.Shapes.Count;
                        foreach (var entry in grp.OrderBy(e => e.ShapeIndex))
                        {
                            if (entry.ShapeIndex > n)
                            {
                                continue;
                            }

                            try
                            {
                                PowerPoint.Shape src = (PowerPoint.Shape)slide.Shapes[entry.ShapeIndex];
                                // Each asset gets the folder assets/<sanitized category>/<index
                                // padded to three digits>, e.g. category "my cat" index 7 gives
                                // assets/my_cat/007; the same relative path is recorded in the
                                // manifest item.
                                string assetDir = Path.Combine(tempRoot, "assets", Sanitize(catId), entry.ShapeIndex.ToString("D3"));
                                Directory.CreateDirectory(assetDir);
                                string clipPath = Path.Combine(assetDir, "clip.pptx");
                                // If the clip cannot be saved, the asset is skipped before any
                                // metadata is written and is not counted.
                                if (!TryExportClip(app, src, clipPath))
                                {
                                    continue;
                                }

                                // These keys are what import reads back: categoryId decides the
                                // target category, customTitle or displayName becomes the title,
                                // and the native size is used to find the imported shape.
                                var meta = new JObject
                                {
                                    ["categoryId"] = catId,
                                    ["shapeIndex"] = entry.ShapeIndex,
                                    ["displayName"] = entry.DisplayName,
                                    ["customTitle"] = entry.CustomTitle,
                                    ["tags"] = entry.TagsCsv,
                                    ["nativeWidth"] = entry.NativeWidth,
                                    ["nativeHeight"] = entry.NativeHeight
                                };
                                File.WriteAllText(Path.Combine(assetDir, "meta.json"), meta.ToString(), Encoding.UTF8);

                                // The thumbnail is copied only when the entry's cached file
                                // exists; import also accepts thumb.jpg in the same folder.
                                if (!string.IsNullOrEmpty(entry.ThumbnailPath) && File.Exists(entry.ThumbnailPath))
                                {
                                    File.Copy(entry.ThumbnailPath, Path.Combine(assetDir, "thumb.png"), overwrite: true);
                                }

                                // The capture call runs before the asset id is read and the state
                                // exported; 3d.json is written only when the export returns
                                // non-empty JSON.
                                Schematic3DAssetStateService.EnsureCaptured(catId, src);
                                string aid = Schematic3DAssetStateService.ReadAssetId(src);
                                string stateJson = Schematic3DAssetStateService.TryExportStateJson(catId, aid);
                                if (!string.IsNullOrEmpty(stateJson))
                                {
                                    File.WriteAllText(Path.Combine(assetDir, "3d.json"), stateJson, Encoding.UTF8);
                                }

                                assetsArr.Add(new JObject
                                {
                                    ["categoryId"] = catId,
                                    ["shapeIndex"] = entry.ShapeIndex,
                                    ["path"] = "assets/" + Sanitize(catId) + "/" + entry.ShapeIndex.ToString("D3")
                                });
                                // Incremented only after every step above succeeded; an exception
                                // from any of them skips the increment, though files already
                                // written stay in the folder and end up in the zip.
                                exported++;
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        // Runs for every category, including when opening or reading the library
                        // failed partway.
                        SchematicArrowLibrary.TryCloseWithoutSavePublic((object)srcPres);
                    }
                }

                // The manifest lists every known category, not just those that had assets
                // exported.
                var catsArr = new JArray();
                foreach (var cat in SchematicArrowLibrary.Categories)
                {
                    catsArr.Add(new JObject
                    {
                        ["id"] = cat.Id,
                        ["name"] = cat.DisplayName,
                        ["file"] = cat.FileName,
                        ["builtin"] = cat.IsBuiltin
                    });
                }

                // The timestamp uses the round-trip "o" format, and count equals the number of
                // items added.
                var manifest = new JObject
                {
                    ["version"] = SchemaVersion,
                    ["exportedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["count"] = exported,
                    ["items"] = assetsArr,
                    ["categories"] = catsArr
                };
                File.WriteAllText(Path.Combine(tempRoot, "manifest.json"), manifest.ToString(), Encoding.UTF8);

                // When nothing was exported the method returns before touching zipPath, so an
                // existing file there is left intact.
                if (exported <= 0)
                {
                    return 0;
                }

                // ZipFile.CreateFromDirectory throws if the destination already exists, so an old
                // pack at the same path is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                // With includeBaseDirectory false, manifest.json and the assets folder sit at the
                // zip root, which is the layout ImportPack searches.
                ZipFile.CreateFromDirectory(tempRoot, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
                return exported;
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot replace the return value or an
                // exception already in flight.
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 收集单个类别里可导出的合法资产条目。
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> CollectCategory(PowerPoint.Application app, string categoryId)
        {
            // Blank input and any exception from listing both produce an empty array rather than
            // null or a thrown error.
            if (app == null || string.IsNullOrWhiteSpace(categoryId))
            {
                return Array.Empty<SchematicArrowLibraryEntry>();
            }

            try
            {
                return SchematicArrowLibrary.ListEntries(app, categoryId, false);
            }
            catch
            {
                return Array.Empty<SchematicArrowLibraryEntry>();
            }
        }

        /// <summary>
        /// 收集整个“矢量素材”目录下所有类别（仅内置 + 自定义类别）里的可导出的合法资产条目。
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> CollectWholeLibrary(PowerPoint.Application app)
        {
            // Concatenates each category's entries in category order; a category that fails to
            // list contributes nothing instead of aborting the whole collection.
            var acc = new List<SchematicArrowLibraryEntry>();
            if (app == null)
            {
                return acc;
            }

            foreach (var cat in SchematicArrowLibrary.Categories)
            {
                acc.AddRange(CollectCategory(app, cat.Id));
            }

            return acc;
        }

        /// <summary>
        /// 从资产包导入。默认以包内 meta.categoryId 为准；包内类别缺失或不存在时，
        /// 回退到有效的 forceCategoryId，否则归入“other”类别。
        /// </summary>
        public static int ImportPack(PowerPoint.Application app, string zipPath, string forceCategoryId = null)
        {
            // This overload uses the Merge tag strategy.
            return ImportPack(app, zipPath, forceCategoryId, SchematicTagMergeStrategy.Merge);
        }

        /// <summary>
        /// 从资产包导入（可指定标签合并策略）。
        /// </summary>
        public static int ImportPack(PowerPoint.Application app, string zipPath, string forceCategoryId, SchematicTagMergeStrategy tagStrategy)
        {
            // Returns before creating a temp folder when the zip is missing.
            if (app == null || string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                return 0;
            }

            string tempRoot = Path.Combine(Path.GetTempPath(), "yh-lorvara-pack-in-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            int imported = 0;
            try
            {
                // There is no catch around extraction, so a corrupt or unreadable zip throws out
                // of ImportPack after the temp folder is cleaned up.
                ZipFile.ExtractToDirectory(zipPath, tempRoot);
                string assetsRoot = Path.Combine(tempRoot, "assets");
                var clipFiles = new List<string>();
                if (Directory.Exists(assetsRoot))
                {
                    // Clips are found by file name at any depth under assets; the manifest's item
                    // list is not consulted.
                    clipFiles.AddRange(Directory.GetFiles(assetsRoot, "clip.pptx", SearchOption.AllDirectories));
                }

                // A pack holding a single clip.pptx at its root is accepted too, with its
                // meta.json, 3d.json and thumbnail expected at the root as well.
                string rootClip = Path.Combine(tempRoot, "clip.pptx");
                if (File.Exists(rootClip))
                {
                    clipFiles.Add(rootClip);
                }

                if (clipFiles.Count == 0)
                {
                    return 0;
                }

                foreach (string clipPath in clipFiles)
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(clipPath);
                        string metaPath = Path.Combine(dir ?? string.Empty, "meta.json");
                        string threeDPath = Path.Combine(dir ?? string.Empty, "3d.json");
                        string packThumbPath = Path.Combine(dir ?? string.Empty, "thumb.png");
                        // Falls back to thumb.jpg; if neither exists, the jpg path is passed on
                        // and turned into null before the thumbnail cache is replaced.
                        if (!File.Exists(packThumbPath))
                        {
                            packThumbPath = Path.Combine(dir ?? string.Empty, "thumb.jpg");
                        }

                        // The category is decided per clip, so one pack can fill several
                        // categories.
                        string target = ResolveImportCategoryId(forceCategoryId, metaPath);

                        // Metadata and 3D state are applied only when the library reports at least
                        // one added shape, and the total sums these counts, so a clip holding
                        // several shapes counts each of them.
                        int added = SchematicArrowLibrary.ImportFromPresentation(app, clipPath, target);
                        if (added > 0)
                        {
                            imported += added;
                            TryApplyMetaAfterImport(app, target, metaPath, tagStrategy, packThumbPath);
                            TryApplyThreeDAfterImport(app, target, threeDPath);
                        }
                    }
                    catch
                    {
                    }
                }

                return imported;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Prefers the trimmed meta categoryId when it names a known category, then a known
        /// forceCategoryId, then "other". Example: meta "gone" with force "shapes" existing gives
        /// "shapes"; no meta and no force gives "other". Meta that fails to parse is treated as
        /// missing.
        /// </summary>
        private static string ResolveImportCategoryId(string forceCategoryId, string metaPath)
        {
            string metaCat = null;
            if (File.Exists(metaPath))
            {
                try
                {
                    var m = JObject.Parse(File.ReadAllText(metaPath, Encoding.UTF8));
                    metaCat = m.Value<string>("categoryId");
                }
                catch
                {
                }
            }

            // When meta has no category, forceCategoryId is taken untrimmed here and must still
            // pass the known-category check below.
            string cat = !string.IsNullOrWhiteSpace(metaCat) ? metaCat.Trim() : forceCategoryId;
            if (string.IsNullOrWhiteSpace(cat) ||
                !SchematicArrowLibrary.Categories.Any(c => string.Equals(c.Id, cat, StringComparison.OrdinalIgnoreCase)))
            {
                if (!string.IsNullOrWhiteSpace(forceCategoryId) &&
                    SchematicArrowLibrary.Categories.Any(c => string.Equals(c.Id, forceCategoryId, StringComparison.OrdinalIgnoreCase)))
                {
                    return forceCategoryId.Trim();
                }
                return "other";
            }

            return cat;
        }

        private static void TryApplyMetaAfterImport(PowerPoint.Application app, string categoryId, string metaPath, SchematicTagMergeStrategy tagStrategy, string packThumbPath = null)
        {
            if (!File.Exists(metaPath))
            {
                return;
            }

            try
            {
                // The cache is invalidated first so the listing below includes the shape just
                // imported.
                SchematicArrowLibrary.InvalidateCache(categoryId);
                var meta = JObject.Parse(File.ReadAllText(metaPath, Encoding.UTF8));
                // The custom title wins; the generated display name is used only when no custom
                // title was stored.
                string title = meta.Value<string>("customTitle");
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = meta.Value<string>("displayName");
                }

                string tags = meta.Value<string>("tags");
                // A missing or null dimension becomes 0, which turns off size matching below.
                float w = meta.Value<float?>("nativeWidth") ?? 0f;
                float h = meta.Value<float?>("nativeHeight") ?? 0f;

                var entries = SchematicArrowLibrary.ListEntries(app, categoryId, false);
                if (entries == null || entries.Count == 0)
                {
                    return;
                }

                SchematicArrowLibraryEntry pick = null;
                // Searches from the last entry backward for one whose size is within 2.5 of the
                // stored size on both axes. Example: stored 100x40, last entry 60x60, the one
                // before 101.5x39, so the one before is picked. With no match, or a stored side
                // under 8, the last entry is used.
                if (w >= 8f && h >= 8f)
                {
                    for (int i = entries.Count - 1; i >= 0; i--)
                    {
                        var e = entries[i];
                        if (Math.Abs(e.NativeWidth - w) <= 2.5f && Math.Abs(e.NativeHeight - h) <= 2.5f)
                        {
                            pick = e;
                            break;
                        }
                    }
                }

                if (pick == null)
                {
                    pick = entries[entries.Count - 1];
                }

                // Renames only when a non-blank title was found; otherwise the imported name is
                // kept.
                if (!string.IsNullOrWhiteSpace(title))
                {
                    SchematicArrowLibrary.RenameAsset(app, categoryId, pick.ShapeIndex, title.Trim());
                }

                // Tags are merged with the entry's existing tags by the chosen strategy and
                // written only when the result differs ordinally, with null and empty treated as
                // equal.
                string mergedTags = SchematicAssetTagService.MergeTagsCsv(pick.TagsCsv, tags, tagStrategy);
                if (!string.Equals(mergedTags ?? string.Empty, pick.TagsCsv ?? string.Empty, StringComparison.Ordinal))
                {
                    SchematicArrowLibrary.SetAssetTags(app, categoryId, pick.ShapeIndex, mergedTags);
                }

                // The thumbnail cache for the picked slot gets the pack's image, or null when the
                // pack has none.
                SchematicArrowLibrary.ReplaceThumbnailCache(categoryId, pick.ShapeIndex, File.Exists(packThumbPath) ? packThumbPath : null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the metadata step, this always targets the last entry and does no size matching.
        /// </summary>
        private static void TryApplyThreeDAfterImport(PowerPoint.Application app, string categoryId, string threeDPath)
        {
            if (!File.Exists(threeDPath) || string.IsNullOrWhiteSpace(categoryId))
            {
                return;
            }

            dynamic host = null;
            try
            {
                SchematicArrowLibrary.InvalidateCache(categoryId);
                var entries = SchematicArrowLibrary.ListEntries(app, categoryId, false);
                if (entries == null || entries.Count == 0)
                {
                    return;
                }

                // 导入末尾新插入的资产通常位于末尾槽位
                var pick = entries[entries.Count - 1];
                string libPath = SchematicArrowLibrary.ResolveCategoryPath(categoryId);
                if (string.IsNullOrEmpty(libPath) || !File.Exists(libPath))
                {
                    return;
                }

                // The library file is opened separately from the listing and saved only when the
                // state import reports success; the finally closes it without saving in every
                // case.
                host = ((dynamic)app).Presentations.Open(libPath, ReadOnly: MsoFalse, Untitled: MsoFalse, WithWindow: MsoFalse);
                dynamic slide = host.Slides[1];
                // Guards against a listed index that no longer fits the slide's actual shape
                // count.
                if (pick.ShapeIndex < 1 || pick.ShapeIndex > (int)slide.Shapes.Count)
                {
                    return;
                }

                PowerPoint.Shape shape = (PowerPoint.Shape)slide.Shapes[pick.ShapeIndex];
                if (Schematic3DAssetStateService.TryImportStateJson(categoryId, shape, threeDPath))
                {
                    host.Save();
                }
            }
            catch
            {
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic((object)host);
            }
        }

        /// <summary>
        /// Builds a windowless presentation, removes every default slide and adds one blank slide.
        /// It then moves the shape through the clipboard, copying the library's 3D state onto the
        /// pasted copy before saving as Open XML. Success is judged by the saved file existing.
        /// </summary>
        private static bool TryExportClip(PowerPoint.Application app, PowerPoint.Shape src, string clipPath)
        {
            dynamic clipPres = null;
            try
            {
                clipPres = ((dynamic)app).Presentations.Add(MsoFalse);
                while ((int)clipPres.Slides.Count > 0)
                {
                    clipPres.Slides[1].Delete();
                }

                dynamic slide = clipPres.Slides.Add(1, PpLayoutBlank);
                src.Copy();
                // Lets pending window messages run between the clipboard copy and the paste.
                Application.DoEvents();
                dynamic pasted = slide.Shapes.Paste();
                if (pasted == null || (int)pasted.Count < 1)
                {
                    return false;
                }

                // The pasted shape takes its 3D state from the source, with the category passed as
                // "other" rather than the source's category.
                Schematic3DAssetStateService.CopyLibraryState("other", src, (PowerPoint.Shape)pasted[1]);
                clipPres.SaveAs(clipPath, PpSaveAsOpenXmlPresentation);
                return File.Exists(clipPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic((object)clipPres);
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit, hyphen or underscore with an
        /// underscore, so the id forms a single folder name. Example: "a b/c" becomes "a_b_c", and
        /// a blank id becomes "cat".
        /// </summary>
        private static string Sanitize(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return "cat";
            }

            var sb = new StringBuilder();
            foreach (char c in id)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }

            return sb.ToString();
        }
    }
}
