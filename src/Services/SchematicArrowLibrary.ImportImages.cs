/*
 * Adds the user's image files to the PowerPoint file that holds one category's library.
 * ImportImageFolder gathers the supported files in a folder and hands them to ImportImageFiles.
 * ImportImageFiles filters and sorts the paths, then opens the category presentation without a
 * window. It places each picture on slide 1 in rows that wrap, sized by
 * TryComputeLibraryInsertSizePt. It then saves, closes the file and clears that category's cache.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace EVNERIA.Services {
    /// <summary>
    /// 示意图资产素材库：自定义分类 + 用户图片（PNG/JPG）。
    /// </summary>
    public static partial class SchematicArrowLibrary {
        /// <summary>将本地图片插入对应分类的素材库文件。返回成功导入个数。</summary>
        public static int ImportImageFiles(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, IEnumerable<string> filePaths) {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            // Blank, missing or unsupported paths are dropped, so an empty result throws before
            // PowerPoint opens anything.
            var paths = NormalizeAssetImagePaths(filePaths);
            if (paths.Count == 0) throw new InvalidOperationException("未选择有效的图片文件（PNG/JPG/BMP/GIF/TIF/EMF/WMF）。");

            EnsureUserLibrary(app);
            string pptPath = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(pptPath)) throw new InvalidOperationException("无效分类。");

            dynamic pres = null;
            int imported = 0;
            try {
                // The 0 arguments are msoFalse for ReadOnly, Untitled and WithWindow, so the file
                // opens writable and without a visible window.
                pres = ((dynamic)app).Presentations.Open(pptPath, 0, 0, 0);
                dynamic slide = pres.Slides[1];
                // The layout cursor is in points, starting 24 pt from the top-left corner.
                float left = 24f, top = 24f;
                const float maxX = 680f;

                foreach (string path in paths) {
                    // Files whose size cannot be computed are skipped and not counted.
                    if (!TryComputeLibraryInsertSizePt(path, out double wPt, out double hPt)) continue;
                    // A picture that fails to insert is silently skipped and does not advance the
                    // layout cursor.
                    try {
                        // LinkToFile 0 and SaveWithDocument -1 embed the image instead of linking
                        // it.
                        dynamic shape = slide.Shapes.AddPicture(path, 0, -1, left, top, (float)wPt, (float)hPt);
                        if (shape == null) continue;
                        string title = Path.GetFileNameWithoutExtension(path);
                        if (!string.IsNullOrWhiteSpace(title)) {
                            TryWriteAssetTitle(shape, title.Trim());
                            try { shape.Name = SanitizeShapeName(title.Trim()); } catch { }
                        }
                        imported++;
                        // The cursor wraps once left exceeds 640 (left + 40 > 680). Each new row
                        // drops by the current picture's height, not the tallest picture in the
                        // row.
                        left += (float)wPt + 12f;
                        if (left + 40f > maxX) {
                            left = 24f;
                            top += (float)hPt + 12f;
                        }
                    } catch { }
                }
                // An exception from Open or Save skips the cache invalidation, but finally still
                // closes the presentation.
                pres.Save();
            } finally {
                TryClose(pres);
            }

            InvalidateCache(categoryId);
            return imported;
        }

        /// <summary>从文件夹批量导入图片（按文件名排序）。</summary>
        public static int ImportImageFolder(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, string folderPath, bool recursive = false) {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                throw new InvalidOperationException("请选择有效的文件夹。");
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Every file is listed and then filtered by extension. ImportImageFiles sorts again by
            // full path.
            var files = Directory.EnumerateFiles(folderPath, "*.*", option)
                .Where(p => IsSupportedAssetImagePath(p))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return ImportImageFiles(app, categoryId, files);
        }

        private static List<string> NormalizeAssetImagePaths(IEnumerable<string> filePaths) {
            var list = new List<string>();
            if (filePaths == null) return list;
            foreach (var p in filePaths) {
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p) || !IsSupportedAssetImagePath(p)) continue;
                list.Add(Path.GetFullPath(p));
            }
            // A case-insensitive sort makes the insertion order follow the file names.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        private static bool IsSupportedAssetImagePath(string path) {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            // Path.GetExtension includes the leading dot, and the match ignores case.
            foreach (string e in AssetImageExtensions) {
                if (string.Equals(ext, e, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool TryComputeLibraryInsertSizePt(string path, out double widthPt, out double heightPt) {
            widthPt = 0;
            heightPt = 0;
            try {
                string ext = Path.GetExtension(path);
                // EMF and WMF files get a fixed 120×80 pt box without being decoded.
                if (string.Equals(ext, ".emf", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".wmf", StringComparison.OrdinalIgnoreCase)) {
                    widthPt = 120.0;
                    heightPt = 80.0;
                    return true;
                }
                using (var img = Image.FromFile(path)) {
                    if (img.Width < 1 || img.Height < 1) return false;
                    // Pixels are converted to points at 96 DPI and then shrunk so the longer side
                    // is at most 160 pt. For example, 400×200 px becomes 300×150 pt, and a scale
                    // of 0.533 gives 160×80 pt. For 1000×10 px the height would be 1.6 pt, so the
                    // 12 pt floor applies.
                    double wPt = img.Width * 72.0 / 96.0;
                    double hPt = img.Height * 72.0 / 96.0;
                    double maxDim = 160.0;
                    double scale = Math.Min(1.0, maxDim / Math.Max(wPt, hPt));
                    widthPt = Math.Max(12.0, wPt * scale);
                    heightPt = Math.Max(12.0, hPt * scale);
                    return true;
                }
            } catch { return false; }
        }

        private static void TryMinimizePresentationWindows(dynamic pres) {
            try {
                dynamic w = pres.Windows;
                if (w == null) return;
                int n = (int)w.Count;
                for (int i = 1; i <= n; i++) {
                    try { w[i].WindowState = 2; } catch { }
                }
            } catch { }
        }
    }
}
