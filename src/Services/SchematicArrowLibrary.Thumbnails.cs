/*
 * Exports PNG thumbnails of the shapes on the first slide of a category's PowerPoint library file
 * into the thumbnail cache, one file per shape named from the category id and the three-digit
 * shape index. A cached file of 200 bytes or less counts as missing. EnsureThumbnails opens and
 * closes the library for each batch. The session methods instead keep one library open in two
 * static fields: BeginThumbnailSession must succeed before ExportThumbnailInSession can export,
 * and EndThumbnailSession closes it. InvalidateIndex and RebuildThumbnails delete index or cache
 * files, and the rebuild regenerates thumbnails through ListEntries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 示意图素材库（多库）：按 <see cref="SchematicAssetCategory"/> 管理箭头、腺体、图标等资产。
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        /// <summary>批量串行导出目录缩略图，返回成功导出的张数。</summary>
        public static int EnsureThumbnails(PowerPoint.Application app, string categoryId, IList<int> shapeIndices)
        {
            if (app == null || shapeIndices == null || shapeIndices.Count == 0) return 0;
            var path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;

            // Shape indices are 1-based, so values below 1 are dropped, duplicates are removed,
            // and only indices whose cache file is absent or too small remain. For example, [0, 3,
            // 3, 5] with a valid file for 5 becomes [3].
            var pending = shapeIndices.Where(i => i >= 1).Distinct().Where(i =>
            {
                var cached = Path.Combine(ResolveThumbCacheDir(), $"{categoryId}_{i:D3}.png");
                return !File.Exists(cached) || new FileInfo(cached).Length <= 200L;
            }).ToList();
            if (pending.Count == 0) return 0;

            dynamic? lib = null;
            var exported = 0;
            try
            {
                dynamic dynApp = app;
                // The library is opened once for the whole batch, without a window.
                lib = dynApp.Presentations.Open(path, 0, 0, 0);
                var slide = lib.Slides[1];
                var shapeCount = (int)slide.Shapes.Count;
                foreach (var idx in pending)
                {
                    // Indices beyond the shape count are skipped, not treated as errors.
                    if (idx > shapeCount) continue;
                    try
                    {
                        var p = Path.Combine(ResolveThumbCacheDir(), $"{categoryId}_{idx:D3}.png");
                        TryExportThumbnail(slide.Shapes[idx], p);
                        // A thumbnail is counted only if the file passes the same over-200-byte
                        // check used when filtering pending indices.
                        if (File.Exists(p) && new FileInfo(p).Length > 200L) exported++;
                    }
                    catch
                    {
                        // 单张缩略图失败不影响整个批量
                    }
                }
            }
            finally
            {
                // Runs even when Open throws, in which case lib is still null.
                TryCloseWithoutSave(lib);
            }

            return exported;
        }

        /// <summary>目录板打开后常驻一次 PowerPoint 库会话，滚动时只取浏览队列即可。</summary>
        public static bool BeginThumbnailSession(PowerPoint.Application? app, string categoryId)
        {
            // Any earlier session is closed first, so at most one session library stays open.
            EndThumbnailSession();
            if (app == null || string.IsNullOrEmpty(categoryId)) return false;
            var path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                dynamic dynApp = app;
                _thumbSessionLib = dynApp.Presentations.Open(path, 0, 0, 0);
                // The category is kept so that later exports can build cache file names without it
                // being passed in again.
                _thumbSessionCategory = categoryId;
                return true;
            }
            catch
            {
                // Both fields are cleared so ExportThumbnailInSession treats the session as
                // absent.
                _thumbSessionLib = null;
                _thumbSessionCategory = null;
                return false;
            }
        }

        public static bool ExportThumbnailInSession(int shapeIndex)
        {
            // Returns false unless BeginThumbnailSession succeeded and no EndThumbnailSession call
            // followed.
            if (_thumbSessionLib == null || shapeIndex < 1 || string.IsNullOrEmpty(_thumbSessionCategory)) return false;
            try
            {
                dynamic lib = _thumbSessionLib;
                var slide = lib.Slides[1];
                var shapeCount = (int)slide.Shapes.Count;
                if (shapeIndex > shapeCount) return false;
                var p = Path.Combine(ResolveThumbCacheDir(), $"{_thumbSessionCategory}_{shapeIndex:D3}.png");
                // An existing valid thumbnail returns true without touching PowerPoint.
                if (File.Exists(p) && new FileInfo(p).Length > 200L) return true;
                TryExportThumbnail(slide.Shapes[shapeIndex], p);
                return File.Exists(p) && new FileInfo(p).Length > 200L;
            }
            catch
            {
                return false;
            }
        }

        public static void EndThumbnailSession()
        {
            TryCloseWithoutSave(_thumbSessionLib);
            // After the fields are cleared, exports return false until a new session begins.
            _thumbSessionLib = null;
            _thumbSessionCategory = null;
        }

        /// <summary>失效索引缓存。</summary>
        public static void InvalidateIndex(string? categoryId = null)
        {
            try
            {
                var root = ResolveUserLibraryRoot();
                if (string.IsNullOrEmpty(categoryId))
                {
                    // With no category, every index file in the user library root is deleted, and
                    // a failed delete is skipped so the rest still go.
                    foreach (var f in Directory.GetFiles(root, "*.index-v1.json"))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                else
                {
                    var idx = ResolveIndexPath(categoryId);
                    if (File.Exists(idx)) File.Delete(idx);
                }
            }
            catch { }
        }

        /// <summary>兼容入口：列出箭头库条目。</summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> ListEntries(
            PowerPoint.Application? app, bool ensureThumbnails)
            => ListEntries(app, CategoryArrow, ensureThumbnails);

        public static void RebuildThumbnails(PowerPoint.Application app, string? categoryId = null)
        {
            InvalidateCache(categoryId);
            try
            {
                var root = ResolveThumbCacheDir();
                // With no category every PNG in the cache is deleted, otherwise only files whose
                // names start with that category id and an underscore.
                var pattern = string.IsNullOrEmpty(categoryId) ? "*.png" : $"{categoryId}_*.png";
                if (Directory.Exists(root))
                {
                    foreach (var f in Directory.GetFiles(root, pattern))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { }

            if (string.IsNullOrEmpty(categoryId))
            {
                // Each category is listed with ensureThumbnails set, which regenerates the files
                // that were just deleted.
                foreach (var c in Categories)
                    ListEntries(app, c.Id, ensureThumbnails: true);
            }
            else
            {
                ListEntries(app, categoryId, ensureThumbnails: true);
            }
        }
    }
}
